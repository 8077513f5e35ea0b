/*
 * Slime variant of the hybrid enemy with the Slime stealth category, short close and medium ranges
 * (0.9 and 1.2) and lower damage. Its stoppingDistance of 0.9 matches its close range.
 */
using UnityEngine;

public class SlimeAI : EnemyHybridAI
{
    protected override void Reset()
    {
        base.Reset();

        patrolRadius=10f;
        detectRadius=8f;
        leashRadius=14f;
        stoppingDistance=0.9f;

        if(visibility!=null)
        {
            visibility.StealthCategory=EnemyStealthCategory.Slime;
        }

        closeAttack.enabled=true;
        closeAttack.label="Attack 01";
        closeAttack.kind=EnemyAttackKind.Close;
        closeAttack.range=0.9f;
        closeAttack.damage=8;

        mediumAttack.enabled=true;
        mediumAttack.label="Attack 02";
        mediumAttack.kind=EnemyAttackKind.Medium;
        mediumAttack.range=1.2f;
        mediumAttack.damage=10;
    }
}
