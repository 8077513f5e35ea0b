using UnityEngine;
using UnityEngine.AI;

/// <summary>
/// Marks an enemy brought by an EnemySummoner. The summoner forgets it once it is destroyed, and
/// StopSummon ends its fighting before the object is removed.
/// </summary>
[DisallowMultipleComponent]
public class SummonedEnemyRuntime : MonoBehaviour
{
    private EnemySummoner summoner;

    internal void Bind(EnemySummoner owner)
    {
        summoner = owner;
    }

    internal void Release()
    {
        summoner = null;
    }

    public void StopSummon()
    {
        EnemyAIBase ai = GetComponent<EnemyAIBase>();
        if (ai != null)
        {
            ai.enabled = false;
        }

        NavMeshAgent agent = GetComponent<NavMeshAgent>();
        if (agent != null && agent.enabled && agent.isOnNavMesh)
        {
            agent.isStopped = true;
            agent.ResetPath();
        }
    }

    private void OnDestroy()
    {
        if (summoner != null)
        {
            summoner.Forget(this);
        }
    }
}
