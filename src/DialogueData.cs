/*
 * Stores a dialogue as a ScriptableObject: speaker, portrait, voice, presentation flags and timing
 * defaults, plus an array of lines. Each line can override the speaker, portrait, voice and
 * timing. Assets come from the create menu, and CreateRuntime builds one in memory with non-null
 * strings and input-driven timing. Two serializable UnityEvent subclasses let Inspector-wired
 * listeners receive a dialogue or a single line.
 */
using System;
using UnityEngine;

/// <summary>
/// Сериализуемый список реплик.
/// Вызовы боёв, выдачи эликсира и трансформации координируются отдельными контроллерами.
/// </summary>
[CreateAssetMenu(
    fileName = "DialogueData",
    menuName = "Delivery Potion/Story/Dialogue Data")]
public sealed class DialogueData : ScriptableObject
{
    [SerializeField] private string dialogueId;
    [SerializeField] private string speakerName = "Неизвестный голос";
    [TextArea(2, 5)]
    [SerializeField] private string summary;
    [SerializeField] private Sprite portrait;
    [SerializeField] private AudioClip voiceClip;
    [SerializeField] private bool visibleSpeaker = true;
    [SerializeField] private bool blockPlayer = true;
    [SerializeField] private bool autoAdvance;
    [SerializeField] private bool waitForInput = true;
    [SerializeField, Min(0f)] private float autoAdvanceDelay = 2f;
    [SerializeField]
    private DialogueLine[] lines = Array.Empty<DialogueLine>();

    public string DialogueId => dialogueId;
    public string SpeakerName => speakerName;
    public string Summary => summary;
    public Sprite Portrait => portrait;
    public AudioClip VoiceClip => voiceClip;
    public bool VisibleSpeaker => visibleSpeaker;
    public bool BlockPlayer => blockPlayer;
    public bool AutoAdvance => autoAdvance;
    public bool WaitForInput => waitForInput;
    public float AutoAdvanceDelay => autoAdvanceDelay;
    public DialogueLine[] Lines => lines;

    /// <summary>
    /// Собирает диалог в памяти без создания отдельного ассета.
    /// </summary>
    public static DialogueData CreateRuntime(
        string id,
        string speaker,
        bool showSpeaker,
        bool shouldBlockPlayer,
        params string[] lineTexts)
    {
        DialogueData dialogue = CreateInstance<DialogueData>();
        // DontSave keeps the instance out of saved scenes and assets and away from scene-load
        // unloading, so it lives until it is destroyed explicitly.
        dialogue.hideFlags = HideFlags.DontSave;
        // Null id and speaker become empty strings.
        dialogue.dialogueId = id ?? string.Empty;
        dialogue.speakerName = speaker ?? string.Empty;
        dialogue.visibleSpeaker = showSpeaker;
        dialogue.blockPlayer = shouldBlockPlayer;
        // Runtime dialogues always wait for input with a 2 second delay, whatever the caller
        // passes.
        dialogue.autoAdvance = false;
        dialogue.waitForInput = true;
        dialogue.autoAdvanceDelay = 2f;

        // Null or empty lineTexts gives an empty Lines array, never null.
        if (lineTexts == null || lineTexts.Length == 0)
        {
            dialogue.lines = Array.Empty<DialogueLine>();
            return dialogue;
        }

        dialogue.lines = new DialogueLine[lineTexts.Length];
        for (int index = 0; index < lineTexts.Length; index++)
        {
            // Each text becomes one line with an empty speaker override and no timing override.
            // For example, three texts give Lines.Length 3, and a null entry becomes empty text.
            dialogue.lines[index] = DialogueLine.CreateRuntime(lineTexts[index]);
        }

        return dialogue;
    }
}

/// <summary>
/// One reply inside DialogueData.lines. It is serializable so its fields are edited inline in that
/// array.
/// </summary>
[Serializable]
public sealed class DialogueLine
{
    [SerializeField] private string speakerOverride;
    [TextArea(2, 6)]
    [SerializeField] private string text;
    [SerializeField] private Sprite portraitOverride;
    [SerializeField] private AudioClip voiceClipOverride;
    [SerializeField] private bool overrideTiming;
    [SerializeField] private bool waitForInput = true;
    [SerializeField, Min(0f)] private float autoAdvanceDelay = 2f;

    public string SpeakerOverride => speakerOverride;
    public string Text => text;
    public Sprite PortraitOverride => portraitOverride;
    public AudioClip VoiceClipOverride => voiceClipOverride;
    public bool OverrideTiming => overrideTiming;
    public bool WaitForInput => waitForInput;
    public float AutoAdvanceDelay => autoAdvanceDelay;

    public static DialogueLine CreateRuntime(string lineText, string speaker = "")
    {
        // Null text or speaker becomes an empty string. Runtime lines never override timing and
        // wait for input with a 2 second delay.
        return new DialogueLine
        {
            speakerOverride = speaker ?? string.Empty,
            text = lineText ?? string.Empty,
            overrideTiming = false,
            waitForInput = true,
            autoAdvanceDelay = 2f
        };
    }
}

/// <summary>
/// A concrete serializable subclass, so events carrying a DialogueData can be wired in the
/// Inspector.
/// </summary>
[Serializable]
public sealed class DialogueDataEvent : UnityEngine.Events.UnityEvent<DialogueData>
{
}

/// <summary>
/// A concrete serializable subclass, so events carrying a single DialogueLine can be wired in the
/// Inspector.
/// </summary>
[Serializable]
public sealed class DialogueLineEvent : UnityEngine.Events.UnityEvent<DialogueLine>
{
}
