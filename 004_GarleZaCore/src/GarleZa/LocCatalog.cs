using System.Text;

namespace GarleZa;

/// <summary>
/// One language's translations, read from a PO file: msgid to msgstr, a plural msgid to the
/// forms the language's plural rule indexes, and <c>msgctxt</c> strings under
/// "context<see cref="ContextSeparator"/>msgid". Lookups are case-sensitive and exact.
/// <para>
/// <b>Lookup chain.</b> A catalog may name a <see cref="Fallback"/>: the lookups of every
/// key that is missing here continue there, and so on. On a miss the caller's own fallback is
/// the English text. A loaded catalog is never modified, so the chain is set once, via
/// <see cref="WithFallback"/>, before the catalog is shared.
/// </para>
/// </summary>
public sealed class LocCatalog
{
    /// <summary>
    /// The extension is stored without a leading dot.
    /// </summary>
    public const string Extension = "po";

    /// <summary>The msgctxt separator: 0x04, which neither the wire markers of <c>Loc.Wire</c> nor any English text use.</summary>
    internal const char ContextSeparator = '\u0004';

    /// <summary>The header comment of the <see cref="WriteTemplate"/> output.</summary>
    private const string TemplateHelp =
        "GarleZa translation. Open it in a PO editor (Poedit, free) or any text editor.\n" +
        "Write each translation between the quotes after msgstr. Keep {0}, {1} and other braces\n" +
        "exactly: they are replaced with numbers and names. Write a quote inside text as \\\".\n" +
        "An empty msgstr shows the English. Set Language, X-Language-Name (the name shown in the\n" +
        "language list) and, for a partial file, X-Based-On (the language it falls back to).";

    /// <summary>
    /// Ordinal, case-sensitive keys. Plain msgids and ContextKey("ctx", msgid) entries share this
    /// table.
    /// </summary>
    private readonly Dictionary<string, string> _strings;
    /// <summary>
    /// Keyed by the singular msgid alone. A plural entry's msgctxt and msgid_plural are not part of
    /// the key.
    /// </summary>
    private readonly Dictionary<string, string[]> _plurals;

    public string Code { get; }
    public string Name { get; }
    public string EnglishName { get; }
    public bool RightToLeft { get; }

    /// <summary>The PO-level X-Based-On: the language the lookups that miss here continue in; null when there is none.</summary>
    public string BasedOn { get; }

    /// <summary>The next <see cref="LocCatalog"/> lookups continue in; null at the end of the chain.</summary>
    public LocCatalog Fallback { get; }

    /// <summary>
    /// Counts only this catalog's own entries, not the fallback chain.
    /// </summary>
    public int Count => _strings.Count + _plurals.Count;

    private LocCatalog(string code, string name, string englishName, bool rtl, string basedOn,
        Dictionary<string, string> strings, Dictionary<string, string[]> plurals, LocCatalog fallback)
    {
        Code = code;
        Name = name;
        EnglishName = englishName;
        RightToLeft = rtl;
        BasedOn = basedOn;
        _strings = strings;
        _plurals = plurals;
        Fallback = fallback;
    }

    /// <summary>
    /// A new catalog with <paramref name="fallback"/> at the end of the chain; the string
    /// tables are shared, so this is cheap. Wire it before the catalog is shared.
    /// </summary>
    public LocCatalog WithFallback(LocCatalog fallback) =>
        new(Code, Name, EnglishName, RightToLeft, BasedOn, _strings, _plurals, fallback);

    /// <summary>The translation of an English text, walking this catalog's fallback chain on a miss. False (and the text itself) when nobody translated it yet.</summary>
    public bool TryGet(string source, out string translation)
    {
        // The nearest catalog wins: a key found here hides the same key further down the chain.
        for (var catalog = this; catalog is not null; catalog = catalog.Fallback)
        {
            if (catalog._strings.TryGetValue(source, out translation!))
            {
                return true;
            }
        }

        // On a miss the out value is the source itself, so callers can show it without a second
        // branch.
        translation = source;
        return false;
    }

    /// <summary>A msgctxt lookup: the text in context <paramref name="context"/>, walking the fallback chain on a miss.</summary>
    public bool TryGet(string context, string source, out string translation) =>
        TryGet(ContextKey(context, source), out translation);

    /// <summary>The msgstr forms for a plural msgid, walking the fallback chain on a miss; empty when nobody translated it.</summary>
    public bool TryGetPlural(string singular, out string[] forms)
    {
        for (var catalog = this; catalog is not null; catalog = catalog.Fallback)
        {
            if (catalog._plurals.TryGetValue(singular, out forms!))
            {
                return true;
            }
        }

        // The out value is an empty array, never null, so forms.Length is always readable.
        forms = Array.Empty<string>();
        return false;
    }

    /// <summary>The catalog's own translations, without the fallback chain, for the quality checks.</summary>
    public System.Collections.Generic.IEnumerable<System.Collections.Generic.KeyValuePair<string, string>> Entries => _strings;

    /// <summary>Whether the catalog's own PO has a translation for this key, without the fallback chain: the completeness check counts what the file itself carries.</summary>
    public bool Contains(string source) => _strings.ContainsKey(source);

    /// <summary>Whether the catalog's own PO has a translation for this plural singular, without the fallback chain.</summary>
    public bool ContainsPlural(string singular) => _plurals.ContainsKey(singular);

    /// <summary>The catalog's own plural translations (singular to forms), without the fallback chain, for the quality checks.</summary>
    public System.Collections.Generic.IEnumerable<System.Collections.Generic.KeyValuePair<string, string[]>> PluralEntries => _plurals;

    internal static string ContextKey(string context, string source) => string.Concat(context, ContextSeparator, source);

    /// <summary>
    /// Read a PO catalog. Header: Language (BCP-47; when absent, <paramref name="fallbackCode"/>
    /// must be given), X-Language-Name, X-English-Name, X-Direction (ltr or rtl, default: the
    /// language's own RightToLeft), X-Based-On. Fuzzy entries are skipped, like gettext does; an
    /// empty msgstr is not an entry. A missing language throws <see cref="FormatException"/>.
    /// </summary>
    public static LocCatalog Parse(string text, string fallbackCode = null)
    {
        var document = LocPo.Parse(text);
        // An empty header value counts as absent, and '_' becomes '-', so "pt_BR" can match
        // "pt-BR". A code that ends up empty throws below.
        var code = (Header("Language") ?? fallbackCode ?? "").Trim().Replace('_', '-');
        if (code.Length == 0)
        {
            // The error message goes through Loc.T, so it appears in the active language.
            throw new FormatException(Loc.T("The file has no \"Language:\" line in its header (for example \"Language: de\")."));
        }

        // Find is case-insensitive. An unknown code is kept as written, and the names then default
        // to the code.
        var language = LocLanguages.Find(code);

        // A known language takes the table's spelling of its code ("pt-br" becomes "pt-BR").
        if (language is not null)
        {
            code = language.Code;
        }

        var language2 = LocLanguages.Find(code);
        var rtlHeader = Header("X-Direction");
        // Any X-Direction value other than "rtl" (case-insensitive) means left to right. Only a
        // missing header defers to the language table.
        var rtl = rtlHeader is not null
            ? string.Equals(rtlHeader, "rtl", StringComparison.OrdinalIgnoreCase)
            : language2?.RightToLeft ?? false;
        var strings = new Dictionary<string, string>(StringComparer.Ordinal);
        var plurals = new Dictionary<string, string[]>(StringComparer.Ordinal);
        foreach (var entry in document.Entries)
        {
            // The empty msgid is the PO header entry. It carries metadata, not a translation.
            if (entry.Fuzzy || entry.Id.Length == 0)
            {
                continue; // "fuzzy" marks an unverified guess
            }

            if (entry.IdPlural is not null)
            {
                // Trailing empty forms are untranslated.
                var forms = new List<string>(entry.StrPlural);
                // For example, ["a", "b", ""] keeps ["a", "b"]. If every form is empty, no entry
                // is stored, so lookups continue down the fallback chain.
                while (forms.Count > 0 && forms[^1].Length == 0)
                {
                    forms.RemoveAt(forms.Count - 1);
                }

                if (forms.Count > 0)
                {
                    // A duplicate msgid overwrites the earlier entry. The last one in the file
                    // wins.
                    plurals[entry.Id] = forms.ToArray();
                }
            }
            else if (entry.Str.Length > 0)
            {
                // An empty msgstr is never stored, so the lookup falls through to the fallback
                // chain and finally to English.
                strings[entry.Context is null ? entry.Id : ContextKey(entry.Context, entry.Id)] = entry.Str;
            }
        }

        string Header(string name) => document.Header.TryGetValue(name, out var value) && value.Length > 0 ? value : null;
        var name = Header("X-Language-Name") ?? language?.Name ?? code;
        var english = Header("X-English-Name") ?? language?.EnglishName ?? code;
        // The catalog starts without a fallback. BasedOn only records the X-Based-On name, and a
        // chain is attached later with WithFallback.
        return new LocCatalog(code, name, english, rtl, Header("X-Based-On"), strings, plurals, fallback: null);
    }

    /// <summary>
    /// A PO file for one language: the header, then one entry per source text with the
    /// translation from <paramref name="translations"/> filled in (empty when there is none):
    /// plain texts, texts in a context, then plurals with one msgstr per plural category.
    /// </summary>
    public static string WriteTemplate(LocSourceCatalog source, LocCatalog translations,
        string code, string name, string englishName, bool rightToLeft)
    {
        var builder = new StringBuilder(source.Count * 64);
        LocPo.WriteHeader(builder,
            new KeyValuePair<string, string>[]
            {
                new("Project-Id-Version", "GarleZa"),
                new("Language", code),
                new("MIME-Version", "1.0"),
                new("Content-Type", "text/plain; charset=UTF-8"),
                new("Content-Transfer-Encoding", "8bit"),
                new("Plural-Forms", LocPluralRules.GettextPluralForms(code)),
                new("X-Language-Name", name),
                new("X-English-Name", englishName),
                new("X-Direction", rightToLeft ? "rtl" : "ltr"),
            },
            TemplateHelp);
        foreach (var key in source.Strings)
        {
            LocPo.WriteField(builder, "msgid", key);
            // Lookup walks the fallback chain of translations. A partial catalog's template
            // therefore also gets msgstr values from the language it is based on.
            LocPo.WriteField(builder, "msgstr", Lookup(translations, key));
            builder.Append('\n');
        }

        foreach (var (context, keys) in source.Contexts)
        {
            foreach (var key in keys)
            {
                LocPo.WriteField(builder, "msgctxt", context);
                LocPo.WriteField(builder, "msgid", key);
                LocPo.WriteField(builder, "msgstr", Lookup(translations, ContextKey(context, key)));
                builder.Append('\n');
            }
        }

        // One msgstr per plural category of the target code. Extra forms in the catalog are
        // dropped, and missing ones are written empty.
        var categories = LocPluralRules.Categories(code).Length;
        foreach (var (key, plural) in source.Plurals)
        {
            string[] translated = null;
            // TryGetPlural also walks the fallback chain, the same as Lookup does for plain texts.
            if (translations is not null && translations.TryGetPlural(key, out var forms))
            {
                translated = forms;
            }

            LocPo.WriteField(builder, "msgid", key);
            LocPo.WriteField(builder, "msgid_plural", plural);
            for (var i = 0; i < categories; i++)
            {
                LocPo.WriteField(builder, $"msgstr[{i}]",
                    translated is not null && i < translated.Length ? translated[i] : "");
            }

            builder.Append('\n');
        }

        return builder.ToString();
    }

    /// <summary>The translation WriteTemplate fills in for a msgid, or empty when there is none.</summary>
    private static string Lookup(LocCatalog catalog, string key) =>
        catalog is not null && catalog.TryGet(key, out var translation) ? translation : "";
}
