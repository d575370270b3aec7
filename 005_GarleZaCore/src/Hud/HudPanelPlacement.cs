using System;
using System.Collections.Generic;

namespace GarleZa.Core.Hud;

// Placement of HUD panels and sheets on screen. Coordinates are pixels, origin top-left.

/// <summary>
/// An axis aligned rectangle.
/// </summary>
public readonly record struct HudRect(double X, double Y, double Width, double Height) {
    public double Right => X + Width;
    public double Bottom => Y + Height;
    public double CenterX => X + (Width * 0.5);
    public double CenterY => Y + (Height * 0.5);

    public HudRect At(double x, double y) => this with { X = x, Y = y };
}

/// <summary>Placement of panels beside a point, and of sheets around controls.</summary>
public static class HudPanelPlacement {
    /// <summary>
    /// Far larger than any on-screen overlap area, so covering the point loses to any amount of
    /// obstacle overlap.
    /// </summary>
    private const double CoversPointPenalty = 1e12;
    /// <summary>
    /// Half a pixel keeps rounding in measured heights from triggering a scrollbar.
    /// </summary>
    private const double ScrollFitSlack = 0.5;

    /// <summary>
    /// Places a window of <paramref name="width"/>x<paramref name="height"/> beside the point (px, py), gap
    /// pixels clear of it. Candidates are right, left, above and below the point, then beside each obstacle's
    /// corners; each is kept inside <paramref name="bounds"/> and scored by overlap with
    /// <paramref name="obstacles"/>. The least score wins, ties going to the candidate nearer the point.
    /// <paramref name="preferX"/>/<paramref name="preferY"/> (a remembered spot) are tried first and win at once
    /// when they score zero.
    /// </summary>
    public static (double X, double Y) Beside(
        double px,
        double py,
        double width,
        double height,
        double gap,
        HudRect bounds,
        IReadOnlyList<HudRect> obstacles,
        double preferX = double.NaN,
        double preferY = double.NaN
    ) {
        double bestX = 0;
        double bestY = 0;
        double best = double.PositiveInfinity;
        double bestPenaltyDistance = double.PositiveInfinity;

        bool hasPreference = double.IsFinite(preferX) && double.IsFinite(preferY);
        // Index 0 is the remembered spot, 1 to 4 the four sides of the point, then four per
        // obstacle.
        int obstacleCandidates = 5 + (obstacles.Count * 4);
        // Without a finite preference on both axes, index 0 is skipped.
        for (int candidateIndex = hasPreference ? 0 : 1; candidateIndex < obstacleCandidates; candidateIndex++) {
            // The preference goes right of preferX unless it would pass the right bound, then
            // left, centred on preferY. Obstacle candidates sit right or left of an obstacle,
            // above or below the point.
            var (candX, candY) = candidateIndex switch {
                0 => (preferX + gap + width <= bounds.Right ? preferX + gap : preferX - gap - width, preferY - (height * 0.5)),
                1 => (px + gap, py - (height * 0.5)),
                2 => (px - gap - width, py - (height * 0.5)),
                3 => (px - (width * 0.5), py - gap - height),
                4 => (px - (width * 0.5), py + gap),
                _ => obstacles[(candidateIndex - 5) / 4] switch {
                    var r => ((candidateIndex - 5) % 4) switch {
                        0 => (r.Right + gap, py - gap - height),
                        1 => (r.X - gap - width, py - gap - height),
                        2 => (r.Right + gap, py + gap),
                        _ => (r.X - gap - width, py + gap),
                    },
                },
            };

            // Clamped before scoring, so the score reflects where the window would actually end
            // up.
            var (x, y) = Clamp(candX, candY, width, height, bounds);
            var rect = new HudRect(x, y, width, height);
            double penalty = Score(rect, px, py, gap, obstacles);
            // A preference that overlaps anything still competes like any other candidate.
            if (candidateIndex == 0 && penalty <= 0) {
                return (x, y);
            }
            // Equal-penalty candidates prefer the one whose nearest point is closest to the point.
            double distance = DistanceToRect(px, py, rect);
            // Only a strictly better score or a strictly nearer tie replaces the best. On a full
            // tie the earlier candidate stays, so right beats left beats above beats below.
            if (penalty > best || (penalty == best && distance >= bestPenaltyDistance)) {
                continue;
            }
            best = penalty;
            bestPenaltyDistance = distance;
            bestX = x;
            bestY = y;
        }

        // Candidates 1 to 4 always run, so a position has been chosen by here.
        return (bestX, bestY);
    }

    public static (double X, double Y) Clamp(double x, double y, double width, double height, HudRect bounds) {
        // Math.Max keeps max at or above min, because Math.Clamp throws when min exceeds max. A
        // window larger than the bounds is pinned to their left or top edge.
        double maxX = Math.Max(bounds.X, bounds.Right - width);
        double maxY = Math.Max(bounds.Y, bounds.Bottom - height);
        return (Math.Clamp(x, bounds.X, maxX), Math.Clamp(y, bounds.Y, maxY));
    }

    /// <summary>Overlap area summed over obstacles, plus a large penalty when the rect, widened by half the gap,
    /// covers the point.</summary>
    private static double Score(HudRect rect, double px, double py, double gap, IReadOnlyList<HudRect> obstacles) {
        double clearance = gap * 0.5;
        // The point counts as covered even when it lies up to half the gap outside the rect.
        double penalty = px >= rect.X - clearance
            && px <= rect.Right + clearance
            && py >= rect.Y - clearance
            && py <= rect.Bottom + clearance
                ? CoversPointPenalty
                : 0;
        for (int i = 0; i < obstacles.Count; i++) {
            penalty += OverlapArea(rect, obstacles[i]);
        }
        return penalty;
    }

    /// <summary>Distance in pixels from (px, py) to the nearest point of the rect (0 when inside it).</summary>
    private static double DistanceToRect(double px, double py, HudRect r) {
        // dx is 0 while px lies between X and Right, and likewise dy on the other axis.
        double dx = Math.Max(Math.Max(r.X - px, 0), px - r.Right);
        double dy = Math.Max(Math.Max(r.Y - py, 0), py - r.Bottom);
        return Math.Sqrt(dx * dx + (dy * dy));
    }

    /// <summary>
    /// Whether body content of <paramref name="content"/> px overflows the larger of <paramref name="room"/> and
    /// <paramref name="floor"/> px (with half a pixel of slack). On overflow the panel claims that larger height;
    /// otherwise, including non-finite content, it claims the content's own height.
    /// </summary>
    public static (bool Overflow, double ClaimedHeight) ScrollFit(double content, double room, double floor) {
        // Example: room 300, floor 120 and content 300.4 give no overflow, while content 301
        // overflows and claims 300.
        double claimedHeight = Math.Max(floor, room);
        return content > claimedHeight + ScrollFitSlack ? (true, claimedHeight) : (false, content);
    }

    /// <summary>Intersection area of the two rects, 0 for disjoint.</summary>
    public static double OverlapArea(HudRect a, HudRect b) {
        double width = Math.Min(a.Right, b.Right) - Math.Max(a.X, b.X);
        double height = Math.Min(a.Bottom, b.Bottom) - Math.Max(a.Y, b.Y);
        // Written with ! so a NaN width or height also yields 0.
        return !(width > 0) || !(height > 0) ? 0 : width * height;
    }

    private static bool Encloses(HudRect outer, HudRect inner) =>
        inner.X >= outer.X && inner.Y >= outer.Y &&
        inner.Right <= outer.Right && inner.Bottom <= outer.Bottom;

    /// <summary>
    /// Adjusts a sheet's edges against each control it only partly covers, over at most eight passes, until
    /// no control moves an edge any more.
    /// </summary>
    public static HudRect ClearPartialCover(
        HudRect sheet,
        IReadOnlyList<HudRect> controls,
        double gap,
        double minLeft,
        double maxRight,
        double minTop,
        double minWidth) {
        // One control's adjustment can push the sheet onto another, so passes repeat. The cap of
        // eight bounds controls that keep trading edges.
        for (int pass = 0; pass < 8; pass++) {
            bool moved = false;
            for (int i = 0; i < controls.Count; i++) {
                var c = controls[i];
                // Controls that don't touch the sheet, or lie wholly inside it, need no change.
                if (OverlapArea(sheet, c) <= 0 || Encloses(sheet, c)) continue;
                var settled = Settle(sheet, c, gap, minLeft, maxRight, minTop, minWidth);
                // Record struct equality compares all four fields, so an unchanged result doesn't
                // count as a move.
                if (settled == sheet) continue;
                sheet = settled;
                moved = true;
            }
            if (!moved) break;
        }
        return sheet;
    }

    private static HudRect Settle(HudRect s, HudRect c, double gap, double minLeft, double maxRight, double minTop, double minWidth) {
        // A control reaching above the sheet, but not above minTop, raises the sheet's top edge to it.
        // Otherwise the left and right edges each pick an outward or inward position.
        if (c.Y < s.Y && c.Y >= minTop) return s with { Y = c.Y, Height = s.Bottom - c.Y };
        // The right edge is weighed against the left as already adjusted, so both edges together
        // still respect minWidth.
        double left = s.X, right = s.Right;
        // Outward moves the left edge to the control's left so the sheet covers it, and inward
        // moves it gap pixels past the control's right.
        if (c.X < s.X) PickEdge(ref left, c.X, c.Right + gap, minLeft, right, minWidth, leftEdge: true);
        if (c.Right > s.Right) PickEdge(ref right, c.Right, c.X - gap, maxRight, left, minWidth, leftEdge: false);
        return new HudRect(left, s.Y, right - left, s.Height);
    }

    /// <summary>
    /// Outward is allowed only within the limit, and inward only if the width to the opposite edge
    /// stays at least minWidth. The nearer allowed choice wins, ties go outward, and with neither
    /// allowed the edge stays.
    /// </summary>
    private static void PickEdge(ref double edge, double outward, double inward, double limit, double opposite, double minWidth, bool leftEdge) {
        bool outwardOk = leftEdge ? outward >= limit : outward <= limit;
        bool inwardOk = (leftEdge ? opposite - inward : inward - opposite) >= minWidth;
        double outwardDx = Math.Abs(outward - edge);
        double inwardDx = Math.Abs(inward - edge);
        if (outwardOk && (!inwardOk || outwardDx <= inwardDx)) edge = outward;
        else if (inwardOk) edge = inward;
    }
}
