/*
 * Runs the Play page and everything a player can do to one save. It builds save tiles, reacts to
 * background save-list scans, and handles resume, build, rename, duplicate, delete, export,
 * import, mod selection and world-system changes. Each change goes through SavegameStore first,
 * then PatchSavegameCache updates the cached list and Repaint redraws the screen. Scene launches
 * go through LoadingCurtain.ChangeSceneWhen with a callback that activates the save's world
 * content before it sets a handoff name. Export and import both copy their data through a
 * temporary file in the cache directory, which is deleted when that file is disposed.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.IO;
using GarleZa.Core.Bodies;
using GarleZa.Core.Sim;
using GarleZa.Engine;
using GarleZa.Mods;
using GarleZa.Persistence;

namespace GarleZa.UI;

public partial class MainMenu : Control
{
    // -------- Play tab: saves ----------------------------------------------------

    /// <summary>
    /// The save list's scan just landed (main thread). Same contents → nothing to do;
    /// a changed non-empty list over a live list box → swap the tiles in place;
    /// anything else → rebuild, reusing the cached reads so the rebuild doesn't rescan
    /// the directory (<see cref="_reuseSaveList"/>).
    /// </summary>
    private void OnSaveScanLanded()
    {
        // Drops the scan result if a screen has been built since the scan started, or if the
        // screen that asked for the list is no longer on top of the stack, so a late result never
        // touches another screen.
        if (_saveListScreen != _screenBuildCount
            || _screens.Count == 0 || !ReferenceEquals(_screens.Peek(), _saveListOwner)) return;
        // The fast paths need a clean previous read, a cache and the list that is currently on
        // screen; otherwise the whole screen is repainted.
        if (_saveListError is null && _savegameCache is not null && _shownSaves is not null)
        {
            var now = SavesForList(_saveListLimit);
            // SameSaves compares instances and write times, so an unchanged cache that was
            // republished costs nothing here.
            if (SameSaves(now, _shownSaves)) return; // filesystem unchanged or irrelevant
            // A swap in place needs both lists non-empty and the box still alive; a list that
            // turns empty, or stops being empty, falls through to the full rebuild.
            if (now.Count > 0 && _shownSaves.Count > 0 && _saveListBox is { } box
                && GodotObject.IsInstanceValid(box))
            {
                foreach (var child in box.GetChildren())
                {
                    // RemoveChild detaches the old tile at once, while QueueFree only deletes it
                    // at frame end, so old and new tiles never sit side by side in the box.
                    box.RemoveChild(child);
                    child.QueueFree();
                }
                _shownSaves = now;
                AddSaveTiles(box, now, new SavegameStore(), progressive: true);
                return;
            }
        }
        // The flag tells the rebuild to use the cached reads instead of scanning again; the
        // finally block clears it even if Repaint throws, so later repaints scan normally.
        _reuseSaveList = true;
        try { Repaint(); }
        finally { _reuseSaveList = false; }
    }

    /// <summary>
    /// Two lists match only when they have the same length and, in the same order, the same Save
    /// instances with equal write times; the same saves in a different order count as changed.
    /// </summary>
    private static bool SameSaves(List<(Savegame Save, DateTime LastWriteUtc)> a,
        List<(Savegame Save, DateTime LastWriteUtc)> b)
    {
        if (a.Count != b.Count) return false;
        for (var i = 0; i < a.Count; i++)
            if (!ReferenceEquals(a[i].Save, b[i].Save) || a[i].LastWriteUtc != b[i].LastWriteUtc)
                return false;
        return true;
    }

    /// <summary>
    /// Removes every cached entry whose name is removedName and appends added, stamped with the
    /// current UTC time. Rename passes both, delete passes only the name, and duplicate and import
    /// pass only the new save.
    /// </summary>
    private void PatchSavegameCache(string? removedName, Savegame? added)
    {
        if (_savegameCache is null)
        {
            // There is no list to patch, so only the revision counter moves on.
            _saveCacheRevision++;
            return;
        }
        // The capacity leaves one extra slot for the appended save.
        var patched = new List<(Savegame, DateTime)>(_savegameCache.Count + 1);
        foreach (var entry in _savegameCache)
            if (removedName is null || entry.Save.Name != removedName) patched.Add(entry);
        if (added is not null) patched.Add((added, DateTime.UtcNow));
        PublishSavegameCache(patched);
    }

    private Control BuildSaveTile(Savegame save, SavegameStore store)
    {
        // Tapping anywhere on the card resumes the save; the row and text column below ignore the
        // mouse so their taps reach the card.
        var card = UiKit.RowCard(() => { ClickFx(); Resume(save); });
        card.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        card.CustomMinimumSize = AppTheme.TouchMin(new Vector2(0, 64));

        var row = new HBoxContainer
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            MouseFilter = Control.MouseFilterEnum.Ignore,
        };
        row.AddThemeConstantOverride("separation",
            Mathf.RoundToInt(AppTheme.S(UtilityTileMinInnerPadding)));
        card.AddChild(row);

        // Story saves get the world icon and every other mode gets the rocket.
        var icon = UiKit.IconLabel(save.Mode == "story" ? IconWorld : IconRocket,
            MenuItemCompactFontSize, AppTheme.TextSecondary);
        icon.VerticalAlignment = VerticalAlignment.Center;
        icon.HorizontalAlignment = HorizontalAlignment.Center;
        icon.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        row.AddChild(icon);

        var textColumn = new VBoxContainer
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            MouseFilter = Control.MouseFilterEnum.Ignore,
        };
        textColumn.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(2f)));
        textColumn.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        row.AddChild(textColumn);

        var name = UiKit.HeadingLabel(save.Name, 14, AppTheme.TextPrimary);
        name.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        name.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
        textColumn.AddChild(name);

        var vcount = save.PlayerVesselCount;
        // Only story saves can be marked unsupported; sandbox saves never are.
        var unsupported = save.Mode == "story" && !CareerProgramMigration.Supports(save);
        var scale = SolarSystemScale.FromLengthFactor(save.SolarSystemScale).RatioLabel;
        string meta;
        // The meta line picks the first case that applies: unsupported, not launched, no vessels,
        // then a vessel count with the simulated age.
        if (unsupported)
            meta = Loc.T("Unsupported career version");
        else if (save.IsPreFlight)
            meta = save.Mode == "story" ? Loc.T("New program") : Loc.T("Not launched yet");
        else if (!save.HasPlayerVessel)
            meta = Loc.T("No vessels");
        else
            meta = Loc.P(vcount, "{0} vessel · {1}", "{0} vessels · {1}", FormatSimAge(save.UniverseSeconds));
        // The scale label is added in every case, for example "No vessels · <ratio>", and " ·
        // forgiving" follows only for the forgiving vehicle balance.
        meta = meta + " · " + scale;
        if (save.VehicleBalance == "forgiving")
            meta += Loc.T(" · forgiving");
        var metaLbl = UiKit.SansLabel(meta, 12, unsupported ? AppTheme.Warning : AppTheme.TextSecondary);
        metaLbl.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        metaLbl.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
        textColumn.AddChild(metaLbl);

        // The last-played column appears only when _lastPlayedUtc has an entry for this save.
        if (_lastPlayedUtc.TryGetValue(save, out var lastPlayedUtc))
        {
            var lastPlayedAt = LastPlayedLabel.Format(lastPlayedUtc, DateTime.UtcNow);
            var lastPlayed = UiKit.SansLabel(
                lastPlayedAt,
                12,
                AppTheme.TextSecondary);
            lastPlayed.HorizontalAlignment = HorizontalAlignment.Right;
            lastPlayed.SizeFlagsVertical = SizeFlags.ShrinkCenter;
            lastPlayed.TooltipText = Loc.T("Last played");
            // Pass lets the label take hover for its tooltip and still hand the click on to the
            // card.
            lastPlayed.MouseFilter = Control.MouseFilterEnum.Pass;
            row.AddChild(lastPlayed);
        }

        var actions = UiKit.PlainIconButton(IconMore, () =>
        {
            ClickFx();
            ShowSaveActions(save, store);
        }, SaveActionsKeySize);
        // Stop keeps the tap on this button from reaching the card, so opening the actions does
        // not also resume the save.
        actions.MouseFilter = Control.MouseFilterEnum.Stop;
        actions.SizeFlagsVertical = SizeFlags.Fill;
        actions.AddThemeFontSizeOverride("font_size", AppTheme.FontSize(20));
        actions.TooltipText = Loc.T("Save actions");
        row.AddChild(actions);

        return card;
    }

    private void Resume(Savegame save, bool directly = false)
    {
        // A career version that cannot be resumed never launches; the notice keeps the save
        // actions within reach.
        if (!CareerProgramMigration.Supports(save))
        {
            ShowLegacyCareerNotice(save);
            return;
        }
        // The upgraded save is the one that decides the route and is handed to the launched scene.
        save = CareerProgramMigration.Upgrade(save);
        // Career saves, and sandbox worlds created with program rules, open at the program
        // hub; a direct launch of a world that has a vessel goes straight to flight.
        var opensProgramHub = save.Mode == "story" ||
            save.Program is { Rules: { } rules } && (rules.Research || rules.Contracts || rules.Funding || rules.ResourceLimits);
        // With directly false, or with no player vessel, a program-hub world opens the hub. For
        // example, a sandbox world whose rules enable Funding goes to the hub when resumed from
        // its tile.
        if ((!directly || !save.HasPlayerVessel) && opensProgramHub)
        {
            // The upgraded save is checked as well before the hub is opened.
            if (!CareerProgramMigration.Supports(save))
            {
                ShowLegacyCareerNotice(save);
                return;
            }
            // The scene changes only if the callback returns true; on failure ActivateWorldContent
            // has already shown the missing-mods prompt.
            LoadingCurtain.ChangeSceneWhen(this, "res://scenes/career_hub.tscn", () =>
            {
                if (!ActivateWorldContent(save)) return false;
                // The handoff name is set only once the content has loaded, so a failed activation
                // leaves no pending save.
                CareerHubHandoff.PendingSaveName = save.Name;
                return true;
            }, () => { }, save.Name);
        }
        else if (save.ShouldOpenBuilderOnResume) BuildNewRocketForSave(save);
        else
        {
            LoadingCurtain.ChangeSceneWhen(this, "res://scenes/flight.tscn", () =>
            {
                if (!ActivateWorldContent(save)) return false;
                SaveHandoff.PendingSaveName = save.Name;
                return true;
            }, () => { }, save.Name);
        }
    }

    /// <summary>Shown when a save's mod content is not installed: close, or open the
    /// Mods page to import it.</summary>
    private void ShowMissingModsPrompt(Savegame save, List<string> missing, bool? showSavedVersions = null)
    {
        // The missing items are joined one per line as the notice's detail text.
        var modal = OpenNotice(Loc.T("Required mods unavailable"),
            Loc.T("This world needs mod content that is not installed. The world has not been changed. Import the original mod files in MODS, then open this save again."),
            string.Join("\n", missing));
        modal.AddAction(Loc.T("CLOSE"), () => { ClackFx(); modal.Close(); });
        modal.AddAction(Loc.T("OPEN MODS"), () => { ClickFx(); modal.Close(); OnModsPressed(); }, primary: true);
        FitNoticeActions(modal);
    }

    /// <summary>Shown for a save whose progression version this build cannot resume or
    /// convert; its save actions stay available.</summary>
    private void ShowLegacyCareerNotice(Savegame save)
    {
        var modal = OpenNotice(Loc.T("Unsupported career version"),
            Loc.T("This save uses a progression version this build cannot resume or convert. Its file is preserved; you can export, duplicate, rename or delete it."));
        modal.AddAction(Loc.T("CLOSE"), () => { ClackFx(); modal.Close(); });
        modal.AddAction(Loc.T("SAVE ACTIONS"), () =>
        {
            ClickFx();
            modal.Close();
            ShowSaveActions(save, new SavegameStore());
        }, primary: true);
        FitNoticeActions(modal);
    }

    /// <summary>
    /// Activate the save's world content. On failure the missing-mods prompt shows the
    /// error and the caller does not proceed.
    /// </summary>
    private bool ActivateWorldContent(Savegame save)
    {
        // Any exception from activation counts as missing content, and its message becomes the
        // single entry in the prompt's list.
        try
        {
            WorldContent.Activate(save);
            return true;
        }
        catch (Exception ex)
        {
            ShowMissingModsPrompt(save, new List<string> { ex.Message });
            return false;
        }
    }

    /// <summary>
    /// One save's actions as a dialog of plain flat rows: Resume / Build new rocket /
    /// Rename / Duplicate, for sandbox worlds also Select mods / World systems / Export,
    /// and Delete.
    /// </summary>
    private void ShowSaveActions(Savegame save, SavegameStore store)
    {
        // Which rows appear depends on the current flow mode, not on the save's own mode.
        var modal = UiModal.Open(this, save.Name, 420f, true);
        modal.CloseOnBackdropTap = true;
        AddActionRow(modal, IconPlay, Loc.T("Resume"), () => Resume(save));
        AddActionRow(modal, IconRocket, Loc.T("Build new rocket"), () => BuildNewRocketForSave(save));
        AddActionRow(modal, IconEdit, Loc.T("Rename"), () => ShowRenameDialog(save, store));
        AddActionRow(modal, IconCopy, Loc.T("Duplicate"), () => ShowDuplicateDialog(save, store));
        if (_flowMode == GameMode.Sandbox)
        {
            AddActionRow(modal, LucideIcons.Puzzle, Loc.T("Select mods"), () =>
                WorldContentPicker.Open(
                    this,
                    save.RequiredMods,
                    (WorldContentSelection selection) =>
                    {
                        // After the selection is stored, the cache is rebuilt from a full store
                        // listing. A listing failure is kept in _saveListError, which also turns
                        // off the scan fast path.
                        WorldContent.SaveSelection(save, selection, store);
                        try { PublishSavegameCache(store.ListWithLastWrite()); }
                        catch (Exception ex) { _saveListError = ex.Message; }
                        BuildSavesList();
                    },
                    null,
                    save.Name));
            // The World systems row is offered only for saves that WorldSystemsChange supports.
            if (WorldSystemsChange.Supports(save))
                AddActionRow(modal, LucideIcons.SlidersHorizontal, Loc.T("World systems"), () =>
                    WorldSystemsDialog.Open(this, save, store, updated =>
                    {
                        // The updated save takes the place of the old entry under the same name.
                        PatchSavegameCache(save.Name, updated);
                        Repaint();
                    }, ShowMessage, ClickFx));
            AddActionRow(modal, IconExport, Loc.T("Export"), () => ShowExportSaveDialog(save));
        }
        AddActionRow(modal, IconDelete, Loc.T("Delete"), () => ShowDeleteConfirm(save, store), destructive: true);
    }

    private void ShowExportSaveDialog(Savegame save)
    {
        // The success message shows the path only when the destination is a real path and not an
        // opaque one; otherwise it has no detail.
        NativeFilePicker.SaveFile(this, "spaceworld",
            Loc.T("GarleZa world"), Loc.F("Export {0}", save.Name),
            BlueprintStore.SafeFilename(save.Name),
            path => ExportSave(save, path),
            path => ShowMessage(Loc.T("Save exported"), Loc.F("\"{0}\" was exported.", save.Name),
                NativeFilePicker.IsOpaqueDestination(path) ? null : path),
            error => ShowMessage(Loc.T("Export failed"), Loc.T("The save could not be exported."), error));
    }

    private bool ExportSave(Savegame save, string path)
    {
        // Adds the .spaceworld extension when needed before writing.
        path = GarleZa.Persistence.ExportDestination.WithExtension(path, ".spaceworld");
        if (TryWriteExportedSave(save, path, out var error))
            return true;
        // A failure is logged and shown to the user, and false goes back to the picker.
        GD.PushWarning("export failed: " + error);
        ShowMessage(Loc.T("Export failed"), Loc.T("The save could not be exported."), error);
        return false;
    }

    private static bool TryWriteExportedSave(Savegame save, string path, out string error)
    {
        try
        {
            // The package is first written to a temporary file and rewound, then copied to the
            // destination in 64 KiB chunks.
            using var package = OpenWorldTransferFile();
            SavegamePackage.Write(package, save);
            package.Position = 0;
            using var output = Godot.FileAccess.Open(path, Godot.FileAccess.ModeFlags.Write)
                ?? throw new IOException($"could not open \"{path}\" ({Godot.FileAccess.GetOpenError()})");
            var chunk = new byte[64 * 1024];
            int read;
            while ((read = package.Read(chunk)) > 0)
                output.StoreBuffer(read == chunk.Length ? chunk : chunk[..read]);
            output.Flush();
            // Godot's FileAccess reports write errors through GetError and does not throw, so the
            // status is checked after Flush.
            if (output.GetError() != Error.Ok)
                throw new IOException($"World export could not be written ({output.GetError()}).");
            // An empty error string means success; any exception becomes the message and the
            // result is false.
            error = "";
            return true;
        }
        catch (Exception export)
        {
            error = export.Message;
            return false;
        }
    }

    /// <summary>
    /// A GUID name with CreateNew gives each transfer its own file and never overwrites one.
    /// FileShare.None locks it, and DeleteOnClose removes it when the caller's using block disposes
    /// it.
    /// </summary>
    private static FileStream OpenWorldTransferFile()
        => new(
            Path.Combine(OS.GetCacheDir(), "world-transfer-" + Guid.NewGuid().ToString("N")),
            FileMode.CreateNew,
            System.IO.FileAccess.ReadWrite,
            FileShare.None,
            64 * 1024,
            FileOptions.DeleteOnClose);

    /// <summary>The saves screen's Import button: pick a .spaceworld package or a .json
    /// save, import it and report the result.</summary>
    private void OpenImportSaveDialog()
    {
        NativeFilePicker.OpenFile(this, "spaceworld,json",
            Loc.T("GarleZa world"), Loc.T("Import savegame"),
            ImportSave,
            message => ShowMessage(Loc.T("Import failed"), Loc.T("The file could not be imported."), message));
    }

    private void ImportSave(string path)
    {
        Savegame imported;
        try
        {
            using var input = Godot.FileAccess.Open(path, Godot.FileAccess.ModeFlags.Read)
                ?? throw new IOException($"could not open \"{path}\" ({Godot.FileAccess.GetOpenError()})");
            // Files over 512 MiB are refused before any bytes are copied.
            if (input.GetLength() > 512UL * 1024 * 1024)
                throw new InvalidDataException("World file exceeds 512 MB.");
            using var buffered = OpenWorldTransferFile();
            // Copies the picked file into the temporary file in chunks of at most 64 KiB.
            while (input.GetPosition() < input.GetLength())
            {
                var chunk = input.GetBuffer(Math.Min(64 * 1024, (long)(input.GetLength() - input.GetPosition())));
                // An empty read before the end means a read error; throwing here keeps the loop
                // from spinning forever.
                if (chunk.Length == 0)
                    throw new IOException($"World import could not be read ({input.GetError()}).");
                buffered.Write(chunk);
            }
            buffered.Position = 0;
            // The two leading bytes choose the format: 'P' then 'K' is the ZIP archive signature
            // and is read as a package, and anything else is read as JSON text. A file shorter
            // than two bytes gets -1 from ReadByte and takes the JSON path.
            var signature1 = buffered.ReadByte();
            var signature2 = buffered.ReadByte();
            buffered.Position = 0;
            imported = signature1 == 'P' && signature2 == 'K'
                ? new SavegameStore().Import(SavegamePackage.Read(buffered))
                : new SavegameStore().Import(new StreamReader(buffered).ReadToEnd());
        }
        catch (Exception importEx)
        {
            GD.PushWarning("import failed: " + importEx.Message);
            ShowMessage(Loc.T("Import failed"), Loc.T("The file could not be imported."), importEx.Message);
            return;
        }
        // The cache is patched only after a successful import, so a failed import leaves the list
        // as it was.
        PatchSavegameCache(null, imported);
        Repaint();
        var lines = new List<string> { Loc.F("Imported \"{0}\".", imported.Name) };
        // A career save imported from the sandbox flow will not show in this list, so the message
        // says where to find it.
        if (imported.Mode == "story" && _flowMode != GameMode.Story)
            lines.Add(Loc.T("This is a career save. Find it under Career mode."));
        var missingMods = SavegameAdapter.MissingRequiredMods(imported);
        // The import still counts as done when mods are missing; the missing names go in the
        // message detail.
        if (missingMods.Count > 0)
            lines.Add(Loc.T("Some of its mod content is unavailable. Import the original mod files in MODS before opening it."));
        ShowMessage(Loc.T("Save imported"), string.Join("\n\n", lines),
            missingMods.Count > 0 ? string.Join("\n", missingMods) : null);
    }

    private void AddActionRow(UiModal modal, string icon, string label, Action onTap, bool destructive = false)
    {
        // The action sheet is queued for deletion before the action runs, so each row closes the
        // sheet and then starts its dialog or scene.
        var row = UiKit.ActionRow(icon, label, () => { modal.QueueFree(); ClickFx(); onTap(); }, destructive);
        modal.Content.AddChild(row);
    }

    /// <summary>
    /// "Build new rocket": activate this save's world content and open the builder
    /// scene prepared for the save.
    /// </summary>
    private void BuildNewRocketForSave(Savegame save)
    {
        // A world saved during an interstellar crossing has no flight to return to, so
        // the builder is not opened from the saves screen: resume it and build from the
        // flight instead.
        if (save.InterstellarVessels.Count > 0)
        {
            ShowMessage(Loc.T("Resume first"), Loc.T("This world was saved during a crossing between stars. Resume it and open the builder from the flight: the crossing waits between stars while you launch."));
            return;
        }
        BuilderScene.SceneRequestedAtMs = (long)Time.GetTicksMsec();
        LoadingCurtain.ChangeSceneWhen(
            this,
            "res://scenes/builder.tscn",
            () =>
            {
                if (!ActivateWorldContent(save))
                    return false;
                // The builder is prepared only once the world content has loaded; a failure
                // returns false and the scene stays as it is.
                SaveHandoff.PrepareBuilderForSave(save);
                return true;
            },
            () => { },
            save.Name);
    }

    /// <summary>Name prompt for renaming a save; a failed rename shows its error.</summary>
    private void ShowRenameDialog(Savegame save, SavegameStore store)
    {
        var modal = UiModal.Open(this, Loc.T("Rename save"));
        var edit = new LineEdit
        {
            Text = save.Name,
            CustomMinimumSize = AppTheme.TouchMin(new Vector2(0, 44)),
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
        };
        UiFocus.DisableFor(edit);
        edit.FocusMode = FocusModeEnum.All;
        modal.Content.AddChild(edit);
        modal.AddAction(Loc.T("CANCEL"), () => { ClickFx(); modal.Close(); });
        modal.AddAction(Loc.T("RENAME"), () =>
        {
            ClickFx();
            var requested = edit.Text.Trim();
            // A blank name, or the same name after trimming, just closes the dialog without
            // touching the store.
            if (requested.Length == 0 || requested == save.Name) { modal.Close(); return; }
            Savegame renamed;
            // On failure the dialog is freed, the error is shown and the screen is repainted; the
            // cache is not patched.
            try { renamed = store.Rename(save.Name, requested); }
            catch (Exception ex)
            {
                GD.PushWarning("rename failed: " + ex.Message);
                modal.QueueFree();
                ShowMessage(Loc.T("Rename failed"), Loc.T("The save could not be renamed."), ex.Message);
                Repaint();
                return;
            }
            // The entry under the old name is swapped for the renamed save before the repaint.
            PatchSavegameCache(save.Name, renamed);
            modal.Close();
            Repaint();
        }, primary: true);
        edit.GrabFocus();
    }

    /// <summary>Name prompt for duplicating a save, suggesting a free
    /// "&lt;name&gt; copy" name.</summary>
    private void ShowDuplicateDialog(Savegame save, SavegameStore store)
    {
        var modal = UiModal.Open(this, Loc.T("Duplicate save"));
        var edit = new LineEdit
        {
            Text = FreeCopyName(store, save.Name),
            CustomMinimumSize = AppTheme.TouchMin(new Vector2(0, 44)),
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
        };
        UiFocus.DisableFor(edit);
        edit.FocusMode = FocusModeEnum.All;
        modal.Content.AddChild(edit);
        modal.AddAction(Loc.T("CANCEL"), () => { ClickFx(); modal.Close(); });
        modal.AddAction(Loc.T("DUPLICATE"), () =>
        {
            ClickFx();
            var requested = edit.Text.Trim();
            // Only a blank name is rejected here; any other name goes to the store, whose failures
            // show in the error message.
            if (requested.Length == 0) { modal.Close(); return; }
            Savegame copy;
            try { copy = store.Duplicate(save.Name, requested); }
            catch (Exception ex)
            {
                GD.PushWarning("duplicate failed: " + ex.Message);
                modal.QueueFree();
                ShowMessage(Loc.T("Duplicate failed"), Loc.T("The save could not be duplicated."), ex.Message);
                Repaint();
                return;
            }
            // Nothing is removed from the cache, since the source save stays as it was.
            PatchSavegameCache(null, copy);
            modal.Close();
            Repaint();
        }, primary: true);
        edit.GrabFocus();
    }

    /// <summary>"&lt;name&gt; copy", or "&lt;name&gt; copy N" with the first free N
    /// counting up from 2.</summary>
    private static string FreeCopyName(SavegameStore store, string baseName)
    {
        var candidate = baseName + " copy";
        // The candidate grows until the store has no save by that name. For "Moon", with "Moon
        // copy" and "Moon copy 2" taken, the result is "Moon copy 3"; the plain "copy" name is
        // tried first and "copy 1" is never made.
        for (var n = 2; store.Exists(candidate); n++)
            candidate = baseName + " copy " + n;
        return candidate;
    }

    /// <summary>
    /// Confirm, then delete the save; a failed delete shows its error.
    /// </summary>
    private void ShowDeleteConfirm(Savegame save, SavegameStore store)
    {
        var modal = UiModal.Open(this, Loc.T("Delete save"));
        modal.Content.AddChild(UiKit.BodyLabel(
            Loc.F("Delete \"{0}\", its manual saves and its saved mission attempt? This cannot be undone.", save.Name), 13));
        modal.AddAction(Loc.T("CANCEL"), () => { ClickFx(); modal.Close(); });
        modal.AddAction(Loc.T("DELETE"), () =>
        {
            ClickFx();
            // A failed delete leaves the cache alone and shows the store's message.
            try { store.Delete(save.Name); }
            catch (Exception ex)
            {
                GD.PushWarning("delete failed: " + ex.Message);
                modal.QueueFree();
                ShowMessage(Loc.T("Delete failed"), Loc.T("The save could not be deleted."), ex.Message);
                Repaint();
                return;
            }
            // On success every cached entry with this name is dropped before the repaint.
            PatchSavegameCache(save.Name, null);
            modal.Close();
            Repaint();
        }, destructive: true);
    }

    /// <summary>The Play page: training, then the sandbox and career save lists.</summary>
    private void BuildPlay()
    {
        ClearStack(true);
        UiKit.AddScreenHeader(_stack, Loc.T("PLAY"), () => { ClackFx(); PopScreen(); }, "MAIN MENU", false);
        _stack.AddChild(UiKit.DetailActionRow(LucideIcons.Lightbulb, Loc.T("Training"),
            Loc.T("Short guided lessons on flying, building and every system in the game. A good place to start."),
            () => GetTree().ChangeSceneToFile("res://scenes/training.tscn")));
        _stack.AddChild(UiKit.DetailActionRow(IconRocket, Loc.T("Sandbox"),
            Loc.T("Build and explore freely. Add research, contracts, funding or limited resources when creating a world."),
            () =>
            {
                // The mode is set before the save list is pushed, because the list and the
                // per-save actions both read _flowMode.
                _flowMode = GameMode.Sandbox;
                PushScreen(BuildSavesList);
            }));
        _stack.AddChild(UiKit.DetailActionRow(IconWorld, Loc.T("Career"),
            Loc.T("Run a space program with research, contracts, funding and colonies. Start flying immediately; training is optional."),
            () =>
            {
                _flowMode = GameMode.Story;
                PushScreen(BuildSavesList);
            }));
    }
}
