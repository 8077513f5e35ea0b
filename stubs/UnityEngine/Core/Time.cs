// Stands in for the Unity engine: Time, advanced by EngineHost one frame at a time.
namespace UnityEngine
{
    /// <summary>
    /// Static clock that scripts read; its values change only through the internal setters and
    /// ResetClock, which restores the defaults.
    /// </summary>
    public static class Time
    {
        private static float scale = 1f;

        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static float fixedTime { get; internal set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static int frameCount { get; internal set; }
        public static bool inFixedTimeStep { get; internal set; }

        public static float timeScale
        {
            get => scale;
            set => scale = value < 0f ? 0f : value;
        }

        internal static void ResetClock()
        {
            time = 0f;
            deltaTime = 0f;
            unscaledTime = 0f;
            unscaledDeltaTime = 0f;
            fixedTime = 0f;
            fixedDeltaTime = 0.02f;
            frameCount = 0;
            scale = 1f;
        }
    }
}
