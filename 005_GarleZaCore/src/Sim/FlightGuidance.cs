namespace GarleZa.Core.Sim;

/// <summary>
/// What one automatic control tick may read and decide with: the vessel it is
/// flying, its current input, its navigation and the time warp. No camera
/// dependence.
/// </summary>
/// <param name="OwnsWarp">Whether this guidance drives the flight's time warp.</param>
public readonly record struct FlightGuidanceContext(
    Vessel Vessel, ControlInput Input, PilotNavigationState Navigation,
    TimeWarp TimeWarp,
    bool OwnsWarp,
    Action<string>? GuidanceLog = null,
    GarleZa.Core.Scripting.GuidanceTask? WarpAsker = null);

/// <summary>
/// Base of automatic flight guidance: a brain ticked by the simulator that
/// reports when it is done, can be snapshotted for lookahead, and may report
/// setup progress for the flight dashboard.
/// </summary>
public abstract class FlightGuidance
{
    /// <summary>
    /// Whether no further progress will ever be possible.
    /// </summary>
    public abstract bool Completed { get; }

    /// <summary>
    /// Advances this brain one control tick against the world it is given. Preview simulators tick
    /// Snapshot clones here, so a brain's state must live in fields that Snapshot copies, or
    /// previews drift from the live flight.
    /// </summary>
    public abstract void Tick(WorldState world, Simulator simulator);

    /// <summary>
    /// An independent clone for LOOKAHEAD consumers (bd fkh0): preview
    /// simulators advance the returned CLONE and never the live brains — one
    /// source of truth for guidance semantics instead of copied tick logic
    /// drifting out of sync.
    /// </summary>
    public abstract FlightGuidance Snapshot();

    /// <summary>
    /// Setup progress for the flight dashboard (bd alpha-p15y.17): items a
    /// brain is still awaiting. DEFAULT: empty — a brain with nothing to
    /// await reports nothing.
    /// </summary>
    public virtual IReadOnlyList<FlightScriptProgressItem> ProgressItems(WorldState world)
        => Array.Empty<FlightScriptProgressItem>();
}

/// <summary>
/// A displayable guidance progress row for the flight dashboard.
/// </summary>
public readonly record struct FlightScriptProgressItem(
    string Label, string Detail, FlightScriptProgressState State);
