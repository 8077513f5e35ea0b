// Stands in for the Unity engine: ParticleSystem, its settings and play state over time (no particles are simulated).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    [RequireComponent(typeof(ParticleSystemRenderer))]
    public class ParticleSystem : Component
    {

        // Unity's defaults for a new system.
        private float duration = 5f;
        private bool loop = true;
        private bool playOnAwake = true;
        /// <summary>
        /// The stub only stores prewarm, and Play always starts from time 0, whereas in Unity
        /// prewarm makes a looping system start as if one full cycle had already run.
        /// </summary>
        private bool prewarm;
        /// <summary>
        /// Nothing in this stub can change startLifetime from 5, because MainModule exposes no
        /// startLifetime as Unity's does; with the default duration of 5, a system that does not
        /// loop therefore plays for 10 seconds in UpdateAll.
        /// </summary>
        private float startLifetime = 5f;
        private MinMaxGradient startColor = new MinMaxGradient(Color.white);
        private bool colorOverLifetimeEnabled;
        private MinMaxGradient colorOverLifetimeColor = new MinMaxGradient(Color.white);
        private bool trailsEnabled;
        private MinMaxGradient trailsColorOverLifetime = new MinMaxGradient(Color.white);

        [NonSerialized] private bool playing;
        [NonSerialized] private float systemTime;

        public bool isPlaying => playing;
        /// <summary>
        /// This stub has no Pause, so isStopped is always the opposite of isPlaying; in Unity a
        /// paused system reports both as false.
        /// </summary>
        public bool isStopped => !playing;
        public float time => systemTime;

        public MainModule main => new MainModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);
        public TrailModule trails => new TrailModule(this);

        public void Play() => Play(true);

        public void Play(bool withChildren)
        {
            foreach (ParticleSystem system in Targets(withChildren))
            {
                // A system on an inactive object does not play.
                if (!system.gameObject.activeInHierarchy)
                {
                    continue;
                }

                if (!system.playing)
                {
                    system.systemTime = 0f;
                }

                system.playing = true;
            }
        }

        public void Stop() => Stop(true, ParticleSystemStopBehavior.StopEmitting);

        public void Stop(bool withChildren) => Stop(withChildren, ParticleSystemStopBehavior.StopEmitting);

        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            foreach (ParticleSystem system in Targets(withChildren))
            {
                system.playing = false;
                if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear)
                {
                    system.systemTime = 0f;
                }
            }
        }

        public void Clear() => Clear(true);

        public void Clear(bool withChildren)
        {
            // There are no simulated particles to remove; the call is kept for its callers.
        }

        internal override void OnEngineActiveChanged(bool nowLive)
        {
            base.OnEngineActiveChanged(nowLive);
            if (!nowLive)
            {
                Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
            }
            else if (playOnAwake)
            {
                Play(false);
            }
        }

        // A system that does not loop is over once its duration has passed and the last particle has lived out.
        internal static void UpdateAll(float deltaTime)
        {
            foreach (ParticleSystem system in FindObjectsByType<ParticleSystem>(FindObjectsSortMode.None))
            {
                if (!system || !system.playing || !system.gameObject.activeInHierarchy)
                {
                    continue;
                }

                system.systemTime += deltaTime;
                if (system.loop)
                {
                    if (system.duration > 0f && system.systemTime >= system.duration)
                    {
                        system.systemTime %= system.duration;
                    }
                }
                else if (system.systemTime >= system.duration + system.startLifetime)
                {
                    system.playing = false;
                    system.systemTime = system.duration;
                }
            }
        }

        private IEnumerable<ParticleSystem> Targets(bool withChildren)
        {
            return withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this };
        }

        public struct MainModule
        {
            private readonly ParticleSystem system;

            internal MainModule(ParticleSystem system)
            {
                this.system = system;
            }

            public float duration
            {
                get => system.duration;
                set
                {
                    if (system.playing && value != system.duration)
                    {
                        Debug.LogError("Setting the duration while system is still playing is not supported. Please wait until the system has stopped and all particles have expired or call Stop with ParticleSystemStopBehavior.StopEmittingAndClear to stop the system and clear all particles.", system);
                        return;
                    }

                    system.duration = Mathf.Max(0.05f, value);
                }
            }

            public bool loop
            {
                get => system.loop;
                set => system.loop = value;
            }

            public bool playOnAwake
            {
                get => system.playOnAwake;
                set => system.playOnAwake = value;
            }

            public bool prewarm
            {
                get => system.prewarm;
                set => system.prewarm = value;
            }

            public MinMaxGradient startColor
            {
                get => system.startColor;
                set => system.startColor = value;
            }
        }

        public struct ColorOverLifetimeModule
        {
            private readonly ParticleSystem system;

            internal ColorOverLifetimeModule(ParticleSystem system)
            {
                this.system = system;
            }

            public bool enabled
            {
                get => system.colorOverLifetimeEnabled;
                set => system.colorOverLifetimeEnabled = value;
            }

            public MinMaxGradient color
            {
                get => system.colorOverLifetimeColor;
                set => system.colorOverLifetimeColor = value;
            }
        }

        public struct TrailModule
        {
            private readonly ParticleSystem system;

            internal TrailModule(ParticleSystem system)
            {
                this.system = system;
            }

            public bool enabled
            {
                get => system.trailsEnabled;
                set => system.trailsEnabled = value;
            }

            public MinMaxGradient colorOverLifetime
            {
                get => system.trailsColorOverLifetime;
                set => system.trailsColorOverLifetime = value;
            }
        }

        public struct MinMaxGradient
        {
            public MinMaxGradient(Color color)
            {
                mode = ParticleSystemGradientMode.Color;
                colorMin = color;
                colorMax = color;
                gradient = null;
            }

            public MinMaxGradient(Color min, Color max)
            {
                mode = ParticleSystemGradientMode.TwoColors;
                colorMin = min;
                colorMax = max;
                gradient = null;
            }

            public MinMaxGradient(Gradient gradient)
            {
                mode = ParticleSystemGradientMode.Gradient;
                colorMin = Color.white;
                colorMax = Color.white;
                this.gradient = gradient;
            }

            public ParticleSystemGradientMode mode { get; set; }
            public Color colorMin { get; set; }
            public Color colorMax { get; set; }
            public Gradient gradient { get; set; }

            public Color color
            {
                get => colorMax;
                set => colorMax = value;
            }
        }
    }
}
