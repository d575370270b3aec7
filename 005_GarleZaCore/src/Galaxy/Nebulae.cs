using System.Collections.Immutable;

using GarleZa.Core.Maths;

namespace GarleZa.Core.Galaxy;

/// <summary>A nebula: either a catalogue region of the Milky Way — a named
/// H II cloud, a planetary nebula, a supernova remnant — or one generated
/// from its own <see cref="Seed"/>.
///
/// <para>Created via an object initializer; the setters are init-only.</para></summary>
public sealed record NebulaDef
{
    /// <summary>A stable identifier.</summary>
    public required string Id { get; init; }

    /// <summary>The display name.</summary>
    public required string Name { get; init; }

    /// <summary>
    /// Kind drives IsDark, which is true only for Dark and MolecularCloud. It also drives
    /// KindLabel, whose fallback arm gives "Molecular cloud" both to MolecularCloud and to any
    /// value not listed there, including one cast from an undefined number. Changing Kind through a
    /// with-expression leaves Look as it was, so the look does not follow the kind by itself.
    /// </summary>
    public required NebulaKind Kind { get; init; }

    /// <summary>Galactic position, light-years, the origin at Sol.</summary>
    public required Vec2D PositionLightYears { get; init; }

    /// <summary>Distance from Sol, light-years.</summary>
    public required double DistanceLightYears { get; init; }

    /// <summary>Radius, light-years.</summary>
    public required double RadiusLightYears { get; init; }

    /// <summary>Length ÷ width of the emission — <c>1</c> is round.</summary>
    public double AxisRatio { get; init; } = 1.0;

    /// <summary>Which way the long axis points, radians.</summary>
    public double OrientationRadians { get; init; }

    /// <summary>Prose describing the nebula.</summary>
    public required string Description { get; init; }

    /// <summary>The catalogue system at its centre, if there is one.</summary>
    public string? CentralSystemId { get; init; }

    /// <summary>How far along <see cref="Axis"/> from
    /// <see cref="PositionLightYears"/> the apex lies. <c>0</c> is
    /// concentric.</summary>
    public double StandoffLightYears { get; init; }

    /// <summary>Where the data came from.</summary>
    public string? Source { get; init; }

    /// <summary>The seed the generated detail is drawn from.</summary>
    public required ulong Seed { get; init; }

    /// <summary>
    /// Required and never derived from Kind, so a nebula may carry another kind's look.
    /// NebulaLook.ForKind(Kind) gives the usual one. Both types are records, so two nebulae compare
    /// equal only when their looks also match member by member.
    /// </summary>
    public required NebulaLook Look { get; init; }

    /// <summary>The full diameter, light-years.</summary>
    public double DiameterLightYears => RadiusLightYears * 2;

    /// <summary>The long axis, as a unit vector in the same plane as
    /// <see cref="PositionLightYears"/>.</summary>
    public Vec2D Axis => new(DeterministicMath.Cos(OrientationRadians), DeterministicMath.Sin(OrientationRadians));

    /// <summary><see cref="PositionLightYears"/> moved out along
    /// <see cref="Axis"/> by <see cref="StandoffLightYears"/>.</summary>
    public Vec2D ApexLightYears =>
        PositionLightYears + Axis * StandoffLightYears;

    /// <summary>Whether this is a dark nebula or a molecular cloud.</summary>
    public bool IsDark =>
        Kind is NebulaKind.Dark or NebulaKind.MolecularCloud;

    /// <summary>The kind's own words, localised.</summary>
    public string KindLabel => Kind switch
    {
        NebulaKind.Emission => Loc.T("Emission nebula"),
        NebulaKind.Reflection => Loc.T("Reflection nebula"),
        NebulaKind.Dark => Loc.T("Dark nebula"),
        NebulaKind.Planetary => Loc.T("Planetary nebula"),
        NebulaKind.SupernovaRemnant => Loc.T("Supernova remnant"),
        NebulaKind.Superbubble => Loc.T("Superbubble"),
        NebulaKind.BowShock => Loc.T("Bow shock"),
        _ => Loc.T("Molecular cloud"),
    };
}

/// <summary>How a nebula is shaped and lit.</summary>
public sealed record NebulaLook
{
    /// <summary>
    /// ForKind maps Emission and Reflection to Region, Planetary to Ring, SupernovaRemnant to
    /// Shell, Superbubble to Bubble and BowShock to Bow. Dark and the fallback arm, which covers
    /// MolecularCloud and unlisted values, both map to Cloud. Members left out of an initializer
    /// take the defaults declared here rather than zero: Turbulence 0.5, Brightness 0.8,
    /// Completeness 1, Shells 1 and Waist 0.35. So every ForKind look has one shell and a 0.35
    /// waist, and the Dark look, which sets no Dust, Cavity or Completeness, gets 0, 0 and 1.
    /// ForKind never sets Pillars, Spokes, CoreStar or Bulb, so every kind's default look leaves
    /// them at zero.
    /// </summary>
    public required NebulaShape Shape { get; init; }

    /// <summary>The dominant emission / dust colour.</summary>
    public required (double R, double G, double B) Primary { get; init; }

    /// <summary>The second hue.</summary>
    public required (double R, double G, double B) Secondary { get; init; }

    /// <summary>How much of the emission is <i>not</i>
    /// <see cref="Primary"/>.</summary>
    public double SecondaryShare { get; init; }

    /// <summary>Radial span of <see cref="Secondary"/> — <c>0</c> centre,
    /// <c>1</c> the radius.</summary>
    public (double Inner, double Outer) SecondaryAt { get; init; }

    /// <summary>How dark the absorbing dust runs.</summary>
    public double Dust { get; init; }

    /// <summary>How empty the middle is.</summary>
    public double Cavity { get; init; }

    /// <summary>How strong the displacement of the boundary and the
    /// filaments is.</summary>
    public double Turbulence { get; init; } = 0.5;

    /// <summary>The final alpha's ceiling.</summary>
    public double Brightness { get; init; } = 0.8;

    /// <summary>Below <c>1</c> the shape is open and broken, at <c>1</c> it
    /// is closed.</summary>
    public double Completeness { get; init; } = 1.0;

    /// <summary>How many finger-pillars poke out of the face.</summary>
    public int Pillars { get; init; }

    /// <summary>How many radial ridges cross the disc.</summary>
    public int Spokes { get; init; }

    /// <summary>Bright knots at the very centre.</summary>
    public double CoreStar { get; init; }

    /// <summary>How strongly it darkens what lies behind it.</summary>
    public double Backdrop { get; init; }

    /// <summary>How many thin concentric shells break the body up.</summary>
    public int Shells { get; init; } = 1;

    /// <summary>An hourglass's waist — how empty it is between its
    /// cavities.</summary>
    public double Waist { get; init; } = 0.35;

    /// <summary>How much of the face still <i>fills</i> wherever
    /// <see cref="Cavity"/> is high — <c>0</c> a clean hole, <c>1</c>
    /// a solid bulb.</summary>
    public double Bulb { get; init; }

    /// <summary>The kind's own look.</summary>
    public static NebulaLook ForKind(NebulaKind kind) => kind switch
    {
        NebulaKind.Emission => new()
        {
            Shape = NebulaShape.Region,
            Primary = (1.00, 0.30, 0.40),
            Secondary = (0.45, 0.90, 0.85),
            SecondaryShare = 0.35,
            Dust = 0.35,
            Cavity = 0.20,
            Turbulence = 0.60,
            Brightness = 0.85,
        },
        NebulaKind.Reflection => new()
        {
            Shape = NebulaShape.Region,
            Primary = (0.45, 0.62, 1.00),
            Secondary = (0.85, 0.92, 1.00),
            SecondaryShare = 0.50,
            Dust = 0.25,
            Cavity = 0.0,
            Turbulence = 0.35,
            Brightness = 0.65,
        },
        NebulaKind.Dark => new()
        {
            Shape = NebulaShape.Cloud,
            Primary = (0.045, 0.034, 0.028),
            Secondary = (0.90, 0.35, 0.35),
            SecondaryShare = 0.0,
            Turbulence = 0.60,
            Brightness = 0.9,
            Backdrop = 0.30,
        },
        NebulaKind.Planetary => new()
        {
            Shape = NebulaShape.Ring,
            Primary = (1.00, 0.32, 0.30),
            Secondary = (0.35, 0.85, 0.95),
            SecondaryShare = 0.60,
            Cavity = 0.0,
            Turbulence = 0.3,
            Brightness = 0.9,
        },
        NebulaKind.SupernovaRemnant => new()
        {
            Shape = NebulaShape.Shell,
            Primary = (1.00, 0.36, 0.30),
            Secondary = (0.40, 0.85, 0.90),
            SecondaryShare = 0.40,
            Dust = 0.0,
            Turbulence = 0.50,
            Brightness = 0.85,
            Completeness = 0.8,
        },
        NebulaKind.Superbubble => new()
        {
            Shape = NebulaShape.Bubble,
            Primary = (0.24, 0.17, 0.12),
            Secondary = (0.60, 0.55, 0.95),
            SecondaryShare = 0.20,
            Turbulence = 0.50,
            Brightness = 0.40,
            Completeness = 0.90,
        },
        NebulaKind.BowShock => new()
        {
            Shape = NebulaShape.Bow,
            Primary = (1.00, 0.34, 0.20),
            Secondary = (0.32, 0.76, 0.58),
            SecondaryShare = 0.70,
            Cavity = 0.0,
            Turbulence = 0.50,
            Brightness = 0.90,
        },
        _ => new()
        {
            Shape = NebulaShape.Cloud,
            Primary = (0.06, 0.045, 0.036),
            Secondary = (0.90, 0.35, 0.35),
            SecondaryShare = 0.0,
            Cavity = 0.0,
            Turbulence = 0.70,
            Brightness = 0.6,
            Backdrop = 0.20,
        },
    };
}
