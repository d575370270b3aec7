using System.Collections.Generic;
using GarleZa.Core.Career;
using GarleZa.Core.Missions;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Core.Sim;
using GarleZa.Persistence;

namespace GarleZa.UI;

/// <summary>
/// The player's campaign progression, lifted out of <see cref="WorldState"/> so it can
/// be carried between a save and the loaded world: unlocks, badges, discoveries, the
/// accepted mission and the per-save mission states. A snapshot bound to a save name
/// can write its career fields back into that save; one with no bound name is volatile.
/// </summary>
public sealed class ProgressionSnapshot
{
    public readonly System.Collections.Generic.HashSet<string> UnlockedPartIds = new();
    public readonly System.Collections.Generic.HashSet<PartChoice> UnlockedPartChoices = new();
    public readonly System.Collections.Generic.HashSet<string> EarnedBadgeIds = new();
    public readonly System.Collections.Generic.HashSet<string> SeenGuidanceStepIds = new();
    public readonly System.Collections.Generic.HashSet<string> DiscoveryKeys = new();

    /// <summary>Closest tracked approach per body id (metres).</summary>
    public readonly Dictionary<string, double> ClosestApproachMetresByBodyId = new();

    public readonly System.Collections.Generic.HashSet<string> LandedBodyIds = new();
    public readonly Dictionary<string, MissionState> MissionStates = new();

    public bool StoryMode;
    public ProgramState? Program;
    public int CareerVersion;
    public int ResearchXp;
    public string? AcceptedMissionId;
    public double SolarSystemScale = 1.0;
    public VehicleBalance VehicleBalance;

    /// <summary>
    /// The save this snapshot belongs to; <see cref="PersistCareerToSave"/> writes
    /// through it. Null leaves the snapshot unbound, and nothing is written.
    /// </summary>
    public string? BoundSaveName;

    /// <summary>
    /// A fresh, unbound snapshot with no progress: nothing the world does this
    /// session is carried forward.
    /// </summary>
    public static ProgressionSnapshot Sandbox() => new();

    /// <summary>
    /// Read a save's progression block, after migrating the save to the current
    /// career program format.
    /// </summary>
    public static ProgressionSnapshot FromSave(Savegame save)
    {
        // Migrate first, so every field below is read in the current career program format.
        save = CareerProgramMigration.Upgrade(save);
        // Any mode other than "story" loads as freeplay, and any balance other than "forgiving",
        // missing included, loads as Realistic.
        var snapshot = new ProgressionSnapshot
        {
            StoryMode = save.Mode == "story",
            Program = save.Program?.Restore(),
            CareerVersion = save.CareerVersion,
            ResearchXp = save.ResearchXp,
            BoundSaveName = save.Name,
            SolarSystemScale = save.SolarSystemScale,
            VehicleBalance = save.VehicleBalance == "forgiving"
                ? VehicleBalance.Forgiving
                : VehicleBalance.Standard,
        };
        snapshot.UnlockedPartIds.UnionWith(save.UnlockedPartIds);
        snapshot.UnlockedPartChoices.UnionWith(save.UnlockedPartChoices);
        snapshot.EarnedBadgeIds.UnionWith(save.EarnedBadgeIds);
        snapshot.SeenGuidanceStepIds.UnionWith(save.SeenGuidanceStepIds);
        snapshot.DiscoveryKeys.UnionWith(save.DiscoveryKeys);
        // Entries are copied, so the snapshot never shares the save's dictionary.
        foreach (var kv in save.ClosestApproachMetresByBodyId)
            snapshot.ClosestApproachMetresByBodyId[kv.Key] = kv.Value;
        snapshot.AcceptedMissionId = save.AcceptedMissionId;
        snapshot.LandedBodyIds.UnionWith(save.LandedBodyIds);
        foreach (var kv in save.MissionStates) snapshot.MissionStates[kv.Key] = kv.Value;
        // Must run after MissionStates is filled, since it walks those entries to add the reward
        // unlocks.
        snapshot.AddCompletedMissionUnlocks();
        return snapshot;
    }

    /// <summary>Snapshot the progression currently in a loaded world.</summary>
    public static ProgressionSnapshot FromWorld(WorldState world, string saveName)
    {
        var progression = world.Progression;
        var snapshot = new ProgressionSnapshot
        {
            StoryMode = progression.IsStory,
            Program = progression.Program?.Snapshot(),
            CareerVersion = progression.CareerVersion,
            ResearchXp = progression.ResearchXp,
            BoundSaveName = saveName,
            SolarSystemScale = world.SolarSystem.LengthScale,
            VehicleBalance = progression.VehicleBalance,
        };
        snapshot.UnlockedPartIds.UnionWith(progression.UnlockedPartIds);
        snapshot.UnlockedPartChoices.UnionWith(progression.UnlockedPartChoices);
        snapshot.EarnedBadgeIds.UnionWith(progression.EarnedBadgeIds);
        snapshot.SeenGuidanceStepIds.UnionWith(progression.SeenGuidanceStepIds);
        snapshot.DiscoveryKeys.UnionWith(progression.DiscoveryKeys);
        foreach (var kv in progression.ClosestApproachMetresByBodyId)
            snapshot.ClosestApproachMetresByBodyId[kv.Key] = kv.Value;
        snapshot.AcceptedMissionId = progression.AcceptedMissionId;
        snapshot.LandedBodyIds.UnionWith(progression.LandedBodyIds);
        // Mission states live on the world, not on its progression.
        foreach (var kv in world.MissionStates) snapshot.MissionStates[kv.Key] = kv.Value;
        return snapshot;
    }

    /// <summary>A fresh <see cref="ProgressionState"/> carrying this snapshot (a new game).</summary>
    public ProgressionState ToProgressionState()
    {
        var state = new ProgressionState();
        ApplyTo(state);
        return state;
    }

    /// <summary>
    /// Put this snapshot into a loaded world: its progression and its per-save
    /// mission state.
    /// </summary>
    public void ApplyTo(WorldState world)
    {
        ApplyTo(world.Progression);
        // A new dictionary, so adding or removing world entries later leaves this snapshot's map
        // unchanged.
        world.MissionStates = new Dictionary<string, MissionState>(MissionStates);
    }

    /// <summary>Put this snapshot's authored progression into a state (collections copied).</summary>
    public void ApplyTo(ProgressionState progression)
    {
        // Scale and mission states are not touched here; the world overload applies mission
        // states.
        progression.Mode = StoryMode ? GameMode.Story : GameMode.Sandbox;
        // The state gets its own program copy and does not share the snapshot's.
        progression.Program = Program?.Snapshot();
        progression.CareerVersion = CareerVersion;
        progression.ResearchXp = ResearchXp;
        progression.VehicleBalance = VehicleBalance;
        // Clear before union: applying replaces the state's sets rather than merging, so parts
        // missing here are re-locked.
        progression.UnlockedPartIds.Clear();
        progression.UnlockedPartChoices.Clear();
        progression.UnlockedPartIds.UnionWith(UnlockedPartIds);
        progression.UnlockedPartChoices.UnionWith(UnlockedPartChoices);
        progression.EarnedBadgeIds.Clear();
        progression.EarnedBadgeIds.UnionWith(EarnedBadgeIds);
        progression.SeenGuidanceStepIds.Clear();
        progression.SeenGuidanceStepIds.UnionWith(SeenGuidanceStepIds);
        progression.DiscoveryKeys.Clear();
        progression.DiscoveryKeys.UnionWith(DiscoveryKeys);
        progression.ClosestApproachMetresByBodyId.Clear();
        foreach (var kv in ClosestApproachMetresByBodyId)
            progression.ClosestApproachMetresByBodyId[kv.Key] = kv.Value;
        progression.AcceptedMissionId = AcceptedMissionId;
        progression.LandedBodyIds.Clear();
        progression.LandedBodyIds.UnionWith(LandedBodyIds);
    }

    /// <summary>Pull a world's progression back out, keeping the closest approach per body.</summary>
    public void AbsorbFrom(ProgressionState progression)
    {
        // Scalars are overwritten, but the sets below only grow, so dropping an id in the world
        // never removes it here.
        Program = progression.Program?.Snapshot();
        CareerVersion = progression.CareerVersion;
        ResearchXp = progression.ResearchXp;
        UnlockedPartIds.UnionWith(progression.UnlockedPartIds);
        UnlockedPartChoices.UnionWith(progression.UnlockedPartChoices);
        EarnedBadgeIds.UnionWith(progression.EarnedBadgeIds);
        SeenGuidanceStepIds.UnionWith(progression.SeenGuidanceStepIds);
        DiscoveryKeys.UnionWith(progression.DiscoveryKeys);
        // Keep the smaller distance. With 5000 stored, a world value of 7000 keeps 5000, while
        // 3000 replaces it. A body with no stored value takes the world's value.
        foreach (var kv in progression.ClosestApproachMetresByBodyId)
            ClosestApproachMetresByBodyId[kv.Key] = !ClosestApproachMetresByBodyId.TryGetValue(kv.Key, out double best) || kv.Value < best
                ? kv.Value
                : best;
        // Overwritten even when the world's value is null, which clears the accepted mission.
        AcceptedMissionId = progression.AcceptedMissionId;
        LandedBodyIds.UnionWith(progression.LandedBodyIds);
    }

    /// <summary>Write the career fields back into the bound save (read-modify-write).</summary>
    public void PersistCareerToSave()
    {
        // An unbound snapshot, or a save no longer on disk, returns without writing and without an
        // error.
        if (BoundSaveName == null) return;
        var store = new SavegameStore(null);
        if (!store.Exists(BoundSaveName)) return;
        Savegame save = store.Load(BoundSaveName);
        // The with-expression keeps every field not listed here (mode, scale, balance, landings,
        // mission states) as loaded from disk.
        store.Save(save with
        {
            ResearchXp = ResearchXp,
            Program = ProgramSave.Capture(Program),
            CareerVersion = CareerVersion,
            UnlockedPartIds = new System.Collections.Generic.List<string>(UnlockedPartIds),
            UnlockedPartChoices = new System.Collections.Generic.List<PartChoice>(UnlockedPartChoices),
            EarnedBadgeIds = new System.Collections.Generic.List<string>(EarnedBadgeIds),
            SeenGuidanceStepIds = new System.Collections.Generic.List<string>(SeenGuidanceStepIds),
            DiscoveryKeys = new System.Collections.Generic.List<string>(DiscoveryKeys),
            ClosestApproachMetresByBodyId = new Dictionary<string, double>(ClosestApproachMetresByBodyId),
            AcceptedMissionId = AcceptedMissionId,
        });
    }

    /// <summary>
    /// Add the part unlocks rewarded by every mission the save has ever completed,
    /// so a save whose unlock lists lack them still shows them.
    /// A mission id unknown to the stock catalog, or a mission without a reward, is skipped.
    /// </summary>
    private void AddCompletedMissionUnlocks()
    {
        CareerCatalog catalog = CareerCatalog.Stock;
        foreach (var kv in MissionStates)
        {
            // A mission that was never completed grants nothing, even if it is in progress.
            if (!kv.Value.HasEverCompleted) continue;
            MissionDef? mission = catalog.Missions.TryById(kv.Key);
            // Covers both an id unknown to the stock catalog and a mission with no reward.
            if (mission?.Reward == null) continue;
            // Union makes repeat rewards and parts already unlocked harmless.
            UnlockedPartIds.UnionWith(catalog.Progression.ExpandUnlockPartIds(mission.Reward.UnlockPartIds));
            UnlockedPartChoices.UnionWith(catalog.Progression.ExpandUnlockPartChoices(mission.Reward.UnlockPartChoices));
        }
    }
}
