using System;
using System.Globalization;
using System.Text;

namespace GarleZa.Core.Rocket.Parts
{
    /// <summary>The in-world identity of a tank, engine or battery's fuel network: up to three characters. Letters,
    /// digits and coloured-text icons are drawn as authored.</summary>
    public static class FuelTags
    {
        public const string Liquid = "LIQ";
        public const string Solid = "SRB";
        public const string Isotope = "RTG";

        public const int MaxCharacters = 3;
        public const int MaxCodeUnits = 16;

        private const int ZeroWidthNonJoiner = 0x200C;
        private const int ZeroWidthJoiner = 0x200D;
        private const int EmojiTagFirst = 0xE0020;
        private const int EmojiTagLast = 0xE007F;

        /// <summary>Normalise authored or user input for storage and RON serialisation: remove separators, controls
        /// and stray format characters, keep up to three complete graphemes within 16 UTF-16 code units. Null when
        /// no visible tag remains.</summary>
        public static string? Clean(string? raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) return null;
            var drawable = new StringBuilder(raw.Length);
            foreach (var rune in raw.EnumerateRunes())
                if (Drawable(rune)) drawable.Append(rune.ToString());

            // Trimmed before counting, so leading whitespace never uses up one of the three
            // columns.
            var ins = drawable.ToString().Trim();

            var end = 0;
            // Counts text elements (graphemes), not runes, so a joined or tagged emoji sequence
            // takes one column. Stops at three columns or at the end of the input.
            for (var columns = 0; columns < MaxCharacters && end < ins.Length; columns++)
            {
                var next = end + StringInfo.GetNextTextElementLength(ins, end);
                // A grapheme that would end past 16 code units is dropped whole rather than split.
                // For example, two 7-unit sequences fit in 14 units, but a third would end at 21,
                // so it is cut.
                if (next > MaxCodeUnits) break;
                end = next;
            }

            // The cut can end just after an inner space, so that space is trimmed off.
            var tag = ins[..end].TrimEnd();
            // A tag made only of marks, spaces or format characters counts as empty.
            return HasVisible(tag) ? tag : null;
        }

        /// <summary>An ad-hoc network key for a fuel with no authored tag: its characters without whitespace, first
        /// three, uppercase. <c>"Dense Hydrazine + NTO"</c> → <c>"DEN"</c>.</summary>
        public static string? FromName(string? name)
        {
            if (string.IsNullOrWhiteSpace(name)) return null;
            var letters = new StringBuilder(name.Length);
            foreach (var rune in name.EnumerateRunes())
                if (!Rune.IsWhiteSpace(rune)) letters.Append(rune.ToString());
            return Clean(letters.ToString())?.ToUpperInvariant();
        }

        /// <summary>Authored tag of this part's fuel role: the tank's tag, else the engine's.</summary>
        public static string? Authored(PartDef def) => Clean(def.Tank?.FuelTag) ?? Clean(def.Engine?.FuelTag);

        /// <summary>Network identity for a tank or engine bank. An authored tag always wins. Otherwise a sealed
        /// isotope part is on the RTG network and a solid part on the SRB network; any other part takes a key from
        /// its custom fuel's name, or joins the stock liquid network.</summary>
        public static string ForNetwork(string? authored, bool sealedIsotope, bool solid, string? customFuelName)
        {
            // An authored tag that cleans to nothing falls through to the defaults below.
            if (Clean(authored) is { } a) return a;
            // Isotope takes precedence over solid, and solid over a custom fuel name.
            return sealedIsotope ? Isotope
                : solid ? Solid
                : FromName(customFuelName) is { } adhoc ? adhoc : Liquid;
        }

        // Line and paragraph separators, controls, lone surrogates and format characters are dropped, except the
        // zero-width joiner and non-joiner and emoji tag characters.
        private static bool Drawable(Rune rune)
        {
            return Rune.GetUnicodeCategory(rune) switch
            {
                UnicodeCategory.LineSeparator or UnicodeCategory.ParagraphSeparator or UnicodeCategory.Control
                    or UnicodeCategory.Surrogate => false,
                UnicodeCategory.Format => rune.Value is ZeroWidthNonJoiner or ZeroWidthJoiner
                    or >= EmojiTagFirst and <= EmojiTagLast,
                _ => true,
            };
        }

        /// <summary>
        /// Marks, spaces and format characters draw nothing on their own. Any other rune makes the
        /// tag visible.
        /// </summary>
        private static bool HasVisible(string tag)
        {
            foreach (var rune in tag.EnumerateRunes())
                switch (Rune.GetUnicodeCategory(rune))
                {
                    case UnicodeCategory.NonSpacingMark:
                    case UnicodeCategory.EnclosingMark:
                    case UnicodeCategory.SpaceSeparator:
                    case UnicodeCategory.Format:
                        break;
                    default:
                        return true;
                }

            return false;
        }
    }
}
