/*
 * Keeps a single global prompt on screen. The owner that last called Show holds it until it calls
 * Hide, unless a caller with higher or equal priority takes over, which hides the old root first.
 * State is static. A destroyed owner fails the engine's null check, so its prompt is hidden on the
 * next call.
 */
using TMPro;
using UnityEngine;

/// <summary>
/// Арбитр глобального UI-prompt: показывает подсказку только одного владельца,
/// отдавая приоритет владельцу с большим приоритетом.
/// </summary>
public static class InteractionPromptArbiter
{
    private static int currentPriority = int.MinValue;
    private static Object currentOwner;
    private static GameObject currentRoot;
    private static TMP_Text currentText;

    public static bool Show(Object owner, int priority, GameObject promptRoot, TMP_Text promptText, string message)
    {
        CleanupDestroyedOwner();

        if (owner == null)
        {
            return false;
        }

        // Equal priority takes over; e.g. with A holding at 5, B at 5 wins, while B at 4 gets
        // false and nothing changes.
        if (currentOwner != null && currentOwner != owner && priority < currentPriority)
        {
            return false;
        }

        // The same owner keeps its root visible and only updates the text.
        if (currentOwner != owner)
        {
            HideCurrentVisual();
        }

        currentOwner = owner;
        currentPriority = priority;
        currentText = promptText;
        // Without a root, the text's own GameObject is toggled.
        currentRoot = promptRoot != null
            ? promptRoot
            : (promptText != null ? promptText.gameObject : null);

        if (currentText != null)
        {
            currentText.text = message;
        }

        if (currentRoot != null && !currentRoot.activeSelf)
        {
            currentRoot.SetActive(true);
        }

        // False when there is nothing to show, so the caller can tell the prompt is invisible.
        return currentRoot != null || currentText != null;
    }

    public static void Hide(Object owner)
    {
        CleanupDestroyedOwner();

        // A non-owner's Hide is ignored, so one component cannot hide another's prompt.
        if (owner == null || currentOwner != owner)
        {
            return;
        }

        HideCurrentVisual();
        ClearOwner();
    }

    public static bool IsOwnedBy(Object owner)
    {
        CleanupDestroyedOwner();
        return owner != null && currentOwner == owner;
    }

    public static void ForceClear()
    {
        HideCurrentVisual();
        ClearOwner();
    }

    private static void CleanupDestroyedOwner()
    {
        // This null check is true both when there is no owner and when the owner is destroyed;
        // clearing an already empty state changes nothing.
        if (currentOwner != null)
        {
            return;
        }

        HideCurrentVisual();
        ClearOwner();
    }

    private static void HideCurrentVisual()
    {
        // A destroyed root compares equal to null and is skipped.
        if (currentRoot != null && currentRoot.activeSelf)
        {
            currentRoot.SetActive(false);
        }
    }

    private static void ClearOwner()
    {
        currentOwner = null;
        currentPriority = int.MinValue;
        currentRoot = null;
        currentText = null;
    }
}
