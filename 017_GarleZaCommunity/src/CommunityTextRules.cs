/*
 * Cleans user text and either returns it normalized or throws an ArgumentException that names the
 * localized label. Text is first NFKC-normalized and its whitespace folded. Each rune is then
 * checked for forbidden controls and for runs of one repeated character, characters are counted as
 * runes against the limit, and markup or web addresses are rejected. Descriptions keep their line
 * structure; every other field is collapsed to a single line.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace GarleZa.Community;

/// <summary>Validation shared before every user-generated publish or import.</summary>
public static class CommunityTextRules
{
    public const int RocketTitleMaxCharacters = 120;
    public const int AuthorNameMaxCharacters = 120;
    public const int DescriptionMaxCharacters = 1000;
    public const int ModDescriptionMaxCharacters = 4000;
    public const int ModNotesMaxCharacters = 1000;
    public const int ModSummaryMaxCharacters = 160;

    /// <summary>
    /// Mod titles share the rocket title limit of 120 characters.
    /// </summary>
    public static string? NormalizeModTitle(string? value) => NormalizePublicText(value, RocketTitleMaxCharacters, Loc.Mark("Mod title"));

    /// <summary>A mod's one-line pitch. Unlike a description, every line break
    /// is folded into a space.</summary>
    public static string? NormalizeModSummary(string? value) => NormalizePublicText(value, ModSummaryMaxCharacters, Loc.Mark("Summary"));

    public static string? NormalizeDescription(string? value, int maxCharacters = DescriptionMaxCharacters, string label = "Description")
    {
        if (value is null) return null;
        // CRLF and lone CR are both turned into LF before splitting, so every platform's line
        // endings give the same lines.
        string[] lines = value.Normalize(NormalizationForm.FormKC).Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
        var builder = new System.Text.StringBuilder(value.Length);
        int blanks = 0;
        foreach (string raw in lines)
        {
            // Each line is trimmed and its inner space and tab runs become one space. Any number
            // of blank lines between text becomes exactly one empty line, and leading or trailing
            // blank lines are dropped because nothing has been written yet. For example,
            // "a\n\n\n\nb" becomes "a\n\nb".
            string line = Regex.Replace(raw.Trim(), @"[ \t]+", " ");
            if (line.Length == 0) { blanks++; continue; }
            if (builder.Length > 0) builder.Append(blanks > 0 ? "\n\n" : "\n");
            blanks = 0;
            builder.Append(line);
        }
        string normalized = builder.ToString();
        // Empty or whitespace-only input gives null rather than an error, unlike
        // NormalizePublicText.
        if (normalized.Length == 0) return null;
        int characters = 0;
        int sameRun = 0;
        int previous = -1;
        // Counting runes makes a surrogate pair one character.
        foreach (Rune rune in normalized.EnumerateRunes())
        {
            characters++;
            // Newline is exempt here because IsForbiddenControl rejects everything at or below
            // 0x1F.
            if (rune.Value != '\n' && IsForbiddenControl(rune.Value)) throw new ArgumentException(Loc.F("{0} contains unsupported characters.", Loc.T(label)));
            sameRun = rune.Value == previous ? sameRun + 1 : 1;
            // Eleven identical runes in a row pass; the twelfth throws.
            if (sameRun >= 12) throw new ArgumentException(Loc.F("{0} repeats one character too many times.", Loc.T(label)));
            previous = rune.Value;
        }
        if (characters > maxCharacters) throw new ArgumentException(Loc.F("{0} must be {1} characters at most.", Loc.T(label), maxCharacters));
        if (MarkupOrUrl.IsMatch(normalized)) throw new ArgumentException(Loc.F("{0} cannot contain markup or a web address.", Loc.T(label)));
        return normalized;
    }

    public static string NormalizeRocketTitle(string? value) => NormalizePublicText(value, RocketTitleMaxCharacters, Loc.Mark("Rocket title"));
    public static string NormalizeAuthorName(string? value) => NormalizePublicText(value, AuthorNameMaxCharacters, Loc.Mark("Author name"));

    public static string NormalizePublicText(string? value, int maxCharacters, string label)
    {
        // Null is an error here, whereas NormalizeDescription returns null for it.
        if (value is null) throw new ArgumentNullException(nameof(value));
        string collapsed = CollapseJavaScriptWhitespace(value.Normalize(NormalizationForm.FormKC));
        int characters = 0;
        int sameRun = 0;
        int previous = -1;
        foreach (Rune rune in collapsed.EnumerateRunes())
        {
            characters++;
            int scalar = rune.Value;
            if (IsForbiddenControl(scalar)) throw new ArgumentException(Loc.F("{0} contains unsupported characters.", Loc.T(label)));
            sameRun = scalar == previous ? sameRun + 1 : 1;
            // The stricter single-line limit lets seven identical runes pass, while "aaaaaaaa"
            // throws.
            if (sameRun >= 8) throw new ArgumentException(Loc.F("{0} repeats one character too many times.", Loc.T(label)));
            previous = scalar;
        }
        // Whitespace-only input collapses to zero characters and fails here.
        if (characters == 0 || characters > maxCharacters)
            throw new ArgumentException(Loc.F("{0} must be between 1 and {1} characters.", Loc.T(label), maxCharacters));
        if (MarkupOrUrl.IsMatch(collapsed)) throw new ArgumentException(Loc.F("{0} cannot contain markup or a web address.", Loc.T(label)));
        return collapsed;
    }

    private static string CollapseJavaScriptWhitespace(string value)
    {
        var builder = new System.Text.StringBuilder(value.Length);
        bool pendingSpace = false;
        foreach (Rune rune in value.EnumerateRunes())
        {
            if (IsJavaScriptWhitespace(rune.Value))
            {
                // A space is only queued once text has started and is written before the next
                // visible rune. So "  a \t b  " becomes "a b", without leading or trailing space.
                pendingSpace = builder.Length > 0;
                continue;
            }
            if (pendingSpace) { builder.Append(' '); pendingSpace = false; }
            builder.Append(rune.ToString());
        }
        return builder.ToString();
    }

    private static bool IsJavaScriptWhitespace(int scalar) =>
        scalar is >= 0x09 and <= 0x0d || scalar is 0x20 or 0xa0 or 0x1680 or 0x2028 or 0x2029
            or 0x202f or 0x205f or 0x3000 or 0xfeff || scalar is >= 0x2000 and <= 0x200a;

    /// <summary>
    /// Rejects C0 and C1 controls, DEL, zero-width and direction marks, bidi embeddings and
    /// overrides, and invisible format characters from U+2060 to U+206F.
    /// </summary>
    private static bool IsForbiddenControl(int scalar) =>
        scalar <= 0x1f || scalar is >= 0x7f and <= 0x9f || scalar is >= 0x200b and <= 0x200f
            || scalar is >= 0x202a and <= 0x202e || scalar is >= 0x2060 and <= 0x206f;

    /// <summary>
    /// Any text between angle brackets counts as markup, so "a &lt; b &gt; c" is rejected too.
    /// </summary>
    private static readonly Regex MarkupOrUrl = new(@"<[^>]*>|https?://|www\.", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
}
