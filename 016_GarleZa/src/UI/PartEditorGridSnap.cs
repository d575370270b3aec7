using GarleZa.Core.Rocket.Parts;

namespace GarleZa.UI;

/// <summary>
/// Grid snapping for the part editor's coordinates and rects.
/// </summary>
public static class PartEditorGridSnap
{
    /// <summary>Snaps to the 20 cm cell when enabled, else leaves the value.</summary>
    public static double Coordinate(double value, bool enabled)
    {
        return Coordinate(value, enabled ? PartEditSnap.Cell : PartEditSnap.Free);
    }

    /// <summary>Snaps to the given step, or leaves the value when Free.</summary>
    public static double Coordinate(double value, double stepMetres)
    {
        return PartEditSnap.Snap(value, stepMetres);
    }

    /// <summary>Moves the rect by its centre, snapping the centre to the 20 cm cell when enabled.</summary>
    public static PartLocalRect MoveRectByCentre(PartLocalRect rect, double dx, double dy, bool enabled)
    {
        return MoveRectByCentre(rect, dx, dy, enabled ? PartEditSnap.Cell : PartEditSnap.Free);
    }

    /// <summary>Moves the rect by its centre, snapping the centre to the step; the size stays.</summary>
    public static PartLocalRect MoveRectByCentre(PartLocalRect rect, double dx, double dy, double stepMetres)
    {
        // The centre is snapped, not the corner, so a rect of off-grid size stays centred on a
        // grid line. A 0.3 m wide rect centred at 0.4 gets X = 0.25.
        var centreX = Coordinate(rect.X + rect.W * 0.5 + dx, stepMetres);
        var centreY = Coordinate(rect.Y + rect.H * 0.5 + dy, stepMetres);

        // Width and height never change on a move.
        return new PartLocalRect(centreX - rect.W * 0.5, centreY - rect.H * 0.5, rect.W, rect.H);
    }
}
