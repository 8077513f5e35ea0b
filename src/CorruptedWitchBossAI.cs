/*
 * Configures a ranged caster boss in its editor defaults. It plays an introduction and then waits
 * for an outside AllowCombat call before fighting. Its only attack is an 11-unit fireball driven
 * by a single Cast trigger. It keeps about 6 units away and can reposition.
 */
using UnityEngine;

public sealed class CorruptedWitchBossAI : ConsequenceBossAI
{
    protected override void Reset()
    {
        base.Reset();

        startWithIntroduction = true;
        waitForExternalCombatStart = true;
        canPatrol = false;
        canReposition = true;
        useDualAttackTriggers = false;
        attackParameter = "Cast";

        detectRadius = 13f;
        leashRadius = 18f;
        stoppingDistance = 6f;

        closeAttack.enabled = false;
        mediumAttack.enabled = false;

        farAttack.enabled = true;
        farAttack.label = "Fireball";
        farAttack.kind = EnemyAttackKind.Far;
        farAttack.range = 11f;
        farAttack.damage = 14;
        farAttack.cooldown = 2.4f;
        farAttack.damageDelay = 0.58f;
        farAttack.duration = 1.1f;
        farAttack.useProjectile = true;
        farAttack.projectileCount = 1;
        farAttack.projectileSpreadAngle = 0f;
        farAttack.projectileSpawnForwardOffset = 0.75f;
        farAttack.projectileSpeed = 12f;
    }
}
