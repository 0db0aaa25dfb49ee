// Stand-in for the Unity engine: the Input System's devices (Keyboard, Mouse, Gamepad), the Key
// enum, control paths and the per-frame update. The host sets the devices' state, for example
// Keyboard.current[Key.C].Set(true) or Mouse.current.position.Set(point), before a frame;
// EngineLoop.Step calls InputSystem.FrameUpdate, which makes it this frame's state.
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public enum Key
    {
        None, Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash,
        LeftBracket, RightBracket, Minus, Equals,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        LeftShift, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl, LeftMeta, RightMeta,
        ContextMenu, Escape, LeftArrow, RightArrow, UpArrow, DownArrow, Backspace, PageDown, PageUp,
        Home, End, Insert, Delete, CapsLock, NumLock, PrintScreen, ScrollLock, Pause,
        NumpadEnter, NumpadDivide, NumpadMultiply, NumpadPlus, NumpadMinus, NumpadPeriod, NumpadEquals,
        Numpad0, Numpad1, Numpad2, Numpad3, Numpad4, Numpad5, Numpad6, Numpad7, Numpad8, Numpad9,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12
    }

    public abstract class InputDevice
    {
        internal readonly List<InputControl> controls = new List<InputControl>();

        internal T Add<T>(T control) where T : InputControl
        {
            controls.Add(control);
            return control;
        }

        /// <summary>The control at a path below the device, such as "dpad/down".</summary>
        internal InputControl Find(string path)
        {
            string[] parts = path.Split('/');
            InputControl found = null;
            foreach (InputControl control in controls)
                if (string.Equals(control.name, parts[0], StringComparison.OrdinalIgnoreCase)) found = control;
            for (int i = 1; i < parts.Length && found != null; i++) found = found.Child(parts[i]);
            return found;
        }
    }

    public class Keyboard : InputDevice
    {
        private readonly Dictionary<Key, KeyControl> keys = new Dictionary<Key, KeyControl>();

        public Keyboard()
        {
            foreach (Key key in Enum.GetValues(typeof(Key)))
                if (key != Key.None) keys[key] = Add(new KeyControl(key));
        }

        public static Keyboard current { get; internal set; }

        public KeyControl this[Key key] => keys[key];
    }

    public class Mouse : InputDevice
    {
        public Mouse()
        {
            position = Add(new Vector2Control("position"));
            delta = Add(new Vector2Control("delta", true));
            scroll = Add(new Vector2Control("scroll", true));
            leftButton = Add(new ButtonControl("leftButton"));
            rightButton = Add(new ButtonControl("rightButton"));
            middleButton = Add(new ButtonControl("middleButton"));
            forwardButton = Add(new ButtonControl("forwardButton"));
            backButton = Add(new ButtonControl("backButton"));
        }

        public static Mouse current { get; internal set; }

        public Vector2Control position { get; }

        /// <summary>The movement this frame; back to zero next frame unless set again.</summary>
        public Vector2Control delta { get; }

        /// <summary>The scroll this frame; back to zero next frame unless set again.</summary>
        public Vector2Control scroll { get; }

        public ButtonControl leftButton { get; }

        public ButtonControl rightButton { get; }

        public ButtonControl middleButton { get; }

        public ButtonControl forwardButton { get; }

        public ButtonControl backButton { get; }

        /// <summary>Moves the cursor at once.</summary>
        public void WarpCursorPosition(Vector2 position) => this.position.SetNow(position);
    }

    public class Gamepad : InputDevice
    {
        public Gamepad()
        {
            buttonSouth = Add(new ButtonControl("buttonSouth"));
            buttonEast = Add(new ButtonControl("buttonEast"));
            buttonWest = Add(new ButtonControl("buttonWest"));
            buttonNorth = Add(new ButtonControl("buttonNorth"));
            leftShoulder = Add(new ButtonControl("leftShoulder"));
            rightShoulder = Add(new ButtonControl("rightShoulder"));
            leftTrigger = Add(new ButtonControl("leftTrigger"));
            rightTrigger = Add(new ButtonControl("rightTrigger"));
            startButton = Add(new ButtonControl("start"));
            selectButton = Add(new ButtonControl("select"));
            leftStickButton = Add(new ButtonControl("leftStickPress"));
            rightStickButton = Add(new ButtonControl("rightStickPress"));
            dpad = Add(new DpadControl("dpad"));
            leftStick = Add(new StickControl("leftStick"));
            rightStick = Add(new StickControl("rightStick"));
        }

        public static Gamepad current { get; internal set; }

        public ButtonControl buttonSouth { get; }

        public ButtonControl buttonEast { get; }

        public ButtonControl buttonWest { get; }

        public ButtonControl buttonNorth { get; }

        public ButtonControl leftShoulder { get; }

        public ButtonControl rightShoulder { get; }

        public ButtonControl leftTrigger { get; }

        public ButtonControl rightTrigger { get; }

        public ButtonControl startButton { get; }

        public ButtonControl selectButton { get; }

        public ButtonControl leftStickButton { get; }

        public ButtonControl rightStickButton { get; }

        public DpadControl dpad { get; }

        public StickControl leftStick { get; }

        public StickControl rightStick { get; }
    }

    public static class InputSystem
    {
        internal static readonly List<InputAction> enabledActions = new List<InputAction>();

        static InputSystem()
        {
            Reset();
        }

        /// <summary>For a fresh session (EngineLoop.Reset): new devices with nothing pressed, no
        /// enabled actions, and the cursor and listener as at start.</summary>
        internal static void Reset()
        {
            Keyboard.current = new Keyboard();
            Mouse.current = new Mouse();
            // A gamepad always exists here, so Gamepad.current is never null after Reset, whereas
            // in Unity it stays null until a gamepad is connected.
            Gamepad.current = new Gamepad();
            enabledActions.Clear();
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
            AudioListener.pause = false;
        }

        /// <summary>Called by EngineLoop.Step at the start of each frame: the state set since the
        /// last frame becomes this frame's, then enabled actions fire their callbacks.</summary>
        internal static void FrameUpdate()
        {
            foreach (InputDevice device in Devices())
                foreach (InputControl control in device.controls) control.Commit();
            foreach (InputAction action in enabledActions.ToArray()) action.Update();
        }

        internal static IEnumerable<InputDevice> Devices()
        {
            if (Keyboard.current != null) yield return Keyboard.current;
            if (Mouse.current != null) yield return Mouse.current;
            if (Gamepad.current != null) yield return Gamepad.current;
        }

        /// <summary>The control a path such as "&lt;Keyboard&gt;/c" names, or null.</summary>
        internal static InputControl FindControl(string path)
        {
            // Only the "<Layout>/control" form is understood, and the layout must equal the
            // device's type name; Unity's path syntax also accepts usages in braces and wildcards,
            // which give null here.
            if (string.IsNullOrEmpty(path) || path[0] != '<') return null;
            int close = path.IndexOf(">/", StringComparison.Ordinal);
            if (close < 0) return null;
            string layout = path.Substring(1, close - 1);
            InputDevice device = null;
            foreach (InputDevice d in Devices())
                if (string.Equals(d.GetType().Name, layout, StringComparison.OrdinalIgnoreCase)) device = d;
            return device?.Find(path.Substring(close + 2));
        }
    }

    public static class InputControlPath
    {
        [Flags]
        public enum HumanReadableStringOptions
        {
            None = 0,
            OmitDevice = 2,
            UseShortNames = 4
        }

        /// <summary>"&lt;Mouse&gt;/middleButton" reads "Middle Button [Mouse]", or "Middle Button"
        /// without the device.</summary>
        public static string ToHumanReadableString(string path, HumanReadableStringOptions options = HumanReadableStringOptions.None)
        {
            // The text here is built from the path itself: each part is capitalised, it is split
            // at capitals, and UseShortNames is ignored. Unity takes the words from the controls'
            // display names, or their short names under UseShortNames, so its text can differ.
            if (string.IsNullOrEmpty(path)) return string.Empty;
            int close = path.IndexOf(">/", StringComparison.Ordinal);
            string device = close > 0 && path[0] == '<' ? path.Substring(1, close - 1) : null;
            string rest = close > 0 ? path.Substring(close + 2) : path;
            var text = new StringBuilder();
            foreach (string part in rest.Split('/'))
            {
                if (part.Length == 0) continue;
                if (text.Length > 0) text.Append(' ');
                for (int i = 0; i < part.Length; i++)
                {
                    char c = part[i];
                    if (i == 0) text.Append(char.ToUpperInvariant(c));
                    else
                    {
                        if (char.IsUpper(c)) text.Append(' ');
                        text.Append(c);
                    }
                }
            }
            if (device != null && (options & HumanReadableStringOptions.OmitDevice) == 0) text.Append(" [" + device + "]");
            return text.ToString();
        }
    }
}
