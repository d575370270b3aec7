namespace GarleZa.UI;

/// <summary>
/// Shortens the craft and save names in the pause menu's context line before the row sees the string.
/// </summary>
/// <remarks>
/// A name as long as the setup wizard allows would otherwise set the width of the whole centered
/// menu and push its captions past the panel edge.
/// </remarks>
public static class PauseContextText
{
    /// <summary>Names joined into one line: craft, place, optional scale, save.</summary>
    public const string Separator = " · ";

    /// <summary>U+2026 on a name that is too long to show whole.</summary>
    public const char Ellipsis = '…';

    /// <summary>Largest characters a craft or save name keeps before it is shortened, at the ordinary text scale.</summary>
    public const int WideNameChars = 32;

    /// <summary>Largest characters a craft or save name keeps in the compact line.</summary>
    public const int CompactNameChars = 18;

    /// <summary>Joins craft, place, an optional scale label and an optional save name into one line.</summary>
    public static string Compose(string craft, string place, string? scaleLabel, string? saveName, bool compact)
    {
        var maxChars = compact ? CompactNameChars : WideNameChars;
        // Only the craft and save names are shortened. Place and scale always appear whole.
        var line = Shorten(craft, maxChars) + Separator + place;
        if (!string.IsNullOrWhiteSpace(scaleLabel))
            line = line + Separator + scaleLabel;

        if (!string.IsNullOrWhiteSpace(saveName))
            line = line + Separator + Shorten(saveName, maxChars);

        return line;
    }

    /// <summary>Trims a name and cuts it to <paramref name="maxChars"/> with an ellipsis, never splitting a surrogate pair.</summary>
    public static string Shorten(string text, int maxChars)
    {
        var trimmed = text.Trim();
        // Below 2 there is no room for a character and the ellipsis, so the name is returned only
        // trimmed.
        if (maxChars < 2 || trimmed.Length <= maxChars)
            return trimmed;

        // One character is kept for the ellipsis: with 18 allowed, 17 characters stay.
        var length = maxChars - 1;
        // If the last kept character opens a surrogate pair, it is dropped so no half pair is
        // left.
        if (char.IsHighSurrogate(trimmed[length - 1]))
            length--;

        // Trailing spaces are removed so the ellipsis never follows a blank.
        return trimmed[..length].TrimEnd() + Ellipsis;
    }
}
