// Stands in for the Unity engine: NavMesh, here one flat walkable plane at GroundHeight covering the world.
using System;

namespace UnityEngine.AI
{
    public static class NavMesh
    {
        public const int AllAreas = -1;

        /// <summary>The ground belongs to area 0 ("Walkable").</summary>
        internal const int WalkableAreaMask = 1;

        /// <summary>Height of the walkable plane; the host sets it to match its scene's ground.</summary>
        public static float GroundHeight { get; set; }

        /// <summary>Finds the ground point under or over `sourcePosition` when it lies within maxDistance vertically.</summary>
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = default;
            float gap = Math.Abs(sourcePosition.y - GroundHeight);
            if ((areaMask & WalkableAreaMask) == 0 || float.IsNaN(gap) || gap > maxDistance)
            {
                return false;
            }

            hit = new NavMeshHit
            {
                position = OnGround(sourcePosition),
                distance = gap,
                hit = true
            };
            return true;
        }

        internal static Vector3 OnGround(Vector3 position)
        {
            return new Vector3(position.x, GroundHeight, position.z);
        }

        /// <summary>Puts the ground back at height 0 and forgets registered agents (for world resets).</summary>
        internal static void ResetModuleState()
        {
            GroundHeight = 0f;
            NavMeshAgent.Agents.Clear();
        }
    }
}
