using GarleZa.Core.Maths;

namespace GarleZa.Core.Navigation.Manual;

internal static class BurnFigures
{
    internal const double NegligibleDeltaV = 0.1;

    public static void Burn(
        Vec2D from,
        Vec2D to,
        out Vec2D deltaV,
        out double magnitude,
        out double efficiency)
    {
        deltaV = to - from;
        magnitude = deltaV.Length;
        // Efficiency is the speed-magnitude change per unit of delta-v: 1 for a burn along the
        // velocity, 0 for a pure turn. Under 0.1 of delta-v it is taken as 1.
        efficiency = magnitude > NegligibleDeltaV
            ? Math.Abs(to.Length - from.Length) / magnitude
            : 1;
    }

    /// <summary>
    /// The speed change needed to enter an orbit of the given altitude around the body when
    /// arriving at its sphere of influence at the given relative speed.
    /// </summary>
    public static double InsertionDeltaV(double relativeSpeed, ManualBody body, double altitude)
    {
        double orbital = body.Radius + altitude;
        // Vis-viva from the sphere-of-influence edge down to the orbit radius, minus the circular
        // speed there. The Max keeps the square root defined.
        double at = Math.Sqrt(Math.Max(
            0,
            relativeSpeed * relativeSpeed +
            2 * body.Mu * (1 / orbital - 1 / body.SoiRadius)));
        return Math.Abs(at - Math.Sqrt(body.Mu / orbital));
    }

    /// <summary>
    /// The two burns' efficiencies averaged, weighted by their delta-v; a flyby counts only
    /// the start burn.
    /// </summary>
    public static double Efficiency(
        ManualTransferMode mode,
        double startDeltaV,
        double startEfficiency,
        double endDeltaV,
        double endEfficiency)
    {
        if (mode == ManualTransferMode.Flyby)
        {
            return startEfficiency;
        }

        double total = startDeltaV + endDeltaV;
        // A negligible total counts as fully efficient rather than dividing by near zero.
        return total > NegligibleDeltaV
            ? (startEfficiency * startDeltaV + endEfficiency * endDeltaV) / total
            : 1;
    }
}
