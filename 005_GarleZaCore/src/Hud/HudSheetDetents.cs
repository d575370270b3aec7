using System;

namespace GarleZa.Core.Hud;

/// <summary>How far a bottom sheet rests: closed, working and tall detents, where a released drag
/// settles, and which page a horizontal swipe lands on.</summary>
public static class HudSheetDetents
{
    public const double Closed = 0;
    public const double Working = 0.38;
    public const double Tall = 0.7;
    public const double FlickSpeed = 0.9;

    /// <summary>Where a released sheet lands: a flick decides the direction it was thrown, a
    /// fraction under half the floor dismisses, otherwise the fraction held between the floor and
    /// the tallest a sheet may settle at.</summary>
    public static double Release(double fraction, double velocity, double minOpen)
    {
        // NaN closes before velocity is even looked at.
        if (double.IsNaN(fraction))
            return Closed;
        // Flicks are checked before the floor, so a thrown sheet ignores minOpen. A negative
        // velocity closes and a positive one opens tall.
        if (velocity <= -FlickSpeed)
            return Closed;
        if (velocity >= FlickSpeed)
            return Tall;
        minOpen = Math.Clamp(minOpen, Closed, Tall);
        // With minOpen 0.38, a fraction of 0.18 (under 0.19) closes, 0.25 rises to 0.38, and 0.9
        // settles at 0.7.
        if (fraction < minOpen * 0.5)
            return Closed;
        return Math.Clamp(fraction, minOpen, Tall);
    }

    /// <summary>Where a sheet rests: no taller than <paramref name="requested"/>, and no taller than
    /// its content stops growing at. Absent or nonsense <paramref name="natural"/> keeps the request,
    /// which is the open-and-measure pass where nothing has been built to measure yet.</summary>
    public static double Fit(double requested, double natural) =>
        double.IsNaN(natural) || natural <= 0 ? requested : Math.Min(requested, natural);

    /// <summary>A fraction held to the drag's range: nothing, or the tallest a sheet may settle at.
    /// NaN is taken as a closed sheet.</summary>
    public static double Clamp(double fraction) =>
        double.IsNaN(fraction) ? Closed : Math.Clamp(fraction, Closed, Tall);

    /// <summary>Which page a horizontal swipe lands on. A swipe shorter than the threshold stays
    /// on the current page; a longer one turns one page, clamped at the ends. -1 when there are
    /// no pages.</summary>
    public static int SwipePage(int current, int count, double dx, double threshold)
    {
        if (count <= 0)
            return -1;
        // The current index is clamped first, so a stale index past the end still lands on a real
        // page.
        current = Math.Clamp(current, 0, count - 1);
        if (Math.Abs(dx) < threshold)
            return current;
        // Negative dx (a swipe to the left) turns to the next page, matching
        // HudSheetSwipe.Direction.
        return Math.Clamp(current + (dx < 0 ? 1 : -1), 0, count - 1);
    }
}
