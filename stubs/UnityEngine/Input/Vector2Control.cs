// Stands in for the Unity engine: Vector2Control, a control holding a 2D value (pointer position, delta, stick).
using System;

namespace UnityEngine.InputSystem
{
    public class Vector2Control : InputControl
    {
        private Vector2 raw;

        public Vector2Control(string name, InputDevice device) : base(name, device)
        {
        }

        public virtual Vector2 ReadValue()
        {
            return raw;
        }

        // The value as the device reported it, before any processing.
        internal Vector2 RawValue => raw;

        internal void SetValue(Vector2 value)
        {
            raw = value;
        }

        internal override float Magnitude()
        {
            Vector2 v = ReadValue();
            return (float)Math.Sqrt(v.x * v.x + v.y * v.y);
        }
    }
}
