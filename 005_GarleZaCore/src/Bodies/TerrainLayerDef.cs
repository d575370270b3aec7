namespace GarleZa.Core.Bodies;

/// <summary>One authored terrain elevation layer: a shape kind, its repetition count and a signed peak
/// height in metres. In its own body terrain's layer stack, a body's layers are ordered earliest first and
/// summed to form the outward displacement of the planet's surface above its fractal bulk, before it is
/// derived, it is purely a height field over each face's unit-sphere patches.</summary>
public readonly record struct TerrainLayerDef {
    /// <summary>Declared so the property initializers run for new(); default(TerrainLayerDef) still skips them.</summary>
    public TerrainLayerDef() { }

    /// <summary>The detail fraction that gives back a layer's exact authored geometry - a range edge of
    /// exactly the repetition spacing, a crater rim of exactly one crater width: the default for every
    /// layer.</summary>
    public const double DefaultDetail = 0.5;

    /// <summary>the layer's shape kind.</summary>
    public TerrainLayerShape Shape { get; init; }

    /// <summary>How many times the shape repeats around the body: more repetitions spacing them further apart and
    /// finer, for the random shapes (rough, dunes) the overall scale of the texture. A crater layer's is rounded
    /// up to a whole number of rings, the rings all one crater width apart.</summary>
    public int Repetitions { get; init; } = 12;

    /// <summary>The layer's peak height, metres, negative a trench or canyon for a layer that has one. Zero is
    /// a neutral layer, off until it is changed.</summary>
    public double HeightMetres { get; init; }

    /// <summary>The seed for the shape's random layout (and for noisy masking): each layer draws independently,
    /// so the same seeds reproduce the same terrain. Ignored by the deterministic shapes.</summary>
    public int Seed { get; init; }

    /// <summary>
    /// The shape's sharpness control, a fraction in [0, 1] of its span the way repetitions is a count of
    /// it: how much of one span a layer's mountain rock fills; how much of a cell neighbours every dune or
    /// wave blends across; a crater's rim in craters and the central peak in volcanoes; the share of a
    /// mesa's spacing its walls cover; a hill range's ridges in mountains and the ground between them
    /// in hills. <see cref="DefaultDetail"/> gives back the range edge, crater rim, dune ripple envelope,
    /// wall or hill silhouette the layer had before the detail control existed.
    /// </summary>
    public double Detail { get; init; } = DefaultDetail;

    /// <summary>The zero-based layer index whose terrain gates this one - areas where the layer below is flat
    /// take none of this layer's height, rough, eroded or already smoothed by the gate (the mask's own
    /// layer excepted). -1 (the default) is no mask; a reference to a deleted or moved-forward layer
    /// simply has no effect. The mask must come earlier than this layer, a forward reference is clamped
    /// to none.</summary>
    public int MaskLayer { get; init; } = -1;

    /// <summary>Gate in the floor's place: this layer's terrain survives only where the layer below is flat;
    /// irregular terrain blanks this layer to zero. The hard cut is a ramp over the masking layer's own
    /// range, so the boundary lands exactly on the layer below's own top and floor - and irregular terrain
    /// no higher than a floor reading flat still keeps what rises past it.</summary>
    public bool MaskInverted { get; init; }

    /// <summary>Whether the layer takes part in the shape - off, it is skipped as if it were neutral, without
    /// being removed or reordered.</summary>
    public bool Enabled { get; init; } = true;
}
