namespace Example
{
    /// <summary>Enemies, allies, bosses and loot.</summary>
    public static class CombatRig
    {
        public static void Build(SceneContext context)
        {
        }
    }
}
