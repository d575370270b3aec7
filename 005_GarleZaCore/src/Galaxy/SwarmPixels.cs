using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using GarleZa.Core.Bodies;

namespace GarleZa.Core.Galaxy;

/// <summary>Static pixels of the prosperity swarm, baked as three depth layers.</summary>
///
/// <remarks><para>The bodies in the ring do not move. Every panel, dim light and occasional
/// glint of the swarm is a function of the pixel alone: the answer to "what is here" never
/// changes, only the camera does. The deciding hash takes both coordinates, so step size is
/// irrelevant and no seed can add a preferred direction. Moving through it gives the time that
/// earns the parallax, at no cost beyond today's; the ring's orbital speed stays illustrative,
/// as its diagrams always said.</para></remarks>
public static class SwarmPixels
{
    /// <summary>Layers the ring's radius is split into, nearest to farthest. Stated once so the
    /// renderer and every consumer agree on how a sample's layer is reached.</summary>
    public const int Layers = 3;

    /// <summary>Share of the decided area a pixel must reach before it is panel rather than
    /// haze.</summary>
    private const Double PanelShare = 0.6;

    /// <summary>Chance an opaque panel pixel glints, doubled where the prosperity is highest.</summary>
    private const Double GlintChance = 0.012;

    /// <summary>Opacity of haze and dim panel pixels, on the crate's alpha-coverage contract.</summary>
    private const Single HazeAlpha = 0.035f;

    /// <summary>Bakes one layer of the swarm: the same procedural generator every world's texture
    /// comes from, one pixel per texel.</summary>
    /// <param name="bands">The prosperity bands from the swarm shader, innermost first.</param>
    /// <param name="layer">Which of the three depth layers.</param>
    /// <param name="size">Edge of the square layer, in pixels.</param>
    /// <param name="seed">Swarm-local, re-rolled per galaxy.</param>
    /// <returns>Straight (unpremultiplied) RGBA8, <c>size × size × 4</c> bytes, row-major. A pixel
    /// outside this layer is fully clear, so the layers compose by alpha in any order.</returns>
    public static Byte[] Bake(System.Collections.Generic.IReadOnlyList<BodyRingBand> bands, Int32 layer, Int32 size, UInt64 seed)
        => BakeAll(bands, size, seed)[layer];

    /// <summary>Bakes every layer in one pass, evaluating each pixel once. Painting the swarm
    /// layer by layer redid the whole plane's procedural test three times over, three quarters of
    /// it rejections.</summary>
    /// <returns>The layers, nearest first. A pixel in no layer is fully clear; a pixel in two is
    /// the later (farther) one, so none draws twice.</returns>
    public static Byte[][] BakeAll(System.Collections.Generic.IReadOnlyList<BodyRingBand> bands, Int32 size, UInt64 seed)
    {
        var layers = NewLayers(size);
        var field = new Field(bands, size, seed);
        // An invalid field leaves every layer exactly as allocated, all zero bytes, so a
        // degenerate swarm bakes fully clear rather than failing.
        if (field.IsValid) BakeRows(field, layers, 0, size);
        return layers;
    }

    /// <summary>Allocates a full set of transparent layers.</summary>
    public static Byte[][] NewLayers(Int32 size)
    {
        var layers = new Byte[Layers][];
        // A new array is zeroed, which is fully transparent RGBA; pixels that TryPixel rejects are
        // never written and depend on this.
        for (var l = 0; l < Layers; l++) layers[l] = new Byte[size * size * 4];
        return layers;
    }

    /// <summary>Bakes rows <c>[y0, y1)</c> of every layer. Split out so the work fans across cores:
    /// banding only the warm-up call cost the steady state a whole second, when the streaming
    /// loads began splitting the parent's core with the pool.</summary>
    public static void BakeRows(Field field, Byte[][] layers, Int32 y0, Int32 y1)
    {
        var size = field.Size;
        for (var y = y0; y < y1; y++)
        {
            for (var x = 0; x < size; x++)
            {
                Int32 layer;
                UInt32 rgba;
                // A rejected pixel keeps whatever the layer already holds. Each row range writes
                // only its own rows' bytes, and the field is only read, so disjoint ranges can
                // bake on separate threads.
                if (!field.TryPixel(x, y, out layer, out rgba)) continue;
                var pixels = layers[layer];
                // Four bytes per pixel, row-major: with size 4, pixel (1, 2) starts at byte (2 × 4
                // + 1) × 4 = 36.
                var i = (y * size + x) * 4;
                // The packed word holds red in its top byte and alpha in its lowest, so shifting
                // down writes R, G, B, A in memory order.
                pixels[i + 0] = (Byte)(rgba >> 24);
                pixels[i + 1] = (Byte)(rgba >> 16);
                pixels[i + 2] = (Byte)(rgba >> 8);
                pixels[i + 3] = (Byte)rgba;
            }
        }
    }

    /// <summary>Angular rate of a circular orbit of the given radius around a body with the given
    /// gravitational parameter, in radians per second; zero for a radius that is not positive.</summary>
    public static Double AngularRate(Double mu, Double radiusMetres)
    {
        // Written as a negated comparison so that NaN, zero and negative radii all return zero.
        if (!(radiusMetres > 0)) return 0;
        return Math.Sqrt(mu / (radiusMetres * radiusMetres * radiusMetres));
    }

    /// <summary>The whole field, resolved once so a pass over millions of pixels tests one radius
    /// per pixel instead of rescanning the bands: for a body ring a pixel is nearest to exactly
    /// one band, found in about four steps. The pixel's colour is unchanged bit for bit.</summary>
    /// <remarks>A body ring's swarm is seven or so fixed bands, but a galaxy disc's (see
    /// <c>LuminosityRingExtractor</c>) is dozens of tightly packed ones. Finding a pixel's band
    /// that way cost every pixel of the plane a rescan of all of them, over a million pixels a
    /// side, and the whole eight-second warm-up was that scan; a coarse lookup under the real
    /// geometry finds the same band without it, and anything the lookup cannot fix to a band is
    /// left to the exact scan.</remarks>
    public sealed class Field
    {
        /// <summary>
        /// Bands must run innermost first, because the field's inner and outer edges come from the
        /// first and last band only.
        /// </summary>
        public Field(System.Collections.Generic.IReadOnlyList<BodyRingBand> bands, Int32 size, UInt64 seed)
        {
            _bands = bands;
            _size = size;
            _seed = seed;

            // With no bands the span stays zero, so IsValid is false, and an outer edge of zero
            // makes TryPixel reject every pixel.
            if (bands.Count == 0) return;

            _inner = bands[0].InnerRadiusFraction;
            _outer = bands[bands.Count - 1].OuterRadiusFraction;
            _span = _outer - _inner;
            if (!(_span > 0))
            {
                // A degenerate field has no band to own any pixel, so nothing is baked either way.
                return;
            }

            for (var i = 0; i < Lookup; i++)
            {
                // Each slot is tested at its centre: with inner 0.5 and outer 1.0, slot 0 tests r
                // ≈ 0.500244.
                var r = _inner + _span * (i + 0.5) / Lookup;
                // -1 marks a gap. Bands are half-open with the inner edge inclusive, and where
                // bands overlap the first one listed wins.
                _band[i] = -1;
                for (var j = 0; j < bands.Count; j++)
                {
                    if (r >= bands[j].InnerRadiusFraction && r < bands[j].OuterRadiusFraction) { _band[i] = j; break; }
                }
            }
        }

        private const Int32 Lookup = 1024;
        private readonly System.Collections.Generic.IReadOnlyList<BodyRingBand> _bands;
        private readonly Double _inner, _outer, _span;
        private readonly Int32 _size;
        private readonly UInt64 _seed;
        private readonly Int32[] _band = new Int32[Lookup];

        /// <summary>False for a field with no span to band — an empty agent-inspectable prosperity.</summary>
        public Boolean IsValid => _span > 0;

        /// <summary>Edge of the square field, in pixels.</summary>
        public Int32 Size => _size;

        /// <summary>Decides one pixel: which layer it sits in and what colour it is. False for a
        /// pixel in no band, fully clear in that layer.</summary>
        public Boolean TryPixel(Int32 x, Int32 y, out Int32 layer, out UInt32 rgba)
            => TryPixel(x, y, -1, out layer, out rgba);

        /// <summary>As the other, but against one layer only: a renderer does not need the decision
        /// for the other two, which is what let it examine each pixel three times. Pass -1 for
        /// every layer, which is what <see cref="TryPixel(int,int,out int,out UInt32)"/> does.</summary>
        public Boolean TryPixel(Int32 x, Int32 y, Int32 onlyLayer, out Int32 layer, out UInt32 rgba)
        {
            layer = 0;
            rgba = 0;

            // Pixel centres map onto [-_outer, _outer]: with size 4, x = 0 lands at -0.75 × _outer
            // and x = 3 at +0.75 × _outer. The ring's outer edge touches the square's sides, and
            // the corners stay clear.
            var half = _size * 0.5;
            var lyX = (x + 0.5 - half) / half * _outer;
            var lyY = (y + 0.5 - half) / half * _outer;
            var r = Math.Sqrt(lyX * lyX + lyY * lyY);
            if (r < _inner || r >= _outer) return false;

            var t = (r - _inner) / _span;
            // The radial span splits into equal thirds, so t = 0.5 gives layer 1. Because r is
            // below _outer, t stays under 1; the Min only guards rounding at the edge.
            layer = Math.Min((Int32)(t * Layers), Layers - 1);
            // This rejects before any hashing, so a single-layer pass pays only the radius test
            // for the other layers' pixels.
            if (onlyLayer >= 0 && layer != onlyLayer) return false;

            // The band comes from the slot holding t rather than an exact test, so band edges
            // resolve to span / 1024: t = 0.3 reads slot 307.
            var bandIndex = _band[Math.Min((Int32)(t * Lookup), Lookup - 1)];
            if (bandIndex < 0) return false; // between bands
            var band = _bands[bandIndex];

            var hash = SwarmPixels.Hash(_seed, x, y);
            // r1 and r2 take the low 16 bits and the next 16 bits of one hash, each scaled to [0,
            // 1].
            var r1 = (hash & 0xFFFF) / 65535.0;
            var r2 = ((hash >> 16) & 0xFFFF) / 65535.0;

            // Each band gets 14 to 22 angular slots, chosen by its index modulo 9: band 10 has 15.
            var count = 14 + (bandIndex % 9);
            // Atan2 gives (-π, π], so theta runs over (0, count]. A theta equal to count is folded
            // into the last slot below.
            var theta = (Math.Atan2(lyY, lyX) + Math.PI) / (2 * Math.PI) * count;
            var slot = Math.Min((Int32)Math.Floor(theta), count - 1);
            var frac = theta - slot;
            // Share blends linearly between neighbouring slot values, and the last slot blends
            // into slot 0, so brightness has no seam where the angle wraps. The index × 7919 seed
            // offset gives each band its own slot values.
            var share = SwarmPixels.Hash(_seed + (UInt64)bandIndex * 7919, slot, 3) / (Double)uint.MaxValue * (1 - frac)
                      + SwarmPixels.Hash(_seed + (UInt64)bandIndex * 7919, (slot + 1) % count, 3) / (Double)uint.MaxValue * frac;

            // With band alpha 0.4: share 0 gives 0.25, share 0.5 gives 0.525, and share 1 gives
            // 1.35, which is clamped to 1.
            var prosperity = Math.Clamp(band.Alpha / 0.4 * (0.25 + 1.1 * share * share), 0.0, 1.0);

            var alpha = HazeAlpha * (Single)prosperity;
            var red = (Byte)(band.Color >> 16);
            var green = (Byte)(band.Color >> 8);
            var blue = (Byte)band.Color;

            // A pixel is panel with probability prosperity × 0.6, so 30% at prosperity 0.5. Its
            // opacity of 0.45 to 0.95 reuses r2, the same draw as the glint test.
            if (r1 < prosperity * PanelShare)
            {
                alpha = (Single)(0.45 + 0.5 * r2);
            }
            // The glint test runs whether or not the pixel is panel. Its chance rises from 0.6% at
            // prosperity 0 to 1.8% at prosperity 1.
            if (r2 > 1 - GlintChance * (0.5 + prosperity))
            {
                red = green = blue = 0xFF;
                alpha = 1;
            }

            rgba = (UInt32)red << 24 | (UInt32)green << 16 | (UInt32)blue << 8
                 | (Byte)Math.Round(alpha * 255);
            return true;
        }
    }

    /// <summary>Deterministic 2-D hash onto <c>uint</c>. It takes the pixel, never a ray direction:
    /// ray textures alias brutally because only the angle is hashed, and angle choices snap into
    /// visible rings. Here every pixel decides alone.</summary>
    /// <remarks>The 64→32-bit step shifts right by 16 before the truncation, so the finished word
    /// is taken from the middle of the mixed value rather than its lowest bits.</remarks>
    internal static UInt32 Hash(UInt64 seed, Int32 x, Int32 y)
    {
        // Coordinates are cast to UInt32 first, so negative ones hash as large unsigned values;
        // the products wrap modulo 2^64 in an unchecked context.
        var value = seed ^ ((UInt32)x * 0x9E3779B97F4A7C15) ^ ((UInt32)y * 0xC2B2AE3D27D4EB4F);
        value = (value ^ (value >> 30)) * 0xBF58476D1CE4E5B9;
        value = (value ^ (value >> 27)) * 0x94D049BB133111EB;
        return (UInt32)((value ^ (value >> 31)) >> 16);
    }
}
