/*
 * Turns a persisted contract instance and its mission state into display text: a title, a line
 * naming the next step, a completed/total count, and per-objective rows with completion and
 * percent progress. The world overload resolves the definition from this system's catalog, finds
 * the mission state keyed by instance id, and reads the system length scale, then defers to the
 * overload that takes those values directly.
 */
namespace GarleZa.Core.Career;

using System;
using System.Collections.Generic;
using System.Linq;
using GarleZa.Core.Missions;
using GarleZa.Core.Sim;

public sealed record ProgramObjectiveReadout(string Text, bool Complete, string Progress);

public sealed record ProgramContractReadout(
    string Title,
    string CurrentObjective,
    string Progress,
    IReadOnlyList<ProgramObjectiveReadout> Objectives);

/// <summary>Presents one persisted contract.</summary>
public static class ProgramContractPresentation
{
    public static ProgramContractReadout Read(WorldState world, ProgramContractInstance instance)
    {
        // A missing entry leaves state at its default, which the code below treats as nothing
        // satisfied and no progress.
        world.MissionStates.TryGetValue(instance.Id, out MissionState state);
        return Read(
            ProgramContractCatalog.ForWorld(world).TryById(instance.DefinitionId),
            instance,
            state,
            world.SolarSystem.LengthScale);
    }

    public static ProgramContractReadout Read(
        ProgramContractDef definition,
        ProgramContractInstance instance,
        MissionState state,
        double scale = 1d)
    {
        // A definition absent from this system's catalog yields a placeholder readout with no
        // objective rows.
        if (definition is null)
        {
            return new(
                Loc.T(instance.Title),
                Loc.T("Resume in the target star system"),
                Loc.T("Elsewhere"),
                Array.Empty<ProgramObjectiveReadout>());
        }
        // An objective counts as complete only when the state lists its id as satisfied; a null
        // state marks every row incomplete.
        var objectives = definition.Objectives
            .Select(objective => new ProgramObjectiveReadout(
                DescribeObjective(objective, scale),
                state?.SatisfiedObjectiveIds.Contains(objective.Id) is true,
                ObjectiveProgress(objective, state)))
            .ToArray();
        int complete = objectives.Count(row => row.Complete);
        ProgramObjectiveReadout current = objectives.FirstOrDefault(row => !row.Complete);
        // current and next refer to the same first unsatisfied objective; next keeps the objective
        // itself so it can be re-described in compact form.
        MissionObjective next = definition.Objectives.FirstOrDefault(objective =>
            state?.SatisfiedObjectiveIds.Contains(objective.Id) is not true);
        string action = next is null
            ? Loc.T("Objectives achieved")
            : DescribeObjective(next, scale, true);
        // Progress is appended only when non-empty, producing text such as "action · 40%"; when
        // all objectives are done, current is null and nothing is appended.
        if (current?.Progress.Length > 0)
        {
            action += " · " + current.Progress;
        }
        return new(Loc.T(instance.Title), action, $"{complete}/{objectives.Length}", objectives);
    }

    public static string DescribeObjective(
        MissionObjective objective, double scale, bool compact = false)
    {
        // The threshold is multiplied by the system scale only when ScaleWithSystem is set, so
        // 70,000 m at scale 0.5 shows 35,000 m. The compact form omits the body name.
        if (objective is ReachAltitudeObjective altitude)
        {
            string threshold = MissionScaleText.FormatDistance(
                altitude.ThresholdMetres * (altitude.ScaleWithSystem ? scale : 1d));
            return compact
                ? Loc.F("Reach {0} altitude", threshold)
                : Loc.F("Reach {0} altitude over {1}",
                    threshold, MissionObjectiveText.BodyLabel(altitude.BodyId));
        }
        return Loc.T(objective.Describe(scale));
    }

    private static string ObjectiveProgress(MissionObjective objective, MissionState state)
    {
        // Only ProgressObjective and ProgramTransferObjective have a target; any other objective,
        // a zero target, or no recorded value yields an empty string.
        double target = objective is ProgressObjective progress
            ? progress.TargetValue
            : objective is ProgramTransferObjective transfer
                ? transfer.Quantity
                : 0;
        if (target <= 0 ||
            state is null ||
            !state.ObjectiveProgress.TryGetValue(objective.Id, out double value))
        {
            return "";
        }
        // The ratio is clamped to 0–1 and shown as a whole percent, so 30 of 120 shows 25% and any
        // overshoot shows 100%.
        return $"{Math.Clamp(value / target, 0d, 1d):P0}";
    }
}
