// Stand-in for the Unity engine: the Input System's actions (InputAction, its callback context,
// action maps and assets, PlayerInput). An enabled action watches the controls its bindings' paths
// name and, in InputSystem.FrameUpdate, raises started/performed/canceled.
using System;
using System.Collections.Generic;

namespace UnityEngine.InputSystem
{
    public enum InputActionType
    {
        Value,
        Button,
        PassThrough
    }

    public enum InputActionPhase
    {
        Disabled,
        Waiting,
        Started,
        Performed,
        Canceled
    }

    public struct InputBinding
    {
        public string path { get; set; }
    }

    public class InputAction : IDisposable
    {
        private readonly List<InputBinding> bindings = new List<InputBinding>();
        private readonly InputActionType type;
        private bool actuated, wasActuated;
        private InputControl active;

        public InputAction(string name = null, InputActionType type = InputActionType.Value, string binding = null)
        {
            this.name = name;
            this.type = type;
            if (binding != null) AddBinding(binding);
        }

        public string name { get; }

        public bool enabled { get; private set; }

        public InputActionPhase phase { get; private set; }

        public event Action<CallbackContext> started;

        public event Action<CallbackContext> performed;

        public event Action<CallbackContext> canceled;

        public BindingSyntax AddBinding(string path)
        {
            bindings.Add(new InputBinding { path = path });
            return new BindingSyntax(this, bindings.Count - 1);
        }

        public BindingSyntax ChangeBinding(int index)
        {
            if (index < 0 || index >= bindings.Count) throw new ArgumentOutOfRangeException(nameof(index));
            return new BindingSyntax(this, index);
        }

        /// <summary>The binding's control as a player reads it: "E" for &lt;Keyboard&gt;/e.</summary>
        public string GetBindingDisplayString(int bindingIndex) =>
            InputControlPath.ToHumanReadableString(bindings[bindingIndex].path, InputControlPath.HumanReadableStringOptions.OmitDevice);

        public void Enable()
        {
            if (enabled) return;
            enabled = true;
            phase = InputActionPhase.Waiting;
            Read();
            // A button already held when the action is enabled counts as held, not as a new press.
            wasActuated = type == InputActionType.Button && actuated;
            InputSystem.enabledActions.Add(this);
        }

        public void Disable()
        {
            if (!enabled) return;
            InputSystem.enabledActions.Remove(this);
            if (actuated) Raise(canceled, InputActionPhase.Canceled);
            enabled = false;
            phase = InputActionPhase.Disabled;
            actuated = wasActuated = false;
        }

        public void Dispose() => Disable();

        public bool IsPressed() => enabled && actuated;

        public bool WasPressedThisFrame() => enabled && actuated && !wasActuated;

        public bool WasReleasedThisFrame() => enabled && !actuated && wasActuated;

        public TValue ReadValue<TValue>() where TValue : struct
        {
            return enabled && active != null ? Convert<TValue>(active.Value) : default;
        }

        /// <summary>Reads this frame's state and raises the callbacks (InputSystem.FrameUpdate).</summary>
        internal void Update()
        {
            if (!enabled) return;
            object before = active?.Value;
            wasActuated = actuated;
            Read();
            if (actuated && !wasActuated)
            {
                if (type != InputActionType.PassThrough) Raise(started, InputActionPhase.Started);
                Raise(performed, InputActionPhase.Performed);
            }
            else if (actuated && type != InputActionType.Button && !Equals(before, active?.Value))
                Raise(performed, InputActionPhase.Performed);
            else if (!actuated && wasActuated)
                Raise(type == InputActionType.PassThrough ? performed : canceled,
                    type == InputActionType.PassThrough ? InputActionPhase.Performed : InputActionPhase.Canceled);
        }

        /// <summary>The bound control with the largest value drives the action.</summary>
        private void Read()
        {
            InputControl best = null;
            float most = 0f;
            foreach (InputBinding binding in bindings)
            {
                InputControl control = InputSystem.FindControl(binding.path);
                if (control != null && (best == null || control.Magnitude > most))
                {
                    best = control;
                    most = control.Magnitude;
                }
            }
            active = best;
            actuated = type == InputActionType.Button ? most >= 0.5f : most > 0f;
        }

        private void Raise(Action<CallbackContext> callback, InputActionPhase newPhase)
        {
            phase = newPhase;
            callback?.Invoke(new CallbackContext(this, newPhase));
            if (newPhase == InputActionPhase.Canceled) phase = InputActionPhase.Waiting;
        }

        /// <summary>
        /// A value of another type is converted: a Vector2 becomes its length when a float is asked
        /// for, and a float f becomes (f, 0) when a Vector2 is asked for. Any other mismatch gives
        /// default. The Input System instead throws InvalidOperationException when the requested
        /// type does not match the control's value type.
        /// </summary>
        internal static TValue Convert<TValue>(object value) where TValue : struct
        {
            if (value is TValue same) return same;
            if (value is Vector2 v && typeof(TValue) == typeof(float)) return (TValue)(object)v.magnitude;
            if (value is float f && typeof(TValue) == typeof(Vector2)) return (TValue)(object)new Vector2(f, 0f);
            return default;
        }

        public struct CallbackContext
        {
            private readonly object value;

            public CallbackContext(InputAction action, InputActionPhase phase)
            {
                this.action = action;
                this.phase = phase;
                control = action?.active;
                value = control?.Value;
            }

            public InputAction action { get; }

            public InputActionPhase phase { get; }

            public InputControl control { get; }

            public bool started => phase == InputActionPhase.Started;

            public bool performed => phase == InputActionPhase.Performed;

            public bool canceled => phase == InputActionPhase.Canceled;

            public TValue ReadValue<TValue>() where TValue : struct => value == null ? default : Convert<TValue>(value);

        }

        public struct BindingSyntax
        {
            private readonly InputAction action;
            private readonly int index;

            internal BindingSyntax(InputAction action, int index)
            {
                this.action = action;
                this.index = index;
            }

            public BindingSyntax WithPath(string path)
            {
                action.bindings[index] = new InputBinding { path = path };
                return this;
            }
        }
    }

    public class InputActionMap
    {
        private readonly List<InputAction> actions = new List<InputAction>();

        public InputActionMap(string name = null)
        {
            this.name = name;
        }

        public string name { get; }

        public InputAction AddAction(string name, InputActionType type = InputActionType.Value, string binding = null)
        {
            var action = new InputAction(name, type, binding);
            actions.Add(action);
            return action;
        }

        public InputAction FindAction(string nameOrId, bool throwIfNotFound = false)
        {
            foreach (InputAction action in actions)
                if (string.Equals(action.name, nameOrId, StringComparison.OrdinalIgnoreCase)) return action;
            if (throwIfNotFound) throw new ArgumentException("No action '" + nameOrId + "' in map '" + name + "'");
            return null;
        }

        public void Enable()
        {
            foreach (InputAction action in actions) action.Enable();
        }

        public void Disable()
        {
            foreach (InputAction action in actions) action.Disable();
        }
    }

    public class InputActionAsset
    {
        private readonly List<InputActionMap> maps = new List<InputActionMap>();

        public InputActionMap AddActionMap(string name)
        {
            var map = new InputActionMap(name);
            maps.Add(map);
            return map;
        }

        /// <summary>Finds "Action" in any map, or "Map/Action".</summary>
        public InputAction FindAction(string actionNameOrId, bool throwIfNotFound = false)
        {
            int slash = actionNameOrId.IndexOf('/');
            foreach (InputActionMap map in maps)
            {
                if (slash >= 0 && !string.Equals(map.name, actionNameOrId.Substring(0, slash), StringComparison.OrdinalIgnoreCase)) continue;
                InputAction action = map.FindAction(slash >= 0 ? actionNameOrId.Substring(slash + 1) : actionNameOrId);
                if (action != null) return action;
            }
            if (throwIfNotFound) throw new ArgumentException("No action '" + actionNameOrId + "'");
            return null;
        }

        public void Enable()
        {
            foreach (InputActionMap map in maps) map.Enable();
        }

        public void Disable()
        {
            foreach (InputActionMap map in maps) map.Disable();
        }
    }

    /// <summary>The component the game keeps its actions on.</summary>
    public class PlayerInput : MonoBehaviour
    {
        public InputActionAsset actions;
    }
}

namespace UnityEngine.InputSystem.UI
{
    /// <summary>
    /// This stub's body is empty, so it handles no pointer or navigation input. The Input System's
    /// module turns input actions into UI events for the EventSystem.
    /// </summary>
    public class InputSystemUIInputModule : MonoBehaviour
    {
    }
}
