// Stands in for the Unity engine: the physics step: moving bodies, pushing them out of colliders, contact messages.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// One step: pending MovePosition/MoveRotation, then each dynamic body gets gravity, forces and velocity
    /// (swept when its detection mode is continuous) and is pushed out of solid colliders by the shortest way.
    /// Then overlapping pairs (one side with a Rigidbody; solid pairs need a dynamic body and touch within
    /// 0.01) produce OnTrigger*/OnCollision* messages. A pair whose collider was disabled, destroyed or
    /// deactivated gets its Exit on the next step, sent to whichever side is still active.
    /// </summary>
    internal static class PhysicsSimulation
    {
        private const float TouchDistance = 0.01f;
        private const float PenetrationSlop = 1e-5f;
        private const float SweepSkin = 1e-3f;
        private const int PushOutPasses = 4;

        private static Dictionary<ulong, Contact> contacts = new Dictionary<ulong, Contact>();

        private sealed class Entry
        {
            public Collider Collider;
            public Rigidbody Body;
            public bool Trigger;
            public WorldShape Shape;
            public Vector3 Min;
            public Vector3 Max;

            public void Move(Vector3 offset)
            {
                Shape = Shape.Moved(offset);
                Min += offset;
                Max += offset;
            }
        }

        private sealed class Contact
        {
            public Collider A;
            public Collider B;
            public Rigidbody BodyA;
            public Rigidbody BodyB;
            public bool Trigger;
            public Vector3 Point;
            public Vector3 Normal; // from B toward A
        }

        internal static void Reset()
        {
            contacts.Clear();
        }

        internal static void Step(float dt)
        {
            Rigidbody[] bodies = Physics.Bodies.ToArray();
            foreach (Rigidbody body in bodies)
            {
                if (body.IsSimulated)
                {
                    body.ApplyPendingMoves();
                }
            }

            List<Entry> entries = CollectEntries();
            foreach (Rigidbody body in bodies)
            {
                if (body.IsSimulated && !body.isKinematic && dt > 0f)
                {
                    MoveBody(body, dt, entries);
                }
            }

            UpdateContacts(entries);
        }

        private static List<Entry> CollectEntries()
        {
            var entries = new List<Entry>();
            foreach (Collider collider in Physics.Colliders)
            {
                if (!collider.IsQueryable || !collider.TryGetWorldShape(out WorldShape shape))
                {
                    continue;
                }

                var entry = new Entry
                {
                    Collider = collider,
                    Body = collider.attachedRigidbody,
                    Trigger = collider.isTrigger,
                    Shape = shape
                };
                shape.GetAabb(out entry.Min, out entry.Max);
                entries.Add(entry);
            }

            return entries;
        }

        private static void MoveBody(Rigidbody body, float dt, List<Entry> entries)
        {
            var own = new List<Entry>();
            foreach (Entry entry in entries)
            {
                if (ReferenceEquals(entry.Body, body))
                {
                    own.Add(entry);
                }
            }

            Quaternion before = body.transform.rotation;
            Vector3 displacement = body.Integrate(dt, Physics.gravity);
            if (body.transform.rotation != before)
            {
                // A turned body needs its shapes rebuilt before sweeping and pushing out.
                foreach (Entry entry in own)
                {
                    entry.Collider.TryGetWorldShape(out entry.Shape);
                    entry.Shape.GetAabb(out entry.Min, out entry.Max);
                }
            }

            if (body.collisionDetectionMode != CollisionDetectionMode.Discrete)
            {
                // Every mode other than Discrete, ContinuousSpeculative included, takes this swept
                // path and stops at the first hit; Unity handles ContinuousSpeculative with
                // speculative contacts rather than a sweep.
                displacement = LimitBySweep(body, own, entries, displacement);
            }

            Translate(body, own, displacement);
            // Only this body is moved out, and mass plays no part: another dynamic body it
            // overlaps is treated as fixed here, while Unity's solver pushes both bodies apart
            // according to their masses.
            PushOut(body, own, entries);
        }

        private static Vector3 LimitBySweep(Rigidbody body, List<Entry> own, List<Entry> entries, Vector3 displacement)
        {
            float length = displacement.magnitude;
            if (length < 1e-6f)
            {
                return displacement;
            }

            Vector3 direction = displacement / length;
            float allowed = length;
            Vector3 hitNormal = Vector3.zero;
            foreach (Entry mine in own)
            {
                if (mine.Trigger)
                {
                    continue;
                }

                Vector3 sweptMin = Vector3.Min(mine.Min, mine.Min + displacement);
                Vector3 sweptMax = Vector3.Max(mine.Max, mine.Max + displacement);
                foreach (Entry other in entries)
                {
                    if (other.Trigger || ReferenceEquals(other.Body, body)
                        || !Physics.AabbOverlap(sweptMin, sweptMax, other.Min, other.Max, SweepSkin))
                    {
                        continue;
                    }

                    if (ShapeMath.Sweep(mine.Shape, direction, allowed, other.Shape, out float distance, out Vector3 point, out Vector3 normal)
                        && distance > 0f && distance < allowed)
                    {
                        allowed = distance;
                        hitNormal = normal;
                    }
                }
            }

            if (allowed >= length)
            {
                return displacement;
            }

            body.StopInto(hitNormal);
            return direction * Math.Max(0f, allowed - SweepSkin);
        }

        private static void Translate(Rigidbody body, List<Entry> own, Vector3 offset)
        {
            if (offset.sqrMagnitude <= 0f)
            {
                return;
            }

            body.transform.position += offset;
            foreach (Entry entry in own)
            {
                entry.Move(offset);
            }
        }

        private static void PushOut(Rigidbody body, List<Entry> own, List<Entry> entries)
        {
            for (int pass = 0; pass < PushOutPasses; pass++)
            {
                bool moved = false;
                foreach (Entry mine in own)
                {
                    if (mine.Trigger)
                    {
                        continue;
                    }

                    foreach (Entry other in entries)
                    {
                        if (other.Trigger || ReferenceEquals(other.Body, body)
                            || !Physics.AabbOverlap(mine.Min, mine.Max, other.Min, other.Max, 0f))
                        {
                            continue;
                        }

                        if (!ShapeMath.Query(mine.Shape, other.Shape, out float separation, out Vector3 normal, out Vector3 point)
                            || separation >= -PenetrationSlop)
                        {
                            continue;
                        }

                        Vector3 correction = body.MaskPosition(normal * -separation);
                        // The velocity into the surface is simply dropped, with no bounce and no
                        // friction along the surface; Unity applies the colliders' physics
                        // materials at this point.
                        body.StopInto(normal);
                        if (correction.sqrMagnitude < PenetrationSlop * PenetrationSlop)
                        {
                            continue;
                        }

                        Translate(body, own, correction);
                        moved = true;
                    }
                }

                if (!moved)
                {
                    return;
                }
            }
        }

        private static void UpdateContacts(List<Entry> entries)
        {
            var current = new Dictionary<ulong, Contact>();
            for (int i = 0; i < entries.Count; i++)
            {
                Entry first = entries[i];
                for (int j = i + 1; j < entries.Count; j++)
                {
                    Entry second = entries[j];
                    if (first.Body == null && second.Body == null)
                    {
                        continue;
                    }

                    if (first.Body != null && ReferenceEquals(first.Body, second.Body))
                    {
                        continue;
                    }

                    bool trigger = first.Trigger || second.Trigger;
                    if (!trigger && !IsDynamic(first.Body) && !IsDynamic(second.Body))
                    {
                        continue;
                    }

                    float reach = trigger ? 0f : TouchDistance;
                    if (!Physics.AabbOverlap(first.Min, first.Max, second.Min, second.Max, reach))
                    {
                        continue;
                    }

                    bool firstIsA = first.Collider.GetInstanceID() < second.Collider.GetInstanceID();
                    Entry a = firstIsA ? first : second;
                    Entry b = firstIsA ? second : first;
                    if (!ShapeMath.Query(a.Shape, b.Shape, out float separation, out Vector3 normal, out Vector3 point)
                        || separation > reach)
                    {
                        continue;
                    }

                    // Each pair keeps one contact point, so every Collision sent carries at most
                    // one ContactPoint, where Unity's Collision may carry several.
                    current[Key(a.Collider, b.Collider)] = new Contact
                    {
                        A = a.Collider,
                        B = b.Collider,
                        BodyA = a.Body,
                        BodyB = b.Body,
                        Trigger = trigger,
                        Point = point,
                        Normal = normal
                    };
                }
            }

            var exits = new List<Contact>();
            var enters = new List<Contact>();
            var stays = new List<Contact>();
            foreach (KeyValuePair<ulong, Contact> pair in current)
            {
                if (contacts.TryGetValue(pair.Key, out Contact previous))
                {
                    if (previous.Trigger == pair.Value.Trigger)
                    {
                        stays.Add(pair.Value);
                        continue;
                    }

                    exits.Add(previous);
                }

                enters.Add(pair.Value);
            }

            foreach (KeyValuePair<ulong, Contact> pair in contacts)
            {
                if (!current.ContainsKey(pair.Key))
                {
                    exits.Add(pair.Value);
                }
            }

            contacts = current;
            foreach (Contact contact in exits)
            {
                Dispatch(contact, "Exit");
            }

            foreach (Contact contact in enters)
            {
                Dispatch(contact, "Enter");
            }

            foreach (Contact contact in stays)
            {
                Dispatch(contact, "Stay");
            }
        }

        private static bool IsDynamic(Rigidbody body)
        {
            return body != null && !body.isKinematic;
        }

        private static ulong Key(Collider a, Collider b)
        {
            return ((ulong)(uint)a.GetInstanceID() << 32) | (uint)b.GetInstanceID();
        }

        private static void Dispatch(Contact contact, string phase)
        {
            if (contact.Trigger)
            {
                Send("OnTrigger" + phase, contact.A, contact.BodyA, contact.B);
                Send("OnTrigger" + phase, contact.B, contact.BodyB, contact.A);
                return;
            }

            bool withContacts = phase != "Exit";
            Vector3 velocityA = VelocityOf(contact.BodyA);
            Vector3 velocityB = VelocityOf(contact.BodyB);
            var forA = new Collision(contact.B, contact.BodyB, velocityB - velocityA,
                withContacts ? new[] { new ContactPoint(contact.Point, contact.Normal) } : null);
            var forB = new Collision(contact.A, contact.BodyA, velocityA - velocityB,
                withContacts ? new[] { new ContactPoint(contact.Point, -contact.Normal) } : null);
            Send("OnCollision" + phase, contact.A, contact.BodyA, forA);
            Send("OnCollision" + phase, contact.B, contact.BodyB, forB);
        }

        private static Vector3 VelocityOf(Rigidbody body)
        {
            return body != null ? body.linearVelocity : Vector3.zero;
        }

        /// <summary>To the collider's object and, when the collider sits on a child, to its Rigidbody's object.</summary>
        private static void Send(string message, Collider self, Rigidbody body, object argument)
        {
            // A destroyed collider's object may live on; only objects still active hear the message.
            GameObject own = self is null ? null : self.gameObject;
            if (!(own is null) && own.activeInHierarchy)
            {
                own.SendEngineMessage(message, argument);
            }

            GameObject bodyObject = body is null ? null : body.gameObject;
            if (!(bodyObject is null) && !ReferenceEquals(bodyObject, own) && bodyObject.activeInHierarchy)
            {
                bodyObject.SendEngineMessage(message, argument);
            }
        }
    }
}
