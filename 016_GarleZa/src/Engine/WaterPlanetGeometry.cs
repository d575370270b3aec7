namespace GarleZa.Engine;

using System;
using Bodies = GarleZa.Core.Bodies;
using Maths = GarleZa.Core.Maths;

/// <summary>
/// Geometry and appearance helpers for drawing a planet's ocean and the
/// solid bands beneath it.
/// </summary>
internal static class WaterPlanetGeometry
{
    /// <summary>
    /// Inner and outer radii at a column (0) and at the next column (1).
    /// </summary>
    internal readonly record struct SolidBand(
        double Inner0, double Outer0, double Inner1, double Outer1);

    internal readonly record struct View(double Opacity, double Darkness);

    internal readonly record struct Column(
        double InnerGround, double InnerWater);

    /// <summary>
    /// The view centre radius caps both the sea and the closure base. A closure depth of zero or
    /// less puts both radii at 0 before the floor is applied. For example, ground 100, sea 110 and
    /// closure 30 give inner 70 and water max(80, 100) = 100.
    /// </summary>
    internal static Column ColumnAt(
        double ground, double sea, double closureDepth,
        double viewCentreRadius = double.PositiveInfinity,
        bool maskOnlyOcean = false)
    {
        double waterCeiling = Math.Min(sea, viewCentreRadius);
        double closureBase = maskOnlyOcean
            ? Math.Min(ground, viewCentreRadius)
            : Math.Min(ground, waterCeiling);
        double inner0 = closureDepth > 0
            ? Math.Max(0.0, closureBase - closureDepth) : 0;
        double water0 = closureDepth > 0
            ? Math.Max(0.0, waterCeiling - closureDepth) : 0;
        // Unless only the ocean is masked, the water reaches down at least
        // to the lower of ground and sea.
        if (!maskOnlyOcean)
            water0 = Math.Max(water0, Math.Min(ground, sea));
        return new Column(inner0, water0);
    }

    internal static bool UsesMaterialMesh(Bodies.CelestialBody body)
    {
        // A body whose material is authored as a mask uses the material mesh.
        return body.AuthoredMaterialMask != null;
    }

    /// <summary>
    /// Reads the given band at a column and the next one, raising the inner
    /// radii to at least <paramref name="minimumRadius"/>. Returns false when
    /// either column lacks the band or the clamped band is empty.
    /// </summary>
    internal static bool TrySolidBand(
        Bodies.SurfaceChain chain, int column, int band, double minimumRadius,
        out SolidBand result)
    {
        result = default;
        // The band spans two columns, so both must have it.
        if (band >= chain.VoidCountAt(column) || band >= chain.VoidCountAt(column + 1)
            || !chain.TryGetBand(column, band, out double inner0, out double outer0)
            || !chain.TryGetBand(column + 1, band, out double inner1, out double outer1))
        {
            return false;
        }
        inner0 = Math.Max(inner0, minimumRadius);
        inner1 = Math.Max(inner1, minimumRadius);
        // Raising the inner radii can empty the band.
        if (outer0 <= inner0 || outer1 <= inner1) return false;
        result = new SolidBand(inner0, outer0, inner1, outer1);
        return true;
    }

    /// <summary>
    /// Fine appearance, not geometry or gameplay interpolation. 1 → 0 as the
    /// resolution goes from 0.25 to 1.0 times the fade-out resolution.
    /// Smoothstep has no derivative discontinuity at either end.
    /// </summary>
    internal static double DetailVisibility(
        double metresPerPixel, double fadeOutMetresPerPixel)
    {
        // With a fade-out of 10, 2.5 gives 1, 6.25 gives 0.5 and 10 gives 0.
        double t = Math.Clamp((metresPerPixel / fadeOutMetresPerPixel - 0.25)
            / 0.75, 0.0, 1.0);
        return 1.0 - t * t * (3.0 - 2.0 * t);
    }

    internal static double ShallowWidth(Bodies.Water water) => water.DeepWidthMetres > 0
        ? water.DeepWidthMetres * 0.12
        : water.CoastWidthMetres * 0.075;

    /// <summary>
    /// The fractional position of a texel's centre, measured from the map's
    /// middle, within one repeating detail period.
    /// </summary>
    internal static double DetailOriginAt(
        int texel, int mapSize, double metresPerTexel, double period)
    {
        // For example, texel 0 of 4 at 1 m per texel with period 10 gives -0.15. The floor maps
        // that to 0.85, so the result always lies in [0,1).
        double normalised =
            (texel + 0.5 - mapSize * 0.5) * metresPerTexel / period;
        return normalised - Math.Floor(normalised);
    }

    internal static double CameraDepth(Bodies.CelestialBody body, Maths.Vec2D position)
    {
        double radius = position.Length;
        double surface = body.Radius + body.Water.SeaLevel;
        if (radius >= surface) return 0;

        // A mapped material field decides whether the point is solid;
        // otherwise the terrain height does.
        bool submerged = body.MaterialField?.BaseMask != null
            ? body.MaterialField.IsSolidAt(position)
            : radius <= body.Radius + body.Terrain.HeightAt(
                Math.Atan2(position.Y, position.X), 0.0);
        // A point inside solid ground has no water depth.
        return submerged ? 0.0 : surface - radius;
    }

    internal static View ViewAt(Bodies.Water water, double depth, double viewDistance)
    {
        depth = Math.Max(0, depth);
        viewDistance = Math.Max(0, viewDistance);

        // t stays 0 until the depth reaches a tenth of the darkness depth, and is 1 at the full
        // darkness depth.
        double t = Math.Clamp((depth / water.DarknessDepthMetres - 0.1) / 0.9,
            0.0, 1.0);
        double clear = water.SurfaceVisibilityMetres
            + (water.DeepVisibilityMetres - water.SurfaceVisibilityMetres) * t;
        double opacity = water.SurfaceOpacity
            + (water.DeepOpacity - water.SurfaceOpacity) * t;

        // Cubic falloff; at or beyond the clear distance the opacity is FarOpacity.
        double far = Math.Clamp(1.0 - viewDistance / clear, 0.0, 1.0);
        double opaque = water.FarOpacity
            + (opacity - water.FarOpacity) * far * far * far;
        double shoreline = Math.Clamp((viewDistance - depth * 0.8)
            / (1.0 + depth * 0.3), 0.0, 1.0);
        // Brightness ranges from 1 down to 0.2.
        double brightness = 1.0 - t * (1.0 - shoreline) * 0.8;
        return new View(opaque, brightness);
    }

    // A full half turn without closure depth; otherwise the suggested half
    // angle, capped at π.
    internal static double ArcHalfAngle(double suggested, double closureDepth)
    {
        // The negated test also sends NaN to a full half turn.
        if (!(closureDepth > 0)) return Math.PI;
        return Math.Min(Math.PI, suggested);
    }

    internal static double PictureScale(
        bool mapped, Bodies.BodyPicture? picture, double sea, double ground, double maxSurfaceRadius)
    {
        if (mapped) return 1.0;
        // The floor of 1 on the denominator avoids division by zero or by a tiny radius.
        return sea / Math.Max(
            picture?.UsesPlanarMapping == true ? maxSurfaceRadius : ground, 1.0);
    }
}
