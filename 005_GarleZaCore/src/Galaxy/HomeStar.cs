using GarleZa.Core.Bodies;

namespace GarleZa.Core.Galaxy;

/// <summary>The loaded system's star, as viewed from a neighbouring one.</summary>
public static class HomeStar
{
	/// <summary>
	/// The single star of a system, found at the top of its hierarchy. A star
	/// seen from another system is a point with a position, and this is its
	/// description. Null when the system has no root or more than one.
	/// </summary>
	public static StellarParameters Of(IReadOnlyCollection<BodyDef> bodies)
	{
		// Only a body without a parent counts as a root. The loop stops at the second root, so a
		// system with several roots yields null rather than its first.
		ArgumentNullException.ThrowIfNull(bodies);

		BodyDef? sole = null;
		foreach (var body in bodies)
		{
			if (body.ParentId != null)
				continue;
			if (sole != null)
				return null!;
			sole = body;
		}

		// A circumbinary system marks the pair, never either star; the point
		// seen from afar is its primary.
		if (sole?.Binary is { } marker)
			foreach (var body in bodies)
				if (body.Id == marker.PrimaryId)
					sole = body;

		// A black hole is no star, so it gets fixed parameters of its own.
		if (sole?.BlackHole is { } hole)
		{
			const double TemperatureK = 4200d;
			const double SunRadiusMetres = 6.9634e8;
			// The radius is the event horizon expressed in solar radii, so a heavier hole draws
			// larger.
			return new StellarParameters
			{
				Class = StellarClass.BlackHole,
				SpectralType = "BH",
				TemperatureK = TemperatureK,
				RadiusSolar = BlackHolePhysics.SchwarzschildRadius(BlackHolePhysics.MuOf(hole.SolarMasses)) / SunRadiusMetres,
				MassSolar = hole.SolarMasses,
				LuminositySolar = 0,
			};
		}

		return sole == null ? null! : Estimate(sole);
	}

	/// <summary>
	/// The reach of a system's star from another system, in light years, as
	/// its single root body records it. Null when the system has no root or
	/// more than one.
	/// </summary>
	public static double? SoiLightYearsOf(IReadOnlyCollection<BodyDef> bodies)
	{
		ArgumentNullException.ThrowIfNull(bodies);

		BodyDef? sole = null;
		foreach (var body in bodies)
		{
			if (body.ParentId != null)
				continue;
			if (sole != null) return null;
			sole = body;
		}
		return sole?.StellarSoiLightYears;
	}

	/// <summary>
	/// A single star's reach from another system, in light years, from its
	/// mass alone. Null past the dwarf range, for a circumbinary pair's
	/// carrier and for a black hole.
	/// </summary>
	public static double? TrueMassSoiLightYearsOf(IReadOnlyCollection<BodyDef> bodies)
	{
		ArgumentNullException.ThrowIfNull(bodies);

		BodyDef? sole = null;
		foreach (var body in bodies)
		{
			if (body.ParentId != null)
				continue;
			if (sole != null) return null;
			sole = body;
		}
		if (sole == null || sole.Binary.HasValue || sole.BlackHole.HasValue)
			return null;

		const double SunMuSi = 1.32712440018e20;
		// AuthoredMu over the Sun's mu gives solar masses: a mu of 1.32712440018e20 reads as 1.0.
		double massSolar = sole.AuthoredMu / SunMuSi;
		// The negated test also rejects NaN. Only masses below the codec's lowest catalogued mass
		// get a reach; any mass at or above it returns null.
		if (!(massSolar > 0) || !double.IsFinite(massSolar) ||
			massSolar >= StarSystemLayerCodec.MassRangeSolar.Min)
			return null;
		return StellarSoiBoundary.RadiusLightYearsForMass(massSolar);
	}

	/// <summary>
	/// The few stellar parameters the galaxy view is drawn from, derived from a
	/// star's mass, radius and luminosity. A star without a positive radius or
	/// surface gravity reads as the Sun; a star without a luminosity is taken
	/// as one solar luminosity.
	/// </summary>
	public static StellarParameters Estimate(BodyDef star)
	{
		ArgumentNullException.ThrowIfNull(star);
		// A signal-less star carries no bulk parameters, and the arithmetic
		// below would write radii, masses and luminosities the file never
		// recorded.
		if (!(star.Radius > 0) || !(star.SurfaceGravity > 0))
			return StellarParameters.Sun;

		const double SunRadiusMetres = 6.9634e8;
		const double SunMuSi = 1.32712440018e20;

		// Each value is held to the codec's range. A radius of 6.9634e8 m reads as 1.0 solar
		// radius.
		double radiusSolar = Clamp(
			star.Radius / SunRadiusMetres,
			StarSystemLayerCodec.RadiusRangeSolar);
		double massSolar = Clamp(
			star.AuthoredMu / SunMuSi,
			StarSystemLayerCodec.MassRangeSolar);
		double luminositySolar = Clamp(
			star.Luminosity ?? 1d,
			StarSystemLayerCodec.LuminosityRangeSolar);
		// The photosphere's over the star's own recorded surface,
		// so the temperature stands for the body that is drawn.
		double temperatureK = Clamp(
			StarZones.PhotosphereTemperatureK(luminositySolar, star.Gas?.OneBarTemperatureK, star.Radius),
			StarSystemLayerCodec.TemperatureRangeK);

		var stellarClass = StellarParameters.Classify(
			massSolar, radiusSolar, temperatureK);
		var dwarfType = DwarfSequence.Default.SpectralTypeAt(temperatureK);

		// Main-sequence and giant types drop the dwarf type's trailing V and take the suffix of
		// the stage found from temperature, radius and luminosity.
		string spectralType = stellarClass switch
		{
			StellarClass.NeutronStar => "NS",
			StellarClass.WhiteDwarf => StellarPopulation.WhiteDwarfSpectralType(temperatureK, 0),
			StellarClass.BrownDwarf => dwarfType,
			_ => dwarfType.TrimEnd('V') +
				StellarEvolution.LuminosityClassSuffix(
					StellarEvolution.StageOf(temperatureK, radiusSolar, luminositySolar)),
		};

		return new StellarParameters
		{
			Class = stellarClass,
			SpectralType = spectralType,
			TemperatureK = temperatureK,
			RadiusSolar = radiusSolar,
			MassSolar = massSolar,
			LuminositySolar = luminositySolar,
		};
	}

	/// <summary>
	/// A NaN or infinite value, even positive infinity, becomes the range's minimum before
	/// clamping.
	/// </summary>
	private static double Clamp(double value, (double Min, double Max) range) =>
		Math.Clamp(double.IsFinite(value) ? value : range.Min, range.Min, range.Max);
}
