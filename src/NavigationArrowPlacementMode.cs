/// <summary>Where the navigation arrow is placed: fixed in the camera view or above the player.</summary>
public enum NavigationArrowPlacementMode
{
    CameraViewport,
    AbovePlayer
}
