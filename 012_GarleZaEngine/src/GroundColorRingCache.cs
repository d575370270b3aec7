/*
 * Builds and caches, per body id, a ring of 2048 ground colors around a celestial body's outline,
 * plus optional frost weights. EntryFor checks the cache first, and only on a miss calls Build.
 * Build either repeats a solid ground color or casts a ray per angle into the body's picture.
 * SampleTaps reads rim taps for color and ice and deeper taps for a second ring, with unreadable
 * samples marked as holes. That second ring is filled, smoothed and handed to
 * GroundAlbedo.CorrectRing before brightness, sRGB conversion and ice tinting. IsIceOrDesertAt
 * reads the cached ring by interpolating between neighbouring samples.
 */
using System;
using System.Collections.Generic;
using Godot;
using GarleZa.Core.Bodies;

namespace GarleZa.Engine;

/// <summary>Per-body ground-color ring sampled from the body's picture, cached by body id.</summary>
public static class GroundColorRingCache
{
    /// <summary>
    /// Colors holds one color per ring sample; Ice stays null for solid-color rings and when no
    /// sample found ice.
    /// </summary>
    private sealed class Entry
    {
        public required Color[] Colors { get; init; }
        public float[]? Ice { get; init; }
    }

    /// <summary>
    /// Null results are stored as well, so a body without a usable picture is not rebuilt until
    /// Clear runs.
    /// </summary>
    private static readonly Dictionary<string, Entry> Rings = new();
    private static readonly Color IceTint = new(0.93f, 0.96f, 1.0f);
    /// <summary>
    /// Fractions of reach ordered outermost first, because SampleTaps treats the first readable tap
    /// as the outer one when deciding ice priority.
    /// </summary>
    private static readonly double[] RimTaps = [0.998, 0.985, 0.955, 0.925];
    /// <summary>
    /// These deeper taps only feed the second ring passed to GroundAlbedo.CorrectRing; they never
    /// set ice weights.
    /// </summary>
    private static readonly double[] DeepTaps = [0.6, 0.7, 0.8];
    /// <summary>
    /// Pixels below this alpha count as unreadable, so transparent space around the body is
    /// skipped.
    /// </summary>
    private const float MinSampleAlpha = 0.6f;

    /// <summary>Drops all cached rings.</summary>
    public static void Clear() => Rings.Clear();

    /// <summary>Ground color sampled around the body, or null when none is available.</summary>
    public static Color[]? For(CelestialBody body) => EntryFor(body)?.Colors;

    /// <summary>Per-sample frost weight 0..1 for the iced-sea blend; null when none is available.</summary>
    public static float[]? IceFor(CelestialBody body) => EntryFor(body)?.Ice;

    /// <summary>True when the ground at the given angle is ice or desert.</summary>
    public static bool IsIceOrDesertAt(CelestialBody body, double angle)
    {
        Entry? entry = EntryFor(body);
        if (entry == null) return false;
        int n = entry.Colors.Length;
        // Worked example with n = 2048 and angle = -π/2: t wraps to 3π/2, scales to 1536, so i0 =
        // 1536, i1 = 1537 and lerp = 0. An angle just under 2π gives i0 = 2047 with i1 wrapping to
        // 0.
        double t = angle % (2.0 * Math.PI);
        if (t < 0) t += 2.0 * Math.PI;
        t = t / (2.0 * Math.PI) * n;
        int i0 = (int)t % n;
        int i1 = (i0 + 1) % n;
        float lerp = (float)(t - Math.Floor(t));
        // Frost is tested before the desert color check, so interpolated ice weight of at least
        // 0.25 wins regardless of color.
        if (entry.Ice != null && Mathf.Lerp(entry.Ice[i0], entry.Ice[i1], lerp) >= 0.25f) return true;
        Color mixed = entry.Colors[i0].Lerp(entry.Colors[i1], lerp);
        return GroundAlbedo.IsDesertColor(mixed.R, mixed.G, mixed.B);
    }

    private static Entry? EntryFor(CelestialBody body)
    {
        if (Rings.TryGetValue(body.Id, out Entry? cached)) return cached;
        Entry? built = null;
        bool pending = false;
        try { built = Build(body, out pending); }
        catch (Exception ex) { GD.PushWarning($"GroundColorRingCache: build failed for '{body.Id}': {ex.Message}"); }
        // An exception leaves built null and pending false, so the failure is cached; only a
        // picture import still in progress is retried on the next call.
        if (!pending) Rings[body.Id] = built!; // cache failures too, but retry pending imports.
        return built;
    }

    private static Entry? Build(CelestialBody body, out bool pending)
    {
        pending = false;
        const int n = 2048;
        // A solid ground color skips picture sampling entirely and yields a flat ring with no ice
        // weights.
        if (body.Appearance.GroundColor is uint solid)
        {
            Color color = PlanetVisual.ColorFromAARRGGBB(solid);
            var flat = new Color[n];
            for (int i = 0; i < n; i++) flat[i] = color;
            return new Entry { Colors = flat };
        }
        BodyPicture? picture = body.Appearance.Picture;
        if (picture == null || !picture.IsDrawable) return null;
        Texture2D? tex = BodyArtBinder.SurfacePictureTextureFor(body.Id, picture);
        if (tex == null)
        {
            // Falls back to the authored picture at 1024; pending is set only when that texture is
            // missing without being reported unavailable.
            tex = BodyArtBinder.AuthoredPictureTextureFor(body, 1024.0, out bool unavailable);
            pending = tex == null && !unavailable;
        }
        Image? img = tex == null ? null : BodyArtSamplingImage.Read(tex, n);
        if (img == null) return null;

        using (img)
        {
            int w = img.GetWidth(), h = img.GetHeight();
            if (w < 8 || h < 8) return null;
            var rgb = new double[n * 3];
            var iceMask = new double[n * 3];
            var icePerSample = new double[n];
            bool anyIce = false;
            double orient = picture.RotationRad;
            bool planarPicture = picture.UsesPlanarMapping;
            // Reach is measured in UV units from the centre at 0.5, so a cutout of 0.8 gives a
            // safeReach of 0.4.
            double safeReach = 0.5 * Math.Clamp(picture.Cutout, 0.000001, 1.0);
            double maxSurface = Math.Max(body.MaxSurfaceRadius, 1.0);
            bool anySampled = false;
            for (int i = 0; i < n; i++)
            {
                double angle = (double)i / n * (2.0 * Math.PI);
                double ux, uy, reach;
                // Planar pictures rotate the surface point into picture space and scale reach by
                // its radius. Example: radius 50 with max surface 100 and cutout 1 gives reach
                // 0.25, so lower ground samples nearer the centre.
                if (planarPicture)
                {
                    double sr = body.SurfaceRadiusAt(angle);
                    double wx = Math.Cos(angle) * sr, wy = Math.Sin(angle) * sr;
                    double vc = Math.Cos(-orient), vs = Math.Sin(-orient);
                    ux = wx * vc - wy * vs;
                    uy = wx * vs + wy * vc;
                    double outerR = Math.Sqrt(ux * ux + uy * uy);
                    if (outerR < 1e-9)
                    {
                        MarkHole(rgb, i);
                        MarkHole(iceMask, i);
                        continue;
                    }
                    ux /= outerR;
                    uy /= outerR;
                    reach = safeReach * outerR / maxSurface;
                }
                else
                {
                    // Non-planar pictures use only the direction, so every angle samples at the
                    // same reach.
                    double local = angle - orient;
                    ux = Math.Cos(local);
                    uy = Math.Sin(local);
                    reach = safeReach;
                }
                if (SampleTaps(img, w, h, ux, uy, reach, RimTaps, rgb, i, true, out double iceFrac))
                {
                    anySampled = true;
                    icePerSample[i] = iceFrac;
                    if (iceFrac > 0) anyIce = true;
                }
                // A failed deep read is marked as a hole in iceMask so FillHoles can take the
                // value from its neighbours.
                if (!SampleTaps(img, w, h, ux, uy, reach, DeepTaps, iceMask, i, false, out _))
                    MarkHole(iceMask, i);
            }
            // If no angle produced a rim sample, the ring is abandoned and null is cached.
            if (!anySampled) return null;
            // Holes are filled before any smoothing so the -1 markers never enter the averages.
            GroundAlbedo.FillHoles(rgb);
            GroundAlbedo.FillHoles(iceMask);
            if (anyIce) GroundAlbedo.SmoothScalarRing(icePerSample, 4, 2);
            GroundAlbedo.SmoothRing(iceMask, 6, 2);
            GroundAlbedo.CorrectRing(rgb, iceMask, rgb);
            GroundAlbedo.SmoothRing(rgb, 2, 1);
            double brightness = body.Appearance.GroundBrightness;
            // Non-finite, zero or negative brightness falls back to 1; brightness is applied in
            // linear space before sRGB conversion.
            if (!double.IsFinite(brightness) || brightness <= 0.0) brightness = 1.0;
            var colors = new Color[n];
            float[]? ice = anyIce ? new float[n] : null;
            for (int i = 0; i < n; i++)
            {
                var color = new Color(
                    (float)GroundAlbedo.LinearToSrgb(rgb[i * 3] * brightness),
                    (float)GroundAlbedo.LinearToSrgb(rgb[i * 3 + 1] * brightness),
                    (float)GroundAlbedo.LinearToSrgb(rgb[i * 3 + 2] * brightness));
                if (ice != null)
                {
                    float weight = (float)icePerSample[i];
                    ice[i] = weight;
                    // A full frost weight of 1 moves the color 85% of the way to IceTint.
                    if (weight > 0f) color = color.Lerp(IceTint, weight * 0.85f);
                }
                colors[i] = color;
            }
            return new Entry { Colors = colors, Ice = ice };
        }
    }

    /// <summary>
    /// Reads up to five taps along the ray at the given fractions of <paramref name="reach"/>.
    /// With <paramref name="outerPriority"/>, an icy outermost tap wins; otherwise the
    /// median-luminance tap is used (the darker one of two). Reports the ice fraction across
    /// the taps that could be read; false when nothing could be sampled.
    /// </summary>
    private static bool SampleTaps(Image img, int w, int h, double ux, double uy, double reach,
                                   double[] taps, double[] outRgb, int i, bool outerPriority, out double iceFraction)
    {
        // Fixed five-slot buffers, so any tap fractions beyond the fifth are ignored.
        Span<double> tr = stackalloc double[5];
        Span<double> tg = stackalloc double[5];
        Span<double> tb = stackalloc double[5];
        Span<double> tl = stackalloc double[5];
        int taken = 0, ice = 0;
        bool outerIce = false;
        foreach (double p in taps)
        {
            if (taken >= 5) break;
            // Unreadable taps are skipped without using a slot, so slot 0 is the outermost
            // readable tap, not necessarily the first fraction.
            if (!TrySample(img, w, h, ux, uy, reach * p, out double r, out double g, out double b)) continue;
            tr[taken] = r; tg[taken] = g; tb[taken] = b;
            tl[taken] = GroundAlbedo.Luminance(r, g, b);
            if (GroundAlbedo.IsIceColor(GroundAlbedo.LinearToSrgb(r),
                                        GroundAlbedo.LinearToSrgb(g),
                                        GroundAlbedo.LinearToSrgb(b)))
            { if (taken == 0) outerIce = true; ice++; }
            taken++;
        }
        iceFraction = taken > 0 ? (double)ice / taken : 0.0;
        // An icy outer tap is used directly, and its ice fraction is raised to at least 0.85.
        if (outerPriority && outerIce)
        {
            outRgb[i * 3] = tr[0]; outRgb[i * 3 + 1] = tg[0]; outRgb[i * 3 + 2] = tb[0];
            iceFraction = Math.Max(iceFraction, 0.85);
            return true;
        }
        if (taken == 0)
        {
            // No tap was readable: walk further inward until a sample lands.
            for (double p = taps[^1] - 0.04; p > 0.3; p -= 0.04)
            {
                // For the deep taps the walk tries 0.76, 0.72 and so on down to just above 0.3 of
                // reach; iceFraction stays 0 on this path.
                if (TrySample(img, w, h, ux, uy, reach * p, out double r, out double g, out double b))
                { outRgb[i * 3] = r; outRgb[i * 3 + 1] = g; outRgb[i * 3 + 2] = b; return true; }
            }
            MarkHole(outRgb, i);
            return false;
        }
        int pick = 0;
        // Two taps: the darker one is used, and a tie picks the second.
        if (taken == 2) pick = tl[0] < tl[1] ? 0 : 1;
        else if (taken >= 3)
        {
            double l0 = tl[0], l1 = tl[1], l2 = tl[2];
            // Takes the median luminance of the first three taps, so the fourth rim tap only
            // counts toward the ice fraction. Example: luminances 0.2, 0.5, 0.3 pick index 2.
            pick = l0 <= l1 ? (l1 <= l2 ? 1 : (l0 <= l2 ? 2 : 0))
                            : (l0 <= l2 ? 0 : (l1 <= l2 ? 2 : 1));
        }
        outRgb[i * 3] = tr[pick]; outRgb[i * 3 + 1] = tg[pick]; outRgb[i * 3 + 2] = tb[pick];
        return true;
    }

    /// <summary>Samples linear RGB at [0.5+ux*r, 0.5+uy*r] * image size; false when the point
    /// leaves the image or its alpha is below the sampling threshold.</summary>
    private static bool TrySample(Image img, int w, int h, double ux, double uy, double uvRadius,
                                  out double r, out double g, out double b)
    {
        // Example: ux = 1, uvRadius = 0.5, w = 1024 gives px = 1024, which is out of bounds and
        // rejected.
        int px = (int)((0.5 + ux * uvRadius) * w);
        int py = (int)((0.5 + uy * uvRadius) * h);
        r = g = b = 0.0;
        if (px < 0 || py < 0 || px >= w || py >= h) return false;
        Color c = img.GetPixel(px, py);
        if (c.A < MinSampleAlpha) return false;
        // Channels are converted to linear so luminance and smoothing work on linear values; Build
        // converts back to sRGB at the end.
        r = GroundAlbedo.SrgbToLinear(c.R);
        g = GroundAlbedo.SrgbToLinear(c.G);
        b = GroundAlbedo.SrgbToLinear(c.B);
        return true;
    }

    private static void MarkHole(double[] rgb, int i)
    {
        rgb[i * 3] = -1.0; // sentinel: negative means "no sample here" (fill from neighbours)
        rgb[i * 3 + 1] = -1.0;
        rgb[i * 3 + 2] = -1.0;
    }
}
