/*
 * Scene-level checks of the save system, the main menu, game over, gold, the alchemist's quest
 * chain, deliveries and the potion-drinking sequence, driven through the same inputs a player
 * uses. ProgressWorld supplies the shared steps: it writes a save file in the game's JSON format,
 * boots a scene on it, and then presses E, clicks buttons by name and finds objects by name. Most
 * tests follow the same order: write or edit a save, boot the Hub, Story or MainMenu scene, let
 * the scene run briefly, act, then assert on ProgressManager.Instance, the player components or
 * the file read back from disk. Several tests delete the save file after booting, so a later
 * ReadSave or File.Exists shows that the action itself wrote it.
 */
using System;
using System.IO;
using System.Linq;
using Example;
using TheLastPotion.Progress;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

namespace Tests
{
    /// <summary>Shared steps: saves as the game writes them, E presses, clicks, lookups.</summary>
    public abstract class ProgressWorld : TestWorld
    {
        /// <summary>
        /// File name under TestWorld's DataFolder; WriteSave, ReadSave and File.Exists checks all
        /// go through SavePath built from it.
        /// </summary>
        private const string SaveFile = "the_last_potion_progress.json";

        protected string SavePath => Path.Combine(DataFolder, SaveFile);

        protected static ProgressManager Progress => ProgressManager.Instance;

        protected static string ActiveScene => SceneManager.GetActiveScene().name;

        /// <summary>
        /// Holding a control for zero seconds gives a single tap, so each call is exactly one
        /// press.
        /// </summary>
        protected static void Press(string control) => CommandHost.Hold(control, 0f);

        /// <summary>
        /// Output from the command host goes to TextWriter.Null, and the returned bool is what
        /// tests assert to confirm the named button was clicked.
        /// </summary>
        protected static bool Click(string button) => new CommandHost(TextWriter.Null).Click(button);

        /// <summary>A save as the game writes it, of a player past the intro and Tessa's tour unless edited.</summary>
        protected void WriteSave(Action<ProgressSaveData> edit = null)
        {
            // The defaults mark the intro and tutorial as done, so the Hub boots straight into
            // normal play near the save point's spawn unless a test edits these fields.
            var data = new ProgressSaveData
            {
                introCompleted = true,
                tessaOpeningCompleted = true,
                hubTutorialCompleted = true,
                tessaTutorialStep = 4,
                lastSceneName = GameScenes.Hub,
                lastSpawnPointId = ProgressRig.SaveSpawnPointId
            };
            // The edit runs after the defaults, so a test can override any field, including nested
            // player or upgrade data, or set it to null.
            edit?.Invoke(data);
            // The file is written with the same JsonUtility serializer that ReadSave uses
            // (pretty-printed), so the loader reads it like a file the game saved itself.
            File.WriteAllText(SavePath, JsonUtility.ToJson(data, true));
        }

        protected ProgressSaveData ReadSave() => JsonUtility.FromJson<ProgressSaveData>(File.ReadAllText(SavePath));

        protected void BootHub(Action<ProgressSaveData> edit = null)
        {
            WriteSave(edit);
            // The save is written before Boot, so the launch-time load already finds it; the 0.3 s
            // run then lets the scene's start-up logic apply it.
            Boot(GameScenes.Hub);
            Run(0.3f);
        }

        /// <summary>Presses E until the dialogue ends (a press finishes the typing or the line).</summary>
        protected static void TalkThrough()
        {
            // Each pass waits 0.3 s and then presses E, with at most 12 presses; a dialogue that
            // needs more makes the assert below fail.
            for (int i = 0; i < 12 && DialogueRunner.IsAnyDialogueRunning; i++)
            {
                Run(0.3f);
                Press("e");
            }

            Run(0.3f);
            Assert.False(DialogueRunner.IsAnyDialogueRunning);
        }

        protected static TMP_Text Text(string name)
        {
            // Inactive objects are included so hidden UI can still be found and checked; First
            // throws if no object has the name.
            return UnityEngine.Object.FindObjectsByType<TMP_Text>(FindObjectsInactive.Include, FindObjectsSortMode.None)
                .First(text => text.name == name);
        }

        protected static GameObject Node(string name)
        {
            return UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsInactive.Include, FindObjectsSortMode.None)
                .First(transform => transform.name == name).gameObject;
        }

        protected static bool WaitForFreshHub(PlayerHealth previous)
        {
            // A fresh Hub is a loaded Hub whose PlayerHealth differs from the instance passed in,
            // so passing the old player proves the scene reloaded; null accepts any player. The
            // wait gives up after 12 s.
            return EngineHost.RunUntil(() => ActiveScene == GameScenes.Hub && Find<PlayerHealth>() != null && Find<PlayerHealth>() != previous, 12f);
        }
    }

    /// <summary>Issue 8: saves, loading, the menu, game over, gold, the alchemist, deliveries and the drink.</summary>
    public sealed class ProgressTests : ProgressWorld
    {
        // Job 1: E inside the save point writes the file, shows the notification, plays the sound; the cooldown holds.
        [Fact]
        public void SavePointSavesOnEOnceWithinItsCooldown()
        {
            // The carried potion and DeliverPotion phase are set so the test can check that quest
            // state survives a manual save as well as player stats.
            BootHub(data => { data.gold = 45; data.player.arrows = 17; data.questPhase = QuestPhase.DeliverPotion; data.carriedQuestPotionId = "deliver_sir_edric"; });
            // 30 damage is taken so the save records 170 rather than full health.
            Player.GetComponent<PlayerHealth>().TakeDamage(30);
            // The file is removed so that any save file read afterwards must have been written by
            // the E press.
            File.Delete(SavePath);

            // Holding D for 0.8 s walks east into the save point's trigger before E is pressed.
            CommandHost.Hold("d", 0.8f);
            Run(0.2f);
            Press("e");

            ProgressSaveData saved = ReadSave();
            Assert.Equal(GameScenes.Hub, saved.lastSceneName);
            Assert.Equal(ProgressRig.SaveSpawnPointId, saved.lastSpawnPointId);
            Assert.True(saved.hasLastPlayerPosition);
            // The stored position must be within 0.2 units of where the player is standing at the
            // moment E is pressed.
            Assert.InRange(Vector3.Distance(saved.lastPlayerPosition, Player.transform.position), 0f, 0.2f);
            Assert.Equal(170, saved.player.currentHealth);
            Assert.Equal(17, saved.player.arrows);
            Assert.Equal(45, saved.gold);
            Assert.Equal(QuestPhase.DeliverPotion, saved.questPhase);
            Assert.Equal("deliver_sir_edric", saved.carriedQuestPotionId);

            // The UI AudioSource is read from a private field; a clip name starting with
            // game_saved shows the save sound played.
            var audio = (AudioSource)SceneKit.Get(GameAudioManager.Instance, "uiAudioSource");
            Assert.Contains(audio.PlayedClips, clip => clip.StartsWith("game_saved", StringComparison.Ordinal));
            Run(0.2f);
            // After 0.2 s the notification's CanvasGroup should be more than half visible.
            Assert.True(Find<SaveNotificationUI>().GetComponent<CanvasGroup>().alpha > 0.5f);
            Assert.Equal("Игра сохранена", Find<SaveNotificationUI>().GetComponentInChildren<TMP_Text>().text);

            // The file is deleted again; an immediate second press inside the cooldown must not
            // recreate it.
            File.Delete(SavePath);
            Press("e");
            Assert.False(File.Exists(SavePath));
            // After 0.5 s the cooldown has passed, so the next press saves again.
            Run(0.5f);
            Press("e");
            Assert.True(File.Exists(SavePath));
        }

        // Job 2: an old save loads on launch, migrated and clamped, and the bridge puts it on the player and writes back.
        [Fact]
        public void OldSaveIsMigratedOnLaunchAndTheBridgeSyncsThePlayer()
        {
            BootHub(data =>
            {
                // Version 4 marks the data as an old save, so the loader runs its migration before
                // the values are used.
                data.saveVersion = 4;
                data.player = new PlayerProgressData { currentHealth = 50, maxHealth = 100, currentAbility = 3f, maxAbility = 8f, arrows = 40, healingPotions = 9 };
                // With upgrades null, the migration derives the upgrade levels from the old
                // fields; the assertions below expect level 2 for both stealth duration and
                // quiver.
                data.upgrades = null;
                data.gold = -20;
                // The loader clears the introduction flag and discards the stored position for
                // this old save, as the assertions check.
                data.blacksmithIntroduced = true;
                data.hasLastPlayerPosition = true;
                data.lastPlayerPosition = new Vector3(3f, 0f, 3f);
            });

            Assert.True(Progress.LoadedSaveThisSession);
            Assert.Equal(2, Progress.StealthDurationUpgradeLevel);
            Assert.Equal(2, Progress.QuiverUpgradeLevel);
            Assert.False(Progress.BlacksmithIntroduced);
            Progress.TryGetLastPlayerPosition(out Vector3 last);
            Assert.NotEqual(new Vector3(3f, 0f, 3f), last);
            // Negative gold is clamped to 0, and 9 healing potions are clamped to 4.
            Assert.Equal(0, Progress.Gold);
            Assert.Equal(4, Progress.HealingPotions);

            PlayerHealth health = Player.GetComponent<PlayerHealth>();
            PlayerCrossbowShooter shooter = Player.GetComponent<PlayerCrossbowShooter>();
            Assert.Equal(100, health.CurrentHealth);
            // Max health comes out as 200 even though the save says 100, while current health
            // stays at the saved 100.
            Assert.Equal(200, health.MaxHealth);
            // A quiver at level 2 gives 48 arrows: 24 at base, 36 at level 1 (see the shop tests),
            // 48 at level 2. The saved 40 arrows fit under that limit.
            Assert.Equal(48, shooter.MaxAmmo);
            Assert.Equal(40, shooter.CurrentAmmo);
            Assert.Equal(StealthLevel.Level3, Player.GetComponent<PlayerStealthAbility>().CurrentLevel);

            // After the bridge has applied the save, damage to PlayerHealth flows back into the
            // manager's snapshot: 100 − 25 = 75.
            health.TakeDamage(25);
            Assert.Equal(75, Progress.GetPlayerSnapshot().CurrentHealth);

            // Switched off and on again, the bridge records the changes once more.
            Player.GetComponent<PlayerProgressBridge>().enabled = false;
            // Re-enabling the bridge must resubscribe it, so the next 25 damage brings the
            // snapshot to 50.
            Player.GetComponent<PlayerProgressBridge>().enabled = true;
            health.TakeDamage(25);
            Assert.Equal(50, Progress.GetPlayerSnapshot().CurrentHealth);
        }

        // Job 2: a damaged file leaves fresh progress and says so.
        [Fact]
        public void DamagedSaveLeavesFreshProgress()
        {
            // The JSON stops after "player": and cannot be parsed, so the gold value in it must
            // not leak into progress.
            File.WriteAllText(SavePath, "{ \"gold\": 900, \"player\": ");
            Boot(GameScenes.Hub);
            Run(0.3f);

            // A failed load counts as no save this session, and the manager keeps its fresh
            // defaults: 0 gold, quest not started, 200 health.
            Assert.False(Progress.LoadedSaveThisSession);
            Assert.Equal(0, Progress.Gold);
            Assert.Equal(QuestPhase.NotStarted, Progress.CurrentQuestPhase);
            Assert.Equal(200, Player.GetComponent<PlayerHealth>().CurrentHealth);
            Assert.Contains(Log, line => line.Contains("Не удалось загрузить прогресс"));
        }

        // Job 2: the clamps that keep a loaded quest state consistent.
        [Theory]
        [InlineData(QuestPhase.Completed, 1, "deliver_eliara", 4, "")]
        [InlineData(QuestPhase.ReturnToAlchemist, 9, "deliver_final", 3, "")]
        [InlineData(QuestPhase.DeliverPotion, -3, "deliver_sir_edric", 0, "deliver_sir_edric")]
        public void LoadedQuestStateIsMadeConsistent(QuestPhase phase, int index, string potion, int expectedIndex, string expectedPotion)
        {
            // The rows show the clamps. Completed forces index 4 and clears the potion.
            // ReturnToAlchemist with index 9 is cut to 3 and the potion is cleared. DeliverPotion
            // with −3 is raised to 0 and the potion is kept.
            BootHub(data => { data.questPhase = phase; data.currentQuestIndex = index; data.carriedQuestPotionId = potion; });

            Assert.Equal(phase, Progress.CurrentQuestPhase);
            Assert.Equal(expectedIndex, Progress.CurrentQuestIndex);
            Assert.Equal(expectedPotion, Progress.CarriedQuestPotionId);
        }

        // Job 3: New game from the menu deletes the save, resets progress and goes through the loading scene to the Hub.
        [Fact]
        public void NewGameFromTheMenuResetsProgressAndLoadsTheHub()
        {
            // The menu scene already loads this save: gold reads 300 before New Game is clicked.
            WriteSave(data => { data.gold = 300; data.currentQuestIndex = 2; data.questPhase = QuestPhase.DeliverPotion; data.carriedQuestPotionId = "deliver_rowan"; });
            Boot(GameScenes.MainMenu);
            Assert.Equal(300, Progress.Gold);

            Assert.True(Click("NewGame"));
            // New Game deletes the file at once, before any scene change.
            Assert.False(File.Exists(SavePath));
            Assert.True(EngineHost.RunUntil(() => ActiveScene == GameScenes.Loading, 2f));
            // Passing null accepts the first Hub player that appears after the Loading scene.
            Assert.True(WaitForFreshHub(null));
            Run(0.5f);

            Assert.Equal(0, Progress.Gold);
            Assert.Equal(QuestPhase.NotStarted, Progress.CurrentQuestPhase);
            Assert.Equal(GameScenes.Hub, Progress.LastSceneName);
            // A new game spawns the player at the origin, within 0.01 units.
            Assert.InRange(Player.transform.position.magnitude, 0f, 0.01f);
        }

        // Job 3: Continue loads the save and brings the player to the saved scene and place.
        [Fact]
        public void ContinueFromTheMenuOpensTheSavedPlace()
        {
            // The saved position is the save point, so Continue should place the player there
            // rather than at the default spawn.
            WriteSave(data =>
            {
                data.gold = 77;
                data.player.currentHealth = 120;
                data.hasLastPlayerPosition = true;
                data.lastPlayerPosition = ProgressRig.SavePointPosition;
            });
            Boot(GameScenes.MainMenu);

            Assert.True(Click("Continue"));
            Assert.True(EngineHost.RunUntil(() => ActiveScene == GameScenes.Loading, 2f));
            Assert.True(WaitForFreshHub(null));
            Run(0.5f);

            // Position, health and gold all come from the save after going through the Loading
            // scene.
            Assert.InRange(Vector3.Distance(ProgressRig.SavePointPosition, Player.transform.position), 0f, 0.01f);
            Assert.Equal(120, Player.GetComponent<PlayerHealth>().CurrentHealth);
            Assert.Equal(77, Progress.Gold);
        }

        // Job 3: without a save Continue stays in the menu; Quit ends the run.
        [Fact]
        public void ContinueWithoutASaveStaysAndQuitEndsTheRun()
        {
            // Nothing is written before the menu boots here; Continue is clicked and, after 1 s,
            // the active scene is still the menu.
            Boot(GameScenes.MainMenu);
            Click("Continue");
            Run(1f);
            Assert.Equal(GameScenes.MainMenu, ActiveScene);

            // Quit only sets the engine host's quit request; the test checks that flag.
            Click("Quit");
            Assert.True(EngineHost.QuitRequested);
        }

        // Job 4: death opens the game-over screen and stops time; Continue returns to the save at full health.
        [Fact]
        public void DeathOpensGameOverAndContinueRestoresTheSaveAtFullHealth()
        {
            // The save holds 60 health, so the full 200 after Continue shows that health is
            // restored to full rather than read from the save.
            BootHub(data =>
            {
                data.player.currentHealth = 60;
                data.hasLastPlayerPosition = true;
                data.lastPlayerPosition = ProgressRig.SavePointPosition;
            });
            PlayerHealth health = Player.GetComponent<PlayerHealth>();
            GameObject screen = Node("GameOverScreen");
            Assert.False(screen.activeSelf);

            // 1000 damage kills the player; the 1.4 s run covers the delay before the game-over
            // screen shows.
            health.TakeDamage(1000);
            Run(1.4f);
            Assert.True(screen.activeSelf);
            Assert.True(GameOverController.IsGameOver);
            // Game over freezes time by setting timeScale to 0.
            Assert.Equal(0f, Time.timeScale);
            Assert.True(Node("GameOverContinue").GetComponent<Button>().interactable);

            Assert.True(Click("GameOverContinue"));
            // The old PlayerHealth is passed so the wait ends only once the Hub has been reloaded
            // with a new player.
            Assert.True(WaitForFreshHub(health));
            Run(0.5f);

            Assert.False(GameOverController.IsGameOver);
            // Continue restores normal time and clears the game-over flag.
            Assert.Equal(1f, Time.timeScale);
            Assert.InRange(Vector3.Distance(ProgressRig.SavePointPosition, Player.transform.position), 0f, 0.01f);
            Assert.Equal(200, Player.GetComponent<PlayerHealth>().CurrentHealth);
        }

        // Job 4: the other two buttons of the game-over screen.
        [Theory]
        [InlineData("GameOverMainMenu")]
        [InlineData("GameOverQuit")]
        public void GameOverMenuAndQuitButtons(string button)
        {
            BootHub();
            Player.GetComponent<PlayerHealth>().TakeDamage(1000);
            Run(1.4f);

            Assert.True(Click(button));
            // Quit only sets the host's quit flag, so there is no scene change to wait for.
            if (button == "GameOverQuit")
            {
                Assert.True(EngineHost.QuitRequested);
                return;
            }

            // Returning to the main menu must also restore timeScale to 1.
            Assert.True(EngineHost.RunUntil(() => ActiveScene == GameScenes.MainMenu, 8f));
            Assert.Equal(1f, Time.timeScale);
        }

        // Job 4: with no save the game-over Continue button is off and a forced continue keeps the screen.
        [Fact]
        public void GameOverContinueNeedsASave()
        {
            // No WriteSave call is made here; the game-over Continue button ends up disabled.
            Boot(GameScenes.Hub);
            Run(0.3f);
            Player.GetComponent<PlayerHealth>().TakeDamage(1000);
            Run(1.4f);

            Assert.False(Node("GameOverContinue").GetComponent<Button>().interactable);
            // The method is called directly to get past the disabled button; the screen and the
            // Hub must stay as they were.
            Find<GameOverController>().ContinueFromLastSave();
            Run(1f);
            Assert.True(GameOverController.IsGameOver);
            Assert.Equal(GameScenes.Hub, ActiveScene);
        }

        // Job 5: gold gains count up a coin at a time on real time; spending refuses more than there is; a load or a
        // new game drops a gain still being counted.
        [Fact]
        public void GoldCountsUpCoinByCoinAndSpendingIsBounded()
        {
            BootHub(data => data.gold = 5);
            int changes = 0;
            Progress.ProgressChanged += () => changes++;

            // Time is frozen to show the count-up runs on real time: gold still rises while
            // timeScale is 0.
            Time.timeScale = 0f;
            Progress.AddGold(30);
            Run(0.1f);
            // 0.1 s into counting up a gain of 30, gold lies strictly between the start of 5 and
            // the end of 35.
            Assert.InRange(Progress.Gold, 6, 34);
            Run(2f);
            Assert.Equal(35, Progress.Gold);
            // 30 coins fire 30 ProgressChanged events, one per coin.
            Assert.Equal(30, changes);
            Time.timeScale = 1f;

            // Spending 36 with 35 gold fails, and a negative amount is refused.
            Assert.False(Progress.TrySpendGold(36));
            Assert.False(Progress.TrySpendGold(-1));
            Assert.Equal(35, Progress.Gold);
            Progress.AddGold(100);
            // Spending 135 right after AddGold(100) succeeds, so a gain still being counted up
            // already counts as spendable; after 1 s gold stays at 0.
            Assert.True(Progress.TrySpendGold(135));
            Assert.Equal(0, Progress.Gold);
            Run(1f);
            Assert.Equal(0, Progress.Gold);

            Progress.AddGold(100);
            Run(0.2f);
            // A load drops the 100 still being counted, so gold settles at the saved 5.
            Assert.True(Progress.LoadGame());
            Run(3f);
            Assert.Equal(5, Progress.Gold);
            Progress.AddGold(100);
            Run(0.2f);
            // A new game also drops a gain in progress and leaves 0 gold.
            Progress.StartNewGame();
            Run(3f);
            Assert.Equal(0, Progress.Gold);
        }

        // Job 6: E at the alchemist plays the planned talk; its end issues the quest and fires the finished event.
        [Fact]
        public void AlchemistIssuesTheFirstQuestWhenTheTalkEnds()
        {
            BootHub();
            AlchemistQuestGiver giver = Find<AlchemistQuestGiver>();
            int finished = 0;
            ((UnityEvent)SceneKit.Get(giver, "onConversationFinished")).AddListener(() => finished++);

            // Holding A for 1.5 s walks west to the alchemist.
            CommandHost.Hold("a", 1.5f);
            Press("e");
            Assert.True(giver.IsConversationActive);
            // The quest is issued only when the conversation ends, not when it starts.
            Assert.Equal(QuestPhase.NotStarted, Progress.CurrentQuestPhase);
            TalkThrough();

            // onConversationFinished fires exactly once for the whole talk.
            Assert.Equal(1, finished);
            Assert.Equal(QuestPhase.DeliverPotion, Progress.CurrentQuestPhase);
            Assert.Equal("deliver_sir_edric", Progress.CarriedQuestPotionId);
            Assert.True(Player.GetComponent<StoryPotionInventory>().HasPotion);
        }

        // Job 6 (and 5): turning a quest in counts the reward up and issues the next quest.
        [Fact]
        public void AlchemistTurnInRewardsGoldAndIssuesTheNextQuest()
        {
            // The quest index stays at its default of 0, so this turns in the first quest.
            BootHub(data => { data.questPhase = QuestPhase.ReturnToAlchemist; data.gold = 10; });
            CommandHost.Hold("a", 1.5f);
            Press("e");
            TalkThrough();

            Assert.Equal(1, Progress.CurrentQuestIndex);
            Assert.Equal("deliver_eliara", Progress.CarriedQuestPotionId);
            // The reward is still counting up straight after the talk; after 8 s it reaches 10 +
            // 150 = 160.
            Assert.True(Progress.Gold < 160);
            Run(8f);
            Assert.Equal(160, Progress.Gold);
            Assert.True(Progress.IsQuestCompleted("deliver_sir_edric"));
        }

        // Job 6: the conversation plan for each state of the quest chain.
        [Theory]
        [InlineData(false, QuestPhase.NotStarted, 0, AlchemistConversationType.TutorialNotCompleted, 0)]
        [InlineData(true, QuestPhase.NotStarted, 0, AlchemistConversationType.IssueCurrentQuest, 0)]
        [InlineData(true, QuestPhase.DeliverPotion, 2, AlchemistConversationType.WaitingForDelivery, 0)]
        [InlineData(true, QuestPhase.ReturnToAlchemist, 2, AlchemistConversationType.TurnInAndIssueNext, 350)]
        [InlineData(true, QuestPhase.ReturnToAlchemist, 3, AlchemistConversationType.TurnInFinalQuest, 1000)]
        [InlineData(true, QuestPhase.Completed, 4, AlchemistConversationType.AllQuestsCompleted, 0)]
        public void AlchemistPlanFollowsTheQuestState(bool tutorialDone, QuestPhase phase, int index, AlchemistConversationType expected, int reward)
        {
            // Each row pairs a quest state with the plan type and its reward: turning in quest 2
            // pays 350, the final quest 3 pays 1000, and plans with nothing to turn in pay 0.
            BootHub(data =>
            {
                data.hubTutorialCompleted = tutorialDone;
                data.tessaTutorialStep = tutorialDone ? 4 : 0;
                data.questPhase = phase;
                data.currentQuestIndex = index;
                data.carriedQuestPotionId = phase == QuestPhase.DeliverPotion ? "deliver_rowan" : string.Empty;
            });

            AlchemistConversationPlan plan = Progress.GetAlchemistConversationPlan();
            Assert.Equal(expected, plan.Type);
            Assert.Equal(reward, plan.RewardGold);
        }

        // Job 6: a plan that no longer matches the progress (changed mid-talk) applies nothing.
        [Fact]
        public void StalePlanChangesNothing()
        {
            BootHub(data => data.questPhase = QuestPhase.ReturnToAlchemist);
            AlchemistConversationPlan plan = Progress.GetAlchemistConversationPlan();
            // The first completion applies the plan: reward 150 and quest index 1.
            Assert.True(Progress.CompleteAlchemistConversation(plan));
            Run(6f);

            // The same plan is now out of date, because the phase and index it was built on have
            // moved on. It is refused, so gold stays at 150 and the index at 1.
            Assert.False(Progress.CompleteAlchemistConversation(plan));
            Run(6f);
            Assert.Equal(150, Progress.Gold);
            Assert.Equal(1, Progress.CurrentQuestIndex);
        }

        // Job 7: the potion goes to its own target only; delivery clears it, moves the quest on and autosaves.
        [Fact]
        public void DeliveryPointTakesOnlyItsQuestsPotionAndAutosaves()
        {
            // Quest index 1 carries the eliara potion, so Rowan is the wrong target and Eliara the
            // right one.
            WriteSave(data => { data.currentQuestIndex = 1; data.questPhase = QuestPhase.DeliverPotion; data.carriedQuestPotionId = "deliver_eliara"; });
            Boot(GameScenes.Story);
            Run(0.3f);
            // The file loaded at boot is removed, so only a delivery's autosave can recreate it.
            File.Delete(SavePath);
            QuestDeliveryPoint rowan = Node("Rowan").GetComponent<QuestDeliveryPoint>();
            int wrong = 0;
            ((UnityEvent)SceneKit.Get(rowan, "onWrongQuestTarget")).AddListener(() => wrong++);

            // The click itself succeeds, but the wrong target only fires onWrongQuestTarget; the
            // quest, the potion and the file stay untouched.
            Assert.True(Click("GivePotionRowan"));
            Assert.Equal(1, wrong);
            Assert.Equal(QuestPhase.DeliverPotion, Progress.CurrentQuestPhase);
            Assert.Equal("deliver_eliara", Progress.CarriedQuestPotionId);
            Assert.False(File.Exists(SavePath));
            // Target 2 does not match current quest index 1, so the inventory refuses it.
            Assert.False(Player.GetComponent<StoryPotionInventory>().TryConsumePotion(2));

            Assert.True(Click("GivePotionEliara"));
            Assert.Equal(QuestPhase.ReturnToAlchemist, Progress.CurrentQuestPhase);
            Assert.False(Progress.HasQuestPotion);
            // The right delivery writes the new phase and the cleared potion to disk straight
            // away.
            Assert.Equal(QuestPhase.ReturnToAlchemist, ReadSave().questPhase);
            Assert.Equal(string.Empty, ReadSave().carriedQuestPotionId);
        }

        // Job 7: the encounter path (StoryPotionInventory) and the results that refuse a delivery.
        [Theory]
        [InlineData(QuestPhase.DeliverPotion, 0, 0, QuestDeliveryResult.Success)]
        [InlineData(QuestPhase.DeliverPotion, 0, 3, QuestDeliveryResult.WrongQuestTarget)]
        [InlineData(QuestPhase.NotStarted, 0, 0, QuestDeliveryResult.NoActiveDelivery)]
        [InlineData(QuestPhase.Completed, 4, 3, QuestDeliveryResult.QuestAlreadyCompleted)]
        public void DeliveryResults(QuestPhase phase, int current, int target, QuestDeliveryResult expected)
        {
            // A delivery succeeds only when the phase is DeliverPotion and the target equals the
            // current index. Target 3 against index 0 is the wrong target, NotStarted has no
            // delivery, and Completed reports the quest as already done.
            BootHub(data =>
            {
                data.questPhase = phase;
                data.currentQuestIndex = current;
                data.carriedQuestPotionId = phase == QuestPhase.DeliverPotion ? "deliver_sir_edric" : string.Empty;
            });
            StoryPotionInventory inventory = Player.GetComponent<StoryPotionInventory>();

            Assert.Equal(expected == QuestDeliveryResult.Success, inventory.CanDeliverPotion(target));
            if (expected == QuestDeliveryResult.Success)
            {
                // The success path goes through StoryPotionInventory, which also autosaves.
                Assert.True(inventory.TryConsumePotion(target));
                Assert.Equal(QuestPhase.ReturnToAlchemist, ReadSave().questPhase);
                return;
            }

            // Every refused result leaves the quest phase unchanged.
            Assert.Equal(expected, Progress.TryDeliverQuestPotion(target));
            Assert.Equal(phase, Progress.CurrentQuestPhase);
        }

        // Job 8: the drink sets the animation, shows the bottle, fires consumed and ends by itself.
        [Fact]
        public void DrinkSequenceShowsTheBottleAndEndsAfterItsFailSafe()
        {
            Boot(GameScenes.Story);
            Run(0.3f);
            PotionDrinkSequenceController drink = Node("SirEdric Encounter").GetComponent<PotionDrinkSequenceController>();
            GameObject bottle = (GameObject)SceneKit.Get(drink, "potionBottleObject");
            Animator animator = (Animator)SceneKit.Get(drink, "animator");
            int consumed = 0;
            ((UnityEvent)SceneKit.Get(drink, "onPotionConsumed")).AddListener(() => consumed++);
            Assert.False(bottle.activeSelf);

            // A second start while the first is still running returns false.
            Assert.True(drink.StartDrinkSequence());
            Assert.False(drink.StartDrinkSequence());
            Run(0.1f);
            Assert.True(drink.IsDrinking);
            Assert.True(bottle.activeSelf);
            Assert.Contains("DrinkPotion", animator.FiredTriggers);

            // By 3.1 s the consumed event has not fired; by 3.7 s it has fired once and the
            // sequence has ended on its own, hiding the bottle.
            Run(3f);
            Assert.Equal(0, consumed);
            Run(0.6f);
            Assert.Equal(1, consumed);
            Assert.False(drink.IsDrinking);
            Assert.False(bottle.activeSelf);
        }
    }
}
