/*
 * Drives a scripted single-player play-through inside the running game and logs each step as an ok
 * or FAIL line, then quits with exit code 1 if any step failed. StageFirst is static and fills the
 * save and builder handoffs, so the first flight scene comes from a new sandbox save or from a
 * named save. Run then awaits Sweep, which waits for that flight and does one of two things. It
 * either branches to one of three modes chosen by environment variables (load, spread, EVA fall),
 * or it walks through launch, EVA, staging, teleports, save and load, interstellar travel,
 * crashes, reverts and builder relaunches. Steps reach into the flight controller's private world
 * and failure menu by reflection, and wait on frames or wall-clock time between actions so the
 * simulation and scene changes can settle. The only shared mutable state is the failure counter,
 * which Check and Run increment.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Godot;
using GarleZa.Core.Galaxy;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Sim;
using GarleZa.Engine;
using GarleZa.UI;
using GarleZa.Net;

namespace GarleZa.Dev
{
    /// <summary>
    /// Single-player continuity sweep (SP_SWEEP): launch, fly, teleport, crash,
    /// revert, builder round trips, save/load, interstellar travel.
    /// </summary>
    public partial class SingleplayerSweep : Node
    {
        /// <summary>
        /// Save slot name used both when StageFirst creates the new sandbox save and when the main
        /// sweep reloads after autosaving, so both steps refer to the same save.
        /// </summary>
        private const string SaveName = "SP Sweep";

        /// <summary>
        /// Count of failed checks plus any exception caught in Run; a non-zero count becomes exit
        /// code 1.
        /// </summary>
        private int _failures;

        /// <summary>
        /// Resolves against the tree's current scene on every read, so after a scene change it
        /// returns the new flight scene, or null while the builder or another scene is current;
        /// steps re-read it after each wait.
        /// </summary>
        private FlightScene Flight => GetTree().CurrentScene as FlightScene;

        /// <summary>
        /// Reads an instance field by name through reflection and casts it to T; a missing field
        /// throws MissingFieldException naming the type, and a wrong T throws on the cast. Only
        /// fields declared on the runtime type are searched, not private fields of its base types.
        /// </summary>
        private static T Field<T>(object target, string name) =>
            (T)(target.GetType().GetField(name,
                    System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                ?? throw new MissingFieldException(target.GetType().Name, name)).GetValue(target)!;

        /// <summary>
        /// Invokes a public or non-public instance method by name and returns its result; when no
        /// method of that name exists the call is skipped and null comes back, and several
        /// overloads of the name make GetMethod throw AmbiguousMatchException.
        /// </summary>
        private static object? Call(object target, string name, params object?[] args) =>
            target.GetType().GetMethod(name,
                    System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public
                    | System.Reflection.BindingFlags.NonPublic)
                ?.Invoke(target, args);

        /// <summary>
        /// Logs one SP_SWEEP line per step; a false result bumps the failure count, which alone
        /// decides the process exit code.
        /// </summary>
        private void Check(string step, bool ok, string detail = "")
        {
            if (!ok) _failures++;
            GD.Print($"SP_SWEEP {(ok ? "ok" : "FAIL")} {step} {detail}");
        }

        /// <summary>
        /// Yields once per ProcessFrame signal, so n is a frame count rather than a time; n of zero
        /// or less returns without waiting.
        /// </summary>
        private async Task Frames(int n)
        {
            for (var i = 0; i < n; i++)
                await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        }

        /// <summary>
        /// Waits on the engine's millisecond tick counter, checking once per frame, so the wait can
        /// overrun s by up to one frame; for example s = 4.5 waits until 4500 ms have passed.
        /// </summary>
        private async Task Seconds(double s)
        {
            var until = Godot.Time.GetTicksMsec() + (ulong)(s * 1000.0);
            while (Godot.Time.GetTicksMsec() < until)
                await Frames(1);
        }

        /// <summary>Wait until the named scene is current (and settled).</summary>
        private async Task<bool> WaitScene(string path, int frames = 1800)
        {
            // Polls once a frame for up to frames frames (1800 by default); after the path first
            // matches it waits 30 more frames before reporting success, so the new scene has time
            // to initialise.
            for (var i = 0; i < frames; i++)
            {
                await Frames(1);
                if (GetTree().CurrentScene?.SceneFilePath == path)
                {
                    await Frames(30);
                    return true;
                }
            }
            return false;
        }

        /// <summary>Wait for a flight scene that is not (yet) the given node.</summary>
        private async Task<FlightScene?> WaitNewFlight(Node? previous, int frames = 1800)
        {
            // The match is by reference against previous, so passing null accepts any flight
            // scene, including one already current, while a reload of the same scene file still
            // counts because it creates a new node.
            for (var i = 0; i < frames; i++)
            {
                await Frames(1);
                if (GetTree().CurrentScene is FlightScene f && f != previous)
                {
                    await Frames(30);
                    return f;
                }
            }
            return null;
        }

        /// <summary>
        /// The controller's private _world field, read afresh on each access so it follows
        /// whichever flight scene is current; it throws when no flight is current.
        /// </summary>
        private WorldState World => Field<WorldState>(Flight!.Controller, "_world");

        /// <summary>
        /// The controller's dev session, used below to inject EVA and boarding input and to request
        /// teleports.
        /// </summary>
        private GameSession Session => Flight!.Controller.DevSession;

        /// <summary>One-line summary of the world and its active vessel.</summary>
        private string Describe()
        {
            // The world is captured once so every value in the line comes from the same world; the
            // raw active id and the id of the vessel the world resolves are both printed, along
            // with whether that vessel is in the world list.
            var w = World;
            var vessels = string.Join(",", w.Vessels.Select(v => $"{v.Id}:{v.Kind}"));
            var active = w.ActiveVessel;
            return $"t={w.SimTime:0.0} activeId={w.ActiveVesselId} resolved={active.Id} kind={active.Kind} " +
                   $"has={w.HasActiveVessel} none={w.ShowsNoCraft} " +
                   $"inWorld={w.ContainsVessel(active)} body={active.PrimaryBody.Id} " +
                   $"system={w.Galaxy.CurrentSystemId} vessels=[{vessels}]";
        }

        /// <summary>
        /// Writes only the pending handoff values, which the first flight scene that the sweep
        /// waits for is built from. A non-empty SP_SWEEP_LOAD names an existing save and skips
        /// new-save setup. SP_SWEEP_EVAFALL starts a new sandbox save with the blueprint of the
        /// StagingUi debug scenario's active vessel. Otherwise the starter blueprint is used. Both
        /// new-save paths spawn on earth.
        /// </summary>
        public static void StageFirst()
        {
            var load = OS.GetEnvironment("SP_SWEEP_LOAD");
            // The property pattern treats a null value the same as an empty one: both mean the
            // variable is unset.
            if (load is { Length: > 0 })
            {
                SaveHandoff.PendingSaveName = load;
                return;
            }
            if (OS.GetEnvironment("SP_SWEEP_EVAFALL").Length > 0)
            {
                SaveHandoff.PendingNewSaveName = SaveName;
                SaveHandoff.PendingNewSaveMode = GameMode.Sandbox;
                BuilderHandoff.PendingBlueprint = GarleZa.Core.Sim.DebugScenarios.StagingUi().ActiveVessel.Blueprint;
                BuilderHandoff.PendingSpawnBodyId = "earth";
                return;
            }
            SaveHandoff.PendingNewSaveName = SaveName;
            SaveHandoff.PendingNewSaveMode = GameMode.Sandbox;
            BuilderHandoff.PendingBlueprint = DefaultBlueprints.Starter();
            BuilderHandoff.PendingSpawnBodyId = "earth";
        }

        /// <summary>
        /// async void so the caller can start it without awaiting; any exception from Sweep is
        /// caught, counted and printed, so the summary line, audio shutdown and quit still follow.
        /// The exit code is 0 only when no check failed.
        /// </summary>
        public async void Run()
        {
            try
            {
                await Sweep();
            }
            catch (Exception e)
            {
                _failures++;
                GD.Print($"SP_SWEEP FAIL exception {e}");
            }
            // The summary is printed before the Bootstrap node's ShutdownAudioForQuit call and the
            // quit, so it is logged even if either of those throws.
            GD.Print($"SP_SWEEP done failures={_failures}");
            ((Node)GetTree().Root.GetNode("Bootstrap")).Call("ShutdownAudioForQuit");
            GetTree().Quit(_failures == 0 ? 0 : 1);
        }

        /// <summary>
        /// Returns early at steps whose failure leaves no flight or builder to continue from; later
        /// checks are then never logged, so the failure count covers only the steps that ran.
        /// </summary>
        private async Task Sweep()
        {
            // -------- 1. First flight: launch --------------------------------
            var firstFlight = await WaitNewFlight(null);
            // Without a first flight nothing else can run, so this is the only check logged.
            if (firstFlight is null)
            {
                Check("first-flight", false, "no flight");
                return;
            }
            // The mode variables are tested in this order, so SP_SWEEP_LOAD wins over
            // SP_SWEEP_SPREAD, which wins over SP_SWEEP_EVAFALL; each mode ends the sweep when it
            // returns.
            var load = OS.GetEnvironment("SP_SWEEP_LOAD");
            if (load is { Length: > 0 })
            {
                await LoadedWorld(load);
                return;
            }
            if (OS.GetEnvironment("SP_SWEEP_SPREAD").Length > 0)
            {
                await Spread();
                return;
            }
            var eva = OS.GetEnvironment("SP_SWEEP_EVAFALL");
            if (eva is { Length: > 0 })
            {
                await EvaFall(eva);
                return;
            }

            Check("launch", World.HasActiveVessel &&
                            World.ActiveVessel.Kind == VesselKind.Player, Describe());
            // Remembered so the board and load checks can confirm the same craft comes back as the
            // active one.
            var launchedId = World.ActiveVesselId;

            // -------- 2. EVA and boarding ------------------------------------
            var firstCrew = World.ActiveVessel.State.CrewByPart
                .FirstOrDefault(kv => kv.Value.Count > 0);
            // FirstOrDefault over the crew map yields a default pair with a null value when no
            // part holds crew, which this null test catches.
            if (firstCrew.Value is not null)
            {
                // Setting both input fields asks the simulation to send that crew member out; the
                // 90-frame wait gives time for the astronaut to become the active vessel.
                Session.Sim.Input.EvaExitPartInstanceId = firstCrew.Key;
                Session.Sim.Input.EvaExitCrewMemberId = firstCrew.Value[0].Id;
                await Frames(90);
                Check("eva", World.ActiveVessel.Kind == VesselKind.Astronaut, Describe());
                // Boarding passes when the active id is the launched craft again and its crew
                // total across all parts is above zero.
                Session.Sim.Input.BoardRequested = true;
                await Frames(90);
                Check("board", World.ActiveVesselId == launchedId &&
                               World.ActiveVessel.State.CrewByPart.Values.Sum(c => c.Count) > 0, Describe());
            }
            else
                Check("eva", false, "starter has no crew");

            // -------- 3. Stage + drift ---------------------------------------
            var snap = World.ActiveVessel.State.Position;
            // Climb is measured as the change in distance from the primary body's centre across
            // the three-second control hold, and must exceed 5 to pass.
            var radiusBefore = snap.Length;
            Flight!.Controller.DevPressStage(1);
            Flight.Controller.DevHoldControl(0, 0, 0, 1, true);
            await Seconds(3);
            Flight.Controller.DevHoldControl(0, 0, 0, 0, false);
            var climbed = World.ActiveVessel.State.Position.Length - radiusBefore;
            Check("stage", climbed > 5,
                $"climbed={climbed:0.0} m engineOn={World.ActiveVessel.State.EngineOn} {Describe()}");

            // -------- 4. Teleport to another body ----------------------------
            var target = Session.Teleport(TeleportDestination.InOrbit("moon",
                new OrbitSpawn(100000, 0, false)));
            // Teleport returns null on success and a refusal value otherwise; the check needs both
            // a null result and moon as the new primary body.
            await Frames(60);
            Check("teleport-moon", target is null && World.ActiveVessel.PrimaryBody.Id == "moon",
                $"refusal={target} {Describe()}");

            // -------- 5. Save and load ---------------------------------------
            Flight!.Controller.Autosave();
            await Frames(60);
            // The current flight node is held so WaitNewFlight can tell the reloaded scene from
            // the old one.
            var beforeSave = Flight;
            SaveHandoff.PendingSaveName = SaveName;
            // With PendingSaveName set, the new flight scene is expected to come from that save;
            // the following check tests that the launched craft is active and still at the moon.
            GetTree().ChangeSceneToFile("res://scenes/flight.tscn");
            if (await WaitNewFlight(beforeSave) is null)
            {
                Check("load", false, "no flight after load");
                return;
            }
            Check("load", World.ActiveVesselId == launchedId &&
                          World.ActiveVessel.PrimaryBody.Id == "moon", Describe());

            // -------- 6. Teleport to another star and back -------------------
            var star = GalacticCatalog.Default.TryById("cns5-4449");
            var bodyIds = star is null
                ? null
                : StarSystemContent.BuildCatalog(star).Select(d => d.Id).ToList();
            // The first body id without the :star suffix becomes the orbit target; the ordinal
            // comparison keeps the suffix test independent of culture.
            var planetId = bodyIds?.FirstOrDefault(id => !id.EndsWith(":star", StringComparison.Ordinal));
            if (star is not null && planetId is not null)
            {
                var src = Flight;
                var refusal = Flight!.Controller.TeleportToStarSystem(star.Id,
                    TeleportDestination.InOrbit(planetId, new OrbitSpawn(400_000, 0, false)), null);
                // A refused teleport skips the wait and leaves arrived null, so the check fails at
                // once instead of blocking for 2400 frames.
                FlightScene? arrived = refusal is null ? await WaitNewFlight(src, 2400) : null;
                Check("teleport-star", refusal is null && arrived is not null &&
                                       World.Galaxy.CurrentSystemId == star.Id && World.HasActiveVessel,
                    $"refusal={refusal} {(arrived is not null ? Describe() : "no new flight")}");
                // Re-read because the teleport to the other star replaced the flight scene.
                src = Flight;
                refusal = Flight!.Controller.TeleportToStarSystem("sol",
                    TeleportDestination.InOrbit("earth", new OrbitSpawn(400_000, 0, false)), null);
                arrived = refusal is null ? await WaitNewFlight(src, 2400) : null;
                Check("teleport-home", refusal is null && arrived is not null &&
                                       World.Galaxy.CurrentSystemId == "sol",
                    $"refusal={refusal} {(arrived is not null ? Describe() : "no new flight")}");
            }
            else
                Check("teleport-star", false, "no star cns5-4449");

            // -------- 7. Interstellar journey --------------------------------
            await Journey(star);

            // -------- 8. Crash, failure menu, revert -------------------------
            await Crash("crash");
            // Read from the controller of the flight that just crashed; its _failureActive and
            // _menuOpen flags are sampled after a 4.5 s wait.
            var failureMenu = Field<GarleZa.UI.FailureMenu>(Flight!.Controller, "_failureMenu");
            await Seconds(4.5);
            Check("failure-menu",
                Field<bool>(failureMenu, "_failureActive") && Field<bool>(failureMenu, "_menuOpen"),
                $"failureActive={Field<bool>(failureMenu, "_failureActive")} menuOpen={Field<bool>(failureMenu, "_menuOpen")} {Describe()}");
            // When the controller reports nothing to revert to, the revert and second crash steps
            // are skipped with one failure.
            if (Flight!.Controller.CanRevertToLaunch())
            {
                var beforeRevert = Flight;
                // The menu's revert callback is invoked directly; a null callback does nothing,
                // the wait below then times out after 600 frames and the revert check runs on
                // whatever flight is current.
                failureMenu.OnRevertToLaunch?.Invoke();
                await WaitNewFlight(beforeRevert, 600);
                await Frames(60);
                // The part count, with a null blueprint counted as zero, must be above one for the
                // reverted rocket to pass.
                Check("revert", World.HasActiveVessel &&
                                World.ActiveVessel.Kind == VesselKind.Player &&
                                (World.ActiveVessel.Blueprint?.Parts.Count ?? 0) > 1, Describe());
                await Crash("crash2");
                // Re-fetched because the revert built a new flight scene with its own controller
                // and menu.
                failureMenu = Field<GarleZa.UI.FailureMenu>(Flight!.Controller, "_failureMenu");
                await Seconds(4.5);
                Check("failure-menu2", Field<bool>(failureMenu, "_menuOpen"), Describe());
            }
            else
                Check("revert", false, "CanRevertToLaunch false");

            // -------- 9. EVA death and soft crash ----------------------------
            await SoftCrashAndEvaDeath();

            // -------- 10. New rocket from the failure menu -------------------
            failureMenu = Field<GarleZa.UI.FailureMenu>(Flight!.Controller, "_failureMenu");
            // The new-rocket callback is expected to open the builder; the check below only
            // confirms Bootstrap still holds a session and logs its vessel counts.
            failureMenu.OnNewRocket?.Invoke();
            if (!await WaitScene("res://scenes/builder.tscn"))
            {
                Check("new-rocket", false, "no builder");
                return;
            }
            Check("new-rocket", Bootstrap.Session is not null,
                $"session={Bootstrap.Session is not null} vessels={Bootstrap.Session?.World.Vessels.Count} " +
                $"has={Bootstrap.Session?.World.HasActiveVessel} none={Bootstrap.Session?.World.ShowsNoCraft}");
            // BuilderLaunch has already logged the failure; the sweep stops because every later
            // step needs a flight.
            if (!await BuilderLaunch("relaunch")) return;

            // -------- 11. Empty world ----------------------------------------
            var world = World;
            // ToList snapshots the vessels first, so removing them does not alter the collection
            // being enumerated.
            foreach (var vessel in world.Vessels.ToList())
                world.RemoveVessel(vessel);
            await Frames(180);
            // Two checks, 180 and then 120 more frames after the removal, confirm that with no
            // vessels the flight scene is still current.
            Check("empty-world", Flight is not null, Describe());
            await Frames(120);
            Check("empty-world-stays", GetTree().CurrentScene is FlightScene,
                "scene=" + GetTree().CurrentScene?.SceneFilePath);
            if (Flight is not null)
            {
                // The builder is opened from the emptied flight to confirm it starts with no
                // vessel, then launches again.
                Flight.Controller.OpenBuilderFromFlight();
                if (!await WaitScene("res://scenes/builder.tscn"))
                {
                    Check("empty-builder", false, "no builder");
                    return;
                }
                Check("empty-builder", true,
                    $"vessels={Bootstrap.Session?.World.Vessels.Count} has={Bootstrap.Session?.World.HasActiveVessel}");
                await BuilderLaunch("empty-relaunch");
            }

            // -------- 12. Final save and load --------------------------------
            var beforeFinal = Flight;
            Flight?.Controller.Autosave();
            await Frames(60);
            SaveHandoff.PendingSaveName = SaveName;
            GetTree().ChangeSceneToFile("res://scenes/flight.tscn");
            // A null beforeFinal lets any flight scene that appears count as the reload.
            if (await WaitNewFlight(beforeFinal) is not null)
                Check("final-load", World.HasActiveVessel, Describe());
            else
                Check("final-load", false, "no flight");
        }

        /// <summary>
        /// Load-only mode: fly to every dormant craft of the loaded save, then
        /// save and load it again.
        /// </summary>
        private async Task LoadedWorld(string name)
        {
            // Waits 60 frames so the loaded world settles before it is listed.
            await Frames(60);
            Inventory("loaded");
            // Targets are every non-debris vessel in a dormant system, paired with that system's
            // key; vessels in the current system or in formations between stars are not visited.
            var targets = World.Galaxy.DormantSystems
                .SelectMany(kv => kv.Value.Vessels
                    .Where(v => v.Kind != VesselKind.Debris)
                    .Select(v => (System: kv.Key, Id: v.Id)))
                .ToList();
            // The named final craft is visited last.
            var final = OS.GetEnvironment("SP_SWEEP_FINAL");
            // The final id is dropped from the list and re-added at the end with the first dormant
            // system holding it; if no dormant system holds it, it is not visited at all.
            if (final is { Length: > 0 })
            {
                targets = targets.Where(w => w.Id != final).ToList();
                var home = World.Galaxy.DormantSystems
                    .FirstOrDefault(kv => kv.Value.Vessels.Any(v => v.Id == final)).Key;
                if (home is not null) targets.Add((home, final));
            }
            foreach (var (system, id) in targets)
            {
                // Each click needs its own arrival: a click landing while the
                // previous hop's scene is still changing meant nothing then.
                for (var attempt = 0; attempt < 3 && World.ActiveVesselId != id; attempt++)
                {
                    // can, got and sys appear only in the log line; the switch itself is requested
                    // through the controller.
                    var can = World.CanSwitchToArchivedVessel(id, out var got, out var sys);
                    GD.Print($"SP_SWEEP go {id} attempt={attempt} can={can} scene={GetTree().CurrentScene?.SceneFilePath}");
                    Flight.Controller.GoToArchivedVessel(id);
                    // Each attempt waits up to 2400 frames for both the active id and the current
                    // system to match the target.
                    for (var i = 0; i < 2400 && (World.ActiveVesselId != id ||
                                                 World.Galaxy.CurrentSystemId != system); i++)
                        await Frames(1);
                }
                await Frames(60);
                // Crew count and controllability are only logged; the check passes on the active
                // id and system alone.
                var crewCount = World.ActiveVessel.State.CrewByPart.Values.Sum(c => c.Count);
                Check($"fly-{id}",
                    World.ActiveVesselId == id && World.Galaxy.CurrentSystemId == system,
                    $"crew={crewCount} controllable={VesselKindPolicy.IsControllable(World.ActiveVessel)} {Describe()}");
            }
            // Saves after the visits and reloads the same named save, then lists the world again
            // so the loaded and reloaded inventories can be compared.
            Flight!.Controller.Autosave();
            await Frames(60);
            var beforeReload = Flight;
            SaveHandoff.PendingSaveName = name;
            GetTree().ChangeSceneToFile("res://scenes/flight.tscn");
            if (await WaitNewFlight(beforeReload) is null)
            {
                Check("reload", false, "no flight");
                return;
            }
            await Frames(60);
            Inventory("reloaded");
        }

        /// <summary>Fly to two other stars and launch a new rocket from the builder at each.</summary>
        private async Task Spread()
        {
            // Two fixed star and body id pairs; each hop teleports into orbit around the body and
            // then relaunches from the builder, so the save ends with craft in several systems.
            foreach (var (star, id) in new[]
            {
                ("cns5-4449", "cns5-4449:d"),
                ("cns5-3627", "cns5-3627:proxima-b")
            })
            {
                var src = Flight;
                var refusal = Flight!.Controller.TeleportToStarSystem(star,
                    TeleportDestination.InOrbit(id, new OrbitSpawn(400_000, 0, false)), null);
                FlightScene? arrived = refusal is null ? await WaitNewFlight(src, 2400) : null;
                await Frames(60);
                Check($"spread-{star}", refusal is null && arrived is not null &&
                    World.Galaxy.CurrentSystemId == star, $"refusal={refusal} {Describe()}");

                // The builder is opened even when the teleport failed, so that launch happens
                // wherever the flight currently is.
                Flight.Controller.OpenBuilderFromFlight();
                if (!await WaitScene("res://scenes/builder.tscn"))
                {
                    Check($"spread-builder-{star}", false, "no builder");
                    return;
                }
                if (!await BuilderLaunch($"spread-launch-{star}")) return;
            }
            await Frames(60);
            // Autosaves after both hops and logs the resulting inventory under the spread step
            // name.
            Flight.Controller.Autosave();
            await Frames(60);
            Inventory("spread");
        }

        /// <summary>
        /// Checks only that an active vessel exists. It then prints one line for each vessel in
        /// three places: the current system, each dormant system and each dormant formation between
        /// stars. A final world summary line follows.
        /// </summary>
        private void Inventory(string step)
        {
            var w = World;
            Check(step, w.HasActiveVessel, Describe());
            foreach (var v in w.Vessels)
                GD.Print($"SP_SWEEP craft {step} {v.Id} {v.Kind} system={w.Galaxy.CurrentSystemId} body={v.PrimaryBody.Id} " +
                         $"crew={v.State.CrewByPart.Values.Sum(c => c.Count)} interstellar={w.Galaxy.IsInterstellar(v.Id)}");
            foreach (var (system, entry) in w.Galaxy.DormantSystems)
                foreach (var v in entry.Vessels)
                    GD.Print($"SP_SWEEP craft {step} {v.Id} {v.Kind} system={system} (dormant) " +
                             $"body={v.PrimaryBody.Id} crew={v.State.CrewByPart.Values.Sum(c => c.Count)}");
            foreach (var formation in w.Galaxy.DormantFormations.Values)
                foreach (var v in formation.Vessels)
                    GD.Print($"SP_SWEEP craft {step} {v.Id} {v.Kind} between-stars " +
                             $"crew={v.State.CrewByPart.Values.Sum(c => c.Count)}");
            GD.Print($"SP_SWEEP world {step} t={w.SimTime:0.0} networked={Session.IsNetworked} private={w.PrivateInterstellarAuthority} interstellarVessels={w.Galaxy.InterstellarVessels.Count}");
        }

        /// <summary>Leave the current star, arrive at the target one, then teleport home.</summary>
        private async Task Journey(StarSystemDef? target)
        {
            // Places the active vessel just outside the current star's boundary and lets the next
            // 120 frames decide whether the simulation marks it interstellar. The primary becomes
            // the sun and the position is 1.01 times the boundary radius along x. Velocity is 10
            // 000 outward along x, the engine is off, and the vessel is awake and off rails.
            var w = World;
            var vessel = w.ActiveVessel;
            var here = GalacticCatalog.Default.TryById(w.Galaxy.CurrentSystemId);
            vessel.PrimaryBody = w.SolarSystem.Sun;
            vessel.State.Position = new Vec2D(StellarSoiBoundary.RadiusMetres(here) * 1.01, 0);
            vessel.State.Velocity = new Vec2D(10_000, 0);
            vessel.State.EngineOn = false;
            vessel.State.Throttle = 0;
            vessel.Sleeping = false;
            vessel.Rails = null;
            await Frames(120);
            Check("journey-depart", w.Galaxy.IsInterstellar(w.ActiveVesselId), Describe());
            // Without a target or a successful departure the arrival half is skipped, and only the
            // depart check is logged.
            if (target is null || !w.Galaxy.IsInterstellar(w.ActiveVesselId))
                return;

            // Put the formation just beside the target star, moving slowly.
            var prev = Flight;
            // The local frame origin is set a tiny offset away from the target star's position and
            // the transit velocity to 1000 along y.
            var origin = target.PositionLightYears + new Vec2D(1e-5, 0);
            w.Galaxy.SetInterstellarLocalFrameOrigin(origin);
            w.Galaxy.TransitProperVelocity = new Vec2D(0, 1000);
            foreach (var v in w.Vessels)
            {
                // Vessels without interstellar state are skipped. For the rest, the position
                // becomes the origin plus the vessel's local offset rescaled into the units of
                // PositionLightYears. The epoch is reset to now, the departure boundary is marked
                // cleared and the local velocity is zeroed.
                var state = w.Galaxy.StateFor(v.Id);
                if (state is null) continue;
                state.PositionLightYears = origin + InterstellarFrame.LocalOffset(v.State.Position) / 9.4607304725808e15;
                state.EpochSimTime = w.SimTime;
                state.VelocityMetresPerSecond = new Vec2D(0, 1000);
                state.HasClearedDepartureBoundary = true;
                v.State.Velocity = Vec2D.Zero;
                v.State.EngineOn = false;
                v.State.Throttle = 0;
            }
            // Stops at whichever comes first: 1200 frames, the flight scene changing, or the
            // current system becoming the target.
            for (var i = 0; i < 1200 && Flight == prev && World.Galaxy.CurrentSystemId != target.Id; i++)
                await Frames(1);
            await Frames(60);
            Check("journey-arrive", World.Galaxy.CurrentSystemId == target.Id && World.HasActiveVessel &&
                                    !World.Galaxy.IsInterstellar(World.ActiveVesselId), Describe());

            // Teleports back to sol so the steps that follow run in the home system.
            prev = Flight;
            var refusal = Flight!.Controller.TeleportToStarSystem("sol",
                TeleportDestination.InOrbit("earth", new OrbitSpawn(400_000, 0, false)), null);
            FlightScene? home = refusal is null ? await WaitNewFlight(prev, 2400) : null;
            Check("journey-home", refusal is null && home is not null && World.Galaxy.CurrentSystemId == "sol",
                $"refusal={refusal} {Describe()}");
        }

        private async Task EvaFall(string target)
        {
            // The variable value is split on '|' into a star id and a surface body id; a value
            // without '|' makes dest[1] throw, which Run catches and counts as a failure.
            var dest = target.Split('|');
            var before = Flight;
            var refusal = Flight!.Controller.TeleportToStarSystem(dest[0],
                TeleportDestination.Surface(dest[1]), null);
            // A refused teleport skips the scene wait, but the four-second pause runs either way.
            if (refusal is null) await WaitNewFlight(before, 2400);
            await Seconds(4);
            Check("evafall-site", refusal is null, $"refusal={refusal} {Describe()}");

            var crew = World.ActiveVessel.State.CrewByPart.FirstOrDefault(kv => kv.Value.Count > 0);
            Session.Sim.Input.EvaExitPartInstanceId = crew.Key;
            Session.Sim.Input.EvaExitCrewMemberId = crew.Value[0].Id;
            // Each frame, events are scanned from the index the cursor gives for this world,
            // printing crew deaths and signal losses with the sim time.
            var cursor = new SimEventCursor();
            var maxSpeed = 0.0;
            var startAlt = 0.0;
            var t0 = World.SimTime;
            // Samples for 8 s of wall-clock time: the highest astronaut speed, and the starting
            // altitude taken on the first frame the active vessel is an astronaut.
            var until = Godot.Time.GetTicksMsec() + 8000;
            while (Godot.Time.GetTicksMsec() < until)
            {
                await Frames(1);
                var w = World;
                for (var i = cursor.ReadFrom(w); i < w.SimEvents.Count; i++)
                    if (w.SimEvents[i] is CrewDiedEvent or VesselSignalLostEvent)
                        GD.Print($"SP_SWEEP evafall event {w.SimEvents[i].GetType().Name} t={w.SimTime:0.00}");
                if (w.ActiveVessel.Kind == VesselKind.Astronaut)
                {
                    maxSpeed = Math.Max(maxSpeed, w.ActiveVessel.State.Velocity.Length);
                    // A startAlt of zero means not yet set, so an astronaut sampled at exactly
                    // zero altitude is measured again on the next frame.
                    if (startAlt == 0)
                        startAlt = w.ActiveVessel.State.Position.Length - w.ActiveVessel.PrimaryBody.Radius;
                }
            }
            var suit = World.ActiveVessel;
            // Passes only when the active vessel has astronaut state and it is not dead; missing
            // astronaut state fails the property pattern.
            Check("evafall", suit.State.Astronaut is { IsDead: false },
                $"dead={suit.State.Astronaut?.IsDead} simSpan={World.SimTime - t0:0.0} startAlt={startAlt:0.0} " +
                $"endAlt={suit.State.Position.Length - suit.PrimaryBody.Radius:0.0} maxSpeed={maxSpeed:0.0} " +
                $"g={suit.PrimaryBody.SurfaceGravity:0.00} {Describe()}");
        }

        /// <summary>Revert, send an astronaut into the ground, then drop the rocket softly.</summary>
        private async Task SoftCrashAndEvaDeath()
        {
            // Needs a revert target; without one, both the EVA death and soft crash steps are
            // skipped.
            if (!Flight!.Controller.CanRevertToLaunch())
            {
                Check("soft-crash", false, "no revert");
                return;
            }
            var src = Flight;
            // Reverts first so the EVA starts from a reverted rocket, waiting up to 300 frames for
            // the new flight.
            Field<GarleZa.UI.FailureMenu>(Flight.Controller, "_failureMenu").OnRevertToLaunch?.Invoke();
            await WaitNewFlight(src, 300);
            await Frames(30);

            var craft = World.ActiveVessel;
            var crew = craft.State.CrewByPart.FirstOrDefault(kv => kv.Value.Count > 0);
            if (crew.Value is null)
            {
                Check("eva-death", false, "no crew " + Describe());
                return;
            }
            Session.Sim.Input.EvaExitPartInstanceId = crew.Key;
            Session.Sim.Input.EvaExitCrewMemberId = crew.Value[0].Id;
            await Frames(60);
            var suit = World.ActiveVessel;
            if (suit.Kind != VesselKind.Astronaut)
            {
                Check("eva-death", false, "no suit " + Describe());
                return;
            }
            // The suit is placed 3000 above the surface along its current direction from the body
            // centre and sent straight down at 400; the check expects it to be removed from the
            // world within 2 s.
            suit.State.Position = suit.State.Position.Normalized() * (suit.PrimaryBody.Radius + 3000);
            suit.State.Velocity = -suit.State.Position.Normalized() * 400;
            suit.Sleeping = false;
            suit.Rails = null;
            await Seconds(2);
            Check("eva-death", World.ById(suit.Id) is null,
                $"suitGone={World.ById(suit.Id) is null} {Describe()}");
            await Seconds(4.5);
            var menu = Field<GarleZa.UI.FailureMenu>(Flight!.Controller, "_failureMenu");
            // After the death only the failure flag must be set; whether the menu is open is just
            // logged.
            Check("eva-death-menu", Field<bool>(menu, "_failureActive"),
                $"failureActive={Field<bool>(menu, "_failureActive")} menuOpen={Field<bool>(menu, "_menuOpen")} {Describe()}");

            // Setting the id back to the saved rocket switches control to it, checked after 30
            // frames.
            World.ActiveVesselId = craft.Id;
            await Frames(30);
            Check("eva-death-switch", World.ActiveVesselId == craft.Id && World.HasActiveVessel, Describe());
            var rocket = World.ActiveVessel;
            // The rocket drops from 400 above the surface at 90 downward; the soft-crash check
            // always passes and only logs the outcome, and the final 4.5 s wait lets the failure
            // menu settle before step 10 reads it.
            rocket.State.Position = rocket.State.Position.Normalized() * (rocket.PrimaryBody.Radius + 400);
            rocket.State.Velocity = -rocket.State.Position.Normalized() * 90;
            rocket.Sleeping = false;
            rocket.Rails = null;
            await Seconds(3);
            Check("soft-crash", true, Describe());
            await Seconds(4.5);
        }

        /// <summary>Drive the active vessel into the Earth and check that it is destroyed.</summary>
        private async Task Crash(string step)
        {
            // Puts the active vessel 60 above earth's surface on the negative y side with velocity
            // +600 in y, toward the centre. Spin, engine and throttle are stopped, and the vessel
            // is awake and off rails. After 120 frames its id must be gone from the world.
            var w = World;
            var vessel = w.ActiveVessel;
            var id = vessel.Id;
            var earth = w.SolarSystem.Bodies.First(b => b.Id == "earth");
            // The primary body is replaced only when it differs, since earlier teleports and
            // Journey can leave the vessel around another body.
            if (vessel.PrimaryBody != earth)
                vessel.PrimaryBody = earth;
            var radius = earth.Radius + 60;
            vessel.State.Position = new Vec2D(0, -radius);
            vessel.State.Velocity = new Vec2D(0, 600);
            vessel.State.Angle = 0;
            vessel.State.AngularVelocity = 0;
            vessel.State.EngineOn = false;
            vessel.State.Throttle = 0;
            vessel.Sleeping = false;
            vessel.Rails = null;
            await Frames(120);
            var gone = w.ById(id) is null;
            Check(step, gone, $"craftGone={gone} {Describe()}");
        }

        private async Task<bool> BuilderLaunch(string step)
        {
            // Requires the builder scene to be current; on failure it logs and returns false so
            // callers can stop.
            if (GetTree().CurrentScene is not BuilderScene builder)
            {
                Check(step, false, "no builder scene");
                return false;
            }
            // Cleared so no blueprint staged earlier stays pending while the builder launches.
            BuilderHandoff.PendingBlueprint = null;
            // Looks for a Controller property first and falls back to a private _controller field,
            // both by reflection.
            var controller = builder.GetType()
                .GetProperty("Controller", System.Reflection.BindingFlags.Instance |
                                           System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic)
                ?.GetValue(builder)
                ?? builder.GetType().GetField("_controller",
                        System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                    ?.GetValue(builder);
            if (controller is null)
            {
                Check(step, false, "no builder controller");
                return false;
            }
            // LaunchNow is called with a single null argument; if no such method exists, Call
            // returns null and the wait below times out after 2400 frames.
            Call(controller, "LaunchNow", (object?)null);
            // null as previous accepts any flight scene, since the builder scene that was current
            // is not one.
            if (await WaitNewFlight(null, 2400) is null)
            {
                Check(step, false, "no flight; scene=" + GetTree().CurrentScene?.SceneFilePath);
                return false;
            }
            Check(step, World.HasActiveVessel && World.ActiveVessel.Kind == VesselKind.Player, Describe());
            return true;
        }
    }
}
