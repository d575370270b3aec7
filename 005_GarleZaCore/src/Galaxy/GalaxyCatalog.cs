using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.Json.Nodes;
using GarleZa.Core.Maths;

namespace GarleZa.Core.Galaxy;

/// <summary>
/// The catalogued galaxies beyond the Milky Way: a JSON source embedded in
/// the assembly and read at first use, with one hand-built galaxy — ours —
/// added first.
/// </summary>
public static class GalaxyCatalog
{
    public const string MilkyWayId = "milky-way";

    /// <summary>
    /// Matched as a suffix of the manifest resource name, case-insensitively.
    /// </summary>
    private const string ResourceSuffix = "galaxy.galaxies.json";
    private const double MilkyWayRadiusLightYears = 52_850;
    private const double MilkyWayArmPitchRadians = 0.20943951023931953; // 12 deg
    private const double MilkyWayBarFraction = 0.31;
    private const double MilkyWayBarAngleRadians = -0.47123889803846897; // -27 deg
    private const double MilkyWayStarDensityPeak = 2.6;
    /// <summary>Sagittarius A*, the Galactic centre's black hole, in solar
    /// masses.</summary>
    private const double SagittariusAStarSolarMasses = 4.297e6;
    /// <summary>The factor on stellar mass over disc area that gives a
    /// smaller galaxy's star-density peak (see DensityPeak).</summary>
    private const double DwarfDensityBoost = 6;

    /// <summary>The floor of a smaller galaxy's measured star-density peak
    /// (see DensityPeak).</summary>
    private const double MinimumStarDensityPeak = 0.004;

    /// <summary>The ceiling of a catalogued galaxy's star-density peak, and
    /// the peak every major galaxy gets.</summary>
    private const double MaximumStarDensityPeak = 2.0;

    /// <summary>A smaller galaxy with no measured stellar mass gets this
    /// star-density peak.</summary>
    private const double UnmeasuredDwarfDensityPeak = 0.3;

    /// <summary>A galaxy whose radius is at least this is a major galaxy and
    /// gets the ceiling peak.</summary>
    private const double MajorGalaxyRadiusLightYears = 20_000;

    /// <summary>No catalogued galaxy's radius may exceed this.</summary>
    public const double MaximumRadiusLightYears = 2_000_000;
    /// <summary>Nor its stellar mass this, in solar masses.</summary>
    public const double MaximumStellarMassSolar = 1E13;
    /// <summary>Nor its black hole this, in solar masses.</summary>
    public const double MaximumBlackHoleSolarMasses = 1E11;
    /// <summary>The most arms an appearance block may give.</summary>
    private const int MaximumArmCount = 12;

    /// <summary>The current catalogue's galaxies.</summary>
    public static IReadOnlyList<GalaxyDef> All => DeepSkyCatalog.Current.Galaxies;

    /// <summary>Our own galaxy.</summary>
    public static GalaxyDef MilkyWay => DeepSkyCatalog.Current.MilkyWay;

    /// <summary>
    /// Looks up the current catalogue, not the stock one, and so sees edits. TryStockById sees only
    /// the stock galaxies.
    /// </summary>
    public static GalaxyDef? TryById(string id) => DeepSkyCatalog.Current.Galaxy(id);

    /// <summary>The stock galaxies, Milky Way first, loaded at first use.</summary>
    private static readonly Lazy<IReadOnlyList<GalaxyDef>> StockData = new(Load);

    /// <summary>Each stock galaxy's source entry, keyed by the entry's id.</summary>
    private static readonly Lazy<IReadOnlyDictionary<string, JsonObject>> StockSources = new(() =>
        DeepSkyJson.EntriesById(EmbeddedText(), "galaxies"));

    /// <summary>The stock galaxies keyed by id, Milky Way included.</summary>
    private static readonly Lazy<Dictionary<string, GalaxyDef>> StockById = new(() =>
    {
        // Ordinal, so ids differing only in case are distinct. The indexer would let a later entry
        // replace an earlier one, but Parse has already refused duplicates.
        var stockById = new Dictionary<string, GalaxyDef>(StringComparer.Ordinal);
        foreach (GalaxyDef entry in StockData.Value)
            stockById[entry.Id] = entry;
        return stockById;
    });

    /// <summary>
    /// The built-in list, unlike All, which follows the current catalogue.
    /// </summary>
    public static IReadOnlyList<GalaxyDef> Stock => StockData.Value;

    /// <summary>Stock <paramref name="id"/>'s entry in the catalogue's JSON
    /// shape, or null for an unknown one. A copy: callers edit it freely.</summary>
    public static JsonObject? StockSource(string? id) =>
        id is not null && StockSources.Value.TryGetValue(id, out var source)
            ? source.DeepClone().AsObject()
            : null;

    /// <summary>Every stock galaxy's id. Prefer over matching Stock's names:
    /// a renamed stock galaxy then simply reads as custom.</summary>
    public static IEnumerable<string> StockIds => StockSources.Value.Keys;

    /// <summary>The stock galaxy with this exact identity, or null: the exact,
    /// rename-proof revert test.</summary>
    public static GalaxyDef? TryStockById(string? id) =>
        id is not null && StockById.Value.TryGetValue(id, out var stock) ? stock : null;

    /// <summary>The Milky Way, built rather than loaded from the catalogue.</summary>
    public static GalaxyDef BuildMilkyWay() => new()
    {
        Id = MilkyWayId,
        Name = "Milky Way",
        Morphology = GalaxyMorphology.BarredSpiral,
        PositionLightYears = GalacticProjection.GalacticCentre,
        DistanceLightYears = 26_996,
        RadiusLightYears = MilkyWayRadiusLightYears,
        HubbleStage = 4,
        ArmStyle = GalaxyArmStyle.MultiArm,
        ArmCount = 4,
        ArmPitchRadians = MilkyWayArmPitchRadians,
        ArmContrast = 0.6,
        Dust = 0.55,
        StarFormation = 0.55,
        BarFraction = MilkyWayBarFraction,
        BarAngleRadians = MilkyWayBarAngleRadians,
        BulgeWeight = UnmeasuredDwarfDensityPeak,
        BulgeAxisRatio = 0.7,
        StarDensityPeak = MilkyWayStarDensityPeak,
        CentralBlackHoleSolarMasses = SagittariusAStarSolarMasses,
        Group = "Local Group",
        IsKnown = true,
        Seed = GalacticCatalog.StableHash(MilkyWayId)
    };

    /// <summary>The stock catalogue: the Milky Way first, then the embedded
    /// entries.</summary>
    private static IReadOnlyList<GalaxyDef> Load()
    {
        // The Milky Way is always at index 0, ahead of the embedded entries.
        var all = new List<GalaxyDef> { BuildMilkyWay() };
        all.AddRange(Parse(EmbeddedText()));
        return all.AsReadOnly();
    }

    private static string EmbeddedText()
    {
        var assembly = typeof(GalaxyCatalog).Assembly;
        foreach (string name in assembly.GetManifestResourceNames())
        {
            // Resource names carry the assembly's namespace and folder prefix, hence a
            // case-insensitive suffix match. The first matching name is the one read.
            if (!name.EndsWith(ResourceSuffix, StringComparison.OrdinalIgnoreCase)) continue;
            using Stream stream = assembly.GetManifestResourceStream(name)!;
            using var reader = new StreamReader(stream);
            return reader.ReadToEnd();
        }

        // Reached only when no resource name ends with the suffix.
        throw new InvalidOperationException(
            "The embedded galaxy catalog was not found. Check the assets/galaxy EmbeddedResource entry.");
    }

    /// <summary>
    /// The alternative placement field sets an entry may give.
    /// </summary>
    public static readonly string[][][] Alternatives =
    {
        DeepSkyJson.PlacementOptions
    };

    /// <summary>The accepted <c>morphology</c> values: the same nine as in
    /// <see cref="ParseMorphology" />.</summary>
    public static readonly string[] Morphologies =
    {
        "spiral", "barred-spiral", "lenticular", "elliptical", "dwarf-elliptical",
        "dwarf-spheroidal", "irregular", "dwarf-irregular", "ring"
    };

    /// <summary>
    /// A catalogue document: an object with a galaxies array, every entry
    /// checked and every id unique, the Milky Way's included.
    /// </summary>
    public static List<GalaxyDef> Parse(string json)
    {
        // Malformed text throws from JsonNode.Parse itself, as a JsonException, before the object
        // check.
        JsonObject root = (JsonNode.Parse(json) as JsonObject)
            ?? throw new InvalidDataException("The galaxy catalog must hold a JSON object.");
        DeepSkyJson.Only(root, "galaxy catalog", "sources", "galaxies");

        if (root["galaxies"] is not JsonArray array)
            throw new InvalidDataException("The galaxy catalog needs a 'galaxies' array.");

        var galaxies = new List<GalaxyDef>(array.Count);
        // Seeded with the built-in id so the Milky Way's id counts as taken before any entry is
        // read.
        var seen = new HashSet<string>(StringComparer.Ordinal) { MilkyWayId };
        foreach (JsonNode? node in array)
        {
            // A JSON null element arrives as a null node and is refused here as well.
            JsonObject entry = node as JsonObject
                ?? throw new InvalidDataException("Every galaxy must be a JSON object.");

            GalaxyDef parsed;
            try { parsed = ParseEntry(entry); }
            catch (InvalidDataException ex)
            {
                // The id is re-read from the raw entry because parsing failed. A missing, or
                // object or array, id leaves the quotes empty.
                throw new InvalidDataException(
                    $"Galaxy '{(entry["id"] as JsonValue)?.ToString()}': {ex.Message}", ex);
            }

            // Checked after parsing, so a malformed entry reports its own error before any
            // duplicate is noticed.
            if (!seen.Add(parsed.Id))
                throw new InvalidDataException(
                    $"The galaxy catalog lists '{parsed.Id}' twice.");

            galaxies.Add(parsed);
        }

        return galaxies;
    }

    /// <summary>
    /// One galaxy record exactly as the catalogue's galaxies list carries it,
    /// checked as in Parse.
    /// </summary>
    public static GalaxyDef ParseEntry(JsonObject entry)
    {
        ArgumentNullException.ThrowIfNull(entry);
        string id = DeepSkyJson.Text(entry, "id", "galaxy");
        // Conversion failures surface as InvalidOperationException or FormatException. They are
        // rewrapped so Parse's single InvalidDataException handler sees every entry failure.
        try { return ParseEntry(entry, id); }
        catch (Exception ex) when (ex is InvalidOperationException or FormatException)
        {
            throw new InvalidDataException(ex.Message, ex);
        }
    }

    /// <summary>
    /// Strict: an entry may hold only the known keys.
    /// </summary>
    private static GalaxyDef ParseEntry(JsonObject g, string id)
    {
        DeepSkyJson.Only(g, id,
            "id", "name", "morphology",
            "galacticLongitudeDeg", "galacticLatitudeDeg",
            "rightAscensionDeg", "declinationDeg", "xLightYears", "yLightYears",
            "distanceLightYears", "radiusLightYears",
            "axisRatio", "positionAngleDeg",
            "stellarMassSolar", "blackHoleSolarMasses", "blackHoleEstimated",
            "blackHoleRuledOut", "nucleusAccretion", "group", "appearance");
        // The key whitelist runs first, so an unknown key is reported even when the id is also
        // bad.
        if (!DeepSkyJson.ValidId(id))
            throw new InvalidDataException(DeepSkyJson.IdRule);
        // The Milky Way always comes from BuildMilkyWay, so a listed copy is refused rather than
        // merged.
        if (id == MilkyWayId)
            throw new InvalidDataException(
                Loc.T("the Milky Way is built in and cannot be listed"));
        string name = DeepSkyJson.Name(g, id);

        GalaxyMorphology morphology = ParseMorphology(DeepSkyJson.Text(g, "morphology", id), id);

        (Vec2D position, double distance) = DeepSkyJson.ReadPlacement(g, id);

        double radius = DeepSkyJson.Number(g, "radiusLightYears", id);
        // Every comparison is negated rather than inverted so that NaN, which fails every
        // comparison, is rejected too. The same pattern is used in each range check below.
        if (!(radius > 0) || radius > MaximumRadiusLightYears)
            throw new InvalidDataException(
                Loc.F("radiusLightYears must be positive and at most {0:0}", MaximumRadiusLightYears));

        // An absent ratio means a face-on, circular outline of 1. A given one must lie in (0, 1].
        double axisRatio = DeepSkyJson.OptionalNumber(g, "axisRatio", id) ?? 1;
        if (!(axisRatio > 0) || axisRatio > 1)
            throw new InvalidDataException(Loc.T("axisRatio must be in (0, 1]"));

        double positionAngle = DeepSkyJson.OptionalNumber(g, "positionAngleDeg", id) ?? 0;

        double? mass = DeepSkyJson.OptionalNumber(g, "stellarMassSolar", id);
        // An absent mass is allowed and later selects the unmeasured density peak and feeds the
        // black-hole estimate.
        if (mass is { } measuredMass && !(measuredMass > 0 && measuredMass <= MaximumStellarMassSolar))
            throw new InvalidDataException(
                Loc.F("stellarMassSolar must be positive and at most {0:0.#e0}", MaximumStellarMassSolar));

        // An absent value defaults to 0.12. A given value must lie from 0 to 1 inclusive.
        double accretion = DeepSkyJson.OptionalNumber(g, "nucleusAccretion", id) ?? 0.12;
        if (!(accretion >= 0 && accretion <= 1))
            throw new InvalidDataException(Loc.T("nucleusAccretion must be between 0 and 1"));

        double? blackHole = DeepSkyJson.OptionalNumber(g, "blackHoleSolarMasses", id);
        if (blackHole is { } measured && !(measured > 0 && measured <= MaximumBlackHoleSolarMasses))
            throw new InvalidDataException(
                Loc.F("blackHoleSolarMasses must be positive and at most {0:0.#e0}", MaximumBlackHoleSolarMasses));

        bool ruledOut = DeepSkyJson.OptionalBool(g, "blackHoleRuledOut", id) ?? false;
        // A black hole cannot be both given and ruled out. Either one alone, or neither, is
        // allowed.
        if (ruledOut && blackHole is not null)
            throw new InvalidDataException(
                Loc.T("give blackHoleSolarMasses or blackHoleRuledOut, not both"));

        // blackHoleEstimated marks a published mass estimate, so it counts only
        // beside a measured blackHoleSolarMasses.
        bool estimatedBlackHole = DeepSkyJson.OptionalBool(g, "blackHoleEstimated", id) ?? false;

        // System.Text.Json reads an explicit JSON null as a null node, so it is treated like an
        // absent block. Any other non-object is refused.
        JsonObject? appearance = g["appearance"] switch
        {
            null => null,
            JsonObject block => CheckAppearance(block, id),
            _ => throw new InvalidDataException(Loc.T("'appearance' must be an object"))
        };

        var galaxy = new GalaxyDef
        {
            Id = id,
            Name = name,
            Morphology = morphology,
            PositionLightYears = position,
            DistanceLightYears = distance,
            RadiusLightYears = radius,
            AxisRatio = axisRatio,
            OrientationRadians = positionAngle * System.Math.PI / 180.0,
            StarDensityPeak = DensityPeak(radius, mass),
            NucleusAccretion = accretion,
            Group = Group(g, id),
            IsKnown = true,
            Seed = GalacticCatalog.StableHash(id)
        };

        // The morphology's typical look first, then the entry's own
        // appearance overrides.
        galaxy = GalaxyAppearance.WithTypicalLook(galaxy);
        // The estimate below reads the finished galaxy, so both the typical look and the overrides
        // must be applied before it. The overrides come second so the entry's own values replace
        // the typical ones.
        galaxy = GalaxyAppearance.WithOverrides(galaxy, appearance);

        // With no black hole given and none ruled out, its mass is estimated
        // from the galaxy and its stellar mass, and flagged as estimated.
        double? estimatedSolarMasses = blackHole.HasValue || ruledOut
            ? null
            : GalaxyAppearance.EstimatedBlackHoleSolarMasses(galaxy, mass);
        // Ruled out always wins and leaves no black hole. Otherwise a measured mass is kept, and
        // only with neither does the estimate fill in. The flag is set for any estimate, or for a
        // measured mass the entry itself marks as estimated. A ruled-out entry therefore never
        // carries the flag.
        return galaxy with
        {
            CentralBlackHoleSolarMasses = ruledOut
                ? null
                : blackHole ?? estimatedSolarMasses,
            BlackHoleIsEstimated = estimatedSolarMasses is not null ||
                                   (blackHole is not null && estimatedBlackHole)
        };
    }

    /// <summary>
    /// The group the galaxy belongs to, capped short.
    /// </summary>
    private static string? Group(JsonObject g, string id)
    {
        // The limit counts UTF-16 code units, as string.Length does. An absent group passes as
        // null.
        const int maximumLength = 64;
        string? group = DeepSkyJson.OptionalText(g, "group", id);
        if (group is not null && group.Length > maximumLength)
            throw new InvalidDataException(
                Loc.F("the group is longer than {0} characters", maximumLength));
        return group;
    }

    /// <summary>
    /// The accepted <c>arms</c> words of an appearance block.
    /// </summary>
    public static readonly string[] ArmStyles = { "grand-design", "multi-arm", "flocculent" };

    /// <summary>
    /// Checks an appearance block's keys and ranges and returns it unchanged.
    /// </summary>
    private static JsonObject CheckAppearance(JsonObject block, string id)
    {
        string where = id + " appearance";
        DeepSkyJson.Only(block, where,
            "type", "stage", "arms", "armCount", "pitchDeg", "armContrast", "dust",
            "starFormation", "bulge", "bulgeAxisRatio", "bulgeRadius", "bar", "barAngleDeg",
            "innerRing", "jet", "jetAngleDeg", "tails", "tailCount", "tailPitchDeg", "tailAngleDeg",
            "outflow", "dustFilaments", "tailWidth", "hiiGlow", "ocular", "lopsided",
            "shells", "diskAxisRatio");

        // Called only for its check of the Hubble type. The parsed result is discarded, and the
        // block is returned unchanged.
        if (DeepSkyJson.OptionalText(block, "type", where) is { } type)
            GalaxyAppearance.ParseHubbleType(type);
        if (DeepSkyJson.OptionalNumber(block, "stage", where) is { } stage
            && (!(stage >= -5) || !(stage <= 10)))
            throw new InvalidDataException(Loc.T("appearance stage must be from -5 to 10"));

        if (DeepSkyJson.OptionalText(block, "arms", where) is { } style
            && Array.IndexOf(ArmStyles, style) < 0)
            throw new InvalidDataException(
                Loc.F("unknown arm style '{0}' (use {1})", style, string.Join(", ", ArmStyles)));
        // NaN passes the range test but fails the whole-number test, because NaN never equals
        // Math.Floor(NaN). A value of 3.5 fails the same way.
        if (DeepSkyJson.OptionalNumber(block, "armCount", where) is { } armCount
            && (armCount is < 0 or > MaximumArmCount || armCount != Math.Floor(armCount)))
            throw new InvalidDataException(
                Loc.F("appearance armCount must be a whole number from 0 to {0}", MaximumArmCount));
        if (DeepSkyJson.OptionalNumber(block, "pitchDeg", where) is { } pitch
            && (!(pitch > 0) || !(pitch < 90)))
            throw new InvalidDataException(Loc.T("appearance pitchDeg must be between 0 and 90"));
        // Only exactly 1 or 2 matches. 1.5 or 0 is refused.
        if (DeepSkyJson.OptionalNumber(block, "tailCount", where) is { } tailCount
            && tailCount is not (1 or 2))
            throw new InvalidDataException(Loc.T("appearance tailCount must be 1 or 2"));
        // 90 itself is refused, so the accepted range is 5 up to but not including 90.
        if (DeepSkyJson.OptionalNumber(block, "tailPitchDeg", where) is { } tailPitch
            && (!(tailPitch >= 5) || !(tailPitch < 90)))
            throw new InvalidDataException(Loc.T("appearance tailPitchDeg must be from 5 to 90"));

        foreach (string key in UnitAppearanceKeys)
            if (DeepSkyJson.OptionalNumber(block, key, where) is { } value
                && (!(value >= 0) || !(value <= 1)))
                throw new InvalidDataException(Loc.F("appearance {0} must be between 0 and 1", key));
        foreach (string key in RatioAppearanceKeys)
            if (DeepSkyJson.OptionalNumber(block, key, where) is { } value
                && (!(value > 0) || !(value <= 1)))
                throw new InvalidDataException(Loc.F("appearance {0} must be in (0, 1]", key));
        // These are read only for their type check. Any numeric angle is accepted and the values
        // are dropped here.
        DeepSkyJson.OptionalNumber(block, "barAngleDeg", where);
        DeepSkyJson.OptionalNumber(block, "jetAngleDeg", where);
        DeepSkyJson.OptionalNumber(block, "tailAngleDeg", where);
        return block;
    }

    /// <summary>
    /// Peak star density: a major galaxy gets the ceiling; a smaller one with
    /// a measured stellar mass gets the boosted mass over its disc area,
    /// clamped between the floor and the ceiling; one with no measured mass
    /// the unmeasured dwarf peak.
    /// </summary>
    private static double DensityPeak(double radius, double? stellarMass)
    {
        // At 20,000 light years and above the mass is ignored. Below it, a radius of 1,000 and a
        // mass of 1e4 give an area of pi * 1,000^2 / 4, about 785,398. That yields 6 * 1e4 /
        // 785,398, about 0.076, which lies inside the clamp. A radius of 10,000 and a mass of 1e9
        // give about 76 and clamp to 2.0.
        if (radius >= MajorGalaxyRadiusLightYears)
            return MaximumStarDensityPeak;
        // A zero, negative or NaN mass gets the unmeasured peak, the same as an absent one.
        if (stellarMass is not { } mass || !(mass > 0))
            return UnmeasuredDwarfDensityPeak;
        double area = Math.PI * radius * radius / 4.0;
        return Math.Clamp(DwarfDensityBoost * mass / area, MinimumStarDensityPeak, MaximumStarDensityPeak);
    }

    public static GalaxyMorphology ParseMorphology(string value, string id) => value switch
    {
        "spiral" => GalaxyMorphology.Spiral,
        "barred-spiral" => GalaxyMorphology.BarredSpiral,
        "lenticular" => GalaxyMorphology.Lenticular,
        "elliptical" => GalaxyMorphology.Elliptical,
        "dwarf-elliptical" => GalaxyMorphology.DwarfElliptical,
        "dwarf-spheroidal" => GalaxyMorphology.DwarfSpheroidal,
        "irregular" => GalaxyMorphology.Irregular,
        "dwarf-irregular" => GalaxyMorphology.DwarfIrregular,
        "ring" => GalaxyMorphology.Ring,
        _ => throw new InvalidDataException(
            Loc.F("Galaxy '{0}' has an unknown morphology '{1}'.", id, value))
    };

    /// <summary>
    /// Appearance fields that must lie from 0 to 1.
    /// </summary>
    private static readonly string[] UnitAppearanceKeys =
    {
        "armContrast", "dust", "starFormation", "bulge", "bulgeRadius", "bar",
        "innerRing", "jet", "tails", "outflow", "dustFilaments", "tailWidth", "hiiGlow",
        "ocular", "lopsided", "shells"
    };

    /// <summary>
    /// Record fields holding a constant ratio, above 0 and at most 1.
    /// </summary>
    private static readonly string[] RatioAppearanceKeys = { "bulgeAxisRatio", "diskAxisRatio" };
}
