/*
 * Enemy-faction projectile that handles the player specially: a collider under a PlayerHealth
 * takes the damage directly and ends the shot, while anything else falls through to the base hit
 * logic.
 */
using UnityEngine;

public class EnemyProjectile : ProjectileBase
{
    protected override void Awake()
    {
        base.Awake();
        faction = CombatFaction.Enemy;
        destroyOnHit = true;
        stickOnHit = false;
    }

    private void Reset()
    {
        faction = CombatFaction.Enemy;
        destroyOnHit = true;
        stickOnHit = false;
    }

    protected override void HandleHit(Collider hitCollider, Vector3 hitPoint)
    {
        if (hitCollider == null || IsOwner(hitCollider.transform) || !LayerAllowed(hitCollider.gameObject.layer))
        {
            return;
        }

        PlayerHealth playerHealth = hitCollider.GetComponentInParent<PlayerHealth>();

        if (playerHealth != null)
        {
            if (!playerHealth.IsDead)
            {
                playerHealth.TakeDamage(damage);
            }

            // Finishes even when the player is already dead, so shots still stop on a dead body.
            FinishHit(hitCollider.transform, hitPoint);
            return;
        }

        base.HandleHit(hitCollider, hitPoint);
    }
}
