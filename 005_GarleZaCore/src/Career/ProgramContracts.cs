/*
 * Decides whether a program contract can be offered or accepted, records its starting conditions
 * when it is accepted, and later checks its progress each tick. Offer ranks the reasons a contract
 * cannot be taken up. Accept reuses Offer, stores the flight ids that already exist as a baseline,
 * and adds an empty mission state under the new instance id. Tick runs Evaluate through the
 * ordinary mission evaluator, pays the reward and completes the instance. It replaces
 * world.MissionStates with a new dictionary only when some state object changed.
 */
using GarleZa.Core.Missions;
using GarleZa.Core.Sim;

namespace GarleZa.Core.Career;

/// <summary>Data-owned follow-up objectives that reuse the ordinary mission evaluator.</summary>
public sealed record ProgramContractDef(
    string Id,
    string Title,
    string Summary,
    string Category,
    string BodyId,
    IReadOnlyList<MissionObjective> Objectives,
    ProgramReward Reward,
    IReadOnlyList<string> RequiredTechnologyIds,
    IReadOnlyList<string> RequiredMilestoneIds,
    bool RequiresNewFlight = false,
    bool SameVessel = true,
    int MaximumCompletions = 1);

public static class ProgramContracts
{
    /// <summary>
    /// Only the first refusal that applies is reported, in this order: contracts disabled, already
    /// active, completion cap reached, research, milestones, three active slots used. For example,
    /// with MaximumCompletions 1 and one completed instance, the result is Completed even if
    /// technology is also missing.
    /// </summary>
    public static ProgramContractOffer Offer(ProgramState program, ProgramContractDef definition)
    {
        // Missing technology counts only when research rules are on; otherwise the list stays
        // empty.
        var missingTechnology = program.Rules.Research
            ? definition.RequiredTechnologyIds.Where(id => !program.Economy.ResearchedTechnologyIds.Contains(id)).ToArray()
            : Array.Empty<string>();
        var missingMilestones = definition.RequiredMilestoneIds
            .Where(id => !program.Milestones.Completed.ContainsKey(id)).ToArray();
        var active = program.Contracts.Active.Any(i => i.DefinitionId == definition.Id);
        var completions = program.Contracts.Instances.Values
            .Count(i => i.DefinitionId == definition.Id && i.Status == ProgramContractStatus.Completed);
        var refusal = !program.Rules.Contracts ? ProgramContractRefusal.ContractsDisabled
            : active ? ProgramContractRefusal.AlreadyAccepted
            : definition.MaximumCompletions > 0 && completions >= definition.MaximumCompletions
                ? ProgramContractRefusal.Completed
            : missingTechnology.Length != 0 ? ProgramContractRefusal.ResearchRequired
            : missingMilestones.Length != 0 ? ProgramContractRefusal.MilestoneRequired
            : program.Contracts.Active.Count() >= 3 ? ProgramContractRefusal.SlotsFull
            : ProgramContractRefusal.None;
        return new ProgramContractOffer(definition, refusal, Array.AsReadOnly(missingTechnology), Array.AsReadOnly(missingMilestones));
    }

    public static ProgramContractAcceptance Accept(
        WorldState world,
        ProgramState program,
        ProgramContractDef definition,
        IEnumerable<Vessel>? otherActiveVessels = null)
    {
        // Contracts cannot be accepted during training or an assignment, whatever the offer says.
        if (world.Progression.IsTraining || world.Progression.IsAssignment)
            return new ProgramContractAcceptance(null, null, ProgramContractRefusal.Training);
        var offer = Offer(program, definition);
        if (!offer.CanAccept) return new ProgramContractAcceptance(null, offer, offer.Refusal);
        // The baseline collects flight ids from every flown vessel in the world, in dormant
        // systems and formations, and in the caller's extra vessels. It is then de-duplicated and
        // sorted ordinally, so the same fleet always gives the same array.
        var baseline = world.Vessels.Concat(world.Galaxy.DormantSystems.Values.SelectMany(s => s.Vessels))
            .Concat(world.Galaxy.DormantFormations.Values.SelectMany(s => s.Vessels))
            .Concat(otherActiveVessels ?? Array.Empty<Vessel>())
            .Where(v => v.HasFlown)
            .SelectMany(ProgramContentIds.FlightIds)
            .Distinct(StringComparer.Ordinal)
            .OrderBy(id => id, StringComparer.Ordinal)
            .ToArray();
        var instance = program.Contracts.Accept(definition, world.SimTime, baseline);
        // The dictionary is copied rather than changed in place, and the new instance starts with
        // an empty state.
        world.MissionStates = new Dictionary<string, MissionState>(world.MissionStates)
        {
            [instance.Id] = new() { MissionId = instance.Id },
        };
        return new ProgramContractAcceptance(instance, offer, ProgramContractRefusal.None);
    }

    /// <summary>Evaluates accepted contracts using ordinary mission state and anchor rules.</summary>
    public static IReadOnlyList<ProgramCompletion> Tick(
        WorldState world,
        ProgramState program,
        double dtSeconds,
        ProgramContractCatalog? catalog = null)
    {
        // A negative, NaN or infinite time step is rejected before any state is touched.
        if (!double.IsFinite(dtSeconds) || dtSeconds < 0d) throw new ArgumentOutOfRangeException(nameof(dtSeconds));
        if (world.Progression.IsTraining || world.Progression.IsAssignment || !program.Rules.Contracts)
            return Array.Empty<ProgramCompletion>();
        catalog ??= ProgramContractCatalog.ForWorld(world);
        var completed = new List<ProgramCompletion>();
        Dictionary<string, MissionState>? states = null;
        // The loop walks a snapshot because Complete changes the active set while the loop runs.
        foreach (var instance in program.Contracts.Active.ToArray())
        {
            var definition = catalog.TryById(instance.DefinitionId);
            if (definition is null) continue;
            world.MissionStates.TryGetValue(instance.Id, out var previous);
            var state = Evaluate(world, instance, definition, previous, dtSeconds);
            if (state.IsCompleted)
            {
                // If the reward cannot be paid, the state is marked pending and the contract stays
                // active, so it is tried again on a later tick.
                if (!ProgramContentIds.TryReward(program, "reward:" + instance.Id, definition.Reward, out var reward))
                    state = ProgramContentIds.Pending(state);
                else
                {
                    program.Contracts.Complete(instance.Id);
                    completed.Add(new ProgramCompletion(instance.Id, definition.Title, false, definition.BodyId, world.SimTime, reward.Funds, reward.Science));
                }
            }
            // Evaluate returns the previous object when nothing changed. Only new objects cause
            // the shared dictionary to be copied, at most once per tick.
            if (!ReferenceEquals(previous, state))
                (states ??= new Dictionary<string, MissionState>(world.MissionStates))[instance.Id] = state;
        }
        if (states is not null) world.MissionStates = states;
        return completed;
    }

    private static MissionState Evaluate(WorldState world, ProgramContractInstance instance, ProgramContractDef definition,
        MissionState? previous, double dtSeconds)
    {
        // A completed state is returned as the same object, so Tick makes no write for it.
        if (previous?.IsCompleted == true) return previous;
        string? anchor = previous?.AnchorVesselId;
        // When the anchor vessel docked as a guest this tick, the host's id is passed into the
        // prior state.
        if (anchor is not null)
            foreach (var e in world.SimEvents.OfType<DockedEvent>())
                if (e.GuestVesselId == anchor) previous = previous!.With(null, null, null, null, null, e.HostVesselId, null, null, null);
        if (!definition.SameVessel)
        {
            // Objectives not tied to one vessel are first checked without a vessel, and that
            // result is kept only if it shows progress.
            var outcome = MissionEvaluator.EvaluateOutcome(world, instance.Id, definition.Objectives, previous, null, dtSeconds: dtSeconds);
            if (outcome.IsCompleted || HasProgress(outcome)) return outcome;
        }
        // Astronauts count even if they have not flown. The new-flight rule applies only when a
        // baseline exists and the definition asks for it. The vessel then needs a flight id that
        // is not in the baseline.
        bool Eligible(Vessel vessel) => !vessel.Remote
            && (vessel.Kind is VesselKind.Player or VesselKind.Astronaut)
            && (vessel.HasFlown || vessel.Kind == VesselKind.Astronaut) &&
               (!instance.BaselineFlightIds.Any() || !definition.RequiresNewFlight || ProgramContentIds.FlightIds(vessel)
                   .Any(id => !instance.BaselineFlightIds.Contains(id)));

        if (definition.SameVessel && previous?.AnchorVesselId is { } contractAnchor)
        {
            var vessel = world.ById(contractAnchor);
            if (vessel is not null && Eligible(vessel))
                return MissionEvaluator.EvaluateOutcome(world, instance.Id, definition.Objectives, previous, vessel, dtSeconds, true);
        }
        // In a shared world, an anchor that is missing or remote keeps its saved state instead of
        // moving the contract to another vessel.
        if (definition.SameVessel && previous?.AnchorVesselId is { } contractAnchorId && world.SharedWorld
            && (world.ById(contractAnchorId) is null || world.ById(contractAnchorId)!.Remote))
            return previous;
        // Sorting by a boolean in descending order puts the active vessel first. The first vessel
        // that shows progress wins.
        foreach (var vessel in world.Vessels.OrderByDescending(v => v.Id == world.ActiveVesselId))
        {
            if (!Eligible(vessel)) continue;
            var outcome = MissionEvaluator.EvaluateOutcome(world, instance.Id, definition.Objectives, previous, vessel, dtSeconds, definition.SameVessel);
            if (outcome.IsCompleted || HasProgress(outcome)) return outcome;
        }
        return previous ?? new MissionState { MissionId = instance.Id };
    }

    /// <summary>
    /// Progress means at least one satisfied objective or any objective progress above zero.
    /// </summary>
    private static bool HasProgress(MissionState state) =>
        state.SatisfiedObjectiveIds.Count > 0 || state.ObjectiveProgress.Values.Any(p => p > 0);
}
