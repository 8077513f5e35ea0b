/*
 * Fireball-casting ranged variant with Ordinary stealth category and more damage than the base
 * shooter. Its longer cooldown and damage delay, and the 1.6 spawn offset, place the fireball well
 * ahead of the caster.
 */
using UnityEngine;

public class OrcMageAI : EnemyRangedAI
{
    protected override void Reset()
    {
        base.Reset();

        detectRadius=12f;
        leashRadius=16f;
        stoppingDistance=6f;
        canPatrol=false;
        canReposition=true;

        if(visibility!=null)
        {
            visibility.StealthCategory=EnemyStealthCategory.Ordinary;
        }

        farAttack.label="Fireball";
        farAttack.range=10f;
        farAttack.damage=12;
        farAttack.cooldown=2.4f;
        farAttack.damageDelay=0.4f;
        farAttack.projectileCount=1;
        farAttack.projectileSpreadAngle=0f;
        farAttack.projectileSpawnForwardOffset=1.6f;
        farAttack.projectileSpeed=12f;
    }
}
