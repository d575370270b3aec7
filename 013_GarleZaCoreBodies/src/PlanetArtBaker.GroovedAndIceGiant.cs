/*
 * Computes the surface colour of a grooved icy moon at a point, builds its default palette, and
 * fills in the per-planet parameters for an ice giant. Grooved needs a GroovedWorld already stored
 * in c.Data. It starts from a dark/bright floor made of noise fields, and the feature passes each
 * add to a shared bandShade total. That total is clamped and applied once, before the ejecta, ray,
 * cap, micro-detail and limb terms. PrepareIceGiant stores a new IceData in c.Data and draws every
 * value from one generator seeded by c.SeedFor(7), so the order of the GiantRoll calls fixes the
 * result.
 */
namespace GarleZa.Core.Bodies;

public static partial class PlanetArtBaker
{
    private static Rgb Grooved(Context c, float x, float y, float z)
    {
        // The cast and the null-forgiving operator mean shading assumes c.Data already holds this
        // world's GroovedWorld.
        var world = (GroovedWorld)c.Data!;
        var rock = world.Rock;
        PlaneCoords(c, x, y, z, out var rx, out var ry);
        GroovedLayout(c, world, x, y, z, rx, ry, out var lay);

        var low = Fbm(x * 3f + c.Ox(2), y * 3f + c.Oy(2), z * 3f + c.Oz(2), c.OctavesFor(3f, 6), 0.5f);
        var cell = Fbm(x * 1.4f + c.Ox(6), y * 1.4f + c.Oy(6), z * 1.4f + c.Oz(6), 3, 0.5f);
        var dust = Fbm(x * 2.1f + c.Ox(8), y * 2.1f + c.Oy(8), z * 2.1f + c.Oz(8), 3, 0.5f);
        var plainMesh = Fbm(x * 9f + c.Ox(10), y * 9f + c.Oy(10), z * 9f + c.Oz(10), c.OctavesFor(9f, 3), 0.5f);
        // The floor is world.Dark scaled by one plus small noise terms. For example, low=0.5,
        // Mottle=1, cell=0 and plainMesh=0 give a factor of 1.05.
        var floorDar = world.Dark * (1f + 0.1f * low * rock.Mottle + 0.05f * cell + 0.08f * plainMesh);
        // The dust weight reaches its ceiling of 0.3*DustAmount once dust is 0.4 or above.
        floorDar = Rgb.Mix(floorDar, world.Dust, SmoothStep(-0.2f, 0.4f, dust) * world.DustAmount * 0.3f);

        var plainMottle = Fbm(x * 7f + c.Ox(9), y * 7f + c.Oy(9), z * 7f + c.Oz(9), c.OctavesFor(7f, 4), 0.5f);
        var floorBright = world.Bright * (1f + 0.08f * low + 0.1f * cell + 0.12f * plainMottle);

        // Brightness from the layout, plus up to 0.14 where cell exceeds 0.75, saturated.
        var highCap = Saturate(lay.Bright + 0.14f * SmoothStep(0.35f, 0.75f, cell));
        var groundBright = world.Bury * lay.Bright;
        // Crater density is scaled by 0.58 and by local clustering. The facing term is floored at
        // 0.25 so craters do not vanish toward the limb.
        var crt = AirlessCratersAt(c, rock, x, y, z, rx, ry, groundBright, 1f, c.Craters * 0.58f * CraterClustering(c, x, y, z, 15), MathF.Max(Facing(c, z), 0.25f));
        // The smoothstep polynomial b²(3−2b) sharpens the bowl. For example, b=0.5 stays 0.5 and
        // b=0.8 becomes 0.896.
        var bowlCore = crt.Bowl * crt.Bowl * (3f - 2f * crt.Bowl);
        // Fine noise scales the bowl core to between 0.65 and 1 of its value.
        bowlCore *= 0.65f + 0.35f * SmoothStep(-0.5f, 0.5f, Noise(x * 40f + c.Ox(13), y * 40f + c.Oy(13), z * 40f + c.Oz(13)));
        highCap *= 1f - 0.55f * bowlCore;
        // Inside bowls, groove strength drops by up to 80%. This must happen before GrooveShade
        // reads lay below.
        lay.Strength *= 1f - 0.8f * bowlCore;

        Rgb rGround = Rgb.Mix(floorDar, floorBright, highCap);
        rGround = Rgb.Mix(rGround, Rgb.Mix(floorBright, world.Frost, 0.35f), crt.Flood * 0.14f);
        rGround = Rgb.Mix(rGround, Rgb.Mix(floorDar, floorBright, 0.3f), bowlCore * 0.38f);

        // bandShade collects relative shading from every feature. It is only clamped to ±0.42
        // further down.
        var bandShade = crt.Shade;
        // GrooveShade adds to the shade and also outputs gDetail, which scales the colour
        // directly.
        bandShade += GrooveShade(c, world, in lay, x, y, z, rx, ry, out var gDetail);
        rGround *= 1f + gDetail;

        AirlessBasinsAt(c, rock, x, y, z, rx, ry, out var basinShade, out var ringHill);
        // For the Callisto kind, basin shading is reduced to 55%.
        bandShade += basinShade * (world.Kind == GroovedKind.Callisto ? 0.55f : 1f);
        if (world.Palimpsest > 0f)
        {
            for (var b = 0; b < rock.Basins.Length; b++)
            {
                ref var bn = ref rock.Basins[b];
                var dx = rx - bn.X; var dy = ry - bn.Y;
                // rr is the distance in basin radii. sh falls from full strength at the centre to
                // zero at rr=0.8.
                var rr = MathF.Sqrt(dx * dx + dy * dy) / bn.Radius;
                var sh = SmoothStep(0.8f, 0f, rr) * (0.5f + 0.5f * SmoothStep(-0.3f, 0.4f, Noise(dx * 9f / bn.Radius + bn.X * 7f, dy * 9f / bn.Radius, 3.3f)));
                // The 1e-5 keeps the direction finite at the basin centre.
                var rl = MathF.Sqrt(dx * dx + dy * dy) + 1e-5f;
                float u = dx / rl, v = dy / rl;
                // With u and v as the unit direction, s2 and c2 are sin 3θ and cos 3θ. bb and br
                // are therefore three-fold angular patterns in 0–1, rotated by the basin's phase.
                var s2 = v * (3f * u * u - v * v);
                var c2 = u * (u * u - 3f * v * v);
                var bb = 0.5f + 0.5f * (c2 * bn.CosPhase + s2 * bn.SinPhase);
                var br = 0.5f + 0.5f * (c2 * bn.SinPhase - s2 * bn.CosPhase);
                // Gaussian rings sit at rr 0.7, 1.0 and 1.35. For example, at rr=0.77 the first
                // ring term is exp(−1)·bb, about 0.37·bb.
                var ring = MathF.Exp(-(((rr - 0.7f) / 0.07f) * ((rr - 0.7f) / 0.07f))) * bb;
                var rk = MathF.Exp(-(((rr - 1f) / 0.08f) * ((rr - 1f) / 0.08f))) * 0.7f * (0.3f + 0.7f * br);
                var null_ = MathF.Exp(-(((rr - 1.35f) / 0.1f) * ((rr - 1.35f) / 0.1f))) * 0.4f * bb * br;
                // The rings fade out between rr 1.25 and 1.7.
                var hill = (ring + rk + null_) * SmoothStep(1.7f, 1.25f, rr) * 0.3f;
                // Each basin mixes toward frost in turn, so overlapping basins compound.
                rGround = Rgb.Mix(rGround, world.Frost, (sh * 0.5f + hill) * world.Palimpsest);
            }
        }

        bandShade += AirlessScarpShade(c, rock, x, y, z);
        if (rock.Scarps.Length > 0)
        {
            var scarp = 0f;
            // Only even indices are read, and only while a next entry exists. With three scarps,
            // only index 0 is used.
            for (var k = 0; k + 1 < rock.Scarps.Length; k += 2)
            {
                ref var s = ref rock.Scarps[k];
                var q = (x * s.AxisX + y * s.AxisY + z * s.AxisZ - s.Offset - s.Width * 1.3f) / (s.Width * 1.2f);
                var onProfile = MathF.Exp(-q * q);
                var patch = SmoothStep(-0.1f, 0.25f, Noise(x * 1.7f + s.PatchX, y * 1.7f + s.PatchY, z * 1.7f + s.PatchZ));
                scarp = MathF.Max(scarp, onProfile * patch);
            }
            // Darkening is at most 18% times TrenchStrength.
            rGround *= 1f - 0.18f * scarp * world.TrenchStrength;
        }

        if (world.EquatorRidge > 0f)
        {
            // The band is at least 0.014 wide and never narrower than 1.6 pixels.
            var eqw = MathF.Max(0.014f, c.Pixel * 1.6f);
            // ew is the latitude offset, wobbled by two noise terms, measured in band widths.
            var ew = (y + 0.07f * Noise(x * 4f + c.Ox(9), 0.5f, z * 4f + c.Oz(9)) + 0.03f * Noise(x * 11f + c.Ox(9), 2.5f, z * 11f + c.Oz(9))) / eqw;
            // Beyond |ew|=4 the Gaussian factor is below exp(−16), so the work is skipped.
            if (ew > -4f && ew < 4f)
            {
                var patch = SmoothStep(-0.1f, 0.35f, Noise(x * 5f + c.Ox(10), 1.5f, z * 5f + c.Oz(10)) + 0.5f * Noise(x * 13f + c.Ox(10), 4.5f, z * 13f + c.Oz(10)));
                // ew·exp(−ew²) is odd, so one flank is lit and the other shaded. Its peak
                // magnitude is about 0.43 at |ew|≈0.71.
                bandShade += 0.5f * ew * MathF.Exp(-ew * ew) * 0.8f * patch * world.EquatorRidge;
                rGround = Rgb.Mix(rGround, world.Frost, MathF.Exp(-ew * ew) * 0.25f * patch * world.EquatorRidge);
            }
        }

        if (world.WispStrength > 0f)
        {
            // Rotates x and y by the wisp angle so the ridges run along the chosen direction.
            var wx1 = x * world.WispCos + y * world.WispSin;
            var wy1 = -x * world.WispSin + y * world.WispCos;
            var wWarp = 0.3f * Noise(wx1 * 2.2f + c.Ox(11), wy1 * 2.2f + c.Oy(11), z * 2f + c.Oz(11));
            var wRidge = Ridged(wx1 * 1.3f + c.Ox(11) + 7f, (wy1 + wWarp) * 8f + c.Oy(11), z * 1.3f + c.Oz(11), c.OctavesFor(8f, 3));
            var wShare = SmoothStep(-0.15f, 0.35f, Fbm(x * 1.5f + c.Ox(7), y * 1.5f + c.Oy(7), z * 1.5f + c.Oz(7), 2, 0.5f));
            // Squaring the ridge smoothstep keeps only the strongest ridge crests.
            var wMask = SmoothStep(0.5f, 1f, wRidge) * SmoothStep(0.5f, 1f, wRidge)
                      * SmoothStep(-0.2f, 0.35f, Noise(wx1 * 5f + c.Ox(12), wy1 * 2.5f + c.Oy(12), z * 3f))
                      * wShare * world.WispStrength * (0.4f + 0.6f * lay.Bright);
            rGround = Rgb.Mix(rGround, world.Fresh.Lighter(0.3f), wMask * 0.9f);
        }

        // This fades in the 60× grain. It is 0 when the pixel size is at least 1/120 and fully on
        // when it is at most 1/300.
        var gSharp = Saturate((1f / (60f * c.Pixel) - 2f) / 3f);
        if (gSharp > 0f)
            bandShade += rock.Grain * 0.7f * Noise(x * 60f + c.Ox(11), y * 60f + c.Oy(11), z * 60f + c.Oz(11)) * gSharp;
        if (rock.Hills > 0.01f)
        {
            // A finite difference of the hill field over four pixels along (−0.6, 0.8) gives a
            // slope shade, clamped to ±0.3.
            var d = c.Pixel * 4f; var nHills = c.OctavesFor(4.5f, 2);
            var hHere = Fbm(x * 4.5f + c.Ox(7) + 3f, y * 4.5f + c.Oy(7), z * 4.5f + c.Oz(7), nHills, 0.5f);
            var hShift = Fbm((x + -0.6f * d) * 4.5f + c.Ox(7) + 3f, (y + 0.8f * d) * 4.5f + c.Oy(7), z * 4.5f + c.Oz(7), nHills, 0.5f);
            bandShade += Math.Clamp((hHere - hShift) / d * 0.06f, -0.3f, 0.3f) * rock.Hills;
        }

        bandShade = Math.Clamp(bandShade, -0.42f, 0.42f);
        // Clamped shade is applied as a multiplier plus a small grey offset.
        rGround = rGround * (1f + bandShade) + new Rgb(bandShade, bandShade, bandShade) * 0.05f;

        var rayLit = RayBrightness(c, rock, x, y, z, true);
        // The ejecta weight is up to 0.28 on dark ground and 0.13 on fully bright ground, varied
        // by fine noise.
        var crw = Saturate(crt.Ejecta) * (0.28f - 0.15f * lay.Bright)
                * (0.55f + 0.45f * SmoothStep(-0.4f, 0.4f, Noise(x * 45f + c.Ox(14), y * 45f + c.Oy(14), z * 45f + c.Oz(14))));
        rGround = Rgb.Mix(rGround, world.Fresh, crw);
        // The ray weight is 0.45, halved on bright ground.
        rGround = Rgb.Mix(rGround, world.Fresh, rayLit * 0.45f * (1f - 0.5f * lay.Bright));
        rGround *= 1f - 0.2f * lay.Rim;

        var capBright = CapCover(c, x, y, z, c.IceCaps * 0.36f, 0f);
        if (capBright > 0f)
        {
            var dd = 0.3f + 0.7f * SmoothStep(-0.4f, 0.4f, Noise(x * 5f + c.Ox(3), y * 5f + c.Oy(3), z * 5f + c.Oz(3)));
            // Cap colour is frosted floorBright, still modulated by the terrain shade so relief
            // shows through the ice.
            rGround = Rgb.Mix(rGround, Rgb.Mix(floorBright, world.Frost, 0.8f) * (1f + 0.6f * bandShade), capBright * 0.6f * dd);
        }
        rGround *= 1f + MicroDetail(c, x, y, z, c.Ox(2) + 19f, c.Oy(2) + 7f, c.Oz(2) + 31f, 0.18f, 0.09f, 0f, 1f);
        // The limb factor is applied before LiftDark, and the final colour is clamped.
        return LiftDark(rGround * Limb(c, z, 0.12f)).Clamped();
    }

    private static void PaletteGrooved(Rgb[] slots, int given, Rgb surface, Rgb ocean, Rgb air, Rgb ground)
    {
        // dark and bright come from Pick's results, so slots 2 and 4 are derived from whatever
        // slots 0 and 1 resolve to.
        var dark = Pick(slots, given, 0, () => surface.Darker(0.38f));
        var bright = Pick(slots, given, 1, () => surface.Lighter(0.18f));
        Pick(slots, given, 2, () => Rgb.Mix(bright, ground, 0.3f));
        Pick(slots, given, 3, () => new Rgb(0.93f, 0.95f, 0.97f));
        Pick(slots, given, 4, () => Rgb.Mix(dark, bright, 0.7f));
    }

    private static void PrepareIceGiant(Context c)
    {
        var d = new IceData();
        c.Data = d;
        var p = c.Palette;
        var rng = c.SeedFor(7);

        var roll = GiantRoll(ref rng);
        // Thresholds on one roll choose among eight regimes. For example, a roll of 0.4 falls in
        // the 0.36–0.5 step, giving regime 2.
        d.Regime = roll < 0.13f ? 0 : roll < 0.36f ? 1 : roll < 0.5f ? 2
                 : roll < 0.62f ? 3 : roll < 0.68f ? 4 : roll < 0.78f ? 5
                 : roll < 0.88f ? 6 : 7;
        // Regime 6 uses the default arm. Every arm consumes exactly one roll.
        d.Vivid = d.Regime switch
        {
            0 => 0.2f + 0.25f * GiantRoll(ref rng), 1 => 0.4f + 0.4f * GiantRoll(ref rng),
            2 => 0.7f + 0.3f * GiantRoll(ref rng), 3 => 0.3f + 0.5f * GiantRoll(ref rng),
            4 => 0.5f + 0.4f * GiantRoll(ref rng), 5 => 0.5f + 0.4f * GiantRoll(ref rng),
            7 => 0.3f + 0.3f * GiantRoll(ref rng), _ => 0.4f + 0.4f * GiantRoll(ref rng),
        };

        var s = GiantRoll(ref rng);
        // Pitch falls into one of three ranges: within ±0.2, 0.22–0.37 in magnitude, or 0.3–0.4 in
        // magnitude. The thresholds on s are 0.55 and 0.85.
        var pitch = s < 0.55f ? (GiantRoll(ref rng) - 0.5f) * 0.4f :
                    s < 0.85f ? ((GiantRoll(ref rng) < 0.5f ? -1f : 1f) * (0.22f + 0.15f * GiantRoll(ref rng))) :
                                ((GiantRoll(ref rng) < 0.5f ? -1f : 1f) * (0.3f + 0.1f * GiantRoll(ref rng)));
        d.PitchCos = MathF.Cos(pitch);
        d.PitchSin = MathF.Sin(pitch);

        float baseFreq, freqRange, contrast, sharp;
        // Regimes 0, 5, 7 and the default fix sharp without drawing a roll, which shifts every
        // later draw.
        switch (d.Regime)
        {
            case 0: // steady
                baseFreq = 2f; freqRange = 4f; contrast = 1.1f; sharp = 0.8f;
                break;
            case 1: // storm-fed
                baseFreq = 4f; freqRange = 5f; contrast = 1.8f; sharp = 0.25f + 0.25f * GiantRoll(ref rng);
                break;
            case 2: // sheared
                baseFreq = 1.8f; freqRange = 2.4f; contrast = 0.9f; sharp = 0.7f + 0.3f * GiantRoll(ref rng);
                break;
            case 3: // diffuse creamsicle
                baseFreq = 2.5f; freqRange = 3.5f; contrast = 0.8f; sharp = 0.6f + 0.4f * GiantRoll(ref rng);
                break;
            case 4: // polar clockwork
                baseFreq = 2f; freqRange = 4f; contrast = 0.7f; sharp = 0.5f + 0.5f * GiantRoll(ref rng);
                break;
            case 5: // crowded storm decks
                baseFreq = 1.5f; freqRange = 3f; contrast = 0.6f; sharp = 0.8f;
                break;
            case 7: // deep featureless
                baseFreq = 2f; freqRange = 3f; contrast = 0.55f; sharp = 0.9f;
                break;
            default: // hazy cloudless
                baseFreq = 1.5f; freqRange = 2f; contrast = 0.8f; sharp = 0.7f;
                break;
        }
        // Sharpness is capped at 0.36, so higher per-regime values all give the same sharpness.
        d.Sharpness = MathF.Min(sharp, 0.36f);
        // BandFade is 1 up to |pitch|=0.25, then falls linearly to 0.2 at 0.45. For example, pitch
        // 0.35 gives 0.6.
        d.BandFade = 1f - 0.8f * Saturate((MathF.Abs(pitch) - 0.25f) / 0.2f);
        d.Contrast = contrast * d.BandFade;

        float amp = 0f;
        for (var k = 0; k < 4; k++)
        {
            // Harmonics 1–3 multiply their frequency by 2.2, 3.1 and 4.0. Their amplitudes shrink
            // by 1.7, 2.4 and 3.1.
            d.Frequency[k] = (baseFreq + freqRange * GiantRoll(ref rng)) * (k == 0 ? 1f : 1.3f + 0.9f * k);
            d.Phase[k] = GiantRoll(ref rng) * 6.2831855f;
            d.Amplitude[k] = k == 0 ? 1f : (0.3f + 0.7f * GiantRoll(ref rng)) / (1f + k * 0.7f);
            amp += d.Amplitude[k];
        }
        d.AmplitudeSum = amp;

        var layoutKind = BandLayout.Kind.IceGiant;
        // The band layout uses its own seed, 23. Band amount is scaled by 0.8 in regime 1 and 1.2
        // otherwise, then saturated.
        d.Layout = BandLayout.Build(c.SeedFor(23), layoutKind, Saturate(c.Bands * (d.Regime == 1 ? 0.8f : 1.2f)), false);

        // The whole || is the ternary's condition. Regime 2 short-circuits, so it skips that roll
        // but still takes the darkness roll.
        d.EquatorDark = d.Regime == 2 || GiantRoll(ref rng) < 0.3f ? 0.25f + 0.5f * GiantRoll(ref rng) : 0f;
        d.EquatorWidth = 0.1f + 0.2f * GiantRoll(ref rng);

        var pR = GiantRoll(ref rng);
        // pR is drawn for every regime, even where regimes 6 and 0 fix the kind.
        d.PolarKind = d.Regime == 6 ? 3 : d.Regime == 0 ? 1 : pR < 0.25f ? 0 : pR < 0.45f ? 1 : pR < 0.6f ? 2 : 3;
        d.PolarStart = 0.5f + 0.3f * GiantRoll(ref rng);
        d.PolarStrength = d.Regime == 0 ? 0.7f : d.Regime == 6 ? 0.8f : 0.35f + 0.35f * GiantRoll(ref rng);
        d.StreakLon = 2f + 3f * GiantRoll(ref rng);
        d.StreakLat = 10f + 12f * GiantRoll(ref rng);

        d.Haze = 0.012f + 0.02f * GiantRoll(ref rng);
        d.MottleAmp = d.Regime == 3 ? 0.05f + 0.06f * GiantRoll(ref rng) : 0.03f + 0.03f * GiantRoll(ref rng);
        d.MottleFreq = 4f + 6f * GiantRoll(ref rng);
        d.CirrusAmount = d.Regime switch
        {
            0 => 0.1f, 1 => 0.3f, 2 => 0.9f, 3 => 0.4f,
            4 => 0.7f, 5 => 0.3f, 7 => 0.1f, _ => 0.25f,
        };
        // Regimes 0, 3, 6 and 7 get 0.2–0.4 rim haze. The others get 0.04.
        d.RimHaze = d.Regime is 0 or 3 or >= 6 ? 0.2f + 0.2f * GiantRoll(ref rng) : 0.04f;
        d.CellFreq = 3.5f + 3.5f * GiantRoll(ref rng);
        d.NetDensity = (d.Regime switch
        {
            0 => 0.06f, 1 => 0.12f, 2 => 0.4f, 3 => 0.25f,
            4 => 0.7f, 5 => 0.2f, 7 => 0.06f, _ => 0.12f,
        }) * (0.7f + 0.6f * GiantRoll(ref rng));
        d.NetLon = 0.7f + 1.6f * GiantRoll(ref rng);
        d.NetLat = 4f + 8f * GiantRoll(ref rng);
        d.Tilt = (GiantRoll(ref rng) - 0.5f) * 0.3f;
        d.Warm = (GiantRoll(ref rng) - 0.5f) * 0.12f;
        d.Limb = 0.3f + 0.25f * GiantRoll(ref rng);

        d.Methane = GiantRoll(ref rng) * 2f - 1f;
        d.Zonal = (GiantRoll(ref rng) < 0.5f ? -1f : 1f) * (0.12f + 0.14f * GiantRoll(ref rng));
        d.MicroBands = 70f + 60f * GiantRoll(ref rng);
        d.MicroPhase = GiantRoll(ref rng) * 6.2831855f;
        d.CompanionStrength = d.Regime == 2 ? 0.5f + 0.4f * GiantRoll(ref rng) : 0.2f + 0.3f * GiantRoll(ref rng);

        // One to three windows, plus one in regime 2, capped at 4.
        d.WindowCount = 1 + (int)(GiantRoll(ref rng) * 3f) + (d.Regime == 2 ? 1 : 0);
        d.WindowCount = Math.Min(d.WindowCount, 4);
        // Outside regimes 0 and 2, a roll decides whether windows are removed. The short-circuit
        // means regimes 0 and 2 never draw it.
        if (d.Regime != 2 && d.Regime != 0 && GiantRoll(ref rng) < 0.3f) d.WindowCount = 0;
        for (var w = 0; w < d.WindowCount; w++)
        {
            var sign = GiantRoll(ref rng) < 0.5f ? -1f : 1f;
            d.Windows[w] = new IceWindow { Lat = sign * (0.15f + 0.7f * GiantRoll(ref rng)), Width = 0.04f + 0.1f * GiantRoll(ref rng), Strength = 0.5f + 0.5f * GiantRoll(ref rng) };
        }

        var busy = d.Regime switch
        {
            0 => 0.9f, 1 => 0.5f, 2 => 0.9f, 3 => 0.8f,
            4 => 0.6f, 5 => 1.6f, 7 => 0.2f, _ => 0.4f,
        };
        // For example, Storms 0.5, busy 0.9 and a roll of 0.5 give 0.5·7·0.9·1.0 = 3.15, which
        // rounds to 3. The result is clamped to 0–6.
        var expect = c.Storms < 0.05f ? 0 : Math.Clamp((int)MathF.Round(c.Storms * 7f * busy * (0.6f + 0.8f * GiantRoll(ref rng))), 0, 6);
        // Regime 5 gets at least four to six spots when storms are enabled.
        if (d.Regime == 5 && c.Storms >= 0.05f) expect = Math.Max(expect, 4 + (int)(GiantRoll(ref rng) * 3f));

        var hadGreatDark = d.Regime == 2 && GiantRoll(ref rng) < 0.6f;

        // Regimes 0 and 2–7 always keep at least one spot, even when Storms is below 0.05.
        if (expect == 0 && (d.Regime is >= 2 or 0)) expect = 1;
        d.Spots = new GasStorm[expect];
        d.SpotCount = expect;

        for (var i = 0; i < expect; i++)
        {
            // Latitude lies within ±0.64. Values nearer the equator than 0.1 are pushed out by
            // 0.2, so 0.05 becomes 0.25.
            var lat = (GiantRoll(ref rng) * 2f - 1f) * 0.64f;
            if (MathF.Abs(lat) < 0.1f) lat += lat >= 0f ? 0.2f : -0.2f;
            var lon = (GiantRoll(ref rng) * 2f - 1f) * LonSpan(c, 1f);
            // Only the first spot can become the great dark one.
            var isDark = i == 0 && hadGreatDark;
            var isCloud = !isDark && GiantRoll(ref rng) < (d.Regime >= 3 ? 0.55f : 0.4f);
            var great = isDark || (!isCloud && GiantRoll(ref rng) < 0.6f);
            var size = isDark ? 0.15f + 0.08f * GiantRoll(ref rng) : 0.045f + 0.1f * MathF.Pow(GiantRoll(ref rng), 1.2f);
            // Swirl flips sign by hemisphere and for white clouds, and is stronger in regime 5.
            // Colour reads palette entries 2 and 3.
            d.Spots[i] = new GasStorm
            {
                Lon = lon, Lat = lat, CosLat = MathF.Cos(lat),
                A = size * (isDark ? 1f : 1f + 0.8f * GiantRoll(ref rng)),
                B = size * (0.45f + 0.25f * GiantRoll(ref rng)),
                Swirl = (lat >= 0 ? 1f : -1f) * (isCloud ? -1f : 1f) * (d.Regime == 5 ? 2.2f : 1.2f),
                Colour = isCloud ? p[3] : p[2] * 0.8f,
                Strength = isDark ? 0.9f : isCloud ? 0.75f : 0.65f + 0.3f * GiantRoll(ref rng),
                Great = great, White = isCloud
            };
        }
    }
}
