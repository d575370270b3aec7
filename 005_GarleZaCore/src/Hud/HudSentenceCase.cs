using System;
using System.Collections.Generic;
using System.Text;

namespace GarleZa.Core.Hud;

/// <summary>Renders uppercase wording as sentence case for display, keeping the terms that are
/// always written in capitals whole – acronyms (SAS, RCS, EVA, ...) and Roman numerals (II..VII).
/// Punctuation and spacing pass through untouched; the first letter the sentence reaches is
/// capitalised. Text that already holds a lowercase letter is returned as it stands.</summary>
public static class HudSentenceCase
{
    /// <summary>Terms kept in capitals, matched exactly against a whole run.</summary>
    private static readonly HashSet<string> Acronyms = new(StringComparer.Ordinal)
        { "SAS", "RCS", "EVA", "FTS", "SOI", "UT", "MET", "XP", "AGL",
          "HUD", "OK", "ID", "DV", "TWR", "LOX", "LH2", "CH4", "RP1", "AU", "UI", "GPS", "ISP",
          "II", "III", "IV", "V", "VI", "VII" };

    /// <summary>Sentence case: the first letter the sentence reaches is capitalised and the rest of
    /// the sentence settles lower, every run of letters, digits and apostrophes is lower-cased unless
    /// it is one of <see cref="Acronyms"/>, and a run after ".", "!" or "?" restarts the capital.
    /// Trailing and doubled spaces round-trip: trim a separator the caller wants gone before calling
    /// it.</summary>
    public static string Apply(string text)
    {
        if (string.IsNullOrEmpty(text))
            return text;
        // Text already written in mixed case is left as it is.
        foreach (var c in text)
            if (char.IsLower(c))
                return text;
        // From here on every letter is upper-case or uncased, so the acronym match needs no case
        // folding.
        var result = new StringBuilder(text.Length);
        var capitalise = true;
        for (var i = 0; i < text.Length;)
        {
            var ch = text[i];
            if (!char.IsLetterOrDigit(ch))
            {
                result.Append(ch);
                // Only these three restart the capital; a colon or dash keeps the sentence
                // running.
                if (ch is '.' or '!' or '?')
                    capitalise = true;
                i++;
                continue;
            }
            // A run is letters, digits and apostrophes; only a whole run naming an acronym keeps
            // its capitals.
            var end = i;
            // Apostrophes join the run, so "DON'T" is one word. A run only starts at a letter or
            // digit, because a leading apostrophe takes the branch above.
            while (end < text.Length && (char.IsLetterOrDigit(text[end]) || text[end] == '\''))
                end++;
            var word = text[i..end];
            // The match is ordinal and whole-run, so "SAS'S" or "LH2O" is lower-cased like any
            // other word.
            if (Acronyms.Contains(word))
            {
                result.Append(word);
            }
            else
            {
                // Invariant casing keeps the result the same under every current culture.
                var lower = word.ToLowerInvariant();
                if (capitalise && char.IsLetter(lower[0]))
                    result.Append(char.ToUpperInvariant(lower[0])).Append(lower, 1, lower.Length - 1);
                else
                    result.Append(lower);
            }
            // Any run ends the capital, an acronym or a number included: "SAS ENGAGED" becomes
            // "SAS engaged", and "2 STAGES" becomes "2 stages".
            capitalise = false;
            i = end;
        }
        return result.ToString();
    }
}
