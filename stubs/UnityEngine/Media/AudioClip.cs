// Stands in for the Unity engine: AudioClip, a sound asset with a length but no audible data.
namespace UnityEngine
{
    public sealed class AudioClip : Object
    {
        private AudioClip()
        {
        }

        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;

        // Host API as in Unity: a clip of the given size whose samples are all silent.
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            return new AudioClip
            {
                name = name,
                samples = Mathf.Max(0, lengthSamples),
                channels = Mathf.Max(1, channels),
                frequency = Mathf.Max(0, frequency)
            };
        }
    }
}
