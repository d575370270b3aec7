/*
 * Reads, checks and builds nebula definitions from a JSON catalogue embedded in the assembly.
 * Parse checks the root object and walks the "nebulae" array, passing each entry to the private
 * ParseEntry, which validates keys, kind, placement, size, orientation, description and optional
 * look overrides, and turns any failure into an InvalidDataException naming the entry. Stock
 * parses the resource once on first use and moves each nebula onto its central star's charted
 * place through OnChartedStar. StockSource and StockIds work from a separate index of the raw
 * stock JSON, while All and TryById read from DeepSkyCatalog.Current instead of the stock array.
 */
using System.IO;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using GarleZa.Core.Codec;
using GarleZa.Core.Maths;

namespace GarleZa.Core.Galaxy;

/// <summary>Loads the bundled nebula catalogue (assets/galaxy/nebulae.json).</summary>
public static class NebulaCatalog
{
    /// <summary>The bundled table of glowing nebulae.</summary>
    public static NebulaDef[] All => DeepSkyCatalog.Current.Nebulae;

    public static NebulaDef TryById(string id) => DeepSkyCatalog.Current.Nebula(id);

    // Parsed once on first use, then served from memory.
    private static readonly Lazy<NebulaDef[]> StockData = new(() =>
    {
        // Lazy<T> with a factory runs this once across threads and caches a thrown exception, so a
        // broken resource fails every later read of Stock the same way.
        List<NebulaDef> nebulae = Parse(EmbeddedText());
        // Pin each nebula to its central star's charted place, overriding the
        // file's placement.
        for (int index = 0; index < nebulae.Count; index++) nebulae[index] = OnChartedStar(nebulae[index]);
        // Parse leaves pinning to its caller, so this loop is where stock entries get their
        // charted positions.
        return nebulae.ToArray();
    });

    /// <summary>
    /// Every caller receives the same array instance, so writing into it changes what all later
    /// callers see.
    /// </summary>
    public static NebulaDef[] Stock => StockData.Value;

    /// <summary>
    /// Matched case-insensitively against the end of each manifest resource name; the first name
    /// that matches wins.
    /// </summary>
    private const string ResourceSuffix = "galaxy.nebulae.json";
    private const int MaximumDescriptionLength = 120;
    public const int MaximumIdLength = 64;
    public const double MaximumRadiusLightYears = 2000.0;

    /// <summary>
    /// This index reads the embedded text again independently of StockData and holds the raw JSON
    /// entries, not parsed definitions.
    /// </summary>
    private static readonly Lazy<IReadOnlyDictionary<string, JsonObject>> StockSources = new(()
        => DeepSkyJson.EntriesById(EmbeddedText(), "nebulae"));

    /// <summary>A deep copy of the stock entry named <paramref name="id"/>, for a source-style
    /// reset whose starting point should be the stock value rather than the live document.</summary>
    public static JsonObject StockSource(string id)
        => id != null && StockSources.Value.TryGetValue(id, out var entry) ? (JsonObject)entry.DeepClone() : null;

    /// <summary>
    /// These are exactly the ids StockSource can find; any other id gives null there.
    /// </summary>
    public static IEnumerable<string> StockIds => StockSources.Value.Keys;

    /// <summary>Parses one catalogue entry and pins it to its central star.</summary>
    public static NebulaDef ParseEntry(JsonObject entry)
    {
        ArgumentNullException.ThrowIfNull(entry);
        // The id is read outside the try, so a failure here is not converted below.
        string id = DeepSkyJson.Text(entry, "id", "nebula");
        try
        {
            // Unlike Parse, this public form pins the result to its central star at once.
            return OnChartedStar(ParseEntry(entry, id));
        }
        catch (Exception error) when (error is InvalidOperationException or FormatException)
        {
            // InvalidOperationException and FormatException become InvalidDataException with the
            // same message; an InvalidDataException passes through unchanged and gets no id
            // prefix.
            throw new InvalidDataException(error.Message, error);
        }
    }

    // The same two placements a star can take, plus at most one way of
    // orienting the nebula: to the sightline's screen angle, a free map angle, or
    // its motion. A bow shock, and only a bow shock, is oriented by
    // the latter, together with its standoff from the star.
    public static readonly string[][][] Alternatives =
    [
        DeepSkyJson.PlacementOptions,
        [["angleFromSightDeg"], ["mapAngleDeg"], ["motionPositionAngleDeg"]],
    ];

    /// <summary>The map angle, in radians, for a motion position angle given in degrees.</summary>
    public static double MotionMapAngle(double positionAngleDeg)
    {
        double positionAngle = positionAngleDeg * Math.PI / 180.0;
        // With Atan2 taking y then x, a position angle of 0° gives -π/2 and 180° gives π/2, so the
        // map angle is -(angle + 90°) brought into a single turn.
        return DeterministicMath.Atan2(-DeterministicMath.Cos(positionAngle), -DeterministicMath.Sin(positionAngle));
    }

    private static string EmbeddedText()
    {
        Assembly assembly = typeof(NebulaCatalog).Assembly;
        foreach (string name in assembly.GetManifestResourceNames())
        {
            // Resources whose names do not end with the catalogue suffix are skipped.
            if (!name.EndsWith(ResourceSuffix, StringComparison.OrdinalIgnoreCase)) continue;
            using Stream stream = assembly.GetManifestResourceStream(name);
            using StreamReader reader = new(stream);
            return reader.ReadToEnd();
        }
        // This is an InvalidOperationException, not InvalidDataException, and through the Lazy
        // fields it surfaces on the first read of Stock, StockIds or StockSource.
        throw new InvalidOperationException("The embedded nebula catalog was not found. Check the assets/galaxy EmbeddedResource entry.");
    }

    /// <summary>Moves the nebula onto its central star's charted place, if that star has one.</summary>
    public static NebulaDef OnChartedStar(NebulaDef nebula)
    {
        KnownStarSystem system = KnownStarSystemCatalog.TryGet(nebula.CentralSystemId);
        KnownStarSystem.CatalogPlacement placement = system?.Placement;
        // A nebula without a known system, or whose system has no placement, is returned
        // unchanged.
        if (placement is null) return nebula;
        // Only position and distance are replaced; OrientationRadians, which ParseEntry derived
        // from the file's own position, is kept as it was.
        return nebula with { PositionLightYears = placement.PositionLightYears, DistanceLightYears = placement.DistanceLightYears };
    }

    public static List<NebulaDef> Parse(string json)
    {
        JsonObject root;
        try
        {
            // A root that is an array, a scalar or the JSON literal null fails the cast; that
            // exception is not a JsonException, so it passes the catch below unchanged.
            root = JsonNode.Parse(json) as JsonObject
                ?? throw new InvalidDataException("The nebula catalog must hold a JSON object.");
        }
        catch (JsonException error)
        {
            throw new InvalidDataException("The nebula catalog is not valid JSON: " + error.Message, error);
        }

        // Only "sources" and "nebulae" are named as permitted top-level keys.
        DeepSkyJson.Only(root, "nebula catalog", ["sources", "nebulae"]);
        if (root["nebulae"] is not JsonArray entries)
            throw new InvalidDataException("The nebula catalog needs a 'nebulae' array.");

        List<NebulaDef> nebulae = new(entries.Count);
        // Ordinal comparison makes duplicate detection case-sensitive, so "Orion" and "orion" both
        // pass.
        HashSet<string> seen = new(StringComparer.Ordinal);
        foreach (JsonNode node in entries)
        {
            // A JSON null element also fails this cast; the throw sits outside the try, so its
            // message carries no nebula id.
            JsonObject entry = node as JsonObject
                ?? throw new InvalidDataException(Loc.T("Every nebula must be a JSON object."));
            string id = DeepSkyJson.Text(entry, "id", "nebula");
            try
            {
                NebulaDef nebula = ParseEntry(entry, id);
                // A duplicate is found only after the second entry fully parses, and it aborts the
                // whole parse.
                if (!seen.Add(nebula.Id)) throw new InvalidDataException(Loc.T("the id is used twice"));
                nebulae.Add(nebula);
            }
            catch (Exception error) when (error is InvalidDataException or InvalidOperationException or FormatException)
            {
                // Every failure, including an InvalidDataException, is wrapped again so that its
                // message starts with the nebula id.
                throw new InvalidDataException(Loc.F("Nebula '{0}': {1}", id, error.Message), error);
            }
        }
        return nebulae;
    }

    private static NebulaDef ParseEntry(JsonObject entry, string id)
    {
        DeepSkyJson.Only(entry, id,
        [
            "id", "name", "kind", "galacticLongitudeDeg", "galacticLatitudeDeg", "rightAscensionDeg",
            "declinationDeg", "xLightYears", "yLightYears", "distanceLightYears", "radiusLightYears",
            "axisRatio", "angleFromSightDeg", "mapAngleDeg", "motionPositionAngleDeg", "standoffLightYears",
            "description", "centralSystemId", "source", "look",
        ]);
        // The id is checked only after the key whitelist, so an unknown key is reported before a
        // bad id.
        if (!DeepSkyJson.ValidId(id)) throw new InvalidDataException(DeepSkyJson.IdRule);

        string name = DeepSkyJson.Name(entry, id);
        string kindText = DeepSkyJson.Text(entry, "kind", id);
        // Kind names match exactly and are case-sensitive.
        NebulaKind kind = kindText switch
        {
            "emission" => NebulaKind.Emission,
            "reflection" => NebulaKind.Reflection,
            "dark" => NebulaKind.Dark,
            "planetary" => NebulaKind.Planetary,
            "supernova-remnant" => NebulaKind.SupernovaRemnant,
            "superbubble" => NebulaKind.Superbubble,
            "molecular-cloud" => NebulaKind.MolecularCloud,
            "bow-shock" => NebulaKind.BowShock,
            _ => throw new InvalidDataException(Loc.F("unknown kind '{0}'", kindText)),
        };

        var (position, distance) = DeepSkyJson.ReadPlacement(entry, id);

        // Positive rejects zero, negatives and NaN, so together with the next check the radius
        // lies in (0, 2000].
        double radius = Positive(entry, "radiusLightYears", id);
        if (radius > MaximumRadiusLightYears)
            throw new InvalidDataException(Loc.F("radiusLightYears must be at most {0:0}", MaximumRadiusLightYears));

        // Here and below, a key given as JSON null reads as null through the indexer and counts as
        // absent, so a null axisRatio falls back to 1.0.
        double axisRatio = entry["axisRatio"] != null ? DeepSkyJson.Number(entry, "axisRatio", id) : 1.0;
        // Written as negated comparisons so that NaN fails as well.
        if (!(axisRatio > 0.0) || !(axisRatio <= 1.0))
            throw new InvalidDataException(Loc.T("axisRatio must be in (0, 1]"));

        // Zero orientation keys is allowed; more than one is rejected.
        int orientations = (entry["angleFromSightDeg"] != null ? 1 : 0)
            + (entry["mapAngleDeg"] != null ? 1 : 0)
            + (entry["motionPositionAngleDeg"] != null ? 1 : 0);
        if (orientations > 1)
            throw new InvalidDataException(Loc.T("give only one of angleFromSightDeg, mapAngleDeg or motionPositionAngleDeg"));

        bool bowShock = kind == NebulaKind.BowShock;
        // The kind must match both keys: an emission entry with a standoff fails, and so does a
        // bow shock that lacks one. Since at most one orientation key is allowed, a bow shock can
        // never also carry mapAngleDeg or angleFromSightDeg.
        if (bowShock != (entry["motionPositionAngleDeg"] != null) || bowShock != (entry["standoffLightYears"] != null))
            throw new InvalidDataException(Loc.T("a bow shock, and only a bow shock, needs motionPositionAngleDeg and standoffLightYears"));

        double standoff = bowShock ? Positive(entry, "standoffLightYears", id) : 0.0;
        // For any other kind the standoff is 0, which always lies below a positive radius; for a
        // bow shock, a radius of 5 accepts a standoff of 4.9 but rejects 5.
        if (standoff >= radius)
            throw new InvalidDataException(Loc.T("standoffLightYears must be smaller than radiusLightYears"));

        double orientation;
        if (bowShock)
            orientation = MotionMapAngle(DeepSkyJson.Number(entry, "motionPositionAngleDeg", id));
        else if (entry["mapAngleDeg"] != null)
            orientation = DeepSkyJson.Number(entry, "mapAngleDeg", id) * Math.PI / 180.0;
        else
        {
            double fromSight = entry["angleFromSightDeg"] != null ? DeepSkyJson.Number(entry, "angleFromSightDeg", id) : 90.0;
            // The default turns the nebula 90° from the bearing of its position seen from the map
            // origin: a position of (0, 10) has bearing π/2, so the orientation comes out as π.
            orientation = DeterministicMath.Atan2(position.Y, position.X) + fromSight * Math.PI / 180.0;
        }

        string description = DeepSkyJson.Text(entry, "description", id);
        // The length is counted in UTF-16 code units.
        if (description.Length > MaximumDescriptionLength)
            throw new InvalidDataException(Loc.F("the description is longer than {0} characters", MaximumDescriptionLength));

        // This seed comes from the id alone; a look "seed" value replaces it through the ref
        // argument.
        ulong seed = GalacticCatalog.StableHash(id);
        JsonNode lookNode = entry["look"];
        NebulaLook look;
        if (lookNode != null)
        {
            JsonObject lookJson = lookNode as JsonObject
                ?? throw new InvalidDataException(Loc.T("'look' must be an object"));
            // The look starts from the kind's defaults, and only keys present in the JSON override
            // them.
            look = ParseLook(lookJson, id, NebulaLook.ForKind(kind), ref seed);
        }
        else
        {
            look = NebulaLook.ForKind(kind);
        }

        return new NebulaDef
        {
            Id = id,
            Name = name,
            Kind = kind,
            PositionLightYears = position,
            DistanceLightYears = distance,
            RadiusLightYears = radius,
            AxisRatio = axisRatio,
            OrientationRadians = orientation,
            StandoffLightYears = standoff,
            Description = description,
            CentralSystemId = DeepSkyJson.OptionalText(entry, "centralSystemId", id),
            Source = DeepSkyJson.OptionalText(entry, "source", id),
            Seed = seed,
            Look = look,
        };
    }

    private static NebulaLook ParseLook(JsonObject json, string id, NebulaLook look, ref ulong seed)
    {
        // Any key outside this list fails, with the message tagged as the entry id followed by "
        // look".
        DeepSkyJson.Only(json, id + " look",
        [
            "shape", "seed", "primary", "secondary", "secondaryShare", "secondaryAt", "dust", "cavity",
            "turbulence", "brightness", "completeness", "pillars", "spokes", "coreStar", "shells",
            "backdrop", "waist", "bulb",
        ]);

        if (json["seed"] != null)
        {
            double seedNumber = DeepSkyJson.Number(json, "seed", id);
            // Negative or fractional seeds are rejected.
            if (seedNumber < 0.0 || seedNumber != Math.Floor(seedNumber))
                throw new InvalidDataException(Loc.T("look seed must be a whole number"));
            // Multiplication binds tighter than ^, and the unchecked product wraps modulo 2^64; a
            // seed of 0 therefore leaves the plain id hash unchanged.
            seed = GalacticCatalog.StableHash(id) ^ (ulong)seedNumber * 11400714819323198485UL;
        }

        if (json["shape"] != null)
        {
            string shapeText = DeepSkyJson.Text(json, "shape", id);
            // Shape names must match exactly.
            NebulaShape shape = shapeText switch
            {
                "region" => NebulaShape.Region,
                "cloud" => NebulaShape.Cloud,
                "globule" => NebulaShape.Globule,
                "column" => NebulaShape.Column,
                "front" => NebulaShape.Front,
                "filament" => NebulaShape.Filament,
                "ring" => NebulaShape.Ring,
                "bipolar" => NebulaShape.Bipolar,
                "nested" => NebulaShape.Nested,
                "shell" => NebulaShape.Shell,
                "plerion" => NebulaShape.Plerion,
                "bubble" => NebulaShape.Bubble,
                "bow" => NebulaShape.Bow,
                "wake" => NebulaShape.Wake,
                _ => throw new InvalidDataException(Loc.F("unknown look shape '{0}'", shapeText)),
            };
            look = look with { Shape = shape };
        }

        // Unit accepts the closed range 0 to 1, so 0 and 1 themselves pass.
        if (json["primary"] != null) look = look with { Primary = Colour(json, "primary", id) };
        if (json["secondary"] != null) look = look with { Secondary = Colour(json, "secondary", id) };
        if (json["secondaryShare"] != null) look = look with { SecondaryShare = Unit(json, "secondaryShare", id) };
        if (json["dust"] != null) look = look with { Dust = Unit(json, "dust", id) };
        if (json["cavity"] != null) look = look with { Cavity = Unit(json, "cavity", id) };
        if (json["turbulence"] != null) look = look with { Turbulence = Unit(json, "turbulence", id) };
        if (json["brightness"] != null) look = look with { Brightness = Unit(json, "brightness", id) };
        if (json["completeness"] != null) look = look with { Completeness = Unit(json, "completeness", id) };
        if (json["waist"] != null) look = look with { Waist = Unit(json, "waist", id) };
        if (json["coreStar"] != null) look = look with { CoreStar = Unit(json, "coreStar", id) };
        if (json["backdrop"] != null) look = look with { Backdrop = Unit(json, "backdrop", id) };

        if (json["shells"] != null)
        {
            double shells = DeepSkyJson.Number(json, "shells", id);
            // For example, 2.5 and 4 are rejected, while 3 is accepted.
            if (shells < 1.0 || shells > 3.0 || shells != Math.Floor(shells))
                throw new InvalidDataException(Loc.T("look shells must be a whole number from 1 to 3"));
            look = look with { Shells = (int)shells };
        }

        if (json["bulb"] != null) look = look with { Bulb = Unit(json, "bulb", id) };

        if (json["secondaryAt"] != null)
        {
            double[] at = Numbers(json, "secondaryAt", id, 2);
            // Each coordinate must lie in [-1, 1]; for example, (0.5, -1) passes and (1.2, 0)
            // fails.
            if (Math.Abs(at[0]) > 1.0 || Math.Abs(at[1]) > 1.0)
                throw new InvalidDataException(Loc.T("look secondaryAt must lie within the nebula (each within ±1)"));
            look = look with { SecondaryAt = (at[0], at[1]) };
        }

        if (json["pillars"] != null)
        {
            double pillars = DeepSkyJson.Number(json, "pillars", id);
            // A whole number from 0 to 8, so 0 turns pillars off and 8.5 fails.
            if (pillars < 0.0 || pillars > 8.0 || pillars != Math.Floor(pillars))
                throw new InvalidDataException(Loc.T("look pillars must be a whole number from 0 to 8"));
            look = look with { Pillars = (int)pillars };
        }

        if (json["spokes"] != null)
        {
            double spokes = DeepSkyJson.Number(json, "spokes", id);
            if (spokes < 0.0 || spokes > 8.0 || spokes != Math.Floor(spokes))
                throw new InvalidDataException(Loc.T("look spokes must be a whole number from 0 to 8"));
            look = look with { Spokes = (int)spokes };
        }

        return look;
    }

    private static double Positive(JsonObject json, string key, string owner)
    {
        double value = DeepSkyJson.Number(json, key, owner);
        // Negated so that NaN is rejected along with zero and negatives.
        if (!(value > 0.0))
            throw new InvalidDataException(Loc.F("'{0}' field '{1}' must be positive", owner, key));
        return value;
    }

    private static double Unit(JsonObject json, string key, string owner)
    {
        double value = DeepSkyJson.Number(json, key, owner);
        if (value < 0.0 || value > 1.0)
            throw new InvalidDataException(Loc.F("look {0} must be between 0 and 1", key));
        return value;
    }

    private static double[] Numbers(JsonObject json, string key, string owner, int count)
    {
        // A missing key, a non-array value and an array of the wrong length all give the same
        // message.
        if (json[key] is not JsonArray array || array.Count != count)
            throw new InvalidDataException(Loc.F("look {0} must be an array of {1} numbers", key, count));
        double[] values = new double[count];
        for (int index = 0; index < count; index++)
        {
            // A string, an object, a nested array or a non-finite number in any slot fails with
            // the same message.
            if (array[index] is not JsonValue item || !item.TryGetValue(out values[index]) || !double.IsFinite(values[index]))
                throw new InvalidDataException(Loc.F("look {0} must be an array of {1} numbers", key, count));
        }
        return values;
    }

    private static (double, double, double) Colour(JsonObject json, string key, string owner)
    {
        // The alpha byte must be 255, so only fully opaque colours pass.
        if (!ColorHex.TryParse(json[key], out uint argb) || argb >> 24 != 255u)
            throw new InvalidDataException(Loc.F("{0}: look {1} must be an opaque color \"#RRGGBB\"", owner, key));
        // Each 8-bit channel is scaled to 0..1: for example, 0xFF336699 gives (0.2, 0.4, 0.6).
        return (((argb >> 16) & 255u) / 255.0, ((argb >> 8) & 255u) / 255.0, (argb & 255u) / 255.0);
    }
}
