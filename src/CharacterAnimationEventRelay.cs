/*
 * Fans out thirteen named signals to two kinds of listeners: code subscribers on plain C# events
 * and inspector-wired UnityEvents. Each public parameterless method is its own entry point, so an
 * animation event or any script can call it by name. Each raises its C# event first and its
 * UnityEvent second, and either is skipped silently when nothing is attached. No state is kept
 * between calls, so they can arrive in any order.
 */
using System;
using UnityEngine;
using UnityEngine.Events;

public class CharacterAnimationEventRelay : MonoBehaviour
{
    [Header("Optional UnityEvent hooks")]
    [SerializeField] private UnityEvent onEnableAttackHitbox;
    [SerializeField] private UnityEvent onDisableAttackHitbox;
    [SerializeField] private UnityEvent onSpawnProjectile;
    [SerializeField] private UnityEvent onSpawnChargedProjectile;
    [SerializeField] private UnityEvent onSpawnSummons;
    [SerializeField] private UnityEvent onEnableBlock;
    [SerializeField] private UnityEvent onDisableBlock;
    [SerializeField] private UnityEvent onShowPotion;
    [SerializeField] private UnityEvent onHidePotion;
    [SerializeField] private UnityEvent onPlayPotionEffect;
    [SerializeField] private UnityEvent onNotifyAnimationFinished;
    [SerializeField] private UnityEvent onDisableCombat;
    [SerializeField] private UnityEvent onDeathAnimationFinished;

    public event Action AttackHitboxEnabled;
    public event Action AttackHitboxDisabled;
    public event Action ProjectileSpawnRequested;
    public event Action ChargedProjectileSpawnRequested;
    public event Action SummonsSpawnRequested;
    public event Action BlockEnabled;
    public event Action BlockDisabled;
    public event Action PotionShown;
    public event Action PotionHidden;
    public event Action PotionEffectRequested;
    public event Action AnimationFinished;
    public event Action CombatDisabled;
    public event Action DeathAnimationFinishedEvent;

    /// <summary>
    /// Enable and disable are not paired or tracked here; each call is forwarded as-is, so two
    /// enables in a row reach listeners twice.
    /// </summary>
    public void EnableAttackHitbox()
    {
        AttackHitboxEnabled?.Invoke();
        onEnableAttackHitbox?.Invoke();
    }

    public void DisableAttackHitbox()
    {
        AttackHitboxDisabled?.Invoke();
        onDisableAttackHitbox?.Invoke();
    }

    public void SpawnProjectile()
    {
        ProjectileSpawnRequested?.Invoke();
        onSpawnProjectile?.Invoke();
    }

    public void SpawnChargedProjectile()
    {
        ChargedProjectileSpawnRequested?.Invoke();
        onSpawnChargedProjectile?.Invoke();
    }

    public void SpawnSummons()
    {
        SummonsSpawnRequested?.Invoke();
        onSpawnSummons?.Invoke();
    }

    public void EnableBlock()
    {
        BlockEnabled?.Invoke();
        onEnableBlock?.Invoke();
    }

    public void DisableBlock()
    {
        BlockDisabled?.Invoke();
        onDisableBlock?.Invoke();
    }

    public void ShowPotion()
    {
        PotionShown?.Invoke();
        onShowPotion?.Invoke();
    }

    public void HidePotion()
    {
        PotionHidden?.Invoke();
        onHidePotion?.Invoke();
    }

    public void PlayPotionEffect()
    {
        PotionEffectRequested?.Invoke();
        onPlayPotionEffect?.Invoke();
    }

    public void NotifyAnimationFinished()
    {
        AnimationFinished?.Invoke();
        onNotifyAnimationFinished?.Invoke();
    }

    public void DisableCombat()
    {
        CombatDisabled?.Invoke();
        onDisableCombat?.Invoke();
    }

    /// <summary>
    /// The C# event carries an Event suffix because a type cannot have an event and a method with
    /// the same name.
    /// </summary>
    public void DeathAnimationFinished()
    {
        DeathAnimationFinishedEvent?.Invoke();
        onDeathAnimationFinished?.Invoke();
    }

    /// <summary>
    /// Calls to this method are dropped unless the DEVELOPMENT_BUILD symbol is defined where the
    /// call is made.
    /// </summary>
    [System.Diagnostics.Conditional("DEVELOPMENT_BUILD")]
    private void LogAnimationEvent(string eventName)
    {
        Debug.Log($"Animation event '{eventName}' relayed by {name}.", this);
    }
}
