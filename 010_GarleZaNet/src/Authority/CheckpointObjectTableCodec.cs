/*
 * Serializes the checkpoint object table, meaning the objects listed by a
 * CheckpointReferences.Writer, into one versioned binary section, and decodes that section back
 * against a SolarSystem. Encoding first walks the list to register nested dependencies. It then
 * writes each object as a Kind byte followed by its fields, wraps navigation, canonical celestial
 * and automation state in size-limited blobs, and places a large-string pool in the header before
 * the payload. Decoding reads every entry either as a concrete object or as a Pending placeholder
 * record. It then runs fixed restore passes over the shared object array (assemblies, navigation,
 * celestial data, then automation), so each object is built only after the entries its integer ids
 * point at. Validation failures raised as InvalidDataException, ArgumentException or
 * FlightProgramCodecException make TryDecode return false.
 */
using System.IO;
using System.Text.Json;
using GarleZa.Core.Bodies;
using GarleZa.Core.Maths;
using GarleZa.Core.Orbit;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Assemblies;
using GarleZa.Core.Sim;
using Nav = GarleZa.Core.Orbit;
using GarleZa.Core.Scripting;
using GarleZa.Persistence;

namespace GarleZa.Net.Authority;

/// <summary>
/// Every member is static and the only shared data are constants and one read-only table, so each
/// encode or decode call carries its state in the writer, reader and object array it passes between
/// methods.
/// </summary>
internal static class CheckpointObjectTableCodec
{
    /// <summary>
    /// Header word that both TryDecode and TryLocatePool check first; any other value makes them
    /// return false without reading further.
    /// </summary>
    private const int Magic = 0x4F434652;
    /// <summary>
    /// Format versions come in pairs: the even value means all content is written inline, and the
    /// odd value means entries may point into a CheckpointImmutableContent whose fingerprint the
    /// header carries. The 6/7 pair has no large-string pool, so TryDecode skips the pool read for
    /// it and TryLocatePool does not accept it.
    /// </summary>
    private const int InlineVersion = 6;
    private const int InlineReferencedVersion = 7;
    /// <summary>
    /// From 8/9 upward the header holds a large-string pool that sits between the header fields and
    /// the object payload.
    /// </summary>
    const int PooledVersion = 8;
    const int PooledReferencedVersion = 9;
    /// <summary>
    /// 10/11 and above turn on the markerWindows flag, under which transfer solutions and capture
    /// markers carry maneuver-protection fields.
    /// </summary>
    const int MarkerVersion = 10;
    const int MarkerReferencedVersion = 11;
    /// <summary>
    /// 12/13 and above also turn on stellarNavigation: navigation states carry a stellar target,
    /// cruise speed and optional departure, and maneuver plans carry stellar target ids.
    /// </summary>
    const int StellarVersion = 12;
    const int StellarReferencedVersion = 13;
    /// <summary>
    /// 14/15 and above also turn on courseCorrections: intercepts carry a course-correction flag
    /// and transfer solutions a searched orbit id.
    /// </summary>
    const int CorrectionVersion = 14;
    const int CorrectionReferencedVersion = 15;
    /// <summary>
    /// 16/17 is the only pair Encode writes, and only this pair turns on plannerHolds, the extra
    /// flags read at the end of transfer solutions and maneuver plans.
    /// </summary>
    const int Version = 16;
    const int ReferencedVersion = 17;
    /// <summary>
    /// Section label passed to the writers and to CheckpointBudget when the element ceiling is
    /// exceeded.
    /// </summary>
    internal const string Section = "objects";
    /// <summary>
    /// 16 MiB cap used by the inner and outer writers and by the length check that both readers
    /// apply before parsing.
    /// </summary>
    internal const int MaximumBytes = 16 * 1024 * 1024;
    /// <summary>
    /// Tag byte written before every table entry, and values are persisted, so renumbering makes
    /// existing data unreadable. Tags 12 and 13 are refused on read. Tags 14 through 23 are the
    /// navigation range that ReadNavigation accepts, and ContentReference marks an entry taken from
    /// immutable content.
    /// </summary>
    private enum Kind : byte { Blueprint = 1, Assembly = 2, ControlInput = 3, FlightProgram = 4, GuidanceSpec = 5,
        GuidanceConfig = 6, TransferGuidance = 7, GuidanceTask = 8, FlightProgramRunner = 9, MissionProgram = 10,
        MissionRunner = 11, RetiredFlightScript = 12, RetiredScriptRunner = 13,
        GravityMultipliers = 14, Orbit = 15, Encounter = 16, Rendezvous = 17, Intercept = 18, CaptureMarker = 19,
        TransferSolution = 20, ManeuverPlan = 21, Navigation = 22, FuelTransfer = 23,
        CanonicalCatalog = 24, CanonicalKnot = 25, CanonicalSegment = 26, CanonicalWindow = 27,
        ContentReference = 28 }

    /// <summary>
    /// Registers the table dependencies of automation objects, matching the ids WriteAutomation
    /// later writes. Objects not matched here fall through to navigation collection, whose
    /// NavigationKind call throws for unsupported types, so an unknown object stops the encode.
    /// </summary>
    private static void CollectAutomationReferences(object value, CheckpointReferences.Writer references)
    {
        switch (value)
        {
            case GuidanceTaskSpec spec:
            {
                references.Register(spec.VoyageConfig);
                return;
            }
            // Guidance configs are written in full by CheckpointContentCodec and hold no table
            // references.
            case TransferLandingGuidanceConfig:
                return;
            case MissionProgram program:
                CollectMissionReferences(program, references);
                return;
            // Runners depend on their program, and AutomationCheckpointCodec collects any
            // references inside their runtime state.
            case ProgramRunner runner:
                references.Register(runner.Program);
                AutomationCheckpointCodec.CollectReferences(runner, references);
                return;
            case FlightProgramRunner runner:
                references.Register(runner.Program);
                AutomationCheckpointCodec.CollectReferences(runner, references);
                return;
            case TransferLandingGuidance guidance:
                references.Register(guidance.CheckpointConfig);
                return;
            // The concrete task type must agree with the spec's kind because RestoreTask rebuilds
            // every non-voyage task from its spec alone through GuidanceTask.Create. A mismatch,
            // such as an ExecuteBurnTask carrying a Circularize spec, is refused before anything
            // is written.
            case GuidanceTask task:
            {
                var expected = task is CircularizeTask ? GuidanceTaskKind.Circularize
                    : task is ExecuteBurnTask ? GuidanceTaskKind.ExecuteBurn
                    : task is AscentProfileTask ? GuidanceTaskKind.AscentProfile
                    : task is PoweredLandingTask ? GuidanceTaskKind.PoweredLanding
                    : task is AutoVoyageTask ? GuidanceTaskKind.AutoVoyage
                    : throw new InvalidDataException("Unsupported checkpoint guidance.");
                if (expected != task.Spec.Kind)
                {
                    throw new InvalidDataException("Checkpoint guidance kind disagrees with its specification.");
                }
                references.Register(task.Spec);
                // Only auto-voyage tasks own an inner transfer guidance, and RestoreTask requires
                // it back.
                if (task is AutoVoyageTask voyage)
                {
                    references.Register(voyage.CheckpointInner);
                }
                AutomationCheckpointCodec.CollectReferences(task, references);
                return;
            }
        }
        // Any value that is not automation is treated as navigation state here.
        CollectNavigationReferences(value, references);
    }

    /// <summary>
    /// Writes one automation entry. Specs, configs and missions are written field by field and
    /// return early. Transfer guidance, guidance tasks and both runner types write their tag and
    /// dependency ids and then fall through to a runtime-state blob from AutomationCheckpointCodec.
    /// Everything else goes to WriteNavigation.
    /// </summary>
    private static void WriteAutomation(CheckpointBinary.Writer w, object value, CheckpointReferences.Writer references)
    {
        if (value is GuidanceTaskSpec spec)
        {
            // Field order must match the positional PendingSpec construction in ReadAutomation
            // exactly, because enums are written as int casts and read back one after another
            // through ReadEnum.
            w.Byte((byte)Kind.GuidanceSpec); w.Int((int)spec.Kind); w.Double(spec.TargetAltitudeM);
            w.Int((int)spec.At); w.Int((int)spec.Burn); w.Double(spec.DeltaV); w.String(spec.TargetBodyId);
            // VoyageConfig is stored as a table id, which RestoreAutomation resolves once configs
            // are concrete.
            w.Double(spec.TimeoutSeconds); w.Int(references.Register(spec.VoyageConfig)); w.Int((int)spec.AscentDirection);
            w.Bool(spec.AscentStopAtApoapsis); w.Bool(spec.AscentAutoStage); w.Double(spec.AscentTurnShape);
            w.Int((int)spec.LandingSite); w.String(spec.LandingBodyId); w.String(spec.LandingStructureId); w.Double(spec.LandingAngleRadians);
            w.Double(spec.TouchdownSpeedMps); w.Bool(spec.LandingAutoLegs); w.Bool(spec.VoyageToCraft);
            return;
        }
        if (value is TransferLandingGuidanceConfig config)
        {
            w.Byte((byte)Kind.GuidanceConfig);
            CheckpointContentCodec.WriteTransferLandingGuidanceConfig(w, config);
            return;
        }
        // Missions return before the state blob because they carry no runtime state.
        if (value is MissionProgram mission) { w.Byte((byte)Kind.MissionProgram); WriteMission(w, mission, references); return; }
        else if (value is ProgramRunner programRunner) { w.Byte((byte)Kind.MissionRunner); w.Int(references.Register(programRunner.Program)); }
        else if (value is FlightProgramRunner flightRunner) { w.Byte((byte)Kind.FlightProgramRunner); w.Int(references.Register(flightRunner.Program)); }
        else if (value is TransferLandingGuidance guidance) { w.Byte((byte)Kind.TransferGuidance); w.Int(references.Register(guidance.CheckpointConfig)); }
        else if (value is GuidanceTask guidanceTask)
        {
            // Task layout is spec id, inner guidance id (0 unless the task is a voyage) and target
            // string (null unless the task is a voyage). RestoreTask refuses a non-voyage task
            // whose inner id or target is set.
            w.Byte((byte)Kind.GuidanceTask); w.Int(references.Register(guidanceTask.Spec));
            w.Int(guidanceTask is AutoVoyageTask voyage ? references.Register(voyage.CheckpointInner) : 0);
            w.String(guidanceTask is AutoVoyageTask target ? target.CheckpointTargetBodyId : null);
        }
        else { WriteNavigation(w, value, references); return; }
        // The encoded runtime state is appended as a blob that ReadAutomation keeps unparsed in
        // PendingAutomation.State until RestoreAutomation hands it back to
        // AutomationCheckpointCodec.Restore.
        var state = AutomationCheckpointCodec.Encode(value, references, w);
        w.Blob(state);
    }

    /// <summary>
    /// Reads automation tags into placeholders so references can be resolved once every entry is
    /// known. Missions become PendingMission, specs become PendingSpec, and guidance, tasks and
    /// runners become PendingAutomation. Only guidance configs come back concrete, and any other
    /// tag goes on to ReadNavigation.
    /// </summary>
    private static object ReadAutomation(Kind kind, ref CheckpointBinary.Reader r)
    {
        if (kind == Kind.MissionProgram) return ReadMission(ref r);
        // Retired tags have no reader, so a table containing them is refused.
        if (kind is Kind.RetiredFlightScript or Kind.RetiredScriptRunner) throw new InvalidDataException("Retired checkpoint automation.");
        if (kind == Kind.GuidanceConfig) return CheckpointContentCodec.ReadTransferLandingGuidanceConfig(ref r);
        if (kind == Kind.GuidanceSpec)
        {
            // C# evaluates arguments left to right, so each reader call consumes the fields in the
            // order WriteAutomation wrote them. String fields are capped at 4096, and the config
            // id stays an integer until RestoreAutomation.
            return new PendingSpec(ReadEnum<GuidanceTaskKind>(ref r), r.Double(), ReadEnum<CircularizeAt>(ref r), ReadEnum<BurnKind>(ref r),
                r.Double(), r.String(4096)!, r.Double(), r.Int(), ReadEnum<LaunchDirection>(ref r), r.Bool(), r.Bool(), r.Double(),
                ReadEnum<LandingSiteKind>(ref r), r.String(4096)!, r.String(4096)!, r.Double(), r.Double(), r.Bool(), r.Bool());
        }
        // All four kinds begin with their dependency id. Only guidance tasks also carry the inner
        // id and target string, mirroring the writer. The state blob is capped at 4 MiB and copied
        // out of the input with ToArray.
        if (kind is Kind.TransferGuidance or Kind.GuidanceTask or Kind.FlightProgramRunner or Kind.MissionRunner)
        {
            var dependency = r.Int();
            var inner = kind == Kind.GuidanceTask ? r.Int() : 0;
            var target = kind == Kind.GuidanceTask ? r.String(4096) : null;
            return new PendingAutomation(kind, dependency, inner, target, r.Blob(4 * 1024 * 1024).ToArray());
        }
        return ReadNavigation(kind, ref r);
    }

    /// <summary>
    /// Decodes an enum stored as an int and refuses anything outside the defined members. Comparing
    /// the converted value back to the raw int refuses inputs that change when narrowed to T's
    /// underlying type. IsDefined refuses undefined values, including combinations of flags that
    /// have no name of their own.
    /// </summary>
    private static T ReadEnum<T>(ref CheckpointBinary.Reader r) where T : struct, Enum
    {
        var raw = r.Int();
        var value = (T)Enum.ToObject(typeof(T), raw);
        if (Convert.ToInt64(value) != raw || !Enum.IsDefined(value))
        {
            throw new InvalidDataException("Invalid checkpoint guidance enum.");
        }
        return value;
    }

    /// <summary>
    /// Turns automation placeholders into live objects in dependency order. Specs come first
    /// because their voyage config is already concrete. Missions come next because their rules need
    /// those specs. Then come transfer guidance, guidance tasks, flight runners and mission
    /// runners. Each restored runner or task gets its runtime state back, and that state's element
    /// count is charged to the shared 512 Ki budget.
    /// </summary>
    private static void RestoreAutomation(SolarSystem system, object?[] objects, ref int elements)
    {
        var references = new CheckpointReferences.Reader(system, objects);
        for (var index = 0; index < objects.Length; index++)
        {
            // Spec pass: only PendingSpec entries are replaced, and every other slot is left as it
            // is.
            if (objects[index] is not PendingSpec spec) continue;
            objects[index] = new GuidanceTaskSpec
            {
                Kind = spec.Kind, TargetAltitudeM = spec.Altitude, At = spec.At, Burn = spec.Burn,
                DeltaV = spec.DeltaV, TargetBodyId = spec.Target, TimeoutSeconds = spec.Timeout,
                VoyageConfig = references.Resolve<TransferLandingGuidanceConfig>(spec.Config),
                AscentDirection = spec.Direction, AscentStopAtApoapsis = spec.StopAtApoapsis,
                AscentAutoStage = spec.AutoStage, AscentTurnShape = spec.TurnShape, LandingSite = spec.LandingSite,
                LandingBodyId = spec.LandingBodyId, LandingStructureId = spec.LandingStructureId,
                LandingAngleRadians = spec.LandingAngleRadians, TouchdownSpeedMps = spec.TouchdownSpeedMps,
                LandingAutoLegs = spec.LandingAutoLegs, VoyageToCraft = spec.VoyageToCraft
            };
        }
        // Missions resolve before guidance, and every dependency resolves before its holder.
        RestoreMissions(objects);
        // A voyage task needs its TransferLandingGuidance, so TransferGuidance runs before
        // GuidanceTask. Mission runners run last because they need MissionProgram objects produced
        // by RestoreMissions.
        foreach (var phase in new[] { Kind.TransferGuidance, Kind.GuidanceTask,
            Kind.FlightProgramRunner, Kind.MissionRunner })
        {
            // A fresh reader per phase makes lookups see the objects replaced by earlier phases.
            references = new CheckpointReferences.Reader(system, objects);
            for (var index = 0; index < objects.Length; index++)
            {
                if (objects[index] is not PendingAutomation pending || pending.Kind != phase) continue;
                object restored = phase switch
                {
                    Kind.TransferGuidance => new TransferLandingGuidance(RequiredDependency<TransferLandingGuidanceConfig>(pending.Dependency, references)),
                    Kind.GuidanceTask => RestoreTask(pending, references),
                    Kind.MissionRunner => new ProgramRunner(RequiredDependency<MissionProgram>(pending.Dependency, references)),
                    Kind.FlightProgramRunner => new FlightProgramRunner(RequiredDependency<FlightProgram>(pending.Dependency, references)),
                    _ => throw new InvalidDataException("Unknown checkpoint automation.")
                };
                // Runtime state is restored into the newly constructed object, and the returned
                // count joins the running total that navigation and celestial restoration already
                // fed.
                elements += AutomationCheckpointCodec.Restore(restored, pending.State, references);
                // One 512 Ki element ceiling covers the whole table, so automation state can use
                // up only what the earlier passes left.
                if (elements > 512 * 1024) throw CheckpointBudget.LimitExceeded(Section, "element");
                // The placeholder is replaced only after its state restores; any failure throws
                // and TryDecode returns false.
                objects[index] = restored;
            }
        }
    }

    /// <summary>
    /// Resolves a required dependency id and turns a null result into InvalidDataException, which
    /// TryDecode reports as false.
    /// </summary>
    private static T RequiredDependency<T>(int id, CheckpointReferences.Reader references) where T : class
        => references.Resolve<T>(id) ?? throw new InvalidDataException("Missing checkpoint automation dependency.");

    /// <summary>
    /// Builds a task from its restored spec. An auto-voyage task needs both a restored inner
    /// transfer guidance and a target string. Every other kind must carry inner id 0 and no target,
    /// which is what WriteAutomation emits for non-voyage tasks.
    /// </summary>
    private static GuidanceTask RestoreTask(PendingAutomation pending, CheckpointReferences.Reader references)
    {
        var spec = references.Resolve<GuidanceTaskSpec>(pending.Dependency)
            ?? throw new InvalidDataException("Missing checkpoint guidance specification.");
        if (spec.Kind == GuidanceTaskKind.AutoVoyage)
        {
            return new AutoVoyageTask(spec,
                references.Resolve<TransferLandingGuidance>(pending.Inner)
                    ?? throw new InvalidDataException("Missing checkpoint voyage guidance."),
                pending.Target ?? throw new InvalidDataException("Missing checkpoint voyage target."));
        }
        if (pending.Inner != 0 || pending.Target is not null)
        {
            throw new InvalidDataException("Unexpected checkpoint voyage dependency.");
        }
        return GuidanceTask.Create(spec);
    }

    /// <summary>
    /// Read-only map from each canonical body type and its snapshot records to a fixed list of
    /// member names. The names are plain strings and nothing here checks them against the types.
    /// </summary>
    internal static readonly IReadOnlyDictionary<Type, string[]> CelestialMembers = new Dictionary<Type, string[]>
    {
        [typeof(CanonicalBodyCatalog)] = ["_index", "System", "Revision", "Gravity", "Multipliers"],
        [typeof(CanonicalBodyKnot)] = ["Index", "Snapshot"],
        [typeof(CanonicalBodySegment)] = ["_catalog", "Start", "End"],
        [typeof(CanonicalBodyWindow)] = ["_segments", "Catalog", "StartTime", "EndTime"],
        [typeof(BodyEphemerisSnapshot)] = ["EvalTime", "Bodies"],
        [typeof(BodyMotionSnapshot)] = ["BodyId", "Position", "Velocity"]
    };

    /// <summary>
    /// Returns the canonical tag or 0 for anything else; 0 is not a Kind member, and WriteCelestial
    /// reads it as "not celestial".
    /// </summary>
    private static Kind CelestialKind(object? value) => value switch
    {
        CanonicalBodyCatalog => Kind.CanonicalCatalog,
        CanonicalBodyKnot => Kind.CanonicalKnot,
        CanonicalBodySegment => Kind.CanonicalSegment,
        CanonicalBodyWindow => Kind.CanonicalWindow,
        _ => 0
    };

    /// <summary>
    /// Tags that TryDecode keeps as PendingCelestial blobs for RestoreCelestial.
    /// </summary>
    private static bool IsCelestialKind(Kind kind) => kind is Kind.CanonicalCatalog or
        Kind.CanonicalKnot or Kind.CanonicalSegment or Kind.CanonicalWindow;

    /// <summary>
    /// Registers a canonical object's dependencies and returns true. For non-canonical values it
    /// returns false, so CollectReferences tries automation instead. Knots reference nothing and
    /// return true without registering.
    /// </summary>
    private static bool CollectCelestialReferences(object? value, CheckpointReferences.Writer refs)
    {
        switch (value)
        {
            case CanonicalBodyCatalog catalog:
                refs.Register(catalog.Multipliers);
                break;
            case CanonicalBodyKnot knot:
                break;
            case CanonicalBodySegment segment:
                refs.Register(segment.Catalog);
                refs.Register(segment.Start);
                refs.Register(segment.End);
                break;
            case CanonicalBodyWindow window:
                refs.Register(window.Catalog);
                // Every segment of a window becomes its own table entry, which ReadCanonicalWindow
                // resolves by id.
                foreach (var segment in window.CheckpointSegments)
                {
                    refs.Register(segment);
                }
                break;
            default:
                return false;
        }
        return true;
    }

    /// <summary>
    /// Writes a canonical object as its tag plus a blob built in a separate writer (4 MiB, 512 Ki
    /// elements), adding that writer's element count to the enclosing one. For non-canonical values
    /// it returns false without writing anything.
    /// </summary>
    private static bool WriteCelestial(CheckpointBinary.Writer enclosing, object? value, CheckpointReferences.Writer refs)
    {
        var kind = CelestialKind(value);
        if (kind == 0) return false;
        enclosing.Byte((byte)kind);
        var state = new CheckpointBinary.Writer(4 * 1024 * 1024, "celestial object",
            512 * 1024);
        switch (value)
        {
            case CanonicalBodyCatalog catalog:
                // The unchecked cast keeps the full ulong range: ulong.MaxValue is stored as -1,
                // and ReadCanonicalCatalog casts it back to ulong.MaxValue.
                state.Long(unchecked((long)catalog.Revision));
                state.Int(refs.Register(catalog.Multipliers));
                {
                    var identifiers = catalog.CheckpointBodyIds();
                    state.Count(identifiers.Length);
                    foreach (var identifier in identifiers)
                    {
                        // Each catalog body must map, through its definition identity, back to the
                        // same id in this reference environment. A catalog built for a different
                        // system therefore fails at write time rather than on load.
                        if (refs.BodyId(catalog.System.ById(identifier).DefinitionIdentity) != identifier)
                        {
                            throw new InvalidDataException("Canonical checkpoint catalog belongs to another environment.");
                        }
                        state.String(identifier);
                    }
                }
                break;
            case CanonicalBodyKnot knot:
                // Same unchecked round trip as the catalog revision.
                state.Long(unchecked((long)knot.Index));
                state.Double(knot.Time);
                // The count comes first, and ReadCanonicalKnot requires it to equal the system's
                // body count.
                state.Count(knot.Snapshot.Bodies.Count);
                foreach (var body in knot.Snapshot.Bodies)
                {
                    state.String(body.BodyId);
                    WriteVector(state, body.Position);
                    WriteVector(state, body.Velocity);
                }
                break;
            case CanonicalBodySegment segment:
                state.Int(refs.Register(segment.Catalog));
                state.Int(refs.Register(segment.Start));
                state.Int(refs.Register(segment.End));
                break;
            case CanonicalBodyWindow window:
                state.Int(refs.Register(window.Catalog));
                state.Double(window.StartTime);
                state.Double(window.EndTime);
                // The count comes from SegmentCount while the loop walks CheckpointSegments, so
                // the two must agree for the blob to read back.
                state.Count(window.SegmentCount);
                foreach (var segment in window.CheckpointSegments)
                {
                    state.Int(refs.Register(segment));
                }
                break;
            default:
                return false;
        }
        // The nested writer's elements are added to the enclosing writer so the outer budget
        // covers them.
        enclosing.IncludeElements(state.ElementCount);
        enclosing.Blob(state.Finish());
        return true;
    }

    /// <summary>
    /// Decodes PendingCelestial blobs in dependency order: knots, then catalogs, then segments (a
    /// catalog and two knots), then windows (a catalog and segments). An optional binding hook may
    /// replace each decoded object, and every blob must be consumed exactly.
    /// </summary>
    private static void RestoreCelestial(SolarSystem system, object?[] objects, ref int elements,
        CanonicalCheckpointBindings? canonical)
    {
        foreach (var phase in new[] { Kind.CanonicalKnot, Kind.CanonicalCatalog, Kind.CanonicalSegment,
            Kind.CanonicalWindow })
        {
            // A fresh reader per phase sees the objects decoded in earlier phases.
            var references = new CheckpointReferences.Reader(system, objects);
            for (var index = 0; index < objects.Length; index++)
            {
                if (objects[index] is not PendingCelestial pending || pending.Kind != phase) continue;
                // Each blob gets its own reader with a 512 Ki element limit.
                var state = new CheckpointBinary.Reader(pending.State, 512 * 1024);
                objects[index] = phase switch
                {
                    Kind.CanonicalKnot => ReadCanonicalKnot(ref state, system, references),
                    Kind.CanonicalCatalog => ReadCanonicalCatalog(ref state, system, references),
                    Kind.CanonicalSegment => ReadCanonicalSegment(ref state, references),
                    Kind.CanonicalWindow => ReadCanonicalWindow(ref state, references),
                    _ => throw new InvalidDataException("Unknown canonical checkpoint type.")
                };
                // Binding runs before the trailing-data check, so later phases resolve whatever
                // Bind returned instead of the freshly decoded instance.
                if (canonical is not null) objects[index] = canonical.Bind(objects[index]!);
                if (!state.Finished) throw new InvalidDataException("Trailing canonical checkpoint data.");
                elements += state.ElementCount;
                if (elements > 512 * 1024) throw CheckpointBudget.LimitExceeded(Section, "element");
            }
        }
    }

    /// <summary>
    /// Rebuilds a knot. The body count must equal the system's and lie in 1..1024, and each id must
    /// resolve through refs.Body. A body with no parent that is not a barycenter must sit exactly
    /// at the origin with zero velocity.
    /// </summary>
    private static CanonicalBodyKnot ReadCanonicalKnot(ref CheckpointBinary.Reader r, SolarSystem system,
        CheckpointReferences.Reader refs)
    {
        var index = unchecked((ulong)r.Long());
        var time = r.Double();
        var count = r.Count(36);
        if (count != system.Bodies.Count || count is < 1 or > 1024)
        {
            throw new InvalidDataException("Invalid canonical checkpoint body count.");
        }
        var bodies = new BodyMotionSnapshot[count];
        for (var i = 0; i < count; i++)
        {
            var bodyId = r.RequiredString();
            var body = refs.Body(bodyId);
            var position = ReadVector(ref r);
            var velocity = ReadVector(ref r);
            // Example: a root body stored at (0, 0) with velocity (0, 1e-9) is refused, while a
            // barycenter with any motion passes this check.
            if (body.Parent is null && !body.IsBarycenter &&
                (!position.Equals(Vec2D.Zero) || !velocity.Equals(Vec2D.Zero)))
            {
                throw new InvalidDataException("Canonical checkpoint root body moved.");
            }
            bodies[i] = new BodyMotionSnapshot(bodyId, position, velocity);
        }
        return CanonicalBodyKnot.RestoreCheckpoint(index, new BodyEphemerisSnapshot { EvalTime = time, Bodies = bodies });
    }

    /// <summary>
    /// Rebuilds a catalog from its revision, a gravity multiplier map and 1..1024 body ids. The map
    /// is already concrete because TryDecode runs navigation restoration, which decodes gravity
    /// maps, before this pass.
    /// </summary>
    private static CanonicalBodyCatalog ReadCanonicalCatalog(ref CheckpointBinary.Reader r, SolarSystem system,
        CheckpointReferences.Reader refs)
    {
        var revision = unchecked((ulong)r.Long());
        var multipliers = refs.Resolve<IReadOnlyDictionary<string, double>>(r.Int())
            ?? throw new InvalidDataException("Missing canonical checkpoint gravity.");
        var count = r.Count(4);
        if (count is < 1 or > 1024)
        {
            throw new InvalidDataException("Invalid canonical checkpoint catalog count.");
        }
        var identifiers = new string[count];
        for (var i = 0; i < count; i++) identifiers[i] = r.RequiredString();
        return CanonicalBodyCatalog.RestoreCheckpoint(system, revision, identifiers.AsSpan(), multipliers);
    }

    /// <summary>
    /// Rebuilds a segment and checks that it is a valid interval. Both knots must follow the
    /// catalog's body order. Equal indices require identical knots; otherwise the end index must be
    /// exactly one greater than the start and its time strictly later.
    /// </summary>
    private static CanonicalBodySegment ReadCanonicalSegment(ref CheckpointBinary.Reader r,
        CheckpointReferences.Reader refs)
    {
        var catalog = refs.Resolve<CanonicalBodyCatalog>(r.Int())
            ?? throw new InvalidDataException("Missing canonical checkpoint catalog.");
        var start = refs.Resolve<CanonicalBodyKnot>(r.Int())
            ?? throw new InvalidDataException("Missing canonical checkpoint start.");
        var end = refs.Resolve<CanonicalBodyKnot>(r.Int())
            ?? throw new InvalidDataException("Missing canonical checkpoint end.");
        RequireKnotCatalog(start, catalog);
        RequireKnotCatalog(end, catalog);
        // Example: start index 5 at time 100 with end index 6 at time 160 passes, but end index 7,
        // or index 6 at time 100, is refused. The MaxValue test stops start + 1 from wrapping to
        // 0.
        if (start.Index == end.Index) RequireSameKnot(start, end);
        else if (start.Index == ulong.MaxValue || end.Index != start.Index + 1UL || end.Time <= start.Time)
        {
            throw new InvalidDataException("Invalid canonical checkpoint interval.");
        }
        return new CanonicalBodySegment(catalog, start, end);
    }

    /// <summary>
    /// Rebuilds a window of 1..64 segments and requires continuity: each segment's start knot must
    /// match the previous segment's end knot, either as the same instance or bit for bit.
    /// </summary>
    private static CanonicalBodyWindow ReadCanonicalWindow(ref CheckpointBinary.Reader r,
        CheckpointReferences.Reader refs)
    {
        var catalog = refs.Resolve<CanonicalBodyCatalog>(r.Int())
            ?? throw new InvalidDataException("Missing canonical checkpoint catalog.");
        var start = r.Double();
        var end = r.Double();
        var count = r.Count(4);
        if (count is < 1 or > 64)
        {
            throw new InvalidDataException("Invalid canonical checkpoint window count.");
        }
        var segments = new CanonicalBodySegment[count];
        for (var i = 0; i < count; i++)
        {
            segments[i] = refs.Resolve<CanonicalBodySegment>(r.Int())
                ?? throw new InvalidDataException("Missing canonical checkpoint interval.");
            if (i > 0) RequireSameKnot(segments[i - 1].End, segments[i].Start);
        }
        return new CanonicalBodyWindow(catalog, start, end, segments.AsSpan());
    }

    /// <summary>
    /// Requires a knot to list exactly the catalog system's bodies in catalog order, meaning the
    /// body at position i must have catalog index i.
    /// </summary>
    internal static void RequireKnotCatalog(CanonicalBodyKnot knot, CanonicalBodyCatalog catalog)
    {
        var bodies = knot.Snapshot.Bodies;
        if (bodies.Count != catalog.System.Bodies.Count) throw new InvalidDataException("Incomplete canonical checkpoint knot.");
        // TryIndex writes into this local; it is only compared against i.
        var index = 0;
        for (var i = 0; i < bodies.Count; i++)
        {
            if (!catalog.TryIndex(bodies[i].BodyId, out index) || index != i)
            {
                throw new InvalidDataException("Canonical checkpoint body order changed.");
            }
        }
    }

    /// <summary>
    /// Compares two knots by identity first. Otherwise it compares index, time, body count and each
    /// body's id, position and velocity, using exact bit patterns for the doubles.
    /// </summary>
    internal static void RequireSameKnot(CanonicalBodyKnot first, CanonicalBodyKnot second)
    {
        if (ReferenceEquals(first, second)) return;
        if (first.Index != second.Index || !SameBits(first.Time, second.Time) ||
            first.Snapshot.Bodies.Count != second.Snapshot.Bodies.Count)
        {
            throw new InvalidDataException("Canonical checkpoint knots disagree.");
        }
        for (var i = 0; i < first.Snapshot.Bodies.Count; i++)
        {
            var a = first.Snapshot.Bodies[i];
            var b = second.Snapshot.Bodies[i];
            if (a.BodyId != b.BodyId || !SameBits(a.Position.X, b.Position.X) ||
                !SameBits(a.Position.Y, b.Position.Y) || !SameBits(a.Velocity.X, b.Velocity.X) ||
                !SameBits(a.Velocity.Y, b.Velocity.Y))
            {
                throw new InvalidDataException("Canonical checkpoint boundary motion disagrees.");
            }
        }
    }

    /// <summary>
    /// Bitwise equality differs from ==: 0.0 and -0.0 count as different here, while two NaNs with
    /// identical bits count as equal.
    /// </summary>
    private static bool SameBits(double first, double second) => BitConverter.DoubleToInt64Bits(first) ==
        BitConverter.DoubleToInt64Bits(second);

    /// <summary>
    /// Overload without immutable content: every object is written inline and the element count is
    /// discarded.
    /// </summary>
    internal static byte[] Encode(CheckpointReferences.Writer references) => Encode(references, out _, null);

    /// <summary>
    /// Walks the registered objects and registers the nested dependencies each one holds. The loop
    /// re-reads Count on every step, so entries appended to the list during the walk are visited
    /// too.
    /// </summary>
    internal static void CollectReferences(CheckpointReferences.Writer references)
    {
        var objects = references.Objects;
        for (var i = 0; i < objects.Count; i++)
        {
            switch (objects[i])
            {
                // An assembly references its segment blueprints by table id.
                case Assembly assembly:
                    foreach (var segment in assembly.Segments) references.Register(segment);
                    break;
                // These are written in full and carry no table references.
                case GridBlueprint:
                case ControlInput:
                case FlightProgram:
                    break;
                default:
                    // Canonical types are tried first, then automation, which falls through to
                    // navigation and throws for any unsupported type.
                    if (!CollectCelestialReferences(objects[i], references))
                    {
                        CollectAutomationReferences(objects[i], references);
                    }
                    break;
            }
        }
    }

    /// <summary>
    /// Encodes the whole table. When content is supplied, objects it can reuse are written as
    /// ContentReference ids, and the header records content's fingerprint and element count for
    /// TryDecode to check. Content that is no longer current stops encoding with
    /// InvalidOperationException.
    /// </summary>
    internal static byte[] Encode(CheckpointReferences.Writer references, out int elements,
        CheckpointImmutableContent? content = null)
    {
        if (content is not null && !content.IsCurrent)
        {
            throw new InvalidOperationException("Checkpoint content changed.");
        }
        // Registration finishes before LargeCount records objects.Count, so the entry count
        // written next covers every collected dependency.
        CollectReferences(references);
            var objects = references.Objects;
            // Large strings written by the inner writer go into this pool. The pool is emitted in
            // the outer header, ahead of the payload that refers to it.
            var pool = new CheckpointBinary.LargeStringPool();
            var inner = new CheckpointBinary.Writer(MaximumBytes, Section, 512 * 1024) { LargeStrings = pool };
            inner.LargeCount(objects.Count, Section);
            foreach (var value in objects)
            {
                // Already-checkpointed content resolves through its immutable descriptor.
                if (content is not null && CheckpointImmutableContent.IsReusable(value))
                {
                    // Reused content is written as just a tag and a content id; TryDecode resolves
                    // the id through the same content and refuses an id that repeats.
                    inner.Byte((byte)Kind.ContentReference);
                    inner.Int(content.IdOf(value));
                    continue;
                }
                switch (value)
                {
                    case GridBlueprint blueprint:
                        inner.Byte((byte)Kind.Blueprint);
                        CheckpointContentCodec.WriteGridBlueprint(inner, blueprint);
                        break;
                    case ControlInput input:
                        inner.Byte((byte)Kind.ControlInput);
                        CheckpointContentCodec.WriteControlInput(inner, input);
                        break;
                    // Flight programs are stored as JSON text of their encoded node, capped at 4
                    // MiB, and parsed back by FlightProgramCodec.Decode.
                    case FlightProgram program: inner.Byte((byte)Kind.FlightProgram); inner.String(FlightProgramCodec.EncodeNode(program).ToJsonString()!, 4 * 1024 * 1024); break;
                    case Assembly assembly:
                        inner.Byte((byte)Kind.Assembly);
                        inner.Count(assembly.Segments.Count);
                        // Segment ids are written here, and RestoreAssembly reads them as 1-based
                        // positions in the object array.
                        foreach (var segment in assembly.Segments) inner.Int(references.Register(segment));
                        inner.Count(assembly.ChunkIds.Count);
                        foreach (var id in assembly.ChunkIds) inner.String(id);
                        inner.Count(assembly.Links.Count);
                        foreach (var link in assembly.Links) CheckpointContentCodec.WriteAssemblyLink(inner, link);
                        inner.Count(assembly.Bonds.Count);
                        foreach (var bond in assembly.Bonds) CheckpointContentCodec.WriteStructureBond(inner, bond);
                        break;
                    default:
                        // Canonical objects first; WriteCelestial returns false for everything
                        // else, which then goes through automation and navigation.
                        if (!WriteCelestial(inner, value, references)) WriteAutomation(inner, value, references);
                        break;
                }
            }
            // The payload is finished before the outer header is built, so the pool is complete by
            // the time it is written.
            var payload = inner.Finish();
            var outer = new CheckpointBinary.Writer(MaximumBytes, Section, 512 * 1024);
            outer.Int(Magic);
            // Encode always writes the newest pair, choosing the referenced value exactly when
            // content is supplied.
            outer.Int(content is null ? Version : ReferencedVersion);
            // Schema constant; both readers pass it to CheckpointContentCodec.SchemaGeneration and
            // return false when that yields null.
            outer.Long(1972591018248563736L);
            if (content is not null)
            {
                // Referenced tables carry the content fingerprint and count the content's
                // elements, matching what TryDecode does on read.
                outer.String(content.Fingerprint);
                outer.IncludeElements(content.ElementCount);
            }
            // The pool precedes the payload because TryDecode attaches the pool before it reads
            // any object.
            pool.Write(outer);
            outer.IncludeElements(inner.ElementCount);
            outer.Bytes(payload);
            // The reported total covers content, pool and payload elements.
            elements = outer.ElementCount;
            return outer.Finish();
    }

    /// <summary>
    /// Finds the byte range of the large-string pool without decoding any object. It checks magic,
    /// version and schema, skips the fingerprint for referenced versions, then reads the pool.
    /// poolStart and poolEnd are absolute offsets derived from the bytes left in the reader, and
    /// any format error returns false.
    /// </summary>
    internal static bool TryLocatePool(ReadOnlySpan<byte> bytes, out int poolStart, out string[] pool, out int poolEnd)
    {
        poolStart = poolEnd = 0;
        pool = [];
        if (bytes.Length < 20 || bytes.Length > MaximumBytes) return false;
        try
        {
            var reader = new CheckpointBinary.Reader(bytes, 512 * 1024);
            if (reader.Int() != Magic) return false;
            var version = reader.Int();
            // Versions 6 and 7 are absent from this list because they have no pool.
            if (version is not (PooledVersion or PooledReferencedVersion or MarkerVersion or MarkerReferencedVersion
                or StellarVersion or StellarReferencedVersion or CorrectionVersion or CorrectionReferencedVersion
                or Version or ReferencedVersion)
                || CheckpointContentCodec.SchemaGeneration(reader.Long()) is null) return false;
            // In referenced versions the content fingerprint sits before the pool and is skipped
            // here.
            if (version is PooledReferencedVersion or MarkerReferencedVersion or StellarReferencedVersion
                or CorrectionReferencedVersion or ReferencedVersion) reader.RequiredString();
            // Example: for a 1000-byte input with 960 bytes left after the header, poolStart is
            // 40.
            poolStart = bytes.Length - reader.RemainingBytes;
            pool = CheckpointBinary.LargeStringPool.Read(ref reader);
            poolEnd = bytes.Length - reader.RemainingBytes;
            return true;
        }
        catch (InvalidDataException)
        {
            return false;
        }
    }

    /// <summary>
    /// Overload that decodes without canonical bindings or content and discards the element count.
    /// </summary>
    internal static bool TryDecode(ReadOnlySpan<byte> bytes, SolarSystem system,
        out CheckpointReferences.Reader? references) => TryDecode(bytes, system, out references, out _);

    /// <summary>
    /// Decodes a table in stages: header and version checks, optional content binding, the
    /// large-string pool, then one entry per object. It then validates blueprints and runs the
    /// restore passes for assemblies, navigation, canonical data and automation. Entries refer to
    /// each other by 1-based position, and each pass runs only once the kinds it points at are
    /// concrete. On success it exposes the finished array through a new CheckpointReferences.Reader
    /// and reports the total element count.
    /// </summary>
    internal static bool TryDecode(ReadOnlySpan<byte> bytes, SolarSystem system,
        out CheckpointReferences.Reader? references, out int elementCount,
        CanonicalCheckpointBindings? canonical = null, CheckpointImmutableContent? content = null,
        bool requireContentReferences = false)
    {
        references = null;
        elementCount = 0;
        // Inputs shorter than 20 bytes or over the 16 MiB cap are refused before any parsing.
        if (bytes.Length < 20 || bytes.Length > MaximumBytes) return false;
        try
        {
            var r = new CheckpointBinary.Reader(bytes, 512 * 1024);
            if (r.Int() != Magic) return false;
            var version = r.Int();
            if (version is not (InlineVersion or InlineReferencedVersion or PooledVersion or PooledReferencedVersion
                    or MarkerVersion or MarkerReferencedVersion or StellarVersion or StellarReferencedVersion or
                    CorrectionVersion or CorrectionReferencedVersion or Version or ReferencedVersion) ||
                CheckpointContentCodec.SchemaGeneration(r.Long()) is not {} generation) return false;
            // Every odd version means the table may point into immutable content.
            var contentReferenced = version is InlineReferencedVersion or PooledReferencedVersion or
                MarkerReferencedVersion or StellarReferencedVersion or CorrectionReferencedVersion or ReferencedVersion;
            // Callers that demand content references refuse inline tables even when they would
            // otherwise decode.
            if (requireContentReferences && !contentReferenced) return false;
            if (contentReferenced)
            {
                // A referenced table needs the caller's content, still current and carrying the
                // same fingerprint; otherwise the result is false rather than an exception.
                if (content is null || !content.IsCurrent || r.RequiredString() != content.Fingerprint) return false;
                r.IncludeElements(content.ElementCount);
            }
            // Versions 8 and above carry a pool, which is attached so that later string reads can
            // refer into it.
            if (version is not (InlineVersion or InlineReferencedVersion))
                r.AttachLargeStrings(CheckpointBinary.LargeStringPool.Read(ref r));
            var objects = new object?[r.LargeCount(1)];
            // Marks slots filled from content so that blueprint validation skips them.
            var concrete = new bool[objects.Length];
            var contentIndices = contentReferenced ? new HashSet<int>() : null;
            for (var i = 0; i < objects.Length; i++)
            {
                var kind = (Kind)r.Byte();
                if (kind == Kind.ContentReference)
                {
                    if (!contentReferenced || content is null)
                    {
                        return false;
                    }
                    var contentId = r.Int();
                    // Each content id may appear only once per table; a repeat makes decoding
                    // fail.
                    if (!contentIndices!.Add(contentId))
                    {
                        return false;
                    }
                    objects[i] = content.Resolve(contentId);
                    concrete[i] = true;
                    continue;
                }
                // A referenced table must take blueprints, assemblies and flight programs from
                // content and may never hold them inline.
                if (contentReferenced && kind is Kind.Blueprint or Kind.Assembly or Kind.FlightProgram)
                {
                    return false;
                }
                // Blueprints, control inputs, flight programs and guidance configs are concrete at
                // once, while assemblies and the remaining tags become placeholders for the passes
                // below. Unknown tags end in ReadNavigation's range check and are refused there.
                objects[i] = kind switch
                {
                    Kind.Blueprint => CheckpointContentCodec.ReadGridBlueprint(ref r, generation),
                    Kind.ControlInput => CheckpointContentCodec.ReadControlInput(ref r, generation),
                    Kind.FlightProgram => FlightProgramCodec.Decode(r.String(4 * 1024 * 1024)
                            ?? throw new InvalidDataException("Missing checkpoint program.")),
                    Kind.Assembly => ReadAssembly(ref r),
                    _ => IsCelestialKind(kind) ? new PendingCelestial(kind, r.Blob(4 * 1024 * 1024).ToArray()) : ReadAutomation(kind, ref r)
                };
            }
            // All bytes must be consumed; trailing data makes decoding fail.
            if (!r.Finished) return false;
            for (var i = 0; i < objects.Length; i++)
            {
                // Only inline blueprints are validated here; blueprints from content are used as
                // resolved.
                if (!concrete[i] && objects[i] is GridBlueprint blueprint)
                {
                    ValidateBlueprint(blueprint);
                }
            }
            for (var i = 0; i < objects.Length; i++)
            {
                // Assemblies are resolved first because they point only at blueprints, which are
                // concrete by now.
                if (objects[i] is PendingAssembly assembly) objects[i] = RestoreAssembly(assembly, objects);
            }
            // The element total starts from the reader's own count and grows across every restore
            // pass against the shared 512 Ki ceiling.
            var elements = r.ElementCount;
            // Flag arguments in order: marker windows from version 10, stellar navigation from 12,
            // course corrections from 14, and planner holds only at 16/17.
            RestoreNavigation(system, objects, ref elements,
                version is MarkerVersion or MarkerReferencedVersion or StellarVersion or StellarReferencedVersion
                    or CorrectionVersion or CorrectionReferencedVersion or Version or ReferencedVersion,
                version is StellarVersion or StellarReferencedVersion or CorrectionVersion or CorrectionReferencedVersion or Version or ReferencedVersion,
                version is CorrectionVersion or CorrectionReferencedVersion or Version or ReferencedVersion,
                version is Version or ReferencedVersion);
            // Celestial restoration follows navigation because catalogs resolve gravity multiplier
            // maps decoded there.
            RestoreCelestial(system, objects, ref elements, canonical);
            // Automation runs last, since its specs, tasks and runners may reference objects from
            // any earlier pass.
            RestoreAutomation(system, objects, ref elements);
            references = new CheckpointReferences.Reader(system, objects);
            elementCount = elements;
            return true;
        }
        catch (InvalidDataException) { return false; }
        catch (ArgumentException) { return false; }
        catch (FlightProgramCodecException) { return false; }
    }

    /// <summary>
    /// Reads an assembly's raw fields into a placeholder without checking them; RestoreAssembly
    /// validates them once the blueprints exist.
    /// </summary>
    private static PendingAssembly ReadAssembly(ref CheckpointBinary.Reader r)
    {
        var segments = new int[r.Count(4)];
        for (var i = 0; i < segments.Length; i++) segments[i] = r.Int();
        var chunkIds = new string[r.Count(4)];
        for (var i = 0; i < chunkIds.Length; i++) chunkIds[i] = r.RequiredString();
        var links = new AssemblyLink[r.Count(4)];
        for (var i = 0; i < links.Length; i++) links[i] = CheckpointContentCodec.ReadAssemblyLink(ref r);
        var bonds = new StructureBond[r.Count(4)];
        for (var i = 0; i < bonds.Length; i++) bonds[i] = CheckpointContentCodec.ReadStructureBond(ref r);
        return new PendingAssembly(segments, chunkIds, links, bonds);
    }

    /// <summary>
    /// Validates and rebuilds an assembly. The dimensions must describe a tree: n segments, n chunk
    /// ids and n - 1 links, so 3 segments need exactly 2 links. Part ids must be unique across all
    /// segments, and each link must attach a new child to an already attached parent, starting from
    /// segment 0. Bonds must join parts of different segments, and the links must equal what
    /// StructureSpanningTree derives from the bonds.
    /// </summary>
    private static Assembly RestoreAssembly(PendingAssembly value, object?[] objects)
    {
        if (value.Segments.Length == 0 || value.ChunkIds.Length != value.Segments.Length ||
            value.Links.Length != value.Segments.Length - 1)
        {
            throw new InvalidDataException("Invalid checkpoint structure dimensions.");
        }

        var segments = new GridBlueprint[value.Segments.Length];
        var chunks = new HashSet<string>(StringComparer.Ordinal);
        var parts = new Dictionary<string, int>(StringComparer.Ordinal);
        for (var i = 0; i < segments.Length; i++)
        {
            var index = value.Segments[i];
            // Segment ids are 1-based table positions. Id 0, negative ids, ids past the end and
            // ids of anything but a blueprint are all refused.
            if (index <= 0 || index > objects.Length || objects[index - 1] is not GridBlueprint segment)
            {
                throw new InvalidDataException("Missing checkpoint structure chunk.");
            }
            // Chunk ids must be non-empty and unique under ordinal comparison.
            if (string.IsNullOrEmpty(value.ChunkIds[i]) || !chunks.Add(value.ChunkIds[i]))
            {
                throw new InvalidDataException("Duplicate checkpoint chunk identity.");
            }
            segments[i] = segment;
            foreach (var part in segment.Parts)
            {
                // Maps each part id to its segment index for the link and bond checks below,
                // refusing a part id seen in any earlier segment.
                if (!parts.TryAdd(part.InstanceId, i)) throw new InvalidDataException("Duplicate checkpoint structure part.");
            }
        }
        var attached = new bool[segments.Length];
        // Segment 0 is the root, so links must come in an order where every parent was attached by
        // an earlier link.
        attached[0] = true;
        foreach (var link in value.Links)
        {
            // The uint casts turn negative indices into huge values, so one comparison covers both
            // bounds. Example: links 0→1 then 1→2 pass. Listing 1→2 first fails because segment 1
            // is not yet attached, and a second 0→1 fails because segment 1 already is.
            if ((uint)link.ParentSegment >= segments.Length || (uint)link.ChildSegment >= segments.Length ||
                !attached[link.ParentSegment] || attached[link.ChildSegment] ||
                !parts.ContainsKey(link.AnchorPartId) || !parts.ContainsKey(link.ChildAnchorPartId) ||
                !Finite(link.RestAngle, link.PivotParent, link.PivotChild) ||
                !Finite(0.0, link.Axis, link.Axis))
            {
                throw new InvalidDataException("Invalid checkpoint pose tree.");
            }
            attached[link.ChildSegment] = true;
        }
        var bondIds = new HashSet<string>(StringComparer.Ordinal);
        foreach (var bond in value.Bonds)
        {
            // parent and child here are segment indices, so a bond between two parts of the same
            // segment is refused. Bond ids must be unique, and prismatic bonds need a unit axis,
            // with squared length within 1e-6 of 1.
            if (!parts.TryGetValue(bond.ParentPartId, out var parent) ||
                !parts.TryGetValue(bond.ChildPartId, out var child) || parent == child ||
                !bondIds.Add(bond.Id) ||
                !Finite(bond.RestAngle, bond.PivotParent, bond.PivotChild) ||
                !Finite(0.0, bond.Axis, bond.Axis) ||
                (bond.Kind == BondKind.Prismatic &&
                 Math.Abs(bond.Axis.LengthSquared - 1.0) > 1e-6))
                  throw new InvalidDataException("Invalid checkpoint structure bond.");
        }
        // The stored pose tree must match the derived tree link for link and in order, with exact
        // equality for rest angles, pivots and axes.
        var expectedLinks = StructureSpanningTree.Derive(segments, value.Bonds).Links;
        if (expectedLinks.Count != value.Links.Length)
        {
            throw new InvalidDataException("Incomplete checkpoint bond graph.");
        }
        for (var i = 0; i < expectedLinks.Count; i++)
        {
            var expected = expectedLinks[i];
            var restored = value.Links[i];
            if (expected.Kind != restored.Kind || expected.ParentSegment != restored.ParentSegment ||
                expected.ChildSegment != restored.ChildSegment ||
                expected.AnchorPartId != restored.AnchorPartId ||
                expected.ChildAnchorPartId != restored.ChildAnchorPartId ||
                !expected.PivotParent.Equals(restored.PivotParent) ||
                !expected.PivotChild.Equals(restored.PivotChild) ||
                expected.RestAngle != restored.RestAngle ||
                !expected.Axis.Equals(restored.Axis) || expected.JointAngleInverted != restored.JointAngleInverted)
            {
                throw new InvalidDataException("Checkpoint pose tree disagrees with its bonds.");
            }
        }
        // The validated arrays are reused as they are.
        return new Assembly { Segments = segments, ChunkIds = value.ChunkIds, Links = value.Links, Bonds = value.Bonds };
    }

    /// <summary>
    /// True when the angle and both components of both vectors are finite; NaN or either infinity
    /// fails.
    /// </summary>
    private static bool Finite(double angle, Vec2D parent, Vec2D child) => double.IsFinite(angle)
        && double.IsFinite(parent.X) && double.IsFinite(parent.Y) && double.IsFinite(child.X)
        && double.IsFinite(child.Y);

    /// <summary>
    /// Requires non-empty instance and catalog ids for every part and instance ids that are unique
    /// within the blueprint under ordinal comparison.
    /// </summary>
    private static void ValidateBlueprint(GridBlueprint blueprint)
    {
        var ids = new HashSet<string>(StringComparer.Ordinal);
        foreach (var part in blueprint.Parts)
        {
            if (string.IsNullOrEmpty(part.InstanceId) || string.IsNullOrEmpty(part.CatalogId) || !ids.Add(part.InstanceId))
            {
                throw new InvalidDataException("Invalid checkpoint part identity.");
            }
        }
    }

    /// <summary>
    /// Registers each rule's guidance spec and handoff mission across every phase and the global
    /// rules, matching the ids WriteMission writes.
    /// </summary>
    private static void CollectMissionReferences(MissionProgram program, CheckpointReferences.Writer references)
    {
        void Collect(IReadOnlyList<ProgramRule> rules)
        {
            foreach (var rule in rules)
            {
                references.Register(rule.Guidance);
                references.Register(rule.Handoff);
            }
        }
        foreach (var phase in program.Phases) Collect(phase.Rules);
        Collect(program.GlobalRules);
    }

    /// <summary>
    /// Writes a mission as name, lock flag, phases with their rules, global rules, then role
    /// bindings. Each rule stores label, trigger, actions, guidance id, success and failure
    /// transitions, and handoff id, in the order ReadRules reads them.
    /// </summary>
    private static void WriteMission(CheckpointBinary.Writer w, MissionProgram program, CheckpointReferences.Writer references)
    {
        void WriteRules(IReadOnlyList<ProgramRule> rules)
        {
            w.Count(rules.Count);
            foreach (var rule in rules)
            {
                w.String(rule.Label); WriteTrigger(w, rule.Trigger);
                w.Count(rule.Actions.Count);
                foreach (var action in rule.Actions) { w.Int((int)action.Kind); w.Double(action.Value); w.String(action.Role); w.String(action.BodyId); w.Int((int)action.SasMode); }
                w.Int(references.Register(rule.Guidance)); WriteTransition(w, rule.Then); WriteTransition(w, rule.OnFailure); w.Int(references.Register(rule.Handoff));
            }
        }
        w.String(program.Name); w.Bool(program.CinematicLock); w.Count(program.Phases.Count);
        foreach (var phase in program.Phases) { w.String(phase.Name); WriteRules(phase.Rules); }
        WriteRules(program.GlobalRules); w.Count(program.Roles.Count);
        // Each role is written as name, catalog id, then its part instance ids.
        foreach (var role in program.Roles) { w.String(role.Name); w.String(role.CatalogId); w.Count(role.PartInstanceIds.Count); foreach (var id in role.PartInstanceIds) w.String(id); }
    }

    /// <summary>
    /// Reads a mission into a placeholder, bounding every list: 12 phases, 8 rules per list, 4
    /// actions per rule, 24 roles and 256 parts per role. Guidance and handoff stay integer ids
    /// until RestoreMissions.
    /// </summary>
    private static PendingMission ReadMission(ref CheckpointBinary.Reader r)
    {
        var name = r.RequiredString(); var locked = r.Bool(); var phases = new PendingPhase[ReadBoundedCount(ref r, PhaseBudget)];
        for (var i = 0; i < phases.Length; i++) phases[i] = new(r.RequiredString(), ReadRules(ref r, RuleBudget));
        var globals = ReadRules(ref r, RuleBudget); var roles = new RoleBinding[ReadBoundedCount(ref r, RoleBudget)];
        // Values are read as name, catalog, parts, while RoleBinding takes them as name, parts,
        // catalog.
        for (var i = 0; i < roles.Length; i++) { var role = r.RequiredString(); var catalog = r.RequiredString(); var partCount = ReadBoundedCount(ref r, PartsPerRoleBudget); var parts = new string[partCount]; for (var p = 0; p < partCount; p++) parts[p] = r.RequiredString(); roles[i] = new(role, parts, catalog); }
        return new(name, locked, phases, globals, roles);
    }

    private static PendingRule[] ReadRules(ref CheckpointBinary.Reader r, int maximum = RuleBudget)
    {
        var rules = new PendingRule[ReadBoundedCount(ref r, maximum)];
        for (var i = 0; i < rules.Length; i++)
        {
            var label = r.RequiredString(); var trigger = ReadTrigger(ref r);
            var actions = new ProgramAction[ReadBoundedCount(ref r, ActionBudget)];
            for (var p = 0; p < actions.Length; p++) actions[p] = new(ReadEnum<ActionKind>(ref r), r.Double(), r.String(4096)!, r.String(4096)!, ReadEnum<SasHoldMode>(ref r));
            // Arguments are read left to right in written order: guidance id, then transition,
            // failure transition and handoff id.
            rules[i] = new(label, trigger, actions, r.Int(), ReadTransition(ref r), ReadTransition(ref r), r.Int());
        }
        return rules;
    }

    /// <summary>
    /// Reads a count and refuses the mission if it exceeds the list's ceiling.
    /// </summary>
    private static int ReadBoundedCount(ref CheckpointBinary.Reader r, int maximum)
    {
        var count = r.Count(1);
        if (count > maximum) throw new InvalidDataException("Checkpoint mission content exceeds its limit.");
        return count;
    }

    /// <summary>
    /// Triggers nest one level only: a trigger may carry an And trigger, but that one may not carry
    /// another. Example: A and B is written, while A and (B and C) throws during writing.
    /// ReadTrigger applies the same depth rule.
    /// </summary>
    private static void WriteTrigger(CheckpointBinary.Writer w, ProgramTrigger trigger, bool nested = false)
    { w.Int((int)trigger.Kind); w.Double(trigger.Value); w.String(trigger.BodyId); w.String(trigger.Role); w.Bool(trigger.And is not null); if (trigger.And is not null) { if (nested) throw new InvalidDataException("Checkpoint trigger nesting exceeds its limit."); WriteTrigger(w, trigger.And, true); } }
    private static ProgramTrigger ReadTrigger(ref CheckpointBinary.Reader r, bool nested = false)
    { var kind = ReadEnum<TriggerKind>(ref r); var value = r.Double(); var body = r.String(4096); var role = r.String(4096); ProgramTrigger? second = null; if (r.Bool()) { if (nested) throw new InvalidDataException("Checkpoint trigger nesting exceeds its limit."); second = ReadTrigger(ref r, true); } return new(kind, value, body, role, second); }
    /// <summary>
    /// A transition is written as kind, phase index, then message.
    /// </summary>
    private static void WriteTransition(CheckpointBinary.Writer w, RuleTransition transition) { w.Int((int)transition.Kind); w.Int(transition.PhaseIndex); w.String(transition.Message); }
    private static RuleTransition ReadTransition(ref CheckpointBinary.Reader r) => new(ReadEnum<TransitionKind>(ref r), r.Int(), r.String(4096)!);

    /// <summary>
    /// Replaces PendingMission placeholders with MissionProgram objects. A mission is built only
    /// when none of its handoff ids points at a still-pending mission, and the array is swept
    /// twice. Example: with id 1 handing off to id 2 and id 2 to nothing, the first sweep skips 1
    /// and builds 2, and the second builds 1. Two missions handing off to each other are never
    /// built and fail decoding.
    /// </summary>
    private static void RestoreMissions(object?[] objects)
    {
        for (var pass = 0; pass < 2; pass++)
        {
            for (var index = 0; index < objects.Length; index++)
            {
                if (objects[index] is not PendingMission pending) continue;
                var ready = Mapped(pending.Globals, objects);
                foreach (var phase in pending.Phases) ready &= Mapped(phase.Rules, objects);
                if (!ready) continue;
                var phases = new ProgramPhase[pending.Phases.Length];
                for (var phase = 0; phase < phases.Length; phase++) phases[phase] = new(pending.Phases[phase].Name, Materialize(pending.Phases[phase].Rules, objects));
                objects[index] = new MissionProgram(pending.Name, phases, Materialize(pending.Globals, objects), pending.Roles, pending.Locked);
            }
        }
        // Any mission still pending after both sweeps fails the decode.
        foreach (var value in objects) if (value is PendingMission) throw new InvalidDataException("Unresolved checkpoint mission dependencies.");
    }

    /// <summary>
    /// Only handoffs are checked, because guidance ids point at specs that RestoreAutomation made
    /// concrete before it called RestoreMissions.
    /// </summary>
    private static bool Mapped(PendingRule[] rules, object?[] objects)
    { foreach (var rule in rules) if (Resolve(rule.Handoff, objects) is PendingMission) return false; return true; }

    /// <summary>
    /// Mission-local id lookup: 0 means no reference, 1..objects.Length selects objects[id - 1],
    /// and anything else is refused.
    /// </summary>
    private static object? Resolve(int id, object?[] objects)
        => id == 0 ? null : id is > 0 and <= int.MaxValue && id <= objects.Length
            ? objects[id - 1] : throw new InvalidDataException("Invalid checkpoint mission reference.");

    /// <summary>
    /// Returns null for id 0 or an empty slot, and refuses a non-null object of the wrong type.
    /// </summary>
    private static T? Required<T>(int id, object?[] objects) where T : class
        => Resolve(id, objects) is null ? null : Resolve(id, objects) as T ?? throw new InvalidDataException("Wrong checkpoint mission reference type.");

    /// <summary>
    /// Builds concrete rules, resolving each guidance id to a spec and each handoff id to a built
    /// mission.
    /// </summary>
    private static ProgramRule[] Materialize(PendingRule[] rules, object?[] objects)
    {
        var restored = new ProgramRule[rules.Length];
        for (var i = 0; i < rules.Length; i++)
        {
            var rule = rules[i];
            restored[i] = new(rule.Label, rule.Trigger, rule.Actions, Required<GuidanceTaskSpec>(rule.Guidance, objects),
                rule.Then, rule.Failure, Required<MissionProgram>(rule.Handoff, objects));
        }
        return restored;
    }

    /// <summary>
    /// Tags navigation values by runtime type. Any IReadOnlyDictionary&lt;string, double&gt; is
    /// taken as a gravity multiplier map. Unsupported types throw, which is how collection and
    /// writing refuse unknown objects.
    /// </summary>
    private static Kind NavigationKind(object? value) => value switch
    {
        IReadOnlyDictionary<string, double> => Kind.GravityMultipliers,
        Nav.KeplerianElements => Kind.Orbit, Nav.EncounterPrediction => Kind.Encounter,
        Nav.RendezvousPass => Kind.Rendezvous, Nav.BodyInterceptPrediction => Kind.Intercept,
        Nav.CaptureBurnMarker => Kind.CaptureMarker, Nav.TransferSolution => Kind.TransferSolution,
        Nav.ManeuverPlan => Kind.ManeuverPlan, PilotNavigationState => Kind.Navigation,
        FuelTransfer => Kind.FuelTransfer,
        _ => throw new InvalidDataException("Unsupported checkpoint reference type.")
    };

    /// <summary>
    /// Registers nested navigation references, the same ones WriteNavigation passes to Register.
    /// The NavigationKind call only checks the type, and its result is discarded.
    /// </summary>
    private static void CollectNavigationReferences(object? value, CheckpointReferences.Writer refs)
    {
        NavigationKind(value);
        switch (value)
        {
            case PilotNavigationState navigation:
                refs.Register(navigation.Transfer);
                refs.Register(navigation.ManeuverPlan);
                refs.Register(navigation.CaptureBurnMarker);
                // The Lagrange checkpoint snapshot is taken here only to reach its gravity
                // multipliers; WriteNavigation takes its own snapshot.
                if (navigation.LagrangeNavigation is { } lagrange) refs.Register(lagrange.Capture().Gravity.CheckpointMultipliers);
                if (navigation.StellarDeparture is { } departure)
                {
                    foreach (var leg in departure.Legs) refs.Register(leg.Elements);
                }
                if (navigation.GravityAssistProposal is { } assist)
                {
                    refs.Register(assist.DepartureSolution);
                    foreach (var leg in assist.TrajectoryLegs) refs.Register(leg.Elements);
                }
                break;
            case ManeuverPlan plan:
                refs.Register(plan.DeltaVSource);
                break;
            case BodyInterceptPrediction intercept:
                refs.Register(intercept.TransferOrbit);
                break;
            case CaptureBurnMarker marker:
                refs.Register(marker.Gravity.CheckpointMultipliers);
                break;
            case TransferSolution solution:
                refs.Register(solution.Gravity.CheckpointMultipliers);
                refs.Register(solution.PredictedOrbit);
                refs.Register(solution.Encounter);
                refs.Register(solution.BodyIntercept);
                refs.Register(solution.VelocityMatch);
                if (solution.RendezvousPasses is not null)
                {
                    foreach (var pass in solution.RendezvousPasses) refs.Register(pass);
                }
                if (solution.RendezvousCache is { } cache)
                {
                    refs.Register(cache.VesselOrbit);
                    refs.Register(cache.TargetOrbit);
                }
                refs.Register(solution.CorrectionSearchedOrbit);
                break;
        }
    }
    /// <summary>
    /// Writes a navigation entry as its tag plus a blob from a separate 4 MiB writer. Nested
    /// objects go in as table ids, and the blob's element count is added to the enclosing writer.
    /// </summary>
    private static void WriteNavigation(CheckpointBinary.Writer enclosing, object? value, CheckpointReferences.Writer refs)
    {
        enclosing.Byte((byte)NavigationKind(value));
        var w = new CheckpointBinary.Writer(4 * 1024 * 1024, "navigation object", 512 * 1024);
        switch (value)
        {
            case IReadOnlyDictionary<string, double> gravity:
                // The map is written in enumeration order; ReadGravityMap refuses duplicate ids.
                w.Count(gravity.Count); foreach (var pair in gravity) { w.String(pair.Key); w.Double(pair.Value); }
                break;
            case Nav.KeplerianElements orbit: WriteOrbit(w, orbit); break;
            case Nav.EncounterPrediction encounter: w.Double(encounter.EncounterTime); WriteVector(w, encounter.EncounterPointParentFrame); w.Double(encounter.MinDistance); w.Bool(encounter.InSoi); break;

            case Nav.RendezvousPass rendezvous: w.Double(rendezvous.EncounterTime); WriteVector(w, rendezvous.VesselPosition); WriteVector(w, rendezvous.TargetPosition); w.Double(rendezvous.MinDistance); WriteVector(w, rendezvous.RelativeVelocity); break;

            // Field order matches the Intercept branch of ReadNavigationValue, with the
            // course-correction flag last so that readers without that flag stop before it.
            case Nav.BodyInterceptPrediction intercept: w.Double(intercept.BurnTime); WriteVector(w, intercept.BurnPosition); w.Double(intercept.EncounterTime); WriteVector(w, intercept.EncounterPosition); WriteVector(w, intercept.TargetPosition); w.Double(intercept.MissDistance); w.Bool(intercept.InSoi); WriteOptionalDouble(w, intercept.BurnDeltaV); WriteOptionalVector(w, intercept.ProxyBurnWorldPosition); w.String(intercept.ProxyBodyId); w.Int(refs.Register(intercept.TransferOrbit)); w.Double(intercept.TransferArrivalTrueAnomaly); WriteObjective(w, intercept.Objective); w.Bool(intercept.IsCourseCorrection); break;
            case Nav.CaptureBurnMarker marker: WriteGravity(w, marker.Gravity, refs); w.String(marker.VesselId); w.String(marker.BodyId); w.String(marker.FinalBodyId); w.String(marker.FinalVesselId); WriteVector(w, marker.BurnPosition); w.Double(marker.BurnTime); w.Double(marker.VisibilityOrbitSize); w.Bool(marker.ManeuverBurnHoldActive); w.Double(marker.ProtectionSeconds); break;
            case Nav.TransferSolution transfer: WriteTransfer(w, transfer, refs); break;
            case Nav.ManeuverPlan plan: WritePlan(w, plan, refs); break;
            case PilotNavigationState navigation:
                w.String(navigation.TargetBodyId); w.String(navigation.TargetVesselId); w.Int(refs.Register(navigation.Transfer));
                w.Int(refs.Register(navigation.ManeuverPlan)); w.Int(refs.Register(navigation.CaptureBurnMarker)); WriteGravityAssist(w, navigation, refs);
                WriteStellarNavigation(w, navigation, refs);
                // The Lagrange section is written only when a target or a navigation exists.
                // Without either, the blob ends here and ReadNavigationWithLagrange stops on
                // Finished.
                if (navigation.LagrangeTarget is not null || navigation.LagrangeNavigation is not null)
                {
                    w.Bool(navigation.LagrangeTarget is not null);
                    if (navigation.LagrangeTarget is { } target) WriteLagrangeTarget(w, target);
                    w.Bool(navigation.LagrangeNavigation is not null);
                    if (navigation.LagrangeNavigation is { } lagrange)
                    {
                        // The capture snapshot supplies every Lagrange field written below.
                        var capture = lagrange.Capture();
                        WriteDestination(w, capture.Destination); w.String(capture.PilotId); WriteGravity(w, capture.Gravity, refs);
                        WriteLagrangeRoute(w, capture.Route); w.Bool(capture.BurnStarted); w.Bool(capture.BurnComplete);
                        WriteVector(w, capture.HeldDirection); w.Bool(capture.Approaching); w.Bool(capture.Arrived); w.Double(capture.LastAttempt);
                        w.Double(capture.LastPrediction); w.Double(capture.TransferArrival); w.String(capture.Failure); w.Bool(capture.HoldDue);
                        w.Bool(capture.Matched);
                        // The preparation burn's presence flag is always written when a Lagrange
                        // navigation exists.
                        w.Bool(capture.Preparation is not null);
                        if (capture.Preparation is { } preparation)
                        {
                            w.Int((int)preparation.Phase); w.String(preparation.PrimaryId); w.Double(preparation.Time);
                            WriteVector(w, preparation.Position); w.Double(preparation.WindowSeconds);
                        }
                    }
                }
                break;
            case FuelTransfer transfer:
                // Source part ids are always present, while destination part ids follow a presence
                // flag.
                w.String(transfer.VesselId); w.Int((int)transfer.Kind); WriteSet(w, transfer.SourcePartIds);
                w.String(transfer.SourceTankInstanceId); w.Bool(transfer.DestPartIds is not null);
                if (transfer.DestPartIds is not null) WriteSet(w, transfer.DestPartIds);
                w.String(transfer.DestTankInstanceId); w.Bool(transfer.Completed); break;
        }
        enclosing.IncludeElements(w.ElementCount);
        enclosing.Blob(w.Finish());
    }
    /// <summary>
    /// Keeps a navigation blob unparsed until RestoreNavigation; only tags 14 through 23 are
    /// accepted.
    /// </summary>
    private static PendingNavigation ReadNavigation(Kind kind, ref CheckpointBinary.Reader r)
    {
        if (kind is < Kind.GravityMultipliers or > Kind.FuelTransfer)
        {
            throw new InvalidDataException("Unknown checkpoint reference type.");
        }
        return new PendingNavigation(kind, r.Blob(4 * 1024 * 1024).ToArray());
    }

    /// <summary>
    /// Decodes navigation blobs in dependency order: gravity maps; orbits, encounters and
    /// rendezvous passes; intercepts (which reference orbits); capture markers and transfer
    /// solutions (gravity and predictions); maneuver plans (intercepts); navigation states
    /// (transfers, plans, markers); and fuel transfers. The version flags pass through to the
    /// readers that gate optional fields.
    /// </summary>
    private static void RestoreNavigation(SolarSystem system, object?[] objects, ref int elements,
        bool markerWindows, bool stellarNavigation, bool courseCorrections, bool plannerHolds)
    {
        foreach (var phase in new[] { Kind.GravityMultipliers, Kind.Orbit, Kind.Encounter, Kind.Rendezvous,
            Kind.Intercept, Kind.CaptureMarker, Kind.TransferSolution, Kind.ManeuverPlan, Kind.Navigation,
            Kind.FuelTransfer })
        {
            // A fresh reader per phase sees the values decoded in earlier phases.
            var references = new CheckpointReferences.Reader(system, objects);
            for (var index = 0; index < objects.Length; index++)
            {
                if (objects[index] is not PendingNavigation pending || pending.Kind != phase) continue;
                var r = new CheckpointBinary.Reader(pending.State, 512 * 1024);
                objects[index] = ReadNavigationValue(phase, ref r, references, markerWindows, stellarNavigation,
                    courseCorrections, plannerHolds);
                // Each blob must be consumed exactly.
                if (!r.Finished) throw new InvalidDataException("Trailing checkpoint navigation data.");
                elements += r.ElementCount;
                if (elements > 512 * 1024) throw CheckpointBudget.LimitExceeded(Section, "element");
            }
        }
    }

    /// <summary>
    /// Reads one navigation value. Object initializer members are evaluated in textual order, so
    /// the reads follow the order WriteNavigation wrote. When a flag is off, its field is not read
    /// and keeps a default value.
    /// </summary>
    private static object ReadNavigationValue(Kind kind, ref CheckpointBinary.Reader r,
        CheckpointReferences.Reader refs, bool markerWindows, bool stellarNavigation,
        bool courseCorrections, bool plannerHolds) => kind switch
        {
            Kind.GravityMultipliers => ReadGravityMap(ref r, refs),
            Kind.Orbit => ReadOrbit(ref r),
            Kind.Encounter => new Nav.EncounterPrediction { EncounterTime = r.Double(), EncounterPointParentFrame = ReadVector(ref r),
                MinDistance = r.Double(), InSoi = r.Bool() },
            Kind.Rendezvous => new Nav.RendezvousPass { EncounterTime = r.Double(), VesselPosition = ReadVector(ref r),
                TargetPosition = ReadVector(ref r), MinDistance = r.Double(), RelativeVelocity = ReadVector(ref r) },
            Kind.Intercept => new Nav.BodyInterceptPrediction { BurnTime = r.Double(), BurnPosition = ReadVector(ref r),
                EncounterTime = r.Double(), EncounterPosition = ReadVector(ref r), TargetPosition = ReadVector(ref r),
                MissDistance = r.Double(), InSoi = r.Bool(), BurnDeltaV = ReadOptionalDouble(ref r),
                ProxyBurnWorldPosition = ReadOptionalVector(ref r), ProxyBodyId = r.String(4096)!,
                TransferOrbit = refs.Resolve<Nav.KeplerianElements>(r.Int()),
                TransferArrivalTrueAnomaly = r.Double(), Objective = ReadObjective(ref r),
                // Older snapshots carry no course-correction flag.
                IsCourseCorrection = courseCorrections && r.Bool() },
            Kind.CaptureMarker => ReadCapture(ref r, refs, markerWindows),
            Kind.TransferSolution => ReadTransfer(ref r, refs, markerWindows, courseCorrections, plannerHolds),
            Kind.ManeuverPlan => ReadPlan(ref r, refs, stellarNavigation, plannerHolds),
            Kind.Navigation => ReadNavigationWithLagrange(ref r, refs, stellarNavigation),
            Kind.FuelTransfer => new FuelTransfer { VesselId = r.RequiredString(),
                Kind = ReadEnum<TransferResource>(ref r), SourcePartIds = ReadSet(ref r),
                SourceTankInstanceId = r.String(4096), DestPartIds = r.Bool() ? ReadSet(ref r) : null,
                DestTankInstanceId = r.String(4096), Completed = r.Bool() },
            _ => throw new InvalidDataException("Unknown checkpoint navigation type.")
        };

    /// <summary>
    /// Reads a navigation state, then its optional Lagrange section. A Lagrange target excludes
    /// body, vessel and stellar targets. Last attempt and last prediction refuse NaN and positive
    /// infinity, leaving negative infinity allowed. Transfer arrival refuses either infinity,
    /// leaving NaN allowed. The held direction must have a finite squared length.
    /// </summary>
    private static PilotNavigationState ReadNavigationWithLagrange(ref CheckpointBinary.Reader r,
        CheckpointReferences.Reader refs, bool stellarNavigation)
    {
        var navigation = ReadPilotNavigationWithStellar(ref r, refs, stellarNavigation);
        // A blob that ends here has no Lagrange section.
        if (r.Finished) return navigation;
        if (r.Bool())
        {
            var target = ReadLagrangeTarget(ref r);
            if (navigation.TargetBodyId is not null || navigation.TargetVesselId is not null ||
                navigation.StellarTarget is not null)
                throw new InvalidDataException("Invalid checkpoint Lagrange target.");
            navigation.LagrangeTarget = target;
        }
        if (r.Bool())
        {
            var destination = ReadDestination(ref r);
            var pilotId = r.String(4096);
            var gravity = ReadGravity(ref r, refs);
            var route = ReadLagrangeRoute(ref r, refs);
            // Positional arguments follow the writer: burn started, burn complete, held direction,
            // approaching, arrived, last attempt, last prediction, transfer arrival, failure, hold
            // due, matched; the preparation starts null.
            var capture = new LagrangeNavigation.Checkpoint(destination, pilotId, gravity, route,
                r.Bool(), r.Bool(), ReadVector(ref r), r.Bool(), r.Bool(), r.Double(), r.Double(), r.Double(),
                r.String(4096), r.Bool(), r.Bool(), null);
            // If the blob ends before the preparation flag, no preparation burn is set.
            if (!r.Finished && r.Bool())
            {
                var preparation = new LagrangeNavigation.PreparationBurn(
                    ReadEnum<ManeuverPhase>(ref r), r.String(4096) ?? throw new InvalidDataException("Invalid Lagrange preparation burn."),
                    r.Double(), ReadVector(ref r), r.Double());
                // The preparation needs a finite time, a finite non-negative window and a position
                // with finite squared length.
                if (!double.IsFinite(preparation.Time) || !double.IsFinite(preparation.WindowSeconds) ||
                    preparation.WindowSeconds < 0.0 || !double.IsFinite(preparation.Position.LengthSquared))
                {
                    throw new InvalidDataException("Invalid Lagrange preparation burn.");
                }
                capture = capture with { Preparation = preparation };
            }
            if (double.IsNaN(capture.LastAttempt) || double.IsPositiveInfinity(capture.LastAttempt) ||
                double.IsNaN(capture.LastPrediction) || double.IsPositiveInfinity(capture.LastPrediction) ||
                double.IsInfinity(capture.TransferArrival) || !double.IsFinite(capture.HeldDirection.LengthSquared))
            {
                throw new InvalidDataException("Invalid Lagrange navigation timing.");
            }
            navigation.LagrangeNavigation = LagrangeNavigation.Restore(capture);
        }
        return navigation;
    }

    /// <summary>
    /// Destination tag is 0 for none, 1 for a point, 2 for a vessel and 3 for a body, tested in
    /// that order, so a destination with both a point and a vessel is written as a point only.
    /// </summary>
    private static void WriteDestination(CheckpointBinary.Writer w, NavDestination? destination)
    {
        w.Byte(destination?.Point is not null ? (byte)1
            : destination?.VesselId is not null ? (byte)2
            : destination?.BodyId is not null ? (byte)3 : (byte)0);
        if (destination?.Point is { } point) WriteLagrangeTarget(w, point);
        else if (destination?.VesselId is { } vessel) w.String(vessel);
        else if (destination?.BodyId is { } body) w.String(body);
    }

    /// <summary>
    /// Unknown destination tags are refused; tags 2 and 3 require a non-null id.
    /// </summary>
    private static NavDestination? ReadDestination(ref CheckpointBinary.Reader r)
    {
        switch (r.Byte())
        {
            case 0: return null;
            case 1: return NavDestination.ToPoint(ReadLagrangeTarget(ref r));
            case 2: return NavDestination.ToVessel(r.RequiredString());
            case 3: return NavDestination.ToBody(r.RequiredString());
            default: throw new InvalidDataException("Invalid checkpoint route destination.");
        }
    }

    private static void WriteLagrangeTarget(CheckpointBinary.Writer w, LagrangeTarget target)
    { w.String(target.PrimaryId); w.String(target.SecondaryId); w.Int(target.Number); }

    /// <summary>
    /// Lagrange point numbers outside 1..5 are refused.
    /// </summary>
    private static LagrangeTarget ReadLagrangeTarget(ref CheckpointBinary.Reader r)
    {
        var target = new LagrangeTarget(r.RequiredString(), r.RequiredString(), r.Int());
        if (target.Number is < 1 or > 5) throw new InvalidDataException("Invalid checkpoint Lagrange target.");
        return target;
    }

    /// <summary>
    /// Writes an optional route: planned time, burn, coast and flight nodes, arrival, destination
    /// state, optional pass, both draw paths, note and follow-up burn, in the order
    /// ReadLagrangeRoute reads them.
    /// </summary>
    private static void WriteLagrangeRoute(CheckpointBinary.Writer w, LagrangeRoute? route)
    {
        w.Bool(route is not null);
        if (route is null) return;
        w.Double(route.PlannedAt); WriteLagrangeBurn(w, route.Burn); WriteFlightNodes(w, route.Coast);
        WriteFlightNodes(w, route.Flight); w.Double(route.ArrivalTime); WriteState(w, route.Destination);
        w.Bool(route.Pass is not null);
        if (route.Pass is { } pass)
        {
            w.Double(pass.Time); w.Double(pass.Distance); w.String(pass.FrameId);
            WriteVector(w, pass.VesselRelative); WriteVector(w, pass.PointRelative);
        }
        WriteDrawPoints(w, route.CoastPath); WriteDrawPoints(w, route.FlightPath); w.String(route.Note);
        WriteLagrangeBurn(w, route.FollowUp);
    }

    private static void WriteLagrangeBurn(CheckpointBinary.Writer w, LagrangeBurn? burn)
    {
        w.Bool(burn is not null);
        if (burn is null) return;
        w.Int((int)burn.Kind); w.Double(burn.Time); WriteVector(w, burn.DeltaVelocity);
        w.Double(burn.WindowSeconds); w.String(burn.FrameId); WriteVector(w, burn.Relative);
    }

    /// <summary>
    /// Reads an optional burn of kind 0 or 1 with finite time, delta-v, window and relative vector.
    /// Its frame id is resolved to a known body's id, and LagrangeRoutePlanner must accept the
    /// window.
    /// </summary>
    private static LagrangeBurn? ReadLagrangeBurn(ref CheckpointBinary.Reader r, CheckpointReferences.Reader refs)
    {
        if (!r.Bool()) return null;
        var kind = r.Int();
        if (kind is < 0 or > 1)
            throw new InvalidDataException("Invalid Lagrange burn.");
        var burn = new LagrangeBurn((LagrangeBurnKind)kind, FiniteDouble(ref r), FiniteVector(ref r),
            FiniteDouble(ref r), refs.Body(r.RequiredString()).Id, FiniteVector(ref r));
        if (!LagrangeRoutePlanner.IsValidBurnWindow(burn.WindowSeconds)) throw new InvalidDataException("Invalid Lagrange burn window.");
        return burn;
    }

    /// <summary>
    /// Reads an optional route and enforces its shape. Coast always needs at least 1 node. With a
    /// burn, flight needs at least 2 nodes, the flight path at least 1 point, and the burn time
    /// must satisfy planned &lt;= time &lt; arrival. Without a burn, coast needs at least 2 nodes
    /// and the coast path at least 1 point.
    /// </summary>
    private static LagrangeRoute? ReadLagrangeRoute(ref CheckpointBinary.Reader r, CheckpointReferences.Reader refs)
    {
        if (!r.Bool()) return null;
        var planned = FiniteDouble(ref r); var burn = ReadLagrangeBurn(ref r, refs);
        var coast = ReadFlightNodes(ref r); var flight = ReadFlightNodes(ref r);
        var arrival = FiniteDouble(ref r); var destination = ReadState(ref r);
        var pass = r.Bool() ? new LagrangePass(FiniteDouble(ref r), FiniteDouble(ref r),
            refs.Body(r.RequiredString()).Id, FiniteVector(ref r), FiniteVector(ref r)) : null;
        var coastPath = ReadDrawPoints(ref r, refs); var flightPath = ReadDrawPoints(ref r, refs);
        var note = r.String(4096);
        var followUp = ReadLagrangeBurn(ref r, refs);
        if (coast.Length < 1 || burn is not null && flight.Length < 2 ||
            burn is null && coast.Length < 2 ||
            (burn is null ? coastPath : flightPath).Length < 1 ||
            burn is not null && (burn.Time < planned || !(burn.Time < arrival)))
        {
            throw new InvalidDataException("Invalid Lagrange route.");
        }
        return new LagrangeRoute(planned, burn, coast, flight, arrival, destination, pass, coastPath, flightPath)
        { Note = note, FollowUp = followUp };
    }

    private static void WriteState(CheckpointBinary.Writer w, OrbitState state)
    { WriteVector(w, state.Position); WriteVector(w, state.Velocity); }
    private static OrbitState ReadState(ref CheckpointBinary.Reader r)
        => new(FiniteVector(ref r), FiniteVector(ref r));
    /// <summary>
    /// Reads a double and refuses NaN or either infinity.
    /// </summary>
    private static double FiniteDouble(ref CheckpointBinary.Reader r)
    { var value = r.Double(); if (!double.IsFinite(value)) throw new InvalidDataException("Non-finite Lagrange value."); return value; }
    private static Vec2D FiniteVector(ref CheckpointBinary.Reader r) => new(FiniteDouble(ref r), FiniteDouble(ref r));

    /// <summary>
    /// Each node is written as time, then position and velocity.
    /// </summary>
    private static void WriteFlightNodes(CheckpointBinary.Writer w, FlightNode[] nodes)
    {
        w.Count(nodes.Length);
        foreach (var node in nodes) { w.Double(node.Time); WriteState(w, node.State); }
    }

    /// <summary>
    /// Reads at most 256 nodes whose times never decrease; equal neighbouring times are allowed,
    /// and each value must be finite.
    /// </summary>
    private static FlightNode[] ReadFlightNodes(ref CheckpointBinary.Reader r)
    {
        var count = r.Count(40);
        if (count > 256) throw new InvalidDataException("Invalid Lagrange trajectory samples.");
        var nodes = new FlightNode[count];
        for (var i = 0; i < count; i++)
        {
            nodes[i] = new FlightNode(FiniteDouble(ref r), ReadState(ref r));
            if (i > 0 && !(nodes[i].Time >= nodes[i - 1].Time)) throw new InvalidDataException("Unordered Lagrange trajectory.");
        }
        return nodes;
    }

    /// <summary>
    /// Writes a frame table once, then each point as time, frame index and relative vector.
    /// Example: points in frames A, A, B give the table [A, B] and indices 0, 0, 1.
    /// </summary>
    private static void WriteDrawPoints(CheckpointBinary.Writer w, LagrangeDrawPoint[] points)
    {
        var frames = new List<string>();
        foreach (var point in points) if (!frames.Contains(point.FrameId)) frames.Add(point.FrameId);
        w.Count(frames.Count); foreach (var frame in frames) w.String(frame);
        w.Count(points.Length);
        foreach (var point in points)
        {
            w.Double(point.Time); w.Int(frames.IndexOf(point.FrameId));
            WriteVector(w, point.Relative);
        }
    }

    /// <summary>
    /// Each frame id must name a known body. Paths hold at most 256 points, every frame index must
    /// fall inside the table, and all values must be finite.
    /// </summary>
    private static LagrangeDrawPoint[] ReadDrawPoints(ref CheckpointBinary.Reader r, CheckpointReferences.Reader refs)
    {
        var frames = new string[r.Count(2)];
        for (var i = 0; i < frames.Length; i++) frames[i] = refs.Body(r.RequiredString()).Id;
        var count = r.Count(28);
        if (count > 256) throw new InvalidDataException("Invalid Lagrange path.");
        var points = new LagrangeDrawPoint[count];
        for (var i = 0; i < count; i++)
        {
            var time = FiniteDouble(ref r); var frame = r.Int();
            if (frame < 0 || frame >= frames.Length) throw new InvalidDataException("Invalid Lagrange path frame.");
            points[i] = new LagrangeDrawPoint(time, frames[frame], FiniteVector(ref r));
        }
        return points;
    }

    /// <summary>
    /// Writes assist flags and status, optional stage and confirmation, then the proposal if
    /// present, with its departure solution and leg orbits as table ids.
    /// </summary>
    private static void WriteGravityAssist(CheckpointBinary.Writer w, PilotNavigationState navigation, CheckpointReferences.Writer refs)
    {
        w.Bool(navigation.GravityAssistsEnabled); w.Int((int)navigation.GravityAssistSearchStatus);
        w.Long(navigation.GravityAssistSearchGeneration); w.Bool(navigation.GravityAssistStage.HasValue);
        if (navigation.GravityAssistStage is { } stage) w.Int((int)stage);
        w.Bool(navigation.GravityAssistFinalEncounterConfirmed.HasValue);
        if (navigation.GravityAssistFinalEncounterConfirmed is { } confirmed) w.Bool(confirmed);
        w.Bool(navigation.GravityAssistProposal is not null);
        if (navigation.GravityAssistProposal is not { } proposal) return;
        w.String(proposal.ActiveVesselId); w.String(proposal.DepartureBodyId); w.String(proposal.AssistBodyId);
        w.String(proposal.FinalBodyId); w.Int((int)proposal.Effect);
        w.Double(proposal.DirectDeltaV); w.Double(proposal.AssistedDeltaV); w.Double(proposal.AssistExitTime); w.Double(proposal.FinalEncounterTime);
        w.Int(refs.Register(proposal.DepartureSolution)); w.Count(proposal.TrajectoryLegs.Count);
        foreach (var leg in proposal.TrajectoryLegs) { w.Int(refs.Register(leg.Elements)); w.String(leg.Primary.Id); w.Double(leg.EpochEvalTime); }
    }

    /// <summary>
    /// Reads the base navigation fields in the order WriteNavigation and WriteGravityAssist wrote
    /// them. A present proposal requires its departure solution and every leg orbit, and refs.Body
    /// resolves each leg's primary.
    /// </summary>
    private static PilotNavigationState ReadPilotNavigation(ref CheckpointBinary.Reader r,
        CheckpointReferences.Reader refs)
    {
        var navigation = new PilotNavigationState {
            TargetBodyId = r.String(4096), TargetVesselId = r.String(4096), Transfer = refs.Resolve<Nav.TransferSolution>(r.Int()),
            ManeuverPlan = refs.Resolve<Nav.ManeuverPlan>(r.Int()), CaptureBurnMarker = refs.Resolve<Nav.CaptureBurnMarker>(r.Int()),
            GravityAssistsEnabled = r.Bool(), GravityAssistSearchStatus = ReadEnum<GravityAssistSearchStatus>(ref r),
            GravityAssistSearchGeneration = r.Long(), GravityAssistStage = r.Bool() ? ReadEnum<GravityAssistStage>(ref r) : null,
            GravityAssistFinalEncounterConfirmed = r.Bool() ? r.Bool() : null };
        if (!r.Bool()) return navigation;
        var source = r.RequiredString(); var body = r.RequiredString(); var assist = r.RequiredString(); var final = r.RequiredString();
        var effect = ReadEnum<GravityAssistEffect>(ref r); var direct = r.Double(); var assisted = r.Double(); var exit = r.Double(); var encounter = r.Double();
        var departure = refs.Resolve<Nav.TransferSolution>(r.Int()) ?? throw new InvalidDataException("Missing gravity-assist departure solution.");
        var legs = new PatchedConicsChain.WalkLeg[r.Count(1)];
        for (var i = 0; i < legs.Length; i++)
        {
            var leg = refs.Resolve<Nav.KeplerianElements>(r.Int()) ?? throw new InvalidDataException("Missing gravity-assist trajectory leg.");
            legs[i] = new PatchedConicsChain.WalkLeg(leg, refs.Body(r.RequiredString()), r.Double());
        }
        navigation.GravityAssistProposal = new GravityAssistProposal { ActiveVesselId = source, DepartureBodyId = body,
            AssistBodyId = assist, FinalBodyId = final, Effect = effect, DirectDeltaV = direct, AssistedDeltaV = assisted,
            AssistExitTime = exit, FinalEncounterTime = encounter, DepartureSolution = departure, TrajectoryLegs = legs };
        return navigation;
    }

    /// <summary>
    /// Writes a transfer solution. The rendezvous cache's primary is stored as a body id looked up
    /// from its definition, and the nested orbits, predictions and passes go in as table ids.
    /// </summary>
    private static void WriteTransfer(CheckpointBinary.Writer w, Nav.TransferSolution s, CheckpointReferences.Writer refs)
    {
        WriteGravity(w, s.Gravity, refs); w.String(s.TargetBodyId); w.String(s.TargetVesselId); w.String(s.SharedParentId); w.Int((int)s.Kind);
        w.Int(refs.Register(s.PredictedOrbit)); w.Int(refs.Register(s.Encounter)); w.Int(refs.Register(s.BodyIntercept)); w.Bool(s.RendezvousPasses is not null);
        if (s.RendezvousPasses is not null) { w.Count(s.RendezvousPasses.Count); foreach (var pass in s.RendezvousPasses) w.Int(refs.Register(pass)); }
        w.Bool(s.RendezvousCache.HasValue);
        if (s.RendezvousCache is { } cache)
        {
            w.String(refs.BodyId(cache.CheckpointPrimaryDefinition));
            w.Int(refs.Register(cache.VesselOrbit)); w.Double(cache.VesselEpoch);
            w.Int(refs.Register(cache.TargetOrbit)); w.Double(cache.TargetEpoch); w.Double(cache.LastEvaluatedAt);
        }
        w.Int(refs.Register(s.VelocityMatch)); w.Bool(s.ManeuverBurnHoldActive); w.String(s.Warning);
        w.Double(s.StoredManeuverProtectionSeconds); WriteOptionalDouble(w, s.InterceptMatchRangeSince);
        w.Int(refs.Register(s.CorrectionSearchedOrbit)); w.Bool(s.WindowsRunOut);
    }
    /// <summary>
    /// Reads a transfer solution. Rendezvous passes and cache orbits are required references, while
    /// predicted orbit, encounter, intercept and velocity match may resolve to null. With marker
    /// windows, stored protection may be NaN or a value IsValidSeconds accepts, and a present
    /// close-approach time must be finite.
    /// </summary>
    private static Nav.TransferSolution ReadTransfer(ref CheckpointBinary.Reader r,
        CheckpointReferences.Reader refs, bool markerWindows, bool courseCorrections, bool plannerHolds)
    {
        var gravity = ReadGravity(ref r, refs); var target = r.RequiredString(); var targetVessel = r.String(4096); var parent = r.RequiredString(); var kind = ReadEnum<Nav.TransferKind>(ref r);
        var predicted = refs.Resolve<Nav.KeplerianElements>(r.Int()); var encounter = refs.Resolve<Nav.EncounterPrediction>(r.Int());
        var intercept = refs.Resolve<Nav.BodyInterceptPrediction>(r.Int());
        Nav.RendezvousPass[]? rendezvous = null;
        if (r.Bool()) { rendezvous = new Nav.RendezvousPass[r.Count(4)]; for (var i = 0; i < rendezvous.Length; i++) rendezvous[i] = Required<Nav.RendezvousPass>(r.Int(), refs); }
        Nav.RendezvousPassCache? cache = null;
        if (r.Bool())
        {
            var primaryBody = refs.Body(r.RequiredString());
            cache = new Nav.RendezvousPassCache(primaryBody, Required<Nav.KeplerianElements>(r.Int(), refs),
                r.Double(), Required<Nav.KeplerianElements>(r.Int(), refs), r.Double(), r.Double());
        }
        var match = refs.Resolve<Nav.RendezvousPass>(r.Int()); var held = r.Bool(); var warning = r.String(4096);
        var storedProtection = double.NaN; double? matchSince = null;
        if (markerWindows)
        {
            storedProtection = r.Double();
            if (!double.IsNaN(storedProtection) && !ManeuverProtectionWindow.IsValidSeconds(storedProtection))
                throw new InvalidDataException("Invalid checkpoint maneuver window.");
            matchSince = ReadOptionalDouble(ref r);
            if (matchSince is { } since && !double.IsFinite(since))
                throw new InvalidDataException("Invalid checkpoint close-approach time.");
        }
        // The searched orbit id exists only with course corrections; otherwise it stays null.
        var searchedOrbit = courseCorrections ? refs.Resolve<Nav.KeplerianElements>(r.Int()) : null;
        // Older checkpoints carry no thrust-window flag and default to clear.
        var windowsRunOut = plannerHolds && r.Bool();
        return new Nav.TransferSolution { Gravity = gravity, TargetBodyId = target, TargetVesselId = targetVessel,
            SharedParentId = parent, Kind = kind, PredictedOrbit = predicted, Encounter = encounter, BodyIntercept = intercept,
            RendezvousPasses = rendezvous, RendezvousCache = cache, VelocityMatch = match, ManeuverBurnHoldActive = held, Warning = warning,
            ManeuverProtectionSeconds = storedProtection, InterceptMatchRangeSince = matchSince, CorrectionSearchedOrbit = searchedOrbit,
            WindowsRunOut = windowsRunOut };
    }

    /// <summary>
    /// Writes a maneuver plan, including the planning targets, which ReadPlan uses only to
    /// cross-check the rebuilt plan.
    /// </summary>
    private static void WritePlan(CheckpointBinary.Writer w, Nav.ManeuverPlan p, CheckpointReferences.Writer refs)
    {
        w.String(p.ActiveVesselId); w.String(p.FinalBodyId); w.String(p.FinalVesselId);
        w.String(p.DestinationBodyId); w.Count(p.Steps.Count);
        foreach (var s in p.Steps) { w.Int((int)s.Kind); w.String(s.BodyId); w.String(s.TargetVesselId); }
        w.String(p.PlanningTargetBodyId); w.String(p.PlanningTargetVesselId); w.Int((int)p.NextMove); w.Int((int)p.Status); w.String(p.Warning);
        WriteOptionalVector(w, p.BurnDirection); WriteObjective(w, p.Objective); WriteOptionalDouble(w, p.RemainingDeltaV);
        w.Int(refs.Register(p.DeltaVSource)); w.Bool(p.TracksLiveDeltaV);
        w.String(p.FinalStarSystemId); w.String(p.FinalStarObjectId); w.Bool(p.HeldThroughBurn);
    }
    /// <summary>
    /// Reads a maneuver plan and rebuilds it through its constructor, which does not receive the
    /// stored planning targets. The plan's own planning targets must then equal the stored ones,
    /// and the stellar target ids must form a valid pair.
    /// </summary>
    private static Nav.ManeuverPlan ReadPlan(ref CheckpointBinary.Reader r,
        CheckpointReferences.Reader refs, bool stellarNavigation, bool plannerHolds)
    {
        var active = r.String(4096); var final = r.String(4096); var finalVessel = r.String(4096); var destination = r.String(4096);
        var steps = new Nav.ManeuverStep[r.Count(12)];
        for (var i = 0; i < steps.Length; i++) steps[i] = new(ReadEnum<Nav.ManeuverStepKind>(ref r), r.RequiredString(), r.String(4096));
        var planningTargetBody = r.String(4096);
        var planningTargetVessel = r.String(4096);
        // A null destination id stays null; any other id must resolve to a known body.
        var plan = new Nav.ManeuverPlan(active, final, finalVessel, destination is null ? null : refs.Body(destination), steps,
            ReadEnum<Nav.ManeuverPhase>(ref r), ReadEnum<ManeuverPlanStatus>(ref r), r.String(4096), ReadOptionalVector(ref r),
            ReadObjective(ref r), ReadOptionalDouble(ref r), refs.Resolve<Nav.BodyInterceptPrediction>(r.Int()), r.Bool(), null,
            stellarNavigation ? r.String(4096) : null, stellarNavigation ? r.String(4096) : null,
            plannerHolds && r.Bool());
        RequireStellarTargetPair(plan.FinalStarSystemId, plan.FinalStarObjectId);
        if (plan.PlanningTargetBodyId != planningTargetBody || plan.PlanningTargetVesselId != planningTargetVessel)
        {
            throw new InvalidDataException("Checkpoint planning targets disagree with the route.");
        }
        return plan;
    }

    /// <summary>
    /// Reads a capture marker; without marker windows the protection falls back to a fixed 300.0.
    /// </summary>
    private static Nav.CaptureBurnMarker ReadCapture(ref CheckpointBinary.Reader r, CheckpointReferences.Reader refs,
        bool markerWindows)
    {
        var gravity = ReadGravity(ref r, refs); var vessel = r.RequiredString(); var body = r.RequiredString(); var finalBody = r.String(4096);
        var finalVessel = r.String(4096); var position = ReadVector(ref r); var time = r.Double(); var size = r.Double(); var held = r.Bool();
        var protection = markerWindows ? ReadProtectionSeconds(ref r) : 300.0;
        return new Nav.CaptureBurnMarker(vessel, body, finalBody, finalVessel, position, time, size, held, gravity, protection);
    }

    /// <summary>
    /// Reads protection seconds and refuses values ManeuverProtectionWindow.IsValidSeconds rejects.
    /// </summary>
    private static double ReadProtectionSeconds(ref CheckpointBinary.Reader r)
    {
        var value = r.Double();
        if (!ManeuverProtectionWindow.IsValidSeconds(value)) throw new InvalidDataException("Invalid checkpoint maneuver window.");
        return value;
    }

    /// <summary>
    /// Writes the orbital elements, then the epoch state behind a presence flag.
    /// </summary>
    private static void WriteOrbit(CheckpointBinary.Writer w, Nav.KeplerianElements orbit)
    {
        w.Double(orbit.Mu); w.Double(orbit.SemiMajorAxis); w.Double(orbit.Eccentricity); w.Double(orbit.ArgumentOfPeriapsis);
        w.Double(orbit.TrueAnomalyAtEpoch); w.Bool(orbit.Prograde); w.Double(orbit.SemiLatusRectum);
        w.Bool(orbit.EpochState.HasValue);
        if (orbit.EpochState is { } epoch)
        {
            WriteVector(w, epoch.Position); WriteVector(w, epoch.Velocity);
        }
    }
    /// <summary>
    /// Reads the fields back in written order; no element is checked here.
    /// </summary>
    private static Nav.KeplerianElements ReadOrbit(ref CheckpointBinary.Reader r)
    {
        var mu = r.Double(); var axis = r.Double(); var eccentricity = r.Double(); var argument = r.Double(); var anomaly = r.Double();
        var prograde = r.Bool(); var p = r.Double(); var semiMajorAxis = axis; var eccentricityValue = eccentricity;
        var argumentOfPeriapsis = argument; var trueAnomaly = anomaly; var progradeValue = prograde; var semiLatus = p;
        OrbitState? epoch = r.Bool() ? new OrbitState(ReadVector(ref r), ReadVector(ref r)) : null;
        return new Nav.KeplerianElements(mu, semiMajorAxis, eccentricityValue, argumentOfPeriapsis,
            trueAnomaly, progradeValue, semiLatus, epoch);
    }
    /// <summary>
    /// Gravity parameters are stored only as the table id of their multiplier map.
    /// </summary>
    private static void WriteGravity(CheckpointBinary.Writer w, GravityParameters gravity, CheckpointReferences.Writer refs) => w.Int(refs.Register(gravity.CheckpointMultipliers));
    private static GravityParameters ReadGravity(ref CheckpointBinary.Reader r, CheckpointReferences.Reader refs)
    {
        // A null map, such as one from id 0, yields default GravityParameters.
        var multipliers = refs.Resolve<IReadOnlyDictionary<string, double>>(r.Int());
        return multipliers is null ? default : new GravityParameters(multipliers);
    }

    /// <summary>
    /// Builds an ordinal map in which every multiplier must be finite and non-negative, belong to a
    /// known body, and keep that body's Mu finite when multiplied, with no repeated ids. Example: a
    /// multiplier of 1e300 on a body with Mu near 4e14 overflows to infinity and is refused.
    /// </summary>
    private static IReadOnlyDictionary<string, double> ReadGravityMap(ref CheckpointBinary.Reader r,
        CheckpointReferences.Reader refs)
    {
        var values = new Dictionary<string, double>(StringComparer.Ordinal);
        var count = r.Count(12);
        for (var index = 0; index < count; index++)
        {
            var bodyId = r.RequiredString();
            var muScale = r.Double();
            if (!double.IsFinite(muScale) || muScale < 0.0 ||
                !double.IsFinite(refs.Body(bodyId).Mu * muScale) || !values.TryAdd(bodyId, muScale))
            {
                throw new InvalidDataException("Invalid checkpoint gravity multiplier.");
            }
        }
        return new System.Collections.ObjectModel.ReadOnlyDictionary<string, double>(values);
    }

    private static void WriteObjective(CheckpointBinary.Writer w, Nav.BurnObjective value) { w.Int((int)value.Kind); w.Double(value.Parameter); }
    /// <summary>
    /// Rebuilds the objective through its factory and requires the result to keep the stored kind
    /// and the exact parameter bits. Any other kind yields the default objective, which passes only
    /// if its kind and parameter bits match the stored ones.
    /// </summary>
    private static Nav.BurnObjective ReadObjective(ref CheckpointBinary.Reader r)
    {
        var kind = ReadEnum<Nav.BurnObjectiveKind>(ref r);
        var parameter = r.Double();
        var value = kind switch
        {
            Nav.BurnObjectiveKind.ApsisRadius => Nav.BurnObjective.ApsisRadius(parameter),
            Nav.BurnObjectiveKind.HyperbolicExcess => Nav.BurnObjective.HyperbolicExcess(parameter),
            _ => default
        };
        if (value.Kind != kind || BitConverter.DoubleToInt64Bits(value.Parameter) != BitConverter.DoubleToInt64Bits(parameter))
            throw new InvalidDataException("Invalid checkpoint burn objective.");
        return value;
    }
    /// <summary>
    /// Required navigation reference: a null resolution throws instead of returning.
    /// </summary>
    private static T Required<T>(int id, CheckpointReferences.Reader refs) where T : class => refs.Resolve<T>(id) ?? throw new InvalidDataException("Missing checkpoint navigation reference.");
    private static void WriteVector(CheckpointBinary.Writer w, Vec2D value) { w.Double(value.X); w.Double(value.Y); }
    private static Vec2D ReadVector(ref CheckpointBinary.Reader r) => new(r.Double(), r.Double());
    /// <summary>
    /// Optional values are written as a presence flag followed by the value.
    /// </summary>
    private static void WriteOptionalVector(CheckpointBinary.Writer w, Vec2D? value) { w.Bool(value.HasValue); if (value.HasValue) WriteVector(w, value.Value); }
    private static Vec2D? ReadOptionalVector(ref CheckpointBinary.Reader r) => r.Bool() ? ReadVector(ref r) : null;
    private static void WriteOptionalDouble(CheckpointBinary.Writer w, double? value) { w.Bool(value.HasValue); if (value.HasValue) w.Double(value.Value); }
    private static double? ReadOptionalDouble(ref CheckpointBinary.Reader r) => r.Bool() ? r.Double() : null;
    /// <summary>
    /// Writes a count and then each string, in set enumeration order.
    /// </summary>
    private static void WriteSet(CheckpointBinary.Writer w, HashSet<string> values)
    { w.Count(values.Count); foreach (var value in values) w.String(value); }
    /// <summary>
    /// Rebuilds a set with the default string comparer and refuses duplicate part ids.
    /// </summary>
    private static HashSet<string> ReadSet(ref CheckpointBinary.Reader r)
    { var set = new HashSet<string>(); for (int count = r.Count(4), i = 0; i < count; i++) { if (!set.Add(r.RequiredString())) throw new InvalidDataException("Duplicate checkpoint transfer part."); } return set; }

    /// <summary>
    /// Writes the stellar target ids and cruise speed, then the departure solution if present,
    /// including every leg's orbit id, primary id, anomalies and epoch.
    /// </summary>
    private static void WriteStellarNavigation(CheckpointBinary.Writer w,
        PilotNavigationState navigation, CheckpointReferences.Writer refs)
    {
        w.String(navigation.StellarTarget?.StarSystemId); w.String(navigation.StellarTarget?.ObjectId);
        w.Double(navigation.StellarCruiseSpeed); w.Bool(navigation.StellarDeparture is not null);
        if (navigation.StellarDeparture is not { } departure) return;
        w.String(departure.ActiveVesselId); w.String(departure.TargetSystemId); w.Double(departure.BurnTime);
        WriteVector(w, departure.BurnPosition); WriteVector(w, departure.PreBurnVelocity);
        WriteVector(w, departure.PostBurnVelocity); WriteVector(w, departure.GuidanceDirection);
        WriteVector(w, departure.RootAsymptoticVelocity); WriteVector(w, departure.RootBoundaryPosition);
        w.Double(departure.RootBoundaryEvalTime); w.Bool(departure.IsOnCourse); w.Bool(departure.BurnNow);
        w.Double(departure.ProtectionSeconds); w.Double(departure.CruiseSpeedMetresPerSecond);
        w.Count(departure.Legs.Count);
        foreach (var leg in departure.Legs)
        {
            w.Int(refs.Register(leg.Elements)); w.String(leg.Primary.Id); w.Double(leg.FromTrueAnomaly);
            w.Double(leg.ToTrueAnomaly); w.Double(leg.EpochEvalTime);
        }
    }

    /// <summary>
    /// Reads the base state, then, at stellar-capable versions only, the stellar target pair,
    /// cruise speed and optional departure. Departure protection must pass ReadProtectionSeconds,
    /// and each leg needs a resolved orbit and a known primary body.
    /// </summary>
    private static PilotNavigationState ReadPilotNavigationWithStellar(ref CheckpointBinary.Reader r,
        CheckpointReferences.Reader refs, bool stellarNavigation)
    {
        var navigation = ReadPilotNavigation(ref r, refs);
        if (!stellarNavigation) return navigation;
        var target = r.String(4096);
        var body = r.String(4096);
        RequireStellarTargetPair(target, body);
        if (target is not null) navigation.StellarTarget = new(target, body!);
        navigation.StellarCruiseSpeed = r.Double();
        // NaN passes through; any other cruise speed must be finite and positive.
        if (!double.IsNaN(navigation.StellarCruiseSpeed) &&
            (!double.IsFinite(navigation.StellarCruiseSpeed) || navigation.StellarCruiseSpeed <= 0.0))
            throw new InvalidDataException("Invalid checkpoint stellar cruise speed.");
        if (!r.Bool()) return navigation;
        var active = r.RequiredString(); var originalTarget = r.RequiredString();
        var burn = r.Double(); var burnPosition = ReadVector(ref r); var prePost = ReadVector(ref r); var post = ReadVector(ref r);
        var direction = ReadVector(ref r); var root = ReadVector(ref r); var boundaryPosition = ReadVector(ref r);
        var epoch = r.Double(); var course = r.Bool(); var now = r.Bool(); var protection = ReadProtectionSeconds(ref r);
        var speed = r.Double();
        var legs = new StellarDepartureLeg[r.Count(1)];
        for (var i = 0; i < legs.Length; i++) legs[i] = new StellarDepartureLeg
        {
            Elements = Required<Nav.KeplerianElements>(r.Int(), refs), Primary = refs.Body(r.RequiredString()),
            FromTrueAnomaly = r.Double(), ToTrueAnomaly = r.Double(), EpochEvalTime = r.Double()
        };
        navigation.StellarDeparture = new StellarDepartureSolution
        {
            ActiveVesselId = active, TargetSystemId = originalTarget, BurnTime = burn, BurnPosition = burnPosition,
            PreBurnVelocity = prePost, PostBurnVelocity = post, GuidanceDirection = direction, RootAsymptoticVelocity = root,
            RootBoundaryPosition = boundaryPosition, RootBoundaryEvalTime = epoch, IsOnCourse = course, BurnNow = now,
            ProtectionSeconds = protection, CruiseSpeedMetresPerSecond = speed, Legs = Array.AsReadOnly(legs)
        };
        return navigation;
    }

    /// <summary>
    /// Both ids null is accepted; otherwise both must be non-blank. Example: ("sys", null) and ("",
    /// "x") are refused, while (null, null) returns.
    /// </summary>
    private static void RequireStellarTargetPair(string? system, string? body)
    {
        if (system is null && body is null) return;
        if (string.IsNullOrWhiteSpace(system) || string.IsNullOrWhiteSpace(body)) throw new InvalidDataException("Incomplete checkpoint stellar target.");
    }
    /// <summary>
    /// Automation entry awaiting its phase: Dependency is the main referenced id, Inner and Target
    /// are used only by voyage tasks, and State is the runtime blob.
    /// </summary>
    private sealed record PendingAutomation(Kind Kind, int Dependency, int Inner, string? Target, byte[] State);
    /// <summary>
    /// Spec fields as read, with the voyage config still an integer id until RestoreAutomation
    /// resolves it.
    /// </summary>
    private sealed record PendingSpec(GuidanceTaskKind Kind, double Altitude, CircularizeAt At, BurnKind Burn, double DeltaV,
        string Target, double Timeout, int Config, LaunchDirection Direction, bool StopAtApoapsis, bool AutoStage,
        double TurnShape, LandingSiteKind LandingSite, string LandingBodyId, string LandingStructureId,
        double LandingAngleRadians, double TouchdownSpeedMps, bool LandingAutoLegs, bool VoyageToCraft);
    /// <summary>
    /// Canonical tag with its unparsed blob, decoded by RestoreCelestial.
    /// </summary>
    private sealed record PendingCelestial(Kind Kind, byte[] State);
    /// <summary>
    /// Assembly fields as read; Segments holds 1-based table positions.
    /// </summary>
    private sealed record PendingAssembly(int[] Segments, string[] ChunkIds, AssemblyLink[] Links, StructureBond[] Bonds);
    /// <summary>
    /// Mission fields with rule references still as ids, resolved by RestoreMissions.
    /// </summary>
    private sealed record PendingMission(string Name, bool Locked, PendingPhase[] Phases, PendingRule[] Globals, RoleBinding[] Roles);
    private sealed record PendingPhase(string Name, PendingRule[] Rules);
    /// <summary>
    /// Rule with guidance and handoff kept as ids; 0 means none.
    /// </summary>
    private sealed record PendingRule(string Label, ProgramTrigger Trigger, ProgramAction[] Actions, int Guidance, RuleTransition Then, RuleTransition Failure, int Handoff);
    /// <summary>
    /// Navigation tag with its unparsed blob, decoded by RestoreNavigation.
    /// </summary>
    private sealed record PendingNavigation(Kind Kind, byte[] State);
    /// <summary>
    /// Per-list ceilings applied while reading missions through ReadBoundedCount.
    /// </summary>
    private const int PhaseBudget = 12;
    private const int RuleBudget = 8;
    private const int ActionBudget = 4;
    private const int RoleBudget = 24;
    private const int PartsPerRoleBudget = 256;
}
