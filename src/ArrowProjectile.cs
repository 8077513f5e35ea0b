using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The player's crossbow bolt. PlayerCrossbowShooter launches it with the crossbow's numbers; it
/// flies straight, deals player-faction damage to the hostiles it passes, goes through
/// pierceCount of them, then sticks in the last enemy it hit (or is destroyed). It also ends when
/// its lifetime runs out or after maxRange of flight. The hit rules are ProjectileBase's.
/// </summary>
public class ArrowProjectile : ProjectileBase
{
    [Header("Arrow")]
    [Tooltip("Flight distance after which the bolt is removed; 0 or less means no limit.")]
    [SerializeField] private float maxRange = 40f;
    [SerializeField, Min(0)] private int pierceCount;
    [SerializeField, Min(0f)] private float knockbackForce;
    [SerializeField] private bool stickToEnemies = true;

    /// <summary>Each target is hit once, even when it has several colliders.</summary>
    private readonly HashSet<Object> hitTargets = new HashSet<Object>();
    private Vector3 launchPosition;
    private int piercedCount;

    protected override void Awake()
    {
        base.Awake();
        faction = CombatFaction.Player;
        destroyOnHit = true;
        stickOnHit = false;
        launchPosition = transform.position;
    }

    public void Launch(
        Transform owner,
        Vector3 direction,
        int damage,
        float speed,
        float lifetime,
        float maxRange,
        int pierceCount,
        float knockbackForce,
        bool stickToEnemies)
    {
        this.lifetime = lifetime;
        this.maxRange = maxRange;
        this.pierceCount = Mathf.Max(0, pierceCount);
        this.knockbackForce = Mathf.Max(0f, knockbackForce);
        this.stickToEnemies = stickToEnemies;
        launchPosition = transform.position;
        piercedCount = 0;
        hitTargets.Clear();

        Initialize(owner, CombatFaction.Player, direction, damage, speed);
        transform.rotation = Quaternion.LookRotation(this.direction, Vector3.up);

        // OnEnable started the lifetime timer with the prefab's value before Launch was called, so it
        // starts over with the crossbow's lifetime.
        StopAllCoroutines();
        StartCoroutine(DespawnAfterLifetime());
    }

    protected override void Update()
    {
        base.Update();

        if (hasHit || maxRange <= 0f)
        {
            return;
        }

        if ((transform.position - launchPosition).sqrMagnitude >= maxRange * maxRange)
        {
            Destroy(gameObject);
        }
    }

    protected override void HandleHit(Collider hitCollider, Vector3 hitPoint)
    {
        // Trigger volumes (zones, transitions, pickups) are not solid: the bolt flies through them.
        if (hitCollider == null || hitCollider.isTrigger || IsOwner(hitCollider.transform) || !LayerAllowed(hitCollider.gameObject.layer))
        {
            return;
        }

        if (hitCollider.GetComponentInParent<CombatTargetIgnore>() != null)
        {
            return;
        }

        HealthComponent targetHealth = hitCollider.GetComponentInParent<HealthComponent>();

        // Friendly and already dead targets are passed through, as ProjectileBase passes friends.
        if (targetHealth != null && (targetHealth.Faction == faction || targetHealth.IsDead))
        {
            return;
        }

        IDamageable damageable = hitCollider.GetComponentInParent<IDamageable>();

        if (damageable == null)
        {
            // Scenery stops the bolt; it never sticks in walls.
            stickOnHit = false;
            FinishHit(hitCollider.transform, hitPoint);
            return;
        }

        Object targetKey = targetHealth != null ? targetHealth : damageable as Object;
        if (targetKey != null && !hitTargets.Add(targetKey))
        {
            return;
        }

        if (targetHealth != null)
        {
            targetHealth.TakeDamage(new DamageInfo(damage, owner != null ? owner.gameObject : gameObject, faction, hitPoint, direction));
        }
        else
        {
            damageable.TakeDamage(damage);
        }

        ApplyKnockback(hitCollider);

        if (piercedCount < pierceCount)
        {
            piercedCount++;
            return;
        }

        // Only a bolt that stops in an enemy sticks in it; other targets (the player, plain
        // IDamageable objects) just end it.
        stickOnHit = stickToEnemies && targetHealth != null;
        FinishHit(hitCollider.transform, hitPoint);
    }

    protected override void FinishHit(Transform hitTransform, Vector3 hitPoint)
    {
        // Without clips of its own the bolt sounds the player's arrow impact at the hit point. For
        // the base call it carries one empty slot, which plays nothing and skips the spell fallback.
        AudioClip[] ownSounds = impactSounds;
        if (ownSounds == null || ownSounds.Length == 0)
        {
            GameAudioData audioData = GameAudioManager.Instance != null ? GameAudioManager.Instance.Data : null;
            GameAudioManager.PlayWorldRandom(audioData?.playerArrowImpacts, hitPoint);
            impactSounds = new AudioClip[1];
        }

        base.FinishHit(hitTransform, hitPoint);
        impactSounds = ownSounds;
    }

    private void ApplyKnockback(Collider hitCollider)
    {
        if (knockbackForce <= 0f)
        {
            return;
        }

        Rigidbody targetBody = hitCollider.attachedRigidbody != null
            ? hitCollider.attachedRigidbody
            : hitCollider.GetComponentInParent<Rigidbody>();

        if (targetBody == null || targetBody.isKinematic || IsOwner(targetBody.transform))
        {
            return;
        }

        Vector3 push = direction;
        push.y = 0f;
        targetBody.AddForce(push.normalized * knockbackForce, ForceMode.Impulse);
    }
}
