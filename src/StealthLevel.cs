/// <summary>Upgrade tier of the player's stealth ability.</summary>
public enum StealthLevel
{
    Level1,
    Level2,
    Level3
}
