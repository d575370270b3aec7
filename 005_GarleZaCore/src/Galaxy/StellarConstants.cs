namespace GarleZa.Core.Galaxy
{
    /// <summary>Physical constants used by the star body model, in SI units.</summary>
    public static class StellarConstants
    {
        /// <summary>Solar radius (IAU 2015 nominal), metres.</summary>
        public const double SolarRadiusMetres = 6.9634e8;

        /// <summary>Solar mass parameter GM☉, m³/s².</summary>
        public const double SolarMassParameter = 1.32712440018e20;

        /// <summary>The Sun's effective temperature, kelvin.</summary>
        public const double SolarEffectiveTemperatureK = 5772;

        /// <summary>The Sun's absolute bolometric magnitude, IAU 2015 B2 zero point. Defines the luminosity scale.</summary>
        public const double SolarAbsoluteBolometricMagnitude = 4.74;

        /// <summary>Earth's mean radius, metres.</summary>
        public const double EarthRadiusMetres = 6.371e6;

        /// <summary>Earth's mass parameter GM, m³/s².</summary>
        public const double EarthMassParameter = 3.986004418e14;

        /// <summary>The gravitational constant, N·m²/kg².</summary>
        public const double GravitationalConstant = 6.6743e-11;

        /// <summary>The astronomical unit, metres.</summary>
        public const double MetresPerAstronomicalUnit = 149597870700.0;

        /// <summary>The hydrogen-burning minimum mass, in solar masses.</summary>
        public const double HydrogenBurningLimitSolarMasses = 0.075;

        /// <summary>μ = GM of a star, m³/s².</summary>
        public static double StarMu(double massSolar) => massSolar * SolarMassParameter;

        /// <summary>Physical radius of a star, metres.</summary>
        public static double StarRadius(double radiusSolar) => radiusSolar * SolarRadiusMetres;
    }
}
