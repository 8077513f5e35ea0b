/*
 * Player-faction variant of the enemy projectile: it sets Player faction on creation and ignores
 * any collider under a PlayerHealth before handing hits to the inherited logic.
 */
using UnityEngine;

public class AllyProjectile : EnemyProjectile
{
    protected override void Awake()
    {
        base.Awake();
        // Runs after base.Awake so it overrides the Enemy faction that EnemyProjectile sets there.
        faction = CombatFaction.Player;
        destroyOnHit = true;
        stickOnHit = false;
    }

    private void Reset()
    {
        faction = CombatFaction.Player;
        destroyOnHit = true;
        stickOnHit = false;
    }

    protected override void HandleHit(Collider hitCollider, Vector3 hitPoint)
    {
        if (hitCollider == null || IsOwner(hitCollider.transform) || !LayerAllowed(hitCollider.gameObject.layer))
        {
            return;
        }

        // Ally shots pass through the local player.
        if (hitCollider.GetComponentInParent<PlayerHealth>() != null)
        {
            return;
        }

        base.HandleHit(hitCollider, hitPoint);
    }
}
