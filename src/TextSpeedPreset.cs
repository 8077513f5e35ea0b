/// <summary>Dialogue typing speed; stored in PlayerPrefs as its int value.</summary>
public enum TextSpeedPreset
{
    Slow = 0,
    Normal = 1,
    Fast = 2
}
