/*
 * Opens a replay of a mission that has already been won. It builds a fresh in-progress state that
 * keeps the completion count, completion time and bonus ids, but starts without satisfied
 * objectives, progress, anchor vessel or phase position.
 */
namespace GarleZa.Core.Missions;

/// <summary>
/// Pure policy for opening a dedicated replay attempt without changing the
/// mission's permanent completion totals.
/// </summary>
public static class MissionReplay
{
    /// <summary>
    /// Only missions that run in an isolated world can be replayed.
    /// </summary>
    public static bool Supports(MissionDef mission) => mission.WorldMode == MissionWorldMode.Isolated;

    public static MissionState Begin(MissionState completed)
    {
        if (!completed.HasEverCompleted)
            throw new ArgumentException("Only a completed mission can begin a replay.", nameof(completed));
        return new MissionState
        {
            MissionId = completed.MissionId,
            Status = MissionStatus.InProgress,
            CompletionCount = Math.Max(1, completed.CompletionCount),
            CompletedAtSimTime = completed.CompletedAtSimTime,
            CompletedBonusIds = completed.CompletedBonusIds,
        };
    }

    public static IReadOnlyDictionary<string, MissionState> Begin(
        IReadOnlyDictionary<string, MissionState> states,
        string missionId)
    {
        if (!states.TryGetValue(missionId, out var completed))
            throw new ArgumentException($"Mission '{missionId}' has not been completed.", nameof(missionId));
        // Builds a new dictionary, so the caller's map is left unchanged. A missing id throws
        // instead of starting a replay.
        return new Dictionary<string, MissionState>(states) { [missionId] = Begin(completed) };
    }
}
