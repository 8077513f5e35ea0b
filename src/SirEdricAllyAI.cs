/// <summary>
/// Sets editor defaults for a melee ally with one attack, a 1.45-unit strike for 8 damage every
/// 1.35 s, using one trigger and stopping 1.35 units away.
/// </summary>
public sealed class SirEdricAllyAI : AlliedNpcAI
{
    protected override void Reset()
    {
        base.Reset();
        useDualAttackTriggers = false;
        stoppingDistance = 1.35f;
        closeAttack.enabled = true;
        closeAttack.label = "Melee";
        closeAttack.kind = EnemyAttackKind.Close;
        closeAttack.range = 1.45f;
        closeAttack.damage = 8;
        closeAttack.cooldown = 1.35f;
        closeAttack.damageDelay = 0.3f;
        closeAttack.useProjectile = false;
        mediumAttack.enabled = false;
        farAttack.enabled = false;
    }
}
