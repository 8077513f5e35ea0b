/// <summary>How the arrow model's forward axis is found.</summary>
public enum NavigationArrowOrientationMode
{
    AutoFromMeshBounds,
    ManualOffset
}
