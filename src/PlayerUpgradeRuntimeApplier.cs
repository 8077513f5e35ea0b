/*
 * Pushes the saved upgrade levels from ProgressManager onto the first stealth ability and crossbow
 * shooter found in the scene, skipping whichever is absent. By default it also sets the shooter's
 * ammo to the arrow count in the saved player snapshot.
 */
using TheLastPotion.Progress;
using UnityEngine;

/// <summary>
/// Применяет сохранённые улучшения к текущей сцене.
/// </summary>
public static class PlayerUpgradeRuntimeApplier
{
    public static void ApplyCurrentProgress(bool synchronizeAmmo = true)
    {
        ProgressManager progress = ProgressManager.EnsureInstance();
        PlayerStealthAbility stealth = Object.FindFirstObjectByType<PlayerStealthAbility>();
        if (stealth != null)
        {
            stealth.ApplyUpgradeProgress(
                progress.StealthDurationUpgradeLevel,
                progress.StealthRecoveryUpgraded);
        }

        int ammo = progress.GetPlayerSnapshot().Arrows;

        PlayerCrossbowShooter shooter = Object.FindFirstObjectByType<PlayerCrossbowShooter>();
        if (shooter != null)
        {
            shooter.ApplyUpgradeProgress(
                progress.CrossbowDamageUpgraded,
                progress.CrossbowReloadUpgraded,
                progress.QuiverUpgradeLevel);
            // Pass false to apply the upgrades while keeping the shooter's current ammo.
            if (synchronizeAmmo)
            {
                shooter.SetAmmo(ammo);
            }
        }
    }
}
