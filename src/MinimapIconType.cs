/// <summary>
/// Kind of minimap icon: the player, a quest target or a custom one.
/// </summary>
public enum MinimapIconType
{
    Player,
    QuestTarget,
    Custom
}
