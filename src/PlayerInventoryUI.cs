/*
 * Mirrors inventory and quest progress onto existing HUD elements: the arrow count, gold, the
 * story-potion slot, the delivery indicators, the healing-potion slots and the current quest
 * title. Most data comes from the ProgressManager singleton. Arrows come from the crossbow shooter
 * when one is found, and from the saved player snapshot otherwise. Manager progress and quest
 * events trigger a full Refresh, while the shooter's ammo event updates only the arrow text. The
 * authored rotation, scale and sprite of the potion images are recorded once, and every refresh
 * writes them back so that showing and hiding never disturbs the layout.
 */
using System.Collections;
using TheLastPotion.Progress;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Подключение существующего HUD-фона: стрелы, монеты, сюжетное зелье и лечебные зелья.
/// </summary>
[DisallowMultipleComponent]
public sealed class PlayerInventoryUI : MonoBehaviour
{
    [Header("Стрелы — только число")]
    [SerializeField] private PlayerCrossbowShooter crossbowShooter;
    [SerializeField] private TMP_Text arrowsText;

    [Header("Монеты — только число")]
    [SerializeField] private TMP_Text goldText;

    [Header("Сюжетное зелье")]
    [Tooltip("Одна Image слота. Во время задания показывает нужное зелье, после передачи — пустой слот.")]
    [SerializeField] private Image storyPotionSlotImage;
    /// <summary>
    /// The object toggled to show or hide the story slot; when left empty, the Image's own
    /// GameObject is used.
    /// </summary>
    [SerializeField] private GameObject storyPotionSlotRoot;
    [SerializeField] private Sprite emptyStoryPotionSlotSprite;
    /// <summary>
    /// Shown when the phase is neither delivering nor returning; if unassigned, the empty-slot
    /// sprite is used instead.
    /// </summary>
    [SerializeField] private Sprite noQuestStoryPotionSlotSprite;
    [Tooltip("Иконки четырёх сюжетных зелий в порядке заданий 1–4.")]
    [SerializeField] private Sprite[] questPotionSprites = new Sprite[4];

    [Header("Выполненные доставки")]
    [Tooltip("Четыре Image-индикатора. Индикатор включается сразу после передачи зелья нужному NPC.")]
    [SerializeField] private Image[] completedQuestIndicators = new Image[4];

    [Header("Обычные лечебные зелья — максимум 4")]
    [Tooltip("Основная иконка лечебного зелья в HUD. Её спрайт и поворот скрипт не меняет.")]
    [SerializeField] private Image healingPotionMainIcon;
    [SerializeField] private bool hideHealingPotionMainIconWhenEmpty;

    [Tooltip("Четыре отдельные Image-индикатора зелий. Не назначайте сюда рамки или кольца.")]
    [SerializeField] private Image[] healingPotionSlots = new Image[4];

    [Tooltip("Оставьте выключенным. Тогда скрипт не заменяет спрайты и не меняет поворот иконок, а только показывает нужное количество.")]
    [SerializeField] private bool replaceHealingPotionSprites;

    [Tooltip("Используются только когда Replace Healing Potion Sprites включен.")]
    [SerializeField] private Sprite healingPotionFullSprite;
    [SerializeField] private Sprite healingPotionEmptySprite;

    [SerializeField] private TMP_Text healingPotionCountText;

    [Header("Дополнительно")]
    [SerializeField] private TMP_Text currentQuestTitleText;

    private ProgressManager manager;
    /// <summary>
    /// The shooter whose OnAmmoChanged currently holds HandleAmmoChanged. It is kept apart from
    /// crossbowShooter so the handler can be moved when that reference changes.
    /// </summary>
    private PlayerCrossbowShooter subscribedShooter;
    /// <summary>
    /// Guards against adding the manager handlers twice, and tells ResolveShooter whether to move
    /// the ammo handler.
    /// </summary>
    private bool subscribed;
    /// <summary>
    /// Authored transforms and sprites are captured once by CacheInitialVisualState and reapplied
    /// by the Restore methods.
    /// </summary>
    private Quaternion storyPotionInitialRotation;
    private bool storyPotionTransformCached;
    private Quaternion[] healingPotionInitialRotations;
    private Vector3[] healingPotionInitialScales;
    private Sprite[] healingPotionInitialSprites;
    private bool healingPotionVisualsCached;

    private void Reset()
    {
        // Editor-only default: fills the shooter with the first one found in the scene.
        crossbowShooter = FindFirstObjectByType<PlayerCrossbowShooter>();
    }

    private void Awake()
    {
        // Captured before any refresh, so the stored rotation, scale and sprites are the authored
        // ones.
        CacheInitialVisualState();
    }

    private void OnEnable()
    {
        // Calling this again is harmless: each part is cached only once, and the story slot only
        // once its Image is assigned.
        CacheInitialVisualState();
        // Subscribe and every refresh step read this manager, so it must be set before them.
        manager = ProgressManager.EnsureInstance();
        ResolveShooter();
        Subscribe();
        Refresh();
        // A second refresh one frame later picks up values that changed after this component was
        // enabled.
        StartCoroutine(RefreshNextFrame());
    }

    private void OnDisable()
    {
        // Pairs with Subscribe in OnEnable, so no handler stays attached while the HUD is
        // disabled.
        Unsubscribe();
    }

    public void Refresh()
    {
        // Refresh is public and may run before OnEnable, so the manager is fetched on demand.
        if (manager is null)
        {
            manager = ProgressManager.EnsureInstance();
        }

        // Resolving first lets a shooter that appeared later be found and, while subscribed, moves
        // the ammo handler to it.
        ResolveShooter();
        RefreshArrows();
        RefreshGold();
        RefreshStoryPotion();
        RefreshQuestIndicators();
        RefreshHealingPotions();
        RefreshQuestTitle();
    }

    private IEnumerator RefreshNextFrame()
    {
        yield return null;
        Refresh();
    }

    private void RefreshArrows()
    {
        if (arrowsText == null)
        {
            return;
        }

        int ammo = crossbowShooter != null
            ? crossbowShooter.CurrentAmmo
            : manager.GetPlayerSnapshot().Arrows;
        arrowsText.text = Mathf.Max(0, ammo).ToString();
    }

    private void RefreshGold()
    {
        if (goldText != null)
        {
            goldText.text = Mathf.Max(0, manager.Gold).ToString();
        }
    }

    private void RefreshStoryPotion()
    {
        if (storyPotionSlotImage == null)
        {
            return;
        }

        // Rotation is restored both before and after the sprite change, so the slot keeps its
        // authored orientation.
        RestoreStoryPotionTransform();

        GameObject slotObject = storyPotionSlotRoot != null
            ? storyPotionSlotRoot
            : storyPotionSlotImage.gameObject;
        QuestPhase phase = manager.CurrentQuestPhase;
        int questIndex = manager.CurrentQuestIndex;

        Sprite sprite;
        // The quest sprite appears only while delivering and actually holding the potion; for
        // example, DeliverPotion with quest index 2 shows questPotionSprites[2]. Delivering
        // without the potion falls through to the no-quest branch.
        if (phase == QuestPhase.DeliverPotion && manager.HasQuestPotion)
        {
            sprite = GetQuestPotionSprite(questIndex);
        }
        else if (phase == QuestPhase.ReturnToAlchemist)
        {
            // While returning to the alchemist, the slot shows the empty sprite.
            sprite = emptyStoryPotionSlotSprite;
        }
        else
        {
            sprite = noQuestStoryPotionSlotSprite != null
                ? noQuestStoryPotionSlotSprite
                : emptyStoryPotionSlotSprite;
        }

        // A null sprite hides both the slot object and the Image, rather than drawing a blank
        // image.
        bool hasSprite = sprite != null;
        SetObjectActiveSafely(slotObject, hasSprite);
        storyPotionSlotImage.sprite = sprite;
        storyPotionSlotImage.enabled = hasSprite;
        RestoreStoryPotionTransform();
    }

    private void RefreshQuestIndicators()
    {
        if (completedQuestIndicators == null)
        {
            return;
        }

        // Indicator i reflects whether delivery i is finished, so the array order must match quest
        // order; null entries are skipped.
        for (int questIndex = 0; questIndex < completedQuestIndicators.Length; questIndex++)
        {
            Image indicator = completedQuestIndicators[questIndex];
            if (indicator != null)
            {
                SetObjectActiveSafely(indicator.gameObject, manager.IsQuestDeliveryFinished(questIndex));
            }
        }
    }

    private void RefreshHealingPotions()
    {
        // Clamped to 0..MaxHealingPotions. With 2 potions and four slots, slots 0 and 1 are shown
        // and slots 2 and 3 are hidden.
        int count = Mathf.Clamp(manager.HealingPotions, 0, manager.MaxHealingPotions);
        if (healingPotionCountText != null)
        {
            healingPotionCountText.text = count.ToString();
        }

        if (healingPotionMainIcon != null && hideHealingPotionMainIconWhenEmpty)
        {
            // Touched only when hiding is requested; otherwise the main icon keeps whatever
            // enabled state it already has.
            healingPotionMainIcon.enabled = count > 0;
        }

        if (healingPotionSlots == null)
        {
            return;
        }

        // Makes sure the slot caches exist before the per-slot restore calls read them.
        CacheInitialVisualState();

        for (int index = 0; index < healingPotionSlots.Length; index++)
        {
            Image slot = healingPotionSlots[index];
            if (slot == null)
            {
                continue;
            }

            bool full = index < count;
            // The transform is restored before and after the visibility change, so each slot keeps
            // its authored rotation and scale.
            RestoreHealingPotionTransform(index, slot);

            // Default mode: slots keep their authored sprites and are shown or hidden by count
            // alone, through both the Image and its GameObject.
            if (!replaceHealingPotionSprites)
            {
                if (healingPotionInitialSprites != null &&
                    index < healingPotionInitialSprites.Length &&
                    healingPotionInitialSprites[index] != null)
                {
                    slot.sprite = healingPotionInitialSprites[index];
                }

                slot.enabled = full;
                SetObjectActiveSafely(slot.gameObject, full);
                RestoreHealingPotionTransform(index, slot);
            }
            else
            {
                // Replace mode: each slot gets the full or empty sprite, and a slot whose chosen
                // sprite is unassigned is hidden.
                Sprite selected = full ? healingPotionFullSprite : healingPotionEmptySprite;
                slot.sprite = selected;
                slot.enabled = selected != null;
                SetObjectActiveSafely(slot.gameObject, selected != null);
                RestoreHealingPotionTransform(index, slot);
            }
        }
    }

    private void RefreshQuestTitle()
    {
        if (currentQuestTitleText == null)
        {
            return;
        }

        QuestDefinition quest = manager.GetCurrentQuest();
        // The title is blanked when there is no current quest or once the phase is Completed.
        currentQuestTitleText.text = quest != null && manager.CurrentQuestPhase != QuestPhase.Completed
            ? quest.title
            : string.Empty;
    }

    private Sprite GetQuestPotionSprite(int index)
    {
        if (questPotionSprites == null || index < 0 || index >= questPotionSprites.Length)
        {
            return null;
        }

        return questPotionSprites[index];
    }

    private void CacheInitialVisualState()
    {
        if (!storyPotionTransformCached && storyPotionSlotImage != null)
        {
            storyPotionInitialRotation = storyPotionSlotImage.rectTransform.localRotation;
            storyPotionTransformCached = true;
        }

        if (healingPotionVisualsCached || healingPotionSlots == null)
        {
            return;
        }

        // The arrays are sized from the slot array at first caching; null slots get identity
        // rotation, unit scale and no sprite.
        int count = healingPotionSlots.Length;
        healingPotionInitialRotations = new Quaternion[count];
        healingPotionInitialScales = new Vector3[count];
        healingPotionInitialSprites = new Sprite[count];

        for (int index = 0; index < count; index++)
        {
            Image slot = healingPotionSlots[index];
            if (slot == null)
            {
                healingPotionInitialRotations[index] = Quaternion.identity;
                healingPotionInitialScales[index] = Vector3.one;
                continue;
            }

            RectTransform rect = slot.rectTransform;
            healingPotionInitialRotations[index] = rect.localRotation;
            healingPotionInitialScales[index] = rect.localScale;
            healingPotionInitialSprites[index] = slot.sprite;
        }

        healingPotionVisualsCached = true;
    }

    private void RestoreStoryPotionTransform()
    {
        if (storyPotionTransformCached && storyPotionSlotImage != null)
        {
            storyPotionSlotImage.rectTransform.localRotation = storyPotionInitialRotation;
        }
    }

    private void RestoreHealingPotionTransform(int index, Image slot)
    {
        // Does nothing before caching, for a null slot, or for an index outside the cached arrays.
        if (!healingPotionVisualsCached ||
            slot == null ||
            index < 0 ||
            index >= healingPotionInitialRotations.Length)
        {
            return;
        }

        RectTransform rect = slot.rectTransform;
        rect.localRotation = healingPotionInitialRotations[index];
        rect.localScale = healingPotionInitialScales[index];
    }

    private void SetObjectActiveSafely(GameObject target, bool active)
    {
        if (target == null)
        {
            return;
        }

        // This component's own GameObject is never deactivated, since that would disable the HUD
        // and drop its subscriptions through OnDisable.
        if (target == gameObject)
        {
            return;
        }

        target.SetActive(active);
    }

    private void ResolveShooter()
    {
        if (crossbowShooter == null)
        {
            crossbowShooter = FindFirstObjectByType<PlayerCrossbowShooter>();
        }

        // Runs only while subscribed; a shooter found before Subscribe is attached by Subscribe
        // itself.
        if (subscribed)
        {
            SubscribeToShooter();
        }
    }

    private void SubscribeToShooter()
    {
        // The same shooter means the handler is already attached, which keeps it from being added
        // twice.
        if (subscribedShooter == crossbowShooter)
        {
            return;
        }

        if (subscribedShooter != null)
        {
            subscribedShooter.OnAmmoChanged -= HandleAmmoChanged;
        }

        subscribedShooter = crossbowShooter;

        if (subscribedShooter != null)
        {
            subscribedShooter.OnAmmoChanged += HandleAmmoChanged;
        }
    }

    private void Subscribe()
    {
        if (subscribed)
        {
            return;
        }

        // Relies on manager having been set, which OnEnable does just before calling this.
        manager.ProgressChanged += HandleProgressChanged;
        manager.QuestChanged += HandleQuestChanged;
        SubscribeToShooter();
        subscribed = true;
    }

    private void Unsubscribe()
    {
        if (!subscribed)
        {
            return;
        }

        // If the manager no longer exists at disable time, removing its handlers is skipped.
        if (manager != null)
        {
            manager.ProgressChanged -= HandleProgressChanged;
            manager.QuestChanged -= HandleQuestChanged;
        }

        if (subscribedShooter != null)
        {
            subscribedShooter.OnAmmoChanged -= HandleAmmoChanged;
            // Clearing the tracked shooter lets the next Subscribe attach the handler again, even
            // to the same shooter.
            subscribedShooter = null;
        }

        subscribed = false;
    }

    private void HandleProgressChanged()
    {
        Refresh();
    }

    private void HandleQuestChanged()
    {
        Refresh();
    }

    /// <summary>
    /// Ammo events rewrite only the arrow text, without a full Refresh.
    /// </summary>
    private void HandleAmmoChanged(int ammo)
    {
        if (arrowsText != null)
        {
            arrowsText.text = Mathf.Max(0, ammo).ToString();
        }
    }
}
