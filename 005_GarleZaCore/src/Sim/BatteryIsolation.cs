using GarleZa.Core.Rocket;
using GarleZa.Core.Rocket.Blueprint;

namespace GarleZa.Core.Sim;

/// <summary>
/// The shared switch-off for a battery cell: isolated cells are tracked by instance id on the vessel state (see
/// <see cref="VesselState.IsolatedBatteryIds"/>) and don't count toward the network's capacity.
/// </summary>
public static class BatteryIsolation
{
    /// <summary>True when the cell has been switched off.</summary>
    public static bool IsIsolated(VesselState state, string cellInstanceId)
    {
        return state.IsolatedBatteryIds.Contains(cellInstanceId);
    }

    /// <summary>
    /// True when the network holds another cell, with capacity and not switched off, besides this one.
    /// </summary>
    public static bool HasOtherActiveCell(BatteryNetwork network, VesselState state, string cellInstanceId)
    {
        // ids and capacities are read by the same index as parallel arrays.
        string[] ids = network.BatteryIds;
        double[] capacities = network.BatteryCapacities;
        for (int i = 0; i < ids.Length; i++)
        {
            // Skips this cell, cells with no capacity, and cells already switched off. The first
            // cell left over is enough.
            if (ids[i] == cellInstanceId || capacities[i] <= 0.0 || state.IsolatedBatteryIds.Contains(ids[i])) continue;
            return true;
        }
        return false;
    }

    /// <summary>
    /// The network's capacity after isolations: switched-off cells contribute nothing.
    /// </summary>
    public static double EffectiveCapacityKwh(BatteryNetwork network, VesselState state)
    {
        // With nothing isolated, the network's own maximum is returned untouched. Otherwise the
        // capacities of the cells still on are summed.
        if (state.IsolatedBatteryIds.Count == 0) return network.MaxChargeKwh;
        string[] ids = network.BatteryIds;
        double[] capacities = network.BatteryCapacities;
        double total = 0.0;
        for (int i = 0; i < ids.Length; i++) if (!state.IsolatedBatteryIds.Contains(ids[i])) total += capacities[i];
        return total;
    }

    /// <summary>Switches a cell off on its vessel. Returns false when the blueprint or cell can't be located, or the cell was already off. A cell without a stored charge gets its network's seed charge.</summary>
    public static bool Drain(Vessel vessel, string cellInstanceId)
    {
        var bp = vessel.Blueprint;
        if (bp == null) return false;
        var network = FindCellNetwork(bp, cellInstanceId, out var cellIndex);
        if (network == null) return false;
        var state = vessel.State;
        // Add returning false means the cell was already off; then the version is not bumped and
        // any stored charge is left alone.
        if (!state.IsolatedBatteryIds.Add(cellInstanceId)) return false;
        // Bump only on an actual switch-off change.
        state.BatteryIsolationVersion++;
        // An existing stored charge is kept. Only a cell with no entry gets its network's seed
        // charge.
        if (!state.BatteryChargeKwh.ContainsKey(cellInstanceId)) state.BatteryChargeKwh[cellInstanceId] = network.BatterySeedCharges[cellIndex];
        return true;
    }

    /// <summary>Switches a cell back on (the reverse of <see cref="Drain"/>). Returns false when the cell wasn't off.</summary>
    public static bool Reactivate(Vessel vessel, string cellInstanceId)
    {
        var state = vessel.State;
        // Only the isolated set is checked, so this needs no blueprint and works for any id that
        // was drained.
        if (!state.IsolatedBatteryIds.Remove(cellInstanceId)) return false;
        state.BatteryIsolationVersion++;
        return true;
    }

    /// <summary>The network holding this instance id and the cell's index in it, or null when the instance isn't a battery cell of this blueprint.</summary>
    private static BatteryNetwork FindCellNetwork(GridBlueprint bp, string cellInstanceId, out int cellIndex)
    {
        // The first network listing the id wins, and cellIndex indexes that network's parallel
        // arrays.
        foreach (var network in BatteryNetworkResolver.Of(bp))
        {
            string[] ids = network.BatteryIds;
            for (int i = 0; i < ids.Length; i++)
                if (ids[i] == cellInstanceId)
                {
                    cellIndex = i;
                    return network;
                }
        }
        cellIndex = -1;
        return null;
    }
}
