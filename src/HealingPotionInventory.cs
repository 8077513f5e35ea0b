/*
 * Heal potions are counted in ProgressManager rather than on this component, so Count, Capacity
 * and every add or use read and write that shared store. Each frame Update checks the heal input
 * and the story lock, then calls TryUsePotion. A successful use heals, plays the use animation,
 * shows a green aura and raises the count and use events. The aura is a child object found by
 * name. It is recoloured and set to non-looping, then played for a fixed number of seconds before
 * a coroutine stops and hides it.
 */
using System;
using System.Collections;
using TheLastPotion.Progress;
using UnityEngine;
using UnityEngine.Events;

/// <summary>
/// Инвентарь лечебных зелий героя. Лечение выполняется через PlayerHealth.Heal.
/// </summary>
[DisallowMultipleComponent]
public sealed class HealingPotionInventory : MonoBehaviour
{
    /// <summary>
    /// Seconds the aura stays visible before StopHealingEffectAfterDelay hides it. It is also a
    /// floor on each particle system's duration, so a 1 s system is stretched to 2.25 s.
    /// </summary>
    private const float HealingEffectDuration = 2.25f;
    /// <summary>
    /// Exact child name ResolveHealingEffect looks for. The first matching descendant, other than
    /// this object itself, becomes the aura root.
    /// </summary>
    private const string HealingEffectName = "Heal aura";
    /// <summary>
    /// The two greens are the ends of each particle's random start colour and the keys of the
    /// lifetime gradient. The soft one is slightly translucent.
    /// </summary>
    private static readonly Color HealingGreenCore = new(0.25f, 1f, 0.38f, 1f);
    private static readonly Color HealingGreenSoft = new(0.62f, 1f, 0.5f, 0.85f);

    [Header("Управление")]
    [SerializeField] private PlayerInputReader inputReader;
    /// <summary>
    /// The lock is consulted only in Update, so calls to UsePotion or TryUsePotion from elsewhere
    /// are not blocked by it.
    /// </summary>
    [SerializeField] private PlayerStoryLock storyLock;
    [Tooltip("Обычно выключено: во время диалога лечебное зелье использовать нельзя.")]
    [SerializeField] private bool allowUseWhileStoryLocked;

    [Header("Лечение")]
    [SerializeField, Min(1)] private int healAmount = 35;
    [SerializeField] private PlayerHealth playerHealth;
    [SerializeField] private PlayerAnimator playerAnimator;

    [Header("События")]
    [SerializeField] private UnityEvent onPotionAdded;
    [SerializeField] private UnityEvent onPotionUsed;
    [SerializeField] private UnityEvent onInventoryFull;
    [SerializeField] private UnityEvent onCannotUsePotion;

    /// <summary>
    /// Cached by ResolveHealingEffect. It stays null when no child has the aura name, and then
    /// every effect call becomes a no-op.
    /// </summary>
    private GameObject healingEffectRoot;
    private ParticleSystem[] healingEffectParticles;
    /// <summary>
    /// Handle to the running hide timer, kept so a new use or a stop can cancel it.
    /// </summary>
    private Coroutine healingEffectRoutine;

    /// <summary>
    /// Carries the new count and the capacity. It is raised only when the stored count actually
    /// changed.
    /// </summary>
    public event Action<int, int> OnCountChanged;
    public event Action PotionAdded;
    public event Action PotionUsed;

    /// <summary>
    /// Both properties query ProgressManager on every read instead of caching, so they reflect
    /// changes made by any other code.
    /// </summary>
    public int Count => ProgressManager.EnsureInstance().HealingPotions;
    public int Capacity => ProgressManager.EnsureInstance().MaxHealingPotions;

    private void Reset()
    {
        ResolveReferences();
    }

    private void Awake()
    {
        ResolveReferences();
        ResolveHealingEffect();
        // Hides the aura in case it was left active in the scene, and clears any particles already
        // emitted.
        StopHealingEffect();
    }

    private void OnDisable()
    {
        StopHealingEffect();
    }

    private void Update()
    {
        // While the reader is missing, the lookup is retried every frame.
        if (inputReader == null)
            ResolveReferences();

        if (inputReader == null || !inputReader.UseHealingPotionPressed)
            return;

        // While the story lock is on, pressing the key reports a refusal instead of healing,
        // unless allowUseWhileStoryLocked is set.
        if (!allowUseWhileStoryLocked && storyLock != null && storyLock.IsLocked)
        {
            onCannotUsePotion?.Invoke();
            return;
        }

        TryUsePotion();
    }

    public void AddOnePotion()
    {
        AddPotion(1);
    }

    public void UsePotion()
    {
        TryUsePotion();
    }

    /// <summary>
    /// Clamps to capacity. With 2 of 3 and an amount of 5, the count becomes 3. With 3 of 3, the
    /// clamped value equals the previous one, so it fires onInventoryFull and returns false. Zero
    /// or negative amounts return false with no event.
    /// </summary>
    public bool AddPotion(int amount = 1)
    {
        if (amount <= 0)
            return false;

        var progress = ProgressManager.EnsureInstance();
        var previous = progress.HealingPotions;
        var clamped = Mathf.Clamp(previous + amount, 0, progress.MaxHealingPotions);
        if (clamped == previous)
        {
            onInventoryFull?.Invoke();
            return false;
        }

        progress.SetHealingPotions(clamped);
        // Event order is the count change, then the inspector event, then the C# event.
        OnCountChanged?.Invoke(clamped, progress.MaxHealingPotions);
        onPotionAdded?.Invoke();
        PotionAdded?.Invoke();
        return true;
    }

    public bool TryUsePotion()
    {
        // Health is checked before anything is consumed, so a potion is never spent at full health
        // (for example 100 of 100), while dead, or with no PlayerHealth.
        if (playerHealth == null || playerHealth.IsDead || playerHealth.CurrentHealth >= playerHealth.MaxHealth)
        {
            onCannotUsePotion?.Invoke();
            return false;
        }

        var progress = ProgressManager.EnsureInstance();
        // A false result here is reported through the same onCannotUsePotion event as a health
        // refusal.
        if (!progress.TryUseHealingPotion())
        {
            onCannotUsePotion?.Invoke();
            return false;
        }

        playerHealth.Heal(healAmount);
        playerAnimator?.PlayUseItemAnimation();
        PlayHealingEffect();
        // The count is read back from progress after the use, so listeners get the reduced value.
        OnCountChanged?.Invoke(progress.HealingPotions, progress.MaxHealingPotions);
        onPotionUsed?.Invoke();
        PotionUsed?.Invoke();
        return true;
    }

    /// <summary>
    /// Only empty fields are filled, and only from this GameObject, so references assigned in the
    /// inspector are kept.
    /// </summary>
    private void ResolveReferences()
    {
        if (inputReader == null)
            inputReader = GetComponent<PlayerInputReader>();

        if (storyLock == null)
            storyLock = GetComponent<PlayerStoryLock>();

        if (playerHealth == null)
            playerHealth = GetComponent<PlayerHealth>();

        if (playerAnimator == null)
            playerAnimator = GetComponent<PlayerAnimator>();
    }

    private void ResolveHealingEffect()
    {
        // Skips the search once a root and at least one particle system are cached.
        if (healingEffectRoot != null && healingEffectParticles is { Length: > 0 })
            return;

        // The true argument includes inactive children, because the aura is kept deactivated
        // between uses.
        var children = GetComponentsInChildren<Transform>(true);
        for (var i = 0; i < children.Length; i++)
        {
            var child = children[i];
            if (child == null || child == transform || child.name != HealingEffectName)
                continue;

            healingEffectRoot = child.gameObject;
            healingEffectParticles = healingEffectRoot.GetComponentsInChildren<ParticleSystem>(true);
            ConfigureHealingParticles();
            return;
        }
    }

    /// <summary>
    /// Turning off loop, playOnAwake and prewarm means the particles only play when
    /// PlayHealingEffect starts them, and they stop by themselves after their duration.
    /// </summary>
    private void ConfigureHealingParticles()
    {
        if (healingEffectParticles == null)
            return;

        for (var i = 0; i < healingEffectParticles.Length; i++)
        {
            var particle = healingEffectParticles[i];
            if (particle == null)
                continue;

            var main = particle.main;
            main.loop = false;
            main.playOnAwake = false;
            main.prewarm = false;
            // A playing system refuses a new duration, so an aura still running is stopped first.
            particle.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            main.duration = Mathf.Max(main.duration, HealingEffectDuration);
            main.startColor = new ParticleSystem.MinMaxGradient(HealingGreenSoft, HealingGreenCore);

            var colorOverLifetime = particle.colorOverLifetime;
            // Only modules that are already enabled are recoloured. Disabled ones are left off.
            if (colorOverLifetime.enabled)
                colorOverLifetime.color = CreateHealingGreenGradient();

            var trails = particle.trails;
            if (trails.enabled)
                trails.colorOverLifetime = CreateHealingGreenGradient();
        }
    }

    /// <summary>
    /// Colour peaks at the core green at 45% of the lifetime. Alpha rises from 0 to full by 15% and
    /// fades back to 0 at the end. A new Gradient is built on every call.
    /// </summary>
    private static ParticleSystem.MinMaxGradient CreateHealingGreenGradient()
    {
        var gradient = new Gradient();
        gradient.SetKeys(
            new[]
            {
                new GradientColorKey(HealingGreenSoft, 0f),
                new GradientColorKey(HealingGreenCore, 0.45f),
                new GradientColorKey(HealingGreenSoft, 1f)
            },
            new[]
            {
                new GradientAlphaKey(0f, 0f),
                new GradientAlphaKey(1f, 0.15f),
                new GradientAlphaKey(0f, 1f)
            });

        return new ParticleSystem.MinMaxGradient(gradient);
    }

    private void PlayHealingEffect()
    {
        ResolveHealingEffect();
        if (healingEffectRoot == null || healingEffectParticles == null || healingEffectParticles.Length == 0)
            return;

        // Cancels the previous timer, so an earlier use cannot hide an aura that was just
        // restarted.
        if (healingEffectRoutine != null)
        {
            StopCoroutine(healingEffectRoutine);
            healingEffectRoutine = null;
        }

        // The root is activated before Play because particle systems on an inactive object do not
        // play.
        healingEffectRoot.SetActive(true);
        ConfigureHealingParticles();
        for (var i = 0; i < healingEffectParticles.Length; i++)
        {
            var particle = healingEffectParticles[i];
            if (particle == null)
                continue;

            // Stop-and-clear before Play makes a repeated use restart the burst from the beginning
            // instead of adding to it.
            particle.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            particle.Play(true);
        }

        healingEffectRoutine = StartCoroutine(StopHealingEffectAfterDelay());
    }

    private IEnumerator StopHealingEffectAfterDelay()
    {
        yield return new WaitForSeconds(HealingEffectDuration);
        StopHealingEffect();
    }

    /// <summary>
    /// Shared by Awake, OnDisable and the timer. It cancels the timer first, clears all particles,
    /// then deactivates the root.
    /// </summary>
    private void StopHealingEffect()
    {
        if (healingEffectRoutine != null)
        {
            StopCoroutine(healingEffectRoutine);
            healingEffectRoutine = null;
        }

        if (healingEffectParticles != null)
        {
            for (var i = 0; i < healingEffectParticles.Length; i++)
            {
                var particle = healingEffectParticles[i];
                if (particle != null)
                    particle.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            }
        }

        if (healingEffectRoot != null)
            healingEffectRoot.SetActive(false);
    }
}
