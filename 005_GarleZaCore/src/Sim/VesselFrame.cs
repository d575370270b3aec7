using GarleZa.Core.Maths;

namespace GarleZa.Core.Sim;

/// <summary>
/// One world↔vessel-metres conversion. A vessel's local rendering frame is metres and
/// right-handed — x toward the grid's right edge, y toward the top (the vertical mirror of
/// the grid's y-down pixels). A blueprint offset becomes world metres by mirroring y and
/// then rotating by the hull angle; a world direction lands back in blueprint space by the
/// inverse rotation and then a second mirror (the mirror negates whichever component it
/// touches, so rotate-then-mirror and mirror-then-unrotate agree — the same identity the
/// local-from-world direction call sites have always relied on).
/// </summary>
public static class VesselFrame
{
    /// <summary>Blueprint offset (y-down) to world metres: mirror y, then rotate by the hull angle.
    /// </summary>
    public static Vec2D WorldOffset(double blueprintDx, double blueprintDy, double angle)
    {
        // Example: offset (1, 2) at angle π/2 becomes local (1, −2), then world (2, 1).
        double lx = blueprintDx, ly = -blueprintDy; // blueprint y-down → local y-up
        double ca = System.Math.Cos(angle), sa = System.Math.Sin(angle);
        // Standard counter-clockwise rotation of the already mirrored local offset.
        return new Vec2D(lx * ca - ly * sa, lx * sa + ly * ca);
    }
}
