using System;

namespace GarleZa.Core.Hud;

/// <summary>How a measured table yields width so a wide row list fits the room: the bar center
/// gives up its slack first, then the gap columns compress down to a floor. Pure value math.</summary>
public static class HudTableFit
{
    /// <summary>The floor a compressed gap may reach, as a fraction of its measured width.</summary>
    public const double MinGapFraction = 0.5;

    /// <summary>The width given back for a deficit of that many pixels: the center's slack first,
    /// then every gap column sharing the rest down to its floor. Returns what the center gives up
    /// and the gap width left.</summary>
    public static (double Center, double Gap) Compress(double deficit, double barSlack, int gaps, double gap)
    {
        if (deficit <= 0)
            return (0, gap);
        // A negative slack counts as none.
        var center = Math.Min(deficit, Math.Max(0, barSlack));
        var rest = deficit - center;
        if (rest <= 0 || gaps <= 0)
            return (center, gap);
        // Each gap takes an equal share, capped at half its width; any deficit beyond that is left
        // unmet. Deficit 50, slack 20 and 3 gaps of 12 give a share of 10, capped at 6, so the
        // gaps end at 6 and 12 px stay unmet.
        return (center, gap - Math.Min(rest / gaps, gap * MinGapFraction));
    }

    /// <summary>The narrowest natural width the table can fit to: its measured width less the
    /// center's slack and the gaps given up to their floor.</summary>
    public static double Narrowest(double natural, double barSlack, int gaps, double gap) =>
        natural - Math.Max(0, barSlack) - Math.Max(0, gaps) * gap * MinGapFraction;
}
