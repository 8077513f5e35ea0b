using UnityEngine;

namespace TheLastPotion.Progress
{
    /// <summary>
    /// Optional helper for tutorial/testing scenes. The main Player does not require this component.
    /// Use these methods from existing health/ability/item scripts or UnityEvents when you want
    /// the saved progress to be updated immediately.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class PlayerProgressSyncExample : MonoBehaviour
    {
        public PlayerProgressSnapshot ReadSavedState()
        {
            return ProgressManager.EnsureInstance().GetPlayerSnapshot();
        }

        public void ReportHealth(int currentHealth, int maxHealth)
        {
            ProgressManager.EnsureInstance().SetHealth(currentHealth, maxHealth);
        }

        public void ReportAbility(float currentValue, float maxValue, float recoveryDelayRemaining)
        {
            ProgressManager.EnsureInstance().SetAbilityState(currentValue, maxValue, recoveryDelayRemaining);
        }

        public void ReportArrows(int arrows)
        {
            ProgressManager.EnsureInstance().SetArrows(arrows);
        }

        public void ReportHealingPotions(int healingPotions)
        {
            ProgressManager.EnsureInstance().SetHealingPotions(healingPotions);
        }

        public void CapturePlayerStateOnly()
        {
            // Does nothing when no bridge is in the scene or no manager exists yet.
            PlayerProgressBridge.CaptureActivePlayerIfPresent();
        }
    }
}
