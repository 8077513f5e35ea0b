/*
 * Crossbow-shooting ranged variant that swaps two hand-held crossbow objects: one shown while
 * attacking, the other at all other times. Awake resolves the objects by inspector reference or
 * child name and shows the movement one. AttackRoutine wraps the base routine, showing the
 * shooting crossbow first and restoring the movement one afterwards unless the enemy died.
 * HandleDeath restores the movement crossbow before the base death handling runs. Reset configures
 * a three-bolt spread volley.
 */
using System.Collections;
using UnityEngine;

/// <summary>
/// Скелет-воин: стреляет из арбалета.
/// Вне атаки в руке показывается mesh Crossbow_Run.
/// Во время атаки показывается mesh Crossbow_Hand.
/// </summary>
public class SkeletonWarriorAI : EnemyRangedAI
{
    [Header("Crossbow Visuals")]
    [SerializeField] private GameObject shootingCrossbowObject;
    [SerializeField] private GameObject movementCrossbowObject;
    [SerializeField] private string shootingCrossbowName="Crossbow_Hand";
    [SerializeField] private string movementCrossbowName="Crossbow_Run";

    protected override void Awake()
    {
        base.Awake();

        // References left empty in the inspector are filled in by name lookup before the first
        // visual swap.
        ResolveCrossbowVisuals();
        ShowMovementCrossbow();
    }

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

        farAttack.label="Crossbow Volley";
        farAttack.range=11f;
        farAttack.damage=10;
        farAttack.cooldown=2.2f;
        farAttack.damageDelay=0.14f;
        farAttack.projectileCount=3;
        farAttack.projectileSpreadAngle=30f;
        farAttack.projectileRotationOffsetEuler=new Vector3(-90f,0f,0f);
        farAttack.projectileSpawnForwardOffset=0.6f;
        farAttack.projectileSpeed=18f;
    }

    protected override IEnumerator AttackRoutine(EnemyAttackSettings attack)
    {
        ShowShootingCrossbow();

        // Nesting the base coroutine keeps the crossbow swap wrapped around the whole base attack,
        // including its early exits.
        yield return base.AttackRoutine(attack);

        // If the enemy died mid-attack, HandleDeath has already restored the movement crossbow.
        if(!isDead)
        {
            ShowMovementCrossbow();
        }
    }

    protected override void HandleDeath(DamageInfo damageInfo)
    {
        ShowMovementCrossbow();

        base.HandleDeath(damageInfo);
    }

    private void ResolveCrossbowVisuals()
    {
        if(shootingCrossbowObject==null)
        {
            shootingCrossbowObject=FindChildGameObject(shootingCrossbowName);
        }

        if(movementCrossbowObject==null)
        {
            movementCrossbowObject=FindChildGameObject(movementCrossbowName);
        }
    }

    private GameObject FindChildGameObject(string childName)
    {
        if(string.IsNullOrWhiteSpace(childName))
        {
            return null;
        }

        // Inactive children are included because one crossbow is always hidden; the first exact,
        // case-sensitive name match wins.
        Transform[] transforms=GetComponentsInChildren<Transform>(true);

        for(int i=0;i<transforms.Length;i++)
        {
            if(transforms[i].name==childName)
            {
                return transforms[i].gameObject;
            }
        }

        return null;
    }

    private void ShowShootingCrossbow()
    {
        SetCrossbowVisuals(true);
    }

    private void ShowMovementCrossbow()
    {
        SetCrossbowVisuals(false);
    }

    private void SetCrossbowVisuals(bool shooting)
    {
        if(shootingCrossbowObject!=null)
        {
            shootingCrossbowObject.SetActive(shooting);
        }

        // When both references point to one object, only the shooting branch drives it, so it
        // shows during attacks and hides otherwise.
        if(movementCrossbowObject!=null && movementCrossbowObject!=shootingCrossbowObject)
        {
            movementCrossbowObject.SetActive(!shooting);
        }
    }
}
