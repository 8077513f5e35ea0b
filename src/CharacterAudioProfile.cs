/// <summary>Sound set of a CharacterAudioEmitter; Auto resolves it from the object.</summary>
public enum CharacterAudioProfile
{
    Auto,
    Player,
    Enemy,
    Monster,
    Slime,
    Skeleton,
    MagicEnemy,
    FlyingMagicEnemy,
    Boss,
    FinalShadow,
    HumanoidNpc
}
