/*
 * Collects the HealthComponents on this object and below it in Awake, then rescans all of them on
 * every death and raises the event when that death leaves none alive.
 */
using UnityEngine;
using UnityEngine.Events;

/// <summary>
/// Raises onAllDefeated once, when every enemy under this object has died.
/// </summary>
public sealed class EnemyGroupDefeatTrigger : MonoBehaviour
{
    [SerializeField] private UnityEvent onAllDefeated;

    private HealthComponent[] enemies;

    private void Awake()
    {
        // Inactive children count too; if none are found, the event can never fire.
        enemies = GetComponentsInChildren<HealthComponent>(true);
        foreach (HealthComponent enemy in enemies)
        {
            enemy.OnDeath += HandleEnemyDeath;
        }
    }

    private void HandleEnemyDeath(DamageInfo damageInfo)
    {
        foreach (HealthComponent enemy in enemies)
        {
            if (!enemy.IsDead)
            {
                return;
            }
        }

        onAllDefeated?.Invoke();
    }
}
