/// <summary>
/// Sets editor defaults for a melee ally with two enabled attacks, a quick 1.35-unit strike and a
/// slower 2-unit heavy hit with a 2.6 s cooldown, using dual attack triggers and stopping 1.25
/// units from the target.
/// </summary>
public sealed class RowanAllyAI : AlliedNpcAI
{
    protected override void Reset()
    {
        base.Reset();
        useDualAttackTriggers = true;
        stoppingDistance = 1.25f;
        closeAttack.enabled = true;
        closeAttack.label = "Melee";
        closeAttack.kind = EnemyAttackKind.Close;
        closeAttack.range = 1.35f;
        closeAttack.damage = 8;
        closeAttack.cooldown = 1.2f;
        closeAttack.damageDelay = 0.28f;
        closeAttack.useProjectile = false;

        mediumAttack.enabled = true;
        mediumAttack.label = "Heavy Attack";
        mediumAttack.kind = EnemyAttackKind.Medium;
        mediumAttack.range = 2f;
        mediumAttack.damage = 10;
        mediumAttack.cooldown = 2.6f;
        mediumAttack.damageDelay = 0.4f;
        mediumAttack.useProjectile = false;

        farAttack.enabled = false;
    }
}
