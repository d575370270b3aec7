/*
 * Per-pixel colour helpers for the body art baker. SoftVortex and PolarCyclones each take a colour
 * already computed for a longitude and latitude and paint polar features over it. BandColour, with
 * the binary search in BandIndex, turns a signed band coordinate into a gas-giant band colour.
 * Hazy builds a hazy body's full colour from a point's x, y, z. The star helpers set the granule
 * frequency, shade granule cells and lay out storm spots. All of them read parameters and seeded
 * offsets from a shared Context. PrepareStar writes GranuleFrequency, StormList and StormCount
 * into it, and GranuleCells lazily creates its GranuleMemo.
 */
using System;

namespace GarleZa.Core.Bodies
{
    public static partial class PlanetArtBaker
    {
        private static Rgb SoftVortex(
            Context c, Rgb colour, float lon, float lat, Rgb polarHue)
        {
            // Taking the larger of PolarVortex and 0.12 × PolarJet means a jet alone still draws a
            // faint vortex. When both are near zero the colour passes through untouched.
            float strength = MathF.Max(c.PolarVortex, c.PolarJet * 0.12f);
            if (strength <= 0.005f)
            {
                return colour;
            }

            // Angular distance from the nearer pole: 0 at either pole and π/2 at the equator. For
            // example, lat = 1.2 gives about 0.37.
            float island = MathF.PI / 2f - MathF.Abs(lat);
            // The vortex boundary grows from 0.3 to 0.7 as strength goes from 0 to 1. Anything
            // beyond max(1.6 × radius, 0.9) is returned unchanged. At strength 0.5, radius is 0.5
            // and the cutoff is max(0.8, 0.9) = 0.9.
            float radius = 0.3f + 0.4f * strength;
            if (island > MathF.Max(radius * 1.6f, 0.9f))
            {
                return colour;
            }

            // ---- Layout -------------------------------------------------
            //
            // One disc per side of a polygon centred on the pole.
            float sector = MathF.PI * 2f / c.VortexSides;
            // Clockwise seen from outside the sphere, which is the same
            // from both poles because the latitude sign mirrors the turn.
            float turn = (lat >= 0f ? 1f : -1f) * lon + c.VortexPhase;
            // Folds the turned longitude into the current sector and re-centres it on the sector's
            // middle, giving a value in [-sector/2, sector/2). With 6 sides the sector is about
            // 1.047; a turn of 1.2 gives 1.2 − 1.047 − 0.524 ≈ −0.371.
            float mirrored = turn - sector * MathF.Floor(turn / sector) - sector * 0.5f;
            // cos(sector/2) / cos(mirrored) is 1 at a sector boundary and cos(sector/2) at the
            // sector middle, so it traces a straight-sided outline between the corners. The Lerp
            // calls combine this shape with radius and the jet terms to give the boundary distance
            // for this longitude.
            float liquid = Lerp(
                0.22f + PolarCalmStart * c.PolarJet,
                radius,
                radius
                    * Lerp(0.6f + 0.4f * c.PolarJet, 1f,
                        MathF.Cos(sector * 0.5f) / MathF.Cos(mirrored)));

            // cos(lat) and sin(lat), combined with sin and cos of longitude below, place the noise
            // on a 3D point on the sphere. This avoids a seam where longitude wraps.
            float coneMeridian = MathF.Cos(lat);

            float coneThroat = MathF.Sin(lat);

            // Roughens the distance from the pole with 3-octave noise, weakened as PolarJet rises.
            // The SmoothStep factor on island removes the roughening right at the pole, so the
            // centre stays smooth.
            island += TitanShallowLift * (1f - IceLayoutShare * c.PolarJet) * Fbm(
                    coneMeridian * MathF.Sin(lon) * 4f + c.Ox(33),
                    coneThroat * 4f + c.Oy(33),
                    coneMeridian * MathF.Cos(lon) * 4f + c.Oz(33),
                    3,
                    0.5f)
                * SmoothStep(0.05f, 0.4f, island);
            // ---- The vortex at each side --------------------------------
            float coreRadius = Lerp(0.55f + 0.45f * c.PolarJet, radius, liquid);
            // With a jet present, the core radius is pulled once more through Lerp with the same
            // boundary value.
            if (c.PolarJet > 0f)
            {
                coreRadius = Lerp(c.PolarJet, coreRadius, liquid);
            }

            // Width of the soft zone around the core edge. At strength 1 with no jet it is 0.24; a
            // full jet cuts it by 55% to about 0.11.
            float liquidMix = (0.14f + 0.1f * strength) * (1f - 0.55f * c.PolarJet);
            // Signed distance from the core edge measured in zone widths: negative towards the
            // pole, positive outside. The Gaussian below peaks at 1 on the edge and falls to about
            // 0.37 one width away.
            float nearness = (island - coreRadius) / liquidMix;
            float vacuole = MathF.Exp(-nearness * nearness);

            // Edges are passed high-to-low, so this weight covers the inside of the core. Its
            // half-width is 2.4 zone widths with no jet and 0.8 with a full jet.
            float liquidOuter = SmoothStep(
                coreRadius + liquidMix * (2.4f - 1.6f * c.PolarJet),
                coreRadius - liquidMix * (2.4f - 1.6f * c.PolarJet),
                island);
            // The jet removes the 0.1 lightening of the polar hue but raises the mix weight, by up
            // to 0.45.
            colour = Rgb.Mix(colour, polarHue.Lighter(0.1f - 0.1f * c.PolarJet),
                liquidOuter * (0.1f + 0.14f * strength + 0.45f * c.PolarJet));

            // Darkens a ring along the core edge, by at most 31% when strength and jet are both 1
            // (0.05 + 0.09 + 0.17).
            colour *= 1f - vacuole * (0.05f + 0.09f * strength + 0.17f * c.PolarJet);

            if (c.PolarJet > 0f)
            {
                // A lighter ring just outside the core's edge.
                float shattered = MathF.Exp(-(nearness - 1.8f) * (nearness - 1.8f) * GiantCellFrequency);
                colour = Rgb.Mix(colour, polarHue.Lighter(TitanSeaDepth), shattered * 0.1f * c.PolarJet);

                // Small convection cells over the open ring.
                float cells = 0.5f + 0.5f * MathF.Sin((island / MathF.Max(coreRadius, 0.05f)) * 9f
                    + 0.6f * Fbm(
                        coneMeridian * MathF.Sin(lon) * 9f + c.Ox(34),
                        coneThroat * 9f + c.Oy(34),
                        coneMeridian * MathF.Cos(lon) * 9f + c.Oz(34),
                        2,
                        0.5f));
                // Changes brightness by at most ±3% × PolarJet, and only where liquidOuter is
                // non-zero.
                colour *= 1f + 0.06f * c.PolarJet * liquidOuter * (cells - 0.5f);
            }

            // Edges run from a fraction of the radius down to 0, so the ice tint grows towards the
            // pole. Its weight rises with both strength and jet.
            float iceMix = SmoothStep(radius * (0.3f - TerraRidgeShare * c.PolarJet), 0f, island);
            colour = Rgb.Mix(colour, polarHue * 0.7f,
                iceMix * (0.4f * strength + TitanSeaDepth * c.PolarJet));

            if (c.PolarJet > 0f)
            {
                // A soft brighter collar ringing the pole.
                float collarWidth = radius * TitanShallowLift;
                // Gaussian centred at island = collarWidth. Its spread is collarWidth ×
                // sqrt(TerraRidgeShare).
                float collar = MathF.Exp(-(island - collarWidth) * (island - collarWidth) / (collarWidth * collarWidth * TerraRidgeShare));
                colour = Rgb.Mix(colour, polarHue.Lighter(0.4f),
                    collar * 0.3f * c.PolarJet);
            }
            return colour;
        }

        // The lobes are dealt in an absolute frame rather than one mirrored
        // per hemisphere, and each pole draws its own seed, so the two caps
        // differ.
        private static Rgb PolarCyclones(
            Context c, Rgb colour, float lon, float lat, Rgb polarHue)
        {
            // Below 0.005 the cyclones are skipped. Pixels farther from the pole than
            // PolarStormReach are also skipped further down.
            float amount = c.PolarCyclones;
            if (amount <= 0.005f)
            {
                return colour;
            }

            float island = MathF.PI / 2f - MathF.Abs(lat);
            if (island > PolarStormReach)
            {
                return colour;
            }

            bool north = lat >= 0f;
            uint seed = c.SeedFor(north ? 23 : 24);

            // ---- The layout, dealt in an absolute frame -----------------
            float bearing = Unit(seed) * MathF.PI * 2f;
            // Longitude is negated in the south. originX and originY then form a flat polar-plane
            // position: the distance from the pole in the direction along. For example, island 0.1
            // with along 0 gives (0.1, 0).
            float along = (north ? lon : -lon) + bearing;
            float originX = island * MathF.Cos(along);
            float originY = island * MathF.Sin(along);

            // Lobe count is 5 at amount 0 and 9 at amount 1; amount 0.5 gives 7. The clamp also
            // holds the count in range for amounts outside [0, 1].
            int lobes = Math.Clamp((int)MathF.Round(5f + 4f * amount), 5, 9);
            Rgb[] palette = c.Palette;

            // ---- The whole swirl as one rigid turn ----------------------
            //
            // Every lobe adds its own twist to one shared warped position,
            // and all noise below reads that warped position, so the cloud
            // around the lobes turns with them.
            float ox = originX, oy = originY;
            // disk holds the largest lobe body seen so far and spin holds that lobe's spiral
            // pattern. stroke holds the strongest core spot.
            float disk = 0f, spin = 0f, stroke = 0f;
            float fieldZ = north ? c.Oz(40) : c.Oz(41);
            // Both fields are sampled once at the unwarped origin and shared by every lobe. This
            // keeps lobe edges consistent as the loop runs.
            float fieldX = Fbm(originX * 7f + c.Ox(45), originY * 7f + c.Oy(45), fieldZ, 2, 0.5f);
            float fieldY = Fbm(originX * 18f + c.Ox(46), originY * 18f + c.Oy(46), fieldZ, 2, 0.5f);
            float gas = 1f;

            // Runs lobes + 1 times. The final pass (i == lobes) is a central cyclone at the pole,
            // with no offset, no angle jitter and a 1.15 × radius.
            for (int i = 0; i <= lobes; i++)
            {
                bool centre = i == lobes;

                // Each lobe draws from the pole seed plus its index times a different large
                // multiplier per property. This gives independent angle, reach and radius per
                // lobe.
                uint salt = Next(seed + (uint)(i * 7919));
                float angle = centre ? 0f
                    : 0.25f * (Unit(salt) - 0.5f);
                // Lobes sit evenly around a ring, each jittered by at most ±0.125 rad.
                float angleRad = MathF.PI * 2f * i / lobes + angle;

                // Ring distance is 0.13, varied by at most ±9%.
                float reach = 0.13f * (1f + (centre ? 0f
                    : 0.18f * (Unit(Next(seed + (uint)(i * 104729))) - 0.5f)));
                float dx = centre ? 0f : reach * MathF.Cos(angleRad);
                float dy = centre ? 0f : reach * MathF.Sin(angleRad);
                // Outer lobes get 0.85 to 1.15 × CycloneRadius; the centre gets exactly 1.15 ×.
                float radius = CycloneRadius
                    * (centre ? 1.15f
                        : 0.85f + 0.3f * Unit(Next(seed + (uint)(i * 15485863))));

                float fx = originX - dx;
                float fy = originY - dy;
                // Distance from this lobe's centre in lobe radii. Past 2.4 the lobe adds no twist,
                // body or stroke.
                float radial = MathF.Sqrt(fx * fx + fy * fy) / radius;
                if (radial > 2.4f)
                {
                    continue;
                }

                // Twist is 2.2 rad at the lobe centre and decays as a Gaussian. It fades to zero
                // between 1.3 and 2.4 radii, so the skip at 2.4 leaves no jump. At radial 1 it is
                // 2.2 × e^−0.45 ≈ 1.40 rad.
                float twist = 2.2f * MathF.Exp(-radial * radial * 0.45f)
                    * (1f - SmoothStep(1.3f, 2.4f, radial));
                float spinX = MathF.Cos(twist);
                float spinY = MathF.Sin(twist);
                // Rotates the lobe-relative offset by twist and adds only the displacement to the
                // shared position. Overlapping lobes therefore stack their swirls instead of
                // replacing each other.
                ox += fx * spinX - fy * spinY - fx;
                oy += fx * spinY + fy * spinX - fy;

                // The noise fields roughen the distance, so body (1 inside 0.6, 0 beyond 1.3) gets
                // ragged edges.
                float belt = radial * (1f + 0.3f * fieldX + 0.08f * fieldY);
                float body = 1f - SmoothStep(0.6f, 1.3f, belt);
                // Only the lobe with the strictly largest body sets the spiral. Each salt step
                // gives a fresh draw: 4 to 7 arms, tightening 6 to 11 and a gas factor of 0.85 to
                // 1.15.
                if (body > disk)
                {
                    disk = body;
                    salt = Next(salt);
                    float cells = 4f + MathF.Floor(Unit(salt) * 4f);
                    salt = Next(salt);
                    float tightening = 6f + 5f * Unit(salt);
                    salt = Next(salt);
                    gas = 0.85f + 0.3f * Unit(salt);
                    // The spiral value stays in [0, 1]. The trailing SmoothStep flattens it to 0.5
                    // near the lobe centre, where the arm angle is undefined.
                    spin = 0.5f + 0.5f * MathF.Sin(
                        cells * MathF.Atan2(fy, fx) + tightening * radial
                        - 1.5f * twist + 2.5f * fieldX + 1.5f * fieldY)
                        * SmoothStep(0.05f, 0.45f, radial);
                }
                // Narrow spot at each lobe centre; radial 0.27 gives about 0.36.
                stroke = MathF.Max(stroke, MathF.Exp(-radial * radial * 14f));
            }

            // Every noise sample from here reads the twisted position (ox, oy), so the surrounding
            // cloud turns with the lobes.
            float detail = Fbm(ox * 5f + c.Ox(40), oy * 5f + c.Oy(40), fieldZ, c.OctavesFor(5f, 3), 0.5f);
            float fine = Fbm(ox * 5f + c.Ox(41), oy * 5f + c.Oy(41), fieldZ + 3.1f, c.OctavesFor(5f, 3), 0.5f);
            float offset = Fbm(
                ox * 9f + 1.8f * detail + c.Ox(42),
                oy * 9f + 1.8f * fine + c.Oy(42),
                fieldZ, c.OctavesFor(9f, 5), 0.5f);
            float hollow = Fbm(ox * 16f + 2.2f * detail + c.Ox(43),
                oy * 16f + 2.2f * fine + c.Oy(43), fieldZ, c.OctavesFor(16f, 4), 0.5f);
            // Near 1 only where hollow is close to zero, which draws thin lanes along the noise's
            // zero crossings.
            float lanes = 1f - SmoothStep(0f, 0.3f, MathF.Abs(hollow));

            (float nearest, float second) = Worley(ox * 26f + 0.9f * detail + c.Ox(44),
                oy * 26f + 0.9f * fine + c.Oy(44), fieldZ, c.SeedFor(north ? 25 : 26));

            // between is high near a Worley point. gap is high where the second-nearest point is
            // well beyond the nearest, that is, away from cell borders.
            float between = 1f - SmoothStep(0f, 0.3f, nearest);
            float gap = SmoothStep(0f, 0.25f, second - nearest);

            // Noise-jittered distance from the pole, so the storm region fades out with a ragged
            // edge between 0.28 and PolarStormReach.
            float ember = island + 0.14f * detail + 0.06f * offset;
            float fade = 1f - SmoothStep(0.28000003f, PolarStormReach, ember);

            Rgb tint = polarHue * (0.58f + 0.42f * (0.5f + 0.5f * offset));
            Rgb bridge = Rgb.Mix(palette[0], palette[2], 0.35f);
            Rgb reef = Rgb.Mix(tint, Rgb.Mix(polarHue.Lighter(0.25f), bridge, 0.45f), lanes * 0.24f + 0.06f * gap);
            reef = Rgb.Mix(reef, Rgb.Mix(polarHue.Lighter(0.3f), bridge, 0.3f), between * 0.2f);

            // The weight reaches its full fade value once amount is 0.9 or more.
            colour = Rgb.Mix(colour, reef, fade * MathF.Min(1f, 0.55f + 0.5f * amount));

            if (disk > 0f)
            {
                // Lobe colouring appears only where some lobe body covers the pixel.
                Rgb eye = Rgb.Mix(palette[0], polarHue.Lighter(0.2f), TitanSeaDepth);
                Rgb fold = Rgb.Mix(polarHue * PolarCalmStart, eye,
                    (TerraRidgeShare + 0.2f * spin * (0.6f + 0.4f * lanes) * SmoothStep(0.1f, 0.5f, disk)
                        + 0.12f * lanes) * gas);
                colour = Rgb.Mix(colour, fold, disk * (0.4f + 0.3f * amount));
                // Peaks where disk is 0.55, partway through a lobe's soft edge, which gives a
                // faint bright rim.
                float deepest = MathF.Exp(-(disk - 0.55f) * (disk - 0.55f) * 30f);
                colour = Rgb.Mix(colour, eye.Lighter(0.15f), deepest * 0.1f * amount);
            }

            // Darker sea inside the cores.
            return Rgb.Mix(colour, polarHue * 0.55f, stroke * TitanSeaDepth * amount);
        }

        /// <summary>
        /// Binary search for the last index in [0, BandCount − 1] whose edge is at or below s. It
        /// assumes BandEdges ascends, and it never reads edges[0]. BandColour reads edges[index +
        /// 1], so the array needs BandCount + 1 entries.
        /// </summary>
        private static int BandIndex(Context c, float s)
        {
            float[] edges = c.BandEdges;
            int lo = 0;
            int hi = c.BandCount - 1;
            while (lo < hi)
            {
                // Rounds mid up so that lo = mid always moves forward when hi = lo + 1. For edges
                // {−1, −0.5, 0, 0.5, 1} with 4 bands and s = 0.2, the search gives mid 2 (lo = 2),
                // then mid 3 (hi = 2), and returns 2.
                int mid = (lo + hi + 1) >> 1;
                if (edges[mid] <= s)
                {
                    lo = mid;
                }
                else
                {
                    hi = mid - 1;
                }
            }

            return lo;
        }

        // ---- Giant bands -------------------------------------------------
        //
        // Tone and tint are separate axes rather than one pair per position.
        private static Rgb BandColour(Context c, float s, float turbulence)
        {
            return BandColour(c, s, turbulence, out _);
        }

        private static Rgb BandColour(
            Context c, float s, float turbulence, out float blendedTone)
        {
            // Clamped so the search never runs off either end.
            s = Math.Clamp(s, -0.9999f, 0.9999f);
            int index = BandIndex(c, s);

            float lower = c.BandEdges[index];
            float upper = c.BandEdges[index + 1];
            // Position inside the band from 0 to 1. Edges 0 and 0.5 with s = 0.2 give 0.4.
            float blend = (s - lower) / (upper - lower);

            // ---- Interpolated attributes --------------------------------
            float tone = c.BandTone[index];
            float tint = c.BandTint[index];
            float shade = c.BandShade[index];
            float warm = ((GasData)c.Data).Warm[index];

            float soft = ((GasData)c.Data).Soft;
            // Size of the edge-blend zone as a fraction of the band. The 0.1 / width term widens
            // the zone for narrow bands, capped at 0.45: a band 0.5 wide gives at least 0.2.
            float half = Math.Max(LavaLimb + 0.1f * (1f - turbulence) + 0.4f * soft,
                MathF.Min(0.1f / (upper - lower), 0.45f));
            // Widened separately for a dwarf.
            if (((GasData)c.Data).Dwarf)
            {
                half = MathF.Min(half * 1.5f, 0.48f);
            }

            float sharp = ((GasData)c.Data).Sharp[index];
            // sharp shifts the blend zone between the two ends of the band. At sharp 1 the lower
            // zone is 1.3 × half and the upper zone 0.8 × half.
            float inner = half * (0.7f + 0.6f * sharp);
            float outer = half * (0.8f + 0.6f * (1f - sharp));

            GasData gasData = (GasData)c.Data;
            bool dwarf = gasData.Dwarf;

            // Blend towards the neighbouring band near each edge.
            float near = blend < inner && index > 0
                ? 0.5f - 0.5f * SmoothStep(0f, inner, blend)
                : 0f;
            // near falls from 0.5 at the lower edge to 0 at blend = inner, and far rises from 0 to
            // 0.5 at the upper edge. Two neighbouring bands therefore meet at an even mix on their
            // shared edge. The first band skips near and the last band skips far.
            float far = blend > 1f - outer && index < c.BandCount - 1
                ? 0.5f * SmoothStep(1f - outer, 1f, blend)
                : 0f;
            if (near > 0f)
            {
                tone += (c.BandTone[index - 1] - tone) * near;
                tint += (c.BandTint[index - 1] - tint) * near;
                shade += (c.BandShade[index - 1] - shade) * near;
                warm += (gasData.Warm[index - 1] - warm) * near;
            }

            if (far > 0f)
            {
                tone += (c.BandTone[index + 1] - tone) * far;
                tint += (c.BandTint[index + 1] - tint) * far;
                shade += (c.BandShade[index + 1] - shade) * far;
                warm += (gasData.Warm[index + 1] - warm) * far;
            }

            // Towards the poles the bands come to rest. Written after the
            // blend, because the blend would overwrite it.
            float rest = SmoothStep(
                    dwarf ? 0.59999996f : PolarCalmStart,
                    PolarCalmEnd,
                    MathF.Abs(s))
                * (dwarf ? 0.9f : 0.6f);

            // Near the poles, tone is pulled towards half the contrast, tint is removed and shade
            // is pushed to 1. At most 60% applies, or 90% for a dwarf.
            tone += (((GasData)c.Data).Contrast * 0.5f - tone) * rest;
            tint *= 1f - rest;
            shade += (1f - shade) * rest;

            // The tone is reported out after the polar rest, so callers see the tone that coloured
            // the pixel.
            blendedTone = tone;

            // ---- The colour that actually carries -----------------------
            Rgb[] palette = c.Palette;
            Rgb baseColour = Rgb.Mix(palette[0], palette[1], tone);
            Rgb colour = Rgb.Mix(baseColour, palette[2], tint);

            // Brightness is scaled by how far tone sits from mid-contrast, times ValueGain. This
            // fades out between |s| = 0.6 and PolarMergeStart.
            float variance = 1f + ((GasData)c.Data).ValueGain * (1f - SmoothStep(0.6f, PolarMergeStart, MathF.Abs(s)))
                * (tone - ((GasData)c.Data).Contrast * 0.5f);
            // warm raises red and lowers blue by the same fraction; warm 0.1 gives R × 1.1 and B ×
            // 0.9.
            return new Rgb(
                colour.R * (1f + warm), colour.G,
                colour.B * (1f - warm))
                * (shade * variance);
        }

        // ---- Hazy & Cloudy bodies ---------------------------------------
        private static float HazyDraw(Context c, uint salt, float low, float high)
        {
            // Multiplication binds before XOR, so this is seed ^ (salt × 2654435761) with uint
            // wraparound. The result depends only on the body seed and salt, so every Hazy call
            // for the same body gets the same per-body constants.
            return low + (high - low) * Unit(Next(c.Seed ^ salt * 2654435761u));
        }

        private static Rgb Hazy(Context c, float x, float y, float z)
        {
            Rgb[] palette = c.Palette;

            float band = HazyDraw(c, 1, 3f, 8f);
            // Magnitude 0.16 to 0.32, with the sign set by a separate draw. Below it is used to
            // brighten one hemisphere and darken the other.
            float crush = HazyDraw(c, 5, 0.16f, 0.32f)
                * (HazyDraw(c, 12, 0f, 1f) < 0.5f ? -1f : 1f);
            float dark = HazyDraw(c, 3, 0.3f, 0.6f);
            float lift = HazyDraw(c, 8, 0.4f, 1f);
            // A minority of draws put an ice cap on both poles.
            bool flip = HazyDraw(c, 9, 0f, 1f) < 0.4f;
            float aligned = HazyDraw(c, 6, 0f, 1f);
            float polarStrength = 0.5f + 0.5f * HazyDraw(c, 13, 0f, 1f);
            // This facing weight scales most of the detail layers below, so they fade out towards
            // the limb.
            float facing = SmoothStep(0f, 0.3f, Facing(c, z));

            float latitude = MathF.Asin(Math.Clamp(y, -1f, 1f));
            float turn = MathF.Atan2(x, z);

            // ---- Layout --------------------------------------------------
            float meander = Fbm(x * 1.6f + c.Ox(0), y * 4.5f + c.Oy(0), z * 1.6f + c.Oz(0), 3, 0.5f);
            float northward = Fbm(x * 2.6f + c.Ox(1), y * 3.4f + c.Oy(1), z * 2.6f + c.Oz(1), 3, 0.5f);
            float eastward = Fbm(x * 2.6f + c.Ox(2) + 7f, y * 3.4f + c.Oy(2), z * 2.6f + c.Oz(2), 3, 0.5f);

            // Runs from −1 in the south to +1 in the north, switching over ±0.15 rad. The swirl
            // therefore bends the bands in opposite senses in the two hemispheres.
            float slant = 2f * SmoothStep(-0.15f, 0.15f, latitude) - 1f;
            // On a sphere this goes from 0 at turn 0 up to 2 at ±π. Otherwise it is
            // sin(min(|turn|, π/2)) × 1.3, which lies in [0, 1.3].
            float eastern = c.Sphere
                ? 2f * MathF.Abs(MathF.Sin(turn * 0.5f))
                : MathF.Sin(MathF.Min(MathF.Abs(turn), MathF.PI * 0.5f)) * 1.3f;
            float swirl = c.Turbulence * 0.22f * (eastern - 0.6f) * slant;
            // Latitude normalised to about −1 to 1, shifted by the swirl and two small noise
            // terms.
            float wavelet = (latitude + swirl) / (MathF.PI * 0.5f) + 0.05f * meander + 0.035f * eastward;

            float vortex = band * (0.6f + 0.4f * c.Bands);
            // vortex sets the number of full sine cycles from pole to pole: band 5 with Bands 1
            // gives 5 cycles. The phase is a per-body draw in [0, 2π).
            float streams = MathF.Sin(wavelet * MathF.PI * vortex + Unit(c.Seed) * 6.2832f);
            float ice = MathF.Sin(wavelet * MathF.PI * vortex * 1.9f + Unit(c.Seed >> 3) * 6.2832f + 1.7f * northward);

            // Mixes the main band wave with a 1.9× harmonic. Bands scales the contrast from 0.45
            // to 1.25 before the SmoothStep.
            float peak = 0.5f + 0.5f * (0.7f * streams + 0.3f * ice) * (0.45f + 0.8f * c.Bands);
            peak = SmoothStep(0.05f, 0.95f, peak);

            Rgb colour = Rgb.Mix(palette[0].Lighter(0.1f), palette[1], peak * 0.85f);
            colour = Rgb.Mix(colour, palette[2], SmoothStep(0.65f, 1f, peak) * 0.3f);

            // ---- Polar convergence -------------------------------------
            float shade = Math.Clamp(y * 1.6f, -1f, 1f);
            // crush lightens one hemisphere and darkens the other, by at most its own magnitude
            // once |y| ≥ 0.625. The next line darkens towards palette[1] where y is negative.
            colour *= 1f + crush * shade;
            colour = Rgb.Mix(colour, palette[1] * 1.05f, dark * SmoothStep(-0.2f, 0.9f, -shade) * 0.5f);

            float sway = Fbm(x * 1.1f + c.Ox(4) + 5f, y * 1.3f + c.Oy(4),
                    z * 1.1f + c.Oz(4), 2, 0.5f);
            colour *= 1f + 0.12f * sway * facing;

            float shadow = Fbm(x * 2.2f + c.Ox(6), y * 2.2f + c.Oy(6),
                    z * 2.2f + c.Oz(6), c.OctavesFor(2.2f, 5), 0.5f);
            colour *= 1f + 0.16f * shadow * polarStrength * (1f - 0.4f * aligned) * facing;

            float ridge = Fbm(x * 1.5f + c.Ox(9) + 2f, y * 2.4f + c.Oy(9),
                    z * 1.5f + c.Oz(9), 3, 0.5f);
            colour *= 1f + 0.2f * (SmoothStep(-0.05f, 0.45f, ridge)
                                   - SmoothStep(0.05f, -0.45f, ridge)) * polarStrength * facing;

            // ---- Where the definition lives -----------------------------
            //
            // The cloud layers read a position pushed sideways by the two
            // warp fields.
            float outward = x + 0.12f * northward;
            float sideways = z + 0.12f * eastward;
            float cloud = StretchedFbm(
                outward, y, sideways,
                1.5f, 7f, c.Ox(7), c.Oy(7), c.Oz(7), c.OctavesFor(7f, 4), 0.5f);
            colour *= 1f + (0.02f + 0.045f * c.Turbulence) * cloud * facing;
            float swell = Fbm(x * 3.5f + c.Ox(12), y * 5f + c.Oy(12), z * 3.5f + c.Oz(12), 3, 0.5f);
            float along = Fbm(
                outward * 6f + 1.3f * swell + c.Ox(10), y * 9f + c.Oy(10), sideways * 6f + 1.3f * swell + c.Oz(10),
                c.OctavesFor(9f, 4), 0.5f);
            colour *= 1f + (0.05f + 0.04f * c.Turbulence) * along * facing;

            // ---- Fine grain, only up close -------------------------------
            if (c.Pixel < 0.008333334f)
            {
                float particulate = SmoothStep(0.008333334f, 0.0029166667f, c.Pixel);
                float speckle = Fbm(
                    x * 14f + c.Ox(13), y * 20f + c.Oy(13), z * 14f + c.Oz(13), 3, 0.5f);
                float grain = Fbm(
                    outward * 26f + 1.5f * speckle + c.Ox(3), y * 36f + c.Oy(3),
                    sideways * 26f + 1.5f * speckle + c.Oz(3), c.OctavesFor(26f, 4), 0.55f);
                colour *= 1f + 0.1f * grain * facing * particulate;
            }

            // Brighter high air, warped exactly as the clouds above are.
            if (aligned > 0.2f)
            {
                float aloft = StretchedFbm(
                    outward, y, sideways,
                    1.6f, 6f, c.Ox(5), c.Oy(5), c.Oz(5), 3, 0.5f);
                colour = Rgb.Mix(colour, palette[0].Lighter(0.4f),
                    SmoothStep(0.1f, 0.5f, aloft) * aligned * 0.3f * facing);
            }

            // ---- The ice caps -------------------------------------------
            float cap = 1f - (TitanHemisphereContrast + IceLayoutShare * c.IceCaps) * 0.55f;
            float dayside = SmoothStep(
                cap - 0.2f,
                cap + 0.14f,
                y + 0.09f * meander);
            // A flip draw adds a southern cap at 80% strength using the mirrored threshold.
            if (flip)
            {
                dayside = MathF.Max(dayside, SmoothStep(cap - 0.2f, cap + 0.14f, -y + 0.09f * meander) * 0.8f);
            }

            // A thin ring within 0.09 of |y| = cap − 0.2, drawn in both hemispheres whether or not
            // the body flipped.
            float eyewall = SmoothStep(0.09f, 0f, MathF.Abs(MathF.Abs(y) - (cap - 0.2f)));
            colour = Rgb.Mix(colour, palette[2] * 0.85f, dayside * 0.9f);
            colour = Rgb.Mix(colour, palette[0].Lighter(0.15f), eyewall * TerraRidgeShare * c.IceCaps);

            float rim = Facing(c, z);
            colour *= Limb(c, z, 0.12f);

            // ---- A tinted glow towards the limb -------------------------
            float aurora = HazyDraw(c, 14, 0f, 1f);
            Rgb tracer = Rgb.Mix(palette[0].Lighter(0.3f),
                aurora < 0.55f ? new Rgb(0.95f, 0.7f, 0.4f)
                : aurora < 0.8f ? new Rgb(0.78f, 0.82f, 0.9f)
                : new Rgb(0.8f, 0.68f, 0.9f), 0.5f).Saturated(0.7f);
            // Zero where rim is 1 and growing towards the edge; the 0.04 floor caps it at 24. Rim
            // 0.5 gives 1, so intensity is 1 − e^−0.16 ≈ 0.15; at the floor intensity is about
            // 0.98.
            float nightside = 1f / MathF.Max(rim, 0.04f) - 1f;
            float intensity = 1f - MathF.Exp(-0.16f * nightside);
            colour = Rgb.Mix(colour, tracer, intensity * lift * 0.45f);

            // Stretches contrast by 1.3 around mid-grey, which can push channels outside [0, 1]
            // until Clamped at the end.
            colour = new Rgb(
                (colour.R - 0.5f) * 1.3f + 0.5f,
                (colour.G - 0.5f) * 1.3f + 0.5f,
                (colour.B - 0.5f) * 1.3f + 0.5f);

            // Which of the recorded cloud colours this body leans towards,
            // seeded per body.
            float swatch = HazyDraw(c, 16, 0f, 1f);
            Rgb wash = swatch < 0.4f ? new Rgb(0.82f, 0.54f, 0.26f)
                : swatch < 0.65f ? new Rgb(0.7f, 0.6f, 0.38f)
                : swatch < 0.85f ? new Rgb(0.66f, 0.7f, 0.46f)
                : new Rgb(0.55f, 0.6f, 0.7f);

            // Keeps the pixel's luma but takes the wash's hue. The 0.05 floor bounds the division.
            Rgb tinted = wash * (colour.Luma / MathF.Max(wash.Luma, 0.05f));
            colour = Rgb.Mix(colour, tinted, 0.4f);

            float chroma = colour.Chroma;
            // Caps chroma at 0.24 by scaling saturation down in proportion.
            if (chroma > 0.24f)
            {
                colour = colour.Saturated(0.24f / chroma);
            }

            return colour.Clamped();
        }

        /// <summary>
        /// The granule cell frequency for a cell size in [0, 1] at a given
        /// pixel size, capped at 90 and so that a cell never shrinks much
        /// below three pixels.
        /// </summary>
        internal static float StarCellFrequency(float cellSize, float pixel)
        {
            // The power curve gives 90 at cellSize 0 and 90 × 0.015555555 ≈ 1.4 at cellSize 1. A
            // pixel size of 0.01 caps it at 32.
            float floorCap = MathF.Min(0.32f / pixel, 90f);
            return MathF.Min(90f * MathF.Pow(0.015555555f, Saturate(cellSize)), floorCap);
        }

        /// <summary>
        /// The granule frequency a sphere will use once its texture is drawn
        /// at <paramref name="sizePx"/> pixels.
        /// </summary>
        public static float StarCellFrequency(BodyGeneratedArt art, int sizePx)
        {
            ArgumentNullException.ThrowIfNull(art);
            ValidateSize(sizePx);
            // The pixel size comes from half the texture size times DisplayCutout. If
            // DisplayCutout were 1, 512 pixels would give 1/256.
            float pixel = 1f / (float)(sizePx * 0.5 * DisplayCutout);
            return StarCellFrequency((float)Math.Clamp(art.StarCellSize, 0d, 1d), pixel);
        }

        /// <summary>
        /// Nearest and second-nearest distances to the jittered points around
        /// one cell, with the points' hue averaged by closeness. The points
        /// come from a memo shared across draws, see <see
        /// cref="GranuleNeighbourhoods"/>.
        /// </summary>
        private static (float Θ, float Δ, float Hue) GranuleCells(
            Context c, float x, float y, float z, int stream, int slot)
        {
            int cellX = FastFloor(x);
            int cellY = FastFloor(y);

            int cellZ = FastFloor(z);
            float nearestSquared = 9f;
            float nextSquared = 9f;

            float massSum = 0f;
            float hueSum = 0f;

            // Points come back packed as x, y, z, hue quadruples. The memo is created on first use
            // and kept on the Context for later draws.
            float[] jittered = (c.GranuleMemo ??= new GranuleNeighbourhoods())
                .Points(slot, cellX, cellY, cellZ, c.SeedFor(stream));
            // Reads 27 points (108 floats in steps of 4). The starting squared distance of 9 caps
            // both returned distances at 3.
            for (int column = 0; column < 108; column += 4)
            {

                float deltaX = jittered[column] - x;
                float deltaY = jittered[column + 1] - y;
                float deltaZ = jittered[column + 2] - z;
                float distanceSquared = deltaX * deltaX + deltaY * deltaY + deltaZ * deltaZ;

                // Gaussian closeness weight for averaging hue. The 1e-6 floor on the sum avoids
                // dividing by zero when every point is far away.
                float mass = MathF.Exp(-distanceSquared * 5f);
                massSum += mass;
                hueSum += mass * jittered[column + 3];
                if (distanceSquared < nearestSquared)
                {
                    nextSquared = nearestSquared;
                    nearestSquared = distanceSquared;
                }
                else if (distanceSquared < nextSquared)
                {
                    nextSquared = distanceSquared;
                }
            }

            return (MathF.Sqrt(nearestSquared), MathF.Sqrt(nextSquared), hueSum / MathF.Max(massSum, 1e-6f));
        }

        /// <summary>
        /// One granule stream's brightness offset at a point, from warped
        /// cells: brighter at the cell centres, darker along their edges.
        /// </summary>
        private static float GranuleScale(
            Context c, float x, float y, float z, float frequency, int stream, float wobble)
        {
            float px = x * frequency + c.Ox(16 + stream);
            float py = y * frequency + c.Oy(16 + stream);
            float pz = z * frequency + c.Oz(16 + stream);

            // The position is warped by low-frequency noise scaled by 2 × wobble, plus a fixed 0.2
            // of higher-frequency jitter. The offsets 16 + stream keep each stream's pattern
            // apart.
            float warpX = Noise(px * 0.8f + c.Ox(5), py * 0.8f + c.Oy(5), pz * 0.8f + c.Oz(5));
            float warpY = Noise(px * 0.8f + c.Ox(6), py * 0.8f + c.Oy(6), pz * 0.8f + c.Oz(6));
            float warpZ = Noise(px * 0.8f + c.Ox(7), py * 0.8f + c.Oy(7), pz * 0.8f + c.Oz(7));
            float jitterX = Noise(px * 2.6f + c.Ox(30), py * 2.6f + c.Oy(30), pz * 2.6f + c.Oz(30));
            float jitterY = Noise(px * 2.6f + c.Ox(31), py * 2.6f + c.Oy(31), pz * 2.6f + c.Oz(31));
            float jitterZ = Noise(px * 2.6f + c.Ox(32), py * 2.6f + c.Oy(32), pz * 2.6f + c.Oz(32));
            px += wobble * 2f * warpX + 0.2f * jitterX;
            py += wobble * 2f * warpY + 0.2f * jitterY;
            pz += wobble * 2f * warpZ + 0.2f * jitterZ;

            (float nearest, float second, float hue) = GranuleCells(c, px, py, pz, stream, stream);
            float centre = MathF.Exp(-nearest * nearest * 2.2f);
            float edge = SmoothStep(0f, 1.05f, second - nearest);
            // Sharpens the edge term while keeping 0 at 0 and 1 at 1: edge × (0.35 ×
            // smoothstep(edge) + 0.65).
            edge *= edge * (3f - 2f * edge) * 0.35f + 0.65f;
            // Centred so the result swings around zero. At a cell centre far from any border with
            // hue 0.5 it gives 1 − 0.5 = 0.5. On a border with nearest 0.5 it gives about 0.45 ×
            // 0.79 − 0.5 ≈ −0.15.
            return (0.45f + 0.55f * edge) * (0.5f + 0.5f * centre) * (1f + 1.1f * (hue - 0.5f)) - 0.5f;
        }

        /// <summary>
        /// Sets the granule frequency and lays out the star's spots, each
        /// with a smaller puff trailing it.
        /// </summary>
        private static void PrepareStar(Context c)
        {
            c.GranuleFrequency = StarCellFrequency(c.Cells, c.Pixel);

            // Each storm also gets a trailing puff, so the list holds twice as many entries.
            // MathF.Round rounds halves to even: Storms 0.5 gives round(4.5) = 4 storms and 8
            // entries.
            int doubleStorms = (int)MathF.Round(c.Storms * 9f);
            c.StormList = new Storm[doubleStorms * 2];
            c.StormCount = doubleStorms * 2;
            uint phase = c.SeedFor(9);
            for (int i = 0; i < doubleStorms; i++)
            {
                // Latitude is kept away from the equator, on either side.
                phase = Next(phase);
                // Latitude magnitude is 0.12 to 0.54 rad, and the sign comes from the next draw.
                // The phase then advances twice, so the sign draw is not reused for longitude.
                float latitude = (0.12f + Unit(phase) * 0.42f) * (Unit(Next(phase)) < 0.5f ? -1f : 1f);
                phase = Next(Next(phase));
                float longitude = (Unit(phase) * 2f - 1f) * LonSpan(c, 1.2f);
                phase = Next(phase);
                // Squaring the draw favours small spots, giving a base of 0.03 to 0.11. Storms
                // then scales this by 0.6 to 2.0.
                float stretch = (0.03f + Unit(phase) * Unit(phase) * 0.08f) * (0.6f + 1.4f * c.Storms);

                c.StormList[i * 2] = new Storm
                {
                    Lon = longitude,
                    Lat = latitude,
                    CosLat = MathF.Cos(latitude),
                    A = stretch,
                    B = stretch,
                };
                // A smaller puff trailing this one by 3.4 widths, nudged in
                // latitude.
                float puffStretch = stretch * 0.5f;
                // The puff's latitude shifts by at most ±stretch/2. Its longitude offset is
                // divided by cos(lat), floored at 0.3, so the gap on the sphere stays about 3.4
                // widths at higher latitudes.
                float puffLatitude = latitude + (Unit(Next(phase)) - 0.5f) * stretch;
                c.StormList[i * 2 + 1] = new Storm
                {
                    Lon = longitude + stretch * 3.4f / MathF.Max(MathF.Cos(latitude), 0.3f),
                    Lat = puffLatitude,
                    CosLat = MathF.Cos(puffLatitude),
                    A = puffStretch,
                    B = puffStretch,
                };
            }
        }
    }
}
