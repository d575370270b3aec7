/*
 * Builds the Mods Library view: a list of installed mods as row cards, plus a tools modal, an
 * export of stock textures and collider authoring for stock parts. Refresh shows a cached scan at
 * once, or shows a loading label and awaits an asynchronous scan. A request counter,
 * _refreshRequest, drops results that a later refresh has superseded. Hand-offs returning from the
 * body studio and the engine lab are read once and lead back to the draft or star-system editor;
 * the engine lab's flame is first patched into the saved draft part. RefreshResponsiveLayout
 * reapplies theme and layout, then reopens whatever editors and warnings were open.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using Godot;
using GarleZa.Core.Assets;
using GarleZa.Core.Rocket;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Engine;
using GarleZa.Engine.Audio;
using GarleZa.Mods;
using GarleZa.Mods.Codec;

namespace GarleZa.UI;

/// <summary>Mods Library body: the mod list, the editor hand-offs, save-apply confirm. Presentation lives on <see cref="ModsScreen"/>.</summary>
internal sealed partial class ModsScreenController
{
    /// <summary>
    /// Reapplies the layout that depends only on theme scale and form factor.
    /// RefreshResponsiveLayout calls it after AppTheme.ApplyTo, so the values it reads from
    /// AppTheme are current.
    /// </summary>
    private void ApplyStaticLayout()
    {
        // All four margins are zeroed on the root and the view slot, so the page's padding comes
        // only from MenuPage.ApplyHostMargins on the catalog margin and on the slot's margin
        // children.
        foreach (string key in new[] { "margin_left", "margin_right", "margin_top", "margin_bottom" })
        {
            _rootMargin.AddThemeConstantOverride(key, 0);
            _viewSlot?.AddThemeConstantOverride(key, 0);
        }
        MenuPage.ApplyHostMargins(_catalogMargin);
        if (_viewSlot is not null)
        {
            // Only the slot's direct, non-internal children are visited; a MarginContainer nested
            // deeper gets no host margins.
            foreach (Node child in _viewSlot.GetChildren(includeInternal: false))
            {
                if (child is MarginContainer margin)
                {
                    MenuPage.ApplyHostMargins(margin);
                }
            }
        }
        _modsBox.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(8f)));
        // Compact or mobile layouts stretch each footer button and left-align the flow, so the
        // buttons wrap into full-width rows. Otherwise they shrink and pack toward the right edge.
        bool stack = AppTheme.IsCompact || AppTheme.IsMobile;
        foreach (Button button in new[] { _importButton, _toolsButton, _newModButton })
        {
            button.SizeFlagsHorizontal = stack ? Control.SizeFlags.ExpandFill : Control.SizeFlags.ShrinkEnd;
        }
        _footerFlow.Alignment = stack ? FlowContainer.AlignmentMode.Begin : FlowContainer.AlignmentMode.End;
        int footerGap = Mathf.RoundToInt(AppTheme.S(12f));
        _footerFlow.AddThemeConstantOverride("h_separation", footerGap);
        _footerFlow.AddThemeConstantOverride("v_separation", footerGap);
        _summary.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        // The summary is seeded only when it is blank, so a status message that an action already
        // set survives a layout refresh.
        if (string.IsNullOrWhiteSpace(_summary.Text))
        {
            _summary.Text = Loc.T("Mods live as plain folders: edit, share, or pack them as .spacemod");
        }
    }

    private void ConsumeBodyStudioResult()
    {
        // Both consume calls run before the draft check, so a return without a draft id still
        // reads the system id. A draft id that no longer resolves shows nothing and leaves the
        // current view.
        string draftId = BodyStudioHandoff.ConsumeReturnDraftId();
        string systemId = BodyStudioHandoff.ConsumeReturnSystemId();
        if (draftId is null)
        {
            return;
        }
        InstalledMod mod = FindDraft(draftId);
        if (mod is null)
        {
            return;                                        // the draft is gone; leave the shell
        }
        // A system id means the return came from editing a star system, so that editor reopens
        // instead of the catalog editor.
        if (systemId is not null)
        {
            ShowStarSystemEditor(draftId, systemId);       // the star that was being edited
        }
        else
        {
            ShowDraftEditor(mod);                          // back to the catalog editor (FR-014)
        }
    }

    /// <summary>Consume a returning Engine Lab hand-off and apply its flame:
    /// patch the saved draft part's `flame` block, toast the result, then reopen
    /// the draft editor.</summary>
    private void ConsumeEngineLabResult()
    {
        if (!EngineLabHandoff.Active)
        {
            return;                                        // ordinary catalog activation
        }
        // Every hand-off value is copied into a local before Clear. The hand-off is therefore
        // spent even when the draft lookup below fails, and a later activation returns early at
        // the Active check.
        string draftId = EngineLabHandoff.ReturnDraftId;
        string partId = EngineLabHandoff.FocusEngineId;
        PartChoice? editorChoice = EngineLabHandoff.EditorChoice;
        FlameStyle style = EngineLabHandoff.ResultStyle;
        // kind names the JSON block that receives the flame: "rcs" when the lab edited RCS,
        // otherwise "engine".
        string kind = EngineLabHandoff.EditRcs ? "rcs" : "engine";
        EngineLabHandoff.Clear();
        InstalledMod mod = FindDraft(draftId);
        if (mod is null)
        {
            return;                                        // the draft is gone; leave the shell
        }
        // With no style or no part id nothing is written, but the draft editor still reopens
        // below.
        if (style is not null && partId is not null)
        {
            JsonArray parts = mod.Manifest.Parts;
            for (int i = 0; i < parts.Count; i++)
            {
                // Each part is deep-cloned and edited as a copy. The manifest array is not changed
                // in place here; the edited copy is written back through SaveDraftRawArrayItem at
                // index i.
                JsonObject part = parts[i].AsObject().DeepClone().AsObject();
                if (JsonString(part, "id") != partId)
                {
                    continue;
                }
                JsonObject target = part;                  // non-scaling parts keep the flame at their root
                // An editor choice moves the flame into a nested entry. A VariantId picks the
                // variants entry with a matching key; otherwise the sizes entry whose width and
                // height both equal the choice. For example, width 2 and height 1 match only a
                // sizes entry holding exactly those two numbers. With no match, continue moves on
                // to later parts, so nothing is saved and no summary is set.
                if (editorChoice is { } selected)
                {
                    JsonObject variant = selected.VariantId is null
                        ? (part["sizes"] as JsonArray)?.OfType<JsonObject>().FirstOrDefault(v =>
                            v["width"]?.GetValue<double>() == selected.Width
                            && v["height"]?.GetValue<double>() == selected.Height)
                        : (part["variants"] as JsonArray)?.OfType<JsonObject>().FirstOrDefault(v =>
                            JsonString(v, "key") == selected.VariantId);
                    if (variant is null)
                    {
                        continue;                          // the paint variant vanished; leave the part alone
                    }
                    target = variant;                      // size/variant-scoped flame
                }
                // A missing block is created only inside a size or variant entry. At the part root
                // a missing block stops the loop with a message instead.
                JsonObject block = target[kind] as JsonObject;
                if (block is null && !ReferenceEquals(target, part))
                {
                    target[kind] = block = new JsonObject();
                }
                if (block is null)
                {
                    _summary.Text = Loc.F("Flame not saved: {0} has no {1} block.", partId, kind);
                    break;                                 // e.g. a decoupler has no engine block
                }
                block["flame"] = PartDefCodec.FlameToJson(style);
                // The whole cloned part is saved at its original index as a draft "part" item. The
                // draft is then looked up again, so the editor opens on the mod returned after the
                // save, not the one fetched before it.
                SaveDraftRawArrayItem(draftId, "part", part, i);
                _summary.Text = Loc.F("Flame saved to {0}.", partId);
                break;
            }
        }
        InstalledMod reloaded = FindDraft(draftId);
        if (reloaded is not null)
        {
            ShowDraftEditor(reloaded);
        }
    }

    public void RefreshResponsiveLayout()
    {
        // The JSON editor session and the save warning are read into locals before anything is
        // rebuilt. The reopen steps below then use what was open when the call began, whatever the
        // rebuild calls do to those fields.
        string saveWarning = _saveApplyWarning;
        JsonItemEditorSession jsonEditor = _jsonItemEditor;
        AppTheme.ApplyTo(_host);
        ApplyStaticLayout();
        if (_newModColumn is not null)
        {
            _newModColumn.CustomMinimumSize = new Vector2(UiKit.MenuColumnWidth(), 0f);
        }
        // The list refreshes only once its container exists.
        if (_modsBox is not null)
        {
            Refresh();
        }
        // The draft editor reopens only when RebuildDeepSkyEditor returns false and the draft it
        // showed still exists.
        if (!RebuildDeepSkyEditor() && _draftEditorId is not null)
        {
            InstalledMod mod = FindDraft(_draftEditorId);
            if (mod is not null)
            {
                ShowDraftEditor(mod);
            }
        }
        if (_partEditor is { } part)
        {
            // Re-navigate the in-flight part session at its (possibly new) size
            // class, preserving the same PartEditDraft state.
            ShowPartEditor(part.DraftId, part.ExistingJson, part.Index, part.State,
                null, part.StockOverride, part.CopySource);
        }
        // The captured session is passed back in, so the reopened JSON editor carries on that
        // session's state.
        if (jsonEditor is not null)
        {
            ShowDraftItemJsonEditor(jsonEditor.DraftId, jsonEditor.Kind, jsonEditor.Index, jsonEditor);
        }
        if (saveWarning is not null)
        {
            ShowSaveApplyWarning(saveWarning);
        }
    }

    /// <summary>
    /// Adds an expanding keycap button. Primary buttons use the primary chrome and no outline;
    /// others are outlined. The 48-high minimum goes through AppTheme.TouchMin.
    /// </summary>
    private static void AddListAction(Container parent, string text, float minWidth, System.Action action,
        bool primary = false)
    {
        HudButton button = new()
        {
            Text = text,
            Cut = 2f,
            Outlined = !primary,
            Accent = null,
            ChromeVariant = primary ? KeycapChrome.Variant.Primary : KeycapChrome.Variant.Default,
            CustomMinimumSize = AppTheme.TouchMin(new Vector2(minWidth, 48f)),
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
        };
        button.AddThemeFontSizeOverride("font_size", AppTheme.FontSize(13));
        // With no UiAudio instance the click sound is skipped, but the action still runs.
        button.Pressed += () => { UiAudio.Instance?.PlayClick(); action(); };
        parent.AddChild(button);
    }

    private void ShowModTools()
    {
        // Every row frees this modal before running its action, so the tools modal is gone when
        // the next view opens. Tapping the backdrop also closes it.
        UiModal modal = UiModal.Open(_host, Loc.T("MOD TOOLS"), 420f, showClose: true);
        modal.CloseOnBackdropTap = true;
        modal.Content.AddChild(UiKit.ActionRow(LucideIcons.Puzzle, Loc.T("Use mods in a Sandbox"),
            () => { modal.QueueFree(); ShowSandboxPicker(null); }));
        // Texture export is offered only on desktop, where a folder is chosen through
        // NativeFilePicker.OpenDirectory.
        if (AppTheme.IsDesktop)
        {
            modal.Content.AddChild(UiKit.ActionRow(LucideIcons.Save, Loc.T("Export stock game textures"),
                () =>
                {
                    modal.QueueFree();
                    OpenTextureExportDialog();
                }));
        }
        // Debug-build pedagogy, not a toggle: hidden entirely in shipped builds.
        if (OS.IsDebugBuild())
        {
            modal.Content.AddChild(UiKit.ActionRow(LucideIcons.Triangle, Loc.T("Edit stock part colliders"),
                () =>
                {
                    modal.QueueFree();
                    ShowStockColliderPicker();
                }));
        }
    }

    private void OpenTextureExportDialog()
    {
        UiAudio.Instance?.PlayClick();
        NativeFilePicker.OpenDirectory(
            _host,
            Loc.T("Choose a folder for the stock texture export"),
            ExportStockTextures,
            error => ShowMessage(Loc.T("EXPORT FAILED"), error));
    }

    private void ExportStockTextures(string destination)
    {
        try
        {
            string root = System.IO.Path.Combine(destination, "GarleZa-Textures");
            int exported = 0;
            foreach ((string relativePath, byte[] bytes) in EnumerateTextureResources("res://assets"))
            {
                string target = System.IO.Path.Combine(root, relativePath);
                string directory = System.IO.Path.GetDirectoryName(target);
                // CreateDirectory does nothing when the folder already exists, so each file can
                // ensure its own parent folder.
                System.IO.Directory.CreateDirectory(directory);
                System.IO.File.WriteAllBytes(target, bytes);
                exported++;
            }
            _summary.Text = Loc.F("Exported {0} stock textures to {1}.", exported, root);
        }
        catch (Exception ex)
        {
            // Any exception ends the export at the current file and shows a message instead of the
            // count. Files already written stay on disk.
            ShowMessage(Loc.T("TEXTURE EXPORT FAILED"), ex.Message);
        }
    }

    /// <summary>Lazily walk the `res://` image files in ordinal order, files before
    /// subdirectories. Only image extensions are exported, and empty reads are skipped.</summary>
    private static IEnumerable<(string RelativePath, byte[] Bytes)> EnumerateTextureResources(string directory)
    {
        // A directory that cannot be opened yields nothing rather than throwing, which also ends
        // that branch of the recursion.
        DirAccess dir = DirAccess.Open(directory);
        if (dir is null)
        {
            yield break;
        }
        foreach (string file in OrdinalListing.Sort(dir.GetFiles()))
        {
            string extension = System.IO.Path.GetExtension(file).ToLowerInvariant();
            if (extension is ".png" or ".jpg" or ".jpeg" or ".webp" or ".svg")
            {
                string resourcePath = $"{directory.TrimEnd('/')}/{file}";
                byte[] bytes = FileAccess.GetFileAsBytes(resourcePath);
                if (bytes.Length > 0)
                {
                    yield return (resourcePath["res://".Length..], bytes);
                }
            }
        }
        foreach (string subdirectory in OrdinalListing.Sort(dir.GetDirectories()))
        {
            // Nested results are yielded again one by one, so an item passes up through every
            // level of folders above it.
            foreach ((string relativePath, byte[] bytes) in EnumerateTextureResources(
                $"{directory.TrimEnd('/')}/{subdirectory}"))
            {
                yield return (relativePath, bytes);
            }
        }
    }

    /// <summary>Pick any stock part to author its collider. Selecting an entry opens a
    /// <see cref="ColliderEditor"/> that saves into the part's source <c>part.json</c>.</summary>
    private void ShowStockColliderPicker()
    {
        UiAudio.Instance?.PlayClick();
        UiModal overlay = OpenEditorModal(Loc.T("STOCK PART COLLIDERS"), out VBoxContainer panel, 520, 600);
        Label hint = UiKit.SansLabel(
            Loc.T("Pick a stock part to draw its collider + COM. Saves into the part's source part.json."),
            11, AppTheme.TextSecondary);
        hint.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        panel.AddChild(hint);
        VBoxContainer list = new() { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        list.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(4f)));
        panel.AddChild(list);
        // A copy of Catalogs.Parts is sorted by ordinal id, so the list order is stable whatever
        // order the catalog holds.
        List<PartDef> sorted = new(Catalogs.Parts);
        sorted.Sort((a, b) => string.CompareOrdinal(a.Id, b.Id));
        foreach (PartDef def in sorted)
        {
            PartDef captured = def;
            // A part counts as authored only if its collider has geometry; a collider without
            // geometry still shows as needing one.
            bool hasCollider = captured.Collider is { HasGeometry: true };
            PanelContainer row = UiKit.DetailActionRow(
                LucideIcons.Package,
                captured.Name.Length > 0 ? captured.Name : captured.Id,
                captured.Id,
                () =>
                {
                    overlay.QueueFree();
                    // _modal is cleared only if it still points at this overlay, so a different
                    // modal tracked there is left alone.
                    if (ReferenceEquals(_modal, overlay))
                    {
                        _modal = null;
                    }
                    OpenStockColliderEditor(captured);
                },
                status: hasCollider ? Loc.T("COLLIDER AUTHORED") : Loc.T("NEEDS COLLIDER"),
                statusTint: hasCollider ? AppTheme.Success : AppTheme.Warning);
            list.AddChild(row);
        }
        AddEditorCancelAction(overlay, Loc.T("CLOSE"), null);
    }

    /// <summary>Open the collider+COM editor for a stock part on the scene root; the
    /// outcome of a write is reported on the summary line.</summary>
    private void OpenStockColliderEditor(PartDef def)
    {
        // The callback reports success, or the writer's error text, on the summary line. The
        // success text asks for a restart because nothing here reloads the PartDef after the
        // write.
        ColliderEditor editor = new(def, (spec, com) =>
        {
            if (StockPartColliderWriter.Write(def.Id, spec, com, out string error))
            {
                _summary.Text = Loc.F("Wrote collider for \"{0}\". Restart to reload.", def.Id);
            }
            else
            {
                _summary.Text = Loc.F("Collider write failed: {0}", error);
            }
        }, null, true, null);
        // The editor is parented to the scene tree root, not to the host, so it sits outside this
        // screen's node hierarchy.
        _host.GetTree().Root.AddChild(editor);
    }

    /// <summary>The editor-row card style: a translucent surface fill with a tinted
    /// 1px border, padded content and cut corners.</summary>
    private static StyleBoxFlat ModRowStyle(UiColor tint, float fillAlpha, float borderAlpha)
    {
        // Fill alpha is 0.6 plus fillAlpha; for example, fillAlpha 0.2 gives a surface alpha of
        // 0.8. The border uses the tint at borderAlpha.
        return UiKit.RoundBox(AppTheme.WithA(AppTheme.Surface, 0.6f + fillAlpha), AppTheme.WithA(tint, borderAlpha),
            1, 14f, 10f, null, 0f, 2f);
    }

    /// <summary>Add a glyph-only icon button with a hover tooltip; <paramref name="expand"/>
    /// stretches it across its row.</summary>
    private Button AddIconButton(Container parent, string icon, string tooltip, UiColor tint, System.Action action,
        bool expand = false, float side = 44f, int fontSize = 18)
    {
        Button button = UiKit.IconButton(icon, action, side);
        button.TooltipText = tooltip;
        // 18 is the default font size, so only other sizes get an override.
        if (fontSize != 18)
        {
            button.AddThemeFontSizeOverride("font_size", AppTheme.FontSize(fontSize));
        }
        if (expand)
        {
            // Expanding sets the minimum width to zero, keeps only the touch-adjusted height, and
            // lets the row stretch the button.
            button.CustomMinimumSize = AppTheme.TouchMin(new Vector2(0f, side));
            button.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        }
        parent.AddChild(button);
        return button;
    }

    // ---------------------------------------------------------------- list ---

    private void Refresh()
    {
        // Each refresh takes a new request number. Async and progressive work compare it against
        // _refreshRequest, so a later refresh stops an earlier one's results from being shown.
        int request = ++_refreshRequest;
        // A cached scan is shown synchronously, with no loading placeholder.
        if (_store.IsScanCached)
        {
            ShowLibrary(_store.Scan());
            return;
        }
        ClearRows();
        _summary.Text = Loc.T(LibrarySummary);
        Label loading = UiKit.MonoLabel(Loc.T("loading mods…"), 12, AppTheme.TextSecondary);
        loading.HorizontalAlignment = HorizontalAlignment.Center;
        _modsBox.AddChild(loading);
        // ShowLibraryWhenRead is async void, so Refresh returns while the scan is still running.
        ShowLibraryWhenRead(request);
    }

    private async void ShowLibraryWhenRead(int request)
    {
        LibraryScan scan;
        try
        {
            // Only IO and access errors are caught here, and they become a single unreadable row
            // for "mods". Other exceptions escape the async void method.
            scan = await _store.ScanAsync();
        }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException)
        {
            // After the await, the host may have been freed or a newer refresh started. In either
            // case the result is dropped and nothing is touched.
            if (!GodotObject.IsInstanceValid(_host) || request != _refreshRequest)
            {
                return;
            }
            ClearRows();
            _modsBox.AddChild(BuildUnreadableRow("mods", ex.Message));
            return;
        }
        if (!GodotObject.IsInstanceValid(_host) || request != _refreshRequest)
        {
            return;
        }
        ShowLibrary(scan);
    }

    private void ClearRows()
    {
        // QueueFree defers deletion to the end of the frame, so the old rows remain children until
        // then.
        foreach (Node child in _modsBox.GetChildren())
        {
            child?.QueueFree();
        }
    }

    /// <summary>The line under the catalogue while no action has anything newer to say.</summary>
    private const string LibrarySummary = "Mods live as plain folders: edit, share, or pack them as .spacemod";

    private void ShowLibrary(LibraryScan scan)
    {
        ClearRows();
        // _mods holds a copy of the scan's list. Unreadable folders are listed above the mods.
        _mods = new List<InstalledMod>(scan.Mods);
        _summary.Text = Loc.T(LibrarySummary);
        System.Collections.Generic.IReadOnlyList<(string Folder, string Reason)> unreadable = scan.Unreadable;
        foreach ((string folder, string reason) in unreadable)
        {
            _modsBox.AddChild(BuildUnreadableRow(folder, reason));
        }
        if (_mods.Count == 0)
        {
            if (unreadable.Count > 0)
            {
                // The unreadable rows ARE the empty state; suffix noise only repeats the summary.
                return;
            }
            Label none = UiKit.MonoLabel(Loc.T("no mods installed"), 12, AppTheme.TextSecondary);
            none.HorizontalAlignment = HorizontalAlignment.Center;
            _modsBox.AddChild(none);
            return;
        }
        // Locals pin this list and request number. The progressive builder works on this list and
        // stops once another refresh bumps _refreshRequest.
        List<InstalledMod> mods = _mods;
        int request = _refreshRequest;
        AddRowsProgressively(_modsBox, mods.Count, i => BuildRow(mods[i]), () => request == _refreshRequest, null, 6);
    }

    private static Control BuildUnreadableRow(string folder, string reason)
    {
        PanelContainer card = UiKit.RowCard();
        card.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        Label lbl = UiKit.SansLabel(Loc.F("{0} did not load: {1}", folder, reason), 11, AppTheme.Caution);
        lbl.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        lbl.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        card.AddChild(lbl);
        return card;
    }

    /// <summary>
    /// Builds one mod card in one of two layouts, chosen by UiKit.StackFormFields, using the same
    /// controls in both. USE opens the sandbox picker for this mod's id, the pencil opens the draft
    /// editor, and the ellipsis opens the mod actions.
    /// </summary>
    private Control BuildRow(InstalledMod mod)
    {
        // Mod rows pin the touch floor like a menu button.
        PanelContainer card = UiKit.RowCard();
        card.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        card.CustomMinimumSize = AppTheme.TouchMin(new Vector2(0f, 64f));
        bool stack = UiKit.StackFormFields;

        Button play = UiKit.DialogButton(Loc.T("USE"), () => ShowSandboxPicker(mod.Manifest.Id));
        play.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
        play.TooltipText = Loc.T("Choose a Sandbox and select mods");
        // A decorative badge, not a control: it ignores the mouse.
        // Flush left inside the card's content margin, vertically centred.
        PanelContainer iconWrap = new() { CustomMinimumSize = AppTheme.Size(42f, 42f), SizeFlagsVertical = Control.SizeFlags.ShrinkCenter, MouseFilter = Control.MouseFilterEnum.Ignore };
        iconWrap.AddThemeStyleboxOverride("panel", new StyleBoxEmpty());
        // Puzzle piece, not the generic package glyph: a mod is a content bundle,
        // and the package icon already means "rocket part" elsewhere.
        Label iconLabel = UiKit.IconLabel(LucideIcons.Puzzle, 18, AppTheme.TextSecondary);
        iconLabel.HorizontalAlignment = HorizontalAlignment.Center;
        iconLabel.VerticalAlignment = VerticalAlignment.Center;
        iconWrap.AddChild(iconLabel);

        Label name = UiKit.HeadingLabel(mod.Manifest.Name, 14, AppTheme.TextPrimary);
        name.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
        // With no author the suffix stays empty, so the meta line ends after the world count, for
        // example "v1.0 · 3 rocket parts · 1 world".
        string by = mod.Manifest.Author.Length > 0 ? Loc.F(" · by {0}", mod.Manifest.Author) : "";
        int worldCount = mod.Manifest.CountWorlds();
        Label meta = UiKit.SansLabel(
            Loc.F("v{0} · {1} · {2}{3}", mod.Manifest.Version,
                Loc.P(mod.Manifest.Parts.Count, "{0} rocket part", "{0} rocket parts"),
                Loc.P(worldCount, "{0} world", "{0} worlds"), by), 12, AppTheme.TextSecondary);
        meta.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
        // Edit and More actions: glyph-only tools set apart from the main action.
        Button edit_button = UiKit.IconButton(LucideIcons.Pencil, () =>
        {
            UiAudio.Instance?.PlayClick();
            ShowDraftEditor(mod);
        }, 44f);
        edit_button.TooltipText = Loc.T("Edit");
        Button more = UiKit.IconButton(LucideIcons.Ellipsis, () => ShowModActions(mod), 44f);
        more.TooltipText = Loc.T("More actions");
        // PLAY matches the row's EDIT/⋯ height — the action set reads as one tool row.
        play.CustomMinimumSize = new Vector2(play.CustomMinimumSize.X, edit_button.CustomMinimumSize.Y);

        if (stack)
        {
            // Small windows must preserve the metadata width. Put the tools beside
            // the name and the main action on its own row so they can never
            // compress the identity text or bleed past the card.
            VBoxContainer body = new() { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
            body.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(4f)));
            card.AddChild(body);
            HBoxContainer identity = new() { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
            identity.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(14f)));
            name.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
            name.VerticalAlignment = VerticalAlignment.Center;
            identity.AddChild(iconWrap);
            identity.AddChild(name);
            HBoxContainer actions = new() { SizeFlagsVertical = Control.SizeFlags.ShrinkCenter };
            actions.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(8f)));
            actions.AddChild(edit_button);
            actions.AddChild(more);
            identity.AddChild(actions);
            body.AddChild(identity);
            meta.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
            body.AddChild(meta);
            body.AddChild(UiKit.Spacer(4f));
            // USE sits on its own full-width row.
            play.Text = Loc.T("USE IN SANDBOX");
            play.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
            body.AddChild(play);
        }
        else
        {
            HBoxContainer row = new() { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
            row.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(14f)));
            card.AddChild(row);
            row.AddChild(iconWrap);
            VBoxContainer nameCol = new() { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
            nameCol.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(2f)));
            nameCol.AddChild(name);
            nameCol.AddChild(meta);
            row.AddChild(nameCol);
            // USE trails the metadata, ahead of the Edit/⋯ tools.
            row.AddChild(play);
            row.AddChild(edit_button);
            row.AddChild(more);
        }
        // Warn about a legacy id in the row's text column.
        if (mod.IdentityError is not null)
        {
            Label warning = UiKit.SansLabel(Loc.F("Legacy id: {0}", mod.IdentityError), 10, AppTheme.Danger);
            warning.AutowrapMode = TextServer.AutowrapMode.WordSmart;
            // Appended to the stacked body, or in the wide layout to the name column,
            // which is the row's second child.
            if (card.GetChild(0, false) is VBoxContainer stackedBody)
            {
                stackedBody.AddChild(warning);
            }
            else if (card.GetChild(0, false) is HBoxContainer containerRow && containerRow.GetChild(1, false) is VBoxContainer nameCol)
            {
                nameCol.AddChild(warning);
            }
        }
        return card;
    }

}
