using System.Text.Json.Nodes;

namespace GarleZa.Core.Galaxy;

/// <summary>
/// The deep-sky half of an editing layer. Nebulae, star clusters and
/// galaxies are separate lists in the catalog files, but they travel
/// together here: a layer can change, remove or add objects of each
/// kind — and an all-empty layer is exactly like a layer without deep sky.
/// </summary>
public sealed class DeepSkyLayer
{
    /// <summary>The layer file this half came from — names it in errors.</summary>
    public required string SourceId { get; init; }

    /// <summary>Edits to nebulae, by id.</summary>
    public DeepSkyEdits Nebulae { get; init; } = DeepSkyEdits.Empty;

    /// <summary>Edits to star clusters, by id.</summary>
    public DeepSkyEdits Clusters { get; init; } = DeepSkyEdits.Empty;

    /// <summary>Edits to galaxies, by id.</summary>
    public DeepSkyEdits Galaxies { get; init; } = DeepSkyEdits.Empty;

    /// <summary>The section that holds one kind's edits.</summary>
    public DeepSkyEdits For(DeepSkyKind kind) => kind switch
    {
        DeepSkyKind.Nebula => Nebulae,
        DeepSkyKind.Cluster => Clusters,
        _ => Galaxies,
    };

    /// <summary>True when the half changes and adds nothing.</summary>
    public bool IsEmpty => Nebulae.IsEmpty && Clusters.IsEmpty && Galaxies.IsEmpty;
}
