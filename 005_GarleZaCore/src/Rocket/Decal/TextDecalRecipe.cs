using System;
using System.Buffers.Binary;
using System.IO;
using System.Text;

namespace GarleZa.Core.Rocket.Decal;

/// <summary>
/// The compact ART string for stroke text: the typed text, the outline toggle and
/// the layout settings, and nothing else. Render rules are what the string says
/// they are (see <see cref="DecalTextMask"/>'s file comment), and the font is named
/// rather than fingerprinted, so the same recipe reproduces the same letters on any
/// machine that has the font. That is why this stays well away from the
/// multi-megabyte painted-recipe limit.
/// </summary>
public sealed record TextDecalRecipe
{
    public const byte Version = 1;

    /// <summary>Recipes are told apart by their first six decoded bytes: "RFTEXT".</summary>
    public const string Base64Prefix = "UkZURVhU";

    public const int MaxTextBytes = 1024;
    public const int MaxFontBytes = 64;
    public const int MaxEncodedChars = 1500;

    private static readonly byte[] Magic = "RFTEXT"u8.ToArray();

    public required string Text { get; init; }
    public bool Outline { get; init; }
    public string Font { get; init; } = DecalTextStyle.DefaultFont;
    public bool Bold { get; init; }
    public bool Italic { get; init; }
    /// <summary>Gap between outlines as a fraction of the slot height — the saved
    /// wire format of the layout setting, independent of how the UI measures it.</summary>
    public double LetterSpacing { get; init; }

    public static bool IsRecipe(string? art) =>
        art is not null && art.StartsWith(Base64Prefix, StringComparison.Ordinal);

    public string Encode()
    {
        var text = Encoding.UTF8.GetBytes(Text);
        var font = Encoding.UTF8.GetBytes(Font);
        // Empty text is rejected here, and the decoder rejects a zero length too.
        if (text.Length == 0 || text.Length > MaxTextBytes
            || font.Length > MaxFontBytes
            || !double.IsFinite(LetterSpacing))
            throw new ArgumentException("Text decal out of range.");

        using var stream = new MemoryStream();
        stream.Write(Magic);
        stream.WriteByte(Version);
        // Flag bits 1, 2 and 4; TryDecode rejects any other bit set.
        stream.WriteByte((byte)((Outline ? 1 : 0) | (Bold ? 2 : 0) | (Italic ? 4 : 0)));

        Span<byte> spacing = stackalloc byte[8];
        BinaryPrimitives.WriteDoubleLittleEndian(spacing, LetterSpacing);
        stream.Write(spacing);

        // Fits in one byte because the font is capped at 64 bytes.
        stream.WriteByte((byte)font.Length);
        stream.Write(font);
        // Length prefix is a plain 7-bit varint — at most two bytes for 1 KiB.
        stream.WriteByte((byte)((text.Length & 0x7F) | (text.Length > 0x7F ? 0x80 : 0)));
        if (text.Length > 0x7F)
            stream.WriteByte((byte)(text.Length >> 7));
        stream.Write(text);

        return Convert.ToBase64String(stream.ToArray());
    }

    /// <summary>
    /// Bounds-checked and never throws: hostile recipes arrive in blueprint files,
    /// so malformed input of any shape answers null instead of escaping as an
    /// unexpected exception.
    /// </summary>
    public static TextDecalRecipe? TryDecode(string? art)
    {
        // The length cap is checked before Base64 decoding, so oversized input costs no decode
        // work.
        if (!IsRecipe(art) || art!.Length > MaxEncodedChars)
            return null;

        byte[] data;
        try { data = Convert.FromBase64String(art); } catch (FormatException) { return null; }

        var at = Magic.Length;
        // 12 covers version, flags, eight spacing bytes, the font length byte and the first text
        // length byte.
        if (data.Length < at + 12 || !data.AsSpan(0, at).SequenceEqual(Magic))
            return null;

        var version = data[at++];
        if (version is < 1 or > Version)
            return null;

        var flags = data[at++];
        if ((flags & ~0x7) != 0)
            return null;

        // The minimum length check above guarantees these eight bytes exist.
        var spacing = BinaryPrimitives.ReadDoubleLittleEndian(data.AsSpan(at));
        at += 8;
        if (!double.IsFinite(spacing))
            return null;

        var fontLength = data[at++];
        // The + 1 reserves the text length byte that follows the font.
        if (fontLength > MaxFontBytes || data.Length < at + fontLength + 1)
            return null;

        string font;
        string text;
        try
        {
            // Strict decoding throws on invalid UTF-8. That exception derives from
            // ArgumentException and is caught below.
            var strict = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);
            font = strict.GetString(data, at, fontLength);
            at += fontLength;

            int length = data[at++];
            if ((length & 0x80) != 0)
            {
                if (at >= data.Length)
                    return null;
                length = (length & 0x7F) | (data[at++] << 7);
            }
            // Trailing bytes are rejected, so an accepted string has exactly the layout Encode
            // writes.
            if (length == 0 || length > MaxTextBytes || data.Length != at + length)
                return null;

            text = strict.GetString(data, at, length);
        }
        catch (ArgumentException)
        {
            return null;
        }

        return new TextDecalRecipe
        {
            Text = text,
            Outline = (flags & 0x1) != 0,
            Bold = (flags & 0x2) != 0,
            Italic = (flags & 0x4) != 0,
            LetterSpacing = spacing,
            Font = font,
        };
    }
}
