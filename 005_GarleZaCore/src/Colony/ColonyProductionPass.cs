/*
 * Turns one electricity step's powered seconds per rig into colony stock production and refreshes
 * warehouse capacities per colony stock key. Callers must call BeginPowerStep, then RecordPower
 * for each powered rig, then Advance with the same dt. Advance throws if that order or the dt is
 * broken. Advance gathers qualifying vessels, sums their warehouse capacity per stock key and
 * writes it to the world, then runs powered extractors in vessel id order. Extractors past a
 * deposit region's mine cap produce nothing. DiscardDisabledPower drops a pending interval without
 * producing.
 */
using System;
using System.Collections.Generic;
using GarleZa.Core.Bodies;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Core.Sim;

namespace GarleZa.Core.Colony;

internal sealed class ColonyProductionPass
{
    /// <summary>
    /// Identifies one part instance on one vessel, used as the key for recorded powered seconds.
    /// </summary>
    private readonly record struct RigKey(string VesselId, string PartId);

    /// <summary>
    /// Powered seconds per rig for the pending interval. It is emptied on begin, on discard and at
    /// the end of Advance, so power never carries into a later interval.
    /// </summary>
    private readonly Dictionary<RigKey, double> _poweredSeconds = new();
    private HardwareCensus _census;
    private readonly Dictionary<ColonyStockKey, MaterialBill> _capacities = new();
    private readonly Dictionary<RegionKey, int> _minesPerRegion = new();
    private readonly List<Vessel> _vessels = new();
    /// <summary>
    /// The dt given to BeginPowerStep; Advance must receive exactly this value, compared with exact
    /// double equality.
    /// </summary>
    private double _powerStepSeconds;
    private bool _powerPending;
    internal bool HasPendingWork => _powerPending;

    /// <summary>
    /// Ordinal id order makes production independent of the world's vessel order, which matters
    /// because mine counts per region go to whichever vessels come first.
    /// </summary>
    private static readonly Comparison<Vessel> VesselOrder = static (a, b) => string.CompareOrdinal(a.Id, b.Id);

    public void DiscardDisabledPower()
    {
        _poweredSeconds.Clear();
        _powerPending = false;
    }

    public void BeginPowerStep(double dt)
    {
        // Refuses to overwrite power that has not been consumed by Advance.
        if (_powerPending)
            throw new InvalidOperationException(
                "Consume the prior colony production interval before advancing electricity again.");
        _poweredSeconds.Clear();
        _powerStepSeconds = dt;
        _powerPending = true;
    }

    public void RecordPower(string vesselId, string partId, double seconds)
    {
        // A second record for the same rig replaces the earlier value rather than adding to it.
        _poweredSeconds[new RigKey(vesselId, partId)] = seconds;
    }

    public void Advance(WorldState world, double dt)
    {
        if (!_powerPending || dt != _powerStepSeconds)
            throw new InvalidOperationException(
                "Colony production requires the matching electric step."
            );
        // The interval is marked consumed before any work, so it cannot be produced twice.
        _powerPending = false;
        _capacities.Clear();
        _minesPerRegion.Clear();
        _vessels.Clear();
        bool census = false;
        // When MayCarry is false the vessel list stays empty, so no capacity is summed and no
        // extractor runs this step.
        if (_census.MayCarry(world, out long revision))
        {
            for (int index = 0; index < world.Vessels.Count; index++)
            {
                Vessel vessel = world.Vessels[index];
                GridBlueprint? built = vessel.Blueprint;
                if (built is null)
                    continue;
                VesselBlueprintRuntimeInfo info = VesselBlueprintRuntimeInfo.Of(vessel, built);
                // A vessel counts as relevant if it has survey parts or any part whose definition
                // has a warehouse.
                bool relevant = info.SurveyParts.Count > 0;
                for (int part = 0; !relevant && part < built.Parts.Count; part++)
                    relevant = PartCatalog.Resolve(built.Parts[part])?.Warehouse is not null;
                if (!relevant)
                    continue;
                // The census flag is set for any relevant vessel, even one rejected by the checks
                // below.
                census = true;
                if (
                    !vessel.Pinned
                    && TransportedSupply.AuthorityKeeps(world, vessel)
                    && ColonyBudget.IsColonyMember(world, vessel, vessel.PrimaryBody)
                )
                    _vessels.Add(vessel);
            }
            _census.Record(world, revision, census);
        }
        _vessels.Sort(VesselOrder);
        for (int index = 0; index < _vessels.Count; index++)
        {
            Vessel vessel = _vessels[index];
            IReadOnlyList<GridPart> parts = vessel.Blueprint.Parts;
            for (int part = 0; part < parts.Count; part++)
            {
                GridPart instance = parts[part];
                PartDef? definition = PartCatalog.Resolve(instance);
                if (definition is null)
                    continue;
                WarehouseSpec? warehouse = definition.Warehouse;
                if (warehouse is not null && OwnerKey(world, vessel, instance.InstanceId, out ColonyStockKey cargoKey))
                {
                    // When the key is absent, existing stays at its default, so the first
                    // warehouse adds onto the default bill.
                    _capacities.TryGetValue(cargoKey, out MaterialBill existing);
                    MaterialBill storage = MaterialBill.Zero.With(
                        warehouse.Resource,
                        ColonyBudget.WarehouseCapacityKg(definition, instance)
                    );
                    // Several warehouses under one owner and body are summed into a single
                    // capacity.
                    _capacities[cargoKey] = ColonyStockBook.AddFinite(existing, storage);
                }
            }
        }
        // Existing stocks on a known body get their capacity reset, to the default when no
        // warehouse counted this step, so removed warehouses lower capacity; stocks whose body is
        // not found keep theirs.
        for (int index = 0; index < world.ColonyStocks.Count; index++)
        {
            ColonyStock stock = world.ColonyStocks.At(index);
            if (world.SolarSystem.TryById(stock.Key.BodyId) is not null)
                world.ColonyStocks.SetCapacity(stock.Key, _capacities.GetValueOrDefault(stock.Key));
        }
        // Covers keys that have no stock entry yet.
        foreach (KeyValuePair<ColonyStockKey, MaterialBill> capacity in _capacities)
            world.ColonyStocks.SetCapacity(capacity.Key, capacity.Value);
        for (int index = 0; index < _vessels.Count; index++)
        {
            Vessel vessel = _vessels[index];
            IReadOnlyList<VesselBlueprintRuntimeInfo.PartEntry> survey = VesselBlueprintRuntimeInfo.Of(
                vessel,
                vessel.Blueprint
            ).SurveyParts;
            for (int part = 0; part < survey.Count; part++)
            {
                VesselBlueprintRuntimeInfo.PartEntry entry = survey[part];
                // Only extractor parts with a positive recorded powered time take part.
                if (
                    entry.Def.Extractor is null
                    || !_poweredSeconds.TryGetValue(new RigKey(vessel.Id, entry.Part.InstanceId), out double powered)
                    || powered <= 0
                )
                    continue;
                if (
                    !ColonyProduction.Operates(world, vessel, entry.Part.InstanceId)
                    || !OwnerKey(world, vessel, entry.Part.InstanceId, out ColonyStockKey key)
                )
                    continue;
                CelestialBody body = vessel.PrimaryBody;
                ResourceDeposit deposit = ResourceDeposits.At(
                    ResourceDeposits.Of(body),
                    body,
                    ColonyBudget.PartSurfaceAngle(vessel, entry.Part, entry.Def)
                );
                RegionKey region = new(key, deposit.Id);
                // The count rises before the cap check, so skipped rigs still occupy a slot. With
                // a MineCap of 2, a third extractor in the same region yields nothing.
                int mines = _minesPerRegion.GetValueOrDefault(region) + 1;
                _minesPerRegion[region] = mines;
                if (mines > deposit.MineCap)
                    continue;
                // For example, a MineYield of 1 and KgPerFullMine of 7200 gives 2.0, which is
                // passed to Produce together with the powered seconds.
                double amount = ResourceDeposits.MineYield(deposit, mines)
                    * deposit.KgPerFullMine
                    / 3600.0;
                MaterialBill produced = MaterialBill.Zero.With(deposit.Kind, amount);
                // Sharing is forced to None unless the world is shared.
                world.ColonyStocks.Produce(body.Id, key.OwnerKey, produced, powered, world.SharedWorld ? world.ColonySharing : ColonySharing.None);
            }
        }
        _poweredSeconds.Clear();
    }

    private readonly record struct RegionKey(ColonyStockKey Stock, string DepositId);

    /// <summary>
    /// Always fills key from the primary body id and the part's owner. It returns true in an
    /// unshared world, and otherwise only when the owner is non-null with a valid id.
    /// </summary>
    private static bool OwnerKey(
        WorldState world,
        Vessel vessel,
        string partId,
        out ColonyStockKey key
    )
    {
        string? owner = ColonyOwnership.OwnerOf(world, vessel, partId);
        key = new ColonyStockKey(vessel.PrimaryBody.Id, owner);
        return !world.SharedWorld || (owner is not null && ColonySharing.ValidId(owner));
    }
}
