/*
 * Adds minor bodies to a procedural star system's body list: an optional asteroid belt in a gap
 * between planets, an optional icy belt beyond the outermost planet, and up to two comets. Add
 * reads the host's planets and gas giants already in the list to place the belts, then appends new
 * definitions to the same list. All draws come from one seeded stream in a fixed order, so a given
 * seed always yields the same belts. OuterBodyArt builds the surface colours and terrain
 * parameters for outer-belt bodies from a separate stream. BeltOrbit places each belt body's orbit
 * inside the belt bounds.
 */
using System;
using System.Collections.Generic;
using GarleZa.Core.Bodies;
using GarleZa.Core.Maths;
using static GarleZa.Core.Galaxy.GenMath;
using static GarleZa.Core.Galaxy.ProceduralMoons;

namespace GarleZa.Core.Galaxy;

/// <summary>
///     The inner rock belt, the outer cold belt and a sparse cometary fringe of a procedural star system.
/// </summary>
internal static class ProceduralBelts
{
    private const double Au           = 1.495978707e11;
    private const double InnerBeltChance       = 0.55;
    private const double MinimumGapRatio            = 2.0;
    private const double GiantGapPreference          = 1.5;
    private const double GapClearanceInner   = 1.3;
    private const double GapClearanceOuter   = 0.7;
    private const double MinimumBeltWidthRatio      = 1.2;

    private const int    InnerBeltMinimumBodies     = 3;
    private const int    InnerBeltBodySpread = 4;
    private const double InnerDwarfPlanetChance    = 0.4;

    private const double CeresRadiusMinimumMetres  = 250_000;
    private const double CeresRadiusMaximumMetres  = 480_000;
    private const double CeresDensity  = 2_100;
    private const double AsteroidRadiusMinimumMetres  = 5_000;

    private const double AsteroidRadiusMaximumMetres  = 250_000;
    private const double AsteroidDensityMinimum = 1_900;
    private const double AsteroidDensityMaximum = 3_500;
    private const double BeltMaximumEccentricity   = 0.18;
    private const double OuterBeltChance      = 0.6;
    private const double OuterBeltClearance         = 1.5;
    private const double OuterBeltMinimumSnowLines           = 2.0;
    private const double ObservedBeltRadiusAu          = 73;
    private const double ObservedBeltLuminosityExponent         = 0.19;
    private const double ObservedBeltFloorMinimum = 0.5;
    private const double ObservedBeltFloorMaximum    = 1;

    private const double OuterBeltWidthMinimum   = 1.6;
    private const double OuterBeltWidthMaximum    = 2.2;
    private const double OuterBeltReach = 0.9;
    private const int    OuterBeltMinimumBodies   = 2;
    private const int    OuterBeltBodySpread          = 4;
    private const double OuterDwarfPlanetChance     = 0.5;
    private const double PlutoRadiusMinimumMetres     = 400_000;
    private const double PlutoRadiusMaximumMetres  = 1_200_000;
    private const double PlutoDensityMinimum      = 1_800;
    private const double PlutoDensityMaximum     = 2_300;
    private const double KuiperRadiusMinimumMetres    = 50_000;
    private const double KuiperRadiusMaximumMetres = 450_000;
    private const double KuiperDensityMinimum     = 1_200;
    private const double KuiperDensityMaximum    = 2_000;
    private const double OuterBeltMaximumEccentricity    = 0.25;
    private const double OneCometChance         = 0.45;
    private const double SecondCometChance       = 0.35;
    private const double CometRadiusMinimumMetres    = 1_500;
    private const double CometRadiusMaximumMetres = 8_000;
    private const double CometDensity = 600;
    private const double CometPeriapsisMinimumAu     = 0.4;
    private const double CometPeriapsisMaximumAu  = 2.5;
    private const double CometAphelionMinimumAu  = 15.0;
    private const double CometAphelionMaximumAu  = 50.0;
    private const double CometMinimumApsisRatio       = 3.0;
    private const double CometPeriapsisRocheMargin     = 2.0;
    private const double CometPeriapsisZoneMargin   = 1.1;
    private const double CometRetrogradeChance     = 0.3;
    private const ulong  BeltSalt     = 6620516959819538809UL;

    private const ulong OuterArtSalt = 4354685564936845355UL;

    public static void Add(List<BodyDef> defs, string systemId, string hostId, string systemName, StellarParameters host,
        ulong seed, double minimumOrbitAu, double maximumOrbitAu, double innermostAu)
    {
        // XOR with BeltSalt gives this pass its own stream from the system seed. Any draw added,
        // removed or reordered below changes every later result for existing seeds.
        ProceduralStarSystemGenerator.StableRandom random = new(seed ^ BeltSalt);

        //  the architecture we will fill: every rocky body and gas giant already orbiting this host
        List<(double PeriapsisAu, double ApoapsisAu, bool Giant)> bodies = new(8);


        foreach (BodyDef def in defs)
        {
            // Only bodies orbiting the host directly, and only those with an orbit, shape where
            // belts can go.
            if (def.ParentId != hostId || def.Orbit is not { } bodyOrbit)
            {
                continue;
            }

            if (def.Kind is not ("planet" or "gas giant"))
            {
                continue;
            }

            bodies.Add((bodyOrbit.Periapsis / Au, bodyOrbit.Apoapsis / Au, def.Kind == "gas giant"));
        }

        // Periapsis plus apoapsis is twice the semi-major axis, so adjacent entries are neighbours
        // by orbit size, which the gap search relies on.
        bodies.Sort(static (left, right) => (left.PeriapsisAu + left.ApoapsisAu).CompareTo(right.PeriapsisAu + right.ApoapsisAu));

        double snowLine = ProceduralStarSystemGenerator.SnowLine(host);

        // Comet distances scale with the square root of luminosity; for example, a host at 4 solar
        // luminosities doubles them.
        double luminosityScale = Math.Sqrt(host.LuminositySolar);
        // Shared by both belts, so outer-belt planetoids carry on numbering after the inner ones
        // and their ids never collide.
        int    minorIndex = 1;

        //  inner belt, normally 55%
        if (bodies.Count >= 2 && random.NextDouble() < InnerBeltChance)
        {
            //  the widest gap between adjacent bodies, weighted toward gaps just inside a giant
            double bestScore = 0;
            double beltInnerAu = 0;
            double beltOuterAu = 0;

            // Example: one body's apoapsis at 1.5 AU and a gas giant's periapsis at 5.2 AU give a
            // ratio of 3.47 and a score of 5.2. A later gap replaces it only with a strictly
            // higher score.
            for (int i = 0; i + 1 < bodies.Count; i++)
            {
                double ratio = bodies[i + 1].PeriapsisAu / bodies[i].ApoapsisAu;

                if (ratio < MinimumGapRatio)
                {
                    continue;
                }

                double score = ratio * (bodies[i + 1].Giant ? GiantGapPreference : 1);

                if (score <= bestScore)
                {
                    continue;
                }

                bestScore = score;

                // Pulling both edges in, by ×1.3 and ×0.7, keeps the belt clear of its neighbours.
                // In the example above the belt spans 1.95 to 3.64 AU.
                beltInnerAu = bodies[i].ApoapsisAu * GapClearanceInner;

                beltOuterAu = bodies[i + 1].PeriapsisAu * GapClearanceOuter;
            }

            // With no qualifying gap both bounds stay 0 and the test fails. Because of the
            // clearances, a gap needs a ratio above 1.2×1.3/0.7 ≈ 2.23, not just 2, before a belt
            // appears.
            if (beltOuterAu > beltInnerAu * MinimumBeltWidthRatio)
            {
                int    count  = InnerBeltMinimumBodies + random.NextInt(InnerBeltBodySpread);

                bool hasDwarf = random.NextDouble() < InnerDwarfPlanetChance;

                for (int body = 0; body < count; body++)
                {
                    // Only the first body of the belt can be the dwarf planet, so a belt has at
                    // most one.
                    bool isDwarf = hasDwarf && body == 0;

                    BodyOrbitDef beltOrbit = BeltOrbit(beltInnerAu, beltOuterAu, BeltMaximumEccentricity, random);

                    double semiMajorAu = (beltOrbit.Periapsis + beltOrbit.Apoapsis) / 2 / Au;

                    // Bodies inside the snow line are never marked frozen, whatever Frozen would
                    // return.
                    bool frozen = semiMajorAu > snowLine && ProceduralStarSystemGenerator.Frozen(host, semiMajorAu);

                    // Ordinary asteroids are drawn log-uniformly from 5 km up to the smallest
                    // dwarf radius, so small bodies dominate and none outgrows the dwarf range.
                    double radius = isDwarf
                        ? Lerp(CeresRadiusMinimumMetres, CeresRadiusMaximumMetres, random.NextDouble())
                        : LogLerp(AsteroidRadiusMinimumMetres, CeresRadiusMinimumMetres, random.NextDouble());

                    double density = isDwarf
                        ? CeresDensity
                        : Lerp(AsteroidDensityMinimum, AsteroidDensityMaximum, random.NextDouble());


                    AddMinor(defs, systemId, hostId, systemName, minorIndex++, isDwarf ? "dwarf planet" : "asteroid", radius, density, beltOrbit,
                        frozen, seed, isDwarf ? "dusty_plains" : null);
                }
            }
        }

        //  the outer edge of the planetary architecture
        double discOuterAu = bodies.Count > 0 ? bodies[^1].ApoapsisAu : snowLine;

        //  Edgeworth-Kuiper belt: the observed truncation is ~73 AU for a Sun-like star and
        //  scales with luminosity to the 0.19

        double observedBeltAu = ObservedBeltRadiusAu * DeterministicMath.Pow(Math.Max(host.LuminositySolar, 1e-9), ObservedBeltLuminosityExponent) *
                        Lerp(ObservedBeltFloorMinimum, ObservedBeltFloorMaximum, random.NextDouble());

        // The belt starts at the farthest of four limits: 1.5× the outer edge of the planets, two
        // snow lines, the minimum orbit and the observed-belt radius. For a solar-luminosity host
        // the last one is 36.5 to 73 AU.
        double outerBeltInnerAu = Math.Max(Math.Max(Math.Max(discOuterAu * OuterBeltClearance, snowLine * OuterBeltMinimumSnowLines), minimumOrbitAu), observedBeltAu);

        // Example: an inner edge of 50 AU and a width factor of 2 give an outer edge of 100 AU.
        // The belt then exists only if the maximum orbit is at least about 111 AU.
        double outerBeltOuterAu = outerBeltInnerAu * Lerp(OuterBeltWidthMinimum, OuterBeltWidthMaximum, random.NextDouble());

        //  Kuiper belt, normally 60% - only while it stays within OuterBeltReach of the maximum orbit
        bool hasOuterBelt = random.NextDouble() < OuterBeltChance && outerBeltOuterAu <= maximumOrbitAu * OuterBeltReach;

        if (hasOuterBelt)
        {
            int    count        = OuterBeltMinimumBodies + random.NextInt(OuterBeltBodySpread);

            bool hasDwarf = random.NextDouble() < OuterDwarfPlanetChance;

            for (int body = 0; body < count; body++)
            {
                bool isDwarf = hasDwarf && body == 0;

                BodyOrbitDef orbit = BeltOrbit(outerBeltInnerAu, outerBeltOuterAu, OuterBeltMaximumEccentricity, random);

                double radius =
                    isDwarf
                        ? Lerp(PlutoRadiusMinimumMetres, PlutoRadiusMaximumMetres, random.NextDouble())
                        : LogLerp(KuiperRadiusMinimumMetres, KuiperRadiusMaximumMetres, random.NextDouble());

                double density =
                    isDwarf
                        ? Lerp(PlutoDensityMinimum, PlutoDensityMaximum, random.NextDouble())
                        : Lerp(KuiperDensityMinimum, KuiperDensityMaximum, random.NextDouble());

                bool frozen = ProceduralStarSystemGenerator.Frozen(host, (orbit.Periapsis + orbit.Apoapsis) / 2 / Au);

                // A frozen dwarf gets the frost_pits style plus generated art, and a dwarf that is
                // not frozen gets neither. Every other body gets generated art.
                AddMinor(defs, systemId, hostId, systemName, minorIndex, isDwarf ? "dwarf planet" : "kuiper belt object", radius, density, orbit,
                    frozen, seed, isDwarf && frozen ? "frost_pits" : null, isDwarf && !frozen ? null : OuterBodyArt(seed, minorIndex));

                // The increment comes after the call because minorIndex is read twice in it: once
                // for the id and once for the art seed.
                minorIndex++;
            }
        }

        //  comets: up to two long-period bodies, their aphelia out in the outer belt when there is one

        int    cometCount   = random.NextDouble() < OneCometChance ? 1 + (random.NextDouble() < SecondCometChance ? 1 : 0) : 0;


        for (int comet = 0; comet < cometCount; comet++)

        {
            // The drawn periapsis is raised to at least twice the innermost distance and 1.1× the
            // minimum orbit, so comets stay outside both limits.
            double periapsisAu = Math.Max(Lerp(CometPeriapsisMinimumAu, CometPeriapsisMaximumAu, random.NextDouble()) * luminosityScale,
                Math.Max(innermostAu * CometPeriapsisRocheMargin, minimumOrbitAu * CometPeriapsisZoneMargin));

            double aphelionAu    = hasOuterBelt

                ? Lerp(outerBeltInnerAu, outerBeltOuterAu, random.NextDouble())

                : Lerp(CometAphelionMinimumAu, CometAphelionMaximumAu, random.NextDouble()) * luminosityScale;

            // The cap can pull the aphelion below the outer belt, or below the drawn range, on
            // hosts with a small maximum orbit.
            aphelionAu = Math.Min(aphelionAu, maximumOrbitAu * OuterBeltReach);

            double radius = LogLerp(CometRadiusMinimumMetres, CometRadiusMaximumMetres, random.NextDouble());

            double periapsisAngle = random.NextDouble() * (Math.PI * 2), nodeAngle = random.NextDouble() * (Math.PI * 2);

            bool prograde = random.NextDouble() >= CometRetrogradeChance;

            // All of this comet's draws are made before the test, so skipping it leaves the stream
            // unchanged for the next comet. A skipped first comet leaves only "Comet 2".
            if (aphelionAu < periapsisAu * CometMinimumApsisRatio)
            {
                continue;
            }

            defs.Add(SmallBody(StarSystemBodyIds.Comet(systemId, comet + 1), $"{systemName} Comet {comet + 1}", hostId, "comet", radius, CometDensity,
                new BodyOrbitDef(periapsisAu * Au, aphelionAu * Au, periapsisAngle, nodeAngle, prograde), true, seed * 0x9E3779B97F4A7C15UL + (ulong)(comet + 101),
                false, "rubble", SmallBodyLook.Comet, null));
        }
    }

    /// <summary>
    /// Body seed is seed×0xBF58476D1CE4E5B9 + index, the same value OuterBodyArt derives, so a body
    /// and its art share one seed.
    /// </summary>
    private static void AddMinor(List<BodyDef> defs, string systemId, string hostId, string systemName,
        int index, string kind, double radius, double density, BodyOrbitDef orbit, bool icy, ulong seed, string? style,
        BodyGeneratedArt? art = null)
    {
        defs.Add(SmallBody(StarSystemBodyIds.Minor(systemId, index), $"{systemName} Planetoid {index}", hostId, kind, radius, density, orbit, icy,
            seed * 0xBF58476D1CE4E5B9UL + (ulong)index, false, style, SmallBodyLook.Plain, art));
    }

    /// <summary>
    ///     The composition look of one outer-system body, chosen from a set of surface classes, with
    ///     crater, ocean, polar-cap and crack parameters to match.
    /// </summary>
    private static BodyGeneratedArt OuterBodyArt(ulong seed, int index)
    {
        // A second stream salted with OuterArtSalt keeps art draws out of the belt stream, so look
        // changes never move orbits.
        ulong    minorSeed  = seed * 0xBF58476D1CE4E5B9UL + (ulong)index;
        ProceduralStarSystemGenerator.StableRandom rng   = new(minorSeed ^ OuterArtSalt);
        return OuterBodyArt(rng, minorSeed);
    }

    /// <summary>
    /// Pick draws from look in call order, so reordering any Pick changes the look of every
    /// existing seed.
    /// </summary>
    internal static BodyGeneratedArt OuterBodyArt(ProceduralStarSystemGenerator.StableRandom look, ulong minorSeed)
    {
        // The roll selects one of thirteen surface classes. Below 0.41 are five icy palettes of 6
        // to 14% each, then seven rocky classes up to 0.95 (54% in all), then one last icy class
        // for the top 5%.
        double roll = look.NextDouble();

        double oceanLevel = 0;
        // Drawn before the class roll is used, so every class consumes these draws. Some branches
        // then overwrite craters.
        double craters = Pick(0.3, 1);
        double cracks = Pick(0, 0.6);
        double iceCaps      = 0;

        uint ice = 0, uplands = 0, tholin = 0, frost = 0;

        if (roll < 0.14)
        {
            ice = GeneratedColour.Hsv(Pick(38, 52), Pick(0.05, 0.14), Pick(0.9, 0.97));

            uplands = GeneratedColour.Hsv(Pick(26, 38), Pick(0.3, 0.45), Pick(0.55, 0.72));

            tholin = GeneratedColour.Hsv(Pick(6, 16), Pick(0.6, 0.78), Pick(0.28, 0.4));

            frost = GeneratedColour.Hsv(Pick(20, 40), Pick(0.03, 0.1), 0.97);

            oceanLevel = Pick(0.25, 0.6);

            iceCaps = Pick(0, 0.35);
        }
        else if (roll < 0.2)
        {
            ice = GeneratedColour.Hsv(Pick(15, 28), Pick(0.06, 0.14), Pick(0.92, 0.98));

            uplands = GeneratedColour.Hsv(Pick(14, 24), Pick(0.18, 0.28), Pick(0.78, 0.88));

            tholin = GeneratedColour.Hsv(Pick(8, 18), Pick(0.35, 0.5), Pick(0.5, 0.62));

            frost = GeneratedColour.Hsv(Pick(10, 30), Pick(0.02, 0.07), 0.98);

            iceCaps = Pick(0.25, 0.5);

            oceanLevel = Pick(0, 0.2);
        }
        else if (roll < 0.27)
        {
            ice = GeneratedColour.Hsv(Pick(200, 240), Pick(0.02, 0.06), Pick(0.62, 0.72));

            uplands = GeneratedColour.Hsv(Pick(20, 60), Pick(0.03, 0.09), Pick(0.5, 0.62));

            tholin = GeneratedColour.Hsv(Pick(6, 14), Pick(0.5, 0.65), Pick(0.3, 0.4));

            frost = GeneratedColour.Hsv(Pick(200, 240), Pick(0.02, 0.05), 0.75);
        }
        else if (roll < 0.34)
        {
            ice = GeneratedColour.Hsv(Pick(40, 60), Pick(0.02, 0.06), Pick(0.93, 0.99));

            uplands = GeneratedColour.Hsv(Pick(30, 55), Pick(0.03, 0.09), Pick(0.88, 0.94));

            tholin = GeneratedColour.Hsv(Pick(25, 40), Pick(0.18, 0.3), Pick(0.7, 0.78));

            frost = GeneratedColour.Hsv(Pick(190, 230), Pick(0.01, 0.04), 0.99);

            craters = Pick(0.1, 0.4);

            oceanLevel = Pick(0.2, 0.5);
        }
        else if (roll < 0.41)
        {
            ice = GeneratedColour.Hsv(Pick(30, 50), Pick(0.03, 0.1), Pick(0.9, 0.96));

            uplands = GeneratedColour.Hsv(Pick(14, 24), Pick(0.4, 0.58), Pick(0.5, 0.64));

            tholin = GeneratedColour.Hsv(Pick(8, 16), Pick(0.55, 0.7), Pick(0.3, 0.4));

            frost = GeneratedColour.Hsv(Pick(30, 50), Pick(0.02, 0.08), 0.97);

            oceanLevel = Pick(0, 0.2);

            iceCaps = Pick(0, 0.25);
        }
        else if (roll < 0.51)
        {
            Rock(Pick(4, 14), Pick(0.6, 0.78), Pick(0.38, 0.55), Pick(2, 10), Pick(0.65, 0.85), Pick(0.26, 0.36));
        }
        else if (roll < 0.61)
        {
            Rock(Pick(10, 40), Pick(0.05, 0.25), Pick(0.27, 0.38), Pick(6, 20), Pick(0.3, 0.5), Pick(0.2, 0.28));

            craters = Pick(0.2, 0.7);
        }
        else if (roll < 0.7)
        {
            Rock(Pick(24, 40), Pick(0.1, 0.22), Pick(0.28, 0.4), Pick(12, 26), Pick(0.3, 0.45), Pick(0.2, 0.28));
        }
        else if (roll < 0.77)
        {
            Rock(Pick(200, 260), Pick(0.01, 0.05), Pick(0.42, 0.6), Pick(14, 30), Pick(0.12, 0.25), Pick(0.32, 0.42));
        }
        else if (roll < 0.84)
        {
            Rock(Pick(36, 46), Pick(0.35, 0.5), Pick(0.5, 0.65), Pick(24, 34), Pick(0.5, 0.65), Pick(0.34, 0.44));
        }
        else if (roll < 0.9)
        {
            // Hues from 350 to 372 wrap through modulo 360, so 365 becomes 5 and the hue lands on
            // either side of 0 degrees.
            Rock(Pick(350, 372) % 360, Pick(0.14, 0.22), Pick(0.7, 0.8), Pick(8, 20), Pick(0.5, 0.65), Pick(0.42, 0.52));

            iceCaps = Pick(0, 0.2);
        }
        else if (roll < 0.95)
        {
            Rock(Pick(12, 20), Pick(0.55, 0.7), Pick(0.5, 0.62), Pick(6, 14), Pick(0.65, 0.8), Pick(0.3, 0.4));
        }
        else
        {
            ice = GeneratedColour.Hsv(Pick(190, 220), Pick(0.02, 0.06), Pick(0.94, 0.99));

            uplands = GeneratedColour.Hsv(Pick(200, 235), Pick(0.05, 0.12), Pick(0.8, 0.9));

            tholin = GeneratedColour.Hsv(Pick(36, 52), Pick(0.2, 0.35), Pick(0.66, 0.76));

            frost = GeneratedColour.Hsv(Pick(190, 230), Pick(0.01, 0.04), 1);

            craters = Pick(0.2, 0.7);

            oceanLevel = Pick(0, 0.3);
        }


        // One hue and saturation offset is applied to all four colours so they drift together.
        // Tholin takes 1.5 times the hue offset and frost half the saturation offset.
        double delta = Pick(-8.0, 8.0);

        double saturationShift = Pick(-0.08, 0.1);

        ice = GeneratedColour.Shift(ice, delta, saturationShift, 0);

        uplands = GeneratedColour.Shift(uplands, delta, saturationShift, 0);

        tholin = GeneratedColour.Shift(tholin, delta * 1.5, saturationShift, 0);

        frost = GeneratedColour.Shift(frost, delta, saturationShift * 0.5, 0);


        return new BodyGeneratedArt
        {
            Style      = "tholin",
            Seed       = (int)(minorSeed & int.MaxValue),

            Colors     = [ice, uplands, tholin, frost],

            Craters    = craters,
            OceanLevel  = oceanLevel,
            IceCaps    = iceCaps,
            Cracks     = cracks,

            Turbulence = Pick(0.1, 0.9),
        };

        double Pick(double from, double to)
        {
            return Lerp(from, to, look.NextDouble());
        }

        // Rocky classes set only uplands and tholin directly. Ice and frost are derived from the
        // uplands colour through Shift, so they follow the rock's hue.
        void Rock(double hue, double sat, double value, double tholinHue, double tholinSat, double tholinValue)
        {
            uplands = GeneratedColour.Hsv(hue, sat, value);
            tholin  = GeneratedColour.Hsv(tholinHue, tholinSat, tholinValue);
            ice     = GeneratedColour.Shift(uplands, 0, -0.02, 0.05);
            frost   = GeneratedColour.Shift(uplands, 6, -0.2, 0.22);
        }
    }

    private static BodyOrbitDef BeltOrbit(double innerAu, double outerAu, double maximumEccentricity, ProceduralStarSystemGenerator.StableRandom random)
    {
        // The semi-major axis is uniform across the belt.
        double semiMajorAu = Lerp(innerAu, outerAu, random.NextDouble());

        // This is the largest eccentricity that keeps periapsis a(1−e) at or above the inner edge
        // and apoapsis a(1+e) at or below the outer edge. Example: bounds 2 and 4 AU with a = 2.5
        // give min(0.2, 0.6) = 0.2.
        double room = Math.Min(1 - innerAu / semiMajorAu, outerAu / semiMajorAu - 1);

        // The clamp at zero stops a negative room, when the bounds are reversed or a sits just
        // past a bound, from giving a negative eccentricity.
        double eccentricity = Math.Min(maximumEccentricity * random.NextDouble(), Math.Max(room, 0));

        return new BodyOrbitDef(semiMajorAu * (1 - eccentricity) * Au, semiMajorAu * (1 + eccentricity) * Au,
            random.NextDouble() * (Math.PI * 2), random.NextDouble() * (Math.PI * 2), true);
    }
}
