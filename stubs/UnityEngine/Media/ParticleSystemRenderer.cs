// Stands in for the Unity engine: ParticleSystemRenderer, the renderer of a particle system (no particles are simulated).
namespace UnityEngine
{
    public class ParticleSystemRenderer : Renderer
    {
        internal override Bounds LocalBounds => new Bounds(Vector3.zero, Vector3.zero);
    }
}
