namespace GarleZa.Core.Rocket.Parts;

/// <summary>A laser: muzzle and aim in part space, bolt or beam timing, and its look.</summary>
public sealed class LaserSpec
{
    public static readonly FlameColor DefaultBoltColor = new(1f, 0.2f, 0.2f);

    public double MuzzleX { get; init; }
    public double MuzzleY { get; init; }
    public double DirectionX { get; init; }
    public double DirectionY { get; init; } = 1;
    public LaserMode Mode { get; init; } = LaserMode.Pulse;
    public double MuzzleSpeedMetresPerSecond { get; init; } = 450;
    public double RangeMetres { get; init; } = 2500;
    public double ShotsPerSecond { get; init; } = 4;
    public double BoltLengthMetres { get; init; } = 7;
    public double BoltWidthMetres { get; init; } = 0.6;
    public double PowerDrawKw { get; init; } = 80;
    /// <summary>Beam mode: charge time before firing, seconds.</summary>
    public double ChargeSeconds { get; init; } = 4;
    public double BeamSeconds { get; init; } = 3;
    public double CooldownSeconds { get; init; } = 8;
    public FlameColor BoltColor { get; init; } = DefaultBoltColor;

    /// <summary>One whole cycle, seconds: charge, beam and cooldown for a beam; the gap between shots for pulses.</summary>
    public double CycleSeconds => Mode == LaserMode.Beam ? ChargeSeconds + BeamSeconds + CooldownSeconds : 1 / ShotsPerSecond;

    /// <summary>The bolt colour of a placed laser: its own colour (0xRRGGBB) where it has one, else the spec's.</summary>
    public FlameColor BoltColorFor(int? rgb) => rgb is { } c ? FlameColor.FromRgb(c) : BoltColor;
}
