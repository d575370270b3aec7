namespace GarleZa.Core.Galaxy;

/// <summary>
/// The galactic map's level of detail for stars: how big and bright a star glyph is at a zoom
/// (light years per pixel), when the batched procedural field takes over from single glyphs,
/// which baked mesh levels a zoom reads, and when catalogue stars and cluster members show.
/// </summary>
public static class GalacticStarLod
{
    /// <summary>Zoom (ly/px) of the finest mesh level, whose cells are <see cref="GalaxyStarField.LeafCellLightYears"/> wide.</summary>
    private const double LeafReferenceLightYearsPerPixel = 0.25;
    private const int MaximumMeshExponent = 24;

    /// <summary>One baked mesh level: its cell size and the zoom it was baked for.</summary>
    public readonly record struct MeshLevel(double CellLightYears, double ReferenceLightYearsPerPixel);

    /// <summary>Which resolved level the dot samples come from.</summary>
    public enum DotSource { None, Fine, Medium, Retained }

    /// <summary>A star's brightness, 0 to 1, from its luminosity: the Sun reads 0.5, each dex adds 0.125.</summary>
    public static float LuminosityBrightness(double luminositySolar) =>
        luminositySolar > 0 ? (float)Math.Clamp(0.5 + 0.125 * Math.Log10(luminositySolar), 0, 1) : 0f;

    /// <summary>How much glyphs swell as the map zooms in: 1 from 1 ly/px outward, up to 2.5 at 0.01 ly/px and closer.</summary>
    public static double StarGlyphGrowth(double lightYearsPerPixel) =>
        1 + 1.5 * (1 - GalacticMapScale.SmoothBand(lightYearsPerPixel, 0.01, 1));

    /// <summary>A glyph's radius in pixels: 1.2 px for the faintest, 4 px for the brightest, times the zoom growth.</summary>
    public static double StarGlyphRadiusPixels(double brightness, double lightYearsPerPixel = double.MaxValue) =>
        (1.2 + 2.8 * Math.Clamp(brightness, 0, 1) * Math.Clamp(brightness, 0, 1)) * StarGlyphGrowth(lightYearsPerPixel);

    /// <summary>A glyph's opacity: a quarter for brightness 0, full at 1.</summary>
    public static float StarGlyphAlpha(double brightness) => (float)Math.Clamp(0.25 + 0.75 * brightness, 0, 1);

    /// <summary>The light one glyph puts on screen: its disc area in pixels times its opacity.</summary>
    public static double StarGlyphLight(double brightness, double lightYearsPerPixel, double pixelScale = 1)
    {
        double radius = StarGlyphRadiusPixels(brightness, lightYearsPerPixel) * pixelScale;
        return Math.PI * radius * radius * StarGlyphAlpha(brightness);
    }

    /// <summary>Every catalogue star shows while zoomed in closer than 0.5 ly/px, fading out by 2 ly/px.</summary>
    public static float FullCatalogAlpha(double lightYearsPerPixel) =>
        1f - GalacticMapScale.SmoothBand(lightYearsPerPixel, 0.5, 2);

    /// <summary>The batched procedural field's share: 0 closer than 0.3 ly/px, where single glyphs draw, full from 1 ly/px.</summary>
    public static float BatchedFieldAlpha(double lightYearsPerPixel) =>
        GalacticMapScale.SmoothBand(lightYearsPerPixel, 0.3, 1);

    /// <summary>
    /// The two mesh levels a zoom reads, each twice the cell of the one before, and their
    /// cross-fade: the finer fades out as the zoom nears the coarser level's reference.
    /// </summary>
    public static (MeshLevel Fine, MeshLevel Mid, float FineAlpha, float MidAlpha) MeshLevels(double lightYearsPerPixel)
    {
        double octaves = double.IsFinite(lightYearsPerPixel) && lightYearsPerPixel > LeafReferenceLightYearsPerPixel
            ? Math.Log2(lightYearsPerPixel / LeafReferenceLightYearsPerPixel) : 0;
        int exponent = (int)Math.Clamp(Math.Floor(octaves), 0, MaximumMeshExponent);
        float mid = GalacticMapScale.SmoothBand(octaves - exponent, 0, 1);
        return (Level(exponent), Level(exponent + 1), 1f - mid, mid);
    }

    private static MeshLevel Level(int exponent) => new(
        Math.ScaleB(GalaxyStarField.LeafCellLightYears, exponent), Math.ScaleB(LeafReferenceLightYearsPerPixel, exponent));

    /// <summary>
    /// The weights the fine, medium and retained levels draw with: a level not yet ready hands its
    /// weight to the medium level when that is ready, else to the retained one.
    /// </summary>
    public static (float Fine, float Medium, float Retained) ReadyLevelWeights(float fineAlpha, float midAlpha,
        bool fineReady, bool midReady, bool retainedReady)
    {
        float fine = fineReady ? fineAlpha : 0f;
        float medium = midReady ? midAlpha : 0f;
        float missing = (fineReady ? 0f : fineAlpha) + (midReady ? 0f : midAlpha);
        if (midReady && !fineReady) return (fine, medium + missing, 0f);
        return retainedReady ? (fine, medium, missing) : (fine, medium, 0f);
    }

    /// <summary>The finest resolved level holding dot samples, else none.</summary>
    public static DotSource PickDotSource(bool fine, bool medium, bool retained) =>
        fine ? DotSource.Fine : medium ? DotSource.Medium : retained ? DotSource.Retained : DotSource.None;

    /// <summary>The coarsest zoom at which a stellar sphere still spans half the view's short half-side.</summary>
    public static double InsideSoiMaxLightYearsPerPixel(double viewHalfShortPx) =>
        GalacticMapScale.StellarSoiRadiusLightYears / Math.Max(0.5 * viewHalfShortPx, 1);

    /// <summary>How much of the inside-the-sphere look a star of this sphere radius takes at this zoom: full while its sphere spans the view's half-side, none at half that.</summary>
    public static float InsideSoiShare(double soiRadiusLightYears, double lightYearsPerPixel, double viewHalfShortPx)
    {
        double full = soiRadiusLightYears / Math.Max(viewHalfShortPx, 1);
        return 1f - GalacticMapScale.SmoothBand(lightYearsPerPixel, full, 2 * full);
    }

    /// <summary>Whether a catalogue star belongs to the zoomed-out overview: featured, navigable or bright ones.</summary>
    public static bool KeepCatalogOverview(StarSystemDef system) =>
        system.IsFeatured || system.IsNavigable || LuminosityBrightness(system.Star.LuminositySolar) >= 0.75;

    /// <summary>A catalogue star's visibility at a zoom: brighter stars stay out to coarser zooms.</summary>
    public static float CatalogOverviewAlpha(StarSystemDef star, double lightYearsPerPixel)
    {
        double start = 0.5 + 4 * LuminosityBrightness(star.Star.LuminositySolar);
        return 1f - GalacticMapScale.SmoothBand(lightYearsPerPixel, start, 4 * start);
    }

    /// <summary>A field star's opacity in a galaxy's outskirts from the local star density there; 1 from a density of 0.5.</summary>
    public static double OutskirtsOpacity(double density) => Math.Clamp(2 * density, 0, 1);

    /// <summary>How many of a cluster's <paramref name="count"/> members show: about one per 16 square pixels of its disc.</summary>
    public static double VisibleClusterMembers(double reachLightYears, int count, double lightYearsPerPixel)
    {
        double radiusPixels = reachLightYears / Math.Max(lightYearsPerPixel, 1e-12);
        return Math.Clamp(Math.PI * radiusPixels * radiusPixels / 16, 0, count);
    }
}
