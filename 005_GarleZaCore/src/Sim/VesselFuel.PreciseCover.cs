using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.Core.Sim;

public static partial class VesselFuel
{
    /// <summary>
    /// The precise-placement form of <see cref="IsEngineCoveredGrid"/>: a point half a cell beyond
    /// the thrust face, one per cell of its length, must each lie inside a blocking part.
    /// </summary>
    private static bool IsPreciseEngineCovered(GridPart engine, PartDef def, int face,
        IReadOnlyList<BlueprintContactGraph.PartInfo> parts, PartBoundsIndex? index)
    {
        var (width, height) = PartOrientation.CellSize(engine, def);
        // Corners run TL, TR, BR, BL in the part's own frame: face 0 is TL-TR, face 2 is BR-BL.
        var outline = engine.Precise ? PartFootprint.ExactRectOutline(def, engine) : PartFootprint.RectOutline(engine, width, height);
        Vec2D a = outline[face == 0 ? 0 : 2], b = outline[face == 0 ? 1 : 3], edge = b - a;
        double length = edge.Length;
        if (length <= BoundsMargin) return false;
        Vec2D centre = (outline[0] + outline[1] + outline[2] + outline[3]) * 0.25;
        Vec2D outward = new Vec2D(-edge.Y, edge.X) / length;
        if (outward.Dot((a + b) * 0.5 - centre) < 0) outward = -outward;
        // An axis-aligned face lets a blocker's bounds reject it before the polygon test.
        bool aligned = Math.Abs(outward.X) < 1e-9 || Math.Abs(outward.Y) < 1e-9, vertical = Math.Abs(outward.Y) > Math.Abs(outward.X);
        int samples = (int)Math.Clamp(Math.Ceiling(length - 1e-9), 1, MaxExhaustSamples);
        for (int s = 0; s < samples; s++)
        {
            Vec2D point = a + edge * ((s + 0.5) / samples) + outward * 0.5;
            double along = vertical ? point.X : point.Y, across = vertical ? point.Y : point.X;
            bool blocked = false;
            for (int p = 0; p < parts.Count && !blocked; p++)
            {
                var other = parts[p];
                if (other.Def == null || other.Def.Category == PartCategory.Fairing
                    || other.Part.InstanceId == engine.InstanceId || other.Width <= 0 || other.Height <= 0
                    || (other.Part.CollisionGroups & engine.CollisionGroups) == 0
                    || VentsExhaust(in other) || ClippedInto(engine, def, in other)) continue;
                var shape = other.OutlineOrRect;
                if (aligned && OutsideOutlineBounds(shape, vertical, across, along, along)) continue;
                blocked = PartFootprint.ContainsPoint(shape, point) && !ClustersWith(engine, def, in other);
            }
            // One open sample lets the exhaust escape.
            if (!blocked) return false;
        }
        return true;
    }
}
