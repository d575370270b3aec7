using GarleZa.Core.Asteroids;
using GarleZa.Core.Bodies;
using GarleZa.Core.Bodies.Structures;
using GarleZa.Core.Galaxy;
using GarleZa.Core.Hud;
using GarleZa.Core.Rocket.Parts;
using static GarleZa.Mods.Catalogs;

namespace GarleZa.Mods;

/// <summary>Per-mod apply outcome, ready for the Mods tab.</summary>
public sealed class ModApplyStatus
{
    public required string Id { get; init; }
    public required string Version { get; init; }
    /// <summary>
    /// This is required even when false, so every status sets its outcome rather than silently
    /// defaulting to not applied.
    /// </summary>
    public required bool Applied { get; init; }
    public required IReadOnlyList<string> Errors { get; init; }
}

/// <summary>
/// Everything the merge produced: catalogs ready for live rebuild,
/// plus the warnings and the left-out list the Mods tab reports.
/// </summary>
public sealed class ApplyReport
{
    /// <summary>The resolved gravity model, if any.</summary>
    public GravityModel? GravityModel { get; init; }

    /// <summary>
    /// Catalogs that are not required default to empty rather than null, so a report built with
    /// only the required members can still be read without null checks.
    /// </summary>
    public IReadOnlyList<PartDef> Parts { get; init; } = [];
    public IReadOnlyList<BodyDef> Bodies { get; init; } = [];
    public StructureCatalog Structures { get; init; } = StructureCatalog.Empty;
    public AsteroidPlacementCatalog Asteroids { get; init; } = AsteroidPlacementCatalog.Empty;
    public IReadOnlyList<CustomInstrumentDef> HudWindows { get; init; } = [];
    /// <summary>
    /// The default is an empty SortedDictionary, so enumerating the shaders follows key order.
    /// </summary>
    public IReadOnlyDictionary<string, ShaderSource> Shaders { get; init; } =
        new SortedDictionary<string, ShaderSource>();

    /// <summary>The resolved systemic map; empty when nothing declared one.</summary>
    public GalaxyOverlay Galaxy { get; init; } = GalaxyOverlay.Empty;

    /// <summary>The home world's id.</summary>
    public string HomeBodyId { get; init; } = "earth";

    /// <summary>
    /// Required members must be set at construction, even if only to an empty list.
    /// </summary>
    public required IReadOnlyList<string> AppliedModIds { get; init; }

    /// <summary>Ids written by more than one applied mod.</summary>
    public required IReadOnlyList<string> ShadowedIds { get; init; }

    /// <summary>Human-readable parser errors.</summary>
    public required IReadOnlyList<string> ParseErrors { get; init; }

    /// <summary>Non-fatal notes.</summary>
    public IReadOnlyList<string> Warnings { get; init; } = [];

    /// <summary>Mods that were left out.</summary>
    public IReadOnlyList<string> LeftOut { get; init; } = [];

    public required IReadOnlyList<ModApplyStatus> ModStatuses { get; init; }
}
