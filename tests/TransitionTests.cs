/*
 * Checks scene transitions: the fade overlay and the audio volume tied to it, hub exits that load
 * through the loading scene or straight to the target, and the exit blocked by the unfinished hub
 * tutorial. It also checks the loading bar's pacing, and how arrival places the player and applies
 * the shooting rule. RecordLoads hooks SceneManager's unload and load events to build an ordered
 * log. That log captures the overlay's alpha and the stored SceneTransitionData target at the
 * moment the old scene goes, and the facts compare it with exact expected sequences. Several facts
 * set SceneTransitionData before booting the loading scene directly, so the loading step can be
 * checked without walking to an exit.
 */
using System.Collections.Generic;
using Example;
using TheLastPotion.Progress;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

namespace Tests
{
    /// <summary>Issue 11: fades, scene exits, the blocked exit, the loading screen and spawn points.</summary>
    public sealed class TransitionTests : TestWorld
    {
        /// <summary>
        /// Filled by RecordLoads in event order and compared whole, so any extra or missing scene
        /// change fails the comparison.
        /// </summary>
        private readonly List<string> loads = new List<string>();

        private static Image FadeOverlay => Find<SceneFadeController>().GetComponentInChildren<Image>();

        private static float SceneVolume => GameAudioManager.Instance.SceneTransitionVolumeMultiplier;

        private static string ActiveScene => SceneManager.GetActiveScene().name;

        private static Vector3 PlayerPosition => Player.transform.position;

        /// <summary>Progress made before the run, as a save that has the hub tutorial behind it.</summary>
        private static void FinishTutorial() => ProgressManager.EnsureInstance().MarkHubTutorialCompleted();

        /// <summary>Notes each scene change with the darkness and the stored transition as the old scene goes.</summary>
        private void RecordLoads()
        {
            // Each unload is logged as the alpha to two decimals, then the stored scene name and
            // spawn id. For example, out alpha=1.00 target=Wilds/FromHub means the old scene left
            // fully dark while heading to Wilds at FromHub.
            SceneManager.sceneUnloaded += scene => loads.Add(string.Format(
                "out alpha={0:0.00} target={1}/{2}",
                FadeOverlay.color.a, SceneTransitionData.TargetSceneName, SceneTransitionData.TargetSpawnPointId));
            SceneManager.sceneLoaded += (scene, mode) => loads.Add("-> " + scene.name);
        }

        private static void RunUntilScene(string sceneName)
        {
            Assert.True(EngineHost.RunUntil(() => ActiveScene == sceneName, 8f), "never reached " + sceneName + ", in " + ActiveScene);
        }

        private static void AssertNear(Vector3 expected, Vector3 actual, float tolerance = 0.05f)
        {
            Assert.True(Vector3.Distance(expected, actual) <= tolerance, "expected " + expected + " but was " + actual);
        }

        // Job 1
        [Fact]
        public void FadeStartsBlackAndSilentFadesInOnTheFirstSceneAndFadesOnRealTime()
        {
            // Booted without the extra Step that Boot does, so the first state, black and silent,
            // is seen before the fade begins.
            EngineHost.Boot(GameScenes.FirstScene, typeof(ProgressManager).Assembly);

            Assert.Equal(1f, FadeOverlay.color.a);
            Assert.Equal(0f, SceneVolume);
            Assert.True(FadeOverlay.raycastTarget);
            // The fade canvas's sorting order is expected to be exactly 32767.
            Assert.Equal(32767, Find<SceneFadeController>().GetComponent<Canvas>().sortingOrder);

            // After 0.6 s the fade-in has ended: the overlay is clear, the volume is full and the
            // overlay no longer catches clicks.
            Run(0.6f);
            Assert.Equal(0f, FadeOverlay.color.a);
            Assert.Equal(1f, SceneVolume);
            Assert.False(FadeOverlay.raycastTarget);

            // Paused game: the fade still runs on unscaled time, and the volume mirrors the darkness.
            Time.timeScale = 0f;
            // The one-second fade-out must still advance with time scale at 0, reaching about half
            // darkness after 0.5 s.
            Find<SceneFadeController>().StartCoroutine(SceneFadeController.FadeOut(1f));
            Run(0.5f);
            Assert.InRange(FadeOverlay.color.a, 0.45f, 0.55f);
            // The volume equals one minus the alpha, checked to three decimals. For example, alpha
            // 0.5 gives volume 0.5.
            Assert.Equal(1f - FadeOverlay.color.a, SceneVolume, 3);
            Run(0.6f);
            Assert.Equal(1f, FadeOverlay.color.a);
            Assert.Equal(0f, SceneVolume);
            // A zero-length fade-in must finish within one engine step.
            Find<SceneFadeController>().StartCoroutine(SceneFadeController.FadeIn(0f));
            EngineHost.Step();
            Assert.Equal(0f, FadeOverlay.color.a);
            Assert.Equal(1f, SceneVolume);
        }

        // Job 2
        [Fact]
        public void WalkingIntoTheHubExitFadesOutThenLoadsTheLoadingSceneAndTheWilds()
        {
            FinishTutorial();
            Boot(GameScenes.Hub);
            Run(1f);
            RecordLoads();

            CommandHost.Hold("w", 3f);
            RunUntilScene(GameScenes.Wilds);

            // The hub leaves fully dark with Wilds and FromHub stored. By the time the loading
            // scene leaves, the scene name has been cleared and only the spawn id FromHub remains
            // for arrival.
            Assert.Equal(new[]
            {
                "out alpha=1.00 target=Wilds/FromHub", "-> LoadingScene",
                "out alpha=1.00 target=/FromHub", "-> Wilds"
            }, loads);
        }

        // Job 3
        [Fact]
        public void BlockedExitShowsTheTutorialMessageThenWalksThePlayerBackOut()
        {
            // Tour step 0 leaves the hub tutorial unfinished, which is what blocks the exit.
            ProgressManager.EnsureInstance().SetTessaTutorialStep(0);
            Boot(GameScenes.Hub);
            Run(1f);
            RecordLoads();

            CommandHost.Hold("w", 3f);
            Assert.True(EngineHost.RunUntil(() => !Find<DialogueUI>().IsTyping, 5f));
            TMP_Text line = GameObject.Find("Dialogue Text").GetComponent<TMP_Text>();
            Assert.Equal(HubTutorialInteractionGate.BlockMessage, line.text);
            Assert.True(DialogueRunner.IsAnyDialogueRunning);
            float stoppedAt = PlayerPosition.z;
            // The player must be stopped between z 6.9 and 7.6, and the block message must be
            // fully typed in a running dialogue.
            Assert.InRange(stoppedAt, 6.9f, 7.6f);

            // Pressing E closes the message and starts the walk back. It must be at speed 2.1 and
            // face backward along z.
            CommandHost.Hold("e", 0f);
            var movement = Player.GetComponent<PlayerMovement>();
            Assert.Equal(2.1f, movement.CurrentSpeed, 3);
            AssertNear(Vector3.back, movement.LastAimDirection, 0.01f);
            Run(1f);

            Assert.Equal(0f, movement.CurrentSpeed);
            // Speed 2.1 with 1.3 to 1.4 units covered means roughly 0.62 to 0.67 s of walking
            // before the speed drops to 0. No transition must be stored or loaded.
            Assert.InRange(stoppedAt - PlayerPosition.z, 1.3f, 1.4f);
            Assert.False(DialogueRunner.IsAnyDialogueRunning);
            Assert.Equal(GameScenes.Hub, ActiveScene);
            Assert.False(SceneTransitionData.HasTargetScene);
            Assert.Empty(loads);
        }

        // Job 4
        [Fact]
        public void LoadingScreenFillsItsBarOverTheMinimumTimeThenActivatesTheTarget()
        {
            SceneTransitionData.SetTarget(GameScenes.Wilds, TransitionRig.FromHub);
            Boot(GameScenes.Loading);
            RecordLoads();
            // The loading scene takes the scene name out of SceneTransitionData as it starts.
            Assert.False(SceneTransitionData.HasTargetScene);
            Slider bar = GameObject.Find("LoadingProgressBar").GetComponent<Slider>();
            TMP_Text text = GameObject.Find("LoadingText").GetComponent<TMP_Text>();

            // The load itself is at 0.9 after three frames; the bar shows the slower minimum time.
            Run(1.25f);
            // A bar near 0.5 after 1.25 s is consistent with a minimum time of about 2.5 s. After
            // 2.4 s in total, the scene must still be Loading.
            Assert.InRange(bar.value, 0.48f, 0.52f);
            Assert.Equal("Loading...", text.text);
            Run(1.15f);
            Assert.Equal(GameScenes.Loading, ActiveScene);

            RunUntilScene(GameScenes.Wilds);
            // Recording starts after boot, so only the loading scene's exit and the Wilds load are
            // logged. The fade after arrival must be clear after 0.6 s.
            Assert.Equal(new[] { "out alpha=1.00 target=/FromHub", "-> Wilds" }, loads);
            Run(0.6f);
            Assert.Equal(0f, FadeOverlay.color.a);
        }

        // Job 5
        [Fact]
        public void ArrivalPutsThePlayerOnTheNamedSpawnPointSnapsTheCameraAndAppliesTheShootingRule()
        {
            Boot(GameScenes.Wilds);
            Run(1f);
            // Wilds allows shooting. The trip south to the hub must take it away once the hub
            // applies its rule.
            Assert.True(Player.GetComponent<PlayerCrossbowShooter>().CanShootInCurrentZone);

            CommandHost.Hold("s", 3f);
            RunUntilScene(GameScenes.Hub);
            EngineHost.Step();

            // Arrival at the hub's spawn point puts the player at (2.5, 0, 6.5) facing backward.
            // The camera must sit at the player plus the rig's offset at once, without easing in.
            AssertNear(new Vector3(2.5f, 0f, 6.5f), PlayerPosition);
            AssertNear(Vector3.back, Player.transform.forward, 0.01f);
            AssertNear(PlayerPosition + PlayerRig.CameraOffset, Camera.main.transform.position, 0.01f);
            // The spawn id is consumed on arrival. A short run later, the shooting permission is
            // consumed as well.
            Assert.False(SceneTransitionData.HasTargetSpawnPoint);
            Run(0.2f);
            Assert.False(Player.GetComponent<PlayerCrossbowShooter>().CanShootInCurrentZone);
            Assert.False(SceneTransitionData.HasPendingShootingPermission);
        }

        [Fact]
        public void ExitThatNeedsAPressWaitsForEThenLoadsStory()
        {
            FinishTutorial();
            Boot(GameScenes.Hub);
            Run(1f);

            // Holding s for 1.7 s reaches the Story exit. That exit only waits and shows its
            // prompt text, without loading.
            CommandHost.Hold("s", 1.7f);
            Run(1f);
            Assert.Equal(GameScenes.Hub, ActiveScene);
            Assert.True(SceneTransitionTrigger.HasActiveInteractiveTransition);
            var prompt = (TMP_Text)SceneKit.Get(GameObject.Find("Exit_ToStory").GetComponent<SceneTransitionTrigger>(), "promptText");
            Assert.True(prompt.gameObject.activeInHierarchy);
            Assert.Equal("Нажмите [E]", prompt.text);

            // E hides the prompt and loads Story, where the spawn id must again be consumed.
            CommandHost.Hold("e", 0f);
            Assert.False(prompt.gameObject.activeInHierarchy);
            RunUntilScene(GameScenes.Story);
            EngineHost.Step();
            Assert.False(SceneTransitionData.HasTargetSpawnPoint);
        }

        [Fact]
        public void ExitWithoutLoadingSceneGoesStraightToTheTargetAndDropsTheStoredScene()
        {
            FinishTutorial();
            Boot(GameScenes.Hub);
            // Sets the private useLoadingScene flag to false on the Wilds exit before it is
            // reached.
            SceneKit.Set(GameObject.Find("Exit_ToWilds").GetComponent<SceneTransitionTrigger>(), "useLoadingScene", false);
            Run(1f);
            RecordLoads();

            CommandHost.Hold("w", 3f);
            RunUntilScene(GameScenes.Wilds);

            // Without the loading scene, the hub leaves with the scene name already cleared, and
            // Wilds loads next.
            Assert.Equal(new[] { "out alpha=1.00 target=/FromHub", "-> Wilds" }, loads);
        }

        [Fact]
        public void WithoutAMinimumTimeTheBarShowsTheLoadScaledSoTheHeldNinetyPercentIsFull()
        {
            SceneTransitionData.SetTarget(GameScenes.Wilds, TransitionRig.FromHub);
            EngineHost.Boot(GameScenes.Loading, typeof(ProgressManager).Assembly);
            // With the minimum time at 0, the bar shows load progress divided by 0.9. Raw values
            // 0, 0.3, 0.6 and 0.9 over four steps become 0.00, 0.33, 0.67 and 1.00.
            SceneKit.Set(Find<LoadingSceneController>(), "minimumLoadingTime", 0f);
            Slider bar = GameObject.Find("LoadingProgressBar").GetComponent<Slider>();
            var shown = new List<string>();
            for (int i = 0; i < 4; i++)
            {
                EngineHost.Step();
                shown.Add(bar.value.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture));
            }

            Assert.Equal(new[] { "0.00", "0.33", "0.67", "1.00" }, shown);
            // A full bar does not by itself switch scenes; Wilds is reached only after more
            // running.
            Assert.Equal(GameScenes.Loading, ActiveScene);
            RunUntilScene(GameScenes.Wilds);
        }

        [Fact]
        public void LoadingSceneWithoutATargetWarnsAndStays()
        {
            Boot(GameScenes.Loading);
            // With no target stored, four seconds of running must leave the loading scene in place
            // and log the exact warning.
            Run(4f);

            Assert.Equal(GameScenes.Loading, ActiveScene);
            Assert.Contains("Warning: LoadingSceneController: No target scene was set before opening the loading scene.", Log);
        }

        /// <summary>A saved position beats the spawn id and clears both; an unknown id warns and stays pending.</summary>
        [Theory]
        [InlineData("Nowhere", false, 0f, 0f, "Nowhere")]
        [InlineData("FromWilds", true, -2f, 3f, "")]
        public void SpawnResolverPlacesThePlayer(string spawnId, bool savedPosition, float x, float z, string pendingAfter)
        {
            FinishTutorial();
            SceneTransitionData.SetTarget(GameScenes.Hub, spawnId);
            if (savedPosition)
            {
                SceneTransitionData.SetTargetPlayerPosition(new Vector3(-2f, 0f, 3f));
            }

            Boot(GameScenes.Loading);
            RunUntilScene(GameScenes.Hub);
            EngineHost.Step();

            AssertNear(new Vector3(x, 0f, z), PlayerPosition);
            Assert.Equal(pendingAfter, SceneTransitionData.TargetSpawnPointId);
            Assert.False(SceneTransitionData.HasTargetPlayerPosition);
            // The warning is expected exactly when an id is left pending.
            Assert.Equal(pendingAfter != "", Log.Contains("Warning: PlayerSpawnResolver: Spawn point 'Nowhere' was not found."));
        }

        /// <summary>A permission for another scene stays pending; an empty scene name matches any scene.</summary>
        [Theory]
        [InlineData("Wilds", "Wilds", true)]
        [InlineData("", "Hub", true)]
        [InlineData("Wilds", "Hub", false)]
        public void ShootingPermissionIsConsumedOnlyByItsScene(string forScene, string loaded, bool consumed)
        {
            SceneTransitionData.SetShootingPermission(false, forScene);

            // The permission is stored as false, so the out value is false in every row. This
            // holds both when the permission is consumed and when the call declines and leaves it
            // pending.
            Assert.Equal(consumed, SceneTransitionData.TryConsumeShootingPermission(loaded, out bool allowed));
            Assert.False(allowed);
            Assert.Equal(!consumed, SceneTransitionData.HasPendingShootingPermission);
        }
    }
}
