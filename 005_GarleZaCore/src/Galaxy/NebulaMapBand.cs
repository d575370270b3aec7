using System;
using System.Linq;
using GarleZa.Core.Maths;

namespace GarleZa.Core.Galaxy;

/// <summary>
/// The rules behind the nebula layer: how strongly each cloud shows at a zoom,
/// whether its label shows, how its dust thins and what texture size it is
/// drawn at. The renderer realises these numbers; this only says what they are.
/// </summary>
public static class NebulaMapBand
{
    /// <summary>Where a cloud starts to show, in pixels of radius.</summary>
    public const double FadeInStartPixels = 2.5;

    /// <summary>Full strength at 9 pixels.</summary>
    public const double FadeInEndPixels = 9.0;

    /// <summary>Where a cloud starts to fade out, in view diagonals of radius.</summary>
    public const double FadeOutStartViews = 1.2;

    /// <summary>Gone.</summary>
    public const double FadeOutEndViews = 4.0;

    /// <summary>The floor for a glow cloud while the view is inside it.</summary>
    public const float InsideGlowAlpha = 1f;

    /// <summary>The floor for a dark cloud while the view is inside it.</summary>
    public const float InsideDustAlpha = 0.35f;

    /// <summary>The floor for a glow cloud's label wash.</summary>
    public const float InsideReadableAlpha = 0.6f;

    /// <summary>Inside the wash fully up to one radius.</summary>
    public const double WashFullRadii = 1.0;

    /// <summary>One and a quarter radii - no wash beyond.</summary>
    public const double WashGoneRadii = 1.25;

    /// <summary>Above this many light-years a screen pixel the galaxy disc fades out.</summary>
    public const double GalaxyFadeStartLightYearsPerPixel = 16;

    /// <summary>Where the galaxy disc itself is gone.</summary>
    public const double GalaxyFadeEndLightYearsPerPixel = 48;

    /// <summary>A cloud's name starts to read at this many pixels of radius.</summary>
    public const double LabelFadeInStartPixels = 4;

    /// <summary>A cloud's name reads fully once it is this many pixels of radius.</summary>
    public const double LabelMinimumPixels = 8;

    /// <summary>Label starts to fade out at this many view diagonals of radius.</summary>
    public const double LabelFadeOutStartViews = 0.45;

    /// <summary>Label gone.</summary>
    public const double LabelMaximumViews = 0.6;

    /// <summary>The cloud's own alpha at which its label starts to show.</summary>
    public const float LabelFadeInStartAlpha = 0.25f;

    /// <summary>The cloud's own alpha at which its label shows fully.</summary>
    public const float LabelMinimumAlpha = 0.6f;

    /// <summary>Dark nebulae start to thin at this many view diagonals of radius.</summary>
    public const double DustThinStartViews = 0.35;

    /// <summary>At this many view diagonals the dust's opacity reaches its floor.</summary>
    public const double DustThinEndViews = 1.2;

    /// <summary>The dust's opacity at its floor.</summary>
    public const float DustThinnedOpacity = 0.6f;

    /// <summary>How far out the backdrop clouds' reach is felt, in the cloud's own radii.</summary>
    public const double BackdropReachRadii = 2.6;

    /// <summary>Where a backdrop cloud starts to show, in pixels of radius.</summary>
    public const double BackdropFadeStartPixels = 40.0;

    /// <summary>Full.</summary>
    public const double BackdropFadeEndPixels = 90.0;

    /// <summary>How far inside the visible area a backdrop cloud's name may still read, in pixels.</summary>
    public const double LabelInsidePixels = 50.0;

    /// <summary>The smallest texture size a cloud is drawn at on the map (pixels across).</summary>
    public const int QuickSpriteSize = 128;

    /// <summary>The first-pass texture size.</summary>
    public const int FirstPassSpriteSize = 32;

    /// <summary>The largest texture any kind is drawn at on the map.</summary>
    public const int MaximumSpriteSize = 1024;

    /// <summary>The largest texture a compact shape (globule, ring, nested) is drawn at.</summary>
    public const int CompactSpriteSize = 256;

    /// <summary>The number of label tiers.</summary>
    public const int LabelTiers = 3;

    /// <summary>A bow shock's arc fades in from this many pixels of standoff.</summary>
    public const double BowFadeStartStandoffPixels = 8.0;

    /// <summary>Full by this much standoff.</summary>
    public const double BowFadeEndStandoffPixels = 20.0;

    /// <summary>A backdrop cloud starts to fade out at this many view diagonals of radius.</summary>
    public const double BackdropDeepStartViews = 2.0;

    /// <summary>Gone by this many view diagonals of radius.</summary>
    public const double BackdropDeepEndViews = 5.0;

    public static NebulaDef[] GlowLayer => Layers.Value.Glow;
    public static NebulaDef[] DustLayer => Layers.Value.Dust;

    private sealed record LayerSet(NebulaDef[] Glow, NebulaDef[] Dust);

    private static readonly DeepSkyDerived<LayerSet> Layers = new(BuildLayers);

    private static LayerSet BuildLayers(DeepSkyCatalog deep)
    {
        var nebulae = deep.Nebulae;
        // Dark clouds go to the dust layer, all others to glow. Each layer is ordered largest
        // radius first, and ties keep catalogue order.
        return new LayerSet(
            nebulae.Where(n => !DrawsOverStars(n)).OrderByDescending(n => n.RadiusLightYears).ToArray(),
            nebulae.Where(DrawsOverStars).OrderByDescending(n => n.RadiusLightYears).ToArray());
    }

    /// <summary>
    /// A dark nebula is drawn over the stars, not under them. Everything else
    /// is a glow and draws behind.
    /// </summary>
    public static bool DrawsOverStars(NebulaDef nebula) => nebula.Kind == NebulaKind.Dark;

    /// <summary>
    /// How strongly the map shows a cloud: faded in by its size on screen,
    /// faded out once it is much larger than the view (unless the view is
    /// inside it, where the given floor holds), and faded with the galaxy at
    /// interstellar scales.
    /// </summary>
    public static float Alpha(
        double radiusPixels, double lightYearsPerPixel, double viewDiagonalPixels,
        double pixelScale, float inside = 0)
    {
        // A non-positive scale or radius has nothing to draw.
        if (lightYearsPerPixel <= 0 || radiusPixels <= 0) return 0;
        // Rises from 2.5 to 9 pixels of radius, scaled by pixelScale. A cloud below the start
        // returns zero before the other factors are worked out.
        var distance = GalacticMapScale.SmoothBand(radiusPixels,
            FadeInStartPixels * pixelScale, FadeInEndPixels * pixelScale);
        if (distance <= 0) return 0;

        // The inside floor overrides the outgrow fade. A glow cloud several view diagonals across
        // keeps full strength while the view is inside it, and a dark one keeps 0.35.
        var floor = Math.Max(1 - GalacticMapScale.SmoothBand(radiusPixels,
            viewDiagonalPixels * FadeOutStartViews, viewDiagonalPixels * FadeOutEndViews),
            Math.Clamp(inside, 0f, 1f));
        // Fades the cloud with the galaxy disc between 16 and 48 light-years a pixel, whatever the
        // inside floor.
        var within = 1 - GalacticMapScale.SmoothBand(lightYearsPerPixel,
            GalaxyFadeStartLightYearsPerPixel, GalaxyFadeEndLightYearsPerPixel);
        return distance * floor * within * GalacticMapScale.InterstellarAlpha(lightYearsPerPixel);
    }

    /// <summary>
    /// How strongly a cloud's name reads: gated by its size on screen, faded
    /// out once the cloud outgrows the view, and riding the cloud's own alpha.
    /// </summary>
    public static float LabelAlpha(double radiusPixels, float alpha, double viewDiagonalPixels, double pixelScale)
    {
        // Any non-positive input gives no label, so the later steps never see a zero view.
        if (radiusPixels <= 0 || viewDiagonalPixels <= 0 || alpha <= 0) return 0;
        var size = GalacticMapScale.SmoothBand(radiusPixels,
            LabelFadeInStartPixels * pixelScale, LabelMinimumPixels * pixelScale);
        // With a 1000-pixel view diagonal, the name fades out as the radius goes from 450 to 600
        // pixels.
        var width = 1 - GalacticMapScale.SmoothBand(radiusPixels,
            viewDiagonalPixels * LabelFadeOutStartViews, viewDiagonalPixels * LabelMaximumViews);
        // The cloud's alpha is used twice, as a gate between 0.25 and 0.6 and as a factor. A cloud
        // at alpha 0.2 gets no label at all.
        var share = GalacticMapScale.SmoothBand(alpha, LabelFadeInStartAlpha, LabelMinimumAlpha);
        return alpha * size * width * share;
    }

    /// <summary>Which label tier a cloud uses, derived from its kind.</summary>
    public static int LabelTier(NebulaDef nebula) => nebula.Kind switch
    {
        NebulaKind.Dark => 1,
        NebulaKind.BowShock or NebulaKind.Superbubble => 2,
        _ => 0,
    };

    /// <summary>
    /// The texture width a cloud is drawn at on the map: doubled from the
    /// quick size until it covers the sprite, capped lower for compact shapes.
    /// </summary>
    public static int SpriteSize(NebulaDef nebula, double spriteRadiusPixels)
    {
        // Globules, rings and nested shapes stop at 256. Every other shape may reach 1024.
        var ceiling = nebula.Look.Shape is NebulaShape.Globule or NebulaShape.Ring or NebulaShape.Nested
            ? CompactSpriteSize
            : MaximumSpriteSize;
        var size = QuickSpriteSize;
        while (size < ceiling && size < spriteRadiusPixels * 2) size *= 2;
        return size;
    }

    /// <summary>
    /// How far along its fade a bow shock's arc is at this zoom, by its standoff
    /// on screen. Every other kind answers 1.
    /// </summary>
    public static float CloseUpAlpha(NebulaDef nebula, double lightYearsPerPixel, double pixelScale)
    {
        // A non-bow-shock, or a non-positive scale, answers fully faded in.
        if (nebula.Kind != NebulaKind.BowShock || lightYearsPerPixel <= 0) return 1;
        // Example: a standoff of 0.5 light-years at 0.05 light-years a pixel is 10 pixels, between
        // the 8 and 20 pixel bounds.
        var standoffPixels = nebula.StandoffLightYears / lightYearsPerPixel;
        return GalacticMapScale.SmoothBand(standoffPixels,
            BowFadeStartStandoffPixels * pixelScale, BowFadeEndStandoffPixels * pixelScale);
    }

    /// <summary>How far along its fade a backdrop cloud is at this screen size.</summary>
    public static float BackdropAlpha(double radiusPixels, double pixelScale)
        => GalacticMapScale.SmoothBand(radiusPixels,
            BackdropFadeStartPixels * pixelScale, BackdropFadeEndPixels * pixelScale);

    /// <summary>
    /// A backdrop cloud's alpha, also faded out once it is several view
    /// diagonals across.
    /// </summary>
    public static float BackdropAlpha(double radiusPixels, double pixelScale, double viewDiagonalPixels)
        => BackdropAlpha(radiusPixels, pixelScale)
           * (1 - GalacticMapScale.SmoothBand(radiusPixels,
                 viewDiagonalPixels * BackdropDeepStartViews, viewDiagonalPixels * BackdropDeepEndViews));

    /// <summary>Does this cloud hide a system's halos: neither dark nor a superbubble.</summary>
    public static bool HidesSoiHalos(NebulaDef nebula)
        => !nebula.IsDark && nebula.Kind != NebulaKind.Superbubble;

    /// <summary>
    /// What fraction of a halo's own colour survives its nebula. Clouds under
    /// the minimum radius have no interior: whole.
    /// </summary>
    public static float SoiHaloShare(double offsetPixels,
        double nebulaRadiusPixels, float nebulaAlpha, double minimumRadiusPixels)
    {
        // Too small to have an interior, so the halo keeps all its colour.
        if (nebulaRadiusPixels < minimumRadiusPixels) return 1;
        // Full inside 0.8 of the cloud's radius, none at or beyond the radius itself.
        var inside = 1 - GalacticMapScale.SmoothBand(offsetPixels, 0.8 * nebulaRadiusPixels, nebulaRadiusPixels);
        // At the centre of a cloud at alpha 0.5, half the halo's colour survives. A cloud at alpha
        // 0 leaves it whole.
        return 1 - inside * Math.Clamp(nebulaAlpha, 0f, 1f);
    }

    /// <summary>
    /// Does this cloud hold named stars: it has a catalogued central system, or
    /// a named star cluster lies within 10% of its distance and inside its radius.
    /// </summary>
    public static bool HoldsNamedStars(NebulaDef nebula)
    {
        // A catalogued central system settles it without looking at clusters.
        if (nebula.CentralSystemId != null) return true;
        foreach (var cluster in StarClusterCatalog.All)
        {
            // A zero nebula distance gives an infinite or NaN ratio, which the range test below
            // rejects.
            var ratio = cluster.DistanceLightYears / nebula.DistanceLightYears;
            // Both bounds are exclusive, so a ratio of exactly 0.9 or 1.1 does not count.
            if (ratio is not (> 0.9 and < 1.1)) continue;
            // This uses a plain circle of the cloud's radius, not its elliptical outline. A
            // cluster exactly on the radius does not count.
            if ((cluster.PositionLightYears - nebula.PositionLightYears).Length < nebula.RadiusLightYears)
                return true;
        }
        return false;
    }

    /// <summary>
    /// The dust's own opacity at this screen size: thinned down to its floor as
    /// the cloud grows from a fraction of the view to larger than it.
    /// </summary>
    public static float DustOpacity(double radiusPixels, double viewDiagonalPixels)
        => 1 - (1 - DustThinnedOpacity) * GalacticMapScale.SmoothBand(radiusPixels,
               viewDiagonalPixels * DustThinStartViews, viewDiagonalPixels * DustThinEndViews);

    /// <summary>The floor a cloud keeps while the view is inside it.</summary>
    public static float InsideFloor(NebulaDef nebula) => DrawsOverStars(nebula) ? InsideDustAlpha : InsideGlowAlpha;

    /// <summary>Is a point anywhere inside this cloud's outline.</summary>
    public static bool Contains(NebulaDef nebula, Vec2D positionLightYears) => EllipseRadius(nebula, positionLightYears) <= 1;

    /// <summary>
    /// How far inside a cloud the view's centre is: full within its outline,
    /// none beyond the wash.
    /// </summary>
    public static float Inside(NebulaDef nebula, Vec2D viewCentreLightYears)
        => 1 - GalacticMapScale.SmoothBand(EllipseRadius(nebula, viewCentreLightYears), 1, WashGoneRadii);

    /// <summary>Where a point stands inside the cloud's outline: ≤1 is inside the edge.</summary>
    public static double EllipseRadius(NebulaDef nebula, Vec2D positionLightYears)
    {
        var delta = positionLightYears - nebula.PositionLightYears;
        var cos = Math.Cos(nebula.OrientationRadians);
        var sin = Math.Sin(nebula.OrientationRadians);
        // Rotates the offset into the cloud's own axes, then scales the long axis by the radius.
        var x = (delta.X * cos + delta.Y * sin) / nebula.RadiusLightYears;
        // The short axis is the radius times AxisRatio. With radius 10, ratio 0.5 and no rotation,
        // an offset of (0, 5) gives 1, on the edge.
        var y = (-delta.X * sin + delta.Y * cos) / (nebula.RadiusLightYears * nebula.AxisRatio);
        return Math.Sqrt(x * x + y * y);
    }
}
