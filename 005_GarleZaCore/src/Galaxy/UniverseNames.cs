/*
 * Builds names by reading a hash as mixed-radix digits, one digit per syllable choice. One set per
 * instance holds every name handed out, so none repeats. Fresh tries six rerolled roots, then
 * passes a plain root to Unique, which appends II through X and then 11 upward until the name is
 * free.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace GarleZa.Core.Galaxy;

/// <summary>
/// Pronounceable, whimsical names: a start, optional middle syllables and an end, with a roman numeral for
/// the rare collision.
/// </summary>
internal sealed class UniverseNames
{
    // The syllables names are built from.
    private static readonly string[] Starts =
    [
        "Ka", "Ve", "Lo", "Mi", "Ar", "Zo", "Tha", "Qui", "Sel", "Or", "Ny", "Bel", "Cor", "Dra", "El", "Fen",
        "Gal", "Hal", "Ish", "Jor", "Kel", "Lyr", "Mor", "Nev", "Os", "Pyr", "Rho", "Sa", "Tor", "Ul", "Vor",
        "Xan", "Yl", "Zan", "Ae", "Bri", "Cae", "Dio", "Ery", "Fa", "Gly", "Ira", "Lu", "Pha", "Shi", "Wy",
        "Ab", "Ash", "Bar", "Cy", "Del", "Em", "Fo", "Gor", "Hy", "In", "Jas", "Kor", "Lem", "Mar", "Nor", "Ob",
        "Per", "Quel", "Ren", "Sor", "Tal", "Ux", "Val", "Wen", "Yor", "Zel", "Ith", "Oph", "Sky", "Thu",
    ];

    private static readonly string[] Middles =
    [
        "ra", "li", "no", "ve", "ta", "ri", "dor", "ma", "the", "lo", "si", "zu", "qua", "ne", "ki", "pe",
        "lan", "mer", "ris", "va", "do", "xi", "ae", "lyn", "ga", "be", "ru", "sha", "te", "vi", "mo", "de",
        "nai", "ko", "fi", "lu",
    ];

    private static readonly string[] Ends =
    [
        "a", "is", "on", "ar", "ix", "us", "eth", "ia", "or", "en", "yn", "um", "os", "ae", "ul", "ir", "ex",
        "oth", "ara", "ion", "an", "el", "ur", "ys", "and", "ith", "ova", "eon", "ax", "ene", "ora", "ius",
    ];

    private static readonly string[] Numerals = ["II", "III", "IV", "V", "VI", "VII", "VIII", "IX", "X"];
    /// <summary>
    /// Ordinal, so names that differ only in case count as different names.
    /// </summary>
    private readonly HashSet<string> _used = new(StringComparer.Ordinal);

    public static string Root(ulong hash)
    {
        StringBuilder builder = new();
        // Worked example: hash 100 gives Starts[100 % 76] = "Os". Then 100 / 76 = 1, and 1 % 20 =
        // 1 means no middle. The hash becomes 0, so Ends[0] = "a", giving "Osa".
        builder.Append(Starts[(int)(hash % (uint)Starts.Length)]);
        hash /= (uint)Starts.Length;

        // No middle syllable 15% of the time, one 55% of the time, two 30% of the time.
        int middles = (hash % 20) switch { < 3 => 0, < 14 => 1, _ => 2 };
        // Each division drops the digit just used, so later picks read fresh digits; once the hash
        // reaches zero, every remaining pick takes index zero.
        hash /= 20;
        for (int index = 0; index < middles; index++)
        {
            builder.Append(Middles[(int)(hash % (uint)Middles.Length)]);
            hash /= (uint)Middles.Length;
        }

        builder.Append(Ends[(int)(hash % (uint)Ends.Length)]);
        return builder.ToString();
    }

    /// <summary>A name no other body carries: re-rolled a few times, then a numeral, then a number.</summary>
    public string Fresh(ulong hash, string suffix = "")
    {
        for (ulong attempt = 0; attempt < 6; attempt++)
        {
            // Each attempt passes a different value to GenMath.SplitMix, so the six tries can roll
            // different roots.
            string name = Root(GenMath.SplitMix(hash + (attempt * 0x9E3779B97F4A7C15))) + suffix;
            if (_used.Add(name))
            {
                return name;
            }
        }

        // After six clashes, the root of the hash itself is made unique with a numeral or a
        // number.
        return Unique(Root(hash) + suffix);
    }

    public string Unique(string name)
    {
        if (_used.Add(name))
        {
            return name;
        }

        // Numerals start at II, so a name's first clash reads as its second.
        foreach (string numeral in Numerals)
        {
            string candidate = name + " " + numeral;
            if (_used.Add(candidate))
            {
                return candidate;
            }
        }

        // Past X the count goes on in digits from 11, and the loop ends at the first free number.
        for (int number = 11; ; number++)
        {
            string candidate = name + " " + number.ToString(CultureInfo.InvariantCulture);
            if (_used.Add(candidate))
            {
                return candidate;
            }
        }
    }
}
