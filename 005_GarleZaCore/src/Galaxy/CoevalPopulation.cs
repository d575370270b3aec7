/*
 * Turns a quantile, an age and a detail value into one star of a single-age population, and later
 * into that star's physical parameters. RankingFor splits the mass range into log-spaced bins:
 * unevolved stars, evolved stars between the turnoff and the death mass, and white dwarfs from
 * dead progenitors below 8 Msun. It gives each bin a luminosity at its geometric median mass, then
 * orders the bins brightest first with a running sum of their mass-function shares. Ranking.MassAt
 * reads a quantile off that sum and inverts the mass function, so low quantiles give the brightest
 * objects. Draw sorts the mass into a component and temperature, and Build recovers luminosity,
 * radius, type and present mass; rankings are cached per age under a lock.
 */
using System;
using System.Collections.Generic;
using GarleZa.Core.Maths;

namespace GarleZa.Core.Galaxy;

/// <summary>
/// A cluster's own stars, all born at once. Masses follow a broken power-law
/// mass function with a brown dwarf tail down to 0.01 Msun. Stars heavier than
/// the turnoff at the cluster's age are evolved along tabulated lifetimes into
/// giants, supergiants or Wolf-Rayet stars. Stars past their end below 8 Msun
/// appear as white dwarfs.
/// </summary>
public static class CoevalPopulation
{
	/// <summary>Oldest age covered.</summary>
	public const double MaximumAgeMyr = 13_800.0;

	/// <summary>
	/// Hydrogen-burning lifetime of a 9 Msun star. From this age on, evolved
	/// stars are giants rather than supergiants.
	/// </summary>
	public const double FirstGiantAgeMyr = 26.261;

	/// <summary>
	/// Top of the remnant range in BuildRanking and upper clip in WhiteDwarfMassSolar; progenitors
	/// that died above it get no bin, so they drop out of the drawn population.
	/// </summary>
	public const double WhiteDwarfProgenitorMaximumSolar = 8;
	/// <summary>
	/// ShareAbove returns 0 at or above this mass, and MassWithShareAbove returns it for a share of
	/// zero or NaN.
	/// </summary>
	public const double UpperMassSolar = 300;

	/// <summary>
	/// Bottom of the brown dwarf tail; ShareAbove clamps lower masses to it, so every mass below
	/// yields a share of exactly 1.
	/// </summary>
	private const double LowestMassSolar = 0.01;
	private const double StellarMinimumMassSolar = 0.08;
	private const double BreakMassSolar = 0.5;
	/// <summary>
	/// Exponents of dN/dm proportional to m^-slope: 1.3 from 0.08 to 0.5 Msun, 2.3 from 0.5 to 300
	/// Msun.
	/// </summary>
	private const double LowSlope = 1.3;
	private const double HighSlope = 2.3;
	/// <summary>
	/// A slope of 0.3 makes the cumulative count go as m^0.7, which is why BrownDwarfTop and
	/// BrownDwarfBottom use that power.
	/// </summary>
	private const double BrownDwarfSlope = 0.3;
	/// <summary>
	/// Share of all objects lying below 0.08 Msun; the stars share the remaining 0.8.
	/// </summary>
	private const double BrownDwarfShare = 0.2;
	private const double RedSupergiantMaximumMassSolar = 32;
	private const double SupergiantMinimumMassSolar = 9;
	private const double WolfRayetCoolestK = 40_000;
	private const double WolfRayetHottestK = 60_000;
	private const double RedSupergiantBrighteningDex = 0.4;
	private const double HydrogenRichWolfRayetLogL = 6.3;
	private const double DegenerateCoreMaximumSolar = 2.2;
	/// <summary>
	/// The share constants below are points on f, the fraction of the time between end of hydrogen
	/// burning and end of life that GiantState measures.
	/// </summary>
	private const double CrossingShare = 0.04;
	private const double SubgiantShare = 0.15;
	private const double RedGiantBranchEnd = 0.45;
	private const double AsymptoticBranchStart = 0.9;
	private const double BlueLoopStartMassSolar = 3.5;
	private const double BlueLoopFullMassSolar = 5;
	private const double BlueLoopMaximumShare = 0.5;
	private const double BlueLoopHottestAtStartK = 8_000;
	private const double BlueLoopHottestAtNineK = 16_000;
	private const double GiantCoolestK = 3_300;
	private const double ClumpTemperatureK = 4_800;
	private const double ClumpTemperatureSpreadK = 250;
	private const double RedGiantTipLogL = 3.3;
	private const double RedClumpLogL = 1.7;
	private const double CoreHeliumBrighteningDex = 0.3;
	private const double AsymptoticRiseDex = 0.8;
	private const double LowMassAsymptoticRiseDex = 1.5;
	private const double BrightGiantMinimumMassSolar = 5;
	/// <summary>
	/// Cooling age at which the Mestel term in WhiteDwarfLogLuminosity vanishes, leaving log L
	/// equal to log M_WD.
	/// </summary>
	private const double MestelTimescaleMyr = 8.8;
	private const double WhiteDwarfYoungestCoolingMyr = 0.05;
	private const double WhiteDwarfBrightestLogL = 1;

	/// <summary>
	/// Shared ascending mass grid for both lifetime tables; all three arrays hold 27 entries and
	/// must stay parallel.
	/// </summary>
	private static readonly double[] LifetimeMass =
	[
		0.8, 0.9, 1, 1.1, 1.25, 1.35, 1.5, 1.7, 2, 2.5, 3, 4, 5, 7, 9, 12, 15, 20, 25, 32, 40, 60, 85, 120, 150,
		200, 300,
	];

	/// <summary>
	/// Falls with mass, which MassLivingFor's search relies on.
	/// </summary>
	private static readonly double[] HydrogenBurningMyr =
	[
		21552.716, 13461.100, 8540.320, 5464.714, 4352.893, 3221.584, 2241.796, 1633.828, 1008.831, 537.935,
		320.585, 152.082, 88.193, 41.721, 26.261, 15.330, 11.015, 7.740, 6.310, 5.207, 4.439, 3.530, 3.024,
		2.672, 2.497, 2.323, 2.154,
	];

	/// <summary>
	/// At each mass this exceeds the hydrogen-burning time, so the death mass never lies above the
	/// turnoff.
	/// </summary>
	private static readonly double[] LifetimeMyr =
	[
		24353.000, 15761.000, 10340.000, 6465.000, 4873.000, 3672.000, 2622.000, 1964.000, 1289.000, 774.694,
		437.694, 189.832, 107.573, 48.640, 29.753, 17.454, 12.330, 8.614, 7.002, 5.750, 4.917, 3.927, 3.372,
		2.980, 2.809, 2.622, 2.469,
	];

	/// <summary>Fraction of the initial mass lost to winds by the end of hydrogen burning.</summary>
	private static readonly double[] WindLossMass = [20, 25, 32, 40, 120];
	/// <summary>
	/// Read with LogLinear in log mass; above 120 Msun the share stays at 0.2. Example: 25 Msun
	/// loses 3.3% by the end of hydrogen burning.
	/// </summary>
	private static readonly double[] WindLossShare = [0.016, 0.033, 0.059, 0.087, 0.200];

	/// <summary>Main-sequence O stars: mass, log10(L/Lsun) and temperature.</summary>
	private static readonly double[] OStarMass =
		[25.29, 30.98, 38.08, 46.94, 57.95, 120, 150, 200, 300];

	/// <summary>
	/// Parallel to OStarMass; BuildRelation prepends the hottest dwarf point to these.
	/// </summary>
	private static readonly double[] OStarLogL = [5.140, 5.320, 5.490, 5.670, 5.840, 6.231, 6.383, 6.567, 6.812];

	/// <summary>
	/// Flat at 50000 K from 120 Msun up, so every such star is typed O3V unless its luminosity
	/// makes it WN5h.
	/// </summary>
	private static readonly double[] OStarTemperature =
		[36872, 38867, 40862, 42857, 44852, 50000, 50000, 50000, 50000];

	/// <summary>Temperatures of the O dwarf subtypes, hottest first.</summary>
	private static readonly double[] OSubtypeTemperature =
		[44852, 42857, 40862, 39865, 38867, 37870, 36872, 35874, 34877, 33879, 32882];

	/// <summary>
	/// Parallel to OSubtypeTemperature, 11 entries each; OStarType returns the entry whose
	/// temperature is nearest.
	/// </summary>
	private static readonly string[] OSubtype =
		["O3V", "O4V", "O5V", "O5.5V", "O6V", "O6.5V", "O7V", "O7.5V", "O8V", "O8.5V", "O9V"];

	/// <summary>Bins for the main sequence, the evolved range and the remnants.</summary>
	private const int MainSequenceBins = 560;
	/// <summary>
	/// Used only when the turnoff lies below the death mass.
	/// </summary>
	private const int EvolvedBins = 192;
	/// <summary>
	/// Used only when the death mass is below 8 Msun.
	/// </summary>
	private const int WhiteDwarfBins = 128;
	/// <summary>
	/// Upper bound on cached ages; reaching it clears the whole dictionary rather than evicting one
	/// entry.
	/// </summary>
	private const int RankingCacheLimit = 128;

	/// <summary>
	/// Built on first use; Draw and MainSequenceLogLuminosity switch to it above the hottest
	/// dwarf's mass.
	/// </summary>
	private static readonly Lazy<MainSequenceRelation> Massive = new(BuildRelation);

	/// <summary>
	/// Integral of m^-2.3 from 0.5 to 300 Msun: (2^1.3 - 300^-1.3)/1.3, about 1.894.
	/// </summary>
	private static readonly double HighIntegral =
		(DeterministicMath.Pow(BreakMassSolar, 1 - HighSlope) - DeterministicMath.Pow(UpperMassSolar, 1 - HighSlope)) /
		(HighSlope - 1);

	/// <summary>
	/// 0.5^-1 = 2, so 2·m^-1.3 equals m^-2.3 at m = 0.5, both about 4.925.
	/// </summary>
	private static readonly double LowScale = DeterministicMath.Pow(BreakMassSolar, LowSlope - HighSlope); // continuity at 0.5 Msun

	/// <summary>
	/// Integral of 2·m^-1.3 from 0.08 to 0.5 Msun, about 6.015, giving StellarIntegral about 7.909.
	/// </summary>
	private static readonly double LowIntegral = LowScale *
		(DeterministicMath.Pow(StellarMinimumMassSolar, 1 - LowSlope) - DeterministicMath.Pow(BreakMassSolar, 1 - LowSlope)) /
		(LowSlope - 1);

	private static readonly double StellarIntegral = HighIntegral + LowIntegral;
	private static readonly double StarShare = 1 - BrownDwarfShare;
	/// <summary>
	/// Cumulative brown dwarf count up to m goes as m^0.7; these two powers bound that range.
	/// </summary>
	private static readonly double BrownDwarfTop = DeterministicMath.Pow(StellarMinimumMassSolar, 0.7);
	private static readonly double BrownDwarfBottom = DeterministicMath.Pow(LowestMassSolar, 0.7);

	/// <summary>Rankings by age, cleared when the cache is full.</summary>
	private static readonly object RankingGate = new();

	/// <summary>
	/// Keyed by the exact age value, so ages differing in the last bit build separate rankings.
	/// </summary>
	private static readonly Dictionary<double, Ranking> Rankings = [];

	/// <summary>
	/// NaN fails the &gt; 0 pattern, so a cluster is covered only for ages in (0, 13800] Myr.
	/// </summary>
	public static bool Covers(StarClusterDef cluster) =>
		cluster.AgeMyr is > 0 and var age && age <= MaximumAgeMyr;

	/// <summary>Draws one star of the population at the given age.</summary>
	public static StellarDraw Draw(double quantile, double ageMyr, double detail, double ageBias)
	{
		// Non-finite inputs fall back to quantile 1, age 1 Myr and detail 0.5; ageBias passes
		// through unchecked.
		quantile = double.IsFinite(quantile) ? Math.Clamp(quantile, 0, 1) : 1;
		ageMyr = double.IsFinite(ageMyr) ? Math.Clamp(ageMyr, 0, MaximumAgeMyr) : 1;
		detail = double.IsFinite(detail) ? Math.Clamp(detail, 0, 1) : 0.5;
		var ranking = RankingFor(ageMyr);
		// Dead stars above 8 Msun have no bins, so the mass is always from a living star or a
		// white dwarf progenitor.
		double mass = ranking.MassAt(quantile, out bool white);

		if (white)
		{
			double temperature = WhiteDwarfTemperatureK(mass, ageMyr);
			return new StellarDraw(StellarPopulationComponent.WhiteDwarf, 0, detail, temperature, ageBias,
				mass, ageMyr);
		}

		// Infinite for ages up to 2.154 Myr, where nothing has left the main sequence yet.
		double turnoff = TurnoffMassSolar(ageMyr);
		if (mass >= turnoff)
		{
			// 9 equals SupergiantMinimumMassSolar, the same split LivingLogLuminosity uses.
			if (mass < 9)
			{
				var state = GiantState(mass, ageMyr, detail);
				return new StellarDraw(StellarPopulationComponent.Giant, 0, detail, state.TemperatureK, ageBias,
					mass, ageMyr);
			}

			// Wolf-Rayet stars from 32 Msun, red supergiants below.
			double temperature = mass >= RedSupergiantMaximumMassSolar
				? WolfRayetCoolestK + 20_000 * Fraction(detail * 7)
				: 3_450 + 800 * Fraction(detail * 7);
			// Fraction(detail·7) spreads Wolf-Rayet stars over 40000 to 60000 K and red
			// supergiants over 3450 to 4250 K; Build tells them apart by the 40000 K line.
			return new StellarDraw(StellarPopulationComponent.Supergiant, 0, detail, temperature, ageBias, mass,
				ageMyr);
		}

		// Stars heavier than the hottest dwarf take their temperature from the O-star relation,
		// interpolated in log mass.
		var living = Massive.Value;
		if (mass > living.LightestMass)
		{
			return new StellarDraw(
				StellarPopulationComponent.HotMainSequence,
				0,
				detail,
				LogLinear(living.Mass, living.Temperature, mass),
				ageBias,
				mass,
				ageMyr);
		}

		// Below that the dwarf sequence gives the temperature, and DwarfComponent turns it into a
		// spectral bin.
		var dwarf = DwarfSequence.Default;
		double dwarfTemperature = dwarf.TemperatureAtMass(mass);
		return new StellarDraw(DwarfComponent(mass, dwarfTemperature), 0, detail, dwarfTemperature, ageBias, 0,
			0);
	}

	/// <summary>Mass on the initial mass function among the stars that have not yet died at this age.</summary>
	public static double InitialMassSolar(double quantile, double ageMyr)
	{
		// Share of objects heavier than those already dead; quantiles are mapped only onto the
		// share beyond it.
		double above = ShareAbove(DeathMassSolar(ageMyr));
		// Quantile 0 gives the death mass and quantile 1 gives share 1, i.e. 0.01 Msun.
		return MassWithShareAbove(above + Math.Clamp(quantile, 0, 1) * (1 - above));
	}

	/// <summary>Fraction of all objects, brown dwarfs included, at least this massive.</summary>
	public static double ShareAbove(double massSolar)
	{
		// The piecewise branches below integrate the mass function from the given mass to the top,
		// normalised over all objects.
		if (massSolar >= UpperMassSolar)
		{
			return 0;
		}

		// High segment alone: the stellar share scaled by the integral from this mass to 300 Msun.
		if (massSolar >= BreakMassSolar)
		{
			return StarShare * (DeterministicMath.Pow(massSolar, 1 - HighSlope) -
			                    DeterministicMath.Pow(UpperMassSolar, 1 - HighSlope)) /
			       (HighSlope - 1) / StellarIntegral;
		}

		// Low segment: the whole high integral plus the part of the low segment above this mass.
		if (massSolar >= StellarMinimumMassSolar)
		{
			double low = LowScale * (DeterministicMath.Pow(massSolar, 1 - LowSlope) -
			                         DeterministicMath.Pow(BreakMassSolar, 1 - LowSlope)) /
			             (LowSlope - 1);
			return StarShare * (HighIntegral + low) / StellarIntegral;
		}

		// Below 0.08 Msun the share runs from 0.8 up to 1 at 0.01 Msun; lower masses are clamped
		// there.
		double t = Math.Max(massSolar, LowestMassSolar);
		double browns = BrownDwarfShare * (BrownDwarfTop - DeterministicMath.Pow(t, 0.7)) / (BrownDwarfTop - BrownDwarfBottom);
		return StarShare + browns;
	}

	private static double MassWithShareAbove(double share)
	{
		// Zero, negative and NaN shares all yield the top mass.
		if (!(share > 0))
		{
			return UpperMassSolar;
		}

		// About 0.8·1.894/7.909 ≈ 0.19: the share of all objects at or above 0.5 Msun.
		double highShare = StarShare * HighIntegral / StellarIntegral;
		if (share <= highShare)
		{
			// Inverts the high-segment formula in ShareAbove; share 0.19 returns about 0.5 Msun.
			return DeterministicMath.Pow(share * StellarIntegral / StarShare * (HighSlope - 1) +
			                             DeterministicMath.Pow(UpperMassSolar, 1 - HighSlope), 1 / (1 - HighSlope));
		}

		if (share <= StarShare)
		{
			// Inverts the low-segment formula after subtracting the high integral.
			return DeterministicMath.Pow((share * StellarIntegral / StarShare - HighIntegral) * (LowSlope - 1) / LowScale +
			                             DeterministicMath.Pow(BreakMassSolar, 1 - LowSlope), 1 / (1 - LowSlope));
		}

		// Shares above 1 clamp to 1, which returns 0.01 Msun.
		double t = Math.Clamp((share - StarShare) / BrownDwarfShare, 0, 1);
		return DeterministicMath.Pow(BrownDwarfTop - t * (BrownDwarfTop - BrownDwarfBottom), 1 / 0.7);
	}

	/// <summary>Lightest star that has left the main sequence.</summary>
	public static double TurnoffMassSolar(double ageMyr) => MassLivingFor(HydrogenBurningMyr, ageMyr);

	/// <summary>Lightest star already at its end.</summary>
	public static double DeathMassSolar(double ageMyr) => MassLivingFor(LifetimeMyr, ageMyr);

	/// <summary>
	/// The mass whose tabulated end is this age. Older than the lightest row's end
	/// reads as that row's mass; younger than the heaviest row's end reads as infinite.
	/// </summary>
	private static double MassLivingFor(double[] ends, double ageMyr)
	{
		// NaN ages also land here, returning 0.8 Msun.
		if (!(ageMyr < ends[0]))
		{
			return LifetimeMass[0];
		}

		// Younger than the heaviest star's end: no star has reached it, so the mass is infinite.
		if (ageMyr <= ends[^1])
		{
			return double.PositiveInfinity;
		}

		// Finds the first row whose end the age has passed, then interpolates log mass linearly in
		// log age. Example for turnoff at 100 Myr: between 4 Msun (152.082) and 5 Msun (88.193), t
		// ≈ 0.769, mass ≈ 4.75 Msun.
		for (int i = 1; i < ends.Length; i++)
		{
			if (!(ageMyr < ends[i]))
			{
				double t = (DeterministicMath.Log(ageMyr) - DeterministicMath.Log(ends[i - 1])) /
				           (DeterministicMath.Log(ends[i]) - DeterministicMath.Log(ends[i - 1]));
				return DeterministicMath.Exp(DeterministicMath.Log(LifetimeMass[i - 1]) +
				                             t * (DeterministicMath.Log(LifetimeMass[i]) - DeterministicMath.Log(LifetimeMass[i - 1])));
			}
		}

		return double.PositiveInfinity;
	}

	/// <summary>Mass after stellar wind mass loss.</summary>
	public static double PresentMassSolar(double initialMassSolar, double ageMyr)
	{
		// Stars up to 20 Msun keep their initial mass.
		if (initialMassSolar <= WindLossMass[0])
		{
			return initialMassSolar;
		}

		// Linear in age up to the end of the hydrogen-burning phase, then flat.
		double t = Math.Clamp(ageMyr / LogLogAt(LifetimeMass, HydrogenBurningMyr, initialMassSolar), 0, 1);
		return initialMassSolar * (1 - t * LogLinear(WindLossMass, WindLossShare, initialMassSolar));
	}

	/// <summary>log10(L/Lsun) of a star on the main sequence.</summary>
	public static double MainSequenceLogLuminosity(double initialMassSolar)
	{
		// The same split as in Draw, so luminosity and temperature of a main-sequence star come
		// from one relation.
		var living = Massive.Value;
		if (initialMassSolar > living.LightestMass)
		{
			return LogLinear(living.Mass, living.LogL, initialMassSolar);
		}

		return DwarfSequence.Default.LogLuminosityAtMass(initialMassSolar);
	}

	/// <summary>The physical parameters of the star a draw stands for.</summary>
	internal static StellarParameters Build(in StellarDraw draw)
	{
		// Reads only the draw, so Build repeats GiantState with the draw's age and detail to get
		// the same state Draw used.
		double initialMass = draw.InitialMassSolar;
		double temperature = draw.TemperatureK;
		var component = draw.Component;

		double logL;
		string spectralType;
		StellarClass cls;
		switch (component)
		{
			case StellarPopulationComponent.Giant:
			{
				// The temperature comes from the draw, and GiantState supplies the luminosity and
				// the luminosity class appended to the spectral class.
				var (giantLogL, _, train) = GiantState(initialMass, draw.AgeMyr, draw.Detail);
				logL = giantLogL;
				cls = StellarClass.Giant;
				spectralType = StellarPopulation.SpectralClassAt(temperature) + train;
				break;
			}
			// Draw gives Wolf-Rayet stars at least 40000 K and red supergiants at most 4250 K, so
			// this threshold separates them.
			case StellarPopulationComponent.Supergiant when temperature >= WolfRayetCoolestK:
				// Wolf-Rayet luminosity is taken as the star's main-sequence luminosity.
				logL = MainSequenceLogLuminosity(initialMass);
				cls = StellarClass.Giant;
				spectralType = "WN";
				break;
			case StellarPopulationComponent.Supergiant:
				logL = RedSupergiantLogLuminosity(initialMass);
				cls = StellarClass.Giant;
				spectralType = StellarPopulation.SpectralClassAt(temperature) + "Iab";
				break;
			case StellarPopulationComponent.WhiteDwarf:
			{
				// Radius from the white dwarf mass; luminosity then follows as R²·(T/5772)⁴ in
				// solar units.
				double whiteDwarfMass = WhiteDwarfMassSolar(initialMass);
				double radius = StellarPopulation.WhiteDwarfRadius(whiteDwarfMass);
				double ratio = temperature / 5772.0;
				return new StellarParameters
				{
					Class = StellarClass.WhiteDwarf,
					SpectralType = StellarPopulation.WhiteDwarfSpectralType(temperature, draw.Detail),
					TemperatureK = temperature,
					RadiusSolar = radius,
					MassSolar = whiteDwarfMass,
					LuminositySolar = radius * radius * DeterministicMath.Pow(ratio, 4),
				};
			}
			// Hot main sequence and any other component land here.
			default:
				logL = MainSequenceLogLuminosity(initialMass);
				cls = StellarClass.MainSequence;
				// Per OStarLogL, log L 6.3 is reached between 120 Msun (6.231) and 150 Msun
				// (6.383).
				spectralType = logL >= HydrogenRichWolfRayetLogL ? "WN5h" : OStarType(temperature);
				break;
		}

		// Radius inverts L = R²·(T/5772)⁴; mass is the wind-reduced present mass.
		double luminosity = DeterministicMath.Pow(10, logL);
		double solarTemperatureRatio = temperature / 5772.0;
		return new StellarParameters
		{
			Class = cls,
			SpectralType = spectralType,
			TemperatureK = temperature,
			RadiusSolar = Math.Sqrt(luminosity) / (solarTemperatureRatio * solarTemperatureRatio),
			MassSolar = PresentMassSolar(initialMass, draw.AgeMyr),
			LuminositySolar = luminosity,
		};
	}

	/// <summary>The mass the parameters carry, without building the rest of them.</summary>
	internal static double MassSolar(in StellarDraw draw) =>
		draw.Component is StellarPopulationComponent.WhiteDwarf
			? WhiteDwarfMassSolar(draw.InitialMassSolar)
			: PresentMassSolar(draw.InitialMassSolar, draw.AgeMyr);

	/// <summary>
	/// A red supergiant's luminosity: its main-sequence luminosity brightened,
	/// capped at log L = 5.2.
	/// </summary>
	private static double RedSupergiantLogLuminosity(double initialMassSolar)
	{
		// The cap applies after the 0.4 dex brightening.
		return Math.Min(
			MainSequenceLogLuminosity(initialMassSolar) + RedSupergiantBrighteningDex,
			5.2
		);
	}

	/// <summary>log10(L), Teff and luminosity class of an evolved star below the supergiants.</summary>
	internal static (double LogLuminosity, double TemperatureK, string Train) GiantState(double initialMassSolar,
		double ageMyr, double detail)
	{
		// f runs from 0 at the end of hydrogen burning to 1 at the end of life; if the total
		// lifetime is not longer, f is 1. Example: 5 Msun at 100 Myr gives f = (100 -
		// 88.193)/(107.573 - 88.193) ≈ 0.609.
		double m = initialMassSolar;
		double ty = LogLogAt(LifetimeMass, HydrogenBurningMyr, m);
		double tys = LogLogAt(LifetimeMass, LifetimeMyr, m);
		double f = tys > ty ? Math.Clamp((ageMyr - ty) / (tys - ty), 0, 1) : 1;

		double mainLogL = MainSequenceLogLuminosity(m);
		double dwarfTemperature = DwarfSequence.Default.TemperatureAtMass(m);
		// Fraction(detail·5) turns detail into a temperature offset within ±250 K; detail 0.5
		// gives 0.
		double clumpSpread = ClumpTemperatureSpreadK * (2 * Fraction(detail * 5) - 1);
		// The class depends on mass alone: II from 5 Msun, III below.
		string train = m >= BrightGiantMinimumMassSolar ? "II" : "III";

		// Above the degenerate-core limit: a quick crossing, core helium burning
		// with a blue loop for the heavier stars, then the asymptotic branch.
		if (m >= DegenerateCoreMaximumSolar)
		{
			// Core helium burning sits 0.3 dex above the main-sequence luminosity.
			double dropped = mainLogL + CoreHeliumBrighteningDex;
			if (f < CrossingShare)
			{
				// Crossing: luminosity rises linearly by 0.3 dex while temperature moves
				// log-linearly from the dwarf value to 4800 K.
				double t = f / CrossingShare;
				return (mainLogL + CoreHeliumBrighteningDex * t, LogLerp(dwarfTemperature, ClumpTemperatureK, t),
					train);
			}

			if (f >= AsymptoticBranchStart)
			{
				// Asymptotic branch: 0.8 dex brighter at the end, temperature falling from 4300 to
				// 3400 K plus half the spread, floored at 3300 K.
				double t = (f - AsymptoticBranchStart) / (1 - AsymptoticBranchStart);
				return (dropped + AsymptoticRiseDex * t, Math.Max(GiantCoolestK, 4_300 - 900 * t + clumpSpread * 0.5),
					train);
			}

			// Rescales f within the core helium phase to 0..1.
			double post = (f - CrossingShare) / (AsymptoticBranchStart - CrossingShare);
			// The loop's share of that phase grows from 0 at 3.5 Msun up to 0.5. When it is 0.5,
			// ascent is 0.25 and the loop covers post 0.25 to 0.75.
			double blueLoop = BlueLoopMaximumShare * GenMath.SmoothStep(BlueLoopStartMassSolar, BlueLoopFullMassSolar, m);
			double ascent = (1 - blueLoop) * BlueLoopMaximumShare;
			if (blueLoop > 0 && post >= ascent && post < ascent + blueLoop)
			{
				double t = (post - ascent) / blueLoop;
				// Peak loop temperature rises log-linearly from 8000 K at 3.5 Msun to 16000 K at 9
				// Msun; 5 Msun gives about 10400 K.
				double loopHottest = LogLerp(
					BlueLoopHottestAtStartK,
					BlueLoopHottestAtNineK,
					Math.Clamp(DeterministicMath.Log(m / BlueLoopStartMassSolar) / DeterministicMath.Log(SupergiantMinimumMassSolar / BlueLoopStartMassSolar), 0, 1)
				);
				// sin(πt) takes the temperature from the clump to the peak and back.
				return (dropped, LogLerp(ClumpTemperatureK, loopHottest, DeterministicMath.Sin(Math.PI * t)), train);
			}

			return (dropped, ClumpTemperatureK + clumpSpread, train);
		}

		// Below it: subgiant, red giant branch up to its tip, clump, asymptotic branch.
		if (f < SubgiantShare)
		{
			// Subgiant: 0.3 dex brightening and cooling toward 5000 K, labelled IV.
			double t = f / SubgiantShare;
			return (mainLogL + CoreHeliumBrighteningDex * t, LogLerp(dwarfTemperature, 5_000, t), "IV");
		}

		if (f < RedGiantBranchEnd)
		{
			// Luminosity climbs quadratically to the tip at log L 3.3; temperature cools 650 K per
			// dex above 1.3, so the tip sits near 3700 K.
			double t = (f - SubgiantShare) / (RedGiantBranchEnd - SubgiantShare);
			double start = Math.Min(mainLogL + CoreHeliumBrighteningDex, RedGiantTipLogL);
			double branch = start + (RedGiantTipLogL - start) * t * t;
			return (branch, Math.Max(GiantCoolestK, Math.Min(5_000, 5_000 - 650 * (branch - 1.3)) + clumpSpread * 0.4), "III");
		}

		if (f < AsymptoticBranchStart)
		{
			// Clump luminosity is at least log L 1.7.
			return (Math.Max(RedClumpLogL, mainLogL + CoreHeliumBrighteningDex), ClumpTemperatureK + clumpSpread, "III");
		}

		// The low-mass asymptotic branch rises 1.5 dex over the last tenth of f.
		double upper = (f - AsymptoticBranchStart) / (1 - AsymptoticBranchStart);
		return (Math.Max(RedClumpLogL, mainLogL + CoreHeliumBrighteningDex) + LowMassAsymptoticRiseDex * upper,
			Math.Max(GiantCoolestK, 4_300 - 900 * upper), "III");
	}

	/// <summary>White dwarf mass on its initial–final relation (Cummings et al. 2018).</summary>
	public static double WhiteDwarfMassSolar(double initialMassSolar)
	{
		// Pieces meet at 2.85 Msun (0.717) and nearly at 3.6 Msun; 0.8 Msun gives 0.553 and 8 Msun
		// gives about 1.327.
		double clipped = Math.Clamp(initialMassSolar, 0.8, WhiteDwarfProgenitorMaximumSolar);
		if (clipped < 2.85)
		{
			return 0.08 * clipped + 0.489;
		}

		if (clipped < 3.6)
		{
			return 0.187 * clipped + 0.184;
		}

		return 0.107 * clipped + 0.471;
	}

	/// <summary>
	/// Mestel cooling: log L = log M_WD + 1.4 log(8.8 Myr / cooling age), with log L
	/// capped at 1.
	/// </summary>
	public static double WhiteDwarfLogLuminosity(double initialMassSolar, double ageMyr)
	{
		// Cooling age is the cluster age minus the progenitor's total lifetime, floored at 0.05
		// Myr.
		double progenitorLifetimeMyr = LogLogAt(LifetimeMass, LifetimeMyr, initialMassSolar);
		double coolingMyr = Math.Max(ageMyr - progenitorLifetimeMyr, WhiteDwarfYoungestCoolingMyr);
		// Example: a 0.6 Msun dwarf cooled 880 Myr gives -0.22 - 2.8 ≈ -3.02. At the 0.05 Myr
		// floor the formula exceeds 1, so the cap decides.
		return Math.Min(
			DeterministicMath.Log10(WhiteDwarfMassSolar(initialMassSolar)) + 1.4 * DeterministicMath.Log10(MestelTimescaleMyr / coolingMyr),
			WhiteDwarfBrightestLogL
		);
	}

	private static double WhiteDwarfTemperatureK(double initialMassSolar, double ageMyr)
	{
		double massSolar = WhiteDwarfMassSolar(initialMassSolar);
		double logLuminosity = WhiteDwarfLogLuminosity(initialMassSolar, ageMyr);
		double radius = StellarPopulation.WhiteDwarfRadius(massSolar);
		// Stefan-Boltzmann in solar units: Teff = 5772·(L/R²)^0.25.
		return 5772.0 * DeterministicMath.Pow(DeterministicMath.Pow(10, logLuminosity) / (radius * radius), 0.25);
	}

	/// <summary>Luminosity of a star that has not yet ended, at its age.</summary>
	internal static double LivingLogLuminosity(double initialMassSolar, double ageMyr)
	{
		// Same classification as Draw, so bin luminosities agree with the components drawn later.
		if (initialMassSolar < TurnoffMassSolar(ageMyr))
		{
			return MainSequenceLogLuminosity(initialMassSolar);
		}

		if (initialMassSolar < SupergiantMinimumMassSolar)
		{
			// Detail 0.5 makes the clump spread zero, giving the centre of the drawn temperature
			// range.
			return GiantState(initialMassSolar, ageMyr, 0.5).LogLuminosity;
		}

		return initialMassSolar >= RedSupergiantMaximumMassSolar
			? MainSequenceLogLuminosity(initialMassSolar)
			: RedSupergiantLogLuminosity(initialMassSolar);
	}

	/// <summary>The bins in brightness order for this age, cached.</summary>
	internal static Ranking RankingFor(double ageMyr)
	{
		// Checked under the lock, built outside it, then checked again. Concurrent callers may
		// build the same ranking; the first one stored is returned to all.
		lock (RankingGate)
		{
			if (Rankings.TryGetValue(ageMyr, out var cached))
			{
				return cached;
			}
		}

		var built = BuildRanking(ageMyr);
		lock (RankingGate)
		{
			if (Rankings.TryGetValue(ageMyr, out var cached))
			{
				return cached;
			}

			if (Rankings.Count >= RankingCacheLimit)
			{
				Rankings.Clear();
			}

			Rankings[ageMyr] = built;
			return built;
		}
	}

	private static Ranking BuildRanking(double ageMyr)
	{
		// Capped at 300 Msun because the death mass is infinite for the youngest ages.
		double deathMass = Math.Min(DeathMassSolar(ageMyr), UpperMassSolar);
		double turnoff = Math.Min(TurnoffMassSolar(ageMyr), deathMass);
		double remnantFloor = Math.Min(WhiteDwarfProgenitorMaximumSolar, UpperMassSolar);

		// When turnoff and death mass coincide, for instance both capped at 300, there is no
		// evolved range.
		int living = turnoff < deathMass ? EvolvedBins : 0;
		// White dwarf bins exist only once stars below 8 Msun have died. Example at 100 Myr: bins
		// span 0.01 to 4.75, 4.75 to 5.16 and 5.16 to 8 Msun.
		int remnants = deathMass < remnantFloor ? WhiteDwarfBins : 0;
		int total = MainSequenceBins + living + remnants;
		var logL = new double[total];
		var low = new double[total];
		var high = new double[total];
		var white = new bool[total];
		int n = 0;

		void AddRange(double from, double to, int bins, bool whiteDwarf)
		{
			for (var chunk = 0; chunk < bins; chunk++)
			{
				// Edges are log-spaced; the median is their geometric mean, and low[n] ≥ high[n]
				// because ShareAbove falls with mass.
				double lo = from * DeterministicMath.Pow(to / from, (double)chunk / bins);
				double hi = from * DeterministicMath.Pow(to / from, (double)(chunk + 1) / bins);
				double median = Math.Sqrt(lo * hi);
				low[n] = ShareAbove(lo);
				high[n] = ShareAbove(hi);
				white[n] = whiteDwarf;
				logL[n] = whiteDwarf
					? WhiteDwarfLogLuminosity(median, ageMyr)
					: LivingLogLuminosity(median, ageMyr);

				n += 1;
			}
		}

		AddRange(LowestMassSolar, turnoff, MainSequenceBins, false);
		if (living > 0)
		{
			AddRange(turnoff, deathMass, living, false);
		}

		if (remnants > 0)
		{
			AddRange(deathMass, remnantFloor, remnants, true);
		}

		// Brightest first; the bin's own index keeps luminosity ties in mass order.
		var order = new int[total];
		var key = new double[total];
		for (int i = 0; i < total; i += 1)
		{
			order[i] = i;
			key[i] = -logL[i] - i * 1e-12;
		}

		// Sorting the keys ascending reorders the bin indices with them, brightest first.
		Array.Sort(key, order);

		var cumulative = new double[total];
		var shareAboveHigh = new double[total];
		var shareAboveLow = new double[total];
		var whiteDwarf = new bool[total];
		double running = 0;
		// The running sum ends at the share of all binned objects, which is below 1 once dead
		// stars above 8 Msun are left out.
		for (int slot = 0; slot < total; slot += 1)
		{
			int source = order[slot];
			running += low[source] - high[source];
			cumulative[slot] = running;
			shareAboveHigh[slot] = high[source];
			shareAboveLow[slot] = low[source];
			whiteDwarf[slot] = white[source];
		}

		return new Ranking(cumulative, shareAboveHigh, shareAboveLow, whiteDwarf);
	}

	/// <summary>Exponential between two values, clamped to the segment.</summary>
	private static double LogLerp(double from, double to, double t) =>
		DeterministicMath.Exp(DeterministicMath.Log(from) + (DeterministicMath.Log(to) - DeterministicMath.Log(from)) * Math.Clamp(t, 0, 1));

	private static string OStarType(double temperature)
	{
		// Strict comparison keeps the earlier, hotter subtype on a tie; 50000 K maps to O3V.
		int best = 0;
		for (int i = 1; i < OSubtypeTemperature.Length; i += 1)
		{
			if (Math.Abs(OSubtypeTemperature[i] - temperature) < Math.Abs(OSubtypeTemperature[best] - temperature))
			{
				best = i;
			}
		}

		return OSubtype[best];
	}

	private static StellarPopulationComponent DwarfComponent(double mass, double temperature)
	{
		// This 0.075 Msun cut is separate from the 0.08 Msun edge of the mass function.
		if (mass < 0.075)
		{
			return StellarPopulationComponent.BrownDwarf;
		}

		return temperature switch
		{
			>= 10_400 => StellarPopulationComponent.HotMainSequence,
			>= 7_300 => StellarPopulationComponent.A,
			>= 5_950 => StellarPopulationComponent.F,
			>= 5_280 => StellarPopulationComponent.G,
			>= 3_880 => StellarPopulationComponent.K,
			_ => StellarPopulationComponent.M,
		};
	}

	private static MainSequenceRelation BuildRelation()
	{
		var dwarf = DwarfSequence.Default;
		// The hottest dwarf's point comes first, so LightestMass is that dwarf's mass and the
		// O-star relation continues from the dwarf sequence.
		var hottest = dwarf.Hottest;
		int n = OStarMass.Length + 1;
		var mass = new double[n];
		var logL = new double[n];
		var temperature = new double[n];

		mass[0] = hottest.Mass;
		logL[0] = hottest.LogLuminosity;
		temperature[0] = hottest.Temperature;
		Array.Copy(OStarMass, 0, mass, 1, OStarMass.Length);
		Array.Copy(OStarLogL, 0, logL, 1, OStarLogL.Length);
		Array.Copy(OStarTemperature, 0, temperature, 1, OStarTemperature.Length);
		return new MainSequenceRelation { Mass = mass, LogL = logL, Temperature = temperature };
	}

	/// <summary>
	/// Interpolates values linearly in log mass, returning the end values outside the grid.
	/// </summary>
	private static double LogLinear(double[] masses, double[] values, double mass)
	{
		if (mass <= masses[0])
		{
			return values[0];
		}

		for (int i = 1; i < masses.Length; i += 1)
		{
			if (!(mass > masses[i]))
			{
				double t = (DeterministicMath.Log(mass) - DeterministicMath.Log(masses[i - 1])) /
				           (DeterministicMath.Log(masses[i]) - DeterministicMath.Log(masses[i - 1]));
				return values[i - 1] + t * (values[i] - values[i - 1]);
			}
		}

		return values[^1];
	}

	/// <summary>Ages run logarithmically along the table, so interpolate there rather than linearly.</summary>
	private static double LogLogAt(double[] masses, double[] values, double mass)
	{
		// Like LogLinear but interpolates the log of the value; masses outside the grid take the
		// end rows.
		if (mass <= masses[0])
		{
			return values[0];
		}

		for (int i = 1; i < masses.Length; i += 1)
		{
			if (!(mass > masses[i]))
			{
				double t = (DeterministicMath.Log(mass) - DeterministicMath.Log(masses[i - 1])) /
				           (DeterministicMath.Log(masses[i]) - DeterministicMath.Log(masses[i - 1]));
				return DeterministicMath.Exp(DeterministicMath.Log(values[i - 1]) +
				                             t * (DeterministicMath.Log(values[i]) - DeterministicMath.Log(values[i - 1])));
			}
		}

		return values[^1];
	}

	/// <summary>
	/// Fractional part in [0, 1); multiplying detail by different factors gives separate offsets,
	/// e.g. detail 0.3 gives 0.1 for ·7 and 0.5 for ·5.
	/// </summary>
	private static double Fraction(double value) => value - Math.Floor(value);

	/// <summary>The main sequence from the hottest dwarf up through the O stars.</summary>
	private sealed class MainSequenceRelation
	{
		public double LightestMass => Mass[0];
		public required double[] Mass { get; init; }
		public required double[] LogL { get; init; }
		public required double[] Temperature { get; init; }
	}

	/// <summary>
	/// Built once per age by BuildRanking and read-only afterwards, so MassAt can run concurrently
	/// without the lock.
	/// </summary>
	internal sealed class Ranking
	{
		// The bins in brightness order, each with its share of the population, and
		// the running sum of those shares so a quantile reads straight off.
		private readonly double[] _cumulative;
		/// <summary>
		/// Per slot, the ShareAbove values at the bin's heavy and light edges; their difference is
		/// the bin's share.
		/// </summary>
		private readonly double[] _shareAboveHigh;
		private readonly double[] _shareAboveLow;
		private readonly bool[] _whiteDwarf;

		public Ranking(double[] cumulative, double[] shareAboveHigh, double[] shareAboveLow,
			bool[] whiteDwarf)
		{
			_cumulative = cumulative;
			_shareAboveHigh = shareAboveHigh;
			_shareAboveLow = shareAboveLow;
			_whiteDwarf = whiteDwarf;
		}

		public double MassAt(double quantile, out bool whiteDwarf)
		{
			double[] cumulative = _cumulative;
			double total = cumulative[^1];
			// The target is scaled to the total, so quantile 1 reaches the last slot even when the
			// binned share is below 1.
			double target = Math.Clamp(quantile, 0, 1) * total;
			int lo = 0;
			int hi = _cumulative.Length - 1;
			// Binary search for the first slot whose running sum reaches the target; target 0
			// gives slot 0, the brightest bin.
			while (lo < hi)
			{
				int mid = (lo + hi) >> 1;
				if (_cumulative[mid] < target)
				{
					lo = mid + 1;
				}
				else
				{
					hi = mid;
				}
			}

			int slot = lo;
			double share = _shareAboveLow[slot] - _shareAboveHigh[slot];
			double below = _cumulative[slot] - share;
			// A bin with zero share maps to its starting edge.
			double within = share > 0 ? Math.Clamp((target - below) / share, 0, 1) : 0;
			whiteDwarf = _whiteDwarf[slot];
			// Living bins are read from their heavy end, remnant bins from their light end.
			if (!whiteDwarf)
			{
				// Within 0 gives the bin's heaviest mass.
				return MassWithShareAbove(_shareAboveHigh[slot] + within * share);
			}

			// Within 0 gives the lightest progenitor, which lived longest and so has cooled least.
			return MassWithShareAbove(_shareAboveLow[slot] - within * share);
		}
	}
}
