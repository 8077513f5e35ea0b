/*
 * Keeps the HUD's health and stealth-energy bars and their optional number labels in step with the
 * player's health and stealth components. When enabled, it finds any missing references in the
 * scene, subscribes to their change events and pushes the current values at once; when disabled,
 * it unsubscribes. Stealth energy is written straight to its bar. Health only records a target
 * fraction, and Update moves the shown bar toward it over unscaled time, after the first value has
 * snapped the bar into place. Each bar may be a Slider, a filled Image or both, and each label a
 * TextMeshPro text, a legacy Text or both.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

/// <summary>
/// Подключение существующего HUD-фона: здоровье и стелс-способность.
/// </summary>
public class PlayerHUDUI : MonoBehaviour
{
    [Header("Player")]
    [SerializeField] private PlayerHealth playerHealth;
    [SerializeField] private PlayerStealthAbility stealthAbility;

    [Header("Health")]
    [SerializeField] private Slider healthSlider;
    [SerializeField] private Image healthFillImage;
    [SerializeField] private TMP_Text healthText;
    [SerializeField] private Text legacyHealthText;

    [Header("Ability")]
    [SerializeField] private Slider abilitySlider;
    [SerializeField] private Image abilityFillImage;
    [SerializeField] private TMP_Text abilityText;
    [SerializeField] private Text legacyAbilityText;

    [Header("Formatting")]
    [SerializeField] private bool showNumericText = true;
    [SerializeField] private string healthFormat = "{0}/{1}";
    [SerializeField] private string abilityFormat = "{0}/{1}";
    /// <summary>
    /// Speed is in bar fractions per second: at 1.25 a full bar drains in 0.8 s, and a drop from
    /// 1.0 to 0.5 takes 0.4 s.
    /// </summary>
    [SerializeField, Min(0.01f)] private float healthSmoothSpeed = 1.25f;

    /// <summary>
    /// Stays false until the first health value arrives; while false, Update does nothing and the
    /// next UpdateHealth snaps the bar instead of animating it.
    /// </summary>
    private bool healthDisplayInitialized;
    private float displayedHealthValue;
    private float targetHealthValue;

    private void Reset()
    {
        // Reset runs in the editor when the component is added or reset, so scene references get
        // filled in before the fields are saved.
        ResolvePlayerReferences();
    }

    private void Awake()
    {
        ResolvePlayerReferences();
        // Sliders are fixed to a 0–1, non-whole, non-interactable range because every value
        // written to them is a normalized fraction.
        ConfigureSlider(healthSlider);
        ConfigureSlider(abilitySlider);
    }

    private void OnEnable()
    {
        ResolvePlayerReferences();
        // Cleared so that the first value after re-enabling snaps the bar, rather than animating
        // from a value shown before the disable.
        healthDisplayInitialized = false;

        if (playerHealth != null)
        {
            playerHealth.OnHealthChanged += UpdateHealth;
            // Pushing the current values right after subscribing makes the HUD correct even if no
            // change event ever fires.
            UpdateHealth(playerHealth.CurrentHealth, playerHealth.MaxHealth);
        }

        if (stealthAbility != null)
        {
            stealthAbility.OnStealthEnergyChanged += UpdateAbility;
            UpdateAbility(stealthAbility.CurrentStealthEnergy, stealthAbility.MaxStealthEnergy);
        }
    }

    private void OnDisable()
    {
        if (playerHealth != null)
        {
            playerHealth.OnHealthChanged -= UpdateHealth;
        }

        if (stealthAbility != null)
        {
            stealthAbility.OnStealthEnergyChanged -= UpdateAbility;
        }
    }


    private void Update()
    {
        // Nothing to animate before the first snap, or once the shown value has reached the
        // target.
        if (!healthDisplayInitialized || Mathf.Approximately(displayedHealthValue, targetHealthValue))
        {
            return;
        }

        // Unscaled time keeps the bar moving while Time.timeScale is zero.
        displayedHealthValue = Mathf.MoveTowards(
            displayedHealthValue,
            targetHealthValue,
            healthSmoothSpeed * Time.unscaledDeltaTime);
        SetBarValue(healthSlider, healthFillImage, displayedHealthValue);
    }

    /// <summary>
    /// Re-reads both components and redraws, following the same snap and smoothing rules as
    /// event-driven updates.
    /// </summary>
    public void Refresh()
    {
        if (playerHealth != null)
        {
            UpdateHealth(playerHealth.CurrentHealth, playerHealth.MaxHealth);
        }

        if (stealthAbility != null)
        {
            UpdateAbility(stealthAbility.CurrentStealthEnergy, stealthAbility.MaxStealthEnergy);
        }
    }

    private void UpdateHealth(int current, int max)
    {
        // A max of zero or less gives an empty bar instead of dividing by zero; for 30 of 120 the
        // target is 0.25.
        float normalized = max > 0 ? (float)current / max : 0f;
        targetHealthValue = Mathf.Clamp01(normalized);

        // Only the first value is drawn here; later targets are reached gradually by Update.
        if (!healthDisplayInitialized)
        {
            displayedHealthValue = targetHealthValue;
            healthDisplayInitialized = true;
            SetBarValue(healthSlider, healthFillImage, displayedHealthValue);
        }

        if (!showNumericText)
        {
            return;
        }

        // The text uses the raw integers, so it changes at once while the bar is still moving;
        // with the default format, 30 and 120 read 30/120.
        SetText(healthText, legacyHealthText, string.Format(healthFormat, current, max));
    }

    private void UpdateAbility(float current, float max)
    {
        float normalized = max > 0f ? current / max : 0f;
        SetBarValue(abilitySlider, abilityFillImage, normalized);

        if (!showNumericText)
        {
            return;
        }

        // Rounded up, so 2.3 of 5 energy reads 3/5 and any amount just above zero still shows at
        // least 1.
        int displayedCurrent = Mathf.CeilToInt(current);
        int displayedMax = Mathf.CeilToInt(max);
        SetText(abilityText, legacyAbilityText, string.Format(abilityFormat, displayedCurrent, displayedMax));
    }

    private void ResolvePlayerReferences()
    {
        if (playerHealth == null)
        {
            // The first matching scene object is looked up only when the serialized field is
            // empty, so an assigned reference is never replaced.
            playerHealth = FindFirstObjectByType<PlayerHealth>();
        }

        if (stealthAbility == null)
        {
            stealthAbility = FindFirstObjectByType<PlayerStealthAbility>();
        }
    }

    private static void ConfigureSlider(Slider slider)
    {
        if (slider == null)
        {
            return;
        }

        slider.minValue = 0f;
        slider.maxValue = 1f;
        slider.wholeNumbers = false;
        slider.interactable = false;
    }

    private static void SetBarValue(Slider slider, Image fillImage, float normalized)
    {
        // Clamped here as well, so direct callers such as UpdateAbility also stay within 0–1.
        float clamped = Mathf.Clamp01(normalized);

        if (slider != null)
        {
            slider.value = clamped;
        }

        if (fillImage != null)
        {
            fillImage.fillAmount = clamped;
        }
    }

    private static void SetText(TMP_Text tmpText, Text legacyText, string value)
    {
        if (tmpText != null)
        {
            tmpText.text = value;
        }

        if (legacyText != null)
        {
            legacyText.text = value;
        }
    }
}
