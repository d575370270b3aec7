using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using Godot;
using GarleZa;
using GarleZa.UI;
using CoreI18n = global::GarleZa;
using TranslationStore = global::GarleZa.Persistence.TranslationStore;

namespace GarleZa.Engine;

/// <summary>
/// Picks the language for the whole game, turns it on, and keeps Godot's own tables in step so the
/// text Godot holds itself (a Label's caption, a Button's text) translates too.
/// <para>
/// Call <see cref="Apply"/> at startup and again when the setting changes.
/// </para></summary>
public static class LocalizationService
{
    /// <summary>
    /// Must match the embedded resource's manifest name. If it does not, GetManifestResourceStream
    /// returns null.
    /// </summary>
    private const string ZipResource = "GarleZa.i18n.zip";

    /// <summary>
    /// The translation handed to Godot for scene text, keyed by the English source.
    /// </summary>
    private static Translation _sceneTranslation;

    /// <summary>
    /// Read from the zip on first use and then kept for the rest of the process.
    /// </summary>
    private static LocSourceCatalog _source;
    private static HashSet<string> _stockCodes;

    /// <summary>The OS language, matched to the languages we ship.</summary>
    public static string SystemLanguage => CoreI18n.LocLanguages.MatchSystemLocale(OS.GetLocale());

    /// <summary>
    /// Each call opens a new stream, so every reader starts at the beginning of the zip.
    /// </summary>
    private static System.IO.Stream OpenZip() =>
        System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(ZipResource);

    /// <summary>Which languages are actually in the zip right now.</summary>
    public static HashSet<string> StockCodes => _stockCodes ??= TranslationStore.StockCodes(OpenZip());

    /// <summary>The game's own strings, read once.</summary>
    public static LocSourceCatalog Source => _source ??= TranslationStore.LoadSource(OpenZip())
        ?? new LocSourceCatalog([], null, null, null, null);

    /// <summary>
    /// Applies <paramref name="setting"/> (a language code, <c>auto</c>, <c>pseudo</c>, or
    /// <c>custom:&lt;file&gt;</c>). A translation that won't load is reported and the game comes up
    /// in English.
    /// </summary>
    public static void Apply(string setting)
    {
        var clock = Time.GetTicksUsec();
        CoreI18n.LocCatalog catalog = null;

        // Blank or whitespace means auto. The setting is trimmed before the prefix and keyword
        // checks.
        string cleaned = string.IsNullOrWhiteSpace(setting) ? "auto" : setting.Trim();
        // Pseudo loads no catalogue. It only passes the flag to SetActive.
        bool pseudo = cleaned == "pseudo";

        try
        {
            if (cleaned.StartsWith("custom:", System.StringComparison.Ordinal))
            {
                string file = cleaned["custom:".Length..];
                var custom = TranslationStore.LoadCustom(file, out string problem);

                // A null result leaves catalog null, so the game falls back to English after the
                // warning.
                switch (custom, problem)
                {
                    case (null, _):
                        GD.PushWarning($"Translation file {file} could not be loaded: {problem}");
                        break;
                    default:
                        // Partial translation of a language we ship: run miss by miss down that
                        // language rather than all the way to English.
                        string under = custom.BasedOn ?? custom.Code;
                        // If neither BasedOn nor Code is a shipped language, LoadStock returns
                        // null and the custom file has no stock fallback.
                        catalog = custom.WithFallback(LoadStock(under));
                        break;
                }
            }
            else if (!pseudo)
            {
                string wanted = cleaned == "auto" ? SystemLanguage : cleaned;
                catalog = LoadStock(wanted);
                // English has no catalogue, so a null for "en" is expected and not worth a
                // warning.
                if (catalog == null && wanted != "en")
                    GD.PushWarning($"No translation shipped for '{wanted}'; showing English.");
            }
        }
        catch (System.Exception ex) when (ex is System.FormatException or System.IO.IOException or System.IO.InvalidDataException)
        {
            GD.PushWarning($"Translation for '{cleaned}' could not be loaded: {ex.Message}");
            catalog = null;
        }

        // These three calls run even when catalog is null, so a failed load also resets Godot's
        // locale and the fonts to English.
        CoreI18n.Loc.SetActive(catalog, pseudo);
        PublishToGodot(catalog);
        // The custom flag comes from the setting, not the load result. ApplyFonts passes no
        // strings when catalog is null.
        ApplyFonts(catalog, custom: cleaned.StartsWith("custom:", System.StringComparison.Ordinal));

        // Ticks are microseconds, so 12,345 µs prints as 12.3 ms.
        double ms = (Time.GetTicksUsec() - clock) / 1000.0;
        GD.Print($"Language: {CoreI18n.Loc.Language} ({catalog?.Count ?? 0} strings, {ms:F1} ms)");
    }

    /// <summary>A shipped language's catalogue, or <c>null</c> for English or one not in the zip.</summary>
    private static CoreI18n.LocCatalog LoadStock(string code)
    {
        if (string.Equals(code, "en", System.StringComparison.OrdinalIgnoreCase))
            return null;

        var language = CoreI18n.LocLanguages.Find(code);
        // Find may give a canonical code that differs from the one asked for. The zip check uses
        // that canonical code.
        if (language == null || !StockCodes.Contains(language.Code))
            return null;

        var entry = OpenZip();
        return TranslationStore.LoadStock(entry, language.Code);
    }

    /// <summary>
    /// Picks the fonts the current language needs. A custom translation also hands over its own
    /// strings, so the fonts can be checked against the text it actually uses.
    /// </summary>
    private static void ApplyFonts(CoreI18n.LocCatalog catalog, bool custom)
    {
        // BasedOn comes first, so a custom translation gets the fonts of the language it extends.
        string languageCode = catalog?.BasedOn ?? catalog?.Code;
        // The strings go in a lambda, so the catalogue is walked only if the theme asks for it.
        AppTheme.ApplyLanguageFonts(languageCode,
            custom && catalog != null
                ? () => Strings(catalog)
                : null);
    }

    private static IEnumerable<string> Strings(CoreI18n.LocCatalog catalog)
    {
        foreach (var entry in catalog.Entries)
            yield return entry.Value;
        foreach (var entry in catalog.PluralEntries)
            foreach (string line in entry.Value)
                yield return line;
    }

    /// <summary>
    /// Hands the catalog to the engine's own translator, so scene captions come out translated.
    /// </summary>
    private static void PublishToGodot(CoreI18n.LocCatalog catalog)
    {
        // The old table is removed first, so only one scene translation is ever registered.
        if (_sceneTranslation != null)
        {
            TranslationServer.RemoveTranslation(_sceneTranslation);
            _sceneTranslation = null;
        }

        string baseLanguage = catalog?.BasedOn ?? catalog?.Code;
        // Fallback order is: the language's Godot locale, then the catalogue code with '-' turned
        // to '_' ("pt-BR" becomes "pt_BR"), then "en" when there is no catalogue.
        string locale = CoreI18n.LocLanguages.Find(baseLanguage)?.GodotLocale ?? catalog?.Code.Replace('-', '_') ?? "en";

        if (catalog != null)
        {
            var scene = new Translation { Locale = locale };
            int count = 0;
            foreach (string english in Source.Scene)
            {
                // Strings whose translation matches the English are skipped. Godot already shows
                // an untranslated key as itself.
                if (catalog.TryGet(english, out string translated) && translated != english)
                {
                    scene.AddMessage(english, translated);
                    count++;
                }
            }
            // A catalogue with no differing scene strings registers nothing, but the locale below
            // is still set.
            if (count > 0)
            {
                TranslationServer.AddTranslation(scene);
                _sceneTranslation = scene;
            }
        }

        TranslationServer.SetLocale(locale);
        // Mirrors the whole layout for a right-to-left language.
        if (Godot.Engine.GetMainLoop() is SceneTree tree)
            tree.Root.SetLayoutDirection(catalog?.RightToLeft == true
                ? Window.LayoutDirection.Rtl
                : Window.LayoutDirection.Ltr);
    }

    /// <summary>One choice for the Options dropdown: the stored value, its label, and a detail line.</summary>
    public readonly record struct Choice(string Value, string Label, string Detail);

    /// <summary>Every choice the dropdown offers; custom files are read from disk on each call.</summary>
    public static List<Choice> Choices(List<string> problems = null)
    {
        var choices = new List<Choice>();
        string systemName = CoreI18n.LocLanguages.Find(SystemLanguage).Name;
        choices.Add(new Choice("auto", CoreI18n.Loc.T("Automatic"), systemName));

        foreach (var language in CoreI18n.LocLanguages.All)
        {
            // English is always offered even though the zip holds no English entry.
            if (language.Code != "en" && !StockCodes.Contains(language.Code))
                continue;
            choices.Add(new Choice(language.Code, language.Name, language.EnglishName));
        }

        foreach (var file in TranslationStore.ListCustom(null, problems))
            choices.Add(new Choice("custom:" + file.FileName, file.Name, CoreI18n.Loc.F("Your file: {0}", file.FileName)));

        // The choice appears only in debug builds, but Apply accepts "pseudo" in any build.
        if (OS.IsDebugBuild())
            choices.Add(new Choice("pseudo", "[Pseudo]", "Debug: finds untranslated text"));

        return choices;
    }

    /// <summary>What the current setting means, for the language button and status lines.</summary>
    public static string LabelFor(string setting)
    {
        string cleaned = string.IsNullOrWhiteSpace(setting) ? "auto" : setting;
        if (cleaned == "auto")
            return CoreI18n.Loc.F("Automatic ({0})", CoreI18n.LocLanguages.Find(SystemLanguage).Name);
        if (cleaned.StartsWith("custom:", System.StringComparison.Ordinal))
            return CoreI18n.Loc.Active?.Name ?? cleaned["custom:".Length..];
        return CoreI18n.LocLanguages.Find(cleaned)?.Name ?? cleaned;
    }

    /// <summary>The template to start a translation from: the active one filled in, or blank.</summary>
    public static string Template(bool filled)
    {
        // With filled false, or when no catalogue is active (English), the result is a blank
        // template with placeholder code "xx".
        var active = filled ? CoreI18n.Loc.Active : null;
        if (active == null)
            return CoreI18n.LocCatalog.WriteTemplate(Source, null, "xx", "My language", "My language", false);

        return CoreI18n.LocCatalog.WriteTemplate(Source, active, active.Code, active.Name, active.EnglishName, active.RightToLeft);
    }
}
