/*
 * Moves a shot in a straight line and resolves what it hits. Initialize sets owner, faction,
 * damage, speed and direction; motion then comes from Rigidbody velocity, or from Update when
 * there is no Rigidbody or useRigidbody is off. Collision and trigger callbacks feed HandleHit,
 * which filters out the owner, disallowed layers and same-faction targets, applies damage, and
 * calls FinishHit to play audio, spawn effects and stick or destroy. A lifetime coroutine removes
 * shots that never land.
 */
using System.Collections;
using UnityEngine;

[RequireComponent(typeof(Collider))]
public class ProjectileBase : MonoBehaviour
{
    [Header("Damage")]
    [SerializeField] protected int damage = 10;
    [SerializeField] protected CombatFaction faction = CombatFaction.Enemy;

    [Header("Movement")]
    [SerializeField] protected float speed = 12f;
    [SerializeField] protected float lifetime = 6f;
    [SerializeField] protected bool useRigidbody = true;
    [SerializeField] protected LayerMask targetMask;

    [Header("Hit")]
    [SerializeField] protected bool destroyOnHit = true;
    [SerializeField] protected bool stickOnHit;
    [SerializeField] protected GameObject hitEffectPrefab;

    [Header("Audio")]
    [SerializeField] protected AudioSource audioSource;
    [SerializeField] protected AudioClip[] impactSounds;

    protected Rigidbody rb;
    protected Collider projectileCollider;
    protected Vector3 direction = Vector3.forward;
    /// <summary>
    /// Used by IsOwner so the shooter and its children are never hit; a null owner disables that
    /// filter.
    /// </summary>
    protected Transform owner;
    protected bool hasHit;

    protected virtual void Awake()
    {
        rb = GetComponent<Rigidbody>();
        projectileCollider = GetComponent<Collider>();

        if (audioSource == null)
        {
            audioSource = GetComponent<AudioSource>();
        }
    }

    protected virtual void OnEnable()
    {
        hasHit = false;
        StartCoroutine(DespawnAfterLifetime());
    }

    public virtual void Initialize(Transform projectileOwner, Vector3 launchDirection)
    {
        // The short overload reuses the serialized faction, damage and speed, so only owner and
        // direction change.
        Initialize(projectileOwner, faction, launchDirection, damage, speed);
    }

    public virtual void Initialize(Transform projectileOwner, CombatFaction projectileFaction, Vector3 launchDirection, int projectileDamage, float projectileSpeed)
    {
        owner = projectileOwner;
        faction = projectileFaction;
        damage = Mathf.Max(0, projectileDamage);
        speed = Mathf.Max(0.01f, projectileSpeed);
        // A near-zero direction (length 0.01 or less) falls back to the projectile's facing.
        direction = launchDirection.sqrMagnitude > 0.0001f ? launchDirection.normalized : transform.forward;
        hasHit = false;

        if (projectileCollider != null)
        {
            projectileCollider.enabled = true;
        }

        if (useRigidbody && rb != null)
        {
            rb.isKinematic = false;
            rb.useGravity = false;
            // Continuous dynamic detection keeps fast shots from passing through thin colliders
            // between physics steps; gravity is off so the path stays straight.
            rb.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
            rb.linearVelocity = direction * speed;
            rb.angularVelocity = Vector3.zero;
        }
    }

    protected virtual void Update()
    {
        // With an active Rigidbody, physics already moves the shot, so moving it here as well
        // would double its speed.
        if (hasHit || (useRigidbody && rb != null))
        {
            return;
        }

        transform.position += direction * (speed * Time.deltaTime);
    }

    protected virtual void OnCollisionEnter(Collision collision)
    {
        if (collision == null || hasHit)
        {
            return;
        }

        // The first contact gives the hit point; without contacts the projectile's own position is
        // used, as for triggers.
        Vector3 hitPoint = collision.contactCount > 0 ? collision.GetContact(0).point : transform.position;
        HandleHit(collision.collider, hitPoint);
    }

    protected virtual void OnTriggerEnter(Collider other)
    {
        if (other == null || hasHit)
        {
            return;
        }

        HandleHit(other, transform.position);
    }

    protected virtual void HandleHit(Collider hitCollider, Vector3 hitPoint)
    {
        if (hitCollider == null || IsOwner(hitCollider.transform) || !LayerAllowed(hitCollider.gameObject.layer))
        {
            return;
        }

        HealthComponent targetHealth = hitCollider.GetComponentInParent<HealthComponent>();

        // The shot is not finished here, so hasHit stays false and later contacts still count.
        if (targetHealth != null && targetHealth.Faction == faction)
        {
            return;
        }

        IDamageable damageable = hitCollider.GetComponentInParent<IDamageable>();

        // A collider with no IDamageable finishes the shot only when destroyOnHit is set; with it
        // off, even stickOnHit does not apply here.
        if (damageable == null)
        {
            if (destroyOnHit)
            {
                FinishHit(hitCollider.transform, hitPoint);
            }

            return;
        }

        // A HealthComponent target gets the full DamageInfo with source, faction, point and
        // direction, while other IDamageable types get only the amount; the source falls back to
        // the projectile when there is no owner.
        if (targetHealth != null)
        {
            targetHealth.TakeDamage(new DamageInfo(damage, owner != null ? owner.gameObject : gameObject, faction, hitPoint, direction));
        }
        else
        {
            damageable.TakeDamage(damage);
        }

        FinishHit(hitCollider.transform, hitPoint);
    }

    protected virtual void FinishHit(Transform hitTransform, Vector3 hitPoint)
    {
        hasHit = true;

        bool hasDirectAudio = impactSounds != null && impactSounds.Length > 0;
        PlayRandomOneShot(impactSounds);

        // Shared fallback audio plays only when no impact clips of its own are set; charged shots
        // are excluded because they play their own explosion sound.
        if (!hasDirectAudio && !(this is ChargedEnemyProjectile))
        {
            GameAudioData audioData = GameAudioManager.Instance != null ? GameAudioManager.Instance.Data : null;
            GameAudioManager.PlayWorldRandom(owner != null && owner.GetComponentInParent<PlayerShadowBossAI>() != null
                ? FirstAvailable(audioData?.finalShadowArrowImpacts, audioData?.magicImpacts)
                : audioData?.magicImpacts, hitPoint);
        }

        if (hitEffectPrefab != null)
        {
            Instantiate(hitEffectPrefab, hitPoint, Quaternion.LookRotation(-direction, Vector3.up));
        }

        // Sticking takes precedence over destroying; a stuck shot is removed later by the lifetime
        // timer, and only if destroyOnHit is set.
        if (stickOnHit)
        {
            Stick(hitTransform);
            return;
        }

        if (destroyOnHit)
        {
            Destroy(gameObject);
        }
    }

    protected bool IsOwner(Transform hitTransform)
    {
        return owner != null && hitTransform != null && (hitTransform == owner || hitTransform.IsChildOf(owner));
    }

    protected bool LayerAllowed(int layer)
    {
        // A zero mask allows every layer; otherwise the layer's bit must be set, e.g. layer 8
        // needs bit 1<<8 = 256.
        return targetMask.value == 0 || (targetMask.value & (1 << layer)) != 0;
    }

    protected void Stick(Transform hitTransform)
    {
        if (rb != null)
        {
            rb.linearVelocity = Vector3.zero;
            rb.angularVelocity = Vector3.zero;
            rb.isKinematic = true;
        }

        if (projectileCollider != null)
        {
            projectileCollider.enabled = false;
        }

        if (hitTransform != null && !IsOwner(hitTransform))
        {
            transform.SetParent(hitTransform, true);
        }
    }

    /// <summary>
    /// Returns the first array holding at least one non-null clip, or null when none does.
    /// </summary>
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

    protected void PlayRandomOneShot(AudioClip[] clips)
    {
        if (audioSource == null || clips == null || clips.Length == 0)
        {
            return;
        }

        // Range with int bounds excludes the upper bound, so indices 0..Length-1 are possible; a
        // null entry at the picked index plays nothing.
        AudioClip clip = clips[UnityEngine.Random.Range(0, clips.Length)];

        if (clip != null)
        {
            audioSource.PlayOneShot(clip);
        }
    }

    protected IEnumerator DespawnAfterLifetime()
    {
        yield return new WaitForSeconds(Mathf.Max(0.01f, lifetime));

        // A shot that has already hit survives only when destroyOnHit is off, which keeps such
        // shots in place.
        if (!hasHit || destroyOnHit)
        {
            Destroy(gameObject);
        }
    }
}
