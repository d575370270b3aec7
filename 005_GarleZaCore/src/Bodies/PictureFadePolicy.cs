namespace GarleZa.Core.Bodies;

/// <summary>
/// The arithmetic of how a body's imagery appears, gathered in one place so that drawing and the
/// tests exercise the same functions.
/// </summary>
/// <remarks>
/// <para>
/// Nothing here draws or measures text. It turns numbers that the renderer already has (how large
/// a level of detail is on screen, its authored blend, its visibility window) into the numbers that
/// the renderer then uses. Keeping that step free of all graphics libraries is what makes every
/// line of it checkable without standing up a frame.
/// </para>
/// </remarks>
public static class PictureFadePolicy
{
    /// <summary>
    /// Where a flight fade reaches zero, as a multiple of the size at which it began. Beyond that
    /// the picture is not drawn at all.
    /// </summary>
    public const double FlightFadeEndFactor = 1.5;
    /// <summary>
    /// Bounds on the authored surface blend: at or below 0.4 the surface picture is not drawn, from
    /// 0.6 on it is drawn in full, with a smoothstep between.
    /// </summary>
    public const double CrossFadeStart = 0.4;
    public const double CrossFadeEnd = 0.6;

    /// <summary>
    /// The opacity of a picture during flight, from <c>0</c> when it cannot be drawn to <c>1</c>
    /// while it is shown in full.
    /// </summary>
    /// <param name="picture">The picture whose opacity is being asked about.</param>
    /// <param name="onScreenRadiusPx">
    /// How large the body currently appears, here expressed as its radius in screen pixels. The
    /// policy works in screen size rather than in distance or time, so that the same curve holds
    /// whatever the body's scale or how fast the viewer is travelling towards it.
    /// </param>
    /// <remarks>
    /// <para>
    /// A generated picture has no image at all and is drawn from the body's own parameters, so it
    /// never fades. Neither does a planar picture, nor one that says it never fades in flight, nor
    /// one without a surface picture.
    /// </para>
    /// <para>
    /// Otherwise the picture is at full opacity up to its largest flight radius and falls smoothly
    /// to nothing at <see cref="FlightFadeEndFactor"/> times that radius.
    /// </para>
    /// </remarks>
    public static double FlightPictureAlpha(BodyPicture picture, double onScreenRadiusPx)
    {
        // An undrawable picture is hidden outright, before any of the never-fade cases below can
        // return full opacity.
        if (!picture.IsDrawable)
            return 0.0;

        if (picture.UsesPlanarMapping || picture.NeverFadesInFlight)
            return 1.0;

        if (picture.Texture == "generated:")
            return 1.0;

        if (!picture.HasSurfacePicture)
            return 1.0;

        // A NaN, infinite, zero or negative size cannot be placed on the curve, so the picture
        // stays fully shown.
        if (!double.IsFinite(onScreenRadiusPx) || onScreenRadiusPx <= 0.0)
            return 1.0;

        double peak = picture.MaxFlightRadiusPixels;
        double end = peak * FlightFadeEndFactor;
        if (onScreenRadiusPx <= peak)
            return 1.0;
        if (onScreenRadiusPx >= end)
            return 0.0;

        // t runs from 1 at the peak radius to 0 at the end radius. With a peak of 100 px the end
        // is 150 px, and 125 px gives t = 0.5 and an opacity of 0.5.
        double t = (end - onScreenRadiusPx) / (end - peak);
        return t * t * (3.0 - 2.0 * t);
    }

    /// <summary>
    /// The share of the body that is drawn from its surface picture, after the opacity window and
    /// the cross-fade have both had their say.
    /// </summary>
    public static double SurfaceBlend(BodyPicture picture, double onScreenRadiusPx)
        => Remap(picture.SurfaceBlendAt(onScreenRadiusPx));

    /// <summary>
    /// The share drawn from the class-style model, which is what fills in wherever the surface
    /// picture has not yet arrived or has been drawn back from the body.
    /// </summary>
    public static double OverlayVisibility(BodyPicture picture, double onScreenRadiusPx)
        => 1.0 - SurfaceBlend(picture, onScreenRadiusPx);

    /// <summary>
    /// Maps a straight ramp through its smooth edges, so that the surface picture neither starts
    /// nor finishes its hand-off to the class model abruptly.
    /// </summary>
    public static double Remap(double authored)
    {
        // Written as a negated comparison so that a NaN blend also yields zero.
        if (!(authored > CrossFadeStart))
            return 0.0;
        if (authored >= CrossFadeEnd)
            return 1.0;

        double t = (authored - CrossFadeStart) / (CrossFadeEnd - CrossFadeStart);
        return t * t * (3.0 - 2.0 * t);
    }

    /// <summary>
    /// The range of on-screen sizes over which the surface picture is drawn at all, given how its
    /// image fades over the body's disc.
    /// </summary>
    /// <remarks>
    /// The fade's start and end are taken through the inverse of the smooth curve at the
    /// cross-fade's bounds, so the window covers only the sizes at which the picture shows.
    /// </remarks>
    public static (double Lower, double Upper)? VisibleWindowPixels(BodyPicture picture)
    {
        if (!picture.HasSurfacePicture)
            return null;

        double lower = picture.SurfaceFadeStartPixels;
        // The fade gets a width of at least one pixel, so an end at or below the start still gives
        // a non-empty window.
        double width = Math.Max(picture.SurfaceFadeEndPixels, lower + 1.0) - lower;
        // With a fade from 100 to 200 px, the window runs from about 143.3 to 156.7 px.
        return (lower + width * InverseSmoothstep(CrossFadeStart),
                lower + width * InverseSmoothstep(CrossFadeEnd));
    }

    /// <summary>The inverse of the smoothstep curve on [0, 1].</summary>
    public static double InverseSmoothstep(double value)
    {
        // Clamped because the closed form inverts smoothstep only on [0, 1]. It maps 0 to 0, 0.5
        // to 0.5 and 1 to 1.
        double v = Math.Clamp(value, 0.0, 1.0);
        return 0.5 - Math.Sin(Math.Asin(1.0 - 2.0 * v) / 3.0);
    }
}
