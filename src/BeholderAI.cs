/*
 * Gives this enemy a three-shot fireball fan in place of its single far projectile attack, while
 * its other attacks use the inherited routine. Each shot goes through the same cycle. The enemy
 * turns toward the target with a yaw offset, plays its sound and animation, waits damageDelay,
 * turns again, spawns one fireball rotated by the same offset, then waits out the rest of the
 * attack duration and the animation release. After the third shot it waits fireballRecoveryDelay,
 * clears the shared attack fields and picks Chase or Idle.
 */
using System.Collections;
using UnityEngine;

public class BeholderAI : EnemyHybridAI
{
    [Header("Beholder Fireball Sequence")]
    [SerializeField] private bool useTripleFireballAttack = true;
    [SerializeField] private float fireballSideAngle = 10f;
    [SerializeField] private float fireballRecoveryDelay = 0.35f;

    /// <summary>
    /// Unity calls Reset when the component is added or reset in the Inspector. Close attack is
    /// turned off, so the enemy fights with the 2.4 melee swing or the 10-unit fireball, and holds
    /// at 4 units.
    /// </summary>
    protected override void Reset()
    {
        base.Reset();

        patrolRadius = 10f;
        detectRadius = 12f;
        leashRadius = 16f;
        stoppingDistance = 4f;
        canPatrol = true;
        canReposition = true;
        useDualAttackTriggers = true;

        if (visibility != null)
        {
            visibility.StealthCategory = EnemyStealthCategory.Ordinary;
        }

        closeAttack.enabled = false;

        mediumAttack.enabled = true;
        mediumAttack.kind = EnemyAttackKind.Medium;
        mediumAttack.range = 2.4f;
        mediumAttack.damage = 12;
        mediumAttack.cooldown = 1.8f;
        mediumAttack.damageDelay = 0.35f;
        mediumAttack.duration = 1.1f;
        mediumAttack.useProjectile = false;

        farAttack.enabled = true;
        farAttack.label = "Fireball";
        farAttack.kind = EnemyAttackKind.Far;
        farAttack.range = 10f;
        farAttack.damage = 12;
        farAttack.cooldown = 2.5f;
        farAttack.damageDelay = 0.35f;
        farAttack.duration = 1f;
        farAttack.useProjectile = true;
        farAttack.projectileCount = 1;
        farAttack.projectileSpreadAngle = 0f;
        farAttack.projectileSpawnForwardOffset = 0.45f;
    }

    protected override IEnumerator AttackRoutine(EnemyAttackSettings attack)
    {
        // Only the far projectile attack takes the fan path. Any other attack, or the far attack
        // with the triple mode off, runs the inherited routine once and ends.
        if (!useTripleFireballAttack ||
            attack != farAttack ||
            !IsProjectileAttack(attack))
        {
            yield return base.AttackRoutine(attack);
            yield break;
        }

        // Halts the navigation agent so every shot of the fan is fired from one spot.
        state = EnemyAIState.Attack;
        attackDamageApplied = false;
        StopAgent();
        SetMoving(false);

        // Shots go left, centre, right, since a negative yaw about world up turns left in Unity.
        // With the default 10 the offsets are -10, 0 and 10 degrees.
        float[] yawOffsets =
        {
            -fireballSideAngle,
            0f,
            fireballSideAngle
        };

        for (int i = 0; i < yawOffsets.Length; i++)
        {
            // Checked before each shot because the target can die or disappear during the previous
            // shot's waits.
            if (isDead || target == null || !IsTargetAlive(target))
            {
                HandleTargetLostOrDead();
                yield break;
            }

            FaceFireballDirection(yawOffsets[i]);
            PlayRandomOneShot(attackSounds);
            PlayAttackAnimation(attack);

            // With the default settings each shot waits 0.35 s here and 0.65 s after spawning, so
            // three shots plus the 0.35 s recovery take at least 3.35 s.
            yield return WaitDuringAttack(
                Mathf.Max(0f, attack.damageDelay),
                false
            );

            // A second check after the wind-up, so no fireball is spawned at a target lost during
            // the delay.
            if (target == null || !IsTargetAlive(target))
            {
                HandleTargetLostOrDead();
                yield break;
            }

            // Aims again because the target may have moved during the damageDelay wait.
            FaceFireballDirection(yawOffsets[i]);
            SpawnFireballWithYawOffset(attack, yawOffsets[i]);

            // Clamped so a damageDelay longer than duration gives zero wait instead of a negative
            // one. For example, 0.58 and 0.5 give 0.
            float remainingTime = Mathf.Max(
                0f,
                attack.duration - attack.damageDelay
            );

            yield return WaitDuringAttack(remainingTime, false);

            string attackStateName = GetAttackStateName(attack);
            yield return WaitForAttackAnimationToRelease(attackStateName);
        }

        if (fireballRecoveryDelay > 0f)
        {
            yield return WaitDuringAttack(fireballRecoveryDelay, false);
        }

        // This branch never reaches the inherited routine's ending, so it clears activeAttack,
        // attackDamageApplied and attackRoutine itself.
        activeAttack = null;
        attackDamageApplied = false;
        attackRoutine = null;

        if (!isDead)
        {
            state = target != null
                ? EnemyAIState.Chase
                : EnemyAIState.Idle;
        }
    }

    /// <summary>
    /// Turns only around the vertical axis: the aim vector's height is dropped before building the
    /// rotation. If the target is within 0.01 units horizontally, the rotation is left as it is,
    /// because LookRotation needs a non-zero direction. For a target due north and an offset of 10,
    /// the enemy ends facing 10 degrees east of north.
    /// </summary>
    private void FaceFireballDirection(float yawOffset)
    {
        if (target == null || !IsTargetAlive(target))
        {
            return;
        }

        Vector3 targetAimPoint = GetTargetAimPoint(target);
        Vector3 lookDirection = targetAimPoint - transform.position;
        lookDirection.y = 0f;

        if (lookDirection.sqrMagnitude <= 0.0001f)
        {
            return;
        }

        Quaternion baseRotation = Quaternion.LookRotation(
            lookDirection.normalized,
            Vector3.up
        );

        transform.rotation = baseRotation * Quaternion.Euler(0f, yawOffset, 0f);
    }

    /// <summary>
    /// Returns false and spawns nothing when the prefab or a living target is missing. The aim
    /// keeps its vertical part, so the fireball can climb or drop toward the target's aim point.
    /// Only the yaw offset is added, around world up.
    /// </summary>
    private bool SpawnFireballWithYawOffset(
        EnemyAttackSettings attack,
        float yawOffset)
    {
        if (attack == null ||
            attack.projectilePrefab == null ||
            target == null ||
            !IsTargetAlive(target))
        {
            return false;
        }

        // Used only as the fallback forward direction when the spawn point sits on the aim point.
        Transform spawnTransform = projectileSpawnPoint != null
            ? projectileSpawnPoint
            : transform;

        // Without a spawn point, the fireball starts 1.1 units above the pivot and 0.4 units ahead
        // of it.
        Vector3 spawnPosition = projectileSpawnPoint != null
            ? projectileSpawnPoint.position
            : transform.position +
              Vector3.up * 1.1f +
              transform.forward * 0.4f;

        Vector3 baseDirection = GetTargetAimPoint(target) - spawnPosition;

        Vector3 fireDirection = baseDirection.sqrMagnitude > 0.0001f
            ? baseDirection.normalized
            : spawnTransform.forward;

        // Turning about world up keeps the shot's pitch, so a 10-degree offset moves it sideways
        // without changing its elevation.
        fireDirection = Quaternion.AngleAxis(
            yawOffset,
            Vector3.up
        ) * fireDirection;

        fireDirection = fireDirection.sqrMagnitude > 0.0001f
            ? fireDirection.normalized
            : transform.forward;

        // The origin is adjusted after the final direction is known, so the adjustment sees the
        // rotated shot.
        spawnPosition = GetSafeProjectileOrigin(
            spawnPosition,
            fireDirection,
            attack
        );

        PlayRandomOneShot(shootSounds);

        // The prefab's rotation offset is applied after aiming, in the projectile's own local
        // frame.
        Quaternion projectileRotation =
            Quaternion.LookRotation(fireDirection, Vector3.up) *
            Quaternion.Euler(attack.projectileRotationOffsetEuler);

        EnemyProjectile projectile = Instantiate(
            attack.projectilePrefab,
            spawnPosition,
            projectileRotation
        );

        projectile.Initialize(
            transform,
            CombatFaction.Enemy,
            fireDirection,
            attack.damage,
            attack.projectileSpeed
        );

        return true;
    }
}
