/*
 * Drives a hub-scene guide NPC through three stages: a pair of opening dialogues, a three-stop
 * tour, and a final reading spot where the player can start a repeatable dialogue through the
 * interaction arbiters. Each stop's dialogue starts when the player comes near, then she walks to
 * the next stop. The opening flag, the tutorial step (0–2 for tour stops, 3 for the reading
 * point), the completion flag and her position are written to ProgressManager, so a reload resumes
 * at the saved step or places her straight at the reading point. Walking uses the NavMeshAgent
 * when a route can be built, otherwise a scripted straight-line walk. All coroutines share the
 * single activeRoutine slot, so only one sequence runs at a time; Update dispatches per-frame work
 * by State.
 */
using System.Collections;
using TheLastPotion.Progress;
using TMPro;
using UnityEngine;
using UnityEngine.AI;

/// <summary>
/// Negative execution order runs this Awake and Update before scripts left at the default order 0
/// within each frame.
/// </summary>
[DefaultExecutionOrder(-100)]
[DisallowMultipleComponent]
[RequireComponent(typeof(NpcPushProtection))]
public sealed class TessaHubGuide : MonoBehaviour
{
    /// <summary>
    /// The same priority is passed both when registering as an interaction candidate and when
    /// trying to consume the interact press in TickReadingInteraction.
    /// </summary>
    private const int InteractionPriority = 400;

    /// <summary>
    /// dialogueRunner is always replaced by the runner on the dedicated child created in
    /// EnsureDedicatedDialogueRunner, so a value assigned here does not survive Awake.
    /// </summary>
    [Header("Ссылки")]
    [SerializeField] private DialogueRunner dialogueRunner;
    /// <summary>
    /// Empty fields are filled by ResolveReferences: the input reader and story lock by scene-wide
    /// search, the agent from this object, and the animator from children including inactive ones.
    /// </summary>
    [SerializeField] private PlayerInputReader playerInputReader;
    [SerializeField] private PlayerStoryLock playerStoryLock;
    [SerializeField] private NavMeshAgent navMeshAgent;
    [SerializeField] private Animator animator;

    [Header("Четыре точки")]
    [SerializeField] private Transform alchemistPoint;
    [SerializeField] private Transform blacksmithPoint;
    [SerializeField] private Transform campPoint;
    [Tooltip("Финальная точка, где Тесса остаётся читать книгу.")]
    [SerializeField] private Transform readingPoint;

    [Header("Диалоги")]
    [SerializeField] private DialogueData openingDialogue;
    [SerializeField] private DialogueData controlsMessage;
    /// <summary>
    /// Indexed like tourPoints. A null entry makes the stop finish instantly once the player
    /// arrives, so she goes straight on to the next point.
    /// </summary>
    [SerializeField] private DialogueData alchemistPointDialogue;
    [SerializeField] private DialogueData blacksmithPointDialogue;
    [SerializeField] private DialogueData campPointDialogue;

    [Header("Книга")]
    [Tooltip("Закрытая книга: активна во время вступления и экскурсии.")]
    [SerializeField] private GameObject closedBookObject;
    [Tooltip("Открытая книга: активна только на финальной точке чтения.")]
    [SerializeField] private GameObject openBookObject;

    [Header("Взаимодействие на четвёртой точке")]
    [SerializeField] private GameObject interactionPromptRoot;
    [SerializeField] private TMP_Text interactionPromptText;
    [Header("Передвижение")]
    [SerializeField, Min(0.05f)] private float stoppingDistance = 0.6f;
    [Tooltip("На каком расстоянии до точки заранее выключить анимацию ходьбы.")]
    [SerializeField, Min(0.1f)] private float animationStopDistance = 1.1f;
    [Tooltip("Расстояние, с которого агент начинает плавно замедляться перед точкой.")]
    [SerializeField, Min(0.2f)] private float slowDownDistance = 1.8f;
    /// <summary>
    /// Speed reached at the stopping distance; speed is interpolated linearly between this and the
    /// normal speed across the slow zone.
    /// </summary>
    [SerializeField, Min(0.05f)] private float minimumApproachSpeed = 0.65f;
    [Tooltip("Дополнительный поворот Тессы на финальной точке. Отрицательное значение поворачивает влево.")]
    [SerializeField, Range(-180f, 180f)] private float readingYawOffset = -35f;
    /// <summary>
    /// TickWaitingForPlayer uses at least 3.5, so values below 3.5 have no effect.
    /// </summary>
    [SerializeField, Min(0.1f)] private float playerDialogueDistance = 3.5f;
    [SerializeField, Min(0f)] private float arrivalDelay = 0.15f;
    /// <summary>
    /// When off, InitializeFromProgress neither resumes the tour nor starts the opening, and she
    /// stays in WaitingForIntro until StartOrResumeTutorial or PlayOpeningSequence is called.
    /// </summary>
    [SerializeField] private bool autoResumeTutorialIfIntroCompleted = true;
    [SerializeField] private string interactionPromptMessage = "Нажмите [E]";
    [SerializeField] private bool autoFindInteractionPrompt = true;
    /// <summary>
    /// Planar radius within which the reading-point prompt shows and the interact press is
    /// accepted. It is also drawn as a gizmo when the object is selected.
    /// </summary>
    [SerializeField, Min(0.1f)] private float readingInteractionRadius = 2.2f;

    [Header("Animator")]
    [SerializeField] private string walkingBoolName = "IsWalking";
    [SerializeField] private string readingBoolName = "IsReading";

    /// <summary>
    /// Fixed size 3, refilled from the serialized fields by CacheArrays in Awake and on every
    /// MoveToTourPoint call.
    /// </summary>
    private readonly Transform[] tourPoints = new Transform[3];
    private readonly DialogueData[] tourDialogues = new DialogueData[3];

    private ProgressManager progressManager;
    private Transform playerTransform;
    /// <summary>
    /// Single slot for the running opening, arrival or dialogue coroutine. HandleArrival and
    /// TickWaitingForPlayer start nothing while it is set, and each routine clears it itself before
    /// handing control on.
    /// </summary>
    private Coroutine activeRoutine;
    private System.Action openingCompletedCallback;
    /// <summary>
    /// -1 before the tour; 0–2 while heading to or standing at a tour stop; 3 while heading to or
    /// standing at the reading point.
    /// </summary>
    private int currentTourPointIndex = -1;
    private bool initialized;
    private bool animatorParametersCached;
    private bool hasWalkingParameter;
    private bool hasReadingParameter;
    /// <summary>
    /// Captured from the agent in Awake, with a minimum of 0.1. TickMovement lowers agent speed
    /// near a target, and this value restores it.
    /// </summary>
    private float normalAgentSpeed;
    /// <summary>
    /// Created lazily on the first reading interaction and destroyed in OnDestroy.
    /// </summary>
    private DialogueData builtInReadingDialogue;
    private DialogueUI sharedDialogueUI;
    /// <summary>
    /// Set only when manual movement is asked for without a target; TickMovement then does nothing
    /// until the next MoveTo clears it.
    /// </summary>
    private bool movementRouteBlocked;
    private bool manualMovementActive;
    private Vector3 manualMovementDestination;
    /// <summary>
    /// If the nearest NavMesh point to a target is farther than this on the plane, the agent route
    /// is refused and the scripted walk is used instead.
    /// </summary>
    private const float MaxTargetNavMeshOffset = 0.9f;
    private const float ArrivalRotationDuration = 0.35f;
    private const string DedicatedRunnerObjectName = "[TessaDialogueRunner]";

    public TessaGuideState State { get; private set; } = TessaGuideState.WaitingForIntro;
    /// <summary>
    /// True in every state except WaitingForIntro and Reading, so the opening dialogues and the
    /// walk to the reading point count as running.
    /// </summary>
    public bool IsTutorialRunning => State != TessaGuideState.WaitingForIntro && State != TessaGuideState.Reading;
    public bool IsDialogueRunning => dialogueRunner != null && dialogueRunner.IsRunning;
    /// <summary>
    /// Mirrors the transition and distance checks in TickReadingInteraction, but does not check
    /// whether a dialogue is already running.
    /// </summary>
    public bool CanUseReadingInteraction =>
        State == TessaGuideState.Reading &&
        !SceneTransitionTrigger.HasActiveInteractiveTransition &&
        playerTransform != null &&
        GetPlanarDistance(transform.position, playerTransform.position) <= readingInteractionRadius;
    /// <summary>
    /// Infinity when no player has been found, so any distance comparison against it fails.
    /// </summary>
    public float PlayerPlanarDistance => playerTransform == null
        ? float.PositiveInfinity
        : GetPlanarDistance(transform.position, playerTransform.position);

    /// <summary>
    /// Saves the canonical position of every active guide found in the loaded scenes;
    /// FindObjectsByType without an inactive flag skips inactive objects.
    /// </summary>
    public static void CaptureActivePositionIfPresent()
    {
        foreach (TessaHubGuide guide in Object.FindObjectsByType<TessaHubGuide>(FindObjectsSortMode.None))
        {
            guide?.CaptureCurrentPositionToProgress();
        }
    }

    /// <summary>
    /// Stores the reading point position once reading, heading there, or after the tour is done;
    /// otherwise stores her current position.
    /// </summary>
    public void CaptureCurrentPositionToProgress()
    {
        if (progressManager == null)
        {
            progressManager = ProgressManager.EnsureInstance();
        }

        progressManager.SetTessaPosition(GetCanonicalSavedPosition());
    }

    /// <summary>
    /// Editor callback on adding or resetting the component, so the inspector fields are
    /// pre-filled.
    /// </summary>
    private void Reset()
    {
        ResolveReferences();
    }

    /// <summary>
    /// The quest giver is disabled first so only this guide's interaction remains on the object.
    /// The remaining steps leave her idle with the closed book until progress is applied in Start.
    /// </summary>
    private void Awake()
    {
        DisableAccidentalAlchemistQuestGiver();
        ResolveReferences();
        EnsureDedicatedDialogueRunner();
        CacheArrays();
        ResolvePromptReferences();
        HidePrompt();
        SetWalking(false);
        SetReading(false);
        SetBookReadingState(false);

        if (navMeshAgent != null)
        {
            normalAgentSpeed = Mathf.Max(0.1f, navMeshAgent.speed);
        }
    }

    /// <summary>
    /// Because Start is a coroutine, InitializeFromProgress runs on the next frame, after every
    /// other scene object's Awake and Start.
    /// </summary>
    private IEnumerator Start()
    {
        // Дать другим объектам сцены один кадр на готовность.
        yield return null;
        InitializeFromProgress();
    }

    /// <summary>
    /// Runs every frame: the block below snaps her back to the final point whenever the completion
    /// flag is set and she is elsewhere. MovingToReadingPoint is excluded because
    /// FinishTutorialAndMoveToReadingPoint sets the flag before she walks; without that exclusion
    /// the walk would end in a teleport on the next frame.
    /// </summary>
    private void Update()
    {
        ResolvePlayer();

        // Если обучение уже пройдено, Тесса возвращается на точку чтения,
        // как только не идёт диалог.
        if (progressManager != null &&
            progressManager.HubTutorialCompleted &&
            State != TessaGuideState.Reading &&
            State != TessaGuideState.MovingToReadingPoint &&
            (dialogueRunner == null || !dialogueRunner.IsRunning))
        {
            PlaceAtFinalPoint();
        }

        // States not listed here (such as WaitingForIntro, OpeningDialogue and TourPointDialogue)
        // hide the prompt every frame.
        switch (State)
        {
            case TessaGuideState.MovingToTourPoint:
            case TessaGuideState.MovingToReadingPoint:
                TickMovement();
                break;
            case TessaGuideState.WaitingForPlayer:
                TickWaitingForPlayer();
                break;
            case TessaGuideState.Reading:
                TickReadingInteraction();
                break;
            default:
                HidePrompt();
                break;
        }
    }

    /// <summary>
    /// Guarded to run once. The order is: load the save if the scene started directly; a completed
    /// tour teleports her; a finished opening resumes the saved step; a finished game intro starts
    /// the opening. Otherwise she waits for an outside call.
    /// </summary>
    private void InitializeFromProgress()
    {
        if (initialized)
        {
            return;
        }

        initialized = true;
        progressManager = ProgressManager.EnsureInstance();
        LoadSavedProgressForDirectSceneStart();

        if (progressManager.HubTutorialCompleted)
        {
            PlaceAtFinalPoint();
            return;
        }

        State = TessaGuideState.WaitingForIntro;

        // Если вступление Тессы уже пройдено, тур продолжается с сохранённого шага.
        if (progressManager.TessaOpeningCompleted && autoResumeTutorialIfIntroCompleted)
        {
            ResumeTutorialFromProgress();
        }
        else if (progressManager.IntroCompleted && autoResumeTutorialIfIntroCompleted)
        {
            // Вступление игры пройдено, а вступление Тессы — ещё нет: запускаем его.
            PlayOpeningSequence();
        }
    }

    /// <summary>
    /// Loads only when no save was loaded this session and a save file exists, so entering the
    /// scene normally never reloads over current progress.
    /// </summary>
    private void LoadSavedProgressForDirectSceneStart()
    {
        // Если сцену запустили напрямую, сохранение ещё могло не быть загружено.
        // Тессе нужно применить TessaPosition и TessaTutorialStep до выбора
        // финальной точки.
        if (progressManager == null || progressManager.LoadedSaveThisSession || !progressManager.HasSaveFile)
        {
            return;
        }

        progressManager.LoadGame();
    }

    /// <summary>
    /// With the tour already done, the callback runs at once. If an opening or any other routine is
    /// active, the call returns and the new callback is neither stored nor invoked. Otherwise the
    /// callback fires once after both opening dialogues.
    /// </summary>
    public void PlayOpeningSequence(System.Action onOpeningCompleted = null)
    {
        if (progressManager == null)
        {
            progressManager = ProgressManager.EnsureInstance();
        }

        if (progressManager.HubTutorialCompleted)
        {
            PlaceAtFinalPoint();
            onOpeningCompleted?.Invoke();
            return;
        }

        if (activeRoutine != null || State == TessaGuideState.OpeningDialogue)
        {
            return;
        }

        openingCompletedCallback = onOpeningCompleted;
        activeRoutine = StartCoroutine(OpeningSequenceRoutine());
    }

    /// <summary>
    /// Picks the entry point from the progress flags in the same order as InitializeFromProgress,
    /// ignoring autoResumeTutorialIfIntroCompleted.
    /// </summary>
    [ContextMenu("Tessa/Start Or Resume Tutorial")]
    public void StartOrResumeTutorial()
    {
        if (progressManager == null)
        {
            progressManager = ProgressManager.EnsureInstance();
        }

        if (progressManager.HubTutorialCompleted)
        {
            PlaceAtFinalPoint();
        }
        else if (progressManager.TessaOpeningCompleted)
        {
            ResumeTutorialFromProgress();
        }
        else
        {
            PlayOpeningSequence();
        }
    }

    /// <summary>
    /// Stops whatever routine is running, then maps the saved step. Below 0 replays the opening; 3
    /// or more heads to the reading point; 0–2 walks to that stop. For example, step 1 walks to
    /// blacksmithPoint and then waits for the player there.
    /// </summary>
    private void ResumeTutorialFromProgress()
    {
        StopActiveRoutine();
        HidePrompt();

        if (progressManager == null)
        {
            progressManager = ProgressManager.EnsureInstance();
        }

        if (progressManager.HubTutorialCompleted)
        {
            PlaceAtFinalPoint();
            return;
        }

        int savedStep = progressManager.TessaTutorialStep;
        if (savedStep < 0)
        {
            PlayOpeningSequence();
        }
        else if (savedStep >= 3)
        {
            FinishTutorialAndMoveToReadingPoint();
        }
        else
        {
            MoveToTourPoint(savedStep);
        }
    }

    [ContextMenu("Tessa/Place At Final Reading Point")]
    public void PlaceAtFinalPoint()
    {
        StopActiveRoutine();
        HidePrompt();

        // Прямой перенос после загрузки допускается: это восстановление сцены,
        // а не игровой просчёт шагов экскурсии.
        manualMovementActive = false;
        movementRouteBlocked = false;

        if (navMeshAgent != null && navMeshAgent.enabled && navMeshAgent.isOnNavMesh)
        {
            navMeshAgent.updatePosition = true;
            navMeshAgent.updateRotation = true;
            navMeshAgent.isStopped = true;
            navMeshAgent.ResetPath();
        }

        if (readingPoint != null)
        {
            // Warp is tried only on a ready agent; if it is skipped or returns false, the
            // transform is moved directly.
            bool warped = navMeshAgent == null || !navMeshAgent.enabled || !navMeshAgent.isOnNavMesh
                ? false
                : navMeshAgent.Warp(readingPoint.position);

            if (!warped)
            {
                transform.position = readingPoint.position;
            }

            transform.rotation = GetReadingRotation();
        }
        else if (progressManager != null && progressManager.TryGetTessaPosition(out Vector3 savedPosition))
        {
            bool warped = navMeshAgent == null || !navMeshAgent.enabled || !navMeshAgent.isOnNavMesh
                ? false
                : navMeshAgent.Warp(savedPosition);

            if (!warped)
            {
                transform.position = savedPosition;
            }

            transform.rotation = GetReadingRotation();
        }

        currentTourPointIndex = 3;
        State = TessaGuideState.Reading;
        SetWalking(false);
        SetReading(true);
        SetBookReadingState(true);
        CaptureCurrentPositionToProgress();
    }

    /// <summary>
    /// Runs both opening dialogues, waits one more frame, clears the player's story locks, then
    /// marks the opening done. The callback is taken out of the field before it is invoked, so it
    /// fires once. activeRoutine is cleared before MoveToTourPoint because a missing point triggers
    /// HandleArrival at once, which needs the slot free.
    /// </summary>
    private IEnumerator OpeningSequenceRoutine()
    {
        State = TessaGuideState.OpeningDialogue;
        SetWalking(false);
        SetReading(false);
        SetBookReadingState(false);

        yield return RunDialogue(openingDialogue);
        yield return RunDialogue(controlsMessage);
        yield return null;

        RestorePlayerControlAfterOpening();

        if (progressManager == null)
        {
            progressManager = ProgressManager.EnsureInstance();
        }

        progressManager.MarkTessaOpeningCompleted();
        System.Action callback = openingCompletedCallback;
        openingCompletedCallback = null;
        callback?.Invoke();
        activeRoutine = null;
        MoveToTourPoint(0);
    }

    /// <summary>
    /// The step is saved before the walk begins, so a reload mid-walk resumes walking to the same
    /// stop. An index outside 0–2 goes straight to the reading point.
    /// </summary>
    private void MoveToTourPoint(int index)
    {
        CacheArrays();

        if (index < 0 || index >= tourPoints.Length)
        {
            FinishTutorialAndMoveToReadingPoint();
            return;
        }

        currentTourPointIndex = index;
        if (progressManager == null)
        {
            progressManager = ProgressManager.EnsureInstance();
        }

        progressManager.SetTessaTutorialStep(index);
        State = TessaGuideState.MovingToTourPoint;
        SetReading(false);
        SetBookReadingState(false);
        SetWalking(true);
        HidePrompt();

        MoveTo(tourPoints[index]);
    }

    /// <summary>
    /// Step 3 and the completion flag are saved before she walks. A reload during the walk
    /// therefore places her directly at the reading point through InitializeFromProgress.
    /// </summary>
    private void FinishTutorialAndMoveToReadingPoint()
    {
        if (progressManager == null)
        {
            progressManager = ProgressManager.EnsureInstance();
        }

        progressManager.SetTessaTutorialStep(3);
        progressManager.MarkHubTutorialCompleted();
        currentTourPointIndex = 3;
        State = TessaGuideState.MovingToReadingPoint;
        SetReading(false);
        SetBookReadingState(false);
        SetWalking(true);
        MoveTo(readingPoint);
    }

    /// <summary>
    /// A missing target counts as arriving where she stands. If no NavMesh route can be prepared,
    /// or the agent rejects the destination, the scripted walk is used instead. The walking bool
    /// starts on only if the target is farther than animationStopDistance.
    /// </summary>
    private void MoveTo(Transform targetPoint)
    {
        movementRouteBlocked = false;
        manualMovementActive = false;

        if (targetPoint == null)
        {
            HandleArrival();
            return;
        }

        if (!TryPrepareAgentForMovement(targetPoint, out Vector3 destination))
        {
            Debug.LogWarning(
                $"TessaHubGuide: cannot build a NavMesh route to '{targetPoint.name}'. " +
                "Falling back to direct walking instead of teleporting.",
                this);
            BeginManualMovement(targetPoint);
            return;
        }

        navMeshAgent.updatePosition = true;
        navMeshAgent.updateRotation = true;
        float pointStoppingDistance = targetPoint == readingPoint ? 0.08f : stoppingDistance;
        navMeshAgent.stoppingDistance = Mathf.Max(0.05f, pointStoppingDistance);
        navMeshAgent.autoBraking = true;
        navMeshAgent.isStopped = false;

        if (normalAgentSpeed <= 0f)
        {
            normalAgentSpeed = Mathf.Max(0.1f, navMeshAgent.speed);
        }

        navMeshAgent.speed = normalAgentSpeed;
        SetWalking(GetPlanarDistance(transform.position, destination) > animationStopDistance);

        if (!navMeshAgent.SetDestination(destination))
        {
            Debug.LogWarning(
                $"TessaHubGuide: NavMeshAgent rejected destination '{targetPoint.name}'. " +
                "Falling back to direct walking instead of teleporting.",
                this);
            BeginManualMovement(targetPoint);
        }
    }

    /// <summary>
    /// The agent stops driving position and rotation, so TickManualMovement can move the transform
    /// itself. Speed falls back to 2 when there is neither a stored speed nor an agent. A null
    /// target leaves her standing, with movement blocked.
    /// </summary>
    private void BeginManualMovement(Transform targetPoint)
    {
        if (targetPoint == null)
        {
            movementRouteBlocked = true;
            SetWalking(false);
            return;
        }

        ResetAgentPathIfReady();

        // Если маршрут по NavMesh недоступен, движение берёт на себя скрипт,
        // чтобы Тесса не телепортировалась. Агент не управляет позицией и поворотом.
        if (navMeshAgent != null)
        {
            navMeshAgent.updatePosition = false;
            navMeshAgent.updateRotation = false;
        }

        if (normalAgentSpeed <= 0f)
        {
            normalAgentSpeed = navMeshAgent != null
                ? Mathf.Max(0.1f, navMeshAgent.speed)
                : 2f;
        }

        manualMovementDestination = targetPoint.position;
        manualMovementActive = true;
        movementRouteBlocked = false;
        SetWalking(GetPlanarDistance(transform.position, manualMovementDestination) > animationStopDistance);
    }

    /// <summary>
    /// Stops and clears the path only when the agent can accept those calls, that is when it is
    /// enabled and placed on the NavMesh.
    /// </summary>
    private void ResetAgentPathIfReady()
    {
        if (navMeshAgent == null || !navMeshAgent.enabled || !navMeshAgent.isOnNavMesh)
        {
            return;
        }

        navMeshAgent.isStopped = true;
        navMeshAgent.ResetPath();
    }

    /// <summary>
    /// Enables the agent and, if it is off the mesh, warps it to the nearest sampled point near
    /// her. If target sampling fails entirely, the raw target position is returned with true. A
    /// sampled point more than 0.9 from the target returns false. For example, a target 1.5 from
    /// the mesh is walked to by script instead.
    /// </summary>
    private bool TryPrepareAgentForMovement(Transform targetPoint, out Vector3 destination)
    {
        destination = targetPoint != null ? targetPoint.position : transform.position;

        if (targetPoint == null || navMeshAgent == null)
        {
            return false;
        }

        if (!navMeshAgent.enabled)
        {
            navMeshAgent.enabled = true;
        }

        if (!navMeshAgent.isOnNavMesh)
        {
            if (!TrySampleNavMesh(transform.position, out Vector3 sampledStart))
            {
                return false;
            }

            navMeshAgent.Warp(sampledStart);
        }

        if (!navMeshAgent.isOnNavMesh)
        {
            return false;
        }

        if (TrySampleNavMesh(targetPoint.position, out Vector3 sampledDestination))
        {
            if (GetPlanarDistance(targetPoint.position, sampledDestination) >
                Mathf.Max(0.1f, MaxTargetNavMeshOffset))
            {
                return false;
            }

            destination = sampledDestination;
        }

        return true;
    }

    /// <summary>
    /// Tries a 2-unit radius in the agent's area mask first, then widens to 6 units across all
    /// areas. On failure the input position is returned unchanged.
    /// </summary>
    private bool TrySampleNavMesh(Vector3 position, out Vector3 sampledPosition)
    {
        int areaMask = navMeshAgent != null ? navMeshAgent.areaMask : NavMesh.AllAreas;
        if (NavMesh.SamplePosition(position, out NavMeshHit hit, 2f, areaMask) ||
            NavMesh.SamplePosition(position, out hit, 6f, NavMesh.AllAreas))
        {
            sampledPosition = hit.position;
            return true;
        }

        sampledPosition = position;
        return false;
    }

    /// <summary>
    /// Manual walking takes priority. If the agent stops being usable mid-walk, she switches to
    /// manual movement toward the point for the current index. pathPending frames are skipped
    /// because remainingDistance is not yet valid. For example, with stopping distance 0.6,
    /// slowDownDistance 1.8, normal speed 3.5 and minimum 0.65, a remaining distance of 1.2 gives t
    /// = 0.5 and a speed of 2.075.
    /// </summary>
    private void TickMovement()
    {
        if (manualMovementActive)
        {
            TickManualMovement();
            return;
        }

        if (movementRouteBlocked)
        {
            return;
        }

        if (navMeshAgent == null || !navMeshAgent.enabled || !navMeshAgent.isOnNavMesh)
        {
            Debug.LogWarning(
                "TessaHubGuide: NavMeshAgent is not ready during movement. " +
                "Falling back to direct walking instead of skipping the tour step.",
                this);
            BeginManualMovement(
                currentTourPointIndex == 3
                    ? readingPoint
                    : currentTourPointIndex >= 0 && currentTourPointIndex < tourPoints.Length
                        ? tourPoints[currentTourPointIndex]
                        : null);
            return;
        }

        if (navMeshAgent.pathPending)
        {
            return;
        }

        float remaining = navMeshAgent.remainingDistance;
        float slowStart = Mathf.Max(slowDownDistance, navMeshAgent.stoppingDistance + 0.2f);

        if (remaining <= slowStart)
        {
            float t = Mathf.InverseLerp(navMeshAgent.stoppingDistance, slowStart, remaining);
            navMeshAgent.speed = Mathf.Lerp(
                Mathf.Max(0.05f, minimumApproachSpeed),
                Mathf.Max(0.1f, normalAgentSpeed),
                t);
        }
        else
        {
            navMeshAgent.speed = Mathf.Max(0.1f, normalAgentSpeed);
        }

        // Анимация ходьбы включается только когда агент действительно движется
        // и ещё не подошёл к точке.
        float walkingStopDistance = Mathf.Max(animationStopDistance, navMeshAgent.stoppingDistance + 0.2f);
        // A velocity square of 0.01 means moving faster than 0.1 units per second, so a blocked or
        // braking agent does not play the walk cycle.
        bool shouldWalk = remaining > walkingStopDistance && navMeshAgent.velocity.sqrMagnitude > 0.01f;
        SetWalking(shouldWalk);

        // Небольшое остаточное расстояние до точки считается прибытием.
        float arrivalDistance = Mathf.Max(0.08f, navMeshAgent.stoppingDistance + 0.06f);
        // The arrival threshold is 0.66 for tour points at the default stopping distance and 0.14
        // at the reading point. HandleArrival is called every frame inside it, but starts its
        // routine only once.
        if (remaining > arrivalDistance)
        {
            return;
        }

        HandleArrival();
    }

    /// <summary>
    /// Arrival is judged on the plane within 0.08, while MoveTowards moves in full 3D at the stored
    /// speed, turning to face the flattened step. On arrival the agent is warped to her position
    /// and given back control, since it did not follow her while updatePosition was off.
    /// </summary>
    private void TickManualMovement()
    {
        const float ManualArrivalDistance = 0.08f;
        Vector3 currentPosition = transform.position;
        Vector3 currentPlanarPosition = currentPosition;
        Vector3 destinationPlanarPosition = manualMovementDestination;
        currentPlanarPosition.y = 0f;
        destinationPlanarPosition.y = 0f;

        float remaining = Vector3.Distance(currentPlanarPosition, destinationPlanarPosition);
        if (remaining <= ManualArrivalDistance)
        {
            manualMovementActive = false;
            SetWalking(false);

            if (navMeshAgent != null)
            {
                if (navMeshAgent.enabled && navMeshAgent.isOnNavMesh)
                {
                    navMeshAgent.Warp(transform.position);
                }

                navMeshAgent.updatePosition = true;
                navMeshAgent.updateRotation = true;
            }

            HandleArrival();
            return;
        }

        float moveSpeed = Mathf.Max(0.1f, normalAgentSpeed);
        Vector3 nextPosition = Vector3.MoveTowards(
            currentPosition,
            manualMovementDestination,
            moveSpeed * Time.deltaTime);

        Vector3 stepDirection = nextPosition - currentPosition;
        transform.position = nextPosition;

        Vector3 turnDirection = stepDirection;
        turnDirection.y = 0f;
        if (turnDirection.sqrMagnitude > 0.0001f)
        {
            transform.rotation = Quaternion.LookRotation(turnDirection.normalized, Vector3.up);
        }

        SetWalking(remaining > animationStopDistance);
    }


    /// <summary>
    /// While any routine holds the slot, repeated arrival calls are ignored.
    /// </summary>
    private void HandleArrival()
    {
        if (activeRoutine != null)
        {
            return;
        }

        activeRoutine = StartCoroutine(ArrivalRoutine());
    }

    /// <summary>
    /// Stops the agent and restores the speed lowered in the slow zone, then waits arrivalDelay. At
    /// the reading point she turns to the reading rotation, enters Reading and saves her position.
    /// At a tour stop she turns to the point's rotation. activeRoutine is cleared before
    /// WaitingForPlayer so the next Update can start the stop's dialogue.
    /// </summary>
    private IEnumerator ArrivalRoutine()
    {
        if (navMeshAgent != null && navMeshAgent.enabled && navMeshAgent.isOnNavMesh)
        {
            navMeshAgent.isStopped = true;
            navMeshAgent.ResetPath();
            if (normalAgentSpeed > 0f)
            {
                navMeshAgent.speed = normalAgentSpeed;
            }
        }

        SetWalking(false);

        if (arrivalDelay > 0f)
        {
            yield return new WaitForSeconds(arrivalDelay);
        }

        if (State == TessaGuideState.MovingToReadingPoint)
        {
            if (readingPoint != null)
            {
                yield return RotateTo(GetReadingRotation());
            }

            State = TessaGuideState.Reading;
            SetReading(true);
            SetBookReadingState(true);
            CaptureCurrentPositionToProgress();
            activeRoutine = null;
            yield break;
        }

        Transform arrivedPoint = currentTourPointIndex >= 0 && currentTourPointIndex < tourPoints.Length
            ? tourPoints[currentTourPointIndex]
            : null;

        if (arrivedPoint != null)
        {
            yield return RotateTo(arrivedPoint.rotation);
        }

        activeRoutine = null;
        SetBookReadingState(false);
        State = TessaGuideState.WaitingForPlayer;
    }

    /// <summary>
    /// Acts only at tour stops 0–2 when no routine or dialogue is running. For example, with
    /// playerDialogueDistance 2 the trigger distance is still 3.5.
    /// </summary>
    private void TickWaitingForPlayer()
    {
        if (activeRoutine != null ||
            playerTransform == null ||
            currentTourPointIndex < 0 ||
            currentTourPointIndex >= 3)
        {
            return;
        }

        if (dialogueRunner != null && dialogueRunner.IsRunning)
        {
            return;
        }

        float triggerDistance = Mathf.Max(3.5f, playerDialogueDistance);
        if (GetPlanarDistance(transform.position, playerTransform.position) > triggerDistance)
        {
            return;
        }

        DialogueData dialogue = tourDialogues[currentTourPointIndex];
        activeRoutine = StartCoroutine(TourPointDialogueRoutine(dialogue));
    }

    /// <summary>
    /// After the dialogue, stop 2 leads to the reading point and stops 0 and 1 lead to the next
    /// stop. activeRoutine is freed first so an arrival started by that move can run.
    /// </summary>
    private IEnumerator TourPointDialogueRoutine(DialogueData dialogue)
    {
        State = TessaGuideState.TourPointDialogue;
        SetWalking(false);
        SetReading(false);
        SetBookReadingState(false);

        yield return RunDialogue(dialogue);

        activeRoutine = null;
        if (currentTourPointIndex >= 2)
        {
            FinishTutorialAndMoveToReadingPoint();
        }
        else
        {
            MoveToTourPoint(currentTourPointIndex + 1);
        }
    }

    /// <summary>
    /// Reasserts idle-reading animation and the open book every frame. While the player is close,
    /// with no transition or dialogue running, she registers as a candidate, shows the prompt and
    /// tries to consume the interact press. A consumed press starts the reading dialogue with no
    /// completion callback, and she stays in Reading.
    /// </summary>
    private void TickReadingInteraction()
    {
        SetWalking(false);
        SetReading(true);
        SetBookReadingState(true);

        // Во время перехода между сценами диалог не запускается.
        if (SceneTransitionTrigger.HasActiveInteractiveTransition)
        {
            HidePrompt();
            return;
        }

        bool playerClose = playerTransform != null &&
                           GetPlanarDistance(transform.position, playerTransform.position) <= readingInteractionRadius &&
                           (dialogueRunner == null || !dialogueRunner.IsRunning);

        if (playerClose)
        {
            InteractionInputArbiter.RegisterCandidate(this, InteractionPriority, PlayerPlanarDistance);
        }

        SetPromptVisible(playerClose);
        if (!playerClose || playerInputReader == null ||
            !InteractionInputArbiter.TryConsumeInteract(
                this,
                InteractionPriority,
                PlayerPlanarDistance,
                playerInputReader))
        {
            return;
        }

            HidePrompt();
            EnsureDedicatedDialogueRunner();
            if (dialogueRunner == null)
            {
                Debug.LogError("TessaHubGuide: не удалось создать отдельный DialogueRunner Тессы.", this);
                return;
            }

            DialogueData dialogue = GetReadingDialogue();
            if (!dialogueRunner.TryStartDialogue(dialogue, this, null))
            {
                Debug.LogWarning(
                    $"TessaHubGuide: отдельный DialogueRunner занят диалогом '{dialogueRunner.CurrentDialogue?.DialogueId ?? "<null>"}'.",
                    this);
            }
        }

    /// <summary>
    /// Built once with two fixed lines and reused for every later interaction.
    /// </summary>
    private DialogueData GetReadingDialogue()
    {
        if (builtInReadingDialogue == null)
        {
            builtInReadingDialogue = DialogueData.CreateRuntime(
                "tessa_reading_repeat_runtime",
                "Тесса",
                showSpeaker: true,
                shouldBlockPlayer: true,
                "Не обращай на меня внимания. Я веду учёт ингредиентов и оборудования.",
                "После твоего появления Зельевар почему-то попросил перепроверить всё дважды.");
        }

        return builtInReadingDialogue;
    }


    /// <summary>
    /// While she walks to or stands at the reading point, or after the tour is done, the reading
    /// point position is returned, so a save never records a spot part-way along that walk.
    /// </summary>
    private Vector3 GetCanonicalSavedPosition()
    {
        if (progressManager == null)
        {
            progressManager = ProgressManager.EnsureInstance();
        }

        if (readingPoint != null &&
            (State == TessaGuideState.Reading ||
             State == TessaGuideState.MovingToReadingPoint ||
             (progressManager != null && progressManager.HubTutorialCompleted)))
        {
            return readingPoint.position;
        }

        return transform.position;
    }

    /// <summary>
    /// The offset is multiplied on the right, so it turns her about the point's own up axis rather
    /// than world up.
    /// </summary>
    private Quaternion GetReadingRotation()
    {
        Quaternion baseRotation = readingPoint != null ? readingPoint.rotation : transform.rotation;
        return baseRotation * Quaternion.Euler(0f, readingYawOffset, 0f);
    }

    /// <summary>
    /// Slerps from the starting rotation over 0.35 seconds of frame time, then sets the target
    /// exactly so the last frame's fraction leaves no residual angle.
    /// </summary>
    private IEnumerator RotateTo(Quaternion targetRotation)
    {
        float duration = Mathf.Max(0.01f, ArrivalRotationDuration);
        Quaternion startRotation = transform.rotation;
        float elapsed = 0f;

        while (elapsed < duration)
        {
            elapsed += Time.deltaTime;
            float t = Mathf.Clamp01(elapsed / duration);
            transform.rotation = Quaternion.Slerp(startRotation, targetRotation, t);
            yield return null;
        }

        transform.rotation = targetRotation;
    }

    /// <summary>
    /// When both fields hold the same object, only the open-book branch applies, so that object is
    /// active exactly while reading.
    /// </summary>
    private void SetBookReadingState(bool reading)
    {
        if (closedBookObject != null && closedBookObject != openBookObject)
        {
            closedBookObject.SetActive(!reading);
        }

        if (openBookObject != null)
        {
            openBookObject.SetActive(reading);
        }
    }

    /// <summary>
    /// Checks the runner before EnsureDedicatedDialogueRunner replaces it. If the runner refuses to
    /// start the dialogue, the routine returns at once and the sequence moves on without showing
    /// it. Otherwise it waits until the completion callback fires or the runner stops running.
    /// </summary>
    private IEnumerator RunDialogue(DialogueData dialogue)
    {
        if (dialogue == null || dialogueRunner == null)
        {
            yield break;
        }

        EnsureDedicatedDialogueRunner();
        bool completed = false;
        if (!dialogueRunner.TryStartDialogue(dialogue, this, () => completed = true))
        {
            yield break;
        }

        while (!completed && dialogueRunner.IsRunning)
        {
            yield return null;
        }
    }

    /// <summary>
    /// Searches this object and all children, inactive ones included, disabling each enabled quest
    /// giver and logging one warning per component.
    /// </summary>
    private void DisableAccidentalAlchemistQuestGiver()
    {
        AlchemistQuestGiver[] givers = GetComponentsInChildren<AlchemistQuestGiver>(true);
        for (int i = 0; i < givers.Length; i++)
        {
            AlchemistQuestGiver giver = givers[i];
            if (giver == null || !giver.enabled)
            {
                continue;
            }

            giver.enabled = false;
            Debug.LogWarning(
                "На объекте Тессы найден AlchemistQuestGiver. Компонент автоматически отключён, " +
                "чтобы взаимодействие запускало только диалог Тессы.",
                giver);
        }
    }

    /// <summary>
    /// Fills only the fields that are still empty, then makes sure the dedicated runner exists and
    /// is configured with what was found.
    /// </summary>
    private void ResolveReferences()
    {
        ResolvePromptReferences();

        if (sharedDialogueUI == null)
        {
            sharedDialogueUI = Object.FindFirstObjectByType<DialogueUI>();
        }

        if (playerInputReader == null)
        {
            playerInputReader = Object.FindFirstObjectByType<PlayerInputReader>();
        }

        if (playerStoryLock == null)
        {
            playerStoryLock = Object.FindFirstObjectByType<PlayerStoryLock>();
        }

        if (navMeshAgent == null)
        {
            navMeshAgent = GetComponent<NavMeshAgent>();
        }

        if (animator == null)
        {
            animator = GetComponentInChildren<Animator>(true);
        }

        ResolveBookReferencesByName();
        ResolvePlayer();
        EnsureDedicatedDialogueRunner();
    }

    /// <summary>
    /// Scores every TMP text in this scene, inactive ones included, by its lowercase name plus
    /// text. "[e]" adds 30, the listed press words add 15, interact or prompt words add 8, and save
    /// words subtract 10. For example, an object named InteractPrompt with text "Нажмите [E]"
    /// scores 53. The first highest score wins, and a best score of 0 or less assigns nothing.
    /// Until both fields are set, each call repeats the search.
    /// </summary>
    private void ResolvePromptReferences()
    {
        if (!autoFindInteractionPrompt ||
            (interactionPromptRoot != null && interactionPromptText != null))
        {
            return;
        }

        TMP_Text[] texts = Object.FindObjectsByType<TMP_Text>(
            FindObjectsInactive.Include,
            FindObjectsSortMode.None);
        TMP_Text bestText = null;
        int bestScore = int.MinValue;

        for (int i = 0; i < texts.Length; i++)
        {
            TMP_Text candidate = texts[i];
            if (candidate == null ||
                candidate.gameObject.scene != gameObject.scene)
            {
                continue;
            }

            string label = (candidate.name + " " + candidate.text).ToLowerInvariant();
            int score = 0;
            if (label.Contains("[e]")) score += 30;
            if (label.Contains("нажмите") || label.Contains("РЅР°Р¶РјРёС‚Рµ")) score += 15;
            if (label.Contains("interact") || label.Contains("prompt") || label.Contains("подсказ")) score += 8;
            if (label.Contains("save") || label.Contains("сохран")) score -= 10;

            if (score > bestScore)
            {
                bestScore = score;
                bestText = candidate;
            }
        }

        if (bestText == null || bestScore <= 0)
        {
            return;
        }

        interactionPromptText = bestText;
        if (interactionPromptRoot == null)
        {
            interactionPromptRoot = ResolveBestPromptRoot(bestText.transform);
        }
    }

    /// <summary>
    /// Checks the text's own object and up to three ancestors for a name containing prompt or
    /// interact words. Without a match, the text's own object becomes the root.
    /// </summary>
    private static GameObject ResolveBestPromptRoot(Transform textTransform)
    {
        if (textTransform == null)
        {
            return null;
        }

        Transform current = textTransform;
        for (int depth = 0; depth < 4 && current != null; depth++)
        {
            string name = current.name.ToLowerInvariant();
            if (name.Contains("prompt") || name.Contains("interact") || name.Contains("подсказ") || name.Contains("РїРѕРґСЃРєР°Р·"))
            {
                return current.gameObject;
            }

            current = current.parent;
        }

        return textTransform.gameObject;
    }

    /// <summary>
    /// Reuses the named child if present, adds a DialogueRunner if missing, and reconfigures it on
    /// every call with the current input reader, story lock and UI. This keeps her dialogues off
    /// any other runner in the scene.
    /// </summary>
    private void EnsureDedicatedDialogueRunner()
    {
        Transform existing = transform.Find(DedicatedRunnerObjectName);
        GameObject runnerObject;
        if (existing == null)
        {
            runnerObject = new GameObject(DedicatedRunnerObjectName);
            runnerObject.transform.SetParent(transform, false);
        }
        else
        {
            runnerObject = existing.gameObject;
        }

        DialogueRunner runner = runnerObject.GetComponent<DialogueRunner>();
        if (runner == null)
        {
            runner = runnerObject.AddComponent<DialogueRunner>();
        }

        if (sharedDialogueUI == null)
        {
            sharedDialogueUI = Object.FindFirstObjectByType<DialogueUI>();
        }

        if (playerInputReader == null)
        {
            playerInputReader = Object.FindFirstObjectByType<PlayerInputReader>();
        }

        if (playerStoryLock == null)
        {
            playerStoryLock = Object.FindFirstObjectByType<PlayerStoryLock>();
        }

        runner.Configure(playerInputReader, playerStoryLock, sharedDialogueUI);
        dialogueRunner = runner;
    }

    /// <summary>
    /// Only children whose lowercase, space-free name contains a book word are considered. Open
    /// words are tested before closed words, and each field takes the first match in hierarchy
    /// order.
    /// </summary>
    private void ResolveBookReferencesByName()
    {
        if (closedBookObject != null && openBookObject != null)
        {
            return;
        }

        Transform[] transforms = GetComponentsInChildren<Transform>(true);
        for (int i = 0; i < transforms.Length; i++)
        {
            Transform candidate = transforms[i];
            if (candidate == null || candidate == transform)
            {
                continue;
            }

            string name = candidate.name.ToLowerInvariant().Replace(" ", string.Empty);
            if (!name.Contains("book") && !name.Contains("книг"))
            {
                continue;
            }

            if (openBookObject == null && (name.Contains("open") || name.Contains("opened") || name.Contains("открыт")))
            {
                openBookObject = candidate.gameObject;
            }
            else if (closedBookObject == null && (name.Contains("closed") || name.Contains("close") || name.Contains("закрыт")))
            {
                closedBookObject = candidate.gameObject;
            }
        }
    }

    /// <summary>
    /// The player is taken to be the object carrying the PlayerInputReader; the scene search runs
    /// only while the reader is still missing.
    /// </summary>
    private void ResolvePlayer()
    {
        if (playerInputReader == null)
        {
            playerInputReader = Object.FindFirstObjectByType<PlayerInputReader>();
        }

        if (playerInputReader != null)
        {
            playerTransform = playerInputReader.transform;
        }
    }

    /// <summary>
    /// Clears the story locks once both opening dialogues have finished.
    /// </summary>
    private void RestorePlayerControlAfterOpening()
    {
        if (playerStoryLock == null)
        {
            playerStoryLock = Object.FindFirstObjectByType<PlayerStoryLock>();
        }

        if (playerStoryLock != null)
        {
            playerStoryLock.ClearLocks();
        }
    }

    /// <summary>
    /// Ignores height: (0,0,0) and (3,5,4) are 5 apart.
    /// </summary>
    private static float GetPlanarDistance(Vector3 first, Vector3 second)
    {
        first.y = 0f;
        second.y = 0f;
        return Vector3.Distance(first, second);
    }

    /// <summary>
    /// Fixes index order 0 alchemist, 1 blacksmith, 2 camp, matching the saved tutorial step.
    /// </summary>
    private void CacheArrays()
    {
        tourPoints[0] = alchemistPoint;
        tourPoints[1] = blacksmithPoint;
        tourPoints[2] = campPoint;

        tourDialogues[0] = alchemistPointDialogue;
        tourDialogues[1] = blacksmithPointDialogue;
        tourDialogues[2] = campPointDialogue;
    }

    /// <summary>
    /// The cached flag is set only once an animator exists, so a missing animator is retried on the
    /// next call. Parameters are checked once, and only bool types count.
    /// </summary>
    private void CacheAnimatorParameters()
    {
        if (animatorParametersCached || animator == null)
        {
            return;
        }

        animatorParametersCached = true;
        int walkingHash = Animator.StringToHash(walkingBoolName);
        int readingHash = Animator.StringToHash(readingBoolName);
        AnimatorControllerParameter[] parameters = animator.parameters;

        for (int i = 0; i < parameters.Length; i++)
        {
            AnimatorControllerParameter parameter = parameters[i];
            if (parameter.type != AnimatorControllerParameterType.Bool)
            {
                continue;
            }

            hasWalkingParameter |= parameter.nameHash == walkingHash;
            hasReadingParameter |= parameter.nameHash == readingHash;
        }
    }

    private void SetWalking(bool value)
    {
        CacheAnimatorParameters();
        if (animator != null && hasWalkingParameter)
        {
            animator.SetBool(walkingBoolName, value);
        }
    }

    private void SetReading(bool value)
    {
        CacheAnimatorParameters();
        if (animator != null && hasReadingParameter)
        {
            animator.SetBool(readingBoolName, value);
        }
    }

    /// <summary>
    /// Showing goes through the prompt arbiter with priority 10. Hiding also clears this guide's
    /// ownership in the input arbiter, so an interaction claim does not outlive the prompt.
    /// </summary>
    private void SetPromptVisible(bool visible)
    {
        ResolvePromptReferences();

        if (visible)
        {
            InteractionPromptArbiter.Show(
                this,
                10,
                interactionPromptRoot,
                interactionPromptText,
                interactionPromptMessage);
        }
        else
        {
            InteractionPromptArbiter.Hide(this);
            InteractionInputArbiter.ClearOwner(this);
        }
    }

    private void HidePrompt()
    {
        SetPromptVisible(false);
    }

    /// <summary>
    /// Clearing the field after stopping lets HandleArrival and TickWaitingForPlayer start a new
    /// routine.
    /// </summary>
    private void StopActiveRoutine()
    {
        if (activeRoutine == null)
        {
            return;
        }

        StopCoroutine(activeRoutine);
        activeRoutine = null;
    }

    /// <summary>
    /// Releases both arbiters so no prompt or input claim stays registered to a destroyed guide.
    /// </summary>
    private void OnDestroy()
    {
        InteractionPromptArbiter.Hide(this);
        InteractionInputArbiter.ClearOwner(this);

        if (builtInReadingDialogue != null)
        {
            Object.Destroy(builtInReadingDialogue);
            builtInReadingDialogue = null;
        }
    }

    /// <summary>
    /// On the first enable State is WaitingForIntro, so nothing restarts there.
    /// </summary>
    private void OnEnable()
    {
        // A dialogue routine stopped by OnDisable starts again from its first dialogue.
        if (activeRoutine == null && State == TessaGuideState.OpeningDialogue)
        {
            activeRoutine = StartCoroutine(OpeningSequenceRoutine());
        }
        else if (activeRoutine == null && State == TessaGuideState.TourPointDialogue)
        {
            // currentTourPointIndex is 0–2 here, because TourPointDialogue is entered only from
            // TickWaitingForPlayer, which checks that range.
            activeRoutine = StartCoroutine(TourPointDialogueRoutine(tourDialogues[currentTourPointIndex]));
        }
    }

    /// <summary>
    /// An arrival routine stopped here is not restarted directly. If she is still in a moving state
    /// when re-enabled, TickMovement detects arrival again and HandleArrival starts a fresh one.
    /// </summary>
    private void OnDisable()
    {
        HidePrompt();
        InteractionInputArbiter.ClearOwner(this);
        // The routine is stopped on disable; activeRoutine is cleared with it so HandleArrival can
        // start a new one after re-enabling, and OnEnable restarts a stopped dialogue routine.
        StopActiveRoutine();
        // Her dialogue is stopped with its routine, so the restarted routine can show it again.
        if (dialogueRunner != null &&
            (State == TessaGuideState.OpeningDialogue || State == TessaGuideState.TourPointDialogue))
        {
            dialogueRunner.StopDialogue();
        }
    }

    /// <summary>
    /// Draws the reading radius as a sphere around her, while the interaction check itself uses
    /// planar distance.
    /// </summary>
    private void OnDrawGizmosSelected()
    {
        Gizmos.DrawWireSphere(transform.position, Mathf.Max(0.1f, readingInteractionRadius));
    }
}
