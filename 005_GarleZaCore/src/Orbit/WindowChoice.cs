using GarleZa.Core.Bodies;

namespace GarleZa.Core.Orbit;

/// <summary>
/// Picks the best arrival among the departure windows of one leg, weighing a sooner
/// window's extra ejection Δv against the time it saves.
/// </summary>
internal static class WindowChoice
{
    private const double NoGainFlights = 1.0;
    private const double FullGainFlights = 3.0;
    private const double WindowShare = 0.25;
    private const double AvailableShare = 0.02;
    private const double OrbitalSpeedShare = 0.01;
    private const int MaxChecks = 8;

    /// <summary>
    /// The circular orbital speed for a gravitational parameter at the radius given by
    /// the semi-major axis.
    /// </summary>
    internal static double OrbitalSpeed(double mu, double semiMajorAxis)
        => Math.Sqrt(mu / Math.Abs(semiMajorAxis));

    /// <summary>
    /// Whether a sooner window's extra ejection Δv is worth its earlier arrival. The allowed
    /// extra cost is the larger of a share of the later window's |Δv| and a share of the
    /// available Δv (or, with none available, of the orbital speed), scaled by how many
    /// flights the wait saves.
    /// </summary>
    internal static bool SoonerWorthIt(
        double soonerDeltaV,
        double soonerArrival,
        double laterDeltaV,
        double laterArrival,
        double laterFlightSeconds,
        double availableDeltaV,
        double orbitalSpeed)
    {
        var cost = Math.Abs(soonerDeltaV) - Math.Abs(laterDeltaV);
        // The negated test also catches NaN. A sooner window that is no more expensive is always
        // accepted.
        if (!(cost > 0))
        {
            return true;
        }

        var trade = laterArrival - soonerArrival;
        // With no time saved or a non-positive flight length, any extra cost is refused.
        if (!(trade > 0) || !(laterFlightSeconds > 0))
        {
            return false;
        }

        // The allowance grows from none once the saved wait reaches one flight
        // to its full size once it reaches three flights.
        var stretch = Math.Clamp(
            (trade / laterFlightSeconds - NoGainFlights) / (FullGainFlights - NoGainFlights),
            0.0,
            1.0);
        // When no Δv is available (zero or negative), the bound falls back to a share of the
        // orbital speed.
        var fuelBound = availableDeltaV > 0
            ? AvailableShare * availableDeltaV
            : OrbitalSpeedShare * orbitalSpeed;

        return cost <= Math.Max(WindowShare * Math.Abs(laterDeltaV), fuelBound) * stretch;
    }

    internal static bool SoonerWorthIt(
        BodyInterceptPrediction sooner,
        BodyInterceptPrediction later,
        double availableDeltaV,
        double orbitalSpeed)
        => sooner.BurnDeltaV is { } soonerDeltaV &&
           later.BurnDeltaV is { } laterDeltaV &&
           SoonerWorthIt(
               soonerDeltaV,
               sooner.EncounterTime,
               laterDeltaV,
               later.EncounterTime,
               later.EncounterTime - later.BurnTime,
               availableDeltaV,
               orbitalSpeed);

    /// <summary>
    /// Picks the cheapest window, or an earlier listed one worth its extra Δv. A choice the
    /// caller rejects is dropped and the choice repeats.
    /// </summary>
    internal static BodyInterceptPrediction? Choose(
        List<BodyInterceptPrediction> windows,
        Func<BodyInterceptPrediction, bool>? accept,
        double availableDeltaV,
        double orbitalSpeed)
    {
        // At most eight choices are tried. Rejected windows are removed from the caller's list,
        // and null is returned even if windows remain.
        for (int checks = 0; checks < MaxChecks && windows.Count > 0; checks++)
        {
            var cheapest = windows[0];
            for (int i = 1; i < windows.Count; i++)
            {
                // A missing Δv sorts as infinite. On ties, the earlier listed window stays
                // cheapest.
                if (Math.Abs(windows[i].BurnDeltaV ?? double.PositiveInfinity)
                    < Math.Abs(cheapest.BurnDeltaV ?? double.PositiveInfinity))
                {
                    cheapest = windows[i];
                }
            }

            var chosen = cheapest;
            // The scan stops at the cheapest window, so only windows listed before it can displace
            // it, and the first one worth it wins.
            for (int i = 0; i < windows.Count; i++)
            {
                var candidate = windows[i];
                if (ReferenceEquals(candidate, cheapest) ||
                    SoonerWorthIt(candidate, cheapest, availableDeltaV, orbitalSpeed))
                {
                    chosen = candidate;
                    break;
                }
            }

            if (accept is null || accept(chosen))
            {
                return chosen;
            }

            windows.Remove(chosen);
        }

        return null;
    }
}
