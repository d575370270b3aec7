/*
 * Lets a suited astronaut attach parts to craft, either as a single fitted part charged against a
 * colony budget or as an ordered weld plan of up to 16 entries. A plan is checked by PrepareWeld,
 * then run by ApplyWeldAtomically on a simulation copy through ApplyWeld, which welds entries in
 * order with WeldOne, charges the accepted ones in one spend, stages the new parts and raises an
 * event. Previews run the same WeldOne on a PlanCopy snapshot, and WeldRefreshKey tells callers
 * when a preview is stale. Entries can refer to earlier entries by plan index, so each made list
 * is kept aligned with entry indices.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using GarleZa.Core.Bodies;
using GarleZa.Core.Colony;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.Core.Sim;

/// <summary>
/// EVA astronaut construction: welding printed parts onto a craft.
/// </summary>
public static partial class EvaConstruction
{
    /// <summary>
    /// Returns, per resource kind, how much of the grown amount falls beyond the budget. Example:
    /// before 10, budget 30, grown 25 gives 10+25-30 = 5; when before already exceeds the budget
    /// (40 over 30, grown 5) the whole 5 overflows.
    /// </summary>
    private static MaterialBill Overflow(MaterialBill budget, MaterialBill before, MaterialBill grown)
    {
        var remaining = MaterialBill.Zero;
        // The loop covers only the first four ResourceKind values by their numeric order.
        for (int index = 0; index < 4; index++)
        {
            var kind = (ResourceKind)index;
            // An infinite budget never overflows, and kinds that do not grow add nothing.
            if (double.IsPositiveInfinity(budget[kind]) || grown[kind] <= 0)
                continue;
            var overflow = before[kind] + grown[kind] - Math.Max(budget[kind], before[kind]);
            if (overflow > 0)
                remaining = remaining.With(kind, overflow);
        }
        return remaining;
    }

    /// <summary>
    /// Free when the program outside training turns resource limits off, or when the paying player
    /// has unlimited resources. A null Program makes the first test false, so welding is then free
    /// only through the second.
    /// </summary>
    private static bool FreeWelding(WorldState world, Vessel suit, string payerKey) =>
        (!world.Progression.IsTraining && world.Progression.Program?.Rules.ResourceLimits == false)
            || world.ResourcesUnlimitedFor(ColonyOwnership.PlayerOf(world, suit, payerKey));

    /// <summary>
    /// Every kind not listed, including any unknown value, maps to the fuel refusal.
    /// </summary>
    public static EvaBuildRefusal NotEnough(ResourceKind kind) => kind switch
    {
        ResourceKind.Metal => EvaBuildRefusal.NotEnoughMetal,
        ResourceKind.Rare => EvaBuildRefusal.NotEnoughRare,
        ResourceKind.Exotic => EvaBuildRefusal.NotEnoughExotic,
        _ => EvaBuildRefusal.NotEnoughFuel,
    };

    /// <summary>The body the welded parts are made on, or null when welding is free.</summary>
    private static string? MadeOnBody(WorldState world, Vessel suit, string payerKey)
    {
        // Free welding has no home body, so no part gets marked as made there.
        if (FreeWelding(world, suit, payerKey))
            return null;
        var body = ColonyBudget.NearBody(world, suit);
        // Null also when no body is near the suit.
        return body?.Id;
    }

    /// <summary>
    /// Prices fitting one part: an uncharged fit quotes the full part value against an unlimited
    /// budget with nothing spent.
    /// </summary>
    public static WeldQuote QuoteFit(
        WorldState world,
        Vessel suit,
        Vessel target,
        GridPart part,
        string? payerKey = null,
        string? itemId = null)
    {
        if (!FitCharged(world, suit, part, payerKey))
            return new WeldQuote(
                PartValue(part),
                Unlimited,
                MaterialBill.Zero,
                MaterialBill.Zero,
                EvaBuildRefusal.None);
        var bill = FitValue(part);
        var room = WeldBudget(world, suit, payerKey);
        // Only the share of the part's value that pushes the target craft past the weld budget has
        // to be paid.
        var remaining = Overflow(room, CraftBefore(target), bill);
        // Nearby supply is gathered only when something is owed, because the gather searches the
        // area around the suit.
        var available = remaining.IsZero
            ? MaterialBill.Zero
            : FitSupply(world, suit, payerKey, itemId).Available;
        return Quoted(bill, room, available, remaining);
    }

    /// <summary>
    /// The part's value, kept by ColonyProvenance.Only to the kinds that ColonyProvenance.Kinds
    /// reports for this part.
    /// </summary>
    private static MaterialBill FitValue(GridPart part) =>
        ColonyProvenance.Only(PartValue(part), ColonyProvenance.Kinds(part));

    /// <summary>
    /// A fit is charged only when colony production is off, welding is not free, and the part was
    /// made on the body the suit is now near.
    /// </summary>
    private static bool FitCharged(WorldState world, Vessel suit, GridPart part, string? payerKey)
    {
        // With colony production on, these parts are paid through the stock path rather than this
        // budget check.
        if (ColonyProduction.Enabled(world) || part.MadeOnBodyId == null || FreeWelding(world, suit, payerKey))
            return false;
        var body = ColonyBudget.NearBody(world, suit);
        return body != null && part.MadeOnBodyId == body.Id;
    }

    /// <summary>
    /// Gathers what the paying player can draw on within 250 of the suit's position. The item being
    /// fitted is left out of the bag so it cannot help pay for itself.
    /// </summary>
    private static TransportedSupply FitSupply(WorldState world, Vessel suit, string? payerKey, string? itemId) =>
        TransportedSupply.Gather(
            world,
            suit.PrimaryBody,
            suit.State.Position,
            250d,
            ColonyOwnership.PlayerOf(world, suit, payerKey),
            suit,
            null,
            excludeBagItemId: itemId);

    /// <summary>
    /// Fits one part with a pay-after-place order: it checks affordability, places the part, then
    /// spends, and takes the part back off if the spend fails.
    /// </summary>
    private static EvaBuildRefusal ApplyFit(
        WorldState world,
        Vessel suit,
        Vessel target,
        in EvaBuildCommand command,
        GridPart placed,
        int chunkIndex)
    {
        var charged = FitCharged(world, suit, placed, command.PayerKey);
        TransportedSupply? supply = null;
        var bill = MaterialBill.Zero;
        if (charged)
        {
            // Uses the same overflow rule as QuoteFit, so the quoted and charged amounts agree for
            // the same world state.
            bill = Overflow(WeldBudget(world, suit, command.PayerKey), CraftBefore(target), FitValue(placed));
            if (!bill.IsZero)
            {
                supply = FitSupply(world, suit, command.PayerKey, command.ItemId);
                var short1 = bill.FirstShort(supply.Available);
                if (short1.HasValue)
                    return NotEnough(short1.Value);
            }
        }
        // Placement can still refuse after the affordability check; in that case nothing has been
        // spent.
        var refusal = ApplyPlace(world, suit, target, command.ItemId, placed, chunkIndex);
        // A null supply means nothing was owed, so a successful placement is final.
        if (refusal != EvaBuildRefusal.None || supply == null)
            return refusal;
        if (supply.Spend(bill))
            return EvaBuildRefusal.None;
        // The spend failed after placement, so the part is removed again to leave the craft as it
        // was.
        ApplyTake(world, suit, target, placed.InstanceId);
        var short2 = bill.FirstShort(supply.Available);
        // Falls back to the metal refusal when the supply no longer reports a short kind.
        return short2.HasValue ? NotEnough(short2.Value) : EvaBuildRefusal.NotEnoughMetal;
    }

    /// <summary>
    /// The checks run in a fixed order, so the first failing one decides the refusal: palette,
    /// catalog and buildable flag, crew bodies, builder-only parts, then research.
    /// </summary>
    public static EvaBuildRefusal WeldableChoice(WorldState world, PartChoice choice)
    {
        if (!InPalette(choice))
            return EvaBuildRefusal.NoSuchPart;
        var entry = WeldPlan.Fresh(choice, "weld");
        var part = PartCatalog.Resolve(entry);
        if (part == null || !part.Buildable)
            return EvaBuildRefusal.NoSuchPart;
        // A crew body is an occupied vessel/payload, never a shop part.
        if (CrewSpecies.IsSpecies(part.Id) || part.Id == "astronaut")
            return EvaBuildRefusal.NotWeldable;
        if (IsBuilderOnly(entry, part))
            return EvaBuildRefusal.BuilderOnly;
        if (!world.Progression.IsPartAvailable(choice))
            return EvaBuildRefusal.NotResearched;
        return EvaBuildRefusal.None;
    }

    /// <summary>Whether the command is welding right now: known welder, sane ids.</summary>
    private static EvaBuildRefusal PrepareWeld(
        WorldState world, Vessel suit, in EvaBuildCommand command, out List<WeldEntry>? entries)
    {
        entries = null;
        // The command must come from this suit.
        if (command.VesselId != suit.Id)
            return EvaBuildRefusal.NotHere;
        if (!WeldPlan.TryDecode(command.ItemId, out var plan))
            return EvaBuildRefusal.NotHere;
        // Plans over 16 entries are refused before any entry is checked.
        if (plan.Count > 16)
            return EvaBuildRefusal.PlanFull;
        for (int index = 0; index < plan.Count; index++)
        {
            var entry = plan[index];
            var refusal = WeldableChoice(world, entry.Choice);
            if (refusal != EvaBuildRefusal.None)
                return refusal;
            // Non-ground entries must point at an earlier plan entry or at a vessel that exists
            // now.
            if (entry.Mount != WeldMount.Ground &&
                WeldEntry.PlannedIndex(entry.VesselRef) < 0 && world.ById(entry.VesselRef!) == null)
                return EvaBuildRefusal.NoSuchCraft;
        }
        // The plan is handed out before the resource check, so callers get the entries even when
        // the refusal is for missing resources.
        entries = plan;
        // Passing -1 quotes the whole plan; the first kind the supply cannot cover wins over the
        // quote's own refusal.
        var quote = QuoteWeld(world, suit, plan, -1, command.PayerKey);
        var short1 = WeldSupply(world, suit, command.PayerKey).FirstShort(quote.Spent);
        return short1.HasValue ? NotEnough(short1.Value) : quote.Refusal;
    }

    /// <summary>
    /// Run the whole ordered plan on a detached copy and, only when it is fully
    /// accepted, clear the hand and adopt that copy in one structural pass. A
    /// plan that cannot be accepted as a whole changes nothing.
    /// </summary>
    private static EvaBuildRefusal ApplyWeldAtomically(
        WorldState world, Vessel suit, in EvaBuildCommand command)
    {
        // Everything below runs on the copy, so an early return leaves the live world untouched.
        WorldState copy = world.CopySimulationState(null);
        Vessel? target = copy.ById(suit.Id);
        var refusal = ApplyWeld(copy, target!, command);
        if (refusal != EvaBuildRefusal.None)
            return refusal;
        // Empties the bag of the suit in the copy; the live bag changes only through adoption.
        SuitInventory.SetBag(target!, SuitInventory.Empty);
        // The suit is always marked changed because its bag was cleared. Other vessels count as
        // changed when they are new or their blueprint object was replaced.
        var changed = new HashSet<string>(StringComparer.Ordinal) { suit.Id };
        foreach (var entry in copy.Vessels)
        {
            var source = world.ById(entry.Id);
            if (source == null || !ReferenceEquals(source.Blueprint, entry.Blueprint))
                changed.Add(entry.Id);
        }
        world.AdoptEvaDraftBatch(copy, changed, null);
        return EvaBuildRefusal.None;
    }

    /// <summary>
    /// Welds the plan in order and stops at the first refused entry. Entries already accepted stay
    /// welded and are charged together afterwards.
    /// </summary>
    private static EvaBuildRefusal ApplyWeld(
        WorldState world, Vessel suit, in EvaBuildCommand command)
    {
        if (!WeldPlan.TryDecode(command.ItemId, out var plan))
            return EvaBuildRefusal.NotHere;
        var free = FreeWelding(world, suit, command.PayerKey);
        // With colony production on and welding not free, stock weld handles the whole plan
        // instead.
        if (ColonyProduction.Enabled(world) && !free)
            return ApplyStockWeld(world, suit, command, plan);
        var budget = WeldBudget(world, suit, command.PayerKey);
        // The starting amounts of each host group, computed before anything is welded so every
        // charge uses the same baseline.
        var befores = GroupBefores(world, plan);
        var supply = free ? null : WeldSupply(world, suit, command.PayerKey);
        string? madeOn = MadeOnBody(world, suit, command.PayerKey);
        var fresh = new MadeOfKinds[plan.Count];
        // The first Charge pass fills fresh with the material kinds each entry is charged for;
        // entries with no kinds are not tagged with a made-on body.
        if (madeOn != null)
            Charge(world, plan, plan.Count, budget, befores, fresh);
        var accepted = new List<WeldMade>(plan.Count);
        EvaBuildRefusal lastRefusal = EvaBuildRefusal.None;
        for (int index = 0; index < plan.Count; index++)
        {
            var fit = madeOn != null && fresh[index] != MadeOfKinds.None ? madeOn : null;
            lastRefusal = WeldOne(world, suit, plan[index], index, accepted,
                true, false, fit, fresh[index],
                out _, out _, out var made);
            if (lastRefusal != EvaBuildRefusal.None)
                break;
            accepted.Add(made);
        }
        // When the first entry is refused, nothing was welded and nothing is charged.
        if (accepted.Count == 0)
            return lastRefusal;
        // One spend covers the whole welded amount.
        var (totalCost, totalSpent) = Charge(world, plan, accepted.Count, budget, befores, null);
        // A failed spend reports a shortage only if no entry was refused earlier, so an earlier
        // refusal is kept.
        if (supply != null && !supply.Spend(totalSpent) && lastRefusal == EvaBuildRefusal.None)
            lastRefusal = NotEnough(totalSpent.FirstShort(supply.Available)
                ?? ResourceKind.Metal);
        StageWelded(accepted, world);
        var madeParts = new WeldMadePart[accepted.Count];
        for (int index = 0; index < madeParts.Length; index++)
            madeParts[index] = new WeldMadePart(accepted[index].VesselId, accepted[index].PartId);
        // The event records both the accepted and planned counts, plus which vessels paid, so
        // listeners can tell a partial weld.
        world.SimEvents.Add(new EvaWeldedEvent
        {
            VesselId = suit.Id,
            PartCount = accepted.Count,
            Planned = plan.Count,
            Cost = totalCost,
            Spent = totalSpent,
            CratesPaid = supply?.CratesPaid ?? false,
            SupplyVesselIds = supply != null && supply.PaidVesselIds.Count > 0
                ? new List<string>(supply.PaidVesselIds)
                : Array.Empty<string>(),
            Made = madeParts,
            Sequence = command.WeldSequence,
            WasActive = world.ActiveVesselId == suit.Id,
        });
        return lastRefusal;
    }

    /// <summary>
    /// Gather the welded separators, propulsion and recovery parts of each host
    /// craft into one new stage appended after that craft's existing stages.
    /// </summary>
    private static void StageWelded(List<WeldMade> made, WorldState world)
    {
        // Created only when some welded part needs staging, which spares the allocation on most
        // welds.
        Dictionary<string, List<string>>? groundGrowth = null;
        for (int index = 0; index < made.Count; index++)
        {
            GridBlueprint? pile = world.ById(made[index].VesselId)?.Blueprint;
            // Skips parts that cannot be found or resolved, and any part that is not a separator,
            // propulsion or recovery part.
            if (pile?.ByInstanceId(made[index].PartId) is not { } fresh ||
                PartCatalog.Resolve(fresh) is not { } part ||
                !(part.ActsAsSeparator ||
                  part.Category == PartCategory.Propulsion ||
                  part.Category == PartCategory.Recovery))
                continue;
            groundGrowth ??= new Dictionary<string, List<string>>(StringComparer.Ordinal);
            if (!groundGrowth.TryGetValue(made[index].VesselId, out var bag))
                groundGrowth[made[index].VesselId] = bag = new List<string>();
            bag.Add(fresh.InstanceId);
        }
        if (groundGrowth == null)
            return;
        foreach (var (vesselId, ids) in groundGrowth)
        {
            Vessel? host = world.ById(vesselId);
            if (host != null)
                host.Stages = new List<StageSpec>(host.Stages) { new StageSpec { PartIds = ids } };
        }
    }

    /// <summary>
    /// Snapshots only what a preview can touch: the suit, the active vessel, vessels on the same
    /// body whose bounds come within PlanCopyRangeMeters, and vessels named directly by plan
    /// entries.
    /// </summary>
    private static WorldState PlanCopy(WorldState world, Vessel suit, IReadOnlyList<WeldEntry> entries)
    {
        var keep = new HashSet<string>(StringComparer.Ordinal) { suit.Id };
        string? active = world.ActiveVesselId;
        if (!string.IsNullOrEmpty(active) && world.ById(active) != null)
            keep.Add(active);
        var vessels = world.Vessels;
        for (int index = 0; index < vessels.Count; index++)
        {
            var vessel = vessels[index];
            if (!ReferenceEquals(vessel.PrimaryBody, suit.PrimaryBody))
                continue;
            // Adding the bounding radius keeps large craft whose centres lie out of range but
            // whose hulls reach in.
            double reach = PlanCopyRangeMeters + VesselRuntimePhysics.BoundingRadius(vessel);
            if ((vessel.State.Position - suit.State.Position).LengthSquared <= reach * reach)
                keep.Add(vessel.Id);
        }
        for (int index = 0; index < entries.Count; index++)
        {
            string? reference = entries[index].VesselRef;
            // Planned references are skipped because those vessels exist only after their entry is
            // welded in the copy.
            if (reference != null && WeldEntry.PlannedIndex(reference) < 0 && world.ById(reference) != null)
                keep.Add(reference);
        }
        return world.Snapshot(keep);
    }

    /// <summary>
    /// Builds a key that changes when something a preview depends on changes. Positions, angles and
    /// speeds are rounded so tiny drift does not force a rebuild. It relies on HashCode and string
    /// hashes, which are seeded per process, so keys are only comparable within one run.
    /// </summary>
    public static long WeldRefreshKey(WorldState world, Vessel suit, IReadOnlyList<WeldEntry> entries)
    {
        var hash = new HashCode();
        hash.Add(world.Vessels.Count);
        hash.Add(world.Survey.Version);
        hash.Add(world.PartOwners.Count);
        int owners = 0;
        // XOR makes the owner hash independent of dictionary order.
        foreach (var (partId, ownerId) in world.PartOwners)
            owners ^= HashCode.Combine(partId.GetHashCode(), ownerId.GetHashCode());
        hash.Add(owners);
        hash.Add(world.ResourcesUnlimitedFor(ColonyOwnership.PlayerOf(world, suit)));
        hash.Add(world.ColonySharing.Signature);
        hash.Add(world.FreeEvaPartsFor(suit));
        hash.Add(entries.Count);
        // Uses reference identity: a replaced body or bag object changes the key even when its
        // contents look the same.
        hash.Add(RuntimeHelpers.GetHashCode(suit.PrimaryBody));
        hash.Add(RuntimeHelpers.GetHashCode(SuitInventory.Bag(suit)));
        hash.Add(Quantized(suit.State.Velocity.Length, 0.05));
        var body = ColonyBudget.NearBody(world, suit);
        // The suit's position counts only near a body; in the open only the vessels' offsets from
        // the suit matter.
        if (body != null)
        {
            hash.Add(body.Id);
            hash.Add(Quantized(suit.State.Position.X, 0.02));
            hash.Add(Quantized(suit.State.Position.Y, 0.02));
        }
        var vessels = world.Vessels;
        for (int index = 0; index < vessels.Count; index++)
        {
            var other = vessels[index];
            if (ReferenceEquals(other, suit) || !ReferenceEquals(other.PrimaryBody, suit.PrimaryBody))
                continue;
            hash.Add(other.Id);
            hash.Add(RuntimeHelpers.GetHashCode(other.Blueprint));
            hash.Add(other.State.TankFuelKg.Version);
            hash.Add(other.State.DeployedDeployableIds.Version);
            hash.Add(other.Sleeping);
            hash.Add(other.State.Velocity.LengthSquared < 0.25);
            Vec2D offset = other.State.Position - suit.State.Position;
            double radius = VesselRuntimePhysics.BoundingRadius(other);
            double near = PlanCopyRangeMeters + radius;
            // Three bands: within preview range an offset is tracked at 0.02 with angle and
            // relative speed; up to 250 plus radius, which matches the supply radius, it is
            // tracked at 5; beyond that only the fact that it is out of range counts.
            if (offset.LengthSquared > near * near)
            {
                double far = 250d + radius;
                if (offset.LengthSquared > far * far)
                {
                    hash.Add(false);
                }
                else
                {
                    hash.Add(true);
                    hash.Add(Quantized(offset.X, 5d));
                    hash.Add(Quantized(offset.Y, 5d));
                }
            }
            else
            {
                hash.Add(Quantized(offset.X, 0.02));
                hash.Add(Quantized(offset.Y, 0.02));
                hash.Add(Quantized(other.State.Angle, RefreshAngleQuantum));
                hash.Add(Quantized((other.State.Velocity - suit.State.Velocity).Length, 0.05));
                // Nearby astronauts change what hands and bags are available.
                if (other.Kind == VesselKind.Astronaut)
                {
                    hash.Add(other.State.Astronaut?.IsDead);
                    hash.Add(RuntimeHelpers.GetHashCode(SuitInventory.Bag(other)));
                }
            }
        }
        return hash.ToHashCode();
    }

    /// <summary>
    /// Rounds to a whole number of quanta, for example 0.031 at 0.02 gives 1.55, rounded to 2,
    /// while 0.029 gives 1. Non-finite values all map to long.MinValue.
    /// </summary>
    private static long Quantized(double value, double quantum)
    {
        if (!double.IsFinite(value))
            return long.MinValue;
        return (long)Math.Round(value / quantum);
    }

    /// <summary>
    /// Unlike ApplyWeld, this keeps going past refused entries and reports each refusal, so the
    /// whole plan can be shown at once.
    /// </summary>
    public static WeldPreview PreviewWeld(WorldState world, Vessel suit, IReadOnlyList<WeldEntry> entries)
    {
        WorldState plan = PlanCopy(world, suit, entries);
        var livePoses = new Dictionary<string, PlanPose>(plan.Vessels.Count, StringComparer.Ordinal);
        // Records the live poses of the copied vessels, so a caller can relate snapshot positions
        // to the live ones.
        foreach (var copy in plan.Vessels)
        {
            var live = world.ById(copy.Id);
            if (live != null)
                livePoses[live.Id] = new PlanPose(live.State.Position, live.State.Angle, live.PrimaryBody);
        }
        var planSuit = plan.ById(suit.Id);
        if (planSuit == null)
            return new WeldPreview(plan, 0, EvaBuildRefusal.NotHere) { LivePoses = livePoses };
        var made = new List<WeldMade>(entries.Count);
        var refusals = new EvaBuildRefusal[entries.Count];
        var unfit = new WeldGhost?[entries.Count];
        int accepted = 0;
        var firstRefusal = EvaBuildRefusal.None;
        for (int index = 0; index < entries.Count; index++)
        {
            var refusal = WeldOne(plan, planSuit, entries[index], index, made,
                true, true, null, MadeOfKinds.None,
                out var placed, out var corners, out var weld);
            refusals[index] = refusal;
            if (refusal == EvaBuildRefusal.None)
            {
                accepted++;
                made.Add(weld);
                continue;
            }
            // A default slot keeps made aligned with entry indices, so later entries that refer to
            // this index resolve to nothing instead of the wrong part.
            made.Add(default);
            if (firstRefusal == EvaBuildRefusal.None)
                firstRefusal = refusal;
            // A refused entry that still has a position and corners is kept as a ghost for
            // display.
            if (placed != null && corners != null)
                unfit[index] = new WeldGhost(placed, corners);
        }
        return new WeldPreview(plan, accepted, firstRefusal)
        {
            Refusals = refusals,
            Unfit = unfit,
            LivePoses = livePoses,
        };
    }

    public static EvaBuildRefusal PreviewWeldEntry(
        WorldState planWorld,
        Vessel planSuit,
        IReadOnlyList<WeldEntry> earlier,
        WeldEntry entry,
        out GridPart? placed,
        out Vec2D[]? worldCorners) =>
        ProbeWeld(planWorld, earlier, entry.Choice).Preview(planSuit, entry, out placed, out worldCorners);

    /// <summary>
    /// Rebuilds the made list for the earlier entries by looking them up in the plan world, with
    /// default slots where an entry is missing so indices stay aligned.
    /// </summary>
    public static WeldProbe ProbeWeld(WorldState planWorld, IReadOnlyList<WeldEntry> earlier, PartChoice choice)
    {
        var made = new List<WeldMade>(earlier.Count);
        for (int index = 0; index < earlier.Count; index++)
            made.Add(TryFindMade(planWorld, earlier, made, index, out var found) ? found : default);
        return new WeldProbe(planWorld, made, WeldableChoice(planWorld, choice));
    }

    private static string WeldPartId(int index) =>
        PlannedPartPrefix + index.ToString(CultureInfo.InvariantCulture);

    /// <summary>The suit's own hands plus every living astronaut close by and moving with it.</summary>
    public static int Hands(WorldState world, Vessel suit)
    {
        // Starts at 1 for the suit itself.
        int hands = 1;
        var vessels = world.Vessels;
        for (int index = 0; index < vessels.Count; index++)
        {
            var other = vessels[index];
            if (ReferenceEquals(other, suit) || other.Kind != VesselKind.Astronaut)
                continue;
            var astronaut = other.State.Astronaut;
            if (astronaut == null || astronaut.IsDead || !ReferenceEquals(other.PrimaryBody, suit.PrimaryBody))
                continue;
            // Helpers must move with the suit, within MaxRelativeSpeedMps, and stand within 6 of
            // it.
            if ((other.State.Velocity - suit.State.Velocity).Length > MaxRelativeSpeedMps)
                continue;
            if ((other.State.Position - suit.State.Position).Length <= 6d)
                hands++;
        }
        return hands;
    }

    /// <summary>
    /// Example: a carry limit of 50 kg at the current gravity with 2 hands gives 50×4×2 = 400 kg.
    /// Free EVA parts remove the limit.
    /// </summary>
    public static double HandlingLimitKg(WorldState world, Vessel suit) =>
        world.FreeEvaPartsFor(suit)
            ? double.PositiveInfinity
            : SuitInventory.CarryLimitKg(SuitInventory.CarryGravity(world, suit)) * 4d * Hands(world, suit);

    private static EvaBuildRefusal HandlingRefusal(WorldState world, Vessel suit, double massKg) =>
        massKg > HandlingLimitKg(world, suit) + 1e-6
            ? EvaBuildRefusal.NeedsMoreHands
            : EvaBuildRefusal.None;

    /// <summary>
    /// Finds what a planned entry produced in a world that already holds the earlier welds.
    /// </summary>
    private static bool TryFindMade(
        WorldState world,
        IReadOnlyList<WeldEntry> entries,
        List<WeldMade> made,
        int index,
        out WeldMade result)
    {
        result = default;
        var entry = entries[index];
        if (entry.Mount == WeldMount.Ground)
        {
            // A ground entry lives in its own vessel named after its index, and that vessel's
            // first part stands for it.
            var ground = world.ById(GroundVesselId(index));
            var groundParts = ground?.Blueprint?.Parts;
            if (ground == null || groundParts == null || groundParts.Count == 0)
                return false;
            result = new WeldMade(ground.Id, groundParts[0].InstanceId);
            return true;
        }
        string? vesselId = Resolve(entry.VesselRef, made, true);
        var blueprint = vesselId == null ? null : world.ById(vesselId)?.Blueprint;
        if (blueprint == null)
            return false;
        string partId = WeldPartId(index);
        foreach (var part in blueprint.Parts)
        {
            // Matches the exact planned id or that id followed by "~". For index 3 this accepts
            // the id for 3 and ids starting with it plus "~", but never the id for 31.
            if (part.InstanceId == partId || part.InstanceId.StartsWith(partId + "~", StringComparison.Ordinal))
            {
                result = new WeldMade(vesselId!, part.InstanceId);
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Turns a planned structure or part id back into a plan reference. The "~" suffix is removed
    /// and the rest must be plain digits, since NumberStyles.None rejects signs and spaces. Any id
    /// that does not fit is returned unchanged.
    /// </summary>
    public static string PlanReference(string id, bool vessel)
    {
        string prefix = vessel ? PlannedStructurePrefix : PlannedPartPrefix;
        if (!id.StartsWith(prefix, StringComparison.Ordinal))
            return id;
        string number = id.Substring(prefix.Length);
        int tilde = number.IndexOf('~');
        if (tilde >= 0)
            number = number.Substring(0, tilde);
        if (!int.TryParse(number, NumberStyles.None, CultureInfo.InvariantCulture, out int index))
            return id;
        return WeldEntry.Planned(index);
    }

    public static bool IsPlannedPartId(string id) =>
        id.StartsWith(PlannedPartPrefix, StringComparison.Ordinal);

    private static string GroundVesselId(int index) =>
        PlannedStructurePrefix + index.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// References that are not planned pass through as they are, including null. A planned index
    /// that is out of range or has no made result gives null.
    /// </summary>
    private static string? Resolve(string? reference, List<WeldMade> made, bool vessel)
    {
        int index = WeldEntry.PlannedIndex(reference);
        if (index < 0)
            return reference;
        if (index >= made.Count || !made[index].Exists)
            return null;
        return vessel ? made[index].VesselId : made[index].PartId;
    }
}
