using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.Core.Rocket.Blueprint;

/// <summary>
/// Turns a drag point on the piston-head plane into a mirror-axis line that is snapped to the part grid.
///
/// The result is expressed in the axis's own grid, which is what the variant stores and the renderer draws: the plane sits on exactly
/// one whole grid cell (0.2 m).
/// </summary>
public static class MirrorAxisLine
{
    /// <summary>One grid cell.</summary>
    private const double CellSizeMetres = 0.2;

    /// <summary>
    /// Where the mirror axis falls, in the axis's own grid cells.
    ///
    /// <paramref name="gridPose"/> is the pose that reads an axis's target coordinates (<see cref="PartPlacement.CentreMetres"/>) in the axis's own grid;
    /// for the tool head it is the pose of the tool's frame. An identity pose leaves the axis as it is.
    /// </summary>
    /// <param name="anchorYMetres">
    /// Where the plane is anchored to the arm, in the blueprint's own coordinates.
    /// </param>
    public static double OnGridCells(FramePose gridPose, double axisXCells, double anchorYMetres)
    {
        // An identity pose returns the cell value untouched, skipping the round trip through
        // metres.
        if (gridPose.IsIdentity) return axisXCells;
        double metresPerCell = CellSizeMetres;

        // Cells become metres at 0.2 m each before the pose is undone, and cells again after: 5
        // cells is 1.0 m going in.
        Vec2D onGrid = gridPose.ApplyInverse(new Vec2D(axisXCells * metresPerCell, anchorYMetres));
        return onGrid.X / metresPerCell;
    }

    /// <summary>
    /// A tool head's second-end anchor, for the flying-off part.
    ///
    /// Where the anchor sits is read from the parts on that frame, mapped through the frame's pose into the blueprint: the middle of the lowest and highest
    /// part centres. A frame with no known parts falls back to the pose's own offset.
    /// </summary>
    public static double AnchorYMetres(GridBlueprint blueprint, string frameId)
    {
        FramePose pose = blueprint.PoseOfFrame(frameId);
        // Both bounds stay at their infinities only while no part on the frame has resolved, which
        // is what the fallback below tests.
        double lowest = double.PositiveInfinity, highest = double.NegativeInfinity;
        for (int i = 0; i < blueprint.Parts.Count; i++)
        {
            GridPart part = blueprint.Parts[i];
            if (part.FrameId != frameId) continue;
            PartDef? def = PartCatalog.Resolve(part);
            if (def is null) continue;
            var (centreX, centreY) = PartPlacement.CentreMetres(def, part);
            Vec2D onBlueprint = pose.Apply(new Vec2D(centreX, centreY));
            if (onBlueprint.Y < lowest) lowest = onBlueprint.Y;
            if (onBlueprint.Y > highest) highest = onBlueprint.Y;
        }
        // Centres at 0.4 m and 1.2 m give 0.8 m; a single part gives its own centre.
        return lowest <= highest ? 0.5 * (lowest + highest) : pose.OffsetY;
    }
}
