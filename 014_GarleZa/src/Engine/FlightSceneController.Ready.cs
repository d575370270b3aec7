/*
 * Builds the flight scene when it becomes ready. It takes the hand-offs left by the builder,
 * menus, training and sponsored flows, and picks one way to get a game session: sponsored,
 * training, debug demo, networked, resumed, loaded from disk, or launched fresh from the builder.
 * It binds that session, then builds the world visuals, the camera and the HUD around the active
 * vessel. Any failure while the session is being chosen goes to one catch, which drops the session
 * and hand-offs and returns to the main menu. The later stages read fields set by the session
 * stage, such as _world, _activeVessel, _session, _saveName and _beforeLaunchSave, so the order of
 * the stages matters.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using GarleZa.Core.Bodies;
using GarleZa.Core.Career;
using GarleZa.Core.Colony;
using GarleZa.Core.Galaxy;
using GarleZa.Core.Maths;
using GarleZa.Core.Missions;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Scripting;
using GarleZa.Core.Sim;
using GarleZa.Engine.Audio;
using GarleZa.Engine.Structures;
using GarleZa.Engine.Telemetry;
using GarleZa.Mods;
using GarleZa.Net;
using GarleZa.Persistence;
using GarleZa.UI;
using GarleZa.UI.Hud;
using Colors = GarleZa.UI.AppTheme.Deck;
using Godot;
using Loc = GarleZa.Loc;

namespace GarleZa.Engine
{
	internal sealed partial class FlightSceneController
	{
		/// <summary>
		/// Runs once per flight scene. Roughly the first third picks and binds the session, and the
		/// rest builds nodes that capture that session's world and vessel. Startup failures and the
		/// resume-into-builder redirect leave early with return, before any visual is built.
		/// </summary>
		public void Ready()
		{
			// Named load marks trace the startup phases, from here to "flight ready end" and the
			// first render.
			PerfProbe.LoadMark("flight ready start");
			// Screen types the flight scene may open later are handed to the warm-up helper while
			// loading goes on.
			JitWarmup.StartProfiledInBackground();
			JitWarmup.LoadStarted();
			JitWarmup.WarmScreens(UiKit.WarmTypes);
			JitWarmup.WarmScreens(typeof(MapView), typeof(MapViewController), typeof(StarPainter));
			JitWarmup.WarmScreens(typeof(PauseOverlay), typeof(PauseOverlayController), typeof(SpawnSitePicker),
				typeof(ManualSavePicker), typeof(SettingsDialog));
			// Built on a worker so the first use does not stall the main thread.
			Task.Run(() => StarNoiseField.Default);
			JitWarmup.WarmScreens(typeof(StarIndexDialog), typeof(StarSearchPanel), typeof(StarFindPanel));
			TelemetryClient.Instance?.RecordScreen("flight");
			AppTheme.SetMenuContext(menuContext: false);
			// These nodes are looked up by fixed names in the host scene. Later stages use the
			// fields without null checks, so the scene must provide every one of them.
			_worldRoot = _host.GetNode<Node2D>("WorldRoot");
			_screenStarfield = _host.GetNode<Node2D>("ScreenStarfield");
			_worldFlares = _host.GetNode<Control>("WorldFlares");
			_hudLayer = _host.GetNode<CanvasLayer>("HUDLayer");
			_hudRoot = _host.GetNode<Control>("HUD");
			_hudRoot.Visible = false;    // shown via RevealHudAfterStartup once startup has settled
			_host.AddToGroup("responsive_ui");
			// Flight music starts, and one-shot and looping ambience left over from an earlier
			// scene is reset or silenced. The null-conditional calls skip any audio singleton that
			// is not present.
			MusicAudio.Instance?.StartFlight();
			UiAudio.Instance?.ResetMetalDingPlayback();
			UiAudio.Instance?.ResetSplashPlayback();
			ReentryAudio.Instance?.Silence();
			ColdWindAudio.Instance?.Silence();
			SurfaceAmbienceAudio.Instance?.Silence();
			WheelAudio.Instance?.Silence();
			// The hand-offs from the previous scene are read into locals here. Each one is then
			// tested at a single decision point further down.
			_builderTestFlight = BuilderTestFlightHandoff.Consume();
			var sponsoredSession = SponsoredAssignmentHandoff.Consume();
			var trainingSession = TrainingHandoff.ConsumeSession();
			var builderTraining = TrainingHandoff.ConsumeBuilder();
			// Training sessions, and builder-started training, run in isolation from the player's
			// saves.
			var sessionIsolated = trainingSession != null || builderTraining != null;
			// Isolated sessions deliberately do not inherit any pending save hand-off.
			if (sessionIsolated || sponsoredSession != null)
			{
				// A sponsored assignment replaces any builder test flight, so the failure menu and
				// pause menu do not offer "Return to builder" during it.
				if (sponsoredSession != null)
					_builderTestFlight = null;
				// Clearing the pending save names makes the Consume call below return no load
				// name. Clearing Bootstrap.Session leaves priorSession empty, so the networked and
				// resume branches cannot run for an isolated or sponsored start.
				SaveHandoff.PendingSaveName = null;
				SaveHandoff.PendingNewSaveName = null;
				SaveHandoff.PendingNewWorldMods = null;
				// The pending mode is set to Assignment for a sponsored start and to Sandbox
				// otherwise. The sponsored and training branches then discard it through
				// ConsumeNewMode.
				SaveHandoff.PendingNewSaveMode = sponsoredSession != null ? GameMode.Assignment : GameMode.Sandbox;
				Bootstrap.Session = null;
			}
			string loadName = SaveHandoff.Consume();
			// Only a networked session stays in Bootstrap.Session through startup. The local
			// priorSession still holds a local session, so the resume branches below can reuse it
			// without reloading from disk.
			var priorSession = Bootstrap.Session;
			if (priorSession is not { IsNetworked: true })
				Bootstrap.Session = null;
			var launched = false;
			var requestedLaunch = false;
			var launchWasRefused = false;
			// Returns the debug demo world, if one was handed off, and stores its restart factory
			// in a field. demoStructureId becomes the start structure when the demo branch runs.
			var demoWorld = DebugHandoff.Consume(out _debugRestartFactory, out var demoStructureId);
			var programSave = BuilderHandoff.PendingProgression;
			BuilderHandoff.PendingProgression = null;
			// True when the builder handed over story-mode progression, or when the pending new
			// save is a Story save. It forces the builder launch site through CareerRules and
			// drops any requested orbit.
			var isNewProgramLaunch = programSave is { StoryMode: true }
				|| SaveHandoff.PendingNewSaveMode == GameMode.Story;
			var preservedMissionId = BuilderHandoff.PendingActiveMissionId;
			BuilderHandoff.PendingActiveMissionId = null;
			// The flight program, its armed flag and its parameter values are installed after the
			// session is bound, and only under the conditions checked there.
			var automation = BuilderHandoff.ConsumeFlightProgram();
			var armAutomation = BuilderHandoff.ConsumeFlightProgramArmed();
			var parameterValues = BuilderHandoff.ConsumeFlightProgramParameters();
			var starTeleportRequest = BuilderHandoff.ConsumeStarTeleport();
			// A sponsored flight never teleports to a star, whatever the builder asked for.
			if (sponsoredSession != null)
				starTeleportRequest = null;
			GridBlueprint blueprint;
			CelestialBody spawnBody;
			try
			{
				// The name of an existing save to load or, failing that, the name chosen for a new
				// save.
				var pendingName = loadName ?? SaveHandoff.PendingNewSaveName;
				Savegame restored = null;
				// A world this machine still has live keeps the content it already runs.
				var resumingLiveWorld = pendingName != null && priorSession is { IsNetworked: false }
					&& priorSession.IsBoundTo(pendingName) && WorldContent.IsLiveWorld(pendingName);
				// When the live world is being resumed, the active mod content is left alone.
				// Otherwise content follows the save on disk, or the stock set for a fresh
				// isolated, sponsored or new-program start.
				if (!resumingLiveWorld)
				{
					// The parsed save is kept in restored, so the load branch can reuse it instead
					// of parsing the same file twice.
					if (pendingName != null && new SavegameStore(null).Exists(pendingName))
					{
						restored = new SavegameStore(null).Load(pendingName);
						WorldContent.EnsureActive(restored);
					}
					else if (sessionIsolated || sponsoredSession != null || isNewProgramLaunch)
						// A fresh single-player play start: install the stock mods.
						WorldContent.ActivateStock();
				}
				// Otherwise keep the content that is already active.
				PerfProbe.LoadMark("content active");
				// Sponsored branch: a new session wraps the assignment's world, and the flight
				// opens on whatever vessel that world marks as active.
				if (sponsoredSession != null)
				{
					// Throws away the pending mode forced above, so no new save is created for the
					// assignment.
					SaveHandoff.ConsumeNewMode();
					_sponsoredSession = sponsoredSession;
					BindSession(NewSession(sponsoredSession.World));
					_activeVessel = _world.ActiveVessel;
					// Identity and continuation semantics belong to the session, not to its world.
					_saveName = null;
					// Every branch ends by fixing the start body, the launch blueprint and the
					// world origin. The blueprint falls back to DefaultStarterBlueprint when the
					// vessel has none. Later visuals are placed relative to _worldOrigin, so it
					// starts at the active vessel's position.
					_startBodyId = _activeVessel.PrimaryBody.Id;
					_launchBlueprint = _activeVessel.Blueprint;
					blueprint = _activeVessel.Blueprint ?? DefaultStarterBlueprint();
					spawnBody = _activeVessel.PrimaryBody;
					_worldOrigin = _activeVessel.State.Position;
				}
				else if (trainingSession != null || builderTraining?.ContinuingSession != null)
				{
					SaveHandoff.ConsumeNewMode();
					_trainingSession = trainingSession ?? builderTraining!.ContinuingSession!;
					BindSession(NewSession(_trainingSession.World));
					if (builderTraining is not null)
					{
						var trainingRocket = BuilderHandoff.Consume();
						// Only a rocket with at least one part launches. Otherwise the lesson
						// resumes on its current active vessel.
						if (trainingRocket is not null && trainingRocket.Parts is { Count: > 0 })
						{
							// After the launch, the lesson checkpoint is saved and the builder
							// draft is closed with the lesson's attempt token. launched is set, so
							// the flight autosaves further down unless a before-launch save
							// exists.
							_session.LaunchNewRocket(trainingRocket, BuilderHandoff.ConsumeSpawnBodyId(),
								BuilderHandoff.ConsumeSpawnStructureId(), null,
								BuilderHandoff.ConsumeReplaceVesselId());
							_trainingSession.SaveCheckpoint();
							new TrainingStore(null).FinishDraft(builderTraining.LessonId, builderTraining.AttemptToken);
							requestedLaunch = true;
							launched = true;
						}
					}
					_activeVessel = _world.ActiveVessel;
					_saveName = null;
					_startBodyId = _activeVessel.PrimaryBody.Id;
					_launchBlueprint = _activeVessel.Blueprint;
					blueprint = _activeVessel.Blueprint ?? DefaultStarterBlueprint();
					spawnBody = _activeVessel.PrimaryBody;
					_worldOrigin = _activeVessel.State.Position;
				}
				else if (demoWorld is not null)
				{
					// A demo world in the "sol" system is given the stock structure catalog.
					if (demoWorld.Galaxy.CurrentSystemId == "sol")
						demoWorld.Structures = Catalogs.Structures;
					// This branch never assigns _activeVessel itself and reads it straight after
					// binding, so it relies on BindSession to set it.
					BindSession(NewSession(demoWorld));
					_saveName = null;
					_startBodyId = _activeVessel.PrimaryBody.Id;
					_startStructureId = demoStructureId;
					_launchBlueprint = _activeVessel.Blueprint;
					blueprint = _activeVessel.Blueprint ?? DefaultStarterBlueprint();
					spawnBody = _activeVessel.PrimaryBody;
					_worldOrigin = _activeVessel.State.Position;
				}
				else if (priorSession is { IsNetworked: true } client) // a hosted world or a joined peer
				{
					// Networked branch, for a hosted world or a joined peer. The save name and
					// launch site come from the networked session, not from a local file.
					BindSession(client);
					_saveName = client.SaveName;
					var clientSite = client.PlayerLaunchSite;
					_startBodyId = clientSite.BodyId;
					_startStructureId = clientSite.StructureId;
					_launchBlueprint = client.LaunchBlueprint;
					SaveHandoff.ConsumeNew(); // networked new saves are server-named; never create a second local file
					// Every builder spawn hand-off is taken here even when no rocket was
					// requested. The home system id is read and dropped.
					var requestedRocket = BuilderHandoff.Consume();
					var requestedBody = BuilderHandoff.ConsumeSpawnBodyId();
					BuilderHandoff.ConsumeHomeSystemId();
					var requestedStructure = BuilderHandoff.ConsumeSpawnStructureId();
					var requestedOrbit = BuilderHandoff.ConsumeSpawnOrbit();
					var replaceId = BuilderHandoff.ConsumeReplaceVesselId();
					if (requestedRocket?.Parts is { Count: > 0 })
					{
						// A guest does not launch locally: it asks the server and holds until the
						// vessel arrives. launched stays false, so no local autosave follows, but
						// _launchBlueprint already shows the requested rocket.
						if (client.IsClient)
						{
							// A guest asks the server for the launch and waits for the vessel to arrive.
							client.Client!.RequestLaunch(requestedRocket, requestedBody ?? _startBodyId,
								requestedStructure, replaceId, requestedOrbit,
								GuestLaunchAutomation(client, automation, armAutomation, parameterValues));
							HoldForLaunch(client.Client!, requestedRocket, requestedBody, requestedStructure, replaceId);
							_launchBlueprint = requestedRocket;
						}
						else
						{
							// The host must finish any pending save write before launching. The
							// IOException is caught by the outer catch, which sends the player
							// back to the main menu with this message.
							if (!client.FlushPendingSaveWrites())
								throw new IOException("The previous save is still writing.");
							try
							{
								client.LaunchNewRocket(requestedRocket, requestedBody, requestedStructure,
									requestedOrbit, replaceId);
								_launchBlueprint = client.LaunchBlueprint;
								_startBodyId = client.StartBodyId;
								_startStructureId = client.StartStructureId;
								launched = true;
								requestedLaunch = true;
							}
							catch (InvalidOperationException reason) when (GameSession.IsRefusedLaunch(reason))
							{
								client.Notify(reason.Message);
								launchWasRefused = true;
								var atPadSite = ColonyPad.IsPadSite(requestedStructure);
								if (atPadSite || NoCraftLanding.FailedLaunchOpensBuilder(client))
									RememberRefusedLaunch(requestedRocket, reason.Message, requestedBody,
										requestedStructure, replaceId, atPadSite);
							}
						}
					}
					// The flight opens on the world's active vessel. For a guest waiting on a
					// launch, that is whatever was active before the request.
					_activeVessel = _world.ActiveVessel;
					blueprint = _activeVessel.Blueprint ?? DefaultStarterBlueprint();
					spawnBody = _activeVessel.PrimaryBody;
					_worldOrigin = _activeVessel.State.Position;
				}
				else if (loadName != null && priorSession != null && priorSession.IsBoundTo(loadName))
				{
					BindSession(priorSession);
					_saveName = loadName;
					_startBodyId = priorSession.StartBodyId;
					_startStructureId = priorSession.StartStructureId;
					_launchBlueprint = priorSession.LaunchBlueprint;
					blueprint = _activeVessel.Blueprint ?? DefaultStarterBlueprint();
					spawnBody = _activeVessel.PrimaryBody;
					_worldOrigin = _activeVessel.State.Position;
				}
				else if (loadName != null)
				{
					// Load from disk. Any failure in here, including a failed builder redirect, is
					// rethrown with the save name and then reaches the outer catch.
					try
					{
						var store = new SavegameStore(null);
						var source = pendingName == loadName && restored != null
							? restored
							: store.Load(loadName);
						PerfProbe.LoadMark("save parsed");
						// A save that asks to resume in the builder never opens a flight. Its
						// start time is stamped, the scene changes, and Ready returns before any
						// visual or HUD is built.
						if (source.ShouldOpenBuilderOnResume)
						{
							SaveHandoff.PrepareBuilderForSave(source);
							BuilderScene.SceneRequestedAtMs =
								(long) Godot.Time.GetTicksMsec();
							var redirect = _host.GetTree().ChangeSceneToFile("res://scenes/builder.tscn");
							if (redirect != Error.Ok)
								throw new InvalidOperationException($"Builder redirect failed: {redirect}");
							return;
						}
						// The gravity model comes from the settings, defaulting to NBody when
						// Bootstrap is missing. The session is built from a single-player form of
						// the save.
						var loaded = GameSession.LoadSavegame(source.ForSingleplayer(),
							WorldContent.DefaultGravityModel(
								Bootstrap.Instance?.Settings.GravityModel ?? GravityModel.NBody),
							Bootstrap.PlayerName,
							singleActivePlayer: false,
							catalog: Catalogs.Missions, forceNBody: PerfProbe.ForceNBody);
						PerfProbe.LoadMark("session built");
						loaded.Log = GD.PrintErr;
						// When the stored galaxy map had to be regenerated, a notice is queued. It
						// is shown once the toaster exists.
						if (new SavedGalaxyMap(source, GalacticCatalog.Default, null).Regenerated)
							_pendingLoadNotice = Loc.T("This version generates stars differently, so the stars this world visited may have changed. Craft whose world changed were set down on its new ground or moved to a safe orbit.");
						var leftOut = WorldContent.LeftOut;
						// For example, with three left-out mod directories the notice reads "3 mod
						// changes … were left out." followed by the first directory only. The mod
						// notice is joined to any regeneration notice with a space.
						if (leftOut is { Count: > 0 })
						{
							foreach (var dir in leftOut)
								GD.Print($"'{loadName}': mod content left out: {dir}");
							var modNotice = leftOut.Count == 1
								? Loc.F("A mod change no longer fits this version of the galaxy and was left out. {0}", leftOut[0])
								: Loc.F("{0} mod changes no longer fit this version of the galaxy and were left out. {1}", leftOut.Count, leftOut[0]);
							_pendingLoadNotice = _pendingLoadNotice == null ? modNotice : _pendingLoadNotice + " " + modNotice;
						}
						var discardedReason = loaded.DiscardedRestartReason;
						// A multiplayer restart checkpoint that could not be resumed is preserved.
						// If it was archived, the save keeps its name. If it could not be
						// archived, the world is renamed, and loadName follows so that _saveName
						// and the session save under the new name. The notice set here replaces
						// any earlier one.
						if (discardedReason != null)
						{
							var recovery = RestartRecovery.Preserve(store, loadName);
							if (!recovery.Renamed)
							{
								GD.PushWarning($"'{loadName}': multiplayer restart checkpoint not resumed ({discardedReason}); opened the saved world. Original archived to {recovery.ArchivePath}.");
								_pendingLoadNotice = Loc.T("This world's last multiplayer session could not be resumed, so it opened from its last save. A copy of the original is kept in saves-backup.");
							}
							else
							{
								GD.PushWarning($"'{loadName}': multiplayer restart checkpoint not resumed ({discardedReason}); could not archive the original ({recovery.ArchiveError}), so it is left untouched and the world now saves as '{recovery.SaveName}'.");
								_pendingLoadNotice = Loc.F("This world's last multiplayer session could not be resumed, so it opened from its last save. The original could not be backed up, so it was left as it was and this world now saves as \"{0}\".", recovery.SaveName);
							}
							loadName = recovery.SaveName;
							loaded.SaveName = loadName;
						}
						BindSession(loaded);
						PerfProbe.LoadMark("session bound");
						_saveName = loadName;
						// The start site and launch blueprint come from the save file, not from
						// the session built from it.
						_startBodyId = source.StartBodyId;
						_startStructureId = source.StartStructureId;
						_launchBlueprint = source.LaunchBlueprint;
						blueprint = _activeVessel.Blueprint ?? DefaultStarterBlueprint();
						spawnBody = _activeVessel.PrimaryBody;
						_worldOrigin = _activeVessel.State.Position;
					}
					catch (Exception ex)
					{
						throw new InvalidOperationException(
							$"Could not open '{loadName}': {ex.Message}", ex);
					}
				}
				else
				{
					// Builder launch branch. A missing rocket becomes the default starter
					// blueprint.
					blueprint = BuilderHandoff.Consume() ?? DefaultStarterBlueprint();
					requestedLaunch = true; // the fallback above is the launch → builder hand-off
					var launchBody = BuilderHandoff.ConsumeSpawnBodyId();
					var homeSystemId = BuilderHandoff.ConsumeHomeSystemId();
					var launchStructure = BuilderHandoff.ConsumeSpawnStructureId();
					var launchOrbit = BuilderHandoff.ConsumeSpawnOrbit();
					var replaceId = BuilderHandoff.ConsumeReplaceVesselId();
					(launchBody, launchStructure) = CareerRules.BuilderSite(
						isNewProgramLaunch, launchBody, launchStructure);
					// A new story program and builder training always start on the ground, so any
					// requested orbit is dropped.
					if (isNewProgramLaunch || builderTraining is not null)
						launchOrbit = null;
					_launchBlueprint = blueprint;
					// A null name means the rocket has no save behind it, which leads to the last
					// branch.
					_saveName = SaveHandoff.ConsumeNew();
					// Builder training with no lesson in progress starts a fresh "sol" world with
					// seamless terrain and begins the guided launch in it. launched is set, so the
					// flight autosaves further down.
					if (builderTraining is not null)
					{
						SetupFreshWorld(blueprint, launchBody, launchStructure,
							TerrainGeneration.ContinuousSeams, null, "sol", true);
						_startBodyId = _activeVessel.PrimaryBody.Id;
						_startStructureId = launchStructure;
						spawnBody = _activeVessel.PrimaryBody;
						_trainingSession = TrainingSession.StartGuidedLaunch(
							builderTraining.LessonId, _world, builderTraining.AttemptToken);
						launched = true;
					}
					else if (_saveName != null)
					{
						var store = new SavegameStore(null);
						Savegame loadedSave = null;
						// The save is not read again when the live world it belongs to is still
						// bound to priorSession.
						var alreadyBoundMatchingSave = resumingLiveWorld
							&& priorSession?.IsBoundTo(_saveName) == true
							&& store.Exists(_saveName);
						if (!alreadyBoundMatchingSave && store.Exists(_saveName))
						{
							try
							{
								// A save read here is migrated to the current program format, and
								// any failure is rethrown with the save name.
								loadedSave = CareerProgramMigration.Upgrade(store.Load(_saveName).ForSingleplayer());
							}
							catch (Exception ex)
							{
								throw new InvalidOperationException(
									$"Could not open '{_saveName}': {ex.Message}", ex);
							}
						}
						Savegame loadedNewPreFlight = null;
						// A flown save launching from a colony pad, with no session bound to it,
						// gets a session built from it first. The session-path branch below can
						// then take it, as long as that session reports itself bound to the save
						// name.
						if (loadedSave is not null && !loadedSave.IsPreFlight
							&& ColonyPad.IsPadSite(launchStructure)
							&& priorSession?.IsBoundTo(_saveName) != true)
						{
							priorSession = GameSession.LoadSavegame(
								loadedSave,
								WorldContent.DefaultGravityModel(
									Bootstrap.Instance?.Settings.GravityModel ?? GravityModel.NBody),
								Bootstrap.PlayerName,
								singleActivePlayer: false,
								catalog: Catalogs.Missions, forceNBody: PerfProbe.ForceNBody);
							priorSession.Log = GD.PrintErr;
						}
						// A pre-flight placeholder save goes through the builder-site rules again,
						// this time using its own story mode. Nulling loadedSave sends it to the
						// fresh-world branch at the end.
						if (loadedSave is not null && loadedSave.IsPreFlight)
						{
							// A placeholder reaches its first flight through the same rule chain.
							loadedNewPreFlight = loadedSave;
							(launchBody, launchStructure) = CareerRules.BuilderSite(
								loadedNewPreFlight.Mode == "story",
								launchBody, launchStructure);
							if (loadedNewPreFlight.Mode == "story")
								launchOrbit = null;
							loadedSave = null;
						}
						// Session path: the rocket launches into the bound session itself.
						if ((loadedSave is not null || alreadyBoundMatchingSave) && priorSession is not null
							&& priorSession.IsBoundTo(_saveName))
						{
							if (!priorSession.FlushPendingSaveWrites())
								throw new IOException("The previous save is still writing.");
							// In a local program world, a save taken before the launch allows a
							// later revert to the builder. It also stops the autosave further
							// down.
							if (!priorSession.IsNetworked && priorSession.World.Progression.Program is not null)
								_beforeLaunchSave = priorSession.BuildSave(_saveName, true);
							try
							{
								priorSession.LaunchNewRocket(blueprint, launchBody, launchStructure, launchOrbit, replaceId);
								launched = true;
							}
							catch (InvalidOperationException reason)
								when (GameSession.IsRefusedLaunch(reason))
							{
								launchWasRefused = true;
								// A refused launch still binds the session, so the flight opens on
								// the session's current active vessel.
								RememberRefusedLaunch(blueprint, reason.Message, launchBody,
									launchStructure, replaceId, true);
							}
							BindSession(priorSession);
							_launchBlueprint = priorSession.LaunchBlueprint;
							_startBodyId = priorSession.StartBodyId;
							_startStructureId = priorSession.StartStructureId;
							blueprint = _activeVessel.Blueprint ?? DefaultStarterBlueprint();
							spawnBody = _activeVessel.PrimaryBody;
							_worldOrigin = _activeVessel.State.Position;
						}
						else if (loadedSave is not null)
						{
							if (loadedSave.Program is not null)
								_beforeLaunchSave = loadedSave;
							// When an orbit is requested, the ids already present in the save are
							// passed so the new vessels can be told apart. The final flag is true
							// only when there is no orbit.
							var continued = SavegameAdapter.LaunchNewRocket(loadedSave, blueprint, launchBody,
								launchStructure,
								launchOrbit is null ? null : SnapshotIdsOf(loadedSave),
								null, launchOrbit is null);
							var continuedSave = continued.Save;
							var continuedWorld = SavegameAdapter.FromSavegame(continuedSave);
							continued.PadSuits?.StepAside(continuedWorld);
							if (launchOrbit is not null)
								SavegameAdapter.PlaceLaunchInOrbit(continuedWorld, continued.NewVesselIds,
									continuedSave.StartBodyId, launchOrbit);
							// With no program snapshot, the continued save is written at once. A
							// pad launch without a flight program leaves launched false, so it is
							// not autosaved again.
							if (_beforeLaunchSave is null)
								store.Save(continuedSave);
							BindSession(NewSession(continuedWorld));
							_session.StartOrbit = launchOrbit;
							// Launch sites, identity keys and untouched starters are copied from
							// the continued save, because the new session was built from the world
							// alone.
							foreach (var (id, site) in continuedSave.PlayerLaunchSites)
								_session.PlayerLaunchSites[id] = site;
							foreach (var (characterId, identityKey) in continuedSave.PlayerIdentityKeys)
								_session.PlayerIdentityKeys[characterId] = identityKey;
							_session.AdoptUntouchedStarters(continuedSave.UntouchedStarters);
							if (launchOrbit is not null || automation is not null)
								launched = true;
							_launchBlueprint = continuedSave.LaunchBlueprint;
							_startBodyId = continuedSave.StartBodyId;
							_startStructureId = continuedSave.StartStructureId;
							blueprint = _activeVessel.Blueprint ?? DefaultStarterBlueprint();
							spawnBody = _activeVessel.PrimaryBody;
							_worldOrigin = _activeVessel.State.Position;
						}
						else
						{
							// Fresh world for a placeholder save or an unknown name. A placeholder
							// supplies its own terrain generation and the builder's home system.
							// Otherwise the world is "sol" with seamless terrain. launched is not
							// set here.
							if (loadedNewPreFlight?.Program is not null)
								_beforeLaunchSave = loadedNewPreFlight;
							SetupFreshWorld(blueprint, launchBody, launchStructure,
								loadedNewPreFlight?.TerrainGeneration ?? TerrainGeneration.ContinuousSeams,
								launchOrbit,
								loadedNewPreFlight is not null ? homeSystemId : "sol",
								false);
							if (loadedNewPreFlight is not null)
								SavegameAdapter.AdmitFirstProgramLaunch(loadedNewPreFlight, _world, blueprint);
							_startBodyId = _activeVessel.PrimaryBody.Id;
							_startStructureId = launchStructure;
							spawnBody = _activeVessel.PrimaryBody;
						}
					}
					else
					{
						// Hand-built rocket from the builder with no save behind it.
						SetupFreshWorld(blueprint, launchBody, launchStructure, TerrainGeneration.ContinuousSeams,
							launchOrbit, "sol", false);
						_startBodyId = _activeVessel.PrimaryBody.Id;
						_startStructureId = launchStructure;
						spawnBody = _activeVessel.PrimaryBody;
					}
				}
				// Binding is synced inside the try, so a failure here also returns to the main
				// menu.
				SyncSessionBinding();
			}
			catch (Exception ex)
			{
				// Any startup failure clears the save name, disconnects and drops the session, and
				// clears the pending save names. The message is kept for the menu to show.
				// Processing stops and Ready returns before any visual is built.
				GD.PrintErr($"Flight launch setup failed: {ex}");
				_saveName = null;
				Bootstrap.Session?.Disconnect();
				Bootstrap.Session = null;
				SaveHandoff.PendingLoadError = ex.Message;
				SaveHandoff.PendingSaveName = null;
				SaveHandoff.PendingNewSaveName = null;
				_host.SetProcess(false);
				_host.GetTree().ChangeSceneToFile("res://scenes/main_menu.tscn");
				return;
			}
			// Progression handed over by the builder applies only to ordinary worlds. A world
			// without a Program takes the whole progression. One that already has a Program only
			// merges the guidance steps already seen.
			if (demoWorld is null && _trainingSession == null && _sponsoredSession == null
				&& programSave is not null)
			{
				// Worlds that already carry a Program keep it; only the seen guidance is merged.
				if (_world.Progression.Program is null)
					programSave.ApplyTo(_world);
				else
					_world.Progression.SeenGuidanceStepIds.UnionWith(
						programSave.SeenGuidanceStepIds);
				// The accepted mission is restored only when the world still has no Program after
				// the merge.
				if (preservedMissionId is not null && _world.Progression.Program is null)
					_world.Progression.AcceptedMissionId = preservedMissionId;
			}
			// Automation that can no longer run is removed before a new program is considered.
			RemoveUnavailableAutomation();
			// A flight program is installed only when the program policy allows automation, one
			// was handed over, the launch was not refused, and the flight is neither a demo nor
			// sponsored.
			if (demoWorld is null && ProgramPolicy.Allows(_world.Progression, ProgramCapability.FlightAutomation)
				&& automation is not null && !launchWasRefused && _sponsoredSession == null)
			{
				// The host demotes any automation already active, so the new program takes over.
				if (!_session.IsClient)
					DemoteExistingActiveAutomation();
				_launchProgram = automation;
				_launchProgramArmed = armAutomation;
				var launchAutomation = new FlightProgramLaunch(automation, armAutomation, parameterValues);
				// A guest's program comes back from the server; it installs none itself.
				if (!_session.IsClient)
					launchAutomation.InstallOn(_world, _activeVessel);
				_session.LaunchAutomation = launchAutomation;
			}
			else if (requestedLaunch && demoWorld is null)
				_session.LaunchAutomation = null;
			// Perf tooling: demo worlds can start with an armed vertical program. It is cleared
			// from PerfProbe, so it installs only once.
			if (demoWorld is not null && PerfProbe.LaunchProgram is { } verticalProgram)
			{
				PerfProbe.LaunchProgram = null;
				var initial = new FlightProgramLaunch(verticalProgram, true,
					FlightProgramLaunch.InitialParameterValues(verticalProgram, null));
				GD.Print("PERF program installed=", initial.InstallOn(_world, _activeVessel));
				_session.LaunchAutomation = initial;
			}
			// For example, fresh builder training sets launched with no before-launch save, so it
			// autosaves here. A program launch that took a before-launch save does not.
			if (launched && _beforeLaunchSave is null)
				Autosave(true);
			BindSimulatorDebugLog();
			// Networked sessions have no launch snapshot. That switches off revert to launch, and
			// the snapshot-based revert to build, in the menus built below.
			_launchSnapshot = _session?.IsNetworked == true ? null : _world.Snapshot();
			// The launch checkpoint is prepared only for a launch that was requested and not
			// refused.
			PrepareProgramLaunchCheckpoint(requestedLaunch && !launchWasRefused);
			PerfProbe.LoadMark("world snapshot");

			WarmPartVisualGeometry();
			PerfProbe.LoadMark("part geometry warmed");
			// The scene's reference body starts as the spawn body. The strike overlay uses it to
			// place points given relative to other bodies.
			_sceneFrameBody = spawnBody;
			_starfield = new StarfieldVisual { Visible = !PerfProbe.DisableStarfield };
			_worldRoot.AddChild(_starfield);
			// Its getters are read live, so later changes to origin, zoom, settings or active
			// vessel take effect without rebuilding the plume.
			_volumetricPlume = new EngineVolumetricPlumeTrail
			{
				Name = "VolumetricPlumeTrail",
				WorldOriginGetter = () => _worldOrigin,
				PixelsPerMetreGetter = () => _effectiveZoom,
				EnabledGetter = () => !PerfProbe.DisableVolumetricPlumes &&
					((Bootstrap.Instance?.Settings.ExperimentalVolumetricPlumes ?? false) ||
						PerfProbe.ForceVolumetricPlumes),
				SuppressedGetter = () => WorldLayerHidden,
				ActiveVesselGetter = () => _activeVessel
			};
			_worldRoot.AddChild(_volumetricPlume);
			_volumetricPlume.UseSkyOf(spawnBody);
			_laserBolts = new LaserBoltVisual(WeaponVisualPositionD, WeaponVisualRotation,
				VesselSceneVelocity)
			{
				Name = "LaserBolts",
				ZIndex = LaserBoltZIndex,
				SoundRequested = PlayWeaponSound
			};
			_worldRoot.AddChild(_laserBolts);
			// The spawn body sits at the scene origin. While the active vessel is interstellar,
			// the planet is hidden and marked suppressed.
			_planet = new PlanetVisual
			{
				Body = spawnBody,
				StructureCatalogOverride = _world.Structures,
				BodyWorldPos = new Vec2D(0, 0),
				WorldOrigin = _worldOrigin,
				Visible = !PerfProbe.DisablePlanetVisual
					&& !_world.Galaxy.IsInterstellar(_activeVessel.Id),
				Suppressed = _world.Galaxy.IsInterstellar(_activeVessel.Id),
				BodyPictureVisible = !PerfProbe.DisableBodyPicture,
				InteriorFillVisible = !PerfProbe.DisablePlanetFill
			};
			_worldRoot.AddChild(_planet);
			// The spawner is not added as a child. It places structures under WorldRoot and is
			// synced to the spawn body now.
			_structures = new StructureSpawner
			{
				WorldRoot = _worldRoot,
				WorldOrigin = _worldOrigin,
				Catalog = _world.Structures
			};
			_structures.SyncForPrimary(spawnBody);
			_flagField = new FlagField
			{
				World = _world,
				WorldOrigin = _worldOrigin
			};
			_worldRoot.AddChild(_flagField);
			_looseRockField = new LooseRockField
			{
				World = _world,
				WorldOrigin = _worldOrigin
			};
			_worldRoot.AddChild(_looseRockField);
			CreateProspecting();
			// Every world shows its own claims.
			PlanetVisual.CollectedRockCellsProvider = _world.CollectedRockCellsFor;
			// Maps scene space to global space through the world root transform, divided by
			// _worldScale. Sprites and astronaut visuals are looked up per vessel, defaulting to
			// null.
			_entryFx = new AtmosphericEntryFx
			{
				World = _world,
				ScenePositionForVessel = VesselVisualPosition,
				SceneRotationForVessel = VesselVisualRotation,
				SceneToGlobal = () => _worldRoot.GlobalTransform
					* Transform2D.Identity.Scaled(Vector2.One / _worldScale),
				VisibilityForVessel = EntryFxVisible,
				SpriteForVessel = vessel => _railsSprites.GetValueOrDefault(vessel.Id),
				AstronautForVessel = vessel => _astronautVisuals.GetValueOrDefault(vessel.Id)
			};
			_worldRoot.AddChild(_entryFx);
			_ropeVisual = new RopeTetherVisual
			{
				World = _world,
				ScenePositionForVessel = VesselScenePosition,
				EffectiveZoomPxPerMetre = () => _effectiveZoom
			};
			_worldRoot.AddChild(_ropeVisual);
			// Hooks a static rendering event. The flag records that this handler is attached.
			RenderingServer.FramePreDraw += ApplyViewTransform;
			_viewTransformHooked = true;
			_spriteResizeViewport = _host.GetViewport();
			// A resized viewport wakes the rails sprites.
			_spriteResizeViewport.SizeChanged += WakeRailsSpritesForResizedView;
			PlanetLayerCompositor.Install(_host, _worldRoot,
				PlanetLayerScale, () => PerfProbe.PlanetScaleOverride > 0d);
			InstallGpuBallast();

			// The camera rotates with the vessel and snaps without smoothing.
			_camera = new Camera2D
			{
				Enabled = true,
				Rotation = ActiveRadialCameraAngle(),
				PositionSmoothingEnabled = false,
				IgnoreRotation = false,
				Zoom = new(18f, 18f),
				// Never clamp the view: the default limits would stop the follow in deep space.
				LimitLeft = int.MinValue,
				LimitTop = int.MinValue,
				LimitRight = int.MaxValue,
				LimitBottom = int.MaxValue
			};
			// The camera joins the tree under its own frame node and starts disabled. The canvas
			// transform is reset so it does not carry an offset from before.
			_cameraFrame = new Node2D { Name = "CameraFrame" };
			_host.AddChild(_cameraFrame);
			_camera.Enabled = false;
			_cameraFrame.AddChild(_camera);
			_host.GetViewport().CanvasTransform = Transform2D.Identity;
			_planet.Controller.Camera = _camera;
			// A sleeping vessel is framed at once; an awake one keeps the zoom it has.
			if (_activeVessel.Sleeping)
				FrameActiveVesselAtLaunch();
			else
				SetCameraZoom(_effectiveZoom);
			PerfProbe.LoadMark("world layer built");

			// The HUD root was hidden earlier, so everything added below stays invisible until the
			// deferred reveal.
			var hud = _hudRoot;
			AppTheme.ApplyTo(hud);

			// Drop any stale authored chrome before the Deck appears.
			hud.GetNodeOrNull<Control>("TopLeft")?.QueueFree();
			// Flares are hidden while the map covers the world layer, and body flares also stop
			// while the vessel is interstellar.
			_bodyFlares = new BodyFlareVisual
			{
				World = _world,
				WorldRoot = _worldRoot,
				LocalPositionForBody = BodyScenePosition,
				EffectiveZoomPxPerMetre = () => _effectiveZoom,
				IsMapVisible = () => WorldLayerHidden,
				IsSuppressed = () => _world.Galaxy.IsInterstellar(_activeVessel.Id),
				ObserverLocalPosition = () => _camera.Position,
				HasRenderedDisc = HasRenderedBodyDisc
			};
			_worldFlares.AddChild(_bodyFlares);
			// Distant vessel markers default to on when there are no settings.
			_vesselFlares = new VesselFlareVisual
			{
				World = _world,
				WorldRoot = _worldRoot,
				LocalPositionForVessel = VesselScenePosition,
				EffectiveZoomPxPerMetre = () => _effectiveZoom,
				IsMapVisible = () => WorldLayerHidden,
				IsEnabled = () => Bootstrap.Instance?.Settings.ShowDistantVesselMarkers ?? true,
				WarpRate = () => _sim.TimeWarp.EffectiveRate,
			};
			_worldFlares.AddChild(_vesselFlares);
			// Navigation settings are saved back through Bootstrap whenever they change.
			_manualNavigation = new GarleZa.UI.Hud.ManualNavigationControls(
				Bootstrap.Instance?.Settings,
				() => Bootstrap.Instance?.SaveSettings());
			// SAS aim requests are blocked while the active automation locks player control.
			_sasAim = new GarleZa.UI.Hud.SasAimControls(
				() => _sim, _manualNavigation, () => ActiveAutomation?.LocksPlayerControl == true);
			_mapView = new MapView
			{
				World = _world,
				SimTimeWarp = () => _sim.TimeWarp,
				ManualNavigation = _manualNavigation.Session,
				PersistentWorldChanged = Autosave,
				SwitchVesselRequested = SwitchToFlightVessel,
				DeleteVesselRequested = ConfirmDeleteFlightVessel,
				SpectateRequested = SpectatePlayer,
				StopSpectatingRequested = StopSpectating,
				WatchCraftRequested = WatchCraft,
				SwitchToArchivedVesselRequested = SwitchToArchivedVessel
			};
			// Starts hidden. Every later visibility change closes and forgets any open vessel tap
			// card.
			_mapView.Visible = false;
			hud.AddChild(_mapView);
			_mapView.VisibilityChanged += () =>
			{
				if (GodotObject.IsInstanceValid(_vesselTapCard))
					_vesselTapCard.Close();
				_vesselTapCard = null;
			};
			_telemetry = new TelemetryPanel
			{
				World = _world,
				DeckStyle = true,
				Deposits = _depositReadout
			};
			_targetPanel = new TargetInfoPanel { World = _world, ManualNavigation = _manualNavigation };
			_gravityAssistPanel = new GravityAssistPanel
			{
				World = _world,
				ManualNavigation = _manualNavigation
			};
			// The target panel stacks above the gravity assist panel, and both fill the stack's
			// width.
			var targetStack = new VBoxContainer
			{
				MouseFilter = Control.MouseFilterEnum.Ignore,
				SizeFlagsHorizontal = Control.SizeFlags.ShrinkEnd,
				SizeFlagsVertical = Control.SizeFlags.ShrinkBegin
			};
			targetStack.AddThemeConstantOverride("separation",
				Mathf.RoundToInt(AppTheme.S(8f)));
			_targetPanel.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
			_targetPanel.SizeFlagsVertical = Control.SizeFlags.ShrinkBegin;
			_gravityAssistPanel.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
			_gravityAssistPanel.SizeFlagsVertical = Control.SizeFlags.ShrinkBegin;
			targetStack.AddChild(_targetPanel);
			targetStack.AddChild(_gravityAssistPanel);
			_heatWarnings = new HeatWarningPanel
			{
				World = _world,
				DeckStyle = AppTheme.IsMobile
			};
			// On mobile, the telemetry and target stack share one strip across the top of the
			// screen. The heat warnings are not placed in this strip.
			if (AppTheme.IsMobile)
			{
				// The instrument strip runs across the top of the screen.
				_mobileInstrumentHost = new MarginContainer
				{
					MouseFilter = Control.MouseFilterEnum.Ignore
				};
				_mobileInstrumentHost.SetAnchorsAndOffsetsPreset(
					Control.LayoutPreset.TopWide);
				_mobileInstrumentColumn = new VBoxContainer
				{
					MouseFilter = Control.MouseFilterEnum.Ignore,
					SizeFlagsHorizontal = Control.SizeFlags.ExpandFill
				};
				_mobileInstrumentColumn.AddThemeConstantOverride("separation",
					Mathf.RoundToInt(AppTheme.S(8f)));
				_mobileInstrumentHost.AddChild(_mobileInstrumentColumn);
				_mobileInstrumentRow = new HBoxContainer
				{
					MouseFilter = Control.MouseFilterEnum.Ignore,
					SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
					SizeFlagsVertical = Control.SizeFlags.ExpandFill,
					Alignment = BoxContainer.AlignmentMode.Begin
				};
				_mobileInstrumentRow.AddThemeConstantOverride("separation",
					Mathf.RoundToInt(AppTheme.S(8f)));
				_mobileInstrumentColumn.AddChild(_mobileInstrumentRow);
				_telemetry.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
				_telemetry.SizeFlagsVertical = Control.SizeFlags.ExpandFill;
				_mobileInstrumentRow.AddChild(_telemetry);
				_targetPanelHost = new MarginContainer
				{
					MouseFilter = Control.MouseFilterEnum.Ignore,
					// Wide enough that the orbit panel's longest line is not clipped.
					CustomMinimumSize = AppTheme.Size(TargetHostMinWidth, 0),
					SizeFlagsHorizontal = Control.SizeFlags.ShrinkEnd,
					SizeFlagsVertical = Control.SizeFlags.ShrinkBegin
				};
				targetStack.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
				_targetPanelHost.AddChild(targetStack);
				_mobileInstrumentRow.AddChild(_targetPanelHost);
				hud.AddChild(_mobileInstrumentHost);
			}
			else
			{
				// The full Deck mounts first; the telemetry stack stays at the screen's top-left.
				BuildFlightDeck(hud);
				_telemetryHost = new MarginContainer
				{
					MouseFilter = Control.MouseFilterEnum.Ignore
				};
				_telemetryHost.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.TopLeft);
				var telemetryStack = new VBoxContainer
				{
					MouseFilter = Control.MouseFilterEnum.Ignore
				};
				telemetryStack.AddThemeConstantOverride("separation",
					Mathf.RoundToInt(AppTheme.S(8f)));
				_telemetry.SizeFlagsHorizontal = Control.SizeFlags.ShrinkBegin;
				_telemetry.SizeFlagsVertical = Control.SizeFlags.ShrinkBegin;
				telemetryStack.AddChild(_telemetry);
				telemetryStack.AddChild(_heatWarnings);
				_telemetryHost.AddChild(telemetryStack);
				hud.AddChild(_telemetryHost);
				ApplyFlightDeckSimple(_flightDeck.Controller.Layout.Simple);
				_targetPanelHost = new MarginContainer
				{
					MouseFilter = Control.MouseFilterEnum.Ignore
				};
				_targetPanelHost.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.TopRight);
				_targetPanelHost.GrowHorizontal = Control.GrowDirection.Begin;
				_targetPanelHost.AddChild(targetStack);
				hud.AddChild(_targetPanelHost);
			}
			// Any authored top-centre node is freed before the warp HUD takes its place.
			hud.GetNodeOrNull<Control>("TopCentre")?.QueueFree();
			// Player warp steps go through StepWarpByPlayer, and step counts go through the
			// session.
			_warpHud = new WarpHud
			{
				TimeWarp = _sim.TimeWarp,
				World = _world,
				// Only while connected: a single-player session keeps its local rate.
				Session = _session.IsNetworked ? _session : null,
				LoadLimitedRate = () => _session.LoadLimitedWarpRate,
				StepRequested = StepWarpByPlayer,
				StepsRequested = delta => _session.StepWarp(delta)
			};
			hud.AddChild(_warpHud);
			// Hidden at start. Flag edits go through their own sync offer rather than the edit
			// one.
			_astronautHud = new AstronautHud
			{
				World = _world,
				Sim = _sim,
				Session = _session,
				SyncFirst = OfferSyncFirst,
				// A permanent edit takes its own gate, not the edit lock.
				FlagSyncFirst = OfferPermanentEditSyncFirst,
				OverlayHost = hud,
				IsMapVisible = () => _mapView.Visible,
				Visible = false
			};
			hud.AddChild(_astronautHud);
			_astronautHud.BuildRequested = ToggleEvaBuild;

			// Word for a craft lost off the map, and the way to find it again.
			_findCraftHud = new FindCraftHud
			{
				IsCraftLost = () => _mapView.Visible && !InterstellarSwitchActive
					&& _mapView.Controller.ActiveCraftLost(),
				FindRequested = () => _mapView.Controller.FindActiveCraft(),
				CraftIcon = () => _mapView.Controller.FindTargetIcon
			};
			hud.AddChild(_findCraftHud);

			BuildFreeCameraReturnKey(hud);
			// Only a networked session is handed over, and the strip sits in the controls' centre
			// actions.
			_controlRequestHud = new ControlRequestHud
			{
				Session = _session.IsNetworked ? _session : null,
				Visible = false
			};
			hud.AddChild(_controlRequestHud);
			_controls = new FlightControls();
			_controls.Controller.ManualNavigation = _manualNavigation;
			_controls.Controller.SasAim = _sasAim;
			hud.AddChild(_controls);
			_controls.Controller.Bind(_sim, _activeVessel);
			_controls.Controller.StageRequested = PressStage;
			_controlRequestHud.PlaceStripIn(_controls.Controller.AddCentreAction);
			_controls.Controller.MapVisible = _mapView.Visible;
			_controls.Controller.ToggleMapRequested += ToggleMapMode;
			_mapView.Controller.IsPointOverHud = IsPointOverInteractiveHud;
			_mapView.Controller.CollectHudObstacles = CollectHudObstacleRects;
			_mapView.Controller.DeleteVesselsRequested = ConfirmDeleteFlightVessels;
			_mapView.Controller.BulkSession = () => _session;
			// A desktop top strip changes where the deck keys are placed further down.
			if (AppTheme.IsDesktop)
				BuildFlightTopStrip(hud);
			_fuelHud = new StageFuelHud { Vessel = _activeVessel };
			_fuelHud.OnTankBarTapped = HandleFuelTankTap;
			_fuelHud.OnBatteryBarTapped = HandleBatteryTap;
			hud.AddChild(_fuelHud);
			_stagingPanel = new StagingPanel
			{
				Vessel = _activeVessel,
				OnStage = PressStage,
				OnFireStage = index =>
				{
					// Firing one stage warns at rails warp, sets the stage index on the simulator
					// input and records a "stage" guidance action.
					WarnStagingAtRailsWarp();
					_sim.Input.ActivateStageIndex = index;
					_guidanceActions.Add("stage");
				},
				OnDrawerToggled = open =>
				{
					_controls.Controller.StagingDrawerOpen = open;
					(_pauseButtonHost as FlightHudRail)?.SetStagingOpen(open);
				}
			};
			hud.AddChild(_stagingPanel);
			_stagingPanel.Controller.TapKeepsSelection =
				point => StagingTapTargetsCraftPart(point);
			_controls.Controller.ToggleStagingRequested += _stagingPanel.Controller.ToggleDrawer;
			// The docking indicator hides during manual navigation's final approach, and its
			// screen points come from the active vessel plus an offset.
			_dockingIndicator = new DockingIndicator
			{
				World = _world,
				Camera = _camera,
				IsMapVisible = () => _mapView.Visible,
				EffectiveZoomPxPerMetre = () => _effectiveZoom,
				ScreenOfOffset = offset => SceneToScreen(
					VesselScenePositionD(_world.ActiveVessel) + offset),
				ShouldSuppress = () => _manualNavigation.ShowsFor(_world)
					&& _manualNavigation.Session.FinalApproach
			};
			hud.AddChild(_dockingIndicator);
			BuildTouchDeck(hud);
			// Deferred, because _pauseButtonHost only becomes a rail further down in this method.
			// The guards skip the mobile HUD when the HUD has left the tree or a needed part is
			// missing.
			if (AppTheme.IsMobile && _touchDeck is not null)
				Callable.From(() =>
				{
					if (!GodotObject.IsInstanceValid(hud) || !hud.IsInsideTree()
						|| _pauseButtonHost is not FlightHudRail railHost
						|| _mobileInstrumentColumn is null || _headingCompass is null)
						return;
					var mobile = new MobileFlightHud { Name = "MobileFlightHud" };
					mobile.Configure(this, _telemetry, _mobileInstrumentColumn,
						_headingCompass, _warpHud, _pauseButton, railHost,
						_touchDeck.Controller, _fuelHud, _heatPlate);
					hud.AddChild(mobile);
				}).CallDeferred();
			// The warp HUD and the overlays below post to one shared alert stack.
			_alertStack = new AlertStack();
			_warpHud.Alerts = _alertStack;
			hud.AddChild(_alertStack);
			_toaster = new SimEventsToast
			{
				World = _world,
				Stack = _alertStack,
				LineShown = RecordDeckEvent
			};
			hud.AddChild(_toaster);
			// Announced after the toaster exists.
			if (_pendingLoadNotice is not null)
			{
				_toaster.Show(_pendingLoadNotice);
				_pendingLoadNotice = null;
			}
			BuildFlightGuidance(hud);
			BuildProgramGoal(hud);
			// Sponsored flights collect payment, training returns to the lesson, and a flight with
			// no save name returns to the main menu; anything else continues the program. "Keep
			// flying" autosaves only outside training and sponsored flights.
			_missionCard = new MissionResultCard
			{
				World = _world,
				ContinueLabel = _sponsoredSession != null ? Loc.T("COLLECT PAYMENT") : _trainingSession != null ? Loc.T("TRAINING") :
					string.IsNullOrWhiteSpace(_saveName) ? Loc.T("MAIN MENU") : Loc.T("CONTINUE PROGRAM"),
				OnContinue = _sponsoredSession != null ? ReturnFromSponsoredFlight :
					_trainingSession != null ? ReturnToTraining :
					string.IsNullOrWhiteSpace(_saveName) ? ReturnFromDemo : ReturnToCareerHub,
				OnKeepFlying = _trainingSession == null && _sponsoredSession == null ? Autosave : null
			};
			hud.AddChild(_missionCard);
			// A visible result card hides the guidance overlay.
			if (_missionCard.Visible && _guidanceOverlay is not null)
				_guidanceOverlay.Visible = false;
			_scriptStatusPanel = new ScriptStatusPanel
			{
				World = _world,
				Simulator = _sim,
				NoticeSink = (text, tint) => _toaster.Show(text, tint)
			};
			hud.AddChild(_scriptStatusPanel);
			WireFlightDeckAutomation();
			if (_trainingSession == null && ActiveAutomation is not null && _guidanceOverlay is not null)
				_guidanceOverlay.Visible = false;
			// Toasts queued before the toaster existed are shown in a warm tint, then cleared.
			foreach (var toast in _pendingToasts)
				_toaster.Show(toast, (UiColor)new Color(0.95f, 0.55f, 0.45f, 1f));
			_pendingToasts.Clear();
			// Pause closes the goals overlay, completes any "pause" guidance step and toggles the
			// pause menu.
			var pause = NewTopKey(LucideIcons.Pause, Loc.T("Pause menu"), "pause_toggle");
			_pauseButton = pause;
			TouchTapHandler.Attach(pause, () =>
			{
				UiAudio.Instance?.PlayClick();
				if (_goalsOverlay.Visible)
					_goalsOverlay.SetVisible(false);
				_guidanceOverlay?.CompleteCurrentForAction("pause");
				_pauseOverlay.Controller.Toggle();
			});
			pause.SizeFlagsHorizontal = Control.SizeFlags.ShrinkEnd;
			pause.SizeFlagsVertical = Control.SizeFlags.ShrinkBegin;
			// Chat shows only in networked sessions. Its tooltip is rebuilt when the pointer
			// enters it.
			var chat = NewTopKey(LucideIcons.MessageSquare, Loc.T("Chat"));
			_chatButton = chat;
			chat.TooltipText = ChatTooltip();
			chat.MouseEntered += () => chat.TooltipText = ChatTooltip();
			chat.SizeFlagsHorizontal = Control.SizeFlags.ShrinkEnd;
			chat.SizeFlagsVertical = Control.SizeFlags.ShrinkBegin;
			_chatBadge = ChatOverlay.NewUnreadBadge(deckHost: true);
			chat.AddChild(_chatBadge);
			chat.Visible = _session.IsNetworked;
			// Deck-hosted: the transcript opens above the corner feed.
			_chatOverlay = new ChatOverlay
			{
				Session = _session,
				Deck = true,
				UnreadChanged = count => ChatOverlay.ShowUnread(_chatBadge, count)
			};
			hud.AddChild(_chatOverlay);
			WireDeckChat();
			_chatOverlay.AttachAboveFeed(NewNetworkStatsPanel());
			// Every wounded / destroyed hull reads from one place, and the shot that did it shows from
			// both ends — see StrikeOverlay.
			hud.AddChild(new StrikeOverlay
			{
				Session = _session,
				ScreenOfVessel = id => _world.ById(id) is { } vessel
					? SceneToScreen(VesselScenePositionD(vessel))
					: null,
				ScreenOfPoint = (bodyId, position) => _world.SolarSystem.TryById(bodyId) is { } body
					? SceneToScreen(ReferenceFrame.Position(position, body, _sceneFrameBody,
						_world.EvalTime, _world.BodyMotion))
					: null
			});
			TouchTapHandler.Attach(chat, () =>
			{
				UiAudio.Instance?.PlayClick();
				_chatOverlay?.Toggle();
			});
			// The connection key has no icon, holds the indicator and shows only when the session
			// has a client.
			var connection = NewTopKey("", Loc.T("Your connection to the server"));
			// Wider than the icon buttons.
			connection.DesktopWidthFactor = 2.7f;
			_connectionButton = connection;
			connection.SizeFlagsHorizontal = Control.SizeFlags.ShrinkEnd;
			connection.SizeFlagsVertical = Control.SizeFlags.ShrinkBegin;
			_connectionIndicator = new ConnectionIndicator();
			connection.AddChild(_connectionIndicator);
			connection.Visible = _session.Client != null;
			TouchTapHandler.Attach(connection, () =>
			{
				UiAudio.Instance?.PlayClick();
				OpenConnectionCard();
			});

			// The map keys below start hidden.
			var mapFilters = NewTopKey(LucideIcons.Layers2, Loc.T("Map layers"));
			_mapFilterButton = mapFilters;
			TouchTapHandler.Attach(mapFilters, ToggleMapFilterMenu);
			mapFilters.SizeFlagsHorizontal = Control.SizeFlags.ShrinkEnd;
			mapFilters.SizeFlagsVertical = Control.SizeFlags.ShrinkBegin;
			mapFilters.Visible = false;
			var mapGravity = NewTopKey(LucideIcons.SlidersHorizontal,
				Loc.T("Gravity"));
			_mapGravityButton = mapGravity;
			TouchTapHandler.Attach(mapGravity, ToggleMapGravityMenu);
			mapGravity.SizeFlagsHorizontal = Control.SizeFlags.ShrinkEnd;
			mapGravity.SizeFlagsVertical = Control.SizeFlags.ShrinkBegin;
			mapGravity.Visible = false;
			var mapStarIndex = NewTopKey(LucideIcons.Search, "");
			_mapStarIndexButton = mapStarIndex;
			mapStarIndex.TooltipText = Loc.T("Star index");
			TouchTapHandler.Attach(mapStarIndex, OpenStarIndex);
			mapStarIndex.SizeFlagsHorizontal = Control.SizeFlags.ShrinkEnd;
			mapStarIndex.SizeFlagsVertical = Control.SizeFlags.ShrinkBegin;
			mapStarIndex.Visible = false;
			var mapStationManager = NewTopKey(LucideIcons.Satellite, "");
			_stationButton = mapStationManager;
			mapStationManager.TooltipText = Loc.T("Space Station Manager");
			TouchTapHandler.Attach(mapStationManager, ToggleStationManager);
			mapStationManager.SizeFlagsHorizontal = Control.SizeFlags.ShrinkEnd;
			mapStationManager.SizeFlagsVertical = Control.SizeFlags.ShrinkBegin;
			mapStationManager.Visible = false;
			var mapCancel = NewTopKey(LucideIcons.X, Loc.T("Clear target"));
			_navCancelButton = mapCancel;
			TouchTapHandler.Attach(mapCancel, () =>
			{
				UiAudio.Instance?.PlayClick();
				ClearNavTarget();
			});
			mapCancel.SizeFlagsHorizontal = Control.SizeFlags.ShrinkEnd;
			mapCancel.SizeFlagsVertical = Control.SizeFlags.ShrinkBegin;
			mapCancel.Visible = false;
			var maneuverInfo = NewTopKey(LucideIcons.Info,
				Loc.T("What to do next"));
			_maneuverInfoButton = maneuverInfo;
			TouchTapHandler.Attach(maneuverInfo, () =>
			{
				UiAudio.Instance?.PlayClick();
				OpenManeuverHelp(hud);
			});
			maneuverInfo.SizeFlagsHorizontal = Control.SizeFlags.ShrinkEnd;
			maneuverInfo.SizeFlagsVertical = Control.SizeFlags.ShrinkBegin;
			maneuverInfo.Visible = false;
			var manualNav = NewTopKey(LucideIcons.Orbit,
				Loc.T("Manual navigation"));
			_manualNavButton = manualNav;
			TouchTapHandler.Attach(manualNav, () =>
			{
				UiAudio.Instance?.PlayClick();
				_manualNavigation.Toggle();
			});
			manualNav.SizeFlagsHorizontal = Control.SizeFlags.ShrinkEnd;
			manualNav.SizeFlagsVertical = Control.SizeFlags.ShrinkBegin;
			manualNav.Visible = false;
			var missionKey = NewTopKey(LucideIcons.Flag, Loc.T("Career objectives"));
			_missionsButton = missionKey;
			TouchTapHandler.Attach(missionKey, () =>
			{
				UiAudio.Instance?.PlayClick();
				ToggleMissions();
			});
			missionKey.SizeFlagsHorizontal = Control.SizeFlags.ShrinkEnd;
			missionKey.SizeFlagsVertical = Control.SizeFlags.ShrinkBegin;
			// With no world, navigation velocity falls back to the vessel's raw state velocity.
			// The maneuver direction is null until a simulator exists.
			var compass = new AttitudeDial
			{
				VesselGetter = () => _world?.ActiveVessel,
				NavigationVelocityGetter = v => _world?.NavigationVelocity(v) ?? v.State.Velocity,
				ManeuverDirectionGetter = () => _sim is null ? null
					: _sasAim.ManeuverDirection(_sim.State),
				NodeDirectionGetter = () =>
					GarleZa.UI.Hud.SasAimControls.NodeDirection(_world?.ActiveVessel),
				TooltipText = Loc.T("SAS hold modes")
			};
			compass.Clicked = () => ToggleTouchSasModeMenu(compass);
			SasDialInput.Bind(compass, () => _sim, () => _world?.ActiveVessel,
				// Input is refused while automation or a watch link holds the controls.
				() => ActiveAutomation?.LocksPlayerControl == true || _controls.Controller.LinkLocked,
				_sasAim.Request);
			// The dial is 84 units square on mobile and 48 elsewhere, scaled by the theme.
			compass.CustomMinimumSize =
				AppTheme.Size(AppTheme.IsMobile ? 84 : 48,
					AppTheme.IsMobile ? 84 : 48);
			// Mobile: the attitude dial sits in the instrument column, not the right rail.
			compass.SizeFlagsHorizontal = AppTheme.IsMobile
				? Control.SizeFlags.ShrinkBegin
				: Control.SizeFlags.ShrinkEnd;
			compass.SizeFlagsVertical = Control.SizeFlags.ShrinkBegin;
			_headingCompass = compass;
			var scriptKey = NewTopKey(LucideIcons.ClipboardPaste, Loc.T("Flight program"));
			_scriptStatusButton = scriptKey;
			TouchTapHandler.Attach(scriptKey, () =>
			{
				UiAudio.Instance?.PlayClick();
				if (FlightDeckHostsAutomation)
					_flightDeck.Controller.ShowWindow("automation");
				else
					_scriptStatusPanel?.ShowFull();
				UpdateScriptStatusButton();
			});
			scriptKey.SizeFlagsHorizontal = Control.SizeFlags.ShrinkEnd;
			scriptKey.SizeFlagsVertical = Control.SizeFlags.ShrinkBegin;
			// The keys appear in the order they are added.
			var deckKeys = new BoxContainer
			{
				Vertical = true,
				SizeFlagsHorizontal = Control.SizeFlags.ShrinkEnd
			};
			deckKeys.AddThemeConstantOverride("separation",
				Mathf.RoundToInt(AppTheme.S(8f)));
			deckKeys.AddChild(pause);
			deckKeys.AddChild(chat);
			deckKeys.AddChild(connection);
			deckKeys.AddChild(mapFilters);
			deckKeys.AddChild(mapGravity);
			deckKeys.AddChild(mapStarIndex);
			deckKeys.AddChild(mapStationManager);
			deckKeys.AddChild(maneuverInfo);
			deckKeys.AddChild(manualNav);
			deckKeys.AddChild(mapCancel);
			deckKeys.AddChild(missionKey);
			// Mobile parks the dial in the instrument column, so the right deck stays a clean rail.
			if (AppTheme.IsMobile)
			{
				_telemetry.AttachCompass(compass);
				AttachTouchHeatPanel();
			}
			else
				deckKeys.AddChild(compass);
			deckKeys.AddChild(scriptKey);
			// The map view gets the same hidden-category set. Any change is saved to settings and
			// redraws the map.
			_mapFilterMenu = new MapBodyFilterMenu
			{
				IncludePlayers = _session.IsNetworked,
				HiddenCategories = Bootstrap.Instance?.Settings.MapHiddenBodyCategories
					?? new HashSet<string>(),
				Changed = () =>
				{
					Bootstrap.Instance?.SaveSettings();
					_mapView.QueueRedraw();
				}
			};
			_mapView.Controller.HiddenBodyCategories = _mapFilterMenu.HiddenCategories;
			hud.AddChild(_mapFilterMenu);
			_mapGravityMenu = new MapGravityMenu { World = _world };
			hud.AddChild(_mapGravityMenu);
			// Station commands go to the simulator input, and nothing happens while no simulator
			// exists.
			_stationManagerPanel = new StationManagerPanel
			{
				VesselGetter = () => _world?.ActiveVessel,
				CommandRequested = c =>
				{
					if (_sim is not null) _sim.Input.StationCommand = c;
				}
			};
			hud.AddChild(_stationManagerPanel);
			// Mission key shows for sponsored and training flights, or when the world offers the
			// program surface.
			missionKey.Visible = _sponsoredSession != null || _trainingSession != null
				|| (_world is not null && ProgramAccess.HasSurface(_world));
			scriptKey.Visible = false;
			// The scene must contain RightRail. On mobile it hosts the keys and is moved just
			// above the map view. On desktop the keys run along the top strip, or else sit in a
			// top-right margin.
			var keyRail = hud.GetNode<FlightHudRail>("RightRail");
			if (AppTheme.IsMobile)
			{
				hud.MoveChild(keyRail, _mapView.GetIndex() + 1);
				keyRail.Configure(deckKeys, pause, _controls, _stagingPanel);
				_pauseButtonHost = keyRail;
			}
			else if (_topStrip is not null)
			{
				deckKeys.Vertical = false;
				AddTopStripViewKeys(deckKeys, pause);
				_topStrip.Right.AddChild(deckKeys);
			}
			else
			{
				_pauseButtonHost = new MarginContainer();
				_pauseButtonHost.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.TopRight);
				_pauseButtonHost.GrowHorizontal = Control.GrowDirection.Begin;
				_pauseButtonHost.MouseFilter = Control.MouseFilterEnum.Ignore;
				_pauseButtonHost.AddChild(deckKeys);
				hud.AddChild(_pauseButtonHost);
			}
			RefreshResponsiveLayout();
			var lost = new SignalLostOverlay { World = _world, Stack = _alertStack };
			hud.AddChild(lost);
			_blackoutOverlay = new BlackoutOverlay { ActiveVessel = _activeVessel,
				Toasts = _alertStack };
			hud.AddChild(_blackoutOverlay);
			// The mission comes from the sponsor, then training, then the stock catalog entry for
			// the accepted id. For example, an isolated guided-build mission shows revert to build
			// and always allows it, but hides loading saves.
			var missionName = _world.Progression.AcceptedMissionId;
			var acceptedMission = missionName is null
				? null : CareerCatalog.Stock.Missions.TryById(missionName);
			var assignedMission = _sponsoredSession?.Mission ?? _trainingSession?.Mission
				?? acceptedMission;
			var isolatedMissionContext = assignedMission?.WorldMode == MissionWorldMode.Isolated;
			var isolatedGuidedMission = assignedMission?.StartKind == MissionStartKind.GuidedBuild
				&& assignedMission.WorldMode == MissionWorldMode.Isolated;
			_failureMenu = new FailureMenu
			{
				World = _world,
				SharedWorld = _session.IsNetworked,
				MenuOpen = () => _pauseMenuVisible,
				OnNewRocket = OpenBuilderFromFlight,
				NewRocketLabel = _builderTestFlight is not null ? Loc.T("Return to builder")
					: Loc.T("Build a new rocket"),
				PlayClock = () => RewindPlayClock,
				CanRevertNearPlayTime = CanRevertNearPlayTime,
				OnRewindToPlayTime = target => RewindToPlayTime(target),
				CanRevertToLaunch = CanRevertToLaunch,
				OnRevertToLaunch = () => RevertToLaunch(),
				ShowRevertToBuild = !isolatedMissionContext || isolatedGuidedMission,
				ShowLoadSave = _builderTestFlight is null && !isolatedMissionContext,
				CanRevertToBuild = () => isolatedGuidedMission || (!isolatedMissionContext
					&& _launchSnapshot is not null && (_world.Progression.Program is null
						|| _beforeLaunchSave != null)),
				OnRevertToBuild = () =>
				{
					// A builder test flight returns to the builder, and training restarts the
					// lesson. Otherwise program worlds revert through the program, and other
					// worlds revert to launch before opening the builder with the damage report.
					if (_builderTestFlight is not null)
					{
						ReturnFromBuilderTestFlight();
						return;
					}
					// Training restarts the lesson instead of opening the builder.
					if (_trainingSession is not null)
					{
						RestartTrainingLesson();
						return;
					}
					var damage = LaunchDamageReportFor(craftLost: true);
					if (_world.Progression.Program is not null)
						RevertProgramToBuilder(damage);
					else
					{
						RevertToLaunch();
						OpenBuilderFromFlight(null, launchReport: damage);
					}
				},
				FirstFailure = () => LaunchDamageReportFor(craftLost: true)?.PanelText,
				CanOpenSaves = () => _saveName is not null && _launchBlueprint is not null,
				OnLoadSave = () => OpenManualSaves(),
				// The player's craft is gone: drop straight to real time.
				OnActiveVesselLost = () =>
				{
					// The player's craft is gone: warp drops to real time and the engine's time
					// scale is reset to 1.
					_sim.TimeWarp.DropToRealTime();
					Godot.Engine.TimeScale = 1.0;
				},
				OnFailureEpisodeChanged = suspended => _blackoutOverlay.Suppressed = suspended,
				ResolveTopPx = () => _topStrip is null ? null
					: TopStripBottomPx(),
				Toasts = _alertStack,
				// Keep the card under an open page-sheet handle.
				ResolveSheetCoverTopPx = () =>
				{
					var deck = _touchDeck;
					// With the touch deck handle undocked, the card stops at the handle's top
					// edge. Otherwise there is no limit.
					return deck is { Controller.HandleDocked: false }
						? deck.Controller.HandleRect.Position.Y
						: null;
				}
			};
			hud.AddChild(_failureMenu);
			var cullAlert = new RailsHazardAlertOverlay
			{
				World = _world,
				Stack = _alertStack,
				SwitchRequested = SwitchToFlightVesselFromHazard,
				PersistentWorldChanged = Autosave
			};
			hud.AddChild(cullAlert);
			hud.AddChild(new RcsFuelAlertOverlay { World = _world, Stack = _alertStack });
			hud.AddChild(new AnchorAlertOverlay { World = _world, Stack = _alertStack,
				Retract = RetractAnchor });
			if (_session.IsNetworked)
				AddPresenceOverlay(hud);
			// The orbit arrow hides while the surface velocity indicator is active or an EVA
			// workspace is open.
			var surfaceVelocity = new SurfaceVelocityIndicator
			{
				World = _world,
				Camera = _camera,
				WorldRoot = _worldRoot,
				WorldOriginGetter = () => _worldOrigin,
				IsMapVisible = () => _mapView.Visible,
				StartBodyIdGetter = () => _startBodyId
			};
			hud.AddChild(surfaceVelocity);
			var orbit = new VelocityIndicator
			{
				World = _world,
				Camera = _camera,
				IsMapVisible = () => _mapView.Visible,
				ShouldSuppress = () => surfaceVelocity.IsActiveNow || _evaWorkspace is not null,
				CollectHudObstacles = CollectHudObstacleRects
			};
			hud.AddChild(orbit);
			// Two more arrows come from manual navigation: the magenta burn arrow and the approach
			// arrow with its own colour.
			var targetVelocity = new VelocityIndicator
			{
				World = _world,
				Camera = _camera,
				IsMapVisible = () => _mapView.Visible,
				CollectHudObstacles = CollectHudObstacleRects,
				DirectionGetter = _manualNavigation.BurnArrow,
				LabelGetter = () => _manualNavigation.BurnLabel,
				ArrowColor = Colors.Magenta
			};
			hud.AddChild(targetVelocity);
			var approachVelocity = new VelocityIndicator
			{
				World = _world,
				Camera = _camera,
				IsMapVisible = () => _mapView.Visible,
				CollectHudObstacles = CollectHudObstacleRects,
				DirectionGetter = _manualNavigation.ApproachArrow,
				LabelGetter = () => _manualNavigation.ApproachLabel,
				ColorGetter = () => _manualNavigation.ApproachColor
			};
			hud.AddChild(approachVelocity);
			_fuelTransferOverlay = new FuelTransferOverlay
			{
				World = _world,
				Camera = _camera,
				IsMapVisible = () => _mapView.Visible,
				EffectiveZoomPxPerMetre = () => _effectiveZoom,
				ActiveVesselNode = () =>
				{
					var id = _activeVessel?.Id;
					return id is not null && _railsSprites.TryGetValue(id, out var sprite)
						? sprite : null;
				}
			};
			hud.AddChild(_fuelTransferOverlay);
			// Moved to index 0, so it draws beneath every other HUD child.
			hud.MoveChild(_fuelTransferOverlay, 0);
			// The pause overlay comes from the scene, not from code. Its callbacks read fields
			// live, so later changes to the session or save name are reflected.
			_pauseOverlay = _host.GetNode<PauseOverlay>("HUDLayer/PauseOverlay");
			_pauseOverlay.Controller.World = _world;
			_pauseOverlay.Controller.IsBuilderTestFlight = _builderTestFlight is not null;
			_pauseOverlay.Controller.OnReturnToBuilderTest = ReturnFromBuilderTestFlight;
			_pauseOverlay.Controller.CanRewind = CanRewind;
			_pauseOverlay.Controller.CanOpenBuilder = () => _builderTestFlight is null
				&& (_trainingSession?.Lesson.OffersNewRocket == true || !isolatedMissionContext);
			_pauseOverlay.Controller.RelaunchElsewhere = RelaunchElsewhere;
			_pauseOverlay.Controller.MayRebuildOrRelaunch = craft => _session.MayRebuildOrRelaunch(craft);
			_pauseOverlay.Controller.RelaunchRefusal = RelaunchRefusal;
			_pauseOverlay.Controller.CanUseManualSaves = () =>
				_builderTestFlight is null && !isolatedMissionContext;
			// Revert to launch needs a local program world and a launch snapshot. Revert to build
			// needs a local program world and a before-launch save.
			_pauseOverlay.Controller.CanRevertToLaunch = () =>
				!_session.IsNetworked && _world.Progression.Program is not null
				&& _launchSnapshot is not null;
			_pauseOverlay.Controller.CanRevertToBuild = () =>
				!_session.IsNetworked && _world.Progression.Program is not null
				&& _beforeLaunchSave != null;
			_pauseOverlay.Controller.OnRevertToLaunch = () =>
			{
				_pauseOverlay.Controller.SetPaused(false);
				RevertToLaunch();
			};
			_pauseOverlay.Controller.OnRevertToBuild = () => RevertProgramToBuilder();
			_pauseOverlay.Controller.IsIsolatedMission = isolatedMissionContext;
			// A non-isolated flight with no save name counts as a demo session.
			_pauseOverlay.Controller.IsDemoSession = !isolatedMissionContext
				&& string.IsNullOrWhiteSpace(_saveName);
			_pauseOverlay.Controller.SaveName = () => _saveName;
			_pauseOverlay.Controller.OnReturnToProgram = () => ReturnToCareerHub();
			_pauseOverlay.Controller.OnRecover = RecoverFromFlight;
			_pauseOverlay.Controller.LaunchBodyId = () => CurrentLaunchSite().BodyId;
			_pauseOverlay.Controller.OnPausedChanged = OnPauseMenuVisibilityChanged;
			_pauseOverlay.Controller.OnDebrisRemoved = RemoveClearedVesselVisual;
			_pauseOverlay.Controller.OnRewind = seconds =>
			{
				// Close the menu only when the rewind actually happened.
				if (Rewind(seconds))
					_pauseOverlay.Controller.SetPaused(false);
			};
			// The program button appears only where the flight can open the program hub.
			_goalsOverlay = new FlightGoalsOverlay
			{
				World = _world,
				OnOpenProgram = _sponsoredSession != null || _trainingSession != null || ProgramAccess.CanOpen(
					_world, _session.IsNetworked, _saveName)
					? () => ReturnToCareerHub() : null,
				OnVisibilityChanged = _ => RefreshGameUiVisibility(),
				OnContractsChanged = ProgramContractTrackingChanged,
				OnTrackContract = TrackProgramContract
			};
			_hudLayer.AddChild(_goalsOverlay);
			AttachProgramFlightUpdates();
			PerfProbe.LoadMark("hud built");
			// The last steps sync the sprites, switch off UI focus for the tree and start the
			// autosave clock at the current real time in seconds.
			SyncRailsSprites(false);
			UiFocus.DisableForTree(_host);
			_session.LastAutosaveRealTime = Godot.Time.GetTicksMsec() / 1000.0;

			// Perf tooling, only under the debug launch flag.
			if (PerfProbe.Enabled)
				_sim.Profiler = PerfProbe.CoreProfiler;
			DiagnosticsCollector.World = _world;
			DiagnosticsCollector.Simulator = _sim;
			// Lag snapshots save under the current name, or "lag_snapshot" when there is none.
			LagSnapshotService.Hooks = new LagSnapshotHooks
			{
				BuildSave = () => _session?.BuildSave(_saveName ?? "lag_snapshot", true),
				Context = StallContext,
				Notice = text => _toaster?.Show(text, AppTheme.TextOnArtwork),
				Session = _session
			};
			if (PerfProbe.StartAtMaxWarp)
			{
				while (_sim.TimeWarp.CanStepUp) _sim.TimeWarp.StepUp();
				GD.Print("PERF max warp: index=", _sim.TimeWarp.CommandedIndex, " rate=", _sim.TimeWarp.CommandedRate);
			}
			else if (PerfProbe.WarpRate > 0d)
			{
				// Steps up only while the next level stays within the rate. For example, with
				// levels 1, 5, 10 and 50 and a rate of 20, it stops at 10.
				while (_sim.TimeWarp.CanStepUp
					&& _sim.TimeWarp.Levels[_sim.TimeWarp.CommandedIndex + 1] <= PerfProbe.WarpRate)
					_sim.TimeWarp.StepUp();
				GD.Print("PERF warp-rate: index=", _sim.TimeWarp.CommandedIndex, " rate=", _sim.TimeWarp.CommandedRate);
			}
			// Perf tooling can open in map mode with a given zoom and focus, or else set the
			// flight zoom.
			if (PerfProbe.StartInMapMode && !_mapView.Visible)
			{
				ToggleMapMode();
				if (PerfProbe.MapZoom > 0d)
					_mapView.Controller.DevSetMetresPerPixel(1d / PerfProbe.MapZoom);
				if (PerfProbe.MapFocusBody is { } focusId)
					_mapView.Controller.DevFocusBodyRadius(focusId,
						PerfProbe.MapFocusRadiusPx, PerfProbe.MapFocusLimb);
			}
			else if (PerfProbe.FlightZoom > 0d)
				DevSetEffectiveZoom(PerfProbe.FlightZoom);
			// Pinning applies only to unsaved, non-training, non-sponsored flights.
			if (double.IsFinite(PerfProbe.PinAltitude)
				&& _saveName == null && _trainingSession == null && _sponsoredSession == null)
				DevPinVessel(PerfProbe.PinAltitude);
			// Stars snap into place rather than easing in on this first sky update.
			UpdateSky(snapStars: true);
			PerfProbe.LoadMark("flight ready end");
			// Background mount of every parameterised shader — see ShaderWarmup.
			ShaderWarmup.Run(_host);
			PerfProbe.LoadMark("shader warmup queued");
			PerfProbe.LoadMarkNextRender();
			// A builder star teleport runs on the next idle frame, only for a plain launch request
			// that is not a demo, a new program, isolated or sponsored.
			if (requestedLaunch && starTeleportRequest is { } starTeleport
				&& demoWorld is null && !isNewProgramLaunch && !sessionIsolated
				&& sponsoredSession == null)
				Callable.From(() => ApplyBuilderStarTeleport(starTeleport)).CallDeferred();
			// The HUD, hidden since startup, is revealed on a deferred call after setup.
			Callable.From(RevealHudAfterStartup).CallDeferred();
			WarmStarIndex();
		}
	}
}
