using System;
using GarleZa.Core.Rocket;
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.UI;

/// <summary>
/// Pure placement of the Builder's resize arrows: a shrink arrow left of the part and a grow arrow
/// right of it, on one shared height, kept inside the visible scene. Kept pure so it can be tested
/// without a rendered overlay.
/// </summary>
public static class BuilderSizeArrowLayout
{
    /// <summary>
    /// Arrow centres for a part against the visible scene, or null when the part doesn't overlap
    /// the visible scene. The shared Y sits on the part's centreline, clamped clear of the frame's
    /// top edge and the caption room below the arrows.
    /// </summary>
    public static Centres? Place(Box part, Box visible, float radius, float gap,
        float captionRoom)
    {
        if (!part.Intersects(visible)) return null;
        // Distance from a part edge to an arrow centre, and the margin each arrow keeps from the
        // frame.
        float reach = gap + radius;
        // The part-top and frame-top floor is applied before the upper bound, so the upper bound
        // wins when they cross. With a frame of 0..100, reach 10, caption room 20 and a part at
        // 80..100, y becomes 70.
        float y = Math.Min(Math.Max((part.Y0 + part.Y1) * .5f, // centreline, kept clear of the frame's top edge
            Math.Max(part.Y0, visible.Y0 + reach)),
            Math.Min(part.Y1, visible.Y1 - reach - captionRoom));
        y = Math.Max(y, visible.Y0 + reach); // a part shorter than the caption room never drops the arrow off the frame's top edge
        // Each arrow is pulled inward to stay in frame. For a part wider than the frame, both
        // arrows end up over the part.
        float outX = Math.Max(part.X0 - reach, visible.X0 + reach);
        float inX = Math.Min(part.X1 + reach, visible.X1 - reach);
        return new Centres(outX, inX, y);
    }

    /// <summary>Size label for a part: a piston's thickness, a ladder step's label when the width matches it, else width × height. When <paramref name="quarterTurned"/> is true, width and height are swapped.</summary>
    public static string Caption(PartDef target, bool quarterTurned = false)
    {
        if (target.Piston is not null) return Loc.F("{0:0.##} m thick", target.Width);
        int step = PartSizeFamilies.StepOf(target);
        // Within 0.1 m of the step's ladder diameter counts as on the ladder.
        if (Math.Abs(target.Width - PartSizeLadder.DiametersMetres[step]) <= .1)
            return PartSizeLadder.Label(step);
        return string.Format(
            System.Globalization.CultureInfo.InvariantCulture,
            "{0:0.##}×{1:0.##} m",
            quarterTurned ? target.Height : target.Width,
            quarterTurned ? target.Width : target.Height);
    }

    /// <summary>Caption naming an arrow's snap target: "To" plus its <see cref="Caption"/>.</summary>
    public static string TargetCaption(PartDef target, bool quarterTurned = false) => Loc.F("To {0}", Caption(target, quarterTurned));

    /// <summary>Arrow centres: shrink arrow X, grow arrow X, and their shared Y.</summary>
    public readonly record struct Centres(float ShrinkX, float GrowX, float Y);
    /// <summary>Screen-space box: the part's bounds, or the visible scene.</summary>
    public readonly record struct Box(float X0, float Y0, float X1, float Y1)
    {
        /// <summary>Interior-overlap test: edges merely kissing do not count.</summary>
        public bool Intersects(Box other) =>
            X0 < other.X1 && X1 > other.X0 && Y0 < other.Y1 && Y1 > other.Y0;
    }
}
