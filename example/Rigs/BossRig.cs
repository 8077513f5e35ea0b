using UnityEngine;

namespace Example
{
    /// <summary>
    /// The bosses as their scene objects and prefabs hold them: the Twisted Knight of the consequence encounter and
    /// the Player-Shadow of the final battle, each with the EnemySummoner profiles its AI asks for.
    /// </summary>
    public static class BossRig
    {
        /// <summary>A Twisted Knight boss in the scene, inactive until the encounter reveals it.</summary>
        public static GameObject ConsequenceBoss(string name, Vector3 position, Transform parent)
        {
            return ConsequenceBoss<TwistedKnightBossAI>(name, position, parent);
        }

        /// <summary>
        /// A consequence boss of that kind (knight, hunter, witch) in the scene, inactive: its body, the animator
        /// parameters the boss AIs set, a fireball for a caster, and an EnemySummoner whose "default" brings slimes.
        /// </summary>
        public static GameObject ConsequenceBoss<T>(string name, Vector3 position, Transform parent) where T : ConsequenceBossAI
        {
            GameObject boss = SceneKit.Node(name, parent, position);
            EnemySummoner summoner = boss.AddComponent<EnemySummoner>();
            SceneKit.Set(summoner, "profiles", new[] { Profile("default", EnemyKit.SlimePrefab(), 3) });
            T ai = EnemyKit.Character<T>(boss,
                EnemyKit.Controller(name, "Attack", "HeavyAttack", "Cast", "Hit", "Death", "Introduction", "Summon"),
                320, CombatFaction.Enemy, 2.4f, 0.7f);
            SceneKit.Set(ai, "enemySummoner", summoner);
            EnemyAttackSettings far = EnemyKit.Attack(ai, "farAttack");
            if (far.enabled && far.useProjectile)
            {
                far.projectilePrefab = EnemyKit.ProjectilePrefab<EnemyProjectile>(name + " Fireball");
            }

            boss.SetActive(false);
            return boss;
        }

        /// <summary>The Player-Shadow archer boss as a prefab asset, with its arrows and phase summons.</summary>
        public static GameObject ShadowBossPrefab()
        {
            GameObject shadow = SceneKit.Prefab("PlayerShadowBoss");
            GameObject spawnPoint = SceneKit.Node("ProjectileSpawnPoint", shadow.transform);
            spawnPoint.transform.localPosition = new Vector3(0f, 1.3f, 0.5f);

            GameObject slime = EnemyKit.SlimePrefab();
            GameObject beholder = EnemyKit.BeholderPrefab();
            EnemySummoner summoner = shadow.AddComponent<EnemySummoner>();
            SceneKit.Set(summoner, "profiles", new[]
            {
                Profile("shadow_phase_1_slimes", slime, 3),
                Profile("shadow_phase_2_beholder", beholder, 1),
                new EnemySummoner.Profile
                {
                    id = "shadow_phase_3_mixed",
                    enemies = new[] { Entry(slime, 2), Entry(beholder, 1) }
                }
            });

            PlayerShadowBossAI ai = EnemyKit.Character<PlayerShadowBossAI>(shadow,
                EnemyKit.Controller("PlayerShadow", "Shoot", "ChargedShoot", "Hit", "Death", "Introduction", "Summon"),
                240, CombatFaction.Enemy);
            SceneKit.Set(ai, "enemySummoner", summoner);
            SceneKit.Set(ai, "projectileSpawnPoint", spawnPoint.transform);
            EnemyKit.Attack(ai, "farAttack").projectilePrefab = EnemyKit.ProjectilePrefab<EnemyProjectile>("Shadow Arrow");
            EnemyKit.Attack(ai, "chargedAttack").projectilePrefab = EnemyKit.ChargedProjectilePrefab("Shadow Charged Arrow", 10, 2.5f);
            return shadow;
        }

        private static EnemySummoner.Profile Profile(string id, GameObject prefab, int count)
        {
            return new EnemySummoner.Profile { id = id, enemies = new[] { Entry(prefab, count) } };
        }

        private static EnemySummoner.Entry Entry(GameObject prefab, int count)
        {
            return new EnemySummoner.Entry { prefab = prefab, count = count };
        }
    }
}
