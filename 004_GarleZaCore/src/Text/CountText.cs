/*
 * Formats a count with invariant digits and a noun; without an explicit plural, any count other
 * than 1 appends s.
 */
using System.Globalization;

namespace GarleZa.Core.Text;

public static class CountText
{
    public static string Of(int count, string singular, string? plural = null) =>
        count.ToString(CultureInfo.InvariantCulture) + " " + Noun(count, singular, plural);

    public static string Noun(int count, string singular, string? plural = null) =>
        count == 1 ? singular : plural ?? singular + "s";
}
