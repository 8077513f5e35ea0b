/*
 * Keeps one persistent audio manager alive across scenes, holds the Master, Music, SFX and UI
 * volume levels, and routes them either into an AudioMixer as decibel parameters or, without a
 * mixer, into AudioListener.volume and per-source volumes. UI sounds play as one-shots on a single
 * 2D source. World sounds spawn temporary positioned sources that destroy themselves after the
 * clip. Every scan interval and after each scene load it re-binds the scene, adding button audio
 * and character emitters. Owners can push and pop world ducking, which fades every tracked non-UI
 * source toward its recorded base volume times the lowest requested multiplier.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

/// <summary>
/// Единая точка звука для демо-сцен и старой постановочной сцены.
/// Хранит громкости и создаёт локальные SFX/voice-источники рядом с персонажем.
/// </summary>
[DisallowMultipleComponent]
[DefaultExecutionOrder(-10000)]
public sealed class GameAudioManager : MonoBehaviour
{
    private const string ResourcePath = "Audio/GameAudioData";
    private const string MasterKey = "Audio.Master";
    private const string MusicKey = "Audio.Music";
    private const string SfxKey = "Audio.Sfx";
    private const string UiKey = "Audio.UI";

    /// <summary>
    /// The one live manager; set by EnsureInstance or by the first Awake, and read by both static
    /// play helpers.
    /// </summary>
    private static GameAudioManager instance;

    [SerializeField] private GameAudioData audioData;
    [SerializeField] private AudioMixer audioMixer;
    [SerializeField] private AudioMixerGroup sfxMixerGroup;
    [SerializeField] private AudioMixerGroup uiMixerGroup;
    [SerializeField] private string masterVolumeParameter = "MasterVolume";
    [SerializeField] private string musicVolumeParameter = "MusicVolume";
    [SerializeField] private string sfxVolumeParameter = "SfxVolume";
    [SerializeField] private string uiVolumeParameter = "UiVolume";
    [SerializeField] private AudioSource uiAudioSource;
    /// <summary>
    /// Seconds of unscaled time between automatic scene re-binds; the attribute keeps it at 0.2 or
    /// more.
    /// </summary>
    [SerializeField, Min(0.2f)] private float automaticScanInterval = 1.5f;
    [SerializeField] private bool logDiagnostics = true;

    private float nextAutomaticScanTime;
    /// <summary>
    /// Makes the missing-data error appear once, until Configure receives a data asset and clears
    /// the flag.
    /// </summary>
    private bool missingDataLogged;
    /// <summary>
    /// Requested ducking multiplier per owner; the effective multiplier is the lowest of these
    /// values.
    /// </summary>
    private readonly Dictionary<object, float> worldDuckingOwners = new Dictionary<object, float>();
    /// <summary>
    /// Base (unducked) volume of each ducked source, used as the value that ducking multiplies.
    /// </summary>
    private readonly Dictionary<AudioSource, float> worldDuckedSources = new Dictionary<AudioSource, float>();
    /// <summary>
    /// The running ducking fade, or null when no fade is in progress; a new fade stops the current
    /// one first.
    /// </summary>
    private Coroutine worldDuckingRoutine;

    /// <summary>
    /// Can return null outside play mode, because EnsureInstance refuses to create a manager there.
    /// </summary>
    public static GameAudioManager Instance
    {
        get
        {
            EnsureInstance();
            return instance;
        }
    }

    public GameAudioData Data
    {
        get
        {
            ResolveAudioData();
            return audioData;
        }
    }

    /// <summary>
    /// These are defaults only until LoadVolumes replaces them with saved or data-driven values.
    /// </summary>
    public float MasterVolume { get; private set; } = 0.2f;
    public float MusicVolume { get; private set; } = 1f;
    public float SfxVolume { get; private set; } = 1f;
    public float UiVolume { get; private set; } = 1f;
    public float SceneTransitionVolumeMultiplier { get; private set; } = 1f;
    public float WorldDuckingMultiplier { get; private set; } = 1f;

    /// <summary>
    /// Runs before the first scene's Awake calls, so a manager exists before any scene script asks
    /// for one.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    private static void Bootstrap()
    {
        EnsureInstance();
    }

    public static GameAudioManager EnsureInstance()
    {
        if (instance != null)
        {
            return instance;
        }

        // In edit mode no object is created, so callers must handle a null result.
        if (!Application.isPlaying)
        {
            return null;
        }

        // A manager that is already present, even inactive, is adopted instead of creating a
        // second one.
        GameAudioManager existing = FindFirstObjectByType<GameAudioManager>(FindObjectsInactive.Include);
        if (existing != null)
        {
            instance = existing;
            return existing;
        }

        GameObject go = new GameObject("[GameAudioManager]");
        GameAudioManager created = go.AddComponent<GameAudioManager>();
        instance = created;
        DontDestroyOnLoad(go);
        return created;
    }

    private void Awake()
    {
        // A second manager hands its serialized routing and data to the existing one and then
        // removes itself, so a manager placed in a later scene can still reconfigure the
        // persistent one.
        if (instance != null && instance != this)
        {
            instance.ConfigureAudioRouting(audioMixer, sfxMixerGroup, uiMixerGroup, masterVolumeParameter, musicVolumeParameter, sfxVolumeParameter, uiVolumeParameter);
            instance.Configure(audioData);
            Destroy(gameObject);
            return;
        }

        instance = this;
        DontDestroyOnLoad(gameObject);
        // Clears any listener pause left over from a previous state so sounds are audible on
        // start.
        AudioListener.pause = false;

        ResolveAudioData();
        EnsureUiSource();
        LoadVolumes();
        if (logDiagnostics)
        {
            LogCurrentState();
        }
    }

    private void OnEnable()
    {
        SceneManager.sceneLoaded += HandleSceneLoaded;
    }

    private void OnDisable()
    {
        SceneManager.sceneLoaded -= HandleSceneLoaded;
    }

    private void Start()
    {
        BindAudioInActiveScene();
    }

    /// <summary>
    /// Throttles the scene scan to once per scan interval on unscaled time, so it keeps running
    /// while the game is paused.
    /// </summary>
    private void Update()
    {
        if (Time.unscaledTime < nextAutomaticScanTime)
        {
            return;
        }

        nextAutomaticScanTime = Time.unscaledTime + automaticScanInterval;
        ResolveAudioData();
        BindAudioInActiveScene();

        // Sources spawned since the last fade are picked up and given the current ducking factor
        // straight away; while a fade runs, it moves them itself.
        if (worldDuckingOwners.Count > 0)
        {
            RefreshWorldDuckedSources();
            if (worldDuckingRoutine == null)
            {
                ApplyWorldDuckingMultiplier(WorldDuckingMultiplier);
            }
        }
    }

    /// <summary>
    /// Each scene load unpauses the listener; binding waits one frame so the new scene's objects
    /// have run their own setup first.
    /// </summary>
    private void HandleSceneLoaded(Scene scene, LoadSceneMode mode)
    {
        AudioListener.pause = false;
        StartCoroutine(BindNextFrame());
    }

    private IEnumerator BindNextFrame()
    {
        yield return null;
        ResolveAudioData();
        LoadVolumes();
        BindAudioInActiveScene();
    }

    /// <summary>
    /// Null or blank arguments keep the current value, so callers may override only part of the
    /// routing; afterwards the UI source is re-routed and volumes re-applied.
    /// </summary>
    public void ConfigureAudioRouting(
        AudioMixer mixer,
        AudioMixerGroup sfxGroup,
        AudioMixerGroup uiGroup,
        string masterParameter,
        string musicParameter,
        string sfxParameter,
        string uiParameter)
    {
        if (mixer != null)
        {
            audioMixer = mixer;
        }

        if (sfxGroup != null)
        {
            sfxMixerGroup = sfxGroup;
        }

        if (uiGroup != null)
        {
            uiMixerGroup = uiGroup;
        }

        if (!string.IsNullOrWhiteSpace(masterParameter))
        {
            masterVolumeParameter = masterParameter;
        }

        if (!string.IsNullOrWhiteSpace(musicParameter))
        {
            musicVolumeParameter = musicParameter;
        }

        if (!string.IsNullOrWhiteSpace(sfxParameter))
        {
            sfxVolumeParameter = sfxParameter;
        }

        if (!string.IsNullOrWhiteSpace(uiParameter))
        {
            uiVolumeParameter = uiParameter;
        }

        EnsureUiSource();
        LoadVolumes();
    }

    public void Configure(GameAudioData data)
    {
        if (data != null)
        {
            // Volumes are reloaded only when the asset actually changes, since its defaults feed
            // LoadVolumes.
            bool changed = audioData != data;
            audioData = data;
            missingDataLogged = false;
            if (changed)
            {
                LoadVolumes();
            }
        }
        else
        {
            // A null argument keeps the current asset or falls back to the Resources lookup.
            ResolveAudioData();
        }

        BindAudioInActiveScene();
    }

    /// <summary>
    /// The Set methods apply and persist all four levels; the matching Preview methods only apply,
    /// for live slider feedback without writing PlayerPrefs.
    /// </summary>
    public void SetMasterVolume(float value)
    {
        PreviewMasterVolume(value);
        SaveVolumeSettings();
    }

    public void PreviewMasterVolume(float value)
    {
        MasterVolume = Mathf.Clamp01(value);
        ApplyOutputVolumes();
    }

    public void SetMusicVolume(float value)
    {
        PreviewMusicVolume(value);
        SaveVolumeSettings();
    }

    public void PreviewMusicVolume(float value)
    {
        MusicVolume = Mathf.Clamp01(value);
        ApplyOutputVolumes();
    }

    /// <summary>
    /// This multiplier is not saved; it only scales AudioListener.volume, for example during a
    /// scene fade.
    /// </summary>
    public void SetSceneTransitionVolumeMultiplier(float value)
    {
        SceneTransitionVolumeMultiplier = Mathf.Clamp01(value);
        ApplyAudioListenerVolume();
    }

    public void SetSfxVolume(float value)
    {
        PreviewSfxVolume(value);
        SaveVolumeSettings();
    }

    public void PreviewSfxVolume(float value)
    {
        SfxVolume = Mathf.Clamp01(value);
        ApplyOutputVolumes();
    }

    public void SetUiVolume(float value)
    {
        PreviewUiVolume(value);
        SaveVolumeSettings();
    }

    public void PreviewUiVolume(float value)
    {
        UiVolume = Mathf.Clamp01(value);
        ApplyOutputVolumes();
    }

    /// <summary>
    /// Writes all four levels at once, so saving any one of them also stores the others' current
    /// values.
    /// </summary>
    public void SaveVolumeSettings()
    {
        PlayerPrefs.SetFloat(MasterKey, MasterVolume);
        PlayerPrefs.SetFloat(MusicKey, MusicVolume);
        PlayerPrefs.SetFloat(SfxKey, SfxVolume);
        PlayerPrefs.SetFloat(UiKey, UiVolume);
        PlayerPrefs.Save();
    }

    /// <summary>
    /// Music reaches the output only through the mixer parameter; without a mixer, MusicVolume has
    /// no effect here.
    /// </summary>
    private void ApplyOutputVolumes()
    {
        ApplyAudioListenerVolume();
        ApplyAudioMixerVolumes();
        if (uiAudioSource != null)
        {
            // With a UI mixer group the mixer carries the UI level, so the source stays at full
            // volume to avoid applying it twice.
            uiAudioSource.volume = uiMixerGroup != null ? 1f : UiVolume;
        }
    }

    /// <summary>
    /// Each Set call saves, so PlayerPrefs is written four times; Music always resets to 1.
    /// </summary>
    public void ResetVolumesToDefaults()
    {
        ResolveAudioData();
        SetMasterVolume(audioData != null ? audioData.DefaultMasterVolume : 0.2f);
        SetMusicVolume(1f);
        SetSfxVolume(audioData != null ? audioData.DefaultSfxVolume : 1f);
        SetUiVolume(audioData != null ? audioData.DefaultUiVolume : 1f);
    }

    public static void PlayUiRandom(AudioClip[] clips, float volumeScale = 1f)
    {
        GameAudioManager manager = EnsureInstance();
        if (manager == null)
        {
            return;
        }

        AudioClip clip = GameAudioData.GetRandomClip(clips);
        manager.PlayUi(clip, volumeScale);
    }

    /// <summary>
    /// The scale is clamped to 0..1 and passed to PlayOneShot, so overlapping clicks do not cut
    /// each other off.
    /// </summary>
    public void PlayUi(AudioClip clip, float volumeScale = 1f)
    {
        if (clip == null)
        {
            return;
        }

        EnsureUiSource();
        uiAudioSource.mute = false;
        uiAudioSource.volume = uiMixerGroup != null ? 1f : UiVolume;
        uiAudioSource.PlayOneShot(clip, Mathf.Clamp01(volumeScale));
    }

    public static void PlayWorldRandom(AudioClip[] clips, Vector3 position, float volumeScale = 1f, bool ignoreListenerPause = false)
    {
        GameAudioManager manager = EnsureInstance();
        if (manager == null)
        {
            return;
        }

        AudioClip clip = GameAudioData.GetRandomClip(clips);
        manager.PlayWorld(clip, position, volumeScale, ignoreListenerPause);
    }

    /// <summary>
    /// Each call builds a throwaway GameObject with its own AudioSource at the given position; 3D
    /// settings come from the data asset, or from the fallbacks shown when none is loaded.
    /// </summary>
    public void PlayWorld(AudioClip clip, Vector3 position, float volumeScale = 1f, bool ignoreListenerPause = false)
    {
        if (clip == null)
        {
            return;
        }

        ResolveAudioData();
        GameObject go = new GameObject("[Audio] " + clip.name);
        go.transform.position = position;
        AudioSource source = go.AddComponent<AudioSource>();
        source.playOnAwake = false;
        source.loop = false;
        source.clip = clip;
        source.mute = false;
        source.ignoreListenerPause = ignoreListenerPause;
        source.outputAudioMixerGroup = sfxMixerGroup;
        // При назначенном Audio Mixer громкость SFX и Master задаётся в микшере.
        float worldSourceVolume = sfxMixerGroup != null
            ? Mathf.Clamp01(volumeScale)
            : Mathf.Clamp01(SfxVolume * volumeScale);
        // Example: with a 0.8 scale and 0.5 ducking, the source plays at 0.4. The undiminished 0.8
        // is recorded as its base volume. A sound that ignores the listener pause is never ducked.
        source.volume = Mathf.Clamp01(worldSourceVolume * (ignoreListenerPause ? 1f : WorldDuckingMultiplier));
        source.spatialBlend = audioData != null ? audioData.SpatialBlend : 1f;
        source.minDistance = audioData != null ? audioData.MinDistance : 10f;
        source.maxDistance = audioData != null ? audioData.MaxDistance : 35f;
        source.rolloffMode = audioData != null ? audioData.RolloffMode : AudioRolloffMode.Logarithmic;
        source.dopplerLevel = 0f;
        source.priority = 128;
        source.Play();
        // Sources are registered with their undimmed volume only while some owner is ducking, so a
        // later pop can restore them.
        if (worldDuckingOwners.Count > 0 && !ignoreListenerPause)
        {
            worldDuckedSources[source] = worldSourceVolume;
        }
        // The object outlives the clip by a quarter second; a 2-second clip is removed after 2.25
        // seconds.
        Destroy(go, Mathf.Max(0.1f, clip.length + 0.25f));
    }

    /// <summary>
    /// Временно приглушает все мировые источники. Владелец может быть диалоговой логикой NPC/игрока.
    /// </summary>
    public void PushWorldDucking(object owner, float multiplier = 0.5f, float fadeDuration = 0.2f)
    {
        // Pushing again with the same owner replaces that owner's multiplier instead of stacking
        // it.
        if (owner == null)
        {
            return;
        }

        // Example: owners at 0.5 and 0.3 give an effective 0.3; popping the 0.3 owner fades back
        // to 0.5.
        worldDuckingOwners[owner] = Mathf.Clamp01(multiplier);
        StartWorldDuckingFade(GetEffectiveWorldDuckingMultiplier(), fadeDuration, false);
    }

    /// <summary>
    /// Возвращает volume мировых источников к сохранённым базовым значениям.
    /// </summary>
    public void PopWorldDucking(object owner, float fadeDuration = 0.35f)
    {
        // Unknown or null owners are ignored, so an unmatched pop leaves ducking unchanged.
        if (owner == null || !worldDuckingOwners.Remove(owner))
        {
            return;
        }

        // When the last owner leaves, the fade goes to 1 and the base-volume map is cleared once
        // the fade ends.
        float target = worldDuckingOwners.Count > 0 ? GetEffectiveWorldDuckingMultiplier() : 1f;
        StartWorldDuckingFade(target, fadeDuration, worldDuckingOwners.Count == 0);
    }

    /// <summary>
    /// Starts at 1, so with no owners there is no ducking, and values above 1 cannot raise volumes.
    /// </summary>
    private float GetEffectiveWorldDuckingMultiplier()
    {
        float result = 1f;
        foreach (float multiplier in worldDuckingOwners.Values)
        {
            result = Mathf.Min(result, Mathf.Clamp01(multiplier));
        }

        return result;
    }

    private void StartWorldDuckingFade(float targetMultiplier, float fadeDuration, bool clearWhenDone)
    {
        // Registers new sources and drops stale ones before the fade captures its starting
        // volumes.
        RefreshWorldDuckedSources();
        if (worldDuckingRoutine != null)
        {
            StopCoroutine(worldDuckingRoutine);
        }

        worldDuckingRoutine = StartCoroutine(FadeWorldDucking(Mathf.Clamp01(targetMultiplier), fadeDuration, clearWhenDone));
    }

    private IEnumerator FadeWorldDucking(float targetMultiplier, float fadeDuration, bool clearWhenDone)
    {
        // The duration has a floor of 0.01 seconds to avoid dividing by zero; a zero duration
        // effectively snaps in one frame.
        float safeDuration = Mathf.Max(0.01f, fadeDuration);
        float elapsed = 0f;
        // Starting volumes are captured from the sources themselves, so an interrupted fade
        // continues from where the volumes actually are.
        var startVolumes = new Dictionary<AudioSource, float>();
        foreach (KeyValuePair<AudioSource, float> source in worldDuckedSources)
        {
            if (source.Key != null)
            {
                startVolumes[source.Key] = source.Key.volume;
            }
        }

        while (elapsed < safeDuration)
        {
            // Unscaled time lets the fade finish while Time.timeScale is zero.
            elapsed += Time.unscaledDeltaTime;
            float t = Mathf.Clamp01(elapsed / safeDuration);
            ApplyWorldDuckingFadeStep(startVolumes, targetMultiplier, t);
            yield return null;
        }

        ApplyWorldDuckingFadeStep(startVolumes, targetMultiplier, 1f);
        WorldDuckingMultiplier = targetMultiplier;
        // Only a pop of the last owner clears the map; until then the base volumes are kept for
        // later restores.
        if (clearWhenDone)
        {
            worldDuckedSources.Clear();
        }

        worldDuckingRoutine = null;
    }

    private void ApplyWorldDuckingFadeStep(Dictionary<AudioSource, float> startVolumes, float targetMultiplier, float t)
    {
        foreach (KeyValuePair<AudioSource, float> source in worldDuckedSources)
        {
            AudioSource audioSource = source.Key;
            if (audioSource == null)
            {
                continue;
            }

            // Sources added after the fade began have no captured start, so their current volume
            // is used and each step moves them further toward the target.
            float start = startVolumes.TryGetValue(audioSource, out float knownStart)
                ? knownStart
                : audioSource.volume;
            audioSource.volume = Mathf.Lerp(start, source.Value * targetMultiplier, t);
        }

        // The public multiplier jumps to the target at the first step, so world sounds spawned
        // mid-fade already use the target level.
        WorldDuckingMultiplier = targetMultiplier;
    }

    /// <summary>
    /// Sets each tracked source straight to base times multiplier without fading; Update uses it
    /// when no fade is running.
    /// </summary>
    private void ApplyWorldDuckingMultiplier(float multiplier)
    {
        foreach (KeyValuePair<AudioSource, float> source in worldDuckedSources)
        {
            if (source.Key != null)
            {
                source.Key.volume = source.Value * multiplier;
            }
        }
    }

    /// <summary>
    /// Stale entries are collected first and removed afterwards, because a Dictionary cannot be
    /// modified while it is being enumerated.
    /// </summary>
    private void RefreshWorldDuckedSources()
    {
        var staleSources = new List<AudioSource>();
        foreach (AudioSource source in worldDuckedSources.Keys)
        {
            if (source == null || ShouldIgnoreWorldDucking(source))
            {
                staleSources.Add(source);
            }
        }

        for (int i = 0; i < staleSources.Count; i++)
        {
            worldDuckedSources.Remove(staleSources[i]);
        }

        // Every AudioSource, including inactive ones, is considered; the first time a source is
        // seen, its current volume becomes its base volume.
        AudioSource[] activeSources = FindObjectsByType<AudioSource>(FindObjectsInactive.Include, FindObjectsSortMode.None);
        for (int i = 0; i < activeSources.Length; i++)
        {
            AudioSource source = activeSources[i];
            if (source == null || ShouldIgnoreWorldDucking(source) || worldDuckedSources.ContainsKey(source))
            {
                continue;
            }

            worldDuckedSources[source] = source.volume;
        }
    }

    /// <summary>
    /// The UI source, sources that ignore the listener pause, and anything under a Canvas (even an
    /// inactive one) are never ducked.
    /// </summary>
    private bool ShouldIgnoreWorldDucking(AudioSource source)
    {
        return source == null
            || source == uiAudioSource
            || source.ignoreListenerPause
            || source.GetComponentInParent<Canvas>(true) != null;
    }

    /// <summary>
    /// Runs from Start, from Update's timed scan, after scene loads and from Configure; it does
    /// nothing outside play mode.
    /// </summary>
    public void BindAudioInActiveScene()
    {
        if (!Application.isPlaying)
        {
            return;
        }

        ResolveAudioData();
        BindButtons();
        BindCharacters();
    }

    /// <summary>
    /// Editor context-menu action that logs the data asset, the volume levels, the listener state
    /// and the number of AudioListeners.
    /// </summary>
    [ContextMenu("Audio/Проверить настройку")]
    public void LogCurrentState()
    {
        ResolveAudioData();
        int listenerCount = FindObjectsByType<AudioListener>(FindObjectsInactive.Include, FindObjectsSortMode.None).Length;
        Debug.Log(
            "[Audio] Data=" + (audioData != null ? audioData.name : "NULL") + "; " +
            $"Master={MasterVolume:0.00}; " +
            $"SFX={SfxVolume:0.00}; " +
            $"UI={UiVolume:0.00}; " +
            $"AudioListener.volume={AudioListener.volume:0.00}; " +
            $"AudioListener.pause={AudioListener.pause}; " +
            $"Listeners={listenerCount}.",
            this);
    }

    [ContextMenu("Audio/Тест UI Click")]
    public void TestUiClick()
    {
        ResolveAudioData();
        PlayUi(audioData != null ? GameAudioData.GetRandomClip(audioData.uiClick) : null);
    }

    /// <summary>
    /// Plays a footstep two units in front of the first AudioListener, or at the world origin if
    /// there is none.
    /// </summary>
    [ContextMenu("Audio/Тест шага игрока")]
    public void TestPlayerFootstep()
    {
        ResolveAudioData();
        AudioListener listener = FindFirstObjectByType<AudioListener>();
        Transform reference = listener != null ? listener.transform : null;
        Vector3 position = reference != null ? reference.position + reference.forward * 2f : Vector3.zero;
        PlayWorld(audioData != null ? GameAudioData.GetRandomClip(audioData.playerFootsteps) : null, position);
    }

    /// <summary>
    /// Lookup order: the asset already assigned, then the fixed Resources path, then the first
    /// GameAudioData found in any Resources folder.
    /// </summary>
    private void ResolveAudioData()
    {
        if (audioData != null)
        {
            return;
        }

        audioData = Resources.Load<GameAudioData>(ResourcePath);
        if (audioData == null)
        {
            GameAudioData[] all = Resources.LoadAll<GameAudioData>(string.Empty);
            if (all != null && all.Length > 0)
            {
                audioData = all[0];
            }
        }

        if (audioData == null && !missingDataLogged)
        {
            missingDataLogged = true;
            Debug.LogError(
                "[Audio] GameAudioData не найден. Запустите Tools -> Delivery Potion -> Audio -> Repair Audio Data And Open Scene.",
                this);
        }
    }

    private void BindButtons()
    {
        Button[] buttons = FindObjectsByType<Button>(FindObjectsInactive.Include, FindObjectsSortMode.None);
        for (int i = 0; i < buttons.Length; i++)
        {
            Button button = buttons[i];
            // Buttons that already carry the component are skipped, so repeated scans add it only
            // once.
            if (button == null || button.GetComponent<UIButtonAudio>() != null)
            {
                continue;
            }

            button.gameObject.AddComponent<UIButtonAudio>();
        }
    }

    /// <summary>
    /// Players, enemies and several NPC component types each get an emitter; enemies get the Slime
    /// profile when they are SlimeAI and the Monster profile otherwise.
    /// </summary>
    private void BindCharacters()
    {
        PlayerMovement[] players = FindObjectsByType<PlayerMovement>(FindObjectsInactive.Include, FindObjectsSortMode.None);
        for (int i = 0; i < players.Length; i++)
        {
            CharacterAudioEmitter.EnsureOn(players[i].gameObject, CharacterAudioProfile.Player);
        }

        EnemyAIBase[] enemies = FindObjectsByType<EnemyAIBase>(FindObjectsInactive.Include, FindObjectsSortMode.None);
        for (int i = 0; i < enemies.Length; i++)
        {
            CharacterAudioProfile profile = enemies[i] is SlimeAI
                ? CharacterAudioProfile.Slime
                : CharacterAudioProfile.Monster;
            CharacterAudioEmitter.EnsureOn(enemies[i].gameObject, profile);
        }

        NpcPushProtection[] npcs = FindObjectsByType<NpcPushProtection>(FindObjectsInactive.Include, FindObjectsSortMode.None);
        for (int i = 0; i < npcs.Length; i++)
        {
            GameObject go = npcs[i].gameObject;
            // NPC protection components inside a player or enemy hierarchy are skipped, since
            // those objects already received their own profile above.
            if (go.GetComponentInParent<PlayerMovement>() != null || go.GetComponentInParent<EnemyAIBase>() != null)
            {
                continue;
            }

            CharacterAudioEmitter.EnsureOn(go, CharacterAudioProfile.HumanoidNpc);
        }

        TessaHubGuide[] tessaGuides = FindObjectsByType<TessaHubGuide>(FindObjectsInactive.Include, FindObjectsSortMode.None);
        for (int i = 0; i < tessaGuides.Length; i++)
        {
            CharacterAudioEmitter.EnsureOn(tessaGuides[i].gameObject, CharacterAudioProfile.HumanoidNpc);
        }

        AlliedNpcAI[] alliedNpcs = FindObjectsByType<AlliedNpcAI>(FindObjectsInactive.Include, FindObjectsSortMode.None);
        for (int i = 0; i < alliedNpcs.Length; i++)
        {
            CharacterAudioEmitter.EnsureOn(alliedNpcs[i].gameObject, CharacterAudioProfile.HumanoidNpc);
        }
    }

    /// <summary>
    /// The UI source is taken from the manager object or added to it, made 2D, and set to ignore
    /// the listener pause so menus still sound while the game is paused.
    /// </summary>
    private void EnsureUiSource()
    {
        if (uiAudioSource == null)
        {
            uiAudioSource = GetComponent<AudioSource>();
            if (uiAudioSource == null)
            {
                uiAudioSource = gameObject.AddComponent<AudioSource>();
            }
        }

        uiAudioSource.playOnAwake = false;
        uiAudioSource.loop = false;
        uiAudioSource.spatialBlend = 0f;
        uiAudioSource.ignoreListenerPause = true;
        uiAudioSource.mute = false;
        uiAudioSource.outputAudioMixerGroup = uiMixerGroup;
        uiAudioSource.volume = uiMixerGroup != null ? 1f : UiVolume;
    }

    /// <summary>
    /// Saved PlayerPrefs values take precedence; the data asset only supplies the defaults for keys
    /// that were never saved, and Music defaults to 1.
    /// </summary>
    private void LoadVolumes()
    {
        EnsureUiSource();
        float defaultMaster = audioData != null ? audioData.DefaultMasterVolume : 0.2f;
        float defaultSfx = audioData != null ? audioData.DefaultSfxVolume : 1f;
        float defaultUi = audioData != null ? audioData.DefaultUiVolume : 1f;

        MasterVolume = PlayerPrefs.GetFloat(MasterKey, defaultMaster);
        MusicVolume = PlayerPrefs.GetFloat(MusicKey, 1f);
        SfxVolume = PlayerPrefs.GetFloat(SfxKey, defaultSfx);
        UiVolume = PlayerPrefs.GetFloat(UiKey, defaultUi);
        ApplyOutputVolumes();
    }

    /// <summary>
    /// With a mixer, Master goes to its mixer parameter, so the listener carries only the
    /// transition factor; without one, Master 0.2 and transition 0.5 give a listener volume of 0.1.
    /// </summary>
    private void ApplyAudioListenerVolume()
    {
        AudioListener.volume = audioMixer != null
            ? SceneTransitionVolumeMultiplier
            : Mathf.Clamp01(MasterVolume * SceneTransitionVolumeMultiplier);
    }

    private void ApplyAudioMixerVolumes()
    {
        if (audioMixer == null)
        {
            return;
        }

        SetMixerVolume(masterVolumeParameter, MasterVolume);
        SetMixerVolume(musicVolumeParameter, MusicVolume);
        SetMixerVolume(sfxVolumeParameter, SfxVolume);
        SetMixerVolume(uiVolumeParameter, UiVolume);
    }

    /// <summary>
    /// A blank parameter name skips that channel, so a mixer may expose only some of the four
    /// parameters.
    /// </summary>
    private void SetMixerVolume(string parameterName, float normalizedVolume)
    {
        if (string.IsNullOrWhiteSpace(parameterName))
        {
            return;
        }

        audioMixer.SetFloat(parameterName, NormalizedVolumeToDecibels(normalizedVolume));
    }

    /// <summary>
    /// Converts a linear 0..1 level to decibels as 20·log10: 1 gives 0 dB, 0.5 about −6 dB, 0.2
    /// about −14 dB.
    /// </summary>
    private static float NormalizedVolumeToDecibels(float normalizedVolume)
    {
        float clamped = Mathf.Clamp01(normalizedVolume);
        // Near-zero levels map to −80 dB instead of log10 heading toward negative infinity.
        return clamped <= 0.0001f ? -80f : Mathf.Log10(clamped) * 20f;
    }
}
