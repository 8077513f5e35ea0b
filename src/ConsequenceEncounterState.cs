/// <summary>
/// Stages of the consequence encounter, from Awaiting to Completed, with Interrupted as a separate
/// outcome.
/// </summary>
public enum ConsequenceEncounterState
{
    Awaiting,
    Activating,
    IntroDialogue,
    WarningDialogue,
    FightingTogether,
    WaitingForPotion,
    GivingPotion,
    DrinkingPotion,
    Transforming,
    ReadyForTransformation,
    FightingConsequence,
    AfterBattleDialogue,
    Completed,
    Interrupted
}
