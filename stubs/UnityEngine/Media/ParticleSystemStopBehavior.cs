// Stands in for the Unity engine: ParticleSystemStopBehavior, whether stopping also clears live particles.
namespace UnityEngine
{
    public enum ParticleSystemStopBehavior
    {
        StopEmittingAndClear = 0,
        StopEmitting = 1
    }
}
