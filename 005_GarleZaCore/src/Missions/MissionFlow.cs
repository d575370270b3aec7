/*
 * Decides which missions a player may take and which one to steer them toward, using each
 * mission's state record and the career progression. Availability has three checks in order: the
 * mission must not be completed, side missions stay locked until every critical mission in a gate
 * chapter is done, and all prerequisites must be complete and the progression requirements met.
 * The listing, recommendation and current-goal methods all go through IsAvailable, so changing
 * that test changes all three. A mission counts as completed only when its state record exists and
 * reports having ever been completed.
 */
using System.Collections.Generic;
using GarleZa.Core.Career;
using GarleZa.Core.Sim;

namespace GarleZa.Core.Missions {

public static class MissionFlow {
    public static bool IsAvailable(MissionCatalog catalog, MissionDef def,
                                   IReadOnlyDictionary<string, MissionState> states,
                                   ProgressionState progression) {
        if (IsCompleted(def.Id, states)) return false;
        // Side missions are checked against the whole catalog on every call, so this costs one
        // pass over all missions for each side mission tested.
        if (def.SideMission && !SideMissionsUnlocked(catalog, states)) return false;
        return PrerequisitesComplete(def, states) && RequirementsMet(def.Requirements, progression);
    }
    public static bool RequirementsMet(ProgressionRequirement requirements, ProgressionState progression) {
        // Part availability is checked against the stock career catalog's progression rules, not
        // against anything passed in with the mission catalog.
        return requirements.IsMet(progression, partId => CareerCatalog.Stock.Progression.IsPartAvailable(partId, progression));
    }
    public static List<MissionDef> AvailableMissions(MissionCatalog catalog,
                                                     IReadOnlyDictionary<string, MissionState> states,
                                                     ProgressionState progression) {
        var result = new List<MissionDef>();
        foreach (var m in catalog.All) if (IsAvailable(catalog, m, states, progression)) result.Add(m);
        return result;
    }
    public static MissionDef? RecommendedMission(MissionCatalog catalog,
                                                 IReadOnlyDictionary<string, MissionState> states,
                                                 ProgressionState progression) {
        MissionDef? best = null;
        foreach (MissionDef m in catalog.All) {
            // Only critical missions with a positive order compete. Because the comparison is
            // strict, ties keep the earlier catalog entry: orders 3, 2, 2 pick the first mission
            // with order 2.
            if (m.SideMission || m.CriticalOrder <= 0) continue;
            if (!IsAvailable(catalog, m, states, progression)) continue;
            if (best == null || m.CriticalOrder < best.CriticalOrder) best = m;
        }
        return best;
    }
    public static MissionDef? CurrentGoal(MissionCatalog catalog,
                                          IReadOnlyDictionary<string, MissionState> states,
                                          ProgressionState progression) {
        string? accepted = progression.AcceptedMissionId;
        MissionDef? d = accepted == null ? null : catalog.TryById(accepted);
        if (d != null) {
            if (IsAvailable(catalog, d, states, progression)) return d;
            // An accepted mission that is no longer available, such as one already completed,
            // stays the goal only while a replay of it is in progress. Otherwise the goal falls
            // back to the recommended mission, which may be null.
            if (states.TryGetValue(d.Id, out MissionState? s) && s.IsReplayInProgress) return d;
        }
        return RecommendedMission(catalog, states, progression);
    }

    static bool PrerequisitesComplete(MissionDef def, IReadOnlyDictionary<string, MissionState> states) {
        foreach (string p in def.PrerequisiteIds) if (!IsCompleted(p, states)) return false;
        return true;
    }
    static bool SideMissionsUnlocked(MissionCatalog catalog, IReadOnlyDictionary<string, MissionState> states) {
        foreach (MissionDef m in catalog.All) {
            if (m.SideMission || m.CriticalOrder <= 0) continue;
            // Only critical missions in a gate chapter count, so a catalog with no such mission
            // leaves side missions unlocked from the start.
            if (!CareerCatalog.IsSideMissionGateChapter(m.ChapterId)) continue;
            if (!IsCompleted(m.Id, states)) return false;
        }
        return true;
    }
    static bool IsCompleted(string id, IReadOnlyDictionary<string, MissionState> states)
        => states.TryGetValue(id, out MissionState? s) && s.HasEverCompleted;
}

}
