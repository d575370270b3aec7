using System.Collections.Generic;

namespace GarleZa.Core.Hud;

/// <summary>The step ladder for a two-column surface's strips. Each candidate layout offers a room,
/// and the first layout in which some strip width fits is the one the strips are measured against.
/// Where none fits, the last layout and the widest strip are used.</summary>
public static class HudStripFit
{
    /// <summary>Next to the listing.</summary>
    public const int Beside = 0;
    /// <summary>Under the highest column's head: the strips start below its top edge.</summary>
    public const int UnderColumn = 1;
    /// <summary>Under both column heads: the strips start past the taller head.</summary>
    public const int UnderBoth = 2;

    /// <summary>
    /// Half a pixel of tolerance, so a width that measures just over its room through rounding
    /// still fits.
    /// </summary>
    private const double Slack = 0.5;

    /// <summary>The first candidate layout in which a strip width fits its room, with the first
    /// width that fits it; the fallback is the last layout and the last width.</summary>
    public static (int Candidate, int Width) Choose(IReadOnlyList<double> widths, IReadOnlyList<double> rooms)
    {
        // Layouts are tried first, then widths: an earlier layout wins with any fitting width, and
        // within it the earliest width listed wins.
        for (var candidate = 0; candidate < rooms.Count; candidate++)
            for (var width = 0; width < widths.Count; width++)
                if (widths[width] <= rooms[candidate] + Slack)
                    return (candidate, width);
        // With either list empty, that index comes back as -1.
        return (rooms.Count - 1, widths.Count - 1);
    }
}
