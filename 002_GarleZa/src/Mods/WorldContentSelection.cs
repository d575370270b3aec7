using GarleZa.Core.Sim;

namespace GarleZa.Mods;

/// <summary>
/// A world's exact multi-catalog/content recipe: the ordered active mod
/// references (per-mod metadata + compositions — authorization, setting
/// overrides, mechanic enablement; see
/// <see cref="WorldModReference"/>) plus the <see cref="ApplyReport"/>
/// realized EXACTLY ONCE for that recipe by
/// <see cref="ModManager.ResolveWorldContent"/>. Creation, any number of
/// scenario branches, and loading consume the identical object.
/// </summary>
public sealed class WorldContentSelection
{
    private ModManager.PreparedApply? _prepared;
    /// <summary>
    /// Captured at construction. Once Catalogs.Generation moves on, the prepared payload counts as
    /// stale.
    /// </summary>
    private readonly int _preparedGeneration;

    public IReadOnlyList<WorldModReference> Mods { get; }

    /// <summary>The per-body catalog the selection realizes
    /// (authored descriptions; presentation id → effective class + body
    /// authorization).</summary>
    public ApplyReport Catalog { get; }

    /// <summary>The installed catalogs the selection resolved against.</summary>
    internal IReadOnlyList<InstalledMod> Installed { get; }

    internal WorldContentSelection(
        IReadOnlyList<WorldModReference> mods,
        IReadOnlyList<InstalledMod> installed,
        ApplyReport catalog,
        ModManager.PreparedApply? prepared = null)
    {
        // The mod list is copied so later changes to the caller's list cannot alter the recorded
        // recipe.
        Mods = System.Array.AsReadOnly([.. mods]); Installed = installed; Catalog = catalog;
        _prepared = prepared; _preparedGeneration = Catalogs.Generation;
    }

    /// <summary>
    /// The resolver's INTERNAL prepared payload, taken at most once and
    /// only while the catalogs it was prepared against are still in
    /// effect.
    /// </summary>
    internal ModManager.PreparedApply? TakePrepared()
    {
        // Exchange clears the field atomically, so at most one caller ever receives the payload,
        // even concurrently. A stale payload is cleared as well, and every later call returns
        // null.
        var prepared = System.Threading.Interlocked.Exchange(ref _prepared, null);
        return prepared is not null && _preparedGeneration == Catalogs.Generation
            ? prepared : null;
    }
}
