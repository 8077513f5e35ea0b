using UnityEngine;

namespace Example
{
    /// <summary>
    /// Enemies, allies and loot of the Wilds, the combat scene the Hub's exit leads to. The player arrives at the
    /// origin; the camps lie 20 m and more to the north (no patrol comes within a detect radius of the arrival) and
    /// the chest mimic 20 m to the east; the companions start beside the arrival and follow the player; a wounded
    /// scout waits there.
    /// </summary>
    public static class CombatRig
    {
        public static void Build(SceneContext context)
        {
            if (context.SceneName != GameScenes.Wilds)
            {
                return;
            }

            GameObject gold = EnemyKit.PickupPrefab("Gold Pickup", LootPickupType.Gold, 10);
            GameObject arrows = EnemyKit.PickupPrefab("Arrow Bundle", LootPickupType.Arrows, 6);
            GameObject potion = EnemyKit.PickupPrefab("Healing Potion Pickup", LootPickupType.HealingPotion, 1);

            Transform enemies = SceneKit.Node("Enemies").transform;

            GameObject orc = SceneKit.Node("Orc Brute", enemies, new Vector3(0f, 0f, 20f));
            EnemyKit.Character<OrcClubAI>(orc, EnemyKit.Controller("OrcClub", "Attack", "Hit", "Death"), 60, CombatFaction.Enemy, 2f, 0.55f);
            EnemyKit.LootDropper(orc, EnemyKit.Drop(gold, LootPickupType.Gold, 1f, 1, 2));

            GameObject minion = SceneKit.Node("Skeleton Minion", enemies, new Vector3(8f, 0f, 22f));
            EnemyKit.Character<SkeletonMinionAI>(minion, EnemyKit.Controller("SkeletonMinion", "Attack", "Hit", "Death"), 40, CombatFaction.Enemy);
            EnemyKit.LootDropper(minion, EnemyKit.Drop(arrows, LootPickupType.Arrows));

            GameObject slime = SceneKit.Node("Slime", enemies, new Vector3(-8f, 0f, 22f));
            EnemyKit.Character<SlimeAI>(slime, EnemyKit.Controller("Slime", "AttackClose", "AttackMedium", "Hit", "Death"), 30, CombatFaction.Enemy, 0.8f, 0.4f);
            EnemyKit.LootDropper(slime, EnemyKit.Drop(gold, LootPickupType.Gold, 0.5f), EnemyKit.Drop(arrows, LootPickupType.Arrows, 0.5f));

            GameObject mage = SceneKit.Node("Orc Mage", enemies, new Vector3(-13f, 0f, 26f));
            OrcMageAI mageAi = EnemyKit.Character<OrcMageAI>(mage, EnemyKit.Controller("OrcMage", "Attack", "Hit", "Death"), 45, CombatFaction.Enemy);
            EnemyKit.Attack(mageAi, "farAttack").projectilePrefab = EnemyKit.ProjectilePrefab<EnemyProjectile>("Orc Fireball");
            EnemyKit.LootDropper(mage, EnemyKit.Drop(potion, LootPickupType.HealingPotion));

            GameObject warrior = SceneKit.Node("Skeleton Warrior", enemies, new Vector3(13f, 0f, 27f));
            SceneKit.Node("Crossbow_Hand", warrior.transform).SetActive(false);
            SceneKit.Node("Crossbow_Run", warrior.transform);
            SkeletonWarriorAI warriorAi = EnemyKit.Character<SkeletonWarriorAI>(warrior, EnemyKit.Controller("SkeletonWarrior", "Attack", "Hit", "Death"), 50, CombatFaction.Enemy);
            EnemyKit.Attack(warriorAi, "farAttack").projectilePrefab = EnemyKit.ProjectilePrefab<EnemyProjectile>("Skeleton Bolt");
            EnemyKit.LootDropper(warrior, EnemyKit.Drop(arrows, LootPickupType.Arrows, 1f, 1, 2));

            GameObject beholder = SceneKit.Node("Beholder", enemies, new Vector3(0f, 0f, 36f));
            EnemyKit.Beholder(beholder);
            EnemyKit.LootDropper(beholder, EnemyKit.Drop(gold, LootPickupType.Gold, 1f, 2, 3), EnemyKit.Drop(potion, LootPickupType.HealingPotion));

            GameObject chest = SceneKit.Node("Chest Mimic", enemies, new Vector3(18f, 0f, -10f));
            EnemyKit.Character<ChestMonsterAI>(chest, EnemyKit.ControllerStartingIn("ChestMonster", "Sleep", "WakeUp", "AttackClose", "AttackMedium", "Hit", "Death"),
                70, CombatFaction.Enemy, 1.1f, 0.6f);
            EnemyKit.LootDropper(chest, EnemyKit.Drop(gold, LootPickupType.Gold, 1f, 3, 4), EnemyKit.Drop(potion, LootPickupType.HealingPotion));

            Transform companions = SceneKit.Node("Companions").transform;
            // Each companion's homePoint is where it starts, carried by the camera, which follows the player without
            // turning: the companion keeps to its side of the player and never walks into the player.
            Transform follow = context.MainCamera.transform;

            GameObject rowan = SceneKit.Node("Rowan", companions, new Vector3(-3f, 0f, -3f));
            RowanAllyAI rowanAi = EnemyKit.Character<RowanAllyAI>(rowan, EnemyKit.Controller("Rowan", "AttackClose", "AttackMedium", "Hit", "Knockdown"), 120, CombatFaction.Player);
            SceneKit.Set(rowanAi, "homePoint", SceneKit.Node("Rowan Follow Point", follow, rowan.transform.position).transform);

            GameObject eliara = SceneKit.Node("Eliara", companions, new Vector3(3f, 0f, -3f));
            GameObject castPoint = SceneKit.Node("CastPoint", eliara.transform);
            castPoint.transform.localPosition = new Vector3(0f, 1.4f, 0.5f);
            EliaraAllyAI eliaraAi = EnemyKit.Character<EliaraAllyAI>(eliara, EnemyKit.Controller("Eliara", "Cast", "Hit", "Knockdown"), 100, CombatFaction.Player);
            SceneKit.Set(eliaraAi, "projectileSpawnPoint", castPoint.transform);
            SceneKit.Set(eliaraAi, "homePoint", SceneKit.Node("Eliara Follow Point", follow, eliara.transform.position).transform);
            EnemyKit.Attack(eliaraAi, "farAttack").projectilePrefab = EnemyKit.ProjectilePrefab<AllyProjectile>("Eliara Fireball");

            // A camp NPC with no AI: its body is kept from being shoved.
            GameObject scout = SceneKit.Node("Wounded Scout", companions, new Vector3(-5f, 0f, 2f));
            CapsuleCollider scoutBody = scout.AddComponent<CapsuleCollider>();
            scoutBody.center = new Vector3(0f, 0.9f, 0f);
            scout.AddComponent<Rigidbody>();
            SceneKit.Add<NpcPushProtection>(scout);
        }
    }
}
