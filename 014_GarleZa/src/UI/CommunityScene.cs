/*
 * Builds the Community Hangar screen. On ready it binds the scene nodes, creates the status label,
 * card list and refresh button, applies spacing, wires the search debounce and builds the tab and
 * filter toolbar, then loads the first catalog page. The toolbar is rebuilt from scratch whenever
 * the tab, a filter or the layout changes, so each filter button takes its label from the current
 * filter fields. Sort, type, automation and search changes all feed LoadCatalog, or LoadMods on
 * the Mods tab, which fetches a page through CommunityClient, merges it into the cached list and
 * shows it. A generation counter and a shared cancellation token stop late or aborted requests
 * from touching the screen.
 */
using System;
using System.Collections.Generic;
using Godot;
using GarleZa.Community;
using GarleZa.Engine.Audio;
using GarleZa.Engine.Telemetry;

namespace GarleZa.UI
{
    /// <summary>Browse and manage Community Hangar rockets.</summary>
    public partial class CommunityScene : Control
    {
        private CommunityClient _client = null!;
        private VBoxContainer _list = null!;
        private Label _status = null!;
        private Timer _searchDebounce = null!;
        private MarginContainer _rootMargin = null!;
        private MenuPage _page = null!;
        private Button _refreshButton = null!;
        /// <summary>
        /// True on either a compact or a mobile theme. It picks the narrow toolbar, the shorter
        /// filter labels and zero-width dropdowns throughout.
        /// </summary>
        private static bool CompactLayout => AppTheme.IsCompact || AppTheme.IsMobile;
        private enum Tab
        {
            Browse,
            Mods,
            Mine,
        }

        private const float GridCardMinWidth = 240f;
        private const int FirstCards = 6;
        private const int CardsPerFrame = 1;
        private Tab _tab = Tab.Browse;
        /// <summary>
        /// Null means no type filter. It matches the leading "All types" entry built by
        /// BuildTypeFilters.
        /// </summary>
        private string? _typeTag;
        /// <summary>
        /// Raised by every LoadCatalog call. A response whose captured generation no longer matches
        /// is discarded, so only the newest request updates the list.
        /// </summary>
        private int _loadGen;
        private int _cardBatchGen;
        /// <summary>
        /// Paging cursor from the last catalog page. A reset load sends null instead, so the fetch
        /// starts from the first page.
        /// </summary>
        private string? _nextCursor;
        /// <summary>
        /// Null means the Mine tab has not been loaded yet. SwitchTab checks for null rather than
        /// an empty list, so an empty result still counts as loaded.
        /// </summary>
        private List<CommunityOwnedRocket>? _mineItems;
        private string? _modNextCursor;
        private string? _modTag;
        private string? _modContains;
        private List<CommunityOwnedMod>? _mineMods;
        private CommunityMod? _rocketModFilter;
        /// <summary>
        /// The latest type, automation and report buttons, kept so the Dev* methods can open their
        /// menus without a click.
        /// </summary>
        private Button? _typeButton;
        private Button? _automationButton;
        private Button? _firstReportButton;
        private Button? _modCategoryButton;
        private Button? _modContentsButton;
        private CommunityRocket? _firstRocket;

        private static IReadOnlyList<(string, string?)> BuildTypeFilters()
        {
            // "All types" always comes first with a null tag. Index 0 is therefore the fallback
            // TypeFilterButton starts from.
            var filters = new List<(string, string?)>
            {
                (Loc.Mark("All types"), null),
            };
            foreach (var category in CommunityCategoryCatalog.All)
                filters.Add((category.Item1, category.Item2));
            return filters;
        }

        private string? _nameSyncProblem;
        private HBoxContainer _headerName = null!;
        private Label _headerNameLabel = null!;
        private Button _headerNameKey = null!;
        private const float HeaderNameMaxWidth = 168f;
        private CommunityProfile? _profile;

        public override void _Ready()
        {
            // Telemetry: Community Hangar visit.
            TelemetryClient.Instance?.RecordScreen("community");
            // Theme setup runs before any node is built, so the controls created below pick up the
            // menu styling.
            AppTheme.SetMenuContext(true);
            AppTheme.ApplyTo(this);
            _client = new CommunityClient();
            AddToGroup("responsive_ui");
            MusicAudio.Instance?.StartMenuMusic();
            // Order matters. BindSceneNodes creates _status, _list and _refreshButton, which
            // ApplyStaticLayout and BuildToolbar then style and place.
            BindSceneNodes();
            ApplyStaticLayout();
            WireStaticActions();
            BuildToolbar();
            // Under the UI inspection harness, demo content is shown and the network catalog load
            // is skipped.
            if (Dev.UiInspectionHarness.IsActive)
            {
                ShowDemo();
                return;
            }
            LoadCatalog(true);
        }

        public override void _ExitTree()
        {
            // Cancels the token passed to the catalog requests so pending fetches stop once the
            // scene leaves the tree.
            _cancel.Cancel();
            _cancel.Dispose();
        }

        /// <summary>
        /// Reapplies the theme and spacing, then rebuilds the header name, the toolbar and the
        /// current tab's content so they match the new layout flags.
        /// </summary>
        public void RefreshResponsiveLayout()
        {
            AppTheme.ApplyTo(this);
            ApplyStaticLayout();
            ApplyHeaderNameLayout();
            BuildToolbar();
            RenderCurrent();
        }

        private void BindSceneNodes()
        {
            _searchDebounce = GetNode<Timer>("SearchDebounce");
            _rootMargin = GetNode<MarginContainer>("RootMargin");
            _page = GetNode<MenuPage>("RootMargin/Frame/Page");
            // The header back action plays the click sound and returns to the main menu scene.
            _page.SetHeader(Loc.T("COMMUNITY HANGAR"), () => RunBottomAction(() =>
                GetTree().ChangeSceneToFile("res://scenes/main_menu.tscn")), Loc.T("MAIN MENU"));
            BuildHeaderName();
            _status = UiKit.SansLabel(string.Empty, 11, AppTheme.TextSecondary);
            _list = new VBoxContainer
            {
                SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
                MouseFilter = Control.MouseFilterEnum.Pass,
            };
            _bodyColumn.AddChild(_status);
            _bodyColumn.AddChild(_list);
            _bodyGutter.AddChild(_bodyColumn);
            _page.Body.AddChild(_bodyGutter);
            _refreshButton = new Button { TooltipText = Loc.T("Refresh") };
            // Refresh always reloads from scratch for the active tab: catalog, mods, or the user's
            // own rockets.
            _refreshButton.Pressed += () => RunBottomAction(() =>
            {
                if (_tab == Tab.Browse) LoadCatalog(true);
                else if (_tab == Tab.Mods) LoadMods(true);
                else LoadMine();
            });
            _toolbarColumn.AddChild(_tabBar);
            _toolbarColumn.AddChild(_filterBar);
            _toolbarGutter.AddChild(_toolbarColumn);
            _page.Toolbar.AddChild(_toolbarGutter);
        }

        private void WireStaticActions()
        {
            // Fires once typing has paused. It reads _tab at timeout time, so a tab switch during
            // the wait sends the load to the new tab.
            _searchDebounce.Timeout += () =>
            {
                if (_tab == Tab.Mods) LoadMods(true);
                else LoadCatalog(true);
            };
            // Attaches the back shortcut to the page's back button.
            BackShortcut.Attach(this, _page.BackButton);
        }

        private void ApplyStaticLayout()
        {
            MenuPage.ApplyHostMargins(_rootMargin);
            UiKit.ApplyIconButton(_refreshButton, 44f);
            _refreshButton.Text = LucideIcons.RefreshCw;
            _status.AutowrapMode = TextServer.AutowrapMode.WordSmart;
            _list.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(10f)));
            _filterBar.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(8f)));
            _tabBar.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(8f)));
            int rowGap = Mathf.RoundToInt(AppTheme.S(8f));
            _toolbarColumn.AddThemeConstantOverride("separation", rowGap);
            _bodyColumn.AddThemeConstantOverride("separation", rowGap);
            // Side gutters are 8 scaled units only on a full-bleed portrait page, otherwise 0. The
            // page content gutter is set to the same value so the two stay aligned.
            int horizontal = MenuPage.FullBleed && AppTheme.IsPortrait
                ? Mathf.RoundToInt(AppTheme.S(8f)) : 0;
            foreach (var gutter in new[] { _toolbarGutter, _bodyGutter })
            {
                gutter.AddThemeConstantOverride("margin_left", horizontal);
                gutter.AddThemeConstantOverride("margin_right", horizontal);
                gutter.AddThemeConstantOverride("margin_top", 0);
                gutter.AddThemeConstantOverride("margin_bottom", 0);
            }
            // Set after the loop so the body's 4-unit top margin overrides the zero written above.
            _bodyGutter.AddThemeConstantOverride("margin_top", Mathf.RoundToInt(AppTheme.S(4f)));
            _page.ContentGutter = horizontal;
        }

        /// <summary>
        /// Plays the UI click sound before running the action, so every routed button gives the
        /// same feedback.
        /// </summary>
        private static void RunBottomAction(Action action)
        {
            UiAudio.Instance?.PlayClick();
            action();
        }

        private static float ToolbarControlHeight => AppTheme.TouchMin(new Vector2(0f, 44f)).Y;
        private static bool SingleRowToolbar => CompactLayout && !AppTheme.IsPortrait;

        private void BuildToolbar()
        {
            // Clears the old tabs and filters. The refresh button is only detached, not freed,
            // because the same instance is added back below.
            foreach (Node child in _tabBar.GetChildren())
            {
                _tabBar.RemoveChild(child);
                if (!ReferenceEquals(child, _refreshButton)) child.QueueFree();
            }
            foreach (Node child in _filterBar.GetChildren())
            {
                _filterBar.RemoveChild(child);
                child.QueueFree();
            }
            string[] labels = { Loc.T(TabLabels[0]), Loc.T(TabLabels[1]), Loc.T(TabLabels[2]) };
            var tabs = UiKit.TabRow(labels, (int)_tab, i => SwitchTab((Tab)i));
            // The Mine tab has no sort, search or filters, so the filter bar is hidden there.
            bool useFilters = _tab != Tab.Mine;
            // On a compact landscape screen the tabs, search, filter-sheet button and refresh all
            // share one row, and the second bar is hidden.
            if (SingleRowToolbar && useFilters)
            {
                // Shrink plus a measured minimum width keeps the tab strip from being squeezed by
                // the expanding search field on the same row.
                tabs.SizeFlagsHorizontal = Control.SizeFlags.ShrinkBegin;
                tabs.CustomMinimumSize = new Vector2(TabStripWidth(labels), 0f);
                _tabBar.AddChild(tabs);
                AddCompactFilterControls(_tabBar);
                _tabBar.AddChild(_refreshButton);
                _filterBar.Visible = false;
                return;
            }

            tabs.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
            _tabBar.AddChild(tabs);
            _tabBar.AddChild(_refreshButton);
            _filterBar.Visible = useFilters;
            if (!useFilters) return;

            var controls = new HBoxContainer();
            controls.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(8f)));
            _filterBar.AddChild(controls);
            // A compact portrait layout gets only search plus one button that opens the filter
            // sheet, instead of the inline sort and filter controls.
            if (CompactLayout)
            {
                AddCompactFilterControls(controls);
                return;
            }
            controls.AddChild(SortChoice());
            if (_tab == Tab.Mods)
            {
                controls.AddChild(ModCategoryButton());
                controls.AddChild(ModContentsButton());
            }
            else
            {
                controls.AddChild(TypeFilterButton());
                controls.AddChild(AutomationFilterButton());
            }
            var search = SearchField();
            search.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
            controls.AddChild(search);
        }

        private static float TabStripWidth(string[] labels)
        {
            int fontSize = AppTheme.FontSize(12);
            // Width is the sum of each label's text width plus 12 units of padding per side, plus
            // 4 units between tabs and 2 extra. At scale 1, labels 40, 30 and 50 wide give 4*2+2 +
            // (64+54+74) = 202.
            float width = AppTheme.S(4f) * (labels.Length - 1) + AppTheme.S(2f);
            foreach (var label in labels)
                width += AppTheme.HeadingFont.GetStringSize(
                    label, HorizontalAlignment.Left, fontSize: fontSize).X + AppTheme.S(12f) * 2f;
            return Mathf.Ceil(width);
        }

        private void AddCompactFilterControls(HBoxContainer row)
        {
            var search = SearchField();
            search.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
            row.AddChild(search);
            var filters = UiKit.IconButton(LucideIcons.SlidersHorizontal, OpenFilterSheet, 44f);
            filters.TooltipText = Loc.T("Sort and filter");
            row.AddChild(filters);
        }

        private void SwitchTab(Tab tab)
        {
            // Selecting the active tab does nothing, so no toolbar rebuild or reload happens.
            if (_tab == tab) return;
            _tab = tab;
            BuildToolbar();
            if (tab == Tab.Browse)
            {
                // Cached items are shown again without a fetch. Only an empty cache triggers a
                // fresh load.
                if (_browseItems.Count > 0) ShowBrowse();
                else LoadCatalog(true);
            }
            else if (tab == Tab.Mods)
            {
                if (_modItems.Count > 0) ShowMods();
                else LoadMods(true);
            }
            else if (_mineItems != null) ShowMine();
            else LoadMine();
        }

        private Control SortChoice()
        {
            var labels = new string[SortModes.Length];
            int selected = 0;
            float textWidth = 0f;
            int fontSize = AppTheme.FontSize(CompactLayout ? 12 : 13);
            for (int i = 0; i < SortModes.Length; i++)
            {
                labels[i] = Loc.T(SortModes[i].Item1);
                // Preselects the entry that matches the active tab's sort, using _modSort on Mods
                // and _sort otherwise.
                if (SortModes[i].Item2 == (_tab == Tab.Mods ? _modSort : _sort)) selected = i;
                textWidth = Mathf.Max(textWidth, AppTheme.SansMediumFont.GetStringSize(
                    labels[i], HorizontalAlignment.Left, fontSize: fontSize).X);
            }
            var choice = UiMergedButtonRow.Choice(labels, selected, index =>
            {
                if (_tab == Tab.Mods)
                {
                    _modSort = SortModes[index].Item2;
                    LoadMods(true);
                    return;
                }
                _sort = SortModes[index].Item2; LoadCatalog(true);
            });
            choice.SizeFlagsHorizontal = Control.SizeFlags.ShrinkBegin;
            // Every segment gets the widest label's width plus 24 units of padding. With three
            // modes and a widest label of 60, the row is at least (60+24)*3 = 252 units at scale
            // 1.
            choice.CustomMinimumSize = new Vector2(
                Mathf.Ceil((textWidth + AppTheme.S(12f) * 2f) * labels.Length),
                ToolbarControlHeight);
            return choice;
        }

        private void OpenFilterSheet()
        {
            UiAudio.Instance?.PlayClick();
            // Opens the filter sheet. Its sort, category and filter controls are the same builders
            // the toolbar uses, so choices made here update the same fields.
            var sheet = UiModal.Open(this, Loc.T("SORT AND FILTER"), 380f, true);
            sheet.CloseOnBackdropTap = true;
            sheet.Content.AddChild(UiKit.SectionLabel(Loc.T("SORT")));
            var sort = SortChoice();
            sort.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
            sheet.Content.AddChild(sort);
            if (_tab == Tab.Mods)
            {
                sheet.Content.AddChild(UiKit.SectionLabel(Loc.T("CATEGORY")));
                var category = ModCategoryButton();
                category.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
                sheet.Content.AddChild(category);
                sheet.Content.AddChild(UiKit.SectionLabel(Loc.T("CONTAINS")));
                var contains = ModContentsButton();
                contains.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
                sheet.Content.AddChild(contains);
                sheet.AddAction(Loc.T("DONE"), () => sheet.Close(), primary: true);
                return;
            }
            sheet.Content.AddChild(UiKit.SectionLabel(Loc.T("TYPE")));
            var type = TypeFilterButton();
            type.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
            sheet.Content.AddChild(type);
            sheet.Content.AddChild(UiKit.SectionLabel(Loc.T("AUTOMATION")));
            var automation = AutomationFilterButton();
            automation.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
            sheet.Content.AddChild(automation);
            sheet.AddAction(Loc.T("DONE"), () => sheet.Close(), primary: true);
        }

        private Button TypeFilterButton()
        {
            // Starts from the first entry and keeps the last filter whose tag equals _typeTag. A
            // null tag lands on "All types".
            var selected = TypeFilters[0];
            foreach (var filter in TypeFilters)
                if (filter.Item2 == _typeTag) selected = filter;
            var button = FilterDropdown(LucideIcons.Tag,
                CompactLayout && selected.Item2 == null ? Loc.T("ALL TYPES") :
                Loc.T(selected.Item1).ToUpperInvariant(), selected.Item2 != null,
                Loc.T("Filter by rocket type"), 150f, OpenTypeMenu);
            _typeButton = button;
            return button;
        }

        private Button AutomationFilterButton()
        {
            var selected = AutomationFilters[0];
            foreach (var filter in AutomationFilters)
                if (filter.Item2 == _automation) selected = filter;
            // Compact layouts map the tags "programmed" and "manual" to short labels, and anything
            // else to "AUTO: ALL".
            string text = CompactLayout ? selected.Item2 switch
            {
                "programmed" => Loc.T("AUTOMATED"),
                "manual" => Loc.T("MANUAL"),
                _ => Loc.T("AUTO: ALL"),
            } : Loc.T(selected.Item1).ToUpperInvariant();
            var button = FilterDropdown(LucideIcons.Zap, text,
                selected.Item2 != "all",
                Loc.T("Filter by bundled flight automation"), 180f, OpenAutomationMenu);
            _automationButton = button;
            return button;
        }

        private static Button FilterDropdown(string icon, string text, bool active,
            string tooltip, float desktopWidth, Action<Button> open)
        {
            bool compact = CompactLayout;
            var button = new Button
            {
                FocusMode = FocusModeEnum.None,
                CustomMinimumSize = new Vector2(compact ? 0f : AppTheme.S(desktopWidth), ToolbarControlHeight),
                SizeFlagsHorizontal = compact ? Control.SizeFlags.ExpandFill : Control.SizeFlags.ShrinkBegin,
                TooltipText = tooltip,
            };
            UiKit.ApplyButton(button, fontSize: compact ? 12 : 14);
            button.ClipText = true;
            // The inner margin and row ignore the mouse, so clicks fall through to the button
            // underneath.
            var content = new MarginContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
            content.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
            content.AddThemeConstantOverride("margin_left", Mathf.RoundToInt(AppTheme.S(10f)));
            content.AddThemeConstantOverride("margin_right", Mathf.RoundToInt(AppTheme.S(10f)));
            var row = new HBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
            row.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(6f)));
            var iconLabel = UiKit.IconLabel(icon, 14, active ? AppTheme.Accent : AppTheme.TextSecondary);
            iconLabel.VerticalAlignment = VerticalAlignment.Center;
            row.AddChild(iconLabel);
            var value = UiKit.SansLabel(text, 12, AppTheme.TextPrimary);
            value.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
            value.VerticalAlignment = VerticalAlignment.Center;
            value.ClipText = true;
            value.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
            row.AddChild(value);
            var chevron = UiKit.IconLabel(LucideIcons.ChevronDown, 14, AppTheme.TextSecondary);
            chevron.VerticalAlignment = VerticalAlignment.Center;
            row.AddChild(chevron);
            content.AddChild(row);
            button.AddChild(content);
            // Passes the button itself to the opener, which places the menu just below it.
            button.Pressed += () => open(button);
            return button;
        }

        public void DevOpenTypeMenu()
        {
            if (_typeButton != null) OpenTypeMenu(_typeButton);
        }

        public void DevOpenAutomationMenu()
        {
            if (_automationButton != null) OpenAutomationMenu(_automationButton);
        }

        public void DevOpenReportMenu()
        {
            // Does nothing until a rocket card has set both the first rocket and its report
            // button.
            if (_firstRocket != null && _firstReportButton != null)
                OpenReportMenu(_firstRocket, _firstReportButton);
        }

        private void OpenTypeMenu(Button button)
        {
            var menu = new OverlayActionMenu(
                Loc.T("ROCKET TYPE"), CompactLayout ? 250f : 240f);
            foreach (var filter in TypeFilters)
            {
                var choice = filter;
                menu.AddItem(Loc.T(choice.Item1), () =>
                {
                    // Choosing the current type is a no-op. Otherwise the toolbar is rebuilt so
                    // the dropdown shows the new label, and the catalog reloads from page one.
                    if (_typeTag == choice.Item2) return;
                    _typeTag = choice.Item2;
                    BuildToolbar();
                    LoadCatalog(true);
                });
            }
            menu.PopupAt(this, button.GlobalPosition + new Vector2(0f, button.Size.Y));
        }

        private void OpenAutomationMenu(Button button)
        {
            var menu = new OverlayActionMenu(
                Loc.T("FLIGHT AUTOMATION"), CompactLayout ? 280f : 260f);
            foreach (var filter in AutomationFilters)
            {
                var choice = filter;
                menu.AddItem(Loc.T(choice.Item1), () =>
                {
                    // Same pattern as the type menu: a reselection is ignored, and a change
                    // rebuilds the toolbar and resets the catalog.
                    if (_automation == choice.Item2) return;
                    _automation = choice.Item2;
                    BuildToolbar();
                    LoadCatalog(true);
                });
            }
            menu.PopupAt(this, button.GlobalPosition + new Vector2(0f, button.Size.Y));
        }

        private Control SearchField()
        {
            // Captured when the field is built. Since the toolbar is rebuilt on every tab switch,
            // each field always writes to the query of the tab it was created for.
            var mods = _tab == Tab.Mods;
            var search = new LineEdit
            {
                Text = mods ? _modSearch : _searchQuery,
                PlaceholderText = mods ? Loc.T("Search mods") : Loc.T("Search rockets"),
                MaxLength = 64,
                SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            };
            UiKit.ApplySearchField(search,
                new Vector2(CompactLayout ? 0f : 160f, 44f), fontSize: 14);
            search.TextChanged += value =>
            {
                // Trimmed text equal to the stored query, such as an added trailing space, neither
                // changes state nor restarts the debounce.
                var query = value.Trim();
                if ((mods ? _modSearch : _searchQuery) == query) return;
                if (mods) _modSearch = query;
                else _searchQuery = query;
                // Starting the timer again restarts its countdown, so a load happens only after
                // typing pauses.
                _searchDebounce.Start();
            };
            search.TextSubmitted += value =>
            {
                if (mods) _modSearch = value.Trim();
                else _searchQuery = value.Trim();
                // Enter stops the pending debounce and loads at once, so the same query is not
                // fetched twice.
                _searchDebounce.Stop();
                if (mods) LoadMods(true); else LoadCatalog(true);
            };
            return search;
        }

        private async void LoadCatalog(bool reset = false)
        {
            // Captures this request's generation before any await. Later calls raise _loadGen and
            // make this one stale.
            int generation = ++_loadGen;
            if (reset)
            {
                // A reset empties the cached rockets, the cursor and the visible cards before
                // fetching.
                _browseItems.Clear();
                _nextCursor = null;
                ClearList();
            }
            _status.Text = Loc.T("Loading rockets…");
            try
            {
                // A mod filter, when one is set, passes its Id so the catalog is limited to
                // rockets tied to that mod.
                var page = await _client.CatalogPageAsync(_sort, _typeTag, _searchQuery,
                    reset ? null : _nextCursor, _automation, _cancel.Token,
                    _rocketModFilter?.Id);
                // After the await the scene may have been freed, or a newer load may have started.
                // Either way this result is dropped.
                if (!IsInstanceValid(this) || generation != _loadGen) return;
                foreach (var rocket in page.Items)
                {
                    // Merges by Id, replacing an existing entry instead of adding it again, so
                    // overlapping pages never create duplicate cards.
                    int existing = _browseItems.FindIndex(item => item.Id == rocket.Id);
                    if (existing < 0) _browseItems.Add(rocket);
                    else _browseItems[existing] = rocket;
                }
                _nextCursor = page.NextCursor;
                ShowBrowse();
            }
            catch (Exception failure)
            {
                // Failures are also ignored when stale, including the cancellation thrown after
                // _ExitTree. Only the current request reports an error.
                if (!IsInstanceValid(this) || generation != _loadGen) return;
                _status.Text = Loc.F("Community Hangar unavailable: {0}", Loc.T(failure.Message));
                // The notice's retry button starts a full reset load.
                ShowNotice(LucideIcons.Globe, Loc.T("Could not reach the Hangar"),
                    Loc.T("Check your connection and try again."), Loc.T("RETRY"),
                    () => LoadCatalog(true));
            }
        }
    }
}
