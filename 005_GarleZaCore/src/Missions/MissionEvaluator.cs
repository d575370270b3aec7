/*
 * Advances mission state by one simulation tick. Evaluate walks each mission definition against
 * the previous state map, the world and the tick's events. It returns the updated map plus the ids
 * of missions that completed or failed and the bonuses earned this tick. The previous map is only
 * read: WriteState copies it on the first change, so an idle tick hands back the same instance.
 * CanSkip runs first as a cheap scan that proves no mission needs work. CheckState and CheckEvent
 * decide single objectives and are shared by bonus checks, by the training and assignment wrappers
 * that run one reward-free clone through Evaluate, and by EvaluateOutcome, which scores a
 * standalone objective list into a single MissionState.
 */
using System;
using System.Collections.Generic;
using System.Collections.Frozen;
using System.Runtime.CompilerServices;
using System.Linq;
using GarleZa.Core.Bodies;
using GarleZa.Core.Maths;
using GarleZa.Core.Orbit;
using GarleZa.Core.Missions;
using GarleZa.Core.Career;
using GarleZa.Core.Sim;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Core.Training;

namespace GarleZa.Core.Missions;

/// <summary>Evaluates mission objectives.</summary>
public static class MissionEvaluator
{
    /// <summary>
    /// Shared empty set used when a same-vessel reset discards recorded objectives, so nothing is
    /// allocated unless an objective is satisfied again.
    /// </summary>
    private static readonly IReadOnlySet<string> EmptyObjectives = FrozenSet<string>.Empty;
    /// <summary>
    /// Empty progress map that replaces the old progress when a same-vessel reset produced no new
    /// progress copy, so the old vessel's progress is not carried into the cleared state.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, double> EmptyProgress =
        FrozenDictionary<string, double>.Empty;

    // Tutorial and assignment lessons are progression-free: each one is
    // evaluated through a clone stripped of rewards, bonuses and prerequisites.
    private static readonly ConditionalWeakTable<MissionDef, MissionDef> RewardFreeLessons = new();

    /// <summary>
    /// Missions are processed in the order of defs. Prerequisites are always read from prev, so a
    /// mission completed in this same call does not unlock its dependents until the next call.
    /// </summary>
    public static MissionEvaluationResult Evaluate(WorldState world, IReadOnlyList<MissionDef> defs,
        IReadOnlyDictionary<string, MissionState> prev,
        IReadOnlyList<SimEvent>? tickEvents = null, double dtSeconds = 0)
    {
        // A missing event list becomes an empty one so the helpers can count and index it without
        // null checks.
        tickEvents ??= [];
        // When the scan proves nothing can change, the caller's own map is returned with empty
        // result lists.
        if (CanSkip(defs, prev, world, tickEvents))
            return new MissionEvaluationResult
            {
                Updated = prev, JustCompletedIds = [],
                JustCompletedBonuses = [], JustFailedIds = []
            };
        // These four collections stay null until first needed; null at the end means "unchanged"
        // or "none", and the result falls back to prev or to empty lists.
        Dictionary<string, MissionState>? updated = null;
        List<string>? justCompleted = null;
        List<MissionBonusCompletion>? justCompletedBonuses = null;
        List<string>? justFailed = null;
        // Null when no vessel is active; most state objectives then read false, and progress
        // objectives get no delta.
        var active = world.HasActiveVessel ? world.ActiveVessel : null;

        for (var d = 0; d < defs.Count; d++)
        {
            var def = defs[d];
            // A definition with no state gets a fresh entry even if it is filtered out below, so
            // the returned map covers every definition.
            if (!prev.TryGetValue(def.Id, out var state))
            {
                // Register absent sidecar state. This is the one bounded
                // write that a quiescent scene/category can cause.
                state = new MissionState { MissionId = def.Id };
                WriteState(ref updated, prev, def.Id, state);
            }
            // A completed mission can still earn its outstanding bonuses.
            if (state.Status == MissionStatus.Completed)
            {
                // EvaluateBonuses returns the same instance when no bonus was earned, so the
                // reference check alone detects a change.
                var recorded = EvaluateBonuses(def, state, world, active, tickEvents,
                    ref justCompletedBonuses);
                if (!ReferenceEquals(state, recorded))
                    WriteState(ref updated, prev, def.Id, recorded);
                continue;
            }
            // Phased missions only advance while they are the accepted mission.
            if (def.Phases.Count > 0 && world.Progression.AcceptedMissionId != def.Id)
                continue;
            // Progress is recorded without changing status, so a mission under way still reads
            // InProgress here. Failed missions never re-enter.
            if (state.Status != MissionStatus.InProgress || !PrerequisitesMet(def, prev)) continue;

            // The crew-death check runs before any objective, so a death in the same tick as the
            // last objective still fails the mission. Any crew death in the tick counts, whichever
            // vessel it came from.
            if (def.FailOnCrewDeath && AnyCrewDied(tickEvents))
            {
                WriteState(ref updated, prev, def.Id,
                    state.With(status: MissionStatus.Failed));
                (justFailed ??= []).Add(def.Id);
                continue;
            }

            // A same-vessel mission resets when the player flies a vessel other than the anchor
            // and the state holds an anchor or any recorded work. Example: anchor "A" and active
            // "B" gives a reset. A fresh state with no anchor and nothing recorded is not a reset;
            // the first vessel that makes progress becomes the anchor.
            var sameVesselReset = def.Scope == MissionScope.SameVessel && active != null &&
                state.AnchorVesselId != active.Id &&
                (state.AnchorVesselId != null || state.CurrentPhaseIndex > 0 ||
                 state.SatisfiedObjectiveIds.Count > 0 || state.ObjectiveProgress.Count > 0 ||
                 state.CompletedPhaseIds.Count > 0);
            // During a reset, evaluation starts from no satisfied objectives, so work done on the
            // old vessel must be earned again.
            var satisfied = sameVesselReset ? EmptyObjectives : state.SatisfiedObjectiveIds;
            // Copy-on-write buffers: the state's own set and map are never modified, and a copy is
            // made only when an objective changes.
            HashSet<string>? satisfiedCopy = null;
            Dictionary<string, double>? progressCopy = null;
            var anyDirty = false;
            // Phase lookups use index 0 under a reset, because the cleared state restarts at the
            // first phase.
            var visiblePhaseIndex = sameVesselReset ? 0 : state.CurrentPhaseIndex;
            // The phase index is clamped to the last phase, so an index past the end still reads
            // the final phase's objectives.
            var objectives = def.Phases.Count == 0
                ? def.Objectives
                : def.Phases[Math.Min(visiblePhaseIndex, def.Phases.Count - 1)].Objectives;

            for (var o = 0; o < objectives.Count; o++)
            {
                var obj = objectives[o];
                if (satisfied.Contains(obj.Id)) continue;
                bool sat;
                if (obj is ProgressObjective po)
                {
                    // Once a copy exists it is read instead of the state. Under a reset, earlier
                    // progress counts as zero.
                    var oldProgress = progressCopy is null
                        ? sameVesselReset ? 0d : state.ObjectiveProgress.GetValueOrDefault(obj.Id)
                        : progressCopy.GetValueOrDefault(obj.Id);
                    // With no active vessel the delta is null, which is handled the same way as a
                    // broken condition.
                    var delta = active is null
                        ? (double?)null : po.TickDelta(world, active, dtSeconds);
                    // A null delta means the condition did not hold this tick: ResetsOnBreak drops
                    // progress to zero, otherwise progress is held. Example: old 4 plus delta 1.5
                    // gives 5.5; a null delta with ResetsOnBreak gives 0.
                    var newProgress = delta is null
                        ? po.ResetsOnBreak ? 0d : oldProgress : oldProgress + delta.Value;
                    // A change of 1e-9 or less counts as no change, so a zero delta neither copies
                    // the map nor marks the mission dirty.
                    if (Math.Abs(newProgress - oldProgress) > 1e-9)
                    {
                        // Under a reset the copy starts empty rather than from the old vessel's
                        // progress.
                        progressCopy ??= sameVesselReset
                            ? [] : new Dictionary<string, double>(state.ObjectiveProgress);
                        progressCopy[obj.Id] = newProgress;
                        anyDirty = true;
                    }
                    // Satisfaction is tested even when progress did not move, so an objective
                    // whose stored value already meets the target completes here.
                    sat = newProgress >= po.TargetValue;
                }
                else sat = obj switch
                {
                    StateObjective so => CheckState(so, world, active),
                    EventObjective eo => CheckEvent(eo, world, tickEvents),
                    _ => false
                };
                if (!sat) continue;
                // The local satisfied variable is re-pointed to the copy, so later Contains checks
                // and AllSatisfied see the objective just added.
                satisfiedCopy ??= new HashSet<string>(satisfied);
                satisfiedCopy.Add(obj.Id);
                satisfied = satisfiedCopy;
                anyDirty = true;
            }

            // Events can satisfy event objectives of later phases early; record
            // their ids so those phases complete once they are reached.
            if (tickEvents.Count > 0)
                for (var fp = visiblePhaseIndex + 1; fp < def.Phases.Count; fp++)
                    foreach (var objAny in def.Phases[fp].Objectives)
                        if (objAny is EventObjective eo && !satisfied.Contains(eo.Id) &&
                            CheckEvent(eo, world, tickEvents))
                        {
                            // Early ids go into the same satisfied set. The set is carried across
                            // phase advances, so the skip check at the top of the objective loop
                            // treats them as done once their phase is reached.
                            satisfiedCopy ??= new HashSet<string>(satisfied);
                            satisfiedCopy.Add(eo.Id);
                            satisfied = satisfiedCopy;
                            anyDirty = true;
                        }

            // A reset that regained nothing this tick writes nothing. The old state and anchor
            // stay in place until the new vessel actually earns an objective or nonzero progress.
            if (sameVesselReset && satisfied.Count == 0 &&
                (progressCopy is null || AllZero(progressCopy)))
                continue;

            // The cleared state keeps only the lifetime record (completion count and time, earned
            // bonuses). Anchor, phase index, objectives, progress and completed phases are
            // dropped.
            if (sameVesselReset)
            {
                state = new MissionState
                {
                    MissionId = def.Id,
                    CompletionCount = state.CompletionCount,
                    CompletedAtSimTime = state.CompletedAtSimTime,
                    CompletedBonusIds = state.CompletedBonusIds
                };
            }
            // A phase holding only guidance markers also counts as done once
            // the next phase with real task objectives is already satisfied,
            // so the player does not have to dismiss it by hand.
            var phaseObjectivesDone = AllSatisfied(objectives, satisfied) ||
                (def.Phases.Count > 0 && IsGuidanceOnly(objectives) &&
                 NextTaskPhaseDone(def, visiblePhaseIndex, satisfied));
            // The anchor moves to the active vessel whenever a same-vessel mission changed this
            // tick; otherwise the existing anchor is kept.
            var anchorVesselId = def.Scope == MissionScope.SameVessel && anyDirty &&
                active != null ? active.Id : state.AnchorVesselId;
            // Holds this tick's progress copy, or the empty map when a reset made no copy.
            IReadOnlyDictionary<string, double>? progress = progressCopy;
            if (sameVesselReset && progress is null)
                progress = EmptyProgress;
            // A finished phase that is not the last one moves the index on; the last phase falls
            // through to completion. Example: with 3 phases, finishing phase 1 moves to index 2,
            // and finishing phase 2 completes the mission.
            if (phaseObjectivesDone && def.Phases.Count > 0 &&
                state.CurrentPhaseIndex < def.Phases.Count - 1)
            {
                // The copied set receives the id of the phase just finished.
                var completedPhaseIds = new HashSet<string>(state.CompletedPhaseIds)
                {
                    def.Phases[state.CurrentPhaseIndex].Id
                };
                // Satisfied ids are not cleared on advance, so ids recorded early for later phases
                // still count.
                state = state.With(
                    satisfiedObjectiveIds: satisfied,
                    objectiveProgress: progress,
                    currentPhaseIndex: state.CurrentPhaseIndex + 1,
                    completedPhaseIds: completedPhaseIds,
                    anchorVesselId: anchorVesselId);
            }
            else if (phaseObjectivesDone)
            {
                // Stays null for an unphased mission. For a phased one, the final phase id is
                // added, using the same clamp as the objective lookup.
                IReadOnlySet<string>? completedPhaseIds = null;
                if (def.Phases.Count > 0)
                    completedPhaseIds = new HashSet<string>(state.CompletedPhaseIds)
                    {
                        def.Phases[Math.Min(state.CurrentPhaseIndex, def.Phases.Count - 1)].Id
                    };
                // Completion stamps the current sim time and adds one to the completion count, so
                // a repeatable mission counts each completion.
                state = state.With(MissionStatus.Completed,
                    satisfiedObjectiveIds: satisfied,
                    completedAtSimTime: world.SimTime,
                    completionCount: state.CompletionCount + 1,
                    objectiveProgress: progress,
                    anchorVesselId: anchorVesselId,
                    completedPhaseIds: completedPhaseIds);
                (justCompleted ??= []).Add(def.Id);
            }
            else if (anyDirty)
                state = state.With(satisfiedObjectiveIds: satisfied,
                    objectiveProgress: progress,
                    anchorVesselId: anchorVesselId);
            else continue;
            // Reached only by the three branches above that changed the state; the "else continue"
            // skips writing when nothing changed.
            WriteState(ref updated, prev, def.Id, state);
        }

        // With no changes, the caller's own map and shared empty lists are returned.
        return new MissionEvaluationResult
        {
            Updated = updated ?? (IReadOnlyDictionary<string, MissionState>)prev,
            JustCompletedIds = justCompleted ?? (IReadOnlyList<string>)[],
            JustCompletedBonuses = justCompletedBonuses ?? (IReadOnlyList<MissionBonusCompletion>)[],
            JustFailedIds = justFailed ?? (IReadOnlyList<string>)[]
        };
    }

    /// <summary>
    /// True for any crew death in the tick, with no filter on vessel or mission.
    /// </summary>
    private static bool AnyCrewDied(IReadOnlyList<SimEvent> tickEvents)
    {
        for (var i = 0; i < tickEvents.Count; i++)
            if (tickEvents[i] is CrewDiedEvent) return true;
        return false;
    }

    /// <summary>
    /// The first call copies previous into a new dictionary and later calls reuse it. The caller's
    /// map is left alone, and at most one copy is made per Evaluate call.
    /// </summary>
    private static void WriteState(ref Dictionary<string, MissionState>? updated,
        IReadOnlyDictionary<string, MissionState> previous, string id, MissionState state)
    {
        updated ??= new Dictionary<string, MissionState>(previous);
        updated[id] = state;
    }

    /// <summary>
    /// Checks each outstanding bonus against the current world and events. Only state and event
    /// objectives can be met; any other objective kind never is. Returns the original instance when
    /// nothing was earned.
    /// </summary>
    private static MissionState EvaluateBonuses(MissionDef def, MissionState state,
        WorldState world, Vessel? active, IReadOnlyList<SimEvent> events,
        ref List<MissionBonusCompletion>? justCompleted)
    {
        HashSet<string>? completed = null;
        for (var i = 0; i < def.Bonuses.Count; i++)
        {
            var bonus = def.Bonuses[i];
            if (state.CompletedBonusIds.Contains(bonus.Id)) continue;
            var satisfied = bonus.Objective switch
            {
                StateObjective state_ => CheckState(state_, world, active),
                EventObjective eventObjective => CheckEvent(eventObjective, world, events),
                _ => false
            };
            if (!satisfied) continue;
            completed ??= new HashSet<string>(state.CompletedBonusIds);
            // Add fails only when the same bonus id appears twice in the list and was already
            // earned in this pass; skipping it avoids a second report.
            if (!completed.Add(bonus.Id)) continue;
            (justCompleted ??= []).Add(new MissionBonusCompletion
            {
                MissionId = def.Id,
                MissionTitle = def.Title,
                BonusId = bonus.Id,
                BonusLabel = bonus.Label,
                ResearchXp = bonus.ResearchXp
            });
        }
        return completed is null ? state : state.With(completedBonusIds: completed);
    }

    /// <summary>
    /// True when no value exceeds 1e-9; an empty map is all-zero.
    /// </summary>
    private static bool AllZero(Dictionary<string, double> progress)
    {
        foreach (var value in progress.Values)
            if (value > 1e-9) return false;
        return true;
    }

    /// <summary>
    /// An empty list counts as all satisfied, so a phase with no objectives completes at once.
    /// </summary>
    private static bool AllSatisfied(IReadOnlyList<MissionObjective> objectives,
        IReadOnlySet<string> satisfied)
    {
        for (var i = 0; i < objectives.Count; i++)
            if (!satisfied.Contains(objectives[i].Id)) return false;
        return true;
    }

    /// <summary>
    /// True if every objective is only a guidance marker.
    /// </summary>
    private static bool IsGuidanceOnly(IReadOnlyList<MissionObjective> objectives)
    {
        // An empty list also counts as guidance-only.
        for (var i = 0; i < objectives.Count; i++)
            if (objectives[i] is not GuidanceStepCompletedObjective) return false;
        return true;
    }

    /// <summary>
    /// True if the next following phase that contains real task objectives
    /// is already complete. Guidance-only phases are walked past; when no
    /// task phase remains, the result is false.
    /// </summary>
    private static bool NextTaskPhaseDone(MissionDef def, int phaseIndex,
        IReadOnlySet<string> satisfied)
    {
        // Scans forward from the phase after phaseIndex. The first phase holding any non-guidance
        // objective decides the result.
        for (var q = phaseIndex + 1; q < def.Phases.Count; q++)
        {
            var objectives = def.Phases[q].Objectives;
            if (IsGuidanceOnly(objectives))
                continue;
            return AllSatisfied(objectives, satisfied);
        }
        return false;
    }

    /// <summary>
    /// A prerequisite missing from the map blocks the mission. HasEverCompleted is read rather than
    /// the current status.
    /// </summary>
    private static bool PrerequisitesMet(MissionDef def, IReadOnlyDictionary<string, MissionState> previous)
    {
        for (var i = 0; i < def.PrerequisiteIds.Count; i++)
            if (!previous.TryGetValue(def.PrerequisiteIds[i], out var prereq) ||
                !prereq.HasEverCompleted) return false;
        return true;
    }

    /// <summary>
    /// Returns true only when Evaluate would write nothing, using the same filters Evaluate uses.
    /// It returns false as soon as a completed mission has an outstanding bonus that is now met, a
    /// relevant mission has no state yet, or an in-progress mission has its prerequisites met.
    /// Phased missions that are not accepted are passed over even without state, so their state
    /// entry is created only when some other mission forces a full pass.
    /// </summary>
    private static bool CanSkip(IReadOnlyList<MissionDef> defs,
        IReadOnlyDictionary<string, MissionState> previous, WorldState world,
        IReadOnlyList<SimEvent> tickEvents)
    {
        var active = world.HasActiveVessel ? world.ActiveVessel : null;
        for (var d = 0; d < defs.Count; d++)
        {
            var def = defs[d];
            if (previous.TryGetValue(def.Id, out var state) &&
                state.Status == MissionStatus.Completed)
            {
                // A completed mission only needs work when one of its
                // outstanding bonuses is now met.
                for (var b = 0; b < def.Bonuses.Count; b++)
                {
                    var bonus = def.Bonuses[b];
                    if (state.CompletedBonusIds.Contains(bonus.Id)) continue;
                    var satisfied = bonus.Objective switch
                    {
                        StateObjective state_ => CheckState(state_, world, active),
                        EventObjective eventObjective => CheckEvent(eventObjective,
                            world, tickEvents),
                        _ => false
                    };
                    // One met bonus is enough to force the full pass.
                    if (satisfied) return false;
                }
                continue;
            }
            if (def.Phases.Count > 0 && world.Progression.AcceptedMissionId != def.Id)
                continue;
            // The state lookup repeats here because the completed-mission branch above did not
            // match.
            if (!previous.TryGetValue(def.Id, out state)) return false;
            // Failed missions and other non-running states never need work.
            if (!state.IsInProgress) continue;
            // An in-progress mission whose prerequisites are met might change this tick, so the
            // full pass must run.
            if (PrerequisitesMet(def, previous)) return false;
        }
        return true;
    }

    /// <summary>Checks whether a state objective currently holds.</summary>
    internal static bool CheckState(StateObjective obj, WorldState world, Vessel? active)
    {
        if (obj is TrainingMilestoneObjective milestone)
            return TrainingMilestoneEvaluator.IsSatisfied(world, milestone);
        if (obj is GuidanceStepCompletedObjective guidance)
            return world.Progression.SeenGuidanceStepIds.Contains(guidance.GuidanceStepId);
        // Passes when some flag on FlagBodyId was planted by a known crew member and any vessel
        // landed on RecoveryBodyId carries that same crew member.
        if (obj is FlagPlanterRecoveredOnBodyObjective recoveredFlag)
        {
            for (var i = 0; i < world.PlantedFlags.Count; i++)
            {
                var flag = world.PlantedFlags[i];
                if (flag.BodyId != recoveredFlag.FlagBodyId ||
                    string.IsNullOrEmpty(flag.PlantedByCrewMemberId)) continue;
                for (var v = 0; v < world.Vessels.Count; v++)
                {
                    var vessel = world.Vessels[v];
                    if (IsLandedOn(world, vessel, recoveredFlag.RecoveryBodyId) &&
                        HasCrewMember(vessel, flag.PlantedByCrewMemberId)) return true;
                }
            }
            return false;
        }
        // Passes when the craft exists with nobody aboard, every astronaut vessel is alive and at
        // least MinDistanceMetres from the craft, and at least one astronaut exists. Example:
        // astronauts at 30 m and 80 m with a 50 m minimum gives false.
        if (obj is AllCrewClearOfCraftObjective clear)
        {
            Vessel? craft = null;
            for (var i = 0; i < world.Vessels.Count; i++)
            {
                if (world.Vessels[i].Id != clear.CraftVesselId) continue;
                craft = world.Vessels[i]; break;
            }
            if (craft is null || CountCrewAboard(craft) > 0) return false;
            var crewCount = 0;
            for (var v = 0; v < world.Vessels.Count; v++)
            {
                var vessel = world.Vessels[v];
                if (vessel.Kind != VesselKind.Astronaut) continue;
                var state = vessel.State.Astronaut;
                // An astronaut vessel with no astronaut state is not treated as dead.
                if (state is { IsDead: true }) return false;
                if ((vessel.State.Position - craft.State.Position).Length <
                    clear.MinDistanceMetres) return false;
                crewCount++;
            }
            return crewCount > 0;
        }
        if (active == null) return false;
        switch (obj)
        {
            // The threshold is multiplied by LengthScale when ScaleWithSystem is set. Example:
            // 70000 with scale 0.5 needs 35000.
            case ReachAltitudeObjective r:
                if (active.Kind != VesselKind.Player) return false;
                if (active.PrimaryBody.Id != r.BodyId) return false;
                return active.PrimaryBody.ReadoutAltitudeAt(active.State.Position) >=
                    (r.ScaleWithSystem ? r.ThresholdMetres * world.SolarSystem.LengthScale
                        : r.ThresholdMetres);
            // With IncludeDescendants, orbiting any body nested under the target also counts,
            // found by walking the Parent chain upward.
            case EnterSoiObjective soi:
                if (active.Kind != VesselKind.Player) return false;
                if (active.PrimaryBody.Id == soi.BodyId) return true;
                if (!soi.IncludeDescendants) return false;
                for (var ancestor = active.PrimaryBody.Parent; ancestor != null;
                     ancestor = ancestor.Parent)
                    if (ancestor.Id == soi.BodyId) return true;
                return false;
            // Already being outside the named body counts as done. Inside it, an unusable conic
            // fails. An elliptic orbit needs a finite, positive SOI radius that its apoapsis
            // reaches; an open conic passes.
            case ExitSoiCourseObjective exitSoi:
            {
                if (active.Kind != VesselKind.Player) return false;
                if (active.PrimaryBody.Id != exitSoi.BodyId) return true;
                var currentOrbit = VesselConicCache.Read(active,
                    world.EffectiveMu(active.PrimaryBody));
                if (currentOrbit == null || !currentOrbit.IsRailUsable) return false;
                // An elliptic orbit only leaves when its apoapsis reaches the
                // SOI boundary; an open conic always leaves.
                if (currentOrbit.IsElliptic)
                    return double.IsFinite(active.PrimaryBody.SoiRadius) &&
                        active.PrimaryBody.SoiRadius > 0 &&
                        currentOrbit.ApoapsisRadius >= active.PrimaryBody.SoiRadius;
                return true;
            }
            // The body check accepts the main id or any alternative. The landing test then passes
            // null, so landing is judged without a body filter.
            case LandOnBodyObjective land:
                if (MatchesBody(active.PrimaryBody.Id, land.BodyId,
                    land.AlternativeBodyIds)) return IsLandedOn(world, active, null);
                return false;
            // Needs all three: landed on the body, the vessel sleeping, and the craft an uncrewed
            // probe.
            case LandUncrewedProbeOnBodyObjective probe:
                return IsLandedOn(world, active, probe.BodyId) && active.Sleeping &&
                    MissionCraftChecks.IsUncrewedProbe(active);
            case DeployLandingLegsObjective _:
                return active.Kind == VesselKind.Player &&
                    MissionCraftChecks.HasDeployedLandingLegs(active);
            // TankInstanceId and every id in TankInstanceIds must each reach MinimumFillFraction.
            case RefuelTankObjective refuel:
                if (active.Kind != VesselKind.Player ||
                    !MissionCraftChecks.IsTankFilled(active, refuel.TankInstanceId,
                        refuel.MinimumFillFraction)) return false;
                for (var t = 0; t < refuel.TankInstanceIds.Count; t++)
                    if (!MissionCraftChecks.IsTankFilled(active, refuel.TankInstanceIds[t],
                        refuel.MinimumFillFraction)) return false;
                return true;
            // Every enabled requirement must hold; checks run from cheapest to costliest and the
            // first failure returns false.
            case RecoverThisFlightObjective recovery:
                if (!IsLandedOn(world, active, recovery.BodyId)) return false;
                if (recovery.RequireDeployedParachute && !HasRecoveryParachute(active))
                    return false;
                if (recovery.RequireWater && !IsOverWater(active)) return false;
                if (recovery.RequireLand && IsOverWater(active)) return false;
                if (recovery.PolarExclusionRadians > 0 || recovery.ForbidDesert)
                {
                    // The surface angle is measured from +X in the XY plane. Polar exclusion
                    // rejects angles within the radius of +π/2 or −π/2. Example: exclusion 0.2 and
                    // angle 1.5 give a distance of about 0.07, so the objective fails.
                    var p = active.State.Position;
                    var angle = Math.Atan2(p.Y, p.X);
                    if (recovery.PolarExclusionRadians > 0 &&
                        (Math.Abs(Angles.WrapPi(angle - Math.PI / 2)) <
                            recovery.PolarExclusionRadians ||
                         Math.Abs(Angles.WrapPi(angle + Math.PI / 2)) <
                            recovery.PolarExclusionRadians)) return false;
                    if (recovery.ForbidDesert &&
                        active.PrimaryBody.IsDesertAt(angle)) return false;
                }
                // A required crew landing body also implies living crew aboard.
                if ((recovery.RequireLivingCrew ||
                    recovery.RequiredCrewLandingBodyId != null) &&
                    !VesselKindPolicy.HasLivingPeople(active)) return false;
                var requiredLanding = recovery.RequiredCrewLandingBodyId;
                if (requiredLanding != null &&
                    !HasReturnedCrew(world, active, requiredLanding)) return false;
                return true;
            // Requiring the engine off also fails while an unstoppable burn is under way.
            case EngineStateObjective engine:
                return active.Kind == VesselKind.Player &&
                    active.State.EngineOn == engine.EngineOn &&
                    (engine.EngineOn || !VesselFuel.HasUnstoppableBurn(active));
            // Passes when any other vessel around the same primary body carries the named part
            // instance and lies at least the scaled distance away.
            case SeparationDistanceObjective separation:
                if (active.Kind != VesselKind.Player) return false;
                for (var v = 0; v < world.Vessels.Count; v++)
                {
                    var other = world.Vessels[v];
                    if (other.Id == active.Id ||
                        other.PrimaryBody.Id != active.PrimaryBody.Id) continue;
                    if (other.Blueprint?.ByInstanceId(separation.OtherPartInstanceId) is null)
                        continue;
                    var delta = other.State.Position - active.State.Position;
                    if (delta.Length >= separation.DistanceMetres *
                            world.SolarSystem.LengthScale) return true;
                }
                return false;
            // The hold mode must satisfy the aim rule. With RequireAlignment, only Prograde,
            // Retrograde and Ascent yield a target angle; any other mode gives null and so fails,
            // as does Ascent when no direction is available.
            case SasModeObjective sas:
            {
                if (active.Kind != VesselKind.Player || !active.State.SasEnabled ||
                    !SasAimRule.Satisfies(active.State.SasMode, sas.Mode)) return false;
                if (!sas.RequireAlignment) return true;
                double? requiredAngle = sas.Mode switch
                {
                    SasHoldMode.Prograde =>
                        GuidanceAttitudeController.BurnAngle(active.State.Velocity, 1.0),
                    SasHoldMode.Retrograde =>
                        GuidanceAttitudeController.BurnAngle(-active.State.Velocity, 1.0),
                    SasHoldMode.Ascent =>
                        AscentGuidance.SasDirection(world, active) is { } dir
                            ? GuidanceAttitudeController.BurnAngle(dir, 0.0) : null,
                    _ => null
                };
                return requiredAngle is { } required &&
                    Math.Abs(GuidanceAttitudeController.ShortestAngleError(
                        required, VesselControlFrame.NoseAngle(active))) <=
                    sas.MaxAngleErrorRad;
            }
            // Compares the world's navigation target with the objective's body; the active vessel
            // is not involved.
            case NavTargetBodyObjective navBody:
                return world.NavTargetBodyId == navBody.BodyId;
            // Same comparison as the body target, for a vessel id.
            case NavTargetVesselObjective navVessel:
                return world.NavTargetVesselId == navVessel.VesselId;
            // Any one parachute on the active vessel in its full state is enough.
            case FullyDeployParachuteObjective:
                foreach (var state in active.State.ParachuteState.Values)
                    if (ParachuteStates.IsFull(state)) return true;
                return false;
            // The orbit must be closed around a matching body and meet each enabled limit. The
            // periapsis floor is scaled and raised to the atmosphere top when required. Example:
            // minimum 70000 at scale 1 with an 80000 atmosphere top needs 80000.
            case AchieveOrbitObjective orbit:
            {
                if (active.Kind != VesselKind.Player) return false;
                if (!MatchesBody(active.PrimaryBody.Id, orbit.BodyId,
                        orbit.AlternativeBodyIds)) return false;
                var elements = VesselConicCache.Read(active,
                    world.EffectiveMu(active.PrimaryBody));
                if (elements == null) return false;
                if (!elements.IsElliptic) return false;
                if (orbit.RequireSoiContainment &&
                    elements.ApoapsisRadius >= active.PrimaryBody.SoiRadius)
                    return false;
                if (orbit.RequireSurfaceClearance &&
                    elements.PeriapsisRadius <= active.PrimaryBody.MaxContactRadius)
                    return false;
                var periapsisAltitude = elements.PeriapsisRadius -
                    active.PrimaryBody.Radius;
                var requiredPeriapsisAltitude = orbit.MinPeriapsisAltitudeMetres *
                    world.SolarSystem.LengthScale;
                if (orbit.RequireAtmosphereClearance)
                    requiredPeriapsisAltitude =
                        Math.Max(requiredPeriapsisAltitude,
                            active.PrimaryBody.AtmosphereTopAltitude);
                if (periapsisAltitude < requiredPeriapsisAltitude) return false;
                if (orbit.MaxApoapsisAltitudeMetres is { } maxApoapsis &&
                    elements.ApoapsisRadius - active.PrimaryBody.Radius >
                    maxApoapsis * world.SolarSystem.LengthScale)
                    return false;
                return true;
            }
            // A landing on the body can end the objective when allowed. Otherwise the vessel must
            // be above the atmosphere top and its conic must be closed.
            case ExitAtmosphereObjective atmosphere:
            {
                if (active.Kind != VesselKind.Player) return false;
                if (active.PrimaryBody.Id != atmosphere.BodyId) return false;
                // A body contact made while attempting the exit is a genuine
                // final state, not an atmospheric violation.
                if (atmosphere.AllowLandedCompletion &&
                    LandingAssessment.IsLandedOn(world, active, atmosphere.BodyId))
                    return true;
                // Above the atmosphere top, the current conic must be a
                // closed orbit.
                if (active.PrimaryBody.AtmosphereAltitudeAt(active.State.Position) <=
                    active.PrimaryBody.AtmosphereTopAltitude) return false;
                var orbitAfterExit = VesselConicCache.Read(active,
                    world.EffectiveMu(active.PrimaryBody));
                return orbitAfterExit is { IsElliptic: true };
            }
            // The conic must be closed, usable and have periapsis at or below the body radius. Its
            // apoapsis must also stay inside the SOI when the SOI radius is finite and positive.
            case SurfaceInterceptCourseObjective intercept:
            {
                if (active.Kind != VesselKind.Player) return false;
                if (active.PrimaryBody.Id != intercept.BodyId) return false;
                if (intercept.AllowLandedCompletion &&
                    LandingAssessment.IsLandedOn(world, active, intercept.BodyId))
                    return true;
                var elements = VesselConicCache.Read(active,
                    world.EffectiveMu(active.PrimaryBody));
                if (elements is not { IsElliptic: true, IsRailUsable: true } ||
                    elements.PeriapsisRadius > active.PrimaryBody.Radius)
                    return false;
                return !double.IsFinite(active.PrimaryBody.SoiRadius) ||
                    active.PrimaryBody.SoiRadius <= 0 ||
                    elements.ApoapsisRadius < active.PrimaryBody.SoiRadius;
            }
            // Delegates to the conic sea-level crossing test.
            case OceanReentryCourseObjective ocean:
            {
                if (active.Kind != VesselKind.Player) return false;
                if (active.PrimaryBody.Id != ocean.BodyId) return false;
                return PredictsOceanReentry(world, active);
            }
            // With BodyId set, only flags on that body count. Without it, flags on the body with
            // id "earth" are skipped. With a target angle, the wrapped angular difference must be
            // within MaxAngularErrorRadians. Example: target 0.1 and flag 6.25 wrap to about
            // −0.13.
            case PlantFlagObjective plant:
                foreach (var flag in world.PlantedFlags)
                {
                    if (plant.BodyId != null)
                    {
                        if (flag.BodyId != plant.BodyId) continue;
                    }
                    else if (flag.BodyId == "earth")
                        continue;
                    if (plant.TargetSurfaceAngleRadians is not { } target)
                        return true;
                    if (Math.Abs(Angles.WrapPi(flag.SurfaceAngle - target)) <=
                        plant.MaxAngularErrorRadians) return true;
                }
                return false;
            // The battery must exist and reach its fraction, and power must be rising or charging
            // by sun on the pad. Example: max 10 kWh at fraction 0.8 needs 8 kWh.
            case PowerRestoredObjective power:
                return active.State.MaxChargeKwh > 0 &&
                    active.State.ChargeKwh >= active.State.MaxChargeKwh * power.MinChargeFraction &&
                    (active.State.LastElectricNetKw > 0 ||
                     ElectricSource.SolarChargingOnPad(world, active));
            default:
                return false;
        }
    }

    /// <summary>
    /// The event type must match exactly, so subclasses of EventType never match. Active-vessel
    /// objectives accept only scoped events flagged WasActive.
    /// </summary>
    private static bool CheckEvent(EventObjective obj, WorldState world, IReadOnlyList<SimEvent> events)
    {
        for (var i = 0; i < events.Count; i++)
        {
            var e = events[i];
            if (e.GetType() != obj.EventType) continue;
            if (obj.RequiresActiveVessel &&
                (e is not IActiveVesselScopedEvent { WasActive: true })) continue;
            if (obj.Matches(e, world)) return true;
        }
        return false;
    }

    /// <summary>
    /// Passes if any crew member aboard has a recorded landing on originBodyId.
    /// </summary>
    private static bool HasReturnedCrew(WorldState world, Vessel vessel, string originBodyId)
    {
        foreach (var slot in vessel.State.CrewByPart)
        {
            var members = slot.Value;
            for (var c = 0; c < members.Count; c++)
                if (world.LandedBodyIdsByCrewId.TryGetValue(members[c].Id, out var landings) &&
                    landings.Contains(originBodyId)) return true;
        }
        return false;
    }

    private static bool IsLandedOn(WorldState world, Vessel active, string? bodyId)
    {
        return LandingAssessment.IsLandedOn(world, active, bodyId);
    }

    /// <summary>
    /// Sums members over every part slot.
    /// </summary>
    private static int CountCrewAboard(Vessel vessel)
    {
        var total = 0;
        foreach (var (_, members) in vessel.State.CrewByPart) total += members.Count;
        return total;
    }

    private static bool HasCrewMember(Vessel vessel, string crewMemberId)
    {
        foreach (var (_, members) in vessel.State.CrewByPart)
            for (var i = 0; i < members.Count; i++)
                if (members[i].Id == crewMemberId) return true;
        return false;
    }

    /// <summary>
    /// Only parts whose catalog entry has a parachute and that have a tracked state are considered.
    /// An open or Recovered chute passes.
    /// </summary>
    private static bool HasRecoveryParachute(Vessel active)
    {
        var parts = active.Blueprint?.Parts;
        if (parts == null) return false;
        for (var i = 0; i < parts.Count; i++)
        {
            var part = parts[i];
            if (PartCatalog.Resolve(part)?.Parachute is not { } _ ||
                !active.State.ParachuteState.TryGetValue(part.InstanceId, out var state))
                continue;
            if (ParachuteStates.IsOpen(state) || state == ParachuteState.Recovered)
                return true;
        }
        return false;
    }

    /// <summary>
    /// Bodies without water never count as over water; otherwise the ocean test uses the vessel's
    /// angle in the XY plane.
    /// </summary>
    private static bool IsOverWater(Vessel active)
    {
        var body = active.PrimaryBody;
        if (body.Water == null) return false;
        var p = active.State.Position;
        return body.IsOceanAt(Math.Atan2(p.Y, p.X));
    }

    /// <summary>
    /// Checks the main id first, then each alternative in order.
    /// </summary>
    private static bool MatchesBody(string current, string bodyId, IReadOnlyList<string> alternatives)
    {
        if (current == bodyId) return true;
        for (var i = 0; i < alternatives.Count; i++)
            if (current == alternatives[i]) return true;
        return false;
    }

    /// <summary>
    /// True when the current conic's next crossing of sea level lies over
    /// ocean.
    /// </summary>
    private static bool PredictsOceanReentry(WorldState world, Vessel active)
    {
        var body = active.PrimaryBody;
        var water = body.Water;
        if (water == null) return false;
        var radius = body.Radius + water.SeaLevel;
        // A vessel already at or below sea level has no crossing ahead.
        if (active.State.Position.Length <= radius) return false;
        var elements = VesselConicCache.Read(active, world.EffectiveMu(body));
        // Fails for a near-circular conic, for a periapsis that stays above sea level, and for a
        // closed orbit that lies entirely below it.
        if (elements == null || elements.Eccentricity <= 1e-9 ||
            elements.PeriapsisRadius >= radius ||
            (elements.IsElliptic && elements.ApoapsisRadius <= radius))
            return false;
        var cosine = (elements.SemiLatusRectum / radius - 1) / elements.Eccentricity;
        // A cosine outside [−1, 1] means this conic has no sea-level crossing.
        if (cosine is < -1 or > 1) return false;
        var trueAnomaly = Math.Acos(cosine) *
            (elements.Prograde ? -1.0 : 1.0);
        if (!double.IsFinite(OrbitSolver.TimeForwardFromTheta(elements,
            elements.TrueAnomalyAtEpoch, trueAnomaly))) return false;
        var crossing = OrbitSolver.PositionAtTrueAnomaly(elements, trueAnomaly);
        return body.IsOceanAt(Math.Atan2(crossing.Y, crossing.X));
    }

    /// <summary>Evaluates the progression-free tutorial set.</summary>
    public static MissionEvaluationResult EvaluateTraining(WorldState world,
        MissionCatalog lessons, IReadOnlyDictionary<string, MissionState> previous,
        IReadOnlyList<SimEvent>? events = null, double dtSeconds = 0)
    {
        // Runs only while the progression reports training mode.
        return EvaluateIsolated(world, lessons, previous, events, dtSeconds,
            world.Progression.IsTraining);
    }

    /// <summary>Evaluates the progression-free assignment set.</summary>
    public static MissionEvaluationResult EvaluateAssignment(WorldState world,
        MissionCatalog assignments, IReadOnlyDictionary<string, MissionState> previous,
        IReadOnlyList<SimEvent>? events = null, double dtSeconds = 0)
    {
        // Runs only while the progression reports assignment mode.
        return EvaluateIsolated(world, assignments, previous, events, dtSeconds,
            world.Progression.IsAssignment);
    }

    private static MissionEvaluationResult EvaluateIsolated(WorldState world,
        MissionCatalog lessons, IReadOnlyDictionary<string, MissionState> previous,
        IReadOnlyList<SimEvent>? events, double dtSeconds, bool allowed)
    {
        // Only the currently accepted mission, looked up in the given catalog, is evaluated;
        // otherwise the previous map is returned untouched.
        var accepted = world.Progression.AcceptedMissionId;
        var def = accepted == null ? null : lessons.TryById(accepted);
        if (!allowed || def == null)
            return new MissionEvaluationResult { Updated = previous,
                JustCompletedIds = [], JustCompletedBonuses = [], JustFailedIds = [] };
        // Clone once per immutable source.
        var lesson = RewardFreeLessons.GetValue(def, source => new MissionDef(source)
        {
            Reward = null,
            Bonuses = [],
            PrerequisiteIds = [],
            Requirements = new ProgressionRequirement()
        });
        // The single-item list means only the lesson's entry can change; all other entries of
        // previous pass through as they are.
        return Evaluate(world, [lesson], previous, events, dtSeconds);
    }

    /// <summary>
    /// Evaluates independent outcome objectives through the same completion
    /// records used by phased missions.
    /// </summary>
    public static MissionState EvaluateOutcome(WorldState world,
        string stateId, IReadOnlyList<MissionObjective> objectives,
        MissionState? previous, Vessel? candidate, double dtSeconds = 0,
        bool sameVessel = false, IReadOnlyList<SimEvent>? events = null)
    {
        // The time step must be finite and not negative; NaN is rejected as well.
        if (!double.IsFinite(dtSeconds) || dtSeconds < 0)
            throw new ArgumentOutOfRangeException(nameof(dtSeconds));
        var state = previous ?? new MissionState { MissionId = stateId };
        // Terminal states and empty objective lists return unchanged. This happens before the id
        // check, so a finished state is returned even when its id differs from stateId.
        if (state.IsCompleted || state.IsFailed || objectives.Count == 0)
            return state;
        if (state.MissionId != stateId)
            throw new ArgumentException("Objective state belongs to another operation.",
                nameof(previous));
        // Unlike Evaluate, missing events fall back to the world's own event list.
        events ??= world.SimEvents;
        // In same-vessel mode, a different candidate starts a fresh state; a null candidate keeps
        // the recorded one.
        if (sameVessel && state.AnchorVesselId is { } anchor &&
            candidate is not null && anchor != candidate.Id)
            state = new MissionState { MissionId = stateId };
        // Both collections are always copied, so the change test below compares them with the
        // unchanged originals.
        var satisfied = new HashSet<string>(state.SatisfiedObjectiveIds);
        var progress = new Dictionary<string, double>(state.ObjectiveProgress);
        foreach (var objective in objectives)
        {
            if (satisfied.Contains(objective.Id)) continue;
            bool complete;
            // Adds the Quantity of each matching transfer event to the stored total. Completion
            // allows a 1e-9 tolerance. Example: stored 40 plus events of 15 and 10 gives 65, which
            // meets a target of 65.
            if (objective is ProgramTransferObjective transfer)
            {
                var quantity = progress.GetValueOrDefault(objective.Id);
                foreach (var transferred in events.OfType<ResourceTransferredEvent>())
                    if (transfer.Matches(transferred, world, candidate))
                        quantity += transferred.Quantity;
                // A key is written only when the value moved or already exists, so a zero total
                // adds no entry that would register as a change.
                if (quantity != progress.GetValueOrDefault(objective.Id) ||
                    progress.ContainsKey(objective.Id)) progress[objective.Id] = quantity;
                complete = quantity + 1e-9 >= transfer.Quantity;
            }
            else if (objective is ProgressObjective cumulative)
            {
                var oldProgress = progress.GetValueOrDefault(objective.Id);
                var delta = candidate is null
                    ? (double?)null
                    : cumulative.TickDelta(world, candidate, dtSeconds);
                var nextProgress = delta is { } nominal
                    ? oldProgress + nominal
                    : cumulative.ResetsOnBreak ? 0 : oldProgress;
                // Same write rule as transfers: an unchanged zero adds no key.
                if (nextProgress != progress.GetValueOrDefault(objective.Id) ||
                    progress.ContainsKey(objective.Id)) progress[objective.Id] = nextProgress;
                complete = nextProgress >= cumulative.TargetValue;
            }
            else
                complete = objective switch
                {
                    ProgramStateObjective program => program.IsSatisfied(world, candidate),
                    StateObjective current => CheckState(current, world, candidate),
                    EventObjective eventObjective => CheckOutcomeEvent(eventObjective,
                        world, events, candidate),
                    _ => false
                };
            if (complete) satisfied.Add(objective.Id);
        }
        // A change is any difference in the satisfied set, the progress key count, or any progress
        // value.
        var changed = !satisfied.SetEquals(state.SatisfiedObjectiveIds) ||
            progress.Count != state.ObjectiveProgress.Count ||
            progress.Any(p =>
                !state.ObjectiveProgress.TryGetValue(p.Key, out var old) || p.Value != old);
        // Done when every objective in the list is satisfied; no phases are involved here.
        var phaseDone = objectives.All(o => satisfied.Contains(o.Id));
        // An unchanged, unfinished state is returned as the same instance.
        if (!changed && !phaseDone) return state;
        // On completion the count is set to 1 rather than incremented, and the anchor moves to the
        // candidate in same-vessel mode.
        return state.With(
            status: phaseDone ? MissionStatus.Completed : null,
            satisfiedObjectiveIds: satisfied,
            completedAtSimTime: phaseDone ? world.SimTime : null,
            completionCount: phaseDone ? 1 : null,
            objectiveProgress: progress,
            anchorVesselId: sameVessel && candidate != null ? candidate.Id :
                state.AnchorVesselId);
    }

    /// <summary>
    /// Without a candidate, or for objectives not tied to the active vessel, the plain event check
    /// applies.
    /// </summary>
    private static bool CheckOutcomeEvent(EventObjective objective,
        WorldState world, IReadOnlyList<SimEvent> events, Vessel? candidate)
    {
        if (candidate == null || !objective.RequiresActiveVessel)
            return CheckEvent(objective, world, events);
        // A dock qualifies only when the candidate is the host vessel and the event was flagged
        // active.
        if (objective.EventType == typeof(DockedEvent))
            return events.OfType<DockedEvent>().Any(e =>
                e.HostVesselId == candidate.Id && e.WasActive &&
                objective.Matches(e, world));
        // Every other active-vessel event requires the candidate to be the world's active vessel.
        return candidate.Id == world.ActiveVesselId && CheckEvent(objective, world, events);
    }
}
