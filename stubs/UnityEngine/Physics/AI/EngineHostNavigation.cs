// Stands in for the Unity engine: the navigation update the host's frame loop runs after Update.
using UnityEngine.AI;

namespace UnityEngine
{
    public static partial class EngineHost
    {
        static partial void NavigationUpdate(float dt)
        {
            foreach (NavMeshAgent agent in NavMeshAgent.Agents.ToArray())
            {
                agent.Tick(dt);
            }
        }
    }
}
