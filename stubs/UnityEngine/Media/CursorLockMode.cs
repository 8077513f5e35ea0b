// Stands in for the Unity engine: CursorLockMode, how the pointer is held to the window.
namespace UnityEngine
{
    public enum CursorLockMode
    {
        None = 0,
        Locked = 1,
        Confined = 2
    }
}
