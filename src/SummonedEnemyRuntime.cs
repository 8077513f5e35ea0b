// Declared for the build; its issue gives it its behaviour.
using UnityEngine;

public class SummonedEnemyRuntime : MonoBehaviour
{
    public void StopSummon()
    {
    }
}
