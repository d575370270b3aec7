/*
 * Decides whether a mission card is hidden and builds the HUD guidance step for a scenario's
 * current objective. That step is a failure notice, the first unsatisfied objective of the current
 * phase, or a confirming notice once every objective in the phase is satisfied.
 */
#nullable enable

using System;
using GarleZa.Core.Missions;

namespace GarleZa.Core.Career;

/// <summary>Mission card visibility and the current scenario objective.</summary>
public static class ScenarioMissionControl
{
    /// <summary>Non-scenario missions in the persistent world hide their card.</summary>
    public static bool ShouldHideCard(MissionDef mission) =>
        mission.StartKind != MissionStartKind.Scenario && mission.WorldMode == MissionWorldMode.Persistent;

    /// <summary>The first unfinished scenario objective for the HUD, or null outside a scenario.</summary>
    public static GuidanceStepDef? CurrentObjective(MissionDef mission, MissionState? state, double solarSystemScale)
    {
        // A null state counts as not completed, so a scenario with phases that has not started
        // still gets an objective.
        if (mission.StartKind != MissionStartKind.Scenario
            || state?.IsCompleted == true
            || mission.Phases.Count == 0)
            return null;

        // Failure takes precedence over any remaining objectives.
        if (state?.IsFailed == true)
            return new GuidanceStepDef
            {
                Id = "scenario-objective:" + mission.Id + ":failed",
                Title = Loc.T("Mission failed"),
                Body = Loc.T("An astronaut was lost. Restart the attempt from Program HQ."),
                FocusKind = GuidanceFocusKind.None,
            };

        // An out-of-range phase index is clamped to the nearest phase, e.g. index 5 with 3 phases
        // shows phase 2; a null state shows phase 0.
        int phaseIndex = Math.Clamp(state?.CurrentPhaseIndex ?? 0, 0, mission.Phases.Count - 1);
        MissionPhaseDef phase = mission.Phases[phaseIndex];
        // Objectives are checked in declaration order; with a null state, the first objective is
        // returned.
        for (int i = 0; i < phase.Objectives.Count; i++)
        {
            MissionObjective objective = phase.Objectives[i];
            if (state?.SatisfiedObjectiveIds.Contains(objective.Id) == true)
                continue;
            return new GuidanceStepDef
            {
                Id = $"scenario-objective:{mission.Id}:{phase.Id}:{objective.Id}",
                Title = Loc.T(phase.Title),
                Body = Loc.T(objective.Describe(solarSystemScale)),
                FocusKind = GuidanceFocusKind.None,
            };
        }

        // Every objective is satisfied but the phase has not advanced yet.
        return new GuidanceStepDef
        {
            Id = $"scenario-objective:{mission.Id}:{phase.Id}:confirming",
            Title = Loc.T(phase.Title),
            Body = Loc.T("Mission Control is confirming this phase."),
            FocusKind = GuidanceFocusKind.None,
        };
    }
}
