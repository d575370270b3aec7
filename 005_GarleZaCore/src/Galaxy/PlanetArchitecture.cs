/*
 * Turns a host star's parameters into a Profile of planet-building settings, then supplies the
 * sampling laws a system generator draws from: giant occurrence and orbits, small-planet radii and
 * densities, giant radii and densities, eccentricities, masses and Hill-stable spacing. All random
 * values come from the caller's StableRandom. Several methods take a fixed number of draws, but
 * Gamma and GiantCount vary, so call order and branch choices shape the rest of the sequence.
 * Radii are handled in Earth radii internally and returned in metres, and masses are in solar
 * masses. The normal CDF and its inverse let SmallRadius correlate planets through a shared pod
 * value and sample truncated log-normal radii.
 */
using GarleZa.Core.Maths;

namespace GarleZa.Core.Galaxy;

/// <summary>
/// The fixed architecture and correlated state laws for ordinary planets.
/// </summary>
internal static partial class PlanetArchitecture
{
	/// <summary>
	/// Host mass bands are tested in order with strict upper bounds: below 0.6 is a red dwarf,
	/// below 1.5 sun-like, below 2.7 an A star, and anything heavier is massive.
	/// </summary>
	private const double RedDwarfMaximumMassSolar = 0.6;
	private const double SunLikeMaximumMassSolar = 1.50;
	private const double AStarMaximumMassSolar = 2.70;
	/// <summary>
	/// Caps the square-root-of-luminosity orbit scale at 30, which a luminosity of 900 solar
	/// already reaches.
	/// </summary>
	private const double MaximumOrbitScale = 30;
	private const double GiantChancePerSolarMass = 0.07;
	private const double GiantChanceSmallestHosts = 0.010;
	private const double GiantChanceMassiveHosts = 0.015;
	private const double GiantSlopeMinimumMassSolar = 0.30;
	private const double GiantPeakMassSolar = 1.90;
	private const double WhiteDwarfGiantChance = 0.12;
	private const double PulsarPlanetOrbitScale = 0.30;

	private const double SecondGiantChance = 0.35;
	private const double SunLikeHotJupiterChance = 0.012;

	/// <summary>Share of non-hot giants starting well inside the relevant snow line.</summary>
	private const double WarmGiantShare = 0.20;

	private const double GiantInnerSnowLines = 0.50;
	private const double GiantOuterSnowLines = 4.0;
	private const double WarmGiantInnerAu = 0.10;
	private const double WarmGiantOuterAu = 1.00;
	private const double HotJupiterInnerAu = 0.03;
	private const double HotJupiterOuterAu = 0.08;
	internal const double CompactStartMinimumAu = 0.05;
	internal const double CompactStartMaximumAu = 0.15;
	internal const double WideStartMinimumAu = 0.50;
	internal const double WideStartMaximumAu = 1.50;
	internal const double CompactSpacingMinimum = 12;
	internal const double CompactSpacingMaximum = 24;
	internal const double WideSpacingMinimum = 18;
	internal const double WideSpacingMaximum = 40;
	internal const double GiantSpacingMinimum = 10;
	internal const double GiantSpacingMaximum = 18;
	/// <summary>
	/// Caps the half-spacing term in HillSpacedAu, so one step can multiply an orbit by at most (1
	/// + 0.8) / (1 − 0.8) = 9, and the denominator never reaches zero.
	/// </summary>
	private const double MaximumHalfSpacing = 0.80;

	/// <summary>Metres per Earth radius.</summary>
	internal const double EarthRadius = 6.371e6;
	internal const double RockyMinimumEarthRadii = 0.30;

	/// <summary>Our empirical top edge of the rocky population, before thick-envelope corrections.</summary>
	internal const double RockyMaximumEarthRadii = 1.60;

	private const double RockyMedianEarthRadii = 1.2;
	private const double RockyLogSpread = 0.45;

	/// <summary>Where rocky planets of rocky-only hosts end in the radius law.</summary>
	internal const double BrownDwarfPlanetMaximumEarthRadii = 1.5;

	private const double ValleyTailShare = 0.10;
	private const double ValleyMinimumEarthRadii = 1.60;
	private const double ValleyMaximumEarthRadii = 2.00;

	private const double SubNeptuneMedianEarthRadii = 2.4;
	private const double SubNeptuneLogSpread = 0.2;
	private const double ColdSubNeptuneMedianEarthRadii = 3.2;
	internal const double SubNeptuneMinimumEarthRadii = 2;
	internal const double SubNeptuneMaximumEarthRadii = 4;
	private const double ColdSubNeptuneMaximumEarthRadii = 4.5;
	internal const double GiantMinimumEarthRadii = 8;
	internal const double GiantMaximumEarthRadii = 12.5;
	private const double HotJupiterMinimumEarthRadii = 11;
	private const double HotJupiterMaximumEarthRadii = 16;
	private const double RockyDensityAtEarthRadius = 5500;
	private const double RockyDensityExponent = 0.58;
	private const double RockyCompositionMinimum = 0.8;
	private const double RockyCompositionMaximum = 1.1;

	private const double IcyDensityMinimum = 1800;
	private const double IcyDensityMaximum = 3000;
	private const double SubNeptuneDensityAtEarthRadius = 7900;
	private const double SubNeptuneDensityExponent = -1.3;
	private const double SubNeptuneCompositionMinimum = 0.8;
	private const double SubNeptuneCompositionMaximum = 1.2;
	private const double MinimumGasDensity = 500;
	internal const double GiantDensityMinimum = 600;
	internal const double GiantDensityMaximum = 1700;
	private const double HotJupiterDensityMinimum = 300;
	private const double HotJupiterDensityMaximum = 1100;

	/// <summary>The single Rayleigh parameter for ordinary multis.</summary>
	private const double MultiEccentricitySigma = 0.083;
	private const double MultiEccentricityMaximum = 0.30;
	private const double BetaEccentricityA = 0.867;
	private const double BetaEccentricityB = 3.03;
	private const double BetaEccentricityMaximum = 0.60;
	internal const double HotEccentricityMaximum = 0.02;
	/// <summary>
	/// 2√3, about 3.46 mutual Hill radii.
	/// </summary>
	internal static readonly double MinimumApproachHillRadii = 2 * Math.Sqrt(3.0);

	internal const double PodCorrelation = 0.75;
	private const double SolarMassKg = 1.988_470e30;

	/// <summary>
	/// The switch settles degenerate and evolved classes, and every other class falls through to
	/// the mass bands. Arguments are positional in Profile's declaration order, so a swapped pair
	/// of same-typed values still compiles.
	/// </summary>
	public static Profile For(StellarParameters host)
	{
		var mass = host.MassSolar;
		switch (host.Class)
		{
			case StellarClass.BrownDwarf:
				return new Profile(HostKind.BrownDwarf, Scale(host.LuminositySolar), 0, 0, 1, 0, 4, 0, 0, 0, 1, true);
			case StellarClass.WhiteDwarf:
				return new Profile(HostKind.WhiteDwarf, Scale(host.LuminositySolar), WhiteDwarfGiantChance, 0, 0, 0, 0, 0, 0, 3, 0.50, false);
			case StellarClass.NeutronStar:
				return new Profile(HostKind.NeutronStar, PulsarPlanetOrbitScale, 0, 0, 0, 0, 0, 0, 1, 3, 1, true);
			case StellarClass.Giant:
				// Evolved hosts scale their orbits from the luminosity DwarfSequence.Default gives
				// for their mass, not from their own present luminosity.
				var dwarf = DwarfSequence.Default.AtMass(mass);
				return new Profile(HostKind.Evolved, Scale(dwarf.LuminositySolar), GiantChance(mass), 0, 0, 0, 0, 0, 0, 3, 0.50, false);
		}

		var orbitScale = Scale(host.LuminositySolar);
		if (mass < RedDwarfMaximumMassSolar)
		{
			return new Profile(HostKind.RedDwarf, orbitScale, GiantChance(mass), 0,
				PodCorrelation, 2, 6, 1, 1, 3, 0.65, false);
		}
		if (mass < SunLikeMaximumMassSolar)
		{
			return new Profile(HostKind.SunLike, orbitScale, GiantChance(mass), SunLikeHotJupiterChance,
				0.30, 2, 6, 2, 1, 4, 0.50, false);
		}
		if (mass < AStarMaximumMassSolar)
		{
			return new Profile(HostKind.AStar, orbitScale, GiantChance(mass), 0,
				0.10, 2, 4, 2, 1, 3, 0.50, false);
		}
		return new Profile(HostKind.Massive, orbitScale, GiantChance(mass), 0,
			0, 0, 0, 0, 0, 2, 0.50, false);
	}

	/// <summary>
	/// Only the BrownDwarf and NeutronStar profiles set RockyOnly, and only the sun-like band has a
	/// nonzero HotJupiterChance.
	/// </summary>
	internal readonly record struct Profile(HostKind Kind, double OrbitScale, double GiantChance,
		double HotJupiterChance, double CompactChance, int CompactMinimum, int CompactMaximum,
		int CompactOuterMaximum, int WideMinimum, int WideMaximum, double RockyShare, bool RockyOnly);

	internal enum HostKind { BrownDwarf, RedDwarf, SunLike, AStar, Massive, Evolved, WhiteDwarf, NeutronStar }

	/// <summary>
	/// Orbit distances grow as the square root of luminosity, so equal stellar flux lands at the
	/// same scaled orbit: L = 4 gives 2, a negative luminosity gives 0, and L = 2000 is capped at
	/// 30.
	/// </summary>
	private static double Scale(double luminositySolar) => Math.Min(Math.Sqrt(Math.Max(luminositySolar, 0)), MaximumOrbitScale);

	/// <summary>
	/// The chance is piecewise in host mass: zero below 0.075, a flat 0.010 up to 0.30, then 0.07
	/// per solar mass up to the 1.90 peak (0.07 at 1.0, 0.133 at the peak). It then falls in a
	/// straight line from 0.133 to 0.015 across 1.90 to 2.70 and stays at 0.015 beyond. At 2.3 the
	/// fraction is 0.5, giving 0.0665 + 0.0075 = 0.074. The curve jumps from 0.010 to 0.021 at
	/// 0.30.
	/// </summary>
	public static double GiantChance(double massSolar)
	{
		if (massSolar < 0.075)
			return 0;
		if (massSolar < GiantSlopeMinimumMassSolar)
			return GiantChanceSmallestHosts;
		if (massSolar <= GiantPeakMassSolar)
			return GiantChancePerSolarMass * massSolar;
		if (massSolar >= AStarMaximumMassSolar)
			return GiantChanceMassiveHosts;
		var fraction = (massSolar - GiantPeakMassSolar) / (AStarMaximumMassSolar - GiantPeakMassSolar);
		return GiantChancePerSolarMass * GiantPeakMassSolar * (1 - fraction) + GiantChanceMassiveHosts * fraction;
	}

	/// <summary>
	/// Takes one draw when no giant forms and two when one does. Given a giant, 35% of systems get
	/// a second.
	/// </summary>
	public static int GiantCount(Profile profile, ProceduralStarSystemGenerator.StableRandom random)
	{
		if (random.NextDouble() >= profile.GiantChance)
			return 0;
		return random.NextDouble() < SecondGiantChance ? 2 : 1;
	}

	/// <summary>Picks a giant's target orbit: hot, warm inside the snow line, or 0.5-4 times the snow line.</summary>
	public static double GiantTargetAu(Profile profile, double snowLineAu, bool hot, ProceduralStarSystemGenerator.StableRandom random)
	{
		// A hot target takes one draw and scales with the orbit scale. Otherwise two draws are
		// taken: the first picks warm (20%) and the second places the orbit. Warm orbits scale
		// with the orbit scale, and the rest with the snow line.
		if (hot)
			return GenMath.Lerp(HotJupiterInnerAu, HotJupiterOuterAu, random.NextDouble()) * profile.OrbitScale;
		var warm = random.NextDouble() < WarmGiantShare;
		var v = random.NextDouble();
		return warm ? GenMath.LogLerp(WarmGiantInnerAu, WarmGiantOuterAu, v) * profile.OrbitScale : GenMath.LogLerp(GiantInnerSnowLines, GiantOuterSnowLines, v) * snowLineAu;
	}

	/// <summary>
	/// Always takes two draws. The pod-correlated value drives both the log-normal quantile and the
	/// position inside the radius valley. The second draw only decides the valley tail for
	/// non-rocky planets.
	/// </summary>
	public static double SmallRadius(bool rocky, bool cold, bool rockyOnly, double pod, ProceduralStarSystemGenerator.StableRandom random)
	{
		var population = Pod(pod, random.NextDouble());
		var radiusLaw = random.NextDouble();
		double earthRadii;
		if (rocky)
		{
			// 1.5 equals BrownDwarfPlanetMaximumEarthRadii.
			var upper = rockyOnly ? 1.5 : RockyMaximumEarthRadii;
			earthRadii = TruncatedLogNormal(RockyMedianEarthRadii, RockyLogSpread, RockyMinimumEarthRadii, upper, population);
		}
		else
		{
			// One in ten non-rocky planets falls in the 1.6 to 2.0 band between the rocky cap and
			// the sub-Neptune floor, spread evenly by the correlated value.
			if (radiusLaw < ValleyTailShare)
				return GenMath.Lerp(ValleyMinimumEarthRadii, ValleyMaximumEarthRadii, population) * 6.371e6;
			earthRadii = cold
				? TruncatedLogNormal(ColdSubNeptuneMedianEarthRadii, SubNeptuneLogSpread, SubNeptuneMinimumEarthRadii, ColdSubNeptuneMaximumEarthRadii, population)
				: TruncatedLogNormal(SubNeptuneMedianEarthRadii, SubNeptuneLogSpread, SubNeptuneMinimumEarthRadii, SubNeptuneMaximumEarthRadii, population);
		}
		return earthRadii * 6.371e6;
	}

	/// <summary>
	/// Works as a Gaussian copula: both uniforms become normal scores and are mixed with weights
	/// 0.75 and √(1 − 0.5625) ≈ 0.661, keeping unit variance. The result is again uniform but
	/// correlates with the shared pod value. A pod of 0.84 (score about 1) with own 0.5 gives
	/// NormalCdf(0.75) ≈ 0.77, and pod and own both at 0.5 give 0.5.
	/// </summary>
	public static double Pod(double pod, double own)
	{
		// Clamp before the inverse normal: its rational tails are undefined at the extremes.
		return NormalCdf(PodCorrelation * InverseNormalCdf(Math.Clamp(pod, 1e-9, 1 - 1e-9)) + Math.Sqrt(1 - PodCorrelation * PodCorrelation) * InverseNormalCdf(Math.Clamp(own, 1e-9, 1 - 1e-9)));
	}
	/// <summary>
	/// Density rises with size as radius^0.58 from 5500 kg/m³ at one Earth radius, so two Earth
	/// radii give about 5500 × 1.495 ≈ 8220. PlanetClassifier calls this with the default
	/// composition of 1 as its rocky reference.
	/// </summary>
	public static double RockyDensity(double radiusMetres, double composition = 1) => RockyDensityAtEarthRadius * composition * DeterministicMath.Pow(radiusMetres / 6.371e6, RockyDensityExponent);

	/// <summary>
	/// Takes exactly one draw, which sets the composition factor or the icy density within its
	/// range.
	/// </summary>
	public static double SmallDensity(bool rocky, bool icy, double radiusMetres, ProceduralStarSystemGenerator.StableRandom random)
	{
		var composition = random.NextDouble();
		if (rocky)
			return icy
				? GenMath.Lerp(IcyDensityMinimum, IcyDensityMaximum, composition)
				: RockyDensity(radiusMetres, GenMath.Lerp(RockyCompositionMinimum, RockyCompositionMaximum, composition));
		// Sub-Neptune density falls as radius^-1.3, giving about 2530 × composition at 2.4 Earth
		// radii and 1300 × composition at 4, with a floor of 500 kg/m³.
		var earthRadii = radiusMetres / 6.371e6;
		return Math.Max(MinimumGasDensity, SubNeptuneDensityAtEarthRadius * DeterministicMath.Pow(earthRadii, SubNeptuneDensityExponent) * GenMath.Lerp(SubNeptuneCompositionMinimum, SubNeptuneCompositionMaximum, composition));
	}

	/// <summary>
	/// Always takes two draws, radius first. Radius and density are independent uniforms within the
	/// hot or the ordinary ranges.
	/// </summary>
	public static (double Radius, double Density) Giant(bool hot, ProceduralStarSystemGenerator.StableRandom random)
	{
		var anchor = random.NextDouble();
		var density = random.NextDouble();
		if (hot)
			return (GenMath.Lerp(HotJupiterMinimumEarthRadii, HotJupiterMaximumEarthRadii, anchor) * 6.371e6, GenMath.Lerp(HotJupiterDensityMinimum, HotJupiterDensityMaximum, density));
		return (GenMath.Lerp(GiantMinimumEarthRadii, GiantMaximumEarthRadii, anchor) * 6.371e6, GenMath.Lerp(GiantDensityMinimum, GiantDensityMaximum, density));
	}

	public static double Eccentricity(bool broad, ProceduralStarSystemGenerator.StableRandom random)
	{
		// Narrow case: the absolute value of one normal deviate times 0.083, capped at 0.30,
		// taking two draws.
		if (!broad)
			return Math.Min(MultiEccentricityMaximum, Math.Abs(Gaussian(random)) * MultiEccentricitySigma);
		// Broad case: a Beta(0.867, 3.03) value built as a / (a + b) from two gamma variates, with
		// a mean of about 0.22 and a cap of 0.60. Gamma takes a variable number of draws.
		var a = Gamma(BetaEccentricityA, random);
		var b = Gamma(BetaEccentricityB, random);
		return Math.Min(BetaEccentricityMaximum, a / (a + b));
	}

	/// <summary>
	/// Gives the mass of a uniform sphere in kilograms, divided by the solar mass. One Earth radius
	/// at 5500 kg/m³ gives about 5.96e24 kg, or 3.0e-6 solar masses.
	/// </summary>
	public static double MassSolar(double radiusMetres, double density)
	{
		return density * 4.0 / 3.0 * Math.PI * radiusMetres * radiusMetres * radiusMetres / SolarMassKg;
	}

	/// <summary>
	/// Places the outer orbit exactly hillRadii mutual Hill radii beyond the inner one. With h as
	/// the cube-root term, a2 − a1 = hillRadii × h × (a1 + a2) / 2 solves to a2 = a1 (1 + x) / (1 −
	/// x), where x = hillRadii × h / 2. For two 3e-6 planets around one solar mass at 2√3 radii, h
	/// ≈ 0.0126, x ≈ 0.0218 and the ratio ≈ 1.045. Host mass is floored at 1e-6.
	/// </summary>
	public static double HillSpacedAu(double innerAu, double innerMassSolar, double outerMassSolar, double hostMassSolar, double hillRadii)
	{
		var mutualHillCubeRoot = DeterministicMath.Cbrt((innerMassSolar + outerMassSolar) / (3.0 * Math.Max(hostMassSolar, 1e-6)));
		var half = Math.Min(MaximumHalfSpacing, hillRadii * mutualHillCubeRoot / 2);
		return innerAu * (1 + half) / (1 - half);
	}

	/// <summary>
	/// Uses the same cube-root term and mean orbit as HillSpacedAu, so the gap to an orbit it
	/// placed divides back to hillRadii unless the 0.8 cap applied.
	/// </summary>
	public static double MutualHillAu(double innerAu, double outerAu, double innerMassSolar, double outerMassSolar, double hostMassSolar)
	{
		return DeterministicMath.Cbrt((innerMassSolar + outerMassSolar) / (3.0 * Math.Max(hostMassSolar, 1e-6))) * (innerAu + outerAu) / 2.0;
	}

	/// <summary>
	/// Samples by inverse transform: q in [0, 1] is mapped linearly onto the normal CDF interval
	/// between the log bounds, then turned back into a radius. The rocky values (median 1.2, spread
	/// 0.45, range 0.3 to 1.6) give an interval of about 0.001 to 0.739. So q = 0.5 lands at p ≈
	/// 0.37, z ≈ −0.33, and 1.2 × e^−0.149 ≈ 1.03 Earth radii. The final clamp absorbs
	/// approximation error at the bounds.
	/// </summary>
	internal static double TruncatedLogNormal(double median, double spread, double minimum, double maximum, double q)
	{
		var lower = NormalCdf(DeterministicMath.Log(minimum / median) / spread);
		var upper = NormalCdf(DeterministicMath.Log(maximum / median) / spread);
		var probability = Math.Clamp(lower + Math.Clamp(q, 0, 1) * (upper - lower), 1e-9, 1 - 1e-9);
		return Math.Clamp(median * DeterministicMath.Exp(spread * InverseNormalCdf(probability)), minimum, maximum);
	}

	/// <summary>
	/// A polynomial erf approximation is evaluated on |z| and mirrored, so NormalCdf(−z) = 1 −
	/// NormalCdf(z).
	/// </summary>
	/// <summary>
	/// The standard normal quantile of p in (0, 1), by Acklam's rational approximation (relative
	/// error about 1e-9): a central fit for 0.02425 ≤ p ≤ 0.97575 and a tail fit outside it.
	/// </summary>
	internal static double InverseNormalCdf(double p)
	{
		const double low = 0.02425;
		if (p < low)
		{
			// In the lower tail the fit works in q = √(−2 ln p), so p must be positive.
			var q = Math.Sqrt(-2 * DeterministicMath.Log(p));
			return (((((-7.784894002430293e-03 * q - 3.223964580411365e-01) * q - 2.400758277161838e+00) * q - 2.549732539343734e+00) * q + 4.374664141464968e+00) * q + 2.938163982698783e+00)
				/ ((((7.784695709041462e-03 * q + 3.224671290700398e-01) * q + 2.445134137142996e+00) * q + 3.754408661907416e+00) * q + 1);
		}
		// The upper tail reuses the lower one through the symmetry quantile(p) = −quantile(1 − p).
		if (p > 1 - low) return -InverseNormalCdf(1 - p);
		var c = p - 0.5;
		var r = c * c;
		return (((((-3.969683028665376e+01 * r + 2.209460984245205e+02) * r - 2.759285104469687e+02) * r + 1.383577518672690e+02) * r - 3.066479806614716e+01) * r + 2.506628277459239e+00) * c
			/ (((((-5.447609879822406e+01 * r + 1.615858368580409e+02) * r - 1.556989798598866e+02) * r + 6.680131188771972e+01) * r - 1.328068155288572e+01) * r + 1);
	}

	/// <summary>
	/// Uses Φ(z) = (1 + erf(z / √2)) / 2, where the polynomial times exp(−x²) gives 1 − erf(x) for
	/// x ≥ 0.
	/// </summary>
	internal static double NormalCdf(double z)
	{
		var x = Math.Abs(z) / Math.Sqrt(2.0);
		var t = 1.0 / (1.0 + 0.3275911 * x);
		var poly = ((((1.061405429 * t - 1.453152027) * t + 1.421413741) * t - 0.284496736) * t + 0.254829592) * t;
		var erf = 1.0 - poly * DeterministicMath.Exp(-x * x);
		return z >= 0 ? 0.5 * (1 + erf) : 0.5 * (1 - erf);
	}

	/// <summary>
	/// Builds a normal deviate from two uniforms with the cosine form of Box–Muller, taking two
	/// draws and discarding the sine partner. The first uniform is floored at 1e-12 so the log
	/// stays finite.
	/// </summary>
	private static double Gaussian(ProceduralStarSystemGenerator.StableRandom random)
	{
		var first = Math.Max(random.NextDouble(), 1e-12);
		var second = random.NextDouble();
		return Math.Sqrt(-2 * DeterministicMath.Log(first)) * DeterministicMath.Cos(2 * Math.PI * second);
	}

	/// <summary>
	/// Samples Gamma(shape, 1) by squeeze and rejection: a cubed, shifted normal is accepted by a
	/// cheap polynomial test or else by an exact log test. Shapes below 1, such as 0.867, are
	/// raised by one and scaled by U^(1/shape). After 64 rejected attempts it returns shape, the
	/// distribution's mean, which keeps the number of draws bounded.
	/// </summary>
	private static double Gamma(double shape, ProceduralStarSystemGenerator.StableRandom random)
	{
		if (shape < 1)
			return Gamma(shape + 1, random) * DeterministicMath.Pow(Math.Max(random.NextDouble(), 1e-12), 1 / shape);
		var d = shape - 1.0 / 3.0;
		var c = 1 / Math.Sqrt(9 * d);
		for (var i = 0; i < 64; i++)
		{
			var z = Gaussian(random);
			var v = 1 + c * z;
			if (v <= 0)
				continue;
			v = v * v * v;
			var u = random.NextDouble();
			if (u < 1 - 0.0331 * z * z * z * z)
				return d * v;
			if (DeterministicMath.Log(Math.Max(u, 1e-300)) < 0.5 * z * z + d * (1 - v + DeterministicMath.Log(v)))
				return d * v;
		}
		return shape;
	}
}
