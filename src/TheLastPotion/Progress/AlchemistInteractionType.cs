namespace TheLastPotion.Progress
{
    /// <summary>What an alchemist conversation actually did to the progress.</summary>
    public enum AlchemistInteractionType
    {
        QuestIssued,
        WaitingForDelivery,
        QuestTurnedInAndNextIssued,
        FinalQuestTurnedIn,
        AllQuestsAlreadyCompleted
    }
}
