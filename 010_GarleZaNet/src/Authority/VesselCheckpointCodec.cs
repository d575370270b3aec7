/*
 * Turns a vessel and its nested state (mass and physics data, orbital rails, stages, beam
 * exposure, beacon and hazard point) into a versioned binary section and rebuilds a vessel from
 * one. Encode and TryDecode wrap WriteSection and ReadSection for a standalone payload, while the
 * section methods can also be called on a shared writer or reader. Shared objects such as
 * blueprints, the structure, the flight program and the autopilot are not inlined: the reference
 * writer turns them into integer handles, and the reference reader resolves those handles on load.
 * ReadSection must consume fields in exactly the order WriteSection emits them. Payloads from
 * versions 15 to 17 are accepted by skipping the fields added later.
 */
using System.Runtime.CompilerServices;
using GarleZa.Core.Maths;
using GarleZa.Core.Orbit;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Assemblies;
using GarleZa.Core.Scripting;
using GarleZa.Core.Sim;
using GarleZa.Core.Bodies;

namespace GarleZa.Net.Authority;

internal static class VesselCheckpointCodec
{
    private const int Magic = 0x43564652;          // "RFVC"
    /// <summary>16 was the first version with the lock fields; 17 added CommClosedBy; 18 added Beacon.</summary>
    private const int Version = 18, FirstVersion = 15, UnlockedByVersion = 16, CommClosedByVersion = 17, BeaconVersion = 18;
    /// <summary>
    /// For each type, the names of the members that this codec writes and reads, given as field
    /// names where the vessel stores them privately (for example _rails and _physics).
    /// </summary>
    internal static readonly IReadOnlyDictionary<Type, string[]> CapturedMembers =
        new Dictionary<Type, string[]>
        {
            [typeof(Vessel)] = ["Abandoned", "Autopilot", "AutopilotInput", "BackgroundDebrisIntegrationSeconds", "BeamExposureState",
                "ContactPersistent", "UnlockedBy", "CommClosedBy", "Beacon", "FlightProgramArmed",
                "FrozenByHost", "Ghost", "HasFlown", "HazardAlertsMuted", "HazardPoint", "Id", "IntegratorHalfKick",
                "IntegratorKickTime", "IntegratorStepSeconds", "IntegratorPublishedPosition", "IntegratorPublishedVelocity",
                "IntegratorBodyId", "Kind", "CheatOwnerKey", "LaunchLineageIds", "LeaseOwnerId", "MapColorArgb", "MapIconOverride", "PhysicsRevision", "_rails",
                "Remote", "MotionSampleAngularVelocity", "MotionSampleClock", "MotionSampleVelocity", "RestWaveHeightMetres",
                "SleepSupportChecked", "Sleeping", "SleepingOnVessel", "RestHeld", "Stages", "State", "StateClock",
                "SuspendedByWarp", "TimelineTime", "TouchedSurfaceLastTick", "TouchingSurface", "_name", "_nextManeuverNodeId",
                "_physics", "_physicsCatalogGeneration", "PrimaryBody", "Blueprint", "CrewSeededBlueprint", "FlightProgram",
                "FuelSeededBlueprint", "Structure"],
            [typeof(GridBlueprintPhysics)] = ["DryMass", "FuelMass", "CrewMass", "TotalMass", "MaxThrustVacuum",
                "MaxThrustSeaLevel", "ReactionWheelTorque", "Height", "Width", "BboxMin", "BboxMax", "CentreOfMass", "MomentOfInertia"],
            [typeof(RailsState)] = ["Elements", "Epoch", "Parent", "Angle0", "AngularVelocity0", "CarriedOffset0", "AnchorMeasured",
                "ConicAnchor", "ConicAnchorTime", "PositionSignature", "VelocitySignature", "AngleSignature",
                "AngularVelocitySignature", "ApproachableChildIds", "MaterialClearanceLowerBound",
                "MaterialClearanceSimTime", "MaterialClearanceTerrainVersion", "HasMaterialClearanceBound"],
            [typeof(KeplerianElements)] = ["Mu", "SemiMajorAxis", "Prograde", "Eccentricity", "ArgumentOfPeriapsis",
                "TrueAnomalyAtEpoch", "SemiLatusRectum", "EpochState"],
            [typeof(OrbitState)] = ["Position", "Velocity"],
            [typeof(RailsHazardPoint)] = ["EvalTime", "PrimaryRelPos", "PrimaryBodyId", "Kind"],
            [typeof(StageSpec)] = ["PartIds", "OffIds", "ForceOnIds", "Actions", "SasCalibration"],
        };

    /// <summary>
    /// Writes one vessel as a complete payload. The 4194304 passed to the writer is the same upper
    /// bound that TryDecode checks before parsing.
    /// </summary>
    internal static byte[] Encode(Vessel vessel, CheckpointReferences.Writer references)
    {
        var writer = new CheckpointBinary.Writer(4194304, "vessel",
            524288);
        WriteSection(writer, vessel, references);
        return writer.Finish();
    }

    /// <summary>
    /// Returns false instead of throwing on malformed input, and leaves vessel null on every
    /// failure path. Only InvalidDataException and ArgumentException are turned into false; any
    /// other exception still propagates.
    /// </summary>
    internal static bool TryDecode(ReadOnlySpan<byte> bytes,
        CheckpointReferences.Reader references, out Vessel vessel)
    {
        vessel = null;
        // Inputs shorter than 8 bytes or longer than the encoder's cap are rejected before a
        // reader is created.
        if (bytes.Length < 8 || bytes.Length > 4194304) return false;
        try
        {
            var reader = new CheckpointBinary.Reader(bytes, 524288);
            var decoded = ReadSection(ref reader, references);
            // A section that parses but leaves unread bytes counts as corrupt, so trailing data
            // can't be silently ignored.
            if (!reader.Finished) return false;
            vessel = decoded;
            return true;
        }
        catch (InvalidDataException) { return false; }
        catch (ArgumentException) { return false; }
    }

    /// <summary>
    /// The order of the calls below defines the format. Any field added, removed or moved here has
    /// to be mirrored in ReadSection, and gated by a new version constant if older payloads must
    /// still load.
    /// </summary>
    internal static void WriteSection(CheckpointBinary.Writer w, Vessel v,
        CheckpointReferences.Writer refs)
    {
        // The internals snapshot provides the physics object, the catalog-current flag and the
        // next manoeuvre id, which are not read from public vessel properties.
        var internals = v.CaptureCheckpointInternals();
        // Magic and version come first so that ReadSection can reject a foreign or too-new payload
        // before it interprets anything else. The version written is always the current one.
        w.Int(Magic); w.Int(Version); w.String(v.Id); w.String(v.Name); w.String(v.PrimaryBody.Id);
        VesselStateCheckpointCodec.WriteSection(w, v.State);
        // Each shared object becomes an integer handle from the reference table. On read, the
        // structure handle must resolve to an object; the others may resolve to null.
        w.Int(refs.Register(v.Blueprint)); w.Int(refs.Register(v.Structure));
        w.Int(refs.Register(v.FuelSeededBlueprint)); w.Int(refs.Register(v.CrewSeededBlueprint));
        w.Int(refs.Register(v.FlightProgram)); w.Int(refs.Register(v.Autopilot));
        w.Int(refs.Register(v.AutopilotInput));
        WritePhysics(w, internals.Physics);
        w.Bool(internals.CatalogCurrent); w.Long(v.PhysicsRevision); w.Int(internals.NextManeuver);
        w.Int((int)v.Kind);
        // Optional values are written as a presence flag followed by the value only when the flag
        // is true. The reader branches on that same flag.
        w.Bool(v.MapIconOverride.HasValue); if (v.MapIconOverride.HasValue) w.Int((int)v.MapIconOverride.Value);
        w.Bool(v.MapColorArgb.HasValue);
        // The ARGB colour is stored as an int and cast back to uint on read.
        if (v.MapColorArgb.HasValue) w.Int((int)v.MapColorArgb.Value);
        w.String(v.LeaseOwnerId);
        w.String(v.CheatOwnerKey);
        // The lineage ids form a set on read, and a repeated id in the payload is rejected.
        w.Count(v.LaunchLineageIds.Count);
        foreach (var id in v.LaunchLineageIds) w.String(id);
        w.Count(v.Stages.Count);
        foreach (var stage in v.Stages)
        {
            // PartIds keep their original order. The off, force-on and action collections are
            // sorted ordinally so that equal contents always produce identical bytes, whatever
            // order the collections enumerate in.
            WriteStrings(w, stage.PartIds);
            w.Count(stage.OffIds.Count);
            foreach (var id in stage.OffIds.OrderBy(id => id, StringComparer.Ordinal)) w.String(id);
            w.Count(stage.ForceOnIds.Count);
            foreach (var id in stage.ForceOnIds.OrderBy(id => id, StringComparer.Ordinal)) w.String(id);
            w.Count(stage.Actions.Count);
            foreach (var (id, action) in stage.Actions.OrderBy(p => p.Key, StringComparer.Ordinal))
            {
                w.String(id);
                w.Int((int)action);
            }
            w.Bool(stage.SasCalibration.HasValue);
            if (stage.SasCalibration is { } calibration) w.Double(calibration);
        }
        w.Bool(v.Abandoned); w.Bool(v.ContactPersistent); w.Bool(v.FlightProgramArmed); w.Bool(v.FrozenByHost);
        w.Bool(v.Ghost); w.Bool(v.HasFlown);
        // The lock lists are written as given. The reader passes them through
        // CraftLockPolicy.Normalize.
        WriteStrings(w, v.UnlockedBy);
        WriteStrings(w, v.CommClosedBy);
        w.Bool(v.Beacon is not null);
        if (v.Beacon is { } beacon)
        {
            w.String(beacon.Name);
            w.Double(beacon.Value);
            w.Double(beacon.SimTime);
            w.String(beacon.BodyId);
            WriteVector(w, beacon.Position);
        }
        w.Bool(v.HazardAlertsMuted); w.Bool(v.Remote); w.Bool(v.SleepSupportChecked); w.Bool(v.Sleeping);
        w.Bool(v.SleepingOnVessel); w.Bool(v.RestHeld); w.Bool(v.SuspendedByWarp); w.Bool(v.TouchedSurfaceLastTick);
        w.Bool(v.TouchingSurface);
        w.Double(v.BackgroundDebrisIntegrationSeconds);
        WriteVector(w, v.IntegratorHalfKick); w.Double(v.IntegratorKickTime); w.Double(v.IntegratorStepSeconds);
        // A PreciseVec2 is written as its Hi vector followed by its Lo vector.
        WritePrecise(w, v.IntegratorPublishedPosition); WriteVector(w, v.IntegratorPublishedVelocity); w.String(v.IntegratorBodyId);
        WriteBeamExposure(w, v.BeamExposureState);
        w.Double(v.RestWaveHeightMetres); w.Double(v.TimelineTime); w.Double(v.StateClock);
        w.Double(v.MotionSampleClock); WriteVector(w, v.MotionSampleVelocity); w.Double(v.MotionSampleAngularVelocity);
        WriteRails(w, v.Rails);
        w.Bool(v.HazardPoint is not null);
        if (v.HazardPoint is { } hazard)
        {
            w.Double(hazard.EvalTime); WriteVector(w, hazard.PrimaryRelPos); w.String(hazard.PrimaryBodyId);
            w.Int((int)hazard.Kind);
        }
    }

    /// <summary>
    /// Throws InvalidDataException on any schema or consistency violation; TryDecode turns that
    /// into false.
    /// </summary>
    internal static Vessel ReadSection(ref CheckpointBinary.Reader r,
        CheckpointReferences.Reader refs)
    {
        var magic = r.Int();
        var version = r.Int();
        // Versions 15 through 18 are accepted. Anything outside that range, or a wrong magic
        // value, stops the read immediately.
        if (magic != Magic || version is < FirstVersion or > Version) throw new InvalidDataException("Invalid vessel checkpoint schema.");
        var id = r.RequiredString();
        var name = r.RequiredString();
        var body = refs.Body(r.RequiredString());
        var state = VesselStateCheckpointCodec.ReadSection(ref r);
        var blueprint = refs.Resolve<GridBlueprint>(r.Int());
        // A missing structure is fatal, whereas a missing blueprint, seed blueprint, program,
        // autopilot or input simply stays null.
        var structure = refs.Resolve<GarleZa.Core.Rocket.Assemblies.Assembly>(r.Int()) ?? throw new InvalidDataException("Missing vessel structure.");
        var fuelSeed = refs.Resolve<GridBlueprint>(r.Int());
        var crewSeed = refs.Resolve<GridBlueprint>(r.Int());
        var program = refs.Resolve<FlightProgram>(r.Int());
        var autopilot = refs.Resolve<IFlightAutomation>(r.Int());
        var autopilotInput = refs.Resolve<ControlInput>(r.Int());
        var physics = ReadPhysics(ref r);
        var cachedMath = r.Bool();
        var revision = r.Long();
        var generation = r.Int();
        // The vessel is built from its core identity, physics and structure first. All remaining
        // properties are assigned afterwards, in stream order.
        var v = Vessel.CreateCheckpoint(id, name, body, state, blueprint, structure, physics,
            cachedMath, revision, generation);
        v.FuelSeededBlueprint = fuelSeed;
        v.CrewSeededBlueprint = crewSeed;
        v.FlightProgram = program;
        v.Autopilot = autopilot;
        v.AutopilotInput = autopilotInput;
        v.Kind = ReadEnum<VesselKind>(ref r);
        v.MapIconOverride = r.Bool() ? ReadEnum<VesselMapIcon>(ref r) : null;
        v.MapColorArgb = r.Bool() ? (uint)r.Int() : null;
        v.LeaseOwnerId = r.String();
        v.CheatOwnerKey = r.String();
        var lineages = r.Count(4);
        for (var i = 0; i < lineages; i++)
            if (!v.LaunchLineageIds.Add(r.RequiredString()))
                throw new InvalidDataException("Duplicate vessel lineage.");
        var stageCount = r.Count(4);
        for (var i = 0; i < stageCount; i++)
        {
            // Validates each stage against its staged part ids. Every off and force-on id must be
            // staged, and each action must name a staged part that is neither off nor force-on,
            // must map to a named command, and must not repeat. Repeated ids inside the off or
            // force-on lists collapse in the HashSet without an error.
            var ids = ReadStrings(ref r);
            var off = new HashSet<string>(ReadStrings(ref r), StringComparer.Ordinal);
            foreach (var shutdown in off)
                if (Array.IndexOf(ids, shutdown) < 0)
                    throw new InvalidDataException("Stage shutdown part is not staged.");
            var forceOn = new HashSet<string>(ReadStrings(ref r), StringComparer.Ordinal);
            foreach (var ignition in forceOn)
                if (Array.IndexOf(ids, ignition) < 0)
                    throw new InvalidDataException("Stage force-on part is not staged.");
            var actionCount = r.Count(8);
            var actions = new Dictionary<string, StagedAction>(StringComparer.Ordinal);
            for (var a = 0; a < actionCount; a++)
            {
                var action = r.RequiredString();
                var command = ReadEnum<StagedAction>(ref r);
                if (Array.IndexOf(ids, action) < 0 || off.Contains(action) || forceOn.Contains(action) ||
                    StagedActionNames.Name(command) is null || !actions.TryAdd(action, command))
                    throw new InvalidDataException("Invalid explicit stage command.");
            }
            // A flag of true followed by NaN or an infinity is rejected. A flag of false leaves
            // the calibration null.
            double? calibration = r.Bool() ? r.Double() : null;
            if (calibration is { } value && !double.IsFinite(value))
                throw new InvalidDataException("Stage SAS calibration is not finite.");
            v.Stages.Add(new StageSpec { PartIds = ids, OffIds = off, ForceOnIds = forceOn,
                Actions = actions, SasCalibration = calibration });
        }
        v.Abandoned = r.Bool(); v.ContactPersistent = r.Bool(); v.FlightProgramArmed = r.Bool();
        v.FrozenByHost = r.Bool(); v.Ghost = r.Bool(); v.HasFlown = r.Bool();
        // Payloads from before a field existed skip reading it, so the property keeps whatever
        // CreateCheckpoint gave it. For example, a version 16 payload reads UnlockedBy but not
        // CommClosedBy or the beacon.
        if (version >= UnlockedByVersion)
            v.UnlockedBy = CraftLockPolicy.Normalize(ReadStrings(ref r));
        if (version >= CommClosedByVersion)
            v.CommClosedBy = CraftLockPolicy.Normalize(ReadStrings(ref r));
        // Short-circuiting matters here: for versions below 18 no presence flag is consumed,
        // because those payloads never wrote one.
        if (version >= BeaconVersion && r.Bool())
            v.Beacon = new VesselBeacon(r.RequiredString(), r.Double(), r.Double(), r.RequiredString(), ReadVector(ref r));
        v.HazardAlertsMuted = r.Bool(); v.Remote = r.Bool(); v.SleepSupportChecked = r.Bool(); v.Sleeping = r.Bool();
        v.SleepingOnVessel = r.Bool(); v.RestHeld = r.Bool(); v.SuspendedByWarp = r.Bool();
        v.TouchedSurfaceLastTick = r.Bool(); v.TouchingSurface = r.Bool();
        v.BackgroundDebrisIntegrationSeconds = r.Double();
        v.IntegratorHalfKick = ReadVector(ref r); v.IntegratorKickTime = r.Double(); v.IntegratorStepSeconds = r.Double();
        v.IntegratorPublishedPosition = ReadPrecise(ref r); v.IntegratorPublishedVelocity = ReadVector(ref r);
        v.IntegratorBodyId = r.String();
        v.BeamExposureState = ReadBeamExposure(ref r);
        v.RestWaveHeightMetres = r.Double(); v.TimelineTime = r.Double(); v.StateClock = r.Double();
        v.MotionSampleClock = r.Double(); v.MotionSampleVelocity = ReadVector(ref r); v.MotionSampleAngularVelocity = r.Double();
        v.Rails = ReadRails(ref r, refs);
        if (r.Bool())
            v.HazardPoint = new RailsHazardPoint { EvalTime = r.Double(), PrimaryRelPos = ReadVector(ref r),
                PrimaryBodyId = r.RequiredString(), Kind = ReadEnum<RailsHazardKind>(ref r) };
        return v;
    }

    /// <summary>
    /// Physics state is written as a null flag followed by exactly 16 doubles filled by
    /// CaptureCheckpoint. ReadPhysics reads back the same 16 doubles.
    /// </summary>
    private static void WritePhysics(CheckpointBinary.Writer w, GridBlueprintPhysics physics)
    {
        w.Bool(physics is not null);
        if (physics is null) return;
        Span<double> state = stackalloc double[16];
        physics.CaptureCheckpoint(state);
        foreach (var value in state) w.Double(value);
    }

    private static GridBlueprintPhysics ReadPhysics(ref CheckpointBinary.Reader r)
    {
        if (!r.Bool()) return null;
        Span<double> state = stackalloc double[16];
        for (var i = 0; i < state.Length; i++) state[i] = r.Double();
        return GridBlueprintPhysics.RestoreCheckpoint(state);
    }

    /// <summary>
    /// The element fields are written in the order that ReadRails passes them positionally to the
    /// KeplerianElements constructor: five doubles, the prograde flag, the semi-latus rectum, then
    /// the optional epoch state.
    /// </summary>
    private static void WriteRails(CheckpointBinary.Writer w, RailsState rails)
    {
        w.Bool(rails is not null);
        if (rails is null) return;
        var e = rails.Elements;
        w.Double(e.Mu); w.Double(e.SemiMajorAxis); w.Double(e.Eccentricity);
        w.Double(e.ArgumentOfPeriapsis); w.Double(e.TrueAnomalyAtEpoch);
        w.Bool(e.Prograde); w.Double(e.SemiLatusRectum);
        w.Bool(e.EpochState is not null);
        if (e.EpochState is { } epoch)
        {
            WriteVector(w, epoch.Position); WriteVector(w, epoch.Velocity);
        }
        w.Double(rails.Epoch); w.String(rails.Parent.Id); w.Double(rails.Angle0); w.Double(rails.AngularVelocity0);
        WriteVector(w, rails.CarriedOffset0); w.Bool(rails.AnchorMeasured);
        // The conic anchor and its time are present only when AnchorMeasured is true.
        if (rails.AnchorMeasured) { w.Double(rails.ConicAnchorTime); WritePrecise(w, rails.ConicAnchor); }
        WritePrecise(w, rails.PositionSignature); WriteVector(w, rails.VelocitySignature);
        w.Double(rails.AngleSignature); w.Double(rails.AngularVelocitySignature);
        w.Bool(rails.ApproachableChildIds is not null);
        if (rails.ApproachableChildIds is not null) WriteStrings(w, rails.ApproachableChildIds);
        w.Double(rails.MaterialClearanceLowerBound); w.Double(rails.MaterialClearanceSimTime);
        w.Int(rails.MaterialClearanceTerrainVersion); w.Bool(rails.HasMaterialClearanceBound);
    }

    private static RailsState ReadRails(ref CheckpointBinary.Reader r, CheckpointReferences.Reader refs)
    {
        if (!r.Bool()) return null;
        // The constructor arguments consume the stream left to right, so the epoch state flag is
        // read after the semi-latus rectum, just as it was written.
        var elements = new KeplerianElements(r.Double(), r.Double(), r.Double(), r.Double(), r.Double(), r.Bool(), r.Double(), r.Bool()
            ? new OrbitState(ReadVector(ref r), ReadVector(ref r)) : null);
        var epoch = r.Double(); var parent = refs.Body(r.RequiredString()); var angle = r.Double();
        var angularVelocity = r.Double(); var offset = ReadVector(ref r); var measured = r.Bool();
        // When no anchor was measured, the time and anchor fall back to 0.0 and default and are
        // never applied.
        var anchorTime = measured ? r.Double() : 0.0;
        var anchor = measured ? ReadPrecise(ref r) : default;
        // The positional reads supply the position, velocity, angle and angular velocity
        // signatures in that order. The initializer then reads the clearance fields. The carried
        // offset, although written earlier, comes from a value already read into a local.
        var rails = new RailsState(elements, epoch, parent, angle, angularVelocity, ReadPrecise(ref r), ReadVector(ref r), r.Double(), r.Double()) { CarriedOffset0 = offset,
            ApproachableChildIds = r.Bool() ? ReadStrings(ref r) : null,
            MaterialClearanceLowerBound = r.Double(), MaterialClearanceSimTime = r.Double(),
            MaterialClearanceTerrainVersion = r.Int(), HasMaterialClearanceBound = r.Bool() };
        // The anchor is applied after construction, through AnchorConicAt rather than a
        // constructor argument.
        if (measured) rails.AnchorConicAt(anchorTime, anchor);
        return rails;
    }

    /// <summary>
    /// A string list is stored as a count followed by that many strings. ReadStrings requires each
    /// entry to be present.
    /// </summary>
    private static void WriteStrings(CheckpointBinary.Writer w, IReadOnlyList<string> values)
    { w.Count(values.Count); foreach (var value in values) w.String(value); }

    private static string[] ReadStrings(ref CheckpointBinary.Reader r)
    { var values = new string[r.Count(4)]; for (var i = 0; i < values.Length; i++) values[i] = r.RequiredString(); return values; }

    private static void WriteBeamExposure(CheckpointBinary.Writer w, BeamExposure e)
    {
        w.Bool(e is not null);
        if (e is null) return;
        w.Double(e.Dose); w.Double(e.LastWarnSimTime); w.Bool(e.HasLast);
        // A null primary id is written as an empty string, and the reader turns an empty string
        // back into null. An id that really is empty therefore comes back as null.
        w.Bool(e.InDamageFan); w.Double(e.LastFanExitSimTime); w.String(e.LastPrimaryId ?? "");
        WriteVector(w, e.LastPosition); w.Double(e.LastSimTime);
    }

    private static BeamExposure ReadBeamExposure(ref CheckpointBinary.Reader r)
    {
        if (!r.Bool()) return null;
        var e = new BeamExposure { Dose = r.Double(), LastWarnSimTime = r.Double(),
            HasLast = r.Bool(), InDamageFan = r.Bool(), LastFanExitSimTime = r.Double() };
        var primary = r.String(); e.LastPrimaryId = primary.Length == 0 ? null : primary;
        e.LastPosition = ReadVector(ref r); e.LastSimTime = r.Double();
        return e;
    }

    /// <summary>
    /// A vector is stored as X followed by Y, with no header or flag, so it can never be null in
    /// the stream.
    /// </summary>
    private static void WriteVector(CheckpointBinary.Writer w, Vec2D value) { w.Double(value.X); w.Double(value.Y); }
    private static Vec2D ReadVector(ref CheckpointBinary.Reader r) { return new(r.Double(), r.Double()); }
    private static void WritePrecise(CheckpointBinary.Writer w, PreciseVec2 value) { WriteVector(w, value.Hi); WriteVector(w, value.Lo); }
    private static PreciseVec2 ReadPrecise(ref CheckpointBinary.Reader r) { return new(ReadVector(ref r), ReadVector(ref r)); }

    /// <summary>
    /// Converts the stored int to T and rejects any value that is not a defined member, so a
    /// corrupted enum value fails the decode instead of producing an out-of-range enum value.
    /// </summary>
    private static T ReadEnum<T>(ref CheckpointBinary.Reader r) where T : struct, Enum
    {
        var value = (T)Enum.ToObject(typeof(T), r.Int());
        if (!Enum.IsDefined(value)) throw new InvalidDataException("Invalid vessel checkpoint enum.");
        return value;
    }
}
