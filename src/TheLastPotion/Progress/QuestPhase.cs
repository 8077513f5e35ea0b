/*
 * Orders a quest's stages from not started through to completed.
 */
namespace TheLastPotion.Progress
{
    public enum QuestPhase
    {
        NotStarted,
        DeliverPotion,
        ReturnToAlchemist,
        Completed
    }
}
