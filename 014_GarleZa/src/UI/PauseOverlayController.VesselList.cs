using System;
using System.Collections.Generic;
using Godot;
using GarleZa.Core.Galaxy;
using GarleZa.Core.Sim;
using GarleZa.Engine;
using GarleZa.Net;

namespace GarleZa.UI;

internal sealed partial class PauseOverlayController
{
    void ClearDebris()
    {
        if (World is null || _clearDebris is null) return;

        // As a client, ask the host to remove each of our own craft that counts as debris;
        // the host decides whether it goes.
        var session = Engine.Bootstrap.Session;
        // This branch runs only for a client with no host. The label below says "asked" because
        // removal happens only if the host agrees.
        if (session is { Host: null, Client: { } netClient })
        {
            if (session.OutOfSync)
            {
                session.Notify(Loc.T(WorldState.PrivateTimelineEditNotice));
                return;
            }

            var clearable = new List<Vessel>();
            // Only craft that are not remote are asked about, so a client never requests removal
            // of another player's craft.
            World.CollectClearableDebris(clearable, static v => !v.Remote);
            for (int i = 0; i < clearable.Count; i++)
                netClient.RequestRemoveVessel(clearable[i].Id);
            SetButtonLabel(_clearDebris, clearable.Count == 0
                ? ClearDebrisCompleteLabel(0)
                : Loc.P(clearable.Count, "Asked to clear {0} object", "Asked to clear {0} objects"));
            return;
        }

        // Offline, both values stay null. As host, the host's own rule and the guests' active
        // craft shape what is cleared.
        Func<Vessel, bool>? predicate = null;
        IReadOnlyList<Vessel>? guestCraft = null;
        if (session?.Host is { } host)
        {
            predicate = host.CanClearAsDebris;
            guestCraft = host.GuestActiveCraft();
        }
        int n = World.BeginClearDebris(predicate, guestCraft);
        SetButtonLabel(_clearDebris, World.ClearDebrisInProgress
            ? ClearDebrisProgressLabel(n)
            : ClearDebrisCompleteLabel(0));
        // The button stays disabled while a batch clear runs. The flag lets AdvanceClearDebris
        // show the final count exactly once.
        SetRowEnabled(_clearDebris, !World.ClearDebrisInProgress);
        _clearDebrisUiRunning = World.ClearDebrisInProgress;
    }

    /// <summary>
    /// Advances an in-progress batch clear (runs even while the overlay is closed).
    /// </summary>
    void AdvanceClearDebris()
    {
        if (World is null) return;

        if (World.ClearDebrisInProgress)
        {
            _clearDebrisUiRunning = true;
            // A false result means more remains, so the label keeps showing progress.
            if (!World.ProcessClearDebrisBatch(8, OnDebrisRemoved))
                return;
        }
        else if (!_clearDebrisUiRunning)
        {
            return;
        }

        // The flag is reset before the button check, so a button freed while the overlay was
        // closed does not make this repeat.
        _clearDebrisUiRunning = false;
        if (_clearDebris is null || !GodotObject.IsInstanceValid(_clearDebris))
            return;
        SetButtonLabel(_clearDebris, ClearDebrisCompleteLabel(World.ClearDebrisRemovedCount));
        SetRowEnabled(_clearDebris, true);
    }

    static string ClearDebrisProgressLabel(int count) =>
        Loc.P(count, "Clearing {0} object", "Clearing {0} objects");

    static string ClearDebrisCompleteLabel(int count) =>
        Loc.P(count, "Cleared {0} object", "Cleared {0} objects");

    void OpenBugReport()
    {
        // One at a time.
        if (_bugReport is not null && GodotObject.IsInstanceValid(_bugReport))
            return;
        _bugReport = BugReportDialog.Open(_buttonLayer);
    }

    public void DevOpenDiagnostics() => OpenDiagnostics();

    void OpenDiagnostics()
    {
        if (_diagnostics is not null && GodotObject.IsInstanceValid(_diagnostics)) return;
        _diagnostics = DiagnosticsDialog.Open(_buttonLayer);
    }

    void OpenFlightLog()
    {
        if (World is null) return;
        // IsInstanceValid is false once a dialog has been freed, so a closed dialog can be opened
        // again.
        if (_flightLog is not null && GodotObject.IsInstanceValid(_flightLog)) return;
        _flightLog = FlightLogDialog.Open(_buttonLayer, World);
    }

    /// <summary>
    /// Every craft in the game, grouped: here, other players', between stars, waiting
    /// between stars, in other star systems, and asteroids.
    ///
    /// On the server this is also the one place that lists every player's craft at once.
    /// </summary>
    void BuildVesselsContent()
    {
        WorldState? world = World;
        if (world is null) return;

        // The search is cleared only on entering the section. A rebuild while already here keeps
        // the typed query, and the search field is refilled from it.
        if (_enteredSection) _vesselQuery = "";
        _vesselRows.Clear();
        _vesselGroups.Clear();
        _vesselNoMatches = null;
        // Each rebuild starts again from a single batch.
        _vesselRowBudget = VesselRowBatch;
        AttachVesselRowGrowth();

        GameSession? session = Shared;
        _shownWaitingJourney = WaitingJourneyNow();

        // Ask afresh each time the panel opens, rather than caching: the answer is about
        // everyone else, so there is no lifetime to this page, and reopening it is how a
        // player expects to find out whether things have finished moving.
        if (_enteredSection) session?.Client?.RequestCraftsElsewhere();
        bool networked = session is not null && session.IsNetworked;

        List<VesselWarpReport> here = new(), elsewhere = new(), deep = new(), asteroids = new();
        foreach (var report in WarpLimitInspector.Inspect(world))
        {
            Vessel v = report.Vessel;
            // A ground structure's rating is battery storage rather than a warp
            // bottleneck, and it cannot move, so it has no place in this list.
#if GARLEZA_OTHER_VERSION
            if (v.Kind == VesselKind.Structure) continue;
#endif
            if (v.Kind == VesselKind.Asteroid) { asteroids.Add(report); continue; }
            if (world.Galaxy.IsInterstellar(v.Id)) { deep.Add(report); continue; }
            // On the server this shows everyone's craft, which here is not a thing to look
            // through but the point of the page.
            if (networked && IsOthersCraft(session!, v)) { elsewhere.Add(report); continue; }
            here.Add(report);
        }
        here.Sort(CompareReports);
        deep.Sort(CompareReports);
        asteroids.Sort(CompareReports);
        // Whose a craft is before how near it is here; it is all the same to anyone who
        // is not them.
        elsewhere.Sort((a, b) =>
        {
            // A craft with no known owner sorts as an empty name, so it comes first. Ties fall
            // back to the usual order.
            int byOwner = string.Compare(session!.PlayerNameOf(a.Vessel) ?? "", session.PlayerNameOf(b.Vessel) ?? "",
                StringComparison.OrdinalIgnoreCase);
            return byOwner != 0 ? byOwner : CompareReports(a, b);
        });

        var archived = ArchivedRoster(world);
        int archivedCraft = 0;
        foreach (var sys in archived) archivedCraft += sys.Vessels.Count;
        var inTransitElsewhere = WaitingBetweenStars(world);
        archivedCraft += inTransitElsewhere.Count;
        // A suspended journey counts as one craft elsewhere. archivedCraft gathers everything
        // outside the loaded lists, and it feeds both the summary and the empty-page test.
        if (session?.Client is { } journeyClient && journeyClient.SuspendedJourneyClock != 0)
            archivedCraft++;
        IReadOnlyList<CraftElsewhere>? others = networked ? session!.Client?.CraftsElsewhere : null;
        int otherCraft = others?.Count ?? 0;
        archivedCraft += otherCraft;

        AddPageHeading(Loc.T("VESSELS"), networked ? SharedVesselsSummary(here, elsewhere, otherCraft) : VesselsSummary(here, deep, archivedCraft));

        int total = here.Count + elsewhere.Count + deep.Count + asteroids.Count + archivedCraft;
        if (total == 0)
        {
            _pageSlot.AddChild(UiKit.EmptyState(LucideIcons.Satellite,
                Loc.T("No craft yet"), Loc.T("Launch a rocket and it will be listed here.")));
            return;
        }

        // The count includes craft in other systems, so even a few loaded craft get a search field
        // when many wait elsewhere.
        if (total >= 6) AddVesselSearch();

        bool otherSystems = OtherSystemsAvailable;
        if (here.Count > 0)
        {
            string heading = networked
                ? Loc.T("YOUR CRAFT")
                : otherSystems
                    ? Loc.F<string>("{0} · YOU ARE HERE", SystemDisplayName(CurrentStar()).ToUpperInvariant())
                    : Loc.T("IN FLIGHT");
            VBoxContainer group = BeginVesselGroup(heading);
            foreach (var report in here) AddLoadedVesselRow(group, world, report, session!);
            EndVesselGroup(group);
        }
        if (elsewhere.Count > 0)
        {
            VBoxContainer group = BeginVesselGroup(Loc.T("OTHER PLAYERS"));
            foreach (var report in elsewhere) AddLoadedVesselRow(group, world, report, session!);
            EndVesselGroup(group);
        }
        if (deep.Count > 0)
        {
            VBoxContainer group = BeginVesselGroup(Loc.T("BETWEEN STARS"));
            foreach (var report in deep) AddLoadedVesselRow(group, world, report, session!);
            EndVesselGroup(group);
        }
        if (inTransitElsewhere.Count > 0)
        {
            VBoxContainer group = BeginVesselGroup(Loc.T("WAITING BETWEEN STARS"));
            foreach (var craft in inTransitElsewhere)
                AddVesselCard(group, WaitingVesselCard(world, craft));
            EndVesselGroup(group);
        }
        if (session?.Client is not null)
            AddWaitingJourneyCard(session.Client);
        if (others is not null && otherCraft > 0)
            AddCraftsElsewhereCards(session!.Client!, others);
        foreach (var sys in archived)
        {
            VBoxContainer group = BeginVesselGroup(sys.Name.ToUpperInvariant() + " · " + sys.Distance);
            foreach (var v in sys.Vessels)
                AddVesselRow(group, $"{v.Name} {ArchivedVesselDetail(v)} {sys.Name}",
                    () => ArchivedVesselCard(world, v, sys.Name));
            EndVesselGroup(group);
        }
        // All loaded together and after the named systems, because "nothing with a name"
        // is the one place to look when the thing you wanted is no longer listed.
        if (asteroids.Count > 0)
        {
            VBoxContainer group = BeginVesselGroup(Loc.T("ASTEROIDS"));
            foreach (var report in asteroids) AddLoadedVesselRow(group, world, report, session!);
            EndVesselGroup(group);
        }

        // The label is created even when there are results; the filter toggles it whenever a
        // search matches nothing.
        _vesselNoMatches = UiKit.SansLabel(Loc.T("No craft match the search."), 12, AppTheme.TextSecondary);
        _vesselNoMatches.HorizontalAlignment = HorizontalAlignment.Center;
        _vesselNoMatches.Visible = false;
        _pageSlot.AddChild(_vesselNoMatches);

        if (world.Incidents.Entries.Count > 0)
            AddIncidentsGroup(world);
        // Until this call no deferred row exists as a control, so this is what builds the first
        // batch.
        ApplyVesselFilter();
    }

    /// <summary>The active craft first, then those holding time warp back, then the rest, each by name.</summary>
    static int CompareReports(VesselWarpReport a, VesselWarpReport b)
    {
        // Three buckets: active is 0, holding warp back is 1, the rest are 2. Within a bucket
        // names are compared ordinally, so the order is case-sensitive.
        int bucketA = a.IsActive ? 0 : a.HoldsWarpCap ? 1 : 2;
        int bucketB = b.IsActive ? 0 : b.HoldsWarpCap ? 1 : 2;
        return bucketA != bucketB ? bucketA.CompareTo(bucketB) : string.CompareOrdinal(a.Vessel.Name, b.Vessel.Name);
    }

    string VesselsSummary(List<VesselWarpReport> here, List<VesselWarpReport> between, int elsewhere)
    {
        var sentences = new List<string>();
        int total = here.Count + between.Count;
        // The asteroids are not in this count, and `between` is the between-stars list.
        sentences.Add(Loc.P(total, "{0} craft here.", "{0} craft here."));
        if (elsewhere > 0)
            sentences.Add(Loc.P(elsewhere, "{0} more waits in another star system.", "{0} more wait in other star systems."));
        var gated = new List<string>();
        foreach (var report in here)
            if (report.HoldsWarpCap) gated.Add(report.Vessel.Name);
        foreach (var report in between)
            if (report.HoldsWarpCap) gated.Add(report.Vessel.Name);
        if (gated.Count > 0)
            sentences.Add(Loc.F<string>("Time warp is held back by {0}.", string.Join(", ", gated)));
        return string.Join(" ", sentences);
    }

    /// <summary>
    /// How this page reads when "here" is every craft on the server.
    /// </summary>
    static string SharedVesselsSummary(List<VesselWarpReport> mine, List<VesselWarpReport> others, int away)
    {
        // For example: "Everything on this server: 3 craft of yours here (1 more in another star
        // system) and 2 from other players." With nothing away, the "here" clause is left out.
        string of = Loc.P(mine.Count, "{0} craft of yours", "{0} craft of yours");
        if (away > 0) of += Loc.P(away, " here ({0} more in another star system)", " here ({0} more in other star systems)");

        string from = Loc.P(others.Count, "{0} from another player", "{0} from other players");

        // Whose craft is holding warp back is the useful part in a shared game, since it
        // may be the one you are waiting on.
        var gated = new List<string>();
        // Only your own craft are named here, because other players' craft are passed in as
        // `others`.
        foreach (var report in mine)
            if (report.HoldsWarpCap) gated.Add(report.Vessel.Name);
        string warp = gated.Count == 0 ? "" : Loc.F<string>(" Time warp is held back by {0}.", string.Join(", ", gated));

        return Loc.F<string, string, string>("Everything on this server: {0} and {1}.{2}", of, from, warp);
    }

    /// <summary>
    /// Star systems you are not in, each with something still there.
    ///
    /// A system is dormant whenever it is not where you stand, even when you have a probe out
    /// there listening, so the test is just vessels: one with nothing in it has been
    /// cleared and is worth nothing to anyone.
    /// </summary>
    List<ArchivedSystem> ArchivedRoster(WorldState world)
    {
        var systems = new List<ArchivedSystem>();
        StarSystemDef here = CurrentStar();
        // With craft between the stars, the current system's dormant copy is listed too.
        bool seeTransit = world.Galaxy.InterstellarVessels.Count > 0;

        foreach (var (id, dormant) in world.Galaxy.DormantSystems)
        {
            // The system you are in has a dormant copy too. It is only listed while some craft is
            // between the stars.
            if (id == world.Galaxy.CurrentSystemId && !seeTransit) continue;

            var vessels = new List<Vessel>();
            foreach (var v in dormant.Vessels)
#if GARLEZA_OTHER_VERSION
                if (v.Kind != VesselKind.Structure)
#endif
                    vessels.Add(v);
            // A system holding only structures is left out, since structures are never listed.
            if (vessels.Count == 0) continue;
            vessels.Sort((a, b) => string.CompareOrdinal(a.Name, b.Name));

            StarSystemDef? def = GalacticCatalog.Default.TryById(id);
            // An unknown system gets an infinite distance, so it sorts last, shows no distance
            // text and is named by its id.
            double light = def is null ? double.PositiveInfinity : (def.PositionLightYears - here.PositionLightYears).Length;
            systems.Add(new ArchivedSystem(
                def is not null ? SystemDisplayName(def) : id,
                def is null ? "" : InterstellarReadout.FormatMapLightYears(light),
                light, vessels));
        }
        // List.Sort is not stable, so systems at the same distance, such as several unknown ones,
        // may come in any order.
        systems.Sort((a, b) => a.LightYears.CompareTo(b.LightYears));
        return systems;
    }

    /// <summary>
    /// Starts a group; the rows added until <see cref="EndVesselGroup"/> belong to it, so
    /// the search can hide a group whose rows all miss.
    /// </summary>
    VBoxContainer BeginVesselGroup(string caption)
    {
        // An archived system with no known distance gets a caption like "NAME · ", and trimming
        // turns it into "NAME".
        var group = PageGroup(caption.TrimEnd(' ', '·'));
        // A group starts with an empty range (end equal to first). EndVesselGroup fills in the
        // end, so groups must not nest, and rows added before EndVesselGroup is called are never
        // filtered or built.
        _vesselGroups.Add((group, _vesselRows.Count, _vesselRows.Count));
        return group;
    }

    void EndVesselGroup(VBoxContainer group)
    {
        int open = _vesselGroups.Count - 1;
        _vesselGroups[open] = (group, _vesselGroups[open].Item2, _vesselRows.Count);
    }

    /// <summary>
    /// Adds a card that is built now rather than when it is wanted.
    /// </summary>
    void AddVesselCard(VBoxContainer group, (Control Card, string Haystack) card)
    {
        group.AddChild(card.Card);
        _vesselRows.Add(new() { Group = group, Haystack = card.Haystack, Card = card.Card });
    }

    /// <summary>Stores how to build a row; it is only built once it is wanted.</summary>
    void AddVesselRow(VBoxContainer group, string haystack, Func<Control> build) =>
        _vesselRows.Add(new() { Group = group, Haystack = haystack, Build = build });

    /// <summary>A loaded craft, with its build closed over rather than built now.</summary>
    void AddLoadedVesselRow(VBoxContainer group, WorldState world, VesselWarpReport report, GameSession session)
    {
        // The haystack holds the name, the detail and the system, so a search can match places and
        // systems. The detail is computed now, while the card is only built later.
        AddVesselRow(group, $"{report.Vessel.Name} {LoadedVesselDetail(world, report, session)} {SystemDisplayName(CurrentStar())}",
            () => LoadedVesselCard(world, report, session).Card);
    }

    /// <summary>
    /// Builds the rows the user is scrolling towards, before they reach them, by watching
    /// the scroll position and the page size.
    /// </summary>
    void AttachVesselRowGrowth()
    {
        // The handlers outlive each rebuild of the page, so they are attached once. A second
        // subscription would add two batches per scroll event.
        if (_vesselRowGrowthAttached) return;
        _vesselRowGrowthAttached = true;
        _scroll.GetVScrollBar().ValueChanged += _ => GrowVesselRowsNearEnd();
        _pageSlot.Resized += GrowVesselRowsNearEnd;
    }

    void GrowVesselRowsNearEnd()
    {
        // The handlers stay attached after the player leaves this section, so they do nothing
        // anywhere else.
        if (!_vesselRowsPending || _section != Section.Vessels) return;
        var bar = _scroll.GetVScrollBar();
        // This is the distance left below the viewport. With MaxValue 3000, Page 800 and scroll
        // 2000 it is 200, and a batch is added only when that is within the margin.
        if (bar.MaxValue - bar.Page - _scroll.ScrollVertical > AppTheme.S(VesselRowGrowMarginPx)) return;
        _vesselRowBudget += VesselRowBatch;
        ApplyVesselFilter();
    }

    /// <summary>
    /// Checks the built rows against the search and the row budget: each in its group, in
    /// order, shown only when it matches, and as many shown as expected. Returns a line
    /// starting "ok" or what is wrong.
    /// </summary>
    public string DevVesselRowsCheck()
    {
        string query = _vesselQuery.Trim();
        int expected = 0, shown = 0, built = 0;
        foreach (var (group, first, end) in _vesselGroups)
        {
            int after = -1;
            for (int i = first; i < end; i++)
            {
                var row = _vesselRows[i];
                bool match = query.Length == 0 || row.Haystack.Contains(query, StringComparison.OrdinalIgnoreCase);
                if (match) expected++;
                if (row.Card is null) continue;
                built++;
                if (row.Card.GetParent() != group) return $"row {i} is not in its group";
                int at = row.Card.GetIndex();
                if (at <= after) return $"row {i} is out of order ({at} after {after})";
                after = at;
                if (row.Card.Visible && !match) return $"row {i} is shown but does not match";
                if (row.Card.Visible) shown++;
            }
        }
        // Expected shown rows are capped by the budget. For example, 30 matches with a budget of
        // 20 should show 20.
        int wanted = Math.Min(expected, _vesselRowBudget);
        return shown == wanted
            ? $"ok rows={_vesselRows.Count} matches={expected} built={built} shown={shown} pending={_vesselRowsPending}"
            : $"shown {shown}, expected {wanted}";
    }

    /// <summary>Scrolls to the end of the page, which is what a player does.</summary>
    public void DevVesselRowsGrow()
    {
        _scroll.ScrollVertical = (int)_scroll.GetVScrollBar().MaxValue;
        // This grows the rows directly rather than waiting for the scroll signal, so the check can
        // run straight after.
        if (!_vesselRowsPending) return;
        _vesselRowBudget += VesselRowBatch;
        ApplyVesselFilter();
    }

    /// <summary>Types a search, as the search field does.</summary>
    public void DevVesselQuery(string query)
    {
        _vesselQuery = query;
        // Like the search field, a new query starts again from one batch.
        _vesselRowBudget = VesselRowBatch;
        ApplyVesselFilter();
    }

    /// <summary>Builds one row where it belongs in its group, not at the end of it.</summary>
    void BuildVesselRow(int index)
    {
        var row = _vesselRows[index];
        var card = row.Build!();
        // Clearing the builder means the row is built once and the closure is released.
        row.Build = null;
        row.Card = card;
        row.Group.AddChild(card);
        // Rows of one group sit next to each other in _vesselRows, so the scan stops at the first
        // row of another group. The new card goes just before the next built row, or stays at the
        // end when there is none.
        for (int i = index + 1; i < _vesselRows.Count; i++)
        {
            var later = _vesselRows[i];
            if (later.Group != row.Group) break;
            if (later.Card is not null) { row.Group.MoveChild(card, later.Card.GetIndex()); break; }
        }
    }

    void AddVesselSearch()
    {
        var search = new LineEdit
        {
            PlaceholderText = Loc.T("Search craft, places and systems"),
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            Text = _vesselQuery,
        };
        UiKit.ApplySearchField(search, new Vector2(0, VesselSearchFieldHeight), RoomCodeGlyph);
        search.TextChanged += text =>
        {
            _vesselQuery = text;
            _vesselRowBudget = VesselRowBatch;
            ApplyVesselFilter();
        };
        _pageSlot.AddChild(search);
    }

    /// <summary>
    /// Shows the rows the search matches, up to the row budget, building any that are
    /// not built yet.
    ///
    /// Built rows the search rules out are hidden rather than thrown away, and a group
    /// with nothing shown is hidden with them.
    /// </summary>
    void ApplyVesselFilter()
    {
        string query = _vesselQuery.Trim();
        int matches = 0, shown = 0;
        foreach (var (group, first, end) in _vesselGroups)
        {
            int groupShown = 0;
            for (int i = first; i < end; i++)
            {
                var row = _vesselRows[i];
                bool match = query.Length == 0
                    || row.Haystack.Contains(query, StringComparison.OrdinalIgnoreCase);
                if (match) matches++;
                // Building comes before the visibility test so a row built here is shown in this
                // same pass. Rows that never match are never built.
                if (match && row.Card is null && shown < _vesselRowBudget) BuildVesselRow(i);
                if (row.Card is null) continue;
                // A built row can still be hidden while it matches: after a new search resets the
                // budget, rows past it are hidden rather than discarded.
                bool visible = match && shown < _vesselRowBudget;
                if (row.Card.Visible != visible) row.Card.Visible = visible;
                if (visible) { groupShown++; shown++; }
            }
            // A group with nothing shown is hidden, including one whose matching rows are all
            // still unbuilt.
            if (group.Visible != (groupShown > 0)) group.Visible = groupShown > 0;
        }
        // This flag is what lets scrolling add another batch; it stays false once every match is
        // shown.
        _vesselRowsPending = shown < matches;
        if (_vesselNoMatches is not null && _vesselNoMatches.Visible != (matches == 0))
            _vesselNoMatches.Visible = matches == 0;
    }

    /// <summary>
    /// A card shell: the name with its details underneath, a cluster for badges, and the
    /// controls. Side by side when wide; stacked when narrow.
    /// </summary>
    (PanelContainer Card, HBoxContainer Row, Container Controls) VesselCardShell(
        string name, string detail, bool active)
    {
        var card = UiKit.RowCard();
        card.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        // Non-wide phone: name and wrapped detail stack over the full-width controls.
        BoxContainer path = _wide
            ? new HBoxContainer()
            : new VBoxContainer();
        path.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(8)));
        path.MouseFilter = Control.MouseFilterEnum.Pass;
        card.AddChild(path);
        var text = new VBoxContainer
        {
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            MouseFilter = Control.MouseFilterEnum.Ignore,
        };
        text.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(2)));
        path.AddChild(text);
        var top = new HBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
        top.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(8)));
        text.AddChild(top);
        var title = UiKit.SansLabel(name, RoomCodeGlyph, AppTheme.TextPrimary);
        title.VerticalAlignment = VerticalAlignment.Center;
        // The title is trimmed with an ellipsis, and the tooltip still carries the full name.
        title.ClipText = true;
        title.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
        title.TooltipText = name;
        title.MouseFilter = Control.MouseFilterEnum.Pass;
        title.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        top.AddChild(title);
        var cluster = new HBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
        cluster.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(4)));
        text.AddChild(DetailFlow(detail));
        // When wide, the badges sit beside the text. When narrow, they sit on the title line.
        if (_wide) { cluster.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter; path.AddChild(cluster); }
        else top.AddChild(cluster);
        var controls = (Container)(_wide ? new HBoxContainer() : new HFlowContainer());
        controls.MouseFilter = Control.MouseFilterEnum.Ignore;
        controls.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(4)));
        // The container type depends on the width, so the overrides for both HBoxContainer and
        // HFlowContainer are set. The ones that do not apply are ignored.
        controls.AddThemeConstantOverride("h_separation", Mathf.RoundToInt(AppTheme.S(4)));
        controls.AddThemeConstantOverride("v_separation", Mathf.RoundToInt(AppTheme.S(4)));
        controls.SizeFlagsHorizontal = _wide ? Control.SizeFlags.ShrinkEnd : Control.SizeFlags.ExpandFill;
        controls.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
        path.AddChild(controls);
        return (card, cluster, controls);
    }

    static HFlowContainer DetailFlow(string detail)
    {
        var details = new HFlowContainer
        {
            MouseFilter = Control.MouseFilterEnum.Ignore,
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
        };
        // Spacing is zero because the separator text already supplies the gap.
        details.AddThemeConstantOverride("h_separation", 0);
        details.AddThemeConstantOverride("v_separation", 0);
        // Each part but the last keeps its separator, so "A · B · C" becomes "A · ", "B · " and
        // "C". Lines then wrap only between parts.
        var parts = detail.Split(" · ");
        for (int i = 0; i < parts.Length; i++)
        {
            var word = UiKit.MonoLabel(i < parts.Length - 1 ? parts[i] + " · " : parts[i], 11, AppTheme.TextSecondary);
            word.MouseFilter = Control.MouseFilterEnum.Ignore;
            details.AddChild(word);
        }
        return details;
    }
}
