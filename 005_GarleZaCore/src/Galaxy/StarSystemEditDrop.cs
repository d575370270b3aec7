namespace GarleZa.Core.Galaxy;

/// <summary>
/// One authored star-system edit entry whose target ID resolved to nothing this load.
/// </summary>
/// <param name="LayerIndex">Which layer this came from.</param>
/// <param name="SourceId">The originating source's id.</param>
/// <param name="IsRemoval">True for a deletion entry, false for a rename one.</param>
/// <param name="Index">Position within that layer's deletion/rename list.</param>
/// <param name="LocalId">The unresolved target ID.</param>
/// <param name="Name">Optional name carried by the authored entry.</param>
/// <param name="Orphaned">True when the drop is classified as orphaned.</param>
/// <param name="Reason">
/// Human-readable explanation of why this drop happened.
/// </param>
public sealed record StarSystemEditDrop(
    int LayerIndex,
    string SourceId,
    bool IsRemoval,
    int Index,
    string LocalId,
    string? Name,
    bool Orphaned,
    string Reason);
