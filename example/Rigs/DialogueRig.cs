namespace Example
{
    /// <summary>Dialogue, interaction prompts and the pause menu.</summary>
    public static class DialogueRig
    {
        public static void Build(SceneContext context)
        {
        }
    }
}
