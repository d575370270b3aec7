using System;
using Godot;
using GarleZa.Core.Sim;
using GarleZa.Engine;
using GarleZa.Net;

namespace GarleZa.UI
{
	internal sealed partial class PauseOverlayController
	{
		// The icon-grid Tools page: flight, world, utilities, and the debug toggles, grouped.
		void BuildToolsContent()
		{
			VBoxContainer menu = _menuColumn;
			AddPageHeading(Loc.T("TOOLS"), Loc.T("Flight utilities, world upkeep and debug views."));
			GameSession session = Bootstrap.Session;
			// Rows that act on the active vessel are offered in the live world only.
			Vessel vessel = World != null && World.HasActiveVessel ? World.ActiveVessel : null;
			GridContainer flight = ActionGrid(PageGroup(Loc.T("THIS FLIGHT")), 2);
			AddActionRow(flight, LucideIcons.ScrollText, Loc.T("Flight log"), OpenFlightLog);
			// Not offered for debris.
			if (vessel != null && vessel.Kind != VesselKind.Debris)
				AddActionRow(flight, LucideIcons.Crosshair, Loc.T("Calibrate SAS"), OpenSasCalibration)
					.TooltipText = Loc.T("Show your craft upright and turn its SAS arrow, with time held still.");
			// Mirroring is not offered in an assignment, and needs a vessel with a blueprint.
			if (World != null && !World.Progression.IsAssignment)
			{
				_mirrorVessel = AddActionRow(flight, LucideIcons.FlipHorizontal,
					MirrorVesselLabel, MirrorCurrentVessel);
				// Without a blueprint the row stays visible but disabled.
				SetRowEnabled(_mirrorVessel, vessel?.Blueprint != null);
			}
			// The world group shows offline, and for a guest, who clears only the wreckage of
			// their own craft.
			bool guest = session is { IsClient: true, IsAdmin: false };
			// Shown offline and to guests only; a networked host or admin does not see this group.
			if (World != null && !World.Progression.IsAssignment
				&& (session == null || !session.IsNetworked || guest))
			{
				GridContainer world = ActionGrid(PageGroup(Loc.T("WORLD")), 2);
				_clearDebris = AddActionRow(world, LucideIcons.Trash,
					guest ? Loc.T("Clear my debris") : ClearDebrisLabel, ClearDebris);
				_clearDebris.TooltipText = guest ? Loc.T("Removes wreckage from your own craft, for everyone.") : Loc.T("Removes wreckage and abandoned stages.");
				// Already in progress: label and lock it so it cannot be started a second time.
				if (World.ClearDebrisInProgress)
				{
					// A clear still running from before this rebuild keeps its progress label and
					// stays locked.
					SetButtonLabel(_clearDebris, ClearDebrisProgressLabel(World.ClearDebrisPlannedCount));
					SetRowEnabled(_clearDebris, false);
					_clearDebrisUiRunning = true;
				}
				// A guest cannot restore terrain.
				if (!guest)
					_restoreTerrain = AddActionRow(world, LucideIcons.Mountain,
						RestoreTerrainLabel, ConfirmRestoreAllTerrain, destructive: true);
				// The communication network is a whole-world switch, offered only when not networked.
				if ((session == null || !session.IsNetworked) && CommNetwork.CanSwitch(World))
				{
					// Turning the network off acts at once; turning it on goes through a
					// confirmation first.
					bool on = CommNetwork.Enabled(World);
					AddActionRow(world, LucideIcons.Satellite,
						on ? Loc.T("Turn off the communication network") : Loc.T("Turn on the communication network"),
						on ? () => SetCommNetwork(on: false) : ConfirmCommNetwork)
						.TooltipText = on
							? Loc.T("Every craft takes commands again, whatever it can see.")
							: Loc.T("Uncrewed craft take commands only with a dish and a line of sight to crew or a ground station.");
				}
			}
			GridContainer util = ActionGrid(PageGroup(Loc.T("UTILITIES")), 2);
			AddActionRow(util, LucideIcons.EyeOff, Loc.T("Screenshot mode"), OpenScreenshotModeInfo);
			AddFreeCameraRow(util);
			AddActionRow(util, LucideIcons.Bug, Loc.T("Diagnostics"), OpenDiagnostics);
			if (session is { IsNetworked: true })
				AddActionRow(util, LucideIcons.TriangleAlert, Loc.T("Report a problem"), OpenBugReport);
			// The debug toggles read and write the world, so they need one.
			if (World == null)
				return;
			UiDisclosure debug = UiKit.Disclosure(Loc.T("DEBUG VISUALS"), _showDebug);
			debug.ExpandedChanged += expanded => _showDebug = expanded;
			UpdateDebugStatus(debug);
			menu.AddChild(debug);
			GridContainer toggles = new() { Columns = ToggleGridColumns, SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
			toggles.AddThemeConstantOverride("h_separation", Mathf.RoundToInt(AppTheme.S(8.0f)));
			debug.Body.AddChild(toggles);
			AddToggle(toggles, Loc.T("Force weights"), World.DebugWeights, on =>
			{
				World.DebugWeights = on;
				UpdateDebugStatus(debug);
			});
			AddToggle(toggles, Loc.T("Part colliders"), World.DebugColliders, on =>
			{
				World.DebugColliders = on;
				UpdateDebugStatus(debug);
			});
			AddToggle(toggles, Loc.T("Windward faces"), World.DebugWindward, on =>
			{
				World.DebugWindward = on;
				UpdateDebugStatus(debug);
			});
		}

		// The collapsed disclosure's one-glance read: how many of the three markers are live, in
		// the warning colour when any are.
		void UpdateDebugStatus(UiDisclosure disclosure)
		{
			if (World == null)
				return;
			// Counts the three markers, 0 to 3.
			int on = (World.DebugWeights ? 1 : 0) + (World.DebugColliders ? 1 : 0) + (World.DebugWindward ? 1 : 0);
			disclosure.SetStatus(on == 0 ? Loc.T("OFF") : Loc.F("{0} ACTIVE", on),
				on == 0 ? AppTheme.TextSecondary : AppTheme.Warning);
		}

		// One-shot flip: left-right mirror the controlled vessel now, through the flight controller.
		void MirrorCurrentVessel()
		{
			if (World == null)
				return;
			FlightScene scene = FindFlightScene();
			// Fails with no flight scene or when the controller refuses, and the row then says so.
			if (scene == null || !scene.Controller.MirrorActiveVessel(true))
			{
				if (_mirrorVessel != null && GodotObject.IsInstanceValid(_mirrorVessel))
					SetButtonLabel(_mirrorVessel, Loc.T("Cannot mirror vessel"));
				return;
			}
			// Success restores the normal label after an earlier failure changed it.
			if (_mirrorVessel != null && GodotObject.IsInstanceValid(_mirrorVessel))
				SetButtonLabel(_mirrorVessel, MirrorVesselLabel);
		}

		// Confirms before hiding the UI, so the explanation reads as a deliberate step rather than
		// an accidental switch.
		void OpenScreenshotModeInfo()
		{
			// Only one explanation modal at a time; a click while it is open does nothing.
			if (_screenshotInfo != null && GodotObject.IsInstanceValid(_screenshotInfo))
				return;
			_screenshotInfo = UiModal.Confirm(_buttonLayer, Loc.T("SCREENSHOT MODE"),
				Loc.T("All interface elements will be hidden. Triple-click or triple-tap away from your craft to bring the UI back. Tapping its parts, dragging to pan and scrolling or pinching to zoom still work."),
				Loc.T("ENTER MODE"), OnScreenshotPressed);
			// Clearing the field on close lets the next click open a fresh modal.
			_screenshotInfo.Closed += () => _screenshotInfo = null;
		}

		// Single-sourced with the dev-socket command.
		public void DevOpenScreenshotModeInfo() => OpenScreenshotModeInfo();

		// A row for the free camera, shown when there is a flight controller; its label and
		// tooltip follow whether the camera is active.
		void AddFreeCameraRow(Container utilities)
		{
			FlightSceneController controller = FindFlightScene()?.Controller;
			if (controller == null)
				return;
			bool active = controller.FreeCameraActive;
			var row = AddActionRow(utilities, LucideIcons.Video,
				active ? Loc.T("Leave free camera") : Loc.T("Free camera"),
				OnFreeCameraPressed);
			row.TooltipText = active ? Loc.T("Glides back to your craft.")
				: Loc.T("Drag to look around the world, zoom freely. Your craft keeps flying.");
			// Kept enabled while the camera is active, so it can always be left even when it would
			// not be available to enter.
			SetRowEnabled(row, active || controller.FreeCameraAvailable);
		}

		// Unpauses and opens the SAS calibration in the flight scene.
		void OpenSasCalibration()
		{
			FlightScene scene = FindFlightScene();
			if (scene == null)
				return;
			SetPaused(false);
			scene.Controller.OpenSasCalibration();
		}

		void ConfirmRestoreAllTerrain()
		{
			// The same one-at-a-time guard for the restore confirmation.
			if (World == null || _restoreTerrainConfirm != null && GodotObject.IsInstanceValid(_restoreTerrainConfirm))
				return;
			bool networked = Bootstrap.Session is { IsNetworked: true };
			_restoreTerrainConfirm = UiModal.Confirm(_buttonLayer,
				Loc.T("RESTORE ALL TERRAIN"),
				networked
					? Loc.T("Remove every bomb crater, drill cut, pit, cave, and other terrain edit from every body in this shared world, for every player? Craft inside restored ground will re-seat. This cannot be undone.")
					: Loc.T("Remove every bomb crater, drill cut, pit, cave, and other terrain edit from every body in this save? Vessels inside restored ground will re-seat when play resumes. This cannot be undone."),
				Loc.T("RESTORE TERRAIN"), RestoreAllTerrain, destructive: true);
			_restoreTerrainConfirm.Closed += () => _restoreTerrainConfirm = null;
		}

		void RestoreAllTerrain()
		{
			if (World == null)
				return;
			GameSession session = Bootstrap.Session;
			// Networked, the session carries the restore; a guest only asks the host.
			if (session is { IsNetworked: true })
			{
				session.RestoreAllTerrain();
				// Here a guest only sends a request; this method leaves the local world to the
				// session.
				if (!session.Hosting)
					session.Notify(Loc.T("Asked the host to restore the original terrain."));
				RebuildLater();
				return;
			}
			int count;
			try
			{
				count = World.RestoreAllTerrain();
			}
			catch (Exception e)
			{
				GD.PushError($"Restore all terrain failed: {e}");
				if (_restoreTerrain != null && GodotObject.IsInstanceValid(_restoreTerrain))
					SetButtonLabel(_restoreTerrain, Loc.T("Could not restore terrain"));
				session?.Notify(Loc.T("The terrain could not be restored."));
				return;
			}
			if (_restoreTerrain != null && GodotObject.IsInstanceValid(_restoreTerrain))
				SetButtonLabel(_restoreTerrain, count switch
				{
					1 => Loc.T("Restored 1 body"),
					0 => Loc.T("Terrain already original"),
					_ => Loc.F("Restored {0} bodies", count),
				});
			// The forced autosave runs only when some body changed; a failed restore has already
			// returned and saves nothing.
			if (count <= 0)
				return;
			FlightScene scene = FindFlightScene();
			if (scene == null)
				return;
			scene.Controller.Autosave(synchronous: true);
		}

		// Confirms before the world stops listening to uncrewed commands, so the one setting that
		// changes what every controllable craft does cannot be switched on by accident.
		void ConfirmCommNetwork()
		{
			if (World == null || _commNetworkConfirm != null && GodotObject.IsInstanceValid(_commNetworkConfirm))
				return;
			var modal = UiModal.Confirm(_buttonLayer, Loc.T("COMMUNICATION NETWORK"),
				Loc.T("Uncrewed craft will take commands only with a dish and a line of sight to crew or a ground station. Craft without a dish or a link stop taking commands until they have one. You can turn it off again here."),
				Loc.T("TURN ON"), () => SetCommNetwork(on: true));
			modal.Closed += () => _commNetworkConfirm = null;
			_commNetworkConfirm = modal;
		}

		void SetCommNetwork(bool on)
		{
			// When the setting does not change, nothing is saved or rebuilt.
			if (World == null || !CommNetwork.SetEnabled(World, on))
				return;
			// The forced save keeps the switch, and the rebuild flips the row's label, action and
			// tooltip.
			FindFlightScene()?.Controller.Autosave(synchronous: true);
			RebuildLater();
		}

		// Single-sourced with the dev-socket command.
		public void DevOpenFlightLog() => OpenFlightLog();
	}
}
