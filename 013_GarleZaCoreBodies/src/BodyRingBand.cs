namespace GarleZa.Core.Bodies;

/// <summary>
/// One layer of a body's ring: its radii, colour, alpha and ringlet texture.
/// </summary>
public sealed class BodyRingBand
{
    /// <summary>The ringlet default amplitude.</summary>
    public const double DefaultRinglets = 0.35;

    /// <summary>The ringlet scale default.</summary>
    public const double DefaultRingletScale = 1;

    /// <summary>The layer's own seed.</summary>
    public int Seed { get; init; }

    /// <summary>
    /// Matches the ring's fallback inner. With the default outer of 1.5, a default band passes the
    /// inner-below-outer check.
    /// </summary>
    public double InnerRadiusFraction { get; init; } = BodyRings.FallbackInner;

    /// <summary>The outer edge as a fraction of the surface radius.</summary>
    public double OuterRadiusFraction { get; init; } = 1.5;

    /// <summary>Packed <c>0xAARRGGBB</c>.</summary>
    public uint Color { get; init; } = 0xFFC9B98F;

    /// <summary>Layer alpha. Must lie in <c>[0, 1]</c>.</summary>
    public float Alpha { get; init; } = 0.55f;

    /// <summary>
    /// How much of the layer is broken into ringlets, in <c>[0, 1]</c>.
    /// </summary>
    public double Ringlets { get; init; } = DefaultRinglets;

    /// <summary>Ringlet scale. Must lie in <c>[0.1, 10]</c>.</summary>
    public double RingletScale { get; init; } = 1;

    /// <summary>The ringlet scale's bounds, for validation and numeric authoring edges.</summary>
    public const double MinimumRingletScale = 0.1;
    /// <summary>
    /// BodyRings.Issue treats both bounds as inclusive. The RingletScale default is a literal 1, so
    /// changing DefaultRingletScale alone moves no default.
    /// </summary>
    public const double MaximumRingletScale = 10;
}
