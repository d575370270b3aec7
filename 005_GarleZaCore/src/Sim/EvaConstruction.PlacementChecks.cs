using System;
using System.Collections.Generic;
using Clipper2Lib;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Core.Rocket.Assemblies;

namespace GarleZa.Core.Sim;

/// <summary>
/// Suit-side construction: placing and removing parts on ANY vessel within reach — the vehicle under
/// repair as much as your own ship. A placement is validated against the target vessel's pose, the
/// ground, every suit and every other vessel; a removal partitions the edited chunk to learn whether
/// it splits the vessel.
/// </summary>
public static partial class EvaConstruction
{
    /// <summary>
    /// Does taking <paramref name="partId"/> out of its chunk actually sever anything? Counted over
    /// MECHANICAL bonds only. The last answer is kept per thread, keyed on the chunk, the part and
    /// the catalogue generation.
    /// </summary>
    private static bool RemovalSplits(Vessel target, string partId)
    {
        Assembly structure = target.Structure;
        int chunkIndex = structure.SegmentOf(partId);
        // A part in no chunk is reported as a split, which is the cautious answer.
        if(chunkIndex < 0) { return true; }
        GridBlueprint chunk = structure.Segments[chunkIndex];
        // A lone part takes its whole chunk with it, so the vessel splits only if other chunks
        // remain. This also guarantees Stripped never gets a single-part chunk.
        if(chunk.Parts.Count == 1) { return structure.Segments.Count > 1; }
        // The chunk is held weakly and matched by reference, so a rebuilt chunk always misses the
        // cache. A catalogue generation change also invalidates it.
        if(_lastRemoval is { Donor: var donorRef, Gone: var gone, Gen: var gen } cached
            && donorRef.TryGetTarget(out var donor) && ReferenceEquals(donor, chunk)
            && gone == partId && gen == PartCatalog.Generation)
        { return cached.Splits; }
        // The chunk may already fall into several mechanical pieces, so a split is judged by the
        // piece count rising, not by reaching 2. Example: 1 piece before and 2 after means the
        // part was a bridge; 1 and 1 means it was a leaf.
        int before = VesselPartitioner.Partition(chunk, VesselPartitioner.MechanicalPair).Count;
        int after = VesselPartitioner.Partition(Stripped(chunk, partId), VesselPartitioner.MechanicalPair).Count;
        _lastRemoval = (new(chunk), partId, PartCatalog.Generation, after > before);
        return after > before;
    }

    /// <summary>
    /// The chunk WITHOUT <paramref name="partId"/>, with its dock bonds and decals filtered down to
    /// the parts that remain.
    /// </summary>
    private static GridBlueprint Stripped(GridBlueprint chunk, string partId)
    {
        var rows = new List<GridPart>(chunk.Parts.Count - 1);
        foreach(GridPart p in chunk.Parts) { if(p.InstanceId != partId) { rows.Add(p); } }
        HashSet<string> keep = BlueprintSurgery.IdSet(rows);
        return chunk.With(null, rows,
            BlueprintSurgery.FilterDockBonds(chunk.DockBonds, keep),
            BlueprintSurgery.FilterDecals(chunk, keep));
    }

    /// <summary>
    /// The EVA guard: within reach, attached, and clear of terrain, every vessel, and every suit.
    /// <paramref name="movingPartId"/> non-null means a REPOSITION — the same part lifted off and set
    /// back down, so its own footprint must not count as overlap.
    /// </summary>
    private static EvaBuildRefusal CheckPlacement(
        WorldState world, Vessel suit, Vessel target, GridPart template,
        string? movingPartId, in EvaBuildCommand command,
        out GridPart placed, out int chunkIndex,
        bool loose = false)
    {
        placed = null!; chunkIndex = -1;
        PartDef? def = PartCatalog.Resolve(template);
        if(def is null) { return EvaBuildRefusal.NoSuchPart; }
        if(IsBuilderOnly(template, def)) { return EvaBuildRefusal.BuilderOnly; }
        GridPart? anchor = target.Blueprint.ByInstanceId(command.AnchorPartId);
        // A part cannot anchor to itself, since its own footprint is skipped below.
        if(anchor is null || anchor.InstanceId == movingPartId) { return EvaBuildRefusal.NoSuchPart; }
        Assembly structure = target.Structure;
        chunkIndex = structure.SegmentOf(anchor.InstanceId);
        if(chunkIndex < 0) { return EvaBuildRefusal.NoSuchPart; }
        GridBlueprint chunk = structure.Segments[chunkIndex];

        // Rotation & 3 folds any integer into quarter turns 0..3, e.g. 5 gives 1 and -1 gives 3.
        // The chunk is non-empty because the anchor is in it, so Parts[0] exists. A reposition
        // keeps its id, so fuel and store lookups still find it.
        var part = PartPlacement.PlacedAt(new GridPart(SuitInventory.Normalize(template))
        {
            InstanceId = movingPartId ?? FreshPartId(target, template.InstanceId),
            Rotation = command.Rotation & 3, Mirrored = command.Mirrored,
            FrameId = chunk.Parts[0].FrameId,
        }, def, command.XMeters, command.YMeters);
        // The candidate is handed out even when a later check refuses it.
        placed = part;

        Vec2D[] corners = CandidateCorners(target, chunkIndex, anchor.InstanceId, part, def);
        if(!InReach(suit, target, corners)) { return EvaBuildRefusal.OutOfReach; }

        // Dropping a part loose off the suit itself: only a fresh loose drop, and only where REACH,
        // GROUND, suits and vessels all allow it.
        if(target == suit)
        {
            if(!loose || movingPartId is not null) { return EvaBuildRefusal.NotHere; }
            // A grid within reach turns the drop away: NotHere when it can be built onto instead.
            EvaBuildRefusal gridRefusal = SuitGridRefusal(world, suit);
            if(gridRefusal != EvaBuildRefusal.None) { return gridRefusal; }
            Vec2D[] wCorners = ToWorld(target, corners);
            if(InGround(world, suit, wCorners)) { return EvaBuildRefusal.InTheGround; }
            if(OverlapsSuit(suit, wCorners)) { return EvaBuildRefusal.InTheWay; }
            if(OverlapsAnotherSuit(world, suit, wCorners)) { return EvaBuildRefusal.Overlaps; }
            return OverlapsOtherVessels(world, target, suit, wCorners)
                ? EvaBuildRefusal.Overlaps : EvaBuildRefusal.None;
        }

        // --- Footprint against the parts of the SAME chunk (one pass). ---
        // Only parts within a 0.4m halo of the footprint join the nearby view; one that touches the
        // footprint marks the placement as landing on the chunk.
        (double x, double y, double width, double height) = PartPlacement.RectMetres(def, part);
        double pad = 0.4;
        var near = new List<GridPart>();
        bool clipsAnother = false;
        (double, double, double, double)[] rects = ChunkRects.Get(chunk);
        for(int i = 0; i < chunk.Parts.Count; i++)
        {
            GridPart p = chunk.Parts[i];
            (double px, double py, double pw, double ph) = rects[i];
            // The moving part's old footprint and zero-width parts never count as neighbours.
            if(p.InstanceId == movingPartId || pw <= 0) { continue; }
            if(px > x + width + pad || px + pw < x - pad || py > y + height + pad || py + ph < y - pad) { continue; }
            near.Add(p);
            // Touching within 1e-6 m counts, so a part that only shares an edge with the footprint
            // still sets clipsAnother.
            if(px <= x + width + 1e-6 && px + pw >= x - 1e-6 && py <= y + height + 1e-6 && py + ph >= y - 1e-6)
            { clipsAnother = true; }
        }
        // The placed part goes in last.
        near.Add(part);
        var nearChunk = chunk.With(null, near);
        var graph = BlueprintContactGraph.Of(nearChunk);
        if(!graph.IndexById.TryGetValue(part.InstanceId, out int partIndex)) { return EvaBuildRefusal.NotHere; }
        // A CLIPPED contact passes only where the pair allows overlap by design; a REAL clip refuses.
        foreach(int ci in graph.ContactIndicesForPart(partIndex))
        {
            BlueprintContactGraph.Contact contact = graph.Contacts[ci];
            if(!contact.Clipped) { continue; }
            PartDef? other = PartCatalog.Resolve(nearChunk.Parts[contact.A == partIndex ? contact.B : contact.A]);
            // A neighbour the catalogue cannot resolve refuses, the same as a real clip.
            if(other is null || !GridBlueprintOverlaps.PairAllowsOverlap(def, other))
            { return EvaBuildRefusal.Overlaps; }
        }
        // This runs while the corners are still in the target's body frame, the same frame
        // PartRectCornersBodyLocal uses. The corners are converted to world only further down.
        if(OverlapsOtherChunks(target, chunkIndex, movingPartId, corners)) { return EvaBuildRefusal.Overlaps; }
        // Attachment is judged only within the nearby view. If the part appears in no member,
        // nothing is refused here.
        foreach(var member in VesselPartitioner.Partition(nearChunk, VesselPartitioner.MechanicalPair))
        {
            if(!member.Contains(part.InstanceId)) { continue; }
            // A part must bond mechanically to at least one other part, unless it is dropped loose.
            if(member.Count < 2 && !loose) { return EvaBuildRefusal.NotAttached; }
            break;
        }
        // A LOOSE drop bonds nothing, so it may not land touching the chunk.
        if(loose && clipsAnother) { return EvaBuildRefusal.NotAttached; }
        // A fuel tank shaped here may not already hold MORE than its capacity — that fuel would
        // spill, and this path mutates no tank levels. A fresh tank takes its template's fill; a
        // reposition keeps its current fuel.
        if(def.Tank is not null && !loose)
        {
            // A fresh tank's fill is the clamped fraction times its capacity. Example: 0.5 of 1000
            // kg gives 500 kg. A reposition uses the fuel the tank holds now.
            double movingFuel = movingPartId is not null && target.State.TankFuelKg.TryGetValue(movingPartId, out double f)
                ? f : Math.Clamp(template.TankFillFraction, 0, 1) * TankTaperResolver.EffectiveFuelCapacity(template, def, null);
            // Resolved as the post-edit part: its own taper decides its own capacity.
            var postTapers = TankTaperResolver.Resolve(nearChunk);
            TankTaper? under = postTapers.TryGetValue(part.InstanceId, out var t) ? t : null;
            // A relative 1e-9 and an absolute 1e-6 kg slack keep rounding from refusing a tank
            // that is exactly full. Example: at 1000 kg capacity, 1000.000002 kg still passes.
            if(movingFuel > TankTaperResolver.EffectiveFuelCapacity(part, def, under) * (1.0 + 1e-9) + 1e-6)
            { return EvaBuildRefusal.FuelWouldSpill; }
        }

        // --- World gates: pad level, ground, suits, other vessels. ---
        corners = ToWorld(target, corners);
        // A LAUNCH PAD must sit on level ground.
        if(def.LaunchPad is not null && !loose && PadOnCraftTooSteep(world, target, corners))
        { return EvaBuildRefusal.PadNotLevel; }

        // The order of these checks decides which refusal is reported when several apply.
        if(InGround(world, suit, corners)) { return EvaBuildRefusal.InTheGround; }
        if(OverlapsSuit(suit, corners)) { return EvaBuildRefusal.InTheWay; }
        if(OverlapsAnotherSuit(world, suit, corners)) { return EvaBuildRefusal.Overlaps; }
        if(OverlapsOtherVessels(world, target, suit, corners)) { return EvaBuildRefusal.Overlaps; }
        // The push check runs only for a reposition on a vessel that is floating.
        if(movingPartId is not null && Floating(target) && PushesIntoNeighbor(world, target, suit, movingPartId, corners))
        { return EvaBuildRefusal.WouldPushIntoCraft; }
        return EvaBuildRefusal.None;
    }

    /// <summary>A vessel that is neither asleep nor touching a surface.</summary>
    private static bool Floating(Vessel target) => !target.Sleeping && !target.TouchingSurface;

    /// <summary>
    /// Moving a part on a floating vessel shifts the vessel by the part's share of its mass. Would
    /// that shift push the candidate, the suit or any other part into a neighbour, another suit or
    /// the ground?
    /// </summary>
    private static bool PushesIntoNeighbor(
        WorldState world, Vessel target, Vessel suit, string movingPartId, Vec2D[] candidateWorld)
    {
        GridPart? moving = target.Blueprint.ByInstanceId(movingPartId);
        // A part the catalogue cannot resolve is taken to cause no push.
        if(moving is null || PartCatalog.Resolve(moving) is not { } def) { return false; }
        Vec2D shift = MoveShift(target, moving, def,
            (candidateWorld[0] + candidateWorld[1] + candidateWorld[2] + candidateWorld[3]) * 0.25);
        // Shifts of 0.25 m or less are ignored.
        if(shift.Length <= 0.25) { return false; }

        // The blueprint still holds the PRE-MOVE rects.
        var pose = VesselPoseSnapshot.For(target);
        // One scratch buffer serves the suit box and then every part in turn.
        Span<Vec2D> corners = stackalloc Vec2D[4];

        var movedCandidate = new Vec2D[4];
        for(int i = 0; i < 4; i++) { movedCandidate[i] = candidateWorld[i] + shift; }
        if(HitsAfterShift(world, target, suit, movedCandidate)) { return true; }

        // The shifted suit is tested only against other vessels, not against other suits or the
        // ground.
        SuitBox(suit, corners);
        for(int i = 0; i < 4; i++) { movedCandidate[i] = corners[i] + shift; }
        if(OverlapsOtherVessels(world, target, suit, movedCandidate)) { return true; }

        foreach(GridPart p in target.Blueprint.Parts)
        {
            if(p.InstanceId == movingPartId || PartCatalog.Resolve(p) is not { } pd) { continue; }
            pose.PartRectCornersBodyLocal(p, pd, corners);
            // Rects come from the pre-move pose: body-local corners are rotated into world, then
            // moved by the shift.
            for(int i = 0; i < 4; i++) { movedCandidate[i] = target.State.Position + corners[i].Rotated(target.State.Angle) + shift; }
            if(HitsAfterShift(world, target, suit, movedCandidate)) { return true; }
        }
        return false;
    }

    private static bool HitsAfterShift(
        WorldState world, Vessel target, Vessel suit, Vec2D[] corners)
        => OverlapsOtherVessels(world, target, suit, corners)
            || OverlapsAnotherSuit(world, suit, corners)
            || InGround(world, suit, corners);

    private static Vec2D MoveShift(Vessel target, GridPart moving, PartDef def, Vec2D toWorld)
    {
        double targetMass = target.Mass;
        // A vessel with zero or negative mass gets no shift, which also avoids dividing by zero.
        if(targetMass <= 0) { return Vec2D.Zero; }
        // Dry mass is taken with the fill at zero and the tank's actual fuel is added from state,
        // so the template's fill fraction is not counted twice. Stored inventory rides along with
        // the part.
        double partMass = SuitInventory.PartMassKg(new GridPart(moving) { TankFillFraction = 0 });
        double movingMass = partMass
            + (target.State.TankFuelKg.TryGetValue(moving.InstanceId, out double fuel) ? fuel : 0)
            + SuitInventory.MassKg(SuitInventory.Store(target, moving.InstanceId));
        // The vessel shifts opposite to the part's move by the part's share of the vessel's mass,
        // and that share is capped at 1. Example: a 200 kg part on a 1000 kg vessel moved 5 m to
        // the right shifts the vessel 1 m to the left.
        return (WorldCenter(target, moving, def) - toWorld) * (Math.Min(movingMass, targetMass) / targetMass);
    }

    /// <summary>Is the new part's footprint inside any OTHER chunk of the same vessel?</summary>
    private static bool OverlapsOtherChunks(
        Vessel target, int chunkIndex, string? movingPartId, ReadOnlySpan<Vec2D> candidate)
    {
        Assembly structure = target.Structure;
        // With a single chunk there is nothing else to overlap.
        if(structure.Segments.Count == 1) { return false; }
        var pose = VesselPoseSnapshot.For(target);
        Span<Vec2D> local = stackalloc Vec2D[4];
        Span<Vec2D> shrunk = stackalloc Vec2D[4];
        // The candidate is shrunk once and reused against every part.
        Shrink(candidate, shrunk);
        for(int i = 0; i < structure.Segments.Count; i++)
        {
            if(i == chunkIndex) { continue; }
            foreach(GridPart p in structure.Segments[i].Parts)
            {
                if(p.InstanceId == movingPartId || PartCatalog.Resolve(p) is not { } def) { continue; }
                pose.PartRectCornersBodyLocal(p, def, local);
                if(ConvexOverlap(shrunk, local)) { return true; }
            }
        }
        return false;
    }

    private static Vec2D[] ToWorld(Vessel target, Vec2D[] body)
    {
        var world = new Vec2D[body.Length];
        for(int i = 0; i < body.Length; i++)
        { world[i] = target.State.Position + body[i].Rotated(target.State.Angle); }
        return world;
    }

    /// <summary>
    /// The ground rule, sampled at the centre, each corner and each edge midpoint. A gas body has no
    /// ground to intersect.
    /// </summary>
    private static bool InGround(WorldState world, Vessel suit, Vec2D[] corners)
    {
        if(suit.PrimaryBody.Gas is not null) { return false; }
        Vec2D centre = (corners[0] + corners[1] + corners[2] + corners[3]) * 0.25;
        if(PointInGround(world, suit, centre)) { return true; }
        for(int i = 0; i < 4; i++)
        {
            Vec2D a = corners[i];
            // (i + 1) & 3 wraps corner 3 back to 0. Nine points are sampled in all: the centre,
            // four corners and four midpoints.
            if(PointInGround(world, suit, a) || PointInGround(world, suit, (a + corners[(i + 1) & 3]) * 0.5))
            { return true; }
        }
        return false;
    }

    private static bool PointInGround(WorldState world, Vessel suit, Vec2D point)
    {
        var body = suit.PrimaryBody;
        double r = point.Length;
        // A radius near zero counts as ground, which also keeps Atan2 away from the origin.
        if(r <= 1e-6) { return true; } // the body's very centre is never reachable
        double theta = Math.Atan2(point.Y, point.X);
        // The rock test runs 5 cm further out than the point, so a footprint may sink up to 5 cm
        // into rock before it counts as buried. The structure test below allows the same 5 cm.
        if(body.IsSolidRockAt(theta, r + 0.05)) { return true; }
        // Below the solid surface of a structure standing at this angle.
        return SurfaceContactResolver.HasStructureFootprintAt(world, suit, theta)
            && r + 0.05 < SurfaceContactResolver.SolidSurfaceRadiusAt(world, suit, theta);
    }

    /// <summary>
    /// Support radius at θ: the cave radius while the suit is inside a cave there, else the higher of
    /// the body's surface and any solid structure surface.
    /// </summary>
    private static double SupportRadiusAt(WorldState world, Vessel suit, double theta)
    {
        var body = suit.PrimaryBody;
        double worldRadius = suit.State.Position.Length;
        // A suit up to 2 m below the cave radius, and below the floor radius, still counts as
        // inside the cave.
        if(body.HasCaves && body.TryCaveAt(theta, out double caveR, out double floorR)
            && worldRadius > caveR - 2.0 && worldRadius < floorR)
        { return caveR; }
        return Math.Max(body.SurfaceRadiusAt(theta), SurfaceContactResolver.SolidSurfaceRadiusAt(world, suit, theta));
    }

    /// <summary>The suit's half extents, from the astronaut part (0.8m by 1.8m when it is missing).</summary>
    public static (double HalfWidth, double HalfHeight) SuitHalfExtents()
    {
        PartDef? astronaut = PartCatalog.TryById("astronaut");
        // The defaults give half extents of 0.4 m by 0.9 m.
        return ((astronaut?.Width ?? 0.8) * 0.5, (astronaut?.Height ?? 1.8) * 0.5);
    }

    /// <summary>
    /// The nearest grid vessel within reach of the suit: NotHere when it can be edited, else its own
    /// refusal; None when no grid is near.
    /// </summary>
    public static EvaBuildRefusal SuitGridRefusal(WorldState world, Vessel suit)
    {
        var frame = LocalFrame.Around(suit.State);
        Vec2D suitLocal = frame.Position(suit.State);
        Vessel? grid = null;
        double nearest = double.PositiveInfinity;
        foreach(Vessel v in world.Vessels)
        {
            // The suit itself is never a grid to build on.
            bool selfish = v == suit;
            if(selfish || v.Ghost) { continue; }
            GridBlueprint? blueprint = v.Blueprint;
            if(blueprint is null || blueprint.Parts is null || blueprint.Parts.Count == 0) { continue; }
            if(v.PrimaryBody != suit.PrimaryBody) { continue; }
            double d = (frame.Position(v.State) - suitLocal).Length;
            // A grid is reachable within its own reach radius plus ReachMeters. On equal distances
            // the first one found is kept.
            if(d <= EvaPlacementSolver.ReachRadius(v) + ReachMeters && d < nearest)
            { grid = v; nearest = d; }
        }
        // A grid that can be edited turns a loose drop away with NotHere, so the part is built
        // onto it instead.
        return grid is null ? EvaBuildRefusal.None
            : Editable(world, suit, grid) switch
            {
                EvaBuildRefusal.None => EvaBuildRefusal.NotHere,
                var refusal => refusal,
            };
    }

    /// <summary>The suit's box in world coordinates, turned with the suit.</summary>
    private static void SuitBox(Vessel suit, Span<Vec2D> into)
    {
        (double halfWidth, double halfHeight) = SuitHalfExtents();
        double angle = suit.State.Angle;
        var xAxis = new Vec2D(Math.Cos(angle), Math.Sin(angle));
        var zAxis = new Vec2D(-Math.Sin(angle), Math.Cos(angle));
        Vec2D centre = suit.State.Position;
        // Corners go around the box in order, which SeparatedOnAxes edges and the diagonal test in
        // OverlapsAnotherSuit depend on.
        into[0] = centre - xAxis * halfWidth - zAxis * halfHeight;
        into[1] = centre + xAxis * halfWidth - zAxis * halfHeight;
        into[2] = centre + xAxis * halfWidth + zAxis * halfHeight;
        into[3] = centre - xAxis * halfWidth + zAxis * halfHeight;
    }

    /// <summary>
    /// Does the footprint, shrunk 2cm toward its centre so edge-sharers pass as neighbours, overlap
    /// the suit's box? A clipped suit blocks nothing.
    /// </summary>
    private static bool OverlapsSuit(Vessel suit, Vec2D[] world)
    {
        if(AstronautClipResolver.IsClipped(suit)) { return false; }
        Span<Vec2D> box = stackalloc Vec2D[4];
        Span<Vec2D> shrunk = stackalloc Vec2D[4];
        SuitBox(suit, box);
        // Only the footprint is shrunk; the suit's box keeps its full size.
        Shrink(world, shrunk);
        return ConvexOverlap(shrunk, box);
    }

    private static bool OverlapsAnotherSuit(WorldState world, Vessel suit, Vec2D[] corners)
    {
        foreach(Vessel other in world.Vessels)
        {
            if(other.Kind != VesselKind.Astronaut || other == suit || other.PrimaryBody != suit.PrimaryBody) { continue; }
            // A suit is < 2m across, so only one whose centre is within 2m of the footprint can touch.
            if((other.State.Position - (corners[0] + corners[2]) * 0.5).Length
                >= (corners[2] - corners[0]).Length * 0.5 + 2.0) { continue; }
            if(OverlapsSuit(other, corners)) { return true; }
        }
        return false;
    }

    /// <summary>
    /// Vessel overlap: only those whose centre sits within their own bounding radius + 2m of the
    /// footprint get their parts tested — the rest can't touch.
    /// </summary>
    private static bool OverlapsOtherVessels(
        WorldState world, Vessel target, Vessel suit, Vec2D[] worldCorners)
    {
        Vec2D center = (worldCorners[0] + worldCorners[1] + worldCorners[2] + worldCorners[3]) * 0.25;
        Span<Vec2D> local = stackalloc Vec2D[4]; // shared across every vessel and part
        Span<Vec2D> shrunk = stackalloc Vec2D[4];
        Span<Vec2D> partCorners = stackalloc Vec2D[4];
        foreach(Vessel other in world.Vessels)
        {
            // Astronauts are left to the suit checks. Vessels around another body are skipped.
            if(other == target || other == suit || other.Kind == VesselKind.Astronaut || other.Blueprint is null
                || other.PrimaryBody != target.PrimaryBody) { continue; }
            double reach = VesselRuntimePhysics.Of(other).BoundingRadius + 2.0;
            if((other.State.Position - center).Length > reach) { continue; }
            // The footprint is moved into the other vessel's body frame once, and then compared
            // with all of its parts.
            for(int i = 0; i < 4; i++)
            { local[i] = (worldCorners[i] - other.State.Position).Rotated(-other.State.Angle); }
            Shrink(local, shrunk);
            var pose = VesselPoseSnapshot.For(other);
            foreach(GridPart p in other.Blueprint.Parts)
            {
                if(PartCatalog.Resolve(p) is not { } def) { continue; }
                pose.PartRectCornersBodyLocal(p, def, partCorners);
                if(ConvexOverlap(shrunk, partCorners)) { return true; }
            }
        }
        return false;
    }

    private static void Shrink(ReadOnlySpan<Vec2D> corners, Span<Vec2D> into)
    {
        Vec2D center = (corners[0] + corners[1] + corners[2] + corners[3]) * 0.25;
        for(int i = 0; i < 4; i++)
        {
            Vec2D toward = corners[i] - center;
            double distance = toward.Length;
            // Each corner moves 2 cm toward the centre along its diagonal. Example: a corner 1 m
            // out ends 0.98 m out. Corners within 2 cm of the centre collapse onto it.
            into[i] = distance <= 0.02 ? center : center + toward * ((distance - 0.02) / distance);
        }
    }

    private static bool ConvexOverlap(ReadOnlySpan<Vec2D> a, ReadOnlySpan<Vec2D> b)
        => !SeparatedOnAxes(a, b) && !SeparatedOnAxes(b, a);

    /// <summary>True if a's edge normals separate the two quads (so they don't overlap).</summary>
    private static bool SeparatedOnAxes(ReadOnlySpan<Vec2D> a, ReadOnlySpan<Vec2D> b)
    {
        for(int i = 0; i < a.Length; i++)
        {
            Vec2D edge = a[(i + 1) % a.Length] - a[i];
            Vec2D axis = new(-edge.Y, edge.X);
            // Degenerate edges give no axis and are skipped.
            if(axis.LengthSquared < 1e-18) { continue; }
            double aMin = double.PositiveInfinity, aMax = double.NegativeInfinity;
            double bMin = double.PositiveInfinity, bMax = double.NegativeInfinity;
            for(int j = 0; j < a.Length; j++)
            {
                double projection = a[j].X * axis.X + a[j].Y * axis.Y;
                if(projection < aMin) { aMin = projection; }
                if(projection > aMax) { aMax = projection; }
            }
            for(int j = 0; j < b.Length; j++)
            {
                double projection = b[j].X * axis.X + b[j].Y * axis.Y;
                if(projection < bMin) { bMin = projection; }
                if(projection > bMax) { bMax = projection; }
            }
            // The test uses <= so quads whose projections only touch count as separated. Parts
            // sharing an edge are therefore not an overlap. The axis is left unnormalised because
            // both ranges use the same axis.
            if(aMax <= bMin || bMax <= aMin) { return true; }
        }
        return false;
    }


    // --------------------------------------------------------------------
    // Geometry helpers shared with the command paths
    // --------------------------------------------------------------------

    /// <summary>A world point in the metre grid of the anchor part's chunk.</summary>
    public static Vec2D WorldToChunkMeters(Vessel target, string anchorPartId, Vec2D worldPoint)
    {
        Assembly structure = target.Structure;
        (double bboxCentreX, double bboxCentreZ) = GridBlueprintPhysics
            .Of(structure.Segments[Math.Max(0, structure.SegmentOf(anchorPartId))]).BboxCentre;
        Vec2D anchorLocal = (worldPoint - target.State.Position).Rotated(-target.State.Angle);
        Vec2D chunkLocal = VesselPoseSnapshot.For(target).ChunkToBodyLocal(anchorPartId).Unapply(anchorLocal);
        // This is the inverse of CandidateCorners: the grid's y runs opposite to body y, so it is
        // negated again and the bounding-box centre is added back.
        return new(chunkLocal.X + bboxCentreX, -chunkLocal.Y + bboxCentreZ);
    }

    /// <summary>The candidate footprint's four corners in the TARGET's body frame.</summary>
    public static Vec2D[] CandidateCorners(
        Vessel target, int chunkIndex, string anchorPartId, GridPart part, PartDef def)
    {
        (double bboxCentreX, double bboxCentreZ) = GridBlueprintPhysics.Of(target.Structure.Segments[chunkIndex]).BboxCentre;
        (double x, double y, double width, double height) = PartPlacement.RectMetres(def, part);
        var toChunk = VesselPoseSnapshot.For(target).ChunkToBodyLocal(anchorPartId);
        return
        [
            toChunk.Apply(new(x - bboxCentreX, -(y - bboxCentreZ))),
            toChunk.Apply(new(x + width - bboxCentreX, -(y - bboxCentreZ))),
            toChunk.Apply(new(x + width - bboxCentreX, -(y + height - bboxCentreZ))),
            toChunk.Apply(new(x - bboxCentreX, -(y + height - bboxCentreZ))),
        ];
    }

    /// <summary>An existing part's footprint corners in the TARGET's body frame.</summary>
    public static Vec2D[] PartCorners(Vessel target, GridPart part, PartDef def)
        => VesselPoseSnapshot.For(target).PartRectCornersBodyLocal(part, def);

    /// <summary>
    /// Reach is measured from the suit to the footprint's nearest edge, in the target's frame.
    /// </summary>
    public static bool InReach(Vessel suit, Vessel target, ReadOnlySpan<Vec2D> corners)
    {
        var frame = LocalFrame.Around(target.State);
        // The suit's offset is turned into the target's body frame, the same frame as the corners.
        double eye = DistanceToPolygon((frame.Position(suit.State) - frame.Position(target.State))
            .Rotated(-target.State.Angle), corners);
        return eye <= ReachMeters;
    }
}
