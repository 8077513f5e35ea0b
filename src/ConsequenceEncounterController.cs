/*
 * Runs one NPC encounter as a state machine. A trigger call or the per-frame proximity check in
 * Update starts the intro dialogue, which leads to FightingTogether. An external call to
 * MarkJointBattleCompleted plays the after-battle dialogue and reaches WaitingForPotion. An
 * interact press near the NPC then spends the quest potion and runs the drink, the warning
 * dialogue and the transformation request. External calls move the encounter on to the consequence
 * battle and completion. State, potionDelivered and the one tracked coroutine in activeRoutine are
 * shared by all these steps. If ProgressManager already records this quest's delivery as finished,
 * the encounter jumps to Completed, and player death interrupts any encounter that is in progress.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using TheLastPotion.Progress;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

/// <summary>
/// Ведёт одну квестовую встречу с NPC мира последствий.
/// Цепочка и ветвление сцены хранятся отдельно; каждый сегмент сцены получает свой NPC и контроллер.
/// Предоставляет отдельные методы для запуска диалога, боя, принятия эликсира и трансформации.
/// </summary>
[DisallowMultipleComponent]
public sealed class ConsequenceEncounterController : MonoBehaviour
{
    /// <summary>
    /// Priority handed to InteractionPromptArbiter and to the tutorial-blocked prompt whenever this
    /// encounter shows its text.
    /// </summary>
    private const int PromptPriority = 60;
    /// <summary>
    /// Priority handed to InteractionInputArbiter, together with the player's distance, both when
    /// registering as a candidate and when consuming the interact press.
    /// </summary>
    private const int InteractionPriority = 600;
    private static readonly Dictionary<GameObject, ConsequenceEncounterController> PromptOwners = new Dictionary<GameObject, ConsequenceEncounterController>();

    [Header("Dialogue")]
    [SerializeField] private DialogueRunner dialogueRunner;
    [SerializeField] private DialogueData introDialogue;
    [SerializeField] private DialogueData afterBattleDialogue;
    [SerializeField] private DialogueData warningDialogue;

    [Header("Quest Progress")]
    [Tooltip("0 — Sir Edric, 1 — Eliara, 2 — Rowan.")]
    [SerializeField, Min(0)] private int questIndex;
    /// <summary>
    /// When false, CanActivateForCurrentQuest skips ProgressManager, so the encounter may start in
    /// any quest state. The potion prompt still requires CanDeliverQuestPotion.
    /// </summary>
    [SerializeField] private bool requireActiveQuest = true;

    [Header("Potion")]
    [SerializeField] private StoryPotionInventory potionInventory;
    [SerializeField] private PotionDrinkSequenceController npcDrinkSequence;
    [SerializeField] private PlayerInputReader playerInputReader;
    /// <summary>
    /// When false, Update accepts the interact press at any distance. UpdateInteractionPrompt also
    /// stops checking proximity.
    /// </summary>
    [SerializeField] private bool requirePlayerInsideForPotion = true;

    [SerializeField] private NpcTransformationSequence transformationSequence;
    /// <summary>
    /// When false, the encounter stops at ReadyForTransformation until RequestTransformation is
    /// called from outside.
    /// </summary>
    [SerializeField] private bool autoRequestTransformationAfterWarning = true;

    [Header("Interaction Prompt")]
    [SerializeField] private Transform interactionCenter;
    /// <summary>
    /// Measured from interactionCenter, or from this transform when no center is set. A value of 0
    /// makes proximity fall back to the trigger-driven playerInside flag.
    /// </summary>
    [SerializeField, Min(0f)] private float interactionRadius = 2f;
    [SerializeField] private GameObject interactionPromptRoot;
    [SerializeField] private TMP_Text interactionPromptText;
    [SerializeField] private string interactionPromptMessage = "Нажмите [E]";
    [SerializeField] private Color promptBaseColor = Color.white;
    [SerializeField] private Color promptHighlightColor = new Color(1f, 0.86f, 0.25f);
    /// <summary>
    /// Radians per second of unscaled time fed to the sine in PulseInteractionPrompt. A value of 0
    /// or less disables the pulse.
    /// </summary>
    [SerializeField] private float promptPulseSpeed = 4f;

    [Header("Events")]
    [SerializeField] private ConsequenceEncounterStateEvent onStateChanged;
    [SerializeField] private UnityEvent onJointBattleRequested;
    [SerializeField] private UnityEvent onJointBattleCompleted;
    [SerializeField] private UnityEvent onPotionDelivered;
    [SerializeField] private UnityEvent onTransformationRequested;
    [SerializeField] private UnityEvent onEncounterCompleted;
    [SerializeField] private UnityEvent onEncounterInterrupted;

    /// <summary>
    /// Holds the single step coroutine. StartManagedRoutine stops it before starting another, each
    /// routine clears it when it ends, and InterruptEncounter stops whatever is still held here.
    /// </summary>
    private Coroutine activeRoutine;
    /// <summary>
    /// Kept so that OnDeath can be unsubscribed on completion, interruption, disable or a change of
    /// player.
    /// </summary>
    private PlayerHealth activePlayerHealth;
    private Transform activePlayerTransform;
    /// <summary>
    /// Drives the tutorial gate, auto-activation in Update and the proximity fallback when
    /// interactionRadius is 0.
    /// </summary>
    private bool playerInside;
    /// <summary>
    /// Stops TryGivePotion from delivering twice. It is also set when progress already records the
    /// delivery as finished.
    /// </summary>
    private bool potionDelivered;
    private GameObject ownedPromptObject;

    /// <summary>
    /// Changed only through SetState, which raises onStateChanged and refreshes the prompt.
    /// </summary>
    public ConsequenceEncounterState State { get; private set; }
    public bool PotionDelivered => potionDelivered;
    public int QuestIndex => questIndex;
    /// <summary>
    /// Re-evaluated on every read, so it can change as quest progress changes.
    /// </summary>
    public bool IsAvailableForCurrentQuest => CanActivateForCurrentQuest();

    private void Reset()
    {
        // Runs in the editor when the component is added or reset. Shared systems come from a
        // scene-wide search, while the drink and transformation sequences must be on this
        // GameObject.
        dialogueRunner = FindFirstObjectByType<DialogueRunner>();
        potionInventory = FindFirstObjectByType<StoryPotionInventory>();
        playerInputReader = FindFirstObjectByType<PlayerInputReader>();
        npcDrinkSequence = GetComponent<PotionDrinkSequenceController>();
        transformationSequence = GetComponent<NpcTransformationSequence>();
    }

    private void Awake()
    {
        ResolveReferences();
        // The quest index must be settled before the progress check below, because that check
        // queries progress by questIndex.
        ResolveQuestIndexFromObjectName();
        if (transformationSequence == null)
        {
            transformationSequence = GetComponent<NpcTransformationSequence>();
        }
        // Runs after the transformation lookup because it calls ApplyCompletedState on that
        // sequence.
        ApplyCompletedProgressStateIfNeeded();
        HideInteractionPrompt();
    }

    private void OnEnable()
    {
        if (State == ConsequenceEncounterState.Awaiting)
        {
            // On re-enable, an encounter that has not started and whose delivery finished
            // meanwhile jumps to Completed. States past Awaiting are left untouched.
            ApplyCompletedProgressStateIfNeeded();
        }
    }

    private void Update()
    {
        // While the tutorial gate blocks, the blocked prompt is shown and any interact press is
        // consumed and discarded, so nothing activates and no potion is given.
        if (playerInside && HubTutorialInteractionGate.ShouldBlockInteractions())
        {
            ShowTutorialBlockedPrompt();
            if (playerInputReader != null)
            {
                InteractionInputArbiter.TryConsumeInteract(
                    this,
                    InteractionPriority,
                    GetPlayerDistanceForPotion(),
                    playerInputReader);
            }
            return;
        }

        // Polling here lets a player who entered before the quest was startable trigger the
        // encounter later without re-entering. The state check stops repeats once activation has
        // begun.
        if (State == ConsequenceEncounterState.Awaiting && playerInside && CanActivateForCurrentQuest())
        {
            ActivateEncounter();
        }

        // Also runs every frame to animate the pulse color.
        UpdateInteractionPrompt();

        if (State != ConsequenceEncounterState.WaitingForPotion)
        {
            return;
        }

        if (requirePlayerInsideForPotion && !IsPlayerCloseEnoughForPotion())
        {
            return;
        }

        // Registering every frame while eligible lets the arbiter weigh this encounter against
        // other candidates by priority and distance before a press is consumed.
        InteractionInputArbiter.RegisterCandidate(this, InteractionPriority, GetPlayerDistanceForPotion());
        if (playerInputReader != null &&
            InteractionInputArbiter.TryConsumeInteract(
                this,
                InteractionPriority,
                GetPlayerDistanceForPotion(),
                playerInputReader))
        {
            // TryGivePotion re-checks the state and the inventory, so a consumed press can still
            // deliver nothing.
            TryGivePotion();
        }
    }

    /// <summary>
    /// Совместимость со старыми UnityEvent-связями.
    /// </summary>
    public void ActivateFromTrigger(GameObject playerObject)
    {
        // The result is discarded so the method fits a void UnityEvent signature.
        TryActivateFromTrigger(playerObject);
    }

    public bool TryActivateFromTrigger(GameObject playerObject)
    {
        // Set before the activation attempt, so Update can still auto-activate later if this
        // attempt is refused.
        playerInside = true;
        ResolvePlayer(playerObject);
        return TryActivateEncounter();
    }

    public void SetPlayerInside(bool inside, GameObject playerObject)
    {
        // Leaving clears only the flag. The stored player transform and the death subscription
        // stay.
        playerInside = inside;
        if (inside)
        {
            ResolvePlayer(playerObject);
        }

        UpdateInteractionPrompt();
    }

    [ContextMenu("Story Encounter/Activate")]
    public void ActivateEncounter()
    {
        TryActivateEncounter();
    }

    /// <summary>
    /// Запускает диалоговую часть всей сцены.
    /// </summary>
    public bool TryActivateEncounter()
    {
        // Fields that were still null after Awake are searched for again on each attempt.
        ResolveReferences();

        // When progress already records the delivery as finished, the encounter is moved to
        // Completed instead of replaying.
        if (State == ConsequenceEncounterState.Awaiting && ApplyCompletedProgressStateIfNeeded())
        {
            return false;
        }

        if (State != ConsequenceEncounterState.Awaiting)
        {
            return false;
        }

        // Checked after the state checks, so the blocked prompt appears only when the encounter
        // could otherwise start.
        if (HubTutorialInteractionGate.ShouldBlockInteractions())
        {
            ShowTutorialBlockedPrompt();
            return false;
        }

        if (!CanActivateForCurrentQuest())
        {
            return false;
        }

        // StartCoroutine runs ActivationRoutine up to its first yield at once. State is therefore
        // already Activating when this returns, and repeated calls from Update are refused above.
        activeRoutine = StartCoroutine(ActivationRoutine());
        return true;
    }

    /// <summary>
    /// Совместимость со старыми событиями боя.
    /// </summary>
    [ContextMenu("Story Encounter/Mark Joint Battle Completed")]
    public void MarkJointBattleCompleted()
    {
        // Ignored outside FightingTogether, so a repeated battle-complete event cannot replay the
        // after-battle dialogue.
        if (State != ConsequenceEncounterState.FightingTogether)
        {
            return;
        }

        onJointBattleCompleted?.Invoke();
        StartManagedRoutine(AfterBattleRoutine());
    }

    /// <summary>
    /// NPC пьёт только после успешного перехода в GivingPotion.
    /// </summary>
    [ContextMenu("Story Encounter/Try Give Potion")]
    public bool TryGivePotion()
    {
        if (State != ConsequenceEncounterState.WaitingForPotion || potionDelivered)
        {
            return false;
        }

        // With no inventory, delivery succeeds without spending anything. If the inventory
        // refuses, the state stays WaitingForPotion and the player can try again.
        if (potionInventory != null && !potionInventory.TryConsumePotion(questIndex))
        {
            return false;
        }

        // Set before the routine starts, so a second call in the same frame is rejected.
        potionDelivered = true;
        HideInteractionPrompt();
        onPotionDelivered?.Invoke();
        StartManagedRoutine(GivePotionRoutine());
        return true;
    }

    [ContextMenu("Story Encounter/Request Transformation")]
    public void RequestTransformation()
    {
        if (State != ConsequenceEncounterState.ReadyForTransformation)
        {
            // Refused calls only log, so the automatic request after the warning and the context
            // menu fail softly.
            Debug.LogWarning(
                $"Cannot request transformation while encounter state is {State}.",
                this);
            return;
        }

        if (transformationSequence == null)
        {
            transformationSequence = GetComponent<NpcTransformationSequence>();
        }

        if (transformationSequence == null)
        {
            Debug.LogError(
                "Cannot transform NPC because NpcTransformationSequence is not assigned.",
                this);
            return;
        }

        // Set before BeginTransformation, so MarkConsequenceBattleStarted, which accepts
        // Transforming, works even when called during it.
        SetState(ConsequenceEncounterState.Transforming);
        onTransformationRequested?.Invoke();
        transformationSequence.BeginTransformation();
    }

    public void MarkConsequenceBattleStarted()
    {
        // ReadyForTransformation is also accepted, so the battle may start without a
        // transformation having been requested.
        if (State == ConsequenceEncounterState.Transforming ||
            State == ConsequenceEncounterState.ReadyForTransformation)
        {
            SetState(ConsequenceEncounterState.FightingConsequence);
        }
    }

    public void MarkEncounterCompleted()
    {
        // Idempotent, so onEncounterCompleted fires once however often this is called.
        if (State == ConsequenceEncounterState.Completed)
        {
            return;
        }

        SetState(ConsequenceEncounterState.Completed);
        onEncounterCompleted?.Invoke();
        UnsubscribePlayerDeath();
    }

    [ContextMenu("Story Encounter/Interrupt")]
    public void InterruptEncounter()
    {
        // Terminal states are kept, so onEncounterInterrupted fires at most once and never after
        // completion.
        if (State == ConsequenceEncounterState.Completed || State == ConsequenceEncounterState.Interrupted)
        {
            return;
        }

        // The routine is stopped first, so stopping the dialogue cannot let it advance to its next
        // step.
        if (activeRoutine != null)
        {
            StopCoroutine(activeRoutine);
            activeRoutine = null;
        }

        dialogueRunner?.StopDialogue();
        npcDrinkSequence?.InterruptDrink();
        SetState(ConsequenceEncounterState.Interrupted);
        onEncounterInterrupted?.Invoke();
        UnsubscribePlayerDeath();
    }

    private IEnumerator ActivationRoutine()
    {
        SetState(ConsequenceEncounterState.Activating);
        // Activating lasts exactly one frame before the intro dialogue starts.
        yield return null;

        SetState(ConsequenceEncounterState.IntroDialogue);
        yield return RunDialogue(introDialogue);

        // The routine ends here. Only MarkJointBattleCompleted moves the encounter on.
        SetState(ConsequenceEncounterState.FightingTogether);
        onJointBattleRequested?.Invoke();
        activeRoutine = null;
    }

    private IEnumerator AfterBattleRoutine()
    {
        SetState(ConsequenceEncounterState.AfterBattleDialogue);
        yield return RunDialogue(afterBattleDialogue);

        // SetState refreshes the prompt, and Update now waits for a press within range.
        SetState(ConsequenceEncounterState.WaitingForPotion);
        activeRoutine = null;
    }

    private IEnumerator GivePotionRoutine()
    {
        SetState(ConsequenceEncounterState.GivingPotion);
        // GivingPotion lasts exactly one frame.
        yield return null;

        SetState(ConsequenceEncounterState.DrinkingPotion);
        // Without a drink sequence, the routine goes straight to the warning dialogue. Otherwise
        // it polls IsDrinking once per frame.
        if (npcDrinkSequence != null)
        {
            npcDrinkSequence.StartDrinkSequence();
            while (npcDrinkSequence.IsDrinking)
            {
                yield return null;
            }
        }

        SetState(ConsequenceEncounterState.WarningDialogue);
        yield return RunDialogue(warningDialogue);

        SetState(ConsequenceEncounterState.ReadyForTransformation);
        // Cleared before the request, so an interrupt during transformation only stops the
        // dialogue and the drink.
        activeRoutine = null;

        if (autoRequestTransformationAfterWarning)
        {
            RequestTransformation();
        }
    }

    private IEnumerator RunDialogue(DialogueData dialogueData)
    {
        // A missing dialogue or runner logs a warning and ends at once, and the calling routine
        // moves to its next state without dialogue.
        ResolveReferences();

        if (dialogueData == null)
        {
            Debug.LogWarning(
                $"{nameof(ConsequenceEncounterController)}: Encounter dialogue is not assigned for state {State}.",
                this);
            yield break;
        }

        if (dialogueRunner == null)
        {
            Debug.LogWarning(
                $"{nameof(ConsequenceEncounterController)}: DialogueRunner was not found, so dialogue '{dialogueData.name}' cannot be shown.",
                this);
            yield break;
        }

        // The completion callback flips this local flag, which ends the wait loop below.
        bool completed = false;

        if (!dialogueRunner.TryStartDialogue(dialogueData, this, () => completed = true, true))
        {
            // Dialogues play sequentially; a leftover guard window from the previous
            // dialogue shouldn't cancel the start of the next one right next.
            dialogueRunner.StopDialogue();
            yield return null;

            if (!dialogueRunner.TryStartDialogue(dialogueData, this, () => completed = true, true))
            {
                Debug.LogWarning(
                    $"{nameof(ConsequenceEncounterController)}: DialogueRunner rejected dialogue '{dialogueData.name}'.",
                    this);
                yield break;
            }
        }

        // The wait also ends when the runner stops without calling back, for example after
        // StopDialogue.
        while (!completed && dialogueRunner.IsRunning)
        {
            yield return null;
        }
    }

    private void ResolveReferences()
    {
        // Only null fields are filled, so Inspector assignments always win.
        if (dialogueRunner == null)
        {
            dialogueRunner = FindFirstObjectByType<DialogueRunner>();
        }

        if (potionInventory == null)
        {
            potionInventory = FindFirstObjectByType<StoryPotionInventory>();
        }

        if (playerInputReader == null)
        {
            playerInputReader = FindFirstObjectByType<PlayerInputReader>();
        }

        if (npcDrinkSequence == null)
        {
            npcDrinkSequence = GetComponent<PotionDrinkSequenceController>();
        }

        if (transformationSequence == null)
        {
            transformationSequence = GetComponent<NpcTransformationSequence>();
        }
    }

    /// <summary>
    /// Если доставка эликсира для этого квеста уже завершена, переводит встречу
    /// и трансформацию NPC в итоговое состояние.
    /// </summary>
    private bool ApplyCompletedProgressStateIfNeeded()
    {
        // Outside play mode the method returns false and never touches ProgressManager.
        if (!Application.isPlaying)
        {
            return false;
        }

        ProgressManager progress = ProgressManager.EnsureInstance();
        if (progress == null || !progress.IsQuestDeliveryFinished(questIndex))
        {
            return false;
        }

        potionDelivered = true;
        // onEncounterCompleted is raised only on a real change, so repeat calls do not raise it
        // again.
        bool changedState = State != ConsequenceEncounterState.Completed;
        if (changedState)
        {
            SetState(ConsequenceEncounterState.Completed);
        }

        HideInteractionPrompt();
        InteractionInputArbiter.ClearOwner(this);
        // Child triggers are found even when inactive and are deactivated.
        DisableActivationTriggers();
        transformationSequence?.ApplyCompletedState();
        if (changedState)
        {
            onEncounterCompleted?.Invoke();
        }

        // Returns true even when already Completed, which makes TryActivateEncounter refuse.
        return true;
    }

    private void DisableActivationTriggers()
    {
        EncounterActivationTrigger[] triggers = GetComponentsInChildren<EncounterActivationTrigger>(true);
        for (int i = 0; i < triggers.Length; i++)
        {
            if (triggers[i] != null)
            {
                triggers[i].gameObject.SetActive(false);
            }
        }
    }

    private void StartManagedRoutine(IEnumerator routine)
    {
        // Only one managed routine runs at a time.
        if (activeRoutine != null)
        {
            StopCoroutine(activeRoutine);
        }

        activeRoutine = StartCoroutine(routine);
    }

    private void SetState(ConsequenceEncounterState newState)
    {
        // Same-state calls neither raise onStateChanged nor refresh the prompt.
        if (State == newState)
        {
            return;
        }

        State = newState;
        onStateChanged?.Invoke(State);
        UpdateInteractionPrompt();
    }

    private void UpdateInteractionPrompt()
    {
        // For example, in WaitingForPotion with no delivery yet, progress allowing it and radius
        // 2, a player 1.5 away sees the pulsing prompt, while at 2.5 away the prompt is hidden and
        // input ownership is cleared.
        bool canReceivePotion =
            State == ConsequenceEncounterState.WaitingForPotion &&
            !potionDelivered &&
            CanDeliverPotionForThisEncounter() &&
            (!requirePlayerInsideForPotion || IsPlayerCloseEnoughForPotion());

        if (!canReceivePotion)
        {
            HideInteractionPrompt();
            // Input arbiter ownership is dropped together with the prompt.
            InteractionInputArbiter.ClearOwner(this);
            return;
        }

        ShowInteractionPrompt();
        PulseInteractionPrompt();
    }

    private void ShowInteractionPrompt()
    {
        InteractionPromptArbiter.Show(
            this,
            PromptPriority,
            interactionPromptRoot,
            interactionPromptText,
            interactionPromptMessage);
    }

    private void ShowTutorialBlockedPrompt()
    {
        // Registers even while blocked, so the arbiter can route the press to this encounter for
        // discarding in Update.
        InteractionInputArbiter.RegisterCandidate(this, InteractionPriority, GetPlayerDistanceForPotion());
        HubTutorialInteractionGate.ShowBlockedPrompt(
            this,
            PromptPriority,
            interactionPromptRoot,
            interactionPromptText);
    }

    private void HideInteractionPrompt()
    {
        InteractionPromptArbiter.Hide(this);
    }

    private void ReleaseOwnedPrompt()
    {
        if (ownedPromptObject == null)
        {
            return;
        }

        GameObject prompt = ownedPromptObject;
        ownedPromptObject = null;
        if (PromptOwners.TryGetValue(prompt, out ConsequenceEncounterController owner) && owner == this)
        {
            PromptOwners.Remove(prompt);
            if (prompt.activeSelf)
            {
                prompt.SetActive(false);
            }
        }
    }

    private void PulseInteractionPrompt()
    {
        // Recolors only while this encounter owns the shared prompt.
        if (!InteractionPromptArbiter.IsOwnedBy(this) || interactionPromptText == null || promptPulseSpeed <= 0f)
        {
            return;
        }

        // The sine is mapped from -1..1 to 0..1. At speed 4, one base-highlight-base cycle takes
        // about 1.57 seconds of unscaled time, so it keeps pulsing when timeScale is 0.
        float pulse = (Mathf.Sin(Time.unscaledTime * promptPulseSpeed) + 1f) * 0.5f;
        interactionPromptText.color = Color.Lerp(promptBaseColor, promptHighlightColor, pulse);
    }

    private GameObject ResolvePromptObject()
    {
        if (interactionPromptRoot != null)
        {
            return interactionPromptRoot;
        }

        return interactionPromptText != null ? interactionPromptText.gameObject : null;
    }

    private bool IsPlayerCloseEnoughForPotion()
    {
        if (activePlayerTransform == null)
        {
            // Falls back to the first PlayerMovement in the scene when no trigger has reported a
            // player.
            PlayerMovement movement = FindFirstObjectByType<PlayerMovement>();
            if (movement != null)
            {
                activePlayerTransform = movement.transform;
            }
        }

        if (activePlayerTransform == null)
        {
            return false;
        }

        Transform center = interactionCenter != null ? interactionCenter : transform;
        // A negative radius is clamped to 0, which selects the playerInside fallback.
        float radius = Mathf.Max(0f, interactionRadius);
        if (radius > 0f)
        {
            // A player standing exactly at the radius counts as close enough.
            return (activePlayerTransform.position - center.position).magnitude <= radius;
        }

        return playerInside;
    }

    private float GetPlayerDistanceForPotion()
    {
        if (activePlayerTransform == null)
        {
            // With no known player, the arbiter is given a distance of 0.
            return 0f;
        }

        Transform center = interactionCenter != null ? interactionCenter : transform;
        return (activePlayerTransform.position - center.position).magnitude;
    }

    private void ResolveQuestIndexFromObjectName()
    {
        // Lowercased names of this object and its root are searched in order for substrings mapped
        // to 0, 1 and 2, and the first match wins. Two spellings map to 1, and with no match the
        // Inspector value stays.
        string currentName = gameObject.name.ToLowerInvariant();
        string rootName = transform.root != null ? transform.root.name.ToLowerInvariant() : string.Empty;
        string combined = currentName + " " + rootName;

        if (combined.Contains("edric"))
        {
            questIndex = 0;
        }
        else if (combined.Contains("eliara") || combined.Contains("eliria"))
        {
            questIndex = 1;
        }
        else if (combined.Contains("rowan"))
        {
            questIndex = 2;
        }
    }

    private bool CanActivateForCurrentQuest()
    {
        // With requireActiveQuest false, ProgressManager is never touched.
        return !requireActiveQuest || ProgressManager.EnsureInstance().CanStartQuestEncounter(questIndex);
    }

    private bool CanDeliverPotionForThisEncounter()
    {
        return ProgressManager.EnsureInstance().CanDeliverQuestPotion(questIndex);
    }

    private void ResolvePlayer(GameObject playerObject)
    {
        // A null player keeps the previous transform and subscription.
        if (playerObject == null)
        {
            return;
        }

        activePlayerTransform = playerObject.transform;
        if (playerInputReader == null)
        {
            playerInputReader = playerObject.GetComponentInParent<PlayerInputReader>();
        }

        PlayerHealth newPlayerHealth = playerObject.GetComponentInParent<PlayerHealth>();
        // The same health component is not resubscribed, so HandlePlayerDeath is never registered
        // twice. A different one replaces the old subscription.
        if (newPlayerHealth == null || newPlayerHealth == activePlayerHealth)
        {
            return;
        }

        UnsubscribePlayerDeath();
        activePlayerHealth = newPlayerHealth;
        activePlayerHealth.OnDeath += HandlePlayerDeath;
    }

    private void HandlePlayerDeath()
    {
        // Death before activation or after completion is ignored, so an encounter that has not
        // begun can still start and a finished one is not reported as interrupted.
        if (State != ConsequenceEncounterState.Awaiting && State != ConsequenceEncounterState.Completed)
        {
            InterruptEncounter();
        }
    }

    private void UnsubscribePlayerDeath()
    {
        if (activePlayerHealth == null)
        {
            return;
        }

        activePlayerHealth.OnDeath -= HandlePlayerDeath;
        activePlayerHealth = null;
    }

    private void OnDisable()
    {
        // State is left as it is, so OnEnable re-checks progress only for an encounter still
        // Awaiting.
        HideInteractionPrompt();
        InteractionInputArbiter.ClearOwner(this);
        UnsubscribePlayerDeath();
    }
}
