using System;
using GarleZa.Core.Bodies;
using GarleZa.Core.Rocket;
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.Core.Sim;

/// <summary>
/// A rule pairing a dynamic pressure threshold (Pa) with a target acceleration (m/s²).
/// </summary>
public readonly record struct DynamicPressureAccelRule(double AbovePa, double TargetAccelMps2);

/// <summary>
/// A rule pairing an altitude ceiling (m) with a target acceleration (m/s²).
/// </summary>
public readonly record struct AltitudeAccelRule(double BelowAltitudeMetres, double TargetAccelMps2);

/// <summary>
/// A rule pairing a duration threshold (s) with a time-warp level index.
/// </summary>
public readonly record struct WarpRule(double MoreThanSeconds, int WarpIndex);

/// <summary>
/// A rule pairing an altitude (m) with a maximum descent speed (m/s).
/// </summary>
public readonly record struct LandingSpeedRule(double AboveAltitudeMetres, double MaxDownSpeedMps);

/// <summary>
/// A rule pairing an altitude ceiling (m) with a target descent speed (m/s).
/// </summary>
public readonly record struct LowAltitudeSpeedRule(double BelowAltitudeMetres, double TargetDownSpeedMps);

/// <summary>
/// A rule pairing an altitude (m) with a filter time constant
/// <see cref="TauSeconds"/> (s).
/// </summary>
public readonly record struct LandingTauRule(double AboveAltitudeMetres, double TauSeconds);

/// <summary>
/// Vehicle tuning rules.
/// Authored part values stay in SI units. These explicit multipliers describe
/// how much extra resource engines use: chemical engines consume propellant
/// while ion engines consume electric power.
/// </summary>
public static class VehicleBalanceRules
{
    /// <summary>
    /// Values above 1 raise resource use and values below 1 lower it. Forgiving at 2/3 gives
    /// chemical engines 150% Isp on a standard-scale system.
    /// </summary>
    public const double ForgivingResourceUseMultiplier = 2d / 3d;
    public const double CompactTenResourceUseMultiplier = 2d;
    public const double CompactTwentyResourceUseMultiplier = 2.75;
    public const double CompactTenElectricResourceUseMultiplier = 1.8;
    public const double CompactTwentyElectricResourceUseMultiplier = 2.5;

    /// <summary>
    /// Only Standard and Forgiving are accepted; any other balance value throws.
    /// </summary>
    public static double AccessibilityResourceUseMultiplier(VehicleBalance balance) => balance switch
    {
        VehicleBalance.Standard => 1d,
        VehicleBalance.Forgiving => ForgivingResourceUseMultiplier,
        _ => throw new ArgumentOutOfRangeException(nameof(balance)),
    };

    /// <summary>
    /// Scales without an entry fall back to 1 instead of throwing, unlike the balance switch.
    /// </summary>
    public static double ScaleResourceUseMultiplier(SolarSystemScale scale) => scale switch
    {
        _ when scale == SolarSystemScale.CompactTen => CompactTenResourceUseMultiplier,
        _ when scale == SolarSystemScale.CompactTwenty => CompactTwentyResourceUseMultiplier,
        _ => 1d,
    };

    /// <summary>
    /// Kept separate from the chemical multipliers so ion power use can be tuned on its own;
    /// CompactTen gives 1.8 instead of 2.
    /// </summary>
    public static double ElectricScaleResourceUseMultiplier(SolarSystemScale scale) => scale switch
    {
        _ when scale == SolarSystemScale.CompactTen => CompactTenElectricResourceUseMultiplier,
        _ when scale == SolarSystemScale.CompactTwenty => CompactTwentyElectricResourceUseMultiplier,
        _ => 1d,
    };

    /// <summary>
    /// Propulsion uses the shared resource pressure. Engines that need a medium
    /// (propellers) and launch-escape motors are not orbital propulsion and keep
    /// their authored values.
    /// </summary>
    public static bool IsOrbitalPropulsion(PartDef def) =>
        def.Engine is { NeedsMedium: false } && def.LaunchEscape is null;

    /// <summary>Resource use multiplier for orbital propulsion; 1 for everything else.</summary>
    public static double ResourceUseMultiplier(
        PartDef def,
        VehicleBalance balance,
        SolarSystemScale scale) => IsOrbitalPropulsion(def)
        ? AccessibilityResourceUseMultiplier(balance) *
            (def.BurnsPropellant && !def.IsElectricEngine
                ? ScaleResourceUseMultiplier(scale)
                : ElectricScaleResourceUseMultiplier(scale))
        : 1d;

    /// <summary>Chemical propellant receives the resource use multiplier; electric engines keep their authored propellant use.</summary>
    public static double PropellantUseMultiplier(
        PartDef def,
        VehicleBalance balance,
        SolarSystemScale scale) =>
        def.IsElectricEngine ? 1d : ResourceUseMultiplier(def, balance, scale);

    /// <summary>Effective Isp is authored Isp divided by the propellant use multiplier (see <see cref="PropellantUseMultiplier"/>).</summary>
    public static double EffectiveIspMultiplier(
        PartDef def,
        VehicleBalance balance,
        SolarSystemScale scale) => def.BurnsPropellant
        ? 1d / PropellantUseMultiplier(def, balance, scale)
        : 1d;

    /// <summary>Authored mass flow scaled by the propellant use multiplier.</summary>
    public static double EffectiveMassFlow(
        double authoredMassFlow,
        PartDef def,
        VehicleBalance balance,
        SolarSystemScale scale) => authoredMassFlow *
        PropellantUseMultiplier(def, balance, scale);

    /// <summary>Authored Isp scaled by the effective Isp multiplier.</summary>
    public static double EffectiveIsp(
        double authoredIsp,
        PartDef def,
        VehicleBalance balance,
        SolarSystemScale scale) => authoredIsp *
        EffectiveIspMultiplier(def, balance, scale);

    /// <summary>
    /// Delta-v scales linearly with Isp because tank capacity and dry mass stay authored, so the
    /// mass ratio is unchanged. On CompactTwenty with Standard balance, 1000 m/s becomes 1000 /
    /// 2.75 ≈ 364 m/s.
    /// </summary>
    public static double EffectiveDeltaV(
        double authoredDeltaV,
        PartDef def,
        VehicleBalance balance,
        SolarSystemScale scale) => authoredDeltaV *
        EffectiveIspMultiplier(def, balance, scale);

    /// <summary>
    /// Divides by the full resource multiplier, so ion engines lose endurance through the electric
    /// multiplier. On CompactTen, 100 s becomes 100 / 1.8 ≈ 55.6 s. Parts that are not orbital
    /// propulsion use 1 and keep their authored duration.
    /// </summary>
    public static double EffectiveBurnDuration(
        double authoredDuration,
        PartDef def,
        VehicleBalance balance,
        SolarSystemScale scale) => authoredDuration /
        ResourceUseMultiplier(def, balance, scale);

    public static string Description(
        VehicleBalance balance,
        SolarSystemScale scale)
    {
        // Built from balance and scale alone, so the text describes orbital propulsion only. With
        // Forgiving on CompactTen, chemical use is 2/3 × 2 ≈ 1.33x (Isp 75%) and electric use is
        // 2/3 × 1.8 = 1.2x (endurance 83.3%).
        var accessibility = AccessibilityResourceUseMultiplier(balance);
        var chemicalUse = accessibility * ScaleResourceUseMultiplier(scale);
        var electricUse = accessibility *
            ElectricScaleResourceUseMultiplier(scale);
        return GarleZa.Loc.F(
            "Chemical engines use {0}x propellant and ion engines use {1}x power. Chemical ISP and delta-v are {2}%; ion battery endurance is {3}%. Thrust, dry mass, tank and battery capacity, dimensions, aero, propellers, and escape motors stay at authored SI values.",
            Format(chemicalUse, "0.##"), Format(electricUse, "0.##"),
            Format(100d / chemicalUse, "0.#"),
            Format(100d / electricUse, "0.#"));
    }

    public static string Summary(
        VehicleBalance balance,
        SolarSystemScale scale)
    {
        // Must match the products in Description so the summary and full text agree.
        var chemicalUse = AccessibilityResourceUseMultiplier(balance) *
            ScaleResourceUseMultiplier(scale);
        var electricUse = AccessibilityResourceUseMultiplier(balance) *
            ElectricScaleResourceUseMultiplier(scale);
        return GarleZa.Loc.F(
            "Chemical ISP {0}% · ion endurance {1}%",
            Format(100d / chemicalUse, "0.#"),
            Format(100d / electricUse, "0.#"));
    }

    public static string FormatMultiplier(double value) => Format(value, "0.##");
    /// <summary>
    /// Invariant culture keeps "." as the decimal separator whatever the current locale is.
    /// </summary>
    private static string Format(double value, string format) =>
        value.ToString(format, System.Globalization.CultureInfo.InvariantCulture);
}
