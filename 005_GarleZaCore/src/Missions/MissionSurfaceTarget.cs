/*
 * Finds the flag-planting marker to show on a body's surface for the mission's current step. The
 * marker comes from the first unsatisfied PlantFlagObjective that names both a body and a target
 * angle.
 */
namespace GarleZa.Core.Missions;

/// <summary>Immutable body-fixed planting marker.</summary>
public readonly record struct MissionSurfaceTarget(string BodyId, double AngleRadians, double HalfWidthRadians, string Name)
{
    public static MissionSurfaceTarget? Current(MissionDef? mission, MissionState? state)
    {
        // A missing mission or a completed state gives no marker.
        if (mission is null || state?.Status == MissionStatus.Completed)
            return null;
        var objectives = mission.Phases.Count == 0
            ? mission.Objectives
            : mission.Phases[Math.Clamp(state?.CurrentPhaseIndex ?? 0, 0, mission.Phases.Count - 1)].Objectives;
        for (var i = 0; i < objectives.Count; i++)
        {
            if (objectives[i] is not PlantFlagObjective flag
                || flag.BodyId is not { } bodyId
                || flag.TargetSurfaceAngleRadians is not { } angle
                || state?.SatisfiedObjectiveIds.Contains(flag.Id) == true)
                continue;
            // The marker's half-width is the objective's maximum angular error. Its name falls
            // back to the body's English name.
            return new MissionSurfaceTarget(
                bodyId,
                angle,
                flag.MaxAngularErrorRadians,
                flag.TargetName ?? MissionObjectiveText.HumanBodyName(bodyId));
        }
        return null;
    }
}
