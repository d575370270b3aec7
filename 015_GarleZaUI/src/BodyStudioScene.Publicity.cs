namespace GarleZa.UI;

using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using System.Text.Json;
using System.Text.Json.Nodes;
using GarleZa.Core.Bodies;
using GarleZa.Core.Bodies.Structures;
using GarleZa.Core.Codec;
using GarleZa.Core.Galaxy;
using GarleZa.Mods;
using GarleZa.Mods.Codec;

internal sealed partial class BodyStudioSceneController
{
    /// <summary>
    /// Preset decode problems go to a separate list that is never read, so only errors from the
    /// structure itself make an entry invalid. A parse that returns a def but also records errors
    /// still counts as failure, and def may be non-null when this returns false.
    /// </summary>
    private bool TryStructure(JsonObject json, out StructureDef def) {
        var presetErrors = new CodecErrors();
        var presets = StructurePresets.DecodeModPresets(_mod.Manifest, presetErrors);
        var errors = new CodecErrors();
        var parsed = StructureDefCodec.TryFromJson(json, "structures[]", errors, presets);
        def = parsed;
        return parsed is not null && !errors.IsNotEmpty;
    }

    private bool HasStructureEntriesForBody(string bodyId) {
        // An empty body id never matches, even when entries also have an empty bodyId.
        if (bodyId.Length == 0) return false;
        foreach (var node in _mod.Manifest.Structures) {
            if (node is JsonObject entry && string.Equals(StringAt(entry, "bodyId"), bodyId, StringComparison.Ordinal)) {
                return true;
            }
        }

        return false;
    }

    private void AddInvalidStructureWarning(VBoxContainer col) {
        var invalid = 0;
        foreach (var node in _mod.Manifest.Structures) {
            // Non-object nodes count as unreadable entries too, so the warning's total covers
            // every manifest entry that this editor cannot open.
            if (node is not JsonObject entry || !TryStructure(entry, out _)) invalid += 1;
        }

        if (invalid == 0) return;
        col.AddChild(UiKit.BodyLabel(Loc.P(invalid, "{0:N0} structure manifest entry could not be read. It remains in the mod and must be repaired in the raw JSON editor.", "{0:N0} structure manifest entries could not be read. They remain in the mod and must be repaired in the raw JSON editor."), 12, AppTheme.DangerBright));
    }

    /// <summary>A landmark: a structure shown on the map that has no image pieces of its own.</summary>
    private static bool IsMapOnlyLandmark(StructureDef def) => def.ShowOnMap && def.Pieces.Count == 0;

    /// <summary>Where a structure comes from, as shown in the rows the inherited catalogs appear as.</summary>
    private string SourceLabel(string sourceModId) => sourceModId == "stock" ? Loc.T("stock") : Loc.F("mod {0}", ModDisplayName(sourceModId));

    private IReadOnlyList<StructureCatalogComposition.Entry> InheritedStructures() =>
        StructureCatalogComposition.Resolve(_installed, EnabledIds(), _request.ModId);

    /// <summary>
    /// When several entries share an id, the later one overwrites the earlier, so the last source
    /// in composition order is the one recorded.
    /// </summary>
    private Dictionary<string, string> InheritedStructureSources() {
        var sources = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var entry in InheritedStructures()) sources[entry.Def.Id] = entry.SourceModId;
        return sources;
    }

    /// <summary>Structure IDs authored by this mod, used to avoid showing authored or inherited duplicates as generic removals.</summary>
    private HashSet<string> ModStructureIds() {
        var ids = new HashSet<string>(StringComparer.Ordinal);
        foreach (var node in _mod.Manifest.Structures) {
            if (node is JsonObject entry) {
                var id = StringAt(entry, "id");
                // Entries without an id, or with an empty one, cannot shadow anything and are left
                // out.
                if (id is not null && id.Length > 0) ids.Add(id);
            }
        }

        return ids;
    }

    /// <summary>The composed structures on this body, from the stock catalog and the mod's enabled dependencies, that were not authored in this mod. Editing one copies it into this mod under the same id; removal hides it while this mod is enabled, and restoring clears that removal. Removed ids that no catalog resolves any more are listed on the structures tab so they can be restored.</summary>
    private void BuildInheritedRows(VBoxContainer col, string bodyId, bool landmarks) {
        var ownIds = ModStructureIds();
        var removedIds = _mod.Manifest.RemovedStructureIds;
        var rows = new List<StructureCatalogComposition.Entry>(); // inherited and not removed: editable
        var removedRows = new List<StructureCatalogComposition.Entry>(); // inherited but removed by this mod: shown so the removal can be undone
        var resolvedIds = new HashSet<string>(StringComparer.Ordinal);
        var hiddenLandmarks = 0; // inherited map routes on this body that carry image pieces, so they do not belong on this tab
        foreach (var entry in InheritedStructures()) {
            // Ids are collected before the body filter, so a removal aimed at a structure on
            // another body still resolves and is not listed as stale.
            resolvedIds.Add(entry.Def.Id);
            if (!string.Equals(entry.Def.BodyId, bodyId, StringComparison.Ordinal)) continue;
            // Map-only landmarks go to the landmark tab and everything else goes to the structures
            // tab, so each inherited entry appears on exactly one of them.
            if (IsMapOnlyLandmark(entry.Def) != landmarks) {
                // A route with authored pieces on the landmark tab is left off it, not relabelled: it has to be edited from
                // STRUCTURES.
                if (landmarks && entry.Def.ShowOnMap && !ownIds.Contains(entry.Def.Id)) hiddenLandmarks += 1;
                continue;
            }

            // When this mod already authors an entry with the same id, the local one shadows the inherited one, so it is not listed here.
            if (ownIds.Contains(entry.Def.Id)) continue;
            // This check comes after the shadowing check, so an id that is both authored and
            // removed shows only as the authored entry.
            if (removedIds.Contains(entry.Def.Id)) removedRows.Add(entry);
            else rows.Add(entry);
        }

        rows.Sort((a, b) => string.Compare(a.Def.Name, b.Def.Name, StringComparison.OrdinalIgnoreCase));
        removedRows.Sort((a, b) => string.Compare(a.Def.Name, b.Def.Name, StringComparison.OrdinalIgnoreCase));
        // Stale ids have no body to filter on, so they are listed only on the structures tab,
        // which keeps each one from appearing twice. Ids this mod authors are not stale, even if
        // no catalog has them.
        var stale = landmarks ? new List<string>() : removedIds.Where(id => !resolvedIds.Contains(id) && !ownIds.Contains(id)).ToList();
        var staleCount = stale.Count;
        if (landmarks && hiddenLandmarks > 0) {
            col.AddChild(UiKit.BodyLabel(Loc.F("{0} inherited map-labelled structure(s) on this body have image pieces; edit or remove those on the STRUCTURES tab.", hiddenLandmarks), 12, AppTheme.TextSecondary));
        }

        // The hidden-landmark note above is added even when this returns early with no rows.
        if (rows.Count == 0 && removedRows.Count == 0 && staleCount == 0) return;
        AddSection(col, landmarks ? Loc.T("INHERITED LANDMARKS") : Loc.T("INHERITED STRUCTURES"));
        col.AddChild(UiKit.BodyLabel(Loc.T("These come from stock or other enabled mods. EDIT copies one into this mod under the same id, so your version overrides the original; REMOVE hides it whenever this mod is enabled."), 12, AppTheme.TextSecondary));
        foreach (var entry in rows) {
            var def = entry.Def;
            var card = UiKit.RowCard();
            var box = new VBoxContainer();
            card.AddChild(box);
            var header = new HBoxContainer();
            box.AddChild(header);
            var name = UiKit.SansLabel(def.Name, 13, AppTheme.TextPrimary);
            name.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
            header.AddChild(name);
            // Angle is stored in radians and shown in degrees with one decimal; for example π/2 is
            // shown as 90.0°.
            header.AddChild(UiKit.MonoLabel($"{Mathf.RadToDeg((float)def.Angle):0.0}°", 12, AppTheme.TextSecondary));
            var detail = landmarks
                ? (string.IsNullOrWhiteSpace(def.MapGroup) ? Loc.F("From {0}", SourceLabel(entry.SourceModId)) : Loc.F("From {0} · map group: {1}", SourceLabel(entry.SourceModId), def.MapGroup))
                : Loc.F("From {0}", SourceLabel(entry.SourceModId)) + Loc.F(" · {0} image piece(s)", def.Pieces.Count) + (def.IsSpawnPad ? Loc.T(" · spawn pad") : "") + (def.ShowOnMap ? Loc.T(" · shown on map") : "");
            box.AddChild(UiKit.BodyLabel(detail, 12, AppTheme.TextSecondary));
            var actions = new HBoxContainer();
            actions.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(4f)));
            // A null index plus the inherited id makes the editor take the override path rather
            // than edit one of this mod's own entries.
            actions.AddChild(UiKit.OutlinedButton(landmarks ? Loc.T("EDIT / PLACE") : Loc.T("EDIT / PREVIEW"), () => OpenStructureEditor(null, landmarks, def.Id), landmarks ? LucideIcons.Flag : LucideIcons.Pencil));
            actions.AddChild(UiKit.OutlinedButton(Loc.T("REMOVE"), () => ConfirmRemoveInherited(def, entry.SourceModId), LucideIcons.Trash, destructive: true));
            box.AddChild(actions);
            col.AddChild(card);
        }

        foreach (var entry in removedRows) {
            var def = entry.Def;
            var card = UiKit.RowCard();
            var box = new VBoxContainer();
            card.AddChild(box);
            var header = new HBoxContainer();
            box.AddChild(header);
            var name = UiKit.SansLabel(def.Name, 13, AppTheme.TextDim);
            name.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
            header.AddChild(name);
            header.AddChild(UiKit.MonoLabel(Loc.T("REMOVED"), 12, AppTheme.DangerBright));
            box.AddChild(UiKit.BodyLabel(Loc.F("From {0} · hidden while this mod is enabled.", SourceLabel(entry.SourceModId)), 12, AppTheme.TextSecondary));
            box.AddChild(UiKit.OutlinedButton(Loc.T("RESTORE"), () => SetInheritedRemoved(def.Id, def.Name, false), LucideIcons.RotateCcw));
            col.AddChild(card);
        }

        foreach (var id in stale) {
            var card = UiKit.RowCard();
            var box = new VBoxContainer();
            card.AddChild(box);
            var header = new HBoxContainer();
            box.AddChild(header);
            var name = UiKit.SansLabel(id, 13, AppTheme.TextDim);
            name.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
            header.AddChild(name);
            header.AddChild(UiKit.MonoLabel(Loc.T("REMOVED"), 12, AppTheme.DangerBright));
            box.AddChild(UiKit.BodyLabel(Loc.T("Removed id not present in the current catalogs."), 12, AppTheme.TextSecondary));
            // A stale id has no definition, so the id itself serves as the display name.
            box.AddChild(UiKit.OutlinedButton(Loc.T("RESTORE"), () => SetInheritedRemoved(id, id, false), LucideIcons.RotateCcw));
            col.AddChild(card);
        }
    }

    /// <summary>Asks before hiding a structure the mod did not define.</summary>
    private void ConfirmRemoveInherited(StructureDef def, string source) =>
        UiModal.Confirm(_uiLayer ?? (Node)_host, IsMapOnlyLandmark(def) ? Loc.T("REMOVE LANDMARK") : Loc.T("REMOVE STRUCTURE"), Loc.F("Hide \"{0}\" (from {1}) whenever this mod is enabled? You can restore it here later.", def.Name, SourceLabel(source)), Loc.T("REMOVE"), () => SetInheritedRemoved(def.Id, def.Name, true), destructive: true);

    /// <summary>Adds or clears this mod's removal of a structure inherited from another source and commits the manifest.</summary>
    private void SetInheritedRemoved(string id, string displayName, bool removed) {
        var source = _mod.Manifest;
        // The list is copied so the current manifest is not changed before the guarded commit
        // runs.
        var updated = new List<string>(source.RemovedStructureIds);
        if (removed) {
            // Removing twice does not add the id twice.
            if (!updated.Contains(id)) updated.Add(id);
        }
        else {
            // Every copy of the id is cleared, in case the manifest already held duplicates.
            updated.RemoveAll(candidate => candidate == id);
        }

        var manifest = source.With(removedStructureIds: updated);
        if (!CommitManifestGuarded(source, manifest, out var error)) {
            SetStatus(removed ? Loc.F("Not removed: {0}", error) : Loc.F("Not restored: {0}", error), error: true);
            return;
        }

        // The refresh runs only after a successful commit; on failure the screen keeps its current
        // state.
        RefreshModAfterStructureChange();
        SetStatus(removed ? Loc.F("\"{0}\" is now hidden while this mod is enabled.", displayName) : Loc.F("Restored \"{0}\".", displayName));
    }

    private void OpenStructureEditor(int? index = null, bool landmarkOnly = false, string? overrideStructureId = null) {
        StructureDef? original = null;
        // An index that is out of range or does not parse leaves original null but still passes
        // the index on. The override lookup below is skipped in that case.
        if (index.HasValue && index.Value >= 0 && index.Value < _mod.Manifest.Structures.Count &&
            _mod.Manifest.Structures[index.Value] is JsonObject existing && TryStructure(existing, out var parsed)) {
            original = parsed;
        }

        // Editing an inherited structure hands over its definition rather than an index; the inherited list belongs to a
        // catalog composed of stock and other mods, not to this mod's own entries.
        StructureDef? overridden = null;
        if (original is null && !index.HasValue && overrideStructureId is { Length: > 0 } overrideId) {
            // If the id no longer resolves in any catalog, overridden stays null and the editor
            // opens with no starting definition.
            overridden = InheritedStructures().FirstOrDefault(entry => string.Equals(entry.Def.Id, overrideId, StringComparison.Ordinal))?.Def;
        }

        if (landmarkOnly) ShowLandmarkEditor(original, index, overridden);
        else ShowStructureEditor(original, index, overridden);
    }

    public void DevOpenStructureEditor() => DevOpenFirstEntryEditor(false);

    public void DevOpenLandmarkEditor() => DevOpenFirstEntryEditor(true);

    /// <summary>
    /// Opens the structure placement overlay. When the mod has a structure with a sprite on the current body, its editor is opened and its map-position button pressed; otherwise the overlay is shown for a small generated texture on the placement body.
    /// </summary>
    public void DevOpenStructurePlacement() {
        var targetBody = CandidateId();
        int? structureIndex = null;
        for (var index = 0; index < _mod.Manifest.Structures.Count; index += 1) {
            if (_mod.Manifest.Structures[index] is JsonObject entry && TryStructure(entry, out var def) &&
                string.Equals(def.BodyId, targetBody, StringComparison.Ordinal) && !IsMapOnlyLandmark(def) &&
                _store.ReadStructureSprite(_request.ModId, def.Id) is not null) {
                structureIndex = index;
                break;
            }
        }

        if (structureIndex is { } found) {
            OpenStructureEditor(found, false);
            // Without a UI layer, the editor is opened but the map-position button is never
            // pressed.
            if (_uiLayer is null) return;
            // Reached through its own label, so the overlay behaves as it does when a person opens this structure from its entry row.
            foreach (var child in _uiLayer.FindChildren("*", nameof(Label), recursive: true, owned: false)) {
                // The match is on the localized text, so it works only while the editor's label
                // uses exactly this string through Loc.T.
                if (child is not Label label || label.Text != Loc.T("SET POSITION ON MAP")) continue;
                // The label sits inside the button, so the search walks up through its parents to
                // find it.
                var node = label.GetParent();
                while (node is not null && node is not BaseButton) node = node.GetParent();
                if (node is BaseButton button) {
                    button.EmitSignal(BaseButton.SignalName.Pressed);
                    return;
                }
            }

            // If no such button is found, the editor stays open and no overlay is shown.
            return;
        }

        var commissionBody = PlacementBody();
        // Without a placement body there is nothing to place on, so nothing opens.
        if (commissionBody is null) return;
        // A solid generated texture with a 1:2 aspect, standing as a stand-in for whatever structure picture the mod has.
        var image = Image.CreateEmpty(64, 128, false, Image.Format.Rgba8);
        image.Fill((Color)AppTheme.AccentBright);
        var flagTexture = ImageTexture.CreateFromImage(image);
        var startPlacement = new StructurePlacement(PreviewSurfaceAngle, 0.0, 200.0, 2.0, 0.0);
        // The callback discards the result, so nothing moved in this overlay is saved.
        var overlay = new StructurePlacementEditor(commissionBody, flagTexture, startPlacement, _ => { }, markerOnly: false, bodyPictureOverride: _pictureTexture, bodyPictureVisible: !_pictureCleared, surfacePictureOverride: GroundPictureTexture(), neighbours: PlacementNeighbours(null));
        ShowWorldOverlay(overlay);
    }

    private void DevOpenFirstEntryEditor(bool landmarks) {
        var targetBody = CandidateId();
        for (var index = 0; index < _mod.Manifest.Structures.Count; index += 1) {
            if (_mod.Manifest.Structures[index] is JsonObject entry && TryStructure(entry, out var def) &&
                string.Equals(def.BodyId, targetBody, StringComparison.Ordinal) && IsMapOnlyLandmark(def) == landmarks) {
                OpenStructureEditor(index, landmarks);
                return;
            }
        }

        OpenStructureEditor(null, landmarks); // No matching entry: open a fresh editor.
    }
}
