// Stands in for the Unity engine: NavMeshAgent, a walker that heads straight for its destination on the ground plane.
using System;
using System.Collections.Generic;

namespace UnityEngine.AI
{
    /// <summary>
    /// On the flat NavMesh every path is the straight line to the destination. Each navigation update a
    /// live agent with a path (and not stopped) speeds up by `acceleration` toward `speed` (braking ahead
    /// of the stopping point when autoBraking), walks toward the destination and stops once within
    /// stoppingDistance; the path then ends when autoBraking is on or the destination itself is reached.
    /// </summary>
    public class NavMeshAgent : Behaviour
    {
        internal static readonly List<NavMeshAgent> Agents = new List<NavMeshAgent>();

        private const float ArrivalEpsilon = 1e-3f;

        private bool positionUpdates = true;

        [NonSerialized] private bool stopped;
        [NonSerialized] private bool pathActive;
        [NonSerialized] private bool destinationSet;
        [NonSerialized] private Vector3 target;
        [NonSerialized] private Vector3 currentVelocity;
        [NonSerialized] private Vector3 simulatedPosition;

        public float speed { get; set; } = 3.5f;

        /// <summary>Degrees per second.</summary>
        public float angularSpeed { get; set; } = 120f;

        public float acceleration { get; set; } = 8f;
        public float stoppingDistance { get; set; }
        public bool autoBraking { get; set; } = true;
        public bool updateRotation { get; set; } = true;
        public int areaMask { get; set; } = NavMesh.AllAreas;

        /// <summary>Switching it back on takes the transform's current position as the agent's own
        /// (the transform is not pulled back to a stale simulated position).</summary>
        public bool updatePosition
        {
            get => positionUpdates;
            set
            {
                if (value && !positionUpdates && transform != null)
                {
                    simulatedPosition = transform.position;
                }

                positionUpdates = value;
            }
        }

        /// <summary>Stopping also zeroes the velocity at once.</summary>
        public bool isStopped
        {
            get => stopped;
            set
            {
                stopped = value;
                if (value)
                {
                    currentVelocity = Vector3.zero;
                }
            }
        }

        public Vector3 destination
        {
            get => destinationSet ? target : AgentPosition;
            set => SetDestination(value);
        }

        public bool isOnNavMesh => enabled && !IsDestroyed && gameObject != null && gameObject.activeInHierarchy;

        public bool hasPath => pathActive;

        public bool pathPending => false;

        /// <summary>Straight ground distance to the destination while there is a path, else 0.</summary>
        public float remainingDistance => pathActive ? PlanarDistance(AgentPosition, target) : 0f;

        public Vector3 velocity
        {
            get => stopped ? Vector3.zero : currentVelocity;
            set => currentVelocity = value;
        }

        /// <summary>The velocity the agent wants this moment: toward the steering target at the speed it aims for.</summary>
        public Vector3 desiredVelocity
        {
            get
            {
                if (!pathActive || stopped || !isOnNavMesh)
                {
                    return Vector3.zero;
                }

                Vector3 toTarget = Flat(target - AgentPosition);
                float distance = toTarget.magnitude;
                if (distance <= stoppingDistance + ArrivalEpsilon || distance < 1e-6f)
                {
                    return Vector3.zero;
                }

                return toTarget / distance * AimSpeed(distance);
            }
        }

        public Vector3 steeringTarget => pathActive ? target : AgentPosition;

        /// <summary>The agent's simulated position (the transform's when updatePosition is on).</summary>
        public Vector3 nextPosition
        {
            get => AgentPosition;
            set
            {
                simulatedPosition = NavMesh.OnGround(value);
                if (positionUpdates && transform != null)
                {
                    transform.position = simulatedPosition;
                }
            }
        }

        public bool SetDestination(Vector3 target)
        {
            if (!isOnNavMesh)
            {
                return false;
            }

            this.target = NavMesh.OnGround(target);
            destinationSet = true;
            pathActive = true;
            return true;
        }

        public void ResetPath()
        {
            pathActive = false;
            currentVelocity = Vector3.zero;
        }

        /// <summary>Moves the agent onto the ground at `newPosition`, dropping its path.</summary>
        public bool Warp(Vector3 newPosition)
        {
            if (!isOnNavMesh)
            {
                return false;
            }

            simulatedPosition = NavMesh.OnGround(newPosition);
            if (positionUpdates)
            {
                transform.position = simulatedPosition;
            }

            ResetPath();
            return true;
        }

        /// <summary>Fills `path` with the straight route to the target on the ground.</summary>
        public bool CalculatePath(Vector3 targetPosition, NavMeshPath path)
        {
            if (path == null)
            {
                throw new ArgumentNullException(nameof(path));
            }

            if (!isOnNavMesh || (areaMask & NavMesh.WalkableAreaMask) == 0)
            {
                path.Set(new Vector3[0], NavMeshPathStatus.PathInvalid);
                return false;
            }

            path.Set(new[] { NavMesh.OnGround(AgentPosition), NavMesh.OnGround(targetPosition) }, NavMeshPathStatus.PathComplete);
            return true;
        }

        private Vector3 AgentPosition => positionUpdates && transform != null ? transform.position : simulatedPosition;

        private float AimSpeed(float distance)
        {
            float aim = Math.Max(0f, speed);
            if (autoBraking)
            {
                float room = Math.Max(0f, distance - stoppingDistance);
                aim = Math.Min(aim, (float)Math.Sqrt(2f * Math.Max(0f, acceleration) * room));
            }

            return aim;
        }

        /// <summary>One navigation update (called by EngineHost after Update).</summary>
        internal void Tick(float dt)
        {
            if (!isOnNavMesh)
            {
                currentVelocity = Vector3.zero;
                return;
            }

            Vector3 position = NavMesh.OnGround(AgentPosition);
            if (!pathActive || stopped || dt <= 0f)
            {
                if (!pathActive || stopped)
                {
                    currentVelocity = Vector3.zero;
                }

                Place(position);
                return;
            }

            Vector3 toTarget = Flat(target - position);
            float distance = toTarget.magnitude;
            if (distance > stoppingDistance + ArrivalEpsilon)
            {
                Vector3 direction = toTarget / distance;
                float currentSpeed = Mathf.MoveTowards(Flat(currentVelocity).magnitude, AimSpeed(distance), Math.Max(0f, acceleration) * dt);
                float step = Math.Min(currentSpeed * dt, distance - stoppingDistance);
                position += direction * step;
                currentVelocity = direction * currentSpeed;
                distance -= step;
                Turn(direction, dt);
            }

            if (distance <= stoppingDistance + ArrivalEpsilon)
            {
                currentVelocity = Vector3.zero;
                if (autoBraking || distance <= ArrivalEpsilon)
                {
                    pathActive = false;
                }
            }

            Place(position);
        }

        private void Place(Vector3 position)
        {
            simulatedPosition = position;
            if (positionUpdates && (transform.position - position).sqrMagnitude > 1e-12f)
            {
                transform.position = position;
            }
        }

        private void Turn(Vector3 direction, float dt)
        {
            if (!updateRotation || direction.sqrMagnitude < 1e-8f)
            {
                return;
            }

            Quaternion facing = Quaternion.LookRotation(direction, Vector3.up);
            transform.rotation = Quaternion.RotateTowards(transform.rotation, facing, Math.Max(0f, angularSpeed) * dt);
        }

        private static Vector3 Flat(Vector3 value)
        {
            return new Vector3(value.x, 0f, value.z);
        }

        private static float PlanarDistance(Vector3 a, Vector3 b)
        {
            return Flat(a - b).magnitude;
        }

        internal override void OnEngineAttach()
        {
            if (!Agents.Contains(this))
            {
                Agents.Add(this);
            }

            simulatedPosition = transform != null ? transform.position : Vector3.zero;
        }

        internal override void OnEngineDestroy()
        {
            Agents.Remove(this);
        }

        /// <summary>An agent that is switched off or deactivated leaves the NavMesh and loses its path.</summary>
        internal override void OnEngineActiveChanged(bool live)
        {
            if (!live)
            {
                pathActive = false;
                currentVelocity = Vector3.zero;
            }
            else if (transform != null)
            {
                simulatedPosition = transform.position;
            }
        }
    }
}
