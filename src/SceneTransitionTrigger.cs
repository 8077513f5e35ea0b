/*
 * Turns this collider into a scene exit: when a player collider enters, it either loads the target
 * scene at once or, if requireButtonPress is set, shows a shared prompt and waits for an interact
 * press. Presses are arbitrated through InteractionInputArbiter. Loading writes the target scene
 * and spawn id to SceneTransitionData, optionally sets shooting permission, then fades to a
 * loading scene or straight to the target. While HubTutorialInteractionGate says interactions are
 * blocked, entering starts a one-line dialogue once per stay instead. When that dialogue
 * completes, a coroutine walks the player back out of the trigger using capsule casts. A static
 * counter tracks how many triggers currently hold an interactive prompt.
 */
using System.Collections;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

/// <summary>
/// Runs this component's Update after scripts left at the default execution order of 0.
/// </summary>
[DefaultExecutionOrder(50)]
[RequireComponent(typeof(Collider))]
public class SceneTransitionTrigger : MonoBehaviour
{
    /// <summary>
    /// Priority handed to InteractionPromptArbiter for both the normal and the blocked-tutorial
    /// prompt.
    /// </summary>
    private const int PromptPriority = 100;
    /// <summary>
    /// Priority used both when registering as an input candidate and when consuming the interact
    /// press.
    /// </summary>
    private const int InteractionPriority = 1000;
    /// <summary>
    /// Shared by every instance; only RegisterAsActiveTransition raises it, and
    /// UnregisterAsActiveTransition clamps it at zero.
    /// </summary>
    private static int activeInteractiveTransitionCount;

    /// <summary>True when any transition trigger currently owns an interactive gameplay prompt.</summary>
    public static bool HasActiveInteractiveTransition => activeInteractiveTransitionCount > 0;

    [Header("Target")]
    [SerializeField] private string targetSceneName;
    /// <summary>
    /// Passed with the scene name to SceneTransitionData.SetTarget; it may be blank.
    /// </summary>
    [SerializeField] private string targetSpawnPointId;

    [Header("Loading")]
    [SerializeField] private bool useLoadingScene = true;
    /// <summary>
    /// Used only when useLoadingScene is true and this name is not blank; otherwise the target
    /// scene is faded to directly.
    /// </summary>
    [SerializeField] private string loadingSceneName = "LoadingScene";
    /// <summary>
    /// Both durations go to SceneFadeController.FadeOutAndLoadScene on either load path.
    /// </summary>
    [SerializeField] private float fadeOutDuration = 0.5f;
    [SerializeField] private float fadeInDuration = 0.5f;

    [Header("Filter")]
    [SerializeField] private string playerTag = "Player";

    [Header("Shooting In Destination")]
    [Tooltip("Enable this on scene exits that should explicitly allow or block shooting in the destination scene.")]
    [SerializeField] private bool setShootingPermissionOnTransition;
    [Tooltip("Hub transition: false. Forest/Ruins transition: true.")]
    [SerializeField] private bool allowShootingInTargetScene = true;

    [Header("Interaction")]
    [SerializeField] private bool requireButtonPress;
    /// <summary>
    /// These bindings feed only the fallback InputAction, which is read when no PlayerInputReader
    /// was found on the player.
    /// </summary>
    [SerializeField] private string keyboardInteractBinding = "<Keyboard>/e";
    [SerializeField] private string gamepadInteractBinding = "<Gamepad>/buttonNorth";

    [Header("Prompt")]
    [SerializeField] private GameObject promptRoot;
    [SerializeField] private TMP_Text promptText;
    [SerializeField] private string promptMessage = "Нажмите [E]";
    /// <summary>
    /// When true and promptText is unassigned, ResolvePromptReferences searches this scene for the
    /// best-matching text.
    /// </summary>
    [SerializeField] private bool autoFindPrompt = true;

    [Header("Prompt Highlight")]
    [SerializeField] private Color promptBaseColor = Color.white;
    [SerializeField] private Color promptHighlightColor = new Color(1f, 0.86f, 0.25f);
    /// <summary>
    /// Multiplies unscaled time inside a sine. At 4 the colour completes one full pulse every 2π/4
    /// ≈ 1.57 seconds, even while the game is paused.
    /// </summary>
    [SerializeField] private float promptPulseSpeed = 4f;

    [Header("Blocked Tutorial Dialogue")]
    [SerializeField] private DialogueRunner blockedDialogueRunner;
    [SerializeField] private DialogueUI blockedDialogueUI;
    [SerializeField] private PlayerStoryLock blockedDialoguePlayerLock;
    [SerializeField] private string blockedDialogueId = "tutorial_transition_blocked";
    /// <summary>
    /// Read only the first time the runtime dialogue is built; a blank value falls back to a
    /// built-in line.
    /// </summary>
    [SerializeField] private string blockedDialogueMessage = "Сначала закончите обучение с Тессой";
    [SerializeField] private bool blockPlayerDuringBlockedDialogue = true;

    [Header("Blocked Tutorial Guided Retreat")]
    [SerializeField, Min(0f)] private float blockedPushDistance = 1.35f;
    [SerializeField, Min(0.1f)] private float blockedRetreatSpeed = 2.1f;
    [SerializeField, Min(0f)] private float blockedPushCooldown = 0.6f;
    /// <summary>
    /// Defaults to every layer; trigger colliders are always ignored by the retreat cast.
    /// </summary>
    [SerializeField] private LayerMask blockedRetreatCollisionMask = ~0;

    /// <summary>
    /// Set only in LoadTargetScene and never cleared here, so each instance starts at most one
    /// load.
    /// </summary>
    private bool isLoading;
    private bool playerInTrigger;
    private bool registeredAsActiveTransition;
    /// <summary>
    /// A player can carry several colliders; playerInTrigger stays true until the count returns to
    /// zero.
    /// </summary>
    private int playerColliderCount;
    /// <summary>
    /// Measured in scaled Time.time, so the cooldown stalls while time scale is 0.
    /// </summary>
    private float nextBlockedPushTime;
    private Coroutine blockedPushRoutine;
    /// <summary>
    /// Remembered so StopBlockedPush can unlock movement when the retreat coroutine is stopped
    /// before its own cleanup runs.
    /// </summary>
    private PlayerMovement blockedRetreatMovement;
    private DialogueData runtimeBlockedDialogue;
    private bool blockedDialogueActive;
    /// <summary>
    /// Limits the blocked dialogue to one showing per stay; it is cleared only when the last player
    /// collider leaves or presence is cleared.
    /// </summary>
    private bool blockedDialogueShownForPresence;
    private InputAction interactAction;
    private PlayerInputReader playerInputReader;

    /// <summary>
    /// Editor reset: makes the collider a trigger and defaults to button-press mode.
    /// </summary>
    private void Reset()
    {
        Collider triggerCollider = GetComponent<Collider>();

        if (triggerCollider != null)
        {
            triggerCollider.isTrigger = true;
        }

        requireButtonPress = true;
        promptMessage = "Нажмите [E]";
    }

    /// <summary>
    /// Awake runs before the first OnEnable, so the action exists by the time OnEnable enables it.
    /// </summary>
    private void Awake()
    {
        ResolvePromptReferences();
        CreateInteractAction();
        HidePrompt();
    }

    private void OnEnable()
    {
        interactAction?.Enable();
    }

    /// <summary>
    /// Stopping the push here also unlocks any movement it locked. Clearing presence keeps the
    /// static counter and the arbiter from holding a disabled trigger.
    /// </summary>
    private void OnDisable()
    {
        interactAction?.Disable();
        StopBlockedDialogueIfOwned();
        StopBlockedPush();
        ClearPlayerPresence();
        HidePrompt();
    }

    /// <summary>
    /// The runtime dialogue object belongs to this component, so it is destroyed along with it.
    /// </summary>
    private void OnDestroy()
    {
        StopBlockedDialogueIfOwned();
        ClearPlayerPresence();
        HidePrompt();
        interactAction?.Dispose();
        interactAction = null;

        if (runtimeBlockedDialogue != null)
        {
            Destroy(runtimeBlockedDialogue);
            runtimeBlockedDialogue = null;
        }
    }

    /// <summary>
    /// The blocked check runs first each frame, so a tutorial gate that closes while the player is
    /// inside replaces the prompt with the blocked dialogue.
    /// </summary>
    private void Update()
    {
        if (playerInTrigger && !isLoading && HubTutorialInteractionGate.ShouldBlockInteractions())
        {
            RegisterAsActiveTransition();
            HidePrompt();
            InteractionInputArbiter.ClearOwner(this);
            TryStartBlockedDialogue();
            return;
        }

        if (requireButtonPress && playerInTrigger && !isLoading)
        {
            // Candidates are re-registered every frame with the current player distance, letting
            // the arbiter compare this trigger against other interactables.
            InteractionInputArbiter.RegisterCandidate(this, InteractionPriority, GetPlayerDistance());
        }

        // Only animates when this trigger currently owns the shared prompt.
        UpdatePromptHighlight();

        if (!requireButtonPress || !playerInTrigger || isLoading)
        {
            return;
        }

        // With a PlayerInputReader, the arbiter both decides ownership and consumes the press.
        // Without one, the local action's press counts only if the arbiter reports this trigger as
        // current or previous best.
        bool pressed = playerInputReader != null
            ? InteractionInputArbiter.TryConsumeInteract(this, InteractionPriority, GetPlayerDistance(), playerInputReader)
            : interactAction != null && InteractionInputArbiter.IsCurrentOrPreviousBest(this) && interactAction.WasPressedThisFrame();

        if (pressed)
        {
            LoadTargetScene();
        }
    }

    private void OnTriggerEnter(Collider other)
    {
        // Entries during a load are not counted, while exits still decrement; the clamp in
        // OnTriggerExit keeps the count from going negative.
        if (isLoading || !IsPlayer(other))
        {
            return;
        }

        playerColliderCount++;
        playerInTrigger = playerColliderCount > 0;

        // Kept from the first player collider that enters; it is used for distance, input
        // consumption and locating movement.
        if (playerInputReader == null)
        {
            playerInputReader = other.GetComponentInParent<PlayerInputReader>();
        }

        if (HubTutorialInteractionGate.ShouldBlockInteractions())
        {
            RegisterAsActiveTransition();
            HidePrompt();
            InteractionInputArbiter.ClearOwner(this);
            // The entering collider is passed through so the later retreat can find PlayerMovement
            // on it.
            TryStartBlockedDialogue(other);
            return;
        }

        if (requireButtonPress)
        {
            RegisterAsActiveTransition();
            ShowPrompt();
        }
        else
        {
            LoadTargetScene();
        }
    }

    private void OnTriggerExit(Collider other)
    {
        if (!IsPlayer(other))
        {
            return;
        }

        // State is reset only when the last player collider leaves. For example, with two
        // colliders inside, the first exit leaves the count at 1 and nothing else changes.
        playerColliderCount = Mathf.Max(0, playerColliderCount - 1);
        playerInTrigger = playerColliderCount > 0;

        if (playerInTrigger)
        {
            return;
        }

        playerInputReader = null;
        blockedDialogueShownForPresence = false;
        blockedDialogueActive = false;
        UnregisterAsActiveTransition();
        HidePrompt();
        InteractionInputArbiter.ClearOwner(this);
    }

    /// <summary>
    /// Public entry that skips the button-press requirement but still needs the player inside;
    /// LoadTargetScene applies the tutorial block and the loading guard.
    /// </summary>
    public void TryInteractTransition()
    {
        if (!playerInTrigger)
        {
            Debug.LogWarning("SceneTransitionTrigger: Interaction was pressed, but player is not inside the trigger.", this);
            return;
        }

        LoadTargetScene();
    }

    /// <summary>
    /// Switching modes while the player is inside updates the prompt and counter at once, without
    /// waiting for a new trigger entry.
    /// </summary>
    public void SetRequireButtonPress(bool value)
    {
        requireButtonPress = value;

        if (!requireButtonPress)
        {
            UnregisterAsActiveTransition();
            HidePrompt();
            InteractionInputArbiter.ClearOwner(this);
        }
        else if (playerInTrigger)
        {
            RegisterAsActiveTransition();
            ShowPrompt();
        }
    }

    /// <summary>
    /// Runs from the automatic entry path, the interact press, or external callers; the isLoading
    /// guard makes repeat calls no-ops.
    /// </summary>
    public void LoadTargetScene()
    {
        if (isLoading)
        {
            return;
        }

        if (playerInTrigger && HubTutorialInteractionGate.ShouldBlockInteractions())
        {
            RegisterAsActiveTransition();
            HidePrompt();
            InteractionInputArbiter.ClearOwner(this);
            TryStartBlockedDialogue();
            return;
        }

        // isLoading is not yet set here, so a misconfigured trigger warns and can still be
        // retried.
        if (string.IsNullOrWhiteSpace(targetSceneName))
        {
            Debug.LogWarning("SceneTransitionTrigger: Target scene name is not assigned.", this);
            return;
        }

        // isLoading is set before the prompt and arbiter are released, so Update stops registering
        // this trigger on the following frames.
        isLoading = true;
        UnregisterAsActiveTransition();
        HidePrompt();
        InteractionInputArbiter.ClearOwner(this);
        ApplyTargetShootingPermission();

        // Shooting permission is applied before the target is recorded. Both happen before the
        // fade starts, so they are in place whichever scene loads next.
        SceneTransitionData.SetTarget(targetSceneName, targetSpawnPointId);

        // On this path the recorded target stays in SceneTransitionData for the loading scene to
        // use.
        if (useLoadingScene && !string.IsNullOrWhiteSpace(loadingSceneName))
        {
            StartCoroutine(SceneFadeController.FadeOutAndLoadScene(
                loadingSceneName,
                fadeOutDuration,
                fadeInDuration
            ));
        }
        else
        {
            // Если LoadingScene не используется, данные перехода больше не нужны.
            SceneTransitionData.ClearTargetScene();

            StartCoroutine(SceneFadeController.FadeOutAndLoadScene(
                targetSceneName,
                fadeOutDuration,
                fadeInDuration
            ));
        }
    }

    /// <summary>
    /// Stores the permission for the destination and also applies it at once to the first
    /// PlayerCrossbowShooter found in the loaded scenes.
    /// </summary>
    private void ApplyTargetShootingPermission()
    {
        if (!setShootingPermissionOnTransition)
        {
            return;
        }

        SceneTransitionData.SetShootingPermission(allowShootingInTargetScene, targetSceneName);

        PlayerCrossbowShooter shooter = FindFirstObjectByType<PlayerCrossbowShooter>();

        if (shooter != null)
        {
            shooter.SetCanShootInCurrentZone(allowShootingInTargetScene);
        }
    }

    /// <summary>
    /// Tries three tests in order: the collider's own tag, then its root's tag, then a
    /// PlayerMovement in its parents. A blank playerTag skips both tag tests.
    /// </summary>
    private bool IsPlayer(Collider other)
    {
        if (other == null)
        {
            return false;
        }

        if (!string.IsNullOrWhiteSpace(playerTag) && other.CompareTag(playerTag))
        {
            return true;
        }

        Transform root = other.transform.root;

        if (!string.IsNullOrWhiteSpace(playerTag) && root != null && root.CompareTag(playerTag))
        {
            return true;
        }

        return other.GetComponentInParent<PlayerMovement>() != null;
    }

    /// <summary>
    /// References are re-resolved on each show, so a prompt that appears after Awake can still be
    /// found. The colour starts at the highlight value and then pulses in UpdatePromptHighlight.
    /// </summary>
    private void ShowPrompt()
    {
        ResolvePromptReferences();

        InteractionPromptArbiter.Show(this, PromptPriority, promptRoot, promptText, promptMessage);

        if (promptText != null)
        {
            promptText.color = promptHighlightColor;
        }
    }

    private void ShowBlockedPrompt()
    {
        ResolvePromptReferences();
        HubTutorialInteractionGate.ShowBlockedPrompt(this, PromptPriority, promptRoot, promptText);

        if (promptText != null)
        {
            promptText.color = promptHighlightColor;
        }
    }

    /// <summary>
    /// Both flags are set before the start call and rolled back if it fails, so a failed start can
    /// be retried from Update on a later frame. A running push also blocks a new dialogue.
    /// </summary>
    private void TryStartBlockedDialogue(Collider sourceCollider = null)
    {
        if (blockedDialogueActive || blockedDialogueShownForPresence || blockedPushRoutine != null || !HubTutorialInteractionGate.ShouldBlockInteractions())
        {
            return;
        }

        EnsureBlockedDialogueRunner();

        DialogueData dialogue = GetBlockedDialogue();

        if (blockedDialogueRunner == null || dialogue == null)
        {
            return;
        }

        if (blockedDialogueRunner.IsRunning)
        {
            return;
        }

        blockedDialogueActive = true;
        blockedDialogueShownForPresence = true;

        bool started = blockedDialogueRunner.TryStartDialogue(dialogue, this, () => CompleteBlockedDialogue(sourceCollider), false);

        if (!started)
        {
            blockedDialogueActive = false;
            blockedDialogueShownForPresence = false;
        }
    }

    /// <summary>
    /// Conditions are re-checked because the player may have left, a load may have begun, or the
    /// gate may have opened while the dialogue ran. blockedDialogueShownForPresence stays true, so
    /// the dialogue does not repeat until the player leaves.
    /// </summary>
    private void CompleteBlockedDialogue(Collider sourceCollider)
    {
        blockedDialogueActive = false;

        if (!playerInTrigger || isLoading || !HubTutorialInteractionGate.ShouldBlockInteractions())
        {
            return;
        }

        PushPlayerOutOfBlockedTrigger(sourceCollider);
    }

    /// <summary>
    /// Built once and cached, so later edits to the id, message or blocking flag do not reach an
    /// existing runtime dialogue.
    /// </summary>
    private DialogueData GetBlockedDialogue()
    {
        if (runtimeBlockedDialogue != null)
        {
            return runtimeBlockedDialogue;
        }

        string message = !string.IsNullOrWhiteSpace(blockedDialogueMessage)
            ? blockedDialogueMessage
            : "Сначала закончите обучение с Тессой";

        runtimeBlockedDialogue = DialogueData.CreateRuntime(
            blockedDialogueId,
            string.Empty,
            false,
            blockPlayerDuringBlockedDialogue,
            new[] { message });

        return runtimeBlockedDialogue;
    }

    /// <summary>
    /// Fills each missing reference from the scene. It creates a UI object at the scene root and a
    /// runner under this trigger only when none is found. Configure is called on every attempt so
    /// the runner uses the latest reader and lock.
    /// </summary>
    private void EnsureBlockedDialogueRunner()
    {
        if (blockedDialogueRunner == null)
        {
            blockedDialogueRunner = FindFirstObjectByType<DialogueRunner>();
        }

        if (blockedDialogueUI == null)
        {
            blockedDialogueUI = FindFirstObjectByType<DialogueUI>();
        }

        if (blockedDialogueUI == null)
        {
            var uiObject = new GameObject("[BlockedTutorialDialogueUI]");
            blockedDialogueUI = uiObject.AddComponent<DialogueUI>();
        }

        if (playerInputReader == null)
        {
            playerInputReader = FindFirstObjectByType<PlayerInputReader>();
        }

        if (blockedDialoguePlayerLock == null)
        {
            blockedDialoguePlayerLock = playerInputReader != null
                ? playerInputReader.GetComponentInParent<PlayerStoryLock>()
                : FindFirstObjectByType<PlayerStoryLock>();
        }

        if (blockedDialogueRunner == null)
        {
            var runnerObject = new GameObject("[BlockedTutorialDialogueRunner]");
            runnerObject.transform.SetParent(transform, false);
            blockedDialogueRunner = runnerObject.AddComponent<DialogueRunner>();
        }

        blockedDialogueRunner.Configure(
            playerInputReader,
            blockedDialoguePlayerLock,
            blockedDialogueUI);
    }

    private void HidePrompt()
    {
        InteractionPromptArbiter.Hide(this);
    }

    /// <summary>
    /// Only stops the runner when this trigger started its current dialogue, leaving dialogues from
    /// other sources running.
    /// </summary>
    private void StopBlockedDialogueIfOwned()
    {
        if (blockedDialogueRunner != null && blockedDialogueRunner.CurrentSource == this)
        {
            blockedDialogueRunner.StopDialogue();
        }

        blockedDialogueActive = false;
    }

    /// <summary>
    /// pulse maps sin's range of -1..1 onto 0..1. At sin = 0 the text sits halfway between the base
    /// and highlight colours; at sin = 1 it is fully highlighted.
    /// </summary>
    private void UpdatePromptHighlight()
    {
        if (!InteractionPromptArbiter.IsOwnedBy(this) || promptText == null || !promptText.gameObject.activeInHierarchy)
        {
            return;
        }

        float pulse = (Mathf.Sin(Time.unscaledTime * promptPulseSpeed) + 1f) * 0.5f;
        promptText.color = Color.Lerp(promptBaseColor, promptHighlightColor, pulse);
    }

    /// <summary>
    /// With auto-find off or a text already assigned, only a missing root is filled from that text.
    /// Otherwise every TMP_Text in this trigger's scene, including inactive ones, is scored on its
    /// lowercased name plus its text.
    /// </summary>
    private void ResolvePromptReferences()
    {
        if (!autoFindPrompt || promptText != null)
        {
            if (promptRoot == null && promptText != null)
            {
                promptRoot = ResolveBestPromptRoot(promptText.transform);
            }

            return;
        }

        TMP_Text[] texts = FindObjectsByType<TMP_Text>(FindObjectsInactive.Include, FindObjectsSortMode.None);
        TMP_Text bestText = null;
        int bestScore = int.MinValue;

        for (int i = 0; i < texts.Length; i++)
        {
            TMP_Text candidate = texts[i];

            if (candidate == null || candidate.gameObject.scene != gameObject.scene)
            {
                continue;
            }

            string value = (candidate.name + " " + candidate.text).ToLowerInvariant();
            int score = 0;

            // Example: an object named InteractPrompt whose text contains [E] scores 30 + 10 + 8 =
            // 48.
            if (value.Contains("[e]")) score += 30;
            if (value.Contains("нажмите")) score += 15;
            if (value.Contains("press")) score += 10;
            if (value.Contains("interact")) score += 10;
            if (value.Contains("prompt")) score += 8;
            if (value.Contains("save")) score -= 5;

            if (score > bestScore)
            {
                bestScore = score;
                bestText = candidate;
            }
        }

        // A positive score is required. On ties the first candidate seen wins, and the search
        // order is unsorted.
        if (bestText == null || bestScore <= 0)
        {
            return;
        }

        promptText = bestText;
        promptRoot = ResolveBestPromptRoot(bestText.transform);
    }

    /// <summary>
    /// Checks the text's own transform and up to three parents (four in all) for a name containing
    /// one of the keywords. The first match becomes the root; otherwise the text object itself is
    /// used.
    /// </summary>
    private static GameObject ResolveBestPromptRoot(Transform textTransform)
    {
        if (textTransform == null)
        {
            return null;
        }

        Transform candidate = textTransform;

        for (int depth = 0; depth < 4 && candidate != null; depth++, candidate = candidate.parent)
        {
            string candidateName = candidate.name.ToLowerInvariant();

            if (candidateName.Contains("prompt") || candidateName.Contains("interact") || candidateName.Contains("подсказ"))
            {
                return candidate.gameObject;
            }
        }

        return textTransform.gameObject;
    }

    /// <summary>
    /// Idempotent per instance, so repeated calls from Update raise the shared count only once.
    /// </summary>
    private void RegisterAsActiveTransition()
    {
        if (registeredAsActiveTransition)
        {
            return;
        }

        registeredAsActiveTransition = true;
        activeInteractiveTransitionCount++;
    }

    private void UnregisterAsActiveTransition()
    {
        if (!registeredAsActiveTransition)
        {
            return;
        }

        registeredAsActiveTransition = false;
        activeInteractiveTransitionCount = Mathf.Max(0, activeInteractiveTransitionCount - 1);
    }

    /// <summary>
    /// Does not hide the prompt; every caller hides it separately.
    /// </summary>
    private void ClearPlayerPresence()
    {
        playerColliderCount = 0;
        playerInTrigger = false;
        playerInputReader = null;
        blockedDialogueActive = false;
        blockedDialogueShownForPresence = false;
        UnregisterAsActiveTransition();
        InteractionInputArbiter.ClearOwner(this);
    }

    /// <summary>
    /// Returns 0 when no reader is known, which puts this trigger at zero distance for the arbiter.
    /// </summary>
    private float GetPlayerDistance()
    {
        if (playerInputReader == null)
        {
            return 0f;
        }

        return Vector3.Distance(transform.position, playerInputReader.transform.position);
    }

    /// <summary>
    /// Finds the player from the dialogue's source collider first, then from the stored reader,
    /// then by scene search. It turns the player away from the trigger and, after any previous push
    /// is stopped, starts the retreat.
    /// </summary>
    private void PushPlayerOutOfBlockedTrigger(Collider sourceCollider = null)
    {
        if (Time.time < nextBlockedPushTime)
        {
            return;
        }

        PlayerMovement movement = sourceCollider != null
            ? sourceCollider.GetComponentInParent<PlayerMovement>()
            : null;

        if (movement == null && playerInputReader != null)
        {
            movement = playerInputReader.GetComponentInParent<PlayerMovement>();
        }

        Transform playerTransform = movement != null
            ? movement.transform
            : playerInputReader != null
                ? playerInputReader.transform
                : FindFirstObjectByType<PlayerMovement>()?.transform;

        if (playerTransform == null)
        {
            return;
        }

        Vector3 awayDirection = GetAwayDirection(playerTransform);

        if (awayDirection.sqrMagnitude < 0.001f)
        {
            return;
        }

        if (movement != null)
        {
            movement.FaceDirection(awayDirection);
        }
        else
        {
            playerTransform.rotation = Quaternion.LookRotation(awayDirection, Vector3.up);
        }

        if (blockedPushDistance <= 0f)
        {
            nextBlockedPushTime = Time.time + blockedPushCooldown;
            return;
        }

        StopBlockedPush();
        blockedPushRoutine = StartCoroutine(BlockedRetreatRoutine(playerTransform, movement, awayDirection));
    }

    /// <summary>
    /// The cooldown starts when the retreat begins. Example: at speed 2.1 and a 0.02 s fixed step,
    /// each step is 0.042, so 1.35 units takes about 33 steps if nothing blocks.
    /// </summary>
    private IEnumerator BlockedRetreatRoutine(Transform playerTransform, PlayerMovement movement, Vector3 awayDirection)
    {
        nextBlockedPushTime = Time.time + blockedPushCooldown;

        Rigidbody playerBody = playerTransform != null ? playerTransform.GetComponent<Rigidbody>() : null;
        CapsuleCollider capsuleCollider = playerTransform != null ? playerTransform.GetComponent<CapsuleCollider>() : null;
        bool lockedMovement = movement != null;

        if (lockedMovement)
        {
            blockedRetreatMovement = movement;
            movement.SetMovementLocked(true, true);
            movement.SetExternalMovementSpeed(blockedRetreatSpeed);
        }

        float remainingDistance = blockedPushDistance;
        var fixedStep = new WaitForFixedUpdate();

        while (playerTransform != null && remainingDistance > 0.01f)
        {
            // The 0.1 floor keeps steps positive; the Min keeps the last step from overshooting
            // what remains.
            float stepDistance = Mathf.Min(remainingDistance, Mathf.Max(0.1f, blockedRetreatSpeed) * Time.fixedDeltaTime);

            if (!TryGetRetreatStep(playerTransform, capsuleCollider, awayDirection, stepDistance, out Vector3 nextPosition))
            {
                break;
            }

            Vector3 oldPosition = playerTransform.position;

            // A non-kinematic body is moved through MovePosition so physics interpolates it;
            // otherwise the transform is set directly.
            if (playerBody != null && !playerBody.isKinematic)
            {
                playerBody.MovePosition(nextPosition);
            }
            else
            {
                playerTransform.position = nextPosition;
            }

            // Subtracting the distance actually moved means a step shortened by an obstacle still
            // counts toward the total.
            remainingDistance -= Vector3.Distance(oldPosition, nextPosition);

            yield return fixedStep;
        }

        if (lockedMovement && movement != null)
        {
            movement.SetExternalMovementSpeed(0f);
            movement.SetMovementLocked(false, false);
        }

        // Cleared only if it still refers to this run's movement.
        if (blockedRetreatMovement == movement)
        {
            blockedRetreatMovement = null;
        }

        blockedPushRoutine = null;
    }

    /// <summary>
    /// StopCoroutine skips the coroutine's cleanup after its loop, so the movement lock and
    /// external speed are released here instead.
    /// </summary>
    private void StopBlockedPush()
    {
        if (blockedPushRoutine != null)
        {
            StopCoroutine(blockedPushRoutine);
            blockedPushRoutine = null;
        }

        if (blockedRetreatMovement != null)
        {
            blockedRetreatMovement.SetExternalMovementSpeed(0f);
            blockedRetreatMovement.SetMovementLocked(false, false);
            blockedRetreatMovement = null;
        }
    }

    /// <summary>
    /// Moves only horizontally. Without a usable capsule the full step is taken with no collision
    /// test. Otherwise a capsule is cast 0.03 beyond the step, and the step is cut to 0.03 short of
    /// the nearest hit.
    /// </summary>
    private bool TryGetRetreatStep(
        Transform playerTransform,
        CapsuleCollider capsuleCollider,
        Vector3 direction,
        float stepDistance,
        out Vector3 nextPosition)
    {
        nextPosition = playerTransform != null ? playerTransform.position : Vector3.zero;

        if (playerTransform == null || stepDistance <= 0f)
        {
            return false;
        }

        direction.y = 0f;

        if (direction.sqrMagnitude < 0.0001f)
        {
            return false;
        }

        direction.Normalize();

        if (capsuleCollider == null || !TryGetPlayerCapsuleWorldPoints(playerTransform, capsuleCollider, out Vector3 point0, out Vector3 point1, out float radius))
        {
            nextPosition = playerTransform.position + direction * stepDistance;
            return true;
        }

        RaycastHit[] hits = Physics.CapsuleCastAll(
            point0,
            point1,
            radius,
            direction,
            stepDistance + 0.03f,
            blockedRetreatCollisionMask,
            QueryTriggerInteraction.Ignore);

        float allowedDistance = stepDistance;

        for (int i = 0; i < hits.Length; i++)
        {
            RaycastHit hit = hits[i];

            // The player's own colliders are skipped, as are hits at distance ≤ 0.001, which the
            // cast reports for shapes it already overlaps at the start.
            if (hit.collider == null || hit.collider.transform.IsChildOf(playerTransform))
            {
                continue;
            }

            if (hit.distance <= 0.001f)
            {
                continue;
            }

            // Example: for a 0.042 step, a hit at 0.05 allows 0.02 and the move proceeds. A hit at
            // 0.035 allows 0.005, which is below 0.01, so the retreat ends.
            allowedDistance = Mathf.Min(allowedDistance, Mathf.Max(0f, hit.distance - 0.03f));
        }

        if (allowedDistance <= 0.01f)
        {
            return false;
        }

        nextPosition = playerTransform.position + direction * allowedDistance;
        return true;
    }

    /// <summary>
    /// Builds the capsule along world up from lossyScale. Radius scales by the larger of X and Z,
    /// and height scales by Y but is never below two radii. Example: radius 0.5, height 2, unit
    /// scale gives end points at centre ±0.5 and a cast radius of 0.48.
    /// </summary>
    private static bool TryGetPlayerCapsuleWorldPoints(
        Transform playerTransform,
        CapsuleCollider capsuleCollider,
        out Vector3 pointA,
        out Vector3 pointB,
        out float radius)
    {
        pointA = Vector3.zero;
        pointB = Vector3.zero;
        radius = 0f;

        if (playerTransform == null || capsuleCollider == null)
        {
            return false;
        }

        float scaleX = Mathf.Abs(playerTransform.lossyScale.x);
        float scaleY = Mathf.Abs(playerTransform.lossyScale.y);
        float scaleZ = Mathf.Abs(playerTransform.lossyScale.z);

        radius = capsuleCollider.radius * Mathf.Max(scaleX, scaleZ);

        float height = Mathf.Max(radius * 2f, capsuleCollider.height * scaleY);
        Vector3 worldCenter = playerTransform.TransformPoint(capsuleCollider.center);
        float halfSegment = Mathf.Max(0f, height * 0.5f - radius);

        pointA = worldCenter + Vector3.up * halfSegment;
        pointB = worldCenter - Vector3.up * halfSegment;
        // Shrinking the radius by 0.02, to no less than 0.01, keeps the cast slightly inside the
        // real capsule.
        radius = Mathf.Max(0.01f, radius - 0.02f);

        return true;
    }

    /// <summary>
    /// Points from the trigger's centre to the player on the horizontal plane. A player standing on
    /// the centre gets the trigger's backward direction instead.
    /// </summary>
    private Vector3 GetAwayDirection(Transform playerTransform)
    {
        if (playerTransform == null)
        {
            return Vector3.zero;
        }

        Vector3 direction = playerTransform.position - transform.position;
        direction.y = 0f;

        if (direction.sqrMagnitude < 0.001f)
        {
            direction = -transform.forward;
            direction.y = 0f;
        }

        return direction.normalized;
    }

    /// <summary>
    /// Any earlier action is disposed first. Blank binding paths are skipped, so an action with
    /// both blank never fires.
    /// </summary>
    private void CreateInteractAction()
    {
        interactAction?.Dispose();

        interactAction = new InputAction(
            name: "SceneTransitionInteract",
            type: InputActionType.Button
        );

        if (!string.IsNullOrWhiteSpace(keyboardInteractBinding))
        {
            interactAction.AddBinding(keyboardInteractBinding);
        }

        if (!string.IsNullOrWhiteSpace(gamepadInteractBinding))
        {
            interactAction.AddBinding(gamepadInteractBinding);
        }
    }
}
