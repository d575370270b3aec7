using System;
using System.Collections.Generic;

namespace GarleZa.Core.Hud;

/// <summary>Snapping for dragged surfaces: the screen's gutter and other overlays' edges plus a gap,
/// each drag pulled to the nearest candidate within a threshold, and the nine anchor positions.
/// Pure geometry, so it tests without the host and backs every overlay's drag.</summary>
public static class HudSnap
{
    /// <summary>A drag pulls to a candidate edge within this many pixels.</summary>
    public const double DefaultThreshold = 8;

    /// <summary>The screen-edge distance a drag keeps by default.</summary>
    public const double DefaultGutter = 8;

    /// <summary>The gap kept between overlays when one snaps to another.</summary>
    public const double DefaultGap = 6;

    /// <summary>
    /// Each axis snaps on its own, using the other axis to tell which overlays sit beside it. The
    /// final clamp uses margin 0, so an unsnapped box may rest inside the gutter but never off
    /// screen.
    /// </summary>
    public static HudRect Snap(HudRect moving, double screenWidth, double screenHeight,
        IReadOnlyList<HudRect> others, double threshold, double gutter, double gap)
    {
        var x = SnapAxis(moving.X, moving.Width, moving.Y, moving.Height, screenWidth,
            others, threshold, gutter, gap, horizontal: true);
        var y = SnapAxis(moving.Y, moving.Height, moving.X, moving.Width, screenHeight,
            others, threshold, gutter, gap, horizontal: false);
        return Clamp(moving.At(x, y), screenWidth, screenHeight, margin: 0);
    }

    /// <summary>Edge-snapping for a resize: the dragged edges pull to the screen gutter, to other
    /// overlays' matching edges, and to their opposite edges kept a gap off, the nearest within the
    /// threshold winning like <see cref="SnapAxis"/>. An axis not dragged keeps its edges.</summary>
    public static HudRect Resize(HudRect resizing, double screenWidth, double screenHeight,
        IReadOnlyList<HudRect> others, double threshold, double gutter, double gap,
        HudResizeEdges edges = HudResizeEdges.Right | HudResizeEdges.Bottom)
    {
        var grabLeft = edges.HasFlag(HudResizeEdges.Left);
        var grabTop = edges.HasFlag(HudResizeEdges.Top);
        // These hold the dragged edge on each axis: the left or top edge when it is grabbed,
        // otherwise the right or bottom. The names right and bottom below carry that edge too.
        var fixedX = grabLeft ? resizing.X : resizing.Right;
        var fixedY = grabTop ? resizing.Y : resizing.Bottom;

        var right = fixedX;
        var bottom = fixedY;
        // Starting at the threshold means only candidates within it can win.
        var bestX = threshold;
        var bestY = threshold;

        Consider(grabLeft ? gutter : screenWidth - gutter, ref right, ref bestX, fixedX);
        Consider(grabTop ? gutter : screenHeight - gutter, ref bottom, ref bestY, fixedY);

        foreach (var other in others)
        {
            // Unlike SnapAxis, no cross-axis test applies here: every other overlay's edges are
            // candidates, however far away it sits on the other axis.
            Consider(grabLeft ? other.X : other.Right, ref right, ref bestX, fixedX);
            Consider(grabLeft ? other.Right + gap : other.X - gap, ref right, ref bestX, fixedX);
            Consider(grabTop ? other.Y : other.Bottom, ref bottom, ref bestY, fixedY);
            Consider(grabTop ? other.Bottom + gap : other.Y - gap, ref bottom, ref bestY, fixedY);
        }

        // An axis grabbed on neither side discards whatever snap it found.
        if ((edges & (HudResizeEdges.Left | HudResizeEdges.Right)) == 0)
            right = fixedX;
        if ((edges & (HudResizeEdges.Top | HudResizeEdges.Bottom)) == 0)
            bottom = fixedY;

        var x = grabLeft ? right : resizing.X;
        var y = grabTop ? bottom : resizing.Y;
        // The size is floored at zero, never a negative width.
        var width = Math.Max(0, (grabLeft ? resizing.Right : right) - x);
        var height = Math.Max(0, (grabTop ? resizing.Bottom : bottom) - y);
        return new HudRect(x, y, width, height);
    }

    private static double SnapAxis(double start, double length, double crossStart, double crossLength,
        double screen, IReadOnlyList<HudRect> others, double threshold, double gutter, double gap, bool horizontal)
    {
        var best = start;
        var bestDistance = threshold;

        // The gutter candidates come first, so an overlay edge at an equal distance replaces them.
        Consider(gutter, ref best, ref bestDistance, start);
        Consider(screen - gutter - length, ref best, ref bestDistance, start);

        var crossEnd = crossStart + crossLength;
        for (var i = 0; i < others.Count; i++)
        {
            var other = others[i];
            var otherStart = horizontal ? other.X : other.Y;
            var otherLength = horizontal ? other.Width : other.Height;
            var otherCrossStart = horizontal ? other.Y : other.X;
            var otherCrossEnd = otherCrossStart + (horizontal ? other.Height : other.Width);
            var otherEnd = otherStart + otherLength;
            // The span is widened by gap plus threshold, so a box already a gap off on the cross
            // axis still counts as beside. With gap 6 and threshold 8, an overlay spanning 100 to
            // 200 still counts for a box starting at 210, since 210 < 214.
            var crossOverlap = crossStart < otherCrossEnd + gap + threshold
                && crossEnd > otherCrossStart - gap - threshold;

            if (crossOverlap)
            {
                Consider(otherEnd + gap, ref best, ref bestDistance, start); // butt against the other's right/bottom
                Consider(otherStart - gap - length, ref best, ref bestDistance, start); // butt against its left/top
            }
            // The gap is negative while the spans overlap, and alignment is offered only to
            // overlays within gap plus threshold across.
            var crossGap = Math.Max(otherCrossStart - crossEnd, crossStart - otherCrossEnd);
            if (crossGap <= gap + threshold)
            {
                Consider(otherStart, ref best, ref bestDistance, start); // align start edges
                Consider(otherEnd - length, ref best, ref bestDistance, start); // align end edges
            }
        }

        return best;
    }

    private static void Consider(double candidate, ref double best, ref double bestDistance, double start)
    {
        var distance = Math.Abs(candidate - start);
        // Strictly greater is refused, so a tie goes to the later candidate and a candidate
        // exactly at the threshold still snaps.
        if (distance > bestDistance)
            return;
        bestDistance = distance;
        best = candidate;
    }

    public static HudAnchor NearestAnchor(HudRect rect, double screenWidth, double screenHeight)
    {
        var horizontal = Third(rect.CenterX, screenWidth);
        var vertical = Third(rect.CenterY, screenHeight);
        // The anchor's value is row × 3 + column, so HudAnchor's values must run top-left 0 to
        // bottom-right 8 for the cast and the % 3 and / 3 below.
        return (HudAnchor)(vertical * 3 + horizontal);
    }

    private static int Third(double center, double extent)
    {
        // On a 1920 screen, a centre below 640 is left and one above 1280 is right. A centre
        // exactly on either boundary is middle.
        if (center < extent / 3)
            return 0;
        return center > extent * 2 / 3 ? 2 : 1;
    }

    /// <summary>
    /// Offsets are measured from the anchored edge or centre, so a box anchored right or bottom
    /// keeps a negative offset. A right edge at 1900 on a 1920 screen gives -20.
    /// </summary>
    public static (double OffsetX, double OffsetY) OffsetFor(HudAnchor anchor, HudRect rect, double screenWidth, double screenHeight)
    {
        var horizontal = (int)anchor % 3;
        var vertical = (int)anchor / 3;
        var offsetX = horizontal switch
        {
            0 => rect.X,
            1 => rect.CenterX - screenWidth * 0.5,
            _ => rect.Right - screenWidth,
        };
        var offsetY = vertical switch
        {
            0 => rect.Y,
            1 => rect.CenterY - screenHeight * 0.5,
            _ => rect.Bottom - screenHeight,
        };
        return (offsetX, offsetY);
    }

    /// <summary>
    /// This inverts OffsetFor: the same anchor and offsets give back the same rectangle on the same
    /// screen. On a wider screen the box keeps its distance from the anchored edge.
    /// </summary>
    public static HudRect Place(HudAnchor anchor, double offsetX, double offsetY, double width, double height,
        double screenWidth, double screenHeight)
    {
        var horizontal = (int)anchor % 3;
        var vertical = (int)anchor / 3;
        var x = horizontal switch
        {
            0 => offsetX,
            1 => screenWidth * 0.5 + offsetX - width * 0.5,
            _ => screenWidth + offsetX - width,
        };
        var y = vertical switch
        {
            0 => offsetY,
            1 => screenHeight * 0.5 + offsetY - height * 0.5,
            _ => screenHeight + offsetY - height,
        };
        return new HudRect(x, y, width, height);
    }

    public static HudRect Clamp(HudRect rect, double screenWidth, double screenHeight, double margin)
    {
        var maxX = screenWidth - margin - rect.Width;
        var maxY = screenHeight - margin - rect.Height;
        // A box wider than the screen less the margins has maxX below the margin, and the Max puts
        // its left edge at the margin.
        var x = Math.Max(margin, Math.Min(rect.X, maxX));
        var y = Math.Max(margin, Math.Min(rect.Y, maxY));
        return rect.At(x, y);
    }
}
