/// <summary>Enemy class used by the stealth-detection rules.</summary>
public enum EnemyStealthCategory
{
    Ordinary,
    OrcClub,
    SkeletonMinion,
    Slime,
    Consequence
}
