/*
 * Completes program milestones by checking each unfinished catalog milestone first without a
 * vessel. If it is still open, each eligible local vessel is tried in turn, and the evolving
 * mission state carries from one attempt to the next. A completed milestone is paid through
 * ProgramContentIds. If payment succeeds, the milestone is recorded and returned; otherwise its
 * state is passed through Pending. Changed mission states are collected in a copy of the world's
 * dictionary and swapped in once at the end.
 */
using GarleZa.Core.Missions;
using GarleZa.Core.Sim;

namespace GarleZa.Core.Career;

/// <summary>
/// Program-only completion pass for milestones whose first-arrival rule depends
/// on more than one live vessel.
/// </summary>
public static class ProgramMilestones
{
    public static IReadOnlyList<ProgramCompletion> Tick(
        WorldState world, ProgramState program, double dtSeconds,
        ProgramContractCatalog? catalog = null)
    {
        // A negative, NaN or infinite step is rejected before any state is read.
        if (!double.IsFinite(dtSeconds) || dtSeconds < 0)
            throw new ArgumentOutOfRangeException(nameof(dtSeconds));
        // Training and assignment worlds, and programs with research, funding and contracts all
        // off, get no completions and no mission-state changes.
        if (world.Progression.IsTraining || world.Progression.IsAssignment
            || (!program.Rules.Research && !program.Rules.Funding && !program.Rules.Contracts))
            return [];
        catalog ??= ProgramContractCatalog.ForWorld(world);

        var completed = new List<ProgramCompletion>();
        Dictionary<string, MissionState>? changed = null;
        // Non-remote vessels that have flown, or are astronauts, are grouped by primary body id,
        // so body-scoped milestones scan only the vessels at that body.
        var candidatesByBody = world.Vessels
            .Where(v => !v.Remote && (v.HasFlown || v.Kind == VesselKind.Astronaut))
            .GroupBy(v => v.PrimaryBody.Id)
            .ToDictionary(g => g.Key, g => g.ToArray(), StringComparer.Ordinal);

        foreach (var def in catalog.Milestones)
        {
            if (program.Milestones.Completed.ContainsKey(def.Id)) continue;
            world.MissionStates.TryGetValue(def.Id, out var previous);
            var next = MissionEvaluator.EvaluateOutcome(
                world, def.Id, def.Objectives, previous, null, dtSeconds);
            Vessel? winning = null;
            if (!next.IsCompleted)
            {
                IEnumerable<Vessel> candidates = def.BodyId is null
                    ? world.Vessels
                    : candidatesByBody.TryGetValue(def.BodyId, out var scoped)
                        ? scoped : [];
                foreach (var vessel in candidates)
                {
                    // The eligibility check is repeated because unscoped milestones scan every
                    // vessel; it also limits candidates to player vessels and astronauts.
                    if (vessel.Remote ||
                        vessel.Kind is not (VesselKind.Player or VesselKind.Astronaut) ||
                        (!vessel.HasFlown && vessel.Kind != VesselKind.Astronaut)) continue;
                    var after = MissionEvaluator.EvaluateOutcome(
                        world, def.Id, def.Objectives, next, vessel, dtSeconds,
                        sameVessel: false, events: Array.Empty<SimEvent>());
                    // The first vessel that completes the milestone wins and ends the scan;
                    // progress from earlier attempts is still carried in next.
                    if (!after.IsCompleted) { next = after; continue; }
                    next = after; winning = vessel; break;
                }
            }
            if (next.IsCompleted)
            {
                if (!ProgramContentIds.TryReward(program,
                    $"reward:{def.Id}", def.Reward, out var reward))
                    next = ProgramContentIds.Pending(next);
                else
                {
                    IReadOnlyList<string> flights = winning is null ? Array.Empty<string>()
                        : ProgramContentIds.FlightIds(winning);
                    program.Milestones.Record(new ProgramMilestoneRecord(
                        def.Id, def.Title, def.Category, def.BodyId, world.SimTime,
                        reward.Funds, reward.Science, flights));
                    completed.Add(new ProgramCompletion(def.Id, def.Title, true,
                        def.BodyId, world.SimTime, reward.Funds, reward.Science));
                }
            }
            // A state is stored only if it is a new object showing completion or some progress, so
            // an empty re-evaluation leaves the entry untouched.
            if (!ReferenceEquals(previous, next) && (next.IsCompleted ||
                next.SatisfiedObjectiveIds.Count > 0 ||
                next.ObjectiveProgress.Count > 0))
            {
                changed ??= new Dictionary<string, MissionState>(world.MissionStates);
                changed[def.Id] = next;
            }
        }

        if (changed is not null) world.MissionStates = changed;
        return completed;
    }
}
