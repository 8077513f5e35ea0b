// Stands in for the Unity engine: ButtonControl, a control that is pressed once its value reaches the press point.
namespace UnityEngine.InputSystem
{
    public class ButtonControl : AxisControl
    {
        public const float DefaultPressPoint = 0.5f;

        // Input frame numbers (InputHost.FrameSerial) in which the button last went down / up.
        private long pressedSerial = -1;
        private long releasedSerial = -1;

        public ButtonControl(string name, InputDevice device) : base(name, device)
        {
        }

        public bool isPressed => ReadValue() >= DefaultPressPoint;

        public bool wasPressedThisFrame => pressedSerial == InputHost.FrameSerial;

        // Records each crossing of the press point, so a press and release between two frames both show this frame.
        internal override void SetValue(float value)
        {
            bool before = isPressed;
            base.SetValue(value);
            bool after = isPressed;
            if (!before && after)
            {
                pressedSerial = InputHost.FrameSerial;
            }
            else if (before && !after)
            {
                releasedSerial = InputHost.FrameSerial;
            }
        }
    }
}
