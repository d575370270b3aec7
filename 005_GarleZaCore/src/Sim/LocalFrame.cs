/*
 * Defines a floating origin for coordinates too large for plain doubles. Below WorldRadiusMeters
 * the origin is zero and positions pass straight through. Beyond it, the origin snaps to a
 * multiple of CellMeters, and positions are taken as offsets from the high-precision position.
 */
using GarleZa.Core.Maths;

namespace GarleZa.Core.Sim;

internal readonly struct LocalFrame
{
    internal const double WorldRadiusMeters = 1099511627776.0;
    internal const double CellMeters = 4294967296.0;
    internal readonly Vec2D Origin;

    private LocalFrame(Vec2D origin) => Origin = origin;

    internal static LocalFrame World => default;
    /// <summary>
    /// If both axes snap to zero, the frame is World. A coordinate past the radius snaps to a
    /// nonzero multiple, because WorldRadiusMeters exceeds half a cell.
    /// </summary>
    internal bool IsWorld => Origin.X == 0.0 && Origin.Y == 0.0;

    internal static LocalFrame Around(VesselState state) => Around(state.PrecisePosition.Hi);
    internal static LocalFrame Around(PreciseVec2 position) => Around(position.Hi);
    internal static LocalFrame Around(Vec2D position)
    {
        return new LocalFrame(new Vec2D(Snap(position.X), Snap(position.Y)));
    }

    internal Vec2D Position(VesselState state)
    {
        return IsWorld ? state.Position : state.PrecisePosition.Minus(PreciseVec2.From(Origin));
    }

    internal Vec2D Position(PreciseVec2 position)
    {
        return IsWorld ? position.Value : position.Minus(PreciseVec2.From(Origin));
    }

    internal void Place(VesselState state, Vec2D local)
    {
        if (IsWorld) state.Position = local;
        else state.PrecisePosition = PreciseVec2.From(Origin).Add(local);
    }

    internal PreciseVec2 ToPrecise(Vec2D local)
    {
        return IsWorld ? PreciseVec2.From(local) : PreciseVec2.From(Origin).Add(local);
    }

    internal Vec2D ToWorld(Vec2D local) => IsWorld ? local : Origin + local;
    internal Vec2D ToLocal(Vec2D world) => IsWorld ? world : world - Origin;

    /// <summary>
    /// Returns 0 in the World frame. Otherwise it returns twice the gap between adjacent doubles at
    /// the X magnitude, which is the rounding slack for sweeps along X.
    /// </summary>
    internal static double SweepSlack(VesselState state)
    {
        Vec2D hi = state.PrecisePosition.Hi;
        if (Snap(hi.X) == 0.0 && Snap(hi.Y) == 0.0) return 0.0;
        double magnitude = Math.Abs(hi.X);
        return 2.0 * (Math.BitIncrement(magnitude) - magnitude);
    }
    internal static double SweepSlackY(VesselState state)
    {
        Vec2D hi = state.PrecisePosition.Hi;
        if (Snap(hi.X) == 0.0 && Snap(hi.Y) == 0.0) return 0.0;
        double magnitude = Math.Abs(hi.Y);
        return 2.0 * (Math.BitIncrement(magnitude) - magnitude);
    }

    /// <summary>
    /// For example, x = 1.2e12 gives 1.2e12 / CellMeters ≈ 279.4, which rounds to 279, giving an
    /// origin of 1,198,295,875,584. The local offset is then 1,704,124,416 m.
    /// </summary>
    private static double Snap(double coordinate)
    {
        if (!double.IsFinite(coordinate) || Math.Abs(coordinate) < WorldRadiusMeters) return 0.0;
        return Math.Round(coordinate / CellMeters) * CellMeters;
    }
}
