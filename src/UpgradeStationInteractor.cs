/*
 * Lets the player use an upgrade station from inside its trigger collider. While a
 * PlayerInputReader is inside, each Update registers with InteractionInputArbiter and shows a
 * prompt through InteractionPromptArbiter. When this station wins the interact press, it opens the
 * UpgradeWindowController, or for a Blacksmith station first plays a dialogue on a DialogueRunner
 * kept on a dedicated child object. HandleWindowOpened and HandleWindowClosed drive the NPC
 * animator's talking bool and restore the prompt. The flags playerInside and dialogueInProgress,
 * together with the window's static IsAnyOpen, keep a second interaction from starting; missing
 * references are found lazily by scene searches.
 */
using TheLastPotion.Progress;
using TMPro;
using UnityEngine;

[DisallowMultipleComponent]
public sealed class UpgradeStationInteractor : MonoBehaviour
{
    /// <summary>
    /// PromptPriority goes only to prompt display calls and InteractionPriority only to input
    /// arbiter calls, so each can be tuned on its own.
    /// </summary>
    private const int PromptPriority = 50;
    private const int InteractionPriority = 500;
    /// <summary>
    /// Name of the runner object that Transform.Find looks up under the station's parent, so
    /// repeated interactions reuse one runner instead of creating new objects.
    /// </summary>
    private const string DedicatedBlacksmithRunnerName = "[BlacksmithDialogueRunner]";

    [Header("Тип точки")]
    [SerializeField]
    private UpgradeStationType stationType;

    [Header("Ссылки")]
    [SerializeField]
    private UpgradeWindowController upgradeWindow;

    [SerializeField]
    private Animator npcAnimator;

    [Header("Подсказка")]
    [SerializeField]
    private GameObject interactionPromptRoot;

    [SerializeField]
    private TMP_Text interactionPromptText;

    [SerializeField]
    private string promptMessage = "Нажмите [E]";

    [SerializeField]
    private bool autoFindInteractionPrompt = true;

    [SerializeField]
    private bool openShopAfterDialogue = true;

    [Header("Диалоги кузнеца")]
    [SerializeField]
    private DialogueRunner dialogueRunner;

    [SerializeField]
    private DialogueData firstMeetingDialogue;

    [SerializeField]
    private DialogueData repeatDialogue;

    [Header("Animator кузнеца")]
    [Tooltip("false = Working, true = Idle во время разговора и окна магазина.")]
    [SerializeField]
    private string talkingBoolName = "IsTalking";

    private PlayerInputReader playerInput;
    private PlayerStoryLock playerStoryLock;
    private ProgressManager progressManager;
    private DialogueUI sharedDialogueUI;
    /// <summary>
    /// Fallback dialogues built on first use and cached, used only when the matching inspector
    /// field is empty.
    /// </summary>
    private DialogueData runtimeFirstMeetingDialogue;
    private DialogueData runtimeRepeatDialogue;
    private bool playerInside;
    private bool animatorHasTalkingBool;
    /// <summary>
    /// True from the moment a blacksmith dialogue starts until its completion callback or a failed
    /// start; it blocks both Update and a re-entrant StartBlacksmithDialogue.
    /// </summary>
    private bool dialogueInProgress;

    public UpgradeStationType StationType
    {
        get
        {
            return stationType;
        }
    }

    /// <summary>
    /// Editor defaults: forces the collider to be a trigger so OnTriggerEnter/Exit fire. It only
    /// looks for an animator if stationType is already Blacksmith at that moment.
    /// </summary>
    private void Reset()
    {
        var collider = GetComponent<Collider>();
        if (collider != null)
        {
            collider.isTrigger = true;
        }

        if (stationType == UpgradeStationType.Blacksmith)
        {
            npcAnimator = GetComponentInParent<Animator>();
            if (npcAnimator == null)
            {
                npcAnimator = GetComponentInChildren<Animator>();
            }
        }
    }

    /// <summary>
    /// Order matters: prompt references must exist before SetPromptVisible, and
    /// CacheAnimatorParameter needs the animator found by ResolveBlacksmithReferences.
    /// </summary>
    private void Awake()
    {
        progressManager = ProgressManager.EnsureInstance();
        ResolveWindow();
        ResolvePromptReferences();
        ResolveBlacksmithReferences();
        CacheAnimatorParameter();
        SetPromptVisible(false);
        SetTalking(false);
    }

    private void Update()
    {
        // Nothing to do without a player inside, or while a dialogue, any upgrade window or the
        // pause menu is active.
        if (!playerInside || playerInput == null || dialogueInProgress || UpgradeWindowController.IsAnyOpen || PauseMenuController.IsPaused)
        {
            return;
        }

        // Hiding through SetPromptVisible also releases this station's claim on the interact
        // input.
        if (playerStoryLock != null && playerStoryLock.IsInteractionLocked)
        {
            SetPromptVisible(false);
            return;
        }

        // During the tutorial the station still competes for and consumes the press, so the key is
        // swallowed without calling Interact.
        if (HubTutorialInteractionGate.ShouldBlockInteractions())
        {
            SetTutorialBlockedPromptVisible(true);
            InteractionInputArbiter.TryConsumeInteract(this, InteractionPriority, GetPlayerDistance(), playerInput);
            return;
        }

        // Registering before consuming each frame lets the arbiter compare this station with
        // others by priority and current distance.
        InteractionInputArbiter.RegisterCandidate(this, InteractionPriority, GetPlayerDistance());
        SetPromptVisible(true);

        if (InteractionInputArbiter.TryConsumeInteract(this, InteractionPriority, GetPlayerDistance(), playerInput))
        {
            Interact();
        }
    }

    private void OnTriggerEnter(Collider other)
    {
        // GetComponentInParent lets any child collider of the player count as the player entering.
        var inputReader = other.GetComponentInParent<PlayerInputReader>();
        if (inputReader == null)
        {
            return;
        }

        playerInput = inputReader;
        // The story lock may sit on the input reader itself or on one of its children.
        playerStoryLock = inputReader.GetComponent<PlayerStoryLock>();
        if (playerStoryLock == null)
        {
            playerStoryLock = inputReader.GetComponentInChildren<PlayerStoryLock>();
        }
        playerInside = true;
        // Re-run on entry in case the prompt UI did not exist when Awake ran.
        ResolvePromptReferences();
        if (HubTutorialInteractionGate.ShouldBlockInteractions())
        {
            SetTutorialBlockedPromptVisible(true);
        }
        else
        {
            // If a dialogue or window is already open, the player can stand inside without seeing
            // the prompt.
            SetPromptVisible(!dialogueInProgress && !UpgradeWindowController.IsAnyOpen);
        }
    }

    private void OnTriggerExit(Collider other)
    {
        var inputReader = other.GetComponentInParent<PlayerInputReader>();
        // Exits of any other input reader are ignored, so only the tracked player clears the
        // state.
        if (inputReader == null || inputReader != playerInput)
        {
            return;
        }

        playerInside = false;
        playerInput = null;
        playerStoryLock = null;
        SetPromptVisible(false);
        InteractionInputArbiter.ClearOwner(this);
    }

    public void Interact()
    {
        if (stationType == UpgradeStationType.Blacksmith)
        {
            StartBlacksmithDialogue();
            return;
        }

        OpenWindow();
    }

    /// <summary>
    /// Resolves the window again each time so a window created after Awake is still found.
    /// </summary>
    public void OpenWindow()
    {
        ResolveWindow();
        if (upgradeWindow == null)
        {
            Debug.LogError("UpgradeStationInteractor: в сцене не найден UpgradeWindowController.", this);
            return;
        }

        SetPromptVisible(false);
        upgradeWindow.Open(this);
    }

    public void HandleWindowOpened()
    {
        SetPromptVisible(false);
        if (stationType == UpgradeStationType.Blacksmith)
        {
            SetTalking(true);
        }
    }

    public void HandleWindowClosed()
    {
        if (stationType == UpgradeStationType.Blacksmith)
        {
            SetTalking(false);
        }

        // The prompt returns only if the player is still in the trigger and no dialogue is
        // running.
        SetPromptVisible(playerInside && !dialogueInProgress);
    }

    /// <summary>
    /// Chooses the first-meeting or repeat dialogue from ProgressManager and runs it on the
    /// dedicated runner. The completion callback then opens the shop or restores idle state; if the
    /// runner or dialogue is missing, the window opens directly.
    /// </summary>
    private void StartBlacksmithDialogue()
    {
        if (progressManager == null)
        {
            progressManager = ProgressManager.EnsureInstance();
        }

        ResolveBlacksmithReferences();
        EnsureDedicatedBlacksmithRunner();

        if (dialogueRunner == null)
        {
            Debug.LogError("UpgradeStationInteractor: не удалось создать DialogueRunner кузнеца.", this);
            OpenWindow();
            return;
        }

        // Prevents restarting while the shared runner or this station is already mid-dialogue.
        if (dialogueRunner.IsRunning || dialogueInProgress)
        {
            return;
        }

        // Captured before the dialogue so the callback marks the introduction only when this run
        // was the first meeting.
        var firstMeeting = !progressManager.BlacksmithIntroduced;
        var dialogue = firstMeeting ? GetFirstMeetingDialogue() : GetRepeatDialogue();
        if (dialogue == null)
        {
            OpenWindow();
            return;
        }

        // Set before TryStartDialogue so Update cannot trigger another start while it runs.
        dialogueInProgress = true;
        SetPromptVisible(false);
        SetTalking(true);

        // Runs when the dialogue finishes: clears the flag, records the introduction, then either
        // opens the shop (animator stays in talking state until the window closes) or returns to
        // working state.
        var started = dialogueRunner.TryStartDialogue(dialogue, this, () =>
        {
            dialogueInProgress = false;
            if (firstMeeting)
            {
                progressManager.MarkBlacksmithIntroduced();
            }

            if (openShopAfterDialogue)
            {
                OpenWindow();
            }
            else
            {
                SetTalking(false);
                SetPromptVisible(playerInside);
            }
        }, false);

        // A refused start rolls back the flag, animator and prompt set just above.
        if (!started)
        {
            dialogueInProgress = false;
            SetTalking(false);
            SetPromptVisible(playerInside);
        }
    }

    /// <summary>
    /// An inspector dialogue takes precedence; otherwise a two-line runtime dialogue is built once
    /// and reused.
    /// </summary>
    private DialogueData GetFirstMeetingDialogue()
    {
        if (firstMeetingDialogue != null)
        {
            return firstMeetingDialogue;
        }

        if (runtimeFirstMeetingDialogue == null)
        {
            runtimeFirstMeetingDialogue = DialogueData.CreateRuntime(
                "blacksmith_first_meeting_runtime",
                "Кузнец",
                true,
                true,
                "Привет. Рад знакомству — я местный кузнец.",
                "Могу усилить твой арбалет, расширить колчан и продать припасы.");
        }

        return runtimeFirstMeetingDialogue;
    }

    /// <summary>
    /// Same rule as the first-meeting dialogue, with a single-line runtime fallback.
    /// </summary>
    private DialogueData GetRepeatDialogue()
    {
        if (repeatDialogue != null)
        {
            return repeatDialogue;
        }

        if (runtimeRepeatDialogue == null)
        {
            runtimeRepeatDialogue = DialogueData.CreateRuntime(
                "blacksmith_repeat_runtime",
                "Кузнец",
                true,
                true,
                "Снова за делом? Хочешь улучшить оружие или пополнить припасы?");
        }

        return runtimeRepeatDialogue;
    }

    private void ResolveWindow()
    {
        if (upgradeWindow == null)
        {
            // FindObjectsInactive.Include lets a window that starts disabled still be found.
            upgradeWindow = FindFirstObjectByType<UpgradeWindowController>(FindObjectsInactive.Include);
        }
    }

    /// <summary>
    /// Only blacksmith stations need these. The animator is searched in parents, then in children
    /// including inactive ones. Player references fall back to a scene search, so they can be set
    /// before the player enters the trigger.
    /// </summary>
    private void ResolveBlacksmithReferences()
    {
        if (stationType != UpgradeStationType.Blacksmith)
        {
            return;
        }

        if (npcAnimator == null)
        {
            npcAnimator = GetComponentInParent<Animator>();
            if (npcAnimator == null)
            {
                npcAnimator = GetComponentInChildren<Animator>(true);
            }
        }

        if (sharedDialogueUI == null)
        {
            sharedDialogueUI = FindFirstObjectByType<DialogueUI>(FindObjectsInactive.Include);
        }

        if (playerInput == null)
        {
            playerInput = FindFirstObjectByType<PlayerInputReader>();
        }

        if (playerStoryLock == null)
        {
            playerStoryLock = FindFirstObjectByType<PlayerStoryLock>();
        }
    }

    /// <summary>
    /// The runner lives on a child named DedicatedBlacksmithRunnerName under the station's parent,
    /// or under the station itself if it has no parent. It is reconfigured on every call with the
    /// current player and UI references.
    /// </summary>
    private void EnsureDedicatedBlacksmithRunner()
    {
        if (stationType != UpgradeStationType.Blacksmith)
        {
            return;
        }

        ResolveBlacksmithReferences();

        Transform parent = transform.parent != null ? transform.parent : transform;
        Transform existing = parent.Find(DedicatedBlacksmithRunnerName);
        GameObject runnerObject;
        if (existing == null)
        {
            runnerObject = new GameObject(DedicatedBlacksmithRunnerName);
            runnerObject.transform.SetParent(parent, false);
        }
        else
        {
            runnerObject = existing.gameObject;
        }

        var runner = runnerObject.GetComponent<DialogueRunner>();
        if (runner == null)
        {
            runner = runnerObject.AddComponent<DialogueRunner>();
        }

        runner.Configure(playerInput, playerStoryLock, sharedDialogueUI);
        dialogueRunner = runner;
    }

    /// <summary>
    /// Runs only when auto-find is on and at least one prompt reference is missing. Each TMP_Text
    /// is scored on its lowercased name plus text. For example, "InteractPrompt" with "Нажмите [E]"
    /// scores 20+10+8+5 = 43. Ties keep the first text found, and a best score of 0 assigns
    /// nothing.
    /// </summary>
    private void ResolvePromptReferences()
    {
        if (!autoFindInteractionPrompt || interactionPromptRoot != null && interactionPromptText != null)
        {
            return;
        }

        TMP_Text[] texts = FindObjectsByType<TMP_Text>(FindObjectsInactive.Include, FindObjectsSortMode.None);
        TMP_Text best = null;
        int bestScore = int.MinValue;

        for (int i = 0; i < texts.Length; i++)
        {
            TMP_Text text = texts[i];
            if (text == null)
            {
                continue;
            }

            string value = (text.name + " " + text.text).ToLowerInvariant();
            int score = 0;
            if (value.Contains("[e]"))
            {
                score += 20;
            }

            if (value.Contains("нажмите"))
            {
                score += 10;
            }

            if (value.Contains("interact"))
            {
                score += 8;
            }

            if (value.Contains("interactive"))
            {
                score += 8;
            }

            if (value.Contains("prompt"))
            {
                score += 5;
            }

            if (score > bestScore)
            {
                bestScore = score;
                best = text;
            }
        }

        if (best == null || bestScore <= 0)
        {
            return;
        }

        interactionPromptText = best;
        if (interactionPromptRoot == null)
        {
            interactionPromptRoot = ResolveBestPromptRoot(best.transform);
        }
    }

    /// <summary>
    /// Checks the text, its parent and its grandparent (at most three levels) for a prompt-like
    /// name, falling back to the text's own object.
    /// </summary>
    private static GameObject ResolveBestPromptRoot(Transform textTransform)
    {
        if (textTransform == null)
        {
            return null;
        }

        Transform current = textTransform;
        for (int i = 0; i < 3 && current != null; i++, current = current.parent)
        {
            string name = current.name.ToLowerInvariant();
            if (name.Contains("prompt") || name.Contains("interact") || name.Contains("подсказ"))
            {
                return current.gameObject;
            }
        }

        return textTransform.gameObject;
    }

    /// <summary>
    /// Hiding also clears input ownership, so a hidden prompt never leaves this station holding the
    /// interact key.
    /// </summary>
    private void SetPromptVisible(bool visible)
    {
        ResolvePromptReferences();
        if (!visible)
        {
            InteractionInputArbiter.ClearOwner(this);
            InteractionPromptArbiter.Hide(this);
            return;
        }

        InteractionPromptArbiter.Show(this, PromptPriority, interactionPromptRoot, interactionPromptText, promptMessage);
    }

    /// <summary>
    /// Tutorial variant: it still registers as an input candidate but shows the gate's blocked
    /// prompt instead of promptMessage.
    /// </summary>
    private void SetTutorialBlockedPromptVisible(bool visible)
    {
        ResolvePromptReferences();
        if (!visible)
        {
            InteractionInputArbiter.ClearOwner(this);
            InteractionPromptArbiter.Hide(this);
            return;
        }

        InteractionInputArbiter.RegisterCandidate(this, InteractionPriority, GetPlayerDistance());
        HubTutorialInteractionGate.ShowBlockedPrompt(this, PromptPriority, interactionPromptRoot, interactionPromptText);
    }

    /// <summary>
    /// Resets to false first, so an animator without a controller or without a matching Bool leaves
    /// SetBool calls disabled.
    /// </summary>
    private void CacheAnimatorParameter()
    {
        animatorHasTalkingBool = false;
        if (npcAnimator == null || npcAnimator.runtimeAnimatorController == null)
        {
            return;
        }

        foreach (var parameter in npcAnimator.parameters)
        {
            if (parameter.type == AnimatorControllerParameterType.Bool && parameter.name == talkingBoolName)
            {
                animatorHasTalkingBool = true;
                return;
            }
        }
    }

    /// <summary>
    /// The animator lookup and parameter cache are retried lazily, so an animator or controller
    /// that appears later is picked up on the next call.
    /// </summary>
    private void SetTalking(bool talking)
    {
        if (npcAnimator == null)
        {
            ResolveBlacksmithReferences();
        }

        if (npcAnimator == null)
        {
            return;
        }

        if (!animatorHasTalkingBool)
        {
            CacheAnimatorParameter();
        }

        if (animatorHasTalkingBool)
        {
            npcAnimator.SetBool(talkingBoolName, talking);
        }
    }

    /// <summary>
    /// Clears the flags and prompt so a re-enabled station starts with no player inside and no
    /// dialogue marked as running.
    /// </summary>
    private void OnDisable()
    {
        playerInside = false;
        dialogueInProgress = false;
        SetPromptVisible(false);
        InteractionInputArbiter.ClearOwner(this);
        SetTalking(false);
    }

    /// <summary>
    /// Returns 0 when no player is known; otherwise the world-space distance used by the arbiter to
    /// rank candidates.
    /// </summary>
    private float GetPlayerDistance()
    {
        if (playerInput == null)
        {
            return 0f;
        }

        return Vector3.Distance(transform.position, playerInput.transform.position);
    }
}
