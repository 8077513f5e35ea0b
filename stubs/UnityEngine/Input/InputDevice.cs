// Stands in for the Unity engine: InputDevice, the base of keyboard, mouse and gamepad.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace UnityEngine.InputSystem
{
    public abstract class InputDevice : InputControl
    {
        private readonly List<InputControl> controls = new List<InputControl>();
        private readonly Dictionary<string, InputControl> byName =
            new Dictionary<string, InputControl>(StringComparer.OrdinalIgnoreCase);

        protected InputDevice(string name) : base(name, null)
        {
        }

        protected T AddControl<T>(T control) where T : InputControl
        {
            controls.Add(control);
            byName[control.name] = control;
            return control;
        }

        // Finds a direct control by its name, ignoring case as binding paths do.
        internal InputControl FindControl(string controlName)
        {
            if (controlName == null)
            {
                return null;
            }

            // Only a direct child's name matches here, so a nested path such as "leftStick/x"
            // finds nothing, unlike Unity's control lookup.
            byName.TryGetValue(controlName, out InputControl control);
            return control;
        }

        internal void ReleaseAllButtons()
        {
            foreach (InputControl control in controls)
            {
                if (control is ButtonControl button)
                {
                    button.SetValue(0f);
                }
            }
        }

        internal override float Magnitude()
        {
            return 0f;
        }
    }
}
