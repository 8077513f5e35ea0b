/*
 * Freezes the player during story moments with a counted lock: each PushLock locks movement,
 * shooting and stealth input, and control returns only when PopLock brings the depth back to zero
 * or ClearLocks resets it. Unity's null check on this makes every call do nothing once the
 * component is destroyed.
 */
using UnityEngine;

[DisallowMultipleComponent]
public sealed class PlayerStoryLock : MonoBehaviour
{
    [SerializeField] PlayerMovement movement;
    [SerializeField] PlayerCrossbowShooter crossbowShooter;
    [SerializeField] PlayerStealthAbility stealthAbility;
    [SerializeField] Rigidbody playerRigidbody;
    [SerializeField] bool lockRotation = true;

    /// <summary>
    /// Outstanding pushes, e.g. two pushes and one pop leave it at 1 with the player still locked;
    /// pops below zero are clamped.
    /// </summary>
    int lockDepth;

    public bool IsLocked => this != null && lockDepth > 0;
    public bool IsInteractionLocked => IsLocked;

    void Reset()
    {
        ResolveReferences();
    }

    void Awake()
    {
        ResolveReferences();
    }

    public void PushLock()
    {
        if (this == null)
            return;

        lockDepth++;
        // The lock is reapplied on every push, so velocity is zeroed again even when already
        // locked.
        ApplyLock(true);
    }

    public void PopLock()
    {
        if (this == null)
            return;

        lockDepth = Mathf.Max(0, lockDepth - 1);

        if (lockDepth == 0)
            ApplyLock(false);
    }

    public void ClearLocks()
    {
        if (this == null)
            return;

        lockDepth = 0;
        ApplyLock(false);
    }

    /// <summary>
    /// Not symmetric: true adds one level, but false drops all levels, including pushes made by
    /// other callers.
    /// </summary>
    public void SetStoryLocked(bool locked)
    {
        if (this == null)
            return;

        if (locked)
            PushLock();
        else
            ClearLocks();
    }

    void ApplyLock(bool locked)
    {
        if (this == null)
            return;

        ResolveReferences();

        // Rotation is frozen only while locking and only when lockRotation is set; unlocking
        // passes false for both.
        if (movement != null)
            movement.SetMovementLocked(locked, locked && lockRotation);

        if (locked)
        {
            if (crossbowShooter != null)
                crossbowShooter.DisableShooting();

            if (stealthAbility != null)
                stealthAbility.SetInputLocked(true);

            StopRigidbody();
        }
        else
        {
            if (crossbowShooter != null)
                crossbowShooter.EnableShooting();

            if (stealthAbility != null)
                stealthAbility.SetInputLocked(false);
        }
    }

    void StopRigidbody()
    {
        if (this == null || playerRigidbody == null || playerRigidbody.isKinematic)
            return;

        playerRigidbody.linearVelocity = Vector3.zero;
        playerRigidbody.angularVelocity = Vector3.zero;
    }

    void ResolveReferences()
    {
        if (this == null)
            return;

        if (movement == null)
            movement = GetComponent<PlayerMovement>();

        if (crossbowShooter == null)
            crossbowShooter = GetComponent<PlayerCrossbowShooter>();

        if (stealthAbility == null)
            stealthAbility = GetComponent<PlayerStealthAbility>();

        if (playerRigidbody == null)
            playerRigidbody = GetComponent<Rigidbody>();
    }

    /// <summary>
    /// Zeroing the depth keeps IsLocked false afterwards; no unlock is applied to the components
    /// being released.
    /// </summary>
    void OnDestroy()
    {
        lockDepth = 0;
        movement = null;
        crossbowShooter = null;
        stealthAbility = null;
        playerRigidbody = null;
    }
}
