/// <summary>Set of quest phases in which a navigation marker is active.</summary>
[System.Flags]
public enum NavigationQuestPhaseMask
{
    None = 0,
    NotStarted = 1,
    DeliverPotion = 2,
    ReturnToAlchemist = 4,
    Completed = 8
}
