/*
 * Finds tables through the sfnt table directory, then either reads nine line metrics into a
 * Metrics value or writes one ascent/descent pair into all of them. Every lookup goes through
 * Table, which checks the container version and that the table is long enough for the fields it
 * holds. SetLineBox repairs the checksums itself in a fixed order: hhea and OS/2 first, then head
 * with its adjustment zeroed, then the whole-font adjustment. WithLineBox works on a copy, so the
 * caller's bytes are not changed.
 */
using System;
using System.Buffers.Binary;

namespace GarleZa;

// Reads and rewrites the vertical line metrics of an sfnt (TrueType or
// OpenType) font: the hhea ascender, descender and line gap, the OS/2
// typo and win metrics, and the checksums a rewrite invalidates.
public static class SfntLineMetrics
{
    /// <summary>
    /// The compact box in ems; at 2048 units per em Units turns these into an ascent of 1024 and a
    /// descent of 205, since 204.8 rounds up.
    /// </summary>
    public const double CompactAscentEm = 0.5;
    public const double CompactDescentEm = 0.1;

    private const uint HeadTag = 0x68656164; // 'head'
    private const uint HheaTag = 0x68686561; // 'hhea'
    private const uint Os2Tag = 0x4F532F32; // 'OS/2'
    private const uint ChecksumMagic = 0xB1B0AFBA;

    /// <summary>
    /// Byte offsets of fields from the start of their table; hhea and OS/2 fields are two bytes
    /// each, the checksum adjustment four.
    /// </summary>
    private const int HeadChecksumAdjustment = 8;
    private const int HeadUnitsPerEm = 18;
    private const int HheaAscender = 4;
    private const int HheaDescender = 6;
    private const int HheaLineGap = 8;
    private const int Os2TypoAscender = 68;
    private const int Os2TypoDescender = 70;
    private const int Os2TypoLineGap = 72;
    private const int Os2WinAscent = 74;
    private const int Os2WinDescent = 76;
    private const int Os2MinimumLength = 78;

    public readonly record struct Metrics(
        int UnitsPerEm,
        int Ascender,
        int Descender,
        int LineGap,
        int TypoAscender,
        int TypoDescender,
        int TypoLineGap,
        int WinAscent,
        int WinDescent);

    /// <summary>
    /// Record is the offset of the table's 16-byte directory record, whose checksum sits 4 bytes
    /// in; Offset and Length locate the table data.
    /// </summary>
    private readonly record struct Entry(int Record, int Offset, int Length);

    /// <summary>
    /// Each Table call demands enough length for the last field read, so the slices stay inside
    /// their table.
    /// </summary>
    public static Metrics Read(ReadOnlySpan<byte> font)
    {
        var head = Table(font, HeadTag, HeadUnitsPerEm + 2);
        var hhea = Table(font, HheaTag, HheaLineGap + 2);
        var os2 = Table(font, Os2Tag, Os2MinimumLength);
        return new Metrics(
            BinaryPrimitives.ReadUInt16BigEndian(font[(head.Offset + HeadUnitsPerEm)..]),
            BinaryPrimitives.ReadInt16BigEndian(font[(hhea.Offset + HheaAscender)..]),
            BinaryPrimitives.ReadInt16BigEndian(font[(hhea.Offset + HheaDescender)..]),
            BinaryPrimitives.ReadInt16BigEndian(font[(hhea.Offset + HheaLineGap)..]),
            BinaryPrimitives.ReadInt16BigEndian(font[(os2.Offset + Os2TypoAscender)..]),
            BinaryPrimitives.ReadInt16BigEndian(font[(os2.Offset + Os2TypoDescender)..]),
            BinaryPrimitives.ReadInt16BigEndian(font[(os2.Offset + Os2TypoLineGap)..]),
            BinaryPrimitives.ReadUInt16BigEndian(font[(os2.Offset + Os2WinAscent)..]),
            BinaryPrimitives.ReadUInt16BigEndian(font[(os2.Offset + Os2WinDescent)..]));
    }

    // Ascent and descent in font units for a line box given in ems,
    // rounded up so the box never clips; ascent is at least one unit.
    public static (int, int) Units(int unitsPerEm, double ascentEm, double descentEm) =>
        (Math.Max(1, (int)Math.Ceiling(ascentEm * unitsPerEm - 1e-9)),
         Math.Max(0, (int)Math.Ceiling(descentEm * unitsPerEm - 1e-9)));

    /// <summary>
    /// True only when all eight fields hold the compact box for the font's own units per em.
    /// </summary>
    public static bool IsCompact(Metrics m)
    {
        var (ascent, descent) = Units(m.UnitsPerEm, CompactAscentEm, CompactDescentEm);
        return Declares(m, ascent, descent);
    }

    /// <summary>
    /// hhea and typo descenders are stored negative, the win descent positive, and both line gaps
    /// must be zero.
    /// </summary>
    public static bool Declares(Metrics m, int ascent, int descent) =>
        m.Ascender == ascent
        && m.Descender == -descent
        && m.LineGap == 0
        && m.TypoAscender == ascent
        && m.TypoDescender == -descent
        && m.TypoLineGap == 0
        && m.WinAscent == ascent
        && m.WinDescent == descent;

    /// <summary>
    /// Units per em is read from the copy, so a font without head, hhea or OS/2 throws
    /// FormatException before any write.
    /// </summary>
    public static byte[] WithLineBox(ReadOnlySpan<byte> font, double ascentEm, double descentEm)
    {
        byte[] copy = font.ToArray();
        var (ascent, descent) = Units(Read(copy).UnitsPerEm, ascentEm, descentEm);
        SetLineBox(copy, ascent, descent);
        return copy;
    }

    public static void SetLineBox(Span<byte> font, int ascent, int descent)
    {
        // Both values must fit a signed 16-bit field, because descent is written negated.
        if (ascent < 1 || ascent > short.MaxValue || descent < 0 || descent > short.MaxValue)
            throw new ArgumentOutOfRangeException(nameof(ascent), $"line box {ascent}/{descent} out of range");

        var hhea = Table(font, HheaTag, HheaLineGap + 2);
        var os2 = Table(font, Os2Tag, Os2MinimumLength);

        BinaryPrimitives.WriteInt16BigEndian(font[(hhea.Offset + HheaAscender)..], (short)ascent);
        BinaryPrimitives.WriteInt16BigEndian(font[(hhea.Offset + HheaDescender)..], (short)-descent);
        BinaryPrimitives.WriteInt16BigEndian(font[(hhea.Offset + HheaLineGap)..], 0);
        BinaryPrimitives.WriteInt16BigEndian(font[(os2.Offset + Os2TypoAscender)..], (short)ascent);
        BinaryPrimitives.WriteInt16BigEndian(font[(os2.Offset + Os2TypoDescender)..], (short)-descent);
        BinaryPrimitives.WriteInt16BigEndian(font[(os2.Offset + Os2TypoLineGap)..], 0);
        BinaryPrimitives.WriteUInt16BigEndian(font[(os2.Offset + Os2WinAscent)..], (ushort)ascent);
        BinaryPrimitives.WriteUInt16BigEndian(font[(os2.Offset + Os2WinDescent)..], (ushort)descent);

        // Table checksums go before the head step, since the whole-font sum also covers these
        // directory records.
        RefreshChecksum(font, hhea);
        RefreshChecksum(font, os2);

        // The head checksum is taken with its adjustment zeroed; the
        // adjustment then makes the whole font sum to the magic value.
        var head = Table(font, HeadTag, HeadChecksumAdjustment + 4);
        BinaryPrimitives.WriteUInt32BigEndian(font[(head.Offset + HeadChecksumAdjustment)..], 0);
        RefreshChecksum(font, head);
        // The subtraction wraps in unsigned arithmetic, so it holds for any sum.
        BinaryPrimitives.WriteUInt32BigEndian(
            font[(head.Offset + HeadChecksumAdjustment)..], ChecksumMagic - Sum(font));
    }

    private static Entry Table(ReadOnlySpan<byte> font, uint tag, int minimumLength)
    {
        // Twelve bytes is the directory header: a four-byte version, then the table count at
        // offset 4.
        if (font.Length < 12)
            throw new FormatException("not a font");

        uint version = BinaryPrimitives.ReadUInt32BigEndian(font);
        if (version is not (0x00010000 or 0x4F54544F or 0x74727565))
            throw new FormatException($"unsupported font container 0x{version:X8}");

        ushort count = BinaryPrimitives.ReadUInt16BigEndian(font[4..]);
        // Records are 16 bytes each, starting at 12: tag, checksum, offset, length. A count larger
        // than the data stops at the last whole record; the first matching tag wins.
        for (int i = 0; i < count; i++)
        {
            int record = 12 + 16 * i;
            if (record + 16 > font.Length)
                break;
            if (BinaryPrimitives.ReadUInt32BigEndian(font[record..]) != tag)
                continue;

            // An offset above int.MaxValue casts to negative and is rejected; the long sum keeps
            // offset plus length from overflowing.
            int offset = (int)BinaryPrimitives.ReadUInt32BigEndian(font[(record + 8)..]);
            int length = (int)BinaryPrimitives.ReadUInt32BigEndian(font[(record + 12)..]);
            if (offset < 0 || length < minimumLength || (long)offset + length > font.Length)
                throw new FormatException($"font table {TagName(tag)} is truncated");
            return new Entry(record, offset, length);
        }

        throw new FormatException($"font has no {TagName(tag)} table");
    }

    private static void RefreshChecksum(Span<byte> font, Entry table)
    {
        // The checksum covers the table padded to a multiple of four, e.g. length 54 sums 56
        // bytes, but never runs past the end of the font.
        int end = Math.Min(font.Length, table.Offset + ((table.Length + 3) & ~3));
        BinaryPrimitives.WriteUInt32BigEndian(
            font[(table.Record + 4)..], Sum(font[table.Offset..end]));
    }

    /// <summary>
    /// Adds big-endian 32-bit words with wrap-around; a tail of 1 to 3 bytes is zero-padded on the
    /// right, so a lone 0xAB counts as 0xAB000000.
    /// </summary>
    private static uint Sum(ReadOnlySpan<byte> data)
    {
        uint sum = 0;
        int whole = data.Length & ~3;
        for (int i = 0; i < whole; i += 4)
            sum += BinaryPrimitives.ReadUInt32BigEndian(data[i..]);
        if (whole < data.Length)
        {
            Span<byte> tail = stackalloc byte[4];
            tail.Clear();
            data[whole..].CopyTo(tail);
            sum += BinaryPrimitives.ReadUInt32BigEndian(tail);
        }
        return sum;
    }

    /// <summary>
    /// Spells a tag as four characters, high byte first, for error messages.
    /// </summary>
    private static string TagName(uint tag) => new(new[]
    {
        (char)(tag >> 24),
        (char)((tag >> 16) & 0xFF),
        (char)((tag >> 8) & 0xFF),
        (char)(tag & 0xFF),
    });
}
