namespace GarleZa.Net.Authority;

/// <summary>
/// Classification of an input received for a specific client and simulation tick.
/// </summary>
public enum InputAdmission
{
    /// <summary>Accepted for sim application before the target tick.</summary>
    Accepted,

    /// <summary>Accepted with a more recent value in the same coalescing class.</summary>
    Replaced,

    /// <summary>Identical allowed retransmission; the existing record was retained.</summary>
    Duplicate,

    /// <summary>Structurally invalid for a full authoritative packet.</summary>
    Invalid,

    /// <summary>Older than the input horizon and therefore not safely applicable.</summary>
    TooOld,

    /// <summary>Further ahead than the buffer permits.</summary>
    TooFarAhead,

    /// <summary>Sequence is behind this client's newest admitted sequence.</summary>
    StaleSequence,

    /// <summary>Same sequence whose authoritative content conflicts with the stored value.</summary>
    ConflictingSequence,

    /// <summary>Simulation ticks do not advance with sequence for the client.</summary>
    InvalidOrder,

    /// <summary>All client slots are occupied; this input was not recorded.</summary>
    Full,

    /// <summary>Throttle is finite but outside the unit interval; distinct from an absent throttle.</summary>
    ConflictingThrottle
}

/// <summary>
/// Outcome of a complete command packet from the client to the host.
/// </summary>
public enum CommandAdmission
{
    /// <summary>The first packet for this command id and signed payload.</summary>
    Recorded,

    /// <summary>Exact retransmission of the recorded payload.</summary>
    Duplicate,

    /// <summary>The id was reused for different signed variables.</summary>
    Conflict,

    /// <summary>A planned stage list arrived out of its reliable order.</summary>
    Gap,

    /// <summary>The packet is for an earlier confirmed regime.</summary>
    Retired,

    /// <summary>The bounded client command log has no free slot.</summary>
    Full,

    /// <summary>The packet names another player or is otherwise malformed.</summary>
    Invalid,

    /// <summary>Every admitted command id has already been consumed.</summary>
    Exhausted
}

/// <summary>
/// Admission state of a command in the client's record.
/// </summary>
public enum CommandState : byte
{
    /// <summary>
    /// Byte-backed, with None as 0, so a zero-filled record holds no command. Inserting a member
    /// shifts every later value.
    /// </summary>
    None,
    Pending,
    Executing,
    Applied,
    Rejected,
    Expired
}

/// <summary>
/// No explicit values, so Idle is 0 and the default. Reordering members renumbers them.
/// </summary>
internal enum EncounterDomainStatus
{
    Idle,
    Advanced,
    EnvironmentPending,
    NeedsBodyBaseline,
    NeedsTerrainBaseline,
    TerrainBudgetExceeded,
    RevisionConflict,
    SourceConflict,
    BudgetExhausted,
    Faulted
}
