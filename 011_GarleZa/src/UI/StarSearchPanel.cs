using System;
using System.Collections.Generic;
using Godot;
using GarleZa.Core.Galaxy;
using GarleZa.Core.Maths;

namespace GarleZa.UI;

/// <summary>Finds stars and galaxies by anything someone might remember.</summary>
/// <remarks>
/// One box takes names and catalog numbers alike: "Proxima" finds Proxima Centauri, "CoPS 146-22"
/// finds that catalog's star. Tabs narrow the list by kind, and an optional FIND tab hosts the
/// finder for what has no name to type.
/// </remarks>
public static class StarSearchPanel
{
    /// <summary>Most results one search lists.</summary>
    public const int MaximumRows = 60;

    /// <summary>
    /// How close counts as "here" with no system open; anywhere beyond this reads "away".
    /// </summary>
    const double HereLightYears = 0.01;

    /// <summary>Rows the FIND catalogue pages through at a time.</summary>
    public const int MaximumFindRows = 600;

    /// <summary>Tall enough that the box is what someone reaches for.</summary>
    const Single SearchFieldHeight = 56f;

    /// <summary>
    /// The search field's height when it sits in the page header on a short screen.
    /// </summary>
    internal const Single ShortSearchFieldHeight = 36f;

    /// <summary>
    /// The short search field's width, in authored units: wide enough for its short
    /// "Search" placeholder.
    /// </summary>
    internal const Single ShortSearchFieldWidth = 300f;

    /// <summary>Extra rows searched for when the results are filtered afterwards.</summary>
    const int AcceptSlack = 16;

    /// <summary>
    /// Index of the FIND tab, after the five that filter the index: ALL, STARS, GALAXIES,
    /// NEBULAE and CLUSTERS, then FIND.
    /// </summary>
    const int FindTab = 5;

    /// <summary>
    /// How close to the end of the list the scroll gets before the next rows are built.
    /// The first sixteen rows are built up front and sixteen more as you scroll.
    /// </summary>
    private const Single LoadMoreMargin = 120f;

    /// <summary>The rows built per batch, at the start and each time the scroll nears the end.</summary>
    private const Int32 RowBatch = 16;

    /// <summary>
    /// The hint in a galaxy that holds only the stars its world's mods add.
    /// </summary>
    static string EmptyGalaxyHint(string text, bool nothing)
    {
        // An empty galaxy holds only the stars its world's mods add, so the generic "nothing
        // matches" hint is replaced.
        if (nothing) return Loc.T("Nothing matches. The only stars here are the ones this world's mods add.");
        // Drops everything from the "Generated stars" sentence on, with or without its leading
        // space. Such stars do not exist in an empty galaxy.
        var cut = text.IndexOf(" Generated stars", StringComparison.Ordinal);
        if (cut < 0) cut = text.IndexOf("Generated stars", StringComparison.Ordinal);
        if (cut >= 0) text = text[..cut];
        // Matched against both the marked default and its translation, since the caller may pass
        // either.
        return text == DefaultBrowseHint || text == Loc.T(DefaultBrowseHint)
            ? Loc.T("The stars this world's mods add.")
            : text.Replace("famous and nearby stars", "the other stars", StringComparison.Ordinal);
    }

    /// <summary>
    /// The hint for a query that names a catalog but no star in it yet; with FIND shown it
    /// also says what FIND lists for that catalog.
    /// </summary>
    static string CatalogHint(StarCatalog catalog, bool find)
    {
        var prefix = GalacticDesignation.CatalogPrefix(catalog);
        var findsIt = Loc.F("Add a star's numbers to find it, like {0} 146-22.", prefix);
        // Only pulsars, black holes and Dyson swarms add a line about FIND; every other catalog
        // gets the numbers hint alone.
        return find ? catalog switch
        {
            StarCatalog.Pulsar => Loc.F("{0} FIND lists neutron stars (pulsars) near you.", findsIt),
            StarCatalog.ObjectOfInterest => Loc.F("{0} FIND lists black holes and supergiants near you.", findsIt),
            StarCatalog.Anomaly => Loc.F("{0} FIND lists Dyson swarms near you.", findsIt),
            _ => findsIt,
        } : findsIt;
    }

    /// <summary>
    /// The tabs whose empty search lists the nearest stars: ALL and STARS.
    /// </summary>
    static bool BrowsesStars(Int32 tab) => tab is 0 or 1;

    /// <summary>
    /// The hint in a universe: what each tab lists while browsing, and what it lacks when
    /// it lists nothing.
    /// </summary>
    internal static string UniverseHint(String text, Int32 tab, Boolean browsing, Boolean nothing)
    {
        if (nothing)
        {
            // When the query is not empty, nothing matched the query itself, so no tab-specific
            // line about the universe applies.
            if (!browsing) return Loc.T("Nothing matches.");
            return Loc.T(tab switch
            {
                2 => "This universe has no galaxies to list.",
                3 => "This universe has no nebulae.",
                4 => "This universe has no star clusters.",
                _ => "Nothing matches.",
            });
        }
        // A typed query keeps the hint Apply already chose.
        if (!browsing) return text;
        return Loc.T(tab switch
        {
            2 => "Every galaxy in this universe, the largest first.",
            3 => "Every nebula in this universe.",
            _ => "The nearest stars first. Search any star, galaxy or nebula by name.",
        });
    }

    /// <summary>
    /// True in landscape on a phone or a compact window, where the search box moves into
    /// <see cref="Options.HeaderHost"/> when one is given.
    /// </summary>
    public static Boolean IsShortScreen => !AppTheme.IsPortrait && (AppTheme.IsMobile || AppTheme.IsCompact);

    /// <summary>
    /// Builds the finder into <paramref name="host"/>: a search box that takes <em>stars,
    /// galaxies and nebulae</em> typed however someone would, above a result list.
    /// </summary>
    /// <param name="host">The container the tabs, search box, hint and list are added to.</param>
    public static Handle Build(Container host, Options options)
    {
        var o = options;
        var shortScreen = IsShortScreen;
        host.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(8f)));

        // A page can ask for the FIND tab once; the request is used up here.
        var requestedFind = StarFindPanel.OpenOnFind; StarFindPanel.OpenOnFind = false;
        // Opens on FIND only when both Tabs and Find are set. Either InitialFind or a leftover
        // request from a page is enough.
        var selectedTab = o.Tabs && o.Find && (o.InitialFind is not null || requestedFind) ? FindTab : 0;
        VBoxContainer? tabsSlot = null;
        if (o.Tabs)
        {
            tabsSlot = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
            tabsSlot.AddThemeConstantOverride("separation", 0);
            host.AddChild(tabsSlot);
        }
        var findEnabled = o.Tabs && o.Find;
        var tabNames = findEnabled ? TabNamesWithFind : TabNames;

        StarFindPanel? find = null;

        var search = new LineEdit { PlaceholderText = Loc.T(o.Placeholder), Text = o.InitialQuery };
        if (shortScreen && o.HeaderHost is not null)
        {
            // On a short screen the search box sits in the page header, not in a row of its
            // own, and its placeholder is the short 'Search'.
            search.PlaceholderText = Loc.T("Search");
            search.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
            UiKit.ApplySearchField(search, new Vector2(ShortSearchFieldWidth, ShortSearchFieldHeight), 12);
            search.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
            // The header may start hidden; it is shown once the search box moves into it.
            o.HeaderHost!.Visible = true;
            o.HeaderHost.AddChild(search);
        }
        else
        {
            UiKit.ApplySearchField(search, new Vector2(0, o.SearchHeight), o.SearchFontSize);
            search.SizeFlagsVertical = Control.SizeFlags.ShrinkBegin;
            host.AddChild(search);
        }

        var hint = UiKit.BodyLabel("", 11, AppTheme.TextSecondary);
        hint.HorizontalAlignment = HorizontalAlignment.Center;
        host.AddChild(hint);

        var shown = new List<GalacticIndexEntry>(MaximumRows);
        var rows = new List<Row>(MaximumRows);
        var scroll = new DragScroll
        {
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            SizeFlagsVertical = Control.SizeFlags.ExpandFill,
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
        };
        // The least height is scaled by the theme like every other size here.
        if (o.ListHeight is { } listHeight)
            scroll.CustomMinimumSize = new Vector2(0, AppTheme.S(listHeight));
        host.AddChild(scroll);
        var list = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        list.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(4f)));
        var listSlide = new MarginContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        listSlide.AddChild(list);
        scroll.AddChild(listSlide);
        ScrollEdgeFade.Attach(scroll, list);

        var rowBudget = RowBatch;
        IReadOnlyList<GalacticIndexEntry> lastEntries = Array.Empty<GalacticIndexEntry>();
        // Adds one reusable row; pressing it picks whatever entry its slot shows at the time.
        void BuildRow()
        {
            var slot = rows.Count;
            // Keeps shown the same length as rows, so each row's slot index stays valid; the entry
            // is filled in by PopulateList.
            shown.Add(null!);
            var row = StarSearchPanel.BuildRow(() =>
            {
                // Read at press time, not at build time, so a reused row picks the entry it shows
                // now.
                var pick = shown[slot];
                // A hidden row holds null in its slot and does nothing when pressed.
                if (pick is null) return;
                Engine.Audio.UiAudio.Instance?.PlayClick();
                // Set on every pick, so the next search opens on FIND only if this pick was made
                // from FIND.
                StarFindPanel.OpenOnFind = findEnabled && selectedTab == FindTab;
                o.OnPick(pick);
            }, o.ShowsKindIcon);
            rows.Add(row);
            list.AddChild(row.Card);
        }
        void PopulateList(IReadOnlyList<GalacticIndexEntry> entries)
        {
            lastEntries = entries;
            // Rows past the entries are hidden, not freed, so the next list reuses them.
            var batch = Math.Min(entries.Count, rowBudget);
            while (rows.Count < batch) BuildRow();
            // Runs over every built row, not just the batch, so rows beyond the entries get null
            // and hide.
            for (var i = 0; i < rows.Count; i++)
            {
                var entry = i < entries.Count ? entries[i] : null;
                shown[i] = entry!;
                rows[i].Show(entry!, o.OriginLightYears, o.CurrentSystemId);
            }
        }

        // Built before the first Apply so the panel exists from the start. The null check in
        // InitFind makes the later call from Apply do nothing.
        if (selectedTab == FindTab) InitFind();

        // Nearing the end of the list builds the next batch of rows; FIND may page in more.
        scroll.GetVScrollBar().ValueChanged += _ =>
        {
            // Grows only while entries remain that have no row yet. The FIND panel is told about
            // every scroll and decides for itself whether to page in more.
            if (rows.Count < lastEntries.Count && NearEnd())
            {
                rowBudget += RowBatch;
                PopulateList(lastEntries);
            }
            find?.MaybeContinue();
        };
        // A list that does not fill the scroller never moves the scroll value, so its growth
        // has to be carried on from here.
        list.Resized += () =>
        {
            // Same growth as on scroll, for a list that is still shorter than the scroller after a
            // batch and so never scrolls.
            if (rows.Count >= lastEntries.Count || !NearEnd()) return;
            rowBudget += RowBatch;
            PopulateList(lastEntries);
        };
        // True when the scroll is within the margin of the list's end.
        Boolean NearEnd() => scroll.ScrollVertical + scroll.Size.Y
            >= list.Size.Y - AppTheme.S(LoadMoreMargin);
        // Builds the FIND panel the first time its tab is shown, just above the result list.
        void InitFind()
        {
            // Built once; later tab switches reuse it.
            if (find is not null || !findEnabled) return;
            find = new StarFindPanel(
                o.OriginLightYears,
                MaximumFindRows,
                results => PopulateList(results),
                () => rows.Count >= lastEntries.Count && NearEnd(),
                visible => scroll.Visible = visible);
            host.AddChild(find.Root);
            // Moves the panel to the scroller's index, which pushes the scroller down one place,
            // so the panel sits directly above the list.
            host.MoveChild(find.Root, scroll.GetIndex());
            if (o.InitialFind is { } seed) find.Select(seed);
        }

        void PopulateTabs()
        {
            if (tabsSlot is null) return;
            // Removed before it is freed, so the rebuilt row is the only child at once. QueueFree
            // waits until the frame ends, so the row whose callback is running outlives this call.
            foreach (var child in tabsSlot.GetChildren()) { tabsSlot.RemoveChild(child); child.QueueFree(); }
            tabsSlot.AddChild(UiKit.TabRow(Array.ConvertAll(tabNames, Loc.T), selectedTab, tab =>
            {
                if (selectedTab == tab) return;
                // Captured before selectedTab changes, so the slide direction compares the old tab
                // with the new one.
                PageSlide? slide = selectedTab != FindTab && tab != FindTab && scroll.IsVisibleInTree()
                    ? PageSlide.Capture(scroll, tab > selectedTab ? 1 : -1)
                    : null;    // no slide into or out of FIND
                selectedTab = tab;
                // Rebuilds the tab row so it marks the newly selected tab.
                PopulateTabs();
                Apply();
                // A new tab starts at the top of its list.
                scroll.ScrollVertical = 0;
                // After Apply, so the slide shows the page it arrives on.
                slide?.Into(listSlide);
            }, prominent: false));
            var rule = UiThemeBinding.WithUiColor(new ColorRect
            {
                CustomMinimumSize = new Vector2(0, Math.Max(1, Mathf.RoundToInt(AppTheme.S(1f)))),
                SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
                MouseFilter = Control.MouseFilterEnum.Ignore,
            }, AppTheme.EdgeColor(0.12f, 0.18f));
            tabsSlot.AddChild(rule);
        }

        // A name the search holds twice reads as one destination, not two lines that differ in
        // nothing, for callers that ask for it; filtering callers search a few rows further.
        var searchLimit = o.Accept is not null || o.DistinctEntries ? MaximumRows + AcceptSlack : MaximumRows;
        // Eight spare places, as in designated's capacity, for the named finds inserted at the
        // front.
        var fit = new List<GalacticIndexEntry>(searchLimit + 8);
        // Named finds, not the search: ResolveDesignation fills the list it is handed.
        var designated = new List<GalacticIndexEntry>(8);
        var galaxy = o.Galaxy ?? GalaxyOverlay.Current;
        // The HashSet exists only when DistinctEntries is set. A null seen skips the distinct pass
        // entirely.
        var seen = o.DistinctEntries ? new HashSet<string>(StringComparer.Ordinal) : null;

        // Until the index is built the list says it is loading rather than that nothing matches.
        var indexReady = GalacticIndex.IsBuilt(galaxy);
        // Fire-and-forget. Every error is caught inside, and until the index is ready Apply shows
        // the loading hint.
        if (!indexReady) BuildIndexAsync();

        async void BuildIndexAsync()
        {
            try
            {
                await GalacticIndex.WarmAsync(galaxy);
            }
            catch (Exception error)
            {
                GD.PushWarning("Star index could not be built: " + error.GetBaseException().Message);
                // The panel may have been freed while the index was loading, so the hint is only
                // touched if it is still alive.
                if (GodotObject.IsInstanceValid(hint))
                    ShowReadout(Loc.T(IndexFailedHint));
                return;
            }
            // If the panel went away during the await, nothing is shown and indexReady stays
            // false.
            if (!GodotObject.IsInstanceValid(host) || !GodotObject.IsInstanceValid(hint)) return;
            indexReady = true;
            Apply();
        }

        PopulateTabs();
        // The scroll is reset after Apply, so the new list starts at its top.
        search.TextChanged += text => { Apply(); scroll.ScrollVertical = 0; o.QueryChanged?.Invoke(text); };
        // Runs after the handlers are attached and the tabs are built, so the first list is shown
        // right away.
        Apply();

        void Apply()
        {
            if (findEnabled && selectedTab == FindTab) InitFind();
            // The search box goes for FIND, which has its own query box.
            var onFind = findEnabled && selectedTab == FindTab;
            // Godot's Visible is written only when it changes. The search box is hidden while FIND
            // is shown.
            if (search.Visible == onFind) search.Visible = !onFind;
            if (onFind)
            {
                // FIND has its own readout, so the hint under the search box is hidden.
                if (hint.Visible) hint.Visible = false;
                // find is non-null here: InitFind ran just above with findEnabled true.
                find!.Activate();
                return;
            }
            find?.Deactivate();
            if (!indexReady)
            {
                ShowReadout(Loc.T(LoadingHint));
                return;
            }

            var query = search.Text.Trim();
            // Without tabs, tab 0 (ALL) is used, so only the caller's Kinds filter applies.
            var filter = Filter(o.Tabs ? selectedTab : 0, o.Kinds);
            // An empty query never reaches ResolveDesignation, which is why designated needs
            // clearing below.
            var hasDesignated = query.Length > 0 && o.ResolveDesignation(query, designated);
            // Clears whatever a false result added. With an empty query it also clears the named
            // finds left over from the previous Apply.
            if (!hasDesignated) designated.Clear();
            // Counted before any filter, so the hints can tell a real number apart from one the
            // tab or Accept removed.
            var namedCount = designated.Count;
            if (filter is not null)
                designated.RemoveAll(entry => !filter(entry.Kind));
            // The typed number named something, but the tab's kinds left none of it.
            var filteredOut = namedCount > 0 && designated.Count == 0;
            var namedBeforeAccept = designated.Count;
            if (o.Accept is not null)
                designated.RemoveAll(entry => !o.Accept(entry));
            // Something survived the kinds, but Accept turned all of it away.
            var rejected = namedBeforeAccept > 0 && designated.Count == 0;

            GalacticIndex.Search(query, filter, fit, searchLimit, o.Visited, o.Galaxy, o.HomeSystemName);
            // In a universe, an empty search on a star tab lists the nearest stars.
            var tab = o.Tabs ? selectedTab : 0;
            if (query.Length == 0 && galaxy.Universe is not null && BrowsesStars(tab))
                GalacticIndex.NearestSystems(o.OriginLightYears, filter, fit, searchLimit, o.Galaxy);
            var searchCount = fit.Count;
            if (o.Accept is not null) fit.RemoveAll(entry => !o.Accept(entry));
            // Only true when Accept alone emptied a non-empty search and no named find is left to
            // show.
            var dropped = searchCount > 0 && fit.Count == 0 && designated.Count == 0;
            if (designated.Count > 0)
            {
                // An index hit with the same target and body as a named find is dropped, so the
                // named copy at the front is the only one.
                fit.RemoveAll(entry => designated.Exists(
                    named => named.TargetId == entry.TargetId && named.BodyId == entry.BodyId));
                fit.InsertRange(0, designated);
            }
            if (seen is not null)
            {
                seen.Clear();
                // Add returns false for a key already seen, so the first copy is kept. Because
                // named finds are inserted first, a named find wins over its index duplicate.
                fit.RemoveAll(entry => !seen.Add(DistinctKey(entry)));
            }
            // Cut after all gates. For example, with Accept set the index is asked for 60 + 16 =
            // 76 rows; if Accept leaves 70, the list still shows 60.
            if (fit.Count > MaximumRows) fit.RemoveRange(MaximumRows, fit.Count - MaximumRows);

            // A new search starts again from the first batch of rows.
            rowBudget = RowBatch;
            PopulateList(fit);
            // Filled by TryStarCatalog through the out argument when the query names a catalog.
            StarCatalog missing = default;
            string readout;
            // The checks run in this order and the first match wins. The more specific reasons
            // come before the plain "Nothing matches".
            if (filteredOut)                     // the number is real, the tab filters it out
                readout = Loc.T(o.OffFilterHint);
            else if (rejected && fit.Count == 0)  // the number is real, the caller turns it away
                readout = Loc.T(o.RejectedHint);
            else if (hasDesignated && namedCount == 0 && fit.Count == 0)
                readout = Loc.T("No star or galaxy has that number.");
            else if (dropped && o.DroppedHint is not null)
                readout = Loc.T(o.DroppedHint);
            else if (GalacticDesignation.TryStarCatalog(query, out missing))
                readout = CatalogHint(missing, findEnabled);
            else if (fit.Count == 0)
                readout = Loc.T("Nothing matches. Generated stars and galaxies can be found by their catalog number, like CoPS 146-22.");
            else
                readout = query.Length == 0 ? Loc.T(o.BrowseHint) : "";
            // The filteredOut and rejected hints are passed on as they are: their query is never
            // empty, and UniverseHint returns the text unchanged for a non-empty query with
            // results.
            if (galaxy.Universe is not null)
                readout = UniverseHint(readout, tab, query.Length == 0, fit.Count == 0 && !filteredOut && !rejected);
            else if (galaxy.EmptyGalaxy)
                readout = EmptyGalaxyHint(readout, fit.Count == 0 && !filteredOut && !rejected);
            ShowReadout(readout, fit.Count > 0);
        }
        // The hint under the search box; a short screen hides it while there are results.
        void ShowReadout(String text, Boolean hasResults = false)
        {
            // No label is handed text it already holds.
            if (hint.Text != text) hint.Text = text;
            // A short screen hides the hint while results are showing; empty text always hides it.
            var visible = text.Length > 0 && !(shortScreen && hasResults);
            if (hint.Visible != visible) hint.Visible = visible;
        }
        // Deferred so the focus request runs after this frame's setup. No focus is taken on
        // mobile.
        if (o.AutoFocus && !AppTheme.IsMobile) search.CallDeferred(Control.MethodName.GrabFocus);

        return new Handle { Search = search, Scroll = scroll };
    }

    /// <summary>
    /// The same thing someone could be pointed at twice: one target, one body and one name
    /// make one destination, and its first copy is the one kept.
    /// </summary>
    private static String DistinctKey(GalacticIndexEntry entry)
        => entry.TargetId + "\n" + (entry.BodyId ?? "") + "\n" + entry.Name;

    /// <summary>The tab's kinds and the caller's, both; either alone when the other is absent.</summary>
    private static Func<GalacticIndexKind, bool>? Filter(Int32 tab, Func<GalacticIndexKind, bool>? kinds)
    {
        var byTab = TabFilter(tab);
        // Both filters must pass; if one is null, the other is returned as it is, and if both are
        // null the result is null.
        return kinds is null ? byTab : byTab is null ? kinds : kind => byTab(kind) && kinds(kind);
    }

    /// <summary>The kinds a tab lists; null for ALL and FIND, which filter nothing.</summary>
    private static Func<GalacticIndexKind, bool>? TabFilter(Int32 tab) => tab switch
    {
        1 => kind => kind is <= GalacticIndexKind.Planet,
        2 => kind => kind is GalacticIndexKind.Galaxy or GalacticIndexKind.Structure,
        3 => kind => kind is GalacticIndexKind.Nebula,
        4 => kind => kind is GalacticIndexKind.Cluster,
        _ => null,
    };

    /// <summary>Stars and planets: the kinds the STARS tab lists.</summary>
    public static Boolean IsStarOrPlanet(GalacticIndexKind kind)
        => kind is GalacticIndexKind.Star or GalacticIndexKind.NeutronStar or GalacticIndexKind.BlackHole or GalacticIndexKind.Planet;

    /// <summary>
    /// Star, and any kind not listed here, gets the star icon.
    /// </summary>
    static String IconOf(GalacticIndexKind kind) => kind switch
    {
        GalacticIndexKind.NeutronStar => LucideIcons.Zap,
        GalacticIndexKind.BlackHole => LucideIcons.CircleDot,
        GalacticIndexKind.Planet => LucideIcons.Globe,
        GalacticIndexKind.Galaxy => LucideIcons.Orbit,
        GalacticIndexKind.Nebula => LucideIcons.Blend,
        GalacticIndexKind.Cluster => LucideIcons.Sparkles,
        GalacticIndexKind.Structure => LucideIcons.Layers,
        _ => LucideIcons.Star,
    };

    /// <summary>
    /// The card's dot: its tint, its halo and the halo's second colour, or null for a kind
    /// that has none.
    /// </summary>
    public static (Color Tint, UiBodyDot.HaloKind Halo, Color Secondary)? DotOf(GalacticIndexEntry entry)
        => entry.Kind switch
        {
            GalacticIndexKind.Galaxy => (Rgb(StarClusterLook.OldColour), GalaxyDotHalo(entry.TargetId), Rgb(StarClusterLook.YoungColour)),
            GalacticIndexKind.Nebula => DotOfNebula(entry.TargetId),
            GalacticIndexKind.Structure => (Rgb(StarClusterLook.OldColour), StructuralClusterHalo(entry.TargetId), Rgb(StarClusterLook.YoungColour)),
            GalacticIndexKind.Cluster => DotOfStarCluster(entry.TargetId),
            GalacticIndexKind.Star or GalacticIndexKind.NeutronStar =>
                DotOfStar(entry) ?? (AppTheme.TextSecondary.Value, UiBodyDot.HaloKind.Star, Colors.White),
            GalacticIndexKind.Planet => (AppTheme.TextSecondary.Value, UiBodyDot.HaloKind.None, Colors.White),
            GalacticIndexKind.BlackHole => (FromArgb(StellarColour.SkyArgb(4200d)), UiBodyDot.HaloKind.BlackHole, Colors.White),
            _ => null,
        };

    /// <summary>
    /// A catalogued star in its own colour: catalog stars share one halo, the others ring by
    /// their stellar kind. Null when the catalog holds no star for the id.
    /// </summary>
    private static (Color Tint, UiBodyDot.HaloKind Halo, Color Secondary)? DotOfStar(GalacticIndexEntry entry)
    {
        // Null for an id the default catalog does not hold; DotOf then falls back to the secondary
        // text colour.
        var star = GalacticCatalog.Default.TryById(entry.TargetId)?.Star;
        if (star is null) return null;
        var argb = StellarColour.SkyArgb(star.DisplayColor, star.TemperatureK);
        var halo = entry.Kind == GalacticIndexKind.NeutronStar
            ? UiBodyDot.HaloKind.NeutronStar
            : UiBodyDot.HaloOfKind(StarBodyFactory.KindOf(star.Class)) ?? UiBodyDot.HaloKind.Star;
        return (FromArgb(argb), halo, Colors.White);
    }

    /// <summary>
    /// A dataset galaxy's halo by its morphology: the dwarf kinds and the small spirals
    /// each get their own ring, every other galaxy the plain one. No morphology here is a
    /// small spiral, so only the dwarfs' ring is drawn.
    /// </summary>
    private static UiBodyDot.HaloKind GalaxyDotHalo(String id)
        => GalaxyCatalog.TryById(id) is { Morphology: var morph }
            ? (morph is GalaxyMorphology.DwarfElliptical or
                        GalaxyMorphology.DwarfSpheroidal
                ? UiBodyDot.HaloKind.EllipticalGalaxy
                : UiBodyDot.HaloKind.SpiralGalaxy)
            : UiBodyDot.HaloKind.SpiralGalaxy;

    /// <summary>
    /// A nebula in its look's colours. A dark nebula's ring is the secondary text colour
    /// rather than a swatch, and a supernova remnant rings warm, so the three stay apart at
    /// the card's size.
    /// </summary>
    private static (Color Tint, UiBodyDot.HaloKind Halo, Color Secondary) DotOfNebula(String id)
    {
        var nebula = NebulaCatalog.TryById(id);
        // A nebula missing from the catalog is drawn in the hydrogen emission look.
        var look = nebula?.Look ?? NebulaLook.ForKind(NebulaKind.Emission);
        var halo = nebula?.IsDark == true ? UiBodyDot.HaloKind.DarkNebula
            : nebula is { Kind: NebulaKind.SupernovaRemnant } ? UiBodyDot.HaloKind.PlanetaryNebula
            : UiBodyDot.HaloKind.Nebula;
        // The dark nebula's second colour is the theme's, not the look's, so it does not blend
        // into the tint.
        return (Rgb(look.Primary), halo, halo == UiBodyDot.HaloKind.DarkNebula ? (AppTheme.TextSecondary).Value : Rgb(look.Secondary));
    }

    /// <summary>
    /// A dataset star cluster, tinted by its knot colour and ringed as globular or open.
    /// </summary>
    private static (Color Tint, UiBodyDot.HaloKind Halo, Color Secondary) DotOfStarCluster(String id)
    {
        var cluster = StarClusterCatalog.TryById(id);
        return (Rgb(cluster is not null ? StarClusterLook.KnotColour(cluster) : StarClusterLook.YoungColour),
                cluster?.IsGlobular == true ? UiBodyDot.HaloKind.GlobularCluster : UiBodyDot.HaloKind.OpenCluster,
                Colors.White);
    }

    /// <summary>
    /// A cosmic structure rings by its kind; an unknown one as a galaxy cluster.
    /// </summary>
    private static UiBodyDot.HaloKind StructuralClusterHalo(String id)
        => CosmicStructureCatalog.TryById(id)?.Kind switch
        {
            CosmicStructureKind.Group => UiBodyDot.HaloKind.GalaxyGroup,
            CosmicStructureKind.Cluster => UiBodyDot.HaloKind.GalaxyCluster,
            CosmicStructureKind.Attractor => UiBodyDot.HaloKind.Attractor,
            CosmicStructureKind.Supercluster => UiBodyDot.HaloKind.Supercluster,
            CosmicStructureKind.Void => UiBodyDot.HaloKind.CosmicVoid,
            CosmicStructureKind.Wall => UiBodyDot.HaloKind.CosmicWall,
            _ => UiBodyDot.HaloKind.GalaxyCluster,
        };

    /// <summary>
    /// Each component is expected in 0..1. For example, 0.5 * 255 = 127.5, which Math.Round rounds
    /// to even: 128.
    /// </summary>
    private static Color Rgb((Double R, Double G, Double B) rgb)
        => Color.Color8((Byte)Math.Round(rgb.R * 255), (Byte)Math.Round(rgb.G * 255), (Byte)Math.Round(rgb.B * 255));

    /// <summary>
    /// The alpha byte is ignored; each cast keeps only the low byte. For example, 0xFF336699 gives
    /// 0x33, 0x66, 0x99.
    /// </summary>
    private static Color FromArgb(UInt32 argb)
        => Color.Color8((Byte)(argb >> 16), (Byte)(argb >> 8), (Byte)argb);

    /// <summary>Where a hit is, in the words a distance is measured in.</summary>
    public static String DetailLine(GalacticIndexEntry entry, Vec2D origin, String? currentSystemId)
    {
        var lightYears = (entry.PositionLightYears - origin).Length;
        // The open system is matched by id before any distance is used. A hit with a BodyId is a
        // body in that system, not the system itself.
        if (currentSystemId is not null && entry.TargetId == currentSystemId)
            return entry.BodyId is null
                ? Loc.F("{0}, you are here", entry.Detail)
                : Loc.F("{0}, in this system", entry.Detail);    // a planet here, not the star it orbits

        // HereLightYears is 0.01, so anything nearer than a hundredth of a light year reads "you
        // are here".
        if (currentSystemId is null && lightYears < HereLightYears)
            return Loc.F("{0}, you are here", entry.Detail);    // no system open: close enough to count as here

        var distance = InterstellarReadout.FormatMapLightYears(lightYears);
        // Non-breaking spaces keep the distance and "away" on one line.
        return Loc.F("{0}, {1} away", entry.Detail, distance.Replace(' ', '\u00A0')).Replace(" away", "\u00A0away", StringComparison.Ordinal);
    }

    /// <summary>
    /// The dialog's search without the dialog, for a page that lists the hits in its own
    /// controls: named finds first, then the index's hits, gated by the options' kinds and
    /// <see cref="Options.Accept"/>, cut to <paramref name="maximum"/>.
    /// </summary>
    public static void Find(Options options, String query, List<GalacticIndexEntry> results, Int32 maximum)
    {
        results.Clear();
        query = query.Trim();
        // Unlike the dialog, an empty query lists nothing; there is no browsing here. A maximum of
        // zero or less also returns an empty list.
        if (query.Length == 0 || maximum <= 0) return;

        var designated = new List<GalacticIndexEntry>(8);
        var hasNamed = options.ResolveDesignation(query, designated);
        if (!hasNamed)
            designated.Clear();
        // A null Kinds admits every kind, and a null Accept admits every entry.
        designated.RemoveAll(entry => options.Kinds is not null && !options.Kinds(entry.Kind));
        designated.RemoveAll(entry => options.Accept is not null && !options.Accept(entry));
        // Asks for AcceptSlack more rows than needed, so the later gates can still leave a full
        // list.
        GalacticIndex.Search(query, options.Kinds, results, maximum + AcceptSlack,
            options.Visited, options.Galaxy, options.HomeSystemName);
        if (options.Accept is not null)
            results.RemoveAll(entry => !options.Accept(entry));
        results.RemoveAll(entry => designated.Exists(
            named => named.TargetId == entry.TargetId && named.BodyId == entry.BodyId));
        results.InsertRange(0, designated);
        if (options.DistinctEntries)
        {
            var seen = new HashSet<String>(StringComparer.Ordinal);
            results.RemoveAll(entry => !seen.Add(DistinctKey(entry)));
        }
        // Named finds sit at the front, so the cut only drops index hits unless there are more
        // named finds than maximum.
        if (results.Count > maximum) results.RemoveRange(maximum, results.Count - maximum);
    }

    private static Row BuildRow(Action onPressed, Boolean kindIcon)
    {
        var card = UiKit.RowCard(onPressed);
        card.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        // Stays hidden until Show hands the row an entry.
        card.Visible = false;
        var content = new HBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill, MouseFilter = Control.MouseFilterEnum.Ignore };
        content.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(12f)));
        card.AddChild(content);

        // The badge says what the thing is: a star, a galaxy, a nebula each have their icon.
        Label? icon = null;
        if (kindIcon)
        {
            icon = UiKit.IconLabel(LucideIcons.Star, 18, AppTheme.TextPrimary);
            icon.VerticalAlignment = VerticalAlignment.Center;
            icon.MouseFilter = Control.MouseFilterEnum.Ignore;
        }

        var dot = new UiBodyDot
        {
            CustomMinimumSize = AppTheme.Size(10, 10),
            SizeFlagsVertical = Control.SizeFlags.ShrinkCenter,
            MouseFilter = Control.MouseFilterEnum.Ignore,
            Visible = false,
        };
        content.AddChild(dot);

        var copy = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill, MouseFilter = Control.MouseFilterEnum.Ignore };
        copy.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(1f)));
        content.AddChild(copy);
        var title = UiKit.SansLabel("", 14, AppTheme.TextPrimary);
        title.AddThemeFontOverride("font", AppTheme.SansMediumFont);
        title.ClipText = true;    // a long catalog name fits the row, not the panel
        title.MouseFilter = Control.MouseFilterEnum.Ignore;
        copy.AddChild(title);
        var detail = UiKit.BodyLabel("", 11, AppTheme.TextSecondary);
        detail.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        detail.MouseFilter = Control.MouseFilterEnum.Ignore;
        copy.AddChild(detail);

        // Added last so the kind icon sits at the row's right end, after the text.
        if (icon is not null) content.AddChild(icon);
        return new Row { Card = card, Icon = icon, Title = title, Detail = detail, Dot = dot };
    }

    /// <summary>
    /// One result row and its text. Rows are reused while scrolling: showing another entry
    /// rewrites the labels, and only when the entry changes.
    /// </summary>
    private sealed class Row
    {
        Boolean _visible;
        GalacticIndexEntry? _entry;

        public required PanelContainer Card { get; init; }
        public Label? Icon { get; init; }
        public required Label Title { get; init; }
        public required Label Detail { get; init; }
        public required UiBodyDot Dot { get; init; }

        public void Show(GalacticIndexEntry? entry, Vec2D origin, String? currentSystemId)
        {
            var visible = entry is not null;
            if (_visible != visible) Card.Visible = _visible = visible;
            // A hidden row keeps its last entry. Showing the same entry again only restores
            // visibility; the labels are not rewritten.
            if (entry is null || ReferenceEquals(entry, _entry)) return;
            _entry = entry;
            // With no icon label built, the kind icon is skipped.
            if (Icon is not null) Icon.Text = IconOf(entry.Kind);
            if (DotOf(entry) is var (tint, halo, secondary))
            {
                Dot.Tint = tint; Dot.Halo = halo; Dot.Secondary = secondary;
                Dot.Visible = true;
                Dot.QueueRedraw();
            }
            else
            {
                // Kinds without a dot hide it. The old colours stay on the hidden dot.
                Dot.Visible = false;
            }
            Title.Text = entry.Name;
            Detail.Text = DetailLine(entry, origin, currentSystemId);
        }
    }

    /// <summary>How one finder is asked: which catalog, from where, and what a hit leads to.</summary>
    public sealed class Options
    {
        public GalaxyOverlay? Galaxy { get; init; }
        public required Vec2D OriginLightYears { get; init; }
        /// <summary>The system that is open, whose own rows read "you are here" or "in this system".
        /// Null with no system open.</summary>
        public String? CurrentSystemId { get; init; }
        /// <summary>Entries already visited, handed to the index search.</summary>
        public IReadOnlyList<GalacticIndexEntry>? Visited { get; init; }
        /// <summary>The home system's name, handed to the index search.</summary>
        public String? HomeSystemName { get; init; }
        /// <summary>Fills the list with the entries a typed catalog number names; false when the
        /// text is not one.</summary>
        public required Func<String, List<GalacticIndexEntry>, Boolean> ResolveDesignation { get; init; }
        /// <summary>Called with the entry whose row was pressed.</summary>
        public required Action<GalacticIndexEntry> OnPick { get; init; }
        /// <summary>
        /// The tabs, which pick the kinds a search shows.
        /// </summary>
        public Boolean Tabs { get; init; }
        /// <summary>Adds the FIND tab after the others; only together with <see cref="Tabs"/>.</summary>
        public Boolean Find { get; init; }
        /// <summary>A query FIND opens on; the dialog then opens on the FIND tab.</summary>
        public SystemQuery? InitialFind { get; init; }
        /// <summary>
        /// Kinds a result must be to show, on top of the tab's.
        /// </summary>
        public Func<GalacticIndexKind, Boolean>? Kinds { get; init; }
        /// <summary>
        /// A later gate over every hit, the named ones included. The search looks a few rows
        /// further so the gate still leaves a full list.
        /// </summary>
        public Func<GalacticIndexEntry, Boolean>? Accept { get; init; }
        /// <summary>
        /// One row per target, body and name: later copies of the same destination are dropped.
        /// </summary>
        public Boolean DistinctEntries { get; init; }
        /// <summary>What an empty result says when <see cref="Accept"/> turned every hit away.</summary>
        public String? DroppedHint { get; init; }
        /// <summary>Where the search box goes on a short screen, instead of a row above the list.</summary>
        public Container? HeaderHost { get; init; }
        /// <summary>The result list's least height; null leaves it to the layout.</summary>
        public Single? ListHeight { get; init; }
        /// <summary>Called with the search text each time it changes.</summary>
        public Action<String>? QueryChanged { get; init; }
        /// <summary>The text the search box opens with.</summary>
        public String InitialQuery { get; init; } = "";
        /// <summary>
        /// Stored marked and untranslated; Build passes it through Loc.T when it sets the
        /// placeholder.
        /// </summary>
        public String Placeholder { get; init; } = Loc.Mark("Search stars, galaxies, nebulae");
        /// <summary>
        /// What an empty box says about the list under it.
        /// </summary>
        public String BrowseHint { get; init; } = DefaultBrowseHint;
        /// <summary>
        /// What an empty result says when the typed number is real but the tab's kinds leave it out.
        /// </summary>
        public String OffFilterHint { get; init; } = Loc.Mark("That number is listed under ALL.");
        /// <summary>
        /// What an empty result says when the typed number is real but <see cref="Accept"/> turns it away.
        /// </summary>
        public String RejectedHint { get; init; } = Loc.Mark("No star or galaxy has that number.");
        public Single SearchHeight { get; init; } = 56f;
        public Int32 SearchFontSize { get; init; } = 13;
        public Boolean AutoFocus { get; init; } = true;
        public Boolean ShowsKindIcon { get; init; } = true;
    }

    public sealed class Handle
    {
        public required LineEdit Search { get; init; }
        public required DragScroll Scroll { get; init; }

        /// <summary>
        /// Puts the caret in the search box, except on mobile, so someone can start typing a name.
        /// </summary>
        public void FocusSearch()
        {
            // The handle can outlive the search box, so the box is checked before the deferred
            // focus call.
            if (!AppTheme.IsMobile && GodotObject.IsInstanceValid(Search))
                Search.CallDeferred(Control.MethodName.GrabFocus);
        }
    }

    /// <summary>
    /// The order must match TabFilter's indices and the UniverseHint cases, with FindTab (5)
    /// directly after these five.
    /// </summary>
    private static readonly String[] TabNames = [Loc.Mark("ALL"), Loc.Mark("STARS"), Loc.Mark("GALAXIES"), Loc.Mark("NEBULAE"), Loc.Mark("CLUSTERS")];

    // The five tabs that filter the catalog, and FIND after them.
    private static readonly String[] TabNamesWithFind = [..TabNames, Loc.Mark("FIND")];
    /// <summary>
    /// EmptyGalaxyHint compares against this text, so a caller passing it as BrowseHint gets the
    /// empty-galaxy wording.
    /// </summary>
    private static readonly String DefaultBrowseHint = Loc.Mark("Famous and nearby objects first.");

    private static readonly String LoadingHint = Loc.Mark("Loading stars and galaxies…");

    private static readonly String IndexFailedHint = Loc.Mark("The star index could not be loaded.");
}
