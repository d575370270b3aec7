using System.Globalization;
using System.Text;

namespace GarleZa.Core.Galaxy;

public static partial class GalacticDesignation
{
    /// <summary>
    /// The search key of a name: letters and digits only, lower-cased and stripped of accents, so
    /// "Alpha Centauri", "alpha-centauri" and "Álpha Centauri" all read "alphacentauri".
    /// </summary>
    public static string Normalize(string? text)
    {
        if (string.IsNullOrEmpty(text)) return "";
        var builder = new StringBuilder(text.Length);
        foreach (char c in text.Normalize(NormalizationForm.FormD))
        {
            if (CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.NonSpacingMark) continue;
            if (char.IsLetterOrDigit(c)) builder.Append(char.ToLowerInvariant(c));
        }
        return builder.ToString();
    }
}
