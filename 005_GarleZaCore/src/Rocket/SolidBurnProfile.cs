using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.Core.Rocket;

/// <summary>
/// The thrust plot for a solid motor: how hard it pushes as its propellant
/// goes, how long it burns for and how hard it is at its peak. The time axis
/// comes from burning the loaded propellant through each nozzle's grain curve
/// at that nozzle's mass flow.
/// </summary>
public sealed class SolidBurnProfile
{
    /// <summary>
    /// Samples in a plot.
    /// </summary>
    public const int DefaultSamples = 64;

    /// <summary>
    /// An axis division is 1, 2, 2.5 or 5 times a power of ten, with at least
    /// <see cref="AxisMinSteps"/> of them on an axis.
    /// </summary>
    private const int AxisMinSteps = 5;

    private SolidBurnProfile(
        IReadOnlyList<Sample> samples,
        double burnSeconds,
        double peakNewtons,
        double averageNewtons)
    {
        Samples = samples;
        BurnSeconds = burnSeconds;
        PeakThrustNewtons = peakNewtons;
        AverageThrustNewtons = averageNewtons;
    }

    /// <summary>Thrust in newtons over time, one point per sample.</summary>
    public IReadOnlyList<Sample> Samples { get; }

    /// <summary>
    /// How long the loaded propellant burns, in seconds.
    /// </summary>
    public double BurnSeconds { get; }

    /// <summary>
    /// The highest thrust met anywhere along the burn.
    /// </summary>
    public double PeakThrustNewtons { get; }

    /// <summary>Time-weighted: the total impulse over the burn time.</summary>
    public double AverageThrustNewtons { get; }

    /// <summary>
    /// The solid motor's burn, or <c>null</c> when it has none to show — no
    /// grain, nothing loaded, no nozzles, or a point of the burn where no
    /// propellant flows.
    ///
    /// The loaded propellant is burnt in equal slices of mass; each slice's
    /// seconds are its mass over the flow at its midpoint, and every
    /// few slices a sample is taken.
    /// </summary>
    public static SolidBurnProfile? Compute(
        double grainKg,
        double loadedKg,
        IReadOnlyList<Nozzle> nozzles,
        int samples = DefaultSamples)
    {
        // An empty grain, an empty load or no nozzles give no curve rather than a zero-length
        // plot.
        if (grainKg <= 0 || loadedKg <= 0 || nozzles.Count == 0)
        {
            return null;
        }

        // A charge can never carry more than its grain weighed.
        loadedKg = Math.Min(loadedKg, grainKg);
        // Two samples is the least that gives a start and an end point. It also keeps steps at 8
        // or more, so stepKg never divides by zero.
        samples = Math.Max(2, samples);

        const int stepsPerSample = 8;

        // A partly loaded charge starts partway along the grain curve, as if the missing mass had
        // already burnt. For example, a grain of 100 kg loaded with 40 kg starts at 0.6 and burns
        // through to 1.
        var burnedAt = 1 - loadedKg / grainKg;
        // With 64 samples this is 63 × 8 = 504 slices. For 40 kg of a 100 kg grain, each slice is
        // about 0.0794 kg, or 0.000794 of the grain.
        var steps = (samples - 1) * stepsPerSample;
        var stepKg = loadedKg / steps;
        var stepFraction = stepKg / grainKg;
        var points = new List<Sample>(samples);
        double elapsed = 0, impulse = 0, peak = 0;

        var thrust = ThrustAt(nozzles, burnedAt, out var flow);

        // With no flow at the start, no slice's seconds can be worked out.
        if (flow <= 0)
        {
            return null;
        }

        points.Add(new Sample(0, thrust));
        peak = thrust;

        for (var step = 0; step < steps; step++)
        {
            // The slice's thrust and flow are read at its middle, which is the midpoint rule for
            // both time and impulse.
            var midThrust = ThrustAt(nozzles, burnedAt + (step + 0.5) * stepFraction, out var midFlow);

            // A zero flow anywhere would make a slice last for ever, so the whole profile is
            // dropped.
            if (midFlow <= 0)
            {
                return null;
            }

            var seconds = stepKg / midFlow;
            elapsed += seconds;
            impulse += midThrust * seconds;

            // A sample is taken at the end of every eighth slice. The last one falls at step steps
            // − 1, which is fully burnt, so the plot holds exactly the number of samples asked
            // for.
            if ((step + 1) % stepsPerSample == 0)
            {
                var sampled = ThrustAt(nozzles, burnedAt + (step + 1) * stepFraction, out _);
                points.Add(new Sample(elapsed, sampled));

                if (sampled > peak)
                {
                    peak = sampled;
                }
            }

            // The peak takes both slice midpoints and sample points, so it can exceed every
            // plotted point.
            if (midThrust > peak)
            {
                peak = midThrust;
            }
        }

        // Elapsed is positive here, because every slice has positive mass and flow.
        return new SolidBurnProfile(points, elapsed, peak, impulse / elapsed);
    }

    /// <summary>
    /// The profile of the solid network the part belongs to, or <c>null</c>
    /// when the part is on no network.
    /// </summary>
    public static SolidBurnProfile? ForPart(
        GridBlueprint blueprint,
        string partInstanceId,
        int samples = DefaultSamples)
    {
        var network = FuelNetworkResolver.ForPart(FuelNetworkResolver.Of(blueprint), partInstanceId);

        return network is null ? null : ForNetwork(blueprint, network, samples);
    }

    /// <summary>
    /// <see cref="ForPart"/>'s shape with the <see cref="FuelNetwork"/> in
    /// hand. Non-solid networks answer <c>null</c> here too, so a caller need
    /// not test first.
    /// </summary>
    public static SolidBurnProfile? ForNetwork(GridBlueprint blueprint, FuelNetwork network, int samples = DefaultSamples)
    {
        if (!network.IsSolid)
        {
            return null;
        }

        var nozzles = new List<Nozzle>();

        foreach (var part in blueprint.Parts)
        {
            if (!network.EngineInstanceIds.Contains(part.InstanceId))
            {
                continue;
            }

            var def = PartCatalog.Resolve(part);

            // A launch escape motor is not part of the vehicle's burn.
            if (def?.Engine is not { IsSolidMotor: true } spec || def.LaunchEscape is not null)
            {
                continue;
            }

            // The motor's size: its multiplier, its tapered area and its
            // grain scale.
            var gross = Math.Max(0, part.EngineMultiplier)
                * TankTaperResolver.OverrideAreaRatio(def, part)
                * SolidGrain.ScaleFor(blueprint, part.InstanceId);

            if (gross <= 0)
            {
                continue;
            }

            // Thrust and flow both scale by gross, so a larger motor burns the same charge in less
            // time.
            nozzles.Add(new Nozzle(
                def.MaxThrust * gross * def.AtmosphericThrustScale(1),
                def.EffectiveMassFlow() * gross,
                SolidGrain.CurveFor(blueprint, part.InstanceId, spec)));
        }

        return nozzles.Count == 0
            ? null
            : Compute(network.MaxFuelMass, LoadedKg(blueprint, network), nozzles, samples);
    }

    /// <summary>
    /// What the network's tanks actually carry: each tank's effective
    /// capacity times its <see cref="GridPart.TankFillFraction"/>.
    /// </summary>
    public static double LoadedKg(GridBlueprint blueprint, FuelNetwork network)
    {
        var tapers = TankTaperResolver.Resolve(blueprint);

        return blueprint.Parts
            .Where(p => network.TankInstanceIds.Contains(p.InstanceId))
            .Select(p => new { Part = p, Def = PartCatalog.Resolve(p) })
            .Where(x => x.Def?.Tank is not null)
            .Sum(x =>
            {
                // A tank with no taper entry is passed the default value.
                tapers.TryGetValue(x.Part.InstanceId, out var taper);

                return TankTaperResolver.EffectiveFuelCapacity(x.Part, x.Def!, taper)
                    * x.Part.TankFillFraction;
            });
    }

    /// <summary>
    /// Where the axis's top sits: the peak rounded up to a whole number of
    /// divisions, each the largest 1, 2, 2.5 or 5 × 10ⁿ that is no more than
    /// a fifth of the peak. A peak that is not positive or is infinite gets
    /// an axis of 1.
    /// </summary>
    public static double AxisCeiling(double peak)
    {
        // The negated comparison also sends NaN to an axis of 1.
        if (!(peak > 0) || double.IsInfinity(peak))
        {
            return 1;
        }

        // For a peak of 1234, raw is 246.8, the magnitude is 100 and the ratio 2.468. That gives a
        // division of 200 and a top of 7 × 200 = 1400. The division is never more than peak / 5,
        // so there are at least five divisions.
        var raw = peak / AxisMinSteps;
        var magnitude = Math.Pow(10, Math.Floor(Math.Log10(raw)));
        var ratio = raw / magnitude;
        var step = (ratio >= 5 ? 5 : ratio >= 2.5 ? 2.5 : ratio >= 2 ? 2 : 1) * magnitude;

        // The small offset stops rounding noise lifting a peak that already lies on a division. A
        // peak of 1000 stays at 1000 rather than becoming 1200.
        return Math.Ceiling(peak / step - 1e-9) * step;
    }

    /// <summary>
    /// The total thrust and propellant flow of every nozzle at one burned
    /// fraction, clamped to 0..1.
    /// </summary>
    private static double ThrustAt(IReadOnlyList<Nozzle> nozzles, double burnedFraction, out double flow)
    {
        // Fractions built from many slice additions can round a little past 1.
        var u = Math.Clamp(burnedFraction, 0, 1);
        var thrust = 0d;
        flow = 0;

        for (var n = 0; n < nozzles.Count; n++)
        {
            // A nozzle with no curve pushes at its new-motor thrust and flow throughout.
            var factor = nozzles[n].Curve?.Evaluate(u) ?? 1;
            thrust += nozzles[n].ThrustNewtons * factor;
            flow += nozzles[n].MassFlowKgPerSec * factor;
        }

        return thrust;
    }

    /// <summary>
    /// One core for the grain arithmetic: its thrust and propellant flow
    /// when new, and the curve its grain shapes it with
    /// (<see cref="Curve"/> is the same shape <see cref="SolidGrain"/>
    /// gives the readout).
    /// </summary>
    public readonly record struct Nozzle(double ThrustNewtons, double MassFlowKgPerSec, SolidThrustCurve? Curve);

    /// <summary>One dot on the curve: the thrust at a time into the burn.</summary>
    public readonly record struct Sample(double TimeSeconds, double ThrustNewtons);
}
