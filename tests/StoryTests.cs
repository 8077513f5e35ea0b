/*
 * Plays the story scenes end to end through the running engine. Each fact either writes a save
 * through the progress API or boots a scene. It then drives the player with simulated keys and
 * direct teleports, and asserts on the story controllers' states, dialogue ids, scene objects and
 * saved progress. The helpers share one pattern: press or hold input, then advance game time with
 * Run or RunUntil, because state changes only show after frames are stepped. SaveCarrying and the
 * Boot helpers write progress in a booted first scene, save it, and Restart into the target scene,
 * so each encounter begins from a reloaded save. Several facts restart a second time to check that
 * finished progress survives a reload.
 */
using System;
using System.Collections.Generic;
using Example;
using TheLastPotion.Progress;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using Xunit;

namespace Tests
{
    /// <summary>Issue 9: the intro, Tessa's tour, the consequence encounter, the final battle and the trigger.</summary>
    public sealed class StoryTests : TestWorld
    {
        // ---- the start's input and the saves the story begins from ----

        private static void Press(string control) => CommandHost.Hold(control, 0f);

        /// <summary>
        /// Advances game time until the condition holds or the time runs out, and returns whether
        /// it held; callers wrap it in Assert.True so a timeout fails the fact.
        /// </summary>
        private static bool RunUntil(Func<bool> condition, float seconds = 10f) => EngineHost.RunUntil(condition, seconds);

        /// <summary>Presses E until the runner that shows the dialogue has closed it.</summary>
        private static void FinishDialogue(Func<DialogueRunner> runner)
        {
            // The runner is looked up again on every check because the delegate can return a
            // different or destroyed runner as dialogues change. The cap of 40 presses, each
            // followed by 0.1 s, gives at most 4 seconds of game time. A dialogue that needs more
            // presses than that fails the assertion below instead of looping forever.
            for (int i = 0; i < 40 && runner() != null && runner().IsRunning; i++)
            {
                // One press can either finish the typing of a line or advance to the next line, so
                // several presses are expected per dialogue.
                Press("e");
                Run(0.1f);
            }

            // Passes when there is no runner at all, as well as when the runner exists but has
            // stopped.
            Assert.False(runner() != null && runner().IsRunning, "dialogue did not end");
        }

        /// <summary>
        /// The shared scene runner is found by its object name; this returns null when that object
        /// is absent or has no DialogueRunner.
        /// </summary>
        private static DialogueRunner SceneRunner() => GameObject.Find("Dialogue Runner")?.GetComponent<DialogueRunner>();

        /// <summary>Writes, through the progress API as play would, a save at the given quest with the potion carried.</summary>
        private static void SaveCarrying(int questIndex, string lastScene)
        {
            // Progress is built in the first scene and only saved here; callers Restart into the
            // scene they need, so the encounter reads this state back from disk.
            Boot(GameScenes.FirstScene);
            ProgressManager progress = ProgressManager.EnsureInstance();
            progress.MarkHubTutorialCompleted();
            // Each pass processes one alchemist visit, and every quest before the target one is
            // delivered. For example, questIndex 3 gives four visits and deliveries for quests 0,
            // 1 and 2, leaving quest 3 issued and undelivered. Each delivery must report Success
            // or the save is not written.
            for (int i = 0; i <= questIndex; i++)
            {
                progress.ProcessAlchemistInteraction();
                if (i < questIndex)
                {
                    Assert.Equal(QuestDeliveryResult.Success, progress.TryDeliverQuestPotion(i));
                }
            }

            // Guards against building the wrong save: the encounter for this quest must be
            // startable before the save is written.
            Assert.True(progress.CanStartQuestEncounter(questIndex));
            // The recorded last scene is written into the save along with the quest state.
            progress.SetLastScene(lastScene);
            Assert.True(progress.SaveGame(false));
        }

        private static void WalkInto(string key, Func<bool> arrived)
        {
            // The key is held until the condition holds, for at most 6 seconds. It is always
            // released before the assertion so that a failure does not leave it held.
            InputHost.Press(key);
            bool reached = RunUntil(arrived, 6f);
            InputHost.Release(key);
            // The extra 0.1 s lets the release take effect before later steps read positions or
            // states.
            Run(0.1f);
            Assert.True(reached, "walking with " + key + " did not get there");
        }

        private static void PutPlayerAt(Vector3 position)
        {
            // The transform and the rigidbody are both moved so that the next physics step does
            // not use the old body position.
            Player.transform.position = position;
            Rigidbody body = Player.GetComponent<Rigidbody>();
            if (body != null)
            {
                body.position = position;
            }

            // Stepping 0.1 s lets trigger volumes and proximity checks react to the new position
            // before the caller asserts.
            Run(0.1f);
        }

        // ---- job 1: the first-launch intro ----

        [Fact]
        public void IntroTypesItsLinesAdvancesOnEachKeyMarksDoneAndHandsOverToTessa()
        {
            Boot(GameScenes.Hub);
            var intro = Find<FirstGameIntroSequence>();
            var message = (TMP_Text)SceneKit.Get(intro, "messageText");
            var lines = (string[])SceneKit.Get(intro, "introLines");
            // After 0.6 s the first intro line is expected on the black screen, with the player
            // held by the story lock.
            Run(0.6f);

            Assert.True(GameObject.Find("Black Screen").activeInHierarchy);
            Assert.Equal(lines[0], message.text);
            Assert.True(Player.GetComponent<PlayerStoryLock>().IsLocked);

            Run(1f);
            // One more second of play should have revealed 1.25 seconds' worth of characters at
            // the configured speed, within 2 characters. For example, at 40 characters per second
            // that is 50, accepted from 48 to 52.
            float typed = TextSpeedSettings.GetCharactersPerSecond() * 1.25f;
            Assert.InRange(message.maxVisibleCharacters, typed - 2f, typed + 2f);

            // The keys rotate so that every accepted key is used both to finish typing and to
            // advance. For example, i = 0 presses e then space, and i = 1 presses space then
            // enter.
            string[] keys = { "e", "space", "enter", "mouse" };
            // The loop runs lines.Length + 1 times, so the last pass presses again after the final
            // line. That pass only checks that the text stays and is fully shown, then the intro
            // is expected to be marked done.
            for (int i = 0; i <= lines.Length; i++)
            {
                string shown = message.text;
                Press(keys[i % keys.Length]);
                // The first press of a pair must reveal the whole current line at once, which
                // shows as int.MaxValue visible characters, without changing the text.
                Assert.Equal(int.MaxValue, message.maxVisibleCharacters);
                Assert.Equal(shown, message.text);
                // The second press of a pair advances. After 0.05 s the next line must be shown,
                // except after the last line, where no line is compared.
                Press(keys[(i + 1) % keys.Length]);
                Run(0.05f);
                if (i + 1 < lines.Length)
                {
                    Assert.Equal(lines[i + 1], message.text);
                }
            }

            Assert.True(ProgressManager.Instance.IntroCompleted);
            var tessa = Find<TessaHubGuide>();
            Assert.True(RunUntil(() => tessa.State == TessaGuideState.OpeningDialogue, 3f));
            Assert.Null(GameObject.Find("Black Screen"));

            // Saving and restarting the hub checks that the finished intro is stored. The black
            // screen must not come back, and the opening dialogue with the tessa_opening id must
            // start directly.
            Assert.True(ProgressManager.Instance.SaveGame(false));
            Restart(GameScenes.Hub);
            Run(0.2f);

            Assert.Null(GameObject.Find("Black Screen"));
            Assert.True(Find<TessaHubGuide>().IsDialogueRunning);
            Assert.Equal("tessa_opening", Find<TessaHubGuide>().GetComponentInChildren<DialogueRunner>().CurrentDialogue.DialogueId);
        }

        // ---- job 2: Tessa's tour ----

        private TessaHubGuide BootHubAfterIntro()
        {
            Boot(GameScenes.FirstScene);
            // Marks only the intro as done, so the hub starts with the tour's opening dialogue and
            // no tour progress.
            ProgressManager.EnsureInstance().MarkIntroCompleted();
            Assert.True(ProgressManager.Instance.SaveGame(false));
            Restart(GameScenes.Hub);
            return Find<TessaHubGuide>();
        }

        [Fact]
        public void TessaTalksWalksToEachStopWaitsForThePlayerAndEndsAtHerReadingSpot()
        {
            TessaHubGuide tessa = BootHubAfterIntro();
            // A local function is used so that each call re-queries the runner under the guide's
            // children.
            DialogueRunner tessaRunner() => tessa.GetComponentInChildren<DialogueRunner>();
            Assert.True(RunUntil(() => tessa.State == TessaGuideState.OpeningDialogue, 1f));
            // Called twice so that a dialogue starting right after the first one closes is also
            // finished. If nothing is running, the second call presses nothing and passes.
            FinishDialogue(tessaRunner);
            FinishDialogue(tessaRunner);

            Vector3[] stops = { StoryRig.AlchemistStop, StoryRig.BlacksmithStop, StoryRig.CampStop };
            for (int step = 0; step < stops.Length; step++)
            {
                // At each stop the guide must arrive within 1 unit of that stop and record the
                // stop's index as the saved tour step, so the steps run 0, 1 and 2.
                Assert.True(RunUntil(() => tessa.State == TessaGuideState.WaitingForPlayer, 15f), "stop " + step);
                Assert.True(Vector3.Distance(tessa.transform.position, stops[step]) < 1f);
                Assert.Equal(step, ProgressManager.Instance.TessaTutorialStep);
                // Half a second with the player still away checks that the guide keeps waiting
                // rather than moving on by herself.
                Run(0.5f);
                Assert.Equal(TessaGuideState.WaitingForPlayer, tessa.State);

                // Placing the player 2 units along x from the stop must start that stop's dialogue
                // within the 0.1 s that PutPlayerAt steps.
                PutPlayerAt(stops[step] + new Vector3(2f, 0f, 0f));
                Assert.Equal(TessaGuideState.TourPointDialogue, tessa.State);
                FinishDialogue(tessaRunner);
            }

            Assert.True(ProgressManager.Instance.HubTutorialCompleted);
            // After the last stop the hub tutorial counts as done, and the guide walks to her
            // reading spot, where she must end within 0.3 units.
            Assert.True(RunUntil(() => tessa.State == TessaGuideState.Reading, 15f));
            Assert.True(Vector3.Distance(tessa.transform.position, StoryRig.ReadingSpot) < 0.3f);

            PutPlayerAt(StoryRig.ReadingSpot + new Vector3(1.5f, 0f, 0f));
            // Pressing E beside the reading guide starts the repeatable reading dialogue, which is
            // identified by the tessa_reading_repeat_runtime id.
            Press("e");
            Assert.True(tessaRunner().IsRunning);
            Assert.Equal("tessa_reading_repeat_runtime", tessaRunner().CurrentDialogue.DialogueId);
        }

        [Fact]
        public void ARestartResumesTheTourAtTheSavedStep()
        {
            Boot(GameScenes.FirstScene);
            // A save at tour step 1 must send the guide straight to the second stop. No dialogue
            // should be running, which shows that the opening is skipped on resume.
            ProgressManager.EnsureInstance().SetTessaTutorialStep(1);
            Assert.True(ProgressManager.Instance.SaveGame(false));
            Restart(GameScenes.Hub);
            var tessa = Find<TessaHubGuide>();

            Assert.True(RunUntil(() => tessa.State == TessaGuideState.WaitingForPlayer, 15f));
            Assert.True(Vector3.Distance(tessa.transform.position, StoryRig.BlacksmithStop) < 1f);
            Assert.False(tessa.GetComponentInChildren<DialogueRunner>().IsRunning);
        }

        // ---- job 3: the consequence encounter ----

        private ConsequenceEncounterController BootConsequence()
        {
            // Quest 0 is issued and carried, and Story is stored as the last scene, so the restart
            // loads the consequence encounter in its Awaiting state.
            SaveCarrying(0, GameScenes.Story);
            Restart(GameScenes.Story);
            return Find<ConsequenceEncounterController>();
        }

        private static void WinJointBattle()
        {
            // Every enemy under the joint battle group takes damage equal to its maximum health.
            // The 0.2 s afterwards lets the encounter notice that all of them are down.
            foreach (HealthComponent enemy in GameObject.Find("Joint Battle Enemies").GetComponentsInChildren<HealthComponent>())
            {
                enemy.TakeDamage(enemy.MaxHealth);
            }

            Run(0.2f);
        }

        private void DriveToWaitingForPotion(ConsequenceEncounterController encounter)
        {
            // Runs the fixed order the encounter needs before the potion can be handed over: walk
            // in, finish the intro, win the joint battle, and finish the after-battle dialogue.
            WalkInto("w", () => encounter.State != ConsequenceEncounterState.Awaiting);
            FinishDialogue(SceneRunner);
            WinJointBattle();
            FinishDialogue(SceneRunner);
            Assert.Equal(ConsequenceEncounterState.WaitingForPotion, encounter.State);
        }

        [Fact]
        public void WalkingInStartsTheEncounterAndThePotionGoesToTheAllyWhoDrinksWarnsAndTransforms()
        {
            ConsequenceEncounterController encounter = BootConsequence();
            Assert.Equal(ConsequenceEncounterState.Awaiting, encounter.State);

            WalkInto("w", () => encounter.State != ConsequenceEncounterState.Awaiting);
            // The encounter may pass through other states right after the walk-in, so the intro
            // state is waited for, for up to 1 s, and not asserted at once.
            Assert.True(RunUntil(() => encounter.State == ConsequenceEncounterState.IntroDialogue, 1f));
            Assert.Equal("edric_intro", SceneRunner().CurrentDialogue.DialogueId);
            FinishDialogue(SceneRunner);

            Assert.Equal(ConsequenceEncounterState.FightingTogether, encounter.State);
            Assert.True(GameObject.Find("Joint Battle Enemies").activeSelf);
            WinJointBattle();
            Assert.Equal(ConsequenceEncounterState.AfterBattleDialogue, encounter.State);
            FinishDialogue(SceneRunner);
            Assert.Equal(ConsequenceEncounterState.WaitingForPotion, encounter.State);

            Transform ally = GameObject.Find("Sir Edric").transform;
            PutPlayerAt(ally.position + new Vector3(1.5f, 0f, 0f));
            // Standing 1.5 units from the ally must show the interaction prompt before E is
            // pressed.
            Assert.True(GameObject.Find(DialogueRig.PromptName) != null);
            Press("e");

            Assert.True(encounter.PotionDelivered);
            Assert.Equal(QuestPhase.ReturnToAlchemist, ProgressManager.Instance.CurrentQuestPhase);
            // The phase change must already be written to disk. The save file's JSON is searched
            // for the questPhase key followed by the enum's integer value.
            Assert.Contains("\"questPhase\": " + (int)QuestPhase.ReturnToAlchemist, System.IO.File.ReadAllText(SaveFile()));
            Assert.True(RunUntil(() => encounter.State == ConsequenceEncounterState.DrinkingPotion, 0.5f));
            Assert.True(GameObject.Find("Potion Bottle") != null);
            // The ally's animator must record that the DrinkPotion trigger fired.
            Assert.Contains("DrinkPotion", ally.GetComponent<Animator>().FiredTriggers);
            Assert.True(RunUntil(() => encounter.State == ConsequenceEncounterState.WarningDialogue, 5f));
            FinishDialogue(SceneRunner);
            Assert.Equal(ConsequenceEncounterState.Transforming, encounter.State);
        }

        /// <summary>
        /// Returns the first .json file anywhere under this fact's data folder. It throws if no
        /// save has been written yet.
        /// </summary>
        private string SaveFile() => System.IO.Directory.GetFiles(DataFolder, "*.json", System.IO.SearchOption.AllDirectories)[0];

        [Fact]
        public void EFarFromTheAllyGivesNoPotion()
        {
            ConsequenceEncounterController encounter = BootConsequence();
            DriveToWaitingForPotion(encounter);
            // Six units away is outside the range that the 1.5-unit placement used, so E must
            // leave the state, the delivery flag and the quest phase unchanged.
            PutPlayerAt(GameObject.Find("Sir Edric").transform.position + new Vector3(6f, 0f, 0f));

            Press("e");
            Run(0.5f);

            Assert.Equal(ConsequenceEncounterState.WaitingForPotion, encounter.State);
            Assert.False(encounter.PotionDelivered);
            Assert.Equal(QuestPhase.DeliverPotion, ProgressManager.Instance.CurrentQuestPhase);
        }

        // ---- job 4: the transformation ----

        [Fact]
        public void TheAllyFallsIntoFogTheBossRisesWithItsBarAndItsDeathCompletesTheEncounterForGood()
        {
            ConsequenceEncounterController encounter = BootConsequence();
            DriveToWaitingForPotion(encounter);
            GameObject ally = GameObject.Find("Sir Edric");
            PutPlayerAt(ally.transform.position + new Vector3(1.5f, 0f, 0f));
            Press("e");
            Assert.True(RunUntil(() => encounter.State == ConsequenceEncounterState.WarningDialogue, 5f));
            FinishDialogue(SceneRunner);

            // Once the warning dialogue closes, the ally must have fired its Knockdown trigger and
            // have its AI disabled before the fog starts.
            Assert.Contains("Knockdown", ally.GetComponent<Animator>().FiredTriggers);
            Assert.False(ally.GetComponent<SirEdricAllyAI>().enabled);
            Assert.True(RunUntil(() => GameObject.Find("Transformation Fog").GetComponent<ParticleSystem>().isPlaying, 1f));
            // Reads the shake controller's private remaining time through SceneKit; a value above
            // zero means a shake is in progress.
            Assert.True((float)SceneKit.Get(Camera.main.GetComponent<CameraShakeController>(), "remaining") > 0f);
            Assert.True(RunUntil(() => !ally.activeSelf, 1f));
            // The boss is a child of the encounter object and starts inactive. It must appear
            // after the ally is hidden, at the ally's x position to two decimal places.
            GameObject boss = encounter.transform.Find("Twisted Knight").gameObject;
            Assert.False(boss.activeSelf);
            Assert.True(RunUntil(() => boss.activeSelf, 3f));
            Assert.Equal(ally.transform.position.x, boss.transform.position.x, 2);
            Assert.True(RunUntil(() => encounter.State == ConsequenceEncounterState.FightingConsequence, 2f));
            GameObject bar = GameObject.Find("Boss Health Panel");
            Assert.NotNull(bar);
            // The boss health panel must exist, and its name label must show the boss's display
            // name.
            Assert.Equal("Искажённый рыцарь", GameObject.Find("Boss Name").GetComponent<TMP_Text>().text);

            HealthComponent bossHealth = boss.GetComponent<HealthComponent>();
            // Damage equal to maximum health kills the boss in one call. The encounter must then
            // complete and hide the bar.
            bossHealth.TakeDamage(bossHealth.MaxHealth);
            Run(0.1f);
            Assert.Equal(ConsequenceEncounterState.Completed, encounter.State);
            Assert.False(bar.activeSelf);

            // After a restart, the completed state is loaded from the save. The ally and the
            // encounter trigger must no longer be found, and the boss must stay inactive.
            Restart(GameScenes.Story);
            encounter = Find<ConsequenceEncounterController>();
            Assert.Equal(ConsequenceEncounterState.Completed, encounter.State);
            Assert.Null(GameObject.Find("Sir Edric"));
            Assert.Null(GameObject.Find("Encounter Trigger"));
            Assert.False(encounter.transform.Find("Twisted Knight").gameObject.activeSelf);
        }

        [Fact]
        public void AnAllyRootHoldingTheSequenceStillRevealsTheBossAndStartsTheFight()
        {
            ConsequenceEncounterController encounter = BootConsequence();
            NpcTransformationSequence transformation = encounter.GetComponent<NpcTransformationSequence>();
            // Sets the private allyRoot field to the object that holds the transformation sequence
            // itself. This checks the case where hiding the ally root would otherwise hide the
            // sequence.
            SceneKit.Set(transformation, "allyRoot", transformation.gameObject);
            DriveToWaitingForPotion(encounter);
            PutPlayerAt(GameObject.Find("Sir Edric").transform.position + new Vector3(1.5f, 0f, 0f));
            Press("e");
            Assert.True(RunUntil(() => encounter.State == ConsequenceEncounterState.WarningDialogue, 5f));
            FinishDialogue(SceneRunner);

            Assert.True(RunUntil(() => encounter.State == ConsequenceEncounterState.FightingConsequence, 5f));
            Assert.True(encounter.transform.Find("Twisted Knight").gameObject.activeSelf);
            // The sequence's own object must stay active after the boss is shown.
            Assert.True(transformation.gameObject.activeSelf);
        }

        // ---- the trigger's rules ----

        /// <summary>Loads the Story from a save with the hub tutorial done and no quest issued yet.</summary>
        private static ConsequenceEncounterController BootStoryBeforeTheQuest()
        {
            Boot(GameScenes.FirstScene);
            ProgressManager.EnsureInstance().MarkHubTutorialCompleted();
            Assert.True(ProgressManager.Instance.SaveGame(false));
            Restart(GameScenes.Story);
            return Find<ConsequenceEncounterController>();
        }

        /// <summary>
        /// The first row stays in the volume and expects the encounter to start once the quest is
        /// issued. The second row leaves first and expects it to stay Awaiting.
        /// </summary>
        [Theory]
        [InlineData(false, true)]
        [InlineData(true, false)]
        public void AQuestIssuedWhileThePlayerStaysInTheVolumeStartsTheEncounterButNotAfterTheyLeft(bool leaveFirst, bool starts)
        {
            var encounter = BootStoryBeforeTheQuest();

            // Entering before any quest is issued must not start anything; only the later quest
            // can.
            PutPlayerAt(StoryRig.ConsequenceCenter);
            Run(0.3f);
            Assert.Equal(ConsequenceEncounterState.Awaiting, encounter.State);
            if (leaveFirst)
            {
                // The world origin is treated as a place outside the encounter volume.
                PutPlayerAt(Vector3.zero);
            }

            // Issuing the quest while the player is already inside must start the encounter,
            // because no new enter event happens.
            ProgressManager.Instance.ProcessAlchemistInteraction();
            Run(0.3f);

            Assert.Equal(starts, encounter.State != ConsequenceEncounterState.Awaiting);
        }

        [Fact]
        public void ADeathAfterVisitingTheVolumeBeforeTheQuestLeavesTheEncounterToStartLater()
        {
            var encounter = BootStoryBeforeTheQuest();
            PutPlayerAt(StoryRig.ConsequenceCenter);
            // The player visits the volume and leaves before the quest, so the death below happens
            // outside it.
            PutPlayerAt(Vector3.zero);

            PlayerHealth health = Player.GetComponent<PlayerHealth>();
            // The damage is far above any health value, so the player dies. The encounter must
            // stay Awaiting.
            health.TakeDamage(100000);
            Run(0.1f);
            Assert.Equal(ConsequenceEncounterState.Awaiting, encounter.State);

            // After respawning and taking the quest, entering the volume again must start the
            // encounter.
            health.Respawn();
            ProgressManager.Instance.ProcessAlchemistInteraction();
            PutPlayerAt(StoryRig.ConsequenceCenter);
            Assert.NotEqual(ConsequenceEncounterState.Awaiting, encounter.State);
        }

        [Fact]
        public void AnEnemyInTheVolumeStartsNothing()
        {
            SaveCarrying(0, GameScenes.Story);
            Restart(GameScenes.Story);
            var encounter = Find<ConsequenceEncounterController>();
            // A slime is spawned inside the volume while the quest is active. It must stay active
            // for 0.5 s without starting the encounter, which shows that only the player triggers
            // it.
            GameObject slime = UnityEngine.Object.Instantiate(EnemyKit.SlimePrefab(), StoryRig.ConsequenceCenter, Quaternion.identity);
            Run(0.5f);

            Assert.True(slime.activeInHierarchy);
            Assert.Equal(ConsequenceEncounterState.Awaiting, encounter.State);
        }

        // ---- job 5: the final lead-in ----

        private FinalShadowEncounterController BootFinal()
        {
            // Quest 3 is issued and carried, which is the state the final encounter accepts, as
            // the check against quest 2 below shows.
            SaveCarrying(3, GameScenes.Story);
            Restart(GameScenes.Story);
            return Find<FinalShadowEncounterController>();
        }

        private void DriveToShadowSpawn(FinalShadowEncounterController final)
        {
            // Walking right with d enters the final trigger. After the voice dialogue, E drinks
            // the potion, and the shadow is awaited for up to 6 s.
            WalkInto("d", () => final.State != FinalShadowEncounterState.Available);
            FinishDialogue(SceneRunner);
            Press("e");
            Assert.True(RunUntil(() => final.State == FinalShadowEncounterState.FinalBattlePending, 6f));
        }

        [Fact]
        public void TheFinalTriggerLocksThePlayerPlaysTheVoiceAndEDrinksTheReflectionBeforeTheShadowComes()
        {
            FinalShadowEncounterController final = BootFinal();
            var storyLock = Player.GetComponent<PlayerStoryLock>();

            WalkInto("d", () => final.State != FinalShadowEncounterState.Available);
            // Entering the trigger must lock the player's controls at once and start the voice
            // dialogue with the final_unknown_voice id.
            Assert.True(storyLock.IsLocked);
            Assert.Equal(FinalShadowEncounterState.UnknownVoiceDialogue, final.State);
            Assert.Equal("final_unknown_voice", SceneRunner().CurrentDialogue.DialogueId);
            FinishDialogue(SceneRunner);

            GameObject prompt = GameObject.Find("Final Potion Prompt");
            Assert.NotNull(prompt);
            // A second of waiting with the prompt shown must not move the encounter on; only E
            // does.
            Run(1f);
            Assert.Equal(FinalShadowEncounterState.UnknownVoiceDialogue, final.State);
            Press("e");
            Assert.Equal(FinalShadowEncounterState.PlayerDrinkingPotion, final.State);
            Assert.False(prompt.activeSelf);
            // Drinking here moves the quest to ReturnToAlchemist, in the same way as the delivery
            // in the consequence encounter.
            Assert.Equal(QuestPhase.ReturnToAlchemist, ProgressManager.Instance.CurrentQuestPhase);

            // The aura is a child object of the player named Gold aura. It must start playing
            // before the fog and the player's shadow appear.
            ParticleSystem aura = Player.transform.Find("Gold aura").GetComponent<ParticleSystem>();
            Assert.True(RunUntil(() => aura.isPlaying, 5f));
            Assert.True(RunUntil(() => final.State == FinalShadowEncounterState.FinalBattlePending, 2f));
            Assert.True(GameObject.Find("Final Fog") != null);
            Assert.True(GameObject.Find("Player Shadow") != null);
        }

        [Fact]
        public void ThePlayersDeathBeforeTheBattleInterruptsTheLeadInAndFreesThePlayer()
        {
            FinalShadowEncounterController final = BootFinal();
            GameObject blocker = new GameObject("Arena Blocker");
            blocker.SetActive(false);
            SceneKit.Set(final, "arenaBlockers", new[] { blocker });
            WalkInto("d", () => final.State != FinalShadowEncounterState.Available);
            Assert.True(blocker.activeSelf);

            // Dying during the lead-in must interrupt it: the blockers go off, the dialogue stops
            // and the lock is released.
            Player.GetComponent<PlayerHealth>().TakeDamage(100000);
            Run(0.1f);

            Assert.Equal(FinalShadowEncounterState.Interrupted, final.State);
            Assert.False(blocker.activeSelf);
            Assert.False(SceneRunner().IsRunning);
            Assert.False(Player.GetComponent<PlayerStoryLock>().IsLocked);
            // An interrupted encounter refuses to be started again by the trigger.
            Assert.False(final.TryActivateFromTrigger(Player));
        }

        [Fact]
        public void TheFinalTriggerDoesNothingBeforeTheFinalQuest()
        {
            // With quest 2 carried, the final trigger must ignore both entering and a later death,
            // staying Available with the player unlocked.
            SaveCarrying(2, GameScenes.Story);
            Restart(GameScenes.Story);
            var final = Find<FinalShadowEncounterController>();

            PutPlayerAt(StoryRig.FinalCenter);
            Run(0.5f);

            Assert.Equal(FinalShadowEncounterState.Available, final.State);
            Assert.False(Player.GetComponent<PlayerStoryLock>().IsLocked);
            Player.GetComponent<PlayerHealth>().TakeDamage(100000);
            Run(0.1f);
            Assert.Equal(FinalShadowEncounterState.Available, final.State);
        }

        // ---- job 6: the final battle and the ending ----

        [Fact]
        public void TheShadowFightsWithItsBarAndItsDeathEndsTheGameBackToTheMainMenu()
        {
            FinalShadowEncounterController final = BootFinal();
            DriveToShadowSpawn(final);
            GameObject shadow = GameObject.Find("Player Shadow");
            // The shadow must appear at the rig's spawn point, checked on x to one decimal place.
            Assert.Equal(StoryRig.ShadowSpawn.x, shadow.transform.position.x, 1);

            Assert.True(RunUntil(() => GameObject.Find("Boss Health Panel") != null, 3f));
            Assert.Equal("Тень", GameObject.Find("Boss Name").GetComponent<TMP_Text>().text);
            Assert.True((float)SceneKit.Get(Camera.main.GetComponent<CameraShakeController>(), "remaining") > 0f);
            // The player is unlocked once the battle has started, so the fight can be played.
            Assert.True(RunUntil(() => final.State == FinalShadowEncounterState.FinalBattleStarted, 2f));
            Assert.False(Player.GetComponent<PlayerStoryLock>().IsLocked);
            // Where the walk-in stopped (x 10.6), the Shadow's arrows (12) cross the encounter's trigger volume to the player.
            var hits = new List<int>();
            Player.GetComponent<PlayerHealth>().OnDamaged += amount => hits.Add(amount);
            Assert.True(RunUntil(() => hits.Contains(12), 8f));

            HealthComponent health = shadow.GetComponent<HealthComponent>();
            // Half of the maximum health must lead to summoned enemies within 8 s. The following
            // full-health hit then kills the shadow.
            health.TakeDamage(health.MaxHealth / 2);
            Assert.True(RunUntil(() => UnityEngine.Object.FindObjectsByType<SummonedEnemyRuntime>(FindObjectsSortMode.None).Length > 0, 8f));
            health.TakeDamage(health.MaxHealth);
            Run(0.1f);
            // The shadow's death must request the ending at once, remove the health panel and
            // clear every summoned enemy.
            Assert.Equal(FinalShadowEncounterState.EndingRequested, final.State);
            Assert.Null(GameObject.Find("Boss Health Panel"));
            Assert.Empty(UnityEngine.Object.FindObjectsByType<SummonedEnemyRuntime>(FindObjectsSortMode.None));

            Assert.True(RunUntil(() => GameObject.Find("Ending Panel") != null, 5f));
            // The true argument includes inactive children, so every renderer on the player must
            // be switched off during the ending.
            Assert.All(Player.GetComponentsInChildren<Renderer>(true), r => Assert.False(r.enabled));
            Assert.True(GameObject.Find("PlayerShadowBoss(Clone)") != null);
            // The ending text must come to show an [E] prompt; pressing E then loads the main menu
            // within 10 s.
            Assert.True(RunUntil(() => GameObject.Find("Ending Text").GetComponent<TMP_Text>().text.Contains("[E]"), 3f));

            Press("e");
            Assert.True(RunUntil(() => SceneManager.GetActiveScene().name == GameScenes.MainMenu, 10f));
        }
    }
}
