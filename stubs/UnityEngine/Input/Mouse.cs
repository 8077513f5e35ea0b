// Stands in for the Unity engine: Mouse, the always-present pointer device (position in screen pixels, buttons, delta).
namespace UnityEngine.InputSystem
{
    public class Mouse : InputDevice
    {
        public Mouse() : base("Mouse")
        {
            position = AddControl(new Vector2Control("position", this));
            delta = AddControl(new Vector2Control("delta", this));
            leftButton = AddControl(new ButtonControl("leftButton", this));
            rightButton = AddControl(new ButtonControl("rightButton", this));
        }

        public static Mouse current => InputHost.CurrentMouse;

        public Vector2Control position { get; }

        // Movement of the position since the previous frame.
        public Vector2Control delta { get; }

        public ButtonControl leftButton { get; }

        public ButtonControl rightButton { get; }
    }
}
