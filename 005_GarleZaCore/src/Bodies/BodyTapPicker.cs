using GarleZa.Core.Maths;

namespace GarleZa.Core.Bodies;

/// <summary>A body offered to the tap test, with the scene radii that back its screen marker.</summary>
/// <remarks>
/// <para><c>RadiusMetres</c> is the silhouette radius. <c>MarkerRadiusMetres</c> is the scene
/// radius of the body's drawn marker, <c>0</c> when nothing markers it.</para>
/// </remarks>
public readonly record struct BodyTapCandidate(string BodyId, Vec2D CentreScene,
    double RadiusMetres, double MarkerRadiusMetres);

/// <summary>
/// Which body a tap selects when bodies overlap on screen.
/// </summary>
/// <remarks>
/// <para>
/// Each body is hit within the larger of its silhouette radius and its marker radius. Of the
/// bodies containing the tap, the one with the smallest such radius is chosen.
/// </para>
/// <para>
/// Ties are broken to the nearer centre.
/// </para>
/// </remarks>
public static class BodyTapPicker
{
    /// <param name="candidates">One entry per selectable body.</param>
    /// <param name="tapScene">The tap, in scene metres.</param>
    /// <param name="maxDiscRadiusMetres">
    /// The largest silhouette radius selectable. Bodies above it are skipped.
    /// </param>
    /// <returns>The body to select, or <c>null</c>.</returns>
    public static string? Pick(IReadOnlyList<BodyTapCandidate> candidates, Vec2D tapScene,
        double maxDiscRadiusMetres)
    {
        string? pick = null;
        // Both start at infinity so that the first hit always takes the pick.
        var bestRadius = double.PositiveInfinity;
        var bestDistance2 = double.PositiveInfinity;

        for (var i = 0; i < candidates.Count; i++)
        {
            var candidate = candidates[i];
            var zero = candidate.CentreScene;
            // A non-finite centre would make the distance NaN or infinite, so such bodies are
            // never hit.
            if (!double.IsFinite(zero.X) || !double.IsFinite(zero.Y)) continue;
            // Written as a negation so that a NaN radius is skipped as well.
            if (!(candidate.RadiusMetres <= maxDiscRadiusMetres)) continue;

            var radius = Math.Max(candidate.RadiusMetres, candidate.MarkerRadiusMetres);
            // A body with neither a silhouette nor a marker cannot be tapped.
            if (radius <= 0) continue;

            var dX = tapScene.X - candidate.CentreScene.X;
            var dY = tapScene.Y - candidate.CentreScene.Y;
            var distance2 = dX * dX + dY * dY;
            // Squared distances avoid a square root. The edge counts as a hit: radius 2, tap
            // exactly 2 away, selects.
            if (distance2 > radius * radius) continue;

            // The tightest target wins, so a 5 m moon marker inside a 100 m planet disc picks the
            // moon. On an exact tie of both, the earlier candidate stays.
            if (radius < bestRadius || radius == bestRadius && distance2 < bestDistance2)
            {
                pick        = candidate.BodyId;
                bestRadius  = radius;
                bestDistance2 = distance2;
            }
        }

        return pick;
    }

    /// <summary>
    /// Scene metres of screen marker a body occupies. <c>0</c> while nothing markers the body
    /// that frame.
    /// </summary>
    /// <remarks>
    /// <para>
    /// A positive <paramref name="flareHalfPx"/> is a flared body, whose marker is its flare,
    /// but never smaller than <paramref name="minMarkerPx"/>. A drawn disc that is large enough to
    /// be visible gets <paramref name="minMarkerPx"/>; everything else gets no marker.
    /// </para>
    /// </remarks>
    public static double MarkerRadiusMetres(double silhouetteRadiusMetres, bool discDrawn,
        double flareHalfPx, double zoomPxPerMetre, double minMarkerPx)
    {
        // The negation also rejects NaN. A zero zoom would divide by zero below.
        if (!(zoomPxPerMetre > 0) || !double.IsFinite(zoomPxPerMetre)) return 0;

        // Flare 3 px, minimum 8 px, zoom 0.01 px/m: 8 / 0.01 = 800 scene metres.
        if (flareHalfPx > 0) return Math.Max(flareHalfPx, minMarkerPx) / zoomPxPerMetre;
        // A 100 m disc at 0.01 px/m spans 1 px, below 1.5, so it gets no marker.
        if (discDrawn && silhouetteRadiusMetres * zoomPxPerMetre >= MinVisibleDiscRadiusPx)
            return minMarkerPx / zoomPxPerMetre;
        return 0;
    }

    /// <summary>A disc smaller than this on screen gets no marker.</summary>
    public const double MinVisibleDiscRadiusPx = 1.5;
}
