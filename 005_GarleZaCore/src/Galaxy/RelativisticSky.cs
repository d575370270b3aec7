namespace GarleZa.Core.Galaxy;

using GarleZa.Core.Maths;

/// <summary>
/// The aberrated starfield of a fast-moving body: per-point Doppler shift, relativistic beaming
/// and aberration of starlight. Everything here is pure math (no GPU, no sim state).
/// </summary>
public static class RelativisticSky
{
	public const double SpeedOfLight = RelativisticMotion.SpeedOfLight;

	/// <summary>Below this Lorentz factor the sky is as good as galactic-frame.</summary>
	public const double OnsetGamma = 1.05;

	/// <summary>At and above this the forward arc has squeezed to a bare ring.</summary>
	public const double FullGamma = 2.0;

	/// <summary>
	/// Cap on each of the two sky terms: a compact remnant's gravitational redshift can go far
	/// past this, but the palette itself saturates at 2 stops (see the blog post, §7.3).
	/// </summary>
	public const double MaxStops = 2.0;

	/// <summary>
	/// Gain on both stop axes for the tint itself, so hue, brightness-axis redshift and the blue
	/// core all read against the 2-stop endpoint. Applied wherever the stops become colour, never
	/// to gamma, beta or anything else whose meaning is physical.
	/// </summary>
	public const double ColourGain = 1.5;

	/// <summary>
	/// Clamp on the gained stops before the table lookup: 3.0 sits at 16 200 K and 2 050 K,
	/// clear of the table's flat tails.
	/// </summary>
	public const double MaxTintStops = 3.0;

	/// <summary>
	/// Gain applied to gravitational display stops (surface/halo tints in the discovery sky, and
	/// the On-Rails drive's gravity amber) so the shifts read at gameplay radii: the true redshift
	/// of a planet at 11-88 radii sits at 0.01-0.09 stops, which nothing can see. Gain 3.0
	/// lands 11-88 radii at 0.03-0.27 stops while neutron stars, black holes and anything
	/// under MaxStops/3 of true redshift saturate at the endpoint as before.
	/// Not the starfield/aberration gravity stops: those already read, and gaining their
	/// per-fragment black-hole tint made things worse (a red halo/blue lens ring around Sagittarius
	/// A*).
	/// </summary>
	public const double GravityDisplayGain = 3.0;

	/// <summary>
	/// Gain on <see cref="GravitationalFactor"/>-derived star colours in <see cref="SkyStops"/>,
	/// so gravity supplies the curve width the bigger colour swing needs. Capped at
	/// <see cref="MaxStops"/>.
	/// </summary>
	public const double WellSkyGain = 6.0;

	/// <summary>Chromatic reference temperature: star_tint_lut.cs's REFERENCE_KELVIN.</summary>
	public const double ReferenceKelvin = 6500;

	/// <summary>star_tint_lut.cs's TINT_SATURATION.</summary>
	public const double TintSaturation = 2;

	/// <summary>
	/// The brightness exponent per stop: it sets how far the headline stars run toward the
	/// dark end's merely-visible ones across the two stops.
	/// </summary>
	public const double BrightnessExponent = 0.35;

	/// <summary>star_tint_lut.cs's MIN_BRIGHTNESS.</summary>
	public const double MinBrightness = 0.4;

	/// <summary>star_tint_lut.cs's MAX_BRIGHTNESS.</summary>
	public const double MaxBrightness = 2.5;

	/// <summary>star_discovery.wgsl's MIN_BRIGHTNESS (see the blog post, §7.9).</summary>
	public const double StarfieldMinBrightness = 1.0;

	/// <summary>star_discovery.wgsl's MAX_BRIGHTNESS.</summary>
	public const double StarfieldMaxBrightness = 4.0;

	/// <summary>star_discovery.wgsl's BRIGHTNESS_EXPONENT.</summary>
	public const double StarfieldBrightnessExponent = 0.6;

	/// <summary>star_discovery.wgsl's ALPHA_FLOOR.</summary>
	public const double StarfieldAlphaFloor = 0.6;

	/// <summary>star_discovery.wgsl's FIELD_MIN_STOPS.</summary>
	public const double StarfieldMinStops = -1.0;

	/// <summary>star_discovery.wgsl's MIN_GLOW.</summary>
	public const double StarfieldMinGlow = 1.2;

	/// <summary>star_discovery.wgsl's MAX_GLOW: more glow than star.</summary>
	public const double StarfieldMaxGlow = 2.0;

	/// <summary>star_points.wgsl's SIZE_EXPONENT.</summary>
	public const double SizeExponent = 0.6;

	/// <summary>star_points.wgsl's MIN_SIZE: a dimmed star keeps a visible speck.</summary>
	public const double MinSize = 1.6;

	/// <summary>star_points.wgsl's MAX_SIZE.</summary>
	public const double MaxSize = 3.4;

	/// <summary>star_points.wgsl's SHEET_EDGE: the angle at a hemisphere's rim.</summary>
	public const double SheetEdgeAngle = 1.75;

	/// <summary>
	/// green_valley_4viz.wgsl's FULL_SQUEEZE_GAMMA: the bunch exponent climbs log-linearly in
	/// gamma up to this and no further.
	/// </summary>
	public const double FullSqueezeGamma = 22.4;

	/// <summary>green_valley_4viz.wgsl's MAX_BUNCH_POWER.</summary>
	public const double MaxExtraBunchPower = 3.2;

	/// <summary>star_points.wgsl's POLE_OFFSET: each hemisphere's centre sits offset by this fraction of one texture radius.</summary>
	public const double PoleOffset = 0.3;

	/// <summary>POLE_OFFSET's world-space offset rate, a cap not the nominal speed.</summary>
	public const double ScreenFollowRate = 2.0;

	/// <summary>
	/// The radius, in Schwarzschild radii, where the gravity sky starts fading out.
	/// </summary>
	public const double WellFadeStartRadii = 50.0;

	/// <summary>
	/// The radius, in Schwarzschild radii, past which the gravity sky is gone.
	/// </summary>
	public const double WellReachRadii = 400.0;

	/// <summary>
	/// Sky-only squeeze weight per |sky_stops|, so half a stop already gives full weight while
	/// an effect too small to see in the tints stays galactic.
	/// </summary>
	public const double SkyOnlyWeightPerStop = 2.0;

	/// <summary>Speed over c from a proper velocity: |w| / sqrt(|w|^2 + c^2).</summary>
	public static double Beta(Vec2D properVelocity)
	{
		double s2 = properVelocity.LengthSquared;

		return Math.Sqrt(s2 / (s2 + SpeedOfLight * SpeedOfLight));
	}

	/// <summary>
	/// The 1e-300 floor keeps gamma finite at beta 1, at about 1e150.
	/// </summary>
	public static double Gamma(double beta) => 1.0 / Math.Sqrt(Math.Max(1.0 - beta * beta, 1.0e-300));

	/// <summary>
	/// Smoothstep over 1.05–2.0, clamped (star_tint_lut.cs's relativistic_strength):
	/// the single headline control, nothing on screen below roughly a quarter of c.
	/// </summary>
	public static double Strength(double gamma)
	{
		// At gamma 1.525, x is 0.5 and the strength is 0.5.
		double x = Math.Clamp((gamma - OnsetGamma) / (FullGamma - OnsetGamma), 0.0, 1.0);
		return x * x * (3.0 - 2.0 * x);
	}

	/// <summary>ν′/ν, the sky's Doppler factor.</summary>
	public static double Doppler(double beta, double cosTheta) => Math.Sqrt(Math.Max(1.0 - beta * beta, 0.0)) / (1.0 - beta * cosTheta);

	/// <summary>The aberration law for the cosine of a direction's angle (see the blog post §7.5).</summary>
	public static double Aberrate(double beta, double cosTheta) => (cosTheta + beta) / (1.0 + beta * cosTheta);

	/// <summary>Schwarzschild geometry's √(1 − r_s/r), clamped to 0.</summary>
	public static double GravitationalFactor(double mu, double radiusMetres)
	{
		// Without a positive mass or radius there is no shift.
		if (!(mu > 0) || !(radiusMetres > 0))
			return 1;

		double ratio = SchwarzschildRadius(mu) / radiusMetres;

		// At or inside the Schwarzschild radius the factor is 0.
		return ratio >= 1 ? 0 : Math.Sqrt(1 - ratio);
	}

	public static double SchwarzschildRadius(double mu) => 2 * mu / (SpeedOfLight * SpeedOfLight);

	/// <summary>The redshift a body's surface shows a distant observer, in [-2, 0] stops.</summary>
	public static double SurfaceStops(double mu, double surfaceRadiusMetres)
	{
		double factor = GravitationalFactor(mu, surfaceRadiusMetres);

		// Log2 of the factor times 3, floored at -MaxStops. For example, a factor of sqrt(0.5)
		// gives -1.5 stops. The 1e-9 floor keeps the log finite inside the horizon.
		return factor >= 1 ? 0 : Math.Max(-MaxStops, Math.Log2(Math.Max(factor, 1e-9)) * 3);
	}

	/// <summary>
	/// Body of star_discovery.wgsl's gravityStops, for body-centred callers.
	/// </summary>
	public static double SkyStops(double mu, double radiusMetres)
	{
		double factor = GravitationalFactor(mu, radiusMetres);

		// The positive counterpart of the surface stops, with WellSkyGain applied. A factor of
		// sqrt(0.5) gives 3, which is capped to 2.
		return factor >= 1 ? 0 : Math.Min(MaxStops, -Math.Log2(Math.Max(factor, 1e-9)) * WellSkyGain);
	}

	/// <summary>
	/// A gravitational factor as display stops at the given gain, clamped to ±MaxStops.
	/// </summary>
	public static double DisplayStops(double factor, double strength) => Math.Clamp(Math.Log2(Math.Max(factor, 1e-9)) * strength, -MaxStops, MaxStops);

	/// <summary>
	/// star_tint_lut.cs's tint_rgb body: the black-body colour at a stop delta in [-3, +3]
	/// against the reference temperature, normalised to its largest channel.
	/// </summary>
	public static (double R, double G, double B) Tint(double stops)
	{
		double s = Math.Clamp(stops, -MaxTintStops, MaxTintStops);
		var (rw, gw, bw) = BlackBody.Rgb(ReferenceKelvin);
		// Each stop doubles or halves the temperature, so +1 stop is 13 000 K.
		var (rs, gs, bs) = BlackBody.Rgb(ReferenceKelvin * Math.Pow(2.0, s));
		// Each channel is a ratio to the reference white raised to TintSaturation. The 1e-6 floors
		// keep the divisions finite.
		double r = Math.Pow(rs / Math.Max(rw, 1e-6), TintSaturation);
		double g = Math.Pow(gs / Math.Max(gw, 1e-6), TintSaturation);
		double b = Math.Pow(bs / Math.Max(bw, 1e-6), TintSaturation);
		// Normalising by the largest channel leaves that channel at 1. At 0 stops all three
		// channels are 1.
		double m = Math.Max(r, Math.Max(g, Math.Max(b, 1e-6)));

		return (r / m, g / m, b / m);
	}

	/// <summary>star_tint_lut.cs's brightness_stops (<see cref="BrightnessExponent"/>).</summary>
	public static double Brightness(double stops) => Math.Clamp(Math.Pow(2.0, BrightnessExponent * stops), MinBrightness, MaxBrightness);

	/// <summary>The tint's colour and brightness for a compact remnant's light, brightness clamped to 1 so it never blooms past pure white.</summary>
	public static (float R, float G, float B, float A) RemnantLightTint(double stops)
	{
		var (r, g, b) = Tint(stops);
		// Brightness is capped at 1 and also used as alpha.
		double brightness = Math.Min(1.0, Brightness(stops));

		return ((float)(r * brightness), (float)(g * brightness), (float)(b * brightness), (float)brightness);
	}

	/// <summary>The surface-style redshift stops at the innermost stable circular orbit, three Schwarzschild radii: factor √(2/3).</summary>
	public static double InnermostStableOrbitStops()
	{
		// log2(sqrt(2/3)) times 3 is about -0.88 stops.
		return Math.Max(-MaxStops, Math.Log2(Math.Sqrt(2.0 / 3.0)) * 3);
	}

	/// <summary>The bunch exponent: 1 at rest, climbing log-linearly in gamma up to <see cref="FullSqueezeGamma"/>.</summary>
	public static double BunchPower(double beta, double strength)
	{
		// This is log2 of gamma over log2 of FullSqueezeGamma, clamped to [0, 1]. At beta 0.5
		// (gamma 1.155) it is about 0.046, and at gamma 22.4 it is 1.
		double depth = Math.Clamp(Math.Log2(Gamma(beta))/Math.Log2(FullSqueezeGamma), 0.0, 1.0);
		// The exponent runs from 1 to 1 + MaxExtraBunchPower, which is 4.2.
		return 1.0 + MaxExtraBunchPower*strength*depth;
	}

	/// <summary>Angle of the blueshifted forward cap as a fraction of <see cref="SheetEdgeAngle"/>, capped at 1; 1 at rest.</summary>
	public static double BlueCoreRadius(double beta)
	{
		if (beta <= 0)
			return 1;

		// This is where the Doppler factor equals 1: cos theta = (1 - 1/gamma) / beta. At beta 0.6
		// that gives 0.333, acos gives 1.23 rad, and the fraction of 1.75 is 0.70.
		double cosTheta = Math.Clamp((1 - 1/Gamma(beta))/beta, -1, 1);

		return Math.Min(Math.Acos(cosTheta)/SheetEdgeAngle, 1);
	}

	/// <summary>Distance from an interior point to the viewport box's boundary along a unit direction.</summary>
	public static double RayToBox(double px, double py, double ux, double uy, double hw, double hh)
	{
		const double e = 1e-12;
		// An axis-parallel ray never meets the side it runs along, so that side's distance is
		// MaxValue.
		double tx = Math.Abs(ux) > e ? ((ux > 0 ? hw : -hw) - px)/ux : double.MaxValue;
		double ty = Math.Abs(uy) > e ? ((uy > 0 ? hh : -hh) - py)/uy : double.MaxValue;

		// The 1e-6 floor keeps the value usable as a divisor. A point outside the box would
		// otherwise give a negative distance.
		return Math.Max(Math.Min(tx, ty), 1e-6);
	}

	/// <summary>star_respawn.wgsl's starbow: radial rewrite of a point about the pole, with its alpha.</summary>
	public static (double Qx, double Qy, double Alpha) Starbow(double qx, double qy, double px, double py, double power, double hw, double hh)
	{
		double dx = qx - px;
		double dy = qy - py;
		double r = Math.Sqrt(dx * dx + dy * dy);

		if (r <= 1e-9)
			return (qx, qy, 1.0);

		double ux = dx/r;
		double uy = dy/r;
		// r0 is measured to the unit box and r1 to the viewport's half extents.
		double r0 = RayToBox(px, py, ux, uy, 1.0, 1.0);
		double r1 = RayToBox(px, py, ux, uy, hw, hh);

		// Points outside the unit box stay where they are and get the rim angle's alpha.
		if (r >= r0)
			return (qx, qy, Math.Cos(SheetEdgeAngle));

		double compressed = Math.Pow(r/r0, power);
		// The weight is 0 at power 1, so nothing moves, and 1 from power 1.5 up.
		double wPower = Math.Clamp((power - 1)*2, 0, 1);
		double wCap = Math.Min(Math.Sqrt(hw*hh), r1);
		// The compressed radius maps into the viewport. It grows toward wCap near the pole and
		// toward r1 at the rim.
		double rClamp = compressed*(wCap + (r1 - wCap)*compressed);
		double rOut = r + (rClamp - r)*wPower;

		return (px + ux*rOut, py + uy*rOut, Math.Cos(compressed*SheetEdgeAngle));
	}

	/// <summary>Whether a body is a compact remnant: a black hole, neutron star or white dwarf.</summary>
	public static bool IsCompactRemnant(string kind, bool isBlackHole) => isBlackHole || kind == "neutron star" || kind == "white dwarf";

	/// <summary>How strongly a well holds the sky: 1 when slow, fading out between 0.1 and 0.7 of the circular orbit speed.</summary>
	public static double WellHoldWeight(double mu, double radiusMetres, double speedMetresPerSecond)
	{
		if (!(mu > 0) || !(radiusMetres > 0))
			return 0;

		// The speed is scaled by the circular orbit speed sqrt(mu / r). At 0.4 of the orbit speed
		// t is 0.5 and the weight is 0.5.
		double t = Math.Clamp((speedMetresPerSecond/Math.Sqrt(mu/radiusMetres) - 0.1)/0.6, 0, 1);

		return 1 - t*t*(3 - 2*t);
	}

	/// <summary>star_discovery.wgsl's gravityStops.</summary>
	public static double WellSkyStops(double mu, double radiusMetres, double speedMetresPerSecond)
	{
		double rs = SchwarzschildRadius(mu);
		// The negated test catches zero, negative and NaN mass.
		if (!(rs > 0))
			return 0;

		double radiusRadii = radiusMetres/rs;
		if (radiusRadii >= WellReachRadii)
			return 0;

		double fade = 1;
		if (radiusRadii > WellFadeStartRadii)
		{
			// At 225 radii t is 0.5 and the fade is 0.5.
			double t = (WellReachRadii - radiusRadii)/(WellReachRadii - WellFadeStartRadii);
			fade = t*t*(3 - 2*t);
		}

		return SkyStops(mu, radiusMetres)*fade*WellHoldWeight(mu, radiusMetres, speedMetresPerSecond);
	}

	/// <summary>star_discovery.wgsl's skyOnlyWeight.</summary>
	public static double SkyOnlyWeight(double skyStops) => Math.Min(Math.Abs(skyStops)*SkyOnlyWeightPerStop, 1.0);

	/// <summary>star_discovery.wgsl's bindPole: the unit direction scaled to POLE_OFFSET of one texture radius.</summary>
	public static (double X, double Y) PoleLocal(double vx, double vy)
	{
		double len = Math.Sqrt(vx*vx + vy*vy);

		if (!(len > 0))
			return (0, 0);

		return (vx/len*PoleOffset, vy/len*PoleOffset);
	}

	/// <summary>Whether either sky effect is large enough to show.</summary>
	public static bool IsActive(double strength, double skyStops) => strength > 0.0005 || Math.Abs(skyStops) > 0.002;

	/// <summary>star_tint_lut.cs's tint_lut_rgb, sampled at entries stops across [-3, +3].</summary>
	public static void FillTintTable(float[] rgb, int entries)
	{
		for (int index = 0; index < entries; index++)
		{
			// Indices spread evenly over [-3, +3] stops, so entries must be at least 2 and rgb
			// must hold 3 * entries floats. For example, 7 entries gives one-stop spacing.
			var (r, g, b) = Tint((index/(double)(entries - 1)*2.0 - 1.0)*MaxTintStops);
			rgb[3*index + 0] = (float)r;
			rgb[3*index + 1] = (float)g;
			rgb[3*index + 2] = (float)b;
		}
	}
}
