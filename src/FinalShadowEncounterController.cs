/*
 * Runs the final quest encounter as a coroutine-driven sequence. Once it is activated from a
 * trigger or the context menu, it blocks the arena, locks the player and plays a dialogue. It can
 * then wait for an interact press behind an on-screen prompt, consumes the final potion, plays the
 * drink sequence and effect, and requests the shadow spawn with a short fog burst. Each step sets
 * the State property and raises UnityEvents, and the later battle, boss defeat and ending steps
 * come from outside through public methods that act only from the expected prior state.
 * Interruption by call, by player death or by a missing potion stops the routine and undoes the
 * arena, fog, prompt and player lock.
 */
using System.Collections;
using TheLastPotion.Progress;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.InputSystem;
using UnityEngine.Serialization;
using UnityEngine.UI;

[DisallowMultipleComponent]
public sealed class FinalShadowEncounterController : MonoBehaviour
{
    /// <summary>
    /// The drink sequence's particle effect is looked up by an exact, case-sensitive match against
    /// this transform name.
    /// </summary>
    private const string ReflectionPotionEffectName = "Gold aura";

    [Header("Quest Progress")]
    [Tooltip("Индекс последнего задания. По умолчанию 3.")]
    [SerializeField, Min(0)] private int questIndex = 3;
    /// <summary>
    /// When false, the encounter can start regardless of quest progress.
    /// </summary>
    [SerializeField] private bool requireActiveQuest = true;
    /// <summary>
    /// When false, the routine goes straight from the dialogue to consuming the potion, with no
    /// prompt.
    /// </summary>
    [SerializeField] private bool waitForInputBeforeFinalPotion = true;
    /// <summary>
    /// Shown by the prompt each time it opens, and also copied into the text object built at
    /// runtime when none is assigned.
    /// </summary>
    [SerializeField] private string finalPotionPromptMessage = "Нажмите [E], чтобы выпить зелье отражения";

    [Header("Dialogue")]
    [SerializeField] private DialogueRunner dialogueRunner;
    [SerializeField] private DialogueData unknownVoiceDialogue;

    [Header("Player Potion")]
    [SerializeField] private StoryPotionInventory potionInventory;
    [SerializeField] private PotionDrinkSequenceController playerDrinkSequence;
    [SerializeField] private PlayerInputReader playerInputReader;
    [SerializeField] private PlayerStoryLock playerStoryLock;
    /// <summary>
    /// ResolveReflectionPotionEffect may replace this at runtime with the particle system found
    /// under the drink sequence.
    /// </summary>
    [SerializeField] private ParticleSystem positivePotionEffect;

    [Header("Final Potion Prompt")]
    [SerializeField] private GameObject finalPotionPromptRoot;
    [SerializeField] private TMP_Text finalPotionPromptText;

    [Header("Arena")]
    [SerializeField] private GameObject[] arenaBlockers;
    [SerializeField] private GameObject fogObject;
    /// <summary>
    /// Keeps values that were serialized under the old field name.
    /// </summary>
    [FormerlySerializedAs("alignFogToPlayerPosition")]
    [SerializeField] private bool alignFogToShadowSpawnPosition = true;

    [Header("Shadow Placeholder")]
    [SerializeField] private GameObject playerShadowObject;
    [SerializeField] private Animator playerShadowAnimator;
    [SerializeField] private FinalShadowBattleSequence finalShadowSequence;
    /// <summary>
    /// Both delays use real time, so they still elapse while Time.timeScale is zero.
    /// </summary>
    [SerializeField] private float delayAfterPotion = 0.75f;
    [SerializeField] private float fogDelay = 1.25f;
    /// <summary>
    /// When false, the lock is held until MarkEncounterCompleted, InterruptEncounter or OnDisable
    /// releases it.
    /// </summary>
    [SerializeField] private bool releasePlayerAfterSpawnRequest = true;
    /// <summary>
    /// Used only when no FinalShadowBattleSequence is found; it also stops Awake and interrupts
    /// from hiding the shadow object.
    /// </summary>
    [SerializeField] private bool activateShadowPlaceholder;
    [SerializeField] private bool playIntroductionTrigger = true;

    [Header("Events")]
    [SerializeField] private FinalShadowEncounterStateEvent onStateChanged;
    [SerializeField] private UnityEvent onFinalEncounterActivated;
    [SerializeField] private UnityEvent onUnknownVoiceDialogueFinished;
    [SerializeField] private UnityEvent onPlayerPotionDrinkStarted;
    [SerializeField] private UnityEvent onPlayerPotionConsumed;
    [SerializeField] private UnityEvent onShadowSpawnRequested;
    [SerializeField] private UnityEvent onFinalBattleStarted;
    [SerializeField] private UnityEvent onFinalBossDefeated;
    [SerializeField] private UnityEvent onEndingRequested;
    [SerializeField] private UnityEvent onEncounterInterrupted;

    /// <summary>
    /// Set while FinalEncounterRoutine runs so that InterruptEncounter can stop it; cleared at the
    /// routine's end or on interrupt.
    /// </summary>
    private Coroutine activeRoutine;
    /// <summary>
    /// The single PlayerHealth whose OnDeath is currently subscribed, or null.
    /// </summary>
    private PlayerHealth activePlayerHealth;
    /// <summary>
    /// Pairs every PushLock with exactly one PopLock, so repeated apply or release calls do
    /// nothing.
    /// </summary>
    private bool lockApplied;
    /// <summary>
    /// Remembers the prompt built at runtime so that later calls reuse it instead of creating
    /// another.
    /// </summary>
    private GameObject runtimeFinalPotionPromptRoot;

    public FinalShadowEncounterState State { get; private set; }
    public int QuestIndex => questIndex;

    /// <summary>
    /// Checks only quest progress, not State, so it can be true while the encounter has already
    /// run.
    /// </summary>
    public bool IsAvailableForCurrentQuest => CanActivateForCurrentQuest();

    private bool CanActivateForCurrentQuest()
    {
        return !requireActiveQuest
            || ProgressManager.EnsureInstance().CanStartQuestEncounter(questIndex);
    }

    /// <summary>
    /// Editor callback that fills the scene references when the component is added or reset.
    /// </summary>
    private void Reset()
    {
        dialogueRunner = FindFirstObjectByType<DialogueRunner>();
        potionInventory = FindFirstObjectByType<StoryPotionInventory>();
        playerInputReader = FindFirstObjectByType<PlayerInputReader>();
        playerStoryLock = FindFirstObjectByType<PlayerStoryLock>();
        playerDrinkSequence = FindFirstObjectByType<PotionDrinkSequenceController>();
        finalShadowSequence = GetComponent<FinalShadowBattleSequence>();
    }

    /// <summary>
    /// The fog stays hidden until the spawn request, and the shadow stays hidden unless placeholder
    /// activation is enabled.
    /// </summary>
    private void Awake()
    {
        ResolveReferences();
        if (finalShadowSequence == null)
            finalShadowSequence = GetComponent<FinalShadowBattleSequence>();

        if (fogObject != null)
            fogObject.SetActive(false);

        if (playerShadowObject != null && !activateShadowPlaceholder)
            playerShadowObject.SetActive(false);
    }

    public void ActivateFromTrigger(GameObject playerObject)
    {
        TryActivateFromTrigger(playerObject);
    }

    /// <summary>
    /// The player is resolved before the checks, so the death subscription is made even when
    /// activation is refused.
    /// </summary>
    public bool TryActivateFromTrigger(GameObject playerObject)
    {
        ResolvePlayer(playerObject);
        return TryActivateEncounter();
    }

    [ContextMenu("Final Shadow Encounter/Activate")]
    public void ActivateEncounter()
    {
        TryActivateEncounter();
    }

    public bool TryActivateEncounter()
    {
        // References are re-resolved on every attempt, so objects that appear after Awake are
        // still picked up.
        ResolveReferences();

        // Nothing in this class sets Available, so once the state leaves it these methods cannot
        // start the encounter again.
        if (State != FinalShadowEncounterState.Available)
            return false;
        if (!CanActivateForCurrentQuest())
            return false;

        activeRoutine = StartCoroutine(FinalEncounterRoutine());
        return true;
    }

    [ContextMenu("Final Shadow Encounter/Start Final Battle")]
    public void StartFinalBattle()
    {
        // Valid only after the routine has reached FinalBattlePending; the chain then goes battle
        // started, boss defeated, ending requested, each guarded by the previous state.
        if (State != FinalShadowEncounterState.FinalBattlePending)
            return;

        SetState(FinalShadowEncounterState.FinalBattleStarted);
        onFinalBattleStarted?.Invoke();
    }

    [ContextMenu("Final Shadow Encounter/Mark Final Boss Defeated")]
    public void MarkFinalBossDefeated()
    {
        if (State != FinalShadowEncounterState.FinalBattleStarted)
            return;

        SetState(FinalShadowEncounterState.FinalBossDefeated);
        onFinalBossDefeated?.Invoke();
    }

    [ContextMenu("Final Shadow Encounter/Request Ending")]
    public void RequestEnding()
    {
        if (State != FinalShadowEncounterState.FinalBossDefeated)
            return;

        SetState(FinalShadowEncounterState.EndingRequested);
        onEndingRequested?.Invoke();
    }

    /// <summary>
    /// Accepted from any state other than Completed; it releases the lock and the death
    /// subscription but leaves the arena blockers and fog as they are.
    /// </summary>
    public void MarkEncounterCompleted()
    {
        if (State == FinalShadowEncounterState.Completed)
            return;

        ReleasePlayerLockIfNeeded();
        SetState(FinalShadowEncounterState.Completed);
        UnsubscribePlayerDeath();
    }

    [ContextMenu("Final Shadow Encounter/Interrupt")]
    public void InterruptEncounter()
    {
        // Ignored once the encounter has finished or has already been interrupted, so the
        // interrupt event fires at most once.
        if (State == FinalShadowEncounterState.Completed || State == FinalShadowEncounterState.Interrupted)
            return;

        if (activeRoutine != null)
        {
            StopCoroutine(activeRoutine);
            activeRoutine = null;
        }

        dialogueRunner?.StopDialogue();
        playerDrinkSequence?.InterruptDrink();

        // The shadow stays visible once the battle has begun, or when it is managed as a
        // placeholder.
        if (State != FinalShadowEncounterState.FinalBattleStarted
            && State != FinalShadowEncounterState.FinalBossDefeated
            && playerShadowObject != null
            && !activateShadowPlaceholder)
        {
            playerShadowObject.SetActive(false);
        }

        if (fogObject != null)
            fogObject.SetActive(false);

        SetArenaBlockers(false);
        HideFinalPotionPrompt();

        ReleasePlayerLockIfNeeded();
        SetState(FinalShadowEncounterState.Interrupted);
        onEncounterInterrupted?.Invoke();
        UnsubscribePlayerDeath();
    }

    private IEnumerator FinalEncounterRoutine()
    {
        // Activated and UnknownVoiceDialogue are set back to back, so listeners see both changes
        // in the same frame.
        SetState(FinalShadowEncounterState.Activated);
        SetArenaBlockers(true);
        ApplyPlayerLock();
        onFinalEncounterActivated?.Invoke();

        SetState(FinalShadowEncounterState.UnknownVoiceDialogue);
        yield return RunDialogue(unknownVoiceDialogue);
        onUnknownVoiceDialogueFinished?.Invoke();

        if (waitForInputBeforeFinalPotion)
            yield return WaitForFinalPotionInput();

        // With no inventory the potion check is skipped; if the inventory reports no final potion,
        // the encounter is interrupted instead.
        if (potionInventory != null && !potionInventory.TryConsumeFinalPotion())
        {
            InterruptEncounter();
            yield break;
        }

        SetState(FinalShadowEncounterState.PlayerDrinkingPotion);
        onPlayerPotionDrinkStarted?.Invoke();

        if (playerDrinkSequence != null)
        {
            playerDrinkSequence.StartDrinkSequence();
            // Polled once per frame until the drink sequence reports it has finished.
            while (playerDrinkSequence.IsDrinking)
                yield return null;
        }

        // Re-resolved here because the drink sequence may only have been found after Awake.
        ResolveReflectionPotionEffect();
        PlayParticleSystem(positivePotionEffect);
        onPlayerPotionConsumed?.Invoke();

        if (delayAfterPotion > 0f)
            yield return new WaitForSecondsRealtime(delayAfterPotion);

        if (finalShadowSequence == null)
            finalShadowSequence = GetComponent<FinalShadowBattleSequence>();

        SetState(FinalShadowEncounterState.ShadowSpawnRequested);
        if (fogObject != null)
        {
            // Alignment happens before activation so the fog never shows at its old position.
            AlignFogObjectToShadowSpawn();
            fogObject.SetActive(true);
            PlayFogParticles(fogObject);
        }

        onShadowSpawnRequested?.Invoke();

        finalShadowSequence?.BeginShadowSpawn();

        // The placeholder is activated only as a fallback when there is no battle sequence to
        // spawn the shadow.
        if (activateShadowPlaceholder && finalShadowSequence == null)
            ActivateShadowPlaceholder();

        // The state reaches FinalBattlePending before the fog delay, so StartFinalBattle may
        // already be called while the fog is still visible.
        SetState(FinalShadowEncounterState.FinalBattlePending);
        if (releasePlayerAfterSpawnRequest)
            ReleasePlayerLockIfNeeded();

        if (fogDelay > 0f)
            yield return new WaitForSecondsRealtime(fogDelay);

        if (fogObject != null)
            fogObject.SetActive(false);

        // Clearing the handle here stops a later interrupt from calling StopCoroutine on a routine
        // that has already ended.
        activeRoutine = null;
    }

    private IEnumerator WaitForFinalPotionInput()
    {
        ShowFinalPotionPrompt();

        // Do not read the keypress that started the dialogue advance.
        yield return null;

        // Checked once per frame; either the input reader's interact flag or a keyboard E press
        // this frame counts.
        while (!WasInteractPressed())
            yield return null;

        // An interrupt during the wait hides the prompt in InterruptEncounter instead.
        HideFinalPotionPrompt();
    }

    private bool WasInteractPressed()
    {
        if (playerInputReader != null && playerInputReader.InteractPressed)
            return true;

        // Keyboard.current is null when no keyboard is connected, and only the reader's flag is
        // checked then.
        return Keyboard.current != null && Keyboard.current.eKey.wasPressedThisFrame;
    }

    private void ShowFinalPotionPrompt()
    {
        // Builds a prompt first when no text is assigned, so the show step always has an object to
        // toggle.
        EnsureFinalPotionPrompt();

        GameObject promptObject = ResolveFinalPotionPromptObject();
        if (promptObject != null)
            promptObject.SetActive(true);

        if (finalPotionPromptText != null)
            finalPotionPromptText.text = finalPotionPromptMessage;
    }

    private void HideFinalPotionPrompt()
    {
        GameObject promptObject = ResolveFinalPotionPromptObject();
        if (promptObject != null)
            promptObject.SetActive(false);
    }

    /// <summary>
    /// Prefers the explicit root, falls back to the text's own object, and returns null when
    /// neither exists.
    /// </summary>
    private GameObject ResolveFinalPotionPromptObject()
    {
        if (finalPotionPromptRoot != null)
            return finalPotionPromptRoot;

        return finalPotionPromptText != null ? finalPotionPromptText.gameObject : null;
    }

    /// <summary>
    /// Runs only when no text is assigned. It reuses a prompt already built at runtime, otherwise
    /// it uses the first Canvas found or creates a screen-space overlay canvas scaled from 1920 by
    /// 1080. A centred text is anchored at the bottom edge 120 units up in an 820 by 72 box,
    /// auto-sized between 22 and 34, and left inactive until ShowFinalPotionPrompt enables it.
    /// </summary>
    private void EnsureFinalPotionPrompt()
    {
        if (finalPotionPromptText != null)
            return;

        if (runtimeFinalPotionPromptRoot != null)
        {
            finalPotionPromptRoot = runtimeFinalPotionPromptRoot;
            // Gets the TextMeshProUGUI added below, through its TMP_Text base type.
            finalPotionPromptText = runtimeFinalPotionPromptRoot.GetComponent<TMP_Text>();
            return;
        }

        Canvas canvas = FindFirstObjectByType<Canvas>();
        if (canvas == null)
        {
            GameObject canvasObject = new GameObject("Final Potion Prompt Canvas", typeof(RectTransform), typeof(Canvas),
                typeof(CanvasScaler), typeof(GraphicRaycaster));
            canvas = canvasObject.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;

            CanvasScaler scaler = canvasObject.GetComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
        }

        GameObject textObject = new GameObject("Final Potion Prompt", typeof(RectTransform), typeof(CanvasRenderer));
        // Matching the canvas layer keeps the text on the layer the canvas renders.
        textObject.layer = canvas.gameObject.layer;
        // Passing false keeps the anchors and position set below relative to the canvas.
        textObject.transform.SetParent(canvas.transform, false);

        RectTransform rect = textObject.GetComponent<RectTransform>();
        rect.anchorMin = new Vector2(0.5f, 0f);
        rect.anchorMax = new Vector2(0.5f, 0f);
        rect.pivot = new Vector2(0.5f, 0f);
        rect.anchoredPosition = new Vector2(0f, 120f);
        rect.sizeDelta = new Vector2(820f, 72f);

        TextMeshProUGUI text = textObject.AddComponent<TextMeshProUGUI>();
        text.text = finalPotionPromptMessage;
        text.alignment = TextAlignmentOptions.Center;
        text.fontSize = 34f;
        text.enableAutoSizing = true;
        text.fontSizeMin = 22f;
        text.fontSizeMax = 34f;
        text.textWrappingMode = TextWrappingModes.Normal;
        text.color = Color.white;
        text.raycastTarget = false;

        runtimeFinalPotionPromptRoot = textObject;
        finalPotionPromptRoot = textObject;
        finalPotionPromptText = text;
        textObject.SetActive(false);
    }

    /// <summary>
    /// Activates the object first, since a particle system on an inactive object does not play;
    /// Play(true) includes child systems.
    /// </summary>
    private static void PlayParticleSystem(ParticleSystem particleSystem)
    {
        if (particleSystem == null)
            return;

        particleSystem.gameObject.SetActive(true);
        particleSystem.Play(true);
    }

    private static void PlayFogParticles(GameObject fogRoot)
    {
        if (fogRoot == null)
            return;

        // Passing true also finds systems on inactive children, and each one is activated and
        // played.
        ParticleSystem[] particleSystems = fogRoot.GetComponentsInChildren<ParticleSystem>(true);
        foreach (ParticleSystem particleSystem in particleSystems)
            PlayParticleSystem(particleSystem);
    }

    /// <summary>
    /// Uses the battle sequence's spawn point first and the shadow object second; for example, a
    /// spawn at (4, 0, -2) moves fog at (0, 3, 0) to (4, 3, -2).
    /// </summary>
    private void AlignFogObjectToShadowSpawn()
    {
        if (!alignFogToShadowSpawnPosition || fogObject == null)
            return;

        Vector3 targetPosition;
        if (finalShadowSequence != null)
            targetPosition = finalShadowSequence.GetShadowSpawnPosition();
        else if (playerShadowObject != null)
            targetPosition = playerShadowObject.transform.position;
        else
            return;

        Transform fogTransform = fogObject.transform;
        Vector3 currentPosition = fogTransform.position;
        fogTransform.position = new Vector3(targetPosition.x, currentPosition.y, targetPosition.z);
    }

    private void ActivateShadowPlaceholder()
    {
        if (playerShadowObject != null)
            playerShadowObject.SetActive(true);

        if (!playIntroductionTrigger || playerShadowAnimator == null)
            return;

        // The trigger is set only when the controller defines a Trigger parameter named
        // Introduction; otherwise nothing is set.
        foreach (AnimatorControllerParameter parameter in playerShadowAnimator.parameters)
        {
            if (parameter.name != "Introduction" || parameter.type != AnimatorControllerParameterType.Trigger)
                continue;

            playerShadowAnimator.SetTrigger("Introduction");
            break;
        }
    }

    /// <summary>
    /// Missing data or a missing runner logs a warning and ends at once, so the encounter continues
    /// without dialogue. If the runner refuses to start, it stops the current dialogue, waits one
    /// frame and tries once more before giving up.
    /// </summary>
    private IEnumerator RunDialogue(DialogueData dialogueData)
    {
        ResolveReferences();

        if (dialogueData == null)
        {
            Debug.LogWarning("FinalShadowEncounterController: Final encounter dialogue is not assigned.", this);
            yield break;
        }

        if (dialogueRunner == null)
        {
            Debug.LogWarning($"FinalShadowEncounterController: DialogueRunner was not found, so dialogue '{dialogueData.name}' cannot be shown.", this);
            yield break;
        }

        bool completed = false;
        bool started = dialogueRunner.TryStartDialogue(dialogueData, this, () => completed = true, true);
        if (!started)
        {
            // A previous cutscene can still own the runner during the same frame.
            dialogueRunner.StopDialogue();
            yield return null;
            started = dialogueRunner.TryStartDialogue(dialogueData, this, () => completed = true, true);
        }

        if (!started)
        {
            Debug.LogWarning($"FinalShadowEncounterController: DialogueRunner rejected dialogue '{dialogueData.name}'.", this);
            yield break;
        }

        // Ends on the completion callback, or when the runner stops without calling it, so the
        // routine cannot wait forever.
        while (!completed && dialogueRunner.IsRunning)
            yield return null;
    }

    /// <summary>
    /// Fills only the fields that are still null, leaving inspector assignments untouched.
    /// </summary>
    private void ResolveReferences()
    {
        if (dialogueRunner == null)
            dialogueRunner = FindFirstObjectByType<DialogueRunner>();
        if (potionInventory == null)
            potionInventory = FindFirstObjectByType<StoryPotionInventory>();
        if (playerDrinkSequence == null)
            playerDrinkSequence = FindFirstObjectByType<PotionDrinkSequenceController>();
        if (playerInputReader == null)
            playerInputReader = FindFirstObjectByType<PlayerInputReader>();
        if (playerStoryLock == null)
            playerStoryLock = FindFirstObjectByType<PlayerStoryLock>();
        if (finalShadowSequence == null)
            finalShadowSequence = GetComponent<FinalShadowBattleSequence>();

        ResolveReflectionPotionEffect();
    }

    /// <summary>
    /// Keeps the current effect if it lies under a transform with the effect name. Otherwise it
    /// takes the first particle system at or below the first transform of that name under the drink
    /// sequence, and the current effect stays unchanged if none is found.
    /// </summary>
    private void ResolveReflectionPotionEffect()
    {
        if (playerDrinkSequence == null)
            return;

        Transform drinkRoot = playerDrinkSequence.transform;
        if (IsParticleUnderNamedRoot(positivePotionEffect, ReflectionPotionEffectName))
            return;

        ParticleSystem reflectionPotionEffect = FindNamedParticleSystem(drinkRoot, ReflectionPotionEffectName);
        if (reflectionPotionEffect != null)
            positivePotionEffect = reflectionPotionEffect;
    }

    private static ParticleSystem FindNamedParticleSystem(Transform root, string effectName)
    {
        if (root == null)
            return null;

        Transform[] descendants = root.GetComponentsInChildren<Transform>(true);
        foreach (Transform descendant in descendants)
        {
            if (descendant == null || descendant.name != effectName)
                continue;

            // Returns on the first name match, even when that match has no particle system and the
            // result is null.
            return descendant.GetComponentInChildren<ParticleSystem>(true);
        }

        return null;
    }

    /// <summary>
    /// Starts at the particle's own transform and walks up through every parent to the scene root.
    /// </summary>
    private static bool IsParticleUnderNamedRoot(ParticleSystem particle, string effectName)
    {
        Transform current = particle != null ? particle.transform : null;
        while (current != null)
        {
            if (current.name == effectName)
                return true;

            current = current.parent;
        }

        return false;
    }

    private void ApplyPlayerLock()
    {
        // With no lock component, nothing is pushed and lockApplied stays false, so the release
        // later does nothing.
        if (playerStoryLock == null || lockApplied)
            return;

        playerStoryLock.PushLock();
        lockApplied = true;
    }

    private void ReleasePlayerLockIfNeeded()
    {
        if (!lockApplied)
            return;

        // The flag is cleared even if the lock component has since been destroyed, so the pairing
        // state stays consistent.
        if (playerStoryLock != null)
            playerStoryLock.PopLock();

        lockApplied = false;
    }

    private void SetArenaBlockers(bool active)
    {
        if (arenaBlockers == null)
            return;

        foreach (GameObject blocker in arenaBlockers)
        {
            if (blocker != null)
                blocker.SetActive(active);
        }
    }

    private void SetState(FinalShadowEncounterState newState)
    {
        if (State == newState)
            return;

        State = newState;
        onStateChanged?.Invoke(State);
    }

    private void ResolvePlayer(GameObject playerObject)
    {
        // Missing lock or input references are filled from the player's hierarchy, including its
        // parents.
        if (playerObject == null)
            return;

        if (playerStoryLock == null)
            playerStoryLock = playerObject.GetComponentInParent<PlayerStoryLock>();

        if (playerInputReader == null)
            playerInputReader = playerObject.GetComponentInParent<PlayerInputReader>();

        PlayerHealth playerHealth = playerObject.GetComponentInParent<PlayerHealth>();
        // Re-subscribing to the same health is skipped, so repeated trigger calls never add
        // duplicate death handlers.
        if (playerHealth == null || playerHealth == activePlayerHealth)
            return;

        // Any previous player's handler is removed before switching, so at most one health is
        // observed.
        UnsubscribePlayerDeath();
        activePlayerHealth = playerHealth;
        activePlayerHealth.OnDeath += HandlePlayerDeath;
    }

    private void HandlePlayerDeath()
    {
        // Death between activation and the battle interrupts the encounter; before activation
        // nothing has begun, and during or after the battle it is left to other handlers.
        if (State != FinalShadowEncounterState.Available
            && State != FinalShadowEncounterState.FinalBattleStarted
            && State != FinalShadowEncounterState.FinalBossDefeated
            && State != FinalShadowEncounterState.EndingRequested)
        {
            InterruptEncounter();
        }
    }

    private void UnsubscribePlayerDeath()
    {
        // Called from several exit paths, so it must tolerate having nothing subscribed.
        if (activePlayerHealth == null)
            return;

        activePlayerHealth.OnDeath -= HandlePlayerDeath;
        activePlayerHealth = null;
    }

    private void OnDisable()
    {
        UnsubscribePlayerDeath();
        ReleasePlayerLockIfNeeded();
    }
}
