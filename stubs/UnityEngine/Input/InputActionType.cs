// Stands in for the Unity engine: InputActionType, how an action turns control changes into its state.
namespace UnityEngine.InputSystem
{
    public enum InputActionType
    {
        Value,
        Button,
        PassThrough
    }
}
