using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Godot;
using GarleZa.Core;
using GarleZa.Core.Bodies;
using GarleZa.Core.Galaxy;
using GarleZa.Core.Sim;
using GarleZa.Engine;
using GarleZa.Net;
using GarleZa.Mods;

namespace GarleZa.UI
{
	// Travel between star systems: a two-step finder (star or planet, then where in its system)
	// and a refusal when a move is not allowed.
	internal sealed partial class PauseOverlayController
	{
		// Other star systems is a disclosure whose search is only built once it is open.
		void AddOtherSystemsDisclosure()
		{
			// An expanding spacer folds the disclosure to the foot of the page.
			_menuColumn.AddChild(new Control { SizeFlagsVertical = Control.SizeFlags.ExpandFill, MouseFilter = Control.MouseFilterEnum.Ignore });
			// The open state comes from a field, so a rebuilt page reopens the disclosure as the
			// player left it.
			var others = UiKit.Disclosure(Loc.T("OTHER STAR SYSTEMS"), _teleportOthersOpen);
			others.LeadWithChevron();
			int elsewhere = VisitedElsewhereCount();
			others.SetStatus(elsewhere == 0 ? "" : elsewhere == 1 ? Loc.T("1 VISITED") : Loc.F("{0} VISITED", elsewhere), AppTheme.TextSecondary);
			_menuColumn.AddChild(others);
			StarSearchPanel.Handle search = null;
			if (_teleportOthersOpen)
				search = PopulateOtherSystems(others);
			others.ExpandedChanged += expanded =>
			{
				_teleportOthersOpen = expanded;
				if (!expanded)
					return;
				// The search is built on the first expand only; later expands reuse it instead of
				// stacking a second panel in the body.
				search ??= PopulateOtherSystems(others);
				search.FocusSearch();
				RevealOtherSystems(others);
			};
			if (_teleportRevealOthers)
			{
				// Cleared before revealing, so the next rebuild of the page does not scroll again.
				_teleportRevealOthers = false;
				RevealOtherSystems(others);
			}
		}

		// Fills the disclosure with the search.
		StarSearchPanel.Handle PopulateOtherSystems(UiDisclosure disclosure)
		{
			var body = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
			disclosure.Body.AddChild(body);
			return StarSearchPanel.Build(body, TeleportSearchOptions());
		}

		// Scrolls the page so the disclosure sits at the top, after a short delay for the page
		// to lay out.
		void RevealOtherSystems(Control disclosure)
		{
			_host.GetTree().CreateTimer(TeleportRevealDelaySeconds).Timeout += () =>
			{
				// The timer can fire after the page was rebuilt and this disclosure freed or taken
				// out of the tree.
				if (!GodotObject.IsInstanceValid(disclosure) || !disclosure.IsInsideTree())
					return;
				// Scrolls by the disclosure's offset below the top of the scroll view: a
				// disclosure at y 900 under a view at y 100 moves the page down by 800.
				_scroll.ScrollVertical += Mathf.RoundToInt(disclosure.GlobalPosition.Y - _scroll.GlobalPosition.Y);
			};
		}

		StarSearchPanel.Options TeleportSearchOptions()
		{
			WorldState world = World;
			string current = world.Galaxy.CurrentSystemId;
			bool solArchived = world.Galaxy.DormantSystems.ContainsKey("sol");
			GameSession session = Engine.Bootstrap.Session;
			bool networked = session != null && session.IsNetworked;
			var entries = GalacticIndexLookup.VisitedEntries(world, 1000f);
			// The home system's entry is labelled as such.
			var home = world.Galaxy.HomeSystemId;
			for (int i = 0; i < entries.Count; i++)
				if (entries[i].TargetId == home)
					entries[i] = entries[i] with { Detail = Loc.T("Home system") };
			// Systems named by content come from the galaxy overlay.
			var catalogue = GalacticIndexLookup.ContentSystemEntries(GalaxyOverlay.Current, 500f);
			// Content systems are appended after the visited ones, so visited systems lead the
			// list.
			entries.AddRange(catalogue);
			return new StarSearchPanel.Options
			{
				OriginLightYears = CurrentStar().PositionLightYears,
				Visited = entries,
				ResolveDesignation = (text, list) =>
					GalacticIndexLookup.ResolveDesignation(text, list, _teleportDesignations),
				OnPick = entry => ChooseTeleportSystem(entry.TargetId, entry.BodyId),
				InitialQuery = _teleportQuery,
				Kinds = StarSearchPanel.IsStarOrPlanet,
				// Sol is pickable only once archived, or in a networked session.
				Accept = entry => entry.TargetId != current
					&& (entry.TargetId != "sol" || solArchived || networked),
				DistinctEntries = true,
				Placeholder = Loc.T("Search stars and planets"),
				BrowseHint = Loc.T("Visited systems first, then famous and nearby stars."),
				OffFilterHint = Loc.T("That number names a galaxy, not a star."),
				RejectedHint = Loc.T("You are already in that system."),
				ListHeight = StarSearchPanel.IsShortScreen ? TeleportSearchListHeightShort
						: AppTheme.IsCompact ? TeleportSearchListHeightCompact
						: TeleportSearchListHeight,
				SearchHeight = TeleportSearchFieldHeight,
				SearchFontSize = RoomCodeGlyph,
				AutoFocus = false,
				ShowsKindIcon = false,
				// The typed search survives a rebuild of the page.
				QueryChanged = text => _teleportQuery = text,
			};
		}

		// A refusal, shown on a small modal with only an OK.
		void ShowTeleportRefusal(string refusal)
		{
			var modal = UiModal.Open(_buttonLayer, Loc.T("CANNOT TELEPORT"), 420f);
			var label = UiKit.SansLabel(Loc.T(refusal), RoomCodeFont, AppTheme.TextPrimary);
			label.AutowrapMode = TextServer.AutowrapMode.WordSmart;
			modal.Content.AddChild(label);
			modal.AddAction(Loc.T("OK"), modal.Close, true);
		}

		// A remembered search must not carry into a revisit, whichever way the previous page left it.
		void ResetTeleportBrowse()
		{
			_teleportChoice = null;
			_teleportOthersOpen = false;
			_teleportRevealOthers = false;
			_teleportQuery = "";
		}

		// Checks that the move is allowed, then opens the picked system with its archived bodies,
		// a matching earlier chart, or a new chart.
		void ChooseTeleportSystem(string systemId, string bodyId)
		{
			if (World == null)
				return;
			GameSession session = Bootstrap.Session;
			Vessel vessel = World.HasActiveVessel ? World.ActiveVessel : null;
			// A session decides the refusal when there is one; offline the world decides, given
			// the active vessel.
			string refusal = session != null
				? session.StarSystemTeleportRejection(systemId)
				: World.StarSystemTeleportRejection(vessel, systemId, false);
			if (refusal != null)
			{
				ShowTeleportRefusal(refusal);
				return;
			}
			StarSystemDef star = GalacticCatalog.Default.TryById(systemId);
			// Picking the system already in use does nothing.
			if (star.Id == World.Galaxy.CurrentSystemId)
				return;
			var choice = new TeleportSystemChoice { Star = star, BodyId = bodyId };
			// An archived system returns with the bodies and structures it was left with;
			// FromArchive later keeps its bodies from being handed over on teleport.
			if (World.Galaxy.DormantSystems.TryGetValue(star.Id, out DormantStellarSystem dormant))
			{
				choice.Bodies = dormant.System;
				choice.Structures = dormant.Structures;
				choice.FromArchive = true;
			}
			else
			{
				choice.Structures = World.ContentStructures.InSystem(star.Id).ForScale(World.SolarSystem.Scale);
				// A cached chart is reused only when star, scale and terrain generation all match;
				// a change to any of them charts again.
				if (_teleportCharted is { } charted
					&& charted.Item1 == star.Id
					&& charted.Item2 == World.SolarSystem.Scale
					&& charted.Item3 == World.SolarSystem.TerrainGeneration)
					choice.Bodies = charted.Item4;
				else
					ChartTeleportSystem(choice);
			}
			// The chart's result check compares against this field, so it must name the choice for
			// the finished chart to rebuild the page.
			_teleportChoice = choice;
			_teleportOthersOpen = false;
			_scroll.ScrollVertical = 0;
			RebuildLater();
		}

		// Charts a picked star system off the main thread, then rebuilds the page if it still
		// shows that choice. A chart that fails leaves the choice marked as failed.
		async void ChartTeleportSystem(TeleportSystemChoice choice)
		{
			StarSystemDef star = choice.Star;
			// Scale and generation are read on the main thread before the background work, so the
			// cache key at the end names what was actually charted.
			SolarSystemScale scale = World.SolarSystem.Scale;
			TerrainGeneration generation = World.SolarSystem.TerrainGeneration;
			// Sol is built from the built-in catalog; every other star is generated.
			IReadOnlyList<BodyDef> home = star.Id == "sol" ? Catalogs.System : null;
			SolarSystem bodies = null;
			try
			{
				bodies = await Task.Run(() => home != null
					? SolarSystem.FromCatalog(home, scale, generation)
					: StarSystemContent.Build(star, scale, generation));
				// Warms the charted system's content in the background.
				IReadOnlyList<BodyDef> catalog = bodies.AuthoredCatalog;
				// Warming runs only for generated systems and is not awaited; its failures are
				// dropped, except out of memory.
				if (home == null)
					Task.Run(() =>
					{
						try { StarSystemContent.Warm(catalog, scale, generation); }
						catch (Exception e) when (e is not OutOfMemoryException) { }
					});
			}
			catch (Exception e)
			{
				GD.PushWarning("Teleport: could not chart star system " + star.Id + ": " + e.Message);
			}
			// The overlay may have been freed while charting ran, and nothing on it may be touched
			// then.
			if (!GodotObject.IsInstanceValid(_host))
				return;
			// Only a successful chart is cached, so a failed one is tried again on the next pick.
			if (bodies != null)
				_teleportCharted = (star.Id, scale, generation, bodies);
			choice.Bodies = bodies;
			choice.Failed = bodies == null;
			// A result that arrives after another pick, or after leaving the Teleport section, is
			// still cached but does not rebuild the page the player now sees.
			if (_teleportChoice != choice || _section != Section.Teleport)
				return;
			RebuildLater();
		}

		void BuildOtherSystemPage(TeleportSystemChoice choice)
		{
			StarSystemDef from = CurrentStar();
			string systemName = SystemDisplayName(choice.Star);
			string lightYears = InterstellarReadout.FormatMapLightYears(
				(choice.Star.PositionLightYears - from.PositionLightYears).Length);
			string header = $"{systemName} · {lightYears}";
			string home = SystemDisplayName(from);
			// A home name longer than the limit falls back to a plain BACK.
			string back = home.Length <= TeleportBackNameMaxLength ? Loc.F("BACK TO {0}", home.ToUpperInvariant()) : Loc.T("BACK");
			SolarSystem bodies = choice.Bodies;
			if (bodies == null)
			{
				// While the chart works, or once it has failed, the page shows a header and a notice,
				// and the search below still leads elsewhere.
				_menuColumn.AddChild(SpawnSitePicker.Header(header, back, BackFromOtherSystem));
				_menuColumn.AddChild(choice.Failed
					? UiKit.EmptyState(LucideIcons.TriangleAlert, Loc.T("Cannot chart this system"),
						Loc.T("Its stars and planets could not be worked out. Try another star."))
					: UiKit.EmptyState(LucideIcons.Hourglass, Loc.T("Charting the system"),
						Loc.F("Working out the stars, planets and moons of {0}.", systemName)));
				AddOtherSystemsDisclosure();
				return;
			}
			// The shared planet finder, pointed at another system.
			_pageFooter.Visible = true;
			_menuColumn.AddChild(SpawnSitePicker.Build(new SpawnSitePicker.Options
			{
				System = bodies,
				Structures = choice.Structures,
				BodyId = choice.BodyId is not null && bodies.TryById(choice.BodyId) != null
					? choice.BodyId : DefaultTeleportBody(bodies),
				SitesCaption = Loc.T("TELEPORT"),
				SurfaceNeedsGround = true,
				Footer = _pageFooter,
				RowAction = Loc.T("TELEPORT"),
				// The map offers a random spot too.
				OffersRandomSpot = true,
				Title = header,
				BackText = back,
				OnBack = BackFromOtherSystem,
				OpensOnBodies = true,
				OnPick = destination => TeleportToOtherSystem(choice, destination),
			}));
			AddOtherSystemsDisclosure();
		}

		void BackFromOtherSystem()
		{
			_teleportChoice = null;
			_teleportOthersOpen = false;
			_teleportRevealOthers = false;
			RebuildLater();
		}

		void TeleportToOtherSystem(TeleportSystemChoice choice, TeleportDestination destination)
		{
			// A networked session teleports the usual way.
			GameSession session = Bootstrap.Session;
			// A networked session skips the flight-scene path and hands over no charted bodies.
			if (session is { IsNetworked: true })
			{
				TeleportHere(destination);
				return;
			}
			FlightScene scene = FindFlightScene();
			string refusal = scene == null
				? Loc.T("Teleporting is not available here.")
				: scene.Controller.TeleportToStarSystem(choice.Star.Id, destination,
					// An archived system passes no bodies; only a charted one hands over its copy.
					choice.FromArchive ? null : choice.Bodies);
			if (refusal != null)
				ShowTeleportRefusal(refusal);
		}

		static string DefaultTeleportBody(SolarSystem bodies)
		{
			var sorted = SpawnSitePicker.SortedBodies(bodies);
			// Falls back to the sun when no body sorts into the list.
			return sorted.Count > 0 ? sorted[0].Id : bodies.Sun.Id;
		}

		// The star of the current system, Sol when it is not known.
		StarSystemDef CurrentStar() =>
			GalacticCatalog.Default.TryById(World?.Galaxy.CurrentSystemId) ?? GalacticCatalog.Default.Sol;

		string SystemDisplayName(StarSystemDef star)
		{
			if (star.Id != "sol" || World == null)
				return star.Name;
			// Sol may be shown under a replaced home name.
			return GalacticIndexLookup.ReplacedHomeName(World) ?? star.Name;
		}

		int VisitedElsewhereCount()
		{
			if (World == null)
				return 0;
			int count = 0;
			// The current system can be among the archived ones and is not counted as elsewhere.
			foreach (string id in World.Galaxy.DormantSystems.Keys)
				if (id != World.Galaxy.CurrentSystemId)
					count++;
			return count;
		}

		// Dev command: opens Other star systems with a search, and optionally picks a system,
		// or a body in its owning system.
		public void DevOpenTeleportOtherSystem(string query, string target = null)
		{
			if (_section != Section.Teleport)
				Select(Section.Teleport);
			_teleportChoice = null;
			_teleportOthersOpen = true;
			_teleportQuery = query;
			// With no target the opened list is scrolled into view; a target is read as a star
			// system id, else as a body id in the system that owns it.
			_teleportRevealOthers = string.IsNullOrWhiteSpace(target);
			RebuildPageAtTop();
			if (string.IsNullOrWhiteSpace(target) || World == null)
				return;
			StarSystemDef star = GalacticCatalog.Default.TryById(target);
			// A target that is not a star id is taken as a body id: its owning system opens with
			// that body preselected.
			ChooseTeleportSystem(star?.Id ?? StarSystemBodyIds.OwningSystemId(target, GalacticCatalog.Default),
				star == null ? target : null);
		}
	}
}
