namespace GarleZa.Core.Bodies;

/// <summary>One engineered terrain feature: a crater, volcano, mountain, hill, mesa or basin, centred
/// at a longitude/latitude with a size, height and orientation. Features are authored over the body -
/// pick a shape, a centre and a size - typically the big distinguishing landforms of a body (Olympus
/// Mons, Valles Marineris) or ones that carry a name for the map. A body's features are generated with
/// its other terrain ingredients (<c>TerrainDef.Features</c>), applied on top of the fractal and layered
/// surface.</summary>
public readonly record struct TerrainFeatureDef {
    /// <summary>Declared so the property initializers run for new(); default(TerrainFeatureDef) still skips them.</summary>
    public TerrainFeatureDef() { }

    /// <summary>The feature's shape kind.</summary>
    public TerrainFeatureShape Shape { get; init; }

    /// <summary>How the feature is oriented, in radians. Craters and volcanoes are round and ignore it; a
    /// mountain line or a mesa uses it to set its long axis (on topo and OBJ exports, where a mesa's length
    /// runs along its axis).</summary>
    public double AngleRad { get; init; }

    /// <summary>Feature diameter (or, for a mountain, its length), metres.</summary>
    public double WidthMetres { get; init; } = 1000.0;

    /// <summary>Peak height above the surrounding terrain (or, for a crater and basin, the depth below it),
    /// metres.</summary>
    public double HeightMetres { get; init; } = 100.0;

    /// <summary>The name, if the feature has one - shown on the map and carried in exports. Null for an
    /// unnamed feature.</summary>
    public string? Name { get; init; }

    /// <summary>Whether the feature is charted on the topographic map, as a visible point with its name.
    /// An unnamed feature is not charted regardless of this.</summary>
    public bool ShowOnMap { get; init; }

    /// <summary>The chart marker's size class, derived from this feature's dimensions (IAU volume when a
    /// height is set, footprint otherwise) - the same classification the other 3D objects' markers use.
    /// Only shown while <see cref="ShowOnMap"/> is on; an unnamed feature is never charted regardless.</summary>
    public MapImportance MapImportance { get; init; } = MapImportance.Notable;
}
