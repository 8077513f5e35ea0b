namespace Example
{
    /// <summary>The assets the game loads through Resources, registered as the build would ship them.</summary>
    public static class GameAssets
    {
        public static void Register()
        {
        }
    }
}
