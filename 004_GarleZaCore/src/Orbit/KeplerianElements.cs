using System;
using GarleZa.Core.Maths;
using GarleZa.Core.Sim;

namespace GarleZa.Core.Orbit;

/// <summary>
/// A planar conic about a body with parameter Mu. After construction, only the elliptic cache below
/// changes.
/// </summary>
public sealed class KeplerianElements
{
    private EllipticTerms _ellipticTerms;
    private int _ellipticUses;

    public double Mu { get; }
    public double SemiMajorAxis { get; }
    public bool Prograde { get; }
    public double Eccentricity { get; }
    public double ArgumentOfPeriapsis { get; }
    public double TrueAnomalyAtEpoch { get; }

    /// <summary>
    /// Derives p = a(1 - e^2). For a = 10 and e = 0.6, p = 6.4. There is no epoch state, so
    /// IsRadialRail is always false.
    /// </summary>
    public KeplerianElements(
        double mu,
        double semiMajorAxis,
        double eccentricity,
        double argumentOfPeriapsis,
        double trueAnomalyAtEpoch,
        bool prograde = true)
        : this(mu, semiMajorAxis, eccentricity, argumentOfPeriapsis,
            trueAnomalyAtEpoch, prograde, semiMajorAxis * (1.0 - eccentricity * eccentricity), null)
    {
    }

    internal KeplerianElements(
        double mu,
        double semiMajorAxis,
        double eccentricity,
        double argumentOfPeriapsis,
        double trueAnomalyAtEpoch,
        bool prograde,
        double semiLatusRectum,
        OrbitState? epochState)
    {
        Mu = mu;
        SemiMajorAxis = semiMajorAxis;
        Eccentricity = eccentricity;
        ArgumentOfPeriapsis = argumentOfPeriapsis;
        TrueAnomalyAtEpoch = trueAnomalyAtEpoch;
        Prograde = prograde;
        SemiLatusRectum = semiLatusRectum;
        EpochState = epochState;
    }

    // The same conic viewed under a clock ratio r, with no change to
    // its path: along an orbit dt = h/(mu r^2) ds, so speeding the
    // clock by r is mu' = mu r^2 with the shape (and its frame rotation)
    // untouched. The epoch state carries its velocity to match,
    // because that velocity now pairs with the time scale the renderer
    // draws its bodies under.
    internal KeplerianElements TimeScaled(double clockRatio)
    {
        // A ratio of 1 returns this instance and keeps its cache.
        if (clockRatio == 1.0) return this;
        if (clockRatio <= 0 || !double.IsFinite(clockRatio))
            throw new ArgumentOutOfRangeException(nameof(clockRatio));
        // A ratio of 2 quadruples Mu and so halves Period.
        return new KeplerianElements(
            Mu * clockRatio * clockRatio,
            SemiMajorAxis,
            Eccentricity,
            ArgumentOfPeriapsis,
            TrueAnomalyAtEpoch,
            Prograde,
            SemiLatusRectum,
            EpochState is { } state
                ? new OrbitState(state.Position, state.Velocity * clockRatio)
                : null);
    }

    /// <summary>
    /// With e below 1 but a zero or negative, the orbit counts as neither elliptic nor hyperbolic.
    /// </summary>
    public bool IsElliptic => Eccentricity < 1.0 && SemiMajorAxis > 0.0;
    public bool IsHyperbolic => Eccentricity > 1.0;

    internal sealed class EllipticTerms
    {
        public required double SignedMeanMotion;
        public required double MeanAnomalyAtEpoch;
        public required double SemiMinorAxis;
        public required double CosPeriapsis;
        public required double SinPeriapsis;
    }

    // h^2/mu, so that radius = SemiLatusRectum / (1 + e cos(nu)),
    // well-defined for every conic type — elliptic, parabolic, and
    // hyperbolic — unlike SemiMajorAxis (infinite/undefined for
    // parabolas). Derived from semi-major axis and eccentricity for
    // hand-written elements.
    public double SemiLatusRectum { get; }

    internal OrbitState? EpochState { get; }

    // The derived elliptic values drawing reads per orbit. The first
    // read returns null, so a one-shot orbit never pays for them; the
    // second derives them once and every later read returns the same
    // cached terms. Always null while the fast paths are disabled.
    internal EllipticTerms CachedElliptic()
    {
        if (SimFastPaths.Disabled)
            return null;
        if (_ellipticTerms != null)
            return _ellipticTerms;
        // Post-increment, so the first call sees 0 and returns null.
        if (_ellipticUses++ == 0)
            return null;
        return _ellipticTerms = ComputeEllipticTerms();
    }

    /// <summary>
    /// Assumes an ellipse: a zero or negative semi-major axis, or e of 1 or more, gives NaN from
    /// the square roots. Retrograde orbits get a negative mean motion.
    /// </summary>
    private EllipticTerms ComputeEllipticTerms() => new()
    {
        SignedMeanMotion = Math.Sqrt(Mu / (SemiMajorAxis * SemiMajorAxis * SemiMajorAxis))
                           * (Prograde ? 1.0 : -1.0),
        MeanAnomalyAtEpoch = OrbitSolver.MeanFromTrue(TrueAnomalyAtEpoch, Eccentricity),
        SemiMinorAxis = SemiMajorAxis * Math.Sqrt(1.0 - Eccentricity * Eccentricity),
        CosPeriapsis = Math.Cos(ArgumentOfPeriapsis),
        SinPeriapsis = Math.Sin(ArgumentOfPeriapsis),
    };

    // Whether this conic exists as a path that can be drawn: an ellipse
    // or hyperbola that is not a parabola in disguise and whose
    // semi-latus rectum is finite and above unit scale.
    public bool IsDrawable
    {
        get
        {
            // This rejects e of exactly 1, and e below 1 with a non-positive semi-major axis.
            if (!(IsElliptic || IsHyperbolic)) return false;
            // Eccentricity indistinguishable from 1 means a parabola.
            if (Math.Abs(Eccentricity - 1.0) <= 1e-6)
                return false;
            // Only the magnitude is tested, so a negative p passes on size alone.
            return double.IsFinite(SemiLatusRectum)
                && Math.Abs(SemiLatusRectum) > 1.0;
        }
    }

    // Any conic with a finite semi-latus rectum above unit scale may
    // ride a rail, as may a radial orbit.
    public bool IsRailUsable => double.IsFinite(SemiLatusRectum)
        && (Math.Abs(SemiLatusRectum) > 1.0 || IsRadialRail);

    // A radial orbit: an epoch state moving with finite, nonzero speed
    // but with a semi-latus rectum at or below unit scale, i.e. next to
    // no angular momentum. Not drawable, but still railed.
    internal bool IsRadialRail
    {
        get
        {
            if (EpochState is not { } state) return false;
            // A NaN or infinite velocity fails the finiteness check.
            return double.IsFinite(state.Velocity.LengthSquared)
                && state.Velocity.LengthSquared > 0
                && double.IsFinite(SemiLatusRectum)
                && Math.Abs(SemiLatusRectum) <= 1.0;
        }
    }

    /// <summary>
    /// r = p / (1 + e). For p = 6.4 and e = 0.6 this gives 4, which equals a(1 - e).
    /// </summary>
    public double PeriapsisRadius =>
        Math.Abs(SemiLatusRectum / (1.0 + Eccentricity));

    /// <summary>
    /// For a = 10 and e = 0.6 this gives 16. Open orbits have no apoapsis.
    /// </summary>
    public double ApoapsisRadius => IsElliptic
        ? SemiMajorAxis * (1.0 + Eccentricity)
        : double.PositiveInfinity;

    /// <summary>
    /// Kepler's third law. It is infinite for any orbit that is not elliptic.
    /// </summary>
    public double Period => IsElliptic
        ? 2.0 * Math.PI * Math.Sqrt(Math.Pow(SemiMajorAxis, 3.0) / Mu)
        : double.PositiveInfinity;

    public override string ToString() =>
        $"KeplerianElements(a={SemiMajorAxis:G6}, e={Eccentricity:G6}, " +
        $"ω={ArgumentOfPeriapsis:G6}, θ={TrueAnomalyAtEpoch:G6})";
}
