/*
 * Gives a lifted vessel a short window in which a landing impact is absorbed instead of damaging
 * it. Arm sizes the window from local gravity and the lift height. Covers is checked on impact: it
 * either absorbs the hit by zeroing velocity and cutting the window to the settle time, or cancels
 * the grace. Tick counts the window down each step. Grace ends early whenever the pilot fires an
 * engine or RCS.
 */
using GarleZa.Core.Bodies;
using GarleZa.Core.Maths;

namespace GarleZa.Core.Sim;

public static class LiftSettleGrace
{
    public const double SpeedMarginFraction = 0.15;
    public const double SpeedMarginMps = 1.0;
    public const double FallTimeFactor = 2.0;
    public const double MinimumSeconds = 2.0;
    public const double SettleSeconds = 1.0;
    public const double MaxSurfaceGravity = 50.0;
    public const double MaxSeconds = 600.0;
    /// <summary>
    /// ImpactAllowance(50, 10000) = sqrt(1,000,000) × 1.15 + 1 = 1151 m/s, the cap Sanitize
    /// applies.
    /// </summary>
    public static readonly double MaxImpactMps = ImpactAllowance(MaxSurfaceGravity, 10000.0);
    public static bool IsActive(VesselState state) => state.LiftGraceSeconds > 0.0;
    /// <summary>
    /// Free-fall speed after dropping the given height, plus 15% and then 1 m/s. With g = 9.81 and
    /// 5 m: sqrt(98.1) ≈ 9.905, × 1.15 ≈ 11.39, + 1 ≈ 12.39 m/s.
    /// </summary>
    public static double ImpactAllowance(double gravity, double metres) =>
        Math.Sqrt(2.0 * gravity * metres) * (1.0 + SpeedMarginFraction) + SpeedMarginMps;
    /// <summary>
    /// If either value is non-positive, NaN or infinite, both become zero, which makes the grace
    /// inactive. Otherwise each value is capped at its maximum.
    /// </summary>
    public static (double Seconds, double ImpactMps) Sanitize(double seconds, double impactMps) =>
        seconds > 0.0 && impactMps > 0.0 && double.IsFinite(seconds) && double.IsFinite(impactMps)
            ? (Math.Min(seconds, MaxSeconds), Math.Min(impactMps, MaxImpactMps))
            : (0.0, 0.0);
    public static void Sanitize(VesselState state)
    {
        (state.LiftGraceSeconds, state.LiftGraceImpactMps) =
            Sanitize(state.LiftGraceSeconds, state.LiftGraceImpactMps);
    }
    /// <summary>
    /// Gives a second limit from gravity at the vessel's current radius, using a fixed 10 km drop.
    /// A radius that is zero or NaN gives 0. Gravity that is not finite or not positive gives 1
    /// m/s.
    /// </summary>
    private static double ImpactCeiling(WorldState world, Vessel vessel)
    {
        double radius = vessel.State.Position.Length;
        if (!(radius > 0.0))
            return 0.0;
        double gravity = world.EffectiveMu(vessel.PrimaryBody) / (radius * radius);
        return gravity > 0.0 && double.IsFinite(gravity) ? ImpactAllowance(gravity, 10000.0) : 1.0;
    }
    public static void Arm(WorldState world, Vessel vessel, double metres)
    {
        // Clearing first means any early return leaves no grace from an earlier lift.
        Clear(vessel.State);
        double r = vessel.State.Position.Length;
        if (world.NoGravityFor(vessel) || r <= 0.0 || metres <= 0.0)
            return;
        double g = world.EffectiveMu(vessel.PrimaryBody) / (r * r);
        if (g <= 0.0 || !double.IsFinite(g)) return;
        // This is the fall time from rest. With g = 9.81 and 5 m, t ≈ 1.01 s, so the window is
        // max(2, 2.02) = 2.02 s.
        double t = Math.Sqrt(2.0 * metres / g);
        (vessel.State.LiftGraceSeconds, vessel.State.LiftGraceImpactMps) =
            Sanitize(Math.Max(MinimumSeconds, FallTimeFactor * t), ImpactAllowance(g, metres));
    }
    public static void Clear(VesselState state)
    {
        state.LiftGraceSeconds = 0.0;
        state.LiftGraceImpactMps = 0.0;
    }
    public static bool Covers(WorldState world, Vessel vessel, double impactSpeed)
    {
        var state = vessel.State;
        if (!IsActive(state)) return false;
        Sanitize(state);
        // The stored allowance cannot exceed what current gravity justifies, even if the vessel
        // has moved since Arm.
        double limit = Math.Min(state.LiftGraceImpactMps, ImpactCeiling(world, vessel));
        // The negated comparison treats a NaN impact speed as too fast.
        if (PilotIsFlying(vessel) || !(impactSpeed <= limit))
        {
            Clear(state);
            return false;
        }
        // An absorbed impact leaves at most one second for the vessel to settle.
        if (state.LiftGraceSeconds > SettleSeconds)
            state.LiftGraceSeconds = SettleSeconds;
        state.Velocity = Vec2D.Zero;
        state.AngularVelocity = 0.0;
        return true;
    }
    public static void Tick(WorldState world, double dt)
    {
        var vessels = world.Vessels;
        for (int i = 0; i < vessels.Count; i++)
        {
            var vessel = vessels[i];
            var state = vessel.State;
            if (!IsActive(state)) continue;
            if (PilotIsFlying(vessel)) { Clear(state); continue; }
            // Sanitizing before the subtraction clears corrupt values instead of counting them
            // down.
            Sanitize(state);
            state.LiftGraceSeconds -= dt;
            if (state.LiftGraceSeconds <= 0.0)
                Clear(state);
        }
    }
    /// <summary>
    /// Counts the pilot as flying if the vessel is thrusting or any RCS nozzle has positive
    /// intensity.
    /// </summary>
    private static bool PilotIsFlying(Vessel vessel)
    {
        if (VesselFuel.IsThrusting(vessel)) return true;
        foreach (var (_, nozzles) in vessel.State.RcsNozzleIntensity)
        {
            for (int i = 0; i < nozzles.Count; i++)
                if (nozzles[i] > 0.0) return true;
        }
        return false;
    }
}
