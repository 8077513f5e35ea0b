/*
 * Melee boss with a close Attack and a medium-range HeavyAttack, each on its own animator trigger
 * through dual attack triggers. It waits for an introduction and an external combat start, and
 * neither patrols nor repositions.
 */
using UnityEngine;

/// <summary>
/// Рыцарь-босс: вблизи — обычная атака (Attack), на средней дистанции — тяжелый удар (HeavyAttack).
/// </summary>
public sealed class TwistedKnightBossAI:ConsequenceBossAI
{
    protected override void ConfigureBossCombatProfile()
    {
        attackCloseParameter="Attack";
        attackMediumParameter="HeavyAttack";
        // These seven numbers are the same values Reset assigns below (ranges 2.8 and 4.2,
        // stopping 2.2, buffers 0.8 and 1.5, hit radius 2.2, forward offset 1.9), so change both
        // places together.
        ApplyLargeMeleeBossRanges(2.8f,4.2f,2.2f,0.8f,1.5f,2.2f,1.9f);
    }
    protected override void Reset()
    {
        base.Reset();

        startWithIntroduction=true;
        waitForExternalCombatStart=true;
        canPatrol=false;
        canReposition=false;
        useDualAttackTriggers=true;

        detectRadius=10f;
        leashRadius=18f;
        stoppingDistance=2.2f;

        attackRangeBuffer=0.8f;
        closeCombatAcquireBuffer=1.5f;
        bossMeleeHitRadius=2.2f;
        bossMeleeHitForwardOffset=1.9f;

        // These trigger names are also set in ConfigureBossCombatProfile.
        attackCloseParameter="Attack";
        attackMediumParameter="HeavyAttack";

        closeAttack.enabled=true;
        closeAttack.label="Melee Attack";
        closeAttack.kind=EnemyAttackKind.Close;
        closeAttack.range=2.8f;
        closeAttack.damage=16;
        closeAttack.cooldown=1.6f;
        closeAttack.damageDelay=0.32f;
        closeAttack.useProjectile=false;

        mediumAttack.enabled=true;
        mediumAttack.label="Heavy Attack";
        mediumAttack.kind=EnemyAttackKind.Medium;
        mediumAttack.range=4.2f;
        mediumAttack.damage=24;
        mediumAttack.cooldown=3.5f;
        mediumAttack.damageDelay=0.48f;
        mediumAttack.useProjectile=false;

        farAttack.enabled=false;
    }
}
