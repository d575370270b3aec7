using System;
using System.Collections.Generic;
using GarleZa.Core.Maths;

namespace GarleZa.Core.Galaxy;

/// <summary>
/// How visible a map star is, by how far inside a galaxy it lies: full inside a
/// galaxy's disc, dimmed to <see cref="IntergalacticVisibility"/> outside all of them.
/// </summary>
public static class GalacticSky
{
    // Smoothstep band over each disc's radius R: 1 at r ≤ 0.9R, 0 at r ≥ 1.4R.
    private const double InnerShare = 0.9;
    private const double OuterShare = 1.4;

    // Faint, not black: the visibility of a star outside every galaxy.
    public const float IntergalacticVisibility = 0.12f;

    // Reused across calls so the near-galaxy probe does not allocate.
    [ThreadStatic]
    private static List<GalaxyDef>? _near;

    /// <summary>
    /// <see cref="IntergalacticVisibility"/> outside every galaxy, 1 well inside one.
    /// </summary>
    public static float StarVisibility(Vec2D positionLightYears)
    {
        double generic = 0d;
        IReadOnlyList<GalaxyDef> all = GalaxyCatalog.All;
        // The fixed catalogue is checked first. The loop stops as soon as the star is fully inside
        // one galaxy.
        for (int i = 0; i < all.Count && generic < 1d; i++)
        {
            generic = Math.Max(generic, Inside(all[i], positionLightYears));
        }

        // Only a star not fully inside a catalogued galaxy probes the cosmic web.
        if (generic < 1d)
        {
            // ThreadStatic gives each thread its own list, so concurrent callers never share it.
            List<GalaxyDef> near = _near ??= new(8);
            near.Clear();
            CosmicWeb.GalaxiesNear(positionLightYears, 0d, near);
            for (int i = 0; i < near.Count && generic < 1d; i++)
            {
                generic = Math.Max(generic, Inside(near[i], positionLightYears));
            }

            // Cleared again so the reused list holds no galaxy references between calls.
            near.Clear();
        }

        // A star half inside (0.5) gets 0.12 + 0.88 × 0.5 = 0.56.
        return (float)(IntergalacticVisibility + (1d - IntergalacticVisibility) * generic);
    }

    /// <summary>
    /// 1 up to <see cref="InnerShare"/>·R from the galaxy's centre, falling to 0 at
    /// <see cref="OuterShare"/>·R.
    /// </summary>
    private static double Inside(GalaxyDef galaxy, Vec2D position)
    {
        double radius = galaxy.RadiusLightYears;
        double distance = (position - galaxy.PositionLightYears).Length;
        if (distance >= radius * OuterShare)
        {
            return 0d;
        }

        if (distance <= radius * InnerShare)
        {
            return 1d;
        }

        // With R = 1000 and r = 1150, t = 250 / 500 = 0.5, and smoothstep gives 0.5.
        double t = (radius * OuterShare - distance) / (radius * (OuterShare - InnerShare));
        return t * t * (3d - 2d * t);
    }
}
