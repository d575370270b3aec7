/*
 * Decides whether a training milestone objective currently holds by reading world state, and
 * returns false for every objective whenever progression is not in training. IsSatisfied picks a
 * check by the objective's kind, either inline or through helpers for colony stock, blueprint
 * contents and the flight program log. RecordColonyLaunch adds proof keys to the world's completed
 * guidance step set, and the LocalLaunch check later looks for keys built by the same
 * LocalLaunchProof format. Scan results for each runner's log are cached and refreshed only when
 * that runner's log version changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using GarleZa.Core.Galaxy;
using GarleZa.Core.Missions;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Core.Scripting;
using GarleZa.Core.Sim;

namespace GarleZa.Core.Training;

public static class TrainingMilestoneEvaluator
{
    /// <summary>
    /// Keyed weakly by runner, so this cache does not keep a runner alive and a cached proof lives
    /// only as long as its runner.
    /// </summary>
    private static readonly ConditionalWeakTable<FlightProgramRunner, ProgramProof> ProgramProofs = new();

    public static bool IsSatisfied(WorldState world, TrainingMilestoneObjective objective)
    {
        if (!world.Progression.IsTraining)
            return false;

        // Null when there is no active vessel, and every case that reads it checks for null first,
        // so those milestones read false.
        var vessel = world.HasActiveVessel ? world.ActiveVessel : null;
        // PistonRetracted and JointReturned first require the target to exist, because a missing
        // joint reads as angle 0 through GetValueOrDefault and would otherwise pass. BatteryAdded
        // counts power parts with a battery and no positive reaction wheel torque, and it needs
        // strictly more than Threshold: Threshold 1 needs two. The four blueprint kinds fall to
        // the default false when the active vessel has no blueprint.
        return objective.Kind switch
        {
            TrainingMilestone.SuitHasSpare => world.Vessels.Any(v => v.Kind == VesselKind.Astronaut
                && v.State.Astronaut is { IsDead: false } && SuitInventory.Bag(v).Any(i => i.Id == objective.TargetId)),
            TrainingMilestone.SpareStored => world.Vessels.Any(v => v.Kind == VesselKind.Player
                && v.State.InventoryByPart.Values.Any(items => items.Any(i => i.Id == objective.TargetId))),
            TrainingMilestone.PistonExtended => vessel is not null && PistonControl.Extension(vessel, objective.TargetId ?? "") >= objective.Threshold,
            TrainingMilestone.PistonRetracted => vessel is not null && vessel.Blueprint?.ByInstanceId(objective.TargetId ?? "") is not null
                && PistonControl.Extension(vessel, objective.TargetId ?? "") <= objective.Threshold,
            TrainingMilestone.JointTurned => vessel is not null && vessel.State.JointAngle.Any(pair => pair.Key == objective.TargetId
                && Math.Abs(pair.Value) >= objective.Threshold),
            TrainingMilestone.JointReturned => vessel is not null && ArticulatedJointControl.RevoluteJointDef(vessel, objective.TargetId ?? "") is not null
                && Math.Abs(vessel.State.JointAngle.GetValueOrDefault(objective.TargetId ?? "")) <= objective.Threshold,
            TrainingMilestone.GrabReleased => vessel is not null && vessel.State.GrabberAnchors.Count == 0,
            TrainingMilestone.GrabCaptured => vessel is not null && vessel.State.GrabberAnchors.Count > 0,
            TrainingMilestone.BatteryAdded => world.ById(objective.TargetId ?? "") is { Kind: VesselKind.Player } added
                && added.Blueprint?.Parts.Count(p => PartCatalog.Resolve(p) is { Battery: not null, Category: PartCategory.Power, ReactionWheelTorque: <= 0 }) > objective.Threshold,
            TrainingMilestone.SpareFitted => world.Vessels.Any(v => v.Kind == VesselKind.Player
                && v.Blueprint?.Parts.Any(p => p.InstanceId == objective.TargetId) == true),
            TrainingMilestone.WinchPaidOut => world.RopePairs.Any(pair => pair.MaxLength >= objective.Threshold),
            TrainingMilestone.WinchReeledIn => world.RopePairs.Any(pair => pair.MaxLength <= objective.Threshold),
            TrainingMilestone.ProgramInstalled => vessel?.FlightProgram is not null,
            TrainingMilestone.ProgramRan => vessel?.Autopilot is FlightProgramRunner runner && PointingCommandRan(runner)
                && vessel.State.SasEnabled && vessel.State.SasMode == SasHoldMode.Prograde,
            TrainingMilestone.ProgramTakenOver => vessel?.Autopilot is FlightProgramRunner taken && taken.TakenOver
                && !taken.LocksPlayerControl && !vessel.FlightProgramArmed,
            TrainingMilestone.PrecisePlacement or TrainingMilestone.RotatedFrame or TrainingMilestone.CustomPaint or TrainingMilestone.DecalPlaced
                when vessel?.Blueprint is { } blueprint => BlueprintSatisfies(blueprint, objective.Kind),
            TrainingMilestone.SurveyComplete => objective.TargetId is { } bodyId && world.Survey.IsSurveyed(bodyId),
            TrainingMilestone.MaterialsProduced => ColonyHasMetal(world, objective),
            TrainingMilestone.LocalLaunch => vessel is { Kind: VesselKind.Player } rover
                && rover.PrimaryBody.Id == objective.TargetId && rover.LaunchLineageIds.Any(id => world.FlightGuidanceCompletedStepIds.Contains(LocalLaunchProof(objective.TargetId ?? "", id))),
            TrainingMilestone.InterstellarDestinationChosen => world.StellarTarget?.StarSystemId == objective.TargetId,
            TrainingMilestone.InterstellarOnCourse => vessel is not null && world.StellarTarget?.StarSystemId == objective.TargetId && (world.Galaxy.IsInterstellar(vessel.Id) || world.StellarDeparture is { IsOnCourse: true, BurnNow: false } departure && departure.TargetSystemId == objective.TargetId && !vessel.State.EngineOn),
            TrainingMilestone.InterstellarSlowedForArrival => vessel is not null && world.Galaxy.StateFor(vessel.Id) is { } state && world.Galaxy.IsInterstellar(vessel.Id)
                && InterstellarFlightResolver.CanArriveAt(state.VelocityMetresPerSecond.Length),
            TrainingMilestone.InterstellarDeparted => vessel is not null && world.Galaxy.IsInterstellar(vessel.Id),
            TrainingMilestone.InterstellarArrived => world.Galaxy.CurrentSystemId == objective.TargetId && vessel is not null && !world.Galaxy.IsInterstellar(vessel.Id),
            _ => false,
        };
    }

    /// <summary>
    /// Walks the stocks by index and passes on the first stock on the target body with metal at or
    /// above Threshold. With Threshold 10, metal 10 passes. No stocks means false.
    /// </summary>
    private static bool ColonyHasMetal(WorldState world, TrainingMilestoneObjective objective)
    {
        for (int i = 0; i < world.ColonyStocks.Count; i++)
        {
            var stock = world.ColonyStocks.At(i);
            if (stock.Key.BodyId == objective.TargetId && stock.Amount.Metal >= objective.Threshold)
                return true;
        }
        return false;
    }

    private static bool PointingCommandRan(FlightProgramRunner runner)
    {
        // The first call for a runner creates an empty proof whose LogVersion of -1 forces a copy
        // below.
        var proof = ProgramProofs.GetValue(runner, static _ => new ProgramProof());
        // The log is copied and rescanned only after it changes, so repeated polls of an unchanged
        // log reuse Ran.
        if (proof.LogVersion != runner.LogVersion)
        {
            runner.CopyLog(proof.Entries);
            // Both the block id and the text must match exactly.
            proof.Ran = proof.Entries.Any(entry => entry.BlockId == "log" && entry.Text == "Prograde pointing requested");
            proof.LogVersion = runner.LogVersion;
        }
        return proof.Ran;
    }

    public static void RecordColonyLaunch(WorldState world, string bodyId, IEnumerable<string> launchedIds)
    {
        // Records nothing outside training or while any mission other than the colony launch one
        // is accepted.
        if (!world.Progression.IsTraining || world.Progression.AcceptedMissionId != "training_colony_launch") return;
        foreach (var id in launchedIds)
        {
            var vessel = world.ById(id);
            // Only player vessels on the given body count. An id that resolves to no vessel fails
            // the pattern and is skipped.
            if (vessel is { Kind: VesselKind.Player } && vessel.PrimaryBody.Id == bodyId)
                foreach (var lineage in vessel.LaunchLineageIds)
                    world.FlightGuidanceCompletedStepIds.Add(LocalLaunchProof(bodyId, lineage));
        }
    }

    /// <summary>
    /// Shared by the writer and the LocalLaunch check. Body "moon" with lineage "a1" gives
    /// "training:paid-colony-launch:moon:a1".
    /// </summary>
    private static string LocalLaunchProof(string bodyId, string lineage) => "training:paid-colony-launch:" + bodyId + ":" + lineage;

    /// <summary>
    /// Checks a blueprint without needing a world. PrecisePlacement needs an offset beyond 1e-6
    /// metres. RotatedFrame takes the angle modulo 360, so 360 or -720 count as unrotated while 361
    /// counts, and the frame must hold a part. CustomPaint looks only at the instance "tank". Other
    /// kinds return false.
    /// </summary>
    public static bool BlueprintSatisfies(GridBlueprint blueprint, TrainingMilestone kind) => kind switch
    {
        TrainingMilestone.PrecisePlacement => blueprint.Parts.Any(p => p.Precise && (Math.Abs(p.OffsetXMetres) > 0.000001 || Math.Abs(p.OffsetYMetres) > 0.000001)),
        TrainingMilestone.RotatedFrame => blueprint.Frames.Any(frame => Math.Abs(frame.AngleDeg % 360.0) > 0.001
            && blueprint.Parts.Any(p => p.FrameId == frame.Id)),
        TrainingMilestone.CustomPaint => blueprint.Parts.Any(p => p.InstanceId == "tank" && p.TintRgb is not null),
        TrainingMilestone.DecalPlaced => blueprint.Decals.Count > 0 || blueprint.Parts.Any(p => p.Decals.Count > 0),
        _ => false,
    };

    /// <summary>
    /// Cached scan of one runner's log. Entries is the buffer the log is copied into.
    /// </summary>
    private sealed class ProgramProof
    {
        public bool Ran;
        /// <summary>
        /// Starts at -1 so the first check copies the log unless the runner reports that same
        /// value.
        /// </summary>
        public int LogVersion = -1;
        public readonly List<FlightProgramRunner.LogEntry> Entries = new();
    }
}

/// <summary>
/// A pure predicate over lesson-owned proof state.
/// </summary>
public sealed class TrainingMilestoneObjective : StateObjective
{
    public required TrainingMilestone Kind { get; init; }
    public required string Label { get; init; }
    public string? TargetId { get; init; }
    /// <summary>
    /// Its meaning depends on Kind: extension, joint angle, rope length, part count or metal
    /// amount.
    /// </summary>
    public double Threshold { get; init; }
    public override string Describe() => Label;
}
