/*
 * Tracks which switchable power parts are off by keeping their instance ids in the vessel's
 * GeneratorOffIds set; absence means on, so parts start on.
 */
namespace GarleZa.Core.Sim;

public static class GeneratorSwitch
{
    /// <summary>True for a power source the player may switch off.</summary>
    public static bool IsSwitchable(Rocket.Parts.PartDef def) =>
        def.FuelCell is { Kw: > 0 } ||
        def.Radioisotope is { Switchable: true, Kw: > 0 } ||
        CommandSwitch.IsSwitchable(def);

    public static bool IsOn(VesselState state, string partInstanceId) =>
        !state.GeneratorOffIds.Contains(partInstanceId);

    /// <summary>
    /// Returns false and changes nothing when the part is not in the blueprint, not in the catalog,
    /// or not switchable.
    /// </summary>
    public static bool Toggle(Vessel vessel, string partInstanceId)
    {
        if (vessel.Blueprint?.ByInstanceId(partInstanceId) is not { } gridPart)
            return false;
        if (Rocket.Parts.PartCatalog.Resolve(gridPart) is not { } def || !IsSwitchable(def))
            return false;
        var off = vessel.State.GeneratorOffIds;
        // If removing the id fails, the part was on, so it is added instead.
        if (!off.Remove(partInstanceId)) off.Add(partInstanceId);
        return true;
    }

    public static bool Set(Vessel vessel, string partInstanceId, bool on)
    {
        if (vessel.Blueprint?.ByInstanceId(partInstanceId) is not { } gridPart)
            return false;
        if (Rocket.Parts.PartCatalog.Resolve(gridPart) is not { } def || !IsSwitchable(def))
            return false;
        VersionedSet<string> off = vessel.State.GeneratorOffIds;
        return on ? off.Remove(partInstanceId) : off.Add(partInstanceId);
    }
}
