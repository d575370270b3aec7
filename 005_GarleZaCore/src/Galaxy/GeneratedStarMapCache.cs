using System.Runtime.CompilerServices;

namespace GarleZa.Core.Galaxy;

/// <summary>
/// The edited version of every system the overlay touches, kept ready so the map draws and searches
/// with the edit already in it.
///
/// One cache is built per overlay, so a fresh edit shows without a restart and an empty overlay builds
/// nothing at all.
/// </summary>
public sealed class GeneratedStarMapCache
{
    /// <summary>
    /// Keyed by overlay reference, not equality; a cache lives only as long as its overlay does.
    /// </summary>
    private static readonly ConditionalWeakTable<GalaxyOverlay, GeneratedStarMapCache> Caches = new();

    /// <summary>
    /// Edited procedural field stars keyed by seed, each paired with whether the edit changes its
    /// <b>luminosity</b>, so the drawn brightness can follow the edited star.
    /// </summary>
    private readonly Dictionary<ulong, FieldStar> _fields;

    /// <summary>The edited system for each edited id, keyed by <c>StarSystemDef.Id</c>.</summary>
    private readonly Dictionary<string, StarSystemDef> _systems;

    /// <summary>The edited cluster member at each (cluster, rank).</summary>
    private readonly Dictionary<(int Cluster, int Rank), StarSystemDef> _members;

    public GalaxyOverlay Overlay { get; }

    /// <summary>
    /// The cache for this overlay, built on first ask. Keyed on the overlay itself, so an edit that
    /// rebuilds the overlay rebuilds this too.
    /// </summary>
    public static GeneratedStarMapCache For(GalaxyOverlay overlay) =>
        Caches.GetValue(overlay, static key => new GeneratedStarMapCache(key));

    private GeneratedStarMapCache(GalaxyOverlay overlay)
    {
        Overlay = overlay;
        _fields = new();
        // Ids match by exact characters, with no case folding.
        _systems = new(StringComparer.Ordinal);
        _members = new();

        // Resolved under this overlay's own deep sky.
        using var scope = DeepSkyCatalog.Use(overlay.DeepSky);

        foreach (string id in overlay.EditedSystemIds)
        {
            var generated = overlay.BaseCatalog.TryById(id);
            // An id the base catalogue cannot resolve gets no entry anywhere, so every lookup
            // falls back to the generated star.
            if (generated is null)
                continue;

            // A system the base catalogue holds is already edited in the composed catalogue; any other
            // has the overlay applied here.
            var edited = overlay.BaseCatalog.Contains(id)
                ? overlay.Catalog.TryById(id) ?? generated
                : overlay.Apply(generated);

            // Every edited system lands here, whatever else it is; a repeated id keeps the last
            // edit.
            _systems[id] = edited;

            // Cluster members are served only through their table and rank and never enter the
            // field-star map.
            if (StarClusterMembers.TryParseId(id, out var cluster, out var rank))
            {
                _members[(cluster, rank)] = edited;
                continue;
            }

            // Catalogued stars are reached only through Resolve(StarSystemDef).
            if (generated.IsCatalogued)
                continue;

            // Keyed by the generated seed, while Edited(sample) looks up by the sample's Id, so
            // those two must be the same value.
            _fields[generated.Seed] = new FieldStar(edited,
                StarSystemOverlayComposer.CombinedStar(overlay.LayersFor(id), 0) is { LuminositySolar: not null });
        }
    }

    /// <summary>An unresolved field star's edited stand-in, or <see langword="null"/> where there is none.</summary>
    public StarSystemDef? Edited(ProceduralStarSample sample) =>
        _fields.TryGetValue(sample.Id, out var entry) ? entry.System : null;

    /// <summary>A resolved member's edited stand-in, or <see langword="null"/> where there is none.</summary>
    public StarSystemDef? Edited(StarClusterMembers.Table table, int rank) =>
        _members.GetValueOrDefault((table.ClusterIndex, rank));

    /// <summary>A catalogued star as the player sees it: their edit, or the record itself.</summary>
    public StarSystemDef Resolve(StarSystemDef star) => _systems.GetValueOrDefault(star.Id) ?? star;

    public StarSystemDef Resolve(ProceduralStarSample sample) =>
        Edited(sample) ?? ProceduralGalaxySampler.ToSystem(sample);

    public StarSystemDef Resolve(StarClusterMembers.Table table, int rank) =>
        Edited(table, rank) ?? table.System(rank);

    /// <summary>How the star is drawn: brightness and temperature.</summary>
    /// <remarks>
    /// Where the edit changes the star's luminosity, the brightness is taken from the edited star;
    /// otherwise the sample's own brightness stands.
    /// </remarks>
    public Glyph Appearance(ProceduralStarSample sample) =>
        _fields.TryGetValue(sample.Id, out var entry)
            ? FromStar(entry.System, entry.ChangesLuminosity
                ? GalacticStarLod.LuminosityBrightness(entry.System.Star.LuminositySolar)
                : sample.Brightness)
            : new(sample.Brightness, sample.TemperatureK, sample.IsBlackHole, sample.IsNeutronStar);

    public Glyph Appearance(StarClusterMembers.Table table, int rank)
    {
        var star = Edited(table, rank);
        // An unedited member's brightness comes from its tabled log luminosity: a log of 2 is 100
        // solar luminosities.
        if (star is null)
            return new(StarClusterLook.MemberBrightness(Math.Pow(10, table.LogLuminositySolar(rank))),
                table.TemperatureK(rank), false, false);

        return FromStar(star, StarClusterLook.MemberBrightness(star.Star.LuminositySolar));
    }

    /// <summary>
    /// The black-hole and neutron-star flags follow the edited star's class, so an edit that
    /// changes the class changes the glyph.
    /// </summary>
    private static Glyph FromStar(StarSystemDef star, float brightness) =>
        new(brightness, star.Star.TemperatureK, star.Star.Class == StellarClass.BlackHole,
            star.Star.Class == StellarClass.NeutronStar);

    /// <param name="ChangesLuminosity"><see langword="true"/> where the edit sets the luminosity.</param>
    private readonly record struct FieldStar(StarSystemDef System, bool ChangesLuminosity);

    /// <param name="IsBlackHole">A <see cref="StellarClass.BlackHole"/>.</param>
    /// <param name="IsNeutronStar">A <see cref="StellarClass.NeutronStar"/>.</param>
    public readonly record struct Glyph(float Brightness, double TemperatureK, bool IsBlackHole,
        bool IsNeutronStar);
}
