/*
 * Runs a timed stealth mode powered by an energy pool measured in seconds. While active, energy
 * drains one unit per second, and stealth ends when it reaches zero, when toggled off, when input
 * is locked, or on death. After stopping, refill waits recoveryDelay, then fills from empty to
 * full over EffectiveFullRecoveryTime. Starting requires the normalized energy to reach a
 * threshold. The stealth level sets the pool size from per-level durations. SetStealthLevel,
 * ApplyUpgradeProgress and RestoreProgress reshape the pool while keeping energy in range. Visual
 * effects and audio follow every start and stop.
 */
using UnityEngine;

[DisallowMultipleComponent]
public class PlayerStealthAbility : MonoBehaviour
{
    [Header("Input")]
    [SerializeField] private PlayerInputReader inputReader;
    [SerializeField] private PlayerHealth playerHealth;
    /// <summary>
    /// When on, a press during stealth ends it. When off, presses only start stealth, which then
    /// ends by draining or by an external stop.
    /// </summary>
    [SerializeField] private bool toggleMode = true;

    [Header("Energy")]
    [SerializeField] private StealthLevel stealthLevel = StealthLevel.Level1;
    /// <summary>
    /// Equals seconds of stealth, because the drain is one unit per second.
    /// </summary>
    [SerializeField] private float maxStealthEnergy = 4f;
    [SerializeField] private float level1Duration = 4f;
    [SerializeField] private float level2Duration = 6f;
    [SerializeField] private float level3Duration = 8f;
    [SerializeField] private bool applyLevelDurationOnAwake = true;
    [SerializeField] private float recoveryDelay = 1.5f;
    [SerializeField] private float fullRecoveryTime = 6f;
    /// <summary>
    /// Fractional cut to recovery time once the upgrade is applied. For example, 6 s × (1 − 0.3)
    /// gives 4.2 s.
    /// </summary>
    [SerializeField, Range(0f, 0.9f)] private float recoveryUpgradeSpeedBonus = 0.3f;
    /// <summary>
    /// With a maximum of 4 and the default 0.7, at least 2.8 energy is needed to start.
    /// </summary>
    [SerializeField, Range(0f, 1f)] private float minimumEnergyToStartNormalized = 0.7f;
    [SerializeField] private bool startFull = true;

    [Header("Effect")]
    [SerializeField] private GameObject stealthEffectObject;
    [SerializeField] private ParticleSystem stealthParticleSystem;

    [Header("Audio")]
    [SerializeField] private AudioSource audioSource;
    [SerializeField] private AudioClip[] stealthStartSounds;
    [SerializeField] private AudioClip[] stealthEndSounds;
    [SerializeField] private AudioClip stealthLoopSound;

    /// <summary>
    /// Absolute Time.time before which energy does not refill.
    /// </summary>
    private float recoverAvailableTime;
    private bool inputLocked;

    public event System.Action<float, float> OnStealthEnergyChanged;
    public event System.Action<bool> OnStealthStateChanged;

    public StealthLevel CurrentLevel => stealthLevel;
    public bool IsStealthActive { get; private set; }
    public float MaxStealthEnergy => maxStealthEnergy;
    public float CurrentStealthEnergy { get; private set; }
    public float EnergyNormalized => maxStealthEnergy > 0f ? CurrentStealthEnergy / maxStealthEnergy : 0f;
    public float MinimumEnergyToStartNormalized => minimumEnergyToStartNormalized;
    public float RecoveryDelayRemaining => Mathf.Max(0f, recoverAvailableTime - Time.time);
    public bool RecoveryUpgradeApplied { get; private set; }
    /// <summary>
    /// Both branches are floored at 0.01 s so the refill rate in TickEnergy never divides by zero.
    /// </summary>
    public float EffectiveFullRecoveryTime => RecoveryUpgradeApplied
        ? Mathf.Max(0.01f, fullRecoveryTime * (1f - recoveryUpgradeSpeedBonus))
        : Mathf.Max(0.01f, fullRecoveryTime);
    public bool IsInputLocked => inputLocked;

    private void Reset()
    {
        inputReader = GetComponent<PlayerInputReader>();
        playerHealth = GetComponent<PlayerHealth>();
        audioSource = GetComponent<AudioSource>();
    }

    private void Awake()
    {
        if (inputReader == null)
            inputReader = GetComponent<PlayerInputReader>();
        if (playerHealth == null)
            playerHealth = GetComponent<PlayerHealth>();
        if (audioSource == null)
            audioSource = GetComponent<AudioSource>();

        // Forces durations to be non-decreasing across levels. For example, 4, 3, 8 becomes 4, 4,
        // 8.
        level1Duration = Mathf.Max(0.01f, level1Duration);
        level2Duration = Mathf.Max(level1Duration, level2Duration);
        level3Duration = Mathf.Max(level2Duration, level3Duration);

        // When enabled, the inspector maximum is replaced by the duration of the current level.
        if (applyLevelDurationOnAwake)
            maxStealthEnergy = GetDurationForLevel(stealthLevel);

        maxStealthEnergy = Mathf.Max(0.01f, maxStealthEnergy);
        fullRecoveryTime = Mathf.Max(0.01f, fullRecoveryTime);
        recoveryUpgradeSpeedBonus = Mathf.Clamp(recoveryUpgradeSpeedBonus, 0f, 0.9f);
        minimumEnergyToStartNormalized = Mathf.Clamp01(minimumEnergyToStartNormalized);
        // With startFull off, energy starts at the property's default of 0, clamped, so stealth
        // begins empty.
        CurrentStealthEnergy = startFull ? maxStealthEnergy : Mathf.Clamp(CurrentStealthEnergy, 0f, maxStealthEnergy);

        SetEffectActive(false);
        RaiseEnergyChanged();
    }

    private void OnEnable()
    {
        // Subscribing in OnEnable relies on Awake having resolved playerHealth first. OnDisable
        // removes the handler.
        if (playerHealth != null)
            playerHealth.OnDeath += HandlePlayerDeath;
    }

    /// <summary>
    /// Applies the same editor-time clamps as Awake, and additionally keeps recoveryDelay
    /// non-negative.
    /// </summary>
    private void OnValidate()
    {
        level1Duration = Mathf.Max(0.01f, level1Duration);
        level2Duration = Mathf.Max(level1Duration, level2Duration);
        level3Duration = Mathf.Max(level2Duration, level3Duration);
        maxStealthEnergy = Mathf.Max(0.01f, maxStealthEnergy);
        recoveryDelay = Mathf.Max(0f, recoveryDelay);
        fullRecoveryTime = Mathf.Max(0.01f, fullRecoveryTime);
        recoveryUpgradeSpeedBonus = Mathf.Clamp(recoveryUpgradeSpeedBonus, 0f, 0.9f);
        minimumEnergyToStartNormalized = Mathf.Clamp01(minimumEnergyToStartNormalized);
    }

    private void Update()
    {
        // While dead, stealth is stopped each frame (a no-op once inactive), and input and energy
        // are both skipped.
        if (playerHealth != null && playerHealth.IsDead)
        {
            StopStealth();
            return;
        }

        HandleInput();
        TickEnergy();
    }

    public bool TryStartStealth()
    {
        if ((playerHealth != null && playerHealth.IsDead) || IsStealthActive || !HasEnoughEnergyToStart())
            return false;

        IsStealthActive = true;
        SetEffectActive(true);
        PlayRandomOneShot(stealthStartSounds);
        PlayLoop();
        OnStealthStateChanged?.Invoke(true);
        return true;
    }

    public void StopStealth()
    {
        if (!IsStealthActive)
            return;

        IsStealthActive = false;
        // The refill delay counts from the stop. Stopping at t = 10 with a 1.5 s delay allows
        // refill from t = 11.5.
        recoverAvailableTime = Time.time + recoveryDelay;
        SetEffectActive(false);
        StopLoop();
        PlayRandomOneShot(stealthEndSounds);
        OnStealthStateChanged?.Invoke(false);
    }

    /// <summary>
    /// Rebuilds state from saved values. The level is inferred from the saved maximum, and the
    /// remaining delay is turned back into an absolute time. It ends stealth without playing end
    /// sounds, but still raises the state event.
    /// </summary>
    public void RestoreProgress(float currentEnergy, float savedMaxEnergy, float recoveryDelayRemaining)
    {
        maxStealthEnergy = Mathf.Max(0.01f, savedMaxEnergy);
        stealthLevel = InferLevelFromDuration(maxStealthEnergy);
        CurrentStealthEnergy = Mathf.Clamp(currentEnergy, 0f, maxStealthEnergy);
        recoverAvailableTime = Time.time + Mathf.Max(0f, recoveryDelayRemaining);

        IsStealthActive = false;
        SetEffectActive(false);
        StopLoop();
        OnStealthStateChanged?.Invoke(false);
        RaiseEnergyChanged();
    }

    public void SetStealthLevel(StealthLevel level)
    {
        // Keeps the filled fraction. 2 of 4 (0.5) moving to a level lasting 8 gives 4.
        var currentMax = Mathf.Max(0.01f, maxStealthEnergy);
        var ratio = Mathf.Clamp01(CurrentStealthEnergy / currentMax);

        stealthLevel = level;
        maxStealthEnergy = GetDurationForLevel(level);
        CurrentStealthEnergy = maxStealthEnergy * ratio;
        RaiseEnergyChanged();
    }

    public void ApplyUpgradeProgress(int durationUpgradeLevel, bool recoveryUpgraded)
    {
        // A value of 0 or less gives Level1, 1 gives Level2, and 2 or more gives Level3.
        durationUpgradeLevel = Mathf.Clamp(durationUpgradeLevel, 0, 2);
        var targetLevel = durationUpgradeLevel >= 2
            ? StealthLevel.Level3
            : durationUpgradeLevel == 1
                ? StealthLevel.Level2
                : StealthLevel.Level1;

        // The recovery flag is set before the level change, so the raised energy event reflects
        // both.
        RecoveryUpgradeApplied = recoveryUpgraded;
        SetStealthLevel(targetLevel);
    }

    public float GetDurationForLevel(StealthLevel level)
    {
        switch (level)
        {
            case StealthLevel.Level2:
                return Mathf.Max(0.01f, level2Duration);
            case StealthLevel.Level3:
                return Mathf.Max(0.01f, level3Duration);
            default:
                return Mathf.Max(0.01f, level1Duration);
        }
    }

    /// <summary>
    /// Picks the nearest level using midpoints between durations. With 4, 6 and 8, the thresholds
    /// are 5 and 7, so 6.5 gives Level2 and 7 gives Level3.
    /// </summary>
    private StealthLevel InferLevelFromDuration(float duration)
    {
        var threshold12 = (level1Duration + level2Duration) * 0.5f;
        var threshold23 = (level2Duration + level3Duration) * 0.5f;
        if (duration >= threshold23)
            return StealthLevel.Level3;
        if (duration >= threshold12)
            return StealthLevel.Level2;
        return StealthLevel.Level1;
    }

    /// <summary>
    /// Locking ends any active stealth. Unlocking does not restart it.
    /// </summary>
    public void SetInputLocked(bool locked)
    {
        inputLocked = locked;
        if (inputLocked)
            StopStealth();
    }

    /// <summary>
    /// With a maximum of 4, current energy of 3 and adding 2 with fill, the result is 6 and 5.
    /// Without fill, current energy is unchanged and no event is raised. The level field is not
    /// updated.
    /// </summary>
    public void AddMaxEnergy(float amount, bool fillAddedEnergy)
    {
        if (amount <= 0f)
            return;

        maxStealthEnergy += amount;
        if (fillAddedEnergy)
        {
            CurrentStealthEnergy = Mathf.Min(maxStealthEnergy, CurrentStealthEnergy + amount);
            RaiseEnergyChanged();
        }
    }

    private void HandleInput()
    {
        // Reacts only on frames where the invisibility press is reported.
        if (inputLocked || inputReader == null || !inputReader.InvisibilityPressed)
            return;

        if (IsStealthActive)
        {
            if (toggleMode)
                StopStealth();
        }
        else
        {
            TryStartStealth();
        }
    }

    private bool HasEnoughEnergyToStart()
    {
        return EnergyNormalized >= minimumEnergyToStartNormalized;
    }

    private void TickEnergy()
    {
        if (IsStealthActive)
        {
            // The drain uses deltaTime, so a full pool lasts maxStealthEnergy seconds.
            CurrentStealthEnergy = Mathf.Max(0f, CurrentStealthEnergy - Time.deltaTime);
            RaiseEnergyChanged();
            if (CurrentStealthEnergy <= 0f)
                StopStealth();
            return;
        }

        // No refill during the delay or when the pool is already full.
        if (Time.time < recoverAvailableTime || CurrentStealthEnergy >= maxStealthEnergy)
            return;

        // The rate scales with the maximum, so empty-to-full always takes the effective recovery
        // time. For example, 4 ÷ 6 ≈ 0.667 per second.
        var recoverPerSecond = maxStealthEnergy / EffectiveFullRecoveryTime;
        CurrentStealthEnergy = Mathf.Min(maxStealthEnergy, CurrentStealthEnergy + recoverPerSecond * Time.deltaTime);
        RaiseEnergyChanged();
    }

    private void SetEffectActive(bool active)
    {
        if (stealthEffectObject != null)
            stealthEffectObject.SetActive(active);

        if (stealthParticleSystem == null)
            return;

        if (active)
            stealthParticleSystem.Play(true);
        else
            stealthParticleSystem.Stop(true, ParticleSystemStopBehavior.StopEmitting);
    }

    private void PlayLoop()
    {
        if (audioSource == null || stealthLoopSound == null)
            return;

        audioSource.clip = stealthLoopSound;
        audioSource.loop = true;
        audioSource.Play();
    }

    private void StopLoop()
    {
        // Only stops the source when the loop clip is the one loaded, so other audio on the source
        // is left alone.
        if (audioSource == null || audioSource.clip != stealthLoopSound)
            return;

        audioSource.Stop();
        audioSource.loop = false;
        audioSource.clip = null;
    }

    private void PlayRandomOneShot(AudioClip[] clips)
    {
        if (audioSource == null || clips == null || clips.Length == 0)
            return;

        // The integer Random.Range excludes its upper bound, so any slot can be picked. Null slots
        // play nothing.
        var clip = clips[Random.Range(0, clips.Length)];
        if (clip != null)
            audioSource.PlayOneShot(clip);
    }

    private void RaiseEnergyChanged()
    {
        OnStealthEnergyChanged?.Invoke(CurrentStealthEnergy, maxStealthEnergy);
    }

    private void OnDisable()
    {
        if (playerHealth != null)
            playerHealth.OnDeath -= HandlePlayerDeath;

        // Disabling mid-stealth ends it through StopStealth, which also starts the refill delay.
        if (IsStealthActive)
            StopStealth();
    }

    private void HandlePlayerDeath()
    {
        StopStealth();
    }
}
