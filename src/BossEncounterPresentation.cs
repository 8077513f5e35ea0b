/*
 * Shows a boss name and health bar, and builds a default panel under the first Canvas found (or
 * under a new overlay canvas) when no panel is assigned. ShowBoss resets the display, subscribes
 * to the health component's OnHealthChanged and starts a fade-in of the panel. Update runs the
 * fade on unscaled time, and only after the fade ends does it ease the bar toward the latest
 * health fraction. Health changes that arrive during the fade wait in pendingHealthValue, so the
 * bar fills from zero once the panel is fully visible. HideBoss runs from Awake, from OnDisable
 * and at the start of each ShowBoss; it unsubscribes and zeroes all display state.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

[DisallowMultipleComponent]
public sealed class BossEncounterPresentation : MonoBehaviour
{
    [Header("Optional Existing UI")]
    [SerializeField] private GameObject rootPanel;
    [SerializeField] private Slider healthSlider;
    [SerializeField] private Image healthFillImage;
    [SerializeField] private TMP_Text bossNameText;
    [SerializeField] private Text legacyBossNameText;
    [SerializeField] private TMP_Text healthValueText;
    [SerializeField] private Text legacyHealthValueText;
    /// <summary>
    /// Passed to string.Format with current health as {0} and max as {1}, so 30 and 120 give
    /// "30/120".
    /// </summary>
    [SerializeField] private string healthFormat = "{0}/{1}";

    [Header("Animation")]
    [SerializeField, Min(0f)] private float panelFadeDuration = 0.25f;
    /// <summary>
    /// Normalized units per unscaled second: at 1.25, an empty-to-full bar takes 0.8 seconds.
    /// </summary>
    [SerializeField, Min(0.01f)] private float healthFillSpeed = 1.25f;

    private HealthComponent activeHealth;
    private CanvasGroup rootCanvasGroup;
    /// <summary>
    /// Displayed is the fraction drawn now, target is where Update moves it, and pending holds the
    /// fraction reported while the fade is still running.
    /// </summary>
    private float displayedHealthValue;
    private float targetHealthValue;
    private float pendingHealthValue;
    /// <summary>
    /// Unscaled seconds since the current fade-in began.
    /// </summary>
    private float fadeTimer;
    private bool fadingIn;

    private void Awake()
    {
        EnsureRuntimeUi();
        HideBoss();
    }

    private void Update()
    {
        // While fading, the bar animation is suspended; the early return below skips it for the
        // whole fade.
        if (fadingIn)
        {
            fadeTimer += Time.unscaledDeltaTime;
            // A zero duration finishes in one frame. With 0.25 seconds, 0.1 seconds elapsed gives
            // alpha 0.4.
            float normalizedFade = panelFadeDuration > 0f
                ? Mathf.Clamp01(fadeTimer / panelFadeDuration)
                : 1f;

            SetPanelAlpha(normalizedFade);

            if (normalizedFade >= 1f)
            {
                fadingIn = false;
                // Hands the health reported during the fade to the bar animation.
                targetHealthValue = pendingHealthValue;
            }

            return;
        }

        // MoveTowards never overshoots, so the bar settles exactly on the target and the check
        // stops further writes.
        if (!Mathf.Approximately(displayedHealthValue, targetHealthValue))
        {
            displayedHealthValue = Mathf.MoveTowards(
                displayedHealthValue,
                targetHealthValue,
                healthFillSpeed * Time.unscaledDeltaTime);

            SetDisplayedHealth(displayedHealthValue);
        }
    }

    public void ShowBoss(string bossName, HealthComponent health)
    {
        EnsureRuntimeUi();
        // Unsubscribes any earlier health component first, so a previous boss can no longer move
        // this bar.
        HideBoss();

        activeHealth = health;
        SetText(bossNameText, legacyBossNameText, bossName);

        displayedHealthValue = 0f;
        targetHealthValue = 0f;
        pendingHealthValue = 0f;
        SetDisplayedHealth(displayedHealthValue);

        // The fade only starts when a panel exists; otherwise fadingIn stays false and health goes
        // straight to the target.
        if (rootPanel != null)
        {
            PreparePanelFadeIn();
            rootPanel.SetActive(true);
        }

        if (activeHealth != null)
        {
            activeHealth.OnHealthChanged += HandleHealthChanged;
            // Seeds the text and bar right after subscribing; during the fade this value lands in
            // pendingHealthValue.
            HandleHealthChanged(activeHealth.CurrentHealth, activeHealth.MaxHealth);
        }
        else
        {
            // Without a health component the bar stays empty and the text shows 0 and 1 through
            // healthFormat.
            HandleHealthChanged(0, 1);
        }
    }

    public void HideBoss()
    {
        if (activeHealth != null)
        {
            activeHealth.OnHealthChanged -= HandleHealthChanged;
            activeHealth = null;
        }

        if (rootPanel != null)
        {
            rootPanel.SetActive(false);
        }

        fadingIn = false;
        fadeTimer = 0f;
        displayedHealthValue = 0f;
        targetHealthValue = 0f;
        pendingHealthValue = 0f;
        SetDisplayedHealth(displayedHealthValue);
        // Leaves the panel transparent, so the next ShowBoss fades in from zero.
        SetPanelAlpha(0f);
    }

    private void OnDisable()
    {
        // Unsubscribes when disabled so health events stop reaching this component.
        HideBoss();
    }

    private void HandleHealthChanged(int current, int max)
    {
        // For current 30 and max 120 this gives 0.25; a max of zero or less gives 0, and current
        // above max clamps to 1.
        float normalized = Mathf.Clamp01(max > 0 ? (float)current / max : 0f);

        // The fade state decides whether the value waits or drives the bar at once.
        if (fadingIn)
        {
            pendingHealthValue = normalized;
        }
        else
        {
            targetHealthValue = normalized;
        }

        string formatted = string.Format(healthFormat, current, max);
        SetText(healthValueText, legacyHealthValueText, formatted);
    }

    private void PreparePanelFadeIn()
    {
        EnsureRootCanvasGroup();
        fadingIn = true;
        fadeTimer = 0f;
        SetPanelAlpha(0f);
    }

    private void SetPanelAlpha(float alpha)
    {
        EnsureRootCanvasGroup();

        if (rootCanvasGroup != null)
        {
            rootCanvasGroup.alpha = Mathf.Clamp01(alpha);
            // The panel never takes input and never blocks clicks to UI beneath it.
            rootCanvasGroup.interactable = false;
            rootCanvasGroup.blocksRaycasts = false;
        }
    }


    /// <summary>
    /// Writes the same clamped fraction to whichever of slider and fill image are set. The slider
    /// is forced to a 0 to 1 range and made non-interactable.
    /// </summary>
    private void SetDisplayedHealth(float normalized)
    {
        float clampedValue = Mathf.Clamp01(normalized);

        if (healthSlider != null)
        {
            healthSlider.minValue = 0f;
            healthSlider.maxValue = 1f;
            healthSlider.value = clampedValue;
            healthSlider.interactable = false;
        }

        if (healthFillImage != null)
        {
            healthFillImage.fillAmount = clampedValue;
        }
    }

    private void EnsureRuntimeUi()
    {
        // An assigned panel is reused as is; only its CanvasGroup is ensured.
        if (rootPanel != null)
        {
            EnsureRootCanvasGroup();
            return;
        }

        // Reuses the first Canvas in the scene, or creates a screen-space overlay canvas that
        // scales with screen size.
        var canvas = UnityEngine.Object.FindFirstObjectByType<Canvas>();
        if (canvas == null)
        {
            var canvasGo = new GameObject("Boss UI Canvas");
            canvas = canvasGo.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            var scaler = canvasGo.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            canvasGo.AddComponent<GraphicRaycaster>();
        }

        rootPanel = new GameObject("Boss Health Panel");
        rootPanel.transform.SetParent(canvas.transform, false);

        var rootRect = rootPanel.AddComponent<RectTransform>();
        // Anchored at top center, 640 by 96, 28 pixels below the top edge.
        rootRect.anchorMin = new Vector2(0.5f, 1f); rootRect.anchorMax = new Vector2(0.5f, 1f);
        rootRect.pivot = new Vector2(0.5f, 1f); rootRect.sizeDelta = new Vector2(640f, 96f);
        rootRect.anchoredPosition = new Vector2(0f, -28f);

        var background = rootPanel.AddComponent<Image>();
        background.color = new Color(0.06f, 0.06f, 0.08f, 0.92f);

        var nameGo = CreateTextObject("Boss Name", rootPanel.transform, out var name);
        bossNameText = name;
        var nameRect = nameGo.GetComponent<RectTransform>();
        nameRect.anchorMin = new Vector2(0.5f, 1f); nameRect.anchorMax = new Vector2(0.5f, 1f);
        nameRect.pivot = new Vector2(0.5f, 1f); nameRect.sizeDelta = new Vector2(580f, 30f);
        nameRect.anchoredPosition = new Vector2(0f, -12f);
        bossNameText.alignment = TextAlignmentOptions.Center; bossNameText.fontSize = 24f;
        bossNameText.color = Color.white;

        var sliderGo = new GameObject("Boss Health Slider");
        sliderGo.transform.SetParent(rootPanel.transform, false);
        var sliderRect = sliderGo.AddComponent<RectTransform>();
        // The slider sits 18 pixels above the panel bottom, and the value text sits at 44, above
        // it.
        sliderRect.anchorMin = new Vector2(0.5f, 0f); sliderRect.anchorMax = new Vector2(0.5f, 0f);
        sliderRect.pivot = new Vector2(0.5f, 0f); sliderRect.sizeDelta = new Vector2(580f, 24f);
        sliderRect.anchoredPosition = new Vector2(0f, 18f);

        var trackImage = sliderGo.AddComponent<Image>();
        trackImage.color = new Color(0.18f, 0.18f, 0.22f, 1f);

        var fillGo = new GameObject("Fill");
        fillGo.transform.SetParent(sliderGo.transform, false);
        var fillRect = fillGo.AddComponent<RectTransform>();
        fillRect.anchorMin = new Vector2(0f, 0f); fillRect.anchorMax = new Vector2(1f, 1f);
        fillRect.offsetMin = new Vector2(3f, 3f); fillRect.offsetMax = new Vector2(-3f, -3f);
        var fillImage = fillGo.AddComponent<Image>();
        fillImage.color = new Color(0.76f, 0.16f, 0.2f, 1f);
        // A filled horizontal image from the left lets fillAmount show the health fraction
        // directly.
        fillImage.type = Image.Type.Filled;
        fillImage.fillMethod = Image.FillMethod.Horizontal;
        fillImage.fillOrigin = (int)Image.OriginHorizontal.Left;
        healthFillImage = fillImage;

        var slider = sliderGo.AddComponent<Slider>();
        slider.fillRect = fillRect;
        // The slider refers to the same Fill object that healthFillImage uses.
        slider.targetGraphic = fillImage;
        healthSlider = slider;

        var valueGo = CreateTextObject("Boss Health Value", rootPanel.transform, out var valueText);
        healthValueText = valueText;
        var valueRect = valueGo.GetComponent<RectTransform>();
        valueRect.anchorMin = new Vector2(0.5f, 0f); valueRect.anchorMax = new Vector2(0.5f, 0f);
        valueRect.pivot = new Vector2(0.5f, 0f); valueRect.sizeDelta = new Vector2(580f, 24f);
        valueRect.anchoredPosition = new Vector2(0f, 44f);
        healthValueText.alignment = TextAlignmentOptions.Center; healthValueText.fontSize = 18f;
        healthValueText.color = new Color(0.85f, 0.85f, 0.9f, 1f);
        EnsureRootCanvasGroup();
    }

    /// <summary>
    /// Caches the panel's CanvasGroup and adds one if missing. It re-fetches when the panel changed
    /// and clears the cache when there is no panel.
    /// </summary>
    private void EnsureRootCanvasGroup()
    {
        if (rootPanel == null)
        {
            rootCanvasGroup = null;
            return;
        }

        if (rootCanvasGroup != null && rootCanvasGroup.gameObject == rootPanel)
        {
            return;
        }

        rootCanvasGroup = rootPanel.GetComponent<CanvasGroup>();
        if (rootCanvasGroup == null)
        {
            rootCanvasGroup = rootPanel.AddComponent<CanvasGroup>();
        }
    }

    /// <summary>
    /// Creates a child with a TextMeshProUGUI component and returns it through the out parameter;
    /// the caller positions the RectTransform.
    /// </summary>
    private static GameObject CreateTextObject(string objectName, Transform parent, out TMP_Text text)
    {
        var go = new GameObject(objectName);
        go.transform.SetParent(parent, false);
        go.AddComponent<RectTransform>();
        text = go.AddComponent<TextMeshProUGUI>();
        return go;
    }

    /// <summary>
    /// Writes to each text component that is assigned, so the TMP and legacy texts can both be
    /// updated.
    /// </summary>
    private static void SetText(TMP_Text tmpText, Text legacyText, string value)
    {
        if (tmpText != null) { tmpText.text = value; }
        if (legacyText != null) { legacyText.text = value; }
    }
}
