/*
 * Runs a settings panel with four volume sliders and a button that cycles text speed. Slider moves
 * are sent to GameAudioManager as previews, and the master, SFX and UI sliders also play a
 * throttled sample sound. Changes are held until SavePendingSettings, which Back and OnDisable
 * call only when something changed. OpenFrom hides the caller's window and Back shows it again, or
 * shows the configured window instead. While the panel is open it can lift a global AudioListener
 * pause so the samples are audible, and it restores that pause on close only if the pause menu or
 * game over still holds.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

[DisallowMultipleComponent]
public sealed class AudioSettingsController : MonoBehaviour
{
    [Header("Navigation")]
    [SerializeField] private GameObject settingsRoot;
    [SerializeField] private GameObject returnWindowOnBack;
    [SerializeField] private Button backButton;

    [Header("Volume")]
    [SerializeField] private Slider masterSlider;
    [SerializeField] private Slider musicSlider;
    [SerializeField] private Slider sfxSlider;
    [SerializeField] private Slider uiSlider;
    [SerializeField] private TMP_Text masterValueText;
    [SerializeField] private TMP_Text musicValueText;
    [SerializeField] private TMP_Text sfxValueText;
    [SerializeField] private TMP_Text uiValueText;

    [Header("Volume Icons")]
    [SerializeField] private VolumeIconBinding masterIcon;
    [SerializeField] private VolumeIconBinding musicIcon;
    [SerializeField] private VolumeIconBinding sfxIcon;
    [SerializeField] private VolumeIconBinding uiIcon;

    [Header("Volume Preview")]
    [SerializeField] private bool playVolumePreview = true;
    [SerializeField] private AudioClip[] sfxPreviewClips;
    [SerializeField] private AudioClip[] uiPreviewClips;
    [SerializeField] private bool unpauseAudioWhileSettingsOpen = true;
    /// <summary>
    /// Min only limits the Inspector field, so PlayVolumePreview clamps to the same 0.05 second
    /// floor again.
    /// </summary>
    [SerializeField, Min(0.05f)] private float volumePreviewInterval = 0.18f;

    [Header("Text Speed")]
    [SerializeField] private Button textSpeedButton;
    [SerializeField] private TMP_Text textSpeedButtonText;
    [SerializeField] private string textSpeedPrefix = "Скорость текста: ";

    /// <summary>
    /// True while RefreshFromManager writes the sliders, so the Set handlers ignore any callback
    /// and do not mark changes.
    /// </summary>
    private bool applyingValues;
    private bool hasPendingChanges;
    private bool audioPauseOverrideActive;
    /// <summary>
    /// Begin only records this when AudioListener.pause is true, so the stored value is always
    /// true.
    /// </summary>
    private bool audioPauseBeforeOverride;
    private float nextVolumePreviewTime;
    /// <summary>
    /// Window hidden by OpenFrom. Back prefers it over returnWindowOnBack and then clears it.
    /// </summary>
    private GameObject runtimeReturnWindow;
    /// <summary>
    /// Speed shown on the button and saved on close, starting from TextSpeedSettings.Current at
    /// each refresh.
    /// </summary>
    private TextSpeedPreset pendingTextSpeed;

    private void Awake()
    {
        // Without a separate root, showing and hiding the panel toggles this object, which also
        // fires OnEnable and OnDisable.
        if (settingsRoot == null)
        {
            settingsRoot = gameObject;
        }

        ConfigureSlider(masterSlider);
        ConfigureSlider(musicSlider);
        ConfigureSlider(sfxSlider);
        ConfigureSlider(uiSlider);
    }

    private void OnEnable()
    {
        // The pause is lifted before the refresh, and listeners are attached only after the
        // sliders hold the manager's values.
        BeginAudioPauseOverride();
        RefreshFromManager();
        Subscribe();
    }

    private void OnDisable()
    {
        // Saving here also covers a panel closed by deactivation instead of Back, and it runs
        // before the listeners are removed.
        SavePendingSettingsIfNeeded();
        Unsubscribe();
        EndAudioPauseOverride();
    }

    public void RefreshFromManager()
    {
        var audio = GameAudioManager.Instance;
        // With no manager the sliders, labels and text speed button keep whatever they showed
        // before.
        if (audio == null)
        {
            return;
        }

        applyingValues = true;
        SetSlider(masterSlider, audio.MasterVolume);
        SetSlider(musicSlider, audio.MusicVolume);
        SetSlider(sfxSlider, audio.SfxVolume);
        SetSlider(uiSlider, audio.UiVolume);
        pendingTextSpeed = TextSpeedSettings.Current;
        applyingValues = false;
        // A refresh discards the pending marker, so edits made before it are not saved by a later
        // close.
        hasPendingChanges = false;
        RefreshLabels();
        RefreshTextSpeedButton();
    }

    /// <summary>
    /// Slider handlers share a pattern: skip during refresh, preview the volume, mark a change,
    /// then update the labels and icons.
    /// </summary>
    public void SetMasterVolume(float value)
    {
        if (applyingValues)
        {
            return;
        }

        var audio = GameAudioManager.Instance;
        if (audio != null)
        {
            audio.PreviewMasterVolume(value);
        }

        hasPendingChanges = true;
        PlayVolumePreview(true);
        RefreshLabels();
    }

    /// <summary>
    /// Music changes play no sample, since the music itself is the preview.
    /// </summary>
    public void SetMusicVolume(float value)
    {
        if (applyingValues)
        {
            return;
        }

        var audio = GameAudioManager.Instance;
        if (audio != null)
        {
            audio.PreviewMusicVolume(value);
        }

        hasPendingChanges = true;
        RefreshLabels();
    }

    public void SetSfxVolume(float value)
    {
        if (applyingValues)
        {
            return;
        }

        var audio = GameAudioManager.Instance;
        if (audio != null)
        {
            audio.PreviewSfxVolume(value);
        }

        hasPendingChanges = true;
        // SFX uses the world channel. Master and UI use the UI channel.
        PlayVolumePreview(false);
        RefreshLabels();
    }

    public void SetUiVolume(float value)
    {
        if (applyingValues)
        {
            return;
        }

        var audio = GameAudioManager.Instance;
        if (audio != null)
        {
            audio.PreviewUiVolume(value);
        }

        hasPendingChanges = true;
        PlayVolumePreview(true);
        RefreshLabels();
    }

    public void CycleTextSpeed()
    {
        pendingTextSpeed = TextSpeedSettings.GetNext(pendingTextSpeed);
        // Applied at once with false and applied again with true in SavePendingSettings.
        TextSpeedSettings.Set(pendingTextSpeed, false);
        hasPendingChanges = true;
        RefreshTextSpeedButton();
    }

    /// <summary>
    /// Re-entry is harmless: if the root is this object, OnEnable calls Begin again, but it returns
    /// early because the override is already active.
    /// </summary>
    public void OpenFrom(GameObject returnWindow)
    {
        BeginAudioPauseOverride();
        runtimeReturnWindow = returnWindow;
        if (runtimeReturnWindow != null)
        {
            runtimeReturnWindow.SetActive(false);
        }

        if (settingsRoot != null)
        {
            settingsRoot.SetActive(true);
        }

        RefreshFromManager();
    }

    /// <summary>
    /// Back already saves pending changes, so nothing extra happens here.
    /// </summary>
    public void ApplyAndBack()
    {
        Back();
    }

    public void OpenFromConfiguredReturnWindow()
    {
        OpenFrom(returnWindowOnBack);
    }

    /// <summary>
    /// If the root is this object, the SetActive(false) call runs OnDisable. OnDisable saves
    /// nothing because the flag was just cleared, and it ends the override, so the final End call
    /// does nothing.
    /// </summary>
    public void Back()
    {
        SavePendingSettingsIfNeeded();
        if (settingsRoot != null)
        {
            settingsRoot.SetActive(false);
        }

        GameObject target = runtimeReturnWindow != null ? runtimeReturnWindow : returnWindowOnBack;
        if (target != null)
        {
            target.SetActive(true);
        }

        runtimeReturnWindow = null;
        EndAudioPauseOverride();
    }

    public void SavePendingSettings()
    {
        // Without a manager the volumes are not saved, but text speed is still saved and the flag
        // is cleared.
        GameAudioManager.Instance?.SaveVolumeSettings();
        TextSpeedSettings.Set(pendingTextSpeed, true);
        hasPendingChanges = false;
    }

    private void SavePendingSettingsIfNeeded()
    {
        if (!hasPendingChanges)
        {
            return;
        }

        SavePendingSettings();
    }

    /// <summary>
    /// Paired with Unsubscribe in OnDisable, so each enable period registers each handler only
    /// once.
    /// </summary>
    private void Subscribe()
    {
        if (masterSlider != null)
        {
            masterSlider.onValueChanged.AddListener(SetMasterVolume);
        }

        if (musicSlider != null)
        {
            musicSlider.onValueChanged.AddListener(SetMusicVolume);
        }

        if (sfxSlider != null)
        {
            sfxSlider.onValueChanged.AddListener(SetSfxVolume);
        }

        if (uiSlider != null)
        {
            uiSlider.onValueChanged.AddListener(SetUiVolume);
        }

        if (textSpeedButton != null)
        {
            textSpeedButton.onClick.AddListener(CycleTextSpeed);
        }

        if (backButton != null)
        {
            backButton.onClick.AddListener(Back);
        }
    }

    private void Unsubscribe()
    {
        if (masterSlider != null)
        {
            masterSlider.onValueChanged.RemoveListener(SetMasterVolume);
        }

        if (musicSlider != null)
        {
            musicSlider.onValueChanged.RemoveListener(SetMusicVolume);
        }

        if (sfxSlider != null)
        {
            sfxSlider.onValueChanged.RemoveListener(SetSfxVolume);
        }

        if (uiSlider != null)
        {
            uiSlider.onValueChanged.RemoveListener(SetUiVolume);
        }

        if (textSpeedButton != null)
        {
            textSpeedButton.onClick.RemoveListener(CycleTextSpeed);
        }

        if (backButton != null)
        {
            backButton.onClick.RemoveListener(Back);
        }
    }

    private void RefreshLabels()
    {
        SetValueText(masterValueText, masterSlider);
        SetValueText(musicValueText, musicSlider);
        SetValueText(sfxValueText, sfxSlider);
        SetValueText(uiValueText, uiSlider);
        RefreshVolumeIcons();
    }

    private void RefreshVolumeIcons()
    {
        masterIcon?.Refresh(masterSlider);
        musicIcon?.Refresh(musicSlider);
        sfxIcon?.Refresh(sfxSlider);
        uiIcon?.Refresh(uiSlider);
    }

    /// <summary>
    /// Uses unscaled time so previews still work at timeScale 0. With interval 0.18, a sample at
    /// 2.00 blocks others until 2.18. The timer only moves when a clip actually plays.
    /// </summary>
    private void PlayVolumePreview(bool useUiChannel)
    {
        if (!playVolumePreview || Time.unscaledTime < nextVolumePreviewTime)
        {
            return;
        }

        var audio = GameAudioManager.Instance;
        if (audio == null)
        {
            return;
        }

        // An empty or missing clip set means no sample, and the throttle does not start.
        AudioClip[] clips = useUiChannel ? ResolveUiPreviewClips(audio.Data) : ResolveSfxPreviewClips(audio.Data);
        if (clips == null || clips.Length == 0)
        {
            return;
        }

        if (useUiChannel)
        {
            GameAudioManager.PlayUiRandom(clips, 1f);
        }
        else
        {
            // The sample is placed at the listener's position.
            GameAudioManager.PlayWorldRandom(clips, GetPreviewWorldPosition(), 1f, true);
        }

        nextVolumePreviewTime = Time.unscaledTime + Mathf.Max(0.05f, volumePreviewInterval);
    }

    private AudioClip[] ResolveUiPreviewClips(GameAudioData data)
    {
        return uiPreviewClips != null && uiPreviewClips.Length > 0
            ? uiPreviewClips
            : data != null ? data.uiClick : null;
    }

    private AudioClip[] ResolveSfxPreviewClips(GameAudioData data)
    {
        // Fallback order: Inspector clips, then healingPotionUse if it is non-empty, then
        // playerFootsteps. Null or empty footsteps end the preview in the caller.
        if (sfxPreviewClips != null && sfxPreviewClips.Length > 0)
        {
            return sfxPreviewClips;
        }

        return data != null
            ? data.healingPotionUse != null && data.healingPotionUse.Length > 0 ? data.healingPotionUse : data.playerFootsteps
            : null;
    }

    private static Vector3 GetPreviewWorldPosition()
    {
        // The scene is searched on every SFX sample. Camera.main is the fallback, then the world
        // origin.
        AudioListener listener = FindFirstObjectByType<AudioListener>();
        if (listener != null)
        {
            return listener.transform.position;
        }

        Camera camera = Camera.main;
        return camera != null ? camera.transform.position : Vector3.zero;
    }

    private void BeginAudioPauseOverride()
    {
        // Acts only when the option is on, no override is active yet, and audio is currently
        // paused.
        if (!unpauseAudioWhileSettingsOpen || audioPauseOverrideActive || !AudioListener.pause)
        {
            return;
        }

        audioPauseBeforeOverride = AudioListener.pause;
        AudioListener.pause = false;
        audioPauseOverrideActive = true;
    }

    private void EndAudioPauseOverride()
    {
        if (!audioPauseOverrideActive)
        {
            return;
        }

        // If the game resumed while the panel was open, audio stays unpaused and the flag is
        // simply cleared.
        if (ShouldRestoreAudioPause())
        {
            AudioListener.pause = audioPauseBeforeOverride;
        }

        audioPauseOverrideActive = false;
    }

    private static bool ShouldRestoreAudioPause()
    {
        return PauseMenuController.IsPaused || GameOverController.IsGameOver;
    }

    private void RefreshTextSpeedButton()
    {
        TMP_Text label = textSpeedButtonText;
        // Falls back to the first TMP_Text under the button, including inactive children.
        if (label == null && textSpeedButton != null)
        {
            label = textSpeedButton.GetComponentInChildren<TMP_Text>(true);
        }

        if (label == null)
        {
            return;
        }

        label.text = textSpeedPrefix + TextSpeedSettings.GetDisplayName(pendingTextSpeed);
    }

    private static void ConfigureSlider(Slider slider)
    {
        if (slider == null)
        {
            return;
        }

        slider.minValue = 0f;
        slider.maxValue = 1f;
        slider.wholeNumbers = false;
    }

    private static void SetSlider(Slider slider, float value)
    {
        if (slider != null)
        {
            // SetValueWithoutNotify means no handler runs, and the clamp keeps manager values
            // inside the 0 to 1 range set in Awake.
            slider.SetValueWithoutNotify(Mathf.Clamp01(value));
        }
    }

    private static void SetValueText(TMP_Text text, Slider slider)
    {
        if (text == null || slider == null)
        {
            return;
        }

        text.text = GetDisplayVolumeValue(slider.value).ToString();
    }

    /// <summary>
    /// Maps 0 to 1 onto a 0 to 10 scale, rounding up. 0.05 gives ceil(0.5) = 1, 0.31 gives 4, and
    /// 1.0 gives 10. Any value above 0.0001 shows at least 1.
    /// </summary>
    private static int GetDisplayVolumeValue(float normalizedValue)
    {
        float clamped = Mathf.Clamp01(normalizedValue);
        if (clamped <= 0.0001f)
        {
            return 0;
        }

        return Mathf.Clamp(Mathf.CeilToInt(clamped * 10f), 1, 10);
    }

    [System.Serializable]
    private sealed class VolumeIconBinding
    {
        [SerializeField] private GameObject normalObject;
        [SerializeField] private GameObject mutedObject;

        public void Refresh(Slider slider)
        {
            if (slider == null)
            {
                return;
            }

            // Uses the same 0.0001 threshold as GetDisplayVolumeValue, so the muted icon appears
            // exactly when the label reads 0.
            bool muted = slider.value <= 0.0001f;
            if (normalObject != null)
            {
                normalObject.SetActive(!muted);
            }

            if (mutedObject != null)
            {
                mutedObject.SetActive(muted);
            }
        }
    }
}
