// Pure planet-impostor geometry, shared by the main impostor and its
// parallax far layer so their margins cannot drift apart. No Raylib (P-Core).
namespace GarleZa.Engine;

internal static class PlanetSurfaceGeometry
{
    // Slack in screen pixels so centre-distance rounding never reveals a raw edge.
    internal const double ViewGuardPixels = 64;

    internal static double ClosureDepth(
        double centreDistance, double visibleExtent, double bodyRadius, double cameraZoom)
    {
        const double depthViewports = 2.5, maxRadiusFraction = 0.75;
        // Any non-finite or non-positive input, or a body radius of 1 or less, yields depth 0,
        // which means no closure is drawn.
        if (!double.IsFinite(centreDistance) || centreDistance <= 0 ||
            !double.IsFinite(visibleExtent) || visibleExtent <= 0 ||
            !double.IsFinite(bodyRadius) || bodyRadius <= 1 ||
            !double.IsFinite(cameraZoom) || cameraZoom <= 0) return 0;
        // For example, visible extent 1000 at zoom 0.5 gives 2500 + 64 / 0.5 = 2628.
        var depth = visibleExtent * depthViewports + ViewGuardPixels / cameraZoom;
        // A depth that reaches the centre distance or three quarters of the body radius is dropped
        // to 0, so the inner edge never approaches the body centre.
        return depth >= centreDistance || depth >= bodyRadius * maxRadiusFraction ? 0 : depth;
    }

    internal readonly record struct Column(double Inner, double Outer);

    /// <summary>
    /// Inner is measured down from the lower of ground and camera radius and is floored at 1.
    /// </summary>
    internal static Column ColumnAt(double groundRadius, double cameraRadius, double depth) =>
        new(Math.Max(1, Math.Min(groundRadius, cameraRadius) - depth), groundRadius);

    internal static double AngularMargin(
        double cameraRadius, double visibleExtent, double cameraZoom) =>
        (visibleExtent * 0.5 + ViewGuardPixels / cameraZoom) / Math.Max(cameraRadius, 1);
}
