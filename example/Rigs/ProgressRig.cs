/*
 * Builds the progress side of each scene from code. It adds a persistent progress manager holding
 * a four-quest sequence. By scene, it then adds the menu buttons, or a UI canvas with a save
 * notice, game-over screen and upgrade shop, plus either the hub's save point, alchemist and
 * stations or the story scene's two delivery points. Build is the single entry and picks the
 * content by scene name. Each helper creates nodes through SceneKit and hands components their
 * references by field name. The only shared data are the public position constants, so the order
 * of helper calls matters only where a later helper needs an object an earlier one returned.
 */
using System.Collections.Generic;
using TheLastPotion.Progress;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Example
{
    /// <summary>Saves, quests, the shop, the inventory HUD and game over.</summary>
    public static class ProgressRig
    {
        /// <summary>
        /// The save point's spawn point carries this id. It is public, so other code can name the
        /// same spawn point without repeating the string.
        /// </summary>
        public const string SaveSpawnPointId = "hub_save_point";
        /// <summary>
        /// The save point sits 4 to +x of the origin, and the ability table 5 further out at x = 9.
        /// </summary>
        public static readonly Vector3 SavePointPosition = new Vector3(4f, 0f, 0f);
        public static readonly Vector3 AbilityTablePosition = new Vector3(9f, 0f, 0f);

        // The alchemist and the blacksmith stand by Tessa's tour stops on the far side of the spawn.
        public static readonly Vector3 AlchemistPosition = new Vector3(-8f, 0f, 0f);
        public static readonly Vector3 BlacksmithPosition = new Vector3(-12f, 0f, 0f);

        // Story: Eliara and Rowan (quests 1 and 2) have no encounter of their own, so each takes the potion at a
        // delivery point on either side of the arrival.
        public static readonly Vector3 EliaraDeliveryPosition = new Vector3(-8f, 0f, 0f);
        /// <summary>
        /// This mirrors Eliara's point across the origin: x = -8 and x = +8.
        /// </summary>
        public static readonly Vector3 RowanDeliveryPosition = new Vector3(8f, 0f, 0f);

        /// <summary>
        /// Each scene name gets its own set of objects, and a name that matches no case builds
        /// nothing. The progress manager is added first in every handled scene.
        /// </summary>
        public static void Build(SceneContext context)
        {
            switch (context.SceneName)
            {
                case GameScenes.MainMenu:
                    ProgressManagerObject();
                    MainMenu();
                    break;
                case GameScenes.Hub:
                    ProgressManagerObject();
                    // The hub's UI goes under one canvas in a fixed order: save notice, game-over
                    // screen, then the shop window.
                    Transform hubUi = ProgressCanvas();
                    SaveNotification(hubUi);
                    GameOverScreen(hubUi);
                    UpgradeWindow(hubUi);
                    // One prompt text is fetched once and shared by the save point and the
                    // alchemist, so both show their hint in the same place.
                    TMP_Text prompt = DialogueRig.Prompt(context);
                    SavePoint(prompt);
                    Alchemist(prompt);
                    Stations();
                    break;
                // The wilds and the story scene share the canvas, save notice and game-over
                // screen; only the story scene adds delivery points.
                case GameScenes.Wilds:
                case GameScenes.Story:
                    ProgressManagerObject();
                    Transform ui = ProgressCanvas();
                    SaveNotification(ui);
                    GameOverScreen(ui);
                    if (context.SceneName == GameScenes.Story)
                    {
                        // Quest indices 1 and 2 point into the sequence built in
                        // ProgressManagerObject: deliver_eliara and deliver_rowan.
                        DeliveryPoint("Eliara", 1, EliaraDeliveryPosition);
                        DeliveryPoint("Rowan", 2, RowanDeliveryPosition);
                    }

                    break;
            }
        }

        /// <summary>
        /// The persistent manager, placed in each scene the game can start in; the first one to wake stays, a later
        /// copy removes itself.
        /// </summary>
        private static void ProgressManagerObject()
        {
            ProgressManager manager = SceneKit.Add<ProgressManager>(SceneKit.Node("ProgressManager"));
            // The list order fixes the quest indices used by the encounters and delivery points: 0
            // SirEdric, 1 Eliara, 2 Rowan, 3 FinalTarget. Rewards rise 150, 225, 350, 1000. Eliara
            // and Rowan match the node names DeliveryPoint gives.
            SceneKit.Set(manager, "questSequence", new List<QuestDefinition>
            {
                new QuestDefinition { id = "deliver_sir_edric", title = "Доставить зелье сэру Эдрику", targetId = "SirEdric", rewardGold = 150 },
                new QuestDefinition { id = "deliver_eliara", title = "Доставить зелье Элиаре", targetId = "Eliara", rewardGold = 225 },
                new QuestDefinition { id = "deliver_rowan", title = "Доставить зелье Роуэну", targetId = "Rowan", rewardGold = 350 },
                new QuestDefinition { id = "deliver_final", title = "Доставить последнее зелье отражения", targetId = "FinalTarget", rewardGold = 1000 }
            });
        }

        /// <summary>The menu's buttons, each wired to one of the menu controller's calls.</summary>
        private static void MainMenu()
        {
            // The controller goes on the menu canvas itself, so the buttons and the calls they
            // reach live on one object.
            Canvas canvas = SceneKit.Canvas("MainMenuCanvas");
            MainMenuController menu = SceneKit.Add<MainMenuController>(canvas.gameObject);
            SceneKit.Button(canvas.transform, "NewGame", "Новая игра").onClick.AddListener(menu.StartNewGame);
            SceneKit.Button(canvas.transform, "Continue", "Продолжить").onClick.AddListener(menu.ContinueFromSave);
            SceneKit.Button(canvas.transform, "Quit", "Выход").onClick.AddListener(menu.QuitGame);
        }

        private static Transform ProgressCanvas()
        {
            return SceneKit.Canvas("ProgressCanvas", 50).transform;
        }

        private static void SaveNotification(Transform parent)
        {
            // The node is made with a RectTransform up front so the cast below holds; a plain
            // GameObject would carry a Transform and the cast would throw. It is then placed 60
            // above its anchor.
            var node = new GameObject("SaveNotification", typeof(RectTransform));
            node.transform.SetParent(parent, false);
            ((RectTransform)node.transform).anchoredPosition = new Vector2(0f, 60f);
            SceneKit.Text(node.transform, "Message", "Игра сохранена");
            // The notification component is added after its message text exists, on the same node.
            SceneKit.Add<SaveNotificationUI>(node);
        }

        private static void GameOverScreen(Transform parent)
        {
            // The controller sits on its own node beside the screen panel rather than on it; it
            // reaches the panel only through the gameOverRoot reference set below.
            GameOverController controller = SceneKit.Add<GameOverController>(SceneKit.Node("GameOver", parent));
            RectTransform screen = SceneKit.Panel(parent, "GameOverScreen");
            SceneKit.Text(screen, "GameOverTitle", "Вы погибли");
            Button continueButton = SceneKit.Button(screen, "GameOverContinue", "Продолжить");
            Button menuButton = SceneKit.Button(screen, "GameOverMainMenu", "Главное меню");
            Button quitButton = SceneKit.Button(screen, "GameOverQuit", "Выйти из игры");
            // Each button is bound to one controller method: continue, main menu, quit.
            continueButton.onClick.AddListener(controller.ContinueFromLastSave);
            menuButton.onClick.AddListener(controller.ReturnToMainMenu);
            quitButton.onClick.AddListener(controller.QuitGame);
            SceneKit.Set(controller, "gameOverRoot", screen.gameObject);
            SceneKit.Set(controller, "continueButton", continueButton);
            // The continue button is handed over twice, as continueButton and as the first
            // selected object.
            SceneKit.Set(controller, "firstSelectedObject", continueButton.gameObject);
        }

        private static void SavePoint(TMP_Text prompt)
        {
            // The save point is placed at SavePointPosition (4, 0, 0) with no parent, on the
            // trigger layer.
            GameObject node = SceneKit.Node("SavePoint", null, SavePointPosition);
            node.layer = EnemyKit.TriggerLayer;
            // A box centred 1 up with height 2 spans y = 0 to 2 above the node, 2.5 wide on x and
            // z.
            BoxCollider trigger = node.AddComponent<BoxCollider>();
            trigger.center = new Vector3(0f, 1f, 0f);
            trigger.size = new Vector3(2.5f, 2f, 2.5f);
            // The spawn point and save point share one node, so the spawn id SaveSpawnPointId
            // marks the same spot as the save point.
            SceneSpawnPoint spawnPoint = node.AddComponent<SceneSpawnPoint>();
            SceneKit.Set(spawnPoint, "spawnPointId", SaveSpawnPointId);
            SavePoint savePoint = SceneKit.Add<SavePoint>(node);
            SceneKit.Set(savePoint, "interactionPromptText", prompt);
        }

        private static void Alchemist(TMP_Text prompt)
        {
            GameObject node = SceneKit.Node("Alchemist", null, AlchemistPosition);
            // The animator controller is made in code with the single bool parameter IsTalking;
            // the blacksmith below gets the same setup.
            Animator animator = node.AddComponent<Animator>();
            animator.runtimeAnimatorController = new RuntimeAnimatorController(
                "Alchemist",
                new AnimatorControllerParameter("IsTalking", AnimatorControllerParameterType.Bool));
            AlchemistQuestGiver giver = SceneKit.Add<AlchemistQuestGiver>(node);
            SceneKit.Set(giver, "interactionPromptText", prompt);
            const string speaker = "Зельевар";
            // Each dialogue takes its id first, then the speaker, then one or more lines.
            SceneKit.Set(giver, "tutorialNotCompletedDialogue", DialogueRig.Dialogue("alchemist_tutorial", speaker,
                "Сначала пройди с Тессой по лагерю, потом приходи за работой."));
            SceneKit.Set(giver, "firstQuestDialogue", DialogueRig.Dialogue("alchemist_first_quest", speaker,
                "Вот зелье для сэра Эдрика.", "Отнеси его, пока не поздно."));
            // There are four waiting lines and three return lines, listed in the quest sequence's
            // order. The last quest's turn-in uses finalQuestTurnInDialogue rather than a fourth
            // return line.
            SceneKit.Set(giver, "waitingForDeliveryDialogues", new[]
            {
                DialogueRig.Dialogue("alchemist_wait_1", speaker, "Сэр Эдрик всё ещё ждёт зелье."),
                DialogueRig.Dialogue("alchemist_wait_2", speaker, "Элиара всё ещё ждёт зелье."),
                DialogueRig.Dialogue("alchemist_wait_3", speaker, "Роуэн всё ещё ждёт зелье."),
                DialogueRig.Dialogue("alchemist_wait_4", speaker, "Последнее зелье ждёт тебя.")
            });
            SceneKit.Set(giver, "returnAndNextQuestDialogues", new[]
            {
                DialogueRig.Dialogue("alchemist_return_1", speaker, "Эдрик получил зелье. Вот награда.", "Теперь зелье для Элиары."),
                DialogueRig.Dialogue("alchemist_return_2", speaker, "Элиара получила зелье. Вот награда.", "Теперь зелье для Роуэна."),
                DialogueRig.Dialogue("alchemist_return_3", speaker, "Роуэн получил зелье. Вот награда.", "Осталось последнее зелье.")
            });
            SceneKit.Set(giver, "finalQuestTurnInDialogue", DialogueRig.Dialogue("alchemist_final", speaker, "Всё кончено. Вот твоя награда."));
            SceneKit.Set(giver, "allQuestsCompletedDialogue", DialogueRig.Dialogue("alchemist_done", speaker, "Работы больше нет."));
        }

        private static void Stations()
        {
            // Only the blacksmith gets a talking animator; the ability table is a bare node with
            // just the trigger and interactor.
            GameObject blacksmith = SceneKit.Node("Blacksmith", null, BlacksmithPosition);
            Animator animator = blacksmith.AddComponent<Animator>();
            animator.runtimeAnimatorController = new RuntimeAnimatorController(
                "Blacksmith",
                new AnimatorControllerParameter("IsTalking", AnimatorControllerParameterType.Bool));
            // Station runs after the animator is added and adds its parts to that same node.
            Station(blacksmith, UpgradeStationType.Blacksmith);
            Station(SceneKit.Node("AbilityTable", null, AbilityTablePosition), UpgradeStationType.AbilityTable);
        }

        private static void Station(GameObject node, UpgradeStationType type)
        {
            // This matches the save point's trigger setup, only wider: 3 by 3 on x and z, and y =
            // 0 to 2.
            node.layer = EnemyKit.TriggerLayer;
            BoxCollider trigger = node.AddComponent<BoxCollider>();
            trigger.center = new Vector3(0f, 1f, 0f);
            trigger.size = new Vector3(3f, 2f, 3f);
            UpgradeStationInteractor station = SceneKit.Add<UpgradeStationInteractor>(node);
            // Both stations share this helper and differ only in the stationType passed here.
            SceneKit.Set(station, "stationType", type);
        }

        /// <summary>
        /// A quest target without an encounter: the delivery point and, above it, the world-space "give the potion"
        /// button wired to it.
        /// </summary>
        private static void DeliveryPoint(string target, int questIndex, Vector3 position)
        {
            // The node is named after the target, "Eliara" or "Rowan", the same strings as those
            // quests' targetId.
            GameObject node = SceneKit.Node(target, null, position);
            QuestDeliveryPoint point = SceneKit.Add<QuestDeliveryPoint>(node);
            // questIndex is 1 or 2, an index into the progress manager's quest sequence.
            SceneKit.Set(point, "questIndex", questIndex);
            Canvas canvas = SceneKit.Canvas(target + " Delivery Canvas");
            // The canvas is in world space so the button sits in the scene. Parenting with false
            // keeps its local values, then it is lifted 2.2 above the point and moves with it.
            canvas.renderMode = RenderMode.WorldSpace;
            canvas.transform.SetParent(node.transform, false);
            canvas.transform.localPosition = new Vector3(0f, 2.2f, 0f);
            Button give = SceneKit.Button(canvas.transform, "GivePotion" + target, "Отдать зелье");
            // A click on the button calls TryDeliver on this delivery point.
            give.onClick.AddListener(point.TryDeliver);
        }

        /// <summary>The two shop panels; the window wires each button by the keyword in its name.</summary>
        private static void UpgradeWindow(Transform parent)
        {
            // The controller has its own node under the canvas, and both panels are created as its
            // siblings under the same parent.
            UpgradeWindowController window = SceneKit.Add<UpgradeWindowController>(SceneKit.Node("UpgradeWindow", parent));

            RectTransform ability = SceneKit.Panel(parent, "AbilityPanel", false);
            SceneKit.Set(window, "abilityPanel", ability.gameObject);
            SceneKit.Set(window, "abilityGoldText", SceneKit.Text(ability, "AbilityGoldText"));
            SceneKit.Set(window, "abilityFeedbackText", SceneKit.Text(ability, "AbilityFeedbackText"));
            // Upgrade returns its button so each panel's first row can be stored as that panel's
            // first selection.
            Button duration = Upgrade(window, ability, "StealthDuration", "stealthDuration");
            Upgrade(window, ability, "StealthRecovery", "stealthRecovery");
            // The close buttons and the arrow minus and plus buttons are not handed to the window
            // here. Their names carry the keywords the window looks for, so renaming them breaks
            // the wiring.
            SceneKit.Button(ability, "CloseAbilityButton", "Закрыть");
            SceneKit.Set(window, "firstAbilityButton", duration);

            RectTransform smith = SceneKit.Panel(parent, "BlacksmithPanel", false);
            SceneKit.Set(window, "blacksmithPanel", smith.gameObject);
            SceneKit.Set(window, "blacksmithGoldText", SceneKit.Text(smith, "BlacksmithGoldText"));
            SceneKit.Set(window, "blacksmithFeedbackText", SceneKit.Text(smith, "BlacksmithFeedbackText"));
            Button damage = Upgrade(window, smith, "Damage", "damage");
            Upgrade(window, smith, "Reload", "reload");
            Upgrade(window, smith, "Quiver", "quiver");
            SceneKit.Set(window, "firstBlacksmithButton", damage);

            // The arrow row runs in this order: inventory text, minus button, quantity text, plus
            // button, buy button.
            SceneKit.Set(window, "arrowInventoryText", SceneKit.Text(smith, "ArrowInventoryText"));
            SceneKit.Button(smith, "ArrowMinusButton", "-");
            SceneKit.Set(window, "arrowQuantityText", SceneKit.Text(smith, "ArrowQuantityText"));
            SceneKit.Button(smith, "ArrowPlusButton", "+");
            // The buy button starts with an empty label. Its label text is fetched with
            // includeInactive true, so it is found even on an inactive child.
            Button buyArrows = SceneKit.Button(smith, "BuyArrowsButton", "");
            SceneKit.Set(window, "buyArrowsButton", buyArrows);
            SceneKit.Set(window, "buyArrowsButtonText", buyArrows.GetComponentInChildren<TMP_Text>(true));

            // The potion row follows the same pattern as arrows: status text, buy button and its
            // label text.
            SceneKit.Set(window, "healingPotionStatusText", SceneKit.Text(smith, "HealingPotionStatusText"));
            Button buyPotion = SceneKit.Button(smith, "BuyPotionButton", "");
            SceneKit.Set(window, "buyPotionButton", buyPotion);
            SceneKit.Set(window, "buyPotionButtonText", buyPotion.GetComponentInChildren<TMP_Text>(true));
            SceneKit.Button(smith, "CloseBlacksmithButton", "Закрыть");
        }

        /// <summary>One upgrade row: status text, then the button "NameButton" with its label.</summary>
        private static Button Upgrade(UpgradeWindowController window, Transform panel, string name, string field)
        {
            // Names come from two stems. For ("Damage", "damage") the nodes are DamageStatusText
            // and DamageButton, and the window fields are damageStatusText, damageButton and
            // damageButtonText.
            SceneKit.Set(window, field + "StatusText", SceneKit.Text(panel, name + "StatusText"));
            Button button = SceneKit.Button(panel, name + "Button", "");
            SceneKit.Set(window, field + "Button", button);
            SceneKit.Set(window, field + "ButtonText", button.GetComponentInChildren<TMP_Text>(true));
            return button;
        }
    }
}
