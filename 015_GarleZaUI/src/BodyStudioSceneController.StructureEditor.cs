using System;
using System.Collections.Generic;
using System.Linq;
using GarleZa.Core.Bodies.Structures;
using GarleZa.Core.Codec;
using GarleZa.Mods;
using Godot;

namespace GarleZa.UI;

internal sealed partial class BodyStudioSceneController
{
    /// <summary>
    /// Structure editor: display name, map group, spawn-pad flag, map-label toggle, ground-station
    /// flag, a template or an optional picture with an optional collider drawn on top of it, and
    /// the position on the map. Its state and handlers are <see cref="StructureEditorState"/>;
    /// saving writes straight to the mod.
    /// </summary>
    void ShowStructureEditor(StructureDef existing, int? index, StructureDef stockOverride)
    {
        // Editing an existing entry (index set) wins over the stock-override path.
        bool isStockOverride = stockOverride != null && index == null;
        // Existing structures and stock overrides belong to their own body; a brand-new one goes
        // to the session's candidate.
        string targetBodyId = existing?.BodyId ?? stockOverride?.BodyId ?? CandidateId();
        var def = existing ?? stockOverride ?? new StructureDef
        {
            Id = "",
            Name = "",
            BodyId = targetBodyId,
            Angle = PreviewSurfaceAngle,
        };
        var modal = UiModal.Open(_uiLayer is null ? _host : _uiLayer,
            index is not null ? Loc.T("EDIT STRUCTURE")
                : isStockOverride ? Loc.T("OVERRIDE STOCK STRUCTURE")
                : Loc.T("NEW STRUCTURE"));
        // Only a data-driven structure (no PresetId) with at least one piece seeds the picture and
        // collider.
        var firstPiece = def.PresetId is null && def.Pieces.Count > 0 ? def.Pieces[0] : null;
        var state = new StructureEditorState
        {
            Owner = this,
            Definition = def,
            Modal = modal,
            Index = index,
            IsStockOverride = isStockOverride,
            PinnedId = def.Id,
            TargetBodyId = targetBodyId,
            IsSpawnPad = def.IsSpawnPad,
            ShowOnMap = def.ShowOnMap,
            GroundStation = def.GroundStation,
            Importance = def.MapImportance,
            HasExistingSprite = def.Id.Length > 0 && _store.ReadStructureSprite(_request.ModId, def.Id) is not null,
            // Height over width of the first piece; a missing width reads as square.
            Aspect = firstPiece is { Rect.W: > 0 } p0 ? p0.Rect.H / p0.Rect.W : 1.0,
            SeededWidth = def.Width > 0 ? def.Width : firstPiece?.Rect.W ?? 0,
            PlaceAngle = def.Angle,
            PlaceTilt = def.TiltRad,
            PlaceDeckHeight = def.DeckHeightMetres,
            TerrainOffset = def.TerrainOffsetMetres,
            EditedCollider = NormalisedOrNull(firstPiece?.Collider),
        };
        state.ColliderEnabled = state.EditedCollider is { HasGeometry: true };
        var content = modal.Content;
        content.AddChild(UiKit.BodyLabel(
            Loc.F("On {0}. Saving writes straight to the mod; the body's own fields stay a draft until APPLY.",
                BodyDisplayName(targetBodyId)),
            12, AppTheme.TextSecondary));
        content.AddChild(EditorFieldRow(Loc.T("Name"), def.Name, out state.Name));
        content.AddChild(EditorFieldRow(Loc.T("Map label group (optional)"), def.MapGroup ?? "", out state.MapGroup));
        content.AddChild(UiKit.ToggleRow(Loc.T("Spawn pad"), state.IsSpawnPad, state.SetSpawnPad));
        content.AddChild(UiKit.ToggleRow(Loc.T("Show on map"), state.ShowOnMap, state.SetShowOnMap));
        state.GroundStationToggle = (UiToggle)UiKit.ToggleRow(Loc.T("Network ground station"), state.GroundStation, state.SetGroundStation);
        content.AddChild(state.GroundStationToggle);
        content.AddChild(UiKit.BodyLabel(Loc.T("Uncrewed craft in worlds with the communication network take commands while they can see a ground station."),
            ValidationTab, AppTheme.TextSecondary));
        content.AddChild(MapImportanceRow(state.Importance, state.SetImportance));
        state.ErrorLabel = UiKit.BodyLabel("", 12, AppTheme.DangerBright);

        // Templates lead the editor; mod presets come first, so a mod preset whose id matches a
        // stock one hides it, then the stock ones by name.
        var seenPreset = new HashSet<string>(StringComparer.Ordinal);
        var modPresets = StructurePresets.DecodeModPresets(_mod.Manifest, new CodecErrors());
        if (modPresets is not null)
        {
            foreach (var preset in modPresets.Values)
            {
                if (seenPreset.Add(preset.Id)) state.PresetChoices.Add(preset);
            }
        }
        foreach (var preset in StructurePresets.Stock.Values.OrderBy(p => p.Name, StringComparer.Ordinal))
        {
            if (seenPreset.Add(preset.Id)) state.PresetChoices.Add(preset);
        }
        // A missing or unknown PresetId leaves no preset selected: the custom picture is active.
        state.SelectedPreset = !string.IsNullOrEmpty(def.PresetId)
            ? state.PresetChoices.FirstOrDefault(p => p.Id == def.PresetId) : null;
        AddSection(content, Loc.T("TEMPLATE"));
        state.TemplateFlow = new HFlowContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        state.TemplateFlow.AddThemeConstantOverride("h_separation", Mathf.RoundToInt(AppTheme.S(4)));
        state.TemplateFlow.AddThemeConstantOverride("v_separation", Mathf.RoundToInt(AppTheme.S(4)));
        content.AddChild(state.TemplateFlow);

        // The picture and collider apply only to a custom (non-template) structure.
        state.CustomSections = new VBoxContainer();
        content.AddChild(state.CustomSections);
        AddSection(state.CustomSections, Loc.T("PICTURE"));
        state.PictureStatus = UiKit.BodyLabel("", JumpFilterThreshold, AppTheme.TextPrimary);
        state.CustomSections.AddChild(state.PictureStatus);
        var pictureButtons = new HBoxContainer();
        pictureButtons.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(4)));
        pictureButtons.AddChild(UiKit.OutlinedButton(Loc.T("PICK IMAGE"), state.PickPicture, LucideIcons.FolderOpen));
        pictureButtons.AddChild(UiKit.OutlinedButton(Loc.T("PASTE"), state.PastePicture, LucideIcons.ClipboardPaste));
        pictureButtons.AddChild(UiKit.OutlinedButton(Loc.T("REMOVE"), state.RemovePicture, LucideIcons.Trash, false, true));
        state.CustomSections.AddChild(pictureButtons);
        AddSection(state.CustomSections, Loc.T("COLLIDER"));
        state.ColliderToggleHost = new VBoxContainer();
        state.ColliderToggleHost.AddChild(UiKit.ToggleRow(Loc.T("Enable colliders"), state.ColliderEnabled, state.SetColliderEnabled));
        state.CustomSections.AddChild(state.ColliderToggleHost);
        state.CustomSections.AddChild(UiKit.OutlinedButton(Loc.T("DRAW COLLIDER"), state.EditCollider, LucideIcons.Pencil));
        state.ColliderStatus = UiKit.BodyLabel("", 12, AppTheme.TextSecondary);
        state.CustomSections.AddChild(state.ColliderStatus);

        AddSection(content, Loc.T("PLACEMENT"));
        content.AddChild(EditorFieldRow(Loc.T("Terrain offset (m)"), BodyNumberText.Format(state.TerrainOffset), out state.TerrainOffsetInput));
        NumberFieldMath.Attach(state.TerrainOffsetInput);
        state.TerrainOffsetInput.TextChanged += state.ApplyTerrainOffsetText;
        state.PlaceButton = UiKit.OutlinedButton(Loc.T("SET POSITION ON MAP"), state.Place, LucideIcons.Earth);
        content.AddChild(state.PlaceButton);
        state.PlacementStatus = UiKit.BodyLabel("", 12, AppTheme.TextSecondary);
        content.AddChild(state.PlacementStatus);
        state.PlacementHint = UiKit.BodyLabel("", 12, AppTheme.TextSecondary);
        content.AddChild(state.PlacementHint);
        content.AddChild(state.ErrorLabel);

        // A template change shows or hides the custom sections and rewrites the status lines.
        state.RefreshAfterTemplateChange = state.RefreshAll;
        state.RebuildTemplates();
        state.UpdateColliderStatus();
        state.RefreshAll();
        modal.AddAction(Loc.T("CANCEL"), state.CloseModal);
        modal.AddAction(Loc.T("SAVE"), state.SaveStructure, primary: true);
    }
}
