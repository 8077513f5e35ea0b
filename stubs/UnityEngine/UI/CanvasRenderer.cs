// Stands in for the Unity engine: CanvasRenderer, the per-object UI draw hook (nothing is drawn here).
namespace UnityEngine
{
    public sealed class CanvasRenderer : Component
    {
    }
}
