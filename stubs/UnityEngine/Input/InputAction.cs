// Stands in for the Unity engine: InputAction, a named action bound by control paths like "<Keyboard>/w".
using System;
using System.Collections.Generic;

namespace UnityEngine.InputSystem
{
    public class InputAction : IDisposable
    {
        private readonly List<Binding> bindings = new List<Binding>();

        // Action state, updated by the host while enabled (in InputBeginFrame, after each applied change).
        private long enabledSerial = -1;
        private bool actuatedLastUpdate;
        private bool initialCheckPending;
        private long pressedSerial = -1;
        private long releasedSerial = -1;

        public InputAction(string name = null, InputActionType type = InputActionType.Value, string binding = null,
            string interactions = null, string processors = null, string expectedControlType = null)
        {
            this.name = name;
            this.type = type;
            this.expectedControlType = expectedControlType;
            if (!string.IsNullOrEmpty(binding))
            {
                AddBinding(binding, interactions, processors);
            }
        }

        public string name { get; }

        public InputActionType type { get; }

        public string expectedControlType { get; }

        public bool enabled { get; private set; }

        public BindingSyntax AddBinding(string path, string interactions = null, string processors = null,
            string groups = null)
        {
            // This stub drops the interactions, processors and groups arguments, so a binding
            // always reads its control raw. Unity applies them to the binding.
            bindings.Add(new Binding { Path = path });
            return new BindingSyntax(this);
        }

        // "2DVector" and its alias "Dpad": parts up/down/left/right, read as buttons and normalized.
        public CompositeSyntax AddCompositeBinding(string composite, string interactions = null,
            string processors = null)
        {
            // Anything in parentheses is cut off, so a 2DVector here always reads in its default
            // digital normalized mode. Unity honours the mode and also registers other composites,
            // such as 1DAxis, which throw here.
            string kind = composite == null ? null : composite.Split('(')[0].Trim();
            if (!string.Equals(kind, "2DVector", StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(kind, "Dpad", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("No InputBindingComposite with name '" + composite + "' has been registered");
            }

            Binding binding = new Binding { Parts = new List<KeyValuePair<string, string>>() };
            bindings.Add(binding);
            return new CompositeSyntax(this, binding);
        }

        public void Enable()
        {
            if (enabled)
            {
                return;
            }

            enabled = true;
            enabledSerial = InputHost.FrameSerial;
            pressedSerial = -1;
            releasedSerial = -1;
            // A Value action checks the initial state at the next frame, so a held control presses it then;
            // a Button action ignores a control already held.
            initialCheckPending = type != InputActionType.Button;
            actuatedLastUpdate = !initialCheckPending && Actuation() >= ButtonControl.DefaultPressPoint;
            InputHost.RegisterAction(this);
        }

        public void Disable()
        {
            if (!enabled)
            {
                return;
            }

            enabled = false;
            initialCheckPending = false;
            actuatedLastUpdate = false;
            pressedSerial = -1;
            releasedSerial = -1;
            InputHost.UnregisterAction(this);
        }

        public void Dispose()
        {
            Disable();
            bindings.Clear();
        }

        public bool WasPressedThisFrame()
        {
            return enabled && pressedSerial == InputHost.FrameSerial;
        }

        // Reads the most strongly actuated bound control; default while disabled or before its first input frame.
        public TValue ReadValue<TValue>() where TValue : struct
        {
            if (!enabled || enabledSerial == InputHost.FrameSerial)
            {
                return default;
            }

            bool wantVector = typeof(TValue) == typeof(Vector2);
            if (!wantVector && typeof(TValue) != typeof(float))
            {
                throw new InvalidOperationException("Cannot read value of type '" + typeof(TValue).Name +
                    "' from action '" + name + "'");
            }

            float best = -1f;
            Vector2 bestVector = new Vector2(0f, 0f);
            float bestFloat = 0f;
            foreach (Binding binding in bindings)
            {
                if (binding.Parts != null)
                {
                    if (binding.Parts.Count == 0)
                    {
                        continue;
                    }

                    if (!wantVector)
                    {
                        throw CannotRead(typeof(TValue), "2DVector composite", "Vector2");
                    }

                    Vector2 v = CompositeValue(binding);
                    float m = Length(v);
                    if (m > best)
                    {
                        best = m;
                        bestVector = v;
                    }

                    continue;
                }

                InputControl control = InputHost.ResolveBinding(binding.Path);
                if (control == null)
                {
                    continue;
                }

                if (wantVector)
                {
                    if (!(control is Vector2Control vectorControl))
                    {
                        throw CannotRead(typeof(TValue), control.ToString(), "float");
                    }

                    Vector2 v = vectorControl.ReadValue();
                    float m = Length(v);
                    if (m > best)
                    {
                        best = m;
                        bestVector = v;
                    }
                }
                else
                {
                    if (!(control is AxisControl axis))
                    {
                        throw CannotRead(typeof(TValue), control.ToString(), "Vector2");
                    }

                    float value = axis.ReadValue();
                    if (Math.Abs(value) > best)
                    {
                        best = Math.Abs(value);
                        bestFloat = value;
                    }
                }
            }

            return wantVector ? (TValue)(object)bestVector : (TValue)(object)bestFloat;
        }

        public override string ToString()
        {
            return name ?? "<Unnamed>";
        }

        // Called after each change the host applied this frame, so the order of changes within a frame counts.
        internal void UpdateState(long serial)
        {
            bool actuated = Actuation() >= ButtonControl.DefaultPressPoint;
            if (!actuatedLastUpdate && actuated)
            {
                pressedSerial = serial;
            }
            else if (actuatedLastUpdate && !actuated)
            {
                releasedSerial = serial;
            }

            actuatedLastUpdate = actuated;
        }

        // At the first frame after Enable a Value action takes in controls already held (Unity's initial state check).
        internal void InitialStateCheck(long serial)
        {
            if (initialCheckPending)
            {
                initialCheckPending = false;
                UpdateState(serial);
            }
        }

        internal void ForceDisabled()
        {
            enabled = false;
            initialCheckPending = false;
            actuatedLastUpdate = false;
            pressedSerial = -1;
            releasedSerial = -1;
        }

        // Strongest magnitude over all bound controls (a composite counts with its vector's length).
        private float Actuation()
        {
            float best = 0f;
            foreach (Binding binding in bindings)
            {
                if (binding.Parts != null)
                {
                    best = Math.Max(best, Length(CompositeValue(binding)));
                    continue;
                }

                InputControl control = InputHost.ResolveBinding(binding.Path);
                if (control != null)
                {
                    best = Math.Max(best, control.Magnitude());
                }
            }

            return best;
        }

        // 2DVector in its default mode: each part counts as a button, the sum is normalized.
        private static Vector2 CompositeValue(Binding binding)
        {
            bool up = false, down = false, left = false, right = false;
            foreach (KeyValuePair<string, string> part in binding.Parts)
            {
                InputControl control = InputHost.ResolveBinding(part.Value);
                bool on = control != null && control.Magnitude() >= ButtonControl.DefaultPressPoint;
                if (!on)
                {
                    continue;
                }

                switch (part.Key.ToLowerInvariant())
                {
                    case "up": up = true; break;
                    case "down": down = true; break;
                    case "left": left = true; break;
                    case "right": right = true; break;
                }
            }

            float x = (right ? 1f : 0f) - (left ? 1f : 0f);
            float y = (up ? 1f : 0f) - (down ? 1f : 0f);
            float length = (float)Math.Sqrt(x * x + y * y);
            return length > 0f ? new Vector2(x / length, y / length) : new Vector2(0f, 0f);
        }

        private static float Length(Vector2 v)
        {
            return (float)Math.Sqrt(v.x * v.x + v.y * v.y);
        }

        private Exception CannotRead(Type wanted, string source, string valueType)
        {
            return new InvalidOperationException("Cannot read value of type '" + wanted.Name + "' from " + source +
                " bound to action '" + name + "' (value type '" + valueType + "')");
        }

        internal sealed class Binding
        {
            public string Path;
            public List<KeyValuePair<string, string>> Parts;
        }

        public readonly struct BindingSyntax
        {
            private readonly InputAction action;

            internal BindingSyntax(InputAction action)
            {
                this.action = action;
            }

            public bool valid => action != null;
        }

        public readonly struct CompositeSyntax
        {
            private readonly Binding composite;

            internal CompositeSyntax(InputAction action, Binding composite)
            {
                this.composite = composite;
            }

            /// <summary>
            /// This stub ignores the groups and processors arguments, while Unity stores them on
            /// the part binding.
            /// </summary>
            public CompositeSyntax With(string name, string binding, string groups = null, string processors = null)
            {
                string part = name == null ? null : name.Trim().ToLowerInvariant();
                if (part != "up" && part != "down" && part != "left" && part != "right")
                {
                    throw new InvalidOperationException("Cannot find part '" + name + "' on composite '2DVector'");
                }

                composite.Parts.Add(new KeyValuePair<string, string>(part, binding));
                return this;
            }
        }
    }
}
