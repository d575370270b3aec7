#if GODOT
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading.Tasks;
using Godot;
using GarleZa.Engine;
using GarleZa.Engine.Audio;
using GarleZa.Core.Rocket;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Career;
using GarleZa.Core.Missions;
using GarleZa.Core.Sim;
using GarleZa.Mods;
using GarleZa.Net;
using GarleZa.Persistence;

namespace GarleZa.UI;

[SuppressMessage("Maintainability", "CA1506", Justification = "The career hub coordinates several distinct player workflows; AGENTS.md requires this scene file to remain a cohesive UI unit.")]
public partial class CareerHubScene : Control
{
	private enum Tab { Overview, Missions, Research, Fleet, OpenWorld = Missions, Discoveries = Research }

	private string _contractCategory = "All";
	private int _contractVisibleCount = 20;
	private string _contractSearch = "";
	private readonly Dictionary<string, ProgramContractOffer> _offerCache = [];
	private ProgramSave? _offerCacheProgram;
	private readonly SavegameStore _store = new();
	private string _saveName = "";
	private Savegame? _save;
	private MarginContainer _rootMargin = null!;
	private MenuPage _page = null!;
	private readonly VBoxContainer _tabsHost = new();
	private ScrollContainer _scroll = null!;
	private VBoxContainer _body = null!;
	private Label _xp = null!;
	private Tab _tab;
	private bool _preview;
	private GarleZa.Net.GameSession? _programSharedSession;
	private SessionClient? _programAuthorityClient;
	private bool _programWasNetworkBound;
	private WorldState? _programPreviewWorld;
	private const int SwipeNone = int.MinValue; private const int MouseSwipePointer = -1;
	private const float SwipeMinPx = 56f;
	private int _swipePointer = SwipeNone;
	private Vector2 _swipeOrigin;
	private bool _swipeConsumed;
	private bool _fleetBusy;
	private SessionClient? _fleetAuthorityClient;

	// The shared-program path to funds: an interest-free advance, repaid from
	// half of future income. Offered only while the shared world is connected.
	private void BuildEmergencyAdvanceRow()
	{
		var activeSharedSession = SharedProgramSession;
		if (activeSharedSession is null)
		{
			_body.AddChild(UiKit.BodyLabel(Loc.T("Reconnect to the shared world to request an emergency advance."),
				color: AppTheme.TextSecondary));
			return;
		}
		var quote = ProgramAdvance.Quote(activeSharedSession.World);
		_body.AddChild(UiKit.DetailActionRow("", Loc.T("Emergency advance"),
			Loc.T("Borrow enough credits for another starter launch. Interest-free debt is repaid from 50% of future earnings. Supplied sponsored flights are singleplayer.")
			+ (quote.Available ? "" : "\n" + Loc.T(quote.Refusal)),
			quote.Available ? OpenEmergencyAdvance : null,
			quote.Available ? Loc.F("Review advance · +{0:N0} cr", quote.Amount) : Loc.T("Starter funds available"),
			trailingIcon: quote.Available ? LucideIcons.ChevronRight : null));
	}

	private void OpenEmergencyAdvance()
	{
		var activeSharedSession = SharedProgramSession;
		if (activeSharedSession is null)
			return;
		var quote = ProgramAdvance.Quote(activeSharedSession.World);
		if (!quote.Available)
		{ ShowProgramActionError(Loc.T(quote.Refusal)); return; }
		var modal = UiModal.Open(this, Loc.T("EMERGENCY ADVANCE"), 560);
		modal.Content.AddChild(UiKit.FactsGrid((Loc.T("Advance"), Loc.F("{0:N0} credits", quote.Amount)),
			(Loc.T("Funds after advance"), Loc.F("{0:N0} credits", quote.SafetyBalance)),
			(Loc.T("Outstanding debt"), Loc.F("{0:N0} credits", quote.OutstandingDebt))));
		modal.Content.AddChild(UiKit.BodyLabel(Loc.T("This is an interest-free loan to the shared program. Half of future contract rewards, milestone funds and vehicle sale proceeds repay the debt; the rest stays available for launches. Science is unaffected."), 13));
		modal.Content.AddChild(UiKit.BodyLabel(Loc.T("Debt can grow across failed launches. There is no credit limit or bankruptcy reset, and your fleet and research stay with the program."), 13, AppTheme.TextSecondary));
		modal.AddAction(Loc.T("REQUEST ADVANCE"), () => { if (RunProgramAction(ProgramActionKind.RequestAdvance, "emergency")) modal.Close(); }, primary: true);
	}

	// The live authoritative shared world, or null for solo play and legacy LAN.
	private GarleZa.Net.GameSession? SharedProgramSession
	{
		get
		{
			var active = Bootstrap.Session;
			return active is not null && active.IsNetworked
				&& (ReferenceEquals(active, _programSharedSession) || active.IsBoundTo(_saveName))
				? active : null;
		}
	}

	public override void _Process(double delta) => SharedProgramSession?.Tick(delta);

	private void AttachProgramAuthorityUpdates()
	{
		var active = SharedProgramSession;
		if (active is null) return;
		_programWasNetworkBound = true;
		var client = active.Client;
		if (client is null) return;
		_programAuthorityClient = client;
		client.ProgramStateChanged += RefreshProgramAuthority;
		client.ProgramActionCompleted += ProgramAuthorityActionCompleted;
	}

	private void DetachProgramAuthorityUpdates()
	{
		if (_programAuthorityClient is not null)
		{
			_programAuthorityClient.ProgramStateChanged -= RefreshProgramAuthority;
			_programAuthorityClient.ProgramActionCompleted -= ProgramAuthorityActionCompleted;
		}
		_programAuthorityClient = null;
	}

	private void RefreshProgramAuthority()
	{
		if (!IsInsideTree() || SharedProgramSession is not { } active) return;
		_save = _save! with { Program = ProgramSave.Capture(active.World.Progression.Program),
			MissionStates = active.World.MissionStates };
		_programPreviewWorld = null;
		TextEntryKeeper.Preserve(this, RefreshBody);
	}

	private void ProgramAuthorityActionCompleted(ulong request, ProgramActionOutcome result)
	{
		if (!IsInsideTree()) return;
		if (!result.Succeeded)
		{
			ShowProgramActionError(Loc.T(result.Refusal ?? Loc.Mark("The shared program action was refused.")));
			return;
		}
		RefreshProgramAuthority();
	}

	private bool RunProgramAction(ProgramActionKind action, string? target)
	{
		if (_preview) return false;
		if (SharedProgramSession is { } activeSharedSession)
		{
			var submission = activeSharedSession.SubmitProgramAction(action, target);
			if (!submission.Accepted)
				ShowProgramActionError(Loc.T(submission.Refusal ?? Loc.Mark("The shared program action was refused.")));
			else if (!submission.Pending)
				RefreshProgramAuthority();
			return submission.Accepted;
		}
		if (_programWasNetworkBound)
		{
			ShowProgramActionError(Loc.T("Reconnect to the shared world before changing its program."));
			return false;
		}

		var world = ProgramPreviewWorld();
		var outcome = ProgramActions.Apply(world, action, target);
		if (!outcome.Succeeded)
		{
			ShowProgramActionError(Loc.T(outcome.Refusal ?? Loc.Mark("The program action could not be completed.")));
			return false;
		}
		return SaveProgram(world.Progression.Program, world.MissionStates);
	}

	private void ShowProgramActionError(string message)
	{
		var error = UiModal.Open(this, Loc.T("PROGRAM ACTION UNAVAILABLE"), 560);
		error.Content.AddChild(UiKit.BodyLabel(message, 13));
	}

	private static void PrepareSharedProgramBuilder(GarleZa.Net.GameSession shared)
	{
		SaveHandoff.PendingSaveName = null;
		SaveHandoff.PendingNewSaveName = null;
		SaveHandoff.PendingNewSaveMode = shared.World.Progression.Mode;
		SaveHandoff.PendingNewWorldMods = null;
		TrainingHandoff.PendingBuilder = null;
		TrainingHandoff.PendingSession = null;
		SponsoredAssignmentHandoff.PendingSession = null;
		BuilderHandoff.PendingProgression = ProgressionSnapshot.FromWorld(shared.World, shared.SaveName);
		BuilderHandoff.PendingSpawnBodyId = shared.PlayerLaunchSite.BodyId;
		BuilderHandoff.PendingSpawnStructureId = shared.PlayerLaunchSite.StructureId;
		BuilderHandoff.PendingSpawnOrbit = shared.PlayerLaunchSite.Orbit;
		BuilderHandoff.PendingHomeSystemId = shared.World.Galaxy.HomeSystemId;
		BuilderHandoff.PendingActiveMissionId = null;
		BuilderHandoff.PendingRecoveredCraftId = null;
		BuilderHandoff.PendingRecoveredCraftSession = null;
		BuilderHandoff.PendingReplaceVesselId = null;
	}

	private void AddContractHelp(Control content, ProgramContractDef definition)
	{
		var (topic, text) = definition.Category switch
		{
			"Flight" => ("recovery", Loc.T("Accept before launch. Bring a parachute and enough control to return the same flight. Cut thrust after reaching the target; wait for safe descent before deploying the canopy.")),
			"Logistics" => ("docking", Loc.T("Launch the two craft separately. Match their orbits, cancel relative speed near the target, then use RCS for a slow docking approach. Refueling requires real fuel to move between the joined craft.")),
			"Engineering" => ("construction", Loc.T("Bring a crew member and the required spare equipment or raw materials. Perform the repair or construction through the EVA inventory and build controls.")),
			"Mobility" => ("vehicles", Loc.T("Check the vehicle's balance and control surfaces before departure. Leave enough fuel and control authority for the return; the reusable-aircraft contract needs the same craft to land safely.")),
			"Automation" => ("automation", Loc.T("Use Mission Lab to run a guidance task, then verify the resulting orbit in flight data. TAKE OVER stops the program whenever you need manual control.")),
			"Satellite services" => ("power", Loc.T("Use a fresh flight with a working control unit, batteries and generation. Keep the entire orbit clear of the atmosphere and surface while the service timer runs.")),
			"Stations" => ("docking", Loc.T("Provide at least four crew seats, two docking ports, live crew and sustainable electric power. Assemble in orbit if a single launch is impractical.")),
			"Exploration" => ("landing", Loc.T("Use the map to plan arrival, then reduce surface-relative speed for a controlled landing. Match the landing system to the destination: parachutes need an atmosphere.")),
			"Industry" => ("colonies", Loc.T("Survey first, then deploy a powered mine, storage and a launch pad on the target world. In resource-limited worlds, production fills storage over simulation time; each local launch consumes real stock.")),
			"Surveying" => ("colonies", Loc.T("Bring a working scanner and electric power. Operate it at the target world to reveal a real ore region, then use that survey to choose a mining site.")),
			"Transport" => ("construction", Loc.T("Load at least 100 kg of stored equipment before launch and keep it aboard through landing. Installed vehicle parts do not count as stored cargo.")),
			"Interstellar" => ("interstellar", Loc.T("Plan fuel, electric power and crew support for a persistent expedition. Check the requested destination and outcome; departure alone does not complete an arrival or homecoming contract.")),
			_ => ("navigation", Loc.T("Use flight data and the map to check each objective. Training offers supplied practice flights without spending this world's resources.")),
		};
		var disclosure = UiKit.Disclosure(Loc.T("HINTS AND PRACTICE"), false);
		content.AddChild(disclosure);
		disclosure.Body.AddChild(UiKit.BodyLabel(text, 13, AppTheme.TextSecondary));
		var button = UiKit.DialogButton(Loc.T("RELATED TRAINING"), () =>
		{
			if (_preview || SharedProgramSession is not null) return;
			TrainingHandoff.PendingTopicId = topic;
			TrainingHandoff.ReturnTo = new TrainingHandoff.ReturnContext("res://scenes/career_hub.tscn", _save!.Name);
			GetTree().ChangeSceneToFile("res://scenes/training.tscn");
		});
		button.Disabled = _preview || SharedProgramSession is not null;
		disclosure.Body.AddChild(button);
		if (SharedProgramSession is not null)
			disclosure.Body.AddChild(UiKit.BodyLabel(Loc.T("Leave the shared world before starting a separate Training exercise."), 11, AppTheme.TextSecondary));
	}

	private WorldState ProgramPreviewWorld()
	{
		_programPreviewWorld ??= SavegameAdapter.FromSavegame(_save!);
		_programPreviewWorld.Progression.Program = _save!.Program!.Restore();
		_programPreviewWorld.MissionStates = _save.MissionStates;
		return _programPreviewWorld;
	}

	private void BuildProgramOffers(ProgramState program)
	{
		var categories = new[] { Loc.Mark("All") }.Concat(
			ProgramContractCatalog.ForWorld(ProgramPreviewWorld()).All.Select(def => def.Category).Distinct())
			.ToArray();
		var filters = new HBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
		filters.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(8f)));
		var search = new LineEdit { Name = "ContractSearch", PlaceholderText = Loc.T("Find a mission or destination"), Text = _contractSearch,
			SizeFlagsHorizontal = SizeFlags.ExpandFill };
		UiKit.ApplySearchField(search, default, 14);
		filters.AddChild(search);
		filters.AddChild(UiKit.DialogButton(Loc.T("CATEGORY"), () =>
		{
			var picker = UiModal.Open(this, Loc.T("MISSION CATEGORY"), 480);
			foreach (var category in categories)
				picker.Content.AddChild(UiKit.ActionRow("", Loc.T(category), () =>
				{
					_contractCategory = category;
					_contractVisibleCount = 20;
					picker.Close(); RefreshBody();
				}));
		}));
		_body.AddChild(filters);
		var results = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
		_body.AddChild(results);
		if (_contractCategory != "All") results.AddChild(UiKit.SectionLabel(Loc.T(_contractCategory)));
		var rowsBox = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
		results.AddChild(rowsBox);
		Action refreshOffers = null!; // assigned below, once visibility reacts to filter changes
		var showMore = UiKit.DialogButton(Loc.T("SHOW MORE"), () => { _contractVisibleCount += 20; refreshOffers(); });
		results.AddChild(showMore);
		var empty = UiKit.BodyLabel(Loc.T("No missions match these filters. Choose another category or clear the search."));
		results.AddChild(empty);
		var definitions = ProgramContractCatalog.ForWorld(ProgramPreviewWorld()).All;
		// One row per definition, built on demand. Rows that never come on screen
		// are never built.
		var rows = new Control[definitions.Count];
		refreshOffers = () =>
		{
			int matching = 0;
			int rendered = 0;
			bool visibleRow = false;
			for (int i = 0; i < definitions.Count; i++)
			{
				var definition = definitions[i];
				bool match = (_contractCategory == "All" || definition.Category == _contractCategory)
					&& (string.IsNullOrWhiteSpace(_contractSearch)
						|| definition.Title.Contains(_contractSearch, StringComparison.OrdinalIgnoreCase)
						|| definition.Summary.Contains(_contractSearch, StringComparison.OrdinalIgnoreCase));
				ProgramContractOffer? offer = match ? CachedOffer(program, definition) : null;
				match = match && offer!.Refusal is not ProgramContractRefusal.UnknownContract;
				bool visible = match && ++matching <= _contractVisibleCount;
				var row = rows[i];
				if (visible && row is null && offer is not null)
				{
					var shownOffer = offer;
					row = rows[i] = UiKit.DetailActionRow("", Loc.T(definition.Title), Loc.T(definition.Summary),
						() => OpenProgramOffer(definition), shownOffer.CanAccept ? Loc.T("View contract") : Loc.F("View · {0}", ContractRefusal(shownOffer)),
						trailingIcon: LucideIcons.ChevronRight);
					rowsBox.AddChild(row);
					rowsBox.MoveChild(row, rendered);
				}
				if (row is not null) { rendered++; if (row.Visible != visible) row.Visible = visible; visibleRow |= visible; }
			}
			rowsBox.Visible = visibleRow;
			showMore.Visible = matching > _contractVisibleCount;
			empty.Visible = matching == 0;
		};
		bool refreshQueued = false;
		search.TextChanged += value => { _contractSearch = value; _contractVisibleCount = 20; if (refreshQueued) return; refreshQueued = true;
			Callable.From(() => { refreshQueued = false; if (GodotObject.IsInstanceValid(results)) refreshOffers(); }).CallDeferred(); };
		refreshOffers();
	}

	private ProgramContractOffer CachedOffer(ProgramState program, ProgramContractDef definition)
	{
		if (!ReferenceEquals(_offerCacheProgram, _save!.Program)) { _offerCache.Clear(); _offerCacheProgram = _save.Program; }
		if (!_offerCache.TryGetValue(definition.Id, out var offer))
			// Cache only NEW computations under this program reference — never
			// mutate a previously returned value.
			_offerCache[definition.Id] = offer = ProgramContracts.Offer(program, definition);
		return offer;
	}

	private static string ContractRefusal(ProgramContractOffer offer) => offer.Refusal switch
	{
		ProgramContractRefusal.SlotsFull => Loc.T("3 active"),
		ProgramContractRefusal.ResearchRequired => Loc.T("Research needed"),
		ProgramContractRefusal.MilestoneRequired => Loc.T("Milestone needed"),
		_ => offer.Refusal.ToString(),
	};

	private void OpenProgramOffer(ProgramContractDef definition)
	{
		var program = _save!.Program!.Restore();
		var offer = ProgramContracts.Offer(program, definition);
		var modal = UiModal.Open(this, Loc.T(definition.Title).ToUpperInvariant(), 560);
		modal.Content.AddChild(UiKit.BodyLabel(Loc.T(definition.Summary)));
		if (definition.RequiresNewFlight)
			modal.Content.AddChild(UiKit.BodyLabel(Loc.T("Accept this contract before the flight begins. A flight already underway cannot earn its reward."), 13, AppTheme.TextSecondary));
		foreach (var objective in definition.Objectives)
			modal.Content.AddChild(UiKit.BodyLabel(ProgramContractPresentation.DescribeObjective(objective, ProgramPreviewWorld().SolarSystem.LengthScale), 13, AppTheme.TextSecondary));
		modal.Content.AddChild(UiKit.FactsGrid((Loc.T("Funds"), !program.Rules.Funding ? Loc.T("Funding off") : Loc.F("{0:N0} credits", definition.Reward.Funds)),
			(Loc.T("Science"), !program.Rules.Research ? Loc.T("Research off") : $"{definition.Reward.Science:N0}")));
		AddContractHelp(modal.Content, definition);
		foreach (var id in offer.MissingTechnologyIds)
			modal.Content.AddChild(UiKit.BodyLabel(Loc.F("Research {0}", Loc.T(ProgramResearchCatalog.Stock.TryById(id)?.Title ?? id)), 13));
		if (offer.MissingMilestoneIds.Count > 0)
		{
			var milestones = ProgramContractCatalog.ForWorld(ProgramPreviewWorld());
			foreach (var id in offer.MissingMilestoneIds)
				modal.Content.AddChild(UiKit.BodyLabel(Loc.F("Complete {0}", Loc.T(milestones.Milestones.FirstOrDefault(item => item.Id == id)?.Title ?? id)), 13));
		}
		if (!offer.CanAccept)
		{
			modal.Content.AddChild(UiKit.BodyLabel(offer.Refusal == ProgramContractRefusal.SlotsFull ? Loc.T("Complete or cancel an active contract to free a slot.") : ContractRefusal(offer), 13));
			return;
		}
		modal.AddAction(Loc.T("ACCEPT CONTRACT"), () =>
		{ if (RunProgramAction(ProgramActionKind.AcceptContract, definition.Id)) modal.Close(); }, primary: true);
	}
	public override void _Input(InputEvent @event)
	{
		if (!AppTheme.IsMobile || UiModal.IsBlockingInput) return; int pointer = MouseSwipePointer;
		if (@event is InputEventScreenTouch touch)
		{
			if (touch.Pressed && _swipePointer == SwipeNone && GetGlobalRect().HasPoint(touch.Position))
			{ _swipePointer = touch.Index; _swipeOrigin = touch.Position; _swipeConsumed = false; return; }
			if (!touch.Pressed && touch.Index == _swipePointer) { _swipePointer = SwipeNone; return; }
		}
		else if (@event is InputEventScreenDrag drag)
		{ if (drag.Index == _swipePointer) TrySwipeTab(drag.Position); }
		else if (@event is InputEventMouseButton button && button.ButtonIndex == MouseButton.Left)
		{
			if (button.Pressed && _swipePointer == SwipeNone && GetGlobalRect().HasPoint(button.Position))
			{ _swipePointer = pointer; _swipeOrigin = button.Position; _swipeConsumed = false; return; }
			if (!button.Pressed && _swipePointer == pointer) _swipePointer = SwipeNone;
		}
		else if (@event is InputEventMouseMotion motion && _swipePointer == MouseSwipePointer) TrySwipeTab(motion.Position);
	}
	private void TrySwipeTab(Vector2 viewportPos)
	{
		if (_swipeConsumed) return; var delta = viewportPos - _swipeOrigin; if (Mathf.Abs(delta.X) < AppTheme.S(SwipeMinPx)) return; if (Mathf.Abs(delta.X) < Mathf.Abs(delta.Y) * 1.4f) return;
		_swipeConsumed = true; int next = (int)_tab + (delta.X < 0 ? 1 : -1); if (next < 0 || next > (int)Tab.Fleet) return; ShowTab((Tab)next);
	}
	public override void _Ready()
	{
		MusicAudio.Instance?.StartMenuMusic();
		AppTheme.SetMenuContext(true);
		AppTheme.ApplyTo(this);
		AddToGroup("responsive_ui");
		BindSceneNodes();
		BackShortcut.Attach(this, _page.BackButton);
		CareerHubHandoff.ConsumeDestination();
		bool initialFleet = CareerHubHandoff.PendingFleet;
		CareerHubHandoff.PendingFleet = false;
		_saveName = CareerHubHandoff.Consume() ?? "";
		_programSharedSession = CareerHubHandoff.ConsumeSharedSession();
		var preview = CareerHubHandoff.ConsumePreview();
		try
		{
			if (_programSharedSession is not null)
			{
				if (!ReferenceEquals(Bootstrap.Session, _programSharedSession) || !_programSharedSession.IsNetworked)
					throw new InvalidOperationException("The shared world is no longer connected.");
				string? provenance = _programSharedSession.SaveName ?? (_programSharedSession.Client?.HostName is { Length: > 0 } host ? Loc.F("Shared program · {0}", host) : Loc.T("Shared program"));
				_saveName = string.IsNullOrWhiteSpace(provenance) ? Loc.T("Shared program") : provenance;
				_save = _programSharedSession.BuildSave(_saveName, false);
				_programWasNetworkBound = true;
			}
			else if (preview is not null)
			{
				_save = CareerProgramMigration.Upgrade(preview);
				_saveName = preview.Name;
				_preview = true;
			}
			else
			{
				if (_saveName.Length == 0) { GoToMenu(); return; }
				var active = Bootstrap.Session;
				if (active is not null && active.IsNetworked && active.IsBoundTo(_saveName))
					_save = active.BuildSave(_saveName, false);
				else
				{
					if (!_store.Exists(_saveName)) { GoToMenu(); return; }
					_save = CareerProgramMigration.Upgrade(_store.Load(_saveName));
				}
			}
			if (!HasProgramSurface(_save!)) { GoToMenu(); return; }
			if (_save!.Program is null && _save.RecoveredCrafts.Count > 0)
				_save = _save with { Program = ProgramSave.Capture(new ProgramState(ProgramRules.Sandbox)) };
			if (SharedProgramSession is null) WorldContent.EnsureActive(_save!);
			// A fleet-only program with no rules opens on its Fleet tab.
			_tab = initialFleet || (_save!.Mode != "story" && _save.RecoveredCrafts.Count > 0 && !_save.Program!.Rules.Research
				&& !_save.Program.Rules.Contracts && !_save.Program.Rules.Funding
				&& !_save.Program.Rules.ResourceLimits) ? Tab.Fleet : Tab.Overview;
			Rebuild();
			AttachFleetAuthorityUpdates();
			AttachProgramAuthorityUpdates();
		}
		catch (Exception exception)
		{
			var error = UiModal.Open(this, Loc.T("COULD NOT OPEN PROGRAM"), 560);
			error.Content.AddChild(UiKit.BodyLabel(Loc.T(exception.Message)));
			error.AddAction(Loc.T("MAIN MENU"), () => { error.Close(); GoToMenu(); }, primary: true);
		}
	}

	public override void _ExitTree()
	{
		DetachFleetAuthorityUpdates();
		DetachProgramAuthorityUpdates();
	}

	private static bool HasProgramSurface(Savegame save)
		=> save.Mode == "story" || save.RecoveredCrafts.Count > 0
			|| save.Program is { Rules: { Research: true } or { Contracts: true } or { Funding: true } or { ResourceLimits: true } };

	public void RefreshResponsiveLayout() => Rebuild();

	private void BindSceneNodes()
	{
		_rootMargin = GetNode<MarginContainer>("RootMargin");
		_page = GetNode<MenuPage>("RootMargin/Frame/Page");
		_page.SetHeader(Loc.T("PROGRAM HQ"), ReturnFromProgramHub, "back");
		_scroll = _page.Scroll; _body = _page.Body;
		_xp = UiKit.MonoLabel("", 12, AppTheme.TextSecondary);
		_page.HeaderActions.AddChild(_xp);
		_tabsHost.SizeFlagsHorizontal = SizeFlags.ExpandFill; _page.Toolbar.AddChild(_tabsHost);
	}

	private void Rebuild()
	{
		if (_save?.Program is null) return;
		AppTheme.ApplyTo(this);
		MenuPage.ApplyHostMargins(_rootMargin, true);
		UiKit.ApplyMonoLabel(_xp, 12, AppTheme.TextPrimary);
		_xp.MouseFilter = MouseFilterEnum.Stop;
		_xp.VerticalAlignment = VerticalAlignment.Center; _xp.AutowrapMode = TextServer.AutowrapMode.Off;
		BuildTabs(); RefreshBody();
	}

	private void BuildTabs()
	{
		ClearChildren(_tabsHost); _page.ToolbarSeatsOnRule = true; _page.ShowHeaderRule = true;
		_tabsHost.AddChild(UiKit.TabRow([Loc.T("OVERVIEW"), Loc.T("MISSIONS"), Loc.T("RESEARCH"), Loc.T("FLEET")], (int)_tab, index => ShowTab((Tab)index), false, false, false));
	}
	private void ShowTab(Tab tab)
	{ if (_tab == tab) return;
		_tab = tab; BuildTabs(); _scroll.ScrollVertical = 0; RefreshBody(); }

	private void RefreshBody()
	{
		// Campaign saves may reach this hub as vehicle-only facilities. Give that
		// recovered state a complete Program before rendering its created tabs.
		if (_save is not null && _save.Program is null && _save.RecoveredCrafts.Count > 0)
			_save = _save with { Program = ProgramSave.Capture(new ProgramState(ProgramRules.Sandbox)) };
		if (_save?.Program is null) { if (!_preview) GoToMenu(); return; }
		ClearChildren(_body); ClearChildren(_page.Footer); RefreshProgramHub(); _body.AddChild(UiKit.Spacer(12));
	}

	private static void ClearChildren(Node parent)
	{
		foreach (var child in parent.GetChildren()) { parent.RemoveChild(child); child.QueueFree(); }
	}

	private void GoToMenu()
	{
		LoadingCurtain.ChangeScene(this, "res://scenes/main_menu.tscn", Loc.T("Main menu"));
	}

	private void ReturnFromProgramHub()
	{
		if (SharedProgramSession is not null) { ResumeProgramFlight(); return; }
		GoToMenu();
	}

	// Development-only screenshot fixtures; player navigation cannot reach these methods.
	public void DevShowOpenWorld() => DevShow(Tab.Overview);
	public void DevShowDiscoveries() => DevShow(Tab.Research);
	public void DevExpandEarthDiscoveries() => DevShow(Tab.Research);
	public void DevShowSmallBodyDiscoveries() => DevShow(Tab.Research);
	public void DevShowResumableMission() => DevShow(Tab.Missions);
	public void DevSelectProgramMission(string? missionId) => DevShow(Tab.Missions);
	public void DevShowWorldStatistics() { DevShow(Tab.Overview); var program = _save!.Program!.Restore(); var modal = UiModal.Open(this, "WORLD RECORD", 560); modal.Content.AddChild(UiKit.FactsGrid(("Launches", _save.LaunchCount.ToString()), ("Live vehicles", _save.Vessels.Count.ToString()), ("Recovered vehicles", _save.RecoveredCrafts.Count.ToString()), ("Milestones", program.Milestones.Completed.Count.ToString()), ("Simulation time", $"{_save.SimTime:N0} s"))); modal.AddAction("CLOSE", modal.Close, primary: true); }
	public void DevOpenRecommendedBriefing() { DevShow(Tab.Missions); var program = _save!.Program!.Restore(); var recommended = ProgramContractCatalog.ForWorld(ProgramPreviewWorld()).All.FirstOrDefault(definition => ProgramContracts.Offer(program, definition).CanAccept); if (recommended is not null) OpenProgramOffer(recommended); }
	public void DevOpenBriefing(string? missionId) => DevOpenRecommendedBriefing();
	public void DevShowCheckpointRecovery() { DevShow(Tab.Missions); var modal = UiModal.Open(this, "PRESERVED CHECKPOINT", 560); modal.Content.AddChild(UiKit.BodyLabel("An unsupported saved exercise remains preserved. Choose a current exercise from Training to practice again.")); modal.AddAction("CLOSE", modal.Close, primary: true); }
	private void DevShow(Tab tab) { _tab = tab; Rebuild(); }
	public void DevShowFleet() => DevShow(Tab.Fleet);
	public async void DevScrollFleetToEnd()
	{ DevShowFleet(); await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame); await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame); if (IsInsideTree()) _scroll.ScrollVertical = (int)_scroll.GetVScrollBar().MaxValue; }
	public void DevShowFleetServices(bool suit = false, bool refitted = false) { DevShowFleet(); var stored = suit ? _save!.RecoveredCrafts.FirstOrDefault(item => string.Equals(item.Craft.Kind, "astronaut", StringComparison.OrdinalIgnoreCase)) : refitted ? _save!.RecoveredCrafts.FirstOrDefault(item => item.Id == "inspection-refit") : _save!.RecoveredCrafts.FirstOrDefault(); if (stored is not null) OpenRecoveredCraft(stored.Id, inspectionPreview: true); }

	private void AttachFleetAuthorityUpdates()
	{
		var client = SharedProgramSession?.Client;
		if (client is null) return;
		_fleetAuthorityClient = client;
		client.RecoveredOperationCompleted += OnFleetAuthorityCompleted;
	}

	private void DetachFleetAuthorityUpdates()
	{
		if (_fleetAuthorityClient is not null)
			_fleetAuthorityClient.RecoveredOperationCompleted -= OnFleetAuthorityCompleted;
		_fleetAuthorityClient = null;
	}

	private void OnFleetAuthorityCompleted(string id, string operation, string? error)
	{
		if (!IsInsideTree()) return;
		if (error is not null) { ShowFleetError(error); return; }
		var active = SharedProgramSession; if (active is null) return;
		try
		{
			_save = active.BuildSave(_save!.Name, false);
			_programPreviewWorld = null; RefreshBody();
			if (operation == "fleet-reuse") LoadingCurtain.ChangeScene(this, "res://scenes/flight.tscn", Loc.T("Recovered vehicle"));
		}
		catch (Exception exception) { ShowFleetError(exception.Message); }
	}
	private void BuildFleetInventory(ProgramState program)
	{
		var vehicles = _save!.Vessels.Where(vessel => !string.Equals(vessel.Kind, nameof(VesselKind.Asteroid), StringComparison.OrdinalIgnoreCase)
			&& !string.Equals(vessel.Kind, nameof(VesselKind.Debris), StringComparison.OrdinalIgnoreCase)).ToArray();
		var crossingIds = _save.InterstellarVessels.Select(vessel => vessel.VesselId).ToHashSet(StringComparer.Ordinal);
		var active = vehicles.Where(vessel => vessel.FormationId is not null || crossingIds.Contains(vessel.Id)).ToArray();
		var inSystem = vehicles.Where(vessel => vessel.FormationId is null && !crossingIds.Contains(vessel.Id)
			&& vessel.StarSystemId == _save.CurrentStarSystemId).ToArray();
		var dormant = vehicles.Where(vessel => vessel.FormationId is null && !crossingIds.Contains(vessel.Id)
			&& vessel.StarSystemId != _save.CurrentStarSystemId).ToArray();
		_body.AddChild(UiKit.SectionLabel(Loc.T("CURRENT STAR SYSTEM")));
		if (inSystem.Length == 0) _body.AddChild(UiKit.BodyLabel(Loc.T("No vehicles are deployed in the current star system.")));
		foreach (var vehicle in inSystem) AddFleetVehicleRow(vehicle, false);
		if (dormant.Length > 0)
		{
			_body.AddChild(UiKit.SectionLabel(Loc.T("OTHER STAR SYSTEMS")));
			_body.AddChild(UiKit.BodyLabel(Loc.T("These vehicles remain in this world. Open a vehicle to resume its star system.")));
			foreach (var vehicle in dormant) AddFleetVehicleRow(vehicle, true);
		}
		if (active.Length > 0)
		{
			_body.AddChild(UiKit.SectionLabel(Loc.T("BETWEEN STARS")));
			foreach (var vehicle in active)
				_body.AddChild(UiKit.DetailActionRow("", string.IsNullOrWhiteSpace(vehicle.Name) ? Loc.T("Vehicle") : vehicle.Name,
					vehicle.FormationId is null ? Loc.T("Interstellar journey") : Loc.T("Waiting interstellar formation"),
					() => ResumeProgramFlight(vehicle.Id), Loc.T("Open vehicle")));
		}
		_body.AddChild(UiKit.SectionLabel(Loc.T("RECOVERED VEHICLES")));
		_body.AddChild(UiKit.BodyLabel(Loc.T("Recover a safely returned craft to retain its surviving parts, propellant, crew, spares and flight wear. Reuse moves that same craft back to its local pad.")));
		if (_save.RecoveredCrafts.Count == 0) _body.AddChild(UiKit.BodyLabel(Loc.T("No recovered vehicles are in storage.")));
		foreach (var stored in _save.RecoveredCrafts)
			_body.AddChild(UiKit.DetailActionRow("", stored.Craft.Name, Loc.F("Stored on {0} · {1} parts",
				stored.BodyId, stored.Craft.Blueprint.Parts.Count), () => OpenRecoveredCraft(stored.Id),
				Loc.T("Services and reuse")));
	}
	private void AddFleetVehicleRow(VesselSnapshot vessel, bool otherSystem)
	{
		string state = vessel.Sleeping ? Loc.T("Parked")
			: vessel.Structure?.Bonds.Any(bond => string.Equals(bond.Kind, "dock", StringComparison.OrdinalIgnoreCase)) == true
				? Loc.T("Docked assembly") : Loc.T("Vehicle");
		string detail = $"{state} · {vessel.PrimaryBodyId}";
		if (otherSystem)
		{
			bool shared = SharedProgramSession is not null;
			detail += shared ? $" · {vessel.StarSystemId}"
				: Loc.F(" · Dormant system {0}", vessel.StarSystemId);
		}
		var captured = vessel;
		_body.AddChild(UiKit.DetailActionRow("", string.IsNullOrWhiteSpace(vessel.Name) ? Loc.T("Vehicle") : vessel.Name,
			detail, () => ResumeProgramFlight(captured.Id), Loc.T("Open vehicle")));
	}
	private async void OpenRecoveredCraft(string id, bool inspectionPreview = false)
	{
		if (_programWasNetworkBound && SharedProgramSession is null)
		{ ShowFleetError(Loc.T("Reconnect to the shared world before opening Fleet.")); return; }
		if ((_preview && !inspectionPreview) || _fleetBusy) return; _fleetBusy = true;
		var curtain = LoadingCurtain.Hold(this, Loc.T("OPENING VEHICLE"));
		try
		{
			var source = _save!; var world = SharedProgramSession?.World ?? await Task.Run(() => SavegameAdapter.FromSavegame(source));
			if (!IsInsideTree() || !world.RecoveredCrafts.TryGetValue(id, out var stored)) return;
			var localPlayerKey = SharedProgramSession?.LocalPlayerKey;
			var modal = UiModal.Open(this, stored.Craft.Name.ToUpperInvariant(), 650);
			double fuelTotal = stored.Craft.State.TankFuelKg.Values.Sum();
			int crewAboard = stored.Craft.State.CrewByPart.Values.Sum(c => c.Count) + (stored.Craft.State.Astronaut is { IsDead: false } ? 1 : 0);
			int stored_item_count = stored.Craft.State.InventoryByPart.Values.Sum(items => items.Sum(i => i.Count));
			var facts = UiKit.FactsGrid((Loc.T("Location"), Loc.T(world.SolarSystem.TryById(stored.BodyId)?.DisplayName ?? stored.BodyId)),
				(Loc.T("Tank contents"), $"{fuelTotal:N1} kg"), (Loc.T("Crew aboard"), crewAboard.ToString()));
			if (AppTheme.IsMobile && !AppTheme.IsPortrait) facts.Columns = 6;
			modal.Content.AddChild(facts);
			var services = new GridContainer { Columns = AppTheme.IsPortrait ? 1 : 2, SizeFlagsHorizontal = SizeFlags.ExpandFill };
			services.AddThemeConstantOverride("h_separation", Mathf.RoundToInt(AppTheme.S(8f)));
			services.AddThemeConstantOverride("v_separation", Mathf.RoundToInt(AppTheme.S(8f)));
			modal.Content.AddChild(services);
			var notices = new HashSet<string>(StringComparer.Ordinal);
			foreach (var service in new[] { RecoveredCraftService.Refuel, RecoveredCraftService.Repair, RecoveredCraftService.Sell, RecoveredCraftService.Scrap })
			{
				var quote = world.QuoteRecoveredService(id, localPlayerKey, service);
				string cost = service == RecoveredCraftService.Sell ? Loc.F(" +{0:N0} cr", quote.SaleValue)
					: quote.FundsCost > 0 ? Loc.F(" · {0:N0} cr", quote.FundsCost) : "";
				var button = UiKit.OutlinedButton((service == RecoveredCraftService.Scrap ? Loc.T("RECYCLE TO COLONY STOCK")
					: Loc.T(service switch { RecoveredCraftService.Refuel => Loc.Mark("REFUEL"),
						RecoveredCraftService.Repair => Loc.Mark("REPAIR"),
						RecoveredCraftService.Sell => Loc.Mark("SELL"), _ => Loc.Mark("RECYCLE") })) + cost,
					() => { modal.Close(); ConfirmFleetService(id, stored.ServiceRevision, service, quote); });
				button.Disabled = inspectionPreview || !quote.Allowed; button.TooltipText = quote.Refusal is { } refusal ? Loc.T(refusal)
					: service == RecoveredCraftService.Repair ? Loc.T("Clean surviving parts and repack parachutes. Missing parts require a refit.") : "";
				button.SizeFlagsHorizontal = SizeFlags.ExpandFill; services.AddChild(button);
				if (!quote.Allowed) notices.Add(Loc.T(quote.Refusal ?? "Service unavailable."));
			}
			foreach (string notice in notices)
				modal.Content.AddChild(UiKit.BodyLabel(notice, 11, AppTheme.TextSecondary));
			var details = UiKit.Disclosure(Loc.T("VEHICLE DETAILS"), false);
			modal.Content.AddChild(details);
			if (inspectionPreview) details.Body.AddChild(UiKit.BodyLabel(Loc.T("Read-only inspection fixture. Vehicle actions are disabled."), 13));
			details.Body.AddChild(UiKit.FactsGrid((Loc.T("Star system"), stored.StarSystemId),
				(Loc.T("Surviving parts"), stored.Craft.Structure.PartCount.ToString()),
				(Loc.T("Packed spares"), stored_item_count.ToString()),
				(Loc.T("Scorched parts"), stored.Craft.State.PartScorch.Count.ToString())));
			details.Body.AddChild(UiKit.BodyLabel(Loc.T("Reuse keeps the current physical state. Refuel and repair are separate services. A refit buys added or replaced hardware and keeps removed parts in storage."), 13, AppTheme.TextSecondary));
			if (stored.Craft.Kind == VesselKind.Player)
				modal.AddAction(Loc.T("REFIT"), () => { modal.Close(); OpenRecoveredRefit(stored); }).Disabled = inspectionPreview;
			else
				details.Body.AddChild(UiKit.BodyLabel(Loc.T("Recovered suits retain their astronaut. Reuse the suit directly; spacecraft refits cannot replace a living astronaut."), 13));
			modal.AddAction(Loc.T("REUSE VEHICLE"), () => { modal.Close(); RunFleetChange(id, stored.ServiceRevision, null, true); }, true)
				.Disabled = inspectionPreview;
		}
		catch (Exception exception) { ShowFleetError(exception.Message); }
		finally { _fleetBusy = false; LoadingCurtain.Release(curtain); }
	}
	private void ConfirmFleetService(string id, long revision, RecoveredCraftService service, RecoveredCraftQuote quote)
	{ if (service is not (RecoveredCraftService.Sell or RecoveredCraftService.Scrap)) { RunFleetChange(id, revision, service); return; }
		var modal = UiModal.Open(this, service == RecoveredCraftService.Sell ? Loc.T("SELL RECOVERED VEHICLE") : Loc.T("RECYCLE RECOVERED VEHICLE"), 560);
		modal.Content.AddChild(UiKit.BodyLabel(service == RecoveredCraftService.Sell ? Loc.F("Sell the stored vehicle for {0:N0} credits? Its hardware leaves your fleet.", quote.SaleValue)
			: Loc.T("Dismantle the stored vehicle into its actual materials and tank contents? The colony must have enough free storage."))); modal.AddAction(Loc.T("CANCEL"), modal.Close);
		modal.AddAction(service == RecoveredCraftService.Sell ? Loc.T("SELL") : Loc.T("RECYCLE"), () => { modal.Close(); RunFleetChange(id, revision, service); }, true, true); }
	private async void RunFleetChange(string id, long revision, RecoveredCraftService? service, bool reuse = false)
	{ if (_programWasNetworkBound && SharedProgramSession is null)
		{ ShowFleetError(Loc.T("Reconnect to the shared world before servicing this vehicle.")); return; }
		if (_preview || _fleetBusy) return; _fleetBusy = true; var curtain = LoadingCurtain.Hold(this, reuse ? Loc.T("REUSING VEHICLE") : Loc.T("SERVICING VEHICLE"));
		try
		{ var activeSharedSession = SharedProgramSession;
			if (activeSharedSession is not null)
			{ if (activeSharedSession.Client is { } client)
				{
					client.RequestRecoveredCraftOperation(id, revision,
						reuse ? "reuse" : service!.Value.ToString().ToLowerInvariant(), null);
					return;
				}
				// The host holds the coordinator in-process and applies the
				// revision-checked edit to its own world directly.
				string? error = null;
				if (activeSharedSession.Host is not { } operatingHost
					|| !operatingHost.OperateRecoveredCraftAsHost(id, revision,
						reuse ? "reuse" : service!.Value.ToString().ToLowerInvariant(), null, out error))
					throw new InvalidOperationException(error ?? "Vehicle service is unavailable.");
				_save = activeSharedSession.BuildSave(_save!.Name, false);
			}
			else
			{
				string? savePath = _save!.Name; var save = await Task.Run(() => { var captured = _store.Load(savePath); var world = SavegameAdapter.FromSavegame(captured);
					if (!(reuse ? SavegameAdapter.TryDeployRecoveredCraft(world, id, null, revision, out var error) : world.TryServiceRecoveredCraft(id, null, revision, service!.Value, out error)))
						throw new InvalidOperationException(error ?? "The stored craft changed."); var updated = FleetSaveCapture.CaptureFleetSave(captured, world); _store.Save(updated); return updated; });
				_save = save;
			}
			if (!IsInsideTree()) return; RefreshBody();
			if (reuse) { SaveHandoff.PendingSaveName = _save!.Name; BuilderHandoff.PendingBlueprint = null; LoadingCurtain.ChangeScene(this, "res://scenes/flight.tscn", "Recovered vehicle"); }
		}
		catch (Exception exception) { if (IsInsideTree()) ShowFleetError(exception.Message); }
		finally { _fleetBusy = false; LoadingCurtain.Release(curtain); }
	}
	private void OpenRecoveredRefit(RecoveredCraft craft)
	{ if (_programWasNetworkBound && SharedProgramSession is null)
		{ ShowFleetError(Loc.T("Reconnect to the shared world before refitting this vehicle.")); return; }
		var activeSharedSession = SharedProgramSession;
		if (activeSharedSession is not null)
		{ PrepareSharedProgramBuilder(activeSharedSession); BuilderHandoff.PendingRecoveredCraftSession = activeSharedSession; }
		else { SaveHandoff.PrepareBuilderForSave(_save!); BuilderHandoff.PendingRecoveredCraftSession = null; }
		BuilderHandoff.PendingBlueprint = craft.Craft.Blueprint.With(spares: Array.Empty<PackedSpare>());
		BuilderHandoff.PendingRecoveredCraftId = craft.Id;
		BuilderHandoff.PendingRecoveredCraftRevision = craft.ServiceRevision;
		BuilderHandoff.PendingSpawnBodyId = craft.BodyId; BuilderHandoff.PendingReplaceVesselId = null;
		LoadingCurtain.ChangeScene(this, "res://scenes/builder.tscn", Loc.T("Refit recovered vehicle"));
	}
	private void ShowFleetError(string message) { var modal = UiModal.Open(this, Loc.T("VEHICLE SERVICE"), 560); modal.Content.AddChild(UiKit.BodyLabel(Loc.T(message))); modal.AddAction(Loc.T("CLOSE"), modal.Close, primary: true); }

	private bool CanContinueProgramFlight => !_save!.IsPreFlight && (_save.InterstellarVessels.Count > 0
		|| _save.HasPlayerVessel && !_save.HasNoFocusAmongLoadedCraft);

	private void RefreshProgramHub()
	{ var program = _save!.Program!.Restore(); _xp.Text = program.Rules.Funding ? Loc.F("{0:N0} cr", program.Economy.Funds) : ""; _xp.TooltipText = Loc.T("Available launch funds"); switch (_tab)
		{ case Tab.Overview: BuildProgramOverview(program); break; case Tab.Missions: BuildProgramContracts(program); break;
			case Tab.Research: BuildProgramResearch(program); break; default: BuildProgramFleet(program); break; }
		if (_tab is Tab.Overview or Tab.Fleet) { _page.Footer.AddChild(MenuPage.FooterKey(UiKit.DialogButton(_save.IsPreFlight ? Loc.T("BUILD FIRST ROCKET") : Loc.T("BUILD"), BuildProgramRocket, !CanContinueProgramFlight))); if (CanContinueProgramFlight) _page.Footer.AddChild(MenuPage.FooterKey(UiKit.DialogButton(Loc.T("CONTINUE FLIGHT"), () => ResumeProgramFlight(), primary: true))); } }
	private void BuildProgramOverview(ProgramState program)
	{ _body.AddChild(UiKit.BodyLabel(_save!.Name, 18, AppTheme.TextPrimary)); _body.AddChild(UiKit.BodyLabel(Loc.T("Choose an objective, build a vehicle and explore. Your fleet stays in this world between flights."), color: AppTheme.TextSecondary));
		_body.AddChild(UiKit.FactsGrid((Loc.T("Funds"), program.Rules.Funding ? Loc.F("{0:N0} credits", program.Economy.Funds) : Loc.T("Unlimited")), (Loc.T("Science"), program.Rules.Research ? Loc.F("{0:N0} available", program.Economy.Science) : Loc.T("All technology available")), (Loc.T("Contracts"), program.Rules.Contracts ? Loc.F("{0} / 3 active", program.Contracts.Active.Count()) : Loc.T("Off")), (Loc.T("Milestones"), Loc.F("{0:N0} completed", program.Milestones.Completed.Count))));
		if (program.Economy.AdvanceDebt > 0)
			_body.AddChild(UiKit.BodyLabel(Loc.F("Outstanding advance debt: {0:N0} credits · 50% of future earnings repays this interest-free debt. Refunds and science are unaffected.", program.Economy.AdvanceDebt), 13, AppTheme.TextSecondary));
		// Reuse the summary Program computed once for the hub refresh instead of
		// restoring it again per visible overview row.
		if (program.Contracts.PinnedInstanceId is { } pinnedId && program.Contracts.Instances.TryGetValue(pinnedId, out var tracked))
			_body.AddChild(UiKit.DetailActionRow("", Loc.T(tracked.Title), Loc.T("Tracked objective"), () => ShowTab(Tab.OpenWorld),
				trailingIcon: LucideIcons.ChevronRight));
		else if (program.Rules.Contracts)
		{
			var available = ProgramContractCatalog.ForWorld(ProgramPreviewWorld()).All.FirstOrDefault(definition => ProgramContracts.Offer(program, definition).CanAccept);
			if (available is not null) { _body.AddChild(UiKit.SectionLabel(Loc.T("Next objective"))); _body.AddChild(UiKit.DetailActionRow("", Loc.T(available.Title), Loc.T(available.Summary) + Loc.F("\n{0:N0} credits · {1:N0} science", available.Reward.Funds, available.Reward.Science), () => OpenProgramOffer(available), Loc.T("View contract"), trailingIcon: LucideIcons.ChevronRight)); }
		}
		if (program.Rules.Research) _body.AddChild(UiKit.DetailActionRow("", Loc.T("Browse research"), program.Economy.Science > 0 ? Loc.F("{0:N0} science available to spend.", program.Economy.Science) : Loc.T("Flight milestones, surveys and returned samples earn science automatically."), () => ShowTab(Tab.Discoveries), Loc.T("View technologies")));
		BuildSponsoredFlightRow(program);
		_body.AddChild(UiKit.DetailActionRow("", Loc.T("Training"), SharedProgramSession is not null
			? Loc.T("Leave the shared world before opening isolated Training. Your shared session stays connected here.")
			: Loc.T("Practice any skill in a separate, supplied exercise."), SharedProgramSession is null ? () => { TrainingHandoff.ReturnTo = new TrainingHandoff.ReturnContext("res://scenes/career_hub.tscn", _save.Name); GetTree().ChangeSceneToFile("res://scenes/training.tscn"); } : null,
			SharedProgramSession is null ? Loc.T("View lessons") : Loc.T("Leave shared world first"),
			trailingIcon: SharedProgramSession is null ? LucideIcons.ChevronRight : null));
		foreach (var record in program.Milestones.Completed.Values.OrderByDescending(x => x.CompletedAtSimTime).Take(5)) _body.AddChild(UiKit.DetailActionRow("", Loc.T(record.Title), Loc.F("{0:N0} science · {1:N0} credits", record.ScienceAwarded, record.FundsAwarded), onPressed: null, status: Loc.T("Completed")));
	}
	private void BuildProgramContracts(ProgramState program)
	{ if (!program.Rules.Contracts) { _body.AddChild(UiKit.BodyLabel(Loc.T("Contracts are off in this world. Exploration milestones still record your achievements."))); return; }
		foreach (var contract in program.Contracts.Active) _body.AddChild(UiKit.DetailActionRow("", Loc.T(contract.Title), Loc.T(contract.Category), () => OpenActiveContract(contract), program.Contracts.PinnedInstanceId == contract.Id ? Loc.T("Tracked") : Loc.T("Active")));
		BuildProgramOffers(program); }
	private void OpenActiveContract(ProgramContractInstance contract)
	{ var modal = UiModal.Open(this, Loc.T(contract.Title).ToUpperInvariant(), 560); _save!.MissionStates.TryGetValue(contract.Id, out var state);
		var definition = ProgramContractCatalog.ForWorld(ProgramPreviewWorld()).TryById(contract.DefinitionId);
		if (definition is not null)
		{ modal.Content.AddChild(UiKit.BodyLabel(Loc.T(definition.Summary)));
			foreach (var objective in definition.Objectives) modal.Content.AddChild(UiKit.BodyLabel((state?.SatisfiedObjectiveIds.Contains(objective.Id) == true ? Loc.T("Completed: ") : Loc.T("To do: ")) + ProgramContractPresentation.DescribeObjective(objective, ProgramPreviewWorld().SolarSystem.LengthScale), 13, state?.SatisfiedObjectiveIds.Contains(objective.Id) == true ? AppTheme.Success : AppTheme.TextSecondary));
			AddContractHelp(modal.Content, definition); }
		bool tracked = _save.Program!.Contracts.PinnedInstanceId == contract.Id;
		modal.AddAction(tracked ? Loc.T("STOP TRACKING") : Loc.T("TRACK"), () => { if (RunProgramAction(ProgramActionKind.TrackContract, tracked ? null : contract.Id)) modal.Close(); }, !tracked);
		modal.AddAction(Loc.T("CANCEL CONTRACT"), () => { if (RunProgramAction(ProgramActionKind.CancelContract, contract.Id)) modal.Close(); }); }
	private void BuildProgramResearch(ProgramState program)
	{ if (!program.Rules.Research) { _body.AddChild(UiKit.BodyLabel(Loc.T("All technology is available in this world."))); return; }
		_body.AddChild(UiKit.BodyLabel(Loc.F("{0:N0} science available. Explore, operate instruments and return samples to earn more.", program.Economy.Science), color: AppTheme.TextSecondary));
		foreach (var branch in ProgramResearchCatalog.Stock.All.GroupBy(technology => technology.Branch))
		{ _body.AddChild(UiKit.SectionLabel(Loc.T(branch.Key)));
			foreach (var technology in branch) { bool researched = program.Economy.ResearchedTechnologyIds.Contains(technology.Id);
				var quote = ProgramResearch.Quote(program.Rules, program.Economy, technology.Id); string description = Loc.T(technology.Description);
				if (quote.Refusal == ProgramResearchRefusal.PrerequisitesMissing) description += "\n" + Loc.T(ProgramResearch.RefusalText(quote));
				_body.AddChild(UiKit.DetailActionRow("", Loc.T(technology.Title), description, () => OpenTechnology(technology),
					researched ? Loc.T("Researched · Details") : quote.CanPurchase ? Loc.F("Research · {0} science", quote.ScienceCost) : quote.Refusal == ProgramResearchRefusal.NotEnoughScience ? Loc.F("View · Need {0} science", quote.ScienceCost - quote.AvailableScience) : Loc.T("View requirements"),
					researched ? AppTheme.Success : AppTheme.TextSecondary, trailingIcon: LucideIcons.ChevronRight)); } } }
	private void OpenTechnology(ProgramResearchTechnology technology)
	{
		var program = _save!.Program!.Restore();
		var quote = ProgramResearch.Quote(program.Rules, program.Economy, technology.Id);
		var modal = UiModal.Open(this, Loc.T(technology.Title).ToUpperInvariant(), 560);
		modal.Content.AddChild(UiKit.BodyLabel(Loc.T(technology.Description)));
		modal.Content.AddChild(UiKit.FactsGrid((Loc.T("Cost"), Loc.F("{0:N0} science", quote.ScienceCost)), (Loc.T("Available"), Loc.F("{0:N0} science", quote.AvailableScience))));
		var hardware = ProgramResearchCatalog.Stock.HardwareForTechnology(technology.Id)
			.Select(choice => {
				var part = Core.Rocket.Parts.PartCatalog.TryById(choice.CatalogId);
				return part is null ? choice.CatalogId : Loc.T(part.Name);
			})
			.Distinct(StringComparer.Ordinal)
			.OrderBy(name => name, StringComparer.Ordinal)
			.ToArray();
		if (hardware.Length > 0)
		{
			if (hardware.Length > 8)
			{
				var details = UiKit.Disclosure(Loc.F("HARDWARE · {0} PART TYPES", hardware.Length), false);
				details.Body.AddChild(UiKit.BodyLabel(string.Join(", ", hardware), 13, AppTheme.TextSecondary));
				modal.Content.AddChild(details);
			}
			else
			{
				modal.Content.AddChild(UiKit.SectionLabel(Loc.T("Hardware")));
				modal.Content.AddChild(UiKit.BodyLabel(string.Join(", ", hardware), 13, AppTheme.TextSecondary));
			}
		}
		if (!quote.CanPurchase)
		{
			modal.Content.AddChild(UiKit.BodyLabel(Loc.T(ProgramResearch.RefusalText(quote)), 13, AppTheme.TextSecondary));
			return;
		}
		modal.AddAction(Loc.T("RESEARCH"), () => { if (RunProgramAction(ProgramActionKind.PurchaseResearch, technology.Id)) modal.Close(); }, primary: true);
	}
	private void BuildProgramFleet(ProgramState program) { BuildFleetInventory(program); }
	private bool SaveProgram(ProgramState program, IReadOnlyDictionary<string, MissionState>? missions = null)
	{ if (SharedProgramSession is not null || _programWasNetworkBound) { ShowProgramActionError(Loc.T("Shared program changes must be accepted by the host.")); return false; } var updated = _save! with { Program = ProgramSave.Capture(program), MissionStates = missions ?? _save.MissionStates };
		try { if (!_preview) _store.Save(updated); _save = updated; RefreshBody(); return true; }
		catch (Exception exception) { var failed = UiModal.Open(this, Loc.T("COULD NOT SAVE"), 520); failed.Content.AddChild(UiKit.BodyLabel(Loc.T(exception.Message))); return false; } }
	private void BuildProgramRocket()
	{ if (_preview) return; var activeSharedSession = SharedProgramSession; if (activeSharedSession is not null) PrepareSharedProgramBuilder(activeSharedSession); else SaveHandoff.PrepareBuilderForSave(_save!); BuilderHandoff.PendingBlueprint = _save!.LaunchBlueprint.Parts.Count > 0 ? _save.LaunchBlueprint : ProgramResearchCatalog.StarterBlueprint(); BuilderScene.SceneRequestedAtMs = (long)Time.GetTicksMsec();
		LoadingCurtain.ChangeScene(this, "res://scenes/builder.tscn"); }
	private void ResumeProgramFlight(string? vesselId = null)
	{ if (_preview) return;
		var activeSharedSession = SharedProgramSession;
		if (activeSharedSession is not null)
		{
			CareerHubHandoff.PendingFlightVesselId = vesselId;
			PrepareSharedProgramBuilder(activeSharedSession);
			BuilderHandoff.PendingProgression = null;
			BuilderHandoff.Consume();
			LoadingCurtain.ChangeScene(this, "res://scenes/flight.tscn");
			return;
		}
		if (!CanContinueProgramFlight) { BuildProgramRocket(); return; }
		if (vesselId is not null) { var switched = _save! with { ActiveVesselId = vesselId }; _store.Save(switched); _save = switched; }
		SaveHandoff.PendingSaveName = _save!.Name; LoadingCurtain.ChangeScene(this, "res://scenes/flight.tscn"); }

	// The singleplayer path to credits: a supplied sponsored flight.
	private void BuildSponsoredFlightRow(ProgramState program)
	{
		if (!program.Rules.Funding)
			return;
		// Supplied launches only ever change the singleplayer save. Never present
		// them against a shared authority.
		if (SharedProgramSession is not null || _programWasNetworkBound)
		{ BuildEmergencyAdvanceRow(); return; }
		_body.AddChild(UiKit.DetailActionRow("", Loc.T("Sponsored flight"),
			Loc.T("Earn 10,000 credits: fly a supplied rocket above 3 km and return its crew safely. About 4 minutes."),
			OpenSponsoredFlight, Loc.T("View flight"), trailingIcon: LucideIcons.ChevronRight));
	}

	private void OpenSponsoredFlight()
	{
		if (_preview)
			return;
		var store = new SponsoredAssignmentStore();
		SponsoredAssignmentAttempt? attempt = store.TryLoad(_save!.Name);
		var modal = UiModal.Open(this, Loc.T("SPONSORED FLIGHT"), 560);
		modal.Content.AddChild(UiKit.BodyLabel(Loc.F("Fly a supplied rocket above 3 km, then return its crew safely. Completing the flight pays 10,000 credits into {0}. Your fleet stays in its world while you work.", _save!.Name)));
		modal.Content.AddChild(UiKit.BodyLabel(Loc.T("No entry cost or research prerequisite. You can repeat this paid work whenever you need funds."), color: AppTheme.TextSecondary));
		ProgramSave? sponsoredFlightProgram = _save!.Program;
		if (sponsoredFlightProgram is not null && sponsoredFlightProgram.AdvanceDebt > 0)
			modal.Content.AddChild(UiKit.BodyLabel(Loc.F("Outstanding advance debt: {0:N0} credits. Half of this flight's payment repays debt until it is cleared.", sponsoredFlightProgram.AdvanceDebt), 13, AppTheme.TextSecondary));
		if (store.LoadWarning is { } warning)
			modal.Content.AddChild(UiKit.BodyLabel(Loc.T(warning), color: AppTheme.Warning));
		if (attempt is not null)
		{
			modal.AddAction(Loc.T("RESUME FLIGHT"), () => EnterSponsoredFlight(resume: true), primary: true);
			modal.AddAction(Loc.T("START AGAIN"), () => EnterSponsoredFlight(resume: false));
		}
		else
			modal.AddAction(Loc.T("START FLIGHT"), () => EnterSponsoredFlight(resume: false), primary: true);
	}

	private void EnterSponsoredFlight(bool resume)
	{
		try
		{
			SponsoredAssignmentHandoff.PendingSession = resume
				? SponsoredAssignmentSession.Resume(_save!.Name)
				: SponsoredAssignmentSession.Start(_save!.Name);
			// A supplied launch is strictly singleplayer. Clear any network session so
			// the flight scene resolves to singleplayer, and never start a listener for
			// sponsored work — that would let another peer join the supervised launch.
			Bootstrap.Session = null;
			LoadingCurtain.ChangeScene(this, "res://scenes/flight.tscn", Loc.T("Sponsored flight"));
		}
		catch (Exception exception)
		{
			var error = UiModal.Open(this, Loc.T("COULD NOT OPEN SPONSORED FLIGHT"), 560);
			error.Content.AddChild(UiKit.BodyLabel(Loc.T(exception.Message)));
		}
	}
}
#endif
