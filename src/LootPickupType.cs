/// <summary>
/// Kind of loot a pickup grants: gold, arrows or a healing potion.
/// </summary>
public enum LootPickupType
{
    Gold,
    Arrows,
    HealingPotion
}
