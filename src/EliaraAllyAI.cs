/// <summary>
/// Sets editor defaults for a ranged caster ally that can reposition, fires one Fireball projectile
/// through the far attack using a single Cast trigger, and stops 5.5 units out within the 10-unit
/// range; close and medium attacks are disabled.
/// </summary>
public sealed class EliaraAllyAI : AlliedNpcAI
{
    protected override void Reset()
    {
        base.Reset();
        canReposition = true;
        useDualAttackTriggers = false;
        attackParameter = "Cast";
        stoppingDistance = 5.5f;
        closeAttack.enabled = false;
        mediumAttack.enabled = false;
        farAttack.enabled = true;
        farAttack.label = "Fireball";
        farAttack.kind = EnemyAttackKind.Far;
        farAttack.range = 10f;
        farAttack.damage = 8;
        farAttack.cooldown = 2.1f;
        farAttack.damageDelay = 0.58f;
        farAttack.duration = 1f;
        farAttack.useProjectile = true;
        farAttack.projectileCount = 1;
        farAttack.projectileSpreadAngle = 0f;
        farAttack.projectileSpawnForwardOffset = 0.65f;
        farAttack.projectileSpeed = 13f;
    }
}
