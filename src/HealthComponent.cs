/*
 * Tracks hit points for one object and reports changes through events. TakeDamage ignores hits
 * while dead, invulnerable or non-positive, then raises OnDamaged and OnHealthChanged; on reaching
 * zero, Die raises OnHealthChanged again and then OnDeath. Heal does nothing after death, so
 * Revive is the way back.
 */
using System;
using UnityEngine;

public class HealthComponent : MonoBehaviour, IDamageable
{
    [Header("Health")]
    [SerializeField] private int maxHealth = 50;
    [SerializeField] private int currentHealth = 50;
    [SerializeField] private bool invulnerable;
    [SerializeField] private bool resetHealthOnAwake = true;

    [Header("Combat")]
    [SerializeField] private CombatFaction faction = CombatFaction.Enemy;

    public event Action<int, int> OnHealthChanged;
    public event Action<DamageInfo> OnDamaged;
    public event Action<DamageInfo> OnDeath;

    public int MaxHealth => maxHealth;

    public int CurrentHealth => currentHealth;

    public CombatFaction Faction => faction;

    public bool IsDead { get; private set; }

    private void Awake()
    {
        maxHealth = Mathf.Max(1, maxHealth);

        // With reset off, the serialized value is kept but clamped, so starting at 0 begins dead
        // without raising OnDeath.
        if (resetHealthOnAwake)
        {
            currentHealth = maxHealth;
            IsDead = false;
        }
        else
        {
            currentHealth = Mathf.Clamp(currentHealth, 0, maxHealth);
            IsDead = currentHealth <= 0;
        }

        RaiseHealthChanged();
    }

    private void OnValidate()
    {
        maxHealth = Mathf.Max(1, maxHealth);
        currentHealth = Mathf.Clamp(currentHealth, 0, maxHealth);
    }

    public void TakeDamage(int amount)
    {
        // The int overload builds a Neutral, sourceless hit at this object's own position with no
        // direction.
        TakeDamage(new DamageInfo(amount, null, CombatFaction.Neutral, transform.position, Vector3.zero));
    }

    public void TakeDamage(DamageInfo damageInfo)
    {
        if (IsDead || invulnerable || damageInfo.Amount <= 0)
        {
            return;
        }

        currentHealth = Mathf.Max(0, currentHealth - damageInfo.Amount);
        OnDamaged?.Invoke(damageInfo);
        RaiseHealthChanged();

        if (currentHealth <= 0)
        {
            Die(damageInfo);
        }
    }

    public void Heal(int amount)
    {
        if (IsDead || amount <= 0)
        {
            return;
        }

        currentHealth = Mathf.Min(maxHealth, currentHealth + amount);
        RaiseHealthChanged();
    }

    public void SetInvulnerable(bool value)
    {
        invulnerable = value;
    }

    /// <summary>
    /// Restores full health whatever the current state and leaves invulnerability unchanged.
    /// </summary>
    public void Revive()
    {
        IsDead = false;
        currentHealth = maxHealth;
        RaiseHealthChanged();
    }

    private void Die(DamageInfo damageInfo)
    {
        // Keeps OnDeath to a single raise per life.
        if (IsDead)
        {
            return;
        }

        IsDead = true;
        currentHealth = 0;
        RaiseHealthChanged();
        OnDeath?.Invoke(damageInfo);
    }

    private void RaiseHealthChanged()
    {
        OnHealthChanged?.Invoke(currentHealth, maxHealth);
    }
}
