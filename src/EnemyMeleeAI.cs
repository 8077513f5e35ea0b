using UnityEngine;

/// <summary>
/// Тип 2: рядовые ближники.
/// Остаются на месте, пока игрок не подойдет к ним к паттрулируют рядом.
/// </summary>
public class EnemyMeleeAI : EnemyAIBase
{
    /// <summary>
    /// Melee preset: a single close attack, and both other slots are switched off so only the close
    /// band can fire.
    /// </summary>
    protected override void Reset()
    {
        base.Reset();

        // Patrols near its post until the player enters the 8-unit detect radius.
        canPatrol=true;
        canReposition=false;
        useDualAttackTriggers=false;

        patrolRadius=10f;
        detectRadius=8f;
        leashRadius=14f;
        stoppingDistance=1f;

        closeAttack.enabled=true;
        closeAttack.kind=EnemyAttackKind.Close;
        closeAttack.range=1.2f;
        closeAttack.damage=10;
        closeAttack.useProjectile=false;

        mediumAttack.enabled=false;
        farAttack.enabled=false;
    }
}
