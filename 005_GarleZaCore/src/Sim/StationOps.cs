using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.Core.Sim;

/// <summary>
/// Whole-craft switches for a station (a craft of docked modules): every solar panel open or shut,
/// every engine on or off, every cabin light on or off, and the counts the station panel shows.
/// </summary>
public static class StationOps
{
    /// <summary>What the station panel shows.</summary>
    public readonly record struct Summary(int PartCount, int DockBondCount, int SolarPanelsOpen, int SolarPanelCount,
        int EnginesEnabled, int EngineCount, int LightsOn, int LightCount);

    /// <summary>A craft built of docked modules counts as a station.</summary>
    public static bool IsStation(Vessel? vessel) => vessel?.Blueprint is { DockBonds.Count: > 0 };

    public static bool IsLightsCommand(StationCommand command)
        => command is StationCommand.EnableAllLights or StationCommand.DisableAllLights;

    public static Summary Summarize(Vessel vessel)
    {
        var bp = vessel.Blueprint;
        if (bp is null) return default;
        var state = vessel.State;
        int solarOpen = 0, solar = 0, enginesOn = 0, engines = 0, lightsOn = 0, lights = 0;
        foreach (GridPart part in bp.Parts)
        {
            if (PartCatalog.Resolve(part) is not { } def) continue;
            string id = part.InstanceId;
            if (IsSolarPanel(def)) { solar++; if (state.DeployedDeployableIds.Contains(id)) solarOpen++; }
            if (def.Category == PartCategory.Propulsion) { engines++; if (!state.DisabledEngineIds.Contains(id)) enginesOn++; }
            if (def.TextureLitRef != null) { lights++; if (state.CabinLightsOnIds.Contains(id)) lightsOn++; }
        }
        return new Summary(bp.Parts.Count, bp.DockBonds.Count, solarOpen, solar, enginesOn, engines, lightsOn, lights);
    }

    /// <summary>Applies the command to every part it concerns; returns how many parts changed.</summary>
    public static int Apply(Vessel vessel, StationCommand command)
    {
        var bp = vessel.Blueprint;
        if (bp is null) return 0;
        var state = vessel.State;
        int changed = 0;
        foreach (GridPart part in bp.Parts)
        {
            if (PartCatalog.Resolve(part) is not { } def) continue;
            string id = part.InstanceId;
            switch (command)
            {
                case StationCommand.OpenAllSolarPanels when IsSolarPanel(def) && PilotCommandResolver.CanToggleDeployable(vessel, id):
                    if (state.DeployedDeployableIds.Add(id)) changed++;
                    break;
                case StationCommand.CloseAllSolarPanels when IsSolarPanel(def) && PilotCommandResolver.CanToggleDeployable(vessel, id):
                    if (state.DeployedDeployableIds.Remove(id)) changed++;
                    break;
                case StationCommand.EnableAllEngines when def.Category == PartCategory.Propulsion:
                    if (state.DisabledEngineIds.Remove(id)) changed++;
                    break;
                case StationCommand.DisableAllEngines when def.Category == PartCategory.Propulsion:
                    // The fuel rules may refuse to cut an engine, as for a single toggle.
                    if (!state.DisabledEngineIds.Contains(id) && !VesselFuel.RefusesPartDisable(vessel, id, def)
                        && state.DisabledEngineIds.Add(id)) changed++;
                    break;
                case StationCommand.EnableAllLights when def.TextureLitRef != null:
                    if (state.CabinLightsOnIds.Add(id)) changed++;
                    break;
                case StationCommand.DisableAllLights when def.TextureLitRef != null:
                    if (state.CabinLightsOnIds.Remove(id)) changed++;
                    break;
            }
        }
        return changed;
    }

    private static bool IsSolarPanel(PartDef def) => def.Solar != null && def.Deploy != null;
}
