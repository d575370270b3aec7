/*
 * Converts packed ARGB colours, with alpha in the top byte, to and from #RRGGBB or #RRGGBBAA text.
 * JSON input is read as a string and then parsed as text.
 */
using System.Globalization;
using System.Text.Json.Nodes;

namespace GarleZa.Core.Codec;

/// <summary>ARGB serialised as <c>#RRGGBB</c> or <c>#RRGGBBAA</c>.</summary>
public static class ColorHex
{
    public const string Description = "a color \"#RRGGBB\" or \"#RRGGBBAA\"";

    public static string Format(uint argb)
    {
        // Opaque colours omit the alpha pair: 0xFF123456 gives #123456, while 0x80123456 gives
        // #12345680.
        uint rgb = argb & 0x00FFFFFF;
        uint a = argb >> 24;
        return a == 0xFF
            ? "#" + rgb.ToString("X6", CultureInfo.InvariantCulture)
            : "#" + rgb.ToString("X6", CultureInfo.InvariantCulture) + a.ToString("X2", CultureInfo.InvariantCulture);
    }

    public static bool TryParse(string? text, out uint argb)
    {
        argb = 0;
        // Length and the per-character hex check reject signs and spaces before uint.Parse runs.
        if (text is not { Length: 7 or 9 } || text[0] != '#') return false;
        for (int i = 1; i < text.Length; i++)
        {
            if (!char.IsAsciiHexDigit(text[i])) return false;
        }
        uint rgb = uint.Parse(text.AsSpan(1, 6), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        // A missing alpha pair means opaque, so Format output parses back to the same value.
        uint alpha = text.Length == 9
            ? uint.Parse(text.AsSpan(7, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture)
            : 0xFF;
        argb = (alpha << 24) | rgb;
        return true;
    }

    public static bool TryParse(JsonNode? node, out uint argb)
    {
        argb = 0;
        return node is JsonValue value && value.TryGetValue<string>(out var text) && TryParse(text, out argb);
    }
}
