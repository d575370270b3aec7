namespace GarleZa.Core.Hud;

/// <summary>How A is closing on the port this leg is flying to. One option's Confirm is the safety root: a
/// mistake there is irreversible and easily mistimed, so its messages outrank the generic SAS overspeed line
/// and gate it.</summary>
public enum DockingCue : byte
{
    /// <summary>No cue. No messages, and no change to plain rendezvous behaviour.</summary>
    None = 0,

    /// <summary>Aligned, slow, and close enough for Confirm.</summary>
    Nominal = 1,

    /// <summary>The capture speed bands. Advisory; Confirm is not yet the safe action.</summary>
    Caution = 2,

    /// <summary>Do not confirm: too fast, misaligned, tilted, or mid-flip. Takes precedence over generic
    /// SAS overspeed, since SAS turns regardless of what this leg is doing with its margin.</summary>
    Warning = 3,
}
