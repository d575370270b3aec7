using System.Collections.Frozen;

namespace GarleZa.Core.Missions;

/// <summary>
/// The immutable record of how a player has progressed through one mission.
/// <see cref="Status"/> is <see cref="MissionStatus.InProgress"/> until the
/// win is achieved, then <see cref="MissionStatus.Completed"/>.
/// </summary>
public sealed class MissionState
{
    /// <summary>
    /// One empty map is shared as the default progress by every state built without its own.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, double> EmptyProgress =
        new Dictionary<string, double>();

    /// <summary>
    /// Copied unchanged by With and by MissionReplay.Begin. A state never changes mission.
    /// </summary>
    public required string MissionId { get; init; }

    public MissionStatus Status { get; init; }

    /// <summary>Objective ids this player has already seen satisfied.</summary>
    public IReadOnlySet<string> SatisfiedObjectiveIds { get; init; } = FrozenSet<string>.Empty;

    /// <summary>Sim time the mission was won, if it has ever been.</summary>
    public double? CompletedAtSimTime { get; init; }

    /// <summary>Each win adds one so UI can distinguish a replay still in flight.</summary>
    public int CompletionCount { get; init; }

    /// <summary>Progress values kept per objective id.</summary>
    public IReadOnlyDictionary<string, double> ObjectiveProgress { get; init; } = EmptyProgress;

    /// <summary>The vessel a scripted objective must judge, if any.</summary>
    public string? AnchorVesselId { get; init; }

    /// <summary>
    /// Can be out of range for the mission. MissionSurfaceTarget.Current clamps it into the phase
    /// list before use.
    /// </summary>
    public int CurrentPhaseIndex { get; init; }

    public IReadOnlySet<string> CompletedPhaseIds { get; init; } = FrozenSet<string>.Empty;

    public IReadOnlySet<string> CompletedBonusIds { get; init; } = FrozenSet<string>.Empty;

    public bool IsCompleted => Status == MissionStatus.Completed;

    /// <summary>
    /// Stays true during a replay, because Begin keeps CompletionCount at 1 or more while Status
    /// returns to InProgress.
    /// </summary>
    public bool HasEverCompleted => IsCompleted || CompletionCount > 0;

    public bool IsInProgress => Status == MissionStatus.InProgress;

    public bool IsFailed => Status == MissionStatus.Failed;

    /// <summary>
    /// Distinguishes a replay from a first attempt. Both have Status InProgress, but only a replay
    /// carries a previous win.
    /// </summary>
    public bool IsReplayInProgress => Status == MissionStatus.InProgress && CompletionCount > 0;

    /// <summary>
    /// Returns a copy with the given fields replaced, leaving the rest
    /// untouched.
    /// </summary>
    public MissionState With(
        MissionStatus? status = null,
        IReadOnlySet<string>? satisfiedObjectiveIds = null,
        double? completedAtSimTime = null,
        int? completionCount = null,
        IReadOnlyDictionary<string, double>? objectiveProgress = null,
        string? anchorVesselId = null,
        int? currentPhaseIndex = null,
        IReadOnlySet<string>? completedPhaseIds = null,
        IReadOnlySet<string>? completedBonusIds = null)
        => new()
        {
            MissionId = MissionId,
            Status = status ?? Status,
            SatisfiedObjectiveIds = satisfiedObjectiveIds ?? SatisfiedObjectiveIds,
            CompletedAtSimTime = completedAtSimTime ?? CompletedAtSimTime,
            CompletionCount = completionCount ?? CompletionCount,
            ObjectiveProgress = objectiveProgress ?? ObjectiveProgress,
            AnchorVesselId = anchorVesselId ?? AnchorVesselId,
            CurrentPhaseIndex = currentPhaseIndex ?? CurrentPhaseIndex,
            CompletedPhaseIds = completedPhaseIds ?? CompletedPhaseIds,
            CompletedBonusIds = completedBonusIds ?? CompletedBonusIds,
        };
}
