// Stands in for the Unity engine: StickControl, a thumbstick read through the default radial dead zone.
using System;

namespace UnityEngine.InputSystem
{
    public class StickControl : Vector2Control
    {
        // Input System defaults: below 0.125 reads as centred, from 0.925 on as fully deflected.
        public const float DeadZoneMin = 0.125f;
        public const float DeadZoneMax = 0.925f;

        public StickControl(string name, InputDevice device) : base(name, device)
        {
        }

        public override Vector2 ReadValue()
        {
            Vector2 v = RawValue;
            float length = (float)Math.Sqrt(v.x * v.x + v.y * v.y);
            if (length < DeadZoneMin || length <= 0f)
            {
                return new Vector2(0f, 0f);
            }

            float scaled = Math.Min(1f, (length - DeadZoneMin) / (DeadZoneMax - DeadZoneMin));
            return new Vector2(v.x / length * scaled, v.y / length * scaled);
        }
    }
}
