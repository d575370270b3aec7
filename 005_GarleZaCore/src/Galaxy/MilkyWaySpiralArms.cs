using GarleZa.Core.Maths;

namespace GarleZa.Core.Galaxy;

/// <summary>
/// The spiral arms of the Milky Way, each a logarithmic spiral
/// ln R = ln R0 - (phi - phi0) tan(pitch) that switches pitch at a kink. Within the range its data covers an
/// arm follows its fitted segments; beyond either end it continues at a fixed extrapolation pitch, so the
/// major arms run inward and outward to the disk's edge and fade there instead of stopping dead. The Local
/// arm is not extended and fades just beyond its data.
/// </summary>
internal static class MilkyWaySpiralArms
{
    private const double PaperSunDistanceKpc = 8.15;
    /// <summary>
    /// Applied to 8.15 kpc this gives 26,996 light years. It is not the physical 3261.6 light years
    /// per kpc.
    /// </summary>
    private const double LightYearsPerPaperKpc = 3312.39263803681;
    private const double ExtrapolationPitchDegrees = 12.0;
    /// <summary>
    /// This is declared before Arms, so its initializer runs before Build. Static fields initialise
    /// in textual order.
    /// </summary>
    private static readonly double ExtrapolationTan = DeterministicMath.Tan(ExtrapolationPitchDegrees * Degree);
    private const double WidthGrowthPerKpc = 0.042;
    private const double DiskEdgeKpc = 16.0;
    private const double EndFadeDegrees = 25.0;
    private const double DustLaneOffsetWidths = 1.1;
    private const double DustLaneWidthShare = 0.35;
    private const double LightWidthFactor = 2.0;
    private const double MinimumLightWidthKpc = 0.45;
    private const double Degree = 0.017453292519943295;

    private static Arm[] Build()
    {
        // Data range and kink angle (deg), the radius there in kpc, pitch before and after (deg), kink width (kpc), strength.
        Arm Make(string name, double from, double to, double kink, double radius,
                      double before, double after, double width, double strength) =>
            new()
            {
                Name = name,
                DataStart = from * Degree, DataEnd = to * Degree,
                Kink = kink * Degree, KinkRadius = radius, KinkLogRadius = DeterministicMath.Log(radius),
                TanBefore = DeterministicMath.Tan(before * Degree), TanAfter = DeterministicMath.Tan(after * Degree),
                KinkWidth = width, Strength = strength
            };
        Arm norma = Make("Norma", 5, 54, 18.0, 4.46, -1.0, 19.5, 0.14, 0.6);
        Arm scutum = Make("Scutum-Centaurus", 0, 104, 23.0, 4.91, 14.1, 12.1, 0.23, 1.0);
        Arm sagittarius = Make("Sagittarius-Carina", 2, 97, 24.0, 6.04, 17.1, 1.0, 0.27, 0.65);
        Arm local = Make("Local", -8, 34, 9.0, 8.26, 11.4, 11.4, 0.31, 0.50);
        Arm perseus = Make("Perseus", -23, 115, 40.0, 8.87, 10.3, 8.7, 0.35, 1.0);
        Arm outer = Make("Outer", -16, 71, 18.0, 12.24, 3.0, 9.4, 0.65, 0.55);
        Extend(norma, 3.6, 8.0);
        Extend(scutum, 4.6, DiskEdgeKpc);
        Extend(sagittarius, 5.2, DiskEdgeKpc);
        Extend(perseus, 5.5, DiskEdgeKpc);
        Extend(outer, 9.0, DiskEdgeKpc);
        // The Local arm is not extended: it reaches one fade width beyond its data at each end.
        local.Start = local.DataStart - EndFadeDegrees * Degree;
        local.End = local.DataEnd + EndFadeDegrees * Degree;
        local.Fade = EndFadeDegrees * Degree;
        // This order is the order Names returns.
        return new[] { norma, scutum, sagittarius, local, perseus, outer };
    }

    /// <summary>
    /// Carries a major arm past the ends of its data at the extrapolation pitch: beyond the data end until
    /// its radius falls to <paramref name="innerKpc"/>, before the data start until it grows to
    /// <paramref name="outerKpc"/>, fading over the last stretch each way.
    /// </summary>
    private static void Extend(Arm arm, double innerKpc, double outerKpc)
    {
        // This must equal the pitch LogRadius uses past the data, or End and Start would not land
        // on the given radii.
        double walkTan = DeterministicMath.Tan(ExtrapolationPitchDegrees * Degree);
        double logOuter = arm.LogRadius(arm.DataEnd);
        double logInner = arm.LogRadius(arm.DataStart);
        // Radius shrinks as azimuth grows, so the inward walk goes forward past DataEnd. Max gives
        // no extension when the data already ends inside the radius: Scutum-Centaurus ends near
        // 3.63 kpc, below 4.6, so its End stays DataEnd.
        arm.End = arm.DataEnd + Math.Max(0.0, (logOuter - DeterministicMath.Log(innerKpc)) / walkTan);
        // Scutum-Centaurus at azimuth 0 is about 5.43 kpc. ln(16 / 5.43) / tan 12° ≈ 5.08 rad, so
        // it starts near -291°.
        arm.Start = arm.DataStart - Math.Max(0.0, (DeterministicMath.Log(outerKpc) - logInner) / walkTan);
        arm.Fade = EndFadeDegrees * Degree;
    }

    /// <summary>
    /// The arm content at a point in the plane: the strongest arm light and the strongest dust lane there.
    /// Each arm is a Gaussian across its pitch line, its width growing with radius, and its dust lane a
    /// narrower Gaussian offset to one side; both fade toward the arm's ends.
    /// </summary>
    public static (double Light, double DustOpacity) At(
        double xLightYears, double yLightYears, double wobble)
    {
        double rKpc = Math.Sqrt(xLightYears * xLightYears + yLightYears * yLightYears)
                      / LightYearsPerPaperKpc;
        // Nothing is drawn near the centre, which also keeps the log away from zero radius.
        if (rKpc <= 0.1)
        {
            return (0.0, 0.0);
        }

        double logRadius = DeterministicMath.Log(rKpc);
        // y is negated, so in a y-up frame azimuth runs clockwise from +x.
        double beta = DeterministicMath.Atan2(-yLightYears, xLightYears);
        double content = 0.0;
        double dust = 0.0;
        foreach (Arm arm in Arms)
        {
            // An arm spanning more than one turn crosses this ray once per turn. Each turn n with
            // beta + 2πn in [Start, End] is sampled: Scutum-Centaurus at beta 90° samples -270°
            // and 90°.
            int loTurn = (int)Math.Ceiling((arm.Start - beta) / (2.0 * Math.PI));
            int hiTurn = (int)Math.Floor((arm.End - beta) / (2.0 * Math.PI));
            for (int n = loTurn; n <= hiTurn; n++)
            {
                double betaSample = beta + n * 2.0 * Math.PI;
                double rSample = arm.LogRadius(betaSample);
                double rOnArm = DeterministicMath.Exp(rSample);
                double width = Math.Max(MinimumLightWidthKpc,
                                             LightWidthFactor * (arm.KinkWidth + WidthGrowthPerKpc * (rOnArm - arm.KinkRadius)));
                // This is the offset across the arm in kpc: r times the log-radius gap. Each unit
                // of wobble shifts it by 0.6 widths.
                double distance = rOnArm * (logRadius - rSample) + wobble * 0.6 * width;
                // Past five widths the light Gaussian is below e^-12.5, about 4e-6, so the sample
                // is skipped.
                if (Math.Abs(distance) > 5.0 * width)
                {
                    continue;
                }
                double fade = GenMath.SmoothStep(arm.Start, arm.Start + arm.Fade, betaSample)
                              * (1.0 - GenMath.SmoothStep(arm.End - arm.Fade, arm.End, betaSample));
                double contribution = arm.Strength * fade
                                               * DeterministicMath.Exp(-distance * distance / (2.0 * width * width));
                // Overlapping arms take the strongest contribution, not the sum.
                if (contribution > content) content = contribution;
                // The lane is centred at distance -1.1 widths, on the side where the point lies
                // inside the arm's radius, with a sigma of 0.35 widths.
                double offsetLane = (distance + DustLaneOffsetWidths * width)
                                        / (DustLaneWidthShare * width);
                double laneContribution = arm.Strength * fade * DeterministicMath.Exp(-0.5 * offsetLane * offsetLane);
                if (laneContribution > dust) dust = laneContribution;
            }
        }

        return (content, dust);
    }

    /// <summary>
    /// The model's arm names in model order.
    /// </summary>
    public static string[] Names()
    {
        string[] names = new string[Arms.Length];
        for (int i = 0; i < Arms.Length; i++)
        {
            names[i] = Arms[i].Name;
        }
        return names;
    }

    /// <summary>
    /// The drawn arm's radius at azimuth zero, in light years, or NaN when no arm has that name.
    /// </summary>
    internal static double RadiusTowardSunLightYears(string name)
    {
        foreach (Arm arm in Arms)
        {
            // Names compare ordinally and case-sensitively.
            if (arm.Name != name)
            {
                continue;
            }

            // Azimuth zero may lie outside the data range; LogRadius then extrapolates.
            return DeterministicMath.Exp(arm.LogRadius(0.0)) * LightYearsPerPaperKpc;
        }

        return double.NaN;
    }

    // The six arms, built once.
    private static readonly Arm[] Arms = Build();

    private sealed class Arm
    {
        public required string Name { get; init; }
        public required double DataStart { get; init; }
        public required double DataEnd { get; init; }
        public required double Kink { get; init; }
        public required double KinkRadius { get; init; }
        public required double KinkLogRadius { get; init; }
        public required double TanBefore { get; init; }
        public required double TanAfter { get; init; }
        public required double KinkWidth { get; init; }
        public required double Strength { get; init; }
        /// <summary>The azimuth where the drawn arm starts.</summary>
        public double Start;
        /// <summary>The azimuth where the drawn arm ends.</summary>
        public double End;
        /// <summary>The width of the fade at either end, in radians.</summary>
        public double Fade;

        /// <summary>
        /// The arm's log radius (kpc) at azimuth beta: the fitted segments within the data range, continued
        /// at the extrapolation pitch beyond either end.
        /// </summary>
        public double LogRadius(double beta)
        {
            if (beta > DataEnd)
            {
                // Continuing from the fitted value at the data end keeps the curve unbroken there.
                return LogRadiusFitted(DataEnd) - (beta - DataEnd) * ExtrapolationTan;
            }
            if (beta < DataStart)
            {
                return LogRadiusFitted(DataStart) - (beta - DataStart) * ExtrapolationTan;
            }
            return LogRadiusFitted(beta);
        }

        private double LogRadiusFitted(double beta)
            => KinkLogRadius - (beta - Kink) * (beta <= Kink ? TanBefore : TanAfter);
    }
}
