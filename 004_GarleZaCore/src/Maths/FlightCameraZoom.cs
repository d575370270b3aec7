namespace GarleZa.Core.Maths;

/// <summary>
/// Zoom limits of the flight camera (pixels per metre), and the split of an effective zoom into
/// camera zoom, world scale and root scale.
/// </summary>
public static class FlightCameraZoom
{
    /// <summary>
    /// Zoom-out ceiling used when framing (pixels per metre); also the default when no reach is known.
    /// </summary>
    public const double MinimumPxPerMetre = 1e-11;

    /// <summary>
    /// Deepest zoom-out a framing or the pilot may reach (pixels per metre).
    /// </summary>
    public const double DeepestPxPerMetre = 1e-14;

    /// <summary>
    /// Fraction of half the viewport's shorter side a framing gives to the target's reach.
    /// </summary>
    public const double BodyFrameFraction = 0.9;

    /// <summary>Smallest camera zoom.</summary>
    public const double CameraZoomFloor = 1.05e-05;

    /// <summary>Largest camera zoom.</summary>
    public const double MaximumCameraZoom = 5000.0;

    /// <summary>Smallest world scale; zoom past it moves into the root scale.</summary>
    public const double NodeScaleFloor = 1.05e-05;

    /// <summary>
    /// The zoom at which a reach fits the view, clamped between <see cref="DeepestPxPerMetre"/>
    /// and <see cref="MinimumPxPerMetre"/>; invalid input reads <see cref="MinimumPxPerMetre"/>.
    /// </summary>
    public static double MinimumToFrame(double reachMetres, double viewShortSidePx)
    {
        // The !(x > 0) form also sends NaN to the default.
        if (!(reachMetres > 0.0) || !double.IsFinite(reachMetres) || !(viewShortSidePx > 0.0) || !double.IsFinite(viewShortSidePx))
        {
            return MinimumPxPerMetre;
        }

        // A 1000 px short side and a 1e12 m reach give 1000·0.5·0.9/1e12 = 4.5e-10, clamped down
        // to 1e-11.
        return Math.Clamp(viewShortSidePx * 0.5 * BodyFrameFraction / reachMetres, DeepestPxPerMetre, MinimumPxPerMetre);
    }

    /// <summary>
    /// The pilot's own zoom floor: the framing ceiling (<see cref="MinimumToFrame"/>), lowered to
    /// the current zoom when the camera is already further out, never below
    /// <see cref="DeepestPxPerMetre"/>.
    /// </summary>
    public static double PilotMinimum(double reachMetres, double viewShortSidePx, double currentPxPerMetre)
    {
        double ceiling = MinimumToFrame(reachMetres, viewShortSidePx);
        // The negated test also sends a NaN current zoom to the ceiling.
        if (!(currentPxPerMetre < ceiling))
        {
            return ceiling;
        }

        // A pilot already zoomed past the framing ceiling may stay there instead of being pulled
        // back in.
        return Math.Max(currentPxPerMetre, DeepestPxPerMetre);
    }

    /// <summary>
    /// Splits an effective zoom into the camera zoom (clamped to its range), the world scale
    /// carrying the rest down to <see cref="NodeScaleFloor"/>, and the root scale carrying
    /// whatever lies past that.
    /// </summary>
    public static ZoomSplit Split(double effective)
    {
        // The three factors multiply back to the effective zoom. At 1e-12, camera is 1.05e-5 and
        // world 9.5e-8 falls under the floor, so world becomes 1.05e-5 and root ≈ 9.1e-3.
        double camera = Math.Clamp(effective, CameraZoomFloor, MaximumCameraZoom);
        double world = effective / camera;
        double root = 1.0;
        if (world < NodeScaleFloor)
        {
            root = world / NodeScaleFloor;
            world = NodeScaleFloor;
        }

        return new ZoomSplit(camera, world, root);
    }

    public readonly record struct ZoomSplit(double Camera, double World, double Root);

    /// <summary>
    /// Keeps a screen point fixed through a zoom change, mapped around screen center (<paramref name="rotation"/>
    /// in radians; pointer is screen pixels from the viewport top-left). Returns the new map offset.
    /// </summary>
    public static Vec2D OffsetAfterZoom(
        Vec2D currentOffset, Vec2D pointer, Vec2D viewportSize, double rotation, double oldZoom, double newZoom)
    {
        if (!double.IsFinite(rotation) || !double.IsFinite(oldZoom) || !double.IsFinite(newZoom) || oldZoom <= 0.0 || newZoom <= 0.0)
        {
            return currentOffset;
        }

        // Centred on the viewport, since the map rotates about the screen centre.
        Vec2D centered = pointer - viewportSize * 0.5;
        double cos = Math.Cos(rotation);
        double sin = Math.Sin(rotation);
        Vec2D mapCentered = centered.Rotated(cos, sin);
        // The map point under the pointer is offset + p/zoom; keeping it fixed gives this shift.
        // 100 px right, with zoom going from 1 to 2, moves the offset by 50 m.
        return currentOffset + mapCentered * (1.0 / oldZoom - 1.0 / newZoom);
    }
}
