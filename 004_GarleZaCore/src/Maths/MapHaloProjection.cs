using System;

namespace GarleZa.Core.Maths;

/// <summary>
/// Where a halo's atmosphere shell meets the view, expressed as a screen rectangle and the texture
/// coordinates at its four corners. The rectangle is the quad's extent clipped to the view, and the
/// coordinates are worked out at the clipped corners, so the gradient is not stretched by the clip
/// fraction beside a planet half off screen.
/// </summary>
public readonly record struct MapHaloProjection(
    Vec2D Min, Vec2D Max, Vec2D UvMin, Vec2D UvRight, Vec2D UvMax, Vec2D UvBottom)
{
    /// <summary>
    /// <paramref name="inner"/> is how far inside the surface the shell still shows. A projection whose four
    /// corners all lie deeper than that — a view wholly inside the disc — is dropped.
    /// </summary>
    public static MapHaloProjection? Create(
        Vec2D bodyOrigin, double radius, double aspect, double bodyRotation,
        double reach, MapViewCamera camera, Vec2D viewport, double inner = 0)
    {
        // Despite its name, this holds the body radius in pixels.
        var metresPerPixel = radius / camera.MetresPerPixel;
        var spin = camera.Angle + bodyRotation;
        var cos = Math.Cos(spin);
        var sin = Math.Sin(spin);
        var center = camera.WorldToScreen(bodyOrigin, viewport);

        var half = metresPerPixel * (1 + reach);
        // Half-size of the bounding box of an ellipse with semi-axes half and half*aspect, turned
        // by spin.
        var extentX = half * Math.Sqrt(cos * cos + aspect * aspect * sin * sin);
        var extentY = half * Math.Sqrt(sin * sin + aspect * aspect * cos * cos);

        // Clip to the viewport. Nothing remains when the halo lies wholly off screen.
        var min = new Vec2D(Math.Max(0, center.X - extentX), Math.Max(0, center.Y - extentY));
        var max = new Vec2D(Math.Min(viewport.X, center.X + extentX), Math.Min(viewport.Y, center.Y + extentY));
        if (min.X >= max.X || min.Y >= max.Y)
            return null;

        // The viewport centre sits on the camera's focus, and each of the atmosphere shader's units is a body
        // radius: x maps through cos/metresPerPixel and y through -sin/(metresPerPixel*aspect).
        var focus = camera.Focus - bodyOrigin;
        var focusCos = Math.Cos(bodyRotation);
        var focusSin = Math.Sin(bodyRotation);
        var anchor = new Vec2D(
            (focus.X * focusCos + focus.Y * focusSin) / radius,
            (-focus.X * focusSin + focus.Y * focusCos) / (radius * aspect));
        // The change in shader coordinates per screen pixel along screen x (right) and screen y
        // (down).
        var right = new Vec2D(cos / metresPerPixel, -sin / (metresPerPixel * aspect));
        var down = new Vec2D(sin / metresPerPixel, cos / (metresPerPixel * aspect));

        // Offsets are measured from the viewport centre, because that is where the anchor sits.
        var uvMin = anchor + right * (min.X - viewport.X * 0.5) + down * (min.Y - viewport.Y * 0.5);
        var uvRight = uvMin + right * (max.X - min.X);
        var uvBottom = uvMin + down * (max.Y - min.Y);
        var uvMax = uvRight + down * (max.Y - min.Y);
        // A corner is deeper than inner when it lies within 1 − inner of the centre; inner 0.1
        // gives a squared bound of 0.81. The disc is convex, so all four corners inside means the
        // whole rectangle is inside.
        var threshold = (1 - inner) * (1 - inner);
        if (uvMin.LengthSquared < threshold && uvRight.LengthSquared < threshold
            && uvMax.LengthSquared < threshold && uvBottom.LengthSquared < threshold)
            return null;

        return new MapHaloProjection(min, max, uvMin, uvRight, uvMax, uvBottom);
    }

    /// <summary>
    /// The same rectangle and coordinates for a view given as a square of <paramref name="halfExtent"/>
    /// around the camera. Positions are measured from the camera.
    /// </summary>
    public static MapHaloProjection? AroundCamera(
        Vec2D cameraFromBody, double halfExtent, double radius, double aspect,
        double bodyRotation, double reach, double inner = 0)
    {
        var half = radius * (1 + reach);
        // Half-size of the bounding box of an ellipse with semi-axes half and half*aspect, turned
        // by bodyRotation.
        var rc = Math.Cos(bodyRotation);
        var rs = Math.Sin(bodyRotation);
        var extentX = half * Math.Sqrt(rc * rc + aspect * aspect * rs * rs);
        var extentY = half * Math.Sqrt(rs * rs + aspect * aspect * rc * rc);
        // The body's position as seen from the camera.
        var focus = new Vec2D(-cameraFromBody.X, -cameraFromBody.Y);
        var min = new Vec2D(Math.Max(-halfExtent, focus.X - extentX),
            Math.Max(-halfExtent, focus.Y - extentY));
        var max = new Vec2D(Math.Min(halfExtent, focus.X + extentX),
            Math.Min(halfExtent, focus.Y + extentY));
        if (min.X >= max.X || min.Y >= max.Y)
            return null;

        var bc = Math.Cos(bodyRotation);
        var bs = Math.Sin(bodyRotation);
        Vec2D Uv(double x, double y)
        {
            var rx = cameraFromBody.X + x;
            var ry = cameraFromBody.Y + y;
            // The same rotation and aspect scaling as the anchor in Create, here in metres with no
            // screen step.
            return new Vec2D((rx * bc + ry * bs) / radius, (-rx * bs + ry * bc) / (radius * aspect));
        }

        var uvMin = Uv(min.X, min.Y);
        var uvRight = Uv(max.X, min.Y);
        var uvMax = Uv(max.X, max.Y);
        var uvBottom = Uv(min.X, max.Y);
        var threshold = (1 - inner) * (1 - inner);
        if (uvMin.LengthSquared < threshold && uvRight.LengthSquared < threshold
            && uvMax.LengthSquared < threshold && uvBottom.LengthSquared < threshold)
            return null;

        return new MapHaloProjection(min, max, uvMin, uvRight, uvMax, uvBottom);
    }
}
