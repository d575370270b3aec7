namespace GarleZa.Core.Galaxy;

/// <summary>The morphology family behind a galaxy's arm skeleton.</summary>
public enum GalaxyArmStyle
{
    /// <summary>
    /// GrandDesign is zero, the value an unset arm style carries.
    /// </summary>
    GrandDesign = 0,
    MultiArm = 1,
    Flocculent = 2,
}
