using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using GarleZa.Core.Bodies;
using GarleZa.Core.Colony;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket;
using GarleZa.Core.Rocket.Assemblies;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.Core.Sim;

/// <summary>Hand construction: the suit builds a personal wing under the ordinary hull rules.</summary>
/// <remarks>One verb set: take detaches, place adds from the bag, move lifts and reattaches, drop
/// releases, store and retrieve walk between the bag and open storage. Every edit runs through
/// Apply, so an EVA vessel's wing gets exactly the checks a launched craft does — a part must
/// touch the hull or the craft falls in two.</remarks>
public static partial class EvaConstruction
{
    /// <summary>How far hands reach while standing on a hull.</summary>
    public const double ReachMeters = 40;
    /// <summary>Reaching across another body is no triviality: the hull must be still relative to the suit there.</summary>
    public const double MaxRelativeSpeedMps = 2.5;
    /// <summary>The suited brain plans on foot; its own body does not dictate build gates in air.</summary>
    public const double MaxAirSpeedMps = 2.0;
    /// <summary>Part noses poke from their recorded coordinates by a fraction of a cell; the slack that keeps exhausts clear.</summary>
    private const double HullSlackMeters = 0.02;
    /// <summary>Skis ride closer by design; they stop drawing-circle grounding away from actual ground.</summary>
    private const double GroundSlackMeters = 0.05;
    /// <summary>Extra grid cells tested beyond exact contact.</summary>
    private const int ProbeMarginCells = 2;
    /// <summary>Extra span beyond a chunk's recorded circle — enough that nested local separation still descends.</summary>
    private const double DropClearanceMeters = 0.3;
    private const double NeighborMarginMeters = 2.0;
    /// <summary>The last removal made on this thread.</summary>
    /// <remarks>Two suits building in one frame on different threads cannot read each other's
    /// record. It is a WeakReference because the blueprint it names has to be allowed to die.</remarks>
    [ThreadStatic] private static (WeakReference<GridBlueprint> Donor, string Gone, int Gen, bool Splits)? _lastRemoval;
    /// <summary>Contact is part corners that superimpose rather than hover, to a micrometre.</summary>
    private const double TouchMeters = 1e-6;
    /// <summary>A shift whose removal doors open is allowed this far past reach — it returns inside it.</summary>
    private const double MoveShiftAllowanceMeters = 0.25;

    /// <summary>The slice kept at a huge derived height this close to its floor is that floor, to what the eye can see.</summary>
    private const double CaveFloorSlackMeters = 2.0;

    /// <summary>Hand-over is an exact no-op below this speed difference.</summary>
    private const double NegligibleHandOverMps = 0.0001;
    /// <summary>Residual conjured to keep a one-part blueprint legal is below exact-equivalence sanity noise.</summary>
    private const double SavedEpsilonKg = 0.000001;
    private const double PlanCopyRangeMeters = 58;
    /// <summary>Resting travel below this is rest.</summary>
    private const double RestSpeedSquared = 0.25;
    /// <summary>Changed-only route: fine enough never to stop a clock, coarse enough to let rest sleep.</summary>
    private const double RefreshPositionQuantum = 0.02;
    private const double RefreshSupplyQuantum = 5.0;
    private const double RefreshAngleQuantum = 0.002;
    private const double RefreshSpeedQuantum = 0.05;
    /// <summary>Character binding before the player's wing nears a hull; it clamps to centre distance after that.</summary>
    public const double HelperRangeMeters = 6.0;
    /// <summary>Kinetic ejection: what a grown weld gives up to its materials.</summary>
    public const double WeldLeverage = 4.0;

    private const string PlannedStructurePrefix = "planned-structure-";
    private const string PlannedPartPrefix = "planned-part-";

    /// <summary>The widest tilt an opening may stand rather than be lifted onto its foundation.</summary>
    public const double MaxWeldedPadTiltRad = 2.5 * System.Math.PI / 180.0;

    /// <summary>Every sample is taken once and reused, whichever of the two covers it.</summary>
    private const int GroundSamples = 8;
    private const double UprightSampleSpacingMeters = 0.1;
    private const int MaxUprightSamples = 96;
    /// <summary>Moving below the ramp slides the fragment off an edge, and a second pass keeps that contact.</summary>
    private const int UprightSettlePasses = 3;
    private const double GroundClearanceMeters = 0.03;
    private const double GroundRestMeters = 0.0;
    private const double MaxGroundGapMeters = 6.0;
    /// <summary>Where a footing straddles a valley floor, how far the scan keeps rising is the single
    /// variable that picks the height.</summary>
    public const double MaxGroundBulgeMeters = 1.0;
    private const double UprightContactToleranceMeters = 0.005;
    private const double MinUprightSupportMarginMeters = 0.05;
    /// <inheritdoc cref="ApplyFit"/>
    private static EvaBuildRefusal ApplyStockWeld(WorldState world, Vessel suit,
        in EvaBuildCommand command, IReadOnlyList<WeldEntry> entries)
    {
        string player = ColonyOwnership.PlayerOf(world, suit, command.PayerKey);
        CelestialBody body = ColonyBudget.NearBody(world, suit);
        TransportedSupply crates = WeldSupply(world, suit, command.PayerKey);
        List<WeldMade> made = new(entries.Count);
        EvaBuildRefusal refusal = EvaBuildRefusal.None;
        MaterialBill total = MaterialBill.Zero;
        for (int i = 0; i < entries.Count; i++)
        {
            MaterialBill cost = WeldPlan.CostOf(entries[i].Choice);
            // Payment comes before the weld. If WeldOne refuses or throws, the finally block
            // refunds this entry, so stock is only ever spent on welds that were actually made.
            if (!ColonyStockPayment.TryPay(world, suit.PrimaryBody.Id, player, cost, crates,
                    out var payment))
            {
                // This total is only used to name the first short material: colony stock at the
                // near body (zero when there is none) plus what the crates hold.
                MaterialBill available = (body == null ? MaterialBill.Zero : ColonyStockPayment.Available(world, body.Id, player)) + crates.Available;
                // If no single material is short, the refusal falls back to the generic metal
                // shortage.
                refusal = cost.FirstShort(available) is { } missing ? NotEnough(missing) : EvaBuildRefusal.NotEnoughMetal;
                // Stopping at the first refusal keeps every earlier weld made and paid. The rest
                // of the list is never tried.
                break;
            }
            // This is set last, after the part is recorded and its cost counted. Any exit before
            // that line refunds.
            bool committed = false;
            try
            {
            refusal = WeldOne(world, suit, entries[i], i, made, apply: true, preview: false, null, MadeOfKinds.None, out _, out _, out WeldMade done);
            if (refusal != EvaBuildRefusal.None) break;
            made.Add(done);
            total += cost;
            committed = true;
            }
            finally { if (!committed) payment.RefundImmediately(); }
        }
        // With nothing made there is nothing to stage or announce. An empty entry list returns
        // None and raises no event.
        if (made.Count == 0) return refusal;
        // Staging runs once for the whole batch, after every paid weld has succeeded.
        StageWelded(made, world);
        WeldMadePart[] made_ids = new WeldMadePart[made.Count];
        for (int i = 0; i < made_ids.Length; i++) made_ids[i] = new WeldMadePart(made[i].VesselId, made[i].PartId);
        // PartCount can be below Planned. The event reports a partial batch and only the cost of
        // the welds that were made.
        world.SimEvents.Add(new EvaWeldedEvent
        {
            VesselId = suit.Id, PartCount = made.Count, Planned = entries.Count,
            Cost = total, Spent = total, CratesPaid = crates.CratesPaid, Made = made_ids,
            Sequence = command.WeldSequence, WasActive = world.ActiveVesselId == suit.Id,
        });
        // This can be a refusal even though some welds were made and announced above.
        return refusal;
    }

    /// <summary>Everything <see cref="Apply"/> would refuse with, and nothing it commits.</summary>
    /// <remarks>The view asks this from the click, with a preview in hand: a place or a move
    /// surfaces a blocked fit, a detached pair or a paid weld as a refusal, for a frame — and earns
    /// the one line of reason a frame of red cannot carry.</remarks>
    public static EvaBuildRefusal Check(WorldState world, Vessel suit, in EvaBuildCommand command)
        => Prepare(world, suit, in command, out _, out _, out _);

    /// <summary>The fit a place or a move of this command would make — the refusals, and nothing committed.</summary>
    public static PlacementPreview PreviewPlacement(WorldState world, Vessel suit, in EvaBuildCommand command)
    {
        if (!command.AvailableInFlight) return new PlacementPreview(EvaBuildRefusal.NotHere, null, -1);
        // Ground placement skips Prepare so the surface samples PrepareGround found can reach the
        // preview. Prepare discards them.
        if (command.Op == EvaBuildOp.PlaceGround)
        {
            EvaBuildRefusal basics = Basics(world, suit, in command);
            if (basics != EvaBuildRefusal.None) return new PlacementPreview(basics, null, -1);
            EvaBuildRefusal refusal = PrepareGround(world, suit, in command, out GridPart ground, out _, out _, out Vec2D[] surface);
            return new PlacementPreview(refusal, ground, -1, surface);
        }
        // The index is -1 whenever Prepare returned before fitting a part.
        EvaBuildRefusal result = Prepare(world, suit, in command, out _, out GridPart placed, out int index);
        return new PlacementPreview(result, placed, index);
    }

    /// <summary>The checks, and then the change. Returns <see cref="EvaBuildRefusal.None"/>
    /// or the reason nothing was done.</summary>
    public static EvaBuildRefusal Apply(WorldState world, Vessel suit, in EvaBuildCommand command)
    {
        // All validation runs first. No op-specific change starts unless Prepare returned None.
        EvaBuildRefusal refused = Prepare(world, suit, in command, out Vessel target, out GridPart placed, out int index);
        if (refused == EvaBuildRefusal.None)
        {
            // Each apply can still refuse on its own, and that refusal is raised the same way as a
            // failed check.
            refused = command.Op switch
            {
                EvaBuildOp.Take => ApplyTake(world, suit, target, command.PartId),
                EvaBuildOp.Place => ApplyFit(world, suit, target, in command, placed, index),
                EvaBuildOp.Move => ApplyMove(world, suit, target, command.PartId, placed, index),
                EvaBuildOp.Drop => ApplyDrop(world, suit, command.ItemId),
                EvaBuildOp.PlaceLoose => ApplyPlaceLoose(world, suit, target, in command, placed, index),
                EvaBuildOp.PlaceGround => ApplyPlaceGround(world, suit, in command),
        EvaBuildOp.Store => ApplyStore(world, suit, target, command.PartId, command.ItemId),
                EvaBuildOp.Retrieve => ApplyRetrieve(world, suit, target, command.PartId, command.ItemId),
                EvaBuildOp.Conjure => ApplyConjure(world, suit, command.ItemId),
                EvaBuildOp.Weld => ApplyWeldAtomically(world, suit, in command),
                EvaBuildOp.Repack => ApplyRepack(world, suit, target, command.PartId),
                EvaBuildOp.Toggle => ApplyToggle(world, target, command.PartId),
                _ => EvaBuildRefusal.NotHere,
            };
        }
        // Refusals from validation and from the apply step both publish the refusal event,
        // carrying the weld sequence.
        if (refused != EvaBuildRefusal.None)
        {
            RaiseRefused(world, suit.Id, command.Op, refused, command.WeldSequence);
        }
        return refused;
    }

    /// <summary>Publishes the shared refusal cue from this exact suit's local timeline.</summary>
    /// <remarks>Welding has its own atomic validation before any tokens exist; every refusal out of
    /// it uses this path too, so local outcomes remain observable without giving suit indices a
    /// cross-timeline meaning.</remarks>
    public static void RaiseRefused(WorldState world, string suitId, EvaBuildOp op,
        EvaBuildRefusal refusal, int sequence = 0) => world.SimEvents.Add(new EvaBuildRefusedEvent
    {
        VesselId = suitId, Op = op, Refusal = refusal,
        Sequence = sequence,
        WasActive = world.ActiveVesselId == suitId,
    });

    // ── view API: previews and the blocking part ──────────────────────────────
    // The checks' own answer, for the EVA view to draw rather than redo: one place decides,
    // and the view asks it.

    /// <summary>Validation only — everything <see cref="Apply"/> commits, nothing it keeps.</summary>
    private static EvaBuildRefusal Prepare(WorldState world, Vessel suit, in EvaBuildCommand command,
        out Vessel target, out GridPart placed, out int chunkIndex)
    {
        // The outs are reset first, so every early return leaves a null target, a null part and
        // index -1.
        target = null;
        placed = null;
        chunkIndex = -1;
        EvaBuildRefusal basics = Basics(world, suit, in command);
        if (basics != EvaBuildRefusal.None) return basics;
        IReadOnlyList<InventoryItem> bag = SuitInventory.Bag(suit);
        // Welding has its own validation and never reaches the target lookup below.
        if (command.Op == EvaBuildOp.Weld) return PrepareWeld(world, suit, in command, out _);
        if (command.Op == EvaBuildOp.Conjure)
        {
            // A conjured part only ever goes into the commanding suit's own bag.
            if (command.VesselId != suit.Id) return EvaBuildRefusal.NotHere;
            if (!world.FreeEvaPartsFor(suit) || world.Progression.IsStory)
                return EvaBuildRefusal.NoCheat;
            if (!EvaBuildCommand.TryDecodeChoice(command.ItemId, out PartChoice conjured)
                || !InPalette(conjured))
                return EvaBuildRefusal.NoSuchPart;
            // This throwaway part exists only so its definition and bag fit can be checked.
            // Nothing is kept.
            GridPart fresh = PartVariants.NewPart(conjured, "free", 0, 0);
            PartDef def = PartCatalog.Resolve(fresh);
            if (def == null || !def.Buildable) return EvaBuildRefusal.NoSuchPart;
            if (IsBuilderOnly(fresh, def)) return EvaBuildRefusal.BuilderOnly;
            return BagRefusal(world, suit, bag, fresh);
        }
        if (command.Op == EvaBuildOp.Drop)
        {
            if (command.VesselId != suit.Id) return EvaBuildRefusal.NotHere;
            int droppedIndex = SuitInventory.IndexOf(bag, command.ItemId);
            if (droppedIndex < 0) return EvaBuildRefusal.NoSuchItem;
            PartDef dropped = PartCatalog.Resolve(bag[droppedIndex].Part);
            if (dropped == null) return EvaBuildRefusal.NoSuchPart;
            return FindDropSpot(world, suit, bag[droppedIndex].Part, dropped, out _, out _)
                ? EvaBuildRefusal.None : EvaBuildRefusal.NoRoom;
        }
        if (command.Op == EvaBuildOp.PlaceGround) return PrepareGround(world, suit, in command, out placed, out _, out _, out _);
        // The target can be null here. IsFallenSuit and Editable both treat null as not matching.
        target = world.ById(command.VesselId);
        if (command.Op == EvaBuildOp.Retrieve && IsFallenSuit(target))
        {
            // On a fallen suit, only its bag may be reached into.
            if (command.PartId != SuitInventory.BagPartId(target)) return EvaBuildRefusal.NoStorage;
            EvaBuildRefusal body = FallenSuitInReach(suit, target);
            if (body != EvaBuildRefusal.None) return body;
            IReadOnlyList<InventoryItem> fallen = SuitInventory.Store(target, command.PartId);
            int fi = SuitInventory.IndexOf(fallen, command.ItemId);
            if (fi < 0) return EvaBuildRefusal.NoSuchItem;
            if (PartCatalog.Resolve(fallen[fi].Part) == null) return EvaBuildRefusal.NoSuchPart;
            return BagRefusal(world, suit, bag, fallen[fi].Part);
        }
        // A loose place onto the suit itself skips Editable, because Editable refuses the suit as
        // a target.
        EvaBuildRefusal editable = command.Op == EvaBuildOp.PlaceLoose && target == suit
            ? EvaBuildRefusal.None : Editable(world, suit, target);
        if (editable != EvaBuildRefusal.None) return editable;
        // Editable has already guaranteed a blueprint with at least one part.
        GridBlueprint blueprint = target.Blueprint;
        switch (command.Op)
        {
            case EvaBuildOp.Take:
            {
                GridPart taken = blueprint.ByInstanceId(command.PartId);
                if (taken == null) return EvaBuildRefusal.NoSuchPart;
                EvaBuildRefusal removal = CheckRemoval(world, suit, target, taken);
                if (removal != EvaBuildRefusal.None) return removal;
                // The bag check is run against the part's template, which is what the bag would
                // hold.
                return BagRefusal(world, suit, bag, TemplateOf(target, taken));
            }
            case EvaBuildOp.Place:
            {
                int from = SuitInventory.IndexOf(bag, command.ItemId);
                if (from < 0) return EvaBuildRefusal.NoSuchItem;
                EvaBuildRefusal own = CheckPlacement(world, suit, target,
                    bag[from].Part, null, in command, out placed, out chunkIndex);
                // Geometry is checked before cost, so a blocked fit is reported ahead of a
                // shortage.
                return own != EvaBuildRefusal.None ? own
                    : QuoteFit(world, suit, target, bag[from].Part, command.PayerKey, command.ItemId).Refusal;
            }
            case EvaBuildOp.PlaceLoose:
            {
                int from = SuitInventory.IndexOf(bag, command.ItemId);
                if (from < 0) return EvaBuildRefusal.NoSuchItem;
                return CheckPlacement(world, suit, target,
                    bag[from].Part, null, in command, out placed, out chunkIndex, loose: true);
            }
            case EvaBuildOp.Move:
            {
                GridPart moved = blueprint.ByInstanceId(command.PartId);
                if (moved == null) return EvaBuildRefusal.NoSuchPart;
                // Lifting the only part would leave no hull to reattach it to.
                if (blueprint.Parts.Count == 1) return EvaBuildRefusal.LastPart;
                EvaBuildRefusal removal = CheckRemoval(world, suit, target, moved, moving: true);
                if (removal != EvaBuildRefusal.None) return removal;
                // The moved part's own id is passed here, where a fresh place passes null.
                return CheckPlacement(world, suit, target, TemplateOf(target, moved),
                    moved.InstanceId, in command, out placed, out chunkIndex);
            }
            case EvaBuildOp.Repack:
            {
                GridPart chute = blueprint.ByInstanceId(command.PartId);
                if (chute == null || PartCatalog.Resolve(chute) is not { Parachute: not null } chuteDef)
                    return EvaBuildRefusal.NotHere;
                // A chute with no recorded state counts as packed, the same as Closed.
                if (!target.State.ParachuteState.TryGetValue(chute.InstanceId, out ParachuteState chutePhase)
                    || chutePhase == ParachuteState.Stowed) return EvaBuildRefusal.AlreadyPacked;
                return InReach(suit, target, PartCorners(target, chute, chuteDef))
                    ? EvaBuildRefusal.None : EvaBuildRefusal.OutOfReach;
            }
            case EvaBuildOp.Toggle:
            {
                GridPart part = blueprint.ByInstanceId(command.PartId);
                if (part == null || PartCatalog.Resolve(part) is not { } def || !HandDeploys(def))
                    return EvaBuildRefusal.NotHere;
                if (FairingSeal.SealedEnclosingFairingId(blueprint, target.State, part.InstanceId) != null)
                    return EvaBuildRefusal.SealedInShell;
                if (!PilotCommandResolver.CanToggleDeployable(target, part.InstanceId))
                    return EvaBuildRefusal.NotHere;
                return InReach(suit, target, PartCorners(target, part, def))
                    ? EvaBuildRefusal.None : EvaBuildRefusal.OutOfReach;
            }
            case EvaBuildOp.Store:
            {
                EvaBuildRefusal holder = CheckCabin(suit, target, command.PartId, out StoreCapacity capacity);
                if (holder != EvaBuildRefusal.None) return holder;
                int from = SuitInventory.IndexOf(bag, command.ItemId);
                if (from < 0) return EvaBuildRefusal.NoSuchItem;
                if (PartCatalog.Resolve(bag[from].Part) == null) return EvaBuildRefusal.NoSuchPart;
                return SuitInventory.CanStore(SuitInventory.Store(target, command.PartId),
                    bag[from].Part, capacity);
            }
            case EvaBuildOp.Retrieve:
            {
                EvaBuildRefusal holder = CheckCabin(suit, target, command.PartId, out _);
                if (holder != EvaBuildRefusal.None) return holder;
                IReadOnlyList<InventoryItem> loaded = SuitInventory.Store(target, command.PartId);
                int from = SuitInventory.IndexOf(loaded, command.ItemId);
                if (from < 0) return EvaBuildRefusal.NoSuchItem;
                if (PartCatalog.Resolve(loaded[from].Part) == null) return EvaBuildRefusal.NoSuchPart;
                return BagRefusal(world, suit, bag, loaded[from].Part);
            }
            default:
                return EvaBuildRefusal.NotHere;
        }
    }

    // ── what may be built, and what may be built out of ──────────────────────

    /// <returns>Whether the suit may build at all; callers check before touching a vessel.</returns>
    private static EvaBuildRefusal Basics(WorldState world, Vessel suit, in EvaBuildCommand command)
    {
        // The order matters: command availability, then form, then a living suit with a bag, and
        // only then the world and place gates.
        if (!command.AvailableInFlight)                               return EvaBuildRefusal.NotHere;
        if (!command.IsWellFormed)                                     return EvaBuildRefusal.NotHere;
        if (suit.Kind != VesselKind.Astronaut
            || suit.State.Astronaut is not { IsDead: false }
            || SuitInventory.BagPartId(suit) == null)                  return EvaBuildRefusal.NoSuit;
        if (world.PrivateTimeline)                                     return EvaBuildRefusal.PrivateTimeline;
        if (world.Galaxy.IsInterstellar(suit.Id))                       return EvaBuildRefusal.BetweenStars;
        // Ground placement is only ever addressed to the suit itself.
        if (command.Op == EvaBuildOp.PlaceGround && command.VesselId != suit.Id)
            return EvaBuildRefusal.NotHere;
        return EvaBuildRefusal.None;
    }

    /// <returns>Whether the target is a crewless suit able to be recovered. A suit with a crew is a
    /// living pilot; the brain, not the bag.</returns>
    public static bool IsFallenSuit(Vessel vessel)
        => vessel is { Kind: VesselKind.Astronaut, State.Astronaut.IsDead: true };

    /// <returns>The shared reach gate for reaching into a suit lying in the hand's reach.</returns>
    /// <remarks>The same hand-reach distance and relative-speed gate the build verbs use, with distance
    /// measured point-to-point from the astronaut to the fallen suit (both are single vessel origins).</remarks>
    public static EvaBuildRefusal FallenSuitInReach(Vessel suit, Vessel fallen)
    {
        // The suit reaching into itself, or a body on another primary, is out of reach, not a
        // separate reason.
        if (ReferenceEquals(suit, fallen) || fallen.PrimaryBody != suit.PrimaryBody) return EvaBuildRefusal.OutOfReach;
        LocalFrame frame = LocalFrame.Around(suit.State);
        if ((frame.Position(fallen.State) - frame.Position(suit.State)).Length > ReachMeters)
            return EvaBuildRefusal.OutOfReach;
        // This compares origins only. Unlike RelativeSpeedAtSuit it adds no spin, since both are
        // single vessel origins.
        return (fallen.State.Velocity - suit.State.Velocity).Length > MaxRelativeSpeedMps
            ? EvaBuildRefusal.MovingTooFast : EvaBuildRefusal.None;
    }

    /// <summary>
    /// With free EVA parts the suit limits switch to the unlimited set. The other limits passed
    /// here stay the same.
    /// </summary>
    public static EvaBuildRefusal BagRefusal(WorldState world, Vessel suit,
        IReadOnlyList<InventoryItem> bag, GridPart part)
        => SuitInventory.CanAdd(bag, part, 6, SuitInventory.CarryGravity(world, suit),
            world.FreeEvaPartsFor(suit) ? InventoryLimits.SuitUnlimited : InventoryLimits.Suit, 8000d);

    /// <summary>Whether the choice is one of the palette's parts, at its exact size.</summary>
    private static bool InPalette(PartChoice choice)
    {
        IReadOnlyList<PartDef> palette = PartCatalog.Palette;
        for (int i = 0; i < palette.Count; i++)
        {
            PartDef def = palette[i];
            // Sizes are doubles, so they match within 1e-6 rather than by exact equality.
            if (def.Id == choice.CatalogId && def.VariantKey == choice.VariantId
                && Math.Abs(def.Width - choice.Width) < 1e-6 && Math.Abs(def.Height - choice.Height) < 1e-6)
                return true;
        }
        return false;
    }

    /// <summary>Whether the target is something this kind of wing belongs to.</summary>
    public static EvaBuildRefusal Editable(WorldState world, Vessel suit, Vessel target)
    {
        // A null target, a missing blueprint or an empty part list all read as NoSuchPart.
        if (target?.Blueprint?.Parts is not { Count: > 0 }) return EvaBuildRefusal.NoSuchPart;
        // The suit itself and any other suit are refused before body, speed or ownership are
        // looked at.
        if (ReferenceEquals(target, suit) || target.Kind == VesselKind.Astronaut)
            return EvaBuildRefusal.NotHere;
        if (target.Kind == VesselKind.Asteroid)                     return EvaBuildRefusal.NaturalObject;
        if (target.PrimaryBody != suit.PrimaryBody)                 return EvaBuildRefusal.OutOfReach;
        if (world.Galaxy.IsInterstellar(target.Id))                  return EvaBuildRefusal.BetweenStars;
        if (target.Ghost)                                           return EvaBuildRefusal.NotEditable;
        // A remote craft is refused only while it names a lease owner.
        if (target.Remote && target.LeaseOwnerId != null)           return EvaBuildRefusal.OtherPlayersCraft;
        if (HeldByGrabber(world, target))                           return EvaBuildRefusal.HeldByGrabber;
        if (EngineFiring(target))                                   return EvaBuildRefusal.EngineRunning;
        if (Flying(target))                                         return EvaBuildRefusal.InFlight;
        // The speed gate comes last, so the more specific reasons win when several apply.
        if (RelativeSpeedAtSuit(suit, target) > MaxRelativeSpeedMps) return EvaBuildRefusal.MovingTooFast;
        return EvaBuildRefusal.None;
    }

    private static bool Flying(Vessel target)
    {
        // A sleeping vessel is never counted as flying.
        if (target.Sleeping) return false;   // asleep only where nothing impresses it
        CelestialBody body = target.PrimaryBody;
        // A body with no atmosphere never makes a craft count as flying.
        if (body.AtmosphereTopAltitude <= 0) return false;
        Vec2D position = target.State.Position;
        double radius = position.Length;
        bool aboveTop = body.AtmosphereFollowsOval
            ? body.AtmosphereAltitudeAt(position) > body.AtmosphereTopAltitude
            : radius - body.Radius > body.AtmosphereTopAltitude;
        // Example: inside the atmosphere, 1.9 m/s is not flying and 2.1 m/s is. Above the top,
        // speed does not matter.
        return !aboveTop && target.State.Velocity.Length > 2.0;
    }

    /// <summary>Whether an engine on the target burns at this pressure; drawn from the same fact the settled burn applies.</summary>
    private static bool EngineFiring(Vessel target)
    {
        VesselBlueprintRuntimeInfo info = VesselBlueprintRuntimeInfo.Of(target.Blueprint);
        for (int i = 0; i < info.Parts.Count; i++)
        {
            VesselBlueprintRuntimeInfo.PartEntry entry = info.Parts[i];
            // An engine at zero throttle does not count as firing here.
            if (entry.Def.Engine != null
                && VesselFuel.IsEngineFiring(target, entry.Part.InstanceId, entry.Def))
                return true;
        }
        return false;
    }

    /// <summary>Whether something other than this suit is steering the target — a grabber anchor on it.</summary>
    /// <remarks>The view reads the same set for the grabber beam, so what the draw shows grabbed is
    /// what the gate refuses to touch: both hold on the anchor alone, and there is one anchor to read.</remarks>
    private static bool HeldByGrabber(WorldState world, Vessel target)
    {
        // An anchor held by the target itself counts, as well as one held by another vessel.
        if (target.State.GrabberAnchors.Count > 0) return true;
        // This scans every vessel's anchors for one aimed at the target, so its cost grows with
        // vessels times anchors.
        for (int i = 0; i < world.Vessels.Count; i++)
        {
            Vessel other = world.Vessels[i];
            if (ReferenceEquals(other, target) || other.State.GrabberAnchors.Count == 0) continue;
            foreach (GrabberAnchor anchor in other.State.GrabberAnchors.Values)
                if (anchor.TargetVesselId == target.Id) return true;
        }
        return false;
    }

    /// <remarks>What the glove feels: the target's point at the suit's own spot, whatever the bodies do.</remarks>
    private static double RelativeSpeedAtSuit(Vessel suit, Vessel target)
    {
        LocalFrame position = LocalFrame.Around(target.State);
        Vec2D offset = position.Position(suit.State) - position.Position(target.State);
        // The target's velocity is taken at the suit's spot, including spin. Example: at 0.1 rad/s
        // with the suit 10 m from the target's origin, the spin adds 1 m/s, enough with a 2 m/s
        // drift to pass the 2.5 m/s gate.
        return (target.State.Velocity + Vec2D.SpinVelocity(target.State.AngularVelocity, offset)
                - suit.State.Velocity).Length;
    }

    // ── holders, and what may be taken off a hull ─────────────────────────────

    /// <summary>Whether the part is something a suit may not hand over.</summary>
    public static bool IsBuilderOnly(GridPart part, PartDef def)
        => def.Hinge != null || def.Piston != null || def.Fairing != null
            || def.Rope != null || def.Winch != null || def.Grabber != null
            || part.CompoundRootId != null || part.FairingIsCargoBay
            || def.Id is "astronaut" or "alien";

    /// <summary>Why this part may not be moved, without committing the move: a lift validates every corner of its shift before it opens a door.</summary>
    public static EvaBuildRefusal MoveSourceRefusal(WorldState world, Vessel suit, Vessel target, string partId)
    {
        GridPart part = target.Blueprint?.ByInstanceId(partId);
        if (part == null) return EvaBuildRefusal.NoSuchPart;
        if (target.Blueprint.Parts.Count == 1) return EvaBuildRefusal.LastPart;
        return CheckRemoval(world, suit, target, part, moving: true);
    }

    private static EvaBuildRefusal CheckRemoval(WorldState world, Vessel suit, Vessel target, GridPart part,
        bool moving = false)
    {
        // The checks run cheapest and most specific first. Reach and structure come last, because
        // they look at geometry and bonds.
        PartDef def = PartCatalog.Resolve(part);
        if (def == null)           return EvaBuildRefusal.NoSuchPart;
        if (!def.Buildable)           return EvaBuildRefusal.NaturalObject;
        if (IsBuilderOnly(part, def)) return EvaBuildRefusal.BuilderOnly;
        string id = part.InstanceId;
        VesselState state = target.State;
        // A crew list that is present but empty does not block removal.
        if (state.CrewByPart.TryGetValue(id, out IReadOnlyList<CrewMember> crew) && crew.Count > 0)
            return EvaBuildRefusal.CrewAboard;
        // A lift hands these over inside the edit; everyone else must empty them first.
        if (!moving
            && ((SuitInventory.IsHolder(def) && state.InventoryByPart.TryGetValue(id, out IReadOnlyList<InventoryItem> items) && items.Count > 0)
                || (state.StoredRocksByPart.TryGetValue(id, out IReadOnlyList<RockSample> rocks) && rocks.Count > 0))
            )
            return EvaBuildRefusal.StorageNotEmpty;
        // Any control claim blocks removal, whoever holds it.
        if (state.ControlClaimByPart.ContainsKey(id)) return EvaBuildRefusal.ControlledFrom;
        // A rope blocks removal at either end, as long as that end names this vessel and this
        // part.
        for (int i = 0; i < world.RopePairs.Count; i++)
        {
            RopePair rope = world.RopePairs[i];
            if ((rope.VesselIdA == target.Id && rope.PartInstanceIdA == id)
                || (rope.VesselIdB == target.Id && rope.PartInstanceIdB == id))
                return EvaBuildRefusal.RopeTied;
        }
        if (FairingSeal.SealedEnclosingFairingId(target.Blueprint, state, id) != null)
            return EvaBuildRefusal.SealedInShell;
        // Only a packed chute can come off. A missing state entry counts as packed.
        if (def.Parachute != null && state.ParachuteState.TryGetValue(id, out ParachuteState phase)
            && phase != ParachuteState.Stowed) return EvaBuildRefusal.ParachuteUsed;
        if (def.Engine != null && VesselFuel.IsEngineFiring(target, id, def))
            return EvaBuildRefusal.EngineRunning;
        if (state.ActiveDrillIds.Contains(id)) return EvaBuildRefusal.DrillRunning;
        if (!InReach(suit, target, PartCorners(target, part, def))) return EvaBuildRefusal.OutOfReach;
        // With one part left nothing can split, so the bond and split tests are skipped.
        if (target.Blueprint.Parts.Count == 1) return EvaBuildRefusal.None;
        // Any bond on the part refuses removal. Dock and capture bonds give Docked, and every
        // other kind gives HoldsCraftTogether.
        foreach (StructureBond bond in target.Structure.Bonds)
            if (bond.ParentPartId == id || bond.ChildPartId == id)
                return bond.Kind is BondKind.Dock or BondKind.Capture
                    ? EvaBuildRefusal.Docked : EvaBuildRefusal.HoldsCraftTogether;
        // A part with no bond can still be the only link between two groups of parts.
        return RemovalSplits(target, id) ? EvaBuildRefusal.HoldsCraftTogether : EvaBuildRefusal.None;
    }

    private static EvaBuildRefusal CheckCabin(Vessel suit, Vessel target, string partId,
        out StoreCapacity capacity)
    {
        // Capacity stays default on every refusal before the store is confirmed.
        capacity = default;
        GridPart part = target.Blueprint.ByInstanceId(partId);
        if (part == null || PartCatalog.Resolve(part) is not { } def) return EvaBuildRefusal.NoSuchPart;
        if (!SuitInventory.IsStore(def)) return EvaBuildRefusal.NoStorage;
        // From here on capacity is filled, even when the sealed or reach check then refuses.
        capacity = SuitInventory.StoreOf(def, part);
        if (FairingSeal.SealedEnclosingFairingId(target.Blueprint, target.State, partId) != null)
            return EvaBuildRefusal.SealedInShell;
        // Deployed or not, a cargo bay is reached up close.
        return InReach(suit, target, PartCorners(target, part, def))
            ? EvaBuildRefusal.None : EvaBuildRefusal.OutOfReach;
    }
}
