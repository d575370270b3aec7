/*
 * Bakes a body's RGBA8 disc picture. Each entry point checks the size and buffer, builds a
 * per-bake Context with DiscContext, sets its orientation, flags a turned view and runs the
 * style's Prepare step. It then fills rows, in parallel through ForEachRow when it can, by mapping
 * each pixel onto the unit disc. SpherePoint lifts that disc point onto the sphere, and Paint
 * hands it to the style's painter. Points past RimClamp go through Sample, which pulls them back
 * to the clamp, and points outside the disc get a rim colour and a soft alpha. The airless-world
 * helpers add crater, basin, scarp, mare and plains terms from sample positions and hashed
 * per-cell draws.
 */
using System;

namespace GarleZa.Core.Bodies;

public static partial class PlanetArtBaker
{
    #region Airless-world retexturing
    /// <summary>
    /// Sums crater relief over w.Levels lattice levels, multiplying the frequency by 1.6 per level.
    /// At each level it visits the 2×2 block of nearest cells, and each occupied cell hashes to one
    /// crater centre and radius. Craters that do not reach the point, or that cover less than about
    /// a pixel, are skipped. The rest accumulate into the sample through AirlessCraterCell, which
    /// continues the same hash chain.
    /// </summary>
    private static CraterSample AirlessCraters(Context c, AirlessWorld w,
                                               float vx, float vy, float bury,
                                               float mareNear, float density, float squeeze)
    {
        var s = new CraterSample { Shade = 0f, Ejecta = 0f, Bowl = 0f, Flood = 0f };
        // At or below this density threshold the all-zero sample comes back unchanged, so no level
        // is evaluated.
        if (density <= IceDeepMaximumPixel) return s;

        float basePrefix = w.BaseFrequency;
        for (int level = 0; level < w.Levels; level++, basePrefix *= 1.6f)
        {
            // occupied is the chance that a cell holds a crater, and bury thins it per level.
            // Example: density 1, LevelDensity 0.5, bury 0.4 and LevelBury 0.5 give 0.5·(1−0.2) =
            // 0.4. The cap keeps it at or below 0.95.
            float occupied = System.MathF.Min(density * w.LevelDensity[level] * (1f - bury * w.LevelBury[level]), 0.95f);
            if (occupied <= 0f) continue;

            // The offset index wraps at 48, so levels 0 and 48 share offsets, while level still
            // shifts the mask noise directly.
            int octave = level % 48;
            // Regional mask: crater fields and bare ground alternate.
            occupied = System.MathF.Min(occupied * (TitanSeaDepth + CycloneTwistFade * SmoothStep(-0.35f, 0.4f,
                           Noise(vx * basePrefix * 0.09f + c.Ox(octave) + 13f * level,
                                 vy * basePrefix * 0.09f + c.Oy(octave), 3.7f * level))), 0.95f);

            float px = vx * basePrefix + c.Ox(octave);
            float py = vy * basePrefix + c.Oy(octave);
            // Flooring p−0.5 picks the two cells on the nearer side of each axis. Example: px 3.2
            // gives cells 2 and 3, and px 3.8 gives cells 3 and 4. A centre anywhere inside a
            // farther cell is then at least half a cell away.
            int cx0 = FastFloor(px - 0.5f), cy0 = FastFloor(py - 0.5f);
            uint seed = c.SeedFor(20 + level);
            // One output pixel's size in this level's cell units.
            float px2 = basePrefix * c.Pixel;

            for (int cj = 0; cj < 4; cj++)
            {
                // The two low bits of cj pick the corner: 0 → (cx0,cy0), 1 → (cx0+1,cy0), 2 →
                // (cx0,cy0+1), 3 → (cx0+1,cy0+1).
                int ncy = cy0 + (cj >> 1);
                int ncx = cx0 + (cj & 1);
                // The first draw decides occupancy, and later draws follow through Next. Every
                // property therefore comes from one chain rooted at the cell, level and seed
                // passed to Hash.
                uint h = Hash(ncx, ncy, level, seed);
                if (Unit(h) >= occupied) continue;
                h = Next(h);
                float ccx = ncx + Unit(h); h = Next(h);
                float ccy = ncy + Unit(h); h = Next(h);
                float hm = Unit(h);
                // Radius in cell units. SizeSkew blends hm² towards hm³. Example: hm 0.5 gives
                // 0.07+0.22·0.25 = 0.125 at skew 0 and 0.07+0.22·0.125 = 0.0975 at skew 1.
                float radius = 0.07f + 0.22f * (hm * hm + (hm * hm * hm - hm * hm) * w.SizeSkew);
                float ddx = px - ccx, ddy = py - ccy;
                float d2 = ddx * ddx + ddy * ddy;
                float reach = AirlessReach * radius; if (d2 >= reach * reach) continue;

                // The crater radius measured in output pixels, scaled by squeeze.
                float rPixels = radius / px2 * squeeze;
                // fade is zero for craters under 0.9 pixels and full from 2.6 pixels, so craters
                // grow in smoothly as they resolve.
                float fade = SmoothStep(0.9f, 2.6f, rPixels);
                if (fade <= 0f) continue;

                // The 1e-6 keeps the division below finite at a crater's exact centre.
                float d = System.MathF.Sqrt(d2) + 1e-6f;
                float ux = ddx / d, uy = ddy / d;
                // lit is the dot product of the outward direction with the fixed unit vector
                // (−0.6, 0.8), the sign that turns radial slopes into shade.
                float lit = ux * -0.6f + uy * 0.8f;
                AirlessCraterCell(w, ref s, h, radius, basePrefix, d, ux, uy, lit,
                                  px2, squeeze, rPixels, fade, mareNear);
            }
        }
        // Overlapping craters can stack shade, so the total is bounded to [−0.6, 0.5].
        s.Shade = System.Math.Clamp(s.Shade, -0.6f, 0.5f);
        return s;
    }

    /// <summary>
    /// Turns one crater into shade and masks. It keeps drawing from the hash chain started in
    /// AirlessCraters, and the order of the Next calls fixes which draw feeds which property, so
    /// reordering them changes every crater. Relief is built as a radial slope from the bowl wall,
    /// rim, outer falloff, peak and terraces. That slope is multiplied by lit for shade, and
    /// ejecta, bowl and flood masks are merged in.
    /// </summary>
    private static void AirlessCraterCell(AirlessWorld w, ref CraterSample s, uint h, float r, float f,
                                          float d, float ux, float uy, float lit, float cellPixels, float squeeze,
                                          float rPixels, float fade, float mareNear)
    {
        h = Next(h);
        float age = Unit(h);
        // r / f is the radius back in sample coordinates. Craters larger there, from 0.05 to 0.12,
        // lose up to half their age, and Wear ages all of them.
        age = age * (1f - w.Wear) * (1f - 0.5f * SmoothStep(0.05f, 0.12f, r / f));
        // Youth pulls age towards 1. Example: age 0.4 with Youth 0.5 gives 0.4+0.6·0.5 = 0.7.
        age += (1f - age) * w.Youth;
        h = Next(h);
        float floodDraw = Unit(h);
        h = Next(h);
        float bx = Unit(h) * 2f - 1f; h = Next(h);
        float by = Unit(h) * 2f - 1f;
        // Normalises the drawn bend direction to unit length, and the 1e-4 guards a zero vector.
        float blen = 1f / System.MathF.Sqrt(bx * bx + by * by + 1e-4f);
        bx *= blen; by *= blen;
        float rilt = (0.015f + 0.075f * Unit(Next(h))) * w.Irregular;
        // These are cos/sin of 2θ and 3θ for the unit direction (ux,uy), from the double- and
        // triple-angle formulas. They give the rim two- and three-lobed wobble.
        float cos2 = ux * ux - uy * uy, sin2 = 2f * ux * uy;
        float cos3 = ux * (ux * ux - 3f * uy * uy), sin3 = uy * (3f * ux * ux - uy * uy);
        float tilt = rilt * (cos2 * bx + sin2 * by)
                   + rilt * 0.7f * (cos3 * (bx * bx - by * by) + sin3 * 2f * bx * by);
        // q is the distance over the lobed radius, so q = 1 lies on the rim, q < 1 inside it and q
        // > 1 outside.
        float q = d / (r * (1f + tilt));

        h = Next(h);
        float lip = Unit(h);
        float worn = 1f - age;
        // kind rises from 0 (simple bowl) to 1 (complex crater) as the radius goes from 0.6 to 1
        // times ComplexRadius.
        float kind = SmoothStep(w.ComplexRadius * 0.6f, w.ComplexRadius, r / f);
        // Only craters whose draw falls below FloodShare take mareNear as a flood level, and the
        // rest have none.
        float floor = floodDraw < w.FloodShare ? mareNear : 0f;
        // Example: DepthScale 1, kind 0, age 1, lip 0.5 and floor 0 give 0.24·1·1.0·1 = 0.24.
        float depth = w.DepthScale * (0.24f - 0.14f * kind) * (0.45f + 0.55f * age)
                    * (0.55f + 0.9f * lip) * (1f - 0.9f * floor);

        float delta = 0f;
        // capEdge is where the bowl wall starts. A complex or worn crater keeps a flat floor
        // inside it, and flooding shrinks the worn part.
        float capEdge = System.MathF.Max(0.5f * kind, CapEdgeReachSwing * worn * (1f - floor));
        if (q < 1f)
        {
            // 6t(1−t) is the derivative of the smoothstep 3t²−2t³, and dividing by (1−capEdge)
            // converts it to a slope per unit q. delta is therefore a radial slope, not a height.
            // Example: t 0.5 gives depth·1.5/(1−capEdge).
            float t = (q - capEdge) / (1f - capEdge);
            if (t > 0f) delta += depth * 6f * t * (1f - t) / (1f - capEdge);
        }
        // cell is one output pixel in units of crater radius. It keeps rimReach from narrowing
        // below 1.5 pixels.
        float cell = cellPixels / (r * squeeze);
        float rimReach = System.MathF.Max(0.13f * w.RimWidth * (1f + 0.9f * worn) * (0.6f + 0.9f * (1f - lip)),
                                          1.5f * cell);
        h = Next(h);
        float swell = 0.55f + 0.95f * Unit(h);
        float reliefAliasScale = 1f;
        // Only craters over 8 pixels get noisy relief, blended in from 8 to 30 pixels.
        if (rPixels > 8f)
        {
            h = Next(h);
            // Per-crater noise offsets drawn from the chain, so no two craters share a pattern.
            float ox = Unit(h) * 40f, oy = Unit(Next(h)) * 40f;
            float b1 = Noise(ux * 2.4f + ox, uy * 2.4f + oy, 3f);
            float b2 = Noise(ux * BadlandsHillFrequency + ox, uy * BadlandsHillFrequency + oy, q * 3.5f + 9f);
            reliefAliasScale = 1f + (TitanSeaDepth * b1 + 0.3f * b2) * SmoothStep(8f, 30f, rPixels);
        }
        // The amplitude is scaled by 0.13·RimWidth/rimReach, so a rim widened by wear or the pixel
        // floor gets lower. Example: a doubled rimReach halves it.
        delta += GaussSlope(q, 1f, rimReach,
                            w.RimHeight * swell * (0.3f + 0.7f * age) * (1f - 0.2f * floor)
                            * (0.13f * w.RimWidth / rimReach));
        // Only the bowl and rim terms above take the noise scale, while the outer, peak and
        // terrace terms added below are unscaled.
        delta *= reliefAliasScale;

        if (q > 1f)
        {
            // The outer falloff rises between q 1 and 1.12 and falls to zero between 1.2 and 1.5,
            // decaying exponentially in between.
            float outer = System.MathF.Exp(-(q - 1f) * 2.4f) * SmoothStep(1f, 1.12f, q) * SmoothStep(1.5f, 1.2f, q);
            delta -= w.RimHeight * 0.9f * 2.4f * outer;
        }

        // A central peak appears only in complex craters with lip below 0.7, within half the
        // radius.
        if (kind > 0.3f && q < 0.5f && lip < 0.7f)
            delta += GaussSlope(q, 0f, 0.14f, w.PeakHeight * kind);

        // Terraces need Terraces > 0 and a large lip. A second step at q 0.48 appears only in
        // strongly complex, high-lip craters.
        if (w.Terraces > 0f && lip > 0.4f && kind > 0.2f && q < 1f)
        {
            delta += GaussSlope(q, 0.72f, 0.07f, depth * 0.22f * w.Terraces * kind);
            if (kind > 0.6f && lip > 0.7f)
                delta += GaussSlope(q, 0.48f, 0.06f, depth * TitanShallowLift * w.Terraces * kind);
        }

        // Inside the bowl, shade gathered from earlier craters at this point is damped towards
        // zero, and older craters damp more.
        if (q < 1f)
            s.Shade *= 1f - (TitanHemisphereContrast + 0.45f * age) * (1f - 0.7f * floor)
                        * SmoothStep(1f, PolarCalmStart, q) * fade;
        // Relief becomes shade through the light direction, scaled by the pixel-size fade.
        s.Shade -= delta * lit * 1f * fade;
        // The inner bowl darkens only for craters from about 2.5 pixels, reaching full strength at
        // 8.
        if (q < 1f)
            s.Shade -= (0.03f + 0.05f * worn) * (1f - SmoothStep(0.5f, 1f, q)) * fade * (1f - floor)
                        * SmoothStep(2.5f, 8f, rPixels);
        // A thin bright ring centred at q 1.05, falling to 1/e about 0.17 away.
        s.Shade += 0.07f * System.MathF.Exp(-(q - 1.05f) * (q - 1.05f) / 0.03f) * fade * (1f - 0.2f * floor);

        // Only the freshest FreshShare of ages carries ejecta. Example: FreshShare 0.2 and age 0.9
        // give (0.9−0.8)/0.2 = 0.5.
        float blanket = Saturate((age - (1f - w.FreshShare)) / w.FreshShare);
        if (blanket > 0f)
            s.Ejecta += blanket * IceLayoutShare * w.EjectaGain * SmoothStep(1.43f, 0.95f, q)
                        * (0.6f + 0.4f * SmoothStep(0.1f, 0.45f, q))
                        * (1f - 0.8f * SmoothStep(0.95f, 0.3f, q)) * fade;

        // Bowl and Flood keep the maximum over all craters touching the point, and they do not
        // sum.
        if (q < 1f) s.Bowl = System.MathF.Max(s.Bowl, SmoothStep(1f, 0.8f, q) * fade);
        if (floor > 0f && q < 1f)
            s.Flood = System.MathF.Max(s.Flood,
                floor * SmoothStep(1f, 1f - System.MathF.Max(0.2f, BoulderReach * cell), q) * fade);
    }

    /// <summary>
    /// Adds every listed basin within 2.6 radii of the point. Shade sums over basins, inside and
    /// the returned flood keep their maxima, and all three start at zero when no basin reaches the
    /// point.
    /// </summary>
    private static float AirlessBasins(AirlessWorld w, float vx, float vy,
                                       out float shade, out float inside)
    {
        shade = 0f; inside = 0f;
        float flood = 0f;
        foreach (ref readonly var b in w.Basins.AsSpan())
        {
            float ddx = vx - b.X, ddy = vy - b.Y;
            float reach = b.Radius * 2.6f;
            float d2 = ddx * ddx + ddy * ddy;
            if (d2 >= reach * reach) continue;
            float d = System.MathF.Sqrt(d2) + 1e-6f;
            float ux = ddx / d, uy = ddy / d;
            float lit = ux * -0.6f + uy * 0.8f;
            AirlessBasinCell(b, d, ux, uy, lit, ref shade, ref inside, ref flood);
        }
        return flood;
    }

    /// <summary>
    /// n1 to n3 are cos(3θ−A), sin(A−2θ) and sin(A−3θ), remapped to [0,1] with the basin's phase A.
    /// They make the rings vary in strength around the basin.
    /// </summary>
    private static void AirlessBasinCell(in AirlessBasin b, float d, float ux, float uy, float lit,
                                         ref float shade, ref float inside, ref float flood)
    {
        float cos2 = ux * ux - uy * uy, sin2 = 2f * ux * uy;
        float cos3 = ux * (ux * ux - 3f * uy * uy), sin3 = uy * (3f * ux * ux - uy * uy);
        float cA = b.CosPhase, sA = b.SinPhase;
        float qq = d / b.Radius;
        float n1 = 0.5f + 0.5f * (cos3 * cA + sin3 * sA);
        float n2 = 0.5f + 0.5f * (cos2 * sA - sin2 * cA);
        float n3 = 0.5f + 0.5f * (cos3 * sA - sin3 * cA);

        float delta = 0f;
        if (qq < 1f)
        {
            // The wall spans qq 0.7 to 1, using the same smoothstep-slope form as the crater bowl,
            // scaled by 0.8.
            float t = (qq - 0.7f) / 0.3f;
            if (t > 0f) delta += b.Depth * 6f * t * (1f - t) / 0.3f * 0.8f;
        }
        delta += GaussSlope(qq, 1f, 0.09f, b.Depth * 0.6f * (0.55f + 0.45f * n1));
        // Rings adds inner rings at 0.5 and 0.76. A count of 3 also adds an outer ring at 1.45,
        // faded out by 1.8.
        if (b.Rings >= 1)
            delta += GaussSlope(qq, 0.5f, 0.08f, b.Depth * TitanSeaDepth * (0.2f + 0.8f * n2));
        if (b.Rings >= 2)
            delta += GaussSlope(qq, 0.76f, 0.07f, b.Depth * 0.25f * (0.2f + 0.8f * n3));
        if (b.Rings >= 3)
            delta += GaussSlope(qq, 1.45f, 0.13f, b.Depth * 0.4f * (0.1f + 0.9f * n1 * n2)
                                                  * SmoothStep(1.8f, 1.3f, qq));
        if (qq > 1f)
            delta -= b.Depth * 0.4f * System.MathF.Exp(-(qq - 1f) * 2.2f) * SmoothStep(1f, 1.2f, qq);
        shade -= delta * lit * 0.6f;
        // inside is 1 within 0.8 radii and falls to 0 at the rim.
        inside = System.MathF.Max(inside, SmoothStep(1f, 0.8f, qq));
        if (b.Flood > 0f) flood = System.MathF.Max(flood, b.Flood * SmoothStep(0.99f, 0.8f, qq));
    }

    /// <summary>
    /// Scarps are plane fronts in 3D. Each takes the point's signed distance along its axis,
    /// shifted by a shared noise bend and measured in widths. A scarp counts only within ±4 widths,
    /// where noise patches cut it into segments. shape is a ridge minus a broader trough centred
    /// 2.2 widths out.
    /// </summary>
    private static float AirlessScarpShade(Context c, AirlessWorld w, float x, float y, float z)
    {
        var scarps = w.Scarps.AsSpan();
        if (scarps.Length == 0) return 0f;
        float accum = 0f;
        float bend = 0f;
        bool bendDone = false;
        foreach (ref readonly var s in scarps)
        {
            float o = x * s.AxisX + y * s.AxisY + z * s.AxisZ;
            // The bend depends only on the point, so it is computed on the first scarp and reused
            // for the rest.
            if (!bendDone)
            {
                bend = BadlandsReliefLimit * Fbm(x * 1.5f + c.Ox(4), y * 1.5f + c.Oy(4), z * 1.5f + c.Oz(4), 2, 0.5f)
                       + 0.03f * Noise(x * 5f + c.Ox(4), y * 5f + c.Oy(4), z * 5f + c.Oz(4));
                bendDone = true;
            }
            float faces = (o - s.Offset + bend) / s.Width;
            if (faces > 4f || faces < -4f) continue;
            float patch = SmoothStep(-0.05f, 0.45f, Noise(x * 2.6f + s.PatchX, y * 2.6f + s.PatchY, z * 2.6f + s.PatchZ));
            patch *= 0.6f + 0.4f * SmoothStep(-0.3f, 0.3f, Noise(x * 7f + s.PatchY, y * 7f + s.PatchZ, z * 7f + s.PatchX));
            if (patch <= 0f) continue;
            float lit = s.AxisX * -0.6f + s.AxisY * 0.8f;
            float shape = System.MathF.Exp(-faces * faces)
                          - 0.55f * System.MathF.Exp(-((faces - 2.2f) / 1.6f) * ((faces - 2.2f) / 1.6f));
            // cells fades scarps narrower than 1.4 pixels towards zero.
            float cells = Saturate(s.Width / (c.Pixel * 1.4f));
            accum += -lit * shape * 0.5f * s.Strength * patch * cells;
        }
        return accum;
    }

    /// <summary>
    /// Domain-warped fBm, with warp pushing x one way and y the other at a different share.
    /// Dichotomy adds a low-frequency term. The raw value comes back without any threshold.
    /// </summary>
    private static float AirlessMareBlob(Context c, AirlessWorld w, float x, float y, float z)
    {
        float warp = Noise(x * 1.2f + c.Ox(9), y * 1.2f + c.Oy(9), z * 1.2f + c.Oz(9));
        float mareFrequency = w.MareFrequency;
        float terrain = Fbm((x + w.MareWarp * warp) * mareFrequency + c.Ox(10),
                             (y - IceLayoutShare * w.MareWarp * warp) * mareFrequency + c.Oy(10),
                             z * mareFrequency + c.Oz(10), 4, 0.5f);
        if (w.Dichotomy > 0f)
            terrain += w.Dichotomy * Fbm(x * 0.55f + c.Ox(3) + GrooveFullWavePixels, y * 0.55f + c.Oy(3),
                                         z * 0.55f + c.Oz(3), 2, 0.5f);
        return terrain;
    }

    /// <summary>
    /// A 0–1 plains mask. Raising Plains lowers the cut. Example: Plains 0.5 gives cut −0.025, so
    /// the mask is full above 0.175.
    /// </summary>
    private static float AirlessPlains(Context c, AirlessWorld w, float x, float y, float z)
    {
        if (w.Plains <= WispMaximumPixel) return 0f;
        float plains = Fbm(x * w.PlainsFrequency + c.Ox(5) + 9f, y * w.PlainsFrequency + c.Oy(5), z * w.PlainsFrequency + c.Oz(5), 3, 0.5f);
        float cut = 0.45f - 0.95f * w.Plains;
        return SmoothStep(cut, cut + 0.2f, plains);
    }

    private static Rgb LiftDark(Rgb colour)
    {
        // The lift is 0.1 on every channel at luma 0 and none at luma 0.22 or above.
        float lift = 0.1f * SmoothStep(0.22f, 0f, colour.Luma);
        return new Rgb(colour.R + lift, colour.G + lift, colour.B + lift);
    }
    #endregion

    #region Driver
    /// <summary>
    /// Runs <paramref name="row"/> over every row: inline on a single-thread device or
    /// for fewer than <see cref="MinimumEquirectWidth"/> rows, otherwise in bands of
    /// 16 rows across the device's threads, each thread with its own context.
    /// </summary>
    private static void ForEachRow(Context context, int rows, Action<Context, int> row)
    {
        // The inline path uses the caller's context directly, and only the parallel path makes
        // per-thread contexts.
        int threads = Parallelism;
        if (threads <= 1 || rows < MinimumEquirectWidth)
        {
            for (int y = 0; y < rows; y++) row(context, y);
            return;
        }

        // The band count is a ceiling division. Example: 100 rows give 7 bands, the last covering
        // rows 96 to 99.
        int bands = (rows + 16 - 1) / 16;
        // localInit gives each worker its own context from ForAnotherThread. That matters because
        // SpherePoint writes Depth, PicX and PicY onto the context for each sample.
        System.Threading.Tasks.Parallel.For(
            0, bands,
            new System.Threading.Tasks.ParallelOptions { MaxDegreeOfParallelism = threads },
            context.ForAnotherThread,
            (band, _, local) =>
            {
                int stop = System.Math.Min(rows, (band + 1) * 16);
                for (int y = band * 16; y < stop; y++) row(local, y);
                return local;
            },
            _ => { });
    }
    #endregion

    #region Entry points
    /// <summary>
    /// Paints a body's look-up textures, resolution and design values into its
    /// picture, RGBA8.
    /// </summary>
    /// <param name="art">The world's generated pictures.</param>
    /// <param name="appearance">The world's design values.</param>
    /// <param name="sizePx">The square picture's side.</param>
    /// <param name="coast">The body's water relief, or <c>null</c> when it has none.</param>
    /// <param name="runtimeLit">Whether the game lights the body at run time.</param>
    /// <param name="liquid">The world's liquid map, or <c>null</c>.</param>
    public static byte[] Bake(BodyGeneratedArt art, BodyAppearance appearance, int sizePx,
                               float[]? coast = null, bool runtimeLit = false, WaterMap2D? liquid = null)
    {
        // At most 4096²·4 = 67,108,864 bytes, which fits an int.
        ArgumentNullException.ThrowIfNull(art);
        ValidateSize(sizePx);
        var rgba = new byte[sizePx * sizePx * 4];
        BakeInto(art, appearance, sizePx, rgba, coast, runtimeLit, liquid);
        return rgba;
    }

    /// <summary>
    /// <see cref="Bake"/>, into a caller's buffer of at least <c>sizePx²·4</c> bytes.
    /// </summary>
    public static void BakeInto(BodyGeneratedArt art, BodyAppearance appearance, int sizePx,
                                Span<byte> rgba, float[]? coast = null,
                                bool runtimeLit = false, WaterMap2D? liquid = null)
        => BakeDisc(art, appearance, sizePx, rgba, coast, runtimeLit, liquid, null);

    /// <summary>
    /// The disc at any turn: <paramref name="bodyFromView"/> swings the picture plane
    /// out of the face; <c>null</c> draws the face's own orientation.
    /// </summary>
    private static void BakeDisc(BodyGeneratedArt art, BodyAppearance appearance, int sizePx,
                                Span<byte> rgba, float[]? coast,
                                bool runtimeLit, WaterMap2D? liquid,
                                float[]? bodyFromView)
    {
        ArgumentNullException.ThrowIfNull(art);
        ValidateSize(sizePx);
        if (rgba.Length < sizePx * sizePx * 4)
            throw new ArgumentException("The buffer is smaller than the picture.", nameof(rgba));

        // Faced art gets a context sized by DiscContext, not by sizePx.
        var c = DiscContext(art, appearance, sizePx, runtimeLit);
        c.Coast = coast;
        c.Liquid = liquid;
        // The orientation must be set before TurnView compares it, and Prepare runs after both.
        c.Orientation = bodyFromView ?? FaceOrientation(art);
        TurnView(c, art);
        Prepare(c);

        // A supersampled context averages 2×2 samples per pixel, and otherwise one is taken.
        int samples = c.Supersampled ? 2 : 1;
        float inverseSamples = 1f / (samples * samples);
        float centre = sizePx * 0.5f;
        float displayRadius = c.DisplayRadiusPx;
        float paintedRadius = centre;
        // The rim table is built once and used only on the single-sample path.
        var rimColours = samples == 1 ? RimColours(c) : null;

        // Rows are independent, so the picture splits into the device's threads.
        unsafe
        {
            fixed (byte* pixels = &rgba.GetPinnableReference())
            {
                // Held as nint so the row callback can capture it. The fixed block encloses
                // ForEachRow, so the buffer stays pinned until every row is written.
                nint address = (nint)pixels;
                ForEachRow(c, sizePx, (local, y) =>
                {
                    // Rows are flipped so row 0 is the top, with +0.5 for the pixel centre.
                    // Example: sizePx 256 and displayRadius 100 put row 0 at (255.5−128)/100 =
                    // 1.275.
                    float py = (sizePx - 1 - y + 0.5f - centre) / displayRadius;
                    int row = y * sizePx * 4;
                    for (int x = 0; x < sizePx; x++)
                    {
                        float px = (x + 0.5f - centre) / displayRadius;
                        float dither = Dither(x, y);
                        Rgb colour;
                        float alpha;

                        if (samples == 1)
                        {
                            float d2 = px * px + py * py;
                            if (d2 <= 1f)
                            {
                                float d = System.MathF.Sqrt(d2);
                                // Inside RimClamp the point is painted directly, and between
                                // RimClamp and 1 Sample pulls it back to the clamp.
                                if (d <= RimClamp)
                                {
                                    SpherePoint(local, px, py, d2, out float x0, out float y0, out float z0);
                                    colour = Paint(local, x0, y0, z0);
                                }
                                else
                                {
                                    paintedRadius = System.MathF.Min(paintedRadius, d);
                                    colour = Sample(local, px, py);
                                }
                                alpha = 1f;
                            }
                            else
                            {
                                paintedRadius = System.MathF.Min(paintedRadius, d2 == 0f ? 0f : 1f / System.MathF.Sqrt(d2));
                                // rimColours is non-null here because samples is 1 on this path.
                                colour = RimAt(rimColours!, px, py);
                                alpha = OutsideRimAlpha(local, px, py);
                            }
                        }
                        else
                        {
                            float r = 0f, g = 0f, b = 0f;
                            for (int j = 0; j < 2; j++)
                            for (int k = 0; k < 2; k++)
                            {
                                // The offsets (k+0.5)/2−0.5 are ±0.25 of a pixel, the centres of
                                // the pixel's quarters.
                                Rgb sample = Sample(local, px + ((k + 0.5f) / 2f - 0.5f) / displayRadius,
                                                           py + ((j + 0.5f) / 2f - 0.5f) / displayRadius);
                                r += sample.R; g += sample.G; b += sample.B;
                            }
                            colour = new Rgb(r * inverseSamples, g * inverseSamples, b * inverseSamples);
                            // Outside the disc the edge fades as on the single-sample path.
                            alpha = px * px + py * py <= 1f ? 1f : OutsideRimAlpha(local, px, py);
                        }

                        unsafe
                        {
                            // Row-major RGBA, four bytes per texel.
                            byte* texel = (byte*)address + row + x * 4;
                            texel[0] = ToByte(colour.R + dither);
                            texel[1] = ToByte(colour.G + dither);
                            texel[2] = ToByte(colour.B + dither);
                            texel[3] = ToByte(alpha);
                        }
                    }
                });
            }
        }
    }

    /// <summary>
    /// One square of a disc bake as it would be <paramref name="equivalentSizePx"/>²:
    /// the same picture, evaluated at the square's positions on it, with
    /// <paramref name="cancelled"/> polled before each row so a caller can abort
    /// the bake instead of letting it finish. Equivalent to <see cref="Bake"/> over
    /// the whole disc when the square covers it and nothing cancels.
    /// </summary>
    public static unsafe void BakeWindowInto(BodyGeneratedArt art, BodyAppearance appearance,
                                             double u0, double v0, double uvSize, int sizePx, int equivalentSizePx,
                                             Span<byte> rgba, float[]? coast = null,
                                             Func<bool>? cancelled = null, bool runtimeLit = false,
                                             WaterMap2D? liquid = null)
    {
        ArgumentNullException.ThrowIfNull(art);
        ValidateSize(sizePx);
        // The window may not be sampled finer than its equivalent whole picture.
        if (equivalentSizePx < sizePx) throw new ArgumentOutOfRangeException(nameof(equivalentSizePx));
        if (rgba.Length < sizePx * sizePx * 4)
            throw new ArgumentException("The buffer is smaller than the picture.", nameof(rgba));

        // The context is sized for the equivalent whole picture, so pixel-size fades match a full
        // bake.
        var c = DiscContext(art, appearance, equivalentSizePx, runtimeLit);
        c.Coast = coast;
        c.Liquid = liquid;
        c.Orientation = FaceOrientation(art);
        TurnView(c, art);
        Prepare(c);

        // Maps picture coordinates to disc units: a coordinate of DisplayCutout/2 lands on the
        // disc edge.
        const double scale = 2.0 / DisplayCutout;
        // Picture units per output pixel. A window always takes one sample per pixel, even with a
        // supersampled context.
        double step = uvSize / sizePx;

        fixed (byte* output = &rgba.GetPinnableReference())
        {
            nint address = (nint)output;
            ForEachRow(c, sizePx, (local, y) =>
            {
                // Polled once per row, so a cancelled row is left unwritten.
                if (cancelled is not null && cancelled()) return;
                float py = (float)(((sizePx - 1 - y + 0.5 - sizePx * 0.5) * step + v0) * scale);
                int row = y * sizePx * 4;
                for (int x = 0; x < sizePx; x++)
                {
                    float px = (float)(((x + 0.5 - sizePx * 0.5) * step + u0) * scale);
                    float dither = Dither(x, y);
                    Rgb colour;
                    float alpha;
                    float d2 = px * px + py * py;
                    if (d2 <= 1f)
                    {
                        // The squared comparison matches d ≤ RimClamp without a square root.
                        if (d2 <= RimClamp * RimClamp)
                        {
                            SpherePoint(local, px, py, d2, out float x0, out float y0, out float z0);
                            colour = Paint(local, x0, y0, z0);
                        }
                        else
                        {
                            colour = Sample(local, px, py);
                        }
                        alpha = 1f;
                    }
                    else
                    {
                        float rimRadius = System.MathF.Sqrt(d2);
                        // Outside the disc the colour comes from the point's projection onto the
                        // unit circle, and no rim table is used.
                        colour = Sample(local, (float)(px / rimRadius), (float)(py / rimRadius));
                        alpha = OutsideRimAlpha(local, px, py);
                    }

                    unsafe
                    {
                        byte* texel = (byte*)address + row + x * 4;
                        texel[0] = ToByte(colour.R + dither);
                        texel[1] = ToByte(colour.G + dither);
                        texel[2] = ToByte(colour.B + dither);
                        texel[3] = ToByte(alpha);
                    }
                }
            });
        }
    }

    /// <summary>
    /// The colour just outside the disc, sampled by azimuth into a table of
    /// <see cref="RimColourBins"/> entries that <see cref="RimAt"/> interpolates.
    /// </summary>
    private static Rgb[] RimColours(Context context)
    {
        // Bin i is centred at azimuth −π + (i+0.5)·τ/N. Sampling at radius 2 lets Sample clamp it
        // to the rim and apply its fade.
        var table = new Rgb[RimColourBins];
        for (int i = 0; i < RimColourBins; i++)
        {
            float azimuth = (i + 0.5f) * (MathF.Tau / RimColourBins) - MathF.PI;
            table[i] = Sample(context, 2 * System.MathF.Cos(azimuth), 2 * System.MathF.Sin(azimuth));
        }
        return table;
    }

    private static Rgb RimAt(Rgb[] table, float px, float py)
    {
        // Subtracting 0.5 puts bin centres on integers. Example: azimuth −π maps to −0.5, so i is
        // −1 and t is 0.5, blending the last and first bins equally.
        float azimuth = (MathF.Atan2(py, px) + MathF.PI) * (RimColourBins / MathF.Tau) - 0.5f;
        int i = (int)MathF.Floor(azimuth);
        float t = azimuth - i;
        Rgb a = table[(i + RimColourBins) % RimColourBins];
        Rgb b = table[(i + 1 + RimColourBins) % RimColourBins];
        return new Rgb(a.R + (b.R - a.R) * t, a.G + (b.G - a.G) * t, a.B + (b.B - a.B) * t);
    }

    private static float OutsideRimAlpha(Context c, float px, float py)
    {
        // Alpha is 0.5 on the unit circle, 1 at 0.75·Pixel inside it and 0 at 0.75·Pixel outside.
        return Saturate((1f - System.MathF.Sqrt(px * px + py * py)) / (1.5f * c.Pixel) + 0.5f);
    }

    private static void ValidateSize(int sizePx)
    {
        // Both bounds are inclusive.
        if (sizePx is < 16 or > 4096)
            throw new ArgumentOutOfRangeException(nameof(sizePx), sizePx,
                "A generated body picture is 16 to 4096 pixels wide.");
    }

    private static float Dither(int x, int y)
    {
        // The quantisation dither.
        float t = 0.06711056f * x + 0.00583715f * y;
        t -= MathF.Floor(t);
        // Gives a per-pixel offset in [−0.5, 0.5)/255, up to half a quantisation step either way,
        // added before rounding.
        return ((52.9829189f * t - MathF.Floor(52.9829189f * t)) - 0.5f) * (1f / 255f);
    }

    /// <summary>
    /// Adding 0.5 before truncation rounds to the nearest level.
    /// </summary>
    private static byte ToByte(float v) => (byte)(Saturate(v) * 255f + 0.5f);
    #endregion

    #region Per-pixel sample
    /// <summary>
    /// The rim clamp and the silhouette, then the style's paint on
    /// <see cref="SpherePoint"/>'s sphere position. Past the clamp a sphere-bound
    /// view fades out towards <see cref="OutsideRimFadeEnd"/>.
    /// </summary>
    private static Rgb Sample(Context c, float px, float py)
    {
        // A point beyond RimClamp is moved back onto the clamp radius along its direction.
        // Sphere-bound views also dim it from RimClamp to OutsideRimFadeEnd.
        float d2 = px * px + py * py;
        float ballFactor = 1f;
        if (d2 > RimClamp * RimClamp)
        {
            float d = System.MathF.Sqrt(d2);
            float k = RimClamp / d;
            px *= k; py *= k; d2 = RimClamp * RimClamp;
            ballFactor = c.Sphere
                ? 1f - 1f * SmoothStep(RimClamp, OutsideRimFadeEnd, d)
                : 1f;
        }
        SpherePoint(c, px, py, d2, out float x, out float y, out float z);
        Rgb colour = Paint(c, x, y, z);
        return ballFactor >= 1f
            ? colour
            : new Rgb(colour.R * ballFactor, colour.G * ballFactor, colour.B * ballFactor);
    }

    /// <summary>
    /// The style's paint at a sphere position in the body's frame.
    /// </summary>
    private static Rgb Paint(Context c, float x, float y, float z)
    {
        // BrownDwarf shares the GiantBands painter and Ocean shares Terrestrial. Any kind without
        // its own arm, Cratered included, falls to Cratered.
        return c.Style switch
        {
            StyleKind.GiantBands => GiantBands(c, x, y, z),
            StyleKind.IceGiant => IceGiant(c, x, y, z),
            StyleKind.BrownDwarf => GiantBands(c, x, y, z),
            StyleKind.Terrestrial => Terrestrial(c, x, y, z),
            StyleKind.Ocean => Terrestrial(c, x, y, z),
            StyleKind.Desert => Desert(c, x, y, z),
            StyleKind.Ice => Ice(c, x, y, z),
            StyleKind.Lava => Lava(c, x, y, z),
            StyleKind.Hazy => Hazy(c, x, y, z),
            StyleKind.Star => Star(c, x, y, z),
            StyleKind.Sulfur => Sulfur(c, x, y, z),
            StyleKind.Tholin => Tholin(c, x, y, z),
            StyleKind.Eyeball => Eyeball(c, x, y, z),
            StyleKind.City => City(c, x, y, z),
            StyleKind.Comet => Comet(c, x, y, z),
            StyleKind.Asteroid => Asteroid(c, x, y, z),
            StyleKind.Grooved => Grooved(c, x, y, z),
            StyleKind.Cloudy => Cloudy(c, x, y, z),
            StyleKind.Badlands => Badlands(c, x, y, z),
            _ => Cratered(c, x, y, z),
        };
    }

    /// <summary>
    /// The sphere position for a unit-disc point, in the body's frame: through the
    /// context's orientation matrix when it has one, otherwise through its tilt
    /// and pole turn. Records the point's depth and picture position on the context.
    /// </summary>
    private static void SpherePoint(Context c, float px, float py, float d2,
                                    out float x, out float y, out float z)
    {
        // The clamp at 0 gives depth 0 for a d2 slightly above 1. These context writes are why
        // each thread needs its own context.
        z = MathF.Sqrt(MathF.Max(0f, 1f - d2));
        c.Depth = z;
        c.PicX = px;
        c.PicY = py;

        // The orientation is a row-major 3×3 applied to (px, −py, z).
        if (c.Orientation is { } mask)
        {
            float ny = -py;
            x = mask[0] * px + mask[1] * ny + mask[2] * z;
            y = mask[3] * px + mask[4] * ny + mask[5] * z;
            z = mask[6] * px + mask[7] * ny + mask[8] * z;
            return;
        }

        // With no matrix, the point is rotated by the tilt in the picture plane, y is negated, and
        // a pole turn about x follows only when PoleSin is non-zero.
        x = px * c.TiltCos - py * c.TiltSin;
        y = -(px * c.TiltSin + py * c.TiltCos);
        if (c.PoleSin != 0f)
        {
            float ny = y * c.PoleCos + z * c.PoleSin;
            z = z * c.PoleCos - y * c.PoleSin;
            y = ny;
        }
    }

    private static Context DiscContext(BodyGeneratedArt art, BodyAppearance appearance, int sizePx, bool runtimeLit)
    {
        // Art without a face keeps the requested size.
        if (!art.HasFace) return new Context(art, appearance, sizePx, runtimeLit);

        // Round to an even width, at least MinimumEquirectWidth.
        int shaderSize = (int)MathF.Round((float)(sizePx * 0.5 * DisplayCutout * MathF.Tau));
        // Adding shaderSize & 1 bumps odd widths up one: 803 becomes 804, and 804 stays.
        int supersampled = Math.Max(shaderSize + (shaderSize & 1), MinimumEquirectWidth);
        return new Context(art, appearance, supersampled, runtimeLit, true);
    }

    /// <summary>
    /// Marks the view as turned when its orientation differs from the body's default one.
    /// </summary>
    private static void TurnView(Context c, BodyGeneratedArt art)
    {
        // A null orientation never counts as turned, and matching within SameMatrix's tolerance
        // does not either.
        c.TurnedView = c.Orientation is not null
            && !SameMatrix(c.Orientation, DefaultOrientation(art));
    }

    /// <summary>
    /// Element-wise comparison of the first nine entries within 1e-6.
    /// </summary>
    private static bool SameMatrix(float[] a, float[] b)
    {
        for (int i = 0; i < 9; i++)
            if (MathF.Abs(a[i] - b[i]) > 1e-6f) return false;
        return true;
    }

    /// <summary>The limb darkening of a sphere position's z.</summary>
    private static float Limb(float z, float strength) => 1f - strength * (1f - MathF.Sqrt(z));

    /// <summary>
    /// The picture's limb factor for a depth: a sphere-bound view has none, and a
    /// turned or pole-tilted view reads the picture's own depth.
    /// </summary>
    private static float Limb(Context c, float z, float strength)
        => c.Sphere ? 1f : Limb(c.TurnedView || c.PoleSin != 0f ? c.Depth : z, strength);

    /// <summary>
    /// Sphere-bound views face fully. An unturned, unpoled view uses the sample's z, and any other
    /// uses the picture depth SpherePoint recorded.
    /// </summary>
    private static float Facing(Context c, float z)
    {
        if (c.Sphere) return 1f;
        return !c.TurnedView && c.PoleSin == 0f ? z : c.Depth;
    }

    /// <summary>
    /// Sphere-bound views or pole tilts beyond 0.7 span π, and others keep the disc's span.
    /// </summary>
    private static float LonSpan(Context c, float discSpan)
        => c.Sphere || c.PoleSin > 0.7f ? MathF.PI : discSpan;

    /// <summary>
    /// Whether a banded, eyeball or badlands world with a high cloud cover leaves
    /// its weather to the shell.
    /// </summary>
    private static bool LeavesWeatherToShell(StyleKind style, BodyAppearance? appearance)
        => appearance?.CloudCover is not null
           && style is StyleKind.GiantBands or StyleKind.IceGiant or StyleKind.BrownDwarf
               or StyleKind.Eyeball or StyleKind.Badlands;

    /// <summary>
    /// False only when the body is lit at run time, has an appearance without a star, and its
    /// resolved lighting is enabled.
    /// </summary>
    public static bool BakesGlobalLight(BodyAppearance? appearance, bool runtimeLit)
        => !runtimeLit || appearance is null || appearance.Star is not null || !appearance.ResolvedLighting.Enabled;
    #endregion

    #region Design-value binding
    /// <summary>
    /// Exact, case-sensitive matches, and null or any unknown name gives Cratered.
    /// </summary>
    private static StyleKind KindOf(string? style) => style switch
    {
        "giant-bands" => StyleKind.GiantBands,
        "ice-giant" => StyleKind.IceGiant,
        "terrestrial" => StyleKind.Terrestrial,
        "ocean" => StyleKind.Ocean,
        "desert" => StyleKind.Desert,
        "ice" => StyleKind.Ice,
        "lava" => StyleKind.Lava,
        "hazy" => StyleKind.Hazy,
        "star" => StyleKind.Star,
        "brown-dwarf" => StyleKind.BrownDwarf,
        "sulfur" => StyleKind.Sulfur,
        "tholin" => StyleKind.Tholin,
        "eyeball" => StyleKind.Eyeball,
        "city" => StyleKind.City,
        "comet" => StyleKind.Comet,
        "asteroid" => StyleKind.Asteroid,
        "grooved" => StyleKind.Grooved,
        "cloudy" => StyleKind.Cloudy,
        "badlands" => StyleKind.Badlands,
        _ => StyleKind.Cratered,
    };

    /// <summary>
    /// Cratered, Desert and Ice share crater preparation, and only Cratered adds maria. Hazy has no
    /// preparation step.
    /// </summary>
    private static void Prepare(Context c)
    {
        switch (c.Style)
        {
            case StyleKind.GiantBands: case StyleKind.BrownDwarf: PrepareBands(c); break;
            case StyleKind.IceGiant: PrepareIceGiant(c); break;
            case StyleKind.Terrestrial: case StyleKind.Ocean: PrepareTerrestrial(c); break;
            case StyleKind.Cratered: case StyleKind.Desert: case StyleKind.Ice:
                PrepareCraters(c); if (c.Style == StyleKind.Cratered) PrepareMaria(c); break;
            case StyleKind.Lava: PrepareLava(c); break;
            case StyleKind.Star: PrepareStar(c); break;
            case StyleKind.Sulfur: PrepareSulfur(c); break;
            case StyleKind.Tholin: PrepareTholin(c); break;
            case StyleKind.Eyeball: PrepareEyeball(c); break;
            case StyleKind.City: PrepareCity(c); break;
            case StyleKind.Comet: PrepareComet(c); break;
            case StyleKind.Asteroid: PrepareAsteroid(c); break;
            case StyleKind.Grooved: PrepareGrooved(c); break;
            case StyleKind.Cloudy: PrepareCloudy(c); break;
            case StyleKind.Badlands: PrepareBadlands(c); break;
        }
    }

    /// <summary>
    /// The style sits in the high 32 bits and the art seed in the low 32, so one art seed gives a
    /// different stream per style. The 64-bit mix is then folded to 32 bits by xoring its halves.
    /// </summary>
    private static uint SeedOf(int artSeed, StyleKind style)
    {
        ulong x = SplitMix((uint)artSeed ^ ((ulong)(uint)style << 32));
        return (uint)(x ^ (x >> 32));
    }

    #endregion
}
