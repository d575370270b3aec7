/*
 * Builds the mod listing on the Community screen and the cards inside it. ShowMods clears the list
 * and drops mods from blocked creators. It writes a status line from the count and the active tag,
 * content filter and search, then picks one of three layouts and passes the cards to
 * AddCardsProgressively with AddModsLoadMore as a callback. Each card's install key is recorded in
 * _modKeys, so ShowModKeysState can repaint every live key when install state changes. Preview
 * images load asynchronously over a glyph chosen from the mod's contents, and the glyph stays if
 * loading fails.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Godot;
using GarleZa.Community;
using GarleZa.Core.Text;
using GarleZa.Persistence;

namespace GarleZa.UI;

/// <summary>
/// Community — browse the Hangar gallery and add rockets to the Garage. Rides
/// inside MenuShell (frame, ⟨ back, TUTORIAL).
/// </summary>
public partial class CommunityScene : Control
{
    void ShowMods()
    {
        // The old cards, and their keys, are discarded here, so the key registry is emptied too
        // and is rebuilt by ModInstallKey as new cards are made.
        ClearList();
        _modKeys.Clear();
        var shown = VisibleMods();
        // Array.Find returns a default tuple when no entry matches, so a tag that is not in the
        // category list leaves tagLabel null and its status segment is left out.
        string? tagLabel = _modTag == null ? null : Array.Find(LabelsOf(CommunityClient.ModCategories), c => c.Value == _modTag).Label;
        string? filterLabel = _modContains == null ? null : Array.Find(LabelsOf(CommunityClient.ModContentFilters), c => c.Value == _modContains).Label;
        // For example, 3 visible mods with tag "Parts", content filter "Planets" and search "ion"
        // read "3 mods · Parts · with planets · “ion”".
        _status.Text = Loc.P(shown.Count, "{0} mod", "{0} mods")
                       + (tagLabel == null ? "" : " · " + Loc.T(tagLabel))
                       + (filterLabel == null ? "" : Loc.F(" · with {0}", Loc.T(filterLabel).ToLowerInvariant()))
                       + (_modSearch.Length == 0 ? "" : " · “" + _modSearch + "”");

        // With the single-row toolbar, cards go in a fixed two-column grid with 8-unit gaps.
        if (SingleRowToolbar)
        {
            var grid = new GridContainer
            {
                SizeFlagsHorizontal = SizeFlags.ExpandFill,
                Columns = 2,
            };
            int gap = Mathf.RoundToInt(AppTheme.S(8f));
            grid.AddThemeConstantOverride("h_separation", gap);
            grid.AddThemeConstantOverride("v_separation", gap);
            _list.AddChild(grid);
            // Each card is set to ExpandFill so the two columns share the width equally.
            this.AddCardsProgressively(grid, shown, mod => { var card = ModCard(mod); card.SizeFlagsHorizontal = SizeFlags.ExpandFill; return card; }, AddModsLoadMore);
        }
        else if (CompactLayout)
        {
            // The compact layout stacks full-width row cards straight into the list, with no grid.
            this.AddCardsProgressively(_list, shown, ModCard, AddModsLoadMore);
        }
        else
        {
            var grid = new GridContainer
            {
                SizeFlagsHorizontal = SizeFlags.ExpandFill,
                Columns = GridColumns(_page.Body.Size.X > 0 ? _page.Body.Size.X : AppTheme.S(832f)),
            };
            int gap = Mathf.RoundToInt(AppTheme.S(12f));
            grid.AddThemeConstantOverride("h_separation", gap);
            grid.AddThemeConstantOverride("v_separation", gap);
            // Recomputes the columns whenever the grid is resized, assigning only on change so a
            // matching value does not trigger another layout pass.
            grid.Resized += () =>
            {
                int columns = GridColumns(grid.Size.X);
                if (grid.Columns != columns) grid.Columns = columns;
            };
            _list.AddChild(grid);
            this.AddCardsProgressively(grid, shown, ModGridCard, AddModsLoadMore);
        }

        // The notice is chosen by whether any mods were loaded at all: if _modItems has entries
        // but none are shown, every one came from a blocked creator.
        if (shown.Count == 0)
        {
            // filtered only affects the message when nothing was loaded, telling an empty search
            // apart from an empty gallery.
            bool filtered = _modTag != null || _modContains != null || _modSearch.Length > 0;
            ShowNotice(LucideIcons.Puzzle,
                _modItems.Count > 0 ? Loc.T("No visible mods") : Loc.T("No mods here yet"),
                _modItems.Count > 0
                    ? Loc.T("Uploads from blocked creators are hidden.")
                    : filtered ? Loc.T("No published mods match your search and filters.")
                    : Loc.T("Share yours: open MODS and choose PUBLISH TO HANGAR on a mod."));
        }
    }

    /// <summary>Localizable labels for a fixed filter list.</summary>
    static (string Label, string Value)[] LabelsOf(IReadOnlyList<(string Label, string Value)> list)
    {
        // Copies the read-only list into an array so ShowMods can search it with Array.Find.
        var labels = new (string, string)[list.Count];
        for (int i = 0; i < list.Count; i++) labels[i] = list[i];
        return labels;
    }

    List<CommunityMod> VisibleMods()
    {
        var shown = new List<CommunityMod>(_modItems.Count);
        // A mod is hidden when its CreatorId is in _blocked. Order and all other mods are kept.
        foreach (var m in _modItems) if (!_blocked.Contains(m.CreatorId)) shown.Add(m);
        return shown;
    }

    void AddModsLoadMore()
    {
        // A null cursor means there is no further page, so no LOAD MORE button is added.
        if (_modNextCursor == null) return;
        // The button calls LoadMods with false when pressed.
        var more = UiKit.DialogButton(Loc.T("LOAD MORE"), () => LoadMods(false));
        more.SizeFlagsHorizontal = SizeFlags.ShrinkCenter;
        _list.AddChild(more);
    }

    internal static string ContentsLine(CommunityModContents contents, int limit = 2)
    {
        // Lists up to limit kinds, then a "+N more" tail. For kinds [3 parts, 2 planets, 1 skin]
        // and limit 2 this gives "3 parts · 2 planets · +1 more".
        var kinds = contents.Kinds();
        var parts = new List<string>();
        for (int i = 0; i < kinds.Count && i < limit; i++) parts.Add(KindCount(kinds[i].Kind, kinds[i].Count));
        if (kinds.Count > limit) parts.Add(Loc.F("+{0} more", kinds.Count - limit));
        // With no counted kinds, one fallback line describes the mod: it replaces the solar
        // system, it changes the galaxy (any value other than "stock"), or it holds settings only.
        if (parts.Count == 0)
            parts.Add(contents.ReplacesSolarSystem ? Loc.T("Replaces the solar system") : contents.Galaxy != "stock" ? Loc.T("Changes the galaxy") : Loc.T("Settings only"));
        return string.Join(" · ", parts);
    }

    /// <summary>
    /// Known kinds get their own singular/plural strings for localization. Any other kind falls
    /// through to CountText.Of with the raw kind text.
    /// </summary>
    static string KindCount(string kind, int n) => kind switch
    {
        "part" => Loc.P(n, "{0} part", "{0} parts"),
        "planet" => Loc.P(n, "{0} planet", "{0} planets"),
        "structure" => Loc.P(n, "{0} structure", "{0} structures"),
        "star system" => Loc.P(n, "{0} star system", "{0} star systems"),
        "skin" => Loc.P(n, "{0} skin", "{0} skins"),
        "style" => Loc.P(n, "{0} style", "{0} styles"),
        "asteroid" => Loc.P(n, "{0} asteroid", "{0} asteroids"),
        "HUD window" => Loc.P(n, "{0} HUD window", "{0} HUD windows"),
        "shader" => Loc.P(n, "{0} shader", "{0} shaders"),
        "deep-sky set" => Loc.P(n, "{0} deep-sky set", "{0} deep-sky sets"),
        _ => CountText.Of(n, kind),
    };

    /// <summary>One full-width card in the modding Nebula wash — icon well, title/author/contents, stats, and an install key.</summary>
    Control ModCard(CommunityMod mod)
    {
        // RowCard's result is cast to KeycapPanel so Configure can set the row-card chrome; the
        // cast throws if RowCard returns another control type.
        var card = (KeycapPanel)UiKit.RowCard(() => OpenModDetails(mod));
        card.Configure(KeycapChrome.Variant.RowCard, 2f, 12f, 10f);
        var inner = new HBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
        inner.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(12f)));
        var thumb = ModPreviewPlate(mod, 30);
        // The thumbnail is 52 units with the single-row toolbar, 48 in portrait and 64 otherwise.
        int thumbSize = SingleRowToolbar ? 52 : AppTheme.IsPortrait ? 48 : 64;
        thumb.CustomMinimumSize = AppTheme.Size(thumbSize, thumbSize);
        thumb.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        inner.AddChild(thumb);

        var text = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill, SizeFlagsVertical = SizeFlags.ShrinkCenter, MouseFilter = MouseFilterEnum.Ignore };
        text.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(3f)));
        text.AddChild(CardTitle(mod.Title, mod.Featured));
        var details = new HBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill, MouseFilter = MouseFilterEnum.Ignore };
        details.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(8f)));
        var info = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill, SizeFlagsVertical = SizeFlags.ShrinkCenter, MouseFilter = MouseFilterEnum.Ignore };
        info.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(3f)));
        info.AddChild(Trimmed(UiKit.SansLabel(Loc.F("by {0} · v{1}", mod.AuthorName, mod.Version), 12, AppTheme.TextSecondary)));
        // The meta row is clipped, so a long contents line cannot push the install key out of
        // line.
        info.AddChild(ModCardMeta(mod));
        details.AddChild(info);
        // A keycap, not a text line: the state (install/update/installed) reads at a glance and is one click.
        details.AddChild(ModInstallKey(mod));
        text.AddChild(details);
        inner.AddChild(text);
        card.AddChild(inner);
        return card;
    }

    Control ModGridCard(CommunityMod mod)
    {
        // The grid card is a column: a thumbnail across the top, then title, author, contents and
        // stats, with the install key beside them.
        var card = (KeycapPanel)UiKit.RowCard(() => OpenModDetails(mod));
        card.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        // Zero inner padding lets the thumbnail run to the card's edges, and the margins below
        // supply the spacing for the text instead.
        card.Configure(KeycapChrome.Variant.RowCard, 2f, 0f, 0f);
        var layout = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill, MouseFilter = MouseFilterEnum.Ignore };
        layout.AddThemeConstantOverride("separation", 0);
        card.AddChild(layout);
        // The border is at least 1 pixel, even when scaling would round 1 unit down to 0.
        int border = Math.Max(1, Mathf.RoundToInt(AppTheme.S(1f)));
        var thumbBorder = new MarginContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill, MouseFilter = MouseFilterEnum.Ignore };
        thumbBorder.AddThemeConstantOverride("margin_left", border);
        thumbBorder.AddThemeConstantOverride("margin_right", border);
        thumbBorder.AddThemeConstantOverride("margin_top", border);
        // No bottom margin, so the thumbnail sits flush against the text block.
        thumbBorder.AddThemeConstantOverride("margin_bottom", 0);
        var thumb = ModPreviewPlate(mod, 48);
        thumb.CustomMinimumSize = AppTheme.Size(0f, 130f);
        thumb.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        thumb.Radius = Mathf.Max(0f, 1f);
        // A square bottom edge joins the thumbnail to the text area below it.
        thumb.RoundBottom = false;
        thumbBorder.AddChild(thumb);
        layout.AddChild(thumbBorder);
        var textMargin = new MarginContainer
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            SizeFlagsVertical = SizeFlags.ExpandFill,
            MouseFilter = MouseFilterEnum.Ignore,
        };
        textMargin.AddThemeConstantOverride("margin_left", Mathf.RoundToInt(AppTheme.S(14f)));
        textMargin.AddThemeConstantOverride("margin_right", Mathf.RoundToInt(AppTheme.S(10f)));
        textMargin.AddThemeConstantOverride("margin_top", Mathf.RoundToInt(AppTheme.S(12f)));
        textMargin.AddThemeConstantOverride("margin_bottom", Mathf.RoundToInt(AppTheme.S(12f)));
        layout.AddChild(textMargin);
        var inner = new HBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
        inner.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(8f)));
        textMargin.AddChild(inner);
        var text = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill, MouseFilter = MouseFilterEnum.Ignore };
        text.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(4f)));
        inner.AddChild(text);
        text.AddChild(CardTitle(mod.Title, mod.Featured));
        text.AddChild(Trimmed(UiKit.SansLabel(Loc.F("by {0} · v{1}", mod.AuthorName, mod.Version), 12, AppTheme.TextSecondary)));
        var contents = Trimmed(UiKit.SansLabel(ContentsLine(mod.Contents), 11, AppTheme.TextSecondary));
        // Clipping keeps a long contents line from widening the card and disturbing the grid
        // columns.
        contents.ClipText = true;
        contents.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        text.AddChild(contents);
        var meta = new HBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
        meta.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(10f)));
        meta.AddChild(MetaStat(LucideIcons.Download, CompactCount(mod.Downloads)));
        // The rocket count appears only when the mod has at least one rocket.
        if (mod.RocketCount > 0) meta.AddChild(MetaStat(LucideIcons.Rocket, Loc.P(mod.RocketCount, "{0} rocket", "{0} rockets")));
        text.AddChild(meta);
        var key = ModInstallKey(mod, labeled: true);
        // ShrinkEnd pins the key to the bottom of the text block instead of stretching it.
        key.SizeFlagsVertical = SizeFlags.ShrinkEnd;
        inner.AddChild(key);
        return card;
    }

    /// <summary>Contents · downloads on one row, clipped so a long contents list can't ruin the list's alignment.</summary>
    Control ModCardMeta(CommunityMod mod)
    {
        var row = new HBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill, MouseFilter = MouseFilterEnum.Ignore };
        row.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(10f)));
        var contents = UiKit.SansLabel(ContentsLine(mod.Contents), 11, AppTheme.TextSecondary);
        contents.VerticalAlignment = VerticalAlignment.Center;
        row.AddChild(contents);
        row.AddChild(MetaStat(LucideIcons.Download, CompactCount(mod.Downloads)));
        // ClipHost wraps the row so it clips overflow instead of growing the list row.
        return ClipHost(row);
    }

    /// <summary>The card's install key: a labeled keycap on the grid card, a glyph keycap on the
    /// list card. It takes its own press; an installed mod's key opens detail. State lives in the tooltip;
    /// installed is the one colored state.</summary>
    Button ModInstallKey(CommunityMod mod, bool labeled = false)
    {
        // Both buttons are created with a null action, and the press is handled by the Pressed
        // handler below.
        var key = labeled
            ? UiKit.OutlinedButton(KeyLegend(ModState(mod), true), null!)
            : UiKit.IconButton(LucideIcons.Download, null!);
        // Stop makes the key consume its own click, so pressing it does not also open the card's
        // details.
        key.MouseFilter = MouseFilterEnum.Stop;
        ShowModKeyState(key, mod, labeled);
        // Registering the key lets ShowModKeysState refresh its text, tooltip and color after an
        // install or update.
        _modKeys.Add((key, mod, labeled));
        key.Pressed += () =>
        {
            // State is read at press time, not when the card was built, so a key whose mod was
            // installed meanwhile opens details instead of installing again.
            var state = ModState(mod);
            if (state == ModInstallState.Ready) { OpenModDetails(mod); return; }
            // Installing and updating share this path, with the pressed key passed to InstallMod.
            InstallMod(mod, key, null);
        };
        return key;
    }

    /// <summary>Glyph for the unlabeled keycap; the labeled keycap spells the state out instead.</summary>
    static string KeyLegend(ModInstallState state, bool labeled) => state switch
    {
        ModInstallState.Ready => labeled ? Loc.T("INSTALLED") : LucideIcons.Check,
        ModInstallState.Update => labeled ? Loc.T("UPDATE") : LucideIcons.ArrowUp,
        _ => labeled ? Loc.T("INSTALL") : LucideIcons.Download,
    };

    void ShowModKeyState(Button key, CommunityMod mod, bool labeled)
    {
        var state = ModState(mod);
        string text = KeyLegend(state, labeled);
        // Text is assigned only when it differs, which avoids needless relayout on repeated
        // refreshes.
        if (key.Text != text) key.Text = text;
        key.TooltipText = KeyTooltip(mod, state);
        // Only installed wears the Success color; install/update stay readable on the nebula wash.
        if (state == ModInstallState.Ready)
        {
            UiThemeBinding.AddUiColorOverride(key, "font_color", AppTheme.Success);
            UiThemeBinding.AddUiColorOverride(key, "font_hover_color", AppTheme.Success);
        }
        else if (labeled)
        {
            UiThemeBinding.AddUiColorOverride(key, "font_color", AppTheme.TextPrimary);
            UiThemeBinding.AddUiColorOverride(key, "font_hover_color", AppTheme.TextPrimary);
        }
        else
        {
            key.RemoveThemeColorOverride("font_color");
            key.RemoveThemeColorOverride("font_hover_color");
        }
    }

    void ShowModKeysState()
    {
        // Keys freed with a discarded list are skipped by the instance-validity check.
        foreach (var (key, mod, labeled) in _modKeys)
            if (GodotObject.IsInstanceValid(key)) ShowModKeyState(key, mod, labeled);
    }

    /// <summary>
    /// The tooltip spells out the state: the installed version, the version change for an update,
    /// or the archive size before installing.
    /// </summary>
    string KeyTooltip(CommunityMod mod, ModInstallState state) => state switch
    {
        ModInstallState.Ready => Loc.F("Installed (v{0})", InstalledVersion(mod.PackageId)),
        ModInstallState.Update => Loc.F("Update v{0} to v{1}", InstalledVersion(mod.PackageId), mod.Version),
        _ => Loc.F("Install ({0})", CommunityClient.SizeText(mod.ArchiveBytes)),
    };

    CommunityPreviewPlate ModPreviewPlate(CommunityMod mod, int glyphSize)
    {
        var nebula = CommunityPreviewSurface();
        // The same nebula surface is used for the plate's top and bottom.
        var thumb = new CommunityPreviewPlate { Top = nebula, Bottom = nebula };
        var image = new TextureRect
        {
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
            MouseFilter = MouseFilterEnum.Ignore,
        };
        image.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        var fallback = new CenterContainer { MouseFilter = MouseFilterEnum.Ignore };
        fallback.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        fallback.AddChild(UiKit.IconLabel(ModGlyph(mod.Contents), glyphSize, AppTheme.TextDim));
        // The fallback glyph is a child of the image and covers it until a decoded preview arrives
        // and hides the glyph.
        image.AddChild(fallback);
        thumb.AddChild(image);
        // Mods whose Id starts with "demo-" never request a preview and keep the glyph.
        if (!mod.Id.StartsWith("demo-")) LoadModPreview(mod, image, fallback);
        return thumb;
    }

    /// <summary>The icon-well glyph: a package for parts, an orbit ring for planets/systems, a sparkle for an appearance pack, a puzzle piece otherwise.</summary>
    static string ModGlyph(CommunityModContents contents)
    {
        // Checks run in order, so a mod with both parts and planets shows the package glyph.
        if (contents.Parts > 0) return LucideIcons.Package;
        if (contents.Bodies > 0 || contents.Systems > 0 || contents.ReplacesSolarSystem) return LucideIcons.Orbit;
        // An appearance pack is any mix of skins, styles or shaders, and the puzzle piece covers
        // everything else.
        return contents.Skins + contents.Styles + contents.Shaders > 0 ? LucideIcons.Sparkles : LucideIcons.Puzzle;
    }

    /// <summary>The mod's own thumbnail over the preview well;
    /// keeps the glyph when the preview is missing, vanishes, or fails like any Community image.</summary>
    async void LoadModPreview(CommunityMod mod, TextureRect target, Control fallback)
    {
        try
        {
            // The request uses the scene's cancellation token, so it can be cancelled along with
            // the scene's other Community requests.
            var bytes = await _client.ModPreviewAsync(mod, _cancel.Token);
            // The card may have been freed while the download was running, so the target is
            // checked before any more work is done.
            if (!GodotObject.IsInstanceValid(target)) return;
            // Decoding runs on the thread pool. A null result keeps the glyph showing.
            var image = await Task.Run(() => DecodePreview(bytes));
            if (image == null || !GodotObject.IsInstanceValid(target)) return;
            // The decoded image becomes the texture, and the glyph is hidden only after that
            // succeeds.
            target.Texture = ImageTexture.CreateFromImage(image);
            fallback.Visible = false;
        }
        catch { }
    }
}
