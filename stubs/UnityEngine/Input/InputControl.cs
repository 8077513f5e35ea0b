// Stands in for the Unity engine: InputControl, one readable control (key, button, stick) of an input device.
namespace UnityEngine.InputSystem
{
    public abstract class InputControl
    {
        private readonly string controlName;
        private readonly InputDevice owner;

        protected InputControl(string name, InputDevice device)
        {
            controlName = name;
            owner = device ?? this as InputDevice;
        }

        public string name => controlName;

        public InputDevice device => owner;

        public string path => owner == this ? "/" + controlName : "/" + owner.name + "/" + controlName;

        // How far the control is actuated: 0 at rest, 1 for a fully pressed button.
        internal abstract float Magnitude();

        public override string ToString()
        {
            return GetType().Name + ":" + path;
        }
    }
}
