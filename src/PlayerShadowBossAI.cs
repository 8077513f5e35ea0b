/*
 * Drives a ranged boss that fires a normal arrow and, from phase two on, a charged shot, and
 * summons allies once per phase. Health changes set CurrentPhase from the health ratio. TickAI
 * first checks for an unused phase summon, then repositions after a set number of shots, and
 * otherwise falls through to the base AI. AttackRoutine applies damage after the wind-up unless
 * animation events handle it, counts the shot and scales the cooldown by phase. SpawnSummons runs
 * once per summon state, either when called during SummonRoutine's wait or as a fallback when the
 * wait ends.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.Events;

/// <summary>
/// Serializable so it can be bound in the inspector; its argument is the new phase number.
/// </summary>
[System.Serializable]
public sealed class ShadowPhaseEvent:UnityEvent<int> { }

/// <summary>
/// Теневой двойник-лучник.
/// В начале боя вызывает слаймов, на 70% хп — бехолдера, в последней фазе — смешанную комбинацию.
/// С второй фазы использует заряженный выстрел.
/// </summary>
public sealed class PlayerShadowBossAI:ConsequenceBossAI
{
    [Header("Player Shadow Attacks")]
    [SerializeField] private EnemyAttackSettings chargedAttack=new EnemyAttackSettings
    {
        label="Charged Explosive Arrow",
        kind=EnemyAttackKind.Far,
        enabled=true,
        range=12f,
        damage=18,
        cooldown=7f,
        damageDelay=0.72f,
        duration=1.35f,
        useProjectile=true,
        projectileCount=1,
        projectileSpreadAngle=0f,
        projectileSpeed=15f,
        projectileSpawnForwardOffset=0.65f
    };
    /// <summary>
    /// The count is clamped to at least 1 where it is read, so 0 or a negative value still
    /// repositions after every shot.
    /// </summary>
    [SerializeField] private int shotsBeforeReposition=3;
    /// <summary>
    /// Both multipliers scale the cooldown of whichever attack fired; in phase three the charged
    /// shot's 7 s becomes 4.9 s.
    /// </summary>
    [SerializeField] private float phaseTwoCooldownMultiplier=0.85f;
    [SerializeField] private float phaseThreeCooldownMultiplier=0.7f;

    [Header("Phases")]
    [SerializeField] private ShadowPhaseEvent onPhaseChanged;
    [SerializeField] private UnityEvent onPhaseOneSlimeSummonRequested;
    [SerializeField] private UnityEvent onPhaseTwoBeholderSummonRequested;
    [SerializeField] private UnityEvent onPhaseThreeMixedSummonRequested;
    [SerializeField] private float phaseSummonDelay=1.1f;
    [SerializeField] private string phaseOneSummonProfileId="shadow_phase_1_slimes";
    [SerializeField] private string phaseTwoSummonProfileId="shadow_phase_2_beholder";
    [SerializeField] private string phaseThreeSummonProfileId="shadow_phase_3_mixed";

    /// <summary>
    /// These flags are private and only ever set to true here, so each phase summons at most once
    /// per component instance, even if healing returns the boss to an earlier phase.
    /// </summary>
    private bool phaseOneSummonUsed;
    private bool phaseTwoSummonUsed;
    private bool phaseThreeSummonUsed;
    /// <summary>
    /// 1–3 picks the summon profile in SpawnSummons; 0 means no summon is pending.
    /// </summary>
    private int pendingSummonPhase;
    private int shotsSinceReposition;
    /// <summary>
    /// A summon may start only after this time; it is set on enable and on every phase change.
    /// </summary>
    private float nextPhaseSummonAllowedTime;

    /// <summary>
    /// Only HandleHealthChanged changes the phase.
    /// </summary>
    public int CurrentPhase{get;private set;}=1;

    protected override void Reset()
    {
        base.Reset();

        startWithIntroduction=true;
        waitForExternalCombatStart=true;
        canPatrol=false;
        canReposition=true;
        useDualAttackTriggers=false;

        attackParameter="Shoot";
        hitParameter="Hit";
        deathParameter="Death";
        introductionParameter="Introduction";
        summonParameter="Summon";

        detectRadius=14f;
        leashRadius=22f;
        stoppingDistance=7f;
        patrolRadius=12f;
        minimumPatrolPointDistance=4f;
        aimProjectilesAtTarget=true;
        rangedAttackMaxStartAngle=28f;
        rangedAttackMaxFireAngle=35f;

        closeAttack.enabled=false;
        mediumAttack.enabled=false;
        farAttack.enabled=true;
        farAttack.label="Shadow Arrow";
        farAttack.kind=EnemyAttackKind.Far;
        farAttack.range=12f;
        farAttack.damage=12;
        farAttack.cooldown=2.2f;
        farAttack.damageDelay=0.58f;
        farAttack.duration=1.05f;
        farAttack.useProjectile=true;
        farAttack.projectileCount=1;
        farAttack.projectileSpreadAngle=0f;
        farAttack.projectileSpeed=18f;
        farAttack.projectileSpawnForwardOffset=0.65f;
    }

    protected override void OnEnable()
    {
        base.OnEnable();
        // The first phase summon therefore waits phaseSummonDelay after the component is enabled.
        nextPhaseSummonAllowedTime=Time.time+Mathf.Max(0f,phaseSummonDelay);
        if(health!=null)
        {
            // This subscription is paired with the unsubscribe in OnDisable, so toggling the
            // component does not stack handlers.
            health.OnHealthChanged+=HandleHealthChanged;
        }
    }

    protected override void OnDisable()
    {
        if(health!=null)
        {
            health.OnHealthChanged-=HandleHealthChanged;
        }

        base.OnDisable();
    }

    protected override void TickAI()
    {
        // While combat is not allowed, a summon is running or the introduction is pending, the
        // boss holds still and skips the summon and reposition checks.
        if(!combatAllowed || isSummoning || (!introductionFinished && startWithIntroduction))
        {
            StopAgent();
            SetMoving(false);
            return;
        }

        // The summon check runs before repositioning and base behavior, so a pending phase summon
        // takes precedence; once SummonRoutine sets isSummoning, later ticks return early above.
        if(TryRequestPhaseSummon())
        {
            StartCoroutine(SummonRoutine());
            return;
        }

        // The counter resets before moving; with the default 3, the fourth tick after three shots
        // repositions instead of attacking.
        if(target!=null && shotsSinceReposition>=Mathf.Max(1,shotsBeforeReposition))
        {
            shotsSinceReposition=0;
            Reposition();
            return;
        }

        base.TickAI();
    }

    protected override bool TryGetReadyAttack(float distance,out EnemyAttackSettings selectedAttack)
    {
        selectedAttack=null;

        // The charged shot is checked first, so from phase two on it wins whenever it is off
        // cooldown. Both attacks also need line of sight and facing within
        // rangedAttackMaxStartAngle.
        if(CurrentPhase>=2 && IsAttackReadyInBand(chargedAttack,distance,0f)
            && HasLineOfSightToTarget() && IsFacingTargetWithin(rangedAttackMaxStartAngle))
        {
            selectedAttack=chargedAttack;
            return true;
        }
        if(IsAttackReadyInBand(farAttack,distance,0f) && HasLineOfSightToTarget()
            && IsFacingTargetWithin(rangedAttackMaxStartAngle))
        {
            selectedAttack=farAttack;
            return true;
        }

        return false;
    }

    protected override IEnumerator AttackRoutine(EnemyAttackSettings attack)
    {
        state=EnemyAIState.Attack;
        attackDamageApplied=false;

        StopAgent();
        FaceTargetInstantly();
        SetMoving(false);

        PlayRandomOneShot(attackSounds);
        // The trigger name is chosen by which settings object is passed, not by attackParameter.
        SetTriggerIfExists(attack==chargedAttack?"ChargedShoot":"Shoot");

        float delay=Mathf.Max(0f,attack.damageDelay);
        yield return WaitDuringAttack(delay,true);

        // If the target is gone after the wind-up, attack state is cleared and no damage, shot
        // count or cooldown is applied, so the attack is ready again at once.
        if(target==null || !IsTargetAlive(target))
        {
            HandleTargetLostOrDead();
            activeAttack=null;
            attackDamageApplied=false;
            attackRoutine=null;
            yield break;
        }

        // When animation events drive damage, this routine applies none itself.
        if(!damageDrivenByAnimationEvent)
        {
            TryApplyAttackDamage(attack);
        }

        // The shot is counted whether damage came from here or from an animation event.
        shotsSinceReposition++;
        float phaseCooldownMultiplier=CurrentPhase==3?phaseThreeCooldownMultiplier:
            CurrentPhase==2?phaseTwoCooldownMultiplier:1f;
        // Cooldown is set directly with the phase multiplier and a 0.1 s floor; the default
        // arrow's 2.2 s becomes 1.87 s in phase two.
        attack.NextReadyTime=Time.time+Mathf.Max(0.1f,attack.cooldown*phaseCooldownMultiplier);

        float duration=Mathf.Max(attack.duration,minimumAttackStateDuration);
        // Only the time left after the wind-up is waited; the charged shot's 1.35 s duration minus
        // its 0.72 s delay leaves 0.63 s, unless minimumAttackStateDuration is longer.
        float remainingDuration=Mathf.Max(0f,duration-delay);
        yield return WaitDuringAttack(remainingDuration,true);

        activeAttack=null;
        attackDamageApplied=false;
        attackRoutine=null;

        if(!isDead)
        {
            state=target!=null?EnemyAIState.Chase:EnemyAIState.Idle;
        }
    }

    /// <summary>
    /// Public and parameterless, it sends the charged attack through the same TryApplyAttackDamage
    /// path as the routine.
    /// </summary>
    public void SpawnChargedProjectile()
    {
        TryApplyAttackDamage(chargedAttack);
    }

    public override void SpawnSummons()
    {
        // This guard allows SpawnSummons only during a summon and only once per summon state;
        // SummonRoutine clears the flag when it starts.
        if(isDead || !isSummoning || summonEventInvokedThisState)
        {
            return;
        }

        summonEventInvokedThisState=true;

        // With pendingSummonPhase 0, no phase-specific event or profile fires, but the generic
        // event below still does.
        switch(pendingSummonPhase)
        {
            case 1:
                onPhaseOneSlimeSummonRequested?.Invoke();
                RequestSummonProfile(phaseOneSummonProfileId);
                break;
            case 2:
                onPhaseTwoBeholderSummonRequested?.Invoke();
                RequestSummonProfile(phaseTwoSummonProfileId);
                break;
            case 3:
                onPhaseThreeMixedSummonRequested?.Invoke();
                RequestSummonProfile(phaseThreeSummonProfileId);
                break;
        }

        onSummonRequested?.Invoke(this);
    }

    protected override bool ShouldStartSummon()
    {
        // Этот арчер не использует универсальные таймерные summoner-вызовы.
        // Вызовы только триггерятся на порогах хп, после чего проигрывается анимация Summon.
        return false;
    }

    protected override IEnumerator SummonRoutine()
    {
        isSummoning=true;
        summonEventInvokedThisState=false;

        StopAgent();
        SetMoving(false);
        SetTriggerIfExists(summonParameter);

        // The wait is at least 0.1 s; if nothing called SpawnSummons during it, the fallback below
        // does.
        yield return new WaitForSeconds(Mathf.Max(0.1f,summonDuration));

        if(!summonEventInvokedThisState)
        {
            SpawnSummons();
        }

        isSummoning=false;
        // Clearing the pending phase stops a later stray SpawnSummons call from repeating this
        // phase's profile.
        pendingSummonPhase=0;

        if(!isDead)
        {
            state=target!=null?EnemyAIState.Chase:EnemyAIState.Idle;
        }
    }

    private bool TryRequestPhaseSummon()
    {
        // Summons start only between attacks, never while hit or dead, only with a living target
        // and only after the delay.
        if(target==null || !IsTargetAlive(target) || Time.time<nextPhaseSummonAllowedTime || state==EnemyAIState.Attack
            || state==EnemyAIState.Hit || state==EnemyAIState.Dead || activeAttack!=null || attackRoutine!=null)
        {
            return false;
        }

        // The flag is set before returning true, so the same phase never requests a second summon.
        if(CurrentPhase==1 && !phaseOneSummonUsed)
        {
            phaseOneSummonUsed=true;
            pendingSummonPhase=1;
            return true;
        }

        if(CurrentPhase==2 && !phaseTwoSummonUsed)
        {
            phaseTwoSummonUsed=true;
            pendingSummonPhase=2;
            return true;
        }

        if(CurrentPhase==3 && !phaseThreeSummonUsed)
        {
            phaseThreeSummonUsed=true;
            pendingSummonPhase=3;
            return true;
        }

        return false;
    }

    private void HandleHealthChanged(int current,int max)
    {
        // The max check prevents division by zero below.
        if(max<=0 || isDead)
        {
            return;
        }

        float ratio=(float)current/max;
        // Thresholds are inclusive: 70/100 gives phase 2, 36/100 still phase 2, and 35/100 phase
        // 3.
        int nextPhase=ratio<=0.35f?3:ratio<=0.7f?2:1;

        if(nextPhase==CurrentPhase)
        {
            return;
        }

        CurrentPhase=nextPhase;
        // Each phase change restarts the summon delay, so the new phase's summon waits
        // phaseSummonDelay (1.1 s by default).
        nextPhaseSummonAllowedTime=Time.time+Mathf.Max(0f,phaseSummonDelay);
        onPhaseChanged?.Invoke(CurrentPhase);
    }

    protected override void HandlePlayerDeath()
    {
        base.HandlePlayerDeath();
        // Clearing the summon flags lifts TickAI's early return on isSummoning and drops any
        // pending phase.
        isSummoning=false;
        pendingSummonPhase=0;
    }

    [System.Diagnostics.Conditional("DEVELOPMENT_BUILD")]
    private void LogPhaseChanged()
    {
        Debug.Log($"{nameof(PlayerShadowBossAI)} phase changed to {CurrentPhase}.",this);
    }
}
