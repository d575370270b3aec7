namespace GarleZa.Core.Hud;

/// <summary>A told orbit, in the current frame: the apses, eccentricity, and which way the ship is going.
/// Apsis times are seconds until the sweep reaches them; negative is already behind you along the orbit.</summary>
public struct OrbitSummary
{
    /// <summary>
    /// When default-initialised, HasOrbit is false, both body ids are null, and TimeToSoiChange is
    /// zero rather than infinite.
    /// </summary>
    public bool HasOrbit;
    public bool Bound;
    public bool Hyperbolic;

    /// <summary>Which body this orbit is around: hyperbolic flights have no enclosed semi-major axis, so
    /// the pill gets the central body here, not from <see cref="SemiMajorAxis"/>'s sign.</summary>
    public string BodyId;

    /// <summary>Altitudes above the central body's radius, negative meaning the orbit dips into it.</summary>
    public double ApoapsisAltitude;
    /// <summary>
    /// Also measured above the central body's radius, and negative when periapsis lies inside it.
    /// </summary>
    public double PeriapsisAltitude;
    /// <summary>
    /// Apsis times count seconds from now along the orbit; a negative value is already behind the
    /// ship.
    /// </summary>
    public double TimeToApoapsis;
    public double TimeToPeriapsis;

    /// <summary>Full period; meaningful only <see cref="Bound"/>.</summary>
    public double PeriodSeconds;

    public double Eccentricity;
    public double SemiMajorAxis;
    public double OrbitalSpeed;
    public double SurfaceSpeed;

    /// <summary>
    /// Pairs with TimeToImpact below, which is 0 when the orbit clears the terrain.
    /// </summary>
    public bool Suborbital;

    /// <summary>Seconds to ground intercept along a suborbital track; 0 when the orbit clears the terrain.</summary>
    public double TimeToImpact;

    /// <summary>Which SOI crossing the flown orbit's <em>horizon</em> crosses next: the covering node's,
    /// else the parent's fresh <see cref="EscapeModel"/> escape (apoapsis above the SOI, or hyperbolic). This is
    /// not the final resident's ultimate escape. None when the orbit stays inside it.</summary>
    public SoiChangeKind SoiChange;

    /// <summary>The body the ship passes into. Empty when <see cref="SoiChange"/> is None.</summary>
    public string SoiBodyId;

    /// <summary>Seconds from the orbit eval clock to that crossing, so an orbital time-to-event ages the
    /// same frame rate the apses do; infinite when there is no crossing.</summary>
    public double TimeToSoiChange;

    /// <summary>The orbit eval clock, seconds the eval state sits past its epoch: the origin
    /// <see cref="TimeToSoiChange"/> counts from, so a consumer can project that boundary elsewhere.</summary>
    public double SoiChangeEvalTime;
}
