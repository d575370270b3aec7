using GarleZa.Core.Colony;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket;
using GarleZa.Core.Rocket.Assemblies;
using GarleZa.Core.Rocket.Blueprint;

namespace GarleZa.Core.Sim;

public static partial class EvaConstruction
{
    /// <summary>
    /// Ground, reach and overlap refusals for a draft vessel, judging every part.
    /// </summary>
    internal static EvaBuildRefusal DraftHullRefusal(WorldState world, Vessel suit, Vessel draft,
        Vessel? exclude = null, IReadOnlySet<string>? ignoredCollisionIds = null)
        => DraftHullRefusal(world, suit, draft, out _, exclude,
            ignoredCollisionIds, null, null, true);

    /// <summary>
    /// Ground, reach and overlap refusals for a draft vessel.
    /// <paramref name="blocker"/> receives the sunk parts when the refusal is
    /// <see cref="EvaBuildRefusal.InTheGround"/>, or the first clashing draft/other part pair when
    /// it is <see cref="EvaBuildRefusal.Overlaps"/>. A null <paramref name="changedPartIds"/>
    /// judges every part; otherwise only the listed ones are checked for ground and overlap.
    /// </summary>
    /// <returns>
    /// <see cref="EvaBuildRefusal.OutOfReach"/> when the suit stands too far from the draft.
    /// </returns>
    internal static EvaBuildRefusal DraftHullRefusal(WorldState world, Vessel suit, Vessel draft,
        out EvaDraftConstruction.HullClash? blocker, Vessel? exclude = null,
        IReadOnlySet<string>? ignoredCollisionIds = null,
        IReadOnlySet<string>? changedPartIds = null,
        IReadOnlySet<string>? reachPartIds = null, bool checkReach = true)
    {
        // The blocker stays null on every path except InTheGround and Overlaps.
        blocker = null;
        var bestReach = double.PositiveInfinity;

        // Ground, judged at each polygon's centre, corners and edge midpoints.
        var sunk = new List<string>();
        foreach (var polygon in VesselCollisionGeometry.BuildWorldPolygons(
                     draft, draft.State.Position, draft.State.Angle)
                     .Where(piece => changedPartIds == null || changedPartIds.Contains(piece.PartInstanceId)))
        {
            var inGround = PointInGround(world, suit, polygon.Center);
            // The test stops early once a point is in ground. It checks each vertex and the
            // midpoint of the edge to the next vertex, wrapping at the end.
            for (var i = 0; i < polygon.Vertices.Length && !inGround; i++)
            {
                var from = polygon.Vertices[i];
                var to = polygon.Vertices[(i + 1) % polygon.Vertices.Length];
                inGround = PointInGround(world, suit, from)
                           || PointInGround(world, suit, (from + to) * 0.5);
            }

            if (inGround) sunk.Add(polygon.PartInstanceId);
        }

        // Sunk parts are refused before reach and overlap are judged.
        if (sunk.Count > 0)
        {
            // All sunk ids are listed. The other-vessel and other-part ids are left empty.
            blocker = new("", sunk[0], "") { DraftVesselId = draft.Id, SunkPartIds = sunk };
            return EvaBuildRefusal.InTheGround;
        }

        if (checkReach)
        {
            // With named parts, reach is only judged when the draft holds one of them.
            var judged = reachPartIds == null;
            // When reach parts are named but the draft holds none of them, reach is not judged at
            // all.
            if (!judged && draft.Blueprint != null)
            {
                foreach (var part in draft.Blueprint.Parts)
                {
                    if (reachPartIds!.Contains(part.InstanceId))
                    {
                        judged = true;
                        break;
                    }
                }
            }

            if (judged)
            {
                foreach (var (partId, reach) in DraftReachPolygons(draft))
                {
                    if (reachPartIds == null || reachPartIds.Contains(partId))
                        bestReach = Math.Min(bestReach,
                            DistanceToPolygon(suit.State.Position, reach));
                }

                // When no reach polygon matched, the distance between the two vessel centres is
                // used instead.
                if (double.IsPositiveInfinity(bestReach))
                    bestReach = (draft.State.Position - suit.State.Position).Length;
                // The 1e-6 slack lets exactly ReachMeters pass despite rounding.
                // DraftReachableParts uses the same slack.
                if (bestReach > ReachMeters + 1e-6)
                    return EvaBuildRefusal.OutOfReach;
            }
        }

        // Contact against every other vessel on the same body, each draft piece shrunk by a
        // small clearance first.
        var draftContact = VesselCollisionGeometry.BuildContactPolygons(draft, draft.State.Position,
            draft.State.Angle);

        foreach (var other in world.Vessels)
        {
            if (ReferenceEquals(other, suit) || ReferenceEquals(other, exclude)
                || ignoredCollisionIds?.Contains(other.Id) == true) continue;
            if (!ReferenceEquals(other.PrimaryBody, suit.PrimaryBody)) continue;
            if (other.Kind == VesselKind.Astronaut && AstronautClipResolver.IsClipped(other)) continue;
            // This bounding-circle test skips vessels too far apart to touch.
            if ((other.State.Position - draft.State.Position).Length
                > VesselCollisionGeometry.BoundingRadius(other)
                + VesselCollisionGeometry.BoundingRadius(draft))
                continue;

            var otherContact = VesselCollisionGeometry.BuildContactPolygons(other,
                other.State.Position, other.State.Angle);
            foreach (var piece in draftContact)
            {
                if (changedPartIds != null && !changedPartIds.Contains(piece.PartInstanceId)) continue;

                var shrunk = new Vec2D[piece.Vertices.Length];
                for (var i = 0; i < shrunk.Length; i++)
                {
                    var offset = piece.Vertices[i] - piece.Center;
                    // Each vertex moves 0.02 m toward the centre, so pieces that only touch edge
                    // to edge do not clash. For example, a vertex 1 m out moves to 0.98 m. A
                    // vertex within 0.02 m collapses onto the centre.
                    shrunk[i] = offset.Length > 0.02
                        ? piece.Center + offset * ((offset.Length - 0.02) / offset.Length)
                        : piece.Center;
                }

                foreach (var named in otherContact)
                {
                    // Only pieces that share a collision group can clash.
                    if (!piece.SharesGroup(in named)) continue;
                    if (!ConvexOverlap(shrunk, named.Vertices)) continue;
                    // The first clash is returned, and no further pairs are checked.
                    blocker = new(other.Id, piece.PartInstanceId, named.PartInstanceId)
                        { DraftVesselId = draft.Id };
                    return EvaBuildRefusal.Overlaps;
                }
            }
        }

        return EvaBuildRefusal.None;
    }
}
