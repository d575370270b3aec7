/*
 * Writes a story-mode career save for preview capture: it starts a fresh Earth launch world from
 * the first career rocket, sets progression to five launches with an accepted mission, marks five
 * missions completed, stores the save and records its name in SaveHandoff.PendingSaveName.
 */
using Godot;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Sim;
using GarleZa.Persistence;
using GarleZa.UI;
using System.Collections.Generic;

namespace GarleZa.Dev;

public partial class UiInspectionHarness : Node
{
    private void PrepareCareerPreviewCaptureSave()
    {
        // The process id in the name gives each running process its own save file; the field keeps
        // the name for later use.
        _previewCaptureSaveName = $"__rf_preview_capture_{OS.GetProcessId()}__";
        GridBlueprint rocket = GarleZa.Core.Career.CareerBlueprints.FirstRocket();
        WorldState world = SavegameAdapter.FreshLaunchWorld(rocket, "earth");
        ProgressionState progress = world.Progression;
        progress.Mode = GameMode.Story;
        progress.CareerVersion = 2;
        progress.LaunchCount = 5;
        progress.AcceptedMissionId = "your_first_orbit";
        progress.DiscoveryKeys.Add("earth:EnteredSoi");
        progress.LandedBodyIds.Add("earth");
        Dictionary<string, GarleZa.Core.Missions.MissionState> missionStates = new Dictionary<string, GarleZa.Core.Missions.MissionState>();
        foreach (string id in new[]
                 {
                     "make_it_yours",
                     "two_stage_flight",
                     "clean_break",
                     "sideways_is_up",
                     "fire_and_water"
                 })
        {
            // The indexer assignment means a repeated id would overwrite its entry, so the five
            // distinct ids yield five states.
            missionStates[id] = new GarleZa.Core.Missions.MissionState
            {
                MissionId = id,
                Status = GarleZa.Core.Missions.MissionStatus.Completed,
                CompletionCount = 1,
                CompletedAtSimTime = MapBodySettleFrames
            };
        }

        // This replaces whatever mission states the fresh world held with only these five.
        world.MissionStates = missionStates;
        Savegame save = SavegameAdapter.ToSavegame(world, _previewCaptureSaveName, "earth", rocket, null, false);
        new SavegameStore().Save(save);
        // This is set only after Save returns, so the pending name always refers to a save already
        // written.
        SaveHandoff.PendingSaveName = _previewCaptureSaveName;
    }
}
