namespace TheLastPotion.Progress
{
    /// <summary>Which conversation the alchemist should run, as planned by ProgressManager.</summary>
    public enum AlchemistConversationType
    {
        TutorialNotCompleted,
        IssueCurrentQuest,
        WaitingForDelivery,
        TurnInAndIssueNext,
        TurnInFinalQuest,
        AllQuestsCompleted
    }
}
