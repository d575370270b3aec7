using System;

namespace GarleZa.Core.Hud;

/// <summary>Interactive horizontal paging between two surfaces: the page under the finger
/// follows it, a committed swipe carries it off while the next one drops in from the swipe's
/// own side, and a released swipe settles back into place. The arithmetic stays pure, so it is
/// testable without the host's window manager.</summary>
public static class HudSheetSwipe
{
    /// <summary>Displacement factor past the last page in a direction.</summary>
    public const double EdgeResistance = 0.3;

    /// <summary>How far off its place, as a fraction of its width, an entering page starts.</summary>
    public const double EntryFraction = 0.4;

    /// <summary>How far off its place a carried page may rest and still count as home.</summary>
    public const double RestPx = 0.5;

    /// <summary>Which page a swipe of this displacement turns to: 1 is the next page, -1 the
    /// one before it, 0 none.</summary>
    public static int Direction(double dx) =>
        dx < 0 ? 1 : dx > 0 ? -1 : 0;

    /// <summary>The page under the finger in pixels: it keeps pace with the drag while a page
    /// lies that way, and resists at the ends.</summary>
    public static double Follow(double dx, bool canTurn) =>
        canTurn ? dx : dx * EdgeResistance;

    /// <summary>Which way a finished swipe turns the page: its direction and the threshold say
    /// by themselves, and a swipe short of it still turns on a flick in that same
    /// direction.</summary>
    public static int Commit(double dx, double velocity, double threshold, double flickSpeed, bool canTurn)
    {
        // No displacement never turns, and neither does a swipe with no page its way.
        var direction = Direction(dx);
        if (direction == 0 || !canTurn)
            return 0;
        if (Math.Abs(dx) >= threshold)
            return direction;
        // A flick rescues a short swipe only when it moves the same way. A flick back against the
        // drag cancels it.
        if (Direction(velocity) != direction || Math.Abs(velocity) < flickSpeed)
            return 0;
        return direction;
    }

    /// <summary>Where the next page is dropped: a fraction of its own width off to the side the
    /// swipe came from, so it slides in rather than arriving behind the page in front.</summary>
    public static double EntryOffset(double width, int direction) =>
        direction != 0 ? direction * width * EntryFraction : 0;

    /// <summary>One smoothing step of the release: the displacement decays exponentially, so the
    /// page glides into place rather than snapping. <paramref name="rate"/> is per second.</summary>
    public static double Ease(double offset, double delta, double rate)
    {
        // Exponential decay doesn't depend on how the time is split: two 0.5 s steps equal one 1 s
        // step. Rate 10 over 0.016 s scales by about 0.852, so 100 px becomes about 85.2. A
        // negative delta counts as zero, so the offset never grows.
        var eased = offset * Math.Exp(-rate * Math.Max(0, delta));
        // Below half a pixel the page is put home exactly, so the glide ends instead of decaying
        // forever.
        return Math.Abs(eased) < RestPx ? 0 : eased;
    }
}
