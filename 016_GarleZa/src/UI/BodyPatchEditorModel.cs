using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;
using GarleZa.Core;
using GarleZa.Core.Bodies;
using GarleZa.Core.Codec;

namespace GarleZa.UI;

//one body override, the patch the editor edits field by field, the shipped definition
//beneath it, and the merged effective definition they add up to. Every edit lands in the
//patch as an override value: a field placed back to its shipped value goes away, the rest
//stays exactly as it was, and a block whose fields all drop away goes with it. Pure data,
//no I/O of its own.
internal sealed class BodyPatchEditorModel
{
    public const string OrbitBlock = "orbit", BinaryBlock = "binary";

    //the stored conic block holds the two apsides; the semi-major axis, the
    //eccentricity and the period edit as aliases over them. A store moves an
    //alias to the periapsis path. The period alias reads the block's own
    //revolution time once the apsides give the shape a size.
    public const string OrbitPeriapsisPath = "orbit.periapsis";
    public const string OrbitApoapsisPath = "orbit.apoapsis";
    public const string OrbitSemiMajorAxisPath = OrbitBlock + "." + SemiMajorAxisKey;
    public const string OrbitEccentricityPath = OrbitBlock + "." + EccentricityKey;
    public const string OrbitPeriodPath = OrbitBlock + "." + PeriodKey;
    public const string BinaryPeriapsisPath = "binary.periapsis";
    public const string BinaryApoapsisPath = "binary.apoapsis";
    public const string BinarySemiMajorAxisPath = BinaryBlock + "." + SemiMajorAxisKey;
    public const string BinaryEccentricityPath = BinaryBlock + "." + EccentricityKey;
    public const string BinaryPeriodPath = BinaryBlock + "." + PeriodKey;
    const string SemiMajorAxisKey = "semiMajorAxis", EccentricityKey = "eccentricity", PeriodKey = "period";

    //the sea's waves are carried as written; the reference wave the editor
    //offers is a new harmonic built off the sea's own length and height, each
    //one shorter than the one before it and at a fraction of the sea's height.
    public const string WaveHarmonicsPath = "water.waveHarmonics";
    const double DefaultHarmonicLengthRatio = 0.83, DefaultHarmonicAmplitudeRatio = 0.35;

    public JsonObject Patch { get; }
    public JsonObject BaseJson { get; }
    public bool HasBaseDefinition => BaseJson.Count > 0;

    //the normalized shape of every block the patch has taken away, so turning it
    //back on restores what was edited rather than the shipped default
    readonly Dictionary<string, JsonNode> _disabledOverrides = new();

    public BodyPatchEditorModel(JsonObject? baseJson, JsonObject? patch)
    {
        // Both are copied, so edits never reach the caller's objects; a null becomes an empty
        // object.
        BaseJson = baseJson?.DeepClone() as JsonObject ?? new JsonObject();
        Patch = patch?.DeepClone() as JsonObject ?? new JsonObject();
    }

    //Effective() and Read() are the shared merged-definition readers.
    public JsonObject Effective() => BodyDefCodec.MergeBodyOverride(BaseJson, Patch);
    internal static JsonNode? Read(JsonObject json, string path)
    {
        JsonNode? current = json;
        // A non-object part of the way, a missing key and an explicit JSON null all read as null.
        foreach (var k in path.Split('.')) { current = (current as JsonObject)?[k]; if (current == null) return null; }
        return current;
    }

    //the gravitational parameter of the body a conic block orbits, looked up by
    //the block's name; null when it is not known
    public Func<string, double?>? ConicMu { get; set; }

    //the one split for the conic aliases, both blocks and three keys each,
    //so the stored-path and read decisions stay one decision
    static bool TrySplitAlias(string path, out string block, out string key)
    {
        block = ""; key = "";
        var dot = path.IndexOf('.');
        if (dot < 0) return false;
        block = path[..dot]; key = path[(dot + 1)..];
        // A path without a dot, any other block, or any other key (the apsides themselves
        // included) is not an alias.
        return (block == OrbitBlock || block == BinaryBlock)
               && (key == SemiMajorAxisKey || key == EccentricityKey || key == PeriodKey);
    }

    //the field paths of a conic block
    public static string PeriapsisPathOf(string block) => block + ".periapsis";
    public static string ApoapsisPathOf(string block) => block + ".apoapsis";
    public static string SemiMajorAxisPathOf(string block) => block + "." + SemiMajorAxisKey;
    public static string EccentricityPathOf(string block) => block + "." + EccentricityKey;
    public static string PeriodPathOf(string block) => block + "." + PeriodKey;

    //the path a store speaks through: an alias maps to its block's periapsis path
    public static string StoredPathFor(string path)
        => TrySplitAlias(path, out var block, out _) ? PeriapsisPathOf(block) : path;

    //a block's semi-major axis, computed from its apsides; false when either
    //apsis is missing or not a usable number, or the axis is not a positive
    //finite value
    public bool TrySemiMajorAxis(string block, out double semiMajorAxis)
    {
        semiMajorAxis = 0;
        // The assignment sits inside the condition, so semiMajorAxis stays 0 when the apsides
        // fail. Infinity passes the positive test and is caught by IsFinite.
        return TryReadApsides(block, out var a, out var b)
               && (semiMajorAxis = OrbitShape.SemiMajorAxis(a, b)) > 0
               && double.IsFinite(semiMajorAxis);
    }

    bool TryReadApsides(string block, out double periapsis, out double apoapsis)
    {
        var json = Effective();
        periapsis = 0; apoapsis = 0;
        return TryReadNumber(json, PeriapsisPathOf(block), out periapsis)
               && TryReadNumber(json, ApoapsisPathOf(block), out apoapsis);
    }

    //Read lands on missing (null), on the wrong type, and on a number that is
    //not finite; the conic fields read only a real number
    static bool TryReadNumber(JsonObject json, string path, out double value)
    {
        value = 0;
        return Read(json, path) is JsonValue numeric
               && numeric.TryGetValue<double>(out value) && double.IsFinite(value);
    }

    //the gravitational parameter of the conic's parent; false when it is
    //unknown, not finite or not above zero
    bool TryConicMu(string block, out double mu)
    {
        // No lookup set, or a lookup that gives null, reads as 0 and so counts as unknown.
        var found = ConicMu?.Invoke(block);
        mu = found ?? 0;
        return double.IsFinite(mu) && mu > 0;
    }

    //the period needs the parent's gravitational parameter; without it the
    //other two fields still read out, and the period reads empty
    string OrbitAliasDisplay(string block, string key)
    {
        if (!TryReadApsides(block, out var periapsis, out var apoapsis))
            return "";
        // There is no positivity check here; only the period requires a positive axis.
        var semiMajorAxis = OrbitShape.SemiMajorAxis(periapsis, apoapsis);
        return key switch
        {
            SemiMajorAxisKey => BodyNumberText.Format(semiMajorAxis),
            PeriodKey => TryConicMu(block, out var mu) && semiMajorAxis > 0
                ? BodyNumberText.Format(OrbitShape.Period(semiMajorAxis, mu)) : "",
            _ => OrbitShape.FormatEccentricity(
                OrbitShape.Eccentricity(periapsis, apoapsis)),
        };
    }

    //an empty field removes the whole alias from the patch. Anything else
    //commits; the period needs the parent's gravity.
    string? SetOrbitAliasFromText(string block, string key, string text)
    {
        if (text.Length == 0)
        {
            // Removes both apsides of the block, not just one of them.
            ResetPath(block + "." + key);
            return null;
        }
        if (!BodyNumberText.TryParse(text, out var entered))
            return Loc.T("must be a number");
        // This is read before the switch. When the apsides are unusable, a new axis or period
        // gives a circular orbit with eccentricity 0, while an eccentricity edit is refused.
        var apsidesOk = TryReadApsides(block, out var periapsis, out var apoapsis);
        double semiMajorAxis, eccentricity;
        switch (key)
        {
            case SemiMajorAxisKey:
                if (OrbitShape.ValidateSemiMajorAxis(entered) is { } saIssue) return saIssue;
                semiMajorAxis = entered;
                // Keeps the current shape and rescales it to the entered axis.
                eccentricity = apsidesOk ? OrbitShape.Eccentricity(periapsis, apoapsis) : 0;
                break;
            case PeriodKey:
                if (OrbitShape.ValidatePeriod(entered) is { } period) return period;
                if (!TryConicMu(block, out var mu))
                    return block == OrbitBlock ? Loc.T("pick what it orbits first") : Loc.T("pick both bodies of the pair first");
                semiMajorAxis = OrbitShape.SemiMajorAxisFromPeriod(entered, mu);
                eccentricity = apsidesOk ? OrbitShape.Eccentricity(periapsis, apoapsis) : 0;
                break;
            default:
                if (OrbitShape.ValidateEccentricity(entered) is { } eIssue) return eIssue;
                if (!apsidesOk)
                    return Loc.T("set the semi-major axis first");
                // Keeps the current size and reshapes it to the entered eccentricity.
                semiMajorAxis = OrbitShape.SemiMajorAxis(periapsis, apoapsis);
                eccentricity = entered;
                break;
        }
        // Each apsis commits on its own, so one can fall back to the shipped value while the other
        // stays in the patch.
        CommitValue(PeriapsisPathOf(block), JsonValue.Create(OrbitShape.Periapsis(semiMajorAxis, eccentricity))!);
        CommitValue(ApoapsisPathOf(block), JsonValue.Create(OrbitShape.Apoapsis(semiMajorAxis, eccentricity))!);
        return null;
    }

    //the conic block's one-line readout from its apsides, naming the values the
    //selected input mode does not show. The period clause appears only when that
    //block's parent gravitational parameter is known.
    //`block` defaults to the conic block; a caller for the binary block passes it.
    public string OrbitShapeSummary(OrbitShapeInput shown, string block = OrbitBlock)
    {
        if (!TryReadApsides(block, out var periapsis, out var apoapsis))
            return "";
        var semiMajorAxis = OrbitShape.SemiMajorAxis(periapsis, apoapsis);
        var axisText = Loc.F("Semi-major axis {0}", BodyFieldText.Length(semiMajorAxis));
        var eccentricityText = Loc.F("eccentricity {0}", OrbitShape.FormatEccentricity(OrbitShape.Eccentricity(periapsis, apoapsis)));
        var apsides = block == BinaryBlock
            ? Loc.F("closest {0}, farthest {1}", BodyFieldText.Length(periapsis), BodyFieldText.Length(apoapsis))
            : Loc.F("periapsis {0}, apoapsis {1}", BodyFieldText.Length(periapsis), BodyFieldText.Length(apoapsis));
        var periodClause = TryConicMu(block, out var mu) && semiMajorAxis > 0
            ? Loc.F("period {0}", OrbitShape.FormatPeriod(OrbitShape.Period(semiMajorAxis, mu))) : null;
        // The apsides lead only in the first mode, so that is the one place their first letter is
        // raised; elsewhere they follow the axis text.
        return shown switch
        {
            OrbitShapeInput.SemiMajorAxisEccentricity => periodClause != null ? Loc.F("{0}, {1}", Capitalise(apsides), periodClause) : Capitalise(apsides),
            OrbitShapeInput.PeriodEccentricity => Loc.F("{0}, {1}", axisText, apsides),
            _ => periodClause != null
                ? Loc.F("{0}, {1}, {2}", axisText, eccentricityText, periodClause)
                : Loc.F("{0}, {1}", axisText, eccentricityText),
        };
    }

    static string Capitalise(string text) => text.Length == 0 ? text : char.ToUpperInvariant(text[0]) + text[1..];

    //the effective value of a field as text: a conic alias reads from its
    //block's apsides, and a missing field shows its default where it has one
    public string DisplayValue(string path)
    {
        if (TrySplitAlias(path, out var block, out var key))
            return OrbitAliasDisplay(block, key);
        var json = Effective();
        var node = Read(json, path);
        if (node != null)
            return node is JsonValue v ? FormatValue(v) : node.ToJsonString();
        // These defaults are only shown; nothing is written to the patch for them.
        return path == "atmosphere.buoyancyMultiplier"
            ? BodyNumberText.Format(1d)
            : path == "atmosphere.breathable"
                ? "false"
                : path == "appearance.fogStrength"
                    ? BodyNumberText.Format(1d)
                    : "";
    }

    static string FormatValue(JsonValue v)
    {
        // The first type that reads the value decides which Format overload shows it. Booleans and
        // strings are tried after numbers, and anything else shows as raw JSON.
        if (v.TryGetValue<int>(out var i)) return BodyNumberText.Format(i);
        if (v.TryGetValue<long>(out var l)) return BodyNumberText.Format(l);
        if (v.TryGetValue<double>(out var d)) return BodyNumberText.Format(d);
        if (v.TryGetValue<float>(out var f)) return BodyNumberText.Format(f);
        if (v.TryGetValue<decimal>(out var m)) return BodyNumberText.Format(m);
        if (v.TryGetValue<bool>(out var b)) return b ? "true" : "false";
        return v.TryGetValue<string>(out var s) ? s : v.ToJsonString();
    }

    public bool BlockPresent(string blockKey) => Effective()[blockKey] is JsonObject;
    public bool PathOverridden(string path)
    {
        // An alias counts as overridden when either apsis is in the patch.
        if (TrySplitAlias(path, out var block, out _))
            return PathOverridden(PeriapsisPathOf(block)) || PathOverridden(ApoapsisPathOf(block));
        var parts = path.Split('.'); var o = Patch;
        // A broken chain reads as not overridden. An explicit null counts as overridden, since
        // ContainsKey sees it.
        for (var i = 0; i < parts.Length - 1; i++) { if (o[parts[i]] is not JsonObject c) return false; o = c; }
        return o.ContainsKey(parts[^1]);
    }
    //a conic alias has a base value exactly when the shipped block carries
    //both apsides
    public bool HasBaseValue(string path) => TrySplitAlias(path, out var block, out _)
        ? HasBaseValue(PeriapsisPathOf(block)) && HasBaseValue(ApoapsisPathOf(block))
        : Read(BaseJson, path) != null;
    public JsonNode? EffectiveNode(string path) => Read(Effective(), path)?.DeepClone();

    public void SetNode(string path, JsonNode? value)
    {
        // A null over a field the shipped definition lacks counts as equivalent and removes the
        // override. A null over a shipped field writes an explicit null instead.
        if (NodesEquivalent(Read(BaseJson, path), value)) RemoveFromPatch(path);
        else WriteToPatch(path, value?.DeepClone());
    }
    public void ResetPath(string path)
    {
        if (TrySplitAlias(path, out var block, out _))
        { RemoveFromPatch(PeriapsisPathOf(block)); RemoveFromPatch(ApoapsisPathOf(block)); }
        else
            RemoveFromPatch(path);
    }

    public bool HasWaterMap
    {
        get
        {
            if (EffectiveNode("water.map") is JsonObject) return true;
            // A map counts when it is inline, or when it is named by a non-blank file name.
            return EffectiveNode("water.mapFile") is JsonValue f && f.TryGetValue<string>(out var p) && !string.IsNullOrWhiteSpace(p);
        }
    }

    //a water body carries its picture and its relief in the same file, but the two have
    //different homes: the map is a sidecar of arrays, the picture a field of the body file.
    //So reading the map hangs the effective `water` object off a scratch body first, lets
    //the codec follow the sidecar reference, and hands back the decoded map.
    public JsonObject? ReadWaterMap(Func<string, string> readText, CodecErrors errors)
    {
        // EffectiveNode hands back a copy, so resolving the sidecar never writes into the patch.
        var scratch = new JsonObject { ["water"] = EffectiveNode("water") };
        BodyDefCodec.ResolveSidecarRefs(scratch, readText, "body", errors);
        return scratch["water"]?["map"] as JsonObject;
    }

    //the picture and the mask are one alignment, so once a body has a relief the picture
    //must stay square: the pair then share one canvas, which is what keeps a texel of the
    //painted picture over the same spot as the mask's texel over it
    public string? ValidatePictureCanvas(int width, int height) =>
        HasWaterMap && width != height ? Loc.T("A water-mapped planet needs square base art; keep the same canvas and alignment as its mask.") : null;

    /// <summary>
    /// On a water body the textures are set to explicit nulls, which is the form
    /// ExplicitlyRemovesPicture also recognises as a removal.
    /// </summary>
    public void RemovePicture()
    {
        //a water body must keep its base art, so removing the picture clears its
        //textures and keeps the picture itself in place
        if (HasWaterMap && EffectiveNode("appearance.picture") is JsonObject picture)
        { picture["texture"] = null; picture["surfaceTexture"] = null; SetNode("appearance.picture", picture); return; }
        SetNode("appearance.picture", null);
    }

    //the picture dialog hands appearance back whether or not it had a picture box at
    //all: the effective picture is kept, a shipped picture that was removed stays
    //removed, and a body that never had one stays without it
    public void SetAppearanceKeepingPicture(JsonObject appearance)
    {
        var result = appearance.DeepClone() as JsonObject ?? new JsonObject();
        // An explicit null keeps a shipped picture marked as removed. With no shipped picture the
        // key is dropped, so no picture gets added.
        if (EffectiveNode("appearance.picture") is JsonObject picture) result["picture"] = picture;
        else if (HasBaseValue("appearance.picture")) result["picture"] = null;
        else result.Remove("picture");
        SetNode("appearance", result);
    }
    /// <summary>
    /// Two forms count as removal: an explicit null picture, or a picture whose texture is an
    /// explicit null.
    /// </summary>
    public static bool ExplicitlyRemovesPicture(JsonObject patch)
        => patch?["appearance"] is JsonObject a && a.ContainsKey("picture")
           && (a["picture"] == null || (a["picture"] is JsonObject pic && pic.ContainsKey("texture") && pic["texture"] == null));

    public string? SetFromText(string path, string text, BodyFieldKind kind)
    {
        // Trimmed for every kind, so a blank field counts as empty and removes its override,
        // letting the shipped value show through.
        text = text.Trim();
        if (TrySplitAlias(path, out var block, out var key))
            return SetOrbitAliasFromText(block, key, text);
        JsonNode node;
        switch (kind)
        {
            case BodyFieldKind.Number:
                if (text.Length == 0) { RemoveFromPatch(path); return null; }
                if (!BodyNumberText.TryParse(text, out var entered)) return Loc.T("must be a number");
                //the single-field bounds: a value out of range never lands
                //in the patch at all
                if (BodyFieldRanges.Check(path, entered) is { } issue) return issue;
                node = JsonValue.Create(entered)!; break;
            case BodyFieldKind.Integer:
                if (text.Length == 0) { RemoveFromPatch(path); return null; }
                if (!BodyNumberText.TryParseInteger(text, out var count)) return Loc.T("must be a whole number");
                node = JsonValue.Create(count)!; break;
            case BodyFieldKind.HexColor:
                if (text.Length == 0) { RemoveFromPatch(path); return null; }
                if (!BodyHexColor.TryParse(text, out var argb)) return Loc.T("must be a color like #RRGGBB, or #RRGGBBAA with opacity");
                // Stored as the text Format gives back, so any two inputs that parse to the same
                // colour store the same text.
                node = JsonValue.Create(BodyHexColor.Format(argb))!; break;
            case BodyFieldKind.Toggle:
                // Toggle has no empty case, so blank text is refused rather than reset.
                if (!bool.TryParse(text, out var enabled)) return Loc.T("must be true or false");
                node = JsonValue.Create(enabled)!; break;
            default:
                if (text.Length == 0) { RemoveFromPatch(path); return null; }
                node = JsonValue.Create(text)!; break;
        }
        CommitValue(path, node);
        return null;
    }

    void CommitValue(string path, JsonNode value)
    {
        var baseValue = Read(BaseJson, path);
        if (baseValue != null && NodesEquivalent(baseValue, value)) RemoveFromPatch(path);
        else WriteToPatch(path, value);
    }

    /// <summary>
    /// Numbers compare by decimal value as well as by JSON text, so 2.5 and 2.50, or 1 and 1.0,
    /// count as the shipped value and drop out of the patch. A string's ToJsonString keeps its
    /// quotes, so strings never parse here and match only exactly.
    /// </summary>
    static bool NodesEquivalent(JsonNode? left, JsonNode? right) => JsonNode.DeepEquals(left, right) || (left is JsonValue lv && right is JsonValue rv
        && decimal.TryParse(lv.ToJsonString(), global::System.Globalization.NumberStyles.Float, global::System.Globalization.CultureInfo.InvariantCulture, out var a)
        && decimal.TryParse(rv.ToJsonString(), global::System.Globalization.NumberStyles.Float, global::System.Globalization.CultureInfo.InvariantCulture, out var b) && a == b);

    /// <summary>
    /// Written straight in, and never dropped when it matches the shipped id.
    /// </summary>
    public void SetId(string id) => Patch["id"] = JsonValue.Create(id);

    public void SetBlockEnabled(string blockKey, bool enabled, JsonObject? defaultsWhenNew = null)
        => SetOptionalBlockEnabled(blockKey, enabled, defaultsWhenNew);

    /// <summary>
    /// Re-enabling restores the saved override through SetNode, so a saved shape equal to the
    /// shipped block drops out again. Otherwise a shipped block is unmasked. A patch object already
    /// there is left alone. defaultsWhenNew is used only when nothing is shipped, saved or present.
    /// </summary>
    public void SetOptionalBlockEnabled(string path, bool enabled, JsonObject? defaultsWhenNew = null)
    {
        if (!enabled)
        {
            // Read treats an explicit null like a missing key, so disabling a block that is
            // already disabled keeps the saved override instead of overwriting it.
            if (Read(Patch, path) is { } overrideNode)
                _disabledOverrides[path] = overrideNode.DeepClone();
            // A shipped block is masked with an explicit null, while a block only the patch added
            // is simply dropped.
            if (Read(BaseJson, path) is JsonObject)
                WriteToPatch(path, null);
            else
                RemoveFromPatch(path);
        }
        else if (_disabledOverrides.Remove(path, out var savedOverride))
            SetNode(path, savedOverride);
        else if (Read(BaseJson, path) is JsonObject)
            RemoveFromPatch(path);
        else if (Read(Patch, path) is not JsonObject)
            WriteToPatch(path, defaultsWhenNew?.DeepClone() ?? new JsonObject());
    }

    void WriteToPatch(string path, JsonNode? value)
    {
        var parts = path.Split('.'); var o = Patch;
        for (var i = 0; i < parts.Length - 1; i++)
        {
            // A scalar sitting where an intermediate object is needed is replaced by a new object.
            if (o[parts[i]] is not JsonObject c) { c = new JsonObject(); o[parts[i]] = c; }
            o = c;
        }
        o[parts[^1]] = value;
    }
    void RemoveFromPatch(string path)
    {
        var parts = path.Split('.'); var o = Patch; var pruned = new List<(JsonObject parent, string key)>();
        // When a parent along the path is missing there is nothing to remove, and no pruning
        // happens.
        for (var i = 0; i < parts.Length - 1; i++) { if (o[parts[i]] is not JsonObject c) return; pruned.Add((o, parts[i])); o = c; }
        o.Remove(parts[^1]);
        // Empty parents are pruned from the innermost outward, stopping at the first one that
        // still holds a field. Removing "water.map.x" when x is map's only field drops map, and
        // then drops water only if that leaves it empty.
        for (var i = pruned.Count - 1; i >= 0; i--)
        {
            var (parent, key) = pruned[i];
            if (parent[key] is JsonObject { Count: 0 }) parent.Remove(key); else break;
        }
    }
    //the merged definition must still be one the codec accepts; its problems
    //land in the given error set
    public BodyDef Validate(CodecErrors errors) => BodyDefCodec.TryFromJson(Effective(), "bodies[]", errors);

    //one more harmonic for the sea the body already carries, built from the sea's
    //own length and height rather than a blank row. Returned shaped, not committed.
    //The period is the deep-water period for that length at the body's surface gravity.
    public JsonObject DefaultWaveHarmonic(int index)
    {
        var json = Effective();
        var water = json["water"] as JsonObject;
        var length = ReadPositive(water?["waveLengthMetres"], 5d);
        var height = ReadPositive(water?["waveAmplitudeMetres"], 0.075d);
        // Zero when the body gives no positive surface gravity.
        var surfaceGravity = ReadPositive(json["surfaceGravity"], 0d);
        // Each index shortens the wave once more. For a 5 m sea, index 0 gives 4.15 m, and index 1
        // gives 5 × 0.6889, which rounds to 3.44 m.
        var lengthRatio = System.Math.Pow(DefaultHarmonicLengthRatio, index + 1);
        // Never shorter than 0.01 m, and rounded to centimetres.
        var newLength = System.Math.Round(System.Math.Max(length * lengthRatio, 0.01), 2);
        var newPeriod = WaveComponent.DeepWaterPeriodSeconds(newLength, surfaceGravity);
        // The amplitude ratio is the same for every index, so a 0.075 m sea gives 0.02625, rounded
        // to 0.026 m. A period below 0.01 s, or NaN, falls back to 2π seconds. Phases spread by
        // index: 0.37, then 0.74, then 0.11.
        return new JsonObject
        {
            ["amplitudeMetres"] = System.Math.Round(height * DefaultHarmonicAmplitudeRatio, 3),
            ["lengthMetres"] = newLength,
            ["periodSeconds"] = System.Math.Round(newPeriod >= 0.01 ? newPeriod : System.Math.Tau, 2),
            ["phase"] = System.Math.Round(((index + 1) * 0.37) % 1.0, 2),
        };
    }

    //the highest crest the sea can make once its harmonics are in, the steepest
    //slope at its mean level and its shortest wave. A body whose sea has no wave
    //height reads as no summary at all.
    public static string? WaveSummary(BodyDef? definition)
    {
        // No definition, no water, or a wave height of zero or less gives null.
        if (definition?.Water is not { WaveAmplitudeMetres: > 0 } w) return null;
        // A scratch sea used for the figures only; the colours and sea level play no part. A
        // missing length or period takes 16 m or 2π s.
        var model = new Water
        {
            SeaLevel = 0,
            SurfaceColor = 0,
            DeepColor = 0,
            WaveAmplitudeMetres = w.WaveAmplitudeMetres,
            WaveLengthMetres = w.WaveLengthMetres > 0 ? w.WaveLengthMetres : 16d,
            WavePeriodSeconds = w.WavePeriodSeconds > 0 ? w.WavePeriodSeconds : System.Math.Tau,
            WaveHarmonics = w.WaveHarmonics ?? System.Array.Empty<WaveComponent>(),
        };
        var slopeRadians = 0d;
        for (var i = 0; i < model.WaveCount; i++)
        {
            var c = model.WaveAt(i);
            // Each wave adds its slope times 2π over its length. The sum is the case where every
            // wave's slope lines up, and Atan turns it into the angle reported below.
            slopeRadians += c.SlopeMetres * System.Math.Tau / c.LengthMetres;
        }
        return Loc.F("Highest possible crest {0:0.###} m above mean sea. Steepest slope {1:0.0}°. Shortest wave {2:0.##} m.",
            model.WaveEnvelopeMetres, System.Math.Atan(slopeRadians) * 180d / System.Math.PI,
            model.ShortestWaveLengthMetres);
    }

    //a positive finite number read from the node, or the fallback
    internal static double ReadPositive(JsonNode? node, double fallback)
        => node is JsonValue v && v.TryGetValue<double>(out var d) && double.IsFinite(d) && d > 0 ? d : fallback;
}

//the one encoding a colour field reads through: a hash colour is the six digits of
//rgb, or eight when its last two digits give the opacity
internal static class BodyHexColor
{
    /// <summary>
    /// Bare digits get a leading '#', so "ff8800" and "#ff8800" parse alike.
    /// </summary>
    public static bool TryParse(string text, out uint argb)
        => global::GarleZa.Core.Codec.ColorHex.TryParse(
            (text = text.Trim()).StartsWith('#') ? text : "#" + text, out argb);

    /// <summary>
    /// Counts digits without the '#', so "#RRGGBB" gives 6.
    /// </summary>
    public static int Digits(string text) => (text = text.Trim()).StartsWith('#') ? text.Length - 1 : text.Length;
    public static string Format(uint argb) => global::GarleZa.Core.Codec.ColorHex.Format(argb);
}
