/*
 * Normalises player-entered display names and recognises default ones. Clean turns control
 * characters into spaces, drops the characters ChatText.IsStripped rejects, and collapses
 * whitespace runs. It then caps the result at MaxLength UTF-16 units without splitting a surrogate
 * pair. WithSuffix keeps name plus suffix within that cap, and IsPlaceholder treats empty or stock
 * names as unset.
 */
using System.Globalization;

namespace GarleZa.Net;

public static class PlayerNames {
   public const int MaxLength = 32;
   private static readonly string[] Placeholders = ["Player", "Rocket Builder"];
   public static string Clean(string? raw) {
      if (string.IsNullOrWhiteSpace(raw))
         return "";
      // The first pass returns "" for names made only of whitespace, control or format characters,
      // before any string is built.
      var hasText = false;
      foreach (var c in raw) {
         if (char.IsWhiteSpace(c))
            continue;
         var category = char.GetUnicodeCategory(c);
         if (category == UnicodeCategory.Control || category == UnicodeCategory.Format)
            continue;
         hasText = true;
         break;
      }
      if (!hasText)
         return "";
      var cleaned = new System.Text.StringBuilder(raw.Length);
      foreach (var c in raw) {
         if (char.IsControl(c))
            cleaned.Append(' ');
         else if (!ChatText.IsStripped(c))
            cleaned.Append(c);
      }
      // A null separator splits on any whitespace and RemoveEmptyEntries drops the runs, so " a\t
      // b " becomes "a b".
      var words = cleaned.ToString().Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
      var result = string.Join(' ', words);
      if (result.Length <= MaxLength)
         return result;
      // If the 32nd unit is a high surrogate, the cut falls at 31 so the pair is not split.
      // TrimEnd then removes any space the cut left at the end.
      var cut = char.IsHighSurrogate(result[MaxLength - 1]) ? MaxLength - 1 : MaxLength;
      return result[..cut].TrimEnd();
   }

   public static string WithSuffix(string name, string suffix) {
      // For example, a 30-unit name with the 4-unit suffix " (2)" gets a budget of 28. With a
      // suffix of 32 or more units, Math.Max cuts the name to empty.
      var budget = MaxLength - suffix.Length;
      if (name.Length > budget) {
         var cut = budget > 0 && char.IsHighSurrogate(name[budget - 1]) ? budget - 1 : budget;
         name = name[..Math.Max(0, cut)].TrimEnd();
      }
      return name + suffix;
   }

   public static bool IsPlaceholder(string? name) {
      // The comparison runs on the cleaned name and ignores case, so "  player " counts as a
      // placeholder.
      var cleaned = Clean(name);
      if (cleaned.Length == 0)
         return true;
      foreach (var placeholder in Placeholders)
         if (string.Equals(cleaned, placeholder, StringComparison.OrdinalIgnoreCase))
            return true;
      return false;
   }
}
