/*
 * Prepares an EVA draft build from a blueprint. It checks the suit, the world and every part,
 * clears crew from the parts, bakes decals and stamps provenance. It then matches each wanted part
 * against items carried in the suit bag, prices each part net of what a carried match supplies,
 * and gathers nearby supply to check what is still owed. Prepare returns a Prepared bundle with
 * the built blueprint, a stand-still copy of the suit holding the unused bag items, the supply, a
 * DraftQuote with any refusal, and the map of reused parts. Basics, BuildRefusal and
 * CapabilityRefusal form the chain of checks that runs before pricing. CheckPose separately places
 * the draft at a requested offset and angle and checks reach, relative speed and hull clearance.
 */
using CoreVec2D = GarleZa.Core.Maths.Vec2D;
using GarleZa.Core.Colony;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Decal;
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.Core.Sim;

/// <summary>Draft-stage construction in a suit's frame.</summary>
public static partial class EvaDraftConstruction
{
    /// <summary>Validated pieces, resources, the other hull, and reports.</summary>
    private static Prepared Prepare(WorldState world, Vessel suit,
        GridBlueprint blueprint, string payerKey,
        Vessel excludeSupply = null, MaterialBill? budgetOverride = null,
        IReadOnlySet<string> excludeSupplyIds = null,
        IReadOnlyDictionary<string, HashSet<string>> excludeSupplyParts = null,
        MaterialBill additionalDryCost = default,
        bool allowEmpty = false,
        IReadOnlyDictionary<string, TankTaper> finalTapers = null,
        IReadOnlyList<(string Role, GridPart Part)> extraWanted = null)
    {
        // When the basic checks refuse, the returned Prepared holds only the blueprint, the suit
        // and a zeroed quote carrying that refusal, with no supply, costs or reuse map.
        EvaBuildRefusal refusal = Basics(world, suit, blueprint, allowEmpty);
        if (refusal != EvaBuildRefusal.None)
            return new Prepared(blueprint, suit, null,
                new DraftQuote(default, default, default, default, 0, refusal),
                null, default, null);

        // The player resolved through payerKey owns both the weld budget and the supply gathered
        // later; a given budgetOverride replaces the computed weld budget.
        string requestingPlayerId = ColonyOwnership.PlayerOf(world, suit, payerKey);
        MaterialBill weldBudget = budgetOverride ??
            EvaConstruction.WeldBudget(world, suit, requestingPlayerId);
        // A null store body turns off colony provenance: the player has unlimited resources, or no
        // colony body is near the suit. Every later branch on storeBodyId then skips taking from
        // the reusable budget.
        string storeBodyId = world.ResourcesUnlimitedFor(requestingPlayerId) ? null
            : ColonyBudget.NearBody(world, suit)?.Id;

        // Each part is copied with its crew fields cleared, so a draft never places crew into the
        // world.
        List<GridPart> worldParts = new(blueprint.Parts.Count);
        foreach (GridPart part in blueprint.Parts)
            worldParts.Add(new GridPart(part) { CrewCount = 0, CrewSpeciesCodes = "", CrewNames = "" });
        GridBlueprint built = ColonyProvenance.Stamp(
            DecalBake.BakeDecalsToParts(blueprint.With(parts: worldParts)), null,
            default);
        // The same strip runs again after carried parts replace their placements, because those
        // copies come from the bag rather than from this stripped blueprint.
        if (!UnbreakableParts.AllowedIn(world.Progression.IsStory, world.SharedWorld))
            built = UnbreakableParts.Strip(built);

        IReadOnlyList<InventoryItem> bag = SuitInventory.Bag(suit);
        // Indexes below directWantedCount are blueprint parts and the rest are extraWanted helper
        // parts. The same boundary later splits boughtParts into the structure and the loaded
        // list.
        int directWantedCount = built.Parts.Count;
        IReadOnlyList<GridPart> wantedParts = built.Parts;
        if (extraWanted is { Count: > 0 })
        {
            List<GridPart> combined = new(built.Parts);
            foreach ((string _, GridPart part) in extraWanted)
                combined.Add(part);
            wantedParts = combined;
        }

        // pool[i] is the bag index matched to wanted part i, or negative when nothing matches.
        // remaining starts at each bag item's count and loses one per match.
        int[] pool = MatchTemporaryParts(wantedParts, bag);
        int[] remaining = new int[bag.Count];
        for (int i = 0; i < bag.Count; i++) remaining[i] = bag[i].Count;

        // Two running totals are kept: dryCost on launched cost and fullDryCost on material cost.
        // Both include additionalDryCost, and helper parts whose definition does not resolve add
        // nothing.
        MaterialBill dryCost = MaterialCost.OfBlueprint(built) + additionalDryCost;
        MaterialBill fullDryCost = DryCost(built) + additionalDryCost;
        for (int i = directWantedCount; i < wantedParts.Count; i++)
        {
            PartDef helperDef = PartCatalog.Resolve(wantedParts[i]);
            if (helperDef == null) continue;
            dryCost += MaterialCost.Launched(wantedParts[i], helperDef, null);
            fullDryCost += MaterialCost.Of(helperDef, wantedParts[i]);
        }

        Dictionary<string, TankTaper> tapers =
            TankTaperResolver.Resolve(built);
        // With final tapers, each direct part's cost moves by the difference between its cost
        // under the final taper and under the resolved one. For example, a tank costing 10 under
        // its base taper and 14 under the final one adds 4. The final set then replaces the
        // resolved tapers for the per-part loop.
        if (finalTapers != null)
        {
            foreach (GridPart part in built.Parts)
            {
                PartDef def = PartCatalog.Resolve(part);
                if (def == null) continue;
                tapers.TryGetValue(part.InstanceId, out TankTaper baseTaper);
                finalTapers.TryGetValue(part.InstanceId, out TankTaper finalTaper);
                dryCost += MaterialCost.Launched(part, def, finalTaper) -
                    MaterialCost.Launched(part, def, baseTaper);
                fullDryCost += MaterialCost.Of(def, part, finalTaper) -
                    MaterialCost.Of(def, part, baseTaper);
            }
            tapers = new Dictionary<string, TankTaper>(finalTapers, StringComparer.Ordinal);
        }
        MaterialBill dryCredit = default;
        MaterialBill fullDryCredit = default;
        int reuseDepth = 0;
        // reusable starts as the weld budget. With a store body, additionalDryCost is taken from
        // it first, so the per-part takes below only see what is left.
        MaterialBill reusable = weldBudget;
        if (storeBodyId != null) ColonyProvenance.Take(ref reusable, additionalDryCost);

        List<GridPart> boughtParts = new(wantedParts.Count);
        Dictionary<string, GridPart> reusedInStructure = new(StringComparer.Ordinal);
        for (int i = 0; i < wantedParts.Count; i++)
        {
            GridPart part = wantedParts[i];
            PartDef def = PartCatalog.Resolve(part);
            tapers.TryGetValue(part.InstanceId, out TankTaper usageTaper);
            MaterialBill full = MaterialCost.Launched(part, def, usageTaper);
            MaterialBill fullDry = MaterialCost.Of(def, part, usageTaper);
            MaterialBill reuseDry = default;
            MaterialBill fuelCost = default;
            GridPart carried = null;

            // With one material kind as an example, take full 12, fullDry 8 and a carried part
            // holding 5. Then reuseDry is 5 and fuelCost is 4 + 5 = 9. dryCost is credited 9 and
            // fullDryCost is credited 5.
            int match = pool[i];
            if (match >= 0)
            {
                carried = bag[match].Part;
                reuseDry = Minimum(fullDry, CarriedDry(carried));
                fuelCost = Positive(full - fullDry) + reuseDry;
                dryCredit += fuelCost;
                fullDryCredit += reuseDry;
                remaining[match]--;
                reuseDepth++;
            }

            // purchased is the launched cost left uncovered. For each material kind it is then
            // replaced by the uncovered dry cost, so in the example above it becomes 8 - 5 = 3.
            MaterialBill purchased = Positive(full - fuelCost);
            MaterialBill purchasedDry = Positive(fullDry - reuseDry);
            foreach (ResourceKind kind in ResourceKinds.Materials)
                purchased = purchased.With(kind, purchasedDry[kind]);
            // With a store body, Take draws the purchased amounts from reusable and reports which
            // kinds came from the colony; without one, no kind does.
            MadeOfKinds colonyKinds = storeBodyId == null
                ? MadeOfKinds.None : ColonyProvenance.Take(ref reusable, purchased);

            MadeOfKinds carriedKinds = carried != null
                ? ColonyProvenance.Kinds(carried) : MadeOfKinds.None;
            string carriedBodyId = carried?.MadeOnBodyId;
            // A matched part keeps the carried part's shape but takes the placement's position and
            // InstanceId. reusedInStructure is keyed by that InstanceId so WithReusedFuel can find
            // the carried origin.
            GridPart placed = carried == null ? part : ReusePart(
                TemporaryShape(carried, part), part);
            if (carried != null) reusedInStructure.Add(part.InstanceId, carried);
            // Parts supplied by the colony take the store body as origin, and they keep the
            // carried kinds only when the carried part was made on that same body. Otherwise the
            // carried part's origin and kinds carry over, and new parts get no mission role.
            boughtParts.Add(new GridPart(placed)
            {
                MissionRole = carried?.MissionRole,
                MadeOnBodyId = colonyKinds != MadeOfKinds.None
                    ? storeBodyId : carriedBodyId,
                MadeOf = colonyKinds != MadeOfKinds.None
                    ? colonyKinds | (carriedBodyId == storeBodyId
                        ? carriedKinds : MadeOfKinds.None)
                    : carriedKinds
            });
        }
        // The helper parts move into loaded, leaving built with only the direct blueprint parts,
        // in their original order.
        List<GridPart> loaded = boughtParts.GetRange(
            directWantedCount, boughtParts.Count - directWantedCount);
        boughtParts.RemoveRange(directWantedCount, boughtParts.Count - directWantedCount);
        built = built.With(parts: boughtParts);
        // Fuel and charge from reused parts are restored in both lists, and either call may set
        // FuelWouldSpill. The loaded list borrows the built blueprint's settings under an empty
        // name so that tapers resolve the same way.
        built = WithReusedFuel(built, reusedInStructure, ref refusal);
        IReadOnlyList<GridPart> boughtLoaded = [];
        if (loaded.Count > 0)
        {
            GridBlueprint loadedShape = built.With(name: "", parts: loaded);
            boughtLoaded = WithReusedFuel(
                loadedShape, reusedInStructure, ref refusal).Parts;
        }
        if (!UnbreakableParts.AllowedIn(world.Progression.IsStory, world.SharedWorld))
            built = UnbreakableParts.Strip(built);
        // The reuse credits are subtracted here and clamped at zero per kind.
        dryCost = Positive(dryCost - dryCredit);
        fullDryCost = Positive(fullDryCost - fullDryCredit);

        // Only bag items with unmatched counts stay in the suit's bag.
        List<InventoryItem> leftover = [];
        for (int i = 0; i < bag.Count; i++)
        {
            if (remaining[i] <= 0) continue;
            leftover.Add(InventoryItem.Of(bag[i].Id, bag[i].Part, remaining[i]));
        }

        // Draft work happens in the suit's frame, so the suit stands still while parts move.
        Vessel phantom = new(suit.Id, suit.PrimaryBody, new VesselState
        {
            Position = suit.State.Position,
            Angle = suit.State.Angle,
            Astronaut = suit.State.Astronaut?.Clone()
        }, suit.Blueprint, suit.Name)
        { Kind = VesselKind.Astronaut };
        // The copy's bag holds only the leftover items, so the supply gathered next cannot count
        // items already used for reuse.
        Vessel carrier = phantom;
        SuitInventory.SetBag(carrier, leftover);

        TransportedSupply supply = TransportedSupply.Gather(
            world, suit.PrimaryBody, suit.State.Position, 250,
            requestingPlayerId, carrier, excludeSupply, excludeSupplyIds, null,
            excludeSupplyParts);
        // For each kind with a finite weld budget, the cost is at least dryCost minus fullDryCost,
        // a share the budget cannot absorb. Example: dryCost 10, fullDryCost 7 and budget 8 give
        // Positive(10 - 8) = 2, raised to 3. Kinds with an infinite budget keep only the clamped
        // difference.
        MaterialBill cost = Positive(dryCost - weldBudget);
        foreach (ResourceKind kind in ResourceKinds.Materials)
        {
            if (double.IsPositiveInfinity(weldBudget[kind])) continue;
            cost = cost.With(kind,
                Math.Max(cost[kind], Math.Max(0, dryCost[kind] - fullDryCost[kind])));
        }
        // The consumption of loaded helper parts is recorded on the supply before the shortage
        // check, so that check runs against the supply with this consumption recorded.
        foreach (MaterialBill loadedCost in
            LoadedDryCostSchedule(loaded, bag, boughtLoaded))
            supply.RecordScheduledConsumption(loadedCost);
        // An earlier refusal such as FuelWouldSpill takes precedence, and a shortage is reported
        // only when nothing was refused before.
        if (refusal == EvaBuildRefusal.None && supply.FirstShort(cost) is { } short1)
            refusal = EvaConstruction.NotEnough(short1);
        // Reused placements are listed in the built blueprint's part order, not in the reuse map's
        // order.
        List<ReusedPlacement> reusedRows = new(reusedInStructure.Count);
        foreach (GridPart placed in built.Parts)
            if (reusedInStructure.ContainsKey(placed.InstanceId))
                reusedRows.Add(new ReusedPlacement(null, placed));
        Prepared prepared = new(built, carrier, supply,
            new DraftQuote(dryCost, weldBudget, supply.Available, cost, reuseDepth, refusal)
            { ReusedPlacements = reusedRows },
            storeBodyId, reusable, reusedInStructure) { Loaded = boughtLoaded };
        return prepared;
    }

    /// <summary>Carries a reused part's fuel and charge over to its placed copy.</summary>
    private static GridBlueprint WithReusedFuel(GridBlueprint blueprint,
        IReadOnlyDictionary<string, GridPart> reused, ref EvaBuildRefusal refusal)
    {
        // With nothing reused, the blueprint is returned as it is.
        if (reused.Count == 0) return blueprint;
        Dictionary<string, TankTaper> tapers = TankTaperResolver.Resolve(blueprint);
        List<GridPart> parts = new(blueprint.Parts.Count);
        foreach (GridPart part in blueprint.Parts)
        {
            if (!reused.TryGetValue(part.InstanceId, out GridPart origin)) { parts.Add(part); continue; }
            PartDef def = PartCatalog.Resolve(part), originDef = PartCatalog.Resolve(origin);
            if (def == null || originDef == null) { parts.Add(part); continue; }
            GridPart restored = part;
            if (def.Tank != null)
            {
                // The fill fraction is held units over the placed part's effective capacity under
                // its taper. For example, 30 units in a capacity of 20 sets FuelWouldSpill and a
                // fraction of 1.5. A capacity of zero gives 0.
                double units = HeldFuel(origin);
                tapers.TryGetValue(part.InstanceId, out TankTaper profile);
                double capacity = TankTaperResolver.EffectiveFuelCapacity(
                    part, def, profile);
                if (units > capacity + 1e-6) refusal = EvaBuildRefusal.FuelWouldSpill;
                restored = new GridPart(restored)
                {
                    TankFillFraction = capacity > 0 ? units / capacity : 0
                };
            }
            if (def.MaxChargeKwh > 0)
            {
                // Charge moves across in kWh: an origin holding 10 kWh at half fill carries 5 kWh.
                // If the placed part holds at most 4 kWh, the fraction is capped at 1.
                double charge = BatteryNetwork.EffectiveMaxChargeKwh(
                    origin, originDef) * Math.Clamp(origin.BatteryFillFraction, 0, 1);
                double full = BatteryNetwork.EffectiveMaxChargeKwh(part, def);
                restored = new GridPart(restored)
                {
                    BatteryFillFraction = full > 0 ? Math.Min(1, charge / full) : 0
                };
            }
            parts.Add(restored);
        }
        return blueprint.With(parts: parts);
    }

    /// <summary>The whole carried part, shape included, in the placement's position.</summary>
    internal static GridPart ReusePart(GridPart carried, GridPart placement) =>
        new GridPart(carried)
        {
            InstanceId = placement.InstanceId,
            GridX = placement.GridX, GridY = placement.GridY, FrameId = placement.FrameId,
            Precise = placement.Precise, OffsetXMetres = placement.OffsetXMetres,
            OffsetYMetres = placement.OffsetYMetres, Rotation = placement.Rotation,
            Mirrored = placement.Mirrored, FreeAngleDeg = placement.FreeAngleDeg,
            CompoundRootId = placement.CompoundRootId, Decals = placement.Decals,
            Layer = placement.Layer, AboveFairings = placement.AboveFairings,
            CollisionGroups = placement.CollisionGroups,
            OverlapWeld = placement.OverlapWeld
        };

    /// <summary>
    /// The checks return the first refusal they meet, in a fixed order: suit, edit policy,
    /// interstellar, geometry, empty blueprint, rope-only blueprint, story-mode overlaps, each
    /// part, then each spare.
    /// </summary>
    private static EvaBuildRefusal Basics(WorldState world, Vessel suit,
        GridBlueprint blueprint, bool allowEmpty = false)
    {
        // The suit must be a live astronaut with a bag, and must be the same instance the world
        // holds under its Id.
        if (suit.Kind != VesselKind.Astronaut || suit.State.Astronaut is not { IsDead: false } ||
            SuitInventory.BagPartId(suit) == null || world.ById(suit.Id) != suit)
            return EvaBuildRefusal.NoSuit;
        if (!WorldEditPolicy.AllowsPermanentEdits(world))
            return EvaBuildRefusal.PrivateTimeline;
        if (world.Galaxy.IsInterstellar(suit.Id))
            return EvaBuildRefusal.BetweenStars;
        if (!ValidEditGeometry(blueprint))
            return EvaBuildRefusal.InvalidGeometry;
        // An empty blueprint passes only with allowEmpty, and then it skips the rope, overlap and
        // per-part checks.
        if (blueprint.Parts.Count == 0)
            return allowEmpty ? EvaBuildRefusal.None : EvaBuildRefusal.NoSuchPart;
        // A blueprint made only of rope parts is refused.
        if (RopePairResolver.WithoutRopeParts(blueprint).Parts.Count == 0)
            return EvaBuildRefusal.RopeEndsFree;
        if (world.Progression.IsStory && GridBlueprintOverlaps.Resolve(blueprint).Count > 0)
            return EvaBuildRefusal.Overlaps;
        HashSet<string> seen = new(StringComparer.Ordinal);
        foreach (GridPart part in blueprint.Parts)
        {
            PartDef def = PartCatalog.Resolve(part);
            // An unknown definition and a repeated InstanceId both give NoSuchPart; duplicates
            // matter because later maps are keyed by InstanceId.
            if (def == null || !seen.Add(part.InstanceId))
                return EvaBuildRefusal.NoSuchPart;

            EvaBuildRefusal refusal = BuildRefusal(world, blueprint, part, def);
            if (refusal != EvaBuildRefusal.None) return refusal;

            // Each part's rectangle must be finite, with positive width and height.
            var (minX, minY, width, height) = PartPlacement.RectMetres(def, part);
            if (!double.IsFinite(minX) || !double.IsFinite(minY) ||
                !double.IsFinite(width) || !double.IsFinite(height) ||
                width <= 0 || height <= 0)
                return EvaBuildRefusal.InvalidGeometry;
        }
        foreach (PackedSpare spare in blueprint.Spares)
        {
            PartDef def = PartCatalog.Resolve(spare.Choice);
            // A spare must be buildable and must not be crew or the astronaut, and its choice must
            // be unlocked.
            if (def == null || !def.Buildable || CrewSpecies.IsSpecies(def.Id) || def.Id == "astronaut")
                return EvaBuildRefusal.NoSuchPart;
            if (!world.Progression.IsPartAvailable(spare.Choice))
                return EvaBuildRefusal.NotResearched;
        }
        return EvaBuildRefusal.None;
    }

    /// <summary>A placed part must have its family known and usable as-is.</summary>
    private static EvaBuildRefusal BuildRefusal(WorldState world,
        GridBlueprint blueprint, GridPart part, PartDef def)
    {
        // Crew species and the astronaut can never be welded.
        if (CrewSpecies.IsSpecies(def.Id) || def.Id == "astronaut")
            return EvaBuildRefusal.NotWeldable;
        GridPart family = part;
        PartDef familyDef = def;
        // A compound child is judged by its root part only when the root's compound spec lists the
        // child's catalog id; otherwise the part stands for itself.
        if (part.CompoundRootId is { } root && root != part.InstanceId &&
            blueprint.ByInstanceId(root) is { } rootPart &&
            PartCatalog.Resolve(rootPart) is { Compound: { } spec } rootDef &&
            spec.Children.Any(child => child.CatalogId == def.Id))
        {
            family = rootPart;
            familyDef = rootDef;
        }
        if (!familyDef.Buildable)
            return EvaBuildRefusal.NoSuchPart;
        // Both the part choice and the placed configuration of the family must be unlocked.
        if (!world.Progression.IsPartAvailable(PartChoice.From(family)) ||
            !world.Progression.IsPlacedPartAvailable(family, familyDef))
            return EvaBuildRefusal.NotResearched;
        return CapabilityRefusal(world, part, def);
    }

    /// <summary>Engine clusters and cargo bays need their career unlock.</summary>
    private static EvaBuildRefusal CapabilityRefusal(WorldState world,
        GridPart part, PartDef def)
    {
        ProgressionState p = world.Progression;
        // A multiplier above 1 needs the cluster unlock only when the definition supports
        // multipliers; a cargo bay always needs its unlock.
        if (part.EngineMultiplier > 1 && def.SupportsEngineMultiplier &&
            !Career.CareerEngineClusterAccess.CanConfigure(p))
            return EvaBuildRefusal.NotResearched;
        if (part.FairingIsCargoBay && !Career.CareerCargoBayAccess.CanConfigure(p))
            return EvaBuildRefusal.NotResearched;
        return EvaBuildRefusal.None;
    }

    /// <summary>
    /// Whether a part gained a gated configuration (a larger engine cluster or a cargo bay)
    /// or changed its propellant or tank fuel.
    /// </summary>
    private static bool GatedConfigurationChanged(GridPart old, GridPart part) =>
        part.EngineMultiplier > old.EngineMultiplier ||
        (part.FairingIsCargoBay && !old.FairingIsCargoBay) ||
        part.Propellant != old.Propellant ||
        !string.Equals(part.CustomTankFuel, old.CustomTankFuel, StringComparison.Ordinal);

    /// <summary>
    /// Builds the draft's pieces at a pose and checks reach, relative speed and hull clearance.
    /// </summary>
    private static EvaBuildRefusal CheckPose(WorldState world, Vessel suit,
        GridBlueprint blueprint, CoreVec2D offset, double relativeAngle,
        out IReadOnlyList<Vessel> pieces,
        IReadOnlySet<string> ignoredCollisionIds, out HullClash? blocker,
        CoreVec2D relativeVelocity = default, string bodyId = null,
        MaterialBill storeBudget = default,
        IReadOnlySet<string> importedPartIds = null,
        bool checkReach = true)
    {
        // Both out values are set before any return, so callers can read them on every refusal.
        pieces = [];
        blocker = null;
        // Caller input must be finite before Length/derived poses are interpreted.
        if (!double.IsFinite(relativeVelocity.X) || !double.IsFinite(relativeVelocity.Y))
            return EvaBuildRefusal.InvalidBuildPose;
        // The offset is bounded at 2e13 on each axis, besides being finite.
        if (!double.IsFinite(offset.X) || !double.IsFinite(offset.Y) ||
            !double.IsFinite(relativeAngle) ||
            Math.Abs(offset.X) > 2e13 || Math.Abs(offset.Y) > 2e13)
            return EvaBuildRefusal.InvalidBuildPose;
        relativeAngle = Angles.WrapPi(relativeAngle);
        // The draft counts as zero-G when the relative speed is above the limit or it would not
        // rest on something. The pieces then keep the suit's own velocity, and reach is still
        // checked before MovingTooFast is returned.
        bool zeroG = relativeVelocity.Length > MaxRelativeVelocityMps ||
            !AtRestOnSomething(world, suit, suit.State.Velocity + relativeVelocity);
        // The offset is given in the suit's frame and rotated by the suit's angle into world
        // space.
        CoreVec2D worldOffset = offset.Rotated(suit.State.Angle);
        VesselState state = new()
        {
            Position = suit.State.Position + worldOffset,
            Velocity = zeroG ? suit.State.Velocity : suit.State.Velocity + relativeVelocity,
            Angle = suit.State.Angle + relativeAngle,
            AngularVelocity = 0,
            EngineOn = false
        };
        pieces = BuildPieces(world, suit, blueprint, state, bodyId, storeBudget);
        foreach (Vessel piece in pieces)
        {
            // Imported parts are exempt from reach. The first unreachable part is reported as the
            // blocker, carrying only its InstanceId.
            if (!checkReach || piece.Blueprint == null) continue;
            HashSet<string> reachable = EvaConstruction.DraftReachableParts(suit, piece);
            foreach (GridPart part in piece.Blueprint.Parts)
            {
                if (importedPartIds?.Contains(part.InstanceId) == true)
                    continue;
                if (reachable.Contains(part.InstanceId)) continue;
                blocker = new HullClash("", part.InstanceId, "");
                return EvaBuildRefusal.OutOfReach;
            }
        }

        if (zeroG) return EvaBuildRefusal.MovingTooFast;

        // The first piece whose hull check refuses decides the result, with its blocker passed
        // out.
        foreach (Vessel piece in pieces)
        {
            EvaBuildRefusal reason = EvaConstruction.DraftHullRefusal(
                world, suit, piece, out blocker, ignoredCollisionIds: ignoredCollisionIds);
            if (reason != EvaBuildRefusal.None) return reason;
        }
        return EvaBuildRefusal.None;
    }
}
