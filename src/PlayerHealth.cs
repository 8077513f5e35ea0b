/*
 * Keeps an integer health pool between 0 and a maximum that is never below 1, and reports each
 * change through OnHealthChanged with current and maximum values. TakeDamage, Heal and Kill do
 * nothing once IsDead is set, and only Respawn clears it. Dying also zeroes the Rigidbody's
 * velocities.
 */
using UnityEngine;

public class PlayerHealth : MonoBehaviour, IDamageable
{
    [SerializeField] private Rigidbody playerRigidbody;
    [SerializeField] private int maxHealth = 200;

    public event System.Action<int, int> OnHealthChanged;
    public event System.Action<int> OnDamaged;
    public event System.Action OnDeath;
    public event System.Action OnRespawn;

    public int MaxHealth => maxHealth;
    public int CurrentHealth { get; private set; }
    public bool IsDead { get; private set; }

    private void Awake()
    {
        if (playerRigidbody == null)
        {
            playerRigidbody = GetComponent<Rigidbody>();
        }

        maxHealth = Mathf.Max(1, maxHealth);
        CurrentHealth = maxHealth;
        RaiseHealthChanged();
    }

    private void OnValidate()
    {
        maxHealth = Mathf.Max(1, maxHealth);
    }

    public void RestoreProgress(int currentHealth, int savedMaxHealth)
    {
        // A restored value of 0 or less marks the player dead and stops the body, but OnDeath is
        // not raised here.
        maxHealth = Mathf.Max(1, savedMaxHealth);
        CurrentHealth = Mathf.Clamp(currentHealth, 0, maxHealth);
        IsDead = CurrentHealth <= 0;

        if (IsDead)
        {
            StopRigidbodyForDeath();
        }

        RaiseHealthChanged();
    }

    public void SetMaxHealth(int value, bool keepCurrentPercentage = false)
    {
        int previousMaxHealth = Mathf.Max(1, maxHealth);
        // Example: 50 of 200 gives 0.25. A new max of 120 then yields 30 with
        // keepCurrentPercentage, or 50 without it.
        float currentPercentage = (float)CurrentHealth / previousMaxHealth;

        maxHealth = Mathf.Max(1, value);
        CurrentHealth = keepCurrentPercentage
            ? Mathf.Clamp(Mathf.RoundToInt(currentPercentage * maxHealth), 0, maxHealth)
            : Mathf.Clamp(CurrentHealth, 0, maxHealth);
        IsDead = CurrentHealth <= 0;

        RaiseHealthChanged();
    }

    public void TakeDamage(int amount)
    {
        if (IsDead || amount <= 0)
        {
            return;
        }

        // OnDamaged receives the requested amount, not the health actually lost. A 50 hit at 30
        // health still reports 50. On a lethal hit, OnHealthChanged fires here and again inside
        // Kill.
        CurrentHealth = Mathf.Max(0, CurrentHealth - amount);
        OnDamaged?.Invoke(amount);

        RaiseHealthChanged();

        if (CurrentHealth <= 0)
        {
            Kill();
        }
    }

    public void Heal(int amount)
    {
        if (IsDead || amount <= 0)
        {
            return;
        }

        CurrentHealth = Mathf.Min(maxHealth, CurrentHealth + amount);
        RaiseHealthChanged();
    }

    public void Kill()
    {
        if (IsDead)
        {
            return;
        }

        IsDead = true;
        CurrentHealth = 0;
        StopRigidbodyForDeath();
        RaiseHealthChanged();
        OnDeath?.Invoke();
    }

    /// <summary>
    /// There is no IsDead guard, so calling this on a living player simply refills health and still
    /// raises OnRespawn.
    /// </summary>
    public void Respawn()
    {
        IsDead = false;
        CurrentHealth = maxHealth;
        RaiseHealthChanged();
        OnRespawn?.Invoke();
    }

    private void RaiseHealthChanged()
    {
        OnHealthChanged?.Invoke(CurrentHealth, maxHealth);
    }

    private void StopRigidbodyForDeath()
    {
        if (playerRigidbody == null)
        {
            return;
        }

        playerRigidbody.linearVelocity = Vector3.zero;
        playerRigidbody.angularVelocity = Vector3.zero;
    }
}
