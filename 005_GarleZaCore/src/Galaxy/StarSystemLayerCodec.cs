/*
 * Converts star system layer JSON to and from StarSystemLayer, and also reads and writes start
 * locations and galactic placements. Readers compare each object's keys with a fixed key set,
 * check values against numeric ranges and add every problem to the caller's CodecErrors instead of
 * stopping, so one pass can report many faults. Most invalid fields come back as null or are left
 * out while parsing goes on. ToJson and StartToJson write only the fields that are set, using the
 * same key names the readers accept.
 */
using GarleZa.Core.Codec;
using GarleZa.Core.Maths;
using System.Text.Json.Nodes;

namespace GarleZa.Core.Galaxy;

/// <summary>Codec for star system layers. Strict: only finite, bounded values come through.</summary>
public static class StarSystemLayerCodec
{
    /// <summary>Largest distance accepted from Sol.</summary>
    public const double MaximumPlacementLightYears = 1.0e13;

    /// <summary>Most bodies one system may carry before an error is reported.</summary>
    public const int MaximumBodiesPerSystem = 128;

    /// <summary>
    /// Allowed top-level layer keys, compared case-sensitively; any other key is reported but does
    /// not stop parsing.
    /// </summary>
    static readonly HashSet<string> LayerKeys = new(StringComparer.Ordinal)
    { "system", "name", "star", "placement", "replaceBodies", "frozenBodies", "bodies", "removedBodyIds", "baseGeneration", "seed" };

    static readonly HashSet<string> StarKeys = new(StringComparer.Ordinal)
    { "spectralType", "temperatureK", "radiusSolar", "massSolar", "luminositySolar", "soiLightYears" };

    static readonly HashSet<string> PlacementKeys = new(StringComparer.Ordinal)
    { "galacticLongitudeDeg", "galacticLatitudeDeg", "rightAscensionDeg", "declinationDeg", "distanceLightYears", "xLightYears", "yLightYears" };

    static readonly HashSet<string> StartKeys = new(StringComparer.Ordinal)
    { "system", "body", "structure" };

    /// <summary>
    /// Returns null only when 'system' is missing or blank; every other fault is added to errors
    /// and a layer is still built, so callers must check errors to tell a valid layer from a
    /// partial one.
    /// </summary>
    public static StarSystemLayer? TryFromJson(JsonObject json, string sourceId, string path, CodecErrors errors)
    {
        foreach (var (key, _) in json)
            if (!LayerKeys.Contains(key))
                errors.Add(Loc.F("{0}: unknown field '{1}'", path, key));

        var systemId = (json["system"] as JsonValue)?.ToString();
        if (string.IsNullOrWhiteSpace(systemId))
        {
            errors.Add(Loc.F("{0}: 'system' must name a star system id", path));
            return null;
        }
        // An absent name or a JSON null gives null with no error; a present but empty or
        // non-string name also gives null, through Error, but records a message.
        var name = json["name"] is null ? null
            : json["name"] is JsonValue nv && nv.TryGetValue<string>(out var n) && n.Trim().Length > 0
            ? n.Trim() : Error<string>(errors, Loc.F("{0}/name must be a non-empty string", path));

        // On a failed TryGetValue the out variable is reset to false, so a malformed replaceBodies
        // acts as false.
        var replace = false;
        if (json["replaceBodies"] is { } rb)
            if (rb is not JsonValue rbv || !rbv.TryGetValue<bool>(out replace))
                errors.Add(Loc.F("{0}/replaceBodies must be a boolean", path));

        // An absent 'bodies' becomes an empty list, while an absent 'frozenBodies' stays null, so
        // ToJson can still tell an empty frozen list from none.
        var bodies = ReadBodies(json, "bodies", path, errors) ?? [];
        var frozen = ReadBodies(json, "frozenBodies", path, errors);
        // The conflict is only reported; the frozen list is still kept in the returned layer.
        if (frozen is not null && (replace || json["placement"] is not null))
            errors.Add(Loc.F("{0}/frozenBodies cannot be combined with replaceBodies or placement", path));

        var removed = new List<string>();
        if (json["removedBodyIds"] is { } ri)
        {
            // Bad entries are reported one by one and skipped, valid ones are kept, and duplicate
            // ids are not removed.
            if (ri is not JsonArray ra) errors.Add(Loc.F("{0}/removedBodyIds must be an array", path));
            else foreach (var e in ra)
                    if (e is JsonValue v && v.TryGetValue<string>(out var id) && id.Length > 0) removed.Add(id);
                    else errors.Add(Loc.F("{0}/removedBodyIds must hold local body ids", path));
        }

        int? baseGeneration = null;
        if (json["baseGeneration"] is { } bg)
            if (bg is JsonValue bv && bv.TryGetValue<int>(out var g) && g > 0) baseGeneration = g;
            else errors.Add(Loc.F("{0}/baseGeneration must be a positive integer", path));
        // Only values that fit in a non-negative long are read, so a parsed seed is always below
        // 2^63.
        ulong? seed = null;
        if (json["seed"] is { } sd)
            if (sd is JsonValue sv && sv.TryGetValue<long>(out var s) && s >= 0) seed = (ulong)s;
            else errors.Add(Loc.F("{0}/seed must be a whole number from 0", path));

        return new StarSystemLayer
        {
            SystemId = systemId.Trim(),
            SourceId = sourceId,
            Name = name,
            Seed = seed,
            Star = ReadStar(json["star"], path + "/star", errors),
            Placement = ReadPlacement(json["placement"], path + "/placement", errors),
            ReplaceBodies = replace,
            FrozenBodies = frozen,
            Bodies = bodies,
            RemovedBodyIds = removed,
            BaseGeneration = baseGeneration
        };
    }

    /// <summary>
    /// The result round-trips through TryFromJson for layers that TryFromJson produced.
    /// </summary>
    public static JsonObject ToJson(StarSystemLayer layer)
    {
        var obj = new JsonObject { ["system"] = layer.SystemId };
        if (layer.Name is not null) obj["name"] = layer.Name;
        // The mask clears the top bit so the value fits a long: a seed of 2^63 + 5 is written as
        // 5. Seeds read by TryFromJson are already below 2^63 and come back unchanged.
        if (layer.Seed is { } sd) obj["seed"] = (long)(sd & (ulong)long.MaxValue);
        if (layer.Star is { IsEmpty: false } star)
        {
            var so = new JsonObject();
            if (star.SpectralType is not null) so["spectralType"] = star.SpectralType;
            if (star.TemperatureK is { } t) so["temperatureK"] = t;
            if (star.RadiusSolar is { } r) so["radiusSolar"] = r;
            if (star.MassSolar is { } m) so["massSolar"] = m;
            if (star.LuminositySolar is { } l) so["luminositySolar"] = l;
            if (star.SoiLightYears is { } soi) so["soiLightYears"] = soi;
            obj["star"] = so;
        }
        if (layer.Placement is { } pl)
            obj["placement"] = new JsonObject { ["xLightYears"] = pl.PositionLightYears.X, ["yLightYears"] = pl.PositionLightYears.Y, ["distanceLightYears"] = pl.DistanceLightYears };
        if (layer.ReplaceBodies) obj["replaceBodies"] = true;
        if (layer.FrozenBodies is { } fz) obj["frozenBodies"] = BodiesToJson(fz);
        if (layer.Bodies.Count > 0) obj["bodies"] = BodiesToJson(layer.Bodies);
        if (layer.RemovedBodyIds.Count > 0)
        {
            var ra = new JsonArray();
            foreach (var id in layer.RemovedBodyIds) AotJson.Add(ra, id);
            obj["removedBodyIds"] = ra;
        }
        if (layer.BaseGeneration is { } g) obj["baseGeneration"] = g;
        return obj;
    }

    /// <summary>
    /// Returns null when the key is absent, or when it holds a JSON null. A non-array gives an
    /// empty list plus an error. Going over MaximumBodiesPerSystem is reported but every object is
    /// still kept.
    /// </summary>
    static List<JsonObject>? ReadBodies(JsonObject json, string key, string path, CodecErrors errors)
    {
        if (json[key] is not { } node) return null;
        var list = new List<JsonObject>();
        if (node is not JsonArray arr)
        {
            errors.Add(Loc.F("{0}/{1} must be an array", path, key));
            return list;
        }
        if (arr.Count > MaximumBodiesPerSystem)
            errors.Add(Loc.F("{0}/{1} holds {2} bodies; the limit is {3}", path, key, arr.Count, MaximumBodiesPerSystem));
        for (var i = 0; i < arr.Count; i++)
            if (arr[i] is JsonObject b) list.Add(b.DeepClone().AsObject());
            else errors.Add(Loc.F("{0}/{1}[{2}] must be an object", path, key, i));
        return list;
    }

    static JsonArray BodiesToJson(IReadOnlyList<JsonObject> bodies)
    {
        var arr = new JsonArray();
        // Cloning again lets the layer's own body objects stay unparented, so ToJson can be called
        // more than once.
        foreach (var b in bodies) arr.Add(b.DeepClone());
        return arr;
    }

    /// <summary>
    /// A null node means no start was given and adds no error. Messages here carry no path prefix
    /// because start sits at a fixed place.
    /// </summary>
    public static StartLocation? TryReadStart(JsonNode? node, string sourceId, CodecErrors errors)
    {
        if (node is null) return null;
        if (node is not JsonObject json)
        {
            errors.Add(Loc.T("start must be an object"));
            return null;
        }
        foreach (var (key, _) in json)
            if (!StartKeys.Contains(key)) errors.Add(Loc.F("start: unknown field '{0}'", key));

        var system = (json["system"] as JsonValue)?.ToString()?.Trim();
        var body = (json["body"] as JsonValue)?.ToString()?.Trim();
        var structure = (json["structure"] as JsonValue)?.ToString()?.Trim();
        if (string.IsNullOrEmpty(system) || string.IsNullOrEmpty(body))
        {
            errors.Add(Loc.T("start needs a 'system' and a 'body'"));
            return null;
        }
        // A blank structure id is stored as null, so StartToJson omits it.
        return new StartLocation { SystemId = system, BodyId = body, StructureId = string.IsNullOrEmpty(structure) ? null : structure, SourceId = sourceId };
    }

    public static JsonObject StartToJson(StartLocation start)
    {
        var obj = new JsonObject { ["system"] = start.SystemId, ["body"] = start.BodyId };
        if (start.StructureId is not null) obj["structure"] = start.StructureId;
        return obj;
    }

    static StellarOverride? ReadStar(JsonNode? node, string path, CodecErrors errors)
    {
        if (node is null) return null;
        if (node is not JsonObject json)
        {
            errors.Add(Loc.F("{0} must be an object", path));
            return null;
        }
        foreach (var (key, _) in json)
            if (!StarKeys.Contains(key)) errors.Add(Loc.F("{0}: unknown field '{1}'", path, key));

        string? spectral = null;
        if (json["spectralType"] is { } sn)
            if (sn is JsonValue sv && sv.TryGetValue<string>(out var s) && s.Trim().Length is > 0 and <= 24) spectral = s.Trim();
            else errors.Add(Loc.F("{0}/spectralType must be a short text like G2V", path));

        // Each numeric field is null when absent and also when out of range, in which case an
        // error is added.
        return new StellarOverride
        {
            SpectralType = spectral,
            TemperatureK = Positive(json, "temperatureK", TemperatureRangeK.Min, TemperatureRangeK.Max, path, errors),
            RadiusSolar = Positive(json, "radiusSolar", RadiusRangeSolar.Min, RadiusRangeSolar.Max, path, errors),
            MassSolar = Positive(json, "massSolar", MassRangeSolar.Min, MassRangeSolar.Max, path, errors),
            LuminositySolar = Positive(json, "luminositySolar", LuminosityRangeSolar.Min, LuminosityRangeSolar.Max, path, errors),
            SoiLightYears = Positive(json, "soiLightYears", SoiRangeLightYears.Min, SoiRangeLightYears.Max, path, errors)
        };
    }

    public static GalacticPlacement? TryReadPlacement(JsonNode? node, string path, CodecErrors errors)
        => ReadPlacement(node, path, errors);

    static GalacticPlacement? ReadPlacement(JsonNode? node, string path, CodecErrors errors)
    {
        if (node is null) return null;
        if (node is not JsonObject json)
        {
            errors.Add(Loc.F("{0} must be an object", path));
            return null;
        }
        foreach (var (key, _) in json)
            if (!PlacementKeys.Contains(key)) errors.Add(Loc.F("{0}: unknown field '{1}'", path, key));

        var x = Number(json, "xLightYears");
        var y = Number(json, "yLightYears");
        // If either coordinate is present the Cartesian form is chosen and any angle or distance
        // fields are ignored.
        if (x is not null || y is not null)
        {
            if (x is null || y is null || !double.IsFinite(x.Value) || !double.IsFinite(y.Value))
            {
                errors.Add(Loc.F("{0} needs both xLightYears and yLightYears", path));
                return null;
            }
            var position = new Vec2D(x.Value, y.Value);
            var length = position.Length;
            // The origin is rejected. Example: x = 3, y = 4 gives a length of 5, which is
            // accepted, and 5 becomes the stored distance.
            if (length is <= 0 or > MaximumPlacementLightYears)
            {
                errors.Add(Loc.F("{0} must lie between 0 and {1:0.#e0} light-years from Sol", path, MaximumPlacementLightYears));
                return null;
            }
            return new GalacticPlacement { PositionLightYears = position, DistanceLightYears = length };
        }

        var distanceLy = Positive(json, "distanceLightYears", 0.001, MaximumPlacementLightYears, path, errors);
        // A missing distance adds one error. A present but out-of-range distance adds two, the
        // range message from Positive and this one.
        if (distanceLy is not { } distance) { errors.Add(Loc.F("{0} needs distanceLightYears", path)); return null; }
        var longitude = Number(json, "galacticLongitudeDeg");
        var latitude = Number(json, "galacticLatitudeDeg");
        var rightAscension = Number(json, "rightAscensionDeg");
        var declination = Number(json, "declinationDeg");

        // Galactic longitude takes precedence over right ascension and declination, and a missing
        // latitude counts as 0. The angles are not range-checked here.
        if (longitude is { } l)
            return new GalacticPlacement { PositionLightYears = GalacticProjection.FromGalactic(l, latitude ?? 0, distance), DistanceLightYears = distance };
        if (rightAscension is { } ra && declination is { } dec)
            return new GalacticPlacement { PositionLightYears = GalacticProjection.FromEquatorial(ra, dec, distance), DistanceLightYears = distance };

        errors.Add(Loc.F("{0} needs galacticLongitudeDeg (and latitude) or rightAscensionDeg and declinationDeg, or xLightYears and yLightYears", path));
        return null;
    }

    /// <summary>
    /// Returns null for absent, null, string or boolean values, so callers cannot tell a missing
    /// key from a non-numeric one. Double is tried first, with long and int as fallbacks.
    /// </summary>
    static double? Number(JsonObject json, string key)
    {
        if (json[key] is not JsonValue v) return null;
        if (v.TryGetValue<double>(out var d)) return d;
        if (v.TryGetValue<long>(out var l)) return l;
        if (v.TryGetValue<int>(out var i)) return i;
        return null;
    }

    /// <summary>
    /// Despite the name, the bounds come from the caller and are inclusive. A present key that is
    /// not numeric, or not finite, gets the same range message.
    /// </summary>
    static double? Positive(JsonObject json, string key, double min, double max, string path, CodecErrors errors)
    {
        if (json[key] is null) return null;
        var d = Number(json, key);
        if (d is { } v && double.IsFinite(v) && v >= min && v <= max) return v;
        errors.Add(Loc.F("{0}/{1} must be a number from {2:G3} to {3:G3}", path, key, min, max));
        return null;
    }

    /// <summary>
    /// Lets an error be recorded inside a conditional expression that must yield a null reference.
    /// </summary>
    static T? Error<T>(CodecErrors errors, string message) where T : class { errors.Add(message); return null; }

    /// <summary>
    /// These fields are initialized after the key sets, but they are read only inside methods, so
    /// their position does not affect initialization.
    /// </summary>
    public static readonly (double Min, double Max) TemperatureRangeK = (200, 1_000_000);
    public static readonly (double Min, double Max) RadiusRangeSolar = (1e-6, 3000);
    public static readonly (double Min, double Max) MassRangeSolar = (0.005, 1.0e11);
    public static readonly (double Min, double Max) LuminosityRangeSolar = (1e-9, 1e8);
    public static readonly (double Min, double Max) SoiRangeLightYears = (StellarSoiBoundary.MinimumRadiusLightYears, 10);
}
