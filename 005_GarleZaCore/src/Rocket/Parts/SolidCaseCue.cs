using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Math = System.Math;
using MathF = System.MathF;

namespace GarleZa.Core.Rocket.Parts;

/// <summary>
/// The joint cue laid over a solid case: a textured band at each end with a
/// highlight rule, a light/shadow tunnel strip down the case, rivet pairs along
/// the tunnel and rivet rows along both bands.
/// <para>
/// <see cref="Build"/> is the layout in metres; <see cref="BandRgba"/>
/// and <see cref="RivetRgba"/> are the painted source bytes for the textured
/// pieces.
/// </para>
/// </summary>
public static class SolidCaseCue
{
    public enum Piece : byte { Band, Fill, Rivet }

    public readonly record struct Rgba(float R, float G, float B, float A);

    public readonly record struct Item(Piece Piece, float X, float Y, float W, float H,
        float R, float G, float B, float A);

    // Straight-alpha colours of the cue.
    public static readonly Rgba JointDark = new(0.16f, 0.14f, 0.13f, 0.82f);
    public static readonly Rgba JointMid = new(0.34f, 0.31f, 0.28f, 0.78f);
    public static readonly Rgba JointHighlight = new(1f, 0.97f, 0.9f, 0.28f);
    public static readonly Rgba TunnelLight = new(0.93f, 0.92f, 0.88f, 0.5f);
    public static readonly Rgba TunnelShadow = new(0.1f, 0.09f, 0.08f, 0.32f);
    public static readonly Rgba RivetHead = new(0.8f, 0.79f, 0.76f, 0.9f);
    public static readonly Rgba RivetShadow = new(0.08f, 0.07f, 0.06f, 0.45f);

    /// <summary>The band: this share of the width, clamped to read as a rail on
    /// a case narrow or wide, and never past a fifth of the height.</summary>
    public const float JointBandFraction = 0.055f;

    public const float JointBandMinMetres = 0.05f;

    public const float JointBandMaxMetres = 0.16f;

    public const float TunnelOffsetFraction = 0.3f;

    public const float TunnelWidthFraction = 0.035f;

    public const float RivetRadiusMetres = 0.011f;

    /// <summary>
    /// Arc spacing of the band rivets: the angle step is this over half the
    /// width.
    /// </summary>
    public const float JointRivetPitchMetres = 0.085f;

    /// <summary>The band rivets stop past this angle, in radians.</summary>
    public const float JointRivetMaxAngle = 1.25f;

    /// <summary>The line never squeezes its segments below this much height.</summary>
    public const float TunnelSegmentMetres = 0.2f;

    public const int MaxTunnelSegments = 512;

    public const int MaxJointRivetsPerSide = 128;

    /// <summary>A rivet's quad half-size in units of its radius.</summary>
    public const float RivetSpriteHalfExtent = 1.5f;

    /// <summary>The axis-aligned ellipse test.</summary>
    private static bool Inside(float x, float y, float rx, float ry)
        => x * x / (rx * rx) + y * y / (ry * ry) <= 1;

    /// <summary>Two bands, a light/shadow tunnel between them with shadow
    /// segments and rivet pairs down it, and rivet rows along both bands,
    /// foreshortened toward the case's sides.</summary>
    public static void Build(float w, float h, List<Item> into)
    {
        into.Clear();
        // The list is emptied first, so bad sizes leave it empty; the negated tests also reject
        // NaN.
        if (!(w > 0) || !(h > 0) || float.IsInfinity(w) || float.IsInfinity(h)) return;
        // w = 2 gives 0.11 m; w = 0.5 clamps up to 0.05 m, and w = 4 down to 0.16 m.
        var band = Math.Clamp(w * JointBandFraction, JointBandMinMetres, JointBandMaxMetres);
        // TunnelSegmentMetres doubles here as the height share: h = 0.4 caps the band at 0.08 m,
        // so the two bands never cover more than 40 % of the case.
        band = Math.Min(band, h * TunnelSegmentMetres);
        into.Add(Textured(Piece.Band, 0, 0, w, band));
        into.Add(Textured(Piece.Band, 0, h - band, w, band));
        var tunnelW = w * TunnelWidthFraction;
        // The light strip sits at 80 % of the width, and its shadow lies just right of it, half as
        // wide.
        var x = w * 0.8f;
        into.Add(Fill(x + tunnelW, band, tunnelW * 0.5f, h - 2 * band, TunnelShadow));
        into.Add(Fill(x, band, tunnelW, h - 2 * band, TunnelLight));
        // At least 1 cm thick, centred on each band's midline.
        var rule = Math.Max(band * 0.18f, 0.01f);
        into.Add(Fill(0, band * 0.5f - rule * 0.5f, w, rule, JointHighlight));
        into.Add(Fill(0, h - band * 0.5f - rule * 0.5f, w, rule, JointHighlight));
        // A narrow band shrinks the rivets: a 0.05 m band gives 0.008 m instead of 0.011 m.
        var rivetRadius = Math.Min(RivetRadiusMetres, band * JointBandMaxMetres);
        var first = band + TunnelSegmentMetres;
        var lastCenter = h - band - rivetRadius * 3;
        // Pitch never drops below 0.2 m; on a very tall case it stretches so at most
        // MaxTunnelSegments fit before lastCenter. With h = 3 and a 0.11 m band: first 0.31,
        // lastCenter 2.857, pitch 0.2, 13 segments.
        var pitch = Math.Max(TunnelSegmentMetres, (lastCenter - first) / MaxTunnelSegments);
        var segments = 0;
        // The segment items must stay contiguous from this index; the rivet loop reads their Y
        // back by position and only appends after them.
        var firstSegment = into.Count;
        for (var segment = 0; segment <= MaxTunnelSegments; segment++)
        {
            var top = first + segment * pitch;
            // The negated test also stops on NaN.
            if (!(top < lastCenter)) break;
            into.Add(Fill(x, top, tunnelW, rivetRadius * 0.5f, TunnelShadow));
            segments++;
        }
        for (var segment = 0; segment < segments; segment++)
        {
            var top = into[firstSegment + segment].Y;
            AddRivet(into, x + tunnelW * 0.28f, top + rivetRadius * 2.2f, rivetRadius * 0.8f, 1f);
            AddRivet(into, x + tunnelW * 0.72f, top + rivetRadius * 2.2f, rivetRadius * 0.8f, 1f);
        }

        var half = w * 0.5f;
        // Arc length over radius: w = 2 gives 0.085 rad steps, so 15 rivets on each side of centre
        // up to 1.25 rad, 60 in all on both bands. The floor bounds the step on very wide cases,
        // and MaxJointRivetsPerSide caps the count anyway.
        var arcStep = Math.Max(JointRivetPitchMetres / half, 1f / 1024f);
        for (var rivet = 0; rivet < MaxJointRivetsPerSide; rivet++)
        {
            var angle = arcStep * (rivet + 0.5f);
            if (angle > JointRivetMaxAngle) break;
            // Rivets on a round case seen side-on: the sine gives the projected offset from the
            // centre, the cosine the narrowing.
            var squash = MathF.Cos(angle);
            var offset = MathF.Sin(angle) * half;
            // Angles start at half a step, so the two mirrored rivets never coincide at the
            // centre.
            for (var side = -1; side <= 1; side += 2)
            {
                var centreX = half + side * offset;
                AddRivet(into, centreX, band * 0.5f, rivetRadius, squash);
                AddRivet(into, centreX, h - band * 0.5f, rivetRadius, squash);
            }
        }
    }

    private static Item Textured(Piece piece, float x, float y, float w, float h) =>
        new(piece, x, y, w, h, 1f, 1f, 1f, 1f);

    private static Item Fill(float x, float y, float w, float h, Rgba c) =>
        new(Piece.Fill, x, y, w, h, c.R, c.G, c.B, c.A);

    /// <summary>A rivet quad centred on the point, narrowed across by the squash
    /// (never below 35 %).</summary>
    private static void AddRivet(List<Item> into, float x, float y, float radius, float squash)
    {
        // cos(1.25) ≈ 0.32, so the outermost rivets hit this floor.
        var across = radius * Math.Max(0.35f, squash);
        const float extent = RivetSpriteHalfExtent;
        // ±1.5 radii matches the [-1.5, 1.5] span RivetRgba paints, where the head disc has radius
        // 1.
        into.Add(Textured(Piece.Rivet, x - extent * across, y - extent * radius,
            2 * extent * across, 2 * extent * radius));
    }

    /// <summary>The band's strip: a ramp from the dark edge colour at both ends
    /// to the mid colour in the middle.</summary>
    public static byte[] BandRgba(int width)
    {
        var px = new byte[width * 4];
        for (var x = 0; x < width; x++)
        {
            // Sampled at pixel centres: width 4 gives highlight 0.25, 0.75, 0.75, 0.25.
            var s = (x + 0.5f) / width;
            var highlight = s < 0.5f ? s * 2 : (1 - s) * 2; // dark at both ends, lighter toward the middle
            Put(px, x, Lerp(JointDark, JointMid, highlight));
        }
        return px;
    }

    /// <summary>The rivet head's sprite: an offset shadow disc, the head disc and
    /// a small highlight toward the top left, each 4x4 supersampled and
    /// composited source-over, then bled into the transparent border.</summary>
    public static byte[] RivetRgba(int size)
    {
        var px = new byte[size * size * 4];
        var countedHead = RivetHead with { A = RivetHead.A * 2 };
        // Maps the sprite onto [-1.5, 1.5] head radii, matching RivetSpriteHalfExtent.
        var scale = 3f / size;
        for (var y = 0; y < size; y++)
        for (var x = 0; x < size; x++)
        {
            float shadow = 0, head = 0, tunnel = 0;
            for (var sy = 0; sy < 4; sy++)
            for (var sx = 0; sx < 4; sx++)
            {
                // 16 sub-samples per pixel at sub-pixel centres; each count over 16 is that disc's
                // coverage.
                var ncx = -1.5f + (x + (sx + 0.5f) / 4f) * scale;
                var ncy = -1.5f + (y + (sy + 0.5f) / 4f) * scale;
                if (Inside(ncx - 0.25f, ncy - 0.1f, 1f, 1f)) shadow++;
                if (Inside(ncx, ncy, 1f, 1f)) head++;
                // The highlight disc has radius 0.4 and is centred at (-0.3, -0.3); the shadow
                // disc above is centred at (0.25, 0.1).
                if (Inside(ncx + TunnelOffsetFraction, ncy + TunnelOffsetFraction, 0.4f, 0.4f)) tunnel++;
            }
            var dst = new Rgba(0, 0, 0, 0);
            var lightShadow = RivetShadow with { A = RivetShadow.A * shadow / 16 };
            // Composited bottom to top: shadow, head, then highlight.
            dst = Over(lightShadow, dst);
            var lightHead = RivetHead with { A = RivetHead.A * head / 16 };
            dst = Over(lightHead, dst);
            var lightTunnel = countedHead with { A = countedHead.A * tunnel / 16 };
            dst = Over(lightTunnel, dst);
            Put(px, y * size + x, dst);
        }
        // Runs after compositing so the bled colours are the final ones.
        BleedIntoTransparent(px, size, size);
        return px;
    }

    /// <summary>Extend each opaque pixel's colour into the transparent pixels around it,
    /// pass by pass, so bilinear sampling at the edge picks up real colour instead of
    /// transparent black. Colour only: alpha is never changed.</summary>
    private static void BleedIntoTransparent(byte[] px, int width, int height)
    {
        var known = new bool[width * height];
        // Any non-zero alpha counts as a colour source.
        for (var i = 0; i < known.Length; i++) known[i] = px[i * 4 + 3] > 0;
        var next = new bool[known.Length];
        // Each pass grows the known region by one ring of 8-neighbours, so width + height passes
        // reach every pixel. An all-transparent sprite stops after the first pass, unchanged.
        for (var pass = 0; pass < width + height; pass++)
        {
            var any = false;
            // Newly filled pixels are marked in next, not known, so a pass averages only from
            // pixels known when it began.
            Array.Copy(known, next, known.Length);
            for (var y = 0; y < height; y++)
            for (var x = 0; x < width; x++)
            {
                var i = y * width + x;
                if (known[i]) continue;
                int r = 0, g = 0, b = 0, n = 0;
                for (var dy = -1; dy <= 1; dy++)
                for (var dx = -1; dx <= 1; dx++)
                {
                    var nx = x + dx;
                    var ny = y + dy;
                    if (nx < 0 || ny < 0 || nx >= width || ny >= height) continue;
                    var j = ny * width + nx;
                    if (!known[j]) continue;
                    r += px[j * 4]; g += px[j * 4 + 1]; b += px[j * 4 + 2]; n++;
                }
                if (n == 0) continue;
                px[i * 4] = (byte)(r / n);
                px[i * 4 + 1] = (byte)(g / n);
                px[i * 4 + 2] = (byte)(b / n);
                next[i] = true;
                any = true;
            }
            Array.Copy(next, known, known.Length);
            if (!any) break;
        }
    }

    /// <summary>Straight-alpha source-over.</summary>
    private static Rgba Over(Rgba src, Rgba dst)
    {
        var outA = src.A + dst.A * (1 - src.A);
        float Mix(float s, float d) => (s * src.A + d * dst.A * (1 - src.A)) / outA;
        // Zero combined alpha would divide by zero, so it yields transparent black. Two 0.5 alphas
        // combine to 0.75.
        return outA <= 0 ? new Rgba(0, 0, 0, 0)
            : new Rgba(Mix(src.R, dst.R), Mix(src.G, dst.G), Mix(src.B, dst.B), outA);
    }

    private static Rgba Lerp(Rgba a, Rgba b, float t) => new(
        a.R + (b.R - a.R) * t, a.G + (b.G - a.G) * t, a.B + (b.B - a.B) * t, a.A + (b.A - a.A) * t);

    private static void Put(byte[] px, int index, Rgba c)
    {
        var i = index * 4;
        px[i] = ToByte(c.R);
        px[i + 1] = ToByte(c.G);
        px[i + 2] = ToByte(c.B);
        px[i + 3] = ToByte(c.A);
    }

    /// <summary>
    /// Rounds and clamps, so an out-of-range channel lands on 0 or 255.
    /// </summary>
    private static byte ToByte(float v) =>
        (byte)Math.Clamp((int)MathF.Round(v * 255f), 0, 255);
}
