// Stands in for the Unity engine: RigidbodyInterpolation (kept on the body; there is no rendering to smooth).
namespace UnityEngine
{
    public enum RigidbodyInterpolation
    {
        None = 0,
        Interpolate = 1,
        Extrapolate = 2
    }
}
