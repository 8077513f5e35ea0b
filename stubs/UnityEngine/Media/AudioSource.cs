// Stands in for the Unity engine: AudioSource, which plays clips silently while keeping the play state and time.
using System;
using System.Collections.Generic;
using UnityEngine.Audio;

namespace UnityEngine
{
    public class AudioSource : Behaviour
    {

        private AudioClip currentClip;
        private float sourceVolume = 1f;
        private float sourcePitch = 1f;
        private float blend;
        private float doppler = 1f;
        private int sourcePriority = 128;

        // Playback state is not copied by Instantiate: a clone starts silent.
        [NonSerialized] private bool playing;
        [NonSerialized] private bool paused;
        [NonSerialized] private float playTime;
        [NonSerialized] private readonly List<float> oneShotsLeft = new List<float>();
        [NonSerialized] private readonly List<string> playedClips = new List<string>();

        public bool loop { get; set; }
        public bool mute { get; set; }
        public bool playOnAwake { get; set; } = true;
        public bool ignoreListenerPause { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public AudioRolloffMode rolloffMode { get; set; } = AudioRolloffMode.Logarithmic;
        public AudioMixerGroup outputAudioMixerGroup { get; set; }

        // Host/test view: names of the clips started by Play and PlayOneShot, in order.
        public IReadOnlyList<string> PlayedClips => playedClips;

        public AudioClip clip
        {
            get => currentClip;
            set
            {
                // Giving a playing source another clip stops what it was playing.
                if (!ReferenceEquals(currentClip, value))
                {
                    playing = false;
                    paused = false;
                    playTime = 0f;
                }

                currentClip = value;
            }
        }

        public float volume
        {
            get => sourceVolume;
            set => sourceVolume = Mathf.Clamp01(value);
        }

        public float pitch
        {
            get => sourcePitch;
            set => sourcePitch = Mathf.Clamp(value, -3f, 3f);
        }

        public float spatialBlend
        {
            get => blend;
            set => blend = Mathf.Clamp01(value);
        }

        public float dopplerLevel
        {
            get => doppler;
            set => doppler = Mathf.Clamp(value, 0f, 5f);
        }

        public int priority
        {
            get => sourcePriority;
            set => sourcePriority = Mathf.Clamp(value, 0, 256);
        }

        public bool isPlaying => !paused && (playing || oneShotsLeft.Count > 0);

        public float time
        {
            get => playTime;
            set => playTime = currentClip ? Mathf.Clamp(value, 0f, currentClip.length) : 0f;
        }

        public void Play()
        {
            if (!CanPlay() || !currentClip)
            {
                return;
            }

            playing = true;
            paused = false;
            playTime = 0f;
            playedClips.Add(currentClip.name);
        }

        public void PlayOneShot(AudioClip clip) => PlayOneShot(clip, 1f);

        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
            if (!clip)
            {
                Debug.LogWarning("PlayOneShot was called with a null AudioClip.", this);
                return;
            }

            if (!CanPlay())
            {
                return;
            }

            // The volumeScale argument is ignored here, whereas in Unity it scales the loudness of
            // this one-shot; each one-shot only counts down its clip length.
            paused = false;
            oneShotsLeft.Add(clip.length);
            playedClips.Add(clip.name);
        }

        public void Stop()
        {
            playing = false;
            paused = false;
            playTime = 0f;
            oneShotsLeft.Clear();
        }

        public void Pause()
        {
            if (playing || oneShotsLeft.Count > 0)
            {
                paused = true;
            }
        }

        // Makes a temporary object that plays the clip and is destroyed when the clip is over.
        public static void PlayClipAtPoint(AudioClip clip, Vector3 position) => PlayClipAtPoint(clip, position, 1f);

        public static void PlayClipAtPoint(AudioClip clip, Vector3 position, float volume)
        {
            if (!clip)
            {
                return;
            }

            var gameObject = new GameObject("One shot audio");
            gameObject.transform.position = position;
            AudioSource source = gameObject.AddComponent<AudioSource>();
            source.clip = clip;
            source.spatialBlend = 1f;
            source.volume = volume;
            source.Play();
            // Destroy counts scaled time while audio runs in real time.
            Destroy(gameObject, clip.length * Mathf.Max(Time.timeScale, 0.01f));
        }

        internal override void OnEngineActiveChanged(bool nowLive)
        {
            base.OnEngineActiveChanged(nowLive);
            if (!nowLive)
            {
                Stop();
            }
            else if (playOnAwake && currentClip)
            {
                Play();
            }
        }

        // Audio runs on real time: Time.timeScale does not slow it, AudioListener.pause does.
        internal static void UpdateAll(float unscaledDeltaTime)
        {
            foreach (AudioSource source in FindObjectsByType<AudioSource>(FindObjectsSortMode.None))
            {
                if (source && source.isActiveAndEnabled)
                {
                    source.Advance(unscaledDeltaTime);
                }
            }
        }

        private void Advance(float unscaledDeltaTime)
        {
            if (paused || (AudioListener.pause && !ignoreListenerPause))
            {
                return;
            }

            // A negative pitch still moves time forward by its magnitude, unlike Unity, where a
            // negative pitch plays the clip backwards.
            float step = unscaledDeltaTime * Mathf.Abs(sourcePitch);
            if (playing)
            {
                float length = currentClip ? currentClip.length : 0f;
                playTime += step;
                if (playTime >= length)
                {
                    if (loop && length > 0f)
                    {
                        playTime %= length;
                    }
                    else
                    {
                        playing = false;
                        playTime = 0f;
                    }
                }
            }

            for (int i = oneShotsLeft.Count - 1; i >= 0; i--)
            {
                oneShotsLeft[i] -= step;
                if (oneShotsLeft[i] <= 0f)
                {
                    oneShotsLeft.RemoveAt(i);
                }
            }
        }

        private bool CanPlay()
        {
            if (!isActiveAndEnabled)
            {
                Debug.LogWarning("Can not play a disabled audio source", this);
                return false;
            }

            return true;
        }
    }
}
