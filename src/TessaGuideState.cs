/// <summary>
/// Names the stages a guide character's behaviour moves through.
/// </summary>
public enum TessaGuideState
{
    WaitingForIntro,
    OpeningDialogue,
    MovingToTourPoint,
    TourPointDialogue,
    MovingToReadingPoint,
    Reading,
    WaitingForPlayer
}
