// Stands in for the Unity engine: AudioListener, the ears of the scene, with the global volume and pause.
namespace UnityEngine
{
    public class AudioListener : Behaviour
    {
        public static float volume { get; set; } = 1f;

        // While true, sources that do not ignore listener pause stop advancing.
        public static bool pause { get; set; }

        internal static void ResetStatics()
        {
            volume = 1f;
            pause = false;
        }
    }
}
