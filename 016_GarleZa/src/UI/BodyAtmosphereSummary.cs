/*
 * Builds localized editor text for an atmosphere definition: buoyancy at the reference level and
 * at a middle height, reference-level pressure and where it comes from, and the atmosphere top at
 * three world scales. Each method works only from its arguments, and two private helpers shape the
 * numbers.
 */
using System;
using System.Globalization;
using GarleZa.Core.Bodies;

namespace GarleZa.UI
{
    internal static class BodyAtmosphereSummary
    {
        /// <summary>
        /// Dividing by this gives atmospheres, so 101325 Pa reads as 1 atm.
        /// </summary>
        private const double StandardAtmospherePa = 101325;

        /// <summary>
        /// The order sets the joining in DescribeCompact: the first entry follows a space, and the
        /// last follows " and ".
        /// </summary>
        private static readonly SolarSystemScale[] WorldScales =
        {
            SolarSystemScale.Full,
            SolarSystemScale.CompactTen,
            SolarSystemScale.CompactTwenty
        };

        /// <summary>
        /// The default radius and gravity are used only to compile an authored profile.
        /// </summary>
        internal static string Describe(AtmosphereDef atmosphere, double radius = 6.371e6,
                                        double gravity = 9.80665)
        {
            // A profile with zero surface density still gets past this check and is described.
            if (atmosphere.Profile == null && atmosphere.SurfaceDensity == 0)
                return Loc.T("No gas: density is zero, so there is no drag or buoyancy.");
            // A zero multiplier returns before any Atmosphere is built.
            if (atmosphere.BuoyancyMultiplier == 0)
                return Loc.T("Buoyancy is disabled by the advanced multiplier. Gas density still controls drag and heating.");
            var env = new Atmosphere(atmosphere.SurfaceDensity, atmosphere.ScaleHeight,
                atmosphere.TopAltitude, 0, 0, null, atmosphere.BuoyancyMultiplier, false, 0,
                atmosphere.Profile?.Compile(radius, gravity));
            // With a falloff height of 8500 and a top of 100000, the middle height is 8500. With a
            // top of 10000, it is 5000.
            double middle = Math.Min(atmosphere.ScaleHeight, atmosphere.TopAltitude * 0.5);
            return Loc.F<string>("At reference level, 1 m³ of displaced gas supports {0} kg.",
                    Magnitude(env.BuoyantDensityAtAltitude(0)))
                + " " + Loc.F<string, string>("At {0} m above it: {1} kg.", Magnitude(middle),
                    Magnitude(env.BuoyantDensityAtAltitude(middle)))
                + " " + Loc.T("Objects with lower average density rise; denser objects sink. Fuel changes a rocket's balance.");
        }

        internal static string DescribePressure(AtmosphereDef atmosphere, double surfaceGravity,
                                                double radius = 6.371e6)
        {
            // An authored profile takes precedence over density and pressure. Its altitude-0
            // sample gives the shown pressure in kPa and the temperature.
            if (atmosphere.Profile is { } profile)
            {
                var sample = profile.Compile(radius, surfaceGravity).Sample(0);
                return Loc.F<string, string>("Profile reference level: {0} kPa, {1} K.",
                           Magnitude(sample.PressurePa / 1000), Magnitude(sample.TemperatureK))
                    + " " + Loc.T("Pressure and density follow the authored profile and are zero above the atmosphere top.");
            }
            double pressure = atmosphere.ResolvedSurfacePressure(surfaceGravity);
            // An empty result means no pressure line is shown.
            if (atmosphere.SurfaceDensity == 0 || pressure <= 0) return "";
            double atmospheres = pressure / StandardAtmospherePa;
            // A pressure that was not authored is derived, and the text tells the user how to
            // override it.
            string source = atmosphere.SurfacePressure.HasValue
                ? Loc.T("as authored")
                : Loc.T("from density × surface gravity × falloff height; set a pressure to override it");
            return Loc.F<string, string, string>("Reference-level pressure: {0} atm ({1} kPa), {2}.",
                       Magnitude(atmospheres), Magnitude(pressure / 1000), source)
                + " " + Loc.T("It falls off with density and is zero above the atmosphere top.");
        }

        internal static string DescribeCompact(AtmosphereDef atmosphere, double radius)
        {
            string result = Loc.T("Atmosphere top:");
            for (int index = 0; index < WorldScales.Length; index++)
            {
                var scale = WorldScales[index];
                // The top is multiplied by the scale's atmosphere factor, which depends on the
                // compact-scaling setting, the top, the falloff height and the radius.
                double worldHeight = atmosphere.TopAltitude * scale.AtmosphereFactorFor(
                    atmosphere.CompactScaling, atmosphere.TopAltitude, atmosphere.ScaleHeight, radius);
                // A radius of zero or less gives NaN, which drops the percentage clause below.
                double fraction = radius > 0 ? worldHeight / (radius * scale.LengthFactor)
                    : double.NaN;
                string value = double.IsFinite(fraction)
                    ? Loc.F<string, string, string>("{0} at {1} ({2} of the radius)",
                        BodyFieldText.Length(ThreeFigures(worldHeight)), scale.RatioLabel,
                        fraction.ToString("0.#%", CultureInfo.CurrentCulture))
                    : Loc.F<string, string>("{0} at {1}",
                        BodyFieldText.Length(ThreeFigures(worldHeight)), scale.RatioLabel);
                // With three scales the result reads "Atmosphere top: A, B and C."
                result += (index == 0 ? " " : index == WorldScales.Length - 1 ? Loc.T(" and ") : ", ") + value;
            }
            return result + ".";
        }

        private static double ThreeFigures(double value)
        {
            // Zero, negative, NaN and infinite values are returned unchanged, before Log10 can
            // run.
            if (!(value > 0) || !double.IsFinite(value)) return value;
            // For 123456 the exponent is 5 and the step is 1000, so the result is 123000.
            double exponent = Math.Floor(Math.Log10(value));
            double step = Math.Pow(10, exponent - 2);
            return Math.Round(value / step) * step;
        }

        /// <summary>
        /// Positive values below 0.001, or values of 1e9 and above, use scientific form, so 0.0004
        /// gives "4E-4". Other values use grouped digits with up to three decimals, so 1.225 stays
        /// "1.225".
        /// </summary>
        private static string Magnitude(double value)
            => value.ToString(value > 0 && value < 0.001 || value >= 1e9 ? "0.###E+0" : "#,0.###", CultureInfo.CurrentCulture);
    }
}
