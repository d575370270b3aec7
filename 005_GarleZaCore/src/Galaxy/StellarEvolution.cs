using GarleZa.Core.Bodies;

namespace GarleZa.Core.Galaxy
{
    /// <summary>
    /// Places a star in its evolutionary stage by comparing its radius with the main-sequence radius at the same
    /// effective temperature: a star well above that radius has expanded past the turn off.
    /// </summary>
    public static class StellarEvolution
    {
        /// <summary>Radius above the local main-sequence radius marking a star as having expanded past the turn off.</summary>
        public const double SubgiantMinimumRadiusRatio = 1.6;

        /// <summary>The coolest photosphere on the asymptotic giant branch, kelvin.</summary>
        public const double AsymptoticGiantRedEdgeK = 3000;

        /// <summary>The largest radius any star takes, in solar radii (the biggest red supergiants).</summary>
        public const double MaximumRadiusSolar = 1500;

        /// <summary>Radius above the local main-sequence radius marking a true giant.</summary>
        public const double GiantMinimumRadiusRatio = 3;

        /// <summary>Radius above the local main-sequence radius marking a luminous giant as a supergiant.</summary>
        public const double SupergiantMinimumRadiusRatio = 4;

        /// <summary>The smallest radius, solar radii, read as a subgiant.</summary>
        public const double SubgiantMinimumRadiusSolar = 2;

        /// <summary>The coolest effective temperature read as a subgiant.</summary>
        public const double SubgiantMinimumTemperatureK = 7300;

        /// <summary>The main-sequence radius at an effective temperature, solar radii.</summary>
        public static double MainSequenceRadiusSolar(double temperatureK) =>
            DwarfSequence.Default.AtTemperature(temperatureK).RadiusSolar;

        public static StarSurface.Stage StageOf(double temperatureK, double radiusSolar, double? luminositySolar)
        {
            // The radius cuts come first, so remnants and very large stars are classed even with a
            // zero or NaN temperature.
            if (radiusSolar < 0.03) return StarSurface.Stage.Remnant;
            if (radiusSolar >= 100) return StarSurface.Stage.Supergiant;
            // A non-positive or NaN temperature skips the main-sequence lookup.
            if (!(temperatureK > 0)) return StarSurface.Stage.Dwarf;

            var expansion = radiusSolar / MainSequenceRadiusSolar(temperatureK);
            // Giants need both 8 R☉ and three times the local main-sequence radius. A null
            // luminosity fails the ≥ 10000 test, so it yields Giant.
            if (radiusSolar >= 8 && expansion >= GiantMinimumRadiusRatio)
                return luminositySolar >= 10000 && expansion >= SupergiantMinimumRadiusRatio ? StarSurface.Stage.Supergiant : StarSurface.Stage.Giant;
            // Expanded stars cooler than 7300 K that fall short of the giant cuts stay dwarfs.
            if (expansion >= SubgiantMinimumRadiusRatio && radiusSolar >= SubgiantMinimumRadiusSolar
                && temperatureK >= SubgiantMinimumTemperatureK)
                return StarSurface.Stage.Subgiant;
            return StarSurface.Stage.Dwarf;
        }

        /// <summary>The Yerkes luminosity class a stage corresponds to.</summary>
        public static string LuminosityClassSuffix(StarSurface.Stage stage) => stage switch
        {
            StarSurface.Stage.Supergiant => "I",
            StarSurface.Stage.BrightGiant => "II",
            StarSurface.Stage.Giant => "III",
            StarSurface.Stage.Subgiant => "IV",
            _ => "V",
        };
    }
}
