namespace GarleZa.Core.Galaxy;

using GarleZa.Core.Maths;

/// <summary>
/// Exact accelerated worldlines in flat spacetime.
///
/// Galaxy state is held as proper velocity w = gamma v, unbounded as v nears c,
/// while velocity and speed are derived through gamma = sqrt(1 + |w|^2 / c^2).
/// A body under steady thrust climbs w without bound instead of wrapping the
/// speed of light.
///
/// Constant acceleration along the velocity is integrated in closed form along
/// the hyperbola; a rocket's mass-draining boost along the velocity is
/// integrated over its rapidity by quadrature, and any thrust off the
/// velocity's line is substepped at fourth order.
/// </summary>
public static class RelativisticMotion
{
	public const double SpeedOfLight = 299792458.0;

	private const double InverseSquaredC = 1.0 / (SpeedOfLight * SpeedOfLight);

	/// <summary>
	/// The largest rapidity covered by one substep or quadrature piece along a
	/// thrust-holding arc.
	/// </summary>
	private const double MaximumRapidityStep = 0.01;

	/// <summary>And the remaining-mass fraction drift allowed per substep or piece.</summary>
	private const double MaximumMassStep = 0.01;

	/// <summary>
	/// Sine of the angle off the velocity's own line below which the motion is
	/// taken as collinear and integrated along the thrust axis. Also the floor
	/// of the remaining-mass fraction.
	/// </summary>
	private const double CollinearTolerance = 1e-9;

	/// <summary>
	/// The largest rapidity credited to an arc; past it the motion continues
	/// straight at the capped velocity.
	/// </summary>
	private const double MaximumRapidity = 60.0;

	/// <summary>
	/// The substep budget for the off-axis path and the rocket's quadrature.
	/// Reaching it costs only accuracy.
	/// </summary>
	private const int MaximumOffAxisSteps = 65536;

	/// <summary>w^2/c^2 at which gamma reaches the MaximumRapidity cap.</summary>
	private static readonly double MaximumProperSpeedSquaredOverC2 = Math.Sinh(MaximumRapidity) * Math.Sinh(MaximumRapidity);

	/// <summary>Lorentz factor of a proper velocity.</summary>
	public static double Gamma(Vec2D properVelocity) => Math.Sqrt(1 + properVelocity.LengthSquared * InverseSquaredC);

	/// <summary>Coordinate velocity of a proper velocity, always |v| &lt;= c.</summary>
	public static Vec2D CoordinateVelocity(Vec2D properVelocity) => properVelocity / Gamma(properVelocity);

	/// <summary>Proper velocity of a coordinate velocity. Saturates just below c, so a velocity at or past the speed of light never overflows.</summary>
	public static Vec2D ProperVelocity(Vec2D coordinateVelocity)
	{
		// Beta squared is capped at 1 - 1e-15, which bounds gamma near 3.2e7, so speeds at or past
		// c stay finite.
		double beta2 = Math.Min(coordinateVelocity.LengthSquared * InverseSquaredC, 1 - 1e-15);
		return coordinateVelocity / Math.Sqrt(1 - beta2);
	}

	/// <summary>
	/// The galaxy proper velocity of a body moving at localVelocity in a frame that
	/// itself moves at frameProperVelocity.
	/// </summary>
	public static Vec2D Boost(Vec2D frameProperVelocity, Vec2D localVelocity)
	{
		Vec2D local = ProperVelocity(localVelocity);
		double frameSpeed = frameProperVelocity.Length;

		// A frame at rest leaves the local proper velocity as it is.
		if (frameSpeed == 0)
			return local;

		Vec2D frameDirection = frameProperVelocity / frameSpeed;
		double localGamma = Gamma(local);
		double parallel = local.X * frameDirection.X + local.Y * frameDirection.Y;
		Vec2D perpendicular = local - frameDirection * parallel;

		// This is the proper-velocity boost: w'∥ = gammaF w∥ + |wF| gammaLocal. The component
		// across the frame's motion is unchanged.
		return frameDirection * (Gamma(frameProperVelocity) * parallel + frameSpeed * localGamma) + perpendicular;
	}

	/// <summary>A galaxy velocity as a frame moving at frameProperVelocity sees it: the boost's inverse.</summary>
	public static Vec2D LocalVelocity(Vec2D frameProperVelocity, Vec2D galaxyVelocity)
	{
		Vec2D galaxy = ProperVelocity(galaxyVelocity);
		double speed = frameProperVelocity.Length;

		// A frame at rest returns the velocity as passed in, without the saturation above.
		if (speed == 0)
			return galaxyVelocity;

		Vec2D direction = frameProperVelocity / speed;
		double galaxyGamma = Gamma(galaxy);
		double parallel = galaxy.X * direction.X + galaxy.Y * direction.Y;
		Vec2D perpendicular = galaxy - direction * parallel;
		// This is the same boost with the frame's term subtracted, which makes it the inverse of
		// Boost.
		Vec2D local = direction * (Gamma(frameProperVelocity) * parallel - speed * galaxyGamma) + perpendicular;

		return CoordinateVelocity(local);
	}

	/// <summary>
	/// Coordinate acceleration of a proper acceleration in a coordinate velocity. The
	/// part along the velocity is reduced more than the transverse part, and at the
	/// speed of light only a slowing acceleration along the velocity remains.
	/// </summary>
	public static Vec2D CoordinateAcceleration(Vec2D velocity, Vec2D properAcceleration)
	{
		double speed2 = velocity.LengthSquared;

		if (speed2 <= 0)
			return properAcceleration;

		double along = (properAcceleration.X * velocity.X + properAcceleration.Y * velocity.Y) / speed2;
		double clockRate = 1 - speed2 * InverseSquaredC;

		// The negated test also catches NaN, so a velocity at or past c, or undefined, keeps only
		// a braking component along itself.
		if (!(clockRate > 0))
			return velocity * Math.Min(along, 0);

		double factor = Math.Sqrt(clockRate);

		// Along the velocity this reduces to a / gamma^3 and across it to a / gamma^2. At 0.6c
		// (factor 0.8) that is 0.512 a along the velocity and 0.64 a across it.
		return (properAcceleration - velocity * ((1 - factor) * along)) * clockRate;
	}

	/// <summary>d(proper time) / d(coordinate time) at a coordinate velocity; 1 where the velocity is at or past c.</summary>
	public static double ProperTimeRate(Vec2D velocity)
	{
		double rate = 1 - velocity.LengthSquared * InverseSquaredC;

		return rate > 0 ? Math.Sqrt(rate) : 1;
	}

	/// <summary>The proper velocity at the end of an interval, the displacement over it and the coordinate time it took.</summary>
	public readonly record struct Step(Vec2D ProperVelocity, Vec2D Displacement, double CoordinateTime);

	/// <summary>
	/// Constant proper acceleration held for a proper-time interval. If the initial
	/// proper velocity lies along the acceleration, the worldline is a hyperbola
	/// and the displacement and time are its integrals in closed form, up to the
	/// rapidity cap. Misalignment runs through fourth-order substeps.
	/// </summary>
	public static Step Advance(Vec2D properVelocity, Vec2D properAcceleration, double properTime)
	{
		// A zero, negative or NaN interval changes nothing.
		if (!(properTime > 0))
			return new Step(properVelocity, Vec2D.Zero, 0);

		double accel = properAcceleration.Length;

		// Without acceleration the body coasts: displacement is w tau and coordinate time is gamma
		// tau.
		if (accel == 0)
			return new Step(properVelocity, properVelocity * properTime, Gamma(properVelocity) * properTime);

		Vec2D axis = properAcceleration / accel;
		double along = properVelocity.X * axis.X + properVelocity.Y * axis.Y;
		double transverse2 = (properVelocity - axis * along).LengthSquared;

		// The tolerance scales with |w|^2 but never drops below an absolute 1e-9 m/s. A body
		// nearly at rest therefore counts as collinear with any thrust. A velocity pointing
		// against the axis also counts, and its phi0 is simply negative.
		if (transverse2 <= CollinearTolerance * CollinearTolerance * Math.Max(properVelocity.LengthSquared, 1))
			return AdvanceCollinear(axis, along, accel, properTime);

		return AdvanceOffAxis(properVelocity, axis, accel, 0, properTime);
	}

	// --- The rocket ---------------------------------------------------------

	/// <summary>
	/// Thrust F along direction for a rocket of start mass M0 that loses proper
	/// mass at the flow m' per proper second, held for a proper-time interval.
	/// Without thrust or mass the body coasts; without flow the acceleration is
	/// constant. Along the velocity the burn is integrated over its rapidity,
	/// off it the burn is substepped.
	/// </summary>
	public static Step AdvanceBurn(Vec2D properVelocity, Vec2D direction, double thrust, double startMass, double massFlow, double properTime)
	{
		if (!(properTime > 0))
			return new Step(properVelocity, Vec2D.Zero, 0);

		// A zero, negative or NaN thrust or mass coasts the body.
		if (!(thrust > 0) || !(startMass > 0))
			return Advance(properVelocity, Vec2D.Zero, properTime);

		if (!(massFlow > 0))
			return Advance(properVelocity, direction * (thrust / startMass), properTime);

		// The mass is floored at 1e-9 of the start mass so that ln(M0 / endMass) stays finite once
		// the propellant is gone.
		double endMass = Math.Max(startMass - massFlow * properTime, startMass * CollinearTolerance);
		double along = properVelocity.X * direction.X + properVelocity.Y * direction.Y;
		double transverse2 = (properVelocity - direction * along).LengthSquared;

		if (transverse2 <= CollinearTolerance * CollinearTolerance * Math.Max(properVelocity.LengthSquared, 1))
			return AdvanceCollinearRocket(direction, along, thrust, startMass, massFlow, properTime, endMass);

		// The thrust and flow are passed per unit start mass, as a0 and fmu.
		return AdvanceOffAxis(properVelocity, direction, thrust / startMass, massFlow / startMass, properTime);
	}

	/// <summary>
	/// Held substep by substep with classic fourth-order Runge-Kutta, the proper
	/// acceleration along the axis being a0 / (1 - fmu tau) (fmu = m' / M0, zero
	/// for constant acceleration). Each substep covers at most MaximumRapidityStep
	/// of rapidity and MaximumMassStep of the remaining mass; past the step budget
	/// or the rapidity cap the rest of the interval is coasted.
	/// </summary>
	private static Step AdvanceOffAxis(Vec2D properVelocity, Vec2D axis, double startAcceleration, double massFlowShare, double properTime)
	{
		Vec2D state = properVelocity;
		Vec2D displacement = Vec2D.Zero;
		double coordinateTime = 0;
		double elapsed = 0;

		// Leaving the loop on the budget or the cap falls through to the straight coast below.
		for (int count = 0; count < MaximumOffAxisSteps && elapsed < properTime; count++)
		{
			// At the rapidity cap and still pushed forward: stop accelerating.
			if (state.LengthSquared * InverseSquaredC >= MaximumProperSpeedSquaredOverC2
				&& axis.X * state.X + axis.Y * state.Y >= 0)
				break;

			// The grain: a fixed rapidity step at the current acceleration, and a
			// fixed share of the remaining mass while mass drains.
			double remaining = Math.Max(1 - massFlowShare * elapsed, CollinearTolerance);
			// 2.99792458e+6 is c times MaximumRapidityStep, so the grain is the proper time to
			// gain 0.01 of rapidity at the current acceleration a0 / remaining. For a0 = 10 m/s²
			// at full mass that is about 3.0e5 s.
			double grain = 2.99792458e+6 * remaining / startAcceleration;

			if (massFlowShare > 0)
				grain = Math.Min(grain, MaximumMassStep * remaining / massFlowShare);

			// The last substep is trimmed so the loop ends exactly on properTime.
			double step = Math.Min(grain, properTime - elapsed);
			// The acceleration at the classic RK4 sample points:
			// start, mid and end of the substep.
			Vec2D accelStart = axis * (startAcceleration / Math.Max(1 - massFlowShare * elapsed, CollinearTolerance));
			Vec2D accelMid = axis * (startAcceleration / Math.Max(1 - massFlowShare * (elapsed + 0.5 * step), CollinearTolerance));
			Vec2D accelEnd = axis * (startAcceleration / Math.Max(1 - massFlowShare * (elapsed + step), CollinearTolerance));

			Vec2D k1 = Derivative(state, accelStart);
			Vec2D mid1 = state + k1 * (0.5 * step);
			Vec2D k2 = Derivative(mid1, accelMid);
			Vec2D mid2 = state + k2 * (0.5 * step);
			// As in classic RK4, k2 and k3 share the midpoint acceleration.
			Vec2D k3 = Derivative(mid2, accelMid);
			Vec2D end = state + k3 * step;
			Vec2D k4 = Derivative(end, accelEnd);

			// The position integrates x' = w with RK4 weights over the four intermediate states.
			// The clock integrates gamma over the same states.
			displacement += (state + mid1 * 2 + mid2 * 2 + end) * (step / 6);
			coordinateTime += (Gamma(state) + 2 * Gamma(mid1) + 2 * Gamma(mid2) + Gamma(end)) * (step / 6);
			state += (k1 + k2 * 2 + k3 * 2 + k4) * (step / 6);
			elapsed += step;
		}

		// Whatever the budget or the cap left over is coasted at the final state.
		double remainder = properTime - elapsed;

		if (remainder > 0)
		{
			displacement += state * remainder;
			coordinateTime += Gamma(state) * remainder;
		}

		return new Step(state, displacement, coordinateTime);
	}

	/// <summary>
	/// The head-on rocket arc: the rapidity grows as
	/// phi(tau) = phi0 + (F / (m' c)) ln(M0 / (M0 - m' tau)), and the displacement
	/// and coordinate time are c sinh(phi) and cosh(phi) integrated over the burn
	/// by three-point Gauss-Legendre quadrature on pieces no wider than
	/// MaximumRapidityStep of rapidity and MaximumMassStep of mass. Past the
	/// rapidity cap the rest of the interval is coasted.
	/// </summary>
	private static Step AdvanceCollinearRocket(Vec2D axis, double along, double thrust, double startMass, double massFlow, double properTime, double endMass)
	{
		// The rapidity is capped; the burn time is cut to where the cap is reached.
		double phi0 = Math.Clamp(Math.Asinh(along / SpeedOfLight), -MaximumRapidity, MaximumRapidity);
		double scale = thrust / (massFlow * SpeedOfLight);
		double Phi(double tau) => phi0 + scale * Math.Log(startMass / Math.Max(startMass - massFlow * tau, endMass));
		double burnTime = properTime;
		double phiEnd = scale * Math.Log(startMass / endMass);

		if (phiEnd > MaximumRapidity - phi0)
		{
			// The mass at which the rapidity reaches the cap, from solving phi0 + scale ln(M0 / m)
			// = MaximumRapidity for m. The gain is taken as zero if phi0 already sits at the cap.
			double perTick = startMass * Math.Exp(-Math.Max(0, MaximumRapidity - phi0) / scale);

			burnTime = (startMass - perTick) / massFlow;
			phiEnd = Math.Max(0, MaximumRapidity - phi0);
		}

		// This is the log mass ratio actually burnt. The piece count takes the larger of the
		// rapidity bound and the mass bound, then clamps to 1..MaximumOffAxisSteps.
		double phiPass = Math.Log(startMass / Math.Max(startMass - massFlow * burnTime, endMass));
		// Each piece gets at least one sample and at most MaximumOffAxisSteps.
		int pieces = (int)Math.Clamp(Math.Ceiling(Math.Max(phiEnd / MaximumRapidityStep, phiPass / MaximumMassStep)), 1, MaximumOffAxisSteps);
		double pieceTime = burnTime / pieces;
		double scaledPassDistance = 0;
		double coordinateTime = 0;

		for (int index = 0; index < pieces; index++)
		{
			double start = index * pieceTime;
			// The three-point Gauss-Legendre nodes are 0.5 ∓ 0.5 sqrt(3/5) of the piece, and the
			// weights below are 5/18, 4/9 and 5/18.
			double phiLow = Phi(start + 0.1127016653792583 * pieceTime);
			double phiMid = Phi(start + 0.5 * pieceTime);
			double phiHigh = Phi(start + 0.8872983346207417 * pieceTime);

			scaledPassDistance += pieceTime * (0.2777777777777778 * Math.Sinh(phiLow) + 0.4444444444444444 * Math.Sinh(phiMid) + 0.2777777777777778 * Math.Sinh(phiHigh));
			coordinateTime += pieceTime * (0.2777777777777778 * Math.Cosh(phiLow) + 0.4444444444444444 * Math.Cosh(phiMid) + 0.2777777777777778 * Math.Cosh(phiHigh));
		}

		double phiFinal = phi0 + phiEnd;
		double endVelocity = SpeedOfLight * Math.Sinh(phiFinal);
		double remainder = properTime - burnTime;
		double displacement = SpeedOfLight * scaledPassDistance;

		if (remainder > 0)
		{
			displacement += endVelocity * remainder;
			coordinateTime += Math.Cosh(phiFinal) * remainder;
		}

		return new Step(
			axis * endVelocity,
			axis * displacement,
			coordinateTime);
	}

	/// <summary>
	/// Closed-form hyperbola along the acceleration with rapidity phi = asinh(w / c),
	/// and the integrals of the velocity and the clock rate over that hyperbola to
	/// its capped ceiling phi1 = phi0 + a tau / c:
	/// X = (c^2 / a) (cosh phi1 - cosh phi0) and
	/// T = (c / a) (sinh phi1 - sinh phi0), the remainder past the ceiling straight.
	/// </summary>
	private static Step AdvanceCollinear(Vec2D axis, double along, double accel, double properTime)
	{
		double phi0 = Math.Clamp(Math.Asinh(along / SpeedOfLight), -MaximumRapidity, MaximumRapidity);
		// The rapidity gained is a tau / c. For example, 10 m/s² held for 3e7 s gives about 1.0.
		double phi = accel * properTime / SpeedOfLight;
		double remainder = 0;

		if (phi > MaximumRapidity - phi0)
		{
			phi = Math.Max(0, MaximumRapidity - phi0);
			// This is the proper time left after the cap is reached. If phi0 is already at the
			// cap, the whole interval becomes remainder.
			remainder = properTime - phi * SpeedOfLight / accel;
		}

		// (c / a) * (sinh(phi1) - sinh(phi0)) and (c^2 / a) * (cosh(phi1) - cosh(phi0)),
		// factored as 2 (c / a) cosh((phi0 + phi1) / 2) sinh(phi / 2) and
		// 2 c (c / a) sinh((phi0 + phi1) / 2) sinh(phi / 2) so a small step never
		// subtracts two large terms and costs the result its digits.
		double half = 0.5 * phi;
		double mid = phi0 + half;
		double endRapidity = phi0 + phi;
		double ratio = SpeedOfLight / accel;
		// 5.99584916e+8 is 2c, so this is 2 (c^2 / a) sinh(mid) sinh(half), which equals (c^2 /
		// a)(cosh phi1 - cosh phi0).
		double displacement = 5.99584916e+8 * ratio * Math.Sinh(mid) * Math.Sinh(half);
		double coordinateTime = 2 * ratio * Math.Cosh(mid) * Math.Sinh(half);
		double endVelocity = SpeedOfLight * Math.Sinh(endRapidity);

		if (remainder > 0)
		{
			displacement += endVelocity * remainder;
			coordinateTime += Math.Cosh(endRapidity) * remainder;
		}

		return new Step(axis * endVelocity, axis * displacement, coordinateTime);
	}

	/// <summary>dw / dtau for a proper acceleration a: a + w (gamma - 1) (a . w) / |w|^2.</summary>
	private static Vec2D Derivative(Vec2D properVelocity, Vec2D properAcceleration)
	{
		double speed2 = properVelocity.LengthSquared;

		// At rest the proper acceleration is the whole derivative, which also avoids dividing by
		// zero.
		if (speed2 <= 0)
			return properAcceleration;

		double gamma = Math.Sqrt(1 + speed2 * InverseSquaredC);
		double along = (properAcceleration.X * properVelocity.X + properAcceleration.Y * properVelocity.Y) / speed2;

		return properAcceleration + properVelocity * ((gamma - 1) * along);
	}
}
