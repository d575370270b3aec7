using System;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Blueprint;

namespace GarleZa.Core.Sim;

// Hit-test a world point against a vessel's engine sleeves. Returns the separator's instance id when
// the point lies inside one of its sleeve strip quads, null otherwise.
public static class EngineSleeveHitTester
{
    // Returns the separator's instance id when the world point is inside one of its sleeve
    // strips, otherwise null. Cheap no-op when the vessel has no sleeves.
    public static string? SeparatorAt(Vessel vessel, Vec2D worldPos)
    {
        var bp = vessel.Blueprint;
        if (bp is null) return null;

        var resolved = EngineSleeveResolver.Resolve(bp);
        if (resolved.Count == 0) return null;

        // World -> body local: offset from the vessel position, rotated by -angle.
        double dx = worldPos.X - vessel.State.Position.X;
        double dy = worldPos.Y - vessel.State.Position.Y;
        // Rotating by -angle inverts the vessel rotation. At an angle of 90°, a world offset of
        // (0, 1) becomes body (1, 0).
        double cs = Math.Cos(-vessel.State.Angle);
        double sn = Math.Sin(-vessel.State.Angle);
        double bodyX = (dx * cs) - (dy * sn);
        double bodyY = (dx * sn) + (dy * cs);
        var bodyWorld = new Vec2D(bodyX, bodyY);

        // One pose snapshot serves every strip of every sleeve.
        var pose = VesselPoseSnapshot.For(vessel);
        foreach (var sleeve in resolved)
        {
            for (int i = 0; i < sleeve.StripCount; i++)
            {
                var (a, b, c, d) = sleeve.StripQuad(i);

                // Strip corners resolve through the separator's current pose.
                var wa = SleevePointBody(vessel, pose, sleeve.SeparatorInstanceId, a);
                var wb = SleevePointBody(vessel, pose, sleeve.SeparatorInstanceId, b);
                var wc = SleevePointBody(vessel, pose, sleeve.SeparatorInstanceId, c);
                var wd = SleevePointBody(vessel, pose, sleeve.SeparatorInstanceId, d);

                // The first matching sleeve wins, so where sleeves overlap, the resolver's order
                // decides the separator.
                if (PointInConvexQuad(bodyWorld, wa, wb, wc, wd)) return sleeve.SeparatorInstanceId;
            }
        }
        return null;
    }

    // Map a sleeve point (grid units) to body metres: scaled, centred on the physics bounding box with
    // Y flipped, then moved through the separator's pose.
    private static Vec2D SleevePointBody(Vessel vessel, VesselPoseSnapshot pose,
        string separatorInstanceId, (double x, double y) point)
    {
        // Each grid unit is 0.2 m. Grid point (10, 5) with a bounding-box centre of (1, 0.5) maps
        // to (1, -0.5) before the pose is applied.
        const double scale = 0.2;
        var phys = vessel.Physics;
        // Without physics data the centre is taken as the origin.
        double centreX = phys is not null ? (phys.BboxMin.Item1 + phys.BboxMax.Item1) * 0.5 : 0;
        double centreY = phys is not null ? (phys.BboxMin.Item2 + phys.BboxMax.Item2) * 0.5 : 0;
        var sectionLocal = new Vec2D((point.x * scale) - centreX, -((point.y * scale) - centreY));
        return pose.TransformBodyPoint(separatorInstanceId, sectionLocal);
    }

    // Point-in-convex-quad by the signs of the edge cross products. Near-zero crosses are ignored,
    // so a point on an edge counts as inside.
    private static bool PointInConvexQuad(Vec2D p, Vec2D a, Vec2D b, Vec2D c, Vec2D d)
    {
        bool hasPositive = false;
        bool hasNegative = false;
        void TestEdge(Vec2D p0, Vec2D p1)
        {
            var edge = p1 - p0;
            var toPoint = p - p0;
            double cross = (edge.X * toPoint.Y) - (edge.Y * toPoint.X);
            // Crosses within ±1e-9 count as neither sign. A point on an edge is therefore inside,
            // and a fully degenerate quad accepts any point.
            if (cross > 1e-9) hasPositive = true;
            else if (cross < -1e-9) hasNegative = true;
        }
        TestEdge(a, b);
        TestEdge(b, c);
        TestEdge(c, d);
        TestEdge(d, a);
        // Mixed signs mean the point lies outside.
        return !(hasPositive && hasNegative);
    }
}
