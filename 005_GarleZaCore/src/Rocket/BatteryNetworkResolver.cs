using System;
using System.Collections.Generic;
using GarleZa.Core.Rocket.Assemblies;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Core.Sim;

namespace GarleZa.Core.Rocket;

/// <summary>
/// Groups a blueprint's parts into battery NETWORKS: the mechanically-connected structure (port
/// adjacency through <see cref="VesselPartitioner"/>'s mechanical-pair predicate) that a battery's
/// aggregate store is shared across. Each network carries its parts, its cells (capacity and seed
/// charge), idle draw, switchable commands, reaction-wheel and drive torque and crew cabins.
///
/// Pure over the blueprint — <see cref="Of"/> memoises the structure per blueprint
/// (<see cref="BlueprintMemo{T}"/>) so the tick and the HUD share one derivation.
/// </summary>
public static class BatteryNetworkResolver
{
    /// <summary>
    /// Built with no geometry sharing, so every blueprint runs Compute itself, once per catalog
    /// generation.
    /// </summary>
    private static readonly BlueprintMemo<IReadOnlyList<BatteryNetwork>> Cache = new(Compute);

    /// <summary>The networks for <paramref name="blueprint"/>, memoised.</summary>
    public static IReadOnlyList<BatteryNetwork> Of(GridBlueprint blueprint) => Cache.Get(blueprint);

    private static IReadOnlyList<BatteryNetwork> Compute(GridBlueprint blueprint)
    {
        var networks = new List<BatteryNetwork>();
        // An empty blueprint yields an empty list, never null, and the assembly is never compiled
        // for it.
        if (blueprint.Parts.Count == 0) return networks;
        var assemblyGroups = ConductingGroups(blueprint);
        var byId = new Dictionary<string, GridPart>();
        // If two parts share an instance id, the later one wins here. Group ids missing from this
        // map are skipped below.
        foreach (var p in blueprint.Parts) byId[p.InstanceId] = p;

        // One network per conducting group.
        foreach (var group in assemblyGroups)
        {
            var structural = new HashSet<string>(group);
            var batteryIds = new HashSet<string>();
            var cellOrder = new List<string>();
            var capacities = new List<double>();
            var seeds = new List<double>();
            var switchableIds = new List<string>();
            var switchableDraws = new List<double>();
            double maxCharge = 0, idleDraw = 0;
            var cabins = new List<BatteryNetwork.CrewCabin>();
            double wheelTorque = 0, driveTorque = 0;
            // Battery cell with the ordinally lowest instance id.
            string? anchor = null;
            // Lowest part origin across the whole group, batteries or not.
            double lowest = double.PositiveInfinity;

            foreach (var id in group)
            {
                if (!byId.TryGetValue(id, out var part)) continue;
                var def = PartCatalog.Resolve(part);
                // A part with no catalog def adds no cell, draw or torque, and does not count
                // toward LowestYMetres. It still stays in PartInstanceIds.
                if (def is null) continue;
                if (def.MaxChargeKwh > 0)
                {
                    var cap = BatteryNetwork.EffectiveMaxChargeKwh(part, def);
                    batteryIds.Add(part.InstanceId);
                    // cellOrder, capacities and seeds are parallel, so index i of each is the same
                    // cell. LiveChargeKwh reads them by index.
                    cellOrder.Add(part.InstanceId);
                    capacities.Add(cap);
                    // The fill is clamped to 0–1 before scaling. With cap 10 kWh, a fill of 0.4
                    // seeds 4 kWh and a fill of 1.3 seeds 10 kWh.
                    seeds.Add(cap * Math.Clamp(part.BatteryFillFraction, 0, 1));
                    maxCharge += cap;
                    if (anchor is null || string.CompareOrdinal(part.InstanceId, anchor) < 0) anchor = part.InstanceId;
                }
                if (part.OriginYMetres < lowest) lowest = part.OriginYMetres;
                // Every part's idle draw is summed here, switchable or not, so
                // SwitchableCommandDrawKw is a subset of IdleDrawKw.
                idleDraw += def.IdleElectricDrawKw;
                // Switchable commands: parts with idle draw whose def is switchable.
                if (def.IdleElectricDrawKw > 0 && CommandSwitch.IsSwitchable(def))
                {
                    switchableIds.Add(part.InstanceId);
                    switchableDraws.Add(def.IdleElectricDrawKw);
                }
                if (part.ReactionWheelEnabled)
                    wheelTorque += def.ReactionWheelTorque * TankTaperResolver.OverrideTorqueRatio(def, part);
                if (def.WheelDriveTorque > 0) driveTorque += BatteryNetwork.EffectiveWheelDriveTorqueNm(part, def);
                if (def.LifeSupportDrawKwPerSeat > 0 && def.CrewCapacity > 0)
                    cabins.Add(new BatteryNetwork.CrewCabin(part.InstanceId, def.LifeSupportDrawKwPerSeat));
            }

            networks.Add(new BatteryNetwork
            {
                PartInstanceIds = structural,
                BatteryInstanceIds = batteryIds,
                BatteryIds = cellOrder.ToArray(),
                BatteryCapacities = capacities.ToArray(),
                BatterySeedCharges = seeds.ToArray(),
                MaxChargeKwh = maxCharge,
                IdleDrawKw = idleDraw,
                SwitchableCommandIds = switchableIds.ToArray(),
                SwitchableCommandDrawKw = switchableDraws.ToArray(),
                ReactionWheelTorqueNm = wheelTorque,
                WheelDriveTorqueNm = driveTorque,
                CrewCabins = cabins.Count > 0 ? cabins.ToArray() : Array.Empty<BatteryNetwork.CrewCabin>(),
                AnchorId = anchor,
                LowestYMetres = double.IsPositiveInfinity(lowest) ? 0 : lowest,
            });
        }

        // Deterministic order: lowest bottom first, then anchor id (or the lowest part id when the
        // network has no cell).
        networks.Sort((a, b) =>
        {
            int cmp = a.LowestYMetres.CompareTo(b.LowestYMetres);
            // The tie-break uses AnchorId when the network has a cell, else the ordinally lowest
            // part id. That id is recomputed on every comparison.
            return cmp != 0 ? cmp : string.CompareOrdinal(a.AnchorId ?? LowestPartId(a), b.AnchorId ?? LowestPartId(b));
        });
        return networks;
    }

    /// <summary>
    /// The conducting groups: a single-chunk assembly is the whole-blueprint mechanical partition;
    /// with several chunks each chunk is partitioned on its own and the groups joined by a
    /// structure bond are merged, in first-seen order.
    /// </summary>
    private static List<HashSet<string>> ConductingGroups(GridBlueprint blueprint)
    {
        var assembly = AssemblyCompiler.Compile(blueprint);
        // One chunk, or none, means one mechanical partition over the whole blueprint.
        if (assembly.Chunks.Count <= 1)
            return VesselPartitioner.Partition(blueprint, VesselPartitioner.MechanicalPair);
        var groupOf = new Dictionary<string, int>();
        var groups = new List<HashSet<string>>();
        foreach (var chunk in assembly.Chunks)
            foreach (var group in VesselPartitioner.Partition(chunk, VesselPartitioner.MechanicalPair))
            {
                // A part id that appears in groups of several chunks keeps the index of the last
                // group seen.
                foreach (var id in group) groupOf[id] = groups.Count;
                groups.Add(group);
            }
        var parent = new int[groups.Count];
        // Union-find with path halving over group indices.
        int Find(int x) { while (parent[x] != x) { parent[x] = parent[parent[x]]; x = parent[x]; } return x; }
        for (int i = 0; i < parent.Length; i++) parent[i] = i;
        foreach (var bond in assembly.Bonds)
        {
            // A bond whose ends are not both in some group merges nothing.
            if (!groupOf.TryGetValue(bond.ParentPartId, out var a) || !groupOf.TryGetValue(bond.ChildPartId, out var b)) continue;
            int ra = Find(a), rb = Find(b);
            if (ra != rb) parent[ra] = rb;
        }
        var merged = new Dictionary<int, HashSet<string>>();
        var ordered = new List<HashSet<string>>();
        for (int i = 0; i < groups.Count; i++)
        {
            int r = Find(i);
            // The first group seen for each root is kept and grows in place. That keeps first-seen
            // order, and later groups are folded into it.
            if (merged.TryGetValue(r, out var into)) into.UnionWith(groups[i]);
            else { merged[r] = groups[i]; ordered.Add(groups[i]); }
        }
        return ordered;
    }

    /// <summary>
    /// Returns the first network whose parts contain the id, or null when none does. This is a
    /// linear scan.
    /// </summary>
    public static BatteryNetwork? ForPart(IReadOnlyList<BatteryNetwork> networks, string partInstanceId)
    {
        foreach (var n in networks)
            if (n.PartInstanceIds.Contains(partInstanceId)) return n;
        return null;
    }

    internal static string LowestPartId(BatteryNetwork n)
    {
        string? k = null;
        foreach (var id in n.PartInstanceIds)
            if (k is null || string.CompareOrdinal(id, k) < 0) k = id;
        // A network with no parts yields the empty string.
        return k ?? "";
    }

    /// Live stored charge for a network: the sum of its member cells' charge (or seed at spawn).
    public static double LiveChargeKwh(BatteryNetwork network, VesselState state)
    {
        double total = 0;
        var ids = network.BatteryIds;
        var seeds = network.BatterySeedCharges;
        for (int i = 0; i < ids.Length; i++)
            total += state.BatteryChargeKwh.TryGetValue(ids[i], out var c) ? c : seeds[i];
        return total;
    }

    /// <summary>
    /// The charge of one cell: the recorded charge when present, else its effective capacity
    /// (<see cref="BatteryNetwork.EffectiveMaxChargeKwh"/>) × its spawn fill fraction.
    /// </summary>
    public static double CellChargeKwh(VesselState state, GridPart part, PartDef def) =>
        state.BatteryChargeKwh.TryGetValue(part.InstanceId, out var c)
            ? c
            : BatteryNetwork.EffectiveMaxChargeKwh(part, def) * Math.Clamp(part.BatteryFillFraction, 0, 1);
}
