// Stands in for the Unity engine: AudioMixer, which keeps exposed float parameters by name.
using System.Collections.Generic;

namespace UnityEngine.Audio
{
    public class AudioMixer : Object
    {
        private readonly Dictionary<string, float> values = new Dictionary<string, float>();

        public AudioMixer()
        {
        }

        public AudioMixer(string name)
        {
            this.name = name;
        }

        public bool SetFloat(string name, float value)
        {
            if (string.IsNullOrEmpty(name))
            {
                return false;
            }

            // Any non-empty name is stored and reported as set, unlike Unity, which returns false
            // for a parameter the mixer does not expose.
            values[name] = value;
            return true;
        }

        public bool GetFloat(string name, out float value)
        {
            if (name != null && values.TryGetValue(name, out value))
            {
                return true;
            }

            value = 0f;
            return false;
        }

    }
}
