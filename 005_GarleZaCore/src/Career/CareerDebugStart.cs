/*
 * Puts a world into a story career in which one chosen mission is in progress and every mission it
 * transitively requires is completed. Progression fields are reset first. Prerequisites are then
 * completed depth-first, so each mission's own prerequisites and rewards are applied before that
 * mission's. The resulting states replace world.MissionStates entirely, which drops the state of
 * every unrelated mission.
 */
using GarleZa.Core.Missions;
using GarleZa.Core.Sim;
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.Core.Career;

/// Applies the smallest persistent progression state required to test one mission
/// without replaying its training prerequisites through the UI.
public static class CareerDebugStart
{
    public static void Apply(WorldState world, CareerCatalog catalog, string missionId)
    {
        ArgumentNullException.ThrowIfNull(world);
        ArgumentNullException.ThrowIfNull(catalog);
        // An unknown id throws ArgumentException before any progression field has been changed.
        var selected = catalog.Missions.TryById(missionId)
            ?? throw new ArgumentException($"Unknown career mission '{missionId}'.", nameof(missionId));
        var progression = world.Progression;
        progression.Mode = GameMode.Story;
        progression.CareerVersion = 2;
        progression.VehicleBalance = VehicleBalance.Standard;
        // Research XP and the unlock, badge and discovery collections are cleared, so afterwards
        // the only rewards present are those of the prerequisites completed below.
        progression.ResearchXp = 0;
        progression.AcceptedMissionId = selected.Id;
        progression.UnlockedPartIds.Clear();
        progression.UnlockedPartChoices.Clear();
        progression.EarnedBadgeIds.Clear();
        progression.SeenGuidanceStepIds.Clear();
        progression.DiscoveryKeys.Clear();
        progression.ClosestApproachMetresByBodyId.Clear();
        progression.LandedBodyIds.Clear();

        var states = new Dictionary<string, MissionState>();
        var completed = new HashSet<string>();
        // visiting holds the ids on the current recursion path, and completed holds finished ids.
        // A mission reached through two different prerequisites is completed and rewarded once,
        // while an id met again on its own path means a cycle.
        var visiting = new HashSet<string>();
        for (var index = 0; index < selected.PrerequisiteIds.Count; index++)
        {
            CompletePrerequisite(selected.PrerequisiteIds[index]);
        }
        // Assigned after the prerequisites run, so this InProgress entry is the final state for
        // the selected id.
        states[selected.Id] = new MissionState
        {
            MissionId = selected.Id,
            Status = MissionStatus.InProgress,
        };

        void CompletePrerequisite(string id)
        {
            if (completed.Contains(id)) return;
            // Add returns false only when the id is already on the current path, which means the
            // prerequisite graph loops back to it.
            if (!visiting.Add(id)) throw new InvalidOperationException($"Career prerequisite cycle reaches '{id}'.");
            var mission = catalog.Missions.TryById(id)
                ?? throw new InvalidOperationException($"Mission '{selected.Id}' requires missing mission '{id}'.");
            for (var index = 0; index < mission.PrerequisiteIds.Count; index++)
                CompletePrerequisite(mission.PrerequisiteIds[index]);
            visiting.Remove(id);
            var satisfiedObjectiveIds = new HashSet<string>();
            for (var index = 0; index < mission.Objectives.Count; index++)
                satisfiedObjectiveIds.Add(mission.Objectives[index].Id);
            var completedPhaseIds = new HashSet<string>();
            for (var index = 0; index < mission.Phases.Count; index++)
                completedPhaseIds.Add(mission.Phases[index].Id);
            states[id] = new MissionState
            {
                MissionId = id,
                Status = MissionStatus.Completed,
                CompletionCount = 1,
                SatisfiedObjectiveIds = satisfiedObjectiveIds,
                CompletedAtSimTime = 0,
                CurrentPhaseIndex = Math.Max(0, mission.Phases.Count - 1),
                CompletedPhaseIds = completedPhaseIds,
            };
            // Rewards are merged in completion order. The reward's unlock lists pass through the
            // progression catalog's Expand methods before being added to progression.
            if (mission.Reward is { } reward)
            {
                progression.AwardResearch(reward.ResearchXp);
                progression.UnlockedPartChoices.UnionWith(
                    catalog.Progression.ExpandUnlockPartChoices(reward.UnlockPartChoices));
                progression.UnlockedPartIds.UnionWith(
                    catalog.Progression.ExpandUnlockPartIds(reward.UnlockPartIds));
                progression.EarnedBadgeIds.UnionWith(reward.BadgeIds);
            }
            completed.Add(id);
        }
        world.MissionStates = states;
    }
}
