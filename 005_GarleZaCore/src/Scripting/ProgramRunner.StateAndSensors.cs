using System;
using System.Collections.Generic;
using GarleZa.Core.Bodies;
using GarleZa.Core.Maths;
using GarleZa.Core.Sim;
namespace GarleZa.Core.Scripting;
/// <summary>What a runner keeps from one frame to the next for one vessel's program: the
/// current phase, which rules have fired, the manoeuvre in progress and how the run ended.</summary>
public sealed class ProgramRunnerState
{
    /// <summary>The vessel this state belongs to.</summary>
    public string? VesselId;
    /// <summary>Which mission phase is current. Phases are sequential (with the loop-back edge),
    /// so a single index carries the state — no visited-set.</summary>
    public int PhaseIndex;
    /// <summary>Bit <c>i</c> set ⇔ rule <c>currentPhase.Rules[i]</c> has fired in the current
    /// phase. Cleared on phase change. <c>uint</c> caps a phase at 32 rules.</summary>
    public uint FiredRuleMask;
    /// <summary>Bit <c>i</c> set ⇔ <c>Program.GlobalRules[i]</c> has fired during the run.
    /// Never cleared by phase change.</summary>
    public uint FiredGlobalMask;
    /// <summary>The staging roles that have already detached this run, one bit per
    /// <see cref="StagingRole"/> value.</summary>
    public uint SeparatorFiredRoleMask;
    /// <summary>Whether a staging hit has already happened at least once this run, so a question
    /// asked about staging as a whole does not have to walk the roles.</summary>
    public bool AnySeparatorFired;
    /// <summary>True once this vessel's program has splashed down.</summary>
    public bool Splashed;
    /// <summary>True while the program is held.</summary>
    public bool Paused;
    /// <summary>True once the crew has taken the controls over from the program.</summary>
    public bool TakenOver;
    /// <summary>A clean ending.</summary>
    public bool Succeeded;
    /// <summary>A bad ending.</summary>
    public bool Failed;
    /// <summary>Why it ended like that — shown on the end card, and better than a bare
    /// "FAIL".</summary>
    public string? EndMessage;
    /// <summary>What the current phase is waiting for, for the readout.</summary>
    public string? HoldNote;
    /// <summary>The manoeuvre in progress, or <c>null</c> between phases.</summary>
    public GuidanceTaskSpec? TaskSpec;
    /// <summary>Mission clock at which the current task began.</summary>
    public double TaskStartedAt;
    /// <summary>The task's numeric scratch space.</summary>
    public Dictionary<string, double> TaskState { get; } = new();
    /// <summary>The task's text scratch space, held alongside <see cref="TaskState"/>.</summary>
    public Dictionary<string, string> TaskTextState { get; } = new();
    /// <summary>The mission clock when the mission commenced — the origin of <c>Mission time</c>.
    /// NaN until the run begins.</summary>
    public double MissionStartSimTime = double.NaN;
    /// <summary>When the current phase was entered — the origin of <c>Phase time</c>.</summary>
    public double PhaseStartSimTime = double.NaN;
    /// <summary>Where the current manoeuvre goes when it finishes.</summary>
    public RuleTransition TaskThen = RuleTransition.Stay;
    /// <summary>
    /// Where the current manoeuvre goes when it fails. Like TaskThen, it defaults to Stay.
    /// </summary>
    public RuleTransition TaskOnFailure = RuleTransition.Stay;
    /// <summary>The actions staged this step, with the id each one targets.</summary>
    public List<(ActionKind Kind, string? TargetId)> PendingEdges { get; } = new();
}
/// <summary>The sensors a script can read, resolved once per tick into a frozen snapshot that
/// both <see cref="ThrustScript"/> and <see cref="ProgramRunner"/> evaluate against.</summary>
public struct ProgramSensorReader
{
    /// <summary>
    /// Fill refreshes only the groups whose needs flag is set, so a group that is not asked for
    /// keeps whatever a previous Fill wrote. Every sensor the program reads must have its flag
    /// passed.
    /// </summary>
    public TriggerContext Context;
    /// <summary>The vessel the sensors describe — the one the program runs on.</summary>
    public Vessel? BoundVessel;
    /// <summary>The world the sensors read — warp rate and the target tracker both live on it.</summary>
    public WorldState? BoundWorld;
    /// <summary>
    /// The source of every target id. When it is null, all target and beacon sensors read zero or
    /// false.
    /// </summary>
    public PilotNavigationState? BoundNavigation;
    /// <summary>The time-warp controller, so the warp rate sensor can be read.</summary>
    public TimeWarp? BoundTimeWarp;
    /// <summary>μ of the body the vessel is carried about, with the active environment
    /// applied; zero for an interstellar vessel.</summary>
    public double Mu;
    /// <summary>Whether this vessel is under a pilot's hand, as opposed to flying itself.</summary>
    public bool Piloted;
    /// <summary>Whether this vessel's propellant transfer is running.</summary>
    public bool FuelTransferRunning;
    /// <summary>Fill the bound references once per tick.</summary>
    public void Bind(WorldState world, Vessel vessel, PilotNavigationState? navigation, TimeWarp? timeWarp)
    {
        // Only the references are stored here. Mu and Context are written by Fill, and Piloted and
        // FuelTransferRunning are not touched. Sensors that depend on those keep their previous
        // values until they are written.
        BoundWorld = world;
        BoundVessel = vessel;
        BoundNavigation = navigation;
        BoundTimeWarp = timeWarp;
    }

    /// <param name="missionStartSimTime">The mission clock's origin (NaN before the mission
    /// commences).</param>
    public void Fill(WorldState world, Vessel vessel, double missionStartSimTime,
        bool needsApsides, bool needsFuel, bool needsBurnBudget, bool needsHeat, bool needsLink)
    {
        // Mu has to be set before FillApsides, which is handed it. Interstellar vessels get zero,
        // so gravity, circular speed and escape speed all read 0 for them.
        Mu = world.Galaxy.IsInterstellar(vessel.Id) ? 0.0 : world.EffectiveMu(vessel.PrimaryBody);
        // Before the mission commences the origin is NaN, so this stays NaN and Bound passes it
        // through unchanged. For example, SimTime 1250 and origin 1000 give 250 s.
        Context.MissionElapsed = world.SimTime - missionStartSimTime;
        // Kinematics are filled every time; the groups below are filled only when asked for.
        Context.FillKinematics(vessel, world);
        if (needsApsides) Context.FillApsides(vessel, Mu);
        if (needsFuel) Context.FillFuel(vessel);
        if (needsBurnBudget) Context.BurnBudget = VesselBurnBudget.For(vessel);
        if (needsHeat) Context.HeatFraction = GarleZa.Core.Sim.Readout.ReadoutSampler.HottestPartFraction(vessel);
        // The link is only resolved when the program reads it.
        if (needsLink)
        {
            // Left untouched when the link is not needed, so Connected then keeps its last value.
            Context.Connected = CommNetwork.LinkFor(world, vessel).HasControl;
            FillTargetTransmission(world, vessel);
        }
    }

    /// <summary>What the vessel can read of its navigation target's beacon: whether it is
    /// transmitting, its value, age, distance and bearing. All stay at their zero / false
    /// defaults without a readable beacon.</summary>
    private void FillTargetTransmission(WorldState world, Vessel vessel)
    {
        // Reset first so that every early return leaves zeros rather than the beacon from the
        // previous tick.
        Context.TargetTransmits = false;
        Context.TargetTransmitValue = 0.0;
        Context.TargetTransmitAge = 0.0;
        Context.TargetTransmitDistance = 0.0;
        Context.TargetTransmitAngle = 0.0;
        string? target = BoundNavigation?.TargetVesselId;
        // Naming itself as the target reads as having no beacon.
        if (target is null || target == vessel.Id) return;
        Vessel? sender = world.ById(target);
        VesselBeacon? beacon = sender?.Beacon;
        // A beacon that is not null implies the sender was found, so the sender passed here is
        // never null. A beacon the comm network cannot read counts as no beacon.
        if (beacon is null || !CommNetwork.TryReadBeaconFor(world, vessel, sender, out Vec2D offset)) return;
        double distance = offset.Length;
        Context.TargetTransmits = true;
        Context.TargetTransmitValue = beacon.Value;
        // Clamped at zero, so a beacon stamped later than the current clock reads age 0, never a
        // negative age.
        Context.TargetTransmitAge = Math.Max(0.0, world.SimTime - beacon.SimTime);
        Context.TargetTransmitDistance = distance;
        // Two vessels at the same point have no defined direction, so the bearing reads 0 there.
        Context.TargetTransmitAngle = distance > 1e-9 ? Angles.WrapPi(offset.NoseAngle()) : 0.0;
    }

    /// <summary>Whether this vessel can reach its navigation target over the comm network.</summary>
    private readonly bool TargetInContact()
    {
        // No target, a self-target or a target that no longer resolves all read as out of contact.
        if (BoundVessel is not { } vessel || BoundWorld is not { } world
            || BoundNavigation?.TargetVesselId is not { } targetId || targetId == vessel.Id
            || world.ById(targetId) is not { } other)
            return false;
        return CommNetwork.ReachesFor(world, vessel, other);
    }

    /// <summary>Whether the body the vessel is carried about has <paramref name="bodyId"/>'s id.</summary>
    public readonly bool PrimaryBodyIs(string bodyId)
        => BoundVessel is { } vessel && BoundWorld?.Galaxy.IsInterstellar(vessel.Id) != true
           && string.Equals(vessel.PrimaryBody.Id, bodyId, StringComparison.Ordinal);

    /// <summary>The boolean form of the SAS sensor, for the change trigger: whether SAS is on
    /// and the hold satisfies <paramref name="mode"/>.</summary>
    public readonly bool SasModeIs(int mode)
        => BoundVessel is { State: { SasEnabled: true } state }
           && SasAimRule.Satisfies(state.SasMode, (SasHoldMode)mode);

    /// <summary>True when this vessel's target is a craft whose primary body has
    /// <paramref name="bodyId"/>'s id, or a body whose parent has that id.</summary>
    public readonly bool TargetPrimaryBodyIs(string bodyId)
    {
        // A null body id never matches.
        if (BoundVessel is not { } vessel || BoundWorld is not { } world
            || BoundNavigation is not { } navigation || bodyId is null)
            return false;
        // A vessel target takes precedence over any body target. An interstellar target craft has
        // no primary and reads false.
        if (navigation.TargetVesselId is { } targetId)
            return targetId != vessel.Id
                   && world.ById(targetId) is { } other
                   && !world.Galaxy.IsInterstellar(other.Id)
                   && string.Equals(other.PrimaryBody.Id, bodyId, StringComparison.Ordinal);
        // This compares the target body's parent, not the body itself. A body with no parent never
        // matches.
        return navigation.TargetBodyId is { } bodyKey
               && world.SolarSystem.TryById(bodyKey)?.Parent is { } primary
               && string.Equals(primary.Id, bodyId, StringComparison.Ordinal);
    }

    /// <summary>Read a sensor for script evaluation: <see cref="Raw"/>, held inside
    /// <see cref="Bound"/>'s magnitude cap.</summary>
    public readonly double Read(ProgramSensorKind sensor, double messageData)
        => Bound(Raw(sensor, messageData));

    /// <summary>Hold a sensor value inside ±1e30 — unchanged while it already is. <c>NaN</c>
    /// passes through.</summary>
    public static double Bound(double value)
        => value > 1e30 ? 1e30
            : value < -1e30 ? -1e30
            : value;

    /// <summary>
    /// The unbounded value; Read applies the ±1e30 cap. Boolean sensors come out as 1.0 or 0.0, and
    /// any kind without a case reads 0. Sensors backed by Context reflect the last Fill, while the
    /// rest are computed from the bound references at the moment of the read.
    /// </summary>
    public readonly double Raw(ProgramSensorKind sensor, double messageData) => sensor switch
    {
        ProgramSensorKind.DeltaVRemaining  => Context.BurnBudget.DeltaV,
        ProgramSensorKind.BurnTimeRemaining => Context.BurnBudget.BurnSeconds,
        ProgramSensorKind.OrbitalPeriod    => Context.OrbitalPeriod,
        // Hottest part, and the crew's condition.
        ProgramSensorKind.HeatFraction    => Context.HeatFraction,
        ProgramSensorKind.CrewAboard      => BoundVessel is { } cabinVessel ? CrewSeats.TotalCount(cabinVessel.State) : 0,
        ProgramSensorKind.CabinCondition  => BoundVessel is { } cabin
                                                 && CrewSeats.TotalCount(cabin.State) > 0
                                                 ? cabin.State.CrewHealth
                                                 : 0.0,
        ProgramSensorKind.SuitOxygen      => CurrentSuitOxygen(),

        // Physics and timing.
        ProgramSensorKind.TimeWarpRate => BoundTimeWarp?.EffectiveRate ?? 0.0,
        ProgramSensorKind.PartCount => BoundVessel?.Blueprint?.Parts.Count ?? 0,
        ProgramSensorKind.BodyRadius => InStarSystem() ? BoundVessel!.PrimaryBody.Radius : 0.0,
        ProgramSensorKind.BodyGravParameter => Mu,
        // Zero where the body has no atmosphere.
        ProgramSensorKind.AtmosphereHeight => InStarSystem() ? (BoundVessel!.PrimaryBody.Atmosphere?.TopAltitude ?? 0.0) : 0.0,
        ProgramSensorKind.SoiRadius => InStarSystem() ? BoundVessel!.PrimaryBody.SoiRadius : 0.0,
        ProgramSensorKind.DistanceFromCenter => InStarSystem() ? BoundVessel!.State.Position.Length : 0.0,
        ProgramSensorKind.PositionAngle => InStarSystem() ? TriggerContext.ScreenAngleOf(BoundVessel!.State.Position.X, BoundVessel.State.Position.Y) : 0.0,
        ProgramSensorKind.TrueAnomaly => Context.TrueAnomaly,
        ProgramSensorKind.PeriapsisAngle => Context.PeriapsisAngle,
        ProgramSensorKind.SemiMajorAxis => Context.SemiMajorAxis,
        // The radius is clamped to at least 1 m so a degenerate position cannot divide by zero.
        ProgramSensorKind.CircularOrbitSpeed => InStarSystem() ? Math.Sqrt(Mu / Math.Max(1.0, BoundVessel!.State.Position.Length)) : 0.0,
        ProgramSensorKind.EscapeSpeed => InStarSystem() ? Math.Sqrt(2.0 * Mu / Math.Max(1.0, BoundVessel!.State.Position.Length)) : 0.0,
        ProgramSensorKind.WorldTime => BoundWorld?.SimTime ?? 0.0,
        ProgramSensorKind.DryEngines => BoundVessel is { } engineVessel ? VesselFuel.DryEngineCount(engineVessel) : 0,
        // The primary body's surface, liquid and air.
        ProgramSensorKind.HasLiquid => InStarSystem() && BoundVessel!.PrimaryBody.Water is not null ? 1.0 : 0.0,
        ProgramSensorKind.SeaLevel => InStarSystem() ? BoundVessel!.PrimaryBody.Water?.SeaLevel ?? 0.0 : 0.0,
        ProgramSensorKind.LiquidDensity => InStarSystem() ? BoundVessel!.PrimaryBody.Water?.Density ?? 0.0 : 0.0,
        ProgramSensorKind.HasSolidGround => InStarSystem() && HasSolidGround(BoundVessel!.PrimaryBody) ? 1.0 : 0.0,
        ProgramSensorKind.SurfacePressure => InStarSystem() ? BoundVessel!.PrimaryBody.Atmosphere?.SurfacePressure ?? 0.0 : 0.0,
        // 0 where there is no solid ground.
        ProgramSensorKind.HighestGround => InStarSystem() && HasSolidGround(BoundVessel!.PrimaryBody)
                                               ? BoundVessel!.PrimaryBody.MaxContactRadius - BoundVessel.PrimaryBody.Radius : 0.0,
        ProgramSensorKind.BreathableAir => InStarSystem() && OxygenResolver.IsInBreathableAtmosphere(BoundVessel!) ? 1.0 : 0.0,
        ProgramSensorKind.Sunlight => BoundVessel is { } sunnedVessel && BoundWorld is { } sunnedWorld
                                          ? ElectricSource.SolarFluxFraction(sunnedVessel, sunnedWorld) : 0.0,

        // Comms.
        ProgramSensorKind.Connected => Context.Connected ? 1.0 : 0.0,

        // The navigation target's beacon; all zero while the target is not transmitting.
        ProgramSensorKind.TargetTransmits       => Context.TargetTransmits ? 1.0 : 0.0,
        ProgramSensorKind.TargetTransmitValue   => Context.TargetTransmitValue,
        ProgramSensorKind.TargetTransmitAge     => Context.TargetTransmitAge,
        ProgramSensorKind.TargetTransmitDistance => Context.TargetTransmitDistance,
        ProgramSensorKind.TargetTransmitAngle   => Context.TargetTransmitAngle,
        ProgramSensorKind.Piloted => Piloted ? 1.0 : 0.0,
        ProgramSensorKind.FuelTransferRunning => FuelTransferRunning ? 1.0 : 0.0,
        ProgramSensorKind.TargetInContact => TargetInContact() ? 1.0 : 0.0,

        // The navigation target's own state. All zero with no target named or it gone.
        ProgramSensorKind.TargetEngineFiring => TargetObjectValue(sensor),
        ProgramSensorKind.TargetLanded => TargetObjectValue(sensor),
        ProgramSensorKind.TargetInAtmosphere => TargetObjectValue(sensor),
        ProgramSensorKind.TargetAltitude => TargetObjectValue(sensor),
        ProgramSensorKind.TargetIsBody => TargetObjectValue(sensor),
        ProgramSensorKind.TargetIsAstronaut => TargetObjectValue(sensor),

        ProgramSensorKind.MissionElapsed => Context.MissionElapsed,
        ProgramSensorKind.MessageData => messageData,

        ProgramSensorKind.AltitudeAgl => Context.Altitude,
        ProgramSensorKind.AltitudeAsl => Context.AltitudeAsl,
        ProgramSensorKind.Speed => Context.Speed,
        ProgramSensorKind.VerticalSpeed => Context.VerticalSpeed,
        ProgramSensorKind.HorizontalSpeed => Context.HorizontalSpeed,
        ProgramSensorKind.DynamicPressure => Context.DynamicPressure,
        ProgramSensorKind.ApoapsisAltitude => Context.ApoapsisAltitude,
        ProgramSensorKind.PeriapsisAltitude => Context.PeriapsisAltitude,
        ProgramSensorKind.TimeToApoapsis => Context.TimeToApoapsis,
        ProgramSensorKind.TimeToPeriapsis => Context.TimeToPeriapsis,
        ProgramSensorKind.Eccentricity => Context.Eccentricity,
        ProgramSensorKind.HasOrbit => Context.HasOrbit ? 1.0 : 0.0,
        ProgramSensorKind.OrbitIsElliptic => Context.OrbitIsElliptic ? 1.0 : 0.0,
        ProgramSensorKind.FuelFraction => Context.FuelFraction,
        // The stored charge against its cap, in 0..1.
        ProgramSensorKind.ElectricChargeFraction => CurrentElectricChargeFraction(),
        ProgramSensorKind.Mass => CurrentVesselMass(),
        ProgramSensorKind.ThrustToWeight => CurrentThrustToWeight(),
        ProgramSensorKind.Angle => CurrentVessel() is { } angleVessel ? VesselControlFrame.NoseAngle(angleVessel) : 0.0,
        ProgramSensorKind.Pitch => Context.Pitch,
        ProgramSensorKind.VelocityPitch => Context.VelocityPitch,
        ProgramSensorKind.AngularVelocity => CurrentVessel()?.State.AngularVelocity ?? 0.0,
        ProgramSensorKind.Throttle => CurrentVessel()?.State.Throttle ?? 0.0,
        ProgramSensorKind.InAtmosphere => Context.InAtmosphere ? 1.0 : 0.0,
        ProgramSensorKind.Landed => Context.Landed ? 1.0 : 0.0,
        ProgramSensorKind.EngineOn => CurrentVessel()?.State.EngineOn == true ? 1.0 : 0.0,
        ProgramSensorKind.EnginesFlamedOut => Context.EnginesFlamedOut ? 1.0 : 0.0,
        ProgramSensorKind.RcsEnabled => CurrentVessel()?.State.RcsEnabled == true ? 1.0 : 0.0,
        ProgramSensorKind.SasEnabled => CurrentVessel()?.State.SasEnabled == true ? 1.0 : 0.0,
        // The live thrust at the throttle actually being applied: zero while coasting.
        ProgramSensorKind.Thrust => CurrentThrust(),
        // The thrust available at full throttle.
        ProgramSensorKind.MaxThrust => CurrentMaxThrust(),
        ProgramSensorKind.MaxThrustToWeight => CurrentMaxThrust() / Math.Max(1e-9, CurrentVesselMass() * CurrentGravity()),
        ProgramSensorKind.StageFuelMass => BoundVessel is { } stageVessel ? VesselFuel.StageFuelKg(stageVessel) : 0.0,
        ProgramSensorKind.DryMass => CurrentDryMass(),
        ProgramSensorKind.LocalGravity => CurrentGravity(),
        ProgramSensorKind.AtmosphericPressure => Context.StaticPressure,
        ProgramSensorKind.AirDensity => Context.AirDensity,
        // The navigation target this vessel locked on. Zero without a target.
        ProgramSensorKind.HasTarget or ProgramSensorKind.TargetDistance
            or ProgramSensorKind.TargetBearing or ProgramSensorKind.TargetRelativeSpeed
            or ProgramSensorKind.TargetClosingSpeed or ProgramSensorKind.TargetRelativeHorizontalSpeed
            or ProgramSensorKind.TargetRelativeVerticalSpeed => TargetSensorValue(sensor),
        _ => 0.0,
    };

    /// <summary>Whether the vessel is carried about a primary body at all. False for an
    /// interstellar vessel.</summary>
    private readonly bool InStarSystem() => BoundVessel is { } vessel && BoundWorld?.Galaxy.IsInterstellar(vessel.Id) != true;

    /// <summary>Seconds of suit oxygen left for a living astronaut; 1e30 where the air is
    /// breathable or oxygen is unlimited, and 0 for anything else.</summary>
    private readonly double CurrentSuitOxygen()
    {
        // Only a living astronaut has suit oxygen. Every other vessel, and a dead astronaut, reads
        // 0.
        if (BoundVessel is not { Kind: VesselKind.Astronaut, State.Astronaut: { } astro } vessel
            || astro.IsDead)
            return 0.0;
        // 1e30 stands for no limit. It equals Bound's cap, so it reaches the script unchanged.
        return BoundWorld?.InfiniteOxygenFor(vessel) == true || OxygenResolver.IsInBreathableAtmosphere(vessel)
            ? 1e30
            : astro.OxygenSeconds;
    }

    /// <summary>The target sensors, resolved against the navigation target the vessel locked on
    /// through <see cref="ProgramTargeting.TryRelative"/>.</summary>
    private readonly double TargetSensorValue(ProgramSensorKind sensor)
    {
        // When TryRelative fails, every target sensor reads 0, HasTarget included. Scripts can
        // therefore test HasTarget before trusting the others.
        if (BoundVessel is not { } vessel || BoundWorld is not { } world || BoundNavigation is not { } navigation
            || !ProgramTargeting.TryRelative(world, vessel, navigation.TargetVesselId, navigation.TargetBodyId,
                   navigation.LagrangeTarget, out Vec2D aim, out Vec2D relativeVelocity, out double padRadius))
            return 0.0;
        double distance = aim.Length;
        Vec2D offset = vessel.State.Position;
        double radius = offset.Length;
        // Straight up for a vessel at the body's own centre.
        Vec2D radial = radius > 1e-9 ? offset / radius : new Vec2D(0, -1);
        // TargetDistance is measured to the pad edge and floored at 0. With 120 m to the point and
        // a 50 m pad it reads 70; with 30 m it reads 0. The horizontal axis is the radial turned a
        // quarter turn, (-y, x), and the vertical axis is the radial itself, positive away from
        // the body's centre.
        return sensor switch
        {
            ProgramSensorKind.HasTarget              => 1,
            // The range to the point, less the target's pad radius.
            ProgramSensorKind.TargetDistance         => Math.Max(0.0, distance - padRadius),
            ProgramSensorKind.TargetBearing          => distance > 1e-9 ? Angles.WrapPi(aim.NoseAngle()) : 0.0,
            ProgramSensorKind.TargetRelativeSpeed    => relativeVelocity.Length,
            ProgramSensorKind.TargetClosingSpeed     => distance > 1e-9 ? aim.Dot(relativeVelocity) / distance : 0.0,
            ProgramSensorKind.TargetRelativeHorizontalSpeed => relativeVelocity.Dot(new Vec2D(-radial.Y, radial.X)),
            ProgramSensorKind.TargetRelativeVerticalSpeed   => relativeVelocity.Dot(radial),
            _ => 0.0,
        };
    }

    /// <summary>Whether the body has terrain a vessel can stand on — not a gas giant, black hole
    /// or barycenter.</summary>
    private static bool HasSolidGround(CelestialBody body)
        => body.Gas is null && !body.IsBlackHole && !body.IsBarycenter;

    /// <summary>
    /// The navigation target's own condition, as opposed to its position relative to this vessel.
    /// </summary>
    private readonly double TargetObjectValue(ProgramSensorKind sensor)
    {
        if (BoundVessel is not { } vessel || BoundWorld is not { } world
            || BoundNavigation is not { } navigation)
            return 0.0;
        // With no vessel target, every sensor here reads 0 except TargetIsBody, and that is 1 only
        // when the body id resolves. A vessel target always reads TargetIsBody as 0, because the
        // switch below has no case for it.
        if (navigation.TargetVesselId is not { } targetId)
            // A body target only answers whether it is a body.
            return sensor == ProgramSensorKind.TargetIsBody
                   && navigation.TargetBodyId is { } bodyTargetId
                   && world.SolarSystem.TryById(bodyTargetId) is not null
                ? 1.0
                : 0.0;
        // Targeting itself, or a target id that no longer resolves, gives 0 for every target-state
        // sensor.
        if (targetId == vessel.Id || world.ById(targetId) is not { } target)
            return 0.0;
        // An interstellar target never reads landed or in atmosphere, and its altitude is
        // +Infinity. Through Read that arrives capped at 1e30.
        bool interstellar = world.Galaxy.IsInterstellar(target.Id);
        return sensor switch
        {
            ProgramSensorKind.TargetEngineFiring => GuidanceKit.CurrentThrust(target) > 0.0 ? 1.0 : 0.0,
            // Inside the star system only. A sleeping vessel, or one floating at rest, reads landed.
            ProgramSensorKind.TargetLanded => !interstellar && (target.Sleeping || WaterDisplacement.IsFloatingAtRest(target, world.EvalTime)) ? 1.0 : 0.0,
            ProgramSensorKind.TargetInAtmosphere => !interstellar && NavigationTargetPolicy.IsInsideAtmosphere(target) ? 1.0 : 0.0,
            ProgramSensorKind.TargetAltitude => interstellar ? double.PositiveInfinity : target.PrimaryBody.AtmosphereAltitudeAt(target.State.Position),
            ProgramSensorKind.TargetIsAstronaut => target.Kind == VesselKind.Astronaut ? 1.0 : 0.0,
            _ => 0.0,
        };
    }

    private readonly Vessel? CurrentVessel() => BoundVessel;

    /// <summary>
    /// The live mass including propellant, or 0 with no vessel bound.
    /// </summary>
    private readonly double CurrentVesselMass()
    {
        if (BoundVessel is not { } vessel)
            return 0.0;
        return VesselFuel.LiveMass(vessel);
    }

    /// <summary>
    /// A cap at or below 1e-12 kWh counts as no battery and reads 0. Otherwise the ratio is clamped
    /// into 0..1, so 3 of 4 kWh reads 0.75 and an overfilled store reads 1.
    /// </summary>
    private readonly double CurrentElectricChargeFraction()
    {
        var state = BoundVessel?.State;
        return state is null || state.MaxChargeKwh <= 1e-12
            ? 0.0
            : Math.Clamp(state.ChargeKwh / state.MaxChargeKwh, 0.0, 1.0);
    }

    /// <summary>
    /// Thrust acceleration over local gravity. Gravity is floored at 1e-9 so the division is
    /// defined even when Mu is zero.
    /// </summary>
    private readonly double CurrentThrustToWeight()
    {
        if (BoundVessel is not { } vessel)
            return 0.0;
        return AscentSteering.CurrentThrustAccel(vessel) / Math.Max(1e-9, CurrentGravity());
    }

    /// <summary>
    /// The radius is floored at the body's radius, so a position below the surface reads surface
    /// gravity, not more. For example, Mu 3.986e14 and r 6.371e6 m give 3.986e14 / 4.059e13 ≈ 9.82
    /// m/s². It is zero while Mu is zero.
    /// </summary>
    private readonly double CurrentGravity()
    {
        if (BoundVessel is not { } vessel)
            return 0.0;
        // Taking the larger of the two also keeps r away from zero for any body with a positive
        // radius.
        double r = Math.Max(vessel.State.Position.Length, vessel.PrimaryBody.Radius);
        return Mu / (r * r);
    }

    /// <summary>
    /// The thrust at the throttle being applied, so it is zero while coasting.
    /// </summary>
    private readonly double CurrentThrust()
        => BoundVessel is { } vessel ? GuidanceKit.CurrentThrust(vessel) : 0.0;

    /// <summary>
    /// The thrust available at full throttle, whatever the throttle is now.
    /// </summary>
    private readonly double CurrentMaxThrust()
        => BoundVessel is { } vessel ? GuidanceKit.AvailableThrust(vessel) : 0.0;

    /// <summary>The live mass with the propellant taken back out, never below zero.</summary>
    private readonly double CurrentDryMass()
    {
        if (BoundVessel is not { } vessel)
            return 0.0;
        // Floored at zero, so propellant that exceeds the live mass cannot produce a negative dry
        // mass.
        return Math.Max(0.0, VesselFuel.LiveMass(vessel) - VesselFuel.PropellantKg(vessel));
    }
}
public sealed class ProgramSoundEvent : SimEvent, IActiveVesselScopedEvent
{
    public required string VesselId { get; init; }
    public required ProgramSound Sound { get; init; }
    public required bool WasActive { get; init; }
}

/// <summary>What a sound is called and what it does (<see cref="ProgramSound"/>).</summary>
public static class ProgramSounds
{
    /// <summary>How long the spoken countdown runs.</summary>
    public const double CountdownSeconds = 9.5;

    /// <summary>
    /// Any sound without a case falls back to its enum name, which is not passed through Loc.
    /// </summary>
    public static string Label(ProgramSound sound) => sound switch
    {
        ProgramSound.Click            => Loc.T("Click"),
        ProgramSound.Clack            => Loc.T("Clack"),
        ProgramSound.Alert            => Loc.T("Alert beep"),
        ProgramSound.Rewind           => Loc.T("Rewind"),
        ProgramSound.MissionComplete  => Loc.T("Mission complete"),
        ProgramSound.StageSeparation  => Loc.T("Stage separation"),
        ProgramSound.FairingSeparation => Loc.T("Fairing separation"),
        ProgramSound.DockingLatch     => Loc.T("Docking latch"),
        ProgramSound.UndockingRelease => Loc.T("Undocking release"),
        ProgramSound.MetalDing        => Loc.T("Metal ding"),
        ProgramSound.HatchClack       => Loc.T("Hatch clack"),
        ProgramSound.Countdown        => Loc.T("Countdown (10 to 1)"),
        _ => sound.ToString(),
    };

    /// <summary>The note that describes what the sound does to the program's flow.</summary>
    public static string Description(ProgramSound sound) => sound == ProgramSound.Countdown
        ? Loc.F(
            "A spoken countdown from ten to one that lasts about {0} seconds. Add a wait of the same length if the next block must come after it.",
            CountdownSeconds.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture))
        : Loc.T("Plays once and the program carries on at once.");
}
