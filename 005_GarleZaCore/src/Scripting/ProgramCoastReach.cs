using System;
using GarleZa.Core.Bodies;
using GarleZa.Core.Orbit;
using GarleZa.Core.Sim;

namespace GarleZa.Core.Scripting;

/// <summary>
/// The altitudes an unpowered elliptic coast can pass through: its lowest altitude above the
/// highest ground, and its lowest and highest altitude above sea level. A wait whose altitude
/// comparison is false over that whole range can never fire during the coast. Any other path,
/// a thrusting or sail-driven vessel, or an orbit that may leave the body's sphere of influence
/// or approach one of its children gives <see cref="Unknown" />.
/// </summary>
public readonly struct ProgramCoastReach
{
    /// <summary>
    /// Lowest altitudes are negative infinity and the highest is positive infinity, so no Less or
    /// Greater comparison against a finite threshold can keep false.
    /// </summary>
    public static readonly ProgramCoastReach Unknown = new(double.NegativeInfinity, double.NegativeInfinity, double.PositiveInfinity);

    private ProgramCoastReach(double lowestAgl, double lowestAsl, double highestAsl)
    {
        LowestAgl = lowestAgl;
        LowestAsl = lowestAsl;
        HighestAsl = highestAsl;
    }

    public double LowestAgl { get; }
    public double LowestAsl { get; }
    public double HighestAsl { get; }

    public static ProgramCoastReach For(WorldState world, Vessel vessel, bool airHoldsWarp)
    {
        if (world.GravityModel != GravityModel.PatchedConics
            || world.Galaxy.IsInterstellar(vessel.Id)
            || VesselFuel.IsThrusting(vessel)
            || SolarSail.Drives(world, vessel))
        {
            return Unknown;
        }

        var body = vessel.PrimaryBody;

        // The conic must be around the vessel's primary body; a conic around any other body gives
        // Unknown.
        if (!vessel.TryRailsConic(out var orbit, out var conicBody, out _) || !ReferenceEquals(conicBody, body))
        {
            return Unknown;
        }

        // When rails are deferred, no cached child list is passed on.
        string[]? childIds = vessel.RailsDeferred ? null : vessel.Rails?.ApproachableChildIds;
        // A root body has no sphere-of-influence limit. Writing the test as !(apoapsis <
        // SoiRadius) also treats a NaN apoapsis as leaving.
        if (!orbit.IsElliptic
            || (body.Parent != null && !(orbit.ApoapsisRadius < body.SoiRadius))
            || Simulator.CanApproachAnyChild(world, orbit, body, childIds))
        {
            return Unknown;
        }

        double periapsis = orbit.PeriapsisRadius;
        // If air does not hold warp, a periapsis inside the atmosphere makes the path depend on
        // drag. On a gas body, the atmosphere is measured from the highest surface.
        if (!airHoldsWarp && body.AtmosphereTopAltitude > 0d)
        {
            double enterAtmosphere = body.Gas == null ? body.AtmosphereOuterRadius : body.MaxSurfaceRadiusUpperBound + body.AtmosphereTopAltitude;
            if (periapsis < enterAtmosphere)
            {
                return Unknown;
            }
        }

        double lowest = periapsis;
        // When air holds warp over a solid body, the coast is not counted below the atmosphere's
        // outer radius.
        if (airHoldsWarp && body.Gas == null && body.AtmosphereTopAltitude > 0d)
        {
            lowest = Math.Max(lowest, body.AtmosphereOuterRadius);
        }

        double highest = orbit.ApoapsisRadius;
        double maxSurface = body.MaxSurfaceRadiusUpperBound;
        if (body.Gas != null)
        {
            // On a gas body, sea level is taken as the highest surface. That makes both lowest
            // values equal, and leaves the highest unbounded.
            return new ProgramCoastReach(lowest - maxSurface, lowest - maxSurface, double.PositiveInfinity);
        }

        // Above sea level is clamped at zero. For example, a periapsis radius of 590000 over a
        // radius of 600000 gives a floor of 0.
        double floor = Math.Max(0d, lowest - body.Radius);
        double ceiling = Math.Max(0d, highest - body.Radius);
        // Above ground is measured from the highest possible surface, so it is a lower bound over
        // all terrain. For example, 700000 - 606000 gives 94000.
        return new ProgramCoastReach(lowest - maxSurface, floor, ceiling);
    }

    /// <summary>
    /// Whether <paramref name="condition"/> is exactly one comparison between an above-ground or
    /// above-sea-level sensor and a number, and that comparison evaluates to <b>false</b> at every
    /// altitude this coast can reach — whether the comparison is written sensor-first
    /// (<c>RadarAltitude &lt; n</c>) or number-first (<c>n &gt; RadarAltitude</c>). Any other
    /// condition returns false.
    /// </summary>
    public bool KeepsFalse(CompiledProgramExpression? condition)
    {
        if (condition is null)
        {
            return false;
        }

        var instructions = condition.InstructionArray;
        // A single comparison compiles to exactly three instructions: two operands, then the
        // comparison.
        if (instructions.Length != 3)
        {
            return false;
        }

        var comparison = instructions[2].Opcode;
        ProgramSensorKind sensor;
        double threshold;
        if (instructions[0].Opcode == ExpressionOpcode.Sensor && instructions[1].Opcode == ExpressionOpcode.Number)
        {
            sensor = instructions[0].Sensor;
            threshold = instructions[1].Number;
        }
        else if (instructions[0].Opcode == ExpressionOpcode.Number && instructions[1].Opcode == ExpressionOpcode.Sensor)
        {
            // A comparison's mirror holds of the threshold against the sensor exactly when the
            // original holds of the sensor against the threshold.
            sensor = instructions[1].Sensor;
            threshold = instructions[0].Number;
            comparison = Mirrored(comparison);
        }
        else
        {
            return false;
        }

        double lowest;
        double highest;
        switch (sensor)
        {
            case ProgramSensorKind.AltitudeAgl:
                lowest = LowestAgl;
                // Above-ground altitude has no upper bound here, so a Greater comparison on it
                // never keeps false.
                highest = double.PositiveInfinity;
                break;
            case ProgramSensorKind.AltitudeAsl:
                lowest = LowestAsl;
                highest = HighestAsl;
                break;
            default:
                return false;
        }

        // Less stays false only if even the lowest altitude reaches the threshold, and LessOrEqual
        // only if it is strictly above. With a lowest altitude of 70000, "< 70000" keeps false but
        // "<= 70000" does not. Equal never counts.
        return comparison switch
        {
            ExpressionOpcode.Less => lowest >= threshold,
            ExpressionOpcode.LessOrEqual => lowest > threshold,
            ExpressionOpcode.Greater => highest <= threshold,
            ExpressionOpcode.GreaterOrEqual => highest < threshold,
            _ => false,
        };
    }

    /// <summary>
    /// The comparison that holds over exactly the same states with its operands swapped:
    /// <c>a &lt; b</c> ⟺ <c>b &gt; a</c>, <c>a ≤ b</c> ⟺ <c>b ≥ a</c>, and equality is symmetric.
    /// </summary>
    private static ExpressionOpcode Mirrored(ExpressionOpcode comparison) => comparison switch
    {
        ExpressionOpcode.Less => ExpressionOpcode.Greater,
        ExpressionOpcode.LessOrEqual => ExpressionOpcode.GreaterOrEqual,
        ExpressionOpcode.Greater => ExpressionOpcode.Less,
        ExpressionOpcode.GreaterOrEqual => ExpressionOpcode.LessOrEqual,
        _ => comparison,
    };
}
