namespace GarleZa.Core.Galaxy;

/// <summary>
/// Where liquid water can persist, derived from the star alone.
///
/// Each edge is an effective-flux polynomial in the star's temperature, centred on the solar value and
/// fitted over 2600-7200 K. Flux at the edge times its distance squared equals the star's luminosity in
/// solar units, so each edge lies at the square root of luminosity over flux.
///
/// No zone is given for a neutron star or black hole, for a star without a positive, finite luminosity,
/// or for one hotter than <see cref="MaximumHostTemperatureK"/>.
/// </summary>
public static class HabitableZone
{
    /// <summary>Solar effective temperature, where the fit's polynomials are centred.</summary>
    private const double SolarTemperatureK = 5780;

    /// <summary>The fit's stated range.</summary>
    private const double MinimumTemperatureK = 2600;
    /// <summary>
    /// Beyond these bounds the flux is taken at the nearer bound.
    /// </summary>
    private const double MaximumTemperatureK = 7200;

    /// <summary>The hottest star around which a zone is placed.</summary>
    public const double MaximumHostTemperatureK = 10000;

    /// <summary>Inner-edge polynomials S_eff = S0 + aT + bT^2 + cT^3 + dT^4.</summary>
    private static readonly double[] Inner = [1.107, 1.332e-4, 1.580e-8, -8.308e-12, -1.931e-15];
    /// <summary>
    /// The outer edge uses the same polynomial shape, coefficients lowest power first.
    /// </summary>
    private static readonly double[] Outer = [0.356, 6.171e-5, 1.698e-9, -3.198e-12, -5.575e-16];
    /// <summary>Where a body's orbit sits against both edges.</summary>
    /// <remarks>Reported positionally rather than as a verdict on any world's habitability.</remarks>
    public enum OrbitPlace
    {
        /// <summary>The star has no zone.</summary>
        NoZone,

        /// <summary>The whole orbit lies closer to the star than the zone's inner edge.</summary>
        Inside,

        /// <summary>Some part of the orbit crosses the zone.</summary>
        Within,

        /// <summary>The whole orbit lies beyond the zone's outer edge.</summary>
        Beyond,
    }

    /// <summary>Classifies an orbit against a star's zone. <see langword="null"/> is a star with no zone.</summary>
    public static OrbitPlace Place(Range? zone, double periapsisAu, double apoapsisAu) =>
        zone is not { } z ? OrbitPlace.NoZone
            : z.Overlaps(periapsisAu, apoapsisAu) ? OrbitPlace.Within
            : apoapsisAu < z.InnerAu ? OrbitPlace.Inside
            : OrbitPlace.Beyond;

    /// <summary>
    /// Distances in AU; a zone from Of has InnerAu below OuterAu within the fit.
    /// </summary>
    public readonly record struct Range(double InnerAu, double OuterAu)
    {
        /// <summary>
        /// Both edges count as inside.
        /// </summary>
        public bool Contains(double au) => au >= InnerAu && au <= OuterAu;

        /// <summary>Whether the orbit's arc crosses the band.</summary>
        public bool Overlaps(double periapsisAu, double apoapsisAu) =>
            apoapsisAu >= InnerAu && periapsisAu <= OuterAu;
    }

    /// <summary>
    /// The zone, or <see langword="null"/> where there is none to give: a neutron star or black hole, a
    /// star without a positive, finite luminosity, or one outside <see cref="HostsZone"/>.
    /// </summary>
    public static Range? Of(StellarParameters star)
    {
        // These classes get no zone whatever their luminosity.
        if (star.Class is StellarClass.NeutronStar or StellarClass.BlackHole)
            return null;

        // The negated comparison also rejects NaN; zero, negative and infinite luminosity give no
        // zone.
        if (!(star.LuminositySolar > 0) || !double.IsFinite(star.LuminositySolar))
            return null;

        // Stars from 7200 to 10000 K still get a zone, with their flux taken at 7200 K.
        if (!HostsZone(star.TemperatureK))
            return null;

        // For the Sun, luminosity 1 and flux 1.107 put the inner edge at sqrt(1 / 1.107), about
        // 0.95 AU.
        double inner = Math.Sqrt(star.LuminositySolar / RunawayGreenhouseFlux(star.TemperatureK));
        // Outer flux 0.356 puts the Sun's outer edge at sqrt(1 / 0.356), about 1.68 AU.
        double outer = Math.Sqrt(star.LuminositySolar / MaximumGreenhouseFlux(star.TemperatureK));
        return new Range(inner, outer);
    }

    /// <summary>The zone for a star described by its physical parameters.</summary>
    public static Range? Of(double luminositySolar, double temperatureK) => Of(new StellarParameters
    {
        Class = StellarClass.MainSequence, SpectralType = "", TemperatureK = temperatureK,
        RadiusSolar = 1, MassSolar = 1, LuminositySolar = luminositySolar,
    });

    /// <summary>Whether a star's temperature is positive and no hotter than <see cref="MaximumHostTemperatureK"/>.</summary>
    public static bool HostsZone(double temperatureK) =>
        temperatureK > 0 && temperatureK <= MaximumHostTemperatureK;

    /// <summary>The inner edge's flux at a star's temperature.</summary>
    public static double RunawayGreenhouseFlux(double temperatureK) => Flux(Inner, temperatureK);

    /// <summary>The outer edge's flux at a star's temperature.</summary>
    public static double MaximumGreenhouseFlux(double temperatureK) => Flux(Outer, temperatureK);

    /// <summary>
    /// k holds five coefficients, constant term first.
    /// </summary>
    private static double Flux(double[] k, double temperatureK)
    {
        // The fit is defined over 2600-7200 K; temperatures outside it are clamped to it, and a
        // non-finite one is taken as solar.
        double t = Math.Clamp(double.IsFinite(temperatureK) ? temperatureK : SolarTemperatureK,
            MinimumTemperatureK, MaximumTemperatureK) - SolarTemperatureK;

        // t is measured from solar temperature, so at 5780 K the flux is exactly k[0].
        return k[0] + (k[1] * t) + (k[2] * t * t) + (k[3] * t * t * t) + (k[4] * t * t * t * t);
    }
}
