/*
 * GrabberResolver creates, keeps and removes grab anchors, which live in each vessel's
 * State.GrabberAnchors keyed by grabber part instance id. The part's id is mirrored in
 * DeployedDeployableIds while a grab is held. Toggle either releases an existing anchor or
 * captures the nearest qualifying vessel, falling back to the terrain under the claw. The Release*
 * methods drop holds whose target is gone or must be let go. Each Tick indexes vessels in
 * GrabGroups before pruning, because TargetStillHeld looks targets up through that index, then
 * rebuilds and solves the groups from the surviving anchors.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.Core.Sim;

/// <summary>
/// Toggles and maintains grab anchors. Toggling a live grabber captures the
/// nearest compatible vessel, or else the terrain beneath it; toggling it
/// again releases that part's anchor.
/// </summary>
public static class GrabberResolver
{
    /// <summary>
    /// Used three ways: as the largest allowed squared-distance root to a vessel's contact
    /// polygons, as the slack added to a candidate's bounding radius for the coarse reject, and as
    /// the largest allowed gap between the claw's radius and the terrain radius.
    /// </summary>
    public const double CaptureRangeMetres = 1.25;
    /// <summary>
    /// Multiplier applied to the owner's velocity on every damped terrain enforcement, so 10 m/s
    /// becomes 1 m/s after one Tick and 0.1 m/s after two.
    /// </summary>
    private const double TerrainVelocityDamping = 0.1;
    private const double TerrainAngularDamping = 0.1;

    /// <summary>
    /// One reusable list per world, held in a ConditionalWeakTable so the entry does not keep the
    /// world alive; Tick clears and refills it instead of allocating a new list each call.
    /// </summary>
    private static readonly ConditionalWeakTable<WorldState, List<Vessel>> SnapshotScratch = new();

    /// <summary>
    /// Returns true after a release or a capture. Returns false when the part is not a grabber,
    /// when the join is refused, or when no vessel is in range and the terrain cannot be gripped.
    /// </summary>
    public static bool Toggle(WorldState world, Vessel owner, string partId)
    {
        if (!IsGrabber(owner, partId))
        {
            return false;
        }

        // A successful Remove means the part already held something, so this call is a release: it
        // opens the jaws, wakes the owner and clears Rails.
        if (owner.State.GrabberAnchors.Remove(partId))
        {
            SyncJaws(owner, partId, grabbed: false);
            owner.Sleeping = false;
            owner.Rails = null;
            return true;
        }

        // The part-local point is the part's origin; if blueprint, part or catalog entry cannot be
        // resolved, the vessel origin is used instead.
        Vec2D ownerPart = Vec2D.Zero;
        Vec2D ownerLocal = OwnerAnchorBodyLocal(owner, partId, ownerPart) ?? Vec2D.Zero;
        // ownerPoint is the claw position expressed in the owner's local frame, and
        // FindTargetVessel measures all candidates relative to it.
        LocalFrame ownerFrame = LocalFrame.Around(owner.State);
        Vec2D ownerPoint = ownerFrame.Position(owner.State)
            + VesselCollisionGeometry.BodyLocalToWorld(ownerLocal, owner.State.Angle);
        Vessel? target = FindTargetVessel(world, owner, ownerFrame, ownerPoint);
        if (target is not null)
        {
            // A refused join ends the toggle with no anchor; terrain is not tried in that case.
            if (CraftLockPolicy.JoinRefused(world, owner, target))
            {
                return false;
            }

            // The claw point is stored in the target's body-local coordinates. In a world frame it
            // is first re-expressed relative to the target's primary body at world.EvalTime.
            Vec2D targetPoint = WorldToBodyLocal(
                ownerFrame,
                target,
                ownerFrame.IsWorld
                    ? ReferenceFrame.Position(
                        ownerPoint,
                        owner.PrimaryBody,
                        target.PrimaryBody,
                        world.EvalTime,
                        world.BodyMotion)
                    : ownerPoint);
            // The stored angle includes the claw's current turn; OwnerMinusTargetAngle subtracts
            // the claw turn current at read time.
            owner.State.GrabberAnchors[partId] = new GrabberAnchor
            {
                Kind = GrabberAnchorKind.Vessel,
                PartInstanceId = partId,
                OwnerPartLocalPoint = ownerPart,
                OwnerLocalPoint = ownerLocal,
                TargetVesselId = target.Id,
                TargetLocalPoint = targetPoint,
                OwnerMinusTargetAngle =
                    owner.State.Angle + ClawTurn(owner, partId) - target.State.Angle,
            };
            SyncJaws(owner, partId, grabbed: true);
            owner.Sleeping = false;
            target.Sleeping = false;
            owner.Rails = null;
            target.Rails = null;
            // TargetRootCatalogId is the catalog id of the target's first blueprint part, or null
            // when it has no blueprint or no parts.
            world.SimEvents.Add(new GrabbedEvent
            {
                VesselId = owner.Id,
                TargetVesselId = target.Id,
                TargetRootCatalogId = target.Blueprint?.Parts.Count > 0
                    ? target.Blueprint!.Parts[0].CatalogId : null,
                WasActive = owner == world.ActiveVessel,
            });
            return true;
        }

        // Terrain fallback: the length of this point is compared with a surface radius, so it
        // serves as the claw's distance from the primary body's centre.
        Vec2D ownerFrameAnchor = ownerFrame.ToWorld(ownerPoint);
        double ownerRadius = ownerFrameAnchor.Length;
        // At zero length the polar angle below would be meaningless, so no terrain grab is made.
        if (ownerRadius <= 1e-6)
        {
            return false;
        }

        double angle = Math.Atan2(ownerFrameAnchor.Y, ownerFrameAnchor.X);
        double surfaceRadius = SurfaceContactResolver.ContactRadiusAt(world, owner, angle);
        // Example: surface radius 600000 and claw radius 600001 differ by 1, which is within 1.25,
        // so the grab is captured; at 600002 it is refused.
        if (Math.Abs(ownerRadius - surfaceRadius) > CaptureRangeMetres)
        {
            return false;
        }

        // Only polar angle and radius are stored for the surface point; EnforceTerrain rebuilds
        // the point from them on later passes.
        owner.State.GrabberAnchors[partId] = new GrabberAnchor
        {
            Kind = GrabberAnchorKind.Terrain,
            PartInstanceId = partId,
            OwnerPartLocalPoint = ownerPart,
            OwnerLocalPoint = ownerLocal,
            BodyId = owner.PrimaryBody.Id,
            SurfaceAngle = angle,
            SurfaceRadius = surfaceRadius,
        };
        SyncJaws(owner, partId, grabbed: true);
        owner.Sleeping = false;
        owner.Rails = null;
        // Speed is read at capture, before any damping from later Ticks reduces it.
        world.SimEvents.Add(new TerrainGrabbedEvent
        {
            VesselId = owner.Id,
            PartInstanceId = partId,
            BodyId = owner.PrimaryBody.Id,
            SpeedAtCaptureMetresPerSecond = owner.State.Velocity.Length,
            WasActive = owner == world.ActiveVessel,
        });
        return true;
    }

    /// <summary>
    /// Keeps the deployable list in step with the anchors: added on grab, removed on release.
    /// </summary>
    private static void SyncJaws(Vessel owner, string partId, bool grabbed)
    {
        if (grabbed)
        {
            owner.State.DeployedDeployableIds.Add(partId);
        }
        else
        {
            owner.State.DeployedDeployableIds.Remove(partId);
        }
    }

    /// <summary>Drop every local hold on the given vessel.</summary>
    public static void ReleaseTarget(WorldState world, string targetId)
        => ReleaseTargetExcept(world, targetId, null);

    /// <summary>Drop holds on <paramref name="targetId"/> except those whose
    /// holder is in <paramref name="keep"/>.</summary>
    public static void ReleaseTargetExcept(
        WorldState world, string targetId, IReadOnlySet<Vessel>? keep)
    {
        // Remote vessels and holders in keep are skipped. Matching ids are gathered first and
        // released after the loop, so the anchor collection is not changed while it is enumerated.
        foreach (Vessel vessel in world.Vessels)
        {
            if (vessel.Remote || vessel.State.GrabberAnchors.Count == 0)
            {
                continue;
            }
            if (keep is not null && keep.Contains(vessel))
            {
                continue;
            }

            List<string>? toRelease = null;
            foreach ((string partId, GrabberAnchor anchor) in vessel.State.GrabberAnchors)
            {
                if (anchor.Kind == GrabberAnchorKind.Vessel
                    && anchor.TargetVesselId == targetId)
                {
                    (toRelease ??= []).Add(partId);
                }
            }

            if (toRelease is not null)
            {
                Release(vessel, toRelease);
            }
        }
    }

    /// <summary>Drops vessel holds of remote vessels whose target is no longer
    /// in the world. Holds of local vessels are left alone.</summary>
    public static int ReleaseDanglingDisplayHolds(WorldState world)
    {
        // Only remote vessels are examined. Stale anchors are removed directly without touching
        // DeployedDeployableIds, unlike Release.
        int released = 0;
        foreach (Vessel vessel in world.Vessels)
        {
            if (!vessel.Remote || vessel.State.GrabberAnchors.Count == 0)
            {
                continue;
            }

            List<string>? stale = null;
            foreach ((string partId, GrabberAnchor anchor) in vessel.State.GrabberAnchors)
            {
                if (anchor.Kind != GrabberAnchorKind.Vessel)
                {
                    continue;
                }
                // A vessel anchor with a null target id is treated as dangling, the same as one
                // whose id no longer resolves.
                if (anchor.TargetVesselId is null
                    || world.ById(anchor.TargetVesselId) is null)
                {
                    (stale ??= []).Add(partId);
                }
            }
            if (stale is null)
            {
                continue;
            }
            foreach (string partId in stale)
            {
                vessel.State.GrabberAnchors.Remove(partId);
            }
            // The return value is the total number of anchors removed across all vessels.
            released += stale.Count;
        }
        return released;
    }

    /// <summary>Drop every local vessel hold whose target is missing, remote,
    /// or the holder itself.</summary>
    public static int ReleaseStrandedHolds(WorldState world)
    {
        // Only local vessels are examined; a hold is stranded when its target id is null, the id
        // resolves to nothing, the target is remote, or the hold points at its own holder.
        int released = 0;
        foreach (Vessel vessel in world.Vessels)
        {
            if (vessel.Remote || vessel.State.GrabberAnchors.Count == 0)
            {
                continue;
            }

            List<string>? stranded = null;
            foreach ((string partId, GrabberAnchor anchor) in vessel.State.GrabberAnchors)
            {
                if (anchor.Kind != GrabberAnchorKind.Vessel)
                {
                    continue;
                }

                Vessel? target = anchor.TargetVesselId is null
                    ? null
                    : world.ById(anchor.TargetVesselId);
                if (target is null || target.Remote || ReferenceEquals(target, vessel))
                {
                    (stranded ??= []).Add(partId);
                }
            }
            if (stranded is null)
            {
                continue;
            }
            Release(vessel, stranded);
            released += stranded.Count;
        }
        return released;
    }

    /// <summary>
    /// Removes each listed anchor and opens its jaws. Unlike Toggle's release, it does not wake the
    /// owner or clear Rails.
    /// </summary>
    private static void Release(
        Vessel owner, List<string> partIds)
    {
        for (int i = 0; i < partIds.Count; i++)
        {
            owner.State.GrabberAnchors.Remove(partIds[i]);
            SyncJaws(owner, partIds[i], grabbed: false);
        }
    }

    /// <summary>
    /// Appends the ids of remote vessels held by any anchor of a local vessel. The anchor's kind is
    /// not checked. into is not cleared; ids already present, whether from earlier calls or this
    /// one, are not added again.
    /// </summary>
    public static void RemoteTargetsHeld(WorldState world, List<string> into)
    {
        foreach (Vessel vessel in world.Vessels)
        {
            if (vessel.Remote || vessel.State.GrabberAnchors.Count == 0)
            {
                continue;
            }

            foreach ((_, GrabberAnchor anchor) in vessel.State.GrabberAnchors)
            {
                if (anchor.TargetVesselId is not { } targetId)
                {
                    continue;
                }
                Vessel? target = world.ById(targetId);
                if (target is null || !target.Remote || into.Contains(targetId))
                {
                    continue;
                }
                into.Add(targetId);
            }
        }
    }

    /// <summary>
    /// If no vessel holds an anchor, groups are still rebuilt but not solved and no pruning runs.
    /// </summary>
    public static void Tick(WorldState world)
    {
        if (world.Vessels.Count == 0)
        {
            return;
        }

        bool any = false;
        for (int i = 0; i < world.Vessels.Count; i++)
        {
            if (world.Vessels[i].State.GrabberAnchors.Count > 0)
            {
                any = true;
                break;
            }
        }
        if (!any)
        {
            world.GrabGroups.Build(world);
            return;
        }

        // Indexing must precede pruning because TargetStillHeld resolves targets through
        // GrabGroups.VesselById.
        world.GrabGroups.IndexVessels(world);
        // The pass runs over a copy of the vessel list, and each owner is rechecked with
        // ContainsVessel before use.
        List<Vessel> snapshot = SnapshotScratch.GetValue(
            world, static _ => new List<Vessel>());
        snapshot.Clear();
        if (snapshot.Capacity < world.Vessels.Count)
        {
            snapshot.Capacity = world.Vessels.Count;
        }
        for (int i = 0; i < world.Vessels.Count; i++)
        {
            snapshot.Add(world.Vessels[i]);
        }
        for (int i = 0; i < snapshot.Count; i++)
        {
            Vessel owner = snapshot[i];
            // Pinned owners keep their anchors untouched: no pruning and no terrain enforcement.
            if (!world.ContainsVessel(owner) || owner.Pinned
                || owner.State.GrabberAnchors.Count == 0)
            {
                continue;
            }
            PruneAndGripTerrain(world, owner);
        }
        // Groups are built after pruning, so dropped anchors take no part in Solve.
        world.GrabGroups.Build(world);
        world.GrabGroups.Solve(world);
    }

    /// <summary>Drops anchors whose part is no longer a grabber or whose target
    /// is no longer held, and pins terrain anchors with motion damping.</summary>
    private static void PruneAndGripTerrain(WorldState world, Vessel owner)
    {
        // A part that is no longer a grabber loses its anchor whatever its kind; terrain anchors
        // are otherwise re-enforced with damping, and vessel anchors are dropped when their target
        // is no longer held.
        List<string>? stale = null;
        foreach ((string partId, GrabberAnchor anchor) in owner.State.GrabberAnchors)
        {
            if (!IsGrabber(owner, partId))
            {
                (stale ??= []).Add(partId);
            }
            else if (anchor.Kind == GrabberAnchorKind.Terrain)
            {
                EnforceTerrain(owner, anchor, dampMotion: true);
            }
            else if (!TargetStillHeld(world, owner, anchor))
            {
                (stale ??= []).Add(partId);
            }
        }

        if (stale is null)
        {
            return;
        }
        // Stale anchors are removed after the enumeration and their jaws opened.
        foreach (string partId in stale)
        {
            owner.State.GrabberAnchors.Remove(partId);
            SyncJaws(owner, partId, grabbed: false);
        }
    }

    /// <summary>Position captured terrain anchors without re-selecting the
    /// radius and without damping motion.</summary>
    internal static void PositionTerrainAnchors(WorldState world)
    {
        // Unlike Tick, this neither prunes, damps motion nor touches grab groups; it only
        // re-places owners on their terrain anchors.
        for (int i = 0; i < world.Vessels.Count; i++)
        {
            Vessel owner = world.Vessels[i];
            if (owner.Pinned)
            {
                continue;
            }
            foreach ((string partId, GrabberAnchor anchor) in owner.State.GrabberAnchors)
            {
                if (anchor.Kind == GrabberAnchorKind.Terrain && IsGrabber(owner, partId))
                {
                    EnforceTerrain(owner, anchor, dampMotion: false);
                }
            }
        }
    }

    private static void EnforceTerrain(
        Vessel owner, GrabberAnchor anchor, bool dampMotion = true)
    {
        // If the owner's primary body has changed since capture, the anchor is left in place but
        // not enforced.
        if (anchor.BodyId != owner.PrimaryBody.Id)
        {
            return;
        }
        Vec2D ownerLocal = OwnerAnchorBodyLocal(owner, anchor);
        Vec2D surfacePoint = new(
            Math.Cos(anchor.SurfaceAngle) * anchor.SurfaceRadius,
            Math.Sin(anchor.SurfaceAngle) * anchor.SurfaceRadius);
        // Places the owner so that its rotated claw offset lands exactly on the stored surface
        // point. Example: angle 0 and radius 100 give surface point (100, 0); a body-local offset
        // of (0, 2) at vessel angle 0 puts the position at (100, -2).
        owner.State.Position = surfacePoint
            - VesselCollisionGeometry.BodyLocalToWorld(ownerLocal, owner.State.Angle);
        if (dampMotion)
        {
            owner.State.Velocity *= TerrainVelocityDamping;
            owner.State.AngularVelocity = SpinSettling.Damped(
                owner.State.AngularVelocity, TerrainAngularDamping);
        }
        // Rails and HazardPoint are cleared on every enforcement, damped or not.
        owner.Rails = null;
        owner.HazardPoint = null;
    }

    private static bool TargetStillHeld(
        WorldState world, Vessel owner, GrabberAnchor anchor)
    {
        if (anchor.TargetVesselId is null)
        {
            return false;
        }
        // Looks the target up through the GrabGroups index, so IndexVessels must already have run;
        // the target must also differ from the owner and still be in the world.
        Vessel? target = world.GrabGroups.VesselById(anchor.TargetVesselId);
        return target is not null && target != owner && world.ContainsVessel(target);
    }

    private static Vessel? FindTargetVessel(
        WorldState world, Vessel owner, in LocalFrame frame, Vec2D ownerPoint)
    {
        // Picks the nearest eligible vessel whose contact polygons come within capture range of
        // the claw point; on equal distance the earlier vessel in the list is kept.
        Vessel? best = null;
        double bestDistance = double.PositiveInfinity;
        for (int i = 0; i < world.Vessels.Count; i++)
        {
            Vessel candidate = world.Vessels[i];
            if (candidate.Id == owner.Id || candidate.Ghost
                || !VesselKindPolicy.ParticipatesInVesselContact(candidate)
                || candidate.PrimaryBody != owner.PrimaryBody)
            {
                continue;
            }

            double maxReach = VesselCollisionGeometry.BoundingRadius(candidate)
                + CaptureRangeMetres;
            Vec2D candidatePoint = frame.Position(candidate.State) - ownerPoint;
            // Coarse reject by bounding radius plus capture range. Vessels reported as having
            // articulation skip this reject and always go on to the polygon test.
            if (candidatePoint.LengthSquared > maxReach * maxReach
                && !VesselPoseSnapshot.For(candidate).HasArticulation)
            {
                continue;
            }

            // The capture distance is measured to the candidate's contact
            // polygons rather than to its origin.
            List<VesselCollisionGeometry.WorldPolygon> regions =
                VesselCollisionGeometry.BuildContactPolygons(
                    candidate,
                    candidatePoint,
                    candidate.State.Angle);
            // Distances are squared throughout, so the limit compared is 1.25 squared, 1.5625.
            double distance = double.PositiveInfinity;
            for (int r = 0; r < regions.Count; r++)
            {
                distance = Math.Min(distance,
                    DistanceSquaredFromOrigin(regions[r].Vertices));
            }
            if (distance > CaptureRangeMetres * CaptureRangeMetres
                || distance >= bestDistance)
            {
                continue;
            }
            best = candidate;
            bestDistance = distance;
        }
        return best;
    }

    /// <summary>
    /// Returns the squared distance from the origin to the polygon's boundary, or 0 when the origin
    /// is inside. Inside is found by counting edge crossings of a ray along +X.
    /// </summary>
    private static double DistanceSquaredFromOrigin(Vec2D[] vertices)
    {
        double best = double.PositiveInfinity;
        bool inside = false;
        for (int i = 0; i < vertices.Length; i++)
        {
            Vec2D a = vertices[i];
            Vec2D b = vertices[(i + 1) % vertices.Length];
            Vec2D edge = b - a;
            // Projects the origin onto the edge and clamps t to [0, 1]. Example: a = (1, -1) and b
            // = (1, 1) give edge (0, 2) and t = 2/4 = 0.5, so the closest point is (1, 0) at
            // squared distance 1. A zero-length edge uses t = 0, which is vertex a.
            double t = edge.LengthSquared > 0
                ? Math.Clamp(-a.Dot(edge) / edge.LengthSquared, 0, 1)
                : 0;
            best = Math.Min(best, (a + edge * t).LengthSquared);
            // The sign test guarantees edge.Y is nonzero before dividing. In the example above the
            // crossing is at x = 1, which is positive, so inside flips.
            if ((a.Y > 0) != (b.Y > 0))
            {
                double crossX = a.X - a.Y * edge.X / edge.Y;
                if (crossX > 0) inside = !inside;
            }
        }
        return inside ? 0 : best;
    }

    /// <summary>
    /// False when the vessel has no blueprint, the instance id is not found, or the catalog cannot
    /// resolve the part.
    /// </summary>
    internal static bool IsGrabber(Vessel vessel, string partId)
    {
        GridPart? part = vessel.Blueprint?.ByInstanceId(partId);
        return part != null && PartCatalog.Resolve(part)?.Category == PartCategory.Grabber;
    }

    /// <summary>
    /// The claw's current body-local turn as reported by the vessel's pose snapshot for that part
    /// id.
    /// </summary>
    internal static double ClawTurn(Vessel vessel, string partId)
    {
        return VesselPoseSnapshot.For(vessel).ChunkAngleBodyLocal(partId);
    }

    /// <summary>The stored host minus target angle with the claw's own
    /// current turn removed.</summary>
    internal static double OwnerMinusTargetAngle(
        Vessel owner, GrabberAnchor anchor)
        => anchor.OwnerMinusTargetAngle - ClawTurn(owner, anchor.PartInstanceId);

    /// <summary>
    /// Captures each anchor's angle with the current claw turn removed, or returns null when there
    /// are no anchors. KeepVesselAngles adds back the claw turn current at that later time, so the
    /// relative owner-to-target angle survives a change in the claw's turn.
    /// </summary>
    internal static Dictionary<string, double>? VesselAngles(Vessel owner)
    {
        if (owner.State.GrabberAnchors.Count == 0)
        {
            return null;
        }
        Dictionary<string, double> vesselAngles = new(
            owner.State.GrabberAnchors.Count);
        foreach ((string partId, GrabberAnchor anchor)
            in owner.State.GrabberAnchors)
        {
            vesselAngles[partId] = OwnerMinusTargetAngle(owner, anchor);
        }
        return vesselAngles;
    }

    /// <summary>
    /// Only parts that still have an anchor are rewritten; ids without an anchor are ignored.
    /// </summary>
    internal static void KeepVesselAngles(
        Vessel owner, Dictionary<string, double> vesselAngles)
    {
        foreach ((string partId, double angle) in vesselAngles)
        {
            if (owner.State.GrabberAnchors.TryGetValue(partId, out GrabberAnchor current))
            {
                owner.State.GrabberAnchors[partId] = current.WithAngle(
                    angle + ClawTurn(owner, partId));
            }
        }
    }

    /// <summary>
    /// Anchors without a part-local point, or whose part cannot be resolved now, use the body-local
    /// point stored at capture.
    /// </summary>
    internal static Vec2D OwnerAnchorBodyLocal(Vessel vessel, GrabberAnchor anchor)
    {
        if (anchor.OwnerPartLocalPoint is not { } partLocal)
        {
            return anchor.OwnerLocalPoint;
        }
        return OwnerAnchorBodyLocal(vessel, anchor.PartInstanceId, partLocal)
            ?? anchor.OwnerLocalPoint;
    }

    /// <summary>
    /// Returns null when blueprint, part or catalog definition is missing; callers substitute a
    /// fallback point.
    /// </summary>
    private static Vec2D? OwnerAnchorBodyLocal(
        Vessel vessel, string partId, Vec2D partLocal)
    {
        GridBlueprint? blueprint = vessel.Blueprint;
        GridPart? part = blueprint?.ByInstanceId(partId);
        if (blueprint is null || part is null)
        {
            return null;
        }
        PartDef? def = PartCatalog.Resolve(part);
        if (def is null)
        {
            return null;
        }
        return VesselPoseSnapshot.For(vessel)
            .PartLocalPointBodyLocal(part, def, partLocal);
    }

    /// <summary>
    /// Subtracts the vessel's position in the frame and rotates by the negative vessel angle,
    /// turning a frame point into the vessel's body-local coordinates.
    /// </summary>
    private static Vec2D WorldToBodyLocal(
        in LocalFrame frame, Vessel vessel, Vec2D point)
    {
        Vec2D relative = point - frame.Position(vessel.State);
        double cos = Math.Cos(-vessel.State.Angle);
        double sin = Math.Sin(-vessel.State.Angle);
        return relative.Rotated(cos, sin);
    }
}
