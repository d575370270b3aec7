using System.Globalization;
using System.Text;

namespace GarleZa.Net;

/// <summary>
/// Message-body rules, kept apart from presentation.
/// </summary>
public static class ChatText
{
    public const int MaxLength = 200;

    /// <summary>
    /// Strip formatting and whitespace, cap the length.
    ///
    /// Runs of whitespace and control characters collapse to one space, format
    /// characters are dropped.
    /// </summary>
    public static string Clean(string? raw)
    {
        // Null and empty input both yield an empty string.
        if (string.IsNullOrEmpty(raw)) return "";
        var sb = new StringBuilder(Math.Min(raw.Length, MaxLength));
        bool pendingSpace = false;
        // Bound the wasted work so a pasted megabyte cannot pin the frame.
        int scan = Math.Min(raw.Length, MaxLength * 8);
        for (int i = 0; i < scan && sb.Length < MaxLength; i++)
        {
            char c = raw[i];
            // An astral character arrives as a high+low pair that whitespace and
            // surrogate checks classify independently, so glue them back together
            // (a would-be pending space goes first) and never split the pair.
            if (char.IsHighSurrogate(c))
            {
                if (i + 1 < raw.Length && char.IsLowSurrogate(raw[i + 1]))
                {
                    // The pair plus any pending space must fit. At 199 chars the pair does not
                    // fit, so cleaning stops rather than emit half of it.
                    if (sb.Length + (pendingSpace ? 3 : 2) > MaxLength) break;
                    if (pendingSpace) sb.Append(' ');
                    pendingSpace = false;
                    sb.Append(c).Append(raw[++i]);
                }
                continue;   // an orphan high surrogate is dropped
            }
            // An orphan low surrogate is dropped.
            if (char.IsLowSurrogate(c)) continue;
            // Whitespace before any kept char never becomes a space, and trailing whitespace is
            // never emitted.
            if (char.IsWhiteSpace(c) || char.IsControl(c)) { pendingSpace = sb.Length > 0; continue; }
            if (IsStripped(c)) continue;
            if (pendingSpace)
            {
                // Never strand a collapsed space past the cap.
                if (sb.Length + 2 > MaxLength) break;
                sb.Append(' '); pendingSpace = false;
            }
            sb.Append(c);
        }
        return sb.ToString();
    }

    internal static bool IsStripped(char c)
    {
        // The zero-width joiner holds emoji sequences together, so it is kept;
        // every other format character is hidden.
        if (c == '\u200D') return false;
        return CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.Format
            || c is '\uFFFC'                                  // inline object replacement
            || c is '\uFFFD';                                 // a lone surrogate decoded lossily
    }
}
