/*
 * Plays world-positioned sounds for one character: footsteps polled each frame, and one-shot
 * sounds fired by the gameplay events of the player, health, AI or animation-relay components on
 * this object, its parents or its children. Rebind finds those components, settles a profile (set
 * explicitly or guessed from components and the object name) and attaches handlers, and OnDisable
 * detaches them. Each handler picks a clip array from the shared GameAudioData by profile, often
 * through FirstAvailable fallback chains. Play then hands that array to GameAudioManager at this
 * transform's position.
 */
using UnityEngine;
using UnityEngine.AI;

/// <summary>
/// Общий источник звуков для игрока, NPC, скелетов, слаймов, обычных врагов, магических врагов и боссов.
/// Компонент можно добавить на корень существующего персонажа: недостающие части он найдёт в родительских и дочерних объектах.
/// </summary>
[DisallowMultipleComponent]
public sealed class CharacterAudioEmitter : MonoBehaviour
{
    [Header("Шаги")]
    [SerializeField] private bool enableFootsteps = true;
    /// <summary>
    /// Minimum seconds between two footsteps; TickFootsteps schedules the next step this far after
    /// the last one played.
    /// </summary>
    [SerializeField, Min(0.1f)] private float footstepInterval = 0.42f;
    /// <summary>
    /// Speed below which the character counts as standing still; IsMoving compares squared speeds
    /// against its square, so 0.12 becomes 0.0144.
    /// </summary>
    [SerializeField, Min(0f)] private float movementThreshold = 0.12f;
    /// <summary>
    /// Multiplied by actionVolume in Play, so with the defaults a footstep plays at 0.9.
    /// </summary>
    [SerializeField, Range(0f, 1f)] private float footstepVolume = 0.9f;

    [Header("Остальные звуки")]
    [SerializeField, Range(0f, 1f)] private float actionVolume = 1f;

    /// <summary>
    /// Auto lets ResolveProfile guess the profile; any other value is used as it stands.
    /// </summary>
    [SerializeField] private CharacterAudioProfile profile;
    private PlayerMovement playerMovement;
    private PlayerCrossbowShooter crossbowShooter;
    private PlayerHealth playerHealth;
    private PlayerStealthAbility stealthAbility;
    private HealingPotionInventory healingPotions;
    private EnemyAIBase enemyAI;
    private HealthComponent healthComponent;
    private CharacterAnimationEventRelay animationRelay;
    private NavMeshAgent navMeshAgent;
    private Rigidbody body;

    /// <summary>
    /// Profile that every handler actually switches on; it differs from profile only when profile
    /// is Auto.
    /// </summary>
    private CharacterAudioProfile resolvedProfile;
    /// <summary>
    /// Time.time at or after which the next footstep may play.
    /// </summary>
    private float nextFootstepTime;
    /// <summary>
    /// Keeps handlers from being attached twice and stops Unsubscribe from detaching handlers that
    /// were never attached.
    /// </summary>
    private bool subscribed;

    public CharacterAudioProfile Profile => resolvedProfile;

    /// <summary>
    /// Первичная настройка для player/boss/enemy.
    /// Находит или добавляет компонент, назначает профиль и заново подключает подписки.
    /// </summary>
    public static CharacterAudioEmitter EnsureOn(GameObject target, CharacterAudioProfile requestedProfile)
    {
        if (target == null) return null;

        CharacterAudioEmitter emitter = target.GetComponent<CharacterAudioEmitter>();
        if (emitter == null) emitter = target.AddComponent<CharacterAudioEmitter>();
        // Auto leaves any profile already serialized on the component in place.
        if (requestedProfile != CharacterAudioProfile.Auto) emitter.profile = requestedProfile;
        // Rebind re-resolves with the new profile; because it unsubscribes first and Subscribe
        // checks the subscribed flag, repeated EnsureOn calls do not stack handlers.
        emitter.Rebind();
        return emitter;
    }

    private void Awake()
    {
        // Resolving here means Profile holds a value even when the component starts disabled and
        // OnEnable never runs.
        ResolveReferences();
        ResolveProfile();
    }

    private void OnEnable()
    {
        Rebind();
    }

    private void OnDisable()
    {
        // Detaches handlers so a disabled emitter plays no event sounds; footsteps stop as well,
        // because Update does not run on a disabled component.
        Unsubscribe();
    }

    private void Update()
    {
        TickFootsteps();
    }

    public void Rebind()
    {
        Unsubscribe();
        ResolveReferences();
        ResolveProfile();
        // Subscribe only while active and enabled; otherwise OnEnable calls Rebind again later.
        // Unsubscribe runs first, so handlers come off the old references they were attached to,
        // not off the newly found ones.
        if (isActiveAndEnabled) Subscribe();
    }

    /// <summary>
    /// References are found again on every Rebind, so components added after Awake are picked up.
    /// </summary>
    private void ResolveReferences()
    {
        playerMovement = FindOnSelfParentOrChildren<PlayerMovement>();
        crossbowShooter = FindOnSelfParentOrChildren<PlayerCrossbowShooter>();
        playerHealth = FindOnSelfParentOrChildren<PlayerHealth>();
        stealthAbility = FindOnSelfParentOrChildren<PlayerStealthAbility>();
        healingPotions = FindOnSelfParentOrChildren<HealingPotionInventory>();
        enemyAI = FindOnSelfParentOrChildren<EnemyAIBase>();
        healthComponent = FindOnSelfParentOrChildren<HealthComponent>();
        animationRelay = FindOnSelfParentOrChildren<CharacterAnimationEventRelay>();
        navMeshAgent = FindOnSelfParentOrChildren<NavMeshAgent>();
        body = FindOnSelfParentOrChildren<Rigidbody>();
    }

    /// <summary>
    /// Looks on this object first, then up the parent chain, then down through children including
    /// inactive ones; the first hit wins, so a component on the root shadows one on a child.
    /// </summary>
    private T FindOnSelfParentOrChildren<T>() where T : Component
    {
        T found = GetComponent<T>();
        if (found == null) found = GetComponentInParent<T>();
        if (found == null) found = GetComponentInChildren<T>(true);
        return found;
    }

    private void ResolveProfile()
    {
        if (profile != CharacterAudioProfile.Auto)
        {
            resolvedProfile = profile;
            ApplyProfileRules();
            return;
        }

        // Name checks ignore case and run in order, so the first match wins: an object named
        // Skeleton_Boss becomes Skeleton because skeleton is tested before boss, and SlimeShadow
        // becomes Slime.
        string lowerName = gameObject.name.ToLowerInvariant();
        // Player components take precedence over every name rule.
        if (playerMovement != null || playerHealth != null)
            resolvedProfile = CharacterAudioProfile.Player;
        else if (enemyAI is PlayerShadowBossAI)
            resolvedProfile = CharacterAudioProfile.FinalShadow;
        else if (enemyAI is SlimeAI || lowerName.Contains("slime") || lowerName.Contains("swarm"))
            resolvedProfile = CharacterAudioProfile.Slime;
        else if (lowerName.Contains("beholder") || lowerName.Contains("eye"))
            resolvedProfile = CharacterAudioProfile.FlyingMagicEnemy;
        else if (lowerName.Contains("skeleton"))
            resolvedProfile = CharacterAudioProfile.Skeleton;
        else if (lowerName.Contains("boss") || lowerName.Contains("shadow") || lowerName.Contains("knight") || lowerName.Contains("witch") || lowerName.Contains("hunter"))
            resolvedProfile = CharacterAudioProfile.Boss;
        else if (lowerName.Contains("mage") || lowerName.Contains("magic"))
            resolvedProfile = CharacterAudioProfile.MagicEnemy;
        else if (enemyAI != null || healthComponent != null)
            resolvedProfile = CharacterAudioProfile.Enemy;
        else
            resolvedProfile = CharacterAudioProfile.HumanoidNpc;

        ApplyProfileRules();
    }

    /// <summary>
    /// Runs after both the explicit path and the guessed path, so a FlyingMagicEnemy profile turns
    /// footsteps off either way.
    /// </summary>
    private void ApplyProfileRules()
    {
        // Beholder не является ходящим наземным врагом, поэтому шаги для него отключаются.
        if (resolvedProfile == CharacterAudioProfile.FlyingMagicEnemy)
            enableFootsteps = false;
    }

    private void Subscribe()
    {
        // The flag is set before anything is attached, so it is true even when none of the event
        // sources exist.
        if (subscribed) return;
        subscribed = true;

        if (playerHealth != null)
        {
            playerHealth.OnDamaged += HandlePlayerDamaged;
            playerHealth.OnDeath += HandlePlayerDeath;
        }

        if (crossbowShooter != null) crossbowShooter.OnShotFired += HandlePlayerShot;
        if (stealthAbility != null) stealthAbility.OnStealthStateChanged += HandleStealthStateChanged;
        if (healingPotions != null) healingPotions.PotionUsed += HandleHealingPotionUsed;

        if (healthComponent != null)
        {
            healthComponent.OnDamaged += HandleEnemyDamaged;
            healthComponent.OnDeath += HandleEnemyDeath;
        }

        // The animation relay is used only when there is no EnemyAIBase, so each attack sound
        // comes from just one of the two sources.
        if (enemyAI != null)
        {
            enemyAI.AttackStarted += HandleEnemyAttackStarted;
        }
        else if (animationRelay != null)
        {
            animationRelay.AttackHitboxEnabled += HandleFallbackMeleeAttack;
            animationRelay.ProjectileSpawnRequested += HandleFallbackProjectileAttack;
            animationRelay.ChargedProjectileSpawnRequested += HandleFallbackProjectileAttack;
        }
    }

    private void Unsubscribe()
    {
        if (!subscribed) return;
        subscribed = false;

        if (playerHealth != null)
        {
            playerHealth.OnDamaged -= HandlePlayerDamaged;
            playerHealth.OnDeath -= HandlePlayerDeath;
        }

        if (crossbowShooter != null) crossbowShooter.OnShotFired -= HandlePlayerShot;
        if (stealthAbility != null) stealthAbility.OnStealthStateChanged -= HandleStealthStateChanged;
        if (healingPotions != null) healingPotions.PotionUsed -= HandleHealingPotionUsed;

        if (healthComponent != null)
        {
            healthComponent.OnDamaged -= HandleEnemyDamaged;
            healthComponent.OnDeath -= HandleEnemyDeath;
        }

        if (enemyAI != null) enemyAI.AttackStarted -= HandleEnemyAttackStarted;

        // Relay handlers are removed without checking enemyAI; removing a delegate that was never
        // added leaves the event unchanged.
        if (animationRelay != null)
        {
            animationRelay.AttackHitboxEnabled -= HandleFallbackMeleeAttack;
            animationRelay.ProjectileSpawnRequested -= HandleFallbackProjectileAttack;
            animationRelay.ChargedProjectileSpawnRequested -= HandleFallbackProjectileAttack;
        }
    }

    private void TickFootsteps()
    {
        if (!enableFootsteps) return;
        // Paused time (timeScale 0) or an interval still running stops the tick before any
        // movement check.
        if (Time.timeScale <= 0f || Time.time < nextFootstepTime) return;
        // nextFootstepTime advances only when a step plays, so a character that starts moving
        // after standing still steps at once.
        if (!IsMoving()) return;

        GameAudioData data = GetData();
        if (data == null) return;

        // FinalShadow falls back to enemy footsteps when its own set has no usable clip; Boss,
        // MagicEnemy, FlyingMagicEnemy and Enemy use enemy footsteps directly.
        AudioClip[] clips = resolvedProfile switch
        {
            CharacterAudioProfile.Player => data.playerFootsteps,
            CharacterAudioProfile.Skeleton => data.skeletonFootsteps,
            CharacterAudioProfile.Slime => data.slimeFootsteps,
            CharacterAudioProfile.FinalShadow => FirstAvailable(data.finalShadowFootsteps, data.enemyFootsteps),
            CharacterAudioProfile.HumanoidNpc => data.humanoidFootsteps,
            _ => data.enemyFootsteps
        };

        Play(clips, footstepVolume);
        // Example: a step at Time.time 5.0 with an interval of 0.42 blocks the next step until
        // 5.42.
        nextFootstepTime = Time.time + footstepInterval;
    }

    private bool IsMoving()
    {
        // Sources are tried in a fixed order, and the first present one decides, even if a later
        // one reports motion.
        if (playerMovement != null)
            return playerMovement.IsMoving && playerMovement.CurrentSpeed > movementThreshold;

        // Here the agent's full velocity is used, vertical part included.
        if (navMeshAgent != null && navMeshAgent.enabled && navMeshAgent.isOnNavMesh)
            return navMeshAgent.velocity.sqrMagnitude > movementThreshold * movementThreshold;

        if (body != null && !body.isKinematic)
        {
            Vector3 horizontal = body.linearVelocity;
            // Vertical speed is dropped, so falling or jumping in place produces no steps.
            horizontal.y = 0f;
            return horizontal.sqrMagnitude > movementThreshold * movementThreshold;
        }

        return false;
    }

    private void HandlePlayerShot()
    {
        GameAudioData data = GetData();
        Play(data != null ? data.playerCrossbowShots : null);
    }

    private void HandlePlayerDamaged(int amount)
    {
        GameAudioData data = GetData();
        Play(data != null ? data.playerHits : null);
    }

    private void HandlePlayerDeath()
    {
        GameAudioData data = GetData();
        Play(data != null ? data.playerDeath : null);
    }

    private void HandleStealthStateChanged(bool active)
    {
        GameAudioData data = GetData();
        // Null-conditional access yields a null clip array when no audio data is available.
        Play(active ? data?.stealthStart : data?.stealthEnd);
    }

    private void HandleHealingPotionUsed()
    {
        GameAudioData data = GetData();
        Play(data != null ? data.healingPotionUse : null);
    }

    private void HandleEnemyDamaged(DamageInfo info)
    {
        GameAudioData data = GetData();
        // Profiles without a hit set of their own, including Player, MagicEnemy and HumanoidNpc,
        // use enemyHits; FinalShadow uses bossHits only when finalShadowHits has no non-null clip.
        AudioClip[] clips = resolvedProfile switch
        {
            CharacterAudioProfile.Skeleton => data != null ? data.skeletonHits : null,
            CharacterAudioProfile.Slime => data != null ? data.slimeHits : null,
            CharacterAudioProfile.FinalShadow => FirstAvailable(data?.finalShadowHits, data?.bossHits),
            CharacterAudioProfile.Boss => data != null ? data.bossHits : null,
            _ => data != null ? data.enemyHits : null
        };
        Play(clips);
    }

    private void HandleEnemyDeath(DamageInfo info)
    {
        GameAudioData data = GetData();
        AudioClip[] clips = resolvedProfile switch
        {
            CharacterAudioProfile.Skeleton => data != null ? data.skeletonDeath : null,
            CharacterAudioProfile.Slime => data != null ? data.slimeDeath : null,
            CharacterAudioProfile.FinalShadow => FirstAvailable(data?.finalShadowDeath, data?.bossDeath),
            CharacterAudioProfile.Boss => data != null ? data.bossDeath : null,
            _ => data != null ? data.enemyDeath : null
        };
        Play(clips);
    }

    /// <summary>
    /// Serves EnemyAIBase.AttackStarted and both animation-relay fallbacks; isProjectile changes
    /// the choice only for Skeleton and for profiles that reach the default branch.
    /// </summary>
    private void HandleEnemyAttackStarted(bool isProjectile)
    {
        GameAudioData data = GetData();
        AudioClip[] clips;

        if (resolvedProfile == CharacterAudioProfile.Skeleton)
        {
            // Example: a skeleton projectile with an empty skeletonCrossbowShots and one clip in
            // playerCrossbowShots plays from playerCrossbowShots; enemyRangedAttacks is reached
            // only if both have none.
            clips = isProjectile
                ? FirstAvailable(data != null ? data.skeletonCrossbowShots : null, data != null ? data.playerCrossbowShots : null, data != null ? data.enemyRangedAttacks : null)
                : data != null ? data.skeletonAttacks : null;
        }
        else if (resolvedProfile == CharacterAudioProfile.FinalShadow)
        {
            // Whether the shot is charged or plain comes from the AI's current attack label, not
            // from isProjectile.
            bool charged = enemyAI != null && IsChargedShadowAttack(enemyAI.ActiveAttackLabel);
            clips = charged
                ? FirstAvailable(data != null ? data.finalShadowChargedShots : null, data != null ? data.magicShots : null, data != null ? data.bossAttacks : null)
                : FirstAvailable(data != null ? data.finalShadowArrowShots : null, data != null ? data.playerCrossbowShots : null, data != null ? data.enemyRangedAttacks : null, data != null ? data.bossAttacks : null);
        }
        else
        {
            // MagicEnemy and FlyingMagicEnemy both use magicShots, whether or not the attack is a
            // projectile.
            clips = resolvedProfile switch
            {
            CharacterAudioProfile.Slime => data != null ? data.slimeAttacks : null,
            CharacterAudioProfile.Boss => data != null ? data.bossAttacks : null,
            CharacterAudioProfile.MagicEnemy => data != null ? data.magicShots : null,
            CharacterAudioProfile.FlyingMagicEnemy => data != null ? data.magicShots : null,
            _ => isProjectile ? (data != null ? data.enemyRangedAttacks : null) : (data != null ? data.enemyMeleeAttacks : null)
            };
        }

        Play(clips);
    }

    private void HandleFallbackMeleeAttack()
    {
        HandleEnemyAttackStarted(false);
    }

    private void HandleFallbackProjectileAttack()
    {
        HandleEnemyAttackStarted(true);
    }

    /// <summary>
    /// Case-insensitive substring test, so a label such as Fireball_Big matches fireball; a null or
    /// whitespace label counts as not charged.
    /// </summary>
    private static bool IsChargedShadowAttack(string attackLabel)
    {
        if (string.IsNullOrWhiteSpace(attackLabel)) return false;
        string label = attackLabel.ToLowerInvariant();
        return label.Contains("charged")
            || label.Contains("explosive")
            || label.Contains("fireball")
            || label.Contains("magic");
    }

    /// <summary>
    /// Returns the first candidate array that holds at least one non-null clip, whole and with its
    /// nulls, and GetRandomClip later skips those null entries. Null, empty and all-null arrays are
    /// passed over, and the result is null when no array qualifies.
    /// </summary>
    private static AudioClip[] FirstAvailable(params AudioClip[][] candidates)
    {
        if (candidates == null) return null;
        for (int i = 0; i < candidates.Length; i++)
        {
            AudioClip[] group = candidates[i];
            if (group == null || group.Length == 0) continue;
            for (int c = 0; c < group.Length; c++)
            {
                if (group[c] != null) return group;
            }
        }
        return null;
    }

    private GameAudioData GetData()
    {
        GameAudioManager manager = GameAudioManager.Instance;
        // Null when no GameAudioManager instance exists, and the handlers then pass null clip
        // arrays on to Play.
        return manager != null ? manager.Data : null;
    }

    private void Play(AudioClip[] clips, float volumeMultiplier = 1f)
    {
        // The combined volume is clamped to the range 0 to 1; for example, actionVolume 1 with
        // footstepVolume 0.9 gives 0.9.
        GameAudioManager.PlayWorldRandom(clips, transform.position, Mathf.Clamp01(actionVolume * volumeMultiplier), false);
    }
}
