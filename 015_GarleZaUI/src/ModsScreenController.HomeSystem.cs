/*
 * Builds and runs the home-system and per-system parts of the Mods screen for a draft mod.
 * BuildHomeSystemSource decides whether the mod replaces the Solar System or edits on top of it,
 * and BuildExpandedSystem lays out a system card with its start-world, world and changed-body
 * rows. The actions behind those rows (removing a body, resetting the start, moving the home
 * system to its own star, switching the home-system source) each re-read the draft through
 * FindDraft and save through CommitDraft or TryWriteDraft. A confirmed action compares the saved
 * manifest JSON against the copy it was built from, so edits made elsewhere in the meantime are
 * not overwritten. Expansion state and row lookups are kept in dictionaries keyed by draft id, or
 * by draft and system id, so a card can be opened again after the page is rebuilt.
 */
using System.Text.Json.Nodes;
using Godot;
using GarleZa.Core.Bodies;
using GarleZa.Core.Galaxy;
using GarleZa.Core.Maths;
using GarleZa.Mods;
using GarleZa.Persistence;

namespace GarleZa.UI;

internal sealed partial class ModsScreenController {
    /// <summary>
    /// Holds the drafts and installed mods under the "mods" folder, with null passed as its first
    /// argument; every read, write, copy and delete in these files goes through this one store.
    /// </summary>
    private readonly ModStore _store = new(null, "mods");
    /// <summary>
    /// Filled from outside these methods; the draft list and the installed list below are both this
    /// same list.
    /// </summary>
    private List<InstalledMod> _mods = [];
    private readonly UserSettings _fallbackSettings = new();
    private readonly Dictionary<string, Texture2D> _previewImageTextures = new();
    private readonly Dictionary<string, ShaderLabView.Target> _shaderTargets = new();
    /// <summary>
    /// Remembers which system card is open for each draft and system pair. Opening a body and
    /// moving a home system both set an entry to true, so that card shows expanded when the draft
    /// is reopened.
    /// </summary>
    private readonly Dictionary<(string DraftId, string SystemId), bool> _systemExpansion = new();
    private readonly Dictionary<string, Control> _systemRows = new();
    private readonly Dictionary<string, Action> _expandSystemRows = new();

    public ModsScreenController(ModsScreen host) => _host = host;

    /// <summary>The settings the Mods page and Sandbox writes use: the host's while a session runs, defaults otherwise.</summary>
    private UserSettings AuthoringSettings => FrontendHost.Current?.Settings ?? _fallbackSettings;

    /// <summary>
    /// These three names point at the same store and the same list, so a change made through one is
    /// seen through the others.
    /// </summary>
    private ModStore _drafts => _store;
    private List<InstalledMod> _draftList => _mods;
    private List<InstalledMod> _installed => _mods;

    /// <summary>Dev navigation: opens the Mods directory with the create-a-mod dialog showing.</summary>
    public void DevOpenNewMod() {
        // Shows the create dialog directly, with no draft selected first.
        ShowCreateDraftDialog();
    }

    /// <summary>Dev navigation: opens the Mods directory with the Sandbox dialog on its own per-mod picker.</summary>
    public void DevOpenSandboxPicker() {
        // Passes null, so the picker is not tied to any particular mod.
        ShowSandboxPicker(null);
    }

    /// <summary>
    /// Adds one expanded system card to body: the start-world line, the world actions, any
    /// unfinished Body Studio work, and one row for each body this mod added, changed or removed,
    /// laid out in tree order.
    /// </summary>
    private void BuildExpandedSystem(
        VBoxContainer body,
        ModManifest manifest,
        ModSystemsModel.Row model,
        ModSystemsModel.SystemContent content,
        Action<ModManifest> changed) {
        // The margin wrapper adds a small gap above and below the card; body is then repointed at
        // an inner VBox, so every later AddChild lands inside that wrapper.
        var contentBody = new MarginContainer();
        foreach (var side in new[] { "margin_top", "margin_bottom" })
            contentBody.AddThemeConstantOverride(side, Mathf.CeilToInt(AppTheme.S(2f)));
        body.AddChild(contentBody);
        body = new VBoxContainer();
        contentBody.AddChild(body);
        body.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(12f)));

        var startActions = new List<Control>
            {
                UiKit.OutlinedButton(model.IsStart ? Loc.T("CHANGE START WORLD") : Loc.T("SET AS START"),
                    () => ShowStartPicker(manifest.Id, model.Id, model.Name, model.StartBodyId), LucideIcons.MapPin)
            };
        // USE THE DEFAULT appears only when this system holds a start the mod set itself. A system
        // that isn't the start, or that uses the default start, gets only the first button.
        if (model.IsStart && !model.IsDefaultStart)
            startActions.Add(UiKit.OutlinedButton(Loc.T("USE THE DEFAULT"), () => ResetStartLocation(manifest.Id, changed), LucideIcons.RotateCcw));
        body.AddChild(AlignedRow(
            UiKit.BodyLabel(model.IsStart ? StartLine(model) : Loc.T("New Sandboxes start elsewhere."), 11, AppTheme.TextSecondary),
            [.. startActions]));

        body.AddChild(UiKit.DimRule());
        var worldActions = new List<Control>
            {
                UiKit.OutlinedButton(Loc.T("ADD WORLD"),
                    () => ShowNewSystemWorld(manifest.Id, model.Id, [.. content.InheritedBodies, .. content.Bodies]), LucideIcons.Plus)
            };
        // The home system gets a null slot. Any other system uses its own new-body slot, and that
        // slot is also the one checked for unfinished work further down.
        string? slot = model.IsHome
            ? null
            : BodyStudioWorkspace.NewSystemBodySlot(model.Id);
        worldActions.Add(UiKit.OutlinedButton(Loc.T("ADD MOON"),
                () => StartSystemMoon(manifest.Id, model.Id, slot, [.. content.InheritedBodies, .. content.Bodies]),
                LucideIcons.Orbit));
        // On the home system the third button depends on ReplaceSolarSystem: a mod with its own
        // system copies stock worlds in, while a mod keeping the Solar System edits stock worlds.
        // Every other system links to its own system page instead.
        if (model.IsHome)
            worldActions.Add(manifest.ReplaceSolarSystem
                ? UiKit.OutlinedButton(Loc.T("COPY STOCK WORLD"), OpenStockSolCopy, LucideIcons.Copy)
                : UiKit.OutlinedButton(Loc.T("EDIT STOCK WORLD"),
                    () => ShowStockSolChoice(manifest.Id), LucideIcons.Pencil));
        else
            worldActions.Add(UiKit.OutlinedButton(Loc.T("OPEN SYSTEM PAGE"), () =>
                    ShowStarSystemEditor(manifest.Id, model.Id), LucideIcons.ArrowRight));
        body.AddChild(AlignedRow(UiKit.SectionLabel(Loc.T("WORLDS")), [.. worldActions]));

        // A non-null name means Body Studio still holds work in this slot, so a row is shown to
        // continue it or to reopen the draft.
        var unfinishedBody = UnfinishedBodyName(manifest.Id, slot);
        if (unfinishedBody != null)
            body.AddChild(UnfinishedBodyRow(
                manifest.Id,
                slot,
                unfinishedBody,
                () => OpenSystemBodyStudio(manifest.Id, model.Id, null),
                () => ReopenDraft(manifest.Id)));

        if (model.Changes.Count == 0)
            body.AddChild(UiKit.BodyLabel(Loc.T("No worlds added, edited or removed yet."), 11, AppTheme.TextSecondary));

        // Inherited bodies go in first and the mod's own bodies override them by id. Each change
        // then overrides again, using its body or a bare BodyDef when the body is missing, and
        // always carries the change's name. A removed body with no definition therefore still gets
        // a named entry, so it can be placed in the tree.
        var byId = new Dictionary<string, BodyDef>();
        foreach (var def in content.InheritedBodies.Concat(content.Bodies))
            byId[def.Id] = def;
        foreach (var change in model.Changes)
            byId[change.Id] = (change.Body ?? new BodyDef { Id = change.Id }) with { Name = change.Name };
        var changesById = model.Changes.ToDictionary(change => change.Id);
        var listed = new List<(BodyDef Body, ModSystemsModel.BodyChange Change)>();
        // All merged bodies are ordered, so parents and depth are known, but a row is made only
        // for bodies that have a change. Unchanged worlds only shape the tree.
        foreach (var def in BodyTreeOrder.Ordered([.. byId.Values]))
            if (changesById.TryGetValue(def.Id, out var change))
                listed.Add((def, change));

        // Rows are made one index at a time through the callback, so a long change list does not
        // have to be built in a single pass.
        AddRowsProgressively(
            body,
            listed.Count,
            i =>
            {
                var item = listed[i];
                var row = UiKit.DetailActionRow(BodyTreeRows.IconFor(item.Body, byId), item.Body.Name,
                    BodyTreeOrder.KindLine(item.Body, byId), () =>
                    {
                        // Opening a body records the state for this mod and system pair, so its
                        // row is open again on return.
                        _systemExpansion[(manifest.Id, model.Id)] = true;
                        OpenSystemBodyStudio(manifest.Id, model.Id, item.Body.Id);
                    }, ChangeKindLabel(item.Change.Kind),
                    item.Change.Kind == ModSystemsModel.ChangeKind.Removed ? AppTheme.Danger : AppTheme.AccentBright);
                // The detail row stretches and the trash button sits at its right. The pair is
                // then indented by the body's depth in the tree.
                row.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
                var line = new HBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
                line.AddChild(row);
                line.AddChild(UiKit.PlainIconButton(LucideIcons.Trash,
                    () => RemoveSystemBodyFromCard(manifest.Id, model.Id, item.Body.Id)));
                return BodyTreeRows.Indented(line, BodyTreeOrder.ListedDepth(item.Body, byId));
            },
            _draftApplyRequest,
            () => { },
            2);
    }

    /// <summary>Drops the mod's start, so new Sandboxes start on the default world again.</summary>
    private void ResetStartLocation(string draftId, Action<ModManifest> changed)
    {
        // Returns quietly when the draft has gone. On success the callback gets the same reset
        // manifest that was saved.
        if (FindDraft(draftId) is not { } draft) return;
        var reset = draft.Manifest.With(clearStart: true);
        CommitDraft(draftId, reset, () => changed(reset));
    }

    /// <summary>COPY STOCK WORLD, on the mod being edited, whose own system replaces the Solar System: the picker's copy
    /// mode, which copies a stock world into that system and opens the copy in Body Studio.</summary>
    private void OpenStockSolCopy() => ShowStockBodyPicker(_draftEditorId);

    /// <summary>EDIT STOCK WORLD, on a mod that keeps the Solar System: the picker's edit mode, which opens the chosen
    /// stock world in Body Studio to edit, remove or restore.</summary>
    private void ShowStockSolChoice(string draftId) => ShowStockBodyPicker(draftId);

    /// <summary>
    /// Any kind other than Added or Changed is labelled REMOVED.
    /// </summary>
    private static string ChangeKindLabel(ModSystemsModel.ChangeKind kind) => kind switch
    {
        ModSystemsModel.ChangeKind.Added => Loc.T("ADDED"),
        ModSystemsModel.ChangeKind.Changed => Loc.T("CHANGED"),
        _ => Loc.T("REMOVED")
    };

    /// <summary>
    /// Asks before removing a body, together with everything that orbits it, from one system of a
    /// draft, and then saves the result.
    /// </summary>
    private void RemoveSystemBodyFromCard(string draftId, string systemId, string bodyId)
    {
        var draft = FindDraft(draftId);
        if (draft == null) return;
        // The composed view merges the enabled mods with this draft, so the family found below
        // includes inherited bodies as well as the draft's own.
        var enabled = AuthoringContext.EnabledIds(AuthoringSettings, _installed, draftId);
        var allWorlds = StarSystemEditing.ComposedBodies(_installed, enabled, draft.Manifest, systemId);
        var member = allWorlds.FirstOrDefault(body => body.Id == bodyId);
        // A body with no parent is the system's root, and a body not in the composed list is
        // unknown; in both cases the method does nothing.
        if (member?.ParentId == null) return;
        var family = StarSystemEditing.RemovedWith(allWorlds, bodyId);
        ShowConfirm(Loc.T("REMOVE BODY?"),
            family.Count > 0
                ? Loc.F("Remove {0} and everything orbiting it from this system?", member.Name)
                : Loc.F("Remove {0} from this system?", member.Name),
            Loc.T("REMOVE"), AppTheme.Danger, () =>
        {
            // Runs once the user confirms. The draft is read again because it may have been saved
            // elsewhere while the dialog was open.
            var latest = FindDraft(draftId);
            if (latest == null) return;
            // A JSON mismatch means the snapshot used to build the message and the family list is
            // stale, so nothing is written.
            if (latest.Manifest.ToJson() != draft.Manifest.ToJson())
            {
                ShowMessage(Loc.T("NOT REMOVED"),
                    Loc.T("This mod changed. Reopen it before removing this body."));
                return;
            }

            // Authored holds this system's bodies from the base layer under the draft. Along with
            // the full composed list it lets RemoveBody work out what the draft must write to
            // remove the body.
            var authored = StarSystemEditing.Bodies(
                StarSystemEditing.BaseOverlay(_installed, enabled, latest.Manifest, systemId), systemId);
            var updated = StarSystemEditing.RemoveBody(latest.Manifest, systemId, bodyId, allWorlds, authored);
            CommitDraft(draftId, updated, () =>
            {
                // The cleanup below runs only when the draft's layer for this system does not
                // write the whole system.
                if (!StarSystemEditing.WritesWholeSystem(StarSystemEditing.Layer(
                    latest.Manifest, systemId)))
                {
                    // Prepend puts the clicked body first and then its family. Ids that have no
                    // local id in this system are skipped, so no files are looked up for them.
                    foreach (var removedId in family.Select(member => member.Id)
                                 .Prepend(bodyId))
                    {
                        var local = StarSystemEditing.LocalIdIn(systemId, removedId);
                        if (local == null) continue;
                        var stem = ModIdentity.SystemBodyAssetStem(systemId, local);
                        _store.DeleteBodySprite(draftId, stem);
                        _store.DeleteBodyClosePicture(draftId, stem);
                        // Every workspace field is passed as null, so no Body Studio work is kept
                        // for the removed body.
                        _store.WriteBodyWorkspace(
                            draftId, removedId, null, null, null, null, null, null, null, null, null, null, null, null);
                    }
                }
                // Runs only after the commit, so the reopened draft shows the saved manifest.
                ReopenDraft(draftId);
            });
        });
    }

    /// <summary>
    /// Starts a new world in a system. If Body Studio already holds unfinished work in that slot,
    /// the user is asked whether to continue it or discard it.
    /// </summary>
    private void ShowNewSystemWorld(string draftId, string systemId, IReadOnlyList<BodyDef> bodies)
    {
        // The new world's parent defaults to the first body with no parent. If the list has none,
        // the system's star id is used, so a system with no bodies still gets a root.
        var rootId = bodies.FirstOrDefault(body => body.ParentId == null)?.Id
                     ?? StarSystemBodyIds.Star(systemId);
        AskAboutUnfinishedBody(draftId, BodyStudioWorkspace.NewSystemBodySlot(systemId),
            () => OpenSystemBodyStudio(draftId, systemId, null),
            discard =>
            {
                // Discard reports whether it worked; only then is a fresh studio opened under
                // rootId.
                if (discard())
                    OpenSystemBodyStudio(draftId, systemId, null, rootId);
            });
    }

    /// <summary>
    /// Adds the home-system source section. A mod with its own system gets its note and three
    /// actions; otherwise an edit-on-top note with START FROM SCRATCH is shown.
    /// </summary>
    private void BuildHomeSystemSource(VBoxContainer body, ModManifest manifest, Action<ModManifest> changed) {
        body.AddChild(UiKit.DimRule());
        if (manifest.ReplaceSolarSystem) {
            var note = UiKit.BodyLabel(Loc.F(
                "This mod replaces the Solar System with its own. Home planet: {0}. It anchors the system," +
                " and new Sandboxes start there unless you change the start world." +
                " To keep the Solar System and fly to these worlds instead, move them to a star of their own.",
                BodyDisplayName(manifest.HomeBodyId, manifest)), 11, AppTheme.TextSecondary);
            body.AddChild(AlignedRow(note, true,
                UiKit.OutlinedButton(Loc.T("CHANGE HOME PLANET"), () => StartLocationPicker.OpenSystem(_host,
                        "sol", (_, selected) => {
                            // The picker closes over the manifest from when the card was built, so
                            // the draft is read again and only homeBodyId is changed on the
                            // current manifest.
                            var currentDraft = FindDraft(manifest.Id);
                            if (currentDraft == null) return;
                            var currentManifest = currentDraft.Manifest;
                            string homeBodyId = selected.Id;
                            var changedManifest = currentManifest.With(homeBodyId: homeBodyId);
                            CommitDraft(manifest.Id, changedManifest, () => changed(changedManifest));
                        }, null, null, ("sol", manifest.HomeBodyId), Loc.T("HOME PLANET")), LucideIcons.Globe),
                UiKit.OutlinedButton(Loc.T("MOVE TO ITS OWN STAR"), () => ShowMoveHomeSystem(manifest),
                    LucideIcons.Send),
                UiKit.OutlinedButton(Loc.T("RESTORE THE SOLAR SYSTEM"),
                    () => ChangeHomeSystemSource(manifest, replace: false, changed), LucideIcons.RotateCcw)));
            // The early return keeps the edit-on-top note out of a mod that replaces the Solar
            // System.
            return;
        }
        body.AddChild(AlignedRow(UiKit.BodyLabel(Loc.T(
            "Changes here apply on top of the Solar System, or another mod's home system selected with this one." +
            " To build a whole system of your own instead, start from scratch."), 11, AppTheme.TextSecondary),
            UiKit.OutlinedButton(Loc.T("START FROM SCRATCH"),
                () => ChangeHomeSystemSource(manifest, replace: true, changed), LucideIcons.Eraser)));
    }

    /// <summary>
    /// Checks that the home system can be moved and then opens the placement dialog. The move
    /// itself happens in MoveHomeSystem once a spot is picked.
    /// </summary>
    private void ShowMoveHomeSystem(ModManifest manifest) {
        StellarParameters star;
        string label;
        // EstimateStar and Root signal an impossible move with InvalidOperationException, and its
        // message is shown as is. When the root's name is empty the label falls back to "Star".
        try {
            star = HomeSystemMove.EstimateStar(manifest);
            var root = HomeSystemMove.Root(manifest);
            label = JsonString(root, "name") is { Length: > 0 } name ? name : Loc.T("Star");
        } catch (InvalidOperationException exception) {
            ShowMessage(Loc.T("HOME SYSTEM NOT MOVED"), exception.Message);
            return;
        }
        // Unsaved Body Studio work blocks the move, so that work isn't left tied to ids that are
        // about to change.
        var pending = UnsavedBodyWork(manifest);
        if (pending != null) {
            ShowMessage(Loc.T("FINISH BODY STUDIO FIRST"), Loc.F(
                "Body Studio has unsaved work on {0}. Apply or discard it, then move the home system.", pending));
            return;
        }
        var stranded = HomeSystemMove.StrandedAsteroids(manifest);
        // The note is null when no asteroids would be stranded. It names the single asteroid when
        // there is one, or lists them all joined with ", " when there are more.
        ShowPlaceStarSystem(manifest.Id, new PlaceStarSystemOptions
        {
            Title = Loc.T("MOVE TO ITS OWN STAR"),
            Intro = Loc.F(
                "{0} and every world around it become a star system of their own, near a star, nebula, cluster or" +
                " galaxy you pick. Pictures, launch sites and landmarks go with them, and new Sandboxes still start" +
                " where they did. The Solar System comes back as the home system.", label),
            DefaultName = label,
            Confirm = Loc.T("MOVE"),
            Star = star,
            Note = stranded.Count switch
            {
                0 => null,
                1 => Loc.F("{0} orbits these worlds and will be removed. Asteroids can only orbit worlds of the" +
                           " home system.", stranded[0]),
                _ => Loc.F("{0} orbit these worlds and will be removed. Asteroids can only orbit worlds of the" +
                           " home system.", string.Join(", ", stranded))
            },
            Place = (draft, systemId, name, spot) => MoveHomeSystem(manifest, draft, systemId, name, spot)
        });
    }

    /// <summary>
    /// Returns the display name of the first manifest body with unsaved Body Studio work, "a new
    /// world" when only the null-slot workspace has work, or null when none does.
    /// </summary>
    private string? UnsavedBodyWork(ModManifest manifest) {
        // A workspace counts as unsaved when writing is blocked or when a patch, picture or close
        // picture is pending.
        static bool Unsaved(BodyStudioWorkspace work) =>
            work.WriteBlocked || work.Patch != null || work.Picture != null || work.ClosePicture != null;
        foreach (var def in manifest.Bodies.OfType<JsonObject>()) {
            var id = JsonString(def, "id");
            if (id.Length > 0 && Unsaved(_store.ReadBodyWorkspace(manifest.Id, id)))
                return BodyDisplayName(id, manifest);
        }
        // The null-id workspace is checked last, so a named body is reported ahead of a new world.
        return Unsaved(_store.ReadBodyWorkspace(manifest.Id, null))
            ? Loc.T("a new world")
            : null;
    }

    /// <summary>
    /// Carries out the move: it checks the draft is unchanged, builds the moved manifest, copies
    /// the picture folders, and writes the draft, falling back to the default start if needed.
    /// </summary>
    private void MoveHomeSystem(
        ModManifest manifest,
        InstalledMod draft,
        string systemId,
        string name,
        Vec2D spot) {
        string failedTitle = Loc.T("HOME SYSTEM NOT MOVED");
        // The placement dialog stays open for some time, so a draft saved during it stops the move
        // before anything is copied.
        if (draft.Manifest.ToJson() != manifest.ToJson()) {
            ShowMessage(failedTitle, Loc.T("This mod changed. Reopen it before moving its home system."));
            return;
        }
        HomeSystemMove.Result moved;
        try {
            moved = HomeSystemMove.Move(manifest, systemId, name, spot);
        } catch (InvalidOperationException exception) {
            ShowMessage(failedTitle, exception.Message);
            return;
        }

        // Artwork is copied beside each saved world; the move is not complete
        // unless every promised picture reaches disk.
        var copiedPictures = new List<(string System, string StemPrefix, IReadOnlyList<string> Files)>();
        try {
            // Any failure part way through removes the copies already made through DeleteCopies
            // before the error is shown. A failing second folder, for example, removes the first
            // folder's files.
            foreach (var (system, stem) in moved.PictureFolders)
                copiedPictures.Add((system, stem,
                    _store.CopyBodyFolderFiles(manifest.Id, system, stem)));
        } catch (Exception exception) {
            DeleteCopies(manifest.Id, copiedPictures);
            ShowMessage(failedTitle, exception.Message);
            return;
        }

        // Set before the write, so the new system's card shows open when the draft is reopened.
        _systemExpansion[(manifest.Id, systemId)] = true;
        bool written = TryWriteDraft(manifest.Id, moved.Manifest, manifest, out var problem);
        // When the first write fails and the moved manifest has a start, the write is tried again
        // with the start cleared. The error shown if both fail is the one from the first attempt.
        bool fellBackToDefaultStart = !written && moved.Manifest.Start != null
            && TryWriteDraft(manifest.Id, moved.Manifest.With(clearStart: true), manifest, out _);
        if (!written && !fellBackToDefaultStart) {
            DeleteCopies(manifest.Id, copiedPictures);
            ShowMessage(failedTitle, problem!);
            return;
        }
        // Only after a successful write are the file lists returned by the copy step passed to
        // DeleteBodyFolderFiles, with the same system and stem used for the copy.
        foreach (var (system, stem, files) in copiedPictures)
            _store.DeleteBodyFolderFiles(manifest.Id, system, stem, files);
        ReopenDraft(manifest.Id);
        // Tells the user that the fallback was used and the start now points at the default world.
        if (fellBackToDefaultStart) {
            ShowMessage(Loc.T("START WORLD CHANGED"), Loc.F(
                "New Sandboxes with this mod start on the default world now, not in {0}.", name));
        }
    }

    /// <summary>
    /// Passes each copy entry's file list to DeleteBodyFolderFiles for the given mod.
    /// </summary>
    private void DeleteCopies(string modId, IEnumerable<(string System, string StemPrefix, IReadOnlyList<string> Files)> copies) {
        foreach (var (system, stem, files) in copies)
            _store.DeleteBodyFolderFiles(modId, stem, system, files);
    }

    /// <summary>
    /// Confirms and applies one of three home-system changes, chosen by replace and
    /// ReplaceSolarSystem. START FROM SCRATCH is used when replace is true, RESTORE when the mod
    /// already replaces the Solar System, and REMOVE ALL EDITS otherwise.
    /// </summary>
    private void ChangeHomeSystemSource(
        ModManifest manifest,
        bool replace,
        Action<ModManifest> changed) {
        // The counts say what is about to go, down to the launch sites and
        // landmarks that lived there.
        string removed = manifest.Bodies.Count
                         + manifest.Structures.Count(SolarSystemTemplate.IsHomeStructure)
                         + manifest.RemovedBodyIds.Count + manifest.RemovedStructureIds.Count > 0
            ? Loc.T(" This mod's home-system worlds, launch sites, landmarks and their Body Studio drafts are deleted.")
            : "";
        // The same kept sentence ends all three dialogs. The removed sentence is added only when
        // at least one body, home structure or removed id exists; for example, no bodies but one
        // home launch site still gives a count of 1, so it is shown.
        string kept = Loc.T(" Rocket parts, other stars, deep sky and mod details are kept, and existing Sandbox saves keep their own copy.");
        if (replace) {
            ShowConfirm(Loc.T("START FROM SCRATCH?"),
                Loc.T("The Solar System is replaced by a new system of this mod's own: one star and one home planet to rename, reshape and build on.") + removed + kept,
                Loc.T("START FROM SCRATCH"), AppTheme.Warning, () =>
                {
                    // The pending reveal is cleared before the commit in each branch, so no stale
                    // reveal applies to the rebuilt systems.
                    _pendingSystemsReveal = null;
                    var changedManifest = SolarSystemTemplate.FromScratch(manifest);
                    CommitDraft(manifest.Id, changedManifest, () => changed(changedManifest));
                });
        } else if (manifest.ReplaceSolarSystem) {
            ShowConfirm(Loc.T("RESTORE THE SOLAR SYSTEM?"),
                Loc.T("This mod's own home system is removed, and the mod goes back to editing the Solar System (or another mod's home system selected with it).") + removed + kept,
                Loc.T("RESTORE"), AppTheme.Warning, () =>
                {
                    _pendingSystemsReveal = null;
                    var changedManifest = SolarSystemTemplate.UseExistingSystem(manifest);
                    CommitDraft(manifest.Id, changedManifest, () => changed(changedManifest));
                });
        } else {
            ShowConfirm(Loc.T("REMOVE ALL EDITS?"),
                Loc.T("The Solar System goes back to how the game makes it.") + removed + kept,
                Loc.T("REMOVE EDITS"), AppTheme.Danger, () =>
                {
                    _pendingSystemsReveal = null;
                    // All home-system bodies and both removed-id lists are cleared, while
                    // structures belonging to other systems are kept.
                    var changedManifest = manifest.With(bodies: new JsonArray(),
                        structures: SolarSystemTemplate.OtherSystemStructures(manifest),
                        removedBodyIds: [], removedStructureIds: []);
                    CommitDraft(manifest.Id, changedManifest, () => changed(changedManifest));
                });
        }
    }
}
