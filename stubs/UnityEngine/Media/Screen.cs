// Stands in for the Unity engine: Screen, the size of the game window (the host may change it).
namespace UnityEngine
{
    public static class Screen
    {
        public static int width { get; private set; } = 1920;
        public static int height { get; private set; } = 1080;
        public static float dpi { get; private set; } = 96f;
        public static bool fullScreen { get; set; } = true;

        internal static void ResetStatics()
        {
            width = 1920;
            height = 1080;
            dpi = 96f;
            fullScreen = true;
        }
    }
}
