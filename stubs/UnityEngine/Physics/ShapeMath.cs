// Stands in for the Unity engine: the geometry behind physics queries and contacts (closest points, rays, sweeps).
using System;

namespace UnityEngine
{
    internal static class ShapeMath
    {
        public const float ContactTolerance = 1e-4f;
        private const float Tiny = 1e-9f;
        private const float GoldenRatio = 0.618034f;

        public static Vector3 BoxAxis(Quaternion rotation, int index)
        {
            return rotation * (index == 0 ? Vector3.right : index == 1 ? Vector3.up : Vector3.forward);
        }

        public static Vector3 BoxAabbExtent(Quaternion rotation, Vector3 halfExtents)
        {
            Vector3 extent = Vector3.zero;
            for (int i = 0; i < 3; i++)
            {
                Vector3 axis = BoxAxis(rotation, i) * halfExtents[i];
                extent += new Vector3(Math.Abs(axis.x), Math.Abs(axis.y), Math.Abs(axis.z));
            }

            return extent;
        }

        public static Vector3 ClosestOnSegment(Vector3 a, Vector3 b, Vector3 point)
        {
            Vector3 ab = b - a;
            float lengthSq = Vector3.Dot(ab, ab);
            float t = lengthSq < Tiny ? 0f : Mathf.Clamp01(Vector3.Dot(point - a, ab) / lengthSq);
            return a + ab * t;
        }

        /// <summary>Closest points of segments p1..q1 and p2..q2.</summary>
        public static void ClosestSegmentSegment(Vector3 p1, Vector3 q1, Vector3 p2, Vector3 q2, out Vector3 c1, out Vector3 c2)
        {
            Vector3 d1 = q1 - p1;
            Vector3 d2 = q2 - p2;
            Vector3 r = p1 - p2;
            float a = Vector3.Dot(d1, d1);
            float e = Vector3.Dot(d2, d2);
            float f = Vector3.Dot(d2, r);
            float s;
            float t;
            if (a <= Tiny && e <= Tiny)
            {
                s = 0f;
                t = 0f;
            }
            else if (a <= Tiny)
            {
                s = 0f;
                t = Mathf.Clamp01(f / e);
            }
            else
            {
                float c = Vector3.Dot(d1, r);
                if (e <= Tiny)
                {
                    t = 0f;
                    s = Mathf.Clamp01(-c / a);
                }
                else
                {
                    float b = Vector3.Dot(d1, d2);
                    float denominator = a * e - b * b;
                    s = denominator > Tiny ? Mathf.Clamp01((b * f - c * e) / denominator) : 0f;
                    t = (b * s + f) / e;
                    if (t < 0f)
                    {
                        t = 0f;
                        s = Mathf.Clamp01(-c / a);
                    }
                    else if (t > 1f)
                    {
                        t = 1f;
                        s = Mathf.Clamp01((b - c) / a);
                    }
                }
            }

            c1 = p1 + d1 * s;
            c2 = p2 + d2 * t;
        }

        private static Vector3 ClampToBox(Vector3 local, Vector3 halfExtents)
        {
            return new Vector3(
                Mathf.Clamp(local.x, -halfExtents.x, halfExtents.x),
                Mathf.Clamp(local.y, -halfExtents.y, halfExtents.y),
                Mathf.Clamp(local.z, -halfExtents.z, halfExtents.z));
        }

        /// <summary>The point of the solid shape nearest to `point` (the point itself when inside).</summary>
        public static Vector3 ClosestPoint(in WorldShape shape, Vector3 point)
        {
            switch (shape.Kind)
            {
                case ShapeKind.Box:
                    Vector3 local = Quaternion.Inverse(shape.Rotation) * (point - shape.A);
                    return shape.A + shape.Rotation * ClampToBox(local, shape.HalfExtents);
                case ShapeKind.Ground:
                    return point.y <= shape.GroundY ? point : new Vector3(point.x, shape.GroundY, point.z);
                default:
                    Vector3 core = ClosestOnSegment(shape.A, shape.B, point);
                    Vector3 offset = point - core;
                    float distance = offset.magnitude;
                    return distance <= shape.Radius ? point : core + offset * (shape.Radius / distance);
            }
        }

        /// <summary>Signed gap between two shapes (negative: penetration depth), the direction that
        /// separates `s` from `t` (pointing from t toward s) and a contact point on t's surface.</summary>
        public static bool Query(in WorldShape s, in WorldShape t, out float separation, out Vector3 normal, out Vector3 point)
        {
            if (s.Kind == ShapeKind.Ground && t.Kind == ShapeKind.Ground)
            {
                separation = float.PositiveInfinity;
                normal = Vector3.up;
                point = Vector3.zero;
                return false;
            }

            if (t.Kind == ShapeKind.Ground)
            {
                Vector3 low = s.LowestPoint();
                separation = low.y - t.GroundY;
                normal = Vector3.up;
                point = new Vector3(low.x, t.GroundY, low.z);
                return true;
            }

            if (s.Kind == ShapeKind.Ground)
            {
                Vector3 low = t.LowestPoint();
                separation = low.y - s.GroundY;
                normal = Vector3.down;
                point = low;
                return true;
            }

            if (s.IsRounded && t.IsRounded)
            {
                ClosestSegmentSegment(s.A, s.B, t.A, t.B, out Vector3 c1, out Vector3 c2);
                Vector3 difference = c1 - c2;
                float distance = difference.magnitude;
                normal = distance > 1e-7f ? difference / distance : FallbackNormal(s.Center - t.Center);
                separation = distance - s.Radius - t.Radius;
                point = c2 + normal * t.Radius;
                return true;
            }

            if (s.IsRounded)
            {
                SegmentBox(s.A, s.B, t, out float coreDistance, out Vector3 segmentPoint, out Vector3 boxPoint, out normal);
                separation = coreDistance - s.Radius;
                point = boxPoint;
                return true;
            }

            if (t.IsRounded)
            {
                SegmentBox(t.A, t.B, s, out float coreDistance, out Vector3 segmentPoint, out Vector3 boxPoint, out Vector3 outward);
                separation = coreDistance - t.Radius;
                normal = -outward;
                point = segmentPoint - outward * t.Radius;
                return true;
            }

            BoxBox(s, t, out separation, out normal);
            // For two boxes the point is the spot on t nearest to s's centre, which is the centre
            // itself, inside t, when that centre lies in t; Unity reports points where the two
            // surfaces meet.
            point = ClosestPoint(t, s.A);
            return true;
        }

        private static Vector3 FallbackNormal(Vector3 difference)
        {
            return difference.sqrMagnitude > 1e-12f ? difference.normalized : Vector3.up;
        }

        /// <summary>Distance from segment a..b to a box (negative inside: depth to the nearest face);
        /// the normal points from the box toward the segment.</summary>
        private static void SegmentBox(Vector3 a, Vector3 b, in WorldShape box, out float distance, out Vector3 segmentPoint, out Vector3 boxPoint, out Vector3 normal)
        {
            Quaternion inverse = Quaternion.Inverse(box.Rotation);
            Vector3 la = inverse * (a - box.A);
            Vector3 lb = inverse * (b - box.A);
            Vector3 he = box.HalfExtents;

            if (ClipSegmentToBox(la, lb, he, out float t0, out float t1))
            {
                Vector3 inside = Vector3.LerpUnclamped(la, lb, (t0 + t1) * 0.5f);
                int axis = 0;
                float best = float.PositiveInfinity;
                for (int i = 0; i < 3; i++)
                {
                    float toFace = he[i] - Math.Abs(inside[i]);
                    if (toFace < best)
                    {
                        best = toFace;
                        axis = i;
                    }
                }

                float sign = inside[axis] >= 0f ? 1f : -1f;
                Vector3 localNormal = Vector3.zero;
                localNormal[axis] = sign;
                Vector3 face = inside;
                face[axis] = sign * he[axis];
                normal = box.Rotation * localNormal;
                segmentPoint = box.A + box.Rotation * inside;
                boxPoint = box.A + box.Rotation * face;
                distance = -Math.Max(0f, best);
                return;
            }

            float u = 0f;
            if ((lb - la).sqrMagnitude > Tiny)
            {
                float lo = 0f;
                float hi = 1f;
                float x1 = hi - GoldenRatio * (hi - lo);
                float x2 = lo + GoldenRatio * (hi - lo);
                float f1 = SqrDistanceToBox(Vector3.LerpUnclamped(la, lb, x1), he);
                float f2 = SqrDistanceToBox(Vector3.LerpUnclamped(la, lb, x2), he);
                for (int iteration = 0; iteration < 40; iteration++)
                {
                    if (f1 < f2)
                    {
                        hi = x2;
                        x2 = x1;
                        f2 = f1;
                        x1 = hi - GoldenRatio * (hi - lo);
                        f1 = SqrDistanceToBox(Vector3.LerpUnclamped(la, lb, x1), he);
                    }
                    else
                    {
                        lo = x1;
                        x1 = x2;
                        f1 = f2;
                        x2 = lo + GoldenRatio * (hi - lo);
                        f2 = SqrDistanceToBox(Vector3.LerpUnclamped(la, lb, x2), he);
                    }
                }

                u = (lo + hi) * 0.5f;
                float best = SqrDistanceToBox(Vector3.LerpUnclamped(la, lb, u), he);
                if (SqrDistanceToBox(la, he) < best)
                {
                    u = 0f;
                    best = SqrDistanceToBox(la, he);
                }

                if (SqrDistanceToBox(lb, he) < best)
                {
                    u = 1f;
                }
            }

            Vector3 lp = Vector3.LerpUnclamped(la, lb, u);
            Vector3 lq = ClampToBox(lp, he);
            Vector3 difference = lp - lq;
            distance = difference.magnitude;
            normal = box.Rotation * (distance > 1e-7f ? difference / distance : FallbackNormal(lp));
            segmentPoint = box.A + box.Rotation * lp;
            boxPoint = box.A + box.Rotation * lq;
        }

        private static float SqrDistanceToBox(Vector3 local, Vector3 halfExtents)
        {
            return (local - ClampToBox(local, halfExtents)).sqrMagnitude;
        }

        private static bool ClipSegmentToBox(Vector3 la, Vector3 lb, Vector3 he, out float t0, out float t1)
        {
            t0 = 0f;
            t1 = 1f;
            for (int i = 0; i < 3; i++)
            {
                float delta = lb[i] - la[i];
                if (Math.Abs(delta) < Tiny)
                {
                    if (Math.Abs(la[i]) > he[i])
                    {
                        return false;
                    }

                    continue;
                }

                float ta = (-he[i] - la[i]) / delta;
                float tb = (he[i] - la[i]) / delta;
                if (ta > tb)
                {
                    (ta, tb) = (tb, ta);
                }

                t0 = Math.Max(t0, ta);
                t1 = Math.Min(t1, tb);
                if (t0 > t1)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>Separating-axis test of two oriented boxes: the largest gap over the 15 axes.</summary>
        private static void BoxBox(in WorldShape s, in WorldShape t, out float separation, out Vector3 normal)
        {
            Vector3 offset = s.A - t.A;
            float bestScore = float.NegativeInfinity;
            separation = float.NegativeInfinity;
            normal = Vector3.up;
            for (int index = 0; index < 15; index++)
            {
                Vector3 axis;
                float bias = 0f;
                if (index < 3)
                {
                    axis = BoxAxis(s.Rotation, index);
                }
                else if (index < 6)
                {
                    axis = BoxAxis(t.Rotation, index - 3);
                }
                else
                {
                    axis = Vector3.Cross(BoxAxis(s.Rotation, (index - 6) / 3), BoxAxis(t.Rotation, (index - 6) % 3));
                    bias = 1e-4f;
                }

                float lengthSq = axis.sqrMagnitude;
                if (lengthSq < 1e-8f)
                {
                    continue;
                }

                axis /= (float)Math.Sqrt(lengthSq);
                float distance = Vector3.Dot(offset, axis);
                float gap = Math.Abs(distance) - ProjectedRadius(s, axis) - ProjectedRadius(t, axis);
                if (gap - bias > bestScore)
                {
                    bestScore = gap - bias;
                    separation = gap;
                    normal = distance >= 0f ? axis : -axis;
                }
            }
        }

        private static float ProjectedRadius(in WorldShape box, Vector3 axis)
        {
            float radius = 0f;
            for (int i = 0; i < 3; i++)
            {
                radius += box.HalfExtents[i] * Math.Abs(Vector3.Dot(BoxAxis(box.Rotation, i), axis));
            }

            return radius;
        }

        /// <summary>Exact ray test; a ray starting inside the shape does not hit it (as in Unity).</summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, in WorldShape shape, out float distance, out Vector3 normal)
        {
            distance = 0f;
            normal = Vector3.up;
            switch (shape.Kind)
            {
                case ShapeKind.Sphere:
                    return RaySphere(origin, direction, shape.A, shape.Radius, out distance, out normal);
                case ShapeKind.Capsule:
                    return RayCapsule(origin, direction, shape, out distance, out normal);
                case ShapeKind.Box:
                    return RayBox(origin, direction, shape, out distance, out normal);
                default:
                    if (origin.y <= shape.GroundY || direction.y > -1e-7f)
                    {
                        return false;
                    }

                    distance = (origin.y - shape.GroundY) / -direction.y;
                    return true;
            }
        }

        private static bool RaySphere(Vector3 origin, Vector3 direction, Vector3 center, float radius, out float distance, out Vector3 normal)
        {
            distance = 0f;
            normal = Vector3.up;
            Vector3 m = origin - center;
            float b = Vector3.Dot(m, direction);
            float c = Vector3.Dot(m, m) - radius * radius;
            if (c <= 0f || b > 0f)
            {
                return false;
            }

            float discriminant = b * b - c;
            if (discriminant < 0f)
            {
                return false;
            }

            distance = Math.Max(0f, -b - (float)Math.Sqrt(discriminant));
            normal = FallbackNormal(origin + direction * distance - center);
            return true;
        }

        private static bool RayCapsule(Vector3 origin, Vector3 direction, in WorldShape capsule, out float distance, out Vector3 normal)
        {
            distance = float.PositiveInfinity;
            normal = Vector3.up;
            if ((origin - ClosestOnSegment(capsule.A, capsule.B, origin)).sqrMagnitude <= capsule.Radius * capsule.Radius)
            {
                return false;
            }

            bool found = false;
            if (RaySphere(origin, direction, capsule.A, capsule.Radius, out float tA, out Vector3 nA))
            {
                distance = tA;
                normal = nA;
                found = true;
            }

            if (RaySphere(origin, direction, capsule.B, capsule.Radius, out float tB, out Vector3 nB) && tB < distance)
            {
                distance = tB;
                normal = nB;
                found = true;
            }

            Vector3 axis = capsule.B - capsule.A;
            float length = axis.magnitude;
            if (length > 1e-6f)
            {
                axis /= length;
                Vector3 m = origin - capsule.A;
                Vector3 mPerp = m - axis * Vector3.Dot(m, axis);
                Vector3 dPerp = direction - axis * Vector3.Dot(direction, axis);
                float a = Vector3.Dot(dPerp, dPerp);
                float b = Vector3.Dot(mPerp, dPerp);
                float c = Vector3.Dot(mPerp, mPerp) - capsule.Radius * capsule.Radius;
                float discriminant = b * b - a * c;
                if (a > 1e-12f && discriminant >= 0f)
                {
                    float t = (-b - (float)Math.Sqrt(discriminant)) / a;
                    float along = Vector3.Dot(m + direction * t, axis);
                    if (t >= 0f && along >= 0f && along <= length && t < distance)
                    {
                        distance = t;
                        normal = FallbackNormal(mPerp + dPerp * t);
                        found = true;
                    }
                }
            }

            return found;
        }

        private static bool RayBox(Vector3 origin, Vector3 direction, in WorldShape box, out float distance, out Vector3 normal)
        {
            distance = 0f;
            normal = Vector3.up;
            Quaternion inverse = Quaternion.Inverse(box.Rotation);
            Vector3 o = inverse * (origin - box.A);
            Vector3 d = inverse * direction;
            Vector3 he = box.HalfExtents;
            if (Math.Abs(o.x) <= he.x && Math.Abs(o.y) <= he.y && Math.Abs(o.z) <= he.z)
            {
                return false;
            }

            float tMin = float.NegativeInfinity;
            float tMax = float.PositiveInfinity;
            int enterAxis = -1;
            float enterSign = 1f;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(d[i]) < 1e-9f)
                {
                    if (Math.Abs(o[i]) > he[i])
                    {
                        return false;
                    }

                    continue;
                }

                float t1 = (-he[i] - o[i]) / d[i];
                float t2 = (he[i] - o[i]) / d[i];
                if (t1 > t2)
                {
                    (t1, t2) = (t2, t1);
                }

                if (t1 > tMin)
                {
                    tMin = t1;
                    enterAxis = i;
                    enterSign = d[i] > 0f ? -1f : 1f;
                }

                tMax = Math.Min(tMax, t2);
                if (tMin > tMax)
                {
                    return false;
                }
            }

            if (enterAxis < 0 || tMax < 0f || tMin < 0f)
            {
                return false;
            }

            Vector3 localNormal = Vector3.zero;
            localNormal[enterAxis] = enterSign;
            distance = tMin;
            normal = box.Rotation * localNormal;
            return true;
        }

        /// <summary>Sweeps `probe` along the unit `direction`. Newton steps on the gap (a convex function of
        /// the travel for convex shapes) never pass the first contact. A shape already overlapping at the
        /// start is reported at distance 0 with a zero point and the normal opposite the sweep, as Unity does.</summary>
        public static bool Sweep(in WorldShape probe, Vector3 direction, float maxDistance, in WorldShape target, out float distance, out Vector3 point, out Vector3 normal)
        {
            distance = 0f;
            point = Vector3.zero;
            normal = -direction;
            if (!Query(probe, target, out float separation, out Vector3 n, out Vector3 p))
            {
                return false;
            }

            if (separation <= 0f)
            {
                return true;
            }

            float travelled = 0f;
            for (int iteration = 0; iteration < 64; iteration++)
            {
                if (separation <= ContactTolerance)
                {
                    distance = travelled;
                    point = p;
                    normal = n;
                    return true;
                }

                float approach = -Vector3.Dot(direction, n);
                if (approach <= 1e-6f)
                {
                    return false;
                }

                travelled += separation / approach;
                if (travelled > maxDistance)
                {
                    return false;
                }

                Query(probe.Moved(direction * travelled), target, out separation, out n, out p);
            }

            if (separation <= 10f * ContactTolerance)
            {
                distance = travelled;
                point = p;
                normal = n;
                return true;
            }

            return false;
        }
    }
}
