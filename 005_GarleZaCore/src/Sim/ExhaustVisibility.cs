using GarleZa.Core.Maths;

namespace GarleZa.Core.Sim;

/// <summary>
/// Decides whether the world event stream needs to pay attention to a liquid exhaust plume well
/// enough to simulate it beyond the coarse far-field treatment (BACKLOG N5). Same contract as
/// <see cref="EffectVisibility"/> — a pure function of camera-relative geometry and zoom, so the
/// choice is identical in every world and therefore determinism-safe — with the plume's own line
/// weight taking the place of the seared-layer ribbon's max stroke radius, which is why it lives
/// beside rather than inside it. The render side keeps its own separate line-weight test.
/// </summary>
public static class ExhaustVisibility
{
    /// <summary>Below this, the plume is at or beneath the pixel-grid line weight — not worth event-stream cost.</summary>
    public const double MinimumExtentPixels = 0.5;

    /// <summary>Mirrors <see cref="EffectVisibility.ViewMargin"/> so both prevention sites share one visibility story.</summary>
    public const double ViewMargin = 1.25;

    /// <summary>
    /// Whether the plume's trailing edge is close enough to the camera and large enough in screen space for
    /// its events to count. <paramref name="cameraRelative"/> is the rocket hull's offset from the camera;
    /// <paramref name="extentMetres"/> is the plume length from <see cref="ExhaustField.Extent"/>.
    /// </summary>
    public static bool InUsefulView(Vec2D cameraRelative, double extentMetres, double hullRadius, double widthPixels, double heightPixels, double zoom)
    {
        // Fails on zero, negative or NaN zoom or extent, since !(x > 0) is true for NaN; this also
        // keeps the division by zoom below finite.
        if (!(zoom > 0) || !(extentMetres > 0))
        {
            return false;
        }

        // Metres times zoom gives on-screen pixels: a 0.4 m plume at zoom 1 is 0.4 px and is
        // dropped.
        if (extentMetres * zoom < MinimumExtentPixels)
        {
            return false;
        }

        // Half the screen diagonal in world metres: 1920x1080 at zoom 2 gives about 1101 px, so
        // about 551 m.
        double cameraRadius = 0.5 * Math.Sqrt((widthPixels * widthPixels) + (heightPixels * heightPixels)) / zoom;
        double reach = (cameraRadius * ViewMargin) + hullRadius + extentMetres;
        // Squared lengths avoid a root; an offset exactly at reach still counts as in view.
        return !(cameraRelative.LengthSquared > reach * reach);
    }
}
