using System;
using System.Collections.Generic;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Blueprint;

namespace GarleZa.Core.Sim;

/// <summary>
/// Which parts of a blueprint lie within a spacewalker's reach, and whether an edit
/// to the blueprint stays within that reach.
/// </summary>
public static class EvaWorkspaceReach
{
    /// <summary>
    /// The parts within the radius of a point, as instance ids. Touching counts as reaching;
    /// imported groups widen the selection.
    /// </summary>
    public static HashSet<string> ReachableParts(
        GridBlueprint blueprint,
        Vec2D centreMetres,
        double radiusMetres,
        EvaImportGroups? imports = null)
    {
        var reachable = new HashSet<string>(StringComparer.Ordinal);
        // Non-finite input or a negative radius reaches nothing.
        if (!double.IsFinite(centreMetres.X) || !double.IsFinite(centreMetres.Y) ||
            !double.IsFinite(radiusMetres) || radiusMetres < 0)
            return reachable;
        var physics = GridBlueprintPhysics.Of(blueprint);
        var (centreX, centreY) = physics.BboxCentre;
        var centre = new Vec2D(centreX, centreY);
        foreach (var polygon in BlueprintCollisionGeometry.StaticPolygons(blueprint))
        {
            // A part can have several polygons; once any reaches, the rest are skipped.
            if (reachable.Contains(polygon.PartInstanceId))
                continue;
            var part = blueprint.ByInstanceId(polygon.PartInstanceId);
            if (part is null)
                continue;
            // Polygon vertices sit relative to the bounding-box centre in part-local space, so the
            // point must go through the same transform.
            var local = blueprint.PoseOf(part).ApplyInverse(centreMetres) - centre;
            // The 1e-6 slack makes touching count as reaching.
            if (Distance(local, polygon.Vertices) <= radiusMetres + 1e-6)
                reachable.Add(part.InstanceId);
        }
        // Import groups widen only after the geometric test.
        imports?.ExpandSelection(blueprint, reachable);
        return reachable;
    }

    /// <summary>
    /// Why an edit is out of reach, naming which end is to blame. A removed or changed part
    /// must be in reach before the edit; a changed or added part must be in reach after it.
    /// </summary>
    public static Refusal CheckEdit(
        GridBlueprint before,
        GridBlueprint after,
        Vec2D centreMetres,
        double radiusMetres,
        EvaImportGroups? imports = null)
    {
        if (ReferenceEquals(before, after))
            return Refusal.None;
        HashSet<string>? source = null, destination = null;
        foreach (var old in before.Parts)
        {
            var kept = after.ByInstanceId(old.InstanceId);
            // The same part object under the same frames is certainly unchanged.
            if (ReferenceEquals(old, kept) && ReferenceEquals(before.Frames, after.Frames))
                continue;
            if (kept is not null && EvaDraftConstruction.Untouched(before, old, after, kept) &&
                EvaDraftConstruction.SameSettingsAtPose(old, kept))
                continue;
            // Reach is computed lazily, at most once per blueprint.
            source ??= ReachableParts(before, centreMetres, radiusMetres, imports);
            if (!source.Contains(old.InstanceId))
                return kept is null ? Refusal.Removal : Refusal.Source;
        }
        foreach (var changed in after.Parts)
        {
            if (ReferenceEquals(before.ByInstanceId(changed.InstanceId), changed) &&
                ReferenceEquals(before.Frames, after.Frames))
                continue;
            var old = before.ByInstanceId(changed.InstanceId);
            // Settings-only changes are judged by the source pass alone; added parts are always
            // checked.
            if (old is not null && EvaDraftConstruction.Untouched(before, old, after, changed))
                continue;
            destination ??= ReachableParts(after, centreMetres, radiusMetres, imports);
            if (!destination.Contains(changed.InstanceId))
                return Refusal.Destination;
        }
        return Refusal.None;
    }

    /// <summary>Metres between a point and the outside of a convex polygon; 0 inside it.</summary>
    private static double Distance(Vec2D point, IReadOnlyList<Vec2D> outline)
    {
        // Fewer than three vertices or any non-finite value is never in reach.
        if (outline.Count < 3 || !double.IsFinite(point.X) || !double.IsFinite(point.Y))
            return double.PositiveInfinity;
        var inside = true;
        var outside = true;
        var closest = double.PositiveInfinity;
        for (var i = 0; i < outline.Count; i++)
        {
            var a = outline[i];
            var edge = outline[(i + 1) % outline.Count] - a;
            if (!double.IsFinite(a.X) || !double.IsFinite(a.Y))
                return double.PositiveInfinity;
            var toPoint = point - a;
            // A point inside a convex outline has crosses of one sign on every edge, so either
            // winding gives 0.
            var cross = edge.X * toPoint.Y - edge.Y * toPoint.X;
            if (cross < 0) inside = false;
            if (cross > 0) outside = false;
            // A zero-length edge is treated as its start vertex.
            var t = edge.LengthSquared <= 1e-18 ? 0.0 :
                Math.Clamp((toPoint.X * edge.X + toPoint.Y * edge.Y) / edge.LengthSquared, 0.0, 1.0);
            closest = Math.Min(closest, (a + edge * t - point).Length);
        }
        return inside || outside ? 0.0 : closest;
    }

    public enum Refusal { None, Source, Removal, Destination }
}
