/*
 * Saves and restores parachute rigging state, keyed by mechanical id, as one JsonObject section.
 * Encode writes each rig's body id, carrier motion, ages, detached flag and up to four canopy
 * states. It clamps scalars into the ranges Decode demands and skips rigs with no canopies or no
 * body id. Decode is strict: any malformed rig, canopy, vector or value throws
 * SavegameCodecException. Rigs are built into a local dictionary that is returned only at the end,
 * so no partial result escapes. ReadVector and Number carry all field validation.
 */
using System;                                                                    // Math.Clamp/Math.Min.
using System.Collections.Generic;                                               // Dictionary.
using System.Text.Json.Nodes;                                                   // AOT/reflection-free save object model.
using GarleZa.Core.Codec;                                                 // AotJson helpers.
using GarleZa.Core.Maths;                                                 // Vec2D persisted by this codec.
using GarleZa.Core.Sim;                                                   // Durable canopy and rigging snapshots.

namespace GarleZa.Persistence;

// Backward-compatible save section. A missing node means an old save with no
// open canopies; unsafe or half-written nodes fail the whole load atomically.
public static class ParachuteRiggingCodec
{
    // One corrupt array count must not allocate unbounded inflation/load entries.
    private const int MaxCanopies = 4;

    // Stable body/mechanical ids keep deploy state without exposing body references.
    public static JsonObject Encode(Dictionary<string, ParachuteRigging> rigs)
    {
        JsonObject root = new();
        foreach ((string mechanicalId, ParachuteRigging rig) in rigs)
        {
            // The fixed inline buffer has four slots; never read an unused canopy.
            int count = Math.Min(rig.Count, MaxCanopies);
            // Rigs that would fail Decode's checks (zero canopies or a blank body id) are left
            // out, so a written rig always passes the count and body checks on load.
            if (count <= 0 || string.IsNullOrWhiteSpace(rig.BodyId)) continue;
            JsonArray canopies = new();
            for (int i = 0; i < count; i++)
            {
                ParachuteCanopyState canopy = rig.Canopies[i];
                // Inflation, load and both compressions are clamped to 0..1, shear to -1..1, and
                // tension, contact and rope to at least 0. These match the ranges Number enforces
                // on load; a tension of -0.2, for example, is saved as 0. Angle and omega are
                // written unchanged.
                AotJson.Add(canopies, new JsonObject
                {
                    ["position"] = Vector(canopy.Offset),
                    ["velocity"] = Vector(canopy.RelativeVelocity),
                    ["tail"] = Vector(canopy.TailOffset),
                    ["tailVelocity"] = Vector(canopy.TailRelativeVelocity),
                    ["angle"] = canopy.Angle,
                    ["omega"] = canopy.AngularVelocity,
                    ["inflation"] = Unit(canopy.Inflation),
                    ["load"] = Unit(canopy.Load),
                    ["shear"] = Math.Clamp(canopy.Shear, -1.0, 1.0),
                    ["tension"] = NonNegative(canopy.Tension),
                    ["contact"] = NonNegative(canopy.ContactSeconds),
                    ["rope"] = NonNegative(canopy.RopeLength),
                    ["compressionLeft"] = Unit(canopy.CompressionLeft),
                    ["compressionRight"] = Unit(canopy.CompressionRight),
                });
            }
            // Age and detachedAge are floored at 0 because Decode rejects negative ages.
            root[mechanicalId] = new JsonObject { ["canopies"] = canopies, ["body"] = rig.BodyId,
                ["carrierPosition"] = Vector(rig.CarrierPosition), ["carrierVelocity"] = Vector(rig.CarrierVelocity),
                ["age"] = NonNegative(rig.Age), ["detachedAge"] = NonNegative(rig.DetachedAge), ["detached"] = rig.Detached };
        }
        return root;
    }

    // Clamp every scalar into its simulator domain.
    private static double Unit(double value) => Math.Clamp(value, 0.0, 1.0);
    /// <summary>
    /// Values of zero or above, however large, are kept as they are.
    /// </summary>
    private static double NonNegative(double value) => value < 0.0 ? 0.0 : value;

    // Decode into a fresh dictionary and return the only successful result.
    public static Dictionary<string, ParachuteRigging> Decode(JsonNode? node)
    {
        Dictionary<string, ParachuteRigging> result = new();
        if (node is null) return result;
        // A section that is present but not an object is rejected rather than ignored.
        if (node is not JsonObject root) throw new SavegameCodecException("Invalid parachute rigging.");
        foreach ((string mechanicalId, JsonNode? rigNode) in root)
        {
            // This check bounds the canopy loop below: an array of 0 or 5 entries fails the load
            // before any canopy is read.
            if (rigNode is not JsonObject rigObj || rigObj["canopies"] is not JsonArray canopies || canopies.Count is < 1 or > MaxCanopies)
                throw new SavegameCodecException("Parachute rigging requires one to four canopies.");
            // Count comes from the array length. Each vector and age goes through ReadVector or
            // Number, which throw on a missing key; only detached may be absent, in which case it
            // defaults to false.
            ParachuteRigging rig = new()
            {
                Count = canopies.Count,
                BodyId = rigObj["body"]?.GetValue<string>(),
                CarrierPosition = ReadVector(rigObj["carrierPosition"]),
                CarrierVelocity = ReadVector(rigObj["carrierVelocity"]),
                Age = Number(rigObj, "age", 0.0, double.MaxValue),
                DetachedAge = Number(rigObj, "detachedAge", 0.0, double.MaxValue),
                Detached = rigObj["detached"]?.GetValue<bool>() ?? false,
            };
            // A missing or blank body id is fatal here; it is the same condition Encode uses to
            // skip a rig.
            if (string.IsNullOrWhiteSpace(rig.BodyId)) throw new SavegameCodecException("Parachute reference body is missing.");
            // canopies.Count is capped to the fixed inline buffer before each span is copied.
            for (int i = 0; i < canopies.Count; i++)
            {
                if (canopies[i] is not JsonObject obj) throw new SavegameCodecException("Invalid canopy state.");
                // The ranges match the clamps Encode applied; angle and omega accept any finite
                // double.
                rig.Canopies[i] = new ParachuteCanopyState
                {
                    Offset = ReadVector(obj["position"]), RelativeVelocity = ReadVector(obj["velocity"]),
                    TailOffset = ReadVector(obj["tail"]), TailRelativeVelocity = ReadVector(obj["tailVelocity"]),
                    Angle = Number(obj, "angle", double.MinValue, double.MaxValue),
                    AngularVelocity = Number(obj, "omega", double.MinValue, double.MaxValue),
                    Inflation = Number(obj, "inflation", 0.0, 1.0), Load = Number(obj, "load", 0.0, 1.0),
                    Shear = Number(obj, "shear", -1.0, 1.0), Tension = Number(obj, "tension", 0.0, double.MaxValue),
                    ContactSeconds = Number(obj, "contact", 0.0, double.MaxValue), RopeLength = Number(obj, "rope", 0.0, double.MaxValue),
                    CompressionLeft = Number(obj, "compressionLeft", 0.0, 1.0),
                    CompressionRight = Number(obj, "compressionRight", 0.0, 1.0),
                };
            }
            // The rig is added only after all its canopies have decoded, so a later throw leaves
            // result incomplete but never returned.
            result.Add(mechanicalId, rig);
        }
        return result;
    }

    // Keep schema key names stable independently of Vec2D property names.
    private static JsonObject Vector(Vec2D value) => new() { ["x"] = value.X, ["y"] = value.Y };
    /// <summary>
    /// Vectors are required: a missing or non-object node throws instead of defaulting to zero.
    /// </summary>
    private static Vec2D ReadVector(JsonNode? node)
    {
        if (node is not JsonObject obj) throw new SavegameCodecException("Missing parachute vector.");
        return new Vec2D(Number(obj, "x", double.MinValue, double.MaxValue), Number(obj, "y", double.MinValue, double.MaxValue));
    }
    // Finite-only validator shared by all scalar canopy fields.
    private static double Number(JsonObject obj, string key, double min = double.MinValue, double max = double.MaxValue)
    {
        // A missing key throws before validation, and GetFiniteSaveDouble supplies the finite
        // number. The min/max test then rejects out-of-range values instead of clamping them, so
        // an inflation of 1.2 fails the load.
        double value = JsonNumericValidation.GetFiniteSaveDouble(obj[key] ?? throw new SavegameCodecException($"Missing parachute value: {key}."));
        if (value < min || value > max) throw new SavegameCodecException($"Invalid parachute value: {key}.");
        return value;
    }
}
