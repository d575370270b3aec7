/*
 * Shows a paused, modal view of the current flight's objectives or contracts and of the
 * solar-system discovery record. Opening records the scene tree's pause state, pauses the tree,
 * opens a UiModal and builds its content. The modal's Closing event restores the pause state and
 * its Closed event clears the modal and hides the overlay. BuildContent rebuilds the tab row and a
 * fresh content host, and RefreshContent fills that host with the operation or discovery view
 * chosen by _tab. Expanded and revealing discovery families and systems live in fields, so any
 * rebuild reproduces the same disclosure state, and toggles collapse the open region before
 * changing it.
 */
using Godot;
using GarleZa.Core.Bodies;

namespace GarleZa.UI;

/// <summary>
/// Shows objectives and records, pausing the tree while open.
/// </summary>
public partial class FlightGoalsOverlay : Control
{
    /// <summary>
    /// Read for progression, mission states and the solar system. It is dereferenced while opening
    /// without a null check, so it must be assigned before SetVisible(true).
    /// </summary>
    public Core.Sim.WorldState World = null!;
    /// <summary>
    /// Besides being invoked by the modal's program action, its nullness decides whether that
    /// action is added and which empty-state and completion text the operation view shows.
    /// </summary>
    public System.Action OnOpenProgram = null!;
    /// <summary>
    /// Invoked only after a track or untrack request succeeds, just before the contract list is
    /// rebuilt.
    /// </summary>
    public System.Action OnContractsChanged = null!;
    /// <summary>
    /// Receives the contract id to pin, or null to unpin; a false return abandons the refresh. When
    /// unset, the track button applies the program action to World directly.
    /// </summary>
    public System.Func<string?, bool> OnTrackContract = null!;
    /// <summary>Raised when the overlay opens or closes.</summary>
    public System.Action<bool> OnVisibilityChanged = null!;
    /// <summary>
    /// Column that holds the active tab's rows; it is replaced by each BuildContent and emptied by
    /// each RefreshContent.
    /// </summary>
    private VBoxContainer? _content;
    /// <summary>
    /// Wrapper around _content that a tab switch captures for its page-slide animation before the
    /// content is rebuilt.
    /// </summary>
    private MarginContainer? _contentHost;
    private Tab _tab = Tab.Operation;
    /// <summary>
    /// Open family and system persist across rebuilds, so responsive or theme refreshes keep the
    /// same cards open.
    /// </summary>
    private Core.Career.DiscoveryBodyFamily? _expandedFamily;
    private string? _expandedSystemId;
    /// <summary>
    /// Regions built for the currently open family and system, kept so a toggle can collapse them
    /// before the state changes; cleared on every rebuild.
    /// </summary>
    private UiDisclosureRegion? _familyDisclosureRegion;
    private UiDisclosureRegion? _systemDisclosureRegion;
    /// <summary>
    /// One-shot markers naming the family or system whose region should animate open on the next
    /// build; FamilyCard clears each once it has used it.
    /// </summary>
    private Core.Career.DiscoveryBodyFamily? _revealFamily;
    private string? _revealSystemId;
    /// <summary>
    /// True while a collapse animation runs; both toggles ignore presses meanwhile so two state
    /// changes cannot interleave.
    /// </summary>
    private bool _disclosureTransitioning;
    /// <summary>
    /// Null whenever no modal is open; a closing modal is still held here until its Closed event
    /// fires.
    /// </summary>
    private UiModal? _modal;
    /// <summary>Whether the tree was paused when the overlay opened, so closing restores it.</summary>
    private bool _wasPaused;

    /// <summary>
    /// Values double as tab-row indices, since BuildContent casts between the enum and the selected
    /// index.
    /// </summary>
    private enum Tab
    {
        Operation = 0,
        Discoveries = 1,
    }

    public override void _Ready()
    {
        AddToGroup("responsive_ui");
        AppTheme.ApplyTo(this);
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        ProcessMode = ProcessModeEnum.Always; // keeps reading while paused
        // The full-screen root itself never consumes pointer input.
        MouseFilter = MouseFilterEnum.Ignore;
        Visible = false;
    }

    /// <summary>
    /// Rebuilds all content, including the tab row, for an open modal. The pattern test also
    /// rejects a null modal, so this does nothing when closed or while closing.
    /// </summary>
    public void RefreshResponsiveLayout()
    {
        if (_modal is not { IsClosing: false })
        {
            return;
        }

        // A phone edge is a larger content/scroll transform, not merely a
        // larger panel. Rebuild only the mission payload; the modal itself
        // preserves identity and size targets.
        BuildContent();
        _modal.RefreshResponsiveLayout();
    }

    /// <summary>
    /// Hiding only asks the modal to close; the cleanup runs in its Closing and Closed handlers.
    /// Showing while a modal exists only refreshes the tab body, and a modal that is already
    /// closing is neither refreshed nor reopened.
    /// </summary>
    public void SetVisible(bool shown)
    {
        if (!shown)
        {
            _modal?.Close();
            return;
        }
        // A styleguide refresh may rebuild an already-open record deck. Preserve
        // its disclosure/reveal state by repositioning the same UiModal host.
        if (_modal != null)
        {
            if (!_modal.IsClosing)
            {
                RefreshContent();
            }

            return;
        }
        // Capturing the state before pausing lets Closing restore it, so an overlay opened over an
        // already paused game leaves it paused.
        _wasPaused = GetTree().Paused;
        Visible = true;
        GetTree().Paused = true;
        var modal = UiModal.Open(this, Loc.T("Current operation"), 560f, true);
        _modal = modal;
        modal.CloseOnBackdropTap = true;
        // Each handler compares against the modal it was attached to, so events from an older
        // modal cannot alter state belonging to a newer one.
        modal.Closing += () =>
        {
            if (_modal == modal)
            {
                GetTree().Paused = _wasPaused;
            }
        }; // resume before the modal departs
        modal.Closed += () =>
        {
            if (_modal != modal)
            {
                return;
            }

            _modal = null;
            Visible = false;
            OnVisibilityChanged?.Invoke(false);
        };
        // BuildContent returns early without a modal, so it must follow the assignment of _modal.
        BuildContent();
        // The program action is added only when a callback exists and the world has a program
        // surface, an assignment or training mode; training labels it TRAINING.
        if ((Core.Career.ProgramAccess.HasSurface(World) ||
             World.Progression.IsAssignment || World.Progression.Mode ==
             Core.Sim.GameMode.Training) &&
            OnOpenProgram != null)
        {
            modal.AddAction(
                World.Progression.Mode == Core.Sim.GameMode.Training
                    ? Loc.T("TRAINING") : Loc.T("PROGRAM HQ"),
                () => OnOpenProgram?.Invoke());
        }

        // Listeners are told the overlay is open only after the modal and its content exist.
        OnVisibilityChanged?.Invoke(true);
    }

    /// <summary>
    /// Setting the tab first means a new modal builds Discoveries directly. For an already open
    /// modal, SetVisible only refreshes the body, so RefreshResponsiveLayout rebuilds the tab row
    /// to show the new selection.
    /// </summary>
    public void ShowDiscoveries()
    {
        _tab = Tab.Discoveries;
        SetVisible(true);
        RefreshResponsiveLayout();
    }

    /// <summary>Opens the discoveries tab with the first family and Earth's system expanded.</summary>
    public void DevShowEarthDiscoveries()
    {
        // Expansion is set before opening, and the reveal markers stay null, so the family and
        // Earth's system appear already open without the reveal animation.
        _expandedFamily = Core.Career.DiscoveryBodyFamily.RockyPlanets;
        _expandedSystemId = "earth";
        ShowDiscoveries();
    }

    /// <summary>
    /// Subscribing on entry and unsubscribing on exit keeps the handler attached only while the
    /// node is in the tree.
    /// </summary>
    public override void _EnterTree()
        => AppTheme.Deck.Changed += OnDeckChanged;
    public override void _ExitTree()
        => AppTheme.Deck.Changed -= OnDeckChanged;
    private void OnDeckChanged()
    {
        if (IsInsideTree())
        {
            RefreshResponsiveLayout();
        }
    }

    /// <summary>
    /// Full rebuild of the modal body: tab row, divider and a new content host. Disclosure regions
    /// are reset because their controls are discarded here.
    /// </summary>
    private void BuildContent()
    {
        if (_modal == null)
        {
            return;
        }

        // A tab rebuild abandons its old panels; none can remain in reveal state.
        _disclosureTransitioning = false;
        _familyDisclosureRegion = null;
        _systemDisclosureRegion = null;

        // Removes the previous tab row, divider and content host together.
        ClearChildren(_modal.Content);

        // The first tab is named Contracts when a program exists outside training, matching
        // BuildOperation's switch to the contract view.
        _modal.Content.AddChild(UiKit.TabRow([
            World.Progression.Program != null && !World.Progression.IsTraining
                ? Loc.T("Contracts") : Loc.T("Operation"), Loc.T("Discoveries")],
            (int)_tab, selected =>
            {
                // The old host is captured before the rebuild replaces it. Direction is 1 when
                // moving to a higher index and -1 otherwise, so Operation (0) to Discoveries (1)
                // gives 1. The slide is then played into the new host.
                var slide = _contentHost != null && GodotObject.IsInstanceValid(_contentHost)
                    ? PageSlide.Capture(_contentHost, selected > (int)_tab ? 1 : -1)
                    : null;
                _tab = (Tab)selected;
                BuildContent();
                if (_contentHost != null)
                {
                    slide?.Into(_contentHost);
                }
            }));
        _modal.Content.AddChild(UiKit.DimRule());

        _content = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        _content.AddThemeConstantOverride("separation",
            Mathf.RoundToInt(AppTheme.S(12)));
        _contentHost = new MarginContainer
        { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        _contentHost.AddChild(_content);
        _modal.Content.AddChild(_contentHost);
        RefreshContent();
    }

    /// <summary>
    /// Children are detached at once so the rebuilt layout never includes outgoing nodes, then
    /// freed at the end of the frame. The loop walks the array GetChildren returned, so removals do
    /// not skip entries.
    /// </summary>
    private static void ClearChildren(Node parent)
    {
        foreach (var c in parent.GetChildren())
        {
            parent.RemoveChild(c);
            c.QueueFree();
        }
    }

    /// <summary>
    /// Rebuilds only the tab body, leaving the tab row and modal in place, then lets the modal
    /// re-fit its layout.
    /// </summary>
    private void RefreshContent()
    {
        if (_modal == null || _content == null)
        {
            return;
        }

        ClearChildren(_content);
        if (_tab == Tab.Operation)
        {
            BuildOperation();
        }
        else
        {
            BuildDiscoveries();
        }

        _modal.RefreshResponsiveLayout();
    }

    /// <summary>
    /// Outside training, any program switches this tab to the contract view.
    /// </summary>
    private void BuildOperation()
    {
        if (!World.Progression.IsTraining &&
            World.Progression.Program is { } lists)
        {
            BuildContracts(lists);
            return;
        }
        // Title priority: assignment, then training, then story, then sandbox.
        _modal?.SetTitle(
            World.Progression.IsAssignment ? Loc.T("Sponsored flight")
            : World.Progression.Mode == Core.Sim.GameMode.Training
                ? Loc.T("Current lesson")
            : World.Progression.IsStory ? Loc.T("Current operation")
            : Loc.T("Sandbox goals"));
        var missionId = World.Progression.AcceptedMissionId;
        // Assignments always use the sponsored mission. Otherwise the accepted id is looked up in
        // the training or career catalog, and no id or an unmatched id leaves mission null.
        var mission = World.Progression.IsAssignment
            ? Core.Career.SponsoredAssignment.Mission
            : missionId == null ? null
            : (World.Progression.Mode == Core.Sim.GameMode.Training
                ? Core.Training.TrainingCatalog.Stock.Missions
                : Core.Career.CareerCatalog.Stock.Missions)
                  .TryById(missionId);
        if (mission == null)
        {
            // With no mission, the card points to Program HQ only in story mode with a callback;
            // otherwise it invites free exploration.
            _content.AddChild(Card(Loc.T("Fly your way"),
                World.Progression.IsStory && OnOpenProgram != null
                    ? Loc.T("No operation is active. Return to Program HQ to choose one.")
                    : Loc.T("Explore any body. Every orbit, landing, EVA, flag, and returned sample is recorded.")));
            return;
        }
        // A fresh state stands in when none is stored, so the view can render a mission that has
        // no recorded progress.
        var state = World.MissionStates.TryGetValue(mission.Id, out var s)
            ? s : new Core.Missions.MissionState { MissionId = mission.Id };
        // Clamps the phase so an index past the end shows the final phase; with 3 phases and index
        // 3, phase 3 is shown.
        int idx = System.Math.Min(state.CurrentPhaseIndex, mission.Phases.Count - 1);
        var phase = mission.Phases[idx];

        _content.AddChild(Card(Loc.T(mission.Title), Loc.T(mission.Summary)));
        if (World.Progression.IsAssignment && World.Progression.AssignmentDisqualified)
        {
            _content.AddChild(Card(Loc.T("Payment unavailable"),
                Loc.T("Cheats or teleportation were used during this attempt. Start a fresh sponsored flight to earn payment.")));
        }
        // The displayed index is one-based: index 0 of 3 phases reads "Phase 1 of 3". The phase
        // title is adjusted for the solar system's length scale.
        _content.AddChild(Text(Loc.F(
            "Phase {0} of {1}: {2}", idx + 1, mission.Phases.Count,
            Core.Missions.MissionScaleText.ForSolarSystemScale(Loc.T(phase.Title),
                World.SolarSystem.LengthScale, mission.Objectives)), 12,
            AppTheme.Deck.Label));

        var objectiveList = new VBoxContainer();
        objectiveList.AddThemeConstantOverride("separation",
            Mathf.RoundToInt(AppTheme.Deck.S(4)));
        // Only the first unsatisfied objective is marked Current, and none once the mission is
        // completed. With A satisfied and B, C not, the marks are Done, Current, Pending.
        var nextGoalMarked = false;
        foreach (var objective in phase.Objectives)
        {
            bool done = state.SatisfiedObjectiveIds.Contains(objective.Id);
            bool next = !done && !nextGoalMarked &&
                        state.Status != Core.Missions.MissionStatus.Completed;
            nextGoalMarked |= next;
            objectiveList.AddChild(ObjectiveRow(
                done ? UI.Hud.DeckStepMark.Kind.Done
                     : next ? UI.Hud.DeckStepMark.Kind.Current
                            : UI.Hud.DeckStepMark.Kind.Pending,
                Loc.T(objective.Describe(World.SolarSystem.LengthScale))));
        }
        _content.AddChild(objectiveList);

        // Completion text depends on mode: training, assignment (paid or disqualified), story with
        // a program callback, or the fallback to the main menu.
        if (state.Status == Core.Missions.MissionStatus.Completed)
        {
            _content.AddChild(Card(World.Progression.IsTraining
                    ? Loc.T("Lesson complete") : Loc.T("Operation complete"),
                World.Progression.IsTraining
                    ? Loc.T("Return to Training to choose any exercise, or keep practicing.")
                    : World.Progression.IsAssignment
                    ? World.Progression.AssignmentDisqualified
                    ? Loc.T("This attempt cannot pay. Return to Program HQ to start a fresh sponsored flight.")
                    : Loc.T("Return to Program HQ to collect 10,000 credits.")
                    : OnOpenProgram != null ? Loc.T("Return to Program HQ to collect your next assignment.")
                    : Loc.T("Keep exploring, or return to the main menu to choose another demo.")));
        }
    }

    private void BuildContracts(Core.Career.ProgramState program)
    {
        _modal?.SetTitle(Loc.T("Contract goals"));
        // Copied to an array so the count shown and the loop read the same snapshot.
        var contracts = System.Linq.Enumerable.ToArray(program.Contracts.Active);
        // Disabled contracts are checked before emptiness, so a world with contracts off never
        // shows the empty-list message.
        if (!program.Rules.Contracts)
        {
            _content.AddChild(Card(Loc.T("Explore freely"),
                Loc.T("Contracts are off in this world. Your exploration milestones are still recorded.")));
            return;
        }
        if (contracts.Length == 0)
        {
            _content.AddChild(Card(Loc.T("No active contracts"),
                Loc.T("Choose a contract in Program HQ, or keep exploring for milestones.")));
            return;
        }

        // The denominator is fixed at 3, so two active contracts read "2 / 3 active".
        _content.AddChild(Text(Loc.F("{0} / {1} active · Track one on your flight HUD",
                contracts.Length, 3), 12,
            AppTheme.Deck.Label));
        foreach (var contract in contracts)
        {
            var view = Core.Career.ProgramContractPresentation.Read(World, contract);
            // A contract counts as tracked when its id equals the pinned instance id.
            bool tracked = program.Contracts.PinnedInstanceId == contract.Id;
            var block = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
            block.AddThemeConstantOverride("separation",
                Mathf.RoundToInt(AppTheme.Deck.S(8)));
            _content.AddChild(block);
            block.AddChild(Card(Loc.T(view.Title),
                Loc.F("{0} objectives achieved", view.Progress)));
            // Without an objective list, the contract's current-objective text is shown instead.
            if (view.Objectives.Count == 0)
            {
                block.AddChild(Text(Loc.T(view.CurrentObjective), 12,
                    AppTheme.Deck.Label));
            }
            // As in the operation view, only the first incomplete objective of each contract is
            // marked Current.
            bool markedNext = false;
            foreach (var objective in view.Objectives)
            {
                bool current = !objective.Complete && !markedNext;
                if (current)
                {
                    markedNext = true;
                }

                // The " · progress" suffix is appended only when the progress text is non-empty.
                block.AddChild(ObjectiveRow(
                    objective.Complete ? UI.Hud.DeckStepMark.Kind.Done
                        : current ? UI.Hud.DeckStepMark.Kind.Current
                        : UI.Hud.DeckStepMark.Kind.Pending,
                    Loc.T(objective.Text) +
                    (objective.Progress.Length > 0 ? " · " + objective.Progress : "")));
            }
            // Pressing toggles tracking: null unpins, the id pins. With a callback, its result
            // decides; otherwise a shared world aborts and a local world applies the TrackContract
            // action. Only a successful request notifies listeners and rebuilds the list.
            block.AddChild(UiKit.DialogButton(
                tracked ? Loc.T("STOP TRACKING") : Loc.T("TRACK"), () =>
                {
                    if (OnTrackContract != null)
                    {
                        if (!OnTrackContract(tracked ? null : contract.Id)) return;
                    }
                    else if (World.SharedWorld || !Core.Career.ProgramActions.Apply(World,
                        Core.Career.ProgramActionKind.TrackContract,
                        tracked ? null : contract.Id).Succeeded)
                    {
                        return;
                    }
                    OnContractsChanged?.Invoke();
                    RefreshContent();
                }, selected: tracked));
            block.AddChild(UiKit.DimRule());
        }
    }

    /// <summary>
    /// Does nothing while hidden, since the content is rebuilt anyway when the overlay next opens.
    /// </summary>
    public void RefreshProgramState()
    {
        if (Visible)
        {
            RefreshContent();
        }
    }

    private void BuildDiscoveries()
    {
        _modal?.SetTitle(Loc.T("Discoveries"));
        // A full rebuild abandons any controls named by the previous reveal.
        _familyDisclosureRegion = null;
        _systemDisclosureRegion = null;
        // Each body adds one to the total for each applicable discovery kind, and one to earned
        // for each kind whose key is recorded; a body with 4 kinds and 2 records adds 4 and 2.
        var done = World.Progression.DiscoveryKeys;
        int total = 0, earned = 0;
        foreach (var body in World.SolarSystem.Bodies)
        {
            var kinds = Core.Career.DiscoveryLog.ApplicableKinds(body);
            total += kinds.Count;
            for (int i = 0; i < kinds.Count; i++)
            {
                if (done.Contains(Core.Career.DiscoveryRecord.KeyOf(body.Id, kinds[i])))
                {
                    earned++;
                }
            }
        }

        _content.AddChild(Card(Loc.T("Solar system record"), Loc.F(
            "{0:N0} of {1:N0} discoveries recorded.", earned, total)));

        // Bodies are grouped once by their system anchor.
        var groups = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<CelestialBody>>();
        foreach (var body in World.SolarSystem.Bodies)
        {
            string anchorId = Core.Career.DiscoveryBodyTaxonomy.SystemAnchor(body).Id;
            // Each anchor id collects the bodies whose system anchor it is, in the solar system's
            // body order.
            if (!groups.TryGetValue(anchorId, out var bodies)) groups[anchorId] = bodies = [];
            bodies.Add(body);
        }

        // Anchors are then grouped by the family of the anchor body itself, so every body in a
        // system falls under its anchor's family.
        var familyGroups = new System.Collections.Generic.Dictionary<Core.Career.DiscoveryBodyFamily, System.Collections.Generic.List<string>>();
        foreach (string anchorId in groups.Keys)
        {
            var family = Core.Career.DiscoveryBodyTaxonomy.FamilyOf(
                World.SolarSystem.ById(anchorId), World.SolarSystem);
            if (!familyGroups.TryGetValue(family, out var ids)) familyGroups[family] = ids = [];
            ids.Add(anchorId);
        }

        // A heading is written whenever a family's section differs from that of the last family
        // written, so headings follow the order of OrderedFamilies.
        Core.Career.DiscoveryBodySection? currentSection = null;
        foreach (var family in Core.Career.DiscoveryBodyTaxonomy.OrderedFamilies)
        {
            // Families without systems are skipped entirely and emit no section heading.
            if (!familyGroups.TryGetValue(family, out var groupIds) || groupIds.Count == 0)
            {
                continue;
            }

            var section = Core.Career.DiscoveryBodyTaxonomy.SectionOf(family);
            if (section != currentSection)
            {
                var sectionInfo = Core.Career.DiscoveryBodyTaxonomy.Describe(section);
                // Each section heading introduces the family cards below it.
                _content.AddChild(Text(Loc.T(sectionInfo.Description), 12, AppTheme.Deck.Label,
                    wrap: true));
                currentSection = section;
            }
            groupIds.Sort(CompareSystems);
            _content.AddChild(FamilyCard(family, groupIds, groups, done));
        }
    }

    /// <summary>
    /// Orders systems by the anchor's semi-major axis; an unknown id or an anchor without an orbit
    /// compares as double.MaxValue and sorts last. Equal values fall back to a case-insensitive
    /// name comparison.
    /// </summary>
    private int CompareSystems(string a, string b)
    {
        double before = World.SolarSystem.TryById(a)?.Orbit?.SemiMajorAxis ?? double.MaxValue;
        double after = World.SolarSystem.TryById(b)?.Orbit?.SemiMajorAxis ?? double.MaxValue;
        int byOrder = before.CompareTo(after);
        return byOrder != 0 ? byOrder :
            string.Compare(World.SolarSystem.ById(a).DisplayName,
                World.SolarSystem.ById(b).DisplayName,
                System.StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Surface, orbital-system, or navigation records are addressed by semantic
    /// kind. Their payload is revealed on demand below the abbreviated summary.
    /// </summary>
    private Control FamilyCard(Core.Career.DiscoveryBodyFamily family,
        System.Collections.Generic.List<string> groupIds,
        System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<CelestialBody>> groups,
        System.Collections.Generic.HashSet<string> records)
    {
        var info = Core.Career.DiscoveryBodyTaxonomy.Describe(family);
        // Totals cover every body of every system in the family.
        DiscoveryTotals(groupIds, groups, records, out int earned, out int total);
        bool expanded = _expandedFamily == family;
        // Requiring a positive total keeps a family with no applicable discoveries from showing as
        // complete.
        var complete = total > 0 && earned == total;
        var card = Frame();
        var column = new VBoxContainer();
        column.AddThemeConstantOverride("separation",
            Mathf.RoundToInt(AppTheme.Deck.S(5)));
        card.AddChild(column);
        var row = new HBoxContainer();
        row.AddThemeConstantOverride("separation",
            Mathf.RoundToInt(AppTheme.Deck.S(6)));
        column.AddChild(row);
        // Family totals keep their high-level count, but the revealed systems
        // below retain the full per-body-instance discovery ledger.
        var title = Text(Loc.T(info.Title).ToUpperInvariant(), 11,
            complete ? AppTheme.Deck.Green : AppTheme.Deck.Title,
            bold: true);
        title.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        row.AddChild(title);
        row.AddChild(ToggleKey(expanded, () => ToggleDiscoveryFamily(family)));
        column.AddChild(Text(Loc.T(info.Description), 12, AppTheme.Deck.Label,
            wrap: true));
        // Label and value widths are sized from sample strings, so the columns stay aligned across
        // families.
        var bar = new UI.Hud.DeckBar
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            LabelWidth = UI.Hud.DeckBar.DesignWidth(
                "88 " + Loc.T(info.ItemPlural)),
            ValueWidth = UI.Hud.DeckBar.DesignWidth("8,888 / 8,888"),
        };
        // The label counts systems, such as "3" followed by the plural item name. The fill
        // fraction is earned over total, 5 of 20 giving 0.25, and 0 when the total is 0 to avoid
        // dividing by zero.
        bar.Set(groupIds.Count.ToString("N0") + " " + Loc.T(
                groupIds.Count == 1 ? info.ItemSingular : info.ItemPlural),
            $"{earned:N0} / {total:N0}", total > 0 ? (float)earned / total : 0f,
            complete ? AppTheme.Deck.Green : AppTheme.Deck.TapeFill);
        column.AddChild(bar);
        // Collapsed families show only the header, description and bar.
        if (!expanded)
        {
            return card;
        }

        // The region animates only when this family was just opened; clearing the marker lets
        // later rebuilds show it open without replaying the reveal.
        bool revealFamily = _revealFamily == family;
        var familyRegion = UiKit.DisclosureRegion(expanded: true, animateOnReady: revealFamily);
        familyRegion.Body.AddThemeConstantOverride("separation",
            Mathf.RoundToInt(AppTheme.Deck.S(5)));
        if (revealFamily)
        {
            _revealFamily = null;
        }

        // Kept so the next toggle can collapse this region before the state changes.
        _familyDisclosureRegion = familyRegion;
        column.AddChild(familyRegion);
        for (int i = 0; i < groupIds.Count; i++)
        {
            string groupId = groupIds[i];
            var bodies = groups[groupId];
            // Sorting puts the anchor first and reorders the shared list held in groups.
            bodies.Sort((a, b) => CompareBodies(groupId, a, b));
            familyRegion.Body.AddChild(SystemCard(groupId, bodies, records));
            // An expanded system's body cards sit in their own region directly after its card,
            // inside the family region.
            if (_expandedSystemId == groupId)
            {
                bool revealSystem = _revealSystemId == groupId;
                var systemRegion = UiKit.DisclosureRegion(
                    expanded: true, animateOnReady: revealSystem);
                systemRegion.Body.AddThemeConstantOverride("separation",
                    Mathf.RoundToInt(AppTheme.Deck.S(5)));
                if (revealSystem)
                {
                    _revealSystemId = null;
                }

                _systemDisclosureRegion = systemRegion;
                familyRegion.Body.AddChild(systemRegion);
                // Equal symmetric margins make the anchored mass, its siblings,
                // and deeper same-category bodies read as one nested outline.
                for (int j = 0; j < bodies.Count; j++)
                {
                    var body = bodies[j];
                    systemRegion.Body.AddChild(DiscoveryHierarchyItem(
                        BodyRecordCard(body, records),
                        DiscoveryHierarchyDepth(body, groupId)));
                }
            }
        }
        return card;
    }

    /// <summary>
    /// The title uses the anchor body when present, otherwise the first body, and adds "system"
    /// only when the group holds more than one body.
    /// </summary>
    private Control SystemCard(string id,
        System.Collections.Generic.List<CelestialBody> bodies,
        System.Collections.Generic.HashSet<string> records)
    {
        DiscoveryTotals(bodies, records, out int earned, out int total);
        var first = bodies.Find(body => body.Id == id) ?? bodies[0];
        string title = bodies.Count > 1 ? Loc.F("{0} system", Loc.T(first.DisplayName))
            : Loc.T(first.DisplayName);
        bool complete = total > 0 && earned == total;
        var card = Frame();
        var row = new HBoxContainer();
        row.AddThemeConstantOverride("separation",
            Mathf.RoundToInt(AppTheme.Deck.S(8)));
        card.AddChild(row);
        var dot = UiKit.BodyDot(first);
        dot.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        row.AddChild(dot);
        var column = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        column.AddThemeConstantOverride("separation", 0);
        row.AddChild(column);
        column.AddChild(Text(title, 14,
            complete ? AppTheme.Deck.Green : AppTheme.Deck.Ink));
        column.AddChild(Text(Loc.F("{0} / {1} discoveries", earned, total), 12,
            AppTheme.Deck.Label));
        var toggle = ToggleKey(_expandedSystemId == id, () => ToggleDiscoverySystem(id));
        toggle.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        row.AddChild(toggle);
        return card;
    }

    /// <summary>
    /// Sums the per-body totals of each listed group; every id must exist in groups.
    /// </summary>
    private static void DiscoveryTotals(
        System.Collections.Generic.List<string> groupIds,
        System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<CelestialBody>> groups,
        System.Collections.Generic.HashSet<string> records, out int earned, out int total)
    {
        earned = 0;
        total = 0;
        for (int i = 0; i < groupIds.Count; i++)
        {
            DiscoveryTotals(groups[groupIds[i]], records, out int cardEarned,
                out int cardTotal);
            earned += cardEarned;
            total += cardTotal;
        }
    }

    /// <summary>
    /// Same counting as the overall record: one per applicable kind, earned when its key is in
    /// records.
    /// </summary>
    private static void DiscoveryTotals(
        System.Collections.Generic.List<CelestialBody> bodies,
        System.Collections.Generic.HashSet<string> records, out int earned,
        out int total)
    {
        earned = 0;
        total = 0;
        for (int i = 0; i < bodies.Count; i++)
        {
            var body = bodies[i];
            var kinds = Core.Career.DiscoveryLog.ApplicableKinds(body);
            total += kinds.Count;
            for (int k = 0; k < kinds.Count; k++)
            {
                if (records.Contains(Core.Career.DiscoveryRecord.KeyOf(body.Id, kinds[k])))
                {
                    earned++;
                }
            }
        }
    }

    /// <summary>The anchor comes first; the rest sort by orbit size, then name.</summary>
    private static int CompareBodies(string anchorId, CelestialBody a, CelestialBody b)
    {
        if (a.Id == anchorId)
        {
            return b.Id == anchorId ? 0 : -1;
        }

        if (b.Id == anchorId)
        {
            return 1;
        }

        // Bodies without an orbit compare as double.MaxValue, placing them after orbiting bodies.
        double before = a.Orbit?.SemiMajorAxis ?? double.MaxValue;
        double after = b.Orbit?.SemiMajorAxis ?? double.MaxValue;
        int byOrder = before.CompareTo(after);
        return byOrder != 0 ? byOrder :
            string.Compare(a.DisplayName, b.DisplayName,
                System.StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Counts recorded kinds for one body; it is complete only when it has at least one kind and
    /// all of them are recorded.
    /// </summary>
    private Control BodyRecordCard(CelestialBody body,
        System.Collections.Generic.HashSet<string> records)
    {
        var kinds = Core.Career.DiscoveryLog.ApplicableKinds(body);
        int count = 0;
        for (int i = 0; i < kinds.Count; i++)
        {
            if (records.Contains(Core.Career.DiscoveryRecord.KeyOf(body.Id, kinds[i])))
            {
                count++;
            }
        }
        bool complete = kinds.Count > 0 && count == kinds.Count;

        var card = Frame();
        var column = new VBoxContainer();
        column.AddThemeConstantOverride("separation",
            Mathf.RoundToInt(AppTheme.Deck.S(4)));
        card.AddChild(column);

        var row = new HBoxContainer();
        row.AddThemeConstantOverride("separation",
            Mathf.RoundToInt(AppTheme.Deck.S(8)));
        column.AddChild(row);
        var dot = UiKit.BodyDot(body);
        dot.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        row.AddChild(dot);
        var name = Text(Loc.T(body.DisplayName), 14,
            complete ? AppTheme.Deck.Green : AppTheme.Deck.Ink);
        name.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        row.AddChild(name);
        // Shows the count as, for example, "2 / 5", green when complete.
        row.AddChild(Text($"{count} / {kinds.Count}", 12,
            complete ? AppTheme.Deck.Green : AppTheme.Deck.Label));

        // Badges flow onto further lines as needed; each badge is built without wrapping, so each
        // one stays on a single line.
        var badges = new HFlowContainer
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
        };
        badges.AddThemeConstantOverride("h_separation",
            Mathf.RoundToInt(AppTheme.Deck.S(12)));
        badges.AddThemeConstantOverride("v_separation",
            Mathf.RoundToInt(AppTheme.Deck.S(2)));
        for (int i = 0; i < kinds.Count; i++)
        {
            bool earned = records.Contains(
                Core.Career.DiscoveryRecord.KeyOf(body.Id, kinds[i]));
            badges.AddChild(MarkedLine(
                earned ? UI.Hud.DeckStepMark.Kind.Done
                    : UI.Hud.DeckStepMark.Kind.Pending,
                GoalLabel(kinds[i]),
                earned ? AppTheme.Deck.Ink : AppTheme.Deck.Label,
                wrap: false));
        }
        column.AddChild(badges);
        return card;
    }

    /// <summary>
    /// Indentation shows parentage beneath the system anchor. Depth 1 is the
    /// anchor's own card; each further step adds a 12 pt left margin.
    /// </summary>
    private static Control DiscoveryHierarchyItem(Control item, int depth)
    {
        var wrapper = new MarginContainer
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
        };
        // Depth 1 yields a scaled 12 margin and depth 2 a scaled 24.
        wrapper.AddThemeConstantOverride("margin_left",
            Mathf.RoundToInt(AppTheme.Deck.S(12 * depth)));
        wrapper.AddThemeConstantOverride("margin_right", 0);
        wrapper.AddThemeConstantOverride("margin_top", 0);
        wrapper.AddThemeConstantOverride("margin_bottom", 0);
        wrapper.AddChild(item);
        return wrapper;
    }

    /// <summary>The anchor is depth 1; every parentage step adds depth.</summary>
    private static int DiscoveryHierarchyDepth(CelestialBody body, string anchorId)
    {
        int depth = 1;
        var current = body;
        // Walks up parents until the anchor or a root is reached; a moon of the anchor planet gets
        // depth 2. A body whose chain never meets the anchor keeps counting to its root.
        while (current.Id != anchorId && current.Parent != null)
        {
            depth++;
            current = current.Parent;
        }

        return depth;
    }

    /// <summary>
    /// Ignored during a collapse. Pressing the open family closes it; any other press opens that
    /// family. Either way the system selection is cleared and the new family is marked to animate.
    /// </summary>
    private void ToggleDiscoveryFamily(Core.Career.DiscoveryBodyFamily family)
    {
        if (_disclosureTransitioning)
        {
            return;
        }

        var next = _expandedFamily == family ? null : (Core.Career.DiscoveryBodyFamily?)family;
        TransitionDisclosure(_familyDisclosureRegion, () =>
        {
            _expandedFamily = next;
            _expandedSystemId = null;
            _revealFamily = next;
            _revealSystemId = null;
            RefreshContent();
        });
    }

    /// <summary>
    /// Pressing the open system closes it; another system replaces it and is marked to animate
    /// open.
    /// </summary>
    private void ToggleDiscoverySystem(string systemId)
    {
        if (_disclosureTransitioning)
        {
            return;
        }

        string? next = _expandedSystemId == systemId ? null : systemId;
        TransitionDisclosure(_systemDisclosureRegion, () =>
        {
            _expandedSystemId = next;
            _revealSystemId = next;
            RefreshContent();
        });
    }

    /// <summary>
    /// The open region collapses first; then the state changes and the content
    /// rebuilds once. A missing, detached, or closed region applies the state
    /// immediately.
    /// </summary>
    private void TransitionDisclosure(UiDisclosureRegion? region, System.Action applyState)
    {
        if (region == null || !region.IsInsideTree() || !region.Expanded)
        {
            applyState();
            return;
        }

        // The flag blocks further toggles until the collapse callback clears it and applies the
        // new state.
        _disclosureTransitioning = true;
        region.SetExpanded(false, true, () =>
        {
            _disclosureTransitioning = false;
            applyState();
        });
    }

    /// <summary>
    /// Kinds not listed fall back to their enum name.
    /// </summary>
    private static string GoalLabel(Core.Career.DiscoveryKind kind) => kind switch
    {
        Core.Career.DiscoveryKind.EnteredSoi => Loc.T("Visit"),
        Core.Career.DiscoveryKind.StableOrbit => Loc.T("Orbit"),
        Core.Career.DiscoveryKind.SafeLanding => Loc.T("Land"),
        Core.Career.DiscoveryKind.CrewedLanding => Loc.T("Crewed landing"),
        Core.Career.DiscoveryKind.Eva => Loc.T("EVA"),
        Core.Career.DiscoveryKind.Flag => Loc.T("Flag"),
        Core.Career.DiscoveryKind.SampleCollected => Loc.T("Sample"),
        Core.Career.DiscoveryKind.ReturnedCrewToEarth => Loc.T("Crew home"),
        Core.Career.DiscoveryKind.ReturnedSampleToEarth => Loc.T("Sample home"),
        Core.Career.DiscoveryKind.AtmosphereEntry => Loc.T("Atmosphere"),
        Core.Career.DiscoveryKind.ClosestApproachRecord => Loc.T("Approach"),
        _ => kind.ToString(),
    };

    /// <summary>
    /// Pending rows use the dimmer label color; done and current rows use ink.
    /// </summary>
    private static Control ObjectiveRow(UI.Hud.DeckStepMark.Kind mark, string text)
        => MarkedLine(mark, text,
            mark == UI.Hud.DeckStepMark.Kind.Pending ? AppTheme.Deck.Label : AppTheme.Deck.Ink,
            wrap: true);

    /// <summary>
    /// Wrapping rows expand and wrap for objective lists; non-wrapping rows shrink to their content
    /// so they fit inside a flow container.
    /// </summary>
    private static Control MarkedLine(UI.Hud.DeckStepMark.Kind mark, string text,
        Color color, bool wrap)
    {
        var row = new HBoxContainer
        {
            SizeFlagsHorizontal = wrap ? SizeFlags.ExpandFill : SizeFlags.ShrinkBegin,
            MouseFilter = MouseFilterEnum.Ignore,
        };
        row.AddThemeConstantOverride("separation",
            Mathf.RoundToInt(AppTheme.Deck.S(4)));
        row.AddChild(new UI.Hud.DeckStepMark { Mark = mark, SizeFlagsVertical = SizeFlags.ShrinkBegin });
        var label = Text(text, 12, color, wrap: wrap);
        if (wrap)
        {
            label.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        }

        row.AddChild(label);
        return row;
    }

    private static Control Card(string title, string body)
    {
        var v = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill,
            MouseFilter = MouseFilterEnum.Ignore };
        v.AddThemeConstantOverride("separation",
            Mathf.RoundToInt(AppTheme.Deck.S(3)));
        // Titles are upper-cased with the invariant culture.
        v.AddChild(Text(title.ToUpperInvariant(), 11, AppTheme.Deck.Title, bold: true));
        v.AddChild(Text(body, 12, AppTheme.Deck.Label));
        return v;
    }

    /// <summary>
    /// Transparent, non-interactive frame used for every record and system card.
    /// </summary>
    private static UI.Hud.DeckCard Frame() => new()
    {
        Fill = Colors.Transparent,
        Interactive = false,
        SizeFlagsHorizontal = SizeFlags.ExpandFill,
    };

    /// <summary>
    /// Reads Hide when expanded and View otherwise, with touch sizing on mobile.
    /// </summary>
    private static UI.Hud.DeckKey ToggleKey(bool expanded, System.Action pressed)
    {
        var key = new UI.Hud.DeckKey
        {
            Text = expanded ? Loc.T("Hide") : Loc.T("View"),
            Touch = AppTheme.IsMobile,
            SizeFlagsVertical = SizeFlags.ShrinkBegin,
        };
        key.Pressed += pressed;
        return key;
    }

    /// <summary>
    /// The int is a theme size token passed to AppTheme.Deck.FontSize, not a pixel size.
    /// </summary>
    private static Label Text(string text, int token, Color color, bool bold = false,
        bool wrap = true)
    {
        var l = new Label { Text = text, MouseFilter = MouseFilterEnum.Ignore };
        l.AutowrapMode = wrap ? TextServer.AutowrapMode.WordSmart : TextServer.AutowrapMode.Off;
        l.SizeFlagsHorizontal = wrap ? SizeFlags.ExpandFill : SizeFlags.ShrinkBegin;
        l.AddThemeFontOverride("font", bold ? AppTheme.HudBoldFont : AppTheme.HudFont);
        l.AddThemeFontSizeOverride("font_size", AppTheme.Deck.FontSize(token));
        UiThemeBinding.AddUiColorOverride(l, "font_color", color);
        return l;
    }
}
