using GarleZa.Core.Maths;

namespace GarleZa.Core.Galaxy;

/// <summary>
/// Immutable data for a single cosmic structure in the catalog.
/// </summary>
/// <remarks>
/// <para>
/// Every value needed to construct the structure's density profile is
/// stored here. The same record feeds the vertex generator, the palette
/// builder, and any debug visualisation.
/// </para>
/// <para>
/// <see cref="OrientationRadians"/> is a build-time knob. Structures are
/// stored axis-aligned in the shipped catalog so palette factories stay
/// "pure position → colour". Setting to a non-zero value rotates the
/// structure at sampling time by shifting the sampling point into the
/// structure's local frame. This lets modders tweak individual structures
/// without pre-computing rotated copies.
/// </para>
/// </remarks>
public sealed record CosmicStructureDef
{
    /// <summary>Unique identifier, typically derived from the FITS ID.</summary>
    public required string Id { get; init; }

    /// <summary>Display name for selection menus.</summary>
    public required string Name { get; init; }

    /// <summary>Which completeness bracket this entry belongs to.</summary>
    public required CosmicStructureKind Kind { get; init; }

    /// <summary>Position of the structure's centre in galactic frame.</summary>
    public required Vec2D PositionLightYears { get; init; }

    /// <summary>
    /// Distance from the solar system centre, in light-years.
    /// Advisory — used by the biome-sector assigner for angular size.
    /// </summary>
    public required double DistanceLightYears { get; init; }

    /// <summary>Characteristic radius — the length scale over which density is felt.</summary>
    public required double RadiusLightYears { get; init; }

    /// <summary>Peak density multiplier. Clusters ≥ 1, superclusters ~0.3–0.7, filaments ~0.15–0.5.</summary>
    public required double Strength { get; init; }

    /// <summary>Per-structure elongation hint. 1 = spherical, &gt;1 = elongated along semi-minor axis.</summary>
    public double Elongation { get; init; } = 1.0;

    /// <summary>
    /// Rotation of the structure's long axis, in radians, measured
    /// counter-clockwise from the +X axis.
    /// </summary>
    /// <remarks>
    /// <para>
    /// Defaults to <c>0</c>, which preserves the original behaviour of
    /// the shipped catalog (axis-aligned along +X). Setting a non-zero
    /// value applies the rigid-body rotation at sampling time by
    /// shifting the sampling point into the structure's local frame
    /// before density evaluation, so palette factories remain pure
    /// functions of position.
    /// </para>
    /// </remarks>
    public double OrientationRadians
    {
        get => _orientation;
        // The cosine and sine are cached here, so each distance sample does no trigonometry. A
        // with-expression that sets OrientationRadians runs this setter again, so the cached pair
        // stays in step with the angle.
        init
        {
            _orientation = value;
            _axisCos = DeterministicMath.Cos(value);
            _axisSin = DeterministicMath.Sin(value);
        }
    }

    private readonly double _orientation;

    // Precomputed at init; identity when orientation = 0.
    private readonly double _axisCos = 1.0;
    /// <summary>
    /// Left at zero, and with _axisCos at 1, when OrientationRadians is never set, so the rotation
    /// is the identity.
    /// </summary>
    private readonly double _axisSin;

    /// <summary>FITS provenance tag, e.g. "GC93" or "SCL".</summary>
    public string Source { get; init; }

    /// <summary>True for structures whose physical reality is not yet confirmed.</summary>
    public bool IsDisputed { get; init; }

    /// <summary>
    /// Normalised ellipsoidal distance from <paramref name="positionLightYears"/>
    /// to this structure's centre. Returns <c>1</c> one radius out along
    /// the long axis regardless of orientation; less than <c>1</c> inside the
    /// structure, greater than <c>1</c> outside. The <see cref="OrientationRadians"/>
    /// knob rotates the long axis counter-clockwise from +X.
    /// </summary>
    /// <remarks>
    /// Computed inline (not via <c>Vec2D.Subtract</c>). The rotation
    /// is precomputed at init via <see cref="_axisCos"/> / <see cref="_axisSin"/>;
    /// for the default orientation these are <c>1</c> and <c>0</c>.
    /// </remarks>
    public double NormalizedDistance(Vec2D positionLightYears)
    {
        double dx = positionLightYears.X - PositionLightYears.X;
        double dy = positionLightYears.Y - PositionLightYears.Y;
        // Projects the offset onto the long axis by rotating it by minus the orientation. With
        // orientation π/2 and an offset of (0, R), along = 1 and across = 0, giving 1.
        double along = (dx * _axisCos + dy * _axisSin) / RadiusLightYears;
        // Elongation scales only the cross-axis term. With Elongation 2, a point R/2 out across
        // the axis already reaches 1, so the boundary ellipse is half as wide as it is long.
        double across = (-dx * _axisSin + dy * _axisCos) * Elongation / RadiusLightYears;
        // Values below 1 are inside that ellipse. A zero RadiusLightYears makes the result
        // infinite, or NaN at the centre itself.
        return System.Math.Sqrt(along * along + across * across);
    }
}
