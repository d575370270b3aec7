/*
 * Mirrors a live VesselState into a separate presentation VesselState, one field at a time. The
 * target's own sets, lists, dictionaries and astronaut object are refilled in place and never
 * swapped for the source's instances. Scalars are assigned directly. Sets and item lists are
 * cleared and refilled only when their contents differ. Dictionaries go through one of the
 * CopyMap, CopyStructMap or CopyLists helpers. Those helpers share a caller-supplied CopyScratch,
 * so one scratch must not serve two copies running at the same time.
 */
using GarleZa.Core.Rocket.Parts;
using GarleZa.Core.Sim;

namespace GarleZa.Net;

/// <summary>Field-for-field shared-game presentation copy. The host copy
/// must not retain references to simulation-owned containers.</summary>
internal static class VesselStatePresentationCopy
{
    /// <summary>
    /// Target and source must be distinct objects: if they were the same, each Clear would empty
    /// the collection before UnionWith or AddRange read it back. The scratch is only working space,
    /// and its contents on entry don't matter.
    /// </summary>
    internal static void CopyInto(VesselState source, VesselState target, CopyScratch scratch)
    {
        // Each set follows the same pattern. SetEquals ignores order and duplicates, so a target
        // already holding the same ids is left untouched. Otherwise it is emptied and refilled
        // from the source, and the target keeps its own HashSet instance.
        if (!target.ActiveDrillIds.SetEquals(source.ActiveDrillIds))
        {
            target.ActiveDrillIds.Clear();
            target.ActiveDrillIds.UnionWith(source.ActiveDrillIds);
        }
        target.ActiveJointId = source.ActiveJointId;
        // A null source astronaut clears the target's. Otherwise the target's existing astronaut
        // object is reused, or a new one is made when it has none. Its fields are then copied one
        // by one, so the target never refers to the source's astronaut object.
        if (source.Astronaut is null) target.Astronaut = null;
        else
        {
            var a = target.Astronaut ??= new AstronautRuntimeState();
            a.AirReverseHoldSeconds = source.Astronaut.AirReverseHoldSeconds;
            a.CrewMemberId = source.Astronaut.CrewMemberId;
            a.GroundedThisTick = source.Astronaut.GroundedThisTick;
            a.HeldRock = source.Astronaut.HeldRock;
            a.IsDead = source.Astronaut.IsDead;
            a.JetpackDutyThisTick = source.Astronaut.JetpackDutyThisTick;
            a.OxygenSeconds = source.Astronaut.OxygenSeconds;
            a.WalkFacing = source.Astronaut.WalkFacing;
            a.WalkPhaseM = source.Astronaut.WalkPhaseM;
            a.SidearmDrawn = source.Astronaut.SidearmDrawn;
            a.Clipped = source.Astronaut.Clipped;
            a.LadderVesselId = source.Astronaut.LadderVesselId;
            a.LadderPartId = source.Astronaut.LadderPartId;
        }
        target.AtmosphericEntryHeatingActive = source.AtmosphericEntryHeatingActive;
        // Ordinary dictionaries and VersionedDictionary fields both resolve to a CopyMap overload
        // by the declared field type. Each one only writes entries that are new or whose value
        // changed.
        CopyMap(source.BatteryChargeKwh, target.BatteryChargeKwh, scratch);
        target.BatteryIsolationVersion = source.BatteryIsolationVersion;
        if (!target.CabinLightsOnIds.SetEquals(source.CabinLightsOnIds))
        {
            target.CabinLightsOnIds.Clear();
            target.CabinLightsOnIds.UnionWith(source.CabinLightsOnIds);
        }
        CopyMap(source.CargoBayFraction, target.CargoBayFraction, scratch);
        if (!target.CargoBayOpenIds.SetEquals(source.CargoBayOpenIds))
        {
            target.CargoBayOpenIds.Clear();
            target.CargoBayOpenIds.UnionWith(source.CargoBayOpenIds);
        }
        target.ChargeKwh = source.ChargeKwh;
        target.ContactCorrectionUsedMetres = source.ContactCorrectionUsedMetres;
        // Map values that go through CopyStructMap are assigned on every call without an equality
        // check.
        CopyStructMap(source.ControlClaimByPart, target.ControlClaimByPart, scratch);
        CopyMap(source.CrewByPart, target.CrewByPart, scratch);
        target.CrewHealth = source.CrewHealth;
        CopyMap(source.DeployableFraction, target.DeployableFraction, scratch);
        if (!target.DeployedDeployableIds.SetEquals(source.DeployedDeployableIds))
        {
            target.DeployedDeployableIds.Clear();
            target.DeployedDeployableIds.UnionWith(source.DeployedDeployableIds);
        }
        if (!target.DiggingDrillIds.SetEquals(source.DiggingDrillIds))
        {
            target.DiggingDrillIds.Clear();
            target.DiggingDrillIds.UnionWith(source.DiggingDrillIds);
        }
        if (!target.DisabledEngineIds.SetEquals(source.DisabledEngineIds))
        {
            target.DisabledEngineIds.Clear();
            target.DisabledEngineIds.UnionWith(source.DisabledEngineIds);
        }
        if (!target.DisabledWheelIds.SetEquals(source.DisabledWheelIds))
        {
            target.DisabledWheelIds.Clear();
            target.DisabledWheelIds.UnionWith(source.DisabledWheelIds);
        }
        CopyMap(source.ElectricNetKwByGroup, target.ElectricNetKwByGroup, scratch);
        if (!target.ElectricallyStarvedEngineIds.SetEquals(source.ElectricallyStarvedEngineIds))
        {
            target.ElectricallyStarvedEngineIds.Clear();
            target.ElectricallyStarvedEngineIds.UnionWith(source.ElectricallyStarvedEngineIds);
        }
        target.EngineOn = source.EngineOn;
        target.GimbalAngle = source.GimbalAngle;
        CopyMap(source.GrabberAnchors, target.GrabberAnchors, scratch);
        if (!target.IsolatedBatteryIds.SetEquals(source.IsolatedBatteryIds))
        {
            target.IsolatedBatteryIds.Clear();
            target.IsolatedBatteryIds.UnionWith(source.IsolatedBatteryIds);
        }
        CopyMap(source.JointAngle, target.JointAngle, scratch);
        CopyMap(source.JointAngularVelocity, target.JointAngularVelocity, scratch);
        CopyMap(source.JointTargetAngle, target.JointTargetAngle, scratch);
        target.LastElectricNetKw = source.LastElectricNetKw;
        target.LastRopeTensionNewtons = source.LastRopeTensionNewtons;
        target.LiftGraceImpactMps = source.LiftGraceImpactMps;
        target.LiftGraceSeconds = source.LiftGraceSeconds;
        if (!target.LitSolidIds.SetEquals(source.LitSolidIds))
        {
            target.LitSolidIds.Clear();
            target.LitSolidIds.UnionWith(source.LitSolidIds);
        }
        // SameItems compares by order, so the same nodes in a different order still count as a
        // change and trigger a full clear and re-add.
        if (!SameItems(source.ManeuverNodes, target.ManeuverNodes))
        {
            target.ManeuverNodes.Clear();
            target.ManeuverNodes.AddRange(source.ManeuverNodes);
        }
        target.MaxChargeKwh = source.MaxChargeKwh;
        target.OverheatScannedSettled = source.OverheatScannedSettled;
        CopyMap(source.ParachuteDeployedAt, target.ParachuteDeployedAt, scratch);
        CopyStructMap(source.ParachuteRigging, target.ParachuteRigging, scratch);
        CopyMap(source.ParachuteState, target.ParachuteState, scratch);
        CopyMap(source.PartTemperatureK, target.PartTemperatureK, scratch);
        if (!target.PistonOutIds.SetEquals(source.PistonOutIds))
        {
            target.PistonOutIds.Clear();
            target.PistonOutIds.UnionWith(source.PistonOutIds);
        }
        target.RcsEnabled = source.RcsEnabled;
        // The values here are lists, so this map goes through CopyLists. That keeps per-key List
        // instances owned by the target instead of pointing at the source's lists.
        CopyLists(source.RcsNozzleIntensity, target.RcsNozzleIntensity, scratch);
        target.ReactionWheelTorqueUsedNm = source.ReactionWheelTorqueUsedNm;
        target.SasAngleOffset = source.SasAngleOffset;
        target.SasCalibration = source.SasCalibration;
        target.SasAscentAltitudeMetres = source.SasAscentAltitudeMetres;
        target.SasEnabled = source.SasEnabled;
        target.SasMode = source.SasMode;
        target.SasRcsDeadbandActive = source.SasRcsDeadbandActive;
        target.SasReferenceAngle = source.SasReferenceAngle;
        target.SasTargetAngle = source.SasTargetAngle;
        target.SasTargetValid = source.SasTargetValid;
        target.ServoJointDrawKw = source.ServoJointDrawKw;
        target.ServoJointId = source.ServoJointId;
        CopyMap(source.StoredRocksByPart, target.StoredRocksByPart, scratch);
        CopyMap(source.TankFuelKg, target.TankFuelKg, scratch);
        target.ThermalSettledFluxWPerM2 = source.ThermalSettledFluxWPerM2;
        target.Throttle = source.Throttle;
        if (!target.UnlockedJointIds.SetEquals(source.UnlockedJointIds))
        {
            target.UnlockedJointIds.Clear();
            target.UnlockedJointIds.UnionWith(source.UnlockedJointIds);
        }
        if (!SameItems(source.WeaponShots, target.WeaponShots))
        {
            target.WeaponShots.Clear();
            target.WeaponShots.AddRange(source.WeaponShots);
        }
        CopyMap(source.WeaponStartedAt, target.WeaponStartedAt, scratch);
        CopyMap(source.WheelCompression, target.WheelCompression, scratch);
        target.WheelDriveActive = source.WheelDriveActive;
        target.WheelDriveInput = source.WheelDriveInput;
        target.WheelDriveTorqueUsedNm = source.WheelDriveTorqueUsedNm;
        target.WheelDriving = source.WheelDriving;
        CopyMap(source.WheelSpinAngle, target.WheelSpinAngle, scratch);
        CopyMap(source.WingControlDeflection, target.WingControlDeflection, scratch);
        if (!target.DisabledControlSurfaceIds.SetEquals(source.DisabledControlSurfaceIds))
        {
            target.DisabledControlSurfaceIds.Clear();
            target.DisabledControlSurfaceIds.UnionWith(source.DisabledControlSurfaceIds);
        }
        CopyMap(source.GimbalCentreRad, target.GimbalCentreRad, scratch);
        CopyMap(source.InventoryByPart, target.InventoryByPart, scratch);
        CopyStructMap(source.BuilderByPart, target.BuilderByPart, scratch);
        if (!target.GeneratorOffIds.SetEquals(source.GeneratorOffIds))
        {
            target.GeneratorOffIds.Clear();
            target.GeneratorOffIds.UnionWith(source.GeneratorOffIds);
        }
        target.LastFuelCellKw = source.LastFuelCellKw;
    }

    /// <summary>
    /// Brings the target to the same key set and values as the source. For example, target {a:1,
    /// b:2} and source {a:1, c:3} give: b removed, a left unwritten because 1 equals 1, c added.
    /// </summary>
    private static void CopyMap<TValue>(Dictionary<string, TValue> source,
        Dictionary<string, TValue> target, CopyScratch scratch)
    {
        // Stale keys are gathered into the scratch list first and removed afterwards, so the
        // target is not modified while its Keys are being enumerated. The scratch is cleared first
        // because it still holds the previous call's keys.
        scratch.StaleKeys.Clear();
        foreach (string key in target.Keys)
            if (!source.ContainsKey(key)) scratch.StaleKeys.Add(key);
        for (int i = 0; i < scratch.StaleKeys.Count; i++)
            target.Remove(scratch.StaleKeys[i]);
        // The indexer runs only for missing keys or values that differ under the default equality
        // comparer. For reference types without their own Equals, that means reference identity.
        foreach (var (key, value) in source)
            if (!target.TryGetValue(key, out TValue? current) || !EqualityComparer<TValue>.Default.Equals(current, value))
                target[key] = value;
    }

    /// <summary>
    /// Uses the same remove-then-write steps as the Dictionary overload, applied to the
    /// VersionedDictionary type.
    /// </summary>
    private static void CopyMap<TValue>(VersionedDictionary<string, TValue> source,
        VersionedDictionary<string, TValue> target, CopyScratch scratch)
    {
        scratch.StaleKeys.Clear();
        foreach (string key in target.Keys)
            if (!source.ContainsKey(key)) scratch.StaleKeys.Add(key);
        for (int i = 0; i < scratch.StaleKeys.Count; i++)
            target.Remove(scratch.StaleKeys[i]);
        foreach (var (key, value) in source)
            if (!target.TryGetValue(key, out TValue? current) || !EqualityComparer<TValue>.Default.Equals(current, value))
                target[key] = value;
    }

    /// <summary>
    /// Unlike CopyMap, every source entry is written back even when the target already holds an
    /// equal value. Only the stale-key removal is shared.
    /// </summary>
    private static void CopyStructMap<TValue>(Dictionary<string, TValue> source,
        Dictionary<string, TValue> target, CopyScratch scratch)
    {
        scratch.StaleKeys.Clear();
        foreach (string key in target.Keys)
            if (!source.ContainsKey(key)) scratch.StaleKeys.Add(key);
        for (int i = 0; i < scratch.StaleKeys.Count; i++)
            target.Remove(scratch.StaleKeys[i]);
        foreach (var (key, value) in source)
            target[key] = value;
    }

    /// <summary>
    /// For each key, the target gets or keeps its own List&lt;double&gt;, whose contents are
    /// replaced only when they differ element by element from the source list.
    /// </summary>
    private static void CopyLists(Dictionary<string, List<double>> source,
        Dictionary<string, List<double>> target, CopyScratch scratch)
    {
        scratch.StaleKeys.Clear();
        foreach (string key in target.Keys)
            if (!source.ContainsKey(key)) scratch.StaleKeys.Add(key);
        for (int i = 0; i < scratch.StaleKeys.Count; i++)
            target.Remove(scratch.StaleKeys[i]);
        foreach (var (key, value) in source)
        {
            // A missing key gets a fresh list sized to the source's count. It starts empty, so the
            // SameItems check below fails and fills it, unless the source list is also empty.
            if (!target.TryGetValue(key, out List<double>? current)) target[key] = current = new List<double>(value.Count);
            if (!SameItems(value, current))
            {
                current.Clear();
                current.AddRange(value);
            }
        }
    }

    /// <summary>
    /// Equal only when both lists have the same length and equal items at every index. For example,
    /// [1, 2] vs [2, 1] is false, and two empty lists are true.
    /// </summary>
    private static bool SameItems<T>(List<T> a, List<T> b)
    {
        if (a.Count != b.Count) return false;
        for (int i = 0; i < a.Count; i++)
            if (!EqualityComparer<T>.Default.Equals(a[i], b[i])) return false;
        return true;
    }

    /// <summary>Reused scratch for stale-key removal in the copy path.</summary>
    internal sealed class CopyScratch
    {
        /// <summary>
        /// Only the map helpers use this list. Each call clears it before use, so it can be reused
        /// across calls without being emptied by the caller.
        /// </summary>
        internal readonly List<string> StaleKeys = new();
    }
}
