using Godot;
using GarleZa.Core.Sim;

namespace GarleZa.UI;

/// <summary>
/// Draws a single vessel marker onto a canvas item, so a picker can show exactly what the
/// map renders for a given icon and colour.
/// </summary>
public static class VesselMarkerGlyphPainter
{
    /// <summary>
    /// Shared batch used for each single-marker draw; it is flushed after every call.
    /// </summary>
    private static readonly VesselMarkerBatch Single = new();

    /// <summary>
    /// Draws one marker as filled geometry, optionally with an outline, into the canvas
    /// item of <paramref name="canvas"/>.
    /// </summary>
    public static void Draw(
        CanvasItem canvas,
        VesselMapIcon icon,
        Vector2 centre,
        Vector2 direction,
        float size,
        Color fill,
        bool outline,
        float strokeWidth)
    {
        // The marker goes into this control's own canvas item, so it draws in the button's local
        // coordinates.
        var rid = canvas.GetCanvasItem();
        // Add and Flush use the same canvas item back to back, so each call draws only its own
        // marker through the shared batch.
        Single.Add(rid, icon, centre, direction, size, fill, outline, strokeWidth);
        Single.Flush(rid);
    }
}
