namespace GarleZa.Core.Maths;

/// <summary>
/// Decides from the angular radius a primary shows the camera whether its centring is frozen.
/// Stars and other bodies each have a freeze and a resume threshold; between the two the
/// previous state holds.
/// </summary>
public static class FlightCameraOrient
{
    /// <summary>
    /// A star freezes once its angular radius is at or below 1°.
    /// </summary>
    public const double StarFreezeBelowAngularRadius = 0.017453292519943295;

    /// <summary>
    /// A frozen star resumes once its angular radius reaches 1.5°. Between the thresholds the
    /// previous state holds; use <see cref="IsFrozenByDistance"/> to carry the latch between frames.
    /// </summary>
    public const double StarResumeAboveAngularRadius = 0.02617993877991494;

    /// <summary>
    /// Any other body freezes once its angular radius is at or below 0.1°.
    /// </summary>
    public const double BodyFreezeBelowAngularRadius = 0.0017453292519943296;

    /// <summary>
    /// See <see cref="BodyFreezeBelowAngularRadius"/>; resumes at 0.15°.
    /// </summary>
    public const double BodyResumeAboveAngularRadius = 0.002617993877991494;

    /// <summary>
    /// Angular radius of a sphere seen from a distance to its centre; π/2 from on or inside it,
    /// zero for a non-positive or non-finite radius or a non-finite distance.
    /// </summary>
    public static double AngularRadius(double radius, double distance)
    {
        // A degenerate radius reads as no apparent size, so the latch below always ends frozen for
        // it.
        if (!double.IsFinite(radius) || radius <= 0.0)
        {
            return 0.0;
        }

        // A NaN or infinite distance is treated as infinitely far away.
        if (!double.IsFinite(distance))
        {
            return 0.0;
        }

        // On or inside the sphere the ratio is 1 or more, where Asin has no real answer. Example:
        // R = 1, d = 2 gives π/6.
        return distance <= radius ? Math.PI / 2.0 : Math.Asin(radius / distance);
    }

    /// <summary>
    /// Freeze latching for a primary by distance alone; a caller owns the stickiness by passing
    /// the prior result back in.
    /// </summary>
    public static bool IsFrozenByDistance(bool wasFrozen, double primaryRadius, double distance, bool primaryIsStar)
    {
        double angularRadius = AngularRadius(primaryRadius, distance);
        // Hysteresis. Once frozen, only reaching the resume threshold unfreezes. Once unfrozen,
        // only falling to the freeze threshold freezes. A star at 1.2° keeps whichever state it
        // had.
        return wasFrozen
            ? angularRadius < ResumeThreshold(primaryIsStar)
            : angularRadius <= FreezeThreshold(primaryIsStar);
    }

    private static double FreezeThreshold(bool star)
        => star ? StarFreezeBelowAngularRadius : BodyFreezeBelowAngularRadius;

    private static double ResumeThreshold(bool star)
        => star ? StarResumeAboveAngularRadius : BodyResumeAboveAngularRadius;
}
