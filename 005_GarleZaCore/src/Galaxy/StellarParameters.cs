using GarleZa.Core.Bodies;
using System;
using Stage = GarleZa.Core.Bodies.StarSurface.Stage;

namespace GarleZa.Core.Galaxy;

/// <summary>
/// The parameters of a star: its class, spectral type, surface temperature,
/// size, mass, luminosity and colour.
/// </summary>
public sealed record StellarParameters
{
	/// <summary>
	/// The star's class.
	/// </summary>
	public required StellarClass Class { get; init; }

	/// <summary>
	/// The conventional spectral type: "G2V" for the sun; "F0V", "K5V", "M3V" for
	/// other main-sequence stars; "G8III" for a giant; "DAO" for a white dwarf.
	/// </summary>
	public required string SpectralType { get; init; }

	/// <summary>
	/// Effective surface temperature in kelvin.
	/// </summary>
	public required double TemperatureK { get; init; }

	/// <summary>
	/// Mean radius in solar radii.
	/// </summary>
	public required double RadiusSolar { get; init; }

	/// <summary>
	/// Mass in solar masses.
	/// </summary>
	public required double MassSolar { get; init; }

	/// <summary>
	/// Luminosity in solar luminosities.
	/// </summary>
	public required double LuminositySolar { get; init; }

	/// <summary>
	/// The colour the star burns at, when one is known.
	/// </summary>
	public uint? Color { get; init; } = null;

	/// <summary>
	/// The colour to display the star with: its own colour when it has one,
	/// otherwise a white dwarf's tint, otherwise none.
	/// </summary>
	public uint? DisplayColor =>
		Color ?? (Class == StellarClass.WhiteDwarf
			? StellarColour.WhiteDwarfTintArgb(SpectralType, TemperatureK, MassSolar)
			: null);

	public static StellarParameters Sun { get; } = new()
	{
		Class = StellarClass.MainSequence,
		SpectralType = "G2V",
		TemperatureK = 5772,
		RadiusSolar = 1,
		MassSolar = 1,
		LuminositySolar = 1
	};

	/// <summary>
	/// The radius below which a star is a white dwarf.
	/// </summary>
	private const double WhiteDwarfMaximumRadiusSolar = 0.03;

	/// <summary>
	/// The radius below which a star is a neutron star rather than a white dwarf.
	/// </summary>
	private const double NeutronStarMaximumRadiusSolar = 0.0001;

	/// <summary>
	/// Classifies a star: by mass first, then by radius, then by its spectral type
	/// and evolutionary stage.
	/// </summary>
	public static StellarClass Classify(double massSolar, double radiusSolar, double temperatureK, string? spectralType = null)
	{
		// A star too light to fuse hydrogen is a brown dwarf.
		if (massSolar < 0.075)
		{
			// Mass is tested first, so a light body stays a brown dwarf however small its radius.
			return StellarClass.BrownDwarf;
		}

		// Compact by radius: beneath 0.0001 solar radii a star is a neutron star,
		// beneath 0.03 it is a white dwarf.
		if (radiusSolar < NeutronStarMaximumRadiusSolar)
		{
			return StellarClass.NeutronStar;
		}

		// The neutron bound lies inside the white dwarf bound, so this test must come after the
		// neutron test or no star would ever be a neutron star.
		if (radiusSolar < WhiteDwarfMaximumRadiusSolar)
		{
			return StellarClass.WhiteDwarf;
		}

		// A large star whose spectral type carries an evolved class is a giant.
		if (radiusSolar >= 8 && StellarKindLabel.CarriesEvolvedClass(spectralType))
		{
			return StellarClass.Giant;
		}

		// Otherwise the evolutionary stage read from temperature and radius decides.
		Stage settled = StellarEvolution.StageOf(temperatureK, radiusSolar, null);
		// A star under 8 solar radii whose spectral type carries an evolved class still reaches
		// this stage check.
		if (settled is Stage.Giant or Stage.BrightGiant or Stage.Supergiant)
		{
			return StellarClass.Giant;
		}

		return StellarClass.MainSequence;
	}
}

/// <summary>
/// A star's light as a pure reading of its temperature: the tints that grounds
/// and seas take on under a cool or a hot host star.
/// </summary>
internal static class StellarPalette
{
	// The cool span: full coolness at and below CoolFullK, none at and above CoolStartK.
	private const double CoolFullK = 3000;
	private const double CoolStartK = 5200;

	// The tint a ground is mixed toward under a cool star.
	private const uint DuskyViolet = 0xFF3A2A44u;

	// The hot span: no hotness at and below HotStartK, full hotness at and above HotFullK.
	private const double HotStartK = 6800;
	private const double HotFullK = 10000;
	private const uint BleachedPale = 0xFFE8E6DAu;

	/// <summary>
	/// The fraction mixed toward the violet at full coolness; it scales down linearly with
	/// coolness.
	/// </summary>
	private const double CoolMixMax = 0.4;
	// Under a cool star a ground loses value and saturation before it is mixed.
	private const double CoolValueDrop = 0.22;
	private const double CoolSaturationDrop = 0.12;
	private const double HotMixMax = 0.28;
	// Under a hot star a ground loses saturation and gains value before it is mixed.
	private const double HotSaturationDrop = 0.3;
	private const double HotValueGain = 0.08;

	// The sea's tints and mix strengths at the cool and hot ends.
	private const double SeaCoolMixMax = 0.22;
	private const double SeaHotMixMax = 0.2;
	private const uint SeaCoolTint = 0xFF1B2240u;
	private const uint SeaHotTint = 0xFF7FD7E0u;

	/// <summary>The coolness in 0..1: 1 at/below <see cref="CoolFullK"/>, 0 at
	/// and over <see cref="CoolStartK"/>.</summary>
	internal static double Coolness(double hostK) =>
		Math.Clamp((CoolStartK - hostK) / (CoolStartK - CoolFullK), 0, 1);

	/// <summary>The hotness slope, 0..1: 0 at and under <see cref="HotStartK"/>, 1 at
	/// and over <see cref="HotFullK"/> - the same shape as
	/// <see cref="Coolness(double)"/>, on the grade's own kelvin span.</summary>
	internal static double Hotness(double hostK) =>
		Math.Clamp((hostK - HotStartK) / (HotFullK - HotStartK), 0, 1);

	/// <summary>A ground's colour at its host star's temperature: cooler stars
	/// give a darker, dusky-violet tinted ground, hotter stars a brighter,
	/// bleached one. The alpha of the input is kept.</summary>
	internal static uint Ground(uint argb, double hostK)
	{
		// At 4100 K coolness is (5200 - 4100) / 2200 = 0.5, a mix of 0.4 * 0.5 = 0.2 toward the
		// violet; at 8400 K hotness is 0.5 and the pale mix is 0.14.
		double cool = Coolness(hostK), hot = Hotness(hostK);
		// Between 5200 K and 6800 K both slopes are 0 and the ground keeps its colour unchanged.
		if (cool <= 0 && hot <= 0)
		{
			return argb;
		}

		(double h, double s, double v) = GeneratedColour.ToHsv(argb);
		// Taken before argb is overwritten by the mix below.
		uint keptAlpha = argb & 0xFF000000u;
		// Coolness is above 0 only under 5200 K and hotness only over 6800 K, so the two never
		// both apply and this else branch is the hot case.
		if (cool > 0)
		{
			argb = GeneratedColour.Mix(
				GeneratedColour.Hsv(h, s * (1 - (CoolSaturationDrop * cool)), v * (1 - (CoolValueDrop * cool)), 255),
				DuskyViolet,
				CoolMixMax * cool);
		}
		else
		{
			// The bleach raises value too, bounded at 1.
			argb = GeneratedColour.Mix(
				GeneratedColour.Hsv(h, s * (1 - (HotSaturationDrop * hot)), Math.Min(1, v + (HotValueGain * hot)), 255),
				BleachedPale,
				HotMixMax * hot);
		}

		// The ground is rebuilt at alpha 255 and mixed with opaque tints, so the input's alpha is
		// put back here.
		return (argb & 0x00FFFFFFu) | keptAlpha;
	}

	/// <summary>The liquid mantle's colour at its sun's temperature: a dark blue
	/// tint for the cold end, a pale cyan tint for the hot end.</summary>
	internal static uint Sea(uint argb, double hostK)
	{
		double cool = Coolness(hostK), hot = Hotness(hostK);
		// As with grounds, only one of the two tints can apply, and 5200 K to 6800 K leaves the
		// sea unchanged.
		if (cool > 0)
		{
			return GeneratedColour.Mix(argb, SeaCoolTint, SeaCoolMixMax * cool);
		}

		return hot > 0 ? GeneratedColour.Mix(argb, SeaHotTint, SeaHotMixMax * hot) : argb;
	}
}
