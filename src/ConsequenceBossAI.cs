/*
 * Adds boss behaviour on top of the hybrid enemy AI: an opening introduction, a combat gate that
 * an outside caller can open, repeated summons, and a melee hit sphere that widens reach. TickAI
 * checks its gates in order: combat allowed, not summoning, introduction done. It may then start
 * SummonRoutine, and otherwise runs the inherited tick. A summon spawns at most once per summon
 * state, whether it comes from an animation event, the summon request hook, or the routine's timed
 * fallback. The boss listens for the player's death while enabled and shuts combat off when it
 * happens.
 */
using System;
using System.Collections;
using UnityEngine;
using UnityEngine.Events;

/// <summary>
/// Marked Serializable so the Inspector can wire listeners that receive the summoning boss.
/// </summary>
[Serializable]
public sealed class BossSummonEvent : UnityEvent<ConsequenceBossAI>
{
}

public class ConsequenceBossAI : EnemyHybridAI
{
    [Header("Boss States")]
    [SerializeField] protected bool startWithIntroduction;
    [SerializeField] protected bool waitForExternalCombatStart;
    [SerializeField] protected bool allowHitDuringSummon;

    [Header("Boss Events")]
    [SerializeField] protected UnityEvent onIntroductionStarted;
    [SerializeField] protected UnityEvent onIntroductionFinished;
    [SerializeField] protected BossSummonEvent onSummonRequested;

    [Header("Summons")]
    [SerializeField] protected EnemySummoner enemySummoner;

    [SerializeField] protected string introductionParameter = "Introduction";
    [SerializeField] protected string summonParameter = "Summon";
    [SerializeField] protected float introductionDuration = 1.25f;
    [SerializeField] protected float summonDuration = 1.4f;
    [SerializeField] protected float summonCooldown = 12f;
    [SerializeField] protected bool repeatSummonsDuringCombat = true;
    [SerializeField] protected string summonProfileId = "default";

    [Header("Boss Melee Hit")]
    [SerializeField] protected bool useBossMeleeOverlap = true;
    [SerializeField] protected float bossMeleeHitRadius = 1.6f;
    [SerializeField] protected float bossMeleeHitForwardOffset = 1.4f;
    [SerializeField] protected float bossMeleeHitHeightOffset = 0.9f;
    
    /// <summary>
    /// Awake overwrites this from waitForExternalCombatStart.
    /// </summary>
    protected bool combatAllowed = true;
    protected bool introductionFinished;
    protected bool isSummoning;
    /// <summary>
    /// Only blocks summons when repeatSummonsDuringCombat is false, and stays set until
    /// ResetPhaseSummon.
    /// </summary>
    protected bool summonUsedThisPhase;
    /// <summary>
    /// Stops a second spawn in the same summon state when the animation event and the routine's
    /// fallback both fire.
    /// </summary>
    protected bool summonEventInvokedThisState;
    /// <summary>
    /// Starts at zero, so the first summon can begin as soon as a living target is held.
    /// </summary>
    protected float nextSummonReadyTime;

    private PlayerHealth observedPlayerHealth;

    public bool IsSummoning => isSummoning;
    public bool IntroductionFinished => introductionFinished;

    protected override void Awake()
    {
        base.Awake();

        if (visibility != null)
        {
            visibility.IsConsequenceEnemy = true;
        }

        // Runs after the inherited Awake and on every Awake, so subclasses can raise values at
        // runtime even when serialized data holds smaller ones.
        ConfigureBossCombatProfile();

        if (enemySummoner == null)
        {
            enemySummoner = GetComponent<EnemySummoner>();
        }

        combatAllowed = !waitForExternalCombatStart;
    }

    protected virtual void ConfigureBossCombatProfile()
    {
    }

    /// <summary>
    /// Only ever raises values, through Mathf.Max. A close range of 1.5 becomes 2.5, but a
    /// serialized 3 stays 3. The agent's stopping distance is updated at the end because the agent
    /// keeps its own copy of that value.
    /// </summary>
    protected void ApplyLargeMeleeBossRanges(
    float closeRange,
    float mediumRange,
    float desiredStoppingDistance,
    float rangeBuffer,
    float acquireBuffer,
    float meleeHitRadius,
    float meleeHitForwardOffset)
    {
        if (closeAttack != null)
        {
            closeAttack.range = Mathf.Max(closeAttack.range, closeRange);
        }

        if (mediumAttack != null)
        {
            mediumAttack.range = Mathf.Max(mediumAttack.range, mediumRange);
        }

        stoppingDistance = Mathf.Max(stoppingDistance, desiredStoppingDistance);
        attackRangeBuffer = Mathf.Max(attackRangeBuffer, rangeBuffer);
        closeCombatAcquireBuffer = Mathf.Max(closeCombatAcquireBuffer, acquireBuffer);

        bossMeleeHitRadius = Mathf.Max(bossMeleeHitRadius, meleeHitRadius);
        bossMeleeHitForwardOffset = Mathf.Max(
            bossMeleeHitForwardOffset,
            meleeHitForwardOffset
        );

        if (agent != null)
        {
            agent.stoppingDistance = stoppingDistance;
        }
    }

    /// <summary>
    /// Projectile attacks go to the inherited attack once line of sight is confirmed. Melee attacks
    /// get their own reach test: range plus the range buffer plus, with the overlap on, the hit
    /// radius. For the hunter's close attack that is 2.5 + 0.75 + 2 = 5.25.
    /// </summary>
    protected override bool ExecuteAttack(EnemyAttackSettings attack)
    {
        if (attack == null ||
            target == null ||
            !IsTargetAlive(target))
        {
            return false;
        }

        if (!HasLineOfSightToTarget())
        {
            return false;
        }

        if (IsProjectileAttack(attack))
        {
            return base.ExecuteAttack(attack);
        }

        float desiredRange = attack.range +
                             attackRangeBuffer +
                             (useBossMeleeOverlap ? bossMeleeHitRadius : 0f);

        if (DistanceToTarget() > desiredRange)
        {
            return false;
        }

        FaceTarget();

        return DealDirectDamage(attack);
    }

   /// <summary>
   /// Tries the inherited direct damage first. If that misses, it checks a sphere ahead of the boss
   /// as a fallback. The default centre is 0.9 units up and 1.4 forward, with a radius floor of
   /// 0.1. The first living PlayerHealth found takes the damage and the method returns, so several
   /// colliders of one player are hit only once.
   /// </summary>
   protected override bool DealDirectDamage(EnemyAttackSettings attack)
    {
        if (base.DealDirectDamage(attack))
        {
            return true;
        }

        if (!useBossMeleeOverlap || attack == null)
        {
            return false;
        }

        Vector3 hitCenter =
            transform.position +
            Vector3.up * Mathf.Max(0f, bossMeleeHitHeightOffset) +
            transform.forward * Mathf.Max(0f, bossMeleeHitForwardOffset);

        Collider[] colliders = Physics.OverlapSphere(
            hitCenter,
            Mathf.Max(0.1f, bossMeleeHitRadius),
            ~0,
            QueryTriggerInteraction.Ignore
        );

        for (int i = 0; i < colliders.Length; i++)
        {
            PlayerHealth playerHealth =
                colliders[i].GetComponentInParent<PlayerHealth>();

            if (playerHealth == null || playerHealth.IsDead)
            {
                continue;
            }

            playerHealth.TakeDamage(attack.damage);
            return true;
        }

        return false;
    }

    protected override void OnEnable()
    {
        base.OnEnable();

        // Binds to the first PlayerHealth found at enable time, so the death listener follows that
        // one player object.
        observedPlayerHealth = FindFirstObjectByType<PlayerHealth>();

        if (observedPlayerHealth != null)
        {
            observedPlayerHealth.OnDeath += HandlePlayerDeath;
        }

        // The introduction restarts on every enable, not only the first.
        if (startWithIntroduction)
        {
            StartCoroutine(IntroductionRoutine());
        }
    }

    protected override void OnDisable()
    {
        if (observedPlayerHealth != null)
        {
            // Unsubscribes on disable so a disabled boss never receives the death callback, and a
            // later enable does not subscribe twice.
            observedPlayerHealth.OnDeath -= HandlePlayerDeath;
            observedPlayerHealth = null;
        }

        // Deactivation ends the summon coroutine before it can clear the flag, which would freeze
        // the boss for good once it is enabled again.
        isSummoning = false;

        base.OnDisable();
    }

    protected override void TickAI()
    {
        // Each gate stops the agent and returns, so no inherited movement or attack runs during
        // that tick.
        if (!combatAllowed)
        {
            StopAgent();
            SetMoving(false);
            return;
        }

        if (isSummoning)
        {
            StopAgent();
            SetMoving(false);
            return;
        }

        // This gate holds even if AllowCombat opens combat before the introduction finishes.
        if (startWithIntroduction && !introductionFinished)
        {
            StopAgent();
            SetMoving(false);
            return;
        }

        if (ShouldStartSummon())
        {
            // Returning right away keeps the inherited tick from moving or attacking on the tick
            // the summon begins.
            StartCoroutine(SummonRoutine());
            return;
        }

        base.TickAI();
    }

    /// <summary>
    /// Called by Animation Events at the end of an introduction animation.
    /// </summary>
    public void AllowCombat()
    {
        combatAllowed = true;
    }

    /// <summary>
    /// Called on player death or phase transitions.
    /// </summary>
    public void DisableCombat()
    {
        // Combat stays off until AllowCombat is called, or until an introduction ends while
        // waitForExternalCombatStart is false.
        combatAllowed = false;
        StopAgent();
        SetMoving(false);
        ClearTarget();
    }

    /// <summary>
    /// Resets the summon flag for a new phase.
    /// </summary>
    public void ResetPhaseSummon()
    {
        summonUsedThisPhase = false;
    }

    /// <summary>
    /// Attach this directly to the summon animation frame.
    /// </summary>
    public virtual void SpawnSummons()
    {
        // Does nothing outside a live summon state, and nothing after the first call within one.
        if (isDead || !isSummoning || summonEventInvokedThisState)
        {
            return;
        }

        summonEventInvokedThisState = true;
        onSummonRequested?.Invoke(this);
        RequestSummonProfile(summonProfileId);
    }

    protected bool RequestSummonProfile(string profileId)
    {
        if (enemySummoner == null)
        {
            enemySummoner = GetComponent<EnemySummoner>();
        }

        // Looks the summoner up again if none was found, and returns false when there is still
        // none or the request is refused.
        return enemySummoner != null && enemySummoner.RequestProfile(profileId);
    }

    protected override void HandleSummonsRequested()
    {
        SpawnSummons();
    }

    /// <summary>
    /// Needs the cooldown to have passed and a living target. When repeats are off, it also needs
    /// no summon yet in this phase.
    /// </summary>
    protected virtual bool ShouldStartSummon()
    {
        if (!repeatSummonsDuringCombat && summonUsedThisPhase)
        {
            return false;
        }

        if (Time.time < nextSummonReadyTime)
        {
            return false;
        }

        if (target == null)
        {
            return false;
        }

        return IsTargetAlive(target);
    }

    /// <summary>
    /// Combat is held off for introductionDuration. With waitForExternalCombatStart it stays off
    /// after the introduction until AllowCombat is called.
    /// </summary>
    protected virtual IEnumerator IntroductionRoutine()
    {
        combatAllowed = false;
        StopAgent();
        SetMoving(false);

        onIntroductionStarted?.Invoke();
        SetTriggerIfExists(introductionParameter);

        yield return new WaitForSeconds(Mathf.Max(0f, introductionDuration));

        introductionFinished = true;
        onIntroductionFinished?.Invoke();

        if (!waitForExternalCombatStart)
        {
            combatAllowed = true;
        }
    }

    protected virtual IEnumerator SummonRoutine()
    {
        isSummoning = true;
        summonEventInvokedThisState = false;
        summonUsedThisPhase = true;
        // The cooldown starts when the summon starts. With the defaults at t=50, summons spawn by
        // t=51.4 at the latest, and the next summon is possible at t=62.
        nextSummonReadyTime = Time.time + Mathf.Max(0.1f, summonCooldown);

        StopAgent();
        SetMoving(false);
        SetTriggerIfExists(summonParameter);

        yield return new WaitForSeconds(Mathf.Max(0.1f, summonDuration));

        // Spawns anyway when no animation event called SpawnSummons during the wait.
        if (!summonEventInvokedThisState)
        {
            SpawnSummons();
        }

        isSummoning = false;

        if (!isDead)
        {
            state = target != null ? EnemyAIState.Chase : EnemyAIState.Idle;
        }
    }

    protected override void HandleDamaged(DamageInfo damageInfo)
    {
        // Damage is ignored while summoning unless allowHitDuringSummon is set.
        if (isSummoning && !allowHitDuringSummon)
        {
            return;
        }

        base.HandleDamaged(damageInfo);
    }

    protected virtual void HandlePlayerDeath()
    {
        DisableCombat();
        // Also clears the attack in progress, so the boss does not keep a half-finished attack
        // record after combat ends.
        activeAttack = null;
        attackDamageApplied = false;
    }
}
