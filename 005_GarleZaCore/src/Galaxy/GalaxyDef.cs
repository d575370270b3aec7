using GarleZa;
using GarleZa.Core.Maths;

namespace GarleZa.Core.Galaxy;

/// <summary>
/// The deterministic description of one island universe: where it sits on the
/// large-scale structure map and how it is built internally. Everything that
/// shapes its form is an explicit field, so a catalogue galaxy and a procedurally
/// generated one share this one definition — and therefore one renderer.
/// </summary>
public sealed record GalaxyDef
{
    /// <summary>
    /// Backing field for OrientationRadians, so the init accessor can keep the cached cosine and
    /// sine in step with every assignment, including one made in a with expression.
    /// </summary>
    private readonly double _orientation;

    /// <summary>Stable identifier, e.g. "andromeda-m31" or "procedural-7c2f9a81-3d2".</summary>
    public required string Id { get; init; }

    /// <summary>Display name — the catalogued name, or a procedural one.</summary>
    public required string Name { get; init; }

    /// <summary>Coarse shape class, used for chips, filtering and the info panel.</summary>
    public required GalaxyMorphology Morphology { get; init; }

    /// <summary>
    /// Signed galactic Cartesian position relative to the home galaxy, in light years.
    /// </summary>
    public required Vec2D PositionLightYears { get; init; }

    /// <summary>
    /// Straight-line distance in light years.
    /// </summary>
    public required double DistanceLightYears { get; init; }

    /// <summary>
    /// Outer radial cut-off of the disc or halo, in light years. This is the radius of
    /// the ring the density fades out to, so <c>DiameterLightYears</c> is twice it.
    /// </summary>
    public required double RadiusLightYears { get; init; }

    /// <summary>
    /// In-plane orientation. For discs the long axis is along this angle; spiral arms
    /// are phased from it, so changing it rotates the whole pattern.
    /// </summary>
    public double OrientationRadians
    {
        // This returns the angle exactly as assigned, with no wrapping into a range. An angle of
        // 7.0 reads back as 7.0, although its cosine and sine match those of about 0.717.
        get => _orientation;
        // Init accessors in an object initializer run after the property initializers, so the
        // cached values set here replace the defaults of cos 1 and sin 0. A with expression that
        // sets OrientationRadians runs this accessor again, so the copy's cache follows the new
        // angle. A copy that leaves the angle alone keeps the source's cached pair.
        init
        {
            // The raw angle is stored first and the cache is derived from it. A record never holds
            // a cosine or sine that disagrees with its own angle, and record equality, which
            // compares these fields too, stays consistent.
            _orientation = value;
            // Cosine and sine come from DeterministicMath rather than being computed by each
            // reader. Every consumer therefore uses the same stored pair. For example, an angle of
            // π/2 gives a cosine near 0 and a sine near 1.
            OrientationCos = DeterministicMath.Cos(value);
            OrientationSin = DeterministicMath.Sin(value);
        }
    }

    /// <summary>(cos, sin) of <see cref="OrientationRadians" />, for orientation-independent math.</summary>
    public double OrientationCos { get; private init; } = 1;
    /// <summary>
    /// The private init means only OrientationRadians can set this pair, so callers cannot give an
    /// inconsistent cosine and sine. With no orientation given, the defaults of cos 1 and sin 0
    /// match an angle of 0, which is what the getter returns.
    /// </summary>
    public double OrientationSin { get; private init; }

    /// <summary>
    /// Intrinsic shape: ≤ 1 is the minor/major axis ratio. 1 = round.
    /// </summary>
    public double AxisRatio { get; init; } = 1;

    /// <summary>
    /// Intrinsic spiral winding: +1 trailing logarithmic, -1 leading logarithmic, 0 none.
    /// </summary>
    public int ArmWinding { get; init; } = 1;

    /// <summary>Intrinsic spiral arm count.</summary>
    public int ArmCount { get; init; } = 2;

    /// <summary>Arm pitch angle in radians. Low values are tightly wound; high values are open.</summary>
    public double ArmPitchRadians { get; init; } = 0.26;

    /// <summary>Phase angle that anchors the intrinsic spiral in the galaxy plane.</summary>
    public double ArmPhaseRadians { get; init; }

    /// <summary>A bar's half-length as a fraction of the disc radius. 0 is no bar.</summary>
    public double BarFraction { get; init; }

    /// <summary>The bar's orientation in the plane, in radians.</summary>
    public double BarAngleRadians { get; init; }

    /// <summary>Relative weight of the central bulge/core.</summary>
    public double BulgeWeight { get; init; } = 0.4;

    /// <summary>Central stellar density scale (arbitrary units before tone mapping).</summary>
    public double StarDensityPeak { get; init; } = 2;

    /// <summary>Hubble morphological stage on the standard numeric scale (de Vaucouleurs).</summary>
    public double HubbleStage { get; init; } = 3;

    /// <summary>Coarse shape class the star-cloud composer is keyed off (spiral/ring/lenticular/…), independent
    /// of the continuous Hubble stage. <see cref="GalaxyArmStyle.Natural" /> lets the morphology
    /// and stage decide the composition; a specific style forces that composition exactly.</summary>
    public GalaxyArmStyle ArmStyle { get; init; }

    /// <summary>How bright the arms are against the inter-arm disc.</summary>
    public double ArmContrast { get; init; } = 0.6;

    /// <summary>How much diffuse dust mats the disc, 0..1.</summary>
    public double Dust { get; init; } = 0.4;

    /// <summary>How much of the galaxy is forming stars, 0..1. An early type that has shed its gas sits near 0.</summary>
    public double StarFormation { get; init; } = 0.5;

    /// <summary>Bulge axis ratio 0..1 (1 round, lower flatter).</summary>
    public double BulgeAxisRatio { get; init; } = 0.8;

    /// <summary>The bulge's reach, as a fraction of the disc radius.</summary>
    public double BulgeRadiusFraction { get; init; }

    /// <summary>Inner-ring radius as a fraction of the disc.</summary>
    public double InnerRingFraction { get; init; }

    /// <summary>Polar-jet strength 0..1 — faint polar streaks, chiefly around active galaxies.</summary>
    public double JetFraction { get; init; }

    /// <summary>Polar-jet direction, radians.</summary>
    public double JetAngleRadians { get; init; }

    /// <summary>Tidal tails/arcs 0..1 — the stellar streams thrown out by an interacting galaxy.</summary>
    public double TidalTails { get; init; }

    /// <summary>Tidal-tail count. Ignored when <see cref="TidalTails" /> is 0.</summary>
    public int TailCount { get; init; } = 2;

    /// <summary>Pitch of the lines the tails are laid along, in radians. Ignored when
    /// <see cref="TidalTails" /> is 0.</summary>
    public double TailPitchRadians { get; init; } = 0.61;

    /// <summary>Where the tail lines sit, in radians. Ignored when <see cref="TidalTails" /> is 0.</summary>
    public double TailAngleRadians { get; init; } = double.NaN;

    /// <summary>Dust filaments 0..1.</summary>
    public double DustFilaments { get; init; }

    /// <summary>Faint concentric shells 0..1.</summary>
    public double Shells { get; init; }

    /// <summary>Scales the tidal tails' width (1 = native).</summary>
    public double TailWidth { get; init; } = 1;

    /// <summary>Lopsided asymmetry 0..1.</summary>
    public double Lopsided { get; init; }

    /// <summary>Eye-like ocular lens amount 0..1.</summary>
    public double Ocular { get; init; }

    /// <summary>H-II emission glow.</summary>
    public double HiiGlow { get; init; }

    /// <summary>Optional faint collimated outflow 0..1.</summary>
    public double Outflow { get; init; }

    /// <summary>Central black-hole mass in solar masses. Null when unknown.</summary>
    public double? CentralBlackHoleSolarMasses { get; init; }

    /// <summary>True when <see cref="CentralBlackHoleSolarMasses" /> is a derived estimate rather than a published value.</summary>
    public bool BlackHoleIsEstimated { get; init; }

    /// <summary>Fraction 0..1 of the core that is a tiny nuclear accretion source.</summary>
    public double NucleusAccretion { get; init; } = 0.12;

    /// <summary>Inferred history tag for analytic filters (e.g. "merger-remnant"). Null for most galaxies.</summary>
    public string? Group { get; init; }

    /// <summary>True for catalogued hero galaxies; false for procedurally generated ones.</summary>
    public bool IsKnown { get; init; }

    /// <summary>
    /// Per-galaxy variation seed.
    /// </summary>
    public ulong Seed { get; init; }

    /// <summary>In-axis-plane diameter, in light years. Note this is the *outer* ring, not a measured std. deviation.</summary>
    public double DiameterLightYears => RadiusLightYears * 2;
    /// <summary>Short label for the detail panel and tooltip.</summary>
    public string KindLabel => Morphology switch
    {
        GalaxyMorphology.BarredSpiral => Loc.T("barred spiral"),
        GalaxyMorphology.Lenticular => Loc.T("lenticular"),
        GalaxyMorphology.Elliptical => Loc.T("elliptical"),
        GalaxyMorphology.DwarfElliptical => Loc.T("dwarf elliptical"),
        GalaxyMorphology.DwarfSpheroidal => Loc.T("dwarf spheroidal"),
        GalaxyMorphology.Irregular => Loc.T("irregular"),
        GalaxyMorphology.DwarfIrregular => Loc.T("dwarf irregular"),
        GalaxyMorphology.Ring => Loc.T("ring"),
        _ => Loc.T("spiral"),
    };
    /// <summary>Full class name ("Barred spiral galaxy").</summary>
    public string KindGalaxyLabel => Morphology switch
    {
        GalaxyMorphology.BarredSpiral => Loc.T("Barred spiral galaxy"),
        GalaxyMorphology.Lenticular => Loc.T("Lenticular galaxy"),
        GalaxyMorphology.Elliptical => Loc.T("Elliptical galaxy"),
        GalaxyMorphology.DwarfElliptical => Loc.T("Dwarf elliptical galaxy"),
        GalaxyMorphology.DwarfSpheroidal => Loc.T("Dwarf spheroidal galaxy"),
        GalaxyMorphology.Irregular => Loc.T("Irregular galaxy"),
        GalaxyMorphology.DwarfIrregular => Loc.T("Dwarf irregular galaxy"),
        GalaxyMorphology.Ring => Loc.T("Ring galaxy"),
        _ => Loc.T("Spiral galaxy"),
    };
}
