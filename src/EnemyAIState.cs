/// <summary>State of the shared enemy and ally AI state machine.</summary>
public enum EnemyAIState
{
    Idle,
    Patrol,
    PatrolMoving,
    PatrolWaiting,
    Chase,
    Attack,
    Reposition,
    ReturnHome,
    Hit,
    Dead,
    Dormant,
    AwakeIdle,
    ReturnToChestMode
}
