// Stands in for the Unity engine: RenderMode, how a Canvas is placed (screen overlay, camera, world).
namespace UnityEngine
{
    public enum RenderMode
    {
        ScreenSpaceOverlay = 0,
        ScreenSpaceCamera = 1,
        WorldSpace = 2
    }
}
