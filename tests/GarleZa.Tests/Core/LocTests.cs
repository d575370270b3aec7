/*
 * The tests parse a German PO catalog and read translations back: through Loc once it is made
 * active, straight from the catalog, and from a template written out for translators. The
 * template's source texts are read from a garleza.pot entry in a zip held in memory.
 */
using System.IO.Compression;
using GarleZa;
using GarleZa.Persistence;

namespace GarleZa.Tests.Core;

/// <summary>Translations shown through Loc from a PO catalog; Loc is global, so these run one at a time.</summary>
[Collection("Loc")]
public class LocTests
{
    /// <summary>
    /// The header entry gives the language code de. "Fuel: {0}" is given a translation that refers
    /// to {1} on purpose.
    /// </summary>
    private const string German = """
        msgid ""
        msgstr ""
        "Language: de\n"

        msgid "{0} part"
        msgid_plural "{0} parts"
        msgstr[0] "{0} Teil"
        msgstr[1] "{0} Teile"

        msgid "Fuel: {0}"
        msgstr "Treibstoff: {1}"

        msgctxt "menu"
        msgid "Open"
        msgstr "Öffnen"

        """;

    [Fact]
    public void TranslatedPluralAndArgumentShowAndBrokenTemplateFallsBackToEnglish()
    {
        // Loc is shared, so the finally block below clears it even when an assert fails.
        Loc.SetActive(LocCatalog.Parse(German));
        try
        {
            Assert.Equal("1 Teil", Loc.P(1, "{0} part", "{0} parts"));
            Assert.Equal("3 Teile", Loc.P(3, "{0} part", "{0} parts"));
            Assert.Equal("Öffnen", Loc.Tc("menu", "Open"));
            // The translation refers to {1} with one argument: English is shown instead.
            Assert.Equal("Fuel: 42", Loc.F("Fuel: {0}", 42));
            // A malformed source template comes back unchanged, and its argument is not used.
            Assert.Equal("Untranslated {0", Loc.F("Untranslated {0", 1));
        }
        finally
        {
            Loc.SetActive(null);
        }
    }

    [Fact]
    public void HeaderAfterALeadingCommentBlockStillGivesTheLanguage()
    {
        var catalog = LocCatalog.Parse("# German translation of GarleZa.\n\n" + German);
        Assert.Equal("de", catalog.Code);
        Assert.True(catalog.TryGet("menu", "Open", out var open));
        Assert.Equal("Öffnen", open);
    }

    /// <summary>LocalizationService's template for translators: the source catalog read from the stock zip's
    /// garleza.pot (TranslationStore.LoadSource), written out with the active translation filled in.</summary>
    [Fact]
    public void TemplateForTranslatorsListsEverySourceTextWithTheTranslationFilledIn()
    {
        // Plain "Open" and "Open" in the menu context are separate entries, and only the second
        // has a German translation.
        var pot = """
            #: res://scenes/main_menu.tscn
            msgid "Open"
            msgstr ""

            msgctxt "menu"
            msgid "Open"
            msgstr ""

            msgid "{0} part"
            msgid_plural "{0} parts"
            msgstr[0] ""
            msgstr[1] ""

            """;
        using var zip = new MemoryStream();
        // leaveOpen keeps the stream usable once the archive is disposed. The writer is disposed
        // first, so the entry's text is written before the archive closes.
        using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, leaveOpen: true))
        using (var writer = new StreamWriter(archive.CreateEntry("garleza.pot").Open()))
            writer.Write(pot);
        // The stream is rewound so LoadSource reads from the start.
        zip.Position = 0;
        var source = TranslationStore.LoadSource(zip)!;

        var written = LocCatalog.WriteTemplate(source, LocCatalog.Parse(German), "de", "Deutsch", "German", false);
        var reread = LocCatalog.Parse(written);
        Assert.True(reread.TryGet("menu", "Open", out var open));
        Assert.Equal("Öffnen", open);
        // Plain "Open" has no German text, so the reread catalog does not list it.
        Assert.False(reread.Contains("Open"));
        Assert.True(reread.TryGetPlural("{0} part", out var forms));
        Assert.Equal(["{0} Teil", "{0} Teile"], forms);
    }
}
