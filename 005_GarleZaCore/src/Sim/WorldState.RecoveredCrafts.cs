/*
 * Keeps a per-world store of recovered craft, keyed by id, and runs every paid operation on it:
 * adopting a published set for one star system, quoting and performing refuel, repair, sell, scrap
 * and refit, and deploying a stored craft back into flight. Each mutating Try method re-runs its
 * matching quote, checks an expected ServiceRevision against the stored record, and pays through
 * PayRecoveredService before it writes the store, so a stale or refused request leaves the record
 * unchanged. Successful refuels, repairs and refits assign a fresh revision from
 * NextRecoveredServiceRevision. The file also builds rewind snapshots and captures the loaded
 * system as a dormant one.
 */
using System;
using System.Collections.Generic;
using GarleZa.Core.Bodies;
using GarleZa.Core.Career;
using GarleZa.Core.Colony;
using GarleZa.Core.Galaxy;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.Core.Sim;

public sealed partial class WorldState
{
    /// <summary>
    /// Replaces the records of one star system with a published set. Every candidate is checked
    /// before the store is touched, so a single bad record throws and leaves all existing records,
    /// local and foreign, as they were.
    /// </summary>
    public void AdoptRecoveredCrafts(IEnumerable<RecoveredCraft> source, string systemId)
    {
        // Validate the complete candidate, keep records from other systems,
        // and replace only this system's records in one step.
        var ids = new Dictionary<string, RecoveredCraft>(StringComparer.Ordinal);
        // Rejections: wrong system, blank id, craft or body id not matching the record, a
        // non-finite or negative recovery time, a negative revision, an id already stored for
        // another system, an id that HasPhysicalCraftIdentity reports, or a duplicate id in the
        // same input.
        foreach (RecoveredCraft item in source)
        {
            if (item.StarSystemId != systemId || string.IsNullOrWhiteSpace(item.Id)
                || item.Craft.Id != item.Id || item.Craft.PrimaryBody.Id != item.BodyId
                || !double.IsFinite(item.RecoveredAtSimTime) || item.RecoveredAtSimTime < 0
                || item.ServiceRevision < 0
                || (_recoveredCrafts.TryGetValue(item.Id, out RecoveredCraft old) && old.StarSystemId != systemId)
                || HasPhysicalCraftIdentity(item.Id) || !ids.TryAdd(item.Id, item))
                throw new ArgumentException("Invalid recovered craft publication.", nameof(source));
        }
        // Matching ids are gathered first and removed afterwards, so the dictionary is not changed
        // while its values are being enumerated.
        var local = new List<string>();
        foreach (RecoveredCraft old in _recoveredCrafts.Values)
            if (old.StarSystemId == systemId) local.Add(old.Id);
        foreach (string id in local) _recoveredCrafts.Remove(id);
        foreach (RecoveredCraft item in ids.Values) RestoreRecoveredCraft(item);
    }

    /// <summary>Reassign every stored craft held by one owner key to another.</summary>
    public bool MoveRecoveredCraftOwner(string from, string to)
    {
        // Updated records are buffered and written back after the loop, keeping the dictionary
        // unchanged during enumeration. Returns true when at least one record carried the old
        // owner key.
        var moved = new List<RecoveredCraft>();
        foreach (RecoveredCraft item in _recoveredCrafts.Values)
            if (item.OwnerKey == from) moved.Add(item with { OwnerKey = to });
        foreach (RecoveredCraft item in moved) _recoveredCrafts[item.Id] = item;
        return moved.Count > 0;
    }

    /// <summary>
    /// Replaces this store with a copy of another world's store, including the revision counter.
    /// </summary>
    internal void CopyRecoveredCraftsFrom(WorldState source)
    {
        // Without this guard, Clear below would empty the source before anything was copied.
        if (ReferenceEquals(this, source)) return;
        NextRecoveredServiceRevision = source.NextRecoveredServiceRevision;
        _recoveredCrafts.Clear();
        // Each vessel is cloned so the two worlds do not share a mutable Vessel object.
        foreach (RecoveredCraft item in source._recoveredCrafts.Values)
            _recoveredCrafts.Add(item.Id, item with { Craft = CloneVessel(item.Craft) });
    }

    /// <summary>
    /// Prices one service without changing state; TryServiceRecoveredCraft calls it again at commit
    /// time. Refuel and Repair charge materials plus full retail, Sell pays half retail, and Scrap
    /// costs nothing but needs warehouse room for the whole bill.
    /// </summary>
    public RecoveredCraftQuote QuoteRecoveredService(string id, string owner, RecoveredCraftService service)
    {
        if (!Enum.IsDefined(service)) return RefusedStorage(GarleZa.Loc.T("Unknown stored craft service."));
        if (!CanQuoteRecoveredCraft(id, owner, out RecoveredCraft item))
            return RefusedStorage(GarleZa.Loc.T("That stored craft is unavailable or belongs to another player."));
        Vessel craft = item.Craft;
        // Selling or scrapping would discard the hull, so any occupied cabin or living astronaut
        // blocks it. A null astronaut does not match the pattern and is allowed.
        if (service is RecoveredCraftService.Sell or RecoveredCraftService.Scrap)
        {
            foreach (IReadOnlyList<CrewMember> crew in craft.State.CrewByPart.Values)
                if (crew.Count > 0) return RefusedStorage(
                    GarleZa.Loc.T("Refit occupied cabins into a stored rack before selling or recycling the remaining hull. Crew stay with their actual cabin."));
            AstronautRuntimeState astronaut = craft.State.Astronaut;
            if (astronaut is { IsDead: false })
                return RefusedStorage(
                    GarleZa.Loc.T("An occupied astronaut suit cannot be sold or recycled."));
        }
        // Refuel fills only the last bill component, using the shortfall reported by ColonyRefuel.
        // Sell and Scrap (the default arm) bill everything the craft carries.
        MaterialBill bill = service switch
        {
            RecoveredCraftService.Refuel => new MaterialBill(
                0, 0, 0, ColonyRefuel.MissingKg(craft, out _, out _)),
            RecoveredCraftService.Repair => RepairBill(craft),
            _ => ActualRecoveredMaterials(craft)
        };
        // Money changes hands only when the program's rules enable funding and this is not a
        // training session; otherwise the retail value is still computed but passed on as zero.
        bool funding = Progression.Program?.Rules.Funding == true && !Progression.IsTraining;
        long finishedRetail = ProgramLaunch.Value(bill);
        // Integer halving: a retail value of 1001 gives a sale value of 500.
        if (service == RecoveredCraftService.Sell)
            return new(true, 0, bill, null, funding ? finishedRetail / 2 : 0);
        if (service == RecoveredCraftService.Scrap)
        {
            // Checked against free capacity at the craft's own body and owner, because a commit
            // deposits the full bill there.
            if (!ColonyStockPayment.Covers(ColonyStocks.Get(new ColonyStockKey(item.BodyId, item.OwnerKey)).FreeCapacity, bill))
                return RefusedStorage(GarleZa.Loc.T("Add enough warehouse capacity to retain all recovered material before recycling."));
            return new(true, 0, bill);
        }
        return ServiceQuote(item, bill, funding ? finishedRetail : 0);
    }

    /// <summary>
    /// Commits one service. It runs the authority check, the fresh quote, the revision match and
    /// the revision-overflow guard in that order, and changes nothing if any of them fails.
    /// </summary>
    public bool TryServiceRecoveredCraft(string id, string owner, long expectedRevision, RecoveredCraftService service, out string refusal)
    {
        refusal = null!;
        if (!CanServiceRecoveredCraft(id, owner, out _))
        {
            refusal = GarleZa.Loc.T("The authoritative world must perform this vehicle service.");
            return false;
        }
        // Quoting again makes crew, stock and funds checks see the current state, not the state
        // the caller saw.
        RecoveredCraftQuote quote = QuoteRecoveredService(id, owner, service);
        if (!quote.Allowed) { refusal = quote.Refusal!; return false; }
        RecoveredCraft item = _recoveredCrafts[id];
        // Optimistic concurrency: a caller holding an older quote must fetch a new one before
        // committing.
        if (item.ServiceRevision != expectedRevision)
        {
            refusal = GarleZa.Loc.T("The stored craft changed. Review its current service quote.");
            return false;
        }
        // The next revision must remain allocatable, since a successful refuel or repair consumes
        // one.
        if (NextRecoveredServiceRevision == long.MaxValue)
        {
            refusal = GarleZa.Loc.T("The stored craft has exhausted its service sequence.");
            return false;
        }
        // The stored craft is left untouched until payment succeeds; only the clone is modified.
        Vessel result = CloneVessel(item.Craft);
        if (service == RecoveredCraftService.Refuel) FillRecoveredTanks(result);
        if (service == RecoveredCraftService.Repair) RepairRecovered(result);
        // Sell and Scrap debit no materials. Scrap deposits its bill after payment, and Sell's
        // bill only describes what is lost.
        MaterialBill funded = service is RecoveredCraftService.Refuel or RecoveredCraftService.Repair ? quote.Materials : MaterialBill.Zero;
        // The action name becomes part of the transaction key, for example "fleet:c7:4:Repair".
        if (!PayRecoveredService(item, funded, quote.FundsCost, service.ToString(), quote.SaleValue, out refusal)) return false;
        // Capacity was confirmed at quote time, so a failed deposit here means stock changed
        // between the quote and the commit, after payment already went through.
        if (service == RecoveredCraftService.Scrap
            && !ColonyStocks.TryDeposit(new ColonyStockKey(item.BodyId, item.OwnerKey), quote.Materials))
            throw new System.InvalidOperationException("Recovered material capacity changed during commit.");
        if (service is RecoveredCraftService.Sell or RecoveredCraftService.Scrap) _recoveredCrafts.Remove(id);
        else _recoveredCrafts[id] = item with { Craft = result, ServiceRevision = AllocateRecoveredServiceRevision() };
        return true;
    }

    /// <summary>
    /// Prices a refit to the given layout. Only parts that are new, or whose hardware differs from
    /// the stored part with the same instance id, are charged.
    /// </summary>
    public RecoveredCraftQuote QuoteRecoveredRefit(string id, string owner, GridBlueprint design)
    {
        if (!CanQuoteRecoveredCraft(id, owner, out RecoveredCraft item))
            return RefusedStorage(GarleZa.Loc.T("That stored craft is unavailable or belongs to another player."));
        if (item.Craft.Kind != VesselKind.Player) return RefusedStorage(GarleZa.Loc.T("Reuse the recovered suit directly; vehicle refits require a stored spacecraft."));
        // An empty layout would leave nothing to keep as the stored vessel.
        if (design.Parts.Count == 0) return RefusedStorage(GarleZa.Loc.T("A refit needs at least one surviving or newly purchased part."));
        // A refit edits one connected vessel; detached pieces stay in storage.
        var components =
            VesselPartitioner.Partition(design, VesselPartitioner.MechanicalPair);
        // More than one mechanically connected component would mean the refit produces several
        // vessels.
        if (components.Count > 1)
            return RefusedStorage(GarleZa.Loc.T("Connect the refitted layout before assembly; keep detached pieces in storage."));
        if (design.Spares.Count > 0)
            return RefusedStorage(GarleZa.Loc.T("This refit changes placed hardware; existing onboard spares stay with their actual cabin."));
        var seen = new HashSet<string>(StringComparer.Ordinal);
        MaterialBill usedSinceLaunch = MaterialBill.Zero;
        foreach (GridPart part in design.Parts)
        {
            // Instance ids link new parts to old runtime state, so they must be non-blank and
            // unique within the layout.
            if (string.IsNullOrWhiteSpace(part.InstanceId)
                || !seen.Add(part.InstanceId) || PartCatalog.Resolve(part) is not { } def)
                return RefusedStorage(GarleZa.Loc.T("The refit contains an invalid or duplicate part."));
            GridPart? existing = null;
            IReadOnlyList<GridPart>? existingParts = item.Craft.Blueprint?.Parts;
            if (existingParts is not null)
                foreach (GridPart previous in existingParts)
                    if (previous.InstanceId == part.InstanceId) { existing = previous; break; }
            // Example: stored parts A and B, layout A unchanged, B resized, and new C. Only B and
            // C are added to the bill.
            if (existing is null || !SameHardware(existing, part))
                usedSinceLaunch += MaterialCost.Launched(part, def, null);
        }
        // The layout must also pass the same program checks that a launch of this design would
        // face.
        ProgramLaunchQuote launch = ProgramLaunch.Quote(Progression, design);
        if (!launch.Allowed) return RefusedStorage(launch.Refusal!);
        return ServiceQuote(item, usedSinceLaunch, Progression.Program?.Rules.Funding == true && !Progression.IsTraining
            ? ProgramLaunch.Value(usedSinceLaunch) : 0);
    }

    /// <summary>
    /// Applies a refit. The old craft is rebuilt from the new layout, and every stored part that is
    /// no longer kept as the same hardware moves into a separate removed-parts record.
    /// </summary>
    public bool TryRefitRecoveredCraft(string id, string owner, long expectedRevision, GridBlueprint design, out string refusal)
    {
        if (!CanServiceRecoveredCraft(id, owner, out _))
        {
            refusal = GarleZa.Loc.T("The authoritative world must perform this refit.");
            return false;
        }
        // Runs before the revision check. When the quote is allowed, refusal may stay null after
        // this line.
        RecoveredCraftQuote quote = QuoteRecoveredRefit(id, owner, design);
        refusal = quote.Refusal!;
        if (!quote.Allowed) return false;
        RecoveredCraft item = _recoveredCrafts[id];
        if (expectedRevision != item.ServiceRevision || NextRecoveredServiceRevision == long.MaxValue)
        {
            refusal = GarleZa.Loc.T("The stored craft changed. Review its current refit quote.");
            return false;
        }
        Vessel existing = item.Craft;
        var preserved = new HashSet<string>(StringComparer.Ordinal);
        // A fresh state is seeded from the new design first; runtime data for unchanged parts then
        // overwrites the seeded values part by part.
        Vessel updated = new(existing.Id, existing.PrimaryBody, new VesselState(), design, design.Name);
        VesselFuel.EnsureSeeded(updated);
        VesselRuntimeState.CopySharedScalars(existing.State, updated.State);
        // The refitted craft keeps the stored craft's position and attitude.
        updated.State.Position = existing.State.Position;
        updated.State.Angle = existing.State.Angle;
        foreach (GridPart part in design.Parts)
        {
            GridPart? old = existing.Structure.ByInstanceId(part.InstanceId);
            // A part with the same id but different hardware starts from seeded state and is also
            // counted as removed below, so its old piece goes to the removed-parts record.
            if (old is null || !SameHardware(old, part)) continue;
            preserved.Add(part.InstanceId);
            VesselRuntimeState.RemovePart(updated.State, part.InstanceId);
            VesselRuntimeState.Copy(existing.State, updated.State, part.InstanceId);
        }
        // Every crew-capable part needs a crew entry, even an empty one, including cabins new in
        // this refit.
        foreach (GridPart part in design.Parts)
            if (PartCatalog.Resolve(part) is { Crew: not null }
                && !updated.State.CrewByPart.ContainsKey(part.InstanceId))
                updated.State.CrewByPart[part.InstanceId] = Array.Empty<CrewMember>();
        updated.CrewSeededBlueprint = updated.Blueprint;
        updated.HasFlown = existing.HasFlown;
        updated.InheritLaunchLineage(existing);

        var removed = new List<GridPart>();
        // Old parts not preserved include both dropped parts and parts replaced by changed
        // hardware.
        foreach (GridPart previous in existing.Blueprint.Parts)
            if (!preserved.Contains(previous.InstanceId)) removed.Add(previous);
        RecoveredCraft? derelict = null;
        if (removed.Count > 0)
        {
            // The removed parts take an extra slot, so a full store refuses before anything is
            // paid.
            if (_recoveredCrafts.Count >= MaximumRecoveredCrafts)
            {
                refusal = GarleZa.Loc.T("There is no inventory slot for the removed hardware.");
                return false;
            }
            // Includes the pre-refit revision, for example "c7:parts:3", so successive refits of
            // one craft produce different ids.
            string derelictId = id + ":parts:" + expectedRevision;
            if (_recoveredCrafts.ContainsKey(derelictId) || HasPhysicalCraftIdentity(derelictId))
            {
                refusal = GarleZa.Loc.T("The removed-parts storage identity is already in use.");
                return false;
            }
            // The blueprint keeps only the removed parts and carries no packed spares.
            GridBlueprint derelictDesign = existing.Blueprint.With(
                GarleZa.Loc.F<string>("{0} - removed parts", existing.Name), removed,
                null, null, null, null, false, null, null, Array.Empty<PackedSpare>());
            // The state is a clone of the old craft's state, handed to Prune together with the set
            // of removed instance ids.
            VesselState derelictState = CloneVesselState(existing.State, preserveTickState: false);
            VesselRuntimeState.Prune(
                derelictState,
                new HashSet<string>(removed.ConvertAll(part => part.InstanceId), StringComparer.Ordinal));
            Vessel singular = new(derelictId, existing.PrimaryBody, derelictState, derelictDesign, false,
                derelictDesign.Name);
            singular.InheritLaunchLineage(existing);
            singular.CrewSeededBlueprint = singular.Blueprint;
            // Copies owner, body, system and the old revision from the source record.
            derelict = item with { Id = derelictId, Craft = singular };
        }
        // Payment is the last step that can fail, so no derelict record is added and no revision
        // is consumed when it is refused.
        if (!PayRecoveredService(item, quote.Materials, quote.FundsCost, "Refit", 0, out refusal)) return false;
        _recoveredCrafts[id] = item with { Craft = updated, ServiceRevision = AllocateRecoveredServiceRevision() };
        if (derelict is not null) _recoveredCrafts.Add(derelict.Id, derelict);
        return true;
    }

    /// <summary>
    /// Moves a stored craft back into flight at a given position and angle. All checks, including
    /// that the craft lies in the currently loaded system, come before any mutation, so a false
    /// return leaves the store unchanged.
    /// </summary>
    public bool TryDeployRecoveredCraft(string id, string owner, long revision, Vec2D position,
                                        double angle, out Vessel? craft)
    {
        craft = null;
        if (!CanServiceRecoveredCraft(id, owner, out RecoveredCraft item) || item.ServiceRevision != revision
            || item.StarSystemId != Galaxy.CurrentSystemId) return false;
        CelestialBody? body = SolarSystem.TryById(item.BodyId);
        if (body is null || !double.IsFinite(position.X) || !double.IsFinite(position.Y)
            || !double.IsFinite(angle)) return false;
        // The clone is placed at rest: zero velocity and spin, engine off, no rails, awake,
        // timeline set to the current sim time, and marked as not yet flown.
        Vessel result = CloneVessel(item.Craft);
        result.PrimaryBody = body;
        result.State.Position = position; result.State.Velocity = Vec2D.Zero;
        result.State.Angle = angle; result.State.AngularVelocity = 0;
        result.State.EngineOn = false; result.Rails = null; result.Sleeping = false;
        result.ContactPersistent = false; result.Remote = false; result.Ghost = false;
        result.FrozenByHost = false; result.TimelineTime = SimTime; result.HasFlown = false;
        // A deploy is counted as a launch.
        Progression.LaunchCount++;
        result.CrewSeededBlueprint = result.Blueprint;
        _recoveredCrafts.Remove(id);
        AddVessel(result);
        ActiveVesselId = id;
        craft = result;
        return true;
    }

    /// <summary>
    /// Home-body craft in the home system always pay in program funds. Elsewhere, when colony stock
    /// payment is required for the owner, the bill must be covered by that colony's stock and the
    /// funds charge drops to zero.
    /// </summary>
    private RecoveredCraftQuote ServiceQuote(RecoveredCraft item, MaterialBill bill, long funds)
    {
        bool local = item.BodyId == HomeBodyId && item.StarSystemId == Galaxy.HomeSystemId;
        bool stocked = !local && ColonyStockPayment.Required(this, item.OwnerKey);
        if (stocked
            && !ColonyStockPayment.Covers(ColonyStockPayment.Available(this, item.BodyId, item.OwnerKey), bill))
            return RefusedStorage(GarleZa.Loc.T("This colony does not have enough stored resources for the service."));
        if (stocked) funds = 0;
        ProgramState? program = Progression.Program;
        // With no program present, funds are not checked at all.
        if (program is not null && program.Economy.Funds < funds)
            return RefusedStorage(GarleZa.Loc.T("The program does not have enough funds for this service."));
        return new RecoveredCraftQuote(true, funds, bill);
    }

    /// <summary>
    /// Takes payment for a quoted service, applying the same home-or-colony rule as ServiceQuote. A
    /// stock debit is refunded when the program transaction fails, so the two charges succeed or
    /// fail together.
    /// </summary>
    private bool PayRecoveredService(RecoveredCraft item, MaterialBill bill, long funds, string action, long sale, out string refusal)
    {
        refusal = null!;
        ColonyStockDebit? debit = null;
        if (!(item.BodyId == HomeBodyId && item.StarSystemId == Galaxy.HomeSystemId)
            && ColonyStockPayment.Required(this, item.OwnerKey)
            && !ColonyStocks.TrySpend(item.BodyId, item.OwnerKey, bill, ColonySharing, out debit))
        {
            refusal = GarleZa.Loc.T("Stored colony resources changed. Review the service quote.");
            return false;
        }
        ProgramState? program = Progression.Program;
        // A pure sale (sale > 0, funds 0) is awarded; any other nonzero case applies the net
        // amount sale − funds, for example −800 for a service costing 800. When both are zero, no
        // transaction is made.
        if (program is not null && (funds != 0 || sale != 0) && !(sale > 0 && funds == 0
            ? program.Economy.TryAward(
                "fleet:" + item.Id + ":" + item.ServiceRevision + ":" + action, sale, 0, out _)
            : program.Economy.TryApply(new ProgramTransaction(
                "fleet:" + item.Id + ":" + item.ServiceRevision + ":" + action,
                sale - funds, 0, null))))
        {
            if (debit is not null) ColonyStocks.TryRefund(debit);
            refusal = GarleZa.Loc.T("The service payment could not be completed.");
            return false;
        }
        return true;
    }

    /// <summary>The materials recoverable from a craft: its placed parts, the contents of
    /// their tanks, and every item held in its inventories.</summary>
    public static MaterialBill ActualRecoveredMaterials(Vessel craft)
    {
        // Unresolvable parts are skipped and add nothing to the bill.
        MaterialBill bill = MaterialBill.Zero;
        if (craft.Blueprint is null) return bill;
        IReadOnlyDictionary<string, TankTaper> tapers = TankTaperResolver.Resolve(craft.Blueprint);
        foreach (GridPart part in craft.Blueprint.Parts)
        {
            if (PartCatalog.Resolve(part) is not { } def) continue;
            tapers.TryGetValue(part.InstanceId, out TankTaper taper);
            bill += MaterialCost.Of(def, part, taper);
            if (MaterialCost.ContentsKind(part, def) is { } kind)
            {
                // Recorded tank contents win; a tank with no recorded amount is assumed to hold
                // its blueprint fill fraction of effective capacity.
                double amount = craft.State.TankFuelKg.TryGetValue(part.InstanceId, out double stored)
                    ? stored : TankTaperResolver.EffectiveFuelCapacity(part, def, taper) * part.TankFillFraction;
                // A corrupt tank value throws instead of producing a bill that is negative or not
                // finite.
                if (!double.IsFinite(amount) || amount < 0)
                    throw new ArgumentException("Invalid recovered tank quantity.");
                bill = bill.With(kind, bill[kind] + amount);
            }
        }
        // An inventory item may stand for several parts; each one is counted.
        foreach (IReadOnlyList<InventoryItem> slot in craft.State.InventoryByPart.Values)
            foreach (InventoryItem item in slot)
                if (PartCatalog.Resolve(item.Part) is { } def)
                    bill += MaterialCost.Launched(item.Part, def, null, false, item.Count);
        return bill;
    }

    /// <summary>
    /// Any difference in these fields, including the part's material cost, counts as new hardware.
    /// A refit then charges for the part and does not carry its runtime state over.
    /// </summary>
    private static bool SameHardware(GridPart a, GridPart b) =>
        a.CatalogId == b.CatalogId && a.VariantId == b.VariantId && a.WidthMetres == b.WidthMetres
        && a.HeightMetres == b.HeightMetres && a.EngineMultiplier == b.EngineMultiplier
        && a.LockedTankTaper == b.LockedTankTaper
        && a.CustomTankFuel == b.CustomTankFuel
        && a.PistonTravelMetres == b.PistonTravelMetres
        && MaterialCost.Of(a) == MaterialCost.Of(b);

    /// <summary>
    /// Charges 10% of a part's material cost for each part that is scorched, hotter than 350 K, or
    /// has a parachute not stowed. A part matching several conditions is charged once; a part
    /// costing 200 of a material adds 20.
    /// </summary>
    private static MaterialBill RepairBill(Vessel craft)
    {
        MaterialBill bill = MaterialBill.Zero;
        if (craft.Blueprint is null) return bill;
        foreach (GridPart part in craft.Blueprint.Parts)
            if (craft.State.PartScorch.ContainsKey(part.InstanceId)
                || (craft.State.PartTemperatureK.TryGetValue(part.InstanceId, out double heat) && heat > 350)
                || (craft.State.ParachuteState.TryGetValue(part.InstanceId, out ParachuteState state) && state != ParachuteState.Stowed))
                bill += MaterialCost.Of(part) * 0.1;
        return bill;
    }

    /// <summary>
    /// Undoes the damage RepairBill charges for, then rebuilds physics so the changed state takes
    /// effect.
    /// </summary>
    private static void RepairRecovered(Vessel craft)
    {
        craft.State.ClearPartScorch();
        craft.State.PartTemperatureK.Clear();
        // The keys are copied because the dictionary is written while they are iterated.
        foreach (string id in new List<string>(craft.State.ParachuteState.Keys))
            craft.State.ParachuteState[id] = ParachuteState.Stowed;
        craft.State.ParachuteRigging.Clear();
        craft.State.ParachuteDeployedAt.Clear();
        craft.RebuildPhysics();
    }

    /// <summary>
    /// Tops up only non-solid tanks whose resource kind is Fuel, setting each to its effective
    /// tapered capacity.
    /// </summary>
    private static void FillRecoveredTanks(Vessel craft)
    {
        if (craft.Blueprint is null) return;
        var tanks = TankTaperResolver.Resolve(craft.Blueprint);
        foreach (GridPart part in craft.Blueprint.Parts)
            if (PartCatalog.Resolve(part) is { Tank: not null } def
                && !SolidPropellant.IsSolidTank(part, def)
                && ResourceKinds.OfTank(part, def) == ResourceKind.Fuel)
            {
                tanks.TryGetValue(part.InstanceId, out TankTaper taper);
                craft.State.TankFuelKg[part.InstanceId] =
                    TankTaperResolver.EffectiveFuelCapacity(part, def, taper);
            }
        craft.RebuildPhysics();
    }

    /// <summary>
    /// A refused quote carries no cost, no materials and a reason.
    /// </summary>
    private static RecoveredCraftQuote RefusedStorage(string why) =>
        new(false, 0, MaterialBill.Zero, why);

    /// <summary>
    /// Builds a rewind frame of this world. It reuses the vessel list and Vessel objects of a
    /// recycled frame where ids match, and uses the previous frame's state as a reference when
    /// filling states.
    /// </summary>
    internal WorldState SnapshotForRewind(
        WorldState? recycled, WorldState? previous, RewindFrameScratch scratch)
    {
        // Using this world as its own previous or recycled frame is treated as having none.
        if (ReferenceEquals(previous, this)) previous = null;
        if (recycled is null || ReferenceEquals(recycled, this))
        {
            ValidateCompletedColonyProduction();
            recycled = null;
        }

        Dictionary<string, Vessel> currentById = scratch.ById;
        currentById.Clear();
        Dictionary<string, Vessel> previousById = scratch.PreviousById;
        previousById.Clear();
        if (previous is not null)
            foreach (Vessel value in previous._vessels) previousById.TryAdd(value.Id, value);
        List<Vessel> target;
        if (recycled is not null)
        {
            target = recycled._vessels;
            foreach (Vessel value in target) currentById.TryAdd(value.Id, value);
            target.Clear();
        }
        else target = new List<Vessel>(_vessels.Count);

        // A vessel already in the recycled frame is refilled in place and keeps its own rails. A
        // new vessel takes a pooled spare state, or a shell shaped like its previous-frame state,
        // or a new empty state.
        foreach (Vessel source in _vessels)
        {
            VesselState? previousState = previousById.TryGetValue(
                source.Id, out Vessel? previousVessel) ? previousVessel.State : null;
            if (currentById.Remove(source.Id, out Vessel? existing))
            {
                FillRewindFrameState(existing.State, source.State, previousState);
                RailsState? rails = existing.Rails;
                existing.RecycleAsCloneOf(source);
                FillVesselClone(existing, source, false, null, rails, null, null, null);
                target.Add(existing);
            }
            else
            {
                // The shape is copied only when no spare is available and a previous state exists.
                bool copyShape = scratch.SpareStates.Count == 0 && previousState is not null;
                VesselState state = scratch.SpareStates.Count > 0 ? scratch.SpareStates.Pop()
                    : (copyShape ? previousState!.NewRewindFrameShell() : new VesselState());
                FillRewindFrameState(state, source.State, previousState, copyShape);
                var clone = new Vessel(source, state);
                FillVesselClone(clone, source, false, null, null, null, null, null);
                target.Add(clone);
            }
        }
        // A recycled snapshot can carry unrelated vessels the next frame no longer has.
        foreach ((_, Vessel value) in currentById)
            if (scratch.SpareStates.Count < 64)
                scratch.SpareStates.Push(value.State);
        // The scratch maps are cleared so they hold no vessel references between calls.
        currentById.Clear();
        previousById.Clear();
        var view = new WorldState(SolarSystem, target, ActiveVesselId);
        CopyScalarStateTo(view);
        return view;
    }

    /// <summary>
    /// Converts the currently loaded system into a dormant record. This is refused while an
    /// interstellar frame or any interstellar vessel is active.
    /// </summary>
    internal DormantStellarSystem CaptureDormantStellarSystem()
    {
        if (Galaxy.HasInterstellarLocalFrame || Galaxy.InterstellarVessels.Count != 0)
            throw new InvalidOperationException("A crossing frame cannot become a dormant stellar system.");
        // Works on a copy built from captured terrain, and returns the dormant entry stored under
        // the current system id.
        WorldState arrived = CopySimulationState(SolarSystem.CaptureTerrainState().CreateSystem());
        arrived.ArchiveLoadedSystem(new HashSet<Vessel>());
        return arrived.Galaxy.DormantSystems[Galaxy.CurrentSystemId];
    }
}
