namespace GarleZa.Core.Rocket.Decal.Paint;

/// <summary>Composites a stroke mask into the canvas in one colour, and the per-pixel blend modes.</summary>
public static class PaintBlending
{
    /// <summary>
    /// Blends <paramref name="argb"/> into the canvas wherever the mask has coverage, at
    /// coverage × opacity × the colour's own alpha. Normal and Behind create tiles; Erase and AlphaLock
    /// only change tiles that exist. Each tile changed is recorded in <paramref name="history"/> first.
    /// </summary>
    public static void MergeStroke(PaintCanvas canvas, StrokeMask mask, uint argb, double opacity, PaintBlend blend,
        PaintHistory? history = null)
    {
        double r = PaintColor.R(argb) / 255.0, g = PaintColor.G(argb) / 255.0, b = PaintColor.B(argb) / 255.0;
        double strength = Math.Clamp(opacity, 0, 1) * PaintColor.Alpha01(argb);
        if (strength <= 0) return;
        bool creates = blend is PaintBlend.Normal or PaintBlend.Behind;
        var tiles = new List<StrokeMask.MaskTile>();
        mask.SnapshotTouched(tiles);
        foreach (var m in tiles)
        {
            var cover = m.Pixels;
            if (cover.AsSpan().IndexOfAnyExcept((byte)0) < 0) continue;
            var tile = canvas.TryGetTile(m.TileX, m.TileY);
            if (tile is null)
            {
                if (!creates) continue;
                history?.RecordCreated(m.TileX, m.TileY);
                tile = canvas.GetOrCreateTile(m.TileX, m.TileY);
            }
            else history?.RecordBefore(tile);
            var p = tile.Pixels;
            for (int i = 0; i < cover.Length; i++)
                if (cover[i] != 0) BlendPixel(p, i * 4, r, g, b, cover[i] / 255.0 * strength, blend);
            tile.MarkChanged();
            canvas.RefreshMip(tile);
        }
    }

    /// <summary>Blends straight colour (r, g, b) at alpha <paramref name="a"/>, all 0..1, into the
    /// straight-alpha RGBA pixel at byte offset <paramref name="o"/>.</summary>
    public static void BlendPixel(byte[] p, int o, double r, double g, double b, double a, PaintBlend blend)
    {
        if (a <= 0) return;
        a = Math.Min(a, 1);
        double da = p[o + 3] / 255.0;
        switch (blend)
        {
            case PaintBlend.Erase:
                p[o + 3] = ToByte(da * (1 - a));
                return;
            case PaintBlend.AlphaLock:
                // Only painted pixels take the colour; their alpha stays.
                if (da <= 0) return;
                p[o] = ToByte(Lerp(p[o] / 255.0, r, a));
                p[o + 1] = ToByte(Lerp(p[o + 1] / 255.0, g, a));
                p[o + 2] = ToByte(Lerp(p[o + 2] / 255.0, b, a));
                return;
            case PaintBlend.Behind:
            {
                // The canvas stays on top: the colour shows only through its transparency.
                double outA = da + a * (1 - da);
                double w = a * (1 - da) / outA;
                p[o] = ToByte(Lerp(p[o] / 255.0, r, w));
                p[o + 1] = ToByte(Lerp(p[o + 1] / 255.0, g, w));
                p[o + 2] = ToByte(Lerp(p[o + 2] / 255.0, b, w));
                p[o + 3] = ToByte(outA);
                return;
            }
            default:
            {
                // Source-over in straight alpha.
                double outA = a + da * (1 - a);
                double w = a / outA;
                p[o] = ToByte(Lerp(p[o] / 255.0, r, w));
                p[o + 1] = ToByte(Lerp(p[o + 1] / 255.0, g, w));
                p[o + 2] = ToByte(Lerp(p[o + 2] / 255.0, b, w));
                p[o + 3] = ToByte(outA);
                return;
            }
        }
    }

    private static double Lerp(double from, double to, double t) => from + (to - from) * t;
    private static byte ToByte(double v) => (byte)Math.Round(Math.Clamp(v, 0, 1) * 255);
}
