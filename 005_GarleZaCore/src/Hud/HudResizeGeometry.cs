using System;

namespace GarleZa.Core.Hud;

/// <summary>Resize arithmetic only: drag, fit, clamp. Snapping it to other boxes and choosing the
/// measured minimum ride on top, in <see cref="HudSnap"/> and the hosts.</summary>
public static class HudResizeGeometry
{
    /// <summary>
    /// Each grabbed edge moves by the drag and the others stay put. Nothing is floored here; Fit
    /// applies the minimums and the room.
    /// </summary>
    public static HudRect Drag(HudRect start, double dx, double dy, HudResizeEdges edges)
    {
        var left = start.X + (edges.HasFlag(HudResizeEdges.Left) ? dx : 0);
        var right = start.Right + (edges.HasFlag(HudResizeEdges.Right) ? dx : 0);
        var top = start.Y + (edges.HasFlag(HudResizeEdges.Top) ? dy : 0);
        var bottom = start.Bottom + (edges.HasFlag(HudResizeEdges.Bottom) ? dy : 0);
        return new HudRect(left, top, right - left, bottom - top);
    }

    /// <summary>A resize, fitted to the room left between the box's anchored edges. A held edge
    /// stays; only the grabbed directions give, each held between its minimum and its room. On an
    /// axis grabbed on neither side the box stays centred. A fixed <paramref name="squareChrome"/>
    /// keeps the height at the width plus that chrome: the side whose wanted change is larger
    /// decides, and the cap is whichever side has less room to spare.</summary>
    public static HudRect Fit(HudRect start, HudRect wanted, HudResizeEdges edges, HudRect room,
        double minWidth, double minHeight, double? squareChrome = null)
    {
        var grabLeft = edges.HasFlag(HudResizeEdges.Left);
        var grabRight = edges.HasFlag(HudResizeEdges.Right);
        var grabTop = edges.HasFlag(HudResizeEdges.Top);
        var grabBottom = edges.HasFlag(HudResizeEdges.Bottom);

        // Room runs from the held edge to the room's far side. On an axis grabbed on neither side
        // it is twice the centre's distance to the nearer side, so the centred box stays inside: a
        // centre at 100 in a room from 0 to 150 gives 2 × 50 = 100.
        var roomWidth = grabLeft ? start.Right - room.X
            : grabRight ? room.Right - start.X
            : 2 * Math.Min(start.CenterX - room.X, room.Right - start.CenterX);
        var roomHeight = grabTop ? start.Bottom - room.Y
            : grabBottom ? room.Bottom - start.Y
            : 2 * Math.Min(start.CenterY - room.Y, room.Bottom - start.CenterY);

        // A box already reaching past the room would give negative room, so it is floored at zero
        // before it caps the clamp.
        roomWidth = Math.Max(0, roomWidth);
        roomHeight = Math.Max(0, roomHeight);

        var width = grabLeft || grabRight ? Clamp(wanted.Width, minWidth, roomWidth) : start.Width;
        var height = grabTop || grabBottom ? Clamp(wanted.Height, minHeight, roomHeight) : start.Height;

        if (squareChrome is { } chrome)
        {
            var grabHorizontal = grabLeft || grabRight;
            var grabVertical = grabTop || grabBottom;
            var horizontal = grabHorizontal && (!grabVertical
                || Math.Abs(wanted.Width - start.Width) >= Math.Abs(wanted.Height - start.Height));
            var side = horizontal ? wanted.Width : wanted.Height - chrome;
            // The square side is held by both axes, net of the chrome. With chrome 20 and room 300
            // × 200, the width is capped at 180 and the height comes to 200.
            width = Clamp(side, Math.Max(minWidth, minHeight - chrome), Math.Min(roomWidth, roomHeight - chrome));
            height = width + chrome;
        }

        var left = grabLeft ? start.Right - width
            : grabRight ? start.X
            : start.CenterX - width * 0.5;
        var top = grabTop ? start.Bottom - height
            : grabBottom ? start.Y
            : start.CenterY - height * 0.5;
        return new HudRect(left, top, width, height);
    }

    private static double Clamp(double value, double min, double max)
    {
        // Where the minimum exceeds the room, the room wins.
        max = Math.Max(0, max);
        return Math.Clamp(value, Math.Min(min, max), max);
    }
}
