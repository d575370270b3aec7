namespace GarleZa.Core.Bodies;

using GarleZa.Core.Maths;

/// <summary>Clip lines for a sky quad: quantized into angle and offset buckets so the
/// renderer can cache them, and the quad clipped against one.</summary>
public static class SkyQuadClip
{
    /// <summary>The angle of one bucket, in radians.</summary>
    public const double AngleStepRadians = 0.02;
    /// <summary>The fraction of the half-size per offset bucket.</summary>
    public const double OffsetStepFraction = 0.02;
    /// <summary>Every corner is kept: the line clears the whole quad.</summary>
    public const long Unclipped = long.MaxValue;
    /// <summary>No corner is kept: the line cuts off the whole quad.</summary>
    public const long Empty = long.MinValue;

    /// <summary>Rounds one edge line to its bucket: the angle to the nearest step and the
    /// padded offset up to the next step.</summary>
    /// <returns>The snapped bucket: an angle index and an offset index, or the
    /// <see cref="Unclipped"/>/<see cref="Empty"/> sentinel with index 0.</returns>
    public static (int AngleIndex, long OffsetIndex) Quantize(double halfSize, double normalAngle, double offset)
    {
        // A NaN half-size fails too; both cases return the unclipped sentinel.
        if (!(halfSize > 0) || !double.IsFinite(normalAngle))
        {
            return (0, Unclipped);
        }

        // Angles aren't wrapped, so 0 and a full turn land in different buckets.
        int angleIndex = (int)Math.Round(normalAngle / AngleStepRadians);
        double snappedAngle = angleIndex * AngleStepRadians;
        // Pad the offset so the snapped line stays clear of the true one at the quad's
        // corners.
        double padded = offset + halfSize * Math.Sqrt(2) * (0.5 * OffsetStepFraction);
        // reach is the largest dot(corner, normal) for the snapped normal; an offset at or past it
        // keeps every corner.
        double reach = halfSize * (Math.Abs(Math.Cos(snappedAngle)) + Math.Abs(Math.Sin(snappedAngle)));
        if (!(padded < reach))
        {
            return (0, Unclipped);
        }

        double step = OffsetStepFraction * halfSize;
        // The ceiling moves the line outward: padded 7.3 with step 2 gives index 4, so offset 8.
        long offsetIndex = (long)Math.Ceiling(padded / step);
        // An offset at or below −reach keeps no more than a touching corner. The sentinels carry
        // angle index 0, so callers tell them apart by the offset index.
        return offsetIndex * step <= -reach ? (0, Empty) : (angleIndex, offsetIndex);
    }

    /// <summary>One bucket's line, as the shader evaluates it: a unit normal and the
    /// offset <c>dot(corner, normal)</c> must stay under.</summary>
    public static (double NormalX, double NormalY, double Offset) Line(double halfSize, int angleIndex, long offsetIndex)
    {
        double angle = angleIndex * AngleStepRadians;
        return (Math.Cos(angle), Math.Sin(angle), offsetIndex * OffsetStepFraction * halfSize);
    }

    /// <summary>Clips the quad's corners to the half-plane <c>dot(point, normal) &lt;= offset</c>,
    /// writing the polygon's vertices to <paramref name="output"/> in order; returns how many
    /// fill it, or 0 when fewer than three survive.</summary>
    public static unsafe int ClipSquare(double halfSize, double nx, double ny, double offset, Span<Vec2D> output)
    {
        // The corners run in a fixed winding, and the output keeps that order. output needs room
        // for five vertices: three kept corners and two crossings.
        Span<Vec2D> corners = stackalloc Vec2D[4] { new(-halfSize, -halfSize), new(halfSize, -halfSize), new(halfSize, halfSize), new(-halfSize, halfSize) };
        int count = 0;
        for (int index = 0; index < 4; index++)
        {
            Vec2D from = corners[index];
            Vec2D to = corners[(index + 1) & 3];
            double fromValue = from.X * nx + from.Y * ny - offset;
            double toValue = to.X * nx + to.Y * ny - offset;
            // A corner exactly on the line is kept; an edge leaving it toward the cut side then
            // adds a duplicate at blend 0.
            if (fromValue <= 0)
            {
                output[count++] = from;
            }

            // The signs differ, so the denominator is never zero and blend lies in 0..1.
            if (fromValue <= 0 != toValue <= 0)
            {
                double blend = fromValue / (fromValue - toValue);
                output[count++] = new Vec2D(from.X + (to.X - from.X) * blend, from.Y + (to.Y - from.Y) * blend);
            }
        }

        return count < 3 ? 0 : count;
    }
}
