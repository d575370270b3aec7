namespace GarleZa.Core.Rocket.Parts;

/// <summary>
/// The designer's preset solid grain geometries. A preset replaces the engine's own thrust profile
/// with a bespoke <see cref="SolidThrustCurve"/>; <see cref="SolidGrainProfile.Standard"/> returns
/// <c>null</c> and the engine keeps its own profile. Multipliers are relative to the motor's
/// nominal average.
/// </summary>
public static class SolidGrainProfiles
{
    /// <summary>Boost-sustain — a high boost phase for roughly the first half of the burn, then a
    /// lower sustain plateau that tails off at burnout.</summary>
    public static readonly SolidThrustCurve BoostSustain = new(
    [
        new ThrustCurvePoint(0.00, 1.36),
        new ThrustCurvePoint(0.08, 1.40),
        new ThrustCurvePoint(0.46, 1.30),
        new ThrustCurvePoint(0.58, 0.78),
        new ThrustCurvePoint(0.94, 0.74),
        new ThrustCurvePoint(1.00, 0.45),
    ]);

    /// <summary>Progressive — weak start, thrust ramping up through the burn.</summary>
    public static readonly SolidThrustCurve Progressive = new(
    [
        new ThrustCurvePoint(0.00, 0.76),
        new ThrustCurvePoint(0.90, 1.26),
        new ThrustCurvePoint(1.00, 0.95),
    ]);

    /// <summary>Regressive — intense start, thrust falling off through the burn.</summary>
    public static readonly SolidThrustCurve Regressive = new(
    [
        new ThrustCurvePoint(0.00, 1.32),
        new ThrustCurvePoint(0.94, 0.74),
        new ThrustCurvePoint(1.00, 0.50),
    ]);

    /// <summary>Every grain profile in designer order (Standard first, then the presets).</summary>
    public static readonly SolidGrainProfile[] All =
    [
        SolidGrainProfile.Standard, SolidGrainProfile.BoostSustain,
        SolidGrainProfile.Progressive, SolidGrainProfile.Regressive,
    ];

    /// <summary>The thrust curve a profile installs on its motor, or <c>null</c> to keep the
    /// engine's own curve (<see cref="SolidGrainProfile.Standard"/>).</summary>
    public static SolidThrustCurve? PresetCurve(SolidGrainProfile profile) => profile switch
    {
        SolidGrainProfile.BoostSustain => BoostSustain,
        SolidGrainProfile.Progressive => Progressive,
        SolidGrainProfile.Regressive => Regressive,
        _ => null,
    };

    /// <summary>The curve a motor actually burns: its preset grain shape when one is selected,
    /// otherwise the engine's own profile.</summary>
    public static SolidThrustCurve EffectiveCurve(SolidGrainProfile profile, EngineSpec engine) =>
        PresetCurve(profile) ?? engine.ThrustCurve;

    /// <summary>The save token for a profile; <c>null</c> for <see cref="SolidGrainProfile.Standard"/>.</summary>
    public static string? Token(SolidGrainProfile profile) => profile switch
    {
        SolidGrainProfile.BoostSustain => "boostSustain",
        SolidGrainProfile.Progressive => "progressive",
        SolidGrainProfile.Regressive => "regressive",
        _ => null,
    };

    /// <summary>Parses a profile token; absent, empty, or unknown → <see cref="SolidGrainProfile.Standard"/>.</summary>
    public static SolidGrainProfile FromToken(string? token)
    {
        // A null token is Standard straight away. Standard's own token is null, so the loop below
        // would also match it.
        if (token == null) return SolidGrainProfile.Standard;
        // Only profiles listed in All can be parsed back, and case is ignored, so "BoostSustain"
        // and "boostsustain" both load as BoostSustain.
        foreach (var profile in All)
            if (string.Equals(Token(profile), token, StringComparison.OrdinalIgnoreCase)) return profile;
        // An empty or unrecognised token loads as Standard instead of throwing, so the motor falls
        // back to the engine's own curve.
        return SolidGrainProfile.Standard;
    }
}
