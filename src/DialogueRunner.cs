/*
 * Plays a DialogueData through a coroutine that shows each line in a DialogueUI and waits for an
 * interact press before moving on. Starting a dialogue claims shared resources: a static count of
 * running dialogues read through IsAnyDialogueRunning, a world-audio duck on GameAudioManager,
 * and, for blocking dialogues, a PlayerStoryLock push. Each claim is tracked by its own flag so
 * that the release helpers undo it exactly once, whether the coroutine finishes or StopDialogue
 * cuts it short (also on disable). A normal finish fires the completed event and the caller's
 * callback, while a stop fires the interrupted event instead. References left empty are looked up
 * in the scene by type.
 */
using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.InputSystem;

[DisallowMultipleComponent]
public sealed class DialogueRunner : MonoBehaviour
{
    /// <summary>
    /// Shared by every runner; each runner adds at most one to it, guarded by countedAsRunning, so
    /// the count equals the number of runners currently inside a dialogue.
    /// </summary>
    private static int runningDialogueCount;

    [SerializeField] private PlayerInputReader inputReader;
    [SerializeField] private PlayerStoryLock playerStoryLock;
    [SerializeField] private DialogueUI dialogueUI;
    [SerializeField] private bool logLinesToConsole = true;
    /// <summary>
    /// EnforceManualAdvance overwrites this and the next field in Awake and Configure, so inspector
    /// values for them do not survive into play.
    /// </summary>
    [SerializeField] private bool requireInputForNextLine = true;
    [SerializeField] private bool autoAdvanceAfterTypewriter = false;
    [Min(0f)]
    [SerializeField] private float autoAdvanceAfterTypewriterDelay = 0.65f;

    [Header("Audio")]
    [SerializeField] private bool duckWorldAudioDuringDialogue = true;
    [Range(0f, 1f)]
    [SerializeField] private float worldAudioDialogueMultiplier = 0.5f;
    [Min(0f)]
    [SerializeField] private float worldAudioDuckFadeDuration = 0.2f;
    [Min(0f)]
    [SerializeField] private float worldAudioRestoreFadeDuration = 0.45f;

    [Header("Events")]
    [SerializeField] private DialogueDataEvent onDialogueStarted;
    [SerializeField] private DialogueLineEvent onLineStarted;
    [SerializeField] private UnityEvent onDialogueCompleted;
    [SerializeField] private UnityEvent onDialogueInterrupted;

    private Coroutine dialogueRoutine;
    private Action completionCallback;
    private bool lockApplied;
    /// <summary>
    /// Holds the exact lock instance that was pushed, so the pop goes to that instance even if
    /// Configure later replaces playerStoryLock.
    /// </summary>
    private PlayerStoryLock appliedLockOwner;
    private UnityEngine.Object currentSource;
    private bool worldAudioDucked;
    /// <summary>
    /// Holds only for the current dialogue; it goes back to true whenever a dialogue completes or
    /// is stopped.
    /// </summary>
    private bool invokeGlobalEventsForCurrentDialogue = true;
    private bool countedAsRunning;

    /// <summary>
    /// RunDialogue clears this handle before its completion events fire, so listeners already see
    /// IsRunning as false and may start another dialogue.
    /// </summary>
    public bool IsRunning => dialogueRoutine != null;
    public static bool IsAnyDialogueRunning => runningDialogueCount > 0;
    public DialogueData CurrentDialogue { get; private set; }
    public UnityEngine.Object CurrentSource => currentSource;

    private void Reset()
    {
        ResolveReferences();
    }

    private void Awake()
    {
        EnforceManualAdvance();
        ResolveReferences();
    }

    /// <summary>
    /// Starts with no source and with global events enabled.
    /// </summary>
    public bool TryStartDialogue(DialogueData dialogueData, Action onComplete = null)
    {
        return TryStartDialogue(dialogueData, null, onComplete, true);
    }

    public bool TryStartDialogue(DialogueData dialogueData, UnityEngine.Object source, Action onComplete = null, bool invokeGlobalEvents = true)
    {
        // A busy runner refuses the request instead of queueing it, so the caller has to retry
        // later.
        if (dialogueData == null || IsRunning)
        {
            return false;
        }

        ResolveReferences();
        completionCallback = onComplete;
        currentSource = source;
        invokeGlobalEventsForCurrentDialogue = invokeGlobalEvents;
        // Unity runs the coroutine body up to its first yield inside StartCoroutine.
        dialogueRoutine = StartCoroutine(RunDialogue(dialogueData));
        return true;
    }

    /// <summary>
    /// Any argument may be null, including replacing a valid reference with null; ResolveReferences
    /// fills null references again at the next start.
    /// </summary>
    public void Configure(
        PlayerInputReader configuredInputReader,
        PlayerStoryLock configuredStoryLock,
        DialogueUI configuredDialogueUI)
    {
        EnforceManualAdvance();
        inputReader = configuredInputReader;
        playerStoryLock = configuredStoryLock;
        dialogueUI = configuredDialogueUI;
    }

    public void StopDialogue()
    {
        // Stopping an idle runner, or stopping twice, fires no interrupted event, because this
        // stays false once everything has been cleared.
        bool wasActive = dialogueRoutine != null || CurrentDialogue != null || lockApplied;
        // Like started and completed, interrupted reaches the global listeners only when this
        // dialogue was started with global events.
        bool shouldInvokeGlobalInterrupted = invokeGlobalEventsForCurrentDialogue;

        if (dialogueRoutine != null)
        {
            StopCoroutine(dialogueRoutine);
            dialogueRoutine = null;
        }

        CurrentDialogue = null;
        currentSource = null;
        invokeGlobalEventsForCurrentDialogue = true;
        ReleaseGlobalDialoguePause();
        ReleaseWorldAudioDucking();
        ReleaseLockIfNeeded();

        if (dialogueUI != null)
        {
            dialogueUI.HideDialogue();
        }

        // A stopped dialogue drops its callback without calling it; only a normal finish calls
        // onComplete.
        completionCallback = null;

        if (wasActive && shouldInvokeGlobalInterrupted)
        {
            onDialogueInterrupted?.Invoke();
        }
    }

    private System.Collections.IEnumerator RunDialogue(DialogueData dialogueData)
    {
        CurrentDialogue = dialogueData;
        ResolveReferences();
        ApplyGlobalDialoguePause();
        ApplyWorldAudioDucking();

        // The lock is pushed only for blocking dialogues when a lock was found, and it is recorded
        // so the release pops it exactly once.
        if (dialogueData.BlockPlayer && playerStoryLock != null)
        {
            playerStoryLock.PushLock();
            appliedLockOwner = playerStoryLock;
            lockApplied = true;
        }

        if (invokeGlobalEventsForCurrentDialogue)
        {
            onDialogueStarted?.Invoke(dialogueData);
        }

        if (dialogueUI != null)
        {
            dialogueUI.ShowDialogue(dialogueData);
        }

        DialogueLine[] lines = dialogueData.Lines;
        // When there are no lines, the summary is shown and the runner waits once for a single
        // advance.
        if (lines == null || lines.Length == 0)
        {
            if (dialogueUI != null)
            {
                dialogueUI.ShowSummary(dialogueData);
            }

            yield return WaitForDialogueAdvance(ShouldWaitForInput(dialogueData.WaitForInput, dialogueData.AutoAdvance), dialogueData.AutoAdvanceDelay);
        }
        else
        {
            foreach (DialogueLine line in lines)
            {
                // Null entries are skipped without any wait.
                if (line == null)
                {
                    continue;
                }

                if (dialogueUI != null)
                {
                    dialogueUI.ShowLine(line);
                }

                onLineStarted?.Invoke(line);
                LogLine(dialogueData, line);

                // A line with OverrideTiming uses its own timing values; every other line takes
                // the dialogue's values.
                bool lineWaitForInput = line.OverrideTiming ? line.WaitForInput : dialogueData.WaitForInput;
                float lineDelay = line.OverrideTiming ? line.AutoAdvanceDelay : dialogueData.AutoAdvanceDelay;
                yield return WaitForDialogueAdvance(ShouldWaitForInput(lineWaitForInput, dialogueData.AutoAdvance), lineDelay);
            }
        }

        // Clearing the handle first makes IsRunning false while the completed listeners run.
        dialogueRoutine = null;
        CurrentDialogue = null;
        currentSource = null;

        // Read before the reset, for the same reason as in StopDialogue.
        bool shouldInvokeGlobalCompleted = invokeGlobalEventsForCurrentDialogue;
        invokeGlobalEventsForCurrentDialogue = true;
        ReleaseGlobalDialoguePause();
        ReleaseWorldAudioDucking();
        ReleaseLockIfNeeded();
        if (dialogueUI != null)
        {
            dialogueUI.HideDialogue();
        }

        // The callback is taken and cleared before the completed event and its call, so a listener
        // or callback that starts a new dialogue keeps that dialogue's callback and this one still
        // gets called.
        Action completed = completionCallback;
        completionCallback = null;
        if (shouldInvokeGlobalCompleted)
        {
            onDialogueCompleted?.Invoke();
        }
        completed?.Invoke();
    }

    private System.Collections.IEnumerator WaitForDialogueAdvance(bool waitForInput, float delay)
    {
        if (!waitForInput)
        {
            // Mathf.Max turns a negative delay into zero, so the wait ends on the next frame.
            yield return new WaitForSeconds(Mathf.Max(0f, delay));
            yield break;
        }

        // Do not carry E from the previous line into the next line.
        yield return null;

        while (true)
        {
            // A press while the typewriter is still running only completes the text. For example,
            // the first press reveals the full line and a second press on a later frame advances.
            if (WasInteractPressed())
            {
                if (dialogueUI != null && dialogueUI.IsTyping)
                {
                    dialogueUI.CompleteCurrentLine();
                }
                else
                {
                    yield break;
                }
            }

            // Automatic advance happens only when both flags allow it and the typewriter has
            // finished.
            if (!requireInputForNextLine && autoAdvanceAfterTypewriter && dialogueUI != null && !dialogueUI.IsTyping)
            {
                yield return WaitForAutoAdvanceDelay();
                yield break;
            }

            yield return null;
        }
    }

    private System.Collections.IEnumerator WaitForAutoAdvanceDelay()
    {
        // Unscaled time keeps the delay running while Time.timeScale is zero.
        float elapsed = 0f;
        float delay = Mathf.Max(0f, autoAdvanceAfterTypewriterDelay);

        while (elapsed < delay)
        {
            // A press during the delay skips the rest of it.
            if (WasInteractPressed())
            {
                yield break;
            }

            elapsed += Time.unscaledDeltaTime;
            yield return null;
        }
    }

    private bool ShouldWaitForInput(bool waitForInput, bool autoAdvance)
    {
        // Manual advance is the only valid dialogue mode.
        return true;
    }

    private void EnforceManualAdvance()
    {
        requireInputForNextLine = true;
        autoAdvanceAfterTypewriter = false;
    }

    private void ApplyWorldAudioDucking()
    {
        if (!duckWorldAudioDuringDialogue || worldAudioDucked)
        {
            return;
        }

        // This runner is the key for both the push and the pop. If no manager exists, the call is
        // skipped but the flag is still set, and the pop is skipped the same way.
        GameAudioManager.Instance?.PushWorldDucking(
            this,
            worldAudioDialogueMultiplier,
            worldAudioDuckFadeDuration);
        worldAudioDucked = true;
    }

    private void ApplyGlobalDialoguePause()
    {
        if (countedAsRunning)
        {
            return;
        }

        runningDialogueCount++;
        countedAsRunning = true;
    }

    private void ReleaseGlobalDialoguePause()
    {
        if (!countedAsRunning)
        {
            return;
        }

        countedAsRunning = false;
        // Clamped so the shared count never drops below zero.
        runningDialogueCount = Mathf.Max(0, runningDialogueCount - 1);
    }

    private void ReleaseWorldAudioDucking()
    {
        if (!worldAudioDucked)
        {
            return;
        }

        GameAudioManager.Instance?.PopWorldDucking(this, worldAudioRestoreFadeDuration);
        worldAudioDucked = false;
    }

    /// <summary>
    /// An assigned input reader takes priority. Without one, the E key of the current keyboard is
    /// read directly.
    /// </summary>
    private bool WasInteractPressed()
    {
        if (inputReader != null)
        {
            return inputReader.InteractPressed;
        }

        return Keyboard.current != null && Keyboard.current.eKey.wasPressedThisFrame;
    }

    private void LogLine(DialogueData dialogueData, DialogueLine line)
    {
        if (!logLinesToConsole)
        {
            return;
        }

        // A non-blank speaker override on the line replaces the dialogue's speaker name.
        string speaker = !string.IsNullOrWhiteSpace(line.SpeakerOverride)
            ? line.SpeakerOverride
            : dialogueData.SpeakerName;
        // A placeholder name is logged when the dialogue has no source.
        string sourceName = currentSource != null ? currentSource.name : "<неизвестный источник>";
        Debug.Log($"Dialogue [{dialogueData.DialogueId}] Source [{sourceName}] {speaker}: {line.Text}", this);
    }

    /// <summary>
    /// Only null references are filled. When several instances exist, FindFirstObjectByType returns
    /// one of them, with no particular one guaranteed.
    /// </summary>
    private void ResolveReferences()
    {
        if (inputReader == null)
        {
            inputReader = FindFirstObjectByType<PlayerInputReader>();
        }

        if (playerStoryLock == null)
        {
            playerStoryLock = FindFirstObjectByType<PlayerStoryLock>();
        }

        if (dialogueUI == null)
        {
            dialogueUI = FindFirstObjectByType<DialogueUI>();
        }
    }

    private void ReleaseLockIfNeeded()
    {
        if (!lockApplied)
        {
            return;
        }

        // The flag is cleared before PopLock, so a nested call reaching this method during the pop
        // does not pop a second time.
        lockApplied = false;
        PlayerStoryLock lockOwner = appliedLockOwner;
        appliedLockOwner = null;

        if (lockOwner != null)
        {
            lockOwner.PopLock();
        }
    }

    /// <summary>
    /// Disabling the runner counts as an interruption and releases the shared count, the audio duck
    /// and the lock.
    /// </summary>
    private void OnDisable()
    {
        StopDialogue();
    }
}
