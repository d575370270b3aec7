using System;

namespace GarleZa.Core.Maths;

/// <summary>
/// The view of the map: where it looks, how much space one screen pixel covers, and how it is turned.
/// Positions cross in world metres, angles in radians.
/// </summary>
public sealed class MapViewCamera
{
    public Vec2D Focus { get; private set; }

    /// <summary>
    /// The low half of the focus coordinates. See <see cref="PreciseVec2"/> for the cancellation this
    /// removes. Plain screen-space paths and already-relative paths may still use <see cref="Focus"/>.
    /// </summary>
    public Vec2D FocusLo { get; private set; }
    /// <summary>
    /// Hi and Lo together, for paths that must not lose the low half.
    /// </summary>
    public PreciseVec2 PreciseFocus => new(Focus, FocusLo);
    public double MetresPerPixel { get; private set; }
    public double Angle { get; private set; }

    public MapViewCamera(Vec2D? focus = null, double metresPerPixel = 100_000, double angle = 0)
    {
        Focus = focus ?? Vec2D.Zero;
        MetresPerPixel = metresPerPixel;
        Angle = angle;
    }

    public MapViewCamera(PreciseVec2 focus, double metresPerPixel, double angle)
        : this(focus.Hi, metresPerPixel, angle) => FocusLo = focus.Lo;

    /// <summary>
    /// Clears the low half, so a stale one cannot shift the new focus.
    /// </summary>
    public void SetFocus(Vec2D focus) { Focus = focus; FocusLo = Vec2D.Zero; }
    public void SetFocus(PreciseVec2 focus) { Focus = focus.Hi; FocusLo = focus.Lo; }
    public void SetAngle(double radians) => Angle = radians;

    public void SetMetresPerPixel(double value,
        double min = 1e-9, double max = 1e13)
        => MetresPerPixel = Math.Clamp(value, min, max);

    /// <summary>World position → local screen position in pixels, relative to the viewport centre.</summary>
    public Vec2D WorldToScreen(Vec2D world, Vec2D viewportSize)
        => RelativeToScreen(world - Focus - FocusLo, viewportSize);

    /// <summary>As above, resolved against the focus at full precision.</summary>
    public Vec2D WorldToScreen(PreciseVec2 world, Vec2D viewportSize)
        => RelativeToScreen(world.Minus(PreciseFocus), viewportSize);

    private Vec2D RelativeToScreen(Vec2D rel, Vec2D viewportSize)
    {
        // Despite its name, this holds pixels per metre.
        var metres = 1.0 / MetresPerPixel;
        var x = rel.X * metres;
        var y = rel.Y * metres;
        var cos = Math.Cos(Angle);
        var sin = Math.Sin(Angle);
        // Turns by Angle. ScreenOffset applies the inverse (transposed) turn.
        var sx = x * cos - y * sin;
        var sy = x * sin + y * cos;
        return new Vec2D(viewportSize.X * 0.5 + sx, viewportSize.Y * 0.5 + sy);
    }

    /// <summary>Local screen position in pixels → world position.</summary>
    public Vec2D ScreenToWorld(Vec2D screen, Vec2D viewportSize)
    {
        var focusPrecise = PreciseFocus;
        focusPrecise = focusPrecise.Add(ScreenOffset(screen, viewportSize));
        return focusPrecise.Value;
    }

    /// <summary>Screen position in pixels → world position, at full precision.</summary>
    public PreciseVec2 ScreenToWorldPrecise(Vec2D screen, Vec2D viewportSize)
        => PreciseFocus.Add(ScreenOffset(screen, viewportSize));

    /// <summary>Screen position in pixels → metres from the focus. Unlike <see cref="ScreenToWorld"/> this
    /// never adds the focus, so it keeps full precision for hit tests against geometry already expressed
    /// relative to the focus.</summary>
    public Vec2D ScreenOffset(Vec2D screen, Vec2D viewportSize)
    {
        var x = screen.X - viewportSize.X * 0.5;
        var y = screen.Y - viewportSize.Y * 0.5;
        var cos = Math.Cos(Angle);
        var sin = Math.Sin(Angle);
        // The inverse of the turn in RelativeToScreen, so the two round-trip.
        var rotatedX = x * cos + y * sin;
        var rotatedY = -x * sin + y * cos;
        return new Vec2D(rotatedX * MetresPerPixel, rotatedY * MetresPerPixel);
    }

    public bool CircleOutsideViewport(Vec2D centre, double radius, Vec2D viewportSize, double paddingPixels = 0)
    {
        var screenPos = WorldToScreen(centre, viewportSize);
        // Per-axis distance from the screen centre to the padded viewport, zero when inside. The
        // circle is outside only when the nearest point of the rectangle lies beyond its radius.
        var dx = Math.Max(0, Math.Abs(screenPos.X - viewportSize.X * 0.5) - viewportSize.X * 0.5 - paddingPixels);
        var dy = Math.Max(0, Math.Abs(screenPos.Y - viewportSize.Y * 0.5) - viewportSize.Y * 0.5 - paddingPixels);
        var radiusPixels = radius / MetresPerPixel;
        return dx * dx + dy * dy > radiusPixels * radiusPixels;
    }

    /// <summary>World direction → screen direction, for directions drawn without their origin.</summary>
    public Vec2D WorldDirToScreenDir(Vec2D worldDir)
    {
        var cos = Math.Cos(Angle); var sin = Math.Sin(Angle);
        return worldDir.Rotated(cos, sin);
    }

    /// <summary>Pans the camera by a screen-pixel delta, so the world follows the pointer.</summary>
    public void PanByScreenDelta(Vec2D delta)
    {
        var cos = Math.Cos(Angle);
        var sin = Math.Sin(Angle);
        // This is the negated ScreenOffset turn, so dragging right moves the focus left and the
        // world stays under the pointer.
        var worldDeltaX = -delta.X * cos - delta.Y * sin;
        var worldDeltaY = delta.X * sin - delta.Y * cos;
        var worldDelta = new Vec2D(worldDeltaX * MetresPerPixel, worldDeltaY * MetresPerPixel);
        // Added at full precision, so a small pan far from the origin is not rounded away.
        SetFocus(PreciseFocus.Add(worldDelta));
    }

    /// <summary>
    /// Zooms about a screen point, then shifts the focus so the point of the world that lay under
    /// <paramref name="screen"/> still does. <paramref name="baseMetresPerPixel"/> grounds the factor while
    /// a caller smooths the zoom.
    /// </summary>
    public void ZoomAt(Vec2D screen, Vec2D viewportSize, double factor,
        double? baseMetresPerPixel = null,
        double minMetresPerPixel = 1e-9,
        double maxMetresPerPixel = 1e13)
    {
        // Both samples are offsets from the focus, so the difference is taken without subtracting
        // large coordinates.
        var worldBefore = ScreenOffset(screen, viewportSize);
        // With a base, the factor applies to the base rather than the current scale, so repeated
        // calls during smoothing do not compound.
        SetMetresPerPixel((baseMetresPerPixel ?? MetresPerPixel) * factor, minMetresPerPixel, maxMetresPerPixel);
        var worldAfter = ScreenOffset(screen, viewportSize);
        // The shift uses the scale actually set after clamping, so the point under the cursor
        // holds even when the factor was cut short.
        SetFocus(PreciseFocus.Add(worldBefore - worldAfter));
    }
}
