namespace Example
{
    /// <summary>The player rig: the hero, the main camera and the HUD.</summary>
    public static class PlayerRig
    {
        public static void Build(SceneContext context)
        {
        }
    }
}
