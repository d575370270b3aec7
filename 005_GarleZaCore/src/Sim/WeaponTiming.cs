using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.Core.Sim;

/// <summary>
/// Timing of a laser's shots: which pulses have been released, when, and what phase a beam is in.
/// </summary>
public static class WeaponTiming
{
    /// <summary>How far ahead of its release a pulse may be drawn as just released.</summary>
    public const double MaxVisualLeadSeconds = 0.25;

    public enum BeamPhase
    {
        Idle,
        Charging,
        Firing,
        Cooling,
    }

    /// <summary>
    /// How many pulses a laser firing at <paramref name="rate"/> per second, started at
    /// <paramref name="start"/>, has produced by <paramref name="time"/> — <c>floor((time − start)·rate)
    /// + 1</c>: one pulse the instant a shot starts, nothing before. Differencing two evaluations
    /// gives the pulses an interval <c>(lastEvaluated, now]</c> owes, so a pulse exactly on a
    /// boundary is not produced twice.
    /// </summary>
    public static long ShotsThrough(double start, double time, double rate)
    {
        // A time before the start, and a zero, negative or NaN rate, all give zero pulses.
        if (time < start || !(rate > 0)) { return 0; }
        // start 10, rate 4, time 10.6: floor(2.4) + 1 = 3 pulses, released at 10, 10.25 and 10.5.
        return (long)Math.Floor((time - start) * rate) + 1;
    }

    /// <summary>The instant pulse <paramref name="index"/> is released at — the inverse of
    /// <see cref="ShotsThrough"/>.</summary>
    public static double ShotTime(double start, long index, double rate) => start + index / rate;

    /// <summary>
    /// A pulse's age for presentation only: a pulse up to <see cref="MaxVisualLeadSeconds"/>
    /// ahead of its release is drawn as just released; any other age is returned unchanged.
    /// </summary>
    public static double VisualAge(double age)
        => age < 0 && age >= -MaxVisualLeadSeconds ? 0 : age;

    /// <summary>
    /// What a beam is doing <paramref name="elapsed"/> seconds after it was switched on:
    /// charge, then the beam, then a cooling window. Past all three, or before the start, it is idle.
    /// </summary>
    public static BeamPhase Phase(LaserSpec spec, double elapsed, out double progress)
    {
        progress = 0;
        if (elapsed < 0) { return BeamPhase.Idle; }

        // A zero ChargeSeconds never enters this branch, so progress never divides by zero. The
        // same holds for the later windows.
        if (elapsed < spec.ChargeSeconds)
        {
            progress = elapsed / spec.ChargeSeconds;
            return BeamPhase.Charging;
        }
        elapsed -= spec.ChargeSeconds;

        if (elapsed < spec.BeamSeconds)
        {
            progress = elapsed / spec.BeamSeconds;
            return BeamPhase.Firing;
        }
        elapsed -= spec.BeamSeconds;

        if (elapsed < spec.CooldownSeconds)
        {
            progress = elapsed / spec.CooldownSeconds;
            return BeamPhase.Cooling;
        }

        return BeamPhase.Idle;
    }
}
