// Stands in for the Unity engine: Keyboard, the always-present keyboard device with one KeyControl per Key.
using System;
using System.Collections.Generic;

namespace UnityEngine.InputSystem
{
    public class Keyboard : InputDevice
    {
        private readonly Dictionary<Key, KeyControl> keys = new Dictionary<Key, KeyControl>();

        public Keyboard() : base("Keyboard")
        {
            foreach (Key key in Enum.GetValues(typeof(Key)))
            {
                if (key != Key.None)
                {
                    keys[key] = AddControl(new KeyControl(key, this));
                }
            }
        }

        public static Keyboard current => InputHost.CurrentKeyboard;

        public KeyControl this[Key key]
        {
            get
            {
                if (!keys.TryGetValue(key, out KeyControl control))
                {
                    throw new ArgumentOutOfRangeException(nameof(key));
                }

                return control;
            }
        }

        // Control names as binding paths write them: "w", "leftShift", "space", "1" for Digit1.
        internal static string ControlNameOf(Key key)
        {
            string text = key.ToString();
            if (text.StartsWith("Digit", StringComparison.Ordinal))
            {
                return text.Substring(5);
            }

            return char.ToLowerInvariant(text[0]) + text.Substring(1);
        }

        // Accepts a control name ("leftShift", "1") or a Key name ("LeftShift", "Digit1"), any case.
        internal KeyControl FindKey(string text)
        {
            if (FindControl(text) is KeyControl byControl)
            {
                return byControl;
            }

            if (!string.IsNullOrEmpty(text) && !char.IsDigit(text[0]) &&
                Enum.TryParse(text, true, out Key key) && keys.TryGetValue(key, out KeyControl byKey))
            {
                return byKey;
            }

            return null;
        }

        public KeyControl spaceKey => this[Key.Space];
        public KeyControl enterKey => this[Key.Enter];
        public KeyControl escapeKey => this[Key.Escape];

        public KeyControl eKey => this[Key.E];

    }
}
