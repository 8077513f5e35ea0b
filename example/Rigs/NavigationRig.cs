namespace Example
{
    /// <summary>Navigation markers, the 3D arrow and the minimap.</summary>
    public static class NavigationRig
    {
        public static void Build(SceneContext context)
        {
        }
    }
}
