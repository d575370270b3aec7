using GarleZa.Core.Rocket.Parts;

namespace GarleZa.Core.Rocket.Blueprint;

/// <summary>
/// A spare the player has fitted into a part's hold, as the blueprint keeps it.
/// </summary>
public sealed class PackedSpare
{
    /// <summary>Whichever variant of <see cref="CatalogId"/> is stowed here, carried as its own dimensions.</summary>
    public PartChoice Choice => new(CatalogId, VariantId, WidthMetres, HeightMetres);

    /// <summary>The slot part holding it.</summary>
    public string HolderPartId { get; init; } = "";

    /// <summary>
    /// Empty until set, and Choice passes it on as it is.
    /// </summary>
    public string CatalogId { get; init; } = "";

    /// <summary>Absent when the spare is the holder's own default.</summary>
    public string? VariantId { get; init; }

    /// <summary>
    /// Width and height default to 0 and reach Choice unchanged.
    /// </summary>
    public double WidthMetres { get; init; }

    public double HeightMetres { get; init; }

    /// <summary>How many go in.</summary>
    public int Count { get; init; } = 1;
}
