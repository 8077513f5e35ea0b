// Stands in for the Unity engine: KeyControl, one key of the keyboard.
namespace UnityEngine.InputSystem
{
    public class KeyControl : ButtonControl
    {
        public KeyControl(Key key, InputDevice device) : base(Keyboard.ControlNameOf(key), device)
        {
            keyCode = key;
        }

        public Key keyCode { get; }
    }
}
