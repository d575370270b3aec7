using GarleZa.Core.Rocket.Parts;

namespace GarleZa.Core.Rocket.Blueprint;

/// <summary>
/// The silhouette of the drawing itself: its width and height in metres, measured
/// over what is placed rather than read off the parts list. A blueprint says what
/// is on the canvas, not how much of it, so anything that needs the real extent
/// measures it here.
/// </summary>
public static class BlueprintBounds
{
    private const double MillimetresPerMetre = 1000;

    /// <summary>
    /// The placed extent in metres, or null when nothing resolves.
    /// `minX`/`minY` are the metre coordinates of the lowest placed corner — where
    /// the design actually starts on its canvas — so a caller that cannot use the
    /// canvas's own origin can draw the same silhouette the width and height describe.
    /// </summary>
    public static (double minX, double minY, double maxX, double maxY)? Metres(IReadOnlyList<GridPart> parts)
    {
        var found = false;
        // Seeded at the extremes so the first resolved part sets all four edges.
        var minX = double.MaxValue;
        var minY = double.MaxValue;
        var maxX = double.MinValue;
        var maxY = double.MinValue;

        for (var i = 0; i < parts.Count; i++)
        {
            var definition = PartCatalog.Resolve(parts[i]);
            // Parts the catalog cannot resolve add nothing. If none resolve, the result is null
            // rather than an empty box.
            if (definition is null)
                continue;

            var (x, y, width, height) = PartPlacement.RectMetres(definition, parts[i]);
            minX = Math.Min(minX, x);
            minY = Math.Min(minY, y);
            maxX = Math.Max(maxX, x + width);
            maxY = Math.Max(maxY, y + height);
            found = true;
        }

        return found ? (minX, minY, maxX, maxY) : null;
    }

    /// <summary>The placed width and height in metres, or null when nothing resolves.</summary>
    public static (double widthMetres, double heightMetres)? SizeMetres(IReadOnlyList<GridPart> parts)
    {
        var bounds = Metres(parts);
        // The span is rounded, not the edges. For example, 2.34567 m wide becomes 2.346.
        return bounds is { } b ? (RoundToMillimetres(b.maxX - b.minX),
                                  RoundToMillimetres(b.maxY - b.minY)) : null;
    }

    /// <summary>
    /// Math.Round's default sends exact halves to the even millimetre.
    /// </summary>
    private static double RoundToMillimetres(double metres)
        => Math.Round(metres * MillimetresPerMetre) / MillimetresPerMetre;
}
