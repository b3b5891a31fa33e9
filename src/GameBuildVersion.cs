/*
 * Holds the current build version string, taken from display text with surrounding whitespace and
 * a leading case-insensitive "ver" prefix removed.
 */
using System;

public static class GameBuildVersion
{
    private const string FallbackVersion = "1.3";

    public static string Current { get; private set; } = FallbackVersion;

    public static void SetFromDisplayText(string displayText)
    {
        string cleaned = string.IsNullOrWhiteSpace(displayText) ? string.Empty : displayText.Trim();
        if (cleaned.StartsWith("ver", StringComparison.OrdinalIgnoreCase))
        {
            // For example, " Ver 2.1 " becomes "2.1", and "ver" alone falls back.
            cleaned = cleaned.Substring(3).Trim();
        }

        Current = string.IsNullOrEmpty(cleaned) ? FallbackVersion : cleaned;
    }
}
