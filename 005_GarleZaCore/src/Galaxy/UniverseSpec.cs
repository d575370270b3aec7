using System.Globalization;
using System.Text.Json.Nodes;
using GarleZa.Core.Codec;

namespace GarleZa.Core.Galaxy;

/// <summary>The procedural universe a "galaxy" block can ask for. The author names the seed
/// and may size the sky.
/// </summary>
public sealed record UniverseSpec
{
    public const string ModeKey = "mode";
    public const string ProceduralMode = "procedural";
    public const string SeedKey = "seed";
    public const string GalaxiesKey = "galaxies";
    public const string StarsPerGalaxyKey = "starsPerGalaxy";
    public const string NebulaeKey = "nebulae";
    public const string BodyScaleKey = "bodyScale";

    public const int DefaultGalaxies = 7;
    public const int MinimumGalaxies = 1;
    public const int MaximumGalaxies = 24;

    public const int DefaultStarsPerGalaxy = 700;
    public const int MinimumStarsPerGalaxy = 20;
    public const int MaximumStarsPerGalaxy = 3000;

    public const int DefaultNebulae = 20;
    public const int MaximumNebulae = 96;

    public const double MinimumBodyScale = 0.0005;
    public const double MaximumBodyScale = 1.0;

    // A JSON number only round-trips through every parser while it is exact as a double.
    public const long MaximumSeed = 9_007_199_254_740_991;

    public required ulong Seed { get; init; }
    public int Galaxies { get; init; } = DefaultGalaxies;
    public int StarsPerGalaxy { get; init; } = DefaultStarsPerGalaxy;
    public int Nebulae { get; init; } = DefaultNebulae;

    /// <summary>Scales the procedural stellar bodies.</summary>
    public double BodyScale { get; init; } = 1.0;

    /// <summary>The universe a mod that named nothing gets: its seed is derived from the mod's
    /// id and kept within <see cref="MaximumSeed"/>.</summary>
    public static UniverseSpec ForMod(string modId)
    {
        // MaximumSeed is 2^53 - 1, with every low bit set, so the mask keeps the hash's low 53
        // bits and the seed always lands in [0, MaximumSeed]. A hash of 2^64 - 1 becomes
        // 9,007,199,254,740,991.
        return new UniverseSpec { Seed = GalacticCatalog.StableHash(modId) & (ulong)MaximumSeed };
    }

    /// <summary>
    /// Reads a blueprint's <c>"galaxy"</c> value: the word <c>"procedural"</c> names the mod's
    /// universe outright, and an object parameterises it. An object must repeat the mode; a bare
    /// number is rejected because it could mean seed, size, or weather.
    /// Out of range or ill-typed values are reported and the default is kept.
    /// </summary>
    public static UniverseSpec? TryParse(JsonNode node, string modId, CodecErrors errors)
    {
        if (node is JsonValue value)
        {
            // A bare number, a boolean or any other string yields null, with no error added here.
            if (!value.TryGetValue<string>(out var text) || text != ProceduralMode) return null;
            return ForMod(modId);
        }

        if (node is not JsonObject json) return null;

        // Starting from the mod's universe means an object without "seed" keeps the seed derived
        // from the id.
        var spec = ForMod(modId);

        // Unknown keys are reported but do not stop the read, so the known keys are still applied.
        foreach (var (key, _) in json)
        {
            if (key is not (ModeKey or SeedKey or GalaxiesKey or StarsPerGalaxyKey or NebulaeKey or BodyScaleKey))
            {
                errors.Add(Loc.F("galaxy: unknown key '{0}'", key));
            }
        }

        // A missing or wrong mode is reported, yet the other values are still read and a spec is
        // returned.
        if (json[ModeKey] is not JsonValue mode || !mode.TryGetValue<string>(out var modeText) || modeText != ProceduralMode)
        {
            errors.Add(Loc.T("galaxy: an object needs \"mode\": \"procedural\""));
        }

        // An explicit JSON null reads as absent here, in Int and for bodyScale, so it is neither
        // applied nor reported.
        if (json[SeedKey] is { } seedNode)
        {
            // TryGetValue<long> fails for fractions and for numbers beyond long, so those are
            // reported rather than rounded or wrapped.
            if (seedNode is JsonValue v && v.TryGetValue<long>(out var seed) && seed is >= 0 and <= MaximumSeed)
            {
                spec = spec with { Seed = (ulong)seed };
            }
            else
            {
                errors.Add(Loc.F("galaxy: seed must be a whole number from 0 to {0}", MaximumSeed));
            }
        }

        // Only Nebulae may be zero. Galaxies need at least 1 and stars per galaxy at least 20.
        spec = spec with
        {
            Galaxies = Int(json, GalaxiesKey, MinimumGalaxies, MaximumGalaxies, spec.Galaxies, errors),
            StarsPerGalaxy = Int(json, StarsPerGalaxyKey, MinimumStarsPerGalaxy, MaximumStarsPerGalaxy, spec.StarsPerGalaxy, errors),
            Nebulae = Int(json, NebulaeKey, 0, MaximumNebulae, spec.Nebulae, errors),
        };

        if (json[BodyScaleKey] is { } scaleNode)
        {
            if (scaleNode is JsonValue v && v.TryGetValue<double>(out var scale)
                && double.IsFinite(scale) && scale is >= MinimumBodyScale and <= MaximumBodyScale)
            {
                spec = spec with { BodyScale = scale };
            }
            else
            {
                errors.Add(Loc.F("galaxy: bodyScale must be a number from {0} to {1}", MinimumBodyScale, MaximumBodyScale));
            }
        }

        return spec;
    }

    static int Int(JsonObject json, string key, int minimum, int maximum, int fallback, CodecErrors errors)
    {
        if (json[key] is not { } node) return fallback;
        if (node is JsonValue value && value.TryGetValue<int>(out var number) && number >= minimum && number <= maximum) return number;
        errors.Add(Loc.F("galaxy: {0} must be a whole number from {1} to {2}", key, minimum, maximum));
        return fallback;
    }

    /// <summary>
    /// The mode is written out so the object passes TryParse's mode check. Seeds from ForMod and
    /// TryParse are at most MaximumSeed, so the long cast keeps them.
    /// </summary>
    public JsonObject ToJson() => new()
    {
        [ModeKey] = ProceduralMode,
        [SeedKey] = (long)Seed,
        [GalaxiesKey] = Galaxies,
        [StarsPerGalaxyKey] = StarsPerGalaxy,
        [NebulaeKey] = Nebulae,
        [BodyScaleKey] = BodyScale,
    };

    /// <summary>
    /// Invariant culture keeps BodyScale's decimal point a '.' whatever the host locale.
    /// </summary>
    public override string ToString() =>
        string.Create(CultureInfo.InvariantCulture,
            $"universe {Seed}: {Galaxies} galaxies x {StarsPerGalaxy}, {Nebulae} nebulae, bodies x{BodyScale}");
}
