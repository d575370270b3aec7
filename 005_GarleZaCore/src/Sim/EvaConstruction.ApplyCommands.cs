/*
 * Applies the suited player's build actions to the world: taking parts off vessels into the suit's
 * bag, welding bag parts onto a vessel's chunks, moving parts, dropping or spawning loose one-part
 * vessels, storing and retrieving cabin items, conjuring parts and repacking parachutes. Each
 * Apply method returns EvaBuildRefusal.None on success or a refusal code. Edits to a vessel go
 * through Rebuild with a per-chunk dictionary of replacement blueprints keyed by segment index.
 * Mass and momentum are handed between suit and vessel through CatchInSuit and HandOver. Each
 * completed action adds an event to world.SimEvents, with WasActive recording whether the suit was
 * the active vessel.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GarleZa.Core.Bodies;
using GarleZa.Core.Colony;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket;
using GarleZa.Core.Rocket.Assemblies;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.Core.Sim;

/// <summary>
/// Construction and parts handling for the suited player: taking, placing, moving, dropping,
/// storing and retrieving parts.
/// </summary>
public static partial class EvaConstruction
{
    /// <summary>Distance from <paramref name="p"/> to the nearest edge of a convex polygon; zero when <paramref name="p"/> lies inside it.</summary>
    internal static double DistanceToPolygon(Vec2D p, ReadOnlySpan<Vec2D> poly)
    {
        // The point's side of every edge is tracked both ways, so the polygon may wind either way.
        // A point exactly on an edge line clears neither flag.
        bool inside = true, outside = true;
        double best = double.PositiveInfinity;
        for (int k = 0; k < poly.Length; k++)
        {
            // The next vertex wraps to index 0, so the last edge closes the polygon.
            Vec2D a = poly[k], ab = poly[(k + 1) % poly.Length] - a;
            // The sign of this 2D cross product says which side of edge a→ab the point lies on.
            double cross = ab.X * (p.Y - a.Y) - ab.Y * (p.X - a.X);
            if (cross < 0) inside = false;
            if (cross > 0) outside = false;
            // Projects p onto the edge and clamps to the segment. An edge of near-zero length is
            // treated as its start vertex. Example with the unit square and p=(2,0.5): the edge
            // (1,0)→(1,1) gives t=0.5, the nearest point (1,0.5) and distance 1.
            double t = ab.LengthSquared <= 1e-18
                ? 0
                : Math.Clamp(((p - a).X * ab.X + (p - a).Y * ab.Y) / ab.LengthSquared, 0, 1);
            best = Math.Min(best, (a + ab * t - p).Length);
        }
        // Zero is returned when every cross product agreed in sign or was zero. Otherwise the
        // smallest edge distance is returned.
        return inside || outside ? 0 : best;
    }

    /// <summary>The bag form of a part taken off a vessel: its live tank fill, battery charge, engine and deploy state travel with it.</summary>
    public static GridPart TemplateOf(Vessel vessel, GridPart part)
    {
        // A null def skips all live-state lookups, and the blueprint's own fractions and flags go
        // into the bag.
        PartDef def = PartCatalog.Resolve(part);
        // A flying tank's level lives in the runtime bank; its blueprint fraction is only the spawn instruction.
        double fuel = part.TankFillFraction;
        double charge = part.BatteryFillFraction;
        GridPart t = part;
        if (def != null)
        {
            if (def.Tank != null)
            {
                // The fraction is measured against the capacity resolved with no taper passed. The
                // fallback kilograms use the taper resolved from the blueprint. Example: fill 0.5,
                // tapered capacity 80 and no-taper capacity 100 give 40 kg and a bag fraction of
                // 0.4.
                double capacity = TankTaperResolver.EffectiveFuelCapacity(part, def, null);
                if (!vessel.State.TankFuelKg.TryGetValue(part.InstanceId, out double kg))
                {
                    // Not yet live (never flown): its spawn fraction, on the shape's own capacity.
                    TankTaper taper = vessel.Blueprint != null
                        && TankTaperResolver.Resolve(vessel.Blueprint).TryGetValue(part.InstanceId, out var t2) ? t2 : null;
                    kg = Math.Clamp(part.TankFillFraction, 0, 1) * TankTaperResolver.EffectiveFuelCapacity(part, def, taper);
                }
                // A zero or negative capacity yields an empty tank rather than a division by zero.
                fuel = capacity > 0 ? kg / capacity : 0;
            }
            if (def.MaxChargeKwh > 0d)
            {
                double capacity = BatteryNetwork.EffectiveMaxChargeKwh(part, def);
                // Without a live charge entry, or with zero capacity, the blueprint's battery
                // fraction is kept.
                if (capacity > 0 && vessel.State.BatteryChargeKwh.TryGetValue(part.InstanceId, out double kwh))
                    charge = kwh / capacity;
            }
            // Engine and deploy flags come from the runtime sets only for parts that have those
            // specs. A copy of the part is made only when a flag differs, so otherwise the
            // original instance is templated.
            bool engine = def.Engine == null ? part.EngineEnabled : !vessel.State.DisabledEngineIds.Contains(part.InstanceId);
            bool deployed = def.Deploy == null ? part.DeployedAtSpawn : vessel.State.DeployedDeployableIds.Contains(part.InstanceId);
            if (engine != part.EngineEnabled || deployed != part.DeployedAtSpawn)
                t = new GridPart(part) { EngineEnabled = engine, DeployedAtSpawn = deployed };
        }
        return SuitInventory.Template(t, fuel, charge);
    }

    /// <summary>A new part id not yet used in the target's blueprint.</summary>
    public static string FreshPartId(Vessel target, string preferred)
    {
        GridBlueprint bp = target.Blueprint;
        // An id counts as taken when the target's blueprint already holds a part under it.
        return SuitInventory.UniqueId(id => bp.ByInstanceId(id) != null, preferred, "eva");
    }

    /// <summary>A deployable the crew works by hand: one that moves, is no grabber, and serves an extractor, an anchor or a solar panel.</summary>
    public static bool HandDeploys(PartDef def)
    {
        DeployableSpec deploy = def.Deploy;
        // Requires all three: a deploy spec with motion, no grabber, and at least one of
        // extractor, anchor or solar.
        return deploy is { HasMotion: true }
            && def.Grabber == null
            && (def.Extractor != null || def.Anchor != null || def.Solar != null);
    }

    private static EvaBuildRefusal ApplyToggle(WorldState world, Vessel target, string partId)
    {
        // The target is woken from warp suspension before the deployable is toggled. A toggle is
        // never refused here.
        target.SuspendedByWarp = false;
        PilotCommandResolver.ToggleDeployable(world, target, partId);
        return EvaBuildRefusal.None;
    }

    /// <summary>Take a part off the target into the suit's bag; the last part of a vessel takes the whole vessel.</summary>
    private static EvaBuildRefusal ApplyTake(WorldState world, Vessel suit, Vessel target, string partId)
    {
        // The template, world centre, point velocity and suit mass are all read before the part
        // leaves the vessel, because the removal invalidates the part's place in the blueprint and
        // its runtime entries.
        GridBlueprint bp = target.Blueprint;
        GridPart part = bp.ByInstanceId(partId);
        GridPart template = TemplateOf(target, part);
        PartDef def = PartCatalog.Resolve(part);
        Vec2D center = WorldCenter(target, part, def);
        Vec2D velocity = PointVelocity(target, center);
        double suitMass = suit.Mass;
        target.SuspendedByWarp = false;
        // A one-part vessel is removed from the world outright instead of being rebuilt empty.
        if (bp.Parts.Count == 1)
        {
            // The vessel the player is flying is never taken away whole.
            if (world.ActiveVesselId == target.Id)
                return EvaBuildRefusal.NotHere;
            world.RemoveVessel(target);
        }
        else
        {
            Assembly structure = target.Structure;
            // Only the segment holding the part is edited. The removed id is passed to Rebuild,
            // and a failed rebuild refuses with NotHere before the bag is touched.
            int segmentIndex = structure.SegmentOf(partId);
            GridBlueprint segment = structure.Segments[segmentIndex];
            var edits = new Dictionary<int, GridBlueprint> { [segmentIndex] = Stripped(segment, partId) };
            if (!Rebuild(world, target, edits, partId, null))
                return EvaBuildRefusal.NotHere;
            // Runtime entries under the id are cleared only after a successful rebuild, then
            // physics is recomputed for the smaller shape.
            VesselRuntimeState.RemovePart(target.State, partId);
            target.RebuildPhysics();
        }
        SuitInventory.SetBag(suit, SuitInventory.Add(SuitInventory.Bag(suit), template));
        // The part joins the suit carrying the velocity its point had on the spinning vessel. The
        // suit's mass from before the take is passed, so the catch can weigh both velocities.
        CatchInSuit(suit, suitMass, SuitInventory.PartMassKg(template), velocity);
        world.SimEvents.Add(new EvaPartTakenEvent
        {
            VesselId = suit.Id,
            TargetVesselId = target.Id,
            PartName = def.Name,
            WorldPosition = center,
            WasActive = world.ActiveVesselId == suit.Id,
        });
        return EvaBuildRefusal.None;
    }

    /// <summary>Weld a part into the target's chunk; a bag item is spent when <paramref name="itemId"/> is given.</summary>
    private static EvaBuildRefusal ApplyPlace(WorldState world, Vessel suit, Vessel target, string itemId, GridPart placed, int chunkIndex, bool stage = true)
    {
        GridBlueprint chunk = target.Structure.Segments[chunkIndex];
        // The placed part is appended to a copy of the chunk's parts. The other With arguments are
        // passed as null or default.
        var parts = new List<GridPart>(chunk.Parts) { placed };
        var edits = new Dictionary<int, GridBlueprint>
        {
            [chunkIndex] = chunk.With(null, parts, null, null, null, null, false, default(double?), null, null, null),
        };
        // Any runtime state kept under the placed part's id is cleared before the rebuild.
        // SeedAddedPart then sets it up afresh after the rebuild.
        VesselRuntimeState.RemovePart(target.State, placed.InstanceId);
        target.SuspendedByWarp = false;
        // The bag item is spent only after the rebuild succeeds, so a NotHere refusal leaves the
        // bag as it was.
        if (!Rebuild(world, target, edits, null, placed.InstanceId))
            return EvaBuildRefusal.NotHere;
        SeedAddedPart(target, placed);
        // When stage is false, StageAddedPart is not called at all.
        bool staged = stage && StageAddedPart(target, placed);
        if (itemId != null)
            SuitInventory.SetBag(suit, SuitInventory.RemoveOne(SuitInventory.Bag(suit), itemId, out _));
        PartDef def = PartCatalog.Resolve(placed);
        if (def != null)
            HandOver(target, SuitInventory.PartMassKg(placed), suit.State.Velocity, WorldCenter(target, placed, def));
        RaisePlaced(world, suit, target, placed, false, staged);
        return EvaBuildRefusal.None;
    }

    /// <summary>Move a part of the target to a new spot, keeping a floating vessel's centre of mass and angular momentum.</summary>
    private static EvaBuildRefusal ApplyMove(WorldState world, Vessel suit, Vessel target, string partId, GridPart placed, int chunkIndex)
    {
        Assembly structure = target.Structure;
        int fromIndex = structure.SegmentOf(partId);
        var edits = new Dictionary<int, GridBlueprint>();
        // Within one chunk the part is replaced in place, keeping list order. Across chunks it is
        // stripped from the old segment and appended to the new one, so both segments are edited
        // in the same rebuild.
        if (fromIndex == chunkIndex)
        {
            GridBlueprint chunk = structure.Segments[chunkIndex];
            var parts = new List<GridPart>(chunk.Parts.Count);
            foreach (GridPart part in chunk.Parts)
                parts.Add(part.InstanceId == partId ? placed : part);
            // The moved part's old bonds are dropped.
            var bonds = new List<DockBond>(chunk.DockBonds.Count);
            foreach (DockBond bond in chunk.DockBonds)
            {
                if (bond.A != partId && bond.B != partId)
                    bonds.Add(bond);
            }
            // Passing the filtered bonds here replaces the chunk's bond list. In the cross-chunk
            // branch null is passed instead.
            edits[chunkIndex] = chunk.With(null, parts, bonds, null, null, null, false, default(double?), null, null, null);
        }
        else
        {
            edits[fromIndex] = Stripped(structure.Segments[fromIndex], partId);
            GridBlueprint chunk = structure.Segments[chunkIndex];
            edits[chunkIndex] = chunk.With(null, new List<GridPart>(chunk.Parts) { placed }, null, null, null, null, false, default(double?), null, null, null);
        }
        target.SuspendedByWarp = false;
        // Spin, moment of inertia, centre of mass, its velocity and the floating flag are sampled
        // before Rebuild, because the rebuild changes all of them.
        double spin = target.State.AngularVelocity;
        double inertiaBefore = VesselRuntimePhysics.Of(target).MomentOfInertia;
        Vec2D centerBefore = CenterOfMass(target);
        Vec2D centerVelocity = PointVelocity(target, centerBefore);
        bool floating = Floating(target);
        if (!Rebuild(world, target, edits, null, placed.InstanceId))
            return EvaBuildRefusal.NotHere;
        // Fuel for the moved part is clamped, and a motion deployable with a recorded fraction
        // restarts fully retracted at 0.
        ClampFuel(target, placed.InstanceId);
        if (PartCatalog.Resolve(placed) is { Deploy: { HasMotion: true } }
            && target.State.DeployableFraction.ContainsKey(placed.InstanceId))
            target.State.DeployableFraction[placed.InstanceId] = 0d;
        target.RebuildPhysics();
        // A vessel that is not floating keeps its new centre of mass where the rebuild put it.
        if (floating)
        {
            // Adrift, the centre of mass stays where it was; the suit moves along with the vessel.
            Vec2D shift = centerBefore - CenterOfMass(target);
            // Rails are cleared on both vessels after the shift.
            target.State.MoveBy(shift);
            target.Rails = null;
            suit.State.MoveBy(shift);
            suit.Rails = null;
        }
        double inertiaAfter = VesselRuntimePhysics.Of(target).MomentOfInertia;
        // The correction is skipped when the vessel was not spinning or either inertia is zero.
        if (spin != 0d && inertiaBefore > 0d && inertiaAfter > 0d)
        {
            // Angular momentum is kept across the change of shape.
            double newSpin = spin * inertiaBefore / inertiaAfter;
            target.State.AngularVelocity = newSpin;
            // The reference velocity is chosen so the new centre of mass still moves at the
            // velocity the old one had. The spin velocity of the centre's offset from Position is
            // subtracted for that.
            target.State.Velocity = centerVelocity - Vec2D.SpinVelocity(newSpin, CenterOfMass(target) - target.State.Position);
            target.Rails = null;
        }
        RaisePlaced(world, suit, target, placed, true, false);
        return EvaBuildRefusal.None;
    }

    /// <summary>Drop a bag item beside the suit as a loose one-part vessel.</summary>
    private static EvaBuildRefusal ApplyDrop(WorldState world, Vessel suit, string itemId)
    {
        IReadOnlyList<InventoryItem> bag = SuitInventory.Bag(suit);
        // The bag item is found before the drop spot is searched. The item is removed only once a
        // spot is found, so NoRoom leaves the bag unchanged.
        int index = SuitInventory.IndexOf(bag, itemId);
        GridPart part = bag[index].Part;
        PartDef def = PartCatalog.Resolve(part);
        if (!FindDropSpot(world, suit, part, def, out Vec2D spot, out double angle))
            return EvaBuildRefusal.NoRoom;
        SuitInventory.SetBag(suit, SuitInventory.RemoveOne(bag, itemId, out _));
        // The loose vessel's only part sits at grid origin.
        var loosePart = new GridPart(part) { GridX = 0L, GridY = 0L };
        GridBlueprint blueprint = TankTaperResolver.LockTapers(new GridBlueprint { Name = def.Name, Parts = new[] { loosePart } });
        var state = new VesselState { Velocity = suit.State.Velocity, Angle = angle, Position = spot };
        // World spawn ids are used when present, otherwise a fresh loose id based on the suit's
        // id. The loose vessel inherits the suit's velocity, primary body and player kind.
        var loose = new Vessel(world.SpawnIds?.Next("part-") ?? FreshLooseId(world, suit.Id), suit.PrimaryBody, state, blueprint, def.Name)
        {
            Kind = VesselKind.Player,
        };
        SeedAddedPart(loose, loosePart);
        loose.ContactPersistent = true;
        world.AddVessel(loose);
        // The suit and the dropped piece do not collide while they separate.
        OrbitalContactResolver.SuppressPair(world, suit.Id, loose.Id, world.SimTime + 0.75);
        world.SimEvents.Add(new EvaPartDroppedEvent
        {
            VesselId = suit.Id,
            LooseVesselId = loose.Id,
            PartName = def.Name,
            WorldPosition = spot,
            WasActive = world.ActiveVesselId == suit.Id,
        });
        return EvaBuildRefusal.None;
    }

    /// <summary>Resolve a ground placement of a bag item: its oriented part, spot, angle and corners.</summary>
    private static EvaBuildRefusal PrepareGround(WorldState world, Vessel suit, in EvaBuildCommand command,
        out GridPart oriented, out Vec2D spot, out double angle, out Vec2D[] corners)
    {
        // Every out value is set first, so each early refusal returns defined values.
        oriented = null;
        spot = default;
        angle = 0d;
        corners = null;
        IReadOnlyList<InventoryItem> bag = SuitInventory.Bag(suit);
        int index = SuitInventory.IndexOf(bag, command.ItemId);
        if (index < 0)
            return EvaBuildRefusal.NoSuchItem;
        GridPart part = SuitInventory.Normalize(bag[index].Part);
        PartDef def = PartCatalog.Resolve(part);
        if (def == null)
            return EvaBuildRefusal.NoSuchPart;
        // Checks run in order: the item exists, the part resolves in the catalog, the part is not
        // builder-only, and then the ground spot is searched.
        if (IsBuilderOnly(part, def))
            return EvaBuildRefusal.BuilderOnly;
        Vec2D direction = command.GroundDirection;
        // Only the command's ground direction, rotation, mirroring and slope-following go into the
        // weld entry. The other entry fields are null.
        var entry = new WeldEntry(PartChoice.From(def), WeldMount.Ground, null, null, direction.X, direction.Y,
            command.Rotation, command.Mirrored, command.FollowsSlope);
        return GroundSpot(world, suit, part, def, entry, out spot, out angle, out corners, out oriented);
    }

    private static EvaBuildRefusal ApplyPlaceGround(WorldState world, Vessel suit, in EvaBuildCommand command)
    {
        // The corners are discarded here. The bag item is removed only after PrepareGround returns
        // None.
        EvaBuildRefusal refusal = PrepareGround(world, suit, in command, out GridPart oriented, out Vec2D spot, out double angle, out _);
        if (refusal != EvaBuildRefusal.None)
            return refusal;
        SuitInventory.SetBag(suit, SuitInventory.RemoveOne(SuitInventory.Bag(suit), command.ItemId, out _));
        SpawnStructure(world, suit, oriented, PartCatalog.Resolve(oriented), spot, angle,
            world.SpawnIds?.Next("part-") ?? FreshLooseId(world, suit.Id));
        return EvaBuildRefusal.None;
    }

    private static EvaBuildRefusal ApplyPlaceLoose(WorldState world, Vessel suit, Vessel target, in EvaBuildCommand command, GridPart placed, int chunkIndex)
    {
        // The bag item is removed before the loose vessel is spawned. The returned vessel is not
        // used.
        SuitInventory.SetBag(suit, SuitInventory.RemoveOne(SuitInventory.Bag(suit), command.ItemId, out _));
        SpawnLoose(world, suit, target, command.AnchorPartId, chunkIndex, placed,
            world.SpawnIds?.Next("part-") ?? FreshLooseId(world, suit.Id));
        return EvaBuildRefusal.None;
    }

    /// <summary>Spawn <paramref name="placed"/> as a loose vessel where it would sit on the target, moving with the target.</summary>
    private static Vessel SpawnLoose(WorldState world, Vessel suit, Vessel target, string anchorPartId, int chunkIndex, GridPart placed, string id)
    {
        PartDef def = PartCatalog.Resolve(placed);
        // The centre is the mean of the four candidate corners mapped to world space.
        Vec2D[] corners = ToWorld(target, CandidateCorners(target, chunkIndex, anchorPartId, placed, def));
        Vec2D center = (corners[0] + corners[1] + corners[2] + corners[3]) * 0.25;
        // The frame id is cleared and the part is placed at the origin of its own one-part
        // blueprint.
        GridPart part = PartPlacement.PlacedAt(new GridPart(placed) { FrameId = null }, def, 0d, 0d);
        GridBlueprint blueprint = TankTaperResolver.LockTapers(new GridBlueprint { Name = def.Name, Parts = new[] { part } });
        // Position, point velocity, angular velocity and the anchor chunk's angle added to the
        // target's angle make the loose part start moving exactly as that spot on the target
        // moves.
        var state = new VesselState
        {
            Position = center,
            Velocity = PointVelocity(target, center),
            Angle = target.State.Angle + VesselPoseSnapshot.For(target).ChunkToBodyLocal(anchorPartId).Angle,
            AngularVelocity = target.State.AngularVelocity,
        };
        var loose = new Vessel(id, suit.PrimaryBody, state, blueprint, def.Name) { Kind = VesselKind.Player };
        SeedAddedPart(loose, part);
        loose.ContactPersistent = true;
        world.AddVessel(loose);
        double until = world.SimTime + 0.75;
        OrbitalContactResolver.SuppressPair(world, suit.Id, loose.Id, until);
        // Contact is suppressed against both the suit and the target, so the new piece can
        // separate from either.
        OrbitalContactResolver.SuppressPair(world, target.Id, loose.Id, until);
        world.SimEvents.Add(new EvaPartDroppedEvent
        {
            VesselId = suit.Id,
            LooseVesselId = loose.Id,
            PartName = def.Name,
            WorldPosition = center,
            WasActive = world.ActiveVesselId == suit.Id,
        });
        return loose;
    }

    /// <summary>A free spot beside the suit for a dropped part: the side it faces first, then the other.</summary>
    private static bool FindDropSpot(WorldState world, Vessel suit, GridPart part, PartDef def, out Vec2D spot, out double angle)
    {
        (double width, double height) = PartPlacement.RotatedMetres(def, part);
        CelestialBody body = suit.PrimaryBody;
        Vec2D origin = suit.State.Position;
        Vec2D up = SurfaceContactResolver.SurfaceNormalAt(body, origin, 0d);
        PartDef astronaut = PartCatalog.TryById("astronaut");
        // Fallback sizes of 0.8 by 1.8 metres apply when the catalog has no "astronaut" def.
        double halfSuitWidth = (astronaut?.Width ?? 0.8) * 0.5;
        double halfSuitHeight = (astronaut?.Height ?? 1.8) * 0.5;
        // A zero facing counts as facing forward. Side 0 tries the facing direction, side 1 the
        // opposite one.
        double facing = suit.State.Astronaut.WalkFacing >= 0d ? 1d : -1d;
        bool grounded = suit.State.Astronaut.GroundedThisTick;
        for (int side = 0; side < 2; side++)
        {
            // along is the surface normal turned a quarter turn, so the part is offset across the
            // normal.
            Vec2D along = new Vec2D(-up.Y, up.X) * (side == 0 ? facing : -facing);
            // The clearance uses the part's larger dimension, so the reach suffices at any
            // rotation.
            double reach = halfSuitWidth + Math.Max(width, height) * 0.5 + DropClearanceMeters;
            // The offset along the normal lines the part's bottom up with the suit's bottom, plus
            // 0.15. Example: a 1 m tall part beside a 1.8 m suit sits 0.5 − 0.9 + 0.15 = −0.25
            // along up from the suit's centre.
            Vec2D candidate = origin + along * reach + up * (height * 0.5 - halfSuitHeight + 0.15);
            double candidateAngle = suit.State.Angle;
            if (grounded)
            {
                // On the ground the part rests upright, lifted clear of the terrain under its footprint.
                double bearing = Math.Atan2(candidate.Y, candidate.X);
                double radius = candidate.Length;
                double halfSpan = width * 0.5 / Math.Max(radius, 1d);
                // The highest support among the centre and both edges of the footprint is used.
                double support = Math.Max(SupportRadiusAt(world, suit, bearing),
                    Math.Max(SupportRadiusAt(world, suit, bearing - halfSpan), SupportRadiusAt(world, suit, bearing + halfSpan)));
                if (radius < support + height * 0.5)
                    candidate *= (support + height * 0.5 + 0.05) / radius;
                // The angle makes the part's width axis run along the tangent at that bearing.
                candidateAngle = bearing + Math.PI / 2;
            }
            Vec2D[] corners = DropCorners(candidate, candidateAngle, width, height);
            // A side is accepted only if it is clear of the ground, other vessels and other suits.
            if (!InGround(world, suit, corners)
                && !OverlapsOtherVessels(world, suit, suit, corners)
                && !OverlapsAnotherSuit(world, suit, corners))
            {
                spot = candidate;
                angle = candidateAngle;
                return true;
            }
        }
        // On failure the suit's own position and angle are returned with false.
        spot = origin;
        angle = suit.State.Angle;
        return false;
    }

    private static Vec2D[] DropCorners(Vec2D center, double angle, double w, double h)
    {
        // The width and height axes are rotated by angle. The corners follow in a consistent
        // winding around the rectangle.
        Vec2D halfWidth = new Vec2D(Math.Cos(angle), Math.Sin(angle)) * (w * 0.5);
        Vec2D halfHeight = new Vec2D(-Math.Sin(angle), Math.Cos(angle)) * (h * 0.5);
        return new[]
        {
            center - halfWidth - halfHeight,
            center + halfWidth - halfHeight,
            center + halfWidth + halfHeight,
            center - halfWidth + halfHeight,
        };
    }

    /// <summary>Put a bag item into a cabin's store.</summary>
    private static EvaBuildRefusal ApplyStore(WorldState world, Vessel suit, Vessel target, string cabinId, string itemId)
    {
        // The item to store is whatever RemoveOne returns for the id. A null item refuses with
        // NoSuchItem.
        SuitInventory.SetBag(suit, SuitInventory.RemoveOne(SuitInventory.Bag(suit), itemId, out GridPart item));
        if (item == null)
            return EvaBuildRefusal.NoSuchItem;
        target.SuspendedByWarp = false;
        SuitInventory.SetStore(target, cabinId, SuitInventory.Add(SuitInventory.Store(target, cabinId), item));
        GridPart cabin = target.Blueprint?.ByInstanceId(cabinId);
        // The stored mass is handed over at the cabin's world centre, and only when the cabin
        // exists and resolves in the catalog.
        if (cabin != null && PartCatalog.Resolve(cabin) is { } def)
            HandOver(target, SuitInventory.PartMassKg(item), suit.State.Velocity, WorldCenter(target, cabin, def));
        RaiseMoved(world, suit, target, item, true);
        return EvaBuildRefusal.None;
    }

    /// <summary>Take an item out of a cabin's store into the bag.</summary>
    private static EvaBuildRefusal ApplyRetrieve(WorldState world, Vessel suit, Vessel target, string cabinId, string itemId)
    {
        // The store is written back only after the item is found. A missing item changes nothing.
        IReadOnlyList<InventoryItem> store = SuitInventory.RemoveOne(SuitInventory.Store(target, cabinId), itemId, out GridPart item);
        if (item == null)
            return EvaBuildRefusal.NoSuchItem;
        GridPart cabin = target.Blueprint?.ByInstanceId(cabinId);
        PartDef def = cabin == null ? null : PartCatalog.Resolve(cabin);
        // Without a resolvable cabin, the suit catches the item at the target's own velocity.
        Vec2D velocity = cabin != null && def != null
            ? PointVelocity(target, WorldCenter(target, cabin, def))
            : target.State.Velocity;
        // The suit's mass is read before the item is added, for the catch calculation.
        double suitMass = suit.Mass;
        target.SuspendedByWarp = false;
        SuitInventory.SetStore(target, cabinId, store);
        SuitInventory.SetBag(suit, SuitInventory.Add(SuitInventory.Bag(suit), item));
        CatchInSuit(suit, suitMass, SuitInventory.PartMassKg(item), velocity);
        RaiseMoved(world, suit, target, item, false);
        return EvaBuildRefusal.None;
    }

    /// <summary>Add a freshly made part, decoded from its choice text, to the bag.</summary>
    private static EvaBuildRefusal ApplyConjure(WorldState world, Vessel suit, string choiceText)
    {
        EvaBuildCommand.TryDecodeChoice(choiceText, out PartChoice choice);
        // The new part gets the id "free-" plus the catalog id, is placed at grid origin and has
        // its material bin emptied.
        GridPart part = WeldPlan.EmptyMaterialBin(PartVariants.NewPart(choice, "free-" + choice.CatalogId, 0L, 0L));
        SuitInventory.SetBag(suit, SuitInventory.Add(SuitInventory.Bag(suit), part));
        // The suit is passed as both source and target of the move event.
        RaiseMoved(world, suit, suit, part, false);
        return EvaBuildRefusal.None;
    }

    /// <summary>Stow a spent parachute again.</summary>
    private static EvaBuildRefusal ApplyRepack(WorldState world, Vessel suit, Vessel target, string partId)
    {
        // The parachute is marked stowed, and its deploy time and rigging entries are dropped,
        // before physics is recomputed.
        target.State.ParachuteState[partId] = ParachuteState.Stowed;
        target.State.ParachuteDeployedAt.Remove(partId);
        target.State.ParachuteRigging.Remove(partId);
        target.RebuildPhysics();
        world.SimEvents.Add(new EvaParachuteRepackedEvent
        {
            VesselId = suit.Id,
            TargetVesselId = target.Id,
            PartInstanceId = partId,
            WasActive = world.ActiveVesselId == suit.Id,
        });
        return EvaBuildRefusal.None;
    }

    private static void RaiseMoved(WorldState world, Vessel suit, Vessel target, GridPart part, bool stored)
    {
        world.SimEvents.Add(new EvaItemMovedEvent
        {
            VesselId = suit.Id,
            TargetVesselId = target.Id,
            Stored = stored,
            PartName = PartCatalog.Resolve(part)?.Name ?? part.CatalogId,
            WasActive = world.ActiveVesselId == suit.Id,
        });
    }

    public static void StowBagOnBoard(WorldState world, Vessel target, string cabinPartId, Vessel suit)
    {
        IReadOnlyList<InventoryItem> bag = SuitInventory.Bag(suit);
        // An empty bag leaves the cabin store untouched.
        if (bag.Count == 0)
            return;
        IReadOnlyList<InventoryItem> cabin = SuitInventory.Store(target, cabinPartId);
        // Each bag item is merged into the cabin store with AddStack, and then the bag is emptied
        // in one step.
        foreach (InventoryItem item in bag)
            cabin = SuitInventory.AddStack(cabin, item);
        SuitInventory.SetStore(target, cabinPartId, cabin);
        SuitInventory.SetBag(suit, SuitInventory.Empty);
    }

    /// <summary>Lock every untouched tank of <paramref name="edited"/> to the taper it had in <paramref name="before"/>, so an edit elsewhere does not reshape it.</summary>
    private static GridBlueprint KeepTankShapes(GridBlueprint before, GridBlueprint edited, string reshapedId)
    {
        // Tapers are resolved from the blueprint as it was before the edit.
        Dictionary<string, TankTaper> tapers = TankTaperResolver.Resolve(before);
        GridPart[] parts = null;
        for (int i = 0; i < edited.Parts.Count; i++)
        {
            GridPart part = edited.Parts[i];
            // A tank is locked only if it has no lock yet, is not the reshaped part, and existed
            // before the edit.
            if (!part.LockedTankTaper.HasValue && part.InstanceId != reshapedId && before.ByInstanceId(part.InstanceId) != null
                && PartCatalog.Resolve(part) is { Tank: not null })
            {
                // The parts array is copied on the first change only. When nothing changes, the
                // same edited blueprint is returned.
                parts ??= edited.Parts.ToArray();
                parts[i] = new GridPart(part)
                {
                    LockedTankTaper = tapers.TryGetValue(part.InstanceId, out TankTaper taper)
                        ? new TankTaperInsets(taper.TopLeftInset, taper.TopRightInset, taper.BottomLeftInset, taper.BottomRightInset)
                        : new TankTaperInsets(0d, 0d, 0d, 0d),
                };
            }
        }
        return parts != null
            ? edited.With(null, parts, null, null, null, null, false, default(double?), null, null, null)
            : edited;
    }
}
