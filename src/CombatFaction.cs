/// <summary>Side of a damage source or target; projectiles ignore their own faction.</summary>
public enum CombatFaction
{
    Neutral,
    Player,
    Enemy
}
