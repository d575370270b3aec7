/*
 * Transfers, duplicates and discards the per-part runtime state a VesselState keeps in
 * dictionaries, sets and lists keyed by part instance id. Move and MoveRemapped relocate entries
 * from one vessel's state to another's, optionally renaming the key. Copy duplicates one part's
 * entries and leaves the source untouched. Prune and RemovePart delete entries for parts that no
 * longer exist. Each path names its collections explicitly, so a collection left out of one path
 * is neither transferred nor cleaned by it. Private helpers do the per-collection work, with
 * separate rules for scorch, weapon shots and grabber anchors.
 */
using GarleZa.Core.Rocket.Parts;
namespace GarleZa.Core.Sim;

/// <summary>
/// Rigid-body transfer rules for part-keyed runtime state.
/// </summary>
public static class VesselRuntimeState
{
    /// <summary>
    /// Moves each listed part's entries under the same id. Ids with no entry in a collection are
    /// skipped there, and an entry the target already holds under that id is overwritten. With ids
    /// {"a"}, a source TankFuelKg of {"a":10,"c":5} leaves the target with "a"=10 and the source
    /// with only "c"=5.
    /// </summary>
    public static void Move(VesselState from, VesselState to, HashSet<string> ids)
    {
        foreach (var id in ids)
            MoveOne(from, to, id, id);
    }

    /// <summary>
    /// Works like Move but renames each key on the way: with idMap {"a"→"x"}, a source TankFuelKg
    /// entry "a"=10 becomes "x"=10 in the target and leaves the source. If two source ids map to
    /// one target id, the target's dictionaries keep the entry moved last, and its sets simply hold
    /// that id.
    /// </summary>
    public static void MoveRemapped(
        VesselState from,
        VesselState to,
        IReadOnlyDictionary<string, string> idMap)
    {
        foreach (var (fromId, toId) in idMap)
            MoveOne(from, to, fromId, toId);
    }

    /// <summary>
    /// Vessel-scoped scalars every compound sheds to both halves.
    /// Centralised so a scalar added to VesselState cannot be
    /// forgotten by one split path and survive in only one half.
    /// </summary>
    public static void CopySharedScalars(VesselState from, VesselState to)
    {
        to.ChargeKwh = from.ChargeKwh;
        to.MaxChargeKwh = from.MaxChargeKwh;
        to.LastElectricNetKw = from.LastElectricNetKw;
        to.CrewHealth = from.CrewHealth;
        to.SasAscentAltitudeMetres = from.SasAscentAltitudeMetres;
        to.AtmosphericEntryHeatingActive = from.AtmosphericEntryHeatingActive;
    }

    /// <summary>
    /// Shared body of Move and MoveRemapped, so both paths relocate exactly the same collections
    /// for fromId under toId.
    /// </summary>
    private static void MoveOne(VesselState from, VesselState to, string fromId, string toId)
    {
        // Both request maps are nullable. A null source map means there is nothing to move, and
        // the target map is created only when an entry actually arrives.
        if (from.FlightTerminationRequests?.TryGetValue(fromId, out var termination) ?? false)
        {
            (to.FlightTerminationRequests ??= new Dictionary<string, FlightTerminationRequestedEvent>())[toId] = termination;
            from.FlightTerminationRequests.Remove(fromId);
        }
        if (from.BombImpactRequests?.TryGetValue(fromId, out var bombImpact) ?? false)
        {
            (to.BombImpactRequests ??= new Dictionary<string, BombImpactDetonationRequestedEvent>())[toId] = bombImpact;
            from.BombImpactRequests.Remove(fromId);
        }

        MoveMap(from.TankFuelKg, to.TankFuelKg, fromId, toId);
        MoveMap(from.BatteryChargeKwh, to.BatteryChargeKwh, fromId, toId);
        MoveMap(from.ParachuteState, to.ParachuteState, fromId, toId);
        MoveMap(from.ParachuteDeployedAt, to.ParachuteDeployedAt, fromId, toId);
        MoveMap(from.ParachuteRigging, to.ParachuteRigging, fromId, toId);
        MoveMap(from.PartTemperatureK, to.PartTemperatureK, fromId, toId);
        // Scorch is moved through VesselState's scorch methods rather than the PartScorch
        // dictionary; see MoveScorch.
        MoveScorch(from, to, fromId, toId);
        MoveMap(from.RcsNozzleIntensity, to.RcsNozzleIntensity, fromId, toId);
        MoveMap(from.WheelSpinAngle, to.WheelSpinAngle, fromId, toId);
        MoveMap(from.WingControlDeflection, to.WingControlDeflection, fromId, toId);
        MoveMap(from.GimbalCentreRad, to.GimbalCentreRad, fromId, toId);
        MoveMap(from.WheelCompression, to.WheelCompression, fromId, toId);
        MoveMap(from.DeployableFraction, to.DeployableFraction, fromId, toId);
        MoveMap(from.CargoBayFraction, to.CargoBayFraction, fromId, toId);
        MoveSet(from.CargoBayOpenIds, to.CargoBayOpenIds, fromId, toId);
        MoveSet(from.IsolatedBatteryIds, to.IsolatedBatteryIds, fromId, toId);
        MoveSet(from.DisabledEngineIds, to.DisabledEngineIds, fromId, toId);
        MoveSet(from.LitSolidIds, to.LitSolidIds, fromId, toId);
        MoveSet(from.DisabledWheelIds, to.DisabledWheelIds, fromId, toId);
        MoveSet(from.GeneratorOffIds, to.GeneratorOffIds, fromId, toId);
        MoveSet(from.DisabledControlSurfaceIds, to.DisabledControlSurfaceIds, fromId, toId);
        MoveSet(from.ActiveDrillIds, to.ActiveDrillIds, fromId, toId);
        MoveSet(from.PistonOutIds, to.PistonOutIds, fromId, toId);
        MoveSet(from.DiggingDrillIds, to.DiggingDrillIds, fromId, toId);
        MoveSet(from.ElectricallyStarvedEngineIds, to.ElectricallyStarvedEngineIds, fromId, toId);
        MoveSet(from.DeployedDeployableIds, to.DeployedDeployableIds, fromId, toId);
        MoveSet(from.CabinLightsOnIds, to.CabinLightsOnIds, fromId, toId);
        MoveMap(from.WeaponStartedAt, to.WeaponStartedAt, fromId, toId);
        // Shots live in a list rather than a map, so every shot whose PartId matches is moved with
        // its PartId rewritten.
        MoveShots(from.WeaponShots, to.WeaponShots, fromId, toId);
        // The anchor always leaves the source. It is recreated in the target only if it has an
        // OwnerPartLocalPoint, the same test PruneGrabberAnchors uses to keep anchors.
        if (from.GrabberAnchors.TryGetValue(fromId, out var anchor))
        {
            from.GrabberAnchors.Remove(fromId);
            if (anchor.OwnerPartLocalPoint is not null)
            {
                // A new anchor is built so that PartInstanceId names toId, while every other field
                // is carried over unchanged.
                to.GrabberAnchors[toId] = new GrabberAnchor
                {
                    Kind = anchor.Kind,
                    PartInstanceId = toId,
                    OwnerPartLocalPoint = anchor.OwnerPartLocalPoint,
                    OwnerLocalPoint = anchor.OwnerLocalPoint,
                    BodyId = anchor.BodyId,
                    SurfaceAngle = anchor.SurfaceAngle,
                    SurfaceRadius = anchor.SurfaceRadius,
                    TargetVesselId = anchor.TargetVesselId,
                    TargetLocalPoint = anchor.TargetLocalPoint,
                    OwnerMinusTargetAngle = anchor.OwnerMinusTargetAngle,
                };
            }
        }

        MoveMap(from.CrewByPart, to.CrewByPart, fromId, toId);
        MoveMap(from.StoredRocksByPart, to.StoredRocksByPart, fromId, toId);
        MoveMap(from.InventoryByPart, to.InventoryByPart, fromId, toId);
        MoveMap(from.ControlClaimByPart, to.ControlClaimByPart, fromId, toId);
        MoveMap(from.BuilderByPart, to.BuilderByPart, fromId, toId);
        MoveMap(from.JointAngle, to.JointAngle, fromId, toId);
        MoveMap(from.JointAngularVelocity, to.JointAngularVelocity, fromId, toId);
        MoveMap(from.JointTargetAngle, to.JointTargetAngle, fromId, toId);
        MoveSet(from.UnlockedJointIds, to.UnlockedJointIds, fromId, toId);
        // The active joint follows its part, but an active joint already set on the target wins.
        // If to.ActiveJointId is "j2" and "j1" is moved, "j2" stays active in the target and the
        // source's "j1" is still cleared.
        if (from.ActiveJointId == fromId)
        {
            to.ActiveJointId ??= toId;
            from.ActiveJointId = null;
        }
    }

    /// <summary>
    /// Duplicates one part's entries into the target under the same id and leaves the source as it
    /// was. Target dictionary entries under that id are overwritten, and set memberships are only
    /// ever added, never removed.
    /// </summary>
    public static void Copy(VesselState from, VesselState to, string id)
    {
        if (from.FlightTerminationRequests?.TryGetValue(id, out var termination) ?? false)
            (to.FlightTerminationRequests ??= new Dictionary<string, FlightTerminationRequestedEvent>())[id] = termination;
        if (from.BombImpactRequests?.TryGetValue(id, out var bombImpact) ?? false)
            (to.BombImpactRequests ??= new Dictionary<string, BombImpactDetonationRequestedEvent>())[id] = bombImpact;
        // Copies the vessel-wide entry-heating flag whether or not the part has any entries.
        to.AtmosphericEntryHeatingActive = from.AtmosphericEntryHeatingActive;
        CopyMap(from.TankFuelKg, to.TankFuelKg, id);
        CopyMap(from.BatteryChargeKwh, to.BatteryChargeKwh, id);
        CopyMap(from.ParachuteState, to.ParachuteState, id);
        CopyMap(from.ParachuteDeployedAt, to.ParachuteDeployedAt, id);
        CopyMap(from.ParachuteRigging, to.ParachuteRigging, id);
        CopyMap(from.PartTemperatureK, to.PartTemperatureK, id);
        if (from.PartScorch.TryGetValue(id, out var scorch))
            to.SetPartScorch(id, scorch);
        // The nozzle list is cloned so the two vessels do not share one list instance. Other map
        // values are assigned as they are, so any reference-typed value ends up shared.
        if (from.RcsNozzleIntensity.TryGetValue(id, out var intensity))
            to.RcsNozzleIntensity[id] = new List<double>(intensity);
        CopyMap(from.WheelSpinAngle, to.WheelSpinAngle, id);
        CopyMap(from.WingControlDeflection, to.WingControlDeflection, id);
        CopyMap(from.GimbalCentreRad, to.GimbalCentreRad, id);
        CopyMap(from.WheelCompression, to.WheelCompression, id);
        CopyMap(from.DeployableFraction, to.DeployableFraction, id);
        CopyMap(from.CargoBayFraction, to.CargoBayFraction, id);
        if (from.CargoBayOpenIds.Contains(id)) to.CargoBayOpenIds.Add(id);
        if (from.IsolatedBatteryIds.Contains(id)) to.IsolatedBatteryIds.Add(id);
        if (from.DisabledEngineIds.Contains(id)) to.DisabledEngineIds.Add(id);
        if (from.LitSolidIds.Contains(id)) to.LitSolidIds.Add(id);
        if (from.DisabledWheelIds.Contains(id)) to.DisabledWheelIds.Add(id);
        if (from.GeneratorOffIds.Contains(id)) to.GeneratorOffIds.Add(id);
        if (from.DisabledControlSurfaceIds.Contains(id)) to.DisabledControlSurfaceIds.Add(id);
        if (from.ActiveDrillIds.Contains(id)) to.ActiveDrillIds.Add(id);
        if (from.PistonOutIds.Contains(id)) to.PistonOutIds.Add(id);
        if (from.DiggingDrillIds.Contains(id)) to.DiggingDrillIds.Add(id);
        if (from.ElectricallyStarvedEngineIds.Contains(id)) to.ElectricallyStarvedEngineIds.Add(id);
        if (from.DeployedDeployableIds.Contains(id)) to.DeployedDeployableIds.Add(id);
        if (from.CabinLightsOnIds.Contains(id)) to.CabinLightsOnIds.Add(id);
        CopyMap(from.JointAngle, to.JointAngle, id);
        CopyMap(from.JointAngularVelocity, to.JointAngularVelocity, id);
        CopyMap(from.JointTargetAngle, to.JointTargetAngle, id);
        if (from.UnlockedJointIds.Contains(id)) to.UnlockedJointIds.Add(id);
        // Unlike MoveOne, this overwrites an active joint the target already has whenever the
        // copied part was active in the source.
        if (from.ActiveJointId == id) to.ActiveJointId = id;
        CopyMap(from.CrewByPart, to.CrewByPart, id);
        CopyMap(from.StoredRocksByPart, to.StoredRocksByPart, id);
        CopyMap(from.InventoryByPart, to.InventoryByPart, id);
        CopyMap(from.ControlClaimByPart, to.ControlClaimByPart, id);
        CopyMap(from.BuilderByPart, to.BuilderByPart, id);
    }

    /// <summary>
    /// Deletes every per-part entry whose key is not in liveIds and leaves entries of live parts
    /// untouched. An empty liveIds clears every per-part collection handled here.
    /// </summary>
    public static void Prune(VesselState state, HashSet<string> liveIds)
    {
        // Null request maps are skipped, not created.
        if (state.FlightTerminationRequests is not null)
            PruneMap(state.FlightTerminationRequests, liveIds);
        if (state.BombImpactRequests is not null)
            PruneMap(state.BombImpactRequests, liveIds);
        PruneMap(state.TankFuelKg, liveIds);
        PruneMap(state.BatteryChargeKwh, liveIds);
        PruneMap(state.ParachuteState, liveIds);
        PruneMap(state.ParachuteDeployedAt, liveIds);
        PruneMap(state.ParachuteRigging, liveIds);
        PruneMap(state.PartTemperatureK, liveIds);
        PruneScorch(state, liveIds);
        PruneMap(state.RcsNozzleIntensity, liveIds);
        PruneMap(state.WheelSpinAngle, liveIds);
        PruneMap(state.WingControlDeflection, liveIds);
        PruneMap(state.GimbalCentreRad, liveIds);
        PruneMap(state.WheelCompression, liveIds);
        PruneMap(state.DeployableFraction, liveIds);
        PruneMap(state.CargoBayFraction, liveIds);
        state.CargoBayOpenIds.RemoveWhere(id => !liveIds.Contains(id));
        state.IsolatedBatteryIds.RemoveWhere(id => !liveIds.Contains(id));
        state.DisabledEngineIds.RemoveWhere(id => !liveIds.Contains(id));
        state.LitSolidIds.RemoveWhere(id => !liveIds.Contains(id));
        state.DisabledWheelIds.RemoveWhere(id => !liveIds.Contains(id));
        state.GeneratorOffIds.RemoveWhere(id => !liveIds.Contains(id));
        state.DisabledControlSurfaceIds.RemoveWhere(id => !liveIds.Contains(id));
        state.ActiveDrillIds.RemoveWhere(id => !liveIds.Contains(id));
        state.PistonOutIds.RemoveWhere(id => !liveIds.Contains(id));
        state.DiggingDrillIds.RemoveWhere(id => !liveIds.Contains(id));
        state.ElectricallyStarvedEngineIds.RemoveWhere(id => !liveIds.Contains(id));
        state.DeployedDeployableIds.RemoveWhere(id => !liveIds.Contains(id));
        state.CabinLightsOnIds.RemoveWhere(id => !liveIds.Contains(id));
        PruneMap(state.WeaponStartedAt, liveIds);
        // Shots are matched on their PartId field rather than on a key.
        state.WeaponShots.RemoveAll(shot => !liveIds.Contains(shot.PartId));
        // Drops anchors of dead parts, and also anchors of live parts that lack an
        // OwnerPartLocalPoint.
        PruneGrabberAnchors(state, liveIds.Contains);
        PruneMap(state.CrewByPart, liveIds);
        PruneMap(state.StoredRocksByPart, liveIds);
        PruneMap(state.InventoryByPart, liveIds);
        PruneMap(state.ControlClaimByPart, liveIds);
        PruneMap(state.BuilderByPart, liveIds);
        PruneMap(state.JointAngle, liveIds);
        PruneMap(state.JointAngularVelocity, liveIds);
        PruneMap(state.JointTargetAngle, liveIds);
        state.UnlockedJointIds.RemoveWhere(id => !liveIds.Contains(id));
        // Clears the active joint only when its part is gone; a null ActiveJointId is left alone.
        if (state.ActiveJointId is not null && !liveIds.Contains(state.ActiveJointId))
            state.ActiveJointId = null;
    }

    /// <summary>
    /// Removes one part's entries from every collection handled here. Ids that are absent are
    /// ignored, because Remove on a missing key or item does nothing.
    /// </summary>
    public static void RemovePart(VesselState state, string id)
    {
        state.FlightTerminationRequests?.Remove(id);
        state.BombImpactRequests?.Remove(id);
        state.TankFuelKg.Remove(id);
        state.BatteryChargeKwh.Remove(id);
        state.ParachuteState.Remove(id);
        state.ParachuteDeployedAt.Remove(id);
        state.ParachuteRigging.Remove(id);
        state.PartTemperatureK.Remove(id);
        state.RemovePartScorch(id);
        state.RcsNozzleIntensity.Remove(id);
        state.WheelSpinAngle.Remove(id);
        state.WingControlDeflection.Remove(id);
        state.GimbalCentreRad.Remove(id);
        state.WheelCompression.Remove(id);
        state.DeployableFraction.Remove(id);
        state.CargoBayFraction.Remove(id);
        state.CargoBayOpenIds.Remove(id);
        state.IsolatedBatteryIds.Remove(id);
        state.DisabledEngineIds.Remove(id);
        state.LitSolidIds.Remove(id);
        state.DisabledWheelIds.Remove(id);
        state.GeneratorOffIds.Remove(id);
        state.DisabledControlSurfaceIds.Remove(id);
        state.ActiveDrillIds.Remove(id);
        state.PistonOutIds.Remove(id);
        state.DiggingDrillIds.Remove(id);
        state.ElectricallyStarvedEngineIds.Remove(id);
        state.DeployedDeployableIds.Remove(id);
        state.CabinLightsOnIds.Remove(id);
        state.WeaponStartedAt.Remove(id);
        state.WeaponShots.RemoveAll(shot => shot.PartId == id);
        // The predicate keeps every other part. However, PruneGrabberAnchors also discards any
        // anchor without an OwnerPartLocalPoint, so removing part "a" also drops such an anchor on
        // part "b".
        PruneGrabberAnchors(state, partId => partId != id);
        state.CrewByPart.Remove(id);
        state.StoredRocksByPart.Remove(id);
        state.InventoryByPart.Remove(id);
        state.ControlClaimByPart.Remove(id);
        state.BuilderByPart.Remove(id);
        state.JointAngle.Remove(id);
        state.JointAngularVelocity.Remove(id);
        state.JointTargetAngle.Remove(id);
        state.UnlockedJointIds.Remove(id);
        if (state.ActiveJointId == id) state.ActiveJointId = null;
    }

    /// <summary>
    /// Moves one dictionary entry under a new key. A missing fromId leaves both maps unchanged.
    /// </summary>
    private static void MoveMap<T>(
        IDictionary<string, T> from,
        IDictionary<string, T> to,
        string fromId,
        string toId)
    {
        if (!from.TryGetValue(fromId, out var v))
            return;
        // Overwrites any value the target already holds under toId.
        to[toId] = v;
        from.Remove(fromId);
    }

    private static void MoveShots(
        List<WeaponShot> from,
        List<WeaponShot> to,
        string fromId,
        string toId)
    {
        // Walks backwards so that RemoveAt(i) only shifts elements already visited. As a result,
        // matching shots reach the target in the reverse of their source order.
        for (var i = from.Count - 1; i >= 0; i--)
        {
            if (from[i].PartId != fromId) continue;
            // The with expression produces a copy carrying toId, with every other shot field
            // unchanged.
            to.Add(from[i] with { PartId = toId });
            from.RemoveAt(i);
        }
    }

    private static void MoveSet<TSet>(TSet from, TSet to, string fromId, string toId)
        where TSet : ISet<string>
    {
        // Remove reports whether fromId was present, so one call both tests and deletes. toId is
        // added only when it was present.
        if (!from.Remove(fromId))
            return;
        to.Add(toId);
    }

    /// <summary>
    /// Reads from PartScorch but writes only through RemovePartScorch and SetPartScorch, just as
    /// Copy, Prune and RemovePart do.
    /// </summary>
    private static void MoveScorch(
        VesselState from,
        VesselState to,
        string fromId,
        string toId)
    {
        if (!from.PartScorch.TryGetValue(fromId, out var scorch))
            return;
        from.RemovePartScorch(fromId);
        to.SetPartScorch(toId, scorch);
    }

    /// <summary>
    /// Uses the same collect-then-remove pattern as PruneMap, but deletes through RemovePartScorch
    /// instead of the dictionary.
    /// </summary>
    private static void PruneScorch(VesselState state, HashSet<string> liveIds)
    {
        List<string>? stale = null;
        foreach (var id in state.PartScorch.Keys)
        {
            if (!liveIds.Contains(id))
                (stale ??= new List<string>()).Add(id);
        }

        if (stale is null) return;
        foreach (var id in stale)
            state.RemovePartScorch(id);
    }

    /// <summary>
    /// Copies one entry under the same id. A missing id leaves the target unchanged, and an
    /// existing target value is overwritten.
    /// </summary>
    private static void CopyMap<T>(IDictionary<string, T> from, IDictionary<string, T> to, string id)
    {
        if (from.TryGetValue(id, out var v))
            to[id] = v;
    }

    private static void PruneMap<T>(IDictionary<string, T> map, HashSet<string> liveIds)
    {
        // Stale keys are collected first because removing from the map while enumerating its Keys
        // would invalidate the enumerator. The list is allocated only when the first stale key
        // appears, so a map with no dead parts allocates nothing.
        List<string>? stale = null;
        foreach (var id in map.Keys)
        {
            if (!liveIds.Contains(id))
                (stale ??= new List<string>()).Add(id);
        }

        if (stale is null) return;
        foreach (var id in stale)
            map.Remove(id);
    }

    /// <summary>
    /// Removes each anchor whose part fails partSurvives or whose OwnerPartLocalPoint is null.
    /// </summary>
    private static void PruneGrabberAnchors(
        VesselState state,
        Func<string, bool> partSurvives)
    {
        List<string>? stale = null;
        foreach (var (id, anchor) in state.GrabberAnchors)
        {
            if (partSurvives(id) && anchor.OwnerPartLocalPoint is not null)
                continue;
            (stale ??= new List<string>()).Add(id);
        }

        if (stale is null) return;
        foreach (var id in stale)
        {
            state.GrabberAnchors.Remove(id);
            // Clearing the part's deployed flag along with its anchor keeps a grabber from staying
            // marked deployed without an anchor.
            state.DeployedDeployableIds.Remove(id);
        }
    }
}
