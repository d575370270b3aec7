namespace GarleZa.Core.Sim
{
    /// <summary>
    /// Named predictor-model constants, grouped by the decision they serve
    /// rather than by which file uses them.
    /// </summary>
    public static class AnalyticPhysicsConstants
    {
        /// <summary>
        /// The altitude band shared by every predictor's geometry gates: the
        /// surface clamp returns this far above the destruction limit, and
        /// high-time-warp and powered calculation warp both refuse the same
        /// altitude.
        /// </summary>
        public const double SurfaceMargin = 100.0;

        /// <summary>
        /// How close a predicted outer orbit's periapsis is allowed to come to a
        /// child body's sphere of influence before the SOI transition point is
        /// clamped back to where the child body genuinely sits. A grazing
        /// nominal periapsis inside this distance of a child's SOI means the
        /// child body cannot be genuinely entered on that pass, so the
        /// predictor holds the outer-orbit leg and skips the child-frame legs
        /// instead.
        /// </summary>
        public const double TimewarpClearanceMetres = 1000.0;
    }
    /// <summary>
    /// None is 0, so a default footing is neither grounded nor hopping.
    /// </summary>
    public enum AstronautFooting { None, Grounded, Hopping }
    public enum AstronautContactSoundKind
    {
        GroundFall,
        VesselThud,
        AstronautTouch
    }

    /// <summary>
    /// Ordered from having no balloon to floating. NoBalloon is 0, so a default result reads as
    /// carrying no balloon rather than one that won't lift.
    /// </summary>
    public enum BalloonFloatKind
    {
        NoBalloon,
        NoAtmosphere,
        WontLift,
        Floats
    }
}
