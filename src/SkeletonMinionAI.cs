/*
 * Sword-wielding melee variant that uses the SkeletonMinion stealth category and a slightly longer
 * reach and shorter cooldown for its single close attack.
 */
using UnityEngine;

public class SkeletonMinionAI : EnemyMeleeAI
{
    protected override void Reset()
    {
        base.Reset();

        patrolRadius=10f;
        detectRadius=8f;
        leashRadius=14f;
        stoppingDistance=1f;

        if(visibility!=null)
        {
            visibility.StealthCategory=EnemyStealthCategory.SkeletonMinion;
        }

        closeAttack.label="Sword Slash";
        closeAttack.range=1.15f;
        closeAttack.damage=10;
        closeAttack.cooldown=1.4f;
    }
}
