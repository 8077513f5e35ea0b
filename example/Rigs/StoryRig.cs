namespace Example
{
    /// <summary>The intro, Tessa's tour, the consequence encounter and the final battle.</summary>
    public static class StoryRig
    {
        public static void Build(SceneContext context)
        {
        }
    }
}
