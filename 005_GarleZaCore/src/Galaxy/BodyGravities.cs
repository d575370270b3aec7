using System.Collections.Generic;

namespace GarleZa.Core.Galaxy;

/// One of a body's three gravity classes: below half of Earth's surface gravity, Earth-like
/// between that and one and a half times, and high above.
/// </summary>
public enum BodyGravity : byte
{
    /// <summary>
    /// Declaration order sets each Bit value and the lightest-to-heaviest order.
    /// </summary>
    Low,
    Earthlike,
    High,
}

/// The gravity vocabulary every planet and moon filter, label and description reads from,
/// and the boundaries that assign a body to a class.
/// </summary>
public static class BodyGravities
{
    /// Earth's standard surface gravity, metres per second squared.
    private const double EarthGravity = 9.80665;

    /// Below half a g.
    private const double LowMaximumG = 0.5;
    /// From there to here, Earth-like; above, high.
    private const double HighMinimumG = 1.5;

    /// The classes in filter order, lightest to heaviest.
    public static readonly IReadOnlyList<BodyGravity> All = [
        BodyGravity.Low, BodyGravity.Earthlike, BodyGravity.High];

    /// One class's bit in a filter's selection mask, by the enum's declaration order.
    public static int Bit(BodyGravity gravity) => 1 << (byte)gravity;

    /// The class a body's surface gravity falls into.
    public static BodyGravity Of(double surfaceGravity)
    {
        // Mars at 3.71 m/s² is 0.38 g (Low) and Earth is 1.0 (Earthlike). Exactly 1.5 g, about
        // 14.7 m/s², is already High.
        double g = surfaceGravity / EarthGravity;
        if (g < LowMaximumG)
            return BodyGravity.Low;
        if (g < HighMinimumG)
            return BodyGravity.Earthlike;
        return BodyGravity.High;
    }

    public static string Label(BodyGravity gravity) => gravity switch
    {
        BodyGravity.Low => Loc.T("Low"),
        BodyGravity.Earthlike => Loc.T("Earth-like"),
        _ => Loc.T("High"),
    };

    /// <summary>
    /// The descriptions repeat the 0.5 and 1.5 boundaries, so they must be changed together.
    /// </summary>
    public static string Description(BodyGravity gravity) => gravity switch
    {
        BodyGravity.Low => Loc.T("Under half of Earth's gravity: easy launches, loose air."),
        BodyGravity.Earthlike => Loc.T("Half to one and a half times Earth's gravity."),
        _ => Loc.T("Over one and a half times Earth's gravity."),
    };
}
