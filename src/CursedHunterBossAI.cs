/// <summary>
/// Configures a large melee boss with two swings, Attack and HeavyAttack, and no ranged attack.
/// ConfigureBossCombatProfile runs on every Awake and raises the ranges, buffers and hit-sphere
/// size to at least the listed values, so a saved prefab with smaller numbers still reaches this
/// far. Reset writes the same numbers as editor defaults. Both methods set the same trigger names
/// so they agree whichever one last touched the component.
/// </summary>
public sealed class CursedHunterBossAI : ConsequenceBossAI
{
    protected override void ConfigureBossCombatProfile()
    {
        attackCloseParameter = "Attack";
        attackMediumParameter = "HeavyAttack";

        // Combined with the inherited reach test, the close swing lands up to 2.5 + 0.75 + 2 =
        // 5.25 units and the heavy swing up to 3.8 + 0.75 + 2 = 6.55.
        ApplyLargeMeleeBossRanges(
            closeRange: 2.5f,
            mediumRange: 3.8f,
            desiredStoppingDistance: 2.0f,
            rangeBuffer: 0.75f,
            acquireBuffer: 1.4f,
            meleeHitRadius: 2.0f,
            meleeHitForwardOffset: 1.7f
        );
    }

    protected override void Reset()
    {
        base.Reset();

        startWithIntroduction = true;
        waitForExternalCombatStart = true;
        canPatrol = false;
        canReposition = false;
        useDualAttackTriggers = true;

        detectRadius = 11f;
        leashRadius = 18f;
        stoppingDistance = 2f;
        attackRangeBuffer = 0.75f;
        closeCombatAcquireBuffer = 1.4f;
        bossMeleeHitRadius = 2f;
        bossMeleeHitForwardOffset = 1.7f;

        attackCloseParameter = "Attack";
        attackMediumParameter = "HeavyAttack";

        closeAttack.enabled = true;
        closeAttack.label = "Melee Attack";
        closeAttack.kind = EnemyAttackKind.Close;
        closeAttack.range = 2.5f;
        closeAttack.damage = 14;
        closeAttack.cooldown = 1.35f;
        closeAttack.damageDelay = 0.28f;
        closeAttack.useProjectile = false;

        mediumAttack.enabled = true;
        mediumAttack.label = "Heavy Attack";
        mediumAttack.kind = EnemyAttackKind.Medium;
        mediumAttack.range = 3.8f;
        mediumAttack.damage = 22;
        mediumAttack.cooldown = 2.8f;
        mediumAttack.damageDelay = 0.42f;
        mediumAttack.useProjectile = false;

        farAttack.enabled = false;
    }
}
