using GarleZa.Core.Maths;

namespace GarleZa.Core.Orbit;

/// <summary>
/// The observable publication of a transfer-plan worker.
///
/// The solution identifies the target; the request evaluation time identifies the guidance
/// epoch for which that target was solved. Keeping these values together lets
/// consumers reject a coast solution that finished before the latest engagement
/// became visible to the worker.
/// </summary>
internal readonly record struct TransferPlanPublication(
    TransferSolution? Solution,
    double? RequestEvalTime,
    bool RequestEnginesActive)
{
    internal TransferSolution? LatestFor(string targetId)
    {
        // A vessel target matches only by its vessel id, never by its body id.
        if (Solution == null ||
            (Solution.TargetVesselId ?? Solution.TargetBodyId) != targetId)
        {
            return null;
        }

        return Solution;
    }

    internal TransferSolution? LatestStableCoastFor(
        string targetId,
        double minimumEvalTime)
    {
        // Seeded publications carry no evaluation time, so they never count as a stable coast
        // plan.
        if (RequestEnginesActive ||
            RequestEvalTime is not { } requestEvalTime ||
            requestEvalTime < minimumEvalTime)
        {
            return null;
        }

        return LatestFor(targetId);
    }
}
