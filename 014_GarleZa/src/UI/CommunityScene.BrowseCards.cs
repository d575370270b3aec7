/*
 * Loads and shows the Community screen's rocket listings: the player's own uploads, the current
 * tab re-rendered from cache, and browse results in one of three card layouts. LoadMine checks a
 * shared generation counter and the scene's validity after every await, so a superseded or freed
 * load never writes to the UI. ShowBrowse drops blocked creators, writes a one-line status
 * summary, then passes the visible rockets to AddCardsProgressively with a card builder and
 * AddLoadMore, which offers a next page only when a cursor exists. Row cards and grid cards share
 * the title, stat line, quick-add button and preview plate builders, and tapping either kind opens
 * the OpenDetails modal.
 */
using System;
using System.Collections.Generic;
using Godot;
using GarleZa.Community;
using GarleZa.Engine.Audio;
using GarleZa.Mods;
using GarleZa.Net;
using GarleZa.Persistence;

namespace GarleZa.UI;

public partial class CommunityScene : Control
{
    async void LoadMine()
    {
        // Each call claims a new generation. If the player retries while an earlier request is
        // still pending, the earlier result sees gen 1 against _loadGen 2 and returns without
        // touching the list.
        int gen = ++_loadGen;
        ClearList();
        _status.Text = Loc.T("Loading your submissions…");
        try
        {
            // A failure here skips everything below and lands in one of the catch blocks, so the
            // mods and profile reads only run after rockets succeed.
            IReadOnlyList<CommunityOwnedRocket> items = await _client.MyRocketsAsync(_cancel.Token);
            if (!GodotObject.IsInstanceValid(this) || gen != _loadGen) return;
            // Mod management is a second owner-only read beside rockets. One
            // stalled or not-yet-deployed endpoint must not hide a successful
            // rocket management list, so the section degrades independently.
            List<CommunityOwnedMod> mods = null;
            // Cancellation is deliberately not swallowed here. It reaches the outer handlers just
            // as a rocket failure would, while every other mod error only blanks the mod section.
            try { mods = new(await _client.MyModsAsync(_cancel.Token)); }
            catch (Exception ex) when (ex is not OperationCanceledException) { mods = null; }
            // Re-checked after every await, because the scene may have been freed or a newer load
            // started while this one waited.
            if (!GodotObject.IsInstanceValid(this) || gen != _loadGen) return;
            await LoadProfileAsync();
            if (!GodotObject.IsInstanceValid(this) || gen != _loadGen) return;
            RefreshHeaderName(); // the profile may have been created server-side
            // A non-null _mineItems marks the tab as fetched, so RenderCurrent can redraw it later
            // without another request.
            _mineItems = new(items);
            // Stays null when the mod read failed, which is distinct from an empty list.
            _mineMods = mods;
            ShowMine();
        }
        catch (CommunityIdentityRecoveryException ex)
        {
            // This specific handler must come before the general Exception handler, or the
            // recovery notice would never be shown.
            if (!GodotObject.IsInstanceValid(this) || gen != _loadGen) return;
            // A local identity conflict is not a failed network request. Show
            // an explicit, user-initiated recovery action instead of a
            // meaningless retry loop.
            _status.Text = Loc.T("Your Community identity needs recovery.");
            // The restore action is passed AfterIdentityChanged, so the follow-up after a restore
            // is left to that method.
            ShowNotice(LucideIcons.CloudUpload, Loc.T("Restore access to your uploads"),
                Loc.T(ex.Message), Loc.T("RESTORE FROM BACKUP"),
                () => CommunityIdentityActions.Restore(
                    this, AfterIdentityChanged));
        }
        catch (Exception ex)
        {
            if (!GodotObject.IsInstanceValid(this) || gen != _loadGen) return;
            // The status line carries the localised exception text, while the notice below stays
            // generic.
            _status.Text = Loc.F("Could not load your uploads: {0}", Loc.T(ex.Message));
            // RETRY re-enters LoadMine, which claims a fresh generation and clears the list again.
            ShowNotice(LucideIcons.CloudUpload, Loc.T("Could not load your uploads"),
                Loc.T("Check your connection and try again."),
                Loc.T("RETRY"), LoadMine);
        }
    }

    /// <summary>
    /// Re-render the current tab from its cached results, loading only when
    /// nothing has been fetched for it yet.
    /// </summary>
    void RenderCurrent()
    {
        // Browse and Mods treat an empty cache as "not fetched", so a result with no items
        // triggers a new request on every re-render. Mine instead tests for null, so an empty but
        // fetched list is still reused.
        if (_tab == Tab.Browse)
        {
            if (_browseItems.Count > 0) ShowBrowse();
            else LoadCatalog(true);
        }
        else if (_tab == Tab.Mods)
        {
            if (_modItems.Count > 0) ShowMods();
            else LoadMods(true);
        }
        else if (_mineItems != null) ShowMine();
        else LoadMine();
    }

    void ShowBrowse()
    {
        ClearList();
        // This is the same blocklist predicate VisibleBrowseItems applies, so this count always
        // matches the number of cards handed to the layout.
        int visible = 0;
        for (int i = 0; i < _browseItems.Count; i++)
            if (!_blocked.Contains(_browseItems[i].CreatorId)) visible++;
        // For example, 3 visible rockets, tag "lander", automation "manual", query "apollo" and 2
        // blocked creators produce "3 rockets · lander · no automation · “apollo” · 2 blocked".
        // Any automation value other than the two named adds nothing.
        _status.Text = Loc.P(visible, "{0} rocket", "{0} rockets") +
            (_typeTag == null ? "" : " · " + _typeTag) +
            (_automation switch { "programmed" => Loc.T(" · automation included"), "manual" => Loc.T(" · no automation"), _ => "" }) +
            (_searchQuery.Length == 0 ? "" : " · “" + _searchQuery + "”") +
            (_blocked.Count == 0 ? "" : Loc.F(" · {0} blocked", _blocked.Count));
        // Reading the field into a local keeps the null test and the bar's argument on the same
        // value.
        CommunityMod filter = _rocketModFilter;
        if (filter != null) _list.AddChild(ModFilterBar(filter));
        // A blocklist load error replaces the manage button, since the count may not be
        // trustworthy then.
        if (_blocked.LoadError != null)
            _list.AddChild(UiKit.BodyLabel(Loc.T(_blocked.LoadError), 11, AppTheme.Warning));
        else if (_blocked.Count > 0)
        {
            Button manage = UiKit.TextButton(Loc.P(_blocked.Count,
                "MANAGE {0} BLOCKED CREATOR", "MANAGE {0} BLOCKED CREATORS"), OpenBlockedCreators);
            manage.AddUiColorOverride("font_color", AppTheme.TextSecondary);
            manage.AddUiColorOverride("font_hover_color", AppTheme.TextPrimary);
            manage.AddUiColorOverride("font_pressed_color", AppTheme.Accent);
            manage.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
            _list.AddChild(manage);
        }
        // There are three layouts. A fixed two-column grid of row cards is used for the single-row
        // toolbar, a plain list of row cards for compact layouts, and otherwise a responsive grid
        // of preview cards.
        if (SingleRowToolbar)
        {
            GridContainer toolbarGrid = new()
            {
                SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
                Columns = 2,
            };
            int wideGap = Mathf.RoundToInt(AppTheme.S(8f));
            toolbarGrid.AddThemeConstantOverride("h_separation", wideGap);
            toolbarGrid.AddThemeConstantOverride("v_separation", wideGap);
            _list.AddChild(toolbarGrid);
            // Each row card is made to expand so both columns share the grid width evenly.
            this.AddCardsProgressively(toolbarGrid, VisibleBrowseItems(),
                rocket =>
                {
                    Control card = Card(rocket);
                    card.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
                    return card;
                }, AddLoadMore);
        }
        else if (CompactLayout)
        {
            this.AddCardsProgressively(_list, VisibleBrowseItems(), Card, AddLoadMore);
        }
        else
        {
            // Showcase grid: each card carries a rocket preview and its parts,
            // downloads and mods.
            GridContainer grid = new()
            {
                SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
                Columns = GridColumns(_page.Body.Size.X > 0
                    ? _page.Body.Size.X : AppTheme.S(832)),
            };
            // Before the page body has been laid out its width is 0, so the initial column count
            // falls back to a scaled 832 and the Resized handler corrects it once real sizes
            // exist.
            int gridGap = Mathf.RoundToInt(AppTheme.S(12));
            grid.AddThemeConstantOverride("h_separation", gridGap);
            grid.AddThemeConstantOverride("v_separation", gridGap);
            // Columns are recomputed from the grid's own measured width on every resize. The value
            // is assigned only when it differs, which avoids re-setting an unchanged count.
            grid.Resized += () =>
            {
                int columns = GridColumns(grid.Size.X);
                if (grid.Columns != columns) grid.Columns = columns;
            };
            _list.AddChild(grid);
            // Cards are added progressively so the page stays responsive.
            this.AddCardsProgressively(grid, VisibleBrowseItems(), GridCard, AddLoadMore);
        }
        // The layout branches above still ran with an empty sequence, so the notice is added after
        // whatever they produced.
        if (visible == 0)
        {
            // Fetched items with none visible means the blocklist hid them all. The remaining
            // messages are chosen in order: mod filter, then no filters at all (an invitation to
            // publish), then a generic no-match.
            bool rejectedBlockedOnly = _browseItems.Count > 0;
            // If the blocklist hides every item, do NOT describe that as an
            // empty catalog.
            ShowNotice(LucideIcons.Rocket,
                rejectedBlockedOnly ? Loc.T("No visible rockets") : Loc.T("No rockets here yet"),
                rejectedBlockedOnly
                    ? Loc.T("Uploads from blocked creators are hidden.")
                    : _rocketModFilter != null
                    ? Loc.T("No published rocket uses this mod yet.")
                    : _typeTag == null && _automation == "all" && _searchQuery.Length == 0
                        ? Loc.T("Be the first: publish a design from the Builder.")
                        : Loc.T("No published rockets match your search and filters."));
        }
    }

    /// <summary>
    /// Returns a new list each call, so the caller may hold it while _browseItems changes.
    /// </summary>
    List<CommunityRocket> VisibleBrowseItems()
    {
        var visible = new List<CommunityRocket>(_browseItems.Count);
        foreach (CommunityRocket candidate in _browseItems)
            if (!_blocked.Contains(candidate.CreatorId)) visible.Add(candidate);
        return visible;
    }

    /// <summary>Append the next keyset page, in place, when there is one.</summary>
    void AddLoadMore()
    {
        // A null cursor means the last fetched page was the final one, so no button is added.
        if (_nextCursor == null) return;
        Button more = UiKit.DialogButton(Loc.T("LOAD MORE"),
            () => LoadCatalog(false), false, false, false);
        more.SizeFlagsHorizontal = Control.SizeFlags.ShrinkCenter;
        _list.AddChild(more);
    }

    /// <summary>
    /// Grid width for a given available width. Driven by the measured width
    /// rather than an arbitrary window-size threshold, so the cards can never
    /// shrink below their minimum or clip.
    /// </summary>
    static int GridColumns(float width)
    {
        // n cards fit when n × minWidth + (n − 1) × gap ≤ width, which rearranges to (width + gap)
        // / (minWidth + gap). With a scaled minimum of 200 and a gap of 12, a width of 832 gives
        // 844 / 212 = 3.98, truncated to 3 columns.
        float hSep = AppTheme.S(12);
        int fits = (int)((width + hSep) / (AppTheme.S(GridCardMinWidth) + hSep));
        // The clamp keeps at least one column even when a single card does not fit, and caps wide
        // screens at four.
        return Math.Clamp(fits, 1, 4);
    }

    Control Card(CommunityRocket r)
    {
        // The whole row opens the details modal. Inner containers ignore the mouse so clicks fall
        // through to the card.
        KeycapPanel row = (KeycapPanel)UiKit.RowCard(() => OpenDetails(r));
        row.Configure(KeycapChrome.Variant.Card, radius: 2, marginX: 12, marginY: 10);
        HBoxContainer h = new() { MouseFilter = Control.MouseFilterEnum.Ignore };
        h.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(12)));
        // The preview leads the row. Narrow cards shrink the plate so title,
        // metadata and quick-add remain readable.
        h.AddChild(Thumbnail(r, SingleRowToolbar ? 52 : AppTheme.IsPortrait ? 48 : 64));
        VBoxContainer body = new()
        {
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            SizeFlagsVertical = Control.SizeFlags.ShrinkCenter,
            MouseFilter = Control.MouseFilterEnum.Ignore,
        };
        body.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(3)));
        body.AddChild(CardTitle(r));
        HBoxContainer line = new()
        {
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            MouseFilter = Control.MouseFilterEnum.Ignore,
        };
        line.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(8)));
        VBoxContainer details = new()
        {
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            SizeFlagsVertical = Control.SizeFlags.ShrinkCenter,
            MouseFilter = Control.MouseFilterEnum.Ignore,
        };
        details.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(3)));
        details.AddChild(Trimmed(UiKit.SansLabel(
            Loc.F("by {0}", r.AuthorName), 12, AppTheme.TextSecondary)));
        details.AddChild(CardMeta(r));
        line.AddChild(details);
        // The quick-add button sits to the right of the author and stat lines rather than under
        // the title.
        line.AddChild(QuickAddButton(r));
        body.AddChild(line);
        h.AddChild(body);
        row.AddChild(h);
        return row;
    }

    /// <summary>
    /// Only the featured star depends on the rocket; everything else comes from the string
    /// overload.
    /// </summary>
    static Control CardTitle(CommunityRocket r) =>
        CardTitle(r.Title, r.Featured);

    static Control CardTitle(string title, bool featured = false)
    {
        // Trim rather than autowrap: a two-line wrap pushes "by …" below the
        // thumbnail.
        Label title0 = UiKit.HeadingLabel(title, 15, AppTheme.TextPrimary);
        title0.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        title0.AutowrapMode = TextServer.AutowrapMode.Off;
        title0.ClipText = true;
        // Clipping plus ellipsis keeps the label on one line. ExpandFill lets it take whatever
        // width the optional star leaves.
        title0.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
        HBoxContainer row = new()
        {
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            MouseFilter = Control.MouseFilterEnum.Ignore,
        };
        row.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(6)));
        if (featured)
        {
            Label star = UiKit.IconLabel(LucideIcons.Star, 12, AppTheme.Caution);
            star.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
            star.TooltipText = Loc.T("Featured");
            // Pass shows the tooltip while still letting the click reach the card underneath.
            star.MouseFilter = Control.MouseFilterEnum.Pass;
            row.AddChild(star);
        }
        row.AddChild(title0);
        return row;
    }

    Control CardMeta(CommunityRocket r)
    {
        HBoxContainer meta = new() { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            MouseFilter = Control.MouseFilterEnum.Ignore };
        meta.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(10)));
        meta.AddChild(MetaStat(LucideIcons.Package, Loc.P(r.PartCount, "{0} part", "{0} parts")));
        meta.AddChild(MetaStat(LucideIcons.Download, CompactCount(r.Downloads)));
        // The mods stat appears only when the rocket uses at least one mod, so mod-free rockets
        // show two stats.
        if (r.Mods.Count > 0) meta.AddChild(MetaStat(LucideIcons.Puzzle,
            Loc.P(r.Mods.Count, "{0} mod", "{0} mods")));
        return ClipHost(meta);
    }

    /// <summary>
    /// A stat row holds its natural width. Narrow cards clip the row, without
    /// a visible scroll bar, instead of producing negative content width.
    /// </summary>
    static Control ClipHost(Control line)
    {
        // ShowNever hides the bar but still lets the content keep its natural width and be cut off
        // at the edge. Vertical scrolling is disabled outright.
        ScrollContainer clip = new()
        {
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            HorizontalScrollMode = ScrollContainer.ScrollMode.ShowNever,
            VerticalScrollMode = ScrollContainer.ScrollMode.Disabled,
            MouseFilter = Control.MouseFilterEnum.Ignore,
        };
        clip.AddChild(line);
        return clip;
    }

    /// <summary>Compact big counts: 1,234,567 → 1.2M, 42,109 → 42k.</summary>
    internal static string CompactCount(long value)
    {
        System.Globalization.CultureInfo inv =
            System.Globalization.CultureInfo.InvariantCulture;
        // Invariant culture keeps "." as the decimal mark in every locale. Negative values fall
        // into this branch and print unchanged.
        if (value < 1000) return value.ToString(inv);
        // Below 10,000 one decimal is kept, and "0.#" drops a trailing zero: 1,500 gives "1.5k"
        // and 1,000 gives "1k". From 10,000 up the value is rounded to whole thousands, so 42,109
        // gives "42k".
        if (value < 1_000_000) return (value / 1000.0).ToString(
            value < 10000 ? "0.#" : "0", inv) + "k";
        // 1,234,567 / 1e6 = 1.234567, which formats as "1.2M".
        return (value / 1e6).ToString("0.#", inv) + "M";
    }

    Button QuickAddButton(CommunityRocket r)
    {
        bool added = IsAdded(r);
        // Per-card quick add to the player's blueprints.
        Button quick = UiKit.IconButton(added ? LucideIcons.Check : LucideIcons.Plus);
        // Stop keeps the press on the button instead of also opening the card's details.
        quick.MouseFilter = Control.MouseFilterEnum.Stop;
        ShowQuickAddState(quick, added);
        // The false here contrasts with the true passed from the details modal's add action.
        quick.Pressed += () => ToggleAdd(r, quick, false);
        // Harness hook: the first card's add-button locator.
        if (_firstReportButton == null || !GodotObject.IsInstanceValid(_firstReportButton))
        { _firstReportButton = quick; _firstRocket = r; }
        return quick;
    }

    /// <summary>The add button shows its state: a check in the success colour
    /// when added, a plain plus otherwise — glyph and colour both.</summary>
    static void ShowQuickAddState(Button quick, bool added)
    {
        // The glyph and tooltip are always rewritten, so the same call works for both a fresh
        // button and an existing one.
        quick.Text = added ? LucideIcons.Check : LucideIcons.Plus;
        quick.TooltipText = added
            ? Loc.T("Remove from your blueprints") : Loc.T("Add to your blueprints");
        if (added)
        {
            quick.AddUiColorOverride("font_color", AppTheme.Success);
            quick.AddUiColorOverride("font_hover_color", AppTheme.Success);
        }
        else
        {
            // Removing the overrides returns the button to its theme colours instead of pinning
            // some other colour.
            quick.RemoveThemeColorOverride("font_color");
            quick.RemoveThemeColorOverride("font_hover_color");
        }
    }

    void OpenDetails(CommunityRocket r)
    {
        UiAudio.Instance?.PlayClick();
        UiModal modal = UiModal.Open(this, r.Title, 560, true);
        modal.CloseOnBackdropTap = true;
        // A larger preview in the detail view.
        CommunityPreviewPlate plate = GridThumbnail(r);
        // This replaces the scaled 130 set by GridThumbnail with the layout-dependent detail
        // height.
        plate.CustomMinimumSize = new Vector2(0, DetailPlateHeight);
        modal.Content.AddChild(plate);
        modal.Content.AddChild(UiKit.SansLabel(Loc.F("by {0}", r.AuthorName), 14, AppTheme.TextSecondary));
        modal.Content.AddChild(UiKit.FactsGrid(new[]
        {
            (Loc.T("Parts"), $"{r.PartCount}"),
            (Loc.T("Size"), r.SizeText()),
            (Loc.T("Downloads"), $"{r.Downloads:N0}"),
            (Loc.T("Automation"), r.HasFlightProgram ? Loc.T("Included") : Loc.T("None")),
            (Loc.T("Featured"), r.Featured ? Loc.T("Yes") : Loc.T("No"))
        }));
        if (r.Tags.Count > 0)
        {
            HFlowContainer tags = new();
            tags.AddThemeConstantOverride("h_separation", Mathf.RoundToInt(AppTheme.S(6)));
            tags.AddThemeConstantOverride("v_separation", Mathf.RoundToInt(AppTheme.S(6)));
            foreach (string t in r.Tags)
                tags.AddChild(Pill(Loc.T(CommunityCategoryCatalog.DisplayName(t)), AppTheme.TextSecondary));
            modal.Content.AddChild(tags);
        }
        if (!string.IsNullOrWhiteSpace(r.Description))
            modal.Content.AddChild(UiKit.BodyLabel(r.Description, 14, AppTheme.TextPrimary));
        if (r.Mods.Count > 0) AddRocketModsSection(modal, r);
        // Narrow phones need Add + Report simultaneously. Keep Add as the
        // dialog's primary action and make Report a left-aligned button above
        // it, instead of shrinking both.
        Button report;
        // Starts as null because the wide-layout report lambda captures add before it is assigned.
        // The lambda reads the variable when pressed, by which time it holds the add button.
        Button add = null;
        if (CompactLayout && AppTheme.IsPortrait)
        {
            report = UiKit.OutlinedButton(Loc.T("REPORT"), null, LucideIcons.Flag);
            report.SizeFlagsHorizontal = Control.SizeFlags.ShrinkBegin;
            // In this branch the report button is its own menu anchor, because it sits in the
            // content rather than beside Add.
            report.Pressed += () => OpenReportMenu(r, report);
            modal.Content.AddChild(UiKit.Spacer(12));
            modal.Content.AddChild(report);
        }
        else
        {
            report = modal.AddAction(Loc.T("REPORT"), () => OpenReportMenu(r, add), primary: false);
        }
        // Adding a mod is an explicit install gesture: the button announces how
        // many mods will be fetched.
        int downloads = 0;
        // Only steps that need a download are counted. With two such mods the label reads "ADD AND
        // INSTALL 2 MODS", and with none it reads "ADD TO BLUEPRINTS".
        foreach (ModInstallStep step in PlanFor(r))
            if (step.NeedsDownload) downloads++;
        add = modal.AddAction(
            IsAdded(r) ? Loc.T("REMOVE") : downloads == 0
                ? Loc.T("ADD TO BLUEPRINTS")
                : Loc.P(downloads, "ADD AND INSTALL {0} MOD", "ADD AND INSTALL {0} MODS"),
            () => ToggleAdd(r, add, true), primary: !IsAdded(r));
        // Set after both branches so either kind of report button gets the tooltip.
        report.TooltipText = Loc.T("Report this rocket");
    }

    static float DetailPlateHeight =>
        AppTheme.S(CompactLayout && AppTheme.IsPortrait ? 100 : CompactLayout ? 120 : 140);

    /// <summary>Grid cards keep space below the preview for the spec badges.</summary>
    Control GridCard(CommunityRocket rocket)
    {
        KeycapPanel panel = (KeycapPanel)UiKit.RowCard(() => OpenDetails(rocket));
        panel.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        // Zero card margins let the preview reach near the card edges, and the text gets its own
        // margins further down.
        panel.Configure(KeycapChrome.Variant.Card, radius: 2f, marginX: 0, marginY: 0);
        VBoxContainer stack = new() { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            MouseFilter = Control.MouseFilterEnum.Ignore };
        stack.AddThemeConstantOverride("separation", 0);
        panel.AddChild(stack);
        // The preview is inset into the rounded card instead of being a flat
        // bar laid flush against its corners; only a small margin separates it
        // from the top/side edges.
        int plateMargin = Math.Max(1, Mathf.RoundToInt(AppTheme.S(1)));
        MarginContainer plateFrame = new()
        {
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            MouseFilter = Control.MouseFilterEnum.Ignore,
        };
        // The Max keeps the inset at least one pixel even when scaling rounds it to zero. The zero
        // bottom margin lets the plate meet the text body directly.
        plateFrame.AddThemeConstantOverride("margin_left", plateMargin);
        plateFrame.AddThemeConstantOverride("margin_right", plateMargin);
        plateFrame.AddThemeConstantOverride("margin_top", plateMargin);
        plateFrame.AddThemeConstantOverride("margin_bottom", 0);
        CommunityPreviewPlate plate = GridThumbnail(rocket);
        plate.Radius = Mathf.Max(0f, 1f);
        // The bottom corners stay square where the plate joins the text body.
        plate.RoundBottom = false;
        plateFrame.AddChild(plate);
        stack.AddChild(plateFrame);
        MarginContainer body = new() { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            SizeFlagsVertical = Control.SizeFlags.ExpandFill,
            MouseFilter = Control.MouseFilterEnum.Ignore };
        body.AddThemeConstantOverride("margin_left", Mathf.RoundToInt(AppTheme.S(14)));
        body.AddThemeConstantOverride("margin_right", Mathf.RoundToInt(AppTheme.S(10)));
        body.AddThemeConstantOverride("margin_top", Mathf.RoundToInt(AppTheme.S(12)));
        body.AddThemeConstantOverride("margin_bottom", Mathf.RoundToInt(AppTheme.S(12)));
        stack.AddChild(body);
        HBoxContainer line = new() { MouseFilter = Control.MouseFilterEnum.Ignore };
        line.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(8)));
        body.AddChild(line);
        VBoxContainer text = new() { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            MouseFilter = Control.MouseFilterEnum.Ignore };
        text.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(4)));
        line.AddChild(text);
        text.AddChild(CardTitle(rocket));
        text.AddChild(Trimmed(UiKit.SansLabel(Loc.F("by {0}", rocket.AuthorName), 12, AppTheme.TextSecondary)));
        text.AddChild(CardMeta(rocket));
        Button quickAdd = QuickAddButton(rocket);
        // Sits beside the text block, aligned to its bottom.
        quickAdd.SizeFlagsVertical = Control.SizeFlags.ShrinkEnd;
        line.AddChild(quickAdd);
        return panel;
    }

    CommunityPreviewPlate GridThumbnail(CommunityRocket rocket)
    {
        // Zero minimum width plus ExpandFill makes the plate span the card, and the scaled 130
        // fixes its height.
        CommunityPreviewPlate plate = PreviewPlate(rocket, 48);
        plate.CustomMinimumSize = AppTheme.Size(0, 130);
        plate.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        return plate;
    }

    /// <summary>
    /// A preview plate on a muted, readable surface with a category glyph;
    /// the rocket's artwork is loaded into it when available.
    /// </summary>
    CommunityPreviewPlate PreviewPlate(CommunityRocket rocket, int glyphSize)
    {
        // Top and bottom share one colour, so the plate shows a flat surface rather than a
        // gradient.
        Color surface = CommunityPreviewSurface();
        CommunityPreviewPlate plate = new()
        {
            Top = surface,
            Bottom = surface,
        };
        // IgnoreSize with KeepAspectCentered lets loaded artwork fit the plate without forcing the
        // plate's size or distorting the image.
        TextureRect picture = new()
        {
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
            MouseFilter = Control.MouseFilterEnum.Ignore,
        };
        picture.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        CenterContainer centre = new() { MouseFilter = Control.MouseFilterEnum.Ignore };
        centre.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        // The glyph is a child of the picture, centred over the full rect, so it is visible while
        // no artwork is shown.
        centre.AddChild(UiKit.IconLabel(PreviewGlyph(rocket), glyphSize, AppTheme.TextDim));
        picture.AddChild(centre);
        plate.AddChild(picture);
        // Demo seed rockets have no artwork to load.
        if (!rocket.Id.StartsWith("demo-")) LoadPreview(rocket, picture, centre);
        return plate;
    }

    /// <summary>The preview glyph — prefers the creator's first recognised
    /// category tag over a generic rocket.</summary>
    static string PreviewGlyph(CommunityRocket rocket)
    {
        // Tags are checked in stored order, and the first recognised one wins. For tags "custom",
        // "rover", "lander" the result is the mountain glyph; unknown or absent tags fall back to
        // the rocket.
        foreach (string tag in rocket.Tags)
        {
            switch (tag)
            {
                case "launch-vehicle": return LucideIcons.Rocket;
                case "lander": return LucideIcons.Flag;
                case "rover": return LucideIcons.Mountain;
                case "station": return LucideIcons.Satellite;
                case "aircraft": return LucideIcons.Send;
                case "replica": return LucideIcons.Copy;
                case "experimental": return LucideIcons.FlaskConical;
                case "bug-performance": return LucideIcons.Bug;
            }
        }
        return LucideIcons.Rocket;
    }

    static Color CommunityPreviewSurface()
    {
        // Light mode uses the bright surface, and every other theme uses the artwork preview
        // surface.
        return AppTheme.IsLightMode ? AppTheme.SurfaceBright : AppTheme.ArtworkPreviewSurface;
    }

    Control Thumbnail(CommunityRocket r, float size)
    {
        // The glyph is fixed at 30 and only the square plate size varies with the layout.
        Control thumb = PreviewPlate(r, 30);
        thumb.CustomMinimumSize = AppTheme.Size(size, size);
        thumb.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
        return thumb;
    }
}
