/*
 * Drives a friendly NPC that fights enemies, built on EnemyHybridAI: it targets the nearest living
 * enemy-faction health holder within allyTargetRadius, and each TickAI follows a fixed priority of
 * hit-lock, threat evasion, leash return, idle, attack, spacing, aiming and chasing. Evasion looks
 * for enemies that are mid-attack on this ally and moves to the best-scored NavMesh point, while
 * spacing either retreats from the target or strafes around it. Two timestamps,
 * nextThreatEvasionTime and nextSpacingMoveTime, throttle these moves, and evasion pushes the
 * spacing timestamp back. Direct hits and projectiles are tagged with the Player faction, and
 * lethal damage can end in a knockdown instead of the base death.
 */
using UnityEngine;
using UnityEngine.AI;

public abstract class AlliedNpcAI : EnemyHybridAI
{
    [Header("Ally Targeting")]
    [SerializeField] protected float allyTargetRadius = 14f;
    [SerializeField] protected bool knockdownInsteadOfDeath = true;
    [SerializeField] protected string knockdownParameter = "Knockdown";
    /// <summary>
    /// When set, only health holders whose EnemyVisibility reports IsConsequenceEnemy are targeted,
    /// and the Enemy faction check is skipped.
    /// </summary>
    [SerializeField] protected bool targetOnlyConsequenceEnemies;

    [Header("Ally Combat Movement")]
    [SerializeField] private bool useCombatSpacing = true;
    /// <summary>
    /// Retreat triggers only below this distance, and only when the far attack is an enabled
    /// projectile attack.
    /// </summary>
    [SerializeField, Min(0f)] private float retreatDistance = 3.25f;
    [SerializeField, Min(0f)] private float retreatStepDistance = 2.25f;
    [SerializeField, Min(0f)] private float strafeStepDistance = 1.35f;
    /// <summary>
    /// Minimum gap between spacing attempts; it also applies after a failed NavMesh sample, so a
    /// blocked ally does not resample on every tick.
    /// </summary>
    [SerializeField, Min(0.1f)] private float spacingMoveInterval = 1.25f;
    [SerializeField, Min(0.1f)] private float spacingNavMeshSampleDistance = 2f;

    [Header("Ally Threat Evasion")]
    [SerializeField] private bool useThreatEvasion = true;
    [SerializeField] private bool interruptOwnAttackForEvasion = true;
    [SerializeField, Min(0.1f)] private float incomingAttackAwarenessRadius = 9f;
    [SerializeField, Min(0f)] private float incomingAttackDangerPadding = 0.85f;
    [SerializeField, Min(0.1f)] private float threatEvasionStepDistance = 2.35f;
    [SerializeField, Min(0.1f)] private float threatEvasionCooldown = 0.9f;
    [SerializeField, Min(0.1f)] private float threatEvasionNavMeshSampleDistance = 2.25f;

    /// <summary>
    /// Time.time stamps before which spacing and evasion moves are skipped; evasion can push the
    /// spacing stamp later.
    /// </summary>
    private float nextSpacingMoveTime;
    private float nextThreatEvasionTime;
    /// <summary>
    /// Sign applied to the sideways strafe vector; it flips on every strafe, so consecutive strafes
    /// alternate sides.
    /// </summary>
    private int strafeDirection = 1;

    /// <summary>
    /// Editor defaults: allies do not patrol or reposition, stay in the scene after death and use
    /// an empty player tag; subclasses call this first and then adjust.
    /// </summary>
    protected override void Reset()
    {
        base.Reset();
        canPatrol = false;
        canReposition = false;
        destroyAfterDeath = false;
        playerTag = string.Empty;
    }

    protected override void RefreshTarget()
    {
        // The current target is kept while it is alive and in range, and lostTargetTime is
        // refreshed so the base memory logic does not drop it.
        if (target != null && IsTargetAlive(target) && DistanceToTransform(target) <= allyTargetRadius)
        {
            lostTargetTime = Time.time;
            return;
        }

        // Otherwise the scene is rescanned; if nothing qualifies, the target becomes null and
        // lostTargetTime keeps its old value.
        target = FindNearestEnemyTarget();
        if (target != null)
        {
            lostTargetTime = Time.time;
        }
    }

    protected override void TickAI()
    {
        RefreshTarget();

        // While being hit, the ally only retargets.
        if (state == EnemyAIState.Hit)
        {
            return;
        }

        // During an attack only evasion may run, and it can cancel the attack when
        // interruptOwnAttackForEvasion is on.
        if (state == EnemyAIState.Attack)
        {
            TryUseThreatEvasion();
            return;
        }

        // Leaving the leash area drops the target and calls ReturnHome before any combat decision
        // is made.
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

        // Evasion outranks attacking, so an incoming hit is dodged even when an attack is ready.
        if (TryUseThreatEvasion())
        {
            return;
        }

        float distance = DistanceToTarget();
        // A retreat blocks starting an attack this tick; for example, at distance 2 with
        // retreatDistance 3.25, a projectile ally steps away instead of firing.
        bool shouldRetreat = ShouldRetreatFromTarget(distance);
        if (!shouldRetreat && TryGetReadyAttack(distance, out EnemyAttackSettings readyAttack))
        {
            StartAttack(readyAttack);
            return;
        }

        if (TryUseCombatSpacing(distance, shouldRetreat))
        {
            return;
        }

        // Reached only when no spacing move was made; it falls through to aiming and finally to
        // chasing.
        if (ShouldHoldPositionToAim(distance))
        {
            AimAtTargetInPlace();
            return;
        }

        ChaseTarget();
    }

    /// <summary>
    /// Visibility is reduced to a liveness check, with no distance or line-of-sight test here.
    /// </summary>
    protected override bool CanSeeTarget(Transform candidate)
    {
        return IsTargetAlive(candidate);
    }

    /// <summary>
    /// Remembered targets are kept only while alive and inside allyTargetRadius, matching
    /// RefreshTarget.
    /// </summary>
    protected override bool CanKeepRememberedTarget(Transform candidate)
    {
        return IsTargetAlive(candidate) && DistanceToTransform(candidate) <= allyTargetRadius;
    }

    private bool ShouldRetreatFromTarget(float distance)
    {
        return useCombatSpacing &&
               target != null &&
               IsProjectileAttack(farAttack) &&
               farAttack != null &&
               farAttack.enabled &&
               distance < retreatDistance;
    }

    /// <summary>
    /// Picks a short NavMesh move: straight away from the target when retreating, or sideways when
    /// the target is within the close-combat acquire radius plus DestinationTolerance. At any other
    /// distance it returns false so the caller can aim or chase.
    /// </summary>
    private bool TryUseCombatSpacing(float distance, bool forceRetreat)
    {
        if (!useCombatSpacing ||
            target == null ||
            agent == null ||
            !agent.enabled ||
            !agent.isOnNavMesh ||
            Time.time < nextSpacingMoveTime)
        {
            return false;
        }

        Vector3 moveDirection;
        float stepDistance;

        if (forceRetreat)
        {
            // Flattened away vector; its length does not matter because it is normalized before
            // sampling.
            moveDirection = transform.position - target.position;
            moveDirection.y = 0f;
            stepDistance = retreatStepDistance;
        }
        else if (distance <= GetCloseCombatAcquireRadius() + DestinationTolerance)
        {
            Vector3 toTarget = target.position - transform.position;
            toTarget.y = 0f;
            if (toTarget.sqrMagnitude <= 0.0001f)
            {
                toTarget = transform.forward;
            }

            // Cross(up, toTarget) is the horizontal perpendicular: for a target straight ahead on
            // +Z it yields +X, and a strafeDirection of -1 gives -X.
            moveDirection = Vector3.Cross(Vector3.up, toTarget.normalized) * strafeDirection;
            strafeDirection *= -1;
            stepDistance = strafeStepDistance;
        }
        else
        {
            return false;
        }

        // Covers an ally and target at the same spot, giving a step straight back.
        if (moveDirection.sqrMagnitude <= 0.0001f)
        {
            moveDirection = -transform.forward;
        }

        // NavMesh.SamplePosition snaps the desired point onto the NavMesh within
        // spacingNavMeshSampleDistance; a failure still arms the interval.
        if (!NavMesh.SamplePosition(
            transform.position + moveDirection.normalized * stepDistance,
            out NavMeshHit hit,
            spacingNavMeshSampleDistance,
            NavMesh.AllAreas))
        {
            nextSpacingMoveTime = Time.time + spacingMoveInterval;
            return false;
        }

        nextSpacingMoveTime = Time.time + spacingMoveInterval;
        CancelPatrolWait();
        state = EnemyAIState.Chase;
        ResumeAgent();
        // A small stopping distance makes the agent actually reach the short step point.
        agent.stoppingDistance = 0.15f;
        SetMoving(true);
        return SetAgentDestination(hit.position);
    }

    /// <summary>
    /// Runs only when off cooldown on an enabled agent that is on the NavMesh. It finds an enemy
    /// attacking this ally, picks an escape point, cancels any attack of its own and moves there in
    /// the Reposition state, returning what SetAgentDestination reports.
    /// </summary>
    private bool TryUseThreatEvasion()
    {
        if (!useThreatEvasion ||
            Time.time < nextThreatEvasionTime ||
            agent == null ||
            !agent.enabled ||
            !agent.isOnNavMesh)
        {
            return false;
        }

        if (state == EnemyAIState.Attack && !interruptOwnAttackForEvasion)
        {
            return false;
        }

        if (!TryFindIncomingAttackThreat(out EnemyAIBase threat))
        {
            return false;
        }

        if (!TryFindThreatEvasionPoint(threat, out Vector3 evasionPoint))
        {
            // A threat with no usable escape point is retried after half the cooldown, which is
            // 0.45 s with the default 0.9.
            nextThreatEvasionTime = Time.time + threatEvasionCooldown * 0.5f;
            return false;
        }

        InterruptAttackForEvasion();
        nextThreatEvasionTime = Time.time + threatEvasionCooldown;
        // Delays spacing by at least 0.25 s so a spacing step does not replace the evasion
        // destination right away.
        nextSpacingMoveTime = Mathf.Max(nextSpacingMoveTime, Time.time + 0.25f);

        CancelPatrolWait();
        state = EnemyAIState.Reposition;
        ResumeAgent();
        agent.stoppingDistance = 0.1f;
        SetMoving(true);
        return SetAgentDestination(evasionPoint);
    }

    private bool TryFindIncomingAttackThreat(out EnemyAIBase threat)
    {
        threat = null;

        // The current target is checked first; only then are all EnemyAIBase objects scanned, and
        // the first match in their unsorted order wins.
        EnemyAIBase targetOwner = target != null ? target.GetComponentInParent<EnemyAIBase>() : null;
        if (IsIncomingAttackThreat(targetOwner))
        {
            threat = targetOwner;
            return true;
        }

        EnemyAIBase[] enemies = FindObjectsByType<EnemyAIBase>(FindObjectsSortMode.None);
        for (int i = 0; i < enemies.Length; i++)
        {
            EnemyAIBase enemy = enemies[i];
            if (!IsIncomingAttackThreat(enemy))
            {
                continue;
            }

            threat = enemy;
            return true;
        }

        return false;
    }

    /// <summary>
    /// An enemy counts only if it is mid-attack, its Target sits under this ally, and it lies
    /// inside an awareness radius derived from its active attack range.
    /// </summary>
    private bool IsIncomingAttackThreat(EnemyAIBase enemy)
    {
        if (enemy == null ||
            enemy == this ||
            !enemy.IsPerformingAttack ||
            enemy.Target == null)
        {
            return false;
        }

        AlliedNpcAI enemyTargetAlly = enemy.Target.GetComponentInParent<AlliedNpcAI>();
        if (enemyTargetAlly != this)
        {
            return false;
        }

        float distance = Vector3.Distance(transform.position, enemy.transform.position);
        float enemyAttackRange = Mathf.Max(0f, enemy.ActiveAttackRange);
        // Projectile attacks use at least incomingAttackAwarenessRadius (range 10 gives max(9,
        // 10.85) = 10.85); melee uses the larger of the attack range or this ally's close-combat
        // radius, each plus the padding.
        float awarenessRadius = enemy.ActiveAttackUsesProjectile
            ? Mathf.Max(incomingAttackAwarenessRadius, enemyAttackRange + incomingAttackDangerPadding)
            : Mathf.Max(enemyAttackRange + incomingAttackDangerPadding, GetCloseCombatAcquireRadius() + incomingAttackDangerPadding);

        return distance <= awarenessRadius;
    }

    /// <summary>
    /// Tries five directions (away, two diagonals, both sides) at threatEvasionStepDistance. It
    /// keeps candidates that snap onto the NavMesh, stay in the leash, are clear and have a
    /// complete path, then returns the best-scored one. When none qualify, point stays at the
    /// current position and the result is false.
    /// </summary>
    private bool TryFindThreatEvasionPoint(EnemyAIBase threat, out Vector3 point)
    {
        point = transform.position;
        if (threat == null)
        {
            return false;
        }

        Vector3 away = transform.position - threat.transform.position;
        away.y = 0f;
        if (away.sqrMagnitude <= 0.0001f)
        {
            away = -transform.forward;
        }

        away.Normalize();
        Vector3 side = Vector3.Cross(Vector3.up, away).normalized;
        if (side.sqrMagnitude <= 0.0001f)
        {
            side = transform.right;
        }

        Vector3[] directions =
        {
            away,
            (away + side).normalized,
            (away - side).normalized,
            side,
            -side
        };

        float currentDistance = Vector3.Distance(transform.position, threat.transform.position);
        float bestScore = float.NegativeInfinity;
        bool found = false;

        for (int i = 0; i < directions.Length; i++)
        {
            Vector3 direction = directions[i];
            if (direction.sqrMagnitude <= 0.0001f)
            {
                continue;
            }

            direction.Normalize();
            Vector3 candidate = transform.position + direction * threatEvasionStepDistance;
            if (!NavMesh.SamplePosition(candidate, out NavMeshHit hit, threatEvasionNavMeshSampleDistance, NavMesh.AllAreas))
            {
                continue;
            }

            if (!IsWithinLeash(hit.position) || !IsNavigationPointClear(hit.position) || !HasCompletePathTo(hit.position))
            {
                continue;
            }

            float improvement = Vector3.Distance(hit.position, threat.transform.position) - currentDistance;
            float towardAwayBonus = Vector3.Dot((hit.position - transform.position).normalized, away);
            // Distance gained weighs twice as much as alignment with the away direction: with the
            // threat 3 units off and ignoring NavMesh snapping, a straight-away step of 2.35
            // scores 2.35*2 + 1 = 5.7, while a pure side step reaches about 3.81 and scores about
            // 1.62.
            float score = improvement * 2f + towardAwayBonus;
            // The strict comparison keeps the earlier direction on ties, so the away direction
            // beats later candidates with equal scores.
            if (score <= bestScore)
            {
                continue;
            }

            bestScore = score;
            point = hit.position;
            found = true;
        }

        return found;
    }

    /// <summary>
    /// Stops the running attack coroutine and clears the attack state and every attack trigger, so
    /// a trigger left set cannot start the cancelled attack animation later.
    /// </summary>
    private void InterruptAttackForEvasion()
    {
        if (attackRoutine != null)
        {
            StopCoroutine(attackRoutine);
            attackRoutine = null;
        }

        activeAttack = null;
        attackDamageApplied = false;
        ResetTriggerIfExists(attackParameter);
        ResetTriggerIfExists(attackCloseParameter);
        ResetTriggerIfExists(attackMediumParameter);
        ResetTriggerIfExists(attackFarParameter);
    }

    /// <summary>
    /// Prefers a HealthComponent and sends a DamageInfo with the Player faction, the target
    /// position as hit point and the direction from this ally; otherwise it falls back to
    /// IDamageable with only the amount. Returns false when the target is dead or has no receiver.
    /// </summary>
    protected override bool DealDirectDamage(EnemyAttackSettings attack)
    {
        if (target == null || attack == null || !IsTargetAlive(target))
        {
            return false;
        }

        HealthComponent targetHealth = target.GetComponentInParent<HealthComponent>();
        if (targetHealth != null)
        {
            targetHealth.TakeDamage(new DamageInfo(
                attack.damage,
                gameObject,
                CombatFaction.Player,
                target.position,
                target.position - transform.position));
            return true;
        }

        IDamageable targetDamageable = target.GetComponentInParent<IDamageable>();
        if (targetDamageable == null)
        {
            return false;
        }

        targetDamageable.TakeDamage(attack.damage);
        return true;
    }

    protected override bool SpawnProjectileVolley(EnemyAttackSettings attack)
    {
        if (attack.projectilePrefab == null || target == null || !IsTargetAlive(target))
        {
            return false;
        }

        PlayRandomOneShot(shootSounds);

        // Without a spawn point, the shot starts 1.1 units up and 0.4 units forward of the ally.
        Transform spawner = projectileSpawnPoint != null ? projectileSpawnPoint : transform;
        Vector3 spawnPoint = projectileSpawnPoint != null
            ? projectileSpawnPoint.position
            : transform.position + Vector3.up * 1.1f + transform.forward * 0.4f;
        Vector3 targetAimPoint = GetTargetAimPoint(target);
        Vector3 direction = !aimProjectilesAtTarget && projectileSpawnPoint != null && useProjectileSpawnForward
            ? projectileSpawnPoint.forward
            : targetAimPoint - spawnPoint;
        // Clamping y to no lower than -0.1 before normalizing keeps computed shots from diving
        // steeply into the ground.
        if (projectileSpawnPoint == null || !useProjectileSpawnForward)
        {
            direction.y = Mathf.Max(direction.y, -0.1f);
        }

        direction = direction.sqrMagnitude > 0.0001f ? direction.normalized : spawner.forward;

        // The origin may be moved here, so with aimProjectilesAtTarget the direction is recomputed
        // from the new origin.
        spawnPoint = GetSafeProjectileOrigin(spawnPoint, direction, attack);
        if (aimProjectilesAtTarget)
        {
            Vector3 directionToTarget = targetAimPoint - spawnPoint;
            direction = directionToTarget.sqrMagnitude > 0.0001f ? directionToTarget.normalized : direction;
        }

        // At least one projectile is fired; each copy is turned by its spread rotation and tagged
        // with the Player faction.
        int projectileCount = Mathf.Max(1, attack.projectileCount);
        for (int i = 0; i < projectileCount; i++)
        {
            Vector3 spreadDirection = GetSpreadRotation(i, projectileCount, attack.projectileSpreadAngle) * direction;
            Quaternion spawnRotation = Quaternion.LookRotation(spreadDirection, Vector3.up) *
                                       Quaternion.Euler(attack.projectileRotationOffsetEuler);
            EnemyProjectile projectile = Instantiate(attack.projectilePrefab, spawnPoint, spawnRotation);
            projectile.Initialize(
                transform,
                CombatFaction.Player,
                spreadDirection,
                attack.damage,
                attack.projectileSpeed);
        }

        return true;
    }

    /// <summary>
    /// With knockdown enabled, the ally is marked dead and stopped without the base death path: its
    /// target and attack triggers are cleared and knockdownParameter fires instead.
    /// </summary>
    protected override void HandleDeath(DamageInfo damageInfo)
    {
        if (!knockdownInsteadOfDeath)
        {
            base.HandleDeath(damageInfo);
            return;
        }

        isDead = true;
        state = EnemyAIState.Dead;
        target = null;
        CancelPatrolWait();
        StopAgent();
        StopRigidbodyForDeath();
        SetMoving(false);
        ResetTriggerIfExists(attackParameter);
        ResetTriggerIfExists(attackCloseParameter);
        ResetTriggerIfExists(attackMediumParameter);
        ResetTriggerIfExists(attackFarParameter);
        SetTriggerIfExists(knockdownParameter);
    }

    private Transform FindNearestEnemyTarget()
    {
        HealthComponent[] healthComponents = FindObjectsByType<HealthComponent>(FindObjectsSortMode.None);
        Transform nearest = null;
        // The best distance starts at the radius squared, so only health holders within
        // allyTargetRadius can win; because of <=, a later entry at equal distance replaces an
        // earlier one.
        float nearestSqr = allyTargetRadius * allyTargetRadius;

        foreach (HealthComponent health in healthComponents)
        {
            if (health == null || health.IsDead)
            {
                continue;
            }

            // Skips this ally's own health and anything under a CombatTargetIgnore.
            if (health.transform == transform)
            {
                continue;
            }

            if (health.GetComponentInParent<CombatTargetIgnore>() != null)
            {
                continue;
            }

            if (targetOnlyConsequenceEnemies)
            {
                if (health.GetComponent<EnemyVisibility>() == null || !health.GetComponent<EnemyVisibility>().IsConsequenceEnemy)
                {
                    continue;
                }
            }
            else if (health.Faction != CombatFaction.Enemy)
            {
                continue;
            }

            float sqr = (health.transform.position - transform.position).sqrMagnitude;
            if (sqr <= nearestSqr)
            {
                nearest = health.transform;
                nearestSqr = sqr;
            }
        }

        return nearest;
    }
}
