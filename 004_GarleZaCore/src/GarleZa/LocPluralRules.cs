namespace GarleZa;

/* When a sentence counts something, English takes two forms of it, "%d enemy" for one and "%d enemies" for the
 * rest. Other languages take a single form, or three, and Arabic six.
 *
 * The forms follow the Unicode CLDR plural rules. French counts 0 as singular, "0 ennemi", while Spanish counts
 * it plural. */
public static class LocPluralRules
{
    private static readonly string[] OtherOnly  = ["other"];
    private static readonly string[] OneOther   = ["one", "other"];
    private static readonly string[] OneFewMany = ["one", "few", "many"];
    private static readonly string[] OneFewOther = ["one", "few", "other"];
    private static readonly string[] OneTwoOther = ["one", "two", "other"];
    private static readonly string[] Arabic     = ["zero", "one", "two", "few", "many", "other"];

    /* The index into Categories(language) that n takes, for a whole count. */
    public static int FormIndex(string? language, long n)
    {
        // Only the size of the count matters: -1 takes the same form as 1.
        long abs = n < 0 ? -n : n;
        // The last two digits decide the teens: 112 has 12 here, so in ru it takes the many form,
        // as 12 does.
        long twoDigits = abs % 100;
        PluralFamily family = Family(language);

        // Worked forms: ru gives 21 → 0, 23 → 1, and 11 and 111 → 2. pl gives 21 → 2, since only 1
        // itself is singular. ro gives 101 → 1 and 20 → 2. ar gives 103 → 3, 111 → 4 and 100 → 5.
        return family switch
        {
            /* Always the first form; the sentence must not change with the number. */
            PluralFamily.None => 0,
            PluralFamily.OneIsOne => abs == 1 ? 0 : 1,
            PluralFamily.ZeroAndOne => abs > 1 ? 1 : 0,
            PluralFamily.Filipino => abs % 10 is 4 or 6 or 9 ? 1 : 0, /* CLDR "fil": the digits 4, 6 and 9 */

            /* ru and uk: one ends in 1 (21, 31, 41), few in 2 to 4 (22 to 24, 32, 102), many everything else. */
            PluralFamily.EastSlavic => abs % 10 == 1 && twoDigits != 11 ? 0 : abs % 10 is >= 2 and <= 4 && twoDigits is < 12 or > 14 ? 1 : 2,
            PluralFamily.Polish => abs == 1 ? 0 : abs % 10 is >= 2 and <= 4 && twoDigits is < 12 or > 14 ? 1 : 2,
            PluralFamily.WestSlavic => abs == 1 ? 0 : abs is >= 2 and <= 4 ? 1 : 2,
            PluralFamily.SouthSlavic => abs % 10 == 1 && twoDigits != 11 ? 0 : abs % 10 is >= 2 and <= 4 && twoDigits is < 12 or > 14 ? 1 : 2,
            PluralFamily.Romanian => abs == 1 ? 0 : abs == 0 || twoDigits is >= 1 and <= 19 ? 1 : 2,
            PluralFamily.Hebrew => abs == 1 ? 0 : abs == 2 ? 1 : 2,
            PluralFamily.Arabic => abs == 0 ? 0 : abs == 1 ? 1 : abs == 2 ? 2 : twoDigits is >= 3 and <= 10 ? 3 : twoDigits is >= 11 and <= 99 ? 4 : 5,
            _ => abs == 1 ? 0 : 1,
        };
    }

    /* The form names CLDR reports for the language, in index order, as FormIndex numbers them. */
    public static string[] Categories(string? language) => Family(language) switch
    {
        PluralFamily.None => OtherOnly,
        PluralFamily.EastSlavic or PluralFamily.Polish => OneFewMany,
        PluralFamily.WestSlavic or PluralFamily.SouthSlavic or PluralFamily.Romanian => OneFewOther,
        PluralFamily.Hebrew => OneTwoOther,
        PluralFamily.Arabic => Arabic,
        _ => OneOther,
    };

    /* The Plural-Forms header of a gettext catalogue for the language, numbering the forms as FormIndex does. */
    public static string GettextPluralForms(string? language) => Family(language) switch
    {
        PluralFamily.None => "nplurals=1; plural=0;",
        PluralFamily.ZeroAndOne => "nplurals=2; plural=(n > 1);",
        PluralFamily.Filipino => "nplurals=2; plural=(n % 10 == 4 || n % 10 == 6 || n % 10 == 9);",
        PluralFamily.EastSlavic or PluralFamily.SouthSlavic => "nplurals=3; plural=(n % 10 == 1 && n % 100 != 11 ? 0 : n % 10 >= 2 && n % 10 <= 4 && (n % 100 < 12 || n % 100 > 14) ? 1 : 2);",
        PluralFamily.Polish => "nplurals=3; plural=(n == 1 ? 0 : n % 10 >= 2 && n % 10 <= 4 && (n % 100 < 12 || n % 100 > 14) ? 1 : 2);",
        PluralFamily.WestSlavic => "nplurals=3; plural=(n == 1 ? 0 : n >= 2 && n <= 4 ? 1 : 2);",
        PluralFamily.Romanian => "nplurals=3; plural=(n == 1 ? 0 : n == 0 || (n % 100 > 0 && n % 100 < 20) ? 1 : 2);",
        PluralFamily.Hebrew => "nplurals=3; plural=(n == 1 ? 0 : n == 2 ? 1 : 2);",
        PluralFamily.Arabic => "nplurals=6; plural=(n == 0 ? 0 : n == 1 ? 1 : n == 2 ? 2 : n % 100 >= 3 && n % 100 <= 10 ? 3 : n % 100 >= 11 ? 4 : 5);",
        _ => "nplurals=2; plural=(n != 1);",
    };

    private static PluralFamily Family(string? language)
    {
        // No language counts like English, with one and other.
        if (string.IsNullOrEmpty(language)) return PluralFamily.OneIsOne;

        // A one-entry cache of the last language asked for. It matches by reference, so an equal
        // string held in another instance resolves again; the answer is the same either way.
        Memo? memo = Volatile.Read(ref _memo);
        if (memo is not null && ReferenceEquals(memo.Language, language)) return memo.Family;

        PluralFamily family = Resolve(language);
        // The name and its family travel in one immutable object, so a reader on another thread
        // never pairs one call's language with another's family. Concurrent callers just overwrite
        // each other's memo.
        Volatile.Write(ref _memo, new Memo(language, family));
        return family;
    }

    private static PluralFamily Resolve(string language)
    {
        int split = language.IndexOfAny(Separators);
        // Only the primary subtag decides, lower-cased: "ZH-Hant", "zh_TW" and "sr-Latn" resolve
        // as "zh" and "sr".
        string primary = (split < 0 ? language : language[..split]).ToLowerInvariant();

        /* European Portuguese, and a bare "pt", count only 1 as singular; Brazilian counts 0 as one too, so the
         * names that carry the European region are checked first. */
        if (string.Equals(language, "pt", StringComparison.OrdinalIgnoreCase) ||
            language.StartsWith("pt-PT", StringComparison.OrdinalIgnoreCase) ||
            language.StartsWith("pt_PT", StringComparison.OrdinalIgnoreCase)) return PluralFamily.OneIsOne;

        // "iw" and "tl" are listed beside "he" and "fil". Any code not listed counts like English.
        return primary switch
        {
            "ja" or "ko" or "zh" or "th" or "vi" or "id" or "ms" => PluralFamily.None,
            "fr" or "fa" or "pt" or "hi" or "bn" => PluralFamily.ZeroAndOne,
            "tl" or "fil" => PluralFamily.Filipino,
            "ru" or "uk" => PluralFamily.EastSlavic,
            "pl" => PluralFamily.Polish,
            "cs" or "sk" => PluralFamily.WestSlavic,
            "hr" or "bs" or "sr" => PluralFamily.SouthSlavic,
            "ro" => PluralFamily.Romanian,
            "iw" or "he" => PluralFamily.Hebrew,
            "ar" => PluralFamily.Arabic,
            _ => PluralFamily.OneIsOne,
        };
    }

    private static readonly char[] Separators = ['-', '_'];

    private static Memo? _memo;

    private sealed class Memo(string language, PluralFamily family)
    {
        public readonly string Language = language;
        public readonly PluralFamily Family = family;
    }

    /// <summary>
    /// FormIndex, Categories and GettextPluralForms each switch on this family, and must number the
    /// forms alike for every member.
    /// </summary>
    private enum PluralFamily
    {
        OneIsOne, ZeroAndOne, None, Filipino, EastSlavic, Polish, WestSlavic, SouthSlavic, Romanian, Hebrew, Arabic,
    }
}
