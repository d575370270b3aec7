/*
 * Builds the Godot controls for choosing a teleport destination: a body list in one pane, and the
 * browsed body's surface sites and orbit editor in the other. Build creates the widgets once and
 * keeps the picker's state in locals that its nested functions capture: the browsed body id, the
 * open family, the drill and fold flags, and the lazily built row arrays. Row presses, search
 * typing and resizes change that state, then call RebuildTree for the left list and Rebuild for
 * the right pane. Body rows are built once and then only shown, hidden or restyled until a layout
 * switch discards them, while the right pane is rebuilt from scratch each time. FitLists pins both
 * list scrolls to one height, taken from the enclosing modal or page scroll once layout is known,
 * and each choice ends in Options.OnPick.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Godot;
using GarleZa.Core.Bodies;
using GarleZa.Core.Bodies.Structures;
using GarleZa.Core.Sim;
using GarleZa.Engine.Audio;

namespace GarleZa.UI;

/// <summary>
/// Picks where a teleport lands. The system's bodies sit in a tree on the left. The browsed
/// body's surface sites and orbit editor sit on the right. On compact screens or a narrow
/// window the panes drill: one list at a time, with a body row that opens the body list.
/// Search filters the bodies and can list matches in other star systems. A chosen destination
/// goes to <see cref="Options.OnPick"/>.
/// </summary>
public static class SpawnSitePicker
{
    /// <summary>
    /// Settings for one Build call. Several members interact: RowAction moves picks onto per-row
    /// keys and hides Footer, OffersRandomSpot has no effect unless RowAction is set, and
    /// OpensOnBodies is dropped when the system has one body or none.
    /// </summary>
    public sealed class Options
    {
        /// <summary>
        /// Supplies the listed bodies and the lookups by id; BodyId, HereBodyId and Current.BodyId
        /// are all matched against its body ids.
        /// </summary>
        public required SolarSystem System { get; init; }
        /// <summary>
        /// Supplies each body's spawn pad and its grouped surface sites for the right pane.
        /// </summary>
        public required StructureCatalog Structures { get; init; }

        /// <summary>The body shown first, in the right pane.</summary>
        public required string BodyId { get; init; }

        /// <summary>Where the craft is now; its row is marked current.</summary>
        public TeleportDestination? Current { get; init; }

        /// <summary>The body the craft is on, marked in the left pane. Null marks none.</summary>
        public string? HereBodyId { get; init; }

        /// <summary>Whether the surface needs solid ground (a teleport needs a place a craft can stand).</summary>
        public bool SurfaceNeedsGround { get; init; }

        /// <summary>
        /// Where the orbit summary and action go when rows carry no action key; hidden when they
        /// do. Its presence also lets the panes grow with a page scroll.
        /// </summary>
        public VBoxContainer? Footer { get; init; }

        /// <summary>
        /// When set, each destination row carries an action key with this text. Null leaves the
        /// rows as plain picks.
        /// </summary>
        public string? RowAction { get; init; }

        /// <summary>Adds a random landing spot row to the surface section of rows with an action key.</summary>
        public bool OffersRandomSpot { get; init; }

        /// <summary>Starts a drilled layout on the body list, with the surface section folded.</summary>
        public bool OpensOnBodies { get; init; }

        /// <summary>Called with the chosen destination.</summary>
        public required Action<TeleportDestination> OnPick { get; init; }

        /// <summary>Called with the body id whenever the right pane switches bodies.</summary>
        public Action<string>? OnBrowse { get; init; }

        /// <summary>
        /// Matches for a query outside this system, listed under other star systems. Null keeps
        /// the search to this system.
        /// </summary>
        public Func<string, IReadOnlyList<ElsewhereMatch>>? SearchElsewhere { get; init; }

        /// <summary>A heading over the picker.</summary>
        public string? Title { get; init; }

        /// <summary>Adds a back button to the heading.</summary>
        public Action? OnBack { get; init; }

        /// <summary>Adds the orbit editor.</summary>
        public bool AllowOrbit { get; init; } = true;

        /// <summary>The orbit section's action button text, when rows carry no action key.</summary>
        public string OrbitAction { get; init; } = Loc.Mark("GO TO ORBIT");

        /// <summary>The right pane's caption suffix.</summary>
        public string SitesCaption { get; init; } = Loc.Mark("DESTINATIONS");

        /// <summary>
        /// Passed through Loc.T when the heading is built. It only appears when OnBack is set,
        /// because the heading gets a back button only then.
        /// </summary>
        public string BackText { get; init; } = Loc.Mark("BACK");
    }

    /// <summary>A search hit in another star system.</summary>
    public sealed record ElsewhereMatch(string Name, string Detail, System.Action Pick)
    {
        /// <summary>
        /// Colour of the result's dot; null falls back to the secondary text colour in
        /// ElsewhereRow.
        /// </summary>
        public Godot.Color? Tint { get; init; }
        /// <summary>
        /// Passed unchanged to the row's body dot.
        /// </summary>
        public UiBodyDot.HaloKind Halo { get; init; }
    }

    /// <summary>
    /// The widgets AddColumn builds for one pane. Root is the whole column, which MountLeft moves
    /// between the panes and the drawer. Scroll is the scroller whose minimum height FitLists pins.
    /// Content is the margin box whose minimum size changes trigger refits, and List is the box
    /// where rows go.
    /// </summary>
    private sealed class Column
    {
        public required Godot.VBoxContainer Root;
        public required Godot.ScrollContainer Scroll;
        public required Godot.VBoxContainer List;
        public required Godot.Control Content;
        public required Godot.Label Caption;
    }

    // One line of the body list: built the first time it is shown, then only shown, hidden or
    // restyled.
    private sealed class BodyRow
    {
        public required Godot.Button Row;
        public required Godot.Label Name;
        /// <summary>
        /// Present only on tree rows at depth one whose family has moons.
        /// </summary>
        public Godot.Button? Fold;
        /// <summary>
        /// Indent level the row was built with; shortlist rows are always 0.
        /// </summary>
        public required int Depth;
        /// <summary>
        /// Last browsed state that was drawn, so ApplyBodyRowState restyles only when it changes.
        /// </summary>
        public bool Browsed;
        /// <summary>
        /// Null when the row has no fold key; otherwise the fold state last drawn.
        /// </summary>
        public bool? MoonsOpen;
    }

    /// <summary>
    /// OnResized switches to the drilled layout when the picker is narrower than this, after
    /// scaling.
    /// </summary>
    private const float SplitMinimumWidth = 760.0f;
    private const float BodyRowHeight = 36.0f;
    /// <summary>
    /// Minimum destination row height, before AppTheme.TouchMin raises it.
    /// </summary>
    private const float SiteRowHeight = 42.0f;
    /// <summary>
    /// Scaled pane heights. The wide and compact values are AddColumn's starting height and
    /// FitLists' upper bound outside a modal. ListHeightMin is the floor FitLists keeps in every
    /// case.
    /// </summary>
    private const float ListHeightWide = 420.0f;
    private const float ListHeightCompact = 360.0f;
    private const float ListHeightMin = 140.0f;
    /// <summary>
    /// Outside a modal card with its own limit, the lists get at most this share of the viewport
    /// height.
    /// </summary>
    private const float ModalContentFraction = 0.72f;
    /// <summary>
    /// Guessed chrome height of a modal card that has no laid-out size yet.
    /// </summary>
    private const float ModalChromeAllowance = 160.0f;
    /// <summary>
    /// The altitude slider runs from 0 to this value on a logarithmic scale; see AltitudeToSlider.
    /// </summary>
    private const double OrbitSliderSteps = 1000.0;
    private const float ListScrollGutter = 8.0f;
    private const float PaneGap = 24.0f;
    /// <summary>
    /// Trailing labels on non-compact screens get this scaled width; compact screens let them size
    /// themselves.
    /// </summary>
    private const float TrailingSlotWidth = 84.0f;
    /// <summary>
    /// Also used as a font size throughout: search field, headings, body names, row text and the
    /// chevron slot.
    /// </summary>
    private const int DisclosureChevronSize = 14;
    private const float ActionKeyHeight = 32.0f;
    /// <summary>
    /// Side of a body row's fold key and of the empty spacer that takes its place on rows without
    /// one.
    /// </summary>
    private const float FoldSlotSize = 24.0f;

    // How many worlds with ground the no-ground section offers, best ranked first.
    private const int GroundElsewhereRows = 8;
    /// <summary>
    /// Must equal the highest rank AddGroundElsewhere assigns plus one, or indexing ranks[rank]
    /// goes out of range.
    /// </summary>
    private const int GroundElsewhereRanks = 5; // its own moons / planets / moons of other worlds / dwarf planets / the rest

    /// <summary>
    /// Compared exactly against CelestialBody.Kind, so the spelling must match the data.
    /// </summary>
    private const string PlanetKind = "planet";
    private const string DwarfPlanetKind = "dwarf planet";
    private const string BrownDwarfKind = "brown dwarf";

    /// <summary>Builds the picker: search, an optional heading, and the body and destination panes.</summary>
    public static Godot.Control Build(Options options)
    {
        Godot.VBoxContainer root = new()
        {
            SizeFlagsHorizontal = Godot.Control.SizeFlags.ExpandFill,
            SizeFlagsVertical = Godot.Control.SizeFlags.ExpandFill
        };
        root.AddThemeConstantOverride("separation", Godot.Mathf.RoundToInt(AppTheme.S(12.0f)));

        // The placeholder tells whether search reaches other systems; a null SearchElsewhere keeps
        // it to this system's bodies.
        Godot.LineEdit search = new() { PlaceholderText = options.SearchElsewhere == null ? Loc.T("Filter bodies") : Loc.T("Search anything") };
        UiKit.ApplySearchField(search, new Godot.Vector2(0.0f, 40.0f), DisclosureChevronSize);
        root.AddChild(search);

        if (options.Title != null || options.OnBack != null)
        {
            root.AddChild(Header(options.Title, Loc.T(options.BackText), options.OnBack));
        }

        // The drilled layout's body row, which opens and closes the body list.
        VBoxContainer bodyLead = new() { Visible = false };
        bodyLead.AddThemeConstantOverride("separation", 0);
        root.AddChild(bodyLead);
        // The drawer that holds the body list when BodiesInDrawer is true; MountLeft moves
        // left.Root into its Body.
        UiDisclosureRegion bodyDrop = new(false, false);
        root.AddChild(bodyDrop);

        Godot.HBoxContainer panes = new() { SizeFlagsVertical = Godot.Control.SizeFlags.ExpandFill };
        panes.AddThemeConstantOverride("separation", Godot.Mathf.RoundToInt(AppTheme.S(AppTheme.IsCompact ? 14.0f : PaneGap)));
        root.AddChild(panes);

        // With a footer both columns get plain scrolls with vertical scrolling disabled, so the
        // page scroll carries the lists and FitLists leaves them alone. The ratios give the bodies
        // 40% and the sites 60% of the width.
        Column left = AddColumn(panes, Loc.T("BODIES"), 0.4f, options.Footer != null);
        Column right = AddColumn(panes, "", 0.6f, options.Footer != null);
        Godot.VBoxContainer leftList = left.List;
        Godot.VBoxContainer rightList = right.List;
        Godot.Label rightCaption = right.Caption;

        // Starts from the theme alone; OnResized later also drills when the picker turns out
        // narrower than SplitMinimumWidth.
        bool drill = AppTheme.IsCompact || AppTheme.IsMobile;
        // True while a drilled layout shows the body list rather than the sites.
        bool bodiesOpen = false;
        bool pageScroll = options.Footer != null;
        // ShowBodies clears this on its first drilled call, so OpensOnBodies applies once. If the
        // picker starts wide, the request waits until OnResized first drills.
        bool openBodiesPending = options.OpensOnBodies;
        // Folds the Surface section on the first Rebuild; any body press or BrowseTo clears it.
        bool foldSites = options.OpensOnBodies;

        // Null here means Rebuild never clears the footer, and AddOrbitSection puts the orbit
        // summary and button inside the section.
        Godot.VBoxContainer? footer = options.RowAction == null ? options.Footer : null;
        if (options.RowAction != null && options.Footer != null)
        {
            options.Footer.Visible = false; // the action keys sit on the rows instead
        }

        // Sorted tree order. Every per-body array below is indexed by position in this list.
        List<CelestialBody> bodies = SortedBodies(options.System);
        // With one body or none there is nothing to choose between, so opening on the body list
        // and folding the sites are both dropped.
        if (bodies.Count <= 1)
        {
            openBodiesPending = false;
            foldSites = false;
        }

        // A missing or barycenter id falls back to the first sorted body, because barycenters have
        // no rows. With an empty list the requested id is kept, and Rebuild then finds nothing to
        // show.
        CelestialBody? requested = options.System.TryById(options.BodyId);
        string browseBodyId = requested != null && !requested.IsBarycenter
            ? options.BodyId
            : bodies.Count > 0 ? bodies[0].Id : options.BodyId;
        // Only the family holding the browsed body starts unfolded in the tree.
        CelestialBody? openFamily = FamilyRoot(options.System.TryById(browseBodyId));
        int listSeparation = Godot.Mathf.RoundToInt(AppTheme.S(4.0f));
        // Three boxes stacked in the left list in this order: the tree, the search shortlist and
        // the other-system matches. RebuildTree decides which of them show.
        Godot.VBoxContainer treeBox = AddBox();
        Godot.VBoxContainer flatBox = AddBox();
        Godot.VBoxContainer elsewhereBox = AddBox();
        elsewhereBox.Visible = false;
        // Built lazily in RebuildTree.
        BodyRow?[] treeRows = new BodyRow?[bodies.Count];
        BodyRow?[] flatRows = new BodyRow?[bodies.Count];

        // Depth and family root for each sorted index, read by RebuildTree and AddRow on every
        // pass.
        int[] depths = new int[bodies.Count];
        CelestialBody?[] families = new CelestialBody?[bodies.Count];
        // Membership is by body object rather than by any Equals override.
        HashSet<CelestialBody> hasMoonsSet = new(ReferenceEqualityComparer.Instance);
        for (int i = 0; i < bodies.Count; i++)
        {
            depths[i] = Depth(bodies[i]);
            families[i] = FamilyRoot(bodies[i]);
            // A body at depth 0 or 1 is its own root. A root gets a fold key only when a deeper
            // body points to it.
            if (families[i] is { } familyRoot && familyRoot != bodies[i])
            {
                hasMoonsSet.Add(familyRoot);
            }
        }

        // The query whose other-system matches are shown, so they are only fetched when it changes.
        string? shownElsewhere = null;

        // Resized also fires when layout first gives the root a size, which is where a narrow
        // picker first switches to drilled.
        root.Resized += OnResized;

        bool filterQueued = false;
        search.TextChanged += OnSearchChanged;
        if (AppTheme.IsDesktop && !drill)
        {
            search.Ready += () => search.GrabFocus(); // opening the picker takes the keyboard
        }

        // The left pane must be in place before the first tree build. The tree is built here only
        // when wide, because drilled layouts build it when the body list opens.
        MountLeft();
        if (!drill)
        {
            RebuildTree(revealBrowsed: true);
        }

        // Rebuild fills the right pane, then ShowBodies picks the drilled page without animation;
        // in the wide layout ShowBodies returns at once.
        Rebuild();
        ShowBodies(openBodiesPending, animate: false);

        bool fitQueued = false;
        // A change in either pane's content can change how tall the lists should be, so refits are
        // queued, at most one per frame.
        left.Content.MinimumSizeChanged += ScheduleFit;
        right.Content.MinimumSizeChanged += ScheduleFit;
        root.Ready += () =>
        {
            // The panes' height is only known once the page has laid out; fit once it has, and
            // again whenever the viewport changes size.
            FitLists();
            Callable.From(() => FitLists()).CallDeferred();
            Godot.Viewport viewport = root.GetViewport();
            System.Action onResize = FitLists;
            viewport.SizeChanged += onResize;
            // Unhooks the handler when the picker leaves the tree, so the viewport keeps no
            // handler for it.
            root.TreeExiting += () => viewport.SizeChanged -= onResize;
        };

        return root;

        // Binds the static FitLists to this picker's root and columns so it works as a handler
        // with no parameters.
        void FitLists()
        {
            SpawnSitePicker.FitLists(root, left, right);
        }

        // Drilled with a page scroll, the body list folds out under the body row instead of
        // taking the page.
        bool BodiesInDrawer()
        {
            return drill && pageScroll;
        }

        // Puts left.Root where the current layout needs it: in the drawer body when drilled under
        // a page scroll, otherwise back in panes as the first child. In the same layout it only
        // reapplies caption and drawer state.
        void MountLeft()
        {
            Node? parent = left.Root.GetParent();
            if (BodiesInDrawer())
            {
                if (parent != bodyDrop.Body)
                {
                    parent?.RemoveChild(left.Root);
                    bodyDrop.Body.AddChild(left.Root);
                }

                left.Caption.Visible = false;
                left.Root.Visible = true;
                return;
            }

            if (parent != panes)
            {
                parent?.RemoveChild(left.Root);
                panes.AddChild(left.Root);
                // AddChild appends at the end, so MoveChild puts the bodies column back ahead of
                // the sites column.
                panes.MoveChild(left.Root, 0);
            }

            left.Caption.Visible = true;
            bodyDrop.SetExpanded(false, false, null);
        }

        // Switches a drilled picker between the body list (bodiesPage true) and the sites. Leaving
        // the list clears the search, so the next opening starts unfiltered.
        void ShowBodies(bool bodiesPage, bool animate = true)
        {
            // The wide layout always shows both panes. openBodiesPending stays set here, for
            // OnResized to use later.
            if (!drill) return;
            openBodiesPending = false;
            bodiesOpen = bodiesPage;
            if (!bodiesPage)
            {
                if (search.HasFocus())
                {
                    search.ReleaseFocus();
                }

                search.Text = "";
            }

            RebuildLead();
            // In the drawer the sites stay visible under the folding list; otherwise the two panes
            // replace each other as pages.
            if (BodiesInDrawer())
            {
                if (bodiesPage) RebuildTree(revealBrowsed: true);
                right.Root.Visible = true;
                bodyDrop.SetExpanded(bodiesPage, animate && root.IsInsideTree(), null);
            }
            else
            {
                left.Root.Visible = bodiesPage;
                right.Root.Visible = !bodiesPage;
                if (animate && root.IsInsideTree())
                {
                    RevealPage(bodiesPage ? left.Root : right.Root);
                }

                if (footer != null) footer.Visible = !bodiesPage; // the footer belongs to the sites page
                if (bodiesPage) RebuildTree(revealBrowsed: true);
            }

            // The new page's content has a different height, so the lists are refitted after
            // layout.
            if (root.IsInsideTree())
            {
                Callable.From(() => FitLists()).CallDeferred();
            }
        }

        /// <summary>The drilled layout's body row: the browsed body, and a toggle for the body list.</summary>
        void RebuildLead()
        {
            // Rebuilt from scratch so the row always shows the current browsed body and the right
            // chevron.
            ClearChildren(bodyLead);
            bodyLead.Visible = drill;
            if (!drill || options.System.TryById(browseBodyId) is not { } body)
            {
                return;
            }

            bodyLead.AddChild(UiKit.DimRule());
            // The toggle goes through ShowBodies, which calls RebuildLead again and redraws this
            // row with the flipped chevron.
            bodyLead.AddChild(BodyChoiceRow(body, bodiesOpen, () => ShowBodies(!bodiesOpen)));
            bodyLead.AddChild(UiKit.DimRule());
        }

        /// <summary>The right pane: the browsed body's surface and orbit sections.</summary>
        void Rebuild()
        {
            // Clears first, so an unknown body leaves an empty pane rather than the previous
            // body's rows.
            ClearChildren(rightList);
            if (footer != null)
            {
                ClearChildren(footer);
            }

            if (options.System.TryById(browseBodyId) is not { } shown)
            {
                return;
            }

            // The name and kind are uppercased here but SitesCaption is not, so a caption supplied
            // in mixed case stays that way.
            rightCaption.Text = Loc.F("{0} · {1} · {2}", Loc.T(shown.DisplayName).ToUpperInvariant(), Loc.T(shown.Kind).ToUpperInvariant(), Loc.T(options.SitesCaption));
            // Hidden when drilled, because the body row above already names the body.
            rightCaption.Visible = !drill;
            // Current counts only on its own body. On any other body no row is marked current, and
            // the orbit controls start from defaults.
            TeleportDestination? here = options.Current is { } now && now.BodyId == shown.Id ? now : null;
            RebuildLead();
            // BrowseTo is passed down for the no-ground list, whose rows can switch the right pane
            // to another world.
            Godot.Control? currentRow = AddSurfaceSection(rightList, options, shown, here, BrowseTo, foldSites);
            if (options.AllowOrbit)
            {
                // openAlone lets the orbit section start expanded when the body shows no surface
                // sites, but only on pickers without action keys.
                AddOrbitSection(rightList, options, shown, here, !HasSurfaceSites(shown, options));
            }

            // Deferred because the row has no position until the next layout. The validity check
            // covers a Rebuild that freed the row in the meantime.
            if (currentRow != null)
            {
                Callable.From(() =>
                {
                    if (GodotObject.IsInstanceValid(currentRow) && currentRow.IsInsideTree())
                    {
                        right.Scroll.EnsureControlVisible(currentRow);
                    }
                }).CallDeferred();
            }
        }

        // Opens the pressed family and closes any other, or closes it if it was already open, so
        // at most one family is unfolded. The browsed body and the scroll position stay as they
        // are.
        void OnFoldToggled(CelestialBody family)
        {
            UiAudio.Instance?.PlayClick();
            openFamily = openFamily == family ? null : family;
            RebuildTree(revealBrowsed: false);
        }

        Godot.VBoxContainer AddBox()
        {
            Godot.VBoxContainer box = new() { SizeFlagsHorizontal = Godot.Control.SizeFlags.ExpandFill };
            box.AddThemeConstantOverride("separation", listSeparation);
            leftList.AddChild(box);
            return box;
        }

        // Builds the row for sorted index `index` and inserts it among the rows already built in
        // the same box, following sorted order. flat selects the shortlist's box and bucket array.
        BodyRow AddRow(int index, bool flat) // flat: the search's shortlist, without indent or fold keys
        {
            CelestialBody body = bodies[index];
            int depth = flat ? 0 : depths[index];
            bool browsed = body.Id == browseBodyId;
            Godot.Button row = new() { CustomMinimumSize = AppTheme.TouchMin(new Godot.Vector2(0.0f, 40.0f)) };
            StyleRow(row, depth, browsed);

            bool here = body.Id == options.HereBodyId;
            // Only depth-one tree rows can carry a fold key; moons and shortlist rows never do.
            bool hasMoons = !flat && depth == 1 && hasMoonsSet.Contains(body);
            bool moonsOpen = body == openFamily;
            CelestialBody family = body;
            AddRowContent(row, body, depth, browsed, here, hasMoons ? moonsOpen : null, () => OnFoldToggled(family), out Godot.Label nameLabel, out Godot.Button? foldKey);

            string id = body.Id;
            row.Pressed += () =>
            {
                UiAudio.Instance?.PlayClick();
                // In the wide tree, pressing the already browsed planet toggles its moons instead
                // of reloading the right pane.
                if (hasMoons && id == browseBodyId && !drill)
                {
                    openFamily = openFamily == family ? null : family;
                    RebuildTree(revealBrowsed: false);
                    return;
                }

                // Pressing the browsed body again still rebuilds while the sites are folded, so
                // the press unfolds them.
                bool changed = id != browseBodyId || foldSites;
                browseBodyId = id;
                // Browsing a body also unfolds its family and closes any other.
                openFamily = families[index];
                foldSites = false;
                options.OnBrowse?.Invoke(id);
                RebuildTree(revealBrowsed: true);
                if (changed)
                {
                    Rebuild();
                }

                // Returns a drilled layout to the sites page; in the wide layout this does
                // nothing.
                ShowBodies(false);
            };
            BodyRow?[] buckets = flat ? flatRows : treeRows;
            Godot.VBoxContainer box = flat ? flatBox : treeBox;
            // buckets[index] is still null here, because the caller assigns it after return.
            // Example: with rows built for indices 0, 2 and 5, a row for index 4 counts two
            // earlier rows and moves to position 2.
            int position = 0;
            for (int prior = 0; prior < index; prior++)
            {
                if (buckets[prior] != null) position++;
            }
            box.AddChild(row);
            box.MoveChild(row, position);
            return new BodyRow
            {
                Row = row,
                Name = nameLabel,
                Fold = foldKey,
                Depth = depth,
                Browsed = browsed,
                MoonsOpen = hasMoons ? moonsOpen : null,
            };
        }

        /// <summary>
        /// Show exactly the rows this query matches: hide the rest, build a row lazily the first
        /// time it is shown. The search shortlist matches names and ids and indents nothing; the
        /// tree shows planets and the open family's moons.
        /// </summary>
        void RebuildTree(bool revealBrowsed = true)
        {
            Godot.Button? browsedRow = null;
            // The query is trimmed, so text made only of spaces counts as no filter and the tree
            // shows.
            string query = search.Text.Trim();
            bool filtering = query.Length > 0;
            BodyRow?[] buckets = filtering ? flatRows : treeRows;
            bool anyMatch = false;
            for (int i = 0; i < bodies.Count; i++)
            {
                CelestialBody body = bodies[i];
                // A search hit matches the raw name, the translated name or the id, ignoring case.
                // The tree shows every body at depth 0 or 1 plus every member of the open family.
                bool match = filtering
                    ? body.DisplayName.Contains(query, StringComparison.OrdinalIgnoreCase) || Loc.T(body.DisplayName).Contains(query, StringComparison.OrdinalIgnoreCase) || body.Id.Contains(query, StringComparison.OrdinalIgnoreCase)
                    : depths[i] < 2 || families[i] == openFamily;
                BodyRow? row = buckets[i];
                if (!match)
                {
                    // Unmatched rows are hidden, not freed, so reopening a family or clearing a
                    // query reuses them.
                    if (row != null && row.Row.Visible) row.Row.Visible = false;
                    continue;
                }

                // Shortlist and tree rows are kept in separate arrays, because shortlist rows are
                // built flat, with no indent or fold key.
                row ??= buckets[i] = AddRow(i, filtering);
                if (!row.Row.Visible) row.Row.Visible = true;
                anyMatch = true;

                bool browsed = body.Id == browseBodyId;
                // A reused row may have been drawn under an earlier browsed body or open family,
                // so its style is brought up to date.
                ApplyBodyRowState(row, browsed, body == openFamily);
                if (browsed) browsedRow = row.Row;
            }

            treeBox.Visible = !filtering;
            // The shortlist box shows only while filtering and only when at least one body
            // matched.
            flatBox.Visible = filtering && anyMatch;

            // Other-system results are keyed by the query. The same query, or a rerun with no
            // filter, leaves the box and its rows untouched and calls SearchElsewhere again only
            // for a new query.
            string? elsewhere = filtering && options.SearchElsewhere != null ? query : null;
            if (elsewhere != shownElsewhere)
            {
                shownElsewhere = elsewhere;
                ClearChildren(elsewhereBox);
                if (elsewhere != null)
                {
                    // SearchElsewhere may return null or an empty list; either one adds no heading
                    // and no rows.
                    IReadOnlyList<ElsewhereMatch>? matches = options.SearchElsewhere!.Invoke(elsewhere);
                    if (matches != null && matches.Count > 0)
                    {
                        Godot.Label caption = UiKit.SectionLabel(Loc.T("OTHER STAR SYSTEMS"), false);
                        Godot.MarginContainer headerPad = new();
                        headerPad.AddThemeConstantOverride("margin_left", Godot.Mathf.RoundToInt(AppTheme.S(12.0f)));
                        headerPad.AddThemeConstantOverride("margin_top", Godot.Mathf.RoundToInt(AppTheme.S(12.0f)));
                        headerPad.AddChild(caption);
                        elsewhereBox.AddChild(headerPad);
                        foreach (ElsewhereMatch hit in matches)
                        {
                            elsewhereBox.AddChild(ElsewhereRow(hit));
                        }
                    }
                }

                // Visible only when a heading and rows were added.
                elsewhereBox.Visible = elsewhereBox.GetChildCount() > 0;
            }

            // Scrolls the left list to the browsed row after layout. It is skipped if the row was
            // freed, hidden or no longer sits under this scroll by then.
            if (revealBrowsed && browsedRow != null)
            {
                Callable.From(() =>
                {
                    if (GodotObject.IsInstanceValid(browsedRow) && browsedRow.Visible && left.Scroll.IsAncestorOf(browsedRow))
                    {
                        left.Scroll.EnsureControlVisible(browsedRow);
                    }
                }).CallDeferred();
            }
        }

        // Switches the right pane to body id from outside the body list; an unknown id does
        // nothing. Wide layouts rebuild the tree to move the highlight, while drilled ones build
        // it when the list next opens.
        void BrowseTo(string id)
        {
            if (options.System.TryById(id) is not { } target)
            {
                return;
            }

            browseBodyId = id;
            openFamily = FamilyRoot(target);
            foldSites = false;
            options.OnBrowse?.Invoke(id);
            if (!drill)
            {
                RebuildTree(revealBrowsed: true);
            }

            Rebuild();
            ShowBodies(false);
        }

        // Drill on compact and mobile screens, or when the picker is narrower than the split
        // needs. Switching rebuilds the lists for the new layout.
        void OnResized()
        {
            bool compact = AppTheme.IsCompact || AppTheme.IsMobile || root.Size.X < AppTheme.S(SplitMinimumWidth);
            if (drill == compact)
            {
                return;
            }

            // A layout switch returns to the sites page with both panes visible. It then discards
            // every built body row, and rebuilds the tree only for the wide layout, because
            // drilled layouts build it when the list opens.
            drill = compact;
            MountLeft();
            left.Root.Visible = !drill || BodiesInDrawer();
            right.Root.Visible = true;
            if (footer != null) footer.Visible = true;
            bodiesOpen = false;
            foreach (Godot.VBoxContainer box in new[] { treeBox, flatBox })
            {
                foreach (Node child in box.GetChildren())
                {
                    box.RemoveChild(child);
                    child.QueueFree();
                }
            }
            // Cleared once the old rows are queued for freeing, so the next RebuildTree builds
            // fresh rows instead of reusing freed ones.
            Array.Clear(treeRows);
            Array.Clear(flatRows);
            if (!drill)
            {
                RebuildTree();
            }

            Rebuild();
            // An OpensOnBodies request still pending from a wide start is carried out the first
            // time the picker drills.
            if (drill && openBodiesPending)
            {
                ShowBodies(true, false);
            }

            // Refits at once, because the panes just changed place and visibility.
            FitLists();
        }

        // Typing on a drilled sites page opens the body list; otherwise the filter runs once per
        // frame however many keys arrive.
        void OnSearchChanged(string text)
        {
            // The typed text stays in the field; ShowBodies(true) builds the tree, and RebuildTree
            // reads the query from the field.
            if (drill && !bodiesOpen)
            {
                ShowBodies(true);
                return;
            }

            if (filterQueued) return;
            filterQueued = true;
            Callable.From(() =>
            {
                filterQueued = false;
                // The picker may have been freed before the deferred call runs.
                if (GodotObject.IsInstanceValid(leftList))
                {
                    RebuildTree();
                }
            }).CallDeferred();
        }

        // Combines content size changes into one deferred FitLists. It skips while the root is
        // outside the tree, where the Ready handler does the first fit.
        void ScheduleFit()
        {
            if (fitQueued || !root.IsInsideTree()) return;
            fitQueued = true;
            Callable.From(() => { fitQueued = false; FitLists(); }).CallDeferred();
        }
    }

    /// <summary>Fades a drilled page in with a slight vertical grow.</summary>
    private static void RevealPage(Godot.Control page)
    {
        // Pivot at the top-left, so the page stretches down from its top edge.
        page.PivotOffset = Godot.Vector2.Zero;
        page.Modulate = AppTheme.WithA(Godot.Colors.White, 0.35f);
        page.Scale = new Godot.Vector2(1.0f, 0.97f);
        Godot.Tween tween = page.CreateTween();
        tween.SetTrans(Godot.Tween.TransitionType.Cubic);
        tween.SetEase(Godot.Tween.EaseType.Out);
        // Parallel, so the fade and the stretch run together over 0.24 seconds rather than one
        // after the other.
        tween.SetParallel(true);
        tween.TweenProperty(page, "modulate:a", 1.0f, 0.24);
        tween.TweenProperty(page, "scale:y", 1.0f, 0.24);
    }

    /// <summary>A heading strip: the title, then a back button; stacked on compact screens.</summary>
    public static Godot.Control Header(string? title, string backText, System.Action? onBack)
    {
        Godot.BoxContainer line = AppTheme.IsCompact ? new Godot.VBoxContainer() : new Godot.HBoxContainer();
        line.SizeFlagsHorizontal = Godot.Control.SizeFlags.ExpandFill;
        line.AddThemeConstantOverride("separation", Godot.Mathf.RoundToInt(AppTheme.S(AppTheme.IsCompact ? 8.0f : 12.0f)));

        if (title != null)
        {
            Godot.Label heading = UiKit.HeadingLabel(title, DisclosureChevronSize, AppTheme.TextPrimary, true);
            heading.SizeFlagsHorizontal = Godot.Control.SizeFlags.ExpandFill;
            heading.VerticalAlignment = Godot.VerticalAlignment.Center;
            heading.AutowrapMode = Godot.TextServer.AutowrapMode.WordSmart;
            line.AddChild(heading);
        }

        if (onBack != null)
        {
            System.Action back = onBack;
            Godot.Button button = UiKit.OutlinedButton(backText, () =>
            {
                UiAudio.Instance?.PlayClick();
                back();
            }, LucideIcons.ArrowLeft, false, false, false, false);
            // Shrink flags keep the back button at its own size instead of stretching it across
            // the heading strip.
            button.SizeFlagsHorizontal = Godot.Control.SizeFlags.ShrinkBegin;
            button.SizeFlagsVertical = Godot.Control.SizeFlags.ShrinkCenter;
            line.AddChild(button);
        }

        return line;
    }

    /// <summary>
    /// Pins the list panes' height. A scroll that stretched with its content would show nothing,
    /// so the height comes from the page scroll or modal card that holds the picker.
    /// </summary>
    private static void FitLists(Godot.Control root, Column bodies, Column sites)
    {
        if (!GodotObject.IsInstanceValid(root) || !root.IsInsideTree()) return;
        if (bodies.Scroll.VerticalScrollMode == Godot.ScrollContainer.ScrollMode.Disabled) return; // the page scrolls instead

        float height;
        UiModal? modal = FindModal(root);
        // Outside a modal, the height is the theme height unless a sized page scroll holds the
        // picker. In that case it is whatever the page leaves after the picker's other controls
        // and 12 more, kept between ListHeightMin and the theme height.
        if (modal == null)
        {
            height = AppTheme.S(AppTheme.IsCompact ? ListHeightCompact : ListHeightWide);
            if (PageScroll(root) is { } page && page.Size.Y > 0.0f)
            {
                // Example at scale 1 on a wide screen: page 800, root minimum 700 with the
                // scroll's minimum 420 gives chrome 280, and 800 − 280 − 12 = 508 is clamped down
                // to 420.
                float chrome = root.GetCombinedMinimumSize().Y - bodies.Scroll.CustomMinimumSize.Y;
                height = Mathf.Clamp(page.Size.Y - chrome - AppTheme.S(12.0f), AppTheme.S(ListHeightMin), height);
            }
        }
        else if (modal.FillsContentHeight)
        {
            height = AppTheme.S(ListHeightMin);
        }
        else
        {
            Godot.Vector2 viewport = AppTheme.ViewportSize;
            var (_, top, _, bottom) = UiSafeArea.InsetsPx();
            // The card's own chrome around its scroll; the fixed allowance covers a card not yet laid out.
            float chromeAllowance = modal.CardRect.Size.Y - modal.Scroll.Size.Y;
            if (chromeAllowance <= 0.0f)
            {
                chromeAllowance = AppTheme.S(ModalChromeAllowance);
            }

            // Example at scale 1 with no insets, a 1000-pixel viewport and the 160 allowance:
            // min(720, 1000 − 24 − 160 = 816) gives 720.
            float visibleHeight = Mathf.Min(viewport.Y * ModalContentFraction,
                viewport.Y - AppTheme.S(24.0f) - top - bottom - chromeAllowance);
            // A positive content limit on the modal replaces the computed visible height outright.
            if (modal.ContentHeightLimit > 0.0f)
            {
                visibleHeight = modal.ContentHeightLimit;
            }

            // Takes away the picker's height outside the lists, whatever the parent adds beyond
            // the picker, and 8 more, never going under ListHeightMin. Example: visible 720, root
            // minimum 600 with a list minimum of 420, and a parent minimum of 640, gives 720 − 180
            // − 40 − 8 = 492.
            float rootMinimum = root.GetCombinedMinimumSize().Y;
            float chromeMinimum = rootMinimum - bodies.Scroll.CustomMinimumSize.Y;
            Godot.Control? parentControl = root.GetParent() as Godot.Control;
            float labelMinimum = parentControl != null
                ? Mathf.Max(0.0f, parentControl.GetCombinedMinimumSize().Y - rootMinimum)
                : 0.0f;
            height = Mathf.Max(AppTheme.S(ListHeightMin), visibleHeight - chromeMinimum - labelMinimum - AppTheme.S(8.0f));
            // No taller than the lists need.
            float contentHeight = Mathf.Max(ContentHeight(bodies), ContentHeight(sites));
            // Capped at the taller visible pane's content, but never under ListHeightMin; with 300
            // of content the 492 above becomes 300.
            height = Mathf.Min(height, Mathf.Max(AppTheme.S(ListHeightMin), contentHeight));
        }

        if (Mathf.Abs(bodies.Scroll.CustomMinimumSize.Y - height) < 0.5f) return; // keep a settled layout still

        // Both scrolls get the same height so the panes line up; only the bodies scroll was
        // compared above.
        bodies.Scroll.CustomMinimumSize = new Godot.Vector2(0.0f, height);
        sites.Scroll.CustomMinimumSize = new Godot.Vector2(0.0f, height);
    }

    /// <summary>
    /// The nearest ScrollContainer above the picker, or null when there is none.
    /// </summary>
    private static Godot.ScrollContainer? PageScroll(Godot.Node node)
    {
        for (Godot.Node? walk = node.GetParent(); walk != null; walk = walk.GetParent())
        {
            if (walk is Godot.ScrollContainer page) return page;
        }

        return null;
    }

    private static float ContentHeight(Column column)
    {
        // A hidden pane's content belongs to the other view.
        return column.Root.Visible ? column.Content.GetCombinedMinimumSize().Y : 0.0f;
    }

    /// <summary>
    /// The nearest UiModal ancestor at any depth, or null.
    /// </summary>
    private static UiModal? FindModal(Godot.Node node)
    {
        for (Godot.Node? walk = node.GetParent(); walk != null; walk = walk.GetParent())
        {
            if (walk is UiModal card) return card;
        }

        return null;
    }

    /// <summary>One collapsible section, flush with the pane, with a clear panel.</summary>
    private static UiDisclosure Section(string title, bool expanded, bool nested = false, bool rows = false)
    {
        UiDisclosure section = UiKit.Disclosure(title, expanded);
        // Margin overrides apply only when the disclosure body sits in a MarginContainer; any
        // other layout keeps its margins.
        if (section.Body.GetParent() is Godot.MarginContainer wrap)
        {
            // Nested folders keep their left margin, which indents them under the Surface section.
            if (!nested)
            {
                wrap.AddThemeConstantOverride("margin_left", 0);
            }
            wrap.AddThemeConstantOverride("margin_right", 0);
            // Row sections drop the vertical margins and the separation so that rows sit edge to
            // edge.
            if (rows)
            {
                wrap.AddThemeConstantOverride("margin_top", 0);
                wrap.AddThemeConstantOverride("margin_bottom", 0);
            }
        }

        if (rows)
        {
            section.Body.AddThemeConstantOverride("separation", 0);
        }

        UiColor clear = AppTheme.WithA(AppTheme.Surface, 0.0f);
        UiThemeBinding.AddUiStyleboxOverride(section, "panel", UiKit.RoundBox(clear, clear, 0, 0.0f, 0.0f, null, 0.0f, 2.0f));

        // A folder keeps its own title case; a top-level section reads as a caption.
        string text = nested ? title : title.ToUpperInvariant();
        section.SetTitle(text, AppTheme.SansFont);
        // FindLabel finds the title label by its text, so it only works after SetTitle has set
        // that text.
        if (!nested && FindLabel(section, text) is { } label)
        {
            UiKit.ApplySectionLabel(label, false);
        }

        return section;
    }

    /// <summary>
    /// Empty text clears the status and skips the lookup; otherwise the status label is found by
    /// its text and given the fixed trailing slot.
    /// </summary>
    private static void SetStatus(UiDisclosure section, string text, UiColor color)
    {
        section.SetStatus(text, color);
        if (text.Length == 0) return;
        if (FindLabel(section, text) is { } label) FixTrailingSlot(label);
    }

    private static void FixTrailingSlot(Godot.Label label)
    {
        // A fixed slot, so trailing text lines up from row to row.
        label.CustomMinimumSize = AppTheme.IsCompact ? Godot.Vector2.Zero : new Godot.Vector2(AppTheme.S(TrailingSlotWidth), 0.0f);
        label.HorizontalAlignment = Godot.HorizontalAlignment.Right;
    }

    /// <summary>
    /// Searches depth-first through all descendants and returns the first Label whose text equals
    /// `text` exactly, or null.
    /// </summary>
    private static Godot.Label? FindLabel(Godot.Node node, string text)
    {
        foreach (Godot.Node child in node.GetChildren())
        {
            if (child is Godot.Label label && label.Text == text) return label;
            if (FindLabel(child, text) is { } found) return found;
        }

        return null;
    }

    private static void AddListRow(Godot.VBoxContainer parent, Godot.Control row) => parent.AddChild(row);

    /// <summary>
    /// Builds one pane and appends it to panes, with ratio as its share of the width. pageScroll
    /// gives a plain scroll with scrolling disabled and zero height for the page to carry.
    /// Otherwise the pane gets a DragScroll at the theme's list height with an edge fade.
    /// </summary>
    private static Column AddColumn(Godot.BoxContainer panes, string caption, float ratio, bool pageScroll = false)
    {
        Godot.VBoxContainer column = new()
        {
            SizeFlagsHorizontal = Godot.Control.SizeFlags.ExpandFill,
            SizeFlagsVertical = Godot.Control.SizeFlags.ExpandFill,
            SizeFlagsStretchRatio = ratio,
        };
        column.AddThemeConstantOverride("separation", Godot.Mathf.RoundToInt(AppTheme.S(6.0f)));

        Godot.Label header = UiKit.SectionLabel(caption, false);
        header.AutowrapMode = Godot.TextServer.AutowrapMode.WordSmart;
        // Compact screens inset the caption by the same 12 scaled units that depth-0 rows use for
        // their left margin.
        if (AppTheme.IsCompact)
        {
            Godot.MarginContainer headerPad = new();
            int inset = Godot.Mathf.RoundToInt(AppTheme.S(12.0f));
            headerPad.AddThemeConstantOverride("margin_left", inset);
            headerPad.AddThemeConstantOverride("margin_right", inset);
            headerPad.AddThemeConstantOverride("margin_top", 0);
            headerPad.AddThemeConstantOverride("margin_bottom", 0);
            headerPad.AddChild(header);
            column.AddChild(headerPad);
        }
        else
        {
            column.AddChild(header);
        }

        // Under a page scroll the list grows with its content; otherwise it scrolls on its own.
        Godot.ScrollContainer scroll = pageScroll ? new Godot.ScrollContainer() : new DragScroll();
        scroll.SizeFlagsVertical = Godot.Control.SizeFlags.ExpandFill;
        scroll.SizeFlagsHorizontal = Godot.Control.SizeFlags.ExpandFill;
        scroll.HorizontalScrollMode = Godot.ScrollContainer.ScrollMode.Disabled;
        scroll.VerticalScrollMode = pageScroll ? Godot.ScrollContainer.ScrollMode.Disabled : Godot.ScrollContainer.ScrollMode.Auto;
        // Pass lets presses reach the rows and also travel up to the parent controls.
        scroll.MouseFilter = Godot.Control.MouseFilterEnum.Pass;
        scroll.CustomMinimumSize = new Godot.Vector2(0.0f, pageScroll ? 0.0f : AppTheme.S(AppTheme.IsCompact ? ListHeightCompact : ListHeightWide));

        Godot.MarginContainer content = new() { SizeFlagsHorizontal = Godot.Control.SizeFlags.ExpandFill };
        content.AddThemeConstantOverride("margin_top", Godot.Mathf.RoundToInt(AppTheme.S(4.0f)));
        content.AddThemeConstantOverride("margin_bottom", Godot.Mathf.RoundToInt(AppTheme.S(8.0f)));
        content.AddThemeConstantOverride("margin_left", 0);
        content.AddThemeConstantOverride("margin_right", Godot.Mathf.RoundToInt(AppTheme.S(ListScrollGutter)));

        Godot.VBoxContainer list = new() { SizeFlagsHorizontal = Godot.Control.SizeFlags.ExpandFill };
        list.AddThemeConstantOverride("separation", Godot.Mathf.RoundToInt(AppTheme.S(4.0f)));
        content.AddChild(list);
        scroll.AddChild(content);
        if (!pageScroll)
        {
            ScrollEdgeFade.Attach(scroll, content, 28.0f);
        }

        column.AddChild(scroll);
        panes.AddChild(column);
        return new Column
        {
            Root = column,
            Scroll = scroll,
            List = list,
            Content = content,
            Caption = header,
        };
    }

    /// <summary>
    /// The surface section: the default spot or pad, single sites, then grouped sites in folders
    /// built when first opened. A body without ground gets other worlds to land on instead.
    /// Returns the current destination's row, if it is shown.
    /// </summary>
    private static Godot.Control? AddSurfaceSection(Godot.VBoxContainer list, Options options, CelestialBody body, TeleportDestination? current, System.Action<string> browse, bool fold = false)
    {
        // Which bodies count as having a surface depends on SurfaceNeedsGround; see
        // HasSurfaceSites. The others get the list of other worlds instead.
        if (!HasSurfaceSites(body, options))
        {
            AddGroundElsewhere(list, options, body, browse);
            return null;
        }

        Godot.Control? currentRow = null;
        IReadOnlyList<SpawnSiteGroup> groups = SpawnSiteGroups.For(options.Structures, body.Id);
        // The header count is one for the default spot when there is no pad, plus every site in
        // every group, plus one for the random spot when it will be added. Example: no pad, a
        // folder of 3 and one single site with a random spot gives 1 + 3 + 1 + 1 = 6 SITES.
        int count = options.Structures.SpawnPadFor(body.Id) == null ? 1 : 0;
        foreach (SpawnSiteGroup group in groups)
        {
            count += group.Sites.Count;
        }

        if (options.RowAction != null && options.OffersRandomSpot)
        {
            count++;
        }

        // Starts open unless folding is requested or the current destination on this body is an
        // orbit.
        UiDisclosure section = Section(Loc.T("Surface"), !fold && current?.Orbit == null, false, true);
        if (options.RowAction != null)
        {
            section.LeadWithChevron();
        }

        SetStatus(section, count > 0 ? Loc.P(count, "{0} SITE", "{0} SITES") : "", AppTheme.TextSecondary);
        list.AddChild(section);

        StructureDef? defaultPad = options.Structures.SpawnPadFor(body.Id);
        // With no spawn pad a default spot row comes first. With a pad there is no such row, and
        // the pad appears among the structure rows, marked as default.
        if (defaultPad == null)
        {
            (string title, string detail) = DefaultSpot(body);
            // The current destination is this spot when it is on the surface with no structure.
            bool isCurrent = current != null && current.Orbit is null && current.StructureId == null;
            Godot.Button row = SiteRow(
                title,
                detail,
                isCurrent ? Loc.T("CURRENT") : options.RowAction == null ? Loc.T("DEFAULT") : null,
                isCurrent,
                () => options.OnPick(TeleportDestination.Surface(body.Id, null)),
                options.RowAction);
            if (isCurrent)
            {
                currentRow = row;
            }

            AddListRow(section.Body, row);
        }

        // With no groups the section holds only the default spot and, possibly, the random spot.
        if (groups.Count == 0)
        {
            AddRandomSpot();
            return currentRow;
        }

        // Single sites come before every folder, in group order.
        foreach (SpawnSiteGroup group in groups)
        {
            if (group.IsGroup) continue;
            Godot.Control row = StructureRow(options, body, group.Sites[0], defaultPad, current, out bool isCurrent);
            if (isCurrent)
            {
                currentRow = row;
            }

            AddListRow(section.Body, row);
        }

        // A folder holding the current site is built open with its rows at once. The others fill
        // their rows on first expand.
        foreach (SpawnSiteGroup group in groups)
        {
            if (!group.IsGroup) continue;
            bool holdsCurrent = false;
            foreach (StructureDef site in group.Sites)
            {
                if (current?.Orbit == null && current?.StructureId == site.Id)
                {
                    holdsCurrent = true;
                }
            }

            UiDisclosure folder = Section(Loc.T(group.Name), holdsCurrent, true, true);
            SetStatus(folder, holdsCurrent ? Loc.T("CURRENT") : Loc.P(group.Sites.Count, "{0} SITE", "{0} SITES"), holdsCurrent ? AppTheme.AccentBright : AppTheme.TextSecondary);
            AddListRow(section.Body, folder);
            if (holdsCurrent)
            {
                foreach (StructureDef member in group.Sites)
                {
                    Godot.Control row = StructureRow(options, body, member, defaultPad, current, out bool isCurrent);
                    if (isCurrent)
                    {
                        currentRow = row;
                    }

                    AddListRow(folder.Body, row);
                }

                continue;
            }

            IReadOnlyList<StructureDef> sites = group.Sites;
            bool built = false;
            // Rows are built on the first expand only; built then stays true, so folding and
            // reopening keeps them.
            folder.ExpandedChanged += expanded =>
            {
                if (!expanded || built) return;
                built = true;
                foreach (StructureDef member in sites)
                {
                    AddListRow(folder.Body, StructureRow(options, body, member, defaultPad, current, out _));
                }
            };
        }

        AddRandomSpot();
        return currentRow;

        // Appends the random landing row last, under the same conditions that added it to the
        // count. Each press draws a new angle from Random.Shared at pick time.
        void AddRandomSpot()
        {
            if (options.RowAction == null || !options.OffersRandomSpot)
            {
                return;
            }

            AddListRow(section.Body, SiteRow(
                Loc.T("Random landing spot"),
                Loc.F("Anywhere on {0}, land or sea. A new spot every time.", Loc.T(body.DisplayName)),
                null,
                false,
                () => options.OnPick(TeleportDestination.SurfaceAt(body.Id, SurfaceSpawnSite.RandomAngle(body, Random.Shared))),
                options.RowAction));
        }
    }

    /// <summary>The surface section of a body without ground: why, and other worlds to land on.</summary>
    private static void AddGroundElsewhere(Godot.VBoxContainer list, Options options, CelestialBody body, System.Action<string> browse)
    {
        // One list per rank; bodies keep sorted tree order within each rank.
        List<CelestialBody>[] ranks = new List<CelestialBody>[GroundElsewhereRanks];
        for (int i = 0; i < ranks.Length; i++)
        {
            ranks[i] = new List<CelestialBody>();
        }

        // hasSurface separates a body with surface sites but no teleport ground from a body with
        // no surface at all. Only the first kind ranks bodies orbiting it first, and only it gets
        // the "no solid ground" wording.
        bool hasSurface = TeleportPlacement.HasSurfaceSites(body);
        foreach (CelestialBody other in SortedBodies(options.System))
        {
            if (other == body || !TeleportPlacement.HasTeleportSurface(other)) continue;
            // Example, for a body with a surface but no ground: a body orbiting it at any depth
            // ranks 0, any planet 1, a body orbiting another world 2, a dwarf planet 3 and
            // anything else 4.
            int rank = hasSurface && Orbits(other, body) ? 0
                : other.Kind == PlanetKind ? 1
                : OrbitsAWorld(other) ? 2
                : other.Kind == DwarfPlanetKind ? 3
                : 4;
            ranks[rank].Add(other);
        }

        // Takes bodies rank by rank until GroundElsewhereRows are picked, so later ranks only fill
        // the places earlier ranks leave.
        List<CelestialBody> picks = new(GroundElsewhereRows);
        foreach (List<CelestialBody> rank in ranks)
        {
            foreach (CelestialBody candidate in rank)
            {
                if (picks.Count < GroundElsewhereRows)
                {
                    picks.Add(candidate);
                }
            }
        }

        // Always starts folded, with NO GROUND as its status.
        UiDisclosure section = Section(Loc.T("Surface"), false, false, true);
        if (options.RowAction != null)
        {
            section.LeadWithChevron();
        }

        SetStatus(section, Loc.T("NO GROUND"), AppTheme.TextSecondary);
        list.AddChild(section);

        string reason = hasSurface
            ? Loc.F("{0} has no solid ground.", Loc.T(body.DisplayName))
            : Loc.F("{0} has no surface to stand on.", Loc.T(body.DisplayName));
        Godot.Label note = UiKit.BodyLabel(
            picks.Count > 0
                ? reason + " " + Loc.T("Land on one of these worlds instead.")
                : reason + " " + Loc.T("Nothing in this system has ground to stand on."),
            11,
            AppTheme.TextSecondary);
        note.AutowrapMode = Godot.TextServer.AutowrapMode.WordSmart;
        Godot.MarginContainer notePad = new();
        int insetX = Godot.Mathf.RoundToInt(AppTheme.S(12.0f));
        int insetY = Godot.Mathf.RoundToInt(AppTheme.S(8.0f));
        notePad.AddThemeConstantOverride("margin_left", insetX);
        notePad.AddThemeConstantOverride("margin_right", insetX);
        notePad.AddThemeConstantOverride("margin_top", insetY);
        notePad.AddThemeConstantOverride("margin_bottom", insetY);
        notePad.AddChild(note);
        section.Body.AddChild(notePad);

        // Without action keys, pressing a row picks that world's default surface spot. With them,
        // the key picks it and pressing the row browses the world's sites instead.
        foreach (CelestialBody world in picks)
        {
            string id = world.Id;
            AddListRow(section.Body, options.RowAction == null
                ? SiteRow(
                    Loc.T(world.DisplayName),
                    Loc.F("The default landing spot on {0}.", Loc.T(world.DisplayName)),
                    OrbitsAWorld(world) ? Loc.T("MOON") : world.Kind == PlanetKind ? Loc.T("PLANET") : null,
                    false,
                    () => options.OnPick(TeleportDestination.Surface(id, null)))
                : SiteRow(
                    Loc.T(world.DisplayName),
                    Loc.F("Show {0}'s landing sites.", Loc.T(world.DisplayName)),
                    null,
                    false,
                    () => options.OnPick(TeleportDestination.Surface(id, null)),
                    options.RowAction,
                    world,
                    () => browse(id)));
        }
    }

    /// <summary>
    /// True when host is any ancestor of body, including through barycenters. A body does not orbit
    /// itself.
    /// </summary>
    private static bool Orbits(CelestialBody body, CelestialBody host)
    {
        for (CelestialBody? parent = body.Parent; parent != null; parent = parent.Parent)
        {
            if (parent == host) return true;
        }

        return false;
    }

    /// <summary>
    /// Skips barycenter parents to reach the real host. It counts that host as a world only if it
    /// has surface sites and is not a brown dwarf, so a top-level body returns false.
    /// </summary>
    private static bool OrbitsAWorld(CelestialBody body)
    {
        CelestialBody? parent = body.Parent;
        while (parent != null && parent.IsBarycenter)
        {
            parent = parent.Parent;
        }

        return parent != null && TeleportPlacement.HasSurfaceSites(parent) && parent.Kind != BrownDwarfKind;
    }

    /// <summary>
    /// With SurfaceNeedsGround only a teleport surface counts; otherwise any surface sites do. The
    /// surface and orbit sections both use this, so they agree on the answer.
    /// </summary>
    private static bool HasSurfaceSites(CelestialBody body, Options options)
    {
        return options.SurfaceNeedsGround
            ? TeleportPlacement.HasTeleportSurface(body)
            : TeleportPlacement.HasSurfaceSites(body);
    }

    /// <summary>
    /// Title and detail of the default spot row, chosen in this order: a gas body, an authored
    /// spawn angle, painted tropics (worded by whether there is water), then the flattest dry
    /// ground near the top. A gas body shows cloud tops even when it has an authored angle.
    /// </summary>
    private static (string Title, string Detail) DefaultSpot(CelestialBody body)
    {
        if (body.Gas != null)
        {
            return (Loc.T("Cloud tops"), Loc.T("No solid ground: the craft starts at the cloud tops and sinks into the atmosphere unless it flies."));
        }

        if (body.AuthoredSpawnAngleRad.HasValue)
        {
            return (Loc.T("Default landing spot"), Loc.F("The launch spot chosen for {0}.", Loc.T(body.DisplayName)));
        }

        if (SurfaceSpawnSite.LandsOnPaintedTropics(body))
        {
            return (Loc.T("Default landing spot"), body.Water != null
                ? Loc.F("Level ground by the sea, near the equator of {0}.", Loc.T(body.DisplayName))
                : Loc.F("Level dry ground near the equator of {0}.", Loc.T(body.DisplayName)));
        }

        return (Loc.T("Default landing spot"), Loc.F("The flattest dry ground near the top of {0}.", Loc.T(body.DisplayName)));
    }

    /// <summary>
    /// A row that picks site on body. When the current destination is a surface spot with no
    /// structure, the default pad is marked current too, because with a pad no separate default
    /// spot row exists.
    /// </summary>
    private static Godot.Control StructureRow(Options options, CelestialBody body, StructureDef site, StructureDef? defaultPad, TeleportDestination? current, out bool isCurrent)
    {
        bool isDefault = defaultPad != null && defaultPad.Id == site.Id;
        isCurrent = current != null && current.Orbit is null && (current.StructureId == site.Id || current.StructureId == null && isDefault);
        // Example: a site with pieces and width 12.5 reads "Structure · 12.5 m wide" with "12.5 m"
        // trailing, and a site without pieces reads "Surface spot". The default pad's detail gets
        // "Default launch site · " in front.
        string detail = site.Pieces.Count == 0
            ? Loc.T("Surface spot")
            : site.Width > 0.0 ? Loc.F("Structure · {0:0.#} m wide", site.Width) : Loc.T("Structure");
        if (isDefault)
        {
            detail = Loc.F("Default launch site · {0}", detail);
        }

        // Trailing text in order of priority: CURRENT, then DEFAULT (only without action keys),
        // then the width.
        string? trailing = isCurrent
            ? Loc.T("CURRENT")
            : isDefault
                ? options.RowAction == null ? Loc.T("DEFAULT") : null
                : site.Width > 0.0 ? $"{site.Width:0.#} m" : null;
        string id = site.Id;
        return SiteRow(Loc.T(site.Name), detail, trailing, isCurrent, () => options.OnPick(TeleportDestination.Surface(body.Id, id)), options.RowAction);
    }

    /// <summary>
    /// A destination row. Without an action the whole row picks; with one the action key picks,
    /// and the row itself only responds when it has its own <paramref name="onRow"/>.
    /// </summary>
    private static Godot.Button SiteRow(string title, string detail, string? trailing, bool current, System.Action onPick, string? action = null, CelestialBody? world = null, System.Action? onRow = null)
    {
        Godot.Button row = new()
        {
            FocusMode = Godot.Control.FocusModeEnum.None,
            CustomMinimumSize = AppTheme.TouchMin(new Godot.Vector2(0.0f, SiteRowHeight)),
            SizeFlagsHorizontal = Godot.Control.SizeFlags.ExpandFill,
            MouseFilter = Godot.Control.MouseFilterEnum.Pass,
            TooltipText = detail,
        };
        UiColor clear = AppTheme.WithA(AppTheme.Surface, 0.0f);
        // rowPicks decides whether the row itself responds. Hover and pressed fills show only on
        // rows that do, while a current row keeps its muted fill.
        bool rowPicks = action == null || onRow != null;
        UiThemeBinding.AddUiStyleboxOverride(row, "normal", SiteRowBox(current ? AppTheme.AccentMuted : clear));
        UiThemeBinding.AddUiStyleboxOverride(row, "hover", SiteRowBox(current ? AppTheme.AccentMuted : rowPicks ? AppTheme.WithA(AppTheme.Accent, 0.08f) : clear));
        UiThemeBinding.AddUiStyleboxOverride(row, "pressed", SiteRowBox(rowPicks ? AppTheme.WithA(AppTheme.Accent, 0.14f) : current ? AppTheme.AccentMuted : clear));
        UiThemeBinding.AddUiStyleboxOverride(row, "focus", AppTheme.EmptyFocus());
        UiFocus.DisableFor(row);

        Godot.MarginContainer pad = new() { MouseFilter = Godot.Control.MouseFilterEnum.Ignore };
        pad.SetAnchorsAndOffsetsPreset(Godot.Control.LayoutPreset.FullRect);
        int inset = Godot.Mathf.RoundToInt(AppTheme.S(12.0f));
        pad.AddThemeConstantOverride("margin_left", inset);
        pad.AddThemeConstantOverride("margin_right", inset);
        pad.AddThemeConstantOverride("margin_top", 0);
        pad.AddThemeConstantOverride("margin_bottom", 0);
        row.AddChild(pad);

        Godot.HBoxContainer line = new() { MouseFilter = Godot.Control.MouseFilterEnum.Ignore };
        line.AddThemeConstantOverride("separation", Godot.Mathf.RoundToInt(AppTheme.S(8.0f)));
        pad.AddChild(line);
        // A world dot widens the spacing, and the body's class tag then follows the name.
        if (world != null)
        {
            line.AddThemeConstantOverride("separation", Godot.Mathf.RoundToInt(AppTheme.S(10.0f)));
            line.AddChild(UiKit.BodyDot(world));
        }

        Godot.Label name = UiKit.HeadingLabel(title, 13, current ? AppTheme.AccentBright : AppTheme.TextPrimary, false);
        name.AddThemeFontOverride("font", AppTheme.SansFont);
        name.SizeFlagsHorizontal = Godot.Control.SizeFlags.ExpandFill;
        name.VerticalAlignment = Godot.VerticalAlignment.Center;
        name.ClipText = true;
        name.TextOverrunBehavior = Godot.TextServer.OverrunBehavior.TrimEllipsis;
        line.AddChild(name);
        if (world != null)
        {
            line.AddChild(ClassLabel(world));
        }

        // Rows without an action always get a trailing label, even an empty one, so the fixed slot
        // keeps columns aligned. With an action the label appears only when it has text, at its
        // natural width.
        if (action == null || trailing != null)
        {
            Godot.Label tail = UiKit.MonoLabel(trailing ?? "", 11, current ? AppTheme.AccentBright : AppTheme.TextSecondary);
            tail.VerticalAlignment = Godot.VerticalAlignment.Center;
            if (action == null)
            {
                FixTrailingSlot(tail);
            }

            line.AddChild(tail);
        }

        // The action key takes the place of the chevron slot; rows without a key get an empty slot
        // as wide as a chevron.
        if (action != null)
        {
            line.AddChild(ActionKey(action, onPick));
        }
        else
        {
            line.AddChild(DisclosureChevronSlot());
        }

        if (rowPicks)
        {
            // A given onRow replaces onPick for presses on the row; the action key still calls
            // onPick.
            row.Pressed += () =>
            {
                UiAudio.Instance?.PlayClick();
                (onRow ?? onPick)();
            };
        }

        return row;
    }

    /// <summary>
    /// Builds the key that calls onPick with a click sound. Its Stop filter keeps a press on the
    /// key from also reaching the row under it.
    /// </summary>
    private static Godot.Button ActionKey(string text, System.Action onPick)
    {
        Godot.Button key = UiKit.OutlinedButton(text, () =>
        {
            UiAudio.Instance?.PlayClick();
            onPick();
        }, null, true, false, false, false);
        // Keeps the width UiKit gave the key and raises only its height, to at least the touch
        // minimum.
        key.CustomMinimumSize = new Godot.Vector2(key.CustomMinimumSize.X, AppTheme.TouchMin(new Godot.Vector2(0.0f, ActionKeyHeight)).Y);
        key.SizeFlagsVertical = Godot.Control.SizeFlags.ShrinkCenter;
        key.MouseFilter = Godot.Control.MouseFilterEnum.Stop;
        return key;
    }

    // Keeps rows without a chevron aligned with sections that have one.
    private static Godot.Control DisclosureChevronSlot()
    {
        // Measures the width from the chevron glyph at the scaled font size, so the slot follows
        // font scaling.
        int size = AppTheme.FontSize(DisclosureChevronSize);
        return new Godot.Control
        {
            CustomMinimumSize = new Godot.Vector2(LucideIcons.Font.GetStringSize(LucideIcons.ChevronsDown, Godot.HorizontalAlignment.Left, -1.0f, size).X, 0.0f),
            MouseFilter = Godot.Control.MouseFilterEnum.Ignore,
        };
    }

    private static UiStyleBox SiteRowBox(UiColor fill)
    {
        return UiKit.RoundBox(fill, AppTheme.WithA(AppTheme.Surface, 0.0f), 0, 12.0f, 8.0f, null, 0.0f, 2.0f);
    }

    /// <summary>
    /// The orbit section: altitude on a logarithmic slider (typed values may go lower, to the
    /// lowest allowed), rotation, retrograde, a summary of the orbit, and the action.
    /// </summary>
    private static void AddOrbitSection(Godot.VBoxContainer list, Options options, CelestialBody body, TeleportDestination? current, bool openAlone)
    {
        // min and max bound the slider. lowest is the floor for typed values and may sit under
        // min.
        double min = OrbitSpawn.MinimumAltitude(body);
        double max = OrbitSpawn.MaximumAltitude(body);
        double lowest = OrbitSpawn.LowestAltitude(body);
        OrbitSpawn? orbit = current?.Orbit;
        // Starts from the current orbit's altitude or the body's default, passed through the
        // body's clamp.
        double altitude = OrbitSpawn.ClampAltitude(body, orbit?.AltitudeMetres ?? OrbitSpawn.DefaultAltitude(body));
        // Without a current orbit the angle starts at −π/2, which AngleToDegrees shows as 0°.
        double degrees = AngleToDegrees(orbit?.AngleRad ?? -Math.PI / 2.0);
        bool retrograde = orbit?.Retrograde ?? false;

        // Opens when the current destination is this orbit, or when there is no surface and the
        // rows carry no action keys.
        UiDisclosure section = Section(Loc.T("Orbit"), orbit != null || options.RowAction == null && openAlone, false, false);
        SetStatus(section, orbit != null ? Loc.T("CURRENT") : "", AppTheme.AccentBright);
        list.AddChild(section);

        Godot.Label summary = UiKit.BodyLabel("", 11, AppTheme.TextSecondary);

        // Two callbacks set the altitude. One rounds the slider's value with Tidy within min and
        // max; the other uses OrbitSpawn.ClampAltitude, which lets a value under min stand.
        // Kilometres are floored at 1 metre before the logarithm. When lowest < min, lowest's
        // position is negative and is passed as an extra bound.
        Godot.GridContainer altitudeRow = UiKit.RangedSliderRow(
            Loc.T("Altitude"),
            AltitudeToSlider(altitude, min, max),
            0.0,
            OrbitSliderSteps,
            raw =>
            {
                altitude = Tidy(SliderToAltitude(raw, min, max), min, max);
                UpdateSummary();
            },
            1.0,
            raw => FormatKm(SliderToAltitude(raw, min, max)) + " km",
            null,
            raw => Math.Round(SliderToAltitude(raw, min, max) / 1000.0, 3),
            km => AltitudeToSlider(Math.Max(km * 1000.0, 1.0), min, max),
            0.0,
            raw =>
            {
                altitude = OrbitSpawn.ClampAltitude(body, SliderToAltitude(raw, min, max));
                UpdateSummary();
            },
            lowest < min ? AltitudeToSlider(lowest, min, max) : null,
            null);
        section.Body.AddChild(altitudeRow);
        section.Body.AddChild(UiKit.BodyLabel(
            lowest < min
                ? Loc.F("Slide from {0} km to {1} km, or type as low as {2} km.", FormatKm(min), FormatKm(max), FormatKm(lowest))
                : Loc.F("From {0} km to {1} km.", FormatKm(min), FormatKm(max)),
            11,
            AppTheme.TextDim));

        section.Body.AddChild(UiKit.RangedSliderRow(
            Loc.T("Rotation"),
            degrees,
            0.0,
            359.0,
            value => degrees = value,
            1.0,
            value => $"{value:0}°",
            null,
            null,
            null,
            0.0,
            null,
            null,
            null));

        Godot.Control retrogradeRow = UiKit.ToggleRow(Loc.T("Retrograde"), retrograde, value => retrograde = value, false);
        retrogradeRow.TooltipText = Loc.T("Orbit against the usual direction of travel.");
        section.Body.AddChild(retrogradeRow);
        UpdateSummary();

        // With action keys the summary stays in the section and the key sits in the section
        // header; the footer is not used.
        if (options.RowAction != null)
        {
            section.Body.AddChild(summary);
            section.AddHeaderAction(ActionKey(options.RowAction, Commit));
            return;
        }

        // Otherwise the summary and button go into the caller's footer when one is given, else
        // into the section.
        Godot.Node host = options.Footer ?? section.Body;
        host.AddChild(summary);
        Godot.Button go = UiKit.DialogButton(options.OrbitAction, Commit, true, false, false);
        go.SizeFlagsHorizontal = Godot.Control.SizeFlags.ExpandFill;
        host.AddChild(go);

        void UpdateSummary()
        {
            summary.Text = OrbitSummary(body, altitude, min);
        }

        void Commit()
        {
            // Releasing the typed field first commits its value.
            SliderValueField? field = altitudeRow.GetNodeOrNull<SliderValueField>("Controls/Value");
            if (field != null && field.HasFocus())
            {
                field.ReleaseFocus();
            }

            // Uses the last altitude, angle and retrograde values the controls set; DegreesToAngle
            // turns 0° back into −π/2.
            options.OnPick(TeleportDestination.InOrbit(body.Id, new OrbitSpawn(altitude, DegreesToAngle(degrees), retrograde)));
        }
    }

    /// <summary>An orbit angle in radians as degrees from the top, in 0–360.</summary>
    public static double AngleToDegrees(double angleRad)
    {
        // Example: 0 rad gives 90°, π gives 270°, and −π gives −90°, which is lifted to 270°
        // below.
        double degrees = (angleRad + Math.PI / 2.0) * 180.0 / Math.PI;
        degrees %= 360.0;
        // C#'s % keeps the dividend's sign, so negative results are moved up into 0–360 here.
        return degrees < 0.0 ? degrees + 360.0 : degrees;
    }

    /// <summary>
    /// Inverse of AngleToDegrees without wrapping: 90° gives 0 rad and 0° gives −π/2.
    /// </summary>
    public static double DegreesToAngle(double degrees)
    {
        return degrees * Math.PI / 180.0 - Math.PI / 2.0;
    }

    /// <summary>
    /// Logarithmic scale: min maps to 0, max to OrbitSliderSteps, and their geometric mean to the
    /// middle. Example: min 100 km, max 10,000 km and altitude 1,000 km give log 10 / log 100 ×
    /// 1000 = 500. A range with max ≤ min always maps to 0.
    /// </summary>
    private static double AltitudeToSlider(double altitude, double min, double max)
    {
        return max <= min ? 0.0 : Math.Log(altitude / min) / Math.Log(max / min) * OrbitSliderSteps;
    }

    /// <summary>
    /// Inverse of AltitudeToSlider: 500 over the same range gives 100 km × 100^0.5 = 1,000 km. A
    /// range with max ≤ min always gives min.
    /// </summary>
    private static double SliderToAltitude(double value, double min, double max)
    {
        return max <= min ? min : min * Math.Pow(max / min, value / OrbitSliderSteps);
    }

    // Rounds to three significant figures, within the range.
    private static double Tidy(double altitude, double min, double max)
    {
        // Example: 123,456 m has a log10 floor of 5, so the step is 1,000 and the result is
        // 123,000 m.
        double step = Math.Pow(10.0, Math.Floor(Math.Log10(altitude)) - 2.0);
        return Math.Clamp(Math.Round(altitude / step) * step, min, max);
    }

    /// <summary>
    /// Uses the invariant culture. From 100 km up it shows whole numbers with thousands separators
    /// (1,234,567 m gives "1,235"); below that, at most one decimal (12,340 m gives "12.3").
    /// </summary>
    private static string FormatKm(double metres)
    {
        double km = metres / 1000.0;
        return km >= 100.0
            ? km.ToString("#,0", CultureInfo.InvariantCulture)
            : km.ToString("0.#", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Circular speed √(μ/r) and period 2π√(r³/μ) at radius plus altitude, or empty when μ is not
    /// positive. Example: r = 6,771 km with μ = 3.986e14 gives about 7.67 km/s and 5,545 s, shown
    /// as "1 h 32 min". Below safeMinimum a warning is added.
    /// </summary>
    private static string OrbitSummary(CelestialBody body, double altitude, double safeMinimum)
    {
        double radius = body.Radius + altitude;
        if (body.Mu <= 0.0)
        {
            return "";
        }

        double speed = Math.Sqrt(body.Mu / radius);
        double period = 2.0 * Math.PI * Math.Sqrt(radius * radius * radius / body.Mu);
        string speedText = speed >= 1000.0 ? $"{speed / 1000.0:0.00} km/s" : $"{speed:0} m/s";
        string text = Loc.F("Circular orbit at {0}, one lap every {1}.", speedText, FormatDuration(period));
        return altitude < safeMinimum
            ? text + " " + Loc.T("Below the safe minimum, so drag or heat may cut it short.")
            : text;
    }

    /// <summary>
    /// Under an hour: whole minutes. Under a day: hours and truncated minutes, dropping zero
    /// minutes (5,400 s gives "1 h 30 min", 7,200 s gives "2 h"). Under 3.1536e7 s (365 × 86,400):
    /// days to one decimal. Beyond that: years of 3.15576e7 s.
    /// </summary>
    private static string FormatDuration(double seconds)
    {
        if (seconds < 3600.0)
        {
            return Loc.F("{0:0} min", seconds / 60.0);
        }

        if (seconds < 86400.0)
        {
            int hours = (int)(seconds / 3600.0);
            int minutes = (int)((seconds - hours * 3600) / 60.0);
            return minutes != 0 ? Loc.F("{0} h {1} min", hours, minutes) : $"{hours} h";
        }

        return seconds < 3.1536e7
            ? Loc.F("{0:0.#} days", seconds / 86400.0)
            : Loc.F("{0:0.#} years", seconds / 3.15576e7);
    }

    /// <summary>The system's bodies as a tree in orbit order, each after its parent, barycenters left out.</summary>
    public static List<CelestialBody> SortedBodies(SolarSystem system)
    {
        // Groups children under their parent's id and sorts the roots and each child list by
        // orbit. It then walks depth-first so each body follows its parent. Barycenters are walked
        // through but not emitted, so their children still appear.
        Dictionary<string, List<CelestialBody>> childrenOf = new(StringComparer.Ordinal);
        List<CelestialBody> roots = new();
        foreach (CelestialBody body in system.Bodies)
        {
            if (body.Parent == null)
            {
                roots.Add(body);
                continue;
            }

            if (!childrenOf.TryGetValue(body.Parent.Id, out List<CelestialBody>? children))
            {
                childrenOf[body.Parent.Id] = children = new List<CelestialBody>();
            }

            children.Add(body);
        }

        roots.Sort(CompareByOrbit);
        foreach (List<CelestialBody> children in childrenOf.Values)
        {
            children.Sort(CompareByOrbit);
        }

        List<CelestialBody> sorted = new(system.Bodies.Count);
        foreach (CelestialBody rootBody in roots)
        {
            AppendTree(rootBody, childrenOf, sorted);
        }

        return sorted;
    }

    private static void AppendTree(CelestialBody body, Dictionary<string, List<CelestialBody>> childrenOf, List<CelestialBody> sorted)
    {
        if (!body.IsBarycenter)
        {
            sorted.Add(body);
        }

        if (!childrenOf.TryGetValue(body.Id, out List<CelestialBody>? children))
        {
            return;
        }

        foreach (CelestialBody child in children)
        {
            AppendTree(child, childrenOf, sorted);
        }
    }

    /// <summary>
    /// Smaller semi-major axis first, with no orbit counting as 0, so bodies without an orbit lead.
    /// Ties fall back to display names, ignoring case.
    /// </summary>
    private static int CompareByOrbit(CelestialBody a, CelestialBody b)
    {
        int byAxis = (a.Orbit?.SemiMajorAxis ?? 0.0).CompareTo(b.Orbit?.SemiMajorAxis ?? 0.0);
        return byAxis != 0 ? byAxis : string.Compare(a.DisplayName, b.DisplayName, StringComparison.OrdinalIgnoreCase);
    }

    // Tree depth, not counting barycenters other than a top-level one.
    private static int Depth(CelestialBody body)
    {
        // Example: for star → barycenter → planet → moon the moon gets depth 2, because the nested
        // barycenter is skipped. A star under a top-level barycenter gets depth 1.
        int depth = 0;
        for (CelestialBody? parent = body.Parent; parent != null; parent = parent.Parent)
        {
            if (!parent.IsBarycenter || parent.Parent == null)
            {
                depth++;
            }
        }

        return depth;
    }

    /// <summary>
    /// Base styling shared by body rows and other-system rows; depth 0 gets the medium font.
    /// </summary>
    private static void StyleRow(Godot.Button row, int depth, bool browsed)
    {
        row.SizeFlagsHorizontal = Godot.Control.SizeFlags.ExpandFill;
        row.Alignment = Godot.HorizontalAlignment.Left;
        row.ClipText = true;
        row.MouseFilter = Godot.Control.MouseFilterEnum.Pass;
        row.AddThemeFontOverride("font", depth == 0 ? AppTheme.SansMediumFont : AppTheme.SansFont);
        row.AddThemeFontSizeOverride("font_size", AppTheme.FontSize(DisclosureChevronSize));
        UiThemeBinding.AddUiStyleboxOverride(row, "focus", AppTheme.EmptyFocus());
        UiFocus.DisableFor(row);
        StyleRowSelection(row, depth, browsed);
    }

    /// <summary>
    /// Colours and boxes that depend on the browsed state and the depth. The left margin is 12 plus
    /// 16 per depth, scaled, so depth 2 gives 44. ApplyBodyRowState calls this again when the
    /// browsed state changes.
    /// </summary>
    private static void StyleRowSelection(Godot.Button row, int depth, bool browsed)
    {
        UiColor ink = browsed ? AppTheme.AccentBright : depth >= 2 ? AppTheme.TextSecondary : AppTheme.TextPrimary;
        UiThemeBinding.AddUiColorOverride(row, "font_color", ink);
        UiThemeBinding.AddUiColorOverride(row, "font_hover_color", browsed ? AppTheme.AccentBright : AppTheme.TextPrimary);
        UiThemeBinding.AddUiColorOverride(row, "font_pressed_color", AppTheme.AccentBright);
        float indent = AppTheme.S(12 + depth * 16);
        UiThemeBinding.AddUiStyleboxOverride(row, "normal", RowBox(browsed ? AppTheme.AccentMuted : AppTheme.WithA(AppTheme.Surface, 0.0f), indent));
        UiThemeBinding.AddUiStyleboxOverride(row, "hover", RowBox(browsed
            ? AppTheme.AccentMuted
            : AppTheme.ForModes((UiColor)AppTheme.WithA(Godot.Colors.White, 0.05f), (UiColor)AppTheme.WithA(Godot.Colors.Black, 0.05f)), indent));
        UiThemeBinding.AddUiStyleboxOverride(row, "pressed", RowBox(AppTheme.AccentMuted, indent));
    }

    /// <summary>
    /// Same colour rule as the row's font colour in StyleRowSelection, so the name label and the
    /// button agree.
    /// </summary>
    private static UiColor BodyNameInk(int depth, bool browsed)
    {
        if (browsed) return AppTheme.AccentBright;
        return depth < 2 ? AppTheme.TextPrimary : AppTheme.TextSecondary;
    }

    // Restyles a row only where its browsed state or fold state changed.
    private static void ApplyBodyRowState(BodyRow row, bool browsed, bool moonsOpen)
    {
        if (row.Browsed != browsed)
        {
            row.Browsed = browsed;
            StyleRowSelection(row.Row, row.Depth, browsed);
            UiThemeBinding.AddUiColorOverride(row.Name, "font_color", BodyNameInk(row.Depth, browsed));
        }

        // Rows without a fold key ignore moonsOpen.
        if (row.Fold != null && row.MoonsOpen != moonsOpen)
        {
            row.MoonsOpen = moonsOpen;
            SetFoldKey(row.Fold, moonsOpen);
        }
    }

    private static void SetFoldKey(Godot.Button fold, bool open)
    {
        fold.Text = open ? LucideIcons.ChevronDown : LucideIcons.ChevronRight;
        fold.TooltipText = open ? Loc.T("Hide moons") : Loc.T("Show moons");
    }

    /// <summary>
    /// A row for another system's match: a tinted dot, then the name over its detail, both
    /// wrapping. Pressing it runs the match's own Pick.
    /// </summary>
    private static Godot.Button ElsewhereRow(ElsewhereMatch match)
    {
        Godot.Button row = new() { CustomMinimumSize = AppTheme.TouchMin(new Godot.Vector2(0.0f, 40.0f)) };
        StyleRow(row, 0, false);
        row.TooltipText = match.Detail;

        Godot.MarginContainer pad = new() { MouseFilter = Godot.Control.MouseFilterEnum.Ignore };
        pad.SetAnchorsAndOffsetsPreset(Godot.Control.LayoutPreset.FullRect);
        pad.AddThemeConstantOverride("margin_left", Godot.Mathf.RoundToInt(AppTheme.S(12.0f)));
        pad.AddThemeConstantOverride("margin_right", Godot.Mathf.RoundToInt(AppTheme.S(10.0f)));
        pad.AddThemeConstantOverride("margin_top", 0);
        pad.AddThemeConstantOverride("margin_bottom", 0);

        Godot.HBoxContainer line = new() { MouseFilter = Godot.Control.MouseFilterEnum.Ignore };
        line.AddThemeConstantOverride("separation", Godot.Mathf.RoundToInt(AppTheme.S(10.0f)));
        pad.AddChild(line);

        UiBodyDot dot = new();
        dot.Tint = match.Tint ?? AppTheme.TextSecondary.Value;
        dot.Halo = match.Halo;
        dot.CustomMinimumSize = AppTheme.Size(10.0f, 10.0f);
        dot.SizeFlagsVertical = Godot.Control.SizeFlags.ShrinkCenter;
        dot.MouseFilter = Godot.Control.MouseFilterEnum.Ignore;
        line.AddChild(dot);

        Godot.VBoxContainer text = new()
        {
            MouseFilter = Godot.Control.MouseFilterEnum.Ignore,
            SizeFlagsVertical = Godot.Control.SizeFlags.ShrinkCenter,
            SizeFlagsHorizontal = Godot.Control.SizeFlags.ExpandFill,
        };
        text.AddThemeConstantOverride("separation", Godot.Mathf.RoundToInt(AppTheme.S(1.0f)));
        line.AddChild(text);

        Godot.Label name = UiKit.SansLabel(match.Name, DisclosureChevronSize, AppTheme.TextPrimary);
        name.AddThemeFontOverride("font", AppTheme.SansMediumFont);
        name.AutowrapMode = Godot.TextServer.AutowrapMode.Word;
        text.AddChild(name);

        Godot.Label detail = UiKit.BodyLabel(match.Detail, 11, AppTheme.TextSecondary);
        detail.AutowrapMode = Godot.TextServer.AutowrapMode.Word;
        text.AddChild(detail);
        row.AddChild(pad);

        // The row grows with wrapped text.
        float baseHeight = row.CustomMinimumSize.Y;
        // The row grows only past its touch minimum, to the wrapped text plus 8 scaled units. The
        // 0.5 tolerance stops resizing from rounding noise.
        pad.MinimumSizeChanged += () =>
        {
            if (!GodotObject.IsInstanceValid(row) || !GodotObject.IsInstanceValid(pad))
            {
                return;
            }

            float height = Math.Max(baseHeight, pad.GetCombinedMinimumSize().Y + AppTheme.S(8.0f));
            if (Math.Abs(row.CustomMinimumSize.Y - height) > 0.5f)
            {
                row.CustomMinimumSize = new Godot.Vector2(row.CustomMinimumSize.X, height);
            }
        };
        row.Pressed += () =>
        {
            UiAudio.Instance?.PlayClick();
            match.Pick();
        };
        return row;
    }

    /// <summary>
    /// The shared row box, with its left content margin replaced by the depth indent.
    /// </summary>
    private static Godot.StyleBoxFlat RowBox(UiColor fill, float indent)
    {
        UiStyleBox box = UiKit.RoundBox(fill, AppTheme.WithA(AppTheme.Surface, 0.0f), 0, 12.0f, 6.0f, null, 0.0f, 2.0f);
        box.ContentMarginLeft = indent;
        return box;
    }

    // The planet (or star) a body's family hangs from: the first ancestor at depth one or less.
    private static CelestialBody? FamilyRoot(CelestialBody? body)
    {
        // Null in gives null out, and a body at depth 0 or 1 returns itself.
        while (body != null && Depth(body) > 1)
        {
            body = body.Parent;
        }

        return body;
    }

    /// <summary>
    /// Lays out a body row: dot, name, class tag, an optional here pin, then a fold key or a spacer
    /// of the same size. moonsOpen null means no fold key, and its value sets the starting chevron.
    /// The name label and fold key go back to the caller for later restyling.
    /// </summary>
    private static void AddRowContent(Godot.Button row, CelestialBody body, int depth, bool browsed, bool here, bool? moonsOpen, System.Action toggleMoons, out Godot.Label nameLabel, out Godot.Button? foldKey)
    {
        foldKey = null;
        Godot.MarginContainer pad = new() { MouseFilter = Godot.Control.MouseFilterEnum.Ignore };
        pad.SetAnchorsAndOffsetsPreset(Godot.Control.LayoutPreset.FullRect);
        // Same indent formula as StyleRowSelection: 12 plus 16 per depth, scaled.
        pad.AddThemeConstantOverride("margin_left", Godot.Mathf.RoundToInt(AppTheme.S(12 + depth * 16)));
        pad.AddThemeConstantOverride("margin_right", Godot.Mathf.RoundToInt(AppTheme.S(10.0f)));
        pad.AddThemeConstantOverride("margin_top", 0);
        pad.AddThemeConstantOverride("margin_bottom", 0);

        Godot.HBoxContainer line = new() { MouseFilter = Godot.Control.MouseFilterEnum.Ignore };
        line.AddThemeConstantOverride("separation", Godot.Mathf.RoundToInt(AppTheme.S(10.0f)));
        pad.AddChild(line);
        line.AddChild(UiKit.BodyDot(body));

        Godot.Label name = UiKit.SansLabel(Loc.T(body.DisplayName), DisclosureChevronSize, BodyNameInk(depth, browsed));
        name.AddThemeFontOverride("font", depth <= 1 ? AppTheme.SansMediumFont : AppTheme.SansFont);
        name.VerticalAlignment = Godot.VerticalAlignment.Center;
        name.SizeFlagsHorizontal = Godot.Control.SizeFlags.ExpandFill;
        name.AutowrapMode = Godot.TextServer.AutowrapMode.Word;
        name.TooltipText = Loc.T(body.DisplayName);
        line.AddChild(name);
        line.AddChild(ClassLabel(body));

        // The row grows with a wrapped name.
        float baseHeight = row.CustomMinimumSize.Y;
        pad.MinimumSizeChanged += () =>
        {
            if (!GodotObject.IsInstanceValid(row) || !GodotObject.IsInstanceValid(pad))
            {
                return;
            }

            float height = Math.Max(baseHeight, pad.GetCombinedMinimumSize().Y + AppTheme.S(8.0f));
            if (Math.Abs(row.CustomMinimumSize.Y - height) > 0.5f)
            {
                row.CustomMinimumSize = new Godot.Vector2(row.CustomMinimumSize.X, height);
            }
        };

        if (here)
        {
            Godot.Label pin = UiKit.IconLabel(LucideIcons.MapPin, 12, AppTheme.Accent);
            pin.VerticalAlignment = Godot.VerticalAlignment.Center;
            pin.TooltipText = Loc.T("You are here");
            line.AddChild(pin);
        }

        if (moonsOpen is bool open)
        {
            Godot.Button fold = new()
            {
                Text = open ? LucideIcons.ChevronDown : LucideIcons.ChevronRight,
                Flat = true,
                FocusMode = Godot.Control.FocusModeEnum.None,
                MouseFilter = Godot.Control.MouseFilterEnum.Stop,
                SizeFlagsVertical = Godot.Control.SizeFlags.ShrinkCenter,
                CustomMinimumSize = AppTheme.Size(FoldSlotSize, FoldSlotSize),
                TooltipText = open ? Loc.T("Hide moons") : Loc.T("Show moons"),
            };
            fold.AddThemeFontOverride("font", LucideIcons.Font);
            fold.AddThemeFontSizeOverride("font_size", AppTheme.FontSize(12));
            UiThemeBinding.AddUiColorOverride(fold, "font_color", AppTheme.TextDim);
            UiThemeBinding.AddUiColorOverride(fold, "font_hover_color", AppTheme.TextPrimary);
            UiThemeBinding.AddUiColorOverride(fold, "font_pressed_color", AppTheme.Accent);
            Godot.StyleBoxEmpty empty = new();
            fold.AddThemeStyleboxOverride("normal", empty);
            fold.AddThemeStyleboxOverride("hover", empty);
            fold.AddThemeStyleboxOverride("pressed", empty);
            fold.AddThemeStyleboxOverride("focus", empty);
            UiFocus.DisableFor(fold);
            // Runs toggleMoons; the Stop filter keeps this press from also browsing through the
            // row.
            fold.Pressed += toggleMoons;
            line.AddChild(fold);
            foldKey = fold;
        }
        else
        {
            // Keeps names aligned with rows that have a fold key.
            line.AddChild(new Godot.Control
            {
                CustomMinimumSize = AppTheme.Size(FoldSlotSize, FoldSlotSize),
                MouseFilter = Godot.Control.MouseFilterEnum.Ignore,
            });
        }

        row.AddChild(pad);
        nameLabel = name;
    }

    /// <summary>
    /// Reshapes a UiKit link row into the drilled body row: chevron, the Body title, a spacer, then
    /// the dot, name and class tag at the trailing edge. The reshaping needs the link row to hold a
    /// MarginContainer with an HBoxContainer first.
    /// </summary>
    private static Godot.Button BodyChoiceRow(CelestialBody body, bool open, System.Action toggle)
    {
        Godot.Button row = UiKit.LinkRow(Loc.T("Body"), toggle, null);
        row.TooltipText = open ? Loc.T("Hide bodies") : Loc.T("Choose a body");
        if (row.GetChild(0) is not Godot.MarginContainer pad ||
            pad.GetChild(0) is not Godot.HBoxContainer line)
        {
            return row; // an unexpected link row layout: leave it as it is
        }

        int inset = Godot.Mathf.RoundToInt(AppTheme.S(12.0f));
        pad.AddThemeConstantOverride("margin_left", inset);
        pad.AddThemeConstantOverride("margin_right", inset);
        line.AddThemeConstantOverride("separation", Godot.Mathf.RoundToInt(AppTheme.S(10.0f)));
        if (line.GetChild(0) is Godot.Label title)
        {
            title.SizeFlagsHorizontal = Godot.Control.SizeFlags.Fill;
        }

        // A spacer pushes the body to the trailing edge.
        line.AddChild(new Godot.Control()
        {
            SizeFlagsHorizontal = Godot.Control.SizeFlags.ExpandFill,
            MouseFilter = Godot.Control.MouseFilterEnum.Ignore,
        });
        line.AddChild(UiKit.BodyDot(body));

        Godot.Label name = UiKit.SansLabel(Loc.T(body.DisplayName), DisclosureChevronSize, AppTheme.TextPrimary);
        name.VerticalAlignment = Godot.VerticalAlignment.Center;
        name.MouseFilter = Godot.Control.MouseFilterEnum.Ignore;
        name.TooltipText = Loc.T(body.DisplayName);
        name.ClipText = true;
        name.TextOverrunBehavior = Godot.TextServer.OverrunBehavior.TrimEllipsis;
        line.AddChild(name);
        line.AddChild(ClassLabel(body));

        Godot.Label chevron = UiKit.IconLabel(open ? LucideIcons.ChevronsUp : LucideIcons.ChevronsDown, DisclosureChevronSize, AppTheme.TextSecondary);
        chevron.VerticalAlignment = Godot.VerticalAlignment.Center;
        line.AddChild(chevron);
        // The chevron is added last and then moved to the front of the line.
        line.MoveChild(chevron, 0);

        // The name keeps its natural width until the row is too narrow, then shrinks with an ellipsis.
        float natural = Mathf.Ceil(AppTheme.SansFont.GetStringSize(Loc.T(body.DisplayName), Godot.HorizontalAlignment.Left, -1.0f, AppTheme.FontSize(DisclosureChevronSize)).X);
        name.CustomMinimumSize = new Godot.Vector2(natural, 0);
        row.Resized += () =>
        {
            if (!GodotObject.IsInstanceValid(row) || !GodotObject.IsInstanceValid(name))
            {
                return;
            }

            float fixedWidth = 0.0f;
            int visible = 0;
            foreach (Node node in line.GetChildren())
            {
                if (node is Godot.Control control && control.Visible)
                {
                    visible++;
                    if (control != name) fixedWidth += control.GetCombinedMinimumSize().X;
                }
            }

            // Example: a 400-wide row with inset 12, 150 of other visible controls and 5 visible
            // children at separation 10 leaves 400 − 24 − 150 − 40 = 186, so a natural width of
            // 200 shrinks to 186.
            float available = row.Size.X - 2 * inset - fixedWidth - Mathf.Max(0, visible - 1) * line.GetThemeConstant("separation");
            float target = Mathf.Clamp(natural, 0.0f, Mathf.Max(0.0f, available));
            if (Mathf.Abs(name.CustomMinimumSize.X - target) > 0.5f)
            {
                name.CustomMinimumSize = new Godot.Vector2(target, 0);
            }
        };
        return row;
    }

    /// <summary>
    /// A translated class tag from BodyClass.Label, in brackets. It ignores the mouse so presses
    /// reach the row.
    /// </summary>
    private static Godot.Label ClassLabel(CelestialBody body)
    {
        Godot.Label label = UiKit.SansLabel(Loc.F("[{0}]", Loc.T(BodyClass.Label(body))), 12, AppTheme.TextSecondary);
        label.VerticalAlignment = Godot.VerticalAlignment.Center;
        label.MouseFilter = Godot.Control.MouseFilterEnum.Ignore;
        return label;
    }

    /// <summary>
    /// Each child is removed before it is queued for freeing, so the child count drops at once and
    /// the loop ends. QueueFree alone leaves children in place until the end of the frame.
    /// </summary>
    private static void ClearChildren(Godot.Node node)
    {
        while (node.GetChildCount() > 0)
        {
            Godot.Node child = node.GetChild(0);
            node.RemoveChild(child);
            child.QueueFree();
        }
    }
}
