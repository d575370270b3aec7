/*
 * Turns a vessel's simulation state into a binary checkpoint and rebuilds a state from one. Encode
 * and WriteSection write a 16-byte header (magic, version, schema id), then every field of the
 * state in one fixed order. ReadSection checks that header, maps the schema id to a generation
 * number, and reads the same order back, stopping early for older generations that lack the
 * trailing fields. Small paired writer and reader methods per type, plus generic map, set and list
 * helpers, carry the nested values. A thread-static part generation, set only while ReadSection
 * runs, tells grid-part decoding which format to expect. TryDecode wraps a whole-buffer read so
 * that malformed input gives false rather than an exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using GarleZa.Core.Maths;
using GarleZa.Core.Orbit;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Core.Sim;

namespace GarleZa.Net.Authority;

/// <summary>
/// Writers and readers are paired by hand and the stream carries no field names. Any field added,
/// removed or moved in a Write method must change in the same way in its Read counterpart, or every
/// later value is read from the wrong bytes.
/// </summary>
internal static class VesselStateCheckpointCodec
{
    /// <summary>
    /// First header int. ReadSection rejects the data unless it matches exactly.
    /// </summary>
    private const int Magic = 0x53564652; // SVFR
    /// <summary>
    /// Second header int, also compared exactly; a different value is rejected, not migrated. Older
    /// layouts are told apart by the schema id instead.
    /// </summary>
    private const int Version = 1;
    /// <summary>
    /// Identifier of the current field layout, written by WriteSection. SchemaGeneration maps it to
    /// generation 6 and the older identifiers listed there to 0–5.
    /// </summary>
    private const long Schema = 3848647135382694423L;
    /// <summary>
    /// Lists, per type, member names; each name listed is one that the matching Write method below
    /// puts on the wire. The VesselState entry ends with BuilderByPart, GeneratorOffIds and
    /// LastFuelCellKw, the members that ReadVesselState reads only for later generations.
    /// </summary>
    internal static readonly IReadOnlyDictionary<Type, string[]> CapturedMembers = new Dictionary<Type, string[]>
    {
        [typeof(VesselState)] = ["ActiveDrillIds", "ActiveJointId", "Angle", "AngularVelocity",
            "Astronaut", "AtmosphericEntryHeatingActive", "BatteryChargeKwh", "BatteryIsolationVersion",
            "CabinLightsOnIds", "CargoBayFraction", "CargoBayOpenIds", "ChargeKwh",
            "ContactCorrectionUsedMetres", "ControlClaimByPart", "CrewByPart", "CrewHealth",
            "DeployableFraction", "DeployedDeployableIds", "DiggingDrillIds", "DisabledEngineIds",
            "DisabledWheelIds", "ElectricNetKwByGroup", "ElectricallyStarvedEngineIds",
            "EngineOn", "GimbalAngle", "GrabberAnchors", "IsolatedBatteryIds", "JointAngle",
            "JointAngularVelocity", "JointTargetAngle", "LastElectricNetKw", "LastRopeTensionNewtons",
            "LiftGraceImpactMps", "LiftGraceSeconds", "LitSolidIds", "ManeuverNodes",
            "MaxChargeKwh", "OverheatScannedSettled", "ParachuteDeployedAt",
            "ParachuteRigging", "ParachuteState", "PartScorch", "PartScorchVisualVersion",
            "PartTemperatureK",
            "PistonOutIds", "PrecisePosition", "RcsEnabled", "RcsNozzleIntensity",
            "ReactionWheelTorqueUsedNm", "SasAngleOffset",
            "SasCalibration", "SasAscentAltitudeMetres", "SasEnabled", "SasMode",
            "SasRcsDeadbandActive", "SasReferenceAngle", "SasTargetAngle", "SasTargetValid",
            "ServoJointDrawKw", "ServoJointId", "StoredRocksByPart", "TankFuelKg",
            "ThermalSettledFluxWPerM2", "Throttle", "UnlockedJointIds",
            "Velocity", "WeaponShots", "WeaponStartedAt", "WheelCompression", "WheelDriveActive",
            "WheelDriveInput", "WheelDriveTorqueUsedNm", "WheelDriving", "WheelSpinAngle",
            "WingControlDeflection", "DisabledControlSurfaceIds", "GimbalCentreRad",
            "InventoryByPart",
            "BuilderByPart", "GeneratorOffIds", "LastFuelCellKw"],
        [typeof(AstronautRuntimeState)] = ["AirReverseHoldSeconds", "CrewMemberId", "GroundedThisTick",
            "HeldRock", "IsDead", "JetpackDutyThisTick", "OxygenSeconds", "WalkFacing",
            "WalkPhaseM", "SidearmDrawn", "Clipped", "LadderVesselId", "LadderPartId"],
        [typeof(CrewMember)] = ["Id", "Name", "SidearmDamage", "Species"],
        [typeof(RockSample)] = ["BodyId", "Brightness", "Cell", "Flip", "Id", "Name", "Shape", "SizeMetres"],
        [typeof(InventoryItem)] = ["Count", "Id", "Part"],
        [typeof(GrabberAnchor)] = ["BodyId", "Kind", "OwnerLocalPoint", "OwnerMinusTargetAngle",
            "OwnerPartLocalPoint", "PartInstanceId", "SurfaceAngle", "SurfaceRadius",
            "TargetLocalPoint", "TargetVesselId"],
        [typeof(ParachuteRigging)] = ["Age", "BodyId", "Canopies", "CarrierPosition",
            "CarrierVelocity", "Count", "Detached", "DetachedAge"],
        [typeof(ParachuteCanopyState)] = ["Angle", "AngularVelocity", "CompressionLeft", "CompressionRight",
            "ContactSeconds", "Inflation", "Load", "Offset", "RelativeVelocity", "RopeLength", "Shear",
            "TailOffset", "TailRelativeVelocity", "Tension"],
        [typeof(PartScorchState)] = ["DirectionSector", "Intensity", "Pattern"],
        [typeof(ManeuverNode)] = ["ExecutionTime", "Id", "Normal", "PositionAtNode", "PrimaryBodyId",
            "Prograde", "RepeatPeriod", "Repeats", "VelocityAtNode"],
        [typeof(WeaponShot)] = ["Age", "Life", "PartId", "Position", "Velocity"],
    };
    /// <summary>
    /// Part-format number for the read in progress on this thread; it is null outside ReadSection.
    /// ReadSection restores the earlier value in a finally block, so nested or failed reads leave
    /// nothing behind. [ThreadStatic] gives each thread its own copy, so readers on different
    /// threads do not see each other's value.
    /// </summary>
    [ThreadStatic] private static int? t_partGeneration;
    /// <summary>
    /// Produces a standalone byte array holding the header and body. The 4 MiB figure given to the
    /// writer equals the largest input TryDecode accepts, and TryDecode passes the same 512 KiB
    /// figure to its reader.
    /// </summary>
    internal static byte[] Encode(VesselState state)
    {
        var writer = new CheckpointBinary.Writer(4 * 1024 * 1024, "vessel state", 512 * 1024);
        WriteSection(writer, state);
        return writer.Finish();
    }

    /// <summary>
    /// Writes header then body into a writer the caller may be sharing with other sections. The
    /// request check runs before any byte is written, so a refused checkpoint leaves no partial
    /// header behind.
    /// </summary>
    internal static void WriteSection(CheckpointBinary.Writer writer, VesselState state)
    {
        // Feature runtimes legitimately retain a per-tick request until the
        // next fixed-step physics update consumes it. The replicated state in
        // that interval has no part-scoped payload, so snapshotting the stale
        // envelope only makes the checkpoint look durable.
        if ((state.FlightTerminationRequests is { Count: > 0 })
            || state.BombImpactRequests is { Count: > 0 })
            throw new InvalidOperationException("A checkpoint requires a completed physical tick.");
        // The header is magic, version, then schema id, the order ReadSection checks, for 4 + 4 +
        // 8 = 16 bytes.
        writer.Int(Magic);
        writer.Int(Version);
        writer.Long(Schema);
        WriteVesselState(writer, state);
    }

    /// <summary>
    /// Reads one header and body from the reader's current position and leaves the reader just past
    /// the last field, so a caller embedding several sections can carry on reading. An unknown
    /// header throws InvalidDataException.
    /// </summary>
    internal static VesselState ReadSection(ref CheckpointBinary.Reader reader)
    {
        // The || chain short-circuits: after a bad magic the version and schema are not consumed,
        // and the throw abandons the read anyway. A recognised schema id binds its generation, 0
        // to 6, to generation.
        if (reader.Int() != Magic || reader.Int() != Version || SchemaGeneration(reader.Long()) is not { } generation)
            throw new InvalidDataException("Invalid vessel-state checkpoint schema.");
        // Saving the outer value first lets a ReadSection nested inside another hand the outer
        // generation back when it returns.
        int? previous = t_partGeneration;
        t_partGeneration = PartGeneration(generation);
        // Example: a generation-5 schema id sets part generation 6 for every grid part in this
        // section, and the previous value comes back even if ReadVesselState throws.
        try { return ReadVesselState(ref reader, generation); }
        finally { t_partGeneration = previous; }
    }

    /// <summary>
    /// Succeeds only when the bytes hold exactly one section and nothing more. On any false result,
    /// state stays null.
    /// </summary>
    internal static bool TryDecode(ReadOnlySpan<byte> bytes, out VesselState? state)
    {
        state = null;
        // 16 bytes is the header alone (4-byte magic, 4-byte version, 8-byte schema id), so
        // shorter input cannot even be checked. Input over 4 MiB is refused before any parsing.
        if (bytes.Length is < 16 or > 4 * 1024 * 1024) return false; // empty envelope + bounded payload
        try
        {
            var reader = new CheckpointBinary.Reader(bytes, 512 * 1024);
            var decoded = ReadSection(ref reader);
            // Bytes left over after a complete section mean the buffer is not one section of this
            // format, so it is rejected rather than having the remainder ignored.
            if (!reader.Finished) return false;
            // state is assigned only after the Finished check, so a rejected buffer never exposes
            // the decoded object.
            state = decoded;
            return true;
        }
        catch (InvalidDataException) { return false; }
        catch (ArgumentException) { return false; }
    }

    /// <summary>
    /// Adapters with the writer or reader first, so the generic map and list helpers can take them
    /// as delegates.
    /// </summary>
    private static void WriteDouble(CheckpointBinary.Writer w, double value) => w.Double(value);
    private static double ReadDouble(ref CheckpointBinary.Reader r) => r.Double();
    private static void WriteString(CheckpointBinary.Writer w, string value) => w.String(value);
    private static string ReadString(ref CheckpointBinary.Reader r) => r.RequiredString();
    private static void WriteVector(CheckpointBinary.Writer w, Vec2D value) { w.Double(value.X); w.Double(value.Y); }
    private static Vec2D ReadVector(ref CheckpointBinary.Reader r) => new(r.Double(), r.Double());
    /// <summary>
    /// Hi then Lo, each as two doubles, for 32 bytes in total. ReadPreciseVec2 gets Hi first
    /// because C# evaluates constructor arguments left to right.
    /// </summary>
    private static void WritePreciseVec2(CheckpointBinary.Writer w, PreciseVec2 value)
    {
        WriteVector(w, value.Hi);
        WriteVector(w, value.Lo);
    }
    private static PreciseVec2 ReadPreciseVec2(ref CheckpointBinary.Reader r)
        => new(ReadVector(ref r), ReadVector(ref r));
    /// <summary>
    /// A presence flag comes before the value. Null costs 1 byte and a value costs 9, and the
    /// reader reads the double only when the flag is true.
    /// </summary>
    private static void WriteNullableDouble(CheckpointBinary.Writer w, double? value)
    {
        w.Bool(value is not null);
        if (value is not null) w.Double(value.Value);
    }
    private static double? ReadNullableDouble(ref CheckpointBinary.Reader r) => r.Bool() ? r.Double() : null;
    /// <summary>
    /// Same flag scheme as the nullable double. A present vector costs 17 bytes and an absent one 1
    /// byte.
    /// </summary>
    private static void WriteNullableVector(CheckpointBinary.Writer w, Vec2D? value)
    {
        w.Bool(value is not null);
        if (value is not null) WriteVector(w, value.Value);
    }
    private static Vec2D? ReadNullableVector(ref CheckpointBinary.Reader r) => r.Bool() ? ReadVector(ref r) : null;
    /// <summary>
    /// Enum.ToObject accepts any int, so the IsDefined check is what rejects numbers not named in
    /// T. If T names only 0 to 3, a stored 7 throws InvalidDataException, which TryDecode turns
    /// into false.
    /// </summary>
    private static T ReadEnum<T>(ref CheckpointBinary.Reader r) where T : struct, Enum
    {
        var value = (T)Enum.ToObject(typeof(T), r.Int());
        if (!Enum.IsDefined(value)) throw new InvalidDataException("Invalid checkpoint enum.");
        return value;
    }
    /// <summary>
    /// Stored as the underlying int and checked on the way back by ReadEnum.
    /// </summary>
    private static void WriteParachuteState(CheckpointBinary.Writer w, ParachuteState value) => w.Int((int)value);
    private static ParachuteState ReadParachuteState(ref CheckpointBinary.Reader r) => ReadEnum<ParachuteState>(ref r);

    /// <summary>
    /// Func cannot take a ref parameter, so this delegate lets element readers advance the one
    /// reader passed by ref through the helpers.
    /// </summary>
    private delegate T ReadValue<T>(ref CheckpointBinary.Reader reader);

    /// <summary>
    /// Writes the entry count, then each key string followed by its value, in the map's own
    /// enumeration order.
    /// </summary>
    private static void WriteMap<T>(
        CheckpointBinary.Writer w,
        IReadOnlyDictionary<string, T> map,
        Action<CheckpointBinary.Writer, T> write)
    {
        w.Count(map.Count);
        foreach (var item in map)
        {
            w.String(item.Key);
            write(w, item.Value);
        }
    }

    /// <summary>
    /// Returns the pairs as a list in stream order, leaving duplicate keys to whatever Add or
    /// InitializeCheckpoint the caller feeds them to. The figure given to Count is 4 for the key
    /// string plus the least bytes of one value. A double map gives 4 + 8 = 12, and a value type
    /// not listed in MinimumEncodedBytes gives 4 + 1 = 5.
    /// </summary>
    private static List<KeyValuePair<string, T>> ReadMap<T>(ref CheckpointBinary.Reader r, ReadValue<T> read)
    {
        int count = r.Count(4 + MinimumEncodedBytes<T>());
        var items = new List<KeyValuePair<string, T>>(count);
        for (int i = 0; i < count; i++) items.Add(new(r.RequiredString(), read(ref r)));
        return items;
    }

    /// <summary>
    /// Writes count then members, with no version. Callers that need a version write the int just
    /// before calling this.
    /// </summary>
    private static void WriteSet(CheckpointBinary.Writer w, IReadOnlyCollection<string> values)
    {
        w.Count(values.Count);
        foreach (var value in values) w.String(value);
    }

    /// <summary>
    /// Reverses the writer's "version int, then WriteSet" pair. Members go into a fresh HashSet,
    /// and the whole set is handed to InitializeCheckpoint together with its version instead of
    /// being added to the target one by one.
    /// </summary>
    private static void ReadVersionedSet(ref CheckpointBinary.Reader r, VersionedSet<string> set)
    {
        int version = r.Int();
        var values = new HashSet<string>();
        ReadSet(ref r, values);
        set.InitializeCheckpoint(values, version);
    }

    /// <summary>
    /// 4 is passed to Count as the smallest size of one member, a string.
    /// </summary>
    private static void ReadSet<TSet>(ref CheckpointBinary.Reader r, TSet set)
        where TSet : ISet<string>
    {
        int count = r.Count(4);
        for (int i = 0; i < count; i++)
        {
            // WriteSet writes out a set's members, so a repeated string means the bytes did not
            // come from it. The repeat is rejected with InvalidDataException.
            if (!set.Add(r.RequiredString())) throw new InvalidDataException("Duplicate checkpoint set member.");
        }
    }

    /// <summary>
    /// Writes count then elements in list order. ReadList restores the same order.
    /// </summary>
    private static void WriteList<T>(
        CheckpointBinary.Writer w,
        IReadOnlyList<T> values,
        Action<CheckpointBinary.Writer, T> write)
    {
        w.Count(values.Count);
        foreach (var value in values) write(w, value);
    }

    /// <summary>
    /// The figure given to Count is one element's least encoded size from MinimumEncodedBytes, for
    /// example 8 for a double list or 68 for weapon shots.
    /// </summary>
    private static List<T> ReadList<T>(ref CheckpointBinary.Reader r, ReadValue<T> read)
    {
        int count = r.Count(MinimumEncodedBytes<T>());
        var values = new List<T>(count);
        for (int i = 0; i < count; i++) values.Add(read(ref r));
        return values;
    }

    /// <summary>
    /// These wrappers fix T so each method group converts to the Action or ReadValue delegate that
    /// WriteMap and ReadMap expect.
    /// </summary>
    private static void WriteListDouble(CheckpointBinary.Writer w, List<double> values) => WriteList(w, values, WriteDouble);
    private static List<double> ReadListDouble(ref CheckpointBinary.Reader r) => ReadList(ref r, ReadDouble);
    private static void WriteListCrewMember(CheckpointBinary.Writer w, IReadOnlyList<CrewMember> values) => WriteList(w, values, WriteCrewMember);
    private static IReadOnlyList<CrewMember> ReadListCrewMember(ref CheckpointBinary.Reader r) => ReadList(ref r, ReadCrewMember);
    private static void WriteListRockSample(CheckpointBinary.Writer w, IReadOnlyList<RockSample> values) => WriteList(w, values, WriteRockSample);
    private static IReadOnlyList<RockSample> ReadListRockSample(ref CheckpointBinary.Reader r) => ReadList(ref r, ReadRockSample);
    private static void WriteListInventoryItem(CheckpointBinary.Writer w, IReadOnlyList<InventoryItem> values) => WriteList(w, values, WriteInventoryItem);
    /// <summary>
    /// The decoded list goes through SuitInventory.Sanitize with MaxStacksPerStore, and the state
    /// receives what Sanitize returns rather than the raw decoded list.
    /// </summary>
    private static IReadOnlyList<InventoryItem> ReadListInventoryItem(ref CheckpointBinary.Reader r) => SuitInventory.Sanitize(ReadList(ref r, ReadInventoryItem), SuitInventory.MaxStacksPerStore);
    /// <summary>
    /// Grid parts are written by CheckpointContentCodec in its current format. Only the read side
    /// varies by generation.
    /// </summary>
    private static void WriteGridPart(CheckpointBinary.Writer w, GridPart value) => CheckpointContentCodec.WriteGridPart(w, value);
    /// <summary>
    /// Uses the part generation set by ReadSection. Outside ReadSection it falls back to 7, the
    /// value PartGeneration gives for the current schema generation 6.
    /// </summary>
    private static GridPart ReadGridPart(ref CheckpointBinary.Reader r)
        => CheckpointContentCodec.ReadGridPart(ref r, t_partGeneration ?? 7);
    private static void WriteListManeuverNode(CheckpointBinary.Writer w, List<ManeuverNode> values) => WriteList(w, values, WriteManeuverNode);
    private static List<ManeuverNode> ReadListManeuverNode(ref CheckpointBinary.Reader r) => ReadList(ref r, ReadManeuverNode);
    private static void WriteListWeaponShot(CheckpointBinary.Writer w, List<WeaponShot> values) => WriteList(w, values, WriteWeaponShot);
    private static List<WeaponShot> ReadListWeaponShot(ref CheckpointBinary.Reader r) => ReadList(ref r, ReadWeaponShot);

    /// <summary>
    /// No count is written because the buffer has a fixed number of slots and both sides visit the
    /// same slots. The 633-byte rigging minimum implies four canopy states (4 × 144 = 576).
    /// </summary>
    private static void WriteParachuteCanopyBuffer(CheckpointBinary.Writer w, ParachuteCanopyBuffer value)
    {
        foreach (var state in value) WriteParachuteCanopyState(w, state);
    }

    /// <summary>
    /// The buffer starts from default, and each slot is filled through a ref iteration variable, so
    /// decoded states land in the buffer itself rather than in copies.
    /// </summary>
    private static ParachuteCanopyBuffer ReadParachuteCanopyBuffer(ref CheckpointBinary.Reader r)
    {
        var value = default(ParachuteCanopyBuffer);
        foreach (ref var state in value) state = ReadParachuteCanopyState(ref r);
        return value;
    }

    /// <summary>
    /// Maps each accepted schema id to a generation number, from 0 (oldest) to 6 (current). Any
    /// other id gives null, which ReadSection reports as invalid data. Accepting another layout
    /// means listing its id here and gating its fields in ReadVesselState.
    /// </summary>
    private static int? SchemaGeneration(long schema) => schema switch
    {
        4248191374922527482L => 0,
        4323795438685467321L => 1,
        7051061766642110847L => 2,
        7877894614836923271L => 3,
        -612666433025160734L => 4,
        7874498621276346393L => 5,
        Schema => 6,
        _ => null,
    };

    /// <summary>
    /// Turns the vessel schema generation into the grid-part format number given to
    /// CheckpointContentCodec. Arms are tried top-down, so the first bound that holds wins: 0 and 1
    /// give 0, 2 gives 2, 3 gives 3, 4 gives 4, 5 gives 6, and 6 or more gives 7. For example, 3
    /// fails &lt; 2 and &lt; 3 and matches &lt; 4.
    /// </summary>
    private static int PartGeneration(int generation) => generation switch
    {
        < 2 => 0,
        < 3 => 2,
        < 4 => 3,
        < 5 => 4,
        < 6 => 6,
        _ => 7,
    };

    /// <summary>
    /// Returns the smallest encoded size of one element. The sums count 8 bytes per double or long,
    /// 4 per int, 1 per bool, byte or presence flag, 16 per vector, and 4 per string, the same
    /// string figure ReadSet passes. Types not listed here, such as strings, enums and lists, get
    /// 1.
    /// </summary>
    private static int MinimumEncodedBytes<T>()
    {
        if (typeof(T) == typeof(double)) return 8;
        // 57 = 5 doubles (40) + 5 bools including the held-rock flag (5) + 3 strings (12), with
        // the held rock absent.
        if (typeof(T) == typeof(AstronautRuntimeState)) return 57;
        if (typeof(T) == typeof(CrewMember)) return 13;
        // 41 = 2 doubles (16) + the long cell (8) + the int shape (4) + 1 bool + 3 strings (12).
        if (typeof(T) == typeof(RockSample)) return 41;
        // 12 = the int count (4) + the id string (4), leaving 4 of the 12 for the grid part.
        if (typeof(T) == typeof(InventoryItem)) return 12;
        // 73 = 3 doubles (24) + 2 vectors (32) + the int kind (4) + 3 strings (12) + 1 flag for an
        // absent owner part point.
        if (typeof(T) == typeof(GrabberAnchor)) return 73;
        // 633 = age (8) + body string (4) + four canopy states (576) + 2 vectors (32) + the int
        // count (4) + 1 bool + detached age (8).
        if (typeof(T) == typeof(ParachuteRigging)) return 633;
        // 144 = 10 doubles (80) + 4 vectors (64).
        if (typeof(T) == typeof(ParachuteCanopyState)) return 144;
        // 10 = two bytes + one double.
        if (typeof(T) == typeof(PartScorchState)) return 10;
        // 73 = 4 doubles (32) + 2 vectors (32) + 2 strings (8) + 1 bool.
        if (typeof(T) == typeof(ManeuverNode)) return 73;
        // 68 = 2 doubles (16) + 1 string (4) + a precise position (32) + a vector (16).
        if (typeof(T) == typeof(WeaponShot)) return 68;
        return 1;
    }

    /// <summary>
    /// This write order is the wire contract that ReadVesselState mirrors line for line. Each
    /// versioned collection has its Version int written just before its contents, except the scorch
    /// map, whose version comes after it. Unversioned maps and lists carry only their count. The
    /// last three members come last, so older generations that lack them can stop early.
    /// </summary>
    private static void WriteVesselState(CheckpointBinary.Writer w, VesselState s)
    {
        // Version goes first; ReadVersionedSet reads the int before the members.
        w.Int(s.ActiveDrillIds.Version);
        WriteSet(w, s.ActiveDrillIds);
        w.String(s.ActiveJointId);
        w.Double(s.Angle);
        w.Double(s.AngularVelocity);
        // A presence flag for the optional astronaut, then its body only when present.
        w.Bool(s.Astronaut is not null);
        if (s.Astronaut is not null) WriteAstronautRuntimeState(w, s.Astronaut);
        w.Bool(s.AtmosphericEntryHeatingActive);
        w.Int(s.BatteryChargeKwh.Version);
        WriteMap(w, s.BatteryChargeKwh, WriteDouble);
        w.Int(s.BatteryIsolationVersion);
        w.Int(s.CabinLightsOnIds.Version);
        WriteSet(w, s.CabinLightsOnIds);
        w.Int(s.CargoBayFraction.Version);
        WriteMap(w, s.CargoBayFraction, WriteDouble);
        w.Int(s.CargoBayOpenIds.Version);
        WriteSet(w, s.CargoBayOpenIds);
        w.Double(s.ChargeKwh);
        w.Double(s.ContactCorrectionUsedMetres);
        // No version precedes this map. The reader restores it with plain Add calls.
        WriteMap(w, s.ControlClaimByPart, WriteString);
        w.Int(s.CrewByPart.Version);
        WriteMap(w, s.CrewByPart, WriteListCrewMember);
        w.Double(s.CrewHealth);
        w.Int(s.DeployableFraction.Version);
        WriteMap(w, s.DeployableFraction, WriteDouble);
        w.Int(s.DeployedDeployableIds.Version);
        WriteSet(w, s.DeployedDeployableIds);
        w.Int(s.DiggingDrillIds.Version);
        WriteSet(w, s.DiggingDrillIds);
        w.Int(s.DisabledEngineIds.Version);
        WriteSet(w, s.DisabledEngineIds);
        w.Int(s.DisabledWheelIds.Version);
        WriteSet(w, s.DisabledWheelIds);
        w.Int(s.ElectricNetKwByGroup.Version);
        WriteMap(w, s.ElectricNetKwByGroup, WriteDouble);
        w.Int(s.ElectricallyStarvedEngineIds.Version);
        WriteSet(w, s.ElectricallyStarvedEngineIds);
        w.Bool(s.EngineOn);
        w.Double(s.GimbalAngle);
        WriteMap(w, s.GrabberAnchors, WriteGrabberAnchor);
        w.Int(s.IsolatedBatteryIds.Version);
        WriteSet(w, s.IsolatedBatteryIds);
        w.Int(s.JointAngle.Version);
        WriteMap(w, s.JointAngle, WriteDouble);
        w.Int(s.JointAngularVelocity.Version);
        WriteMap(w, s.JointAngularVelocity, WriteDouble);
        w.Int(s.JointTargetAngle.Version);
        WriteMap(w, s.JointTargetAngle, WriteDouble);
        w.Double(s.LastElectricNetKw);
        w.Double(s.LastRopeTensionNewtons);
        w.Double(s.LiftGraceImpactMps);
        w.Double(s.LiftGraceSeconds);
        w.Int(s.LitSolidIds.Version);
        WriteSet(w, s.LitSolidIds);
        WriteListManeuverNode(w, s.ManeuverNodes);
        w.Double(s.MaxChargeKwh);
        w.Bool(s.OverheatScannedSettled);
        w.Int(s.ParachuteDeployedAt.Version);
        WriteMap(w, s.ParachuteDeployedAt, WriteDouble);
        WriteMap(w, s.ParachuteRigging, WriteParachuteRigging);
        w.Int(s.ParachuteState.Version);
        WriteMap(w, s.ParachuteState, WriteParachuteState);
        // The scorch map is followed by PartScorchVisualVersion. The reader passes both to
        // InitializeScorchCheckpoint.
        WriteMap(w, s.PartScorch, WritePartScorchState);
        w.Int(s.PartScorchVisualVersion);
        WriteMap(w, s.PartTemperatureK, WriteDouble);
        w.Int(s.PistonOutIds.Version);
        WriteSet(w, s.PistonOutIds);
        WritePreciseVec2(w, s.PrecisePosition);
        w.Bool(s.RcsEnabled);
        WriteMap(w, s.RcsNozzleIntensity, WriteListDouble);
        w.Double(s.ReactionWheelTorqueUsedNm);
        w.Double(s.SasAngleOffset);
        w.Double(s.SasCalibration);
        w.Double(s.SasAscentAltitudeMetres);
        w.Bool(s.SasEnabled);
        // SasMode goes out as its int value; the reader checks it through ReadEnum<SasHoldMode>.
        w.Int((int)s.SasMode);
        w.Bool(s.SasRcsDeadbandActive);
        WriteNullableDouble(w, s.SasReferenceAngle);
        w.Double(s.SasTargetAngle);
        w.Bool(s.SasTargetValid);
        w.Double(s.ServoJointDrawKw);
        w.String(s.ServoJointId);
        w.Int(s.StoredRocksByPart.Version);
        WriteMap(w, s.StoredRocksByPart, WriteListRockSample);
        w.Int(s.TankFuelKg.Version);
        WriteMap(w, s.TankFuelKg, WriteDouble);
        w.Double(s.ThermalSettledFluxWPerM2);
        w.Double(s.Throttle);
        w.Int(s.UnlockedJointIds.Version);
        WriteSet(w, s.UnlockedJointIds);
        WriteVector(w, s.Velocity);
        WriteListWeaponShot(w, s.WeaponShots);
        w.Int(s.WeaponStartedAt.Version);
        WriteMap(w, s.WeaponStartedAt, WriteDouble);
        WriteMap(w, s.WheelCompression, WriteDouble);
        w.Bool(s.WheelDriveActive);
        w.Double(s.WheelDriveInput);
        w.Double(s.WheelDriveTorqueUsedNm);
        w.Bool(s.WheelDriving);
        WriteMap(w, s.WheelSpinAngle, WriteDouble);
        WriteMap(w, s.WingControlDeflection, WriteDouble);
        w.Int(s.DisabledControlSurfaceIds.Version);
        WriteSet(w, s.DisabledControlSurfaceIds);
        WriteMap(w, s.GimbalCentreRad, WriteDouble);
        w.Int(s.InventoryByPart.Version);
        WriteMap(w, s.InventoryByPart, WriteListInventoryItem);
        // The builder map, generator set and fuel-cell figure are always written. Only the read
        // side skips them for older generations.
        WriteMap(w, s.BuilderByPart, WriteString);
        w.Int(s.GeneratorOffIds.Version);
        WriteSet(w, s.GeneratorOffIds);
        w.Double(s.LastFuelCellKw);
    }

    /// <summary>
    /// Fills a new VesselState in the writer's order, and generation affects only the tail. Each
    /// version is read into a local before its map because C# evaluates arguments left to right.
    /// InitializeCheckpoint(ReadMap(...), r.Int()) would consume the map before the version that
    /// precedes it in the stream.
    /// </summary>
    private static VesselState ReadVesselState(ref CheckpointBinary.Reader r, int generation)
    {
        var state = new VesselState();
        ReadVersionedSet(ref r, state.ActiveDrillIds);
        state.ActiveJointId = r.String();
        state.Angle = r.Double();
        state.AngularVelocity = r.Double();
        // The flag decides whether an astronaut body follows, matching the writer's presence flag.
        state.Astronaut = r.Bool() ? ReadAstronautRuntimeState(ref r) : null;
        state.AtmosphericEntryHeatingActive = r.Bool();
        int batteryVersion = r.Int();
        state.BatteryChargeKwh.InitializeCheckpoint(ReadMap(ref r, ReadDouble), batteryVersion);
        state.BatteryIsolationVersion = r.Int();
        ReadVersionedSet(ref r, state.CabinLightsOnIds);
        int cargoVersion = r.Int();
        state.CargoBayFraction.InitializeCheckpoint(ReadMap(ref r, ReadDouble), cargoVersion);
        ReadVersionedSet(ref r, state.CargoBayOpenIds);
        state.ChargeKwh = r.Double();
        state.ContactCorrectionUsedMetres = r.Double();
        // For unversioned maps, entries are added one by one, in stream order, to the collection
        // the new VesselState already holds.
        foreach (var item in ReadMap(ref r, ReadString)) state.ControlClaimByPart.Add(item.Key, item.Value);
        int crewVersion = r.Int();
        state.CrewByPart.InitializeCheckpoint(ReadMap(ref r, ReadListCrewMember), crewVersion);
        state.CrewHealth = r.Double();
        int deployableVersion = r.Int();
        state.DeployableFraction.InitializeCheckpoint(ReadMap(ref r, ReadDouble), deployableVersion);
        ReadVersionedSet(ref r, state.DeployedDeployableIds);
        ReadVersionedSet(ref r, state.DiggingDrillIds);
        ReadVersionedSet(ref r, state.DisabledEngineIds);
        ReadVersionedSet(ref r, state.DisabledWheelIds);
        int electricVersion = r.Int();
        state.ElectricNetKwByGroup.InitializeCheckpoint(ReadMap(ref r, ReadDouble), electricVersion);
        ReadVersionedSet(ref r, state.ElectricallyStarvedEngineIds);
        state.EngineOn = r.Bool();
        state.GimbalAngle = r.Double();
        foreach (var item in ReadMap(ref r, ReadGrabberAnchor)) state.GrabberAnchors.Add(item.Key, item.Value);
        ReadVersionedSet(ref r, state.IsolatedBatteryIds);
        int jointAngleVersion = r.Int();
        state.JointAngle.InitializeCheckpoint(ReadMap(ref r, ReadDouble), jointAngleVersion);
        int jointVelocityVersion = r.Int();
        state.JointAngularVelocity.InitializeCheckpoint(ReadMap(ref r, ReadDouble), jointVelocityVersion);
        int jointTargetVersion = r.Int();
        state.JointTargetAngle.InitializeCheckpoint(ReadMap(ref r, ReadDouble), jointTargetVersion);
        state.LastElectricNetKw = r.Double();
        state.LastRopeTensionNewtons = r.Double();
        state.LiftGraceImpactMps = r.Double();
        state.LiftGraceSeconds = r.Double();
        ReadVersionedSet(ref r, state.LitSolidIds);
        // AddRange appends onto the state's existing list and keeps stream order.
        state.ManeuverNodes.AddRange(ReadListManeuverNode(ref r));
        state.MaxChargeKwh = r.Double();
        state.OverheatScannedSettled = r.Bool();
        int parachuteVersion = r.Int();
        state.ParachuteDeployedAt.InitializeCheckpoint(ReadMap(ref r, ReadDouble), parachuteVersion);
        foreach (var item in ReadMap(ref r, ReadParachuteRigging)) state.ParachuteRigging.Add(item.Key, item.Value);
        int stateVersion = r.Int();
        state.ParachuteState.InitializeCheckpoint(ReadMap(ref r, ReadParachuteState), stateVersion);
        var scorch = ReadMap(ref r, ReadPartScorchState);
        // Here the version follows the map in the stream, so reading it inline as the second
        // argument consumes the bytes in the right order.
        state.InitializeScorchCheckpoint(scorch, r.Int());
        foreach (var item in ReadMap(ref r, ReadDouble)) state.PartTemperatureK.Add(item.Key, item.Value);
        ReadVersionedSet(ref r, state.PistonOutIds);
        state.PrecisePosition = ReadPreciseVec2(ref r);
        state.RcsEnabled = r.Bool();
        foreach (var item in ReadMap(ref r, ReadListDouble)) state.RcsNozzleIntensity.Add(item.Key, item.Value);
        state.ReactionWheelTorqueUsedNm = r.Double();
        state.SasAngleOffset = r.Double();
        state.SasCalibration = r.Double();
        state.SasAscentAltitudeMetres = r.Double();
        state.SasEnabled = r.Bool();
        // A stored mode number that SasHoldMode does not name throws InvalidDataException here.
        state.SasMode = ReadEnum<SasHoldMode>(ref r);
        state.SasRcsDeadbandActive = r.Bool();
        state.SasReferenceAngle = ReadNullableDouble(ref r);
        state.SasTargetAngle = r.Double();
        state.SasTargetValid = r.Bool();
        state.ServoJointDrawKw = r.Double();
        state.ServoJointId = r.String();
        int rocksVersion = r.Int();
        state.StoredRocksByPart.InitializeCheckpoint(ReadMap(ref r, ReadListRockSample), rocksVersion);
        int tankVersion = r.Int();
        state.TankFuelKg.InitializeCheckpoint(ReadMap(ref r, ReadDouble), tankVersion);
        state.ThermalSettledFluxWPerM2 = r.Double();
        state.Throttle = r.Double();
        ReadVersionedSet(ref r, state.UnlockedJointIds);
        state.Velocity = ReadVector(ref r);
        state.WeaponShots.AddRange(ReadListWeaponShot(ref r));
        int weaponVersion = r.Int();
        state.WeaponStartedAt.InitializeCheckpoint(ReadMap(ref r, ReadDouble), weaponVersion);
        foreach (var item in ReadMap(ref r, ReadDouble)) state.WheelCompression.Add(item.Key, item.Value);
        state.WheelDriveActive = r.Bool();
        state.WheelDriveInput = r.Double();
        state.WheelDriveTorqueUsedNm = r.Double();
        state.WheelDriving = r.Bool();
        foreach (var item in ReadMap(ref r, ReadDouble)) state.WheelSpinAngle.Add(item.Key, item.Value);
        foreach (var item in ReadMap(ref r, ReadDouble)) state.WingControlDeflection.Add(item.Key, item.Value);
        ReadVersionedSet(ref r, state.DisabledControlSurfaceIds);
        foreach (var item in ReadMap(ref r, ReadDouble)) state.GimbalCentreRad.Add(item.Key, item.Value);
        int inventoryVersion = r.Int();
        state.InventoryByPart.InitializeCheckpoint(ReadMap(ref r, ReadListInventoryItem), inventoryVersion);
        // Generation 0 ends after the inventory map. Members read later keep whatever a new
        // VesselState gives them.
        if (generation < 1) return state;
        foreach (var item in ReadMap(ref r, ReadString)) state.BuilderByPart.Add(item.Key, item.Value);
        // Generations 1 to 4 stop after the builder map, and only 5 and 6 go on to the generator
        // set and the fuel-cell figure. For example, generation 3 reads BuilderByPart and returns
        // here.
        if (generation < 5) return state;
        ReadVersionedSet(ref r, state.GeneratorOffIds);
        if (generation < 5) return state;
        state.LastFuelCellKw = r.Double();
        return state;
    }

    /// <summary>
    /// The held rock is optional and carries a presence flag. Every other member is always written,
    /// in the order the reader expects.
    /// </summary>
    private static void WriteAstronautRuntimeState(CheckpointBinary.Writer w, AstronautRuntimeState s)
    {
        w.Double(s.AirReverseHoldSeconds);
        w.String(s.CrewMemberId);
        w.Bool(s.GroundedThisTick);
        w.Bool(s.HeldRock is not null);
        if (s.HeldRock is not null) WriteRockSample(w, s.HeldRock);
        w.Bool(s.IsDead);
        w.Double(s.JetpackDutyThisTick);
        w.Double(s.OxygenSeconds);
        w.Double(s.WalkFacing);
        w.Double(s.WalkPhaseM);
        w.Bool(s.SidearmDrawn);
        w.Bool(s.Clipped);
        w.String(s.LadderVesselId);
        w.String(s.LadderPartId);
    }

    /// <summary>
    /// Each value is read into a local in exact write order, and the object is built once at the
    /// end.
    /// </summary>
    private static AstronautRuntimeState ReadAstronautRuntimeState(ref CheckpointBinary.Reader r)
    {
        double airReverseHoldSeconds = r.Double();
        string crewMemberId = r.RequiredString();
        bool groundedThisTick = r.Bool();
        var heldRock = r.Bool() ? ReadRockSample(ref r) : null;
        bool isDead = r.Bool();
        double jetpackDutyThisTick = r.Double();
        double oxygenSeconds = r.Double();
        double walkFacing = r.Double();
        double walkPhaseM = r.Double();
        bool sidearmDrawn = r.Bool();
        bool clipped = r.Bool();
        string ladderVesselId = r.String();
        string ladderPartId = r.String();
        return new AstronautRuntimeState
        {
            AirReverseHoldSeconds = airReverseHoldSeconds,
            CrewMemberId = crewMemberId,
            GroundedThisTick = groundedThisTick,
            HeldRock = heldRock,
            IsDead = isDead,
            JetpackDutyThisTick = jetpackDutyThisTick,
            OxygenSeconds = oxygenSeconds,
            WalkFacing = walkFacing,
            WalkPhaseM = walkPhaseM,
            SidearmDrawn = sidearmDrawn,
            Clipped = clipped,
            LadderVesselId = ladderVesselId,
            LadderPartId = ladderPartId,
        };
    }

    /// <summary>
    /// Four fields in the order Id, Name, SidearmDamage, Species, which is also the constructor's
    /// order on the read side.
    /// </summary>
    private static void WriteCrewMember(CheckpointBinary.Writer w, CrewMember s)
    {
        w.String(s.Id);
        w.String(s.Name);
        w.Bool(s.SidearmDamage);
        w.String(s.Species);
    }

    /// <summary>
    /// All three strings must be present on read, and a missing one fails the decode.
    /// </summary>
    private static CrewMember ReadCrewMember(ref CheckpointBinary.Reader r)
    {
        string id = r.RequiredString();
        string name = r.RequiredString();
        bool sidearmDamage = r.Bool();
        string species = r.RequiredString();
        return new CrewMember(id, name, sidearmDamage, species);
    }

    /// <summary>
    /// Cell is written as a 64-bit long and Shape as an int, so the reader must use Long and Int in
    /// these two places.
    /// </summary>
    private static void WriteRockSample(CheckpointBinary.Writer w, RockSample s)
    {
        w.String(s.BodyId);
        w.Double(s.Brightness);
        w.Long(s.Cell);
        w.Bool(s.Flip);
        w.String(s.Id);
        w.String(s.Name);
        w.Int(s.Shape);
        w.Double(s.SizeMetres);
    }

    private static RockSample ReadRockSample(ref CheckpointBinary.Reader r)
    {
        string bodyId = r.RequiredString();
        double brightness = r.Double();
        long cell = r.Long();
        bool flip = r.Bool();
        string id = r.RequiredString();
        string name = r.RequiredString();
        int shape = r.Int();
        double sizeMetres = r.Double();
        return new RockSample
        {
            BodyId = bodyId,
            Brightness = brightness,
            Cell = cell,
            Flip = flip,
            Id = id,
            Name = name,
            Shape = shape,
            SizeMetres = sizeMetres,
        };
    }

    /// <summary>
    /// The count comes first, then the id, then the grid part in CheckpointContentCodec's format.
    /// On read, that format depends on the section's part generation.
    /// </summary>
    private static void WriteInventoryItem(CheckpointBinary.Writer w, InventoryItem s)
    {
        w.Int(s.Count);
        w.String(s.Id);
        WriteGridPart(w, s.Part);
    }

    private static InventoryItem ReadInventoryItem(ref CheckpointBinary.Reader r)
    {
        int count = r.Int();
        string id = r.RequiredString();
        GridPart part = ReadGridPart(ref r);
        return new InventoryItem { Count = count, Id = id, Part = part };
    }

    /// <summary>
    /// Kind goes out as an int, and OwnerPartLocalPoint uses the flag-then-vector scheme.
    /// </summary>
    private static void WriteGrabberAnchor(CheckpointBinary.Writer w, GrabberAnchor s)
    {
        w.String(s.BodyId);
        w.Int((int)s.Kind);
        WriteVector(w, s.OwnerLocalPoint);
        w.Double(s.OwnerMinusTargetAngle);
        WriteNullableVector(w, s.OwnerPartLocalPoint);
        w.String(s.PartInstanceId);
        w.Double(s.SurfaceAngle);
        w.Double(s.SurfaceRadius);
        WriteVector(w, s.TargetLocalPoint);
        w.String(s.TargetVesselId);
    }

    /// <summary>
    /// Kind must be a named GrabberAnchorKind. BodyId and TargetVesselId are read with String while
    /// PartInstanceId uses RequiredString.
    /// </summary>
    private static GrabberAnchor ReadGrabberAnchor(ref CheckpointBinary.Reader r)
    {
        string bodyId = r.String();
        GrabberAnchorKind kind = ReadEnum<GrabberAnchorKind>(ref r);
        Vec2D ownerLocalPoint = ReadVector(ref r);
        double ownerMinusTargetAngle = r.Double();
        Vec2D? ownerPart = ReadNullableVector(ref r);
        string partInstanceId = r.RequiredString();
        double surfaceAngle = r.Double();
        double surfaceRadius = r.Double();
        Vec2D targetLocalPoint = ReadVector(ref r);
        string targetVesselId = r.String();
        return new GrabberAnchor
        {
            BodyId = bodyId,
            Kind = kind,
            OwnerLocalPoint = ownerLocalPoint,
            OwnerMinusTargetAngle = ownerMinusTargetAngle,
            OwnerPartLocalPoint = ownerPart,
            PartInstanceId = partInstanceId,
            SurfaceAngle = surfaceAngle,
            SurfaceRadius = surfaceRadius,
            TargetLocalPoint = targetLocalPoint,
            TargetVesselId = targetVesselId,
        };
    }

    /// <summary>
    /// The canopy buffer is written in full whatever Count says, so all four slots are always on
    /// the wire.
    /// </summary>
    private static void WriteParachuteRigging(CheckpointBinary.Writer w, ParachuteRigging s)
    {
        w.Double(s.Age);
        w.String(s.BodyId);
        WriteParachuteCanopyBuffer(w, s.Canopies);
        WriteVector(w, s.CarrierPosition);
        WriteVector(w, s.CarrierVelocity);
        w.Int(s.Count);
        w.Bool(s.Detached);
        w.Double(s.DetachedAge);
    }

    private static ParachuteRigging ReadParachuteRigging(ref CheckpointBinary.Reader r)
    {
        double age = r.Double();
        string bodyId = r.String();
        ParachuteCanopyBuffer canopies = ReadParachuteCanopyBuffer(ref r);
        Vec2D carrierPosition = ReadVector(ref r);
        Vec2D carrierVelocity = ReadVector(ref r);
        int count = r.Int();
        bool detached = r.Bool();
        double detachedAge = r.Double();
        var restored = new ParachuteRigging
        {
            Age = age,
            BodyId = bodyId,
            Canopies = canopies,
            CarrierPosition = carrierPosition,
            CarrierVelocity = carrierVelocity,
            Count = count,
            Detached = detached,
            DetachedAge = detachedAge,
        };
        // Count must lie from 0 to 4, matching the four canopy slots. A stored 5 throws
        // InvalidDataException, which TryDecode turns into false.
        if (restored.Count is < 0 or > 4) throw new InvalidDataException("Invalid canopy count.");
        return restored;
    }

    /// <summary>
    /// A fixed 144 bytes with no optional parts: 10 doubles and 4 vectors.
    /// </summary>
    private static void WriteParachuteCanopyState(CheckpointBinary.Writer w, ParachuteCanopyState s)
    {
        w.Double(s.Angle);
        w.Double(s.AngularVelocity);
        w.Double(s.CompressionLeft);
        w.Double(s.CompressionRight);
        w.Double(s.ContactSeconds);
        w.Double(s.Inflation);
        w.Double(s.Load);
        WriteVector(w, s.Offset);
        WriteVector(w, s.RelativeVelocity);
        w.Double(s.RopeLength);
        w.Double(s.Shear);
        WriteVector(w, s.TailOffset);
        WriteVector(w, s.TailRelativeVelocity);
        w.Double(s.Tension);
    }

    private static ParachuteCanopyState ReadParachuteCanopyState(ref CheckpointBinary.Reader r)
    {
        double angle = r.Double();
        double angularVelocity = r.Double();
        double compressionLeft = r.Double();
        double compressionRight = r.Double();
        double contactSeconds = r.Double();
        double inflation = r.Double();
        double load = r.Double();
        Vec2D offset = ReadVector(ref r);
        Vec2D relativeVelocity = ReadVector(ref r);
        double ropeLength = r.Double();
        double shear = r.Double();
        Vec2D tailOffset = ReadVector(ref r);
        Vec2D tailRelativeVelocity = ReadVector(ref r);
        double tension = r.Double();
        return new ParachuteCanopyState
        {
            Angle = angle,
            AngularVelocity = angularVelocity,
            CompressionLeft = compressionLeft,
            CompressionRight = compressionRight,
            ContactSeconds = contactSeconds,
            Inflation = inflation,
            Load = load,
            Offset = offset,
            RelativeVelocity = relativeVelocity,
            RopeLength = ropeLength,
            Shear = shear,
            TailOffset = tailOffset,
            TailRelativeVelocity = tailRelativeVelocity,
            Tension = tension,
        };
    }

    /// <summary>
    /// 10 bytes in the order direction sector, intensity, pattern.
    /// </summary>
    private static void WritePartScorchState(CheckpointBinary.Writer w, PartScorchState s)
    {
        w.Byte(s.DirectionSector);
        w.Double(s.Intensity);
        w.Byte(s.Pattern);
    }

    private static PartScorchState ReadPartScorchState(ref CheckpointBinary.Reader r)
    {
        byte directionSector = r.Byte();
        double intensity = r.Double();
        byte pattern = r.Byte();
        // The constructor takes intensity first, unlike the stream order, so the arguments are
        // passed from named locals, not in read order.
        return new PartScorchState(intensity, directionSector, pattern);
    }

    /// <summary>
    /// Id and PrimaryBodyId are written as strings that the reader requires to be present.
    /// </summary>
    private static void WriteManeuverNode(CheckpointBinary.Writer w, ManeuverNode s)
    {
        w.Double(s.ExecutionTime);
        w.String(s.Id);
        w.Double(s.Normal);
        WriteVector(w, s.PositionAtNode);
        w.String(s.PrimaryBodyId);
        w.Double(s.Prograde);
        w.Double(s.RepeatPeriod);
        w.Bool(s.Repeats);
        WriteVector(w, s.VelocityAtNode);
    }

    private static ManeuverNode ReadManeuverNode(ref CheckpointBinary.Reader r)
    {
        double executionTime = r.Double();
        string id = r.RequiredString();
        double normal = r.Double();
        Vec2D positionAtNode = ReadVector(ref r);
        string primaryBodyId = r.RequiredString();
        double prograde = r.Double();
        double repeatPeriod = r.Double();
        bool repeats = r.Bool();
        Vec2D velocityAtNode = ReadVector(ref r);
        return new ManeuverNode
        {
            ExecutionTime = executionTime,
            Id = id,
            Normal = normal,
            PositionAtNode = positionAtNode,
            PrimaryBodyId = primaryBodyId,
            Prograde = prograde,
            RepeatPeriod = repeatPeriod,
            Repeats = repeats,
            VelocityAtNode = velocityAtNode,
        };
    }

    /// <summary>
    /// Position is a precise vector (32 bytes) while Velocity is a plain one (16 bytes); the reader
    /// must use the matching helper for each.
    /// </summary>
    private static void WriteWeaponShot(CheckpointBinary.Writer w, WeaponShot s)
    {
        w.Double(s.Age);
        w.Double(s.Life);
        w.String(s.PartId);
        WritePreciseVec2(w, s.Position);
        WriteVector(w, s.Velocity);
    }

    private static WeaponShot ReadWeaponShot(ref CheckpointBinary.Reader r)
    {
        double age = r.Double();
        double life = r.Double();
        string partId = r.RequiredString();
        PreciseVec2 position = ReadPreciseVec2(ref r);
        Vec2D velocity = ReadVector(ref r);
        return new WeaponShot
        {
            Age = age,
            Life = life,
            PartId = partId,
            Position = position,
            Velocity = velocity,
        };
    }
}
