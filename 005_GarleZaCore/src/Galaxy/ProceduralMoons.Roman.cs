/*
 * Builds a Roman numeral by repeatedly taking the largest table value that still fits the
 * remaining number.
 */
namespace GarleZa.Core.Galaxy;

internal static partial class ProceduralMoons
{
    /// <summary>
    /// The values run largest first and include the subtractive pairs, so the walk writes 4 as "IV"
    /// rather than "IIII".
    /// </summary>
    private static readonly (int Value, string Symbol)[] RomanNumerals =
        [(1000, "M"), (900, "CM"), (500, "D"), (400, "CD"), (100, "C"), (90, "XC"), (50, "L"), (40, "XL"), (10, "X"), (9, "IX"), (5, "V"), (4, "IV"), (1, "I")];

    /// <summary>A moon's numeral: 1 is "I", 4 is "IV", 12 is "XII".</summary>
    private static string Roman(int number)
    {
        var numeral = new System.Text.StringBuilder();
        // For example, 14 takes X and then IV. A number of zero or below matches no value and
        // gives an empty string.
        foreach (var (value, symbol) in RomanNumerals)
            for (; number >= value; number -= value) numeral.Append(symbol);
        return numeral.ToString();
    }
}
