using Godot;
using System.Collections.Generic;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Parts;

#nullable enable

namespace GarleZa.UI;

/// <summary>
/// Helpers on <see cref="GridCanvas"/> that forward to its internal controller.
/// </summary>
internal static class GridCanvasExtensions
{
    /// <summary>The controller's dev-only minimum zoom.</summary>
    public static float DevMinZoom(this GridCanvas canvas)
        => canvas.Controller.DevMinZoom;

    /// <summary>Maps a cell position to the viewport, for dev probes.</summary>
    public static Vector2 DevCellToViewport(this GridCanvas canvas, Vector2 cell)
        => canvas.Controller.DevCellToViewport(cell);

    /// <summary>Dev probe: sets the canvas zoom.</summary>
    public static void DevSetZoom(this GridCanvas canvas, float zoom)
        => canvas.Controller.DevSetZoom(zoom);

    /// <summary>Dev probe: a warped resize without moving the view.</summary>
    public static void DevProbeWarpedResizeNoMove(this GridCanvas canvas)
        => canvas.Controller.DevProbeWarpedResizeNoMove();

    /// <summary>Dev bench: repaints the given number of times.</summary>
    public static void DevBenchRepaint(this GridCanvas canvas, int iterations)
        => canvas.Controller.DevBenchRepaint(iterations);

    /// <summary>Dev bench: the results of the last repaint bench.</summary>
    public static (
            double assembleMs, double drawMs, double total, double partNodes, double staleNodes)
        DevBenchResult(this GridCanvas canvas) => canvas.Controller.DevBenchResult();

    /// <summary>Snapshot framing: fits the blueprint to a fixed pixel size.</summary>
    public static void FrameBlueprintForSnapshot(
        this GridCanvas canvas, Vector2 pixelSize, float marginFraction)
        => canvas.Controller.FrameBlueprintForSnapshot(pixelSize, marginFraction);

    /// <summary>Snapshot framing with the editor's own blueprint margin.</summary>
    public static void FrameBlueprintForSnapshot(this GridCanvas canvas, Vector2 pixelSize)
        => canvas.Controller.FrameBlueprintForSnapshot(pixelSize);

    /// <summary>Requests framing the blueprint in view.</summary>
    public static void RequestFrameBlueprintInView(this GridCanvas canvas)
        => canvas.Controller.RequestFrameBlueprintInView();

    /// <summary>Requests keeping the selection in view.</summary>
    public static void RequestKeepSelectionInView(this GridCanvas canvas)
        => canvas.Controller.RequestKeepSelectionInView();

    /// <summary>Frames the blueprint without zooming in past the current zoom.</summary>
    public static void RequestFrameBlueprintAtMostCurrentZoom(this GridCanvas canvas)
        => canvas.Controller.RequestFrameBlueprintAtMostCurrentZoom();

    /// <summary>Requests framing the given parts in view.</summary>
    public static void RequestFramePartsInView(
        this GridCanvas canvas, IReadOnlySet<string> instanceIds)
        => canvas.Controller.RequestFramePartsInView(instanceIds);

    /// <summary>
    /// A palette drag has three steps: one of the Begin calls, UpdatePaletteDrag as the pointer
    /// moves, then EndPaletteDrag. Every position passed is global, not canvas-local.
    /// </summary>
    public static void BeginPalettePartDrag(this GridCanvas canvas, PartDef def, Vector2 globalPos)
        => canvas.Controller.BeginPalettePartDrag(def, globalPos);

    /// <summary>
    /// This is the decal version of the palette drag. The item is named by asset id instead of a
    /// part definition, and it shares the same Update and End calls.
    /// </summary>
    public static void BeginPaletteDecalDrag(
        this GridCanvas canvas, string assetId, Vector2 globalPos)
        => canvas.Controller.BeginPaletteDecalDrag(assetId, globalPos);

    /// <summary>
    /// Forwards each pointer move of a palette drag, in the same global space as the Begin and End
    /// calls.
    /// </summary>
    public static void UpdatePaletteDrag(this GridCanvas canvas, Vector2 globalPos)
        => canvas.Controller.UpdatePaletteDrag(globalPos);

    /// <summary>
    /// Ends the palette drag at a global position and passes the controller's result back
    /// unchanged.
    /// </summary>
    public static bool EndPaletteDrag(this GridCanvas canvas, Vector2 globalPos)
        => canvas.Controller.EndPaletteDrag(globalPos);

    /// <summary>The centre cell of the canvas, in cell coordinates.</summary>
    public static Vec2D CentreCell(this GridCanvas canvas) => canvas.Controller.CentreCell();

    /// <summary>Dev probe: a long press at a cell followed by a drag.</summary>
    public static void DevLongPressAtCell(
        this GridCanvas canvas, float cellX, float cellY, Vector2 dragDelta)
        => canvas.Controller.DevLongPressAtCell(cellX, cellY, dragDelta);
}
