/*
 * Creates the hero, a camera that follows it and a HUD bound to the hero's components, then the
 * scene's crossbow rules, but only in the Hub, the Wilds and the Story. Build stores the player,
 * camera and HUD in the SceneContext, where later rigs such as DialogueRig and NavigationRig read
 * context.Player and context.Hud. The hero is built first because the camera is placed from its
 * position and the HUD and the progress bridge are handed its components. The shooting rules
 * depend only on the scene name and share no state with the rest.
 */
using TheLastPotion.Progress;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Example
{
    /// <summary>The player rig: the hero, the main camera and the HUD.</summary>
    public static class PlayerRig
    {
        /// <summary>Where the hero stands when a scene opens: on the ground (its top is y = 0).</summary>
        public static readonly Vector3 SpawnPosition = new Vector3(0f, 0f, 0f);

        /// <summary>The camera's offset from the hero (TopDownCameraFollow's default).</summary>
        public static readonly Vector3 CameraOffset = new Vector3(0f, 12f, -8f);

        /// <summary>The Wilds' no-shooting zone: x -8..-4, z -2..2 (the arrival at the origin stays outside).</summary>
        public static readonly Vector3 ScoutCampZoneCentre = new Vector3(-6f, 1f, 0f);
        /// <summary>
        /// Used as the size of a BoxCollider on a node placed at ScoutCampZoneCentre, so half of
        /// each axis reaches either way: with centre y = 1 and size 2, the zone spans y 0..2, from
        /// the ground up.
        /// </summary>
        public static readonly Vector3 ScoutCampZoneSize = new Vector3(4f, 2f, 4f);

        /// <summary>
        /// In any other scene it returns at once, so the context's Player, MainCamera and Hud
        /// fields are left as they were.
        /// </summary>
        public static void Build(SceneContext context)
        {
            if (context.SceneName != GameScenes.Hub && context.SceneName != GameScenes.Wilds
                && context.SceneName != GameScenes.Story)
            {
                return;
            }

            // Order matters: BuildCamera uses the player's position and BuildHud calls
            // GetComponent on the player, so both need the finished player object.
            GameObject player = BuildPlayer();
            context.Player = player;
            context.MainCamera = BuildCamera(player.transform);
            context.Hud = BuildHud(player);
            BuildShootingRules(context.SceneName);
        }

        /// <summary>
        /// The Hub is the safe village: its SceneShootingPermission forbids the crossbow (the exits into it carry
        /// the same rule). In the Wilds the wounded scout's corner west of the arrival is a NoShootingZone.
        /// </summary>
        private static void BuildShootingRules(string sceneName)
        {
            // Scenes other than the Hub and the Wilds get no shooting rule object at all.
            if (sceneName == GameScenes.Hub)
            {
                SceneShootingPermission permission = SceneKit.Add<SceneShootingPermission>(SceneKit.Node("Shooting Permission"));
                SceneKit.Set(permission, "allowShooting", false);
            }
            else if (sceneName == GameScenes.Wilds)
            {
                GameObject zone = SceneKit.Node("Scout Camp No Shooting Zone", null, ScoutCampZoneCentre);
                // On the trigger layer that the enemies' and allies' target masks leave out, so
                // their shots pass through this volume.
                zone.layer = EnemyKit.TriggerLayer;
                BoxCollider box = zone.AddComponent<BoxCollider>();
                box.size = ScoutCampZoneSize;
                SceneKit.Add<NoShootingZone>(zone);
            }
        }

        /// <summary>
        /// The animator controller of the hero: the crossbow's "Shoot", the use-item
        /// "UseItem" of PlayerAnimator and the story drink "DrinkPotion"; each trigger is also a state.
        /// </summary>
        private static RuntimeAnimatorController PlayerController()
        {
            // The trigger names must match those the player's components set, and each also gets a
            // state of its own below.
            var controller = new RuntimeAnimatorController("Player",
                new AnimatorControllerParameter("Shoot", AnimatorControllerParameterType.Trigger),
                new AnimatorControllerParameter("UseItem", AnimatorControllerParameterType.Trigger),
                new AnimatorControllerParameter("DrinkPotion", AnimatorControllerParameterType.Trigger));
            // Idle is the only state added with the default flag; the other numbers are passed per
            // state as in EnemyKit's controllers.
            controller.AddState("Idle", 1f, true);
            controller.AddState("Shoot", 0.35f);
            controller.AddState("UseItem", 0.6f);
            controller.AddState("DrinkPotion", 1.5f);
            return controller;
        }

        /// <summary>The crossbow bolt as a prefab asset: ArrowProjectile, a small trigger and a gravity-free body.</summary>
        private static GameObject ArrowPrefab()
        {
            GameObject arrow = SceneKit.Prefab("Arrow");
            // The bolt's own mask below leaves out only this layer, so shots do not hit one
            // another, but objects on the trigger layer are not masked out as they are for enemy
            // shots.
            arrow.layer = EnemyKit.ProjectileLayer;
            CapsuleCollider shaft = arrow.AddComponent<CapsuleCollider>();
            shaft.isTrigger = true;
            // Direction 2 is the Z axis, so the 0.6 m shaft lies along the bolt's forward
            // direction.
            shaft.direction = 2;
            shaft.radius = 0.08f;
            shaft.height = 0.6f;
            Rigidbody body = arrow.AddComponent<Rigidbody>();
            // Kinematic, unlike the enemy projectile prefabs, so forces and collisions do not move
            // it; its motion must be set from code.
            body.isKinematic = true;
            body.useGravity = false;
            ArrowProjectile projectile = SceneKit.Add<ArrowProjectile>(arrow);
            SceneKit.Set(projectile, "targetMask", (LayerMask)~(1 << EnemyKit.ProjectileLayer));
            return arrow;
        }

        private static GameObject BuildPlayer()
        {
            GameObject player = SceneKit.Node("Player", null, SpawnPosition);
            player.tag = "Player";

            Rigidbody body = player.AddComponent<Rigidbody>();
            body.mass = 70f;
            // Frozen rotation keeps the capsule upright when it is pushed by collisions.
            body.constraints = RigidbodyConstraints.FreezeRotation;
            body.interpolation = RigidbodyInterpolation.Interpolate;

            CapsuleCollider capsule = player.AddComponent<CapsuleCollider>();
            capsule.height = 2f;
            capsule.radius = 0.4f;
            // Centre at half the height puts the capsule at y 0..2 above the node, so at
            // SpawnPosition its bottom rests on the ground.
            capsule.center = new Vector3(0f, 1f, 0f);

            Animator animator = player.AddComponent<Animator>();
            animator.runtimeAnimatorController = PlayerController();

            Transform shootPoint = SceneKit.Node("ShootPoint", player.transform).transform;
            // Low enough that the bolt crosses a 0.8 m slime.
            shootPoint.localPosition = new Vector3(0f, 0.6f, 0.75f);

            SceneKit.Add<PlayerInputReader>(player);
            SceneKit.Add<PlayerMovement>(player);
            SceneKit.Add<PlayerAnimator>(player);
            PlayerHealth health = SceneKit.Add<PlayerHealth>(player);
            // PlayerHealth is handed the same rigidbody built above.
            SceneKit.Set(health, "playerRigidbody", body);
            SceneKit.Add<PlayerStealthAbility>(player);
            SceneKit.Add<HealingPotionInventory>(player);
            SceneKit.Add<StoryPotionInventory>(player);

            PlayerCrossbowShooter shooter = SceneKit.Add<PlayerCrossbowShooter>(player);
            // A single-element array; each call of BuildPlayer builds a new bolt prefab asset.
            SceneKit.Set(shooter, "arrowPrefabs", new[] { ArrowPrefab() });
            SceneKit.Set(shooter, "shootPoint", shootPoint);

            SceneKit.Add<PlayerStoryLock>(player);
            // The bridge gets the very health, stealth and crossbow instances added above, so it
            // works on the live components.
            PlayerProgressBridge bridge = SceneKit.Add<PlayerProgressBridge>(player);
            SceneKit.Set(bridge, "playerHealth", health);
            SceneKit.Set(bridge, "stealthAbility", player.GetComponent<PlayerStealthAbility>());
            SceneKit.Set(bridge, "crossbowShooter", shooter);
            return player;
        }

        private static Camera BuildCamera(Transform player)
        {
            // Starting at the player's position plus the offset, (0, 12, -8) for a spawn at the
            // origin, the camera already sits where the follow keeps it, tilted down 55 degrees.
            GameObject cameraObject = SceneKit.Node("Main Camera", null, player.position + CameraOffset);
            cameraObject.tag = "MainCamera";
            cameraObject.transform.rotation = Quaternion.Euler(55f, 0f, 0f);
            Camera camera = cameraObject.AddComponent<Camera>();
            camera.fieldOfView = 50f;
            cameraObject.AddComponent<AudioListener>();

            TopDownCameraFollow follow = SceneKit.Add<TopDownCameraFollow>(cameraObject);
            // Same offset as the starting placement, so the follow does not jump on its first
            // update.
            SceneKit.Set(follow, "target", player);
            SceneKit.Set(follow, "offset", CameraOffset);
            SceneKit.Add<CameraShakeController>(cameraObject);
            return camera;
        }

        private static Canvas BuildHud(GameObject player)
        {
            // This canvas is the one later rigs reach through context.Hud to add the interaction
            // prompt and the minimap.
            Canvas hud = SceneKit.Canvas("HUD", 10);
            Transform root = hud.transform;

            RectTransform healthPanel = SceneKit.Panel(root, "HealthPanel");
            // Health and stealth bars run from 0 to 1 and start full, so they show a fraction
            // rather than raw points.
            Slider healthSlider = SceneKit.Slider(healthPanel, "HealthBar", 0f, 1f, 1f);
            TextMeshProUGUI healthText = SceneKit.Text(healthPanel, "HealthText");
            Slider abilitySlider = SceneKit.Slider(healthPanel, "StealthBar", 0f, 1f, 1f);
            TextMeshProUGUI abilityText = SceneKit.Text(healthPanel, "StealthText");

            PlayerHUDUI hudUi = SceneKit.Add<PlayerHUDUI>(hud.gameObject);
            SceneKit.Set(hudUi, "playerHealth", player.GetComponent<PlayerHealth>());
            SceneKit.Set(hudUi, "stealthAbility", player.GetComponent<PlayerStealthAbility>());
            SceneKit.Set(hudUi, "healthSlider", healthSlider);
            SceneKit.Set(hudUi, "healthText", healthText);
            SceneKit.Set(hudUi, "abilitySlider", abilitySlider);
            SceneKit.Set(hudUi, "abilityText", abilityText);

            RectTransform inventoryPanel = SceneKit.Panel(root, "InventoryPanel");
            TextMeshProUGUI arrowsText = SceneKit.Text(inventoryPanel, "ArrowsText");
            TextMeshProUGUI goldText = SceneKit.Text(inventoryPanel, "GoldText");
            TextMeshProUGUI questTitle = SceneKit.Text(inventoryPanel, "QuestTitleText");

            GameObject storySlot = SceneKit.Node("StoryPotionSlot", inventoryPanel);
            Image storySlotImage = SceneKit.Image(storySlot.transform, "StoryPotionIcon");

            // Four quest indicators and four healing potion slots, named from 1: i = 0 gives
            // "QuestDone1" and "HealingPotion1".
            var questIndicators = new Image[4];
            var potionSlots = new Image[4];
            for (int i = 0; i < 4; i++)
            {
                questIndicators[i] = SceneKit.Image(inventoryPanel, "QuestDone" + (i + 1));
                potionSlots[i] = SceneKit.Image(inventoryPanel, "HealingPotion" + (i + 1));
            }

            Image potionIcon = SceneKit.Image(inventoryPanel, "HealingPotionIcon");
            TextMeshProUGUI potionCount = SceneKit.Text(inventoryPanel, "HealingPotionCount");

            PlayerInventoryUI inventoryUi = SceneKit.Add<PlayerInventoryUI>(hud.gameObject);
            SceneKit.Set(inventoryUi, "crossbowShooter", player.GetComponent<PlayerCrossbowShooter>());
            SceneKit.Set(inventoryUi, "arrowsText", arrowsText);
            SceneKit.Set(inventoryUi, "goldText", goldText);
            SceneKit.Set(inventoryUi, "storyPotionSlotImage", storySlotImage);
            SceneKit.Set(inventoryUi, "storyPotionSlotRoot", storySlot);
            SceneKit.Set(inventoryUi, "emptyStoryPotionSlotSprite", SceneKit.BlankSprite("Empty Potion Slot"));
            // Four sprites in the same order as the quests 0..3 that NavigationRig's note lists:
            // Sir Edric, Eliara, Rowan, then the final one.
            SceneKit.Set(inventoryUi, "questPotionSprites", new[]
            {
                SceneKit.BlankSprite("Sir Edric Potion"), SceneKit.BlankSprite("Eliara Potion"),
                SceneKit.BlankSprite("Rowan Potion"), SceneKit.BlankSprite("Final Potion")
            });
            SceneKit.Set(inventoryUi, "completedQuestIndicators", questIndicators);
            SceneKit.Set(inventoryUi, "healingPotionMainIcon", potionIcon);
            SceneKit.Set(inventoryUi, "healingPotionSlots", potionSlots);
            SceneKit.Set(inventoryUi, "healingPotionCountText", potionCount);
            SceneKit.Set(inventoryUi, "currentQuestTitleText", questTitle);
            return hud;
        }
    }
}
