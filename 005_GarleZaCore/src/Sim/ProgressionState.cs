/*
 * Holds a career's mode and progress and answers whether parts may be used. When a Program is set,
 * the availability checks defer to program research. Outside Story mode they allow everything.
 * Otherwise they ask the stock career progression, passing any loans from the accepted mission.
 * CopyFrom replaces the whole state, while MergeMonotonicFrom folds in only values that grow.
 */
using System;
using System.Collections.Generic;
using GarleZa.Core.Career;
using GarleZa.Core.Rocket;
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.Core.Sim;

/// <summary>
/// Explicit career/game-mode state.</summary>
public sealed class ProgressionState
{
    public const int CurrentCareerVersion = 2;
    public GameMode Mode { get; set; }
    public int CareerVersion { get; set; }
    public ProgramState? Program { get; set; }
    public VehicleBalance VehicleBalance { get; set; }
    public int ResearchXp { get; set; }
    public int LaunchCount { get; set; }
    public string? AcceptedMissionId { get; set; }
    public bool IsStory => Mode == GameMode.Story;
    public bool IsTraining => Mode == GameMode.Training;
    public bool IsAssignment => Mode == GameMode.Assignment;
    public bool AssignmentDisqualified { get; set; }

    public bool IsPartAvailable(string partId)
    {
        if (Program != null)
        {
            // With a program set, an id missing from the part catalog is unavailable.
            var programDef = PartCatalog.TryById(partId);
            return programDef != null && ProgramResearch.IsPartAvailable(
                Program.Rules, Program.Economy, programDef);
        }
        if (!IsStory) return true;
        var def = PartCatalog.TryById(partId);
        // Known parts go through the PartChoice overload; unknown ids fall back to a check by id
        // alone.
        if (def != null) return IsPartAvailable(def);
        var catalog = CareerCatalog.Stock;
        // Loans come from the accepted mission. With no mission, or a mission id the catalog
        // lacks, no loans are passed.
        var mission = AcceptedMissionId != null ? catalog.Missions.TryById(AcceptedMissionId) : null;
        return catalog.Progression.IsPartAvailable(partId, this, mission?.LoanedPartIds);
    }

    public bool IsPartAvailable(PartDef def) => IsPartAvailable(PartChoice.From(def));

    public bool IsPartAvailable(PartChoice choice)
    {
        if (Program != null)
            return ProgramResearch.IsPartAvailable(Program.Rules, Program.Economy, choice);
        if (!IsStory) return true;
        var catalog = CareerCatalog.Stock;
        var mission = AcceptedMissionId != null ? catalog.Missions.TryById(AcceptedMissionId) : null;
        return catalog.Progression.IsChoiceAvailable(choice, this,
            mission?.LoanedPartChoices, mission?.LoanedPartIds);
    }

    public bool IsPlacedPartAvailable(Rocket.Blueprint.GridPart placed, PartDef def)
    {
        if (Program != null)
            return ProgramResearch.IsPlacedPartAvailable(Program.Rules, Program.Economy, placed, def);
        if (!IsStory) return true;
        var catalog = CareerCatalog.Stock;
        var mission = AcceptedMissionId != null ? catalog.Missions.TryById(AcceptedMissionId) : null;
        return catalog.Progression.IsPlacedPartAvailable(placed, def, this,
            mission?.LoanedPartIds, mission?.LoanedPartChoices);
    }

    /// <summary>
    /// Zero and negative awards are ignored, so research never decreases through this method.
    /// </summary>
    public void AwardResearch(int amount) { if (amount > 0) ResearchXp += amount; }

    /// <summary>
    /// The sets are get-only, so owners mutate them in place and CopyFrom clears them rather than
    /// reassigning.
    /// </summary>
    public HashSet<string> UnlockedPartIds { get; } = new();
    public HashSet<PartChoice> UnlockedPartChoices { get; } = new();
    public HashSet<string> EarnedBadgeIds { get; } = new();
    public HashSet<string> SeenGuidanceStepIds { get; } = new();
    public HashSet<string> DiscoveryKeys { get; } = new();
    public Dictionary<string, double> ClosestApproachMetresByBodyId { get; } = new();
    public HashSet<string> LandedBodyIds { get; } = new();

    /// <summary>Replaces the complete career payload with a copy of another state.</summary>
    internal void CopyFrom(ProgressionState other)
    {
        if (ReferenceEquals(this, other)) return;
        // Read before Mode is overwritten, so it reflects this state's old mode.
        bool packageAssignmentDisqualified = IsAssignment && AssignmentDisqualified;
        Mode = other.Mode;
        // Here IsAssignment sees the new mode. An existing disqualification survives only when
        // both the old and new modes are Assignment; otherwise the incoming value wins.
        AssignmentDisqualified = other.AssignmentDisqualified || (IsAssignment && packageAssignmentDisqualified);
        CareerVersion = other.CareerVersion;
        // A snapshot, so the two states do not share one program object.
        Program = other.Program?.Snapshot();
        VehicleBalance = other.VehicleBalance;
        // Scalars are assigned outright, so ResearchXp and LaunchCount can go down here, unlike in
        // a merge.
        ResearchXp = other.ResearchXp;
        LaunchCount = other.LaunchCount;
        AcceptedMissionId = other.AcceptedMissionId;
        UnlockedPartIds.Clear();
        UnlockedPartChoices.Clear();
        EarnedBadgeIds.Clear();
        SeenGuidanceStepIds.Clear();
        DiscoveryKeys.Clear();
        ClosestApproachMetresByBodyId.Clear();
        LandedBodyIds.Clear();
        // With the sets cleared, the merge copies the other state's sets and approach distances
        // exactly.
        MergeMonotonicFrom(other);
    }

    /// <summary>Deterministically merges only values that cannot legally regress:
    /// research, launch count, unlock/badge sets, one-time guidance,
    /// discoveries, best closest-distance per body and landed bodies.</summary>
    public void MergeMonotonicFrom(ProgressionState other)
    {
        // Disqualification is carried over only in assignment mode. Mode, version, program,
        // balance and accepted mission are never merged.
        if (IsAssignment)
            AssignmentDisqualified |= other.AssignmentDisqualified;
        ResearchXp = Math.Max(ResearchXp, other.ResearchXp);
        LaunchCount = Math.Max(LaunchCount, other.LaunchCount);
        UnlockedPartIds.UnionWith(other.UnlockedPartIds);
        UnlockedPartChoices.UnionWith(other.UnlockedPartChoices);
        EarnedBadgeIds.UnionWith(other.EarnedBadgeIds);
        SeenGuidanceStepIds.UnionWith(other.SeenGuidanceStepIds);
        DiscoveryKeys.UnionWith(other.DiscoveryKeys);
        // Keeps the smaller distance per body: 5000 here and 3000 in other gives 3000. Bodies
        // known only to other are added.
        foreach (var (bodyId, metres) in other.ClosestApproachMetresByBodyId)
            if (!ClosestApproachMetresByBodyId.TryGetValue(bodyId, out var current) || metres < current)
                ClosestApproachMetresByBodyId[bodyId] = metres;
        LandedBodyIds.UnionWith(other.LandedBodyIds);
    }
}
