using System.Collections.Generic;
using GarleZa.Core.Bodies;
using GarleZa.Core.Maths;

namespace GarleZa.Core.Sim;

/// <summary>
/// Decides whether an afloat vessel has stopped drifting, and holds it still once it has.
///
/// A frozen vessel records the height of the wave it came to rest on, and
/// <see cref="RenderHeaveMetres"/> lifts it again by how far that wave has since moved, so a
/// held boat still rides the sea.
/// </summary>
public static class FloatingRest
{
    /// <summary>
    /// Extra distance, in metres, beyond both vessels' bounding radii within which an awake vessel
    /// counts as a neighbour of a frozen one.
    /// </summary>
    public const double NeighbourMarginMetres = 2.0;

    /// <summary>
    /// The lowest spin rate, in rad/s, that still counts as quiet, whatever the waves do.
    /// </summary>
    public const double MaxQuietSpinRadPerSec = 1.0;

    /// <summary>
    /// Extra heading allowance, in radians, that lets a held vessel rock on the waves and still
    /// count as held.
    /// </summary>
    public const double RockingAllowanceRadians = 0.35;

    /// <summary>
    /// How close, in radians, a floating craft's heading must be to its mean heading over the
    /// dwell before it may freeze.
    /// </summary>
    public const double LevelHeadingRadians = 0.05;

    /// <summary>
    /// How long a floating craft may take to come level before it is anchored anyway. A boat
    /// with no thrust and no electricity cannot right itself at all, so without this it would
    /// never settle.
    /// </summary>
    public const double LevelWaitSeconds = 8.0;

    /// <summary>
    /// The lowest mean share of the craft's mass the water may hold for it to freeze.
    /// </summary>
    public const double MinMeanSupportedFraction = 0.8;

    /// <summary>
    /// The highest mean share of the craft's mass the water may hold for it to freeze.
    /// </summary>
    public const double MaxMeanSupportedFraction = 1.2;

    /// <summary>
    /// How far the supported share now may differ from its mean for the craft to freeze.
    /// </summary>
    public const double FreezeFractionTolerance = 0.15;

    /// <summary>
    /// The base drift, in metres, a held floating craft may show.
    /// </summary>
    public const double BaseDriftMetres = 0.05;

    /// <summary>
    /// How long a vessel must wait out on this water before it may settle: at least one of the
    /// sea's longest wave periods.
    /// </summary>
    /// <param name="water">The body the vessel floats on.</param>
    /// <param name="baseSeconds">
    /// The dwell applied absent any swell; the result is never shorter than it.
    /// </param>
    /// <returns>The dwell for this body's sea, in seconds.</returns>
    public static double DwellSeconds(Water water, double baseSeconds)
    {
        // Example: a 3 s base on a sea whose longest wave period is 7 s gives a 7 s dwell, so the
        // craft is watched through at least one full swell before it may settle.
        return System.Math.Max(baseSeconds, water.LongestWavePeriodSeconds);
    }

    public static bool IsAfloat(Vessel vessel)
    {
        return WaterDisplacement.HasMovingSurfaceContact(vessel);
    }

    public static bool IsQuiet(WorldState world, Vessel vessel)
    {
        return IsQuiet(world, vessel, out _);
    }

    /// <summary>
    /// Whether nothing about this craft would change if it were held where it is – including that
    /// nothing on it is moving of its own accord.
    /// </summary>
    /// <param name="world">The running world.</param>
    /// <param name="vessel">The vessel to test.</param>
    /// <param name="supportedFraction">
    /// Receives how much of the craft's mass the water is holding, ready for
    /// <see cref="MayFreeze"/>. Left as NaN unless the craft passes every check.
    /// </param>
    /// <returns>Whether the craft will stay where it is on its own.</returns>
    public static bool IsQuiet(WorldState world, Vessel vessel, out double supportedFraction)
    {
        // NaN means "not measured", so a caller cannot mistake a failed check for a real share.
        supportedFraction = double.NaN;

        var water = vessel.PrimaryBody.Water;
        if (water == null)
        {
            return false;
        }

        VesselState state = vessel.State;
        if (!WaterDisplacement.IsNearWater(vessel))
        {
            return false;
        }

        double maxSpeed = MaxQuietSpeed(water);
        // Squared lengths are compared to avoid a square root. This relies on maxSpeed never being
        // negative.
        if (state.Velocity.LengthSquared > maxSpeed * maxSpeed)
        {
            return false;
        }

        // A vessel under its own power has not picked a place.
        if (VesselFuel.IsThrusting(vessel))
        {
            return false;
        }

        // Driven wheels are its own power too.
        if (state.WheelDriving)
        {
            return false;
        }

        // Drilling is mechanical work too.
        if (state.DiggingDrillIds.Count > 0)
        {
            return false;
        }

        if (vessel.HasDeployableInMotion)
        {
            return false;
        }

        if (vessel.HasCargoBayInMotion)
        {
            return false;
        }

        if (vessel.HasJointServoInMotion)
        {
            return false;
        }

        // Any joint still turning means the craft is not at rest.
        foreach (KeyValuePair<string, double> spin in state.JointAngularVelocity)
        {
            if (System.Math.Abs(spin.Value) > 0.05)
            {
                return false;
            }
        }

        double maxSpin = MaxQuietSpin(water);
        if (System.Math.Abs(state.AngularVelocity) > maxSpin)
        {
            return false;
        }

        // Taken last, because the submergence survey is the costliest check.
        WaterDisplacement.Result displacement = WaterDisplacement.Measure(vessel, world.EvalTime);
        if (!IsCarriedByWater(vessel, displacement))
        {
            return false;
        }

        double liveMass = VesselFuel.LiveMass(vessel);
        // This guards the division below against zero or negative mass.
        if (liveMass <= 0.0)
        {
            return false;
        }

        supportedFraction = displacement.DisplacedMass / liveMass;
        return true;
    }

    /// <summary>
    /// How fast a vessel may be moving and still count as settled: a small fixed allowance plus
    /// twice the speed at which the wave surface moves.
    /// </summary>
    public static double MaxQuietSpeed(Water water)
    {
        // Example: waves moving at 0.5 m/s allow 0.2 + 1.0 = 1.2 m/s.
        return 0.2 + 2.0 * water.WaveSurfaceSpeed;
    }

    /// <summary>
    /// How fast a craft may be turning and still count as still: at least
    /// <see cref="MaxQuietSpinRadPerSec"/>, more on a sea whose surface tilts quickly.
    /// </summary>
    public static double MaxQuietSpin(Water water)
    {
        // Example: a tilt rate of 0.3 gives 1.25 rad/s. A tilt rate of 0.1 gives 0.45, so the 1.0
        // floor applies.
        return System.Math.Max(MaxQuietSpinRadPerSec, 0.05 + 4.0 * water.WaveTiltRate);
    }

    /// <summary>
    /// Whether a craft is carried by the water it is resting in.
    /// </summary>
    /// <remarks>
    /// A craft that is not submerged counts as carried; a submerged one only while its deepest
    /// point lies less than twice its bounding radius below the surface.
    /// </remarks>
    internal static bool IsCarriedByWater(Vessel vessel, WaterDisplacement.Result displacement)
    {
        if (!displacement.IsSubmerged)
        {
            return true;
        }

        // Example: a bounding radius of 5 m lets a submerged craft count as carried while its
        // deepest point is above 10 m.
        double bottomDepthAllowance = 2.0 * VesselCollisionGeometry.BoundingRadius(vessel);
        return displacement.MaximumDepth < bottomDepthAllowance;
    }

    /// <summary>
    /// Where the craft must still be, within which it counts as having stayed.
    /// </summary>
    /// <remarks>
    /// The radial allowance grows with the sea's wave envelope and the heading allowance with its
    /// steepest slope and <see cref="RockingAllowanceRadians"/>; sideways drift is not limited.
    /// </remarks>
    public static PoseTolerance Tolerance(Water water, double baseMetres, double baseRadians)
    {
        // Example: a 0.5 m envelope with a 0.05 m base allows 1.05 m of radial drift.
        double wave = 2.0 * water.WaveEnvelopeMetres;
        return new PoseTolerance(
            RadialMetres: baseMetres + wave,
            TangentialMetres: double.PositiveInfinity,
            HeadingRadians: baseRadians + 2.0 * water.WaveMaxSlopeRadians + RockingAllowanceRadians);
    }

    /// <summary>
    /// Whether a quiet floating craft may be frozen now.
    /// </summary>
    /// <param name="angle">The craft's heading now, in radians.</param>
    /// <param name="meanAngle">The craft's heading averaged over the dwell, in radians.</param>
    /// <param name="supportedFraction">The share of the craft's mass the water holds now.</param>
    /// <param name="meanSupportedFraction">That share averaged over the dwell.</param>
    /// <param name="dwellSeconds">How long the craft has been quiet, in seconds.</param>
    /// <param name="requiredSeconds">How long the vessel must have been quiet before it may settle at all.</param>
    public static bool MayFreeze(
        double angle,
        double meanAngle,
        double supportedFraction,
        double meanSupportedFraction,
        double dwellSeconds,
        double requiredSeconds)
    {
        // The supported-share band is tested before the timeout, so a craft that is sinking or
        // being lifted never freezes, however long it has waited.
        if (meanSupportedFraction < MinMeanSupportedFraction || meanSupportedFraction > MaxMeanSupportedFraction)
        {
            return false;
        }

        // A craft that cannot come level is anchored anyway once the dwell passes the required
        // time plus LevelWaitSeconds. For example, 6 s required means it freezes at 14 s whatever
        // its heading.
        if (dwellSeconds >= requiredSeconds + LevelWaitSeconds)
        {
            return true;
        }

        // WrapPi keeps headings on either side of ±π close together, so they are not read as
        // nearly a full turn apart.
        return System.Math.Abs(Angles.WrapPi(angle - meanAngle)) <= LevelHeadingRadians
            && System.Math.Abs(supportedFraction - meanSupportedFraction) <= FreezeFractionTolerance;
    }

    /// <summary>
    /// Whether a vessel is still sitting where it was frozen, within
    /// <see cref="PoseTolerance"/>.
    /// </summary>
    /// <param name="anchorPosition">The position the vessel was anchored at, in metres.</param>
    /// <param name="anchorAngle">The heading the vessel was anchored at, in radians.</param>
    /// <param name="position">Its position now, in metres.</param>
    /// <param name="angle">Its heading now, in radians.</param>
    /// <param name="tolerance">Where it counts as having stayed, from <see cref="Tolerance"/>.</param>
    public static bool HeldWithin(
        Vec2D anchorPosition,
        double anchorAngle,
        Vec2D position,
        double angle,
        PoseTolerance tolerance)
    {
        Vec2D offset = position - anchorPosition;
        // The distance is taken from the body's centre, not from the offset, because radial means
        // away from the body.
        double distance = anchorPosition.Length;

        double radial, tangential;
        // A non-finite anchor would make the outward direction NaN, so it falls back to the same
        // axis case.
        if (distance <= 1e-9 || !double.IsFinite(distance))
        {
            // At the axis there is no radial direction, so nothing is radial.
            radial = offset.Length;
            tangential = 0.0;
        }
        else
        {
            Vec2D outward = anchorPosition / distance;
            // Example: an anchor at (0, 100) and a position at (0, 100.3) give radial 0.3 and
            // tangential 0. Tangential is the signed sideways part, and Tolerance leaves it
            // unlimited.
            radial = offset.X * outward.X + offset.Y * outward.Y;
            tangential = offset.X * outward.Y - offset.Y * outward.X;
        }

        if (System.Math.Abs(radial) > tolerance.RadialMetres)
        {
            return false;
        }

        if (System.Math.Abs(tangential) > tolerance.TangentialMetres)
        {
            return false;
        }

        return System.Math.Abs(Angles.WrapPi(angle - anchorAngle)) <= tolerance.HeadingRadians;
    }

    /// <summary>
    /// The rest wave height recorded for a vessel held on the ground rather than afloat.
    /// </summary>
    internal const double GroundedReference = double.PositiveInfinity;

    /// <summary>
    /// Records that a vessel rests on the ground, so <see cref="RenderHeaveMetres"/> never lifts it.
    /// </summary>
    public static void MarkGrounded(Vessel vessel)
    {
        vessel.RestWaveHeightMetres = double.PositiveInfinity;
    }

    /// <summary>
    /// Records where on the surface a vessel came to rest, which <see cref="RenderHeaveMetres"/>
    /// measures the wave's later height against.
    /// </summary>
    /// <param name="vessel">The vessel just held at rest.</param>
    /// <param name="evalTime">The evaluation clock, which is what the water animates by.</param>
    /// <param name="afloat">Whether the water is meant to lift it afterwards.</param>
    public static void MarkFrozen(Vessel vessel, double evalTime, bool afloat)
    {
        // NaN marks "no wave recorded", which RenderHeaveMetres turns into zero lift. Infinity is
        // kept for grounded craft.
        vessel.RestWaveHeightMetres = afloat ? WaveHeightUnder(vessel, evalTime) : System.Double.NaN;
    }

    /// <summary>
    /// How far the held deck moves with the sea, in metres.
    /// </summary>
    /// <remarks>
    /// Zero for a vessel that is awake, grounded or has no recorded wave, on a body without waves,
    /// and while an awake vessel is close by.
    /// </remarks>
    public static double RenderHeaveMetres(WorldState world, Vessel vessel)
    {
        // A craft suspended by warp is held as well, so it still heaves with the waves.
        if (!vessel.Sleeping && !vessel.SuspendedByWarp)
        {
            return 0.0;
        }

        // No recorded wave, or held on the ground: nothing to lift.
        double restWave = vessel.RestWaveHeightMetres;
        if (double.IsNaN(restWave) || restWave == double.PositiveInfinity)
        {
            return 0.0;
        }

        CelestialBody body = vessel.PrimaryBody;
        Water water = body.Water;
        // The negated comparison also rejects a NaN amplitude.
        if (water == null || !(water.WaveAmplitudeMetres > 0.0))
        {
            return 0.0;
        }

        // Lifting it could push into an awake vessel close by.
        if (HasAwakeNeighbour(world, vessel))
        {
            return 0.0;
        }

        // Heave is measured from the wave height at freezing, so it is zero at that moment and the
        // craft does not jump when frozen.
        double heave = WaveHeightUnder(vessel, world.EvalTime) - restWave;

        // A non-finite wave sample yields no lift rather than carrying NaN into rendering.
        return double.IsFinite(heave) ? heave : 0.0;
    }

    /// <summary>
    /// The sea's wave height at the bearing a vessel is sitting at.
    /// </summary>
    private static double WaveHeightUnder(Vessel vessel, double evalTime)
    {
        var body = vessel.PrimaryBody;
        var water = body.Water;
        if (water == null)
        {
            return 0.0;
        }

        Vec2D position = vessel.State.Position;
        // The bearing is taken around the body's centre, and the wave is sampled at sea-level
        // radius, not at the craft's height.
        double bearing = System.Math.Atan2(position.Y, position.X);
        return water.WaveHeightAt(bearing, body.Radius + water.SeaLevel, evalTime);
    }

    /// <summary>
    /// Whether any awake vessel on the same body is within both vessels' bounding radii plus
    /// <see cref="NeighbourMarginMetres"/>.
    /// </summary>
    private static bool HasAwakeNeighbour(WorldState world, Vessel vessel)
    {
        // This vessel's own radius and the margin are added once outside the loop. Each neighbour
        // adds its own radius.
        double contactMargin = VesselCollisionGeometry.BoundingRadius(vessel) + NeighbourMarginMetres;
        var vessels = world.Vessels;
        for (int i = 0; i < vessels.Count; i++)
        {
            var neighbour = vessels[i];
            // Bodies are compared as instances, not by name.
            if (ReferenceEquals(neighbour, vessel)
                || neighbour.Sleeping
                || neighbour.SuspendedByWarp
                || !ReferenceEquals(neighbour.PrimaryBody, vessel.PrimaryBody))
            {
                continue;
            }

            double reach = contactMargin + VesselCollisionGeometry.BoundingRadius(neighbour);
            Vec2D delta = neighbour.State.Position - vessel.State.Position;
            if (delta.LengthSquared <= reach * reach)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// How far a floating craft may have drifted and still count as at rest, broken into the
    /// radial and sideways parts of the drift and the change of heading.
    /// </summary>
    public readonly record struct PoseTolerance(
        double RadialMetres,
        double TangentialMetres,
        double HeadingRadians);
}
