/*
 * Holds six fixed plume presets, each built from an id, a localised name and description, a
 * `PlumeLook` and a `PlumeActivity`, and lets callers find one by id. `All` is declared after the
 * six preset fields because static field initializers run in textual order. If `All` moved above
 * them, its array would capture nulls and `ById` would never find a match.
 */
namespace GarleZa.Core.Bodies;

/// <summary>
/// Named plume looks: <c>pele</c>, <c>prometheus</c>, <c>outburst</c>,
/// <c>fountain</c>, <c>geyser</c>, <c>windblown</c>. They exist so a preset is a
/// value the loader can validate and the tests can pin.
/// </summary>
/// <remarks>
/// The cadences here are sim seconds.
/// </remarks>
public static class PlumePresets
{
    /// <summary>
    /// Looks up a preset by id. Null for a null or unknown id.
    /// </summary>
    public static PlumePreset? ById(string id)
    {
        // A null id returns at once, so the loop only ever compares real strings.
        if (id is null) return null;
        // String `==` is ordinal and case-sensitive, so "Pele" does not find "pele". The scan
        // walks `All` in list order, so if two presets shared an id, the earlier one would win.
        foreach (var p in All) if (p.Id == id) return p;
        // An unknown id, including an empty one, falls through every entry and lands here.
        return null;
    }

    /// <summary>
    /// Pele and Prometheus are the only presets on the steady schedule; every later preset uses an
    /// episodic `PlumeActivity`. Pele's width is about 3.6 times its height (1,200,000 / 330,000).
    /// </summary>
    public static readonly PlumePreset Pele = new(
        "pele", LocMark.Of("Pele"),
        LocMark.Of("Giant faint umbrella with a bright rim and a red fallout ring"),
        new PlumeLook
        {
            HeightMetres = 330_000, WidthMetres = 1_200_000, VentWidthMetres = 20_000,
            Color = 0xFF8E98B0, CanopyColor = 0xFFB4BDD2, GlowColor = 0xFFFF5D00,
            DepositColor = 0xFFA8442A,
            Opacity = 0.30f, Canopy = 0.9f, Glow = 0.35f, Deposit = 0.55f, Filaments = 0.35f,
            Turbulence = 0.25f, Pulse = 0.10f, RiseSeconds = 16,
        },
        PlumeActivity.Steady);

    /// <summary>
    /// Prometheus is narrower than Pele in the same proportion range, at about 3.3 times its height
    /// (280,000 / 85,000).
    /// </summary>
    public static readonly PlumePreset Prometheus = new(
        "prometheus", LocMark.Of("Prometheus"),
        LocMark.Of("Bright dusty umbrella, compact and long lived"),
        new PlumeLook
        {
            HeightMetres = 85_000, WidthMetres = 280_000, VentWidthMetres = 10_000,
            Color = 0xFFC9D6F2, CanopyColor = 0xFFA9C1F0, GlowColor = 0xFFFF7A2E,
            DepositColor = 0xFFEEF0E6,
            Opacity = 0.6f, Canopy = 0.5f, Glow = 0.15f, Deposit = 0.35f, Filaments = 0.25f,
            Turbulence = 0.55f, Pulse = 0.15f, RiseSeconds = 8,
        },
        PlumeActivity.Steady);

    /// <summary>
    /// With a 2,700-second period and an `ActiveFraction` of 0.16, the active share of each cycle
    /// works out to 432 sim seconds.
    /// </summary>
    public static readonly PlumePreset Outburst = new(
        "outburst", LocMark.Of("Outburst"),
        LocMark.Of("Episodic giant umbrella over a glowing fissure"),
        new PlumeLook
        {
            HeightMetres = 380_000, WidthMetres = 1_300_000, VentWidthMetres = 25_000,
            Color = 0xFF6E86C0, CanopyColor = 0xFF8FB2F0, GlowColor = 0xFFFF5D00,
            DepositColor = 0xFFB0462C,
            Opacity = 0.38f, Canopy = 0.75f, Glow = 0.9f, Deposit = 0.40f, Filaments = 0.8f,
            Turbulence = 0.35f, Pulse = 0.30f, RiseSeconds = 14,
        },
        new PlumeActivity
        {
            Mode = PlumeActivityMode.Episodic,
            PeriodSeconds = 2700, ActiveFraction = 0.16, Chance = 0.7, Randomness = 0.8,
            RampSeconds = 90, StrengthVariation = 0.40,
        });

    /// <summary>
    /// The id is "fountain", not the field name, so a lookup must use `ById("fountain")`. Its
    /// active share of the 900-second period is 0.25 × 900 = 225 seconds.
    /// </summary>
    public static readonly PlumePreset LavaFountain = new(
        "fountain", LocMark.Of("Lava fountain"),
        LocMark.Of("Glowing curtain of lava along a fissure"),
        new PlumeLook
        {
            HeightMetres = 4_000, WidthMetres = 27_000, VentWidthMetres = 20_000,
            Color = 0xFFFF7300, CanopyColor = 0xFF8A1E0A, GlowColor = 0xFFFFE2A0,
            DepositColor = 0xFF3A2420,
            Opacity = 0.85f, Canopy = 0.2f, Glow = 1.0f, Deposit = 0.5f, Filaments = 0.6f,
            Turbulence = 0.7f, Pulse = 0.5f, RiseSeconds = 2.5,
        },
        new PlumeActivity
        {
            Mode = PlumeActivityMode.Episodic,
            PeriodSeconds = 900, ActiveFraction = 0.25, Chance = 0.6, Randomness = 0.7,
            RampSeconds = 40, StrengthVariation = 0.40,
        });

    /// <summary>
    /// Geyser leaves `VentWidthMetres` unset, so it keeps `PlumeLook`'s default. It is the only
    /// preset that sets `Escape` and `QuietLevel`, and its `Chance` of 1 gives the highest chance
    /// in the list.
    /// </summary>
    public static readonly PlumePreset Geyser = new(
        "geyser", LocMark.Of("Icy geyser"),
        LocMark.Of("Narrow icy jet that escapes into space"),
        new PlumeLook
        {
            HeightMetres = 100_000, WidthMetres = 100_000,
            Color = 0xFFF2F6FF, CanopyColor = 0xFFC8D6EE, GlowColor = 0xFFBFE6FF,
            DepositColor = 0xFFFFFFFF,
            Opacity = 0.5f, Canopy = 0f, Glow = 0f, Deposit = 0f, Filaments = 0.7f,
            Turbulence = 0.2f, Escape = 0.9f, Pulse = 0.2f, RiseSeconds = 7,
        },
        new PlumeActivity
        {
            Mode = PlumeActivityMode.Episodic,
            PeriodSeconds = 480, ActiveFraction = 0.6, Chance = 1,
            Randomness = 0.15, RampSeconds = 120,
            StrengthVariation = 0.20, QuietLevel = 0.35,
        });

    /// <summary>
    /// Windblown is the only preset that sets `DriftMetres`, and it also leaves `VentWidthMetres`
    /// at its default. Its active share of the 2,400-second period is 0.6 × 2,400 = 1,440 seconds.
    /// </summary>
    public static readonly PlumePreset Windblown = new(
        "windblown", LocMark.Of("Windblown geyser"),
        LocMark.Of("Dark column whose top streams downwind"),
        new PlumeLook
        {
            HeightMetres = 8_000, WidthMetres = 1_500, DriftMetres = 120_000,
            Color = 0xFF3A3532, CanopyColor = 0xFF4A4440, GlowColor = 0xFFBFE6FF,
            DepositColor = 0xFF5A524C,
            Opacity = 0.70f, Canopy = 0.1f, Glow = 0.0f, Deposit = 0.3f, Filaments = 0.3f,
            Turbulence = 0.3f, Pulse = 0.1f, RiseSeconds = 6,
        },
        new PlumeActivity
        {
            Mode = PlumeActivityMode.Episodic,
            PeriodSeconds = 2400, ActiveFraction = 0.6, Chance = 0.8, Randomness = 0.6,
            RampSeconds = 180, StrengthVariation = 0.3,
        });

    /// <summary>Every shipped preset, in list order.</summary>
    public static readonly IReadOnlyList<PlumePreset> All =
        new[] { Pele, Prometheus, Outburst, LavaFountain, Geyser, Windblown };
}
