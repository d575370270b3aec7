/*
 * Clips a line segment to the part lying strictly inside a circle and returns false for bad input,
 * a zero-length segment, a miss or a tangent. It projects the centre onto the segment's line, then
 * steps a half chord either side of that foot, clamped to the segment.
 */
using System;

namespace GarleZa.Core.Maths;

internal static class CircleSegmentClip
{
    internal static bool TryClip(Vec2D start, Vec2D end, Vec2D centre, double radius, out Vec2D clippedStart, out Vec2D clippedEnd)
    {
        clippedStart = clippedEnd = default;
        if (radius <= 0 || !double.IsFinite(radius) || !double.IsFinite(start.X) || !double.IsFinite(start.Y) ||
            !double.IsFinite(end.X) || !double.IsFinite(end.Y) || !double.IsFinite(centre.X) || !double.IsFinite(centre.Y))
        {
            return false;
        }

        var line = end - start;
        var length = line.Length;
        if (length <= 0 || !double.IsFinite(length))
            return false;

        var direction = line / length;
        var startOffset = start - centre;
        var parameter = -startOffset.Dot(direction);
        var closest = startOffset + direction * parameter;
        var distance = closest.Length;
        // The negated test also rejects NaN and a tangent line where distance equals radius.
        if (!(distance < radius))
            return false;

        // Product form of radius² minus distance²; radius 5, distance 3 gives half chord 4.
        var halfChord = Math.Sqrt((radius - distance) * (radius + distance));
        var firstParameter = Math.Max(0d, parameter - halfChord);
        var lastParameter = Math.Min(length, parameter + halfChord);
        if (!(lastParameter > firstParameter))
            return false;

        // Unclipped ends return the original points exactly instead of recomputed ones.
        clippedStart = firstParameter == 0d ? start : start + direction * firstParameter;
        clippedEnd = lastParameter == length ? end : start + direction * lastParameter;
        return true;
    }
}
