/*
 * Makes a chest-mimic enemy that stays dormant until a living player is found, and visible within
 * wakeDistance when visibility is set. It then fires its wake trigger and hands control to the
 * inherited AI. After losing its target it stays idle for returnToChestDelay seconds, walks back
 * to HomePosition, and falls asleep again. isAwake is the flag that TickAI, TickNoTarget and the
 * dormant checks all share.
 */
using UnityEngine;

public class ChestMonsterAI : EnemyHybridAI
{
    [Header("Chest Mode")]
    [SerializeField] private float wakeDistance = 3f;
    [SerializeField] private float returnToChestDelay = 30f;

    [SerializeField] private string wakeUpTriggerName = "WakeUp";
    [SerializeField] private string returnToSleepTriggerName = "";
    [SerializeField] private string closedStateName = "Sleep";

    /// <summary>
    /// Set only by WakeUp and cleared by Awake and EnterDormantMode. While it is false, no
    /// inherited chase or attack logic runs.
    /// </summary>
    private bool isAwake;

    protected override void Reset()
    {
        base.Reset();

        canPatrol = false;
        canReposition = false;
        detectRadius = 7f;
        leashRadius = 10f;
        stoppingDistance = 1f;
        useDualAttackTriggers = true;

        if (visibility != null)
        {
            visibility.StealthCategory = EnemyStealthCategory.Ordinary;
        }

        closeAttack.enabled = true;
        closeAttack.label = "Attack 01";
        closeAttack.kind = EnemyAttackKind.Close;
        closeAttack.range = 1f;
        closeAttack.damage = 12;
        closeAttack.cooldown = 1.5f;

        mediumAttack.enabled = true;
        mediumAttack.label = "Attack 02";
        mediumAttack.kind = EnemyAttackKind.Medium;
        mediumAttack.range = 2f;
        mediumAttack.damage = 14;
        mediumAttack.cooldown = 1.8f;

        farAttack.enabled = false;
    }

    /// <summary>
    /// Forces the dormant start at runtime whatever state the inherited Awake left.
    /// </summary>
    protected override void Awake()
    {
        base.Awake();

        // Always sleeping when scene starts
        isAwake = false;
        state = EnemyAIState.Dormant;
    }

    protected override void TickAI()
    {
        if (!isAwake)
        {
            TickDormant();
            return;
        }

        base.TickAI();
    }

    protected override void TickNoTarget()
    {
        if (!isAwake)
        {
            TickDormant();
            return;
        }

        // lostTargetTime is also set on waking, so the 30-second countdown can start from the wake
        // moment. If the target was lost at t=100, the monster idles until t=130 and then heads
        // home.
        if (Time.time < lostTargetTime + returnToChestDelay)
        {
            IdleAwake();
            return;
        }

        state = EnemyAIState.ReturnToChestMode;

        // Walks home until within DestinationTolerance, then goes dormant on the tick it arrives.
        if (Vector3.Distance(transform.position, HomePosition) > DestinationTolerance)
        {
            ReturnHome();
        }
        else
        {
            EnterDormantMode();
        }
    }

    /// <summary>
    /// Runs every tick while asleep, keeping the agent stopped and polling for a player.
    /// </summary>
    private void TickDormant()
    {
        state = EnemyAIState.Dormant;
        StopAgent();
        SetMoving(false);

        Transform candidate = FindPlayerCandidate();

        if (candidate == null)
        {
            return;
        }

        if (!IsTargetAlive(candidate))
        {
            return;
        }

        // When visibility is null, no sight or wakeDistance check is done, so any living candidate
        // wakes the monster.
        if (visibility != null && !visibility.CanSee(transform, candidate, wakeDistance))
        {
            return;
        }

        target = candidate;
        WakeUp();
    }

    private Transform FindPlayerCandidate()
    {
        // Uses EnemyHybridAI's own target detection.
        return FindPlayerTransform();
    }

    private void WakeUp()
    {
        isAwake = true;
        state = EnemyAIState.AwakeIdle;
        // Setting the timestamp here keeps the return countdown from using a time recorded before
        // the monster woke.
        lostTargetTime = Time.time;

        // Connect WakeUp trigger in the chest monster Animator.
        SetTriggerIfExists(wakeUpTriggerName);
    }

    private void IdleAwake()
    {
        state = EnemyAIState.AwakeIdle;
        StopAgent();
        SetMoving(false);
    }

    private void EnterDormantMode()
    {
        // Clearing target as well as isAwake means the next wake needs a new detection in
        // TickDormant.
        isAwake = false;
        target = null;
        state = EnemyAIState.Dormant;

        StopAgent();
        SetMoving(false);

        // Connect ReturnToSleep trigger in the Animator if needed.
        if (!SetTriggerIfExists(returnToSleepTriggerName))
        {
            // If no return trigger exists, force the closed state.
            if (animator != null && !string.IsNullOrWhiteSpace(closedStateName))
            {
                // Plays the closed state on layer 0 from normalized time 0, which snaps the
                // animator straight to its start.
                animator.Play(closedStateName, 0, 0f);
            }
        }
    }
}
