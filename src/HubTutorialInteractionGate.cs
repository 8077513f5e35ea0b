/*
 * Decides whether hub interactions are held back until the hub tutorial is finished. When they
 * are, it shows the shared block prompt through InteractionPromptArbiter.
 */
using TheLastPotion.Progress;
using TMPro;
using UnityEngine;

public static class HubTutorialInteractionGate
{
    public const string BlockMessage = "Сначала закончите обучение с Тессой";

    public static bool ShouldBlockInteractions()
    {
        ProgressManager progress = ProgressManager.EnsureInstance();
        // Interactions are never blocked when there is no progress manager or when the tutorial is
        // already completed.
        if (progress == null || progress.HubTutorialCompleted)
        {
            return false;
        }

        // Blocking also needs a TessaHubGuide in the loaded scenes. Inactive guides are included
        // in the search, so a disabled guide still blocks.
        return Object.FindFirstObjectByType<TessaHubGuide>(FindObjectsInactive.Include) != null;
    }

    public static void ShowBlockedPrompt(
        Object owner,
        int priority,
        GameObject promptRoot,
        TMP_Text promptText)
    {
        InteractionPromptArbiter.Show(owner, priority, promptRoot, promptText, BlockMessage);
    }
}
