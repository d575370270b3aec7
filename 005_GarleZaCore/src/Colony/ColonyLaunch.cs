using GarleZa.Core.Bodies;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Core.Sim;

namespace GarleZa.Core.Colony;

public static class ColonyLaunch
{
    public const double MaxPadTiltRad = 0.05235987755982988; // 3 degrees, in radians.
    private const double MaxObstacleHeightMeters = 200.0;
    private const double SupplyReachMeters = 2000.0;

    /// <summary>The refusal for running out of a given material.</summary>
    public static ColonyLaunchRefusal Refusal(ResourceKind kind) => kind switch
    {
        ResourceKind.Metal => ColonyLaunchRefusal.NotEnoughMetal,
        ResourceKind.Rare => ColonyLaunchRefusal.NotEnoughRare,
        ResourceKind.Exotic => ColonyLaunchRefusal.NotEnoughExotic,
        _ => ColonyLaunchRefusal.NotEnoughFuel
    };

    /// <summary>The sentence shown for a refusal.</summary>
    public static string Text(ColonyLaunchRefusal refusal) => refusal switch
    {
        ColonyLaunchRefusal.NoPad => Loc.T("The launch pad is gone."),
        ColonyLaunchRefusal.PadNotLanded => Loc.T("The launch pad has to stand on the ground."),
        ColonyLaunchRefusal.PadBlocked => PadBlockedText(null),
        ColonyLaunchRefusal.NotEnoughMetal => Loc.T("Not enough metal. Mine more, add storage or bring some to the pad."),
        ColonyLaunchRefusal.NotEnoughRare => Loc.T("Not enough rare elements. Mine more, add storage or bring some to the pad."),
        ColonyLaunchRefusal.NotEnoughExotic => Loc.T("Not enough exotic matter. Mine more, add storage or bring some to the pad."),
        ColonyLaunchRefusal.NotEnoughFuel => Loc.T("Too much fuel for this colony. Mine more fuel, add depots or launch with less in the tanks."),
        ColonyLaunchRefusal.NotEnoughHousing => Loc.T("Not enough housing for the crew. Land more crew cabins or pods at the colony."),
        ColonyLaunchRefusal.OtherPlayersPad => Loc.T("That launch pad belongs to another player."),
        ColonyLaunchRefusal.PadNotLevel => Loc.T("The launch pad is not level. Weld it UPRIGHT on flat ground."),
        ColonyLaunchRefusal.EmptyDesign => Loc.T("Add parts to the rocket first."),
        ColonyLaunchRefusal.CrossingUnderWay => Loc.T("A crossing between stars is under way. Launch from the colony once it has arrived."),
        ColonyLaunchRefusal.NotOnPad => Loc.T("An orbital launch does not start from a launch pad."),
        _ => ""
    };

    /// <summary>The sentence shown for a refusal, naming what stands on the pad.</summary>
    public static string Text(ColonyLaunchRefusal refusal, ColonyPadSite site, GridBlueprint prepared) =>
        refusal != ColonyLaunchRefusal.PadBlocked
            ? Text(refusal)
            : PadBlockedText(site?.Blocker(prepared)?.Name);

    /// <summary>The sentence for a pad something stands on.</summary>
    public static string PadBlockedText(string obstacle) => string.IsNullOrWhiteSpace(obstacle)
        ? Loc.T("Something stands on the launch pad. Clear it first.")
        : Loc.F("{0} stands on the launch pad. Clear it first.", obstacle.Trim());

    /// <summary>Whether a material bin of this kind launches loaded: the budget holds an unlimited amount of it.</summary>
    public static bool BinsLaunchLoaded(MaterialBill budget, ResourceKind kind) =>
        ResourceKinds.IsMaterial(kind) && double.IsPositiveInfinity(budget[kind]);

    /// <summary>What the material bins do to a launch, in words.</summary>
    public static string BinsNote(MaterialBill budget)
    {
        var loaded = "";
        var count = 0;
        for (var i = 0; i < ResourceKinds.Materials.Length; i++)
        {
            var kind = ResourceKinds.Materials[i];
            if (!BinsLaunchLoaded(budget, kind)) continue;

            // For example, with metal and exotic matter unlimited, this reads "Metal and exotic
            // matter bins launch loaded, the rest empty."
            loaded = count == 0 ? BinName(kind) : Loc.F("{0} and {1}", loaded, BinName(kind));
            count++;
        }

        if (count == 0) return Loc.T("Material bins launch empty.");
        if (count == ResourceKinds.Materials.Length) return Loc.T("Material bins launch loaded.");
        return Loc.F("{0} bins launch loaded, the rest empty.", char.ToUpperInvariant(loaded[0]) + loaded[1..]);
    }

    private static string BinName(ResourceKind kind) => kind switch
    {
        ResourceKind.Metal => Loc.T("metal"),
        ResourceKind.Rare => Loc.T("rare element"),
        _ => Loc.T("exotic matter")
    };

    public static GridBlueprint Prepare(GridBlueprint blueprint, MaterialBill budget)
    {
        List<GridPart>? parts = null;
        for (var i = 0; i < blueprint.Parts.Count; i++)
        {
            var part = blueprint.Parts[i];
            // A material bin that does not launch loaded launches empty.
            if (!LaunchesEmptied(part, budget)) continue;

            // The list is copied only on the first bin to empty. A design with nothing to empty
            // comes back as the same instance.
            parts ??= [.. blueprint.Parts];
            parts[i] = new GridPart(part) { TankFillFraction = 0.0 };
        }

        return parts is null ? blueprint : blueprint.With(parts: parts);
    }

    /// <summary>
    /// A zero budget is never unlimited, so every material bin holding anything is emptied.
    /// </summary>
    public static GridBlueprint Prepare(GridBlueprint blueprint) => Prepare(blueprint, MaterialBill.Zero);

    /// <summary>
    /// Prepares a design for launch. Without <see cref="ColonyProduction"/> the material bins that do not launch loaded
    /// are emptied (<see cref="Prepare(GridBlueprint, MaterialBill)"/>); with it the design launches as it is.
    /// </summary>
    public static GridBlueprint Prepare(WorldState world, GridBlueprint blueprint, MaterialBill budget)
    {
        // On the production economy the bins keep their fill.
        if (!ColonyProduction.Enabled(world)) return Prepare(blueprint, budget);
        return blueprint;
    }

    public static MaterialBill CostOf(GridBlueprint prepared, MaterialBill budget) =>
        MaterialCost.OfBlueprint(prepared, colonyBudget: budget);

    public static MaterialBill CostOf(GridBlueprint prepared) => CostOf(prepared, MaterialBill.Zero);

    /// <summary>
    /// Empties the material bins a craft carries in its inventory, the same way <see cref="Prepare(GridBlueprint, MaterialBill)"/>
    /// empties those in its design.
    /// </summary>
    public static void EmptyPackedBins(Vessel craft, MaterialBill budget)
    {
        var bins = craft.State.InventoryByPart;
        if (bins.Count == 0) return;

        // Mutating the dictionary while enumerating it throws, so the changes are collected first.
        List<(string, IReadOnlyList<InventoryItem>)>? rewritten = null;
        foreach (var (partId, stacks) in bins)
        {
            InventoryItem[]? drained = null;
            for (var i = 0; i < stacks.Count; i++)
            {
                if (!LaunchesEmptied(stacks[i].Part, budget)) continue;

                // Stacks are copied only when one of them changes. The item count is kept, and
                // only the fill is cleared.
                drained ??= stacks.ToArray();
                drained[i] = InventoryItem.Of(stacks[i].Id, new GridPart(stacks[i].Part) { TankFillFraction = 0.0 }, stacks[i].Count);
            }

            if (drained != null) (rewritten ??= []).Add((partId, drained));
        }

        if (rewritten == null) return;
        foreach (var (partId, stacks) in rewritten) bins[partId] = stacks;
    }

    /// <summary>
    /// Whether this part is a material bin the launch empties: a tank holding anything of a material the budget does
    /// not hold without limit.
    /// </summary>
    private static bool LaunchesEmptied(GridPart part, MaterialBill budget)
    {
        // A tank that is already empty, an unresolved part or a tank without a resource kind is
        // left as it is.
        if (part.TankFillFraction <= 0.0) return false;
        var def = PartCatalog.Resolve(part);
        if (def == null) return false;
        if (ResourceKinds.OfTank(part, def) is not { } kind) return false;
        return ResourceKinds.IsMaterial(kind) && !BinsLaunchLoaded(budget, kind);
    }

    public static int CrewOf(GridBlueprint blueprint)
    {
        var crew = 0;
        for (var i = 0; i < blueprint.Parts.Count; i++)
        {
            var part = PartCatalog.Resolve(blueprint.Parts[i]);
            // The seats the part launches with.
            if (part?.Crew != null) crew += CrewSeats.EffectiveLaunchCount(part, blueprint.Parts[i]);
        }

        return crew;
    }

    public static ColonyLaunchQuote Quote(WorldState world, GridBlueprint prepared, ColonyPad pad, string? playerKey, string? retiringVesselId = null)
    {
        var crew = CrewOf(prepared);

        CelestialBody? body = null;
        Vessel? vessel = null;
        var refusal = prepared.Parts.Count == 0
            ? ColonyLaunchRefusal.EmptyDesign
            : PadRefusal(world, pad, playerKey, out body, out vessel, retiringVesselId);
        // A refused pad still reports the design's cost, against a zero budget, so the bill can be
        // shown.
        if (refusal != ColonyLaunchRefusal.None) return new ColonyLaunchQuote(CostOf(prepared), MaterialBill.Zero, MaterialBill.Zero, crew, 0, refusal);

        // PadRefusal returned None only after finding both the body and the pad vessel, so neither
        // is null here.
        var colony = ColonyBudget.Measure(world, body!, playerKey, retiringVesselId);
        var budget = BudgetOf(world, colony, playerKey);

        // What the ground within reach of the pad supplies toward the launch.
        var transported = TransportedSupply.Gather(world, body!, vessel!.State.Position, SupplyReachMeters, playerKey, null, RetiringIn(world, retiringVesselId)).Available;

        var quote = Judge(CostOf(world, prepared, budget), crew, budget, transported, colony.HousingSeats, HousingUnlimited(world, colony));

        // This is set even when Judge refuses, so a refused quote still tells whether stock would
        // be spent.
        quote = quote with { ConsumesStock = ColonyStockPayment.Required(world, playerKey) };
        // Material and housing refusals take precedence over a blocked or tilted pad.
        if (quote.Refusal != ColonyLaunchRefusal.None) return quote;

        // The pad itself: what stands on it and how level it is.
        quote = quote with { Refusal = SiteRefusal(Site(world, pad, retiringVesselId), prepared) };

        return quote;
    }

    /// <summary>The budget a launch from this pad draws on, or nothing where the pad refuses.</summary>
    public static MaterialBill BudgetAt(WorldState world, ColonyPad pad, string? playerKey, string? retiringVesselId = null)
    {
        // A refused pad draws on nothing.
        if (PadRefusal(world, pad, playerKey, out var body, out _, retiringVesselId) != ColonyLaunchRefusal.None) return MaterialBill.Zero;
        return BudgetOf(world, ColonyBudget.Measure(world, body!, playerKey, retiringVesselId), playerKey);
    }

    /// <summary>Whether the colony houses any crew: the home colony, a cheat, or a game without resource limits.</summary>
    public static bool HousingUnlimited(WorldState world, ColonyBudget colony) =>
        colony.IsHome || colony.IsCheat || (!world.Progression.IsTraining && world.Progression.Program?.Rules.ResourceLimits == false);

    /// <summary>A design's bill: on the production economy the full bill, otherwise the bill against the budget.</summary>
    public static MaterialBill CostOf(WorldState world, GridBlueprint prepared, MaterialBill budget)
    {
        if (!ColonyProduction.Enabled(world)) return CostOf(prepared, budget);
        // On the production economy the bill is the full cost, not reduced by the budget.
        return MaterialCost.OfBlueprint(prepared);
    }

    /// <summary>The pure judgement of a bill against the budget, the supply and the housing.</summary>
    public static ColonyLaunchQuote Judge(MaterialBill cost, int crew, MaterialBill budget, MaterialBill transported, int housing, bool housingUnlimited)
    {
        var quote = new ColonyLaunchQuote(cost, budget, transported, crew, housing, ColonyLaunchRefusal.None);
        // Materials are judged before housing. The first short resource decides the refusal.
        if (quote.Spent.FirstShort(transported) is { } resource) return quote with { Refusal = Refusal(resource) };
        if (crew > housing && !housingUnlimited) return quote with { Refusal = ColonyLaunchRefusal.NotEnoughHousing };
        return quote;
    }

    /// <summary>The colony's budget: unlimited for a cheat or a game without resource limits, the colony's stock on the production economy, else its own budgets.</summary>
    internal static MaterialBill BudgetOf(WorldState world, ColonyBudget colony, string? playerKey = null)
    {
        // The unlimited check comes first, so a cheat or unlimited game ignores the production
        // economy's stock.
        if (colony.IsCheat || (!world.Progression.IsTraining && world.Progression.Program?.Rules.ResourceLimits == false)) return new MaterialBill(double.PositiveInfinity, double.PositiveInfinity, double.PositiveInfinity, double.PositiveInfinity);
        if (ColonyProduction.Enabled(world)) return ColonyStockPayment.Available(world, colony.BodyId, playerKey);
        return colony.Budgets;
    }

    /// <summary>The vessel retiring from the scene, if any.</summary>
    private static Vessel? RetiringIn(WorldState world, string? retiringVesselId) => retiringVesselId != null ? world.ById(retiringVesselId) : null;

    /// <summary>The body and the vessel standing behind a pad, or the refusal for why there is none a launch may leave from.</summary>
    internal static ColonyLaunchRefusal PadRefusal(WorldState world, ColonyPad pad, string? playerKey, out CelestialBody? body, out Vessel? padVessel, string? retiringVesselId = null)
    {
        body = world.SolarSystem.TryById(pad.BodyId);
        padVessel = world.ById(pad.VesselId);
        // A retiring vessel's pad counts as gone.
        if (body == null || padVessel == null || pad.VesselId == retiringVesselId
            || padVessel.Blueprint?.ByInstanceId(pad.PartId) is not { } padPart
            || PartCatalog.Resolve(padPart)?.LaunchPad == null) return ColonyLaunchRefusal.NoPad;

        if (!ColonyOwnership.OwnsPart(world, padVessel, pad.PartId, playerKey)) return ColonyLaunchRefusal.OtherPlayersPad;

        if (!ColonyBudget.IsColonyMember(world, padVessel, body)) return ColonyLaunchRefusal.PadNotLanded;

        return ColonyLaunchRefusal.None;
    }

    /// <summary>The refusal for the ground a pad stands on, or none.</summary>
    public static ColonyLaunchRefusal SiteRefusal(ColonyPadSite? site, GridBlueprint prepared)
    {
        if (site == null) return ColonyLaunchRefusal.NoPad;
        // A blocked pad is reported before a tilted one. A tilt of exactly MaxPadTiltRad still
        // passes.
        if (site.Blocks(prepared)) return ColonyLaunchRefusal.PadBlocked;
        if (site.Tilt > MaxPadTiltRad) return ColonyLaunchRefusal.PadNotLevel;
        return ColonyLaunchRefusal.None;
    }

    /// <summary>The colony's pad nearest a position, or null where none of its pad vessels is found.</summary>
    public static ColonyPad? NearestPad(WorldState world, ColonyBudget colony, Vec2D position)
    {
        ColonyPad? nearest = null;
        var bestDistSq = double.PositiveInfinity;
        for (var i = 0; i < colony.Pads.Count; i++)
        {
            var (vesselId, partId) = colony.Pads[i];
            var vessel = world.ById(vesselId);
            if (vessel == null) continue;

            var distSq = (vessel.State.Position - position).LengthSquared;
            // A pad as close as the best so far does not replace it, so the earlier pad wins a
            // tie.
            if (distSq >= bestDistSq) continue;

            bestDistSq = distSq;
            nearest = new ColonyPad(colony.BodyId, vesselId, partId);
        }

        return nearest;
    }

    // The deck: the pad's own position, tilt and what stands on it; null for a missing body, vessel or part.
    public static ColonyPadSite? Site(WorldState world, ColonyPad pad, string? retiringVesselId = null)
    {
        var body = world.SolarSystem.TryById(pad.BodyId);
        var vessel = world.ById(pad.VesselId);
        if (body == null || vessel == null || vessel.Blueprint?.ByInstanceId(pad.PartId) is not { } part) return null;
        var def = PartCatalog.Resolve(part);
        if (def == null) return null;

        // The pad's corners in the world; the two furthest from the body's centre make its top edge.
        var corners = EvaConstruction.PartCorners(vessel, part, def);
        Span<Vec2D> worldCorners = stackalloc Vec2D[4];
        for (var i = 0; i < 4; i++) worldCorners[i] = vessel.State.Position + corners[i].Rotated(vessel.State.Angle);

        // The corner furthest from the body's centre comes first, then the furthest of the other
        // three. Those two are the deck's top edge. Only the first four corners are read.
        var far = 0;
        for (var i = 1; i < 4; i++) if (worldCorners[i].Length > worldCorners[far].Length) far = i;
        var near = far == 0 ? 1 : 0;
        for (var i = 0; i < 4; i++) if (i != far && worldCorners[i].Length > worldCorners[near].Length) near = i;

        var top = (worldCorners[far] + worldCorners[near]) * 0.5;
        var angle = Math.Atan2(top.Y, top.X);
        // A pad sunk below the surface reads zero clearance, never a negative one.
        var clearance = Math.Max(0.0, top.Length - body.SurfaceRadiusAt(angle));
        var halfSpan = (worldCorners[far] - worldCorners[near]).Length * 0.5;
        // This divides by the distance of the top edge from the body's centre, so the top edge
        // must not sit at that centre.
        var up = top / top.Length;
        var tilt = EvaConstruction.DeckTilt(worldCorners);

        // One frame for the whole site, anchored at the pad's top, so every obstacle reads in the same two axes.
        var frame = new DeckFrame(top, up);
        var obstacles = new List<PadObstacle>();

        // The pad vessel's other parts.
        AddParts(obstacles, frame, vessel, pad.PartId, null);

        // Any other craft near the pad on the same body.
        var windowReach = halfSpan + MaxObstacleHeightMeters;
        foreach (var other in world.Vessels)
        {
            // The pad's own vessel is added above without its pad part. Suits are checked by
            // SuitsOnPad, so they are left out here too.
            if (other == vessel || other.Id == retiringVesselId || other.Kind == VesselKind.Astronaut || other.PrimaryBody != vessel.PrimaryBody || world.Galaxy.IsInterstellar(other.Id)) continue;
            var reach = VesselRuntimePhysics.BoundingRadius(other);
            if ((other.State.Position - top).Length > windowReach + reach) continue;

            var design = other.Blueprint;
            if (design != null && design.Parts != null && design.Parts.Count > 0) AddParts(obstacles, frame, other, null, other.Name);
            // A vessel without a design: a square of its own size around it.
            else
            {
                var (x, y) = frame.Of(other.State.Position);
                obstacles.Add(new PadObstacle(x - reach, x + reach, y - reach, y + reach, other.Name));
            }
        }

        return new ColonyPadSite(angle, clearance, tilt, obstacles, halfSpan);
    }

    // The astronauts standing where a launch from the pad would go; null where the body is gone or none stands there.
    public static PadSuitClearance? SuitsOnPad(WorldState world, ColonyPad pad, ColonyPadSite site, GridBlueprint prepared)
    {
        var body = world.SolarSystem.TryById(pad.BodyId);
        if (body == null) return null;

        // The ship's own width and height.
        GridBlueprintPhysics? physics = null;
        if (prepared.Parts.Count > 0) physics = GridBlueprintPhysics.Of(prepared);
        var halfWidth = physics == null ? 0.0 : physics.Width * 0.5;
        var height = physics?.Height ?? 0.0;

        // One metre wider than the hull on each side, and one metre above it.
        var halfDeck = Math.Max(site.DeckHalfWidth, halfWidth + 1.0);
        var top = height + 1.0;
        var up = new Vec2D(Math.Cos(site.Angle), Math.Sin(site.Angle));
        // The frame is anchored where the surface plus the clearance puts the deck along the
        // site's angle, so suits read in the same axes as the site's obstacles.
        var frame = new DeckFrame(up * (body.SurfaceRadiusAt(site.Angle) + site.Clearance), up);

        // Suits only: other hulls are the site's obstacles.
        List<string>? beside = null;
        foreach (var vessel in world.Vessels)
        {
            if (vessel.Kind != VesselKind.Astronaut || vessel.PrimaryBody != body || world.Galaxy.IsInterstellar(vessel.Id)) continue;

            var reach = VesselRuntimePhysics.BoundingRadius(vessel);
            var (along, right) = frame.Of(vessel.State.Position);
            // The box spans halfDeck to each side and runs from one metre below the clearance up
            // to one metre above the hull. A suit that only touches a side edge stays clear. For
            // example, a ship 6 m wide and 20 m tall checks at least 4 m to each side and up to 21
            // m.
            if (along + reach <= -halfDeck || along - reach >= halfDeck || right + reach < -site.Clearance - 1.0 || right - reach > top) continue;

            (beside ??= []).Add(vessel.Id);
        }

        return beside == null ? null : new PadSuitClearance(beside, body.Id, site.Angle, -halfDeck, halfDeck);
    }

    /// <summary>
    /// Every part of a vessel that rises off the deck, measured in the deck frame: `skipPartId` the pad's own part,
    /// `craftName` the name a blocker is labelled with, or null for each part's own name.
    /// </summary>
    private static void AddParts(List<PadObstacle> obstacles, DeckFrame frame, Vessel vessel, string? skipPartId, string? craftName)
    {
        // The pad vessel's blueprint is non-null here because Site resolved the pad part through
        // it. Other vessels reach this only with a non-empty design.
        var parts = vessel.Blueprint!.Parts;
        for (var i = 0; i < parts.Count; i++)
        {
            var part = parts[i];
            if (part.InstanceId == skipPartId) continue;
            var def = PartCatalog.Resolve(part);
            if (def == null) continue;

            // Its footprint's own extent across the deck, and up off it.
            var corners = EvaConstruction.PartCorners(vessel, part, def);
            var alongMin = double.PositiveInfinity; var alongMax = double.NegativeInfinity;
            var upMin = double.PositiveInfinity; var upMax = double.NegativeInfinity;
            for (var j = 0; j < corners.Length; j++)
            {
                var (along, above) = frame.Of(vessel.State.Position + corners[j].Rotated(vessel.State.Angle));
                alongMin = Math.Min(alongMin, along); alongMax = Math.Max(alongMax, along);
                upMin = Math.Min(upMin, above); upMax = Math.Max(upMax, above);
            }

            // A part entirely below the deck or above the obstacle height does not block the pad.
            if (upMax <= 0.0 || upMin >= MaxObstacleHeightMeters) continue;

            obstacles.Add(new PadObstacle(alongMin, alongMax, upMin, upMax, craftName ?? def.Name));
        }
    }

    /// <summary>The frame a pad's deck stands in: <see cref="ColonyPadSite.Obstacles"/>'s frame.</summary>
    private readonly record struct DeckFrame(Vec2D Top, Vec2D Up)
    {
        /// <summary>A world point in this frame: metres along the deck from <see cref="Top"/>, and metres up off it.</summary>
        public (double Along, double Above) Of(Vec2D point)
        {
            var rel = point - Top;
            // Along is the offset across the deck, measured on Up turned a quarter turn
            // anticlockwise; Above is the offset along Up. Up must be a unit vector for both to be
            // in metres. For example, with Up (0, 1) and a point 3 m right of and 2 m above Top,
            // the result is (-3, 2).
            return (rel.X * -Up.Y + rel.Y * Up.X, rel.X * Up.X + rel.Y * Up.Y);
        }
    }

    /// <summary>What the ground within reach of a pad supplies to a launch, or null where the pad is gone.</summary>
    public static TransportedSupply? Supply(WorldState world, ColonyPad pad, string? playerKey, string? retiringVesselId = null)
    {
        var body = world.SolarSystem.TryById(pad.BodyId);
        var vessel = world.ById(pad.VesselId);
        // Unlike Quote, this does not check the pad part, its owner or whether it is landed.
        if (body == null || vessel == null) return null;

        return TransportedSupply.Gather(world, body, vessel.State.Position, SupplyReachMeters, playerKey, null, RetiringIn(world, retiringVesselId));
    }
}
