/*
 * Builds the expanded card for one star system in the mod studio's systems list, and runs two
 * system-level actions. BuildExpandedSystem fills the card in a fixed order: galaxy placement
 * (other systems only), a start-point row, a summary, add and customise buttons, and a paginated
 * body tree whose rows carry open, JSON and remove/restore actions. Most actions commit a new
 * manifest through CommitDraft and then call ReopenDraft, so the card is rebuilt from the
 * committed draft rather than changed in place. AddSystemWorld and PickHomeSystem both check for
 * pending Body Studio work before changing anything.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using Godot;
using GarleZa.Core.Bodies;
using GarleZa.Core.Galaxy;
using GarleZa.Mods;

namespace GarleZa.UI
{
    internal sealed partial class ModsScreenController
    {
        /// <summary>
        /// Appends the card's controls to body; model.IsHome switches between the home-system
        /// layout and the other-system layout, and changed is only passed on to the home system's
        /// source pocket.
        /// </summary>
        private void BuildExpandedSystem(VBoxContainer body, ModManifest manifest, ModSystemsModel.Row model,
            ModSystemsModel.SystemContent content, Action<ModManifest> changed)
        {
            if (!model.IsHome)
            {
                var placement = ModSystemsModel.SystemReference(manifest, model.Id);
                var map = GalaxyMap.Padded(content.Displayed, 0.05f);
                var column = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
                column.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(6f)));
                column.AddChild(UiKit.FieldLabel(Loc.T("In galaxy")));
                // The distance is rounded to one decimal, so 12.36 light-years shows as 12.4.
                column.AddChild(UiKit.BodyLabel(Loc.F<double>("{0} light-years from centre", Math.Round(map.FromCentre(placement.X, placement.Y), 1)),
                    12, AppTheme.TextSecondary));
                // The system is the only accent entry and is also the current system through the
                // shared "_system" key; the dimmed entry sits at the same point and is
                // transparent.
                column.AddChild(new GalaxyMapView(map,
                    [new GalaxyEntry("_system", placement.X, placement.Y, AppTheme.Accent)],
                    closest: null, hasHome: false, currentSystem: "_system",
                    dimmed: [new GalaxyEntry("other", placement.X, placement.Y, Colors.Transparent)],
                    ceiling: 0.30f));
                body.AddChild(column);
            }

            // listed gives tree order for both the start-point driver search and the body rows;
            // byId serves name, kind and depth lookups, and ToDictionary throws if two bodies
            // share an id.
            var listed = BodyTreeOrder.Listed(content.Bodies);
            var byId = content.Bodies.ToDictionary(entry => entry.Id, entry => entry);
            // Key for the unfinished-body check: "home" for the home system, otherwise the system
            // id.
            string slot = model.IsHome ? "home" : model.Id;

            if (!model.IsHome)
            {
                // A star-driven system's start point is one of its listed
                // bodies; the choice is rendered quiet, never hidden, when
                // the difference cannot be observed.
                BodyDef driver = manifest.ReplaceSolarSystem && ModSystemsModel.InheritsStartPoint(manifest, model.Id)
                    ? listed.Select(e => e.Item1).FirstOrDefault(e => e.IsSun)
                    : null;
                // driver is non-null only when ReplaceSolarSystem is set, so the row is live only
                // for the system whose id is BodyDef.HomeSystemId when its sun has at least two
                // planets. Take(2) stops counting early; a sun with one planet gives 1 and makes
                // the choice moot.
                bool moot = driver == null || driver.Planets.Take(2).Count() < 2
                    || (model.Id == BodyDef.HomeSystemId && !manifest.ReplaceSolarSystem)
                    || (model.Id != BodyDef.HomeSystemId && manifest.ReplaceSolarSystem);
                // When StartBodyId is not among this system's bodies, the row falls back to
                // HomeBodyName.
                body.AddChild(UiKit.DetailActionRow(model.StartsHere ? LucideIcons.Check : LucideIcons.MapPin,
                    Loc.T("Starts players here"),
                    moot
                        ? Loc.T("This star drives a solitary or reference system, so the mod's start point applies")
                        : Loc.F<string>("{0} starts here", byId.TryGetValue(model.StartBodyId, out var startBody) ? startBody.Name : model.HomeBodyName),
                    () => ShowStartPicker(manifest.Id, model.Id, model.Name, model.StartBodyId),
                    moot ? Loc.T("DEFAULT") : model.StartsHere ? Loc.T("ACTIVE") : Loc.T("CHANGE")));
            }
            else
            {
                // Starting in the home system drops the mod's own start
                // point and opens the home system's card.
                body.AddChild(UiKit.DetailActionRow(model.StartsHere ? LucideIcons.Check : LucideIcons.MapPin,
                    Loc.T("Starts players here"),
                    model.StartsHere ? Loc.T("New games begin in this system") : Loc.T("New games begin in another system"),
                    () =>
                    {
                        // A draft that has disappeared makes the click do nothing.
                        var d = FindDraft(manifest.Id);
                        if (d is null) return;
                        // Set before CommitDraft so the flag is already stored when ReopenDraft
                        // rebuilds the cards.
                        _systemExpansion[(manifest.Id, "sol")] = true;
                        CommitDraft(manifest.Id, d.Manifest.With(clearStart: true), () => ReopenDraft(manifest.Id));
                    }, model.StartsHere ? Loc.T("ACTIVE") : Loc.T("CHANGE")));
            }

            if (!model.IsHome)
            {
                // Star, planet, moon and total counts come from the model's summary of this
                // system's bodies.
                var systemSummary = ModSystemsModel.SummarizeSystem(model.Id, content.Bodies, manifest);
                body.AddChild(UiKit.DetailPanel(Loc.T("SYSTEM SUMMARY"), null,
                    [(Loc.T("Star"), systemSummary.StarCount), (Loc.T("Planets"), systemSummary.PlanetCount), (Loc.T("Moons"), systemSummary.MoonCount), (Loc.T("Total"), systemSummary.TotalBodies)],
                    content: null, closing: null, rule: true));
            }

            var addTitle = UiKit.FieldLabel(Loc.T("ADD"));
            addTitle.HorizontalAlignment = HorizontalAlignment.Center;
            body.AddChild(addTitle);
            // TutorialHelpLine can return null, and then no help text is added.
            var addWorldText = TutorialHelpLine("mod-studio-add", Loc.T("Create a new planet or moon from scratch, starting from this or another body, instead of modifying what already exists."));
            if (addWorldText is not null) body.AddChild(addWorldText);
            body.AddChild(UiKit.MenuButton(Loc.T("ADD WORLD"), () =>
            {
                // The home system starts with a kind picker, while other systems go straight to
                // the new-world flow with their current bodies.
                if (model.IsHome) ShowNewWorldKindPicker(manifest.Id);
                else ShowNewSystemWorld(manifest.Id, model.Id, content.Bodies);
            }));

            var customizeTitle = UiKit.FieldLabel(Loc.T("CUSTOMISE STAR SYSTEM"));
            customizeTitle.HorizontalAlignment = HorizontalAlignment.Center;
            body.AddChild(customizeTitle);
            var customizeText = TutorialHelpLine("mod-studio-customise", LocalizedText.Join(
                model.IsHome
                    ? Loc.T("Change the game's current star system: its star, its planets and moons, the solar system's overall scale.")
                    : Loc.T("Change this system rather than importing one from the game: replace its star(s), restate a body's scale, orbit, or settings."),
                "\n",
                Loc.T("Edits are only the difference from what the game ships, and are never saved into unless you publish them.")));
            if (customizeText is not null) body.AddChild(customizeText);
            // OpenStudio is the keep-working path given to AskAboutUnfinishedBody; the discard
            // path goes to PickParentForMoon instead.
            void OpenStudio()
            {
                if (model.IsHome) OpenBodyStudio(manifest.Id);
                else OpenSystemBodyStudio(manifest.Id, model.Id);
            }
            body.AddChild(UiKit.MenuButton(model.IsHome ? Loc.T("CUSTOMISE SOL DISPLAY") : Loc.T("CUSTOMISE SYSTEM"),
                () => AskAboutUnfinishedBody(manifest.Id, slot, OpenStudio,
                    discard => PickParentForMoon(manifest.Id, model.Id, content.Bodies, discard))));

            // This row and the ADD FROM THE GAME button open the same stock body picker.
            body.AddChild(UiKit.DetailActionRow(LucideIcons.Rocket, Loc.T("Far-away stars"),
                Loc.T("Stars from other systems stay far away, next to the original planets. They can still be joined near home."),
                () => ShowStockBodyPicker(manifest.Id), LucideIcons.ChevronRight));
            body.AddChild(UiKit.MenuButton(Loc.T("ADD FROM THE GAME"), () => ShowStockBodyPicker(manifest.Id)));
            body.AddChild(UiKit.MenuButton(Loc.T("STAR SYSTEM SETTINGS"),
                () => ShowStarSystemEditor(manifest.Id, model.Id)));

            var starTitle = UiKit.FieldLabel(Loc.T("BODIES"));
            starTitle.HorizontalAlignment = HorizontalAlignment.Center;
            body.AddChild(starTitle);
            // Each row comes from the listed pair at index i: the body definition and its change
            // record.
            body.AddChild(new PaginatedControlList(listed.Count, i => BuildSystemBodyRow(listed[i].Item1, listed[i].Item2)));

            // The home system carries its own add pocket beneath its body tree.
            if (model.IsHome)
                BuildHomeSystemSource(body, manifest, changed);

            // Local function that captures model, manifest and byId, so each row opens and edits
            // the same draft and system as the card.
            Control BuildSystemBodyRow(BodyDef entry, ModSystemsModel.BodyChange change)
            {
                var column = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
                column.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(4f)));
                string detail = change.Body is null ? Loc.T("Body definition unavailable") : BodyTreeOrder.KindLine(entry, byId);
                // The note appears only when another body caused the removal; a moon removed along
                // with its planet names that planet.
                if (change.RemovedById is { } removedBy && removedBy != change.Id)
                    detail += Loc.F<string>(". Removed with {0}", byId.TryGetValue(removedBy, out var removedParent) ? removedParent.Name : removedBy);
                column.AddChild(UiKit.DetailActionRow(BodyTreeRows.IconFor(entry, byId), change.Name,
                    detail, () =>
                    {
                        // Other systems open their system studio focused on this body.
                        if (!model.IsHome)
                        {
                            OpenSystemBodyStudio(manifest.Id, model.Id, change.Id);
                            return;
                        }
                        // Home bodies open the Body Studio with their patch object when they have
                        // one, and with null otherwise.
                        OpenBodyStudio(manifest.Id, change.PatchIndex is { } index ? manifest.Bodies[index] as JsonObject : null,
                            change.PatchIndex, change.Id);
                    },
                    ChangeKindLabel(change.Kind), change.Kind == ModSystemsModel.ChangeKind.Removed ? AppTheme.Danger : AppTheme.TextSecondary));

                var actions = ActionFlow();
                // Raw JSON editing is offered only for home-system bodies backed by a patch entry.
                if (model.IsHome && change.PatchIndex is { } jsonIndex)
                    actions.AddChild(UiKit.OutlinedButton(Loc.T("JSON"), () => ShowDraftItemJsonEditor(manifest.Id, "body", jsonIndex), LucideIcons.Copy));
                bool removed = change.Kind == ModSystemsModel.ChangeKind.Removed;
                var remove = UiKit.OutlinedButton(removed ? Loc.T("RESTORE") : Loc.T("REMOVE"), () =>
                {
                    if (model.IsHome)
                    {
                        if (removed)
                        {
                            if (FindDraft(manifest.Id) is not { } draft) return;
                            // Restoring a home body just drops its id from RemovedBodyIds.
                            CommitDraft(manifest.Id, draft.Manifest.With(removeBodyIds: [.. draft.Manifest.RemovedBodyIds.Where(id => id != change.Id)]), () => ReopenDraft(manifest.Id));
                        }
                        else ShowConfirm(Loc.T("REMOVE BODY?"), Loc.T("Remove this body edit from the draft?"), Loc.T("REMOVE"), AppTheme.Danger,
                            () => RemoveDraftArrayItem(manifest.Id, "body", change.PatchIndex!.Value), "CANCEL");
                    }
                    else if (removed)
                    {
                        if (FindDraft(manifest.Id) is not { } draft) return;
                        // RemovedById is used when present, so restoring a child restores the body
                        // whose removal took it out; the inherited bodies are passed along for the
                        // restore.
                        CommitDraft(manifest.Id, StarSystemEditing.RestoreBody(draft.Manifest, model.Id, change.RemovedById ?? change.Id, content.InheritedBodies),
                            () => ReopenDraft(manifest.Id));
                    }
                    else RemoveSystemBodyFromCard(manifest.Id, model.Id, change.Id);
                }, removed ? LucideIcons.RotateCcw : LucideIcons.Trash, primary: false, enabled: !removed);
                // lastHome only applies when the solar system is replaced and this row is the
                // manifest's home body.
                bool lastHome = model.IsHome && manifest.ReplaceSolarSystem && change.Id == manifest.HomeBodyId;
                // This assignment sets the final state: removed rows stay restorable, and an
                // unremoved row is locked when it is the home planet above or a parentless root,
                // except a root in the home system while the solar system is kept.
                remove.Disabled = !removed && (lastHome || change.Body is { ParentId: null } && (!model.IsHome || manifest.ReplaceSolarSystem));
                if (remove.Disabled) remove.TooltipText = lastHome ? Loc.T("The home planet must remain. Choose another home planet first.") : Loc.T("The root of a system must remain.");
                actions.AddChild(remove);
                column.AddChild(actions);
                // Compact and mobile layouts drop the tree indentation.
                int depth = AppTheme.IsCompact || AppTheme.IsMobile ? 0 : BodyTreeOrder.ListedDepth(entry, byId);
                return BodyTreeRows.Indented(column, depth);
            }
        }

        internal void AddSystemWorld(string draftId, string systemId, string rootId)
        {
            // Offers to continue an unfinished system body first; only the discard path leads to
            // the kind chooser.
            AskAboutUnfinishedBody(draftId, systemId, () => OpenSystemBodyStudio(draftId, systemId), discard =>
            {
                var modal = UiModal.Open(_host, Loc.T("ADD WORLD"), 420f);
                modal.Content.AddChild(UiKit.BodyLabel(Loc.T("Choose the kind of body to add to this system."), 13, AppTheme.TextSecondary));
                modal.AddAction(Loc.T("CANCEL"), modal.Close, primary: false);
                void OpenChosen(bool star = false, bool blackHole = false)
                {
                    modal.Close();
                    // The studio opens only when discard() returns true, so a discard that does
                    // not go through leaves the studio closed.
                    if (discard()) OpenSystemBodyStudio(draftId, systemId, null, rootId, star, blackHole);
                }
                modal.AddAction(Loc.T("BLACK HOLE"), () => OpenChosen(blackHole: true), primary: false);
                modal.AddAction(Loc.T("STAR"), () => OpenChosen(star: true), primary: false);
                // PLANET is the primary choice and opens the studio with both kind flags false.
                modal.AddAction(Loc.T("PLANET"), () => OpenChosen(), primary: true);
            });
        }

        /// <summary>
        /// replace chooses between building a solar system from scratch and reusing the existing
        /// one; all writes wait for the starting-point confirmation.
        /// </summary>
        internal void PickHomeSystem(ModManifest manifest, bool replace, Action<ModManifest> changed)
        {
            ConfirmStartingPoint(() =>
            {
                try
                {
                    // Every check up to the first WriteBodyWorkspace throws before the store is
                    // written, so a refusal leaves the mod and its workspaces as they were.
                    var live = FindDraft(manifest.Id) ?? throw new IOException(Loc.T("This mod is no longer available."));
                    // Comparing serialized JSON rejects a manifest that changed after this card
                    // was built.
                    if (live.Manifest.ToJson() != manifest.ToJson()) throw new IOException(Loc.T("This mod changed. Reopen it before changing its home system."));
                    var updated = replace ? SolarSystemTemplate.FromScratch(manifest) : SolarSystemTemplate.UseExistingSystem(manifest);
                    // A start point inside "sol" is cleared, because the home system it pointed
                    // into is being replaced.
                    if (JsonString(manifest.Start, "system") == "sol")
                    {
                        updated = updated.With(clearStart: true);
                    }
                    // Collects every body id touched by the old bodies, the removed list and the
                    // new template, once each.
                    var ids = manifest.Bodies.OfType<JsonObject>().Select(entry => JsonString(entry, "id"))
                        .Concat(manifest.RemovedBodyIds).Concat(updated.Bodies.OfType<JsonObject>().Select(entry => JsonString(entry, "id")))
                        .Distinct().ToArray();
                    // A single write-blocked workspace stops the whole change before anything is
                    // written.
                    foreach (var id in ids) if (_store.ReadBodyWorkspace(manifest.Id, id).WriteBlocked)
                        throw new IOException(Loc.T("A saved Body Studio draft needs attention before the home system can change."));
                    // The null id is the new-world draft's workspace, checked and cleared
                    // separately from the per-body ones.
                    var inheritedHome = _store.ReadBodyWorkspace(manifest.Id, null);
                    if (inheritedHome.WriteBlocked) throw new IOException(Loc.T("The new-world draft needs attention before the home system can change."));
                    // Any saved Body Studio work for these bodies is stale, so clear the workspaces and their exported pictures together.
                    foreach (var id in ids)
                        _store.WriteBodyWorkspace(manifest.Id, id, null, null, null, null, null, null, null, null, null, null, null, null);
                    _store.WriteBodyWorkspace(manifest.Id, null, null, null, null, null, null, null, null, null, null, null, null, null);
                    _store.WriteManifest(updated);
                    // Empty ids from entries without an "id" are skipped when deleting sprites and
                    // close pictures.
                    foreach (var id in ids.Where(id => id.Length > 0)) { _store.DeleteBodySprite(manifest.Id, id); _store.DeleteBodyClosePicture(manifest.Id, id); }
                    // The mod list is reloaded from the store before the authoring context and the
                    // caller see the new manifest.
                    _mods = _store.List();
                    ApplyAuthoringContext(manifest.Id);
                    changed(updated);
                }
                catch (Exception error) { ShowMessage(Loc.T("HOME SYSTEM NOT CHANGED"), error.Message); }
            });
        }
    }
}
