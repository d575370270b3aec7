namespace GarleZa.Core.Rocket.Blueprint;

/// <summary>
/// A blueprint after parts the catalogue no longer knows were removed or set back to their defaults, with what was done to it.
/// </summary>
public sealed record MissingPartRepair(GridBlueprint Blueprint, IReadOnlyList<string> Removed, IReadOnlyList<string> Defaulted)
{
    /// <summary>
    /// Set apart from the lists and 0 unless given; Changed reads the lists, not these counts.
    /// </summary>
    public int RemovedPartCount { get; init; }

    public int DefaultedPartCount { get; init; }

    /// <summary>Whether anything was removed or defaulted.</summary>
    public bool Changed => Removed.Count > 0 || Defaulted.Count > 0;
}
