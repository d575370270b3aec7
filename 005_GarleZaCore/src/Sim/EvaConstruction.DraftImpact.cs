/*
 * Handles parts being added to or taken off a draft. DraftSeedPart gives a new part its starting
 * state, filling a tank to its configured fraction. DraftRemovalRefusal checks, in order, crew,
 * stored items or rocks, control claims, ropes, structural bonds, an opened parachute, a firing
 * engine and a running drill, and returns the first reason found. DraftReachableParts lists the
 * parts whose reach polygon the suit stands within.
 */
using GarleZa.Core.Colony;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket;
using GarleZa.Core.Rocket.Assemblies;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.Core.Sim;

public static partial class EvaConstruction
{
    internal static void DraftSeedPart(Vessel target, GridPart part)
    {
        SeedAddedPart(target, part);
        var def = PartCatalog.Resolve(part);
        // A new tank starts at its configured fill fraction of its capacity.
        if (def?.Tank != null)
            target.State.TankFuelKg[part.InstanceId] =
                Capacity(target, part.InstanceId) * Math.Clamp(part.TankFillFraction, 0d, 1d);
    }

    /// <summary>
    /// The reasons a part cannot be taken off a draft.
    /// </summary>
    internal static EvaBuildRefusal DraftRemovalRefusal(WorldState world, Vessel suit, Vessel target,
        GridPart part, HashSet<string> retained)
    {
        var instanceId = part.InstanceId;
        var state = target.State;
        if (state.CrewByPart.TryGetValue(instanceId, out var crew) && crew.Count > 0)
            return EvaBuildRefusal.CrewAboard;
        if ((state.InventoryByPart.TryGetValue(instanceId, out var inventory) && inventory.Count > 0)
            || (state.StoredRocksByPart.TryGetValue(instanceId, out var rocks) && rocks.Count > 0))
            return EvaBuildRefusal.StorageNotEmpty;
        if (state.ControlClaimByPart.ContainsKey(instanceId)) return EvaBuildRefusal.ControlledFrom;
        foreach (var pair in world.RopePairs)
            if ((pair.VesselIdA == target.Id && pair.PartInstanceIdA == instanceId)
                || (pair.VesselIdB == target.Id && pair.PartInstanceIdB == instanceId))
                return EvaBuildRefusal.RopeTied;
        foreach (var bond in target.Structure.Bonds)
        {
            // Only bonds joining this part to a part that is kept are considered.
            if ((bond.ParentPartId != instanceId || !retained.Contains(bond.ChildPartId))
                && (bond.ChildPartId != instanceId || !retained.Contains(bond.ParentPartId)))
                continue;
            var blueprint = target.Structure.Segments[target.Structure.SegmentOf(instanceId)];
            // A weld bond does not hold the craft together when no kept part shares this part's
            // segment.
            if (bond.Kind == BondKind.Weld
                && !blueprint.Parts.Any(piece => retained.Contains(piece.InstanceId)))
                continue;
            return EvaBuildRefusal.HoldsCraftTogether;
        }

        if (state.ParachuteState.TryGetValue(instanceId, out var chute) && chute != ParachuteState.Stowed)
            return EvaBuildRefusal.ParachuteUsed;
        var catalog = PartCatalog.Resolve(part);
        if (catalog is { Engine: not null }
            && VesselFuel.IsEngineFiring(target, instanceId, catalog))
            return EvaBuildRefusal.EngineRunning;
        if (state.ActiveDrillIds.Contains(instanceId)) return EvaBuildRefusal.DrillRunning;
        return EvaBuildRefusal.None;
    }

    /// <summary>Instance ids the suit could reach on this draft, by their reach polygons alone.</summary>
    internal static HashSet<string> DraftReachableParts(Vessel suit, Vessel target)
    {
        var reachable = new HashSet<string>(StringComparer.Ordinal);
        foreach (var (partId, reach) in DraftReachPolygons(target))
            if (DistanceToPolygon(suit.State.Position, reach) <= ReachMeters + 1e-6)
                reachable.Add(partId);
        return reachable;
    }
}
