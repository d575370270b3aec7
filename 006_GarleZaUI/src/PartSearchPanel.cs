using System;
using System.Collections.Generic;
using Godot;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Engine.Audio;

namespace GarleZa.UI;

/// <summary>
/// The part search dialog.
///
/// A small dialog whose result list grows with content and empties to a
/// bare search field. The count lives on the key strip as a dim mono label.
/// A sheet on a landscape phone holds two columns; narrow viewports stack
/// the metric text below the name. Escape, a touch outside, and the close
/// key all close it.
/// </summary>
internal sealed partial class PartSearchPanel : VBoxContainer
{
    /// <summary>Header keys for the caption blocks, kept negative so they never
    /// collide with the index of a browse section.</summary>
    private const int LeadCaptionKey = -2;
    private const int LeadEmptyKey = -3;
    private const int CatalogCaptionKey = -4;
    private const int CatalogAfterLeadKey = -5;
    private const float DialogWidth = 580f;
    private const float SheetWidth = 1160f;

    private const float FieldHeight = 44f;
    private const float RowHeight = 42f;
    private const float ActionKeyHeight = 32f;
    private const float StackedRowHeight = 54f;
    private const float StackedBelowWidth = 480f;

    /// <summary>Share of the viewport's height kept clear above the card on a
    /// desktop.</summary>
    private const float DesktopTopFraction = 0.11f;

    /// <summary>The list share handed to the modal on a desktop.</summary>
    private const float LandscapeListFraction = 0.58f;
    /// <summary>
    /// A search asks for at most this many catalog results. Reaching the cap adds "+" to the count.
    /// </summary>
    private const int ResultLimit = 60;
    /// <summary>
    /// A page key moves this many rows and clamps at the ends instead of wrapping.
    /// </summary>
    private const int PageStep = 7;

    private static readonly StringName CancelAction = "ui_cancel";

    private readonly PartSearchPanel.Options _options;
    private readonly UiModal _modal;
    private readonly LineEdit _search = new();
    private readonly List<PartSearch.Entry> _browseEntries = new();
    private IReadOnlyList<PartSearch.Entry> _entries = System.Array.Empty<PartSearch.Entry>();
    private readonly PartSearch.Entry[] _leadEntries;
    private readonly List<int> _leadShown = new();
    private readonly List<PartSearchList.Block> _blocks = new();
    private Button _closeKey = null!;
    private DragScroll _scroll = null!;
    private VBoxContainer _body = null!;
    private PartSearchList _list = null!;
    private Control _hints = null!;
    private Control? _empty;
    private Label _count = null!;
    private string _query = "";
    /// <summary>
    /// -1 means no row is selected.
    /// </summary>
    private int _selected = -1;
    private int _columns = 1;
    private int _catalogCount;
    private bool _stacked;
    private bool _picked;
    private bool _scrollingByCode;
    private bool _sawFreshKey;
    (float Size, float Limit, bool Searching) _fitKey = (-1f, -1f, false);
    private (bool Portrait, bool Compact, bool Mobile, float Scale, bool Stacked)_layoutKey;
    private int _topClearance = -1;

    // ---- the dialog --------------------------------------------------

    /// <summary>
    /// Raises the search panel in a modal and returns that modal, from which
    /// the caller can read <see cref="UiModal.IsClosing"/>.
    /// </summary>
    public static UiModal Open(Node host, PartSearchPanel.Options options)
    {
        Node modalHost = host;
        string title = "";
        float width = WidthNow;
        bool decorative = false;
        float? desktopListFraction = AppTheme.IsDesktop
            ? LandscapeListFraction
            : null;
        UiModal modal = UiModal.Open(
            modalHost,
            title,
            width,
            decorative,
            portraitContentHeightFraction: desktopListFraction,
            placement: UiModal.Placement.TopCenter);
        // The panel scrolls its own list, so the modal's content scroll is turned off.
        modal.CloseOnBackdropTap = true;
        modal.DisableContentScroll();
        modal.UseCompactHeaderSpacing();
        modal.Content.AddChild(new PartSearchPanel(modal, options));
        return modal;
    }

    /// <summary>A landscape phone shows the panel as a wide sheet.</summary>
    private static bool Sheet => AppTheme.IsMobile && !AppTheme.IsPortrait;

    private static float WidthNow => Sheet ? SheetWidth : DialogWidth;

    /// <summary>An empty query browses; any text searches.</summary>
    private bool Searching => _query.Length > 0;

    private PartSearchPanel(UiModal modal, PartSearchPanel.Options options)
    {
        _modal = modal;
        _options = options;
        // A blank query is stored as "", so Searching stays false.
        _query = PartSearch.IsBlank(options.Query) ? "" : options.Query.Trim();
        SizeFlagsHorizontal = SizeFlags.ExpandFill;

        // Keeps working while the game is paused.
        ProcessMode = ProcessModeEnum.Always;
        AddToGroup("responsive_ui");

        foreach (PartSearch.Section section in options.Index.Browse)
        {
            // Flattened in section order, so the rows line up with the per-section counts that
            // AddBrowseBlocks passes to the list in the same order.
            _browseEntries.AddRange(section.Entries);
        }

        // A null Lead and an empty one differ. Null leaves the lead block out entirely, while an
        // empty list still shows the lead caption and its empty text when browsing.
        IReadOnlyList<PartSearchPanel.LeadRow> lead = options.Lead ?? System.Array.Empty<PartSearchPanel.LeadRow>();
        _leadEntries = new PartSearch.Entry[lead.Count];
        for (int k = 0; k < lead.Count; k++)
        {
            // These instances are the ones placed in _entries, and Pick finds lead rows by looking
            // them up in this array.
            _leadEntries[k] = PartSearch.ForPart(
                lead[k].Def,
                PartPalette.HomeTab(lead[k].Def),
                options.TabLabel);
        }

        BuildHeader();
        BuildChrome();
    }

    public override void _Ready()
    {
        if (_options.Lead is not null || _options.CatalogTitle.Length > 0)
        {
            ApplyQuery();
        }

        if (!_options.FocusSearch)
        {
            return;
        }

        Callable.From(() =>
        {
            // The deferred call can land after the modal has closed and freed the field.
            if (!GodotObject.IsInstanceValid(_search) || !_search.IsInsideTree())
            {
                return;
            }

            _search.GrabFocus();
            // Places the caret after any query passed in.
            _search.CaretColumn = _search.Text.Length;
        }).CallDeferred();
    }

    // ---- chrome ------------------------------------------------------

    private static bool Desktop => AppTheme.IsDesktop;

    private void BuildHeader()
    {
        HBoxContainer row = new()
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
        };
        row.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(8f)));

        _search.Text = _options.Query;
        _search.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        _search.ContextMenuEnabled = false;
        _search.CaretBlink = true;
        _search.TextChanged += (text) => SetQuery(text);
        // Enter can reach PickSelected both here and in OnSearchInput. Close lets only the first
        // through.
        _search.TextSubmitted += (_) => PickSelected();
        _search.GuiInput += OnSearchInput;
        row.AddChild(_search);

        _closeKey = UiKit.DialogButton("", () =>
        {
            UiAudio.Instance?.PlayClack();
            _modal.Close();
        }, destructive: false);
        // The close key cannot take focus, so clicking it leaves focus on the search field.
        _closeKey.FocusMode = FocusModeEnum.None;
        row.AddChild(_closeKey);

        _modal.UseHeaderField(row);
        StyleHeader();
    }

    private void StyleHeader()
    {
        // The shorter placeholder is used below the same width that stacks rows.
        _search.PlaceholderText = AppTheme.ViewportSize.X < AppTheme.S(StackedBelowWidth)
            ? Loc.T("Search parts")
            : Loc.T("Search parts, e.g. tank 3.6");
        UiKit.ApplySearchField(_search, new Vector2(0f, FieldHeight), 14);

        _closeKey.Text = Desktop ? "ESC" : Loc.T("CLOSE");
        _closeKey.TooltipText = Desktop ? Loc.T("Close (Esc)") : Loc.T("Close");
        // The close key matches the field's height.
        _closeKey.CustomMinimumSize = new Vector2(0f, _search.CustomMinimumSize.Y);
        _closeKey.SizeFlagsVertical = SizeFlags.ShrinkCenter;
    }

    private void BuildChrome()
    {
        // Children are detached before being freed, so the nodes being thrown away no longer count
        // toward this container's size or children.
        foreach (Node child in GetChildren())
        {
            RemoveChild(child);
            child.QueueFree();
        }

        // Hints and count are cleared first, because off a desktop they are not rebuilt and
        // ApplyQuery tests them for null. The fit key reset forces the new scroll to be sized
        // again.
        _hints = null!;
        _empty = null;
        _count = null!;
        _fitKey = (-1f, -1f, false);

        // && binds tighter than ||: a narrow viewport always stacks, while StackRows stacks
        // everywhere but on the sheet.
        _stacked = AppTheme.ViewportSize.X < AppTheme.S(StackedBelowWidth) || _options.StackRows && !Sheet;
        // Two columns only on a landscape-phone sheet, and not when SingleColumn is set.
        _columns = Sheet && !_options.SingleColumn ? 2 : 1;
        // Stored so RefreshResponsiveLayout can tell whether anything it depends on has changed.
        _layoutKey = LayoutKey();
        _modal.SetWidth(WidthNow);
        _modal.UseTightCardEdges(Sheet);
        AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(8f)));

        _scroll = new DragScroll
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
            MouseDragScroll = !Desktop,
        };
        AddChild(_scroll);

        _body = new VBoxContainer
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
        };
        _body.AddThemeConstantOverride("separation", 0);
        _scroll.AddChild(_body);
        ScrollEdgeFade.Attach(_scroll, _body, 28f);

        _scroll.GetVScrollBar().ValueChanged += (_) => OnListScrolled();

        _list = new PartSearchList(
            columns: _columns,
            rowHeight: AppTheme.TouchMin(new Vector2(0f, RowHeightNow)).Y,
            rowGap: RowGap,
            columnGap: RowGap,
            newRow: NewRow,
            bind: BindRow,
            newHeader: NewHeader);
        _body.AddChild(_list);

        if (Desktop)
        {
            _hints = BuildKeyHints();
            AddChild(_hints);
        }

        // This first runs from the constructor, before the panel is in the tree. _Ready runs it
        // again when a lead list or a catalog title is set.
        ApplyQuery();
    }

    /// <summary>The small gap between result rows.</summary>
    private static int RowGap => Mathf.RoundToInt(AppTheme.S(2f));

    private Control BuildKeyHints()
    {
        VBoxContainer group = new()
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
        };
        group.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(8f)));
        group.AddChild(UiKit.DimRule());

        HBoxContainer strip = new()
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
        };
        strip.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(4f)));
        group.AddChild(strip);

        strip.AddChild(KeyCap(LucideIcons.ArrowUp, icon: true));
        strip.AddChild(KeyCap(LucideIcons.ArrowDown, icon: true));
        strip.AddChild(HintText(Loc.T("Move")));
        strip.AddChild(HintGap());
        strip.AddChild(KeyCap("ENTER"));
        strip.AddChild(HintText(_options.EnterHint));
        strip.AddChild(new Control
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            MouseFilter = MouseFilterEnum.Ignore,
        });

        _count = UiKit.MonoLabel("", 11, AppTheme.TextDim);
        UiThemeBinding.AddUiColorOverride(_count, "font_color", AppTheme.TextDim);
        _count.VerticalAlignment = VerticalAlignment.Center;
        strip.AddChild(_count);

        return group;
    }

    private static Control HintGap() => new()
    {
        CustomMinimumSize = AppTheme.Size(8f, 0f),
        MouseFilter = MouseFilterEnum.Ignore,
    };

    private static Label HintText(string text)
    {
        Label label = UiKit.SansLabel(text, 11, AppTheme.TextSecondary);
        UiThemeBinding.AddUiColorOverride(label, "font_color", AppTheme.TextSecondary);
        label.VerticalAlignment = VerticalAlignment.Center;
        return label;
    }

    private static Control KeyCap(string text, bool icon = false)
    {
        PanelContainer cap = new()
        {
            MouseFilter = MouseFilterEnum.Ignore,
            SizeFlagsVertical = SizeFlags.ShrinkCenter,
        };
        UiThemeBinding.AddUiStyleboxOverride(cap, "panel", AppTheme.Box(
            AppTheme.SurfaceRaised,
            AppTheme.EdgeColor(0.16f, 0.22f),
            2,
            1,
            5f,
            1f));

        Label glyph = icon ? UiKit.IconLabel(text, 11, AppTheme.TextSecondary)
            : UiKit.MonoLabel(text, 11, AppTheme.TextSecondary);
        UiThemeBinding.AddUiColorOverride(glyph, "font_color", AppTheme.TextSecondary);
        glyph.HorizontalAlignment = HorizontalAlignment.Center;
        glyph.VerticalAlignment = VerticalAlignment.Center;
        cap.AddChild(glyph);
        return cap;
    }

    private static (bool Portrait, bool Compact, bool Mobile, float Scale, bool Stacked) LayoutKey()
        => (
            AppTheme.IsPortrait,
            AppTheme.IsCompact,
            AppTheme.IsMobile,
            AppTheme.UiScale,
            AppTheme.ViewportSize.X < AppTheme.S(StackedBelowWidth));

    /// <summary>Rebuilds the panel's chrome after an orientation, compact or
    /// scale change. The query lives on this object, so reapplying it brings
    /// the same results back.</summary>
    public void RefreshResponsiveLayout()
    {
        (bool Portrait, bool Compact, bool Mobile, float Scale, bool Stacked) before = _layoutKey;
        (bool Portrait, bool Compact, bool Mobile, float Scale, bool Stacked) after = LayoutKey();
        if (before.Portrait == after.Portrait
            && before.Compact == after.Compact
            && before.Mobile == after.Mobile
            && before.Scale == after.Scale
            && before.Stacked == after.Stacked)
        {
            return;
        }

        // The header lives in the modal, not in this container, so BuildChrome does not restyle
        // it.
        StyleHeader();
        BuildChrome();
    }

    // ---- rows --------------------------------------------------------

    private float RowHeightNow => _stacked ? StackedRowHeight : RowHeight;

    private PartSearchRow NewRow()
    {
        // Rows leave room for a note when either Describe or a lead list can supply one.
        PartSearchRow row = new(_stacked, RowHeightNow, _options.Describe is not null || _options.Lead is not null);
        PartSearch.Entry? pressed = null;

        // Pick on touch-up over the same row, not on the press: a row that
        // was rebound while the list scrolled under the finger must not pick.
        row.ButtonDown += () => pressed = row.Entry;
        row.Pressed += () =>
        {
            PartSearch.Entry? entry = row.Entry;
            if (entry is not null && ReferenceEquals(entry, pressed))
            {
                Pick(entry);
            }
        };
        return row;
    }

    /// <summary>A part of a family with several sizes that is not the one in the palette.</summary>
    private static bool IsOtherSize(PartSearch.Entry entry) => entry.FamilySize > 1 && !entry.InPalette;

    /// <summary>What the metric column says to the right of a name.</summary>
    private string MetaText(PartSearch.Entry entry, bool browsing)
    {
        // A family with several sizes shows its count only on the palette's own size. For example,
        // FamilySize 3 in the palette reads "3 SIZES", and another size reads blank with an "OTHER
        // SIZE" note.
        string size = IsOtherSize(entry) ? ""
            : entry.FamilySize > 1 ? Loc.F<int>("{0} SIZES", entry.FamilySize)
                : "";
        if (browsing)
        {
            return size;
        }

        string tab = _options.TabLabel(entry.Tab);
        // Search results also name the tab, as "tab · 3 SIZES".
        return size.Length > 0 ? tab + " · " + size : tab;
    }

    private void BindRow(PartSearchRow row, int index)
    {
        PartSearch.Entry entry = _entries[index];
        // Lead rows always come first in _entries, so a row index below _leadShown.Count maps
        // through _leadShown to its lead row. Lead rows ignore Describe and are never shown
        // locked.
        if (index < _leadShown.Count)
        {
            // _leadShown is only filled when Lead is set, so Lead is non-null here.
            PartSearchPanel.LeadRow lead = _options.Lead![_leadShown[index]];
            row.Bind(entry, lead.Meta, locked: false, note: lead.Note);
        }
        else if (_options.Describe is { } describe)
        {
            (string meta, string note) = describe(entry.Def);
            row.Bind(entry, meta, _options.IsLocked(entry.Def), note);
        }
        else
        {
            row.Bind(
                entry,
                MetaText(entry, browsing: !Searching),
                _options.IsLocked(entry.Def),
                note: IsOtherSize(entry) ? Loc.T("OTHER SIZE") : "");
        }
    }

    /// <summary>Header keys are either a caption sentinel or the index of a
    /// browse section.</summary>
    private Control NewHeader(int key) => key switch
    {
        LeadCaptionKey => Caption(_options.LeadTitle, rule: false, lead: true, emptyText: null),
        LeadEmptyKey => Caption(_options.LeadTitle, rule: false, lead: true, emptyText: _options.LeadEmptyText),
        CatalogCaptionKey => Caption(_options.CatalogTitle, rule: false, lead: false, emptyText: null),
        CatalogAfterLeadKey => Caption(_options.CatalogTitle, rule: true, lead: false, emptyText: null),
        _ => SectionHeader(_options.Index.Browse[key].Tab, key == 0),
    };

    /// <summary>
    /// A caption for blocks that carry no tab: the lead block and the
    /// catalog. Unlike <see cref="SectionHeader"/> it has no icon; it may
    /// have a dim rule above, an action key beside the title, and a short
    /// dim line when its block is empty.
    /// </summary>
    private Control Caption(string title, bool rule, bool lead, string? emptyText)
    {
        MarginContainer headerMargin = new()
        {
            MouseFilter = MouseFilterEnum.Ignore,
        };
        headerMargin.AddThemeConstantOverride("margin_left", 0);
        headerMargin.AddThemeConstantOverride("margin_right", 0);
        // A caption with a rule needs the larger gap above it.
        headerMargin.AddThemeConstantOverride("margin_top", Mathf.RoundToInt(AppTheme.S(rule ? 12f : 4f)));
        headerMargin.AddThemeConstantOverride("margin_bottom", Mathf.RoundToInt(AppTheme.S(4f)));

        VBoxContainer block = new()
        {
            MouseFilter = MouseFilterEnum.Ignore,
        };
        block.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(8f)));
        headerMargin.AddChild(block);

        if (rule)
        {
            ColorRect line = UiKit.DimRule();
            line.MouseFilter = MouseFilterEnum.Ignore;
            block.AddChild(line);
        }

        MarginContainer padded = new()
        {
            MouseFilter = MouseFilterEnum.Ignore,
        };
        padded.AddThemeConstantOverride("margin_left", Mathf.RoundToInt(AppTheme.S(8f)));
        padded.AddThemeConstantOverride("margin_right", 0);
        padded.AddThemeConstantOverride("margin_top", 0);
        padded.AddThemeConstantOverride("margin_bottom", 0);
        block.AddChild(padded);

        VBoxContainer caption = new()
        {
            MouseFilter = MouseFilterEnum.Ignore,
        };
        caption.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(4f)));
        padded.AddChild(caption);

        HBoxContainer captionRow = new()
        {
            MouseFilter = MouseFilterEnum.Ignore,
        };
        captionRow.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(8f)));
        caption.AddChild(captionRow);

        Label text = UiKit.SectionLabel(title);
        text.VerticalAlignment = VerticalAlignment.Center;
        text.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        text.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
        captionRow.AddChild(text);

        // The action key appears only on the lead caption, and only when both its label and
        // callback are set.
        bool actions = lead && !string.IsNullOrEmpty(_options.LeadActionLabel) && _options.OnLeadAction is not null;
        // A caption with neither title nor action takes no row, so only its empty line shows.
        captionRow.Visible = title.Length > 0 || actions;
        if (actions)
        {
            Button action = UiKit.OutlinedButton(_options.LeadActionLabel!, LeadAction);
            // Keeps the button's width and raises only its height to the touch minimum.
            action.CustomMinimumSize = action.CustomMinimumSize with
            {
                Y = AppTheme.TouchMin(new Vector2(0f, ActionKeyHeight)).Y,
            };
            action.SizeFlagsVertical = SizeFlags.ShrinkCenter;
            captionRow.AddChild(action);
        }

        if (!string.IsNullOrEmpty(emptyText))
        {
            Label empty = UiKit.SansLabel(emptyText, 12, AppTheme.TextDim);
            UiThemeBinding.AddUiColorOverride(empty, "font_color", AppTheme.TextDim);
            empty.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
            empty.SizeFlagsHorizontal = SizeFlags.ExpandFill;
            caption.AddChild(empty);
        }

        return headerMargin;
    }

    /// <summary>A browse section heading: the tab's glyph beside its label.</summary>
    private Control SectionHeader(PaletteTab tab, bool first)
    {
        MarginContainer headerMargin = new()
        {
            MouseFilter = MouseFilterEnum.Ignore,
        };
        headerMargin.AddThemeConstantOverride("margin_left", Mathf.RoundToInt(AppTheme.S(8f)));
        headerMargin.AddThemeConstantOverride("margin_right", 0);
        // Only the first section sits tight under what comes before it. AddBrowseBlocks derives
        // every other header's height from this 12 - 4 difference.
        headerMargin.AddThemeConstantOverride("margin_top", Mathf.RoundToInt(AppTheme.S(first ? 4f : 12f)));
        headerMargin.AddThemeConstantOverride("margin_bottom", Mathf.RoundToInt(AppTheme.S(4f)));

        HBoxContainer header = new()
        {
            MouseFilter = MouseFilterEnum.Ignore,
        };
        header.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(8f)));

        Label glyph = UiKit.IconLabel(_options.TabIcon(tab), 12, AppTheme.TextSecondary);
        UiThemeBinding.AddUiColorOverride(glyph, "font_color", AppTheme.TextSecondary);
        glyph.VerticalAlignment = VerticalAlignment.Center;
        header.AddChild(glyph);

        Label label = UiKit.SectionLabel(_options.TabLabel(tab));
        label.VerticalAlignment = VerticalAlignment.Center;
        header.AddChild(label);

        headerMargin.AddChild(header);
        return headerMargin;
    }

    // ---- behaviour ---------------------------------------------------

    private void SetQuery(string text)
    {
        string query = PartSearch.IsBlank(text) ? "" : text.Trim();
        // Comparing the trimmed text means added spaces do not reset the selection and scroll.
        if (query == _query)
        {
            return;
        }

        _query = query;
        ApplyQuery();
    }

    private void ApplyQuery()
    {
        bool searching = Searching;
        IReadOnlyList<PartSearch.Entry> results = searching
            ? PartSearch.Search(_options.Index, _query, ResultLimit)
            : _browseEntries;
        _catalogCount = results.Count;

        // The lead rows head the filtered catalog as one list. When a query
        // matches none of them the lead block is left out; browsing with no
        // lead rows still shows its caption.
        _blocks.Clear();
        _leadShown.Clear();
        if (_options.Lead is null)
        {
            _entries = results;
        }
        else
        {
            if (searching)
            {
                // MatchRows yields indices into _leadEntries, and _leadShown keeps them in that
                // order.
                _leadShown.AddRange(PartSearch.MatchRows(_leadEntries, _query));
            }
            else
            {
                for (int k = 0; k < _leadEntries.Length; k++)
                {
                    _leadShown.Add(k);
                }
            }

            List<PartSearch.Entry> combined = new(_leadShown.Count + results.Count);
            foreach (int k in _leadShown)
            {
                combined.Add(_leadEntries[k]);
            }

            for (int k = 0; k < results.Count; k++)
            {
                combined.Add(results[k]);
            }

            _entries = combined;
            if (_leadShown.Count > 0)
            {
                _blocks.Add(new PartSearchList.Block(_leadShown.Count, LeadCaptionKey, _list.HeaderHeight(LeadCaptionKey), false));
            }
            else if (!searching)
            {
                // Browsing with no lead rows still puts up a caption-only block carrying
                // LeadEmptyText.
                _blocks.Add(new PartSearchList.Block(0, LeadEmptyKey, _list.HeaderHeight(LeadEmptyKey), true));
            }
        }

        // A catalog that follows a lead block gets the caption with a rule above it.
        bool behindLead = _blocks.Count > 0;
        // int.MinValue marks a catalog block with no caption. That happens when there are no
        // results, or when there is no lead block before it and no catalog title. Its header then
        // takes no height.
        int catalogCaptionKey = results.Count == 0 ? int.MinValue
            : behindLead ? CatalogAfterLeadKey
            : _options.CatalogTitle.Length > 0 ? CatalogCaptionKey : int.MinValue;
        if (searching)
        {
            _blocks.Add(new PartSearchList.Block(
                results.Count,
                catalogCaptionKey,
                catalogCaptionKey == int.MinValue ? 0f : _list.HeaderHeight(catalogCaptionKey),
                false));
        }
        else
        {
            if (catalogCaptionKey != int.MinValue)
            {
                _blocks.Add(new PartSearchList.Block(0, catalogCaptionKey, _list.HeaderHeight(catalogCaptionKey), true));
            }

            AddBrowseBlocks();
        }

        _list.SetBlocks(_blocks);

        bool empty = _entries.Count == 0;
        // With a lead list, an empty browse shows the lead caption and its empty text, not the
        // no-results state.
        bool showEmpty = empty && (searching || _options.Lead is null);
        // The empty state is added or removed only when its visibility flips, not on every
        // keystroke.
        if (showEmpty != (_empty is not null))
        {
            if (_empty is not null)
            {
                _body.RemoveChild(_empty);
                _empty.QueueFree();
                _empty = null;
            }
            else
            {
                _empty = UiKit.EmptyState(
                    LucideIcons.Search,
                    Loc.T("No parts found"),
                    Loc.T("Try fewer letters, or a kind of part such as engine or tank."));
                _body.AddChild(_empty);
            }
        }

        if (_hints is not null && _hints.Visible == empty)
        {
            _hints.Visible = !empty;
        }
        if (_count is not null)
        {
            // Searching counts the lead matches too. The "+" shows when the catalog search reached
            // ResultLimit, so 3 lead matches and 60 catalog hits read "63+ RESULTS".
            int counted = searching ? _entries.Count : _catalogCount;
            string countText = !searching ? Loc.F<int>("{0} PARTS", counted)
                : _catalogCount >= ResultLimit ? Loc.F<int>("{0}+ RESULTS", counted)
                    : counted == 1 ? Loc.T("1 RESULT")
                        : Loc.F<int>("{0} RESULTS", counted);
            if (_count.Text != countText)
            {
                _count.Text = countText;
            }
        }

        // Searching, the first result wins the way a command line finds the
        // best of what it offers. Browsing asks nothing yet, so the choice
        // stays unmade until a key moves through it.
        _selected = searching ? 0 : -1;
        _list.SetSelected(_selected);
        ScrollTo(0);
        RefreshVisibleRows();
    }

    private void AddBrowseBlocks()
    {
        IReadOnlyList<PartSearch.Section> sections = _options.Index.Browse;
        if (sections.Count == 0)
        {
            return;
        }

        float first = _list.HeaderHeight(0);
        // Later section headers are measured from the first one plus the difference in top margin
        // that SectionHeader uses (12 against 4). If those margins change, this must change with
        // them or the block offsets drift from the drawn headers.
        float group = first + Mathf.RoundToInt(AppTheme.S(12f)) - Mathf.RoundToInt(AppTheme.S(4f));
        for (int k = 0; k < sections.Count; k++)
        {
            _blocks.Add(new PartSearchList.Block(
                sections[k].Entries.Count,
                k,
                k == 0 ? first : group,
                false));
        }
    }

    private void MoveSelection(int delta, bool wrap)
    {
        int count = _entries.Count;
        if (count == 0)
        {
            return;
        }

        int next;
        if (_selected < 0)
        {
            // With nothing selected, a forward move starts at the first row and a backward move at
            // the last, whatever the step.
            next = delta > 0 ? 0 : count - 1;
        }
        else
        {
            next = _selected + delta;
            // Wrap maps into 0..count-1 even for negative values. For example, with count 5 and
            // row 0 selected, Up gives -1 and then 4. Without wrap, the page keys clamp: row 2
            // plus 7 stops at 4.
            next = wrap ? ((next % count) + count) % count : Math.Clamp(next, 0, count - 1);
        }

        // Stops early at a clamped end, so a held key at the last row does not rescroll.
        if (next == _selected)
        {
            return;
        }

        _selected = next;
        _list.SetSelected(_selected);
        RevealSelected();
    }

    /// <summary>Keeps the selection in frame: jumping back to the first row
    /// scrolls to the very top, bringing its header with it.</summary>
    private void RevealSelected()
    {
        if (_selected < 0 || _selected >= _entries.Count)
        {
            return;
        }

        PartSearchListLayout.Line line = _list.BoundsFor(_selected);
        // The first row scrolls to 0 rather than to its bounds, so the caption above it shows.
        if (_selected == 0)
        {
            ScrollTo(0);
            return;
        }

        // The reveal top can sit above the row's own bounds, so scrolling up can bring a header
        // into view.
        float top = (float)_list.RevealTopFor(_selected);
        float bottom = (float)line.Bottom;
        float margin = AppTheme.S(8f);
        float viewport = _scroll.Size.Y;
        if (top - margin < _scroll.ScrollVertical)
        {
            ScrollTo(Mathf.FloorToInt(top - margin));
        }
        else if (bottom + margin > _scroll.ScrollVertical + viewport)
        {
            ScrollTo(Mathf.CeilToInt(bottom + margin - viewport));
        }
    }

    /// <summary>Scrolls without the move reading as a hand scroll, which
    /// would take focus away from the search field.</summary>
    private void ScrollTo(int offset)
    {
        // The flag only works because the scroll bar's ValueChanged fires during this assignment.
        // OnListScrolled reads it before it is cleared.
        _scrollingByCode = true;
        // Negative offsets, such as a row top minus the margin near the top, clamp to 0.
        _scroll.ScrollVertical = Math.Max(0, offset);
        _scrollingByCode = false;
        RefreshVisibleRows();
    }

    /// <summary>A hand scroll away from a desktop lets go of the search
    /// field, so the software keyboard gives the list its room.</summary>
    private void OnListScrolled()
    {
        RefreshVisibleRows();
        if (_scrollingByCode || Desktop || !_search.HasFocus())
        {
            return;
        }

        _search.ReleaseFocus();
    }

    /// <summary>
    /// Escape closes the dialog; the arrows, Tab and the page keys move the
    /// selection; Enter picks it.
    /// </summary>
    private void OnSearchInput(InputEvent @event)
    {
        if (@event.IsActionPressed(CancelAction))
        {
            _search.AcceptEvent();
            UiAudio.Instance?.PlayClack();
            _modal.Close();
            return;
        }

        if (@event is not InputEventKey key || !key.Pressed)
        {
            return;
        }

        // A key held across the modal's opening would otherwise work the
        // search with OS repeats. The first key that carries no echo
        // establishes authorship; repeats wait until then.
        if (!key.Echo)
        {
            _sawFreshKey = true;
        }
        else if (!_sawFreshKey)
        {
            _search.AcceptEvent();
            return;
        }

        Key code = key.Keycode;
        switch (code)
        {
            // Tab walks forward and Shift+Tab back. A held key repeats
            // without wrapping past either end.
            case Key.Tab:
                MoveSelection(key.ShiftPressed ? -1 : 1, wrap: !key.Echo);
                break;
            case Key.Up:
                MoveSelection(-1, wrap: !key.Echo);
                break;
            case Key.Down:
                MoveSelection(1, wrap: !key.Echo);
                break;
            case Key.Pagedown:
                MoveSelection(PageStep, wrap: false);
                break;
            case Key.Pageup:
                MoveSelection(-PageStep, wrap: false);
                break;

            // Enter picks on the first press only; its repeats are swallowed.
            case Key.Enter or Key.KpEnter:
                if (!key.Echo)
                {
                    PickSelected();
                }

                break;
            default:
                // Any other key returns without being accepted, so ordinary typing still reaches
                // the line edit.
                return;
        }

        _search.AcceptEvent();
    }

    private void PickSelected()
    {
        if (_selected < 0 || _selected >= _entries.Count)
        {
            return;
        }

        Pick(_entries[_selected]);
    }

    private void Pick(PartSearch.Entry entry)
    {
        // Lead rows are told apart by finding them in _leadEntries. A lead row picked when
        // OnPickLead is unset does nothing and never falls through to OnPick.
        int lead = Array.IndexOf(_leadEntries, entry);
        if (lead >= 0)
        {
            Action<int>? pickLead = _options.OnPickLead;
            if (pickLead is not null)
            {
                Close(() => pickLead(lead));
            }

            return;
        }

        Action<PartSearch.Entry> pick = _options.OnPick;
        Close(() => pick(entry));
    }

    private void LeadAction()
    {
        Action? leadAction = _options.OnLeadAction;
        if (leadAction is not null)
        {
            Close(leadAction);
        }
    }

    /// <summary>
    /// Closes the dialog with a click; <paramref name="then"/> runs a tick
    /// later.
    /// </summary>
    private void Close(Action then)
    {
        // A rapid second pick would queue a second action: two spawns
        // recorded as one edit or as none. The first pick owns the dialog.
        if (_picked || _modal.IsClosing)
        {
            return;
        }

        _picked = true;
        UiAudio.Instance?.PlayClick();
        _modal.Close();
        // Deferred, so the pick runs after the modal has begun closing.
        Callable.From(then).CallDeferred();
    }

    // ---- layout ------------------------------------------------------

    public override void _Process(double delta)
    {
        // A closing dialog has let go of its size: writing it now would fight
        // the modal's own dismissing tween.
        if (_modal.IsClosing)
        {
            return;
        }

        ApplyClearance();
        FitListHeight();
        RefreshVisibleRows();
    }

    /// <summary>
    /// Keeps a desktop card a share of the viewport's height below the top
    /// edge.
    /// </summary>
    private void ApplyClearance()
    {
        // Checked each frame so a resized viewport moves the card too.
        int top = Desktop
            ? Mathf.RoundToInt(AppTheme.ViewportSize.Y * DesktopTopFraction)
            : 0;
        // The modal is called only when the clearance changes. The -1 start makes the first frame
        // always apply it, even when the clearance is 0.
        if (_topClearance == top)
        {
            return;
        }

        _topClearance = top;
        _modal.KeepClearOfTopAndBottom((float)top, 0f);
    }

    /// <summary>
    /// Sizes the result scroll to its content, capped by the room the modal
    /// leaves. A search that overflows is cut so the list reads as
    /// scrollable.
    /// </summary>
    private void FitListHeight()
    {
        float top = _modal.ContentHeightLimit;
        // A limit of zero or less means the modal has not sized its content yet.
        if (top <= 0f)
        {
            return;
        }

        float content = _body.GetCombinedMinimumSize().Y;
        (float size, float limit, bool searching) unchanged = _fitKey;
        // Refitting only when the limit, the content height or the mode changed keeps this from
        // resizing the scroll every frame.
        if (unchanged.size == top && unchanged.limit == content && unchanged.searching == Searching)
        {
            return;
        }

        _fitKey = (top, content, Searching);

        // This is what the panel holds besides the scroll: on a desktop the key strip and the
        // separation before it. On other platforms there is no key strip, so nothing but the
        // scroll.
        float chrome = GetCombinedMinimumSize().Y - _scroll.GetCombinedMinimumSize().Y;
        float available = Mathf.Max(0f, top - chrome);
        float height = Mathf.Min(content, available);

        if (Searching && content > available)
        {
            float rowHeight = AppTheme.TouchMin(new Vector2(0f, RowHeightNow)).Y;
            float pitch = rowHeight + RowGap;
            // Example with a row of 42 and a gap of 2, so the pitch is 44: 300 of room gives
            // floor((300 - 21) / 44) = 6 whole rows plus half a row, a height of 285. The half row
            // is kept out of the count so it always fits.
            int capped = Mathf.FloorToInt((available - rowHeight * 0.5f) / pitch);

            // Several columns show whole rows; one column leaves half a row
            // showing as a hint that the list scrolls.
            int full = _columns > 1 ? Mathf.FloorToInt((available + RowGap) / pitch) : 0;
            if (full > capped)
            {
                height = full * pitch - RowGap;
            }
            else if (capped >= 1)
            {
                height = capped * pitch + (rowHeight * 0.5f);
            }
            else if (available >= rowHeight)
            {
                height = rowHeight;
            }
        }

        // Avoids rewriting the minimum size, and so relaying the panel out, when the height has
        // not moved.
        if (!Mathf.IsEqualApprox(_scroll.CustomMinimumSize.Y, height))
        {
            _scroll.CustomMinimumSize = new Vector2(0f, height);
        }
    }

    private void RefreshVisibleRows()
    {
        if (_list is null)
        {
            return;
        }

        _list.ShowViewport(_scroll.ScrollVertical, _scroll.Size.Y);
    }

    // ---- options -----------------------------------------------------

    internal sealed class Options
    {
        public required PartSearch.Index Index;
        public required Func<PaletteTab, string> TabLabel;
        public required Func<PaletteTab, string> TabIcon;
        public required Func<PartDef, bool> IsLocked;
        public required Action<PartSearch.Entry> OnPick;

        public IReadOnlyList<PartSearchPanel.LeadRow>? Lead { get; init; }
        public Action<int>? OnPickLead { get; init; }
        public string? LeadActionLabel { get; init; }
        public Action? OnLeadAction { get; init; }
        public Func<PartDef, (string Meta, string Note)>? Describe { get; init; }
        public bool SingleColumn { get; init; }
        public bool StackRows { get; init; }

        public string Query = "";
        /// <summary>
        /// Evaluated when each Options is built, in the language current then.
        /// </summary>
        public string EnterHint = Loc.T("Show in palette");
        public string LeadTitle = "";
        public string LeadEmptyText = "";
        public string CatalogTitle = "";

        /// <summary>
        /// Set false to open without grabbing focus for the field.
        /// </summary>
        public bool FocusSearch { get; init; } = true;
    }

    public readonly record struct LeadRow(PartDef Def, string Meta, string Note);
}
