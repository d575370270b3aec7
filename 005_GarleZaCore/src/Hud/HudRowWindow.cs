using System;

namespace GarleZa.Core.Hud;

/// <summary>What a virtual vertical list of fixed rows shows: how many fit the room, how tall
/// that run is, and the contiguous rows under a scroll offset. Pure, so every list that uses it
/// agrees.</summary>
public static class HudRowWindow
{
    /// <summary>How many rows fit the room (the rows taken together with the gaps between them).
    /// Never fewer than <paramref name="minRows"/>.</summary>
    public static int FitRows(double room, double rowHeight, double spacing, int minRows = 1)
    {
        var step = rowHeight + spacing;
        // A zero or negative step would divide badly, and infinite room has no count, so both give
        // the floor.
        if (step <= 0 || !double.IsFinite(room))
            return minRows;
        // Room 100, row 20, spacing 5: 105 / 25 = 4.2, so 4 rows, 95 tall. The 1e-6 keeps an exact
        // fit such as room 95 (100 / 25 = 4) from rounding down to 3.
        var rows = (int)Math.Floor((room + spacing) / step + 1e-6);
        return Math.Max(minRows, rows);
    }

    /// <summary>The virtual height of a list of this many rows. Zero for none, so an
    /// empty list asks for no room at all.</summary>
    public static double Height(int rows, double rowHeight, double spacing) =>
        rows > 0 ? rows * rowHeight + (rows - 1) * spacing : 0;

    /// <summary>The contiguous run of rows at a scroll offset: the first shown and how many.</summary>
    public static (int First, int Count) Visible(double scroll, double viewport, int rows,
        double rowHeight, double spacing)
    {
        if (rows <= 0)
            return (0, 0);
        var step = rowHeight + spacing;
        if (step <= 0)
            return (0, rows);
        var offset = Math.Max(0, scroll);
        // Scroll 30, viewport 50, step 25 gives first 1 and last ceil(80 / 25) - 1 = 3, so (1, 3).
        // A scroll past the end still shows the last row, and last never falls below first, so a
        // non-empty list shows at least one row.
        var first = Math.Clamp((int)Math.Floor(offset / step), 0, rows - 1);
        var last = Math.Clamp((int)Math.Ceiling((offset + Math.Max(0, viewport)) / step) - 1,
            first, rows - 1);
        return (first, last - first + 1);
    }
}
