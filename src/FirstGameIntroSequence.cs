/*
 * Plays a one-time opening on a black overlay: it locks the player, dims every other audio source,
 * types a series of lines with a speaker name, shows an ability message, then records completion
 * and fades the overlay out. Start reads saved progress and either runs the sequence or hands
 * straight to the hub guide. IntroRoutine drives the steps in order. TypeLine,
 * WaitForContinueInput and WasAdvancePressed share a per-frame input latch, so one press cannot
 * both finish a line and confirm the next step. A dictionary of original volumes is shared by the
 * fades, the LateUpdate enforcement and the OnDisable restore.
 */
using System.Collections;
using System.Collections.Generic;
using TheLastPotion.Progress;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

[DisallowMultipleComponent]
public sealed class FirstGameIntroSequence : MonoBehaviour
{
    [Header("Чёрный экран")]
    [SerializeField] private CanvasGroup blackScreenCanvasGroup;
    [SerializeField] private TMP_Text speakerText;
    [SerializeField] private TMP_Text messageText;
    [SerializeField] private TMP_Text continueHintText;
    [SerializeField] private TMP_FontAsset continueHintFont;
    /// <summary>
    /// Used by EnsureContinueHint only when non-blank; a blank value falls back to the same
    /// built-in text.
    /// </summary>
    [SerializeField] private string continueHintMessage = "Нажмите [E], чтобы продолжить";
    /// <summary>
    /// EnsureOverlaySorting raises this to at least 10000, so lower values have no effect.
    /// </summary>
    [SerializeField, Min(0)] private int overlaySortingOrder = 10000;

    [Header("Audio")]
    [SerializeField] private AudioSource typingAudioSource;
    /// <summary>
    /// With 2, a sound may start at characters 2, 4, 6 and so on, still limited to one per frame
    /// and by the minimum interval from the audio data.
    /// </summary>
    [SerializeField, Min(1)] private int playTypingSoundEveryCharacters = 2;
    [SerializeField, Min(0f)] private float muteOtherAudioFadeInDuration = 0.15f;
    /// <summary>
    /// Multiplies each tracked source's original volume during the intro; the default 0 silences
    /// other audio.
    /// </summary>
    [SerializeField, Range(0f, 1f)] private float introOtherAudioMultiplier;
    [SerializeField, Min(0f)] private float restoreOtherAudioFadeDuration = 0.8f;

    [Header("Текст")]
    [SerializeField] private string unknownSpeakerName = "НЕИЗВЕСТНЫЙ";
    [SerializeField, TextArea(2, 4)] private string[] introLines =
    {
        "Ты ещё не готов умереть. Я это слышу.",
        "Я залечу твои раны и дам силу скрываться от врагов.",
        "С ней ты станешь тем авантюристом, которым всегда мечтал быть.",
        "Иди. Цену за мой дар я заберу позже."
    };
    [SerializeField] private string abilityReceivedMessage = "Получена способность: Незаметность";

    [Header("Скорость")]
    [SerializeField, HideInInspector] private float charactersPerSecond = 19f;
    [SerializeField, Min(0f)] private float startDelay = 0.35f;
    [SerializeField, Min(0.01f)] private float fadeOutDuration = 0.8f;
    /// <summary>
    /// When false, typing cannot be skipped and WaitForContinueInput returns at once, so lines
    /// follow each other with no pause.
    /// </summary>
    [SerializeField] private bool allowInputToAdvance = true;

    [Header("Продолжение")]
    [SerializeField] private PlayerStoryLock playerStoryLock;
    [SerializeField] private TessaHubGuide tessaHubGuide;

    /// <summary>
    /// Non-null while the sequence runs; OnDisable uses it to stop the sequence part-way.
    /// </summary>
    private Coroutine introRoutine;
    /// <summary>
    /// Pairs one PushLock with exactly one PopLock, however often apply or release is called.
    /// </summary>
    private bool lockApplied;
    /// <summary>
    /// Set by the first detected press and cleared one frame later, so further WasAdvancePressed
    /// calls in the same frame return false.
    /// </summary>
    private bool inputConsumedThisFrame;
    private bool typingSpeedMigrationChecked;

    private Canvas overlayCanvas;
    private Coroutine audioFadeRoutine;
    /// <summary>
    /// Maps each tracked source to its volume when first tracked; every fade and restore computes
    /// targets from these originals.
    /// </summary>
    private readonly Dictionary<AudioSource, float> mutedAudioSources = new Dictionary<AudioSource, float>();
    /// <summary>
    /// True from FadeOtherAudioToSilence until the fade back in or OnDisable; it switches
    /// LateUpdate enforcement on.
    /// </summary>
    private bool forceOtherAudioMultiplier;
    /// <summary>
    /// Together with nextTypingSoundTime, this rate-limits typing sounds to one per frame and one
    /// per minimum interval.
    /// </summary>
    private int lastTypingSoundFrame = -1;
    private float nextTypingSoundTime;

    /// <summary>
    /// Runs in the editor when the component is added or reset, so empty references get filled from
    /// the scene.
    /// </summary>
    private void Reset()
    {
        ResolveReferences();
    }

    private void Awake()
    {
        ResolveReferences();
    }

    private void Start()
    {
        // When the intro is already done, the overlay is hidden and the guide is either placed at
        // its final point or resumes its tutorial, depending on whether the hub tutorial is
        // complete.
        var progressManager = ProgressManager.EnsureInstance();
        if (progressManager.IntroCompleted)
        {
            HideImmediately();

            if (tessaHubGuide != null)
            {
                if (progressManager.HubTutorialCompleted)
                {
                    tessaHubGuide.PlaceAtFinalPoint();
                }
                else
                {
                    tessaHubGuide.StartOrResumeTutorial();
                }
            }
            return;
        }

        introRoutine = StartCoroutine(IntroRoutine());
    }

    /// <summary>
    /// Runs every frame while the intro is active, after other scripts' Update. Once the fade to
    /// the intro level has ended, any source that another script starts or re-levels during the
    /// intro is forced back to the intro multiplier. A source first seen here is tracked with the
    /// volume it has at that moment as its original.
    /// </summary>
    private void LateUpdate()
    {
        if (!forceOtherAudioMultiplier)
        {
            return;
        }

        TrackOtherAudioSources();
        // While the fade runs it sets the volumes itself, so its duration is kept.
        if (audioFadeRoutine == null)
        {
            ApplyAudioMultiplier(introOtherAudioMultiplier);
        }
    }

    private IEnumerator IntroRoutine()
    {
        // The lock goes on before the overlay appears, so the player cannot move during the black
        // screen.
        ApplyPlayerLock();
        ShowImmediately();
        FadeOtherAudioToSilence();

        if (startDelay > 0f)
        {
            // Passing false means input cannot skip the start delay.
            yield return WaitUnscaled(startDelay, false);
        }

        SetSpeakerVisible(true);
        if (speakerText != null)
        {
            speakerText.text = unknownSpeakerName;
        }

        if (introLines != null)
        {
            for (int i = 0; i < introLines.Length; i++)
            {
                // A null entry is typed as empty text, which shows the continue hint at once and
                // still waits for a press.
                yield return TypeLine(introLines[i] ?? string.Empty);
                yield return WaitForContinueInput();
            }
        }

        // Hiding the speaker also clears its text, so the ability message appears without a name.
        SetSpeakerVisible(false);
        yield return TypeLine(abilityReceivedMessage ?? string.Empty);
        yield return WaitForContinueInput();

        // Completion is saved before the fade, so if the object is disabled during the fade the
        // next Start still skips the intro.
        ProgressManager.EnsureInstance().MarkIntroCompleted();
        yield return FadeBlackScreen(1f, 0f, fadeOutDuration);

        HideImmediately();
        // The lock is released only after other audio has faded back,
        // restoreOtherAudioFadeDuration seconds later, and before the guide's opening sequence
        // starts.
        yield return FadeOtherAudioBackIn();
        introRoutine = null;
        ReleasePlayerLock();

        if (tessaHubGuide != null)
        {
            tessaHubGuide.PlayOpeningSequence(null);
        }
    }

    /// <summary>
    /// Reveals text by raising maxVisibleCharacters instead of changing the string, so layout stays
    /// fixed while typing. With no message text it returns at once without showing the hint.
    /// </summary>
    private IEnumerator TypeLine(string text)
    {
        if (messageText == null)
        {
            yield break;
        }

        messageText.text = text;
        messageText.maxVisibleCharacters = 0;
        // Forces TMP to rebuild now so textInfo.characterCount reflects this text rather than the
        // previous one.
        messageText.ForceMeshUpdate();
        SetContinueHintVisible(false);
        StopTypingAudio();

        int totalCharacters = messageText.textInfo.characterCount;
        if (totalCharacters <= 0)
        {
            SetContinueHintVisible(true);
            yield break;
        }

        // Example: 20 characters per second gives 0.05 s each; a 0.12 s frame reveals 2 characters
        // and carries 0.02 s into the next frame.
        float secondsPerCharacter = 1f / Mathf.Max(1f, GetEffectiveCharactersPerSecond());
        float timer = 0f;
        int visible = 0;

        while (visible < totalCharacters)
        {
            // A press reveals the whole line; the extra yielded frame plus the input latch keep
            // that same press from also confirming the next step.
            if (allowInputToAdvance && WasAdvancePressed())
            {
                visible = totalCharacters;
                messageText.maxVisibleCharacters = int.MaxValue;
                SetContinueHintVisible(true);
                StopTypingAudio();
                yield return null;
                yield break;
            }

            timer += Time.unscaledDeltaTime;
            // The inner loop catches up on long frames by revealing several characters at once.
            while (timer >= secondsPerCharacter && visible < totalCharacters)
            {
                timer -= secondsPerCharacter;
                visible++;
                messageText.maxVisibleCharacters = visible;
                PlayTypingSound(visible);
            }

            yield return null;
        }

        messageText.maxVisibleCharacters = int.MaxValue;
        StopTypingAudio();
        SetContinueHintVisible(true);
    }

    /// <summary>
    /// Uses unscaled time, so the wait runs even when Time.timeScale is 0.
    /// </summary>
    private IEnumerator WaitUnscaled(float duration, bool canSkip)
    {
        float elapsed = 0f;
        float safeDuration = Mathf.Max(0f, duration);

        while (elapsed < safeDuration)
        {
            if (canSkip && WasAdvancePressed())
            {
                yield break;
            }

            elapsed += Time.unscaledDeltaTime;
            yield return null;
        }
    }

    private IEnumerator WaitForContinueInput()
    {
        if (!allowInputToAdvance)
        {
            yield break;
        }

        // Skips the frame in which typing ended, so a press from that frame is not counted as
        // confirmation.
        yield return null;

        while (!WasAdvancePressed())
        {
            yield return null;
        }
    }

    private IEnumerator FadeBlackScreen(float from, float to, float duration)
    {
        if (blackScreenCanvasGroup == null)
        {
            yield break;
        }

        // The 0.01 s floor avoids dividing by zero; alpha is set to the exact end value after the
        // loop.
        float safeDuration = Mathf.Max(0.01f, duration);
        float elapsed = 0f;
        blackScreenCanvasGroup.alpha = from;

        while (elapsed < safeDuration)
        {
            elapsed += Time.unscaledDeltaTime;
            blackScreenCanvasGroup.alpha = Mathf.Lerp(from, to, elapsed / safeDuration);
            yield return null;
        }

        blackScreenCanvasGroup.alpha = to;
    }

    private void ApplyTypingSpeedMigration()
    {
        if (typingSpeedMigrationChecked)
        {
            return;
        }

        typingSpeedMigrationChecked = true;
        if (charactersPerSecond >= 37f && charactersPerSecond <= 39f)
        {
            charactersPerSecond *= 0.5f;
        }
    }

    private float GetEffectiveCharactersPerSecond()
    {
        // Reads the shared text-speed setting, never below 1 character per second.
        return Mathf.Max(1f, TextSpeedSettings.GetCharactersPerSecond());
    }

    private bool WasAdvancePressed()
    {
        if (inputConsumedThisFrame)
        {
            return false;
        }

        // E, Space, Enter, left mouse button and the gamepad south button all count; absent
        // devices are skipped.
        bool pressed = (Keyboard.current != null && (
                Keyboard.current.eKey.wasPressedThisFrame ||
                Keyboard.current.spaceKey.wasPressedThisFrame ||
                Keyboard.current.enterKey.wasPressedThisFrame)) ||
            (Mouse.current != null && Mouse.current.leftButton.wasPressedThisFrame) ||
            (Gamepad.current != null && Gamepad.current.buttonSouth.wasPressedThisFrame);

        if (pressed)
        {
            inputConsumedThisFrame = true;
            // Only the first call that sees a press sets the latch; its release runs as a separate
            // coroutine one frame later.
            StartCoroutine(ReleaseInputConsumeNextFrame());
        }

        return pressed;
    }

    private IEnumerator ReleaseInputConsumeNextFrame()
    {
        yield return null;
        inputConsumedThisFrame = false;
    }

    private void PlayTypingSound(int visibleCharacters)
    {
        if (visibleCharacters % Mathf.Max(1, playTypingSoundEveryCharacters) != 0)
        {
            return;
        }

        if (lastTypingSoundFrame == Time.frameCount || Time.unscaledTime < nextTypingSoundTime)
        {
            return;
        }

        // Nothing plays unless the audio manager, its data and a dialogue typing clip all exist.
        GameAudioManager audioManager = GameAudioManager.Instance;
        GameAudioData data = audioManager != null ? audioManager.Data : null;
        AudioClip clip = data != null ? GameAudioData.GetRandomClip(data.dialogueTyping) : null;
        if (clip == null)
        {
            return;
        }

        EnsureTypingAudioSource();
        if (typingAudioSource == null)
        {
            return;
        }

        float volume = data != null ? data.DialogueTypingVolume : 0.05f;
        float uiVolume = audioManager != null ? audioManager.UiVolume : 1f;
        // Stopping first restarts the clip instead of layering it, since one source is reused.
        // Volume is typing volume times UI volume clamped to 0..1, for example 0.05 × 0.8 = 0.04.
        typingAudioSource.Stop();
        typingAudioSource.clip = clip;
        typingAudioSource.volume = Mathf.Clamp01(volume * uiVolume);
        typingAudioSource.Play();
        lastTypingSoundFrame = Time.frameCount;
        nextTypingSoundTime = Time.unscaledTime + (data != null ? data.DialogueTypingMinInterval : 0.14f);
    }

    private void StopTypingAudio()
    {
        if (typingAudioSource != null)
        {
            typingAudioSource.Stop();
        }
    }

    /// <summary>
    /// Without an assigned source, it uses or adds one on the overlay object. It is set to 2D and
    /// non-looping, and ignoreListenerPause lets it play while AudioListener.pause is set.
    /// </summary>
    private void EnsureTypingAudioSource()
    {
        if (typingAudioSource == null && blackScreenCanvasGroup != null)
        {
            typingAudioSource = blackScreenCanvasGroup.GetComponent<AudioSource>();
            if (typingAudioSource == null)
            {
                typingAudioSource = blackScreenCanvasGroup.gameObject.AddComponent<AudioSource>();
            }
        }

        if (typingAudioSource == null)
        {
            return;
        }

        typingAudioSource.playOnAwake = false;
        typingAudioSource.loop = false;
        typingAudioSource.spatialBlend = 0f;
        typingAudioSource.ignoreListenerPause = true;
        typingAudioSource.mute = false;
    }

    private void FadeOtherAudioToSilence()
    {
        // The typing source must exist before tracking, so TrackOtherAudioSources excludes it
        // instead of muting it.
        EnsureTypingAudioSource();
        // Clearing first makes the volumes recorded now the originals that the fade back in
        // restores.
        mutedAudioSources.Clear();
        forceOtherAudioMultiplier = true;
        TrackOtherAudioSources();
        StartAudioFade(introOtherAudioMultiplier, muteOtherAudioFadeInDuration, false);
    }

    private void TrackOtherAudioSources()
    {
        // Includes inactive objects, so sources enabled later are already tracked. Existing
        // entries are never overwritten, which keeps the first recorded volume as the original.
        AudioSource[] sources = FindObjectsByType<AudioSource>(FindObjectsInactive.Include, FindObjectsSortMode.None);
        for (int i = 0; i < sources.Length; i++)
        {
            AudioSource source = sources[i];
            if (source == null || source == typingAudioSource || mutedAudioSources.ContainsKey(source))
            {
                continue;
            }

            mutedAudioSources[source] = source.volume;
        }
    }

    private IEnumerator FadeOtherAudioBackIn()
    {
        // Ends LateUpdate enforcement and any running dim fade, then fades to multiplier 1, which
        // is each source's original volume. This fade runs inside IntroRoutine rather than as
        // audioFadeRoutine.
        forceOtherAudioMultiplier = false;
        if (audioFadeRoutine != null)
        {
            StopCoroutine(audioFadeRoutine);
            audioFadeRoutine = null;
        }

        yield return FadeTrackedAudioSources(1f, restoreOtherAudioFadeDuration, true);
    }

    /// <summary>
    /// Replaces any running fade, so only one fade writes volumes at a time.
    /// </summary>
    private void StartAudioFade(float targetMultiplier, float duration, bool clearWhenDone)
    {
        if (audioFadeRoutine != null)
        {
            StopCoroutine(audioFadeRoutine);
        }

        audioFadeRoutine = StartCoroutine(
            FadeTrackedAudioSources(Mathf.Clamp01(targetMultiplier), duration, clearWhenDone));
    }

    private IEnumerator FadeTrackedAudioSources(float targetMultiplier, float duration, bool clearWhenDone)
    {
        float safeDuration = Mathf.Max(0.01f, duration);
        float elapsed = 0f;
        // Snapshots current volumes so the fade starts where each source is. Example: original
        // 0.6, multiplier 0, so at t = 0.5 the volume is 0.3.
        var startVolumes = new Dictionary<AudioSource, float>();
        foreach (KeyValuePair<AudioSource, float> pair in mutedAudioSources)
        {
            if (pair.Key != null)
            {
                startVolumes[pair.Key] = pair.Key.volume;
            }
        }

        while (elapsed < safeDuration)
        {
            elapsed += Time.unscaledDeltaTime;
            float t = Mathf.Clamp01(elapsed / safeDuration);
            ApplyAudioFadeStep(startVolumes, targetMultiplier, t);
            yield return null;
        }

        ApplyAudioFadeStep(startVolumes, targetMultiplier, 1f);
        if (clearWhenDone)
        {
            // After the fade back in, the sources are no longer tracked, so nothing restores them
            // again later.
            mutedAudioSources.Clear();
        }

        audioFadeRoutine = null;
    }

    private void ApplyAudioFadeStep(Dictionary<AudioSource, float> startVolumes, float targetMultiplier, float t)
    {
        foreach (KeyValuePair<AudioSource, float> pair in mutedAudioSources)
        {
            AudioSource source = pair.Key;
            if (source == null)
            {
                continue;
            }

            // A source tracked after the snapshot has no start volume, so it eases from its
            // current volume each step.
            float startVolume = startVolumes.TryGetValue(source, out float volume) ? volume : source.volume;
            float targetVolume = pair.Value * targetMultiplier;
            source.volume = Mathf.Lerp(startVolume, targetVolume, t);
        }
    }

    /// <summary>
    /// Sets volumes directly from the originals without easing, for example 0.6 × 0 = 0.
    /// </summary>
    private void ApplyAudioMultiplier(float multiplier)
    {
        float clampedMultiplier = Mathf.Clamp01(multiplier);
        foreach (KeyValuePair<AudioSource, float> pair in mutedAudioSources)
        {
            if (pair.Key != null)
            {
                pair.Key.volume = pair.Value * clampedMultiplier;
            }
        }
    }

    private void ShowImmediately()
    {
        if (blackScreenCanvasGroup == null)
        {
            return;
        }

        // The object is activated first so the canvas setup and hint creation work on a live
        // object.
        blackScreenCanvasGroup.gameObject.SetActive(true);
        EnsureOverlaySorting();
        EnsureContinueHint();
        // Moving it to the last sibling draws it above its siblings; blocksRaycasts stops clicks
        // from reaching UI beneath.
        blackScreenCanvasGroup.transform.SetAsLastSibling();
        blackScreenCanvasGroup.alpha = 1f;
        blackScreenCanvasGroup.interactable = true;
        blackScreenCanvasGroup.blocksRaycasts = true;
        SetContinueHintVisible(false);

        if (messageText != null)
        {
            messageText.text = string.Empty;
            messageText.maxVisibleCharacters = 0;
        }
    }

    private void HideImmediately()
    {
        if (blackScreenCanvasGroup == null)
        {
            return;
        }

        // Alpha and raycast blocking are reset before deactivation, so a later activation does not
        // start opaque and blocking.
        blackScreenCanvasGroup.alpha = 0f;
        blackScreenCanvasGroup.interactable = false;
        blackScreenCanvasGroup.blocksRaycasts = false;
        SetContinueHintVisible(false);
        blackScreenCanvasGroup.gameObject.SetActive(false);
    }

    private void EnsureOverlaySorting()
    {
        if (blackScreenCanvasGroup == null)
        {
            return;
        }

        if (overlayCanvas == null)
        {
            overlayCanvas = blackScreenCanvasGroup.GetComponent<Canvas>();
            if (overlayCanvas == null)
            {
                overlayCanvas = blackScreenCanvasGroup.gameObject.AddComponent<Canvas>();
            }
        }

        // Override sorting with an order of at least 10000 lifts the overlay above other canvases.
        // A GraphicRaycaster is added so the nested canvas receives UI raycasts.
        overlayCanvas.overrideSorting = true;
        overlayCanvas.sortingOrder = Mathf.Max(overlaySortingOrder, 10000);

        if (blackScreenCanvasGroup.GetComponent<GraphicRaycaster>() == null)
        {
            blackScreenCanvasGroup.gameObject.AddComponent<GraphicRaycaster>();
        }
    }

    private void EnsureContinueHint()
    {
        if (blackScreenCanvasGroup == null)
        {
            return;
        }

        if (continueHintText == null)
        {
            // Reuses a child named "Continue Hint" before creating one, so repeated calls never
            // add duplicates.
            Transform existing = blackScreenCanvasGroup.transform.Find("Continue Hint");
            continueHintText = existing != null ? existing.GetComponent<TMP_Text>() : null;
        }

        if (continueHintText == null)
        {
            var hintObject = new GameObject("Continue Hint", typeof(RectTransform));
            hintObject.transform.SetParent(blackScreenCanvasGroup.transform, false);
            continueHintText = hintObject.AddComponent<TextMeshProUGUI>();
        }

        // Style and text are reapplied on every call, including each SetContinueHintVisible.
        continueHintText.fontSize = 28f;
        continueHintText.color = new Color32(242, 209, 107, 255);
        continueHintText.font = ResolveContinueHintFont();
        continueHintText.fontStyle = FontStyles.Bold;
        continueHintText.raycastTarget = false;
        continueHintText.text = string.IsNullOrWhiteSpace(continueHintMessage)
            ? "Нажмите [E], чтобы продолжить"
            : continueHintMessage;
    }

    private TMP_FontAsset ResolveContinueHintFont()
    {
        if (continueHintFont != null)
        {
            return continueHintFont;
        }

        // The loaded font is cached in the field; if loading fails, the field stays null and the
        // load is retried on the next call.
        continueHintFont = Resources.Load<TMP_FontAsset>("Fonts & Materials/Roboto-Bold SDF");
        return continueHintFont;
    }


    private void SetContinueHintVisible(bool visible)
    {
        EnsureContinueHint();
        if (continueHintText == null)
        {
            return;
        }

        continueHintText.gameObject.SetActive(visible);
    }
    private void SetSpeakerVisible(bool visible)
    {
        if (speakerText == null)
        {
            return;
        }

        speakerText.gameObject.SetActive(visible);
        // Clearing the text keeps a stale name from showing when the speaker is shown again.
        if (!visible)
        {
            speakerText.text = string.Empty;
        }
    }

    private void ApplyPlayerLock()
    {
        // References are resolved again in case the lock object was not found at Awake.
        ResolveReferences();
        if (playerStoryLock == null || lockApplied)
        {
            return;
        }

        playerStoryLock.PushLock();
        lockApplied = true;
    }

    private void ReleasePlayerLock()
    {
        if (!lockApplied)
        {
            return;
        }

        if (playerStoryLock != null)
        {
            playerStoryLock.PopLock();
        }

        // The flag is cleared even when the lock object is gone, so a later apply can push again.
        lockApplied = false;
    }

    private void ResolveReferences()
    {
        // Only empty fields are filled, so inspector assignments take priority over the first
        // object found.
        if (playerStoryLock == null)
        {
            playerStoryLock = FindFirstObjectByType<PlayerStoryLock>();
        }

        if (tessaHubGuide == null)
        {
            tessaHubGuide = FindFirstObjectByType<TessaHubGuide>();
        }
    }

    /// <summary>
    /// Undoes the intro's side effects if it is interrupted: the player is unlocked and audio is
    /// restored at once. If completion was not yet saved, the intro runs again on the next Start.
    /// </summary>
    private void OnDisable()
    {
        if (introRoutine != null)
        {
            StopCoroutine(introRoutine);
            introRoutine = null;
        }

        StopTypingAudio();
        RestoreOtherAudioImmediately();
        ReleasePlayerLock();
    }

    private void RestoreOtherAudioImmediately()
    {
        forceOtherAudioMultiplier = false;
        if (audioFadeRoutine != null)
        {
            StopCoroutine(audioFadeRoutine);
            audioFadeRoutine = null;
        }

        // Original volumes are written back at once, with no fade, and tracking is then cleared.
        foreach (KeyValuePair<AudioSource, float> pair in mutedAudioSources)
        {
            if (pair.Key != null)
            {
                pair.Key.volume = pair.Value;
            }
        }

        mutedAudioSources.Clear();
    }
}
