using System.Collections.Generic;
using GarleZa.Core.Sim;

namespace GarleZa.Core.Scripting;

/// <summary>
/// Automation that flies one vessel. Ticking it writes that vessel's flight state; naming it is how
/// the controller excludes it when picking what to fly.
/// </summary>
public interface IPilotFlightAutomation : IFlightAutomation
{
    string VesselId { get; }
    void BindVessel(string vesselId);
    void BindInput(ControlInput input);
    void Tick(WorldState world, Simulator simulator, FlightGuidanceContext context);

    /// <summary>
    /// By default part ids stay as they are; an implementation that stores part ids overrides this
    /// so they follow a remapped craft.
    /// </summary>
    public void RemapPartIds(IReadOnlyDictionary<string, string> idMap)
    {
    }
}
