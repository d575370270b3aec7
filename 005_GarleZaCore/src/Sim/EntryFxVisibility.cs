/*
 * Culls entry effects before drawing. A vessel is kept only if its hull or trail spans a few
 * pixels at the current zoom, and if the padded box around its head-to-tail segment overlaps the
 * screen rectangle.
 */
using System;
using GarleZa.Core.Maths;

namespace GarleZa.Core.Sim;

public static class EntryFxVisibility
{
    public const double MinimumHullRadiusPixels = .75;
    public const double MinimumTrailLengthPixels = 3;

    /// <summary>
    /// Zoom acts as pixels per world unit: a hull radius of 0.5 at zoom 2 covers 1 pixel, which
    /// passes the 0.75 limit.
    /// </summary>
    public static bool IsScreenSizeVisible(
        double hullRadius, double trailLength, double zoom) =>
        zoom > 0 && (hullRadius * zoom >=
            MinimumHullRadiusPixels || trailLength * zoom >= MinimumTrailLengthPixels);

    public static bool IntersectsView(
        Vec2D cameraRelative, Vec2D trailOffset, double hullRadius,
        double cameraAngle, double widthPixels, double heightPixels, double zoom)
    {
        if (!IsScreenSizeVisible(hullRadius, trailOffset.Length, zoom))
            return false;

        // Rotates the head and the trail end into screen axes by the camera angle. Screen
        // half-extents become world units through division by zoom, which the size test has
        // already required to be positive. The padding grows by 8% of the trail length.
        double screenCos = Math.Cos(cameraAngle);
        double screenSin = Math.Sin(cameraAngle);
        double headX = cameraRelative.X * screenCos +
            cameraRelative.Y * screenSin;
        double headY = -cameraRelative.X * screenSin +
            cameraRelative.Y * screenCos;
        double tailX = headX + trailOffset.X * screenCos +
            trailOffset.Y * screenSin;
        double tailY = headY - trailOffset.X * screenSin +
            trailOffset.Y * screenCos;
        double padding = hullRadius + trailOffset.Length * .08;
        double halfWidth = widthPixels * .5 / zoom;
        double halfHeight = heightPixels * .5 / zoom;
        return Math.Min(headX, tailX) - padding <= halfWidth &&
            Math.Max(headX, tailX) + padding >= -halfWidth &&
            Math.Min(headY, tailY) - padding <= halfHeight &&
            Math.Max(headY, tailY) + padding >= -halfHeight;
    }
}
