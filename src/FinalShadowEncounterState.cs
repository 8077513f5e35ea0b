/// <summary>
/// Stages a final shadow encounter can be in, from Available to Completed or Interrupted.
/// </summary>
public enum FinalShadowEncounterState
{
    Available,
    Activated,
    UnknownVoiceDialogue,
    PlayerDrinkingPotion,
    ShadowSpawnRequested,
    FinalBattlePending,
    FinalBattleStarted,
    FinalBossDefeated,
    EndingRequested,
    Completed,
    Interrupted
}
