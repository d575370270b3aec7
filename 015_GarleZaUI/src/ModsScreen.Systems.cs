using System;
using System.Linq;
using System.Text.Json.Nodes;
using Godot;
using GarleZa.Core.Bodies;
using GarleZa.Core.Galaxy;
using GarleZa.Core.Maths;
using GarleZa.Engine;
using GarleZa.Engine.Audio;
using GarleZa.Mods;

namespace GarleZa.UI;

// Editing one star system: its own page with the system's card, its bodies and more,
// stored in the mod's layer for that system.
internal sealed partial class ModsScreenController
{
    private void PickStarSystem(string title, string hint, Action<StarSystemDef> onPick, string? homeNote = null)
    {
        StartLocationPicker.PickStarSystem(_host, title, hint, onPick,
            reason => ShowMessage(title, reason), homeNote: homeNote);
    }

    // One star system's page: its cards for the system, its bodies and more, with edits
    // kept in the mod's layer for that system.
    private void ShowStarSystemEditor(string draftId, string systemId)
    {
        ApplyAuthoringContext(draftId);
        // The context is applied before these checks, so it runs even when the page then bails
        // out.
        if (_viewSlot == null || _contentColumn == null) return;
        var draft = FindDraft(draftId);
        if (draft == null) return;
        _modal?.QueueFree();
        _modal = null;
        CloseCreateDraftView();
        CloseDraftEditorView();
        _contentColumn.Visible = false;
        _viewSlot.Visible = true;
        // The layer is null when the mod has no edits for this system. The title and every card
        // accept null.
        var layer = StarSystemEditing.Layer(draft.Manifest, systemId);
        // This is null when the galaxy no longer has the system. Only the missing-system card is
        // built then.
        var def = GalacticCatalog.Default.TryById(systemId);
        var (editorPage, page) = MountPage();
        _draftEditorPage = editorPage;
        _draftEditorId = draftId;
        var column = page.Body;
        _draftEditorColumn = column;
        UiKit.AddScreenHeader(column, SystemTitle(systemId, layer).ToUpperInvariant(),
            () => ReopenDraft(draftId), Loc.T("EDIT MOD"));
        var content = new VBoxContainer
        {
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            MouseFilter = Control.MouseFilterEnum.Pass,
        };
        content.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(10)));
        column.AddChild(content);
        // Each card of the page is a named section of the content column.
        VBoxContainer SystemCard(string name) => AddSystemSection(content, name);

        if (def == null)
        {
            var gone = SystemCard("SystemMissingCard");
            gone.AddChild(UiKit.BodyLabel(Loc.T(
                "This star system cannot be found in the galaxy any more. Remove its "
                + "edits, or keep them for a galaxy that has it."), 13, AppTheme.TextSecondary));
            gone.AddChild(UiKit.OutlinedButton(Loc.T("REMOVE ITS EDITS"),
                () => CommitDraft(draftId, StarSystemEditing.WithLayer(draft.Manifest, systemId,
                    // Everything but the layer's own keys goes, and WithLayer then drops the empty layer.
                    layer => { foreach (var key in layer.Select(pair => pair.Key).Where(key => key is not ("system" or "baseGeneration")).ToArray()) layer.Remove(key); }),
                    () => ReopenDraft(draftId)), LucideIcons.Trash));
            return;
        }

        // Edits made under an older planet generation may point at different bodies now, so a
        // system that is neither a known one nor frozen gets a warning.
        if (layer?["baseGeneration"] is JsonValue generationValue && generationValue.TryGetValue(out int fileGeneration)
            && fileGeneration != 9
            && KnownStarSystemCatalog.TryGet(systemId) == null
            && !StarSystemEditing.IsFrozen(layer))
        {
            // The warning sits above the normal cards, and the page still builds them.
            var notice = SystemCard("SystemGenerationCard");
            notice.AddChild(UiKit.BodyLabel(Loc.T(
                "The game now generates this star's planets differently from when "
                + "these edits were made. Check that each changed body is still the one "
                + "you meant, or FREEZE the system."), 11, AppTheme.Caution));
        }
        BuildSystemCard(SystemCard("SystemCard"), draftId, systemId, layer, def);
        BuildSystemBodiesCard(SystemCard("SystemBodiesCard"), draftId, systemId, layer);
        BuildSystemMoreCard(SystemCard("SystemMoreCard"), draftId, systemId, layer);
    }

    private static string SystemTitle(string systemId, JsonObject? layer)
    {
        // The layer's non-empty name wins. Otherwise the catalog name is used, and failing that
        // the raw id.
        string? name = (layer?["name"] as JsonValue)?.ToString();
        if (!string.IsNullOrEmpty(name))
            return name;
        return GalacticCatalog.Default.TryById(systemId)?.Name ?? systemId;
    }
}
