using System.Runtime.CompilerServices;

namespace GarleZa.Core.Bodies;

public static partial class PlanetArtBaker
{
    /// <summary>Ice worlds: a frozen shell with chaos blocks, grooves, lineae, a ridge web and craters.</summary>
    private static Rgb Ice(Context c, float x, float y, float z)
    {
        IceShell ice = (IceShell)c.Data!;
        Rgb white = c.Palette[0], azure = c.Palette[1], fracture = c.Palette[2], violet = c.Palette[3];
        float pixel = c.Pixel;

        // A low warp of the coordinates, shared by the tone and the terrain fields.
        float cw = Fbm(x * 1.3f + ice.Ox(4), y * 1.3f + ice.Oy(4), z * 1.3f + ice.Oz(4), 1, 0.5f);
        float cz2 = Fbm(x * 1.3f + ice.Ox(5), y * 1.3f + ice.Oy(5), z * 1.3f + ice.Oz(5), 1, 0.5f);
        // The z offset reuses the two warp samples as their difference, avoiding a third noise
        // call.
        float wx = x + ice.Warp * cw, wy = y + ice.Warp * cz2, wz = z + ice.Warp * (cw - cz2) * 0.6f;
        float tone = Fbm(wx * ice.ToneFreq + ice.Ox(6), wy * ice.ToneFreq + ice.Oy(6), wz * ice.ToneFreq + ice.Oz(6),
                         c.OctavesFor(ice.ToneFreq, 7));
        Rgb col = Rgb.Mix(white, azure, SmoothStep(-0.22f, 0.30f, tone * ice.ToneContrast));

        if (ice.StreakAmt > 0.02f)
        {
            float along = x * ice.SAx + y * ice.SAy + z * ice.SAz;
            // This removes the component along the streak axis when that axis has unit length. The
            // streak noise then runs at 5.5 across it but only 0.8 along it, which stretches the
            // features along the axis.
            float ax = x - along * ice.SAx, ay = y - along * ice.SAy, az2 = z - along * ice.SAz;
            float streak = Fbm(ax * 5.5f + along * ice.SAx * 0.8f + ice.Ox(7),
                               ay * 5.5f + along * ice.SAy * 0.8f + ice.Oy(7),
                               az2 * 5.5f + along * ice.SAz * 0.8f + ice.Oz(7),
                               c.OctavesFor(5.5f, 4));
            col = Rgb.Mix(col, violet * (0.9f + 0.2f * tone),
                          SmoothStep(0f, 0.5f, streak) * ice.StreakAmt * 0.55f);
        }
        if (ice.DichAmt > 0.02f)
        {
            float dir = x * ice.DAx + y * ice.DAy + z * ice.DAz
                        + 0.7f * Fbm(x * 1.6f + ice.Ox(8), y * 1.6f + ice.Oy(8), z * 1.6f + ice.Oz(8), 4);
            col = Rgb.Mix(col, Rgb.Mix(azure, violet, 0.4f) * 0.6f,
                          SmoothStep(-0.1f, 0.5f, dir) * ice.DichAmt * 0.85f);
        }

        // Ancient darkened terrain, blended in where the age field passes the world's age level.
        float age = IceAgeField(c, wx, wy, wz);
        // Both ends of the ramp widen by three pixels, so the old-terrain border stays soft at
        // coarse resolution.
        float ageMask = SmoothStep(ice.AgeLevel - 0.16f - pixel * 3f, ice.AgeLevel + 0.18f + pixel * 3f,
                                   age + 0.1f * TNoise(x * 6f + ice.Ox(9), y * 6f + ice.Oy(9), z * 6f + ice.Oz(9))
                                       + 0.07f * Fbm(x * 18f + ice.Oz(9), y * 18f + ice.Ox(9), z * 18f + ice.Oy(9),
                                                     c.OctavesFor(18f, 4)));
        // A tonal relief field on the warped coordinates, shared by the blends below.
        float reliefTone = Fbm(wx * 4.4f + ice.Ox(9), wy * 4.4f + ice.Oy(9), wz * 4.4f + ice.Oz(9),
                               c.OctavesFor(4.4f, 3));
        if (ageMask > 0f)
        {
            // TintAmt tints only the old terrain with its own hue
            Rgb oldSky = Rgb.Mix(azure * 0.72f, violet * 0.8f, ice.TintAmt * (0.5f + 0.5f * reliefTone));
            col = Rgb.Mix(col, oldSky * (0.88f + 0.2f * reliefTone), ageMask * ice.AncientDark);
        }
        // Smooth plains give way to old terrain; chaos regions are switched off by a high level.
        float smoothMask = ageMask > 0.98f ? 0f : SmoothStep(ice.SmoothLevel - 0.12f, ice.SmoothLevel + 0.12f, IceSmoothField(c, wx, wy, wz) + 0.05f * reliefTone) * (1f - ageMask);
        // A level of 8 or more switches chaos off without sampling its field.
        float chaosMask = ice.ChaosLevel < 8f ? SmoothStep(ice.ChaosLevel - 0.07f, ice.ChaosLevel + 0.08f, IceChaosField(c, wx, wy, wz) + 0.05f * reliefTone) : 0f;
        if (chaosMask > 0f)
        {
            // melted terrain: angular blocks of ice between dark fractures,
            // the whole chaos patch dimmer than its surroundings.
            float bf = ice.BlockFreq;
            float cellDist = WorleyCell((x + 0.1f * cw) * bf + ice.Ox(10), (y + 0.1f * cz2) * bf + ice.Oy(10),
                                        z * bf + ice.Oz(10), ice.BlockSeed, out float edgeDist, out uint cell);
            // This is roughly the block size in pixels: 0 at 3 pixels or less, 1 at 8 or more.
            // With bf 10 and pixel 0.02, blocks are 5 pixels wide, giving 0.4.
            float bigness = Saturate((1f / (bf * pixel) - 3.0f) / 5f);   // chunks shrink to specks
            // The value is small near cell borders, which leaves them dark, and reaches 1 well
            // inside a block.
            float fracture2 = SmoothStep(0.08f, 0.5f, edgeDist - cellDist);
            float blockTone = Unit(cell);
            float boost = Unit(Next(cell)) * 2f - 1f;                   // which blocks break towards brightness
            float wash = Fbm(x * bf * 2.2f + ice.Ox(11), y * bf * 2.2f + ice.Oy(11), z * bf * 2.2f + ice.Oz(11), 3);
            Rgb choppedSea = Rgb.Mix(white, azure, 0.4f + 0.25f * blockTone + 0.25f * wash) * (1f + 0.07f * boost * bigness);
            Rgb chunkCol = Rgb.Mix(Rgb.Mix(col, violet * (0.8f + 0.3f * TNoise(x * bf * 3f + ice.Ox(11), y * bf * 3f, z * bf * 3f))
                                                 , 0.6f),
                                choppedSea, fracture2 * bigness + (1f - bigness) * 0.5f);
            col = Rgb.Mix(col, Rgb.Mix(Rgb.Mix(violet, azure, 0.4f) * 0.9f, chunkCol, 0.9f), chaosMask * 0.5f);
        }
        if (ice.GrooveLevel < 8f)
        {
            // groove terrain: parallel troughs, weaker on old, smooth and chaotic ground
            float gf = IceGrooveField(c, wx, wy, wz);
            float groove = SmoothStep(ice.GrooveLevel - 0.13f, ice.GrooveLevel + 0.13f, gf)
                           * (1f - ageMask * 0.85f) * (1f - smoothMask * 0.8f) * (1f - chaosMask);
            if (groove > 0.01f)
            {
                // the trough lines bend with a low warp and drift with a finer noise
                float wob = Fbm(x * 1.6f + ice.Ox(12), y * 1.6f + ice.Oy(12), z * 1.6f + ice.Oz(12), 3);
                float drift = TNoise(x * 9f + ice.Ox(13), y * 9f + ice.Oy(13), z * 9f + ice.Oz(13));
                // the grooves come and go across the terrain
                float thin = SmoothStep(-0.2f, 0.35f, TNoise(x * 3.1f + ice.Ox(13), y * 3.1f + ice.Oy(13),
                                                            z * 3.1f + ice.Oz(13)));
                float along = (x * ice.GAx + y * ice.GAy + z * ice.GAz) * ice.GrooveFreq * (1f + 0.12f * wob)
                              + wob * ice.GrooveBend * ice.GrooveFreq + drift * 1.4f;
                // The groove wavelength in pixels: 0 at 3 pixels or less, full at 8 or more.
                float fwidth = Saturate((MathF.Tau / ice.GrooveFreq / pixel - 3.0f) / 5.0f); // waves too fine for the pixels fade out
                float w = MathF.Sin(along);
                float mask = groove * fwidth * thin;
                float line = SmoothStep(-0.3f, 0.9f, w);
                // 2·line−1 runs from −1 to 1, so troughs darken and crests brighten by up to
                // GrooveStrength.
                col *= 1f + ice.GrooveStrength * (2f * line - 1f) * mask * (0.6f + 0.4f * reliefTone);
                if (ice.CrossGrooves)
                {
                    float n2 = (x * ice.GBx + y * ice.GBy + z * ice.GBz) * ice.GrooveFreqB
                               + wob * ice.GrooveBend * ice.GrooveFreqB * 0.8f - drift * 0.9f;
                    float w2 = SmoothStep(-0.3f, 0.9f, MathF.Sin(n2));
                    col *= 1f + ice.GrooveStrength * 0.7f * (2f * w2 - 1f) * mask;
                }
            }
        }

        // Lineae: wandering lines drawn from the world's own palette — dark fractures,
        // bands with pale fills, fresh wet lines and branches.
        float fractureMask = 0f, freshMask = 0f, descentMask = 0f, bandMask = 0f, bandTint = 0f,
              lineHint = 0f, stainMask = 0f;
        if (c.LineaCount > 0)
        {
            float domain = Fbm(x * 1.9f + ice.Ox(14), y * 1.9f + ice.Oy(14), z * 1.9f + ice.Oz(14), 3, 0.5f);
            float wave = TNoise(x * 6f + ice.Ox(14), y * 6f + ice.Oy(14), z * 6f + ice.Oz(14)) * 0.12f;
            float fringe = pixel * 0.9f;                  // edge width for the thinnest strand
            for (int li = 0; li < c.LineaCount; li++)
            {
                ref IceLinea l = ref ice.Lines[li];
                float membership;                          // 0 outside a patch, 1 inside
                if (l.PatchReach > 0f)
                {
                    float span = x * l.CentreX + y * l.CentreY + z * l.CentreZ;
                    // Membership ramps up from a dot product of 1−PatchReach to 1−0.45·PatchReach,
                    // forming a cap around the patch centre.
                    membership = SmoothStep(1f - l.PatchReach, 1f - l.PatchReach * 0.45f, span);
                }
                else
                {
                    membership = SmoothStep(-0.05f, TitanHemisphereContrast, TNoise(x * 1.8f + l.PatchX, y * 1.8f + l.PatchY, z * 1.8f + l.PatchZ));
                }
                if (l.LatFade > 0f)
                {
                    // Membership fades over |y| from 0.5 to 0.95, by as much as LatFade.
                    membership *= 1f - l.LatFade * SmoothStep(0.5f, 0.95f, MathF.Abs(y));
                }
                if (membership <= 0f)
                {
                    continue;
                }
                float span2 = x * l.AxisX + y * l.AxisY + z * l.AxisZ;
                float phase = span2 * l.Frequency
                              + (domain * l.Bend * (l.PatchReach > 0f ? 2.2f : 1f) + wave * l.Bend);
                if (l.CycloidA > 0f)
                {
                    float along = x * l.TX + y * l.TY + z * l.TZ;
                    // Abs(sin) bends the line into a chain of cusped arcs.
                    phase += l.CycloidA * MathF.Abs(MathF.Sin(along * l.CycloidK + l.PatchZ));
                }
                float weight = l.Kind == IceLineaKind.Branch ? 1.2f
                               : l.Kind == IceLineaKind.Fresh ? 0.45f : 0.35f;
                phase += weight * (TNoise(x * 3.3f + l.PatchY, y * 3.3f + l.PatchZ, z * 3.3f + l.PatchX + span2 * 1.7f)
                                   + 0.5f * TNoise(x * 7.1f + l.PatchZ, y * 7.1f + l.PatchX, z * 7.1f + l.PatchY));
                float line = MathF.Sin(phase);
                // This is the distance to the nearest zero of the sine, accurate near the line and
                // never more than 1/Frequency.
                float distance = MathF.Abs(line) / l.Frequency;
                // A noisy window of visibility: parts of the network show, the rest lies bare.
                float vis = SmoothStep(-0.6f, 0.6f, TNoise(x * 4.2f + l.PatchX, y * 4.2f + l.PatchY, z * 4.2f + l.PatchZ * 0.5f));
                float visJitter = SmoothStep(-0.5f, 0.5f, TNoise(x * 3.1f + l.PatchY, y * 3.1f + l.PatchZ, z * 3.1f + l.PatchX));
                membership *= 0.5f + 0.5f * vis;
                membership *= 0.6f + 0.4f * visJitter;
                float taper = 0.4f + 1.3f * vis * visJitter;   // strands swell where visible, thin outside
                float kindScale = l.Kind == IceLineaKind.Branch ? 0.7f : 1f;
                float width = l.Width * taper * kindScale;
                // strands thinner than a pixel fade out
                float lateral = Saturate(width / fringe + 0.3f);
                // The edges are reversed, so the ramp falls: 1 within 0.55·width−fringe and 0
                // beyond width+fringe. The Max keeps the inner edge non-negative.
                float core = SmoothStep(width + fringe, MathF.Max(width * 0.55f - fringe, 0f), distance) * lateral * membership;
                if (l.Kind == IceLineaKind.Band)
                {
                    // Bands replace the core with a ring centred 2.3 widths out on each side.
                    // Their inner fill goes to bandMask.
                    float td = (distance - width * 2.3f) / (width * 0.8f + fringe);
                    core = MathF.Exp(-td * td) * lateral * membership;
                    bandMask = MathF.Max(bandMask, SmoothStep(width * 1.2f + fringe, width * 0.3f, distance) * lateral * membership * 0.85f);
                }
                // Masks take the maximum over lines, so crossings do not darken twice. Only the
                // descent ramp sums.
                fractureMask = MathF.Max(fractureMask, core * l.Strength * (l.Kind == IceLineaKind.Fresh ? 0.3f : 1f));
                if (l.Kind != IceLineaKind.Branch)
                {
                    freshMask = MathF.Max(freshMask, SmoothStep(width * 5.0f + fringe, width * 0.8f, distance) * membership * l.Strength * (l.Kind == IceLineaKind.Band ? 0.8f : 0.5f));
                }
                // A signed ramp across each line, its side chosen by the line's axis; the ramps add up.
                float sideSign = l.AxisX * -0.6f + l.AxisY * 0.8f >= 0f ? 1f : -1f;
                float rel = line / l.Frequency / (width * 2f + fringe);
                descentMask = Math.Clamp(descentMask + rel * MathF.Exp(-rel * rel) * 2.3f * sideSign
                                                   * membership * lateral * (l.Kind == IceLineaKind.Branch ? 0.4f : 1f), -1.2f, 1.2f);
                // a tinted crest a little way off the line
                float ft = (distance - width * 3.6f) / (width * 0.6f + fringe);
                bandTint = MathF.Max(bandTint, MathF.Exp(-ft * ft) * membership * lateral * (0.4f + 0.6f * visJitter));
                stainMask = MathF.Max(stainMask, core * (0.35f + 0.65f * l.Stain));
                if (l.Kind == IceLineaKind.Fresh)
                {
                    // wet pale film along the line itself
                    lineHint = MathF.Max(lineHint, SmoothStep(width * 1.6f + fringe, width * 0.5f, distance)
                                                   * lateral * membership * l.Strength);
                }
            }
        }
        Rgb lineShade = Rgb.Mix(Rgb.Mix(fracture, fracture * 0.55f, reliefTone * 0.5f + TitanHemisphereContrast),
                                Rgb.Mix(fracture, white, 0.45f),
                                Saturate(stainMask) * 0.85f);

        // Frost haze of pale ice along the fresh lines.
        if (lineHint > 0f)
        {
            col = Rgb.Mix(col, Rgb.Mix(azure, new Rgb(0.45f, 0.62f, 0.74f), 0.55f), lineHint * 0.4f);
        }
        // Fractures: a wide stain beside the lines, then the dark strands themselves.
        col = Rgb.Mix(col, Rgb.Mix(col, fracture, 0.55f), freshMask * (0.12f + 0.2f * c.Cracks));
        col = Rgb.Mix(col, lineShade * 0.8f, fractureMask * (0.55f + 0.4f * c.Cracks));
        // pale fills inside the bands
        col = Rgb.Mix(col, white.Lighter(0.35f), bandMask * 0.7f);
        // the tinted crests beside the lines
        col = Rgb.Mix(col, white.Lighter(0.3f), bandTint * 0.22f);
        // the signed ramps brighten one side of each line and darken the other
        col *= 1f + 0.3f * descentMask;

        // Reticulation: a fine web of ridges.
        if (ice.WebAmount > 0.01f)
        {
            float wf = ice.WebFreq;
            float wpix = pixel * wf * 2.5f;
            // The width never drops below 1.4 of the web's pixel scale, so ridges stay at least
            // about a pixel wide.
            float width = MathF.Max(0.04f * (0.6f + c.Cracks), wpix * 1.4f);
            float web = Ridged(x * wf + ice.Oz(2), y * wf + ice.Ox(2), z * wf + ice.Oy(2), 2);
            float wvis = SmoothStep(-0.2f, 0.3f, TNoise(x * 2.2f + ice.Ox(12), y * 2.2f + ice.Oy(12), z * 2.2f + ice.Oz(12)));
            float wmask = SmoothStep(1f - width * 1.5f, 1f - width * 0.3f, web)
                          * wvis * ice.WebAmount * Saturate(0.025f / wpix + 0.3f) * (1f - 0.6f * ageMask);
            col = Rgb.Mix(col, fracture * 0.7f, wmask * 0.4f);
        }

        // Relief at three scales, stronger on old and chaotic terrain.
        float relWeight = ageMask * 0.9f + chaosMask * 0.3f + 0.22f;
        // The relief step never drops below 0.01, even at very fine pixel sizes.
        float baseDx = Math.Max(pixel * 1.6f, 0.01f);
        float bump = Relief(x, y, z, 6f, ice.Ox(15), ice.Oy(15), ice.Oz(15), c.OctavesFor(6f, 6), baseDx);
        col *= 1f + bump * 0.55f * ice.Relief * relWeight;
        // finer relief, mostly on old terrain
        float structure = Relief(x, y, z, 24f, ice.Ox(16), ice.Oy(16), ice.Oz(16), c.OctavesFor(24f, 3), baseDx * 0.6f);
        col *= 1f + structure * 0.3f * (0.12f + 0.88f * ageMask);
        float resolved = Relief(x, y, z, 11f, ice.Ox(16) + 5f, ice.Oy(16), ice.Oz(16) - 3f, c.OctavesFor(11f, 4), baseDx * 1.1f);
        col *= 1f + 0.55f * resolved * (0.6f + 0.4f * ageMask);
        // tonal soup
        col *= 1f + 0.07f * Fbm(x * 9f + ice.Oz(17), y * 9f + ice.Ox(17), z * 9f + ice.Oy(17), c.OctavesFor(9f, 4));
        float craterCount = c.Craters * 1.15f * CraterClustering(c, x, y, z, 15) * ice.CraterScale
                            * (0.3f + 0.7f * ageMask) * (1f - chaosMask * 0.8f) * (1f - smoothMask * 0.7f);
        float crater = CraterShading(c, x, y, z, craterCount, out var lip, true);
        col *= 1f + crater * 0.95f;
        col = Rgb.Mix(col, white.Lighter(0.5f), Saturate(lip) * 0.55f);
        // The finest grain belongs to the resolved worlds: it dissolves as the picture crowds.
        col *= 1f + FineGrain(c, x, y, z, 0.05f + 0.05f * (1f - ageMask),
                              ice.Ox(4), ice.Oy(4), ice.Oz(4));
        col *= 1f + MicroDetail(c, x, y, z, ice.Ox(18), ice.Oy(18), ice.Oz(18),
                                0.2f * (0.6f + 0.4f * ageMask), 0.08f, 0.15f, 1f)
                  + MicroDetail(c, x, y, z, ice.Ox(19) + 7f, ice.Oy(19), ice.Oz(19) + 11f,
                                0.28f * (0.6f + 0.4f * ageMask), 0.04f, 0.7f, 1f);
        // Highlights are compressed before limb darkening and the final clamp.
        return (SoftWhite(col) * Limb(c, z, 0.14f)).Clamped();
    }

    /// <summary>A ragged frost cap around the poles.</summary>
    private static float SoftCap(Context c, float x, float y, float z, float reach, float ox, float oy, float oz)
    {
        // A reach of 0.01 or less means no cap at all.
        if (reach <= 0.01f)
        {
            return 0f;
        }
        // For example, a reach of 0.5 puts the edge at 0.425.
        float circle = 1f - reach * 1.15f;               // the cap's edge, as a height along the axis
        // Points more than 0.5 below the edge skip the noise. The ramp starts 0.3 below the edge,
        // leaving 0.2 of room for the noise offsets.
        if (MathF.Abs(y) < circle - 0.5f)
        {
            return 0f;                                   // too far from the cap
        }
        float dx = Fbm(x * 1.3f + ox, y * 1.3f + oy, z * 1.3f + oz, 3);
        float dtex = Fbm(x * 4.6f + ox + 17f, y * 4.6f + oy, z * 4.6f + oz - 9f, c.OctavesFor(4.6f, 4));
        float dist = MathF.Abs(y) + 0.3f * dx + 0.12f * dtex;
        return SmoothStep(circle - 0.3f, circle + 0.12f, dist) * (0.55f + 0.45f * SmoothStep(-0.5f, 0.4f, dtex + 0.5f * dx));
    }

    /// <summary>Fine grain that tracks the resolution, so the picture grows details as it grows.</summary>
    private static float FineGrain(Context c, float x, float y, float z, float amplitude,
                                   float ox, float oy, float oz)
    {
        // The grain period in pixels: it fades in between 2.5 and 5.5 pixels. A pixel of 1/140
        // gives a 5-pixel period and a weight of 0.83.
        float coarse = Saturate((1f / (28f * c.Pixel) - 2.5f) / 3f);
        if (coarse <= 0f)
        {
            return 0f;
        }
        float grain = TNoise(x * 28f + ox, y * 28f + oy, z * 28f + oz);
        // The second octave fades in the same way at its 70-per-unit period.
        float fine = Saturate((1f / (70f * c.Pixel) - 2.5f) / 3f);
        if (fine > 0f)
        {
            grain += 0.6f * fine * TNoise(x * 70f + oy, y * 70f + oz, z * 70f + ox);
        }
        return grain * amplitude * coarse;
    }

    /// <summary>An ice world's colour, its brightest channel eased softly towards 1 once it passes 0.9.</summary>
    private static Rgb SoftWhite(Rgb colour)
    {
        float top = MathF.Max(colour.R, MathF.Max(colour.G, colour.B));
        if (top <= 0.9f)
        {
            return colour;
        }
        // Every channel shares one scale, so hue is kept. The result is continuous at 0.9 and
        // stays below 1. For example, a top of 1.2 becomes about 0.98, a scale of 0.82.
        float scale = (0.9f + 0.1f * (1f - MathF.Exp(-(top - 0.9f) * 6f))) / top;
        return colour * scale;
    }

    /// <summary>Advances the gas style's random stream and returns its next value in [0, 1).</summary>
    private static float GiantRoll(ref uint state)
    {
        state = Next(state);
        return Unit(state);
    }

    /// <summary>Straight-line distance between two colours.</summary>
    private static float ColourDistance(Rgb first, Rgb second)
    {
        float dr = first.R - second.R, dg = first.G - second.G, db = first.B - second.B;
        return MathF.Sqrt(dr * dr + dg * dg + db * db);
    }

    /// <summary>Band layout, tones and the jet, shear and polar settings of a gas giant or brown dwarf,
    /// drawn from the seed in a fixed order.</summary>
    private static void PrepareBands(Context c)
    {
        bool dwarf = c.Style == StyleKind.BrownDwarf;
        GasData data = new GasData { Dwarf = dwarf };
        c.Data = data;
        Rgb bCool = c.Palette[0], bWarm = c.Palette[1];

        // Palette closeness: 1 for identical colours, 0 once they are 0.42 apart. A distance of
        // 0.21 gives 0.5.
        float dist = 1f - Saturate(ColourDistance(bCool, bWarm) / 0.42f);
        if (!dwarf)
        {
            // a saturated, dark palette glows hot from a fixed direction, turned with the tilt
            data.Hot = Saturate((c.Palette[3].Chroma - 0.45f) * 4f) * Saturate((0.55f - bCool.Luma) * 5f);
            // The rotation keeps the (x, y) length at 0.8 for any tilt, so with z at 0.62 the
            // normaliser is about 1/1.012 and the hot direction is a unit vector.
            float hx = -0.8f * 0.6f, hy = -0.8f * 0.8f;
            float rx = hx * c.TiltCos - hy * c.TiltSin;
            float ry = -(hx * c.TiltSin + hy * c.TiltCos);
            float rz = 0.62f;
            float inv = 1f / MathF.Sqrt(rx * rx + ry * ry + rz * rz);
            data.HotX = rx * inv;
            data.HotY = ry * inv;
            data.HotZ = rz * inv;
        }
        // All GiantRoll draws below come from this one stream in a fixed order. Adding, removing
        // or reordering a roll, even a conditional one, changes every later setting for the same
        // seed.
        uint s = c.SeedFor(1);
        float contrast = GiantRoll(ref s);
        BandLayout.Kind kind = contrast < 0.36f ? BandLayout.Kind.Saturnian
                               : BandLayout.Kind.Jovian;
        BandLayout layout = BandLayout.Build(c.SeedFor(21), kind, c.Bands * (dwarf ? 0.8f : 1f), true);
        // The band loops below run to this count, and the edge and train loops run to count
        // inclusive.
        int count = Math.Min(layout.Count, 43);
        c.BandCount = count;
        c.BandEdges = new float[count + 1];
        c.BandTone = new float[count];
        c.BandTint = new float[count];
        c.BandShade = new float[count];
        for (int i = 0; i < count; i++)
        {
            c.BandEdges[i] = layout.Edge(i);
        }
        // The outer edges are pinned to -1 and 1 so the bands always span the full height.
        c.BandEdges[0] = 0f - 1f;
        c.BandEdges[count] = 1f;
        int eq = layout.Equator;

        float choice = GiantRoll(ref s);
        // close palette colours and the many-step layout soften the band edges
        float etch = Math.Max(dist * 0.7f, choice >= 0.84f ? 0.55f + 0.4f * GiantRoll(ref s) : 0f);
        if (dwarf)
        {
            etch = Math.Max(etch, 0.7f);
        }
        data.Soft = etch;
        data.ValueGain = dwarf ? 0f : 2.6f * (0.45f + 0.55f * dist) * (1f - etch * 0.5f);

        // This factor comes from its own hash of the seed, so it does not advance the band stream.
        float setting = (0.6f + 0.55f * c.Bands)
                        * (0.8f + 0.6f * Unit(Next(c.Seed ^ 0x51ED27u)))
                        * (choice < 0.3f ? 1f : choice < 0.55f ? 0.55f : choice < 0.84f ? 0.85f : 0.8f);
        data.Contrast = setting;
        float prev = 0.5f;
        for (int b = 0; b < count; b++)
        {
            // Parity is counted from the equator band. The & works for negative differences too,
            // so one band before the equator is odd.
            bool even = ((b - eq) & 1) == 0;
            float tone;
            float roll = GiantRoll(ref s);
            switch (choice)
            {
                case < 0.3f:                                  // alternating bright bands and dark gaps
                    tone = even ? roll * 0.25f : 0.6f + roll * 0.4f;
                    break;
                case < 0.55f:                                 // dark and light bands alternating
                    tone = even ? 0.1f + roll * 0.3f : 0.45f + roll * 0.4f;
                    break;
                case < 0.84f:                                 // staircase: each band leans on the last
                    // prev starts at 0.5, so the first staircase tone lies between 0.175 and
                    // 0.825.
                    tone = prev * 0.35f + roll * 0.65f;
                    prev = tone;
                    break;
                default:                                      // mostly dark bands with a few bright ones
                    // About 22% of bands land between 0.65 and 0.91. The rest stay between 0 and
                    // 0.35.
                    tone = roll < 0.22f ? 0.65f + roll * 1.2f
                                        : roll * 0.35f;
                    break;
            }
            // Tones are clamped before scaling, so stored tones lie in [0, setting] and can exceed
            // 1 when setting does.
            c.BandTone[b] = Saturate(tone) * setting;
            float tintRoll = GiantRoll(ref s);
            c.BandTint[b] = tintRoll < 0.4f ? GiantRoll(ref s) * 0.85f : 0f;
            c.BandShade[b] = 1f + (GiantRoll(ref s) - 0.5f) * 0.14f;
            data.Rough[b] = (even ? 0.55f : 1.1f) + 0.5f * GiantRoll(ref s);
            data.Warm[b] = (GiantRoll(ref s) - 0.5f) * 0.12f;
            data.Sharp[b] = 0.25f + 0.75f * GiantRoll(ref s);
            // The chaos roll is drawn only on odd bands, because && short-circuits. Making it
            // unconditional would shift every later value for the same seed.
            data.Chaos[b] = !even && GiantRoll(ref s) < 0.3f ? 1f : 0f;
        }
        if (!dwarf)
        {
            // a narrow tone span is stretched to the wanted contrast around its middle
            float darkest = 1f, brightest = 0f;
            for (int b = 0; b < count; b++)
            {
                darkest = MathF.Min(darkest, c.BandTone[b]);
                brightest = MathF.Max(brightest, c.BandTone[b]);
            }
            float span = brightest - darkest;
            float wanted = 0.9f * (1f - 0.25f * dist);
            // Spans under 0.02 are left alone, because the stretch factor would explode. For
            // example, tones 0.3 and 0.5 with wanted 0.9 give mid 0.4 and factor 4.5, so they
            // become 0 and 0.85.
            if (span > 0.02f && span < wanted)
            {
                float mid = 0.5f * (darkest + brightest);
                float factor = wanted / span;
                for (int b = 0; b < count; b++)
                {
                    c.BandTone[b] = Saturate(mid + (c.BandTone[b] - mid) * factor);
                }
                data.Contrast = MathF.Max(data.Contrast, Saturate(mid + 0.5f * wanted));
            }
        }
        // bands inside the polar zones take the tone, tint, shade and warmth of the nearest band outside them
        for (int b = 0; b < count; b++)
        {
            // A band counts as polar when it lies wholly above 0.93 or below -0.93. Only tone,
            // tint, shade and warmth are copied; roughness, sharpness and chaos keep their own
            // values.
            bool north = c.BandEdges[b] >= 0.93f;
            bool south = c.BandEdges[b + 1] <= -0.93f;
            if (north || south)
            {
                int keep = b;
                while ((north ? keep > 0 : keep < count - 1)
                       && (north ? c.BandEdges[keep] >= 0.93f : c.BandEdges[keep + 1] <= -0.93f))
                {
                    keep += north ? -1 : 1;
                }
                c.BandTone[b] = c.BandTone[keep];
                c.BandTint[b] = c.BandTint[keep];
                c.BandShade[b] = c.BandShade[keep];
                data.Warm[b] = data.Warm[keep];
            }
        }

        // jets: their amplitude, wave count and phase, and the serration of the band edges
        float amplitudePick = GiantRoll(ref s);
        // Squaring the roll favours weak jets. The base ranges from 0.128 to 0.368 before the etch
        // and serration factors.
        data.JetAmp = 0.8f * (0.16f + 0.3f * amplitudePick * amplitudePick) * (1f - 0.5f * etch);
        // Truncation gives wave counts from 3 to 6.
        data.WaveM = 3 + (int)(GiantRoll(ref s) * 4f);
        data.WavePhase = GiantRoll(ref s) * MathF.Tau;
        float sharpPick = GiantRoll(ref s);
        data.Serration = sharpPick < 0.4f ? 0.12f : sharpPick < 0.8f ? 0.45f : 0.9f;
        // The serration steps scale the jets by 0.472, 0.67 or 0.94.
        data.JetAmp *= 0.4f + 0.6f * data.Serration;

        // wave trains along some of the band edges, each with its own strength and phase
        data.TrainM = 12f + 16f * GiantRoll(ref s);
        for (int b = 0; b <= count; b++)
        {
            // The strength roll is drawn only for the roughly 40% of edges that get a train.
            data.Train[b] = GiantRoll(ref s) < 0.4f ? 0.05f + 0.1f * GiantRoll(ref s) : 0f;
            data.TrainPhase[b] = GiantRoll(ref s) * MathF.Tau;
        }
        data.FestoonEq = GiantRoll(ref s) < 0.8f ? 0.4f + 0.6f * GiantRoll(ref s) : 0f;
        data.FestoonK = 6f + 8f * GiantRoll(ref s);
        data.FestoonWidth = 0.08f + 0.1f * GiantRoll(ref s);
        // waviness along the bands
        data.WaveAmp = 0.1f + 0.14f * GiantRoll(ref s);
        // jet frequencies in longitude and latitude
        data.JetLonFreq = 4.5f + 6f * GiantRoll(ref s);
        data.JetLatFreq = 2f + 0.9f * count;
        // the first shear wave, scaled to the band count
        data.ShearF1 = MathF.PI * count * (0.45f + 0.5f * GiantRoll(ref s));
        // Dividing by the frequency keeps A1·F1, the steepest slope of this wave, between 0.455
        // and 1.3 whatever the band count.
        data.ShearA1 = (0.35f + 0.65f * GiantRoll(ref s)) * 1.3f / data.ShearF1;
        data.ShearP1 = GiantRoll(ref s) * MathF.Tau;
        // the second, lower-frequency shear wave
        data.ShearF2 = 2f + 4f * GiantRoll(ref s);
        data.ShearA2 = 0.02f + 0.09f * GiantRoll(ref s);
        data.ShearP2 = GiantRoll(ref s) * MathF.Tau;
        // streak frequencies, festoon strength and mottling
        data.StreakLon = 2.4f + 2.6f * GiantRoll(ref s);
        data.StreakLat = 5f + 0.55f * count;
        data.FestoonAmp = 0.12f + 0.2f * GiantRoll(ref s);
        data.Mottle = GiantRoll(ref s);
        // and a slight tilt
        if (GiantRoll(ref s) < 0.3f)
        {
            float tilt = (GiantRoll(ref s) - 0.5f) * 0.44f;
            data.PitchCos = MathF.Cos(tilt);
            data.PitchSin = MathF.Sin(tilt);
        }

        // Polar rolls come last, so giants and dwarfs draw the shared settings above in the same
        // order.
        if (!dwarf)
        {
            // polar treatment and where it starts; brown dwarfs get none
            float polar = GiantRoll(ref s);
            // Odds are 35% kind 1, 30% kind 0, 17% kind 3 and 18% kind 2.
            data.PolarKind = polar < 0.35f ? 1 : polar < 0.65f ? 0 : polar < 0.82f ? 3 : 2;
            data.PolarStart = 0.58f + 0.28f * GiantRoll(ref s);
            // the polar vortex's side count and rotation come from their own seed
            c.VortexSides = 5 + (int)(Unit(c.SeedFor(19)) * 4f);
            c.VortexPhase = Unit(Next(c.SeedFor(19))) * MathF.Tau;
        }

        PrepareGasStorms(c, data, dwarf, eq);
    }
}
