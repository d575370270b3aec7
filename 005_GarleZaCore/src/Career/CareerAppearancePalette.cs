/*
 * Defines the career color and style choices and the random picks drawn from them. The unlock
 * checks accept null, which is the default look, or a value listed in StartingColors or in a style
 * pool. The random pickers return null 40 percent of the time and otherwise pick a non-null entry
 * uniformly. The same lists therefore decide both what counts as unlocked and what a random roll
 * can produce.
 */
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.Core.Career;

/// <summary>Career color swatches and unlockable random-style pools.</summary>
public static class CareerAppearancePalette
{
    /// <summary>
    /// Percentage of rolls that keep the default (null). random.Next(100) yields 0..99, so rolls
    /// 0..39 hit, which is 40 out of 100.
    /// </summary>
    public const int StandardChoicePercent = 40;
    public const int WhiteTintRgb = 0xF2F1EC;
    public const int LightGrayTintRgb = 0xC9CCD1;
    public const int GrayTintRgb = 0x8A8F94;
    public const int DarkGrayTintRgb = 0x4A4D52;
    public const int NearBlackTintRgb = 0x26282B;
    public const int InsulationOrangeTintRgb = 0xE8742C;
    public const int FoilGoldTintRgb = 0xC9A227;

    public readonly record struct ColorChoice(string Name, int TintRgb);

    public static readonly IReadOnlyList<ColorChoice> StartingColors =
    [
        new(Loc.Mark("White"), WhiteTintRgb),
        new(Loc.Mark("Light gray"), LightGrayTintRgb),
        new(Loc.Mark("Gray"), GrayTintRgb),
        new(Loc.Mark("Dark gray"), DarkGrayTintRgb),
        new(Loc.Mark("Near black"), NearBlackTintRgb),
        new(Loc.Mark("Insulation orange"), InsulationOrangeTintRgb),
        new(Loc.Mark("Foil gold"), FoilGoldTintRgb),
    ];

    /// <summary>
    /// Index 0 of each pool is the null default. WeightedAlternative draws only from index 1 up, so
    /// every pool needs at least two entries.
    /// </summary>
    public static readonly IReadOnlyList<string?> RandomBaseStyleIds = [null, "banded"];
    public static readonly IReadOnlyList<string?> RandomMarkingStyleIds =
        [null, "saturn_checkerboard_large", "saturn_vertical_panels"];
    public static readonly IReadOnlyList<string?> RandomSurfaceStyleIds = [null, "wide_corrugation"];

    /// <summary>
    /// A null tint means the untinted default and always counts as unlocked. Any other value must
    /// exactly equal one of the StartingColors tints.
    /// </summary>
    public static bool IsTintUnlocked(int? tintRgb)
    {
        if (tintRgb == null)
        {
            return true;
        }
        for (int i = 0; i < StartingColors.Count; i++)
        {
            if (StartingColors[i].TintRgb == tintRgb.Value)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// A skin counts only when it carries a tint. A null skin or a skin without TintRgb gives
    /// false, unlike IsTintUnlocked(null), which gives true.
    /// </summary>
    public static bool IsSkinUnlocked(PartSkinDef? skin)
        => skin?.TintRgb is { } tint && IsTintUnlocked(tint);

    public static bool IsStyleUnlocked(PartAppearanceChannel channel, string? styleId)
    {
        if (styleId == null)
        {
            return true;
        }
        // Any channel other than Marking is checked against the surface pool. A style id counts as
        // unlocked only if it appears, by ordinal match, in the chosen pool.
        var pool = channel == PartAppearanceChannel.Marking ? RandomMarkingStyleIds : RandomSurfaceStyleIds;
        for (int i = 0; i < pool.Count; i++)
        {
            if (string.Equals(pool[i], styleId, System.StringComparison.Ordinal))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>Saturn marking and material layers currently apply to tank bodies, fairings and separators.</summary>
    public static bool SupportsLayerStyles(string skinTag)
        => skinTag is "fuel_tank" or "fairing_base" or "fairing_body"
            or "fairing_nose" or "separator";

    /// <summary>
    /// Example: a first roll of 25 returns null; a roll of 70 instead picks one of the seven
    /// starting colors uniformly.
    /// </summary>
    public static int? RandomTintRgb(System.Random random)
        => random.Next(100) < StandardChoicePercent
            ? null
            : StartingColors[random.Next(StartingColors.Count)].TintRgb;

    public static string? RandomBaseStyleId(System.Random random) =>
        WeightedAlternative(RandomBaseStyleIds, random);

    public static string? RandomMarkingStyleId(System.Random random) =>
        WeightedAlternative(RandomMarkingStyleIds, random);

    public static string? RandomSurfaceStyleId(System.Random random) =>
        WeightedAlternative(RandomSurfaceStyleIds, random);

    /// <summary>
    /// Example with the three-entry marking pool: after a first roll of 40 or more, random.Next(2)
    /// picks index 1 or 2, never the null at index 0.
    /// </summary>
    static string? WeightedAlternative(IReadOnlyList<string?> choices, System.Random random) =>
        random.Next(100) < StandardChoicePercent
            ? null
            : choices[1 + random.Next(choices.Count - 1)];
}
