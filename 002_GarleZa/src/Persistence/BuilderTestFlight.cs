/*
 * Builds a disposable sandbox world that flies a builder draft. The draft is first round-tripped
 * through CraftBlueprintCodec. With no save, or a save still before flight, it goes into a fresh
 * launch world. Otherwise it is launched into a decoded copy of the save with its program, mission
 * and restart data stripped, and colony pads get their refusal checks first. Every path that
 * returns forces sandbox progression, clears missions and installs any flight program the draft
 * carries.
 */
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Scripting;
using GarleZa.Core.Sim;
using Colony = GarleZa.Core.Colony;
namespace GarleZa.Persistence;
/// <summary>Launches a decoded draft through the normal product path without writing it to a career or progress.</summary>
public static class BuilderTestFlight
{
    public static WorldState Create(CraftBlueprint design, Savegame? source, string bodyId, string structureId,
        OrbitSpawn? orbit = null, string homeSystemId = "sol",
        double scale = 1d, string? retiringVesselId = null)
    {
        // Empty drafts are rejected before any world is built.
        if (design.Blueprint.Parts.Count == 0) throw new System.InvalidOperationException("Add a part before testing this design.");
        // The trial uses the draft in its decoded form, including any flight program and its armed
        // flag, not the caller's object.
        var tested = CraftBlueprintCodec.DecodeRecovering(CraftBlueprintCodec.Encode(design), true);
        WorldState world;
        if (source == null || source.IsPreFlight)
        {
            world = SavegameAdapter.FreshLaunchWorld(tested.Blueprint, bodyId, structureId, solarSystemScale: source?.SolarSystemScale ?? scale,
                terrainGeneration: source?.TerrainGeneration ?? GarleZa.Core.Bodies.TerrainGeneration.Legacy,
                contentMods: source?.RequiredMods,
                orbit: orbit, homeSystemId: homeSystemId, groundOf: source);
        }
        else
        {
            // The trial works from a save decoded from this edited copy, not from source itself.
            var restored = SavegameCodec.Decode(SavegameCodec.Encode(source.ForSingleplayer() with
            {
                Name = "Test flight",
                Mode = "sandbox",
                Program = null,
                AcceptedMissionId = null,
                MissionStates = new Dictionary<string, GarleZa.Core.Missions.MissionState>(),
                // A storage replay id is not a launch fence for a disposable draft trial.
                AuthorityRestart = null,
            }));
            world = SavegameAdapter.FromSavegame(restored);
            // Reset here as well as at the end, so the pad checks below already see a sandbox
            // world without a program.
            world.Progression.Program = null;
            world.Progression.Mode = GarleZa.Core.Sim.GameMode.Sandbox;

            // At a colony pad the draft goes through the pad's own launch checks.
            if (orbit == null && Colony.ColonyPad.TryDecode(bodyId, structureId, out var selectedPad))
            {
                var currentPad = Colony.ColonyLaunchContext.Capture(world, selectedPad, null, retiringVesselId);
                // A pad refusal takes precedence; the site is checked against the draft only when
                // the pad itself is clear.
                var refusal = currentPad.PadRefusal != Colony.ColonyLaunchRefusal.None
                    ? currentPad.PadRefusal
                    : Colony.ColonyLaunch.SiteRefusal(currentPad.Site, tested.Blueprint);
                if (refusal != Colony.ColonyLaunchRefusal.None)
                    throw new Colony.ColonyLaunchRefusedException(refusal);
                var site = currentPad.Site;
                var changed = SavegameAdapter.LaunchNewRocket(
                    restored, tested.Blueprint, bodyId, structureId, null, world,
                    seekFreePadSpot: true, retiringVesselId: retiringVesselId,
                    colonySite: (site.Angle, site.Clearance));
                // The world used for the pad checks is replaced by one rebuilt from the save that
                // the launch returned.
                world = SavegameAdapter.FromSavegame(changed.Save);
            }
            else
            {
                // Orbit spawns and non-colony sites launch straight into the restored world, which
                // is changed in place.
                SavegameAdapter.LaunchIntoWorld(world, "Test flight", restored.StartBodyId,
                    tested.Blueprint, restored.StartStructureId, tested.Blueprint, bodyId, structureId,
                    orbit: orbit, retiringVesselId: retiringVesselId);
            }
        }
        // Repeated after both branches because the fresh launch world and the rebuilt colony world
        // have not been reset yet.
        world.Progression.Program = null;
        world.Progression.Mode = GarleZa.Core.Sim.GameMode.Sandbox;
        // Any balance other than "forgiving", including when there is no source, gives Standard.
        world.Progression.VehicleBalance = source?.VehicleBalance == "forgiving"
            ? GarleZa.Core.Sim.VehicleBalance.Forgiving
            : GarleZa.Core.Sim.VehicleBalance.Standard;
        world.Progression.AcceptedMissionId = null;
        world.MissionStates = new Dictionary<string, GarleZa.Core.Missions.MissionState>();
        // A flight program is installed only when the decoded draft has one, and it goes on the
        // world's active vessel with its armed state.
        if (tested.Program != null)
        {
            new FlightProgramLaunch(tested.Program, tested.ProgramArmed).InstallOn(world, world.ActiveVessel);
        }
        return world;
    }
}
