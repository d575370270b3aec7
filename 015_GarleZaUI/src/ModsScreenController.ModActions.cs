using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Godot;
using GarleZa.Core.Bodies;
using GarleZa.Core.Codec;
using GarleZa.Core.Galaxy;
using GarleZa.Core.Sim;
using GarleZa.Engine;
using GarleZa.Engine.Audio;
using GarleZa.Mods;
using GarleZa.Persistence;

namespace GarleZa.UI;

internal sealed partial class ModsScreenController
{
    private void ShowModActions(InstalledMod mod)
    {
        var modal = UiModal.Open(_host, mod.Manifest.Name);
        modal.CloseOnBackdropTap = true;
        modal.Content.AddChild(UiKit.ActionRow(LucideIcons.Puzzle, Loc.T("Use in Sandbox"), () =>
        {
            modal.Close();
            ShowSandboxPicker(mod.Manifest.Id);
        }));
        if (!BundledMods.IsBundled(mod.Manifest.Id))
            modal.Content.AddChild(UiKit.ActionRow(LucideIcons.CloudUpload, Loc.T("Publish to Community Hangar"), () =>
            {
                modal.Close();
                CommunityModPublishDialog.Open(_host, mod);
            }, detail: Loc.T("Share it with every player after review")));
        modal.Content.AddChild(UiKit.ActionRow(LucideIcons.FolderOpen, Loc.T("Export .spacemod"), () =>
        {
            modal.QueueFree();
            OpenExportDialog(mod);
        }));
        // Bundled mods get no Delete row. DeleteMod repeats this check for other callers.
        if (BundledMods.IsBundled(mod.Manifest.Id)) return;
        modal.Content.AddChild(UiKit.ActionRow(LucideIcons.Trash, Loc.T("Delete"), () =>
        {
            modal.QueueFree();
            UiAudio.Instance?.PlayAlert();
            ShowConfirm(Loc.T("DELETE MOD?"),
                Loc.F("Delete \"{0}\"? This cannot be undone.", mod.Manifest.Name),
                Loc.T("DELETE"), AppTheme.Danger, () => DeleteMod(mod));
        }, destructive: true));
    }

    // --- helpers -------------------------------------------------------------------

    /// <summary>Load mod defs + apply to catalogs.</summary>
    private ApplyReport ApplyAuthoringContext(string editingId)
    {
        var context = AuthoringApplyContext(editingId);
        var current = AppliedAlready(context);
        if (current != null) return current;
        var report = ModManager.ApplyAll(context.Installed, context.EnabledIds);
        return ShowApplied(context, report);
    }

    private ApplyContext AuthoringApplyContext(string editingId)
    {
        var installed = _installed.ToList();
        // Without an editing id nothing is enabled, so the apply runs with an empty set and clears
        // any earlier authoring preview.
        var enabledIds = editingId == null ? [] : AuthoringContext.EnabledIds(AuthoringSettings, installed, editingId);
        // Sources follow the order of _installed, not the order of enabledIds. The cache check
        // compares them by position, so that order has to stay stable.
        var sources = installed.Where(mod => enabledIds.Contains(mod.Manifest.Id)).ToArray();
        return new ApplyContext(installed, enabledIds, sources);
    }

    /// <summary>
    /// A cached report is reused only when the catalog generation is unchanged, the enabled ids
    /// match in order, and every source is the same InstalledMod instance. After a refresh creates
    /// new instances the mods are applied again, even if the ids are the same. Otherwise this
    /// returns null.
    /// </summary>
    private ApplyReport AppliedAlready(ApplyContext context) =>
        _lastApplied is { Generation: var generation } last && generation == Catalogs.Generation &&
        last.Context.EnabledIds.SequenceEqual(context.EnabledIds) &&
        last.Context.Sources.Length == context.Sources.Length &&
        !last.Context.Sources.Where((source, index) => !ReferenceEquals(source, context.Sources[index])).Any()
            ? last.Report : null;

    private ApplyReport ShowApplied(ApplyContext context, ApplyReport report)
    {
        // The generation is read after ApplyAll, so the cache matches the catalog state this apply
        // produced.
        _lastApplied = (context, report, Catalogs.Generation);
        var parts = new List<string>();
        parts.Add(Loc.F("Authoring preview: {0} mod(s). Saved worlds keep their own copies.", report.AppliedModIds.Count));
        var rejected = new List<string>();
        foreach (var status in report.ModStatuses) if (!status.Applied) rejected.Add(status.Id);
        if (rejected.Count > 0) parts.Add(Loc.F("REJECTED (errors, nothing applied): {0}", string.Join(", ", rejected)));
        if (report.ShadowedIds.Count > 0) parts.Add(Loc.F("Shadowed: {0}", string.Join(", ", report.ShadowedIds)));
        if (report.ParseErrors.Count > 0)
        {
            // Only the first parse error goes in the summary. Every error is still pushed to the
            // log below.
            parts.Add(report.ParseErrors[0]);
            if (report.ParseErrors.Count > 1) parts.Add(Loc.F("{0} more error(s), see logs.", report.ParseErrors.Count - 1));
            foreach (var e in report.ParseErrors) GD.PushWarning("Mod parse error: " + e);
        }
        _summary.Text = string.Join(" · ", parts);
        return report;
    }

    /// <summary>Choose an existing Sandbox save or create a new one, then select mods for it.</summary>
    private void ShowSandboxPicker(string selectedModId = null)
    {
        var modal = UiModal.Open(_host, Loc.T("CHOOSE SANDBOX"), 600, portraitContentHeightFraction: 0.65f,
            landscapeContentHeightFraction: 0.65f);
        var host = new MarginContainer
        {
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill
        };
        host.AddThemeConstantOverride("margin_left", 0);
        host.AddThemeConstantOverride("margin_right", 0);
        host.AddThemeConstantOverride("margin_top", 0);
        host.AddThemeConstantOverride("margin_bottom", Mathf.RoundToInt(AppTheme.S(16)));
        modal.Content.AddChild(host);
        var root = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        root.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(12)));
        host.AddChild(root);
        var loading = UiKit.BodyLabel(Loc.T("Loading Sandbox saves")); root.AddChild(loading);
        // Each opening of the picker gets a new request number, so a slow listing from an earlier
        // picker can tell it is stale and do nothing.
        var request = ++_sandboxPickerRequest;
        FillSandboxPickerWhenListed(request, modal, root, loading, selectedModId);
        modal.AddAction(Loc.T("CANCEL"), modal.Close);
        modal.AddAction(Loc.T("NEW SANDBOX"), () =>
        {
            modal.Close();
            WorldContentPicker.Open(_host, [], selection =>
            {
                SaveHandoff.PendingNewWorldMods = selection.Mods;
                _host.GetTree().ChangeSceneToFile("res://scenes/main_menu.tscn");
            }, selectedModId);
        }, primary: true);
    }

    private async void FillSandboxPickerWhenListed(int request, UiModal modal, VBoxContainer body, Control loading, string selectedModId)
    {
        var store = new SavegameStore();
        List<Savegame> saves = default; string error = null;
        // Listing saves runs off the calling thread. If it fails, the picker still opens with an
        // empty list and the error message.
        try { saves = await Task.Run(() => store.List()); }
        catch (Exception ex) { saves = []; error = ex.Message; }
        // The modal may have been closed or reopened while the listing ran. In that case its nodes
        // are gone or belong to a newer request, so nothing is added.
        if (request != _sandboxPickerRequest || !GodotObject.IsInstanceValid(body) || body.IsQueuedForDeletion()) return;
        body.RemoveChild(loading); loading.QueueFree();
        if (error != null) body.AddChild(UiKit.BodyLabel(error, 11, AppTheme.Danger));
        if (saves.Count > 0) body.AddChild(UiKit.BodyLabel(Loc.T("Choose a saved Sandbox or create a new one, then select its mods.")));
        LineEdit search = null;
        // The search field appears only when there are more than five saves.
        if (saves.Count > 5)
        {
            search = new LineEdit { PlaceholderText = Loc.T("Search Sandbox saves") };
            UiKit.ApplySearchField(search, minSize: new Vector2(0, 44));
            body.AddChild(search);
        }
        var rows = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        rows.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(8)));
        body.AddChild(rows);
        if (saves.Count == 0) { rows.AddChild(UiKit.EmptyState(LucideIcons.FolderOpen, Loc.T("No Sandbox saves yet"), Loc.T("Create a new Sandbox to choose its mods."))); return; }
#if GARLEZA_OTHER_VERSION // the rows of another version's save list (TextSearch, CompactListRow, GameAssets, WorldCatalog, Savegame.WorldId/IconId/SavedAtUtc/FileSize, Loc.Time/Bytes, NoMatchesLabel: no version here has them); the rows are built by SandboxPickerScope below
        var built = new List<(Control, string)>(saves.Count);
        Label noMatch = null; var allBuilt = false;
        // Typing is ignored until every row is built. A blank query shows all rows. The no-match
        // label appears only for a non-blank query that hides every row. The search text includes
        // the name, time, size, icon glyph and mod count.
        if (search != null) search.TextChanged += _ => { if (!allBuilt) return; var wanted = TextSearch.Normalize(search.Text); var any = search.Text.Trim().Length == 0; foreach (var b in built) b.Item1.Visible = any || TextSearch.Matches(b.Item2, wanted); if (noMatch != null) noMatch.Visible = !any && built.All(b => !b.Item1.Visible); };
        AddRowsProgressively(rows, saves.Count, index =>
        {
            var save = saves[index];
            var row = CompactListRow(GameAssets.Texture2D(WorldCatalog.IconPath(save.WorldId, save.IconId)), save.Name, Loc.Time(save.SavedAtUtc), value: Loc.Bytes(save.FileSize), icon: save.WorldId == WorldCatalog.PlanetArtId ? LucideIcons.Globe : LucideIcons.Rocket, value2: Loc.F("{0} mod(s)", save.RequiredMods.Count));
            built.Add((row, string.Join(' ', save.Name, Loc.Time(save.SavedAtUtc), Loc.Bytes(save.FileSize), save.WorldId == WorldCatalog.PlanetArtId ? LucideIcons.Globe : LucideIcons.Rocket, Loc.F("{0} mod(s)", save.RequiredMods.Count))));
            // Left click or ui_accept opens the mod picker for this save. AcceptEvent stops the
            // event from reaching other controls, and the chosen change is written back to the
            // save through the store.
            row.GuiInput += e => { if (e is InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.Left } || e.IsActionPressed("ui_accept")) { row.AcceptEvent(); modal.Close(); WorldContentPicker.Open(_host, TextGlyphs.WithInlineCodes(save.Spec.RequiredMods), change => store.Save(WorldContentPicker.ApplyNames(save, change)), selectedModId); } };
            return row;
        }, () => allBuilt,
            () => { allBuilt = true; noMatch = NoMatchesLabel(); rows.AddChild(noMatch); }, 6);
#else
        // The rows, the search and the no-match label share one scope: SandboxPickerScope.
        var scope = new SandboxPickerScope { owner = this, request = request, saves = saves, modal = modal, store = store,
            selectedModId = selectedModId, rows = rows, search = search, built = new List<(Control, string)>(saves.Count) };
        if (search != null) search.TextChanged += scope.OnSearchChanged;
        AddRowsProgressively(rows, saves.Count, scope.BuildSaveRow, scope.IsCurrentRequest, scope.FinishBuilding, 6);
#endif
    }

    // --- import / export / delete --------------------------------------------------

    /// <summary>Open a native .spacemod picker.</summary>
    private void OpenImportDialog()
    {
        UiAudio.Instance?.PlayClick();
        NativeFilePicker.OpenFile(_host, "spacemod", "GarleZa Mod", Loc.T("Import .spacemod"), ImportMod,
            message => ShowMessage(Loc.T("IMPORT FAILED"), message));
    }

    private void ImportMod(string path)
    {
        try
        {
            // Codec-tagged pack: validate before use.
            var errors = new CodecErrors();
            var bundle = ModPack.TryUnpackForImport(NativeFilePicker.ReadAllBytes(path), errors);
            // A bundle that still comes back with errors is rejected too, so any codec error
            // blocks the import.
            if (bundle == null || errors.IsNotEmpty) { ShowMessage(Loc.T("IMPORT FAILED"), string.Join("\n", errors.ToList())); return; }

            var replacing = false;
            // This is an exact, case-sensitive id match against the installed list.
            foreach (var m in _installed) if (m.Manifest.Id == bundle.Manifest.Id) { replacing = true; break; }
            if (replacing)
            {
                UiAudio.Instance?.PlayAlert();
                ShowConfirm(Loc.T("REPLACE EXISTING MOD?"),
                    Loc.F("A mod with id \"{0}\" is already installed. Replace it?", bundle.Manifest.Id),
                    Loc.T("REPLACE"), AppTheme.Danger,
                    () => InstallBundle(bundle, overwrite: true));
            }
            else InstallBundle(bundle, overwrite: false);
        }
        catch (Exception ex) { ShowMessage(Loc.T("IMPORT FAILED"), ex.Message); }
    }

    private void InstallBundle(ModBundle bundle, bool overwrite)
    {
        try
        {
            _store.Install(bundle, overwrite);
            Refresh();
            _summary.Text = Loc.F("Installed {0}. Use SELECT MODS in a Sandbox, or USE MODS IN SANDBOX here.", bundle.Manifest.Name);
        }
        catch (Exception ex) { ShowMessage(Loc.T("IMPORT FAILED"), ex.Message); }
    }

    private void OpenExportDialog(InstalledMod mod)
    {
        NativeFilePicker.SaveFile(
            _host,
            "spacemod",
            "GarleZa Mod", Loc.F("Export {0}", mod.Manifest.Name),
            SafeFilename(mod.Manifest.Id) + ".spacemod",
            path => ExportMod(mod, path),
            path => _summary.Text = NativeFilePicker.IsOpaqueDestination(path) ? Loc.T("Mod exported.") : Loc.F("Exported to {0}.", System.IO.Path.GetFileName(path)),
            error => ShowMessage(Loc.T("EXPORT FAILED"), error));
    }

    private bool ExportMod(InstalledMod mod, string path)
    {
        try
        {
            // The mod may have been uninstalled since the list was built. Throwing here routes
            // that case to the export failure message.
            var bundle = _store.ReadBundle(mod.Manifest.Id) ?? throw new InvalidOperationException(Loc.F("\"{0}\" is no longer installed.", mod.Manifest.Name));
            // The chosen path may lack the extension, so it is added before writing.
            path = ExportDestination.WithExtension(path, ".spacemod");
            NativeFilePicker.WriteAllBytes(path, ModPack.Pack(bundle));
            return true;
        }
        catch (Exception ex) { ShowMessage(Loc.T("EXPORT FAILED"), ex.Message); return false; }
    }

    private void DeleteMod(InstalledMod mod)
    {
        if (BundledMods.IsBundled(mod.Manifest.Id))
            return; // bundled content is part of the game's code, not a deletable user mod
        // Order matters here. Uninstall first, then drop the id from the authoring settings and
        // persist them, then refresh the list. Only after that is the preview reapplied, so the
        // removed mod leaves the catalogs.
        _store.Uninstall(mod.Manifest.Id);
        AuthoringContext.Forget(AuthoringSettings, mod.Manifest.Id);
        FrontendHost.Current?.SaveSettings();
        Refresh();
        ApplyAuthoringContext(_draftEditorId);
    }

    // --- mod authoring : manifest GUI ------------------------------------------

    /// <summary>Write a changed manifest; preview it immediately only while that mod is the editor focus.</summary>
    private ApplyReport SaveManifest(ModManifest updated, string savedMessage)
    {
        // The mod list is reread so later lookups see the manifest that was just written.
        _drafts.WriteManifest(updated); _mods = _store.List();
        // The preview reruns only when the saved mod is the one open in the draft editor.
        // Otherwise this returns null.
        var previewed = updated.Id == _draftEditorId ? ApplyAuthoringContext(updated.Id) : null;
        // After a fresh apply, _summary holds the preview report, so the saved message is put in
        // front of it.
        _summary.Text = previewed == null ? savedMessage : savedMessage + " " + _summary.Text;
        return previewed;
    }

    /// <summary>Replace the hangar with a creation wizard. The underlying menu remains mounted and visible.</summary>
    private void ShowCreateDraftDialog()
    {
        UiAudio.Instance?.PlayClick();
        // Without both containers there is nowhere to mount the wizard, so nothing opens.
        if (_viewSlot == null || _contentColumn == null) return;
        // Any earlier wizard page is freed first, so only one is mounted at a time.
        CloseCreateDraftView();
        _contentColumn.Visible = false;
        _viewSlot.Visible = true;
        var (page, menuPage) = MountPage(); var body = menuPage.Body; _newModPage = page; _newModColumn = body;
        UiKit.AddScreenHeader(body, Loc.T("NEW MOD"), () =>
        {
            CloseCreateDraftView();
            Refresh();
        }, Loc.T("MODS"));
        var detailsCard = UiKit.Card(18f); detailsCard.Name = "NewModDetailsCard";
        detailsCard.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        body.AddChild(detailsCard);
        var details = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        details.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(8)));
        detailsCard.AddChild(details);
        details.AddChild(UiKit.SectionLabel(Loc.T("MOD DETAILS")));
        LineEdit Field(string label, string placeholder)
        {
            details.AddChild(UiKit.SectionLabel(label));
            var field = new LineEdit { PlaceholderText = placeholder, SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
            details.AddChild(field);
            return field;
        }
        var name = Field(Loc.T("NAME"), Loc.T("name"));
        var author = Field(Loc.T("AUTHOR"), Loc.T("optional"));
        var description = Field(Loc.T("DESCRIPTION"), Loc.T("optional"));
        var err = UiKit.SansLabel("", 11, AppTheme.ForModes(AppTheme.Caution, AppTheme.WarningBrightOnArtwork)); err.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        body.AddChild(UiKit.Spacer(6)); body.AddChild(err);
        body.AddChild(UiKit.Spacer(12)); body.AddChild(UiKit.DimRule()); body.AddChild(UiKit.Spacer(8));
        bool narrow = AppTheme.IsCompact || AppTheme.IsMobile;
        var bar = new HBoxContainer { Alignment = BoxContainer.AlignmentMode.Center, SizeFlagsHorizontal = narrow ? Control.SizeFlags.ExpandFill : Control.SizeFlags.ShrinkCenter };
        bar.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(8))); body.AddChild(bar);
        var actionWidth = narrow ? 0 : 140;
        AddListAction(bar, Loc.T("CREATE"), actionWidth, () => CreateDraftAndOpenEditor(name.Text.Trim(), author.Text.Trim(), description.Text.Trim(), err), true);
        name.GrabFocus();
    }

    private void CreateDraftAndOpenEditor(string draftName, string draftAuthor, string draftDesc, Label error, bool newSystem = false)
    {
        try
        {
            // The id is built from the name under the "rf." prefix and checked for uniqueness
            // against existing drafts.
            var id = MakeUniqueDraftId(draftName);
            var manifest = _drafts.CreateBlank(id, draftName);
            if (newSystem)
            {
                // The template replaces the blank manifest and is written at once. Author and
                // description are written on top of it afterwards.
                manifest = SolarSystemTemplate.FromScratch(manifest);
                _drafts.WriteManifest(manifest);
            }
            // This second write happens only when an author or description was given.
            if (draftAuthor.Length > 0 || draftDesc.Length > 0)
                _drafts.WriteManifest(manifest.With(author: draftAuthor, description: draftDesc));
            _mods = _store.List(); CloseCreateDraftView(); Refresh();
            // If the new draft cannot be found after the refresh, the editor is not opened.
            var draft = FindDraft(id);
            if (draft != null) ShowDraftEditor(draft);
        }
        catch (Exception ex)
        {
            // The dev entry points pass no label, so their failures go to the error log instead.
            if (error != null) error.Text = ex.Message;
            else GD.PushError("mod create failed: " + ex);
        }
    }

    public void DevCreateDraft(string draftName) => CreateDraftAndOpenEditor(draftName, "", "", null);

    public void DevCreateSolarSystem(string name) => CreateDraftAndOpenEditor(name, "", "", null, newSystem: true);

    private void CloseCreateDraftView()
    {
        if (_newModPage != null) { _newModPage.QueueFree(); _newModPage = null; }
        _newModColumn = null;
        if (_viewSlot != null) _viewSlot.Visible = false;
        if (_contentColumn != null) _contentColumn.Visible = true;
    }

    private string MakeUniqueDraftId(string name)
    {
        return ModIdentity.ComposeUniqueId("rf.", name, "mod", _drafts.Contains);
    }

    private static string MakeChildId(string draftId, string kind, string name, ICollection<string> existing)
    {
        // Child ids live under the draft owner's namespace, and uniqueness among existing ids
        // ignores case.
        return ModIdentity.ComposeUniqueId(
            ModIdentity.OwnerNamespace(draftId), name, kind,
            candidate => existing.Any(id => string.Equals(id, candidate, StringComparison.OrdinalIgnoreCase)));
    }

    // --- mod authoring : raw JSON escape hatch ------------------------------

    /// <summary>Edit manifest.json as raw text.</summary>
    private void ShowJsonEditor(InstalledMod draft)
    {
        var overlay = OpenEditorModal(Loc.T("EDIT MOD JSON"), out var body, 760, 520);
        var text = new TextEdit { Text = draft.Manifest.ToJson(), SizeFlagsHorizontal = Control.SizeFlags.ExpandFill, SizeFlagsVertical = Control.SizeFlags.ExpandFill };
        TextEditTouchScroll.Attach(text);
        body.AddChild(text);
        var err = UiKit.SansLabel("", 11, AppTheme.Caution); err.AutowrapMode = TextServer.AutowrapMode.WordSmart; body.AddChild(err);
        AddEditorCancelAction(overlay);
#if GARLEZA_OTHER_VERSION // another version's SAVE of this button, through a ModManifest.Parse that no version here has; ManifestJsonForm.Save (ModsScreenController.Forms.cs) saves it, with the codec's errors, the reload and the apply warning
        AddEditorAction(overlay, Loc.T("SAVE"), true).Pressed += () =>
        {
            try
            {
                var parsed = ModManifest.Parse(text.Text);
                // The comparison ignores case, so an edit that only changes the letter case of the
                // id is accepted and saved.
                if (!string.Equals(parsed.Id, draft.Manifest.Id, StringComparison.OrdinalIgnoreCase))
                { err.Text = Loc.T("You cannot change a mod's id."); return; }
                SaveManifest(parsed, Loc.T("Mod JSON saved."));
                // The overlay closes only after a successful save. Parse or write failures keep it
                // open with the message shown.
                overlay.QueueFree();
            }
            catch (Exception ex) { err.Text = ex.Message; }
        };
#else
        var form = new ManifestJsonForm { editor = text, error = err, draft = draft, owner = this, overlay = overlay };
        AddEditorAction(overlay, Loc.T("SAVE"), true).Pressed += form.Save;
#endif
    }
}
