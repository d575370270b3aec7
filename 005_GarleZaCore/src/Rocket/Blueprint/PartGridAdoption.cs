using System;
using System.Collections.Generic;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.Core.Rocket.Blueprint;

/// <summary>Moves parts from one coordinate frame into another and snaps them onto the target frame's grid.</summary>
public static class PartGridAdoption
{
    /// <summary>How far from a right angle the turn between two frames may stray and still count as square, in degrees.</summary>
    public const double ParallelToleranceDeg = 0.01;

    /// <summary>True when <paramref name="angleDeg"/> is within <paramref name="toleranceDeg"/> of a right angle, and the quarter
    /// turns needed to undo it.</summary>
    public static bool NearQuarterTurn(double angleDeg, double toleranceDeg, out int turns)
    {
        // NormalizeDeg may return a negative angle, so the quarter count can be negative and is
        // folded into 0..3 below. For example, -90 gives quarters -1, so turns is 3.
        double a = FramePose.NormalizeDeg(angleDeg);
        double quarters = a / 90d;
        double nearest = Math.Round(quarters);
        turns = (int)nearest % 4;
        if (turns < 0) turns += 4;

        // The tolerance is measured in degrees. For example, 90.005 gives quarters 1.0000556,
        // which is 0.005 degrees off, so it counts as square.
        return Math.Abs(quarters - nearest) * 90d <= toleranceDeg;
    }

    /// <summary>Moves one or more parts, all from one frame, into <paramref name="targetFrameId"/>, keeping each one's size and
    /// its place in the world. When the two frames meet within <see cref="ParallelToleranceDeg"/> of a right angle the parts are
    /// turned by that exact quarter turn, pinned at the first part's centre; a lone part at any other angle is turned to the
    /// nearest quarter turn. More than one part at such an angle, an unknown part or target frame, or a freely turned part gives
    /// null. The whole set is then shifted together onto the nearest grid corner where it overlaps nothing, preferring one where
    /// it touches a neighbour.</summary>
    public static GridBlueprint Rehome(GridBlueprint blueprint, IReadOnlyList<string> ids, string targetFrameId)
    {
        if (ids.Count == 0) return null;

        var index = new Dictionary<string, int>(blueprint.Parts.Count);
        for (int i = 0; i < blueprint.Parts.Count; i++) index[blueprint.Parts[i].InstanceId] = i;

        if (!index.TryGetValue(ids[0], out int anchorIndex)) return null;
        string fromFrame = blueprint.Parts[anchorIndex].FrameId;
        // Only the first part's frame is compared here; the other parts are checked against it in
        // the loop below.
        if (fromFrame == targetFrameId) return blueprint;
        if (targetFrameId != null && !HasFrame(blueprint, targetFrameId)) return null;

        // Apply on this pose takes source-frame metres to target-frame metres, as its uses below
        // rely on.
        FramePose fromToTo = blueprint.PoseOfFrame(targetFrameId).Inverse()
            .After(blueprint.PoseOfFrame(fromFrame));
        bool straight = NearQuarterTurn(fromToTo.AngleDeg, ParallelToleranceDeg, out int turns);
        // A lone part can be turned to the nearest quarter turn, but a group turned that way would
        // lose its layout.
        if (!straight && ids.Count > 1) return null;

        // Replace the pose by its exact quarter turn, shifted so the first part's centre lands where the true pose puts it.
        if (straight && index.TryGetValue(ids[0], out int anchorIdx))
        {
            PartDef anchorDef = PartCatalog.Resolve(blueprint.Parts[anchorIdx]);
            if (anchorDef != null)
            {
                var (ax, ay) = PartPlacement.CentreMetres(anchorDef, blueprint.Parts[anchorIdx]);
                Vec2D world = fromToTo.Apply(new Vec2D(ax, ay));
                // The pure turn about the origin is shifted by the difference, so the first part's
                // centre maps exactly where the true pose put it.
                FramePose fromOldBack = FramePose.Of(90d * turns, 0d, 0d);
                Vec2D viaOldBack = fromOldBack.Apply(new Vec2D(ax, ay));
                fromToTo = FramePose.Of(90d * turns, world.X - viaOldBack.X, world.Y - viaOldBack.Y);
            }
        }

        // Cell size in metres, the same 0.2 that PartPlacement uses.
        double homeCell = 0.2;
        GridPart[] placed = new GridPart[ids.Count];
        PartDef[] defs = new PartDef[ids.Count];
        Vec2D[] corners = new Vec2D[ids.Count];
        for (int i = 0; i < ids.Count; i++)
        {
            if (!index.TryGetValue(ids[i], out int k)) return null;
            GridPart part = blueprint.Parts[k];
            if (part.FrameId != fromFrame || part.FreeAngleDeg != 0d) return null;
            PartDef def = PartCatalog.Resolve(part);
            if (def == null) return null;

            var (pcx, pcy) = PartPlacement.CentreMetres(def, part);
            Vec2D target = fromToTo.Apply(new Vec2D(pcx, pcy));

            GridPart moved = new GridPart(part) { FrameId = targetFrameId };
            // Only the orientation matters here, because PlacedAt below overwrites the grid and
            // offset position.
            for (int q = 0; q < turns; q++) moved = GridBlueprintMirror.RotatedAbout(moved, def, true, 0d, 0d);
            var (sw, sh) = PartPlacement.RotatedMetres(def, moved);

            placed[i] = moved;
            defs[i] = def;
            // The corner is taken from the turned size, so the part's centre stays where the pose
            // put it.
            corners[i] = new Vec2D(target.X - sw * 0.5, target.Y - sh * 0.5);
        }

        var sizes = new Vec2D[ids.Count];
        for (int i = 0; i < ids.Count; i++)
        {
            var (sw, sh) = PartPlacement.RotatedMetres(defs[i], placed[i]);
            sizes[i] = new Vec2D(sw, sh);
        }

        // Only fixed-angle parts already in the target frame and not being moved can block the
        // placement.
        var occupied = new List<(Vec2D Min, Vec2D Max)>();
        var movedSet = new HashSet<string>(ids);
        foreach (GridPart other in blueprint.Parts)
        {
            if (other.FrameId != targetFrameId || movedSet.Contains(other.InstanceId) || other.FreeAngleDeg != 0d) continue;
            PartDef otherDef = PartCatalog.Resolve(other);
            if (otherDef == null) continue;
            var (owx, owy, oww, ohh) = PartPlacement.RectMetres(otherDef, other);
            occupied.Add((new Vec2D(owx, owy), new Vec2D(owx + oww, owy + ohh)));
        }

        // The candidates are the four grid corners around the first part's corner. For example, x
        // = 0.53 gives shifts of -0.13 or +0.07.
        double floorX = Math.Floor(corners[0].X / homeCell) * homeCell - corners[0].X;
        double floorY = Math.Floor(corners[0].Y / homeCell) * homeCell - corners[0].Y;
        // This nearest-corner shift is kept when all four candidates collide.
        Vec2D shift = new(Math.Round(corners[0].X / homeCell) * homeCell - corners[0].X,
            Math.Round(corners[0].Y / homeCell) * homeCell - corners[0].Y);
        double best = double.PositiveInfinity;
        for (int pick = 0; pick < 4; pick++)
        {
            var candidate = new Vec2D((pick & 1) == 0 ? floorX : floorX + homeCell,
                (pick & 2) == 0 ? floorY : floorY + homeCell);
            if (!Clear(corners, sizes, candidate, occupied, out bool touches)) continue;
            // Each shift component lies within one cell, so |candidate| ≤ 0.283 m. That is under
            // the 0.4 m penalty, so any touching candidate beats any non-touching one.
            double cost = candidate.Length + (touches ? 0d : 2d * homeCell);
            // On a tie the earlier pick is kept.
            if (!(cost >= best))
            {
                best = cost;
                shift = candidate;
            }
        }

        var parts = new List<GridPart>(blueprint.Parts);
        for (int i = 0; i < ids.Count; i++)
        {
            Vec2D goal = corners[i] + shift;
            parts[index[ids[i]]] = PartPlacement.PlacedAt(placed[i], defs[i], goal.X, goal.Y);
        }

        return PartFrames.DropUnused(blueprint.With(parts: parts));
    }

    /// <summary>True when the rectangles, all moved by <paramref name="shift"/>, overlap none of <paramref name="occupied"/>;
    /// <paramref name="touches"/> tells whether any of them shares an edge with one.</summary>
    private static bool Clear(Vec2D[] corners, Vec2D[] sizes, Vec2D shift, List<(Vec2D Min, Vec2D Max)> occupied, out bool touches)
    {
        touches = false;
        for (int i = 0; i < corners.Length; i++)
        {
            double minX = corners[i].X + shift.X;
            double minY = corners[i].Y + shift.Y;
            double maxX = minX + sizes[i].X;
            double maxY = minY + sizes[i].Y;
            foreach (var (lo, hi) in occupied)
            {
                double overX = Math.Min(maxX, hi.X) - Math.Max(minX, lo.X);
                double overY = Math.Min(maxY, hi.Y) - Math.Max(minY, lo.Y);
                // Overlap beyond 1e-6 m on both axes means the rectangles collide.
                if (overX > 1e-6 && overY > 1e-6) return false;
                // An edge is shared when the overlap is positive along one axis and about zero
                // across it. Corner-only contact does not count.
                if (overX > 1e-6 && Math.Abs(overY) <= 1e-6 || overY > 1e-6 && Math.Abs(overX) <= 1e-6) touches = true;
            }
        }

        return true;
    }

    private static bool HasFrame(GridBlueprint blueprint, string id)
    {
        foreach (BlueprintFrame frame in blueprint.Frames)
        {
            if (frame.Id == id) return true;
        }

        return false;
    }
}
