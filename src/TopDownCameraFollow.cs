/*
 * Moves the camera each LateUpdate toward target plus offset with SmoothDamp, sets its rotation,
 * then fades renderers that block the view. If no target is assigned, it is found by tag, then by
 * PlayerMovement. A sphere cast from above the target toward the camera collects occluding
 * renderers. Each renderer gets a FadeState that snapshots its materials, and its alpha moves
 * toward occludedAlpha or back to 1. Once the alpha is fully back, the original settings are
 * restored and the entry dropped; losing the target, turning fading off or disabling the component
 * restores everything at once.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Мягкое следование обычной Unity-камерой за целью.
///
/// Порядок обновления:
/// - сначала resolve и проверка target;
/// - затем SmoothDamp;
/// - поворот камеры выполняется в этом же скрипте и только после готовности цели;
/// - LateUpdate позволяет камере обновиться после AI/игрока в текущем кадре.
///
/// Дополнительный блок фейда окклюдеров обнаруживает стены, мебель и другие объекты между
/// камерой и целью, временно делая их полупрозрачными. Для URP Lit это меняет только
/// instance-материалы renderer-а и возвращает оригинальные render queue, blend/ZWrite/keywords
/// и shadow casting после выключения/исчезновения окклюдера.
/// </summary>
public class TopDownCameraFollow : MonoBehaviour
{
    [SerializeField] private Transform target;
    [SerializeField] private bool autoFindTarget = true;
    /// <summary>
    /// The tag lookup is tried before the PlayerMovement search.
    /// </summary>
    [SerializeField] private string targetTag = "Player";

    /// <summary>
    /// Added in world space; it does not rotate with the target.
    /// </summary>
    [SerializeField] private Vector3 offset = new Vector3(0f, 12f, -8f);
    [SerializeField] private float smoothTime = 0.12f;
    /// <summary>
    /// Caps the SmoothDamp speed in units per second.
    /// </summary>
    [SerializeField] private float maxSpeed = 50f;

    [SerializeField] private bool useFixedRotation = true;
    [SerializeField] private Vector3 fixedEulerAngles = new Vector3(55f, 0f, 0f);
    /// <summary>
    /// Used only when useFixedRotation is false.
    /// </summary>
    [SerializeField] private bool lookAtTarget = false;

    [Header("Occlusion Fade")]
    [SerializeField] private bool fadeOccluders = true;
    [SerializeField] private LayerMask occluderMask = ~0;
    /// <summary>
    /// Raises the cast origin from the target's pivot, e.g. one unit above the feet.
    /// </summary>
    [SerializeField] private Vector3 occlusionTargetOffset = new Vector3(0f, 1f, 0f);
    [SerializeField, Min(0.01f)] private float occlusionProbeRadius = 0.25f;
    /// <summary>
    /// 0.32 leaves occluders at 32% opacity.
    /// </summary>
    [SerializeField, Range(0.05f, 1f)] private float occludedAlpha = 0.32f;
    /// <summary>
    /// Alpha change per unscaled second; at 8, going from 1 to 0.32 takes about 0.085 s.
    /// </summary>
    [SerializeField, Min(0.01f)] private float fadeSpeed = 8f;

    /// <summary>
    /// Every renderer whose materials have been changed; an entry is removed only after Restore or
    /// when its renderer is gone.
    /// </summary>
    private readonly Dictionary<Renderer, FadeState> fadedRenderers = new Dictionary<Renderer, FadeState>();
    /// <summary>
    /// Renderers hit by this frame's cast; renderers not in it fade back.
    /// </summary>
    private readonly HashSet<Renderer> visibleOccluders = new HashSet<Renderer>();
    /// <summary>
    /// SmoothDamp velocity carried between frames.
    /// </summary>
    private Vector3 followVelocity;

    private void Awake()
    {
        ResolveTarget();
    }

    /// <summary>
    /// Does not move the camera; SnapToTarget does.
    /// </summary>
    public void SetTarget(Transform newTarget)
    {
        target = newTarget;
    }

    /// <summary>
    /// Мгновенно переносит камеру за текущую цель без SmoothDamp.
    /// </summary>
    public void SnapToTarget()
    {
        ResolveTarget();

        if (target == null)
        {
            Debug.LogWarning("TopDownCameraFollow: Target is not assigned.", this);
            return;
        }

        // Zeroed so the next LateUpdate does not carry old momentum past the snap.
        followVelocity = Vector3.zero;
        transform.position = target.position + offset;
        ApplyRotation();
    }

    public void SnapToTarget(Transform newTarget)
    {
        SetTarget(newTarget);
        SnapToTarget();
    }

    private void LateUpdate()
    {
        // Runs every frame, so a destroyed target is replaced when auto-find can find one.
        ResolveTarget();

        if (target == null)
        {
            RestoreAllFadedRenderers();
            return;
        }

        Vector3 desiredPosition = target.position + offset;

        // SmoothDamp uses Time.deltaTime by default, so the camera stops following while timeScale
        // is 0.
        transform.position = Vector3.SmoothDamp(
            transform.position,
            desiredPosition,
            ref followVelocity,
            smoothTime,
            maxSpeed
        );

        ApplyRotation();
        // Runs after the move, so the cast uses this frame's camera position.
        UpdateOccluderFading();
    }

    private void ResolveTarget()
    {
        // An assigned target, or auto-find being off, leaves the field as it is, including null.
        if (target != null || !autoFindTarget)
        {
            return;
        }

        if (!string.IsNullOrWhiteSpace(targetTag))
        {
            GameObject tagged = GameObject.FindGameObjectWithTag(targetTag);
            if (tagged != null)
            {
                target = tagged.transform;
                return;
            }
        }

        PlayerMovement player = FindFirstObjectByType<PlayerMovement>();
        if (player != null)
        {
            target = player.transform;
        }
    }

    private void ApplyRotation()
    {
        if (useFixedRotation)
        {
            transform.rotation = Quaternion.Euler(fixedEulerAngles);
            return;
        }

        if (lookAtTarget)
        {
            // Both callers return early on a null target, so target is set here.
            Vector3 direction = target.position - transform.position;
            // Skips a near-zero direction, which LookRotation cannot turn into a rotation.
            if (direction.sqrMagnitude > 0.001f)
            {
                transform.rotation = Quaternion.LookRotation(direction.normalized, Vector3.up);
            }
        }
    }

    private void UpdateOccluderFading()
    {
        if (!fadeOccluders || target == null)
        {
            RestoreAllFadedRenderers();
            return;
        }

        visibleOccluders.Clear();

        Vector3 targetPoint = target.position + occlusionTargetOffset;
        // Casts from the target toward the camera over exactly their distance.
        Vector3 direction = transform.position - targetPoint;
        float distance = direction.magnitude;
        // The camera is within 1 cm of the target point, so there is no segment to test.
        if (distance <= 0.01f)
        {
            RestoreAllFadedRenderers();
            return;
        }

        direction /= distance;

        RaycastHit[] hits = Physics.SphereCastAll(
            targetPoint,
            occlusionProbeRadius,
            direction,
            distance,
            occluderMask,
            QueryTriggerInteraction.Ignore
        );

        for (int i = 0; i < hits.Length; i++)
        {
            Collider collider = hits[i].collider;
            // IsChildOf is also true for the target itself; this matters because SphereCastAll
            // reports colliders already overlapping the start sphere, such as the target's own.
            if (collider == null || collider.transform.IsChildOf(target))
            {
                continue;
            }

            // Colliders often live on a child or sibling of the mesh, so the nearest parent
            // renderer is used when the collider's object has none. The engine's null check is used,
            // as a missing component can be a fake null object that ?? would keep.
            Renderer renderer = collider.GetComponent<Renderer>();
            if (renderer == null)
            {
                renderer = collider.GetComponentInParent<Renderer>();
            }

            // The parent lookup can reach the target's hierarchy, so that case is checked again on
            // the renderer.
            if (renderer == null || !renderer.enabled || renderer.transform.IsChildOf(target))
            {
                continue;
            }

            visibleOccluders.Add(renderer);
            FadeState state = EnsureFadeState(renderer);
            // A renderer that is fading back and gets hit again has its target reset, so the fade
            // reverses midway.
            state.TargetAlpha = occludedAlpha;
        }

        UpdateFadeStates();
    }

    private FadeState EnsureFadeState(Renderer renderer)
    {
        if (fadedRenderers.TryGetValue(renderer, out FadeState state))
        {
            return state;
        }

        state = new FadeState(renderer);
        fadedRenderers.Add(renderer, state);
        return state;
    }

    private void UpdateFadeStates()
    {
        if (fadedRenderers.Count == 0)
        {
            return;
        }

        List<Renderer> toRemove = null;
        // Unscaled time keeps fades moving while the game is paused or frozen.
        float step = fadeSpeed * Time.unscaledDeltaTime;

        foreach (KeyValuePair<Renderer, FadeState> pair in fadedRenderers)
        {
            Renderer renderer = pair.Key;
            FadeState state = pair.Value;

            if (renderer == null)
            {
                // A destroyed renderer can no longer be restored, so it is only removed.
                toRemove ??= new List<Renderer>();
                toRemove.Add(renderer);
                continue;
            }

            bool isVisibleOccluder = visibleOccluders.Contains(renderer);
            if (!isVisibleOccluder)
            {
                // Any renderer not hit this frame heads back to full opacity.
                state.TargetAlpha = 1f;
            }

            state.CurrentAlpha = Mathf.MoveTowards(state.CurrentAlpha, state.TargetAlpha, step);

            // E.g. from 0.32 with step 8 × 0.016 = 0.128, alpha reaches 1 after six frames, and
            // Restore then brings back the opaque settings instead of applying alpha 1.
            if (state.CurrentAlpha >= 0.999f && state.TargetAlpha >= 0.999f)
            {
                state.Restore();
                toRemove ??= new List<Renderer>();
                toRemove.Add(renderer);
                continue;
            }

            state.ApplyAlpha(state.CurrentAlpha);
        }

        if (toRemove == null)
        {
            return;
        }

        // Removal waits until after the loop because changing a Dictionary during foreach throws.
        for (int i = 0; i < toRemove.Count; i++)
        {
            fadedRenderers.Remove(toRemove[i]);
        }
    }

    private void RestoreAllFadedRenderers()
    {
        foreach (FadeState state in fadedRenderers.Values)
        {
            // Restores values on the per-renderer material copies; the copies stay assigned to the
            // renderer.
            state?.Restore();
        }

        fadedRenderers.Clear();
        visibleOccluders.Clear();
    }

    private void OnDisable()
    {
        RestoreAllFadedRenderers();
    }

    /// <summary>
    /// Per-renderer snapshot of its shadow mode and of every material slot.
    /// </summary>
    private sealed class FadeState
    {
        private readonly Renderer renderer;
        private readonly MaterialState[] materialStates;
        private readonly UnityEngine.Rendering.ShadowCastingMode originalShadowCastingMode;

        public float CurrentAlpha { get; set; } = 1f;
        public float TargetAlpha { get; set; } = 1f;

        public FadeState(Renderer renderer)
        {
            this.renderer = renderer;
            // Saved before ApplyAlpha switches shadows off.
            originalShadowCastingMode = renderer.shadowCastingMode;

            // Renderer.materials hands back per-renderer copies, so the changes never reach shared
            // material assets.
            Material[] materials = renderer.materials;
            materialStates = new MaterialState[materials.Length];
            for (int i = 0; i < materials.Length; i++)
            {
                materialStates[i] = new MaterialState(materials[i]);
            }
        }

        public void ApplyAlpha(float alpha)
        {
            if (renderer == null)
            {
                return;
            }

            // A faded object would otherwise still cast its full shadow.
            if (renderer.shadowCastingMode != UnityEngine.Rendering.ShadowCastingMode.Off)
            {
                renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            }

            for (int i = 0; i < materialStates.Length; i++)
            {
                materialStates[i].ApplyAlpha(alpha);
            }
        }

        public void Restore()
        {
            if (renderer == null)
            {
                return;
            }

            for (int i = 0; i < materialStates.Length; i++)
            {
                materialStates[i].Restore();
            }

            renderer.shadowCastingMode = originalShadowCastingMode;
        }
    }

    /// <summary>
    /// Snapshot of the colour, blend, depth-write, queue and keyword settings of one material, so
    /// transparent changes can be undone.
    /// </summary>
    private sealed class MaterialState
    {
        private readonly Material material;
        private readonly bool hasBaseColor;
        private readonly bool hasColor;
        private readonly Color baseColor;
        private readonly Color color;

        private readonly int renderQueue;
        private readonly bool hasSurface;
        private readonly bool hasBlend;
        private readonly bool hasSrcBlend;
        private readonly bool hasDstBlend;
        private readonly bool hasZWrite;
        private readonly float surface;
        private readonly float blend;
        private readonly float srcBlend;
        private readonly float dstBlend;
        private readonly float zWrite;
        private readonly bool surfaceKeyword;
        private readonly bool alphaTestKeyword;
        private readonly bool alphaPremultiplyKeyword;

        public MaterialState(Material material)
        {
            this.material = material;
            if (material == null)
            {
                return;
            }

            // Both _BaseColor and _Color are probed, and each is written back only if the shader
            // has it.
            hasBaseColor = material.HasProperty("_BaseColor");
            hasColor = material.HasProperty("_Color");
            baseColor = hasBaseColor ? material.GetColor("_BaseColor") : Color.white;
            color = hasColor ? material.GetColor("_Color") : Color.white;

            renderQueue = material.renderQueue;
            hasSurface = material.HasProperty("_Surface");
            hasBlend = material.HasProperty("_Blend");
            hasSrcBlend = material.HasProperty("_SrcBlend");
            hasDstBlend = material.HasProperty("_DstBlend");
            hasZWrite = material.HasProperty("_ZWrite");

            surface = hasSurface ? material.GetFloat("_Surface") : 0f;
            blend = hasBlend ? material.GetFloat("_Blend") : 0f;
            srcBlend = hasSrcBlend ? material.GetFloat("_SrcBlend") : 0f;
            dstBlend = hasDstBlend ? material.GetFloat("_DstBlend") : 0f;
            // Defaults are never written back, because each property is restored only when it
            // exists.
            zWrite = hasZWrite ? material.GetFloat("_ZWrite") : 1f;
            surfaceKeyword = material.IsKeywordEnabled("_SURFACE_TYPE_TRANSPARENT");
            alphaTestKeyword = material.IsKeywordEnabled("_ALPHATEST_ON");
            alphaPremultiplyKeyword = material.IsKeywordEnabled("_ALPHAPREMULTIPLY_ON");
        }

        public void ApplyAlpha(float alpha)
        {
            if (material == null)
            {
                return;
            }

            // Runs on every alpha update; setting the same values again has no further effect.
            ConfigureTransparentMaterial();

            if (hasBaseColor)
            {
                // The original RGB is kept and only alpha replaced, so the original alpha returns
                // only through Restore.
                Color color = baseColor;
                color.a = alpha;
                material.SetColor("_BaseColor", color);
            }

            if (hasColor)
            {
                Color color = this.color;
                color.a = alpha;
                material.SetColor("_Color", color);
            }
        }

        public void Restore()
        {
            if (material == null)
            {
                return;
            }

            if (hasBaseColor)
            {
                material.SetColor("_BaseColor", baseColor);
            }

            if (hasColor)
            {
                material.SetColor("_Color", color);
            }

            // Queue and keywords are reset before the float properties, undoing every change
            // ConfigureTransparentMaterial makes.
            material.renderQueue = renderQueue;

            SetKeyword("_SURFACE_TYPE_TRANSPARENT", surfaceKeyword);
            SetKeyword("_ALPHATEST_ON", alphaTestKeyword);
            SetKeyword("_ALPHAPREMULTIPLY_ON", alphaPremultiplyKeyword);

            if (hasSurface)
            {
                material.SetFloat("_Surface", surface);
            }

            if (hasBlend)
            {
                material.SetFloat("_Blend", blend);
            }

            if (hasSrcBlend)
            {
                material.SetFloat("_SrcBlend", srcBlend);
            }

            if (hasDstBlend)
            {
                material.SetFloat("_DstBlend", dstBlend);
            }

            if (hasZWrite)
            {
                material.SetFloat("_ZWrite", zWrite);
            }
        }

        private void ConfigureTransparentMaterial()
        {
            if (hasSurface)
            {
                material.SetFloat("_Surface", 1f); // URP Lit: Transparent.
            }

            if (hasBlend)
            {
                material.SetFloat("_Blend", 0f); // Alpha.
            }

            if (hasSrcBlend)
            {
                material.SetFloat("_SrcBlend", (float)UnityEngine.Rendering.BlendMode.SrcAlpha);
            }

            if (hasDstBlend)
            {
                material.SetFloat("_DstBlend", (float)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
            }

            if (hasZWrite)
            {
                material.SetFloat("_ZWrite", 0f);
            }

            // Moves the material into the transparent queue so it draws after opaque objects.
            material.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent;
            material.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
            // _ALPHAPREMULTIPLY_ON is left alone here, but Restore still sets it back to its
            // captured state.
            material.DisableKeyword("_ALPHATEST_ON");
        }

        private void SetKeyword(string keyword, bool enabled)
        {
            if (enabled)
            {
                material.EnableKeyword(keyword);
            }
            else
            {
                material.DisableKeyword(keyword);
            }
        }
    }
}
