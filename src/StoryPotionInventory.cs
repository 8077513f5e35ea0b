/*
 * Answers whether a story potion can be delivered or drunk and consumes one, using one of two
 * sources chosen by useProgressSystem. With it on, every query goes to the ProgressManager
 * singleton with either its current quest index or finalQuestIndex, and success raises the
 * matching UnityEvent. With it off, a local count and debug flags decide, and consumption lowers
 * the count only when items are required and not infinite.
 */
using TheLastPotion.Progress;
using UnityEngine;
using UnityEngine.Events;

[DisallowMultipleComponent]
public sealed class StoryPotionInventory : MonoBehaviour
{
    [Header("Progress System")]
    [SerializeField] bool useProgressSystem = true;
    [Tooltip("Индекс последнего задания, где игрок выпивает зелье сам.")]
    [Min(0)]
    [SerializeField] int finalQuestIndex = 3;

    [Header("Debug Inventory (используется только без ProgressManager)")]
    [SerializeField] bool debugMode = true;
    [SerializeField] bool requirePotionItem;
    [SerializeField] bool infinitePotions = true;
    [Min(0)]
    [SerializeField] int potionCount = 3;
    [SerializeField] bool debugAllowFinalPotion = true;

    [Header("Final Potion Debug")]
    [SerializeField] bool requireFinalPotionItem;

    [Header("Events")]
    [SerializeField] UnityEvent onPotionConsumed;
    [SerializeField] UnityEvent onFinalPotionConsumed;

    public bool DebugMode => debugMode;
    public bool RequirePotionItem => requirePotionItem;
    public bool InfinitePotions => infinitePotions;

    public int PotionCount
    {
        get
        {
            // HasPotion follows whichever source is active, since it reads this property.
            if (!useProgressSystem)
                return potionCount;

            ProgressManager progress = ProgressManager.EnsureInstance();
            return progress.StoryPotionCount;
        }
    }

    public string CurrentPotionId
    {
        get
        {
            // With the progress system off there is no carried potion id, so an empty string is
            // returned.
            if (!useProgressSystem)
                return string.Empty;

            ProgressManager progress = ProgressManager.EnsureInstance();
            return progress.CarriedQuestPotionId;
        }
    }

    public bool HasPotion => PotionCount > 0;

    public bool RequireFinalPotionItem => requireFinalPotionItem;
    public bool DebugAllowFinalPotion => debugAllowFinalPotion;
    public int FinalQuestIndex => finalQuestIndex;

    public bool CanDeliverPotion()
    {
        if (useProgressSystem)
        {
            ProgressManager progress = ProgressManager.EnsureInstance();
            return progress.CanDeliverQuestPotion(progress.CurrentQuestIndex);
        }

        return CanDeliverDebugPotion();
    }

    public bool CanDeliverPotion(int questIndex)
    {
        if (useProgressSystem)
        {
            ProgressManager progress = ProgressManager.EnsureInstance();
            return progress.CanDeliverQuestPotion(questIndex);
        }

        return CanDeliverDebugPotion();
    }

    public bool TryConsumePotion()
    {
        if (useProgressSystem)
        {
            ProgressManager progress = ProgressManager.EnsureInstance();
            // Delegates to the index overload so the current quest goes through the same delivery
            // and event path.
            return TryConsumePotion(progress.CurrentQuestIndex);
        }

        return TryConsumeDebugPotion(onPotionConsumed);
    }

    public bool TryConsumePotion(int questIndex)
    {
        if (useProgressSystem)
        {
            ProgressManager progress = ProgressManager.EnsureInstance();

            QuestDeliveryResult result =
                progress.TryDeliverQuestPotion(questIndex);

            // Any result other than Success counts as failure and raises no event.
            if (result != QuestDeliveryResult.Success)
                return false;

            onPotionConsumed?.Invoke();
            return true;
        }

        return TryConsumeDebugPotion(onPotionConsumed);
    }

    public bool CanConsumeFinalPotion()
    {
        if (useProgressSystem)
        {
            ProgressManager progress = ProgressManager.EnsureInstance();
            return progress.CanDeliverQuestPotion(finalQuestIndex);
        }

        // With requirePotionItem on, debugAllowFinalPotion and infinitePotions off and a count of
        // 0 this returns false; setting any one of those flags makes it true.
        if (!requireFinalPotionItem)
            return true;

        return debugAllowFinalPotion
               || !requirePotionItem
               || infinitePotions
               || potionCount > 0;
    }

    public bool TryConsumeFinalPotion()
    {
        if (useProgressSystem)
        {
            ProgressManager progress = ProgressManager.EnsureInstance();

            QuestDeliveryResult result =
                progress.TryDeliverQuestPotion(finalQuestIndex);

            if (result != QuestDeliveryResult.Success)
                return false;

            onFinalPotionConsumed?.Invoke();
            return true;
        }

        if (!CanConsumeFinalPotion())
            return false;

        // The count drops only when every requirement flag is on, no allowance applies and a
        // potion exists; in every other permitted case the final potion costs nothing.
        if (requireFinalPotionItem
            && requirePotionItem
            && !debugAllowFinalPotion
            && !infinitePotions
            && potionCount > 0)
        {
            potionCount--;
        }

        onFinalPotionConsumed?.Invoke();
        return true;
    }

    public void AddDebugPotions(int amount)
    {
        // Clamped so a negative amount never takes the count below zero, e.g. 2 plus -5 gives 0.
        potionCount = Mathf.Max(0, potionCount + amount);
    }

    public void SetDebugPotionCount(int amount)
    {
        potionCount = Mathf.Max(0, amount);
    }

    bool CanDeliverDebugPotion()
    {
        // debugMode alone allows delivery: with items required, finite potions and a count of 0,
        // it still returns true and consumption then leaves the count at 0.
        return !requirePotionItem
               || infinitePotions
               || potionCount > 0
               || debugMode;
    }

    bool TryConsumeDebugPotion(UnityEvent consumedEvent)
    {
        if (!CanDeliverDebugPotion())
            return false;

        // The count > 0 check matters because debugMode can let consumption through with no
        // potions left.
        if (requirePotionItem && !infinitePotions && potionCount > 0)
            potionCount--;

        consumedEvent?.Invoke();
        return true;
    }
}
