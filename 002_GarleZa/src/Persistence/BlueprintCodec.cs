/*
 * Converts a GridBlueprint to and from its JSON save form. Writing goes through WriteBlueprint
 * into any IJsonSink. It first picks the lowest schema version that can hold the blueprint's
 * features, then emits parts, frames, dock bonds, stages, decals, layer names, spares, the
 * reference image and the picture table, usually leaving out values that equal the decoder's
 * fallbacks. Reading parses the text, checks the schema range 3..32 and runs the legacy size
 * migration. It then decodes frames before parts and parts before decals, so frame references and
 * decal targets can be checked against ids already read. A shared DecalImageTable or image list
 * lets an envelope hold one picture table for several blueprints.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using GarleZa.Core.Codec;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Decal;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Core.Sim;

namespace GarleZa.Persistence;

/// <summary>
/// Static and holding only constants, so every call builds its own sets and lists and no state
/// carries over between encodes or decodes.
/// </summary>
public static class BlueprintCodec
{
    /// <summary>
    /// Public name for the base schema; the writer itself emits the private
    /// CurrentDirectReadSchemaVersion, which has the same value, when no newer feature is present.
    /// </summary>
    public const int CurrentSchemaVersion = 25;
    public const int DecalImageTableSchemaVersion = 18;
    /// <summary>
    /// Each constant from here to CustomTankFuelSchemaVersion is the first schema that holds one
    /// feature. WriteBlueprint chooses among them, and DecodeRoot refuses crossfeed valves, staged
    /// actions and custom fuel in files older than their schema.
    /// </summary>
    public const int FrameSchemaVersion = 26;
    public const int CommandStageSchemaVersion = 27;
    public const int SpareSchemaVersion = 28;
    public const int PaintRecipeSchemaVersion = 29;
    public const int OverlapWeldSchemaVersion = 30;
    public const int LargeCellSchemaVersion = 31;
    public const int CustomTankFuelSchemaVersion = 32;
    /// <summary>
    /// DecodeRoot rejects any schema above this with an update message, and DecodeNested decodes
    /// schemas from 25 up to this value in place.
    /// </summary>
    public const int MaximumReadableSchemaVersion = CustomTankFuelSchemaVersion;
    /// <summary>
    /// True when any part uses custom propellant, which forces schema 32 on write; DecodeRoot
    /// rejects custom propellant in files below that schema.
    /// </summary>
    private static bool HasCustomTankFuel(IReadOnlyList<GridPart> parts)
    {
        for (int index = 0; index < parts.Count; index++)
            if (parts[index].Propellant == TankPropellant.Custom) return true;
        return false;
    }
    /// <summary>
    /// Tokens written for the non-default enum values; decoding compares them with ordinal,
    /// case-sensitive equality, so any other spelling reads back as the default weld mode or
    /// helium.
    /// </summary>
    private const string OverlapWeldByGroupToken = "group";
    private const string BalloonGasHydrogenToken = "hydrogen";
    /// <summary>
    /// Limit on spare entries, applied both when filtering spares for encoding and when decoding;
    /// entries past it are dropped, not reported.
    /// </summary>
    public const int MaxSpareEntries = 64;
    /// <summary>
    /// Per-entry count ceiling; larger counts are clamped to it on write and on read.
    /// </summary>
    public const int MaxSpareCount = 60;
    public const int MinimumGridSchemaVersion = 3; //old tree saves are rejected with actionable text
    public const int SolidPropellantSchemaVersion = 19; //first boosters: solid propellant + grain
    public const int SquareLandingLegSchemaVersion = 20; //first angular legs: outside corner + quarter-turns
    public const int ControlSurfaceSchemaVersion = 21; //first dedicated body lift/control parts
    public const int PrecisePlacementSchemaVersion = 22; //optional sub-grid pose per part
    public const int SizedPartSchemaVersion = 23; //continuous measured dimensions
    public const int VariantPartSchemaVersion = 24; //configured star-motor derivatives

    /// <summary>
    /// Schema written when no newer feature is present, and the lowest schema DecodeNested will
    /// decode in place without reserialising.
    /// </summary>
    private const int CurrentDirectReadSchemaVersion = 25;
    /// <summary>
    /// A frame x or y offset larger than this in magnitude makes FrameOffset throw during decoding.
    /// </summary>
    private const double MaxFrameOffsetMetres = 100_000.0;
    /// <summary>
    /// Any open crossfeed valve forces schema 27, because DecodeRoot refuses crossfeedOpen in older
    /// files.
    /// </summary>
    private static bool HasCrossfeed(IReadOnlyList<GridPart> parts)
    {
        for (int index = 0; index < parts.Count; index++)
            if (parts[index].CrossfeedOpen) return true;
        return false;
    }
    /// <summary>
    /// Decides whether a by-group overlap weld needs schema 30. It records which collision-group
    /// bytes occur and which of them request by-group welding, then looks for a requesting group
    /// that shares no bit with some occurring group. Example: parts in groups 1 and 2, with group 1
    /// requesting, give 1 &amp; 2 == 0, so the result is true. If every part sits in group 3, the
    /// only pair is 3 &amp; 3 == 3, so the result is false and the schema is not raised.
    /// </summary>
    private static bool LeavesOverlapUnwelded(IReadOnlyList<GridPart> parts)
    {
        // With 256 slots, every byte value has an index, so the group byte can index both spans
        // directly; stackalloc keeps the scan off the heap.
        Span<bool> present = stackalloc bool[256], requested = stackalloc bool[256];
        bool any = false;
        for (int index = 0; index < parts.Count; index++)
        {
            GridPart part = parts[index];
            // Group 0 is counted as group 1, as the decoder does, so slot 0 is never set and both
            // scans below start at 1.
            byte group = part.CollisionGroups == 0 ? (byte)1 : part.CollisionGroups;
            present[group] = true;
            if (part.OverlapWeld != OverlapWeldMode.ByGroup) continue;
            requested[group] = true;
            any = true;
        }
        // With no by-group request, the pairwise scan is skipped and no schema bump is needed.
        if (!any) return false;
        for (int firstGroup = 1; firstGroup < requested.Length; firstGroup++)
        {
            if (!requested[firstGroup]) continue;
            for (int otherGroup = 1; otherGroup < present.Length; otherGroup++)
                if (present[otherGroup] && (firstGroup & otherGroup) == 0) return true;
        }
        return false;
    }
    /// <summary>
    /// True when some stage maps a non-empty part id to an action that StagedActionNames.Name can
    /// name, which forces schema 27. Stages with an empty action map are skipped before their ids
    /// are read. The test mirrors WriteStage, which writes the object form with an action under the
    /// same condition.
    /// </summary>
    private static bool HasStageCommands(IReadOnlyList<StageSpec> stages)
    {
        for (int index = 0; index < stages.Count; index++)
        {
            StageSpec stage = stages[index];
            if (stage.Actions.Count == 0) continue;
            foreach (string id in stage.PartIds)
                if (!string.IsNullOrEmpty(id) && StagedActionNames.Name(stage.ActionFor(id)) != null) return true;
        }
        return false;
    }
    /// <summary>Any part or decal cell coordinate or decal size outside the 32-bit range
    /// needs schema 31.</summary>
    private static bool NeedsLargeCells(GridBlueprint blueprint)
    {
        // Inclusive Int32 bounds; for example, a GridX of 2147483648 fails the test and the
        // blueprint is written as schema 31.
        static bool FitsInt(long value) => value >= int.MinValue && value <= int.MaxValue;
        for (int i = 0; i < blueprint.Parts.Count; i++)
        {
            // Precise parts are normalised before the test because WriteBlueprint writes them
            // normalised, so the check sees the same coordinates that reach the file.
            GridPart part = blueprint.Parts[i].Precise ? PartPlacement.Normalize(blueprint.Parts[i]) : blueprint.Parts[i];
            if (!FitsInt(part.GridX) || !FitsInt(part.GridY)) return true;
            for (int d = 0; d < part.Decals.Count; d++)
            {
                var decal = part.Decals[d];
                if (!FitsInt(decal.LocalX) || !FitsInt(decal.LocalY) ||
                    !FitsInt(decal.WidthCells) || !FitsInt(decal.HeightCells)) return true;
            }
        }
        for (int i = 0; i < blueprint.Decals.Count; i++)
        {
            Decal decal = blueprint.Decals[i];
            if (!FitsInt(decal.GridX) || !FitsInt(decal.GridY) ||
                !FitsInt(decal.WidthCells) || !FitsInt(decal.HeightCells)) return true;
        }
        return false;
    }
    /// <summary>
    /// Builds the node tree without a shared picture table, so the blueprint carries its own
    /// decalImages, and serialises it with indented output.
    /// </summary>
    public static string Encode(GridBlueprint blueprint) => EncodeNode(blueprint).ToJsonString(JsonOptions.Indented());
    public static JsonObject EncodeNode(GridBlueprint blueprint) => EncodeNode(blueprint, null);
    /// <summary>
    /// With a shared table, the caller writes the picture list once for the whole envelope; the
    /// sink's root is the object WriteBlueprint starts with a null key.
    /// </summary>
    internal static JsonObject EncodeNode(GridBlueprint blueprint, DecalImageTable? shared)
    {
        var sink = new JsonNodeSink();
        WriteBlueprint(sink, null, blueprint, shared);
        return (JsonObject)sink.Root!;
    }
    /// <summary>
    /// Writes the blueprint as one object under key, which is null at the root or inside an array.
    /// Two orderings matter. usedFrames must be complete before the parts are written, because
    /// WritePart filters frame references against it. The frames loop then empties usedFrames,
    /// which is why decals test the copy in framesWritten.
    /// </summary>
    internal static void WriteBlueprint<TSink>(TSink s, string? key, GridBlueprint blueprint, DecalImageTable? shared)
        where TSink : IJsonSink
    {
        // Without a shared table, a per-blueprint table is built. With one, it is used only when
        // this blueprint has artwork; otherwise images stays null while decals are encoded.
        DecalImageTable? images = shared == null ? DecalImageTable.For(blueprint)
            : DecalImageTable.HasArtwork(blueprint) ? shared : null;
        // Holds the ids that are both declared in Frames and referenced by some part. Frames no
        // part uses are not written, and a decal's frame reference survives only when a part uses
        // the same frame. The set stays null when there are none, which suppresses both the frames
        // array and schema 26.
        HashSet<string>? usedFrames = null;
        if (blueprint.Frames.Count > 0)
        {
            var known = new HashSet<string>();
            foreach (var f in blueprint.Frames) known.Add(f.Id);
            foreach (var p in blueprint.Parts)
                if (p.FrameId != null && known.Contains(p.FrameId)) (usedFrames ??= new()).Add(p.FrameId);
        }
        // Copy taken before the frames loop removes ids from usedFrames, so decal encoding can
        // still see which frames were written.
        var framesWritten = usedFrames != null ? new HashSet<string>(usedFrames) : null;
        // Computed once and used for both the schema choice and the spares array, so the version
        // reflects only the spares that survive filtering.
        var encodableSpares = EncodableSpares(blueprint);

        // The schema choice below is tested from the newest feature to the oldest, and the first
        // match wins; for example, a blueprint with one valid spare and one used frame writes 28.
        s.StartObject(key);
        // The version is the oldest schema that holds every field this blueprint needs, so
        // files stay loadable anywhere: custom tank fuel needs 32, any cell outside the 32-bit
        // range 31, a group overlap weld 30, an applied paint recipe 29, a spare 28, any stage
        // action or crossfeed valve 27, used frames 26; everything else is written as 25.
        s.Value("schemaVersion", HasCustomTankFuel(blueprint.Parts) ? CustomTankFuelSchemaVersion : NeedsLargeCells(blueprint) ? LargeCellSchemaVersion :
            LeavesOverlapUnwelded(blueprint.Parts) ? OverlapWeldSchemaVersion :
            DecalArtRecipes.Any(blueprint) ? PaintRecipeSchemaVersion : encodableSpares.Count > 0 ? SpareSchemaVersion :
            HasStageCommands(blueprint.Stages) || HasCrossfeed(blueprint.Parts) ? CommandStageSchemaVersion :
            usedFrames != null ? FrameSchemaVersion : CurrentDirectReadSchemaVersion);
        s.Value("name", blueprint.Name);
        s.StartArray("parts");
        for (int i = 0; i < blueprint.Parts.Count; i++)
        {
            GridPart part = blueprint.Parts[i];
            // Precise parts are written in normalised form, the same form NeedsLargeCells
            // examined.
            WritePart(s, part.Precise ? PartPlacement.Normalize(part) : part, usedFrames, images);
        }
        s.EndArray();

        if (usedFrames != null)
        {
            s.StartArray("frames");
            foreach (var frame in blueprint.Frames)
            {
                // Remove returns false for an id already written, so a frame id declared twice is
                // written once, from its first declaration.
                if (!usedFrames.Remove(frame.Id)) continue;
                s.StartObject(null);
                s.Value("id", frame.Id);
                // The angle is always written, after normalising; offsets are left out at zero,
                // and the decoder reads a missing offset as 0.
                s.Value("angle", FramePose.NormalizeDeg(frame.AngleDeg));
                if (frame.OffsetXMetres != 0) s.Value("x", frame.OffsetXMetres);
                if (frame.OffsetYMetres != 0) s.Value("y", frame.OffsetYMetres);
                s.EndObject();
            }
            s.EndArray();
        }

        if (blueprint.DockBonds.Count > 0)
        {
            s.StartArray("dockBonds");
            foreach (var pair in blueprint.DockBonds)
            {
                // Endpoints are ordered by ordinal comparison, so a bond writes the same text
                // whichever way round it is stored; for example, A "p2" and B "p1" write a "p1", b
                // "p2". The posed port and its pose are written unchanged.
                var (first, second) = string.CompareOrdinal(pair.A, pair.B) <= 0
                    ? (pair.A, pair.B) : (pair.B, pair.A);
                s.StartObject(null);
                s.Value("a", first);
                s.Value("b", second);
                // Pose fields go out only with a posed port; the decoder reads them only when
                // posedPort is present and uses 0 for any that are missing.
                if (pair.PosedPort != null)
                {
                    s.Value("posedPort", pair.PosedPort);
                    s.Value("angleRad", pair.AngleRad);
                    s.Value("offsetX", pair.OffsetX);
                    s.Value("offsetY", pair.OffsetY);
                }
                s.EndObject();
            }
            s.EndArray();
        }

        if (blueprint.Stages.Count > 0)
        {
            s.StartArray("stages");
            foreach (StageSpec stage in blueprint.Stages) WriteStage(s, stage);
            s.EndArray();
        }

        if (blueprint.Decals.Count > 0)
        {
            s.StartArray("decals");
            foreach (Decal decal in blueprint.Decals) s.Node(null, EncodeDecal(decal, images, framesWritten));
            s.EndArray();
        }
        // Normalised before the zero test, so a calibration that normalises to 0 is left out.
        double sasCalibration = SasCalibrationAngle.Normalize(blueprint.SasCalibration);
        if (sasCalibration != 0.0) s.Value("sasCalibration", sasCalibration);

        // Null when no layer name qualifies, in which case the key is omitted rather than written
        // as an empty array.
        JsonArray? layerNames = EncodeLayerNames(blueprint);
        if (layerNames != null) s.Node("layerNames", layerNames);

        if (encodableSpares.Count > 0)
        {
            s.StartArray("spares");
            foreach (PackedSpare spare in encodableSpares)
            {
                s.StartObject(null);
                s.Value("holder", spare.HolderPartId);
                s.Value("catalog", spare.CatalogId);
                s.Value("w", spare.WidthMetres);
                s.Value("h", spare.HeightMetres);
                // Counts above MaxSpareCount are clamped, not rejected; a count of 75 writes 60.
                s.Value("count", Math.Min(spare.Count, MaxSpareCount));
                if (!string.IsNullOrEmpty(spare.VariantId)) s.Value("variant", spare.VariantId);
                s.EndObject();
            }
            s.EndArray();
        }

        BlueprintReferenceImage? reference = blueprint.ReferenceImage;
        // The image is written only when its bytes are present and every property is finite and in
        // range. Otherwise the whole referenceImage object is silently left out rather than
        // failing the save.
        if (reference != null && reference.PngBytes is { Length: > 0 } bytes && double.IsFinite(reference.Scale) &&
            reference.Scale > 0.0 && double.IsFinite(reference.OffsetXCells) && double.IsFinite(reference.OffsetYCells) &&
            reference.Opacity is >= 0.0 and <= 1.0)
        {
            // Unlike the range checks above, an oversize image fails the save. The limit is 64 ×
            // 1024 × 1024 bytes, the same limit DecodeReferenceImage applies to the decoded bytes.
            if (reference.PngBytes.Length > 1024 * 1024 * 64)
                throw new BlueprintCodecException("Reference image exceeds the 64 MB blueprint limit.");
            s.StartObject("referenceImage");
            s.Value("format", "png");
            s.Value("data", Convert.ToBase64String(bytes));
            s.Value("scale", reference.Scale);
            s.Value("offsetXCells", reference.OffsetXCells);
            s.Value("offsetYCells", reference.OffsetYCells);
            s.Value("opacity", reference.Opacity);
            if (reference.AboveRocket) s.Value("aboveRocket", true);
            // Rotation is omitted when it is zero or non-finite; the decoder reads a missing
            // rotation as 0.
            if (reference.RotationDeg != 0.0 && double.IsFinite(reference.RotationDeg)) s.Value("rotationDeg", reference.RotationDeg);
            s.EndObject();
        }
        // The table is encoded only after every part and decal has been written, and only when
        // this blueprint owns it; with a shared table, the caller writes the pictures.
        if (images != null && shared == null) s.Node("decalImages", images.Encode());
        s.EndObject();
    }

    /// <summary>
    /// Writes one part object. Most optional keys are written only when their value differs from
    /// the fallback DecodeRoot uses for a missing key, so omission and the decoder's fallback
    /// agree. Where the decoder clamps, the same clamp is applied here first, so an out-of-range
    /// value writes the number the decoder would produce anyway.
    /// </summary>
    private static void WritePart<TSink>(TSink s, GridPart p, HashSet<string>? usedFrames, DecalImageTable? images)
        where TSink : IJsonSink
    {
        s.StartObject(null);
        s.Value("id", p.InstanceId);
        s.Value("catalog", p.CatalogId);
        s.Value("x", p.GridX);
        s.Value("y", p.GridY);
        if (p.VariantId != null) s.Value("variant", p.VariantId);
        string? root = p.CompoundRootId;
        // An empty compound root id is treated like a missing one and not written.
        if (root != null && root.Length > 0) s.Value("compoundRoot", root);
        if (p.DeployedAtSpawn) s.Value("deployedAtSpawn", true);
        if (p.CabinLightsOn) s.Value("cabinLights", true);
        // Clamped to 0..2 as on decode, with 0 as the omitted default; a code of 5 writes 2.
        int beaconMode = Math.Clamp(p.BeaconModeCode, 0, 2);
        if (beaconMode != 0) s.Value("beaconMode", beaconMode);
        // BeaconPattern.Normalize runs before the test, so any period it maps to 0 or below is
        // left out.
        double beaconPeriod = BeaconPattern.Normalize(p.BeaconPeriodSeconds);
        if (beaconPeriod > 0.0) s.Value("beaconPeriod", beaconPeriod);
        if (!p.EngineEnabled) s.Value("engineEnabled", false);
        // GimbalEnabled is tri-state: the key is written only when a value is set, and its absence
        // decodes back to null.
        if (p.GimbalEnabled is bool gimbalAuto) s.Value("gimbal", gimbalAuto);
        if (p.GimbalCentreRad != 0.0) s.Value("gimbalCentre", p.GimbalCentreRad);
        int engineMultiplier = p.EngineMultiplier;
        // Only 2..9 is written. The decoder resets anything outside 1..9 to 1, so both 1 and
        // out-of-range multipliers end up as the default.
        if (engineMultiplier > 1 && engineMultiplier <= 9) s.Value("engineMult", p.EngineMultiplier);
        // Clamped to 1..4 before the test; one canopy is the default and is omitted.
        int canopyCount = Math.Clamp(p.ParachuteCanopyCount, 1, 4);
        if (canopyCount != 1) s.Value("chuteCanopies", canopyCount);
        if (!p.ParachuteAutoFullDeploy) s.Value("chuteAutoFull", false);
        if (p.WidthMetres is double width) s.Value("width", width);
        if (p.HeightMetres is double height) s.Value("height", height);
        // Preset size is written only as a complete pair, and DecodeRoot drops both sides if
        // either is missing.
        if (p.PresetWidthMetres is double presetWidth && p.PresetHeightMetres is double presetHeight)
        {
            s.Value("presetWidth", presetWidth);
            s.Value("presetHeight", presetHeight);
        }
        if (p.FreeAngleDeg != 0.0) s.Value("freeAngle", p.FreeAngleDeg);
        // A frame reference is written only for a frame in usedFrames, which is exactly the set
        // the frames array is drawn from, so FrameOf finds a matching entry when reading.
        if (p.FrameId != null && usedFrames != null && usedFrames.Contains(p.FrameId)) s.Value("frame", p.FrameId);
        // Sub-cell offsets are written only for precise parts, and the decoder reads offX and offY
        // only when precise is true.
        if (p.Precise)
        {
            s.Value("precise", true);
            if (p.OffsetXMetres != 0.0) s.Value("offX", p.OffsetXMetres);
            if (p.OffsetYMetres != 0.0) s.Value("offY", p.OffsetYMetres);
        }
        // Written only when PartWarp.HasWarp reports a warp; the decoder accepts the array only
        // with exactly 8 numbers of at most 512 in magnitude.
        if (PartWarp.HasWarp(p.CornerOffsetsMetres))
        {
            s.StartArray("corners");
            foreach (double v in p.CornerOffsetsMetres!) s.Value(null, v);
            s.EndArray();
        }
        // Only the low 24 bits are kept; a tint of 0x12FF8800 writes 0xFF8800.
        if (p.TintRgb is int tint) s.Value("tint", tint & 0xFFFFFF);
        if (GridPart.NormalizeOpacity(p.Opacity) is double opacity) s.Value("opacity", opacity);
        if (!p.WheelEnabled) s.Value("wheelEnabled", false);
        if (p.GeneratorOff) s.Value("generatorOff", true);
        if (!p.ControlSurfaceEnabled) s.Value("controlSurfaceEnabled", false);
        double wheelSuspension = Math.Clamp(p.WheelSuspensionScale, 0.25, 4.0);
        if (wheelSuspension != 1.0) s.Value("wheelSuspension", wheelSuspension);
        double wheelTorque = Math.Clamp(p.WheelTorqueScale, 0.0, 10.0);
        if (wheelTorque != 1.0) s.Value("wheelTorque", wheelTorque);
        if (p.WheelStrutLost) s.Value("wheelStrutLost", true);
        if (!p.ReactionWheelEnabled) s.Value("reactionWheelEnabled", false);
        if (p.RcsEnabledAtSpawn) s.Value("rcsEnabledAtSpawn", true);
        if (!p.EmergencySolarDeployEnabled) s.Value("emergencySolarDeploy", false);
        if (p.FairingIsCargoBay) s.Value("cargoBay", true);
        if (p.CargoBayHasSingleDoor) s.Value("cargoBaySingleDoor", true);
        if (p.CargoBayHasHalfDoor) s.Value("cargoBayHalfDoor", true);
        if (p.CargoBayHalfDoorFlipped) s.Value("cargoBayHalfDoorFlip", true);
        if (p.CargoBayOpenAtSpawn) s.Value("cargoBayOpen", true);
        if (!p.FairingWeldsContents) s.Value("fairingWeld", false);
        // Only the low three face bits survive, the same mask the decoder applies to fairingKeep.
        FairingKeptFaces faceMask = p.FairingKeptFaces & (FairingKeptFaces)7;
        if (faceMask != FairingKeptFaces.None) s.Value("fairingKeep", (int)faceMask);
        if (p.FairingStaysTogether) s.Value("fairingWhole", true);
        // Only written while set; the absence of the key reads as not spent.
        if (p.FairingSpent) s.Value("fairingSpent", true);
        if (p.TaperDisabled) s.Value("noTaper", true);
        if (p.DetachedFairingTaper is FairingTaperInsets detachedTaper)
        {
            s.StartObject("detachedFairingTaper");
            s.Value("tl", detachedTaper.TopLeft);
            s.Value("tr", detachedTaper.TopRight);
            s.Value("bl", detachedTaper.BottomLeft);
            s.Value("br", detachedTaper.BottomRight);
            s.EndObject();
        }
        if (p.LockedTankTaper is TankTaperInsets tankTaper)
        {
            s.StartObject("tankTaper");
            s.Value("tl", tankTaper.TopLeft);
            s.Value("tr", tankTaper.TopRight);
            s.Value("bl", tankTaper.BottomLeft);
            s.Value("br", tankTaper.BottomRight);
            s.EndObject();
        }
        if (p.ColliderDisabled) s.Value("noCollider", true);
        // Four face bits are kept, matching the mask used on decode.
        PartFaces disconnected = p.DisconnectedFaces & (PartFaces)0b1111;
        if (disconnected != PartFaces.None) s.Value("disconnect", (int)disconnected);
        if (p.Unbreakable) s.Value("unbreakable", true);
        // Group 1 is the default and is left out; the decoder also reads 0 as group 1.
        if (p.CollisionGroups > 1) s.Value("collide", p.CollisionGroups);
        // A string rather than a boolean leaves room for other weld modes; any other value
        // decodes as no weld.
        if (p.OverlapWeld == OverlapWeldMode.ByGroup) s.Value("overlapWeld", OverlapWeldByGroupToken);
        int layer = GridPart.ClampLayer(p.Layer);
        if (layer != 0) s.Value("layer", layer);
        if (p.AboveFairings) s.Value("aboveFairings", true);
        // Any count of 0 or more is written. The decoder uses -1 for a missing key and maps every
        // negative value to -1.
        if (p.CrewCount >= 0) s.Value("crew", p.CrewCount);
        string? crewSpecies = CrewSpecies.NormalizeCodes(p.CrewSpeciesCodes);
        if (crewSpecies is { Length: > 0 }) s.Value("crewSpecies", crewSpecies);
        string? crewNames = CrewRoster.NormalizeNames(p.CrewNames);
        if (crewNames is { Length: > 0 }) s.Value("crewNames", crewNames);
        string? missionRole = p.MissionRole;
        if (missionRole is { Length: > 0 }) s.Value("missionRole", missionRole);
        string? madeOn = p.MadeOnBodyId;
        // madeOf is written only alongside a non-empty madeOn, matching MadeOfOf, which ignores
        // the mask unless madeOn survives decoding. The decoder also discards a madeOn longer than
        // 128 characters.
        if (madeOn is { Length: > 0 })
        {
            s.Value("madeOn", madeOn);
            MadeOfKinds items = p.MadeOf & (MadeOfKinds)0b1111;
            if (items != MadeOfKinds.None) s.Value("madeOf", (int)items);
        }
        // Clamped to 0..1, with a full tank as the omitted default; the decoder clamps the same
        // way.
        double tank = Math.Clamp(p.TankFillFraction, 0.0, 1.0);
        if (tank != 1.0) s.Value("tankFill", tank);
        // Liquid is the default and has no key. Custom propellant also needs its fuel name, and
        // HasCustomTankFuel has already raised the schema to 32 for it.
        if (p.Propellant != TankPropellant.Liquid)
        {
            s.Value("propellant", p.Propellant == TankPropellant.Custom ? "custom" : "solid");
            if (p.Propellant == TankPropellant.Custom)
            {
                // An invalid custom fuel name aborts the whole save instead of being dropped. A
                // name of "  Kerosene " writes "Kerosene", while a blank name or a trimmed name of
                // 41 characters throws.
                if (string.IsNullOrWhiteSpace(p.CustomTankFuel) || p.CustomTankFuel.Trim().Length > 40)
                    throw new BlueprintCodecException("Custom tank fuel needs a name of at most 40 characters.");
                s.Value("tankFuel", p.CustomTankFuel.Trim());
            }
        }
        if (!p.RcsDrainEnabled) s.Value("rcsDrain", false);
        string? grain = SolidGrainProfiles.Token(p.Grain);
        if (grain != null) s.Value("grain", grain);
        double battery = Math.Clamp(p.BatteryFillFraction, 0.0, 1.0);
        if (battery != 1.0) s.Value("batteryFill", battery);
        // Clamped to 1e-6..50,000 kt with 15 as the omitted default, the same range and fallback
        // used on decode.
        double bomb = Math.Clamp(p.BombYieldKilotons, 1e-6, 50_000.0);
        if (bomb != 15.0) s.Value("bombYieldKt", bomb);
        // Non-finite ballast is skipped; finite values are clamped to 1..1e9 kg on both write and
        // read.
        if (p.BallastMassKg is double kg && double.IsFinite(kg))
            s.Value("ballastKg", Math.Clamp(kg, 1.0, 1e9));
        if (p.BalloonGas == LiftingGas.Hydrogen) s.Value("balloonGas", BalloonGasHydrogenToken);
        if (p.BalloonFillFraction is double balloonFill && double.IsFinite(balloonFill))
            s.Value("balloonFill", BalloonGas.ClampFill(balloonFill));
        if (!p.BombExplodesOnImpact) s.Value("bombExplodesOnImpact", false);
        if (p.WeaponDamage) s.Value("weaponDamage", true);
        if (p.WeaponColorRgb is int weaponColor) s.Value("weaponColor", weaponColor & 0xFFFFFF);
        // Clamped to 0..500 with 1 as the omitted default, matching the decoder's clamp and
        // fallback.
        double separationImpulse = Math.Clamp(p.SeparationImpulseScale, 0.0, 500.0);
        if (separationImpulse != 1.0) s.Value("separatorImpulse", separationImpulse);
        if (SleeveShape.CleanTopWidth(p.SleeveTopWidthMeters) is double sleeveWidth)
            s.Value("sleeveTopWidth", sleeveWidth);
        if (SleeveShape.CleanLength(p.SleeveLengthMeters) is double sleeveLength)
            s.Value("sleeveLength", sleeveLength);
        if (p.CrossfeedOpen) s.Value("crossfeedOpen", true);
        if (p.HotStaging) s.Value("hotStaging", true);
        if (p.PriorityCommand) s.Value("priorityCommand", true);
        // Winch and piston lengths and speeds are written only when positive; the decoder turns
        // zero or negative values into null, just like a missing key.
        if (p.WinchCableLimitMetres is double winchMax && winchMax > 0.0) s.Value("winchMaxLength", winchMax);
        // Gear and power scales are clamped to 1..100 and 1..10, and 1 is omitted in both cases.
        double winchGear = Math.Clamp(p.WinchGear, 1.0, 100.0);
        if (winchGear != 1.0) s.Value("winchGear", winchGear);
        double winchPower = Math.Clamp(p.WinchPowerScale, 1.0, 10.0);
        if (winchPower != 1.0) s.Value("winchPower", winchPower);
        if (p.PistonTravelMetres is double pistonTravel && pistonTravel > 0.0) s.Value("pistonTravel", pistonTravel);
        if (p.PistonExtendSpeed is double extendSpeed && extendSpeed > 0.0) s.Value("pistonExtendSpeed", extendSpeed);
        if (p.PistonRetractSpeed is double retractSpeed && retractSpeed > 0.0) s.Value("pistonRetractSpeed", retractSpeed);
        // Off has no key; the other two modes are written as the exact tokens the decoder's switch
        // recognises.
        if (p.PistonDetach != PistonDetachMode.Off)
            s.Value("pistonDetach", p.PistonDetach == PistonDetachMode.AtIgnition ? "ignition" : "trigger");
        if (p.PistonHeadReleased) s.Value("pistonReleased", true);
        // Each hinge value is skipped when non-finite. The target angle is clamped to -π..π, and
        // the limits and speeds use the same HingeTravel clamps the decoder applies.
        if (p.HingeTurnsToRad is double hingeTurns && double.IsFinite(hingeTurns))
            s.Value("hingeTurnsTo", Math.Clamp(hingeTurns, -Math.PI, Math.PI));
        if (p.HingeCcwLimitRad is double hingeCcw && double.IsFinite(hingeCcw))
            s.Value("hingeCcwLimit", HingeTravel.ClampLimit(hingeCcw));
        if (p.HingeCwLimitRad is double hingeCw && double.IsFinite(hingeCw))
            s.Value("hingeCwLimit", HingeTravel.ClampLimit(hingeCw));
        if (p.HingeTurnSpeed is double turnSpeed && double.IsFinite(turnSpeed))
            s.Value("hingeTurnSpeed", HingeTravel.ClampSpeed(turnSpeed));
        if (p.HingeReturnSpeed is double returnSpeed && double.IsFinite(returnSpeed))
            s.Value("hingeReturnSpeed", HingeTravel.ClampSpeed(returnSpeed));
        if (p.HingeFreeSwing) s.Value("hingeFree", true);
        if (!string.IsNullOrEmpty(p.SkinId)) s.Value("skin", p.SkinId);
        if (!string.IsNullOrEmpty(p.BaseStyleId)) s.Value("baseStyle", p.BaseStyleId);
        if (!string.IsNullOrEmpty(p.MarkingStyleId)) s.Value("markingStyle", p.MarkingStyleId);
        if (!string.IsNullOrEmpty(p.SurfaceStyleId)) s.Value("surfaceStyle", p.SurfaceStyleId);
        // A quarter-turn count; the decoder rejects anything outside 0..3.
        if (p.Rotation != 0) s.Value("rotation", p.Rotation);
        if (p.Mirrored) s.Value("mirrored", true);
        if (p.Decals.Count > 0)
        {
            s.StartArray("decals");
            foreach (PartDecal pd in p.Decals) s.Node(null, EncodePartDecal(pd, images));
            s.EndArray();
        }
        s.EndObject();
    }
    /// <summary>
    /// Writes one stage as an array of part entries, followed by a calibration object when the
    /// stage has one.
    /// </summary>
    internal static void WriteStage<TSink>(TSink s, StageSpec stage) where TSink : IJsonSink
    {
        s.StartArray(null);
        // Bare string for a plain entry, an object only when something differs, so the
        // common save stays plain and every file written before staged actions reads exactly as
        // it was.
        foreach (string id in stage.PartIds)
        {
            if (string.IsNullOrEmpty(id)) continue;
            // A staged action takes precedence over off, and off over forceOn, so at most one of
            // the three is written per id; the decoder rejects an object that combines action with
            // off or forceOn.
            string? action = StagedActionNames.Name(stage.ActionFor(id));
            if (action != null)
            {
                s.StartObject(null);
                s.Value("id", id);
                s.Value("action", action);
                s.EndObject();
            }
            else if (stage.IsOff(id)) { s.StartObject(null); s.Value("id", id); s.Value("off", true); s.EndObject(); }
            else if (stage.IsForceOn(id)) { s.StartObject(null); s.Value("id", id); s.Value("forceOn", true); s.EndObject(); }
            else { s.Value(null, id); }
        }
        // The calibration is an extra array element with no id. The decoder recognises it by its
        // sasCalibration key and does not add it to the stage's part ids.
        if (stage.SasCalibration is double sasCalibration && double.IsFinite(sasCalibration))
        {
            s.StartObject(null);
            s.Value("sasCalibration", SasCalibrationAngle.Normalize(sasCalibration));
            s.EndObject();
        }
        s.EndArray();
    }
    /// <summary>
    /// Builds a free decal as a JsonObject. Id, asset, position and size are always present. Every
    /// other key is written only when it differs from the fallback DecodeDecal uses, and the text
    /// styling keys only when the decal has text. frames is the set of frames actually written, so
    /// a reference to any other frame is dropped.
    /// </summary>
    private static JsonObject EncodeDecal(Decal d, DecalImageTable? images, HashSet<string>? frames = null)
    {
        var o = new JsonObject
        {
            ["id"] = AotJson.V(d.InstanceId),
            ["asset"] = AotJson.V(d.AssetId),
            ["x"] = AotJson.V(d.GridX),
            ["y"] = AotJson.V(d.GridY),
            ["w"] = AotJson.V(d.WidthCells),
            ["h"] = AotJson.V(d.HeightCells)
        };
        if (d.Rotation != 0) o["rotation"] = AotJson.V(d.Rotation);
        if (d.FreeAngleDeg != 0.0) o["freeAngle"] = AotJson.V(d.FreeAngleDeg);
        // Sub-rect corners are clamped to 0..1 and omitted at the full-image values.
        EncodeSrcRect(o, d.SrcU0, d.SrcV0, d.SrcU1, d.SrcV1);
        if (d.TintArgb is uint tint) o["tint"] = AotJson.V(tint);
        if (d.TextureScale != 1.0) o["textureScale"] = AotJson.V(d.TextureScale);
        if (d.SurfaceShading) o["surfaceShading"] = AotJson.V(true);
        if (!d.ClipToPartShape) o["clipToShape"] = AotJson.V(false);
        if (d.MirrorX) o["mirrorX"] = AotJson.V(true);
        // An invalid group id is dropped rather than failing the save; DecodeDecal applies the
        // same ValidId test when reading.
        if (DecalGroups.ValidId(d.GroupId)) o["group"] = AotJson.V(d.GroupId);
        // The custom picture is handed to DecalImageTable.EncodeImage together with the active
        // table, which is null when no table applies.
        DecalImageTable.EncodeImage(o, d.CustomPngBase64, images);
        if (d.SubX != 0.0) o["subX"] = AotJson.V(d.SubX);
        if (d.SubY != 0.0) o["subY"] = AotJson.V(d.SubY);
        if (d.FreeW is double fw) o["freeW"] = AotJson.V(fw);
        if (d.FreeH is double fh) o["freeH"] = AotJson.V(fh);
        bool hasText = !string.IsNullOrEmpty(d.Text);
        if (hasText) o["text"] = AotJson.V(d.Text);
        // NormalizeFont runs on both sides, so any font it maps to "inter" is left out and decodes
        // back to that same normalised value.
        if (hasText && DecalTextStyle.NormalizeFont(d.TextFont) != "inter")
            o["textFont"] = AotJson.V(DecalTextStyle.NormalizeFont(d.TextFont));
        if (hasText && d.TextBold) o["textBold"] = AotJson.V(true);
        if (hasText && d.TextItalic) o["textItalic"] = AotJson.V(true);
        if (hasText && DecalTextStyle.NormalizeSpacing(d.TextLetterSpacing) != 0.0)
            o["textLetterSpacing"] = AotJson.V(DecalTextStyle.NormalizeSpacing(d.TextLetterSpacing));
        // Outline defaults to on when reading, so only false is written.
        if (hasText && !d.TextOutline) o["textOutline"] = AotJson.V(false);
        if (hasText && d.TextVertical) o["textVertical"] = AotJson.V(true);
        IReadOnlyList<string>? targets = d.TargetPartInstanceIds;
        // A non-null but empty target list is still written, as an empty array, which decodes to
        // an empty list rather than null.
        if (targets != null)
        {
            var arr = new JsonArray();
            foreach (string t in targets) AotJson.Add(arr, t);
            o["targetParts"] = arr;
        }
        // The anchor part is saved on its own; when unset it falls back to the first target.
        string? anchor = d.AnchorPartInstanceId;
        // An explicit anchor is written as is. Without one, the first target is written as
        // anchorPart, so the decoder's anchor checks run against that part.
        if (anchor is { Length: > 0 }) o["anchorPart"] = AotJson.V(anchor);
        else if (targets != null && targets.Count > 0) o["anchorPart"] = AotJson.V(targets[0]);
        if (d.FrameId != null && frames != null && frames.Contains(d.FrameId)) o["frame"] = AotJson.V(d.FrameId);
        // Written as 8 numbers in cells; OptionalWarpArray rejects any other length or any offset
        // beyond 8192.
        if (Decal.HasWarp(d.CornerOffsets))
        {
            var arr = new JsonArray();
            foreach (double v in d.CornerOffsets!) AotJson.Add(arr, v);
            o["warp"] = arr;
        }

        return o;
    }
    /// <summary>
    /// Encodes a decal attached to a part, with coordinates local to the part. It carries no id,
    /// group, text, targets or frame; sourceDecal optionally names the free decal it came from. The
    /// remaining keys follow the same omit-the-default rule as EncodeDecal.
    /// </summary>
    private static JsonObject EncodePartDecal(PartDecal pd, DecalImageTable? images)
    {
        var o = new JsonObject
        {
            ["asset"] = AotJson.V(pd.AssetId),
            ["x"] = AotJson.V(pd.LocalX),
            ["y"] = AotJson.V(pd.LocalY),
            ["w"] = AotJson.V(pd.WidthCells),
            ["h"] = AotJson.V(pd.HeightCells)
        };
        if (!string.IsNullOrEmpty(pd.SourceDecalInstanceId)) o["sourceDecal"] = AotJson.V(pd.SourceDecalInstanceId);
        if (pd.Rotation != 0) o["rotation"] = AotJson.V(pd.Rotation);
        if (pd.FreeAngleDeg != 0.0) o["freeAngle"] = AotJson.V(pd.FreeAngleDeg);
        if (pd.MirrorX) o["mirrorX"] = AotJson.V(true);
        if (pd.ClipAtPartRightEdge) o["clipRightEdge"] = AotJson.V(true);
        if (pd.MirrorAssetOffsetX) o["mirrorAssetOffsetX"] = AotJson.V(true);
        EncodeSrcRect(o, pd.SrcU0, pd.SrcV0, pd.SrcU1, pd.SrcV1);
        if (pd.TintArgb is uint tint) o["tint"] = AotJson.V(tint);
        if (pd.TextureScale != 1.0) o["textureScale"] = AotJson.V(pd.TextureScale);
        if (pd.SurfaceShading) o["surfaceShading"] = AotJson.V(true);
        if (!pd.ClipToPartShape) o["clipToShape"] = AotJson.V(false);
        DecalImageTable.EncodeImage(o, pd.CustomPngBase64, images);
        if (pd.SubX != 0.0) o["subX"] = AotJson.V(pd.SubX);
        if (pd.SubY != 0.0) o["subY"] = AotJson.V(pd.SubY);
        if (pd.FreeW is double fw) o["freeW"] = AotJson.V(fw);
        if (pd.FreeH is double fh) o["freeH"] = AotJson.V(fh);
        if (Decal.HasWarp(pd.CornerOffsets))
        {
            var arr = new JsonArray();
            foreach (double v in pd.CornerOffsets!) AotJson.Add(arr, v);
            o["warp"] = arr;
        }

        return o;
    }
    /// <summary>
    /// Reads one free decal. It throws on missing required fields, a degenerate sub-rect, a bad
    /// warp or texture scale, or an unknown frame. id and asset also accept the alternate keys
    /// instanceId and assetId.
    /// </summary>
    private static Decal DecodeDecal(JsonObject e, IReadOnlyList<string>? images, HashSet<string>? frameIds)
    {
        long width = RequiredCell(e, "w", "Every decal needs integer `x`, `y`, `w`, `h` (cells).");
        long height = RequiredCell(e, "h", "Every decal needs integer `x`, `y`, `w`, `h` (cells).");
        // A size of zero or less throws; w 0 fails even when h is 4.
        if (width <= 0 || height <= 0) throw new BlueprintCodecException("Decal width/height must be positive cells.");
        (double u0, double v0, double u1, double v1) = DecodeSrcRect(e, "Decal UV sub-rect is degenerate.");
        var targets = OptionalStringArray(e, "targetParts");
        string? anchorId = OptionalString(e, "anchorPart");
        // A missing anchorPart falls back to the first target; DecodeRoot then checks that the
        // anchor exists and is one of the targets.
        if (anchorId == null && targets is { Count: > 0 }) anchorId = targets[0];
        return new Decal
        {
            InstanceId = RequiredString(e, "id", "instanceId", "Every decal needs string `id` and `asset`."),
            AssetId = RequiredString(e, "asset", "assetId", "Every decal needs string `id` and `asset`."),
            GridX = RequiredCell(e, "x", "Every decal needs integer `x`, `y`, `w`, `h` (cells)."),
            GridY = RequiredCell(e, "y", "Every decal needs integer `x`, `y`, `w`, `h` (cells)."),
            WidthCells = width, HeightCells = height,
            Rotation = DecodeRotation(e, "rotation", "Decal rotation"),
            FreeAngleDeg = OptionalDouble(e, "freeAngle", 0.0),
            SrcU0 = u0, SrcV0 = v0, SrcU1 = u1, SrcV1 = v1,
            TintArgb = OptionalUInt(e, "tint"),
            TextureScale = OptionalTextureScale(e),
            SurfaceShading = OptionalBool(e, "surfaceShading", false),
            ClipToPartShape = OptionalBool(e, "clipToShape", true),
            MirrorX = OptionalBool(e, "mirrorX", false),
            GroupId = DecalGroups.ValidId(OptionalString(e, "group")) ? OptionalString(e, "group") : null,
            CustomPngBase64 = DecalImageTable.DecodeImage(e, images),
            Text = OptionalString(e, "text"),
            TextFont = DecalTextStyle.NormalizeFont(OptionalString(e, "textFont")),
            TextBold = OptionalBool(e, "textBold", false),
            TextItalic = OptionalBool(e, "textItalic", false),
            TextLetterSpacing = DecalTextStyle.NormalizeSpacing(
                OptionalDouble(e, "textLetterSpacing", 0.0)),
            TextOutline = OptionalBool(e, "textOutline", true),
            TextVertical = OptionalBool(e, "textVertical", false),
            SubX = OptionalDouble(e, "subX", 0.0),
            SubY = OptionalDouble(e, "subY", 0.0),
            FreeW = OptionalNullableDouble(e, "freeW"),
            FreeH = OptionalNullableDouble(e, "freeH"),
            TargetPartInstanceIds = targets,
            AnchorPartInstanceId = anchorId,
            CornerOffsets = OptionalWarpArray(e),
            FrameId = FrameOf(e, frameIds)
        };
    }
    /// <summary>The body id a part was made on, kept only when it is 1..128 characters long.</summary>
    private static string? MadeOnOf(JsonObject entry)
    {
        string? body = OptionalString(entry, "madeOn");
        return body is { Length: > 0 and <= 128 } ? body : null;
    }
    /// <summary>
    /// The mask counts only when madeOn is valid and madeOf is an integer from 0 to 15. Anything
    /// else, such as 16 or a string, yields None rather than an error.
    /// </summary>
    private static MadeOfKinds MadeOfOf(JsonObject entry)
    {
        return MadeOnOf(entry) != null && entry["madeOf"] is JsonValue value &&
               value.TryGetValue(out int mask) && mask is >= 0 and <= 0b1111
            ? (MadeOfKinds)mask : MadeOfKinds.None;
    }
    /// <summary>Optional 8-corner offset warp. Blueprints without `corners` stay rectangular.</summary>
    private static IReadOnlyList<double>? OptionalPartCorners(JsonObject e)
    {
        if (e["corners"] == null) return null;
        // A corners key that is present but not an array of exactly 8 elements is an error, not a
        // rectangular part.
        if (e["corners"] is not JsonArray a || a.Count != 8)
            throw new BlueprintCodecException("Part `corners` must be an array of 8 numbers.");
        var raw = new double[8];
        for (int i = 0; i < 8; i++)
        {
            double warp = JsonNumericValidation.GetFiniteBlueprintDouble(a[i]
                ?? throw new BlueprintCodecException("Part `corners` must be an array of 8 numbers."));
            // Each offset is limited to 512 metres in magnitude. The result passes through
            // PartWarp.Normalize, whereas decal warps are returned as read.
            if (!double.IsFinite(warp) || Math.Abs(warp) > 512.0)
                throw new BlueprintCodecException("Part `corners` offsets must be finite meters (|v| <= 512).");
            raw[i] = warp;
        }
        return PartWarp.Normalize(raw);
    }
    /// <summary>
    /// Decal counterpart of OptionalPartCorners: 8 offsets in cells, each at most 8192 in
    /// magnitude, returned without normalising.
    /// </summary>
    private static IReadOnlyList<double>? OptionalWarpArray(JsonObject e)
    {
        if (e["warp"] == null) return null;
        if (e["warp"] is not JsonArray a || a.Count != 8) throw new BlueprintCodecException("Decal `warp` must be an array of 8 numbers.");
        var raw = new double[8];
        for (int i = 0; i < 8; i++)
        {
            double v = JsonNumericValidation.GetFiniteBlueprintDouble(a[i] ?? throw new BlueprintCodecException("Decal `warp` must be an array of 8 numbers."));
            if (!double.IsFinite(v) || Math.Abs(v) > 8192.0) throw new BlueprintCodecException("Decal `warp` offsets must be finite cells (|v| <= 8192).");
            raw[i] = v;
        }
        return raw;
    }
    /// <summary>
    /// A missing key gives null. A present key must be an array of non-blank, unique strings, or
    /// decoding throws with the key in the message, such as "targetParts cannot contain duplicate
    /// part ids." An empty array gives an empty list.
    /// </summary>
    private static IReadOnlyList<string>? OptionalStringArray(JsonObject e, string key)
    {
        if (e[key] == null) return null;
        if (e[key] is not JsonArray arr) throw new BlueprintCodecException(key + " must be an array.");
        var list = new List<string>(arr.Count);
        var seen = new HashSet<string>();
        foreach (JsonNode? node in arr)
        {
            if (node is not JsonValue jv || !jv.TryGetValue(out string? s) || string.IsNullOrWhiteSpace(s))
                throw new BlueprintCodecException(key + " entries must be non-empty strings.");
            if (!seen.Add(s)) throw new BlueprintCodecException(key + " cannot contain duplicate part ids.");
            list.Add(s);
        }
        return list;
    }
    /// <summary>
    /// A missing or non-numeric value gives null rather than an error; a number is passed through
    /// FiniteBlueprintDouble.
    /// </summary>
    private static double? OptionalNullableDouble(JsonObject e, string key)
    {
        JsonValue? v = e[key] as JsonValue;
        return v != null && v.TryGetValue(out double d) ? JsonNumericValidation.FiniteBlueprintDouble(d, v) : null;
    }
    /// <summary>
    /// Accepts integers from 0 to 0xFFFFFFFF, tried first as uint and then as long. Negative,
    /// larger or non-numeric values give null without an error, so a tint of -1 leaves the tint
    /// unset.
    /// </summary>
    private static uint? OptionalUInt(JsonObject e, string key)
    {
        if (e[key] is not JsonValue v) return null;
        if (v.TryGetValue(out uint u)) return u;
        if (v.TryGetValue(out long l) && l is >= 0 and <= 0xFFFFFFFFL) return (uint)l;
        return null;
    }
    /// <summary>
    /// A missing key means 1.0. A value outside 0.25..4.0 fails decoding rather than being clamped,
    /// so 5 throws.
    /// </summary>
    private static double OptionalTextureScale(JsonObject entry)
    {
        double scale = OptionalDouble(entry, "textureScale", 1.0);
        if (!double.IsFinite(scale) || scale is < 0.25 or > 4.0)
            throw new BlueprintCodecException($"Decal `textureScale` must be between {0.25} and {4.0}.");
        return scale;
    }
    /// <summary>
    /// Reads one part decal; x and y also accept lx and ly. hostClipsDecals is the host part's
    /// clipDecalsToShape flag and becomes the fallback for clipToShape, so a part decal without its
    /// own key follows its host.
    /// </summary>
    private static PartDecal DecodePartDecal(JsonObject e, IReadOnlyList<string>? images, bool hostClipsDecals)
    {
        long width = RequiredCell(e, "w", "Every part decal needs integer `x`, `y`, `w`, `h`.");
        long height = RequiredCell(e, "h", "Every part decal needs integer `x`, `y`, `w`, `h`.");
        if (width <= 0 || height <= 0) throw new BlueprintCodecException("Part decal width/height must be positive.");
        (double u0, double v0, double u1, double v1) = DecodeSrcRect(e, "Part decal UV sub-rect is degenerate.");
        return new PartDecal
        {
            SourceDecalInstanceId = OptionalString(e, "sourceDecal"),
            AssetId = RequiredString(e, "asset", "assetId", "Every part decal needs string `asset`."),
            LocalX = RequiredCell(e, "x", "lx", "Every part decal needs integer `x`, `y`, `w`, `h`."),
            LocalY = RequiredCell(e, "y", "ly", "Every part decal needs integer `x`, `y`, `w`, `h`."),
            WidthCells = width,
            HeightCells = height,
            Rotation = DecodeRotation(e, "rotation", "Part decal rotation"),
            FreeAngleDeg = OptionalDouble(e, "freeAngle", 0.0),
            MirrorX = OptionalBool(e, "mirrorX", false),
            ClipAtPartRightEdge = OptionalBool(e, "clipRightEdge", false),
            MirrorAssetOffsetX = OptionalBool(e, "mirrorAssetOffsetX", false),
            SrcU0 = u0, SrcV0 = v0, SrcU1 = u1, SrcV1 = v1,
            TintArgb = OptionalUInt(e, "tint"),
            TextureScale = OptionalTextureScale(e),
            SurfaceShading = OptionalBool(e, "surfaceShading", false),
            ClipToPartShape = OptionalBool(e, "clipToShape", hostClipsDecals),
            CustomPngBase64 = DecalImageTable.DecodeImage(e, images),
            SubX = OptionalDouble(e, "subX", 0.0),
            SubY = OptionalDouble(e, "subY", 0.0),
            FreeW = OptionalNullableDouble(e, "freeW"),
            FreeH = OptionalNullableDouble(e, "freeH"),
            CornerOffsets = OptionalWarpArray(e)
        };
    }
    /// <summary>
    /// A missing key gives null, and a non-object value throws. Each corner key is optional and
    /// defaults to 0, but a corner that is present and not numeric throws.
    /// </summary>
    private static TankTaperInsets? DecodeLockedTankTaper(JsonObject entry)
    {
        JsonNode? node = entry["tankTaper"];
        if (node == null) return null;
        if (node is not JsonObject value) throw new BlueprintCodecException("Tank taper must be an object.");
        foreach (string key in new[] { "tl", "tr", "bl", "br" })
            if (value[key] != null && !TryDouble(value, key, out _)) throw new BlueprintCodecException("Tank taper insets must be numbers.");
        return new TankTaperInsets(OptionalDouble(value, "tl", 0), OptionalDouble(value, "tr", 0), OptionalDouble(value, "bl", 0), OptionalDouble(value, "br", 0));
    }
    /// <summary>
    /// Same rules as the locked tank taper, applied to the detached fairing insets.
    /// </summary>
    private static FairingTaperInsets? DecodeDetachedFairingTaper(JsonObject entry)
    {
        JsonNode? node = entry["detachedFairingTaper"];
        if (node == null) return null;
        if (node is not JsonObject value) throw new BlueprintCodecException("Detached fairing taper must be an object.");
        foreach (string key in new[] { "tl", "tr", "bl", "br" })
            if (value[key] != null && !TryDouble(value, key, out _))
                throw new BlueprintCodecException("Detached fairing taper insets must be numbers.");
        return new FairingTaperInsets(OptionalDouble(value, "tl", 0), OptionalDouble(value, "tr", 0),
            OptionalDouble(value, "bl", 0), OptionalDouble(value, "br", 0));
    }

    /// <summary>
    /// Parses JSON text with no shared picture list. With includeReferenceImage false, the
    /// reference picture is not decoded and ReferenceImage stays null.
    /// </summary>
    public static GridBlueprint Decode(string jsonString, bool includeReferenceImage = true)
        => Decode(jsonString, includeReferenceImage, null);

    /// <summary>
    /// sharedImages is used only when the blueprint carries no picture table of its own.
    /// </summary>
    internal static GridBlueprint Decode(string jsonString, bool includeReferenceImage, IReadOnlyList<string>? sharedImages)
    {
        var root = JsonNode.Parse(jsonString)?.AsObject()
                   ?? throw new BlueprintCodecException("Top-level JSON is not an object.");
        return DecodeRoot(root, includeReferenceImage, sharedImages);
    }

    /// <summary>Decodes a blueprint already parsed inside an envelope, with its shared picture
    /// table supplied directly. Schemas from 25 up to the newest readable one are decoded in
    /// place; any other is reserialised and decoded from text.</summary>
    internal static GridBlueprint DecodeNested(JsonObject node, bool includeReferenceImage, IReadOnlyList<string>? sharedImages)
        => node["schemaVersion"] is JsonValue { } version &&
           version.TryGetValue<JsonElement>(out var raw) && raw.ValueKind == JsonValueKind.Number &&
           raw.TryGetInt32(out int schema) && schema is >= CurrentDirectReadSchemaVersion and <= MaximumReadableSchemaVersion
            ? DecodeRoot(node, includeReferenceImage, sharedImages)
            : Decode(node.ToJsonString(), includeReferenceImage, sharedImages);

    /// <summary>
    /// Decodes a parsed blueprint object in a fixed order: schema check, legacy size migration,
    /// picture table, frames, parts, dock bonds, decals, stages, then the remaining top-level
    /// fields. The migration has to precede the part loop, because Dimension throws on wCells,
    /// hCells, freeW and freeH. Frames precede parts, and parts precede decals, because FrameOf and
    /// the decal target checks look up ids collected in the earlier steps.
    /// </summary>
    private static GridBlueprint DecodeRoot(JsonObject root, bool includeReferenceImage, IReadOnlyList<string>? sharedImages)
    {
        // Single out target that StagedActionNames.TryParse fills for every staged action; each
        // parse overwrites it before the value is stored.
        StagedAction stagedAction = default;
        int schema = RequiredInt(root, "schemaVersion", "Missing or non-integer schemaVersion.");
        // Schemas below 3 get a rebuild message and schemas above 32 an update message; both fail
        // before any other field is read.
        if (schema < MinimumGridSchemaVersion)
            throw new BlueprintCodecException(
                $"Blueprint schema v{schema} is from the legacy tree model. Rebuild this rocket in the new grid builder.");
        if (schema > MaximumReadableSchemaVersion)
            throw new BlueprintCodecException(
                $"Blueprint schema v{schema} is newer than this build (v{MaximumReadableSchemaVersion}). Update the game to open this file.");
        // Version 25 deletes wCells/hCells and freeW/freeH in future saves, but every
        // schema from 3 through 24 published those legacy measurement forms.
        LegacyPartSizeMigration.UpgradeBlueprint(root);
        // A picture table stored in this blueprint takes priority over the shared list.
        IReadOnlyList<string>? images = DecalImageTable.Decode(root, schema) ?? sharedImages;
        string name = RequiredString(root, "name", "name must be a string.");
        var parts = root["parts"] as JsonArray ?? throw new BlueprintCodecException("parts must be an array.");
        // Decoded first, so that every FrameOf call for parts and decals can check its id against
        // frameIds.
        var frames = DecodeFrames(root);
        var frameIds = new HashSet<string>();
        foreach (var f in frames) frameIds.Add(f.Id);
        var list = new List<GridPart>(parts.Count);
        // Ids of parts whose clipDecalsToShape is false. It stays null when there are none, which
        // skips the free-decal upgrade step later. WritePart never writes that key, so it only
        // comes from files that already had it.
        HashSet<string>? sleevesClipDecals = null;
        foreach (JsonNode? node in parts)
        {
            JsonObject entry = node as JsonObject ?? throw new BlueprintCodecException("parts entries must be objects.");
            string instance = RequiredString(entry, "id", "Every part needs string id and catalog.");
            string catalog = RequiredString(entry, "catalog", "Every part needs string id and catalog.");
            string? variant = null;
            // variant is optional, but once present it must be a non-blank string; a variant of ""
            // or "  " throws.
            if (entry.ContainsKey("variant"))
            {
                variant = RequiredString(entry, "variant", "Part variant must be a non-empty string.");
                if (string.IsNullOrWhiteSpace(variant)) throw new BlueprintCodecException("Part variant needs a non-empty configuration key.");
            }
            long x = RequiredCell(entry, "x", "Every part needs integer x.");
            long y = RequiredCell(entry, "y", "Every part needs integer y.");
            bool deployedAtSpawn = OptionalBool(entry, "deployedAtSpawn", false);
            bool cabinLightsOn = OptionalBool(entry, "cabinLights", false);
            int beaconModeCode = Math.Clamp(OptionalInt(entry, "beaconMode", 0), 0, 2);
            double beaconPeriodSeconds = BeaconPattern.Normalize(OptionalDouble(entry, "beaconPeriod", 0.0));
            bool engineEnabled = OptionalBool(entry, "engineEnabled", true);
            // Tri-state: a missing or non-boolean gimbal stays null instead of taking a default.
            bool? gimbalEnabled = (entry["gimbal"] as JsonValue)?.TryGetValue(out bool gimbalAuto) == true ? gimbalAuto : null;
            // A non-finite or non-numeric trim reads as 0.
            double gimbalCentreRad = entry["gimbalCentre"] is JsonValue prelaunch && prelaunch.TryGetValue(out double prelaunchTrim) && double.IsFinite(prelaunchTrim) ? prelaunchTrim : 0.0;
            int engineMultiplier = OptionalInt(entry, "engineMult", 1);
            if (engineMultiplier < 1 || engineMultiplier > 9) engineMultiplier = 1;
            int parachuteCanopyCount = Math.Clamp(OptionalInt(entry, "chuteCanopies", 1), 1, 4);
            double? width = Dimension(entry, "width");
            double? height = Dimension(entry, "height");
            double? presetWidth = Dimension(entry, "presetWidth"), presetHeight = Dimension(entry, "presetHeight");
            // A preset size counts only as a pair; with one side missing, both are dropped.
            if (presetWidth == null || presetHeight == null) presetHeight = presetWidth = null;
            double freeAngleDeg = OptionalDouble(entry, "freeAngle", 0.0);
            bool precise = OptionalBool(entry, "precise", false);
            // Offsets are ignored unless precise is true. When precise, both must pass
            // PartPlacement.IsSaneOffset or decoding fails.
            double offsetX = precise ? OptionalDouble(entry, "offX", 0.0) : 0.0;
            double offsetY = precise ? OptionalDouble(entry, "offY", 0.0) : 0.0;
            if (precise && (!PartPlacement.IsSaneOffset(offsetX) || !PartPlacement.IsSaneOffset(offsetY)))
                throw new BlueprintCodecException($"Part '{catalog}' has an implausible sub-cell offset.");
            // A tint key that is present but not an integer reads as 0 rather than unset; integers
            // keep only their low 24 bits.
            int? tint = entry.ContainsKey("tint") ? OptionalInt(entry, "tint", 0) & 0xFFFFFF : null;
            double? opacity = GridPart.NormalizeOpacity(OptionalNullableDouble(entry, "opacity"));
            bool wheelEnabled = OptionalBool(entry, "wheelEnabled", true);
            double wheelSuspensionScale = Math.Clamp(OptionalDouble(entry, "wheelSuspension", 1.0), 0.25, 4.0);
            double wheelTorqueScale = Math.Clamp(OptionalDouble(entry, "wheelTorque", 1.0), 0.0, 10.0);
            bool wheelStrutLost = OptionalBool(entry, "wheelStrutLost", false);
            bool reactionWheelEnabled = OptionalBool(entry, "reactionWheelEnabled", true);
            bool rcsEnabledAtSpawn = OptionalBool(entry, "rcsEnabledAtSpawn", false);
            bool emergencySolarDeployEnabled = OptionalBool(entry, "emergencySolarDeploy", true);
            bool fairingIsCargoBay = OptionalBool(entry, "cargoBay", false);
            bool cargoBayHasSingleDoor = OptionalBool(entry, "cargoBaySingleDoor", false);
            bool cargoBayHasHalfDoor = OptionalBool(entry, "cargoBayHalfDoor", false);
            bool fairingWeldsContents = OptionalBool(entry, "fairingWeld", true);
            int keepMask = OptionalInt(entry, "fairingKeep", 0);
            // Zero or negative masks mean no kept faces. Positive masks keep bits 0..2, so 13
            // becomes 5.
            FairingKeptFaces fairingKeptFaces = keepMask > 0 ? (FairingKeptFaces)(keepMask & 0b0111) : FairingKeptFaces.None;
            bool fairingStaysTogether = OptionalBool(entry, "fairingWhole", false);
            bool fairingSpent = OptionalBool(entry, "fairingSpent", false);
            bool taperDisabled = OptionalBool(entry, "noTaper", false);
            bool colliderDisabled = OptionalBool(entry, "noCollider", false);
            int disconnectMask = OptionalInt(entry, "disconnect", 0);
            // Same rule with four bits: 31 becomes 15, and -1 becomes None.
            PartFaces disconnectedFaces = disconnectMask > 0 ? (PartFaces)(disconnectMask & 0b1111) : PartFaces.None;
            bool unbreakable = OptionalBool(entry, "unbreakable", false);
            // Only the low byte is kept, and 0 maps to 1; a value of 256 masks to 0 and becomes
            // group 1.
            byte collisionGroups = (byte)(OptionalInt(entry, "collide", 1) & 0xFF);
            if (collisionGroups == 0) collisionGroups = 1;
            OverlapWeldMode overlapWeld = OptionalString(entry, "overlapWeld") == OverlapWeldByGroupToken ? OverlapWeldMode.ByGroup : OverlapWeldMode.Legacy;
            int layer = GridPart.ClampLayer(OptionalInt(entry, "layer", 0));
            bool aboveFairings = OptionalBool(entry, "aboveFairings", false);
            // This flag seeds the clipToShape fallback for this part's own decals, and it also
            // marks the part for the free-decal upgrade after all parts are read.
            bool clipDecalsToShape = OptionalBool(entry, "clipDecalsToShape", true);
            if (!clipDecalsToShape)
                (sleevesClipDecals ??= new HashSet<string>()).Add(instance);
            int crewCount = OptionalInt(entry, "crew", -1);
            // Every negative crew count collapses to -1, the value used when the key is missing.
            if (crewCount < 0) crewCount = -1;
            string? crewNames = CrewRoster.NormalizeNames(OptionalString(entry, "crewNames"));
            string? crewSpecies = CrewSpecies.NormalizeCodes(OptionalString(entry, "crewSpecies"));
            // Tokens are compared case-insensitively. Anything unknown, including a missing key,
            // reads as liquid.
            TankPropellant propellant = OptionalString(entry, "propellant")?.ToLowerInvariant() switch
            {
                "solid" => TankPropellant.Solid,
                "custom" => TankPropellant.Custom,
                _ => TankPropellant.Liquid,
            };
            // These checks throw FormatException, not BlueprintCodecException, so callers have to
            // handle both types. Custom fuel needs schema 32 and a trimmed name of 1..40
            // characters, and a tankFuel key on any other propellant is an error.
            if (propellant == TankPropellant.Custom && schema < CustomTankFuelSchemaVersion)
                throw new FormatException("Custom tank fuel requires blueprint schema 32");
            string? customTankFuel = OptionalString(entry, "tankFuel")?.Trim();
            if (propellant == TankPropellant.Custom && (string.IsNullOrWhiteSpace(customTankFuel) || customTankFuel.Length > 40))
                throw new FormatException("Custom tank fuel needs a name of at most 40 characters.");
            if (propellant != TankPropellant.Custom && customTankFuel != null)
                throw new FormatException("tankFuel requires custom propellant.");
            SolidGrainProfile grain = SolidGrainProfiles.FromToken(OptionalString(entry, "grain"));
            bool rcsDrainEnabled = OptionalBool(entry, "rcsDrain", true);
            double tankFillFraction = OptionalDouble(entry, "tankFill", 1.0);
            // Both fill fractions are clamped into 0..1; 1.3 becomes 1 and -0.2 becomes 0.
            if (tankFillFraction < 0) tankFillFraction = 0; if (tankFillFraction > 1) tankFillFraction = 1;
            double batteryFillFraction = OptionalDouble(entry, "batteryFill", 1.0);
            if (batteryFillFraction < 0) batteryFillFraction = 0; if (batteryFillFraction > 1) batteryFillFraction = 1;
            double bombYieldKilotons = Math.Clamp(OptionalDouble(entry, "bombYieldKt", 15.0), 1e-6, 50_000.0);
            double? ballastMassKg = OptionalNullableDouble(entry, "ballastKg") is double ballast && double.IsFinite(ballast)
                ? Math.Clamp(ballast, 1.0, 1e9) : null;
            // Only the exact token "hydrogen" selects hydrogen; any other value, or none, means
            // helium.
            LiftingGas balloonGas = OptionalString(entry, "balloonGas") == BalloonGasHydrogenToken ? LiftingGas.Hydrogen : LiftingGas.Helium;
            double? balloonFillFraction = OptionalNullableDouble(entry, "balloonFill") is double fill && double.IsFinite(fill)
                ? BalloonGas.ClampFill(fill) : null;
            bool bombExplodesOnImpact = OptionalBool(entry, "bombExplodesOnImpact", true);
            bool weaponDamage = OptionalBool(entry, "weaponDamage", false);
            // A non-integer weaponColor leaves the colour unset; integers keep their low 24 bits.
            int? weaponColorRgb = (entry["weaponColor"] as JsonValue)?.TryGetValue(out int paintColour) == true ? paintColour & 0xFFFFFF : null;
            double separationImpulseScale = Math.Clamp(OptionalDouble(entry, "separatorImpulse", 1.0), 0.0, 500.0);
            double? sleeveTopWidthMeters = SleeveShape.CleanTopWidth(OptionalNullableDouble(entry, "sleeveTopWidth"));
            double? sleeveLengthMeters = SleeveShape.CleanLength(OptionalNullableDouble(entry, "sleeveLength"));
            bool crossfeedOpen = OptionalBool(entry, "crossfeedOpen", false);
            // Also a FormatException: an open crossfeed valve in a file older than schema 27 fails
            // the load.
            if (crossfeedOpen && schema < CommandStageSchemaVersion) throw new FormatException("Crossfeed valves require blueprint schema 27");
            bool hotStaging = OptionalBool(entry, "hotStaging", false);
            bool priorityCommand = OptionalBool(entry, "priorityCommand", false);
            // Zero or negative winch and piston values become null, the same as a missing key.
            double? winchCableLimitMetres = OptionalNullableDouble(entry, "winchMaxLength") is double winchMax
                && winchMax > 0.0 ? winchMax : null;
            double winchGear = Math.Clamp(OptionalDouble(entry, "winchGear", 1.0), 1.0, 100.0);
            double winchPowerScale = Math.Clamp(OptionalDouble(entry, "winchPower", 1.0), 1.0, 10.0);
            double? pistonTravelMetres = OptionalNullableDouble(entry, "pistonTravel") is double pistonTravel
                && pistonTravel > 0.0 ? pistonTravel : null;
            double? pistonExtendSpeed = OptionalNullableDouble(entry, "pistonExtendSpeed") is double extend
                && extend > 0.0 ? extend : null;
            double? pistonRetractSpeed = OptionalNullableDouble(entry, "pistonRetractSpeed") is double retract
                && retract > 0.0 ? retract : null;
            // Tokens are case-sensitive here, unlike propellant; any unknown value means Off.
            PistonDetachMode pistonDetach = OptionalString(entry, "pistonDetach") switch
            {
                "ignition" => PistonDetachMode.AtIgnition,
                "trigger" => PistonDetachMode.WhenTriggered,
                _ => PistonDetachMode.Off,
            };
            bool pistonHeadReleased = OptionalBool(entry, "pistonReleased", false);
            // Hinge values are clamped rather than rejected; the target angle is clamped to -π..π.
            double? hingeTurnsToRad = OptionalNullableDouble(entry, "hingeTurnsTo") is double turnsTo
                ? Math.Clamp(turnsTo, -Math.PI, Math.PI) : null;
            double? hingeCcwLimitRad = OptionalNullableDouble(entry, "hingeCcwLimit") is double turnedCcw
                ? HingeTravel.ClampLimit(turnedCcw) : null;
            double? hingeCwLimitRad = OptionalNullableDouble(entry, "hingeCwLimit") is double turnedCw
                ? HingeTravel.ClampLimit(turnedCw) : null;
            double? hingeTurnSpeed = OptionalNullableDouble(entry, "hingeTurnSpeed") is double turnSpeed
                ? HingeTravel.ClampSpeed(turnSpeed) : null;
            double? hingeReturnSpeed = OptionalNullableDouble(entry, "hingeReturnSpeed") is double returnSpeed
                ? HingeTravel.ClampSpeed(returnSpeed) : null;
            bool hingeFreeSwing = OptionalBool(entry, "hingeFree", false);
            string? skinId = OptionalString(entry, "skin");
            string? baseStyleId = OptionalString(entry, "baseStyle");
            string? markingStyleId = OptionalString(entry, "markingStyle");
            string? surfaceStyleId = OptionalString(entry, "surfaceStyle");
            int rotation = OptionalInt(entry, "rotation", 0);
            // Part rotation is checked inline with its own message; decals use DecodeRotation for
            // the same 0..3 rule.
            if (rotation < 0 || rotation > 3) throw new BlueprintCodecException("rotation must be an integer 0..3 (quarter-turns CW).");
            bool mirrored = OptionalBool(entry, "mirrored", false);
            var partDecals = new List<PartDecal>();
            // A decals key that is not an array is ignored rather than treated as an error.
            if (entry["decals"] is JsonArray pda)
                foreach (JsonNode? decalNode in pda)
                    partDecals.Add(DecodePartDecal(
                        decalNode as JsonObject ?? throw new BlueprintCodecException("part decals entries must be objects."),
                        images, clipDecalsToShape));
            // Every decoded part is passed through PartPlacement.Normalize before being stored.
            list.Add(PartPlacement.Normalize(new GridPart
            {
                InstanceId = instance, CatalogId = catalog, VariantId = variant,
                CompoundRootId = OptionalString(entry, "compoundRoot"),
                GridX = x, GridY = y, DeployedAtSpawn = deployedAtSpawn, CabinLightsOn = cabinLightsOn,
                BeaconModeCode = beaconModeCode, BeaconPeriodSeconds = beaconPeriodSeconds,
                EngineEnabled = engineEnabled, GimbalEnabled = gimbalEnabled, GimbalCentreRad = gimbalCentreRad, WheelEnabled = wheelEnabled,
                GeneratorOff = OptionalBool(entry, "generatorOff", false), ControlSurfaceEnabled = OptionalBool(entry, "controlSurfaceEnabled", true),
                WheelSuspensionScale = wheelSuspensionScale, WheelTorqueScale = wheelTorqueScale, WheelStrutLost = wheelStrutLost, ReactionWheelEnabled = reactionWheelEnabled, RcsEnabledAtSpawn = rcsEnabledAtSpawn, EmergencySolarDeployEnabled = emergencySolarDeployEnabled,
                FairingIsCargoBay = fairingIsCargoBay, CargoBayHasSingleDoor = cargoBayHasSingleDoor, CargoBayHasHalfDoor = cargoBayHasHalfDoor,
                CargoBayHalfDoorFlipped = OptionalBool(entry, "cargoBayHalfDoorFlip", false),
                FairingWeldsContents = fairingWeldsContents, FairingKeptFaces = fairingKeptFaces, FairingStaysTogether = fairingStaysTogether, FairingSpent = fairingSpent, TaperDisabled = taperDisabled,
                DetachedFairingTaper = DecodeDetachedFairingTaper(entry),
                LockedTankTaper = DecodeLockedTankTaper(entry),
                ColliderDisabled = colliderDisabled, DisconnectedFaces = disconnectedFaces, Unbreakable = unbreakable, CollisionGroups = collisionGroups, OverlapWeld = overlapWeld, Layer = layer, AboveFairings = aboveFairings,
                CrewCount = crewCount, CrewSpeciesCodes = crewSpecies, CrewNames = crewNames,
                MissionRole = OptionalString(entry, "missionRole"),
                MadeOnBodyId = MadeOnOf(entry), MadeOf = MadeOfOf(entry),
                TankFillFraction = tankFillFraction, Propellant = propellant, CustomTankFuel = customTankFuel, Grain = grain, RcsDrainEnabled = rcsDrainEnabled, BatteryFillFraction = batteryFillFraction,
                BombYieldKilotons = bombYieldKilotons, BombExplodesOnImpact = bombExplodesOnImpact, BallastMassKg = ballastMassKg,
                BalloonGas = balloonGas, BalloonFillFraction = balloonFillFraction,
                WeaponDamage = weaponDamage,
                WeaponColorRgb = weaponColorRgb,
                SeparationImpulseScale = separationImpulseScale,
                SleeveTopWidthMeters = sleeveTopWidthMeters,
                SleeveLengthMeters = sleeveLengthMeters,
                HotStaging = hotStaging, CrossfeedOpen = crossfeedOpen, PriorityCommand = priorityCommand,
                WinchCableLimitMetres = winchCableLimitMetres,
                WinchGear = winchGear,
                WinchPowerScale = winchPowerScale,
                PistonTravelMetres = pistonTravelMetres,
                PistonExtendSpeed = pistonExtendSpeed,
                PistonRetractSpeed = pistonRetractSpeed,
                PistonDetach = pistonDetach,
                PistonHeadReleased = pistonHeadReleased,
                HingeTurnsToRad = hingeTurnsToRad,
                HingeCcwLimitRad = hingeCcwLimitRad,
                HingeCwLimitRad = hingeCwLimitRad,
                HingeTurnSpeed = hingeTurnSpeed,
                HingeReturnSpeed = hingeReturnSpeed,
                HingeFreeSwing = hingeFreeSwing,
                SkinId = skinId,
                BaseStyleId = baseStyleId,
                MarkingStyleId = markingStyleId,
                SurfaceStyleId = surfaceStyleId,
                Rotation = rotation, Mirrored = mirrored, EngineMultiplier = engineMultiplier, ParachuteCanopyCount = parachuteCanopyCount, ParachuteAutoFullDeploy = OptionalBool(entry, "chuteAutoFull", true), CargoBayOpenAtSpawn = OptionalBool(entry, "cargoBayOpen", false), FreeAngleDeg = freeAngleDeg,
                FrameId = FrameOf(entry, frameIds),
                WidthMetres = width, HeightMetres = height,
                PresetWidthMetres = presetWidth, PresetHeightMetres = presetHeight,
                Precise = precise, OffsetXMetres = precise ? offsetX : 0.0, OffsetYMetres = precise ? offsetY : 0.0,
                CornerOffsetsMetres = OptionalPartCorners(entry), TintRgb = tint, Opacity = opacity,
                Decals = partDecals
            }));
        }

        var bonds = new List<DockBond>();
        // A missing or non-array dockBonds key gives no bonds. Each bond needs two different
        // endpoint strings. Pose fields are read only when posedPort exists, and each missing pose
        // field defaults to 0.
        if (root["dockBonds"] is JsonArray bondArray)
            foreach (JsonNode? node in bondArray)
            {
                JsonObject entry = node as JsonObject ?? throw new BlueprintCodecException("dockBonds entries must be objects.");
                string a = RequiredString(entry, "a", "Each dockBond needs string `a` and `b` endpoint ids.");
                string b = RequiredString(entry, "b", "Each dockBond needs string `a` and `b` endpoint ids.");
                if (a == b) throw new BlueprintCodecException("A dockBond must join two distinct ports.");
                string? posed = entry["posedPort"]?.GetValue<string>();
                bonds.Add(new DockBond
                {
                    A = a, B = b,
                    PosedPort = posed,
                    AngleRad = posed == null || entry["angleRad"] == null ? 0.0 : JsonNumericValidation.GetFiniteBlueprintDouble(entry["angleRad"]!),
                    OffsetX = posed == null || entry["offsetX"] == null ? 0.0 : JsonNumericValidation.GetFiniteBlueprintDouble(entry["offsetX"]!),
                    OffsetY = posed == null || entry["offsetY"] == null ? 0.0 : JsonNumericValidation.GetFiniteBlueprintDouble(entry["offsetY"]!)
                });
            }

        var decals = new List<Decal>();
        // Collected only after every part has been read, so a decal may target any part regardless
        // of where it sits in the array.
        var partIdSet = new HashSet<string>();
        foreach (GridPart p in list) partIdSet.Add(p.InstanceId);
        if (root["decals"] is JsonArray dda)
            foreach (JsonNode? node in dda)
            {
                JsonObject entry = node as JsonObject ?? throw new BlueprintCodecException("decals entries must be objects.");
                Decal decal = DecodeDecal(entry, images, frameIds);
                if (decal.TargetPartInstanceIds != null)
                {
                    foreach (string target in decal.TargetPartInstanceIds)
                    {
                        // A target that names no part fails the whole decode.
                        if (!partIdSet.Contains(target)) throw new BlueprintCodecException($"Decal target part `{target}` does not exist.");
                    }
                }

                string? anchor = decal.AnchorPartInstanceId;
                // An anchor must name an existing part that is also one of the decal's targets, so
                // an anchor on a decal with no targets fails.
                if (anchor != null)
                {
                    if (!partIdSet.Contains(anchor)) throw new BlueprintCodecException($"Decal anchor part `{anchor}` does not exist.");
                    bool anchorIsTarget = false;
                    if (decal.TargetPartInstanceIds != null)
                        foreach (string t in decal.TargetPartInstanceIds)
                            if (t == anchor) { anchorIsTarget = true; break; }
                    if (!anchorIsTarget) throw new BlueprintCodecException($"Decal anchor part `{anchor}` must be one of its targets.");
                }
                // A decal without its own clipToShape follows the hosts that turned decal
                // clipping off.
                if (sleevesClipDecals != null && entry["clipToShape"] == null)
                    decal = LegacyDecalShapeClip.Upgrade(decal, list, sleevesClipDecals);
                decals.Add(decal);
            }

        var stages = new List<StageSpec>();
        // Each stage must be an array. Entries that are neither a non-empty string, an object with
        // a non-empty string id, nor a calibration object are skipped without error.
        if (root["stages"] is JsonArray stageArray)
            foreach (JsonNode? node in stageArray)
            {
                if (node is not JsonArray stage) throw new BlueprintCodecException("stages entries must be arrays of part ids.");
                var ids = new List<string>(stage.Count);
                HashSet<string>? off = null, forceOn = null; Dictionary<string, StagedAction>? actions = null; double? sasCalibration = null;
                foreach (JsonNode? idNode in stage)
                {
                    // A plain string is a plain entry, as in every older save; the object form
                    // carries a staged action (schema 27) or an off/forceOn flag.
                    if (idNode is JsonValue value && value.TryGetValue(out string? plain) && !string.IsNullOrEmpty(plain)) { ids.Add(plain); continue; }
                    // An object with an id is always added to the stage. action, off and forceOn
                    // are checked in that order, so an object carrying both off and forceOn counts
                    // only as off.
                    if (idNode is JsonObject action && action["id"] is JsonValue av && av.TryGetValue(out string? id) && !string.IsNullOrEmpty(id))
                    {
                        ids.Add(id);
                        if (action["action"] != null)
                        {
                            // A staged action is rejected below schema 27, when its name does not
                            // parse, or when off or forceOn appears beside it.
                            if (schema < CommandStageSchemaVersion ||
                                !StagedActionNames.TryParse(OptionalString(action, "action"), out stagedAction) ||
                                action["off"] != null || action["forceOn"] != null)
                                throw new BlueprintCodecException("Invalid staged action.");
                            (actions ??= new Dictionary<string, StagedAction>())[id] = stagedAction;
                        }
                        else if (OptionalBool(action, "off", false)) (off ??= new HashSet<string>()).Add(id);
                        else if (OptionalBool(action, "forceOn", false)) (forceOn ??= new HashSet<string>()).Add(id);
                        continue;
                    }
                    // The last calibration object in a stage wins; non-finite values are ignored.
                    if (idNode is JsonObject calibrationStep && TryDouble(calibrationStep, "sasCalibration", out double storedCalibration) &&
                        double.IsFinite(storedCalibration)) sasCalibration = SasCalibrationAngle.Normalize(storedCalibration);
                }
                // Empty sets and maps are supplied, so decoded stages hold empty collections
                // instead of null.
                stages.Add(new StageSpec { PartIds = ids, OffIds = off ?? new HashSet<string>(), ForceOnIds = forceOn ?? new HashSet<string>(), Actions = actions ?? new Dictionary<string, StagedAction>(), SasCalibration = sasCalibration });
            }

        // Decoded only on request; DecodeReferenceImage returns null for any invalid image instead
        // of throwing.
        BlueprintReferenceImage? referenceImage = includeReferenceImage ? DecodeReferenceImage(root["referenceImage"]) : null;
        var result = new GridBlueprint
        {
            Name = name,
            Parts = list,
            Frames = frames,
            DockBonds = bonds,
            Decals = decals,
            Stages = stages,
            ReferenceImage = referenceImage,
            SasCalibration = SasCalibrationAngle.Normalize(OptionalDouble(root, "sasCalibration", 0.0)),
            // Spares arrived with schema 28; older saves decode with none.
            Spares = schema < SpareSchemaVersion ? Array.Empty<PackedSpare>() : DecodeSpares(root),
            LayerNames = DecodeLayerNames(root),
        };
        return result;
    }
    /// <summary>
    /// Writes a name only for a layer that ClampLayer leaves unchanged, that at least one part
    /// uses, and whose cleaned name is non-null, in ascending layer order. For example, names for
    /// layers 2 and 7 with parts only on layer 2 write a single entry. Returns null when nothing
    /// qualifies.
    /// </summary>
    private static JsonArray? EncodeLayerNames(GridBlueprint blueprint)
    {
        if (blueprint.LayerNames.Count == 0) return null;
        var used = new HashSet<int>();
        foreach (GridPart part in blueprint.Parts) used.Add(GridPart.ClampLayer(part.Layer));
        var layers = new List<int>(blueprint.LayerNames.Keys);
        layers.Sort();
        JsonArray? names = null;
        foreach (int layer in layers)
        {
            if (layer != GridPart.ClampLayer(layer) || !used.Contains(layer)) continue;
            string? name = GridBlueprint.CleanLayerName(blueprint.LayerNames[layer]);
            if (name == null) continue;
            AotJson.Add(names ??= new JsonArray(), new JsonObject { ["layer"] = AotJson.V(layer), ["name"] = AotJson.V(name) });
        }
        return names;
    }

    /// <summary>
    /// Invalid entries are skipped rather than rejected, and a later entry for the same layer
    /// replaces an earlier one. Unlike encoding, it does not check whether any part uses the layer.
    /// When nothing usable remains, it returns GridBlueprint.NoLayerNames.
    /// </summary>
    private static IReadOnlyDictionary<int, string> DecodeLayerNames(JsonObject root)
    {
        if (root["layerNames"] is not JsonArray array) return GridBlueprint.NoLayerNames;
        Dictionary<int, string>? names = null;
        foreach (JsonNode? node in array)
        {
            if (node is not JsonObject entry || !TryInt(entry, "layer", out int layer) || layer != GridPart.ClampLayer(layer) ||
                !TryString(entry, "name", out string raw)) continue;
            if (GridBlueprint.CleanLayerName(raw) is { } name) (names ??= new Dictionary<int, string>())[layer] = name;
        }
        return names ?? GridBlueprint.NoLayerNames;
    }

    /// <summary>Spares whose holder part still exists and whose catalog, size and count are
    /// valid, at most <see cref="MaxSpareEntries"/> of them. Orphans are dropped on encode.
    /// </summary>
    private static IReadOnlyList<PackedSpare> EncodableSpares(GridBlueprint blueprint)
    {
        if (blueprint.Spares.Count == 0) return Array.Empty<PackedSpare>();
        var kept = new List<PackedSpare>();
        foreach (PackedSpare s in blueprint.Spares)
        {
            // The cap counts kept entries, so invalid spares early in the list do not use up
            // slots.
            if (kept.Count >= MaxSpareEntries) break;
            // The holder must still be a part of this blueprint; DecodeSpares does not repeat that
            // check.
            if (string.IsNullOrEmpty(s.HolderPartId) || blueprint.ByInstanceId(s.HolderPartId) == null) continue;
            if (string.IsNullOrEmpty(s.CatalogId) || !ValidSpareSide(s.WidthMetres) || !ValidSpareSide(s.HeightMetres)) continue;
            // Counts below 1 are dropped; large counts are clamped when written.
            if (s.Count < 1) continue;
            kept.Add(s);
        }
        return kept;
    }

    /// <summary>
    /// Accepts finite sizes greater than 0 and up to 1000 metres.
    /// </summary>
    private static bool ValidSpareSide(double meters) => double.IsFinite(meters) && meters > 0 && meters <= 1000.0;

    /// <summary>
    /// Unlike most decode steps, bad spare entries are skipped rather than failing the load. count
    /// defaults to 1 when missing or not an integer, counts below 1 drop the entry, and larger ones
    /// are clamped to MaxSpareCount, so 99 reads as 60.
    /// </summary>
    private static IReadOnlyList<PackedSpare> DecodeSpares(JsonObject root)
    {
        if (root["spares"] is not JsonArray array || array.Count == 0) return Array.Empty<PackedSpare>();
        var kept = new List<PackedSpare>();
        foreach (JsonNode? node in array)
        {
            if (kept.Count >= MaxSpareEntries) break;
            if (node is not JsonObject entry || !TryString(entry, "holder", out string holder) ||
                !TryString(entry, "catalog", out string catalog) || holder.Length == 0 || catalog.Length == 0 ||
                !TryDouble(entry, "w", out double width) || !TryDouble(entry, "h", out double height) ||
                !ValidSpareSide(width) || !ValidSpareSide(height)) continue;
            int count = entry["count"] is JsonValue cv && cv.TryGetValue(out int c) ? c : 1;
            if (count < 1) continue;
            string? variant = entry["variant"] is JsonValue vv && vv.TryGetValue(out string? v) && v.Length > 0 ? v : null;
            kept.Add(new PackedSpare
            {
                HolderPartId = holder, CatalogId = catalog, VariantId = variant,
                WidthMetres = width, HeightMetres = height, Count = Math.Min(count, MaxSpareCount)
            });
        }
        // When every entry was invalid, the shared empty array is returned instead of an empty
        // list.
        return kept.Count == 0 ? Array.Empty<PackedSpare>() : kept;
    }
    /// <summary>
    /// Frames are optional. When present, each needs a non-empty id unique within the array, an
    /// optional angle normalised through FramePose, and offsets within MaxFrameOffsetMetres.
    /// </summary>
    private static List<BlueprintFrame> DecodeFrames(JsonObject root)
    {
        var list = new List<BlueprintFrame>();
        if (root["frames"] is not JsonArray arr) return list;
        var seen = new HashSet<string>();

        for (int i = 0; i < arr.Count; i++)
        {
            JsonObject e = arr[i] as JsonObject ?? throw new BlueprintCodecException("frames entries must be objects.");
            string id = RequiredString(e, "id", "Each frame needs a string `id`.");
            if (id.Length == 0 || !seen.Add(id)) throw new BlueprintCodecException("Frame ids must be non-empty and unique.");
            list.Add(new BlueprintFrame
            {
                Id = id,
                AngleDeg = FramePose.NormalizeDeg(e["angle"] == null ? 0.0 : JsonNumericValidation.GetFiniteBlueprintDouble(e["angle"]!)),
                OffsetXMetres = FrameOffset(e, "x"), OffsetYMetres = FrameOffset(e, "y")
            });
        }

        return list;
    }
    /// <summary>
    /// A missing offset is 0; an x of 150000 throws.
    /// </summary>
    private static double FrameOffset(JsonObject frame, string key)
    {
        double v = frame[key] == null ? 0.0 : JsonNumericValidation.GetFiniteBlueprintDouble(frame[key]!);
        if (Math.Abs(v) > MaxFrameOffsetMetres) throw new BlueprintCodecException("A frame sits impossibly far from the craft.");
        return v;
    }
    /// <summary>
    /// Returns null for an unframed entry. A named frame must be in frameIds or decoding fails.
    /// </summary>
    private static string? FrameOf(JsonObject entry, HashSet<string> frameIds)
    {
        JsonNode? f = entry["frame"];
        if (f == null) return null; //unframed members remain fully supported and encode by omission
        string id = f.GetValue<string>();
        if (frameIds.Contains(id)) return id;
        throw new BlueprintCodecException("Frame `" + id + "` is named but the blueprint does not have it.");
    }
    /// <summary>
    /// Any problem makes this return null, and the blueprint then loads without a reference image.
    /// format must equal "png" ignoring case.
    /// </summary>
    private static BlueprintReferenceImage? DecodeReferenceImage(JsonNode? node)
    {
        if (node is not JsonObject json || !string.Equals(OptionalString(json, "format"), "png", StringComparison.OrdinalIgnoreCase)) return null;
        if (!TryString(json, "data", out string base64) || base64.Length == 0) return null;
        // Reject before the 3/4-of-input allocation implicit in Base64 decoding.
        const long MaxBase64ImageCharacters = ((1024L * 1024L * 64L) + 2L) / 3L * 4L;
        // The cap is the Base64 length of 64 MiB: (67,108,864 + 2) / 3 × 4 = 89,478,488
        // characters. Longer text is refused before decoding, and the decoded byte count is still
        // checked afterwards.
        if (base64.Length > MaxBase64ImageCharacters) return null;
        byte[] bytes;
        // Malformed Base64 yields null instead of an exception.
        try { bytes = Convert.FromBase64String(base64); } catch (FormatException) { return null; }
        if (bytes.Length == 0 || bytes.Length > 1024 * 1024 * 64) return null;
        double scale = OptionalDouble(json, "scale", 1.0);
        double offsetX = OptionalDouble(json, "offsetXCells", 0.0), offsetY = OptionalDouble(json, "offsetYCells", 0.0);
        // Opacity defaults to 0.3 when missing. Scale must be positive and every value finite,
        // with opacity in 0..1, or the image is dropped.
        double opacity = OptionalDouble(json, "opacity", 0.3);
        if (!double.IsFinite(scale) || scale <= 0 || !double.IsFinite(offsetX) || !double.IsFinite(offsetY) ||
            !double.IsFinite(opacity) || opacity is < 0 or > 1) return null;
        return new BlueprintReferenceImage
        {
            PngBytes = bytes,
            Scale = scale,
            OffsetXCells = offsetX,
            OffsetYCells = offsetY,
            Opacity = opacity,
            AboveRocket = OptionalBool(json, "aboveRocket", false),
            RotationDeg = OptionalDouble(json, "rotationDeg", 0.0)
        };
    }

    /// <summary>Quarter-turn CW rotation 0..3. Absent = 0.</summary>
    private static int DecodeRotation(JsonObject entry, string key, string label)
    {
        int rotation = OptionalInt(entry, key, 0);
        if (rotation < 0 || rotation > 3) throw new BlueprintCodecException(label + " must be 0..3.");
        return rotation;
    }

    /// <summary>
    /// Reads a string from key, then from alternateKey when one is given, and otherwise throws with
    /// message. An empty string counts as present here, unlike in OptionalString.
    /// </summary>
    private static string RequiredString(JsonObject entry, string key, string message)
        => RequiredString(entry, key, null, message);

    private static string RequiredString(JsonObject entry, string key, string? alternateKey, string message)
        => TryString(entry, key, out string value) || alternateKey != null && TryString(entry, alternateKey, out value) ? value : throw new BlueprintCodecException(message);

    private static int RequiredInt(JsonObject entry, string key, string message)
        => RequiredInt(entry, key, null, message);

    /// <summary>
    /// Uses the same key-then-alternate order for integers. A fractional number such as 3.5 does
    /// not read as an int, so it throws.
    /// </summary>
    private static int RequiredInt(JsonObject entry, string key, string? alternateKey, string message)
        => TryInt(entry, key, out int value) || alternateKey != null && TryInt(entry, alternateKey, out value) ? value : throw new BlueprintCodecException(message);

    /// <summary>
    /// Reports false and sets result to "" when the key is missing or its value is not a string.
    /// </summary>
    private static bool TryString(JsonObject entry, string key, out string result)
    {
        if (entry[key] is JsonValue v && v.TryGetValue(out string? value))
        {
            result = value;
            return true;
        }

        result = "";
        return false;
    }

    private static long RequiredCell(JsonObject entry, string key, string message)
        => RequiredCell(entry, key, null, message);

    /// <summary>
    /// Reads a long coordinate through JsonCells.TryLong, from key or alternateKey, then requires
    /// GridBlueprint.IsSaneCell. The range error names the entry's JSON path and key.
    /// </summary>
    private static long RequiredCell(JsonObject entry, string key, string? alternateKey, string message)
    {
        if (!TryCell(entry, key, out long value) && (alternateKey == null || !TryCell(entry, alternateKey, out value))) throw new BlueprintCodecException(message);
        if (!GridBlueprint.IsSaneCell(value)) throw new BlueprintCodecException($"{entry.GetPath()}.{key} is farther than 1152921504606846976 cells from the origin.");
        return value;
    }

    private static bool TryCell(JsonObject entry, string key, out long result) => JsonCells.TryLong(entry[key], out result);

    private static bool TryInt(JsonObject entry, string key, out int result)
    {
        if (entry[key] is JsonValue v && v.TryGetValue(out int value))
        {
            result = value;
            return true;
        }
        result = 0;
        return false;
    }

    /// <summary>
    /// Only JSON booleans count; the string "true" or the number 1 falls back to the default.
    /// </summary>
    private static bool OptionalBool(JsonObject entry, string key, bool fallback)
    {
        return entry[key] is JsonValue v && v.TryGetValue(out bool value) ? value : fallback;
    }

    /// <summary>
    /// Only integral numbers count; 2.5 or "2" falls back to the default.
    /// </summary>
    private static int OptionalInt(JsonObject entry, string key, int fallback)
    {
        return entry[key] is JsonValue v && v.TryGetValue(out int value) ? value : fallback;
    }

    /// <summary>
    /// Empty strings are treated as missing and return null.
    /// </summary>
    private static string? OptionalString(JsonObject entry, string key)
    {
        return entry[key] is JsonValue v && v.TryGetValue(out string? value) && value.Length > 0 ? value : null;
    }

    private static double DoubleField(JsonObject entry, string key, double fallback) => OptionalDouble(entry, key, fallback);

    /// <summary>
    /// Tries key, then alternateKey, then the fallback; DecodeSrcRect uses it so u0 or su0, and so
    /// on, are both accepted.
    /// </summary>
    private static double DoubleField(JsonObject entry, string key, string alternateKey, double fallback)
        => TryDouble(entry, key, out double first) ? first :
            TryDouble(entry, alternateKey, out double second) ? second : fallback;

    private static double OptionalDouble(JsonObject entry, string key, double fallback)
    {
        return TryDouble(entry, key, out double value) ? value : fallback;
    }

    /// <summary>
    /// A numeric value counts as present and is passed through FiniteBlueprintDouble. Missing or
    /// non-numeric values report false and leave result at 0.
    /// </summary>
    private static bool TryDouble(JsonObject entry, string key, out double result)
    {
        if (entry[key] is JsonValue v && v.TryGetValue(out double value))
        {
            result = JsonNumericValidation.FiniteBlueprintDouble(value, v);
            return true;
        }
        result = 0.0;
        return false;
    }

    /// Unit sub-rect; degenerate → BlueprintCodecException. Absent keys default to the
    /// full image, which round-trips with omission (the common case costs nothing).
    private static (double U0, double V0, double U1, double V1) DecodeSrcRect(JsonObject entry, string degenerateMessage)
    {
        // Values are clamped before the order test. A u0 of -0.5 and u1 of 1.5 become 0 and 1,
        // while u0 0.8 with u1 0.2 throws.
        double u0 = Clamp01(DoubleField(entry, "u0", "su0", 0.0)), v0 = Clamp01(DoubleField(entry, "v0", "sv0", 0.0));
        double u1 = Clamp01(DoubleField(entry, "u1", "su1", 1.0)), v1 = Clamp01(DoubleField(entry, "v1", "sv1", 1.0));
        if (u0 >= u1 || v0 >= v1) throw new BlueprintCodecException(degenerateMessage);
        return (u0, v0, u1, v1);
    }

    private static double Clamp01(double value) => value < 0 ? 0 : value > 1 ? 1 : value;

    /// <summary>
    /// Inverse of DecodeSrcRect: each corner is clamped, and only corners that differ from 0 and 1
    /// are written, so the full image writes no keys.
    /// </summary>
    private static void EncodeSrcRect(JsonObject o, double u0, double v0, double u1, double v1)
    {
        double cu0 = Clamp01(u0), cv0 = Clamp01(v0), cu1 = Clamp01(u1), cv1 = Clamp01(v1);
        if (cu0 != 0) o["u0"] = AotJson.V(cu0);
        if (cv0 != 0) o["v0"] = AotJson.V(cv0);
        if (cu1 != 1) o["u1"] = AotJson.V(cu1);
        if (cv1 != 1) o["v1"] = AotJson.V(cv1);
    }

    /// <summary>Optional positive decimal metres, capped at 1e13. Omission means “follow
    /// the current catalog default”; explicit values are per-part overrides.</summary>
    private static double? Dimension(JsonObject entry, string key)
    {
        // Any legacy size key on the entry fails decoding, which is why the migration in
        // DecodeRoot has to run before the parts are read.
        foreach (var removed in new[] { "wCells", "hCells", "freeW", "freeH" })
            if (entry.ContainsKey(removed)) throw new BlueprintCodecException("Legacy size fields are not valid in schema 25.");
        if (!entry.ContainsKey(key)) return null;
        var v = entry[key] as JsonValue;
        if (v == null || !v.TryGetValue(out double m) || !double.IsFinite(m) || m <= 0)
            throw new BlueprintCodecException(entry.GetPath() + "." + key + " must be finite and positive.");
        // Values above 1e13 are capped rather than rejected; 1e15 reads as 1e13.
        return Math.Min(m, 1e13);
    }

}
