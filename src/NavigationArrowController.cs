/*
 * Keeps a 3D navigation arrow pointing from the player toward the best matching
 * NavigationTargetMarker, either pinned at a viewport point in front of the gameplay camera or
 * floating above the player. Each LateUpdate re-finds the player and camera when needed, refreshes
 * the target on an unscaled-time interval, decides visibility, then moves and rotates the arrow.
 * The target is also refreshed when ProgressManager raises QuestChanged or ProgressChanged while
 * the component is enabled. Rotation relies on mesh-bounds analysis: the thinnest local axis of
 * the largest mesh becomes the face normal, the longest remaining axis the pointing axis, and the
 * tip end is guessed from vertex widths. The flags localPositionInitialized and
 * rotationInitialized are cleared whenever the camera, parent, target or visibility changes, so
 * the next frame snaps instead of smoothing from a stale pose.
 */
using TheLastPotion.Progress;
using UnityEngine;
using UnityEngine.Serialization;

// Высокий порядок выполнения: LateUpdate стрелки идёт после обычных скриптов.
[DefaultExecutionOrder(2000)]
[DisallowMultipleComponent]
public sealed class NavigationArrowController : MonoBehaviour
{
    [Header("Ссылки")]
    [SerializeField, Tooltip("Обычно находится автоматически по PlayerMovement.")]
    private Transform player;

    [SerializeField, Tooltip("Игровая камера. При автоматическом поиске приоритет имеет камера с TopDownCameraFollow.")]
    private Camera targetCamera;

    [SerializeField, Tooltip("Объект с видимой 3D-моделью стрелки. Лучше использовать дочерний объект отдельного якоря.")]
    private GameObject arrowVisualRoot;

    [SerializeField, Tooltip("Transform самой сетки стрелки. Скрипт поворачивает только его, а не якорь камеры. Если не назначен, будет найден автоматически.")]
    private Transform arrowVisualTransform;

    [SerializeField]
    private Renderer[] arrowRenderers;

    [Header("Расположение")]
    [SerializeField]
    private NavigationArrowPlacementMode placementMode;

    [Header("Фиксация относительно камеры")]
    [SerializeField, Tooltip("Автоматически искать именно игровую камеру с TopDownCameraFollow.")]
    private bool autoFindGameplayCamera = true;

    [SerializeField, Tooltip("Прикреплять корневой объект стрелки к Transform камеры. Это гарантирует движение вместе с камерой.")]
    private bool parentControllerToCamera = true;

    [SerializeField, Tooltip("X = 0.5 — центр экрана. Y = 0.86 — верхняя часть экрана.")]
    private Vector2 viewportAnchor = new Vector2(0.5f, 0.82f);

    [SerializeField, Tooltip("Расстояние от камеры до 3D-стрелки."), Min(0.1f)]
    private float cameraDistance = 7f;

    [SerializeField, Tooltip("Плавность движения внутри экрана. Камеру стрелка повторяет сразу благодаря родительской связи."), Min(0f)]
    private float cameraLocalFollowSharpness = 35f;

    [SerializeField]
    private bool rotateInScreenSpace = true;

    [Header("Старый режим — над игроком")]
    [SerializeField]
    private Vector3 worldOffset = new Vector3(0f, 2.4f, 0f);

    [SerializeField, Min(0f)]
    private float followSharpness = 18f;

    [Header("Ориентация модели")]
    [SerializeField, Tooltip("Auto From Mesh Bounds автоматически определяет плоскость и продольную ось стрелки по Mesh. Это устраняет отображение ребром к камере.")]
    private NavigationArrowOrientationMode orientationMode;

    [SerializeField, Tooltip("Перевернуть автоматически найденное направление стрелки, если конкретная модель всё же показывает хвостом к цели.")]
    private bool flipDetectedArrowDirection;

    [SerializeField, Tooltip("Только тонкая ручная доводка после автоматической ориентации. Обычно оставляется 0 / 0 / 0.")]
    private Vector3 modelRotationOffset;

    [Header("Плавание")]
    [SerializeField, Min(0f)]
    private float bobAmplitude = 0.04f;

    [SerializeField, Min(0f)]
    private float bobSpeed = 2.4f;

    [SerializeField, Min(0f)]
    private float rotationSharpness = 20f;

    [Header("Отображение")]
    [SerializeField, Tooltip("Базовая дистанция, на которой стрелка исчезает рядом с целью."), Min(0.1f)]
    private float hideWithinDistance = 4.5f;

    [SerializeField, Tooltip("Запас дистанции, который не даёт стрелке мигать и снова появляться на границе."), Min(0f)]
    private float arrivalReactivationMargin = 1.5f;

    [FormerlySerializedAs("showOnlyAfterTutorial"), FormerlySerializedAs("showOnlyAfterTessaOpening"), SerializeField, Tooltip("Стрелка включается только после завершения стартового диалога Тессы и сообщения об управлении.")]
    private bool showOnlyAfterHubTutorial = true;

    [FormerlySerializedAs("hideDuringStoryLock"), SerializeField]
    private bool hideDuringTessaDialogue = true;

    [SerializeField]
    private bool hideDuringPause = true;

    [SerializeField]
    private bool logTargetChanges;

    [SerializeField]
    private bool logCameraDiagnostics;

    [SerializeField, Min(0.05f)]
    private float targetRefreshInterval = 0.2f;

    private ProgressManager progressManager;
    private PlayerStoryLock playerStoryLock;
    private TessaHubGuide tessaHubGuide;
    private NavigationTargetMarker currentTarget;
    private float nextTargetRefreshTime;
    private bool isVisible;
    private bool localPositionInitialized;
    private bool rotationInitialized;
    /// <summary>
    /// Hysteresis latch for arrival. It is set when the player comes inside the hide distance and
    /// cleared only beyond the hide distance plus the margin.
    /// </summary>
    private bool hiddenBecauseArrived;
    /// <summary>
    /// The target that hiddenBecauseArrived belongs to. A mismatch with currentTarget resets the
    /// latch in ShouldShowArrow.
    /// </summary>
    private NavigationTargetMarker arrivalStateTarget;
    /// <summary>
    /// The camera the controller was last parented to by EnsureCameraParent. It is cleared on a
    /// camera change so re-parenting happens.
    /// </summary>
    private Camera attachedCamera;
    private bool visualAxesResolved;
    /// <summary>
    /// Mesh-local axes found by ResolveVisualTransformAndAxes. The defaults are used when no mesh
    /// is found.
    /// </summary>
    private Vector3 detectedLocalFaceAxis = Vector3.forward;
    private Vector3 detectedLocalArrowAxis = Vector3.up;

    public NavigationTargetMarker CurrentTarget => currentTarget;

    private void Reset()
    {
        // In the editor, fills player, camera and renderer references as soon as the component is
        // added or reset.
        ResolvePlayer();
        ResolveGameplayCamera(true);
        CacheRenderers();
    }

    private void Awake()
    {
        // The camera must be resolved before the visual is prepared, and the arrow starts hidden
        // until the first LateUpdate passes ShouldShowArrow.
        progressManager = ProgressManager.EnsureInstance();
        ResolvePlayer();
        ResolveGameplayCamera(true);
        CacheRenderers();
        ResolveVisualTransformAndAxes(true);
        PrepareVisualForCameraAttachment();
        SetVisible(false);
    }

    private void OnEnable()
    {
        // Awake runs before the first OnEnable, so the instance is fetched again here for later
        // re-enables too.
        progressManager = ProgressManager.EnsureInstance();
        if (progressManager != null)
        {
            progressManager.QuestChanged += HandleProgressChanged;
            progressManager.ProgressChanged += HandleProgressChanged;
        }

        // Clearing these means a re-enabled arrow snaps into place and re-evaluates arrival from
        // scratch instead of keeping the state it had before being disabled.
        localPositionInitialized = false;
        rotationInitialized = false;
        hiddenBecauseArrived = false;
        arrivalStateTarget = null;
        nextTargetRefreshTime = 0f;
        ResolveGameplayCamera(true);
        ResolveVisualTransformAndAxes(true);
        EnsureCameraParent();
        // Picks a target right away so the first LateUpdate does not wait for the refresh
        // interval.
        RefreshTarget();
    }

    private void OnDisable()
    {
        if (progressManager != null)
        {
            // Unsubscribes the same handler added in OnEnable, so a disabled arrow does not
            // refresh on progress events.
            progressManager.QuestChanged -= HandleProgressChanged;
            progressManager.ProgressChanged -= HandleProgressChanged;
        }

        SetVisible(false);
    }

    private void LateUpdate()
    {
        if (player == null)
            ResolvePlayer();

        if (placementMode == NavigationArrowPlacementMode.CameraViewport)
        {
            // Without force this returns early while the current camera stays active and matches
            // attachedCamera. When parenting is off, attachedCamera is never set, so the full
            // search runs every frame in this mode.
            ResolveGameplayCamera(false);
            EnsureCameraParent();
        }

        if (Time.unscaledTime >= nextTargetRefreshTime)
            RefreshTarget();

        // Hiding happens before any movement, so a hidden arrow keeps its last pose until it is
        // shown again.
        if (!ShouldShowArrow())
        {
            SetVisible(false);
            return;
        }

        SetVisible(true);
        UpdatePosition();
        UpdateRotation();
    }

    [ContextMenu("Navigation/Repair Camera Attachment")]
    public void RepairCameraAttachment()
    {
        // Puts back the default camera-attached setup, keeps cameraDistance at 7 or more, and
        // clears both initialization flags so the next LateUpdate snaps into place.
        placementMode = NavigationArrowPlacementMode.CameraViewport;
        autoFindGameplayCamera = true;
        parentControllerToCamera = true;
        viewportAnchor = new Vector2(0.5f, 0.82f);
        cameraDistance = Mathf.Max(7f, cameraDistance);
        orientationMode = NavigationArrowOrientationMode.AutoFromMeshBounds;
        modelRotationOffset = Vector3.zero;
        ResolveGameplayCamera(true);
        ResolveVisualTransformAndAxes(true);
        PrepareVisualForCameraAttachment();
        EnsureCameraParent();
        localPositionInitialized = false;
        rotationInitialized = false;
    }

    [ContextMenu("Navigation/Refresh Target")]
    public void RefreshTarget()
    {
        // Scheduling comes first, so an early call from a progress event also pushes back the
        // timed refresh.
        nextTargetRefreshTime = Time.unscaledTime + Mathf.Max(0.05f, targetRefreshInterval);

        if (progressManager == null)
            progressManager = ProgressManager.EnsureInstance();

        NavigationTargetMarker previousTarget = currentTarget;
        currentTarget = FindBestTarget();
        // A new target starts outside the arrival latch and makes the rotation snap toward it on
        // the next shown frame.
        if (previousTarget != currentTarget)
        {
            hiddenBecauseArrived = false;
            arrivalStateTarget = currentTarget;
            rotationInitialized = false;
        }

        if (logTargetChanges && previousTarget != currentTarget)
        {
            string targetName = currentTarget != null ? currentTarget.DebugName : "нет подходящей цели";
            Debug.Log($"Навигационная стрелка: новая цель — {targetName}.", this);
        }
    }

    private NavigationTargetMarker FindBestTarget()
    {
        // Returns null when nothing matches. ShouldShowArrow then hides the arrow.
        if (progressManager == null || player == null)
            return null;

        var markers = NavigationTargetMarker.GetActiveMarkers();
        NavigationTargetMarker bestMarker = null;
        int bestPriority = int.MinValue;
        float bestDistance = float.PositiveInfinity;

        for (int i = 0; i < markers.Count; i++)
        {
            NavigationTargetMarker marker = markers[i];
            if (marker == null || !marker.Matches(progressManager))
                continue;

            int priority = marker.Priority;
            // Squared 3D distance, height included. Only the ordering matters, so the square root
            // is skipped.
            float distance = (marker.WorldPosition - player.position).sqrMagnitude;

            // Priority always wins over distance. For example, a priority 2 marker 50 units away
            // beats a priority 1 marker 10 units away. With equal priority and equal distance, the
            // marker earlier in the list is kept.
            bool betterPriority = priority > bestPriority;
            bool samePriorityShorterDistance = priority == bestPriority && distance < bestDistance;

            if (betterPriority || samePriorityShorterDistance)
            {
                bestMarker = marker;
                bestPriority = priority;
                bestDistance = distance;
            }
        }

        return bestMarker;
    }

    private bool ShouldShowArrow()
    {
        // The checks run in order, and any failing one hides the arrow before the arrival latch is
        // touched.
        if (player == null || currentTarget == null || progressManager == null)
            return false;

        if (placementMode == NavigationArrowPlacementMode.CameraViewport && targetCamera == null)
            return false;

        if (showOnlyAfterHubTutorial && !progressManager.HubTutorialCompleted)
            return false;

        if (hideDuringPause && PauseMenuController.IsPaused)
            return false;

        if (hideDuringTessaDialogue && IsTessaDialogueRunning())
            return false;

        // Если активная цель изменилась, связка возвращается в ожидание.
        if (arrivalStateTarget != currentTarget)
        {
            arrivalStateTarget = currentTarget;
            hiddenBecauseArrived = false;
        }

        // Каждая найденная цель может указывать собственную дистанцию прилёта.
        float hideDistance = GetArrivalHideDistance();
        float reappearDistance = hideDistance + Mathf.Max(0f, arrivalReactivationMargin);

        Vector3 playerFlatPosition = player.position;
        Vector3 targetFlatPosition = currentTarget.WorldPosition;
        // Arrival is measured on the XZ plane, so a target above or below the player counts by
        // horizontal distance only.
        playerFlatPosition.y = 0f;
        targetFlatPosition.y = 0f;

        float distanceSqr = (targetFlatPosition - playerFlatPosition).sqrMagnitude;

        // Between the two thresholds neither branch fires and the latch keeps its state, which
        // prevents flicker. With 4.5 and 6, a player at 5 units stays hidden if they arrived
        // earlier and stays visible if they are approaching.
        if (!hiddenBecauseArrived && distanceSqr <= hideDistance * hideDistance)
        {
            hiddenBecauseArrived = true;
            rotationInitialized = false;
        }
        else if (hiddenBecauseArrived && distanceSqr >= reappearDistance * reappearDistance)
        {
            hiddenBecauseArrived = false;
            rotationInitialized = false;
        }

        if (hiddenBecauseArrived)
            return false;

        return true;
    }

    private float GetArrivalHideDistance()
    {
        // A target's own arrival distance is returned as it is; its property already floors it at
        // 0.1, as the Max below does for the default.
        if (currentTarget != null && currentTarget.OverridesArrivalDistance)
            return currentTarget.ArrivalDistance;

        return Mathf.Max(0.1f, hideWithinDistance);
    }

    private void UpdatePosition()
    {
        if (placementMode == NavigationArrowPlacementMode.CameraViewport)
        {
            UpdateCameraAttachedPosition();
            return;
        }

        UpdatePlayerRelativePosition();
    }

    private void UpdateCameraAttachedPosition()
    {
        if (targetCamera == null)
            return;

        // For example, a near clip plane of 0.3 gives a floor of 0.5, so the default 7 is kept. A
        // smaller value cannot put the arrow inside the clipped zone.
        float distanceFromCamera = Mathf.Max(cameraDistance, targetCamera.nearClipPlane + 0.2f);

        // Viewport даёт стабильную позицию на экране независимо от угла камеры в классическом top-down режиме.
        Vector3 anchoredWorldPoint = targetCamera.ViewportToWorldPoint(new Vector3(
            Mathf.Clamp01(viewportAnchor.x),
            Mathf.Clamp01(viewportAnchor.y),
            distanceFromCamera));

        // Если стрелка является прямым ребёнком камеры, следует неподвижно сохранять локальную ось вверх камеры.
        Vector3 localTarget = targetCamera.transform.InverseTransformPoint(anchoredWorldPoint);
        // The bob is added in camera-local space, so it moves along the camera's up axis rather
        // than world up.
        localTarget += Vector3.up * GetBobOffset();

        // Local smoothing applies only when the controller is a direct child of the camera.
        // Otherwise the world position is written each frame without smoothing.
        if (transform.parent == targetCamera.transform)
        {
            // The first frame after an attach, camera change or re-enable places the arrow
            // exactly, so it does not slide in from its old local position.
            if (!localPositionInitialized || cameraLocalFollowSharpness <= 0f)
            {
                transform.localPosition = localTarget;
                localPositionInitialized = true;
            }
            else
            {
                float localFactor = DampFactor(cameraLocalFollowSharpness);
                transform.localPosition = Vector3.Lerp(transform.localPosition, localTarget, localFactor);
            }
        }
        else
        {
            // Совместимый режим для пользовательской вложенной иерархии.
            // Он использует локальную ось Up самой камеры, поэтому кривая или наклонённая камера всё ещё правильно располагает стрелку в видимом экраном.
            transform.position = anchoredWorldPoint + targetCamera.transform.up * GetBobOffset();
            localPositionInitialized = true;
        }
    }

    private void UpdatePlayerRelativePosition()
    {
        // A followSharpness of 0 makes DampFactor return 1, so the arrow jumps straight to the
        // desired position.
        Vector3 desiredPosition = player.position + worldOffset + Vector3.up * GetBobOffset();
        float factor = DampFactor(followSharpness);
        transform.position = Vector3.Lerp(transform.position, desiredPosition, factor);
    }

    private float GetBobOffset()
    {
        if (bobAmplitude <= 0f)
            return 0f;

        // Uses unscaled time, so the bob keeps moving when Time.timeScale is 0. With the defaults,
        // the period is 2π / 2.4, about 2.6 seconds, and the swing is ±0.04 units.
        return Mathf.Sin(Time.unscaledTime * bobSpeed) * bobAmplitude;
    }

    private void UpdateRotation()
    {
        // Re-runs detection only when axes are not yet resolved or the visual transform was lost.
        ResolveVisualTransformAndAxes(false);
        Transform visualTransform = arrowVisualTransform != null ? arrowVisualTransform : transform;

        // Screen-space pointing applies only in CameraViewport mode with rotateInScreenSpace on;
        // every other combination uses the flat world direction.
        Quaternion targetRotation = placementMode == NavigationArrowPlacementMode.CameraViewport && rotateInScreenSpace
            ? GetCameraScreenRotation()
            : GetWorldRotation();

        // The first shown frame, or a non-positive sharpness, sets the rotation outright instead
        // of slerping.
        if (!rotationInitialized || rotationSharpness <= 0f)
        {
            visualTransform.rotation = targetRotation;
            rotationInitialized = true;
            return;
        }

        float factor = DampFactor(rotationSharpness);
        visualTransform.rotation = Quaternion.Slerp(visualTransform.rotation, targetRotation, factor);
    }

    private Quaternion GetCameraScreenRotation()
    {
        Vector3 targetViewport = targetCamera.WorldToViewportPoint(currentTarget.WorldPosition);
        // The direction is in viewport fractions. For example, a target at (0.8, 0.3) with the
        // anchor at (0.5, 0.82) gives (0.3, -0.52), so the arrow points down and to the right.
        Vector2 desiredDirection = new Vector2(
            targetViewport.x - viewportAnchor.x,
            targetViewport.y - viewportAnchor.y);

        // Если проекция находится позади камеры, прогноз ViewportPoint обратен.
        // Отражение возвращает стрелке верное направление.
        if (targetViewport.z < 0f)
            desiredDirection = -desiredDirection;

        // When the target projects almost onto the anchor, the arrow points straight up on screen
        // rather than normalizing a near-zero vector.
        if (desiredDirection.sqrMagnitude < 0.0001f)
            desiredDirection = Vector2.up;

        desiredDirection.Normalize();

        // Camera.right является правым экранным вектором в мире; Camera.up является верхним экранным вектором.
        Vector3 arrowDirection = targetCamera.transform.right * desiredDirection.x + targetCamera.transform.up * desiredDirection.y;
        // The face normal points back at the camera so the flat side of the arrow stays visible.
        Vector3 faceTowardCamera = -targetCamera.transform.forward;

        return BuildVisualRotation(faceTowardCamera, arrowDirection);
    }

    private Quaternion GetWorldRotation()
    {
        // Measured from the controller's position and flattened, so the arrow turns only around
        // the vertical axis.
        Vector3 toTarget = currentTarget.WorldPosition - transform.position;
        toTarget.y = 0f;

        // When the target is almost directly below or above, the current rotation is kept.
        if (toTarget.sqrMagnitude < 0.0001f)
            return (arrowVisualTransform != null ? arrowVisualTransform : transform).rotation;

        // Старый режим привязки к миру свободно парит над игроком.
        Vector3 faceNormal = Vector3.up;
        return BuildVisualRotation(faceNormal, toTarget.normalized);
    }

    private Quaternion BuildVisualRotation(Vector3 desiredFaceNormal, Vector3 desiredArrowDirection)
    {
        desiredFaceNormal.Normalize();
        // Removes any part of the pointing direction along the normal, so the two axes passed to
        // LookRotation are perpendicular.
        desiredArrowDirection = Vector3.ProjectOnPlane(desiredArrowDirection, desiredFaceNormal);
        if (desiredArrowDirection.sqrMagnitude < 0.0001f)
            desiredArrowDirection = Vector3.up;
        desiredArrowDirection.Normalize();

        if (orientationMode == NavigationArrowOrientationMode.ManualOffset)
        {
            // LookRotation sends local +Z to the face normal and local +Y to the pointing
            // direction; the offset is then applied in the model's local space.
            return Quaternion.LookRotation(desiredFaceNormal, desiredArrowDirection) * Quaternion.Euler(modelRotationOffset);
        }

        ResolveVisualTransformAndAxes(false);

        // Тонкая ось модели направляется по нормали лицевой стороны, длинная — вдоль направления стрелки.
        Vector3 localFace = detectedLocalFaceAxis.normalized;
        Vector3 localArrow = detectedLocalArrowAxis.normalized;
        if (flipDetectedArrowDirection)
            localArrow = -localArrow;

        // meshFrameInLocalSpace maps +Z and +Y onto the detected face and arrow axes. Its inverse
        // brings those axes back to +Z and +Y, and desiredWorldFrame then carries them to the
        // wanted world directions. The detected face axis ends on desiredFaceNormal and the
        // detected arrow axis on desiredArrowDirection.
        Quaternion meshFrameInLocalSpace = Quaternion.LookRotation(localFace, localArrow);
        Quaternion desiredWorldFrame = Quaternion.LookRotation(desiredFaceNormal, desiredArrowDirection);
        return desiredWorldFrame * Quaternion.Inverse(meshFrameInLocalSpace) * Quaternion.Euler(modelRotationOffset);
    }

    private void ResolveVisualTransformAndAxes(bool force)
    {
        // Skipped unless forced, not yet resolved, or the visual transform was destroyed.
        if (!force && visualAxesResolved && arrowVisualTransform != null)
            return;

        if (arrowVisualRoot == null)
            arrowVisualRoot = gameObject;

        MeshFilter bestMeshFilter = null;
        float bestVolumeProxy = -1f;

        // Inactive children are searched too, so detection works while the visual root is hidden.
        MeshFilter[] meshFilters = arrowVisualRoot.GetComponentsInChildren<MeshFilter>(true);
        for (int meshIndex = 0; meshIndex < meshFilters.Length; meshIndex++)
        {
            MeshFilter meshFilter = meshFilters[meshIndex];
            if (meshFilter == null || meshFilter.sharedMesh == null)
                continue;

            Vector3 candidateSize = meshFilter.sharedMesh.bounds.size;
            // The squared diagonal of the bounds stands in for size. For example, a 2 × 0.1 × 1
            // mesh scores 5.01, and the highest-scoring mesh is analysed.
            float volumeProxy = candidateSize.sqrMagnitude;
            if (volumeProxy > bestVolumeProxy)
            {
                bestVolumeProxy = volumeProxy;
                bestMeshFilter = meshFilter;
            }
        }

        // An assigned visual transform is never replaced, even though the axes below always come
        // from the largest mesh found.
        if (arrowVisualTransform == null)
        {
            if (bestMeshFilter != null)
                arrowVisualTransform = bestMeshFilter.transform;
            else if (arrowRenderers != null && arrowRenderers.Length > 0 && arrowRenderers[0] != null)
                arrowVisualTransform = arrowRenderers[0].transform;
            else
                arrowVisualTransform = arrowVisualRoot.transform;
        }

        if (bestMeshFilter == null || bestMeshFilter.sharedMesh == null)
        {
            detectedLocalFaceAxis = Vector3.forward;
            detectedLocalArrowAxis = Vector3.up;
            visualAxesResolved = true;
            return;
        }

        Mesh mesh = bestMeshFilter.sharedMesh;
        Vector3 size = mesh.bounds.size;
        // For bounds (0.1, 0.02, 1.2), the face axis is y (1) and the arrow axis is z (2). Ties in
        // FindSmallestAxis go to x, then y.
        int faceAxis = FindSmallestAxis(size);
        int arrowAxis = FindLargestAxisExcluding(size, faceAxis);

        detectedLocalFaceAxis = AxisVector(faceAxis);
        detectedLocalArrowAxis = AxisVector(arrowAxis);

        // Распечатанные и низкополигональные стрелки часто асимметричны:
        // наконечник обычно отличается от хвоста по остальным координатам.
        // Это позволяет определять направление, не требуя от автора модели правильного ручного угла.
        if (DetectArrowPointsInNegativeDirection(mesh, arrowAxis, faceAxis))
            detectedLocalArrowAxis = -detectedLocalArrowAxis;

        visualAxesResolved = true;
    }

    private static int FindSmallestAxis(Vector3 size)
    {
        // The comparisons are not strict, so equal sizes resolve to the lower axis index.
        if (size.x <= size.y && size.x <= size.z) return 0;
        if (size.y <= size.x && size.y <= size.z) return 1;
        return 2;
    }

    private static int FindLargestAxisExcluding(Vector3 size, int excludedAxis)
    {
        float best = float.MinValue;
        int bestAxis = 0;
        for (int axis = 0; axis < 3; axis++)
        {
            if (axis == excludedAxis)
                continue;

            float candidate = GetAxisComponent(size, axis);
            // Strict comparison keeps the lower index on ties. Exactly two axes are compared,
            // since one is always excluded.
            if (candidate > best)
            {
                best = candidate;
                bestAxis = axis;
            }
        }

        return bestAxis;
    }

    private static bool DetectArrowPointsInNegativeDirection(Mesh mesh, int arrowAxis, int faceAxis)
    {
        Vector3[] vertices = mesh.vertices;
        // Fewer than three vertices leaves the positive axis unchanged.
        if (vertices == null || vertices.Length < 3)
            return false;

        float minimum = float.PositiveInfinity;
        float maximum = float.NegativeInfinity;
        for (int vertexIndex = 0; vertexIndex < vertices.Length; vertexIndex++)
        {
            float value = GetAxisComponent(vertices[vertexIndex], arrowAxis);
            minimum = Mathf.Min(minimum, value);
            maximum = Mathf.Max(maximum, value);
        }

        float span = maximum - minimum;
        // A mesh that is flat along the arrow axis gives no tip information, so no flip is made.
        if (span <= 0.0001f)
            return false;

        // Each end zone covers 12% of the span. With a span of 1.2, vertices within 0.144 of the
        // minimum or maximum count as that end.
        float edgeWindow = span * 0.12f;
        float negativeWidthPenalty = 0f;
        float positiveWidthPenalty = 0f;
        int negativeCount = 0;
        int positiveCount = 0;
        // The three axis indices add up to 3, so this yields the remaining width axis. For
        // example, arrow 2 and face 1 give side 0.
        int sideAxis = 3 - arrowAxis - faceAxis;

        for (int vertexIndex = 0; vertexIndex < vertices.Length; vertexIndex++)
        {
            Vector3 vertex = vertices[vertexIndex];
            float along = GetAxisComponent(vertex, arrowAxis);
            float sideCoordinate = GetAxisComponent(vertex, sideAxis);

            if (along <= minimum + edgeWindow)
            {
                negativeCount++;
                // Widths are squared side coordinates measured from the mesh's local origin.
                negativeWidthPenalty += sideCoordinate * sideCoordinate;
            }

            if (along >= maximum - edgeWindow)
            {
                positiveCount++;
                positiveWidthPenalty += sideCoordinate * sideCoordinate;
            }
        }

        // У наконечника обе крайние поперечные координаты, как правило, схлопываются; у хвоста они остаются полностью.
        float negativeScore = negativeCount > 0 ? negativeWidthPenalty / negativeCount + negativeCount * 0.0001f : float.PositiveInfinity;
        float positiveScore = positiveCount > 0 ? positiveWidthPenalty / positiveCount + positiveCount * 0.0001f : float.PositiveInfinity;
        // True means the tip is at the minimum end, so the caller negates the arrow axis.
        return negativeScore < positiveScore;
    }

    private static Vector3 AxisVector(int axis)
    {
        // Any index other than 0 or 1 maps to the z axis, matching GetAxisComponent.
        switch (axis)
        {
            case 0: return Vector3.right;
            case 1: return Vector3.up;
            default: return Vector3.forward;
        }
    }

    private static float GetAxisComponent(Vector3 value, int axis)
    {
        switch (axis)
        {
            case 0: return value.x;
            case 1: return value.y;
            default: return value.z;
        }
    }

    private void ResolveGameplayCamera(bool force)
    {
        // Основная игровая камера может переключаться или перезагружать сцену позднее.
        if (!force && targetCamera != null && targetCamera.isActiveAndEnabled && attachedCamera == targetCamera)
            return;

        Camera resolvedCamera = null;

        if (autoFindGameplayCamera)
        {
            // TopDownCameraFollow — наиболее информативный признак: это игровая камера этого проекта,
            // а не вспомогательная камера предварительного просмотра или замороженный снимок.
            TopDownCameraFollow gameplayCameraController = FindFirstObjectByType<TopDownCameraFollow>();
            if (gameplayCameraController != null)
            {
                // The camera may sit on the same object as TopDownCameraFollow or on one of its
                // children.
                resolvedCamera = gameplayCameraController.GetComponent<Camera>();
                if (resolvedCamera == null)
                    resolvedCamera = gameplayCameraController.GetComponentInChildren<Camera>();
            }
        }

        // The fallback order is the TopDownCameraFollow camera, then the current camera if active,
        // then Camera.main, then the first active camera that renders to the screen.
        if (resolvedCamera == null && targetCamera != null && targetCamera.isActiveAndEnabled)
            resolvedCamera = targetCamera;

        if (resolvedCamera == null)
            resolvedCamera = Camera.main;

        if (resolvedCamera == null)
        {
            Camera[] cameras = FindObjectsByType<Camera>(FindObjectsInactive.Exclude, FindObjectsSortMode.None);
            for (int cameraIndex = 0; cameraIndex < cameras.Length; cameraIndex++)
            {
                Camera candidate = cameras[cameraIndex];
                if (candidate == null || !candidate.isActiveAndEnabled)
                    continue;

                // Cameras that render into a texture are skipped, because the arrow must appear on
                // the visible screen.
                if (candidate.targetTexture != null)
                    continue;

                resolvedCamera = candidate;
                break;
            }
        }

        // If nothing is found, the previous targetCamera stays, even if it is inactive.
        if (resolvedCamera == null)
            return;

        bool cameraChanged = targetCamera != resolvedCamera;
        targetCamera = resolvedCamera;

        if (cameraChanged)
        {
            // Clearing attachedCamera makes EnsureCameraParent re-parent to the new camera. The
            // cleared flags make the next position and rotation snap.
            attachedCamera = null;
            localPositionInitialized = false;
            rotationInitialized = false;

            if (logCameraDiagnostics)
                Debug.Log($"Навигационная стрелка использует камеру '{targetCamera.name}' с позицией {targetCamera.transform.position}.", this);
        }
    }

    private void EnsureCameraParent()
    {
        if (placementMode != NavigationArrowPlacementMode.CameraViewport || !parentControllerToCamera || targetCamera == null)
            return;

        // Nothing is done when the controller is already a child of the camera it was attached to.
        if (transform.parent == targetCamera.transform && attachedCamera == targetCamera)
            return;

        // Мировая позиция сохраняется; LateUpdate затем сразу размещает стрелку внутри экрана.
        transform.SetParent(targetCamera.transform, true);
        // The controller's axes are aligned with the camera. Only the visual transform is rotated
        // afterwards, so the anchor itself never tilts.
        transform.localRotation = Quaternion.identity;
        attachedCamera = targetCamera;
        // The parent changed, so the next UpdateCameraAttachedPosition writes the local position
        // outright.
        localPositionInitialized = false;
        rotationInitialized = false;
    }

    private void PrepareVisualForCameraAttachment()
    {
        if (arrowVisualRoot == null)
            arrowVisualRoot = gameObject;

        // Рекомендуемая сцена уже делает визуальную часть без коллайдеров,
        // но эта меша также надёжна, если была импортирована Mesh с коллайдером.
        Collider[] colliders = arrowVisualRoot.GetComponentsInChildren<Collider>(true);
        for (int colliderIndex = 0; colliderIndex < colliders.Length; colliderIndex++)
        {
            if (colliders[colliderIndex] != null)
                colliders[colliderIndex].enabled = false;
        }

        Rigidbody[] rigidbodies = arrowVisualRoot.GetComponentsInChildren<Rigidbody>(true);
        for (int rigidbodyIndex = 0; rigidbodyIndex < rigidbodies.Length; rigidbodyIndex++)
        {
            Rigidbody body = rigidbodies[rigidbodyIndex];
            if (body == null)
                continue;

            // Velocities are zeroed while the body is still non-kinematic, before it is switched
            // to kinematic.
            if (!body.isKinematic)
            {
                body.linearVelocity = Vector3.zero;
                body.angularVelocity = Vector3.zero;
            }

            body.useGravity = false;
            body.isKinematic = true;
        }

        Animator[] animators = arrowVisualRoot.GetComponentsInChildren<Animator>(true);
        for (int animatorIndex = 0; animatorIndex < animators.Length; animatorIndex++)
        {
            if (animators[animatorIndex] != null)
                animators[animatorIndex].applyRootMotion = false;
        }
    }

    private float DampFactor(float sharpness)
    {
        if (sharpness <= 0f)
            return 1f;

        // The blend is frame-rate independent. With a sharpness of 20 at 60 FPS, the factor is 1 −
        // e^(−0.333), about 0.28 per frame. Unscaled delta time keeps smoothing going while the
        // game time is stopped.
        return 1f - Mathf.Exp(-sharpness * Mathf.Max(0f, Time.unscaledDeltaTime));
    }

    private void ResolvePlayer()
    {
        if (player == null)
        {
            // The first PlayerMovement in the scene is taken as the player.
            PlayerMovement movement = FindFirstObjectByType<PlayerMovement>();
            if (movement != null)
                player = movement.transform;
        }

        if (player != null)
        {
            // The story lock is looked up on the player object first, then among its children.
            playerStoryLock = player.GetComponent<PlayerStoryLock>();
            if (playerStoryLock == null)
                playerStoryLock = player.GetComponentInChildren<PlayerStoryLock>();
        }
    }

    private bool IsTessaDialogueRunning()
    {
        // The guide is cached once found. While none exists, the scene is searched on every call.
        if (tessaHubGuide == null)
            tessaHubGuide = FindFirstObjectByType<TessaHubGuide>();

        return tessaHubGuide != null && tessaHubGuide.IsDialogueRunning;
    }

    private void CacheRenderers()
    {
        if (arrowVisualRoot == null)
            arrowVisualRoot = gameObject;

        // Inactive renderers are included. Axes are marked stale so the next rotation update
        // re-detects them.
        arrowRenderers = arrowVisualRoot.GetComponentsInChildren<Renderer>(true);
        visualAxesResolved = false;
    }

    private void SetVisible(bool visible)
    {
        isVisible = visible;
        // Hiding clears rotation smoothing so the arrow snaps to the correct heading when it
        // appears again.
        if (!visible)
            rotationInitialized = false;

        if (arrowVisualRoot != null && arrowVisualRoot != gameObject)
        {
            // Переключение активного состояния не нарушает фиксацию к камере
            // и скрывает также любые эффекты, находящиеся во внешнем дочернем объекте.
            if (arrowVisualRoot.activeSelf != visible)
                arrowVisualRoot.SetActive(visible);
            return;
        }

        // An empty list is refilled once before toggling, covering renderers added after the last
        // cache.
        if (arrowRenderers == null || arrowRenderers.Length == 0)
            CacheRenderers();

        if (arrowRenderers == null)
            return;

        for (int i = 0; i < arrowRenderers.Length; i++)
        {
            Renderer rendererComponent = arrowRenderers[i];
            // The enabled flag is written only when it differs.
            if (rendererComponent != null && rendererComponent.enabled != visible)
                rendererComponent.enabled = visible;
        }
    }

    private void HandleProgressChanged()
    {
        // Progress events refresh the target at once and restart the refresh interval.
        RefreshTarget();
    }
}
