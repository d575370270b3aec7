using System;
using System.Collections.Generic;

namespace GarleZa.Core.Rocket.Decal.Paint;

/// <summary>
/// A rectangular RGBA region: a <c>Width * Height * 4</c> byte buffer plus its
/// <see cref="Scale"/> (buffer size over original size).
/// </summary>
public sealed record FlatImage(byte[] Rgba, int Width, int Height, double Scale);

/// <summary>
/// Flattens canvas regions into single RGBA buffers, downscaling when the region is
/// larger than the requested maximum edge.
/// </summary>
public static class PaintFlatten
{
    /// <summary>
    /// Flatten <paramref name="rect"/> into a buffer whose longest edge is at most
    /// <paramref name="maxEdge"/> (no limit when <paramref name="maxEdge"/> is not positive).
    /// </summary>
    public static FlatImage Flatten(PaintCanvas canvas, PixelRect rect, int maxEdge)
    {
        // An empty rect yields one transparent pixel, which matches SizeFor's (1, 1) for the same
        // rect.
        if (rect.IsEmpty) return new FlatImage(new byte[4], 1, 1, 1);
        var (dw, dh) = SizeFor(rect, maxEdge);
        // The region already fits, so it is copied exactly with Scale 1.
        if (dw == rect.Width && dh == rect.Height) return Read(canvas, rect);
        return DownscaleFromCanvas(canvas, rect, dw, dh);
    }

    /// <summary>
    /// Copy <paramref name="rect"/> 1:1 out of the canvas tiles it covers. Pixels no
    /// tile covers stay transparent black.
    /// </summary>
    public static FlatImage Read(PaintCanvas canvas, PixelRect rect)
    {
        int W = rect.Width, H = rect.Height;
        // checked makes an oversized rect throw OverflowException instead of allocating a wrapped
        // length.
        var rgba = new byte[checked(W * H * 4)];
        int tx0 = PaintCanvas.TileCoord(rect.X), ty0 = PaintCanvas.TileCoord(rect.Y);
        // Right - 1 and Bottom - 1 keep a rect that ends exactly on a tile edge from reaching into
        // the next tile.
        int tx1 = PaintCanvas.TileCoord(rect.Right - 1), ty1 = PaintCanvas.TileCoord(rect.Bottom - 1);
        for (int ty = ty0; ty <= ty1; ty++)
            for (int tx = tx0; tx <= tx1; tx++)
            {
                var tile = canvas.TryGetTile(tx, ty);
                if (tile is null) continue;
                int ox = tx * PaintTile.Size, oy = ty * PaintTile.Size;
                // The tile's span is clipped to the rect, so each row inside it is one contiguous
                // copy.
                int x0 = Math.Max(rect.X, ox), x1 = Math.Min(rect.Right, ox + PaintTile.Size);
                int y0 = Math.Max(rect.Y, oy), y1 = Math.Min(rect.Bottom, oy + PaintTile.Size);
                int rowBytes = (x1 - x0) * 4;
                for (int y = y0; y < y1; y++)
                {
                    int src = ((y - oy) * PaintTile.Size + (x0 - ox)) * 4;
                    int dst = ((y - rect.Y) * W + (x0 - rect.X)) * 4;
                    Buffer.BlockCopy(tile.Pixels, src, rgba, dst, rowBytes);
                }
            }
        return new FlatImage(rgba, W, H, 1);
    }

    /// <summary>
    /// Area-average <paramref name="rect"/> straight out of the canvas, accumulating
    /// tile by tile so the full-size region is never flattened first. Blank tiles read
    /// as 0. Colors are weighted the same way as in <see cref="Downscale"/>.
    /// </summary>
    private static FlatImage DownscaleFromCanvas(PaintCanvas canvas, PixelRect rect, int dw, int dh)
    {
        int sw = rect.Width, sh = rect.Height;
        var rgba = new byte[dw * dh * 4];
        // Example: sw = 1000 and dw = 300 give sx ≈ 3.333. Output column 0 spans source [0, 4) and
        // column 1 spans [3, 7), so boundary columns belong to two spans.
        double sx = (double)sw / dw, sy = (double)sh / dh;

        var x0s = new int[dw];
        var x1s = new int[dw];
        for (int x = 0; x < dw; x++)
        {
            x0s[x] = (int)Math.Floor(x * sx);
            // Every span covers at least one source column and never reaches past sw.
            x1s[x] = Math.Min(sw, Math.Max(x0s[x] + 1, (int)Math.Ceiling((x + 1) * sx)));
        }

        // For each source column, the first and last output column whose span covers it.
        var firstCol = new int[sw];
        var lastCol = new int[sw];
        // -1 marks a source column that no output span has claimed yet.
        Array.Fill(firstCol, -1);
        for (int x = 0; x < dw; x++)
            for (int xx = x0s[x]; xx < x1s[x]; xx++)
            {
                if (firstCol[xx] < 0) firstCol[xx] = x;
                lastCol[xx] = x;
            }

        // Per-output-column sums for the current output row only; they are zeroed at the start of
        // each row.
        var premR = new double[dw];
        var premG = new double[dw];
        var premB = new double[dw];
        var sumA = new double[dw];
        var plainR = new double[dw];
        var plainG = new double[dw];
        var plainB = new double[dw];

        // Tile-major sweep: each source tile is visited once per output row that needs it.
        var tiles = new List<PaintTile>();
        int txa = PaintCanvas.TileCoord(rect.X);
        int txb = PaintCanvas.TileCoord(rect.Right - 1);
        for (int y = 0; y < dh; y++)
        {
            // Rows use the same span rule as columns.
            int yy0 = (int)Math.Floor(y * sy);
            int yy1 = Math.Min(sh, Math.Max(yy0 + 1, (int)Math.Ceiling((y + 1) * sy)));
            Array.Clear(premR);
            Array.Clear(premG);
            Array.Clear(premB);
            Array.Clear(sumA);
            Array.Clear(plainR);
            Array.Clear(plainG);
            Array.Clear(plainB);
            // Only tile rows that overlap this output row's source span are visited.
            int ty0 = PaintCanvas.TileCoord(rect.Y + yy0);
            int ty1 = PaintCanvas.TileCoord(rect.Y + yy1 - 1);
            for (int ty = ty0; ty <= ty1; ty++)
            {
                tiles.Clear();
                for (int tx = txa; tx <= txb; tx++)
                {
                    var t = canvas.TryGetTile(tx, ty);
                    if (t is not null) tiles.Add(t);
                }
                // An absent tile contributes nothing, but its pixels still count in tot below, so
                // they act as transparent black.
                if (tiles.Count == 0) continue;
                int qy0 = Math.Max(rect.Y + yy0, ty * PaintTile.Size);
                int qy1 = Math.Min(rect.Y + yy1, ty * PaintTile.Size + PaintTile.Size);
                foreach (var tile in tiles)
                {
                    int tox = tile.OriginX;
                    int qx0 = Math.Max(rect.X, tox);
                    int qx1 = Math.Min(rect.Right, tox + PaintTile.Size);
                    var tp = tile.Pixels;
                    for (int yy = qy0; yy < qy1; yy++)
                    {
                        // Byte offset of (qx0, yy) inside the tile; it advances 4 per pixel.
                        int spix = ((yy - ty * PaintTile.Size) * PaintTile.Size + (qx0 - tox)) * 4;
                        for (int xx = qx0; xx < qx1; xx++, spix += 4)
                        {
                            int lxx = xx - rect.X;
                            double a = tp[spix + 3] / 255.0;
                            // A source pixel on a span boundary is added to every output column
                            // whose span covers it.
                            for (int x = firstCol[lxx]; x <= lastCol[lxx]; x++)
                            {
                                plainR[x] += tp[spix];
                                plainG[x] += tp[spix + 1];
                                plainB[x] += tp[spix + 2];
                                premR[x] += tp[spix] * a;
                                premG[x] += tp[spix + 1] * a;
                                premB[x] += tp[spix + 2] * a;
                                sumA[x] += a;
                            }
                        }
                    }
                }
            }
            for (int x = 0; x < dw; x++)
            {
                int di = (y * dw + x) * 4;
                // tot counts every source pixel in the area, including those in absent tiles. For
                // example, one opaque pixel in a 3x3 area gives alpha 255 / 9 ≈ 28.
                double tot = (double)(yy1 - yy0) * (x1s[x] - x0s[x]);
                // In a fully transparent area the alpha byte stays 0 and the colour falls back to
                // the plain average.
                if (sumA[x] <= 0)
                {
                    rgba[di] = (byte)Math.Round(plainR[x] / tot);
                    rgba[di + 1] = (byte)Math.Round(plainG[x] / tot);
                    rgba[di + 2] = (byte)Math.Round(plainB[x] / tot);
                }
                else
                {
                    // Dividing the premultiplied sum by the alpha sum gives an alpha-weighted
                    // colour. For example, opaque red averaged with transparent white keeps R =
                    // 255 instead of 127.
                    rgba[di] = (byte)Math.Round(Math.Clamp(premR[x] / sumA[x], 0, 255));
                    rgba[di + 1] = (byte)Math.Round(Math.Clamp(premG[x] / sumA[x], 0, 255));
                    rgba[di + 2] = (byte)Math.Round(Math.Clamp(premB[x] / sumA[x], 0, 255));
                    rgba[di + 3] = (byte)Math.Round(Math.Clamp(sumA[x] / tot * 255, 0, 255));
                }
            }
        }
        // Scale is output width over source width, for example 300 / 1000 = 0.3.
        return new FlatImage(rgba, dw, dh, dw / (double)sw);
    }

    /// <summary>
    /// Area-average downscale of an already-flat image. Colors are accumulated in
    /// premultiplied alpha, weighted by each pixel's own alpha; an area that is fully
    /// transparent falls back to the plain color average.
    /// </summary>
    public static FlatImage Downscale(FlatImage src, int dw, int dh)
    {
        int sw = src.Width, sh = src.Height;
        var rgba = new byte[dw * dh * 4];
        double sx = (double)sw / dw, sy = (double)sh / dh;
        for (int y = 0; y < dh; y++)
        {
            int y0 = (int)Math.Floor(y * sy);
            int y1 = Math.Min(sh, Math.Max(y0 + 1, (int)Math.Ceiling((y + 1) * sy)));
            for (int x = 0; x < dw; x++)
            {
                int x0 = (int)Math.Floor(x * sx);
                int x1 = Math.Min(sw, Math.Max(x0 + 1, (int)Math.Ceiling((x + 1) * sx)));
                double pr = 0, pg = 0, pb = 0, a = 0;
                double plainR = 0, plainG = 0, plainB = 0;
                int cnt = 0;
                for (int yy = y0; yy < y1; yy++)
                {
                    int row = yy * sw * 4;
                    for (int xx = x0; xx < x1; xx++)
                    {
                        int si = row + xx * 4;
                        double sa = src.Rgba[si + 3] / 255d;
                        plainR += src.Rgba[si]; plainG += src.Rgba[si + 1]; plainB += src.Rgba[si + 2];
                        pr += src.Rgba[si] * sa; pg += src.Rgba[si + 1] * sa; pb += src.Rgba[si + 2] * sa;
                        a += sa; cnt++;
                    }
                }
                int di = (y * dw + x) * 4;
                if (cnt == 0) continue;
                // A fully transparent area keeps alpha 0 and gets the unweighted colour average.
                if (a <= 0) { rgba[di] = (byte)Math.Round(plainR / cnt); rgba[di + 1] = (byte)Math.Round(plainG / cnt); rgba[di + 2] = (byte)Math.Round(plainB / cnt); continue; }
                rgba[di] = (byte)Math.Round(Math.Clamp(pr / a, 0, 255));
                rgba[di + 1] = (byte)Math.Round(Math.Clamp(pg / a, 0, 255));
                rgba[di + 2] = (byte)Math.Round(Math.Clamp(pb / a, 0, 255));
                // Output alpha is the mean alpha over the area.
                rgba[di + 3] = (byte)Math.Round(Math.Clamp(a / cnt * 255, 0, 255));
            }
        }
        return new FlatImage(rgba, dw, dh, dw / (double)sw);
    }

    /// <summary>The display buffer size for an original <paramref name="rect"/>.</summary>
    public static (int W, int H) SizeFor(PixelRect rect, int maxEdge)
    {
        if (rect.IsEmpty) return (1, 1);
        int longest = Math.Max(rect.Width, rect.Height);
        // A non-positive maxEdge means no limit, and a region that already fits keeps its exact
        // size.
        if (maxEdge <= 0 || longest <= maxEdge) return (rect.Width, rect.Height);
        // The longest edge is scaled to maxEdge. For example, 1000x400 with maxEdge 256 gives s =
        // 0.256 and a 256x102 result. The Max(1, ...) keeps a 1000x2 strip at 256x1.
        double s = maxEdge / (double)longest;
        return (Math.Max(1, (int)Math.Round(rect.Width * s)),
                Math.Max(1, (int)Math.Round(rect.Height * s)));
    }
}
