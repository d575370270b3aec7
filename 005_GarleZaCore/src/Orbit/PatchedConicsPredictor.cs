/*
 * Predicts the events on one conic leg around a primary. These are leaving its sphere of influence
 * into the parent's frame, hitting its surface, and entering a child's sphere of influence through
 * a broad-phase check, bisection and closest-approach refinement. Crossing angles come from
 * solving r = p / (1 + e cos θ) for the crossing radius. Those angles become elapsed time from the
 * leg's epoch, through OrbitSolver for ellipses and through hyperbolic mean anomaly here
 * otherwise. Entry searches compare ship and child in the parent's frame at matching absolute
 * times.
 */
using GarleZa.Core.Bodies;
using GarleZa.Core.Maths;

namespace GarleZa.Core.Orbit;

/// <summary>
/// Result of an SOI exit: ExitTrueAnomaly and ExitPositionInPrimary lie on the old conic, while
/// PostElements describe the same state relative to PostPrimary, the old primary's parent.
/// </summary>
public sealed class PatchedConicsPrediction
{
    public required double ExitEvalTime { get; init; }

    public required double ExitTrueAnomaly { get; init; }

    public required Vec2D ExitPositionInPrimary { get; init; }

    public required KeplerianElements PostElements { get; init; }

    public required CelestialBody PostPrimary { get; init; }
}

public static partial class PatchedConicsPredictor
{
    /// <summary>
    /// Below this eccentricity the radius is treated as constant, and the crossing equations, which
    /// divide by e, are skipped.
    /// </summary>
    private const double CircularEccentricity = 1e-9;

    private const int EntryCoarseSamples = 256;

    private const int EntryRefineIters = 30;

    private const int EntryBisectIters = 60;

    /// <summary>
    /// Bisection may stop once the time bracket is this narrow and the inside end is within the
    /// distance tolerance of the SOI boundary.
    /// </summary>
    private const double EntryTimeTol = 0.5;

    private const double EntryDistanceTol = 1.0e-3;

    /// <summary>
    /// Scaled by the SOI radius; EntryTolerance takes the larger of this and the absolute
    /// tolerance.
    /// </summary>
    private const double EntryRelativeDistanceTol = 1.0e-9;

    public static PatchedConicsPrediction? PredictExit(
        KeplerianElements elements,
        CelestialBody primary,
        double evalTime,
        GravityParameters gravity = default)
    {
        CelestialBody? parent = primary.Parent;
        if (parent == null)
            return null;

        double soi = primary.SoiRadius;
        if (!double.IsFinite(soi) || soi <= 0.0)
            return null;

        double e = elements.Eccentricity;
        if (e < CircularEccentricity)
            return null;

        // Solves soi = p / (1 + e cos θ) for cos θ; a value outside [-1, 1] means the conic never
        // reaches the SOI radius.
        double cosArg = (elements.SemiLatusRectum / soi - 1.0) / e;
        if (cosArg is < -1.0 or > 1.0)
            return null;

        double sign = elements.Prograde ? 1.0 : -1.0;
        // On a hyperbola the crossing must lie inside the asymptote angle to be on the actual
        // branch.
        if (!elements.IsElliptic)
        {
            double asymptote = Math.Acos(-1.0 / e);
            if (Math.Acos(cosArg) >= asymptote)
                return null;
        }
        // The outbound crossing: positive θ for prograde motion, negative for retrograde.
        double exitTrue = Math.Acos(cosArg) * sign;
        double? offsetFromEpoch = TimeToTrueAnomalyForward(elements, elements.TrueAnomalyAtEpoch, exitTrue);
        // Null when no finite, forward time to the crossing exists.
        if (offsetFromEpoch == null || !double.IsFinite(offsetFromEpoch.Value) || offsetFromEpoch.Value < 0.0)
            return null;

        double exitTime = evalTime + offsetFromEpoch.Value;
        Vec2D exitPos = OrbitSolver.PositionAtTrueAnomaly(elements, exitTrue);
        Vec2D exitVel = OrbitSolver.VelocityAtTrueAnomaly(elements, exitTrue);

        // Both body states are taken at the exit time; adding the primary's state and subtracting
        // the parent's re-expresses the ship relative to the parent.
        OrbitState primaryState = primary.StateAtTime(exitTime);
        OrbitState parentState = parent.StateAtTime(exitTime);

        Vec2D exitPosAbs = primaryState.Position + exitPos;
        Vec2D exitVelAbs = primaryState.Velocity + exitVel;
        Vec2D newPos = exitPosAbs - parentState.Position;
        Vec2D newVel = exitVelAbs - parentState.Velocity;

        KeplerianElements? post = OrbitSolver.FromStateVector(
            newPos, newVel, gravity.Mu(parent));
        if (post == null)
            return null;

        return new PatchedConicsPrediction
        {
            ExitEvalTime = exitTime,
            ExitTrueAnomaly = exitTrue,
            ExitPositionInPrimary = exitPos,
            PostElements = post,
            PostPrimary = parent
        };
    }

    /// <summary>
    /// Finds the surface crossing on the way in: periapsis must lie below the radius, and the
    /// inbound root (negative θ for prograde) of r = p / (1 + e cos θ) is timed from the epoch.
    /// Barycenters, bodies without a positive radius, near-circular orbits and non-drawable
    /// elements give no impact.
    /// </summary>
    public static PatchedConicsImpact? PredictImpact(
        KeplerianElements elements,
        CelestialBody primary,
        double evalTime)
    {
        double radius = primary.Radius;
        if (primary.IsBarycenter || !(radius > 0.0) || !elements.IsDrawable)
            return null;
        double e = elements.Eccentricity;
        if (!(elements.PeriapsisRadius < radius) || e < CircularEccentricity)
            return null;

        double cosStart = (elements.SemiLatusRectum / radius - 1.0) / e;
        if (cosStart < -1.0 || cosStart > 1.0)
            return null;

        double sign = elements.Prograde ? 1.0 : -1.0;
        double startTrue = -Math.Acos(cosStart) * sign;

        double? offsetFromEpoch = TimeToTrueAnomalyForward(
            elements,
            elements.TrueAnomalyAtEpoch,
            startTrue);
        if (offsetFromEpoch is not { } offset || !double.IsFinite(offset) || offset < 0.0)
            return null;

        return new PatchedConicsImpact(evalTime + offset, startTrue);
    }

    /// <summary>
    /// Returns the impact only if it is strictly before nextEvent, or any impact when nextEvent is
    /// null.
    /// </summary>
    public static PatchedConicsImpact? PredictImpactBefore(
        KeplerianElements elements,
        CelestialBody primary,
        double evalTime,
        double? nextEvent)
    {
        PatchedConicsImpact? impact = PredictImpact(elements, primary, evalTime);
        if (impact is not { } value)
            return null;
        if (nextEvent is { } limit && !(value.ImpactEvalTime < limit))
            return null;
        return value;
    }

    /// <summary>
    /// Elapsed time to move from fromTheta to toTheta in the direction of motion. Ellipses defer to
    /// OrbitSolver. Hyperbolas use a = -SemiMajorAxis, mean motion n = sqrt(mu / a³) and the
    /// difference of hyperbolic mean anomalies. They return null when the target angle is behind or
    /// either angle is past the asymptote.
    /// </summary>
    private static double? TimeToTrueAnomalyForward(
        KeplerianElements el,
        double fromTheta,
        double toTheta)
    {
        double e = el.Eccentricity;
        double mu = el.Mu;
        double sign = el.Prograde ? 1.0 : -1.0;

        if (el.IsElliptic)
            return OrbitSolver.TimeForwardFromTheta(el, fromTheta, toTheta);

        double a = -el.SemiMajorAxis;
        if (a <= 0.0)
            return null;

        double n = Math.Sqrt(mu / (a * a * a));
        double mFrom = MeanFromTrueHyperbolic(fromTheta, e);
        double mTo = MeanFromTrueHyperbolic(toTheta, e);
        if (!double.IsFinite(mFrom) || !double.IsFinite(mTo))
            return null;

        // Retrograde motion runs toward decreasing mean anomaly, so the sign flips the difference;
        // a negative result means the angle was already passed.
        double dM = (mTo - mFrom) * sign;
        if (dM < 0.0)
            return null;

        return dM / n;
    }

    /// <summary>
    /// Converts true anomaly to hyperbolic mean anomaly via tanh(H/2) = sqrt((e-1)/(e+1)) tan(θ/2)
    /// and M = e sinh H - H. Example: e = 2 and θ = 90° give tanh(H/2) ≈ 0.577, H ≈ 1.317 and M ≈
    /// 2.147. An argument at or beyond ±1 means θ is on or past the asymptote, and the result is
    /// NaN.
    /// </summary>
    private static double MeanFromTrueHyperbolic(double theta, double e)
    {
        double tanHalf = Math.Tan(theta / 2.0);
        double argH = Math.Sqrt((e - 1.0) / (e + 1.0)) * tanHalf;
        if (Math.Abs(argH) >= 1.0)
            return double.NaN;
        double h = 2.0 * Atanh(argH);
        return e * Sinh(h) - h;
    }

    private static double Sinh(double x) => 0.5 * (Math.Exp(x) - Math.Exp(-x));

    private static double Atanh(double x) => 0.5 * Math.Log((1.0 + x) / (1.0 - x));

    /// <summary>
    /// Broad-phase radial check that the ship's periapsis-to-apoapsis band can meet the child's
    /// orbital band. Both bands are widened by the child's SOI radius, so they pass when within two
    /// SOI radii of each other. Only direct children of parent with a finite positive SOI and a
    /// forecast orbit qualify, and an open child orbit has no outer limit.
    /// </summary>
    public static bool MayEnter(KeplerianElements transfer, CelestialBody parent, CelestialBody body)
    {
        if (body.Parent != parent)
            return false;

        double soi = body.SoiRadius;
        if (!double.IsFinite(soi) || soi <= 0.0)
            return false;

        KeplerianElements? childEl = body.ForecastOrbit;
        if (childEl == null)
            return false;

        double rMinChild = childEl.PeriapsisRadius;
        double rMaxChild = childEl.IsElliptic ? childEl.ApoapsisRadius : double.PositiveInfinity;
        double shipInnerR = Math.Max(0.0, transfer.PeriapsisRadius - soi);
        double shipOuterR = transfer.ApoapsisRadius + soi;

        return shipOuterR >= rMinChild - soi && shipInnerR <= rMaxChild + soi;
    }

    /// <summary>
    /// Example: an SOI of 5e7 gives max(1e-3, 0.05) = 0.05.
    /// </summary>
    private static double EntryTolerance(CelestialBody child) =>
        Math.Max(EntryDistanceTol, child.SoiRadius * EntryRelativeDistanceTol);

    /// <summary>
    /// Widens the band in proportion to approach speed, so faster approaches get a looser
    /// tolerance.
    /// </summary>
    private static double CrossingTolerance(
        CelestialBody child,
        double approachSpeed) =>
        Math.Max(EntryTolerance(child), approachSpeed * 0.5);

    /// <summary>
    /// Needs lo outside the SOI (separation at least SoiRadius) and hi inside, and each halving
    /// keeps that bracket. It returns hi, a time already inside the SOI, once time or distance has
    /// converged. A non-finite separation, or neither convergence reached, gives null.
    /// </summary>
    private static double? BisectEntry(
        KeplerianElements transfer,
        CelestialBody child,
        double epoch,
        double lo,
        double hi)
    {
        if (!(lo < hi))
            return null;
        double fLo = EntrySeparation(transfer, child, epoch, lo);
        double fHi = EntrySeparation(transfer, child, epoch, hi);
        if (!(fLo >= child.SoiRadius) || !(fHi < child.SoiRadius))
            return null;

        double tol = EntryTolerance(child);
        for (int it = 0; it < EntryBisectIters; it++)
        {
            if (hi - lo <= EntryTimeTol && child.SoiRadius - fHi <= tol)
                break;
            double mid = lo + (hi - lo) * 0.5;
            // The floating-point midpoint no longer splits the bracket.
            if (mid <= lo || mid >= hi)
                break;
            double fMid = EntrySeparation(transfer, child, epoch, mid);
            if (!double.IsFinite(fMid))
                return null;
            if (fMid < child.SoiRadius)
            {
                hi = mid;
                fHi = fMid;
            }
            else
            {
                lo = mid;
                fLo = fMid;
            }
        }

        if (child.SoiRadius - fHi > tol && hi - lo > EntryTimeTol)
            return null;

        return hi;
    }

    /// <summary>
    /// Distance in the parent's frame between the ship, tTransfer after the transfer epoch, and the
    /// child at the matching absolute time; a child without a forecast orbit is placed at the
    /// parent's origin.
    /// </summary>
    private static double EntrySeparation(
        KeplerianElements transfer,
        CelestialBody child,
        double transferEpochEvalTime,
        double tTransfer)
    {
        Vec2D shipInParent = OrbitSolver.StateAtTime(transfer, tTransfer).Position;
        double absTime = transferEpochEvalTime + tTransfer;
        KeplerianElements? childForecast = child.ForecastOrbit;
        Vec2D childInParent = childForecast == null
            ? Vec2D.Zero
            : OrbitSolver.StateAtTime(childForecast, absTime).Position;

        double dx = shipInParent.X - childInParent.X;
        double dy = shipInParent.Y - childInParent.Y;
        return Math.Sqrt(dx * dx + dy * dy);
    }

    /// <summary>
    /// Passes the relative motion to ClosestApproachRefiner.Minimize over [lo, hi] and returns the
    /// time and distance it finds.
    /// </summary>
    private static (double Time, double Distance) EntryClosestApproach(
        KeplerianElements transfer,
        CelestialBody child,
        double transferEpochEvalTime,
        double lo,
        double hi,
        int maxIters)
    {
        EntryMotion motion = new(transfer, child.ForecastOrbit, transferEpochEvalTime);
        return ClosestApproachRefiner.Minimize(
            motion,
            lo,
            hi,
            maxIters,
            EntryDistanceTol);
    }

    /// <summary>
    /// Ship-minus-child offset and rate at a time since the transfer epoch, matching
    /// EntrySeparation, including the origin fallback when the child has no orbit.
    /// </summary>
    private readonly struct EntryMotion(
        KeplerianElements transfer,
        KeplerianElements? childOrbit,
        double transferEpochEvalTime) : IRelativeMotion
    {
        private readonly KeplerianElements _transfer = transfer;
        private readonly KeplerianElements? _childOrbit = childOrbit;
        private readonly double _transferEpochEvalTime = transferEpochEvalTime;

        public void At(double tTransfer, out Vec2D offset, out Vec2D rate)
        {
            OrbitState transferState = OrbitSolver.StateAtTime(_transfer, tTransfer);
            if (_childOrbit == null)
            {
                offset = transferState.Position;
                rate = transferState.Velocity;
                return;
            }

            OrbitState childState = OrbitSolver.StateAtTime(_childOrbit, _transferEpochEvalTime + tTransfer);
            offset = transferState.Position - childState.Position;
            rate = transferState.Velocity - childState.Velocity;
        }
    }
}
