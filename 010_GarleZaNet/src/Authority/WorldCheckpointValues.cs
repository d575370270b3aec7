/*
 * Paired write and read helpers turn world checkpoint values into a binary stream through
 * CheckpointBinary.Writer and rebuild them from CheckpointBinary.Reader. Readers take values
 * strictly by position, so each reader overload must consume exactly what its matching writer
 * emitted, in the same order. Collections are written as a count followed by their elements, and
 * readers reject duplicate set values or map keys with InvalidDataException. The Large variants
 * use LargeCount with a per-element minimum size and cap the first allocation. Program inventory
 * ties these together with colony stocks, recovered craft vessel sections resolved per star
 * system, and a trailing service revision.
 */
using System.Collections.Generic;
using System.Linq;
using System;
using GarleZa.Core.Bodies;
using GarleZa.Core.Colony;
using GarleZa.Core.Galaxy;
using GarleZa.Core.Maths;
using GarleZa.Core.Missions;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Core.Sim;
using GarleZa.Persistence;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace GarleZa.Net.Authority;

internal static class WorldCheckpointValues
{
    /// <summary>
    /// Upper bound on the capacity that Large readers allocate up front, so a huge declared count
    /// does not reserve memory before any element has been read. For example, a count of 100000
    /// starts the collection at capacity 1024 and lets it grow as elements arrive.
    /// </summary>
    internal const int LargeInitialCapacity = 1024;
    /// <summary>
    /// Length bound passed to every bounded string write and optional string read in this class.
    /// </summary>
    private const int TextBytes = 4096;
    /// <summary>
    /// Bound for the program JSON text written and read by Progression when withProgram is set.
    /// </summary>
    private const int ProgramJsonBytes = 4194304;
    /// <summary>
    /// Bound for the session blob read back in Spawn.
    /// </summary>
    private const int BlobBytes = 4194304;
    /// <summary>
    /// Per-element minimum passed to LargeCount when reading the recovered craft count in
    /// ReadProgramInventory.
    /// </summary>
    private const int RecoveredCraftMinimumBytes = 36;

    /// <summary>
    /// Element readers take the reader by ref so that the position advanced inside one element read
    /// carries on to the next. Action and Func cannot declare ref parameters, which is why a
    /// dedicated delegate is used here.
    /// </summary>
    internal delegate T ReadValue<T>(ref CheckpointBinary.Reader reader);

    /// <summary>
    /// Lists, for each checkpointed type, the member names it is taken to capture, including
    /// private fields such as _entries and _next. The order here is not the stream order:
    /// Progression, for instance, writes LandedBodyIds after AcceptedMissionId. Keep an entry in
    /// step when a codec below gains or drops a field.
    /// </summary>
    internal static readonly IReadOnlyDictionary<Type, string[]> CapturedMembers =
        new Dictionary<Type, string[]>
        {
            [typeof(PartChoice)] = ["CatalogId", "VariantId", "Width", "Height"],
            [typeof(ProgressionState)] =
            [
                "Mode", "CareerVersion", "Program", "AssignmentDisqualified", "VehicleBalance",
                "ResearchXp", "LaunchCount", "UnlockedPartIds", "UnlockedPartChoices",
                "EarnedBadgeIds", "SeenGuidanceStepIds", "DiscoveryKeys", "LandedBodyIds",
                "ClosestApproachMetresByBodyId", "AcceptedMissionId"
            ],
            [typeof(MissionState)] =
            [
                "MissionId", "Status", "SatisfiedObjectiveIds", "CompletedAtSimTime", "CompletionCount",
                "ObjectiveProgress", "AnchorVesselId", "CurrentPhaseIndex", "CompletedPhaseIds",
                "CompletedBonusIds"
            ],
            [typeof(WorldIncidentLog)] = ["_entries", "_nextOrdinal", "VesselsLost", "CrewDeaths"],
            [typeof(EncounterSpawnIds)] = ["Session", "Scope", "_next", "_prefix"],
            [typeof(RopePair)] =
            [
                "VesselIdA", "PartInstanceIdA", "VesselIdB", "PartInstanceIdB", "AnchorLocalA",
                "AnchorLocalB", "MaxLength", "Stiffness", "Damping", "CommandA", "CommandB",
                "TensionNewtons", "MotorDrawKw", "CableSpeedMetresPerSecond", "WinchStatus",
                "WinchPowerFraction", "ApproachBraking"
            ],
            [typeof(RailsHazardAlert)] = ["VesselId", "VesselName", "BodyName", "Kind"],
            [typeof(PlantedFlag)] =
            [
                "Id", "BodyId", "SurfaceAngle", "AnchorHeightMetres", "Name", "PlantedByName",
                "PlantedByCrewMemberId", "PlantedAtSimTime", "FlagDecalId"
            ],
            [typeof(RockSample)] = ["Id", "Name", "BodyId", "Cell", "SizeMetres", "Shape", "Flip", "Brightness"],
            [typeof(DroppedRock)] = ["Sample", "BodyId", "SurfaceAngle", "AnchorHeightMetres"],
            [typeof(ThrownRock)] = ["Sample", "BodyId", "Position", "Velocity", "AgeSeconds"],
            [typeof(WorldIncident)] = ["Id", "EvalTime", "VesselName", "Kind", "BodyId", "BodyName"],
            [typeof(DockingResolver.PortPair)] = ["VesselA", "PortA", "VesselB", "PortB"],
            [typeof(EvaBoardCandidate)] = ["VesselId", "PartInstanceId", "VesselName"],
            [typeof(EvaBoardBlock)] = ["VesselId", "VesselName", "Reason"],
            [typeof(RockGrabCandidate)] = ["BodyId", "Cell", "DroppedRockId"]
        };

    /// <summary>
    /// The writer bounds the length by TextBytes, while the reader uses RequiredString. Text
    /// therefore suits values that must be present; optional strings elsewhere are read with
    /// String(TextBytes) instead.
    /// </summary>
    internal static void Text(CheckpointBinary.Writer w, string value) => w.String(value, TextBytes);
    internal static string Text(ref CheckpointBinary.Reader r) => r.RequiredString();
    internal static void Number(CheckpointBinary.Writer w, double value) => w.Double(value);
    internal static double Number(ref CheckpointBinary.Reader r) => r.Double();
    internal static void LongNumber(CheckpointBinary.Writer w, long value) => w.Long(value);
    internal static long LongNumber(ref CheckpointBinary.Reader r) => r.Long();

    internal static void Vector(CheckpointBinary.Writer w, Vec2D value)
    {
        w.Double(value.X);
        w.Double(value.Y);
    }

    /// <summary>
    /// C# evaluates arguments left to right, so the first Double read becomes X and the second Y,
    /// matching the writer's order.
    /// </summary>
    internal static Vec2D Vector(ref CheckpointBinary.Reader r) => new(r.Double(), r.Double());
    /// <summary>
    /// Writes a presence flag and then, only when a value exists, the double itself. A null
    /// therefore costs only the flag, and the reader must check the flag before reading.
    /// </summary>
    internal static void OptionalNumber(CheckpointBinary.Writer w, double? value)
    {
        w.Bool(value.HasValue);
        if (value.HasValue) w.Double(value.Value);
    }
    internal static double? OptionalNumber(ref CheckpointBinary.Reader r) => r.Bool() ? r.Double() : null;

    internal static void OptionalVector(CheckpointBinary.Writer w, Vec2D? value)
    {
        w.Bool(value.HasValue);
        if (value.HasValue) Vector(w, value.Value);
    }

    internal static Vec2D? OptionalVector(ref CheckpointBinary.Reader r) => r.Bool() ? Vector(ref r) : null;

    /// <summary>
    /// Layout is the count followed by each element written by the caller's delegate. The reader
    /// sizes its list to the count exactly, so this form is used for short collections.
    /// </summary>
    internal static void List<T>(CheckpointBinary.Writer w, IReadOnlyList<T> values, Action<CheckpointBinary.Writer, T> write)
    {
        w.Count(values.Count);
        foreach (var value in values) write(w, value);
    }

    internal static List<T> List<T>(ref CheckpointBinary.Reader r, ReadValue<T> read)
    {
        // Reads the count through Count with the argument 1; the list capacity is then taken from
        // that count directly.
        var count = r.Count(1);
        List<T> result = new(count);
        for (var i = 0; i < count; i++)
            result.Add(read(ref r));
        return result;
    }

    /// <summary>
    /// Same layout as List. Any collection that exposes a count can be written, and its enumeration
    /// order becomes the stream order.
    /// </summary>
    internal static void Set<T>(CheckpointBinary.Writer w, IReadOnlyCollection<T> values, Action<CheckpointBinary.Writer, T> write)
    {
        w.Count(values.Count);
        foreach (var value in values) write(w, value);
    }

    /// <summary>
    /// Rebuilds the set with the default equality comparer and throws on the first repeated value.
    /// Input that was distinct under some other comparer can therefore fail to load here.
    /// </summary>
    internal static HashSet<T> Set<T>(ref CheckpointBinary.Reader r, ReadValue<T> read)
    {
        var count = r.Count(1);
        HashSet<T> result = new();
        for (var i = 0; i < count; i++)
        {
            var value = read(ref r);
            if (!result.Add(value)) throw new InvalidDataException("Duplicate checkpoint set value.");
        }

        return result;
    }

    /// <summary>
    /// Elements go through Text, so every member must be a present string on read.
    /// </summary>
    internal static void StringSet(CheckpointBinary.Writer w, IReadOnlySet<string> values) => Set(w, values, Text);
    internal static HashSet<string> StringSet(ref CheckpointBinary.Reader r) => Set(ref r, Text);
    internal static void LongSet(CheckpointBinary.Writer w, HashSet<long> values) => Set(w, values, LongNumber);
    internal static HashSet<long> LongSet(ref CheckpointBinary.Reader r) => Set(ref r, LongNumber);

    /// <summary>
    /// Layout is the count followed by key and value interleaved for each entry, in the
    /// dictionary's enumeration order.
    /// </summary>
    internal static void Map<K, V>(
        CheckpointBinary.Writer w, IReadOnlyDictionary<K, V> values,
        Action<CheckpointBinary.Writer, K> key, Action<CheckpointBinary.Writer, V> value)
    {
        w.Count(values.Count);
        foreach (var item in values)
        {
            key(w, item.Key);
            value(w, item.Value);
        }
    }

    internal static Dictionary<K, V> Map<K, V>(
        ref CheckpointBinary.Reader r, ReadValue<K> key, ReadValue<V> value)
        where K : notnull
    {
        var count = r.Count(1);
        Dictionary<K, V> result = new(count);
        for (var i = 0; i < count; i++)
        {
            // Both arguments are evaluated before TryAdd runs, so the key and then the value are
            // consumed even when the key turns out to be a duplicate; the load then fails.
            if (!result.TryAdd(key(ref r), value(ref r)))
                throw new InvalidDataException("Duplicate checkpoint map key.");
        }

        return result;
    }

    internal static void NumberMap(CheckpointBinary.Writer w, IReadOnlyDictionary<string, double> values) =>
        Map(w, values, Text, Number);
    internal static Dictionary<string, double> NumberMap(ref CheckpointBinary.Reader r) => Map(ref r, Text, Number);

    /// <summary>
    /// Layout matches List, but the count goes through LargeCount together with the table name the
    /// caller supplies.
    /// </summary>
    internal static void LargeList<T>(CheckpointBinary.Writer w, IReadOnlyList<T> values,
        Action<CheckpointBinary.Writer, T> write, string table)
    {
        w.LargeCount(values.Count, table);
        foreach (var value in values) write(w, value);
    }

    /// <summary>
    /// LargeCount receives the caller's minimum bytes per element. The starting capacity is the
    /// smaller of the count and LargeInitialCapacity.
    /// </summary>
    internal static List<T> LargeList<T>(ref CheckpointBinary.Reader r, ReadValue<T> read, int minimumElementBytes)
    {
        var count = r.LargeCount(minimumElementBytes);
        List<T> result = new(Math.Min(count, LargeInitialCapacity));
        for (var i = 0; i < count; i++)
            result.Add(read(ref r));
        return result;
    }

    /// <summary>
    /// Same layout as LargeList, for any collection that exposes a count.
    /// </summary>
    internal static void LargeSet<T>(CheckpointBinary.Writer w, IReadOnlyCollection<T> values,
        Action<CheckpointBinary.Writer, T> write, string table)
    {
        w.LargeCount(values.Count, table);
        foreach (var value in values) write(w, value);
    }

    /// <summary>
    /// Same duplicate rule as Set: the first repeated value throws InvalidDataException. The
    /// pre-sizing is capped in the same way as LargeList.
    /// </summary>
    internal static HashSet<T> LargeSet<T>(ref CheckpointBinary.Reader r, ReadValue<T> read, int minimumElementBytes)
    {
        var count = r.LargeCount(minimumElementBytes);
        HashSet<T> result = new(Math.Min(count, LargeInitialCapacity));
        for (var i = 0; i < count; i++)
        {
            var value = read(ref r);
            if (!result.Add(value)) throw new InvalidDataException("Duplicate checkpoint set value.");
        }

        return result;
    }

    /// <summary>
    /// Same interleaved key and value layout as Map, with the count going through LargeCount and a
    /// table name.
    /// </summary>
    internal static void LargeMap<K, V>(
        CheckpointBinary.Writer w, IReadOnlyDictionary<K, V> values,
        Action<CheckpointBinary.Writer, K> key, Action<CheckpointBinary.Writer, V> value, string table)
    {
        w.LargeCount(values.Count, table);
        foreach (var item in values)
        {
            key(w, item.Key);
            value(w, item.Value);
        }
    }

    /// <summary>
    /// Like Map, both the key and the value are read before the duplicate check, and the starting
    /// capacity is capped at LargeInitialCapacity.
    /// </summary>
    internal static Dictionary<K, V> LargeMap<K, V>(
        ref CheckpointBinary.Reader r, ReadValue<K> key, ReadValue<V> value, int minimumElementBytes)
        where K : notnull
    {
        var count = r.LargeCount(minimumElementBytes);
        Dictionary<K, V> result = new(Math.Min(count, LargeInitialCapacity));
        for (var i = 0; i < count; i++)
        {
            if (!result.TryAdd(key(ref r), value(ref r)))
                throw new InvalidDataException("Duplicate checkpoint map key.");
        }

        return result;
    }

    /// <summary>
    /// Reads an int, converts it to T, and accepts it only when the value survives the round trip
    /// back to long and is a declared member. A raw value that does not fit a narrower underlying
    /// type fails the round trip. Under Enum.IsDefined, a combination such as 3 is rejected when
    /// only 1 and 2 are declared.
    /// </summary>
    internal static T EnumValue<T>(ref CheckpointBinary.Reader r) where T : struct, Enum
    {
        var raw = r.Int();
        var value = (T)Enum.ToObject(typeof(T), raw);
        if (Convert.ToInt64(value) != raw || !Enum.IsDefined(value))
            throw new InvalidDataException("Invalid world checkpoint enum.");
        return value;
    }

    /// <summary>
    /// Stream order is Mode, CareerVersion, VehicleBalance, ResearchXp, LaunchCount, the part and
    /// badge sets, the approach map, AcceptedMissionId, and LandedBodyIds. When withProgram is set,
    /// a disqualified flag, a program presence flag and the program JSON follow. The reader must be
    /// called with the same withProgram value.
    /// </summary>
    internal static void Progression(CheckpointBinary.Writer w, ProgressionState p, bool withProgram = false)
    {
        w.Int((int)p.Mode);
        w.Int(p.CareerVersion);
        w.Int((int)p.VehicleBalance);
        w.Int(p.ResearchXp);
        w.Int(p.LaunchCount);
        StringSet(w, p.UnlockedPartIds);
        Set(w, p.UnlockedPartChoices, Choice);
        StringSet(w, p.EarnedBadgeIds);
        StringSet(w, p.SeenGuidanceStepIds);
        StringSet(w, p.DiscoveryKeys);
        NumberMap(w, p.ClosestApproachMetresByBodyId);
        w.String(p.AcceptedMissionId, TextBytes);
        StringSet(w, p.LandedBodyIds);
        if (withProgram)
        {
            w.Bool(p.AssignmentDisqualified);
            w.Bool(p.Program is not null);
            if (p.Program is not null)
                w.String(ProgramSaveCodec.Encode(ProgramSave.Capture(p.Program)).ToJsonString(),
                    ProgramJsonBytes);
        }
    }

    /// <summary>
    /// Merges into the caller's state rather than replacing it. Scalars are overwritten, sets are
    /// unioned, and approach distances are added with Dictionary.Add. If p already holds a body id
    /// that also appears in the stream, Add throws ArgumentException, so p is normally fresh.
    /// </summary>
    internal static void Progression(ref CheckpointBinary.Reader r, ProgressionState p, bool withProgram = false)
    {
        p.Mode = EnumValue<GameMode>(ref r);
        p.CareerVersion = r.Int();
        p.VehicleBalance = EnumValue<VehicleBalance>(ref r);
        p.ResearchXp = r.Int();
        p.LaunchCount = r.Int();
        p.UnlockedPartIds.UnionWith(StringSet(ref r));
        p.UnlockedPartChoices.UnionWith(Set(ref r, Choice));
        p.EarnedBadgeIds.UnionWith(StringSet(ref r));
        p.SeenGuidanceStepIds.UnionWith(StringSet(ref r));
        p.DiscoveryKeys.UnionWith(StringSet(ref r));
        foreach (var distance in NumberMap(ref r))
            p.ClosestApproachMetresByBodyId.Add(distance.Key, distance.Value);
        // AcceptedMissionId is optional and may come back null, unlike the Text-based sets.
        p.AcceptedMissionId = r.String(TextBytes);
        p.LandedBodyIds.UnionWith(StringSet(ref r));
        if (withProgram)
            p.AssignmentDisqualified = r.Bool();
        // Short-circuit evaluation means no presence flag is read when withProgram is false,
        // mirroring the writer.
        if (withProgram && r.Bool())
        {
            try
            {
                // A null string, a null decode result or a null Restore result each throws
                // "Missing checkpoint program." InvalidDataException is not in the filter below,
                // so that error passes through unwrapped.
                p.Program = ProgramSaveCodec.Decode(JsonNode.Parse(
                        r.String(ProgramJsonBytes) ?? throw new InvalidDataException("Missing checkpoint program.")))?.Restore() ??
                    throw new InvalidDataException("Missing checkpoint program.");
            }
            catch (Exception exception) when (
                exception is JsonException or ArgumentException or InvalidOperationException or FormatException
                    or OverflowException)
            {
                throw new InvalidDataException("Invalid checkpoint program.", exception);
            }
        }
    }

    /// <summary>
    /// Validating before writing keeps an invalid choice out of the stream altogether. The reader
    /// runs the same check after decoding.
    /// </summary>
    private static void Choice(CheckpointBinary.Writer w, PartChoice choice)
    {
        ValidateChoice(choice);
        w.String(choice.CatalogId, TextBytes);
        w.String(choice.VariantId, TextBytes);
        w.Double(choice.Width);
        w.Double(choice.Height);
    }

    private static PartChoice Choice(ref CheckpointBinary.Reader r)
    {
        // CatalogId is read as required and VariantId as optional, followed by Width and then
        // Height, matching the writer.
        var value = new PartChoice(
            r.RequiredString(), r.String(TextBytes), r.Double(), r.Double());
        ValidateChoice(value);
        return value;
    }

    private static void ValidateChoice(PartChoice choice)
    {
        // Since && binds tighter than ||, VariantId fails only when it is non-null and blank.
        // Width and Height must be finite and above zero, so 0, a negative value or NaN is
        // rejected.
        if (string.IsNullOrWhiteSpace(choice.CatalogId) ||
            choice.VariantId is not null && string.IsNullOrWhiteSpace(choice.VariantId) ||
            !double.IsFinite(choice.Width) || choice.Width <= 0 ||
            !double.IsFinite(choice.Height) || choice.Height <= 0)
            throw new InvalidDataException("Invalid checkpoint part choice.");
    }

    /// <summary>
    /// MissionId is required on read, and AnchorVesselId may be null. CompletedAtSimTime uses the
    /// optional number layout.
    /// </summary>
    internal static void Mission(CheckpointBinary.Writer w, MissionState m)
    {
        w.String(m.MissionId, TextBytes);
        w.Int((int)m.Status);
        StringSet(w, m.SatisfiedObjectiveIds);
        OptionalNumber(w, m.CompletedAtSimTime);
        w.Int(m.CompletionCount);
        NumberMap(w, m.ObjectiveProgress);
        w.String(m.AnchorVesselId, TextBytes);
        w.Int(m.CurrentPhaseIndex);
        StringSet(w, m.CompletedPhaseIds);
        StringSet(w, m.CompletedBonusIds);
    }

    /// <summary>
    /// Object initializer members are evaluated in textual order, so this list is also the read
    /// order. Reordering its lines breaks compatibility with the writer, and the same holds for
    /// every initializer-based reader below.
    /// </summary>
    internal static MissionState Mission(ref CheckpointBinary.Reader r) => new()
    {
        MissionId = r.RequiredString(),
        Status = EnumValue<MissionStatus>(ref r),
        SatisfiedObjectiveIds = StringSet(ref r),
        CompletedAtSimTime = OptionalNumber(ref r),
        CompletionCount = r.Int(),
        ObjectiveProgress = NumberMap(ref r),
        AnchorVesselId = r.String(TextBytes),
        CurrentPhaseIndex = r.Int(),
        CompletedPhaseIds = StringSet(ref r),
        CompletedBonusIds = StringSet(ref r)
    };

    /// <summary>
    /// After the presence flag, writes Session as its GUID bytes, then Scope and CheckpointNext as
    /// longs, then the prefix.
    /// </summary>
    internal static void Spawn(CheckpointBinary.Writer w, EncounterSpawnIds? ids)
    {
        w.Bool(ids is not null);
        if (ids is null) return;
        w.Blob(ids.Session.ToByteArray());
        // The reader turns these longs back with unchecked ulong casts. A value above
        // long.MaxValue is stored as a negative long and comes back bit for bit; for example,
        // ulong.MaxValue is stored as -1.
        w.Long((long)ids.Scope);
        w.Long((long)ids.CheckpointNext);
        w.String(ids.CheckpointPrefix, TextBytes);
    }

    internal static EncounterSpawnIds? Spawn(ref CheckpointBinary.Reader r)
    {
        if (!r.Bool()) return null;
        // Arguments are read left to right: session bytes, Scope, CheckpointNext, then the
        // required prefix.
        return EncounterSpawnIds.RestoreCheckpoint(new Guid(r.Blob(BlobBytes)), unchecked((ulong)r.Long()),
            unchecked((ulong)r.Long()), r.RequiredString());
    }

    /// <summary>
    /// Writes the colony stock rows, then the recovered crafts, then the next service revision, in
    /// that order.
    /// </summary>
    internal static void WriteProgramInventory(
        CheckpointBinary.Writer writer, WorldState world, CheckpointReferences.Writer references)
    {
        writer.Count(world.ColonyStocks.Count);
        for (var index = 0; index < world.ColonyStocks.Count; index++)
        {
            var row = world.ColonyStocks.At(index);
            // BodyId must be present because the reader uses RequiredString, while OwnerKey may be
            // null.
            writer.String(row.Key.BodyId, TextBytes);
            writer.String(row.Key.OwnerKey, TextBytes);
            WriteBill(writer, row.Amount);
            WriteBill(writer, row.Capacity);
        }

        writer.LargeCount(world.RecoveredCrafts.Count, "recovered craft");
        foreach (var item in world.RecoveredCrafts)
        {
            var recovered = item.Value;
            // Each craft's dictionary key, record id and vessel id must agree, and its body id
            // must equal the vessel's primary body. A mismatch throws before any field of that
            // craft is written, but earlier crafts are already in the stream.
            if (item.Key != recovered.Id || recovered.Id != recovered.Craft.Id || recovered.BodyId != recovered.Craft.PrimaryBody.Id)
                throw new InvalidDataException("Invalid recovered craft identity.");
            writer.String(recovered.StarSystemId, TextBytes);
            writer.String(recovered.BodyId, TextBytes);
            writer.Double(recovered.RecoveredAtSimTime);
            writer.String(recovered.OwnerKey, TextBytes);
            writer.Long(recovered.ServiceRevision);
            // The vessel section resolves references through the shared writer passed in by the
            // caller.
            VesselCheckpointCodec.WriteSection(writer, recovered.Craft, references);
        }

        writer.Long(world.NextRecoveredServiceRevision);
    }

    /// <summary>
    /// Restores stock entries and then recovered crafts into world. The trailing revision is
    /// consumed only when withServiceSequence is true.
    /// </summary>
    internal static void ReadProgramInventory(
        ref CheckpointBinary.Reader reader, WorldState world, CheckpointReferences.Reader references,
        bool withServiceSequence)
    {
        var stockCount = reader.Count(1);
        for (var index = 0; index < stockCount; index++)
        {
            var key = new ColonyStockKey(
                reader.RequiredString(), reader.String(TextBytes));
            // Arguments are read left to right, so the first bill is restored as the amount and
            // the second as the capacity.
            world.ColonyStocks.RestoreEntry(key, ReadBill(ref reader), ReadBill(ref reader));
        }

        var craftCount = reader.LargeCount(RecoveredCraftMinimumBytes);
        // Caches one reference reader per star system under ordinal comparison. It is seeded with
        // the current system mapped to the caller's references, so crafts in that system need no
        // lookup.
        var referencesBySystem = new Dictionary<string, CheckpointReferences.Reader>(StringComparer.Ordinal)
            { [world.Galaxy.CurrentSystemId] = references };
        for (var index = 0; index < craftCount; index++)
        {
            var systemId = reader.RequiredString();
            var expectedBody = reader.RequiredString();
            var recoveredAt = reader.Double();
            var ownerKey = reader.String(TextBytes);
            var revision = reader.Long();
            if (!referencesBySystem.TryGetValue(systemId, out var craftReferences))
            {
                SolarSystem system;
                // Other systems come from the dormant systems when present, or are built from the
                // default catalog using the current system's scale and terrain settings. An
                // unknown id fails the load.
                if (world.Galaxy.DormantSystems.TryGetValue(systemId, out var dormant))
                    system = dormant.System;
                else
                {
                    var entry = GalacticCatalog.Default.TryById(systemId) ??
                        throw new InvalidDataException("Recovered craft names an unknown system.");
                    system = StarSystemContent.Build(entry, world.SolarSystem.Scale, world.SolarSystem.TerrainGeneration);
                }
                // Each new reader shares the caller's object table and is cached, so a given
                // system is resolved at most once per call.
                craftReferences = new CheckpointReferences.Reader(system, references.Objects);
                referencesBySystem.Add(systemId, craftReferences);
            }

            var vessel = VesselCheckpointCodec.ReadSection(ref reader, craftReferences);
            // Cross-checks the decoded vessel against the body id stored ahead of it.
            if (vessel.PrimaryBody.Id != expectedBody)
                throw new InvalidDataException("Recovered craft body mismatch.");
            world.RestoreRecoveredCraft(new RecoveredCraft(
                vessel.Id, vessel, expectedBody, recoveredAt, ownerKey, revision, systemId));
        }

        if (withServiceSequence)
            world.RestoreRecoveredServiceSequence(reader.Long());
    }

    /// <summary>
    /// Order is Metal, Rare, Exotic, Fuel. ReadBill relies on MaterialBill's constructor taking its
    /// parameters in that order.
    /// </summary>
    private static void WriteBill(CheckpointBinary.Writer writer, MaterialBill bill)
    {
        writer.Double(bill.Metal);
        writer.Double(bill.Rare);
        writer.Double(bill.Exotic);
        writer.Double(bill.Fuel);
    }

    private static MaterialBill ReadBill(ref CheckpointBinary.Reader reader) =>
        new(reader.Double(), reader.Double(), reader.Double(), reader.Double());

    /// <summary>
    /// Stiffness and Damping use the optional number layout. The winch commands and status are
    /// written as ints and validated as enums on read.
    /// </summary>
    internal static void Rope(CheckpointBinary.Writer w, RopePair value)
    {
        w.String(value.VesselIdA, TextBytes);
        w.String(value.PartInstanceIdA, TextBytes);
        w.String(value.VesselIdB, TextBytes);
        w.String(value.PartInstanceIdB, TextBytes);
        Vector(w, value.AnchorLocalA);
        Vector(w, value.AnchorLocalB);
        w.Double(value.MaxLength);
        OptionalNumber(w, value.Stiffness);
        OptionalNumber(w, value.Damping);
        w.Int((int)value.CommandA);
        w.Int((int)value.CommandB);
        w.Double(value.TensionNewtons);
        w.Double(value.MotorDrawKw);
        w.Double(value.CableSpeedMetresPerSecond);
        w.Int((int)value.WinchStatus);
        w.Double(value.WinchPowerFraction);
        w.Double(value.ApproachBraking);
    }

    /// <summary>
    /// Among the doubles, only ApproachBraking is sanitised on read; the others are taken as
    /// stored. All four ids are required.
    /// </summary>
    internal static RopePair Rope(ref CheckpointBinary.Reader r) => new()
    {
        VesselIdA = r.RequiredString(), PartInstanceIdA = r.RequiredString(),
        VesselIdB = r.RequiredString(), PartInstanceIdB = r.RequiredString(),
        AnchorLocalA = Vector(ref r), AnchorLocalB = Vector(ref r), MaxLength = r.Double(),
        Stiffness = OptionalNumber(ref r), Damping = OptionalNumber(ref r),
        CommandA = EnumValue<WinchCommand>(ref r), CommandB = EnumValue<WinchCommand>(ref r),
        TensionNewtons = r.Double(), MotorDrawKw = r.Double(), CableSpeedMetresPerSecond = r.Double(),
        WinchStatus = EnumValue<WinchStatus>(ref r), WinchPowerFraction = r.Double(),
        ApproachBraking = FiniteNonNegative(r.Double())
    };

    /// <summary>
    /// Maps NaN, infinities, negatives and zero to 0 and keeps any other value. For example, -2.5
    /// becomes 0 and 1.5 stays 1.5.
    /// </summary>
    private static double FiniteNonNegative(double value) =>
        double.IsFinite(value) && value > 0 ? value : 0;

    /// <summary>
    /// Every string is required on read, and Kind is validated as a RailsHazardKind.
    /// </summary>
    internal static void Hazard(CheckpointBinary.Writer w, RailsHazardAlert value)
    {
        w.String(value.VesselId, TextBytes);
        w.String(value.VesselName, TextBytes);
        w.String(value.BodyName, TextBytes);
        w.Int((int)value.Kind);
    }

    internal static RailsHazardAlert Hazard(ref CheckpointBinary.Reader r) => new()
    {
        VesselId = r.RequiredString(), VesselName = r.RequiredString(),
        BodyName = r.RequiredString(), Kind = EnumValue<RailsHazardKind>(ref r)
    };

    /// <summary>
    /// AnchorHeightMetres is optional, and FlagDecalId is the only string read back as optional.
    /// </summary>
    internal static void Flag(CheckpointBinary.Writer w, PlantedFlag value)
    {
        w.String(value.Id, TextBytes);
        w.String(value.BodyId, TextBytes);
        w.Double(value.SurfaceAngle);
        OptionalNumber(w, value.AnchorHeightMetres);
        w.String(value.Name, TextBytes);
        w.String(value.PlantedByName, TextBytes);
        w.String(value.PlantedByCrewMemberId, TextBytes);
        w.Double(value.PlantedAtSimTime);
        w.String(value.FlagDecalId, TextBytes);
    }

    internal static PlantedFlag Flag(ref CheckpointBinary.Reader r) => new()
    {
        Id = r.RequiredString(), BodyId = r.RequiredString(), SurfaceAngle = r.Double(),
        AnchorHeightMetres = OptionalNumber(ref r), Name = r.RequiredString(),
        PlantedByName = r.RequiredString(), PlantedByCrewMemberId = r.RequiredString(),
        PlantedAtSimTime = r.Double(), FlagDecalId = r.String(TextBytes)
    };

    /// <summary>
    /// Shape is written as a plain int and read back without any range check, unlike the enum
    /// fields elsewhere.
    /// </summary>
    internal static void Sample(CheckpointBinary.Writer w, RockSample value)
    {
        w.String(value.Id, TextBytes);
        w.String(value.Name, TextBytes);
        w.String(value.BodyId, TextBytes);
        w.Long(value.Cell);
        w.Double(value.SizeMetres);
        w.Int(value.Shape);
        w.Bool(value.Flip);
        w.Double(value.Brightness);
    }

    internal static RockSample Sample(ref CheckpointBinary.Reader r) => new()
    {
        Id = r.RequiredString(), Name = r.RequiredString(), BodyId = r.RequiredString(), Cell = r.Long(),
        SizeMetres = r.Double(), Shape = r.Int(), Flip = r.Bool(), Brightness = r.Double()
    };

    /// <summary>
    /// The nested sample's fields come first, then the rock's own BodyId, which is separate from
    /// the sample's BodyId.
    /// </summary>
    internal static void Dropped(CheckpointBinary.Writer w, DroppedRock value)
    {
        Sample(w, value.Sample);
        w.String(value.BodyId, TextBytes);
        w.Double(value.SurfaceAngle);
        OptionalNumber(w, value.AnchorHeightMetres);
    }

    internal static DroppedRock Dropped(ref CheckpointBinary.Reader r) => new()
    {
        Sample = Sample(ref r), BodyId = r.RequiredString(), SurfaceAngle = r.Double(),
        AnchorHeightMetres = OptionalNumber(ref r)
    };

    /// <summary>
    /// Like Dropped, the sample is written first, followed by position and velocity as X and Y
    /// pairs.
    /// </summary>
    internal static void Thrown(CheckpointBinary.Writer w, ThrownRock value)
    {
        Sample(w, value.Sample);
        w.String(value.BodyId, TextBytes);
        Vector(w, value.Position);
        Vector(w, value.Velocity);
        w.Double(value.AgeSeconds);
    }

    internal static ThrownRock Thrown(ref CheckpointBinary.Reader r) => new()
    {
        Sample = Sample(ref r), BodyId = r.RequiredString(), Position = Vector(ref r),
        Velocity = Vector(ref r), AgeSeconds = r.Double()
    };

    /// <summary>
    /// BodyId and BodyName may be null, while Id and VesselName are required.
    /// </summary>
    internal static void Incident(CheckpointBinary.Writer w, WorldIncident value)
    {
        w.String(value.Id, TextBytes);
        w.Double(value.EvalTime);
        w.String(value.VesselName, TextBytes);
        w.Int((int)value.Kind);
        w.String(value.BodyId, TextBytes);
        w.String(value.BodyName, TextBytes);
    }

    internal static WorldIncident Incident(ref CheckpointBinary.Reader r) => new()
    {
        Id = r.RequiredString(), EvalTime = r.Double(), VesselName = r.RequiredString(),
        Kind = EnumValue<WorldIncidentKind>(ref r), BodyId = r.String(TextBytes),
        BodyName = r.String(TextBytes)
    };

    /// <summary>
    /// All four strings are required on read.
    /// </summary>
    internal static void Port(CheckpointBinary.Writer w, DockingResolver.PortPair value)
    {
        w.String(value.VesselA, TextBytes);
        w.String(value.PortA, TextBytes);
        w.String(value.VesselB, TextBytes);
        w.String(value.PortB, TextBytes);
    }

    internal static DockingResolver.PortPair Port(ref CheckpointBinary.Reader r) => new()
    {
        VesselA = r.RequiredString(), PortA = r.RequiredString(),
        VesselB = r.RequiredString(), PortB = r.RequiredString()
    };

    internal static void Board(CheckpointBinary.Writer w, EvaBoardCandidate value)
    {
        w.String(value.VesselId, TextBytes);
        w.String(value.PartInstanceId, TextBytes);
        w.String(value.VesselName, TextBytes);
    }

    /// <summary>
    /// Constructor arguments are read left to right, so they must match the positional order
    /// VesselId, PartInstanceId, VesselName.
    /// </summary>
    internal static EvaBoardCandidate Board(ref CheckpointBinary.Reader r) => new(
        r.RequiredString(), r.RequiredString(), r.RequiredString());

    internal static void Blocked(CheckpointBinary.Writer w, EvaBoardBlock value)
    {
        w.String(value.VesselId, TextBytes);
        w.String(value.VesselName, TextBytes);
        w.Int((int)value.Reason);
    }

    /// <summary>
    /// Reason is validated against EvaBoardBlockReason after the two required strings.
    /// </summary>
    internal static EvaBoardBlock Blocked(ref CheckpointBinary.Reader r) => new(
        r.RequiredString(), r.RequiredString(), EnumValue<EvaBoardBlockReason>(ref r));

    internal static void Grab(CheckpointBinary.Writer w, RockGrabCandidate value)
    {
        w.String(value.BodyId, TextBytes);
        w.Long(value.Cell);
        w.String(value.DroppedRockId, TextBytes);
    }

    /// <summary>
    /// Reads BodyId, then Cell, then the optional DroppedRockId, which may be null.
    /// </summary>
    internal static RockGrabCandidate Grab(ref CheckpointBinary.Reader r) => new(
        r.RequiredString(), r.Long(), r.String(TextBytes));
}
