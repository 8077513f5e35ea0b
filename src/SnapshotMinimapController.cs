/*
 * Draws a circular minimap from one top-down orthographic render of the level and keeps the player
 * at its centre. CaptureSnapshot measures renderer bounds, turns them into a square world area
 * (centre and half-size), renders that area once into a texture, optionally posterizes it, and
 * puts it on the map image. Every LateUpdate then sizes, shifts and optionally rotates the image
 * so the player's spot sits under the fixed player icon, and places quest and tracked icons from
 * their world offset to the player. All placement shares the snapshot centre, half-size and
 * visibleWorldRadius, so the map only moves once bounds have been measured.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Serialization;
using UnityEngine.UI;
using TheLastPotion.Progress;

/// <summary>
/// The high execution order makes LateUpdate run after components with a lower order, so the map
/// reads player positions and rotations after they have been updated that frame.
/// </summary>
[DisallowMultipleComponent]
[DefaultExecutionOrder(2050)]
public sealed class SnapshotMinimapController : MonoBehaviour
{
    [Header("UI")]
    [SerializeField] private Image circularMaskImage;
    [SerializeField] private RawImage mapImage;
    [SerializeField] private RectTransform markerRoot;
    [SerializeField] private Image playerIcon;
    [SerializeField] private Image questTargetIcon;
    [SerializeField] private Image trackedIconPrefab;
    [SerializeField] private MinimapIconDatabase iconDatabase;

    [Header("Snapshot")]
    [SerializeField] private Camera snapshotCamera;
    [SerializeField] private Transform worldRoot;
    /// <summary>
    /// A mask of zero is treated as every layer, both when measuring bounds and when setting the
    /// camera's culling mask.
    /// </summary>
    [SerializeField] private LayerMask renderLayers = ~0;
    /// <summary>
    /// Width and height of the square render texture in pixels; the stylize pass visits every
    /// pixel, so a 1024 texture means about a million pixel steps on the CPU.
    /// </summary>
    [SerializeField, Min(128)] private int textureSize = 1024;
    [SerializeField, Min(1f)] private float cameraHeight = 180f;
    [SerializeField, Min(0f)] private float worldPadding = 12f;
    [SerializeField] private Color backgroundColor = new Color(0.07f, 0.09f, 0.11f, 1f);
    [SerializeField] private bool generateSnapshotOnStart = true;
    [SerializeField] private bool disableSnapshotCameraAfterRender = true;
    [SerializeField] private bool hideCharactersInSnapshot = true;
    [SerializeField] private bool hideParticlesInSnapshot = true;

    [Header("Snapshot Style")]
    [SerializeField] private bool stylizeSnapshot = true;
    [SerializeField, Range(2, 32)] private int colorSteps = 10;
    [SerializeField, Range(0f, 1f)] private float watercolorBlend = 0.35f;
    [SerializeField, Range(0f, 1f)] private float outlineStrength = 0.18f;

    [Header("View")]
    [SerializeField, Min(5f)] private float visibleWorldRadius = 45f;
    /// <summary>
    /// Extra UI pixels kept between a clamped icon and the circle's rim, on top of half the icon's
    /// own size.
    /// </summary>
    [SerializeField, Min(0f)] private float edgePadding = 8f;
    [SerializeField] private bool clampQuestTargetToEdge = true;
    [SerializeField] private bool disableLegacyNavigationArrow = true;
    [SerializeField] private bool rotatePlayerIcon = true;
    [SerializeField] private bool useNavigationTargetOffset;
    [SerializeField] private MinimapPlayerRotationSource playerRotationSource;
    [SerializeField] private float playerIconRotationOffset;
    [SerializeField] private bool rotateMapWithPlayer;

    [Header("Quest Target")]
    [SerializeField] private bool showQuestTarget = true;
    [FormerlySerializedAs("showOnlyAfterTessaOpening")]
    [SerializeField] private bool showOnlyAfterHubTutorial = true;
    [FormerlySerializedAs("hideDuringStoryLock")]
    [SerializeField] private bool hideDuringTessaDialogue = true;
    [SerializeField] private bool hideDuringPause = true;
    /// <summary>
    /// Seconds of unscaled time between quest-target searches in LateUpdate; values below 0.05 are
    /// raised to 0.05 at use.
    /// </summary>
    [SerializeField, Min(0.05f)] private float targetRefreshInterval = 0.2f;

    /// <summary>
    /// One spawned UI image per world icon, created on first sight and destroyed once the icon
    /// leaves the active list.
    /// </summary>
    private readonly Dictionary<MinimapWorldIcon, Image> trackedIcons = new Dictionary<MinimapWorldIcon, Image>();
    private ProgressManager progressManager;
    private PlayerMovement playerMovement;
    private PlayerStoryLock playerStoryLock;
    private TessaHubGuide tessaHubGuide;
    private NavigationTargetMarker currentQuestTarget;
    /// <summary>
    /// Both textures belong to this component and are destroyed when replaced or in OnDestroy; the
    /// stylized one is a CPU-side copy of the render.
    /// </summary>
    private RenderTexture snapshotTexture;
    private Texture2D stylizedSnapshotTexture;
    private Bounds worldBounds;
    private Vector3 snapshotWorldCenter;
    /// <summary>
    /// Half the side of the square world area the snapshot covers; together with
    /// snapshotWorldCenter it maps world X and Z to 0..1 map coordinates.
    /// </summary>
    private float snapshotWorldHalfSize = 1f;
    /// <summary>
    /// Set by CaptureSnapshot; while false, UpdateMapView leaves the map image untouched.
    /// </summary>
    private bool hasWorldBounds;
    private float nextTargetRefreshTime;
    private Sprite generatedCircleSprite;
    /// <summary>
    /// Holds only a camera this component created, so an inspector-assigned snapshot camera is
    /// never destroyed with the minimap.
    /// </summary>
    private Camera generatedSnapshotCamera;
    private Coroutine snapshotRoutine;

    /// <summary>
    /// Every per-frame placement goes through this, so with no PlayerMovement found the map, player
    /// icon and quest icon all stay as they were.
    /// </summary>
    private Transform PlayerTransform => playerMovement != null ? playerMovement.transform : null;

    private void Awake()
    {
        // Order matters here: the player must be resolved before the snapshot is scheduled, and
        // PrepareUi hides the tracked prefab before any copies are made from it.
        progressManager = ProgressManager.EnsureInstance();
        ResolvePlayer();
        PrepareUi();
        DisableLegacyNavigationArrowsIfNeeded();

        if (generateSnapshotOnStart)
        {
            ScheduleSnapshotCapture();
        }
    }

    /// <summary>
    /// Runs after Awake on an enabled object, so the progress manager is fetched again and events
    /// are subscribed only while enabled; OnDisable removes the same two handlers.
    /// </summary>
    private void OnEnable()
    {
        progressManager = ProgressManager.EnsureInstance();
        if (progressManager != null)
        {
            progressManager.QuestChanged += HandleProgressChanged;
            progressManager.ProgressChanged += HandleProgressChanged;
        }

        // Resetting the timer forces the next LateUpdate to search for a quest target as well as
        // the immediate refresh below.
        nextTargetRefreshTime = 0f;
        DisableLegacyNavigationArrowsIfNeeded();
        RefreshQuestTarget();
    }

    private void OnDisable()
    {
        if (progressManager != null)
        {
            progressManager.QuestChanged -= HandleProgressChanged;
            progressManager.ProgressChanged -= HandleProgressChanged;
        }
    }

    /// <summary>
    /// Stops a pending capture so it cannot run on a destroyed component, then frees every texture,
    /// sprite and camera object this component created itself.
    /// </summary>
    private void OnDestroy()
    {
        if (snapshotRoutine != null)
        {
            StopCoroutine(snapshotRoutine);
            snapshotRoutine = null;
        }

        if (snapshotTexture != null)
        {
            snapshotTexture.Release();
            Destroy(snapshotTexture);
        }

        if (stylizedSnapshotTexture != null)
        {
            Destroy(stylizedSnapshotTexture);
        }

        if (generatedCircleSprite != null)
        {
            Destroy(generatedCircleSprite.texture);
            Destroy(generatedCircleSprite);
        }

        // Its DontSave flag keeps the generated camera over scene loads, so it goes with the minimap.
        if (generatedSnapshotCamera != null)
        {
            Destroy(generatedSnapshotCamera.gameObject);
        }
    }

    private void LateUpdate()
    {
        if (playerMovement == null)
        {
            ResolvePlayer();
        }

        // Unscaled time keeps the refresh running while the game's time scale is zero, such as
        // during a pause.
        if (Time.unscaledTime >= nextTargetRefreshTime)
        {
            RefreshQuestTarget();
        }

        // The map is moved first; the icons are then placed against the same player position and
        // yaw in the same frame.
        UpdateMapView();
        UpdatePlayerIcon();
        UpdateQuestIcon();
        UpdateTrackedIcons();
    }

    [ContextMenu("Minimap/Capture Snapshot")]
    public void CaptureSnapshot()
    {
        // Bounds are measured first because UpdateSnapshotMapping and the camera setup both derive
        // from them; with no matching renderers the old map stays and a warning is logged.
        hasWorldBounds = TryCalculateWorldBounds(out worldBounds);
        if (!hasWorldBounds)
        {
            Debug.LogWarning("SnapshotMinimapController: не удалось рассчитать границы мира для миникарты.", this);
            return;
        }

        UpdateSnapshotMapping(worldBounds);
        Camera camera = EnsureSnapshotCamera();
        SetupSnapshotCamera(camera, worldBounds);

        if (snapshotTexture != null)
        {
            snapshotTexture.Release();
            Destroy(snapshotTexture);
        }

        // The square texture has a 24-bit depth buffer so the top-down render sorts geometry
        // correctly; it replaces the one released just above.
        snapshotTexture = new RenderTexture(textureSize, textureSize, 24, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB)
        {
            antiAliasing = 1,
            filterMode = FilterMode.Bilinear,
            name = "Generated Minimap Snapshot"
        };
        snapshotTexture.Create();

        // Characters and particles are disabled only for the single Render call and re-enabled
        // right after it, so the live scene is unaffected.
        List<Renderer> hiddenRenderers = HideRenderersForSnapshot();
        camera.enabled = true;
        camera.targetTexture = snapshotTexture;
        // The texture is cleared to the background colour and depth before rendering, so areas
        // with no geometry show that colour.
        ClearRenderTexture(snapshotTexture, backgroundColor);
        camera.Render();
        // Detaching the target afterwards stops the camera from drawing into the snapshot again if
        // it stays enabled.
        camera.targetTexture = null;
        RestoreHiddenRenderers(hiddenRenderers);

        if (disableSnapshotCameraAfterRender)
        {
            camera.enabled = false;
        }

        // With stylizing on, the image shows a CPU-processed copy, while snapshotTexture is kept
        // and freed in OnDestroy.
        if (mapImage != null)
        {
            mapImage.texture = stylizeSnapshot
                ? CreateStylizedSnapshotTexture(snapshotTexture)
                : snapshotTexture;
        }
    }

    private void ScheduleSnapshotCapture()
    {
        // A coroutine cannot start on an inactive or disabled component, so the capture runs at
        // once in that case. isActiveAndEnabled is still false in Awake, so the flags are read.
        if (!enabled || !gameObject.activeInHierarchy)
        {
            CaptureSnapshot();
            return;
        }

        if (snapshotRoutine != null)
        {
            StopCoroutine(snapshotRoutine);
        }

        snapshotRoutine = StartCoroutine(CaptureSnapshotWhenReady());
    }

    /// <summary>
    /// Waits one frame and then to the end of the next rendered frame, so scene objects have
    /// finished their Start methods before bounds are measured and rendered.
    /// </summary>
    private System.Collections.IEnumerator CaptureSnapshotWhenReady()
    {
        yield return null;
        yield return new WaitForEndOfFrame();
        CaptureSnapshot();
        snapshotRoutine = null;
    }

    /// <summary>
    /// Clears both colour and depth of the texture, then restores the previously active render
    /// texture so other rendering does not end up drawing into the snapshot.
    /// </summary>
    private static void ClearRenderTexture(RenderTexture texture, Color color)
    {
        if (texture == null)
        {
            return;
        }

        RenderTexture previousActive = RenderTexture.active;
        RenderTexture.active = texture;
        GL.Clear(true, true, color);
        RenderTexture.active = previousActive;
    }

    /// <summary>
    /// Runs once from Awake: sets the marker parent, fixes the map's anchors, builds the circular
    /// mask and applies database icons to the player and quest icons.
    /// </summary>
    private void PrepareUi()
    {
        if (markerRoot == null && mapImage != null)
        {
            // Without an assigned marker root, icons are placed in the map image's parent, which
            // is also the rect whose size sets the map scale.
            markerRoot = mapImage.rectTransform.parent as RectTransform;
        }

        PrepareMapRectTransform();
        PrepareCircleMask();
        ApplyIcon(playerIcon, MinimapIconType.Player);
        ApplyIcon(questTargetIcon, MinimapIconType.QuestTarget);

        // The quest icon starts hidden and UpdateQuestIcon only shows it once a target passes
        // ShouldShowQuestTarget; the tracked prefab is hidden so the template itself never
        // appears.
        if (questTargetIcon != null)
        {
            questTargetIcon.gameObject.SetActive(false);
        }

        if (trackedIconPrefab != null)
        {
            trackedIconPrefab.gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// Centre anchors and pivot make anchoredPosition an offset from the parent's centre, which
    /// UpdateMapView relies on; it is reapplied every frame in case the layout was changed.
    /// </summary>
    private void PrepareMapRectTransform()
    {
        if (mapImage == null)
        {
            return;
        }

        RectTransform mapRect = mapImage.rectTransform;
        mapRect.anchorMin = new Vector2(0.5f, 0.5f);
        mapRect.anchorMax = new Vector2(0.5f, 0.5f);
        mapRect.pivot = new Vector2(0.5f, 0.5f);
    }

    /// <summary>
    /// Only generates a circle sprite when none is assigned; a Mask with its graphic hidden clips
    /// the map and icons to the sprite's alpha without drawing the sprite itself.
    /// </summary>
    private void PrepareCircleMask()
    {
        if (circularMaskImage == null)
        {
            return;
        }

        if (circularMaskImage.sprite == null)
        {
            circularMaskImage.sprite = CreateCircleSprite(128);
            circularMaskImage.type = Image.Type.Simple;
        }

        Mask mask = circularMaskImage.GetComponent<Mask>();
        if (mask == null)
        {
            mask = circularMaskImage.gameObject.AddComponent<Mask>();
        }

        mask.showMaskGraphic = false;
    }

    /// <summary>
    /// Builds a white disc with a 1.5 pixel soft edge; for size 128 the centre is 63.5 and the
    /// radius 63, so a pixel 62 away gets alpha (63-62)/1.5 ≈ 0.67 and any pixel 63 or more away is
    /// transparent.
    /// </summary>
    private Sprite CreateCircleSprite(int size)
    {
        Texture2D texture = new Texture2D(size, size, TextureFormat.RGBA32, false);
        Color transparent = new Color(1f, 1f, 1f, 0f);
        Color opaque = Color.white;
        // Pixel centres run from 0 to size-1, so the centre sits at (size-1)/2 and the disc stays
        // symmetric on an even size.
        Vector2 center = new Vector2((size - 1) * 0.5f, (size - 1) * 0.5f);
        float radius = size * 0.5f - 1f;
        float feather = 1.5f;

        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                float distance = Vector2.Distance(new Vector2(x, y), center);
                float alpha = Mathf.Clamp01((radius - distance) / feather);
                texture.SetPixel(x, y, Color.Lerp(transparent, opaque, alpha));
            }
        }

        texture.Apply();
        generatedCircleSprite = Sprite.Create(texture, new Rect(0f, 0f, size, size), new Vector2(0.5f, 0.5f), 100f);
        return generatedCircleSprite;
    }

    /// <summary>
    /// Grows one box around all matching renderers: those under worldRoot including inactive ones,
    /// or otherwise all active renderers in the scene; particle renderers and those outside
    /// renderLayers are skipped.
    /// </summary>
    private bool TryCalculateWorldBounds(out Bounds bounds)
    {
        bounds = new Bounds(Vector3.zero, Vector3.zero);
        bool found = false;
        Renderer[] renderers = worldRoot != null
            ? worldRoot.GetComponentsInChildren<Renderer>(true)
            : FindObjectsByType<Renderer>(FindObjectsInactive.Exclude, FindObjectsSortMode.None);

        foreach (Renderer targetRenderer in renderers)
        {
            if (targetRenderer == null || targetRenderer is ParticleSystemRenderer || !IsInRenderLayer(targetRenderer.gameObject.layer))
            {
                continue;
            }

            if (!found)
            {
                bounds = targetRenderer.bounds;
                found = true;
            }
            else
            {
                bounds.Encapsulate(targetRenderer.bounds);
            }
        }

        if (found)
        {
            // Bounds.Expand adds its amount to the full size, so passing twice the padding widens
            // each side by worldPadding; for example 12 adds 12 metres on every face.
            bounds.Expand(worldPadding * 2f);
        }

        return found;
    }

    /// <summary>
    /// Tests the layer's bit in the mask; for example, layer 8 is included only when bit 256 is
    /// set, and an empty mask lets every layer through.
    /// </summary>
    private bool IsInRenderLayer(int layer)
    {
        return renderLayers.value == 0 || (renderLayers.value & (1 << layer)) != 0;
    }

    /// <summary>
    /// Uses the assigned camera when there is one; otherwise it creates a bare camera once and
    /// stores it in both fields, so later captures reuse it.
    /// </summary>
    private Camera EnsureSnapshotCamera()
    {
        if (snapshotCamera != null)
        {
            return snapshotCamera;
        }

        GameObject cameraObject = new GameObject("[Generated Minimap Snapshot Camera]")
        {
            hideFlags = HideFlags.DontSave
        };

        snapshotCamera = cameraObject.AddComponent<Camera>();
        generatedSnapshotCamera = snapshotCamera;
        return snapshotCamera;
    }

    /// <summary>
    /// Places an orthographic camera straight down over the snapshot square, above the highest
    /// point of the bounds by cameraHeight.
    /// </summary>
    private void SetupSnapshotCamera(Camera camera, Bounds bounds)
    {
        camera.transform.position = new Vector3(snapshotWorldCenter.x, bounds.max.y + cameraHeight, snapshotWorldCenter.z);
        camera.transform.rotation = Quaternion.Euler(90f, 0f, 0f);
        camera.orthographic = true;
        // Orthographic size is half the view height, so setting it to the half-size frames the
        // square area; it never drops below 1.
        camera.orthographicSize = Mathf.Max(1f, snapshotWorldHalfSize);
        camera.nearClipPlane = 0.1f;
        // The far plane reaches 50 metres below the bounds; for bounds from y=0 to y=20 and height
        // 180, the camera sits at 200 with a far plane of 250, reaching y=-50.
        camera.farClipPlane = cameraHeight + bounds.size.y + 50f;
        camera.cullingMask = renderLayers.value == 0 ? ~0 : renderLayers.value;
        camera.clearFlags = CameraClearFlags.SolidColor;
        camera.backgroundColor = backgroundColor;
        camera.allowHDR = false;
        camera.allowMSAA = true;
    }

    /// <summary>
    /// Scales the map image so visibleWorldRadius metres span the circle, then shifts it so the
    /// player's spot on the snapshot lies at the parent's centre, where the player icon stays.
    /// </summary>
    private void UpdateMapView()
    {
        if (mapImage == null || PlayerTransform == null || !hasWorldBounds)
        {
            return;
        }

        RectTransform mapRect = mapImage.rectTransform;
        RectTransform parentRect = mapRect.parent as RectTransform;
        PrepareMapRectTransform();

        if (parentRect == null)
        {
            return;
        }

        Rect parentBounds = parentRect.rect;
        // The smaller side of the parent is the circle's diameter; a collapsed parent of zero size
        // leaves the map as it was.
        float mapSize = Mathf.Min(parentBounds.width, parentBounds.height);
        if (mapSize <= 0f)
        {
            return;
        }

        EnsureSnapshotMapping();
        float snapshotWorldSize = snapshotWorldHalfSize * 2f;
        float visibleWorldSize = Mathf.Max(1f, visibleWorldRadius * 2f);
        // For a 200 pixel circle, a snapshot half-size of 100 (200 metres across) and a radius of
        // 45 (90 metres visible), the image is 200*200/90 ≈ 444 pixels wide.
        float textureSizeInPixels = mapSize * snapshotWorldSize / visibleWorldSize;
        mapRect.sizeDelta = new Vector2(textureSizeInPixels, textureSizeInPixels);

        // With that 444 pixel image and the player at normalized (0.75, 0.5), the player is about
        // 111 pixels right of the image centre, so the image is moved about 111 pixels left.
        Vector2 normalizedPlayerPosition = WorldToMapNormalized(PlayerTransform.position);
        Vector2 playerPosition = new Vector2(
            (normalizedPlayerPosition.x - 0.5f) * textureSizeInPixels,
            (normalizedPlayerPosition.y - 0.5f) * textureSizeInPixels
        );
        mapRect.anchoredPosition = -playerPosition;

        if (rotateMapWithPlayer)
        {
            // Map and icons turn by the same yaw, so quest and tracked markers line up with the
            // rotated picture. The image turns about its centre, so its shift turns too and the
            // player's spot stays at the circle centre.
            mapRect.localRotation = Quaternion.Euler(0f, 0f, PlayerTransform.eulerAngles.y);
            mapRect.anchoredPosition = -(Vector2)(mapRect.localRotation * playerPosition);
        }
        else
        {
            mapRect.localRotation = Quaternion.identity;
        }
    }

    /// <summary>
    /// Maps world X to the 0..1 horizontal and world Z to the 0..1 vertical of the top-down
    /// snapshot; InverseLerp clamps, so a position outside the square pins to its edge.
    /// </summary>
    private Vector2 WorldToMapNormalized(Vector3 worldPosition)
    {
        EnsureSnapshotMapping();

        float left = snapshotWorldCenter.x - snapshotWorldHalfSize;
        float right = snapshotWorldCenter.x + snapshotWorldHalfSize;
        float bottom = snapshotWorldCenter.z - snapshotWorldHalfSize;
        float top = snapshotWorldCenter.z + snapshotWorldHalfSize;

        float x = Mathf.InverseLerp(left, right, worldPosition.x);
        float y = Mathf.InverseLerp(bottom, top, worldPosition.z);

        return new Vector2(x, y);
    }

    /// <summary>
    /// Recomputes the mapping only when the half-size is not positive; since UpdateSnapshotMapping
    /// floors it at 1 and the field starts at 1, normal use leaves it unchanged.
    /// </summary>
    private void EnsureSnapshotMapping()
    {
        if (snapshotWorldHalfSize > 0f)
        {
            return;
        }

        UpdateSnapshotMapping(worldBounds);
    }

    private void UpdateSnapshotMapping(Bounds bounds)
    {
        snapshotWorldCenter = bounds.center;
        // The area is a square using the larger of the X and Z extents, so it matches the square
        // texture; bounds of 300 by 100 metres give a half-size of 150 and a 300 metre square.
        snapshotWorldHalfSize = Mathf.Max(1f, bounds.extents.x, bounds.extents.z);
    }

    private void UpdatePlayerIcon()
    {
        if (playerIcon == null || PlayerTransform == null)
        {
            return;
        }

        // The player icon stays at the circle's centre because the map moves under it.
        playerIcon.rectTransform.anchoredPosition = Vector2.zero;
        playerIcon.gameObject.SetActive(true);

        if (rotatePlayerIcon)
        {
            // A map turned with the player already shows the player's yaw, so the icon turns by it
            // too and shows the source's heading on that map.
            float iconAngle = TryGetPlayerIconAngle(out float sourceAngle)
                ? sourceAngle + (rotateMapWithPlayer ? PlayerTransform.eulerAngles.y : 0f) + playerIconRotationOffset
                : playerIconRotationOffset;
            playerIcon.rectTransform.localRotation = Quaternion.Euler(0f, 0f, iconAngle);
        }
        else
        {
            playerIcon.rectTransform.localRotation = Quaternion.identity;
        }
    }

    /// <summary>
    /// Hides the quest icon each frame that a condition fails, so a target reappears as soon as all
    /// checks pass again.
    /// </summary>
    private void UpdateQuestIcon()
    {
        if (questTargetIcon == null)
        {
            return;
        }

        if (!showQuestTarget || currentQuestTarget == null || !ShouldShowQuestTarget())
        {
            questTargetIcon.gameObject.SetActive(false);
            return;
        }

        questTargetIcon.gameObject.SetActive(true);
        PositionIcon(
            questTargetIcon.rectTransform,
            GetQuestTargetWorldPosition(currentQuestTarget),
            clampQuestTargetToEdge
        );
    }

    /// <summary>
    /// Checks run in a fixed order: player and progress manager present, hub tutorial completed if
    /// required, not paused if required, and no dialogue running if required.
    /// </summary>
    private bool ShouldShowQuestTarget()
    {
        if (PlayerTransform == null || progressManager == null)
        {
            return false;
        }

        if (showOnlyAfterHubTutorial && !progressManager.HubTutorialCompleted)
        {
            return false;
        }

        if (hideDuringPause && PauseMenuController.IsPaused)
        {
            return false;
        }

        if (hideDuringTessaDialogue && IsTessaDialogueRunning())
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Shows and places one image per active world icon, then destroys images for icons no longer
    /// in the list.
    /// </summary>
    private void UpdateTrackedIcons()
    {
        if (trackedIconPrefab == null)
        {
            return;
        }

        IReadOnlyList<MinimapWorldIcon> activeIcons = MinimapWorldIcon.GetActiveIcons();
        for (int i = activeIcons.Count - 1; i >= 0; i--)
        {
            MinimapWorldIcon worldIcon = activeIcons[i];
            // Null or disabled entries are skipped here; removal below depends only on whether an
            // icon is in the active list.
            if (worldIcon == null || !worldIcon.isActiveAndEnabled)
            {
                continue;
            }

            // A newly created image is a copy of the hidden prefab, so it only becomes visible at
            // the SetActive call after it is styled and placed.
            Image iconImage = GetOrCreateTrackedIcon(worldIcon);
            ApplyTrackedIconAppearance(iconImage, worldIcon);
            PositionIcon(iconImage.rectTransform, worldIcon.WorldPosition, worldIcon.ClampToEdge);
            iconImage.gameObject.SetActive(true);
        }

        RemoveStaleTrackedIcons(activeIcons);
    }

    /// <summary>
    /// Reuses the stored image unless it has been destroyed, in which case a new copy replaces the
    /// dictionary entry.
    /// </summary>
    private Image GetOrCreateTrackedIcon(MinimapWorldIcon worldIcon)
    {
        if (trackedIcons.TryGetValue(worldIcon, out Image existingIcon) && existingIcon != null)
        {
            return existingIcon;
        }

        Image createdIcon = Instantiate(trackedIconPrefab, markerRoot != null ? markerRoot : trackedIconPrefab.transform.parent);
        trackedIcons[worldIcon] = createdIcon;
        return createdIcon;
    }

    private void ApplyTrackedIconAppearance(Image image, MinimapWorldIcon worldIcon)
    {
        if (image == null || worldIcon == null)
        {
            return;
        }

        // Each property uses the icon's own override first, then the database entry for its type,
        // and finally a null sprite, white tint or 18 by 18 size when there is no database.
        Sprite sprite = worldIcon.OverrideIcon != null
            ? worldIcon.OverrideIcon
            : iconDatabase != null ? iconDatabase.GetIcon(worldIcon.Type) : null;
        image.sprite = sprite;

        Color tint = worldIcon.UseOverrideTint
            ? worldIcon.OverrideTint
            : iconDatabase != null ? iconDatabase.GetTint(worldIcon.Type) : Color.white;
        image.color = tint;

        Vector2 size = worldIcon.UseOverrideSize
            ? worldIcon.OverrideSize
            : iconDatabase != null ? iconDatabase.GetSize(worldIcon.Type) : new Vector2(18f, 18f);
        image.rectTransform.sizeDelta = size;
    }

    /// <summary>
    /// Collects stale keys first because removing from a dictionary while enumerating it throws;
    /// the list is only allocated when something is stale.
    /// </summary>
    private void RemoveStaleTrackedIcons(IReadOnlyList<MinimapWorldIcon> activeIcons)
    {
        List<MinimapWorldIcon> staleIcons = null;
        foreach (KeyValuePair<MinimapWorldIcon, Image> pair in trackedIcons)
        {
            bool isActive = false;
            for (int i = 0; i < activeIcons.Count; i++)
            {
                if (activeIcons[i] == pair.Key)
                {
                    isActive = true;
                    break;
                }
            }

            if (!isActive)
            {
                staleIcons ??= new List<MinimapWorldIcon>();
                staleIcons.Add(pair.Key);
            }
        }

        if (staleIcons == null)
        {
            return;
        }

        for (int i = 0; i < staleIcons.Count; i++)
        {
            MinimapWorldIcon worldIcon = staleIcons[i];
            if (trackedIcons.TryGetValue(worldIcon, out Image image) && image != null)
            {
                Destroy(image.gameObject);
            }

            trackedIcons.Remove(worldIcon);
        }
    }

    /// <summary>
    /// Turns an offset in world metres into a UI offset from the circle's centre, scaled so
    /// visibleWorldRadius metres reach the rim.
    /// </summary>
    private void PositionIcon(RectTransform icon, Vector3 worldPosition, bool clampToEdge)
    {
        if (icon == null || markerRoot == null || PlayerTransform == null)
        {
            return;
        }

        // Height is dropped so only the flat X and Z distance counts.
        Vector3 worldDelta = worldPosition - PlayerTransform.position;
        worldDelta.y = 0f;

        Vector2 directionAndDistance = new Vector2(worldDelta.x, worldDelta.z);
        // Rotates the offset by the player's yaw with the standard 2D rotation, the same angle
        // applied to the map image, so icons stay on their spot in the rotated picture.
        if (rotateMapWithPlayer)
        {
            float angleRad = PlayerTransform.eulerAngles.y * Mathf.Deg2Rad;
            float sin = Mathf.Sin(angleRad);
            float cos = Mathf.Cos(angleRad);
            directionAndDistance = new Vector2(
                directionAndDistance.x * cos - directionAndDistance.y * sin,
                directionAndDistance.x * sin + directionAndDistance.y * cos
            );
        }

        float maxMapRadius = Mathf.Min(markerRoot.rect.width, markerRoot.rect.height) * 0.5f;
        float iconSize = Mathf.Max(icon.rect.width, icon.rect.height) * 0.5f;
        float clampRadius = Mathf.Max(0f, maxMapRadius - iconSize - edgePadding);
        // With a 200 by 200 marker root, a 20 pixel icon and padding 8, the clamp radius is
        // 100-10-8 = 82; a target 90 metres east with radius 45 gets an offset of 200, which
        // clamping cuts to 82.
        Vector2 mapOffset = directionAndDistance / Mathf.Max(1f, visibleWorldRadius) * maxMapRadius;

        if (clampToEdge && mapOffset.magnitude > clampRadius)
        {
            mapOffset = mapOffset.normalized * clampRadius;
        }

        icon.anchoredPosition = mapOffset;
        // Rotation is reset so icons stay upright even when the map turns.
        icon.localRotation = Quaternion.identity;
    }

    /// <summary>
    /// Schedules the next timed refresh before searching, and reacquires the progress manager and
    /// player if they are missing, since either can appear after this component starts.
    /// </summary>
    private void RefreshQuestTarget()
    {
        nextTargetRefreshTime = Time.unscaledTime + Mathf.Max(0.05f, targetRefreshInterval);

        if (progressManager == null)
        {
            progressManager = ProgressManager.EnsureInstance();
        }

        if (playerMovement == null)
        {
            ResolvePlayer();
        }

        currentQuestTarget = FindBestQuestTarget();
    }

    /// <summary>
    /// Picks the marker that matches current progress with the highest priority, using the smaller
    /// squared distance to the player to break ties; with no player, none is chosen.
    /// </summary>
    private NavigationTargetMarker FindBestQuestTarget()
    {
        if (progressManager == null || PlayerTransform == null)
        {
            return null;
        }

        IReadOnlyList<NavigationTargetMarker> markers = NavigationTargetMarker.GetActiveMarkers();
        NavigationTargetMarker best = null;
        int bestPriority = int.MinValue;
        float bestDistance = float.PositiveInfinity;

        for (int i = 0; i < markers.Count; i++)
        {
            NavigationTargetMarker marker = markers[i];
            if (marker == null || !marker.Matches(progressManager))
            {
                continue;
            }

            int priority = marker.Priority;
            float distance = Vector3.SqrMagnitude(GetQuestTargetWorldPosition(marker) - PlayerTransform.position);

            // Priority always beats distance: a priority 2 marker 100 metres away wins over a
            // priority 1 marker 5 metres away.
            if (priority > bestPriority || (priority == bestPriority && distance < bestDistance))
            {
                best = marker;
                bestPriority = priority;
                bestDistance = distance;
            }
        }

        return best;
    }

    /// <summary>
    /// The same choice of position is used both for ranking markers and for placing the icon, so
    /// the chosen target and its drawn spot agree.
    /// </summary>
    private Vector3 GetQuestTargetWorldPosition(NavigationTargetMarker marker)
    {
        if (marker == null)
        {
            return Vector3.zero;
        }

        return useNavigationTargetOffset ? marker.WorldPosition : marker.WorldPositionWithoutOffset;
    }

    /// <summary>
    /// With no icon database the image keeps whatever sprite, colour and size it already had.
    /// </summary>
    private void ApplyIcon(Image image, MinimapIconType type)
    {
        if (image == null || iconDatabase == null)
        {
            return;
        }

        image.sprite = iconDatabase.GetIcon(type);
        image.color = iconDatabase.GetTint(type);
        image.rectTransform.sizeDelta = iconDatabase.GetSize(type);
    }

    private void ResolvePlayer()
    {
        playerMovement = FindFirstObjectByType<PlayerMovement>();
        if (playerMovement == null)
        {
            playerStoryLock = null;
            return;
        }

        // The lock is looked up on the player object first and then in its children.
        playerStoryLock = playerMovement.GetComponent<PlayerStoryLock>();
        if (playerStoryLock == null)
        {
            playerStoryLock = playerMovement.GetComponentInChildren<PlayerStoryLock>();
        }
    }

    /// <summary>
    /// Caches the guide once found; while none exists, each call searches the scene again.
    /// </summary>
    private bool IsTessaDialogueRunning()
    {
        if (tessaHubGuide == null)
        {
            tessaHubGuide = FindFirstObjectByType<TessaHubGuide>();
        }

        return tessaHubGuide != null && tessaHubGuide.IsDialogueRunning;
    }

    /// <summary>
    /// Returns a UI angle for the player icon from the chosen source, or false when the source is
    /// None, is missing or gives a near-zero flat direction.
    /// </summary>
    private bool TryGetPlayerIconAngle(out float angle)
    {
        angle = 0f;
        if (playerRotationSource == MinimapPlayerRotationSource.None)
        {
            return false;
        }

        Vector3 direction = Vector3.zero;
        switch (playerRotationSource)
        {
            case MinimapPlayerRotationSource.AimDirection:
                if (playerMovement != null)
                {
                    direction = playerMovement.LastAimDirection;
                }
                break;
            case MinimapPlayerRotationSource.VisualForward:
                Transform visualRoot = FindPlayerVisualRoot();
                direction = visualRoot != null
                    ? visualRoot.forward
                    : PlayerTransform != null ? PlayerTransform.forward : Vector3.zero;
                break;
            case MinimapPlayerRotationSource.TransformForward:
                direction = PlayerTransform != null ? PlayerTransform.forward : Vector3.zero;
                break;
            case MinimapPlayerRotationSource.MovementDirection:
                Rigidbody body = playerMovement != null ? playerMovement.GetComponent<Rigidbody>() : null;
                if (body != null)
                {
                    direction = body.linearVelocity;
                }
                break;
        }

        direction.y = 0f;
        // A squared length below 0.0001 means a flat speed or length under 0.01; a player standing
        // still with MovementDirection then gets only the fixed offset.
        if (direction.sqrMagnitude < 0.0001f)
        {
            return false;
        }

        direction.Normalize();
        // The negated Atan2 of X over Z turns world heading into a UI Z rotation: facing +Z gives
        // 0 and facing +X gives -90, which turns an upward icon to point right.
        angle = -Mathf.Atan2(direction.x, direction.z) * Mathf.Rad2Deg;
        return true;
    }

    /// <summary>
    /// Uses the first Animator on the player or its children as the visual root, falling back to
    /// the player object itself.
    /// </summary>
    private Transform FindPlayerVisualRoot()
    {
        if (playerMovement == null)
        {
            return null;
        }

        Animator animator = playerMovement.GetComponentInChildren<Animator>();
        return animator != null ? animator.transform : playerMovement.transform;
    }

    /// <summary>
    /// Disables every active, enabled renderer that should be hidden and returns just those, so
    /// renderers that were already disabled stay so; null means nothing was hidden.
    /// </summary>
    private List<Renderer> HideRenderersForSnapshot()
    {
        Renderer[] renderers = FindObjectsByType<Renderer>(FindObjectsInactive.Exclude, FindObjectsSortMode.None);
        List<Renderer> hiddenRenderers = null;

        for (int i = 0; i < renderers.Length; i++)
        {
            Renderer targetRenderer = renderers[i];
            if (targetRenderer == null || !targetRenderer.enabled || !ShouldHideRendererFromSnapshot(targetRenderer))
            {
                continue;
            }

            hiddenRenderers ??= new List<Renderer>();
            hiddenRenderers.Add(targetRenderer);
            targetRenderer.enabled = false;
        }

        return hiddenRenderers;
    }

    /// <summary>
    /// Particles are hidden under their own flag, checked before the character flag; character
    /// parts are found by any of the listed components on the renderer or its parents.
    /// </summary>
    private bool ShouldHideRendererFromSnapshot(Renderer renderer)
    {
        if (hideParticlesInSnapshot && renderer is ParticleSystemRenderer)
        {
            return true;
        }

        if (!hideCharactersInSnapshot)
        {
            return false;
        }

        Transform target = renderer.transform;
        return target.GetComponentInParent<PlayerMovement>() != null
            || target.GetComponentInParent<EnemyAIBase>() != null
            || target.GetComponentInParent<AlliedNpcAI>() != null
            || target.GetComponentInParent<TessaHubGuide>() != null
            || target.GetComponentInParent<NpcPushProtection>() != null
            || target.GetComponentInParent<NpcTransformationSequence>() != null
            || target.GetComponentInParent<AlchemistQuestGiver>() != null;
    }

    private void DisableLegacyNavigationArrowsIfNeeded()
    {
        if (!disableLegacyNavigationArrow)
        {
            return;
        }

        // Inactive objects are included so arrows that become active later are already disabled.
        NavigationArrowController[] arrows = FindObjectsByType<NavigationArrowController>(FindObjectsInactive.Include, FindObjectsSortMode.None);
        for (int i = 0; i < arrows.Length; i++)
        {
            if (arrows[i] != null && arrows[i].enabled)
            {
                arrows[i].enabled = false;
            }
        }
    }

    /// <summary>
    /// Re-enables only the renderers recorded by HideRenderersForSnapshot, skipping any destroyed
    /// in between; a null list means nothing was hidden.
    /// </summary>
    private static void RestoreHiddenRenderers(List<Renderer> renderers)
    {
        if (renderers == null)
        {
            return;
        }

        for (int i = 0; i < renderers.Count; i++)
        {
            if (renderers[i] != null)
            {
                renderers[i].enabled = true;
            }
        }
    }

    /// <summary>
    /// Reads the render back to the CPU, blends each pixel toward a 3 by 3 blur, posterizes it and
    /// darkens it along edges, then returns a new texture that replaces the previous stylized one.
    /// </summary>
    private Texture2D CreateStylizedSnapshotTexture(RenderTexture source)
    {
        if (stylizedSnapshotTexture != null)
        {
            Destroy(stylizedSnapshotTexture);
        }

        // ReadPixels copies from the active render texture, so the snapshot is made active for the
        // read and the earlier active target restored afterwards.
        RenderTexture previousActive = RenderTexture.active;
        RenderTexture.active = source;
        Texture2D readable = new Texture2D(source.width, source.height, TextureFormat.RGBA32, false);
        readable.ReadPixels(new Rect(0f, 0f, source.width, source.height), 0, 0);
        readable.Apply();
        RenderTexture.active = previousActive;

        Color32[] pixels = readable.GetPixels32();
        // Blur and edge samples read from this untouched copy, so pixels already processed in this
        // pass do not feed into their neighbours.
        Color32[] original = new Color32[pixels.Length];
        pixels.CopyTo(original, 0);

        int width = readable.width;
        int height = readable.height;
        // Posterizing rounds each channel to the nearest multiple of 1/steps; with 10 steps a red
        // of 0.43 becomes 0.4 and 0.46 becomes 0.5.
        int steps = Mathf.Max(2, colorSteps);
        float blend = Mathf.Clamp01(watercolorBlend);
        float outline = Mathf.Clamp01(outlineStrength);

        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                int index = y * width + x;
                Color color = original[index];
                Color blurred = SampleBlurred(original, width, height, x, y);
                color = Color.Lerp(color, blurred, blend);

                color.r = Mathf.Round(color.r * steps) / steps;
                color.g = Mathf.Round(color.g * steps) / steps;
                color.b = Mathf.Round(color.b * steps) / steps;

                // Edge strength scales how far the colour moves toward 72% of itself; an edge
                // value of 0.32 with outline 0.18 darkens the pixel by about 0.32*0.18*0.28 ≈
                // 1.6%.
                float edge = SampleEdge(original, width, height, x, y);
                color = Color.Lerp(color, color * 0.72f, edge * outline);
                // Alpha is forced to 1 so the map stays opaque inside the circular mask.
                color.a = 1f;
                pixels[index] = color;
            }
        }

        readable.SetPixels32(pixels);
        readable.Apply();
        stylizedSnapshotTexture = readable;
        return stylizedSnapshotTexture;
    }

    /// <summary>
    /// Averages the 3 by 3 neighbourhood; at the borders coordinates are clamped, so edge pixels
    /// are counted several times and the count is always 9.
    /// </summary>
    private static Color SampleBlurred(Color32[] pixels, int width, int height, int x, int y)
    {
        Color sum = Color.clear;
        int count = 0;

        for (int oy = -1; oy <= 1; oy++)
        {
            int sy = Mathf.Clamp(y + oy, 0, height - 1);
            for (int ox = -1; ox <= 1; ox++)
            {
                int sx = Mathf.Clamp(x + ox, 0, width - 1);
                sum += pixels[sy * width + sx];
                count++;
            }
        }

        return sum / Mathf.Max(1, count);
    }

    /// <summary>
    /// Takes the grayscale difference between the left and right neighbours and between the upper
    /// and lower ones, clamped to the image, as a simple gradient.
    /// </summary>
    private static float SampleEdge(Color32[] pixels, int width, int height, int x, int y)
    {
        int centerLeft = y * width + Mathf.Max(0, x - 1);
        int centerRight = y * width + Mathf.Min(width - 1, x + 1);
        int centerTop = Mathf.Max(0, y - 1) * width + x;
        int centerBottom = Mathf.Min(height - 1, y + 1) * width + x;

        Color horizontal = (Color)pixels[centerLeft] - (Color)pixels[centerRight];
        Color vertical = (Color)pixels[centerTop] - (Color)pixels[centerBottom];
        // The squared gradient is scaled by 8 and clamped; a horizontal difference of 0.2 with no
        // vertical difference gives 0.04*8 = 0.32.
        float magnitude = horizontal.grayscale * horizontal.grayscale + vertical.grayscale * vertical.grayscale;
        return Mathf.Clamp01(magnitude * 8f);
    }

    /// <summary>
    /// Quest and progress events refresh the target at once instead of waiting for the timer, and
    /// push the next timed refresh back.
    /// </summary>
    private void HandleProgressChanged()
    {
        RefreshQuestTarget();
    }
}
