/*
 * Holds a downsampled copy of a painted layer at one zoom level. Logical tiles are grouped f per
 * axis into 256×256 miptiles, kept in a dictionary under a lock, and each miptile has a bit mask
 * of which of its f×f blocks belong to present logical tiles. Callers call Ensure for a logical
 * tile before WriteTile or WriteTileUnion; both return without effect when the miptile is missing.
 * ClearTile removes a block and drops the miptile once its mask is empty. The mip's version
 * changes when miptiles are added or removed, or all cleared, and a miptile's own version changes
 * when its pixels are written.
 */
using System.Collections.Generic;
using System.Threading;

#pragma warning disable 420
namespace GarleZa.Core.Rocket.Decal.Paint;

/// <summary>
/// One zoom level of a painted layer. Each 256×256 miptile holds f×f logical tiles, every one
/// box-filtered into its own block, so writing a logical tile touches only that block.
/// Single-channel (alpha) or RGBA.
/// </summary>
public sealed class TileMip
{
    public const int Side = 256;
    /// <summary>
    /// Eight per axis gives 64 blocks, exactly one bit each in MipTile.Present.
    /// </summary>
    public const int MaxFactor = 8;

    readonly object _gate = new();
    readonly Dictionary<long, MipTile> _tiles = new();
    /// <summary>
    /// Counts structural changes, meaning tiles added, removed or all cleared; pixel writes bump
    /// the miptile's own version instead.
    /// </summary>
    int _version;

    public TileMip(int factor, int channels)
    {
        if (channels != 1 && channels != 4) throw new System.ArgumentOutOfRangeException(nameof(channels));
        Channels = channels;
        Factor = ValidFactor(factor);
    }

    public int Factor { get; private set; }
    public int Channels { get; }
    /// <summary>
    /// At factor 4 each logical tile becomes a 64×64 block.
    /// </summary>
    public int BlockSide => Side / Factor;
    public int Count { get { lock (_gate) return _tiles.Count; } }
    public int Version => Volatile.Read(ref _version);

    public static int ValidFactor(int factor)
    {
        // Snaps to 1, 2, 4 or 8: a factor of 3 gives 2, 5 to 7 give 4, and anything from 8 up
        // gives 8.
        if (factor <= 1) return 1;
        if (factor >= MaxFactor) return MaxFactor;
        return factor < 4 ? 2 : 4;
    }

    /// <summary>Miptile coordinate owning a logical tile. Floor keeps negative
    /// tiles continuous — C# integer division truncates toward zero.</summary>
    public static int MipCoord(int tileCoord, int factor)
        => (int)System.Math.Floor((double)tileCoord / factor);

    public static long Key(int mx, int my) => PaintCanvas.Key(mx, my);

    public void SetFactor(int factor)
    {
        factor = ValidFactor(factor);
        lock (_gate)
        {
            Factor = factor;
            // Block layout depends on the factor, so all miptiles are dropped; callers must Ensure
            // and write their tiles again.
            _tiles.Clear();
            Interlocked.Increment(ref _version);
        }
    }

    public void Clear()
    {
        lock (_gate)
        {
            // An already empty mip leaves the version unchanged.
            if (_tiles.Count == 0) return;
            _tiles.Clear();
            Interlocked.Increment(ref _version);
        }
    }

    public void Snapshot(List<MipTile> into)
    {
        into.Clear();
        // Copies references under the lock; pixel data in the listed tiles can still change
        // afterwards.
        lock (_gate) into.AddRange(_tiles.Values);
    }

    public MipTile TryGet(int mx, int my)
    {
        lock (_gate) return _tiles.TryGetValue(Key(mx, my), out var t) ? t : null;
    }

    /// <summary>The miptile for a logical tile, allocated — zeroed — on first use.</summary>
    public MipTile Ensure(int tileX, int tileY)
    {
        int f = Factor;
        // With f = 4, logical tile −1 maps to miptile −1 and block 3 (−1 − (−4)), next to tile 0
        // in miptile 0 at block 0.
        int mx = MipCoord(tileX, f), my = MipCoord(tileY, f);
        long key = Key(mx, my);
        lock (_gate)
        {
            if (!_tiles.TryGetValue(key, out var tile))
            {
                tile = new MipTile(mx, my);
                _tiles[key] = tile;
                Interlocked.Increment(ref _version);
            }
            // Bit index is by·f + bx: at f = 4, tile (5, 6) sits in miptile (1, 1) at block (1,
            // 2), bit 9.
            tile.Present |= 1UL << BlockIndex(tileX, tileY, mx, my, f);
            // factor 1 with RGBA borrows the live tile's bytes
            if ((f != 1 || Channels != 4) && tile.Data == null) tile.Data = new byte[Side * Side * Channels];
            return tile;
        }
    }

    byte[] OwnedData(MipTile tile)
    {
        lock (_gate)
        {
            var t = tile;
            // Allocating under the lock means concurrent writers end up sharing one buffer.
            return t.Data ?? (t.Data = new byte[Side * Side * Channels]);
        }
    }

    /// <summary>Replaces a block with the logical tile's own pixels,
    /// downsampled at the current factor.</summary>
    public void WriteTile(int tileX, int tileY, byte[] src)
    {
        int f = Factor;
        int mx = MipCoord(tileX, f), my = MipCoord(tileY, f);
        MipTile tile;
        lock (_gate)
        {
            // Only the lookup is locked; pixel writes below run outside the lock.
            if (!_tiles.TryGetValue(Key(mx, my), out tile)) return;
        }

        if (f == 1 && Channels == 4)
        {
            // Stores the caller's array by reference, so later changes to src appear in the mip
            // without another write.
            tile.Data = src;
            tile.Bump();
            return;
        }

        var dst = tile.Data ?? OwnedData(tile);
        // Block position of the logical tile inside its miptile, in 0..f−1 on each axis.
        int bx = tileX - mx * f, by = tileY - my * f;
        if (Channels == 1) DownsampleAlpha(src, null, f, dst, bx, by);
        else DownsampleRgba(src, f, dst, bx, by);
        tile.Bump();
    }

    public void WriteTileUnion(int tileX, int tileY, byte[] a, byte[] b)
    {
        if (Channels != 1) throw new System.InvalidOperationException("Union needs a single-channel mip.");
        int f = Factor;
        int mx = MipCoord(tileX, f), my = MipCoord(tileY, f);
        MipTile tile;
        lock (_gate)
        {
            if (!_tiles.TryGetValue(Key(mx, my), out tile)) return;
        }

        var dst = tile.Data ?? OwnedData(tile);
        int bx = tileX - mx * f, by = tileY - my * f;
        // Both null clears the block; only one present takes its plain mean; both take the mean of
        // their union.
        if (a == null && b == null) ClearBlock(dst, 1, f, bx, by);
        else DownsampleAlpha(a ?? b, a == null ? null : b, f, dst, bx, by);
        tile.Bump();
    }

    /// <summary>
    /// Clears the logical tile's block. The miptile is dropped once no logical tile remains in it.
    /// </summary>
    public void ClearTile(int tileX, int tileY)
    {
        int f = Factor;
        int mx = MipCoord(tileX, f), my = MipCoord(tileY, f);
        long key = Key(mx, my);
        MipTile tile;
        lock (_gate)
        {
            if (!_tiles.TryGetValue(key, out tile)) return;
            // Removes this logical tile's bit; the miptile survives while any other block is still
            // present.
            tile.Present &= ~(1UL << BlockIndex(tileX, tileY, mx, my, f));
            if (tile.Present == 0)
            {
                _tiles.Remove(key);
                Interlocked.Increment(ref _version);
                return;
            }
        }
        if (tile.Data == null) return;
        if (f == 1) return;
        ClearBlock(tile.Data, Channels, f, tileX - mx * f, tileY - my * f);
        tile.Bump();
    }

    /// <summary>
    /// Row-major block index inside the miptile.
    /// </summary>
    static int BlockIndex(int tileX, int tileY, int mx, int my, int f)
        => (tileY - my * f) * f + (tileX - mx * f);

    static void ClearBlock(byte[] data, int channels, int f, int bx, int by)
    {
        int blockSide = Side / f;
        int rowBytes = blockSide * channels;
        for (int y = 0; y < blockSide; y++)
        {
            // Byte offset of row y of the block within the full miptile.
            int o = ((by * blockSide + y) * Side + bx * blockSide) * channels;
            System.Array.Clear(data, o, rowBytes);
        }
    }

    /// <summary>f×f box mean of α, or of the union a + b − ab of two alpha tiles.</summary>
    static void DownsampleAlpha(byte[] src, byte[] second, int f, byte[] dst, int bx, int by)
    {
        int blockSide = Side / f;
        if (f == 1)
        {
            int o0 = 0;
            if (second == null)
            {
                System.Buffer.BlockCopy(src, 0, dst, o0, Side * Side);
                return;
            }
            for (int i = 0; i < Side * Side; i++)
            {
                byte a = src[i], b = second[i];
                // Union a + b − ab in 0..255: a = b = 128 gives 256 − 64 = 192.
                dst[o0 + i] = (byte)(a + b - (a * b + 127) / 255);
            }
            return;
        }

        int n = f * f;
        // Half of n is added before dividing so the mean rounds to nearest; at f = 2 it is 2 on a
        // sum over 4.
        int round = n / 2;
        for (int oy = 0; oy < blockSide; oy++)
        {
            int o = (by * blockSide + oy) * Side + bx * blockSide;
            // Each output row reads f source rows, starting oy·f rows into the full-size logical
            // tile.
            int rowStart = oy * f * Side;
            for (int ox = 0; ox < blockSide; ox++)
            {
                int sum = 0;
                int pixel = rowStart + ox * f;
                if (second == null)
                {
                    for (int dy = 0; dy < f; dy++)
                    {
                        int row = pixel + dy * Side;
                        for (int dx = 0; dx < f; dx++) sum += src[row + dx];
                    }
                }
                else
                {
                    for (int dy = 0; dy < f; dy++)
                    {
                        int row = pixel + dy * Side;
                        for (int dx = 0; dx < f; dx++)
                        {
                            byte a = src[row + dx], b = second[row + dx];
                            sum += a + b - (a * b + 127) / 255;
                        }
                    }
                }
                dst[o + ox] = (byte)((sum + round) / n);
            }
        }
    }

    static void DownsampleRgba(byte[] src, int f, byte[] dst, int bx, int by)
    {
        int blockSide = Side / f;
        int n = f * f;
        int round = n / 2;
        for (int oy = 0; oy < blockSide; oy++)
        {
            int o = ((by * blockSide + oy) * Side + bx * blockSide) * 4;
            int rowStart = oy * f * Side * 4;
            for (int ox = 0; ox < blockSide; ox++)
            {
                // The w sums are alpha-weighted colour and total alpha; the p sums are plain
                // colour used only when the block is fully transparent.
                int wr = 0, wg = 0, wb = 0, wa = 0, pr = 0, pg = 0, pb = 0;
                int pixel = rowStart + ox * f * 4;
                for (int dy = 0; dy < f; dy++)
                {
                    int row = pixel + dy * Side * 4;
                    for (int dx = 0; dx < f; dx++)
                    {
                        int sp = row + dx * 4;
                        byte a = src[sp + 3];
                        pr += src[sp];
                        pg += src[sp + 1];
                        pb += src[sp + 2];
                        // Transparent pixels add no colour weight, so they do not darken the
                        // average. One opaque red pixel and three transparent black ones give red
                        // at alpha (255 + 2) / 4 = 64.
                        if (a == 0) continue;
                        wr += src[sp] * a;
                        wg += src[sp + 1] * a;
                        wb += src[sp + 2] * a;
                        wa += a;
                    }
                }
                int dp = o + ox * 4;
                if (wa == 0)
                {
                    // Fully transparent blocks keep the plain mean colour at zero alpha.
                    dst[dp] = (byte)(pr / n);
                    dst[dp + 1] = (byte)(pg / n);
                    dst[dp + 2] = (byte)(pb / n);
                    dst[dp + 3] = 0;
                    continue;
                }
                // The alpha-weighted mean uses truncating division, unlike the rounded alpha
                // below.
                dst[dp] = (byte)(wr / wa);
                dst[dp + 1] = (byte)(wg / wa);
                dst[dp + 2] = (byte)(wb / wa);
                dst[dp + 3] = (byte)((wa + round) / n);
            }
        }
    }
}

/// <summary>One miptile of the mip.</summary>
public sealed class MipTile
{
    /// <summary>
    /// Changed only through Bump, after each pixel write.
    /// </summary>
    int _version;
    internal ulong Present; // bit per block-tile index, factor ≤ 8

    internal MipTile(int x, int y) { X = x; Y = y; }

    public int X { get; }
    public int Y { get; }
    /// <summary>
    /// Null until first allocated, or set to the source tile's own array at factor 1 RGBA.
    /// </summary>
    public byte[] Data { get; internal set; }
    public int Version => Volatile.Read(ref _version);

    /// <summary>
    /// Atomic, so readers using Version see every write without taking the mip's lock.
    /// </summary>
    internal void Bump() => Interlocked.Increment(ref _version);
}
