using GarleZa.Core.Bodies;
using GarleZa.Core.Generation;
using GarleZa.Core.Maths;
using static GarleZa.Core.Maths.DeterministicMath;

namespace GarleZa.Core.Galaxy;

    /// <summary>
    /// Builds stars from a population quantile, an age bias in [-1, 1] (-1 young, 0 disc, +1 old)
    /// and a detail value in [0, 1]. The share tables are indexed by each component's enum value,
    /// so their column order must follow the enum.
    /// </summary>
    public static class StellarPopulation
    {
        /// <summary>One component per class, including the two stellar-mass remnants.</summary>
        private const int ComponentCount = 12;

        /// <summary>The first remnant component; without remnants the table stops before it.</summary>
        private const int FirstRemnant = 10;

        // Temperature borders between the spectral classes.

        internal const double HotStarMinimumK   = 10400;
        /// <summary>
        /// Each class's temperature table below starts at the border above it and ends at this one,
        /// so neighbouring classes meet without a gap.
        /// </summary>
        internal const double AStarMinimumK     = 7300;
        internal const double FStarMinimumK     = 5950;
        internal const double GStarMinimumK     = 5280;
        internal const double KStarMinimumK     = 3880;

        // ----- Evolved stages -------------------------------------------------------------------------

        private const double GiantBaseLogLuminosity  = 1.3;   // lg L at 5,000K, where the giant midline crosses over
        /// <summary>
        /// At lg L 1.3 the giant midline sits exactly at this temperature; each dex brighter is
        /// 650K cooler.
        /// </summary>
        private const double GiantBaseTemperatureK   = 5000;  // the reference temperature that luminosity is ascribed to
        private const double GiantCoolingPerDex      = 650;   // K per dex of L, so the midline has the right slope
        private const double GiantTemperatureSpreadK = 150;   // ± K of star-to-star scatter about the midline
        private const double GiantMinimumMassSolar   = 0.9;

        // An old population's giants are lighter and spread less in mass.
        private const double GiantMassSpreadSolar    = 1.6;   // so the most massive giants reach past 2M
        private const double OldGiantMinimumMassSolar = 0.8;
        private const double OldGiantMassSpreadSolar  = 0.1;

        /// <summary>
        /// At age bias -1 this gives 0.75 of supergiants on the blue plane, at 0 it gives 0.5, and
        /// at +1 it gives 0.25.
        /// </summary>
        private const double BlueSupergiantShareDisk   = 0.5;  // share of supergiants on the blue plane at the disc age bias
        private const double BlueSupergiantShareSlope  = 0.25; // fewer blue supergiants the older the population
        private const double BlueSupergiantHottestK    = 30000;
        private const double BlueSupergiantCoolestK    = 9000;
        public  const double RedSupergiantCoolestK     = 3450;
        public  const double MaximumStarRadiusMetres   = 8e11; // about 1,150 R⊙
        internal const double RedSupergiantSpreadK     = 800; // reaches from 3,450K up to 4,250K
        /// <summary>
        /// Blue supergiants run from 30,000K to 9,000K and red ones from 3,450K to 4,250K, so a
        /// 6,000K cut always separates the two planes.
        /// </summary>
        private const double BlueSupergiantMinimumK    = 6000; // this side belongs to the blue plane
        private const double BlueSupergiantBrightestLogL = 5.7;
        private const double BlueSupergiantFaintestLogL  = 4.5;
        internal const double RedSupergiantBrightestLogL = 5.2;
        private const double RedSupergiantFaintestLogL   = 4.3;

        /// <summary>
        /// Mass comes from lg M = (lg L - 1.3) / 3, so lg L 5.7 gives about 29 M⊙ and lg L 4.3
        /// gives 10 M⊙.
        /// </summary>
        private const double MassLuminosityZeroPoint   = 1.3;
        private const double MassLuminositySlope       = 3;

        // ----- White dwarfs -------------------------------------------------------------------------

        private const double WhiteDwarfMinimumMassSolar = 0.52;
        private const double WhiteDwarfMassSpreadSolar  = 0.33;

        /// <summary>Nauenberg's mass-radius relation is for the carbon-oxygen cores most of these are.</summary>
        private const double NauenbergRadiusSolar              = 0.0112;
        private const double ChandrasekharMassSolar            = 1.44;
        /// <summary>
        /// The white dwarf radius is zero at 1.44, so masses are clamped below it to keep the
        /// radius positive.
        /// </summary>
        private const double WhiteDwarfMaximumMassSolar        = 1.43;  // just under the collapse limit, never above it

        private const double WhiteDwarfHeliumLineMinimumK  = 12000;
        private const double WhiteDwarfCarbonLineMaximumK  = 10000;
        private const double WhiteDwarfFeaturelessMaximumK = 5000;

        private const double HotWhiteDwarfHydrogenShare  = 0.8;
        private const double WarmWhiteDwarfHydrogenShare = 0.7;

        private const double CoolDaShare  = 0.45;
        private const double CoolDqShare  = 0.25;
        private const double CoolDzShare  = 0.20;

        private const double ColdDcShare  = 0.6;
        private const double ColdDzShare  = 0.25; // remainder is DQ

        // ----- Neutron stars and black holes ----------------------------------------------------------

        // Radii from 11.5 to 13 km.
        private const double NeutronStarMinimumRadiusMetres = 11500;
        private const double NeutronStarRadiusSpreadMetres  =  1500;
        public  const string NeutronStarSpectralType     = "NS";
        private const double NeutronStarYoungestYears   = 100;           // from the supernova that made it
        private const double DiskNeutronStarSpanYears = 1e10;
        private const double OldNeutronStarSpanYears = 1.2e10;
        private const double OldNeutronStarYoungestYears = 8e9;
        private const double RecentBurstYears           = 1e8;
        private const double YoungRecentBurstShare = 0.066;

        public  const string BlackHoleSpectralType         = "BH";

        private const double SolarTemperatureK = 5772;
        private const double SolarRadiusMetres = 6.9634e8;

        /// <summary>
        /// Past these positive age biases the hot and supergiant components, and then the A
        /// component, hold no share at all.
        /// </summary>
        private const double HotStarsGoneAgeBias = 0.4;
        private const double AStarsGoneAgeBias = 0.75;

        // ----- The shares ---------------------------------------------------------------------------

        private static readonly double[] YoungShares = [
            0.00002, 0.006, 0.002, 0.025, 0.025, 0.05, 0.100, 0.567, 0.025, 0.200, 0.001, 0.0005
        ];

        /// <summary>
        /// Rows need not sum to 1 (the young row sums to about 1.0015). Every reader divides by the
        /// row total.
        /// </summary>
        private static readonly double[] DiskShares = [
            0.000002, 0.0008, 0.0025, 0.009, 0.014, 0.047, 0.100, 0.575, 0.050, 0.200, 0.0008, 0.0005
        ];

        /// <summary>
        /// These tables must stay declared above the quantile floors. Static fields initialise in
        /// textual order, and the floors read these tables through Share.
        /// </summary>
        private static readonly double[] OldShares = [
            0f, 0f, 0.01, 0f, 0.005, 0.015, 0.080, 0.600, 0.100, 0.180, 0.0012, 0.0010
        ];

        /// <summary>
        /// The lowest quantile at which the chain is still black holes, across every age there is. It is
        /// computed once from the tables rather than written down.
        /// </summary>
        public static readonly double BlackHoleQuantileFloor = LowestRemnantQuantile(StellarPopulationComponent.BlackHole);

        /// <summary>The lowest quantile at which the chain is still a remnant at any age at all, neutron stars included.</summary>
        public static readonly double RemnantQuantileFloor = LowestRemnantQuantile(StellarPopulationComponent.NeutronStar);

        // ----- Temperatures -------------------------------------------------------------------------

        private static readonly double[] YoungHotShare = [0f, 0.05, 0.15, 0.35, 0.60, 1.00];
        /// <summary>
        /// These are cumulative knot positions for the hot main sequence. The young and disc rows
        /// are blended by -ageBias, and both must start at 0 and end at 1.
        /// </summary>
        private static readonly double[] DiskHotShare  = [0f, 0.004, 0.02, 0.15, 0.45, 1.00];
        private static readonly double[] HotTemperature = [33300, 28000, 20600, 15700, 12500, 10400];

        private static readonly double[] AShare = [0f, 1.00];
        private static readonly double[] ATemperature = [10400, 7300];
        private static readonly double[] FShare = [0f, 1.00];
        private static readonly double[] FTemperature = [7300, 5950];
        private static readonly double[] GShare = [0f, 1.00];
        private static readonly double[] GTemperature = [5950, 5280];

        private static readonly double[] KShare = [0f, 1.00];
        private static readonly double[] KTemperature = [5280, 3880];

        private static readonly double[] MShare = [0f, 0.07, 0.16, 0.28, 0.44, 0.62, 0.76, 0.85, 0.91, 0.96, 1.00];
        private static readonly double[] MTemperature = [3880, 3770, 3620, 3470, 3270, 3110, 2930, 2740, 2630, 2420, 2300];

        private static readonly double[] BrownDwarfShare = [0f, 0.30, 0.75, 1.00];
        private static readonly double[] BrownDwarfTemperature = [2270, 1255, 510, 300];

        /// <summary>
        /// Position 0 is the brightest giant (lg L 3.3) and position 1 the faintest (lg L 1.3).
        /// </summary>
        private static readonly double[] GiantShare = [0f, 0.10, 0.40, 1.00];
        private static readonly double[] GiantLogLuminosity = [3.3, 2.5, 1.8, 1.3];
        private static readonly double[] WhiteDwarfShare = [0f, 0.08, 0.45, 1.00];
        private static readonly double[] WhiteDwarfLogLuminosity = [-1.3, -2.9, -3.9, -4.6];

        /// <summary>
        /// These mass knots are read by detail, not by position, so a neutron star's mass does not
        /// depend on its age.
        /// </summary>
        private static readonly double[] NeutronStarMassShare = [0f, 0.10, 0.50, 0.85, 0.97, 1.00];
        private static readonly double[] NeutronStarMass = [1.17, 1.25, 1.35, 1.45, 1.75, 2.00];

        // Neutron star cooling: lg age in years against lg surface temperature.
        private static readonly double[] NeutronStarLogAge = [2, 2.5, 3, 4, 5, 5.6, 6, 6.5, 7, 7.5, 8.5, 10.1];
        /// <summary>
        /// Ages outside 10^2 to 10^10.1 years hold the end temperatures.
        /// </summary>
        private static readonly double[] NeutronStarLogTemperature = [6.3, 6.28, 6.2, 5.95, 5.85, 5.72, 5.5, 5.2, 4.9, 4.62, 4.52, 4.4];

        private static readonly double[] BlackHoleMassShare = [0f, 0.15, 0.50, 0.85, 0.97, 1.00];
        private static readonly double[] DiskBlackHoleMass = [5.0, 6.5, 8.5, 12.0, 18.0, 25.0];

        private static readonly double[] OldBlackHoleMass = [5.5, 7.5, 12.0, 20.0, 32.0, 40.0];

        // ----- Sampling -----------------------------------------------------------------------------

        /// <summary>Converts a density, an appearance exponent and a unit draw into a population quantile,
        /// between the shares shown at this exponent and at the next one.</summary>
        public static double Quantile(double density, int appearExponent, double unit)
        {
            // The share of the population a system must at least be to show a star of this detail.
            double richerThreshold = ShareShownAtOrAbove(density, appearExponent);
            // The shown share falls as the exponent grows, so this is the lower bound. A unit of 0
            // gives the poorer share and a unit of 1 the richer. At density 0.5 and exponent 1 the
            // two are 0.469 and 0.125.
            double poorerThreshold = ShareShownAtOrAbove(density, appearExponent + 1);
            return poorerThreshold + Math.Clamp(unit, 0, 1) * (richerThreshold - poorerThreshold);
        }

        /// <summary>
        /// The share of the population shown at or above the <paramref name="exponent"/> at this density:
        /// (1 - (1 - d)^(4^n)) / (4^n d), clamped to [0, 1]. A non-positive exponent or density shows
        /// everything.
        /// </summary>
        public static double ShareShownAtOrAbove(double density, int exponent)
        {
            // With 4^0 = 1 the formula would give 1 anyway, and negative exponents are held to the
            // same.
            if (exponent <= 0)
            {
                return 1;
            }

            // Written as a negated comparison so that NaN also shows everything.
            if (!(density > 0))
            {
                return 1;
            }

            // Above 1, log(1 - d) would be undefined.
            density = Math.Min(density, 1);

            double denominator = Pow(4, exponent);
            // The formula computes (1 - d)^N as exp(N ln(1 - d)) with N = 4^n. The series helpers
            // keep small densities from cancelling to zero. At d = 1 the result is 1/N. At d =
            // 0.5, n = 1: (1 - 0.0625) / 2 = 0.469.
            return Math.Clamp((density >= 1 ? 1 : OneMinusExp(denominator * LogOneMinus(density))) / (denominator * density), 0, 1);
        }

        /// <summary>Describes where a population quantile lands on the age spine.</summary>
        public static StellarDraw Draw(double quantile, double ageBias, double detail, bool remnants = true)
        {
            quantile = SanitiseQuantile(quantile);
            ageBias = SanitiseAgeBias(ageBias);
            // A non-finite detail falls to the middle of its range.
            detail = double.IsFinite(detail) ? Math.Clamp(detail, 0, 1) : 0.5;

            StellarPopulationComponent component = Locate(quantile, ageBias, remnants, out double position);
            double temperature = Temperature(component, position, detail, ageBias);
            return new StellarDraw(component, position, detail, temperature, ageBias, 0, 0);
        }

        /// <summary>
        /// Which component a quantile and age bias land in. With <paramref name="remnants"/> false the
        /// table is cut before the remnants, so the quantile spreads over the remaining components only.
        /// </summary>
        public static StellarPopulationComponent ComponentAt(double quantile, double ageBias, bool remnants = true)
        {
            return Locate(SanitiseQuantile(quantile), SanitiseAgeBias(ageBias), remnants, out _);
        }

        /// <summary>A quantile is clamped into the table; a non-finite one names the faintest object the table holds.</summary>
        private static double SanitiseQuantile(double quantile)
        {
            return double.IsFinite(quantile) ? Math.Clamp(quantile, 0, 1) : 1;
        }

        /// <summary>The age bias is clamped to the young, disc and old points of the age spine.</summary>
        private static double SanitiseAgeBias(double ageBias)
        {
            return double.IsFinite(ageBias) ? Math.Clamp(ageBias, -1, 1) : 0;
        }

        private static StellarPopulationComponent Locate(double quantile, double ageBias, bool remnants, out double position)
        {
            // With remnants off, the table stops at index 10, so neutron stars and black holes can
            // never be drawn.
            int count = remnants ? ComponentCount : FirstRemnant;

            // Normalised by the components the draw will actually see, and the last one with population
            // guarding the bottom edge against a share that has rounded down to nothing.
            double total = 0;
            // This starts at 0 so that a table with a single populated entry still has a valid
            // bottom edge.
            int lastPopulated = 0;
            for (int index = 0; index < count; index++)
            {
                double share = Share(index, ageBias);
                total += share;
                if (share > 0)
                {
                    lastPopulated = index;
                }
            }

            double target = quantile * total;
            double cumulative = 0;
            for (int component = 0; component < count; component++)
            {
                double share = Share(component, ageBias);
                if (share <= 0)
                {
                    continue;
                }

                // The lastPopulated test catches a target that sits just above the final
                // cumulative sum through rounding. Quantile 1 therefore always lands on the last
                // populated component at position 1.
                if (target <= cumulative + share || component == lastPopulated)
                {
                    position = Math.Clamp((target - cumulative) / share, 0, 1);
                    return (StellarPopulationComponent)component;
                }

                cumulative += share;
            }

            // This is reached only when no component in range holds any share.
            position = 1;
            return StellarPopulationComponent.BrownDwarf;
        }

        /// <summary>The share a component holds at a given age bias, normalised over the whole table.</summary>
        public static double ShareOf(StellarPopulationComponent component, double ageBias)
        {
            // This normalises over all twelve components, remnants included, regardless of how
            // Locate was called.
            double total = 0;
            for (int index = 0; index < ComponentCount; index++)
            {
                total += Share(index, ageBias);
            }

            return total > 0 ? Share((int)component, ageBias) / total : 0;
        }

        /// <summary>The mass a draw's star has, in solar masses.</summary>
        public static double MassSolar(in StellarDraw draw)
        {
            if (draw.IsCoevalMassive)
            {
                return CoevalPopulation.MassSolar(draw);
            }

            switch (draw.Component)
            {
                case StellarPopulationComponent.Supergiant:
                    return MassFromLuminosity(SupergiantLogLuminosity(draw));

                case StellarPopulationComponent.Giant:
                    return GiantMass(draw.Detail, draw.AgeBias);

                case StellarPopulationComponent.WhiteDwarf:
                    return WhiteDwarfMass(draw.Detail);

                case StellarPopulationComponent.NeutronStar:
                    return NeutronStarMassSolar(draw.Detail);

                case StellarPopulationComponent.BlackHole:
                    return BlackHoleMassSolar(draw.Detail, draw.AgeBias);

                default:
                    // Every other component rides the dwarf sequence.
                    return DwarfSequence.Default.MassSolarAtTemperature(draw.TemperatureK);
            }
        }

        /// <summary>
        /// The star a draw denotes: its class, its physical properties, and its spectral type.
        /// </summary>
        public static StellarParameters Build(in StellarDraw draw)
        {
            if (draw.IsCoevalMassive)
            {
                return CoevalPopulation.Build(draw);
            }

            double temperature = draw.TemperatureK;
            switch (draw.Component)
            {
                case StellarPopulationComponent.Supergiant:
                {
                    double logLuminosity = SupergiantLogLuminosity(draw);
                    // Blue supergiants are typed Ia and red ones Iab.
                    bool blue = temperature >= BlueSupergiantMinimumK;
                    return Evolved(StellarClass.Giant, temperature, logLuminosity, MassFromLuminosity(logLuminosity),
                        SpectralClassAt(temperature) + (blue ? "Ia" : "Iab"));
                }

                case StellarPopulationComponent.Giant:
                {
                    double logLuminosity = Knot(GiantShare, GiantLogLuminosity, draw.Position);
                    return Evolved(StellarClass.Giant, temperature, logLuminosity, GiantMass(draw.Detail, draw.AgeBias), SpectralClassAt(temperature) + "III");
                }

                case StellarPopulationComponent.WhiteDwarf:
                {
                    double mass = WhiteDwarfMass(draw.Detail);
                    double radius = WhiteDwarfRadius(mass);
                    return new StellarParameters
                    {
                        Class = StellarClass.WhiteDwarf,
                        SpectralType = WhiteDwarfSpectralType(temperature, draw.Detail),
                        TemperatureK = temperature,
                        RadiusSolar = radius,
                        MassSolar = mass,
                        LuminositySolar = LuminosityOf(radius, temperature),
                    };
                }

                case StellarPopulationComponent.NeutronStar:
                {
                    double mass = NeutronStarMassSolar(draw.Detail);
                    double radiusSolar = NeutronStarRadiusMetres(draw.Detail) / SolarRadiusMetres;
                    return new StellarParameters
                    {
                        Class = StellarClass.NeutronStar,
                        SpectralType = NeutronStarSpectralType,
                        TemperatureK = temperature,
                        RadiusSolar = radiusSolar,
                        MassSolar = mass,
                        LuminositySolar = LuminosityOf(radiusSolar, temperature),
                    };
                }

                case StellarPopulationComponent.BlackHole:
                {
                    double mass = BlackHoleMassSolar(draw.Detail, draw.AgeBias);
                    // A black hole's radius is its Schwarzschild radius. It is given no
                    // luminosity.
                    double radiusMetres = Bodies.BlackHolePhysics.SchwarzschildRadius(Bodies.BlackHolePhysics.MuOf(mass));
                    return new StellarParameters
                    {
                        Class = StellarClass.BlackHole,
                        SpectralType = BlackHoleSpectralType,
                        TemperatureK = temperature,
                        RadiusSolar = radiusMetres / SolarRadiusMetres,
                        MassSolar = mass,
                        LuminositySolar = 0,
                    };
                }

                default:
                    return DwarfSequence.Default.AtTemperature(temperature);
            }
        }

        /// <summary>An evolved star's properties from its spectral type's temperature and luminosity.</summary>
        private static StellarParameters Evolved(StellarClass kind, double temperature, double logLuminosity, double mass, string spectralType)
        {
            // Radius comes from L = R²(T/T⊙)⁴. For lg L 1.3 at 5,000K: √19.95 / 0.866² ≈ 5.95 R⊙.
            double luminosity = Pow(10, logLuminosity);
            double temperatureRatio = temperature / SolarTemperatureK;
            return new StellarParameters
            {
                Class = kind,
                SpectralType = spectralType,
                TemperatureK = temperature,
                RadiusSolar = Math.Sqrt(luminosity) / (temperatureRatio * temperatureRatio),
                MassSolar = mass,
                LuminositySolar = luminosity,
            };
        }

        private static double Temperature(StellarPopulationComponent component, double position, double detail, double ageBias)
        {
            switch (component)
            {
                // Luminosity also follows position, so the hottest blue supergiants are the
                // brightest. Fraction(detail * 7) spreads red temperatures independently of the
                // plane choice.
                case StellarPopulationComponent.Supergiant:
                    // `detail` picks the plane and then recycles as the temperature scatter inside it.
                    return detail < BlueSupergiantShare(ageBias)
                        ? GenMath.Lerp(BlueSupergiantHottestK, BlueSupergiantCoolestK, position)
                        : RedSupergiantCoolestK + RedSupergiantSpreadK * Fraction(detail * 7);

                case StellarPopulationComponent.HotMainSequence:
                    // The blend is 0 for any non-negative age bias, so only young populations
                    // shift the hot temperatures.
                    return Knot(DiskHotShare, YoungHotShare, Math.Clamp(-ageBias, 0, 1), HotTemperature, position);

                case StellarPopulationComponent.Giant:
                {
                    double logLuminosity = Knot(GiantShare, GiantLogLuminosity, position);
                    // At position 0 (lg L 3.3) the midline is 5,000 - 650 × 2 = 3,700K. At
                    // position 1 it is 5,000K. Scatter adds ±150K.
                    return GiantBaseTemperatureK - GiantCoolingPerDex * (logLuminosity - GiantBaseLogLuminosity)
                        + GiantTemperatureSpreadK * (2 * Fraction(detail * 5) - 1);
                }

                case StellarPopulationComponent.A:
                    return Knot(AShare, ATemperature, position);

                case StellarPopulationComponent.F:
                    return Knot(FShare, FTemperature, position);

                case StellarPopulationComponent.G:
                    return Knot(GShare, GTemperature, position);

                case StellarPopulationComponent.K:
                    return Knot(KShare, KTemperature, position);

                case StellarPopulationComponent.M:
                    return Knot(MShare, MTemperature, position);

                case StellarPopulationComponent.WhiteDwarf:
                    // Inverted from luminosity and radius.
                    {
                        double logLuminosity = Knot(WhiteDwarfShare, WhiteDwarfLogLuminosity, position);
                        double radius = WhiteDwarfRadius(WhiteDwarfMass(detail));
                        // T = T⊙ (L/R²)^¼. For lg L -2.9 and a 0.52 M⊙ dwarf (R ≈ 0.0136 R⊙) this
                        // gives about 9,300K.
                        return SolarTemperatureK * Pow(Pow(10, logLuminosity) / (radius * radius), 0.25);
                    }

                case StellarPopulationComponent.NeutronStar:
                    return NeutronStarTemperature(NeutronStarAgeYears(position, ageBias));

                case StellarPopulationComponent.BlackHole:
                    return 4200; // Not a temperature; kept so the renderer never has to special-case it.

                default:
                    return Knot(BrownDwarfShare, BrownDwarfTemperature, position);
            }
        }

        /// <summary>
        /// The lowest quantile at which the draw's component resolves to `first` or above, across the
        /// whole of the age spine.
        /// </summary>
        private static double LowestRemnantQuantile(StellarPopulationComponent first)
        {
            double floor = 1;
            // The age spine is sampled at 401 points, from -1 to +1 in steps of 0.005.
            for (int step = 0; step <= 400; step++)
            {
                double ageBias = -1 + 2.0 * step / 400;
                double remnants = 0;
                for (int component = (int)first; component < ComponentCount; component++)
                {
                    remnants += ShareOf((StellarPopulationComponent)component, ageBias);
                }

                floor = Math.Min(floor, 1 - remnants);
            }

            // A small margin covers ages between samples, where the remnant share may sit a little
            // higher.
            return floor - 0.0001;
        }

        /// <summary>
        /// The share a component holds at a given age bias. Negative blends toward the youthful table,
        /// positive toward the old one, with the hot and A-type components fading out by their own age biases.
        /// </summary>
        private static double Share(int index, double ageBias)
        {
            // Below zero the young and disc rows blend with no fading. Above zero the hot
            // components are also scaled down.
            if (ageBias < 0)
            {
                return GenMath.Lerp(DiskShares[index], YoungShares[index], -ageBias);
            }

            double share = GenMath.Lerp(DiskShares[index], OldShares[index], ageBias);
            switch ((StellarPopulationComponent)index)
            {
                case StellarPopulationComponent.Supergiant:
                case StellarPopulationComponent.HotMainSequence:
                    // For example, at age bias 0.2 the disc-to-old share is halved, and from 0.4
                    // on it is zero.
                    return share * Math.Max(0, 1 - ageBias / HotStarsGoneAgeBias);
                case StellarPopulationComponent.A:
                    return share * Math.Max(0, 1 - ageBias / AStarsGoneAgeBias);
                default:
                    return share;
            }
        }

        private static double BlueSupergiantShare(double ageBias)
        {
            return Math.Clamp(BlueSupergiantShareDisk - BlueSupergiantShareSlope * ageBias, 0, 1);
        }

        private static double SupergiantLogLuminosity(in StellarDraw draw)
        {
            return draw.TemperatureK >= BlueSupergiantMinimumK
                ? GenMath.Lerp(BlueSupergiantBrightestLogL, BlueSupergiantFaintestLogL, draw.Position)
                : GenMath.Lerp(RedSupergiantBrightestLogL, RedSupergiantFaintestLogL, draw.Position);
        }

        private static double MassFromLuminosity(double logLuminosity)
        {
            return Pow(10, (logLuminosity - MassLuminosityZeroPoint) / MassLuminositySlope);
        }

        private static double GiantMass(double detail, double ageBias)
        {
            // Negative age biases clamp to 0, so young giants take disc masses. Disc giants run
            // from 0.9 to 2.5 M⊙, skewed light by detail². Old giants run from 0.8 to 0.9 M⊙.
            return GenMath.Lerp(
                GiantMinimumMassSolar + GiantMassSpreadSolar * detail * detail,
                OldGiantMinimumMassSolar + OldGiantMassSpreadSolar * detail,
                Math.Clamp(ageBias, 0, 1));
        }

        /// <summary>Whether a draw is a supergiant on the blue plane.</summary>
        public static bool IsBlueSupergiant(in StellarDraw draw)
        {
            return draw.Component == StellarPopulationComponent.Supergiant && draw.TemperatureK >= BlueSupergiantMinimumK;
        }

        private static double WhiteDwarfMass(double detail)
        {
            // Masses run from 0.52 to 0.85 M⊙, with detail² weighting them toward the light end.
            return WhiteDwarfMinimumMassSolar + WhiteDwarfMassSpreadSolar * detail * detail;
        }

        private static double NeutronStarMassSolar(double detail)
        {
            return Knot(NeutronStarMassShare, NeutronStarMass, detail);
        }

        private static double NeutronStarRadiusMetres(double detail)
        {
            // Fraction(detail * 11) keeps the radius from simply tracking the mass, which reads
            // detail directly.
            return NeutronStarMinimumRadiusMetres + NeutronStarRadiusSpreadMetres * Fraction(detail * 11);
        }

        /// <summary>
        /// A neutron star's age in years, from its position in the component and the age bias.
        /// </summary>
        public static double NeutronStarAgeYears(double position, double ageBias)
        {
            position = Math.Clamp(position, 0, 1);
            ageBias = SanitiseAgeBias(ageBias);

            double age;
            // The young branch inverts a two-part cumulative distribution. A share b = 0.066 ×
            // -ageBias sits evenly in the first 10^8 years, and the rest sits evenly over 10^10
            // years.
            if (ageBias < 0)
            {
                // A young population puts a share of its neutron stars inside the recent burst; the rest
                // spread evenly over the disc span.
                const double recentBurstShare = YoungRecentBurstShare;
                const double recentBurstUpperYears = RecentBurstYears;
                const double discUpperYears = DiskNeutronStarSpanYears;

                double recentBurstCdf = recentBurstShare * -ageBias;
                double discCdfWidth = (1 - recentBurstCdf) / discUpperYears;
                double recentBurstUpperCdf = recentBurstCdf + discCdfWidth * recentBurstUpperYears;
                // At age bias -1: b = 0.066 and the break falls at position 0.0753. Position 0.05
                // gives about 6.6e7 years, position 0.5 about 4.6e9, and position 1 exactly 1e10.
                age = position <= recentBurstUpperCdf
                    ? position / (recentBurstCdf / recentBurstUpperYears + discCdfWidth)
                    : (position - recentBurstCdf) / discCdfWidth;
            }
            else
            {
                // At age bias +1 the ages run from 8e9 to 1.2e10 years. At 0 they run from 0 to
                // 1e10.
                double clumpedYoungestYears = OldNeutronStarYoungestYears * ageBias;
                double oldSpanYears = GenMath.Lerp(DiskNeutronStarSpanYears, OldNeutronStarSpanYears, ageBias);
                age = clumpedYoungestYears + position * (oldSpanYears - clumpedYoungestYears);
            }

            // The floor keeps the log of the age inside the cooling table and away from zero.
            return Math.Max(age, NeutronStarYoungestYears);
        }

        /// <summary>A neutron star's surface temperature at an age, from the cooling knots.</summary>
        public static double NeutronStarTemperature(double ageYears)
        {
            // For example, an age of 10^6 years gives lg T 5.5, about 316,000K.
            return Pow(10, Knot(NeutronStarLogAge, NeutronStarLogTemperature, DeterministicMath.Log10(Math.Max(ageYears, NeutronStarYoungestYears))));
        }

        private static double BlackHoleMassSolar(double detail, double ageBias)
        {
            // Negative age biases clamp to 0, so young populations use the disc masses.
            return GenMath.Lerp(Knot(BlackHoleMassShare, DiskBlackHoleMass, detail), Knot(BlackHoleMassShare, OldBlackHoleMass, detail), Math.Clamp(ageBias, 0, 1));
        }

        // ----- Physical properties of the remnant stages ----------------------------------------------

        /// <summary>Nauenberg's (1972) mass-radius relation for a cold degenerate star.</summary>
        public static double WhiteDwarfRadius(double massSolar)
        {
            // The lower clamp keeps x above zero, and the upper clamp keeps 1/x - x positive. For
            // example, 0.6 M⊙ gives x ≈ 0.558 and a radius of about 0.0125 R⊙.
            double x = Pow(Math.Clamp(massSolar, 0.05, WhiteDwarfMaximumMassSolar) / ChandrasekharMassSolar, 2.0 / 3.0);
            return NauenbergRadiusSolar * Math.Sqrt(1 / x - x);
        }

        /// <summary>
        /// The spectral type of a white dwarf: hot ones show hydrogen or helium lines, cooler ones
        /// hydrogen, carbon, metal or no lines.
        /// </summary>
        public static string WhiteDwarfSpectralType(double temperature, double detail)
        {
            // Fraction(detail * 3) gives a roll that does not track the mass, which uses detail².
            double roll = Fraction(detail * 3);
            // Below 5,000K the split is 60% DC, 25% DZ and 15% DQ.
            if (temperature < WhiteDwarfFeaturelessMaximumK)
            {
                if (roll < ColdDcShare)
                {
                    return "DC";
                }

                return roll < ColdDcShare + ColdDzShare ? "DZ" : "DQ";
            }

            // At 12,000K and above the split is 80% DA and 20% DB. Between 10,000K and 12,000K it
            // is 70% DA and 30% DC.
            if (temperature >= WhiteDwarfHeliumLineMinimumK)
            {
                return roll < HotWhiteDwarfHydrogenShare ? "DA" : "DB";
            }

            if (temperature >= WhiteDwarfCarbonLineMaximumK)
            {
                return roll < WarmWhiteDwarfHydrogenShare ? "DA" : "DC";
            }

            // From 5,000K to 10,000K the split is 45% DA, 25% DQ, 20% DZ and 10% DC.
            if (roll < CoolDaShare)
            {
                return "DA";
            }

            if (roll < CoolDaShare + CoolDqShare)
            {
                return "DQ";
            }

            return roll < CoolDaShare + CoolDqShare + CoolDzShare ? "DZ" : "DC";
        }

        private static double LuminosityOf(double radiusSolar, double temperature)
        {
            double temperatureRatio = temperature / SolarTemperatureK;
            return radiusSolar * radiusSolar * temperatureRatio * temperatureRatio * temperatureRatio * temperatureRatio;
        }

        internal static string SpectralClassAt(double temperature)
        {
            // Every trailing 'V' is stripped from the dwarf type so that the evolved luminosity
            // class can be appended.
            return DwarfSequence.Default.SpectralTypeAt(temperature).TrimEnd('V');
        }

        // ----- Interpolation ------------------------------------------------------------------------

        private static double Knot(double[] shares, double[] values, double position)
        {
            if (position <= shares[0])
            {
                return values[0];
            }

            for (int index = 1; index < shares.Length; index++)
            {
                if (!(position > shares[index]))
                {
                    double span = shares[index] - shares[index - 1];
                    return span > 0 ? GenMath.Lerp(values[index - 1], values[index], (position - shares[index - 1]) / span) : values[index];
                }
            }

            return values[values.Length - 1];
        }

        /// <summary>
        /// Both share rows must begin at 0 and be as long as the values, since the first lower edge
        /// is assumed to be 0.
        /// </summary>
        private static double Knot(double[] sharesA, double[] sharesB, double blend, double[] values, double position)
        {
            if (position <= 0)
            {
                return values[0];
            }

            double previous = 0;
            for (int index = 1; index < values.Length; index++)
            {
                double upper = GenMath.Lerp(sharesA[index], sharesB[index], blend);
                if (position > upper)
                {
                    previous = upper;
                    continue;
                }

                double span = upper - previous;
                return span > 0 ? GenMath.Lerp(values[index - 1], values[index], (position - previous) / span) : values[index];
            }

            return values[values.Length - 1];
        }

        private static double Fraction(double value)
        {
            // For finite input this lies in [0, 1). Multiplying detail by different factors
            // derives separate-looking rolls from the same detail.
            return value - Math.Floor(value);
        }

        /// <summary>
        /// A series is used below 1e-4 because 1 - x would lose the small x to rounding.
        /// </summary>
        private static double LogOneMinus(double x) => x < 1e-4 ? -x - x * x / 2 - x * x * x / 3 : Log(1 - x);

        /// <summary>
        /// A series is used below 1e-4 because 1 - e^y cancels to nothing for small y.
        /// </summary>
        private static double OneMinusExp(double y) => Math.Abs(y) < 1e-4 ? -y - y * y / 2 - y * y * y / 6 : 1 - Exp(y);
    }
