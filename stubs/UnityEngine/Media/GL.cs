// Stands in for the Unity engine: GL, of which only Clear is needed: it fills RenderTexture.active.
namespace UnityEngine
{
    public static class GL
    {
        public static void Clear(bool clearDepth, bool clearColor, Color backgroundColor, float depth = 1f)
        {
            RenderTexture target = RenderTexture.active;
            if (clearColor && target)
            {
                target.ClearTo(backgroundColor);
            }
        }
    }
}
