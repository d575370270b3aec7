namespace GarleZa.Core.Galaxy;

using System;
using System.Collections.Generic;
using System.Threading;
using GarleZa.Core.Bodies;
using GarleZa.Core.Codec;
using GarleZa.Core.Sim;

/// <summary>
/// Which body catalogue a star resolves to: Sol's hand-authored system comes from the game, every
/// other star's from the shared generator — which is what makes a system cost nothing until the
/// ship arrives, and cost the same on every machine when it does.
/// </summary>
public static class StarSystemContent
{
  // Fallbacks for a galactic core whose galaxy gives none.
  private const double ClusterCoreAccretion = 0.04;
  private const double ClusterCoreStarFormation = 0.0;

  /// <summary>
  /// Sol's catalogue, once the game has named it. Null before that: the data files are the game's,
  /// and nothing here reaches past the core to find them.
  /// </summary>
  private static IReadOnlyList<BodyDef> _sol;

  /// <summary>
  /// Before a publish, every read goes to SolarSystem.DefaultCatalog(). Volatile.Read sees a list
  /// published from another thread.
  /// </summary>
  public static IReadOnlyList<BodyDef> SolCatalog => Volatile.Read(ref _sol) ?? SolarSystem.DefaultCatalog();

  public static void PublishSolCatalog(IReadOnlyList<BodyDef> bodies)
  {
    ArgumentNullException.ThrowIfNull(bodies);
    // A later publish replaces the earlier list for every later read.
    Volatile.Write(ref _sol, bodies);
  }

  /// <summary>The star's catalogue with the current overlay's edits applied.</summary>
  public static IReadOnlyList<BodyDef> BuildCatalog(StarSystemDef star) => BuildCatalog(star, GalaxyOverlay.Current);

  /// <summary>
  /// The star's catalogue with <i>one specific</i> overlay's edits applied; the overlay itself decides
  /// how its layers combine, so a caller never re-derives it.
  /// </summary>
  public static IReadOnlyList<BodyDef> BuildCatalog(StarSystemDef star, GalaxyOverlay overlay)
  {
    ArgumentNullException.ThrowIfNull(star);
    ArgumentNullException.ThrowIfNull(overlay);
    // The overlay's deep-sky data is in force for both the edited and the unedited builds in this
    // block.
    using (DeepSkyCatalog.Use(overlay.DeepSky))
    {
      if (!overlay.Edits(star.Id)) return BaseCatalog(star);
      // The errors are not read here, but the build wants a sink.
      var errors = new CodecErrors();
      // A build that returns null falls back to the unedited catalogue, and its errors are
      // dropped.
      return overlay.TryBuild(star, BaseCatalog, errors) ?? BaseCatalog(star);
    }
  }

  /// <summary>
  /// The star's <i>unedited</i> catalogue — Sol's hand-authored one, a known real system's, a galactic
  /// core's, or a generated one. Also the chain start the overlay builds its edits on.
  /// </summary>
  public static IReadOnlyList<BodyDef> BaseCatalog(StarSystemDef star)
  {
    ArgumentNullException.ThrowIfNull(star);
    // Order matters: Sol, then known real systems, then cores, then the generator. An id that
    // matches an earlier rule never reaches the later ones.
    if (star.Id == "sol") return SolCatalog;

    // A real system outranks the generators.
    var known = KnownStarSystemCatalog.TryGet(star.Id);
    if (known is not null) return known.BuildCatalog();

    if (star.Id.StartsWith("core-", StringComparison.Ordinal))
    {
      // A galaxy's own nucleus accretion and star formation, when given, win over the fallbacks.
      var galaxy = GalaxyCatalog.TryById(star.GalaxyId) ?? CosmicWeb.TryGalaxyById(star.GalaxyId);
      return GalaxyCoreSystem.BuildCatalog(star, galaxy?.NucleusAccretion ?? ClusterCoreAccretion, galaxy?.StarFormation ?? ClusterCoreStarFormation);
    }
    // Only a scale of exactly 1 skips UniverseBodyScale.
    return star.BodyLengthScale == 1 ? ProceduralStarSystemGenerator.BuildCatalog(star)
      : UniverseBodyScale.Build(star, ProceduralStarSystemGenerator.BuildCatalog);
  }

  public static SolarSystem Build(StarSystemDef star, SolarSystemScale scale, TerrainGeneration terrainGeneration)
    => SolarSystem.FromCatalog(BuildCatalog(star), scale, terrainGeneration);

  public static SolarSystem Build(StarSystemDef star, SolarSystemScale scale, TerrainGeneration terrainGeneration, GalaxyOverlay overlay)
    => SolarSystem.FromCatalog(BuildCatalog(star, overlay), scale, terrainGeneration);

  /// <summary>
  /// Touches each body's lazily built material field and surface — called once, before the system
  /// turns on screen or is entered.
  /// </summary>
  public static IReadOnlyList<BodyDef> Warm(IReadOnlyList<BodyDef> catalog, SolarSystemScale scale, TerrainGeneration terrainGeneration)
  {
    ArgumentNullException.ThrowIfNull(catalog);
    // This system is thrown away. Only the bodies' lazy state warmed through it matters, and the
    // same catalogue instance is returned.
    var system = SolarSystem.FromCatalog(catalog, scale, terrainGeneration);
    foreach (var body in system.Bodies)
    {
      // Reading the property is enough to build it.
      _ = body.MaterialField;
      body.SurfaceRadiusAt(0);
    }
    return catalog;
  }
}
