/*
 * Runs fuel and battery transfer pumps between two separate networks of one vessel. Select builds
 * a pump from two chosen parts by copying the part-id sets of their networks. Every later Status,
 * Advance or Tick call re-finds those networks in the vessel's current blueprint by exact set
 * match, so any edit to either network voids the pump. Step does this resolution and the checks,
 * then either only reports levels (move false) or shifts mass or charge in proportion across tanks
 * and records an event through RecordMovement. Tick drives the foreground pump and the background
 * list, and Revalidate applies the same outcomes without moving anything.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GarleZa.Core.Career;
using GarleZa.Core.Rocket;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.Core.Sim;

/// <summary>
/// Advances an active inter-tank fuel transfer pump.
/// The service owns no live network or tank objects; every step resolves the
/// saved endpoint ids against the blueprint's current molecule networks and
/// mutates only the owning vessel's versioned fuel or battery ledger.
/// </summary>
public static class FuelTransferResolver
{
    /// <summary>Mass moved per second by one active pump.</summary>
    public const double RateKgPerSecond = 500;

    /// <summary>Stored electricity moved per active battery pump.</summary>
    public const double ElectricRateKwhPerSecond = 1;

    /// <summary>
    /// Callers treat Finished and Invalid differently: Tick and Revalidate keep a finished
    /// foreground pump but mark it completed, and drop an invalid one, while background pumps are
    /// removed in both cases.
    /// </summary>
    public enum TransferStatus
    {
        /// <summary>The pump still has both a live source and a live destination.</summary>
        Running,
        /// <summary>The source is empty or the destination is full.</summary>
        Finished,
        /// <summary>An endpoint disappeared, changed family, or cannot be resolved.</summary>
        Invalid,
    }

    /// <summary>
    /// Advances the foreground pump and every background pump by dt seconds; a zero or negative dt
    /// does nothing.
    /// </summary>
    public static void Tick(WorldState state, double dt)
    {
        if (dt <= 0) return;
        FuelTransfer? foreground = state.FuelTransfer;
        if (foreground != null)
        {
            switch (Advance(state, foreground, dt))
            {
                case TransferStatus.Finished:
                    state.FuelTransfer = foreground.WithCompleted();
                    break;
                case TransferStatus.Invalid:
                    state.FuelTransfer = null;
                    break;
            }
        }

        List<FuelTransfer> background = state.BackgroundFuelTransfers;
        // Walks backwards so RemoveAt does not shift entries that are still to be visited.
        for (int i = background.Count - 1; i >= 0; i--)
        {
            // Any non-Running result removes a background pump, so unlike the foreground one a
            // finished background pump is not kept.
            if (Advance(state, background[i], dt) != TransferStatus.Running)
                background.RemoveAt(i);
        }
    }

    /// <summary>
    /// Clears pumps whose saved endpoints no longer denote their recorded
    /// molecules. Background pumps are checked as well unless
    /// <paramref name="includeBackground"/> is false.
    /// </summary>
    public static void Revalidate(WorldState state, bool includeBackground = true)
    {
        FuelTransfer? foreground = state.FuelTransfer;
        if (foreground != null)
        {
            switch (Status(state, foreground))
            {
                case TransferStatus.Finished:
                    state.FuelTransfer = foreground.WithCompleted();
                    break;
                case TransferStatus.Invalid:
                    state.FuelTransfer = null;
                    break;
            }
        }
        if (!includeBackground) return;

        List<FuelTransfer> background = state.BackgroundFuelTransfers;
        for (int i = background.Count - 1; i >= 0; i--)
        {
            // Same backwards removal as in Tick, but it uses Status, so no fuel or charge moves.
            if (Status(state, background[i]) != TransferStatus.Running)
                background.RemoveAt(i);
        }
    }

    /// <summary>Current pump status without mutating either endpoint tank.</summary>
    public static TransferStatus Status(WorldState state, FuelTransfer transfer)
    {
        // A pump with no destination yet counts as running and is never checked against any
        // vessel.
        if (!transfer.HasDest) return TransferStatus.Running;
        // A pump on any vessel other than the active one, or on a vessel no longer in the world,
        // is reported Invalid.
        if (transfer.VesselId != state.ActiveVesselId
            || state.ById(transfer.VesselId) is not { } vessel)
        {
            return TransferStatus.Invalid;
        }

        // With move false, Step stops once it has computed the available and free amounts, so the
        // result reflects current levels without writing either ledger.
        return Step(state, vessel, transfer, dt: 0, move: false);
    }

    /// <summary>Whether the pump is both still a valid endpoint pair and below the destination cap.</summary>
    public static bool IsPumping(WorldState state, FuelTransfer transfer) =>
        transfer.HasDest && !transfer.Completed && Status(state, transfer) == TransferStatus.Running;

    /// <summary>
    /// Builds a pump between the networks holding the two given parts, or
    /// returns null when they cannot be paired.
    /// </summary>
    public static FuelTransfer? Select(Vessel vessel, TransferResource kind,
        string sourcePartId, string destPartId)
    {
        GridBlueprint? blueprint = vessel.Blueprint;
        if (blueprint == null) return null;

        // Both branches reduce the two networks to their part-id sets; pairing fails when either
        // part is in no network or both parts share one network.
        IReadOnlySet<string> source;
        IReadOnlySet<string> destination;
        if (kind == TransferResource.Electric)
        {
            System.Collections.Generic.IReadOnlyList<BatteryNetwork> networks = BatteryNetworkResolver.Of(blueprint);
            BatteryNetwork? sourceNetwork = BatteryNetworkResolver.ForPart(networks, sourcePartId);
            BatteryNetwork? destinationNetwork = BatteryNetworkResolver.ForPart(networks, destPartId);
            // A battery network with no positive maximum charge cannot act as either end.
            if (sourceNetwork == null || sourceNetwork.MaxChargeKwh <= 0 ||
                destinationNetwork == null || destinationNetwork.MaxChargeKwh <= 0 ||
                ReferenceEquals(sourceNetwork, destinationNetwork))
                return null;

            source = sourceNetwork.PartInstanceIds;
            destination = destinationNetwork.PartInstanceIds;
        }
        else
        {
            System.Collections.Generic.IReadOnlyList<FuelNetwork> networks = FuelNetworkResolver.Of(blueprint);
            FuelNetwork? sourceNetwork = FuelNetworkResolver.ForPart(networks, sourcePartId);
            FuelNetwork? destinationNetwork = FuelNetworkResolver.ForPart(networks, destPartId);
            // A fuel pump needs two distinct networks of the same family, and neither may be solid
            // or sealed.
            if (sourceNetwork == null || destinationNetwork == null ||
                ReferenceEquals(sourceNetwork, destinationNetwork) ||
                sourceNetwork.IsSolid || destinationNetwork.IsSolid ||
                sourceNetwork.IsSealed || destinationNetwork.IsSealed ||
                sourceNetwork.Family != destinationNetwork.Family)
                return null;

            source = sourceNetwork.PartInstanceIds;
            destination = destinationNetwork.PartInstanceIds;
        }
        // The id sets are copied into new HashSets, so the pump keeps the membership it was
        // created with, and later network rebuilds are compared against it.
        return new FuelTransfer
        {
            VesselId = vessel.Id,
            Kind = kind,
            SourcePartIds = new HashSet<string>(source),
            SourceTankInstanceId = sourcePartId,
            DestPartIds = new HashSet<string>(destination),
            DestTankInstanceId = destPartId,
        };
    }

    /// <summary>
    /// Finds the positions of a fuel pump's source and destination networks in a given list, using
    /// the same exact set match as Step. Returns false for electric pumps, for pumps without a
    /// destination, or when either network is missing.
    /// </summary>
    public static bool TryNetworkIndices(IReadOnlyList<FuelNetwork> networks,
        FuelTransfer transfer, out int source, out int dest)
    {
        source = dest = -1;
        if (transfer.Kind != TransferResource.Fuel || transfer.DestPartIds is not { } savedDest)
            return false;

        for (int i = 0; i < networks.Count; i++)
        {
            HashSet<string> ids = networks[i].PartInstanceIds;
            // The else-if keeps one network from filling both slots, and the first match for each
            // slot wins.
            if (source < 0 && SetMatches(ids, transfer.SourcePartIds)) source = i;
            else if (dest < 0 && SetMatches(ids, savedDest)) dest = i;
        }
        return source >= 0 && dest >= 0;
    }

    /// <summary>
    /// Tick's entry point: it looks up the owning vessel and treats any pump not on the active
    /// vessel as Invalid before delegating to the public overload.
    /// </summary>
    private static TransferStatus Advance(WorldState state, FuelTransfer transfer, double dt)
    {
        if (!transfer.HasDest) return TransferStatus.Running;
        if (transfer.VesselId != state.ActiveVesselId) return TransferStatus.Invalid;
        Vessel? vessel = state.ById(transfer.VesselId);
        if (vessel == null) return TransferStatus.Invalid;
        return Advance(state, vessel, transfer, dt);
    }

    /// <summary>
    /// Advances one pump against its exact current owner. Command execution can
    /// call this with <see cref="Vessel"/> objects that are not the active rocket.
    /// </summary>
    public static TransferStatus Advance(WorldState state, Vessel vessel, FuelTransfer transfer, double dt)
    {
        // Unlike Tick, this overload throws for a negative, NaN or infinite dt instead of ignoring
        // it. A zero dt is accepted, and Step returns Running for it without checking the
        // endpoints.
        if (!double.IsFinite(dt) || dt < 0)
            throw new ArgumentOutOfRangeException(nameof(dt));
        return Step(state, vessel, transfer, dt, move: true);
    }

    /// <summary>
    /// Shared core of Status and Advance. The order matters: it first checks ownership, destination
    /// presence and the blueprint. It then re-resolves and validates both networks from the
    /// blueprint, and only after that reads levels.
    /// </summary>
    private static TransferStatus Step(WorldState state, Vessel vessel,
        FuelTransfer transfer, double dt, bool move)
    {
        // The vessel must still be in the world and must be the one the pump was created for.
        if (!state.ContainsVessel(vessel) || vessel.Id != transfer.VesselId)
            return TransferStatus.Invalid;
        if (!transfer.HasDest || (move && dt == 0))
            return TransferStatus.Running;
        GridBlueprint? bp = vessel.Blueprint;
        if (bp == null)
            return TransferStatus.Invalid;

        BatteryNetwork? sourceBattery = null;
        BatteryNetwork? destinationBattery = null;
        FuelNetwork? source = null;
        FuelNetwork? dest = null;
        if (transfer.Kind == TransferResource.Electric)
        {
            IReadOnlyList<BatteryNetwork> batteryNetworks = BatteryNetworkResolver.Of(bp);
            sourceBattery = FindBatteryNetwork(batteryNetworks, transfer.SourcePartIds);
            destinationBattery = FindBatteryNetwork(batteryNetworks, transfer.DestPartIds!);
            if (sourceBattery == null || destinationBattery == null || ReferenceEquals(sourceBattery, destinationBattery))
                return TransferStatus.Invalid;
            // A completed pump is still validated, so a broken one becomes Invalid, but otherwise
            // it reports Running so callers neither re-complete it nor drop it.
            if (transfer.Completed) return TransferStatus.Running;
            return AdvanceElectric(state, vessel, transfer, bp, sourceBattery, destinationBattery, dt, move);
        }
        IReadOnlyList<FuelNetwork> networks = FuelNetworkResolver.Of(bp);
        source = FindNetwork(networks, transfer.SourcePartIds);
        dest = FindNetwork(networks, transfer.DestPartIds!);
        if (source == null || dest == null) return TransferStatus.Invalid;
        if (ReferenceEquals(source, dest)) return TransferStatus.Invalid;
        // These repeat Select's pairing rules because the networks are rebuilt from the current
        // blueprint on every step.
        if (source.IsSolid || dest.IsSolid || source.IsSealed || dest.IsSealed)
            return TransferStatus.Invalid;
        if (source.Family != dest.Family) return TransferStatus.Invalid;
        if (transfer.Completed) return TransferStatus.Running;

        VersionedDictionary<string, double> tankFuel = vessel.State.TankFuelKg;
        double sourceAvailable = SumFuel(source, tankFuel);
        Dictionary<string, TankTaper> tapers = TankTaperResolver.Resolve(bp);
        // Free space is summed per tank as effective capacity minus current mass, clamped at zero;
        // tanks whose capacity resolves to 0 or less add nothing.
        double destFree = 0;
        foreach (string instanceId in dest.TankInstanceIds)
        {
            double cap = TankCapacityOf(bp, tapers, instanceId);
            if (cap <= 0) continue;
            double have = tankFuel.TryGetValue(instanceId, out double value) ? value : 0;
            destFree += Math.Max(0, cap - have);
        }
        if (sourceAvailable <= 0 || destFree <= 0) return TransferStatus.Finished;
        if (!move) return TransferStatus.Running;

        // The amount moved is the rate times dt, capped by both the source total and the
        // destination free space. Example: dt 0.5 requests 250 kg; with 400 kg available and 1000
        // kg free, 250 kg moves.
        double requested = RateKgPerSecond * dt;
        double moved = requested;
        if (sourceAvailable < moved) moved = sourceAvailable;
        if (destFree < moved) moved = destFree;

        if (sourceAvailable > 0)
        {
            // Each source tank gives in proportion to its share of the source total. With tanks of
            // 300 and 100 kg and 250 kg moved, they lose 187.5 and 62.5 kg, leaving 112.5 and 37.5
            // kg; the zero floor absorbs rounding.
            foreach (string instanceId in source.TankInstanceIds)
            {
                double have = tankFuel.TryGetValue(instanceId, out double value) ? value : 0;
                if (have <= 0) continue;
                double contribution = have / sourceAvailable * moved;
                double next = have - contribution;
                tankFuel[instanceId] = next > 0 ? next : 0;
            }
        }
        if (destFree > 0)
        {
            // Each destination tank receives in proportion to its share of the free space, so
            // tanks with 600 and 400 kg free take 150 and 100 kg. The result is clamped to the
            // tank's capacity.
            foreach (string instanceId in dest.TankInstanceIds)
            {
                double cap = TankCapacityOf(bp, tapers, instanceId);
                if (cap <= 0) continue;
                double have = tankFuel.TryGetValue(instanceId, out double value) ? value : 0;
                double free = Math.Max(0, cap - have);
                if (free <= 0) continue;
                double contribution = free / destFree * moved;
                double next = have + contribution;
                tankFuel[instanceId] = next < cap ? next : cap;
            }
        }
        // Only the amount that actually moved after both caps is recorded.
        RecordMovement(state, vessel, transfer, moved);

        // A 1e-6 kg tolerance ends the pump when this step emptied the source or filled the
        // destination, despite floating-point residue.
        return moved >= sourceAvailable - 1e-6 || moved >= destFree - 1e-6
            ? TransferStatus.Finished
            : TransferStatus.Running;
    }

    /// <summary>
    /// Battery counterpart of the fuel branch of Step, with the same capping and proportional split
    /// in kWh. Isolated batteries are left out of the source total, the free space and both update
    /// loops.
    /// </summary>
    private static TransferStatus AdvanceElectric(WorldState state, Vessel vessel,
        FuelTransfer transfer, GridBlueprint bp, BatteryNetwork source,
        BatteryNetwork destination, double dt, bool move)
    {
        // Capacity is checked here because Step does not test it when it resolves battery
        // networks.
        if (source.MaxChargeKwh <= 0 || destination.MaxChargeKwh <= 0)
            return TransferStatus.Invalid;

        VersionedSet<string> isolated = vessel.State.IsolatedBatteryIds;
        VersionedDictionary<string, double> charge = vessel.State.BatteryChargeKwh;
        double available = 0;
        foreach (string id in source.BatteryInstanceIds)
        {
            // Only non-isolated batteries with a charge entry count toward the source; the drain
            // loop skips the same set, so the shares divide by the right total.
            if (!isolated.Contains(id) && charge.TryGetValue(id, out double value))
                available += value;
        }

        double free = 0;
        foreach (string id in destination.BatteryInstanceIds)
        {
            if (isolated.Contains(id)) continue;
            double capacity = BatteryCapacityOf(bp, id);
            if (capacity <= 0) continue;
            double have = charge.TryGetValue(id, out double value) ? value : 0;
            free += Math.Max(0, capacity - have);
        }
        if (available <= 0 || free <= 0) return TransferStatus.Finished;
        if (!move) return TransferStatus.Running;

        // Example: dt 2 requests 2 kWh; with 1.5 kWh available, 1.5 kWh moves and the check below
        // returns Finished.
        double requested = ElectricRateKwhPerSecond * dt;
        double moved = requested;
        if (available < moved) moved = available;
        if (free < moved) moved = free;

        foreach (string id in source.BatteryInstanceIds)
        {
            if (isolated.Contains(id)) continue;
            double have = charge.TryGetValue(id, out double value) ? value : 0;
            if (have <= 0) continue;
            double contribution = have / available * moved;
            double next = have - contribution;
            charge[id] = next > 0 ? next : 0;
        }
        foreach (string id in destination.BatteryInstanceIds)
        {
            if (isolated.Contains(id)) continue;
            double capacity = BatteryCapacityOf(bp, id);
            if (capacity <= 0) continue;
            double have = charge.TryGetValue(id, out double value) ? value : 0;
            double available_free = Math.Max(0, capacity - have);
            if (available_free <= 0) continue;
            double contribution = available_free / free * moved;
            double next = have + contribution;
            charge[id] = next < capacity ? next : capacity;
        }
        RecordMovement(state, vessel, transfer, moved);

        // This uses a tighter 1e-9 tolerance than the fuel path's 1e-6.
        return moved >= available - 1e-9 || moved >= free - 1e-9
            ? TransferStatus.Finished
            : TransferStatus.Running;
    }

    /// <summary>
    /// Records the amount that actually crossed between tanks after fill/cap
    /// limits. This is fuel-ledger movement, not propellant consumption.
    /// </summary>
    private static void RecordMovement(WorldState state, Vessel vessel,
        FuelTransfer transfer, double quantity)
    {
        // Zero, negative and non-finite quantities are skipped.
        if (quantity <= 0 || !double.IsFinite(quantity))
            return;
        // Events are emitted only in training or when the program enables research, funding or
        // contracts; with no program and no training nothing is recorded.
        ProgramRules? rules = state.Progression.Program?.Rules;
        if (!state.Progression.IsTraining && rules?.Research != true
            && rules?.Funding != true && rules?.Contracts != true)
        {
            return;
        }
        // The part-id arrays are copied from the pump's sets, and WasActive notes whether the
        // owner is the active vessel at this moment.
        state.SimEvents.Add(new ResourceTransferredEvent
        {
            VesselId = vessel.Id,
            Kind = transfer.Kind,
            Quantity = quantity,
            SourcePartIds = transfer.SourcePartIds.ToArray(),
            DestinationPartIds = transfer.DestPartIds!.ToArray(),
            WasActive = vessel.Id == state.ActiveVesselId,
        });
    }

    /// <summary>
    /// Returns 0 when the part is missing from the blueprint or unknown to the catalog, which makes
    /// callers skip that tank. A tank without a taper entry passes a null taper.
    /// </summary>
    private static double TankCapacityOf(GridBlueprint bp,
        Dictionary<string, TankTaper> tapers, string tankInstanceId)
    {
        if (bp.ByInstanceId(tankInstanceId) is not { } part) return 0;
        if (PartCatalog.Resolve(part) is not { } def) return 0;
        tapers.TryGetValue(tankInstanceId, out TankTaper? taper);
        return TankTaperResolver.EffectiveFuelCapacity(part, def, taper);
    }

    /// <summary>
    /// Same 0 fallback as TankCapacityOf; the destination loop uses it to skip cells.
    /// </summary>
    private static double BatteryCapacityOf(GridBlueprint bp, string cellInstanceId)
    {
        if (bp.ByInstanceId(cellInstanceId) is not { } part) return 0;
        if (PartCatalog.Resolve(part) is not { } def) return 0;
        return BatteryNetwork.EffectiveMaxChargeKwh(part, def);
    }

    /// <summary>
    /// Tanks with no ledger entry count as empty.
    /// </summary>
    private static double SumFuel(FuelNetwork network, IReadOnlyDictionary<string, double> tankFuel)
    {
        double total = 0;
        foreach (string instanceId in network.TankInstanceIds)
        {
            if (tankFuel.TryGetValue(instanceId, out double value))
                total += value;
        }
        return total;
    }

    /// <summary>
    /// Returns the first live network whose part set equals the saved one, or null.
    /// </summary>
    private static FuelNetwork? FindNetwork(IReadOnlyList<FuelNetwork> networks,
        HashSet<string> savedIds)
    {
        for (int i = 0; i < networks.Count; i++)
        {
            FuelNetwork candidate = networks[i];
            if (SetMatches(candidate.PartInstanceIds, savedIds)) return candidate;
        }
        return null;
    }

    private static BatteryNetwork? FindBatteryNetwork(IReadOnlyList<BatteryNetwork> networks,
        HashSet<string> savedIds)
    {
        for (int i = 0; i < networks.Count; i++)
        {
            BatteryNetwork candidate = networks[i];
            if (SetMatches(candidate.PartInstanceIds, savedIds)) return candidate;
        }
        return null;
    }

    /// <summary>
    /// Checks set equality: equal counts plus every saved id present in the live set. Adding or
    /// removing any part from a network breaks the match.
    /// </summary>
    private static bool SetMatches(IReadOnlySet<string> live, HashSet<string> savedIds)
    {
        if (live.Count != savedIds.Count) return false;
        foreach (string id in savedIds)
        {
            if (!live.Contains(id)) return false;
        }
        return true;
    }
}
