using System;

namespace GarleZa.Core.Rocket.Decal.Paint;

/// <summary>
/// One 256x256 RGBA tile of a paint canvas.
/// </summary>
public sealed class PaintTile
{
    public const int Size = 256;
    /// <summary>
    /// 256 * 256 pixels * 4 bytes = 262,144 bytes per tile.
    /// </summary>
    public const int ByteLength = Size * Size * 4;

    public PaintTile(int tileX, int tileY)
        : this(tileX, tileY, new byte[ByteLength]) { }

    /// <summary>
    /// The buffer is used as given, with no length check here, unlike Swap.
    /// </summary>
    internal PaintTile(int tileX, int tileY, byte[] pixels)
    {
        TileX = tileX;
        TileY = tileY;
        Pixels = pixels;
    }

    public int TileX { get; }
    public int TileY { get; }
    public int OriginX => TileX * Size;
    public int OriginY => TileY * Size;

    public byte[] Pixels { get; private set; }

    /// <summary>Bumped on every pixel change.</summary>
    public int Version { get; private set; }

    public void MarkChanged() => Version++;

    public PixelRect Bounds => new(OriginX, OriginY, Size, Size);

    // ---- pixel access ------------------------------------------------------

    /// <summary>Byte offset of (px, py) within this tile. Caller guarantees it's inside.</summary>
    public int IndexOf(int px, int py) => ((py - OriginY) * Size + (px - OriginX)) * 4;

    // ---- undo support ------------------------------------------------------

    public byte[] Snapshot()
    {
        var copy = new byte[Pixels.Length];
        Buffer.BlockCopy(Pixels, 0, copy, 0, Pixels.Length);
        return copy;
    }

    /// <summary>Swap this tile's entire buffer for <paramref name="pixels"/> (same size),
    /// returning the old buffer.</summary>
    public byte[] Swap(byte[] pixels)
    {
        if (pixels.Length != ByteLength)
            throw new ArgumentException("Tile buffer size mismatch.", nameof(pixels));
        var old = Pixels;
        Pixels = pixels;
        // Swapping in a whole buffer counts as a pixel change, so anything keyed on Version sees
        // the new content.
        Version++;
        return old;
    }

    // ---- content queries ---------------------------------------------------

    /// <summary>True when no pixel is painted.</summary>
    public bool IsBlank
    {
        get
        {
            var p = Pixels;
            // Starts at 3 and steps by 4 to read only alpha bytes, so a pixel with colour but zero
            // alpha still counts as blank.
            for (int i = 3; i < p.Length; i += 4)
                if (p[i] != 0) return false;
            return true;
        }
    }

    /// <summary>
    /// The bounding rect of painted pixels in tile-local terms, or false when the
    /// tile is blank.
    /// </summary>
    public bool ContentBounds(out PixelRect local)
    {
        var p = Pixels;
        int minX = Size, minY = Size, maxX = -1, maxY = -1;
        for (int y = 0; y < Size; y++)
        {
            int row = y * Size * 4 + 3; // alpha channel of pixel (0, y)
            for (int x = 0; x < Size; x++)
            {
                if (p[row + x * 4] == 0) continue;
                if (x < minX) minX = x;
                if (x > maxX) maxX = x;
                if (y < minY) minY = y;
                if (y > maxY) maxY = y;
            }
        }
        // maxX stays -1 only when no pixel had non-zero alpha.
        if (maxX < 0) { local = PixelRect.Empty; return false; }
        // The +1 makes the right and bottom edges exclusive: a single painted pixel at (5, 7)
        // gives a 1x1 rect at (5, 7).
        local = PixelRect.FromBounds(minX, minY, maxX + 1, maxY + 1);
        return true;
    }
}
