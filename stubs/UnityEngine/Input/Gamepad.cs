// Stands in for the Unity engine: Gamepad, present only while the host has one connected.
using System;
using System.Linq;

namespace UnityEngine.InputSystem
{
    public class Gamepad : InputDevice
    {
        /// <summary>
        /// These canonical names are the only ones known here. In Unity the gamepad also answers to
        /// aliases such as "a" or "cross" for buttonSouth, and it has dpad and stick-press buttons,
        /// which this stub lacks.
        /// </summary>
        internal static readonly string[] ButtonNames =
        {
            "buttonSouth", "buttonEast", "buttonNorth", "buttonWest", "leftShoulder", "rightShoulder",
            "leftTrigger", "rightTrigger", "start", "select"
        };

        internal static readonly string[] StickNames = { "leftStick", "rightStick" };

        public Gamepad() : base("Gamepad")
        {
            foreach (string buttonName in ButtonNames)
            {
                AddControl(new ButtonControl(buttonName, this));
            }

            leftStick = AddControl(new StickControl("leftStick", this));
            rightStick = AddControl(new StickControl("rightStick", this));
        }

        public static Gamepad current => InputHost.CurrentGamepad;

        public ButtonControl buttonSouth => Button("buttonSouth");
        public ButtonControl buttonEast => Button("buttonEast");
        public ButtonControl buttonNorth => Button("buttonNorth");
        public ButtonControl buttonWest => Button("buttonWest");
        public ButtonControl leftShoulder => Button("leftShoulder");
        public ButtonControl rightShoulder => Button("rightShoulder");
        public ButtonControl leftTrigger => Button("leftTrigger");
        public ButtonControl rightTrigger => Button("rightTrigger");

        public StickControl leftStick { get; }

        public StickControl rightStick { get; }

        internal static string CanonicalButtonName(string text)
        {
            return ButtonNames.FirstOrDefault(n => string.Equals(n, text, StringComparison.OrdinalIgnoreCase));
        }

        internal static string CanonicalStickName(string text)
        {
            return StickNames.FirstOrDefault(n => string.Equals(n, text, StringComparison.OrdinalIgnoreCase));
        }

        private ButtonControl Button(string controlName)
        {
            return (ButtonControl)FindControl(controlName);
        }
    }
}
