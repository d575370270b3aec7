namespace GarleZa.Net;

/// <summary>
/// What became of asking the authority to run a named ship program.
/// </summary>
public readonly record struct ProgramActionSubmission(
    bool Accepted,
    bool Pending,
    string Refusal,
    ulong RequestId = 0);
