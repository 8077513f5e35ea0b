/*
 * Plays a character's potion-drinking animation. StartDrinkSequence can push a player story lock,
 * shows the bottle, hides the weapon, fires the drink parameter and starts a fail-safe timer.
 * Animation events from the relay then show or hide the bottle, play the effect and, on the
 * finished event, complete the drink. Completion and interruption run the same cleanup and differ
 * only in the UnityEvent they raise, and the timer completes the drink if no finished event
 * arrives within failSafeDuration.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.Events;

[DisallowMultipleComponent]
public sealed class PotionDrinkSequenceController : MonoBehaviour
{
    [SerializeField] Animator animator;
    [SerializeField] CharacterAnimationEventRelay animationEventRelay;
    [SerializeField] PlayerStoryLock playerStoryLock;
    [SerializeField] GameObject potionBottleObject;
    [SerializeField] GameObject heldWeaponObject;
    [SerializeField] ParticleSystem potionEffect;
    [SerializeField] string drinkTrigger = "DrinkPotion";
    [SerializeField] bool lockPlayerDuringDrink;
    [SerializeField] bool hidePotionOnAwake = true;
    [SerializeField] bool showPotionDuringEntireDrink = true;
    [SerializeField] bool hideWeaponDuringDrink = true;
    [SerializeField] bool completeOnNotifyAnimationFinished = true;
    /// <summary>
    /// With the 3.5 s default, a drink whose animation never reports finishing still ends 3.5 s
    /// after it starts.
    /// </summary>
    [Min(0.1f)]
    [SerializeField] float failSafeDuration = 3.5f;

    [Header("Events")]
    [SerializeField] UnityEvent onDrinkStarted;
    [SerializeField] UnityEvent onPotionShown;
    [SerializeField] UnityEvent onPotionHidden;
    [SerializeField] UnityEvent onPotionEffectRequested;
    [SerializeField] UnityEvent onPotionConsumed;
    [SerializeField] UnityEvent onDrinkInterrupted;

    /// <summary>
    /// Kept so completion can cancel the timer; otherwise a timer left from one drink could end the
    /// next one early.
    /// </summary>
    Coroutine failSafeRoutine;
    /// <summary>
    /// Records whether this sequence pushed a lock, so only its own push is popped and a drink
    /// started without locking never pops another caller's lock.
    /// </summary>
    bool lockApplied;

    public bool IsDrinking { get; private set; }

    void Reset()
    {
        ResolveReferences();
    }

    void Awake()
    {
        ResolveReferences();

        if (hidePotionOnAwake && potionBottleObject != null)
            potionBottleObject.SetActive(false);

        StopPotionEffect();
    }

    void OnEnable()
    {
        ResolveReferences();
        SubscribeRelay();
    }

    void OnDisable()
    {
        UnsubscribeRelay();
        // Disabling mid-drink interrupts it, which also pops the story lock so the player is not
        // left frozen.
        InterruptDrink();
        StopPotionEffect();
    }

    [ContextMenu("Story Potion/Start Drink Sequence")]
    public bool StartDrinkSequence()
    {
        // Returns false while a drink runs, so overlapping requests are rejected rather than
        // queued.
        if (IsDrinking)
            return false;

        ResolveReferences();

        IsDrinking = true;

        if (lockPlayerDuringDrink && playerStoryLock != null)
        {
            playerStoryLock.PushLock();
            lockApplied = true;
        }

        // If the bottle is not shown for the whole drink, it appears only when the relay's
        // PotionShown event arrives.
        if (showPotionDuringEntireDrink)
            SetPotionVisible(true);

        SetWeaponVisible(false);
        TriggerDrinkAnimation();
        onDrinkStarted?.Invoke();

        if (failSafeRoutine != null)
            StopCoroutine(failSafeRoutine);

        failSafeRoutine = StartCoroutine(FailSafeCompleteRoutine());
        return true;
    }

    public void InterruptDrink()
    {
        if (!IsDrinking)
            return;

        IsDrinking = false;
        StopFailSafe();
        ReleaseLockIfNeeded();
        ClearDrinkBool();
        SetPotionVisible(false);
        SetWeaponVisible(true);
        StopPotionEffect();
        onDrinkInterrupted?.Invoke();
    }

    void TriggerDrinkAnimation()
    {
        if (animator == null || string.IsNullOrWhiteSpace(drinkTrigger))
            return;

        foreach (AnimatorControllerParameter parameter in animator.parameters)
        {
            // The first parameter with the matching name decides; one of another type, such as
            // Float or Int, leaves the animator unchanged.
            if (parameter.name != drinkTrigger)
                continue;

            if (parameter.type == AnimatorControllerParameterType.Trigger)
            {
                // Clearing before setting leaves exactly one pending trigger.
                animator.ResetTrigger(drinkTrigger);
                animator.SetTrigger(drinkTrigger);
                return;
            }

            // A Bool parameter of the same name is set true here and cleared by ClearDrinkBool
            // when the drink completes or is interrupted.
            if (parameter.type == AnimatorControllerParameterType.Bool)
                animator.SetBool(drinkTrigger, true);

            return;
        }
    }

    void ClearDrinkBool()
    {
        if (animator == null || string.IsNullOrWhiteSpace(drinkTrigger))
            return;

        // Trigger parameters need no clearing; only the Bool form stays set after the drink.
        foreach (AnimatorControllerParameter parameter in animator.parameters)
        {
            if (parameter.name == drinkTrigger && parameter.type == AnimatorControllerParameterType.Bool)
                animator.SetBool(drinkTrigger, false);
        }
    }

    IEnumerator FailSafeCompleteRoutine()
    {
        yield return new WaitForSeconds(failSafeDuration);
        CompleteDrink();
    }

    void CompleteDrink()
    {
        if (!IsDrinking)
            return;

        IsDrinking = false;
        StopFailSafe();
        ReleaseLockIfNeeded();
        ClearDrinkBool();
        SetPotionVisible(false);
        SetWeaponVisible(true);
        StopPotionEffect();
        onPotionConsumed?.Invoke();
    }

    void HandleShowPotion()
    {
        // Ignored outside a drink so a stray animation event cannot show the bottle; hiding and
        // the effect have no such guard.
        if (!IsDrinking)
            return;

        SetPotionVisible(true);
        onPotionShown?.Invoke();
    }

    void HandleHidePotion()
    {
        SetPotionVisible(false);
        onPotionHidden?.Invoke();
    }

    void HandlePotionEffect()
    {
        if (potionEffect != null)
        {
            // Stopping and clearing first restarts the effect from the beginning if it was still
            // playing.
            potionEffect.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            potionEffect.Play(true);
        }

        onPotionEffectRequested?.Invoke();
    }

    void StopPotionEffect()
    {
        if (potionEffect != null)
            potionEffect.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
    }

    void HandleAnimationFinished()
    {
        // With this off, only the fail-safe timer or InterruptDrink ends the drink.
        if (completeOnNotifyAnimationFinished)
            CompleteDrink();
    }

    void SetPotionVisible(bool visible)
    {
        if (potionBottleObject != null)
            potionBottleObject.SetActive(visible);
    }

    void SetWeaponVisible(bool visible)
    {
        // With hideWeaponDuringDrink off, the weapon is neither hidden at start nor reactivated at
        // the end.
        if (!hideWeaponDuringDrink || heldWeaponObject == null)
            return;

        heldWeaponObject.SetActive(visible);
    }

    void StopFailSafe()
    {
        if (failSafeRoutine == null)
            return;

        StopCoroutine(failSafeRoutine);
        failSafeRoutine = null;
    }

    void ReleaseLockIfNeeded()
    {
        if (!lockApplied)
            return;

        if (playerStoryLock != null)
            playerStoryLock.PopLock();

        lockApplied = false;
    }

    void SubscribeRelay()
    {
        // Runs from OnEnable after references are resolved, so a relay found on this object is
        // hooked up.
        if (animationEventRelay == null)
            return;

        animationEventRelay.PotionShown += HandleShowPotion;
        animationEventRelay.PotionHidden += HandleHidePotion;
        animationEventRelay.PotionEffectRequested += HandlePotionEffect;
        animationEventRelay.AnimationFinished += HandleAnimationFinished;
    }

    void UnsubscribeRelay()
    {
        if (animationEventRelay == null)
            return;

        animationEventRelay.PotionShown -= HandleShowPotion;
        animationEventRelay.PotionHidden -= HandleHidePotion;
        animationEventRelay.PotionEffectRequested -= HandlePotionEffect;
        animationEventRelay.AnimationFinished -= HandleAnimationFinished;
    }

    void ResolveReferences()
    {
        // The animator may be on a child, while the relay and story lock are looked up only on
        // this GameObject.
        if (animator == null)
            animator = GetComponentInChildren<Animator>();

        if (animationEventRelay == null)
            animationEventRelay = GetComponent<CharacterAnimationEventRelay>();

        if (playerStoryLock == null)
            playerStoryLock = GetComponent<PlayerStoryLock>();
    }
}
