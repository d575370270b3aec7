/*
 * Shades airless rocky worlds and supplies the crater, boulder, ray and lit-noise helpers that
 * this shading uses. Cratered reads the AirlessWorld stored in the Context and blends highland,
 * mare, plains and bright-terrain colours from several noise fields. It then adds up a signed
 * shade from craters, basins, ridges, rilles, hills, scarps and grain, and that shade scales the
 * colour at the end. The crater and boulder loops place at most one feature per hashed lattice
 * cell, over levels that are each 1.6 times finer; PrepareCraters sets the level count that
 * CraterShading reads. NoiseLit, FbmLit and RidgedLit return noise together with its derivative
 * along a light direction.
 */
using System;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace GarleZa.Core.Bodies;

/// <summary>
/// Airless-world shading, crater and boulder cells, ray streaks, and the lit noise helpers
/// that return a value together with its slope along a light direction.
/// </summary>
public static partial class PlanetArtBaker
{
    /// <summary>
    /// Shades an airless rocky world: highland colour with mottle and hue drift, dark maria
    /// and basins, crater fields, wrinkle ridges, rilles, hills, scarps, fine grain and bright rays.
    /// </summary>
    private static Rgb Cratered(Context c, float x, float y, float z)
    {
        // The Context must carry an AirlessWorld; any other Data type makes this cast throw.
        var w = (AirlessWorld)c.Data!;
        ViewPlane(x, y, z, out float px, out float py);

        float tex = Fbm(x * 3f + c.Ox(0), y * 3f + c.Oy(0), z * 3f + c.Oz(0), c.OctavesFor(3f, 5), 0.5f);
        // Same coordinates as tex but a fixed 3 octaves, so this coarser signal can nudge
        // thresholds below without changing with zoom.
        float sig = Fbm(x * 3f + c.Ox(0), y * 3f + c.Oy(0), z * 3f + c.Oz(0), 3, 0.5f);
        float ctF = Fbm(x * 1.3f + c.Ox(2), y * 1.3f + c.Oy(2), z * 1.3f + c.Oz(2), 3, 0.5f);
        float hue = Noise(x * 0.9f + c.Ox(6) + 3f, y * 0.9f + c.Oy(6), z * 0.9f + c.Oz(6));

        float basins = AirlessBasinsAt(c, w, x, y, z, px, py, out float basinShade, out float basinD);
        float mare = AirlessMareBlob(c, w, x, y, z);
        float mareField = mare * 0.5f + basins * w.BasinMare;
        // The mare weight rises from 0 at MariaLevel - 0.15 to 1 at MariaLevel + 0.26, and sig
        // roughens that boundary.
        float mareWeight = SmoothStep(c.MariaLevel - 0.15f, c.MariaLevel + 0.26f, mareField + 0.07f * sig);
        float plains = AirlessPlains(c, w, x, y, z);
        // Lowlands takes whichever is stronger, plains or maria; it is handed to the crater pass
        // together with shore.
        float lowlands = MathF.Max(plains * 0.9f, mareWeight * 0.7f);
        float shore = SmoothStep(c.MariaLevel - TitanSeaDepth, c.MariaLevel - 0.05f, mareField);
        float hueShift = hue * w.HueAmount * 1.6f;

        Rgb C = w.Highland * (1f + w.Mottle * (0.1f * tex + 0.12f * ctF));
        // Opposite shifts on red and blue. For example, hueShift 0.1 scales R by 1.1 and B by 0.9,
        // with G unchanged.
        C = new Rgb(C.R * (1f + hueShift), C.G, C.B * (1f - hueShift));
        C = Rgb.Mix(C, w.Mare, SmoothStep(0.3f, 0.7f, ctF) * TitanShallowLift * w.Contrast);
        // Uses -ctF, so this brightening falls where ctF is low, away from the mare tint added on
        // the line above.
        C = Rgb.Mix(C, w.Bright, SmoothStep(TitanSeaDepth, 0.7f, -ctF) * 0.14f);
        C = Rgb.Mix(C, w.Bright * 0.95f, plains * TerraRidgeShare);

        float rI = Fbm(x * 0.8f + c.Ox(4) + 21f, y * 0.8f + c.Oy(4), z * 0.8f + c.Oz(4), 2, 0.5f);
        C *= 1f + w.Tone * rI;
        if (w.BrightTerrain > 0f)
        {
            // Bright terrain is held back inside the maria by (1 - mareWeight), and sig lifts it
            // in patches.
            C = Rgb.Mix(C, w.Bright * 1.05f, SmoothStep(w.BrightLevel - 0.05f, w.BrightLevel + 0.55f, rI + TerraRidgeShare * sig) * w.BrightTerrain * (0.4f + 0.2f * (sig + 1f)) * (1f - mareWeight));
        }
        C = Rgb.Mix(C, w.Mare, basinD * w.BasinTone * (1f - mareWeight) * 0.5f);

        // The coastal noise is sampled only near maria or shores. Elsewhere it is 0, which saves
        // three octaves per pixel.
        float coast = mareWeight > 0.02f || shore > 0.02f ? Fbm(x * 5f + c.Ox(1), y * 5f + c.Oy(1), z * 5f + c.Oz(1), 3, 0.5f) : 0f;
        // T is the mare colour with detail added. It is reused below, darkened, for flooded crater
        // floors.
        Rgb T = w.Mare * (1f + 0.05f * tex + TitanCoastDetail * coast);
        C = Rgb.Mix(C, T, mareWeight * 0.9f * w.Contrast);

        float craters = c.Craters;
        float lit = MathF.Max(Facing(c, z), TitanHemisphereContrast);
        // Returns the crater flood, shade and ejecta, which are applied at different stages below.
        var cr = AirlessCratersAt(c, w, x, y, z, px, py, lowlands, shore, craters, lit);
        C = Rgb.Mix(C, T * 0.92f, cr.Flood * 0.6f * w.Contrast);
        // From here on, shade is a relative brightness offset. It is applied as C * (1 + shade)
        // once every relief term has been added.
        float shade = cr.Shade + basinShade;

        // Wrinkle ridges on the maria.
        if (mareWeight > 0.2f && w.Wrinkles > 0.02f)
        {
            float wFreq = 3.2f;
            int wOct = c.OctavesFor(wFreq, 2);
            // Dividing this by 3 below gives a sample offset of 2.2 pixels. For example, Pixel
            // 0.001 gives an offset of 0.0022 before the frequency is applied.
            float step = 2.2f * c.Pixel * 3f;
            float wx = x * wFreq + c.Ox(7);
            float wy = y * wFreq + c.Oy(7);
            float wz = z * wFreq + c.Oz(7);
            float h0 = Ridged(wx, wy, wz, wOct);
            // Finite difference toward (-0.6, 0.8), the same direction pair the crater cells use
            // for their lit term; z is not offset.
            float h1x = Ridged((x - 0.6f * step / 3f) * wFreq + c.Ox(7), (y + 0.8f * step / 3f) * wFreq + c.Oy(7), wz, wOct);
            shade += SoftLimit((h0 - h1x) * 2.4f, 0.3f) * mareWeight * w.Wrinkles * 0.6f;
        }

        // Rilles along the mare edges.
        if (w.Rilles > 0.02f && mareWeight > 0.05f && mareWeight < 0.95f)
        {
            float rilleFreq = 3.4f;
            float ridge = Ridged(x * rilleFreq + c.Ox(8) + 5f, y * rilleFreq + c.Oy(8), z * rilleFreq + c.Oz(8), c.OctavesFor(rilleFreq, 3));
            // Rilles fade out once a pixel covers more than about 0.08 units, because the Saturate
            // term drops below 1 there.
            float threshold = SmoothStep(0.9f, 0.97f, ridge) * Saturate(0.12f / (c.Pixel * 1.5f)) * w.Rilles;
            // The factor 1 - |2m - 1| is 1 at mareWeight 0.5 and 0 at both ends, which confines
            // rilles to mare edges.
            shade -= threshold * TitanSeaDepth * (1f - MathF.Abs(mareWeight * 2f - 1f));
        }

        // Hill relief is cut by up to 90 percent in the maria and by up to 50 percent on plains.
        float amp = w.Hills * (1f - 0.9f * Saturate(mareWeight)) * (1f - 0.5f * plains);
        if (amp > 0.01f)
        {
            float dx = c.Pixel * 4f;
            int hTops = c.OctavesFor(4.5f, 2);
            float h0 = Fbm(x * 4.5f + c.Ox(7) + 3f, y * 4.5f + c.Oy(7), z * 4.5f + c.Oz(7), hTops, 0.5f);
            float h1x = Fbm((x - 0.6f * dx) * 4.5f + c.Ox(7) + 3f, (y + 0.8f * dx) * 4.5f + c.Oy(7), z * 4.5f + c.Oz(7), hTops, 0.5f);
            // Dividing by dx turns the difference into a slope, so the hill shading does not
            // change with the four-pixel step.
            shade += SoftLimit((h0 - h1x) / dx * 0.06f, 0.3f) * amp;
        }

        shade += AirlessScarpShade(c, w, x, y, z);

        // Fine regolith grain, faded in only at close zoom.
        float gFade = TitanSeaDepth + FrostReachSwing * SmoothStep(-0.3f, 0.45f, Fbm(x * 4.1f + c.Ox(13), y * 4.1f + c.Oy(13), z * 4.1f + c.Oz(13), 2, 0.5f));
        // Grain below this pixel size is faded in by the SmoothStep below, from zero at 0.00625 to
        // full at 0.0025.
        if (c.Pixel < 0.00625f)
        {
            float dx2 = c.Pixel * 1.3f;
            int gTops = c.OctavesFor(28f, 6);
            float gx = x * 28f + c.Ox(8), gy = y * 28f + c.Oy(8), gz = z * 28f + c.Oz(8);
            float g0 = Fbm(gx, gy, gz, gTops, 0.5f);
            float g1x = Fbm((x - 0.6f * dx2) * 28f + c.Ox(8), (y + 0.8f * dx2) * 28f + c.Oy(8), gz, gTops, 0.5f);
            float g = SoftLimit((g0 - g1x) / dx2 * 0.006f, 0.2f);
            shade += (g * (1f - 0.5f * mareWeight) * SmoothStep(0.00625f, 0.0025f, c.Pixel) * 1.2f + 0.02f * g0) * gFade;
        }
        // The finest grain noise is added only when a noise cell spans more than 2 pixels. For
        // example, Pixel 0.005 gives texels 3.33 and scale 0.44 times gFade; at Pixel 1/120 or
        // above, scale is 0.
        float texels = 1f / (60f * c.Pixel);
        float scale = Saturate((texels - 2f) / 3f) * gFade;
        if (scale > 0f)
        {
            shade += w.Grain * Noise(x * 60f + c.Ox(11), y * 60f + c.Oy(11), z * 60f + c.Oz(11)) * scale;
        }

        // Shade scales the colour and also adds a small grey term, so dark colours still show
        // relief.
        Rgb rock = C * (1f + shade) + new Rgb(shade, shade, shade) * 0.05f;
        rock = Rgb.Mix(rock, w.Bright, Saturate(cr.Ejecta) * 0.5f);
        rock = Rgb.Mix(rock, w.Bright, RayBrightness(c, w, x, y, z, false) * BadlandsReliefLimit);

        return LiftDark(rock * Limb(c, z, 0.12f)).Clamped();
    }

    /// <summary>
    /// Sets the crater base frequency and the number of crater levels the current pixel size resolves.
    /// </summary>
    private static void PrepareCraters(Context c)
    {
        // The threshold 0.29 below equals the largest crater radius CraterShading can draw, 0.07 +
        // 0.22.
        c.CraterBaseFrequency = 2.2f;
        int levels = 0;
        // A level is counted while its largest crater still spans 2.8 pixels. For example, Pixel
        // 0.01 gives ratios 13.2, 8.2, 5.2, 3.2 and then 2.0, so 4 levels. The count is capped at
        // 8.
        for (float f = c.CraterBaseFrequency; levels < 8 && 0.29f / f / c.Pixel >= 2.8f; levels++, f *= 1.6f)
        {
        }
        // At least one level is kept even when none resolves, so CraterShading's zero-level exit
        // is not reached through this method.
        c.CraterLevels = Math.Max(levels, 1);

        // Ice worlds also need lineae prepared; the crater values set above stay in place.
        if (c.Style == StyleKind.Ice)
        {
            PrepareLineae(c);
            return;
        }
    }

    /// <summary>
    /// Sums the crater cells of every level in view-plane space; returns the clamped shade.
    /// </summary>
    private static float CraterShading(Context c, float x, float y, float z, float density, out float ejecta, bool soft = false)
    {
        ejecta = 0f;
        // A density near zero, or no levels, means no craters and no ejecta.
        if (density <= 0.01f || c.CraterLevels == 0)
        {
            return 0f;
        }
        if (c.Sphere)
        {
            return CraterShadingSphere(c, x, y, z, density, out ejecta, soft);
        }

        ViewPlane(x, y, z, out float vx, out float vy);
        float shade = 0f;
        float frequency = c.CraterBaseFrequency;
        for (int level = 0; level < c.CraterLevels; level++, frequency *= 1.6f)
        {
            int stream = level % 48;
            float u = vx * frequency + c.Ox(stream);
            float v = vy * frequency + c.Oy(stream);
            // Offsetting by 0.5 before flooring picks the 2x2 cells whose centres can lie within
            // half a cell of the point. This search finds every crater only while the largest
            // reach stays below 0.5 cells: here it is 0.29 * 1.7 = 0.493.
            int cellX = FastFloor(u - 0.5f);
            int cellY = FastFloor(v - 0.5f);
            // Finer levels are filled more densely. For example, density 1 at level 3 gives 0.85;
            // the chance is capped at 0.95.
            float chance = MathF.Min(density * (0.55f + 0.1f * level), 0.95f);
            uint seed = c.SeedFor(20 + level);
            for (int corner = 0; corner < 4; corner++)
            {
                int cx = cellX + (corner & 1);
                int cy = cellY + (corner >> 1);
                // The hash depends on the cell, the level and a per-level seed, so every pixel
                // sees the same crater in a given cell.
                uint h = Hash(cx, cy, level, seed);
                if (Unit(h) >= chance)
                {
                    continue;
                }
                h = Next(h);
                float centreX = cx + Unit(h);
                h = Next(h);
                float centreY = cy + Unit(h);
                h = Next(h);
                float size = Unit(h);
                // Squaring the size favours small craters: radii run from 0.07 to 0.29 cell units.
                float radius = 0.07f + 0.22f * size * size;
                float dx = u - centreX;
                float dy = v - centreY;
                float distSq = dx * dx + dy * dy;
                float reach = radius * 1.7f;
                if (distSq >= reach * reach)
                {
                    continue;
                }
                float dist = MathF.Sqrt(distSq) + 1e-06f;
                // Projection of the unit offset from the crater centre onto (-0.6, 0.8). It runs
                // from -1 to 1 and decides which wall is lit.
                float lit = (dx * -0.6f + dy * 0.8f) / dist;
                CraterShadeCell(h, radius, dist, lit, ref shade, ref ejecta, soft);
            }
        }
        // The summed shade of overlapping craters is limited to [-0.55, 0.45].
        return Math.Clamp(shade, -0.55f, 0.45f);
    }

    /// <summary>
    /// One crater's bowl, central peak, rim and ejecta contribution.
    /// </summary>
    private static void CraterShadeCell(uint h, float r, float d, float lit, ref float shade, ref float ejecta, bool soft = false)
    {
        float t = d / r;
        h = Next(h);
        float roll = Unit(h);
        // Depth lies between 0.3 and 1 per crater. In soft mode, large craters are flattened: for
        // r of 0.28 or more, depth keeps only 20 percent.
        float depth = 0.3f + 0.7f * roll;
        if (soft)
        {
            depth *= 1f - 0.8f * SmoothStep(0.13f, 0.28f, r);
        }
        if (t < 1f)
        {
            float wall = SmoothStep(0.35f, 1f, t);
            if (soft)
            {
                wall *= 1f - 0.75f * SmoothStep(0.8f, 1f, t) * SmoothStep(0.12f, 0.4f, r);
            }
            // Walls from t = 0.35 outward are shaded by lit with the opposite sign of the rim term
            // below. The flat floor gets a small constant darkening.
            shade += (-lit * 0.6f * wall - 0.06f * (1f - wall)) * depth;
            // A central peak appears only in craters larger than 0.15, which means a size draw
            // above about 0.6.
            if (t < 0.2f && r > 0.15f)
            {
                shade += lit * 0.3f * (1f - t / 0.2f) * depth;
            }
        }
        // A narrow Gaussian ring just outside the bowl, centred at t = 1.03. At t = 1.13 with
        // width 0.01 it has fallen to 1/e. Soft mode widens it for large craters.
        float rim = MathF.Exp(-(t - 1.03f) * (t - 1.03f) / (soft ? 0.01f + 0.05f * SmoothStep(0.12f, 0.4f, r) : 0.01f));
        shade += (lit * 0.32f + 0.1f) * rim * depth;
        // About a third of the rolls, those above 0.65, give ejecta. It fills the band from t =
        // 0.75 to t = 1.7, peaking near the rim.
        if (t > 0.75f && roll > 0.65f)
        {
            ejecta += (roll - 0.65f) * 2.9f * SmoothStep(1.7f, 1.05f, t) * SmoothStep(0.75f, 1.08f, t) * 0.7f;
        }
    }

    /// <summary>
    /// Brightness of the ray systems around the world's rayed craters: streaks, an optional
    /// sector limit and a halo close to the crater.
    /// </summary>
    private static float RayBrightness(Context c, AirlessWorld w, float x, float y, float z, bool soft = false)
    {
        if (c.RayCount == 0)
        {
            return 0f;
        }
        float total = 0f;
        for (int i = 0; i < c.RayCount; i++)
        {
            ref RayCrater ray = ref c.Rays[i];
            float dx = x - ray.X;
            float dy = y - ray.Y;
            float dz = z - ray.Z;
            // The distance is measured in 3D between the surface point and the crater centre. Rays
            // fade to zero at the world's extent for that crater.
            float dist = MathF.Sqrt(dx * dx + dy * dy + dz * dz);
            float extent = w.RayExtent[i];
            if (dist >= extent)
            {
                continue;
            }
            float along = dx * ray.T1X + dy * ray.T1Y + dz * ray.T1Z;
            // The angle around the crater is measured in the plane of its two tangent axes T1 and
            // T2.
            float angle = MathF.Atan2(dx * ray.T2X + dy * ray.T2Y + dz * ray.T2Z, along);
            float freq = soft ? w.RayFrequency[i] * 0.55f : w.RayFrequency[i];
            // Sampling noise on a circle of radius freq in angle makes the pattern vary mainly
            // with direction, which draws radial streaks. The dist terms make each streak wander
            // along its length, and Phase sets each crater apart.
            float n = Noise(MathF.Cos(angle) * freq + ray.Phase, MathF.Sin(angle) * freq, dist * 3f)
                + 0.5f * Noise(MathF.Cos(angle) * freq * 2.3f + ray.Phase, MathF.Sin(angle) * freq * 2.3f, dist * 5f);
            float streak = soft
                ? SmoothStep(-0.1f, 0.6f, n) * SmoothStep(ray.Radius * 1.6f, ray.Radius * 5f, dist)
                : SmoothStep(-0.2f, 0.6f, n) * SmoothStep(ray.Radius * 1.3f, ray.Radius * 4.5f, dist);
            float sector = w.RaySector[i];
            if (sector > 0f)
            {
                // IEEERemainder wraps the angle difference into [-pi, pi], so abs gives the
                // angular distance from the ray direction. Streaks are full within 0.55 * sector
                // and gone beyond sector.
                float off = MathF.Abs(MathF.IEEERemainder(angle - w.RayDirection[i], MathF.Tau));
                streak *= SmoothStep(sector, sector * 0.55f, off);
            }
            // The power term falls to zero at extent, and the SmoothStep removes streaks inside
            // the crater itself.
            float falloff = MathF.Pow(1f - dist / extent, 1.8f) * SmoothStep(ray.Radius * 0.9f, ray.Radius * 1.5f, dist);
            // The halo is strongest just outside the rim and fades out by three radii.
            float halo = SmoothStep(ray.Radius * 3f, ray.Radius * 1.1f, dist) * (0.78f + 0.22f * SmoothStep(ray.Radius * 0.6f, ray.Radius * 1.15f, dist));
            total += (streak * falloff * 0.55f + halo * w.RayHalo[i] * (soft ? 0.3f : 0.7f)) * w.RayStrength[i];
        }
        // Overlapping ray systems add up; the total is limited to [0, 1].
        return Saturate(total);
    }

    /// <summary>
    /// Gradient noise that also returns its derivative along the direction (lx, ly, lz).
    /// </summary>
    private static float NoiseLit(float x, float y, float z, float lx, float ly, float lz, out float slope)
    {
        Turn(ref x, ref y, ref z);
        Turn(ref lx, ref ly, ref lz);
        ref byte perm = ref MemoryMarshal.GetArrayDataReference(Permutation);
        ref float grad = ref MemoryMarshal.GetArrayDataReference(Gradients);

        // The fraction is taken before the wrap below, so the corner offsets stay within [0, 1)
        // even for large coordinates.
        int xi = FastFloor(x);
        int yi = FastFloor(y);
        int zi = FastFloor(z);
        x -= xi;
        y -= yi;
        z -= zi;
        // Lattice indices wrap at 256, so the Permutation lookups repeat every 256 cells.
        xi &= 255;
        yi &= 255;
        zi &= 255;

        // Quintic fade, 6t^5 - 15t^4 + 10t^3. Its derivative 30 t^2 (t - 1)^2 is computed below,
        // already multiplied by the matching light component.
        float u = x * x * x * (x * (x * 6f - 15f) + 10f);
        float v = y * y * y * (y * (y * 6f - 15f) + 10f);
        float w = z * z * z * (z * (z * 6f - 15f) + 10f);
        float du = 30f * x * x * (x - 1f) * (x - 1f) * lx;
        float dv = 30f * y * y * (y - 1f) * (y - 1f) * ly;
        float dw = 30f * z * z * (z - 1f) * (z - 1f) * lz;

        int a = Unsafe.Add(ref perm, xi) + yi;
        int b = Unsafe.Add(ref perm, xi + 1) + yi;
        int aa = Unsafe.Add(ref perm, a) + zi;
        int ab = Unsafe.Add(ref perm, a + 1) + zi;
        int ba = Unsafe.Add(ref perm, b) + zi;
        int bb = Unsafe.Add(ref perm, b + 1) + zi;

        float x1 = x - 1f;
        float y1 = y - 1f;
        float z1 = z - 1f;

        Corner(ref grad, Unsafe.Add(ref perm, aa), x, y, z, lx, ly, lz, out float n000, out float l000);
        Corner(ref grad, Unsafe.Add(ref perm, ba), x1, y, z, lx, ly, lz, out float n100, out float l100);
        Corner(ref grad, Unsafe.Add(ref perm, ab), x, y1, z, lx, ly, lz, out float n010, out float l010);
        Corner(ref grad, Unsafe.Add(ref perm, bb), x1, y1, z, lx, ly, lz, out float n110, out float l110);
        Corner(ref grad, Unsafe.Add(ref perm, aa + 1), x, y, z1, lx, ly, lz, out float n001, out float l001);
        Corner(ref grad, Unsafe.Add(ref perm, ba + 1), x1, y, z1, lx, ly, lz, out float n101, out float l101);
        Corner(ref grad, Unsafe.Add(ref perm, ab + 1), x, y1, z1, lx, ly, lz, out float n011, out float l011);
        Corner(ref grad, Unsafe.Add(ref perm, bb + 1), x1, y1, z1, lx, ly, lz, out float n111, out float l111);

        // The trilinear blend is expanded into polynomial coefficients k1 to k7, so the value and
        // its partial derivatives come from the same terms.
        float k1 = n100 - n000;
        float k2 = n010 - n000;
        float k3 = n001 - n000;
        float k4 = n000 - n100 - n010 + n110;
        float k5 = n000 - n010 - n001 + n011;
        float k6 = n000 - n100 - n001 + n101;
        float k7 = -n000 + n100 + n010 - n110 + n001 - n101 - n011 + n111;
        float uv = u * v;
        float vw = v * w;
        float wu = w * u;

        float value = n000 + k1 * u + k2 * v + k3 * w + k4 * uv + k5 * vw + k6 * wu + k7 * uv * w;
        // The first part of the slope: corner gradients dotted with the light direction, blended
        // with the same weights as the value.
        float blended = l000 + (l100 - l000) * u + (l010 - l000) * v + (l001 - l000) * w
            + (l000 - l100 - l010 + l110) * uv + (l000 - l010 - l001 + l011) * vw + (l000 - l100 - l001 + l101) * wu
            + (-l000 + l100 + l010 - l110 + l001 - l101 - l011 + l111) * uv * w;
        // The second part of the slope: each fade derivative times the partial change of the blend
        // along that axis. The sum is the exact derivative of value along (lx, ly, lz).
        slope = blended + du * (k1 + k4 * v + k6 * w + k7 * vw) + dv * (k2 + k4 * u + k5 * w + k7 * wu) + dw * (k3 + k5 * v + k6 * u + k7 * uv);
        return value;
    }

    /// <summary>
    /// Reads one of 16 gradient triples, chosen by the low four bits of the hash, so Gradients must
    /// hold at least 48 floats. Returns the gradient dotted with the corner offset and with the
    /// light direction.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static void Corner(ref float g, int hash, float ox, float oy, float oz, float lx, float ly, float lz, out float value, out float along)
    {
        ref float gradient = ref Unsafe.Add(ref g, (hash & 15) * 3);
        float gradX = gradient;
        float gradY = Unsafe.Add(ref gradient, 1);
        float gradZ = Unsafe.Add(ref gradient, 2);
        value = gradX * ox + gradY * oy + gradZ * oz;
        along = gradX * lx + gradY * ly + gradZ * lz;
    }

    /// <summary>
    /// Sums octaves of NoiseLit and their slopes with the same amplitudes and divides both by the
    /// amplitude total. For example, 3 octaves at gain 0.5 divide by 1.75. With no octaves, both
    /// results are 0.
    /// </summary>
    private static float FbmLit(float x, float y, float z, int octaves, float lx, float ly, float lz, out float slope, float gain = 0.5f)
    {
        float sum = 0f;
        float slopeSum = 0f;
        float amplitude = 1f;
        float norm = 0f;
        for (int i = 0; i < octaves; i++)
        {
            // Each octave's slope is summed with the same amplitude as its value, so the pair
            // stays a value and its derivative.
            sum += amplitude * NoiseLit(x, y, z, lx, ly, lz, out float octaveSlope);
            slopeSum += amplitude * octaveSlope;
            norm += amplitude;
            amplitude *= gain;
            OctaveStep(ref x, ref y, ref z);
            OctaveDirection(ref lx, ref ly, ref lz);
        }
        if (norm <= 0f)
        {
            slope = 0f;
            return 0f;
        }
        slope = slopeSum / norm;
        return sum / norm;
    }

    private static float RidgedLit(float x, float y, float z, int octaves, float lx, float ly, float lz, out float slope)
    {
        float sum = 0f;
        float slopeSum = 0f;
        float amplitude = 1f;
        float norm = 0f;
        float weight = 1f;
        for (int i = 0; i < octaves; i++)
        {
            float n = NoiseLit(x, y, z, lx, ly, lz, out float dn);
            // A smooth absolute value that is 0 at n = 0. It avoids the sharp crease that abs
            // would put into the derivative.
            float rounded = MathF.Sqrt(n * n + 0.03f) - MathF.Sqrt(0.03f);
            float ridge = 1f - rounded;
            // Chain rule for ridge squared: 2 * ridge * d(ridge), where d(ridge) = -(n / sqrt(n^2
            // + 0.03)) * dn. It is scaled by the weight carried from the previous octave.
            float dRidge = -2f * ridge * (n / MathF.Sqrt(n * n + 0.03f)) * dn * weight;
            ridge *= ridge;
            ridge *= weight;
            // Each octave's ridge sets the next octave's weight. Low ridges damp finer detail; at
            // n = 0 the ridge is 1 and the weight clamps to 1.
            weight = Math.Clamp(ridge * 1.6f, 0f, 1f);
            sum += amplitude * ridge;
            slopeSum += amplitude * dRidge;
            norm += amplitude;
            amplitude *= 0.5f;
            OctaveStep(ref x, ref y, ref z);
            OctaveDirection(ref lx, ref ly, ref lz);
        }
        if (norm <= 0f)
        {
            slope = 0f;
            return 0f;
        }
        slope = slopeSum / norm;
        return sum / norm;
    }

    /// <summary>
    /// Carries a light direction through the same rotation and scaling the octaves apply to position.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static void OctaveDirection(ref float x, ref float y, ref float z)
    {
        // A later octave samples noise at M times p, so its slope along the caller's direction is
        // the gradient dotted with M times l. Every row here has length about 2.02.
        float nx = 1.616f * y + 1.212f * z;
        float ny = -1.616f * x + 0.7272f * y - 0.9696f * z;
        float nz = -1.212f * x - 0.9696f * y + 1.2928f * z;
        x = nx;
        y = ny;
        z = nz;
    }

    private static float TerraceSlope(float v, float steps, float sharp)
    {
        // t places the fractional part of v * steps within a ramp of width 2 * sharp centred on
        // the step midpoint. For example, steps 4, sharp 0.25 and v 0.125 give t = 0.5 and a slope
        // of 3.
        float t = (v * steps - MathF.Floor(v * steps) - (0.5f - sharp)) / (2f * sharp);
        if (!(t <= 0f) && !(t >= 1f))
        {
            // This is the derivative of smoothstep, 3t^2 - 2t^3, with respect to v * steps.
            // Outside the ramp the terrace is flat and the slope is 0.
            return 6f * t * (1f - t) / (2f * sharp);
        }
        return 0f;
    }

    /// <summary>
    /// Derivative of a standard SmoothStep from edge0 to edge1, evaluated at x. It is 0 outside the
    /// open interval, and equal edges divide by zero.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static float SmoothStepSlope(float edge0, float edge1, float x)
    {
        float t = (x - edge0) / (edge1 - edge0);
        if (!(t <= 0f) && !(t >= 1f))
        {
            return 6f * t * (1f - t) / (edge1 - edge0);
        }
        return 0f;
    }

    /// <summary>
    /// How many levels, each 1.6 times finer, stay resolvable at the current pixel size.
    /// </summary>
    private static int SpectrumLevels(Context c, float baseFrequency, float maxRadius, int cap)
    {
        // Supersampling halves the effective pixel, which lets finer levels through.
        float pixel = c.Supersampled ? c.Pixel * 0.5f : c.Pixel;
        int levels = 0;
        // The rule matches PrepareCraters but with a 2.4-pixel threshold. Unlike PrepareCraters,
        // the result can be 0. For example, base 2.2, maxRadius 0.29 and pixel 0.01 give 4 levels.
        for (float f = baseFrequency; levels < cap && maxRadius / f / pixel >= 2.4f; levels++, f *= 1.6f)
        {
        }
        return levels;
    }

    private static void CellCraters(Context c, float x, float y, float z, float vx, float vy, in CraterSpec s, float densityScale, ref float shade, ref float bright, ref float floor)
    {
        if (c.Sphere)
        {
            CellCratersSphere(c, x, y, z, in s, densityScale, ref shade, ref bright, ref floor);
            return;
        }
        float frequency = s.Frequency;
        for (int level = 0; level < s.Levels; level++, frequency *= 1.6f)
        {
            int stream = (s.Stream + level) % 48;
            float u = vx * frequency + c.Ox(stream);
            float v = vy * frequency + c.Oy(stream);
            int cellX = FastFloor(u - 0.5f);
            int cellY = FastFloor(v - 0.5f);
            // Slope raises the chance by 12 percent of the level per level. The result is capped
            // at 0.95.
            float chance = MathF.Min(s.Density * densityScale * (1f + s.Slope * level * 0.12f), 0.95f);
            uint seed = c.SeedFor(s.SeedBase + level);
            for (int corner = 0; corner < 4; corner++)
            {
                int cx = cellX + (corner & 1);
                int cy = cellY + (corner >> 1);
                uint h = Hash(cx, cy, level, seed);
                if (Unit(h) >= chance)
                {
                    continue;
                }
                h = Next(h);
                float centreX = cx + Unit(h);
                h = Next(h);
                float centreY = cy + Unit(h);
                h = Next(h);
                float size = Unit(h);
                // SizeBias moves the size draw toward its cube, favouring small craters. For
                // example, size 0.5 with bias 1 gives 0.125 of the radius range.
                float radius = s.MinRadius + (s.MaxRadius - s.MinRadius) * (size + (size * size * size - size) * s.SizeBias);
                float dx = u - centreX;
                float dy = v - centreY;
                float distSq = dx * dx + dy * dy;
                // The 2x2 cell search covers reaches only up to half a cell, so s.MaxRadius * 1.7
                // must stay below 0.5 for every crater to be found.
                float reach = radius * 1.7f;
                if (distSq >= reach * reach)
                {
                    continue;
                }
                float dist = MathF.Sqrt(distSq) + 1e-06f;
                float lit = (dx * -0.6f + dy * 0.8f) / dist;
                SmallCraterCell(in s, level, h, radius, dist, dx, dy, centreX, centreY, lit, ref shade, ref bright, ref floor);
            }
        }
    }

    /// <summary>
    /// One small crater: optionally irregular outline, age-dependent depth, floor, fresh
    /// bright walls or glowing pits, central peak, terrace and a broken rim.
    /// </summary>
    private static void SmallCraterCell(in CraterSpec s, int level, uint h, float r, float d, float dx, float dy, float mx, float my, float lit, ref float shade, ref float bright, ref float floor)
    {
        float t = d / r;
        if (s.Irregular > 0f)
        {
            // Noise keyed by the crater centre and the level perturbs t, so each crater gets its
            // own irregular outline.
            t *= 1f + s.Irregular * 0.5f * (0.75f * Noise(dx / r * 0.9f + mx * 7.3f, dy / r * 0.9f + my * 3.1f, level * 1.7f)
                + 0.3f * Noise(dx / r * 2.3f + my * 5.7f, dy / r * 2.3f + mx * 2.9f, level * 0.7f + 11f));
        }
        h = Next(h);
        float roll = Unit(h);
        h = Next(h);
        float terraceRoll = Unit(h);
        // Only rolls in the top Freshness share count as fresh, rescaled to 0..1. For example,
        // Freshness 0.2 and roll 0.9 give 0.5.
        float fresh = roll > 1f - s.Freshness ? (roll - (1f - s.Freshness)) / MathF.Max(s.Freshness, 0.001f) : 0f;
        // Old pushes the age toward its cube. For example, Old 1 and roll 0.5 give 0.125, which
        // makes the crater shallower.
        float age = roll + (roll * roll * roll - roll) * s.Old;
        float depth = s.Depth * (0.25f + 0.75f * age);

        if (t < 1f && s.Pit < 0.5f)
        {
            // Scales the shade already summed from earlier craters and levels, so this bowl partly
            // overprints older relief.
            shade *= 1f - (0.08f + 0.2f * age) * SmoothStep(1f, 0.3f, t);
        }
        if (t < 1f)
        {
            float wall = SmoothStep(0.35f + 0.35f * s.Pit + 0.25f * (1f - age) * (1f - s.Pit), 1f, t);
            float lip = SmoothStep(1f, 0.8f, t);
            shade += (-lit * 0.6f * wall * lip - 0.06f * (1f - wall)) * depth * (1f + 0.6f * s.Pit);
            // Floor keeps the largest floor value of any crater covering the point.
            floor = MathF.Max(floor, (1f - SmoothStep(0.2f, 1f, t)) * (1f - SmoothStep(0.55f, 1f, t) * 0.35f));
            if (s.Pit > 0.5f)
            {
                // Pits glow on their shadowed side, where -lit is high, near the inner wall.
                float glow = SmoothStep(0.5f, 0.95f, t) * SmoothStep(-0.1f, 0.7f, -lit);
                bright = MathF.Max(bright, glow * (0.45f + 0.55f * roll) * SmoothStep(1f, 0.86f, t));
            }
            else if (fresh > 0f)
            {
                bright = MathF.Max(bright, fresh * (0.5f + 0.5f * wall) * SmoothStep(1f, 0.86f, t));
            }
            if (t < 0.2f && r > 0.15f && s.Pit < 0.5f)
            {
                shade += lit * 0.3f * (1f - t / 0.2f) * depth;
            }
            if (s.Pit < 0.5f && r > 0.11f && terraceRoll > 0.45f && age > 0.4f)
            {
                // A Gaussian ring at t = 0.68 with the opposite lighting sign, forming one terrace
                // step inside older, larger craters.
                shade -= lit * 0.45f * MathF.Exp(-(t - 0.68f) * (t - 0.68f) / 0.008f) * depth;
            }
        }

        // Reads one more hash draw without advancing h. Older craters get taller rims.
        float rimHeight = 0.5f + 1.1f * Unit(Next(h)) * (0.4f + 0.6f * age);
        float rimBreak = 0.6f + 0.8f * (0.5f + 0.5f * Noise(dx / r * 2.6f + mx * 1.3f, dy / r * 2.6f + my * 8.9f, level * 0.9f + 3f));
        // Younger craters get wider rims: age 0 gives width 0.0352, and age 1 gives 0.016.
        float rimWidth = 0.016f * (1f + 1.2f * (1f - age));
        float rim = MathF.Exp(-(t - 1.03f) * (t - 1.03f) / rimWidth);
        shade += (lit * 0.32f + 0.1f) * rim * depth * (1f - 0.6f * s.Pit) * s.Rim * rimHeight * rimBreak;
        if (t > 0.95f && fresh > 0f && s.Pit < 0.5f)
        {
            bright = MathF.Max(bright, fresh * 0.8f * SmoothStep(1.7f, 1.05f, t));
        }
    }

    private static void CellBoulders(Context c, float x, float y, float z, float vx, float vy, in BoulderSpec s, float densityScale, ref float shade, ref float bright)
    {
        if (c.Sphere)
        {
            CellBouldersSphere(c, x, y, z, in s, densityScale, ref shade, ref bright);
            return;
        }
        float frequency = s.Frequency;
        for (int level = 0; level < s.Levels; level++, frequency *= 1.6f)
        {
            int stream = (s.Stream + level) % 48;
            float u = vx * frequency + c.Ox(stream);
            float v = vy * frequency + c.Oy(stream);
            int cellX = FastFloor(u - 0.5f);
            int cellY = FastFloor(v - 0.5f);
            // Boulder density does not change between levels. The chance is capped at 0.9.
            float chance = MathF.Min(s.Density * densityScale, 0.9f);
            uint seed = c.SeedFor(s.SeedBase + level);
            for (int corner = 0; corner < 4; corner++)
            {
                int cx = cellX + (corner & 1);
                int cy = cellY + (corner >> 1);
                uint h = Hash(cx, cy, level, seed);
                if (Unit(h) >= chance)
                {
                    continue;
                }
                h = Next(h);
                float centreX = cx + Unit(h);
                h = Next(h);
                float centreY = cy + Unit(h);
                h = Next(h);
                float size = Unit(h);
                // The fourth power of the size makes most boulders tiny: radii run from 0.016 to
                // 0.2. The reach, 2.2 times the radius, peaks at 0.44, within the half-cell
                // search.
                float radius = 0.2f * (0.08f + 0.92f * size * size * size * size);
                float dx = u - centreX;
                float dy = v - centreY;
                float distSq = dx * dx + dy * dy;
                float reach = radius * 2.2f;
                if (distSq >= reach * reach)
                {
                    continue;
                }
                BoulderCell(in s, level, radius, MathF.Sqrt(distSq), dx, dy, centreX, centreY, dx * -0.6f + dy * 0.8f, dx * 0.8f - dy * -0.6f, ref shade, ref bright);
            }
        }
    }

    /// <summary>
    /// A repeatable tilt in [-0.275, 0.275] for one face of a faceted shape.
    /// </summary>
    private static float FaceTilt(float key, int face, int sides)
    {
        // Negative or oversized face indices wrap into [0, sides); for example, face -1 with 6
        // sides acts as face 5. A sides value of 0 throws on the modulo.
        return (Fract(MathF.Sin((face % sides + sides) % sides * 12.9898f + key * 78.233f) * 43758.547f) - 0.5f) * 0.55f;
    }
}
