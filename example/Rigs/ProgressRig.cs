namespace Example
{
    /// <summary>Saves, quests, the shop, the inventory HUD and game over.</summary>
    public static class ProgressRig
    {
        public static void Build(SceneContext context)
        {
        }
    }
}
