// Stand-in for the Unity engine: the Input System's controls (UnityEngine.InputSystem.Controls).
// Nothing is read from real hardware: the host sets each control's state with Set, and
// InputSystem.FrameUpdate makes what was set since the last frame the state of this frame.
using System;
using System.Collections.Generic;

namespace UnityEngine.InputSystem
{
    /// <summary>A named control of a device; it may have child controls ("dpad/down").</summary>
    public abstract class InputControl
    {
        internal readonly List<InputControl> children = new List<InputControl>();

        protected InputControl(string name)
        {
            this.name = name;
        }

        public string name { get; }

        /// <summary>The value as a float (a vector's length); a button counts as pressed at 0.5.</summary>
        internal abstract float Magnitude { get; }

        internal abstract object Value { get; }

        /// <summary>Makes the state set since the last frame the state of this frame.</summary>
        internal virtual void Commit()
        {
            foreach (InputControl child in children) child.Commit();
        }

        internal InputControl Child(string childName)
        {
            foreach (InputControl child in children)
                if (string.Equals(child.name, childName, StringComparison.OrdinalIgnoreCase)) return child;
            return null;
        }

        internal T Add<T>(T child) where T : InputControl
        {
            children.Add(child);
            return child;
        }
    }

    public abstract class InputControl<TValue> : InputControl where TValue : struct
    {
        protected InputControl(string name) : base(name) { }

        public abstract TValue ReadValue();

        internal override object Value => ReadValue();
    }
}

namespace UnityEngine.InputSystem.Controls
{
    /// <summary>A single axis; buttons are axes of 0 or 1.</summary>
    public class AxisControl : InputControl<float>
    {
        private float next, now;

        public AxisControl(string name) : base(name) { }

        /// <summary>Sets the value the control has from the next frame on.</summary>
        public void Set(float value) => next = value;

        public override float ReadValue() => now;

        internal override float Magnitude => Math.Abs(now);

        internal override void Commit()
        {
            now = next;
        }
    }

    public class ButtonControl : AxisControl
    {
        private bool before;

        public ButtonControl(string name) : base(name) { }

        /// <summary>Presses (true) or releases (false) the button from the next frame on.</summary>
        public void Set(bool pressed) => Set(pressed ? 1f : 0f);

        public bool isPressed => ReadValue() >= 0.5f;

        public bool wasPressedThisFrame => isPressed && !before;

        public bool wasReleasedThisFrame => !isPressed && before;

        internal override void Commit()
        {
            before = isPressed;
            base.Commit();
        }
    }

    public class KeyControl : ButtonControl
    {
        public KeyControl(Key key) : base(KeyName(key))
        {
            keyCode = key;
        }

        public Key keyCode { get; }

        /// <summary>The control's name in a path: "c", "space", "leftShift", "1".</summary>
        internal static string KeyName(Key key)
        {
            string text = key.ToString();
            if (text.StartsWith("Digit", StringComparison.Ordinal)) return text.Substring(5);
            return char.ToLowerInvariant(text[0]) + text.Substring(1);
        }
    }

    /// <summary>A 2D value with x and y axes. A delta control goes back to zero each frame
    /// unless it is set again.</summary>
    public class Vector2Control : InputControl<Vector2>
    {
        private readonly bool resets;
        private Vector2 next, now;

        public Vector2Control(string name, bool resets = false) : base(name)
        {
            this.resets = resets;
            x = Add(new AxisControl("x"));
            y = Add(new AxisControl("y"));
        }

        public AxisControl x { get; }

        public AxisControl y { get; }

        /// <summary>Sets the value the control has from the next frame on.</summary>
        public void Set(Vector2 value)
        {
            next = value;
            x.Set(value.x);
            y.Set(value.y);
        }

        /// <summary>Sets the value at once, this frame included.</summary>
        internal void SetNow(Vector2 value)
        {
            Set(value);
            now = value;
            base.Commit();
        }

        public override Vector2 ReadValue() => now;

        internal override float Magnitude => now.magnitude;

        internal override void Commit()
        {
            now = next;
            base.Commit();
            if (resets) Set(Vector2.zero);
        }
    }

    public class StickControl : Vector2Control
    {
        public StickControl(string name) : base(name) { }
    }

    /// <summary>The d-pad: four buttons; its value is the direction they make.</summary>
    public class DpadControl : InputControl<Vector2>
    {
        public DpadControl(string name) : base(name)
        {
            up = Add(new ButtonControl("up"));
            down = Add(new ButtonControl("down"));
            left = Add(new ButtonControl("left"));
            right = Add(new ButtonControl("right"));
        }

        public ButtonControl up { get; }

        public ButtonControl down { get; }

        public ButtonControl left { get; }

        public ButtonControl right { get; }

        public override Vector2 ReadValue() =>
            new Vector2((right.isPressed ? 1f : 0f) - (left.isPressed ? 1f : 0f), (up.isPressed ? 1f : 0f) - (down.isPressed ? 1f : 0f));

        internal override float Magnitude => ReadValue().magnitude;
    }
}
