/*
 * Builds the stars of a system from a seed in two separate steps. ComponentCount turns the
 * primary's population component and mass into a count of one to four through three successive
 * share tests. Plan then draws every companion star and gives the innermost a log-normal
 * separation. It places each later one outward in a hierarchy and shrinks the whole set to fit a
 * fraction of the primary's sphere of influence. Last, it adds orbital angles and direction. Both
 * steps use the private Random64 stream, salted differently, and the order of draws inside Plan
 * fixes every result for a given seed.
 */
namespace GarleZa.Core.Galaxy;


using GarleZa.Core.Maths;

/// <summary>
/// Decides how many stars a system holds, what its companions are and where they orbit.
/// </summary>
public static class StellarMultiplicity
{
    /// <summary>
    /// The most stars a system holds: a primary and its companions, each orbiting outside the last.
    /// </summary>
    public const int MaximumComponents = 5;

    /// <summary>
    /// Brown dwarf multiplicity rises linearly from the late share at the late mass to the early
    /// share at the early mass and is clamped at both ends. A 0.05 solar-mass primary gives 0.115.
    /// </summary>
    private const double LateBrownDwarfMultipleShare = 0.08;
    private const double EarlyBrownDwarfMultipleShare = 0.15;

    private const double LateBrownDwarfMassSolar = 0.04;
    private const double EarlyBrownDwarfMassSolar = 0.06;

    /// <summary>
    /// Red dwarf shares by mass band: under the late maximum, under the mid maximum, then under the
    /// red dwarf maximum.
    /// </summary>
    private const double LateRedDwarfMultipleShare = 0.19;
    private const double MidRedDwarfMultipleShare = 0.23;
    private const double EarlyRedDwarfMultipleShare = 0.30;

    private const double LateRedDwarfMaximumMassSolar = 0.15;
    private const double MidRedDwarfMaximumMassSolar = 0.30;

    /// <summary>
    /// Each share is the chance that a primary in that mass band has at least one companion, rising
    /// with mass.
    /// </summary>
    private const double SunLikeMultipleShare = 0.46;
    private const double AStarMultipleShare = 0.68;
    private const double LateBStarMultipleShare = 0.81;
    private const double MidBStarMultipleShare = 0.89;
    private const double EarlyBStarMultipleShare = 0.93;

    private const double LateBStarMaximumMassSolar = 5;
    private const double MidBStarMaximumMassSolar = 8;

    private const double OStarMultipleShare = 0.96;
    private const double RedSupergiantMultipleShare = 0.20;
    private const double WhiteDwarfMultipleShare = 0.25;
    private const double GiantMultipleShare = 0.35;

    private const double RedDwarfMaximumMassSolar = 0.6;
    private const double SunLikeMaximumMassSolar = 1.5;
    private const double AStarMaximumMassSolar = 3;
    private const double BStarMaximumMassSolar = 16;

    /// <summary>
    /// The chance, given one companion, of a second. The quadruple share then applies on top of
    /// that to give a fourth.
    /// </summary>
    private const double LateRedDwarfTripleShare = 0.12;
    private const double RedDwarfTripleShare = 0.18;
    private const double SunLikeTripleShare = 0.26;
    private const double AStarTripleShare = 0.37;
    private const double BStarTripleShare = 0.50;
    private const double OStarTripleShare = 0.71;
    private const double RemnantTripleShare = 0.20;
    private const double QuadrupleShareOfTriples = 0.30;
    /// <summary>
    /// Twin mass ratios fall between 0.95 and 1 and the others between 0.10 and 1. No companion is
    /// lighter than the minimum companion mass.
    /// </summary>
    private const double TwinShare = 0.10;
    private const double TwinMinimumRatio = 0.95;
    private const double MinimumMassRatio = 0.10;
    private const double MinimumCompanionMassSolar = 0.013;

    /// <summary>
    /// White dwarf companions take their mass from the minimum plus up to the spread, and their log
    /// luminosity between the brightest and faintest values.
    /// </summary>
    private const double WhiteDwarfCompanionShare = 0.06;
    private const double WhiteDwarfCompanionMinimumMassSolar = 0.55;
    private const double WhiteDwarfCompanionMassSpreadSolar = 0.3;
    private const double WhiteDwarfCompanionBrightestLogL = -2.5;
    private const double WhiteDwarfCompanionFaintestLogL = -4.5;

    /// <summary>
    /// Base-10 logarithm of the median separation in AU and its gaussian spread in dex, for each
    /// kind of primary.
    /// </summary>
    private const double BrownDwarfLogSeparation = 0.6;
    private const double BrownDwarfLogSpread = 0.7;
    private const double LateRedDwarfLogSeparation = 0.6;
    private const double LateRedDwarfLogSpread = 0.7;
    private const double EarlyRedDwarfLogSeparation = 1.4;
    private const double EarlyRedDwarfLogSpread = 1.3;
    private const double SunLikeLogSeparation = 1.7;
    private const double SunLikeLogSpread = 1.5;
    private const double AStarLogSeparation = 1.5;
    private const double AStarLogSpread = 1.5;
    private const double MassiveLogSeparation = 0.5;
    private const double MassiveLogSpread = 1.5;
    private const double WhiteDwarfLogSeparation = 2;
    private const double WhiteDwarfLogSpread = 1.3;
    /// <summary>
    /// The eccentricity cap ramps from the close maximum at 0.1 AU to the wide maximum at 10 AU.
    /// </summary>
    private const double CloseSeparationAu = 0.1;
    private const double WideSeparationAu = 10;
    private const double CloseMaximumEccentricity = 0.05;
    private const double WideMaximumEccentricity = 0.8;
    private const double RetrogradeShare = 0.1;
    /// <summary>
    /// Contact terms used by MinimumPairSemiMajorAxisAu.
    /// </summary>
    private const double SurfaceClearanceFactor = 3;
    private const double BarycenterClearanceSafety = 1.25;
    private const double MinimumPairPeriapsisAu = 0.05;
    /// <summary>
    /// Each outer periapsis sits beyond the previous apoapsis by this ratio, times 10 raised to a
    /// uniform value between the two log bounds.
    /// </summary>
    private const double HierarchyMinimumRatio = 3.5;
    private const double HierarchyLogSpreadMinimum = 0;
    private const double HierarchyLogSpreadMaximum = 1.3;
    /// <summary>
    /// The outermost apoapsis must stay within this fraction of the primary's sphere of influence.
    /// </summary>
    private const double OutermostSoiFraction = 0.2;

    /// <summary>
    /// XORed into the caller's seed so that counting and planning read different streams from the
    /// same seed.
    /// </summary>
    private const ulong CountSalt = 5840696475078001361UL;
    private const ulong PlanSalt = 11170449401992604703UL;

    // A giant's twin companion is at most this much fainter, in dex, and this far from its temperature.
    private const double TwinGiantFaintestDex = 0.5;
    private const double TwinGiantTemperatureSpreadK = 300;

    /// <summary>
    /// One through four stars, by the class-dependent shares; black holes and neutron stars stay single.
    /// </summary>
    /// <remarks>
    /// The count draws on a stream of its own, apart from the one <see cref="Plan"/> uses.
    /// </remarks>
    public static int ComponentCount(in StellarDraw primary, ulong seed)
    {
        // These two remnant kinds return before any draw, so no random number is used.
        if (primary.Component is StellarPopulationComponent.BlackHole or StellarPopulationComponent.NeutronStar)
        {
            return 1;
        }

        double massSolar = StellarPopulation.MassSolar(in primary);
        // A primary whose component is the enum's default value and that is not a blue supergiant
        // takes the red supergiant share instead.
        double multipleShare = StellarPopulation.IsBlueSupergiant(in primary) || primary.Component != default
            ? MultipleShare(primary.Component, massSolar)
            : RedSupergiantMultipleShare;

        var random = new Random64(seed ^ CountSalt);
        // At most three draws: multiplicity, then triple given multiple, then quadruple given
        // triple. For an ordinary 1.0 solar-mass primary this gives single 0.54, binary 0.46 ×
        // 0.74 ≈ 0.34, triple 0.46 × 0.26 × 0.7 ≈ 0.084 and quadruple about 0.036.
        if (random.NextDouble() >= multipleShare)
        {
            return 1;
        }

        if (random.NextDouble() >= TripleShare(primary.Component, massSolar))
        {
            return 2;
        }

        return random.NextDouble() < QuadrupleShareOfTriples ? 4 : 3;
    }

    /// <summary>
    /// The components with a fixed share match before any mass band. The bands are then tested in
    /// rising order, and the first upper bound the mass is under wins.
    /// </summary>
    private static double MultipleShare(StellarPopulationComponent component, double massSolar) =>
        component switch
        {
            StellarPopulationComponent.BrownDwarf => LateBrownDwarfMultipleShare
                + (EarlyBrownDwarfMultipleShare - LateBrownDwarfMultipleShare)
                * Math.Clamp((massSolar - LateBrownDwarfMassSolar) / (EarlyBrownDwarfMassSolar - LateBrownDwarfMassSolar), 0, 1),
            StellarPopulationComponent.WhiteDwarf => WhiteDwarfMultipleShare,
            StellarPopulationComponent.Giant => GiantMultipleShare,
            StellarPopulationComponent.Supergiant => OStarMultipleShare,
            _ when massSolar < LateRedDwarfMaximumMassSolar => LateRedDwarfMultipleShare,
            _ when massSolar < MidRedDwarfMaximumMassSolar => MidRedDwarfMultipleShare,
            _ when massSolar < RedDwarfMaximumMassSolar => EarlyRedDwarfMultipleShare,
            _ when massSolar < SunLikeMaximumMassSolar => SunLikeMultipleShare,
            _ when massSolar < AStarMaximumMassSolar => AStarMultipleShare,
            _ when massSolar < LateBStarMaximumMassSolar => LateBStarMultipleShare,
            _ when massSolar < MidBStarMaximumMassSolar => MidBStarMultipleShare,
            _ when massSolar < BStarMaximumMassSolar => EarlyBStarMultipleShare,
            _ => OStarMultipleShare,
        };

    /// <summary>
    /// The bands are coarser than in MultipleShare: every mass from 0.15 up to 0.6 solar masses
    /// shares one red dwarf value.
    /// </summary>
    private static double TripleShare(StellarPopulationComponent component, double massSolar) =>
        component switch
        {
            StellarPopulationComponent.BrownDwarf => LateRedDwarfTripleShare,
            StellarPopulationComponent.WhiteDwarf => RemnantTripleShare,
            StellarPopulationComponent.Giant => SunLikeTripleShare,
            StellarPopulationComponent.Supergiant => OStarTripleShare,
            _ when massSolar < LateRedDwarfMaximumMassSolar => LateRedDwarfTripleShare,
            _ when massSolar < RedDwarfMaximumMassSolar => RedDwarfTripleShare,
            _ when massSolar < SunLikeMaximumMassSolar => SunLikeTripleShare,
            _ when massSolar < AStarMaximumMassSolar => AStarTripleShare,
            _ when massSolar < BStarMaximumMassSolar => BStarTripleShare,
            _ => OStarTripleShare,
        };

    /// <summary>
    /// <paramref name="components"/> clamps to one through <see cref="MaximumComponents"/>;
    /// <paramref name="soiLightYears"/> is the primary's sphere of influence, in light years, which the
    /// outermost orbit should stay inside. Each companion orbits outside the one before it.
    /// </summary>
    public static IReadOnlyList<Companion> Plan(
        StellarParameters primary,
        int components,
        ulong seed,
        double soiLightYears
    )
    {
        ArgumentNullException.ThrowIfNull(primary);

        // The literal 5 equals MaximumComponents. A request of zero or less gives one star and so
        // an empty plan.
        int companions = Math.Clamp(components, 1, 5) - 1;
        var plan = new List<Companion>(companions);
        if (companions == 0)
        {
            return plan;
        }

        var random = new Random64(seed ^ PlanSalt);
        var stars = new StellarParameters[companions];
        // Every companion star is drawn before any orbit, so each star uses its four draws first.
        for (int i = 0; i < companions; i++)
        {
            stars[i] = CompanionStar(primary, ref random);
        }

        var separations = new double[companions];
        var eccentricities = new double[companions];
        (double logSeparation, double logSpread) = SeparationLaw(primary);

        // Log-normal in AU. A sun-like primary has a median of 10^1.7, about 50 AU, and each unit
        // of gaussian multiplies or divides that by 10^1.5.
        separations[0] = DeterministicMath.Pow(10, logSeparation + (logSpread * random.NextGaussian()));
        eccentricities[0] = Eccentricity(separations[0], ref random);

        // Only the primary and the innermost companion are checked for contact; the outer
        // companions get their room from the hierarchy ratio.
        double pairClearance = MinimumPairSemiMajorAxisAu(primary, stars[0], eccentricities[0]);
        separations[0] = Math.Max(separations[0], pairClearance);

        for (int i = 1; i < companions; i++)
        {
            // The cap is read at ten times the previous semi-major axis, so any previous orbit of
            // 1 AU or more gets the full 0.8 cap.
            eccentricities[i] = Eccentricity(separations[i - 1] * WideSeparationAu, ref random);
            // The ratio runs from 3.5 up to 3.5 × 10^1.3, about 70.
            double ratio = HierarchyMinimumRatio
                * DeterministicMath.Pow(
                    10,
                    HierarchyLogSpreadMinimum
                    + ((HierarchyLogSpreadMaximum - HierarchyLogSpreadMinimum) * random.NextDouble())
                );

            // This solves a(1 − e) = previous a × (1 + previous e) × ratio: the new periapsis is
            // the previous apoapsis times the ratio, so the orbits cannot cross. For example, a
            // previous orbit of 50 AU at e 0.2, with ratio 4 and new e 0.5, gives 60 × 4 / 0.5 =
            // 480 AU.
            separations[i] = separations[i - 1] * (1 + eccentricities[i - 1]) / (1 - eccentricities[i]) * ratio;
        }

        const double metresPerLightYear = 9.4607304725808e15;
        const double metresPerAu = 1.495978707e11;
        // Converts the sphere of influence from light years to AU and keeps only the outermost
        // fraction of it.
        double soiAu = OutermostSoiFraction * soiLightYears * metresPerLightYear / metresPerAu;
        double outermostApoapsis = separations[companions - 1] * (1 + eccentricities[companions - 1]);
        if (outermostApoapsis > soiAu)
        {
            // The second term stops the innermost pair from shrinking inside its clearance. When
            // that term wins, the set can still overflow.
            double scale = Math.Max(soiAu / outermostApoapsis, pairClearance / separations[0]);
            for (int i = 0; i < companions; i++)
            {
                separations[i] *= scale;
            }

            // Uniform scaling preserves every hierarchy ratio at every eccentricity, but the SOI may still exclude the outermost orbit if the pair clearance binds, at which point the hierarchy loses structure anyway.
            if (separations[companions - 1] * (1 + eccentricities[companions - 1]) > soiAu)
            {
                // Fallback layout: circular orbits, the first at the circular clearance and each
                // later one at the minimum ratio from the one inside it.
                eccentricities[0] = 0;
                pairClearance = MinimumPairSemiMajorAxisAu(primary, stars[0], 0);
                separations[0] = pairClearance;
                for (int i = 1; i < companions; i++)
                {
                    eccentricities[i] = 0;
                    separations[i] = separations[i - 1] * HierarchyMinimumRatio;
                }
            }
        }

        for (int i = 0; i < companions; i++)
        {
            // Three more draws per companion, in this order: argument of periapsis, mean anomaly,
            // then direction. Both angles lie between 0 and 2π, and about nine orbits in ten are
            // prograde.
            plan.Add(
                new Companion(
                    stars[i],
                    separations[i],
                    eccentricities[i],
                    random.NextDouble() * (2 * Math.PI),
                    random.NextDouble() * (2 * Math.PI),
                    random.NextDouble() >= RetrogradeShare
                )
            );
        }

        return plan;
    }

    /// <summary>
    /// The smallest semi-major axis at which a pair's periapsis stays clear of both stars' surfaces and
    /// of the shared barycenter, and no closer than <see cref="MinimumPairPeriapsisAu"/>.
    /// </summary>
    public static double MinimumPairSemiMajorAxisAu(StellarParameters a, StellarParameters b, double eccentricity)
    {
        double metresPerAu = 1.495978707e11;
        // Each radius is divided by metres per AU, so every bound below is in AU.
        double radiusA = StellarConstants.StarRadius(a.RadiusSolar) / metresPerAu;
        double radiusB = StellarConstants.StarRadius(b.RadiusSolar) / metresPerAu;
        double massPairSolar = a.MassSolar + b.MassSolar;
        double barycenterClearance = 2.2058823529411766;

        // The periapsis bound is the largest of three: 0.05 AU, three times the summed radii, and
        // for each star its radius times the total mass over the other star's mass, times the
        // clearance factor. That last term keeps each star's distance from the barycenter,
        // d·mOther/total, at least that many of its radii. Dividing by 1 − e, with e clamped to
        // 0–0.95, turns periapsis into semi-major axis: e = 0.5 doubles the bound.
        return Math.Max(
            Math.Max(
                Math.Max(MinimumPairPeriapsisAu, SurfaceClearanceFactor * (radiusA + radiusB)),
                barycenterClearance * radiusA * massPairSolar / b.MassSolar
            ),
            barycenterClearance * radiusB * massPairSolar / a.MassSolar
        )
            / (1 - Math.Clamp(eccentricity, 0, TwinMinimumRatio));
    }

    private static (double logSeparation, double logSpread) SeparationLaw(StellarParameters primary)
    {
        // Class is checked first, so a white dwarf primary takes its own law whatever its mass.
        if (primary.Class is StellarClass.WhiteDwarf)
        {
            return (WhiteDwarfLogSeparation, WhiteDwarfLogSpread);
        }

        if (primary.MassSolar < 0.075)
        {
            return (BrownDwarfLogSeparation, BrownDwarfLogSpread);
        }

        if (primary.MassSolar < RedDwarfMaximumMassSolar)
        {
            // t runs from 0 at 0.15 to 1 at 0.30 solar masses, so a 0.225 primary sits halfway.
            // Primaries from 0.30 up to 0.6 take the early red dwarf values unchanged.
            double t = Math.Clamp(
                (primary.MassSolar - LateRedDwarfMaximumMassSolar) / (MidRedDwarfMaximumMassSolar - LateRedDwarfMaximumMassSolar),
                0,
                1
            );
            return (GenMath.Lerp(LateRedDwarfLogSeparation, EarlyRedDwarfLogSeparation, t), GenMath.Lerp(LateRedDwarfLogSpread, EarlyRedDwarfLogSpread, t));
        }

        if (primary.MassSolar < SunLikeMaximumMassSolar)
        {
            return (SunLikeLogSeparation, SunLikeLogSpread);
        }

        return primary.MassSolar < AStarMaximumMassSolar
            ? (AStarLogSeparation, AStarLogSpread)
            : (MassiveLogSeparation, MassiveLogSpread);
    }

    private static double Eccentricity(double semiMajorAu, ref Random64 random)
    {
        // A ratio of logarithms, so the base does not matter. t is 0 at or inside 0.1 AU and 1 at
        // or beyond 10 AU; 1 AU gives t = 0.5 and a cap of 0.425.
        double t = Math.Clamp(
            DeterministicMath.Log(semiMajorAu / CloseSeparationAu) / DeterministicMath.Log(100),
            0,
            1
        );
        // The square root skews the draws toward the cap rather than toward circular.
        return (CloseMaximumEccentricity + ((WideMaximumEccentricity - CloseMaximumEccentricity) * t)) * Math.Sqrt(random.NextDouble());
    }

    private static StellarParameters CompanionStar(StellarParameters primary, ref Random64 random)
    {
        // All four draws are taken up front whichever branch follows, so every companion moves the
        // stream by the same amount.
        double draw = random.NextDouble();
        double propertyA = random.NextDouble();
        double propertyB = random.NextDouble();
        double third = random.NextDouble();

        // A small share of companions are white dwarfs, except around brown dwarfs.
        bool dim = draw < WhiteDwarfCompanionShare && primary.Class is not StellarClass.BrownDwarf;
        if (dim)
        {
            // Mass runs from 0.55 to 0.85. Temperature follows from L = R²T⁴ in solar units.
            double mass = WhiteDwarfCompanionMinimumMassSolar + (WhiteDwarfCompanionMassSpreadSolar * third);
            double radius = StellarPopulation.WhiteDwarfRadius(mass);
            double luminosity = DeterministicMath.Pow(10, WhiteDwarfCompanionBrightestLogL + ((WhiteDwarfCompanionFaintestLogL - WhiteDwarfCompanionBrightestLogL) * propertyA));
            double temperature = DwarfSequence.SolarTemperatureK * DeterministicMath.Pow(luminosity / (radius * radius), 0.25);

            return new StellarParameters
            {
                Class = StellarClass.WhiteDwarf,
                SpectralType = StellarPopulation.WhiteDwarfSpectralType(temperature, propertyB),
                TemperatureK = temperature,
                RadiusSolar = radius,
                MassSolar = mass,
                LuminositySolar = luminosity,
            };
        }

        // A white dwarf primary's mass is doubled, both as the basis for the ratio and as the cap,
        // so its companion may be heavier than the remnant itself.
        double massPrimarySolar = primary.Class is StellarClass.WhiteDwarf ? primary.MassSolar * 2 : primary.MassSolar;
        // propertyB picks the range and propertyA the place within it. A non-twin draw with
        // propertyA of about 0.944 or more also reaches 0.95.
        double ratio = propertyB < TwinShare
            ? TwinMinimumRatio + ((1 - TwinMinimumRatio) * propertyA)
            : MinimumMassRatio + ((1 - MinimumMassRatio) * propertyA);
        // The floor keeps companions at 0.013 solar masses or more, and the cap keeps them no
        // heavier than the primary's basis mass.
        double companionMass = Math.Min(
            primary.Class is StellarClass.WhiteDwarf ? massPrimarySolar : primary.MassSolar,
            Math.Max(MinimumCompanionMassSolar, massPrimarySolar * ratio)
        );

        // Only a giant primary with a ratio of 0.95 or more gets an evolved twin; every other
        // companion is placed on the dwarf sequence at its mass.
        return primary.Class is StellarClass.Giant && ratio >= TwinMinimumRatio
            ? EvolvedTwin(primary, companionMass, third)
            : DwarfSequence.Default.AtMass(companionMass);
    }

    /// <summary>
    /// A giant's near-twin companion on the same evolved track: up to half a dex fainter and within a
    /// few hundred kelvin of the primary's temperature, either way.
    /// </summary>
    private static StellarParameters EvolvedTwin(StellarParameters primary, double mass, double detail)
    {
        // One detail value drives both shifts. At 0 the twin keeps full luminosity and starts 300
        // K cooler; at 1 it is half a dex fainter and 300 K hotter.
        double luminosity = primary.LuminositySolar * DeterministicMath.Pow(10, -TwinGiantFaintestDex * detail);
        double top = primary.TemperatureK + (TwinGiantTemperatureSpreadK * ((2 * detail) - 1));
        // The floor is the primary's temperature or the red edge, whichever is lower, so a primary
        // at or below the red edge never gets a cooler twin.
        double temperature = Math.Max(top, Math.Min(primary.TemperatureK, StellarEvolution.AsymptoticGiantRedEdgeK));
        // Radius comes from L = R²T⁴ in solar units, capped at the maximum radius. Luminosity is
        // then recomputed so the three values stay consistent even when the cap binds.
        double radiusSolar = Math.Min(
            Math.Sqrt(luminosity) / ((temperature / DwarfSequence.SolarTemperatureK) * (temperature / DwarfSequence.SolarTemperatureK)),
            StellarEvolution.MaximumRadiusSolar
        );
        double luminositySolar = radiusSolar * radiusSolar * (temperature / DwarfSequence.SolarTemperatureK)
            * (temperature / DwarfSequence.SolarTemperatureK) * (temperature / DwarfSequence.SolarTemperatureK)
            * (temperature / DwarfSequence.SolarTemperatureK);

        // The with-copy keeps every other field of the primary, including its class and spectral
        // type.
        return primary with
        {
            TemperatureK = temperature,
            LuminositySolar = luminositySolar,
            RadiusSolar = radiusSolar,
            MassSolar = mass,
        };
    }

    /// <summary>
    /// One companion of a hierarchical system: its star and its orbit about the primary, with the
    /// argument of periapsis and mean anomaly in radians.
    /// </summary>
    public readonly record struct Companion(
        StellarParameters Star,
        double SemiMajorAxisAu,
        double Eccentricity,
        double ArgumentOfPeriapsis,
        double MeanAnomaly,
        bool Prograde
    );

    /// <summary>
    /// A SplitMix64-seeded xorshift64* stream; gaussian draws are not cached, so each takes two
    /// uniform draws.
    /// </summary>
    private struct Random64
    {
        private ulong _state;

        public Random64(ulong seed)
        {
            // The seed goes through a fixed scramble so nearby seeds start far apart. A zero state
            // is replaced because xorshift keeps a zero state at zero forever.
            ulong x = seed + 0x9E3779B97F4A7C15UL;
            x = (x ^ (x >> 30)) * 0xBF58476D1CE4E5B9UL;
            x = (x ^ (x >> 27)) * 0x94D049BB133111EBUL;
            _state = x ^ (x >> 31);
            if (_state is 0)
            {
                _state = 0x9E3779B97F4A7C15UL;
            }
        }

        public double NextDouble()
        {
            // An xorshift step, then a multiply scrambles the output. The shift by 11 keeps the
            // high bits, which the factor scales to a fraction.
            _state ^= _state >> 12;
            _state ^= _state << 25;
            _state ^= _state >> 27;
            return ((_state * 0x2545F4914F6CDD1DUL) >> 11) * 1.1102230246251565e-16;
        }

        public double NextGaussian()
        {
            // Box–Muller in cosine form, with the sine partner discarded. u1 is floored so the
            // logarithm never sees zero.
            double u1 = Math.Max(NextDouble(), 1e-12);
            double u2 = NextDouble();
            return Math.Sqrt(-2 * DeterministicMath.Log(u1)) * DeterministicMath.Cos(6.283185307179586 * u2);
        }
    }
}
