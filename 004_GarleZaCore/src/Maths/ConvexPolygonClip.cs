/*
 * Clips a polygon to the side where normal·p + offset is strictly positive, emitting kept vertices
 * plus a crossing point per edge that changes side.
 */
using System;

namespace GarleZa.Core.Maths;

public static class ConvexPolygonClip
{
    public static int HalfPlane(ReadOnlySpan<Vec2D> input, Span<Vec2D> output, Vec2D normal, double offset)
    {
        if (input.Length < 3)
            return 0;

        var count = 0;
        var previous = input[^1];
        var previousDistance = normal.Dot(previous) + offset;
        for (var i = 0; i < input.Length; i++)
        {
            var current = input[i];
            var distance = normal.Dot(current) + offset;
            var crosses = distance > 0 != previousDistance > 0;
            if (crosses)
                output[count++] = previous + (current - previous) * (previousDistance / (previousDistance - distance));

            if (distance > 0)
                output[count++] = current;

            previous = current;
            previousDistance = distance;
        }

        return count;
    }
}
