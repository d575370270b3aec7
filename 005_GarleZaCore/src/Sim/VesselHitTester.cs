using System;
using System.Collections.Generic;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.Core.Sim;

/// <summary>
/// Body-local hit tester that also honours live deployable-tween fractions from
/// <see cref="DeployableTweenResolver"/>. The world point is rotated into the vessel's
/// frame, taken through the live pose, and then into each part's own local axes.
/// </summary>
public static class VesselHitTester
{
    /// <summary>
    /// Returns the part under <paramref name="worldPos"/>, or null. Fairings listed in
    /// <paramref name="seeThroughShellIds"/> and open cargo bays are offered as see-through.
    /// Pass <paramref name="visibleFirst"/> for click-select: prefer the top-most visible
    /// candidate in the same pass.
    /// </summary>
    public static GridPart? HitTest(
        Vessel vessel, Vec2D worldPos, double paddingMetres = 0,
        IPartPickShapes? shapes = null,
        IReadOnlySet<string>? seeThroughShellIds = null,
        bool visibleFirst = false)
    {
        // A vessel without a blueprint has no parts to hit, so nothing is returned.
        GridBlueprint? asm = vessel.Blueprint;
        if (asm is null) return null;
        double dx = worldPos.X - vessel.State.Position.X;
        double dy = worldPos.Y - vessel.State.Position.Y;
        double angle = vessel.State.Angle;
        // Rotating by the negative heading undoes the vessel's turn. With angle 90°, world offset
        // (0, 1) becomes local (1, 0).
        double cosR = Math.Cos(-angle);
        double sinR = Math.Sin(-angle);
        Vec2D rocketLocal = new(dx * cosR - dy * sinR, dx * sinR + dy * cosR);

        GridBlueprintPhysics? phys = vessel.Physics;
        // This is the midpoint of the physics bounding box, or 0 without physics. A box from -1 to
        // 3 gives 1.
        double comX = phys is not null ? (phys.BboxMin.X + phys.BboxMax.X) * 0.5 : 0.0;
        double comY = phys is not null ? (phys.BboxMin.Y + phys.BboxMax.Y) * 0.5 : 0.0;
        const double cell = 0.2;
        VesselPoseSnapshot pose = VesselPoseSnapshot.For(vessel);
        // Negative padding counts as zero, so it never shrinks a hit shape.
        double safePadding = Math.Max(0.0, paddingMetres);
        PartPickAccumulator accumulator = default;
        IReadOnlyList<PartPickIndex.Entry> entries = PartPickIndex.For(asm).Entries;
        // The reach pre-check runs only when the pose has no articulation, and never for pistons.
        // Those parts go straight to the full distance test.
        bool useArticulationReach = !pose.HasArticulation;
        // Topmost sprite wins, so iterate back-to-front.
        for (int i = entries.Count - 1; i >= 0; i--)
        {
            PartPickIndex.Entry entry = entries[i];
            GridPart p = entry.Part;
            PartDef def = entry.Def;
            // Skip parts whose reach cannot cover the point.
            if (useArticulationReach && def.Piston is null)
            {
                double reachX = rocketLocal.X - (entry.CentreX - comX);
                double reachY = rocketLocal.Y - (entry.CentreY + comY);
                double maxReach = entry.ReachMetres + safePadding;
                // Squared lengths avoid a square root. With reach 1.5 and padding 0.5, any point
                // more than 2 m from the centre is skipped.
                if (reachX * reachX + reachY * reachY > maxReach * maxReach) continue;
            }
            bool isSeparator = def.ActsAsSeparator
                || def.Category is PartCategory.Separator;
            // Separators, launch clamps and non-piston joints are passed to the accumulator as
            // fallback-selectable.
            bool fallbackSelectable = isSeparator
                || (def.Category == PartCategory.Joint && def.Piston is null);

            // Pistons are tested against their live posed quad.
            double dist;
            if (def.Piston is not null)
            {
                dist = LiveQuadDistance(pose, p, def, rocketLocal, safePadding);
            }
            else
            {
                Vec2D localPt = pose.InverseTransformBodyPoint(p.InstanceId, rocketLocal);
                (double ptX, double ptY) = ToPartLocal(p, def, localPt.X, localPt.Y, comX, comY, cell);
                // The live deploy fraction makes the distance follow the tweened shape.
                double deploy = DeployableTweenResolver.FractionFor(vessel, p.InstanceId);
                dist = PartVisualHit.Distance(def, p, new Vec2D(ptX, ptY),
                    deploy, shapes, safePadding, asm, false);
            }
            // An open cargo bay is offered as see-through. A bay with no recorded fraction counts
            // as closed.
            bool visibleCargoBay =
                p.FairingIsCargoBay
                && vessel.State.CargoBayFraction.TryGetValue(p.InstanceId, out double open)
                && open > 0.0;
            bool seeThrough = seeThroughShellIds is not null
                && def.Category == PartCategory.Fairing
                && seeThroughShellIds.Contains(p.InstanceId);
            accumulator.Offer(p, dist, visibleCargoBay || seeThrough, fallbackSelectable);
        }
        return visibleFirst ? accumulator.VisibleFirstResult : accumulator.Result;
    }

    private static double LiveQuadDistance(
        VesselPoseSnapshot pose, GridPart part, PartDef def,
        Vec2D point, double maxDistance)
    {
        // Keeping the four corners on the stack avoids a heap allocation for each piston.
        Span<Vec2D> corners = stackalloc Vec2D[4];
        pose.PartRectCornersBodyLocal(part, def, corners);
        // The posed part is a rotated rect; measure against its four corners.
        return PartVisualHit.QuadDistance(
            corners[0], corners[1], corners[2], corners[3],
            point, maxDistance);
    }

    /// <summary>
    /// Rocket-local point to the part's own local axes: the inverse of the rendered
    /// placement. Quarter turns swap the effective width and height, a free angle adds
    /// to the quarter turn, and mirroring negates X last.
    /// </summary>
    private static (double X, double Y) ToPartLocal(
        GridPart part, PartDef def,
        double rocketLocalX, double rocketLocalY,
        double offX, double offY, double cell)
    {
        bool quarterTurn = (part.Rotation & 1) == 1;
        (double wCells, double hCells) = PartOrientation.EffectiveMetres(def, part);
        // A 0.4 by 1.0 m part turned once places as 1.0 wide and 0.4 tall.
        double wM = quarterTurn ? hCells : wCells;
        double hM = quarterTurn ? wCells : hCells;
        double originX = part.OriginXMetres - offX;
        double originY = part.OriginYMetres - offY;
        double centerX = originX + wM * 0.5;
        // Grid Y runs the other way, so the centre is negated. Origin Y 1 with height 0.4 gives
        // -1.2.
        double centerY = -(originY + hM) + hM * 0.5;
        double rx = rocketLocalX - centerX;
        double ry = rocketLocalY - centerY;

        // Cosine and sine of the rendered heading; quarter turns use exact unit values.
        double ax, by;
        // Without a free angle, exact unit values avoid cos(π/2) giving a tiny non-zero.
        if (part.FreeAngleDeg == 0)
        {
            (ax, by) = (part.Rotation & 3) switch
            {
                1 => (0.0, 1.0),
                2 => (-1.0, 0.0),
                3 => (0.0, -1.0),
                _ => (1.0, 0.0),
            };
        }
        else
        {
            // Rotation 1 plus a 30 degree free angle gives 120 degrees.
            double angle = (part.Rotation & 3) * (Math.PI / 2.0)
                           + (part.FreeAngleDeg * Math.PI / 180.0);
            ax = Math.Cos(angle);
            by = Math.Sin(angle);
        }
        // This applies the inverse rotation; mirroring then flips X in the part's own frame.
        double localX = (part.Mirrored ? -1.0 : 1.0) * (ax * rx + by * ry);
        double localY = -by * rx + ax * ry;
        return (localX, localY);
    }
}
