/*
 * Tests for the dialogue box, typing speed, interaction choice, the hub tutorial gate and the
 * pause menu, each run in a booted scene. BootHub writes a save with chosen progress flags and
 * restarts into the Hub, so each test starts from that progress. After that, tests drive the game
 * in two ways: key presses through Press, and direct calls to DialogueRunner and DialogueUI. They
 * then check the box's private fields, which SceneKit reads by name, along with played audio
 * clips, the log and static state such as DialogueRunner.IsAnyDialogueRunning and
 * PauseMenuController.IsPaused. Timing checks allow a range of values, because typing begins on
 * some frame inside each Run window.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Example;
using TheLastPotion.Progress;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace Tests
{
    /// <summary>Issue 5: the dialogue box, text speed, one E press per taker, the tutorial gate and the pause.</summary>
    public sealed class DialogueTests : TestWorld
    {
        /// <summary>
        /// This line must not finish typing within 0.3 seconds, because the first test expects it
        /// to be only partly shown at that point.
        /// </summary>
        private const string FirstLine = "Здравствуй, путник. Подходи ближе.";
        /// <summary>
        /// This line must stay longer than any rate times the longest wait: 2 seconds at 19
        /// characters per second is 38 characters. Otherwise the line would end inside a checked
        /// window and the counts would stop growing.
        /// </summary>
        private const string LongLine = "Эта реплика нарочно длинная, чтобы её печать заняла несколько секунд подряд.";

        /// <summary>
        /// A hold of zero seconds, so the test reads state right after the press with no extra run
        /// time.
        /// </summary>
        private static void Press(string control) => CommandHost.Hold(control, 0f);

        private static DialogueUI Box => Find<DialogueUI>();

        /// <summary>
        /// These accessors read private fields of DialogueUI by name, so renaming those fields
        /// breaks every test that uses them.
        /// </summary>
        private static TextMeshProUGUI LineText(DialogueUI ui) => (TextMeshProUGUI)SceneKit.Get(ui, "lineText");

        private static TMP_Text SpeakerText(DialogueUI ui) => (TMP_Text)SceneKit.Get(ui, "speakerText");

        private static GameObject Panel(DialogueUI ui) => (GameObject)SceneKit.Get(ui, "panel");

        private static TMP_Text Prompt()
        {
            // FindObjectsInactive.Include finds the prompt even while it is hidden, so tests can
            // assert it is inactive. Single throws if no text, or more than one, carries that
            // name.
            return UnityEngine.Object.FindObjectsByType<TMP_Text>(FindObjectsInactive.Include, FindObjectsSortMode.None)
                .Single(text => text.name == DialogueRig.PromptName);
        }

        private static void PlacePlayer(Vector3 position)
        {
            // Both the rigidbody and the transform are moved, so the two agree before the next
            // physics step.
            Player.GetComponent<Rigidbody>().position = position;
            Player.transform.position = position;
            // The short run gives the scene time to react to the new spot before the next press.
            Run(0.3f);
        }

        /// <summary>The Hub on a save made past the intro; the tutorial done, or Tessa's tour at its last stop.</summary>
        private static void BootHub(bool tutorialCompleted = true)
        {
            // Progress is set up from the main menu, before the Hub exists.
            Boot(GameScenes.MainMenu);
            ProgressManager progress = ProgressManager.EnsureInstance();
            if (tutorialCompleted)
            {
                progress.MarkHubTutorialCompleted();
            }
            else
            {
                // An unfinished tutorial keeps HubTutorialInteractionGate blocking, which the gate
                // test relies on.
                progress.SetTessaTutorialStep(2);
            }

            progress.MarkBlacksmithIntroduced();
            // The save must succeed, because the Hub is only started after it and must see these
            // flags.
            Assert.True(progress.SaveGame(false));
            Restart(GameScenes.Hub);
            Run(0.3f);
        }

        private static LootPickup DropGold(Vector3 position, int amount)
        {
            // The prefab is built with an amount of 1; Configure on the next lines sets the real
            // amount the test checks.
            GameObject pickup = UnityEngine.Object.Instantiate(EnemyKit.PickupPrefab("Gold Pickup", LootPickupType.Gold, 1), position, Quaternion.identity);
            LootPickup loot = pickup.GetComponent<LootPickup>();
            loot.Configure(LootPickupType.Gold, amount);
            return loot;
        }

        private static int Gold => ProgressManager.Instance.Gold;

        // Job 1: a talker's dialogue opens the box, types (a click per the data's interval), advances on E, and releases
        // everything at the end, sounding the opening, the next line and the closing.
        [Fact]
        public void TalkerDialogueTypesAdvancesOnEAndReleasesEverything()
        {
            BootHub();
            DialogueRunner runner = Find<DialogueRunner>();
            PlayerStoryLock storyLock = Player.GetComponent<PlayerStoryLock>();
            int completed = 0;
            DialogueData data = DialogueData.CreateRuntime("smith_first", "Кузнец", true, true, FirstLine, "Заходи ещё.");

            // PlayedClips of the manager's UI source is a running list, so the count taken next
            // marks where this dialogue's sounds begin.
            IReadOnlyList<string> ui = ((AudioSource)SceneKit.Get(GameAudioManager.Instance, "uiAudioSource")).PlayedClips;
            int before = ui.Count;

            // The callback counts completions; the later check for exactly 1 shows it runs once,
            // not once per line.
            Assert.True(runner.TryStartDialogue(data, () => completed++));
            Run(0.3f);

            Assert.True(Panel(Box).activeSelf);
            Assert.Equal("Кузнец", SpeakerText(Box).text);
            Assert.True(Box.IsTyping);
            // At 0.3 seconds the line must be partly shown: at least 1 character and fewer than
            // its full length.
            int shown = LineText(Box).VisibleText.Length;
            Assert.InRange(shown, 1, FirstLine.Length - 1);
            Assert.True(DialogueRunner.IsAnyDialogueRunning);
            Assert.True(storyLock.IsLocked);
            Run(0.5f);
            // World audio is ducked while the box is open and goes back to exactly 1 after it
            // closes.
            Assert.True(GameAudioManager.Instance.WorldDuckingMultiplier < 1f);
            AudioSource typing = Box.GetComponent<AudioSource>();
            // By 0.8 seconds after the start, 3 to 5 typing clicks have played.
            Assert.InRange(typing.PlayedClips.Count, 3, 5);
            Assert.StartsWith("dialogue_typing", typing.PlayedClips[0]);
            Assert.Equal(0.05f, typing.volume, 3);

            // An E press during typing only completes the line; the second press is what advances
            // to the next line.
            Press("e");
            Assert.False(Box.IsTyping);
            Assert.Equal(FirstLine, LineText(Box).VisibleText);
            Press("e");
            Assert.Equal("Заходи ещё.", LineText(Box).text);
            Assert.True(Box.IsTyping);
            // Two seconds lets the short second line finish typing, so the next E ends the
            // dialogue instead of completing the line; the 1 second after it lets the closing
            // finish.
            Run(2f);
            Press("e");
            Run(1f);

            Assert.Equal(1, completed);
            Assert.False(Panel(Box).activeSelf);
            Assert.False(DialogueRunner.IsAnyDialogueRunning);
            Assert.False(storyLock.IsLocked);
            Assert.Equal(1f, GameAudioManager.Instance.WorldDuckingMultiplier);
            Assert.Contains(Log, line => line.Contains("DialogueUI: Кузнец: " + FirstLine));
            Assert.Contains(Log, line => line.Contains("DialogueUI: Кузнец: Заходи ещё."));
            // Skip drops clips played before the start, so this requires exactly these three
            // sounds in this order.
            Assert.Equal(new[] { "dialogue_open_01", "dialogue_advance_01", "dialogue_close_01" }, ui.Skip(before));
        }

        // Job 2: the preset saved with Set(preset, true) is read after a restart and sets the typing speed.
        [Fact]
        public void SavedTextSpeedSurvivesARestartAndSetsTheTypingSpeed()
        {
            BootHub();
            // The true argument stores the preset, and the restart on the next line shows that it
            // was read back.
            TextSpeedSettings.Set(TextSpeedPreset.Fast, true);

            Restart(GameScenes.Hub);
            Assert.Equal(TextSpeedPreset.Fast, TextSpeedSettings.Current);
            Find<DialogueRunner>().TryStartDialogue(DialogueData.CreateRuntime("speed", "Тесса", true, true, LongLine));
            Run(1f);

            // An 18–19 window is one second at 19 characters per second, less at most one for the
            // frame on which typing starts.
            Assert.InRange(LineText(Box).VisibleText.Length, 18, 19);
        }

        // The stored int maps to 11/15/19 characters per second; missing, negative or too large values clamp.
        [Theory]
        [InlineData(-4, 11)]
        [InlineData(1, 15)]
        [InlineData(7, 19)]
        public void StoredTextSpeedValueGivesTheTypingRate(int? stored, int charactersPerSecond)
        {
            BootHub();
            // A null leaves the key unwritten, so the rate then comes from whatever the settings
            // read when the key is absent.
            if (stored.HasValue)
            {
                PlayerPrefs.SetInt("Settings.TextSpeed", stored.Value);
            }

            Find<DialogueRunner>().TryStartDialogue(DialogueData.CreateRuntime("rate", "Тесса", true, true, LongLine));
            Run(2f);

            // The window is two seconds of typing, less one. For example, a stored value of -4
            // clamps to 11 per second, giving 21–22 characters, and 1 gives 15 per second, giving
            // 29–30.
            Assert.InRange(LineText(Box).VisibleText.Length, 2 * charactersPerSecond - 1, 2 * charactersPerSecond);
        }

        // Typing runs on unscaled time: a pause (timeScale 0) does not freeze the line, and E waits for the resume.
        [Fact]
        public void TypingGoesOnWhileTheGameIsPaused()
        {
            BootHub();
            Find<DialogueRunner>().TryStartDialogue(DialogueData.CreateRuntime("paused", "Тесса", true, true, LongLine));
            // Escape pauses, setting timeScale to 0 while the line is still typing.
            Press("escape");
            Assert.Equal(0f, Time.timeScale);
            int before = LineText(Box).VisibleText.Length;

            Run(1f);

            // A gain of 10–11 characters in one second at timeScale 0 shows the typing uses
            // unscaled time; scaled-time typing would gain none.
            Assert.InRange(LineText(Box).VisibleText.Length - before, 10, 11);
            // While paused, E is not taken by the dialogue, so the line keeps typing.
            Press("e");
            Assert.True(Box.IsTyping);

            // After resuming, the same E press completes the line.
            Press("escape");
            Press("e");
            Assert.False(Box.IsTyping);
        }

        // A DialogueUI added to a bare object (as SceneTransitionTrigger does) builds its own overlay box.
        [Fact]
        public void BareDialogueUIBuildsItsOwnOverlayBox()
        {
            Boot(GameScenes.MainMenu);
            // The panel is read right after AddComponent, so the box must already be built and
            // hidden by then.
            DialogueUI ui = new GameObject("[BlockedTutorialDialogueUI]").AddComponent<DialogueUI>();
            GameObject panel = Panel(ui);
            Assert.False(panel.activeSelf);
            Canvas canvas = panel.GetComponentInParent<Canvas>(true);
            Assert.Equal(RenderMode.ScreenSpaceOverlay, canvas.renderMode);
            Assert.Equal("Dialogue Canvas", canvas.name);

            DialogueData data = DialogueData.CreateRuntime("bare", "Тесса", true, true, "Ещё рано.");
            ui.ShowDialogue(data);
            // ShowDialogue only opens the box; ShowLine is what starts typing a line.
            ui.ShowLine(data.Lines[0]);
            Assert.True(panel.activeSelf);
            Assert.Equal("Тесса", SpeakerText(ui).text);
            Assert.True(ui.IsTyping);
            ui.CompleteCurrentLine();
            Assert.Equal("Ещё рано.", LineText(ui).VisibleText);
            ui.HideDialogue();
            Assert.False(panel.activeSelf);
        }

        // The speaker shown: a line's override wins; otherwise the dialogue's name only when it is visible.
        [Theory]
        [InlineData(true, "", "Кузнец")]
        [InlineData(false, "", "")]
        [InlineData(false, "Тесса", "Тесса")]
        public void SpeakerShownIsTheOverrideOrTheVisibleName(bool visibleSpeaker, string lineSpeaker, string expected)
        {
            BootHub();
            // No lines are passed, so the next line replaces the lines field with one line. An
            // empty speaker there means no override.
            DialogueData data = DialogueData.CreateRuntime("speaker", "Кузнец", visibleSpeaker, true);
            SceneKit.Set(data, "lines", new[] { DialogueLine.CreateRuntime("Ну что?", lineSpeaker) });

            Find<DialogueRunner>().TryStartDialogue(data);
            Run(0.1f);

            TMP_Text speaker = SpeakerText(Box);
            // With no speaker to show, the speaker object is hidden rather than showing blank
            // text. For example, a hidden dialogue name with no override gives "" and an inactive
            // object.
            Assert.Equal(expected.Length > 0, speaker.gameObject.activeSelf);
            if (expected.Length > 0)
            {
                Assert.Equal(expected, speaker.text);
            }
        }

        // A dialogue without lines shows its summary and ends on one press.
        [Fact]
        public void DialogueWithoutLinesShowsItsSummaryAndEndsOnOnePress()
        {
            BootHub();
            DialogueData data = DialogueData.CreateRuntime("summary", "Тесса", true, true);
            // With the lines empty, the summary is shown instead. The next checks show it appears
            // complete at once, with no typing.
            SceneKit.Set(data, "summary", "Тесса молча кивает.");
            bool completed = false;
            Find<DialogueRunner>().TryStartDialogue(data, () => completed = true);
            Run(0.2f);

            Assert.Equal("Тесса молча кивает.", LineText(Box).VisibleText);
            Assert.False(Box.IsTyping);
            Press("e");
            Run(0.1f);
            Assert.True(completed);
            Assert.False(Panel(Box).activeSelf);
        }

        // A second start is refused while one runs; stopping mid-line hides the box and frees the player, no callback.
        [Fact]
        public void SecondStartIsRefusedAndStoppingReleasesWithoutCallback()
        {
            BootHub();
            DialogueRunner runner = Find<DialogueRunner>();
            bool completed = false;
            Assert.True(runner.TryStartDialogue(DialogueData.CreateRuntime("a", "Тесса", true, true, LongLine), () => completed = true));
            // A second start while one is running returns false and leaves the first dialogue in
            // place, as the text check below confirms.
            Assert.False(runner.TryStartDialogue(DialogueData.CreateRuntime("b", "Кузнец", true, true, "Моя очередь.")));
            Run(0.5f);
            Assert.Equal(LongLine, LineText(Box).text);

            // StopDialogue ends the dialogue mid-line. It releases the box, the runner flag and
            // the story lock, but does not call the completion callback.
            runner.StopDialogue();
            Run(0.1f);

            Assert.False(Panel(Box).activeSelf);
            Assert.False(Box.IsTyping);
            Assert.False(DialogueRunner.IsAnyDialogueRunning);
            Assert.False(Player.GetComponent<PlayerStoryLock>().IsLocked);
            Assert.False(completed);
        }

        // A completed-event listener that starts another dialogue: the finished one's callback still runs, the new one's
        // waits for its own end.
        [Fact]
        public void CompletedListenerStartingADialogueKeepsEachCallback()
        {
            BootHub();
            DialogueRunner runner = Find<DialogueRunner>();
            var calls = new List<string>();
            bool chained = false;
            ((UnityEngine.Events.UnityEvent)SceneKit.Get(runner, "onDialogueCompleted")).AddListener(() =>
            {
                // The completion event fires again when the chained dialogue ends; this flag keeps
                // the listener from starting a third dialogue then.
                if (!chained)
                {
                    chained = true;
                    runner.TryStartDialogue(DialogueData.CreateRuntime("b", "Кузнец", true, true, "Моя очередь."), () => calls.Add("b"));
                }
            });
            Assert.True(runner.TryStartDialogue(DialogueData.CreateRuntime("a", "Тесса", true, true, "Ещё рано."), () => calls.Add("a")));

            // 1.5 seconds lets the short line finish typing, so the single E ends the dialogue.
            Run(1.5f);
            Press("e");
            // The first dialogue's callback has run even though its completion event started the
            // second; the second's callback is still pending.
            Assert.Equal(new[] { "a" }, calls);
            Assert.Equal("b", runner.CurrentDialogue.DialogueId);
            Run(1.5f);
            Press("e");
            Assert.Equal(new[] { "a", "b" }, calls);
        }

        // Job 3: a save point and a loot pickup both in reach: the prompt and the press go to the save point only.
        [Fact]
        public void OnePressGoesToTheHigherPriorityInteractable()
        {
            BootHub();
            // The gold is 1.5 m east of the save point and the player 0.5 m east of it. That puts
            // the save point 0.5 m away and the gold 1.0 m away, and both must be in reach.
            LootPickup loot = DropGold(ProgressRig.SavePointPosition + new Vector3(1.5f, 0f, 0f), 5);
            PlacePlayer(ProgressRig.SavePointPosition + new Vector3(0.5f, 0f, 0f));

            TMP_Text prompt = Prompt();
            Assert.True(prompt.gameObject.activeInHierarchy);
            Assert.DoesNotContain("монеты", prompt.text);
            Press("e");
            Assert.Equal(ProgressRig.SaveSpawnPointId, ProgressManager.Instance.LastSpawnPointId);
            // Gold is still 0 and the pickup still exists, so the press went to the save point
            // alone.
            Assert.Equal(0, Gold);
            Assert.True(loot != null);

            // At 2.3 m east the player is 0.8 m from the gold and 2.3 m from the save point, so
            // the prompt now belongs to the gold.
            PlacePlayer(ProgressRig.SavePointPosition + new Vector3(2.3f, 0f, 0f));
            Assert.Equal("Нажмите [E], чтобы подобрать монеты", prompt.text);
            Assert.True(prompt.gameObject.activeInHierarchy);
            Press("e");
            Run(1.5f);
            Assert.Equal(5, Gold);
            // A destroyed Unity object compares equal to null, which is how the pickup's removal
            // is detected.
            Assert.True(loot == null);
            Assert.False(prompt.gameObject.activeInHierarchy);
        }

        // Equal priority: the nearer pickup takes the press, the other waits for the next one.
        [Fact]
        public void EqualPriorityPressGoesToTheNearest()
        {
            BootHub();
            Vector3 spot = new Vector3(9f, 0f, -9f);
            // The far pickup is 0.9 m west and the near one 0.5 m east; both must be within reach
            // of the player at the spot.
            LootPickup far = DropGold(spot + new Vector3(-0.9f, 0f, 0f), 7);
            LootPickup near = DropGold(spot + new Vector3(0.5f, 0f, 0f), 5);
            PlacePlayer(spot);

            Press("e");
            Run(1.5f);
            Assert.Equal(5, Gold);
            Assert.True(near == null);
            // The farther pickup survives the first press; the second press collects it, giving 5
            // + 7 = 12.
            Assert.True(far != null);
            Press("e");
            Run(1.5f);
            Assert.Equal(12, Gold);
        }

        // Job 4: until the hub tutorial is done, interactions are blocked and the gate's prompt shows.
        [Fact]
        public void TutorialGateBlocksInteractionsUntilCompleted()
        {
            BootHub(tutorialCompleted: false);
            // The gate reads saved progress, so it is checked directly before any press.
            Assert.True(HubTutorialInteractionGate.ShouldBlockInteractions());
            Vector3 spot = new Vector3(9f, 0f, -9f);
            LootPickup loot = DropGold(spot + new Vector3(0.5f, 0f, 0f), 5);
            PlacePlayer(spot);
            Press("e");
            Run(1.5f);
            Assert.Equal(0, Gold);
            Assert.True(loot != null);

            PlacePlayer(ProgressRig.AlchemistPosition + new Vector3(1.2f, 0f, 0f));
            TMP_Text prompt = Prompt();
            Assert.True(prompt.gameObject.activeInHierarchy);
            // Near the alchemist the prompt shows the gate's message instead of the usual
            // interaction text.
            Assert.Equal(HubTutorialInteractionGate.BlockMessage, prompt.text);
            Press("e");
            Run(0.5f);
            Assert.False(DialogueRunner.IsAnyDialogueRunning);

            // Marking the tutorial complete lifts the gate at once, with no restart.
            ProgressManager.Instance.MarkHubTutorialCompleted();
            Assert.False(HubTutorialInteractionGate.ShouldBlockInteractions());
            PlacePlayer(spot);
            Press("e");
            Run(1.5f);
            Assert.Equal(5, Gold);
        }

        // Job 5: Escape pauses (time, audio and input stop, the shop stays shut, minimap and arrow hide) and resumes.
        [Fact]
        public void EscapePausesAndResumes()
        {
            BootHub();
            // The spot 1.2 m south of the ability table is close enough for E to open the upgrade
            // window once the game resumes.
            PlacePlayer(ProgressRig.AbilityTablePosition + new Vector3(0f, 0f, -1.2f));
            Run(1f);
            GameObject arrow = GameObject.Find("Navigation Arrow").transform.Find("Arrow Model").gameObject;
            Transform questIcon = Find<SnapshotMinimapController>().transform.Find("Markers/Quest Target Icon");
            Assert.True(arrow.activeSelf);
            Assert.True(questIcon.gameObject.activeSelf);

            Press("escape");
            Assert.True(PauseMenuController.IsPaused);
            Assert.Equal(0f, Time.timeScale);
            Assert.True(AudioListener.pause);
            Assert.NotNull(GameObject.Find("Pause Panel"));
            Assert.False(arrow.activeSelf);
            Assert.False(questIcon.gameObject.activeSelf);
            // The position is recorded so the check below can show neither W nor E moved the
            // player while paused.
            Vector3 held = Player.transform.position;
            InputHost.Press("w");
            Run(0.5f);
            // Even with W held, the input reader reports no movement while paused.
            Assert.Equal(Vector2.zero, Player.GetComponent<PlayerInputReader>().MoveInput);
            InputHost.Release("w");
            Press("e");
            Assert.False(UpgradeWindowController.IsAnyOpen);
            Assert.Equal(held, Player.transform.position);

            Press("escape");
            Assert.False(PauseMenuController.IsPaused);
            Assert.Null(GameObject.Find("Pause Panel"));
            Assert.Equal(1f, Time.timeScale);
            Assert.False(AudioListener.pause);
            // The arrow is checked only after half a second, whereas the pause panel and the time
            // scale are checked right after Escape.
            Run(0.5f);
            Assert.True(arrow.activeSelf);
            Press("e");
            Assert.True(UpgradeWindowController.IsAnyOpen);
        }

        // The Escape that closes the shop does not pause; the next one does.
        [Fact]
        public void EscapeThatClosesTheShopDoesNotPause()
        {
            BootHub();
            PlacePlayer(ProgressRig.AbilityTablePosition + new Vector3(0f, 0f, -1.2f));
            Press("e");
            Assert.True(UpgradeWindowController.IsAnyOpen);

            // This Escape is taken up by closing the upgrade window, so no pause starts until the
            // next one.
            Press("escape");
            Assert.False(UpgradeWindowController.IsAnyOpen);
            Assert.False(PauseMenuController.IsPaused);
            Press("escape");
            Assert.True(PauseMenuController.IsPaused);
        }

        // The game-over screen clears a pause and hides its panel; Escape then does not pause over it.
        [Fact]
        public void GameOverClearsThePauseAndEscapeIsIgnoredOnIt()
        {
            BootHub();
            Press("escape");
            Assert.True(PauseMenuController.IsPaused);

            // ShowGameOver ends the pause that is already open and removes its panel.
            Find<GameOverController>().ShowGameOver();
            Assert.False(PauseMenuController.IsPaused);
            Assert.Null(GameObject.Find("Pause Panel"));
            Press("escape");

            Assert.False(PauseMenuController.IsPaused);
            Assert.Null(GameObject.Find("Pause Panel"));
            Assert.True(GameOverController.IsGameOver);
            // Time stays stopped though the pause is off, so the stop now comes from the game-over
            // screen.
            Assert.Equal(0f, Time.timeScale);
        }
    }
}
