using System;

namespace GarleZa.Core.Bodies;

public static partial class PlanetArtBaker
{
    /// <summary>
    /// Places the storms of a gas giant or a dwarf. It decides how many
    /// there are and which bands they sit on, along with their size, shape,
    /// swirl and colour. There may be one great storm near a pole and a
    /// chain of spots strung along a single band.
    /// </summary>
    private static void PrepareGasStorms(Context c, GasData d, bool dwarf,
        int equator)
    {
        uint srng = c.SeedFor(5);
        float amount = 0.7f + 1.3f * GiantRoll(ref srng);
        float count = c.Storms * (dwarf ? 6.0f : 12.0f) * amount;
        // With Storms below 0.05 there are no storms at all. Otherwise there is at least one and
        // at most twelve. For example, Storms 0.3 on a giant with amount 1.0 gives 3.6, which
        // rounds to 4.
        int n = c.Storms < 0.05f ? 0 : Math.Clamp((int)MathF.Round(count), 1, 12);
        d.Storms = new GasStorm[n];
        d.StormCount = n;

        var pal = c.Palette;
        float pole = c.Storms >= 0.35f ? 0.3f : c.Storms >= 0.18f ? 0.08f : 0.0f;
        // Storm 0 becomes the great polar storm, so n must be above zero. Dwarfs never get one.
        bool pairPole = !dwarf && n > 0 && GiantRoll(ref srng) < pole;
        bool shoal = GiantRoll(ref srng) < 0.3f;
        int chain = 1 + (int)(GiantRoll(ref srng) * Math.Max(c.BandCount - 2, 1));
        float chainLonBase = (GiantRoll(ref srng) * 2 - 1) * LonSpan(c, 0.9f);
        for (int i = 0; i < n; i++)
        {
            bool onPole = pairPole && i == 0;
            // This keeps storms off the outermost band at each end. With rolls below one and 8
            // bands, the result is 1 to 6.
            int band = 1 + (int)(GiantRoll(ref srng) * (c.BandCount - 2));
            bool shoalPos = shoal && i % 2 == 1 && !onPole;
            if (shoalPos)
            {
                // The clamp keeps band + 1 a valid edge index for the chain storms.
                band = Math.Min(chain, c.BandCount - 1);
            }
            // With one or two bands, the formula above can land on a band whose upper edge does
            // not exist. Band 0 keeps both band and band + 1 inside BandEdges.
            if (c.BandCount < 3)
            {
                band = 0;
            }

            float lo = c.BandEdges[band];
            float hi = c.BandEdges[band + 1];
            // BandEdges run from -1 to 1 pole-to-pole, so this is scaled by HalfPi into radians.
            // The ±0.7 clamp keeps every storm within about 63 degrees of the equator. Great
            // storms sit 10–30% into their band; the others sit in its middle 35–65%.
            float lat = Math.Clamp(onPole
                ? lo + (hi - lo) * (0.1f + 0.2f * GiantRoll(ref srng))
                : lo + (hi - lo) * (0.35f + 0.3f * GiantRoll(ref srng)),
                -0.7f, 0.7f) * HalfPi;
            float lon = (GiantRoll(ref srng) * 2 - 1) * LonSpan(c, 1.15f);
            if (shoalPos)
            {
                // Chain storms take the odd indices. Integer i / 2 gives 0, 1, 2 for i = 1, 3, 5,
                // so they step 0.32 rad east from a shared base.
                lon = chainLonBase + (i / 2) * 0.32f;
            }

            float bandHalf = 0.4f * (hi - lo) * HalfPi;
            float bigness = GiantRoll(ref srng);
            float spotA;
            float spotB;
            if (onPole)
            {
                // The great storm is at least 0.08 before scaling by 0.9–1.5, and never more than
                // 0.19.
                spotA = Math.Max(bandHalf * 0.9f, 0.08f) * (0.9f + 0.6f * bigness);
                spotA = Math.Min(spotA, 0.19f);
                spotB = 1.6f + 0.6f * GiantRoll(ref srng);
            }
            else
            {
                // This ranges from 0.04 when bigness is 0 up to bandHalf clamped to 0.06–0.16 when
                // bigness is 1. For example, with bandHalf 0.1 and bigness 1 the result is 0.1.
                spotA = 0.04f
                    + (Math.Min(Math.Max(bandHalf, 0.06f), 0.16f) - 0.04f)
                    * MathF.Pow(bigness, 1.1f);
                spotB = 1.3f + 1.1f * GiantRoll(ref srng);
            }

            float kind = GiantRoll(ref srng);
            // A band counts as dark when its tone is under 45% of the contrast. White spots then
            // take 70% of the rolls in dark bands and 30% elsewhere.
            bool dark = c.BandTone[band] < d.Contrast * 0.45f;
            bool pale = !onPole
                && (dark ? kind < 0.7f : kind < 0.3f);
            // Cells get a longer stretch in spotB and a 0.7 narrower B below.
            bool cell = !onPole && !pale && !dark && kind > 0.35f && kind < 0.75f;
            if (cell)
            {
                spotB = 2.6f + 1.4f * GiantRoll(ref srng);
            }

            Rgb col;
            if (!pale)
            {
                col = !onPole && !(kind > 0.8f)
                    ? Rgb.Mix(pal[1] * 0.85f, pal[dwarf ? 2 : 3], 0.25f)
                    : pal[dwarf ? 2 : 3];
            }
            else
            {
                col = pal[0].Lighter(dwarf ? 0.18f : 0.4f);
            }

            // Swirl is mirrored across the equator by this sign. Great and white storms turn one
            // way, and ordinary spots and cells the other.
            float sign = lat >= 0.0f ? 1.0f : -1.0f;
            // A is the longitudinal semi-axis and B the latitudinal one, both in radians.
            d.Storms[i] = new GasStorm
            {
                Lon = lon,
                Lat = lat,
                CosLat = MathF.Cos(lat),
                A = spotA * spotB,
                B = spotA * (cell ? 0.7f : 1.0f),
                Swirl = sign * (onPole ? 2.4f : pale ? 1.7f : cell ? -0.9f : -1.5f),
                Colour = col,
                Strength = (onPole ? 0.9f : pale ? 0.85f : 0.7f)
                    * (dwarf ? (pale ? 0.3f : 0.5f) : 1.0f),
                Great = onPole,
                White = pale,
            };
        }
    }

    /// <summary>Fbm over an axis-stretched pattern space.</summary>
    private static float StretchedFbm(float x, float y, float z,
        float fxz, float fy,
        float ox, float oy, float oz, int octaves, float gain = 0.5f)
    {
        // x and z share one frequency, so the pattern is stretched only along y, the spin axis.
        x = x * fxz + ox;
        y = y * fy + oy;
        z = z * fxz + oz;
        float sum = 0;
        float amp = 1;
        float total = 0;
        for (int i = 0; i < octaves; i++)
        {
            sum += amp * Noise(x, y, z);
            total += amp;
            amp *= gain;
            // Per-octave offsets stop the octaves from lining up at the origin.
            x = x * CloudyLacunarity + 3.7f;
            y = y * CloudyLacunarity + 1.9f;
            z = z * CloudyLacunarity + 5.3f;
        }

        // Dividing by the summed amplitudes keeps the result in Noise's range for any octave
        // count, so octaves needs to be at least one. With gain 0.5 and 3 octaves, total is 1.75.
        return sum / total;
    }

    /// <summary>
    /// The whole visible look of a gas giant, built in one spherical pattern
    /// space. Latitude bands wander in longitude and curl, and a mottle
    /// breaks them up. Floating storms and drifting streak clouds lie over
    /// the bands, jets ripple along the band edges, the poles gather into
    /// caps and cyclones, and a hot giant glows in its star's light. A
    /// dwarf planet's surface heats through cracking terrain to magma
    /// instead.
    /// </summary>
    private static Rgb GiantBands(Context c, float x, float y, float z)
    {
        // c.Data must be a GasData here.
        var d = (GasData)c.Data;
        bool dwarf = d.Dwarf;
        var pal = c.Palette;
        // Dwarfs stir 1.3 times as hard.
        float spin = c.Turbulence * (dwarf ? 1.3f : 1.0f);

        // Where the detail applies: on the visible hemisphere, easing off
        // towards the limb.
        float lit = SmoothStep(0.05f, 0.5f, Facing(c, z));

        // The poles lean out of the equatorial tilt.
        float yp = y * d.PitchCos + z * d.PitchSin;
        float zp = z * d.PitchCos - y * d.PitchSin;
        float lon = MathF.Atan2(x, zp);
        // The clamp keeps Asin defined when rounding pushes yp just past ±1.
        float lat = MathF.Asin(Math.Clamp(yp, -1.0f, 1.0f));

        // Each storm twists the longitude and latitude around itself, and
        // the swirl falls off with distance from its centre.
        float best = 99.0f;
        int bestStorm = -1;
        float bestW = 0.0f;
        float bestZ = 0.0f;
        float pairing = 0.0f;
        float wake = 0.0f;
        // Storms are applied in index order. Each one measures and twists the lon and lat already
        // twisted by the storms before it, so changing the order changes the picture.
        for (int i = 0; i < d.StormCount; i++)
        {
            ref GasStorm s = ref d.Storms[i];
            // w and u are coordinates in the storm's own ellipse, with r2 = 1 on its edge. CosLat
            // turns the longitude difference into arc length, so A and B are both measured in
            // radians of arc.
            float w = WrapLongitude(c, lon - s.Lon) * s.CosLat / s.A;
            float u = (lat - s.Lat) / s.B;
            float r2 = w * w + u * u;
            // Only storms with A above 0.065 leave a wake, and only on the negative-w side. The
            // wake runs from 1.1 to 9 ellipse radii behind the storm: it ramps in between -1.1 and
            // -2.4 and fades out between -4 and -9.
            if (s.A > 0.065f && w < -1.1f && w > -9.0f)
            {
                // A large storm streams a bright wake of cloud tops behind
                // it.
                float streamed = SmoothStep(-1.1f, -2.4f, w)
                    * (1.0f - SmoothStep(-4.0f, -9.0f, w));
                wake = MathF.Max(wake,
                    streamed * MathF.Exp(-(u * u) * 1.1f) * s.Strength);
            }

            // Beyond r2 = 7 a storm neither twists the point nor competes for nearest storm. It
            // still raises pairing, linearly, out to r2 = 40; at r2 = 20, for example, pairing is
            // 0.5.
            if (r2 >= 7.0f)
            {
                // Near a storm its flow still stirs the bands.
                if (r2 < 40.0f)
                {
                    pairing = MathF.Max(pairing, 1.0f - r2 / 40.0f);
                }

                continue;
            }

            pairing = MathF.Max(pairing, 1.0f - r2 / 40.0f);
            if (r2 < best)
            {
                best = r2;
                bestStorm = i;
                bestW = w;
                bestZ = u;
            }

            // Exp(-r2 * 0.7) is about 0.00745 at the r2 = 7 cutoff. Subtracting it brings the
            // twist to exactly zero at the cutoff, so there is no seam there. The 1.0075 factor
            // restores the centre: (1 - 0.00745) * 1.0075 ≈ 1, so a point at the centre turns by
            // almost exactly Swirl.
            float twist = s.Swirl * MathF.Max(0.0f, MathF.Exp(-r2 * 0.7f) - 0.00745f)
                * 1.0075f;
            float cos = MathF.Cos(twist);
            float sin = MathF.Sin(twist);
            float rw = w * cos - u * sin;
            float ru = w * sin + u * cos;
            // The point is rebuilt from the storm centre and left unwrapped, so lon can step past
            // ±π. Only its sine and cosine and the periodic sines below read it.
            lon = s.Lon + rw * s.A / s.CosLat;
            lat = s.Lat + ru * s.B;
        }

        // Nearness to the pole. The zonal shear fades out towards the poles.
        float pr = lat / HalfPi;
        float mid = 1.0f - SmoothStep(0.5f, 0.92f, MathF.Abs(pr));
        // This is the longitude before the shear, which the equatorial
        // streamers follow.
        float unwind = lon;
        lon += mid * (d.ShearA1 * MathF.Sin(d.ShearF1 * pr + d.ShearP1)
            + d.ShearA2 * MathF.Sin(d.ShearF2 * pr + d.ShearP2));
        // This cuts the detail weight by up to 65% near the poles.
        float turnCap = 1.0f - 0.65f * SmoothStep(0.72f, 0.94f, MathF.Abs(pr));
        lit *= turnCap;

        // The visible surface, for the wind and the shading.
        float cl = MathF.Cos(lat);
        float wx = cl * MathF.Sin(lon);
        float wy = MathF.Sin(lat);
        float wz = cl * MathF.Cos(lon);

        // Clamping pr just inside ±1 puts an exact pole in the last band. The 0..43 clamp keeps
        // band + 1 a valid edge index, and nd below can reach band + 1, so Train and TrainPhase
        // are indexed by edge.
        int band = Math.Clamp(BandIndex(c, Math.Clamp(pr, -0.9999f, 0.9999f)),
            0, 43);
        float span = c.BandEdges[band + 1] - c.BandEdges[band];
        float frac = (pr - c.BandEdges[band]) / span;
        // zone is 1 on a band edge and 0 once the point is 0.32 of the band width inside from both
        // edges. Edge effects are weighted by it.
        float zone = 1.0f - SmoothStep(0.0f, 0.32f, MathF.Min(frac, 1.0f - frac));
        int other = Math.Clamp(frac < 0.5f ? band - 1 : band + 1, 0,
            c.BandCount - 1);
        // across is 0.5 exactly on an edge, so band values blend 50/50 there and stay continuous
        // across it. It falls to 0 at 0.4 of the width inside.
        float across = 0.5f * (1.0f - SmoothStep(0.0f, 0.4f, MathF.Min(frac, 1.0f - frac)));
        float rough = Lerp(across, d.Rough[band], d.Rough[other]);

        // Each band is weighted by its own width, blended towards its
        // neighbour's across the edge.
        float width = Math.Clamp((c.BandEdges[band + 1] - c.BandEdges[band])
            * HalfPi, 0.25f, 0.5f);
        float width2 = Math.Clamp((c.BandEdges[other + 1] - c.BandEdges[other])
            * HalfPi, 0.25f, 0.5f);
        float widen = Lerp(across, width, width2);

        // The scuds and eddies off the cell fronts.
        float eddB = Fbm(wx * 2.2f + c.Ox(0), wy * 8.0f + c.Oy(0),
            wz * 2.2f + c.Oz(0), c.OctavesFor(2.2f, 5), 0.5f);
        float wgrv = Fbm(wx * 7.0f + c.Ox(1), wy * 26.0f + c.Oy(1),
            wz * 7.0f + c.Oz(1), c.OctavesFor(7.0f, 3), 0.45f);

        // The paths the jets curl along, on locked swells of their own.
        float jetMeander = StretchedFbm(wx, wy, wz,
            d.JetLonFreq, d.JetLatFreq, c.Ox(6), c.Oy(6), c.Oz(6),
            Math.Min(c.OctavesFor(d.JetLatFreq, 4), 3), 0.33f);

        // How strongly the band detail applies. It fades towards the poles
        // and away from the visible side.
        float calm = (1.0f - SmoothStep(0.3f, 0.9f, MathF.Abs(pr)))
            * (0.1f + 0.9f * lit);

        // How hard the air stirs the band edges. The stirring grows with
        // turbulence, near storms and in their wakes.
        float zodiac = (0.3f + 0.7f * spin) * (1.0f + 1.2f * pairing + 1.5f * wake)
            * calm;

        float bandMeander = 0.0f;
        if (c.Pixel < 0.011111111f)
        {
            bandMeander = Fbm(wx * 20.0f + c.Ox(9), wy * 44.0f + c.Oy(9),
                wz * 20.0f + c.Oz(9), 1, 0.5f);
        }

        // Fine grooving shaped to the train and the spin, the lobing of
        // the belt edges, the eddied patches, and the jet meanders.
        float grid = StretchedFbm(wx, wy, wz, 15.0f, 36.0f,
            c.Ox(5), c.Oy(11), c.Oz(10), c.OctavesFor(15.0f, 2), 0.5f);
        int nd = frac < 0.5f ? band : band + 1;
        float grv = d.Train[nd] * widen * zone
            * MathF.Sin(lon * LonCycles(c, d.TrainM) + d.TrainPhase[nd] + 2 * eddB)
            * calm * (1.0f - d.Soft) * 0.4f;
        float wave = 0.5f * d.WaveAmp * widen * zone
            * MathF.Sin(lon * d.WaveM + d.WavePhase + 2 * eddB)
            * calm * (1.0f - 0.6f * d.Soft);

        // The (1 - zone) factor confines chaos to band interiors. The lobe noise is sampled only
        // where chaos is above zero.
        float chaos = d.Chaos[band] * (1.0f - zone);
        float lobes = chaos > 0.0f ? Fbm(wx * 9.0f + c.Ox(3),
            wy * 16.0f + c.Oy(2), wz * 9.0f + c.Oz(3), c.OctavesFor(9.0f, 5), 0.5f) : 0.0f;

        float lobePoke = 0.0f;
        if (c.Pixel < 0.014285714f)
        {
            // Each close-in layer ramps from zero exactly at its Pixel gate, here to full at 0.4
            // of it, so the detail grows in without popping as the view zooms.
            lobePoke = 0.0035f * SmoothStep(0.014285714f, 0.0057142857f, c.Pixel)
                * (0.4f + zone) * calm
                * Fbm(wx * 36.0f + c.Ox(25), wy * 36.0f + c.Oy(25),
                    wz * 36.0f + c.Oz(25), 1, 0.5f);
        }

        // Every term is an offset in radians on lat. mc below converts the sum back to BandEdges
        // units for BandColour.
        float latWarped = lobePoke + lat
            + chaos * 0.012f * lobes * calm
            + wave + grv
            + zodiac * 0.007f * d.Serration * widen * zone * grid
            + zodiac * 0.004f * d.Serration * (zone + wake) * bandMeander
            + zodiac * (0.06f * rough * eddB + 0.02f * wgrv)
            + (0.45f + spin) * d.JetAmp * widen * zone * jetMeander
            * (0.6f + rough * 0.4f) * calm;

        // The band edges ripple with the large eddies.
        latWarped += 0.6f * widen * zone * (eddB + 0.5f * Noise(wx * 1.3f + c.Ox(30),
            wy * 4.0f + c.Oy(30), wz * 1.3f + c.Oz(30))) * calm;
        if (dwarf)
        {
            latWarped += 0.2f * widen * zone * (eddB + 0.6f * wgrv) * calm;
        }

        float mc = latWarped / HalfPi;
        Rgb tone = BandColour(c, mc, spin, out float gloss);

        // Towards the poles the bands fade into a mid gas colour.
        Rgb air = dwarf ? tone : Rgb.Mix(Rgb.Mix(pal[0], pal[1], 0.5f), pal[4], 0.5f);
        tone = Rgb.Mix(tone, air,
            SmoothStep(0.6f, 0.99f, MathF.Abs(mc)) * 0.45f);

        // A speckled mottle cuts through the rest, eddied by the bands.
        tone *= 1.0f + 0.07f * d.Mottle * eddB;

        // Chaotic bands break up into lobes.
        if (chaos > 0.0f)
        {
            tone *= 1.0f + 0.2f * lobes * lit * SmoothStep(0.0f, 0.6f, chaos);
        }

        // Streaks run along the bands. In rough bands a slow noise turns
        // their axis a little.
        float bd = Noise(wx * 2.6f + c.Ox(11), wy * 3.0f + c.Oy(11),
            wz * 2.6f + c.Oz(11)) * 0.35f * rough;
        float cb = MathF.Cos(bd);
        float sb = MathF.Sin(bd);
        // This rotates about the y axis by bd, which leaves the stretch along the spin axis
        // intact.
        float sx = wx * cb + wz * sb;
        float sz = wz * cb - wx * sb;
        int sok = c.OctavesFor(d.StreakLat, dwarf ? 3 : 5);
        float streaks = StretchedFbm(sx, wy, sz,
            d.StreakLon, d.StreakLat, c.Ox(2), c.Oy(2), c.Oz(2), sok, 0.42f);

        float cloud = gloss;
        // The 0.05 floor keeps thick finite at low contrast.
        float thick = cloud / MathF.Max(d.Contrast, 0.05f);
        float teeth = StretchedFbm(sx, wy, sz, 4.0f, d.StreakLat * 1.8f,
            c.Ox(8), c.Oy(8), c.Oz(8), dwarf ? 1 : c.OctavesFor(d.StreakLat * 1.8f, 3), 0.4f);
        // As the view closes in, the coarse teeth and streaks drop to 30% while finer layers take
        // over. A dwarf starts at 20%.
        float crepe = (dwarf ? 0.2f : 1.0f)
            * (1.0f - 0.7f * SmoothStep(0.025f, 0.006666667f, c.Pixel));
        tone *= 1.0f + (0.02f + 0.035f * d.Mottle) * (1.0f - 0.8f * d.Soft) * teeth
            * lit * crepe;
        tone *= 1.0f + 0.7f * (0.03f + 0.05f * spin) * (1.0f - 0.7f * d.Soft)
            * (0.45f + cloud + 0.25f * rough) * streaks
            * (0.4f + 0.6f * lit) * turnCap * crepe;

        if (c.Pixel < 0.01f && !dwarf)
        {
            // Feathering wisps close in, on a slow fbm of their own so
            // pixel-sized noise never reads as grain.
            float trail = StretchedFbm(sx, wy, sz, 1.2f, 14.0f + 0.8f * d.StreakLat,
                c.Ox(10), c.Oy(10), c.Oz(10), 2, 0.5f);
            // Wisps form where the trail noise crosses zero, fading out by |trail| = 0.34.
            float reach = 1.0f - SmoothStep(0.0f, 0.34f, MathF.Abs(trail));
            tone = Rgb.Mix(tone, pal[0].Lighter(0.3f),
                reach * reach * 0.12f * crepe
                * (0.25f + zone) * (1.0f - d.Soft)
                * (0.3f + spin) * calm * lit);
        }

        // On stormy giants, pale patches lighten the thicker cloud.
        if (!dwarf && c.Storms > 0.08f)
        {
            float gloom = StretchedFbm(sx, wy, sz, 9.0f, 30.0f, c.Ox(4), c.Oy(4),
                c.Oz(4), 2, 0.5f);
            float rain = SmoothStep(0.34f, 0.62f, gloom)
                * SmoothStep(0.45f, 0.9f, thick) * (1.0f - MathF.Abs(pr)) * lit;
            tone = Rgb.Mix(tone, pal[0].Lighter(0.45f),
                rain * 0.38f * (0.4f + c.Storms) * (1.0f - d.Soft));
        }

        // The finest cloud detail of all, close in.
        if (c.Pixel < 0.005f)
        {
            float fine = StretchedFbm(sx, wy, sz, 11.0f, 85.0f, c.Ox(7), c.Oy(7),
                c.Oz(7), c.OctavesFor(85.0f, 3), 0.55f);
            tone *= 1.0f + (dwarf ? 0.025f : 0.035f) * fine * (0.5f + 0.5f * thick)
                * (1.0f - 0.6f * d.Soft) * lit;
        }

        // The deep-zoom detail that all gas worlds share: a patchy
        // small-scale cloud texture. It is stronger in thick cloud and
        // fainter in soft bands, and a dwarf shows less of its finest part.
        if (c.Pixel < 0.014285714f)
        {
            float mottler = Fbm(wx * 6.0f + c.Ox(20), wy * 11.0f + c.Oy(20),
                wz * 6.0f + c.Oz(20), 2, 0.5f);
            float patchy = Fbm(wx * 17.0f + 1.4f * mottler + c.Ox(21),
                wy * 27.0f + c.Oy(21), wz * 17.0f + 1.4f * mottler + c.Oz(21),
                c.OctavesFor(17.0f, 4), 0.5f);
            float fester = SmoothStep(0.014285714f, 0.0057142857f, c.Pixel);
            tone *= 1.0f + 0.2f * patchy * fester * (0.5f + 0.5f * thick)
                * (1.0f - 0.4f * d.Soft) * lit;
            if (c.Pixel < 0.0038461538f)
            {
                // The finest of it, warped once more so the patches blur
                // into their structure.
                float wobble = Fbm(wx * 40.0f + c.Ox(22), wy * 60.0f + c.Oy(22),
                    wz * 40.0f + c.Oz(22), 3, 0.5f);
                float leaf = Fbm(wx * 85.0f + 1.6f * wobble + c.Ox(23),
                    wy * 125.0f + c.Oy(23), wz * 85.0f + 1.6f * wobble + c.Oz(23),
                    c.OctavesFor(85.0f, 4), 0.55f);
                float crumble = StretchedFbm(sx + 0.02f * wobble, wy,
                    sz + 0.02f * wobble, 18.0f, 190.0f,
                    c.Ox(24), c.Oy(24), c.Oz(24), c.OctavesFor(190.0f, 3), 0.5f);
                float colossal = SmoothStep(0.0038461538f, 0.0015384615f, c.Pixel);
                tone *= 1.0f + ((dwarf ? 0.14f : 0.17f) * leaf
                    + (dwarf ? 0.03f : 0.05f) * crumble)
                    * colossal * (0.5f + 0.5f * thick) * (1.0f - 0.4f * d.Soft) * lit;
                tone = Rgb.Mix(tone, pal[0].Lighter(0.25f),
                    SmoothStep(0.0f, 0.9f, crumble + 0.3f * leaf)
                    * 0.09f * colossal * (1.0f - d.Soft) * lit);
            }
        }

        // Thin dark gaps between the cloud filaments, with ragged edges.
        // They show only close in.
        if (c.Pixel < 0.003125f && !dwarf)
        {
            float scale = SmoothStep(0.003125f, 0.00109375f, c.Pixel) * lit * (1.0f - 0.5f * d.Soft);
            float que = Fbm(wx * 5.0f + c.Ox(25), wy * 9.0f + c.Oy(25),
                wz * 5.0f + c.Oz(25), 2, 0.5f);
            float bend = 0.03f * que;
            float line = StretchedFbm(sx + bend, wy, sz - bend,
                6.0f, 170.0f, c.Ox(26), c.Oy(26), c.Oz(26),
                c.OctavesFor(170.0f, 3), 0.5f);
            float gap = SmoothStep(0.55f, 0.95f,
                1.0f - MathF.Abs(line * 1.6f));
            float shore = 0.35f + 0.65f * SmoothStep(-0.3f, 0.4f, Fbm(wx * 9.0f + c.Ox(27),
                wy * 14.0f + c.Oy(27), wz * 9.0f + c.Oz(27), 2, 0.5f));
            float paint = StretchedFbm(sx + 3.0f * bend, wy, sz,
                22.0f, 60.0f, c.Ox(30), c.Oy(30), c.Oz(30), c.OctavesFor(60.0f, 3), 0.5f);
            tone *= 1.0f + scale * (0.07f * (gap - 0.25f) * shore
                + 0.05f * paint * (0.4f + 0.6f * spin));
        }

        // The fine pattern of the belt undulations, tinted between the two
        // main colours once the eye is right in close. It is built in world
        // space, so every pixel agrees and nothing shimmers.
        if (c.Pixel < 0.008333334f)
        {
            float mo = Fbm(wx * 4.0f + c.Ox(28), wy * 7.0f + c.Oy(28), wz * 4.0f + c.Oz(28), 2, 0.5f);
            float pan = Fbm(wx * 11.0f + 1.1f * mo + c.Ox(29),
                wy * 17.0f + 0.5f * mo + c.Oy(29), wz * 11.0f + 1.1f * mo + c.Oz(29),
                c.OctavesFor(11.0f, 4), 0.55f);
            float dense = SmoothStep(0.008333334f, 0.0033333336f, c.Pixel);
            Rgb paint = Rgb.Mix(pal[0], pal[1], 0.5f + 0.8f * pan);
            float scale = dense * (0.5f + 0.5f * thick) * (1.0f - 0.5f * d.Soft) * lit
                * (dwarf ? 0.7f : 1.0f);
            // paint is rescaled to tone's brightness, so this shifts hue more than lightness. The
            // 0.05 floor guards a near-black paint.
            tone = Rgb.Mix(tone, paint * ((tone.R + tone.G + tone.B)
                / MathF.Max(0.05f, paint.R + paint.G + paint.B)),
                0.18f * scale);
            tone *= 1.0f + 0.26f * pan * scale;
        }

        // Festoons: where a vigorous low-latitude jet separates from its
        // belt it leaves light scallops curling towards the equator,
        // shadowed on their proud side.
        if (spin > 0.05f)
        {
            int fok = c.OctavesFor(9.0f, 5);
            float fest = Fbm(wx * 9.0f + eddB * 1.8f + c.Ox(3), wy * 18.0f + c.Oy(3),
                wz * 9.0f + wgrv * 1.8f + c.Oz(3), fok, 0.5f);
            Rgb festoon = Rgb.Mix(pal[0], pal[1], 0.5f + 0.5f * fest);
            tone = Rgb.Mix(tone, festoon,
                d.FestoonAmp * spin * (0.35f + 0.9f * zone) * (1.0f - 0.75f * d.Soft)
                * SmoothStep(0.12f, 0.6f, MathF.Abs(fest)));
        }

        // An equatorial jet drags long streamers along its band. The
        // streamers are darker in their cores and pale between.
        if (d.FestoonEq > 0.0f && !dwarf)
        {
            // This is a Gaussian in pr around the equator. Points with less than 3% weight skip
            // the work.
            float fr = pr / d.FestoonWidth;
            float jt = MathF.Exp(-fr * fr);
            if (jt > 0.03f)
            {
                // Following the unsheared longitude keeps the streamers straight along the
                // equator.
                float wisp = SmoothStep(-0.4f, 1.0f, MathF.Sin(
                    unwind * LonCycles(c, d.FestoonK * 0.7f) + 2.5f * eddB + 1.2f * wgrv));
                tone = Rgb.Mix(tone, pal[1] * 0.92f, wisp * jt * 0.3f * d.FestoonEq
                    * (1.0f - d.Soft));
                tone = Rgb.Mix(tone, pal[0].Lighter(0.3f), (1.0f - wisp) * jt * 0.14f
                    * d.FestoonEq * (1.0f - d.Soft) * lit);
            }
        }

        // Storm wakes churn the cloud they run through.
        if (wake > 0.02f)
        {
            float churn = Fbm(wx * 12.0f + c.Ox(9), wy * 30.0f + c.Oy(9),
                wz * 12.0f + c.Oz(9), c.OctavesFor(12.0f, 4), 0.5f);
            tone *= 1.0f + 0.22f * wake * churn * (0.5f + 0.5f * lit);
        }

        // The storms and spots: swirl marks, laced cloud cover, a bright
        // companion or core, and a cool shallow-water rim or eye.
        if (bestStorm >= 0 && best < 2.2f)
        {
            ref GasStorm s = ref d.Storms[bestStorm];
            float radial = MathF.Sqrt(best)
                * (1.0f + 0.22f * wgrv * SmoothStep(0.3f, 1.4f, MathF.Sqrt(best)));
            float fade = Lerp(0.5f, SmoothStep(1.45f, 0.1f, radial),
                MathF.Exp(-radial * radial * 0.9f)) * s.Strength;
            // White spots get two swirl marks and the rest three. Their winding follows the sign
            // of Swirl.
            float marks = MathF.Sin(MathF.Atan2(bestZ, bestW)
                * (s.White ? 2.0f : 3.0f) + radial * 4.5f * MathF.Sign(s.Swirl));
            float sink = s.Great ? 0.16f * MathF.Exp(-best * 6.0f)
                : 0.08f * MathF.Exp(-best * 8.0f);
            Rgb spotty = s.Colour * (1.0f + 0.12f * marks * SmoothStep(1.0f, 0.2f, radial)
                - sink + 0.16f * streaks + 0.1f * (radial - 0.5f));
            tone = Rgb.Mix(tone, spotty, fade * SmoothStep(2.2f, 1.4f, best));

            // The brighter outer ring of a strong cyclone sits off its shell.
            float ring = MathF.Exp(-(radial - 1.12f) * (radial - 1.12f) / 0.08f)
                * s.Strength;
            tone = Rgb.Mix(tone, pal[0].Lighter(0.25f), ring * (dwarf ? 0.03f : 0.2f)
                * (s.White ? 0.25f : 1.0f));
        }

        if (dwarf)
        {
            tone = DwarfHeat(c, d, tone, wx, wy, wz, sx, sz, thick, lit);
        }
        else
        {
            // The cold gas caps crust over at the poles.
            float reach = MathF.Abs(mc) + 0.04f * eddB * calm;
            // The cap ramps in from PolarStart - 0.1 to PolarStart + 0.4 in mc units. eddB wobbles
            // its outline.
            float cap = SmoothStep(d.PolarStart - 0.1f, d.PolarStart + 0.4f, reach);
            if (cap > 0.0f)
            {
                float rind = Fbm(wx * 10.0f + c.Ox(5), wy * 10.0f + c.Oy(5),
                    wz * 10.0f + c.Oz(5), c.OctavesFor(10.0f, 5), 0.5f);
                Rgb deep;
                float edge;
                if (d.PolarKind == 1)
                {
                    // A hooded cap breaks into tight round cells around its end:
                    // their seams between mean it is never one flat whiteness.
                    (float f1, float f2) = Worley(wx * 8.0f + 2.5f * rind + c.Ox(7),
                        wy * 8.0f + c.Oy(7), wz * 8.0f + 2.5f * eddB + c.Oz(7),
                        c.SeedFor(3));
                    // Cell seams, where f2 - f1 is small, darken to 0.97.
                    float seams = 0.97f + 0.03f * SmoothStep(0.0f, 0.6f, f2 - f1);
                    deep = Rgb.Mix(air, pal[4], 0.7f)
                        * ((1.0f + 0.2f * rind * lit) * seams);
                    edge = 0.38f;
                }
                else if (d.PolarKind == 3)
                {
                    // A cool world's cap gets a cyclone of its own. Its
                    // spiral arms wind in on the pole and darken towards
                    // the eye.
                    float distance = HalfPi - MathF.Abs(lat);
                    float arms = 0.5f
                        + 0.5f * MathF.Sin(2.0f * (lat >= 0.0f ? lon : -lon)
                        + 18.0f * distance + 3.0f * eddB)
                        * SmoothStep(0.02f, 0.2f, distance);
                    deep = Rgb.Mix(air, pal[1], 0.35f + 0.45f * arms
                        * SmoothStep(0.5f, 0.05f, distance))
                        * (1.0f - 0.25f * SmoothStep(0.12f, 0.0f, distance));
                    edge = 0.5f;
                }
                else
                {
                    // PolarKind 0 gets a stronger rind and a stronger cap; any other kind gets the
                    // weaker values.
                    deep = Rgb.Mix(air, pal[4], 0.6f)
                        * (1.0f + (d.PolarKind == 0 ? 0.12f : 0.06f) * rind * lit);
                    edge = d.PolarKind == 0 ? 0.32f : 0.2f;
                }

                tone = Rgb.Mix(tone, deep, cap * edge);
            }

            tone = SoftVortex(c, tone, lon, lat, air);
            tone = PolarCyclones(c, tone, lon, lat, air);

            // A hot giant is lit by its star. The day side takes on the
            // star's colour, the night side darkens, and a glow runs along
            // the terminator.
            if (d.Hot > 0.01f)
            {
                // This dot product uses the unpitched x, y, z, so star lighting follows the view
                // frame rather than the tilted poles.
                float ndot = x * d.HotX + y * d.HotY + z * d.HotZ;
                float day = SmoothStep(-0.75f, 0.95f, ndot);
                float cloudy = 0.55f + 0.45f * (1.0f - thick);
                Rgb sun = Rgb.Mix(pal[3], pal[3].Lighter(0.35f),
                    SmoothStep(0.6f, 1.0f, ndot));
                float light = day * day * d.Hot;
                Rgb warmed = pal[3] * (0.1f * cloudy * (0.6f + 0.4f * streaks))
                    * d.Hot * (1.0f - day);
                tone = Rgb.Mix(tone * (1.0f - 0.35f * d.Hot * (1.0f - day)),
                    sun * (0.55f + 0.5f * cloudy * (0.7f + 0.3f * streaks)),
                    light * 0.9f) + warmed;
                // The glow peaks on the terminator at ndot = 0, where rim = 0.22 * Hot.
                float rim = MathF.Exp(-ndot * ndot / 0.12f) * d.Hot * 0.22f;
                tone += pal[3] * (rim * (0.5f + 0.5f * cloudy));
            }
        }

        // Clamping last lets the additive heat terms above exceed 1 before the limb darkening is
        // applied.
        return (tone * Limb(c, c.Depth, dwarf ? 0.55f : 0.38f)).Clamped();
    }

    /// <summary>
    /// A dwarf planet's body heat. Darker crust is cracked by lava along
    /// its seams. Where the belts run hot, calderas open along ridges, with
    /// hollow lava lakes and white-hot crests. Close in, fine lava threads
    /// and a fretwork texture show.
    /// </summary>
    private static Rgb DwarfHeat(Context c, GasData d, Rgb colour,
        float px, float py, float pz, float qx, float qz, float beltness,
        float detail)
    {
        var pal = c.Palette;
        var lava = pal[3];
        // A fixed warm near-white is blended 70% over the lava colour for the crests.
        var hotter = Rgb.Mix(lava, new Rgb(1.0f, 0.86f, 0.62f), 0.7f);
        float coarse = Fbm(px * 3.1f + c.Ox(12), py * 5.5f + c.Oy(12),
            pz * 3.1f + c.Oz(12), c.OctavesFor(3.1f, 3), 0.5f);
        float fine = Fbm(px * 13.0f + c.Ox(13), py * 24.0f + c.Oy(13),
            pz * 13.0f + c.Oz(13), c.OctavesFor(13.0f, 2), 0.5f);
        float relief = coarse + 0.2f * fine;

        // Crust, netted by lava at the seams of the plates.
        float front = SmoothStep(0.26f, 0.72f, relief)
            * (0.5f + 0.5f * (1.0f - beltness)) * (0.35f + 0.65f * detail);
        // Troughs peak in mid relief, rising from 0.1 and gone by 0.72.
        float trough = SmoothStep(0.1f, 0.4f, relief)
            * (1.0f - SmoothStep(0.3f, 0.72f, relief));
        colour *= 1.0f - 0.1f * trough * (0.35f + 0.65f * detail);
        Rgb spots = Rgb.Mix(lava * 0.55f, lava,
            SmoothStep(0.35f, 0.7f, relief + 0.3f * fine));
        colour = Rgb.Mix(colour, spots, front * 0.4f);

        // Calderas form along the ridges of a ridged noise field. Where
        // the belts run hot the lava shows, with hollow lakes and white-hot
        // crests on the sharpest ridges.
        float settle = SmoothStep(-0.25f, 0.45f, coarse);
        float calder = SmoothStep(-0.2f, 0.35f, Fbm(px * 2.3f + c.Ox(14),
            py * 4.2f + c.Oy(14), pz * 2.3f + c.Oz(14), 2, 0.5f))
            * (0.25f + 0.75f * beltness)
            * (0.2f + 0.8f * detail) * (0.6f + 0.4f * settle);
        if (calder > 0.0f)
        {
            int wok = c.OctavesFor(9.0f, 4);
            float ridge = Ridged(px * 6.0f + 0.35f * fine + c.Ox(15),
                py * 15.0f + c.Oy(15), pz * 6.0f + c.Oz(15), wok);
            // The lobe ramp starts at 0.35, so lower ridges would add nothing.
            if (ridge > 0.35f)
            {
                float hollow = 0.0f;
                // Hollows start at 0.76, the same as their ramp.
                if (ridge > 0.76f)
                {
                    float pitted = SmoothStep(-0.15f, 0.35f, Fbm(px * 21.0f
                        + c.Ox(27), py * 33.0f + c.Oy(27), pz * 21.0f + c.Oz(27),
                        1, 0.5f));
                    hollow = SmoothStep(0.76f, 0.95f, ridge) * (0.5f + 0.5f * pitted);
                }

                float crest = SmoothStep(0.93f, 1.0f, ridge);
                float lobes = SmoothStep(0.35f, 0.88f, ridge);
                colour += lava * (0.14f * lobes * calder);
                // Lakes mix mostly to lava, with 20% of the brightened crust kept in.
                colour = Rgb.Mix(colour, Rgb.Mix(lava * 1.15f,
                    colour * 2.4f, 0.2f), hollow * calder * 0.85f);
                colour = Rgb.Mix(colour, hotter, crest * calder * 0.5f);
            }
        }

        // Close in, fine lava threads run along sharp ridges over a
        // fretwork texture.
        if (c.Pixel < 0.008333334f)
        {
            if (calder > 0.0f)
            {
                float nap = Ridged(px * 34f + c.Ox(16), py * 80f + c.Oy(16),
                    pz * 34f + c.Oz(16), c.OctavesFor(34f, 2));
                float cap = SmoothStep(0.84f, 0.97f, nap);
                colour = Rgb.Mix(colour, lava, cap * calder * 0.3f);
            }

            float fretwork = Fbm(px * 48.0f + c.Ox(17), py * 64.0f + c.Oy(17),
                pz * 48.0f + c.Oz(17), c.OctavesFor(48.0f, 3), 0.5f);
            colour *= 1.0f + (0.05f * fine + 0.07f * fretwork) * detail;
        }

        float cracking = Fbm(px * 7.0f + c.Ox(19), py * 11.0f + c.Oy(19),
            pz * 7.0f + c.Oz(19), c.OctavesFor(7.0f, 3), 0.5f);
        // Cracking shows more where the belts run thin.
        colour *= 1.0f + 0.2f * cracking * detail * (0.6f + 0.4f * (1.0f - beltness));

        return colour;
    }
}
