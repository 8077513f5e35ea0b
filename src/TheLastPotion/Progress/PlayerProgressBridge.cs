/*
 * Keeps the player's health, stealth energy, arrows and position in step with ProgressManager.
 * Start restores the components from the saved snapshot and upgrades, then subscribes to their
 * change events and captures once. The handlers and CaptureNow then push each change to the
 * manager. The restoring flag mutes both while the restore writes into the components, and
 * OnDisable optionally captures before unsubscribing.
 */
using UnityEngine;

namespace TheLastPotion.Progress
{
    /// <summary>
    /// Restores and records the Player after additive scene loading.
    /// It also fills current progress from the Play-mode Inspector at the first scene start.
    /// </summary>
    [DefaultExecutionOrder(500)]
    [DisallowMultipleComponent]
    public sealed class PlayerProgressBridge : MonoBehaviour
    {
    [SerializeField] private PlayerHealth playerHealth;
    [SerializeField] private PlayerStealthAbility stealthAbility;
    [SerializeField] private PlayerCrossbowShooter crossbowShooter;
    /// <summary>
    /// When true, OnDisable writes the current state to the manager before unsubscribing.
    /// </summary>
    [SerializeField] private bool captureOnDisable = true;

    /// <summary>
    /// Assigned in Start, so OnEnable's subscription and OnDisable's capture are skipped until
    /// Start has run.
    /// </summary>
    private ProgressManager manager;
    private bool subscribed;
    /// <summary>
    /// Raised for the duration of RestoreFromProgress so change events fired by the components
    /// during the restore are not written back.
    /// </summary>
    private bool restoring;

    private void Reset()
    {
        ResolveReferences();
    }

    private void Awake()
    {
        ResolveReferences();
    }

    private void Start()
    {
        manager = ProgressManager.EnsureInstance();

        // Сначала восстанавливается состояние игрока, а затем подписка и запись сохраняют его обратно.
        RestoreFromProgress();
        Subscribe();
        CaptureNow();
    }

    public static void CaptureActivePlayerIfPresent()
    {
        // Does nothing when no bridge exists in the loaded scenes.
        FindFirstObjectByType<PlayerProgressBridge>()?.CaptureNow();
    }

    [ContextMenu("Progress/Восстановить игрока из сохранения")]
    public void RestoreFromProgress()
    {
        if (manager is null)
        {
            manager = ProgressManager.EnsureInstance();
        }

        ResolveReferences();

        // Called before the snapshot is read, so the snapshot reflects whatever this changes.
        manager.ApplyFullHealthRestoreIfRequested();
        PlayerProgressSnapshot snapshot = manager.GetPlayerSnapshot();

        restoring = true;
        try
        {
            playerHealth?.RestoreProgress(snapshot.CurrentHealth, snapshot.MaxHealth);
            stealthAbility?.RestoreProgress(
                snapshot.CurrentAbility,
                snapshot.MaxAbility,
                snapshot.AbilityRecoveryDelayRemaining);
            stealthAbility?.ApplyUpgradeProgress(
                manager.StealthDurationUpgradeLevel,
                manager.StealthRecoveryUpgraded);
            crossbowShooter?.ApplyUpgradeProgress(
                manager.CrossbowDamageUpgraded,
                manager.CrossbowReloadUpgraded,
                manager.QuiverUpgradeLevel);
            crossbowShooter?.SetAmmo(snapshot.Arrows);
        }
        finally
        {
            // Run in finally so the flag is cleared and the manager is notified even if a
            // component throws during the restore.
            restoring = false;
            // Только здесь точно известно, что все компоненты игрока прочитали данные.
            manager.CompletePlayerRestoreFromProgress();
        }
    }

    [ContextMenu("Progress/Записать состояние игрока")]
    public void CaptureNow()
    {
        // Keeps a capture from saving half-restored values.
        if (restoring)
        {
            return;
        }

        if (manager is null)
        {
            // Uses Instance rather than EnsureInstance, so capturing never creates a manager; the
            // following == null check also catches a destroyed one through Unity's null
            // comparison.
            manager = ProgressManager.Instance;
        }

        if (manager == null)
        {
            return;
        }

        if (manager.ShouldSuppressPlayerProgressCapture)
        {
            return;
        }

        if (playerHealth != null)
        {
            manager.SetHealth(playerHealth.CurrentHealth, playerHealth.MaxHealth);
        }

        // Position is recorded even when no player components were found.
        manager.SetLastPlayerPosition(transform.position);

        if (stealthAbility != null)
        {
            manager.SetAbilityState(
                stealthAbility.CurrentStealthEnergy,
                stealthAbility.MaxStealthEnergy,
                stealthAbility.RecoveryDelayRemaining);
        }

        if (crossbowShooter != null)
        {
            manager.SetArrows(crossbowShooter.CurrentAmmo);
        }
    }

    private void Subscribe()
    {
        // The guard allows both Start and OnEnable to call this without attaching the handlers
        // twice.
        if (subscribed)
        {
            return;
        }

        if (playerHealth != null)
        {
            playerHealth.OnHealthChanged += HandleHealthChanged;
        }

        if (stealthAbility != null)
        {
            stealthAbility.OnStealthEnergyChanged += HandleStealthEnergyChanged;
            stealthAbility.OnStealthStateChanged += HandleStealthStateChanged;
        }

        if (crossbowShooter != null)
        {
            crossbowShooter.OnAmmoChanged += HandleAmmoChanged;
        }

        subscribed = true;
    }

    private void Unsubscribe()
    {
        if (!subscribed)
        {
            return;
        }

        if (playerHealth != null)
        {
            playerHealth.OnHealthChanged -= HandleHealthChanged;
        }

        if (stealthAbility != null)
        {
            stealthAbility.OnStealthEnergyChanged -= HandleStealthEnergyChanged;
            stealthAbility.OnStealthStateChanged -= HandleStealthStateChanged;
        }

        if (crossbowShooter != null)
        {
            crossbowShooter.OnAmmoChanged -= HandleAmmoChanged;
        }

        subscribed = false;
    }

    private void HandleHealthChanged(int current, int max)
    {
        // Changes raised during a restore are ignored; the handlers also skip when the manager is
        // missing.
        if (!restoring)
        {
            manager?.SetHealth(current, max);
        }
    }

    private void HandleStealthEnergyChanged(float current, float max)
    {
        if (!restoring && stealthAbility != null)
        {
            manager?.SetAbilityState(current, max, stealthAbility.RecoveryDelayRemaining);
        }
    }

    private void HandleStealthStateChanged(bool active)
    {
        // The event carries only the active flag, so the energy values are read back from the
        // component.
        if (!restoring && stealthAbility != null)
        {
            manager?.SetAbilityState(
                stealthAbility.CurrentStealthEnergy,
                stealthAbility.MaxStealthEnergy,
                stealthAbility.RecoveryDelayRemaining);
        }
    }

    private void HandleAmmoChanged(int ammo)
    {
        if (!restoring)
        {
            manager?.SetArrows(ammo);
        }
    }

    private void ResolveReferences()
    {
        // Only fills empty references, and only from this same GameObject.
        if (playerHealth == null)
        {
            playerHealth = GetComponent<PlayerHealth>();
        }

        if (stealthAbility == null)
        {
            stealthAbility = GetComponent<PlayerStealthAbility>();
        }

        if (crossbowShooter == null)
        {
            crossbowShooter = GetComponent<PlayerCrossbowShooter>();
        }
    }

    // Start subscribes the first time, after restoring; an enable after a disable subscribes again.
    private void OnEnable()
    {
        if (manager != null)
        {
            Subscribe();
        }
    }

    private void OnDisable()
    {
        // Captures before unsubscribing, and only after Start has set the manager.
        if (captureOnDisable && manager != null)
        {
            CaptureNow();
        }

        Unsubscribe();
    }
    }
}
