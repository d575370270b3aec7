/*
 * Shades ice giants point by point and builds the per-body data for sulfur worlds. IceGiant reads
 * prepared IceData from the context. It tilts the sample into a banded frame and swirls longitude
 * and latitude around each storm. From the swirled point it derives a band coordinate, then layers
 * palette mixes over it: bands, poles, haze, streaks, detail gated by pixel size, and storm ovals.
 * PrepareSulfur draws a SulfurWorld from seeded numbers and must store it in c.Data before calling
 * Quantile, because the four Sulfur*Field functions cast c.Data back. It then scatters vents and
 * uses Tangent, TurnFlow and TooClose to orient them and to move vents that crowd an earlier one.
 */
using System;

namespace GarleZa.Core.Bodies;

public static partial class PlanetArtBaker
{
    // --------------------------------------------------------------- ice giants

    private static Rgb IceGiant(Context c, float x, float y, float z)
    {
        var ice = (IceData)c.Data;
        Rgb[] pal = c.Palette;
        // Near 0 at the limb and 1 once Facing reaches 0.5, so the detail layers below that
        // multiply by it fade out towards the edge of the disc.
        float facing = SmoothStep(0.05f, 0.5f, Facing(c, z));

        // Tilt the band axis, then read longitude/latitude in the tilted frame.
        float tiltedY = y * ice.PitchCos + z * ice.PitchSin;
        float tiltedZ = z * ice.PitchCos - y * ice.PitchSin;
        float lon = MathF.Atan2(x, tiltedZ);
        // The clamp stops rounding from pushing tiltedY past ±1, where Asin would return NaN.
        float lat = MathF.Asin(Math.Clamp(tiltedY, -1f, 1f));

        // Storms swirl the coordinates around their centres.
        for (int k = 0; k < ice.SpotCount; k++)
        {
            ref GasStorm spot = ref ice.Spots[k];
            // Scaling by CosLat turns the longitude gap into distance on the surface, and dividing
            // by A and B makes the storm an ellipse of unit radius.
            float dx = WrapLongitude(c, lon - spot.Lon) * spot.CosLat / spot.A;
            float dy = (lat - spot.Lat) / spot.B;
            float d2 = dx * dx + dy * dy;
            // Points at d2 ≥ 7 are left untouched, so each storm only costs work near its centre.
            if (d2 >= 7f) continue;
            // The angle is largest at the centre and falls off as exp(-0.7·d2). The Max with zero
            // clips it to nothing once the exponential drops below SwirlCutoff.
            float angle = spot.Swirl * MathF.Max(0f, MathF.Exp(-d2 * 0.7f) - SwirlCutoff) * SwirlNormal;
            float cos = MathF.Cos(angle);
            float sin = MathF.Sin(angle);
            // Rotates (dx, dy) and undoes the scaling. Later storms therefore see coordinates
            // already swirled by earlier ones, and the storm-oval loop further down also works on
            // these swirled values.
            lon = spot.Lon + (dx * cos - dy * sin) * spot.A / spot.CosLat;
            lat = spot.Lat + (dx * sin + dy * cos) * spot.B;
        }

        // Rebuilds a unit vector from the swirled lon/lat, so every noise sample below follows the
        // swirl.
        float cosLat = MathF.Cos(lat);
        float nx = cosLat * MathF.Sin(lon);
        float ny = MathF.Sin(lat);
        float nz = cosLat * MathF.Cos(lon);

        // Band latitude, wobbled by broad noise and calmed towards the poles.
        float broad = Fbm(nx * 1.6f + c.Ox(0), ny * 6f + c.Oy(0), nz * 1.6f + c.Oz(0), c.OctavesFor(1.6f, 6), 0.5f);
        // Stays 1 until |lat|/HalfPi reaches 0.6, then falls to 1 − TitanSeaDepth at the pole,
        // damping the wobble there.
        float calm = 1f - TitanSeaDepth * SmoothStep(0.6f, 1f, MathF.Abs(lat) / HalfPi);
        float grain = Fbm(nx * 9f + c.Ox(26), ny * GrainCoarseFrequency + c.Oy(26), nz * 9f + c.Oz(26), 3, 0.5f);
        // Regime 1 gets a stronger broad wobble (0.14 against 0.11), and Turbulence scales the
        // whole offset before the sum is normalised by HalfPi.
        float band = (lat + (0.3f + c.Turbulence) * ((ice.Regime == 1 ? 0.14f : 0.11f) * broad + 0.055f * grain) * calm
            + 0.11f * Noise(nx * 2f + c.Ox(31), ny * 3f + c.Oy(31), nz * 2f + c.Oz(31)) * calm) / HalfPi;

        // Streak coordinates: the normal twisted slightly about the spin axis.
        float twist = Noise(nx * 2.4f + c.Ox(IceLineaMaximum), ny * 2.5f + c.Oy(IceLineaMaximum), nz * 2.4f + c.Oz(IceLineaMaximum)) * TitanShallowLift;
        float twistCos = MathF.Cos(twist);
        float twistSin = MathF.Sin(twist);
        float sx = nx * twistCos + nz * twistSin;
        float sz = nz * twistCos - nx * twistSin;

        float meander = Fbm(nx * 1.5f + c.Ox(MinimumEquirectWidth), ny * CycloneTwistFade + c.Oy(MinimumEquirectWidth), nz * 1.5f + c.Oz(MinimumEquirectWidth), 2, 0.5f) * 1.6f * calm;
        float harmonics = 0f;
        // Only entries 1 to 3 of Amplitude, Frequency and Phase are read here. The meander phase
        // shift grows with k: 1.3, 1.8 and 2.3.
        for (int k = 1; k < 4; k++)
        {
            harmonics += ice.Amplitude[k] * MathF.Sin(band * MathF.PI * ice.Frequency[k] + ice.Phase[k] + (0.8f + 0.5f * k) * meander);
        }

        float layout = ice.Layout.Sample(band + 0.025f * meander, out float edge, out _, out _, out _);
        // Dividing by AmplitudeSum keeps the harmonic term on a fixed scale whatever amplitudes
        // were drawn.
        float tone = 0.5f + 0.5f * (IceLayoutShare * layout / 0.65f + TitanHemisphereContrast * harmonics / ice.AmplitudeSum) + 0.05f * broad;
        tone = Saturate(tone);
        // A larger Sharpness widens the ramp and so softens the band edges. For example, Sharpness
        // 0.2 gives halfWidth 0.5 and a ramp over the full 0 to 1.
        float halfWidth = 0.5f * (0.8f + ice.Sharpness);
        float bandMix = SmoothStep(0.5f - halfWidth, 0.5f + halfWidth, tone);
        // With t = 0.5 this averages the band mix with a polar term that rises from 0 to 0.6 as
        // |band| goes from 0.55 to 0.95.
        bandMix = Lerp(0.6f * SmoothStep(0.55f, 0.95f, MathF.Abs(band)), bandMix, 0.5f);
        float contrast = (0.5f + 0.9f * c.Bands) * ice.Contrast * (0.5f + 0.5f * ice.Vivid);
        Rgb col = Rgb.Mix(pal[0], pal[1], Saturate(bandMix * contrast));
        // Squaring weights the pal[2] belt tint towards where bandMix is low.
        float belt = (1f - bandMix) * (1f - bandMix);
        col = Rgb.Mix(col, pal[2] * TitanStretch, (ice.Regime == 1 ? 0.6f : 0.4f) * belt * (0.3f + 0.7f * c.Bands) * (0.4f + 0.6f * ice.Vivid));
        if (ice.EquatorDark > 0f)
        {
            // A Gaussian dark strip around band 0 whose width is EquatorWidth, skipped entirely
            // when EquatorDark is not positive.
            float eq = band / ice.EquatorWidth;
            col = Rgb.Mix(col, pal[1] * PolarCalmStart, ice.EquatorDark * ice.Vivid * MathF.Exp(-eq * eq));
        }
        // Shifts colour oppositely in the two hemispheres. For example, Warm 0.1 at band 0.5
        // scales R by 1.05 and B by 0.95.
        col = new Rgb(col.R * (1f + ice.Warm * band), col.G, col.B * (1f - ice.Warm * band));
        // The sign of edge picks pal[2] or pal[4], and its magnitude sets a weight of at most 12%
        // per unit.
        col = Rgb.Mix(col, edge > 0f ? pal[2] : pal[4], MathF.Abs(edge) * 0.12f);
        // Layout measured against half its PeakTone and clamped to ±1. Positive values pull
        // towards a pal[1]/pal[2] mix, negative ones towards a lightened pal[0]/pal[3] mix at 85%
        // strength.
        float layoutTone = Math.Clamp(layout / (0.5f * ice.Layout.PeakTone), -1f, 1f);
        float layoutStrength = (0.45f + 0.3f * c.Bands) * (0.6f + 0.4f * ice.BandFade) * calm;
        col = layoutTone > 0f
            ? Rgb.Mix(col, Rgb.Mix(pal[1], pal[2], 0.8f), layoutTone * layoutStrength)
            : Rgb.Mix(col, Rgb.Mix(pal[0], pal[3], TitanSeaDepth).Lighter(0.1f), -layoutTone * layoutStrength * 0.85f);

        // Polar regions.
        float absBand = MathF.Abs(band);
        // Kind 0 is a cap fading in from PolarStart − 0.1, kind 1 adds a collar at PolarStart
        // before the cap, and kind 3 is a pal[2] tint. Any other kind gets a fixed narrow cap from
        // |band| 0.88.
        if (ice.PolarKind == 0)
        {
            col = Rgb.Mix(col, pal[4], SmoothStep(ice.PolarStart - 0.1f, CycloneTwistFade, absBand) * ice.PolarStrength);
        }
        else if (ice.PolarKind == 1)
        {
            // A Gaussian in |band| centred on PolarStart, giving a ring around the cap rather than
            // a filled disc.
            float collar = MathF.Exp(-(absBand - ice.PolarStart) * (absBand - ice.PolarStart) / WispMaximumPixel);
            col = Rgb.Mix(col, pal[1] * 0.8f, collar * TitanSeaDepth * (0.4f + ice.Vivid));
            col = Rgb.Mix(col, pal[4], SmoothStep(ice.PolarStart, CycloneTwistFade, absBand) * ice.PolarStrength);
        }
        else if (ice.PolarKind == 3)
        {
            col = Rgb.Mix(col, pal[2] * 1.35f, SmoothStep(ice.PolarStart, 1.25f, absBand) * (0.3f + 0.4f * ice.PolarStrength));
        }
        else
        {
            col = Rgb.Mix(col, pal[4], SmoothStep(0.88f, 1f, absBand) * TitanSeaDepth);
        }

        // Tilt brightens one hemisphere and darkens the other linearly in band.
        col *= 1f + ice.Tilt * band;
        // The sign of Zonal picks which hemisphere whitens towards pal[4], and its magnitude sets
        // the strength.
        col = Rgb.Mix(col, pal[4], MathF.Abs(ice.Zonal) * SmoothStep(-0.35f, 1f, band * MathF.Sign(ice.Zonal)));
        // Methane cools the colour: red drops 10% and blue rises 6% per unit.
        col = new Rgb(col.R * (1f - 0.1f * ice.Methane), col.G, col.B * (1f + 0.06f * ice.Methane));

        // Haze, mottling and soft patches.
        float haze = StretchedFbm(nx, ny, nz, CityMinimumCellPx, 14f, c.Ox(1), c.Oy(1), c.Oz(1), c.OctavesFor(14f, 3), 0.45f);
        // The 0.4 floor keeps some haze variation even at the limb.
        col *= 1f + ice.Haze * haze * (0.4f + 0.6f * facing);
        float mottle = Fbm(nx * ice.MottleFreq + c.Ox(3), ny * ice.MottleFreq * 1.8f + c.Oy(3), nz * ice.MottleFreq + c.Oz(3), c.OctavesFor(ice.MottleFreq, 6), 0.5f);
        col *= 1f + ice.MottleAmp * mottle * facing;
        float patches = Fbm(nx * 2.6f + c.Ox(25), ny * 4.5f + c.Oy(25), nz * 2.6f + c.Oz(25), 3, 0.5f);
        col = Rgb.Mix(col * (1f + 0.07f * patches), pal[3], 0.06f * SmoothStep(0.1f, 0.6f, patches) * facing);

        // Cirrus streaks inside the latitude windows.
        int streakOctaves = c.OctavesFor(ice.StreakLat, 5);
        float streaks = StretchedFbm(sx, ny, sz, ice.StreakLon, ice.StreakLat, c.Ox(2), c.Oy(2), c.Oz(2), streakOctaves, 0.42f);
        // Takes the maximum over the latitude windows, not the sum, so overlapping windows never
        // stack above the strongest one.
        float window = 0f;
        for (int k = 0; k < ice.WindowCount; k++)
        {
            float t = (band - ice.Windows[k].Lat) / ice.Windows[k].Width;
            window = MathF.Max(window, MathF.Exp(-t * t) * ice.Windows[k].Strength);
        }
        float cirrus = (0.1f + 0.8f * c.Storms) * (0.3f + 0.7f * ice.CirrusAmount);
        float fineStreaks = StretchedFbm(sx, ny, sz, ice.StreakLon * 2.5f, ice.StreakLat * 3.4f, c.Ox(18), c.Oy(18), c.Oz(18), c.OctavesFor(ice.StreakLat * 3.4f, 3), 0.5f);
        float streakMask = SmoothStep(TitanCoastDetail, 0.6f, streaks + 0.22f * fineStreaks);
        col = Rgb.Mix(col, pal[3], streakMask * (IceLayoutShare + 0.5f * fineStreaks) * window * cirrus * (0.3f + 0.7f * facing));
        // Ripples are added in every regime except 0. Cells follow only in regimes 3 (full weight)
        // and 5 (half weight).
        if (ice.Regime != 0)
        {
            float ripples = StretchedFbm(sx, ny, sz, 4f, 36f, c.Ox(5), c.Oy(5), c.Oz(5), 2, 0.5f);
            col = Rgb.Mix(col, pal[3], SmoothStep(TitanHemisphereContrast, 0.6f, ripples) * 0.07f * cirrus * facing);
        }
        if (ice.Regime == 3 || ice.Regime == 5)
        {
            var (nearest, second) = Worley(nx * ice.CellFreq * 0.55f + c.Ox(8), ny * ice.CellFreq * 2.4f + c.Oy(8), nz * ice.CellFreq * 0.55f + c.Oz(8), c.SeedFor(5));
            // Brightest near a cell centre (small nearest) and reduced near borders, where second
            // − nearest is small.
            float cell = SmoothStep(0.95f, 0.2f, nearest) - 0.3f * SmoothStep(0f, 0.3f, second - nearest);
            float weight = ice.Regime == 3 ? 1f : 0.5f;
            col *= 1f + 0.1f * weight * cell * (0.4f + 0.6f * facing);
            col = Rgb.Mix(col, pal[3], SmoothStep(TitanSeaDepth, 0.8f, cell) * 0.09f * weight * facing);
        }
        float net = StretchedFbm(sx, ny, sz, ice.NetLon, ice.NetLat, c.Ox(6), c.Oy(6), c.Oz(6), c.OctavesFor(ice.NetLat, 3), 0.5f);
        // Fades towards the poles by 1 − 0.7·band², keeping 30% at |band| = 1.
        float netMask = SmoothStep(0.12f, 0.5f, net) * (1f - 0.7f * absBand * absBand) * ice.NetDensity;
        col = Rgb.Mix(col, pal[3], netMask * (0.12f + LavaLimb * c.Storms) * (0.3f + 0.7f * facing));
        if (c.Pixel < 0.005f)
        {
            float fine = StretchedFbm(nx, ny, nz, 14f, 50f, c.Ox(7), c.Oy(7), c.Oz(7), c.OctavesFor(60f, 2), 0.5f);
            col *= 1f + 0.03f * fine * facing;
        }

        // Detail that only shows once a pixel is small enough.
        float variation = 0.3f + 0.9f * SmoothStep(-0.3f, 0.4f, Fbm(nx * 9f + c.Ox(22), ny * 15f + c.Oy(22), nz * 9f + c.Oz(22), 3, 0.5f));
        if (c.Pixel < 0.014285714f)
        {
            float warp = Fbm(nx * 5f + c.Ox(20), ny * 9f + c.Oy(20), nz * 5f + c.Oz(20), 3, 0.5f);
            float eddies = Fbm(nx * 22f + CycloneTwistFade * warp + c.Ox(21), ny * 34f + c.Oy(21), nz * 22f + CycloneTwistFade * warp + c.Oz(21), c.OctavesFor(22f, 4), 0.5f);
            // Ramps from 0 at the entry threshold to 1 at the smaller pixel size, so the layer
            // appears smoothly rather than popping in.
            float fade = SmoothStep(0.014285714f, 0.0057142857f, c.Pixel);
            col *= 1f + 0.07f * variation * eddies * facing * fade;
            col = Rgb.Mix(col, pal[3], SmoothStep(TitanHemisphereContrast, 0.6f, eddies + TitanSeaDepth * (variation - 0.7f)) * 0.07f * facing * fade);
        }
        if (c.Pixel < 0.008333334f)
        {
            float warp = Fbm(nx * 4f + c.Ox(28), ny * 7f + c.Oy(28), nz * 4f + c.Oz(28), 2, 0.5f);
            float billows = Fbm(nx * 10f + FrostReachSwing * warp + c.Ox(29), ny * 15f + 0.5f * warp + c.Oy(29), nz * 10f + FrostReachSwing * warp + c.Oz(29), c.OctavesFor(10f, 4), 0.55f);
            float fade = SmoothStep(0.008333334f, 0.0033333336f, c.Pixel);
            col *= 1f + 0.12f * billows * fade * (0.4f + 0.6f * variation) * facing;
            col = Rgb.Mix(col, Rgb.Mix(pal[0], pal[3], 0.5f + 0.5f * billows), 0.1f * fade * facing);
        }
        // The deep layer is nested inside this branch, so it runs only when the pixel is below
        // both limits.
        if (c.Pixel < IceMicroMaximumPixel)
        {
            float microWarp = Fbm(nx * 14f + c.Ox(19), ny * 30f + c.Oy(19), nz * 14f + c.Oz(19), c.OctavesFor(14f, 3), 0.5f);
            float microBands = MathF.Sin(band * MathF.PI * ice.MicroBands + ice.MicroPhase + 9f * microWarp);
            float microGrain = Fbm(nx * 40f + c.Ox(17), ny * 52f + c.Oy(17), nz * 40f + c.Oz(17), c.OctavesFor(40f, 3), 0.5f);
            float microStreaks = StretchedFbm(sx + 0.012f * microGrain, ny, sz + 0.012f * microGrain, 12f, 130f, c.Ox(16), c.Oy(16), c.Oz(16), c.OctavesFor(130f, 2), 0.5f);
            col *= 1f + (0.014f * microBands + 0.03f * microGrain * variation + TerraShelfSoftness * microStreaks * (CycloneTwistFade - variation)) * facing;
            col = Rgb.Mix(col, pal[3], SmoothStep(TitanHemisphereContrast, 0.6f, microStreaks) * window * cirrus * TitanCoastDetail * facing);
            if (c.Pixel < IceDeepMaximumPixel)
            {
                float deepGrain = Fbm(nx * 150f + c.Ox(16), ny * 190f + c.Oy(16), nz * 150f + c.Oz(16), c.OctavesFor(150f, 3), 0.5f);
                float deepStreaks = StretchedFbm(sx + WispMaximumPixel * deepGrain, ny, sz + WispMaximumPixel * deepGrain, 40f, 420f, c.Ox(17), c.Oy(17), c.Oz(17), c.OctavesFor(420f, 2), 0.5f);
                // Five times the micro band count, with phases also driven by microWarp and
                // microGrain, so the fine bands do not line up with the coarser ones.
                float deepBands = MathF.Sin(band * MathF.PI * ice.MicroBands * 5f + 2f * ice.MicroPhase + 9f * microWarp + 3f * microGrain);
                col *= 1f + (0.07f * deepGrain * variation + 0.02f * deepStreaks + WispMaximumPixel * deepBands) * facing;
                col = Rgb.Mix(col, pal[3], SmoothStep(0.3f, 0.65f, deepStreaks + 0.3f * deepGrain) * (0.03f + TitanCoastDetail * window) * facing);
            }
        }

        // Storm ovals and the pale companion trailing the great ones.
        for (int k = 0; k < ice.SpotCount; k++)
        {
            ref GasStorm storm = ref ice.Spots[k];
            float dx = WrapLongitude(c, lon - storm.Lon) * storm.CosLat / storm.A;
            float dy = (lat - storm.Lat) / storm.B;
            float dist = MathF.Sqrt(dx * dx + dy * dy);
            if (dist > 6f) continue;
            // Roughens the distance with noise beyond 0.3, so oval outlines look ragged instead of
            // perfectly elliptical.
            dist *= 1f + 0.24f * variation * SmoothStep(0.3f, GiantCellFrequency, dist) * (Fbm(nx * 12f + c.Ox(23), ny * 16f + c.Oy(23), nz * 12f + c.Oz(23), 3, 0.5f) + 0.4f);
            if (dist < 2.4f)
            {
                // Gives a two-armed pattern whose winding direction follows the sign of Swirl.
                float spiral = MathF.Sin(MathF.Atan2(dy, dx) * 2f + dist * 4f * MathF.Sign(storm.Swirl));
                Rgb stormColour = storm.Colour * (0.92f + TitanCoastDetail * haze + 0.07f * spiral * SmoothStep(FrostReachSwing, 0.2f, dist));
                col = Rgb.Mix(col, stormColour, Lerp(0.5f, SmoothStep(2.4f, 0.1f, dist), MathF.Exp(-dist * dist * 0.7f)) * storm.Strength * (storm.White ? 1f : 0.85f));
                // Non-white storms mix at 85% strength and get an extra pal[2] rim between
                // distances 1.2 and 2.4.
                if (!storm.White)
                {
                    col = Rgb.Mix(col, pal[2], SmoothStep(2.4f, 1.2f, dist) * 0.12f * storm.Strength);
                }
            }
            if (!storm.White && storm.Great)
            {
                // Only great dark storms get the companion. side puts it towards the pole of the
                // storm's hemisphere (dy offset ±1.7), and cx centres it at dx = −1.75.
                float side = storm.Lat >= 0f ? 1f : -1f;
                float cx = dx * 0.4f + 0.7f;
                float cy = dy - side * 1.7f;
                // Stretched along longitude (0.4 and 0.5 factors) and narrow in latitude (factor
                // 5). It fades out between distances 3.5 and 6.
                float companion = MathF.Exp(-(cx * cx * 0.5f + cy * cy * 5f));
                companion *= (0.55f + 0.45f * SmoothStep(-0.2f, 0.5f, streaks)) * SmoothStep(6f, 3.5f, dist);
                col = Rgb.Mix(col, pal[3], companion * ice.CompanionStrength * storm.Strength);
            }
        }

        // (1 − Facing)² concentrates the rim haze at the limb.
        col = Rgb.Mix(col, pal[4].Lighter(0.1f), ice.RimHaze * (1f - Facing(c, z)) * (1f - Facing(c, z)));
        // Stronger rim haze reduces limb darkening by 1.5 times its value.
        return (col * Limb(c, z, ice.Limb * (1f - 1.5f * ice.RimHaze))).Clamped();
    }

    // --------------------------------------------------------------- sulfur worlds

    private static float SulfurMountainField(Context c, float x, float y, float z)
    {
        // The four fields share the three world offsets in different orders, so they sample
        // unrelated parts of the noise.
        var world = (SulfurWorld)c.Data;
        return Fbm(x * 1.7f + world.Ox, y * 1.7f + world.Oy, z * 1.7f + world.Oz, 3, 0.5f);
    }

    private static float SulfurFrostField(Context c, float x, float y, float z)
    {
        var world = (SulfurWorld)c.Data;
        // Subtracting TitanHemisphereContrast·y² lowers the frost field as |y| approaches 1.
        return Fbm(x * world.FrostFreq + world.Oy, y * world.FrostFreq + world.Oz, z * world.FrostFreq + world.Ox, 4, 0.5f) - TitanHemisphereContrast * y * y;
    }

    private static float SulfurBasaltField(Context c, float x, float y, float z)
    {
        var world = (SulfurWorld)c.Data;
        return Fbm(x * 1.25f + world.Oz, y * 1.25f + world.Ox, z * 1.25f + world.Oy, 3, 0.5f);
    }

    private static float SulfurRedField(Context c, float x, float y, float z)
    {
        var world = (SulfurWorld)c.Data;
        // The extra +9 and −5 shifts separate this field from SulfurMountainField, which otherwise
        // uses the same frequency and offsets.
        return Fbm(x * 1.7f + world.Oy + 9f, y * 1.7f + world.Oz, z * 1.7f + world.Ox - 5f, 3, 0.5f);
    }

    private static void PrepareSulfur(Context c)
    {
        // Vents draw from their own stream, so draws on seed do not move vent positions.
        uint ventSeed = c.SeedFor(17);
        var world = new SulfurWorld();
        uint seed = c.SeedFor(46);
        float tintPick = Draw(ref seed);
        // TintAmount below is non-zero only when tintPick is under PolarCalmStart, so the last
        // branch, the palette colour, always gets amount 0.
        world.Tint = tintPick < 0.3f ? new Rgb(TitanDeepShade, 0.46f, TitanShallowLift)
            : tintPick < 0.5f ? new Rgb(PolarCalmStart, 0.62f, 0.26f)
            : tintPick < 0.65f ? new Rgb(PolarMergeStart, 0.92f, 0.86f)
            : tintPick < PolarCalmStart ? new Rgb(0.7f, 0.42f, LavaLimb)
            : c.Palette[0];
        world.TintAmount = tintPick < PolarCalmStart ? Draw(ref seed, 0.3f, 0.65f) : 0f;
        world.FrostFreq = Draw(ref seed, GiantCellFrequency, CityDistrictsPerRadius);
        world.MottleFreq = Draw(ref seed, 1.8f, CityMinimumCellPx);
        world.Warm = Draw(ref seed, 0.2f, 0.6f);
        world.Ox = Draw(ref seed) * 64f;
        world.Oy = Draw(ref seed) * 64f;
        world.Oz = Draw(ref seed) * 64f;
        RandomDirection(ref seed, 0.4f, out world.StreakX, out world.StreakY, out world.StreakZ);

        // Surface style: shares of frost, basalt, red deposits and mountains, and vent abundance.
        float style = Draw(ref seed);
        float frostShare, basaltShare, redShare, ventScale, ringFrost, mountainShare;
        if (style < 0.3f)
        {
            frostShare = Draw(ref seed, TitanHemisphereContrast, 0.45f);
            basaltShare = Draw(ref seed, CloudyMeanderAmplitude, 0.12f);
            redShare = Draw(ref seed, 0.05f, 0.15f);
            ventScale = 1f;
            ringFrost = Draw(ref seed, 0f, 0.4f);
            mountainShare = Draw(ref seed, TitanCoastDetail, TitanHemisphereContrast);
        }
        else if (style < 0.55f)
        {
            frostShare = Draw(ref seed, 0.03f, 0.12f);
            basaltShare = Draw(ref seed, LavaLimb, 0.5f);
            redShare = Draw(ref seed, 0.05f, 0.2f);
            ventScale = 1.5f;
            ringFrost = Draw(ref seed, 0.3f, 0.8f);
            mountainShare = Draw(ref seed, 0f, 0.1f);
        }
        else if (style < PolarCalmStart)
        {
            frostShare = Draw(ref seed, 0.4f, 0.65f);
            basaltShare = Draw(ref seed, 0f, TitanCoastDetail);
            redShare = Draw(ref seed, 0f, 0.1f);
            ventScale = 0.7f;
            ringFrost = Draw(ref seed, 0f, 0.3f);
            mountainShare = Draw(ref seed, 0.2f, 0.4f);
        }
        else
        {
            frostShare = Draw(ref seed, 0.05f, 0.2f);
            basaltShare = Draw(ref seed, 0.05f, 0.2f);
            redShare = Draw(ref seed, 0.3f, 0.5f);
            ventScale = FrostReachSwing;
            ringFrost = Draw(ref seed, 0.2f, 0.6f);
            mountainShare = Draw(ref seed, 0.05f, 0.2f);
        }
        world.FrostBias = 0f;
        world.MountainShare = mountainShare;
        world.RingFrost = ringFrost;
        world.VentScale = ventScale;
        // Must come before the Quantile calls, because the field functions read c.Data.
        c.Data = world;
        // A share at or below WispMaximumPixel gives level 9, which disables the feature.
        // Otherwise Quantile receives 1 − share; for example, share 0.3 passes 0.7.
        world.MountainLevel = mountainShare > WispMaximumPixel ? Quantile(c, SulfurMountainField, 1f - mountainShare) : 9f;
        // Frost alone always gets a quantile level, with no share cut-off.
        world.FrostLevel = Quantile(c, SulfurFrostField, 1f - frostShare);
        world.BasaltLevel = basaltShare > WispMaximumPixel ? Quantile(c, SulfurBasaltField, 1f - basaltShare) : 9f;
        world.RedLevel = redShare > WispMaximumPixel ? Quantile(c, SulfurRedField, 1f - redShare) : 9f;

        // Vents: uniformly spread over the sphere, a few of the first ones giant.
        int count = (int)MathF.Round(c.Volcanoes * 40f * 0.6f * ventScale);
        c.Vents = new Vent[count];
        c.VentCount = count;
        for (int index = 0; index < count; index++)
        {
            ventSeed = Next(ventSeed);
            // Uniform y in [−1, 1] with a uniform azimuth spreads points evenly by area over the
            // sphere.
            float vy = Unit(ventSeed) * 2f - 1f;
            ventSeed = Next(ventSeed);
            float azimuth = Unit(ventSeed) * MathF.Tau;
            // The Max guards against rounding making 1 − y² slightly negative before Sqrt.
            float ring = MathF.Sqrt(MathF.Max(0f, 1f - vy * vy));
            float vx = MathF.Cos(azimuth) * ring;
            float vz = MathF.Sin(azimuth) * ring;
            ventSeed = Next(ventSeed);
            float size = Unit(ventSeed);
            // Squaring biases vents towards small sizes: radius runs from 0.012 up to about 0.058.
            float radius = 0.012f + 0.045999996f * size * size;
            ventSeed = Next(ventSeed);
            float kind = Unit(ventSeed);
            // kind below ringChance makes a ring vent with a ring 4 to 8 radii wide. The next
            // TitanShallowLift-wide slice makes a halo vent, and the rest are plain.
            float ringChance = 0.06f + TerraRidgeShare * c.Volcanoes;
            ventSeed = Next(ventSeed);
            float ringSpread = Unit(ventSeed);
            var vent = new Vent
            {
                X = vx,
                Y = vy,
                Z = vz,
                Radius = radius,
                Ring = kind < ringChance ? radius * (4f + 4f * ringSpread) : 0f,
                Halo = kind >= ringChance && kind < ringChance + TitanShallowLift,
                Phase = Draw(ref ventSeed) * 40f,
            };
            // Up to the first three vents may become giant, each with a 70% chance. These draws
            // use the body seed, so the vent stream is not shifted.
            if (index < 3 && Draw(ref seed) < 0.7f)
            {
                vent.Radius = Draw(ref seed, 0.07f, 0.13f);
                vent.Giant = true;
                vent.Ring = 0f;
            }

            // Two flow directions in the tangent plane.
            Tangent(vent.X, vent.Y, vent.Z, ref ventSeed, out vent.F1X, out vent.F1Y, out vent.F1Z);
            float flowAngle = Draw(ref ventSeed, 0.7f, 2.5f);
            float cos = MathF.Cos(flowAngle);
            float sin = MathF.Sin(flowAngle);
            TurnFlow(ref vent, cos, sin);
            vent.FlowReach = vent.Radius * Draw(ref ventSeed, 2.5f, 7f);
            // Reach is the furthest of the flow, 1.6 rings and 3.6 radii.
            vent.Reach = MathF.Max(MathF.Max(vent.FlowReach, vent.Ring * 1.6f), vent.Radius * 3.6f);
            c.Vents[index] = vent;
        }

        // Move vents that crowd an earlier one, a few attempts each.
        for (int index = 1; index < count; index++)
        {
            for (int attempt = 0; attempt < 10 && TooClose(c.Vents, index); attempt++)
            {
                ventSeed = Next(ventSeed);
                float vy = Unit(ventSeed) * 2f - 1f;
                ventSeed = Next(ventSeed);
                float azimuth = Unit(ventSeed) * MathF.Tau;
                float ring = MathF.Sqrt(MathF.Max(0f, 1f - vy * vy));
                ref Vent vent = ref c.Vents[index];
                // Measure the drawn flow angle from F2 against F1 and p × F1 before moving.
                float cos = vent.F1X * vent.F2X + vent.F1Y * vent.F2Y + vent.F1Z * vent.F2Z;
                float sin = (vent.Y * vent.F1Z - vent.Z * vent.F1Y) * vent.F2X
                    + (vent.Z * vent.F1X - vent.X * vent.F1Z) * vent.F2Y
                    + (vent.X * vent.F1Y - vent.Y * vent.F1X) * vent.F2Z;
                // Only the position and flow directions change. Radius, Ring, FlowReach and Reach
                // are kept.
                vent.X = MathF.Cos(azimuth) * ring;
                vent.Y = vy;
                vent.Z = MathF.Sin(azimuth) * ring;
                Tangent(vent.X, vy, vent.Z, ref ventSeed, out vent.F1X, out vent.F1Y, out vent.F1Z);
                // Rebuilds F2 at the new position with the same turning angle.
                TurnFlow(ref vent, cos, sin);
            }
        }
    }

    // F2 is F1 turned towards b = p × F1 by the flow angle, given as its cosine and sine.
    private static void TurnFlow(ref Vent vent, float cos, float sin)
    {
        // b = p × F1 is a unit tangent perpendicular to F1 when p is a unit vector and F1 is a
        // unit tangent. F2 then stays a unit tangent.
        float bx = vent.Y * vent.F1Z - vent.Z * vent.F1Y;
        float by = vent.Z * vent.F1X - vent.X * vent.F1Z;
        float bz = vent.X * vent.F1Y - vent.Y * vent.F1X;
        vent.F2X = vent.F1X * cos + bx * sin;
        vent.F2Y = vent.F1Y * cos + by * sin;
        vent.F2Z = vent.F1Z * cos + bz * sin;
    }

    // A random unit vector perpendicular to the point (px, py, pz).
    private static void Tangent(float px, float py, float pz, ref uint h, out float tx, out float ty, out float tz)
    {
        RandomDirection(ref h, 1f, out float rx, out float ry, out float rz);
        // Subtracting dot·p removes the component along p, assuming p is unit length.
        float dot = rx * px + ry * py + rz * pz;
        tx = rx - dot * px;
        ty = ry - dot * py;
        tz = rz - dot * pz;
        // The 0.001 floor keeps the division finite when the random direction is nearly parallel
        // to p.
        float inv = 1f / MathF.Max(MathF.Sqrt(tx * tx + ty * ty + tz * tz), 0.001f);
        tx = tx * inv;
        ty = ty * inv;
        tz = tz * inv;
    }

    private static bool TooClose(Vent[] vents, int index)
    {
        ref Vent vent = ref vents[index];
        // The gap required is the larger of TitanShallowLift and four of this vent's radii, plus
        // two radii of the other vent.
        float minDistance = MathF.Max(TitanShallowLift, vent.Radius * 4f);
        for (int i = 0; i < index; i++)
        {
            float dx = vent.X - vents[i].X;
            float dy = vent.Y - vents[i].Y;
            float dz = vent.Z - vents[i].Z;
            float limit = minDistance + vents[i].Radius * 2f;
            // Compares squared chord lengths, which avoids a square root.
            if (dx * dx + dy * dy + dz * dz < limit * limit)
            {
                return true;
            }
        }
        return false;
    }
}
