using System;

namespace GarleZa.Core.Hud;

/// <summary>
/// Snaps canvas (logical) coordinates onto the device-pixel lattice, given the number of physical
/// pixels per logical unit.
/// </summary>
public static class PixelSnap
{
    /// <summary>
    /// Tolerance, in device pixels, that keeps a coordinate already on the grid from being pushed
    /// to the next boundary by rounding error.
    /// </summary>
    public const float Epsilon = 0.001f;

    /// <summary>Rounds a canvas coordinate to the nearest device-pixel boundary.</summary>
    public static float Nearest(float canvas, float physicalPerLogical)
        => MathF.Round(canvas * physicalPerLogical) / physicalPerLogical;

    /// <summary>Rounds a canvas coordinate up to the next device-pixel boundary.</summary>
    public static float Up(float canvas, float physicalPerLogical)
        => MathF.Ceiling(canvas * physicalPerLogical - Epsilon) / physicalPerLogical;

    /// <summary>Rounds a canvas coordinate down to the previous device-pixel boundary.</summary>
    public static float Down(float canvas, float physicalPerLogical)
        => MathF.Floor(canvas * physicalPerLogical + Epsilon) / physicalPerLogical;

    /// <summary>
    /// Fits the edges <b>inside</b> a canvas extent: the start rounds up and the end rounds down.
    /// If that leaves less than half a device pixel, both edges round to the nearest boundary
    /// instead.
    /// </summary>
    /// <returns>A begin->end slot for <c>DrawLine</c> (start <c>&lt;=</c> end).</returns>
    public static (float SnapStart, float SnapEnd) Inside(
        float start, float end, float physicalPerLogical)
    {
        // Up and Down include the epsilon, so an edge already on the grid stays put. For example,
        // 15.0004 device pixels rounds to 15, not 16.
        float snappedStart = Up(start, physicalPerLogical);
        float snappedEnd = Down(end, physicalPerLogical);
        // This is half a device pixel in canvas units. For example, at 2 physical pixels per unit
        // it is 0.25.
        float deviceSpan = 0.5f / physicalPerLogical;
        if (snappedEnd - snappedStart >= deviceSpan)
        {
            return (snappedStart, snappedEnd);
        }

        // Too narrow to snap inward: round both edges to the nearest boundary, end never before start.
        snappedStart = Nearest(start, physicalPerLogical);
        // Max keeps the end from falling before the start after separate rounding.
        return (snappedStart, MathF.Max(snappedStart, Nearest(end, physicalPerLogical)));
    }
}
