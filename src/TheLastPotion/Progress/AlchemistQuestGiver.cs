/*
 * Drives the alchemist's quest conversations from player proximity and the interact press. Each
 * frame Update finds the player, gives way to Tessa or to the hub tutorial gate, and otherwise
 * shows the prompt and passes an accepted press to Interact. Interact asks ProgressManager for a
 * conversation plan, maps its type and quest index to a DialogueData, and starts it on the
 * DialogueRunner with CompleteConversation as the callback. The conversationActive flag is shared
 * by these paths: it blocks a second start, lets only one completion through, and is cleared
 * without applying progress when the runner stops on its own or the component is disabled.
 */
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace TheLastPotion.Progress
{
    /// <summary>
    /// Serializable subclass so an int-carrying event can be wired in the Inspector; used here to
    /// report the gold reward.
    /// </summary>
    [System.Serializable]
    public sealed class IntUnityEvent : UnityEvent<int>
    {
    }

    /// <summary>
    /// Alchemist conversations use DialogueData/DialogueRunner.
    /// Reward is applied only after the dialogue UI is closed, preventing softlocks.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class AlchemistQuestGiver : MonoBehaviour
    {
        /// <summary>
        /// Passed to the prompt arbiter and the tutorial gate when showing this component's prompt.
        /// </summary>
        private const int PromptPriority = 20;
        /// <summary>
        /// Passed to the input arbiter on every registration and consume call.
        /// </summary>
        private const int InteractionPriority = 300;
    [Header("Система диалогов")]
    [SerializeField] private DialogueRunner dialogueRunner;
    [Tooltip("Диалог, если игрок пришёл до завершения экскурсии с Тессой.")]
    [SerializeField] private DialogueData tutorialNotCompletedDialogue;
    [Tooltip("Первый разговор: Зельевар выдаёт задание №1.")]
    [SerializeField] private DialogueData firstQuestDialogue;
    /// <summary>
    /// Indexed by plan.CurrentQuestIndex through GetArrayElement, so index 2 picks the third
    /// element; a missing slot or an index past the end resolves to null and Interact logs an error
    /// instead of starting.
    /// </summary>
    [Tooltip("Что Зельевар говорит, если игрок вернулся до доставки. Элементы 0–3 соответствуют заданиям 1–4.")]
    [SerializeField] private DialogueData[] waitingForDeliveryDialogues = new DialogueData[4];
    /// <summary>
    /// Holds three entries because the fourth turn-in uses finalQuestTurnInDialogue.
    /// </summary>
    [Tooltip("Возврат после заданий 1–3: награда и выдача следующего задания.")]
    [SerializeField] private DialogueData[] returnAndNextQuestDialogues = new DialogueData[3];
    [Tooltip("Возврат после четвёртого задания.")]
    [SerializeField] private DialogueData finalQuestTurnInDialogue;
    [Tooltip("Разговор после полного завершения цепочки.")]
    [SerializeField] private DialogueData allQuestsCompletedDialogue;

    [Header("Взаимодействие по E")]
    [SerializeField] private PlayerInputReader playerInputReader;
    [SerializeField] private PlayerStoryLock playerStoryLock;
    /// <summary>
    /// Min only limits Inspector input; the distance checks and the gizmo clamp to 0.1 again.
    /// </summary>
    [SerializeField, Min(0.1f)] private float interactionRadius = 2.2f;
    [SerializeField] private Transform interactionCenter;
    [SerializeField] private GameObject interactionPromptRoot;
    [SerializeField] private TMP_Text interactionPromptText;
    [SerializeField] private string interactionPromptMessage = "Нажмите [E]";
    [SerializeField] private Color promptBaseColor = Color.white;
    [SerializeField] private Color promptHighlightColor = new(1f, 0.86f, 0.25f);
    [SerializeField, Min(0f)] private float promptPulseSpeed = 4f;

    [Header("Анимация Зельевара")]
    [SerializeField] private Animator animator;
    [SerializeField] private string talkingBoolName = "IsTalking";

    [Header("События")]
    [SerializeField] private UnityEvent onConversationStarted;
    [SerializeField] private UnityEvent onConversationFinished;
    [SerializeField] private IntUnityEvent onGoldRewardReceived;

    /// <summary>
    /// Re-resolved every frame by ResolvePlayer; while it is null the player counts as out of
    /// range.
    /// </summary>
    private Transform playerTransform;
    private bool conversationActive;
    /// <summary>
    /// Set on the first SetTalking call that has an animator, so the parameter scan and its warning
    /// happen once.
    /// </summary>
    private bool animatorParameterChecked;
    private bool hasTalkingParameter;
    /// <summary>
    /// Limits the missing-tutorial-dialogue warning to one log until
    /// IsInteractionConfiguredForCurrentState sees a usable configuration and clears it.
    /// </summary>
    private bool missingTutorialDialogueWarningShown;
    private TessaHubGuide tessaHubGuide;
    public bool IsConversationActive => conversationActive;

    private void Reset()
    {
        // Editor-time auto-wiring; Awake and Interact fill in whatever is still empty at runtime.
        dialogueRunner = FindFirstObjectByType<DialogueRunner>();
        playerInputReader = FindFirstObjectByType<PlayerInputReader>();
        playerStoryLock = FindFirstObjectByType<PlayerStoryLock>();
        animator = GetComponentInChildren<Animator>(true);
    }

    private void Awake()
    {
        // GetComponentInParent also checks this object itself, so the component turns off when
        // placed on the player or on Tessa, or under either of them.
        if (DisableIfAttachedToPlayer())
        {
            return;
        }

        if (GetComponentInParent<TessaHubGuide>() != null)
        {
            Debug.LogWarning("AlchemistQuestGiver найден в иерархии Тессы и автоматически отключён. " +
                             "Удалите этот компонент с prefab Тессы.", this);
            enabled = false;
            return;
        }

        ResolveReferences();
        SetTalking(false);
        HidePrompt();
    }

    private bool DisableIfAttachedToPlayer()
    {
        if (GetComponentInParent<PlayerInputReader>() == null && GetComponentInParent<PlayerMovement>() == null)
        {
            return false;
        }

        Debug.LogWarning("AlchemistQuestGiver найден в иерархии игрока и автоматически отключён. " +
                         "Компонент должен быть только на объекте Зельевара, иначе любое нажатие E запускает его диалог.", this);
        HidePrompt();
        enabled = false;
        return true;
    }

    private void Update()
    {
        // Tessa's check comes first, so while she wins, the prompt stays hidden even during an
        // active conversation.
        ResolvePlayer();
        if (ShouldYieldInteractionToTessa())
        {
            HidePrompt();
            return;
        }

        if (conversationActive)
        {
            // The runner stopped without calling back, so the state is reset without touching
            // progress.
            if (dialogueRunner == null || !dialogueRunner.IsRunning)
            {
                CancelActiveConversation();
            }

            return;
        }

        if (playerStoryLock != null && playerStoryLock.IsInteractionLocked)
        {
            HidePrompt();
            return;
        }

        // While the tutorial blocks interactions, a blocked prompt is shown and a nearby press
        // still goes through TryConsumeInteract, but Interact is never reached from this branch.
        if (HubTutorialInteractionGate.ShouldBlockInteractions())
        {
            bool blockedNearPlayer = IsPlayerCloseEnough();
            SetTutorialBlockedPromptVisible(blockedNearPlayer);

            if (blockedNearPlayer && playerInputReader != null)
            {
                InteractionInputArbiter.TryConsumeInteract(
                    this,
                    InteractionPriority,
                    GetPlayerDistance(),
                    playerInputReader);
            }

            return;
        }

        // False only when the tutorial is unfinished and no tutorial dialogue is assigned, so the
        // alchemist then shows nothing.
        bool hasConversation = IsInteractionConfiguredForCurrentState();
        bool near = IsPlayerCloseEnough();

        if (hasConversation && near)
        {
            InteractionInputArbiter.RegisterCandidate(this, InteractionPriority, GetPlayerDistance());
        }

        // The prompt is also held back while the runner is busy with some other dialogue.
        SetPromptVisible(hasConversation && near && (dialogueRunner == null || !dialogueRunner.IsRunning));

        if (!hasConversation) return;
        // Interact runs only when the player is in range, an input reader exists, and
        // TryConsumeInteract returns true.
        if (!near || playerInputReader == null ||
            !InteractionInputArbiter.TryConsumeInteract(
                this,
                InteractionPriority,
                GetPlayerDistance(),
                playerInputReader))
        {
            return;
        }

        Interact();
    }

    [ContextMenu("Alchemist/Начать подходящий диалог")]
    public void Interact()
    {
        // Also guards the context-menu entry point against starting over a running conversation.
        if (conversationActive) return;

        ResolveReferences();
        if (dialogueRunner == null)
        {
            Debug.LogError("AlchemistQuestGiver: DialogueRunner не найден в сцене.", this);
            return;
        }

        ProgressManager manager = ProgressManager.EnsureInstance();
        // This plan is captured in the completion callback, so progress is applied against the
        // state seen when the dialogue began.
        AlchemistConversationPlan plan = manager.GetAlchemistConversationPlan();
        DialogueData dialogue = ResolveDialogue(plan);

        if (dialogue == null)
        {
            // An unassigned tutorial dialogue is a tolerated configuration, so it gets a one-time
            // warning rather than an error.
            if (plan.Type == AlchemistConversationType.TutorialNotCompleted)
            {
                if (!missingTutorialDialogueWarningShown)
                {
                    missingTutorialDialogueWarningShown = true;
                    Debug.LogWarning("AlchemistQuestGiver: экскурсия с Тессой ещё не завершена, а Tutorial Not Completed Dialogue " +
                                     "не назначен. Взаимодействие с Зельеваром временно заблокировано.", this);
                }

                return;
            }

            // The index is shown 1-based: CurrentQuestIndex 0 prints quest 1.
            Debug.LogError($"AlchemistQuestGiver: не назначен DialogueData для ситуации {plan.Type}, задание {plan.CurrentQuestIndex + 1}.", this);
            return;
        }

        // Set before TryStartDialogue so that CompleteConversation, which returns early when the
        // flag is false, accepts the callback whenever it arrives.
        conversationActive = true;
        HidePrompt();
        SetTalking(true);

        bool started = dialogueRunner.TryStartDialogue(dialogue, () => CompleteConversation(plan));
        // On a refused start the flags are rolled back and onConversationStarted is not raised,
        // since no finished event would follow it.
        if (!started)
        {
            conversationActive = false;
            SetTalking(false);
            return;
        }

        onConversationStarted?.Invoke();
    }

    private bool IsInteractionConfiguredForCurrentState()
    {
        // Runs every frame from Update, so the answer follows progress changes without caching.
        ProgressManager manager = ProgressManager.EnsureInstance();
        AlchemistConversationPlan plan = manager.GetAlchemistConversationPlan();

        if (plan.Type == AlchemistConversationType.TutorialNotCompleted && tutorialNotCompletedDialogue == null)
        {
            return false;
        }

        missingTutorialDialogueWarningShown = false;
        return true;
    }

    private DialogueData ResolveDialogue(AlchemistConversationPlan plan)
    {
        // IssueCurrentQuest maps to firstQuestDialogue whatever the quest index; later quests come
        // from the TurnInAndIssueNext dialogues.
        switch (plan.Type)
        {
            case AlchemistConversationType.TutorialNotCompleted:
                return tutorialNotCompletedDialogue;

            case AlchemistConversationType.IssueCurrentQuest:
                return firstQuestDialogue;

            case AlchemistConversationType.WaitingForDelivery:
                return GetArrayElement(waitingForDeliveryDialogues, plan.CurrentQuestIndex);

            case AlchemistConversationType.TurnInAndIssueNext:
                return GetArrayElement(returnAndNextQuestDialogues, plan.CurrentQuestIndex);

            case AlchemistConversationType.TurnInFinalQuest:
                return finalQuestTurnInDialogue;

            case AlchemistConversationType.AllQuestsCompleted:
                return allQuestsCompletedDialogue;

            default:
                return null;
        }
    }

    /// <summary>
    /// Runs as the runner's completion callback; returns early when a cancel or OnDisable has
    /// already cleared the flag, so a late callback applies nothing.
    /// </summary>
    private void CompleteConversation(AlchemistConversationPlan plan)
    {
        if (!conversationActive) return;

        conversationActive = false;
        SetTalking(false);

        ProgressManager manager = ProgressManager.EnsureInstance();
        // When this reports false the warning is logged and no reward event fires, but
        // onConversationFinished is still raised.
        bool applied = manager.CompleteAlchemistConversation(plan);
        if (!applied)
        {
            Debug.LogWarning("Состояние задания изменилось во время диалога, поэтому прогресс разговора не применён.", this);
        }
        else if (plan.RewardGold > 0 &&
                 (plan.Type == AlchemistConversationType.TurnInAndIssueNext ||
                  plan.Type == AlchemistConversationType.TurnInFinalQuest))
        {
            onGoldRewardReceived?.Invoke(plan.RewardGold);
        }

        onConversationFinished?.Invoke();
    }

    /// <summary>
    /// Unlike CompleteConversation, this leaves progress unchanged and raises no finished event.
    /// </summary>
    private void CancelActiveConversation()
    {
        if (!conversationActive) return;
        conversationActive = false;
        SetTalking(false);
    }

    private void ResolveReferences()
    {
        if (dialogueRunner == null) dialogueRunner = FindFirstObjectByType<DialogueRunner>();
        if (animator == null) animator = GetComponentInChildren<Animator>(true);
        if (playerStoryLock == null) playerStoryLock = FindFirstObjectByType<PlayerStoryLock>();
        ResolvePlayer();
    }

    /// <summary>
    /// Prefers the PlayerInputReader's transform; the PlayerMovement fallback also tries to take
    /// the reader from the same object.
    /// </summary>
    private void ResolvePlayer()
    {
        if (playerInputReader == null) playerInputReader = FindFirstObjectByType<PlayerInputReader>();
        if (playerInputReader != null) { playerTransform = playerInputReader.transform; return; }
        PlayerMovement movement = FindFirstObjectByType<PlayerMovement>();
        if (movement != null) { playerTransform = movement.transform; playerInputReader = movement.GetComponent<PlayerInputReader>(); }
    }

    /// <summary>
    /// Gives Tessa the interaction when she can use her reading interaction and is at least as
    /// close on the ground plane; a tie, 1.5 against 1.5, goes to Tessa.
    /// </summary>
    private bool ShouldYieldInteractionToTessa()
    {
        if (tessaHubGuide == null)
        {
            tessaHubGuide = FindFirstObjectByType<TessaHubGuide>();
        }

        if (tessaHubGuide == null || !tessaHubGuide.CanUseReadingInteraction || playerTransform == null)
        {
            return false;
        }

        Vector3 alchemistPosition = (interactionCenter != null ? interactionCenter : transform).position;
        Vector3 playerPosition = playerTransform.position;
        // Heights are zeroed so this distance matches the planar distance Tessa reports.
        alchemistPosition.y = 0f;
        playerPosition.y = 0f;

        float alchemistDistance = Vector3.Distance(alchemistPosition, playerPosition);
        return tessaHubGuide.PlayerPlanarDistance <= alchemistDistance;
    }

    private bool IsPlayerCloseEnough()
    {
        if (playerTransform == null) return false;
        // Unlike the Tessa comparison, this range check uses full 3D distance, height included.
        return Vector3.Distance((interactionCenter != null ? interactionCenter : transform).position,
            playerTransform.position) <= Mathf.Max(0.1f, interactionRadius);
    }

    private float GetPlayerDistance()
    {
        // With no player the distance is positive infinity rather than a finite fallback.
        if (playerTransform == null)
        {
            return float.PositiveInfinity;
        }

        return Vector3.Distance(
            (interactionCenter != null ? interactionCenter : transform).position,
            playerTransform.position);
    }

    private void SetTalking(bool talking)
    {
        // An early return here leaves animatorParameterChecked unset, so the scan happens later
        // once an animator is found.
        if (animator == null || string.IsNullOrWhiteSpace(talkingBoolName)) return;
        if (!animatorParameterChecked)
        {
            animatorParameterChecked = true;
            int hash = Animator.StringToHash(talkingBoolName);
            foreach (AnimatorControllerParameter parameter in animator.parameters)
            {
                if (parameter.nameHash == hash && parameter.type == AnimatorControllerParameterType.Bool)
                {
                    hasTalkingParameter = true;
                    break;
                }
            }

            if (!hasTalkingParameter)
            {
                Debug.LogWarning($"В Animator Зельевара нет Bool-параметра '{talkingBoolName}'. Добавьте его для перехода Working ↔ Idle.", this);
            }
        }

        // SetBool is skipped when the scan found no Bool parameter of that name, so there is no
        // per-call warning.
        if (hasTalkingParameter) animator.SetBool(talkingBoolName, talking);
    }

    private void SetPromptVisible(bool visible)
    {
        if (!visible)
        {
            // Hiding the prompt also releases this owner's claim on the input arbiter.
            InteractionPromptArbiter.Hide(this);
            InteractionInputArbiter.ClearOwner(this);
            return;
        }

        InteractionPromptArbiter.Show(
            this,
            PromptPriority,
            interactionPromptRoot,
            interactionPromptText,
            interactionPromptMessage);

        if (interactionPromptText != null && promptPulseSpeed > 0f)
        {
            // The sine is remapped from −1..1 to 0..1: sin 0 gives 0.5, a color halfway between
            // base and highlight; unscaled time keeps it pulsing when timeScale is 0.
            float pulse = (Mathf.Sin(Time.unscaledTime * promptPulseSpeed) + 1f) * 0.5f;
            interactionPromptText.color = Color.Lerp(promptBaseColor, promptHighlightColor, pulse);
        }
    }

    private void SetTutorialBlockedPromptVisible(bool visible)
    {
        if (!visible)
        {
            InteractionPromptArbiter.Hide(this);
            InteractionInputArbiter.ClearOwner(this);
            return;
        }

        // Registers as an input candidate so the tutorial branch's TryConsumeInteract can take the
        // press, then shows the gate's blocked message instead of interactionPromptMessage.
        InteractionInputArbiter.RegisterCandidate(
            this,
            InteractionPriority,
            GetPlayerDistance());

        HubTutorialInteractionGate.ShowBlockedPrompt(
            this,
            PromptPriority,
            interactionPromptRoot,
            interactionPromptText);
    }

    private void HidePrompt()
    {
        SetPromptVisible(false);
    }

    /// <summary>
    /// Returns the prompt root, falling back to the text's own object, or null when neither is
    /// assigned.
    /// </summary>
    private GameObject ResolvePromptObject()
    {
        if (interactionPromptRoot != null)
        {
            return interactionPromptRoot;
        }

        return interactionPromptText != null ? interactionPromptText.gameObject : null;
    }

    private static DialogueData GetArrayElement(DialogueData[] array, int index)
    {
        // A null array or an index outside 0..Length−1 gives null, which Interact treats as an
        // unassigned dialogue.
        if (array == null || index < 0 || index >= array.Length) return null;
        return array[index];
    }

    private void OnDrawGizmosSelected()
    {
        // Draws the same center and clamped radius that IsPlayerCloseEnough uses.
        Gizmos.DrawWireSphere((interactionCenter != null ? interactionCenter : transform).position,
            Mathf.Max(0.1f, interactionRadius));
    }

    private void OnDisable()
    {
        // Clearing conversationActive means a dialogue still running will apply no progress if its
        // callback arrives later.
        HidePrompt();
        InteractionInputArbiter.ClearOwner(this);
        SetTalking(false);
        conversationActive = false;
    }
    }
}
