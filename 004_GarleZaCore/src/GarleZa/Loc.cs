using System.Globalization;
using System.Text;

namespace GarleZa;

/// <summary>
/// Translation lookup. <see cref="T(string)"/> is the `__()` of this project: it looks the English
/// text up in the catalog of the language the app is set to, and on a miss falls back to whatever
/// was there before, which is always the English text. So texts nobody has translated, and
/// dynamic names like project titles, are not touched at all and stay English.
/// </summary>
public static class Loc
{
    // Read through Volatile on every lookup; <see cref="SetActive"/> is the only writer.
    private static LocCatalog _active;
    /// <summary>
    /// Only SetActive changes this, through Interlocked. Readers compare it with the value they
    /// last built against to notice a language switch.
    /// </summary>
    private static int _generation;
    private static bool _pseudo;

    /// <summary>The active catalog; null when no language is active and every text stays English.</summary>
    public static LocCatalog Active => Volatile.Read(ref _active);

    /// <summary>The active language's BCP-47 code; "en" when no language is active.</summary>
    public static string Language => Active?.Code ?? LocLanguages.English;

    /// <summary>True when the active language runs right to left.</summary>
    public static bool RightToLeft => Active?.RightToLeft ?? false;

    /// <summary>
    /// Incremented on every language switch. A UI built from <see cref="T(string)"/> texts is
    /// stale when this changes, and rebuilds itself, which is what makes the switch live.
    /// </summary>
    public static int Generation => Volatile.Read(ref _generation);

    /// <summary>You are in pseudolocalization: every text is rewritten so you can see what is left to translate.</summary>
    public static bool Pseudo => Volatile.Read(ref _pseudo);

    /// <summary>
    /// Switch the active language and bump <see cref="Generation"/>. <paramref name="pseudo"/> rewrites
    /// every looked-up text so untranslated ones stand out; a development aid, not a user setting.
    /// </summary>
    public static void SetActive(LocCatalog catalog, bool pseudo = false)
    {
        // The catalog and the pseudo flag are written before the generation bump. A UI that
        // rebuilds because it saw the new Generation therefore reads both new values. A lookup
        // running during the switch may briefly pair the new catalog with the old pseudo flag.
        Volatile.Write(ref _active, catalog);
        Volatile.Write(ref _pseudo, pseudo);
        Interlocked.Increment(ref _generation);
    }

    /// <summary>
    /// The `__()` of this project: the translation of an English text, or the text itself.
    /// <para>
    /// <b>Rule for dynamic names:</b> translate the template, never the name.
    /// <c>Loc.F("Project “{0}”", name)</c>: the quotes are part of the template, so they are
    /// translated, and the name is inserted verbatim. Never <c>Loc.T($"Project “{name}”")</c>:
    /// the catalog would have to carry one entry per name.
    /// </para>
    /// </summary>
    public static string T(string text)
    {
        // A null or empty text comes back unchanged. It skips the catalog and the pseudo brackets,
        // so an empty label stays empty instead of turning into "[]".
        if (string.IsNullOrEmpty(text))
        {
            return text;
        }

        // Active is read once into catalog, so a concurrent SetActive cannot switch catalogs
        // between the null check and the lookup.
        var shown = Active is { } catalog && catalog.TryGet(text, out var hit) ? hit : text;
        // Pseudo wraps translated and untranslated texts alike. Only text that never went through
        // T stays plain.
        return Pseudo ? Pseudolocalize(shown) : shown;
    }

    /// <summary>
    /// <see cref="T"/> with a msgctxt: only for a text that is identical in English but needs
    /// different translations in different places. The context is not displayed anywhere, it
    /// disambiguates the key in the catalog.
    /// </summary>
    public static string Tc(string context, string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return text;
        }

        // On a miss this falls back to the bare English text. The context never shows up on
        // screen.
        var shown = Active is { } catalog && catalog.TryGet(context, text, out var hit) ? hit : text;
        return Pseudo ? Pseudolocalize(shown) : shown;
    }

    /// <summary>
    /// Mark a literal as translatable for the source scanner and return it unchanged.
    /// Use it where <see cref="T"/> cannot run yet.
    /// </summary>
    public static string Mark(string text) { return text; }

    /// <summary><see cref="Mark"/> with a msgctxt; <see cref="Tc"/> translates it.</summary>
    public static string MarkC(string context, string text) { return text; }

    /// <summary><see cref="F(string, object[])"/> without the args array allocation, for one argument.</summary>
    public static string F<T0>(string format, T0 arg0) =>
        Render(format, T(format), 1, arg0, default(NoArg), default(NoArg), default(NoArg));

    /// <summary><see cref="F(string, object[])"/> without the args array allocation, for two arguments.</summary>
    public static string F<T0, T1>(string format, T0 arg0, T1 arg1) =>
        Render(format, T(format), 2, arg0, arg1, default(NoArg), default(NoArg));

    /// <summary><see cref="F(string, object[])"/> without the args array allocation, for three arguments.</summary>
    public static string F<T0, T1, T2>(string format, T0 arg0, T1 arg1, T2 arg2) =>
        Render(format, T(format), 3, arg0, arg1, arg2, default(NoArg));

    /// <summary><see cref="F(string, object[])"/> without the args array allocation, for four arguments.</summary>
    public static string F<T0, T1, T2, T3>(string format, T0 arg0, T1 arg1, T2 arg2, T3 arg3) =>
        Render(format, T(format), 4, arg0, arg1, arg2, arg3);

    /// <summary>
    /// Translate a template that takes <c>{0}</c>, <c>{1}</c>, ... and fill it in. The
    /// translator may reorder the placeholders, which is why the index belongs to the text and
    /// the arguments to the call.
    /// <para>
    /// The arguments are culture-invariant on purpose, so a French template cannot reformat a
    /// number: the translator chooses where the number goes, the call chooses what the number
    /// is. An argument list that does not fit the template (a translator's mistake) falls back
    /// to the English rendering, not to a FormatException mid-frame.
    /// </para>
    /// </summary>
    public static string F(string format, params object[] args) =>
        RenderArray(format, T(format), args);

    /// <summary><see cref="Fc"/> without the args array allocation, for one argument.</summary>
    public static string Fc<T0>(string context, string format, T0 arg0) =>
        Render(format, Tc(context, format), 1, arg0, default(NoArg), default(NoArg), default(NoArg));

    /// <summary><see cref="Fc"/> without the args array allocation, for two arguments.</summary>
    public static string Fc<T0, T1>(string context, string format, T0 arg0, T1 arg1) =>
        Render(format, Tc(context, format), 2, arg0, arg1, default(NoArg), default(NoArg));

    /// <summary><see cref="F"/> with a msgctxt, for a template identical in English but needing different translations.</summary>
    public static string Fc(string context, string format, params object[] args) =>
        RenderArray(format, Tc(context, format), args);

    /// <summary>
    /// A translated template with one number in it ({0}), in the form the active language's
    /// plural rule picks for that number ("1 element" / "3 Elemente"). See <see cref="LocPluralRules"/>.
    /// </summary>
    public static string P(long count, string singular, string plural)
    {
        // english is the English form for this count. Render falls back to it when the translated
        // template does not fit one argument.
        var template = Choose(count, singular, plural, out var english);
        return Render(english, template, 1, count, default(NoArg), default(NoArg), default(NoArg));
    }

    /// <summary><see cref="P"/> that also fills <c>{1}</c>, for example ("{0} errors in {1} rows").</summary>
    public static string P<T1>(long count, string singular, string plural, T1 arg1)
    {
        var template = Choose(count, singular, plural, out var english);
        return Render(english, template, 2, count, arg1, default(NoArg), default(NoArg));
    }

    /// <summary><see cref="P"/> that also fills <c>{1}</c> and <c>{2}</c>.</summary>
    public static string P<T1, T2>(long count, string singular, string plural, T1 arg1, T2 arg2)
    {
        var template = Choose(count, singular, plural, out var english);
        return Render(english, template, 3, count, arg1, arg2, default(NoArg));
    }

    /// <summary>
    /// The template for <paramref name="count"/>: the translated form the active language's rule
    /// picks (the last one when the catalog has fewer forms), else the English singular or plural.
    /// </summary>
    private static string Choose(long count, string singular, string plural, out string english)
    {
        // English has one rule: exactly 1 is singular, and everything else is plural, including 0
        // and negative counts. For example, 0 gives "0 elements".
        english = count == 1 ? singular : plural;
        var template = english;
        var active = Active;
        if (active is not null && active.TryGetPlural(singular, out var forms) && forms.Length > 0)
        {
            // If the rule's index is past the forms the catalog holds, the last form is used. For
            // example, index 2 with two forms gives forms[1]. Parse trims trailing empty forms, so
            // short arrays are expected.
            var translated = forms[Math.Min(LocPluralRules.FormIndex(active.Code, count), forms.Length - 1)];
            // An empty form that was not trailing, and so survived Parse, counts as untranslated,
            // and the English form is used instead.
            if (!string.IsNullOrEmpty(translated))
            {
                template = translated;
            }
        }

        // The template is pseudolocalized before rendering, so the count itself is not accented.
        // Its {0} survives because Pseudolocalize copies braces verbatim.
        return Pseudo ? Pseudolocalize(template) : template;
    }

    /// <summary>
    /// The same sentence in the wire format: the untranslated template and its arguments, so the
    /// text can be translated with <see cref="Show"/> every frame, staying live after a language
    /// switch. Each argument is <see cref="T"/>'d when <see cref="Show"/> splits the sentence back up.
    /// </summary>
    public static string Wire(string format, params object[] args)
    {
        var builder = new StringBuilder(format.Length + 2 + args.Length * 8);
        builder.Append(WireStart).Append(format);
        foreach (var arg in args)
        {
            builder.Append(WireSeparator);
            var value = arg switch
            {
                null => "",
                string text when text.Length > 0 && text[0] == WireStart => Show(text),
                IFormattable number => number.ToString(null, CultureInfo.InvariantCulture),
                _ => arg.ToString() ?? "",
            };
            builder.Append(value.Replace(WireSeparator, ' ').Replace(WireStart, ' '));
        }

        return builder.ToString();
    }

    /// <summary>
    /// The translation of a wire text under the active language. A text that is not in the wire
    /// format passes through <see cref="T"/> on its own.
    /// </summary>
    public static string Show(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return text ?? "";
        }

        if (text[0] != WireStart)
        {
            return T(text);
        }

        // The first part is the template. A wire text without separators decodes to zero
        // arguments. Each argument goes through T, so an argument that equals a catalog key is
        // translated too.
        var parts = text[1..].Split(WireSeparator);
        var format = parts[0];
        var args = new object[parts.Length - 1];
        for (var i = 1; i < parts.Length; i++)
        {
            args[i - 1] = T(parts[i]);
        }

        // The template is looked up again on every call. That is what keeps a wire text in step
        // with language switches.
        return RenderArray(format, T(format), args);
    }

    /// <summary>
    /// A text in the wire format: wire texts as they are, anything else with the wire marker in
    /// front; empty for an empty text.
    /// </summary>
    public static string WireKey(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return "";
        }

        // A plain text becomes a template with no arguments. Show then renders it exactly as T
        // would.
        return text[0] == WireStart ? text : WireStart + text;
    }

    /// <summary>True when the text is in the wire format <see cref="Show"/> translates.</summary>
    public static bool IsWire(string text) => !string.IsNullOrEmpty(text) && text[0] == WireStart;

    /// <summary>
    /// These two control characters must stay distinct from LocCatalog.ContextSeparator (0x04),
    /// which marks msgctxt keys.
    /// </summary>
    private const char WireStart = '\u0002';
    private const char WireSeparator = '\u001F';

    /// <summary>The sentinel for <see cref="F"/> filling a template with fewer than four slots.</summary>
    private readonly struct NoArg { }

    /// <summary>
    /// <see cref="RenderArray"/> without the args array allocation: the unused slots hold
    /// <see cref="NoArg"/> and are never read, because the fitness check runs over the real
    /// <paramref name="argCount"/> only.
    /// </summary>
    private static string Render<T0, T1, T2, T3>(
        string english, string shown, int argCount, T0 a0, T1 a1, T2 a2, T3 a3)
    {
        var culture = CultureInfo.InvariantCulture;
        var translation = LocTemplate.Of(shown);
        // A template fits when it parses and its highest index is below the argument count. Extra
        // arguments are allowed. For example, "{0} of {2}" with two arguments has MaxIndex 2,
        // which is not below 2, so the English rendering is used.
        if (translation.Valid && translation.MaxIndex < argCount)
        {
            return translation.Render(culture, a0, a1, a2, a3);
        }

        // Never ship a broken template: a translator's mistake shows in English, not as an exception.
        translation = LocTemplate.Of(english);
        // If even the English template does not fit, the raw English comes back with its braces
        // unfilled rather than throwing.
        return translation.Valid && translation.MaxIndex < argCount
            ? translation.Render(culture, a0, a1, a2, a3)
            : english;
    }

    /// <summary><see cref="Render"/> for the dynamic argument count of <see cref="F(string, object[])"/>.</summary>
    private static string RenderArray(string english, string shown, object[] args)
    {
        var culture = CultureInfo.InvariantCulture;
        var translation = LocTemplate.Of(shown);
        // The same fitness rule as Render: a translation referring past args.Length falls back to
        // English.
        if (translation.Valid && translation.MaxIndex < args.Length)
        {
            return translation.Render(culture, args);
        }

        translation = LocTemplate.Of(english);
        return translation.Valid && translation.MaxIndex < args.Length
            ? translation.Render(culture, args)
            : english;
    }

    /// <summary>
    /// Pseudolocalization: vowels, c and n with accents, brackets and filler around. Any text on
    /// screen that is not wrapped like this when the language is pseudolocalized was never
    /// looked up.
    /// </summary>
    private static string Pseudolocalize(string text)
    {
        // Growth is one '~' per three source characters plus two brackets. For example, "Save" (4
        // characters) becomes "[Sávé~]", and a 9-character text needs 9 + 3 + 2 = 14.
        var builder = new StringBuilder(text.Length * 4 / 3 + 2);
        builder.Append('[');
        var bracing = 0;
        foreach (var c in text)
        {
            // The depth goes up before the copy check, so the '{' itself is copied. Everything up
            // to the matching '}' stays verbatim, which keeps placeholders like {0} or {0:N2}
            // parseable after rewriting.
            if (c is '{')
            {
                bracing++;
            }

            // Literal brackets are copied unchanged, so the added outer brackets stay the only new
            // ones.
            if (bracing > 0 || c is '[' or ']')
            {
                builder.Append(c);
                if (c is '}')
                {
                    bracing = Math.Max(0, bracing - 1);
                }
            }
            else
            {
                builder.Append(c switch
                {
                    'a' => 'á', 'e' => 'é', 'i' => 'í', 'o' => 'ö', 'u' => 'ü',
                    'A' => 'Å', 'E' => 'É', 'I' => 'Í', 'O' => 'Ö', 'U' => 'Ü',
                    'c' => 'ç', 'C' => 'Ç', 'n' => 'ñ', 'N' => 'Ñ',
                    _ => c,
                });
            }
        }

        // Filler so short texts visibly grow, the way German makes UI overflow.
        for (var i = 0; i < text.Length / 3; i++)
        {
            builder.Append('~');
        }

        builder.Append(']');
        return builder.ToString();
    }
}
