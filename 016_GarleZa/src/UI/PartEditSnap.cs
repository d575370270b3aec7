using System;

namespace GarleZa.UI;

/// <summary>
/// The snap step the part editor's coordinate fields round to, shared across
/// the editors in one session. The steps run 0.2/0.1/0.05/0.01/off.
/// </summary>
public static class PartEditSnap
{
    /// <summary>No snapping: the field keeps what it holds.</summary>
    public const double Free = 0.0;

    /// <summary>
    /// Coarsest step the editors offer, and the 20 cm grid the editors draw
    /// and snap to.
    /// </summary>
    public static double Cell => Steps[0];

    /// <summary>
    /// The session snap, if one was set. Null until one is picked; until then
    /// a freshly opened editor sizes from the part itself.
    /// </summary>
    public static double? SessionStep { get; set; }

    /// <summary>
    /// Coarsest step that still fits the smallest dimension of what it sizes,
    /// so a small part doesn't open on a grid coarser than itself. 0.01 when
    /// none fits; never off.
    /// </summary>
    public static double DefaultFor(double dimension)
    {
        var best = 0.0;

        for (var i = 0; i < Steps.Length; i++)
        {
            var step = Steps[i];

            // The 1e-9 tolerance lets a dimension that computes to just under a step still take
            // it. Free is skipped. A 0.07 m part gets 0.05.
            if (step > 0 && step <= dimension + 1e-9 && step > best)
            {
                best = step;
            }
        }

        // A part under 0.01 m still gets 0.01, never Free.
        return best > 0 ? best : 0.01;
    }

    /// <summary>
    /// The step a variant opens on: its own, Free included, unless it is
    /// coarser than the part, which clamps it to that part's default.
    /// </summary>
    public static double StepFor(double step, double dimension)
    {
        // A step is only replaced when it is coarser than the part. Zero and negative steps pass
        // through, so Free survives. A NaN step fails both tests and gets the default. Step 0.2 on
        // a 0.12 m part gives 0.1.
        return !(step <= 0) && !(step <= dimension + 1e-9) ? DefaultFor(dimension) : step;
    }

    /// <summary>
    /// The step an editor opens on: the session's, if one is set, sized down
    /// to the part — the same clamp a variant gets.
    /// </summary>
    public static double OpeningStep(double smallestDimension)
    {
        return SessionStep is { } step ? StepFor(step, smallestDimension) : DefaultFor(smallestDimension);
    }

    /// <summary>"Snap 0.2 m" or "Snap: free".</summary>
    public static string Label(double step)
    {
        return step > 0 ? Loc.F("Snap {0:0.##} m", step) : Loc.T("Snap: free");
    }

    /// <summary>The next setting, cycling.</summary>
    public static double Next(double step)
    {
        for (var i = 0; i < Steps.Length; i++)
        {
            if (Math.Abs(Steps[i] - step) < 1e-9)
            {
                // The index wraps, so Free cycles back to 0.2.
                return Steps[(i + 1) % Steps.Length];
            }
        }

        // A value not in Steps restarts at the coarsest.
        return Steps[0];
    }

    /// <summary>Rounds to the step, or returns the value untouched when off.</summary>
    public static double Snap(double value, double step)
    {
        // NaN and infinite values pass through unrounded, as do all values when Free.
        return step <= 0 || double.IsNaN(value) || double.IsInfinity(value)
            ? value
            : Math.Round(value / step) * step;
    }

    /// <summary>
    /// The narrowest a drag lets an extent go, so a heavy snap step can't
    /// crush the shape to nothing in one step.
    /// </summary>
    public static double MinExtent(double step)
    {
        // Free still floors the extent at 0.01.
        return Math.Max(step, 0.01);
    }

    /// <summary>
    /// How far an arrow-key nudge moves on an axis whose extent it can drag
    /// out: half the extent, so a small panel can't overshoot the far edge in
    /// one press, capped at the grid step so a big panel moves by a step.
    /// </summary>
    public static double NudgeFor(double extent)
    {
        // An extent of 0.05 nudges 0.025, 1 nudges 0.2, and 0 nudges 0.01.
        return Math.Clamp(extent * 0.5, 0.01, Cell);
    }

    /// <summary>
    /// Spacing of the draw-grid lines, the ruler tick pitch, the grid snap,
    /// and a snapped value's decimals: the snap step — Free at 0.01, the
    /// grid's own smallest step, since the grid sits on those lines. The
    /// single rule, so the three can never disagree.
    /// </summary>
    public static double GridSpacing(double step)
    {
        return step > 0 ? step : 0.01;
    }

    /// <summary>
    /// Spacing the editor draws its grid at: the snap step while it keeps at
    /// least minPx apart at the current zoom, so the lines and a value's
    /// decimal count follow the step. When the panel is zoomed out and they'd
    /// stack, the lines thin out up the ladder, then to 1 m.
    /// </summary>
    /// <param name="step">The snap step in metres, or Free.</param>
    /// <param name="pxPerMetre">The canvas' zoom.</param>
    /// <param name="minPx">Least gap, in screen pixels, between lines.</param>
    public static double LineSpacing(double step, double pxPerMetre, double minPx = 4)
    {
        var spacing = GridSpacing(step);

        if (pxPerMetre <= 0)
        {
            // A zoom of zero or less falls back to the 20 cm cell instead of testing spacing
            // against it.
            return Cell;
        }

        if (spacing * pxPerMetre >= minPx)
        {
            return spacing;
        }

        for (var i = 0; i < LineLadder.Length; i++)
        {
            // Only rungs coarser than the current spacing count. At 50 px/m a 0.05 step gives 2.5
            // px, so the ladder picks 0.1 at 5 px.
            if (LineLadder[i] > spacing + 1e-9 && LineLadder[i] * pxPerMetre >= minPx)
            {
                return LineLadder[i];
            }
        }

        // When even 1 m packs tighter than minPx, Cell is returned, although it is tighter still.
        return pxPerMetre * 1.0 >= minPx ? 1.0 : Cell;
    }

    /// <summary>
    /// Steps the toolbar cycles, coarsest first, Free last.
    /// </summary>
    public static readonly double[] Steps = [0.2, 0.1, 0.05, 0.01, Free];

    // The grid's own levels going up, for thinning the lines out when the
    // panel is zoomed out.
    private static readonly double[] LineLadder = [0.01, 0.05, 0.1, Cell];
}
