/*
 * Works out equilibrium temperatures from stellar luminosity and orbit, then maps size, density,
 * gas content, temperature, ice, atmosphere and habitable-zone position to a PlanetArchetype
 * through an ordered decision tree. The CanBe predicates test eligibility windows for rarer worlds
 * on the same temperature and radius inputs. IsGasRich recognises exactly the archetypes that
 * Classify returns on its gas-rich branch.
 */
using GarleZa.Core.Maths;

namespace GarleZa.Core.Galaxy;

/// <summary>
/// Derives a generated planet's character from state the system generator has already decided:
/// its size, bulk density, the star's light and where it orbits relative to the habitable zone.
/// </summary>
public static class PlanetClassifier
{
	/// <summary>Bond albedo assumed for equilibrium temperatures: 0.3.</summary>
	public const double BondAlbedo = 0.30;

	/// <summary>
	/// Zero-albedo blackbody equilibrium at one AU around one L☉, in kelvin.
	/// </summary>
	private const double BlackbodyAtOneAuK = 278.6;

	/// <summary>
	/// Classify compares lower bounds with &gt;= and upper bounds with &lt;, so a temperature
	/// exactly on a threshold belongs to the warmer class.
	/// </summary>
	public const double LavaMinimumK = 900;
	public const double HotRockMinimumK = 380;
	public const double GreenhouseMinimumK = 300;
	public const double TemperateMinimumK = 200;
	/// <summary>The lower inclusive bound of the liquid-water band.</summary>
	public const double OceanMinimumK = 200;
	public const double DeepFrozenMaximumK = 130;

	public const double SmallWorldMaximumEarthRadii = 0.5;
	public const double OceanWorldMinimumEarthRadii = 0.7;
	public const double TemperateMinimumEarthRadii = 0.6;

	/// <summary>An ocean world must be clearly more water than rock: under 85% of the rocky density for its size.</summary>
	public const double OceanWorldMaximumDensityShare = 0.85;
	public const double GreenhouseMinimumEarthRadii = 0.8;
	public const double SuperEarthMinimumEarthRadii = 1.25;

	public const double GiantMinimumEarthRadii = 6;
	public const double HotJupiterMinimumK = 1_000;
	public const double PuffyMinimumK = 600;
	public const double PuffyMaximumDensity = 800;
	public const double ColdGiantMaximumK = 95;
	public const double MethaneMaximumK = 150;

	public const double IronCoreMinimumComposition = 1.3;
	public const double IronCoreMaximumComposition = 1.6;
	public const double MaximumRareDensity = 8_500;
	public const double IronCoreMaximumEarthRadii = 1.1;
	public const double IronCoreMinimumK = 350;

	public const double ChthonianMinimumEarthRadii = 1.5;
	public const double ChthonianMaximumEarthRadii = 2.4;
	public const double ChthonianMinimumK = 1_000;

	/// <summary>
	/// Carbon worlds span 130 K up to, but not including, the 900 K lava line, and 0.4 to 1.8 Earth
	/// radii inclusive.
	/// </summary>
	public static bool CanBeCarbonWorld(double equilibriumK, double earthRadii) =>
		equilibriumK < LavaMinimumK && equilibriumK >= DeepFrozenMaximumK &&
			earthRadii >= 0.4 && earthRadii <= 1.8;

	public static bool CanBeIronWorld(double equilibriumK, double earthRadii) =>
		equilibriumK >= IronCoreMinimumK && equilibriumK < LavaMinimumK && earthRadii <= IronCoreMaximumEarthRadii;

	/// <summary>
	/// Matches exactly the inputs for which Classify returns HotJupiter.
	/// </summary>
	public static bool CanBeChthonian(bool gasRich, double earthRadii, double equilibriumK) =>
		gasRich && earthRadii >= GiantMinimumEarthRadii && equilibriumK >= ChthonianMinimumK;

	/// <summary>
	/// Equilibrium temperature for the fixed Bond albedo, L^0.25 d^-0.5 scaled from the 278.6 K blackbody at one AU.
	/// </summary>
	public static double EquilibriumTemperatureK(double luminositySolar, double orbitAu)
	{
		// Nonpositive or NaN inputs give 0, because NaN fails the > 0 test.
		if (!(luminositySolar > 0) || !(orbitAu > 0))
			return 0;
		// 0.7 is 1 − BondAlbedo, so one solar luminosity at 1 AU gives 278.6 × 0.9147 ≈ 254.8 K. L
		// = 0.04 at 0.2 AU gives the same, since L^0.25 and √d are both about 0.447.
		return BlackbodyAtOneAuK * DeterministicMath.Pow(0.7, 0.25) * DeterministicMath.Pow(luminositySolar, 0.25) / Math.Sqrt(orbitAu);
	}

	/// <summary>
	/// Branch order decides overlaps: gas content first, then lava, then icy bodies below 380 K,
	/// then airless and small bodies, then the habitable band, and only then size and heat. A rocky
	/// world of 2 Earth radii at 1000 K is a LavaWorld, never a SuperEarth.
	/// </summary>
	public static PlanetArchetype Classify(double radiusMetres, double bulkDensity, bool gasRich, double equilibriumK, bool icy, bool holdsAir, HabitableZone.OrbitPlace zone)
	{
		var earthRadii = radiusMetres / 6.371e6;
		var hot = equilibriumK;

		if (gasRich)
		{
			if (earthRadii >= GiantMinimumEarthRadii)
			{
				if (hot >= HotJupiterMinimumK)
					return PlanetArchetype.HotJupiter;
				if (bulkDensity < PuffyMaximumDensity && hot >= PuffyMinimumK)
					return PlanetArchetype.PuffySaturn;
				return hot >= ColdGiantMaximumK ? PlanetArchetype.WarmGiant : PlanetArchetype.ColdGiant;
			}
			return hot < MethaneMaximumK ? PlanetArchetype.IceGiant : PlanetArchetype.MiniNeptune;
		}

		if (hot >= LavaMinimumK)
			return PlanetArchetype.LavaWorld;

		// Icy bodies reach ocean, greenhouse or desert only with air and at least 200 K. In any
		// zone other than Within or Inside they stay IceWorld below 380 K.
		if (icy && hot < HotRockMinimumK)
		{
			if (hot < OceanMinimumK || !holdsAir)
				return PlanetArchetype.IceWorld;
			if (zone == HabitableZone.OrbitPlace.Within)
				return PlanetArchetype.OceanWorld;
			return zone == HabitableZone.OrbitPlace.Inside
				? (earthRadii >= GreenhouseMinimumEarthRadii ? PlanetArchetype.Greenhouse : PlanetArchetype.Desert)
				: PlanetArchetype.IceWorld;
		}

		if (!holdsAir)
		{
			if (hot >= HotRockMinimumK)
				return PlanetArchetype.HotRock;
			return hot < DeepFrozenMaximumK ? PlanetArchetype.IceWorld : PlanetArchetype.Desert;
		}

		if (earthRadii < SmallWorldMaximumEarthRadii)
		{
			if (hot >= HotRockMinimumK)
				return PlanetArchetype.HotRock;
			return hot < DeepFrozenMaximumK ? PlanetArchetype.IceWorld : PlanetArchetype.Desert;
		}

		// In the liquid-water band inside the zone, an ocean world needs at least 0.7 Earth radii
		// and a density under 85% of the rocky density for its radius. At one Earth radius that
		// cut is 0.85 × 5500 = 4675 kg/m³.
		if (zone == HabitableZone.OrbitPlace.Within && hot >= OceanMinimumK && hot < GreenhouseMinimumK)
		{
			if (earthRadii < TemperateMinimumEarthRadii)
				return PlanetArchetype.Desert;
			return bulkDensity < OceanWorldMaximumDensityShare * PlanetArchitecture.RockyDensity(radiusMetres) && earthRadii >= OceanWorldMinimumEarthRadii
				? PlanetArchetype.OceanWorld
				: PlanetArchetype.Temperate;
		}

		// Any planet reaching this point at 1.25 Earth radii or more is a SuperEarth, whether it
		// sits at 800 K or 50 K.
		if (earthRadii >= SuperEarthMinimumEarthRadii)
			return PlanetArchetype.SuperEarth;
		if (hot >= HotRockMinimumK)
			return PlanetArchetype.HotRock;
		if (hot >= GreenhouseMinimumK || (zone == HabitableZone.OrbitPlace.Inside && hot >= OceanMinimumK))
			return earthRadii >= GreenhouseMinimumEarthRadii ? PlanetArchetype.Greenhouse : PlanetArchetype.Desert;
		return hot < DeepFrozenMaximumK ? PlanetArchetype.IceWorld : PlanetArchetype.Desert;
	}

	/// <summary>
	/// Every value Classify returns on its gas-rich branch is listed here, and none of its other
	/// returns is, so IsGasRich(Classify(...)) equals the gasRich argument.
	/// </summary>
	public static bool IsGasRich(PlanetArchetype archetype) =>
		archetype is PlanetArchetype.IceGiant or PlanetArchetype.MiniNeptune or PlanetArchetype.WarmGiant
			or PlanetArchetype.ColdGiant or PlanetArchetype.PuffySaturn or PlanetArchetype.HotJupiter;
}
