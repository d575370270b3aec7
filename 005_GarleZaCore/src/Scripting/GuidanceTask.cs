using System;
using System.Collections.Generic;
using GarleZa.Core.Bodies;
using GarleZa.Core.Bodies.Structures;
using GarleZa.Core.Maths;
using GarleZa.Core.Sim;

namespace GarleZa.Core.Scripting;

/// <summary>
/// Parameter slots a mission program can bind to a guidance rule; each index is a position in the
/// arrays built by Defaults and read by TypeAt and ValueAt.
/// </summary>
public static class GuidanceParameters
{
    public const int Altitude = 0;
    public const int DeltaV = 1;
    public const int Timeout = 2;
    public const int AscentTurnShape = 3;
    /// <summary>
    /// LegacyCount covers the first three slots (altitude, delta-v, timeout) and AscentCount the
    /// first four; Count spans all six, so a new slot takes index 6 and raises Count.
    /// </summary>
    public const int LegacyCount = 3;
    public const int TouchdownSpeed = 4;
    public const int LandingAngle = 5;
    public const int AscentCount = 4;
    public const int Count = 6;

    public const double MinimumTurnShape = 0.1;
    public const double MaximumTurnShape = 10.0;

    /// <summary>
    /// Rejects NaN and infinities as well as anything outside 0.1 to 10 inclusive.
    /// </summary>
    public static bool ValidTurnShape(double value) =>
        double.IsFinite(value) && value is >= MinimumTurnShape and <= MaximumTurnShape;

    public static bool ValidTouchdownSpeed(double value) =>
        double.IsFinite(value) && value is >= 0.0 and <= MaximumTurnShape;

    /// <summary>
    /// Any index outside 0 to Count - 1 throws.
    /// </summary>
    public static ProgramType TypeAt(int index) => index switch
    {
        Altitude => ProgramType.Number(ProgramUnit.Metres),
        DeltaV => ProgramType.Number(ProgramUnit.MetresPerSecond),
        Timeout => ProgramType.Number(ProgramUnit.Seconds),
        AscentTurnShape => ProgramType.Number(ProgramUnit.Scalar),
        TouchdownSpeed => ProgramType.Number(ProgramUnit.MetresPerSecond),
        LandingAngle => ProgramType.Number(ProgramUnit.Radians),
        _ => throw new ArgumentOutOfRangeException(nameof(index))
    };

    public static double ValueAt(GuidanceTaskSpec spec, int index) => index switch
    {
        Altitude => spec.TargetAltitudeM,
        DeltaV => spec.DeltaV,
        Timeout => spec.TimeoutSeconds,
        AscentTurnShape => spec.AscentTurnShape,
        TouchdownSpeed => spec.TouchdownSpeedMps,
        LandingAngle => spec.LandingAngleRadians,
        _ => throw new ArgumentOutOfRangeException(nameof(index))
    };

    /// <summary>
    /// One named constant per slot, e.g. block "b1" yields "b1-guidance-0" through "b1-guidance-5",
    /// each seeded from the spec and carrying its slot's unit.
    /// </summary>
    public static ProgramExpression[] Defaults(string blockId, GuidanceTaskSpec spec)
    {
        var defaults = new ProgramExpression[Count];
        for (var index = 0; index < Count; index++)
            defaults[index] = ProgramExpression.Constant(
                $"{blockId}-guidance-{index}", ValueAt(spec, index), TypeAt(index).Unit);
        return defaults;
    }

    /// <summary>
    /// Returns a new spec with the overrides applied and leaves the input unchanged. A null
    /// optional argument keeps the spec's own value, which is still validated.
    /// </summary>
    public static GuidanceTaskSpec Resolve(
        GuidanceTaskSpec spec,
        double altitude,
        double deltaV,
        double timeout,
        double? ascentTurnShape = null,
        double? touchdownSpeed = null,
        double? landingAngle = null)
    {
        if (!double.IsFinite(altitude) || !double.IsFinite(deltaV) || !double.IsFinite(timeout)
            || altitude < 0 || deltaV < 0 || timeout < 0)
            throw new ArgumentException("Guidance altitude, delta-v and time limit must be finite and nonnegative.");
        var shape = ascentTurnShape ?? spec.AscentTurnShape;
        if (!ValidTurnShape(shape))
            throw new ArgumentException("Ascent turn shape must be between 0.1 and 10.");
        var landingSpeed = touchdownSpeed ?? spec.TouchdownSpeedMps;
        var siteAngle = landingAngle ?? spec.LandingAngleRadians;
        if (!ValidTouchdownSpeed(landingSpeed) || !double.IsFinite(siteAngle))
            throw new ArgumentException(
                    "Landing speed must be between 0 and 10 m/s and site angle must be finite.");

        // Every other field is copied through, so a new GuidanceTaskSpec field must be added here
        // or it silently resets to its default.
        return new GuidanceTaskSpec
        {
            Kind = spec.Kind,
            At = spec.At,
            Burn = spec.Burn,
            TargetAltitudeM = altitude,
            DeltaV = deltaV,
            TargetBodyId = spec.TargetBodyId,
            VoyageConfig = spec.VoyageConfig,
            VoyageToCraft = spec.VoyageToCraft,
            TimeoutSeconds = timeout,
            AscentDirection = spec.AscentDirection,
            AscentStopAtApoapsis = spec.AscentStopAtApoapsis,
            AscentAutoStage = spec.AscentAutoStage,
            AscentTurnShape = shape,
            LandingSite = spec.LandingSite,
            LandingBodyId = spec.LandingBodyId,
            LandingStructureId = spec.LandingStructureId,
            LandingAutoLegs = spec.LandingAutoLegs,
            TouchdownSpeedMps = landingSpeed,
            LandingAngleRadians = siteAngle
        };
    }
}

public sealed class GuidanceTaskSpec
{
    public GuidanceTaskKind Kind { get; init; }
    public double TargetAltitudeM { get; init; }
    public CircularizeAt At { get; init; }
    public BurnKind Burn { get; init; }
    public double DeltaV { get; init; }
    public bool VoyageToCraft { get; init; }
    public string? TargetBodyId { get; init; }
    public TransferLandingGuidanceConfig VoyageConfig { get; init; } = null!;
    public double TimeoutSeconds { get; init; }

    public LaunchDirection AscentDirection { get; init; }
    public bool AscentStopAtApoapsis { get; init; }
    public bool AscentAutoStage { get; init; } = true;
    /// <summary>
    /// The default of 1.0 lies inside the valid 0.1 to 10 range, so a spec that never sets it
    /// passes Resolve.
    /// </summary>
    public double AscentTurnShape { get; init; } = 1.0;

    public LandingSiteKind LandingSite { get; init; }
    public string? LandingBodyId { get; init; }
    public string? LandingStructureId { get; init; }
    /// <summary>
    /// Finite by default, so Resolve accepts a spec that never sets it.
    /// </summary>
    public double LandingAngleRadians { get; init; } = -Math.PI / 2.0;
    public bool LandingAutoLegs { get; init; } = true;
    public double TouchdownSpeedMps { get; init; }
}

/// <summary>
/// A long-running maneuver executed by the physics sim each tick. Implementations hold
/// per-task state and must be deterministic functions of world state + spec.
/// </summary>
public abstract class GuidanceTask
{
    /// <summary>
    /// Warp request of the current standalone step; cleared at the start of each such step.
    /// </summary>
    private bool _warpAsked;
    private int _warpAskIndex;

    public GuidanceTaskSpec Spec { get; }

    protected GuidanceTask(GuidanceTaskSpec spec)
    {
        Spec = spec;
    }

    /// <summary>Default time limit (simulated seconds) applied when a spec
    /// omits one: one hour for ascent and powered descent, four hours for burns.</summary>
    public static double DefaultTimeoutSeconds(GuidanceTaskKind kind) => kind switch
    {
        GuidanceTaskKind.AscentProfile => 3600,
        GuidanceTaskKind.PoweredLanding => 3600,
        GuidanceTaskKind.Circularize => 4.0 * 3600,
        GuidanceTaskKind.ExecuteBurn => 4.0 * 3600,
        _ => 0
    };

    /// <summary>Advance one physics tick. Writes control inputs via the vessel's simulator;
    /// must return <c>GuidanceOutcome.Running</c> while making progress.</summary>
    public virtual GuidanceOutcome Step(WorldState world, Simulator simulator, Vessel vessel)
        => Step(world, new FlightGuidanceContext(vessel,
            simulator.AutomationInputFor(vessel.Id), world.Navigation,
            simulator.TimeWarp, vessel.Id == world.ActiveVesselId,
            simulator.GuidanceLog));

    public GuidanceOutcome Step(
        WorldState world,
        FlightGuidanceContext context)
    {
        if (!world.ContainsVessel(context.Vessel))
            throw new ArgumentException(
                "Guidance vessel must belong to the simulated world.", nameof(context));
        // Checked before command authority, so a vessel between stars reports TargetUnreachable
        // even when it is also dark.
        if (!WorksBetweenStars &&
            world.Galaxy.IsInterstellar(context.Vessel.Id))
        {
            // Engines off and steering released so no input from the previous tick stays applied
            // once the task stops.
            GuidanceKit.SetEngineOff(context.Input);
            GuidanceKit.ClearHeldSteering(context.Input);
            return GuidanceOutcome.TargetUnreachable;
        }

        // A vessel without command authority releases the controls.
        if (CommandSwitch.IsDark(context.Vessel))
        {
            GuidanceKit.SetEngineOff(context.Input);
            GuidanceKit.ClearHeldSteering(context.Input);
            return GuidanceOutcome.LostControl;
        }

        // A context that carries an asker is an adapter; it owns the hold.
        if (context.WarpAsker is not null)
            return StepCore(world, context);

        // Standalone use keeps the private protocol: a step that asks pins
        // this task on its own.
        HeldRealTimeLastStep = HoldsRealTime;
        // Cleared after the previous hold is copied above, so a step that asks nothing reports no
        // hold.
        _warpAsked = false;
        // StepCore runs with this task named as the warp asker.
        var forwarded = context with { WarpAsker = this };
        return StepCore(world, forwarded);
    }

    protected abstract GuidanceOutcome StepCore(
        WorldState world,
        FlightGuidanceContext context);

    /// <summary>
    /// The latest ask in a step wins.
    /// </summary>
    internal void NoteWarpAsk(int index)
    {
        _warpAsked = true;
        _warpAskIndex = index;
    }

    internal bool HeldRealTimeLastStep { get; private set; }

    /// <summary>True while the last <c>Step</c> pinned warp at real time.</summary>
    public bool HoldsRealTime => _warpAsked && _warpAskIndex <= 0;

    /// <summary>The warp tier the last step pinned; null when it stayed quiet.</summary>
    public virtual int? WantedWarpIndex => _warpAsked ? _warpAskIndex : null;

    /// <summary>
    /// Drops the hold but leaves the index and HeldRealTimeLastStep as they were.
    /// </summary>
    internal void ReleaseWarpHold() => _warpAsked = false;

    /// <summary>
    /// Copies the warp state so a clone or replacement keeps the hold the source had.
    /// </summary>
    internal void CarryWarpHoldFrom(GuidanceTask source)
    {
        _warpAsked = source._warpAsked;
        _warpAskIndex = source._warpAskIndex;
        HeldRealTimeLastStep = source.HeldRealTimeLastStep;
    }

    /// <summary>True when the task may run while the vessel is between stars.</summary>
    protected virtual bool WorksBetweenStars => false;

    public virtual void ShiftClock(double seconds)
    {
    }

    /// <summary>Late-buffer rollover: shift every absolute simulated-clock
    /// instant the task stores, by the same exact amount.</summary>
    public virtual void ShiftTimeline(double delta)
    {
    }

    /// <summary>Optional progress hint for the UI.</summary>
    public virtual string StatusDetail(WorldState world, Vessel vessel) => "";

    /// <summary>
    /// Serialize per-task state (plus the spec) into a flat dictionary the host can pack into an
    /// autopilot persistence record. Default writes nothing, so stateless tasks need no override.
    /// </summary>
    public virtual void SaveState(IDictionary<string, double> state)
    {
    }

    /// <summary>Restore state previously produced by <see cref="SaveState"/>.</summary>
    public virtual void LoadState(IReadOnlyDictionary<string, double> state)
    {
    }

    public virtual void SaveTextState(IDictionary<string, string> state)
    {
    }

    public virtual void LoadTextState(IReadOnlyDictionary<string, string> state)
    {
    }

    /// <summary>
    /// A missing key yields the fallback; a stored value, NaN included, is returned as is.
    /// </summary>
    protected static double Get(IReadOnlyDictionary<string, double> state, string key, double fallback = 0.0)
        => state.TryGetValue(key, out var value) ? value : fallback;

    /// <summary>
    /// Construct a task instance from its serializable spec. Only kinds the standalone physics can
    /// run are implemented; the rest throw so an unsupported spec can't silently do nothing.
    /// </summary>
    public static GuidanceTask Create(GuidanceTaskSpec spec) => GuidanceTaskFactory.Create(spec);

    /// <summary>Fresh task at the same point in its sequence, for handing a
    /// running guidance to a changed fleet.</summary>
    public abstract GuidanceTask Clone();
}

public static class GuidanceTaskFactory
{
    /// <summary>
    /// Only the five kinds listed can be built; any other kind throws.
    /// </summary>
    public static GuidanceTask Create(GuidanceTaskSpec spec) => spec.Kind switch
    {
        GuidanceTaskKind.Circularize => new CircularizeTask(spec),
        GuidanceTaskKind.ExecuteBurn => new ExecuteBurnTask(spec),
        GuidanceTaskKind.AscentProfile => new AscentProfileTask(spec),
        GuidanceTaskKind.PoweredLanding => new PoweredLandingTask(spec),
        GuidanceTaskKind.AutoVoyage => new AutoVoyageTask(spec),
        _ => throw new ArgumentException($"Unknown guidance task kind {spec.Kind}")
    };

    /// <summary>
    /// Relies on the implemented kinds being contiguous enum values from Circularize to AutoVoyage;
    /// a kind numbered outside that span reports false.
    /// </summary>
    public static bool IsImplemented(GuidanceTaskKind kind) => (int)kind switch
    {
        >= (int)GuidanceTaskKind.Circularize and <= (int)GuidanceTaskKind.AutoVoyage => true,
        _ => false
    };
}
