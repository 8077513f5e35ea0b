using System.Collections.Generic;
using System.IO;
using System.Linq;
using BrataVex.CasualGame;
using Example;
using TheLastPotion.Progress;
using TMPro;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

namespace Tests
{
    /// <summary>Issue 10: the audio service, mixer routing, volume settings, one-shots, ducking, character and button sounds, UI helpers.</summary>
    public sealed class AudioTests : TestWorld
    {
        private static readonly CommandHost Typed = new CommandHost(TextWriter.Null);

        private static GameAudioManager Manager => GameAudioManager.Instance;

        private static AudioSource UiSource => (AudioSource)SceneKit.Get(Manager, "uiAudioSource");

        private static AudioMixer Mixer => (AudioMixer)SceneKit.Get(Manager, "audioMixer");

        private static AudioSettingsController Settings =>
            UnityEngine.Object.FindObjectsByType<AudioSettingsController>(FindObjectsInactive.Include, FindObjectsSortMode.None).Single();

        private static GameObject Named(string name) =>
            UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsInactive.Include, FindObjectsSortMode.None).Single(t => t.name == name).gameObject;

        private static string Label(string name) => Named(name).GetComponentInChildren<TMP_Text>(true).text;

        private static float Db(string parameter)
        {
            Assert.True(Mixer.GetFloat(parameter, out float value));
            return value;
        }

        private static GameObject[] WorldSounds(string clip) =>
            UnityEngine.Object.FindObjectsByType<AudioSource>(FindObjectsSortMode.None)
                .Where(source => source.name == "[Audio] " + clip).Select(source => source.gameObject).ToArray();

        /// <summary>Runs the frames and lists the clips of the world sounds started meanwhile.</summary>
        private static List<string> Listen(float seconds)
        {
            var seen = new HashSet<int>();
            var heard = new List<string>();
            for (int frame = 0; frame < Mathf.RoundToInt(seconds * EngineHost.FrameRate); frame++)
            {
                EngineHost.Step();
                foreach (AudioSource source in UnityEngine.Object.FindObjectsByType<AudioSource>(FindObjectsSortMode.None))
                {
                    if (source.name.StartsWith("[Audio] ") && seen.Add(source.GetInstanceID()))
                    {
                        heard.Add(source.clip.name);
                    }
                }
            }

            return heard;
        }

        private static void Send<T>(string button, ExecuteEvents.EventFunction<T> handler) where T : IEventSystemHandler
        {
            ExecuteEvents.Execute(Named(button), new PointerEventData(EventSystem.current), handler);
        }

        private static void SaveVolumes(float master, float sfx)
        {
            PlayerPrefs.SetFloat("Audio.Master", master);
            PlayerPrefs.SetFloat("Audio.Sfx", sfx);
            PlayerPrefs.Save();
        }

        // Job 1: the bootstrap makes one persistent manager with the game's data; each scene's buttons and
        // characters are bound after its load, and later ones on the rescan.
        [Fact]
        public void ManagerBindsButtonsAndCharactersAfterEachLoadAndOnRescan()
        {
            Boot(GameScenes.FirstScene);
            Run(0.5f);
            GameAudioManager manager = Manager;
            Assert.Equal("[GameAudioManager]", manager.name);
            Assert.Same(Resources.Load<GameAudioData>(GameAssets.AudioDataPath), manager.Data);
            Assert.All(UnityEngine.Object.FindObjectsByType<Button>(FindObjectsInactive.Include, FindObjectsSortMode.None),
                button => Assert.NotNull(button.GetComponent<UIButtonAudio>()));

            SceneManager.LoadScene(GameScenes.Wilds);
            Run(0.5f);

            Assert.Same(manager, Find<GameAudioManager>());
            Assert.Single(UnityEngine.Object.FindObjectsByType<GameAudioManager>(FindObjectsSortMode.None));
            Assert.Equal(CharacterAudioProfile.Player, Player.GetComponent<CharacterAudioEmitter>().Profile);
            Assert.Equal(CharacterAudioProfile.Monster, GameObject.Find("Orc Brute").GetComponent<CharacterAudioEmitter>().Profile);
            Assert.Equal(CharacterAudioProfile.Slime, GameObject.Find("Slime").GetComponent<CharacterAudioEmitter>().Profile);
            Assert.Equal(CharacterAudioProfile.HumanoidNpc, GameObject.Find("Rowan").GetComponent<CharacterAudioEmitter>().Profile);
            Assert.Equal(CharacterAudioProfile.HumanoidNpc, GameObject.Find("Wounded Scout").GetComponent<CharacterAudioEmitter>().Profile);

            SceneManager.LoadScene(GameScenes.Hub);
            Run(0.5f);
            Assert.Equal(CharacterAudioProfile.HumanoidNpc, GameObject.Find("Tessa").GetComponent<CharacterAudioEmitter>().Profile);
            Assert.All(UnityEngine.Object.FindObjectsByType<Button>(FindObjectsInactive.Include, FindObjectsSortMode.None),
                button => Assert.NotNull(button.GetComponent<UIButtonAudio>()));

            Button late = SceneKit.Button(SceneKit.Canvas("LateCanvas").transform, "LateButton", "Позже");
            Run(1.6f);
            Assert.Single(late.GetComponents<UIButtonAudio>());
        }

        // Job 2: the first scene's bootstrap routes the manager to its mixer; volumes go there in decibels and the
        // listener keeps only the transition level. Without a mixer the master volume is the listener's volume.
        [Fact]
        public void FirstSceneRoutesVolumesToTheMixerAndWithoutOneToTheListener()
        {
            SaveVolumes(0.5f, 0.1f);
            Boot(GameScenes.FirstScene);
            Run(1f);

            Assert.Equal(AudioRig.MixerName, Mixer.name);
            Assert.Equal(-6.02f, Db("MasterVolume"), 2);
            Assert.Equal(0f, Db("MusicVolume"), 3);
            Assert.Equal(-20f, Db("SfxVolume"), 3);
            Assert.Equal(1f, AudioListener.volume);
            Assert.Equal("UI", UiSource.outputAudioMixerGroup.name);

            Restart(GameScenes.Wilds);
            Run(1f);
            Assert.Null(Mixer);
            Assert.Equal(0.5f, AudioListener.volume, 3);
        }

        // The saved level becomes decibels by 20·log10, with everything at or below 0.0001 on the -80 dB floor.
        [Theory]
        [InlineData(0.1f, -20f)]
        [InlineData(0f, -80f)]
        public void SavedLevelBecomesMixerDecibels(float level, float decibels)
        {
            SaveVolumes(level, level);
            Boot(GameScenes.FirstScene);

            Assert.Equal(decibels, Db("MasterVolume"), 3);
            Assert.Equal(decibels, Db("SfxVolume"), 3);
        }

        // Job 3: the sliders preview at once with a sample, Back saves, the text speed cycles with its label,
        // and a restart reads everything back.
        [Fact]
        public void SettingsScreenPreviewsSavesOnBackAndIsReadAfterRestart()
        {
            Boot(GameScenes.FirstScene);
            Run(0.3f);
            Typed.Click("Settings");
            Assert.True(Named(AudioRig.SettingsScreenName).activeSelf);
            Assert.False(Named("SettingsEntry").activeSelf);

            int played = UiSource.PlayedClips.Count;
            Typed.Slide("MasterSlider", 0.5f);
            Assert.Equal("ui_click_01", UiSource.PlayedClips.Last());
            Assert.True(UiSource.PlayedClips.Count > played);
            Run(0.3f);
            Typed.Slide("SfxSlider", 0.3f);
            Assert.NotEmpty(WorldSounds("healing_potion_use_01"));
            Typed.Slide("MusicSlider", 0.8f);
            Typed.Slide("UiSlider", 0.4f);
            Assert.Equal(-6.02f, Db("MasterVolume"), 2);
            Assert.Equal(0.3f, Manager.SfxVolume, 3);
            Assert.Equal("3", Label("SfxValue"));
            Assert.False(PlayerPrefs.HasKey("Audio.Master"));

            Typed.Click("TextSpeedButton");
            Assert.Equal("Скорость текста: Нормально", Label("TextSpeedButton"));
            Typed.Click("TextSpeedButton");
            Typed.Click("TextSpeedButton");
            Typed.Click("TextSpeedButton");
            Assert.Equal("Скорость текста: Нормально", Label("TextSpeedButton"));
            Typed.Click("BackButton");
            Assert.False(Named(AudioRig.SettingsScreenName).activeSelf);
            Assert.True(Named("SettingsEntry").activeSelf);

            Restart(GameScenes.FirstScene);
            Assert.Equal(new[] { 0.5f, 0.8f, 0.3f, 0.4f }, new[] { Manager.MasterVolume, Manager.MusicVolume, Manager.SfxVolume, Manager.UiVolume });
            Assert.Equal(TextSpeedPreset.Normal, TextSpeedSettings.Current);
            Typed.Click("Settings");
            Assert.Equal(0.8f, Named("MusicSlider").GetComponent<Slider>().value, 3);
            Assert.Equal("4", Label("UiValue"));
        }

        // Every way of leaving saves what was changed (Back, Apply and Back, the screen going away with its scene);
        // leaving untouched saves nothing.
        [Theory]
        [InlineData("BackButton", true)]
        [InlineData("NewGame", true)]
        [InlineData("BackButton", false)]
        public void LeavingTheScreenSavesOnlyChanges(string leaveBy, bool change)
        {
            Boot(GameScenes.FirstScene);
            Typed.Click("Settings");
            if (change)
            {
                Typed.Slide("MasterSlider", 0.7f);
            }

            Typed.Click(leaveBy);
            Run(1f);

            Assert.Equal(change, PlayerPrefs.HasKey("Audio.Master"));
            Assert.Equal(change ? 0.7f : 0f, PlayerPrefs.GetFloat("Audio.Master", 0f), 3);
        }

        // The value label reads tenths rounded up, 0 only at silence, where the muted icon replaces the normal one.
        [Theory]
        [InlineData(0f, "0", true)]
        [InlineData(0.01f, "1", false)]
        public void VolumeLabelAndMutedIcon(float level, string label, bool muted)
        {
            Boot(GameScenes.FirstScene);
            Typed.Click("Settings");
            Typed.Slide("MusicSlider", 0.5f);
            Typed.Slide("MusicSlider", level);

            Assert.Equal(label, Label("MusicValue"));
            Assert.Equal(muted, Named("MusicMutedIcon").activeSelf);
            Assert.Equal(!muted, Named("MusicIcon").activeSelf);
        }

        // Opened over the paused game the screen lifts the listener pause; closing puts it back only while the game
        // is still paused.
        [Theory]
        [InlineData(false, true)]
        [InlineData(true, false)]
        public void SettingsOverThePauseLiftTheListenerPause(bool resumeWhileOpen, bool pausedAfter)
        {
            Boot(GameScenes.Hub);
            Run(0.3f);
            CommandHost.Hold("escape", 0f);
            Assert.True(AudioListener.pause);
            GameObject pausePanel = (GameObject)SceneKit.Get(Find<PauseMenuController>(), "pausePanel");

            Settings.OpenFrom(pausePanel);
            Assert.False(AudioListener.pause);
            Assert.False(pausePanel.activeSelf);
            if (resumeWhileOpen)
            {
                CommandHost.Hold("escape", 0f);
            }

            Typed.Click("BackButton");
            Assert.Equal(pausedAfter, AudioListener.pause);
            Assert.False(Named(AudioRig.SettingsScreenName).activeSelf);
        }

        // Job 4: UI one-shots play on the UI source; world one-shots get a source of their own at the point,
        // routed to the SFX group and removed a quarter second after the clip.
        [Fact]
        public void OneShotsPlayOnTheUiSourceOrOnATemporaryWorldSource()
        {
            Boot(GameScenes.FirstScene);
            GameAudioData data = Manager.Data;

            Manager.PlayUi(data.gameSaved[0]);
            GameAudioManager.PlayUiRandom(data.uiHover);
            Assert.Equal(new[] { "game_saved_01", "ui_hover_01" }, UiSource.PlayedClips.TakeLast(2));
            Assert.True(UiSource.isPlaying);

            GameAudioManager.PlayWorldRandom(data.bossDeath, new Vector3(3f, 0f, 4f), 0.6f);
            GameObject sound = WorldSounds("boss_death_01").Single();
            AudioSource source = sound.GetComponent<AudioSource>();
            Assert.Equal(new Vector3(3f, 0f, 4f), sound.transform.position);
            Assert.True(source.isPlaying);
            Assert.Equal(0.6f, source.volume, 3);
            Assert.Equal("SFX", source.outputAudioMixerGroup.name);

            Run(2.1f);
            Assert.False(source.isPlaying);
            Assert.NotEmpty(WorldSounds("boss_death_01"));
            Run(0.3f);
            Assert.Empty(WorldSounds("boss_death_01"));
        }

        // Through the SFX group the mixer sets the level, so the source keeps the call's scale; without a mixer
        // the SFX volume scales it.
        [Theory]
        [InlineData(GameScenes.MainMenu, 0.8f)]
        [InlineData(GameScenes.Wilds, 0.4f)]
        public void WorldSoundVolumeWithAndWithoutMixer(string firstScene, float volume)
        {
            SaveVolumes(0.2f, 0.5f);
            Boot(firstScene);

            Manager.PlayWorld(Manager.Data.bossHits[0], Vector3.zero, 0.8f);

            Assert.Equal(volume, WorldSounds("boss_hit_01").Single().GetComponent<AudioSource>().volume, 3);
        }

        // Job 5: while a dialogue runs the world sources fade to half and come back after it; UI sound stays.
        [Fact]
        public void DialogueDucksWorldSoundsAndRestoresThem()
        {
            Boot(GameScenes.Wilds);
            Run(0.3f);
            Manager.PlayWorld(Manager.Data.gameOver[0], Vector3.zero, 0.8f);
            AudioSource world = WorldSounds("game_over_01").Single().GetComponent<AudioSource>();

            Assert.True(Find<DialogueRunner>().TryStartDialogue(DialogueData.CreateRuntime("duck", "Тесса", true, true, "Тише.")));
            Run(0.1f);
            Assert.InRange(world.volume, 0.41f, 0.79f);
            Run(0.2f);
            Assert.Equal(0.4f, world.volume, 3);
            Assert.Equal(1f, UiSource.volume);

            CommandHost.Hold("e", 0f);
            CommandHost.Hold("e", 0f);
            Run(0.6f);
            Assert.False(DialogueRunner.IsAnyDialogueRunning);
            Assert.Equal(0.8f, world.volume, 3);
            Assert.Equal(1f, Manager.WorldDuckingMultiplier);
        }

        // Sounds that start during ducking start ducked, scene sources are found on the rescan, and both return to
        // their own level; sources on a canvas or ignoring the listener pause are never ducked.
        [Fact]
        public void DuckingReachesLaterSourcesAndSparesUiSources()
        {
            Boot(GameScenes.Wilds);
            Run(0.3f);
            var ambience = SceneKit.Node("Ambience").AddComponent<AudioSource>();
            ambience.volume = 0.6f;
            var menuSound = SceneKit.Image(SceneKit.Canvas("SoundCanvas").transform, "Jingle").gameObject.AddComponent<AudioSource>();
            menuSound.volume = 0.7f;
            var pausedSound = SceneKit.Node("PauseSound").AddComponent<AudioSource>();
            pausedSound.ignoreListenerPause = true;
            pausedSound.volume = 0.9f;

            Find<DialogueRunner>().TryStartDialogue(DialogueData.CreateRuntime("duck", "Тесса", true, true, "Тише."));
            Run(0.5f);
            var late = SceneKit.Node("LateAmbience").AddComponent<AudioSource>();
            late.volume = 0.5f;
            Manager.PlayWorld(Manager.Data.gameOver[0], Vector3.zero, 1f);
            AudioSource during = WorldSounds("game_over_01").Single().GetComponent<AudioSource>();
            Assert.Equal(0.5f, during.volume, 3);
            Run(1.6f);
            Assert.Equal(0.3f, ambience.volume, 3);
            Assert.Equal(0.25f, late.volume, 3);
            Assert.Equal(0.7f, menuSound.volume, 3);
            Assert.Equal(0.9f, pausedSound.volume, 3);

            CommandHost.Hold("e", 0f);
            CommandHost.Hold("e", 0f);
            Run(0.6f);
            Assert.Equal(new[] { 0.6f, 0.5f, 1f }, new[] { ambience.volume, late.volume, during.volume });
        }

        // Job 6: the player's emitter steps while walking only, and answers shots, stealth, potions and hits;
        // an enemy's emitter answers its hits, attacks and death.
        [Fact]
        public void CharactersSoundOnTheirOwnEvents()
        {
            Boot(GameScenes.Wilds);
            Run(0.5f);
            Assert.DoesNotContain(Listen(1f), clip => clip.StartsWith("player_footstep"));
            InputHost.Press("w");
            List<string> walking = Listen(1f);
            InputHost.Release("w");
            Assert.InRange(walking.Count(clip => clip.StartsWith("player_footstep")), 2, 3);

            CommandHost.Aim(0f, 10f);
            CommandHost.Hold("leftButton", 0.1f);
            Assert.Contains(Listen(0.5f), clip => clip.StartsWith("player_crossbow_shot"));
            CommandHost.Hold("space", 0f);
            Assert.Contains(Listen(0.1f), clip => clip == "stealth_start_01");
            Player.GetComponent<PlayerHealth>().TakeDamage(30);
            Assert.Contains(Listen(0.1f), clip => clip.StartsWith("player_hit"));
            ProgressManager.EnsureInstance().AddHealingPotions(1);
            CommandHost.Hold("q", 0f);
            Assert.Contains(Listen(0.5f), clip => clip == "healing_potion_use_01");

            HealthComponent slime = GameObject.Find("Slime").GetComponent<HealthComponent>();
            slime.TakeDamage(1);
            Assert.Contains(Listen(0.1f), clip => clip.StartsWith("slime_hit"));
            slime.TakeDamage(1000);
            Assert.Contains(Listen(0.1f), clip => clip == "slime_death_01");
        }

        // An enemy's attack sounds once, from its AI, not again from its animation relay; a character without an
        // AI sounds its relay's attack events instead.
        [Fact]
        public void AttackSoundsComeFromTheAiOrElseFromTheRelay()
        {
            Boot(GameScenes.Wilds);
            Run(0.5f);
            EnemyAIBase orc = GameObject.Find("Orc Brute").GetComponent<EnemyAIBase>();
            CharacterAnimationEventRelay relay = orc.GetComponentInChildren<CharacterAnimationEventRelay>(true);
            Assert.NotNull(relay);
            relay.EnableAttackHitbox();
            relay.SpawnProjectile();
            Assert.DoesNotContain(Listen(0.1f), clip => clip.Contains("attack"));

            GameObject scout = GameObject.Find("Wounded Scout");
            CharacterAnimationEventRelay scoutRelay = scout.AddComponent<CharacterAnimationEventRelay>();
            scout.GetComponent<CharacterAudioEmitter>().Rebind();
            scoutRelay.EnableAttackHitbox();
            scoutRelay.SpawnChargedProjectile();
            Assert.Equal(new[] { "enemy_melee_attack", "enemy_ranged_attack" },
                Listen(0.1f).Where(clip => clip.Contains("attack")).Select(clip => clip.Substring(0, clip.Length - 3)));
        }

        // Job 7: a click sounds hover (enter, select) then click; back-like names sound back; submit clicks.
        [Fact]
        public void ButtonsSoundHoverAndClick()
        {
            Boot(GameScenes.FirstScene);
            Run(0.3f);
            int before = UiSource.PlayedClips.Count;
            Typed.Click("Settings");
            Assert.Equal(new[] { "ui_hover_01", "ui_hover_01", "ui_click_01" }, UiSource.PlayedClips.Skip(before));

            Typed.Click("BackButton");
            Assert.Equal("ui_back_01", UiSource.PlayedClips.Last());
            Send("Settings", ExecuteEvents.submitHandler);
            Assert.Equal("ui_click_01", UiSource.PlayedClips.Last());
            EventSystem.current.SetSelectedGameObject(Named("ApplyButton"));
            Assert.Equal("ui_hover_01", UiSource.PlayedClips.Last());
        }

        // Job 8: a hover toggle shows its image only while the pointer is over the button (a button hidden under
        // the pointer comes back unlit; with no image assigned it takes a child's, never the button's own raycast
        // Image); the settings panel's PanelView shows and hides the backdrop with it.
        [Fact]
        public void HoverImageFollowsThePointerAndPanelViewFollowsItsPanel()
        {
            Boot(GameScenes.FirstScene);
            Run(0.3f);
            Image highlight = Named("Settings").transform.Find("Highlight").GetComponent<Image>();
            Assert.False(highlight.enabled);
            Send("Settings", ExecuteEvents.pointerEnterHandler);
            Assert.True(highlight.enabled);
            Send("Settings", ExecuteEvents.pointerExitHandler);
            Assert.False(highlight.enabled);

            GameObject backdrop = Named("SettingsBackdrop");
            Assert.False(backdrop.activeSelf);
            Typed.Click("Settings");
            Assert.True(backdrop.activeSelf);
            Assert.NotNull(Named(AudioRig.SettingsScreenName).GetComponent<PanelView>());
            Typed.Click("BackButton");
            Assert.False(backdrop.activeSelf);
            Assert.False(highlight.enabled);

            Button plain = SceneKit.Button(Named("Settings").transform.parent, "Plain");
            Image glow = SceneKit.Image(plain.transform, "Glow");
            SceneKit.Add<ButtonHoverImageToggle>(plain.gameObject);
            Assert.True(plain.GetComponent<Image>().enabled);
            Assert.False(glow.enabled);
            Send("Plain", ExecuteEvents.pointerEnterHandler);
            Assert.True(glow.enabled);
        }
    }
}
