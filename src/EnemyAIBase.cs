/*
 * Runs a NavMesh enemy through a per-frame state machine: it picks a hostile target, chases it or
 * moves to regain line of sight, attacks in distance bands, patrols around a home point inside a
 * leash, and walks back home after losing the target. Update does nothing but stop movement
 * animation when dead, pauses during dialogue, runs TickAI to choose the state and agent
 * destination, lets a physics probe redirect that destination around solid props, and then writes
 * movement flags to the animator. Attacks and hit stagger run as coroutines that hold the Attack
 * or Hit state, and while they run TickAI only refreshes the target. Damage is applied either on a
 * timer inside the attack coroutine or by animation events from a relay, and a per-attack flag
 * stops one attack from landing twice. Health events bring in stagger, retargeting and death;
 * death stops the coroutines, disables the agent and can destroy the object.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;

[RequireComponent(typeof(NavMeshAgent))]
[RequireComponent(typeof(HealthComponent))]
[RequireComponent(typeof(EnemyVisibility))]
public abstract class EnemyAIBase : MonoBehaviour
{
    /// <summary>
    /// Distance at which a destination counts as reached. It is also the floor for the arrival and
    /// path-following checks in patrol, return-home and reposition, so raising it makes the enemy
    /// stop short everywhere at once.
    /// </summary>
    protected const float DestinationTolerance = 0.35f;
    /// <summary>
    /// Number of random candidate points TryFindCombatRepositionPoint samples on each call before
    /// it gives up.
    /// </summary>
    private const int CombatRepositionAttempts = 18;
    /// <summary>
    /// Added to the preferred combat distance to set the outer radius of the ring that reposition
    /// candidates are sampled from.
    /// </summary>
    private const float CombatRepositionExtraRadius = 4f;
    /// <summary>
    /// Candidates closer than this to the enemy are rejected, so a reposition always asks the agent
    /// to actually move.
    /// </summary>
    private const float CombatRepositionMinimumMoveDistance = 1f;

    [Header("References")]
    [SerializeField] protected Animator animator;
    [SerializeField] protected NavMeshAgent agent;
    [SerializeField] protected Rigidbody rb;
    [SerializeField] protected HealthComponent health;
    [SerializeField] protected EnemyVisibility visibility;
    [SerializeField] protected CharacterAnimationEventRelay animationEventRelay;
    [SerializeField] protected AudioSource audioSource;
    /// <summary>
    /// Current hostile. RefreshTarget and HandleDamaged set it; ClearTarget, HandleTargetLostOrDead
    /// and HandleDeath clear it. Most combat helpers return early when it is null.
    /// </summary>
    [SerializeField] protected Transform target;
    /// <summary>
    /// When assigned, HomePosition follows this transform live; otherwise the position captured in
    /// Awake is used.
    /// </summary>
    [SerializeField] protected Transform homePoint;
    [SerializeField] protected Transform projectileSpawnPoint;
    [SerializeField] protected string playerTag = "Player";
    /// <summary>
    /// When false, FindBestHostileTarget only ever considers the player and skips the scene scan
    /// for allied NPCs.
    /// </summary>
    [SerializeField] protected bool canTargetPlayerAllies = true;

    [Header("Navigation")]
    [SerializeField] protected float speed = 3.5f;
    [SerializeField] protected float angularSpeed = 720f;
    [SerializeField] protected float acceleration = 12f;
    [SerializeField] protected float stoppingDistance = 1f;
    /// <summary>
    /// When true, losing line of sight sends the enemy to a reposition point; when false it simply
    /// chases the target's position.
    /// </summary>
    [SerializeField] protected bool canReposition;
    [SerializeField] protected bool canPatrol = true;
    [SerializeField] protected float patrolRadius = 10f;
    [SerializeField] protected float detectRadius = 8f;
    /// <summary>
    /// Measured from HomePosition. It is checked against the enemy's own position in combat and
    /// against each sampled patrol, reposition or avoidance point.
    /// </summary>
    [SerializeField] protected float leashRadius = 14f;
    /// <summary>
    /// Seconds after the last sighting (lostTargetTime) during which an unseen target is still kept
    /// by CanKeepRememberedTarget.
    /// </summary>
    [SerializeField] protected float targetMemoryTime = 3f;
    [SerializeField] protected float patrolWaitTime = 2f;
    [SerializeField] protected bool randomizePatrolWaitTime = true;
    [SerializeField] protected float minPatrolWaitTime = 1f;
    [SerializeField] protected float maxPatrolWaitTime = 3f;
    /// <summary>
    /// Delay after lostTargetTime before TickNoTarget sends the enemy home.
    /// </summary>
    [SerializeField] protected float targetLostReturnDelay = 1f;
    [SerializeField] protected float minimumPatrolPointDistance = 1.5f;
    /// <summary>
    /// Speed below which the agent counts as not moving. It is compared squared against
    /// agent.velocity, so 0.03 means a squared speed of 0.0009.
    /// </summary>
    [SerializeField] protected float stuckVelocityThreshold = 0.03f;
    /// <summary>
    /// Grace period after a destination is set before a slow agent can be declared stuck and given
    /// a new point.
    /// </summary>
    [SerializeField] protected float stuckRepickDelay = 1.25f;

    [Header("Physical Navigation Obstacles")]
    [SerializeField] protected bool avoidPhysicalNavigationObstacles = true;
    /// <summary>
    /// When true, a collider only blocks if its name chain contains one of
    /// navigationObstacleKeywords; when false, any collider that passes the other filters blocks.
    /// </summary>
    [SerializeField] protected bool requireNavigationObstacleKeyword;
    /// <summary>
    /// Everything by default. A mask of zero turns off the whole physical obstacle guard through
    /// ShouldUsePhysicalNavigationObstacleGuard.
    /// </summary>
    [SerializeField] protected LayerMask navigationObstacleMask = ~0;
    [SerializeField, Min(0.05f)] protected float obstacleProbeRadius = 0.32f;
    [SerializeField, Min(0.05f)] protected float obstacleProbeHeight = 0.65f;
    [SerializeField, Min(0.05f)] protected float obstacleProbeDistance = 0.9f;
    [SerializeField, Min(0.1f)] protected float obstacleAvoidanceStepDistance = 1.25f;
    /// <summary>
    /// Capsule-cast hits whose normal has a y component at or above this are treated as walkable
    /// ground. With 0.65, surfaces flatter than about 49 degrees are ignored.
    /// </summary>
    [SerializeField, Range(0.1f, 0.98f)] protected float groundNormalIgnoreThreshold = 0.65f;
    /// <summary>
    /// Matched as lowercase substrings against the collider's name joined with all its ancestors'
    /// names. Only consulted when requireNavigationObstacleKeyword is set.
    /// </summary>
    [SerializeField] protected string[] navigationObstacleKeywords = { "tree", "trunk", "stump", "rock", "stone", "boulder", "cliff" };
    /// <summary>
    /// Checked before the blocking list, so a name chain such as "tree_leaves" is ignored even
    /// though it also contains "tree".
    /// </summary>
    [SerializeField] protected string[] ignoredNavigationObstacleKeywords = { "grass", "detail", "flower", "fern", "mushroom", "leaf", "leaves" };

    /// <summary>
    /// Lower bound, in seconds from attack start, for how long the enemy stays in the Attack state,
    /// whatever the attack's own duration.
    /// </summary>
    [SerializeField] protected float minimumAttackStateDuration = 1.1f;
    [SerializeField] protected bool forceAttackAnimationRestart = true;
    [SerializeField] protected float attackAnimationRestartCrossfade = 0.03f;
    /// <summary>
    /// Upper bound on the extra time spent waiting for the animator to leave the attack state after
    /// the timed part ends; zero skips that wait.
    /// </summary>
    [SerializeField] protected float attackAnimationMaxExtraHoldTime = 0.75f;
    /// <summary>
    /// Added to every attack range, both in the band checks and in the range recheck at the moment
    /// damage is applied.
    /// </summary>
    [SerializeField] protected float attackRangeBuffer = 0.25f;
    /// <summary>
    /// Added to the largest enabled melee range to form the radius within which a target is
    /// acquired without a detection check.
    /// </summary>
    [SerializeField] protected float closeCombatAcquireBuffer = 0.75f;
    [Header("Attacks")]
    [SerializeField] protected bool useDualAttackTriggers;
    /// <summary>
    /// When true, AttackRoutine never applies damage itself; only the relay's hitbox and projectile
    /// events, routed to DealMeleeDamage and FireProjectile, do.
    /// </summary>
    [SerializeField] protected bool damageDrivenByAnimationEvent;
    /// <summary>
    /// When true, projectiles are aimed at the target's body center from the final spawn point
    /// rather than along the spawn point's forward axis.
    /// </summary>
    [SerializeField] protected bool aimProjectilesAtTarget = true;
    /// <summary>
    /// Maximum horizontal angle to the target at which CanStartAttackFacingTarget lets a projectile
    /// attack begin; melee attacks skip this check.
    /// </summary>
    [SerializeField] protected float rangedAttackMaxStartAngle = 35f;
    [SerializeField] protected float rangedAttackMaxFireAngle = 55f;
    [SerializeField] protected bool useProjectileSpawnForward = true;
    /// <summary>
    /// Default band layout: close reaches 1.2, medium 2 and far 8. The far attack spawns
    /// projectiles, and IsProjectileAttack also treats any Far-kind attack as a projectile attack.
    /// </summary>
    [SerializeField] protected EnemyAttackSettings closeAttack = new EnemyAttackSettings { label = "Close", kind = EnemyAttackKind.Close, range = 1.2f, damage = 10 };
    [SerializeField] protected EnemyAttackSettings mediumAttack = new EnemyAttackSettings { label = "Medium", kind = EnemyAttackKind.Medium, range = 2f, damage = 12 };
    [SerializeField] protected EnemyAttackSettings farAttack = new EnemyAttackSettings { label = "Far", kind = EnemyAttackKind.Far, range = 8f, damage = 10, useProjectile = true };

    [Header("Animator Parameters")]
    [SerializeField] protected string speedParameter = "Speed";
    [SerializeField] protected string isMovingParameter = "IsMoving";
    [SerializeField] protected string attackParameter = "Attack";
    [SerializeField] protected string attackCloseParameter = "AttackClose";
    [SerializeField] protected string attackMediumParameter = "AttackMedium";
    [SerializeField] protected string attackFarParameter = "AttackMedium";
    [SerializeField] protected string hitParameter = "Hit";
    [SerializeField] protected string deathParameter = "Death";
    /// <summary>
    /// Filled once in Awake from the controller's parameters. The Set and Reset helpers skip any
    /// name not in this set, so a misspelled parameter name silently does nothing.
    /// </summary>
    protected readonly HashSet<int> animatorParameterHashes = new HashSet<int>();

    [Header("Audio")]
    [SerializeField] protected AudioClip[] footstepSounds;
    [SerializeField] protected AudioClip[] attackSounds;
    [SerializeField] protected AudioClip[] shootSounds;
    [SerializeField] protected AudioClip[] hitSounds;
    [SerializeField] protected AudioClip[] deathSounds;

    [Header("Debug")]
    [SerializeField] protected bool drawGizmos = true;

    [Header("Death")]
    [SerializeField] protected bool disableCollidersOnDeath = true;
    [SerializeField] protected bool destroyAfterDeath = true;
    [SerializeField] protected float destroyDelay = 3.5f;

    /// <summary>
    /// Written by TickAI's movement paths, by the attack and hit coroutines, and by the health
    /// handlers. TickAI stays out of the way while it is Attack or Hit.
    /// </summary>
    protected EnemyAIState state;
    protected Vector3 homePosition;
    /// <summary>
    /// Last chosen patrol point; only meaningful while hasPatrolDestination is true.
    /// </summary>
    protected Vector3 patrolDestination;
    /// <summary>
    /// Time at which the current patrol wait ends; only read while isWaitingAtPatrolPoint is true.
    /// </summary>
    protected float patrolWaitEndTime;
    /// <summary>
    /// Refreshed on each frame the target is seen or in close range, and stamped by ClearTarget.
    /// Both the memory window and the return-home delay count from it.
    /// </summary>
    protected float lostTargetTime;
    /// <summary>
    /// Start time of the current patrol leg, used to hold off stuck detection for stuckRepickDelay.
    /// </summary>
    protected float patrolDestinationSetTime;
    protected bool hasPatrolDestination;
    protected bool isWaitingAtPatrolPoint;
    /// <summary>
    /// Non-null from StartAttack until the attack coroutine finishes or is cancelled.
    /// Animation-event damage uses it to pick which settings to apply.
    /// </summary>
    protected EnemyAttackSettings activeAttack;
    /// <summary>
    /// Doubles as the "attack in progress" flag: StartAttack refuses to start a second attack while
    /// it is set.
    /// </summary>
    protected Coroutine attackRoutine;
    protected Coroutine hitRoutine;
    protected Coroutine destroyRoutine;
    /// <summary>
    /// Set once the active attack has dealt damage, so later events for the same swing are ignored.
    /// </summary>
    protected bool attackDamageApplied;
    protected bool isDead;
    /// <summary>
    /// Time the current reposition destination was accepted; IsCombatRepositionStuck waits
    /// stuckRepickDelay after it.
    /// </summary>
    private float combatRepositionSetTime;
    /// <summary>
    /// Preallocated result buffers for the non-allocating physics queries. Any hits beyond 24 in
    /// one query are not examined.
    /// </summary>
    private readonly RaycastHit[] navigationObstacleHits = new RaycastHit[24];
    private readonly Collider[] navigationObstacleOverlaps = new Collider[24];
    /// <summary>
    /// Detour headings tried around a blocked direction, alternating sides and widening, from a
    /// slight 35 degree turn to nearly backwards at 150 degrees.
    /// </summary>
    private static readonly float[] NavigationAvoidanceAngles = { 35f, -35f, 70f, -70f, 110f, -110f, 150f, -150f };

    /// <summary>
    /// Raised when an attack starts; the argument is true for projectile attacks.
    /// </summary>
    public event Action<bool> AttackStarted;

    public EnemyAIState CurrentState => state;
    public Transform Target => target;
    public string ActiveAttackLabel => activeAttack == null ? string.Empty : activeAttack.label;
    /// <summary>
    /// True while in the Attack state with either an attack recorded or its coroutine still
    /// running.
    /// </summary>
    public bool IsPerformingAttack => state == EnemyAIState.Attack && (activeAttack != null || attackRoutine != null);
    public float ActiveAttackRange => activeAttack == null ? 0f : activeAttack.range;
    public bool ActiveAttackUsesProjectile => activeAttack != null && (activeAttack.useProjectile || activeAttack.kind == EnemyAttackKind.Far);
    /// <summary>
    /// Read live on every use, so moving homePoint moves the leash center and the patrol area with
    /// it.
    /// </summary>
    public Vector3 HomePosition => homePoint != null ? homePoint.position : homePosition;

    /// <summary>
    /// Called by the editor when the component is added or reset, so inspector references are
    /// filled in straight away.
    /// </summary>
    protected virtual void Reset()
    {
        ResolveReferences();
    }

    /// <summary>
    /// Clamps inspector values into usable ranges whenever they are edited.
    /// </summary>
    protected virtual void OnValidate()
    {
        patrolWaitTime = Mathf.Max(0f, patrolWaitTime);
        minPatrolWaitTime = Mathf.Max(0f, minPatrolWaitTime);
        // Keeps the random wait range ordered; for example, min 3 and max 1 becomes min 3 and max
        // 3.
        maxPatrolWaitTime = Mathf.Max(minPatrolWaitTime, maxPatrolWaitTime);
        targetMemoryTime = Mathf.Max(0f, targetMemoryTime);
        minimumAttackStateDuration = Mathf.Max(0f, minimumAttackStateDuration);
        attackAnimationRestartCrossfade = Mathf.Max(0f, attackAnimationRestartCrossfade);
        attackAnimationMaxExtraHoldTime = Mathf.Max(0f, attackAnimationMaxExtraHoldTime);
        attackRangeBuffer = Mathf.Max(0f, attackRangeBuffer);
        closeCombatAcquireBuffer = Mathf.Max(0f, closeCombatAcquireBuffer);
        rangedAttackMaxStartAngle = Mathf.Clamp(rangedAttackMaxStartAngle, 0f, 180f);
        rangedAttackMaxFireAngle = Mathf.Clamp(rangedAttackMaxFireAngle, 0f, 180f);
        obstacleProbeRadius = Mathf.Max(0.05f, obstacleProbeRadius);
        // The probe capsule must be at least as tall as its diameter; with a radius of 0.32 the
        // height cannot drop below 0.64.
        obstacleProbeHeight = Mathf.Max(obstacleProbeRadius * 2f, obstacleProbeHeight);
        obstacleProbeDistance = Mathf.Max(0.05f, obstacleProbeDistance);
        obstacleAvoidanceStepDistance = Mathf.Max(0.1f, obstacleAvoidanceStepDistance);
        destroyDelay = Mathf.Max(0f, destroyDelay);
    }

    /// <summary>
    /// References are resolved first because the relay lookup, the parameter cache and the agent
    /// and animator setup all depend on them. The home position is captured before anything moves
    /// the object.
    /// </summary>
    protected virtual void Awake()
    {
        ResolveReferences();
        EnsureAnimationEventRelay();
        CacheAnimatorParameters();
        homePosition = homePoint != null ? homePoint.position : transform.position;
        ConfigureAgent();
        ConfigurePhysicsForNavMeshAgent();
        ConfigureAnimator();
    }

    /// <summary>
    /// Re-subscribes on every enable. isDead is copied from the health component so an enemy that
    /// died while disabled stays dead.
    /// </summary>
    protected virtual void OnEnable()
    {
        SubscribeAnimationEventRelay();

        if (health != null)
        {
            health.OnDamaged += HandleDamaged;
            health.OnDeath += HandleDeath;
            isDead = health.IsDead;
        }
    }

    protected virtual void OnDisable()
    {
        UnsubscribeAnimationEventRelay();
        // Clears any patrol wait so an enemy enabled again picks a fresh patrol point.
        CancelPatrolWait();

        // Deactivation ends the attack and hit coroutines, so their handles and states end here
        // too; otherwise TickAI would wait on them forever after the enemy is enabled again.
        if (attackRoutine != null)
        {
            StopCoroutine(attackRoutine);
            attackRoutine = null;
        }

        if (hitRoutine != null)
        {
            StopCoroutine(hitRoutine);
            hitRoutine = null;
        }

        activeAttack = null;
        attackDamageApplied = false;

        // Attack and Hit only make sense while their coroutines run, and those were just stopped,
        // so the state drops back to Idle.
        if (state == EnemyAIState.Attack || state == EnemyAIState.Hit)
        {
            state = EnemyAIState.Idle;
        }

        if (health != null)
        {
            health.OnDamaged -= HandleDamaged;
            health.OnDeath -= HandleDeath;
        }
    }

    /// <summary>
    /// Per-frame order: death check, dialogue pause, target validity, decision, obstacle guard,
    /// animation. The guard runs after TickAI so it can redirect a destination set this same frame,
    /// and animation runs last so it reflects the final agent state.
    /// </summary>
    protected virtual void Update()
    {
        if (isDead)
        {
            SetMoving(false);
            return;
        }

        // Runs every frame that any dialogue is active. It clears the target, so after dialogue
        // the enemy has to detect its target again.
        if (DialogueRunner.IsAnyDialogueRunning)
        {
            PauseForDialogue();
            return;
        }

        // A dead target and a target hidden by stealth are handled the same way: the attack is
        // cancelled and the target dropped before TickAI runs.
        if (target != null && !IsTargetAlive(target))
        {
            HandleTargetLostOrDead();
        }
        else if (target != null && IsTargetHiddenByStealth(target))
        {
            HandleTargetLostOrDead();
        }

        TickAI();
        ApplyPhysicalNavigationObstacleGuard();
        UpdateAnimatorMovement();
    }

    /// <summary>
    /// Decides the state for this frame. RefreshTarget runs first, even during attacks, so the
    /// target can change or drop mid-swing.
    /// </summary>
    protected virtual void TickAI()
    {
        RefreshTarget();

        // Attack and hit coroutines own the agent and the state until they finish, so no movement
        // decisions are made meanwhile.
        if (state == EnemyAIState.Hit || state == EnemyAIState.Attack)
        {
            return;
        }

        // The leash is checked against the enemy's own position. Once it has strayed beyond
        // leashRadius from home it drops the target and heads back, even mid-chase.
        if (target != null && !IsWithinLeash(transform.position))
        {
            CancelPatrolWait();
            ClearTarget();
            ReturnHome();
            return;
        }

        if (target == null)
        {
            TickNoTarget();
            return;
        }

        // Without line of sight the enemy never attacks; it either moves to a spot that can see
        // the target or closes in.
        if (!HasLineOfSightToTarget())
        {
            if (canReposition)
            {
                // A new point is picked only when there is no path in progress or the current one
                // has stalled, so the destination is not re-rolled every frame.
                if (!IsFollowingAgentPath() || IsCombatRepositionStuck())
                {
                    Reposition();
                }
                return;
            }

            ChaseTarget();
            return;
        }

        // Measured to the surface of the target's body collider, not its pivot, so larger targets
        // come into range sooner.
        float distance = DistanceToTarget();

        // Priority: a ready attack in its band, then standing still to aim if a projectile attack
        // covers this distance, then closing in.
        if (TryGetReadyAttack(distance, out EnemyAttackSettings selectedAttack))
        {
            StartAttack(selectedAttack);
        }
        else if (ShouldHoldPositionToAim(distance))
        {
            AimAtTargetInPlace();
        }
        else
        {
            ChaseTarget();
        }
    }

    /// <summary>
    /// An enemy that patrols only returns home when it has drifted outside the leash; one that does
    /// not patrol returns whenever it is not at home. Both wait targetLostReturnDelay after losing
    /// the target.
    /// </summary>
    protected virtual void TickNoTarget()
    {
        if (canPatrol)
        {
            if (!IsWithinLeash(transform.position) && Time.time >= lostTargetTime + targetLostReturnDelay)
            {
                ReturnHome();
                return;
            }

            Patrol();
        }
        else if (Vector3.Distance(transform.position, HomePosition) > DestinationTolerance && Time.time >= lostTargetTime + targetLostReturnDelay)
        {
            ReturnHome();
            return;
        }
        else
        {
            Idle();
        }
    }

    /// <summary>
    /// Stops an attack in progress and forgets the target. A running hit stagger is left to finish,
    /// and the Hit and Dead states are kept.
    /// </summary>
    protected virtual void PauseForDialogue()
    {
        CancelPatrolWait();

        if (attackRoutine != null)
        {
            StopCoroutine(attackRoutine);
            attackRoutine = null;
        }

        activeAttack = null;
        attackDamageApplied = false;
        ClearTarget();
        StopAgent();
        SetMoving(false);
        // Clears any trigger queued by an attack that was just cut off, so it does not fire once
        // dialogue ends.
        ResetTriggerIfExists(attackParameter);
        ResetTriggerIfExists(attackCloseParameter);
        ResetTriggerIfExists(attackMediumParameter);
        ResetTriggerIfExists(attackFarParameter);

        if (state != EnemyAIState.Dead && state != EnemyAIState.Hit)
        {
            state = EnemyAIState.Idle;
        }
    }

    /// <summary>
    /// Priority order: current target in close-combat range, current target visible, current target
    /// still remembered, then a search for a new one. Only the first two refresh lostTargetTime, so
    /// memory runs out targetMemoryTime after the last actual sighting.
    /// </summary>
    protected virtual void RefreshTarget()
    {
        if (target != null && IsTargetInCloseCombatAcquireRange(target))
        {
            CancelPatrolWait();
            lostTargetTime = Time.time;
            return;
        }

        if (target != null && CanSeeTarget(target))
        {
            CancelPatrolWait();
            lostTargetTime = Time.time;
            return;
        }

        // A remembered target is kept without searching, so a nearer hostile does not replace it
        // until memory expires.
        if (target != null && CanKeepRememberedTarget(target))
        {
            return;
        }

        Transform candidate = FindBestHostileTarget();

        if (candidate != null && IsTargetInCloseCombatAcquireRange(candidate))
        {
            CancelPatrolWait();
            target = candidate;
            lostTargetTime = Time.time;
            return;
        }

        if (candidate != null && CanSeeTarget(candidate))
        {
            CancelPatrolWait();
            target = candidate;
            lostTargetTime = Time.time;
        }
        else if (target != null)
        {
            ClearTarget();
        }
    }

    /// <summary>
    /// With no visibility component, any living target counts as seen, regardless of distance.
    /// </summary>
    protected virtual bool CanSeeTarget(Transform candidate)
    {
        return IsTargetAlive(candidate) &&
               (visibility == null || visibility.CanSee(transform, candidate, detectRadius));
    }

    /// <summary>
    /// Memory also ends early if the target slips into stealth or the enemy leaves its leash.
    /// </summary>
    protected virtual bool CanKeepRememberedTarget(Transform candidate)
    {
        return IsTargetAlive(candidate) &&
               !IsTargetHiddenByStealth(candidate) &&
               Time.time <= lostTargetTime + targetMemoryTime &&
               IsWithinLeash(transform.position);
    }

    /// <summary>
    /// Returns the nearest target by straight-line distance among the player and player-allied NPCs
    /// that are alive, not hidden by stealth, and either visible or in close-combat range.
    /// </summary>
    protected virtual Transform FindBestHostileTarget()
    {
        Transform best = null;
        float bestSqrDistance = float.PositiveInfinity;

        // The player is tried first. Because ties are rejected, an ally at exactly the same
        // distance does not displace the player.
        TrySelectHostileTarget(FindPlayerTransform(), false, ref best, ref bestSqrDistance);

        if (!canTargetPlayerAllies)
        {
            return best;
        }

        // Scans the scene for allies on every call, and this runs each frame that the enemy has no
        // target.
        AlliedNpcAI[] allies = FindObjectsByType<AlliedNpcAI>(FindObjectsSortMode.None);
        foreach (AlliedNpcAI ally in allies)
        {
            if (ally == null)
            {
                continue;
            }

            TrySelectHostileTarget(ally.transform, true, ref best, ref bestSqrDistance);
        }

        return best;
    }

    private void TrySelectHostileTarget(Transform candidate, bool requirePlayerAlly, ref Transform best, ref float bestSqrDistance)
    {
        // Excludes the enemy itself and anything in its own hierarchy.
        if (candidate == null || candidate == transform || candidate.IsChildOf(transform))
        {
            return;
        }

        if (requirePlayerAlly && !IsPlayerAllyTarget(candidate))
        {
            return;
        }

        if (!IsTargetAlive(candidate) || IsTargetHiddenByStealth(candidate))
        {
            return;
        }

        bool inCloseCombatAcquireRange = IsTargetInCloseCombatAcquireRange(candidate);
        bool canSee = CanSeeTarget(candidate);
        if (!canSee && !inCloseCombatAcquireRange)
        {
            return;
        }

        // Squared distances give the same ordering as real distances without a square root.
        float sqrDistance = (candidate.position - transform.position).sqrMagnitude;
        if (sqrDistance >= bestSqrDistance)
        {
            return;
        }

        best = candidate;
        bestSqrDistance = sqrDistance;
    }

    /// <summary>
    /// A candidate counts as a player ally only if an AlliedNpcAI sits on it or a parent, and that
    /// AlliedNpcAI's object carries a living HealthComponent in the Player faction.
    /// </summary>
    private bool IsPlayerAllyTarget(Transform candidate)
    {
        AlliedNpcAI ally = candidate.GetComponentInParent<AlliedNpcAI>();
        if (ally == null || ally.transform == transform)
        {
            return false;
        }

        HealthComponent allyHealth = ally.GetComponent<HealthComponent>();
        return allyHealth != null && allyHealth.Faction == CombatFaction.Player && !allyHealth.IsDead;
    }

    /// <summary>
    /// Lookup order: tagged object, then the first PlayerHealth, then the first PlayerMovement.
    /// Null is returned only if all three fail.
    /// </summary>
    protected Transform FindPlayerTransform()
    {
        if (!string.IsNullOrWhiteSpace(playerTag))
        {
            try
            {
                GameObject taggedPlayer = GameObject.FindGameObjectWithTag(playerTag);
                if (taggedPlayer != null)
                {
                    return taggedPlayer.transform;
                }
            }
            catch (UnityException)
            {
            }
        }

        PlayerHealth playerHealth = FindFirstObjectByType<PlayerHealth>();
        if (playerHealth != null)
        {
            return playerHealth.transform;
        }

        PlayerMovement playerMovement = FindFirstObjectByType<PlayerMovement>();
        return playerMovement != null ? playerMovement.transform : null;
    }

    /// <summary>
    /// Chooses the first ready attack whose distance band holds the target. With the default ranges
    /// and a 0.25 buffer the bands are close 0 to 1.45, medium 1.45 to 2.25 and far 2.25 to 8.25.
    /// At 1.0 with close on cooldown nothing is chosen, because medium starts at 1.45.
    /// </summary>
    protected virtual bool TryGetReadyAttack(float distance, out EnemyAttackSettings selectedAttack)
    {
        selectedAttack = null;

        if (!HasLineOfSightToTarget())
        {
            return false;
        }

        if (IsAttackReadyInBand(closeAttack, distance, 0f))
        {
            selectedAttack = closeAttack;
            return true;
        }

        // If close is disabled, the medium band starts at zero and covers point-blank range.
        float closeMax = closeAttack != null && closeAttack.enabled
            ? closeAttack.range + attackRangeBuffer
            : 0f;

        if (IsAttackReadyInBand(mediumAttack, distance, closeMax))
        {
            selectedAttack = mediumAttack;
            return true;
        }

        // The far band starts where the nearest enabled shorter attack ends, or at zero when
        // neither is enabled.
        float mediumMax = 0f;
        if (mediumAttack != null && mediumAttack.enabled)
        {
            mediumMax = mediumAttack.range + attackRangeBuffer;
        }
        else if (closeAttack != null && closeAttack.enabled)
        {
            mediumMax = closeAttack.range + attackRangeBuffer;
        }

        if (IsAttackReadyInBand(farAttack, distance, mediumMax))
        {
            selectedAttack = farAttack;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Both band edges are inclusive, and the cooldown gate is NextReadyTime on the settings
    /// object.
    /// </summary>
    protected bool IsAttackReadyInBand(EnemyAttackSettings attack, float distance, float minRange)
    {
        return attack != null &&
               attack.enabled &&
               Time.time >= attack.NextReadyTime &&
               distance >= minRange &&
               distance <= attack.range + attackRangeBuffer;
    }

    /// <summary>
    /// Melee attacks may always start; projectile attacks also need the enemy to face the target
    /// within rangedAttackMaxStartAngle.
    /// </summary>
    protected bool CanStartAttackFacingTarget(EnemyAttackSettings attack)
    {
        return !IsProjectileAttack(attack) || IsFacingTargetWithin(rangedAttackMaxStartAngle);
    }

    /// <summary>
    /// True when some projectile attack's range covers the target even though no attack was ready,
    /// for example during a cooldown. The enemy then stands and turns instead of walking closer. No
    /// minimum band edge applies here.
    /// </summary>
    protected bool ShouldHoldPositionToAim(float distance)
    {
        if (target == null || !IsTargetAlive(target) || !HasLineOfSightToTarget())
        {
            return false;
        }

        return IsProjectileAttackInBand(farAttack, distance) ||
               IsProjectileAttackInBand(mediumAttack, distance) ||
               IsProjectileAttackInBand(closeAttack, distance);
    }

    protected bool IsProjectileAttackInBand(EnemyAttackSettings attack, float distance)
    {
        return attack != null &&
               attack.enabled &&
               IsProjectileAttack(attack) &&
               distance <= attack.range + attackRangeBuffer;
    }

    /// <summary>
    /// Far-kind attacks count as projectile attacks even with useProjectile off.
    /// </summary>
    protected bool IsProjectileAttack(EnemyAttackSettings attack)
    {
        return attack != null && (attack.useProjectile || attack.kind == EnemyAttackKind.Far);
    }

    protected void AimAtTargetInPlace()
    {
        StopAgent();
        FaceTarget();
        SetMoving(false);
    }

    /// <summary>
    /// The attackRoutine guard stops attacks from overlapping. MarkUsed runs before the coroutine,
    /// so the cooldown counts from the start of the attack.
    /// </summary>
    protected virtual void StartAttack(EnemyAttackSettings attack)
    {
        if (attack == null || attackRoutine != null)
        {
            return;
        }

        CancelPatrolWait();
        activeAttack = attack;
        attack.MarkUsed();
        AttackStarted?.Invoke(IsProjectileAttack(attack));
        attackRoutine = StartCoroutine(AttackRoutine(attack));
    }

    /// <summary>
    /// Sequence: stop and face, play sound and animation, wait damageDelay while tracking the
    /// target, apply timed damage, hold until the minimum duration, then wait for the animator to
    /// leave the attack state.
    /// </summary>
    protected virtual IEnumerator AttackRoutine(EnemyAttackSettings attack)
    {
        state = EnemyAIState.Attack;
        attackDamageApplied = false;
        StopAgent();
        if (IsProjectileAttack(attack))
        {
            // Projectile attacks snap to the target so the shot lines up; melee turns at the
            // normal angular speed.
            FaceTargetInstantly();
        }
        else
        {
            FaceTarget();
        }
        SetMoving(false);
        PlayRandomOneShot(attackSounds);
        PlayAttackAnimation(attack);

        float damageDelay = Mathf.Max(0f, attack.damageDelay);

        yield return WaitDuringAttack(damageDelay, keepFacingTarget: true);

        // If the target died or vanished during the wind-up, the attack ends without damage and
        // the target is cleared.
        if (target == null || !IsTargetAlive(target))
        {
            HandleTargetLostOrDead();
            activeAttack = null;
            attackDamageApplied = false;
            attackRoutine = null;
            yield break;
        }

        if (!damageDrivenByAnimationEvent)
        {
            TryApplyAttackDamage(attack);
        }

        // The hold is measured from attack start. For example, duration 0.6, minimum 1.1 and
        // damageDelay 0.4 give a further 0.7 seconds, for 1.1 in total before the animation wait.
        float minimumDuration = Mathf.Max(attack.duration, minimumAttackStateDuration);
        float remainingDuration = Mathf.Max(0f, minimumDuration - damageDelay);
        // After the hit, melee attackers stop turning so the follow-through does not track a
        // dodging target; projectile attackers keep facing it.
        yield return WaitDuringAttack(remainingDuration, keepFacingTarget: IsProjectileAttack(attack));

        yield return WaitForAttackAnimationToRelease(GetAttackStateName(attack));

        activeAttack = null;
        attackDamageApplied = false;
        attackRoutine = null;

        if (!isDead)
        {
            // Chase is set as a placeholder; TickAI decides the real next step on the following
            // frame.
            state = target != null ? EnemyAIState.Chase : EnemyAIState.Idle;
        }
    }

    /// <summary>
    /// Rechecks life, line of sight and range at the moment of impact, so a target that stepped
    /// beyond range plus buffer during the wind-up takes nothing.
    /// </summary>
    protected virtual bool ExecuteAttack(EnemyAttackSettings attack)
    {
        if (attack == null || target == null || !IsTargetAlive(target))
        {
            return false;
        }

        if (!HasLineOfSightToTarget())
        {
            return false;
        }

        if (DistanceToTarget() > attack.range + attackRangeBuffer)
        {
            return false;
        }

        FaceTarget();

        if (attack.useProjectile || attack.kind == EnemyAttackKind.Far)
        {
            FaceTargetInstantly();
            return SpawnProjectileVolley(attack);
        }

        return DealDirectDamage(attack);
    }

    /// <summary>
    /// Only the currently active attack is guarded against double hits. Events arriving with no
    /// active attack fall back to default settings and are never marked, so each one applies. The
    /// flag is set only on success, so a failed first event still lets a later one land.
    /// </summary>
    protected bool TryApplyAttackDamage(EnemyAttackSettings attack)
    {
        if (attack == null || isDead || DialogueRunner.IsAnyDialogueRunning)
        {
            return false;
        }

        if (activeAttack == attack && attackDamageApplied)
        {
            return false;
        }

        bool canApplyDamage = ExecuteAttack(attack);

        if (activeAttack == attack && canApplyDamage)
        {
            attackDamageApplied = true;
        }

        return canApplyDamage;
    }

    /// <summary>
    /// Damages whatever is currently the target, without any hitbox test. A HealthComponent
    /// receives full DamageInfo with source, faction and direction; otherwise an IDamageable
    /// receives only the amount.
    /// </summary>
    protected virtual bool DealDirectDamage(EnemyAttackSettings attack)
    {
        if (target == null || attack == null || !IsTargetAlive(target))
        {
            return false;
        }

        HealthComponent targetHealth = target.GetComponentInParent<HealthComponent>();
        if (targetHealth != null)
        {
            Vector3 hitPoint = target.position;
            Vector3 hitDirection = target.position - transform.position;
            targetHealth.TakeDamage(new DamageInfo(attack.damage, gameObject, CombatFaction.Enemy, hitPoint, hitDirection));
            return true;
        }

        IDamageable damageable = target.GetComponentInParent<IDamageable>();
        if (damageable == null)
        {
            return false;
        }

        damageable.TakeDamage(attack.damage);
        return true;
    }

    /// <summary>
    /// Fires attack.projectileCount projectiles fanned across projectileSpreadAngle. It returns
    /// false, and no shoot sound plays, when no prefab is set or the target is gone.
    /// </summary>
    protected virtual bool SpawnProjectileVolley(EnemyAttackSettings attack)
    {
        if (attack.projectilePrefab == null || target == null || !IsTargetAlive(target))
        {
            return false;
        }

        PlayRandomOneShot(shootSounds);

        Transform spawner = projectileSpawnPoint != null ? projectileSpawnPoint : transform;
        // Without a spawn point, shots start 1.1 above the pivot and 0.4 ahead of it.
        Vector3 origin = projectileSpawnPoint != null
            ? projectileSpawnPoint.position
            : transform.position + Vector3.up * 1.1f + transform.forward * 0.4f;

        Vector3 targetPoint = GetTargetAimPoint(target);
        // The spawn point's own forward axis is used only when aiming at the target is off, a
        // spawn point exists and useProjectileSpawnForward is set.
        Vector3 baseDirection = !aimProjectilesAtTarget && projectileSpawnPoint != null && useProjectileSpawnForward
            ? projectileSpawnPoint.forward
            : targetPoint - origin;

        if (projectileSpawnPoint == null || !useProjectileSpawnForward)
        {
            // Limits how steeply the shot may point downward. This runs before normalizing, so (0,
            // -2, 5) becomes (0, -0.1, 5).
            baseDirection.y = Mathf.Max(baseDirection.y, -0.1f);
        }
        baseDirection = baseDirection.sqrMagnitude > 0.0001f ? baseDirection.normalized : spawner.forward;
        // Pushes the origin forward along the shot by the attack's spawn offset.
        origin = GetSafeProjectileOrigin(origin, baseDirection, attack);

        if (aimProjectilesAtTarget)
        {
            // Re-aims from the pushed origin so the offset does not skew the shot. This also
            // replaces the downward limit applied above.
            Vector3 aimDirection = targetPoint - origin;
            baseDirection = aimDirection.sqrMagnitude > 0.0001f ? aimDirection.normalized : baseDirection;
        }

        // At least one projectile, even when the count is set to zero or below.
        int count = Mathf.Max(1, attack.projectileCount);
        for (int i = 0; i < count; i++)
        {
            Quaternion spread = GetSpreadRotation(i, count, attack.projectileSpreadAngle);
            Vector3 direction = spread * baseDirection;
            // The Euler offset turns only the spawned object's orientation; the direction handed
            // to Initialize stays the spread direction.
            Quaternion rotation = Quaternion.LookRotation(direction, Vector3.up) * Quaternion.Euler(attack.projectileRotationOffsetEuler);

            EnemyProjectile projectile = Instantiate(attack.projectilePrefab, origin, rotation);
            projectile.Initialize(transform, CombatFaction.Enemy, direction, attack.damage, attack.projectileSpeed);
        }

        return true;
    }

    /// <summary>
    /// Shifts the origin along direction by the attack's forward offset, clamped at zero. It leaves
    /// the origin unchanged for a null attack or a zero-length direction.
    /// </summary>
    protected Vector3 GetSafeProjectileOrigin(Vector3 origin, Vector3 direction, EnemyAttackSettings attack)
    {
        if (attack == null || direction.sqrMagnitude <= 0.0001f)
        {
            return origin;
        }

        float forwardOffset = Mathf.Max(0f, attack.projectileSpawnForwardOffset);
        return origin + direction.normalized * forwardOffset;
    }

    /// <summary>
    /// Re-stops the agent every frame for the whole wait, so nothing else can move the enemy
    /// mid-attack. The wait ends early on death.
    /// </summary>
    protected IEnumerator WaitDuringAttack(float duration, bool keepFacingTarget)
    {
        float endTime = Time.time + Mathf.Max(0f, duration);
        while (!isDead && Time.time < endTime)
        {
            StopAgent();
            SetMoving(false);
            if (keepFacingTarget)
            {
                FaceTarget();
            }
            yield return null;
        }
    }

    /// <summary>
    /// Waits while layer 0 is in, or transitioning into, the named state. It returns as soon as the
    /// animator leaves after being seen there. If the state never appears, it waits the full
    /// attackAnimationMaxExtraHoldTime.
    /// </summary>
    protected IEnumerator WaitForAttackAnimationToRelease(string stateName)
    {
        if (animator == null || string.IsNullOrWhiteSpace(stateName) || attackAnimationMaxExtraHoldTime <= 0f)
        {
            yield break;
        }

        float endTime = Time.time + attackAnimationMaxExtraHoldTime;
        bool sawAttackState = false;

        while (!isDead && Time.time < endTime)
        {
            StopAgent();
            SetMoving(false);

            AnimatorStateInfo currentState = animator.GetCurrentAnimatorStateInfo(0);
            bool currentStateMatches = AnimatorStateMatches(currentState, stateName);
            bool transitioningToAttackState = animator.IsInTransition(0) &&
                                              AnimatorStateMatches(animator.GetNextAnimatorStateInfo(0), stateName);

            if (currentStateMatches || transitioningToAttackState)
            {
                sawAttackState = true;
                yield return null;
                continue;
            }

            if (sawAttackState)
            {
                yield break;
            }

            // The Animator can take a frame to transition after the trigger.
            // Keep waiting briefly instead of ending the routine immediately.
            yield return null;
        }
    }

    /// <summary>
    /// Aims at the center of the body collider's bounds, or 1 unit above the pivot without one.
    /// With no candidate it returns a point just ahead of the enemy.
    /// </summary>
    protected Vector3 GetTargetAimPoint(Transform candidate)
    {
        Collider targetCollider = FindTargetBodyCollider(candidate);
        if (targetCollider != null)
        {
            return targetCollider.bounds.center;
        }

        return candidate != null ? candidate.position + Vector3.up : transform.position + transform.forward;
    }

    /// <summary>
    /// Compares only horizontal directions. For example, a target 30 degrees off forward passes a
    /// 35 degree limit. A target directly overhead or a vertical forward vector counts as facing.
    /// </summary>
    protected bool IsFacingTargetWithin(float maxAngle)
    {
        if (target == null || !IsTargetAlive(target))
        {
            return false;
        }

        Vector3 toTarget = GetTargetAimPoint(target) - transform.position;
        toTarget.y = 0f;

        if (toTarget.sqrMagnitude <= 0.0001f)
        {
            return true;
        }

        Vector3 forward = transform.forward;
        forward.y = 0f;

        if (forward.sqrMagnitude <= 0.0001f)
        {
            return true;
        }

        return Vector3.Angle(forward.normalized, toTarget.normalized) <= maxAngle;
    }

    /// <summary>
    /// Turns fully in one frame toward the aim point on the horizontal plane; FaceTarget turns
    /// gradually toward the pivot instead.
    /// </summary>
    protected void FaceTargetInstantly()
    {
        if (target == null || !IsTargetAlive(target))
        {
            return;
        }

        Vector3 direction = GetTargetAimPoint(target) - transform.position;
        direction.y = 0f;

        if (direction.sqrMagnitude <= 0.0001f)
        {
            return;
        }

        transform.rotation = Quaternion.LookRotation(direction.normalized, Vector3.up);
    }

    /// <summary>
    /// Spreads projectiles evenly from -half to +half of the angle. For example, 3 projectiles over
    /// 30 degrees get -15, 0 and +15; a single projectile or a zero spread gets no rotation.
    /// </summary>
    protected Quaternion GetSpreadRotation(int index, int count, float spreadAngle)
    {
        if (count <= 1 || spreadAngle <= 0f)
        {
            return Quaternion.identity;
        }

        float halfSpread = spreadAngle * 0.5f;
        float step = spreadAngle / (count - 1);
        float angle = -halfSpread + step * index;
        return Quaternion.AngleAxis(angle, Vector3.up);
    }

    /// <summary>
    /// Called every frame while chasing, so the destination keeps following the target; the
    /// obstacle guard may swap in a detour point.
    /// </summary>
    protected virtual void ChaseTarget()
    {
        if (target == null || !IsTargetAlive(target))
        {
            HandleTargetLostOrDead();
            return;
        }

        CancelPatrolWait();
        state = EnemyAIState.Chase;
        ResumeAgent();

        if (agent == null)
        {
            return;
        }

        agent.stoppingDistance = stoppingDistance;
        SetAgentDestination(target.position);
    }

    /// <summary>
    /// Fallback chain: a point with line of sight near the target, then the target's own position,
    /// then a random point around home. The stuck timer restarts only when a destination is
    /// accepted.
    /// </summary>
    protected virtual void Reposition()
    {
        CancelPatrolWait();
        state = EnemyAIState.Reposition;
        ResumeAgent();

        if (target != null && TryFindCombatRepositionPoint(out Vector3 combatPoint))
        {
            agent.stoppingDistance = stoppingDistance;
            if (SetAgentDestination(combatPoint))
            {
                combatRepositionSetTime = Time.time;
            }
            return;
        }

        if (target != null && agent != null)
        {
            agent.stoppingDistance = stoppingDistance;
            if (SetAgentDestination(target.position))
            {
                combatRepositionSetTime = Time.time;
                return;
            }
        }

        if (TryFindRandomNavmeshPoint(HomePosition, patrolRadius, out Vector3 point) && SetAgentDestination(point))
        {
            combatRepositionSetTime = Time.time;
        }
    }

    /// <summary>
    /// Samples a ring around the target on the enemy's own side; offsets of up to ±160 degrees
    /// exclude the 40 degree wedge behind the target. Each candidate must be on the NavMesh, inside
    /// the leash, free of props, at least 1 unit away, reachable by a complete path and able to see
    /// the target. The lowest travel distance plus deviation from the preferred distance wins.
    /// </summary>
    protected bool TryFindCombatRepositionPoint(out Vector3 point)
    {
        point = transform.position;

        if (target == null || agent == null || !agent.enabled || !agent.isOnNavMesh)
        {
            return false;
        }

        Vector3 targetPosition = target.position;
        float preferredDistance = GetPreferredCombatRepositionDistance();
        // With the default far attack (range 8, buffer 0.25, stopping distance 1) the preferred
        // distance is 6, so candidates fall between 3.3 and 10 from the target.
        float minDistance = Mathf.Max(1.25f, preferredDistance * 0.55f);
        float maxDistance = Mathf.Max(minDistance + 0.75f, preferredDistance + CombatRepositionExtraRadius);
        Vector3 fromTargetToSelf = transform.position - targetPosition;
        fromTargetToSelf.y = 0f;
        // Atan2(x, z) gives the yaw that Quaternion.Euler(0, yaw, 0) maps back onto the same
        // direction, so candidates start on the enemy's side. A target at the enemy's exact
        // position gets a random heading.
        float baseAngle = fromTargetToSelf.sqrMagnitude > 0.0001f
            ? Mathf.Atan2(fromTargetToSelf.x, fromTargetToSelf.z) * Mathf.Rad2Deg
            : UnityEngine.Random.Range(0f, 360f);

        float bestScore = float.PositiveInfinity;
        bool foundPoint = false;

        for (int attempt = 0; attempt < CombatRepositionAttempts; attempt++)
        {
            float angleOffset = UnityEngine.Random.Range(-160f, 160f);
            float angle = baseAngle + angleOffset;
            float distance = UnityEngine.Random.Range(minDistance, maxDistance);
            Vector3 direction = Quaternion.Euler(0f, angle, 0f) * Vector3.forward;
            Vector3 candidate = targetPosition + direction * distance;

            if (!NavMesh.SamplePosition(candidate, out NavMeshHit hit, 2.25f, NavMesh.AllAreas))
            {
                continue;
            }

            if (!IsWithinLeash(hit.position) || !IsNavigationPointClear(hit.position))
            {
                continue;
            }

            if (Vector3.Distance(transform.position, hit.position) < CombatRepositionMinimumMoveDistance)
            {
                continue;
            }

            if (!HasCompletePathTo(hit.position))
            {
                continue;
            }

            // Line of sight is tested from the candidate point, not from where the enemy stands
            // now.
            if (visibility != null && !visibility.HasLineOfSight(hit.position, target))
            {
                continue;
            }

            float score = Vector3.Distance(transform.position, hit.position) +
                          Mathf.Abs(Vector3.Distance(hit.position, targetPosition) - preferredDistance);

            if (score < bestScore)
            {
                bestScore = score;
                point = hit.position;
                foundPoint = true;
            }
        }

        return foundPoint;
    }

    /// <summary>
    /// A projectile far attack keeps three quarters of its range, clamped between max(1.5,
    /// stoppingDistance) and range minus buffer. Otherwise the medium attack gives 80 percent of
    /// its range (range 2 gives 1.6), or the close attack gives its own range (1.2).
    /// </summary>
    protected float GetPreferredCombatRepositionDistance()
    {
        if (farAttack != null && farAttack.enabled && IsProjectileAttack(farAttack))
        {
            return Mathf.Clamp(farAttack.range * 0.75f,
                Mathf.Max(1.5f, stoppingDistance),
                Mathf.Max(1.5f, farAttack.range - attackRangeBuffer));
        }

        if (mediumAttack != null && mediumAttack.enabled)
        {
            return Mathf.Clamp(mediumAttack.range * 0.8f, 1.25f, Mathf.Max(1.25f, mediumAttack.range));
        }

        if (closeAttack != null && closeAttack.enabled)
        {
            return Mathf.Clamp(closeAttack.range, 1.1f, Mathf.Max(1.1f, closeAttack.range + closeCombatAcquireBuffer));
        }

        return Mathf.Max(1.5f, stoppingDistance);
    }

    /// <summary>
    /// Uses a tight 0.1 stopping distance so the enemy actually reaches home; Idle then stops the
    /// agent once it is within tolerance.
    /// </summary>
    protected virtual void ReturnHome()
    {
        CancelPatrolWait();
        state = EnemyAIState.ReturnHome;
        hasPatrolDestination = false;
        ResumeAgent();

        if (agent == null)
        {
            return;
        }

        agent.stoppingDistance = 0.1f;
        SetAgentDestination(HomePosition);

        if (Vector3.Distance(transform.position, HomePosition) <= DestinationTolerance)
        {
            Idle();
        }
    }

    /// <summary>
    /// Cycle: pick a point around home, walk there, wait, repeat. A leg that stalls for
    /// stuckRepickDelay is abandoned and a new point is picked.
    /// </summary>
    protected virtual void Patrol()
    {
        if (isWaitingAtPatrolPoint)
        {
            TickPatrolWait();
            return;
        }

        if (agent == null || !agent.enabled || !agent.isOnNavMesh)
        {
            SetMoving(false);
            return;
        }

        state = EnemyAIState.PatrolMoving;
        ResumeAgent();
        agent.stoppingDistance = 0.05f;

        // With stopping distance 0.05, arrival means at most 0.35 remaining and either nearly
        // stopped or within 0.07. The infinity check ignores paths whose remaining distance is not
        // yet known.
        bool destinationReached =
            hasPatrolDestination &&
            !agent.pathPending &&
            !float.IsInfinity(agent.remainingDistance) &&
            agent.remainingDistance <= Mathf.Max(DestinationTolerance, agent.stoppingDistance + 0.05f) &&
            (agent.velocity.sqrMagnitude <= stuckVelocityThreshold * stuckVelocityThreshold ||
             agent.remainingDistance <= agent.stoppingDistance + 0.02f);

        // Stuck means a path exists, the leg is at least 1.25 seconds old, the agent is almost
        // still and more than 0.35 remains.
        bool destinationStuck =
            hasPatrolDestination &&
            !agent.pathPending &&
            agent.hasPath &&
            Time.time >= patrolDestinationSetTime + stuckRepickDelay &&
            agent.velocity.sqrMagnitude <= stuckVelocityThreshold * stuckVelocityThreshold &&
            agent.remainingDistance > Mathf.Max(DestinationTolerance, agent.stoppingDistance + 0.2f);

        if (destinationReached)
        {
            BeginPatrolWait();
            return;
        }

        // Still travelling normally, so the destination is left alone.
        if (hasPatrolDestination && !destinationStuck)
        {
            return;
        }

        if (destinationStuck)
        {
            hasPatrolDestination = false;
            StopAgent();
        }

        // New points are sampled around home, not around the current position, so patrols stay
        // centred on home.
        if (TryFindRandomNavmeshPoint(HomePosition, patrolRadius, out patrolDestination))
        {
            ResumeAgent();
            if (SetAgentDestination(patrolDestination))
            {
                hasPatrolDestination = true;
                patrolDestinationSetTime = Time.time;
                return;
            }

            // The obstacle guard rejected the point, so the enemy waits and tries another after
            // the pause.
            hasPatrolDestination = false;
            BeginPatrolWait();
            return;
        }

        // Eight failed samples leave the enemy idle this frame; Patrol tries again next frame.
        Idle();
    }

    protected virtual void BeginPatrolWait()
    {
        isWaitingAtPatrolPoint = true;
        hasPatrolDestination = false;
        patrolWaitEndTime = Time.time + GetPatrolWaitDuration();
        state = EnemyAIState.PatrolWaiting;
        StopAgent();
        SetMoving(false);
    }

    /// <summary>
    /// When the wait expires the state goes back to PatrolMoving. Since hasPatrolDestination is
    /// false, the next Patrol call picks a new point.
    /// </summary>
    protected virtual void TickPatrolWait()
    {
        state = EnemyAIState.PatrolWaiting;
        StopAgent();
        SetMoving(false);

        if (Time.time < patrolWaitEndTime)
        {
            return;
        }

        isWaitingAtPatrolPoint = false;
        patrolWaitEndTime = 0f;
        state = EnemyAIState.PatrolMoving;
    }

    /// <summary>
    /// Either the fixed wait or a uniform random value between the clamped min and max.
    /// </summary>
    protected float GetPatrolWaitDuration()
    {
        if (!randomizePatrolWaitTime)
        {
            return Mathf.Max(0f, patrolWaitTime);
        }

        float min = Mathf.Max(0f, minPatrolWaitTime);
        float max = Mathf.Max(min, maxPatrolWaitTime);
        return UnityEngine.Random.Range(min, max);
    }

    protected void CancelPatrolWait()
    {
        if (!isWaitingAtPatrolPoint)
        {
            return;
        }

        isWaitingAtPatrolPoint = false;
        patrolWaitEndTime = 0f;
    }

    protected virtual void Idle()
    {
        CancelPatrolWait();
        state = EnemyAIState.Idle;
        StopAgent();
        SetMoving(false);
    }

    /// <summary>
    /// Tries up to 8 random points in a disc around center, with the radius floored at 0.1. It
    /// snaps each to the NavMesh within 2 units and keeps only points inside the leash, free of
    /// props, at least minimumPatrolPointDistance away and fully reachable. On failure it returns
    /// center with false.
    /// </summary>
    protected bool TryFindRandomNavmeshPoint(Vector3 center, float radius, out Vector3 point)
    {
        const int maxAttempts = 8;
        for (int i = 0; i < maxAttempts; i++)
        {
            Vector2 randomCircle = UnityEngine.Random.insideUnitCircle * Mathf.Max(0.1f, radius);
            Vector3 candidate = center + new Vector3(randomCircle.x, 0f, randomCircle.y);

            if (NavMesh.SamplePosition(candidate, out NavMeshHit hit, 2f, NavMesh.AllAreas) &&
                IsWithinLeash(hit.position) &&
                IsNavigationPointClear(hit.position) &&
                Vector3.Distance(transform.position, hit.position) >= minimumPatrolPointDistance &&
                HasCompletePathTo(hit.position))
            {
                point = hit.position;
                return true;
            }
        }

        point = center;
        return false;
    }

    /// <summary>
    /// Partial paths are rejected, so points cut off from the enemy's NavMesh region are never
    /// chosen. A new NavMeshPath is allocated on each call.
    /// </summary>
    protected bool HasCompletePathTo(Vector3 destination)
    {
        if (agent == null || !agent.enabled || !agent.isOnNavMesh)
        {
            return false;
        }

        NavMeshPath path = new NavMeshPath();
        return agent.CalculatePath(destination, path) && path.status == NavMeshPathStatus.PathComplete;
    }

    protected bool IsWithinLeash(Vector3 position)
    {
        return Vector3.Distance(position, HomePosition) <= leashRadius;
    }

    protected float DistanceToTarget()
    {
        if (target == null) return float.MaxValue;
        return DistanceToTransform(target);
    }

    /// <summary>
    /// Uses the closest point on the target's body collider. If the enemy stands inside that
    /// collider, the closest point is its own position and the distance is zero.
    /// </summary>
    protected float DistanceToTransform(Transform candidate)
    {
        if (candidate == null)
        {
            return float.MaxValue;
        }

        Collider targetCollider = FindTargetBodyCollider(candidate);
        if (targetCollider == null)
        {
            return Vector3.Distance(transform.position, candidate.position);
        }

        Vector3 closestPoint = targetCollider.ClosestPoint(transform.position);
        return Vector3.Distance(transform.position, closestPoint);
    }

    /// <summary>
    /// Takes the first non-trigger collider, checking the root first and then the hierarchy in
    /// search order, so trigger volumes such as sensors are not measured as the body.
    /// </summary>
    protected Collider FindTargetBodyCollider(Transform candidate)
    {
        if (candidate == null)
        {
            return null;
        }

        Collider rootCollider = candidate.GetComponent<Collider>();
        if (rootCollider != null && !rootCollider.isTrigger)
        {
            return rootCollider;
        }

        Collider[] colliders = candidate.GetComponentsInChildren<Collider>();
        foreach (Collider collider in colliders)
        {
            if (collider != null && !collider.isTrigger)
            {
                return collider;
            }
        }

        return null;
    }

    /// <summary>
    /// Acquires a target that is very close even when the detection check in CanSeeTarget would
    /// fail. It still needs line of sight, a living non-stealthed target and the enemy inside its
    /// leash.
    /// </summary>
    protected bool IsTargetInCloseCombatAcquireRange(Transform candidate)
    {
        if (!IsTargetAlive(candidate) ||
            IsTargetHiddenByStealth(candidate) ||
            !IsWithinLeash(transform.position) ||
            !HasLineOfSightTo(candidate))
        {
            return false;
        }

        float acquireRadius = GetCloseCombatAcquireRadius();
        return acquireRadius > 0f && DistanceToTransform(candidate) <= acquireRadius;
    }

    /// <summary>
    /// Uses the larger enabled melee range plus the buffer, for example max(1.2, 2) + 0.75 = 2.75.
    /// The far attack is left out; with both melee attacks disabled only the buffer remains.
    /// </summary>
    protected float GetCloseCombatAcquireRadius()
    {
        float attackRadius = 0f;

        if (closeAttack != null && closeAttack.enabled)
        {
            attackRadius = Mathf.Max(attackRadius, closeAttack.range);
        }

        if (mediumAttack != null && mediumAttack.enabled)
        {
            attackRadius = Mathf.Max(attackRadius, mediumAttack.range);
        }

        return attackRadius + closeCombatAcquireBuffer;
    }

    protected bool IsTargetHiddenByStealth(Transform candidate)
    {
        if (visibility == null || candidate == null)
        {
            return false;
        }

        // Passes the target's stealth component, which may be null, to the visibility component,
        // which makes the decision.
        PlayerStealthAbility stealthAbility = candidate.GetComponentInParent<PlayerStealthAbility>();
        return visibility.IsHiddenByStealth(transform, candidate, stealthAbility);
    }

    protected bool HasLineOfSightToTarget()
    {
        return HasLineOfSightTo(target);
    }

    /// <summary>
    /// With no visibility component, line of sight is assumed for any living target.
    /// </summary>
    protected bool HasLineOfSightTo(Transform candidate)
    {
        return candidate != null &&
               IsTargetAlive(candidate) &&
               (visibility == null || visibility.HasLineOfSight(transform, candidate));
    }

    /// <summary>
    /// True only while the agent is actively walking a computed path with more than the arrival
    /// slack left to go.
    /// </summary>
    protected bool IsFollowingAgentPath()
    {
        if (agent == null || !agent.enabled || !agent.isOnNavMesh || agent.isStopped || agent.pathPending || !agent.hasPath)
        {
            return false;
        }

        float remainingDistance = agent.remainingDistance;
        return !float.IsInfinity(remainingDistance) &&
               remainingDistance > Mathf.Max(DestinationTolerance, agent.stoppingDistance + 0.05f);
    }

    /// <summary>
    /// Like patrol stuck detection but only in the Reposition state, timed from
    /// combatRepositionSetTime and using a 0.2 slack beyond the stopping distance.
    /// </summary>
    protected bool IsCombatRepositionStuck()
    {
        if (state != EnemyAIState.Reposition ||
            agent == null ||
            !agent.enabled ||
            !agent.isOnNavMesh ||
            agent.pathPending ||
            !agent.hasPath ||
            Time.time < combatRepositionSetTime + stuckRepickDelay)
        {
            return false;
        }

        float remainingDistance = agent.remainingDistance;
        return !float.IsInfinity(remainingDistance) &&
               remainingDistance > Mathf.Max(DestinationTolerance, agent.stoppingDistance + 0.2f) &&
               agent.velocity.sqrMagnitude <= stuckVelocityThreshold * stuckVelocityThreshold;
    }

    /// <summary>
    /// ResetPath clears the destination, so ResumeAgent alone does not restart movement; callers
    /// must set a new destination afterwards.
    /// </summary>
    protected void StopAgent()
    {
        if (agent == null || !agent.enabled || !agent.isOnNavMesh)
        {
            return;
        }

        agent.isStopped = true;
        agent.velocity = Vector3.zero;
        agent.ResetPath();
    }

    protected void ResumeAgent()
    {
        if (agent == null || !agent.enabled || !agent.isOnNavMesh)
        {
            return;
        }

        agent.isStopped = false;
    }

    /// <summary>
    /// Returns false, leaving the agent's previous path untouched, when the agent cannot navigate
    /// or the obstacle guard finds no way around a blocked direction.
    /// </summary>
    protected bool SetAgentDestination(Vector3 destination)
    {
        if (agent == null || !agent.enabled || !agent.isOnNavMesh)
        {
            return false;
        }

        if (!TryGetGuardedNavigationDestination(destination, out Vector3 guardedDestination))
        {
            return false;
        }

        return agent.SetDestination(guardedDestination);
    }

    /// <summary>
    /// While the agent is walking, probes ahead along its movement. If a prop blocks the way, the
    /// destination is replaced with a nearby detour point. In patrol the detour then stands in as
    /// the patrol destination, so reaching it starts a patrol wait; a chase resets the real
    /// destination on the next frame.
    /// </summary>
    protected virtual void ApplyPhysicalNavigationObstacleGuard()
    {
        if (!ShouldUsePhysicalNavigationObstacleGuard() ||
            agent == null ||
            !agent.enabled ||
            !agent.isOnNavMesh ||
            agent.isStopped ||
            !agent.hasPath ||
            agent.pathPending ||
            state == EnemyAIState.Attack ||
            state == EnemyAIState.Hit ||
            state == EnemyAIState.Dead)
        {
            return;
        }

        // Falls back to the direction of the next path corner when the agent is not yet producing
        // a desired velocity.
        Vector3 movementDirection = agent.desiredVelocity;
        movementDirection.y = 0f;
        if (movementDirection.sqrMagnitude < 0.0001f)
        {
            movementDirection = agent.steeringTarget - transform.position;
            movementDirection.y = 0f;
        }

        if (movementDirection.sqrMagnitude < 0.0001f ||
            !IsNavigationDirectionBlocked(movementDirection.normalized, obstacleProbeDistance))
        {
            return;
        }

        Vector3 blockedDestination = agent.destination;
        if (TryFindNavigationAvoidancePoint(blockedDestination, out Vector3 avoidancePoint))
        {
            // Set directly, because the detour point has already passed the clearance and path
            // checks.
            agent.SetDestination(avoidancePoint);
            return;
        }

        // No usable detour: stop in place, and during patrol start a wait so a different point is
        // chosen afterwards.
        StopAgent();

        if (state == EnemyAIState.PatrolMoving)
        {
            hasPatrolDestination = false;
            BeginPatrolWait();
        }
    }

    /// <summary>
    /// Probes only the first stretch toward the destination. For example, a point 5 units away with
    /// stopping distance 1 gives a stop distance of 0.5 and a probe of min(0.9, 4.5) = 0.9. Within
    /// the stop distance no probe runs and the destination is accepted.
    /// </summary>
    protected bool TryGetGuardedNavigationDestination(Vector3 destination, out Vector3 guardedDestination)
    {
        guardedDestination = destination;

        if (!ShouldUsePhysicalNavigationObstacleGuard())
        {
            return true;
        }

        Vector3 toDestination = destination - transform.position;
        toDestination.y = 0f;
        float distance = toDestination.magnitude;
        float stopDistance = agent != null ? Mathf.Max(0.05f, agent.stoppingDistance * 0.5f) : 0.05f;

        if (distance <= stopDistance)
        {
            return true;
        }

        float probeDistance = Mathf.Min(obstacleProbeDistance, Mathf.Max(0.05f, distance - stopDistance));
        if (!IsNavigationDirectionBlocked(toDestination / distance, probeDistance))
        {
            return true;
        }

        // The straight line is blocked, so a detour point replaces the destination, or the request
        // fails if none is found.
        return TryFindNavigationAvoidancePoint(destination, out guardedDestination);
    }

    /// <summary>
    /// Tries each detour heading one step from the current position and keeps the clear, reachable
    /// point closest to the intended destination. Each degree of turn adds 0.01 to the score, so a
    /// 35 degree detour beats a 70 degree one that lands almost as close.
    /// </summary>
    protected bool TryFindNavigationAvoidancePoint(Vector3 intendedDestination, out Vector3 avoidancePoint)
    {
        avoidancePoint = transform.position;

        if (agent == null || !agent.enabled || !agent.isOnNavMesh)
        {
            return false;
        }

        Vector3 intendedDirection = intendedDestination - transform.position;
        intendedDirection.y = 0f;
        if (intendedDirection.sqrMagnitude < 0.0001f)
        {
            intendedDirection = transform.forward;
            intendedDirection.y = 0f;
        }
        if (intendedDirection.sqrMagnitude < 0.0001f)
        {
            intendedDirection = Vector3.forward;
        }

        intendedDirection.Normalize();
        float bestScore = float.PositiveInfinity;
        bool found = false;

        for (int i = 0; i < NavigationAvoidanceAngles.Length; i++)
        {
            float angle = NavigationAvoidanceAngles[i];
            Vector3 candidateDirection = Quaternion.Euler(0f, angle, 0f) * intendedDirection;
            Vector3 candidate = transform.position + candidateDirection * Mathf.Max(0.1f, obstacleAvoidanceStepDistance);

            // With the default step of 1.25 the NavMesh snap radius is 0.75.
            if (!NavMesh.SamplePosition(candidate, out NavMeshHit hit, Mathf.Max(DestinationTolerance, obstacleAvoidanceStepDistance * 0.6f), NavMesh.AllAreas))
            {
                continue;
            }

            Vector3 toHit = hit.position - transform.position;
            toHit.y = 0f;
            float hitDistance = toHit.magnitude;
            // Points under 0.15 away are rejected, which also keeps the division for the probe
            // direction away from near-zero lengths.
            if (hitDistance < 0.15f ||
                !IsWithinLeash(hit.position) ||
                !IsNavigationPointClear(hit.position) ||
                IsNavigationDirectionBlocked(toHit / hitDistance, Mathf.Min(hitDistance, obstacleProbeDistance)) ||
                !HasCompletePathTo(hit.position))
            {
                continue;
            }

            float score = Vector3.Distance(hit.position, intendedDestination) + Mathf.Abs(angle) * 0.01f;
            if (score >= bestScore)
            {
                continue;
            }

            bestScore = score;
            avoidancePoint = hit.position;
            found = true;
        }

        return found;
    }

    /// <summary>
    /// Overlaps a sphere a little above the point. With the defaults its center is max(0.37, 0.325)
    /// = 0.37 up. Terrain colliders are skipped because the ground itself always touches the probe.
    /// </summary>
    protected bool IsNavigationPointClear(Vector3 point)
    {
        if (!ShouldUsePhysicalNavigationObstacleGuard() || navigationObstacleMask.value == 0)
        {
            return true;
        }

        Vector3 probeCenter = point + Vector3.up * Mathf.Max(GetNavigationObstacleProbeRadius() + 0.05f, obstacleProbeHeight * 0.5f);
        int hitCount = Physics.OverlapSphereNonAlloc(
            probeCenter,
            GetNavigationObstacleProbeRadius(),
            navigationObstacleOverlaps,
            navigationObstacleMask,
            QueryTriggerInteraction.Ignore);

        for (int i = 0; i < hitCount; i++)
        {
            Collider obstacle = navigationObstacleOverlaps[i];
            if (obstacle is TerrainCollider)
            {
                continue;
            }

            if (IsBlockingNavigationObstacle(obstacle))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Sweeps the body-sized capsule horizontally from the enemy's position. Hits on surfaces
    /// facing up steeply enough count as ground and are ignored, and trigger colliders are never
    /// returned.
    /// </summary>
    protected bool IsNavigationDirectionBlocked(Vector3 direction, float distance)
    {
        if (!ShouldUsePhysicalNavigationObstacleGuard() || navigationObstacleMask.value == 0 || distance <= 0f)
        {
            return false;
        }

        direction.y = 0f;
        if (direction.sqrMagnitude < 0.0001f)
        {
            return false;
        }

        direction.Normalize();
        GetNavigationObstacleProbeCapsule(out Vector3 pointA, out Vector3 pointB);
        int hitCount = Physics.CapsuleCastNonAlloc(
            pointA,
            pointB,
            GetNavigationObstacleProbeRadius(),
            direction,
            navigationObstacleHits,
            distance,
            navigationObstacleMask,
            QueryTriggerInteraction.Ignore);

        for (int i = 0; i < hitCount; i++)
        {
            RaycastHit hit = navigationObstacleHits[i];
            if (!IsBlockingNavigationObstacle(hit.collider))
            {
                continue;
            }

            if (hit.normal.sqrMagnitude > 0.0001f && hit.normal.y >= groundNormalIgnoreThreshold)
            {
                continue;
            }

            return true;
        }

        return false;
    }

    /// <summary>
    /// Filters out the enemy's own colliders and rigidbody, anything in the target's hierarchy in
    /// either direction, other characters, projectiles and loot, and then applies the name keyword
    /// rules.
    /// </summary>
    protected bool IsBlockingNavigationObstacle(Collider obstacle)
    {
        if (obstacle == null ||
            obstacle.isTrigger ||
            obstacle.transform == transform ||
            obstacle.transform.IsChildOf(transform) ||
            (rb != null && obstacle.attachedRigidbody == rb))
        {
            return false;
        }

        if (target != null && (obstacle.transform == target || obstacle.transform.IsChildOf(target) || target.IsChildOf(obstacle.transform)))
        {
            return false;
        }

        if (obstacle.GetComponentInParent<EnemyAIBase>() != null ||
            obstacle.GetComponentInParent<PlayerMovement>() != null ||
            obstacle.GetComponentInParent<AlliedNpcAI>() != null ||
            obstacle.GetComponentInParent<ProjectileBase>() != null ||
            obstacle.GetComponentInParent<LootPickup>() != null)
        {
            return false;
        }

        string obstacleSearchName = GetNavigationObstacleSearchName(obstacle);

        if (ContainsKeyword(obstacleSearchName, ignoredNavigationObstacleKeywords))
        {
            return false;
        }

        if (requireNavigationObstacleKeyword && !ContainsKeyword(obstacleSearchName, navigationObstacleKeywords))
        {
            return false;
        }

        return true;
    }

    protected virtual bool ShouldUsePhysicalNavigationObstacleGuard()
    {
        return avoidPhysicalNavigationObstacles && !isDead && navigationObstacleMask.value != 0;
    }

    protected float GetNavigationObstacleProbeRadius()
    {
        return Mathf.Max(0.05f, obstacleProbeRadius);
    }

    /// <summary>
    /// The lower sphere center sits radius + 0.05 above the pivot. With the defaults (radius 0.32,
    /// height 0.65) the ends are at 0.37 and 0.38, so the capsule spans about 0.05 to 0.70 above
    /// the ground.
    /// </summary>
    protected void GetNavigationObstacleProbeCapsule(out Vector3 pointA, out Vector3 pointB)
    {
        float radius = GetNavigationObstacleProbeRadius();
        float height = Mathf.Max(radius * 2f, obstacleProbeHeight);
        Vector3 basePoint = transform.position + Vector3.up * (radius + 0.05f);
        pointA = basePoint;
        pointB = basePoint + Vector3.up * Mathf.Max(0f, height - radius * 2f);
    }

    /// <summary>
    /// Joins the collider's name with every ancestor's name and lowercases the result. A collider
    /// "Collider" under "Oak_Tree" under "Forest" gives "collider oak_tree forest".
    /// </summary>
    private static string GetNavigationObstacleSearchName(Collider obstacle)
    {
        if (obstacle == null)
        {
            return string.Empty;
        }

        string searchName = obstacle.name;
        Transform parent = obstacle.transform.parent;
        while (parent != null)
        {
            searchName += " " + parent.name;
            parent = parent.parent;
        }

        return searchName.ToLowerInvariant();
    }

    /// <summary>
    /// The value is already lowercase, so only each keyword is lowercased before the substring
    /// test; blank keywords are skipped.
    /// </summary>
    private static bool ContainsKeyword(string value, string[] keywords)
    {
        if (string.IsNullOrWhiteSpace(value) || keywords == null)
        {
            return false;
        }

        for (int i = 0; i < keywords.Length; i++)
        {
            string keyword = keywords[i];
            if (!string.IsNullOrWhiteSpace(keyword) && value.Contains(keyword.ToLowerInvariant()))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Turns toward the target's pivot by at most angularSpeed * deltaTime per call; at 720 degrees
    /// a second and 60 frames a second that is 12 degrees a frame.
    /// </summary>
    protected void FaceTarget()
    {
        if (target == null || !IsTargetAlive(target))
        {
            return;
        }

        Vector3 direction = target.position - transform.position;
        direction.y = 0f;

        if (direction.sqrMagnitude < 0.0001f)
        {
            return;
        }

        Quaternion targetRotation = Quaternion.LookRotation(direction.normalized, Vector3.up);
        transform.rotation = Quaternion.RotateTowards(transform.rotation, targetRotation, angularSpeed * Time.deltaTime);
    }

    /// <summary>
    /// Ignored once health is at zero, because the death handler takes over. An untargeted enemy
    /// adopts a living attacker as its target without any faction or leash check. A running stagger
    /// is restarted, so repeated hits extend it.
    /// </summary>
    protected virtual void HandleDamaged(DamageInfo damageInfo)
    {
        if (isDead || (health != null && health.CurrentHealth <= 0))
        {
            return;
        }

        PlayRandomOneShot(hitSounds);
        SetTriggerIfExists(hitParameter);

        if (target == null && damageInfo.Source != null)
        {
            Transform attacker = damageInfo.Source.transform;
            if (IsTargetAlive(attacker))
            {
                CancelPatrolWait();
                target = attacker;
                lostTargetTime = Time.time;
            }
        }

        if (hitRoutine != null)
        {
            StopCoroutine(hitRoutine);
        }

        hitRoutine = StartCoroutine(HitRoutine());
    }

    /// <summary>
    /// Holds the Hit state for 0.2 seconds, then drops to Idle rather than the earlier state,
    /// leaving TickAI to decide again.
    /// </summary>
    protected virtual IEnumerator HitRoutine()
    {
        EnemyAIState previousState = state;
        state = EnemyAIState.Hit;
        StopAgent();
        SetMoving(false);

        yield return new WaitForSeconds(0.2f);

        if (!isDead)
        {
            state = previousState == EnemyAIState.Dead ? EnemyAIState.Dead : EnemyAIState.Idle;
        }

        hitRoutine = null;
    }

    /// <summary>
    /// Puts the enemy into a final state: coroutines stopped, agent halted and then disabled,
    /// rigidbody frozen, every queued attack or hit trigger cleared before the death trigger.
    /// </summary>
    protected virtual void HandleDeath(DamageInfo damageInfo)
    {
        isDead = true;
        state = EnemyAIState.Dead;
        target = null;
        CancelPatrolWait();

        if (attackRoutine != null)
        {
            StopCoroutine(attackRoutine);
            attackRoutine = null;
        }

        if (hitRoutine != null)
        {
            StopCoroutine(hitRoutine);
            hitRoutine = null;
        }

        activeAttack = null;
        attackDamageApplied = false;
        StopAgent();
        StopRigidbodyForDeath();

        if (agent != null)
        {
            // Disabled only after StopAgent, which does nothing once the agent is disabled.
            agent.enabled = false;
        }

        SetMoving(false);
        PlayRandomOneShot(deathSounds);
        ResetTriggerIfExists(attackParameter);
        ResetTriggerIfExists(attackCloseParameter);
        ResetTriggerIfExists(attackMediumParameter);
        ResetTriggerIfExists(attackFarParameter);
        ResetTriggerIfExists(hitParameter);
        SetTriggerIfExists(deathParameter);

        DisableDamageCollidersIfNeeded();

        // The destroyRoutine guard keeps a second death event from scheduling a second Destroy.
        if (destroyAfterDeath && destroyRoutine == null)
        {
            destroyRoutine = StartCoroutine(DestroyAfterDeathDelay());
        }
    }

    /// <summary>
    /// Cancels any attack and forgets the target. The state changes only if the enemy was
    /// attacking, chasing or repositioning; the Patrol value set here is replaced by PatrolMoving
    /// or PatrolWaiting on the next patrol tick.
    /// </summary>
    protected virtual void HandleTargetLostOrDead()
    {
        if (attackRoutine != null)
        {
            StopCoroutine(attackRoutine);
            attackRoutine = null;
        }

        activeAttack = null;
        attackDamageApplied = false;
        CancelPatrolWait();
        ClearTarget();
        SetMoving(false);

        if (state == EnemyAIState.Attack || state == EnemyAIState.Chase || state == EnemyAIState.Reposition)
        {
            StopAgent();
            state = canPatrol ? EnemyAIState.Patrol : EnemyAIState.Idle;
        }
    }

    /// <summary>
    /// A CombatTargetIgnore marker anywhere above the candidate hides it from combat. PlayerHealth
    /// takes precedence over HealthComponent, and objects with neither count as alive.
    /// </summary>
    protected bool IsTargetAlive(Transform candidate)
    {
        if (candidate == null)
        {
            return false;
        }

        if (candidate.GetComponentInParent<CombatTargetIgnore>() != null)
        {
            return false;
        }

        PlayerHealth playerHealth = candidate.GetComponentInParent<PlayerHealth>();
        if (playerHealth != null)
        {
            return !playerHealth.IsDead;
        }

        HealthComponent healthComponent = candidate.GetComponentInParent<HealthComponent>();
        return healthComponent == null || !healthComponent.IsDead;
    }

    /// <summary>
    /// Entry points called by animation events. Each uses the active attack when there is one and
    /// otherwise falls back to the matching default attack.
    /// </summary>
    public void DealMeleeDamage()
    {
        EnemyAttackSettings attack = activeAttack != null ? activeAttack : closeAttack;
        TryApplyAttackDamage(attack);
    }

    public void DealCloseAttackDamage()
    {
        EnemyAttackSettings attack = activeAttack != null ? activeAttack : closeAttack;
        TryApplyAttackDamage(attack);
    }

    public void DealMediumAttackDamage()
    {
        EnemyAttackSettings attack = activeAttack != null ? activeAttack : mediumAttack;
        TryApplyAttackDamage(attack);
    }

    public void FireProjectile()
    {
        EnemyAttackSettings attack = activeAttack != null ? activeAttack : farAttack;
        TryApplyAttackDamage(attack);
    }

    /// <summary>
    /// Aliases for FireProjectile, so events under any of these names reach the same handler.
    /// </summary>
    public void ShootProjectile()
    {
        FireProjectile();
    }

    public void SpawnProjectile()
    {
        FireProjectile();
    }

    /// <summary>
    /// Empty hook that the relay's summon event calls; subclasses override it to react.
    /// </summary>
    protected virtual void HandleSummonsRequested()
    {
    }

    /// <summary>
    /// Fills only fields that are still null, so inspector assignments take priority. The relay is
    /// looked for on the animator's object, then on this object, then on children including
    /// inactive ones.
    /// </summary>
    protected virtual void ResolveReferences()
    {
        if (animator == null) animator = GetComponent<Animator>();
        if (animator == null) animator = GetComponentInChildren<Animator>();
        if (agent == null) agent = GetComponent<NavMeshAgent>();
        if (rb == null) rb = GetComponent<Rigidbody>();
        if (health == null) health = GetComponent<HealthComponent>();
        if (visibility == null) visibility = GetComponent<EnemyVisibility>();
        if (animationEventRelay == null && animator != null) animationEventRelay = animator.GetComponent<CharacterAnimationEventRelay>();
        if (animationEventRelay == null) animationEventRelay = GetComponent<CharacterAnimationEventRelay>();
        if (animationEventRelay == null) animationEventRelay = GetComponentInChildren<CharacterAnimationEventRelay>(true);
        if (audioSource == null) audioSource = GetComponent<AudioSource>();
    }

    /// <summary>
    /// Retries the lookup if the relay is still missing, adding one to the animator's object if
    /// needed, before hooking up.
    /// </summary>
    private void SubscribeAnimationEventRelay()
    {
        if (animationEventRelay == null)
        {
            ResolveReferences();
            EnsureAnimationEventRelay();
        }

        if (animationEventRelay == null)
        {
            return;
        }

        // The hitbox event goes through DealMeleeDamage, which uses the active attack's settings,
        // so a medium melee swing still deals medium damage.
        animationEventRelay.AttackHitboxEnabled += DealMeleeDamage;
        animationEventRelay.ProjectileSpawnRequested += FireProjectile;
        animationEventRelay.ChargedProjectileSpawnRequested += FireProjectile;
        animationEventRelay.SummonsSpawnRequested += HandleSummonsRequested;
    }

    private void UnsubscribeAnimationEventRelay()
    {
        if (animationEventRelay == null)
        {
            return;
        }

        animationEventRelay.AttackHitboxEnabled -= DealMeleeDamage;
        animationEventRelay.ProjectileSpawnRequested -= FireProjectile;
        animationEventRelay.ChargedProjectileSpawnRequested -= FireProjectile;
        animationEventRelay.SummonsSpawnRequested -= HandleSummonsRequested;
    }

    /// <summary>
    /// Adds a relay to the animator's object when none exists, because animation events are
    /// delivered to components on the Animator's own GameObject.
    /// </summary>
    private void EnsureAnimationEventRelay()
    {
        if (animationEventRelay != null || animator == null)
        {
            return;
        }

        animationEventRelay = animator.GetComponent<CharacterAnimationEventRelay>();
        if (animationEventRelay == null)
        {
            animationEventRelay = animator.gameObject.AddComponent<CharacterAnimationEventRelay>();
        }
    }

    /// <summary>
    /// Copies the inspector movement values onto the agent; other code changes stoppingDistance
    /// later, per activity.
    /// </summary>
    protected virtual void ConfigureAgent()
    {
        if (agent == null)
        {
            return;
        }

        agent.speed = speed;
        agent.angularSpeed = angularSpeed;
        agent.acceleration = acceleration;
        agent.stoppingDistance = stoppingDistance;
        agent.updateRotation = true;
        agent.autoBraking = true;
    }

    /// <summary>
    /// Makes the body kinematic so the agent alone moves it. Velocities are zeroed only while the
    /// body is non-kinematic, because kinematic bodies do not support setting them.
    /// </summary>
    protected virtual void ConfigurePhysicsForNavMeshAgent()
    {
        if (rb == null)
        {
            return;
        }

        if (!rb.isKinematic)
        {
            rb.linearVelocity = Vector3.zero;
            rb.angularVelocity = Vector3.zero;
        }

        rb.isKinematic = true;
        rb.useGravity = false;
        rb.constraints = RigidbodyConstraints.FreezeRotation;
    }

    protected virtual void StopRigidbodyForDeath()
    {
        if (rb == null)
        {
            return;
        }

        if (!rb.isKinematic)
        {
            rb.linearVelocity = Vector3.zero;
            rb.angularVelocity = Vector3.zero;
        }

        rb.isKinematic = true;
        rb.constraints = RigidbodyConstraints.FreezeRotation;
    }

    protected virtual void ConfigureAnimator()
    {
        if (animator == null)
        {
            return;
        }

        // Root motion is turned off so animation clips cannot move the enemy against the agent.
        animator.applyRootMotion = false;
    }

    protected void CacheAnimatorParameters()
    {
        animatorParameterHashes.Clear();
        if (animator == null)
        {
            return;
        }

        AnimatorControllerParameter[] parameters = animator.parameters;
        foreach (AnimatorControllerParameter parameter in parameters)
        {
            animatorParameterHashes.Add(parameter.nameHash);
        }
    }

    /// <summary>
    /// Movement animation is off during attack, hit, patrol waits and death. Otherwise it plays
    /// when the agent moves or wants to move faster than 0.05 units a second (0.0025 squared), is
    /// computing a path, or has more than stopping distance + 0.08 left to go.
    /// </summary>
    protected void UpdateAnimatorMovement()
    {
        bool canAnimateMovement = state != EnemyAIState.Attack &&
                                  state != EnemyAIState.Hit &&
                                  state != EnemyAIState.PatrolWaiting &&
                                  state != EnemyAIState.Dead;

        bool hasRealVelocity = agent != null && agent.enabled && !agent.isStopped &&
                               (agent.velocity.sqrMagnitude > 0.0025f ||
                               agent.desiredVelocity.sqrMagnitude > 0.0025f ||
                               agent.pathPending ||
                               (agent.hasPath && !float.IsInfinity(agent.remainingDistance) &&
                                agent.remainingDistance > agent.stoppingDistance + 0.08f));

        bool moving = canAnimateMovement &&
                      agent != null &&
                      agent.enabled &&
                      !agent.isStopped &&
                      hasRealVelocity;

        SetMoving(moving);
    }

    /// <summary>
    /// Speed is written as 0 or 1, not the agent's real speed, so blend trees see only two values.
    /// </summary>
    protected void SetMoving(bool moving)
    {
        SetBoolIfExists(isMovingParameter, moving);
        SetFloatIfExists(speedParameter, moving ? 1f : 0f);
    }

    /// <summary>
    /// With dual triggers, tries the per-kind trigger first. If that parameter is missing, it falls
    /// back to the generic trigger, and the restart then targets the state of the same name.
    /// </summary>
    protected void PlayAttackAnimation(EnemyAttackSettings attack)
    {
        if (attack == null)
        {
            return;
        }

        string stateName = GetAttackStateName(attack);
        bool playedTrigger = false;

        if (useDualAttackTriggers)
        {
            playedTrigger = SetTriggerIfExists(stateName);
        }

        if (!playedTrigger)
        {
            stateName = attackParameter;
            SetTriggerIfExists(attackParameter);
        }

        RestartAttackStateFromBeginning(stateName);
    }

    /// <summary>
    /// Trigger names double as animator state names. Medium and any kind other than Close or Far
    /// map to the medium parameter.
    /// </summary>
    protected string GetAttackStateName(EnemyAttackSettings attack)
    {
        if (useDualAttackTriggers && attack != null)
        {
            return attack.kind switch
            {
                EnemyAttackKind.Close => attackCloseParameter,
                EnemyAttackKind.Far => attackFarParameter,
                _ => attackMediumParameter,
            };
        }

        return attackParameter;
    }

    /// <summary>
    /// Accepts the short state name or its "Base Layer." path.
    /// </summary>
    protected bool AnimatorStateMatches(AnimatorStateInfo stateInfo, string stateName)
    {
        return stateInfo.IsName(stateName) || stateInfo.IsName("Base Layer." + stateName);
    }

    /// <summary>
    /// Cross-fades into the state from time zero, so back-to-back attacks replay from the start
    /// even if the animator is still inside that state.
    /// </summary>
    protected void RestartAttackStateFromBeginning(string stateName)
    {
        if (!forceAttackAnimationRestart || animator == null || string.IsNullOrWhiteSpace(stateName))
        {
            return;
        }

        if (!TryGetAnimatorStateHash(stateName, out int stateHash))
        {
            return;
        }

        animator.CrossFadeInFixedTime(stateHash, attackAnimationRestartCrossfade, 0, 0f);
    }

    /// <summary>
    /// Tries the short name first and then the "Base Layer." path, only on layer 0.
    /// </summary>
    protected bool TryGetAnimatorStateHash(string stateName, out int stateHash)
    {
        stateHash = Animator.StringToHash(stateName);
        if (animator.HasState(0, stateHash))
        {
            return true;
        }

        stateHash = Animator.StringToHash("Base Layer." + stateName);
        return animator.HasState(0, stateHash);
    }

    protected bool SetTriggerIfExists(string parameterName)
    {
        if (animator == null || string.IsNullOrWhiteSpace(parameterName))
            return false;

        int hash = Animator.StringToHash(parameterName);
        if (!animatorParameterHashes.Contains(hash))
            return false;

        // Clears any leftover trigger and sets it again, so the trigger ends up set exactly once.
        animator.ResetTrigger(hash);
        animator.SetTrigger(hash);
        return true;
    }

    protected bool ResetTriggerIfExists(string parameterName)
    {
        if (animator == null || string.IsNullOrWhiteSpace(parameterName))
            return false;

        int hash = Animator.StringToHash(parameterName);
        if (!animatorParameterHashes.Contains(hash))
            return false;

        animator.ResetTrigger(hash);
        return true;
    }

    protected bool SetBoolIfExists(string parameterName, bool value)
    {
        if (animator == null || string.IsNullOrWhiteSpace(parameterName))
            return false;

        int hash = Animator.StringToHash(parameterName);
        if (!animatorParameterHashes.Contains(hash))
            return false;

        animator.SetBool(hash, value);
        return true;
    }

    protected bool SetFloatIfExists(string parameterName, float value)
    {
        if (animator == null || string.IsNullOrWhiteSpace(parameterName))
            return false;

        int hash = Animator.StringToHash(parameterName);
        if (!animatorParameterHashes.Contains(hash))
            return false;

        animator.SetFloat(hash, value);
        return true;
    }

    /// <summary>
    /// Picks a random clip; a null entry in the array means no sound for that roll.
    /// </summary>
    protected void PlayRandomOneShot(AudioClip[] clips)
    {
        if (audioSource == null || clips == null || clips.Length == 0)
        {
            return;
        }

        AudioClip clip = clips[UnityEngine.Random.Range(0, clips.Length)];

        if (clip != null)
        {
            audioSource.PlayOneShot(clip);
        }
    }

    /// <summary>
    /// Stamping lostTargetTime here starts both the memory window and the return-home delay.
    /// </summary>
    protected void ClearTarget()
    {
        target = null;
        lostTargetTime = Time.time;
    }

    /// <summary>
    /// Disables every collider in the hierarchy, triggers included, so the corpse can no longer be
    /// hit or block anything.
    /// </summary>
    protected void DisableDamageCollidersIfNeeded()
    {
        if (!disableCollidersOnDeath)
        {
            return;
        }

        Collider[] colliders = GetComponentsInChildren<Collider>();
        foreach (Collider collider in colliders)
        {
            collider.enabled = false;
        }
    }

    protected IEnumerator DestroyAfterDeathDelay()
    {
        // Negative delays are clamped to zero, which destroys the object on the next frame.
        yield return new WaitForSeconds(Mathf.Max(0f, destroyDelay));
        destroyRoutine = null;
        Destroy(gameObject);
    }
}
