// Stands in for the Unity engine: a collider's shape placed in the world (sphere, capsule, oriented box, ground).
namespace UnityEngine
{
    /// <summary>
    /// Describes a collider placed in world space as one tagged value: the kind decides which
    /// fields carry meaning, and the factories, translation, bounding-box and lowest-point queries
    /// each branch on it. Ground spans plus and minus Far in x and z, and it has no finite lowest
    /// point.
    /// </summary>
    internal enum ShapeKind
    {
        Sphere,
        Capsule,
        Box,
        Ground
    }

    /// <summary>Sphere and capsule are a segment A..B with a radius; a box has centre A, Rotation and
    /// HalfExtents; the ground is the solid half-space below GroundY.</summary>
    internal struct WorldShape
    {
        public const float Far = 1e30f;

        public ShapeKind Kind;
        public Vector3 A;
        public Vector3 B;
        public float Radius;
        public Quaternion Rotation;
        public Vector3 HalfExtents;
        public float GroundY;

        public bool IsRounded => Kind == ShapeKind.Sphere || Kind == ShapeKind.Capsule;

        public static WorldShape Sphere(Vector3 center, float radius)
        {
            return new WorldShape { Kind = ShapeKind.Sphere, A = center, B = center, Radius = radius, Rotation = Quaternion.identity };
        }

        public static WorldShape Capsule(Vector3 a, Vector3 b, float radius)
        {
            return new WorldShape { Kind = ShapeKind.Capsule, A = a, B = b, Radius = radius, Rotation = Quaternion.identity };
        }

        public static WorldShape Box(Vector3 center, Quaternion rotation, Vector3 halfExtents)
        {
            return new WorldShape { Kind = ShapeKind.Box, A = center, B = center, Rotation = rotation, HalfExtents = halfExtents };
        }

        public static WorldShape Ground(float y)
        {
            return new WorldShape { Kind = ShapeKind.Ground, GroundY = y, Rotation = Quaternion.identity };
        }

        public WorldShape Moved(Vector3 offset)
        {
            WorldShape moved = this;
            moved.A += offset;
            moved.B += offset;
            if (Kind == ShapeKind.Ground)
            {
                moved.GroundY += offset.y;
            }

            return moved;
        }

        public Vector3 Center => Kind == ShapeKind.Capsule ? (A + B) * 0.5f : A;

        public void GetAabb(out Vector3 min, out Vector3 max)
        {
            switch (Kind)
            {
                case ShapeKind.Ground:
                    min = new Vector3(-Far, -Far, -Far);
                    max = new Vector3(Far, GroundY, Far);
                    return;
                case ShapeKind.Box:
                    Vector3 extent = ShapeMath.BoxAabbExtent(Rotation, HalfExtents);
                    min = A - extent;
                    max = A + extent;
                    return;
                default:
                    Vector3 r = new Vector3(Radius, Radius, Radius);
                    min = Vector3.Min(A, B) - r;
                    max = Vector3.Max(A, B) + r;
                    return;
            }
        }

        /// <summary>The lowest point of the shape (used against the ground).</summary>
        public Vector3 LowestPoint()
        {
            switch (Kind)
            {
                case ShapeKind.Box:
                    Vector3 point = A;
                    for (int i = 0; i < 3; i++)
                    {
                        Vector3 axis = ShapeMath.BoxAxis(Rotation, i);
                        point -= axis * (HalfExtents[i] * (axis.y >= 0f ? 1f : -1f));
                    }

                    return point;
                case ShapeKind.Ground:
                    return new Vector3(0f, -Far, 0f);
                default:
                    Vector3 low = A.y <= B.y ? A : B;
                    return low - new Vector3(0f, Radius, 0f);
            }
        }
    }
}
