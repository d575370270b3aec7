namespace GarleZa.Core.Hud;

/// <summary>
/// Resolves a window's remembered size to the size it is created at on the current surface: the
/// saved sides scaled by the current surface scale and, where the save recorded its raster
/// density, by the change of density since.
/// </summary>
public static class HudWindowSizing
{
    /// <param name="saved">The window's remembered state.</param>
    /// <param name="uiScale">The current surface scale.</param>
    /// <param name="density">The current raster density.</param>
    /// <param name="collapsed">Whether the window is rolled up to its header bar.</param>
    /// <param name="titleHeight">The header bar's height in design points at the current scale.</param>
    /// <returns>The width and height to create the window at; a missing side resolves to zero.</returns>
    public static (double Width, double Height) Resolve(HudWindowState saved, double uiScale,
        double density, bool collapsed, double titleHeight)
    {
        double surface = uiScale;
        // A null, zero or negative saved density leaves density out. Saved width 300 at density 1,
        // now density 2 and scale 1.25, gives 750. A collapsed height is titleHeight as given,
        // unscaled.
        double scale = surface * (saved.GeometryDensity is > 0 ? density / saved.GeometryDensity.Value : 1);
        return (saved.Width.GetValueOrDefault() * scale,
            collapsed ? titleHeight : saved.Height.GetValueOrDefault() * scale);
    }
}
