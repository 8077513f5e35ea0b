using System;
using System.Reflection;
using BrataVex.CasualGame;
using TMPro;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace Example
{
    /// <summary>
    /// The audio configuration and the settings screen. The first scene holds the audio bootstrap with the game's
    /// mixer and a "Settings" button that opens the settings screen; each playable scene holds the same screen for
    /// its pause menu, whose "Settings" button opens it over the pause panel.
    /// </summary>
    public static class AudioRig
    {
        public const string MixerName = "GameAudioMixer";
        public const string SettingsScreenName = "SettingsPanel";
        public const string PauseSettingsButtonName = "Settings";

        public static void Build(SceneContext context)
        {
            switch (context.SceneName)
            {
                case GameScenes.MainMenu:
                    BuildAudioBootstrap();
                    BuildMenuSettings();
                    break;
                case GameScenes.Hub:
                case GameScenes.Wilds:
                case GameScenes.Story:
                    BuildPauseSettings();
                    break;
            }
        }

        /// <summary>The scene's audio configuration: the game's data, its mixer with the SFX and UI groups.</summary>
        private static void BuildAudioBootstrap()
        {
            var mixer = new AudioMixer(MixerName);
            var sfxGroup = new AudioMixerGroup(mixer, "SFX");
            var uiGroup = new AudioMixerGroup(mixer, "UI");

            GameObject audio = SceneKit.Node("Audio");
            GameAudioSceneBootstrap bootstrap = SceneKit.Add<GameAudioSceneBootstrap>(audio);
            SceneKit.Set(bootstrap, "audioData", Resources.Load<GameAudioData>(GameAssets.AudioDataPath));
            SceneKit.Set(bootstrap, "audioMixer", mixer);
            SceneKit.Set(bootstrap, "sfxMixerGroup", sfxGroup);
            SceneKit.Set(bootstrap, "uiMixerGroup", uiGroup);
            SceneKit.Set(bootstrap, "masterVolumeParameter", "MasterVolume");
            SceneKit.Set(bootstrap, "musicVolumeParameter", "MusicVolume");
            SceneKit.Set(bootstrap, "sfxVolumeParameter", "SfxVolume");
            SceneKit.Set(bootstrap, "uiVolumeParameter", "UiVolume");

            Torvatra.LPW.TextArea note = SceneKit.Add<Torvatra.LPW.TextArea>(audio);
            note.textContent = "GameAudioMixer exposes MasterVolume, MusicVolume, SfxVolume and UiVolume (dB).\n" +
                "SFX and UI groups route world sounds and interface sounds.";
        }

        /// <summary>The menu's "Settings" button on its own canvas, opening the settings screen over it.</summary>
        private static void BuildMenuSettings()
        {
            Canvas canvas = SceneKit.Canvas("SettingsCanvas", 20);
            RectTransform entry = SceneKit.Panel(canvas.transform, "SettingsEntry");
            Button open = HoverButton(entry, "Settings", "Настройки");

            AudioSettingsController settings = BuildSettingsScreen(canvas.transform, entry.gameObject);
            open.onClick.AddListener(settings.OpenFromConfiguredReturnWindow);
        }

        /// <summary>The settings screen the pause menu opens; Back returns to the window that opened it.</summary>
        private static void BuildPauseSettings()
        {
            Canvas canvas = SceneKit.Canvas("PauseSettingsCanvas", 310);
            // The pause menu's "Settings" button opens the screen over the pause panel, as its persistent call would.
            var pausePanel = (GameObject)SceneKit.Get(Object.FindFirstObjectByType<PauseMenuController>(), "pausePanel");
            AudioSettingsController settings = BuildSettingsScreen(canvas.transform, pausePanel);
            pausePanel.transform.Find(PauseSettingsButtonName).GetComponent<Button>().onClick.AddListener(settings.OpenFromConfiguredReturnWindow);
        }

        private static AudioSettingsController BuildSettingsScreen(Transform canvas, GameObject returnWindow)
        {
            // A dim backdrop that PanelView shows and hides with the settings panel.
            Image backdrop = SceneKit.Image(canvas, "SettingsBackdrop");
            backdrop.color = new Color(0f, 0f, 0f, 0.6f);
            backdrop.gameObject.SetActive(false);

            RectTransform panel = SceneKit.Panel(canvas, SettingsScreenName, false);
            SceneKit.Set(SceneKit.Add<PanelView>(panel.gameObject), "otherPanels", new[] { backdrop.gameObject });
            SceneKit.Text(panel, "Title", "Настройки");

            AudioSettingsController settings = SceneKit.Add<AudioSettingsController>(panel.gameObject);
            SceneKit.Set(settings, "settingsRoot", panel.gameObject);
            SceneKit.Set(settings, "returnWindowOnBack", returnWindow);
            VolumeRow(settings, panel, "Master", "Общая громкость", "masterSlider", "masterValueText", "masterIcon");
            VolumeRow(settings, panel, "Music", "Музыка", "musicSlider", "musicValueText", "musicIcon");
            VolumeRow(settings, panel, "Sfx", "Эффекты", "sfxSlider", "sfxValueText", "sfxIcon");
            VolumeRow(settings, panel, "Ui", "Интерфейс", "uiSlider", "uiValueText", "uiIcon");

            Button textSpeed = HoverButton(panel, "TextSpeedButton", "Скорость текста: Медленно");
            SceneKit.Set(settings, "textSpeedButton", textSpeed);
            SceneKit.Set(settings, "textSpeedButtonText", textSpeed.transform.Find("Label").GetComponent<TMP_Text>());

            Button apply = HoverButton(panel, "ApplyButton", "Применить");
            apply.onClick.AddListener(settings.ApplyAndBack);
            SceneKit.Set(settings, "backButton", HoverButton(panel, "BackButton", "Назад"));
            return settings;
        }

        /// <summary>One volume row: caption, slider, value label and the normal/muted speaker icons.</summary>
        private static void VolumeRow(AudioSettingsController settings, Transform panel, string key, string caption, string sliderField, string textField, string iconField)
        {
            Transform row = new GameObject(key + "Row", typeof(RectTransform)).transform;
            row.SetParent(panel, false);
            SceneKit.Text(row, key + "Caption", caption);
            Slider slider = SceneKit.Slider(row, key + "Slider", 0f, 1f, 1f);
            SceneKit.Image(slider.transform, "Background");
            slider.fillRect = SceneKit.Image(slider.transform, "Fill").rectTransform;
            slider.handleRect = SceneKit.Image(slider.transform, "Handle").rectTransform;
            TextMeshProUGUI value = SceneKit.Text(row, key + "Value", "10");
            Image icon = SceneKit.Image(row, key + "Icon");
            Image mutedIcon = SceneKit.Image(row, key + "MutedIcon");
            mutedIcon.gameObject.SetActive(false);

            SceneKit.Set(settings, sliderField, slider);
            SceneKit.Set(settings, textField, value);
            SceneKit.Set(settings, iconField, IconBinding(settings, iconField, icon.gameObject, mutedIcon.gameObject));
        }

        /// <summary>The serialized VolumeIconBinding the inspector shows for an icon field.</summary>
        private static object IconBinding(AudioSettingsController settings, string field, GameObject normal, GameObject muted)
        {
            FieldInfo info = settings.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic);
            object binding = Activator.CreateInstance(info.FieldType, true);
            SceneKit.Set(binding, "normalObject", normal);
            SceneKit.Set(binding, "mutedObject", muted);
            return binding;
        }

        /// <summary>A menu button with the highlight image its ButtonHoverImageToggle shows under the pointer.</summary>
        private static Button HoverButton(Transform parent, string name, string label)
        {
            Button button = SceneKit.Button(parent, name, label);
            Image highlight = SceneKit.Image(button.transform, "Highlight");
            highlight.raycastTarget = false;
            SceneKit.Set(SceneKit.Add<ButtonHoverImageToggle>(button.gameObject), "targetImage", highlight);
            return button;
        }
    }
}
