/*
 * Adds fine, deterministic texture to a galaxy's smooth light at one point, where x and y are
 * measured in galaxy radii in the galaxy's own frame. Apply takes the light and structure that
 * GalaxyDensity has already computed and refines them in a fixed order: a tilt correction for
 * disks, then a texture chosen by morphology (Spiral, Clumpy or Smooth), then ring gaps, fine
 * grain, the nucleus and merger, tails, filaments, jets, edge-on lanes, outflows, an outer fade
 * and the Photographed look. Each noise field comes from galaxy.Seed XORed with a salt and hashed
 * per lattice cell, so the same inputs always give the same light and no state is shared between
 * calls. The footprint is the sample spacing, and noise octaves finer than it fade to their mean
 * so the texture does not alias. At converts a light-year offset into this frame, and PictureOf
 * rewrites tightly wound spirals for drawing.
 */
using System;

namespace GarleZa.Core.Galaxy;

/// <summary>
/// Holds only constants and static methods; each call depends only on its arguments.
/// </summary>
public static class GalaxyDetail {
    /// <summary>
    /// In SpiralFbm these set the lattice size of the first octave: 16 cells around one full turn,
    /// and 3.5 cells per unit of natural-log radius. Both double with each octave.
    /// </summary>
    private const double CellsPerTurn = 16.0;
    private const double CellsPerLogRadius = 3.5;
    /// <summary>
    /// Caps the octave count in SpiralFbm no matter what firstOctave plus octaves asks for.
    /// </summary>
    private const int Octaves = 9;
    /// <summary>
    /// A sample whose transmitted total light is at or below this value gets no detail.
    /// </summary>
    private const double DimSampleLight = 0.0015;
    private const double MinimumSlantAxisRatio = 0.12;
    private const double SlantExponent = 0.6;
    private const double EdgeOnAxisRatio = 0.18;
    private const double FaceOnAxisRatio = 0.3;
    private const double TightPitchRadians = 0.16;
    private const double TightPicturePitchRadians = 0.24;
    private const double TightPictureContrast = 0.25;
    private const double FlocculentLaneCut = 0.75;
    private const double ModelDustShare = 0.7;
    private const double SpurSkew = 2.4;
    /// <summary>
    /// Each salt is XORed into the galaxy seed so that the fields read from the same coordinates
    /// stay independent. Salts are also combined with XOR (LaneSalt ^ ThreadSalt) or offset (+1UL,
    /// +2UL) to get further separate fields.
    /// </summary>
    private const ulong CloudSalt = 7640891576956012809UL;
    private const ulong LaneSalt = 13503953896175478587UL;
    private const ulong SpurSalt = 4354685564936845355UL;
    private const ulong HiiSalt = 11912009170470909681UL;
    private const ulong ClusterSalt = 5840696475078001361UL;
    private const ulong MottleSalt = 11170449401992604703UL;
    private const ulong FeatherSalt = 14680500436340154072UL;
    private const ulong ThreadSalt = 7105036623409894663UL;
    /// <summary>
    /// Several constants below are also used as plain numbers inside unrelated formulas. For
    /// example, TailTipStep is the 0.2 floor of the arm scale in Apply, and HiiGlowStrength is a
    /// 0.4 SmoothStep edge in many places. Changing one value therefore shifts every formula that
    /// reads it.
    /// </summary>
    private const double FeatherSkew = 0.7;
    private const double ThreadDepth = 1.4;
    private const double InnerRingGlow = 1.6;
    private const double InterarmGlow = 0.7;
    private const double BigBulgeGlow = 1.2;
    private const double BarCoreGlow = 2.2;
    private const double BarPeak = 1.5;
    private const double BarAspectRatio = 0.3;
    private const double SpindleWidth = 0.62;
    private const double SpindleTaper = 0.45;
    private const double RingGapDepth = 0.85;
    private const double RingBreakWidth = 0.08;
    private const ulong RingArcSalt = 2270897967128956185UL;
    private const double HaloTaperStart = 0.45;
    private const ulong FineSalt = 2270897969802886507UL;
    private const ulong WindSalt = 3622009729038561421UL;
    private const ulong JetSalt = 1376283091369227076UL;
    private const double IrregularNucleus = 3.0;
    private const double TailBoost = 0.8;
    private const double MergerTailGain = 0.5;
    private const double MergerCoreDimming = 0.55;
    private const double TailLaneOffset = 0.035;
    private const double TailLaneWidth = 0.04;
    private const double TailPhaseWidth = 0.22;
    private const double TailLaneDepth = 3.2;
    private const ulong FilamentSalt = 15566598209576043074UL;
    private const ulong KnotArcSalt = 1334009975649890238UL;
    private const double TailTipRadius = 0.6;
    private const double QuasarGlare = 3.5;
    private const double QuasarTorusRadius = 0.085;
    private const double QuasarTorusDepth = 1.8;
    private const double HiiGlowStrength = 0.4;
    private const double HiiGlowWarmth = 0.7;
    private const double TailTipStep = 0.2;
    private const double TailHiiGlow = 1.5;
    private const double CompanionRadius = 0.08;
    private const double CompanionGlow = 4.0;
    private const double BroadLaneWidth = 0.035;
    private const double BroadLaneDepth = 1.6;
    private const ulong FineDustSalt = 6620516959819538809UL;
    private const double FineBaseCells = 40.0;
    private const int FineOctaves = 12;
    private const double FineDustDepth = 1.4;
    private const double FineFullSpacing = 0.0004;
    private const double CloseUpFineFullSpacing = 0.006;
    private const double CloseUpFineDustDepth = 4.0;
    private const double YoungCloudsFromStarFormation = 0.65;
    private const double YoungCloudGain = 2.0;
    private const double DustyGalaxyDust = 0.5;
    private const double MergerHaze = 0.35;
    private const double MergerBodyShrink = 0.45;
    private const double MergerDustDepth = 3.4;
    private const double MergerBandWidth = 0.06;
    private const double MergerWarmShare = 0.6;
    private const double PhotoCoreShare = 0.45;
    private const double PatchyDustDepth = 0.7;
    private const double PhotoHaloShare = 0.17;
    private const int ShellCount = 3;
    private const double ShellGlow = 0.07;
    private const double FilamentPitchRadians = 0.45;
    private const double WispPitchRadians = 1.3;
    private const double FilamentGlow = 1.1;
    private const double FilamentGlowFloor = 0.6;
    private const double FilamentDepth = 1.1;

    /// <summary>
    /// x and y are the point in galaxy radii, and footprint is the sample spacing in the same
    /// units. closeUp switches Fine to its coarser close-up thresholds and deeper dust. The
    /// returned light is built up step by step with new values and with-expressions.
    /// </summary>
    public static GalaxyLight Apply(GalaxyDef galaxy, GalaxyLight light, in GalaxyStructure structure, double x, double y, double footprint, bool closeUp = false) {
        // The test is written as "not greater than" so that a NaN total also counts as blank.
        // Example: Old 0.01 with Transmission 0.1 gives 0.001, which is below 0.0015, so the
        // sample is blank.
        bool blank = !((light.Old + light.Young + light.Emission) * light.Transmission > DimSampleLight);
        if (blank) {
            // Blank samples skip all detail. The exception is a non-disk galaxy with dust
            // filaments or shells, which still goes through Photographed so that its faint halo
            // and shells appear.
            return structure.IsDisk || !(galaxy.DustFilaments + galaxy.Shells > 0) ? light : Photographed(galaxy, light, x, y);
        }

        // Keeps the spacing positive, so the octave fades and the divisions by the spacing further
        // down stay defined.
        footprint = Math.Max(footprint, 1e-6);
        if (structure.IsDisk) {
            // Brightens tilted disks by (1/axis)^0.6, with the axis clamped to 0.12–1. A face-on
            // disk gets 1, axis 0.25 gives about 2.30, and the 0.12 floor caps the gain at about
            // 3.57.
            double eAxis = Math.Clamp(galaxy.AxisRatio, MinimumSlantAxisRatio, 1);
            double scale = Math.Pow(1.0 / eAxis, SlantExponent);
            // slant is 1 for axis ratios at or below 0.18 and falls to 0 at 0.3 and above, so this
            // arm and lane correction only acts on strongly inclined disks.
            double slant = 1.0 - GenMath.SmoothStep(EdgeOnAxisRatio, FaceOnAxisRatio, eAxis);
            double armDust = 1.0;
            double dustTransmission = light.Transmission;
            if (slant > 0 && structure.ArmWeight > 0) {
                double contrast = Math.Clamp(galaxy.ArmContrast, 0, 1);
                // Rebuilds the arm brightening from contrast and Arms, weighted by ArmWeight, and
                // then divides it out. Example: contrast 0.5, Arms 1 and weight 1 give 1.5, so
                // armScale is 0.667 and armDust is 0.667 × 0.75 = 0.5 at full slant. The 0.2 floor
                // keeps interarm points with contrast 1 and Arms 0 from dividing by zero; they get
                // a scale of 5.
                double sampledArms = 1.0 + (1.0 - contrast + 2.0 * contrast * structure.Arms - 1.0) * structure.ArmWeight;
                double armScale = 1.0 / Math.Max(sampledArms, TailTipStep);
                armDust = 1.0 + (armScale * (1.0 - contrast * 0.5) - 1.0) * slant;
                // Lane dust fades from full strength at disk radius 0.8 to nothing at radius 1.
                double outer = 1.0 - GenMath.SmoothStep(TailBoost, 1, structure.DiskRadius);
                // The optical depth of the arm lanes: 2.2 × dust × ArmDust × ArmWeight, falling
                // off as exp(−r/0.45).
                double laneDust = Math.Clamp(galaxy.Dust, 0, 1) * BarCoreGlow * structure.ArmDust * structure.ArmWeight * Math.Exp(-structure.DiskRadius / HaloTaperStart) * outer;
                // Converts transmission to optical depth, with the 1e-9 floor capping it near
                // 20.7. It then takes away slant × laneDust, clamps the result at zero so
                // transmission never goes above 1, and converts back.
                dustTransmission = Math.Exp(-Math.Max(-Math.Log(Math.Max(dustTransmission, 1e-9)) - slant * laneDust, 0));
            }

            // bar here is the old light that is left after the bulge and bar are removed, floored
            // at zero. Only that part, together with Young and Emission, is scaled for tilt; bulge
            // and bar keep their brightness.
            double bar = System.Math.Max(light.Old - structure.Bulge - structure.Bar, 0);
            light = new GalaxyLight(structure.Bulge + structure.Bar + bar * scale * armDust, light.Young * scale * armDust, light.Emission * scale * armDust, dustTransmission);
        }

        // The order of the checks matters. Any disk with arms that is not lenticular gets Spiral
        // first, even a dwarf. Other dwarfs get Clumpy, the remaining disks get Smooth, and
        // everything else passes through unchanged.
        GalaxyLight output = structure.IsDisk && galaxy.ArmCount > 0 && galaxy.Morphology != GalaxyMorphology.Lenticular
            ? Spiral(galaxy, light, structure, footprint)
            : galaxy.Morphology is GalaxyMorphology.DwarfIrregular or GalaxyMorphology.DwarfSpheroidal
                ? Clumpy(galaxy, light, x, y, footprint)
                : structure.IsDisk
                    ? Smooth(galaxy, light, structure, footprint)
                    : light;

        if (galaxy.Morphology is GalaxyMorphology.Ring && structure.IsDisk) {
            // The ring band rises between disk radius 0.1 and 0.3 and falls between 0.55 and 0.66.
            // Where it is at full strength, the gap keeps only 15% of the light.
            double ring = GenMath.SmoothStep(0.1, 0.3, structure.DiskRadius)
                * (1.0 - GenMath.SmoothStep(MergerCoreDimming, 0.66, structure.DiskRadius));
            double gap = 1.0 - RingGapDepth * ring;
            // Only the light terms are dimmed; dust transmission is left as it is.
            output = output with { Old = output.Old * gap, Young = output.Young * gap, Emission = output.Emission * gap };
        }

        // The is-pattern binds tighter than ||, so this reads as "disk, or either dwarf type".
        output = structure.IsDisk || galaxy.Morphology is GalaxyMorphology.DwarfIrregular or GalaxyMorphology.DwarfSpheroidal
            ? Fine(galaxy, output, structure, x, y, footprint, closeUp) : output;

        // Mergers are Irregular galaxies with strong tails: the modulation is 0 for TidalTails up
        // to 0.3 and 1 from 0.7 up.
        double mergerModulation = galaxy.Morphology is GalaxyMorphology.Irregular
            ? GenMath.SmoothStep(0.3, 0.7, galaxy.TidalTails) : 0;
        if (galaxy.Morphology is GalaxyMorphology.Irregular) {
            double radiusSq = x * x + y * y;
            // The nucleus starts at brightness 3 and is dimmed during a merger unless accretion is
            // high. For example, modulation 1 and accretion 0 give 3 × 0.45 = 1.35.
            double galaxyLight = IrregularNucleus * (1.0 - MergerCoreDimming * mergerModulation * (1.0 - galaxy.NucleusAccretion));
            // Two Gaussian terms: a core with e-folding radius 0.06 (0.06² = 0.0036) and a haze at
            // 0.35 of its strength with radius 0.16.
            double glareLight = galaxyLight * Math.Exp(-radiusSq / 0.0036)
                + MergerHaze * galaxyLight * Math.Exp(-radiusSq / 0.0256);
            // hardness is the accretion to the fourth power. It passes 0.5 only once accretion is
            // above about 0.841, which gates the torus below.
            double hardness = Sq(Sq(galaxy.NucleusAccretion));
            // The quasar glare goes into Emission, not Old, with widths 0.035 and 0.08 (0.08² =
            // 0.0064).
            double quasarLight = QuasarGlare * hardness
                * (Math.Exp(-radiusSq / (0.035 * 0.035))
                + 0.3 * Math.Exp(-radiusSq / 0.0064));
            output = output with {
                Old = output.Old + glareLight,
                Emission = output.Emission + quasarLight,
            };

            if (mergerModulation > 0) {
                output = Merger(galaxy, output, x, y, footprint, mergerModulation);
            }

            if (mergerModulation > 0 && hardness > 0.5) {
                // A dark ring of radius 0.085 and half-width 0.03, broken up by noise so that its
                // strength varies between about 0.55 and 1.45 times.
                double torus = Math.Exp(-Sq((Math.Sqrt(radiusSq) - QuasarTorusRadius) / 0.03))
                    * (MergerCoreDimming + 0.9 * CartesianFbm(galaxy.Seed ^ FilamentSalt, x, y, footprint, 25, 3, persistence: 0.6));
                output = output with {
                    Transmission = output.Transmission * Math.Exp(-1.8 * hardness * mergerModulation * torus),
                };
            }
        }

        // Tidal tail light is added for any galaxy with tails, not only Irregular mergers.
        if (galaxy.TidalTails > 0) {
            double radius = Math.Sqrt(x * x + y * y);
            double tailSharpness = TailSharpness(galaxy);
            double tailMask = GalaxyDensity.TailLight(galaxy, x, y);
            if (tailMask > 0) {
                // The tail light fades out between radius 0.62 and 0.95.
                double spindle = tailMask * (1.0 - GenMath.SmoothStep(SpindleWidth, 0.95, radius));
                // Sparse knots at 60 cells. Narrow tails add coarser knots at 32 cells (weighted
                // 1.3) and finer ones at 130 cells.
                double clustering = Beads(galaxy.Seed ^ ClusterSalt, x, y, footprint, 60, MergerHaze);
                if (tailSharpness > 0) {
                    clustering += tailSharpness * (WispPitchRadians * Beads(galaxy.Seed ^ (ClusterSalt + 2UL), x, y, footprint, 32, MergerCoreDimming)
                        + Beads(galaxy.Seed ^ (ClusterSalt + 3UL), x, y, footprint, 130, 0.5));
                    // knot ranges from 0.2 to 1.7. A fully sharp tail has its light multiplied by
                    // that knot value, so it breaks into beads.
                    double knot = TailTipStep + 1.5 * GenMath.SmoothStep(MergerHaze, YoungCloudsFromStarFormation, CartesianFbm(galaxy.Seed ^ KnotArcSalt, x, y, footprint, 9, 2));
                    spindle *= 1.0 + tailSharpness * (knot - 1.0);
                }

                // During a merger, tail light shifts from old to young. Example: modulation 1
                // gives amount 1.2, and Old gains spindle × 1.2 × 0.5 × 0.5 = 0.3 × spindle.
                double amount = TailBoost * (1.0 + MergerTailGain * mergerModulation);
                output = output with {
                    Old = output.Old + spindle * amount * MergerTailGain * (1.0 - MergerTailGain * mergerModulation),
                    Young = output.Young + spindle * amount * (0.6 + (2 + 2 * tailSharpness) * clustering),
                    Emission = output.Emission + Math.Clamp(galaxy.HiiGlow, 0, 1) * spindle * amount * (HiiGlowStrength + 2 * clustering) * 1.5,
                };
            }

            if (mergerModulation > 0 && tailSharpness > 0) {
                // Blobs sit on the tail crests at radius 0.6 and, when there are two tails, at
                // radius 0.4. The second blob has 0.6 of the first one's weight.
                int pieces = galaxy.TailCount == 1 ? 1 : 2;
                for (int piece = 0; piece < pieces; piece++) {
                    double pieceRadius = 0.6 - TailTipStep * piece;
                    double pieceAngle = GalaxyDensity.TailCrestAngle(galaxy, pieceRadius, piece);
                    double deltaSq = Sq(x - pieceRadius * Math.Cos(pieceAngle))
                        + Sq(y - pieceRadius * Math.Sin(pieceAngle));
                    double core = Math.Exp(-deltaSq / Sq(0.08));
                    // The core term drops below 1e-4 beyond a distance of about 0.24. Skipping
                    // those points saves the Beads lookup where the blob adds nothing.
                    if (core < 1e-4) {
                        continue;
                    }

                    double outer = Math.Exp(-deltaSq / Sq(0.027999999999999997));
                    double weight = mergerModulation * tailSharpness * Math.Clamp(galaxy.TidalTails, 0, 1) * 4 * (1.0 - HiiGlowStrength * piece);
                    output = output with {
                        Old = output.Old + weight * (0.5 * core + BigBulgeGlow * outer),
                        Young = output.Young + weight * 0.6 * core * (0.6 + 2 * Beads(galaxy.Seed ^ ClusterSalt, x, y, footprint, 90, 0.5)),
                    };
                }
            }

            // Tail dust lanes need dust, tails stronger than 0.2 and sharp tails. They vanish
            // during a full merger because of the (1 − modulation) factor.
            double tailDust = Math.Clamp(galaxy.Dust, 0, 1)
                * GenMath.SmoothStep(TailTipStep, 0.5, galaxy.TidalTails)
                * tailSharpness * (1.0 - mergerModulation);
            if (tailDust > 0) {
                // Scales GalaxyDensity.TailOffset by the tail width, radius and pitch, then
                // subtracts 0.035. The lane Gaussian, of width 0.04, therefore peaks where the
                // scaled offset equals 0.035.
                double laneOffset = GalaxyDensity.TailOffset(galaxy, x, y) * TailPhaseWidth
                    * (1.0 - 0.7 * tailSharpness) * Math.Max(radius, 0.05) * Math.Sin(galaxy.TailPitchRadians) - TailLaneOffset;
                // The lane fades in between radius 0.03 and 0.1 and fades out between 0.4 and 0.7.
                double laneFade = GenMath.SmoothStep(0.03, 0.1, radius)
                    * (1.0 - GenMath.SmoothStep(HiiGlowStrength, 0.7, radius));
                // The lane depth varies between about 0.25 and 1.75 times along the tail.
                double laneContrast = TightPictureContrast + 1.5 * Sq(CartesianFbm(galaxy.Seed ^ LaneSalt ^ ThreadSalt, x, y, footprint, 22, 5, ridged: true, persistence: 0.6));
                double extra = TailLaneDepth * tailDust * Math.Exp(-Sq(laneOffset / TailLaneWidth)) * laneFade * laneContrast;
                output = output with { Transmission = output.Transmission * Math.Exp(-extra) };
            }
        }

        // Disks skip this step; their dust comes from Spiral, Smooth and Fine instead.
        if (galaxy.DustFilaments > 0 && !structure.IsDisk) {
            output = Filaments(galaxy, output, x, y, footprint);
        }

        if (galaxy.JetFraction > 0) {
            // The jet light computed by GalaxyDensity is taken out of Young, floored at zero, and
            // replaced with the knotty SoftJet profile.
            double springBack = GalaxyDensity.JetLight(galaxy, x, y);
            double jet = SoftJet(galaxy, x, y);
            output = output with {
                Young = Math.Max(output.Young - springBack, 0) + jet,
            };
        }

        if (structure.IsDisk || galaxy.Morphology is GalaxyMorphology.Spiral or GalaxyMorphology.BarredSpiral) {
            // The broad edge-on lane applies to disks and to Spiral or BarredSpiral morphologies.
            // It needs an axis ratio below 0.45 (full strength at 0.15 and below) and Dust above
            // 0.3.
            double effectiveAxis = Math.Clamp(galaxy.AxisRatio, 0.05, 1);
            double edgeOn = 1.0 - GenMath.SmoothStep(0.15, 0.45, effectiveAxis);
            if (edgeOn > 0 && galaxy.Dust > 0.3) {
                // The lane centre wanders in y along x by 0.012 × (Noise − 0.5), so the lane is
                // not a straight band.
                double laneOffset = 0.012 * (Noise(galaxy.Seed ^ LaneSalt, x * 9, 0.5) - 0.5);
                // The lane half-width is 0.035 at the centre and narrows to 0.021 at |x| = 1.
                double radius = (y - laneOffset) / (BroadLaneWidth * (0.6 + HiiGlowStrength * (1.0 - Math.Abs(x))));
                // The peak optical depth is 1.6 × Dust × edgeOn. It fades out between |x| 0.55 and
                // 0.95, and noise varies it between 0.7 and 1.3 times.
                double lane = galaxy.Dust * BroadLaneDepth * edgeOn * Math.Exp(-radius * radius)
                    * (1.0 - GenMath.SmoothStep(MergerCoreDimming, 0.95, Math.Abs(x)))
                    * (0.7 + 0.6 * Noise(galaxy.Seed ^ CloudSalt, x * 14, y * 30));
                output = output with { Transmission = output.Transmission * Math.Exp(-lane) };
            }
        }

        if (galaxy.Outflow > 0 && output.Emission > 0) {
            double radius = Math.Sqrt(x * x + y * y);
            // The angle is measured from the y axis with |y|, so the wind pattern is mirrored
            // across the x axis. The 0.02 offset avoids atan2(0, 0) at the centre.
            double angle = Math.Atan2(x, Math.Abs(y) + 0.02);
            double depth = Math.Log(Math.Max(radius, 0.01));
            double ripple = 1.0 - Math.Abs(2 * Noise(galaxy.Seed ^ WindSalt, angle * 22, depth * 2.5) - 1);
            double knots = 1.0 - Math.Abs(2 * Noise(galaxy.Seed ^ WindSalt ^ CloudSalt, angle * 55, depth * 5) - 1);
            // Emission is multiplied by a boost from 0.15, where neither pattern is present, up to
            // 1.85 where both ripple and knots are 1 (0.6 + 0.4 = 1). This breaks the outflow into
            // streaks along the angle and log radius.
            double boost = 0.15 + 1.7 * Sq(Sq(0.6 * ripple + HiiGlowStrength * knots));
            output = output with { Emission = output.Emission * boost };
        }

        double centerRadius = Math.Sqrt(x * x + y * y);
        // Old light fades as (1 − SmoothStep(0.45, 1, r))², so it is zero at radius 1 and beyond.
        // Young, Emission and Transmission are not faded here.
        double fade = 1 - GenMath.SmoothStep(0.45, 1, centerRadius);
        fade *= fade;
        // Non-disk galaxies with filaments or shells get the photographic look, applied after the
        // fade.
        return !structure.IsDisk && galaxy.DustFilaments + galaxy.Shells > 0 ? Photographed(galaxy, output with { Old = output.Old * fade }, x, y) : output with { Old = output.Old * fade };
    }

    /// <summary>
    /// Fine cloud and dust grain, in the disk's own plane for disks, fading in once the sample spacing is small enough.
    /// </summary>
    private static GalaxyLight Fine(GalaxyDef galaxy, GalaxyLight light, in GalaxyStructure s, double x, double y, double footprint, bool closeUp) {
        // For disks the grain is sampled in the deprojected disk plane. The spacing is divided by
        // √axis to match the stretch; an axis ratio of 0.25 doubles it.
        double fx, fy, fp;
        if (s.IsDisk) {
            fx = s.DiskX;
            fy = s.DiskY;
            fp = footprint / Math.Sqrt(Math.Clamp(galaxy.AxisRatio, 0.05, 1));
        } else {
            fx = x;
            fy = y;
            fp = footprint;
        }

        double full = closeUp ? CloseUpFineFullSpacing : FineFullSpacing;
        // Coverage is 1 when the spacing is at or below full and 0 at four times full. In normal
        // use the grain therefore appears only below 0.0016 radii; close-up it appears below
        // 0.024.
        double coverage = GenMath.SmoothStep(full * 4, full, fp);
        // The cut at 1/128 (about 0.0078 radii) only matters close-up. There it makes the grain
        // start at 0.0078 instead of 0.024.
        if (coverage <= 0 || 128 * fp >= 1) {
            return light;
        }

        double cloud = CartesianFbm(galaxy.Seed ^ FineSalt, fx, fy, fp, FineBaseCells, FineOctaves, persistence: 0.7);
        double dust = CartesianFbm(galaxy.Seed ^ FineDustSalt, fx, fy, fp, 20, FineOctaves, persistence: 0.68);
        double lanes = CartesianFbm(galaxy.Seed ^ FineDustSalt ^ CloudSalt, fx, fy, fp, FineBaseCells, FineOctaves, ridged: true, persistence: YoungCloudsFromStarFormation);
        double drawn = Math.Clamp(galaxy.Dust, 0, 1);
        double boundary = closeUp ? 0.36 : 0.42;
        // Only dust noise above the boundary counts, rescaled to 0–1. Close-up uses the lower 0.36
        // boundary, so more of the area reads as dense.
        double dense = Math.Max(dust - boundary, 0) / (1 - boundary);
        double dustDepth = closeUp ? CloseUpFineDustDepth : FineDustDepth;
        double coreDepth = closeUp ? RingGapDepth : 0.56;
        // The drawn × min(1, drawn/0.5) factor makes the depth grow with the square of Dust below
        // 0.5 and linearly above it. Dust 0.25 gives an effective factor of 0.125, not 0.25.
        double depth = drawn * Math.Min(1, drawn / 0.5) * dustDepth * coverage * (dense * dense * 1.6 + 0.5 * Sq(Sq(lanes)) * dense);
        // The brightness multiplier is 1 + coreDepth × (cloud − 0.5) × coverage. The mean cloud of
        // 0.5 leaves the light unchanged; with coreDepth 0.56 the range is 0.72 to 1.28.
        double cloudy = 1.0 + (1.0 - 0.5 * coreDepth + coreDepth * cloud - 1.0) * coverage;
        // Close-up only: galaxies with StarFormation above 0.65 get up to triple young light where
        // cloud is between 0.45 and 0.8.
        double spotHalo = closeUp ? 2 * GenMath.SmoothStep(YoungCloudsFromStarFormation, 1, galaxy.StarFormation) : 0;
        double starForming = 1.0 + spotHalo * coverage * GenMath.SmoothStep(0.45, TailBoost, cloud);
        return new GalaxyLight(
            light.Old * cloudy,
            light.Young * cloudy * starForming,
            light.Emission * (1.0 + (0.6 + TailBoost * cloud - 1.0) * coverage),
            light.Transmission * Math.Exp(-depth)
        );
    }

    /// <summary>Light at one offset from the galaxy's centre, with close-up detail.</summary>
    public static GalaxyLight At(GalaxyDef galaxy, GarleZa.Core.Maths.Vec2D offsetLightYears, double spacingLightYears) {
        // Rotates the offset by the inverse of the galaxy's orientation and divides by its radius,
        // so x, y and the spacing are all in galaxy radii, as Apply expects.
        double cos = galaxy.OrientationCos, sin = galaxy.OrientationSin;
        double x = (offsetLightYears.X * cos + offsetLightYears.Y * sin) / galaxy.RadiusLightYears;
        double y = (-offsetLightYears.X * sin + offsetLightYears.Y * cos) / galaxy.RadiusLightYears;
        GalaxyLight light = GalaxyDensity.Observed(galaxy, x, y, out GalaxyStructure structure);
        return Apply(galaxy, light, structure, x, y, spacingLightYears / galaxy.RadiusLightYears, closeUp: true);
    }

    /// <summary>How this galaxy reads as a picture: tightly wound arms are drawn as a many-armed flocculent spiral.</summary>
    public static GalaxyDef PictureOf(GalaxyDef galaxy) => galaxy.ArmCount <= 0 || galaxy.ArmPitchRadians >= TightPitchRadians || galaxy.ArmStyle == GalaxyArmStyle.Flocculent
        ? galaxy
        : galaxy with { ArmStyle = GalaxyArmStyle.Flocculent, ArmCount = Math.Max(galaxy.ArmCount, 5), ArmPitchRadians = TightPicturePitchRadians, ArmContrast = Math.Min(galaxy.ArmContrast, TightPictureContrast), InnerRingFraction = 0 };

    /// <summary>
    /// Rebuilds a disk's light in log-spiral coordinates. Old becomes bulge plus core plus bar
    /// spine plus disk light; Young and Emission get arms, spurs and clusters; Transmission
    /// combines base dust with lanes.
    /// </summary>
    private static GalaxyLight Spiral(GalaxyDef galaxy, GalaxyLight light, in GalaxyStructure s, double footprint) {
        double radius = s.DiskRadius;
        // The centre point is skipped because the spiral angle and log radius are undefined there.
        if (radius < 0.0001) {
            return light;
        }

        double axis = Math.Clamp(galaxy.AxisRatio, 0.05, 1);
        double spacing = footprint / Math.Sqrt(axis);
        double faceOn = GenMath.SmoothStep(EdgeOnAxisRatio, FaceOnAxisRatio, axis);
        // stretch is ±1/tan(pitch), with the pitch clamped to 0.12–0.7; ArmWinding's sign sets the
        // handedness. Example: pitch 0.3 gives about 3.24.
        double stretch = (galaxy.ArmWinding >= 0 ? 1.0 : -1.0) / Math.Tan(Math.Clamp(galaxy.ArmPitchRadians, MinimumSlantAxisRatio, 0.7));
        double phase0 = Math.Atan2(s.DiskY, s.DiskX);
        double logR = Math.Log(Math.Max(radius, 0.02));
        // turns stays constant along a logarithmic spiral with this pitch, so noise sampled in
        // (turns, logR) is stretched along the arms. Example: with stretch 3.24, going from r =
        // 0.2 to 0.4 (Δln r = 0.693) moves the angle by 2.24 radians along the same spiral.
        double turns = (phase0 - stretch * logR) / (2 * Math.PI);
        // Arm texture fades in between radius 0.04 and 0.16, fades out between 0.88 and 1, and
        // needs a face-on factor. Disks with axis ratio 0.18 or below are returned unchanged.
        double outer = GenMath.SmoothStep(TailLaneWidth, TightPitchRadians, radius) * (1.0 - GenMath.SmoothStep(0.88, 1, radius)) * faceOn;
        if (outer <= 0) {
            return light;
        }

        double arms = Math.Clamp(s.Arms * s.ArmWeight, 0, 1);
        double flocculent = galaxy.ArmStyle == GalaxyArmStyle.Flocculent ? 1.0 : 0.0;
        // grain and lanes follow the arms (skew 0). The spur fields use skews of 2.4, 0.7 and
        // −1.44, so their cells shear across the arms at different angles.
        double grain = SpiralFbm(galaxy.Seed ^ CloudSalt, turns, logR, radius, spacing, 0, false, FlocculentLaneCut, octaves: 5);
        double mottle = GenMath.SmoothStep(0.3, 0.72, PeriodicNoise(galaxy.Seed ^ MottleSalt, turns * 6, logR * 1.6, 6));
        double lanes = SpiralFbm(galaxy.Seed ^ LaneSalt, turns, logR, radius, spacing, 0, true, 0.62, octaves: 4);
        double spurA = SpiralFbm(galaxy.Seed ^ SpurSalt, turns, logR, radius, spacing, SpurSkew, true, 0.62, octaves: 3);
        double spurB = SpiralFbm(galaxy.Seed ^ FeatherSalt, turns, logR, radius, spacing, FeatherSkew, true, 0.82, firstOctave: 1, octaves: 4);
        double ridges = SpiralFbm(galaxy.Seed ^ ThreadSalt, turns, logR, radius, spacing, -1.44, true, 0.8, firstOctave: 2, octaves: 3);

        // arms^1.5 sharpens the contrast between arm and interarm regions.
        double armStrength = arms * Math.Sqrt(arms);
        double spur = (0.3 + SpurSkew * grain * Math.Sqrt(grain) * (1.0 + 0.3 * flocculent)) * (0.45 + 1.9 * armStrength);
        double feather = 0.15 + 2.1 * spurB * spurB * spurB;
        // youthful runs from 0.35 with no star formation to 1.0 at full star formation, and scales
        // every young-light change.
        double youthful = MergerHaze + YoungCloudsFromStarFormation * Math.Clamp(galaxy.StarFormation, 0, 1);
        // Young light is blended toward a spur, mottle and feather pattern by outer × youthful; a
        // second term adds interarm light where armStrength is low.
        double young = light.Young * (1.0 + (spur * (MergerCoreDimming + 0.9 * mottle) * feather - 1.0) * outer * youthful);
        young += light.Young * 0.7 * youthful * (1.0 - armStrength) * (0.6 + TailBoost * spurB) * outer;

        double cloudShare = (1 - 0.3 * (1 - arms) * s.ArmWeight) * (0.7 + 0.6 * spurB);
        double noGalaxyInner = Math.Max(light.Old - s.Bulge - s.Bar, 0);
        // Barred galaxies dim the inner disk by up to 20% where ArmWeight is low and the radius is
        // beyond 0.1.
        double nucleus = galaxy.BarFraction > 0 ? TailTipStep * (1 - s.ArmWeight) * GenMath.SmoothStep(0.02, 0.1, radius) : 0;
        double diskBoost = 1.0 + ((TailBoost + HiiGlowStrength * grain) * cloudShare - 1.0) * outer * s.ArmWeight;
        double knotHalo = flocculent > 0 ? 0.6 * PeriodicNoise(galaxy.Seed ^ SpurSalt ^ MottleSalt, turns * CellsPerTurn, logR * 9, 16) + HiiGlowStrength * PeriodicNoise(galaxy.Seed ^ CloudSalt ^ MottleSalt, turns * 32, logR * 18, 32) : PeriodicNoise(galaxy.Seed ^ SpurSalt ^ MottleSalt, turns * 8, logR * 4, 8);

        // tight is 1 for pitch up to 0.15 and 0 from 0.3 up.
        double tight = 1.0 - GenMath.SmoothStep(0.15, 0.3, galaxy.ArmPitchRadians);
        double dustyArms = Math.Clamp((armStrength + flocculent * 0.6 * arms + TailBoost * tight * s.ArmWeight) * outer, 0, 1);
        // A knot pattern multiplies both young and disk-old light. At full dustyArms with tight 0
        // it ranges from 0.25 to 1.75; flocculent galaxies narrow the SmoothStep window so their
        // knots are sharper.
        double diskR = 1.0 + (TightPictureContrast - PhotoHaloShare * tight + (1.5 + 0.3 * tight) * GenMath.SmoothStep(TightPictureContrast + 0.1 * flocculent, FlocculentLaneCut - 0.1 * flocculent, knotHalo) - 1.0) * dustyArms;

        young *= diskR;

        if (galaxy.InnerRingFraction > 0) {
            // The inner pseudoring: a ragged brightening around the ring radius.
            const double ringHalf = 0.08;
            // A Gaussian of half-width 0.08 around InnerRingFraction. At its peak the light is
            // multiplied by a noisy 0.1 to 1.7, so the ring is broken into arcs.
            double dist = (radius - galaxy.InnerRingFraction) / ringHalf;
            double blob = Math.Exp(-dist * dist);
            double haloTaper = 0.1 + InnerRingGlow * GenMath.SmoothStep(MergerHaze, 0.6, PeriodicNoise(galaxy.Seed ^ RingArcSalt, turns * 5, logR * 2, 5));
            double halo = 1.0 + (haloTaper - 1.0) * blob;
            young *= halo;
            diskR *= halo;
        }

        if (galaxy.BarFraction > 0) {
            // A brightening near the bar ends. Example: BarFraction 0.3 centres it at radius 0.324
            // with width 0.041.
            double d = (radius - galaxy.BarFraction * 1.08) / (0.07 * galaxy.BarFraction + 0.02);
            young += SmoothDiskLight(light, s) * 1.6 * Math.Exp(-(d * d)) * (HiiGlowStrength + BigBulgeGlow * spurB) * grain;
        }

        // A bright core Gaussian of amplitude 2.2 and width 0.035, only for barred galaxies.
        double core = galaxy.BarFraction > 0 ? BarCoreGlow * Math.Exp(-(radius * radius) / (0.035 * 0.035)) : 0;
        // SpindleBar stands in for s.Bar, and the disk old light carries the disk boost, bar
        // dimming and knot multipliers.
        double bulge = ConcentratedBulge(galaxy, s.Bulge) + core + SpindleBar(galaxy, s) + noGalaxyInner * diskBoost * (1.0 - nucleus) * diskR;

        // Star clusters at 40, 90 and 180 cells; the finest are weighted 0.8.
        double cluster = Beads(galaxy.Seed ^ HiiSalt, s.DiskX, s.DiskY, spacing, FineBaseCells, 0.5) + Beads(galaxy.Seed ^ (HiiSalt + 1UL), s.DiskX, s.DiskY, spacing, 90, MergerCoreDimming)
            + TailBoost * Beads(galaxy.Seed ^ (HiiSalt + 2UL), s.DiskX, s.DiskY, spacing, 180, 0.5);
        double trackwidth = arms * GenMath.SmoothStep(0.3, 0.62, grain) + 0.1 * flocculent;
        double emission = light.Emission * (0.3 + 1.4 * grain) * (0.5 + armStrength);
        if (galaxy.HiiGlow > 0) {
            double h = Math.Clamp(galaxy.HiiGlow, 0, 1);
            // HiiGlow blends the track width toward 1.6 × armStrength within the grain peaks, and
            // emission away from the arms is reduced by up to 80%.
            trackwidth += h * (1.6 * armStrength * GenMath.SmoothStep(0.45, FlocculentLaneCut, grain) - trackwidth);
            emission *= 1.0 - TailBoost * h * (1.0 - armStrength);
        }
        double hii = emission + galaxy.StarFormation * light.Young * cluster * trackwidth * 11 * outer;
        if (galaxy.HiiGlow > 0) {
            // Bright H II spots move up to 70% of the young light into Old and add extra emission
            // on the arms.
            double spots = Math.Clamp(galaxy.HiiGlow, 0, 1) * arms * outer;
            hii += spots * light.Young * (0.3 + grain) * (0.5 + spurB) * HiiGlowStrength;
            bulge += spots * young * 0.7;
            young *= 1.0 - 0.7 * spots;
        }

        // Two more cluster layers, at 80 and 170 cells, add young light that is strongest on the
        // arms.
        double clustering = Beads(galaxy.Seed ^ ClusterSalt, s.DiskX, s.DiskY, spacing, 80, 0.3) + Beads(galaxy.Seed ^ (ClusterSalt + 1UL), s.DiskX, s.DiskY, spacing, 170, TightPictureContrast);
        young += light.Young * clustering * (0.3 + 1.5 * arms) * 3 * outer * youthful;

        double melt = Math.Clamp(galaxy.Dust, 0, 1);
        // BarLanes returns an optical depth; here it is scaled by Dust.
        double armTransmission = BarLanes(galaxy, s.DiskX, s.DiskY) * melt;
        double mask = (1.0 - FlocculentLaneCut * flocculent) * s.ArmDust * (MergerHaze + 1.6 * lanes * lanes) * BarCoreGlow + Sq(lanes * lanes) * (0.15 + 0.6 * arms);
        double spurMask = Sq(Sq(spurA)) * spurA * (0.3 + 0.5 * arms) + Sq(Sq(ridges)) * Sq(ridges) * ridges * 1.4;
        // Although named a transmission, this sum is added to the optical depth in the final
        // exponent. It combines the bar lanes, arm lanes and spurs, fading as exp(−r/0.55) and
        // varied by mottle.
        double tracerTransmission = armTransmission + melt * (mask * 1.8 + spurMask * 1.4) * outer * s.ArmWeight * DeterministicFalloff(radius) * (0.3 + BigBulgeGlow * mottle);
        double coreShare = light.Old > 0 ? Math.Clamp(s.Bulge / light.Old, 0, 1) : 0;
        double armMass = Math.Clamp(s.ArmDust * s.ArmWeight * 2, 0, 1);
        // The base depth is kept at 70%. It is lowered by up to 70% where the bulge dominates Old,
        // and by up to 75% inside flocculent arms.
        double tau = -Math.Log(Math.Max(light.Transmission, 1e-9)) * 0.7 * (1 - PatchyDustDepth * coreShare) * (1 - FlocculentLaneCut * flocculent * armMass);
        double modulation = TightPictureContrast - TailTipStep * tight + (BigBulgeGlow + 0.5 * tight) * mottle;
        // The mottle modulation only acts where outer is nonzero; elsewhere the base depth is kept
        // as it is.
        double transmission = Math.Exp(-(tau * (1.0 + (modulation - 1.0) * outer) + tracerTransmission));
        return new GalaxyLight(bulge, young, hii, transmission);
    }

    /// <summary>
    /// The bar's bright spine, measured in the bar's own frame, narrowing toward its ends.
    /// </summary>
    private static double SpindleBar(GalaxyDef galaxy, in GalaxyStructure s) {
        // Without a bar, s.Bar passes through. With one, s.Bar's value is replaced by this profile
        // with peak 1.5.
        if (galaxy.BarFraction <= 0 || s.Bar <= 0) {
            return s.Bar;
        }

        double cos = Math.Cos(-galaxy.BarAngleRadians), sin = Math.Sin(-galaxy.BarAngleRadians);
        // Both coordinates are measured in the bar's rotated frame. along is 1 at the bar's tip;
        // across is scaled by 0.3 × BarFraction, so the profile is elongated.
        double along = Math.Abs(s.DiskX * cos - s.DiskY * sin) / galaxy.BarFraction;
        double across = (s.DiskX * sin + s.DiskY * cos) / (galaxy.BarFraction * BarAspectRatio);
        // The spine's width falls from 0.62 at the centre to 0.341 at the tips.
        double effectiveWidth = SpindleWidth * (1.0 - SpindleTaper * Math.Min(along, 1));
        double ridge = across / effectiveWidth;
        // The spine falls off Gaussian-like along the bar (factor 1.3) and across it, and is cut
        // between along 0.75 and 1.1.
        double grain = Math.Exp(-along * along * WispPitchRadians - ridge * ridge) * (1.0 - GenMath.SmoothStep(FlocculentLaneCut, 1.1, along));
        return BarPeak * grain;
    }

    /// <summary>The jet's young light: a knotty strand that widens along its length, shorter and fainter on the counter side.</summary>
    private static double SoftJet(GalaxyDef galaxy, double x, double y) {
        // along is measured along the jet direction and across is perpendicular to it. The counter
        // side (along < 0) is 0.45 as long and has amplitude 0.25 instead of 1.4.
        double cos = Math.Cos(galaxy.JetAngleRadians), sin = Math.Sin(galaxy.JetAngleRadians);
        double along = x * cos + y * sin;
        double across = -x * sin + y * cos;
        double length = galaxy.JetFraction;
        double lobeLength = along >= 0 ? length : length * 0.45;
        double sideward = Math.Abs(along);
        // Nothing beyond 1.15 times the lobe's length; the fade at 453 already reaches zero there.
        if (sideward >= lobeLength * 1.15) {
            return 0;
        }

        double scaled = sideward / lobeLength;
        // The half-width grows from 0.008 at the base to 0.068 at the tip.
        double half = 0.008 + MergerBandWidth * scaled;
        // The bend's phase comes from Seed % 97, so each galaxy gets its own fixed wiggle.
        double wobble = 0.015 * Math.Sin(scaled * 5 + galaxy.Seed % 97 * 0.1) * scaled;
        double cross = (across - wobble) / half;
        double irregular = 0.45 + 0.9 * GenMath.SmoothStep(0.45, TailBoost, Noise(galaxy.Seed ^ JetSalt, sideward * 26, 0.3));
        // The brightness is also scaled by 0.35 + 0.65 × (1 − scaled), so the jet fades along its
        // length.
        return (along >= 0 ? 1.4 : TightPictureContrast) * Math.Exp(-(cross * cross)) * irregular * (1.0 - GenMath.SmoothStep(MergerCoreDimming, 1.15, scaled))
            * (MergerHaze + YoungCloudsFromStarFormation * (1.0 - scaled));
    }

    /// <summary>The disk's own light outside the bulge and bar.</summary>
    private static double SmoothDiskLight(GalaxyLight light, in GalaxyStructure s) => Math.Max(light.Old - s.Bulge - s.Bar, 0) + light.Young;
    /// <summary>
    /// Squares a value.
    /// </summary>
    private static double Sq(double v) => v * v;

    /// <summary>
    /// Dust lanes along the bar's leading edges; they only absorb light.
    /// </summary>
    private static double BarLanes(GalaxyDef galaxy, double x, double y) {
        // Returns an optical depth, with a peak of 0.45, for two lanes offset from the bar axis.
        if (galaxy.BarFraction <= 0) {
            return 0;
        }

        double c = Math.Cos(-galaxy.BarAngleRadians), s = Math.Sin(-galaxy.BarAngleRadians);
        // Both axes are in bar units, so along is 1 at the bar tip.
        double along = (x * c - y * s) / galaxy.BarFraction;
        double across = (x * s + y * c) / galaxy.BarFraction;
        double hither = Math.Abs(along);
        if (hither > 1.15) {
            return 0;
        }

        double stretch = galaxy.ArmWinding >= 0 ? 1.0 : -1.0;
        // The lanes sit at across = ±(0.16 + 0.22 × along²), on opposite sides at each end. The
        // sign follows ArmWinding, so they curve the same way as the arms.
        double center = Math.Sign(along) * stretch * (TightPitchRadians + TailPhaseWidth * hither * hither);
        double strip = (across - center) / (0.045 + 0.03 * hither);
        // The lanes widen from 0.045 to 0.075 at the tips, fade in between along 0.1 and 0.35, and
        // fade out between 0.85 and 1.15.
        return 0.45 * Math.Exp(-strip * strip) * GenMath.SmoothStep(0.1, MergerHaze, hither) * (1.0 - GenMath.SmoothStep(RingGapDepth, 1.15, hither));
    }

    /// <summary>
    /// Concentrates the bulge toward its centre and brightens heavy bulges.
    /// </summary>
    private static double ConcentratedBulge(GalaxyDef galaxy, double bulge) {
        // The "not greater than" test also sends a NaN BulgeWeight down the unchanged path.
        double effective = galaxy.BulgeWeight * 4;
        if (!(effective > 0)) {
            return bulge;
        }

        double exponent = 0.5 * (1.0 - GenMath.SmoothStep(0.3, 0.6, galaxy.BulgeWeight));
        double inner = 1.0 + BigBulgeGlow * GenMath.SmoothStep(HiiGlowStrength, TailBoost, galaxy.BulgeWeight);
        // Bulge light below 4 × BulgeWeight is dimmed by its ratio to the exponent, which is 0.5
        // for weights up to 0.3 and 0 from 0.6 up. Example: weight 0.2 and bulge 0.2 give 0.2 ×
        // 0.25^0.5 = 0.1, while bulge 0.8 is kept. Weights above 0.4 also get up to 2.2 times the
        // light.
        return bulge * inner * Math.Pow(Math.Clamp(bulge / effective, 1e-9, 1.0), exponent);
    }

    /// <summary>
    /// exp(−r/0.55): 1 at the centre and about 0.16 at radius 1.
    /// </summary>
    private static double DeterministicFalloff(double rd) => Math.Exp(-rd / MergerCoreDimming);

    private static GalaxyLight Smooth(GalaxyDef galaxy, GalaxyLight light, in GalaxyStructure s, double footprint) {
        double radius = s.DiskRadius;
        // Old light is mottled by 0.9 + 0.2 × grain, which is between 0.9 and 1.1, beyond radius
        // 0.3.
        double grain = CartesianFbm(galaxy.Seed ^ MottleSalt, s.DiskX, s.DiskY, footprint, 6, 4, persistence: 0.6);
        double visibly = GenMath.SmoothStep(0.1, 0.3, radius);
        double innards = (0.9 + TailTipStep * grain - 1.0) * visibly;
        light = light with { Old = light.Old * (1.0 + innards) };

        // Star-forming bursts need HubbleStage above 7 (full at 9) and StarFormation; other smooth
        // disks stop after the mottle.
        double bursts = GenMath.SmoothStep(7, 9, galaxy.HubbleStage) * Math.Clamp(galaxy.StarFormation, 0, 1);
        if (bursts <= 0) {
            return light;
        }

        double burstSpacing = footprint / Math.Sqrt(Math.Clamp(galaxy.AxisRatio, 0.05, 1));
        double clouds = CartesianFbm(galaxy.Seed ^ CloudSalt, s.DiskX, s.DiskY, burstSpacing, 6, 5, persistence: 0.6);
        double hot = Beads(galaxy.Seed ^ ClusterSalt, s.DiskX, s.DiskY, burstSpacing, 14, 0.5) + 0.7 * Beads(galaxy.Seed ^ (ClusterSalt + 1UL), s.DiskX, s.DiskY, burstSpacing, 30, 0.45);
        double knots = Beads(galaxy.Seed ^ HiiSalt, s.DiskX, s.DiskY, burstSpacing, 18, 0.3);

        // This factor can go negative where clouds and hot are low; it is floored at zero when the
        // light is returned.
        double youngLight = light.Young * (1.0 + bursts * visibly * (4.5 * Sq(clouds) - 1.6 + 5 * hot));
        double youngMaterial = CartesianFbm(galaxy.Seed ^ LaneSalt, s.DiskX, s.DiskY, burstSpacing, 7, 5, ridged: true, persistence: 0.6);
        // Dust is only drawn where the ridged material passes 0.6, reaching full strength at 0.85.
        double declared = bursts * visibly * Math.Clamp(galaxy.Dust, 0, 1) * 0.7 * GenMath.SmoothStep(0.6, RingGapDepth, youngMaterial);
        double emission = light.Emission + bursts * visibly * light.Young * knots * 1.5;
        return new GalaxyLight(light.Old * (1.0 + bursts * visibly * (TailBoost * clouds - 0.45)), Math.Max(youngLight, 0), emission, light.Transmission * Math.Exp(-declared));
    }

    private static GalaxyLight Clumpy(GalaxyDef galaxy, GalaxyLight light, double x, double y, double footprint) {
        double eAxis = Math.Clamp(galaxy.AxisRatio, 0.05, 1);
        // y is divided by the axis ratio, so clumps are round in the galaxy plane rather than on
        // the sky.
        double ey = y / eAxis;
        double spacing = footprint / Math.Sqrt(eAxis);
        double clouds = CartesianFbm(galaxy.Seed ^ CloudSalt, x, ey, spacing, 5, 5, persistence: 0.6);
        double lanes = CartesianFbm(galaxy.Seed ^ LaneSalt, x, ey, spacing, 7, 5, ridged: true, persistence: 0.6);
        double hot = Beads(galaxy.Seed ^ HiiSalt, x, ey, spacing, 30, HiiGlowStrength) + 0.7 * Beads(galaxy.Seed ^ (HiiSalt + 1UL), x, ey, spacing, 70, 0.3);
        double bright = Beads(galaxy.Seed ^ ClusterSalt, x, ey, spacing, 90, 0.3);
        // Young light is 0.3 plus cloud and bright-knot terms. Old is kept between 0.8 and 1.2
        // times, depending on clouds.
        double young = light.Young * (0.3 + 1.4 * clouds * Math.Sqrt(clouds) + 1.4 * bright);
        double emission = light.Emission * (0.5 + clouds) + galaxy.StarFormation * light.Young * hot * clouds * 2;
        double depth = Math.Clamp(galaxy.Dust, 0, 1) * lanes * lanes * lanes * BigBulgeGlow;
        return new GalaxyLight(light.Old * (TailBoost + HiiGlowStrength * clouds), young, emission, light.Transmission * Math.Exp(-depth));
    }

    /// <summary>
    /// Light along a tail's crest at radius r, rising from the centre and then fading outward.
    /// </summary>
    private static double TailCrestLight(GalaxyDef galaxy, double r) {
        double fade = System.Math.Clamp(galaxy.TidalTails, 0, 1) * 0.45 * GenMath.SmoothStep(TailTipStep, HiiGlowStrength, r) * System.Math.Exp(-(r - 0.3) / 0.45);
        return System.Math.Max(fade, 1e-9);
    }

    /// <summary>How narrow the tails are: one for the thinnest.</summary>
    private static double TailSharpness(GalaxyDef galaxy) => 1.0 - System.Math.Clamp(galaxy.TailWidth, 0, 1);

    /// <summary>
    /// An interacting pair: a dust band and a counter-band of star clusters across the body, with the outer light pulled in.
    /// </summary>
    private static GalaxyLight Merger(GalaxyDef galaxy, GalaxyLight light, double x, double y, double footprint, double merger) {
        // Coordinates are deprojected as in Clumpy. body covers the inner region: 1 inside radius
        // 0.25 and 0 beyond 0.55.
        double axis = Math.Clamp(galaxy.AxisRatio, 0.05, 1);
        double ey = y / axis;
        double spacing = footprint / Math.Sqrt(axis);
        double radius = Math.Sqrt(x * x + ey * ey);
        double body = 1.0 - GenMath.SmoothStep(TightPictureContrast, MergerCoreDimming, radius);
        // Strong tails pull in the outer light. TidalTails 1 divides the radius by 0.55, so the
        // fade runs from about 0.25 to 0.55 instead of 0.45 to 1.
        double falloff = 1.0 - GenMath.SmoothStep(0.45, 1, radius / (1.0 - 0.45 * Math.Clamp(galaxy.TidalTails, 0, 1)));
        // Outside the body only the pulled-in fade applies; Transmission is left as it is.
        if (body <= 0) {
            return light with { Old = light.Old * falloff, Young = light.Young * falloff, Emission = light.Emission * falloff };
        }

        // A per-galaxy band angle between 0 and 3.13 radians, taken from the seed.
        double plane = (galaxy.Seed % 314) / 100.0;
        // along is the signed distance across a band through the centre, bent by a 0.05 sine wave
        // and about ±0.025 of noise.
        double along = -x * Math.Sin(plane) + ey * Math.Cos(plane) + 0.05 * Math.Sin(4 * (x * Math.Cos(plane) + ey * Math.Sin(plane)) + plane)
            + 0.05 * (CartesianFbm(galaxy.Seed ^ KnotArcSalt, x, ey, spacing, 5, 3, persistence: 0.6) - 0.5);
        // A dust band of width 0.06 on the line, with bright counter-bands at |along| = 0.096 on
        // both sides.
        double arms = Math.Exp(-Sq(along / MergerBandWidth));
        double counter = Math.Exp(-Sq((Math.Abs(along) - 0.096) / MergerBandWidth));
        double stars = (1.4 * Beads(galaxy.Seed ^ (HiiSalt + 3UL), x, ey, spacing, 11, MergerCoreDimming)
            + TailBoost * Beads(galaxy.Seed ^ (HiiSalt + 4UL), x, ey, spacing, 24, 0.5)
            + 0.3 * Beads(galaxy.Seed ^ (HiiSalt + 5UL), x, ey, spacing, 60, HiiGlowStrength)) * (0.02 + QuasarTorusDepth * counter) * body * merger;
        double material = CartesianFbm(galaxy.Seed ^ LaneSalt ^ FilamentSalt, x, ey, spacing, 7, 6, ridged: true, persistence: YoungCloudsFromStarFormation);
        double sternward = GenMath.SmoothStep(0.03, 0.09, radius);
        // An extra dust band at along = −0.168, of width 0.027, on one side only.
        double behind = Math.Exp(-Sq((along + 0.16799999999999998) / 0.027));
        // The dust depth peaks at 3.4 × Dust and fades in between radius 0.03 and 0.09, so the
        // very centre stays clear.
        double dust = Math.Clamp(galaxy.Dust, 0, 1) * merger * body * sternward * MergerDustDepth
            * (0.1 + (arms + 0.7 * behind) * (0.45 + TailBoost * GenMath.SmoothStep(HiiGlowStrength, RingGapDepth, material)) + 0.15 * Sq(GenMath.SmoothStep(0.6, 0.9, material)));
        // Near the centre up to 60% of the young light is moved into Old, and less where a
        // counter-band lies.
        double nebular = 0.6 * merger * (1.0 - GenMath.SmoothStep(0.1, HiiGlowStrength, radius)) * (1.0 - counter * 0.7);
        double young = light.Young * (1.0 - nebular) * (1.0 + body * (TailBoost * counter * merger - HiiGlowStrength)) + light.Young * stars * 3;
        double emissive = light.Emission * (1.0 + body * (0.9 * counter - 0.88)) + galaxy.StarFormation * light.Young * stars * 1.6;
        double halo = MergerHaze * merger * (1.0 - GenMath.SmoothStep(0.15, 0.5, radius)) * Math.Min(1.0, (light.Old + light.Young) * 3);
        return new GalaxyLight(
            (light.Old + light.Young * nebular + halo * 0.6) * falloff,
            (young + halo * HiiGlowStrength) * falloff,
            emissive * falloff,
            light.Transmission * Math.Exp(-dust)
        );
    }

    /// <summary>
    /// The galaxy as a photograph shows it: a bright core, a faint halo and, where present, shells on alternating sides.
    /// </summary>
    private static GalaxyLight Photographed(GalaxyDef galaxy, GalaxyLight light, double x, double y) {
        // The axis is clamped at 0.3, so the elliptical radius never stretches by more than about
        // 3.3 times.
        double axis = System.Math.Clamp(galaxy.AxisRatio, 0.3, 1);
        double radius = System.Math.Sqrt(x * x + Sq(y / axis));
        double core = 1.0 - GenMath.SmoothStep(HiiGlowStrength, 0.95, radius);
        // Old light is replaced by 0.45 × Old + 0.17 × √Old, which compresses the range. Old 1
        // becomes 0.62, while Old 0.01 becomes about 0.0215. Everything fades out between radius
        // 0.4 and 0.95.
        double extended = (PhotoCoreShare * light.Old + PhotoHaloShare * System.Math.Sqrt(System.Math.Max(light.Old, 0))) * core;
        double strength = System.Math.Clamp(galaxy.Shells, 0, 1);
        if (strength > 0) {
            double phase = System.Math.Atan2(y / axis, x);
            double ring = 0;
            for (int shell = 0; shell < ShellCount; shell++) {
                // Three shells at radii 0.32, 0.47 and 0.62, each 0.014 wide, weighted 1, 0.75 and
                // 0.5. Even and odd shells face opposite sides and share a seed-based rotation.
                // Each shows only on its facing half, where the cosine goes above 0.45.
                double shellRadius = 0.32 + 0.15 * shell;
                double shellPhase = (shell % 2 == 0 ? 0 : System.Math.PI) + (galaxy.Seed % 100) * 0.01;
                double near = System.Math.Cos(phase - shellPhase);
                ring += System.Math.Exp(-Sq((radius - shellRadius) / 0.014))
                    * GenMath.SmoothStep(0.45, 0.9, near) * (1.0 - TightPictureContrast * shell);
            }

            extended += strength * ShellGlow * ring;
        }

        // Young and Emission get the core fade; Transmission passes through.
        return new GalaxyLight(extended, light.Young * core, light.Emission * core, light.Transmission);
    }

    private static GalaxyLight Filaments(GalaxyDef galaxy, GalaxyLight light, double x, double y, double footprint) {
        double axis = Math.Clamp(galaxy.AxisRatio, 0.3, 1);
        double ey = y / axis;
        double radius = Math.Sqrt(x * x + ey * ey);
        // Filaments fade in between radius 0.01 and 0.04 and out between 0.25 and 0.5.
        double windingRadius = GenMath.SmoothStep(0.01, TailLaneWidth, radius)
            * (1.0 - GenMath.SmoothStep(TightPictureContrast, 0.5, radius));
        if (windingRadius <= 0) {
            return light;
        }

        double stretch = galaxy.ArmWinding >= 0 ? 1.0 : -1.0;
        double logR = Math.Log(Math.Max(radius, 0.005));
        double spacing = footprint / Math.Sqrt(axis);
        double windows = MergerHaze * (CartesianFbm(galaxy.Seed ^ FilamentSalt ^ CloudSalt, x, ey, spacing, 5, 3, persistence: 0.6) - 0.5);
        double phase0 = Math.Atan2(ey, x);
        // Phase along a spiral with pitch 0.45, shifted by noise so the strands waver. Integer
        // phases mark the strands, one per turn.
        double phase = (phase0 - stretch / Math.Tan(FilamentPitchRadians) * logR) / (2 * Math.PI) + windows;
        // (phase − round(phase)) × 2π × r is the arc distance to the nearest strand; the strand is
        // a Gaussian of width 0.015. Strands show only between radius 0.02 and 0.34.
        double strands = Math.Exp(-Sq((phase - Math.Round(phase)) * (2 * Math.PI) * radius / 0.015)) * GenMath.SmoothStep(0.02, 0.05, radius)
            * (1.0 - GenMath.SmoothStep(EdgeOnAxisRatio, 0.34, radius)) * (HiiGlowStrength + 0.6 * GenMath.SmoothStep(TightPictureContrast, MergerCoreDimming, PeriodicNoise(galaxy.Seed ^ FilamentSalt ^ MottleSalt, phase * 4, logR * 4, 4)));
        double wavePhase = (phase0 - stretch / Math.Tan(WispPitchRadians) * logR) / (2 * Math.PI) + 0.5 * windows;
        // A second set of ridges on a much more open spiral (pitch 1.3), gated by noise, lights
        // the dust from within.
        double ridges = SpiralFbm(galaxy.Seed ^ FilamentSalt ^ ThreadSalt, wavePhase, logR, radius, spacing * 2, 0, true, 0.6, firstOctave: 1, octaves: 3);
        double young = GenMath.SmoothStep(MergerHaze, YoungCloudsFromStarFormation, PeriodicNoise(galaxy.Seed ^ FilamentSalt ^ CloudSalt, wavePhase * 6, logR * 3, 6));
        double detail = GenMath.SmoothStep(0.74, 0.9, ridges) * young;
        double dust = Math.Clamp(galaxy.DustFilaments, 0, 1) * windingRadius;
        // The glow scales with √Old. Old gains twice this glow and Emission 0.3 times it.
        double lit = Math.Sqrt(light.Old * FilamentGlowFloor) * FilamentGlow * dust * detail;
        double dayside = light.Emission + lit * 0.3;
        double opacity = FilamentDepth * dust * (0.6 * detail + 1.5 * strands);
        return new GalaxyLight(light.Old + lit * 2, light.Young, dayside, light.Transmission * Math.Exp(-opacity));
    }

    /// <summary>Fractal noise in spiral coordinates, periodic in the turn; octaves too fine for the sample spacing fade out.</summary>
    private static double SpiralFbm(ulong seed, double turns, double logR, double rd, double spacing, double skew, bool ridged, double persistence = 0.62, int firstOctave = 0, int octaves = Octaves) {
        // Each octave fades by comparing the arc length of one cell, rd × 2π / cellsPerTurn, with
        // 1.6 to 3.2 times the spacing. Later octaves have smaller cells, so the loop stops at the
        // first octave whose fade is zero.
        double sum = 0, weight = 0, amplitude = 1;
        int cells = 1 << firstOctave;
        // firstOctave skips the coarse octaves by starting the lattice 2^firstOctave times finer.
        double cellsPerTurn = CellsPerTurn * cells;
        double cellsPerLogRadius = CellsPerLogRadius * cells;
        // Example: firstOctave 2 with 3 octaves takes 3 octaves (2 + 3 = 5, under the cap of 9).
        int taken = Math.Min(Octaves, firstOctave + octaves) - firstOctave;
        for (int i = 0; i < taken; i++) {
            double fade = GenMath.SmoothStep(1.6 * spacing, 3.2 * spacing, rd * (2 * Math.PI) / cellsPerTurn);
            if (fade <= 0) {
                break;
            }

            // skew × logR / 2π adds turns that grow with radius, shearing the cells across the
            // arms.
            double phase = (turns + skew * logR / (2 * Math.PI)) * cellsPerTurn;
            // cellsPerTurn is always 16 × 2^k, a whole number, so the noise wraps exactly once per
            // turn and has no seam at the atan2 cut.
            double value = PeriodicNoise(seed + (ulong)i * 0x9E3779B97F4A7C15UL, phase, logR * cellsPerLogRadius, (long)cellsPerTurn);
            if (ridged) {
                value = 1 - Math.Abs(2 * value - 1);
            }

            sum += amplitude * fade * value;
            weight += amplitude * fade;
            amplitude *= persistence;
            cellsPerTurn *= 2;
            cellsPerLogRadius *= 2;
        }

        double centre = 0, fold = 1;
        for (int i = 0; i < taken; i++) {
            centre += fold;
            fold *= persistence;
        }
        // centre is the full amplitude sum. Faded or skipped octaves fill their missing weight
        // with 0.5, so a coarse sample settles to the mean. Example: persistence 0.5 over 3
        // octaves gives centre 1.75.
        return (sum + (centre - weight) * 0.5) / centre;
    }

    /// <summary>Plain fractal noise on the plane, optionally ridged; octaves too fine for the sample spacing settle to the mean.</summary>
    private static double CartesianFbm(ulong seed, double x, double y, double spacing, double baseCells, int octaves, bool ridged = false, double persistence = 0.6) {
        double sum = 0, weight = 0, amplitude = 1, cells = baseCells;
        for (int i = 0; i < octaves; i++) {
            // The cell size 1/cells is compared with the spacing. Once an octave is too fine,
            // every later octave is too and contributes only its mean.
            double fade = GenMath.SmoothStep(1.6 * spacing, 3.2 * spacing, 1 / cells);
            if (fade <= 0) {
                for (; i < octaves; i++) {
                    sum += amplitude * 0.5;
                    weight += amplitude;
                    amplitude *= persistence;
                }

                break;
            }

            double value = Noise(seed + (ulong)i * 0x9E3779B97F4A7C15UL, x * cells, y * cells);
            if (ridged) {
                value = 1 - Math.Abs(2 * value - 1);
            }
            // A partly faded octave is pulled toward 0.5 by its fade, so the average stays
            // centred.
            value = 0.5 + (value - 0.5) * fade;
            sum += amplitude * value;
            weight += amplitude;
            amplitude *= persistence;
            cells *= 2;
        }

        return sum / weight;
    }

    /// <summary>Compact knots on a jittered grid, each with its own brightness and half-width.</summary>
    private static double Beads(ulong seed, double x, double y, double spacing, double cells, double coverage) {
        double footprintCells = 1 / cells;
        // Knots smaller than about 1.2 to 3 sample spacings fade out completely.
        double smoothing = GenMath.SmoothStep(BigBulgeGlow * spacing, 3 * spacing, footprintCells * MergerHaze);
        if (smoothing <= 0) {
            return 0;
        }

        double fx = x * cells, fy = y * cells;
        long cx = (long)Math.Floor(fx), cy = (long)Math.Floor(fy);
        ulong h = HashBits(seed, cx, cy);
        // Only cells whose hash falls below coverage hold a knot; a higher coverage gives more
        // knots.
        if (GenMath.Unit(h) >= coverage) {
            return 0;
        }

        // Each scramble gives a fresh value from the cell hash for the position, radius and
        // brightness.
        h = Scramble(h);
        // As 0.3 + 0.4 × Unit, the knot centre keeps a margin from the cell edges. Only the
        // sample's own cell is checked, and this margin keeps most of each knot inside it.
        double px = cx + 0.3 + 0.4 * GenMath.Unit(h);
        h = Scramble(h);
        double py = cy + 0.3 + 0.4 * GenMath.Unit(h);
        h = Scramble(h);
        double radius = 0.08 + 0.17 * GenMath.Unit(h);
        h = Scramble(h);
        double brightness = 0.4 + 0.6 * GenMath.Unit(h);

        double dx = (fx - px) / radius, dy = (fy - py) / radius;
        double distanceSq = dx * dx + dy * dy;
        // Knots are cut at three radii, where exp(−9) is about 1.2e-4.
        return distanceSq >= 9 ? 0 : brightness * smoothing * Math.Exp(-(distanceSq));
    }

    /// <summary>
    /// Value noise with smoothstep interpolation. u wraps modulo period, so u and u + period give
    /// the same value; v does not wrap. period must be nonzero for Wrap.
    /// </summary>
    private static double PeriodicNoise(ulong seed, double u, double v, long period) {
        double u0 = Math.Floor(u), v0 = Math.Floor(v);
        double fu = u - u0, fv = v - v0;
        double su = fu * fu * (3 - 2 * fu), sv = fv * fv * (3 - 2 * fv);
        // i1 is wrapped again so that the last cell blends back into cell 0.
        long i0 = Wrap((long)u0, period), i1 = Wrap(i0 + 1, period);
        long j = (long)v0;
        double h00 = GenMath.Unit(HashBits(seed, i0, j)), h10 = GenMath.Unit(HashBits(seed, i1, j));
        double h01 = GenMath.Unit(HashBits(seed, i0, j + 1)), h11 = GenMath.Unit(HashBits(seed, i1, j + 1));
        return h00 + (h10 - h00) * su + (h01 - h00) * sv + (h00 - h10 - h01 + h11) * su * sv;
    }

    /// <summary>
    /// The same interpolation as PeriodicNoise, without wrapping.
    /// </summary>
    private static double Noise(ulong seed, double u, double v) {
        double u0 = Math.Floor(u), v0 = Math.Floor(v);
        double fu = u - u0, fv = v - v0;
        double su = fu * fu * (3 - 2 * fu), sv = fv * fv * (3 - 2 * fv);
        long i = (long)u0, j = (long)v0;
        double v00 = GenMath.Unit(HashBits(seed, i, j)), v10 = GenMath.Unit(HashBits(seed, i + 1, j));
        double v01 = GenMath.Unit(HashBits(seed, i, j + 1)), v11 = GenMath.Unit(HashBits(seed, i + 1, j + 1));
        return v00 + (v10 - v00) * su + (v01 - v00) * sv + (v00 - v10 - v01 + v11) * su * sv;
    }

    private static long Wrap(long value, long period) {
        // C#'s % keeps the sign of the dividend, so −3 % 16 is −3; adding the period turns it into
        // 13.
        long r = value % period;
        return r < 0 ? r + period : r;
    }

    private static ulong HashBits(ulong seed, long x, long y) {
        // Mixes the seed with both lattice coordinates using multiplications, XORs and a
        // shift–multiply finalizer that spreads the bits. Nearby cells therefore get unrelated
        // hashes.
        long h = (long)seed ^ x * unchecked((long)0x9E3779B97F4A7C15UL) ^ y * unchecked((long)0xC2B2AE3D27D4EB4FUL);
        h = (h ^ (long)((ulong)h >> 33)) * unchecked((long)0xFF51AFD7ED558CCDUL);
        return (ulong)(h ^ (long)((ulong)h >> 33));
    }

    private static ulong Scramble(ulong h) {
        // A shift–multiply–shift step that turns one hash into the next, used by Beads to draw
        // several values from one cell.
        h ^= h >> 31;
        h *= 13787848793156543929UL;
        h ^= h >> 29;
        return h;
    }
}
