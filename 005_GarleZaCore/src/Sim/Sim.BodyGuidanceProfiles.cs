/*
 * Holds the tunable numbers for an ascent, parking-orbit, transfer, capture and landing guidance
 * sequence. It has a public config class whose init-only properties all carry defaults, and an
 * internal read-only record that bundles a subset of those values under matching names. The record
 * has no warp, staging, attitude-tolerance or landing-completion fields, so only the shared values
 * can travel through it. Rule lists are plain lists of small records, and nothing here sorts or
 * validates them, so their order reaches callers as written.
 */
using System.Collections.Generic;
using System.IO.Compression;
using System.Text.Json;

namespace GarleZa.Core.Sim;

/// <summary>
/// One altitude/pitch sample; the default profile holds 0° up to 1 500 m, then climbs to 80° at 85
/// 000 m.
/// </summary>
public readonly record struct PitchPoint(double AltitudeMetres, double PitchDeg);

/// <summary>
/// Being a record struct gives value equality, but its list members compare by reference, so two
/// profiles with equal rule contents in different list instances are not equal.
/// </summary>
internal readonly record struct TransferLandingBodyProfile(
    double AtmosphereTopAltMetres,
    double ParkingPeriapsisAltMetres,
    double ParkingApoapsisAltMetres,
    double AscentCutoffMinAltitudeMetres,
    double AscentMinThrottle,
    double CoastWarpMinAltitudeMetres,
    double CircularizeFinePeriapsisMarginMetres,
    double TargetCaptureApoapsisAltMetres,
    double TargetCaptureDescentAltitudeMetres,
    double CapturePeriapsisMinAltitudeMetres,
    double CaptureEncounterMaxAltitudeMetres,
    IReadOnlyList<PitchPoint> AscentPitchProfile,
    IReadOnlyList<DynamicPressureAccelRule> DynamicPressureAccelRules,
    IReadOnlyList<AltitudeAccelRule> AscentAltitudeAccelRules,
    double AscentDefaultTargetAccelMps2,
    IReadOnlyList<LandingSpeedRule> LandingSpeedRules,
    double LandingDefaultMaxDownSpeedMps,
    double LandingGravitySpeedFactor,
    IReadOnlyList<LowAltitudeSpeedRule> LandingLowAltitudeSpeedRules,
    IReadOnlyList<LandingTauRule> LandingTauRules,
    double LandingDefaultTauSeconds,
    double LandingHorizontalDampingMinTauSeconds);

/// <summary>
/// Init-only properties fix each reference after the object initializer, yet the List instances
/// themselves can still be modified afterwards.
/// </summary>
public sealed class TransferLandingGuidanceConfig
{
    public string TargetBodyId { get; init; } = "moon";
    public bool AutoScaleForBodies { get; init; } = true;

    public double ParkingPeriapsisAltMetres { get; init; } = 150_000.0;
    public double ParkingApoapsisAltMetres { get; init; } = 185_000.0;
    public double AtmosphereTopAltMetres { get; init; } = 100_000.0;
    public double AscentCutoffMinAltitudeMetres { get; init; } = 35_000.0;
    public double TargetCaptureApoapsisAltMetres { get; init; } = 180_000.0;
    public double TargetCaptureDescentAltitudeMetres { get; init; } = 160_000.0;

    public double StageCooldownSeconds { get; init; } = 1.5;
    public double DryStageThrottleThreshold { get; init; } = 0.01;
    public bool EnableRcsAfterAscent { get; init; } = true;

    public double AscentMinThrottle { get; init; } = 0.35;
    public double AscentHighAltitudePitchTargetDeg { get; init; } = 88.0;
    /// <summary>
    /// Samples are listed in ascending altitude order.
    /// </summary>
    public List<PitchPoint> AscentPitchProfile { get; init; } = new()
    {
        new PitchPoint(0.0, 0.0),
        new PitchPoint(1_500.0, 0.0),
        new PitchPoint(10_000.0, 12.0),
        new PitchPoint(45_000.0, 55.0),
        new PitchPoint(85_000.0, 80.0),
    };
    /// <summary>
    /// Listed from the highest pressure threshold down: 55 000 Pa (11.5 m/s²) before 35 000 Pa
    /// (13.5 m/s²).
    /// </summary>
    public List<DynamicPressureAccelRule> DynamicPressureAccelRules { get; init; } = new()
    {
        new DynamicPressureAccelRule(AbovePa: 55_000.0, TargetAccelMps2: 11.5),
        new DynamicPressureAccelRule(AbovePa: 35_000.0, TargetAccelMps2: 13.5),
    };
    /// <summary>
    /// Listed from the lowest altitude ceiling up, so the stricter 20 000 m rule comes before the
    /// 55 000 m one.
    /// </summary>
    public List<AltitudeAccelRule> AscentAltitudeAccelRules { get; init; } = new()
    {
        new AltitudeAccelRule(BelowAltitudeMetres: 20_000.0, TargetAccelMps2: 17.0),
        new AltitudeAccelRule(BelowAltitudeMetres: 55_000.0, TargetAccelMps2: 21.0),
    };
    /// <summary>
    /// Sits above every altitude rule's target.
    /// </summary>
    public double AscentDefaultTargetAccelMps2 { get; init; } = 27.0;

    public double CoastWarpMinAltitudeMetres { get; init; } = 100_000.0;
    public double CoastWarpTimeToApoapsisSeconds { get; init; } = 120.0;
    public int CoastWarpIndex { get; init; } = 4;
    public double CircularizeLeadTimeSeconds { get; init; } = 55.0;
    public double CircularizeBurnWindowSeconds { get; init; } = 80.0;
    public double CircularizeFinePeriapsisMarginMetres { get; init; } = 25_000.0;
    public double CircularizeFineThrottle { get; init; } = 0.30;
    public double CircularizeFullThrottle { get; init; } = 1.0;

    /// <summary>
    /// Each list runs from the longest remaining-time threshold to the shortest, with a higher warp
    /// index for the longer wait.
    /// </summary>
    public List<WarpRule> TransferWaitWarpRules { get; init; } = new()
    {
        new WarpRule(MoreThanSeconds: 120.0, WarpIndex: 6),
        new WarpRule(MoreThanSeconds: 20.0, WarpIndex: 3),
    };
    public List<WarpRule> CoastToTargetWarpRules { get; init; } = new()
    {
        new WarpRule(MoreThanSeconds: 600.0, WarpIndex: 7),
        new WarpRule(MoreThanSeconds: 120.0, WarpIndex: 3),
    };

    public double TransferBurnAttitudeMaxErrorRad { get; init; } = 0.25;
    public double CaptureAttitudeMaxErrorRad { get; init; } = 0.25;
    public double DescentAttitudeMaxErrorRad { get; init; } = 0.35;

    /// <summary>
    /// Altitude floors fall from 80 000 m to 50 m while the speed caps fall from 350 to 10 m/s.
    /// </summary>
    public List<LandingSpeedRule> LandingSpeedRules { get; init; } = new()
    {
        new LandingSpeedRule(AboveAltitudeMetres: 80_000.0, MaxDownSpeedMps: 350.0),
        new LandingSpeedRule(AboveAltitudeMetres: 20_000.0, MaxDownSpeedMps: 220.0),
        new LandingSpeedRule(AboveAltitudeMetres: 5_000.0, MaxDownSpeedMps: 120.0),
        new LandingSpeedRule(AboveAltitudeMetres: 1_000.0, MaxDownSpeedMps: 55.0),
        new LandingSpeedRule(AboveAltitudeMetres: 200.0, MaxDownSpeedMps: 25.0),
        new LandingSpeedRule(AboveAltitudeMetres: 50.0, MaxDownSpeedMps: 10.0),
    };
    /// <summary>
    /// At 2 m/s, it is below every speed cap in the list above.
    /// </summary>
    public double LandingDefaultMaxDownSpeedMps { get; init; } = 2.0;
    public double LandingGravitySpeedFactor { get; init; } = 0.55;
    /// <summary>
    /// Listed 20 m before 5 m, with the lower band asking for the slower 0.6 m/s descent.
    /// </summary>
    public List<LowAltitudeSpeedRule> LandingLowAltitudeSpeedRules { get; init; } = new()
    {
        new LowAltitudeSpeedRule(BelowAltitudeMetres: 20.0, TargetDownSpeedMps: 1.5),
        new LowAltitudeSpeedRule(BelowAltitudeMetres: 5.0, TargetDownSpeedMps: 0.6),
    };

    /// <summary>
    /// Tau shrinks with altitude band: 28 s above 20 000 m, 16 s above 5 000 m, 8 s above 500 m.
    /// </summary>
    public List<LandingTauRule> LandingTauRules { get; init; } = new()
    {
        new LandingTauRule(AboveAltitudeMetres: 20_000.0, TauSeconds: 28.0),
        new LandingTauRule(AboveAltitudeMetres: 5_000.0, TauSeconds: 16.0),
        new LandingTauRule(AboveAltitudeMetres: 500.0, TauSeconds: 8.0),
    };
    /// <summary>
    /// At 3 s, it is shorter than any tau in the rules above.
    /// </summary>
    public double LandingDefaultTauSeconds { get; init; } = 3.0;
    public double LandingHorizontalDampingMinTauSeconds { get; init; } = 6.0;
    public double LandingMinThrottle { get; init; } = 0.08;
    /// <summary>
    /// Paired with the next speed limit: 0.75 m altitude and 1.0 m/s.
    /// </summary>
    public double LandingCompleteAltitudeMetres { get; init; } = 0.75;
    public double LandingCompleteSpeedMps { get; init; } = 1.0;
}
