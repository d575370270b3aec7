namespace GarleZa.Core.Hud;

using System.Text;

/// <summary>
/// Makes a legend read in capitals without changing what it says.
///
/// Every word is raised, except a unit that follows a number: there the case is part of the meaning
/// (<c>m</c> is metres and <c>M</c> is mega), so it is kept as written.
/// </summary>
public static class DeckLegendCase
{
    // Units whose case is part of their meaning; kept as written when they follow a number.
    static readonly HashSet<string> Units = new(StringComparer.Ordinal)
    {
        "s", "ms", "min", "h", "d", "m", "km", "Mm", "kg", "t", "kN", "kPa", "m/s", "km/s", "ly", "AU", "x", "×",
    };

    /// <summary>
    /// The text the deck shows.
    /// </summary>
    public static string Apply(string? text)
    {
        // Null comes back as null, and empty as empty.
        if (string.IsNullOrEmpty(text)) return text!;

        var sb = new StringBuilder(text.Length);
        bool previousWasDigit = false;

        for (var i = 0; i < text.Length;)
        {
            // Whitespace does not reset previousWasDigit, so "12   km" keeps its unit.
            if (char.IsWhiteSpace(text[i]))
            {
                // Whitespace is copied through as it is.
                sb.Append(text[i]);
                i++;
                continue;
            }

            var start = i;
            while (i < text.Length && !char.IsWhiteSpace(text[i])) i++;

            var token = text[start..i];

            // A unit is kept only when the word before it ends in a digit, as in "12 km"; on its own
            // it is raised like any other word.
            if (previousWasDigit && Units.Contains(token))
                sb.Append(token);
            else
                sb.Append(token.ToUpperInvariant());

            // Only the word straight after a number is kept, so "12 m s" becomes "12 m S".
            previousWasDigit = token.Length > 0 && char.IsDigit(token[^1]);
        }

        return sb.ToString();
    }
}
