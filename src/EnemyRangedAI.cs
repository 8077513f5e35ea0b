/*
 * Sets inspector defaults for a non-patrolling shooter that repositions and uses only its far
 * attack, firing one unspread projectile. The stoppingDistance of 6 keeps it well inside its
 * 10-unit attack range.
 */
using UnityEngine;

/// <summary>
/// Тип 3: коллеги, которые стреляют.
/// Дистанционные враги стараются удержать дистанцию от игрока.
/// </summary>
public class EnemyRangedAI : EnemyAIBase
{
    protected override void Reset()
    {
        base.Reset();

        canPatrol=false;
        canReposition=true;
        useDualAttackTriggers=false;

        detectRadius=12f;
        leashRadius=16f;
        stoppingDistance=6f;

        closeAttack.enabled=false;
        mediumAttack.enabled=false;

        farAttack.enabled=true;
        farAttack.kind=EnemyAttackKind.Far;
        farAttack.range=10f;
        farAttack.damage=10;
        farAttack.cooldown=2f;
        farAttack.useProjectile=true;
        farAttack.projectileCount=1;
        farAttack.projectileSpreadAngle=0f;
    }
}
