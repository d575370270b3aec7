using GarleZa.Core.Rocket.Blueprint;

namespace GarleZa.Core.Rocket.Parts;

/// <summary>The player-tunable yield of a bomb part: a nuclear device is picked anywhere
/// from a fizzle to a city buster, a conventional charge only inside its own small envelope.</summary>
public static class BombYield
{
    /// <summary>The allowed yield envelope, in kilotons TNT. Limits are inclusive.</summary>
    public readonly record struct Range(double MinKt, double DefaultKt, double MaxKt)
    {
        /// <summary>Clamp to the envelope.</summary>
        public double Clamp(double kt) => Math.Clamp(kt, MinKt, MaxKt);
    }

    /// <summary>
    /// Nuclear yields run from 1 kt to 50,000 kt with a 15 kt default. The upper bound matches the
    /// ceiling in Hard, so an override can never exceed the engine's own maximum.
    /// </summary>
    public static readonly Range Nuclear = new(1.0, 15.0, 50_000.0);

    // A conventional warhead is counted in kilograms, so its envelope sits
    // entirely below the smallest nuclear yield.
    public static readonly Range Conventional = new(1e-5, 1e-4, 0.9);

    public static Range For(PartDef? def) => For(def?.Bomb);

    /// <summary>Resolve a spec against its class's engine envelope: one- or two-sided overrides
    /// per bound, sanitised so Min ≤ Default ≤ Max always holds (a Default-only override can
    /// never escape the range).</summary>
    public static Range For(BombSpec? spec)
    {
        if (spec is null) return Nuclear;
        var engine = spec.IsConventional ? Conventional : Nuclear;
        if (spec.MinYieldKt is null && spec.MaxYieldKt is null && spec.DefaultYieldKt is null)
            return engine;
        double min = Hard(spec.MinYieldKt ?? engine.MinKt);
        // Max is raised to at least min, because Math.Clamp throws when min > max. An inverted
        // override such as min 100, max 10 therefore collapses to the single yield 100.
        double max = Math.Max(min, Hard(spec.MaxYieldKt ?? engine.MaxKt));
        // The engine default is pulled inside the overridden bounds. For example, a conventional
        // spec with min 0.5 sees its default of 1e-4 become 0.5.
        double def = Math.Clamp(engine.DefaultKt, min, max);
        double chosen = Math.Clamp(Hard(spec.DefaultYieldKt ?? def), min, max);
        return new Range(min, chosen, max);
    }

    /// <summary>The part's yield, clamped to its definition's envelope or back to the engine's
    /// default if the stored value is unusable.</summary>
    public static double Effective(GridPart part, PartDef def)
    {
        var range = For(def);
        double kt = part.BombYieldKilotons;
        // A NaN or infinite stored yield cannot be clamped meaningfully, so the default is used.
        if (!double.IsFinite(kt)) return range.DefaultKt;
        // A stored 15 kt that sits outside the envelope is the legacy default leaking in;
        // substitute the envelope's own default. Any other finite value is clamped.
        if (kt == 15.0 && (kt < range.MinKt || kt > range.MaxKt))
            return range.DefaultKt;
        return range.Clamp(kt);
    }

    public static bool IsConventional(PartDef? def) => def?.Bomb?.IsConventional == true;

    // The settings page maps position to yield on a log axis, because a fizzle and a city
    // buster lie many orders of magnitude apart.
    public static double ToSlider(Range range, double kt)
    {
        // A zero-width envelope would divide by zero, so its slider position is pinned to 0. MinKt
        // is always positive, which keeps Math.Log finite.
        if (range.MaxKt <= range.MinKt) return 0;
        double lo = Math.Log(range.MinKt), hi = Math.Log(range.MaxKt);
        return (Math.Log(range.Clamp(kt)) - lo) / (hi - lo);
    }

    public static double FromSlider(Range range, double t)
    {
        double lo = Math.Log(range.MinKt), hi = Math.Log(range.MaxKt);
        // Midpoint example on the nuclear envelope: t = 0.5 gives exp(ln 50,000 / 2), about 224
        // kt.
        double kt = Math.Exp(lo + (hi - lo) * Math.Clamp(t, 0, 1));
        return range.Clamp(kt);
    }

    /// <summary>"431 kt", "1.2 Mt", or "550 kg TNT" for a device under a kiloton — a charge that
    /// size is counted in kilograms or tonnes, not fractions of a kiloton.</summary>
    public static string Format(double kt)
        => kt >= 1.0 ? FormatShort(kt) : FormatShort(kt) + " TNT";

    /// <summary>Without the TNT suffix: just "431 kt", "1.2 Mt", "550 kg", or "960 t".</summary>
    public static string FormatShort(double kt)
    {
        var c = System.Globalization.CultureInfo.InvariantCulture;
        // 1,234.5 kt formats as "1,234.5" / 1000 → "1.23 Mt". The invariant culture keeps "." and
        // "," fixed across locales.
        if (kt >= 1000.0) return (kt / 1000.0).ToString("#,0.##", c) + " Mt";
        if (kt >= 1.0) return kt.ToString("#,0.##", c) + " kt";
        // 1e-4 kt is 100 kg, which formats as "100 kg". 0.0025 kt is 2,500 kg, which formats as
        // "2.5 t".
        double kg = kt * KgPerKt;
        return kg >= 1000.0
            ? (kg / 1000.0).ToString("#,0.##", c) + " t"
            : kg.ToString("#,0.#", c) + " kg";
    }

    /// <summary>Whether a range picker should enter its values in kilograms: true when the whole envelope sits under one kiloton.</summary>
    public static bool TypesInKg(Range range) => range.MaxKt < 1.0;

    /// <summary>kt → kg (same factor as <see cref="Format"/>'s sub-kiloton branch).</summary>
    public static double ToKg(double kt) => kt * KgPerKt;

    /// <summary>kg → kt; the exact inverse of <see cref="ToKg"/>.</summary>
    public static double FromKg(double kg) => kg / KgPerKt;

    /// <summary>
    /// One kiloton of TNT is 1,000 tonnes, which is 1,000,000 kg.
    /// </summary>
    private const double KgPerKt = 1e6;

    // An unusable per-definition override falls back to the legacy yield, not to the extremes.
    private static double Hard(double kt) =>
        double.IsFinite(kt) ? Math.Clamp(kt, 1e-6, 50_000.0) : 15.0;
}
