/*
 * Polar-form geometry for coplanar conics that share a focus, where the radius is p / (1 + e
 * cos(angle − ω)). TryCrossingAngles sets the two conics' 1/r equal, which becomes one sinusoid in
 * the polar angle. It either gives the two angles where the conics cross or one angle of nearest
 * approach. TryTangentTransfer builds a one-impulse transfer from a start angle. It uses
 * VelocityOnConic to get the burn velocity, turns that into a ConicTrack, and times the arrival
 * with NextPassTime. NearestPassTime moves a closed track's next pass back one period when the
 * pass before it lies closer.
 */
using GarleZa.Core.Maths;

namespace GarleZa.Core.Navigation.Manual;

public static class ConicGeometry
{
    /// <summary>
    /// The lowest semi-latus rectum a transfer is built for. A strictly radial ellipse has a
    /// semi-latus rectum of zero, where the formulas divide by zero.
    /// </summary>
    public const double MinSemiLatusRectum = 0.001;
    public static Vec2D VelocityOnConic(
        Vec2D position,
        double p,
        double e,
        double omega,
        int direction,
        double mu)
    {
        double radius = position.Length;
        Vec2D radial = position / radius;
        // Multiplying by direction measures the true anomaly in the track's sense of motion, so a
        // retrograde conic counts its angles clockwise.
        double theta = direction * (Math.Atan2(position.Y, position.X) - omega);
        double angularFactor = Math.Sqrt(mu / p);
        var tangential = new Vec2D(
            -radial.Y,
            radial.X) * direction;
        // The radial part is sqrt(mu/p)·e·sin θ and the tangential part is sqrt(mu/p)·(1 + e cos
        // θ).
        return radial * (angularFactor * e * Math.Sin(theta)) +
               tangential * (angularFactor * (1 + e * Math.Cos(theta)));
    }

    public static bool TryCrossingAngles(
        in ConicTrack first,
        in ConicTrack second,
        out double angleA,
        out double angleB)
    {
        double firstP = first.SemiLatusRectum;
        double firstE = first.Eccentricity;
        double secondP = second.SemiLatusRectum;
        double secondE = second.Eccentricity;
        double omegaDiff = Angles.WrapPi(second.ArgumentOfPeriapsis -
                                         first.ArgumentOfPeriapsis);
        double cosOmega = Math.Cos(omegaDiff);
        // denom is the amplitude of the sinusoid left after subtracting the two 1/r expressions.
        // Clamping to zero keeps rounding from taking a square root of a small negative number.
        double denom = Math.Sqrt(Math.Max(
            0,
            firstE / firstP * (firstE / firstP) +
            secondE / secondP * (secondE / secondP) -
            2 * firstE * secondE * cosOmega / (firstP * secondP)));
        double r0Diff = 1.0 / firstP - 1.0 / secondP;
        double symmetryAxis = first.ArgumentOfPeriapsis;
        // With zero amplitude, either both conics are circles or their e/p terms cancel, so the
        // axis stays at the first conic's periapsis.
        if (denom > 0)
        {
            double arg = Math.Acos(Math.Clamp(
                (secondE * cosOmega / secondP - firstE / firstP) / denom,
                -1,
                1));
            if (Math.Sin(omegaDiff) < 0)
            {
                arg = -arg;
            }

            symmetryAxis += arg;
        }

        // A crossing needs the offset between the inverse semi-latus recta to fit inside the
        // amplitude. The two crossings then sit at acos(r0Diff/denom) on either side of the axis.
        if (denom > Math.Abs(r0Diff))
        {
            double half = Math.Acos(r0Diff / denom);
            angleA = Angles.WrapPi(symmetryAxis - half);
            angleB = Angles.WrapPi(symmetryAxis + half);
            return true;
        }

        // Without a crossing, both angles mark where the two radii come nearest.
        if (r0Diff < 0)
        {
            symmetryAxis += Math.PI;
        }

        angleA = angleB = Angles.WrapPi(symmetryAxis);
        return false;
    }

    /// <summary>
    /// A transfer from the start position onto the target's ellipse by one impulse: the
    /// time and polar angle where it meets that ellipse. False where no such transfer is found.
    /// </summary>
    public static bool TryTangentTransfer(
        in ConicTrack from,
        in ConicTrack target,
        Vec2D startPosition,
        double startTime,
        out double arrivalTime,
        out double arrivalAngle)
    {
        // This overload drops the transfer track and keeps only the arrival time and angle.
        return TryTangentTransfer(
            in from,
            in target,
            startPosition,
            startTime,
            out _,
            out arrivalTime,
            out arrivalAngle);
    }

    internal static bool TryTangentTransfer(
        in ConicTrack from,
        in ConicTrack target,
        Vec2D startPosition,
        double startTime,
        out ConicTrack transfer,
        out double arrivalTime,
        out double arrivalAngle)
    {
        transfer = default;
        arrivalTime = double.NaN;
        arrivalAngle = double.NaN;
        double mu = from.Mu;
        double p0 = from.SemiLatusRectum;
        double e0 = from.Eccentricity;
        double omega0 = from.ArgumentOfPeriapsis;
        double p1 = target.SemiLatusRectum;
        double e1 = target.Eccentricity;
        double omega1 = target.ArgumentOfPeriapsis;

        double startAngle = Math.Atan2(startPosition.Y, startPosition.X);
        double r1 = from.RadiusAtAngle(startAngle);
        double r2 = target.RadiusAtAngle(startAngle);
        double k = (1 - e0 * e1 * Math.Cos(omega1 - omega0)) / (p0 * p1) -
                   0.5 * ((1 - e0 * e0) / (p0 * p0) + (1 - e1 * e1) / (p1 * p1));
        // If the two radii at the start angle differ by less than 1e-4 of their sum, r2 − r1
        // nearly vanishes and the p formula below blows up. For example, radii of 1000 and 1000.05
        // give 2.5e-5, which is rejected unless k is negative.
        if (!(k < 0) && Math.Abs(r1 - r2) / (r1 + r2) < 1e-4)
        {
            return false;
        }

        double p = 1 / (1 / p0 + k * r1 * r2 / (r2 - r1));
        // The negated comparison also rejects a NaN p.
        if (!(p >= MinSemiLatusRectum))
        {
            return false;
        }

        double cosNu = (1 / p - 1 / r1) * (1 / p - 1 / r1) + e0 / p0 * (e0 / p0) -
                       (1 / p0 - 1 / r1) * (1 / p0 - 1 / r1);
        double e = p * Math.Sqrt(Math.Max(0, cosNu));
        double omega = 0;
        // A near-zero e leaves 1 + e equal to 1, so the transfer is treated as a circle and ω
        // stays at zero.
        if (1 + e > 1)
        {
            double t = Angles.WrapPi(startAngle - omega0);
            // The sign of the start angle's offset from the departure periapsis picks which side
            // of the transfer's periapsis the start lies on.
            omega = startAngle - (t < 0 ? -1 : 1) * Math.Acos(Math.Clamp((p / r1 - 1) / e, -1, 1));
        }

        double p2 = 2 * (1 / p - 1 / p1) /
                    ((1 - e * e) / (p * p) - (1 - e1 * e1) / (p1 * p1));
        // cosNu2 selects the branch of the arccos below. It flips when the transfer's semi-latus
        // rectum is larger than the target's.
        double cosNu2 = Angles.WrapPi(omega - omega1) < 0 ? -1 : 1;
        if (1 / p1 - 1 / p < 0)
        {
            cosNu2 = -cosNu2;
        }

        // If the transfer is circular, the arrival angle comes from the target's conic instead. If
        // both conics are circular, the start angle is used.
        if (1 + e > 1)
        {
            arrivalAngle = omega + cosNu2 * Math.Acos(Math.Clamp((p / p2 - 1) / e, -1, 1));
        }
        else if (1 + e1 > 1)
        {
            arrivalAngle = omega1 + cosNu2 * Math.Acos(Math.Clamp((p1 / p2 - 1) / e1, -1, 1));
        }
        else
        {
            arrivalAngle = startAngle;
        }

        // The burn point is pulled onto the departure conic at the start angle, so a start
        // position slightly off the track still leaves from that track.
        Vec2D burnAnchor = startPosition * (r1 / startPosition.Length);
        Vec2D v = VelocityOnConic(
            burnAnchor,
            p,
            e,
            omega,
            from.Direction,
            mu);
        if (!ConicTrack.TryFromState(
                burnAnchor,
                v,
                mu,
                startTime,
                out transfer))
        {
            return false;
        }

        double arrival = transfer.NextPassTime(startTime, arrivalAngle);
        // A NaN or infinite pass fails this test, as does one that is not strictly after the
        // start.
        if (!(arrival > startTime) || !double.IsFinite(arrival))
        {
            return false;
        }

        arrivalTime = arrival;
        return true;
    }

    /// <summary>
    /// The time a track passes a polar angle; on a closed track, the pass nearest to
    /// <paramref name="time"/> either way.
    /// </summary>
    public static double NearestPassTime(in ConicTrack track, double time, double polarAngle)
    {
        double pass = track.NextPassTime(time, polarAngle);
        // For example, with a period of 100, a time of 0 and a next pass at 70, 70 is past the
        // half period of 50, so −30 is returned.
        if (track.IsClosed && pass > time + track.Period * 0.5)
        {
            pass -= track.Period;
        }

        return pass;
    }
}
