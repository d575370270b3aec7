using GarleZa.Core.Rocket.Blueprint;
using System;
using System.Collections.Generic;
using System.Linq;

namespace GarleZa.Core.Rocket.Parts;

/// <summary>
/// The working-beacon block: a small device whose lamp cycles through a blinker mode the
/// player steers from the assembly designer, in one of the preset lamp colours. The mode is
/// a per-part literal (<see cref="GridPart.BeaconModeCode"/>); this class is its host-independent side:
/// the tag that enrols a block (<see cref="NavLightTag"/>), the pulse math and its period,
/// and the lamp preset ordering.
/// </summary>
public static class BeaconPattern
{
    /// <summary>The def tag (<see cref="PartDef.Tags"/>) that marks a block as a navigation light.</summary>
    public const string NavLightTag = "navLight";

    /// <summary>The lamp colour a beacon starts on: the preset red.</summary>
    public const int DefaultLampColor = 0xFF2A2A;

    /// <summary>
    /// These bounds are what Normalize clamps a stored period into.
    /// </summary>
    public const double MinPeriodSeconds = 0.4;
    public const double MaxPeriodSeconds = 4;
    public const double PeriodStepSeconds = 0.1;
    public const double PulseDefaultPeriodSeconds = 1.6;
    /// <summary>
    /// A 1.6 s pulse is lit for 0.6 s, then dark for 1.0 s.
    /// </summary>
    public const double PulseOnFraction = 0.375;
    public const double StrobeDefaultPeriodSeconds = 1.5;
    /// <summary>
    /// Strobe gives two 0.07 s flashes per period, lit over [0, 0.07) and [0.2, 0.27).
    /// </summary>
    public const double StrobeFlashSeconds = 0.07;
    public const double StrobeSecondFlashStartSeconds = 0.2;

    /// <summary>A block is a navigation light iff it declares both a tinted light layer and the tag.</summary>
    public static bool IsNavLight(PartDef def)
        => def.TextureLitRef != null && def.Tags.Contains(NavLightTag);

    /// <summary>
    /// Any code other than 1 or 2, including 0, reads as Steady.
    /// </summary>
    public static BeaconMode ModeOf(GridPart part) => part.BeaconModeCode switch
    {
        1 => BeaconMode.Pulse,
        2 => BeaconMode.Strobe,
        _ => BeaconMode.Steady,
    };

    public static string NameOf(BeaconMode mode) => mode switch
    {
        BeaconMode.Pulse => Loc.T("Pulse"),
        BeaconMode.Strobe => Loc.T("Strobe"),
        _ => Loc.T("Steady"),
    };

    /// <summary>
    /// Steady has no blink, so its default period is 0.
    /// </summary>
    public static double DefaultPeriod(BeaconMode mode) => mode switch
    {
        BeaconMode.Pulse => PulseDefaultPeriodSeconds,
        BeaconMode.Strobe => StrobeDefaultPeriodSeconds,
        _ => 0,
    };

    /// <summary>The period the blinker runs on: the stored override, or the mode's own default.</summary>
    public static double EffectivePeriod(BeaconMode mode, double stored)
        => stored > 0 ? Normalize(stored) : DefaultPeriod(mode);

    /// <summary>
    /// The stored period's normal form (OOS-697): a finite positive period clamped between
    /// <see cref="MinPeriodSeconds"/> and <see cref="MaxPeriodSeconds"/>. Anything else
    /// normalizes to 0, the mode's default.
    /// </summary>
    public static double Normalize(double period)
    {
        // NaN, infinities, zero and negatives all normalize to 0, which EffectivePeriod reads as
        // the mode's default.
        if (!double.IsFinite(period) || period <= 0)
            return 0;
        return Math.Clamp(period, MinPeriodSeconds, MaxPeriodSeconds);
    }

    /// <summary>
    /// The pulse value over the beacon's second (the same shared second seconds-readouts use, so
    /// several beacons agree): 0 dark, 1 fully lit. The pulse is mechanical,
    /// no dimming between steps. <paramref name="seconds"/> is the
    /// render/run's own sim second (OOS-664), so the pattern reads one time base with the engines.
    /// </summary>
    public static double Level(BeaconMode mode, double period, double seconds) => mode switch
    {
        BeaconMode.Pulse => Phase(seconds, period) < period * PulseOnFraction ? 1 : 0,
        BeaconMode.Strobe => Phase(seconds, period) is var p
                             && (p < StrobeFlashSeconds
                                 || p - StrobeSecondFlashStartSeconds is var q && q >= 0 && q < StrobeFlashSeconds)
            ? 1 : 0,
        _ => 1,
    };

    private static double Phase(double seconds, double period)
    {
        // C# % keeps the dividend's sign, so a negative time is shifted up by one period. For
        // example, −0.3 s with a 1.6 s period gives 1.3 s.
        double phase = seconds % period;
        return phase < 0 ? phase + period : phase;
    }

    /// <summary>
    /// The lamp preset ladder, ordered by *approximate* hue so the slider's cycle reads as
    /// a ROYGBIV-style rainbow. Cyan sits with blue; white closes the ring.
    /// </summary>
    public static readonly IReadOnlyList<LampColorChoice> LampColors =
    [
        new(Loc.Mark("Red"),     0xFF2A2A), // hue   0
        new(Loc.Mark("Orange"),  0xFF7A00), // hue  29
        new(Loc.Mark("Amber"),   0xFF9A10), // hue  35
        new(Loc.Mark("Yellow"),  0xFFE81F), // hue  54
        new(Loc.Mark("Lime"),    0x8CFF1F), // hue  91
        new(Loc.Mark("Green"),   0x14FF5A), // hue 138
        new(Loc.Mark("Teal"),    0x00FFC8), // hue 167
        new(Loc.Mark("Cyan"),    0x1FD8FF), // hue 190
        new(Loc.Mark("Blue"),    0x2F6BFF), // hue 223
        new(Loc.Mark("Purple"),  0x9B3BFF), // hue 269
        new(Loc.Mark("Magenta"), 0xFF2FD0), // hue 314
        new(Loc.Mark("Pink"),    0xFF6FA8), // hue 336
        new(Loc.Mark("White"),   0xF4F8FF), // desaturated
    ];

    /// <summary>One entry of the lamp preset table: a display name and lamp RGB.</summary>
    public readonly record struct LampColorChoice(string Name, int Rgb);
}
