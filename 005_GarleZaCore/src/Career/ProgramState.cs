using System;

namespace GarleZa.Core.Career;

/// <summary>
///     One program's state: its rules, its reserves, its contracts and milestones. Each
///     resource lives once, in <see cref="Economy" />.
/// </summary>
public sealed class ProgramState
{
    public ProgramState(ProgramRules rules, ProgramEconomy? economy = null, ProgramContractsState? contracts = null,
        ProgramMilestonesState? milestones = null, string? launchCheckpointId = null)
    {
        Rules = rules;
        // Missing parts start empty, so a zero economy matches an unfunded program from
        // ProgramSetup.
        Economy = economy ?? new ProgramEconomy(0, 0, 0);
        Contracts = contracts ?? new ProgramContractsState(null, 1, null);
        Milestones = milestones ?? new ProgramMilestonesState(null);
        // Going through the setter means a constructed or snapshotted state rejects a malformed
        // checkpoint identity the same way.
        SetLaunchCheckpoint(launchCheckpointId);
    }

    /// <summary>The rules this program chose for itself. <see cref="ProgramSetup.Create" /> gives a mode's defaults; the program may change them without it.</summary>
    public ProgramRules Rules { get; private set; }

    /// <summary>Every material and consumable the program owns.</summary>
    public ProgramEconomy Economy { get; }

    /// <summary>The accepted work of the program.</summary>
    public ProgramContractsState Contracts { get; }

    /// <summary>The milestones the program has achieved.</summary>
    public ProgramMilestonesState Milestones { get; }

    /// <summary>
    ///     The launch checkpoint now responsible for the parked stock, or null if there is none.
    /// </summary>
    public string? LaunchCheckpointId { get; private set; }

    /// <summary>
    /// Rules is an immutable record, so this replaces it and leaves shared defaults such as Career
    /// untouched.
    /// </summary>
    public void SetCommNetwork(bool on) => Rules = Rules with { CommNetwork = on };

    /// <summary>
    ///     Mark which launch checkpoint currently owns the parked stock, or clear that
    ///     attribution with null.
    /// </summary>
    public void SetLaunchCheckpoint(string? id)
    {
        // Null clears the attribution; any other value must be 32 hex digits with no hyphens ("N"
        // format), or nothing changes.
        if (id is not null && !System.Guid.TryParseExact(id, "N", out _))
            throw new System.ArgumentException("Invalid launch checkpoint identity.", nameof(id));
        LaunchCheckpointId = id;
    }

    /// <summary>
    ///     An independent copy of the economy, contracts and milestones, with the same rules
    ///     and launch checkpoint.
    /// </summary>
    public ProgramState Snapshot() => new(
        Rules,
        Economy.Snapshot(),
        Contracts.Snapshot(),
        Milestones.Snapshot(),
        LaunchCheckpointId);
}
