/*
 * Maps language codes to line-layout metrics and the font files that draw each language. The table
 * is built once and is read only through TryGet, which hands back the stored Box. TryGet returns
 * true for every listed code, including those whose box is all zeros with an empty face list, so
 * callers must check the contents themselves.
 */
namespace GarleZa;

/* Layout boxes per language: ascent and descent in thousandths of an em, and the font faces that can draw the
 * language. A language with no faces takes no box of its own. */
public static class LocLineBoxes
{
    /// <summary>
    /// Keys compare ordinally, ignoring case, so "ZH-HANS" finds "zh-Hans", but only whole codes
    /// match: "pt-BR" is listed while "pt-PT" and "en" are not, and those miss. For example, "ar"
    /// gives 1284 and 672; at a 20-pixel em that is 1284 × 20 / 1000 ≈ 25.7 px above the baseline
    /// and 13.4 px below it.
    /// </summary>
    private static readonly Dictionary<string, Box> Table = new(StringComparer.OrdinalIgnoreCase)
    {
        ["ar"]      = new Box(1284, 672, ["NotoSansArabic.ttf"]),
        ["bg"]      = new Box( 900, 240, ["NotoSans.ttf"]),
        ["bn"]      = new Box( 962, 465, ["NotoSans.ttf", "NotoSansBengali.ttf"]),
        ["ca"]      = new Box(   0,   0, []),
        ["cs"]      = new Box( 995,  10, ["NotoSans.ttf"]),
        ["da"]      = new Box( 545,  10, ["NotoSans.ttf"]),
        ["de"]      = new Box(   0,   0, []),
        ["el"]      = new Box( 910, 240, ["NotoSans.ttf"]),
        ["es"]      = new Box(   0,   0, []),
        ["fa"]      = new Box(1084, 567, ["NotoSansArabic.ttf"]),
        ["fi"]      = new Box(   0,   0, []),
        ["fil"]     = new Box(   0,   0, []),
        ["fr"]      = new Box(   0,   0, []),
        ["he"]      = new Box( 852, 205, ["NotoSans.ttf", "NotoSansCJKsc-Regular.otf", "NotoSansHebrew.ttf"]),
        ["hi"]      = new Box( 904, 404, ["NotoSans.ttf", "NotoSansDevanagari.ttf"]),
        ["hr"]      = new Box( 943, 240, ["NotoSans.ttf"]),
        ["hu"]      = new Box( 940, 155, ["NotoSans.ttf"]),
        ["id"]      = new Box(   0,   0, []),
        ["it"]      = new Box(   0,   0, []),
        ["ja"]      = new Box( 865, 100, ["NotoSansCJKsc-Regular.otf"]),
        ["ko"]      = new Box( 854,  90, ["NotoSansCJKsc-Regular.otf"]),
        ["ms"]      = new Box(   0,   0, []),
        ["nb"]      = new Box( 545, 240, ["NotoSans.ttf"]),
        ["nl"]      = new Box(   0,   0, []),
        ["pl"]      = new Box( 943, 240, ["NotoSans.ttf"]),
        ["pt"]      = new Box(   0,   0, []),
        ["pt-BR"]   = new Box(   0,   0, []),
        ["ro"]      = new Box( 915, 240, ["NotoSans.ttf"]),
        ["ru"]      = new Box( 900, 240, ["NotoSans.ttf"]),
        ["sk"]      = new Box( 988,  10, ["NotoSans.ttf"]),
        ["sr"]      = new Box( 770, 240, ["NotoSans.ttf"]),
        ["sv"]      = new Box(   0,   0, []),
        ["ta"]      = new Box( 845, 323, ["NotoSansTamil.ttf"]),
        ["th"]      = new Box(1009, 265, ["NotoSansThai.ttf"]),
        ["tr"]      = new Box( 918, 240, ["NotoSans.ttf"]),
        ["uk"]      = new Box( 900, 240, ["NotoSans.ttf"]),
        ["vi"]      = new Box(1044, 240, ["NotoSans.ttf"]),
        ["zh-Hans"] = new Box( 863, 164, ["NotoSansCJKsc-Regular.otf"]),
        ["zh-Hant"] = new Box( 863, 164, ["NotoSansCJKsc-Regular.otf"]),
    };

    /* The box of a language, and whether that language is in the table at all. */
    public static bool TryGet(string code, out Box box) => Table.TryGetValue(code, out box);

    /// <summary>
    /// Record equality compares Faces by reference, so the "zh-Hans" and "zh-Hant" boxes are
    /// unequal though their values match, because each holds its own array.
    /// </summary>
    public readonly record struct Box(int AscentMilliEm, int DescentMilliEm, string[] Faces);
}
