// Stands in for the Unity engine: Collider, the base of every physics shape on a GameObject.
using System;

namespace UnityEngine
{
    /// <summary>A bare Collider (e.g. added through RequireComponent) has no shape and is never hit.</summary>
    public class Collider : Component
    {
        private bool colliderEnabled = true;

        public bool enabled
        {
            get => colliderEnabled;
            set
            {
                if (colliderEnabled == value)
                {
                    return;
                }

                colliderEnabled = value;
                if (gameObject != null && !IsDestroyed)
                {
                    World.RefreshComponent(this);
                }
            }
        }

        public bool isTrigger { get; set; }

        /// <summary>The Rigidbody on this object or the nearest parent, as Unity attaches it.</summary>
        public Rigidbody attachedRigidbody => gameObject != null ? gameObject.GetComponentInParent<Rigidbody>(true) : null;

        /// <summary>World-space axis-aligned box around the shape (zero size at the origin when disabled).</summary>
        public Bounds bounds
        {
            get
            {
                if (!IsQueryable || !TryGetWorldShape(out WorldShape shape))
                {
                    return new Bounds(Vector3.zero, Vector3.zero);
                }

                shape.GetAabb(out Vector3 min, out Vector3 max);
                if (shape.Kind == ShapeKind.Ground)
                {
                    Vector3 origin = transform.position;
                    return new Bounds(new Vector3(origin.x, shape.GroundY, origin.z), new Vector3(2f * WorldShape.Far, 0f, 2f * WorldShape.Far));
                }

                return new Bounds((min + max) * 0.5f, max - min);
            }
        }

        /// <summary>The point of the collider nearest to `position`; the position itself when inside.</summary>
        public Vector3 ClosestPoint(Vector3 position)
        {
            if (!IsQueryable || !TryGetWorldShape(out WorldShape shape))
            {
                return position;
            }

            return ShapeMath.ClosestPoint(shape, position);
        }

        internal override bool IsSwitchedOn => colliderEnabled;

        /// <summary>Enabled, not destroyed, and its GameObject active in the hierarchy (never a prefab asset).</summary>
        internal bool IsQueryable => colliderEnabled && !IsDestroyed && gameObject != null && gameObject.activeInHierarchy;

        internal virtual bool TryGetWorldShape(out WorldShape shape)
        {
            shape = default;
            return false;
        }

        internal static float MaxAbs(float a, float b)
        {
            return Math.Max(Math.Abs(a), Math.Abs(b));
        }

        internal override void OnEngineAttach()
        {
            Physics.Register(this);
        }

        internal override void OnEngineDestroy()
        {
            Physics.Unregister(this);
        }
    }
}
