using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Nodes;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Sim;

namespace GarleZa.Persistence;

/// <summary>
/// v1 save-file codecs: a world save to/from the document model, and loose vessel documents
/// to/from snapshots. Decoders read known fields and ignore anything else in the same object.
/// </summary>
public static partial class SavegameCodec
{
    // ---- primitive object-building helpers ------------------------------------------------

    private static void WriteIds<TSink>(TSink s, string key, List<string> ids) where TSink: IJsonSink
    {
        s.StartArray(key);
        foreach (string id in ids)
            s.Value(null, id);
        s.EndArray();
    }

    private static void WriteDoubleMap<TSink>(TSink s, string key, Dictionary<string, double> map) where TSink: IJsonSink
    {
        s.StartObject(key);
        foreach ((string id, double v) in map)
            s.Value(id, v);
        s.EndObject();
    }

    private static void WritePair<TSink>(TSink s, string key, double x, double y) where TSink: IJsonSink
    {
        // The pair is positional, with x first and y second.
        s.StartArray(key);
        s.Value(null, x);
        s.Value(null, y);
        s.EndArray();
    }

    /// <summary>
    /// Null or empty lines don't count, so a log of blank lines gives false.
    /// </summary>
    private static bool AnyLoggedLine(List<FlightLogLineSnapshot> log)
    {
        foreach (FlightLogLineSnapshot l in log)
            if (!string.IsNullOrEmpty(l.Text))
                return true;
        return false;
    }

    // A temperature counts as non-ambient when it is more than 0.05 K away from 290 K.
    private static bool IsNonAmbient(double kelvin) => Math.Abs(kelvin - 290.0) > 0.05;

    /// <summary>
    /// With the 0.05 K margin, 290.04 K counts as ambient and 290.06 K does not. An empty map
    /// returns false.
    /// </summary>
    private static bool AnyNonAmbient(Dictionary<string, double> temperatures)
    {
        foreach ((_, double v) in temperatures)
            if (IsNonAmbient(v))
                return true;

        return false;
    }

    /// <summary>
    /// Clamped to 0..1, then rounded to six places: 1.7 is written as 1, and 0.0000004 is written
    /// as 0.
    /// </summary>
    private static double WrittenScorchIntensity(PartScorchState scorch) =>
        Math.Round(Math.Clamp(scorch.Intensity, 0, 1), 6);

    /// <summary>
    /// Tests the value as written, so a section is kept only when at least one written intensity is
    /// above zero.
    /// </summary>
    private static bool AnyWrittenScorch(Dictionary<string, PartScorchState> scorch)
    {
        foreach ((_, PartScorchState state) in scorch)
            if (WrittenScorchIntensity(state) > 0)
                return true;

        return false;
    }

    // True when some recorded anchor has both a part and a kind.
    private static bool AnyWrittenAnchor(List<GrabberAnchorSnapshot> anchors)
    {
        foreach (GrabberAnchorSnapshot a in anchors)
            if (a.PartInstanceId != null && a.Kind != null)
                return true;

        return false;
    }

    private static bool AnyOwner(Dictionary<string, string> owners)
    {
        foreach ((_, string? target) in owners)
            if (target != null)
                return true;

        return false;
    }

    // Writes only the claims that have an owner; unowned claims are left out.
    private static void WriteOwners<TSink>(TSink s, string key, Dictionary<string, string> owners)
        where TSink: IJsonSink
    {
        // The object is written even when no entry has an owner, leaving it empty.
        s.StartObject(key);
        foreach ((string claimant, string? target) in owners)
            if (target != null)
                s.Value(claimant, target);
        s.EndObject();
    }

    private static bool AnyDecodableRock(List<RockSample> samples)
    {
        foreach (RockSample rock in samples)
            if (IsDecodableRock(rock))
                return true;

        return false;
    }

    /// <summary>
    /// Only decodable samples count, so empty lists or lists of undecodable rocks give false.
    /// </summary>
    private static bool AnyStoredRock(Dictionary<string, List<RockSample>> storedRocks)
    {
        foreach ((_, List<RockSample> samples) in storedRocks)
            if (AnyDecodableRock(samples))
                return true;

        return false;
    }

    // ---- vessel schema + section mapping ---------------------------------------------------

    /// <summary>
    /// Decode a vessel object — its schema valid whether embedded in a save or loose on disk.
    /// </summary>
    public static VesselSnapshot DecodeVessel(JsonObject e) => DecodeVessel(e, null);

    // The vessel's nested blueprint, decoded — or, when sharedBlueprints is provided, the already
    // decoded instance of one whose serialized JSON is identical.
    private static GridBlueprint DecodeVesselBlueprint(JsonObject e, JsonObject bpNode,
        IReadOnlyList<string>? images, Dictionary<string, GridBlueprint>? sharedBlueprints)
    {
        // A vessel carrying a "structure" section always gets its own blueprint instance.
        if (sharedBlueprints is null || e["structure"] != null) return BlueprintCodec.DecodeNested(bpNode, true, images);

        // The key is the node's serialized text, so vessels share an instance only when their
        // blueprint JSON matches exactly; a different property order gives a separate instance.
        string key = bpNode.ToJsonString();
        if (sharedBlueprints.TryGetValue(key, out GridBlueprint? shared)) return shared;

        GridBlueprint bp = BlueprintCodec.DecodeNested(bpNode, true, images);
        // The blueprint is stored only after a successful decode, so a throwing decode adds
        // nothing and later vessels with identical JSON reuse this instance.
        sharedBlueprints.Add(key, bp);
        return bp;
    }

    internal static VesselSnapshot DecodeVessel(JsonObject e, IReadOnlyList<string>? images) =>
        DecodeVessel(e, images, null, null);
}
