/*
 * Sets inspector defaults for an enemy that patrols and has both close and medium melee attacks,
 * with dual attack triggers on and the far attack off. Base Reset runs first, so these values
 * override the generic defaults.
 */
using UnityEngine;

/// <summary>
/// Универсальный тип 1: гибрид ближней и средней атаки.
/// </summary>
public class EnemyHybridAI : EnemyAIBase
{
    protected override void Reset()
    {
        base.Reset();

        canPatrol=true;
        canReposition=false;
        useDualAttackTriggers=true;

        patrolRadius=10f;
        detectRadius=9f;
        leashRadius=14f;
        stoppingDistance=1.5f;

        closeAttack.enabled=true;
        closeAttack.kind=EnemyAttackKind.Close;
        closeAttack.range=1.1f;
        closeAttack.damage=10;
        closeAttack.useProjectile=false;

        mediumAttack.enabled=true;
        mediumAttack.kind=EnemyAttackKind.Medium;
        mediumAttack.range=2.0f;
        mediumAttack.damage=12;
        mediumAttack.useProjectile=false;

        farAttack.enabled=false;
    }
}
