namespace GarleZa.Core.Rocket.Decal.Paint;

/// <summary>Bilinear carry-over across a brush-size change, as whole-stroke image
/// work and as a replay step.</summary>
public static class PaintResampler
{
    /// <summary>The largest edge of the image carried between scales: larger than any
    /// commit image would be, but far below tens of thousands of pixels, where keeping
    /// one exact for undo would stall whichever thread asked.</summary>
    public const int CarryMaxEdgePx = 8192;

    /// <summary>A stretched image laid over a grid, and where that grid sits. Saved
    /// between a size change and the reopen of a session whose history replays one.</summary>
    public sealed record Carried(FlatImage Image, int GridX, int GridY, int WidthCells, int HeightCells);
    /// <summary>Lays an RGBA picture over cells, stretched to cover them.</summary>
    public static void LoadCells(PaintCanvas canvas, byte[] rgba, int sw, int sh,
        int gridX, int gridY, int widthCells, int heightCells)
    {
        int ppc = canvas.PixelsPerCell;
        // Cell rows grow upward while pixel Y grows downward, so the top edge is the negated row
        // past the grid. For example, gridY 2, 3 rows at 32 px gives Y -160 and height 96. An
        // empty grid still spans one cell.
        Load(canvas, rgba, sw, sh, new PixelRect(
            gridX * ppc, -(gridY + heightCells) * ppc,
            Math.Max(1, widthCells) * ppc, Math.Max(1, heightCells) * ppc), null);
    }

    /// <summary>The painted extent rounded out to whole cells and flattened back into
    /// a grid-aligned picture, for laying over the scale the next canvas starts at.</summary>
    public static Carried? CarryOut(PaintCanvas canvas)
    {
        if (canvas.ContentBounds() is not { } b) return null;
        int ppc = canvas.PixelsPerCell;
        // This is the inverse of LoadCells' flip, rounding outward. For example, at 32 px, bounds
        // X 10, Y -100, Right 70, Bottom -20 give gx 0, gy 0, top 4, gw 3, gh 4, which is rect (0,
        // -128, 96, 128).
        int gx = (int)Math.Floor((double)b.X / ppc), gy = (int)Math.Floor((double)(-b.Bottom) / ppc);
        int top = (int)Math.Ceiling((double)(-b.Y) / ppc);
        int gw = Math.Max(1, (int)Math.Ceiling((double)b.Right / ppc) - gx);
        int gh = Math.Max(1, top - gy);
        // The origin is the cell grid's (the flatten grid is cell multiples), so
        // the extent inside it is recorded as whole cell counts, not edges.
        return new Carried(PaintFlatten.Flatten(canvas, new PixelRect(gx * ppc, -top * ppc, gw * ppc, gh * ppc),
            CarryMaxEdgePx), gx, gy, gw, gh);
    }

    /// <summary>Lays a carried picture over a canvas at its new scale and grid.</summary>
    public static void CarryIn(PaintCanvas canvas, Carried carried)
        => LoadCells(canvas, carried.Image.Rgba, carried.Image.Width, carried.Image.Height,
            carried.GridX, carried.GridY, carried.WidthCells, carried.HeightCells);

    /// <summary>Paints an RGBA picture into a rectangle of the PNG's coordinate space,
    /// stretched to that rectangle with bilinear sampling. Unpainted
    /// pixels take the sample's color but stay transparent.</summary>
    public static void Load(PaintCanvas canvas, byte[] rgba, int sw, int sh, PixelRect dst,
        PaintHistory? history = null)
    {
        if (dst.IsEmpty || sw <= 0 || sh <= 0 || rgba.Length < sw * sh * 4) return;
        var tiles = new List<PaintTile>();
        // Every tile under the rectangle is allocated, so a load is dense over its whole extent.
        canvas.CollectTiles(dst, allocate: true, tiles);
        // These are source pixels per destination pixel on each axis.
        double invW = sw / (double)dst.Width, invH = sh / (double)dst.Height;
        foreach (var t in tiles)
        {
            // The prior tile is recorded before any of its pixels change, so an undo can restore
            // it.
            history?.RecordBefore(t);
            int x0 = Math.Max(dst.X, t.OriginX), y0 = Math.Max(dst.Y, t.OriginY);
            // Tiles are 256 px square, and each is clipped to the destination rectangle.
            int x1 = Math.Min(dst.Right, t.OriginX + 256);
            int y1 = Math.Min(dst.Bottom, t.OriginY + 256);
            var p = t.Pixels;
            for (int py = y0; py < y1; py++)
            {
                // This maps pixel centers to texel centers. For example, 2 source rows over 4
                // destination rows puts row 0 at v -0.25, which clamps to texel 0.
                double v = (py - dst.Y + 0.5) * invH - 0.5;
                for (int px = x0; px < x1; px++)
                {
                    double u = (px - dst.X + 0.5) * invW - 0.5;
                    Sample(rgba, sw, sh, u, v, out double r, out double g, out double b, out double a);
                    int o = t.IndexOf(px, py);
                    // A transparent sample writes color only and leaves alpha at 0.
                    if (a <= 0)
                    {
                        // Over nothing that must not change, including what an earlier
                        // load of this same region already wrote.
                        if (p[o + 3] == 0)
                        {
                            p[o] = (byte)Math.Round(r * 255);
                            p[o + 1] = (byte)Math.Round(g * 255);
                            p[o + 2] = (byte)Math.Round(b * 255);
                        }
                    }
                    else PaintBlending.BlendPixel(p, o, r, g, b, a, PaintBlend.Normal);
                }
            }
            // Each tile's mip is refreshed as soon as that tile is done.
            t.MarkChanged();
            canvas.RefreshMip(t);
        }
    }

    // Bilinear in premultiplied channel space, resolved back to straight color and
    // coverage. The weights are renormalized over the opaque texels only, so a
    // strong color is not crushed toward black where it meets transparency, and
    // alpha cannot bleed inward from untrimmed decal edges.
    static void Sample(byte[] rgba, int sw, int sh, double u, double v, out double r, out double g, out double b, out double a)
    {
        int x0 = (int)Math.Floor(u), y0 = (int)Math.Floor(v);
        double fx = u - x0, fy = v - y0;
        double pr = 0, pg = 0, pb = 0, pa = 0;  // premultiplied sums over opaque texels
        double cr = 0, cg = 0, cb = 0, cw = 0;  // straight sums, the all-transparent fallback

        void Accumulate(int x, int y, double w)
        {
            // A zero weight is skipped, so a texel off the edge at an exact pixel position adds
            // nothing.
            if (w <= 0) return;
            // Out-of-range texels clamp to the edge, so borders extend outward.
            x = Math.Clamp(x, 0, sw - 1); y = Math.Clamp(y, 0, sh - 1);
            int o = (y * sw + x) * 4;
            cr += rgba[o] / 255.0 * w; cg += rgba[o + 1] / 255.0 * w; cb += rgba[o + 2] / 255.0 * w; cw += w;
            double ta = rgba[o + 3] / 255.0 * w;
            pr += rgba[o] / 255.0 * ta; pg += rgba[o + 1] / 255.0 * ta; pb += rgba[o + 2] / 255.0 * ta; pa += ta;
        }
        Accumulate(x0, y0, (1 - fx) * (1 - fy));
        Accumulate(x0 + 1, y0, fx * (1 - fy));
        Accumulate(x0, y0 + 1, (1 - fx) * fy);
        Accumulate(x0 + 1, y0 + 1, fx * fy);
        // For example, halfway between opaque red and transparent black gives pa 0.5, so the
        // result is full red at 0.5 coverage, not dark red.
        if (pa <= 1e-9)
        {
            // Every contributing texel is transparent: any color works, use the mean.
            r = cw > 0 ? cr / cw : 0; g = cw > 0 ? cg / cw : 0; b = cw > 0 ? cb / cw : 0; a = 0;
            return;
        }
        r = pr / pa; g = pg / pa; b = pb / pa;
        // The clamp guards against rounding pushing the summed alpha above 1.
        a = Math.Clamp(pa, 0, 1);
    }
}
