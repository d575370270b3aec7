#nullable enable

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using GarleZa.Core.Bodies;
using GarleZa.Core.Maths;

namespace GarleZa.Core.Galaxy
{
    /// <summary>
    /// The star cluster around the Galactic Centre's black hole.
    ///
    /// Every size scales with the cube root of the hole's mass over Sgr A*'s, so a
    /// heavier hole holds a wider cluster.
    ///
    ///  - YOUNG stars (share set by the caller): Wolf–Rayet, Ofpe/WN9, O and B
    ///    supergiants and hot dwarfs on a disc with one shared orbit sense;
    ///    semi-major axes log-uniform from InnerOrbitAu out to where the apoapsis
    ///    meets OuterApoapsisAu, eccentricity 0.05–0.50.
    ///  - OLD stars: K and M giants and cool dwarfs, e = √U clamped to 0.05–0.9,
    ///    semi-major axes from OldInnerOrbitAu outward with a^1.75 uniform, and a
    ///    random orbit sense.
    ///
    /// No periapsis may fall inside the star's tidal margin, the hole's horizon
    /// margin, or the innermost authored orbit around the hole; the eccentricity is
    /// lowered until it does not. Each star then tries a few mean anomalies for a
    /// place whose sphere of influence clears every body already placed.
    ///
    /// Deterministic: every draw comes from a stream keyed to the system seed.
    /// </summary>
    public static class NuclearStarCluster
    {
        /// <summary>Sgr A* mass in solar masses — the reference the cluster's size scales from.</summary>
        const double SgrAStarSolarMasses = 4.297e6;

        /// <summary>
        /// The astronomical unit in metres. All distances here are in metres.
        /// </summary>
        const double Au = 1.495978707e11;

        /// <summary>Inner semi-major axis of the young disc at Sgr A*'s mass, in au.</summary>
        public const double InnerOrbitAu = 8250.0;

        /// <summary>Inner semi-major axis of the old population at Sgr A*'s mass, in au.</summary>
        public const double OldInnerOrbitAu = 5000.0;
        /// <summary>
        /// The apoapsis limit for both populations at Sgr A*'s mass, in au.
        /// </summary>
        public const double OuterApoapsisAu = 60000.0;

        /// <summary>The old population's semi-major axes are drawn with a^1.75 uniform.</summary>
        const double OldCountExponent = 1.75;

        /// <summary>Lowest eccentricity of a young disc star.</summary>
        const double MinimumDiskEccentricity = 0.05;

        /// <summary>Spread above the minimum — young eccentricities lie in [0.05, 0.50].</summary>
        const double DiskEccentricitySpread = 0.450;

        /// <summary>Clamp range of the old population's eccentricity.</summary>
        const double MinimumOldEccentricity = 0.05;
        const double MaximumOldEccentricity = 0.9;

        /// <summary>The periapsis must stand this many of the star's own radii above the hole.</summary>
        const double TidalSafety = 4.0;

        /// <summary>…and this many Schwarzschild radii.</summary>
        const double MinimumPeriapsisHorizonRadii = 100.0;
        /// <summary>
        /// This is the 2/5 exponent of the Laplace sphere of influence.
        /// </summary>
        const double LaplaceExponent = 0.4;

        /// <summary>Angles tried per star before its placement is accepted regardless.</summary>
        const int PhaseAttempts = 16;

        /// <summary>Breathing room factor between placed spheres.</summary>
        const double EpochClearance = 1.5;

        public const int MinimumStars = 20;
        /// <summary>
        /// StarCount yields 20 to 32 stars.
        /// </summary>
        public const int StarSpread = 13;

        // Bodies the cluster generated, so rosters and diagrams can tell them from
        // authored bodies.
        static readonly ConditionalWeakTable<BodyDef, object> Added = new ConditionalWeakTable<BodyDef, object>();
        /// <summary>
        /// Kept by id, so a body can be recognised without the instance.
        /// </summary>
        static readonly ConcurrentDictionary<string, byte> ClusterIds = new ConcurrentDictionary<string, byte>(StringComparer.Ordinal);

        /// <summary>
        /// XORed into the system seed, so the cluster's stream differs from one seeded with the
        /// bare seed.
        /// </summary>
        const ulong ClusterSalt = 0xD6E8FEB86659FD93UL;

        /// <summary>
        /// The sphere is the smaller of the Laplace and Hill radii, taken at periapsis where it is
        /// smallest. Example: for a 20 M☉ star around 4.297e6 M☉ the Laplace factor is about 0.0074
        /// and the Hill factor about 0.0116, so the sphere is about 0.74 % of the periapsis.
        /// </summary>
        public static double SphereRadius(double periapsis, double starMu, double holeMu)
        {
            return periapsis * Math.Min(
                DeterministicMath.Pow(starMu / holeMu, LaplaceExponent),
                DeterministicMath.Cbrt(starMu / (3.0 * holeMu)));
        }

        public static int StarCount(ulong seed)
        {
            // Uses bits from 17 upward, so the remainder is 0–12.
            return MinimumStars + (int)((seed >> 17) % (ulong)StarSpread);
        }

        /// <summary>Mark a body the cluster generates.</summary>
        internal static BodyDef Mark(BodyDef body)
        {
            // The table itself serves as the non-null marker value. AddOrUpdate lets a body be
            // marked twice without throwing.
            Added.AddOrUpdate(body, Added);
            ClusterIds.TryAdd(body.Id, 0);
            return body;
        }

        /// <summary>Is this body id one of the cluster's stars?</summary>
        public static bool IsClusterStarId(string bodyId)
        {
            return ClusterIds.ContainsKey(bodyId);
        }

        /// <summary>Is this body one of the cluster's stars?</summary>
        public static bool IsClusterStar(BodyDef body)
        {
            return Added.TryGetValue(body, out _);
        }

        /// <summary>Is the body a cluster star or a generated planet?</summary>
        public static bool IsLaterAddition(BodyDef body)
        {
            return IsClusterStar(body) || GalaxyCorePlanets.IsGenerated(body);
        }

        /// <summary>
        /// The roster with the cluster stars removed. Same instances otherwise; the
        /// list is returned as is when it holds no cluster star.
        /// </summary>
        public static IReadOnlyList<BodyDef> WithoutClusterStars(IReadOnlyList<BodyDef> bodies)
        {
            // The first pass avoids allocating when the list holds no cluster star.
            bool any = false;
            foreach (BodyDef body in bodies)
            {
                if (IsClusterStar(body))
                {
                    any = true;
                    break;
                }
            }
            if (!any) return bodies;

            var kept = new List<BodyDef>(bodies.Count);
            foreach (BodyDef body in bodies)
            {
                if (!IsClusterStar(body)) kept.Add(body);
            }
            return kept;
        }

        /// <summary>
        /// defs[0] must be the central hole. Stars are appended to defs, and their names are
        /// numbered after sStarCount.
        /// </summary>
        internal static void AddTo(List<BodyDef> defs, StarSystemDef system, int sStarCount, double youngShare)
        {
            BodyDef central = defs[0];
            double hostSolar = system.Star.MassSolar;
            double hostMu = central.AuthoredMu;
            // Example: a hole of 8 × Sgr A*'s mass gives scale 2, so the young disc starts at 16
            // 500 au.
            double scale = DeterministicMath.Cbrt(hostSolar / SgrAStarSolarMasses);
            double horizon = BlackHolePhysics.SchwarzschildRadius(hostMu);

            // No star may reach inside the innermost authored orbit around the hole.
            double innermostPeriapsis = double.PositiveInfinity;
            for (int i = 1; i < defs.Count; i++)
            {
                if (defs[i].ParentId != central.Id || defs[i].Orbit == null) continue;
                if (GalaxyCorePlanets.IsGenerated(defs[i])) continue;
                innermostPeriapsis = Math.Min(innermostPeriapsis, defs[i].Orbit!.Value.Periapsis);
            }
            // With no authored orbit, the floor falls back to the tidal and horizon margins.
            if (!double.IsFinite(innermostPeriapsis)) innermostPeriapsis = 0.0;

            var positions = new List<(Vec2D Position, double SphereRadius)>(defs.Count + MinimumStars + StarSpread);
            for (int i = 1; i < defs.Count; i++)
            {
                if (defs[i].ParentId != central.Id || defs[i].Orbit == null) continue;
                // Only authored bodies claim room; generated planets are left out.
                if (GalaxyCorePlanets.IsGenerated(defs[i])) continue;
                BodyOrbitDef orbit = defs[i].Orbit!.Value;
                // A known SOI is converted from km to metres. Otherwise the mean of the apsides,
                // which is the semi-major axis, is scaled by the Laplace ratio.
                positions.Add((EpochPosition(orbit),
                    defs[i].SoiRadiusKm is double knownKm
                        ? knownKm * 1000.0
                        : (orbit.Periapsis + orbit.Apoapsis) / 2.0
                            * DeterministicMath.Pow(defs[i].AuthoredMu / hostMu, LaplaceExponent)));
            }
            // Each star's values depend on how many draws came before it. Adding, removing or
            // reordering any NextDouble call changes every later star for the same seed.
            var random = new ProceduralStarSystemGenerator.StableRandom(system.Seed ^ ClusterSalt);
            // Drawn once, so every young star shares one orbit sense.
            bool diskIsPrograde = random.NextDouble() < 0.5;
            int stars = StarCount(system.Seed);
            double branchOuter = OuterApoapsisAu * scale * Au;
            for (int n = 0; n < stars; n++)
            {
                // This draw happens even when youngShare is 0 or 1.
                bool young = random.NextDouble() < youngShare;
                StellarParameters parameters = young ? YoungStar(random) : OldStar(random);

                double eccentricity;
                double semiMajor;
                bool prograde;
                if (young)
                {
                    eccentricity = MinimumDiskEccentricity + DiskEccentricitySpread * random.NextDouble();
                    double youngInner = InnerOrbitAu * scale * Au;
                    // Keeps the apoapsis a(1 + e) within branchOuter. Example: e = 0.5 at scale 1
                    // gives a limit of 40 000 au.
                    double youngOuter = branchOuter / (1.0 + eccentricity);
                    semiMajor = youngInner * DeterministicMath.Pow(youngOuter / youngInner, random.NextDouble());
                    prograde = diskIsPrograde;
                }
                else
                {
                    // e = √U gives a density of 2e before clamping.
                    eccentricity = Math.Clamp(
                        Math.Sqrt(random.NextDouble()),
                        MinimumOldEccentricity,
                        MaximumOldEccentricity);
                    double oldInner = OldInnerOrbitAu * scale * Au;
                    double outer = branchOuter / (1.0 + eccentricity);
                    // Inverse transform: draw uniformly between the two powers and take the 1.75th
                    // root.
                    double innerCube = DeterministicMath.Pow(oldInner, OldCountExponent);
                    double outerCube = DeterministicMath.Pow(outer, OldCountExponent);
                    semiMajor = DeterministicMath.Pow(
                        innerCube + (outerCube - innerCube) * random.NextDouble(),
                        1.0 / OldCountExponent);
                    prograde = random.NextDouble() < 0.5;
                }

                double angleOfPeriapsis = random.NextDouble() * (2.0 * Math.PI);
                // The star's radius times the cube root of the hole-to-star mass ratio. For 1 M☉
                // around Sgr A*'s mass that is about 163 radii.
                double radius = StellarConstants.StarRadius(parameters.RadiusSolar)
                    * DeterministicMath.Cbrt(hostSolar / parameters.MassSolar);
                double floor = Math.Max(
                    Math.Max(TidalSafety * radius, MinimumPeriapsisHorizonRadii * horizon),
                    innermostPeriapsis);

                // Keep the drawn semi-major axis and lower the eccentricity until the
                // periapsis clears the floor.
                if (semiMajor * (1.0 - eccentricity) < floor)
                {
                    // The semi-major axis is kept and the apoapsis moves with it. Example: a = 10
                    // 000 au and a floor of 8 000 au give e = 0.2.
                    eccentricity = Math.Max(0.0, 1.0 - floor / semiMajor);
                }

                double periapsis = semiMajor * (1.0 - eccentricity);
                double startingSphere = SphereRadius(periapsis, StellarConstants.StarMu(parameters.MassSolar), hostMu);

                // Try several mean anomalies for a place clear of every placed sphere.
                BodyOrbitDef orbit = default;
                // Each attempt draws a new mean anomaly. The number of draws therefore depends on
                // earlier placements, and after 16 misses the last orbit is kept.
                for (int attempt = 0; attempt < PhaseAttempts; attempt++)
                {
                    orbit = new BodyOrbitDef(
                        periapsis,
                        semiMajor * (1.0 + eccentricity),
                        angleOfPeriapsis,
                        random.NextDouble() * (2.0 * Math.PI),
                        prograde);
                    if (ClearOf(positions, EpochPosition(orbit), startingSphere)) break;
                }

                // The star's own sphere is recorded so later stars keep clear of it.
                positions.Add((EpochPosition(orbit), startingSphere));
                // One-based, continuing after the caller's sStarCount stars.
                int nodeIndex = sStarCount + n + 1;
                BodyDef star = StarBodyFactory.Build(
                    StarSystemBodyIds.Body(system.Id, "s" + nodeIndex.ToString(CultureInfo.InvariantCulture)),
                    $"{system.Name} S{nodeIndex}",
                    parameters,
                    central.Id,
                    orbit,
                    false);
                defs.Add(Mark(star with { SoiRadiusKm = startingSphere / 1000.0 }));
            }
        }

        /// <summary>Is this placement's whole sphere clear of every already-placed sphere?</summary>
        static bool ClearOf(List<(Vec2D Position, double SphereRadius)> placed, Vec2D position, double sphere)
        {
            foreach ((Vec2D other, double otherSphere) in placed)
            {
                // Squared distances are compared, so no square root is taken.
                double needed = (sphere + otherSphere) * EpochClearance;
                if ((other - position).LengthSquared < needed * needed) return false;
            }
            return true;
        }

        /// <summary>
        /// Position at epoch relative to the hole. Kepler's equation M = E − e sin E is solved by
        /// Newton steps, and the result is then rotated by the argument of periapsis.
        /// </summary>
        static Vec2D EpochPosition(BodyOrbitDef orbit)
        {
            double eccentricity = (orbit.Apoapsis - orbit.Periapsis) / (orbit.Apoapsis + orbit.Periapsis);
            double semiMajor = (orbit.Apoapsis + orbit.Periapsis) / 2.0;
            double meanAnomaly = orbit.MeanAnomalyAtEpoch;
            // For e ≥ 0.8, starting at π keeps the Newton steps from overshooting.
            double eccentricAnomaly = eccentricity < 0.8 ? meanAnomaly : Math.PI;

            for (int i = 0; i < 32; i++)
            {
                double step = (eccentricAnomaly
                        - eccentricity * DeterministicMath.Sin(eccentricAnomaly)
                        - meanAnomaly)
                    / (1.0 - eccentricity * DeterministicMath.Cos(eccentricAnomaly));
                eccentricAnomaly -= step;
                if (Math.Abs(step) < 1e-12)
                {
                    break;
                }
            }

            double x = semiMajor * (DeterministicMath.Cos(eccentricAnomaly) - eccentricity);
            double y = semiMajor * Math.Sqrt(1.0 - eccentricity * eccentricity)
                * DeterministicMath.Sin(eccentricAnomaly);
            double angle = orbit.ArgumentOfPeriapsis;
            double cos = DeterministicMath.Cos(angle);
            double sin = DeterministicMath.Sin(angle);
            return new Vec2D(x * cos - y * sin, x * sin + y * cos);
        }

        /// <summary>
        /// All four draws happen before branching, so every young star consumes the same number of
        /// draws. Thresholds are cumulative shares.
        /// </summary>
        static StellarParameters YoungStar(ProceduralStarSystemGenerator.StableRandom random)
        {
            double chooser = random.NextDouble();
            double temperatureDrawK = random.NextDouble();
            double luminosityDrawDex = random.NextDouble();
            double massDrawSolar = random.NextDouble();

            // Late WN Wolf–Rayet stars (15 %).
            if (chooser < 0.15)
            {
                double hotterWn = Lerp(30000.0, 40000.0, temperatureDrawK);
                string suffix = hotterWn > 36500.0 ? "7" : hotterWn > 33000.0 ? "8" : "9";
                return MassiveStar(
                    "WN" + suffix,
                    hotterWn,
                    Lerp(5.4, 5.9, luminosityDrawDex),
                    Lerp(20.0, 40.0, massDrawSolar));
            }

            // WC Wolf–Rayet stars (10 %).
            if (chooser < 0.25)
            {
                return MassiveStar(
                    temperatureDrawK < 0.5 ? "WC8" : "WC9",
                    Lerp(40000.0, 55000.0, temperatureDrawK),
                    Lerp(4.9, 5.3, luminosityDrawDex),
                    Lerp(10.0, 18.0, massDrawSolar));
            }

            // Ofpe/WN9 stars (10 %).
            if (chooser < 0.35)
            {
                return MassiveStar(
                    "Ofpe/WN9",
                    Lerp(18000.0, 25000.0, temperatureDrawK),
                    Lerp(5.5, 6.0, luminosityDrawDex),
                    Lerp(30.0, 50.0, massDrawSolar));
            }

            // O supergiants (20 %).
            if (chooser < 0.55)
            {
                double cooler = Lerp(28000.0, 33000.0, temperatureDrawK);
                string type = cooler > 31500.0 ? "O8I" : cooler > 29500.0 ? "O9I" : "O9.5I";
                return MassiveStar(
                    type,
                    cooler,
                    Lerp(5.3, 5.8, luminosityDrawDex),
                    Lerp(25.0, 40.0, massDrawSolar));
            }

            // B supergiants (15 %).
            if (chooser < 0.7)
            {
                double warmer = Lerp(18000.0, 26000.0, temperatureDrawK);
                string type = warmer > 23500.0 ? "B0.5I" : warmer > 21000.0 ? "B1I" : "B2I";
                return MassiveStar(
                    type,
                    warmer,
                    Lerp(5.0, 5.5, luminosityDrawDex),
                    Lerp(18.0, 30.0, massDrawSolar));
            }

            // Hot young dwarfs (30 %).
            return DwarfSequence.Default.AtTemperature(Lerp(15000.0, 30000.0, temperatureDrawK));
        }

        /// <summary>
        /// The shares are K giants 35 %, M giants 20 % and cool dwarfs 45 %. There are four draws
        /// regardless of branch.
        /// </summary>
        static StellarParameters OldStar(ProceduralStarSystemGenerator.StableRandom random)
        {
            var chooser = random.NextDouble();
            var temperatureVector = random.NextDouble();
            var luminosityVector = random.NextDouble();
            var massVector = random.NextDouble();

            if (chooser < 0.35)
            {
                double temperature = Lerp(3950.0, 4700.0, temperatureVector);
                // 4700 K gives K0 and 3950 K gives K5.
                int subtype = (int)Math.Round((4700.0 - temperature) / 150.0);
                return EvolvedGiant(
                    "K" + subtype.ToString(System.Globalization.CultureInfo.InvariantCulture) + "III",
                    temperature,
                    Lerp(10.0, 30.0, luminosityVector),
                    Lerp(1.0, 1.8, massVector));
            }
            else if (chooser < 0.55)
            {
                double temperature = Lerp(3300.0, 3900.0, temperatureVector);
                // 3900 K gives M0 and 3300 K gives M6.
                int subtype = (int)Math.Round((3900.0 - temperature) / 100.0);
                return EvolvedGiant(
                    "M" + subtype.ToString(System.Globalization.CultureInfo.InvariantCulture) + "III",
                    temperature,
                    Lerp(40.0, 120.0, luminosityVector),
                    Lerp(1.2, 3.0, massVector));
            }
            else
            {
                return DwarfSequence.Default.AtTemperature(Lerp(3100.0, 5200.0, temperatureVector));
            }
        }

        /// <summary>A massive star from its log luminosity and temperature.</summary>
        static StellarParameters MassiveStar(string type, double temperature, double logLum, double mass)
        {
            double lum = DeterministicMath.Pow(10.0, logLum);
            double ratio = temperature / 5772.0;
            // From L = R²(T/5772)⁴. Example: log L 5.5 and 30 000 K give about 20.8 R☉.
            double radius = Math.Sqrt(lum) / (ratio * ratio);
            return new StellarParameters
            {
                Class = StellarParameters.Classify(mass, radius, temperature, type),
                SpectralType = type,
                TemperatureK = temperature,
                RadiusSolar = radius,
                MassSolar = mass,
                LuminositySolar = lum,
            };
        }

        /// <summary>Evolved giant from temperature and radius, with
        /// L = R² (T/Tsun)⁴.</summary>
        static StellarParameters EvolvedGiant(string type, double temperature, double radius, double mass)
        {
            double ratio = temperature / 5772.0;
            // Example: 20 R☉ at 4000 K gives about 92 L☉.
            double lum = radius * radius * ratio * ratio * ratio * ratio;
            return new StellarParameters
            {
                Class = StellarClass.Giant,
                SpectralType = type,
                TemperatureK = temperature,
                RadiusSolar = radius,
                MassSolar = mass,
                LuminositySolar = lum,
            };
        }

        static double Lerp(double a, double b, double t) => a + (b - a) * t;
    }

}
