using GarleZa.Core.Maths;

namespace GarleZa.Core.Galaxy;

/// <summary>Homes in on a target in open space, where gravity is nil and the only question is keeping the relative speed down.</summary>
public static class DeepSpaceRendezvous
{
        /// <summary>The distance held against a drifting target: out of claw range.</summary>
        public const double StopDistanceMetres = 1000;

        /// <summary>How close a pass must come for the relative drift to be matched out; farther, it is treated as a miss.</summary>
        public const double MatchPassMetres = 200_000;

        /// <summary>The share of the distance a converging pass may miss by and still count as on course.</summary>
        public const double PassToleranceShare = 0.002;

        /// <summary>The highest closing speed a cruise plans for.</summary>
        public const double CruiseClosingSpeedMetresPerSecond = 5000;

        /// <summary>The slowest closing speed a cruise plans for.</summary>
        public const double MinimumClosingSpeedMetresPerSecond = 20;

        /// <summary>The time over which a cruise plans to close the distance.</summary>
        public const double ApproachSeconds = 1000 * 365.25 * 24 * 3600;

        /// <summary>The share of acceleration a braking profile is allowed to spend.</summary>
        public const double ProfileAccelerationShare = 0.9;

        /// <summary>The remaining distance at which arrival stops being a cruise problem.</summary>
        public const double FinalApproachDistanceMetres = 200_000;

        /// <summary>The relative speed under which a short hop is simply drifted in.</summary>
        public const double FinalApproachSpeedMetresPerSecond = 25;

        /// <summary>The distance inside which any faster closing is braked.</summary>
        public const double CloseRangeMetres = 10_000;

        /// <summary>The speed a short hop crosses at.</summary>
        public const double DriftSpeedMetresPerSecond = 20;

        /// <summary>The time a short hop crosses in at that speed.</summary>
        public const double DriftArrivalSeconds = 60;

        /// <summary>How far short of the marked point a quick hop is wound down, so drift ends well inside the detent.</summary>
        public const double ArrivalWarpStopMetres = 2400;

        /// <summary>The closeness past which a distant passage is reported as no pass at all.</summary>
        public const double ClosestShownPassMetres = 1_000_000_000;

        /// <summary>The smallest rate an engine pass is worth showing, so a thruster that refuses to rest reads as settled rather than wandering.</summary>
        public const double MinimumBurnMetresPerSecond = 0.5;

        /// <summary>The burn below which the nose keeps pointing at the target instead of turning to a near-zero burn direction.</summary>
        private const double TrimDirectionFloorMetresPerSecond = 1e-6;

        /// <summary>Seconds ahead of the computed point to start when arriving at a stop.</summary>
        public const double BrakeLeadSeconds = 60;

        /// <summary>How directly the ship must point at the burn that cancels the relative motion before it counts as braking.</summary>
        public const double BrakeAlignment = -0.7;

        /// <summary>When the two will be nearest, and how near they will come, in the linear drift ahead; a pass that is not ahead has no time and the current distance.</summary>
        public static (double? SecondsAhead, double Closest) Pass(Vec2D toTarget, Vec2D relativeVelocity)
        {
            // A pass at exactly zero seconds counts as not ahead, and so does a pair with no
            // relative motion, because ClosestMoment gives that case zero seconds.
            var (secondsAhead, closest) = ClosestMoment(toTarget, relativeVelocity);
            return secondsAhead > 0
                ? (secondsAhead, closest)
                : (null, toTarget.Length);
        }

        /// <summary>
        /// When the two would be nearest, and how near, whether that moment lies ahead or behind. With no
        /// relative motion the current distance stands in.
        /// </summary>
        public static (double SecondsAhead, double Closest) ClosestMoment(Vec2D toTarget, Vec2D relativeVelocity)
        {
            var closingSpeedSquared = relativeVelocity.LengthSquared;

            // This guards the division below. Zero seconds here makes Pass report no pass ahead.
            if (closingSpeedSquared <= 0)
            {
                return (0, toTarget.Length);
            }

            // This is the time of closest approach for straight-line drift. With toTarget (1000,
            // 300) and relativeVelocity (10, 0) it is 100 s, and the next line leaves 300 m. A
            // negative result means the nearest moment has already passed.
            var secondsAhead = toTarget.Dot(relativeVelocity) / closingSpeedSquared;
            var closest = (toTarget - (relativeVelocity * secondsAhead)).Length;

            return (secondsAhead, closest);
        }

        /// <summary>How near a converging pass must come to read as the intended path rather than a deliberate offset: a fixed share of the distance, floored at <see cref="MatchPassMetres"/>.</summary>
        public static double PassTolerance(double distanceMetres) =>
            Math.Max(MatchPassMetres, PassToleranceShare * distanceMetres);

        /// <summary>
        /// Whether the drift is on course: the pass lies ahead and comes within <see cref="PassTolerance"/>,
        /// and the ship closes at least half the approach speed.
        /// </summary>
        public static bool OnCourse(Vec2D toTarget, Vec2D relativeVelocity, double acceleration)
        {
            var distance = toTarget.Length;
            var (secondsAhead, closest) = Pass(toTarget, relativeVelocity);

            // A pass behind the ship, or one wider than the tolerance, is off course whatever the
            // speed.
            if (secondsAhead is null || closest > PassTolerance(distance))
            {
                return false;
            }

            var closing = distance > 0 ? relativeVelocity.Dot(toTarget / distance) : 0;
            // The bar is half the planned approach speed, with current closing passed as zero so
            // that it cannot raise its own bar. At 1e15 m with 1 m/s² the plan clamps to 5000 m/s,
            // so at least 2500 m/s is needed.
            return closing >= 0.5 * ApproachSpeed(distance, 0, acceleration);
        }

        /// <summary>The fastest the ship can still be closing while able to stop at the target's body.</summary>
        public static double BrakingSpeed(double distanceMetres, double acceleration) =>
            Math.Sqrt(2 * ProfileAccelerationShare * Math.Max(acceleration, 0)
                      * Math.Max(distanceMetres - StopDistanceMetres, 0));

        /// <summary>The speed to hold until braking must begin.</summary>
        public static double ApproachSpeed(double distanceMetres, double closing, double acceleration)
        {
            // The plan spreads the distance over ApproachSeconds. It stays at the 20 m/s floor up
            // to about 6.3e11 m and reaches the 5000 m/s ceiling only past about 1.6e14 m.
            var planned = Math.Clamp(distanceMetres / ApproachSeconds,
                                     MinimumClosingSpeedMetresPerSecond,
                                     CruiseClosingSpeedMetresPerSecond);
            // A ship that is already closing faster is never asked to slow down, unless the
            // braking cap requires it.
            var demanded = Math.Max(closing, planned);

            // The braking cap is sqrt(2 × 0.9 × a × (d − StopDistanceMetres)), which at 1 m/s² and
            // 101 km is about 424 m/s. The 20 m/s floor overrides the cap, so a ship inside the
            // stop distance is still given 20 m/s.
            return Math.Max(Math.Min(demanded, BrakingSpeed(distanceMetres, acceleration)),
                            MinimumClosingSpeedMetresPerSecond);
        }

        /// <summary>The relative velocity to hold toward the target: a slow drift within the final approach distance, the approach speed beyond it.</summary>
        public static Vec2D InterceptVelocity(Vec2D toTarget, Vec2D relativeVelocity, double acceleration)
        {
            var distance = toTarget.Length;

            if (distance <= 0)
            {
                return Vec2D.Zero;
            }

            var towardTarget = toTarget / distance;

            // Inside FinalApproachDistanceMetres the speed ignores acceleration and is d / 60 s up
            // to 20 m/s. So 600 m gives 10 m/s, and anything beyond 1200 m gives 20 m/s.
            if (distance <= FinalApproachDistanceMetres)
            {
                return towardTarget * DriftSpeed(distance);
            }

            return towardTarget * ApproachSpeed(distance, relativeVelocity.Dot(towardTarget), acceleration);
        }

        /// <summary>The speed to hold over the last short legs: the distance, covered in <see cref="DriftArrivalSeconds"/>, up to <see cref="DriftSpeedMetresPerSecond"/>.</summary>
        public static double DriftSpeed(double distanceMetres) =>
            Math.Min(DriftSpeedMetresPerSecond, Math.Max(distanceMetres, 0) / DriftArrivalSeconds);

        /// <summary>
        /// Whether thrust along this direction points against the relative velocity closely enough to count as braking.
        /// </summary>
        public static bool Brakes(Vec2D direction, Vec2D relativeVelocity) =>
            relativeVelocity.LengthSquared > 0
            && direction.Dot(relativeVelocity) < BrakeAlignment * relativeVelocity.Length;

        /// <summary>The distance covered while cancelling the given speed at the profile's share of the acceleration.</summary>
        public static double BrakeDistance(double speed, double acceleration) =>
            speed * speed / (2 * ProfileAccelerationShare * acceleration);

        /// <summary>Seconds until the ship must begin braking to stop at the target, or <c>null</c> for a pass that never closes.</summary>
        public static double? SecondsToBrake(Vec2D toTarget, Vec2D relativeVelocity, double acceleration)
        {
            var (secondsAhead, _) = Pass(toTarget, relativeVelocity);

            return secondsAhead is null
                ? null
                : BrakeMoment(toTarget, relativeVelocity, acceleration);
        }

        /// <summary>When braking must begin for the drift to end at rest short of the target: the moment of closest approach less the time the braking distance and stop distance take at the current speed.</summary>
        public static double? BrakeMoment(Vec2D toTarget, Vec2D relativeVelocity, double acceleration)
        {
            var closing = relativeVelocity.Length;

            // BrakeDistance divides by acceleration, so this check must come first; zero relative
            // speed would also divide by zero below.
            if (acceleration <= 0 || closing <= 0)
            {
                return null;
            }

            // This uses the full relative speed, not just the closing component. Take 100 km
            // straight ahead at 100 m/s with 1 m/s²: closest approach is in 1000 s, and braking
            // 5556 m plus 1000 m takes 65.6 s, giving 934.4 s. A negative value means braking is
            // already late.
            return ClosestMoment(toTarget, relativeVelocity).SecondsAhead
                   - ((BrakeDistance(closing, acceleration) + StopDistanceMetres) / closing);
        }

        /// <summary>
        /// Drifts at or under FinalApproachSpeedMetresPerSecond never call for braking. A negative
        /// lead counts as zero, so a brake is due only once its moment has come or passed.
        /// </summary>
        public static bool BrakeDue(Vec2D toTarget, Vec2D relativeVelocity, double acceleration,
                                    double leadSeconds) =>
            relativeVelocity.Length > FinalApproachSpeedMetresPerSecond
            && SecondsToBrake(toTarget, relativeVelocity, acceleration) is { } toBrake
            && toBrake <= Math.Max(leadSeconds, 0);

        public static Guidance Evaluate(Vec2D toTarget, Vec2D relativeVelocity, double acceleration,
                                        bool braking = false)
        {
            var distance = toTarget.Length;
            var closingSpeed = relativeVelocity.Length;
            var towardTarget = distance > 0 ? toTarget / distance : Vec2D.Zero;
            var closing = relativeVelocity.Dot(towardTarget);
            var (secondsToClosestApproach, closest) = Pass(toTarget, relativeVelocity);

            // This is checked before the thrust test, so a slow final approach is reported even
            // with zero acceleration. Its burn is the gap between the drift velocity toward the
            // target and the current relative velocity.
            if (distance <= FinalApproachDistanceMetres && closingSpeed <= FinalApproachSpeedMetresPerSecond)
            {
                var drift = towardTarget * DriftSpeed(distance) - relativeVelocity;

                return new Guidance(Move.FinalApproach, Aim(drift, towardTarget), drift.Length, distance, closing,
                    closest, secondsToClosestApproach, null);
            }

            if (acceleration <= 0)
            {
                // NoThrust carries no burn direction and zero delta-v.
                return new Guidance(Move.NoThrust, null, 0, distance, closing, closest, secondsToClosestApproach, null);
            }

            // A brake already under way continues until the speed falls to 25 m/s. Without this,
            // Evaluate would fall through to the intercept and coast checks as soon as BrakeDue
            // turns false.
            var holding = braking && closingSpeed > FinalApproachSpeedMetresPerSecond;
            // Brake now in three cases: the braking time has come; the ship is faster than 25 m/s
            // within 10 km; or it is that fast within 200 km with the pass already behind.
            var finalApproach = BrakeDue(toTarget, relativeVelocity, acceleration, 0)
                                || (closingSpeed > FinalApproachSpeedMetresPerSecond
                                    && (distance <= CloseRangeMetres
                                        || (secondsToClosestApproach is null
                                            && distance <= FinalApproachDistanceMetres)));

            if (holding || finalApproach)
            {
                // Every path here has closingSpeed above 25 m/s, so the division is defined. The
                // burn points straight against the relative motion.
                return new Guidance(Move.Brake, -relativeVelocity / closingSpeed, closingSpeed, distance, closing,
                    closest, secondsToClosestApproach, 0);
            }

            var intercept = InterceptVelocity(toTarget, relativeVelocity, acceleration);
            // This is the delta-v that turns the current relative velocity into the intercept
            // velocity.
            var course = intercept - relativeVelocity;

            // Only steer when off course and the correction is worth more than half a metre per second.
            if (!OnCourse(toTarget, relativeVelocity, acceleration) && course.Length > 0.5)
            {
                return new Guidance(Move.Intercept, course.Normalized(), course.Length, distance, closing,
                    closest, secondsToClosestApproach, null);
            }

            double? toBrake = closingSpeed > FinalApproachSpeedMetresPerSecond
                ? SecondsToBrake(toTarget, relativeVelocity, acceleration)
                : null;
            // An overdue brake is reported as zero seconds, never negative.
            double? secondsToBrake = toBrake is { } seconds ? Math.Max(0, seconds) : null;

            // Match out the relative drift only when the pass lies ahead, comes within MatchPassMetres and a braking time is known.
            if (secondsToClosestApproach is not null && closest <= MatchPassMetres && secondsToBrake is not null)
            {
                // A braking time is known only above 25 m/s, so closingSpeed is non-zero here.
                return new Guidance(Move.Match, -relativeVelocity / closingSpeed, closingSpeed, distance, closing,
                    closest, secondsToClosestApproach, secondsToBrake);
            }

            // Coast still reports the course correction as its delta-v, which can exceed 0.5 m/s
            // when OnCourse already holds.
            return new Guidance(Move.Coast, Aim(course, towardTarget), course.Length, distance, closing, closest,
                secondsToClosestApproach, secondsToBrake);
        }

        /// <summary>The unit direction to turn the nose to: the burn's, or the target's when the burn is too small to point anywhere.</summary>
        private static Vec2D? Aim(Vec2D burn, Vec2D towardTarget) =>
            burn.Length > TrimDirectionFloorMetresPerSecond ? burn.Normalized()
            : towardTarget.LengthSquared > 0 ? towardTarget
            : null;

        /// <summary>What <see cref="Evaluate"/> decides: the move, the burn it calls for, and the pass it was judged on.</summary>
        public readonly record struct Guidance(Move Move, Vec2D? BurnDirection, double DeltaVMetresPerSecond,
                                               double DistanceMetres, double ClosingSpeedMetresPerSecond,
                                               double ClosestApproachMetres, double? SecondsToClosestApproach,
                                               double? SecondsToBrake);

        public enum Move { Intercept, Coast, Match, Brake, FinalApproach, NoThrust }
}
