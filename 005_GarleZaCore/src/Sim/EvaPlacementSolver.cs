using System;
using System.Collections.Generic;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.Core.Sim;

#pragma warning disable 8618

/// <summary>
/// Works out what a suit can build on. It lists the craft and stores in reach and the part the suit is aimed
/// at. It also searches for a snapped placement of a held part that the construction gates accept.
/// </summary>
public static class EvaPlacementSolver
{
       /// <summary>
       /// The result of a reach scan. <c>NearestRefusal</c> is why the nearest craft in range cannot be
       /// edited. It is <see cref="EvaBuildRefusal.None"/> when something in reach is editable or nothing
       /// was refused.
       /// </summary>
       public readonly record struct ReachScan(EvaBuildRefusal NearestRefusal);

       /// <summary>How many snap steps the search reaches either way of the first snapped corner.</summary>
       public const int SnapSearchCells = 2;

       // Every snap offset within SnapSearchCells, nearest first; ties by row, then by column.
       private static readonly (int dx, int dy)[] SnapOffsets = BuildSnapOffsets();

       /// <summary>
       /// Scratch list kept per thread, so scans on different threads never share it. A
       /// thread-static field gets no initializer on other threads, so it is created on first use
       /// instead.
       /// </summary>
       [System.ThreadStatic]
       private static List<double> _distances;

       /// <summary>The grid that the corners of a loose part set beside the suit snap to.</summary>
       public const double LoneStepMeters = 0.01;
       /// <summary>The gap kept between the suit and a loose part set beside it.</summary>
       public const double SuitClearanceMeters = 0.05;

       /// <summary>How far the raised corners of a loose part sit above the ones at the suit's feet.</summary>
       private const double ApartLiftMeters = 0.5;
       /// <summary>The most corners tried for a loose part set beside the suit.</summary>
       private const int MaxApartSpots = 5;
       /// <summary>How far from the aim a snapped corner may sit when the loose placement is there to fall
       /// back on.</summary>
       public const double LooseSnapMeters = 0.8;

    // ---------------------------------------------------------------- What is in reach

    private static (int dx, int dy)[] BuildSnapOffsets()
    {
           // A 5 by 5 block of steps less its centre gives 24 offsets. Solve tries the centre
           // corner before these.
           var offsets = new List<(int dx, int dy)>();
           for (var dy = -SnapSearchCells; dy <= SnapSearchCells; dy++)
           for (var dx = -SnapSearchCells; dx <= SnapSearchCells; dx++)
               if (dy != 0 || dx != 0) // the grid's own corner, taken as-is
                    offsets.Add((dx, dy));
           // Ordering by squared distance, then row, then column, puts (0,-1), (-1,0), (1,0),
           // (0,1) first, then the four diagonals.
           offsets.Sort((a, b) =>
           {
               var byDistance = (a.dx * a.dx + a.dy * a.dy).CompareTo(b.dx * b.dx + b.dy * b.dy);
               if (byDistance != 0) return byDistance;
               var byDy = a.dy.CompareTo(b.dy); // the corner is marched across before it is climbed
               return byDy != 0 ? byDy : a.dx.CompareTo(b.dx);
           });
           return offsets.ToArray();
    }



    /// <summary>
    /// Fills <paramref name="into"/> with the editable craft near the suit, nearest first. When none is
    /// editable, it reports the refusal of the nearest craft that was refused.
    /// </summary>
    public static ReachScan CraftInReach(WorldState world, Vessel suit, List<Vessel> into)
    {
        // The caller's list is reused, and anything in it before the call is dropped.
        into.Clear();
        var distances = _distances ?? (_distances = new List<double>());
        distances.Clear();
        var frame = LocalFrame.Around(suit.State);
        var suitPoint = frame.Position(suit.State);
        var nearestRefusal = EvaBuildRefusal.None;
        var nearest = double.PositiveInfinity;

        for (var index = 0; index < world.Vessels.Count; index++)
        {
            var vessel = world.Vessels[index];
            if (ReferenceEquals(vessel, suit) || vessel.Kind == VesselKind.Astronaut || vessel.Blueprint == null) continue;
            // Craft around a different body are never in reach.
            if (!ReferenceEquals(vessel.PrimaryBody, suit.PrimaryBody)) continue;
            // A distance in metres, taken in a frame around the suit, and compared directly with
            // the radius plus 40 m.
            var squared = (frame.Position(vessel.State) - suitPoint).Length;
            // Too far off: the craft's reach radius plus 40 m.
            if (squared > ReachRadius(vessel) + 40.0) continue;
            var blocked = EvaConstruction.Editable(world, suit, vessel);
            if (blocked != EvaBuildRefusal.None)
            {
                // Only refused craft count here, and the nearest wins. On a tie, the one first in
                // world order stays.
                if (squared < nearest)
                {
                   nearest = squared;
                   nearestRefusal = blocked;
                }
                continue;
            }
            // Sorted nearest-first, by insert.
            int spot = distances.Count;
            while (spot > 0 && distances[spot - 1] > squared) spot--;
            // distances and into stay parallel, index for index. The strict > above puts a craft
            // after others at the same distance, so ties keep world order.
            distances.Insert(spot, squared);
	    into.Insert(spot, vessel);
        }
        // Any editable craft in reach hides the refusals, even that of a nearer refused craft.
        return new ReachScan(into.Count > 0 ? EvaBuildRefusal.None : nearestRefusal);
    }

    /// <summary>The radius around a craft used by the reach test: the rigid radius where there is one, else
    /// the craft's bounding radius.</summary>
    public static double ReachRadius(Vessel vessel)
    {
        var rigid = RigidRadius(vessel);
        return rigid >= 0 ? rigid : VesselRuntimePhysics.BoundingRadius(vessel);
    }

    /// <summary>Half the diagonal of a rigid craft's physics bounds, or <b>-1</b> when it has no physics or has
    /// links or joint angles.</summary>
    private static double RigidRadius(Vessel vessel)
    {
           var physics = vessel.Physics;
           if (physics is null || vessel.Structure.Links.Count != 0
               || vessel.State.JointAngle.Count != 0) return -1;
	   // A 3 by 4 m box gives 2.5 m.
	   return .5 * Math.Sqrt(physics.Width * physics.Width + physics.Height * physics.Height);
    }

    /// <summary>The nearest store in reach, measured from the suit to the store's centre.</summary>
    public static (Vessel Vessel, GridPart Part)? NearestCabin(Vessel suit, List<Vessel> craft)
    {
           (Vessel, GridPart)? best = null;
           // Holds a plain distance in metres. The strict test below keeps the first store found
           // on a tie.
           var squared = double.PositiveInfinity;
           Span<Vec2D> corners = stackalloc Vec2D[4];
           foreach (var vessel in craft)
           {
               var runtime = VesselBlueprintRuntimeInfo.Of(vessel.Blueprint!);
               var pose = VesselPoseSnapshot.For(vessel);
               for (var part_index = 0; part_index < runtime.Parts.Count; part_index++)
               {
                   var entry = runtime.Parts[part_index];
                   if (!SuitInventory.IsStore(entry.Def)) continue;
                   pose.PartRectCornersBodyLocal(entry.Part, entry.Def, corners);
                   if (!EvaConstruction.InReach(suit, vessel, corners)) continue;
                   var centre = pose.PartCentreBodyLocal(entry.Part, entry.Def);
                   var distance = (SuitInVesselBody(suit, vessel) - centre).Length;
                   if (distance >= squared) continue;
                   squared = distance;
                   best = (vessel, entry.Part);
               }
           }
           return best;
    }

    /// <summary>
    /// Counts every store part in reach across all listed craft.
    /// </summary>
    public static int StoresInReach(Vessel suit, List<Vessel> craft)
    {
           var stores = 0;
           Span<Vec2D> corners = stackalloc Vec2D[4];
           foreach (var vessel in craft)
           {
               var runtime = VesselBlueprintRuntimeInfo.Of(vessel.Blueprint!);
               var pose = VesselPoseSnapshot.For(vessel);
               for (var part_index = 0; part_index < runtime.Parts.Count; part_index++)
               {
                   var entry = runtime.Parts[part_index];
                   if (!SuitInventory.IsStore(entry.Def)) continue;
                   pose.PartRectCornersBodyLocal(entry.Part, entry.Def, corners);
                   if (EvaConstruction.InReach(suit, vessel, corners)) stores++;
               }
           }
           return stores;
    }

    /// <summary>The named store part on the named craft, when it is a store and in reach.</summary>
    public static (Vessel Vessel, GridPart Part)? StoreInReach(Vessel suit,
        List<Vessel> craft, string vesselId, string partId)
    {
           Span<Vec2D> corners = stackalloc Vec2D[4];
           foreach (var vessel in craft)
           {
               // Only the first craft with this id is looked at. A missing or non-store part ends
               // the search with null instead of moving on.
               if (vessel.Id != vesselId) continue;
               var part = vessel.Blueprint!.ByInstanceId(partId);
               if (part is null) return null;
               var def = PartCatalog.Resolve(part);
               if (def is null || !SuitInventory.IsStore(def)) return null;
               VesselPoseSnapshot.For(vessel).PartRectCornersBodyLocal(part, def, corners);
               return EvaConstruction.InReach(suit, vessel, corners) ? (vessel, part) : null;
           }
           return null;
    }

    /// <summary>The part nearest to <paramref name="aim"/>: the distance to each part's centre less half its
    /// longer side.</summary>
    public static (Vessel Vessel, GridPart Part)? NearestPart(List<Vessel> craft, Vec2D aim,
        Vessel? onlyVessel = null, string? skipPartId = null)
    {
       (Vessel Vessel, GridPart Part)? nearest = null;
       var nearestDistance = double.PositiveInfinity;
       foreach (var vessel in craft)
       {
           // With onlyVessel set, only that craft is searched. skipPartId keeps a moved part from
           // being its own anchor.
           if (onlyVessel is not null && !ReferenceEquals(vessel, onlyVessel)) continue;
           var point = PointInVesselBody(vessel, aim);
           var runtime = VesselBlueprintRuntimeInfo.Of(vessel.Blueprint!);
           var pose = VesselPoseSnapshot.For(vessel);
           for (var part_index = 0; part_index < runtime.Parts.Count; part_index++)
           {
               var entry = runtime.Parts[part_index];
               if (entry.Part.InstanceId == skipPartId) continue;
               var metres = PartOrientation.EffectiveMetres(entry.Def, entry.Part);
               var span = Math.Max(metres.Width, metres.Height);
               // Can be negative. An aim 0.5 m from the centre of a 2 by 1 m part gives 0.5 - 1 =
               // -0.5, so an aim inside a large part beats a small part nearby.
               var distance = (pose.PartCentreBodyLocal(entry.Part, entry.Def) - point).Length - span * .5;
               if (distance >= nearestDistance) continue;
               nearestDistance = distance;
               nearest = (vessel, entry.Part);
           }
       }
       return nearest;
    }

    // ---------------------------------------------------------------- Settling one block

    /// <summary>
    /// The placement for one part that the suit places or moves, built against the part nearest the aim. The
    /// result is a command and its preview. It is the first snapped corner the gates accept. Failing that, a
    /// loose placement where the part would not be attached. Failing both, the first corner tried, refused.
    /// With nothing near the aim, a new part is set loose beside the suit. Null when the part is unknown or
    /// nothing can be proposed.
    /// </summary>
    public static (EvaBuildCommand, EvaConstruction.PlacementPreview)? Solve(WorldState world, Vessel suit,
        List<Vessel> craft, GridPart template, string? itemId, Vessel? movingVessel, string? movingPartId,
        Vec2D aim, int rotation, bool mirrored, string? payerKey = null, double stepMeters = 0.2)
    {
        var def = PartCatalog.Resolve(template);
        if (def is null) return null;
        var hit = NearestPart(craft, aim, movingVessel, movingPartId);
        if (hit is null)
        {
            if (movingPartId is not null || itemId is null) return null;
            return SolveApart(world, suit, def, template, itemId, aim, rotation, mirrored);
        }
        var (vessel, anchor) = hit.Value;
        // & 3 keeps the rotation in 0..3 for any int, negatives too: -1 becomes 3.
        var placed = new GridPart(template) { Rotation = rotation & 3, Mirrored = mirrored };
        var (width, height) = PartPlacement.RotatedMetres(def, placed);
        var target = EvaConstruction.WorldToChunkMeters(vessel, anchor.InstanceId, aim);
        var step = SnapStep(stepMeters);
        // Snaps the lower-left corner of the part centred on the aim. With target X 1.13, width
        // 0.4 and step 0.2: (1.13 - 0.2) / 0.2 = 4.65, which rounds to 5, so x0 = 1.0. Math.Round
        // sends exact halves to the even integer.
        var x0 = Math.Round((target.X - width * .5) / step) * step;
        var y0 = Math.Round((target.Y - height * .5) / step) * step;
        var first = Command(vessel, anchor, itemId, movingPartId, x0, y0, rotation, mirrored, payerKey);
        var firstPreview = EvaConstruction.PreviewPlacement(world, suit, in first);
        if (firstPreview.Refusal == EvaBuildRefusal.None) return (first, firstPreview);
        // Only these refusals may clear at a nearby corner.
        if (firstPreview.Refusal is not (EvaBuildRefusal.Overlaps or EvaBuildRefusal.NotAttached
            or EvaBuildRefusal.OverlapsSuit or EvaBuildRefusal.PushedIntoSurface))
            return (first, firstPreview);

        // A new part that would not be attached may still be placed loose.
        EvaBuildCommand? loose = null;
        if (firstPreview.Refusal == EvaBuildRefusal.NotAttached && movingPartId is null)
        {
            // EvaBuildCommand is a value type, since it is used as Nullable. This copy leaves
            // first as a paid placement.
            loose = first with { Op = EvaBuildOp.PlaceLoose, PayerKey = null };
        }
        var loosePreview = loose is { } looseValue
            ? EvaConstruction.PreviewPlacement(world, suit, in looseValue)
            : default;
        // With an accepted loose fallback, snapped corners must stay within 0.8 m of the aim.
        // Otherwise any of them may be used.
        var reach = loose.HasValue && loosePreview.Refusal == EvaBuildRefusal.None
            ? LooseSnapMeters : double.PositiveInfinity;

        // Grid offsets come before faces, and the first accepted wins, so this order decides where
        // a part lands.
        foreach (var (dx, dy) in SnapOffsets)
        {
            var x = x0 + dx * step;
            var y = y0 + dy * step;
            if (Distance((x, y), width, height, target) > reach) continue;
            var snapped = Command(vessel, anchor, itemId, movingPartId, x, y, rotation, mirrored, payerKey);
            var snappedPreview = EvaConstruction.PreviewPlacement(world, suit, in snapped);
            if (snappedPreview.Refusal == EvaBuildRefusal.None) return (snapped, snappedPreview);
        }

        // Flush fits against the anchor's faces, tried only when no grid offset was accepted.
        var faces = FaceFits(anchor, width, height, target, step);
        if (faces is not null)
        {
            foreach (var (x, y) in faces)
            {
                if (Distance((x, y), width, height, target) > reach) continue;
                var faced = Command(vessel, anchor, itemId, movingPartId, x, y, rotation, mirrored, payerKey);
                var facedPreview = EvaConstruction.PreviewPlacement(world, suit, in faced);
                if (facedPreview.Refusal == EvaBuildRefusal.None) return (faced, facedPreview);
            }
        }

        // The loose command is returned whenever its own preview was not NotAttached, and that
        // includes other refusals.
        if (loose is { } fallback && loosePreview.Refusal != EvaBuildRefusal.NotAttached)
            return (fallback, loosePreview);
        // When nothing was accepted, the first snapped corner is returned with its refusal.
        return (first, firstPreview);
    }

    /// <summary>A new part set loose beside the suit, anchored on its bag. Its first corner is at the aim and
    /// the others clear of the suit. Those are tried only when the first was refused for being in the way.
    /// Returns the first corner accepted, else the first tried.</summary>
    private static (EvaBuildCommand, EvaConstruction.PlacementPreview)? SolveApart(WorldState world, Vessel suit,
        PartDef def, GridPart template, string itemId, Vec2D aim, int rotation, bool mirrored)
    {
        var anchorId = SuitAnchor(suit);
        if (anchorId is null) return null;
        // Sized for the most ApartCorners writes: five when grounded, three when floating. Adding
        // corners there needs a larger MaxApartSpots.
        Span<(double X, double Y)> corners = stackalloc (double X, double Y)[MaxApartSpots];
        var count = ApartCorners(suit, anchorId, def, template, aim, rotation, mirrored, corners);
        (EvaBuildCommand, EvaConstruction.PlacementPreview)? firstTried = null;
        for (var index = 0; index < count; index++)
        {
            var command = EvaBuildCommand.PlaceLoose(suit.Id, itemId, anchorId,
                corners[index].X, corners[index].Y, rotation, mirrored);
            var preview = EvaConstruction.PreviewPlacement(world, suit, in command);
            if (preview.Refusal == EvaBuildRefusal.None) return (command, preview);
            firstTried ??= (command, preview);
            // Only refusals that a shift could clear go on to the corners beside the suit.
            // NotAttached is not among them.
            if (index == 0 && !ClearedApart(preview.Refusal)) break;
        }
        return firstTried;
    }

    private static bool ClearedApart(EvaBuildRefusal refusal) =>
        refusal is EvaBuildRefusal.Overlaps or EvaBuildRefusal.OverlapsSuit or EvaBuildRefusal.PushedIntoSurface;

    /// <summary>The corners to try for a loose part, in the bag's frame. The first is at the aim. A grounded
    /// suit adds corners on the floor beside it, on the aimed side and then the other, each also raised. A
    /// floating suit adds corners just clear of it, toward the aim and away from it.</summary>
    private static int ApartCorners(Vessel suit, string anchorId, PartDef def, GridPart template, Vec2D aim,
        int rotation, bool mirrored, Span<(double X, double Y)> into)
    {
        var (width, height) = PartPlacement.RotatedMetres(def,
            new GridPart(template) { Rotation = rotation & 3, Mirrored = mirrored });
        var target = EvaConstruction.WorldToChunkMeters(suit, anchorId, aim);
        var suitPoint = EvaConstruction.WorldToChunkMeters(suit, anchorId, suit.State.Position);
        var (halfWidth, halfHeight) = EvaConstruction.SuitHalfExtents();
        var clearX = halfWidth + width * .5 + SuitClearanceMeters;
        var clearY = halfHeight + height * .5 + SuitClearanceMeters;
        var offset = target - suitPoint;
        // Without astronaut state, facing counts as -1.
        var facing = suit.State.Astronaut is { } astronaut && astronaut.WalkFacing >= 0 ? 1.0 : -1.0;
        var count = 0;
        into[count++] = LoneCorner(target, width, height);
        if (suit.State.Astronaut?.GroundedThisTick == true || suit.TouchingSurface)
        {
            // An aim within 1 mm of the suit's vertical line falls back to facing.
            var side = Math.Abs(offset.X) > .001 ? Math.Sign(offset.X) : facing;
            // An aim already clear of the suit sideways keeps its X. Otherwise the part's centre
            // goes clearX from the suit's. For example, suit half-width 0.3 and part width 0.4
            // give 0.3 + 0.2 + 0.05 = 0.55 m.
            var x = Math.Abs(offset.X) >= clearX ? target.X : suitPoint.X + side * clearX;
            // The centre sits at the feet plus half the part's height plus 0.05, so the part's
            // bottom is 0.05 m above the suit's feet.
            var y = suitPoint.Y - halfHeight + height * .5 + SuitClearanceMeters;
            into[count++] = LoneCorner(new Vec2D(x, y), width, height);
            into[count++] = LoneCorner(new Vec2D(x, y + ApartLiftMeters), width, height);
            // The far side, flat and raised, is tried last.
            into[count++] = LoneCorner(new Vec2D(suitPoint.X - side * clearX, y), width, height);
            into[count++] = LoneCorner(new Vec2D(suitPoint.X - side * clearX, y + ApartLiftMeters), width, height);
            return count;
        }
        var direction = offset.Length > .001 ? offset / offset.Length : new Vec2D(facing, 0);
        // Steps along the aim direction until the centre reaches the edge of the clear box.
        // Direction (0.6, 0.8) with clearX 0.55 and clearY 1.15 gives min(0.917, 1.4375) = 0.917
        // m. A unit direction always has one component above 1e-9, so the result stays finite.
        var distance = Math.Min(
            Math.Abs(direction.X) > 1e-9 ? clearX / Math.Abs(direction.X) : double.PositiveInfinity,
            Math.Abs(direction.Y) > 1e-9 ? clearY / Math.Abs(direction.Y) : double.PositiveInfinity);
        into[count++] = LoneCorner(suitPoint + direction * distance, width, height);
        into[count++] = LoneCorner(suitPoint - direction * distance, width, height);
        return count;
    }

    /// <summary>
    /// Turns a centre into the lower-left corner, snapped to 1 cm.
    /// </summary>
    private static (double X, double Y) LoneCorner(Vec2D center, double width, double height) =>
        (SnapTo(LoneStepMeters, center.X - width * .5), SnapTo(LoneStepMeters, center.Y - height * .5));

    /// <summary>The suit's bag part, or null when the suit has none.</summary>
    private static string? SuitAnchor(Vessel suit)
    {
        var bagId = SuitInventory.BagPartId(suit);
        return bagId is null || suit.Blueprint?.ByInstanceId(bagId) is null ? null : bagId;
    }

    /// <summary>
    /// Zero, negative, NaN or infinite steps fall back to 0.2 m, so snapping never divides by zero.
    /// </summary>
    private static double SnapStep(double stepMeters) =>
        stepMeters > 0 && double.IsFinite(stepMeters) ? stepMeters : .2;

    /// <summary>
    /// Corners that set the part flush against each of the four faces of <paramref name="anchor"/>, nearest
    /// to <paramref name="center"/> first. Along each face the corner follows the centre and snaps to
    /// <paramref name="step"/>. It is clamped so the part keeps an overlap with the face.
    /// </summary>
    private static IReadOnlyList<(double X, double Y)>? FaceFits(GridPart anchor,
        double width, double height, Vec2D center, double step)
    {
           var def = PartCatalog.Resolve(anchor);
           if (def is null) return null;
           // Each face fit overlaps the anchor's side by at least 0.2 m. In ClampOrMid, lo > hi
           // happens only when the anchor's side plus the part's side is under 0.4 m, and then the
           // part is centred on the anchor.
           const double headroom = .2;
           var rect = PartPlacement.RectMetres(def, anchor);
           var height0 = rect.Y;
           var width0 = rect.X;
           var y1 = rect.HeightMetres;
           var x1 = rect.WidthMetres;
           // rect.X and rect.Y are the anchor's low corner, and Width and Height are its size. x
           // and y are shared by all four faces.
           var y = SnapTo(step, ClampOrMid(center.Y - height * .5, height0 - height + headroom, height0 + y1 - headroom));
           var x = SnapTo(step, ClampOrMid(center.X - width * .5, width0 - width + headroom, width0 + x1 - headroom));
           // Right, left, top and bottom: each corner sets the part touching that face.
           var faces = new[] { (width0 + x1, y), (width0 - width, y), (x, height0 + y1), (x, height0 - height) };
           // Array.Sort is not stable, so faces at equal distance may come in either order.
           Array.Sort(faces, (a, b) => Distance(a, width, height, center).CompareTo(Distance(b, width, height, center)));
           return faces;
    }

    private static double SnapTo(double step, double v) => Math.Round(v / step) * step;

    /// <summary>Clamps <paramref name="v"/> to <em>[<paramref name="lo"/>, <paramref name="hi"/>]</em>, or to its
    /// midpoint where <em>lo &gt; hi</em> (the block is wider than the craft): the suggested face is the craft's
    /// own centre, and the gate decides whether it fits.</summary>
    private static double ClampOrMid(double v, double lo, double hi) =>
           lo > hi ? (lo + hi) * .5 : Math.Clamp(v, lo, hi);

    private static double Distance((double X, double Y) corner, double width, double height, Vec2D center) =>
           (new Vec2D(corner.X + width * .5, corner.Y + height * .5) - center).Length;

    /// <summary>The command for one corner: a move when a built part is being moved, otherwise a placement of
    /// the item paid for by <paramref name="payerKey"/>.</summary>
    private static EvaBuildCommand Command(Vessel target, GridPart anchor, string? itemId, string? movingPartId,
        double x0, double y0, int rotation, bool mirrored, string? payerKey)
    {
        if (movingPartId is null)
        {
            return EvaBuildCommand.Place(target.Id, itemId, anchor.InstanceId, x0, y0, rotation, mirrored)
                with { PayerKey = payerKey };
        }
        return EvaBuildCommand.Move(target.Id, movingPartId, anchor.InstanceId, x0, y0, rotation, mirrored);
    }

    // ---------------------------------------------------------------- Resolving the point under a block

    public static Vec2D PointInVesselBody(Vessel vessel, Vec2D world)
    {
           // Uses the raw world position, unlike SuitInVesselBody, which subtracts in a frame
           // around the craft.
           return (world - vessel.State.Position).Rotated(-vessel.State.Angle);
    }

    private static Vec2D SuitInVesselBody(Vessel suit, Vessel vessel)
    {
       var frame = LocalFrame.Around(vessel.State);
       // Both positions are taken in one frame around the craft before rotating into its body
       // axes.
       return (frame.Position(suit.State) - frame.Position(vessel.State)).Rotated(-vessel.State.Angle);
    }
}
