using System;
using GarleZa.Core.Orbit;

namespace GarleZa.Core.Sim;

/// <summary>
/// Analytic candidate windows for a vessel on rails that may meet a child body
/// on its own rail. For each vessel period it gives the time intervals in which
/// the vessel's radius lies within the child's orbital annulus widened by the
/// sphere of influence. It also gives the range of child phases that can bring
/// the child close enough during such an interval.
/// </summary>
internal static class RailsEncounterWindows
{
	private const double TwoPi = 2d * Math.PI;

	/// <summary>Largest child eccentricity for which a plan is attempted.</summary>
	internal const double MaxChildEccentricity = 0.5d;

	/// <summary>Largest target phase span, in turns, for which a plan stays usable.</summary>
	internal const double MaxTargetTurns = 0.5d;

	/// <summary>Time pad on both sides of each window, as a fraction of the vessel period.</summary>
	internal const double WindowPadPeriods = 1e-4d;

	/// <summary>Extra phase pad, in radians, on both sides of the target window.</summary>
	internal const double AnglePad = 1e-7d;

	/// <summary>Samples of the relative phase taken across one window.</summary>
	private const int AngleSamples = 96;

	/// <summary>
	/// Builds the encounter plan for a vessel and a rail child.
	/// <paramref name="childEpochShift"/> is added to a vessel time to get the
	/// matching time on the child's rail.
	/// </summary>
	internal static Plan PlanFor(
		KeplerianElements vessel,
		double vesselEpoch,
		KeplerianElements child,
		double childEpochShift,
		double soi)
	{
		// A default plan has Usable false and Count 0, which means there is no analytic plan.
		// Every early return below relies on that.
		Plan plan = default;
		// Vessels with eccentricity within 1e-3 of one are rejected, as well as non-elliptic and
		// radial rails.
		if (!vessel.IsElliptic
			|| !child.IsElliptic
			|| vessel.IsRadialRail
			|| child.IsRadialRail
			|| !(soi > 0d) || !double.IsFinite(soi)
			|| Math.Abs(vessel.Eccentricity - 1d) < 1e-3d
			|| child.Eccentricity > MaxChildEccentricity)
		{
			return plan;
		}

		double am = vessel.SemiMajorAxis, ev = vessel.Eccentricity;
		double ac = child.SemiMajorAxis, ec = child.Eccentricity;
		// These are the vessel radii at which the sphere can be reached: child periapsis minus soi
		// up to child apoapsis plus soi. For ac = 1000, ec = 0.1 and soi = 50 this gives 850 to
		// 1150.
		double lo = ac * (1d - ec) - soi, hi = ac * (1d + ec) + soi;
		if (!(lo > 0d) || !(am > 0d))
		{
			return plan;
		}

		// Angle subtended by the sphere of influence at the inner annulus radius.
		double boundHalf = soi / (2d * lo);
		// This also rejects NaN, and it keeps deltaTheta below pi/3.
		if (!(boundHalf < 0.5d))
		{
			return plan;
		}
		// This is the angle a chord of length soi subtends at radius lo. soi = 50 and lo = 850
		// give about 0.059 rad.
		double deltaTheta = 2d * Math.Asin(boundHalf);

		// Signed, so retrograde rails run backwards in phase.
		double nv = OrbitSolver.MeanMotion(vessel) * (vessel.Prograde ? 1d : -1d);
		double nc = OrbitSolver.MeanMotion(child) * (child.Prograde ? 1d : -1d);
		if (!(Math.Abs(nv) > 0d) || !double.IsFinite(nv) || !double.IsFinite(nc))
		{
			return plan;
		}
		double period = TwoPi / Math.Abs(nv);
		double m0v = OrbitSolver.MeanAnomalyAtEpoch(vessel);

		// Eccentric anomalies at which the vessel radius a(1 - e cos E) crosses the
		// inner and outer annulus radii.
		double pad = MaxEquationOfCentre(ec);
		if (ev < 1e-12d)
		{
			// A circular vessel keeps radius am. Outside the annulus it never gets close, so the
			// plan is usable with no windows. Inside, no discrete window exists and the plan stays
			// unusable.
			if (am < lo || am > hi) { plan.Usable = true; plan.Count = 0; return plan; }
			return plan;
		}
		else
		{
			// Derived from r = a(1 - e cos E). With am = 1000, ev = 0.2 and an annulus of 850 to
			// 1150, cosLow = 0.75 and cosHigh = -0.75.
			double cosHigh = (1d - hi / am) / ev, cosLow = (1d - lo / am) / ev;
			// Either periapsis lies beyond hi or apoapsis lies below lo, so the vessel never
			// enters the annulus.
			if (cosHigh > 1d || cosLow < -1d) { plan.Usable = true; plan.Count = 0; return plan; }
			double near = Math.Acos(Math.Min(1d, cosLow));
			double far = Math.Acos(Math.Max(-1d, cosHigh));
			// near at zero means the vessel never drops below lo. far just under pi means it never
			// rises above hi. If both hold, the vessel stays inside the annulus for the whole
			// orbit and no window can be cut.
			bool tangentImpossible = near <= 1e-12d, eitherBoundaryImpossible = far >= 3.141592653588793d;
			if (tangentImpossible && eitherBoundaryImpossible) { return plan; }

			plan.Usable = true;
			plan.Period = period;
			plan.ChildRate = nc;
			plan.ChildPhase0 = child.ArgumentOfPeriapsis + OrbitSolver.MeanAnomalyAtEpoch(child);
			plan.ChildEpochShift = childEpochShift;
			if (tangentImpossible)
			{
				plan.Count = 1;
				// There is one arc around periapsis, bounded by the two crossings of hi.
				Window(vessel, vesselEpoch, nv, m0v, -far, far, nc, deltaTheta, pad, out plan.Start0,
					out plan.Duration0, out plan.TargetStart0, out plan.TargetSpan0);
			}
			else if (eitherBoundaryImpossible)
			{
				plan.Count = 1;
				// There is one arc around apoapsis, bounded by the two crossings of lo.
				Window(vessel, vesselEpoch, nv, m0v, near, TwoPi - near, nc, deltaTheta, pad, out plan.Start0,
					out plan.Duration0, out plan.TargetStart0, out plan.TargetSpan0);
			}
			else
			{
				plan.Count = 2;
				// This is the outbound arc from lo to hi; the second call takes its mirror through
				// periapsis.
				Window(vessel, vesselEpoch, nv, m0v, near, far, nc, deltaTheta, pad, out plan.Start0,
					out plan.Duration0, out plan.TargetStart0, out plan.TargetSpan0);
				Window(vessel, vesselEpoch, nv, m0v, -far, -near, nc, deltaTheta, pad, out plan.Start1,
					out plan.Duration1, out plan.TargetStart1, out plan.TargetSpan1);
			}

			// A span of half a turn or more (MaxTargetTurns) filters too little to be worth
			// planning.
			if (plan.TargetSpan0 >= Math.PI || (plan.Count == 2 && plan.TargetSpan1 >= Math.PI))
			{
				plan.Usable = false;
			}
		}
		return plan;
	}

	// Map an eccentric-anomaly arc [ea, eb] to the vessel-epoch interval on which
	// it is passed, widened by a tiny fraction of a period. With nv > 0 the arc is
	// entered at ea; with nv < 0, at eb.
	private static void Window(
		KeplerianElements vessel,
		double vesselEpoch,
		double nv,
		double m0v,
		double ea,
		double eb,
		double nc,
		double delta,
		double lambdaPad,
		out double start0,
		out double duration,
		out double targetStart,
		out double targetSpan)
	{
		var e = vessel.Eccentricity;
		double meanA = ea - e * Math.Sin(ea);
		double meanB = eb - e * Math.Sin(eb);
		double period = TwoPi / Math.Abs(nv);
		double timePad = WindowPadPeriods * period;
		double entryM = nv > 0d ? meanA : meanB;
		// This start may lie before vesselEpoch. NextCandidate only ever adds whole periods to it.
		double start = vesselEpoch + (entryM - m0v) / nv;
		start0 = start - timePad;
		duration = (meanB - meanA) / Math.Abs(nv) + 2d * timePad;

		// Sample the child's mean motion minus the vessel's true longitude across
		// the widened window to bound the relative phase.
		double meanStart = (nv > 0d ? meanA : meanB) - nv * timePad;
		double minNu = double.PositiveInfinity;
		double maxNu = double.NegativeInfinity;
		// The bound is inclusive so that both ends of the window are sampled.
		for (int i = 0; i <= AngleSamples; i++)
		{
			double dt = duration * i / AngleSamples;
			// The true anomaly is not wrapped into one turn, so the samples have no 2pi jump that
			// would spoil the min and max.
			double relativeT = vessel.ArgumentOfPeriapsis + TrueFromEccentric(EccentricFromMean(meanStart + nv * dt, e), e);
			double phaseError = nc * dt - relativeT;
			if (phaseError < minNu) minNu = phaseError;
			if (phaseError > maxNu) maxNu = phaseError;
		}

		// Slack between samples: half a sample spacing times the largest rate of
		// change of the relative phase (child mean motion plus vessel angular rate
		// at periapsis).
		double peri = vessel.PeriapsisRadius;
		// Specific angular momentum over periapsis radius squared gives the vessel's peak angular
		// rate.
		double maxPosN = Math.Sqrt(vessel.Mu * vessel.SemiLatusRectum) / (peri * peri);
		double phaseSlack = 0.5 * duration / AngleSamples * (Math.Abs(nc) + maxPosN);
		double hitTotal = delta + lambdaPad + AnglePad + phaseSlack;
		// The child comes close when its window-start phase plus phaseError lies within hitTotal
		// of zero. That puts the phase in [-maxNu - hitTotal, -minNu + hitTotal].
		targetStart = -maxNu - hitTotal;
		targetSpan = (maxNu - minNu) + 2d * hitTotal;
	}

	internal static double EccentricFromMean(double meanAnomaly, double e)
	{
		// |E - M| = e|sin E| <= e, so the root is bracketed. The residual rises with E, so its
		// sign moves the bracket.
		double lo = meanAnomaly - e, hi = meanAnomaly + e;
		double guess = meanAnomaly + e * Math.Sin(meanAnomaly);
		for (int i = 0; i < 60; i++)
		{
			double residual = guess - e * Math.Sin(guess) - meanAnomaly;
			if (residual > 0d) hi = guess; else lo = guess;
			double delta = residual / (1d - e * Math.Cos(guess));
			double next = guess - delta;
			// A Newton step that leaves the bracket is replaced by bisection.
			if (!(next > lo) || !(next < hi)) next = 0.5d * (lo + hi);
			if (Math.Abs(next - guess) < 1e-15d * (1d + Math.Abs(guess))) return next;
			guess = next;
		}
		// After sixty steps without convergence the last guess is returned.
		return guess;
	}

	/// <summary>
	/// Earliest repetition of the given window that overlaps [from, to] and in
	/// which the child's phase falls within the window's target phase range.
	/// Returns false when there is no such repetition. The first hit is found by
	/// a modular congruence, without scanning the periods one by one.
	/// </summary>
	internal static bool NextCandidate(
		in Plan plan,
		int window,
		double from,
		double to,
		out double windowStart,
		out double windowEnd)
	{
		windowStart = windowEnd = 0d;
		double start = window == 0 ? plan.Start0 : plan.Start1;
		double duration = window == 0 ? plan.Duration0 : plan.Duration1;
		double targetStart = window == 0 ? plan.TargetStart0 : plan.TargetStart1;
		double targetSpan = window == 0 ? plan.TargetSpan0 : plan.TargetSpan1;
		double period = plan.Period;
		if (!(to > from))
		{
			return false;
		}

		// jLow is the first repetition whose end reaches from. jmax is the last whose start is at
		// or before to.
		double jLow = Math.Ceiling((from - duration - start) / period);
		double jmax = Math.Floor((to - start) / period);
		if (!double.IsFinite(jLow) || !double.IsFinite(jmax) || jmax < jLow)
		{
			return false;
		}
		if (jmax - jLow > 1e15d)
		{
			return false;
		}
		long jmin = (long)jLow;
		long span = (long)(jmax - jLow);
		double firstStart = start + jmin * period;
		// Whole turns are dropped because they do not change the phase.
		double x = Frac((plan.ChildPhase0 + plan.ChildRate * (firstStart + plan.ChildEpochShift) - targetStart) / TwoPi);
		double turnsPerPeriod = plan.ChildRate * period / TwoPi;
		double y = Frac(turnsPerPeriod);
		double z = targetSpan / TwoPi;

		double magnitude = Math.Abs(plan.ChildRate)
			* (Math.Abs(firstStart) + Math.Abs(plan.ChildEpochShift))
			+ Math.Abs(plan.ChildPhase0);
		// This allows for rounding that grows with the phase magnitude, and for error in y that
		// grows with each repetition.
		double phaseSlack = 4e-16 * magnitude / TwoPi;
		double scheduleSlack = 4e-16 * Math.Abs(turnsPerPeriod) * span;
		long rel = FirstHit(x, y, z, span, phaseSlack + scheduleSlack);
		if (rel < 0)
		{
			return false;
		}

		long j = jmin + rel;
		windowStart = start + j * period;
		windowEnd = windowStart + duration;
		return true;
	}

	/// <summary>
	/// Smallest j in [0, maxJ] for which the phase x + j*y, in turns and modulo
	/// one, lies within [-slackTurns, z + slackTurns], or -1 if there is none.
	/// Phases are rounded once onto a 2^60 fixed-point grid and the congruence is
	/// then solved exactly in integers. A target range that, with its pads,
	/// covers the whole circle hits at once.
	/// </summary>
	internal static long FirstHit(double x, double y, double z, long maxJ, double slackTurns)
	{
		if (maxJ < 0)
		{
			return -1;
		}

		const double scale = 1152921504606846976d;
		const long mod = 1152921504606846976L;
		// Measured in grid units: the slack, half a unit per step for the rounding of y, and four
		// units more.
		double bound = slackTurns * scale + 0.5d * maxJ + 4d;
		if (!(z * scale + 2d * bound < scale))
		{
			return 0;
		}
		// x * scale can round to exactly 2^60; the modulo maps that back to zero.
		long b = (long)Math.Round(x * scale) % mod;
		long s = (long)Math.Round(y * scale) % mod;
		if (b < 0) { b += mod; }
		if (s < 0) { s += mod; }

		// Target residues of j*s, reduced relative to the starting phase.
		long r0 = (long)Math.Floor(-bound);
		long r1 = (long)Math.Ceiling(z * scale + bound);
		// We need (b + j*s) mod 2^60 in [r0, r1], which is j*s mod 2^60 in [r0 - b, r1 - b].
		long lowResidue = Mod(r0 - b, mod);
		long highResidue = Mod(r1 - b, mod);
		long first;
		// A range that wraps past zero is split in two, and the smaller valid first hit is kept.
		if (lowResidue <= highResidue)
		{
			first = MinMultiple(s, mod, lowResidue, highResidue);
		}
		else
		{
			long upper = MinMultiple(s, mod, lowResidue, mod - 1);
			long lower = MinMultiple(s, mod, 0, highResidue);
			first = upper < 0 ? lower : lower < 0 ? upper : Math.Min(upper, lower);
		}
		if (first < 0 || first > maxJ) { return -1; }

		return first;
	}

	/// <summary>
	/// Smallest k >= 0 with (k * a) mod m in [l, r], or -1 if there is none.
	/// </summary>
	internal static long MinMultiple(long a, long m, long l, long r)
	{
		// k = 0 already gives residue 0.
		if (l == 0) { return 0; }
		if (a == 0) { return -1; }

		// d is ceil(l / a). If d*a is at most r, the residue lands in range before any wrap.
		// Int128 keeps the product from overflowing.
		long d = l / a + (l % a != 0 ? 1 : 0);
		if ((Int128)d * a <= r) { return d; }
		// Otherwise k*a must wrap q >= 1 times, so q*m mod a lies in [-r, -l] mod a. Recursing on
		// (m mod a, a) shrinks the arguments as in Euclid's algorithm.
		long q = MinMultiple(m % a, a, (a - r % a) % a, (a - l % a) % a);
		if (q < 0) { return -1; }

		// This is the smallest k with k*a >= q*m + l.
		Int128 d2 = ((Int128)m * q + l + a - 1) / a;
		return d2 > long.MaxValue ? -1 : (long)d2;
	}

	private static long Mod(long v, long m)
	{
		long r = v % m;
		return r < 0 ? r + m : r;
	}

	private static double Frac(double v)
	{
		double r = v - Math.Floor(v);
		// For a tiny negative v the subtraction can round to 1, so the result would leave [0, 1).
		return r >= 1d ? 0d : r;
	}

	internal static double TrueFromEccentric(double eccentricAnomaly, double e)
	{
		// This half-angle form stays continuous in E.
		double such = e / (1d + Math.Sqrt(1d - e * e));
		return eccentricAnomaly + 2d * Math.Atan2(such * Math.Sin(eccentricAnomaly), 1d - such * Math.Cos(eccentricAnomaly));
	}

	/// <summary>
	/// |true - (ea - e sin ea)| over an eccentric-anomaly grid on [0, pi], padded.
	/// </summary>
	internal static double MaxEquationOfCentre(double e)
	{
		if (e <= 0d)
		{
			return 0d;
		}
		const int samples = 720;
		double max = 0d;
		for (int i = 0; i < samples; i++)
		{
			// Only midpoints over [0, pi] are taken, since the difference is antisymmetric about
			// periapsis.
			double ea = (i + 0.5d) / samples * Math.PI;
			double d = Math.Abs(TrueFromEccentric(ea, e) - (ea - e * Math.Sin(ea)));
			if (d > max) { max = d; }
		}
		// Widen the sampled maximum to cover the gaps between samples.
		return max * 1.02d + 2d * e * Math.PI / samples + 1e-9d;
	}

	/// <summary>
	/// Usable with Count 0 means the vessel never enters the annulus. Start times are vessel times;
	/// phases are in radians.
	/// </summary>
	internal struct Plan
	{
		public bool Usable;
		public int Count;
		public double Period;
		public double ChildRate;
		public double ChildPhase0;
		public double ChildEpochShift;
		public double Start0;
		public double Duration0;
		public double TargetStart0;
		public double TargetSpan0;
		public double Start1;
		public double Duration1;
		public double TargetStart1;
		public double TargetSpan1;
	}
}
