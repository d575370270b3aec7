using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Godot;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Engine;
using GarleZa.Engine.Audio;
using GarleZa.Persistence;
using Environment = System.Environment;
using String = System.String;

namespace GarleZa.UI;

internal sealed partial class BuilderController
{
    /// <summary>Flip one collision group (0-7) on the selected parts; turning it
    /// on joins the group, turning it off leaves it. A part never loses its last
    /// group. The edit goes through UpdateSelectedParts so undo covers it.</summary>
    public bool ToggleSelectedCollisionGroup(int group)
    {
        // Groups 0-7 map to one bit of the byte; group 3 gives 1 << 3 = 8.
        var bit = (byte)(1 << group);
        GridPart selected = _selectedInstanceId != null ? FindByInstanceId(_selectedInstanceId) : null;
        // The direction comes from the primary selected part alone, so every selected part is
        // switched the same way even when their groups differ. With no primary part the group is
        // switched on.
        bool enable = selected == null || (selected.CollisionGroups & bit) == 0;
        return UpdateSelectedParts(p =>
        {
            byte groups = enable
                ? (byte)(p.CollisionGroups | bit)
                : (byte)(p.CollisionGroups & ~bit);
            // Returning null keeps the part as it is: clearing its only group would leave it in
            // none, and an unchanged part would otherwise still count as an edit and push an undo
            // step.
            if (groups == 0 || groups == p.CollisionGroups) return null;
            // Every part whose groups change also welds its overlaps by group, so the groups
            // choose what it joins.
            return new GridPart(p) { CollisionGroups = groups, OverlapWeld = OverlapWeldMode.ByGroup };
        });
    }

    private bool UpdateSelectedParts(Func<GridPart, GridPart> update)
    {
        if (_selectedInstanceIds.Count == 0) return false;
        // Edits reach the mirror counterparts of the selected parts too.
        return UpdateParts(ExpandPartIdsWithMirrorCounterparts(_selectedInstanceIds), update);
    }

    // Applies `update` to the listed parts (every part when `targets` is null);
    // a null result leaves the part as it is. Touching a part of a locked import
    // rejects the whole edit. With `decalsFollow` the decals are recomputed to
    // follow the new parts.
    private bool UpdateParts(
        ISet<string> targets,
        Func<GridPart, GridPart> update,
        bool decalsFollow = false,
        IReadOnlyDictionary<int, string> layerNames = null)
    {
        bool changed = false;
        var parts = new List<GridPart>(_blueprint.Parts.Count);
        foreach (GridPart p in _blueprint.Parts)
        {
            // Parts outside `targets` get null and are copied across unchanged.
            var np = targets == null || targets.Contains(p.InstanceId) ? update(p) : null;
            if (np == null)
            {
                parts.Add(p);
                continue;
            }

            // This is checked only after `update` returned a new part, so a locked part that the
            // edit leaves alone does not block it. Returning here, before PushUndo, leaves the
            // blueprint and the undo stack untouched.
            if (IsLockedImportPart(p.InstanceId))
            {
                RejectLockedImportEdit();
                return false;
            }

            changed = true;
            parts.Add(np);
        }

        // Nothing changed: no undo step and no redraw.
        if (!changed) return false;

        // The undo snapshot is taken before `_blueprint` is replaced, so it holds the state from
        // before the edit.
        PushUndo();
        _blueprint = decalsFollow
            ? _blueprint.With(
                parts: parts,
                decals: DecalsFollowing(parts),
                layerNames: layerNames)
            : _blueprint.With(parts: parts, layerNames: layerNames);
        RefreshAll();
        _canvas.QueueRedraw();
        return true;
    }

    private string SelectedLayerLabel()
    {
        int? shared = null;
        foreach (string id in _selectedInstanceIds)
        {
            GridPart part = FindByInstanceId(id);
            if (part == null) continue;
            // Any two differing layers make the label "Mixed".
            if (shared is int already && already != part.Layer) return Loc.T("Mixed");
            shared = part.Layer;
        }
        // With no selected part found, layer 0's label is shown.
        return LayerLabel(shared ?? 0);
    }

    /// <summary>The selection's above-fairings flag, or null when every selected
    /// part is itself a fairing.</summary>
    private bool? SelectedAboveFairings() =>
        FirstSelectedPartWhere(d => d.Fairing == null) != null
            ? SelectedPartFlagEnabled(_selectedInstanceIds, d => d.Fairing == null, p => p.AboveFairings)
            : null;

    /// <summary>] and [ (or Page Up and Page Down): move the selected parts or
    /// decals a layer toward/back from the camera, returning whether the key
    /// was consumed. Plain steps one layer; Shift sends the selection to the
    /// very top or bottom. A decal selection is restacked unless decal draw
    /// mode is active; otherwise the selected parts move.</summary>
    private bool HandleLayerShortcut(InputEventKey key)
    {
        // A decal selection takes priority over a part selection unless decal draw mode is active.
        bool decals = _selectedDecalInstanceIds.Count > 0 && !IsDecalDrawModeActive;
        if (!decals && _selectedInstanceIds.Count == 0) return false;

        // Brackets are matched by physical key so the same key position works on any keyboard
        // layout; Page Up and Page Down are matched by their logical key.
        var k = key.PhysicalKeycode;
        bool toward;
        if (k == Key.Bracketright || key.Keycode == Key.Pageup) toward = true;
        else if (k == Key.Bracketleft || key.Keycode == Key.Pagedown) toward = false;
        else return false;

        if (decals)
        {
            if (RestackSelectedDecals(toward, key.ShiftPressed)) RebuildDecalSettingsPopup();
            // The key counts as consumed even when the restack changes nothing.
            return true;
        }
        if (key.ShiftPressed) MoveSelectedLayerToExtreme(toward);
        else ShiftSelectedLayer(toward ? 1 : -1);
        if (_partSettingsPopup != null) RebuildPartSettingsPopup();
        return true;
    }

    private int AddLayerSection(VBoxContainer root)
    {
        // Without a selection no section is added, and 0 is returned.
        if (_selectedInstanceIds.Count == 0) return 0;
        VBoxContainer section = AddDockSection(root, Loc.T("LAYER"), "LayerSection");
        section.TooltipText = Loc.T("Which overlapping part draws on top");
        var row = new HBoxContainer { Name = "LayerRow" };
        row.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(4f)));
        var name = UiKit.SansLabel(SelectedLayerLabel(), 13, AppTheme.TextPrimary);
        name.Name = "LayerName";
        name.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        name.VerticalAlignment = VerticalAlignment.Center;
        row.AddChild(name);
        // Hiding a layer lets a click reach the parts under it.
        bool desktop = AppTheme.IsDesktop;
        var hide = UiKit.IconButton(LucideIcons.EyeOff, () =>
        {
            UiAudio.Instance?.PlayClick();
            HideSelectedLayers();
        }, 40f);
        hide.Name = "LayerHide";
        hide.TooltipText = desktop
            ? TooltipKeys.Compose(Loc.T("Hide this layer to reach the parts under it"), "H")
            : Loc.T("Hide this layer");
        row.AddChild(hide);
        AddLayerStepKeys(row);
        VBoxContainer setting = SettingRow();
        setting.AddChild(row);
        section.AddChild(setting);

        // Only offered when the selection holds a part that is not a fairing.
        if (SelectedAboveFairings() is { } above)
        {
            var aboveToggle = UiToggle.Labeled(Loc.T("Above fairings"), above);
            aboveToggle.Name = "LayerAboveFairings";
            aboveToggle.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
            aboveToggle.TooltipText = Loc.T(
                "Draw over fairings and cargo bays. The part counts as outside the shell: it is never sealed in, and it stays on the shell when the payload leaves");
            aboveToggle.Toggled += _ =>
            {
                UiAudio.Instance?.PlayClick();
                if (ToggleSelectedAboveFairings()) RebuildPartSettingsPopup();
            };
            section.AddChild(aboveToggle);
        }

        row.TooltipText = desktop
            ? Loc.T("Higher layers draw on top. Alt+click picks the part underneath")
            : Loc.T("Higher layers draw on top");
        return 2;
    }

    private int AddCollisionGroupsSection(VBoxContainer root, bool colliderOn)
    {
        string selectedId = _selectedInstanceId;
        // The chips show the primary selected part's groups, which also decides the toggle
        // direction in ToggleSelectedCollisionGroup.
        if (selectedId == null || FindByInstanceId(selectedId) is not { } sp) return 0;
        VBoxContainer section = AddDockSection(root, Loc.T("GROUPS"), "CollisionGroupsSection");
        section.TooltipText = colliderOn
            ? Loc.T("Which other parts this part can touch or join")
            : Loc.T("Which parts this part joins");
        var chips = new GridContainer { Name = "CollisionGroupChips", Columns = 8, SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        int chipSep = Mathf.RoundToInt(AppTheme.S(AppTheme.IsPortrait ? 2f : 4f));
        chips.AddThemeConstantOverride("h_separation", chipSep);
        chips.AddThemeConstantOverride("v_separation", chipSep);
        for (int group = 0; group < 8; group++)
        {
            // A copy per pass, because C# `for` loops share one variable across closures; without
            // it every chip would toggle group 8.
            int captured = group;
            bool on = (sp.CollisionGroups & (1 << group)) != 0;
            // Group 0 is labelled A, group 7 H.
            var chip = UiKit.Chip((char)('A' + group) + "", on,
                () =>
                {
                    UiAudio.Instance?.PlayClick();
                    ToggleSelectedCollisionGroup(captured);
                    RebuildPartSettingsPopup();
                }, 14f);
            chip.Name = "CollisionGroup" + (char)('A' + group);
            chip.CustomMinimumSize = AppTheme.TouchMin(new Vector2(0f, FabSideTight));
            chip.TooltipText = Loc.F("Group {0}", (char)('A' + group));
            chips.AddChild(chip);
        }
        section.AddChild(chips);
        var note = UiKit.SansLabel(colliderOn
            ? Loc.T("Only parts sharing a group touch or join. Ground and water always collide.")
            : Loc.T("Collision is off: groups only choose which parts this joins."), 11, AppTheme.TextDim);
        note.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        note.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        section.AddChild(note);
        return 1;
    }

    /// <summary>One row per folder, then one per blueprint.</summary>
    private void BuildSavedRocketsPage(VBoxContainer page, UiModal modal, string filter, Action<string> filterChanged)
    {
        // === layout ====================================================
        //
        // At the library root: a search field and a `new folder` button above
        // the folder rows and the rocket rows. Inside a folder, a bar with
        // `back`, the folder's name and count, and its actions replaces the
        // `new folder` button. While a filter is set the rows are every match
        // in every folder.

        // === top bar: the library root's search + new folder ===========

        var topBar = new HBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        topBar.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(8f)));
        page.AddChild(topBar);
        var search = new LineEdit
        {
            PlaceholderText = Loc.T("Search saved rockets"),
            Text = filter,
        };
        UiKit.ApplySearchField(search, new Vector2(0f, PaletteCategoryKeyBaseWidth), 13);
        search.SizeFlagsVertical = Control.SizeFlags.ShrinkBegin;
        search.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        topBar.AddChild(search);
        var newFolder = UiKit.IconButton(LucideIcons.FolderPlus, null, PaletteCategoryKeyBaseWidth);
        newFolder.TooltipText = Loc.T("New folder");
        topBar.AddChild(newFolder);

        var copyError = UiKit.BodyLabel("", 11, AppTheme.Caution);
        copyError.Visible = false;
        page.AddChild(copyError);

        // === folder bar: back, the folder's identity, its gears ==========

        var folderBar = new HBoxContainer
        {
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            CustomMinimumSize = AppTheme.TouchMin(new Vector2(0f, 44f)),
            Visible = false,
        };
        folderBar.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(8f)));
        page.AddChild(folderBar);
        var back = UiKit.PlainIconButton(LucideIcons.ChevronLeft, null, 44f);
        back.TooltipText = Loc.T("All rockets");
        back.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
        folderBar.AddChild(back);
        folderBar.AddChild(FolderGlyph(LucideIcons.FolderOpen));

        var folderText = new VBoxContainer
        {
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            SizeFlagsVertical = Control.SizeFlags.ShrinkCenter,
            MouseFilter = Control.MouseFilterEnum.Ignore,
        };
        folderText.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(2f)));
        var folderTitle = UiKit.SansLabel("", 14, AppTheme.TextPrimary);
        folderTitle.AddThemeFontOverride("font", AppTheme.SansMediumFont);
        folderTitle.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
        folderText.AddChild(folderTitle);
        var folderCount = UiKit.SansLabel("", 12, AppTheme.TextSecondary);
        folderText.AddChild(folderCount);
        folderBar.AddChild(folderText);

        var folderMore = UiKit.PlainIconButton(LucideIcons.Ellipsis, null, 40f);
        folderMore.TooltipText = Loc.T("Folder actions");
        folderMore.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
        folderBar.AddChild(folderMore);

        var list = new VBoxContainer
        {
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            SizeFlagsVertical = Control.SizeFlags.ShrinkBegin,
        };
        list.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(4f)));
        page.AddChild(list);

        var folderRows = new VBoxContainer
        {
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            Visible = false,
        };
        folderRows.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(4f)));
        list.AddChild(folderRows);

        var rows = new VBoxContainer
        {
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            SizeFlagsVertical = Control.SizeFlags.ShrinkBegin,
        };
        rows.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(4f)));
        list.AddChild(rows);

        var status = UiKit.SansLabel("", 11, AppTheme.TextSecondary);
        status.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        status.Visible = false;
        page.AddChild(status);
        var empty = UiKit.EmptyState(
            LucideIcons.Rocket,
            Loc.T("No saved rockets yet"),
            Loc.T("Save a design from the top bar to find it here."));
        empty.Visible = false;
        page.AddChild(empty);

        var state = new SavedRocketsPage
        {
            Modal = modal,
            TopBar = topBar,
            Search = search,
            NewFolder = newFolder,
            FolderBar = folderBar,
            FolderTitle = folderTitle,
            FolderCount = folderCount,
            FolderRows = folderRows,
            Rows = rows,
            Status = status,
            Empty = empty,
            CopyError = copyError,
            Thumbnails = new BlueprintThumbnailQueue(modal, rows),
            Filter = filter.Trim(),
        };

        // Every keystroke refilters the rows already built and reports the
        // filter so a reopened page can restore it.
        search.TextChanged += text =>
        {
            // The filter is trimmed, so surrounding spaces neither narrow the search nor start
            // one.
            state.Filter = text.Trim();
            filterChanged(state.Filter);
            ApplySavedView(state);
        };
        newFolder.Pressed += () =>
            OpenFolderNameDialog(state, Loc.T("NEW FOLDER"), "", Loc.T("CREATE"), name =>
            {
                string folder = _store.CreateFolder(name);
                AfterFolderChange(state);
                FlashIssues(Loc.F("folder created: {0}", folder));
            });

        // "" is the library root.
        back.Pressed += () => OpenSavedFolder(state, "");
        folderMore.Pressed += () => ShowFolderMenu(state, _savedFolder, folderMore);

        BlueprintLibrary library = _store.LastLibrary;
        // A cached library fills the page at once; the rescan below then runs in every case.
        if (library != null) ShowSavedListings(state, library);
        else ShowSavedStatus(state, Loc.T("Loading saved rockets"));

        RescanSavedRockets(state);
    }

    /// <summary>Warm the listing cache off the main thread while the menu is
    /// still closed.</summary>
    private void PrewarmSavedRocketList()
    {
        if (_store.LastListings != null) return;
        // The store is read into a local so the background task keeps using the instance present
        // when it was scheduled.
        BlueprintStore store = _store;
        Task.Run(() =>
        {
            // A failed scan is dropped here; BuildSavedRocketsPage starts its own rescan whenever
            // the page opens.
            try { store.ScanLibrary(); }
            catch (IOException) { } catch (UnauthorizedAccessException) { }
        });
    }

    /// <summary>Whether two scans list the same rockets and folders in the
    /// same order.</summary>
    private static bool SameLibrary(BlueprintLibrary a, BlueprintLibrary b)
    {
        // Counts are compared first so the indexed loops below stay in range.
        if (a.Listings.Count != b.Listings.Count || a.Folders.Count != b.Folders.Count) return false;
        for (int i = 0; i < a.Listings.Count; i++)
            if (!a.Listings[i].Equals(b.Listings[i])) return false;
        for (int i = 0; i < a.Folders.Count; i++)
            if (a.Folders[i] != b.Folders[i]) return false;
        return true;
    }

    private static void ShowSavedStatus(SavedRocketsPage state, String text)
    {
        if (state.Status.Text != text) state.Status.Text = text;
        if (!state.Status.Visible) state.Status.Visible = true;
    }

    private void ShowSavedListings(SavedRocketsPage state, BlueprintLibrary library)
    {
        // A new request id retires any batch still adding rows for the
        // previous list.
        state.Request++;
        state.Library = library;
        // Built rows, queued thumbnails and row controls are cleared together so no old row
        // outlives the list it came from.
        state.Built.Clear();
        state.Thumbnails.Clear();
        ClearChildren(state.Rows);
        state.Status.Visible = false;
        RebuildSavedFolderRows(state);
        ApplySavedView(state);
        // An empty library still goes through ApplySavedView above, which shows the empty state.
        if (library.Listings.Count == 0) return;

        AddSavedRowsProgressively(state, state.Request);
    }

    /// <summary>When the new scan holds exactly the rockets already on screen,
    /// rebind the existing rows to the fresh listings instead of rebuilding
    /// them. Returns false when a full rebuild is needed.</summary>
    private bool TryFollowSavedLibrary(SavedRocketsPage state, BlueprintLibrary library)
    {
        BlueprintLibrary previous = state.Library;
        // Rebinding needs every listing already built; while rows are still being added in
        // batches, Built is shorter and a full rebuild is required.
        if (previous == null || previous.Listings.Count != library.Listings.Count
            || state.Built.Count != previous.Listings.Count) return false;
        var byName = new Dictionary<String, BlueprintListing>(StringComparer.Ordinal);
        foreach (BlueprintListing listing in library.Listings)
            if (!byName.TryAdd(listing.Name, listing)) return false;
        foreach (SavedRocketRow row in state.Built)
            if (!byName.ContainsKey(row.Listing.Name)) return false;

        // Rows keep their current positions; a new order in the scan is not applied to them.
        foreach (SavedRocketRow row in state.Built) row.Listing = byName[row.Listing.Name];
        state.Library = library;
        RebuildSavedFolderRows(state);
        ApplySavedView(state);
        return true;
    }

    /// <summary>After a folder change: apply the store's cached library at
    /// once, or rescan when there is none.</summary>
    private void AfterFolderChange(SavedRocketsPage state)
    {
        // Alive is false once the panel has closed; its controls must not be touched then.
        if (!state.Alive) return;
        BlueprintLibrary current = _store.LastLibrary;
        if (current != null)
        {
            if (!TryFollowSavedLibrary(state, current)) ShowSavedListings(state, current);
            return;
        }
        RescanSavedRockets(state);
    }

    private async void AddSavedRowsProgressively(SavedRocketsPage state, Int32 request)
    {
        // The list is read once; if Library is replaced, the request check after each frame ends
        // this loop.
        IReadOnlyList<BlueprintListing> listings = state.Library.Listings;
        // The first batch gets a larger budget; after that each frame adds a
        // smaller one.
        int primed = SavedRowsFirstBudget;
        for (int i = 0; i < listings.Count; i++)
        {
            // The budget is checked before each row, so the last row of a batch can take it below
            // zero; it is refilled, not carried over.
            if (primed <= 0)
            {
                // Thumbnails are started for rows added so far before this yields the frame.
                state.Thumbnails.Wake();
                await _host.ToSignal(_host.GetTree(), SceneTree.SignalName.ProcessFrame);
                // The panel may close, or a newer request may start, while this
                // waits a frame.
                if (request != state.Request || !state.Alive) return;
                primed = 16;
            }

            SavedRocketRow built = SavedRocketRowFor(state, listings[i]);
            state.Rows.AddChild(built.Row);
            state.Built.Add(built);
            // Visible rows cost more of the budget than hidden ones.
            primed -= built.Row.Visible ? 4 : 1;
        }

        // Runs only once every row exists, because a stale request or a closed panel returns
        // early.
        UpdateSavedStatus(state);
        state.Thumbnails.Wake();
    }

    private static bool NameMatches(SavedRocketsPage state, String name) =>
        name.Contains(state.Filter, StringComparison.OrdinalIgnoreCase);

    private bool SavedRowShows(SavedRocketsPage state, BlueprintListing listing)
    {
        // A search looks through every folder; otherwise only the browsed folder's rockets show,
        // and at the root that is the rockets with no folder.
        return state.Filter.Length > 0 ? NameMatches(state, listing.Name) : listing.Folder == _savedFolder;
    }

    /// <summary>Re-apply the search state and the root/folder visibility rules
    /// to rows that already exist; nothing below is reallocated.</summary>
    private void ApplySavedView(SavedRocketsPage state)
    {
        BlueprintLibrary library = state.Library;
        if (library == null) return;
        // If the folder being browsed no longer exists, fall back to the
        // library root.
        if (_savedFolder != "") _savedFolder = FolderNamed(library, _savedFolder) ?? "";

        // Counts are rebuilt from the listings each time, so folders with no listing get no entry
        // and read 0.
        state.Counts.Clear();
        foreach (BlueprintListing listing in library.Listings)
            state.Counts[listing.Folder] = state.Counts.GetValueOrDefault(listing.Folder) + 1;

        bool searching = state.Filter.Length > 0;
        bool insideFolder = !searching && _savedFolder != "";
        // An empty library shows the empty state instead of the top bar.
        bool empty = library.Listings.Count == 0 && library.Folders.Count == 0;

        SetVisible(state.TopBar, !empty);
        SetVisible(state.Empty, empty);
        // Inside a folder the folder bar replaces the `new folder` button.
        SetVisible(state.NewFolder, !insideFolder);
        SetVisible(state.FolderBar, insideFolder);
        if (insideFolder)
        {
            if (state.FolderTitle.Text != _savedFolder) state.FolderTitle.Text = _savedFolder;
            String count = FolderCountText(state.Counts.GetValueOrDefault(_savedFolder));
            if (state.FolderCount.Text != count) state.FolderCount.Text = count;
        }

        bool anyFolder = false;
        foreach (SavedFolderRow folderRow in state.Folders)
        {
            // Rows whose controls have been freed are skipped.
            if (!GodotObject.IsInstanceValid(folderRow.Row)) continue;
            // A search shows matching folders; otherwise folder rows show only at the library
            // root.
            bool shown = searching ? NameMatches(state, folderRow.Name) : _savedFolder == "";
            SetVisible(folderRow.Row, shown);
            anyFolder |= shown;
            String count = FolderCountText(state.Counts.GetValueOrDefault(folderRow.Name));
            if (folderRow.Details.Text != count) folderRow.Details.Text = count;
        }
        SetVisible(state.FolderRows, anyFolder);

        foreach (SavedRocketRow row in state.Built)
        {
            // Rows whose controls have been freed are skipped.
            if (!GodotObject.IsInstanceValid(row.Row)) continue;
            SetVisible(row.Row, SavedRowShows(state, row.Listing));
            // Unreadable rows keep whatever details text they were built with.
            if (row.Unreadable) continue;
            // Search results come from any folder, so the folder name is put in front of the
            // details of those not at the root.
            String details = searching && row.Listing.Folder != ""
                ? row.Listing.Folder + " · " + row.BaseDetails
                : row.BaseDetails;
            // ShownDetails caches the last text so the label is written only when it changes.
            if (row.ShownDetails == details) continue;
            row.ShownDetails = details;
            row.Details.Text = details;
        }

        UpdateSavedStatus(state);
        state.Thumbnails.Wake();
    }

    private static String FolderCountText(Int32 rockets) =>
        rockets == 0 ? Loc.T("Empty") : GarleZa.Loc.P(rockets, "{0} rocket", "{0} rockets");

    private static void SetVisible(Control control, Boolean visible)
    {
        // Assigns only on change, so repeated refreshes do not set Visible again.
        if (control.Visible != visible) control.Visible = visible;
    }

    private static String FolderNamed(BlueprintLibrary library, String name)
    {
        // The first folder that SameFolder matches wins, and its stored spelling is returned.
        foreach (String existing in library.Folders)
            if (BlueprintStore.SameFolder(existing, name)) return existing;
        return null;
    }
}
