// Stands in for the Unity engine: AxisControl, a control holding one float value.
using System;

namespace UnityEngine.InputSystem
{
    public class AxisControl : InputControl
    {
        private float current;

        public AxisControl(string name, InputDevice device) : base(name, device)
        {
        }

        public float ReadValue()
        {
            return current;
        }

        internal virtual void SetValue(float value)
        {
            current = value;
        }

        internal override float Magnitude()
        {
            return Math.Abs(current);
        }
    }
}
