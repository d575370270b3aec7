namespace GarleZa;

/// <summary>
/// A language the app is localized in, keyed by its BCP-47 code: the code a catalog carries in
/// its Language header. <see cref="LocLanguages.MatchSystemLocale"/> maps an operating-system
/// locale onto the best match of the same table.
/// </summary>
public sealed record LocLanguage(
    string Code,
    string Name, //The name in its own language, the way the language list shows it ("Français", not "French")
    string EnglishName,
    bool RightToLeft,
    string GodotLocale); //The locale code Godot uses for the language

/// <summary>
/// The languages the app offers. No translation strings in here: this is plumbing, and new
/// languages are added by adding a code (to this list and to <see cref="LocPluralRules"/>) and
/// the .po file. A code is a BCP-47 tag: a two- or three-letter base language ("de", "fil"),
/// optionally followed by a four-letter script ("zh-Hans") or by a region ("pt-BR").
/// </summary>
public static class LocLanguages
{
    /// <summary>The source language: no .po file at all, the code is only shown in the language list.</summary>
    public const string English = "en";

    /// <summary>The pseudo entry in the language list that follows the operating-system locale.</summary>
    public const string Automatic = "auto";

    /// <summary>The language with this code, or null for a code the table does not know.</summary>
    public static LocLanguage Find(string code)
    {
        // A null or empty code matches nothing.
        if (string.IsNullOrEmpty(code))
        {
            return null;
        }

        foreach (var language in All)
        {
            // Case-insensitive, so "PT-br" finds "pt-BR". The codes in All are unique, so the
            // first match is the only one.
            if (string.Equals(language.Code, code, StringComparison.OrdinalIgnoreCase))
            {
                return language;
            }
        }

        return null;
    }

    /// <summary>
    /// The best match in <see cref="All"/> for an operating-system locale ("de_AT.UTF-8",
    /// "zh-Hans-CN", "pt"), by the ISO conventions: language (2- or 3-letter), then an optional
    /// 4-letter script, then an optional 2-letter/3-digit region; encoding and modifier suffixes
    /// are dropped. An unparseable locale or a language without a translation in this app matches
    /// English.
    /// </summary>
    public static string MatchSystemLocale(string locale)
    {
        if (string.IsNullOrWhiteSpace(locale))
        {
            return English;
        }

        var tag = locale.Trim();
        // Encoding, modifier and ';' suffixes are cut first. For example, "de_AT.UTF-8" becomes
        // "de_AT", and "sr@latin" becomes "sr".
        var end = tag.IndexOfAny(['.', '@', ';']);
        if (end >= 0)
        {
            tag = tag[..end];
        }

        // '-' and '_' are treated alike. Empty pieces, as in "de__AT", are dropped.
        var parts = tag.Replace('-', '_').Split('_', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0)
        {
            return English;
        }

        var language = parts[0].ToLowerInvariant();
        string script = null;
        string region = null;
        for (var i = 1; i < parts.Length; i++)
        {
            var part = parts[i];
            // The first four-letter part is the script. For example, "zh_Hant_TW" gives script
            // "hant" and region "TW".
            if (part.Length == 4 && script is null)
            {
                script = part.ToLowerInvariant();
            }
            else if (part.Length is 2 || (part.Length is 3 && char.IsDigit(part[0])))
            {
                region ??= part.ToUpperInvariant();
            }
        }

        // Only the base language and these cases are consulted. For example, "pt_PT" gives "pt", a
        // bare "pt" gives "pt-BR", "zh_SG" gives "zh-Hans", "de_AT" gives "de", and an unknown
        // "xx" gives "en".
        return language switch
        {
            // A region splits "pt"; without one it is Brazilian Portuguese.
            "pt" when region is null or "BR" => "pt-BR",
            "pt" => "pt",

            // Chinese: the Traditional script or a Traditional region (TW, HK, MO) picks
            // Traditional, anything else Simplified.
            "zh" when script == "hant" || region is "TW" or "HK" or "MO" => "zh-Hant",
            "zh" => "zh-Hans",

            // Synonyms and legacy codes of languages in the table.
            "no" or "nn" or "nb" => "nb",
            "iw" => "he",
            "in" => "id",
            "tl" => "fil",
            "sh" => "sr",
            _ => Find(language)?.Code ?? English,
        };
    }

    /// <summary>
    /// The languages this app offers. A new language is this row, a <see cref="LocPluralRules"/>
    /// rule and the .po file. Names are the ones a speaker of the language writes for it.
    /// </summary>
    public static readonly IReadOnlyList<LocLanguage> All =
    [
        new("en", "English", "English", false, "en"),
        new("ar", "العربية", "Arabic", true, "ar"),
        new("bg", "Български", "Bulgarian", false, "bg"),
        new("bn", "বাংলা", "Bengali", false, "bn"),
        new("ca", "Català", "Catalan", false, "ca"),
        new("cs", "Čeština", "Czech", false, "cs"),
        new("da", "Dansk", "Danish", false, "da"),
        new("de", "Deutsch", "German", false, "de"),
        new("el", "Ελληνικά", "Greek", false, "el"),
        new("es", "Español", "Spanish", false, "es"),
        new("fa", "فارسی", "Persian", true, "fa"),
        new("fi", "Suomi", "Finnish", false, "fi"),
        new("fil", "Filipino", "Filipino", false, "fil"),
        new("fr", "Français", "French", false, "fr"),
        new("he", "עברית", "Hebrew", true, "he"),
        new("hi", "हिन्दी", "Hindi", false, "hi"),
        new("hr", "Hrvatski", "Croatian", false, "hr"),
        new("hu", "Magyar", "Hungarian", false, "hu"),
        new("id", "Bahasa Indonesia", "Indonesian", false, "id"),
        new("it", "Italiano", "Italian", false, "it"),
        new("ja", "日本語", "Japanese", false, "ja"),
        new("ko", "한국어", "Korean", false, "ko"),
        new("ms", "Bahasa Melayu", "Malay", false, "ms"),
        new("nb", "Norsk bokmål", "Norwegian Bokmål", false, "nb"),
        new("nl", "Nederlands", "Dutch", false, "nl"),
        new("pl", "Polski", "Polish", false, "pl"),
        new("pt", "Português", "Portuguese (Portugal)", false, "pt_PT"),
        new("pt-BR", "Português (Brasil)", "Portuguese (Brazil)", false, "pt_BR"),
        new("ro", "Română", "Romanian", false, "ro"),
        new("ru", "Русский", "Russian", false, "ru"),
        new("sk", "Slovenčina", "Slovak", false, "sk"),
        new("sr", "Српски", "Serbian (Cyrillic)", false, "sr"),
        new("sv", "Svenska", "Swedish", false, "sv"),
        new("ta", "தமிழ்", "Tamil", false, "ta"),
        new("th", "ไทย", "Thai", false, "th"),
        new("tr", "Türkçe", "Turkish", false, "tr"),
        new("uk", "Українська", "Ukrainian", false, "uk"),
        new("vi", "Tiếng Việt", "Vietnamese", false, "vi"),
        new("zh-Hans", "简体中文", "Chinese (Simplified)", false, "zh_Hans"),
        new("zh-Hant", "繁體中文", "Chinese (Traditional)", false, "zh_Hant"),
    ];
}
