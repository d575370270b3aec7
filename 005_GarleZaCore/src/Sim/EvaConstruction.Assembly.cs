/*
 * Validates one planned weld and, when asked, carries it out, either as a part set down on the
 * ground as a new structure or as a part placed on a vessel. WeldOne builds a fresh part and
 * clears the suit's handling check. For a ground mount it asks GroundSpot for a pose and refusal,
 * then SpawnStructure. For a vessel mount it resolves references against earlier welds in the same
 * plan, then defers to CheckPlacement and either SpawnLoose or ApplyPlace. GroundSpot rests the
 * part on the ground in one of two ways: LieOnGround, which follows the slope between two ground
 * samples, or StandUpright, which fits an upper hull of the ground profile and checks the part
 * will not tip.
 */
using GarleZa.Core.Bodies;
using GarleZa.Core.Colony;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket;
using GarleZa.Core.Rocket.Assemblies;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.Core.Sim;

public static partial class EvaConstruction
{
    /// <summary>
    /// Returns the first refusal found. With apply false it only judges, leaving the world
    /// untouched, and still fills placed and groundCorners so a preview can draw them. result names
    /// the vessel and part instance a successful weld produced, and made holds those of earlier
    /// entries so this entry's references can point at them.
    /// </summary>
    private static EvaBuildRefusal WeldOne(WorldState world, Vessel suit, WeldEntry entry, int index,
        List<WeldMade> made, bool apply, bool preview, string? madeOn, MadeOfKinds madeOf,
        out GridPart? placed, out Maths.Vec2D[]? groundCorners, out WeldMade result)
    {
        // Outs are set before any early return so every refusal path leaves them defined.
        placed = null;
        groundCorners = null;
        result = default;

        // A preview gives each part an id drawn from its entry index, so parts previewed together
        // stay distinct; a real weld starts with the plain id "weld".
        var fresh = WeldPlan.Fresh(entry.Choice, preview ? WeldPartId(index) : "weld");
        // The copy keeps the chosen part and adds only the body and material it was made from.
        if (madeOn != null) fresh = new GridPart(fresh) { MadeOnBodyId = madeOn, MadeOf = madeOf };

        var def = PartCatalog.Resolve(fresh);
        if (def == null) return EvaBuildRefusal.NoSuchPart;

        // Welding is handling, same as every other build command.
        var handling = HandlingRefusal(world, suit, SuitInventory.PartMassKg(fresh));
        if (handling != EvaBuildRefusal.None) return handling;

        if (entry.Mount == WeldMount.Ground)
        {
            var ground = GroundSpot(world, suit, fresh, def, entry, out var spot, out var angle,
                out var corners, out var oriented);
            groundCorners = corners;
            placed = oriented;
            if (ground != EvaBuildRefusal.None || !apply) return ground;

            // A preview takes its vessel id from the entry index rather than from NewStructureId.
            var vesselId = preview ? GroundVesselId(index) : NewStructureId(world, suit);
            SpawnStructure(world, suit, oriented, def, spot, angle, vesselId);
            result = new(vesselId, oriented.InstanceId);
            return EvaBuildRefusal.None;
        }

        // A planned reference points at a part an earlier weld may have made; resolve it
        // before anything else, because a name that points at nothing is worth saying so
        // directly rather than as a placement refusal below.
        var vesselRef = Resolve(entry.VesselRef, made, vessel: true);
        var anchorRef = Resolve(entry.AnchorRef, made, vessel: false);
        // Both references must resolve. Example: a plain id with no matching part, where neither
        // reference is a planned index, gives NoSuchPart; a planned reference that resolves to
        // nothing gives OnUnfitPlannedPart.
        if (vesselRef == null || anchorRef == null)
        {
            // A typo is no part at all; a chain that points forward is a specific mistake.
            if (WeldEntry.PlannedIndex(entry.VesselRef) < 0 && WeldEntry.PlannedIndex(entry.AnchorRef) < 0)
                return EvaBuildRefusal.NoSuchPart;
            return EvaBuildRefusal.OnUnfitPlannedPart;
        }

        var target = world.ById(vesselRef);
        if (target == null) return EvaBuildRefusal.NoSuchCraft;

        // A loose mount places the part against the target but spawns it as its own vessel rather
        // than joining it to the target.
        var looseMount = entry.Mount == WeldMount.Loose;

        // A loose weld may hang off the suit itself; any other target must be editable by the suit.
        var draftingSuitItself = looseMount && ReferenceEquals(target, suit);
        var refusal = draftingSuitItself ? EvaBuildRefusal.None : Editable(world, suit, target);
        if (refusal != EvaBuildRefusal.None) return refusal;

        // The weld is phrased as an ordinary place command so CheckPlacement judges it by the same
        // rules as any other build.
        var command = EvaBuildCommand.Place(vesselRef, "weld", anchorRef,
            entry.X, entry.Y, entry.Rotation, entry.Mirrored);

        var refusedAt = CheckPlacement(world, suit, target, fresh, null, in command,
            out placed, out var insertAt, looseMount);

        // Even a refused placement reports where it would sit, so the crosshair has somewhere
        // to point.
        if (placed != null && insertAt >= 0)
        {
            var placedDef = PartCatalog.Resolve(placed);
            if (placedDef != null)
                groundCorners = ToWorld(target,
                    CandidateCorners(target, insertAt, anchorRef, placed, placedDef));
        }

        // The corners above are already filled, so a refusal or a dry run can return here and
        // still be drawn.
        if (refusedAt != EvaBuildRefusal.None || !apply) return refusedAt;

        if (looseMount)
        {
            // A loose weld becomes a vessel of its own.
            var looseId = preview
                ? GroundVesselId(index)
                : world.SpawnIds?.Next("part-") ?? FreshLooseId(world, suit.Id);
            var spawned = SpawnLoose(world, suit, target, anchorRef, insertAt, placed, looseId);
            // The loose vessel's first part is reported as the welded one.
            result = new(spawned.Id, spawned.Blueprint.Parts[0].InstanceId);
            return EvaBuildRefusal.None;
        }

        // ApplyPlace can still refuse after the checks passed; result then stays at its default.
        var welded = ApplyPlace(world, suit, target, null, placed, insertAt);
        if (welded != EvaBuildRefusal.None) return welded;

        result = new(target.Id, placed.InstanceId);
        return EvaBuildRefusal.None;
    }

    /// <summary>
    /// Same id scheme as a loose weld, under the "structure-" prefix.
    /// </summary>
    private static string NewStructureId(WorldState world, Vessel suit)
        => world.SpawnIds?.Next("structure-") ?? FreshLooseId(world, suit.Id);

    /// <summary>
    /// Where a ground weld's part would sit, and which way up, on its own spot's ground
    /// rather than any vessel's.
    /// </summary>
    private static EvaBuildRefusal GroundSpot(WorldState world, Vessel suit, GridPart fresh,
        PartDef def, WeldEntry entry, out Vec2D spot, out double angle, out Vec2D[]? corners,
        out GridPart oriented)
    {
        // Rotation & 3 keeps quarter turns in 0 to 3: 5 becomes 1, and -1 becomes 3.
        oriented = new GridPart(fresh)
        {
            Rotation = entry.Rotation & 3,
            Mirrored = entry.Mirrored,
        };

        var (w, h) = PartPlacement.RotatedMetres(def, oriented);

        var body = suit.PrimaryBody;
        // Only the direction of the entry's X and Y from the body centre matters; its length is
        // dropped once theta is taken.
        var direction = new Vec2D(entry.X, entry.Y);
        var theta = Math.Atan2(direction.Y, direction.X);
        // The radius is floored at 1 m so the angular offset LieOnGround divides by it stays
        // finite.
        var r = Math.Max(SupportRadiusAt(world, suit, theta), 1d);
        var radial = new Vec2D(Math.Cos(theta), Math.Sin(theta));

        var refusal = entry.AlignSlope
            ? LieOnGround(world, suit, theta, r, radial, w, out var containingBase, out var rawUp,
                out var extraAbove)
            : StandUpright(world, suit, radial, w, h,
                out containingBase, out rawUp, out extraAbove);

        // The angle turns the part so its up axis follows rawUp: rawUp (1,0) has bearing 0 and
        // gives π/2.
        angle = Math.Atan2(rawUp.Y, rawUp.X) + Math.PI / 2d;

        // The centre sits half the height above the base, plus any lift needed to clear ground
        // that bulges above the base line.
        spot = containingBase + rawUp * (extraAbove + h * 0.5);

        corners = DropCorners(spot, angle, w, h);
        // In-ground and overlap tests use corners raised by GroundClearanceMeters; reach and the
        // returned corners use the unraised spot.
        var groundCorners = DropCorners(spot + rawUp * GroundClearanceMeters, angle, w, h);

        // The pose was worked out before any refusal, so the corners are reported even where there
        // is no ground.
        if (body.Gas != null || !ResourceProfile.HasGround(body)) return EvaBuildRefusal.NoGround;

        // Ground rising more than 6 m above the base is reported as NoGround, ahead of the pose's
        // own refusal.
        if (extraAbove > 6d) return EvaBuildRefusal.NoGround;
        if (refusal != EvaBuildRefusal.None) return refusal;
        if (def.LaunchPad != null && PadSettlesTilted(world, suit, radial, w, h,
                entry.AlignSlope, rawUp))
            return EvaBuildRefusal.PadNotLevel;

        if (DistanceToPolygon(suit.State.Position, corners) > ReachMeters)
            return EvaBuildRefusal.OutOfReach;
        if (suit.State.Velocity.Length > MaxRelativeSpeedMps) return EvaBuildRefusal.SuitMoving;

        if (InGround(world, suit, groundCorners)) return EvaBuildRefusal.InTheGround;

        if (OverlapsSuit(suit, groundCorners)) return EvaBuildRefusal.InTheWay;
        if (OverlapsAnotherSuit(world, suit, groundCorners)) return EvaBuildRefusal.Overlaps;
        if (OverlapsOtherVessels(world, suit, suit, groundCorners)) return EvaBuildRefusal.Overlaps;

        return EvaBuildRefusal.None;
    }

    /// <summary>
    /// A slope-aligned pad is judged by the upright pose it would settle into; if StandUpright
    /// refuses that pose, the pad counts as tilted. Otherwise it is tilted when the angle between
    /// up and the radial exceeds MaxWeldedPadTiltRad.
    /// </summary>
    private static bool PadSettlesTilted(WorldState world, Vessel suit, Vec2D radial,
        double w, double h, bool alignSlope, Vec2D up)
    {
        if (alignSlope && StandUpright(world, suit, radial, w, h, out _, out up, out _) != EvaBuildRefusal.None)
            return true;
        return Math.Acos(Math.Clamp(Dot(up, radial), -1d, 1d)) > MaxWeldedPadTiltRad;
    }

    /// <summary>
    /// A pad on a craft is too steep only when its deck exceeds the tilt limit and the craft is
    /// asleep or at rest on support.
    /// </summary>
    private static bool PadOnCraftTooSteep(WorldState world, Vessel target, Vec2D[] worldCorners)
        => DeckTilt(worldCorners) > MaxWeldedPadTiltRad
           && (target.Sleeping || LandingAssessment.IsAtRestOnSupport(world, target, null));

    /// <summary>
    /// A spot where the part lies flat along its own slope, refused when the ground under it
    /// bulges too far above its base.
    /// </summary>
    private static EvaBuildRefusal LieOnGround(WorldState world, Vessel suit, double theta,
        double r, Vec2D radial, double w, out Vec2D baseMid, out Vec2D up, out double lift)
    {
        // Half the width turned into an angle at radius r: w 4 m at r 100 m puts the two samples
        // 0.02 rad either side of theta.
        var offset = w * 0.5 / r;
        var bearing0 = Ground(world, suit, theta - offset);
        var bearing1 = Ground(world, suit, theta + offset);

        // When the two samples coincide the tangent of the radial stands in for the slope.
        var along = (bearing1 - bearing0).Length > 1e-6
            ? (bearing1 - bearing0) / (bearing1 - bearing0).Length
            : new Vec2D(-radial.Y, radial.X);

        up = new Vec2D(along.Y, -along.X);
        // Of the two normals to the slope, the one pointing away from the body centre is kept.
        if (up.X * radial.X + up.Y * radial.Y < 0d) up = -up;

        baseMid = (bearing0 + bearing1) * 0.5;
        lift = 0d;
        // Nine samples across the width find the greatest height of ground above the base line;
        // the lift is never below zero.
        for (var i = 0; i <= 8; i++)
        {
            var p = GroundUnder(world, suit, baseMid + along * (((double)i / 8 - 0.5) * w));
            var m = Dot(p - baseMid, up);
            if (m > lift) lift = m;
        }

        // Up to 1 m of bulge is tolerated and lifted over.
        return lift <= 1d ? EvaBuildRefusal.None : EvaBuildRefusal.GroundBulges;
    }

    /// <summary>
    /// Finds the line the part's base would rest on when set down upright, iterating its fit over
    /// the ground profile.
    /// </summary>
    private static EvaBuildRefusal StandUpright(WorldState world, Vessel suit, Vec2D radial,
        double w, double h, out Vec2D baseMid, out Vec2D up, out double lift)
    {
        var surface = radial * SupportRadiusAt(world, suit, Math.Atan2(radial.Y, radial.X));
        var along = new Vec2D(-radial.Y, radial.X);
        up = radial;

        // Sample count follows the width but is held between 8 and MaxUprightSamples, so the stack
        // buffers stay bounded.
        var samples = Math.Clamp((int)Math.Ceiling(w / UprightSampleSpacingMeters), 8,
            MaxUprightSamples);
        Span<Vec2D> points = stackalloc Vec2D[samples + 1];
        Span<double> alongs = stackalloc double[samples + 1];
        Span<double> ups = stackalloc double[samples + 1];
        Span<int> hull = stackalloc int[samples + 1];

        var pivot = surface;
        // Each pass samples the ground along the current base line and rests the base on the
        // upper-hull edge that spans its centre; at most three passes are made.
        for (var iteration = 0; iteration < 3; iteration++)
        {
            for (var i = 0; i <= samples; i++)
            {
                points[i] = GroundUnder(world, suit,
                    surface + along * (((double)i / samples - 0.5) * w));
                alongs[i] = Dot(points[i] - surface, along);
                ups[i] = Dot(points[i] - surface, up);
            }

            var n = UpperHull(alongs, ups, hull);
            // Without an edge that reaches the centre, the hull's end points define the base.
            var leftSample = hull[0];
            var rightSample = hull[n - 1];
            for (var i = 0; i + 1 < n; i++)
            {
                if (alongs[hull[i + 1]] >= 0d)
                {
                    leftSample = hull[i];
                    rightSample = hull[i + 1];
                    break;
                }
            }

            pivot = points[leftSample];
            var direction = points[rightSample] - pivot;
            if (direction.Length < 1e-9) break;

            var normalized = direction / direction.Length;
            // Stops once the new edge lies within 1e-7 rad of the previous line, meaning the base
            // already rests on it.
            var reachedFoot = Dot(normalized, along) > Math.Cos(1e-7);
            along = normalized;
            up = new Vec2D(along.Y, -along.X);
            if (Dot(up, radial) < 0d) up = -up;
            if (reachedFoot) break;
        }

        // baseMid is the foot of the surface point on the resting line.
        baseMid = pivot + along * Dot(surface - pivot, along);
        lift = 0d;
        // The ground is resampled along the final line; lift is its highest point above that line.
        for (var i = 0; i <= samples; i++)
        {
            var p = GroundUnder(world, suit, baseMid + along * (((double)i / samples - 0.5) * w));
            alongs[i] = Dot(p - baseMid, along);
            ups[i] = Dot(p - baseMid, up);
            if (ups[i] > lift) lift = ups[i];
        }

        var leanRadians = Math.Acos(Math.Clamp(Dot(up, radial), -1d, 1d));
        if (leanRadians > MaxUprightLeanRadians) return EvaBuildRefusal.GroundTooUneven;

        // Samples within UprightContactToleranceMeters of the top are contacts; their spread along
        // the base bounds the support.
        var supportMin = double.PositiveInfinity;
        var supportMax = double.NegativeInfinity;
        for (var i = 0; i <= samples; i++)
        {
            if (ups[i] < lift - UprightContactToleranceMeters) continue;
            if (alongs[i] < supportMin) supportMin = alongs[i];
            if (alongs[i] > supportMax) supportMax = alongs[i];
        }

        var com = baseMid + up * (lift + h * 0.5);
        // Gravity points from the centre of mass toward the body centre, at the origin; the length
        // is floored at 1 to avoid dividing by zero.
        var gravity = -com / Math.Max(com.Length, 1d);
        var denominator = Cross(along, gravity);
        // Solving baseMid + t·along = com + s·gravity by crossing both sides with gravity gives t,
        // where the plumb line from the centre of mass meets the base; parallel lines give 0.
        var pivotDistance = Math.Abs(denominator) < 1e-12
            ? 0d
            : Cross(com - baseMid, gravity) / denominator;
        // The plumb point must lie inside the contacts by a margin of a quarter of their span, at
        // most 0.05 m: a 0.1 m span needs 0.025 m each side.
        var tolerance = Math.Min(0.05, (supportMax - supportMin) * 0.25);
        if (pivotDistance < supportMin + tolerance ||
            pivotDistance > supportMax - tolerance)
            return EvaBuildRefusal.GroundTooUneven;

        return EvaBuildRefusal.None;
    }

    /// <summary>
    /// Upper hull of points sorted by s, with heights in a, written as indices into hull; the count
    /// is returned. A point is kept only while the turn is strictly clockwise, so collinear points
    /// drop: s 0,1,2 with a 0,0,1 gives hull 0,2.
    /// </summary>
    internal static int UpperHull(ReadOnlySpan<double> s, ReadOnlySpan<double> a, Span<int> hull)
    {
        var count = 0;
        for (var i = 0; i < s.Length; i++)
        {
            while (count >= 2)
            {
                var p = hull[count - 2];
                var q = hull[count - 1];
                var cross = (s[q] - s[p]) * (a[i] - a[p]) - (a[q] - a[p]) * (s[i] - s[p]);
                if (cross < 0d) break;
                count--;
            }

            hull[count++] = i;
        }

        return count;
    }

    private static Vec2D Ground(WorldState world, Vessel suit, double theta)
    {
        var radial = new Vec2D(Math.Cos(theta), Math.Sin(theta));
        return radial * SupportRadiusAt(world, suit, theta);
    }

    /// <summary>
    /// Projects a point radially onto the ground beneath or above it.
    /// </summary>
    private static Vec2D GroundUnder(WorldState world, Vessel suit, Vec2D point)
        => Ground(world, suit, Math.Atan2(point.Y, point.X));

    private static double Dot(Vec2D x, Vec2D y) => x.X * y.X + x.Y * y.Y;

    /// <summary>
    /// Positive when y lies counter-clockwise of x.
    /// </summary>
    private static double Cross(Vec2D x, Vec2D y) => x.X * y.Y - x.Y * y.X;

    /// <summary>
    /// A new vessel holding just the welded part, set down at the given spot and angle on the
    /// suit's body.
    /// </summary>
    private static void SpawnStructure(WorldState world, Vessel suit, GridPart part,
        PartDef def, Vec2D spot, double angle, string id)
    {
        // The structure is a one-part blueprint named after the part's definition.
        var blueprint = TankTaperResolver.LockTapers(new GridBlueprint
        {
            Name = def.Name,
            Parts = new[] { part },
        });

        var state = new VesselState
        {
            Velocity = Vec2D.Zero,
            Angle = angle,
            Position = spot,
        };

        var vessel = new Vessel(id, suit.PrimaryBody, state, blueprint, def.Name)
        {
            Kind = VesselKind.Player,
        };

        SeedAddedPart(vessel, part);
        // The new structure's contact persists between steps.
        vessel.ContactPersistent = true;

        world.AddVessel(vessel);
        // Contact between the suit and the new structure is suppressed for 0.75 s of sim time, so
        // the suit is not pushed by what it just set down.
        OrbitalContactResolver.SuppressPair(world, suit.Id, vessel.Id, world.SimTime + 0.75);

        world.SimEvents.Add(new EvaPartDroppedEvent
        {
            VesselId = suit.Id,
            LooseVesselId = vessel.Id,
            PartName = def.Name,
            WorldPosition = spot,
            WasActive = world.ActiveVesselId == suit.Id,
        });
    }
}
