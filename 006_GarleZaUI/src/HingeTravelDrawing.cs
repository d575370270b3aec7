/*
 * Paints one hinge's travel onto any CanvasItem, with angles measured in radians from the
 * reference arm's own angle. Limits are clamped to a half turn either way, and the span between
 * them picks one of three pictures: a whole ring, a wedge with an arc and two stops, or nothing.
 * The reference arm is always drawn. The target arm, dotted arc and arrowhead are added only for a
 * finite target. Pixel sizes go through AppTheme.S and are then multiplied by the caller's pixel
 * factor.
 */
using System;
using Godot;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;

#nullable enable

namespace GarleZa.UI;

/// <summary>
/// Draws a hinge's travel: a shaded wedge and arc between its limits with a stop bar at
/// each, the reference arm and, when a target is given, a dashed target arm with an arrow.
/// </summary>
internal static class HingeTravelDrawing
{
    public const float MinRadiusPixels = 36f;
    public const float CompactRadiusPixels = 22f;
    private const float WedgeAlpha = 0.08f;
    private const float RingAlpha = 0.45f;
    private const float TurnsToAlpha = 0.85f;
    private const float LineWidth = 1.5f;
    private const float StopBarPixels = 7f;
    private const float ArrowPixels = 6f;
    private const float DashPixels = 6f;
    private const float ArrowArcFraction = 0.6f;
    private const float ArrowSpreadRad = 0.5f;
    private const int ArcSegments = 48;
    private const float MinSpanRad = 0.001f;

    public static void Draw(CanvasItem canvas, Vector2 pivot, Vector2 reference, float radius,
        double min, double max, double turnsTo, float pixel, bool compact = false)
    {
        float referenceAngle = Mathf.Atan2(reference.Y, reference.X);
        float width = AppTheme.S(LineWidth) * pixel;
        // Infinite limits collapse to ±π, so an unbounded hinge (min = −∞, max = +∞) gets lower =
        // −π and upper = π, a span of 2π that takes the ring branch.
        float lower = (float)Math.Max(min, -Math.PI);
        float upper = (float)Math.Min(max, Math.PI);

        // A span of a full turn (less the minimum span) draws as a whole ring.
        if (upper - lower >= 6.2821856f)
        {
            canvas.DrawArc(pivot, radius, 0f, Mathf.Tau, ArcSegments,
                (Color)AppTheme.WithA(AppTheme.Success, RingAlpha), width, true);
            // At a full turn the upper and lower stops point the same way, so a single bar is
            // enough. It is skipped only when both limits are infinite.
            if (double.IsFinite(max) || double.IsFinite(min))
                DrawStop(canvas, pivot, referenceAngle + upper, radius, width, pixel);
        }
        else if (upper - lower > MinSpanRad)
        {
            // Compact mode drops just the shaded fill; the arc and the stops still draw.
            if (!compact)
            {
                // This is a triangle fan: the pivot plus ArcSegments + 1 points along the arc,
                // hence 50 entries for 48 segments.
                var wedge = new Vector2[ArcSegments + 2];
                wedge[0] = pivot;
                for (int i = 0; i <= ArcSegments; i++)
                {
                    float angle = referenceAngle + Mathf.Lerp(lower, upper, (float)i / ArcSegments);
                    wedge[i + 1] = pivot + Direction(angle) * radius;
                }

                canvas.DrawColoredPolygon(wedge, (Color)AppTheme.WithA(AppTheme.Success, WedgeAlpha));
            }

            canvas.DrawArc(pivot, radius, referenceAngle + lower, referenceAngle + upper, ArcSegments,
                (Color)AppTheme.WithA(AppTheme.Success, RingAlpha), width, true);
            DrawStop(canvas, pivot, referenceAngle + lower, radius, width, pixel);
            DrawStop(canvas, pivot, referenceAngle + upper, radius, width, pixel);
        }

        canvas.DrawLine(pivot, pivot + reference * radius, (Color)AppTheme.TextPrimary, width, true);
        // A NaN or infinite target means there is none, so drawing stops after the reference arm.
        if (!double.IsFinite(turnsTo))
            return;

        float turn = (float)turnsTo;
        var turnColour = (Color)AppTheme.WithA(AppTheme.Accent, TurnsToAlpha);
        canvas.DrawDashedLine(pivot, pivot + Direction(referenceAngle + turn) * radius, turnColour,
            width, AppTheme.S(DashPixels) * pixel, true, false);
        // A near-zero target gets its dashed arm but no arc or arrow, which would be too small to
        // read.
        if (Mathf.Abs(turn) <= MinSpanRad)
            return;

        // A dotted arc from the reference arm to the target, ending in an arrowhead.
        float arcRadius = radius * ArrowArcFraction;
        Vector2 previous = pivot + Direction(referenceAngle) * arcRadius;
        for (int i = 1; i <= ArcSegments; i++)
        {
            Vector2 next = pivot + Direction(referenceAngle + turn * i / ArcSegments) * arcRadius;
            // Only odd segments are stroked, so 24 of the 48 show and the arc reads as dotted.
            if ((i & 1) == 1)
                canvas.DrawLine(previous, next, turnColour, width, true);
            previous = next;
        }

        Vector2 tip = previous;
        // Adding a signed quarter turn to the end angle gives the tangent in the direction of
        // travel. Both barbs are drawn back from the tip at ±0.5 rad around it.
        Vector2 tangent = Direction(referenceAngle + turn + Mathf.Sign(turn) * Mathf.Pi * 0.5f);
        float arrowLength = AppTheme.S(ArrowPixels) * pixel;
        canvas.DrawLine(tip, tip - tangent.Rotated(ArrowSpreadRad) * arrowLength, turnColour, width, true);
        canvas.DrawLine(tip, tip - tangent.Rotated(-ArrowSpreadRad) * arrowLength, turnColour, width, true);
    }

    private static void DrawStop(CanvasItem canvas, Vector2 pivot, float angle, float radius, float width, float pixel)
    {
        Vector2 direction = Direction(angle);
        Vector2 end = pivot + direction * radius;
        // Orthogonal is perpendicular to the stop arm, so the bar spans twice StopBarPixels across
        // its outer end.
        Vector2 bar = direction.Orthogonal() * AppTheme.S(StopBarPixels) * pixel;
        Color stopColour = (Color)AppTheme.Warning;
        canvas.DrawLine(pivot, end, stopColour, width, true);
        canvas.DrawLine(end - bar, end + bar, stopColour, width, true);
    }

    private static Vector2 Direction(float angle)
        => new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));

    /// <summary>The screen direction the hinge's top face points to.</summary>
    public static Vector2 TopDirection(GridPart hinge)
        => PartOrientation.WorldDirOfLocalFace(hinge.Rotation, hinge.Mirrored, 0) switch
        {
            1 => Vector2.Right,
            2 => Vector2.Down,
            3 => Vector2.Left,
            _ => Vector2.Up,
        };
}
