using System.Collections.Generic;
using GarleZa.Core.Sim;

namespace GarleZa.Core.Scripting;

/// <summary>
/// Anything driven by the simulation clock while bound to a vessel: pilot automation today, future
/// long-running attitude holds and guidance tasks tomorrow.
/// </summary>
public interface IFlightAutomation
{
    string Name { get; }
    bool Completed { get; }
    bool LocksPlayerControl { get; }

    /// <summary>
    /// HoldsRealTime, WantedWarpIndex, ReadsTemperatures and CommandsCraft report on the most
    /// recent call. An implementation that keeps the default ReadsTemperatures always asks, and so
    /// always wakes asleep parts.
    /// </summary>
    void Tick(WorldState world, Simulator simulator);

    /// <summary>True while the last Tick pinned warp at real time.</summary>
    bool HoldsRealTime => false;

    /// <summary>The warp tier the last Tick asked for; null when quiet.</summary>
    int? WantedWarpIndex => null;

    /// <summary>True while the last Tick asked to see structure
    /// temperatures. Reading them wakes every asleep part, so a program
    /// only asks while a wait rule could act on the answer.</summary>
    bool ReadsTemperatures => true;

    /// <summary>True while the last Tick decided on controls. A finished
    /// program leaves thrust, steering and mode to the player.</summary>
    bool CommandsCraft => !Completed;

    /// <summary>
    /// The default hooks do nothing; the recycling Snapshot overload by default ignores the storage
    /// it is handed and returns a fresh copy.
    /// </summary>
    void ObserveEvents(WorldState world)
    {
    }

    /// <summary>Edge facts the player-control seam observed this tick.</summary>
    void ObservePlayerControls(PlayerControlEdges edges)
    {
    }

    void ReceivePlayerSignal(string name, double value)
    {
    }

    /// <summary>
    /// By default no parameter can be adjusted, so every request reports false.
    /// </summary>
    bool AdjustParameter(string name, double value) => false;

    /// <summary>Late-buffer rollover: shift stored absolute clock instants.</summary>
    void ShiftTimeline(double delta)
    {
    }

    /// <summary>
    /// Book resource consumption through the engines of this frame's craft.
    /// A pure function of the recorded run, so rewind and replay add up to
    /// the same spend. Programs that burn nothing ignore it.
    /// </summary>
    void AdvanceResources(WorldState world, double dt,
        FuelTransfer pilotTransfer = null)
    {
    }

    /// <summary>Snapshot into storage the caller recycles; a null gives a fresh one.</summary>
    IFlightAutomation Snapshot(IFlightAutomation recycled) => Snapshot();

    /// <summary>Independent copy of the run for rewind, handoff or catalog storage.</summary>
    IFlightAutomation Snapshot();

    /// <summary>Visible progress, sized to this frame.</summary>
    IReadOnlyList<FlightScriptProgressItem> ProgressItems(WorldState world);
}
