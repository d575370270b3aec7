/*
 * Builds one localized line telling what a program trigger is waiting for, with the live reading
 * from the TriggerContext beside the trigger's target. Describe renders the main trigger and, if
 * an And trigger is attached, joins the two with "and". DescribeOne picks a phrase for each
 * trigger kind and passes numbers to the unit formatters below. Those formatters scale each value
 * to a readable unit.
 */
namespace GarleZa.Core.Scripting;

/// <summary>One line reading what a program is waiting for, current numbers beside target.</summary>
public static class TriggerDescriber
{
    public static string Describe(ProgramTrigger trigger, in TriggerContext ctx)
    {
        var text = DescribeOne(trigger, in ctx);
        // Only the attached trigger itself goes through DescribeOne, so an And hanging off it is
        // not shown.
        if (trigger.And is { } and) text = Loc.F<string, string>("{0} and {1}", text, DescribeOne(and, in ctx));
        return text;
    }

    /// <summary>
    /// Kinds that fire on rising past a target read "current / target", and falling ones read
    /// "current → target". Fuel is stored as a fraction, so 0.25 shows as "25%". An unlisted kind
    /// yields an empty string.
    /// </summary>
    private static string DescribeOne(ProgramTrigger t, in TriggerContext ctx) => t.Kind switch
    {
        TriggerKind.Always => Loc.T("now"),
        TriggerKind.PhaseElapsed => Loc.F<string, string>("waiting {0} / {1}", Secs(ctx.PhaseElapsed), Secs(t.Value)),
        TriggerKind.MissionElapsed => Loc.F<string, string>("T+{0} / {1}", Secs(ctx.MissionElapsed), Secs(t.Value)),
        TriggerKind.AltitudeAbove => Loc.F<string, string>("altitude {0} / {1}", Metres(ctx.Altitude), Metres(t.Value)),
        TriggerKind.AltitudeBelow => Loc.F<string, string>("descending {0} → {1}", Metres(ctx.Altitude), Metres(t.Value)),
        TriggerKind.VerticalSpeedAbove => Loc.F<string, string>("v-speed {0} / {1}", Speed(ctx.VerticalSpeed), Speed(t.Value)),
        TriggerKind.VerticalSpeedBelow => Loc.F<string, string>("v-speed {0} → {1}", Speed(ctx.VerticalSpeed), Speed(t.Value)),
        TriggerKind.SpeedAbove => Loc.F<string, string>("speed {0} / {1}", Speed(ctx.Speed), Speed(t.Value)),
        TriggerKind.SpeedBelow => Loc.F<string, string>("speed {0} → {1}", Speed(ctx.Speed), Speed(t.Value)),
        TriggerKind.ApoapsisAbove => Loc.F<string, string>("apoapsis {0} / {1}", Metres(ctx.ApoapsisAltitude), Metres(t.Value)),
        TriggerKind.ApoapsisBelow => Loc.F<string, string>("apoapsis {0} → {1}", Metres(ctx.ApoapsisAltitude), Metres(t.Value)),
        TriggerKind.PeriapsisAbove => Loc.F<string, string>("periapsis {0} / {1}", Metres(ctx.PeriapsisAltitude), Metres(t.Value)),
        TriggerKind.PeriapsisBelow => Loc.F<string, string>("periapsis {0} → {1}", Metres(ctx.PeriapsisAltitude), Metres(t.Value)),
        TriggerKind.FuelFractionBelow => Loc.F<double, double>("fuel {0:0}% → {1:0}%", ctx.FuelFraction * 100.0, t.Value * 100.0),
        TriggerKind.EnginesFlamedOut => Loc.T("until engines run dry"),
        TriggerKind.SeparatorFired => t.Role is null ? Loc.T("after staging") : Loc.F<string>("after '{0}' fires", t.Role),
        TriggerKind.InAtmosphere => Loc.T("entering atmosphere"),
        TriggerKind.NotInAtmosphere => Loc.T("leaving atmosphere"),
        TriggerKind.PrimaryBodyIs => Loc.F<string>("reaching {0}", t.BodyId),
        TriggerKind.Landed => Loc.T("until landed"),
        TriggerKind.Splashed => Loc.T("until splashdown"),
        TriggerKind.DynamicPressureAbove => Loc.F<string, string>("q {0} / {1}", Pascals(ctx.DynamicPressure), Pascals(t.Value)),
        TriggerKind.DynamicPressureBelow => Loc.F<string, string>("q {0} → {1}", Pascals(ctx.DynamicPressure), Pascals(t.Value)),
        _ => ""
    };

    private static string Metres(double m)
    {
        // Infinite altitudes, such as the apoapsis of an escape path, print as symbols instead of
        // digits.
        if (double.IsPositiveInfinity(m)) return "∞";
        if (double.IsNegativeInfinity(m)) return "–";
        // Magnitude picks the unit. For example, 1,234,567 m gives "1.23 Mm", 12,345 m gives "12.3
        // km", 1,234 m gives "1.23 km", and 850 m gives "850 m".
        if (Math.Abs(m) >= 1_000_000) return $"{m / 1_000_000:0.##} Mm";
        if (Math.Abs(m) >= 10_000) return $"{m / 1_000:0.#} km";
        if (Math.Abs(m) >= 1_000) return $"{m / 1_000:0.##} km";
        return $"{m:0} m";
    }

    /// <summary>
    /// For example, 1,500 m/s prints as "1.5 km/s", and a descent at -1,500 m/s switches unit the
    /// same way.
    /// </summary>
    private static string Speed(double v) =>
        Math.Abs(v) >= 1_000 ? $"{v / 1_000:0.##} km/s" : $"{v:0.#} m/s";

    private static string Secs(double s)
    {
        // No absolute value is taken, so negative times fall through to seconds. For example, 89 s
        // shows "89 s", 120 s shows "2 min", and 5,400 s shows "1.5 h".
        if (s >= 3_600) return $"{s / 3_600:0.#} h";
        if (s >= 90) return $"{s / 60:0.#} min";
        return $"{s:0} s";
    }

    /// <summary>
    /// For example, 1,500 Pa prints as "1.5 kPa".
    /// </summary>
    private static string Pascals(double p) =>
        p >= 1_000 ? $"{p / 1_000:0.#} kPa" : $"{p:0} Pa";
}
