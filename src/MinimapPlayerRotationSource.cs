/// <summary>Which heading the minimap's player icon follows.</summary>
public enum MinimapPlayerRotationSource
{
    None,
    AimDirection,
    VisualForward,
    TransformForward,
    MovementDirection
}
