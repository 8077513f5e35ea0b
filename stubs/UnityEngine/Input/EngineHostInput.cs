// Stands in for the Unity engine: the input step of the host's frame loop.
namespace UnityEngine
{
    public static partial class EngineHost
    {
        static partial void InputBeginFrame()
        {
            InputSystem.InputHost.BeginFrame();
        }
    }
}
