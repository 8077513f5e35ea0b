/*
 * Boots the game from its first scene and checks what start-up leaves behind: the main menu is
 * active, and the audio and fade controllers are present. It then checks that saved progress and
 * the text-speed setting are read back after a restart.
 */
using Example;
using TheLastPotion.Progress;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace Tests
{
    public sealed class BuildTests : TestWorld
    {
        [Fact]
        public void BootRunsTheBootstrapsAndLoadsTheFirstScene()
        {
            Boot(GameScenes.FirstScene);
            Run(1f);

            Assert.Equal(GameScenes.MainMenu, SceneManager.GetActiveScene().name);
            Assert.NotNull(Find<GameAudioManager>());
            Assert.NotNull(Find<SceneFadeController>());
            // At least 60 frames must have run, so a second of Run is not finished in a few large
            // steps.
            Assert.True(Time.frameCount >= 60);
        }

        [Fact]
        public void ProgressFileAndPlayerPrefsSurviveARestart()
        {
            Boot(GameScenes.FirstScene);
            ProgressManager progress = ProgressManager.EnsureInstance();
            progress.MarkIntroCompleted();
            Assert.True(progress.SaveGame(false));
            TextSpeedSettings.Set(TextSpeedPreset.Fast, true);

            // The restart comes after both the save and the text-speed write, so the checks below
            // read values that had to outlive it.
            Restart(GameScenes.FirstScene);

            Assert.True(ProgressManager.EnsureInstance().IntroCompleted);
            Assert.Equal(TextSpeedPreset.Fast, TextSpeedSettings.Current);
        }
    }
}
