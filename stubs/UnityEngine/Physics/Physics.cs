// Stands in for the Unity engine: Physics, the world's gravity and its ray, shape-cast and overlap queries.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Physics
    {
        public const int IgnoreRaycastLayer = 1 << 2;
        public const int DefaultRaycastLayers = ~IgnoreRaycastLayer;
        public const int AllLayers = ~0;

        private static readonly Vector3 DefaultGravity = new Vector3(0f, -9.81f, 0f);

        internal static readonly List<Collider> Colliders = new List<Collider>();
        internal static readonly List<Rigidbody> Bodies = new List<Rigidbody>();

        public static Vector3 gravity { get; set; } = DefaultGravity;

        /// <summary>Transforms are read directly by every query, so there is nothing to push.</summary>
        public static void SyncTransforms()
        {
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            List<RaycastHit> hits = CastRay(origin, direction, maxDistance, layerMask, queryTriggerInteraction);
            hitInfo = hits.Count > 0 ? hits[0] : default;
            return hits.Count > 0;
        }

        /// <summary>
        /// Hits come back nearest first in this stub, so a results array that is too short keeps
        /// the closest ones; Unity leaves the order of non-alloc results undefined.
        /// </summary>
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return CopyInto(CastRay(origin, direction, maxDistance, layerMask, queryTriggerInteraction), results);
        }

        /// <summary>
        /// The returned hits are sorted by distance here, while Unity gives the results of its All
        /// casts in no set order.
        /// </summary>
        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return CastShape(WorldShape.Sphere(origin, radius), direction, maxDistance, layerMask, queryTriggerInteraction).ToArray();
        }

        public static RaycastHit[] CapsuleCastAll(Vector3 point1, Vector3 point2, float radius, Vector3 direction, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return CastShape(WorldShape.Capsule(point1, point2, radius), direction, maxDistance, layerMask, queryTriggerInteraction).ToArray();
        }

        public static int CapsuleCastNonAlloc(Vector3 point1, Vector3 point2, float radius, Vector3 direction, RaycastHit[] results,
            float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return CopyInto(CastShape(WorldShape.Capsule(point1, point2, radius), direction, maxDistance, layerMask, queryTriggerInteraction), results);
        }

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Overlap(WorldShape.Sphere(position, radius), layerMask, queryTriggerInteraction).ToArray();
        }

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = AllLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            List<Collider> found = Overlap(WorldShape.Sphere(position, radius), layerMask, queryTriggerInteraction);
            int count = results == null ? 0 : Math.Min(results.Length, found.Count);
            for (int i = 0; i < count; i++)
            {
                results[i] = found[i];
            }

            return count;
        }

        /// <summary>Clears the collider and body registries, the contact memory and gravity (for world resets).</summary>
        internal static void ResetModuleState()
        {
            Colliders.Clear();
            Bodies.Clear();
            PhysicsSimulation.Reset();
            gravity = DefaultGravity;
        }

        internal static void Register(Collider collider)
        {
            if (!Colliders.Contains(collider))
            {
                Colliders.Add(collider);
            }
        }

        internal static void Unregister(Collider collider)
        {
            Colliders.Remove(collider);
        }

        internal static void Register(Rigidbody body)
        {
            if (!Bodies.Contains(body))
            {
                Bodies.Add(body);
            }
        }

        internal static void Unregister(Rigidbody body)
        {
            Bodies.Remove(body);
        }

        /// <summary>Live colliders on a layer in the mask, triggers left out when the query ignores them.</summary>
        internal static bool Accepts(Collider collider, int layerMask, QueryTriggerInteraction triggers)
        {
            if (collider == null || !collider.IsQueryable)
            {
                return false;
            }

            // This stub has no Physics.queriesHitTriggers setting, so UseGlobal always counts
            // triggers. That matches Unity only while the setting keeps its default of true.
            if (collider.isTrigger && triggers == QueryTriggerInteraction.Ignore)
            {
                return false;
            }

            int layer = collider.gameObject.layer;
            return layer >= 0 && layer < 32 && (layerMask & (1 << layer)) != 0;
        }

        private static List<RaycastHit> CastRay(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction triggers)
        {
            var hits = new List<RaycastHit>();
            float length = direction.magnitude;
            if (length < 1e-7f || maxDistance < 0f)
            {
                return hits;
            }

            direction /= length;
            for (int i = 0; i < Colliders.Count; i++)
            {
                Collider collider = Colliders[i];
                if (!Accepts(collider, layerMask, triggers) || !collider.TryGetWorldShape(out WorldShape shape))
                {
                    continue;
                }

                if (ShapeMath.Raycast(origin, direction, shape, out float distance, out Vector3 normal) && distance <= maxDistance)
                {
                    hits.Add(new RaycastHit(collider, origin + direction * distance, normal, distance));
                }
            }

            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            return hits;
        }

        private static List<RaycastHit> CastShape(WorldShape probe, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction triggers)
        {
            var hits = new List<RaycastHit>();
            float length = direction.magnitude;
            if (length < 1e-7f || maxDistance < 0f || probe.Radius < 0f)
            {
                return hits;
            }

            direction /= length;
            probe.GetAabb(out Vector3 startMin, out Vector3 startMax);
            float reach = Math.Min(maxDistance, 1e6f);
            Vector3 end = direction * reach;
            Vector3 sweptMin = Vector3.Min(startMin, startMin + end);
            Vector3 sweptMax = Vector3.Max(startMax, startMax + end);
            for (int i = 0; i < Colliders.Count; i++)
            {
                Collider collider = Colliders[i];
                if (!Accepts(collider, layerMask, triggers) || !collider.TryGetWorldShape(out WorldShape shape))
                {
                    continue;
                }

                shape.GetAabb(out Vector3 min, out Vector3 max);
                if (!AabbOverlap(sweptMin, sweptMax, min, max, 0.001f))
                {
                    continue;
                }

                if (ShapeMath.Sweep(probe, direction, maxDistance, shape, out float distance, out Vector3 point, out Vector3 normal))
                {
                    hits.Add(new RaycastHit(collider, point, normal, distance));
                }
            }

            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            return hits;
        }

        private static List<Collider> Overlap(WorldShape probe, int layerMask, QueryTriggerInteraction triggers)
        {
            var found = new List<Collider>();
            probe.GetAabb(out Vector3 probeMin, out Vector3 probeMax);
            for (int i = 0; i < Colliders.Count; i++)
            {
                Collider collider = Colliders[i];
                if (!Accepts(collider, layerMask, triggers) || !collider.TryGetWorldShape(out WorldShape shape))
                {
                    continue;
                }

                shape.GetAabb(out Vector3 min, out Vector3 max);
                if (AabbOverlap(probeMin, probeMax, min, max, 0f)
                    && ShapeMath.Query(probe, shape, out float separation, out Vector3 normal, out Vector3 point)
                    && separation <= 0f)
                {
                    found.Add(collider);
                }
            }

            return found;
        }

        internal static bool AabbOverlap(Vector3 minA, Vector3 maxA, Vector3 minB, Vector3 maxB, float margin)
        {
            return minA.x <= maxB.x + margin && maxA.x + margin >= minB.x
                && minA.y <= maxB.y + margin && maxA.y + margin >= minB.y
                && minA.z <= maxB.z + margin && maxA.z + margin >= minB.z;
        }

        private static int CopyInto(List<RaycastHit> hits, RaycastHit[] results)
        {
            int count = results == null ? 0 : Math.Min(results.Length, hits.Count);
            for (int i = 0; i < count; i++)
            {
                results[i] = hits[i];
            }

            return count;
        }
    }
}
