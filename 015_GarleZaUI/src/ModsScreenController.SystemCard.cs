/*
 * Builds the star-system cards of the mods screen. One card holds the system's name, star values
 * and galaxy placement. Another lists the bodies with add, edit and restore rows, and a third
 * holds the reroll, freeze, unfreeze and removal actions. Most action handlers reload the draft
 * through FindDraft, derive an updated manifest with StarSystemEditing and pass it to
 * CommitSystemChange, which asks before dropping edits that would no longer match a body. Body
 * editing leaves this screen for Body Studio after filling BodyStudioHandoff. A new body lives in
 * a workspace slot derived from the system id until it is applied, and shows here as an unfinished
 * row that can be resumed or discarded.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using GarleZa.Core.Bodies;
using GarleZa.Core.Codec;
using GarleZa.Core.Galaxy;
using GarleZa.Core.Maths;
using GarleZa.Engine.Audio;
using GarleZa.Mods;
using GarleZa.Persistence;
using Godot;

namespace GarleZa.UI;

internal sealed partial class ModsScreenController
{
    /// <summary>A system's name, star values and galaxy placement, with saving.</summary>
    private void BuildSystemCard(VBoxContainer card, string draftId, string systemId, JsonObject? layer,
        StarSystemDef star)
    {
        card.AddChild(UiKit.SectionLabel(Loc.T("STAR SYSTEM")));
        // A placement in the layer marks a system this mod adds, not one it edits; the origin
        // label and the frozen rule below both key on it.
        bool placed = layer?["placement"] != null;
        // The first matching case wins: a placed layer, then a charted system, then a catalogued
        // star, and otherwise a generated star.
        string origin = placed ? Loc.T("Added by this mod")
            : KnownStarSystemCatalog.TryGet(systemId) != null ? Loc.T("Charted real system")
            : star.IsCatalogued ? Loc.T("Cataloged real star") : Loc.T("Generated star");
        card.AddChild(UiKit.BodyLabel(Loc.F("{0}, {1} from the Sun. {2}.", origin,
            InterstellarReadout.FormatMapLightYears(star.DistanceFromSolLightYears),
            StellarKindLabel.Of(star.Star)), 11, AppTheme.TextSecondary));
        card.AddChild(DraftLine(Loc.T("Name"), (layer?["name"] as JsonValue)?.ToString() ?? "", out var name));
        // The placeholder shows the embedded catalog name, or the star's own name when the catalog
        // has none, so a blank field reads as the inherited name.
        name.PlaceholderText = GalacticCatalog.Embedded.TryById(systemId)?.Name ?? star.Name;

        card.AddChild(UiKit.SectionLabel(Loc.T("STAR")));
        // Only a system not placed by this mod can be frozen; a placed system keeps its star
        // fields editable even if its layer is frozen or writes the whole system.
        bool frozen = !placed
            && (StarSystemEditing.IsFrozen(layer) || StarSystemEditing.WritesWholeSystem(layer));
        card.AddChild(UiKit.BodyLabel(frozen
            ? Loc.T("This system is frozen: its star stays as written. Open the star below in Body Studio to change it.")
            : Loc.T("Blank fields keep the star as it is. A generated system rebuilds its planets around a changed star."), 11,
            AppTheme.TextSecondary));
        // Each field holds the layer's authored value, and its placeholder shows the star's
        // current value, so an empty field means the value is unchanged.
        var stellar = layer?["star"] as JsonObject;
        var starText = StarSystemEditing.StarText(star.Star);
        card.AddChild(DraftLine(Loc.T("Spectral type"), StellarText(stellar, "spectralType"), out var spectral));
        spectral.PlaceholderText = star.Star.SpectralType;
        card.AddChild(DraftLine(Loc.T("Temperature (K)"), StellarText(stellar, "temperatureK"), out var temperature));
        temperature.PlaceholderText = starText.Temperature;
        card.AddChild(DraftLine(Loc.T("Mass (Suns)"), StellarText(stellar, "massSolar"), out var mass));
        mass.PlaceholderText = starText.Mass;
        card.AddChild(DraftLine(Loc.T("Radius (Suns)"), StellarText(stellar, "radiusSolar"), out var radius));
        radius.PlaceholderText = starText.Radius;
        card.AddChild(DraftLine(Loc.T("Luminosity (Suns)"), StellarText(stellar, "luminositySolar"), out var luminosity));
        luminosity.PlaceholderText = starText.Luminosity;
        card.AddChild(DraftLine(Loc.T("Sphere of influence (ly)"), StellarText(stellar, "soiLightYears"), out var soi));
        soi.PlaceholderText = StarSystemEditing.SoiText(star);
        // Frozen locks all six star fields; the sphere of influence can be locked again below for
        // other reasons.
        foreach (var line in new[] { spectral, temperature, mass, radius, luminosity, soi })
            line.Editable = !frozen;
        // An unplaced system missing from the overlay catalog is treated as generated, so its
        // sphere field is read-only whether frozen or not.
        if (!placed && !GalaxyOverlay.Current.Catalog.Contains(systemId))
        {
            soi.Editable = false;
            soi.TooltipText = Loc.T("A generated star keeps its own sphere of influence.");
        }
        else
        {
            soi.TooltipText = Loc.T("Blank follows the star's mass. A wider sphere is cut where it would reach another star's.");
            // A note is only added when the overlay has something to say about this system's
            // sphere.
            string? sphereNote = GalaxyOverlay.Current.SphereNoteFor(systemId);
            if (sphereNote != null)
                card.AddChild(UiKit.BodyLabel(sphereNote, 12, AppTheme.TextSecondary));
        }

        (string longitude, string distance) placement;
        LineEdit? longitude, distance;
        // Errors go into a throwaway CodecErrors, so a placement that cannot be read gives null
        // and the card shows no placement section.
        Vec2D? placedAt = !placed ? null
            : StarSystemLayerCodec.TryReadPlacement(layer?["placement"], "placement", new CodecErrors())
                is { } read ? read.PositionLightYears : null;
        if (placedAt is { } placedAtPoint)
        {
            card.AddChild(UiKit.SectionLabel(Loc.T("PLACE IN THE GALAXY")));
            placement = StarSystemEditing.PlacementText(placedAtPoint);
            card.AddChild(DraftLine(Loc.T("Galactic longitude (°)"), placement.longitude, out longitude));
            card.AddChild(DraftLine(Loc.T("Distance (light-years)"), placement.distance, out distance));
        }
        else longitude = distance = null;
        var save = ActionFlow();
        // Matching is disabled when frozen, in step with the read-only star fields.
        var match = UiKit.OutlinedButton(Loc.T("MATCH SPECTRAL TYPE"), () => FillStarFromSpectralType(spectral, star, temperature, mass, radius, luminosity), LucideIcons.Sparkles);
        match.Disabled = frozen;
        save.AddChild(match);
        // The LineEdit controls themselves are captured, so their text is read when SAVE is
        // pressed, not when the card is built.
        save.AddChild(UiKit.OutlinedButton(Loc.T("SAVE SYSTEM"), () => SaveSystemStar(draftId, systemId, name, spectral, temperature, mass, radius,
            luminosity, soi, placedAt, longitude, distance), LucideIcons.Check, primary: true));
        card.AddChild(save);
    }

    /// <summary>Saves a system change, asking first when it leaves edits that no longer match a body.</summary>
    private void CommitSystemChange(string draftId, string systemId, ModManifest updated)
    {
        // The orphan check runs against the installed mods enabled for authoring this draft, with
        // the updated manifest in place of the draft's current one.
        var authoring = AuthoringContext.EnabledIds(AuthoringSettings, _installed, draftId);
        var orphans = StarSystemEditing.OrphanedEdits(_installed, authoring, updated, systemId);
        // With no orphaned edits the change is written at once, with no prompt.
        if (orphans.Count == 0)
        {
            CommitSystemManifest(draftId, systemId, updated);
            return;
        }
        // The default catalog's bodies supply readable labels; an id that is not in the catalog
        // gives an empty list.
        IReadOnlyList<BodyDef> bodies = GalacticCatalog.Default.TryById(systemId) is { } star
            ? StarSystemContent.BuildCatalog(star) : Array.Empty<BodyDef>();
        var labels = StarSystemEditing.EditLabels(orphans, bodies, systemId);
        // Cancelling writes nothing; only the confirm path writes, through RemoveSystemEdits, with
        // both the updated manifest and the orphans to drop.
        ShowConfirm(Loc.T("DROP EDITS?"),
            Loc.F("These edits no longer match a body and will be dropped: {0}.", string.Join(", ", labels)),
            Loc.T("DROP AND CONTINUE"), AppTheme.Warning, dropEditsAndMove,
            cancelLabel: "CANCEL");

        void dropEditsAndMove()
        {
            RemoveSystemEdits(draftId, systemId, updated, orphans);
        }
    }

    /// <summary>One system's body list, with adding a planet, adding a moon, and a stop for each body.</summary>
    private void BuildSystemBodiesCard(VBoxContainer card, string draftId, string systemId, JsonObject? layer)
    {
        var star = GalacticCatalog.Default.TryById(systemId);
        var bodies = StarSystemContent.BuildCatalog(star);
        // These are the global ids of bodies the layer authors; entries without an id are skipped,
        // and the set only marks rows as changed by this mod.
        var changed = new HashSet<string>(StringComparer.Ordinal);
        if (layer?["bodies"] is JsonArray authored)
            foreach (var entry in authored.OfType<JsonObject>())
                if (entry["id"] is JsonValue idValue && idValue.ToString() is { } localId)
                    changed.Add(StarSystemEditing.GlobalId(systemId, localId));
        // The first parentless body is the root that a new planet attaches to; with no parentless
        // body the star's own body id is used.
        string rootId = bodies.FirstOrDefault(body => body.ParentId == null)?.Id
            ?? StarSystemBodyIds.Star(systemId);
        var byId = new Dictionary<string, BodyDef>(StringComparer.Ordinal);
        // A repeated id keeps the last body with that id.
        foreach (var body in bodies) byId[body.Id] = body;
        // The add-planet action, the add-moon action and the unfinished row all share this one
        // slot.
        string slot = BodyStudioWorkspace.NewSystemBodySlot(systemId);

        card.AddChild(DraftSectionHeader(Loc.F("BODIES ({0})", bodies.Count),
            Loc.T("ADD PLANET"), () => StartSystemPlanet(draftId, systemId, slot, rootId),
            Loc.T("ADD MOON"), () => StartSystemMoon(draftId, systemId, slot, bodies)));
        // The row only appears when the slot still holds a saved patch. Resume opens Body Studio
        // with no body id, and reopen rebuilds this editor after a discard.
        if (UnfinishedBodyName(draftId, slot) is { } unfinished)
            card.AddChild(UnfinishedBodyRow(draftId, slot, unfinished,
                () => OpenSystemBodyStudio(draftId, systemId, null, null, false, false),
                () => ShowStarSystemEditor(draftId, systemId)));

        foreach (var body in BodyTreeOrder.Ordered(bodies))
        {
            string line = BodyTreeOrder.KindLine(body, byId) + (changed.Contains(body.Id) ? Loc.T(". Changed by this mod") : "");
            var row = UiKit.DetailActionRow(BodyTreeRows.IconFor(body, byId), body.Name, line, () => EditSystemBody(draftId, systemId, body));
            card.AddChild(BodyTreeRows.Indented(row, BodyTreeOrder.ListedDepth(body, byId)));
        }

        // The removed section needs a non-empty removedBodyIds list and a draft that can still be
        // found.
        if (layer?["removedBodyIds"] is JsonArray removed && removed.Count > 0
            && FindDraft(draftId) is { } draftRemoved)
        {
            card.AddChild(UiKit.SectionLabel(Loc.T("REMOVED BY THIS MOD")));
            // These bodies come from the layers beneath this draft, so a removed body still has a
            // name to show and data to restore.
            var baseBodies = StarSystemEditing.Bodies(StarSystemEditing.BaseOverlay(_installed,
                AuthoringContext.EnabledIds(AuthoringSettings, _installed, draftId), draftRemoved.Manifest, systemId),
                systemId, null);
            var authoredBodies = StarSystemEditing.GlobalBodies(draftRemoved.Manifest, systemId)
                .OfType<JsonObject>().ToList();
            foreach (var entry in removed)
            {
                if (entry is not JsonValue value || value.ToString() is not { } localId) continue;
                string globalId = StarSystemEditing.GlobalId(systemId, localId);
                // The name comes first from this draft's authored body, then from the base body,
                // and last from the raw local id. A removed "planet-2" found in neither shows as
                // "planet-2".
                string name = authoredBodies.FirstOrDefault(candidate => candidate["id"] is JsonValue idValue
                    && idValue.ToString() == globalId)?["name"] is JsonValue nameValue ? nameValue.ToString()
                    : baseBodies.FirstOrDefault(candidate => candidate.Id == globalId)?.Name ?? localId;
                var restoreRow = new HBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
                restoreRow.AddChild(UiKit.SansLabel(name, 13, AppTheme.TextSecondary));
                restoreRow.AddChild(new Control { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill });
                restoreRow.AddChild(UiKit.OutlinedButton(Loc.T("RESTORE"),
                    () => RestoreSystemBody(draftId, systemId, globalId, baseBodies), LucideIcons.RotateCcw));
                card.AddChild(restoreRow);
            }
        }
    }

    /// <summary>A system's reroll, freeze and removal actions.</summary>
    private void BuildSystemMoreCard(VBoxContainer card, string draftId, string systemId, JsonObject? layer)
    {
        card.AddChild(UiKit.SectionLabel(Loc.T("MORE")));
        // Reroll is offered only for a generated system: not charted, not placed by this mod, with
        // no "core-" prefix on its id, and freezable.
        if (KnownStarSystemCatalog.TryGet(systemId) == null
            && layer?["placement"] == null && !systemId.StartsWith("core-", StringComparison.Ordinal)
            && StarSystemEditing.CanFreeze(layer))
        {
            card.AddChild(UiKit.BodyLabel(Loc.T("Reroll builds a different set of planets and moons around this star. Edits to bodies stay attached to their names (planet-2 and so on); edits of bodies the new roll does not have are listed before they are dropped."),
                11, AppTheme.TextSecondary));
            var rerollFlow = ActionFlow();
            rerollFlow.AddChild(UiKit.OutlinedButton(Loc.T("REROLL"), () =>
            {
                if (FindDraft(draftId) is not { } draftReload) return;
                // The mask keeps the seed within 0 to long.MaxValue.
                long seed = Random.Shared.NextInt64() & long.MaxValue;
                // A new seed goes through CommitSystemChange, so edits of bodies the new roll
                // lacks are listed before they are dropped.
                CommitSystemChange(draftId, systemId, StarSystemEditing.WithLayer(draftReload.Manifest,
                    systemId, edit => edit["seed"] = seed));
            }, LucideIcons.Dices));
            // ORIGINAL ROLL only appears once a seed is written; removing the seed returns the
            // system to its default generation.
            if (layer?["seed"] != null)
                rerollFlow.AddChild(UiKit.OutlinedButton(Loc.T("ORIGINAL ROLL"), () =>
                {
                    if (FindDraft(draftId) is not { } draftReload) return;
                    CommitSystemChange(draftId, systemId, StarSystemEditing.WithLayer(draftReload.Manifest,
                        systemId, edit => edit.Remove("seed")));
                }));
            card.AddChild(rerollFlow);
        }
        var flow = ActionFlow();
        // Frozen and freezable are exclusive branches, and a layer that is neither gets no freeze
        // control.
        if (StarSystemEditing.IsFrozen(layer))
        {
            card.AddChild(UiKit.BodyLabel(Loc.T("This system is frozen: the game's version of it is written into the mod, so changes to how the game generates stars do not reach it. Unfreeze to follow the game's version again; your edits stay."), 11, AppTheme.TextSecondary));
            flow.AddChild(UiKit.OutlinedButton(Loc.T("UNFREEZE"), () =>
            {
                if (FindDraft(draftId) is not { } draftReload) return;
                CommitSystemChange(draftId, systemId,
                    StarSystemEditing.Unfreeze(draftReload.Manifest, systemId));
            }, LucideIcons.RotateCcw));
        }
        else if (StarSystemEditing.CanFreeze(layer))
        {
            card.AddChild(UiKit.BodyLabel(Loc.T("Freeze writes the game's version of this system into the mod, so it stays as it is now even when the game generates stars differently. Your edits stay edits, and other mods' edits keep applying over it."), 11, AppTheme.TextSecondary));
            flow.AddChild(UiKit.OutlinedButton(Loc.T("FREEZE SYSTEM"),
                () => ConfirmFreezeSystem(draftId, systemId), LucideIcons.Snowflake));
        }
        // Removal needs an existing layer; a placed layer deletes the whole star, and any other
        // layer clears its edits.
        if (layer != null)
            flow.AddChild(UiKit.OutlinedButton(
                layer["placement"] != null ? Loc.T("DELETE STAR") : Loc.T("REMOVE ALL EDITS"),
                () => ConfirmRemoveSystemEdits(draftId, systemId), LucideIcons.Trash, destructive: true));
        card.AddChild(flow);
    }

    /// <summary>Hands a system's body, or a new one, to Body Studio and switches to it.</summary>
    private void OpenSystemBodyStudio(string draftId, string systemId, string? globalBodyId,
        string? newParentId = null, bool newStar = false, bool newBlackHole = false)
    {
        UiAudio.Instance?.PlayClick();
        JsonObject? body = null;
        // The body is looked up among the draft's authored bodies by global id. It stays null for
        // a new body or for one this draft has not edited.
        if (globalBodyId != null && FindDraft(draftId) is { } draft)
            body = StarSystemEditing.GlobalBodies(draft.Manifest, systemId).OfType<JsonObject>()
                .FirstOrDefault(candidate => candidate["id"] is JsonValue idValue
                    && idValue.ToString() == globalBodyId);
        // The handoff is filled before the scene switch that opens Body Studio.
        BodyStudioHandoff.Open(draftId, body, null, globalBodyId, 0, newStar, newBlackHole,
            systemId, newParentId);
        _host.GetTree().ChangeSceneToFile("res://scenes/body_studio.tscn");
    }

    /// <summary>The new body's saved-but-unfinished workspace name, or null when there is none.</summary>
    private string? UnfinishedBodyName(string draftId, string slot)
    {
        // A workspace with no patch means there is no unfinished body in the slot.
        var patch = _store.ReadBodyWorkspace(draftId, slot).Patch;
        return patch == null ? null : BodyStudioWorkspace.DraftName(patch);
    }

    /// <summary>One body list row for a body saved but not applied: a mod is only written by the apply.</summary>
    private Control UnfinishedBodyRow(string draftId, string slot, string name,
        Action resume, Action reopen)
    {
        var card = UiKit.RowCard();
        card.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        var stack = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            MouseFilter = Control.MouseFilterEnum.Ignore };
        stack.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(4)));
        card.AddChild(stack);
        var title = UiKit.SansLabel(Loc.F("Unfinished: {0}", name), 14, AppTheme.TextPrimary);
        title.AddThemeFontOverride("font", AppTheme.SansMediumFont);
        title.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        stack.AddChild(title);
        stack.AddChild(UiKit.BodyLabel(Loc.T("Saved as a draft only, so it is not in the mod yet. Resume it and press APPLY to add it."), 11, AppTheme.TextSecondary));
        var flow = ActionFlow();
        flow.AddChild(UiKit.OutlinedButton(Loc.T("RESUME"), resume, LucideIcons.Pencil));
        flow.AddChild(UiKit.OutlinedButton(Loc.T("DISCARD"), () =>
            ShowConfirm(Loc.T("DISCARD NEW BODY?"), Loc.F("\"{0}\" and its pictures are deleted. This cannot be undone.", name),
                Loc.T("DISCARD"), AppTheme.Danger, () =>
                {
                    // The editor is rebuilt only after a successful discard; on failure the row
                    // stays and an error message is shown.
                    if (DiscardUnfinishedBody(draftId, slot)) reopen();
                }, cancelLabel: "CANCEL"), LucideIcons.Trash, destructive: true));
        stack.AddChild(flow);
        return card;
    }

    /// <summary>Removes the unfinished workspace its slot holds -- pictures, sidecar and patch.</summary>
    private bool DiscardUnfinishedBody(string draftId, string slot)
    {
        try
        {
            // Writing every part as null clears the slot's workspace.
            _store.WriteBodyWorkspace(draftId, slot, null, null, null, null, null, null, null, null, null, null, null, null);
            return true;
        }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            ShowMessage(Loc.T("CANNOT DISCARD"), ex.Message);
            return false;
        }
    }

    /// <summary>Asks before adding a second body while one is still unfinished -- to resume it or discard it.</summary>
    private void AskAboutUnfinishedBody(string draftId, string slot,
        Action resume, Action<Func<bool>> startNew)
    {
        if (UnfinishedBodyName(draftId, slot) is not { } name)
        {
            // With nothing unfinished, startNew receives a discard step that does nothing and
            // reports success.
            startNew(() => true);
            return;
        }
        UiAudio.Instance?.PlayClick();
        // Any modal already open is freed before this one replaces it.
        _modal?.QueueFree();
        var modal = UiModal.Open(_host, Loc.T("UNFINISHED BODY"), 460);
        _modal = modal;
        // _modal is cleared only if it still points at this modal, so a modal opened later is not
        // lost.
        modal.Closed += () => { if (_modal == modal) _modal = null; };
        modal.Content.AddChild(UiKit.BodyLabel(Loc.F("\"{0}\" is not finished yet. Resume it, or start a new body and discard it.", name),
            13, AppTheme.TextPrimary));
        modal.AddAction(Loc.T("CANCEL"), () => { UiAudio.Instance?.PlayClack(); modal.Close(); });
        modal.AddAction(Loc.T("START NEW"), () =>
        {
            modal.Close();
            // START NEW hands the discard over as a callback, so the caller chooses when to run it
            // and can check whether it succeeded.
            startNew(() => DiscardUnfinishedBody(draftId, slot));
        }, primary: true);
        modal.AddAction(ResumeLabel(name), () => { modal.Close(); resume(); }, true);
    }

    /// <summary>A resume action's label, naming the body when its name is short enough.</summary>
    private static string ResumeLabel(string name) =>
        name.Length <= ResumeLabelNameLimit ? Loc.F("RESUME {0}", name.ToUpperInvariant()) : Loc.T("RESUME");
}
