namespace Example
{
    /// <summary>Scene exits, spawn points and the loading screen.</summary>
    public static class TransitionRig
    {
        public static void Build(SceneContext context)
        {
        }
    }
}
