using System;
using System.Collections.Generic;
using GarleZa.Core.Maths;

namespace GarleZa.Core.Galaxy;

/// <summary>
/// Chooses where a universe-map body's name goes.
///
/// A label keeps clear of the bodies drawn around it, and a body never wears someone else's name: a name
/// between two bodies takes the side whose body it names.
/// </summary>
public static class UniverseLabelPlacement
{
    /// <summary>
    /// How far a label keeps from the glow it names, in screen pixels beyond the reach.
    /// </summary>
    public const double GapPx = 4;

    /// <summary>
    /// How far off its anchor a label can sit at this reach: the anchor's reach, the gap, and one pixel more.
    ///
    /// This is the reach handed to the container search, so its cell is wide enough for every label
    /// <see cref="Place"/> can place.
    /// </summary>
    public static double MaximumOffsetPx(double reachPx, double gapPx = GapPx) => reachPx + gapPx + 1;

    /// <summary>
    /// Picks a label's place beside its body, or <see langword="null"/> for none.
    /// </summary>
    /// <param name="center">The body's place on the map, in screen pixels.</param>
    /// <param name="reachPx">How far the body's drawn clearance reaches from <paramref name="center"/>, in
    /// pixels.</param>
    /// <param name="width">The label's width, in pixels.</param>
    /// <param name="height">The label's height, in pixels.</param>
    /// <param name="free">Whether a box stays off everything already placed.</param>
    /// <param name="otherCenters">The places of every other body the label could wear a name for: a side at
    /// least as near to another body as to this one is left to that body.</param>
    /// <param name="gapPx">How far the label keeps beyond the reach.</param>
    public static unsafe Box? Place(Vec2D center, double reachPx, double width, double height,
        Func<Box, bool> free, IReadOnlyList<Vec2D> otherCenters, double gapPx = GapPx)
    {
        ArgumentNullException.ThrowIfNull(free);
        ArgumentNullException.ThrowIfNull(otherCenters);

        // The label's nearest edge sits gapPx beyond the reach: with a reach of 10 and the default
        // gap of 4, that is 14 px from the center. MaximumOffsetPx adds one pixel more than this.
        double offset = reachPx + gapPx;
        Box* candidates = stackalloc Box[4];
        // The order here is the order of preference. The first side that is free and not claimed
        // by another body wins, so below is tried before right, left and above.
        candidates[0] = new Box(center.X - (width * 0.5), center.Y + offset, width, height); // Below.
        candidates[1] = new Box(center.X + offset, center.Y - (height * 0.5), width, height); // Right.
        candidates[2] = new Box(center.X - offset - width, center.Y - (height * 0.5), width, height); // Left.
        candidates[3] = new Box(center.X - (width * 0.5), center.Y - offset - height, width, height); // Above.

        // There are always four candidates, so they live on the stack.
        Span<Box> options = new(candidates, 4);
        for (int index = 0; index < options.Length; index++)
        {
            Box option = options[index];
            if (!free(option))
            {
                continue;
            }

            // A side at least as near to another body as to this one would read as that body's name, so it is
            // skipped: a name sits beside the body it names.
            double closer = option.DistanceTo(center);
            bool taken = false;
            for (int other = 0; other < otherCenters.Count && !taken; other++)
            {
                // Any entry equal to this body's own center is passed over, so a list that
                // includes this body does not block every side. A tie in distance goes to the
                // other body.
                taken = !otherCenters[other].Equals(center) && option.DistanceTo(otherCenters[other]) <= closer;
            }

            if (!taken)
            {
                return option;
            }
        }

        // All four sides were either blocked or nearer another body, so no label is drawn.
        return null;
    }

    /// <summary>An axis-aligned box on screen.</summary>
    public readonly record struct Box(double X, double Y, double Width, double Height)
    {
        /// <summary>
        /// Whether this box and <paramref name="other"/> overlap.
        ///
        /// Boxes that only touch along an edge do not.
        /// </summary>
        public bool Intersects(in Box other) => X < other.X + other.Width && other.X < X + Width &&
                                                Y < other.Y + other.Height && other.Y < Y + Height;

        /// <summary>How far a point stands outside this box: zero when it is inside.</summary>
        public double DistanceTo(Vec2D point)
        {
            // dx is zero while the point lies within the box's horizontal span. For a box at X 0
            // with width 10 and a point at X 15, dx is 5.
            double dx = Math.Max(Math.Max(X - point.X, 0), point.X - (X + Width));
            double dy = Math.Max(Math.Max(Y - point.Y, 0), point.Y - (Y + Height));
            return Math.Sqrt((dx * dx) + (dy * dy));
        }
    }
}
