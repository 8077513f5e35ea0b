using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.AI;

namespace Example
{
    /// <summary>
    /// The combatants' shared build: body (collider, kinematic rigidbody, agent, health, visibility), an animator
    /// controller declaring the parameters the AI sets, and the prefab assets (enemies, projectiles, pickups).
    /// </summary>
    public static class EnemyKit
    {
        /// <summary>
        /// The project's layer for projectiles. Every projectile's target mask leaves it out, so the shots of one
        /// volley, spawned together, do not hit one another.
        /// </summary>
        public const int ProjectileLayer = 8;

        /// <summary>
        /// Unity's built-in "Ignore Raycast" layer. Every trigger volume lies on it and the enemies' and allies'
        /// target masks leave it out, so their shots pass through the volumes.
        /// </summary>
        public const int TriggerLayer = 2;

        static EnemyKit()
        {
            LayerMask.SetLayerName(ProjectileLayer, "Projectile");
        }

        /// <summary>An animator controller with the movement parameters plus these triggers, each also a state.</summary>
        public static RuntimeAnimatorController Controller(string name, params string[] triggers)
        {
            return ControllerStartingIn(name, "Idle", triggers);
        }

        /// <summary>As above with the given default state first.</summary>
        public static RuntimeAnimatorController ControllerStartingIn(string name, string defaultState, params string[] triggers)
        {
            var parameters = new List<AnimatorControllerParameter>
            {
                new AnimatorControllerParameter("Speed", AnimatorControllerParameterType.Float),
                new AnimatorControllerParameter("IsMoving", AnimatorControllerParameterType.Bool)
            };
            foreach (string trigger in triggers)
            {
                parameters.Add(new AnimatorControllerParameter(trigger, AnimatorControllerParameterType.Trigger));
            }

            var controller = new RuntimeAnimatorController(name, parameters.ToArray());
            controller.AddState(defaultState, 1f, true);
            foreach (string trigger in triggers)
            {
                controller.AddState(trigger, 0.8f);
            }

            return controller;
        }

        /// <summary>
        /// A character root with the parts every AI here reads (animator, capsule body, kinematic rigidbody,
        /// NavMeshAgent, HealthComponent of the faction, EnemyVisibility), then the AI added with its preset.
        /// </summary>
        public static T Character<T>(GameObject root, RuntimeAnimatorController controller, int maxHealth,
            CombatFaction faction, float height = 1.8f, float radius = 0.45f) where T : EnemyAIBase
        {
            Body(root, controller, maxHealth, faction, height, radius);
            return SceneKit.Add<T>(root);
        }

        public static void Body(GameObject root, RuntimeAnimatorController controller, int maxHealth,
            CombatFaction faction, float height = 1.8f, float radius = 0.45f)
        {
            Animator animator = root.AddComponent<Animator>();
            animator.runtimeAnimatorController = controller;

            CapsuleCollider body = root.AddComponent<CapsuleCollider>();
            body.height = height;
            body.radius = radius;
            body.center = new Vector3(0f, height * 0.5f, 0f);

            Rigidbody rigidbody = root.AddComponent<Rigidbody>();
            rigidbody.isKinematic = true;
            rigidbody.useGravity = false;

            root.AddComponent<NavMeshAgent>();

            HealthComponent health = root.AddComponent<HealthComponent>();
            SceneKit.Set(health, "maxHealth", maxHealth);
            SceneKit.Set(health, "currentHealth", maxHealth);
            SceneKit.Set(health, "faction", faction);

            root.AddComponent<EnemyVisibility>();
        }

        /// <summary>A slime as a prefab asset (summons and the wilds' small fry).</summary>
        public static GameObject SlimePrefab()
        {
            GameObject slime = SceneKit.Prefab("Slime");
            Character<SlimeAI>(slime, Controller("Slime", "AttackClose", "AttackMedium", "Hit", "Death"), 30, CombatFaction.Enemy, 0.8f, 0.4f);
            return slime;
        }

        /// <summary>A beholder as a prefab asset with its fireball prefab.</summary>
        public static GameObject BeholderPrefab()
        {
            GameObject beholder = SceneKit.Prefab("Beholder");
            Beholder(beholder);
            return beholder;
        }

        public static void Beholder(GameObject root)
        {
            BeholderAI ai = Character<BeholderAI>(root, Controller("Beholder", "AttackMedium", "Hit", "Death"), 80, CombatFaction.Enemy, 1.6f, 0.6f);
            Attack(ai, "farAttack").projectilePrefab = ProjectilePrefab<EnemyProjectile>("Beholder Fireball");
        }

        /// <summary>An attack slot of an AI, to set what its preset leaves to the scene (its projectile).</summary>
        public static EnemyAttackSettings Attack(EnemyAIBase ai, string slot)
        {
            return (EnemyAttackSettings)SceneKit.Get(ai, slot);
        }

        /// <summary>A projectile prefab asset on the projectile layer: a trigger sphere moved by its rigidbody.</summary>
        public static T ProjectilePrefab<T>(string name) where T : EnemyProjectile
        {
            GameObject shot = SceneKit.Prefab(name);
            shot.layer = ProjectileLayer;
            SphereCollider collider = shot.AddComponent<SphereCollider>();
            collider.radius = 0.2f;
            collider.isTrigger = true;
            Rigidbody rigidbody = shot.AddComponent<Rigidbody>();
            rigidbody.useGravity = false;
            T projectile = SceneKit.Add<T>(shot);
            SceneKit.Set(projectile, "targetMask", (LayerMask)~LayerMask.GetMask("Projectile", "Ignore Raycast"));
            return projectile;
        }

        public static ChargedEnemyProjectile ChargedProjectilePrefab(string name, int explosionDamage, float explosionRadius)
        {
            ChargedEnemyProjectile projectile = ProjectilePrefab<ChargedEnemyProjectile>(name);
            SceneKit.Set(projectile, "explosionDamage", explosionDamage);
            SceneKit.Set(projectile, "explosionRadius", explosionRadius);
            return projectile;
        }

        /// <summary>A loot pickup prefab asset: trigger sphere, resting rigidbody, LootPickup of the type and amount.</summary>
        public static GameObject PickupPrefab(string name, LootPickupType type, int amount)
        {
            GameObject pickup = SceneKit.Prefab(name);
            pickup.layer = TriggerLayer;
            SphereCollider trigger = pickup.AddComponent<SphereCollider>();
            trigger.isTrigger = true;
            trigger.radius = 0.9f;
            pickup.AddComponent<Rigidbody>();
            LootPickup loot = SceneKit.Add<LootPickup>(pickup);
            SceneKit.Set(loot, "pickupType", type);
            SceneKit.Set(loot, "amount", amount);
            return pickup;
        }

        /// <summary>One loot table row of EnemyLootDropper (its row type is private to it, as in the inspector).</summary>
        public static object Drop(GameObject pickupPrefab, LootPickupType type, float chance = 1f, int minDrops = 1, int maxDrops = 1)
        {
            object entry = Activator.CreateInstance(DropEntryType, true);
            SceneKit.Set(entry, "debugName", pickupPrefab.name);
            SceneKit.Set(entry, "pickupPrefabs", new[] { pickupPrefab });
            SceneKit.Set(entry, "pickupType", type);
            SceneKit.Set(entry, "chance", chance);
            SceneKit.Set(entry, "minDrops", minDrops);
            SceneKit.Set(entry, "maxDrops", maxDrops);
            return entry;
        }

        public static void LootDropper(GameObject enemy, params object[] drops)
        {
            EnemyLootDropper dropper = SceneKit.Add<EnemyLootDropper>(enemy);
            Array table = Array.CreateInstance(DropEntryType, drops.Length);
            for (int i = 0; i < drops.Length; i++)
            {
                table.SetValue(drops[i], i);
            }

            SceneKit.Set(dropper, "drops", table);
        }

        private static Type DropEntryType => typeof(EnemyLootDropper).GetNestedType("LootDropEntry", BindingFlags.NonPublic);
    }
}
