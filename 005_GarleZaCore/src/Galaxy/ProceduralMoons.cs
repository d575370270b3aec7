/*
 * Builds a generated planet's rings and moons from the planet's seed, so the same seed always
 * gives the same result. Rings picks a ring style by archetype, either dense giant rings (bright
 * banded or dusty) or faint narrow bands, and builds each from a StableRandom seeded with the
 * planet seed XORed with a salt for that purpose. Add works out a window of allowed orbits from
 * the sphere of influence, the Hill radius and the atmosphere. It places moons outward, checking
 * later kinds against the apoapsis of those placed before them, then turns each placed orbit into
 * a BodyDef, either a full world moon or a small body. The salted streams keep one choice's draws
 * from shifting another's, but within a stream the order of draws fixes every later value, so
 * reordering or adding a draw reshuffles everything after it.
 */
using System;
using System.Collections.Generic;
using GarleZa.Core.Bodies;
using GarleZa.Core.Generation;
using GarleZa.Core.Maths;
using static GarleZa.Core.Galaxy.GenMath;

namespace GarleZa.Core.Galaxy;

/// <summary>
/// A generated planet's own satellites and rings. Giants and gas-rich worlds get a handful of regular moons, and giants
/// a few small irregulars. Other worlds may get a swarm of moonlets, one large moon or a companion. Every orbit stays
/// inside the parent's sphere of influence and Hill radius and clear of its atmosphere.
/// </summary>
internal static partial class ProceduralMoons
{
    // A moon's orbit stays within 45 % of the parent's sphere of influence and 40 % of its Hill radius, whichever is smaller.
    private const double MoonSoiFraction = 0.45;

    private const double MoonHillFraction = 0.4;

    // Innermost allowed moon, as planet radii: the traditional edge of a regular moon system.
    private const double MoonInnermostRadii = 3.0;

    // Moons also keep this multiple of the parent's atmosphere top (its radius plus the atmosphere's height) as clearance.
    private const double AtmosphereClearance = 1.5;

    /// <summary>
    /// Sets the ice ring's outer edge in planet radii as this times the cube root of the
    /// planet-to-ice density ratio. Example: a planet of 1330 kg/m^3 gives 2.44 × cbrt(1.478) ≈
    /// 2.78, capped to 2.3; one of 690 kg/m^3 gives 2.44 × 0.915 ≈ 2.23.
    /// </summary>
    private const double RocheCoefficient = 2.44;
    private const double RocheMargin = 1.2;

    // No moons at all unless the admissible span reaches this multiple of the innermost allowed orbit.
    private const double MinimumRoomRatio = 1.6;

    // A later moon's periapsis must clear the apoapsis of the moons placed before it by this factor.
    private const double OrbitGapRatio = 1.4;

    // Attempt counts for the evenly spread branches.
    private const int GiantMinimumRegularMoons = 2;
    private const int GiantRegularMoonSpread = 4; // 2..5 attempts
    private const int MiniNeptuneMoonSpread = 3; // 0..2 regular moons
    private const int GiantIrregularMoonSpread = 3; // 0..2 attempts
    /// <summary>
    /// The moonlet roll and the large-moon roll are separate draws from the same stream, so a
    /// non-gas planet can get both, moonlets first; the large moon then has to clear them.
    /// </summary>
    private const double RockyLargeMoonChance = 0.12;
    private const double RockyMoonletChance = 0.3;
    private const int RockyMoonletSpread = 2; // 1..2 moonlets

    // Regular moon masses, as the log10 of their share of the parent's mass.
    private const double RegularLogMassFractionMinimum = -5.0;
    /// <summary>
    /// Example: a draw halfway between the bounds gives log -4.45, a moon of about 3.5e-5 of the
    /// parent's mass.
    /// </summary>
    private const double RegularLogMassFractionMaximum = -3.9;
    /// <summary>
    /// Gas-rich worlds that are not gas giants use this lower range, so their regular moons come
    /// out about three times lighter at the same draw.
    /// </summary>
    private const double MiniNeptuneLogMassFractionMinimum = -5.5;
    private const double MiniNeptuneLogMassFractionMaximum = -4.5;

    // The first regular moon sits up to this share beyond the innermost allowed orbit; each next one 1.5 to 2.3 times farther out.
    private const double RegularFirstOrbitSpread = 0.6;

    private const double RegularSpacingMinimum = 1.5;
    private const double RegularSpacingSpan = 0.8;

    /// <summary>
    /// Regular moon eccentricity is drawn uniformly from zero up to this value, keeping those
    /// orbits nearly circular.
    /// </summary>
    private const double RegularMaximumEccentricity = 0.03;

    /// <summary>
    /// Densities in kg/m^3. Regular moons of an icy parent draw from the icy range and others from
    /// the rocky range; the rocky bounds also set the large moon's density and the floor under a
    /// rocky companion's.
    /// </summary>
    private const double IcyDensityMinimum = 1100.0;
    private const double IcyDensityMaximum = 2600.0;
    private const double RockyDensityMinimum = 2800.0;
    private const double RockyDensityMaximum = 3600.0;
    /// <summary>
    /// Large-moon radius as a share of the parent's radius, and its orbit in parent radii before it
    /// is clipped to the outer limit.
    /// </summary>
    private const double LargeMoonRadiusFractionMinimum = 0.12;
    private const double LargeMoonRadiusFractionMaximum = 0.28;
    private const double LargeMoonOrbitRadiiMinimum = 12.0;
    private const double LargeMoonOrbitRadiiMaximum = 40.0;
    private const double LargeMoonMaximumEccentricity = 0.06;
    /// <summary>
    /// Moonlets: radius in metres, first orbit in parent radii, and a fixed density that irregulars
    /// share.
    /// </summary>
    private const double MoonletRadiusMinimumMetres = 4000.0;
    private const double MoonletRadiusMaximumMetres = 25000.0;
    private const double MoonletOrbitRadiiMinimum = 3.0;
    private const double MoonletOrbitRadiiMaximum = 8.0;
    private const double MoonletDensity = 1900.0;
    private const double MoonletMaximumEccentricity = 0.02;
    /// <summary>
    /// Irregulars sit at 50 to 90 % of the outer limit with eccentricity 0.1 to 0.4; below 0.4 on
    /// the prograde roll, so about six in ten are retrograde.
    /// </summary>
    private const double IrregularRadiusMinimumMetres = 5000.0;
    private const double IrregularRadiusMaximumMetres = 60000.0;
    private const double IrregularOrbitFractionMinimum = 0.5;
    private const double IrregularOrbitFractionMaximum = 0.9;
    private const double IrregularEccentricityMinimum = 0.1;
    private const double IrregularEccentricityMaximum = 0.4;
    private const double IrregularProgradeChance = 0.4;
    /// <summary>
    /// A volcanic small body that is not hazy gets a thin atmosphere on half its rolls, with
    /// surface density and scale height from these ranges.
    /// </summary>
    private const double VolcanicAtmosphereChance = 0.5;
    private const double VolcanicAtmosphereDensityMinimum = 0.004;
    private const double VolcanicAtmosphereDensityMaximum = 0.03;
    private const double VolcanicAtmosphereScaleHeightMinimum = 8000.0;
    private const double VolcanicAtmosphereScaleHeightMaximum = 16000.0;
    /// <summary>
    /// XORed with a body's seed for the side stream that decides the volcanic thin atmosphere, so
    /// that decision takes no draws from the main stream.
    /// </summary>
    private const ulong ExtraAtmosphereSalt = 13503953896175478587UL;
    /// <summary>
    /// Surface density and scale height ranges for the thick atmosphere of a Titan-like moon.
    /// </summary>
    private const double AtmosphereDensityMinimum = 1.5;
    private const double AtmosphereDensityMaximum = 5.3;
    private const double AtmosphereScaleHeightMinimum = 25000.0;
    private const double AtmosphereScaleHeightMaximum = 45000.0;
    /// <summary>
    /// Only icy giants roll for bright rings; any giant without them gets dusty bands 70 % of the
    /// time.
    /// </summary>
    private const double BrightRingChance = 0.15;
    private const double DustRingChance = 0.7;
    private const int DustRingMaximumBands = 2;
    /// <summary>
    /// Ring radii are fractions of the planet's radius: the inner edge is drawn from this range,
    /// and no ring reaches past the outer limit.
    /// </summary>
    private const double RingInnerMinimum = 1.15;
    private const double RingInnerMaximum = 1.4;
    private const double RingOuterLimit = 2.3;
    private const double RingIceDensity = 900.0;
    /// <summary>
    /// Dusty band widths and the gaps between them, as fractions of the planet radius; a band
    /// narrower than the minimum width ends the set.
    /// </summary>
    private const double RingWidthMinimum = 0.08;
    private const double RingWidthMaximum = 0.35;
    private const double RingMinimumWidth = 0.03;
    private const double RingGapMinimum = 0.02;
    private const double RingGapMaximum = 0.12;
    private const double DustyRingAlphaMinimum = 0.04;
    private const double DustyRingAlphaMaximum = 0.1;
    /// <summary>
    /// A bright ring needs at least 0.25 planet radii between its inner edge and the outer limit,
    /// or it falls back to dusty-style bands in icy colours.
    /// </summary>
    private const double BrightMinimumWidth = 0.25;
    /// <summary>
    /// Shares of the bright ring's total width taken by the faint inner band, the dense band and
    /// the division after it; at most 0.3 + 0.42 + 0.06 = 0.78, so the division always ends inside
    /// the ring.
    /// </summary>
    private const double InnerShareMinimum = 0.15;
    private const double InnerShareMaximum = 0.3;
    private const double DenseShareMinimum = 0.3;
    private const double DenseShareMaximum = 0.42;
    private const double DivisionShareMinimum = 0.02;
    private const double DivisionShareMaximum = 0.06;
    /// <summary>
    /// The outer band is split by a gap on 60 % of bright rings, and 40 % get a narrow ringlet held
    /// off the outer limit by the margin share.
    /// </summary>
    private const double OuterGapChance = 0.6;
    private const double OuterGapShare = 0.005;
    private const double NarrowRingChance = 0.4;
    private const double NarrowRingShare = 0.004;
    private const double NarrowRingMargin = 0.012;
    private const double FaintInnerAlphaMinimum = 0.12;
    private const double FaintInnerAlphaMaximum = 0.25;
    private const double DenseAlphaMinimum = 0.75;
    private const double DenseAlphaMaximum = 0.95;
    private const double DivisionAlpha = 0.08;
    private const double OuterAlphaMinimum = 0.5;
    private const double OuterAlphaMaximum = 0.7;
    private const double NarrowAlpha = 0.5;
    private const double InnerGreyMix = 0.35;
    private const double OuterGreyMix = 0.12;
    /// <summary>
    /// Each band's ringlet scale is multiplied by a draw from this range.
    /// </summary>
    private const double RingletScaleVariationMinimum = 0.7;
    private const double RingletScaleVariationMaximum = 1.8;
    /// <summary>
    /// Ring plane tilt in degrees, and a rotation of up to 25 degrees either way.
    /// </summary>
    private const double RingTiltMinimumDeg = 7;
    private const double RingTiltMaximumDeg = 90;
    private const double RingRotationMaximumDeg = 25;
    private const double FaintRingChance = 0.35;
    /// <summary>
    /// Mini-Neptunes roll for faint rings only when at least three Earth radii across, and then
    /// only 5 % of the time.
    /// </summary>
    private const double MiniNeptuneRingChance = 0.05;
    private const double MiniNeptuneRingMinimumEarthRadii = 3.0;
    private const int FaintRingMinimumBands = 2;
    private const int FaintRingMaximumBands = 7;
    /// <summary>
    /// Faint ring bands start 1.5 to 1.7 planet radii out and are much thinner than dusty bands.
    /// </summary>
    private const double FaintRingInnerMinimum = 1.5;
    private const double FaintRingInnerMaximum = 1.7;
    private const double FaintRingWidthMinimum = 0.004;
    private const double FaintRingWidthMaximum = 0.02;
    private const double FaintRingGapMinimum = 0.02;
    private const double FaintRingGapMaximum = 0.09;
    private const double FaintRingAlphaMinimum = 0.25;
    private const double FaintRingAlphaMaximum = 0.55;
    private const double FaintDustChance = 0.5;
    private const double FaintDustAlpha = 0.03;
    /// <summary>
    /// Only the first two non-small moons of a gas-rich host, within 10 parent radii, count as
    /// tidally heated.
    /// </summary>
    private const int TidalMoonCount = 2;
    private const double TidalOrbitMaximumRadii = 10.0;
    /// <summary>
    /// Volcanic looks need a rocky moon of at least 500 km radius; the first tidal moon gets one on
    /// 45 % of rolls, the second on 20 %.
    /// </summary>
    private const double VolcanicMinimumRadiusMetres = 500000.0;
    private const double VolcanicChanceFirst = 0.45;
    private const double VolcanicChanceSecond = 0.20;
    /// <summary>
    /// Geyser looks need an icy moon of 150 to 1500 km radius around a frozen parent; 35 % of tidal
    /// moons, 10 % of others.
    /// </summary>
    private const double CryoMinimumRadiusMetres = 150000.0;
    private const double CryoMaximumRadiusMetres = 1500000.0;
    private const double TidalCryoChance = 0.35;
    private const double CryoChance = 0.10;
    /// <summary>
    /// A density below this counts as icy wherever moons are sorted by composition.
    /// </summary>
    private const double IcyMoonDensityMaximum = 2600.0;
    /// <summary>
    /// Shape amplitude bands by radius in metres: under 100 km the body is potato-shaped, under 600
    /// km lumpy, otherwise nearly round.
    /// </summary>
    private const double PotatoMaximumRadiusMetres = 100000.0;
    private const double LumpyMaximumRadiusMetres = 600000.0;
    private const double PotatoAmplitudeMinimum = 0.05;
    private const double PotatoAmplitudeMaximum = 0.12;
    private const double LumpyAmplitudeMinimum = 0.008;
    private const double LumpyAmplitudeMaximum = 0.03;
    private const double RoundAmplitudeMinimum = 0.0015;
    private const double RoundAmplitudeMaximum = 0.005;
    /// <summary>
    /// Chance outside the temperate band that one regular moon is made a super-moon.
    /// </summary>
    private const double SuperMoonChance = 0.2;

    // A parent in the temperate band gets a super-moon far more often.
    private const double SuperMoonTemperateChance = 0.8;
    /// <summary>
    /// A super-moon's mass is drawn between these Earth-mass bounds, capped at 3 % of the parent's
    /// mass, and only ever raises the moon's mass.
    /// </summary>
    private const double SuperMoonMinimumEarthMasses = 0.04;
    private const double SuperMoonMaximumEarthMasses = 0.50;
    private const double SuperMoonMaximumPlanetShare = 0.03;
    private const double EarthMassKg = 5.972e24;
    /// <summary>
    /// Radius thresholds in metres: below 1.3e6 no moon holds air, 1.8e6 counts as large, 2.2e6 as
    /// big enough for lush or greenhouse, 2.4e6 opens the full cold rocky table, 1.5e6 allows lava.
    /// </summary>
    private const double AirMoonMinimumRadiusMetres = 1.3e6;
    private const double WorldMoonMinimumRadiusMetres = 1.8e6;
    private const double WorldMoonLushMinimumRadiusMetres = 2.2e6;
    private const double LargeRockyMoonMinimumRadiusMetres = 2.4e6;
    private const double LavaMoonMinimumRadiusMetres = 1.5e6;
    /// <summary>
    /// Temperature bands in kelvin: cool from 130, temperate from 190 (lush from 215), warm from
    /// 300; above 460 only the lava case at 900 and up remains.
    /// </summary>
    private const double LushMinimumK = 215;
    private const double WorldMoonCoolMinimumK = 130;
    private const double WorldMoonTemperateMinimumK = 190;
    private const double WorldMoonWarmMinimumK = 300;
    private const double WorldMoonHotMaximumK = 460;
    private const double LavaMoonChance = 0.7;

    // Cumulative roll thresholds for a moon's world type, by temperature band, size and composition.
    private const double WarmGreenhouseShare = 0.55;
    /// <summary>
    /// Example: a big warm moon with roll 0.7 misses 0.55 for greenhouse but is under 0.85, so it
    /// becomes a desert world.
    /// </summary>
    private const double WarmDesertShare = 0.85;
    private const double WarmSmallDesertShare = 0.6;
    private const double LushShare = 0.5;
    private const double LushOceanShare = 0.75;
    private const double LushDesertShare = 0.9;
    private const double ChillyOceanShare = 0.2;
    private const double ChillyFrozenShare = 0.5;
    private const double ChillyDesertShare = 0.85;
    private const double TemperateSmallDesertShare = 0.6;
    private const double CoolIcyFrozenShare = 0.35;
    private const double CoolIcyTitanShare = 0.6;
    private const double CoolIcyDesertShare = 0.75;
    private const double CoolRockyDesertShare = 0.5;
    private const double CoolRockyFrozenShare = 0.75;
    private const double ColdIcyTitanShare = 0.38;
    private const double ColdIcyFrozenShare = 0.7;
    private const double ColdIcyDesertShare = 0.8;
    private const double ColdMidIcyTitanShare = 0.14;
    private const double ColdMidIcyFrozenShare = 0.38;
    private const double ColdRockyFrozenShare = 0.28;
    private const double ColdRockyTitanShare = 0.4;
    private const double ColdRockyDesertShare = 0.55;
    private const double ColdSmallRockyFrozenShare = 0.15;
    /// <summary>
    /// An icy moon needs at least this density to roll a desert world.
    /// </summary>
    private const double RockRichDensity = 1900.0;

    // Atmosphere ranges (surface density in kg/m^3, scale height in metres) for desert, frozen and lava world moons.
    private const double DesertMoonDensityMinimum = 0.10;
    /// <summary>
    /// All three draw surface density between the bounds and a scale height from the linear range.
    /// </summary>
    private const double DesertMoonDensityMaximum = 0.45;
    private const double DesertMoonScaleHeightMinimum = 8000.0;
    private const double DesertMoonScaleHeightMaximum = 14000.0;
    private const double FrozenMoonDensityMinimum = 0.10;
    private const double FrozenMoonDensityMaximum = 0.90;
    private const double FrozenMoonScaleHeightMinimum = 12000.0;
    private const double FrozenMoonScaleHeightMaximum = 28000.0;
    private const double LavaMoonDensityMinimum = 0.15;
    private const double LavaMoonDensityMaximum = 1.20;
    private const double LavaMoonScaleHeightMinimum = 8000.0;
    private const double LavaMoonScaleHeightMaximum = 14000.0;

    // A large companion moon around bigger non-gas worlds, more often in the temperate band.
    private const double CompanionChance = 0.16;
    /// <summary>
    /// Companion probability outside and inside the temperate band; the parent must be at least
    /// 2.8e6 m in radius.
    /// </summary>
    private const double CompanionTemperateChance = 0.36;
    private const double CompanionMinimumPlanetRadiusMetres = 2.8e6;
    private const double CompanionRadiusFractionMinimum = 0.30;
    private const double CompanionRadiusFractionMaximum = 0.72;
    private const double CompanionOrbitRadiiMinimum = 12.0;
    private const double CompanionOrbitRadiiMaximum = 40.0;
    private const double CompanionMaximumEccentricity = 0.05;
    /// <summary>
    /// Multipliers on the rocky density for the companion's radius, not densities in kg/m^3; the
    /// ice bounds below are in kg/m^3.
    /// </summary>
    private const double CompanionRockDensityMinimum = 0.95;
    private const double CompanionRockDensityMaximum = 1.08;
    private const double CompanionIceDensityMinimum = 1700.0;
    private const double CompanionIceDensityMaximum = 2500.0;
    private const ulong CompanionSalt = 4131703408338449720UL;

    /// <summary>
    /// Salts XORed into planet or moon seeds so each purpose draws from its own stream; changing
    /// one only reshuffles that purpose's results.
    /// </summary>
    private const ulong MoonAirSalt = 6480981068601479193UL;
    private const ulong SuperMoonSalt = 4794697086780616226UL;
    private const ulong WorldMoonSalt = 8158064640168781261UL;
    private const ulong MoonSalt = 11912009170470909681UL;
    private const ulong RingSalt = 2270897969802886507UL;
    private const ulong FaintRingSalt = 6620516959819538809UL;
    private const ulong MoonLookSalt = 5840696475078001361UL;
    private const ulong SmallBodyLookSalt = 11170449401992604703UL;
    private const ulong MoonArtSalt = 4354685564936845355UL;
    private const ulong SmallBodyArtSalt = 9172280024247913010UL;
    private const ulong TitanSeasSalt = 3322285676063803686UL;

    // Airless bodies carry a fully transparent atmosphere colour.
    private const uint AirlessAtmosphereColour = 0u;

    // The volcanic plume height, as a share of the body's radius within these bounds.
    private const double VolcanicPlumeRadiusShare = 0.13;
    /// <summary>
    /// Example: a 1.8e6 m moon gets 0.13 × 1.8e6 = 234 km plumes; a 3e6 m one would get 390 km,
    /// clamped to 300 km.
    /// </summary>
    private const double VolcanicPlumeMinimumMetres = 60_000;
    private const double VolcanicPlumeMaximumMetres = 300_000;

    // The geyser plume height, as a share of the body's radius within these bounds.
    private const double CryoPlumeRadiusShare = 0.30;
    private const double CryoPlumeMinimumMetres = 20_000;
    private const double CryoPlumeMaximumMetres = 100_000;

    // Titan-like moons: the haze top as a share of the atmosphere top, its ceiling, the lake chance, and the
    // translucent halo's alpha and thickness.
    private const double TitanHazeTopShare = 0.2;
    private const double TitanHazeMaximumMetres = 90_000;
    private const double TitanLakeChance = 0.6;
    /// <summary>
    /// Alpha out of 255 for the haze halo colour.
    /// </summary>
    private const uint HazeHaloAlpha = 80;
    private const double HazeHaloThickness = 0.085;

    // Titan-like moons: the lake level's share range and the sea level's clamp.
    private const double TitanLakeShareMinimum = 0.10;
    /// <summary>
    /// Lakes draw their share between the lake bounds; the painted sea share is clamped to the sea
    /// bounds before it sets the level.
    /// </summary>
    private const double TitanLakeShareMaximum = 0.25;
    private const double TitanSeaShareMinimum = 0.05;
    private const double TitanSeaShareMaximum = 0.60;
    /// <summary>
    /// Liquid density in kg/m^3 given to Titan lakes and seas.
    /// </summary>
    private const double MethaneDensity = 422;

    /// <summary>
    /// Returns the planet's rings, or null when it has none; only warm, cold and ice giants and
    /// mini-Neptunes can get any, and planetRadius is in metres.
    /// </summary>
    public static BodyRings? Rings(ulong planetSeed, double planetDensity, double planetRadius, PlanetArchetype archetype, bool icy)
    {
        switch (archetype)
        {
            case PlanetArchetype.WarmGiant:
            case PlanetArchetype.ColdGiant:
                return GiantRings(planetSeed, planetDensity, icy);

            case PlanetArchetype.IceGiant:
                return FaintRings(planetSeed, FaintRingChance);

            // Example: a mini-Neptune below 3 Earth radii fails the guard and falls to the default
            // case, so it never rolls.
            case PlanetArchetype.MiniNeptune when planetRadius >= MiniNeptuneRingMinimumEarthRadii * PlanetArchitecture.EarthRadius:
                return FaintRings(planetSeed, MiniNeptuneRingChance);

            default:
                return null;
        }
    }

    /// <summary>
    /// Draws in a fixed order from the ring stream: the bright roll (icy only), the dust roll, the
    /// inner edge, the bands, then the framing values.
    /// </summary>
    private static BodyRings? GiantRings(ulong planetSeed, double planetDensity, bool icy)
    {
        // Icy giants sometimes get bright Saturn-like rings; otherwise a set of dusty bands may form.
        var random = new ProceduralStarSystemGenerator.StableRandom(planetSeed ^ RingSalt);
        // For a non-icy planet the bright roll is skipped by short-circuit, so its dust roll is
        // the stream's first draw.
        var bright = icy && random.NextDouble() < BrightRingChance;
        if (!bright && random.NextDouble() >= DustRingChance)
            return null;

        // The rings end at the Roche limit for ice, and never beyond the outer limit.
        var outerLimit = Math.Min(RingOuterLimit, RocheCoefficient * DeterministicMath.Cbrt(planetDensity / RingIceDensity));
        var inner = Lerp(RingInnerMinimum, RingInnerMaximum, random.NextDouble());
        var bands = new List<BodyRingBand>(10);
        // When the bright ring lacks room, DustBands is told it was bright so it uses icy colours
        // and the brighter outer alpha.
        if (bright && outerLimit - inner >= BrightMinimumWidth)
            BrightBands(random, bands, inner, outerLimit);
        else
            DustBands(random, bands, inner, outerLimit, bright);

        // DustBands can add nothing when the room left is under the minimum width, and then the
        // planet gets no rings.
        return bands.Count == 0 ? null : Framed(random, bands);
    }

    /// <summary>
    /// Appends the bands of a bright ring from inner to the outer limit. Example: inner 1.2 and
    /// outer limit 2.3 give width 1.1; shares 0.2, 0.36 and 0.04 put the dense band from 1.42 to
    /// 1.816 and the division end at 1.86.
    /// </summary>
    private static void BrightBands(ProceduralStarSystemGenerator.StableRandom random, List<BodyRingBand> bands, double inner, double outerLimit)
    {
        var width = outerLimit - inner;
        var colour = IcyRingColours[random.NextInt(IcyRingColours.Length)];
        var narrow = random.NextDouble() < NarrowRingChance;
        // With a ringlet, the main ring stops 1.2 % of the width short of the limit, and ringEnd a
        // further 0.6 %, leaving 1 % clear inside the ringlet.
        var outer = narrow ? outerLimit - (NarrowRingMargin * width) : outerLimit;

        // A faint inner band, the broad dense band, a thin division, then the outer band, sometimes split by a gap,
        // and sometimes a narrow ringlet near the outer limit.
        var bInner = inner + (width * Lerp(InnerShareMinimum, InnerShareMaximum, random.NextDouble()));
        // Each Layer call takes two more draws, so the inline draws and Layer calls here must stay
        // in this order.
        bands.Add(Layer(inner, bInner, Grey(colour, InnerGreyMix), Lerp(FaintInnerAlphaMinimum, FaintInnerAlphaMaximum, random.NextDouble()), 0.5, 1.4, random));

        var bOuter = bInner + (width * Lerp(DenseShareMinimum, DenseShareMaximum, random.NextDouble()));
        bands.Add(Layer(bInner, bOuter, colour, Lerp(DenseAlphaMinimum, DenseAlphaMaximum, random.NextDouble()), 0.45, 1.0, random));

        var division = bOuter + (width * Lerp(DivisionShareMinimum, DivisionShareMaximum, random.NextDouble()));
        bands.Add(Layer(bOuter, division, Grey(colour, 0.6), DivisionAlpha, 0.45, 0.6, random));

        var aOuter = Lerp(OuterAlphaMinimum, OuterAlphaMaximum, random.NextDouble());
        var faint = Grey(colour, OuterGreyMix);
        var ringEnd = outer - (width * NarrowRingMargin * 0.5);
        if (random.NextDouble() < OuterGapChance)
        {
            // The gap sits 75 to 90 % of the way from the division to the ring end and is 0.5 % of
            // the full width across; the outer piece is dimmed to 90 % alpha.
            var gap = division + ((ringEnd - division) * Lerp(0.75, 0.9, random.NextDouble()));
            var gapHalf = 0.0025 * width;
            bands.Add(Layer(division, gap - gapHalf, faint, aOuter, 0.35, 1.0, random));
            bands.Add(Layer(gap + gapHalf, ringEnd, faint, aOuter * 0.9, 0.3, 0.8, random));
        }
        else
        {
            bands.Add(Layer(division, ringEnd, faint, aOuter, 0.35, 1.0, random));
        }

        if (narrow)
        {
            // The ringlet spans from 0.8 % to 0.4 % of the width inside the outer limit.
            var narrowCenter = outerLimit - (0.006 * width);
            var narrowHalf = 0.002 * width;
            bands.Add(Layer(narrowCenter - narrowHalf, narrowCenter + narrowHalf, Grey(colour, 0.1), NarrowAlpha, 0, 1.0, random));
        }
    }

    /// <summary>
    /// Places one or two bands outward from inner. Each width is capped at the room left; once that
    /// is below the minimum width, including negative after a gap overshoots, the loop ends.
    /// </summary>
    private static void DustBands(ProceduralStarSystemGenerator.StableRandom random, List<BodyRingBand> bands, double inner, double outerLimit, bool bright)
    {
        // A band or two with a gap between them: dusty veils, or icy bands when a bright ring had no room.
        var count = 1 + random.NextInt(DustRingMaximumBands);
        var colours = bright ? IcyRingColours : DustyRingColours;
        for (var i = 0; i < count; i++)
        {
            var width = Math.Min(Lerp(RingWidthMinimum, RingWidthMaximum, random.NextDouble()), outerLimit - inner);
            if (width < RingMinimumWidth)
                break;

            // The alpha is drawn before the colour index and the ringlet scale, so these draws
            // keep this order.
            var alpha = bright ? Lerp(OuterAlphaMinimum, OuterAlphaMaximum, random.NextDouble()) : Lerp(DustyRingAlphaMinimum, DustyRingAlphaMaximum, random.NextDouble());
            bands.Add(Layer(inner, inner + width, colours[random.NextInt(colours.Length)], alpha, 0.35, Lerp(1.5, 4.0, random.NextDouble()), random));
            inner += width + Lerp(RingGapMinimum, RingGapMaximum, random.NextDouble());
        }
    }

    /// <summary>
    /// Returns null when the chance roll fails; otherwise two to seven narrow bands of one colour
    /// from 1.5 to 1.7 planet radii out, optionally over a dusty veil.
    /// </summary>
    private static BodyRings? FaintRings(ulong planetSeed, double chance)
    {
        var random = new ProceduralStarSystemGenerator.StableRandom(planetSeed ^ FaintRingSalt);
        if (random.NextDouble() >= chance)
            return null;

        // NextInt(6) added to two gives two to seven bands.
        var count = FaintRingMinimumBands + random.NextInt(FaintRingMaximumBands - FaintRingMinimumBands + 1);
        var bands = new List<BodyRingBand>(count + 1);
        var inner = Lerp(FaintRingInnerMinimum, FaintRingInnerMaximum, random.NextDouble());
        var innerLimit = inner;
        var colour = FaintRingColours[random.NextInt(FaintRingColours.Length)];
        var innerDust = random.NextDouble() < FaintDustChance;
        // A zero-width veil goes first so it sits at index 0, beneath the bands; its two Layer
        // draws are taken now, keeping the later draws in step.
        if (innerDust)
        {
            // A faint dusty veil under the narrow bands; its outer edge is set once the bands are placed.
            bands.Add(Layer(inner, inner, Grey(colour, 0.3), FaintDustAlpha, 0.6, 2.0, random));
        }

        // The loop also stops once a band's gap carries inner past the outer limit, so fewer bands
        // than count can result.
        for (var index = 0; index < count && inner < RingOuterLimit; index++)
        {
            var width = Math.Min(Lerp(FaintRingWidthMinimum, FaintRingWidthMaximum, random.NextDouble()), RingOuterLimit - inner);
            var alpha = Lerp(FaintRingAlphaMinimum, FaintRingAlphaMaximum, random.NextDouble());
            bands.Add(Layer(inner, inner + width, colour, alpha, 0.15, 1.0, random));
            inner += width + Lerp(FaintRingGapMinimum, FaintRingGapMaximum, random.NextDouble());
        }

        if (innerDust)
        {
            // The veil spans out to the last band's outer edge, or is dropped when no band followed it.
            var dustOuter = bands[bands.Count - 1].OuterRadiusFraction;
            // The rebuilt veil keeps the seed drawn for the placeholder and uses the overload that
            // draws nothing, so the stream is not advanced.
            if (dustOuter > innerLimit)
                bands[0] = Layer(innerLimit, dustOuter, Grey(colour, 0.3), FaintDustAlpha, 0.6, 2.0, bands[0].Seed);
            else
                bands.RemoveAt(0);
        }

        return Framed(random, bands);
    }

    /// <summary>
    /// Draws the tilt, rotation and ring seed after all bands, so any change to band drawing also
    /// changes these.
    /// </summary>
    private static BodyRings Framed(ProceduralStarSystemGenerator.StableRandom random, List<BodyRingBand> bands)
        => new()
        {
            TiltDeg = Lerp(RingTiltMinimumDeg, RingTiltMaximumDeg, random.NextDouble()),
            RotationDeg = Lerp(-RingRotationMaximumDeg, RingRotationMaximumDeg, random.NextDouble()),
            Seed = random.NextInt(int.MaxValue),
            Detail = 0.5,
            Bands = bands,
        };

    /// <summary>
    /// Multiplies the given ringlet scale by a 0.7 to 1.8 draw and draws the band seed: two draws
    /// per call.
    /// </summary>
    private static BodyRingBand Layer(double inner, double outer, uint colour, double alpha, double ringlets, double scale, ProceduralStarSystemGenerator.StableRandom random)
    {
        var variation = Lerp(RingletScaleVariationMinimum, RingletScaleVariationMaximum, random.NextDouble());
        return Layer(inner, outer, colour, alpha, ringlets, scale * variation, random.NextInt(int.MaxValue));
    }

    /// <summary>
    /// Builds the band from fixed values and takes no draws; alpha is narrowed to float.
    /// </summary>
    private static BodyRingBand Layer(double inner, double outer, uint colour, double alpha, double ringlets, double scale, int seed)
        => new()
        {
            InnerRadiusFraction = inner,
            OuterRadiusFraction = outer,
            Color = colour,
            Alpha = (float)alpha,
            Ringlets = ringlets,
            RingletScale = scale,
            Seed = seed,
        };

    // Pulls each channel toward a slightly darkened grey by the given amount; the result is opaque.
    private static uint Grey(uint colour, double amount)
    {
        // Colours are read with red in bits 16 to 23, green 8 to 15 and blue 0 to 7; the input's
        // alpha is ignored.
        var red = (colour >> 16) & 255u;
        var green = (colour >> 8) & 255u;
        var blue = colour & 255u;
        // The grey target is the channel mean, darkened by a quarter of the amount. Example:
        // 0xFF806040 at amount 0.5 gives grey 96 × 0.875 = 84 and channels 106, 90, 74, so
        // 0xFF6A5A4A.
        var grey = (red + green + blue) / 3.0 * (1.0 - (0.25 * amount));

        uint Mix(uint channel) => (uint)Math.Clamp(Math.Round(channel + ((grey - channel) * amount)), 0.0, 255.0);

        return 0xFF000000u | (Mix(red) << 16) | (Mix(green) << 8) | Mix(blue);
    }

    /// <summary>
    /// Appends the planet's moons to defs, or nothing when the orbit window is too narrow. All
    /// draws come from the planet seed and salted streams. hostMu and semiMajorMetres give the mass
    /// ratio and distance, and hostTemperatureK is only passed on to world moon looks.
    /// </summary>
    public static void Add(List<BodyDef> defs, string systemId, string planetLocalId, BodyDef planet, double hostMu, double semiMajorMetres, double eccentricity, bool icy, bool frozen, bool gasRich, ulong planetSeed, PlanetArchetype archetype, double equilibriumK, double hostTemperatureK = 5772)
    {
        var random = new ProceduralStarSystemGenerator.StableRandom(planetSeed ^ MoonSalt);
        var parentRadius = planet.Radius;
        // Surface gravity times radius squared gives the parent's gravitational parameter, the
        // same unit as hostMu.
        var parentMu = planet.SurfaceGravity * parentRadius * parentRadius;
        var mu = parentMu / hostMu;
        // Sphere of influence a·(m/M)^(2/5), and Hill radius at periapsis. Example: m/M = 3e-6 at
        // 1.496e11 m gives about 9.2e8 m and 1.5e9 m, so the outer limit is min(4.15e8, 6.0e8) =
        // 4.15e8 m.
        var soiRadius = semiMajorMetres * DeterministicMath.Pow(mu, 2.0 / 5.0);
        var hillRadius = semiMajorMetres * (1.0 - eccentricity) * DeterministicMath.Cbrt(mu / 3.0);
        var outerLimit = Math.Min(MoonSoiFraction * soiRadius, MoonHillFraction * hillRadius);
        var atmosphereTop = parentRadius + (planet.Atmosphere?.TopAltitude ?? 0.0);
        // The atmosphere clearance wins only when the atmosphere top altitude exceeds one planet
        // radius, since 1.5·(R + h) > 3R exactly when h > R.
        var inner = Math.Max(MoonInnermostRadii * parentRadius, AtmosphereClearance * atmosphereTop);

        // Without enough room between the innermost allowed orbit and the outer limit the planet has no moons.
        if (outerLimit < inner * MinimumRoomRatio)
            return;

        // The mass is the gravitational parameter divided by G (6.6743e-11), and the density is
        // that mass over the sphere's volume.
        var parentDensity = parentMu / 6.6743e-11 / (4.0 / 3.0 * Math.PI * parentRadius * parentRadius * parentRadius);
        // Small marks moonlets and irregulars; those skip MoonLook and AirKind and always become
        // plain small bodies.
        var orbits = new List<(double Radius, double Density, BodyOrbitDef Orbit, bool Small)>(8);
        var reach = inner; // the apoapsis an earlier moon used, the floor the next moon's orbit must clear

        // The gas giant test compares the Kind string; gasRich lets other gas-rich worlds take
        // this branch with fewer, lighter moons.
        var gasGiant = planet.Kind == "gas giant";
        if (gasGiant || gasRich)
        {
            // Regular moons placed outward from the innermost allowed orbit, each outside its own Roche limit, until the
            // next would cross the outer limit.
            var attempts = gasGiant ? GiantMinimumRegularMoons + random.NextInt(GiantRegularMoonSpread) : random.NextInt(MiniNeptuneMoonSpread);
            var (logMinimumFraction, logMaximumFraction) = gasGiant
                ? (RegularLogMassFractionMinimum, RegularLogMassFractionMaximum)
                : (MiniNeptuneLogMassFractionMinimum, MiniNeptuneLogMassFractionMaximum);
            // The first regular orbit lies 1 to 1.6 times the innermost allowed orbit out, before
            // the Roche push below.
            var nextSemiMajor = inner * (1.0 + RegularFirstOrbitSpread * random.NextDouble());
            // The super-moon index ranges over the attempts, so if the loop breaks before reaching
            // it no moon is enlarged.
            var (superMoonIndex, superMoonMass) = SuperMoon(planetSeed, archetype, equilibriumK, attempts);
            for (var moon = 0; moon < attempts; moon++)
            {
                var density = icy ? Lerp(IcyDensityMinimum, IcyMoonDensityMaximum, random.NextDouble()) : Lerp(RockyDensityMinimum, RockyDensityMaximum, random.NextDouble());
                // Parent mass times ten to a drawn log share gives the moon's mass in kilograms.
                var mass = parentMu / 6.6743e-11 * DeterministicMath.Pow(10.0, Lerp(logMinimumFraction, logMaximumFraction, random.NextDouble()));
                // Example: a 1.9e27 kg parent caps the super-moon at 5.7e25 kg, so a 0.1
                // Earth-mass super-moon is kept at about 6e23 kg.
                if (moon == superMoonIndex)
                    mass = Math.Max(mass, Math.Min(superMoonMass, SuperMoonMaximumPlanetShare * parentMu / 6.6743e-11));

                // The radius follows from mass and density for a sphere.
                var moonRadius = DeterministicMath.Cbrt(3.0 * mass / (4.0 * Math.PI * density));
                var moonEccentricity = RegularMaximumEccentricity * random.NextDouble();
                var rocheLimit = 2.928 * parentRadius * DeterministicMath.Cbrt(parentDensity / density);
                // Pushes the orbit out until periapsis a·(1 − e) clears the Roche floor for this
                // moon's density.
                nextSemiMajor = Math.Max(nextSemiMajor, rocheLimit / (1.0 - moonEccentricity));
                // The first moon whose apoapsis passes the outer limit ends the regular moons;
                // later attempts are dropped.
                if (nextSemiMajor * (1.0 + moonEccentricity) > outerLimit)
                    break;

                orbits.Add((moonRadius, density, Orbit(nextSemiMajor, moonEccentricity, random, prograde: true), false));
                reach = nextSemiMajor * (1.0 + moonEccentricity);
                // Each next orbit is 1.5 to 2.3 times farther out. Example: 1e8 m becomes 1.5e8 to
                // 2.3e8 m.
                nextSemiMajor *= 1.5 + (0.8 * random.NextDouble());
            }

            if (gasGiant)
            {
                // Small irregulars far out on eccentric orbits, mostly retrograde, kept clear of the regular moons.
                for (int count = random.NextInt(GiantIrregularMoonSpread), irregular = 0; irregular < count; irregular++)
                {
                    var irregularEccentricity = Lerp(IrregularEccentricityMinimum, IrregularEccentricityMaximum, random.NextDouble());
                    // The semi-major axis is clipped so the apoapsis stays inside the outer limit.
                    var semiMajor = outerLimit * Lerp(IrregularOrbitFractionMinimum, IrregularOrbitFractionMaximum, random.NextDouble());
                    semiMajor = Math.Min(semiMajor, outerLimit / (1.0 + irregularEccentricity));
                    var radius = GenMath.LogLerp(IrregularRadiusMinimumMetres, IrregularRadiusMaximumMetres, random.NextDouble());
                    var prograde = random.NextDouble() < IrregularProgradeChance;
                    // The irregular is dropped when its periapsis falls inside 1.4 times the
                    // regular moons' reach; a dropped one has still taken its five draws, but not
                    // Orbit's two, and reach is not advanced by irregulars.
                    if (!(semiMajor * (1.0 - irregularEccentricity) < reach * OrbitGapRatio))
                        orbits.Add((radius, MoonletDensity, Orbit(semiMajor, irregularEccentricity, random, prograde), true));
                }
            }
        }
        else
        {
            if (random.NextDouble() < RockyMoonletChance)
            {
                // A few small moonlets close in, each farther out than the last, cut off at the outer limit.
                var attempts = 1 + random.NextInt(RockyMoonletSpread);
                // Moonlets start 3 to 8 parent radii out but never inside the innermost allowed
                // orbit.
                var nextSemiMajor = parentRadius * Lerp(MoonletOrbitRadiiMinimum, MoonletOrbitRadiiMaximum, random.NextDouble());
                nextSemiMajor = Math.Max(nextSemiMajor, inner);
                for (var moon = 0; moon < attempts; moon++)
                {
                    var moonletEccentricity = MoonletMaximumEccentricity * random.NextDouble();
                    // A moonlet whose apoapsis would cross the outer limit ends the moonlets; with
                    // one attempt this may leave none.
                    if (nextSemiMajor * (1.0 + moonletEccentricity) > outerLimit)
                        break;

                    var radius = GenMath.LogLerp(MoonletRadiusMinimumMetres, MoonletRadiusMaximumMetres, random.NextDouble());
                    orbits.Add((radius, MoonletDensity, Orbit(nextSemiMajor, moonletEccentricity, random, prograde: true), true));
                    reach = nextSemiMajor * (1.0 + moonletEccentricity);
                    nextSemiMajor *= 1.5 + (0.8 * random.NextDouble());
                }
            }

            if (random.NextDouble() < RockyLargeMoonChance)
            {
                // One larger, denser moon, outside its Roche limit and clear of the moonlets.
                var density = Lerp(RockyDensityMinimum, RockyDensityMaximum, random.NextDouble());
                var largeEccentricity = LargeMoonMaximumEccentricity * random.NextDouble();
                var orbit = parentRadius * Lerp(LargeMoonOrbitRadiiMinimum, LargeMoonOrbitRadiiMaximum, random.NextDouble());
                orbit = Math.Min(orbit, outerLimit / (1.0 + largeEccentricity));
                // The large moon's radius is drawn as a share of the parent's, independent of its
                // density.
                var radius = parentRadius * Lerp(LargeMoonRadiusFractionMinimum, LargeMoonRadiusFractionMaximum, random.NextDouble());
                var floorApoapsis = 2.928 * parentRadius * DeterministicMath.Cbrt(parentDensity / density);
                // Periapsis must clear both 1.4 times the moonlets' reach and the Roche floor;
                // with no moonlets, reach is still the innermost allowed orbit.
                if (orbit * (1.0 - largeEccentricity) >= Math.Max(reach * OrbitGapRatio, floorApoapsis))
                {
                    orbits.Add((radius, density, Orbit(orbit, largeEccentricity, random, prograde: true), false));
                    // An infinite reach makes the companion test below always fail, so a planet
                    // gets a large moon or a companion, not both.
                    reach = double.PositiveInfinity;
                }
            }

            // A large companion moon, drawn from its own stream so the main draw is unchanged.
            var companionRandom = new ProceduralStarSystemGenerator.StableRandom(planetSeed ^ CompanionSalt);
            // Temperate here means 190 to under 300 K, the same band that raises the super-moon
            // chance.
            var companionTemperate = equilibriumK is >= WorldMoonTemperateMinimumK and < WorldMoonWarmMinimumK;
            if (parentRadius >= CompanionMinimumPlanetRadiusMetres && companionRandom.NextDouble() < (companionTemperate ? CompanionTemperateChance : CompanionChance))
            {
                var companionRadius = parentRadius * Lerp(CompanionRadiusFractionMinimum, CompanionRadiusFractionMaximum, companionRandom.NextDouble());
                // A frozen parent's companion is ice-dense; otherwise it takes at least the rocky
                // minimum, or the rocky density at its radius, scaled by 0.95 to 1.08.
                var companionDensity = frozen
                    ? Lerp(CompanionIceDensityMinimum, CompanionIceDensityMaximum, companionRandom.NextDouble())
                    : Math.Max(RockyDensityMinimum, PlanetArchitecture.RockyDensity(companionRadius, 1.0)) * Lerp(CompanionRockDensityMinimum, CompanionRockDensityMaximum, companionRandom.NextDouble());
                var companionEccentricity = CompanionMaximumEccentricity * companionRandom.NextDouble();
                var companionOrbit = parentRadius * Lerp(CompanionOrbitRadiiMinimum, CompanionOrbitRadiiMaximum, companionRandom.NextDouble());
                companionOrbit = Math.Min(companionOrbit, outerLimit / (1.0 + companionEccentricity));
                var companionFloor = 2.928 * parentRadius * DeterministicMath.Cbrt(parentDensity / companionDensity);
                // Same clearance rule as the large moon, with the companion's own Roche floor.
                if (companionOrbit * (1.0 - companionEccentricity) >= Math.Max(reach * OrbitGapRatio, companionFloor))
                    orbits.Add((companionRadius, companionDensity, Orbit(companionOrbit, companionEccentricity, companionRandom, prograde: true), false));
            }
        }

        // The gas-rich test on the archetype sets tidal heating in MoonLook and is passed to
        // VaryMoon.
        var gasRichHost = PlanetClassifier.IsGasRich(archetype);
        // Counts only non-small moons, so the tidal tests see the first two regular or large moons
        // in placement order.
        var regularIndex = 0;
        for (var i = 0; i < orbits.Count; i++)
        {
            var (radius, density, orbit, small) = orbits[i];
            // Each moon's seed is derived from the planet seed and its 1-based index, so moons of
            // one planet get different seeds.
            var moonSeed = (planetSeed * 2685821657736338717UL) + (ulong)(i + 1);
            var style = ProceduralMoons.SmallBodyLook.Plain;
            if (!small)
            {
                // The mean of periapsis and apoapsis is the semi-major axis; divided by the parent
                // radius it gives the orbit in radii for the tidal test.
                style = MoonLook(gasRichHost, regularIndex, radius, density, frozen, (orbit.Periapsis + orbit.Apoapsis) / 2 / parentRadius, moonSeed);
                regularIndex++;
            }

            // Moons are numbered from 1 in placement order, and the name appends the Roman
            // numeral, so the third is the planet name plus III.
            var id = StarSystemBodyIds.MoonOf(systemId, planetLocalId, i + 1);
            var name = $"{planet.Name} {Roman(i + 1)}";
            var moonKind = small ? MoonKind.None : AirKind(moonSeed, radius, density, equilibriumK, style);
            // Lush, ocean, greenhouse, desert, frozen and lava moons become full world moons;
            // Titan-like and airless ones go through SmallBody.
            if (moonKind is not (MoonKind.None or MoonKind.Titan))
            {
                // A greenhouse moon's look varies like a deck; the other world moons keep theirs.
                var worldMoon = WorldMoon(id, name, planet.Id, radius, density, orbit, moonKind, style, equilibriumK, moonSeed, hostTemperatureK);
                defs.Add(moonKind == MoonKind.Greenhouse ? PlanetLooks.VaryMoonDeck(worldMoon, moonSeed) : worldMoon);
                // The continue skips SmallBody, which records its own tag for moons, so each moon
                // is tagged once.
                GenerationTags.Moon(id, planet.Id, moonKind);
                continue;
            }

            var def = SmallBody(id, name, planet.Id, "moon", radius, density, orbit, frozen, moonSeed, moonKind == MoonKind.Titan, null, style, null);
            // Only plain airless moons are varied; volcanic, geyser and Titan-like ones keep
            // SmallBody's result.
            defs.Add(style == ProceduralMoons.SmallBodyLook.Plain && moonKind == MoonKind.None ? PlanetLooks.VaryMoon(def, frozen, gasRichHost, moonSeed) : def);
        }
    }

    /// <summary>
    /// Picks which regular attempt, if any, becomes a super-moon and its mass; returns index -1 and
    /// mass zero when there is none, when no attempts exist or for a hot Jupiter.
    /// </summary>
    private static (int Index, double Mass) SuperMoon(ulong planetSeed, PlanetArchetype archetype, double equilibriumK, int regular)
    {
        if (regular <= 0 || archetype == PlanetArchetype.HotJupiter)
            return (-1, 0.0);

        var random = new ProceduralStarSystemGenerator.StableRandom(planetSeed ^ SuperMoonSalt);
        var temperate = equilibriumK is >= WorldMoonTemperateMinimumK and < WorldMoonWarmMinimumK;
        if (random.NextDouble() >= (temperate ? SuperMoonTemperateChance : SuperMoonChance))
            return (-1, 0.0);

        // The index is drawn over the attempt count, not the moons actually placed.
        var index = random.NextInt(regular);
        var mass = EarthMassKg * GenMath.LogLerp(SuperMoonMinimumEarthMasses, SuperMoonMaximumEarthMasses, random.NextDouble());
        return (index, mass);
    }

    /// <summary>
    /// Chooses what kind of world a moon of this radius, density and temperature becomes, from one
    /// roll on its own stream; moons under 1.3e6 m return None without drawing.
    /// </summary>
    internal static MoonKind AirKind(ulong moonSeed, double radius, double density, double equilibriumK, SmallBodyLook look)
    {
        if (radius < AirMoonMinimumRadiusMetres)
            return MoonKind.None;

        var random = new ProceduralStarSystemGenerator.StableRandom(moonSeed ^ MoonAirSalt);
        var roll = random.NextDouble();
        // At 900 K and above only lava is possible, and only for moons of at least 1.5e6 m on 70 %
        // of rolls; between 460 and 900 K nothing holds air.
        if (equilibriumK >= 900)
            return radius >= LavaMoonMinimumRadiusMetres && roll < LavaMoonChance ? MoonKind.Lava : MoonKind.None;

        if (equilibriumK > WorldMoonHotMaximumK)
            return MoonKind.None;

        // The moon holds air by the same test as a planet: its relative flux, its surface gravity and its radius.
        var pressure = DeterministicMath.Pow(equilibriumK / EquilibriumKAtOneSolarFlux, 4);
        var surfaceGravity = ProceduralStarSystemGenerator.SurfaceGravityFromDensity(density, radius);
        if (!ProceduralStarSystemGenerator.HoldsAir(pressure, 1.0, surfaceGravity, radius))
            return MoonKind.None;

        // A volcanic-look moon that holds air becomes lava or stays airless, never another kind.
        if (look == SmallBodyLook.Volcanic)
            return radius >= LavaMoonMinimumRadiusMetres && roll < LavaMoonChance ? MoonKind.Lava : MoonKind.None;

        var large = radius >= WorldMoonMinimumRadiusMetres;
        var big = radius >= WorldMoonLushMinimumRadiusMetres;
        var icy = density < IcyMoonDensityMaximum;
        // Thresholds are cumulative shares of the one roll. Example: a 2.5e6 m moon at 250 K with
        // roll 0.6 is temperate, big and at least 215 K; 0.6 misses 0.5 for lush but is under
        // 0.75, so it becomes an ocean world.
        if (equilibriumK >= WorldMoonWarmMinimumK) return !large ? MoonKind.None
            : !big ? roll < WarmSmallDesertShare ? MoonKind.Desert : MoonKind.None
            : roll < WarmGreenhouseShare ? MoonKind.Greenhouse : roll < WarmDesertShare ? MoonKind.Desert : MoonKind.None;
        if (equilibriumK >= WorldMoonTemperateMinimumK) return !large ? MoonKind.None
            : !big ? roll < TemperateSmallDesertShare ? MoonKind.Desert : MoonKind.None
            : equilibriumK >= LushMinimumK ? roll < LushShare ? MoonKind.Lush : roll < LushOceanShare ? MoonKind.Ocean : roll < LushDesertShare ? MoonKind.Desert : MoonKind.None
            : roll < ChillyOceanShare ? MoonKind.Ocean : roll < ChillyFrozenShare ? MoonKind.Frozen : roll < ChillyDesertShare ? MoonKind.Desert : MoonKind.None;
        // Example: an icy 2e6 m moon at 150 K of density 1800 with roll 0.65 misses frozen and
        // Titan, and fails desert on density below 1900, so it returns None.
        if (equilibriumK >= WorldMoonCoolMinimumK) return icy
            ? roll < CoolIcyFrozenShare ? MoonKind.Frozen : roll < CoolIcyTitanShare ? MoonKind.Titan : roll < CoolIcyDesertShare && large && density >= RockRichDensity ? MoonKind.Desert : MoonKind.None
            : roll < CoolRockyDesertShare && large ? MoonKind.Desert : roll < CoolRockyFrozenShare ? MoonKind.Frozen : MoonKind.None;
        if (icy) return !large
            ? roll < ColdMidIcyTitanShare ? MoonKind.Titan : roll < ColdMidIcyFrozenShare ? MoonKind.Frozen : MoonKind.None
            : roll < ColdIcyTitanShare ? MoonKind.Titan : roll < ColdIcyFrozenShare ? MoonKind.Frozen : roll < ColdIcyDesertShare && density >= RockRichDensity ? MoonKind.Desert : MoonKind.None;
        // Cold rocky moons under 2.4e6 m can only become frozen, on 15 % of rolls.
        return radius < LargeRockyMoonMinimumRadiusMetres ? roll < ColdSmallRockyFrozenShare ? MoonKind.Frozen : MoonKind.None
            : roll < ColdRockyFrozenShare ? MoonKind.Frozen : roll < ColdRockyTitanShare ? MoonKind.Titan : roll < ColdRockyDesertShare ? MoonKind.Desert : MoonKind.None;
    }

    /// <summary>
    /// Any other kind, including Titan and None, falls through to the desert archetype.
    /// </summary>
    internal static PlanetArchetype ArchetypeOf(MoonKind kind) => kind switch
    {
        MoonKind.Lush => PlanetArchetype.Temperate,
        MoonKind.Ocean => PlanetArchetype.OceanWorld,
        MoonKind.Greenhouse => PlanetArchetype.Greenhouse,
        MoonKind.Frozen => PlanetArchetype.IceWorld,
        MoonKind.Lava => PlanetArchetype.LavaWorld,
        _ => PlanetArchetype.Desert,
    };

    /// <summary>
    /// Builds the bare moon, then hands it to PlanetLooks.Dress with the archetype for its kind.
    /// Look rolls come first from one salted stream, its atmosphere after them, and plumes from a
    /// separate stream.
    /// </summary>
    private static BodyDef WorldMoon(string id, string name, string parentId, double radius, double density, BodyOrbitDef orbit, MoonKind kind, SmallBodyLook look, double equilibriumK, ulong seed, double hostTemperatureK)
    {
        BodyDef body = new()
        {
            Id = id,
            Name = name,
            Radius = radius,
            SurfaceGravity = ProceduralStarSystemGenerator.SurfaceGravityFromDensity(density, radius),
            ParentId = parentId,
            Orbit = orbit,
            Kind = "moon",
        };
        var look2 = new ProceduralStarSystemGenerator.StableRandom(seed ^ WorldMoonSalt ^ 0x1B873593UL);
        var rolls = PlanetLooks.Rolls.Draw(look2);
        var small = new ProceduralStarSystemGenerator.StableRandom(seed ^ SmallBodyLookSalt);
        // Ocean and any other kind not listed get a null dress; only lush passes true as the third
        // value.
        var dress = kind switch
        {
            MoonKind.Desert => new PlanetLooks.MoonDress(MoonAir(look2, radius, DesertMoonDensityMinimum, DesertMoonDensityMaximum, DesertMoonScaleHeightMinimum, DesertMoonScaleHeightMaximum), null, false),
            MoonKind.Frozen => new PlanetLooks.MoonDress(MoonAir(look2, radius, FrozenMoonDensityMinimum, FrozenMoonDensityMaximum, FrozenMoonScaleHeightMinimum, FrozenMoonScaleHeightMaximum), look == ProceduralMoons.SmallBodyLook.Cryo ? CryoPlumes(small, radius) : null, false),
            MoonKind.Lava => new PlanetLooks.MoonDress(MoonAir(look2, radius, LavaMoonDensityMinimum, LavaMoonDensityMaximum, LavaMoonScaleHeightMinimum, LavaMoonScaleHeightMaximum), VolcanicPlumes(small, radius), false),
            MoonKind.Lush => new PlanetLooks.MoonDress(null, null, true),
            MoonKind.Greenhouse => new PlanetLooks.MoonDress(null, null, false),
            _ => null,
        };
        return PlanetLooks.Dress(body, ArchetypeOf(kind), density, equilibriumK, true, seed, 0, rolls, null, hostTemperatureK, dress, null, AuthoredLiquid.Default);
    }

    /// <summary>
    /// Draws surface density then scale height, in that order, and takes the atmosphere top from
    /// the Kármán altitude for them at this radius.
    /// </summary>
    private static AtmosphereDef MoonAir(ProceduralStarSystemGenerator.StableRandom random, double radius, double densityMinimum, double densityMaximum, double scaleHeightMinimum, double scaleHeightMaximum)
    {
        var density = GenMath.LogLerp(densityMinimum, densityMaximum, random.NextDouble());
        var scaleHeight = Lerp(scaleHeightMinimum, scaleHeightMaximum, random.NextDouble());
        return new AtmosphereDef(density, scaleHeight, Atmosphere.KarmanTopAltitude(density, scaleHeight, radius));
    }

    /// <summary>
    /// One central plume, a ring of four to eight smaller puffs and two roaming outbursts, all
    /// scaled from one height set by the body's radius.
    /// </summary>
    private static BodySurfacePlumes VolcanicPlumes(ProceduralStarSystemGenerator.StableRandom shape, double radius)
    {
        var ring = 4 + shape.NextInt(5);
        var pixelHeight = Math.Clamp(radius * VolcanicPlumeRadiusShare, VolcanicPlumeMinimumMetres, VolcanicPlumeMaximumMetres);
        var temperature = shape.NextDouble();
        var brightness = shape.NextDouble();
        var plumeColour = GeneratedColour.Hsv(Lerp(44.0, 52.0, temperature), 0.18, 0.96);
        // The scatter seed is built from the two drawn values, and the puffs and outbursts use it
        // plus one and plus two.
        var seed = (int)(temperature * 1.000003e6) ^ (int)(brightness * 7919.0);
        var puffTone = Lerp(0.9, 1.1, brightness);
        return new BodySurfacePlumes
        {
            Scatter =
            [
                new PlumeScatter
                {
                    // Each preset's look is scaled by the wanted height over its own height: the
                    // puffs to 30 % of the main plume, the outbursts to 110 %.
                    Preset = PlumePresets.Pele.Id,
                    Count = 1,
                    Seed = seed,
                    SizeVariation = 0,
                    Look = PlumePresets.Pele.Look.Scaled(pixelHeight / PlumePresets.Pele.Look.HeightMetres),
                },
                new PlumeScatter
                {
                    Preset = PlumePresets.Prometheus.Id,
                    Count = ring,
                    Seed = seed + 1,
                    MinSpacingRad = 0.25,
                    SizeVariation = 0.55,
                    Look = PlumePresets.Prometheus.Look.Scaled(pixelHeight * 0.3 / PlumePresets.Prometheus.Look.HeightMetres) with
                    {
                        Color = plumeColour,
                        Opacity = Math.Min(1f, PlumePresets.Prometheus.Look.Opacity * (float)puffTone),
                    },
                },
                new PlumeScatter
                {
                    Preset = PlumePresets.Outburst.Id,
                    Count = 2,
                    Seed = seed + 2,
                    MinSpacingRad = 0.15,
                    SizeVariation = 0.5,
                    Roam = true,
                    Look = PlumePresets.Outburst.Look.Scaled(pixelHeight * 1.1 / PlumePresets.Outburst.Look.HeightMetres),
                    Activity = PlumePresets.Outburst.Activity,
                },
            ],
        };
    }

    /// <summary>
    /// Draws the jet count, two tone values, the side and the arc width, in that order.
    /// </summary>
    private static BodySurfacePlumes CryoPlumes(ProceduralStarSystemGenerator.StableRandom shape, double radius)
    {
        // Geyser jets along one arc on one side of the body; only the height scales with the radius.
        var jetCount = 3 + shape.NextInt(4);
        // Example: a 250 km moon gets 75 km jets; a 500 km moon's 150 km is clamped to 100 km.
        var pixelHeight = Math.Clamp(radius * CryoPlumeRadiusShare, CryoPlumeMinimumMetres, CryoPlumeMaximumMetres);
        var temperature = shape.NextDouble();
        var brightness = shape.NextDouble();
        var side = shape.NextDouble() < 0.5 ? Math.PI / 2 : -Math.PI / 2;
        var arcWidth = Lerp(0.5, 0.8, shape.NextDouble());
        // Three jets per drawn count, so 9 to 18. Example: an arc of 0.6 rad with 12 jets gives a
        // minimum spacing of 0.6 / 30 = 0.02 rad.
        var jets = jetCount * 3;
        var plumeColour = GeneratedColour.Hsv(Lerp(195.0, 215.0, temperature), 0.06, 1.0);
        return new BodySurfacePlumes
        {
            Scatter =
            [
                new PlumeScatter
                {
                    Preset = PlumePresets.Geyser.Id,
                    Count = jets,
                    Seed = (int)(temperature * 1.000003e6) ^ (int)(brightness * 7919.0),
                    MinSpacingRad = arcWidth / (jets * 2.5),
                    ArcCenterRad = side,
                    ArcWidthRad = arcWidth,
                    SizeVariation = 0.6,
                    TiltVariationRad = 0.2,
                    Look = PlumePresets.Geyser.Look.Scaled(pixelHeight / PlumePresets.Geyser.Look.HeightMetres) with
                    {
                        Color = plumeColour,
                        Opacity = (float)Lerp(0.5, 0.65, brightness),
                    },
                    Activity = PlumePresets.Geyser.Activity,
                },
            ],
        };
    }

    /// <summary>
    /// Chooses Plain, Volcanic or Cryo for a regular moon from a single roll shared by both tests;
    /// a rocky moon can only be volcanic and an icy one only a geyser.
    /// </summary>
    private static SmallBodyLook MoonLook(bool giantHost, int regularIndex, double radius, double density, bool frozen, double orbitRadii, ulong moonSeed)
    {
        var random = new ProceduralStarSystemGenerator.StableRandom(moonSeed ^ MoonLookSalt);
        var random2 = random.NextDouble();
        // Tidal needs a gas-rich host, one of the first two regular moons, and an orbit within 10
        // parent radii.
        var tidalSized = giantHost && regularIndex < TidalMoonCount && orbitRadii <= TidalOrbitMaximumRadii;
        var icy = density < IcyMoonDensityMaximum;
        if (tidalSized && !icy && radius >= VolcanicMinimumRadiusMetres && random2 < (regularIndex == 0 ? VolcanicChanceFirst : VolcanicChanceSecond))
            return SmallBodyLook.Volcanic;

        if (icy && frozen && radius is >= CryoMinimumRadiusMetres and <= CryoMaximumRadiusMetres && random2 < (tidalSized ? TidalCryoChance : CryoChance))
            return SmallBodyLook.Cryo;

        return SmallBodyLook.Plain;
    }

    /// <summary>
    /// Periapsis and apoapsis follow from a(1 ∓ e); the two angles are each drawn uniformly from 0
    /// to 2π, so every call takes two draws.
    /// </summary>
    private static BodyOrbitDef Orbit(double semiMajor, double eccentricity, ProceduralStarSystemGenerator.StableRandom random, bool prograde)
        => new(semiMajor * (1.0 - eccentricity), semiMajor * (1.0 + eccentricity), random.NextDouble() * 2.0 * Math.PI, random.NextDouble() * 2.0 * Math.PI, prograde);

    /// <summary>
    /// Builds an airless, volcanic, geyser or Titan-like small body; its shape, terrain and look
    /// come from the seed's main stream and several salted side streams.
    /// </summary>
    internal static BodyDef SmallBody(string id, string name, string parentId, string kind, double radius, double density, BodyOrbitDef orbit, bool icy, ulong seed, bool hazy, string? surfaceStyle = null, SmallBodyLook look = SmallBodyLook.Plain, BodyGeneratedArt? generatedArt = null)
    {
        // The main stream uses the seed unsalted and supplies the shape, the Titan atmosphere and
        // the terrain amplitude.
        var random = new ProceduralStarSystemGenerator.StableRandom(seed);

        // Smaller bodies are lumpier: potato-shaped under 100 km, lumpy under 600 km, nearly round above that.
        var (amplitudeMinimum, amplitudeMaximum, baseFrequency) = radius < PotatoMaximumRadiusMetres
            ? (PotatoAmplitudeMinimum, PotatoAmplitudeMaximum, 3 + random.NextInt(3))
            : radius < LumpyMaximumRadiusMetres
                ? (LumpyAmplitudeMinimum, LumpyAmplitudeMaximum, 4 + random.NextInt(4))
                : (RoundAmplitudeMinimum, RoundAmplitudeMaximum, 6 + random.NextInt(5));
        // Advances the main stream by one draw; the Titan atmosphere and terrain amplitude draws
        // depend on it being taken here.
        random.NextDouble();

        // A volcanic body sometimes gets a thin atmosphere, drawn from its own side stream; a Titan-like moon always
        // gets a thick hazy one.
        var extraAir = new ProceduralStarSystemGenerator.StableRandom(seed ^ ExtraAtmosphereSalt);
        AtmosphereDef? atmosphere = null;
        if (look == SmallBodyLook.Volcanic && !hazy && extraAir.NextDouble() < VolcanicAtmosphereChance)
        {
            var airDensity = Lerp(VolcanicAtmosphereDensityMinimum, VolcanicAtmosphereDensityMaximum, extraAir.NextDouble());
            var scaleHeight = Lerp(VolcanicAtmosphereScaleHeightMinimum, VolcanicAtmosphereScaleHeightMaximum, extraAir.NextDouble());
            atmosphere = new AtmosphereDef(airDensity, scaleHeight, Atmosphere.KarmanTopAltitude(airDensity, scaleHeight, radius));
        }
        // A Titan-like body's atmosphere replaces any volcanic one; scale height is drawn before
        // density.
        if (hazy)
        {
            var scaleHeight = Lerp(AtmosphereScaleHeightMinimum, AtmosphereScaleHeightMaximum, random.NextDouble());
            var airDensity = Lerp(AtmosphereDensityMinimum, AtmosphereDensityMaximum, random.NextDouble());
            atmosphere = new AtmosphereDef(airDensity, scaleHeight, Atmosphere.KarmanTopAltitude(airDensity, scaleHeight, radius)) { EntryFx = StockEntryFx.Haze };
        }

        var look2 = new ProceduralStarSystemGenerator.StableRandom(seed ^ SmallBodyLookSalt);
        var volcanic = look == SmallBodyLook.Volcanic;
        // The amplitude draw follows the hazy atmosphere draws on the main stream, so hazy and
        // clear bodies with the same seed get different amplitudes.
        var terrain = new TerrainDef
        {
            AmplitudeFraction = Lerp(amplitudeMinimum, amplitudeMaximum, random.NextDouble()),
            BaseFrequency = baseFrequency,
            Octaves = 8,
            Persistence = 0.55,
            Seed = (int)seed,
            Sharpness = volcanic ? Lerp(1.2, 1.5, look2.NextDouble()) : 1.0,
            RidgeFactor = volcanic ? Lerp(0.2, 0.35, look2.NextDouble()) : icy ? Lerp(0.2, 0.5, look2.NextDouble()) : Lerp(0.1, 0.3, look2.NextDouble()),
            WarpStrength = Lerp(0.1, 0.3, look2.NextDouble()),
        };

        BodySurfacePlumes? plumes = null;
        BodyAtmosphereVisuals? visuals = null;
        WaterDef? water = null;
        MoonArtLook.Result? moonArt = null;
        BodyGeneratedArt? generatedArtLook = null;
        CloudDeckLook? cloud = null;
        WaterDef? lakes = null;
        // Each of the three branches below assigns all of these, which the compiler requires
        // before they are read.
        string style;
        uint colour;
        uint accent;
        uint deep;
        string texture;
        uint[] palette;
        double crater, crack;
        if (hazy)
        {
            // Titan-like: a cloud deck look, methane clouds and a photochemical haze under the atmosphere top, and
            // methane lakes or seas.
            cloud = CloudDeckLook.Titan(seed);
            colour = cloud.Tone;
            // The accent is a darker shift of the cloud tone, and deep a slight shift of the
            // accent.
            accent = GeneratedColour.Shift(colour, Lerp(-6.0, -2.0, look2.NextDouble()), 0.05, -Lerp(0.18, 0.28, look2.NextDouble()));
            deep = GeneratedColour.Shift(accent, 0, 0.05, 0.08);
            texture = "desert";
            style = "cloudy";
            palette = cloud.Palette;
            crater = 0.05;
            crack = 0;
            // Always set for hazy bodies, since the hazy block above built it.
            var titanKarmanTop = atmosphere!.Value.TopAltitude;
            visuals = new BodyAtmosphereVisuals
            {
                CloudLayers =
                [
                    new BodyCloudLayer
                    {
                        Id = "methane",
                        Style = "cellular",
                        AltitudeMetres = 18000,
                        SpanMetres = 7000,
                        FeatureWidthMetres = 4200,
                        FeatureHeightMetres = 900,
                        Coverage = (float)Lerp(0.12, 0.25, look2.NextDouble()),
                        Clustering = 0.82f,
                        Color = GeneratedColour.Shift(colour, 0, -0.15, 0.1),
                        BaseColor = accent,
                        Opacity = 0.68f,
                        WindMetresPerSecond = Lerp(15, 30, look2.NextDouble()),
                        Evolution = 0.3f,
                        Turbulence = 0.4f,
                        MinCameraZoom = 0.008,
                    },
                ],
                HazeLayers =
                [
                    new BodyHazeLayer
                    {
                        // The haze reaches 20 % of the Kármán top, at most 90 km. Example: a 400
                        // km top gives 80 km.
                        Id = "photochemical-smog",
                        BaseAltitudeMetres = 0,
                        TopAltitudeMetres = Math.Min(TitanHazeMaximumMetres, titanKarmanTop * TitanHazeTopShare),
                        Color = GeneratedColour.WithAlpha(GeneratedColour.Shift(colour, -2.0, 0.05, -0.05), 255),
                        Opacity = (float)Lerp(0.45, 0.6, look2.NextDouble()),
                        Grain = 0.24f,
                        WindMetresPerSecond = Lerp(20, 35, look2.NextDouble()),
                    },
                ],
            };
            // The painted sea share is measured on generated art built from the cloud deck's
            // values, so the liquid matches what is painted.
            var seaShare = PlanetArtBaker.TitanPaintedSeaShare(new BodyGeneratedArt { Style = style, Seed = (int)(seed & 0x7fffffff), Colors = cloud.Palette, Bands = cloud.Bands, Storms = 0, Craters = crater, IceCaps = cloud.IceCaps, Clouds = cloud.Clouds, Cracks = 0, Turbulence = cloud.Turbulence, Volcanoes = 0 });
            // Only an icy parent's Titan-like moon can get lakes, on 60 % of rolls, drawn from the
            // look stream.
            if (icy && look2.NextDouble() < TitanLakeChance)
                lakes = TitanLakes(terrain, accent, look2);

            // The lakes, or seas drawn from their own side stream, set at the sea level the painted surface implies.
            var seas = lakes ?? TitanLakes(terrain, accent, new ProceduralStarSystemGenerator.StableRandom(seed ^ TitanSeasSalt));
            // Whichever liquid is used, its level is reset from the painted share clamped to 0.05
            // to 0.6; a painted share of 0.8 becomes 0.6.
            water = seas with { SeaLevelFraction = PlanetLooks.SeaLevelFraction(terrain, Math.Clamp(seaShare, TitanSeaShareMinimum, TitanSeaShareMaximum)) };
        }
        else if (volcanic)
        {
            colour = Sulphur.Sample(look2);
            accent = SulphurCrust.Sample(look2);
            deep = GeneratedColour.Shift(colour, -4, 0.05, -0.08);
            texture = "volcanic";
            style = "sulfur";
            var random3 = look2.NextDouble();
            // Six cases with shares of 30, 20, 20, 8, 12 and 10 per cent; only the chosen case
            // draws its three values, so the draws taken vary with the roll.
            var swatchColors = random3 < 0.30 ? colour
                : random3 < 0.50 ? GeneratedColour.Hsv(Lerp(22.0, 34.0, look2.NextDouble()), Lerp(0.55, 0.75, look2.NextDouble()), Lerp(0.72, 0.88, look2.NextDouble()))
                : random3 < 0.70 ? GeneratedColour.Hsv(Lerp(40.0, 54.0, look2.NextDouble()), Lerp(0.42, 0.62, look2.NextDouble()), Lerp(0.62, 0.80, look2.NextDouble()))
                : random3 < 0.78 ? GeneratedColour.Hsv(Lerp(48.0, 60.0, look2.NextDouble()), Lerp(0.05, 0.14, look2.NextDouble()), Lerp(0.88, 0.96, look2.NextDouble()))
                : random3 < 0.90 ? GeneratedColour.Hsv(Lerp(18.0, 34.0, look2.NextDouble()), Lerp(0.12, 0.30, look2.NextDouble()), Lerp(0.28, 0.42, look2.NextDouble()))
                : GeneratedColour.Hsv(Lerp(8.0, 18.0, look2.NextDouble()), Lerp(0.50, 0.70, look2.NextDouble()), Lerp(0.55, 0.72, look2.NextDouble()));
            palette =
            [
                swatchColors,
                GeneratedColour.Shift(swatchColors, Lerp(-6.0, 10.0, look2.NextDouble()), -0.4, 0.14),
                GeneratedColour.Hsv(Lerp(8.0, 26.0, look2.NextDouble()), Lerp(0.6, 0.85, look2.NextDouble()), Lerp(0.55, 0.75, look2.NextDouble())),
                GeneratedColour.Hsv(Lerp(10.0, 40.0, look2.NextDouble()), Lerp(0.2, 0.5, look2.NextDouble()), Lerp(0.1, 0.2, look2.NextDouble())),
            ];
            crater = 0;
            crack = Lerp(0.15, 0.3, look2.NextDouble());
            // Plumes continue the look stream after the palette, so changes to the palette draws
            // move them.
            plumes = VolcanicPlumes(look2, radius);
        }
        else
        {
            // Comet, Kuiper-belt, icy or rocky tones; asteroids and comets draw their own art, and moons and dwarf
            // planets an asset of their family.
            var tone = look == SmallBodyLook.Comet ? CometSoot
                : kind == "kuiper belt object" ? OuterBelt
                : icy ? look2.NextDouble() < 0.6 ? CleanIce : DirtyIce
                : RockyMoon;
            colour = tone.Sample(look2);
            accent = GeneratedColour.Shift(colour, 0, 0.04, -0.12);
            deep = GeneratedColour.Mix(colour, accent, 0.4);
            // A caller's surface style wins; otherwise geyser moons get fractured ice, icy bodies
            // cratered ice, and rocky ones rubble under 100 km or cratered regolith.
            texture = surfaceStyle ?? (look == SmallBodyLook.Cryo ? "ice_fractured" : icy ? "ice_cratered" : radius < PotatoMaximumRadiusMetres ? "rubble" : "regolith_cratered");
            // && binds tighter than ||, so organic means a Kuiper belt object, or a dwarf planet
            // with the frost pits style.
            var organic = kind == "kuiper belt object" || kind == "dwarf planet" && surfaceStyle == "frost_pits";
            var frost = !organic && icy && (kind == "moon" || kind == "dwarf planet");
            style = organic ? "tholin" : frost ? "ice" : "cratered";
            palette = organic
                ? [GeneratedColour.Shift(colour, 0, -0.3, 0.3), colour, GeneratedColour.Hsv(Lerp(8.0, 20.0, look2.NextDouble()), Lerp(0.5, 0.7, look2.NextDouble()), Lerp(0.3, 0.45, look2.NextDouble())), GeneratedColour.Shift(colour, 0, -0.4, 0.4)]
                : [colour, accent, GeneratedColour.Shift(colour, 0, -0.04, 0.12)];
            crater = look == SmallBodyLook.Cryo ? Lerp(0.05, 0.25, look2.NextDouble()) : Lerp(0.5, 0.9, look2.NextDouble());
            crack = look == SmallBodyLook.Cryo ? Lerp(0.6, 0.9, look2.NextDouble()) : frost ? Lerp(0.2, 0.6, look2.NextDouble()) : organic ? Lerp(0, 0.4, look2.NextDouble()) : 0.0;
            // Asteroids, centaurs and comets draw their own art from a side stream unless the
            // caller supplied art, and take its disc and surface colours.
            if (generatedArt is null && (look == SmallBodyLook.Comet || kind is "asteroid" or "centaur"))
            {
                var fieldRandom = new ProceduralStarSystemGenerator.StableRandom(seed ^ SmallBodyArtSalt);
                var art = look == SmallBodyLook.Comet ? SmallBodyArt.CometArt(fieldRandom, seed) : SmallBodyArt.AsteroidArt(fieldRandom, seed, icy);
                colour = art.DiscColour;
                accent = art.SurfaceColour;
                deep = GeneratedColour.Mix(colour, accent, 0.4);
                generatedArtLook = new BodyGeneratedArt
                {
                    Style = art.Style,
                    Seed = art.Seed,
                    Colors = art.Palette,
                    Craters = art.Craters,
                    Cracks = art.Cracks,
                    OceanLevel = art.OceanLevel,
                    Storms = art.Storms,
                    Turbulence = art.Turbulence,
                };
            }

            // About nine in ten icy organic dwarf planets still take an asset look, decided on a
            // separate stream.
            var organicSwatch = organic && kind == "dwarf planet" && icy && new ProceduralStarSystemGenerator.StableRandom(seed ^ MoonArtSalt ^ 0x1B873593UL).NextDouble() < 0.9;
            // The pattern binds to kind only, so non-comet moons and dwarf planets qualify when
            // not organic or picked above; the chosen asset then replaces the tones, style,
            // palette and crater and crack levels.
            if ((!organic || organicSwatch) && look != SmallBodyLook.Comet && kind is "moon" or "dwarf planet")
            {
                // A moon or dwarf planet takes its look from one asset of its family; most icy tholin dwarf planets do too.
                moonArt = MoonArtLook.Choose(new ProceduralStarSystemGenerator.StableRandom(seed ^ MoonArtSalt), icy, look, radius, organicSwatch);
                colour = moonArt.Value.Colour;
                accent = moonArt.Value.Stroke;
                deep = GeneratedColour.Mix(colour, accent, 0.4);
                style = moonArt.Value.Style;
                palette = moonArt.Value.Colours;
                crater = moonArt.Value.Craters;
                crack = moonArt.Value.Cracks;
            }

            // Geyser jets draw from the look stream after all the art draws.
            if (look == SmallBodyLook.Cryo)
                plumes = CryoPlumes(look2, radius);
        }

        if (kind == "moon")
        {
            // The tag records the moon's look: Titan, volcanic, geyser, icy by the icy flag, or
            // rocky.
            GenerationTags.Moon(id, parentId, hazy ? MoonKind.Titan : volcanic ? MoonKind.Volcanic : look == SmallBodyLook.Cryo ? MoonKind.Geyser : icy ? MoonKind.Icy : MoonKind.Rocky);
        }
        // The initializer evaluates in order, so the look-stream draws for ocean level, ice caps,
        // turbulence and volcanoes happen in that sequence, and only when no art was supplied or
        // drawn.
        BodyDef draw = new()
        {
            Id = id,
            Name = name,
            Radius = radius,
            SurfaceGravity = ProceduralStarSystemGenerator.SurfaceGravityFromDensity(density, radius),
            ParentId = parentId,
            Orbit = orbit,
            Kind = kind,
            Atmosphere = atmosphere,
            Terrain = terrain,
            Water = water,
            Appearance = new BodyAppearance
            {
                OceanColor = colour,
                SurfaceColor = accent,
                InteriorColor = GeneratedColour.Shift(accent, 0, 0, -0.1),
                AtmosphereColor = hazy ? GeneratedColour.WithAlpha(colour, HazeHaloAlpha) : AirlessAtmosphereColour,
                AtmosphereThickness = hazy ? HazeHaloThickness : 0,
                SurfaceTexture = new BodySurfaceTexture { Style = texture, BaseColor = deep },
                SurfacePlumes = plumes,
                AtmosphereVisuals = visuals,
                GeneratedArt = generatedArt ?? generatedArtLook ?? new BodyGeneratedArt
                {
                    Style = style,
                    Seed = (int)(seed & 0x7fffffff),
                    Colors = palette,
                    Bands = cloud?.Bands ?? 0,
                    Storms = 0,
                    Craters = crater,
                    OceanLevel = water is not null ? 0.15 : moonArt?.OceanLevel ?? (style == "tholin" ? Lerp(0.1, 0.45, look2.NextDouble()) : 0.0),
                    IceCaps = cloud?.IceCaps ?? moonArt?.IceCaps ?? (style == "sulfur" ? Lerp(0, 0.6, look2.NextDouble()) : style == "tholin" ? Lerp(0, 0.3, look2.NextDouble()) : 0),
                    Clouds = cloud?.Clouds ?? 0,
                    Cracks = crack,
                    Turbulence = cloud is null
                        ? moonArt?.Turbulence ?? Lerp(0.3, 0.6, look2.NextDouble())
                        : KeepDraw(moonArt?.Turbulence ?? Lerp(0.3, 0.6, look2.NextDouble()), cloud.Turbulence),
                    Volcanoes = volcanic ? Lerp(0.12, 0.95, look2.NextDouble()) : 0,
                },
            },
        };
        // Given the finished body and the lakes, which are null when only seas were made.
        if (hazy) TitanSeas.MarkChanged(draw, lakes);
        return draw;
    }

    /// <summary>
    /// Three draws: the level share, then the surface and deep hues; the shore is a slightly darker
    /// shift of the stroke colour.
    /// </summary>
    private static WaterDef TitanLakes(TerrainDef terrain, uint stroke, ProceduralStarSystemGenerator.StableRandom random) => new()
    {
        SeaLevelFraction = PlanetLooks.SeaLevelFraction(terrain, Lerp(TitanLakeShareMinimum, TitanLakeShareMaximum, random.NextDouble())),
        SurfaceColor = GeneratedColour.Hsv(Lerp(32.0, 38.0, random.NextDouble()), 0.52, 0.85),
        DeepColor = GeneratedColour.Hsv(Lerp(28.0, 34.0, random.NextDouble()), 0.72, 0.44),
        ShoreColor = GeneratedColour.Shift(stroke, 0, 0, -0.05),
        SurfaceStrokeMetres = 1.0,
        Density = MethaneDensity,
        Liquid = LiquidKind.Methane,
        SplashdownSpeed = 18,
    };

    // Takes a drawn value only to keep the random stream in step, and returns the value actually used.
    private static double KeepDraw(double drawn, double used) => used;

    /// <summary>
    /// Packed colours in the layout Grey reads, with red in bits 16 to 23.
    /// </summary>
    private static readonly uint[] FaintRingColours = [4287533976u, 4286483086u, 4286941579u];
    /// <summary>
    /// The equilibrium temperature at one unit of flux, the reference AirKind divides by before
    /// raising to the fourth power.
    /// </summary>
    private static readonly double EquilibriumKAtOneSolarFlux = PlanetClassifier.EquilibriumTemperatureK(1.0, 1.0);
    private static readonly uint[] IcyRingColours = [4293318581u, 4291541646u, 4292465607u, 4292659360u];
    private static readonly uint[] DustyRingColours = [4288318588u, 4286937710u, 4289239688u];
    /// <summary>
    /// Tone ranges whose Sample draws from the look stream passed to it.
    /// </summary>
    private static readonly ColourRange RockyMoon = new(18.0, 40.0, 0.05, 0.22, 0.38, 0.62);
    private static readonly ColourRange CleanIce = new(185.0, 225.0, 0.02, 0.12, 0.72, 0.92);
    private static readonly ColourRange DirtyIce = new(28.0, 45.0, 0.06, 0.18, 0.6, 0.8);
    private static readonly ColourRange OuterBelt = new(8.0, 30.0, 0.12, 0.42, 0.45, 0.65);
    private static readonly ColourRange Sulphur = new(44.0, 56.0, 0.45, 0.65, 0.78, 0.9);
    private static readonly ColourRange SulphurCrust = new(22.0, 34.0, 0.55, 0.7, 0.55, 0.7);
    private static readonly ColourRange CometSoot = new(15.0, 30.0, 0.05, 0.15, 0.22, 0.34);

    /// <summary>
    /// MoonLook only returns Plain, Volcanic or Cryo; Comet reaches SmallBody only through its look
    /// parameter.
    /// </summary>
    internal enum SmallBodyLook
    {
        Plain,
        Volcanic,
        Cryo,
        Comet,
    }
}
