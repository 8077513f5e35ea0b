// Stands in for the Unity engine: Rigidbody, a body moved by velocity, gravity and forces each physics step.
using System;

namespace UnityEngine
{
    public class Rigidbody : Component
    {
        private const float AngularDamping = 0.05f;

        private float bodyMass = 1f;
        private bool kinematic;

        [NonSerialized] private Vector3 velocity;
        [NonSerialized] private Vector3 spin;
        [NonSerialized] private Vector3 pendingAcceleration;
        [NonSerialized] private Vector3 pendingVelocityChange;
        [NonSerialized] private Vector3 pendingAngularAcceleration;
        [NonSerialized] private Vector3 pendingAngularChange;
        [NonSerialized] private bool hasPendingPosition;
        [NonSerialized] private Vector3 pendingPosition;
        [NonSerialized] private bool hasPendingRotation;
        [NonSerialized] private Quaternion pendingRotation;

        /// <summary>Ignored while kinematic: a kinematic body moves only through position and MovePosition.</summary>
        public Vector3 linearVelocity
        {
            get => velocity;
            set
            {
                if (!kinematic)
                {
                    velocity = value;
                }
            }
        }

        /// <summary>Radians per second around the world axes.</summary>
        public Vector3 angularVelocity
        {
            get => spin;
            set
            {
                if (!kinematic)
                {
                    spin = value;
                }
            }
        }

        /// <summary>Turning kinematic drops the body's velocities and pending forces.</summary>
        public bool isKinematic
        {
            get => kinematic;
            set
            {
                kinematic = value;
                if (value)
                {
                    velocity = Vector3.zero;
                    spin = Vector3.zero;
                    ClearForces();
                }
            }
        }

        public bool useGravity { get; set; } = true;

        public float mass
        {
            get => bodyMass;
            set => bodyMass = Math.Max(1e-7f, value);
        }

        public RigidbodyConstraints constraints { get; set; }
        public RigidbodyInterpolation interpolation { get; set; }
        public CollisionDetectionMode collisionDetectionMode { get; set; }

        /// <summary>Setting teleports the body's transform at once.</summary>
        public Vector3 position
        {
            get => transform.position;
            set
            {
                transform.position = value;
                hasPendingPosition = false;
            }
        }

        public Quaternion rotation
        {
            get => transform.rotation;
            set
            {
                transform.rotation = value;
                hasPendingRotation = false;
            }
        }

        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            if (kinematic)
            {
                return;
            }

            switch (mode)
            {
                case ForceMode.Force:
                    pendingAcceleration += force / bodyMass;
                    break;
                case ForceMode.Acceleration:
                    pendingAcceleration += force;
                    break;
                case ForceMode.Impulse:
                    pendingVelocityChange += force / bodyMass;
                    break;
                default:
                    pendingVelocityChange += force;
                    break;
            }
        }

        /// <summary>Torque acts on a unit inertia scaled by mass (the body's true inertia is not modelled).</summary>
        public void AddTorque(Vector3 torque, ForceMode mode = ForceMode.Force)
        {
            if (kinematic)
            {
                return;
            }

            switch (mode)
            {
                case ForceMode.Force:
                    pendingAngularAcceleration += torque / bodyMass;
                    break;
                case ForceMode.Acceleration:
                    pendingAngularAcceleration += torque;
                    break;
                case ForceMode.Impulse:
                    pendingAngularChange += torque / bodyMass;
                    break;
                default:
                    pendingAngularChange += torque;
                    break;
            }
        }

        /// <summary>Moves the body to `position` at the next physics step.</summary>
        public void MovePosition(Vector3 position)
        {
            pendingPosition = position;
            hasPendingPosition = true;
        }

        public void MoveRotation(Quaternion rot)
        {
            pendingRotation = rot;
            hasPendingRotation = true;
        }

        /// <summary>
        /// Only destroyed or inactive bodies drop out of the step, and bodies never sleep here,
        /// whereas Unity puts bodies at rest to sleep and skips them until something wakes them.
        /// </summary>
        internal bool IsSimulated => !IsDestroyed && gameObject != null && gameObject.activeInHierarchy;

        internal void ApplyPendingMoves()
        {
            if (hasPendingPosition)
            {
                hasPendingPosition = false;
                transform.position = pendingPosition;
            }

            if (hasPendingRotation)
            {
                hasPendingRotation = false;
                transform.rotation = pendingRotation;
            }
        }

        /// <summary>Gravity, forces and velocity for one step; returns the displacement to make.</summary>
        internal Vector3 Integrate(float dt, Vector3 gravity)
        {
            Vector3 acceleration = pendingAcceleration + (useGravity ? gravity : Vector3.zero);
            velocity += acceleration * dt + pendingVelocityChange;
            spin += pendingAngularAcceleration * dt + pendingAngularChange;
            ClearForces();

            velocity = MaskPosition(velocity);
            // Spin is damped by the fixed AngularDamping and never capped, and linear velocity
            // gets no damping at all; Unity's Rigidbody takes both dampings from its linearDamping
            // and angularDamping settings and clamps spin to maxAngularVelocity.
            spin = MaskRotation(spin) * (1f / (1f + dt * AngularDamping));

            float angle = spin.magnitude * dt;
            if (angle > 1e-7f)
            {
                transform.rotation = Quaternion.AngleAxis(angle * Mathf.Rad2Deg, spin.normalized) * transform.rotation;
            }

            return velocity * dt;
        }

        /// <summary>Zeroes the frozen axes of a positional change.</summary>
        internal Vector3 MaskPosition(Vector3 value)
        {
            RigidbodyConstraints frozen = constraints;
            return new Vector3(
                (frozen & RigidbodyConstraints.FreezePositionX) != 0 ? 0f : value.x,
                (frozen & RigidbodyConstraints.FreezePositionY) != 0 ? 0f : value.y,
                (frozen & RigidbodyConstraints.FreezePositionZ) != 0 ? 0f : value.z);
        }

        private Vector3 MaskRotation(Vector3 value)
        {
            RigidbodyConstraints frozen = constraints;
            return new Vector3(
                (frozen & RigidbodyConstraints.FreezeRotationX) != 0 ? 0f : value.x,
                (frozen & RigidbodyConstraints.FreezeRotationY) != 0 ? 0f : value.y,
                (frozen & RigidbodyConstraints.FreezeRotationZ) != 0 ? 0f : value.z);
        }

        /// <summary>Removes the part of the velocity that drives into a surface with this outward normal.</summary>
        internal void StopInto(Vector3 normal)
        {
            float into = Vector3.Dot(velocity, normal);
            if (into < 0f)
            {
                velocity -= normal * into;
            }
        }

        private void ClearForces()
        {
            pendingAcceleration = Vector3.zero;
            pendingVelocityChange = Vector3.zero;
            pendingAngularAcceleration = Vector3.zero;
            pendingAngularChange = Vector3.zero;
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
