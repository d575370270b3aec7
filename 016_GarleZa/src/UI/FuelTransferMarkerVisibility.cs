using System;
using GarleZa.Core.Maths;

namespace GarleZa.UI;

/// <summary>
/// Pure translation and fade policy shared by the editor fuel-route markers.
/// </summary>
/// <remarks>
/// No Godot references, no globals and no time dependency. The hidden threshold is
/// exclusive: exactly 3 px/m is still hidden; the first float above 3 renders.
/// </remarks>
public static class FuelTransferMarkerVisibility
{
    /// <summary>Markers are fully hidden at or below this zoom.</summary>
    public const float HiddenZoomPxPerMetre = 3f;

    /// <summary>Markers reach full opacity at this zoom.</summary>
    public const float FullZoomPxPerMetre = 4f;

    /// <summary>The design craft size: 50 m in each axis.</summary>
    public const double ReferenceCraftSpanMetres = 50d;

    /// <summary>
    /// Clamped Hermite opacity between the hidden and full bounds. Non-finite zoom,
    /// zero and subnormal positive zoom all fail the exclusive hidden threshold.
    /// </summary>
    public static float Opacity(float effectiveZoomPxPerMetre)
    {
        // NaN, both infinities and anything at or below 3 px/m read as 0.
        if (!float.IsFinite(effectiveZoomPxPerMetre)
            || effectiveZoomPxPerMetre <= HiddenZoomPxPerMetre)
            return 0f;
        // This maps 3 to 4 px/m onto 0 to 1, and above 4 the clamp holds full opacity.
        float t = Math.Clamp((effectiveZoomPxPerMetre - HiddenZoomPxPerMetre)
            / (FullZoomPxPerMetre - HiddenZoomPxPerMetre), 0f, 1f);
        // This is a smoothstep curve: 3.5 px/m gives 0.5, and 3.25 gives about 0.16.
        return t * t * (3f - 2f * t);
    }

    /// <summary>
    /// The craft-size-aware opacity: scale the current zoom by the craft span normalised
    /// against the 50 m design craft before applying the 3 px/m hidden and 4 px/m full
    /// thresholds. Spans at or below 50 m, and non-finite spans, normalise to 1.
    /// </summary>
    public static float Opacity(float effectiveZoomPxPerMetre, double craftSpanMetres)
    {
        // A 100 m craft doubles the zoom, so 2 px/m reads as fully opaque. Zero, negative or NaN
        // spans normalise to 1.
        double normaliser = double.IsFinite(craftSpanMetres) && craftSpanMetres > ReferenceCraftSpanMetres
            ? craftSpanMetres / ReferenceCraftSpanMetres : 1d;
        return Opacity((float)(effectiveZoomPxPerMetre * normaliser));
    }
}
