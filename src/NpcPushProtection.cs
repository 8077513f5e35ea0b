/*
 * Keeps an NPC from being shoved by physics: it makes the Rigidbody kinematic with gravity off,
 * clears leftover motion and turns off root motion on every child Animator. It applies this in
 * Reset, Awake and OnEnable, and optionally on each FixedUpdate. Objects under a player, enemy or
 * shadow boss controller are refused: the component disables itself, logs an error once and, for a
 * player body, restores dynamics and gravity.
 */
using UnityEngine;

[DisallowMultipleComponent]
public sealed class NpcPushProtection : MonoBehaviour
{
    [SerializeField] private Rigidbody targetRigidbody;
    [SerializeField] private bool addRigidbodyIfMissing = true;
    [SerializeField] private bool disableGravity = true;
    [SerializeField] private bool disableAnimatorRootMotion = true;
    /// <summary>
    /// When on, the settings are reasserted every physics step, undoing anything that turns
    /// dynamics back on.
    /// </summary>
    [SerializeField] private bool enforceSettingsWhileEnabled = true;

    private bool invalidTargetWarningShown;

    private void Reset()
    {
        ResolveReferences();
        ApplyProtection();
    }

    private void Awake()
    {
        ResolveReferences();
        ApplyProtection();
    }

    private void OnEnable()
    {
        ApplyProtection();
    }

    private void FixedUpdate()
    {
        if (enforceSettingsWhileEnabled)
        {
            ApplyProtection();
        }
    }

    [ContextMenu("NPC/Apply Push Protection")]
    public void ApplyProtection()
    {
        ResolveReferences();
        // Rejection disables the component, so FixedUpdate stops calling back in, and the flag
        // limits the error to a single log.
        if (IsInvalidTarget())
        {
            RestorePlayerBodyIfNeeded();
            enabled = false;
            if (!invalidTargetWarningShown)
            {
                Debug.LogError(
                    "NpcPushProtection нельзя использовать на Player или враге. Компонент отключён. Удалите его с этого объекта.",
                    this);
                invalidTargetWarningShown = true;
            }
            return;
        }

        if (targetRigidbody != null)
        {
            // Motion is cleared while the body is still dynamic, before it becomes kinematic.
            if (!targetRigidbody.isKinematic)
            {
                targetRigidbody.linearVelocity = Vector3.zero;
                targetRigidbody.angularVelocity = Vector3.zero;
            }

            targetRigidbody.useGravity = !disableGravity;
            targetRigidbody.collisionDetectionMode = CollisionDetectionMode.ContinuousSpeculative;
            targetRigidbody.interpolation = RigidbodyInterpolation.Interpolate;
            targetRigidbody.isKinematic = true;
        }

        if (!disableAnimatorRootMotion)
        {
            return;
        }

        Animator[] animators = GetComponentsInChildren<Animator>(true);
        for (int i = 0; i < animators.Length; i++)
        {
            if (animators[i] != null)
            {
                animators[i].applyRootMotion = false;
            }
        }
    }

    private bool IsInvalidTarget()
    {
        // Checks this object's parents first and then the Rigidbody's parents, since the assigned
        // body may sit elsewhere in the hierarchy.
        if (GetComponentInParent<PlayerMovement>() ||
            GetComponentInParent<EnemyAIBase>() ||
            GetComponentInParent<PlayerShadowBossAI>())
        {
            return true;
        }

        if (targetRigidbody == null)
        {
            return false;
        }

        return targetRigidbody.GetComponentInParent<PlayerMovement>() ||
               targetRigidbody.GetComponentInParent<EnemyAIBase>() ||
               targetRigidbody.GetComponentInParent<PlayerShadowBossAI>();
    }

    private void RestorePlayerBodyIfNeeded()
    {
        if (targetRigidbody == null || targetRigidbody.GetComponentInParent<PlayerMovement>() == null)
        {
            return;
        }

        targetRigidbody.isKinematic = false;
        targetRigidbody.useGravity = true;
    }

    private void ResolveReferences()
    {
        if (targetRigidbody == null)
        {
            targetRigidbody = GetComponent<Rigidbody>();
        }

        // A Rigidbody is added only to objects that are not rejected targets.
        if (targetRigidbody == null && addRigidbodyIfMissing && !IsInvalidTarget())
        {
            targetRigidbody = gameObject.AddComponent<Rigidbody>();
        }
    }
}
