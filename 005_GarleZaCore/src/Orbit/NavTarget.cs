using GarleZa.Core.Bodies;
using GarleZa.Core.Galaxy;
using GarleZa.Core.Maths;
using GarleZa.Core.Sim;

namespace GarleZa.Core.Orbit;

/// <summary>
/// A navigation target: its position and state relative to a query frame at an arbitrary time
/// <i>t</i>. A <see cref="VesselNavTarget"/> addresses a craft through its own primary's orbit; a
/// <see cref="BodyNavTarget"/> reads the <see cref="CelestialBody"/> state directly. The query
/// frame is passed in, never captured.
/// </summary>
public abstract class NavTarget
{
    /// <summary>The catalogue body id, or the target vessel's id.</summary>
    public abstract string TargetId { get; }

    public abstract bool IsBody { get; }

    /// <summary>Farthest the vessel may get to still "have the target".</summary>
    public abstract double InterceptRadius { get; }

    public abstract Vec2D PositionInFrame(CelestialBody frame, double t);

    public abstract OrbitState StateInFrame(CelestialBody frame, double t);

    public static NavTarget Body(CelestialBody body) => new BodyNavTarget(body);

    /// <summary>
    /// Without a clock ratio, the captured state is used unscaled.
    /// </summary>
    public static NavTarget Vessel(Vessel vessel, double currentEvalTime, GravityParameters gravity = default) =>
        new VesselNavTarget(vessel, currentEvalTime, gravity, clockRatio: 1.0);

    /// <summary>
    /// As the overload above, but with the target's captured velocity and orbit scaled by
    /// <paramref name="clockRatio"/>.
    /// </summary>
    public static NavTarget Vessel(Vessel vessel, double sampleEvalTime, GravityParameters gravity, double clockRatio) =>
        new VesselNavTarget(vessel, sampleEvalTime, gravity, clockRatio);
}

/// <summary>
/// The orbit a target vessel was captured on.
/// </summary>
public interface IVesselNavTargetMarker
{
    /// <summary>The captured orbit, or <c>null</c> when there is no conic.</summary>
    KeplerianElements OrbitElements { get; }

    /// <summary>The body the <see cref="OrbitElements"/> are wound around.</summary>
    CelestialBody OrbitPrimary { get; }

    /// <summary>The evaluation time at which the orbit was captured.</summary>
    double OrbitEpoch { get; }

    /// <summary>The clock ratio the orbit was captured with; 1.0 unless an implementation says otherwise.</summary>
    double ClockRatio => 1.0;
}

internal sealed class BodyNavTarget : NavTarget, IBodyNavTargetMarker
{
    public BodyNavTarget(CelestialBody body) => Body = body;

    public CelestialBody Body { get; }
    public override string TargetId => Body.Id;
    public override bool IsBody => true;
    /// <summary>
    /// A body counts as held anywhere inside its sphere of influence.
    /// </summary>
    public override double InterceptRadius => Body.SoiRadius;

    public override Vec2D PositionInFrame(CelestialBody frame, double t)
    {
        KeplerianElements declared = Body.ForecastOrbit;
        // The body's forecast orbit is used only when no BodyForecast is current and the frame is
        // the body's own parent. Otherwise both absolute positions are differenced.
        if (BodyForecast.Current is null && declared is not null && ReferenceEquals(Body.Parent, frame))
            return OrbitSolver.StateAtTime(declared, t).Position;
        return Body.PositionAtTime(t, null) - frame.PositionAtTime(t, null);
    }

    public override OrbitState StateInFrame(CelestialBody frame, double t)
    {
        KeplerianElements declared = Body.ForecastOrbit;
        if (BodyForecast.Current is null && declared is not null && ReferenceEquals(Body.Parent, frame))
            return OrbitSolver.StateAtTime(declared, t);
        OrbitState body = Body.StateAtTime(t, null);
        OrbitState over = frame.StateAtTime(t, null);
        return new OrbitState(body.Position - over.Position, body.Velocity - over.Velocity);
    }
}

/// <summary>
/// A target vessel captured at an evaluation time: its orbit about its primary, or a straight-line
/// coast from its captured state when it has no conic. Velocity and orbit are scaled by
/// <see cref="ClockRatio"/>.
/// </summary>
internal sealed class VesselNavTarget : NavTarget, IVesselNavTargetMarker
{
    /// <summary>
    /// A target vessel counts as reached within 200 m.
    /// </summary>
    private const double RendezvousDistance = 200.0;

    public VesselNavTarget(Vessel vessel, double currentEvalTime, GravityParameters gravity, double clockRatio)
    {
        TargetId = vessel.Id;
        _primary = vessel.PrimaryBody;
        // When no orbit can be built from the state, this is null and the target coasts in a
        // straight line.
        _elements = OrbitSolver.FromStateVector(vessel.State.Position, vessel.State.Velocity, gravity.Mu(_primary))
            ?.TimeScaled(clockRatio);
        // Only the velocity is scaled; position is as captured.
        _epochState = new OrbitState(vessel.State.Position, vessel.State.Velocity * clockRatio);
        _epoch = currentEvalTime;
        ClockRatio = clockRatio;
    }

    private readonly CelestialBody _primary;
    private readonly KeplerianElements _elements;
    private readonly OrbitState _epochState;
    private readonly double _epoch;

    public double ClockRatio { get; }

    public override string TargetId { get; }
    public override bool IsBody => false;
    /// <summary>Distance within which the target vessel counts as reached.</summary>
    public override double InterceptRadius => RendezvousDistance;
    public KeplerianElements OrbitElements => _elements;
    public CelestialBody OrbitPrimary => _primary;
    public double OrbitEpoch => _epoch;

    public override Vec2D PositionInFrame(CelestialBody frame, double t)
    {
        Vec2D local = EvaluateLocal(t);
        // In the target's own primary frame, the local state is returned unchanged.
        if (ReferenceEquals(_primary, frame))
            return local;
        Vec2D target = _primary.PositionAtTime(t, null);
        Vec2D over = frame.PositionAtTime(t, null);
        return new Vec2D(local.X + target.X - over.X, local.Y + target.Y - over.Y);
    }

    public override OrbitState StateInFrame(CelestialBody frame, double t)
    {
        OrbitState local = EvaluateLocalState(t);
        if (ReferenceEquals(_primary, frame))
            return local;
        OrbitState target = _primary.StateAtTime(t, null);
        OrbitState over = frame.StateAtTime(t, null);
        return new OrbitState(new Vec2D(
            local.Position.X + target.Position.X - over.Position.X,
            local.Position.Y + target.Position.Y - over.Position.Y),
            local.Velocity + target.Velocity - over.Velocity);
    }

    private OrbitState EvaluateLocalState(double t)
    {
        if (_elements is null)
            return new OrbitState(_epochState.Position + (_epochState.Velocity * (t - _epoch)), _epochState.Velocity);
        // The orbit is evaluated at time since capture, not at absolute evaluation time.
        return OrbitSolver.StateAtTime(_elements, t - _epoch);
    }

    private Vec2D EvaluateLocal(double t)
    {
        if (_elements is null)
            return _epochState.Position + (_epochState.Velocity * (t - _epoch));
        return OrbitSolver.StateAtTime(_elements, t - _epoch).Position;
    }
}

public static class NavTargetDirection
{
    // Under half a metre the craft and the target count as the same position.
    private const double MinSeparationMetres = 0.5;

    /// <returns>The world-space vector from the active vessel to the selected target, or
    /// <c>null</c> when none is selected or the craft and the target are the same position.</returns>
    public static Vec2D? Of(WorldState world)
    {
        // Returns before ActiveVessel is read when there are no vessels.
        if (world.Vessels.Count == 0)
            return null;
        return Of(world, world.ActiveVessel,
            world.NavTargetVesselId, world.NavTargetBodyId, world.Navigation.LagrangeTarget);
    }

    /// <summary>
    /// The vector from <paramref name="vessel"/> to the given target at the current evaluation
    /// time. A Lagrange point is used when it resolves; a stellar target is measured in light years;
    /// a vessel or body target in a different primary is bridged through the two primaries'
    /// positions.
    /// </summary>
    public static Vec2D? Of(WorldState world, Vessel vessel, string targetVesselId, string targetBodyId,
        LagrangeTarget targetPoint = null)
    {
        double time = world.EvalTime;
        // A Lagrange point that fails to resolve falls through to the stellar, vessel and body
        // targets. One that resolves returns even when it is too close, giving null.
        if (targetPoint is not null && targetPoint.TryRelativeState(world, vessel, out OrbitState pointRelative))
            return pointRelative.Position.Length >= MinSeparationMetres ? pointRelative.Position : null;

        // Interstellar target: compare galactic positions in light years. A craft already in
        // interstellar flight uses its own galactic state; otherwise its position is taken from the
        // current system and the target from the departure window toward the destination.
        if (world.StellarTarget is { } stellar)
        {
            // An uncatalogued destination system yields no direction.
            StarSystemDef destination = Galaxy.GalacticCatalog.Default.TryById(stellar.StarSystemId);
            if (destination is null)
                return null;
            InterstellarVesselState flight = world.Galaxy.StateFor(vessel.Id);
            Vec2D craft;
            Vec2D target;
            if (flight is not null)
            {
                // Galactic flight is sampled at the simulation time, not the evaluation time.
                craft = flight.PositionAt(world.SimTime);
                target = destination.PositionLightYears;
            }
            else
            {
                // An unknown current system falls back to Sol's galactic position.
                StarSystemDef local = Galaxy.GalacticCatalog.Default.TryById(world.Galaxy.CurrentSystemId)
                                      ?? Galaxy.GalacticCatalog.Default.Sol;
                Vec2D sun = world.SolarSystem.Sun.PositionAtTime(time, world.BodyMotion);
                Vec2D pilot = vessel.PrimaryBody.PositionAtTime(time, world.BodyMotion);
                // Converts metres from the local sun into light years (9.4607304725808e15 m each)
                // and adds the result to the system's galactic position. For example, 1.496e11 m
                // gives about 1.58e-5 ly.
                craft = local.PositionLightYears + (pilot + vessel.State.Position - sun) / 9.4607304725808e15;
                if (!StellarDepartureWindow.TryPosition(
                        local.PositionLightYears, destination.PositionLightYears,
                        StellarSoiBoundary.RadiusLightYears(local), out target))
                    return null;
            }

            Vec2D stellarDirection = target - craft;
            // The light-year difference is turned back into metres so the same 0.5 m threshold
            // applies.
            return stellarDirection.Length * 9.4607304725808e15 < MinSeparationMetres
                ? null
                : stellarDirection;
        }

        Vec2D? targetPosition = null;
        // A target vessel id outranks a target body id.
        if (targetVesselId != null)
        {
            string id = targetVesselId;
            // A pilot in interstellar flight resolves the target vessel in the galactic frame.
            if (world.Galaxy.IsInterstellar(vessel.Id))
            {
                if (!InterstellarFlightResolver.TryRelativeTarget(
                        world, vessel, id, out Vec2D interstellarRelative, out _, out _))
                    return null;
                return interstellarRelative.Length >= MinSeparationMetres ? interstellarRelative : null;
            }

            Vessel target = world.ById(id);
            // A missing target or the pilot itself yields no direction.
            if (target is null || target.Id == vessel.Id)
                return null;
            // Craft sharing a primary compare directly; otherwise bridge by the primaries' positions.
            targetPosition = ReferenceEquals(target.PrimaryBody, vessel.PrimaryBody)
                ? target.State.Position
                : target.State.Position + target.PrimaryBody.PositionAtTime(time, world.BodyMotion)
                  - vessel.PrimaryBody.PositionAtTime(time, world.BodyMotion);
        }
        else if (targetBodyId != null)
        {
            string id = targetBodyId;
            CelestialBody body = world.SolarSystem.TryById(id);
            if (body is null)
                return null;
            // When the body is the vessel's own primary, it sits at the frame origin, so the
            // direction is minus the vessel's position.
            targetPosition = ReferenceEquals(body, vessel.PrimaryBody)
                ? Vec2D.Zero
                : body.PositionAtTime(time, world.BodyMotion) - vessel.PrimaryBody.PositionAtTime(time, world.BodyMotion);
        }

        if (targetPosition is not { } target2)
            return null;
        Vec2D direction = target2 - vessel.State.Position;
        return direction.Length < MinSeparationMetres ? null : direction;
    }
}
