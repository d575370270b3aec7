using System;
using GarleZa.Core.Bodies;
using GarleZa.Core.Maths;
using GarleZa.Core.Orbit;
using GarleZa.Core.Sim;

namespace GarleZa.Core.Scripting;

// One precondition on a step: fire when the condition is met. Steps advance in order; there is no restart without a block.
public sealed class ProgramTrigger
{
    /// <summary>
    /// AND chains allow at most two conditions. An operand that already has its own And is
    /// rejected.
    /// </summary>
    public ProgramTrigger(TriggerKind kind, double value = 0, string bodyId = null, string role = null,
        ProgramTrigger and = null)
    {
        Kind = kind;
        Value = value;
        BodyId = bodyId;
        Role = role;
        if (and?.And != null)
            throw new ArgumentException("trigger AND chains are limited to one extra condition");
        And = and;
    }

    public TriggerKind Kind { get; }
    public double Value { get; }
    public string BodyId { get; }
    public string Role { get; }
    /// Two operands with fail-fast AND. No OR kind exists, so the menu cannot recurse into an expression tree.
    public ProgramTrigger And { get; }
    /// <summary>
    /// Lets the caller skip FillApsides or FillFuel when neither condition reads those values.
    /// </summary>
    public bool NeedsApsides => Kind is TriggerKind.ApoapsisAbove or TriggerKind.ApoapsisBelow or TriggerKind.PeriapsisAbove or TriggerKind.PeriapsisBelow
        || (And?.NeedsApsides ?? false);
    public bool NeedsFuel => Kind is TriggerKind.FuelFractionBelow or TriggerKind.EnginesFlamedOut || (And?.NeedsFuel ?? false);

    /// <summary>
    /// And is only evaluated when this condition holds. OwnIsMet is enough for it because the chain
    /// depth is one.
    /// </summary>
    public bool IsMet(in TriggerContext ctx) => OwnIsMet(in ctx) && (And?.OwnIsMet(in ctx) ?? true);

    /// <summary>
    /// Above and Below compare inclusively, so a value exactly at the threshold satisfies both.
    /// Unknown kinds never fire.
    /// </summary>
    private bool OwnIsMet(in TriggerContext ctx) => Kind switch
    {
        TriggerKind.Always => true,
        TriggerKind.PhaseElapsed => ctx.PhaseElapsed >= Value,
        TriggerKind.MissionElapsed => ctx.MissionElapsed >= Value,
        TriggerKind.AltitudeAbove => ctx.Altitude >= Value,
        TriggerKind.AltitudeBelow => ctx.Altitude <= Value,
        TriggerKind.VerticalSpeedAbove => ctx.VerticalSpeed >= Value,
        TriggerKind.VerticalSpeedBelow => ctx.VerticalSpeed <= Value,
        TriggerKind.SpeedAbove => ctx.Speed >= Value,
        TriggerKind.SpeedBelow => ctx.Speed <= Value,
        TriggerKind.ApoapsisAbove => ctx.ApoapsisAltitude >= Value,
        TriggerKind.ApoapsisBelow => ctx.ApoapsisAltitude <= Value,
        TriggerKind.PeriapsisAbove => ctx.PeriapsisAltitude >= Value,
        TriggerKind.PeriapsisBelow => ctx.PeriapsisAltitude <= Value,
        TriggerKind.FuelFractionBelow => ctx.FuelFraction <= Value,
        TriggerKind.EnginesFlamedOut => ctx.EnginesFlamedOut,
        TriggerKind.SeparatorFired => ctx.SeparatorFired(Role),
        TriggerKind.InAtmosphere => ctx.InAtmosphere,
        TriggerKind.NotInAtmosphere => !ctx.InAtmosphere,
        TriggerKind.PrimaryBodyIs => string.Equals(ctx.PrimaryBodyId, BodyId, StringComparison.Ordinal),
        TriggerKind.Landed => ctx.Landed,
        TriggerKind.Splashed => ctx.Splashed,
        TriggerKind.DynamicPressureAbove => ctx.DynamicPressure >= Value,
        TriggerKind.DynamicPressureBelow => ctx.DynamicPressure <= Value,
        _ => false,
    };

    /// Best-effort remaining game seconds until this fires, for the planned-maneuver indicators. Handles the forecastable countdowns; infinity otherwise.
    public double EstimateSecondsToFire(in TriggerContext ctx)
    {
        // A met condition is 0 s away. Altitude waits extrapolate linearly and only when moving
        // toward the threshold faster than 0.1. For example, altitude 1000, target 1500 and
        // vertical speed 50 give 10 s.
        double own = OwnIsMet(in ctx) ? 0
            : Kind switch
            {
                TriggerKind.PhaseElapsed => Math.Max(0, Value - ctx.PhaseElapsed),
                TriggerKind.MissionElapsed => Math.Max(0, Value - ctx.MissionElapsed),
                TriggerKind.AltitudeAbove when ctx.VerticalSpeed > 0.1 => Math.Max(0, (Value - ctx.Altitude) / ctx.VerticalSpeed),
                TriggerKind.AltitudeBelow when ctx.VerticalSpeed < -0.1 => Math.Max(0, (ctx.Altitude - Value) / -ctx.VerticalSpeed),
                _ => double.PositiveInfinity,
            };
        // Both conditions must hold, so the later estimate wins. If either is infinite, the whole
        // result is infinite.
        double rest = And?.EstimateSecondsToFire(in ctx) ?? double.PositiveInfinity;
        return And != null ? Math.Max(own, rest) : own;
    }
}

/// The readouts as of one tick. Kinematics describe the navigation frame; apsides come from the patched elements. Program role masks are named readouts: mechanical firing remains on the stack.
public struct TriggerContext
{
    public double MissionElapsed, PhaseElapsed;
    public double Altitude, AltitudeAsl, VerticalSpeed, HorizontalSpeed, Pitch, VelocityPitch, Speed;
    public double DynamicPressure, StaticPressure, AirDensity;
    public double ApoapsisAltitude, PeriapsisAltitude, TimeToApoapsis, TimeToPeriapsis;
    public double Eccentricity, OrbitalPeriod, TrueAnomaly, PeriapsisAngle, SemiMajorAxis;
    public VesselBurnBudget BurnBudget;
    public double HeatFraction;
    public bool Connected;
    public bool TargetTransmits;
    public double TargetTransmitValue;
    public double TargetTransmitAge;
    public double TargetTransmitDistance;
    public double TargetTransmitAngle;
    public bool HasOrbit, OrbitIsElliptic;
    public double FuelFraction;
    public bool EnginesFlamedOut, InAtmosphere, Landed, Splashed;
    public string PrimaryBodyId;
    /// Program-role evaluation readouts; these bits never order a mechanical firing.
    public uint SeparatorFiredRoleMask;
    public bool AnySeparatorFired;
    /// Supplies this snapshot's logical roles without giving named separators any role-specific wire behavior.
    public MissionProgram Program;
    /// <summary>
    /// A null role means any separator. A role with no index, or an index outside 0–31, maps to bit
    /// 0 and never fires. Index 3 maps to mask 8.
    /// </summary>
    public readonly bool SeparatorFired(string role) => role is null ? AnySeparatorFired : (SeparatorFiredRoleMask & RoleBit(role)) != 0;
    private readonly uint RoleBit(string role) => Program?.RoleIndex(role) is int index and >= 0 and <= 31 ? 1u << index : 0;

    /// Fills the readouts that only need the vessel's own frame and the frame-local velocity.
    public void FillKinematics(Vessel vessel, WorldState world)
    {
        VesselState s = vessel.State;
        CelestialBody body = vessel.PrimaryBody;
        Vec2D position = s.Position;
        double radius = position.Length;
        Altitude = body.SurfaceAltitudeAt(position);
        AltitudeAsl = body.AtmosphereAltitudeAt(position);
        Vec2D velocity = world.NavigationVelocity(vessel);
        Speed = velocity.Length;
        // At the body center no direction exists, so radial falls back to (0, -1), which is
        // screen-up.
        Vec2D radial = radius > 1e-9 ? position / radius : new Vec2D(0, -1);
        Vec2D tangential = new(-radial.Y, radial.X);
        VerticalSpeed = velocity.Dot(radial);
        HorizontalSpeed = velocity.Dot(tangential);
        Pitch = FlightOrientation.SignedScreenPitchRadians(position, VesselControlFrame.NoseAngle(vessel));
        // Measured from radial toward tangential, so straight up is 0. It is held at 0 when nearly
        // stationary to avoid a meaningless angle.
        VelocityPitch = Speed > 1e-9 ? Math.Atan2(velocity.Dot(tangential), velocity.Dot(radial)) : 0;
        var atmosphere = body.Atmosphere;
        double altitude = body.AtmosphereAltitudeAt(position);
        InAtmosphere = atmosphere != null && altitude < atmosphere.TopAltitude;
        AirDensity = InAtmosphere ? atmosphere.DensityAtAltitude(altitude) : 0;
        StaticPressure = InAtmosphere ? atmosphere.PressureAtAltitude(altitude) : 0;
        // q = ½ρv². For example, ρ 1.2 and v 100 give 6000. It is always 0 outside the atmosphere
        // because density is 0.
        DynamicPressure = 0.5 * AirDensity * Speed * Speed;
        // Splashed is not set here.
        Landed = vessel.Sleeping || WaterDisplacement.IsFloatingAtRest(vessel, world.EvalTime);
        PrimaryBodyId = body.Id;
        // At interstellar distance the nearest body is not a surface contact.
        if (world.Galaxy.IsInterstellar(vessel.Id))
        {
            // With infinite altitude, AltitudeAbove always holds and AltitudeBelow never does.
            Altitude = double.PositiveInfinity;
            AltitudeAsl = double.PositiveInfinity;
            InAtmosphere = false;
            AirDensity = 0;
            StaticPressure = 0;
            DynamicPressure = 0;
            Landed = false;
        }
    }

    /// Fills apoapsis, periapsis, position angle, and time-in-orbit readouts from the vessel's patched conic; cleared readouts when there is no bound solution.
    public void FillApsides(Vessel vessel, double mu)
    {
        KeplerianElements e;
        RailsState railsState = vessel.Rails;
        // Rails elements are reused only for the same parent body and an exactly equal mu.
        // Otherwise the orbit is solved from the current state vector.
        e = railsState is not null && ReferenceEquals(railsState.Parent, vessel.PrimaryBody) && railsState.Elements.Mu == mu ? railsState.Elements : null;
        e ??= OrbitSolver.FromStateVector(vessel.State.Position, vessel.State.Velocity, mu);
        if (e is null)
        {
            HasOrbit = false;
            OrbitIsElliptic = false;
            // With no solution, apsis Above triggers never fire and apsis Below triggers always
            // do.
            ApoapsisAltitude = PeriapsisAltitude = double.NegativeInfinity;
            TimeToApoapsis = TimeToPeriapsis = double.PositiveInfinity;
            Eccentricity = 0;
            OrbitalPeriod = double.PositiveInfinity;
            TrueAnomaly = 0;
            PeriapsisAngle = 0;
            SemiMajorAxis = 0;
            return;
        }
        HasOrbit = true;
        OrbitIsElliptic = e.IsElliptic;
        OrbitalPeriod = e.Period;
        double radius = vessel.PrimaryBody.Radius;
        // Apsides are raw distances from the body center (periapsisRadius is a center distance, not an altitude), so both convert to altitudes the same way.
        PeriapsisAltitude = e.PeriapsisRadius - radius;
        // Uses a(1+e) − R with e capped at 1. A non-positive a gives infinity. For example, a
        // 7,000,000, e 0.1 and R 6,000,000 give 1,700,000.
        ApoapsisAltitude = e.SemiMajorAxis > 0 ? e.SemiMajorAxis * (1 + Math.Min(e.Eccentricity, 1)) - radius : double.PositiveInfinity;
        Eccentricity = e.Eccentricity;
        Vec2D p = vessel.State.Position;
        // The true anomaly is measured from the periapsis direction.
        double nu = Angles.WrapPi(Math.Atan2(p.Y, p.X) - e.ArgumentOfPeriapsis);
        // Open orbits never reach an apoapsis.
        TimeToApoapsis = e.IsElliptic ? OrbitSolver.TimeForwardFromTheta(e, nu, Math.PI) : double.PositiveInfinity;
        // Restate the actual orbit for the menu: positions grow congruent to velocities instead of keeping wrapped signed arguments.
        TrueAnomaly = e.Prograde ? nu : -nu;
        // The screen angle of the periapsis unit direction.
        PeriapsisAngle = ScreenAngleOf(Math.Cos(e.ArgumentOfPeriapsis), Math.Sin(e.ArgumentOfPeriapsis));
        SemiMajorAxis = e.SemiMajorAxis;
        // At periapsis (within ~0.05° of it) the wait is treated as zero.
        TimeToPeriapsis = Math.Abs(nu) < 0.001 ? 0 : OrbitSolver.TimeForwardFromTheta(e, nu, 0);
    }

    /// Atan2 of a Vec2D-style direction in screen-pitch coordinates (+X right, -Y up); zero for a zero vector. Shared by the trigger snapshot and the attitude assist.
    public static double ScreenAngleOf(double x, double y) => x != 0 || y != 0 ? Math.Atan2(x, -y) : 0;

    /// Fills the fuel readouts from the vessel's tanks.
    public void FillFuel(Vessel vessel)
    {
        double have = VesselFuel.PropellantKg(vessel), capacity = VesselFuel.PropellantCapacityKg(vessel);
        // With no tank capacity the fraction reads 0, so FuelFractionBelow fires for any
        // non-negative threshold.
        FuelFraction = capacity > 1e-9 ? have / capacity : 0;
        // Counts as a flameout only when thrust is impossible and an engine was commanded on or a
        // solid motor is spent. A vessel that never lit does not count.
        EnginesFlamedOut = !VesselFuel.CanThrust(vessel) && (vessel.State.EngineOn || VesselFuel.HasSpentSolid(vessel));
    }
}
