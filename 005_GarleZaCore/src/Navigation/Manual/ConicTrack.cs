using GarleZa.Core.Maths;
using GarleZa.Core.Orbit;

namespace GarleZa.Core.Navigation.Manual;

/// <summary>
/// A Kepler trajectory seen from one SOI: its shape, and the epoch at which that shape is
/// true. The epoch lets a caller relate the trajectory to the current state as it is
/// propagated further rather than only feeding it back into the conic solver.
/// </summary>
public readonly struct ConicTrack
{
    public readonly KeplerianElements Elements;
    public readonly double Epoch;

    public ConicTrack(KeplerianElements elements, double epoch)
    {
        Elements = elements;
        Epoch = epoch;
    }

    /// <summary>
    /// Fails, leaving track at default, when the solver yields no elements for the state; otherwise
    /// the given time becomes the epoch.
    /// </summary>
    public static bool TryFromState(Vec2D position, Vec2D velocity, double mu, double time, out ConicTrack track)
    {
        KeplerianElements? elements = OrbitSolver.FromStateVector(position, velocity, mu);
        if (elements is null)
        {
            track = default;
            return false;
        }
        track = new ConicTrack(elements, time);
        return true;
    }

    public double Mu => Elements.Mu;
    public bool Prograde => Elements.Prograde;
    public int Direction => Prograde ? 1 : -1;
    public bool IsClosed => Elements.IsElliptic;
    public double Period => Elements.Period;
    public double SemiLatusRectum => Elements.SemiLatusRectum;
    public double Eccentricity => Elements.Eccentricity;
    public double ArgumentOfPeriapsis => Elements.ArgumentOfPeriapsis;

    /// <summary>
    /// Elements are propagated by the time elapsed since the epoch, so times before the epoch give
    /// negative offsets.
    /// </summary>
    public OrbitState StateAt(double time) => OrbitSolver.StateAtTime(Elements, time - Epoch);

    /// <summary>The orbit's radius at a given polar angle about the focus.</summary>
    public double RadiusAtAngle(double polarAngle) =>
        SemiLatusRectum / (1 + Eccentricity * Math.Cos(polarAngle - ArgumentOfPeriapsis));

    /// <summary>
    /// The first time after <paramref name="time"/> at which the body crosses a ray from the
    /// focus.
    /// </summary>
    public double NextPassTime(double time, double polarAngle)
    {
        // The ray's direction expressed as a true anomaly, measured from periapsis.
        double trueAnomaly = Angles.WrapPi(polarAngle - ArgumentOfPeriapsis);
        if (!Reaches(trueAnomaly))
        {
            return double.PositiveInfinity;
        }

        double thetaNow = OrbitSolver.TrueAnomalyAt(Elements, StateAt(time).Position);
        double delta = OrbitSolver.TimeForwardFromTheta(Elements, thetaNow, trueAnomaly);
        // On a closed orbit the forward time is folded below one period; a delta of exactly one
        // period becomes zero and returns time itself.
        if (IsClosed && delta >= Period)
        {
            delta -= Period;
        }

        // A non-finite or negative time is reported as no pass.
        return double.IsFinite(delta) && delta >= 0 ? time + delta : double.PositiveInfinity;
    }

    /// <summary>
    /// The most recent time before <paramref name="time"/> at which the body crossed the ray.
    /// </summary>
    public double LastPassTime(double time, double polarAngle)
    {
        double trueAnomaly = Angles.WrapPi(polarAngle - ArgumentOfPeriapsis);
        if (!Reaches(trueAnomaly))
        {
            return double.NegativeInfinity;
        }

        double thetaNow = OrbitSolver.TrueAnomalyAt(Elements, StateAt(time).Position);
        // Arguments swapped from NextPassTime: this time runs from the ray forward to now.
        double delta = OrbitSolver.TimeForwardFromTheta(Elements, trueAnomaly, thetaNow);
        if (IsClosed && delta >= Period)
        {
            delta -= Period;
        }

        return double.IsFinite(delta) && delta >= 0 ? time - delta : double.NegativeInfinity;
    }

    /// <summary>
    /// An open conic's radius p/(1 + e cos ν) stays finite only where the denominator is positive,
    /// so directions at or beyond the asymptotes are never reached. For example, e = 2 and ν = 120°
    /// give 1 + 2(−0.5) = 0. The 1e-9 margin also drops directions within rounding of the
    /// asymptote.
    /// </summary>
    private bool Reaches(double trueAnomaly) =>
        IsClosed || 1 + Eccentricity * Math.Cos(trueAnomaly) > 1e-9;
}
