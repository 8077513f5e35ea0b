// Stands in for the Unity engine: Gizmos, editor-only scene drawings; nothing is drawn here.
namespace UnityEngine
{
    public static class Gizmos
    {
        public static Color color { get; set; } = Color.white;

        public static void DrawWireSphere(Vector3 center, float radius)
        {
        }

        public static void DrawLine(Vector3 from, Vector3 to)
        {
        }

        internal static void ResetStatics() => color = Color.white;
    }
}
