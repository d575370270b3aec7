/*
 * Two-dimensional two-body orbit mathematics. It turns a position/velocity pair into conic
 * parameters, evaluates position and velocity on the conic by true anomaly, samples points along
 * the conic, and propagates state through time. StateAtTime picks the closed-form elliptic or
 * hyperbolic Kepler solution. It falls back to the universal-variable propagator near e = 1, for
 * conics flagged as neither elliptic nor hyperbolic, and whenever the closed form yields
 * non-finite numbers. The anomaly conversions and the Kepler solvers are shared by the
 * time-of-flight, advance and state routines. The radius-crossing helpers find where or when the
 * conic meets a given radius; for radial rails this uses an expanding bracket and bisection. The
 * class keeps no mutable state, so each method works only from its arguments.
 */
using System;
using System.Collections.Generic;
using GarleZa.Core.Maths;

namespace GarleZa.Core.Orbit;

public static class OrbitSolver
{
    /// <summary>
    /// |e − 1| below this treats the conic as (near-)parabolic: the closed-form
    /// elliptic/hyperbolic Kepler branches collapse as the semi-axes diverge together.
    /// </summary>
    public const double NearParabolicBand = 1e-3;

    /// <summary>
    /// Maximum number of Newton iterations on TryDisplacement's fast path before it hands the
    /// problem to PropagateUniversal.
    /// </summary>
    private const int DisplacementNewtonSteps = 8;
    /// <summary>
    /// Limit on |αχ²| for that fast path: as soon as the Stumpff argument reaches this size, the
    /// Newton loop stops and the bracketed solve in PropagateUniversal takes over.
    /// </summary>
    private const double DisplacementNewtonMaxZ = 1.0;

    /// <summary>
    /// Returns null whenever FitStateVector rejects the input: a non-finite or tiny radius, a
    /// non-positive or non-finite mu, or a non-finite speed.
    /// </summary>
    public static KeplerianElements? FromStateVector(Vec2D position, Vec2D velocity, double mu)
    {
        var fit = FitStateVector(position, velocity, mu);
        return fit?.ToElements();
    }

    /// <summary>
    /// Conic parameters from the state vector, in the allocation-free <see cref="OrbitFit"/> form.
    /// The <see cref="FromStateVector"/> wrapper converts the fit to <see cref="KeplerianElements"/>.
    /// </summary>
    internal static OrbitFit? FitStateVector(Vec2D position, Vec2D velocity, double mu)
    {
        // A radius below 1e-6 is rejected because the eccentricity vector and the energy both
        // divide by r.
        double r = position.Length;
        if (!double.IsFinite(r) || r < 1e-6 || !double.IsFinite(mu) || mu <= 0)
        {
            return null;
        }

        double v2 = velocity.LengthSquared;
        if (!double.IsFinite(v2))
        {
            return null;
        }

        // h is the z-component of r × v; its sign gives the sense of motion, and zero (purely
        // radial motion) counts as prograde. Example: r = (1,0), v = (0,1) gives h = 1, prograde.
        double h = position.X * velocity.Y - position.Y * velocity.X;
        bool prograde = h >= 0.0;

        double invMu = 1.0 / mu;
        // Eccentricity vector: e = ( v×h ) / mu  -  r/|r|.
        double ex = velocity.Y * h * invMu - position.X / r;
        double ey = -(velocity.X * h) * invMu - position.Y / r;
        double eccentricity = Math.Sqrt(ex * ex + ey * ey);

        // Specific orbital energy v²/2 − μ/r: negative for bound orbits, positive for open ones,
        // and it gives a = −μ/(2·energy).
        double energy = v2 * 0.5 - mu / r;
        // Zero-energy (parabolic) conics report an infinite semi-major axis.
        double semiMajorAxis = Math.Abs(energy) < 1e-12 ? double.PositiveInfinity : -mu / (2.0 * energy);

        // Below e = 1e-10 the periapsis direction is undefined, so the argument of periapsis is
        // set to 0 and theta falls back to the polar angle of the position measured from +x.
        double argPeriapsis = eccentricity > 1e-10 ? Math.Atan2(ey, ex) : 0.0;
        double theta;
        if (eccentricity > 1e-10)
        {
            // Signed angle from the eccentricity vector to the position: atan2 of the 2D cross and
            // dot products of e and r, so theta lies in (−π, π].
            double cross = ex * position.Y - ey * position.X;
            double dot = ex * position.X + ey * position.Y;
            theta = Math.Atan2(cross, dot);
        }
        else
        {
            theta = Math.Atan2(position.Y, position.X);
        }

        // Semi-latus rectum p = h²/μ; purely radial motion (h = 0) yields p = 0.
        double p = h * h / mu;
        // The fitted state itself is kept as the epoch anchor.
        var anchor = new OrbitState(position, velocity);
        return new OrbitFit(mu, semiMajorAxis, eccentricity, argPeriapsis, theta, prograde, p, anchor);
    }

    /// <summary>
    /// Polar angle of the given point minus the argument of periapsis, wrapped by Angles.WrapPi;
    /// the point's radius and the direction of motion play no part.
    /// </summary>
    public static double TrueAnomalyAt(KeplerianElements el, Vec2D position)
    {
        double theta = Math.Atan2(position.Y, position.X);
        return Angles.WrapPi(theta - el.ArgumentOfPeriapsis);
    }

    public static Vec2D PositionAtTrueAnomaly(KeplerianElements el, double theta)
    {
        double p = el.SemiLatusRectum;
        double e = el.Eccentricity;
        // Conic equation r = p/(1 + e·cosθ). On open orbits the denominator reaches zero at the
        // asymptote angle acos(−1/e), so θ must stay inside that range for a finite point.
        double r = p / (1.0 + e * Math.Cos(theta));
        double angle = el.ArgumentOfPeriapsis + theta;
        return new Vec2D(r * Math.Cos(angle), r * Math.Sin(angle));
    }

    public static Vec2D VelocityAtTrueAnomaly(KeplerianElements el, double theta)
    {
        double p = el.SemiLatusRectum;
        double e = el.Eccentricity;
        // For retrograde motion the sign of √(μp) = |h| is flipped, which reverses both the radial
        // and the transverse velocity.
        double sign = el.Prograde ? 1.0 : -1.0;
        double root = Math.Sqrt(el.Mu * p) * sign;
        double cosT = Math.Cos(theta);
        double sinT = Math.Sin(theta);
        double r = p / (1.0 + e * cosT);
        // vr = (μ/h)·e·sinθ, written here as √(μp)·e·sinθ/p, and vt = h/r. Example: e = 0, p = 1,
        // μ = 1 gives vr = 0 and vt = 1, a unit circular speed.
        double vr = root * e * sinT / p;
        double vt = root / r;
        double angle = el.ArgumentOfPeriapsis + theta;
        double cw = Math.Cos(angle);
        double sw = Math.Sin(angle);
        // Rotates (vr, vt) from the radial/transverse frame at angle ω + θ into x/y components.
        return new Vec2D(vr * cw - vt * sw, vr * sw + vt * cw);
    }

    public static Vec2D PeriapsisPoint(KeplerianElements el)
    {
        // θ = 0 is periapsis, at radius p/(1 + e).
        return PositionAtTrueAnomaly(el, 0.0);
    }

    /// <summary>
    /// Returns a non-positive true anomaly where the conic meets the radius. It returns null when
    /// the radius is not positive or NaN, when periapsis is already at or beyond it, when the orbit
    /// is near-circular, or when the radius cannot be reached.
    /// </summary>
    public static double? InboundRadiusCrossingTheta(KeplerianElements el, double radius)
    {
        if (!(radius > 0.0) || el.PeriapsisRadius >= radius)
        {
            return null;
        }

        double e = el.Eccentricity;
        if (e < 1e-12)
        {
            return null;
        }

        // Conic equation solved for the angle: cosθ = (p/r − 1)/e. Example: p = 2, e = 0.5, radius
        // 2 gives cosθ = 0, so the result is −π/2.
        double cosTheta = (el.SemiLatusRectum / radius - 1.0) / e;
        if (cosTheta < -1.0 || cosTheta > 1.0)
        {
            return null;
        }

        // Takes the root on the θ < 0 side of periapsis; the Prograde flag is not consulted here.
        return -Math.Acos(cosTheta);
    }

    public static bool TryOutboundRadiusCrossing(
        KeplerianElements orbit,
        double radius,
        out double theta,
        out double deltaTime)
    {
        theta = 0.0;
        deltaTime = 0.0;
        // Only hyperbolic orbits with the radius strictly above periapsis qualify; the negated
        // comparison also rejects a NaN radius.
        if (!orbit.IsHyperbolic || !(radius > orbit.PeriapsisRadius))
        {
            return false;
        }

        double cosTheta = (orbit.SemiLatusRectum / radius - 1.0) / orbit.Eccentricity;
        if (cosTheta < -1.0 || cosTheta > 1.0)
        {
            return false;
        }

        // The sign follows the direction of motion: prograde orbits move toward increasing θ, so
        // they leave at +acos; retrograde orbits leave at −acos.
        theta = Math.Acos(cosTheta) * (orbit.Prograde ? 1.0 : -1.0);
        // The time is measured from the epoch true anomaly. The hyperbolic branch of
        // TimeForwardFromTheta returns +∞ when the crossing lies behind the epoch, and the
        // finiteness check then makes this method return false.
        deltaTime = TimeForwardFromTheta(orbit, orbit.TrueAnomalyAtEpoch, theta);
        return double.IsFinite(deltaTime) && deltaTime >= 0.0;
    }

    public static Vec2D? ApoapsisPoint(KeplerianElements el)
    {
        if (!el.IsElliptic)
        {
            return null;
        }

        // θ = π gives the far point r = p/(1 − e), which only exists for closed orbits.
        return PositionAtTrueAnomaly(el, Math.PI);
    }

    public static List<Vec2D> SampleOrbit(
        KeplerianElements el,
        int samples = 256,
        double openOrbitSpanFraction = 0.95,
        double? minRadius = null,
        double? maxRadius = null)
    {
        // Open orbits sweep the true anomaly symmetrically about periapsis, out to a fraction of
        // the asymptote angle acos(−1/e). Example: e = 2 gives acos(−0.5) ≈ 2.094 rad, times 0.95
        // ≈ 1.99 rad on each side.
        if (!el.IsElliptic)
        {
            double half = Math.Acos(-1.0 / el.Eccentricity) * openOrbitSpanFraction;
            return SampleSweep(el, -half, half, samples, minRadius, maxRadius);
        }

        // Closed orbits sample the eccentric anomaly u uniformly instead. Each point in the
        // perifocal frame is (a(cos u − e), b·sin u), with the focus at the origin, and is then
        // rotated by ω. u stops short of 2π, so the first point is not repeated at the end.
        double a = el.SemiMajorAxis;
        double e = el.Eccentricity;
        double b = a * Math.Sqrt(1.0 - e * e);
        double cosW = Math.Cos(el.ArgumentOfPeriapsis);
        double sinW = Math.Sin(el.ArgumentOfPeriapsis);
        var list = new List<Vec2D>(samples);
        for (int i = 0; i < samples; i++)
        {
            double u = 2.0 * Math.PI * i / samples;
            double xP = a * (Math.Cos(u) - e);
            double yP = b * Math.Sin(u);
            double x = xP * cosW - yP * sinW;
            double y = xP * sinW + yP * cosW;
            var p = new Vec2D(x, y);
            // Points outside the radius limits are dropped, not clipped, so the list can be
            // shorter than samples and can have gaps.
            if (minRadius.HasValue && p.Length < minRadius.Value)
            {
                continue;
            }

            if (maxRadius.HasValue && p.Length > maxRadius.Value)
            {
                continue;
            }

            list.Add(p);
        }

        return list;
    }

    private static List<Vec2D> SampleSweep(
        KeplerianElements el,
        double thetaStart,
        double thetaEnd,
        int samples,
        double? minRadius,
        double? maxRadius = null)
    {
        // Produces samples + 1 points, so both endpoints of the sweep are included.
        var list = new List<Vec2D>(samples + 1);
        double span = thetaEnd - thetaStart;
        for (int i = 0; i <= samples; i++)
        {
            double theta = thetaStart + span * i / samples;
            var p = PositionAtTrueAnomaly(el, theta);
            if (minRadius.HasValue && p.Length < minRadius.Value)
            {
                continue;
            }

            if (maxRadius.HasValue && p.Length > maxRadius.Value)
            {
                continue;
            }

            list.Add(p);
        }

        return list;
    }

    public static List<Vec2D> SampleOrbitArc(
        KeplerianElements el,
        double thetaStart,
        double thetaEnd,
        int samples = 256,
        double? minRadius = null,
        double? maxRadius = null)
    {
        // For closed orbits the end angle is replaced by its equivalent in the direction of
        // motion, a forward span in (0, 2π]. Example: prograde, start 3, end 1 gives −2 % 2π = −2,
        // which becomes 4.283, so the end is 7.283. Equal start and end give a full revolution.
        // Open orbits sweep the raw range.
        double theta1 = thetaEnd;
        if (el.IsElliptic)
        {
            double forward = el.Prograde ? theta1 - thetaStart : thetaStart - theta1;
            // C# % keeps the sign of the dividend, so a negative span survives this line and is
            // lifted by 2π below.
            forward %= 2.0 * Math.PI;
            if (forward <= 1e-9)
            {
                forward += 2.0 * Math.PI;
            }

            theta1 = el.Prograde ? thetaStart + forward : thetaStart - forward;
        }

        return SampleSweep(el, thetaStart, theta1, samples, minRadius, maxRadius);
    }

    /// <summary>
    /// Unsigned mean motion √(μ/a³); when the semi-major axis is negative, as on a hyperbola, the
    /// square root yields NaN.
    /// </summary>
    public static double MeanMotion(KeplerianElements el)
    {
        double a = el.SemiMajorAxis;
        double mu = el.Mu;
        return Math.Sqrt(mu / (a * a * a));
    }

    /// <summary>
    /// Returns elements whose epoch true anomaly has moved on by the elapsed time. The input is
    /// returned unchanged when elapsed is zero, the orbit is not elliptic, an epoch state is
    /// attached, or e is within NearParabolicBand of 1.
    /// </summary>
    public static KeplerianElements Advanced(KeplerianElements el, PreciseTime elapsed)
    {
        if (elapsed.IsZero || !el.IsElliptic || el.EpochState is not null ||
            Math.Abs(el.Eccentricity - 1.0) < NearParabolicBand)
        {
            return el;
        }

        double a = el.SemiMajorAxis;
        double e = el.Eccentricity;
        // The signed mean motion makes the mean anomaly decrease for retrograde orbits.
        double n = Math.Sqrt(el.Mu / (a * a * a)) * (el.Prograde ? 1.0 : -1.0);

        double m0 = MeanFromTrue(el.TrueAnomalyAtEpoch, e);
        // elapsed.PhaseAt(n) supplies the mean-anomaly change that is added to the epoch value
        // before solving Kepler's equation.
        double m = m0 + elapsed.PhaseAt(n);
        double e1 = SolveKepler(m, e, 16);

        double cosE = Math.Cos(e1);
        double sinE = Math.Sin(e1);
        double d = Math.Sqrt(1.0 - e * e);
        // Converts eccentric to true anomaly: θ = atan2(√(1−e²)·sinE, cosE − e). Example: e = 0, E
        // = 1 gives θ = 1.
        double newTheta = Math.Atan2(d * sinE, cosE - e);
        // The new elements carry no epoch state; all other parameters are copied through.
        return new KeplerianElements(
            el.Mu,
            a,
            e,
            el.ArgumentOfPeriapsis,
            newTheta,
            el.Prograde,
            el.SemiLatusRectum,
            null);
    }

    public static double MeanAnomalyAtEpoch(KeplerianElements el)
    {
        return MeanFromTrue(el.TrueAnomalyAtEpoch, el.Eccentricity);
    }

    /// <summary>
    /// Orbits that are not elliptic report +∞, since this form relies on a periodic mean anomaly.
    /// </summary>
    public static double TimeToTrueAnomaly(KeplerianElements el, double fromTheta, double toTheta)
    {
        if (!el.IsElliptic)
        {
            return double.PositiveInfinity;
        }

        return TimeToTrueAnomaly(el.Mu, el.SemiMajorAxis, el.Eccentricity, fromTheta, toTheta);
    }

    private static double TimeToTrueAnomaly(
        double mu,
        double semiMajorAxis,
        double eccentricity,
        double fromTheta,
        double toTheta)
    {
        // Forward time in (0, period]. The mean-anomaly difference is reduced modulo 2π and a
        // non-positive result gets 2π added. Example: equal from and to angles give dM = 2π, so
        // one full period 2π/n.
        double e = eccentricity;
        double n = Math.Sqrt(mu / (semiMajorAxis * semiMajorAxis * semiMajorAxis));
        double m1 = MeanFromTrue(fromTheta, e);
        double m2 = MeanFromTrue(toTheta, e);
        double dM = m2 - m1;
        dM %= 2.0 * Math.PI;
        if (dM <= 0.0)
        {
            dM += 2.0 * Math.PI;
        }

        return dM / n;
    }

    /// <summary>
    /// Copies the elements into an OrbitFit, so the public and internal overloads share one
    /// implementation.
    /// </summary>
    public static double TimeForwardFromTheta(KeplerianElements el, double fromTheta, double toTheta)
    {
        return TimeForwardFromTheta(new OrbitFit(
            el.Mu, el.SemiMajorAxis, el.Eccentricity, el.ArgumentOfPeriapsis,
            el.TrueAnomalyAtEpoch, el.Prograde, el.SemiLatusRectum, el.EpochState), fromTheta, toTheta);
    }

    /// <summary>
    /// Retrograde elliptic orbits swap the endpoints because their angles decrease. Hyperbolic
    /// orbits use the hyperbolic mean anomaly without wrapping, since the motion is not periodic,
    /// and return +∞ when the target is not strictly ahead. Conics that are neither elliptic nor
    /// hyperbolic also return +∞.
    /// </summary>
    internal static double TimeForwardFromTheta(in OrbitFit el, double fromTheta, double toTheta)
    {
        if (el.IsElliptic)
        {
            return el.Prograde
                ? TimeToTrueAnomaly(el.Mu, el.SemiMajorAxis, el.Eccentricity, fromTheta, toTheta)
                : TimeToTrueAnomaly(el.Mu, el.SemiMajorAxis, el.Eccentricity, toTheta, fromTheta);
        }

        if (!el.IsHyperbolic)
        {
            return double.PositiveInfinity;
        }

        // The semi-major axis is negative for a hyperbola; negating it gives the positive
        // magnitude used in n = √(μ/a³).
        double a = -el.SemiMajorAxis;
        if (!double.IsFinite(a) || a <= 0.0)
        {
            return double.PositiveInfinity;
        }

        double e = el.Eccentricity;
        double n = Math.Sqrt(el.Mu / (a * a * a));
        double m1 = MeanFromTrueHyperbolic(fromTheta, e);
        double m2 = MeanFromTrueHyperbolic(toTheta, e);
        double dM = el.Prograde ? m2 - m1 : m1 - m2;
        if (!(dM > 0.0))
        {
            return double.PositiveInfinity;
        }

        return dM / n;
    }

    public static Vec2D PositionAtTime(KeplerianElements el, double t)
    {
        return StateAtTime(el, t).Position;
    }

    /// <summary>
    /// Orbital state at time t. For elliptical orbits, solves Kepler's
    /// equation in mean anomaly; for hyperbolic orbits, uses the
    /// hyperbolic anomaly.
    ///
    /// Near-parabolic conics (|e − 1| &lt; <see cref="NearParabolicBand"/>), and any result that is not
    /// finite, fall through to the universal-variable propagator — the closed-form elliptic/hyperbolic
    /// mean-anomaly branches both lose precision as they collapse.
    /// </summary>
    public static OrbitState StateAtTime(KeplerianElements el, double t)
    {
        // The band check comes before the IsElliptic/IsHyperbolic flags, so near-parabolic orbits
        // take the universal propagator whatever their flags say.
        if (Math.Abs(el.Eccentricity - 1.0) < NearParabolicBand)
        {
            return StateAtTimeUniversal(el, t);
        }

        OrbitState state;
        if (el.IsElliptic)
        {
            state = StateAtTimeElliptic(el, t);
        }
        else if (el.IsHyperbolic)
        {
            state = StateAtTimeHyperbolic(el, t);
        }
        else
        {
            return StateAtTimeUniversal(el, t);
        }

        // The closed forms can overflow, for example cosh of a large hyperbolic anomaly; any
        // non-finite component sends the call to the universal propagator.
        if (!double.IsFinite(state.Position.X) || !double.IsFinite(state.Position.Y) ||
            !double.IsFinite(state.Velocity.X) || !double.IsFinite(state.Velocity.Y))
        {
            return StateAtTimeUniversal(el, t);
        }

        return state;
    }

    /// <summary>
    /// Returns the time after epoch of the next crossing of the radius in the requested direction,
    /// if it is positive and later than notBefore; otherwise it returns null. It only applies to
    /// radial rails with a captured epoch state. Bound motion is solved in closed form; unbound
    /// motion is searched numerically with StateAtTimeUniversal.
    /// </summary>
    public static double? NextRadialRadiusCrossingTime(
        KeplerianElements el,
        double radius,
        bool outbound,
        double notBefore = double.NegativeInfinity)
    {
        if (!el.IsRadialRail || !(radius > 0.0) || el.EpochState is not { } state)
        {
            return null;
        }

        double rEpoch = state.Position.Length;
        if (!(rEpoch > 0.0))
        {
            return null;
        }

        // Radial velocity is r·v/|r|; its sign says whether the body is currently rising or
        // falling.
        double radialVelocity = state.Position.Dot(state.Velocity) / rEpoch;
        double specificEnergy = 0.5 * state.Velocity.LengthSquared - el.Mu / rEpoch;

        // Bound radial motion follows r = a(1 − cos E): it rises from 0 to 2a as E goes from 0 to
        // π and falls back by 2π, so radii above 2a are never reached.
        if (specificEnergy < 0.0)
        {
            double semiMajor = -el.Mu / (2.0 * specificEnergy);
            if (!(semiMajor > 0.0) || !double.IsFinite(semiMajor) || radius > 2.0 * semiMajor)
            {
                return null;
            }

            // Outward motion has E in [0, π]; an inward-moving epoch state is mapped to 2π − E.
            double ea0 = Math.Acos(Math.Clamp(1.0 - rEpoch / semiMajor, -1.0, 1.0));
            if (radialVelocity < 0.0)
            {
                ea0 = 2.0 * Math.PI - ea0;
            }

            // The outbound crossing lies on the rising half, E in [0, π]; the inbound crossing is
            // at 2π − E.
            double eaCrossing = Math.Acos(Math.Clamp(1.0 - radius / semiMajor, -1.0, 1.0));
            if (!outbound)
            {
                eaCrossing = 2.0 * Math.PI - eaCrossing;
            }

            // This holds √(a³/μ), the reciprocal of the mean motion, so the product below is a
            // time.
            double meanMotion = Math.Sqrt(semiMajor * semiMajor * semiMajor / el.Mu);
            double meanAnomalyEpoch = ea0 - Math.Sin(ea0);
            // Radial Kepler equation M = E − sin E. Example: a = 1, μ = 1, epoch at E = π/2
            // outbound, radius 1 gives a crossing at E = π/2, so deltaTime = 0, which the next
            // check rejects.
            double deltaTime = (eaCrossing - Math.Sin(eaCrossing) - meanAnomalyEpoch) * meanMotion;
            // A crossing earlier in the current cycle yields a negative deltaTime and returns
            // null; later cycles are not searched.
            if (!double.IsFinite(deltaTime) || !(deltaTime > Math.Max(0.0, notBefore)))
            {
                return null;
            }

            return deltaTime;
        }

        // Unbound radial motion only meets the radius in the requested direction if the body is
        // already moving that way.
        if (outbound ? radialVelocity <= 0.0 : radialVelocity >= 0.0)
        {
            return null;
        }

        bool alreadyPast = outbound ? radius <= rEpoch : radius >= rEpoch;
        if (alreadyPast)
        {
            return null;
        }

        // The search starts at notBefore or at 0, whichever is later; a non-finite notBefore
        // counts as 0.
        double start = Math.Max(0.0, double.IsFinite(notBefore) ? notBefore : 0.0);
        OrbitState startState = StateAtTimeUniversal(el, start);
        double startRadius = startState.Position.Length;
        bool startPast = outbound ? startRadius >= radius : startRadius <= radius;
        if (startPast)
        {
            return null;
        }

        // The first window is the time to cover the radial gap at the current speed. The speed is
        // floored at 1 and the window at 1 time unit, so a slow or close start still opens a
        // usable bracket.
        double distance = Math.Abs(radius - startRadius);
        double speed = Math.Max(startState.Velocity.Length, 1.0);
        double end = start + Math.Max(1.0, distance / speed);

        for (int i = 0; i < 200; i++)
        {
            OrbitState endState = StateAtTimeUniversal(el, end);
            double endRadius = endState.Position.Length;
            bool crossed = outbound ? endRadius >= radius : endRadius <= radius;
            if (crossed)
            {
                // 64 halvings shrink the bracket by 2^64. end stays on the crossed side, so the
                // returned time is at or just after the crossing.
                for (int bisect = 0; bisect < 64; bisect++)
                {
                    double mid = 0.5 * (start + end);
                    OrbitState midState = StateAtTimeUniversal(el, mid);
                    double midRadius = midState.Position.Length;
                    if (outbound ? midRadius < radius : midRadius > radius)
                    {
                        start = mid;
                    }
                    else
                    {
                        end = mid;
                    }
                }

                return end;
            }

            // The window moves ahead and doubles in length. Example: start 0, end 1 becomes start
            // 1, end 3, then start 3, end 7.
            double span = end - start;
            start = end;
            end += span * 2.0;
            if (!double.IsFinite(end))
            {
                return null;
            }
        }

        return null;
    }

    /// <summary>Universal-variable branch: state at <paramref name="t"/> from the epoch state via
    /// <see cref="PropagateUniversal"/>, falling back to the epoch state if the solve fails.</summary>
    private static OrbitState StateAtTimeUniversal(KeplerianElements el, double t)
    {
        // If no epoch state can be formed, the epoch position with zero velocity is returned,
        // whatever t is.
        OrbitState? epoch = EpochStateFromElements(el);
        if (epoch is null)
        {
            return new OrbitState(PositionAtTrueAnomaly(el, el.TrueAnomalyAtEpoch), Vec2D.Zero);
        }

        OrbitState? propagated = PropagateUniversal(epoch.Value.Position, epoch.Value.Velocity, el.Mu, t);
        // A failed universal solve returns the unpropagated epoch state.
        return propagated ?? epoch.Value;
    }

    /// <summary>The orbit's epoch state — the captured one, or synthesized from (p, e, ν) via the
    /// conic's perifocal position/velocity.</summary>
    private static OrbitState? EpochStateFromElements(KeplerianElements el)
    {
        if (el.EpochState is { } captured)
        {
            return captured;
        }

        double p = el.SemiLatusRectum;
        if (!double.IsFinite(p) || p <= 1e-9)
        {
            return null;
        }

        double e = el.Eccentricity;
        double theta = el.TrueAnomalyAtEpoch;
        double cos = Math.Cos(theta);
        double sin = Math.Sin(theta);
        double denom = 1.0 + e * cos;
        // A denominator at or below 1e-12 means θ is at or past the asymptote of an open orbit,
        // where the radius is unbounded.
        if (denom <= 1e-12)
        {
            return null;
        }

        double rMag = p / denom;
        // Perifocal velocity is √(μ/p)·(−sinθ, e + cosθ), negated for retrograde motion, before
        // rotation by ω.
        double ratio = Math.Sqrt(el.Mu / p);
        double sign = el.Prograde ? 1.0 : -1.0;
        return RotatePerifocal(el,
            rMag * cos,
            rMag * sin,
            sign * ratio * (-sin),
            sign * ratio * (e + cos));
    }

    /// <summary>Universal-variable two-body propagation for every conic (elliptic, hyperbolic and
    /// near-parabolic) from a Cartesian state. Kepler's equation in the universal anomaly χ:
    /// √μ·dt = (r₀·vr₀/√μ)·χ²·C(αχ²) + (1 − α·r₀)·χ³·S(αχ²) + r₀·χ, with α = 2/r₀ − v₀²/μ.
    /// Returns null when the solve fails or leaves the representable range.</summary>
    public static OrbitState? PropagateUniversal(Vec2D r0vec, Vec2D v0vec, double mu, double dt)
    {
        if (!(mu > 0.0))
        {
            return null;
        }

        double r0 = r0vec.Length;
        if (r0 <= 1e-9)
        {
            return null;
        }

        // A zero step returns the input state as it is, skipping the solve.
        if (dt == 0.0)
        {
            return new OrbitState(r0vec, v0vec);
        }

        double sqrtMu = Math.Sqrt(mu);
        // vr0 holds r·v/√μ (radius times radial speed over √μ), the coefficient of the χ²·C term
        // in the equation above.
        double vr0 = (r0vec.X * v0vec.X + r0vec.Y * v0vec.Y) / sqrtMu;
        double alpha = 2.0 / r0 - v0vec.LengthSquared / mu; // 1/a (a < 0 ⇒ hyperbolic)

        // F(χ) = 0 is Kepler's equation in the universal anomaly; dF/dχ = r.
        double F(double chi)
        {
            double z = alpha * chi * chi;
            double c = StumpffC(z);
            double s = StumpffS(z);
            double chiSq = chi * chi;
            return vr0 * chiSq * c + (1 - alpha * r0) * chiSq * chi * s + r0 * chi - sqrtMu * dt;
        }

        double DFdChi(double chi)
        {
            double z = alpha * chi * chi;
            double c = StumpffC(z);
            double s = StumpffS(z);
            return chi * chi * c + vr0 * chi * (1 - z * s) + r0 * (1 - z * c);
        }

        double sign = dt > 0.0 ? 1.0 : -1.0;

        // Bracket the root, doubling outward. On hyperbolic orbits |χ|·√−α is kept at or below 690,
        // under the point where cosh/sinh overflow; leaving that range returns null so the caller
        // falls back.
        double maxBracketChi = alpha < -1e-300 ? 690.0 / Math.Sqrt(-alpha) : double.MaxValue;
        double lo = 0.0;
        // The first bracket end is the larger of |α|·√μ·|dt| and √μ·|dt|/r0 (the latter floored at
        // 1), capped at maxBracketChi. Example: μ = 1, r0 = 1, circular speed 1, dt = 2 gives α =
        // 1 and hi = 2. There F(2) = 2 − 2 = 0, so no expansion happens.
        double hi = sign * Math.Min(
            Math.Max(Math.Abs(alpha) * sqrtMu * Math.Abs(dt), Math.Max(sqrtMu * Math.Abs(dt) / r0, 1.0)),
            maxBracketChi);
        int expand = 0;
        // F increases with χ because its derivative is the radius r > 0, so sign·F(hi) < 0 means
        // the root lies further out. lo moves up to hi and hi doubles.
        while (sign * F(hi) < 0.0)
        {
            if (Math.Abs(hi) >= maxBracketChi || ++expand > 200)
            {
                return null;
            }

            lo = hi;
            hi = sign * Math.Min(Math.Abs(hi) * 2.0, maxBracketChi);
        }

        // For negative dt both ends are negative, so they are reordered before bisection.
        double loSigned = Math.Min(lo, hi);
        double hiSigned = Math.Max(lo, hi);
        double chi = 0.5 * (loSigned + hiSigned);
        // Bisection runs until the bracket width falls below 1e-13 relative to |χ|, with at most
        // 200 halvings.
        for (int i = 0; i < 200; i++)
        {
            chi = 0.5 * (loSigned + hiSigned);
            if (hiSigned - loSigned < 1e-13 * (1.0 + Math.Abs(chi)))
            {
                break;
            }

            // F is increasing, so a positive value puts the root below chi.
            if (F(chi) > 0.0)
            {
                hiSigned = chi;
            }
            else
            {
                loSigned = chi;
            }
        }

        // ≤3 Newton polishes.
        for (int i = 0; i < 3; i++)
        {
            double f = F(chi);
            double fPrime = DFdChi(chi);
            // A non-positive derivative, or a Newton step that would leave the bisection bracket,
            // stops the polish and keeps the current estimate.
            if (!(fPrime > 0.0))
            {
                break;
            }

            double next = chi - f / fPrime;
            if (!double.IsFinite(next) || next < loSigned || next > hiSigned)
            {
                break;
            }

            chi = next;
        }

        double zFinal = alpha * chi * chi;
        double cFinal = StumpffC(zFinal);
        double sFinal = StumpffS(zFinal);
        double chiSqFinal = chi * chi;

        // Lagrange coefficients: r = f·r0 + g·v0, with f = 1 − χ²C/r0 and g = dt − χ³S/√μ.
        double fLagrange = 1.0 - chiSqFinal * cFinal / r0;
        double gLagrange = dt - chiSqFinal * chi * sFinal / sqrtMu;

        var position = new Vec2D(fLagrange * r0vec.X + gLagrange * v0vec.X, fLagrange * r0vec.Y + gLagrange * v0vec.Y);

        // A non-finite or near-zero result radius returns null, because fDot divides by it.
        double positionMagnitude = position.Length;
        if (!double.IsFinite(positionMagnitude) || positionMagnitude <= 1e-9)
        {
            return null;
        }

        // fDot and gDot give v = fDot·r0 + gDot·v0 from the same χ, z, C and S.
        double fDot = sqrtMu / (positionMagnitude * r0) * chi * (zFinal * sFinal - 1.0);
        double gDot = 1.0 - chiSqFinal * cFinal / positionMagnitude;
        var velocity = new Vec2D(fDot * r0vec.X + gDot * v0vec.X, fDot * r0vec.Y + gDot * v0vec.Y);

        if (!double.IsFinite(velocity.X) || !double.IsFinite(velocity.Y))
        {
            return null;
        }

        return new OrbitState(position, velocity);
    }

    /// <summary>
    /// Returns the change in position after dt rather than the new position. A zero dt succeeds
    /// with a zero vector. A few unbracketed Newton steps are tried first, while |αχ²| stays below
    /// 1; if they do not converge, the method falls back to PropagateUniversal.
    /// </summary>
    public static bool TryDisplacement(Vec2D r0vec, Vec2D v0vec, double mu, double dt, out Vec2D displacement)
    {
        displacement = Vec2D.Zero;
        if (dt == 0.0)
        {
            return true;
        }

        if (!(mu > 0.0) || !double.IsFinite(dt))
        {
            return false;
        }

        double r0 = r0vec.Length;
        if (!(r0 > 1e-9) || !double.IsFinite(r0))
        {
            return false;
        }

        double sqrtMu = Math.Sqrt(mu);
        double vr0 = (r0vec.X * v0vec.X + r0vec.Y * v0vec.Y) / sqrtMu;
        double alpha = 2.0 / r0 - v0vec.LengthSquared / mu;
        double target = sqrtMu * dt;

        // The seed √μ·dt/r0 is the small-step limit of the universal anomaly, where F ≈ r0·χ −
        // √μ·dt.
        double chi = target / r0;
        bool converged = false;
        for (int i = 0; i < DisplacementNewtonSteps; i++)
        {
            double z = alpha * chi * chi;
            // The negated comparison also stops on a NaN z.
            if (!(Math.Abs(z) < DisplacementNewtonMaxZ))
            {
                break;
            }

            double c = StumpffC(z);
            double s = StumpffS(z);
            double chiSq = chi * chi;
            double f = vr0 * chiSq * c + (1.0 - alpha * r0) * chiSq * chi * s + r0 * chi - target;
            double fPrime = chiSq * c + vr0 * chi * (1.0 - z * s) + r0 * (1.0 - z * c);
            if (!(fPrime > 0.0))
            {
                break;
            }

            double delta = f / fPrime;
            chi -= delta;
            if (!double.IsFinite(chi))
            {
                break;
            }

            // Converged once the step is within 1e-13 of |χ|; a non-finite χ or a non-positive
            // derivative exits without convergence.
            if (Math.Abs(delta) <= 1e-13 * Math.Abs(chi))
            {
                converged = true;
                break;
            }
        }

        if (!converged)
        {
            OrbitState? fresh = PropagateUniversal(r0vec, v0vec, mu, dt);
            if (fresh is { } state)
            {
                displacement = state.Position - r0vec;
                return double.IsFinite(displacement.X) && double.IsFinite(displacement.Y);
            }

            return false;
        }

        double finalZ = alpha * chi * chi;
        double finalChiSq = chi * chi;
        // fRatio is f − 1, so fRatio·r0 + g·v0 equals r − r0 directly, without subtracting two
        // nearly equal positions.
        double fRatio = -finalChiSq * StumpffC(finalZ) / r0;
        double gValue = dt - finalChiSq * chi * StumpffS(finalZ) / sqrtMu;

        displacement = new Vec2D(
            fRatio * r0vec.X + gValue * v0vec.X,
            fRatio * r0vec.Y + gValue * v0vec.Y);
        return double.IsFinite(displacement.X) && double.IsFinite(displacement.Y);
    }

    /// <summary>Stumpff function C(z) = (1 − cos√z)/z (z &gt; 0) or (cosh√−z − 1)/−z (z &lt; 0),
    /// with the series ½ − z/24 + z²/720 for |z| ≤ 1e-6.</summary>
    private static double StumpffC(double z) =>
        z > 1e-6 ? (1 - Math.Cos(Math.Sqrt(z))) / z
        : z < -1e-6 ? (Math.Cosh(Math.Sqrt(-z)) - 1) / -z
        : 0.5 - z / 24 + z * z / 720;

    /// <summary>
    /// S(z) = (√z − sin√z)/z^{3/2} for z &gt; 0, (sinh√−z − √−z)/(−z)^{3/2} for z &lt; 0, and the
    /// series 1/6 − z/120 + z²/5040 near zero, where the closed forms lose precision.
    /// </summary>
    private static double StumpffS(double z) // same |z|<=1e-6 series switch as StumpffC
    {
        if (z > 1e-6)
        {
            double sqrtZ = Math.Sqrt(z);
            return (sqrtZ - Math.Sin(sqrtZ)) / (sqrtZ * sqrtZ * sqrtZ);
        }

        if (z < -1e-6)
        {
            double sqrtNegZ = Math.Sqrt(-z);
            return (Math.Sinh(sqrtNegZ) - sqrtNegZ) / (sqrtNegZ * sqrtNegZ * sqrtNegZ);
        }

        return 1.0 / 6.0 - z / 120.0 + z * z / 5040.0;
    }

    /// <summary>
    /// Elliptic propagation: M = M0 + n·t, solved for E. The perifocal position is (a(cosE − e),
    /// b·sinE), and the velocity is its time derivative with dE/dt = n/(1 − e·cosE).
    /// </summary>
    private static OrbitState StateAtTimeElliptic(KeplerianElements el, double t)
    {
        double a = el.SemiMajorAxis;
        double e = el.Eccentricity;

        // Cached terms, when present, supply the signed mean motion, the epoch mean anomaly,
        // the semi-minor axis and the periapsis rotation.
        KeplerianElements.EllipticTerms? cached = el.CachedElliptic();
        // Without cached terms, each value is recomputed from a, e, μ and the epoch true anomaly.
        double n = cached?.SignedMeanMotion ?? Math.Sqrt(el.Mu / (a * a * a)) * (el.Prograde ? 1.0 : -1.0);
        double m0 = cached?.MeanAnomalyAtEpoch ?? MeanFromTrue(el.TrueAnomalyAtEpoch, e);
        double m = m0 + n * t;
        double ecc = SolveKepler(m, e);

        double b = cached?.SemiMinorAxis ?? a * Math.Sqrt(1 - e * e);
        double ex = Math.Cos(ecc);
        double ey = Math.Sin(ecc);
        double deltaX = a * (ex - e);
        double deltaY = b * ey;
        // dE/dt = n/(1 − e·cosE). Example: e = 0 gives a rate of n, uniform motion.
        double rate = n / (1.0 - e * ex);
        double deltaVx = -a * ey * rate;
        double deltaVy = b * ex * rate;

        // The cached path reuses the stored cos ω and sin ω instead of recomputing them.
        return cached is null
            ? RotatePerifocal(el, deltaX, deltaY, deltaVx, deltaVy)
            : RotatePerifocal(deltaX, deltaY, deltaVx, deltaVy, cached.CosPeriapsis, cached.SinPeriapsis);
    }

    /// <summary>
    /// Hyperbolic propagation uses M = e·sinhH − H, the position (a(e − coshH), b·sinhH) with a
    /// taken positive, and dH/dt = n/(e·coshH − 1). A non-finite or non-positive a returns the
    /// epoch position with zero velocity.
    /// </summary>
    private static OrbitState StateAtTimeHyperbolic(KeplerianElements el, double t)
    {
        double a = -el.SemiMajorAxis;
        if (!double.IsFinite(a) || a <= 0.0)
        {
            return new OrbitState(PositionAtTrueAnomaly(el, el.TrueAnomalyAtEpoch), Vec2D.Zero);
        }

        double e = el.Eccentricity;
        double n = Math.Sqrt(el.Mu / (a * a * a)) * (el.Prograde ? 1.0 : -1.0);
        double m0 = MeanFromTrueHyperbolic(el.TrueAnomalyAtEpoch, e);
        double m = m0 + n * t;
        double hyperAnomaly = SolveHyperbolicKepler(m, e);

        // sinh and cosh are built from Exp. Large |H| overflows to infinity, and StateAtTime then
        // falls back to the universal propagator.
        double sinhH = 0.5 * (Math.Exp(hyperAnomaly) - Math.Exp(-hyperAnomaly));
        double coshH = 0.5 * (Math.Exp(hyperAnomaly) + Math.Exp(-hyperAnomaly));
        double b = a * Math.Sqrt(e * e - 1.0);

        // At H = 0 this gives x = a(e − 1), the periapsis distance along +x of the perifocal
        // frame.
        double deltaX = a * (e - coshH);
        double deltaY = b * sinhH;
        double rate = n / (e * coshH - 1.0);
        double deltaVx = -a * sinhH * rate;
        double deltaVy = b * coshH * rate;

        return RotatePerifocal(el, deltaX, deltaY, deltaVx, deltaVy);
    }

    private static OrbitState RotatePerifocal(KeplerianElements el, double xP, double yP, double vxP, double vyP)
    {
        return RotatePerifocal(xP, yP, vxP, vyP, Math.Cos(el.ArgumentOfPeriapsis), Math.Sin(el.ArgumentOfPeriapsis));
    }

    /// <summary>
    /// Rotates both the position and the velocity by ω from the perifocal frame into the x/y frame.
    /// </summary>
    private static OrbitState RotatePerifocal(double xP, double yP, double vxP, double vyP, double cosW, double sinW)
    {
        double x = xP * cosW - yP * sinW;
        double y = xP * sinW + yP * cosW;
        double vx = vxP * cosW - vyP * sinW;
        double vy = vxP * sinW + vyP * cosW;
        return new OrbitState(new Vec2D(x, y), new Vec2D(vx, vy));
    }

    /// <summary>
    /// Halley iteration on E − e·sinE = M, with M first wrapped into [−π, π]. The denominator fp −
    /// ½·f·e·sinE/fp is Halley's correction to the Newton step. The loop stops when the step falls
    /// below 1e-12 or after maxIter. The result matches M only modulo 2π, and callers use only its
    /// sine and cosine.
    /// </summary>
    private static double SolveKepler(double m, double e, int maxIter = 16)
    {
        double mWrapped = WrapPi(m);
        double eCurrent;
        if (e < 0.8)
        {
            eCurrent = mWrapped;
        }
        else
        {
            double sign = mWrapped >= 0.0 ? 1.0 : -1.0;
            // For e ≥ 0.8 the seed is pushed by 0.85e toward the side of M. Example: e = 0.9, M =
            // 0.1 gives a seed of 0.865.
            eCurrent = mWrapped + sign * 0.85 * e;
        }

        for (int i = 0; i < maxIter; i++)
        {
            double sinE = Math.Sin(eCurrent);
            double cosE = Math.Cos(eCurrent);
            double f = eCurrent - e * sinE - mWrapped;
            double fp = 1.0 - e * cosE;
            double num = e * sinE;
            double denom = fp - 0.5 * f * num / fp;
            double delta = f / denom;
            eCurrent -= delta;
            if (Math.Abs(delta) < 1e-12)
            {
                break;
            }
        }

        return eCurrent;
    }

    /// <summary>
    /// Converts true to eccentric anomaly, E = atan2(√(1−e²)·sinθ, e + cosθ), then M = E − e·sinE,
    /// in (−π, π]. It needs e &lt; 1 for the square root. Example: e = 0.5, θ = π/2 gives E ≈ 1.047
    /// and M ≈ 0.614.
    /// </summary>
    public static double MeanFromTrue(double theta, double e)
    {
        double x = Math.Sqrt(1.0 - e * e) * Math.Sin(theta);
        double y = e + Math.Cos(theta);
        double anomaly = Math.Atan2(x, y);
        return anomaly - e * Math.Sin(anomaly);
    }

    /// <summary>
    /// Uses tanh(H/2) = √((e−1)/(e+1))·tan(θ/2) and H = ln((1+x)/(1−x)) = 2·atanh(x). The clamp
    /// keeps the logarithm finite when θ is at or beyond the asymptote. It then returns M = e·sinhH
    /// − H.
    /// </summary>
    private static double MeanFromTrueHyperbolic(double theta, double e)
    {
        double tanHalf = Math.Tan(theta / 2.0);
        double ratio = Math.Sqrt((e - 1.0) / (e + 1.0)) * tanHalf;
        double clamped = Math.Max(-0.999999999999999, Math.Min(0.999999999999999, ratio));
        double hyperanomaly = Math.Log((1.0 + clamped) / (1.0 - clamped));
        double sinhH = 0.5 * (Math.Exp(hyperanomaly) - Math.Exp(-hyperanomaly));
        return e * sinhH - hyperanomaly;
    }

    /// <summary>
    /// Halley iteration on e·sinhH − H = M, with the same correction form as SolveKepler, up to 32
    /// steps or until the step falls below 1e-12.
    /// </summary>
    private static double SolveHyperbolicKepler(double m, double e, int maxIter = 32)
    {
        double hyperAnomaly;
        double absM = Math.Abs(m);
        if (absM < 1.0)
        {
            double eMinus1 = e - 1.0;
            double sign = m >= 0.0 ? 1.0 : -1.0;
            // For small |M|, e·sinhH − H ≈ (e−1)H + e·H³/6; the linear term gives M/(e−1) and the
            // cubic term gives ∛(6M/e).
            double cubicSeed = Math.Cbrt(6.0 * absM / e), linearSeed = eMinus1 > 1e-9 ? absM / eMinus1 : absM;
            // Seed with the smaller of the linear and the cubic small-anomaly approximations.
            hyperAnomaly = sign * Math.Min(linearSeed, cubicSeed);
        }
        else
        {
            double sign = m >= 0.0 ? 1.0 : -1.0;
            // For large |M|, e·sinhH ≈ e·e^H/2, so the seed is about ln(2|M|/e), with a constant
            // added inside the logarithm.
            hyperAnomaly = sign * Math.Log(2.0 * absM / e + 1.8);
        }

        for (int i = 0; i < maxIter; i++)
        {
            double expH = Math.Exp(hyperAnomaly);
            double expNegH = Math.Exp(-hyperAnomaly);
            double sinh = 0.5 * (expH - expNegH);
            double cosh = 0.5 * (expH + expNegH);
            double f = e * sinh - hyperAnomaly - m;
            double fp = e * cosh - 1.0;
            double num = e * sinh;
            double denom = fp - 0.5 * f * num / fp;
            double delta = f / denom;
            hyperAnomaly -= delta;
            if (Math.Abs(delta) < 1e-12)
            {
                break;
            }
        }

        return hyperAnomaly;
    }

    /// <summary>
    /// The C# remainder keeps the sign of x, so x % 2π lies in (−2π, 2π); one shift brings it into
    /// [−π, π]. Example: 4 becomes 4 − 2π ≈ −2.283, and −4 becomes ≈ 2.283.
    /// </summary>
    private static double WrapPi(double x)
    {
        const double TwoPi = 2.0 * Math.PI;
        double a = x % TwoPi;
        if (a > Math.PI)
        {
            a -= TwoPi;
        }

        if (a < -Math.PI)
        {
            a += TwoPi;
        }

        return a;
    }
}
