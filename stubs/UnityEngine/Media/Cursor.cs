// Stands in for the Unity engine: Cursor, the mouse pointer's lock state and visibility.
namespace UnityEngine
{
    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; } = CursorLockMode.None;
        public static bool visible { get; set; } = true;

        internal static void ResetStatics()
        {
            lockState = CursorLockMode.None;
            visible = true;
        }
    }
}
