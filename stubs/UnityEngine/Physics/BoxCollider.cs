// Stands in for the Unity engine: BoxCollider, an oriented box around a local centre.
namespace UnityEngine
{
    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; } = Vector3.zero;
        public Vector3 size { get; set; } = Vector3.one;

        internal override bool TryGetWorldShape(out WorldShape shape)
        {
            Transform t = transform;
            Vector3 scale = t.lossyScale;
            Vector3 half = new Vector3(
                Mathf.Abs(size.x * scale.x) * 0.5f,
                Mathf.Abs(size.y * scale.y) * 0.5f,
                Mathf.Abs(size.z * scale.z) * 0.5f);
            shape = WorldShape.Box(t.TransformPoint(center), t.rotation, half);
            return true;
        }
    }
}
