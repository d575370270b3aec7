namespace GarleZa.UI;

/// <summary>
/// Pure grab/lift anchor math for direct palette drags.
/// </summary>
internal static class BuilderPartDragAnchor
{
    /// <summary>
    /// The screen Y the drag preview <i>centre</i> flies to while held.
    ///
    /// Without lift (<paramref name="liftAbovePointer"/> false) the preview stays under the cursor, so the
    /// target is just <paramref name="pointerY"/>. With lift the preview's centre sits above the pointer
    /// by half its height plus a clearance, so the pointer never sits on top of the part being placed.
    /// </summary>
    public static double PaletteTargetY(
        double pointerY,
        bool liftAbovePointer,
        double previewHeightPixels,
        double clearancePixels)
    {
        // Without lift, height and clearance are ignored.
        if (!liftAbovePointer) return pointerY;
        // Screen Y grows downward, so subtracting lifts: pointer 400, height 60 and clearance 12
        // put the centre at 358, with the preview's bottom edge 12 px above the pointer.
        return pointerY - previewHeightPixels * 0.5 - clearancePixels;
    }

    /// <summary>
    /// The grid cell a dragged part's <strong>own</strong> cell (not the pointer's) should land on, given
    /// the pointer's cell and the grab offset (<paramref name="grabOffsetX"/>/<paramref name="grabOffsetY"/>).
    /// </summary>
    public static (long X, long Y) PlacedTargetCell(
        long pointerCellX, long pointerCellY, long grabOffsetX, long grabOffsetY)
        => (pointerCellX + grabOffsetX, pointerCellY + grabOffsetY);
}
