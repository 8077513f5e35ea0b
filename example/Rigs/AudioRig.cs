namespace Example
{
    /// <summary>The audio configuration and the settings screen.</summary>
    public static class AudioRig
    {
        public static void Build(SceneContext context)
        {
        }
    }
}
