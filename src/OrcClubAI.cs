/*
 * Club-wielding melee variant: it moves its stealth category to OrcClub and gives its single close
 * attack longer reach, more damage and a slower cooldown.
 */
using UnityEngine;

public class OrcClubAI : EnemyMeleeAI
{
    protected override void Reset()
    {
        base.Reset();

        patrolRadius=10f;
        detectRadius=8f;
        leashRadius=14f;
        stoppingDistance=1.1f;

        if(visibility!=null)
        {
            visibility.StealthCategory=EnemyStealthCategory.OrcClub;
        }

        closeAttack.label="Club Hit";
        closeAttack.range=1.3f;
        closeAttack.damage=14;
        closeAttack.cooldown=1.8f;
        closeAttack.duration=1.0f;
    }
}
