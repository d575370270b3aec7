namespace GarleZa.Core.Career;

/// <summary>
///     The self-imposed limits of one program. There is no other authority over it; on is a
///     limit the program chose to accept, off is ordinary creative play. A mode sets these
///     defaults; the program may then choose its own rules independently.
/// </summary>
public sealed record ProgramRules(
    bool Research = false,
    bool Contracts = false,
    bool Funding = false,
    bool ResourceLimits = false,
    bool CommNetwork = false)
{
    /// <summary>Creative work: no science to spend, no money to earn or lose, whole world open.</summary>
    public static ProgramRules Sandbox { get; } = new();

    /// <summary>The career: research, contracts, funding and resource limits on; the comm network off.</summary>
    public static ProgramRules Career { get; } = new(
        Research: true, Contracts: true, Funding: true, ResourceLimits: true);
}
