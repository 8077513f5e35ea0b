/// <summary>
/// Tells apart the two kinds of station where upgrades are bought.
/// </summary>
public enum UpgradeStationType
{
    Blacksmith,
    AbilityTable
}
