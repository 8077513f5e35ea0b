/*
 * Runs the ability-table and blacksmith upgrade windows, which spend the gold held by
 * ProgressManager on stealth, crossbow, quiver, arrow and healing-potion purchases. Open picks a
 * panel from the station type, locks the player, frees the cursor and selects a first button.
 * Close undoes those steps and records its frame, so BlocksPauseThisFrame stays true for that
 * frame. Each purchase asks the manager to try it, turns the result into feedback text, pushes
 * progress to the player and redraws both panels through Refresh, which also runs on the manager's
 * ProgressChanged event.
 */
using TheLastPotion.Progress;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.Events;
using UnityEngine.UI;

/// <summary>Controller for the two upgrade panels.</summary>
[DefaultExecutionOrder(-50)]
[DisallowMultipleComponent]
public sealed class UpgradeWindowController : MonoBehaviour
{
    /// <summary>
    /// At most one panel is shown at a time. Open activates the one that matches the station type,
    /// while Awake and Close hide both.
    /// </summary>
    [Header("Панели")]
    [SerializeField] private GameObject abilityPanel;
    [SerializeField] private GameObject blacksmithPanel;

    /// <summary>
    /// Gold and feedback text go to both panels together, so whichever panel is open shows the same
    /// values. The first buttons receive selection when their panel opens.
    /// </summary>
    [Header("Общее")]
    [SerializeField] private TMP_Text abilityGoldText;
    [SerializeField] private TMP_Text blacksmithGoldText;
    [SerializeField] private TMP_Text abilityFeedbackText;
    [SerializeField] private TMP_Text blacksmithFeedbackText;
    [SerializeField] private Button firstAbilityButton;
    [SerializeField] private Button firstBlacksmithButton;

    /// <summary>
    /// Each upgrade has a status text, a button label and a button. Refresh fills the texts and
    /// turns the button off once the upgrade is maxed. Any of these may be left unassigned, because
    /// every write to them is null-checked.
    /// </summary>
    [Header("Прокачка способности")]
    [SerializeField] private TMP_Text stealthDurationStatusText;
    [SerializeField] private TMP_Text stealthDurationButtonText;
    [SerializeField] private Button stealthDurationButton;

    [SerializeField] private TMP_Text stealthRecoveryStatusText;
    [SerializeField] private TMP_Text stealthRecoveryButtonText;
    [SerializeField] private Button stealthRecoveryButton;

    [Header("Прокачка арбалета")]
    [SerializeField] private TMP_Text damageStatusText;
    [SerializeField] private TMP_Text damageButtonText;
    [SerializeField] private Button damageButton;

    [SerializeField] private TMP_Text reloadStatusText;
    [SerializeField] private TMP_Text reloadButtonText;
    [SerializeField] private Button reloadButton;

    [SerializeField] private TMP_Text quiverStatusText;
    [SerializeField] private TMP_Text quiverButtonText;
    [SerializeField] private Button quiverButton;

    /// <summary>
    /// The quantity text shows the amount chosen with the plus and minus buttons, which stays
    /// within 1 to 10.
    /// </summary>
    [Header("Покупка стрел")]
    [SerializeField] private TMP_Text arrowInventoryText;
    [SerializeField] private TMP_Text arrowQuantityText;
    [SerializeField] private TMP_Text buyArrowsButtonText;
    [SerializeField] private Button buyArrowsButton;

    [Header("Покупка лечебного зелья")]
    [SerializeField] private TMP_Text healingPotionStatusText;
    [SerializeField] private TMP_Text buyPotionButtonText;
    [SerializeField] private Button buyPotionButton;

    /// <summary>
    /// Two-step upgrades take a separate price for each step, chosen from the manager's current
    /// level: level 0 pays the level-2 price and any higher level pays the level-3 price.
    /// </summary>
    [Header("Цены")]
    [SerializeField, Min(0)] private int stealthDurationLevel2Price = 40;
    [SerializeField, Min(0)] private int stealthDurationLevel3Price = 80;
    [Tooltip("Цена не была зафиксирована в плане, поэтому оставлена настраиваемой.")]
    [SerializeField, Min(0)] private int stealthRecoveryPrice = 60;
    [SerializeField, Min(0)] private int crossbowDamagePrice = 70;
    [SerializeField, Min(0)] private int crossbowReloadPrice = 90;
    [SerializeField, Min(0)] private int quiverLevel2Price = 40;
    [SerializeField, Min(0)] private int quiverLevel3Price = 70;
    [SerializeField, Min(1)] private int arrowUnitPrice = 3;
    [SerializeField, Min(0)] private int healingPotionPrice = 40;

    /// <summary>
    /// Fetched in OnEnable, and fetched again lazily by Open, Refresh and ValidateRuntimeLinks if
    /// it is still unset.
    /// </summary>
    private ProgressManager manager;
    private UpgradeStationInteractor currentStation;
    private PlayerStoryLock playerStoryLock;
    /// <summary>
    /// Records whether Open pushed a lock, so Close pops only a lock that this controller pushed.
    /// </summary>
    private bool playerLockPushed;
    /// <summary>
    /// Cursor state captured in Open before it is changed, then restored by Close.
    /// </summary>
    private bool cursorWasVisible;
    private CursorLockMode previousCursorLock;
    /// <summary>
    /// Reset to 1 on every Open and clamped to 1..10 by the plus and minus handlers.
    /// </summary>
    private int arrowPurchaseQuantity = 1;
    /// <summary>
    /// Frame numbers of the last arrow and potion purchases. A second call in the same frame is
    /// ignored, so each purchase runs at most once per frame even if several callbacks reach it.
    /// </summary>
    private int lastArrowPurchaseFrame = -1;
    private int lastHealingPotionPurchaseFrame = -1;
    /// <summary>
    /// WireRuntimeButtons is called from Awake and from each Open. This flag limits the wiring work
    /// to the first call.
    /// </summary>
    private bool runtimeButtonsWired;

    /// <summary>
    /// Static, so it is shared by every instance and outlives them, which is why Awake resets it.
    /// </summary>
    public static bool IsAnyOpen { get; private set; }
    /// <summary>
    /// Lets BlocksPauseThisFrame report true during the frame in which Close ran. For example,
    /// after Update closes the window on Escape, a later check in that same frame still sees true.
    /// </summary>
    private static int lastClosedFrame = -1;
    public static bool BlocksPauseThisFrame
        => IsAnyOpen || lastClosedFrame == Time.frameCount;

    /// <summary>
    /// Brings the UI to a clickable state, wires the buttons and forces both panels hidden,
    /// whatever state was authored in the editor.
    /// </summary>
    private void Awake()
    {
        EnsureUpgradeUiReady();
        WireRuntimeButtons();
        SetPanelsActive(false, false);
        IsAnyOpen = false;
    }

    /// <summary>
    /// Paired with OnDisable, so Refresh is subscribed only while the component is enabled.
    /// </summary>
    private void OnEnable()
    {
        manager = ProgressManager.EnsureInstance();
        manager.ProgressChanged += Refresh;
    }

    private void OnDisable()
    {
        if (manager != null)
        {
            manager.ProgressChanged -= Refresh;
        }

        // Closing here restores the cursor and pops the player lock, so disabling the controller
        // mid-session does not leave the player locked.
        if (IsAnyOpen)
        {
            Close();
        }
    }

    private void Update()
    {
        if (!IsAnyOpen)
        {
            return;
        }

        // Keyboard.current and Gamepad.current are null when no such device is connected, so each
        // is checked before it is read.
        bool keyboardEscape = Keyboard.current != null
            && Keyboard.current.escapeKey.wasPressedThisFrame;
        bool gamepadBack = Gamepad.current != null
            && Gamepad.current.buttonEast.wasPressedThisFrame;
        if (keyboardEscape || gamepadBack)
        {
            Close();
        }
    }

    public void Open(UpgradeStationInteractor station)
    {
        if (station == null)
        {
            return;
        }

        // Closing an open window first restores its cursor and lock state before new values are
        // saved. This keeps the saved cursor state the one from before any window was opened.
        if (IsAnyOpen)
        {
            Close();
        }

        if (manager is null)
        {
            manager = ProgressManager.EnsureInstance();
        }

        currentStation = station;
        // UI readiness runs again on every open. Wiring is repeated too, but it does nothing after
        // the first call.
        EnsureUpgradeUiReady();
        WireRuntimeButtons();
        // If no PlayerStoryLock is found, nothing is pushed, and playerLockPushed stays false so
        // Close will not pop.
        ResolvePlayerLock();
        if (playerStoryLock != null)
        {
            playerStoryLock.PushLock();
            playerLockPushed = true;
        }

        // Saved before the cursor is forced visible and unlocked, because Close restores exactly
        // these two values.
        cursorWasVisible = Cursor.visible;
        previousCursorLock = Cursor.lockState;
        Cursor.visible = true;
        Cursor.lockState = CursorLockMode.None;
        IsAnyOpen = true;
        arrowPurchaseQuantity = 1;

        // Any station type other than AbilityTable opens the blacksmith panel.
        bool isAbility = station.StationType == UpgradeStationType.AbilityTable;
        SetPanelsActive(isAbility, !isAbility);
        EnsurePanelInteractionState(isAbility ? abilityPanel : blacksmithPanel);
        currentStation.HandleWindowOpened();
        ClearFeedback();
        // Refresh runs before selection, so button interactable states match the current progress
        // when the first button is selected.
        Refresh();
        SelectFirstButton(isAbility ? firstAbilityButton : firstBlacksmithButton);
    }

    public void Close()
    {
        // With no window open, Close only hides the panels. The cursor, the player lock, the
        // station and lastClosedFrame are left untouched.
        if (!IsAnyOpen)
        {
            // Never rely on editor-authored active panels; code enforces the hidden default state.
            SetPanelsActive(false, false);
            return;
        }

        SetPanelsActive(false, false);
        IsAnyOpen = false;
        lastClosedFrame = Time.frameCount;
        if (playerLockPushed && playerStoryLock != null)
        {
            playerStoryLock.PopLock();
        }

        // Cleared even if the lock component has since been destroyed, so a later Close never pops
        // again.
        playerLockPushed = false;
        currentStation?.HandleWindowClosed();
        currentStation = null;
        Cursor.visible = cursorWasVisible;
        Cursor.lockState = previousCursorLock;

        // Clearing the selection keeps a hidden button from staying selected for navigation input.
        if (EventSystem.current != null)
        {
            EventSystem.current.SetSelectedGameObject(null);
        }
    }

    public void UpgradeStealthDuration()
    {
        // Level 0 pays the level-2 price and any other level pays the level-3 price. Whether a
        // maxed level is refused is decided by the manager's result, which HandleUpgradeResult
        // reports.
        int price = manager.StealthDurationUpgradeLevel == 0
                ? stealthDurationLevel2Price
                : stealthDurationLevel3Price;
        HandleUpgradeResult(manager.TryUpgradeStealthDuration(price), "Длительность незаметности увеличена.");
        // Runs whatever the result was, re-applying the current progress to the player and
        // redrawing the panels.
        ApplyRuntimeProgress();
    }

    public void UpgradeStealthRecovery()
    {
        HandleUpgradeResult(manager.TryUpgradeStealthRecovery(stealthRecoveryPrice), "Восстановление способности ускорено на 30%.");
        ApplyRuntimeProgress();
    }

    public void UpgradeCrossbowDamage()
    {
        HandleUpgradeResult(manager.TryUpgradeCrossbowDamage(crossbowDamagePrice), "Установлена усиленная тетива. Урон увеличен до 30.");
        ApplyRuntimeProgress();
    }

    public void UpgradeCrossbowReload()
    {
        HandleUpgradeResult(manager.TryUpgradeCrossbowReload(crossbowReloadPrice), "Облегчённая перезарядка установлена.");
        ApplyRuntimeProgress();
    }

    public void UpgradeQuiver()
    {
        // Chooses the price the same way as stealth duration: level 0 pays the level-2 price and
        // any other level pays the level-3 price.
        int price = manager.QuiverUpgradeLevel == 0 ? quiverLevel2Price : quiverLevel3Price;
        HandleUpgradeResult(manager.TryUpgradeQuiver(price), "Вместимость колчана увеличена.");
        ApplyRuntimeProgress();
    }

    public void IncreaseArrowQuantity()
    {
        // Capped at 10; for example, 10 + 1 stays 10.
        arrowPurchaseQuantity = Mathf.Clamp(arrowPurchaseQuantity + 1, 1, 10);
        Refresh();
    }

    public void DecreaseArrowQuantity()
    {
        // Floored at 1; for example, 1 - 1 becomes 1, not 0.
        arrowPurchaseQuantity = Mathf.Clamp(arrowPurchaseQuantity - 1, 1, 10);
        Refresh();
    }

    public void BuyArrows()
    {
        if (lastArrowPurchaseFrame == Time.frameCount)
        {
            return;
        }

        // The frame is stored before the redirect below, so a second BuyArrows call in this frame
        // returns early even after a potion was bought.
        lastArrowPurchaseFrame = Time.frameCount;

        // When the potion button holds selection, the call is forwarded to BuyHealingPotion, so an
        // arrow-purchase callback raised while the potion button is focused buys a potion instead.
        if (IsCurrentSelectedButton(buyPotionButton))
        {
            BuyHealingPotion();
            return;
        }

        // The manager reports how many arrows it sold and their total cost, and the feedback shows
        // these values rather than the requested quantity.
        UpgradePurchaseResult result = manager.TryBuyArrows(
            arrowPurchaseQuantity,
            arrowUnitPrice,
            out int bought,
            out int cost);
        if (result == UpgradePurchaseResult.Success)
        {
            SetFeedback($"Куплено стрел: {bought}. Потрачено: {cost}.");
            ApplyRuntimeProgress();
        }
        else
        {
            // The result here is never Success, so the empty success message is never shown. Only
            // the failure text appears.
            HandleUpgradeResult(result, string.Empty);
        }
    }

    public void BuyHealingPotion()
    {
        if (lastHealingPotionPurchaseFrame == Time.frameCount)
        {
            return;
        }

        lastHealingPotionPurchaseFrame = Time.frameCount;
        UpgradePurchaseResult result = manager.TryBuyHealingPotion(healingPotionPrice);
        HandleUpgradeResult(result, "Куплено лечебное зелье.");
        // Progress is pushed to the player only on success. HandleUpgradeResult has already
        // refreshed the panels either way.
        if (result == UpgradePurchaseResult.Success)
        {
            ApplyRuntimeProgress();
        }
    }

    /// <summary>
    /// Called from ProgressChanged, after every purchase, on quantity changes and on Open, so it
    /// must be safe while both panels are hidden.
    /// </summary>
    public void Refresh()
    {
        if (manager is null)
        {
            manager = ProgressManager.EnsureInstance();
        }

        string goldText = $"Монеты: {manager.Gold}";
        if (abilityGoldText != null) abilityGoldText.text = goldText;
        if (blacksmithGoldText != null) blacksmithGoldText.text = goldText;

        RefreshAbilityPanel();

        RefreshBlacksmithPanel();
    }

    private void RefreshAbilityPanel()
    {
        // Levels 0 and 1 can be bought. Level 2 or higher disables the button and shows the maxed
        // label.
        int durationLevel = manager.StealthDurationUpgradeLevel;
        if (stealthDurationStatusText != null)
        {
            // The "0" format rounds to whole seconds; for example, 5.6 is shown as 6.
            stealthDurationStatusText.text = $"Время незаметности: {manager.StealthDurationSeconds:0} сек.";
        }

        if (stealthDurationButton != null)
        {
            bool canBuy = durationLevel < 2;
            stealthDurationButton.interactable = canBuy;
            if (stealthDurationButtonText != null)
            {
                stealthDurationButtonText.text = durationLevel switch
                {
                    0 => $"До 6 секунд — {stealthDurationLevel2Price}",
                    1 => $"До 8 секунд — {stealthDurationLevel3Price}",
                    _ => "Максимальный уровень"
                };
            }
        }

        if (stealthRecoveryStatusText != null)
        {
            // Stealth recovery is a single purchase. Once the manager reports it upgraded, the
            // button is disabled for good.
            stealthRecoveryStatusText.text = manager.StealthRecoveryUpgraded
                ? "Восстановление: ускорено на 30%"
                : "Восстановление: обычное";
        }
        if (stealthRecoveryButton != null)
        {
            stealthRecoveryButton.interactable = !manager.StealthRecoveryUpgraded;
            if (stealthRecoveryButtonText != null)
            {
                stealthRecoveryButtonText.text = manager.StealthRecoveryUpgraded
                    ? "Улучшение куплено"
                    : $"Ускорить на 30% — {stealthRecoveryPrice}";
            }
        }
    }

    private void RefreshBlacksmithPanel()
    {
        if (damageStatusText != null)
        {
            // Damage and reload are single purchases, shown and locked the same way as stealth
            // recovery.
            damageStatusText.text = manager.CrossbowDamageUpgraded
                ? "Урон арбалета: 30"
                : "Урон арбалета: 25";
        }
        if (damageButton != null)
        {
            damageButton.interactable = !manager.CrossbowDamageUpgraded;
            if (damageButtonText != null)
            {
                damageButtonText.text = manager.CrossbowDamageUpgraded
                    ? "Усиленная тетива установлена"
                    : $"Усиленная тетива — {crossbowDamagePrice}";
            }
        }

        if (reloadStatusText != null)
        {
            reloadStatusText.text = manager.CrossbowReloadUpgraded
                ? "Перезарядка: быстрее на 33%"
                : "Перезарядка: обычная";
        }
        if (reloadButton != null)
        {
            reloadButton.interactable = !manager.CrossbowReloadUpgraded;
            if (reloadButtonText != null)
            {
                reloadButtonText.text = manager.CrossbowReloadUpgraded
                    ? "Облегчённая перезарядка установлена"
                    : $"Облегчённая перезарядка — {crossbowReloadPrice}";
            }
        }

        // The quiver uses the same two-step scheme as stealth duration, with capacity read from
        // the manager.
        int quiverLevel = manager.QuiverUpgradeLevel;
        if (quiverStatusText != null)
        {
            quiverStatusText.text = $"Вместимость колчана: {manager.ArrowCapacity}";
        }
        if (quiverButton != null)
        {
            quiverButton.interactable = quiverLevel < 2;
            if (quiverButtonText != null)
            {
                quiverButtonText.text = quiverLevel switch
                {
                    0 => $"Колчан до 36 — {quiverLevel2Price}",
                    1 => $"Колчан до 48 — {quiverLevel3Price}",
                    _ => "Максимальный колчан"
                };
            }
        }

        // The arrow count comes from the manager's player snapshot, not from the crossbow
        // component.
        int currentArrows = manager.GetPlayerSnapshot().Arrows;
        if (arrowInventoryText != null)
        {
            arrowInventoryText.text = $"Стрелы: {currentArrows}/{manager.ArrowCapacity}";
        }
        if (arrowQuantityText != null)
        {
            arrowQuantityText.text = arrowPurchaseQuantity.ToString();
        }

        int freeArrowSpace = Mathf.Max(0, manager.ArrowCapacity - currentArrows);
        // Mathf.Max guards against dividing by zero if the price is ever 0.
        int affordable = manager.Gold / Mathf.Max(1, arrowUnitPrice);
        // The button is enabled only if at least one arrow fits and can be paid for. For example,
        // with capacity 36, 30 arrows, 20 gold, price 3 and a chosen quantity of 10: free space is
        // 6, affordable is 20 / 3 = 6, so quantity is 6 and the button is enabled.
        int quantity = Mathf.Clamp(Mathf.Min(arrowPurchaseQuantity, freeArrowSpace, affordable), 0, 10);
        if (buyArrowsButton != null)
        {
            buyArrowsButton.interactable = quantity > 0;
            if (buyArrowsButtonText != null)
            {
                // The label limits the quantity by free space but not by gold. In the example
                // above it shows 6 × 3 = 18, and with 5 gold it would still show 18 while the
                // button stays enabled for one arrow.
                int displayedQuantity = Mathf.Min(arrowPurchaseQuantity, freeArrowSpace);
                buyArrowsButtonText.text = freeArrowSpace <= 0
                    ? "Full"
                    : $"{displayedQuantity * arrowUnitPrice}";
            }
        }

        if (healingPotionStatusText != null)
        {
            healingPotionStatusText.text = $"Лечебные зелья: {manager.HealingPotions}/{manager.MaxHealingPotions}";
        }
        if (buyPotionButton != null)
        {
            // Enabled only below the potion cap with enough gold. The label, however, switches to
            // Full based on the count alone.
            bool available = manager.HealingPotions < manager.MaxHealingPotions
                && manager.Gold >= healingPotionPrice;
            buyPotionButton.interactable = available;
            if (buyPotionButtonText != null)
            {
                buyPotionButtonText.text = manager.HealingPotions >= manager.MaxHealingPotions
                    ? "Full"
                    : $"{healingPotionPrice}";
            }
        }
    }

    private void HandleUpgradeResult(UpgradePurchaseResult result, string successMessage)
    {
        // Maps each result to a feedback line, and any value not listed falls through to the
        // generic failure text. A refresh follows in every case.
        switch (result)
        {
            case UpgradePurchaseResult.Success:
                SetFeedback(successMessage);
                break;
            case UpgradePurchaseResult.AlreadyMaxed:
                SetFeedback("Это улучшение уже достигло максимума.");
                break;
            case UpgradePurchaseResult.NotEnoughGold:
                SetFeedback("Недостаточно монет.");
                break;
            case UpgradePurchaseResult.InventoryFull:
                SetFeedback("В инвентаре нет свободного места.");
                break;
            default:
                SetFeedback("Покупку выполнить не удалось.");
                break;
        }

        Refresh();
    }

    private void ApplyRuntimeProgress()
    {
        // Pushes the stored progress to the player components, then redraws the inventory UI
        // (found even if inactive) before these panels.
        PlayerUpgradeRuntimeApplier.ApplyCurrentProgress(true);
        FindFirstObjectByType<PlayerInventoryUI>(FindObjectsInactive.Include)?.Refresh();
        Refresh();
    }

    private void SetFeedback(string message)
    {
        if (abilityFeedbackText != null)
        {
            abilityFeedbackText.text = message;
        }

        if (blacksmithFeedbackText != null)
        {
            blacksmithFeedbackText.text = message;
        }
    }

    private void ClearFeedback() => SetFeedback(string.Empty);

    private void SetPanelsActive(bool abilityActive, bool blacksmithActive)
    {
        if (abilityPanel != null)
        {
            abilityPanel.SetActive(abilityActive);
        }

        if (blacksmithPanel != null)
        {
            blacksmithPanel.SetActive(blacksmithActive);
        }
    }

    /// <summary>
    /// Covers everything a click needs to reach the buttons: a raycaster on the canvas, an active
    /// event system, the UI layer on every panel object, and interactive canvas groups.
    /// </summary>
    private void EnsureUpgradeUiReady()
    {
        EnsureGraphicRaycaster();
        EnsureEventSystem();
        EnsureUiLayer(abilityPanel);
        EnsureUiLayer(blacksmithPanel);
        EnsurePanelInteractionState(abilityPanel);
        EnsurePanelInteractionState(blacksmithPanel);
    }

    private void EnsureGraphicRaycaster()
    {
        // Looks for the parent canvas first, including inactive ones, and falls back to any canvas
        // in the scene.
        Canvas canvas = GetComponentInParent<Canvas>(true);
        if (canvas == null)
        {
            canvas = FindFirstObjectByType<Canvas>(FindObjectsInactive.Include);
        }

        if (canvas != null && canvas.GetComponent<GraphicRaycaster>() == null)
        {
            canvas.gameObject.AddComponent<GraphicRaycaster>();
        }
    }

    private static void EnsureEventSystem()
    {
        // Handles three cases in turn: enable the current event system, activate and enable an
        // inactive one, or create a new one with an Input System UI module, which matches the
        // Input System devices read in Update.
        if (EventSystem.current != null)
        {
            EventSystem.current.enabled = true;
            return;
        }

        EventSystem existing = FindFirstObjectByType<EventSystem>(FindObjectsInactive.Include);
        if (existing != null)
        {
            if (!existing.gameObject.activeSelf)
            {
                existing.gameObject.SetActive(true);
            }

            existing.enabled = true;
            return;
        }

        GameObject eventSystem = new GameObject("EventSystem");
        eventSystem.AddComponent<EventSystem>();
        eventSystem.AddComponent<UnityEngine.InputSystem.UI.InputSystemUIInputModule>();
    }

    private static void EnsureUiLayer(GameObject root)
    {
        if (root == null)
        {
            return;
        }

        // Does nothing when the project defines no layer named UI, since NameToLayer returns -1 in
        // that case.
        int uiLayer = LayerMask.NameToLayer("UI");
        if (uiLayer < 0)
        {
            return;
        }

        // Includes inactive descendants, so objects shown later already sit on the UI layer.
        Transform[] transforms = root.GetComponentsInChildren<Transform>(true);
        for (int i = 0; i < transforms.Length; i++)
        {
            if (transforms[i] != null)
            {
                transforms[i].gameObject.layer = uiLayer;
            }
        }
    }

    private static void EnsurePanelInteractionState(GameObject panel)
    {
        if (panel == null)
        {
            return;
        }

        // Forces every canvas group under the panel, including inactive ones, to full alpha,
        // interactable and blocking raycasts, which overrides any hidden state authored in the
        // editor.
        CanvasGroup[] groups = panel.GetComponentsInChildren<CanvasGroup>(true);
        for (int i = 0; i < groups.Length; i++)
        {
            CanvasGroup group = groups[i];
            if (group == null)
            {
                continue;
            }

            group.alpha = 1f;
            group.interactable = true;
            group.blocksRaycasts = true;
        }

        Button[] buttons = panel.GetComponentsInChildren<Button>(true);
        for (int i = 0; i < buttons.Length; i++)
        {
            Button button = buttons[i];
            if (button == null)
            {
                continue;
            }

            // Makes each button's target graphic receive raycasts. Button interactability itself
            // is left for Refresh to set.
            Graphic target = button.targetGraphic;
            if (target != null)
            {
                target.raycastTarget = true;
            }
        }
    }

    private void WireRuntimeButtons()
    {
        if (runtimeButtonsWired)
        {
            return;
        }

        // Serialized fields are wired first and name-matched buttons second. A button reached both
        // ways still ends up with a single listener per action, because WireButton removes before
        // it adds.
        runtimeButtonsWired = true;
        WireButton(stealthDurationButton, UpgradeStealthDuration);
        WireButton(stealthRecoveryButton, UpgradeStealthRecovery);
        WireButton(damageButton, UpgradeCrossbowDamage);
        WireButton(reloadButton, UpgradeCrossbowReload);
        WireButton(quiverButton, UpgradeQuiver);
        WireButton(buyArrowsButton, BuyArrows);
        WireButton(buyPotionButton, BuyHealingPotion);
        WireNamedButtons(abilityPanel);
        WireNamedButtons(blacksmithPanel);
    }

    private static void WireButton(Button button, UnityAction action)
    {
        if (button == null || action == null)
        {
            return;
        }

        // Removing first keeps repeated calls from stacking the same runtime listener. The add is
        // skipped when an inspector listener already calls the same method, so one click runs it
        // only once.
        button.onClick.RemoveListener(action);
        if (!HasPersistentListener(button, action))
        {
            button.onClick.AddListener(action);
        }
    }

    private static bool HasPersistentListener(Button button, UnityAction action)
    {
        // Matches on target object and method name only, so an inspector listener on the same
        // controller and method counts as present.
        Object target = action.Target as Object;
        string methodName = action.Method.Name;
        int count = button.onClick.GetPersistentEventCount();
        for (int i = 0; i < count; i++)
        {
            if (button.onClick.GetPersistentTarget(i) == target
                && button.onClick.GetPersistentMethodName(i) == methodName)
            {
                return true;
            }
        }

        return false;
    }

    private void WireNamedButtons(GameObject panel)
    {
        if (panel == null)
        {
            return;
        }

        Button[] buttons = panel.GetComponentsInChildren<Button>(true);
        for (int i = 0; i < buttons.Length; i++)
        {
            Button button = buttons[i];
            if (button == null)
            {
                continue;
            }

            // Names are lowercased, so matching ignores case. The first matching substring wins
            // and the order of checks matters: "ArrowPlus" hits "plus" before "arrow", and
            // "PotionClose" hits "close" first. Buttons that match nothing are left unwired.
            string name = button.name.ToLowerInvariant();
            if (name.Contains("close"))
            {
                WireButton(button, Close);
            }
            else if (name.Contains("duration"))
            {
                WireButton(button, UpgradeStealthDuration);
            }
            else if (name.Contains("recovery"))
            {
                WireButton(button, UpgradeStealthRecovery);
            }
            else if (name.Contains("damage"))
            {
                WireButton(button, UpgradeCrossbowDamage);
            }
            else if (name.Contains("reload"))
            {
                WireButton(button, UpgradeCrossbowReload);
            }
            else if (name.Contains("quiver"))
            {
                WireButton(button, UpgradeQuiver);
            }
            else if (name.Contains("plus"))
            {
                WireButton(button, IncreaseArrowQuantity);
            }
            else if (name.Contains("minus"))
            {
                WireButton(button, DecreaseArrowQuantity);
            }
            else if (name.Contains("potion"))
            {
                WireButton(button, BuyHealingPotion);
            }
            else if (name.Contains("arrow"))
            {
                WireButton(button, BuyArrows);
            }
        }
    }

    /// <summary>
    /// True only when this exact button's object is the event system's current selection.
    /// </summary>
    private static bool IsCurrentSelectedButton(Button button)
        => button != null
           && EventSystem.current != null
           && EventSystem.current.currentSelectedGameObject == button.gameObject;

    /// <summary>
    /// Editor context-menu check that logs the manager's progress beside what the player's crossbow
    /// and stealth components report. It works only in Play Mode.
    /// </summary>
    [ContextMenu("Upgrades/Проверить связь с игроком")]
    public void ValidateRuntimeLinks()
    {
        if (!Application.isPlaying)
        {
            Debug.LogWarning("Проверка связей прокачки работает только в Play Mode. Запустите игру, откройте магазин и повторите команду.", this);
            return;
        }

        // This is a plain reference test. The next check uses Unity's equality, which also treats
        // a destroyed manager as null.
        if (manager is null)
        {
            manager = ProgressManager.EnsureInstance();
        }

        if (manager == null)
        {
            Debug.LogError("Не найден ProgressManager во время Play Mode.", this);
            return;
        }

        // Only active objects are searched here, so an inactive crossbow or stealth component is
        // reported as not found.
        PlayerCrossbowShooter crossbow = FindFirstObjectByType<PlayerCrossbowShooter>();
        PlayerStealthAbility stealth = FindFirstObjectByType<PlayerStealthAbility>();
        string crossbowLine = crossbow == null
            ? "Арбалет не найден"
            : $"Стрелы {crossbow.CurrentAmmo}/{crossbow.MaxAmmo}, " +
              $"урон улучшен: {crossbow.DamageUpgradeApplied}, " +
              $"перезарядка улучшена: {crossbow.ReloadUpgradeApplied}";
        string stealthLine = stealth == null
            ? "Способность не найдена"
            : $"Уровень {stealth.CurrentLevel}, " +
              $"максимум {stealth.MaxStealthEnergy:0.##}, " +
              $"ускорение восстановления: {stealth.RecoveryUpgradeApplied}";
        Debug.Log("Проверка прокачки.\n" +
                  $"ProgressManager: стрелы {manager.GetPlayerSnapshot().Arrows}/{manager.ArrowCapacity}, " +
                  $"уровень длительности {manager.StealthDurationUpgradeLevel}, " +
                  $"восстановление {manager.StealthRecoveryUpgraded}, " +
                  $"урон {manager.CrossbowDamageUpgraded}, " +
                  $"перезарядка {manager.CrossbowReloadUpgraded}, " +
                  $"колчан {manager.QuiverUpgradeLevel}.\n" +
                  $"PlayerCrossbowShooter: {crossbowLine}.\n" +
                  $"PlayerStealthAbility: {stealthLine}.", this);
    }

    private void ResolvePlayerLock()
    {
        // Looked up again on each Open. When no active PlayerStoryLock exists this is null, and no
        // lock is pushed.
        playerStoryLock = FindFirstObjectByType<PlayerStoryLock>();
    }

    private static void SelectFirstButton(Button button)
    {
        if (EventSystem.current == null || button == null)
        {
            return;
        }

        // Clearing first makes the next call a real change of selection, because selecting the
        // already-selected object again does nothing in the event system.
        EventSystem.current.SetSelectedGameObject(null);
        EventSystem.current.SetSelectedGameObject(button.gameObject);
    }
}
