/*
 * Stores the chosen dialogue text speed as an integer in PlayerPrefs and turns it into characters
 * per second; a missing key reads as Slow, and stored values are clamped into the three presets.
 */
using UnityEngine;

/// <summary>
/// Глобальная настройка скорости печати диалоговых и стелс-реплик.
/// </summary>
public static class TextSpeedSettings
{
    private const string TextSpeedKey = "Settings.TextSpeed";

    public const float SlowCharactersPerSecond = 11f;
    public const float NormalCharactersPerSecond = 15f;
    public const float FastCharactersPerSecond = 19f;

    public static TextSpeedPreset Current
    {
        get
        {
            // Read on every access, so a Set is seen at once. 0 or below maps to Slow, 1 to
            // Normal, and 2 or above to Fast.
            int value = PlayerPrefs.GetInt(TextSpeedKey, 0);
            return ClampPreset(value);
        }
    }

    /// <summary>
    /// Cycles Slow → Normal → Fast → Slow; any other value also returns Slow.
    /// </summary>
    public static TextSpeedPreset GetNext(TextSpeedPreset preset)
    {
        switch (preset)
        {
            case TextSpeedPreset.Slow:
                return TextSpeedPreset.Normal;

            case TextSpeedPreset.Normal:
                return TextSpeedPreset.Fast;
        }

        return TextSpeedPreset.Slow;
    }

    public static void Set(TextSpeedPreset preset, bool saveImmediately)
    {
        PlayerPrefs.SetInt(TextSpeedKey, (int)preset);

        // Without saveImmediately, the value is written to disk only when PlayerPrefs is saved
        // later.
        if (saveImmediately)
        {
            PlayerPrefs.Save();
        }
    }

    public static string GetDisplayName(TextSpeedPreset preset)
    {
        switch (preset)
        {
            case TextSpeedPreset.Slow:
                return "Медленно";

            case TextSpeedPreset.Normal:
                return "Нормально";

            case TextSpeedPreset.Fast:
                return "Быстро";
        }

        return "Медленно";
    }

    public static float GetCharactersPerSecond()
    {
        // With these constants, a 60-character line takes about 5.5 s on Slow, 4 s on Normal and
        // 3.2 s on Fast.
        switch (Current)
        {
            case TextSpeedPreset.Normal:
                return NormalCharactersPerSecond;

            case TextSpeedPreset.Fast:
                return FastCharactersPerSecond;

            default:
                return SlowCharactersPerSecond;
        }
    }

    private static TextSpeedPreset ClampPreset(int value)
    {
        if (value <= 0)
        {
            return TextSpeedPreset.Slow;
        }

        if (value >= 2)
        {
            return TextSpeedPreset.Fast;
        }

        return TextSpeedPreset.Normal;
    }
}
