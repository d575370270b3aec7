using System;
using System.IO;
using System.Text.Json.Nodes;
using GarleZa.Core.Maths;

namespace GarleZa.Core.Galaxy;

/// <summary>
/// Fills in a galaxy's visual parameters: a typical look sampled from its morphology, hand-set
/// overrides from an imported JSON record, and estimates of its stellar and black hole masses.
/// </summary>
/// <remarks>
/// Hubble stage runs the de Vaucouleurs T-type axis: -5 ellipticals, -2..0 S0, 1-9 spirals
/// Sa..Sm, 10 Irregular. Arms, pitch, and dust follow the stage.
/// </remarks>
public static class GalaxyAppearance
{
	private const double Degrees = Math.PI / 180d;

	// Look-sampling stream salt, so a galaxy's appearance doesn't mirror its stars.
	private const ulong LookSalt = 0x3C6EF372FE94F82BUL;

	// Classical bulges follow a power law in host mass: M_BH = 4.9e8 * (M*/1e11)^1.17.
	private const double ReferenceStellarMass = 6.0e10;
	private const double ReferenceRadiusLightYears = 52_850;
	private const double MassRadiusExponent = 2.5;           // M* ~ R^2.3-2.6
	private const double MaximumStellarMass = 2.0e12;
	private const double ClassicalBlackHoleAt1e11 = 4.9e8;   // M_BH at M* = 1e11, Msun
	private const double ClassicalBlackHoleExponent = 1.17;
	private const double PseudoBulgeBlackHoleShare = 1e-3;
	private const double MaximumBlackHoleSolarMasses = 4.0e10;
	private const double MinimumHostStellarMass = 1.0e9;
	private const double MinimumDwarfEllipticalHostMass = 3.0e9;
	private const double MinimumPseudoBulgeShare = 0.02;

	public static GalaxyDef WithTypicalLook(GalaxyDef galaxy)
	{
		// Every Unit() call advances this seed, and object initializers run in written order.
		// Adding, removing or reordering a draw in any branch therefore changes every later value
		// for every existing galaxy.
		var seed = galaxy.Seed ^ LookSalt;
		double Unit() => GenMath.Unit(seed = GalaxyStarField.Next(seed));

		switch (galaxy.Morphology)
		{
			case GalaxyMorphology.Spiral:
			case GalaxyMorphology.BarredSpiral:
				{
					var stage = 1d + 6d * Unit(); // Sa..Sd
					var armDraw = Unit();
					// The thresholds fall as the stage rises, so late spirals lean flocculent. At
					// stage 1, grand design needs a draw below 0.27 and multi-arm below 0.69. At
					// stage 7 these are 0.09 and 0.51.
					var arms = armDraw < 0.3 - 0.03 * stage ? GalaxyArmStyle.GrandDesign
						: armDraw < 0.72 - 0.03 * stage ? GalaxyArmStyle.MultiArm
						: GalaxyArmStyle.Flocculent;
					var barred = galaxy.Morphology == GalaxyMorphology.BarredSpiral;
					// The bar weakens with the stage. At stage 1 it tops out near 0.367, at stage
					// 7 near 0.265.
					var bar = barred ? 0.18 + 0.17 * Unit() * (1.2 - stage / 10) : 0;
					// Multi-arm gives 3 or 4 arms and flocculent gives 6 to 9, since Unit() stays
					// below 1. The pitch is floored at 4 degrees. At stage 3 it centres on 15.6
					// degrees, give or take 6.
					return galaxy with
					{
						HubbleStage = stage,
						ArmStyle = arms,
						ArmCount = arms == GalaxyArmStyle.GrandDesign ? 2
							: arms == GalaxyArmStyle.MultiArm ? 3 + (int) (Unit() * 2)
							: 6 + (int) (Unit() * 4),
						ArmPitchRadians = Math.Max(4, 6 + 3.2 * stage + 12 * (Unit() - 0.5)) * Degrees,
						ArmWinding = Unit() < 0.5 ? 1 : -1, // S or Z; both occur
						ArmPhaseRadians = Unit() * 2 * Math.PI,
						ArmContrast = arms == GalaxyArmStyle.GrandDesign ? 0.7 + 0.15 * Unit()
							: arms == GalaxyArmStyle.MultiArm ? 0.55 + 0.15 * Unit()
							: 0.45 + 0.15 * Unit(),
						Dust = 0.3 + 0.45 * Unit(),
						StarFormation = Math.Clamp(0.25 + 0.09 * stage + 0.2 * (Unit() - 0.5), 0.1, 1.0),
						BulgeWeight = Math.Clamp(0.72 - 0.1 * stage, 0.04, 0.7),
						BulgeAxisRatio = 0.65 + 0.3 * Unit(),
						BarFraction = bar,
						BarAngleRadians = Unit() * Math.PI,
						// Inner ring just outside the bar; only early-to-mid stages keep one.
						InnerRingFraction = Unit() < (barred ? 0.35 : 0.15) && stage < 5 ? (barred ? bar * 1.05 : 0.2 + 0.1 * Unit()) : 0
					};
				}
			case GalaxyMorphology.Lenticular:
				// Early to middling S0, armless, with an occasional dust lane.
				return galaxy with
				{
					HubbleStage = -2 + 2 * Unit(),
					ArmCount = 0,
					Dust = Unit() < 0.25 ? 0.3 + 0.4 * Unit() : 0.05,
					StarFormation = 0.05,
					BulgeWeight = 0.7 + 0.2 * Unit(),
					BulgeAxisRatio = 0.6 + 0.35 * Unit()
				};
			case GalaxyMorphology.Elliptical:
				// Mostly structureless, occasionally a dust lane (dust is rare, old stars).
				return galaxy with
				{
					HubbleStage = -5,
					ArmCount = 0,
					Dust = Unit() < 0.06 ? 0.3 + 0.4 * Unit() : 0,
					StarFormation = MinimumPseudoBulgeShare
				};
			case GalaxyMorphology.DwarfElliptical:
			case GalaxyMorphology.DwarfSpheroidal:
				// These branches draw nothing, so they leave no trace on the seed stream.
				return galaxy with { HubbleStage = -5, ArmCount = 0, Dust = 0, StarFormation = 0 };
			case GalaxyMorphology.Irregular:
			case GalaxyMorphology.DwarfIrregular:
				{
					var dwarf = galaxy.Morphology == GalaxyMorphology.DwarfIrregular;
					return galaxy with
					{
						HubbleStage = 10,
						ArmCount = 0,
						ArmWinding = Unit() < 0.5 ? 1 : -1,
						Dust = dwarf ? 0.1 : 0.2 + 0.2 * Unit(),
						StarFormation = dwarf ? 0.6 + 0.3 * Unit() : 0.8 + 0.2 * Unit(),
						BarFraction = Unit() < 0.3 ? 0.15 + 0.1 * Unit() : 0,
						BarAngleRadians = Unit() * Math.PI
					};
				}
			case GalaxyMorphology.Ring:
				return galaxy with { HubbleStage = 3, ArmCount = 0, Dust = 0.2, StarFormation = 0.8, BulgeWeight = 0.5 };
			// Other morphologies keep whatever values they already carry.
			default:
				return galaxy;
		}
	}

	/// <summary>An imported file's hand-chosen values, held over the galaxy's own typical look.</summary>
	public static GalaxyDef WithOverrides(GalaxyDef galaxy, JsonObject appearance)
	{
		if (appearance is null) return galaxy;

		// A missing key or a JSON null reads as "not set" and keeps the current value.
		double? Parameter(string key) => appearance[key]?.GetValue<double>();

		// Precedence runs type string, then "stage", then "arms", then the individual keys. Each
		// later source overwrites the earlier ones.
		if (appearance["type"]?.GetValue<string>() is { } hubbleType)
		{
			var (stage, bar, ring) = ParseHubbleType(hubbleType);
			// A ring keeps an existing ring size if there is one. Otherwise it goes just outside a
			// known bar, else to 0.25. With no ring and a known bar, any ring is cleared.
			galaxy = galaxy with
			{
				HubbleStage = stage,
				// A bar of -1 means the type says nothing of one, so the current bar stays.
				BarFraction = bar >= 0 ? bar : galaxy.BarFraction,
				InnerRingFraction = ring
					? galaxy.InnerRingFraction > 0 ? galaxy.InnerRingFraction : bar > 0 ? bar * 1.05 : 0.25
					: bar >= 0 ? 0 : galaxy.InnerRingFraction,
				// Hubble stage drives the bulge and star formation, so a made-up early spiral bulges and a made-up late one doesn't.
				BulgeWeight = stage >= -3 ? Math.Clamp(0.72 - 0.1 * stage, 0.03, 0.9) : galaxy.BulgeWeight,
				StarFormation = stage >= -3 ? Math.Clamp(0.25 + 0.09 * stage, 0.05, 1.0) : galaxy.StarFormation,
			};
		}
		if (Parameter("stage") is { } t)
		{
			// For stages of -3 and above, the bulge runs from 0.9 at stage -2 down to 0.03 by
			// stage 8. Ellipticals at -5 keep their bulge and star formation.
			var stage = Math.Clamp(t, -5, 10);
			galaxy = galaxy with
			{
				HubbleStage = stage,
				BulgeWeight = stage >= -3 ? Math.Clamp(0.72 - 0.1 * stage, 0.03, 0.9) : galaxy.BulgeWeight,
				StarFormation = stage >= -3 ? Math.Clamp(0.25 + 0.09 * stage, 0.05, 1.0) : galaxy.StarFormation,
				ArmPitchRadians = stage >= 0 ? (6 + 3.2 * stage) * Degrees : galaxy.ArmPitchRadians
			};
		}

		if (appearance["arms"]?.GetValue<string>() is { } arms)
		{
			var style = arms switch
			{
				"grand-design" => GalaxyArmStyle.GrandDesign,
				"multi-arm" => GalaxyArmStyle.MultiArm,
				"flocculent" => GalaxyArmStyle.Flocculent,
				_ => throw new InvalidDataException($"Galaxy '{galaxy.Id}' has an unknown arm style '{arms}'.")
			};
			galaxy = galaxy with
			{
				ArmStyle = style,
				// A literature structure takes the number of arms that structure is defined by; the count only rounds out what it says.
				ArmCount = style == GalaxyArmStyle.GrandDesign ? 2 : style == GalaxyArmStyle.MultiArm ? Math.Max(galaxy.ArmCount, 3) : Math.Max(galaxy.ArmCount, 6)
			};
		}

		// The (int?) cast truncates, so an armCount of 2.7 becomes 2.
		return galaxy with
		{
			ArmCount = (int?) Parameter("armCount") ?? galaxy.ArmCount,
			ArmPitchRadians = Parameter("pitchDeg") is { } phi ? phi * Degrees : galaxy.ArmPitchRadians,
			ArmContrast = Parameter("armContrast") ?? galaxy.ArmContrast,
			Dust = Parameter("dust") ?? galaxy.Dust,
			StarFormation = Parameter("starFormation") ?? galaxy.StarFormation,
			BulgeWeight = Parameter("bulge") ?? galaxy.BulgeWeight,
			BulgeAxisRatio = Parameter("bulgeAxisRatio") ?? galaxy.BulgeAxisRatio,
			BulgeRadiusFraction = Parameter("bulgeRadius") ?? galaxy.BulgeRadiusFraction,
			BarFraction = Parameter("bar") ?? galaxy.BarFraction,
			BarAngleRadians = Parameter("barAngleDeg") is { } bPhi ? bPhi * Degrees : galaxy.BarAngleRadians,
			InnerRingFraction = Parameter("innerRing") ?? galaxy.InnerRingFraction,
			JetFraction = Parameter("jet") ?? galaxy.JetFraction,
			JetAngleRadians = Parameter("jetAngleDeg") is { } jPhi ? jPhi * Degrees : galaxy.JetAngleRadians,
			TidalTails = Parameter("tails") ?? galaxy.TidalTails,
			TailCount = (int?) Parameter("tailCount") ?? galaxy.TailCount,
			TailPitchRadians = Parameter("tailPitchDeg") is { } tPhi ? tPhi * Degrees : galaxy.TailPitchRadians,
			TailAngleRadians = Parameter("tailAngleDeg") is { } tAng ? tAng * Degrees : galaxy.TailAngleRadians,
			DustFilaments = Parameter("dustFilaments") ?? galaxy.DustFilaments,
			TailWidth = Parameter("tailWidth") ?? galaxy.TailWidth,
			HiiGlow = Parameter("hiiGlow") ?? galaxy.HiiGlow,
			Ocular = Parameter("ocular") ?? galaxy.Ocular,
			Lopsided = Parameter("lopsided") ?? galaxy.Lopsided,
			Shells = Parameter("shells") ?? galaxy.Shells,
			Outflow = Parameter("outflow") ?? galaxy.Outflow,
			AxisRatio = Parameter("diskAxisRatio") ?? galaxy.AxisRatio
		};
	}

	/// <summary>
	/// A Hubble type string mapped onto <see cref="GalaxyDef.HubbleStage"/>, the bar fraction it
	/// implies (-1 where it says nothing of a bar), and whether it carries the <c>(r)</c> inner
	/// ring variety. Returned in that order.
	/// </summary>
	public static (double Stage, double Bar, bool Ring) ParseHubbleType(string type)
	{
		var text = type.Trim();

		// An outer-ring prefix ("(R)SB(r)b", "(R')SAB(rs)a") is dropped.
		if (text.StartsWith("(R", StringComparison.Ordinal) && text.IndexOf(')') is > 0 and var close)
			text = text[(close + 1)..];

		if (text.Length == 0)
			throw new InvalidDataException($"Empty Hubble type '{type}'.");

		if (text[0] == 'E' || text.StartsWith("cD", StringComparison.Ordinal) || text.StartsWith("cE", StringComparison.Ordinal) || text.StartsWith("dE", StringComparison.Ordinal) || text.StartsWith("dSph", StringComparison.Ordinal))
			return (-5, 0, false);

		// A leading 'I' covers both "Irr" and "Im".
		if (text[0] == 'I' || text.StartsWith("dIrr", StringComparison.Ordinal))
			// -1: the type says nothing of a bar.
			return (10, -1, false);

		if (text[0] != 'S')
			throw new InvalidDataException($"Unknown Hubble type '{type}'.");

		// SA = none, SAB = faint bar, SB = present bar.
		int index;
		double bar;
		// SAB must be tested before SA, because every "SAB" also starts with "SA".
		if (text.StartsWith("SAB", StringComparison.Ordinal))
		{
			bar = 0.18; // no measure for faintness; "AB" sits between the two
			index = 3;
		}
		else if (text.StartsWith("SA", StringComparison.Ordinal))
		{
			index = 2;
			bar = 0;
		}
		else if (text.StartsWith("SB", StringComparison.Ordinal))
		{
			bar = 0.30;
			index = 2;
		}
		else
		{
			// A bare "S" says nothing of a bar.
			bar = -1;
			index = 1;
		}

		var ring = false;
		// Only the exact variety "r" counts as a ring. "(rs)" and "(s)" do not.
		if (index < text.Length && text[index] == '(')
		{
			var end = text.IndexOf(')', index);
			if (end < 0)
				throw new InvalidDataException($"Unclosed variety in Hubble type '{type}'.");

			ring = text[(index + 1)..end] == "r";
			index = end + 1;
		}

		// The stage letters follow ("0", "0/a", "a".."m").
		var cursor = index;
		// Lowercase letters are read greedily. "Sb pec" stops at the space and yields "b", but
		// "Sbpec" yields "bpec" and throws.
		while (cursor < text.Length && (char.IsAsciiLetterLower(text[cursor]) || text[cursor] is '0' or '/'))
			cursor++;

		var stage = text[index..cursor] switch
		{
			"0" or "0/a" => -2.0,
			"a" => 1.0,
			"ab" => 2.0,
			"b" => 3.0,
			"bc" => 4.0,
			"c" => 5.0,
			"cd" => 6.0,
			"d" => 7.0,
			"dm" => 8.0,
			"m" => 9.0,
			_ => throw new InvalidDataException($"Unknown Hubble stage in '{type}'.")
		};

		return (stage, bar, ring);
	}

	/// <summary>Stellar mass from radius, for systems whose source gives no measured mass.</summary>
	public static double EstimatedStellarMass(GalaxyDef galaxy)
	{
		// Doubling the radius multiplies the mass by about 5.66. At 52,850 ly the result is 6e10.
		// The 2e12 cap is reached near 215,000 ly.
		var mass = ReferenceStellarMass * DeterministicMath.Pow(galaxy.RadiusLightYears / ReferenceRadiusLightYears, MassRadiusExponent);
		return Math.Min(mass, MaximumStellarMass);
	}

	/// <summary>
	/// Black hole mass, or null where the host is too small or has no bulge. Ellipticals,
	/// lenticulars and early spirals follow the classical power law in bulge mass; dwarf
	/// ellipticals and later disks hold a fixed share of their bulge mass.
	/// </summary>
	public static double? EstimatedBlackHoleSolarMasses(GalaxyDef galaxy, double? stellarMass = null)
	{
		// A supplied mass is capped too.
		var mass = Math.Min(stellarMass ?? EstimatedStellarMass(galaxy), MaximumStellarMass);

		// Written as a negation so that a NaN mass also returns null.
		if (!(mass >= MinimumHostStellarMass)) return null;
		// Like the dwarf spheroidals, a dwarf elliptical below the floor has nothing black in it.
		if (galaxy.Morphology == GalaxyMorphology.DwarfElliptical && mass < MinimumDwarfEllipticalHostMass) return null;

		// For a spiral with BulgeWeight 0.42, the share is 0.252. A 6e10 galaxy then has a
		// 1.512e10 bulge. At stage 3 that bulge is a pseudo-bulge, giving 1.512e7, which rounds to
		// 1.5e7.
		var (bulgeShare, classical) = galaxy.Morphology switch
		{
			GalaxyMorphology.Elliptical => (1.0, true),
			GalaxyMorphology.DwarfElliptical => (1.0, false),
			GalaxyMorphology.Lenticular => (0.4, true),
			GalaxyMorphology.DwarfSpheroidal or GalaxyMorphology.Irregular or GalaxyMorphology.DwarfIrregular => (0.0, false),
			// Spirals: the bulge's share of the mass, classical only on early stages.
			_ => (Math.Clamp(galaxy.BulgeWeight * 0.6, MinimumPseudoBulgeShare, 0.6), galaxy.HubbleStage < 3)
		};

		if (bulgeShare <= 0) return null;

		var host = mass * bulgeShare;

		// An elliptical of exactly 1e11 gives 4.9e8.
		var estimate = classical
			? ClassicalBlackHoleAt1e11 * DeterministicMath.Pow(host / 1.0e11, ClassicalBlackHoleExponent)
			: host * PseudoBulgeBlackHoleShare;

		return RoundSignificant(Math.Min(estimate, MaximumBlackHoleSolarMasses));
	}

	/// <summary>Two significant figures, because a mass estimate has no final digit to give.</summary>
	private static double RoundSignificant(double value)
	{
		// For 1.512e7 the order is 1e6, so 15.12 rounds to 15. Math.Round rounds halves to even,
		// so 12.5 becomes 12. The value is always positive here.
		var order = DeterministicMath.Pow(10, Math.Floor(DeterministicMath.Log10(value)) - 1);
		return Math.Round(value / order) * order;
	}
}
