/// <summary>
/// Contract for objects that accept a damage amount through TakeDamage.
/// </summary>
public interface IDamageable
{
    void TakeDamage(int amount);
}
