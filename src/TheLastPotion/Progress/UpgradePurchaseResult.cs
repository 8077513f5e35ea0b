/*
 * Names the five outcomes an attempt to buy an upgrade can report.
 */
namespace TheLastPotion.Progress
{
    public enum UpgradePurchaseResult
    {
        Success,
        AlreadyMaxed,
        NotEnoughGold,
        InventoryFull,
        InvalidAmount
    }
}
