/*
 * Builds the story content of two scenes from code. In the hub it places Tessa as a walking guide
 * and a black-screen intro that holds a reference to her. In the story scene it builds one boss
 * health bar shared by the consequence encounter with Sir Edric and the final shadow encounter.
 * Build picks the content by scene name, then creates nodes through SceneKit and passes each
 * component its references by field name. Several components point at each other both ways, so
 * such a reference is set only after both objects exist. Events are wired with UnityEvent
 * listeners, and most effects come from a helper that leaves particle systems idle.
 */
using TMPro;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Events;
using UnityEngine.UI;

namespace Example
{
    /// <summary>The intro, Tessa's tour, the consequence encounter and the final battle.</summary>
    public static class StoryRig
    {
        // Hub: Tessa's stand, her three tour stops and her reading spot, on the far side from the save point.
        public static readonly Vector3 TessaStart = new Vector3(-4f, 0f, 2f);
        /// <summary>
        /// Each tour stop sits 1 closer to the origin on x than its station in ProgressRig:
        /// alchemist -8 versus -7, blacksmith -12 versus -11. Both stops are 3 toward -z.
        /// </summary>
        public static readonly Vector3 AlchemistStop = new Vector3(-7f, 0f, -3f);
        public static readonly Vector3 BlacksmithStop = new Vector3(-11f, 0f, -3f);
        public static readonly Vector3 CampStop = new Vector3(-8f, 0f, 6f);
        public static readonly Vector3 ReadingSpot = new Vector3(-12f, 0f, 7f);

        // Story: the consequence encounter ahead of the spawn (+z), the final one to its right (+x) past Rowan's delivery
        // point; the exit back is behind (-z).
        public static readonly Vector3 ConsequenceCenter = new Vector3(0f, 0f, 12f);
        /// <summary>
        /// The ally stands 3 past the encounter centre on z (15 versus 12) and 1.5 to +x. The boss
        /// and slimes are placed by offsets from this point.
        /// </summary>
        public static readonly Vector3 AllyPosition = new Vector3(1.5f, 0f, 15f);
        /// <summary>
        /// The final centre at x = 14 lies beyond Rowan's delivery point at x = 8. The shadow
        /// spawns 4 further out, at x = 18.
        /// </summary>
        public static readonly Vector3 FinalCenter = new Vector3(14f, 0f, 0f);
        public static readonly Vector3 ShadowSpawn = new Vector3(18f, 0f, 0f);

        /// <summary>
        /// In the hub, Tessa is built before the intro because the intro needs her guide. In the
        /// story scene, one presentation goes to both encounters, so they share one boss bar.
        /// </summary>
        public static void Build(SceneContext context)
        {
            switch (context.SceneName)
            {
                case GameScenes.Hub:
                    TessaHubGuide tessa = Tessa(context);
                    Intro(context, tessa);
                    break;
                case GameScenes.Story:
                    BossEncounterPresentation presentation = BossPresentation();
                    ConsequenceEncounter(context, presentation);
                    FinalEncounter(context, presentation);
                    break;
            }
        }

        /// <summary>The black screen with the unknown voice; it hands over to Tessa.</summary>
        private static void Intro(SceneContext context, TessaHubGuide tessa)
        {
            // This canvas's second argument is 10000, far above the 400 and 50 used by the other
            // canvases here.
            Canvas canvas = SceneKit.Canvas("Intro Canvas", 10000);
            RectTransform screen = SceneKit.Panel(canvas.transform, "Black Screen");
            // The panel is stretched over the canvas and tinted black.
            SceneKit.Stretch(screen);
            screen.GetComponent<Image>().color = Color.black;
            // A CanvasGroup on the panel sets the alpha of the panel and both intro texts
            // together.
            CanvasGroup group = screen.gameObject.AddComponent<CanvasGroup>();
            TextMeshProUGUI speaker = SceneKit.Text(screen, "Intro Speaker");
            speaker.fontSize = 30f;
            speaker.alignment = TextAlignmentOptions.Center;
            TextMeshProUGUI message = SceneKit.Text(screen, "Intro Message");
            message.fontSize = 34f;
            message.alignment = TextAlignmentOptions.Center;

            // The intro is on its own node. It receives the player's story lock and Tessa's guide
            // through the fields set below.
            FirstGameIntroSequence intro = SceneKit.Add<FirstGameIntroSequence>(SceneKit.Node("First Game Intro"));
            SceneKit.Set(intro, "blackScreenCanvasGroup", group);
            SceneKit.Set(intro, "speakerText", speaker);
            SceneKit.Set(intro, "messageText", message);
            SceneKit.Set(intro, "playerStoryLock", context.Player.GetComponent<PlayerStoryLock>());
            SceneKit.Set(intro, "tessaHubGuide", tessa);
        }

        /// <summary>Tessa with her agent, books, tour stops, reading spot and her lines.</summary>
        private static TessaHubGuide Tessa(SceneContext context)
        {
            // Tessa's node starts at TessaStart (-4, 0, 2); her animator offers IsWalking and
            // IsReading.
            GameObject root = SceneKit.Node("Tessa", null, TessaStart);
            Animator animator = root.AddComponent<Animator>();
            animator.runtimeAnimatorController = new RuntimeAnimatorController(
                "Tessa",
                new AnimatorControllerParameter("IsWalking", AnimatorControllerParameterType.Bool),
                new AnimatorControllerParameter("IsReading", AnimatorControllerParameterType.Bool));
            // The capsule is 1.7 tall with its centre at 0.85, so it runs from the node's base at
            // y = 0 up to y = 1.7.
            CapsuleCollider body = root.AddComponent<CapsuleCollider>();
            body.height = 1.7f;
            body.radius = 0.35f;
            body.center = new Vector3(0f, 0.85f, 0f);
            NavMeshAgent agent = root.AddComponent<NavMeshAgent>();
            agent.speed = 3f;
            // Both books are children of Tessa, placed 1.1 up and slightly forward. The open one
            // starts inactive and the closed one active.
            SceneKit.Node("Closed Book", root.transform, TessaStart + new Vector3(0.3f, 1.1f, 0.2f));
            SceneKit.Node("Open Book", root.transform, TessaStart + new Vector3(0.3f, 1.1f, 0.3f)).SetActive(false);

            // Tour points sit under their own root, not under Tessa, so they stay put when her
            // NavMeshAgent moves her node.
            Transform points = SceneKit.Node("Tessa Tour Points").transform;
            TessaHubGuide guide = SceneKit.Add<TessaHubGuide>(root);
            SceneKit.Set(guide, "playerInputReader", context.Player.GetComponent<PlayerInputReader>());
            SceneKit.Set(guide, "playerStoryLock", context.Player.GetComponent<PlayerStoryLock>());
            SceneKit.Set(guide, "navMeshAgent", agent);
            SceneKit.Set(guide, "animator", animator);
            // Each point's yaw sets the direction it faces about y: 180, 90, 0 and 135 degrees.
            SceneKit.Set(guide, "alchemistPoint", Point(points, "Tessa Alchemist Point", AlchemistStop, 180f));
            SceneKit.Set(guide, "blacksmithPoint", Point(points, "Tessa Blacksmith Point", BlacksmithStop, 90f));
            SceneKit.Set(guide, "campPoint", Point(points, "Tessa Camp Point", CampStop, 0f));
            SceneKit.Set(guide, "readingPoint", Point(points, "Tessa Reading Point", ReadingSpot, 135f));
            // The same prompt text is given both as the prompt root object and as the text itself.
            TMP_Text prompt = DialogueRig.Prompt(context);
            SceneKit.Set(guide, "interactionPromptRoot", prompt.gameObject);
            SceneKit.Set(guide, "interactionPromptText", prompt);

            const string Speaker = "Тесса";
            SceneKit.Set(guide, "openingDialogue", DialogueRig.Dialogue("tessa_opening", Speaker,
                "Очнулся? Тебя нашли у дороги едва живым. Я Тесса.",
                "Пойдём, покажу лагерь. Держись рядом."));
            // The controls hint uses its own speaker label rather than Tessa's name.
            SceneKit.Set(guide, "controlsMessage", DialogueRig.Dialogue("tessa_controls", "Подсказка",
                "WASD — движение, мышь — прицел, ЛКМ — выстрел, E — взаимодействие, Shift — незаметность, Q — лечебное зелье."));
            SceneKit.Set(guide, "alchemistPointDialogue", DialogueRig.Dialogue("tessa_alchemist", Speaker,
                "Здесь работает Зельевар. Он даёт задания и платит золотом."));
            SceneKit.Set(guide, "blacksmithPointDialogue", DialogueRig.Dialogue("tessa_blacksmith", Speaker,
                "Кузнец улучшит арбалет и колчан, если есть чем платить."));
            SceneKit.Set(guide, "campPointDialogue", DialogueRig.Dialogue("tessa_camp", Speaker,
                "А это лагерь: здесь можно сохраниться и отдохнуть. Дальше сам — я буду за книгами."));
            return guide;
        }

        /// <summary>One boss bar for the scene, on its own canvas.</summary>
        private static BossEncounterPresentation BossPresentation()
        {
            // Anchors and pivot are at top centre; the panel is 640 by 96 and sits 28 below the
            // top edge.
            Canvas canvas = SceneKit.Canvas("Boss Canvas", 50);
            RectTransform panel = SceneKit.Panel(canvas.transform, "Boss Health Panel", false);
            panel.anchorMin = new Vector2(0.5f, 1f);
            panel.anchorMax = new Vector2(0.5f, 1f);
            panel.pivot = new Vector2(0.5f, 1f);
            panel.sizeDelta = new Vector2(640f, 96f);
            panel.anchoredPosition = new Vector2(0f, -28f);
            TextMeshProUGUI bossName = SceneKit.Text(panel, "Boss Name");
            // The fill image is created under the slider and set as its fillRect, which the slider
            // resizes with its value.
            Slider slider = SceneKit.Slider(panel, "Boss Health Slider", 0f, 1f, 0f);
            Image fill = SceneKit.Image(slider.transform, "Fill");
            slider.fillRect = fill.rectTransform;
            TextMeshProUGUI value = SceneKit.Text(panel, "Boss Health Value");

            // The presentation component sits on the canvas, while its rootPanel is the health
            // panel.
            BossEncounterPresentation presentation = SceneKit.Add<BossEncounterPresentation>(canvas.gameObject);
            SceneKit.Set(presentation, "rootPanel", panel.gameObject);
            SceneKit.Set(presentation, "healthSlider", slider);
            SceneKit.Set(presentation, "healthFillImage", fill);
            SceneKit.Set(presentation, "bossNameText", bossName);
            SceneKit.Set(presentation, "healthValueText", value);
            return presentation;
        }

        /// <summary>
        /// Sir Edric's encounter (quest 0 of the progress rig's sequence): the ally as a child of its own, the
        /// joint-battle slimes, the drink, the transformation into the consequence boss and the entry volume.
        /// </summary>
        private static void ConsequenceEncounter(SceneContext context, BossEncounterPresentation presentation)
        {
            // The encounter root is at ConsequenceCenter (0, 0, 12). The ally, boss, slimes and
            // trigger are all positioned from the public constants.
            GameObject root = SceneKit.Node("SirEdric Encounter", null, ConsequenceCenter);

            GameObject ally = SceneKit.Node("Sir Edric", root.transform, AllyPosition);
            // The ally is on the player's combat faction, and its controller includes DrinkPotion
            // among its clips.
            EnemyKit.Body(ally, EnemyKit.Controller("Sir Edric", "Attack", "AttackClose", "Hit", "Death", "Knockdown", "DrinkPotion"),
                200, CombatFaction.Player);
            SirEdricAllyAI allyAi = SceneKit.Add<SirEdricAllyAI>(ally);
            // The bottle is 1.2 up near the ally and the drink effect 1 above it; both move with
            // the ally as its children.
            GameObject bottle = SceneKit.Node("Potion Bottle", ally.transform, AllyPosition + new Vector3(0.3f, 1.2f, 0.2f));
            ParticleSystem drinkEffect = Particles("Potion Effect", ally.transform, AllyPosition + Vector3.up);

            // The boss is 3 beyond the ally on z, at (1.5, 0, 18). The transformation fog sits at
            // the ally's position under the encounter root.
            GameObject boss = BossRig.ConsequenceBoss("Twisted Knight", AllyPosition + new Vector3(0f, 0f, 3f), root.transform);
            ParticleSystem fog = Particles("Transformation Fog", root.transform, AllyPosition);
            CameraShakeController shake = context.MainCamera.GetComponent<CameraShakeController>();

            // Drink sequence, transformation and encounter controller share the root and are
            // created in that order, so each later one can take the earlier ones.
            PotionDrinkSequenceController drink = SceneKit.Add<PotionDrinkSequenceController>(root);
            SceneKit.Set(drink, "animator", ally.GetComponent<Animator>());
            SceneKit.Set(drink, "potionBottleObject", bottle);
            SceneKit.Set(drink, "potionEffect", drinkEffect);

            // The transformation receives both the ally and boss objects and AIs, the boss health,
            // the shared boss bar and the camera shake.
            NpcTransformationSequence transformation = SceneKit.Add<NpcTransformationSequence>(root);
            SceneKit.Set(transformation, "allyRoot", ally);
            SceneKit.Set(transformation, "enemyRoot", boss);
            SceneKit.Set(transformation, "allyAi", allyAi);
            SceneKit.Set(transformation, "allyAnimator", ally.GetComponent<Animator>());
            SceneKit.Set(transformation, "bossAi", boss.GetComponent<ConsequenceBossAI>());
            SceneKit.Set(transformation, "bossHealth", boss.GetComponent<HealthComponent>());
            SceneKit.Set(transformation, "transformationFog", fog);
            SceneKit.Set(transformation, "bossPresentation", presentation);
            SceneKit.Set(transformation, "cameraShake", shake);

            ConsequenceEncounterController controller = SceneKit.Add<ConsequenceEncounterController>(root);
            // The transformation's encounterController can only be set here, after the controller
            // exists. The controller then gets the transformation back.
            SceneKit.Set(transformation, "encounterController", controller);
            // Quest 0 is deliver_sir_edric, the first entry of ProgressRig's sequence.
            SceneKit.Set(controller, "questIndex", 0);
            SceneKit.Set(controller, "potionInventory", context.Player.GetComponent<StoryPotionInventory>());
            SceneKit.Set(controller, "playerInputReader", context.Player.GetComponent<PlayerInputReader>());
            SceneKit.Set(controller, "npcDrinkSequence", drink);
            SceneKit.Set(controller, "transformationSequence", transformation);
            SceneKit.Set(controller, "interactionCenter", ally.transform);
            // interactionRadius is 2.5, measured around interactionCenter, which is the ally's
            // transform.
            SceneKit.Set(controller, "interactionRadius", 2.5f);
            SceneKit.Set(controller, "interactionPromptText", DialogueRig.Prompt(context));

            const string Edric = "Сэр Эдрик";
            SceneKit.Set(controller, "introDialogue", DialogueRig.Dialogue("edric_intro", Edric,
                "Ты от Зельевара? Вовремя — слизни лезут со всех сторон.",
                "Зелье потом. Сначала бой!"));
            SceneKit.Set(controller, "afterBattleDialogue", DialogueRig.Dialogue("edric_after_battle", Edric,
                "Отбились. Давай зелье, раны горят."));
            SceneKit.Set(controller, "warningDialogue", DialogueRig.Dialogue("edric_warning", Edric,
                "Что-то не так... Внутри всё горит... Беги!"));

            // JointBattle hooks its events to this same controller, after the controller has its
            // dialogues.
            JointBattle(root.transform, controller);

            // The volume is 1 above the centre and 10 x 3 x 6 in size: x -5 to 5, y -0.5 to 2.5, z
            // 9 to 15, ending at the ally's z.
            GameObject volume = SceneKit.Node("Encounter Trigger", root.transform, ConsequenceCenter + new Vector3(0f, 1f, 0f));
            volume.layer = EnemyKit.TriggerLayer;
            BoxCollider box = volume.AddComponent<BoxCollider>();
            box.size = new Vector3(10f, 3f, 6f);
            SceneKit.Add<EncounterActivationTrigger>(volume);
        }

        /// <summary>
        /// The joint battle: the encounter's battle request wakes two slimes; the group's defeat trigger reports the
        /// battle done.
        /// </summary>
        private static void JointBattle(Transform parent, ConsequenceEncounterController controller)
        {
            GameObject group = SceneKit.Node("Joint Battle Enemies", parent);
            GameObject slime = EnemyKit.SlimePrefab();
            // The two slimes are 3 to either side of the ally and 4 ahead: (-1.5, 0, 19) and (4.5,
            // 0, 19).
            Vector3[] spots = { AllyPosition + new Vector3(-3f, 0f, 4f), AllyPosition + new Vector3(3f, 0f, 4f) };
            foreach (Vector3 spot in spots)
            {
                Object.Instantiate(slime, spot, Quaternion.identity, group.transform).name = "Joint Battle Slime";
            }

            // The group goes inactive after the slimes are spawned, so they stay asleep until the
            // request listener below sets it active.
            group.SetActive(false);
            // The casts below need both named fields to hold a plain UnityEvent; any other event
            // type throws InvalidCastException while the scene is built.
            EnemyGroupDefeatTrigger defeat = SceneKit.Add<EnemyGroupDefeatTrigger>(group);
            ((UnityEvent)SceneKit.Get(defeat, "onAllDefeated")).AddListener(controller.MarkJointBattleCompleted);
            ((UnityEvent)SceneKit.Get(controller, "onJointBattleRequested")).AddListener(() => group.SetActive(true));
        }

        /// <summary>The final lead-in and the shadow battle (the last quest of the sequence).</summary>
        private static void FinalEncounter(SceneContext context, BossEncounterPresentation presentation)
        {
            GameObject root = SceneKit.Node("Final Shadow Encounter", null, FinalCenter);
            // The ending canvas holds the final potion prompt and the black ending panel.
            Canvas canvas = SceneKit.Canvas("Ending Canvas", 400);
            TextMeshProUGUI potionPrompt = SceneKit.Text(canvas.transform, "Final Potion Prompt");
            potionPrompt.alignment = TextAlignmentOptions.Center;
            // The prompt starts hidden and reaches the controller as finalPotionPromptRoot.
            potionPrompt.gameObject.SetActive(false);
            RectTransform endingPanel = SceneKit.Panel(canvas.transform, "Ending Panel", false);
            SceneKit.Stretch(endingPanel);
            endingPanel.GetComponent<Image>().color = Color.black;
            TextMeshProUGUI endingText = SceneKit.Text(endingPanel, "Ending Text");
            endingText.alignment = TextAlignmentOptions.Center;
            endingText.fontSize = 40f;

            // The same prefab is instantiated once for the battle and also passed on as
            // finalShadowVisualPrefab.
            GameObject shadowPrefab = BossRig.ShadowBossPrefab();
            GameObject shadow = Object.Instantiate(shadowPrefab, ShadowSpawn, Quaternion.identity, root.transform);
            shadow.name = "Player Shadow";
            // The shadow starts inactive at ShadowSpawn (18, 0, 0), just past the trigger volume,
            // which ends at x = 17.
            shadow.SetActive(false);
            Transform spawnPoint = SceneKit.Node("Shadow Spawn Point", root.transform, ShadowSpawn).transform;
            GameObject fog = SceneKit.Node("Final Fog", root.transform, ShadowSpawn);
            // This fog gets a bare ParticleSystem with the component's default main settings, not
            // the idle, non-looping ones Particles sets.
            fog.AddComponent<ParticleSystem>();
            CameraShakeController shake = context.MainCamera.GetComponent<CameraShakeController>();

            FinalShadowEncounterController controller = SceneKit.Add<FinalShadowEncounterController>(root);
            // Quest 3 is deliver_final, the last entry in ProgressRig's sequence.
            SceneKit.Set(controller, "questIndex", 3);
            SceneKit.Set(controller, "unknownVoiceDialogue", DialogueRig.Dialogue("final_unknown_voice", "Неизвестный голос",
                "Ты принёс последнее зелье. Зелье отражения.",
                "Я залечил твои раны. Пришло время платить.",
                "Выпей — и увидишь, кем ты стал."));
            SceneKit.Set(controller, "potionInventory", context.Player.GetComponent<StoryPotionInventory>());
            // PlayerDrinkSequence adds a drink sequence and the gold aura to the player itself.
            SceneKit.Set(controller, "playerDrinkSequence", PlayerDrinkSequence(context));
            SceneKit.Set(controller, "playerInputReader", context.Player.GetComponent<PlayerInputReader>());
            SceneKit.Set(controller, "playerStoryLock", context.Player.GetComponent<PlayerStoryLock>());
            SceneKit.Set(controller, "finalPotionPromptRoot", potionPrompt.gameObject);
            SceneKit.Set(controller, "finalPotionPromptText", potionPrompt);
            SceneKit.Set(controller, "fogObject", fog);

            // The battle and the controller hold each other: the battle gets the controller here,
            // and the controller gets the battle at the end.
            FinalShadowBattleSequence battle = SceneKit.Add<FinalShadowBattleSequence>(root);
            SceneKit.Set(battle, "encounterController", controller);
            SceneKit.Set(battle, "playerStoryLock", context.Player.GetComponent<PlayerStoryLock>());
            SceneKit.Set(battle, "playerHealth", context.Player.GetComponent<PlayerHealth>());
            SceneKit.Set(battle, "playerTransform", context.Player.transform);
            SceneKit.Set(battle, "playerShadowRoot", shadow);
            SceneKit.Set(battle, "shadowSpawnPoint", spawnPoint);
            SceneKit.Set(battle, "playerShadowBossAi", shadow.GetComponent<PlayerShadowBossAI>());
            SceneKit.Set(battle, "playerShadowHealth", shadow.GetComponent<HealthComponent>());
            // The shadow's AI, health and summoner are read from the instantiated shadow, not from
            // the prefab.
            SceneKit.Set(battle, "enemySummoner", shadow.GetComponent<EnemySummoner>());
            SceneKit.Set(battle, "bossPresentation", presentation);
            SceneKit.Set(battle, "cameraShake", shake);
            SceneKit.Set(battle, "shadowSpawnFog", Particles("Shadow Spawn Fog", root.transform, ShadowSpawn));
            SceneKit.Set(battle, "endingFogVfx", Particles("Ending Fog", root.transform, FinalCenter));
            SceneKit.Set(battle, "endingPanel", endingPanel.gameObject);
            SceneKit.Set(battle, "endingText", endingText);
            SceneKit.Set(battle, "finalShadowVisualPrefab", shadowPrefab);
            // This is set last, once the battle is fully wired.
            SceneKit.Set(controller, "finalShadowSequence", battle);

            // The volume is 6 x 3 x 10 at (14, 1, 0): x 11 to 17, z -5 to 5.
            GameObject volume = SceneKit.Node("Final Encounter Trigger", root.transform, FinalCenter + new Vector3(0f, 1f, 0f));
            volume.layer = EnemyKit.TriggerLayer;
            BoxCollider box = volume.AddComponent<BoxCollider>();
            box.size = new Vector3(6f, 3f, 10f);
            SceneKit.Add<EncounterActivationTrigger>(volume);
        }

        /// <summary>
        /// The hero's own drink for the reflection potion, with the golden aura both final scripts look for by
        /// name under the player.
        /// </summary>
        private static PotionDrinkSequenceController PlayerDrinkSequence(SceneContext context)
        {
            // The component is added to the player object, so the player carries it in the story
            // scene.
            PotionDrinkSequenceController drink = SceneKit.Add<PotionDrinkSequenceController>(context.Player);
            // The aura keeps the exact name "Gold aura" so the final scripts can find it by name;
            // it sits 1 above the player as a child.
            Particles("Gold aura", context.Player.transform, context.Player.transform.position + Vector3.up);
            return drink;
        }

        private static Transform Point(Transform parent, string name, Vector3 position, float yaw)
        {
            Transform point = SceneKit.Node(name, parent, position).transform;
            // The yaw turns the point about the vertical axis only.
            point.rotation = Quaternion.Euler(0f, yaw, 0f);
            return point;
        }

        private static ParticleSystem Particles(string name, Transform parent, Vector3 position)
        {
            ParticleSystem particles = SceneKit.Node(name, parent, position).AddComponent<ParticleSystem>();
            ParticleSystem.MainModule main = particles.main;
            // The effect stays idle until code plays it, and stops after one cycle.
            main.playOnAwake = false;
            main.loop = false;
            return particles;
        }

    }
}
