/*
 * Enemy projectile that adds an area blast to each finished hit: FinishHit spawns effects and
 * deals splash damage around the impact point, then hands off to the base finish, which skips its
 * fallback impact sound for this type and may stick or destroy the shot. The blast hits each
 * target at most once and skips the owner and same-faction health targets. Its fallback sound set
 * depends on whether the owner sits under a PlayerShadowBossAI.
 */
using System.Collections.Generic;
using UnityEngine;

public class ChargedEnemyProjectile : EnemyProjectile
{
    [Header("Charged Impact")]
    [SerializeField] private int explosionDamage = 8;
    [SerializeField] private float explosionRadius = 2.25f;
    [SerializeField] private LayerMask damageLayerMask;
    [SerializeField] private GameObject explosionVfxPrefab;
    [SerializeField] private AudioClip explosionAudio;

    protected override void FinishHit(Transform hitTransform, Vector3 hitPoint)
    {
        // Runs before base.FinishHit, which may Destroy or reparent this object; the blast only
        // needs the passed hit point.
        ApplyExplosion(hitPoint);
        base.FinishHit(hitTransform, hitPoint);
    }

    private void ApplyExplosion(Vector3 hitPoint)
    {
        if (explosionVfxPrefab != null)
        {
            Instantiate(explosionVfxPrefab, hitPoint, Quaternion.identity);
        }

        if (audioSource != null && explosionAudio != null)
        {
            audioSource.PlayOneShot(explosionAudio);
        }
        else
        {
            GameAudioData audioData = GameAudioManager.Instance != null ? GameAudioManager.Instance.Data : null;
            // Boss-owned shots prefer the boss impact set and fall back to the generic charged set
            // when it is missing, empty or all null.
            GameAudioManager.PlayWorldRandom(owner != null && owner.GetComponentInParent<PlayerShadowBossAI>() != null
                ? FirstAvailable(audioData?.finalShadowChargedImpacts, audioData?.chargedExplosions)
                : audioData?.chargedExplosions, hitPoint);
        }

        float radius = Mathf.Max(0f, explosionRadius);
        if (radius <= 0f || explosionDamage <= 0)
        {
            return;
        }

        // An empty mask means every layer (~0), matching LayerAllowed's rule that a zero mask
        // allows all.
        int mask = damageLayerMask.value == 0 ? ~0 : damageLayerMask.value;
        Collider[] hits = Physics.OverlapSphere(hitPoint, radius, mask, QueryTriggerInteraction.Ignore);
        // Several colliders can belong to one target; the set makes each target take the blast
        // once, e.g. a body with three colliders in range loses 8, not 24.
        HashSet<Component> damaged = new HashSet<Component>();

        for (int i = 0; i < hits.Length; i++)
        {
            Collider hit = hits[i];

            if (hit == null || IsOwner(hit.transform))
            {
                continue;
            }

            PlayerHealth playerHealth = hit.GetComponentInParent<PlayerHealth>();

            // Players are checked before the faction test, so the blast hurts them whatever the
            // projectile's faction; a dead player is skipped and never reaches the IDamageable
            // path.
            if (playerHealth != null)
            {
                if (!playerHealth.IsDead && damaged.Add(playerHealth))
                {
                    playerHealth.TakeDamage(explosionDamage);
                }

                continue;
            }

            HealthComponent healthComponent = hit.GetComponentInParent<HealthComponent>();

            if (healthComponent != null && healthComponent.Faction == faction)
            {
                continue;
            }

            IDamageable damageable = hit.GetComponentInParent<IDamageable>();

            if (damageable != null && damageable is Component target && damaged.Add(target))
            {
                damageable.TakeDamage(explosionDamage);
            }
        }
    }

    private static AudioClip[] FirstAvailable(params AudioClip[][] candidates)
    {
        if (candidates == null)
        {
            return null;
        }

        for (int i = 0; i < candidates.Length; i++)
        {
            AudioClip[] clips = candidates[i];

            if (clips == null || clips.Length == 0)
            {
                continue;
            }

            for (int clipIndex = 0; clipIndex < clips.Length; clipIndex++)
            {
                if (clips[clipIndex] != null)
                {
                    return clips;
                }
            }
        }

        return null;
    }
}
