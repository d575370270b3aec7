using System;
using Godot;
using GarleZa.Core.Sim;
using GarleZa.Net;
using GarleZa.UI;
using GarleZa.UI.Hud;

namespace GarleZa.Engine;

/// <summary>
/// What happens when you tap a craft anywhere but on the launchpad — the map, the
/// flight list, a teammate's craft: settle someone else's flight, follow it without
/// settling, fly it alone, keep yours in place. It reads what it acts on (the choice
/// narrows and names itself), and <see cref="GameSession"/> decides who may do the
/// settling — the same answers from the map and from the flight list.
/// </summary>
internal static class VesselTapMenu
{
	/// <summary>
	/// Everything a tap's choices need that the caller already owns.
	/// Switching and deleting are the caller's to perform.
	/// </summary>
	internal sealed class Hooks
	{
		/// <summary>Make <c>world.ActiveVessel</c> the craft you were tapped on.</summary>
		public required Action<Vessel> SwitchTo { get; init; }

		/// <summary>Rename it or pick its colour (host powers for someone else's).</summary>
		public required Action<Vessel> EditAppearance { get; init; }

		/// <summary>
		/// Delete it. The caller shows the confirmation — every surface words its
		/// own — and the vessel's record goes only when the player confirms.
		/// </summary>
		public required Action<Vessel> Delete { get; init; }

		/// <summary>
		/// Whether the active craft may be offered for deletion outside a networked
		/// session; <see cref="VesselDeletion.AllowsDeletingActiveCraft"/> still decides.
		/// </summary>
		public bool DeletesFlownCraft { get; init; }

		/// <summary>What it cost, work still needed, how near it is.</summary>
		public required Action<Vessel> ShowInfo { get; init; }

		/// <summary>
		/// Follow a player's vessel by their id, false when that player has none.
		/// </summary>
		public Func<string, bool> Spectate { get; init; }

		/// <summary>Stop following without settling.</summary>
		public Action StopSpectating { get; init; }

		/// <summary>
		/// Follow a craft nobody is flying without taking it.
		/// The caller returns false when the craft went away first.
		/// </summary>
		public Func<Vessel, bool> WatchCraft { get; init; }

		/// <summary>
		/// The world's navigation target changed and the map must repaint its trail.
		/// </summary>
		public Action NavigationChanged { get; init; }

		/// <summary>
		/// The surface's own navigation choices, replacing the vessel menu's generic
		/// ones. The flight surfaces pass nothing, and get the generic NAVIGATE /
		/// STOP NAVIGATING rows.
		/// </summary>
		public Action<TapActionSheet> NavigationActions { get; init; }

		/// <summary>Where it is, named the way the caller names places and altitudes.</summary>
		public string Location { get; init; }

		/// <summary>
		/// Why SWITCH TO would be refused — the launchpad's live build cursor, whose half
		/// of the rule GameSession has no way to see. Null when the switch is allowed.
		/// </summary>
		public string SwitchRefusal { get; init; }
	}

	/// <summary>
	/// What the menu is written into: a tap sheet, or the card above a deck button.
	/// </summary>
	private interface ISink
	{
		void AddNote(string text);
		void AddNotice(string text);
		void AddAction(string text, Action action, bool enabled = true, bool destructive = false, string tooltip = null);
		void NavigationActions(Hooks hooks);
	}

	private sealed class SheetSink(TapActionSheet sheet) : ISink
	{
		public void AddNote(string text) => sheet.AddNote(text);
		public void AddNotice(string text) => sheet.AddNotice(text);
		public void AddAction(string text, Action action, bool enabled, bool destructive, string tooltip)
			=> sheet.AddAction(text, action, enabled, destructive, tooltip);
		public void NavigationActions(Hooks hooks) => hooks.NavigationActions(sheet);
	}

	private sealed class DeckSink(DeckTapCard card) : ISink
	{
		public void AddNote(string text) => card.AddNote(text);
		public void AddNotice(string text) => card.AddNotice(text);
		public void AddAction(string text, Action action, bool enabled, bool destructive, string tooltip)
			=> card.AddAction(text, action, enabled, destructive, tooltip);
		/// <summary>
		/// A deck card never writes navigation rows. When the caller supplies NavigationActions,
		/// the generic NAVIGATE and STOP NAVIGATING rows are skipped too, so the card then shows no
		/// navigation at all.
		/// </summary>
		public void NavigationActions(Hooks hooks) { }
	}

	public static TapActionSheet Open(Godot.Node parent, WorldState world, GameSession session,
		Vessel vessel, Hooks hooks, Vector2 besideScreenPos)
	{
		var sheet = TapActionSheet.OpenBeside(parent, vessel.Name, besideScreenPos);
		Compose(new SheetSink(sheet), world, session, vessel, hooks);
		return sheet;
	}

	/// <summary>
	/// The same menu as the card above the surface's button, opened beside where it
	/// stands.
	/// </summary>
	public static DeckTapCard OpenDeck(Godot.Node parent, WorldState world,
		GameSession session, Vessel vessel, Hooks hooks, Vector2 besideScreenPos)
	{
		var card = DeckTapCard.OpenBeside(parent, vessel.Name, besideScreenPos, false);
		Compose(new DeckSink(card), world, session, vessel, hooks);
		return card;
	}

	private static void Compose(ISink sheet, WorldState world, GameSession session,
		Vessel vessel, Hooks hooks)
	{
		// A null session counts as offline. Every later use of session is guarded by this flag or
		// by ?.
		bool networked = session != null && session.IsNetworked;
		bool active = vessel.Id == world.ActiveVesselId;
		bool controllable = VesselKindPolicy.IsControllable(vessel);

		string crewName =
			networked ? session.PilotOf(vessel) : null;
		string pilotPeer = networked ? session.PilotPeerOf(vessel) : null;
		bool remoteControlled =
			networked && session.IsRemotelyControlled(vessel);

		// The caller's wording for the place wins. Where is only the fallback.
		sheet.AddNote(hooks.Location ?? Where(world, vessel));

		if (VesselKindPolicy.IsFlyableKind(vessel) && !controllable)
		{
			sheet.AddNotice(vessel.Kind == VesselKind.Astronaut
				? Loc.T("This astronaut is gone. You can watch, nothing more.")
				: VesselKindPolicy.AwaitsCrewToCommand(vessel)
					? Loc.T("The seat is empty. An astronaut has to climb in to drive it.")
					: Loc.T("No command pod, so it can be watched but not flown."));
		}
		else if (VesselKindPolicy.IsFlyableKind(vessel))
		{
			// Why the craft's comm link is down, when there is something to say about it.
			CommLink link = CommNetwork.Query(world, vessel);
			if (CommLinkText.Shows(link))
			{
				sheet.AddNotice(CommLinkText.Reason(link));
			}
		}

		CraftLockView lockView = networked
			? session.CraftLockOf(vessel)
			: default;
		bool? admin = SessionView.Admin;
		bool isAdmin = networked && SessionView.IsAdmin(session);
		// Someone else's craft that nobody is flying.
		bool otherLocked = (remoteControlled ||
			(networked && session.OthersCraftHeldByNobody(vessel))) &&
			crewName == null &&
			controllable;
		// otherLocked already requires a networked session, so session is never null here and
		// offline play never reaches CouldTakeOver.
		bool takeover = otherLocked && session.CouldTakeOver(vessel, admin);

		if (crewName != null)
		{
			sheet.AddNote(Loc.F("Flown by {0}.", crewName));
		}
		else if (otherLocked)
		{
			// The session's own refusal wins. Otherwise an admin sees the lock with a hint that
			// host powers override it, then an owner's unlocked craft is named, and only then the
			// plain empty-seat line.
			sheet.AddNotice(session.TakeoverRefusal(vessel, admin) ??
				(lockView.LockedBy != null && isAdmin
					? CraftLockPolicy.LockedNotice(lockView.LockedByName) +
						Loc.T(" Your host powers can take it.")
					: lockView.Applies && lockView.Unlocked && !lockView.Mine
						? CraftLockPolicy.UnlockedNotice(lockView.OwnerName)
						: Loc.T("Nobody is at the controls.")));
		}
		else if (remoteControlled)
		{
			// Absent when the flyer has no name on record.
			string flyer = session.PlayerNameOf(vessel);
			if (flyer != null)
			{
				// A named flyer whose craft this player could take over is reported as unattended
				// rather than owned.
				sheet.AddNotice(session.CouldTakeOver(vessel, admin)
					? Loc.T("Nobody is at the controls.")
					: Loc.F("That astronaut belongs to {0}.", flyer));
			}
		}

		if (lockView.Applies && lockView.Mine && crewName == null)
		{
			// Your own lock state is shown only while nobody flies the craft, since the pilot line
			// takes that place.
			sheet.AddNotice(CraftLockPolicy.OwnStateNotice(lockView.ShownUnlocked));
		}

		bool spectating = networked &&
			session.SpectatingVesselId == vessel.Id;
		// spectating implies networked, so session below is not null.
		if (active && spectating)
		{
			if (hooks.StopSpectating != null)
			{
				sheet.AddAction(Loc.T("STOP WATCHING"), hooks.StopSpectating);
			}

			// You are watching this craft: taking it over is offered only when the
			// session lets this player do so.
			if (session.CouldTakeOver(vessel, admin))
			{
				// The row stays visible but disabled when selection or the build cursor forbids
				// the switch.
				sheet.AddAction(Loc.T("TAKE CONTROL"), () => hooks.SwitchTo(vessel),
					enabled: ActiveVesselSelectionPolicy.Evaluate(world, vessel).Allowed
						&& hooks.SwitchRefusal == null);
			}
		}

		// Navigation, watch and switch rows only make sense for a craft other than the one you are
		// in.
		if (!active)
		{
			// The surface's own navigation choices where it gives some; otherwise
			// tapping the current target again stops navigating.
			if (hooks.NavigationActions != null)
			{
				sheet.NavigationActions(hooks);
			}
			else if (world.NavTargetVesselId == vessel.Id)
			{
				sheet.AddAction(Loc.T("STOP NAVIGATING"), () =>
				{
					world.SetNavTargetVessel(null);
					hooks.NavigationChanged?.Invoke();
				});
			}
			else if (world.ActiveVessel.Kind != VesselKind.Astronaut)
			{
				// Evaluated by the same policy every other surface's request goes through.
				var target = NavigationTargetPolicy.Evaluate(world, world.ActiveVessel, vessel);
				bool canTrack = NavigationTargetPolicy.CanTrack(world.ActiveVessel, vessel);
				// The row is enabled whenever the craft can be tracked, even if the policy refuses
				// it now. A trackable but refused target gets the airborne message and
				// TrySetNavTargetVessel has the final say.
				string refusal = target.Allowed
					? null
					: canTrack
						? NavigationTargetPolicy.TrackedAirborneTargetMessage
						: target.Message;
				sheet.AddAction(Loc.T("NAVIGATE"), () =>
				{
					if (world.TrySetNavTargetVessel(vessel.Id))
					{
						NavigationUiRequests.ShowTarget(world);
					}
					// The map repaints whether or not the target was accepted.
					hooks.NavigationChanged?.Invoke();
				}, enabled: canTrack, tooltip: refusal ?? Loc.T("Set it as your navigation target."));
				if (refusal != null)
				{
					sheet.AddNotice(refusal);
				}
			}
			else if (VesselKindPolicy.IsNavigableTarget(vessel))
			{
				sheet.AddNotice(Loc.T("An astronaut cannot choose a target. Pick it from a cabin before EVA."));
			}

			// Flyable craft get switch or watch rows instead, so INFO is only for the rest.
			if (!VesselKindPolicy.IsFlyableKind(vessel))
			{
				sheet.AddAction(Loc.T("INFO"), () => hooks.ShowInfo(vessel));
			}

			// pilotPeer is only set when networked, so session is available in this branch.
			if (pilotPeer != null)
			{
				if (session.SpectatingPeerId == pilotPeer && hooks.StopSpectating != null)
				{
					sheet.AddAction(Loc.T("STOP WATCHING"), hooks.StopSpectating);
				}
				else if (hooks.Spectate != null)
				{
					// Spectate's false result, meaning the player has no vessel, is ignored here.
					sheet.AddAction(Loc.T("WATCH"), () => hooks.Spectate(pilotPeer),
						tooltip: Loc.T("Watch their craft. Yours stays where it is."));
				}

				if (session.CanTeleport)
				{
					sheet.AddAction(Loc.T("TELEPORT TO"), () =>
					{
						// A non-null return is the refusal text and is shown as a notification.
						string refusal = session.TeleportBeside(vessel);
						if (refusal != null)
						{
							session.Notify(refusal);
						}
					}, tooltip: Loc.T("Put your craft right beside theirs, with their speed."));
				}
			}
			else if (otherLocked)
			{
				// Someone else's craft nobody flies: follow it, or take it when allowed.
				var spectateResult = ActiveVesselSelectionPolicy.Evaluate(world, vessel);
				if (spectating && hooks.StopSpectating != null)
				{
					sheet.AddAction(Loc.T("STOP WATCHING"), hooks.StopSpectating);
				}
				else if (hooks.WatchCraft != null)
				{
					sheet.AddAction(Loc.T("WATCH"),
						() => hooks.WatchCraft(vessel),
						enabled: spectateResult.Allowed,
						tooltip: Loc.T("Follow it without taking it. Yours stays where it is."));
				}

				if (takeover)
				{
					sheet.AddAction(Loc.T("TAKE CONTROL"), () => hooks.SwitchTo(vessel),
						enabled: spectateResult.Allowed && hooks.SwitchRefusal == null,
						tooltip: Loc.T("Fly it. Nobody is at its controls."));
					if (!spectateResult.Allowed)
					{
						sheet.AddNotice(spectateResult.Message);
					}
					else if (hooks.SwitchRefusal != null)
					{
						sheet.AddNotice(hooks.SwitchRefusal);
					}
				}
			}
			else if (VesselKindPolicy.IsFlyableKind(vessel))
			{
				// Switch rows take the same selection test the active craft does.
				var result = ActiveVesselSelectionPolicy.Evaluate(world, vessel);
				// Offline, or for a craft with nothing to control, the session's takeover test is
				// skipped and only the selection policy and the switch refusal decide.
				bool canSettle = result.Allowed
					&& hooks.SwitchRefusal == null
					&& (!networked || !controllable
						|| session.CouldTakeOver(vessel, admin));
				string label = !controllable
					? Loc.T("WATCH")
					: remoteControlled
						? Loc.T("TAKE CONTROL")
						: Loc.T("SWITCH TO");
				sheet.AddAction(label, () => hooks.SwitchTo(vessel), enabled: canSettle,
					tooltip: controllable ? null
						: Loc.T("Follow it. There is nothing left to control."));
				if (!result.Allowed)
				{
					sheet.AddNotice(result.Message);
				}
				else if (hooks.SwitchRefusal != null)
				{
					sheet.AddNotice(hooks.SwitchRefusal);
				}
			}
		}

		// On your own one too; naming anyone else's craft rides on the host's admin power.
		if (session?.CanEditAppearance(vessel, admin) ?? true)
		{
			// Without a session the row is always offered, because the null-coalescing test yields
			// true.
			sheet.AddAction(Loc.T("NAME & MARKER"), () => hooks.EditAppearance(vessel));
		}

		// Named to the result: tapping LOCK locks.
		if (networked && session.CanChangeCraftLock(vessel, admin))
		{
			bool unlocked = lockView.ShownUnlocked;
			// The shown state is passed straight through as the new locked value, so an unlocked
			// craft becomes locked and a locked one unlocked.
			sheet.AddAction(unlocked ? Loc.T("LOCK") : Loc.T("UNLOCK"),
				() => session.SetCraftLocked(vessel, unlocked),
				tooltip: unlocked
					? Loc.T("Only you and players with host powers can fly it then.")
					: Loc.T("While you are away anyone may take it, and it becomes theirs."));
		}

		// Where the link can't be changed, say why when there is a reason to give.
		if (networked && session.CanChangeCommClosed(vessel, admin))
		{
			bool closed = session.CommClosedShown(vessel);
			// The negated shown state is sent, so each tap flips the link.
			sheet.AddAction(closed ? Loc.T("OPEN LINK") : Loc.T("CLOSE LINK"),
				() => session.SetCraftCommClosed(vessel, !closed),
				tooltip: closed ? CommNetworkSharing.OpenHint : CommNetworkSharing.CloseHint);
		}
		else if (networked)
		{
			// Null means there is nothing to explain, so no notice is added.
			string reason = session.CommClosedNotice(vessel);
			if (reason != null)
			{
				sheet.AddNotice(reason);
			}
		}

		// Admins may delete any craft; others only one nobody flies and that isn't
		// the active one, unless the active craft's own rule allows it offline.
		if (networked && SessionView.IsAdmin(session)
			|| !networked && (session?.IsAdmin ?? false)
			|| crewName == null
				&& !remoteControlled
				&& (!active
					|| (!networked && hooks.DeletesFlownCraft
						&& VesselDeletion.AllowsDeletingActiveCraft(world))))
		{
			// && binds tighter than ||, so this offers DELETE in three cases: a networked admin,
			// an offline session that reports admin, or a craft nobody flies or drives remotely
			// that is either not active or is the active craft offline with both the hook and
			// VesselDeletion allowing it.
			sheet.AddAction(Loc.T("DELETE"), () => hooks.Delete(vessel), destructive: true);
		}
	}

	/// <summary>
	/// Whether this player may rename or re-mark the craft — the same test the
	/// menu's NAME &amp; MARKER row uses.
	/// </summary>
	internal static bool CanEditAppearance(GameSession session, Vessel vessel) =>
		session?.CanEditAppearance(vessel, SessionView.Admin) ?? true;

	/// <summary>
	/// Altitude is distance from the body's centre minus its radius, in the same units. For
	/// example, 6,471 from the centre of a body with radius 6,371 gives 100.
	/// </summary>
	private static string Where(WorldState world, Vessel vessel)
	{
		// Between stars there is no body to be above.
		return world.Galaxy.IsInterstellar(vessel.Id)
			? Loc.T("Between stars")
			: Loc.F("{0} · altitude {1}",
				Loc.T(vessel.PrimaryBody.DisplayName),
				TelemetryPanel.FormatLength(
					vessel.State.Position.Length - vessel.PrimaryBody.Radius));
	}
}
