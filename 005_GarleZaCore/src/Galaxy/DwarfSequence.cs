using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using GarleZa.Core.Maths;

namespace GarleZa.Core.Galaxy
{
    /// <summary>
    /// The main-sequence dwarf relation, read from an embedded table and interpolated along
    /// magnitude, colour, temperature, mass or luminosity.
    /// </summary>
    public sealed class DwarfSequence
    {
        /// <summary>The Sun's effective temperature, kelvin: T = 5772 K · (L / R²)^¼ in solar units.</summary>
        public const double SolarTemperatureK = 5772;

        /// <summary>
        /// Matched by suffix, ignoring case, so any resource name prefix works; the first match
        /// wins.
        /// </summary>
        private const string ResourceSuffix = "galaxy.dwarf_sequence.csv";
        private const string Header = "spt,teff_k,log_l,radius_rsun,mass_msun,g_rp,m_g,m_ks,m_w2";

        /// <summary>
        /// Parsed once, on first use of Default; Lazy caches a load failure, so later accesses
        /// rethrow it.
        /// </summary>
        private static readonly System.Lazy<DwarfSequence> DefaultLazy =
            new System.Lazy<DwarfSequence>(LoadEmbedded, isThreadSafe: true);

        /// <summary>
        /// Hot dwarf types above the table's hottest row, placed by temperature.
        /// </summary>
        private static readonly (double Teff, string Type)[] HotDwarfTypes =
        {
            (44_900, "O3V"), (42_900, "O4V"), (41_400, "O5V"),
            (39_500, "O6V"), (37_100, "O7V"), (35_100, "O8V"),
        };

        private readonly Row[] _rows;

        private DwarfSequence(Row[] rows) { _rows = rows; }

        /// <summary>The embedded, generated sequence.</summary>
        public static DwarfSequence Default => DefaultLazy.Value;

        /// <summary>
        /// Magnitudes are used as is, which assumes they rise along the rows; rows with no value in
        /// the band are skipped.
        /// </summary>
        public StellarParameters AtAbsoluteG(double absoluteG) =>
            Interpolate(r => r.AbsoluteG, absoluteG);

        public StellarParameters AtAbsoluteK(double absoluteK) =>
            Interpolate(r => r.AbsoluteK, absoluteK);

        public StellarParameters AtAbsoluteW2(double absoluteW2) =>
            Interpolate(r => r.AbsoluteW2, absoluteW2);

        /// <summary>The line at a temperature.</summary>
        public StellarParameters AtTemperature(double temperatureK) =>
            // Locate needs an ascending key; temperature descends, so negate it into a ranking.
            Interpolate(r => -r.TemperatureK, -temperatureK);

        /// <summary>
        /// Mass falls along the rows, so it is negated like temperature.
        /// </summary>
        public StellarParameters AtMass(double massSolar) => Interpolate(r => -r.MassSolar, -massSolar);

        /// <summary>
        /// Derived values read off the same line.
        /// </summary>
        public double MassSolarAtTemperature(double temperatureK)
        {
            var (a, b, f) = Locate(r => -r.TemperatureK, -temperatureK);
            return GenMath.Lerp(_rows[a].MassSolar, _rows[b].MassSolar, f);
        }

        public double TemperatureAtMass(double massSolar)
        {
            var (a, b, f) = Locate(r => -r.MassSolar, -massSolar);
            return GenMath.Lerp(_rows[a].TemperatureK, _rows[b].TemperatureK, f);
        }

        public double LogLuminosityAtMass(double massSolar)
        {
            var (a, b, f) = Locate(r => -r.MassSolar, -massSolar);
            return GenMath.Lerp(_rows[a].LogLuminosity, _rows[b].LogLuminosity, f);
        }

        /// <summary>The hottest point of the line, as mass, temperature and log-luminosity.</summary>
        public (double Mass, double Temperature, double LogLuminosity) Hottest =>
            (_rows[0].MassSolar, _rows[0].TemperatureK, _rows[0].LogLuminosity);

        public double MassSolarAtLogLuminosity(double logLuminosity)
        {
            var (a, b, f) = Locate(r => -r.LogLuminosity, -logLuminosity);
            return GenMath.Lerp(_rows[a].MassSolar, _rows[b].MassSolar, f);
        }

        /// <summary>
        /// A catalogued point, looked up by its spectral type; null when no row carries it.
        /// <see cref="SpectralTypeAt"/> is the inverse direction.
        /// </summary>
        public StellarParameters AtSpectralType(string spectralType)
        {
            // Exact ordinal match, first row wins, null for unknown or null input. Interpolating
            // at a row's own temperature returns that row with f = 1.
            for (var i = 0; i < _rows.Length; i++)
                if (_rows[i].SpectralType == spectralType)
                    return AtTemperature(_rows[i].TemperatureK);
            return null;
        }

        /// <summary>The locus, so a star known only by its colour can be placed alongside
        /// one known by temperature.</summary>
        public double TemperatureAtColour(double gMinusRp)
        {
            var (a, b, f) = Locate(r => r.GMinusRp, gMinusRp);
            return GenMath.Lerp(_rows[a].TemperatureK, _rows[b].TemperatureK, f);
        }

        public double AbsoluteGAtColour(double gMinusRp)
        {
            var (a, b, f) = Locate(r => r.GMinusRp, gMinusRp);
            return GenMath.Lerp(_rows[a].AbsoluteG, _rows[b].AbsoluteG, f);
        }

        /// <summary>
        /// The bolometric correction in G at a temperature, read off the rows that carry an
        /// absolute G magnitude, in the <c>M_bol = 4.74 − 2.5 log L/L☉</c> convention.
        /// </summary>
        public double BolometricCorrectionG(double temperatureK)
        {
            // Rows without an absolute G get a NaN key and are skipped, so the correction is only
            // interpolated between rows where it is finite.
            var (a, b, f) = Locate(r => double.IsFinite(r.AbsoluteG)
                ? -r.TemperatureK : double.NaN, -temperatureK);
            return GenMath.Lerp(_rows[a].BolometricCorrectionG, _rows[b].BolometricCorrectionG, f);
        }

        /// <summary>
        /// The catalogued type at a temperature: the nearer row along the line, and the nearest
        /// hot dwarf type above the line's hottest row.
        /// </summary>
        public string SpectralTypeAt(double temperatureK)
        {
            // The line is not extrapolated above its hottest row. The nearest of that row and the
            // hot types is picked, and ties keep the earlier candidate. For example, 40,000 K is
            // 500 K from O6V and 1,400 K from O5V, so it gives O6V.
            if (temperatureK > _rows[0].TemperatureK)
            {
                var nearest = _rows[0].SpectralType;
                var nearestDistance = Math.Abs(temperatureK - _rows[0].TemperatureK);
                foreach (var (teff, type) in HotDwarfTypes)
                {
                    var distance = Math.Abs(temperatureK - teff);
                    if (distance < nearestDistance) { nearestDistance = distance; nearest = type; }
                }
                return nearest;
            }

            var (a, b, f) = Locate(r => -r.TemperatureK, -temperatureK);
            // At exactly f = 0.5 the cooler row is chosen, matching Interpolate.
            return f >= 0.5 ? _rows[b].SpectralType : _rows[a].SpectralType;
        }

        private StellarParameters Interpolate(System.Func<Row, double> key, double value)
        {
            var (a, b, f) = Locate(key, value);
            var lo = _rows[a];
            var hi = _rows[b];

            var mass = GenMath.Lerp(lo.MassSolar, hi.MassSolar, f);
            var type = f < 0.5 ? lo.SpectralType : hi.SpectralType;
            // Below 0.075 solar masses the result is a brown dwarf, and every trailing 'V' is
            // trimmed from its type.
            var isLate = mass < 0.075;

            // Luminosity is interpolated in log space. Halfway between log L 0 and 1 gives 10^0.5
            // ≈ 3.16, not 5.5.
            return new StellarParameters
            {
                Class = isLate ? StellarClass.BrownDwarf : StellarClass.MainSequence,
                SpectralType = isLate ? type.TrimEnd('V') : type,
                TemperatureK = GenMath.Lerp(lo.TemperatureK, hi.TemperatureK, f),
                RadiusSolar = GenMath.Lerp(lo.RadiusSolar, hi.RadiusSolar, f),
                MassSolar = mass,
                LuminositySolar = DeterministicMath.Pow(10.0, GenMath.Lerp(lo.LogLuminosity, hi.LogLuminosity, f)),
            };
        }

        /// <summary>The segment and fraction whose pair of rows brackets <paramref name="value"/>.</summary>
        private (int A, int B, double F) Locate(System.Func<Row, double> key, double value)
        {
            // Rows without a finite value for the key are skipped.
            var previous = -1;
            var first = -1;
            for (var i = 0; i < _rows.Length; i++)
            {
                var here = key(_rows[i]);
                if (!double.IsFinite(here))
                    continue;
                if (first < 0)
                {
                    first = i;
                    // A value at or below the first finite key clamps to that row with f = 0.
                    if (value <= here)
                        return (i, i, 0.0);
                }
                if (previous >= 0)
                {
                    var there = key(_rows[previous]);
                    // A product ≤ 0 means the value lies between the two keys, ends included;
                    // equal keys are skipped to avoid dividing by zero. Keys 2 and 4 with value 3
                    // give f = 0.5. A NaN value never brackets and falls through to the last row.
                    if ((value - there) * (value - here) <= 0 && here != there)
                        return (previous, i, (value - there) / (here - there));
                }
                previous = i;
            }
            // Throws only when no row has a finite value for the key.
            if (previous < 0)
                throw new System.InvalidOperationException("The dwarf sequence has no values for this key.");
            // Past the end, it clamps to the last row with a value.
            return (previous, previous, 0.0);
        }

        /// <summary>
        /// Parses the dwarf-sequence CSV. Empty or unparsable photometry fields become NaN.
        /// </summary>
        public static DwarfSequence Parse(TextReader reader)
        {
            ArgumentNullException.ThrowIfNull(reader);
            // The header must match exactly, including column order, which the field indices below
            // rely on.
            if (reader.ReadLine() != Header)
                throw new InvalidDataException("Unexpected dwarf-sequence CSV header.");

            var rows = new List<Row>();
            string line;
            var number = 1;
            while ((line = reader.ReadLine()) is not null)
            {
                number++;
                if (string.IsNullOrWhiteSpace(line)) continue;
                // There is no quoting, so a comma inside a field changes the count and the row is
                // rejected.
                var fields = line.Split(',');
                if (fields.Length != 9)
                    throw new InvalidDataException(
                        $"Dwarf-sequence row {number} has {fields.Length} fields, expected 9.");

                // Row order is not checked here, yet Locate assumes each key is ordered along the
                // rows.
                rows.Add(new Row
                {
                    SpectralType = fields[0].Trim(),
                    TemperatureK = Required(fields[1], number),
                    LogLuminosity = Required(fields[2], number),
                    RadiusSolar = Required(fields[3], number),
                    MassSolar = Required(fields[4], number),
                    GMinusRp = Optional(fields[5]),
                    AbsoluteG = Optional(fields[6]),
                    AbsoluteK = Optional(fields[7]),
                    AbsoluteW2 = Optional(fields[8]),
                });
            }
            // At least two rows; an optional column may still have no finite values, which Locate
            // reports.
            if (rows.Count < 2)
                throw new InvalidDataException("The dwarf sequence needs at least two rows.");
            return new DwarfSequence(rows.ToArray());
        }

        private static double Required(string value, int line)
        {
            // The invariant culture makes '.' the decimal separator in any locale; exponents are
            // accepted, and thousands separators are not.
            if (!double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed))
                throw new InvalidDataException($"Dwarf-sequence row {line} has an invalid value '{value}'.");
            return parsed;
        }

        private static double Optional(string value) =>
            double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed)
                ? parsed : double.NaN;

        private static DwarfSequence LoadEmbedded()
        {
            var assembly = typeof(DwarfSequence).Assembly;
            foreach (var name in assembly.GetManifestResourceNames())
            {
                if (!name.EndsWith(ResourceSuffix, System.StringComparison.OrdinalIgnoreCase))
                    continue;
                using var stream = assembly.GetManifestResourceStream(name)!;
                using var reader = new StreamReader(stream);
                return Parse(reader);
            }
            throw new InvalidOperationException(
                "The embedded dwarf sequence was not found. Check the assets/galaxy EmbeddedResource entry.");
        }

        private readonly struct Row
        {
            public required string SpectralType { get; init; }
            public required double TemperatureK { get; init; }
            public required double LogLuminosity { get; init; }
            public required double RadiusSolar { get; init; }
            public required double MassSolar { get; init; }
            public required double GMinusRp { get; init; }
            public required double AbsoluteG { get; init; }
            public required double AbsoluteK { get; init; }
            public required double AbsoluteW2 { get; init; }

            /// <summary>BC = 4.74 − 2.5 log L/L☉ − M_G.</summary>
            public double BolometricCorrectionG =>
                4.74 - 2.5 * LogLuminosity - AbsoluteG;
        }
    }
}
