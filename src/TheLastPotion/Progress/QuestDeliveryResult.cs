/*
 * Lists the four outcomes a quest delivery attempt can report.
 */
namespace TheLastPotion.Progress
{
    public enum QuestDeliveryResult
    {
        Success,
        WrongQuestTarget,
        NoActiveDelivery,
        QuestAlreadyCompleted
    }
}
