// Stands in for the Unity engine: Mesh, vertex positions and the box around them.
namespace UnityEngine
{
    /// <summary>
    /// This stub keeps only vertex positions and bounds; Unity's Mesh also holds triangles,
    /// normals, UVs and colours.
    /// </summary>
    public sealed class Mesh : Object
    {
        private Vector3[] positions = new Vector3[0];

        public Mesh()
        {
        }

        internal Mesh(Mesh source)
        {
            positions = (Vector3[])source.positions.Clone();
            bounds = source.bounds;
        }

        public Bounds bounds { get; set; }

        // Assigning vertices recalculates the bounds, as Unity does.
        public Vector3[] vertices
        {
            get => (Vector3[])positions.Clone();
            set
            {
                positions = value != null ? (Vector3[])value.Clone() : new Vector3[0];
                RecalculateBounds();
            }
        }

        public void RecalculateBounds()
        {
            if (positions.Length == 0)
            {
                bounds = new Bounds(Vector3.zero, Vector3.zero);
                return;
            }

            var box = new Bounds(positions[0], Vector3.zero);
            for (int i = 1; i < positions.Length; i++)
            {
                box.Encapsulate(positions[i]);
            }

            bounds = box;
        }
    }
}
