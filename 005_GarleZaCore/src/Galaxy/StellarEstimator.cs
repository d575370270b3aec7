using System;
using System.Globalization;
using GarleZa.Core.Maths;

namespace GarleZa.Core.Galaxy
{
    /// <summary>
    /// Estimates a star's parameters from its Gaia photometry and parallax.
    /// </summary>
    public static class StellarEstimator
    {
        /// <summary>How far above the main sequence, in magnitudes, a star must sit to be read as a giant.</summary>
        public const double GiantBrightnessMagnitudes = 2.5;

        /// <summary>The bluest G−RP colour read as a giant.</summary>
        public const double GiantMinimumGMinusRp = 0.5;

        /// <summary>How far below the main sequence, in magnitudes, a star must sit to be read as a white dwarf.</summary>
        public const double WhiteDwarfFaintnessMagnitudes = 4;

        /// <summary>The mass given to every giant, solar masses.</summary>
        public const double TypicalGiantMassSolar = 1.5;

        /// <summary>How far above the main sequence, in magnitudes, a star must sit to be read as a subgiant.</summary>
        public const double SubgiantBrightnessMagnitudes = 1;

        /// <summary>The G−RP colour band inside which a star can be read as a subgiant.</summary>
        private const double SubgiantMinimumGMinusRp = -0.05;
        private const double SubgiantMaximumGMinusRp = 0.95;

        /// <summary>The colour offset applied before a subgiant's temperature is read off the dwarf sequence.</summary>
        private const double SubgiantColourZeroPoint = 0.025;

        /// <summary>How much brighter, in log luminosity, a subgiant is than the main-sequence star of its mass.</summary>
        private const double SubgiantLogLuminosityExcess = 0.3;

        /// <summary>The radius, solar radii, below which a giant is given luminosity class IV.</summary>
        private const double SubgiantMaximumRadiusSolar = 5;

        /// <summary>
        /// Across this G−RP band a white dwarf's temperature blends from the hydrogen-atmosphere table to the dwarf sequence.
        /// </summary>
        private const double WhiteDwarfBlendStartGMinusRp = 0.1;
        private const double WhiteDwarfBlendEndGMinusRp = 0.2;

        /// <summary>The coolest temperature accepted for a white dwarf.</summary>
        public const double WhiteDwarfMinimumTemperatureK = 3500;

        /// <summary>The faintest absolute G magnitude accepted for a white dwarf.</summary>
        public const double WhiteDwarfMaximumAbsoluteG = 17.5;

        /// <summary>The Chandrasekhar mass, solar masses.</summary>
        internal const double ChandrasekharMassSolar = 1.44;

        /// <summary>The radius scale of Nauenberg's mass-radius relation, solar radii.</summary>
        internal const double NauenbergRadiusSolar = 0.0112;

        /// <summary>The lowest estimated white-dwarf mass, solar masses.</summary>
        private const double WhiteDwarfMinimumMassSolar = 0.45;

        /// <summary>The highest estimated white-dwarf mass, solar masses.</summary>
        private const double WhiteDwarfMaximumMassSolar = 1.3;

        /// <summary>Divided by the temperature to give the temperature index of a white dwarf's spectral type.</summary>
        private const double WhiteDwarfTemperatureIndexK = 50400;

        /// <summary>The spectral type assumed for a star that cannot be measured.</summary>
        public const string UnmeasuredSpectralType = "M4V";

        /// <summary>
        /// Reads a star as a white dwarf, giant, subgiant or dwarf from where its absolute G magnitude sits against the dwarf
        /// sequence at its colour; without G photometry the K and then the W2 magnitude place it on the dwarf sequence, and
        /// without any it takes the unmeasured default.
        /// </summary>
        public static StellarParameters Estimate(double parallaxMas, double? gMagnitude, double? gMinusRp, double? kMagnitude, double? w2Magnitude, DwarfSequence? sequence = null)
        {
            sequence ??= DwarfSequence.Default;
            // Zero, negative and NaN parallaxes all fail this test; the logarithm in
            // AbsoluteMagnitude needs a positive parallax.
            if (!(parallaxMas > 0)) return Unmeasured(sequence);

            // G takes precedence; K and W2 are used only when G is missing or non-finite.
            if (gMagnitude is double gMag && double.IsFinite(gMag))
            {
                // A parallax of 10 mas is 100 pc: log₁₀(0.1) = −1, so M = m − 5.
                var absoluteG = AbsoluteMagnitude(gMag, parallaxMas);
                if (gMinusRp is double colour && double.IsFinite(colour))
                {
                    // Positive faintness means fainter than the dwarf sequence. The white dwarf
                    // test runs first, then giant, then subgiant, so a star more than 2.5 mag
                    // above the sequence but bluer than 0.5 can still land in the subgiant band.
                    var faintness = absoluteG - sequence.AbsoluteGAtColour(colour);
                    if (faintness > WhiteDwarfFaintnessMagnitudes)
                        return WhiteDwarf(absoluteG, colour, sequence);
                    if (faintness < -GiantBrightnessMagnitudes && colour >= GiantMinimumGMinusRp)
                        return Giant(absoluteG, colour, sequence);
                    if (faintness < -SubgiantBrightnessMagnitudes && colour >= SubgiantMinimumGMinusRp && colour <= SubgiantMaximumGMinusRp)
                        return Subgiant(absoluteG, colour, sequence);
                }
                // Without a colour, or inside every threshold, the star is read as a dwarf.
                return sequence.AtAbsoluteG(absoluteG);
            }
            if (kMagnitude is double k && double.IsFinite(k))
                return sequence.AtAbsoluteK(AbsoluteMagnitude(k, parallaxMas));
            if (w2Magnitude is double w2 && double.IsFinite(w2))
                return sequence.AtAbsoluteW2(AbsoluteMagnitude(w2, parallaxMas));

            return Unmeasured(sequence);
        }

        /// <summary>M = m + 5·log₁₀(ϖ/100 mas).</summary>
        public static double AbsoluteMagnitude(double apparent, double parallaxMas) =>
            apparent + 5 * DeterministicMath.Log10(parallaxMas / 100d);

        /// <summary>
        /// The effective temperature at a white dwarf's colour: the hydrogen-atmosphere table on the blue side, the dwarf
        /// sequence on the red side, and a linear blend between them across the blend band.
        /// </summary>
        public static double WhiteDwarfTemperatureAtColour(double gMinusRp, DwarfSequence? sequence = null)
        {
            sequence ??= DwarfSequence.Default;
            var hydrogen = HydrogenWhiteDwarfTemperature(gMinusRp);
            if (gMinusRp <= WhiteDwarfBlendStartGMinusRp) return hydrogen;
            var helium = sequence.TemperatureAtColour(gMinusRp);
            if (gMinusRp >= WhiteDwarfBlendEndGMinusRp) return helium;
            // At colour 0.15, t = 0.5, so the result is midway between the hydrogen table (about
            // 9180 K) and the dwarf sequence.
            var t = (gMinusRp - WhiteDwarfBlendStartGMinusRp) / (WhiteDwarfBlendEndGMinusRp - WhiteDwarfBlendStartGMinusRp);
            return hydrogen + (helium - hydrogen) * t;
        }

        /// <summary>
        /// A white dwarf's mass from its radius, Nauenberg's mass-radius relation inverted, clamped to the plausible range.
        /// </summary>
        public static double WhiteDwarfMassSolar(double radiusSolar)
        {
            // Nauenberg gives R = Rₙ·√(μ^(−2/3) − μ^(2/3)) with μ = M/M_Ch. Putting y = μ^(2/3)
            // and x = (R/Rₙ)² gives y² + x·y − 1 = 0, whose positive root follows, and M =
            // M_Ch·y^(3/2). R = 0.0112 gives x = 1, y ≈ 0.618 and M ≈ 0.70. R = 0 would give 1.44,
            // which is clamped to 1.3.
            double x = radiusSolar / NauenbergRadiusSolar;
            x *= x;
            double y = (-x + Math.Sqrt(x * x + 4)) / 2;
            return Math.Clamp(ChandrasekharMassSolar * y * Math.Sqrt(y), WhiteDwarfMinimumMassSolar, WhiteDwarfMaximumMassSolar);
        }

        private static double HydrogenWhiteDwarfTemperature(double gMinusRp)
        {
            var rows = WhiteDwarfColourTemperature;
            // Colours outside the table take the end rows.
            if (gMinusRp <= rows[0].ColourGMinusRp) return rows[0].TemperatureK;
            for (var i = 1; i < rows.Length; i++)
            {
                // Rows must ascend in colour; strictly ascending colours keep the divisor
                // non-zero.
                if (gMinusRp > rows[i].ColourGMinusRp) continue;
                var (lowerColour, lowerK) = rows[i - 1];
                var (upperColour, upperK) = rows[i];
                return lowerK + (upperK - lowerK) * (gMinusRp - lowerColour) / (upperColour - lowerColour);
            }
            return rows[^1].TemperatureK;
        }

        /// <summary>
        /// Any sequence passed in must have an M4V row, or unmeasured stars throw.
        /// </summary>
        private static StellarParameters Unmeasured(DwarfSequence sequence) =>
            sequence.AtSpectralType(UnmeasuredSpectralType) ?? throw new InvalidOperationException("The dwarf sequence has no M4V row.");

        /// <summary>L/L☉ from the bolometric magnitude, the absolute G magnitude plus its bolometric correction.</summary>
        private static double Luminosity(double absoluteG, double temperature, DwarfSequence sequence)
        {
            var bolometricMagnitude = absoluteG + sequence.BolometricCorrectionG(temperature);
            // The divisor is GiantBrightnessMagnitudes, 2.5, so changing the giant threshold
            // rescales every luminosity here. A bolometric magnitude of 4.74 gives L = 1; −0.26
            // gives L = 100.
            return DeterministicMath.Pow(10, (StellarConstants.SolarAbsoluteBolometricMagnitude - bolometricMagnitude) / GiantBrightnessMagnitudes);
        }

        /// <summary>R/R☉ = √(L/L☉) / (T/5772)².</summary>
        private static double RadiusSolar(double luminosity, double temperature)
        {
            // At L = 100 and 4000 K the ratio is about 0.693, so R ≈ 10 / 0.480 ≈ 20.8 R☉.
            var ratio = temperature / StellarConstants.SolarEffectiveTemperatureK;
            return Math.Sqrt(luminosity) / (ratio * ratio);
        }

        private static StellarParameters Giant(double absoluteG, double colour, DwarfSequence sequence)
        {
            var temperature = sequence.TemperatureAtColour(colour);
            var luminosity = Luminosity(absoluteG, temperature, sequence);
            // A radius under 5 R☉ gets class IV and anything larger gets III, but Class stays
            // Giant. The literal 5 matches SubgiantMaximumRadiusSolar, and TrimEnd('V') drops the
            // dwarf V first.
            var radius = RadiusSolar(luminosity, temperature);
            return new StellarParameters
            {
                Class = StellarClass.Giant,
                SpectralType = sequence.SpectralTypeAt(temperature).TrimEnd('V') + (radius < 5 ? "IV" : "III"),
                TemperatureK = temperature,
                RadiusSolar = radius,
                MassSolar = TypicalGiantMassSolar,
                LuminositySolar = luminosity,
            };
        }

        private static StellarParameters Subgiant(double absoluteG, double colour, DwarfSequence sequence)
        {
            // The colour is shifted 0.025 bluer before the lookup. The mass is that of a
            // main-sequence star 0.3 dex, about half, as luminous; Class stays MainSequence.
            var temperature = sequence.TemperatureAtColour(colour - SubgiantColourZeroPoint);
            var luminosity = Luminosity(absoluteG, temperature, sequence);
            var radius = RadiusSolar(luminosity, temperature);
            return new StellarParameters
            {
                Class = StellarClass.MainSequence,
                SpectralType = sequence.SpectralTypeAt(temperature).TrimEnd('V') + "IV",
                TemperatureK = temperature,
                RadiusSolar = radius,
                MassSolar = sequence.MassSolarAtLogLuminosity(DeterministicMath.Log10(luminosity) - SubgiantLogLuminosityExcess),
                LuminositySolar = luminosity,
            };
        }

        private static StellarParameters WhiteDwarf(double absoluteG, double colour, DwarfSequence sequence)
        {
            var temperature = WhiteDwarfTemperatureAtColour(colour, sequence);
            // A remnant that is too cool or too faint falls back to the unmeasured default rather
            // than a white dwarf.
            if (temperature < WhiteDwarfMinimumTemperatureK || absoluteG > WhiteDwarfMaximumAbsoluteG)
                return Unmeasured(sequence);
            var luminosity = Luminosity(absoluteG, temperature, sequence);
            var radius = RadiusSolar(luminosity, temperature);
            // The type's numeral is 50400 / T with one optional decimal, in invariant culture:
            // 12000 K gives 4.2 and 10080 K gives 5.
            return new StellarParameters
            {
                Class = StellarClass.WhiteDwarf,
                SpectralType = StellarPopulation.WhiteDwarfSpectralType(temperature, 0) + (WhiteDwarfTemperatureIndexK / temperature).ToString("0.#", CultureInfo.InvariantCulture),
                TemperatureK = temperature,
                RadiusSolar = radius,
                MassSolar = WhiteDwarfMassSolar(radius),
                LuminositySolar = luminosity,
            };
        }

        /// <summary>Hydrogen-atmosphere white-dwarf temperatures by G−RP colour, bluest first.</summary>
        private static readonly (double ColourGMinusRp, double TemperatureK)[] WhiteDwarfColourTemperature =
        [
            (-0.318, 39300), (-0.273, 28600), (-0.22, 23100), (-0.183, 20000), (-0.152, 17750), (-0.129, 16400), (-0.108, 15300),
            (-0.091, 14400), (-0.070, 13700), (-0.050, 13100), (-0.030, 12400), (-0.010, 11900), (0.016, 11500), (0.045, 10900),
            (0.080, 10200), (0.128, 9500), (0.176, 8800), (0.254, 7700),
        ];
    }
}
