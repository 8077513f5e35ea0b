using System.Collections;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The dialogue box driven by DialogueRunner: a panel with the speaker's name, an optional portrait
/// and the line, typed out at the text speed chosen in the settings.
/// </summary>
[DisallowMultipleComponent]
public sealed class DialogueUI : MonoBehaviour
{
    [Header("Optional Existing UI")]
    [SerializeField] private GameObject panel;
    [SerializeField] private TMP_Text speakerText;
    [SerializeField] private TMP_Text lineText;
    [SerializeField] private Image portraitImage;

    [Header("Runtime UI")]
    [Tooltip("Sorting order of the canvas built when no panel is assigned; above the HUD.")]
    [SerializeField] private int runtimeCanvasSortingOrder = 200;

    private DialogueData currentDialogue;
    private string currentSpeaker = string.Empty;
    private Coroutine typingRoutine;
    private AudioSource typingAudioSource;
    private float nextTypingSoundTime;

    public bool IsTyping { get; private set; }

    private void Awake()
    {
        // Builds the UI before HideDialogue runs, so the hide applies to a real panel.
        EnsureRuntimeUi();
        HideDialogue();
    }

    private void OnDisable()
    {
        // A coroutine dies with the object, so the line is left whole rather than half typed.
        if (IsTyping)
        {
            CompleteCurrentLine();
        }
    }

    public void ShowDialogue(DialogueData dialogue)
    {
        EnsureRuntimeUi();
        StopTyping();
        currentDialogue = dialogue;
        GameAudioManager.PlayUiRandom(AudioData?.dialogueOpen);

        if (panel != null)
        {
            panel.SetActive(true);
        }

        SetSpeaker(dialogue != null && dialogue.VisibleSpeaker ? dialogue.SpeakerName : string.Empty);
        SetPortrait(dialogue != null ? dialogue.Portrait : null);

        if (lineText != null)
        {
            lineText.text = string.Empty;
        }
    }

    /// <summary>
    /// A dialogue without lines shows its summary whole, with nothing to type.
    /// </summary>
    public void ShowSummary(DialogueData dialogue)
    {
        EnsureRuntimeUi();
        StopTyping();

        if (lineText != null)
        {
            lineText.text = dialogue != null ? dialogue.Summary ?? string.Empty : string.Empty;
            CompleteCurrentLine();
        }
    }

    public void ShowLine(DialogueLine line)
    {
        EnsureRuntimeUi();
        StopTyping();

        if (line == null || lineText == null)
        {
            return;
        }

        if (panel != null && !panel.activeSelf)
        {
            panel.SetActive(true);
        }

        // The line's own speaker and portrait replace the dialogue's while the line shows.
        if (!string.IsNullOrWhiteSpace(line.SpeakerOverride))
        {
            SetSpeaker(line.SpeakerOverride);
        }
        else
        {
            SetSpeaker(currentDialogue != null && currentDialogue.VisibleSpeaker ? currentDialogue.SpeakerName : string.Empty);
        }

        SetPortrait(line.PortraitOverride != null ? line.PortraitOverride : (currentDialogue != null ? currentDialogue.Portrait : null));

        // A line after another one sounds the advance; the first one follows the opening sound.
        if (lineText.text.Length > 0)
        {
            GameAudioManager.PlayUiRandom(AudioData?.dialogueAdvance);
        }

        lineText.text = line.Text ?? string.Empty;
        lineText.maxVisibleCharacters = 0;
        // Builds the mesh now, so textInfo.characterCount is valid for the new text.
        lineText.ForceMeshUpdate();

        // An empty line, or a box that cannot run coroutines, shows the line whole at once.
        if (lineText.textInfo.characterCount <= 0 || !isActiveAndEnabled)
        {
            CompleteCurrentLine();
            return;
        }

        IsTyping = true;
        typingRoutine = StartCoroutine(TypeLine(lineText.textInfo.characterCount));
    }

    public void CompleteCurrentLine()
    {
        StopTyping();

        if (lineText == null)
        {
            return;
        }

        // int.MaxValue shows every character, however many the mesh ends up with.
        lineText.maxVisibleCharacters = int.MaxValue;
        Debug.Log(string.IsNullOrEmpty(currentSpeaker)
            ? $"DialogueUI: {lineText.text}"
            : $"DialogueUI: {currentSpeaker}: {lineText.text}", this);
    }

    public void HideDialogue()
    {
        StopTyping();
        // Only a box that showed a dialogue sounds its closing; the hide in Awake stays silent.
        if (currentDialogue != null)
        {
            GameAudioManager.PlayUiRandom(AudioData?.dialogueClose);
        }

        currentDialogue = null;

        if (panel != null)
        {
            panel.SetActive(false);
        }
    }

    private IEnumerator TypeLine(int totalCharacters)
    {
        // Unscaled time keeps typing while Time.timeScale is 0. Leftover time carries over, so the
        // speed does not drift with the frame rate.
        float secondsPerCharacter = 1f / Mathf.Max(1f, TextSpeedSettings.GetCharactersPerSecond());
        float timer = 0f;
        int visible = 0;

        while (visible < totalCharacters)
        {
            yield return null;
            timer += Time.unscaledDeltaTime;

            while (timer >= secondsPerCharacter && visible < totalCharacters)
            {
                timer -= secondsPerCharacter;
                visible++;
                PlayTypingSound();
            }

            lineText.maxVisibleCharacters = visible;
        }

        typingRoutine = null;
        CompleteCurrentLine();
    }

    private static GameAudioData AudioData => GameAudioManager.Instance != null ? GameAudioManager.Instance.Data : null;

    /// <summary>
    /// Types with the audio data's click as FirstGameIntroSequence does: at most one per the data's
    /// interval of unscaled time, at its volume, each click cutting off the last one.
    /// </summary>
    private void PlayTypingSound()
    {
        GameAudioData data = AudioData;
        if (data == null || Time.unscaledTime < nextTypingSoundTime)
        {
            return;
        }

        if (typingAudioSource == null)
        {
            typingAudioSource = gameObject.AddComponent<AudioSource>();
            typingAudioSource.playOnAwake = false;
            typingAudioSource.ignoreListenerPause = true;
        }

        typingAudioSource.Stop();
        typingAudioSource.clip = GameAudioData.GetRandomClip(data.dialogueTyping);
        typingAudioSource.volume = data.DialogueTypingVolume * GameAudioManager.Instance.UiVolume;
        typingAudioSource.Play();
        nextTypingSoundTime = Time.unscaledTime + data.DialogueTypingMinInterval;
    }

    private void StopTyping()
    {
        if (typingRoutine != null)
        {
            StopCoroutine(typingRoutine);
            typingRoutine = null;
        }

        IsTyping = false;
    }

    private void SetSpeaker(string speaker)
    {
        currentSpeaker = speaker ?? string.Empty;

        if (speakerText != null)
        {
            speakerText.text = currentSpeaker;
            speakerText.gameObject.SetActive(currentSpeaker.Length > 0);
        }
    }

    private void SetPortrait(Sprite portrait)
    {
        if (portraitImage == null)
        {
            return;
        }

        portraitImage.sprite = portrait;
        portraitImage.gameObject.SetActive(portrait != null);
    }

    private void EnsureRuntimeUi()
    {
        // Panels assigned in the inspector are used as-is.
        if (panel != null || lineText != null)
        {
            return;
        }

        // An own overlay canvas, so the box draws above the HUD whatever canvases the scene has.
        var canvasGo = new GameObject("Dialogue Canvas");
        canvasGo.transform.SetParent(transform, false);
        var canvas = canvasGo.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        canvas.sortingOrder = runtimeCanvasSortingOrder;
        var scaler = canvasGo.AddComponent<CanvasScaler>();
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        canvasGo.AddComponent<GraphicRaycaster>();

        // The panel is anchored bottom-center, 960x220, sitting 32 units above the bottom edge.
        panel = new GameObject("Dialogue Panel");
        panel.transform.SetParent(canvasGo.transform, false);
        var panelRect = panel.AddComponent<RectTransform>();
        panelRect.anchorMin = new Vector2(0.5f, 0f); panelRect.anchorMax = new Vector2(0.5f, 0f);
        panelRect.pivot = new Vector2(0.5f, 0f); panelRect.sizeDelta = new Vector2(960f, 220f);
        panelRect.anchoredPosition = new Vector2(0f, 32f);
        var background = panel.AddComponent<Image>();
        background.color = new Color(0.06f, 0.06f, 0.08f, 0.92f);

        var speakerGo = CreateTextObject("Speaker Name", panel.transform, out speakerText);
        var speakerRect = speakerGo.GetComponent<RectTransform>();
        speakerRect.anchorMin = new Vector2(0f, 1f); speakerRect.anchorMax = new Vector2(0f, 1f);
        speakerRect.pivot = new Vector2(0f, 1f); speakerRect.sizeDelta = new Vector2(600f, 36f);
        speakerRect.anchoredPosition = new Vector2(28f, -16f);
        speakerText.fontSize = 28f; speakerText.color = new Color(1f, 0.84f, 0.45f, 1f);

        var lineGo = CreateTextObject("Dialogue Text", panel.transform, out lineText);
        var lineRect = lineGo.GetComponent<RectTransform>();
        lineRect.anchorMin = new Vector2(0f, 0f); lineRect.anchorMax = new Vector2(1f, 1f);
        lineRect.offsetMin = new Vector2(28f, 20f); lineRect.offsetMax = new Vector2(-28f, -60f);
        lineText.fontSize = 24f; lineText.color = Color.white;
    }

    private static GameObject CreateTextObject(string objectName, Transform parent, out TMP_Text text)
    {
        var go = new GameObject(objectName);
        go.transform.SetParent(parent, false);
        go.AddComponent<RectTransform>();
        var label = go.AddComponent<TextMeshProUGUI>();
        label.raycastTarget = false;
        text = label;
        return go;
    }
}
