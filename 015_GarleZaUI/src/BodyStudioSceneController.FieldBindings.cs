/*
 * Connects studio editor controls to a JSON-backed body model, bakes a picture into a radial
 * profile, and holds the state of the structure editor modal. Each path or array-item binding
 * converts typed text to SI units and writes it into the owner's model. It records any failure in
 * the owner's _inputErrors map under the field's path, then calls MarkDirty so the owner can
 * react. StructureEditorState keeps the modal's picture, collider and placement values in plain
 * fields, and its Update methods rebuild labels and button states from them. Placement overlays
 * return their results through ApplyPlacement or ApplyPresetPlacement, which copy them back into
 * those fields.
 */
using Godot;
using GarleZa;
using GarleZa.Core.Bodies;
using GarleZa.Core.Bodies.Structures;
using GarleZa.Core.Maths;
using GarleZa.Engine;
using GarleZa.Engine.Audio;
using GarleZa.Mods;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace GarleZa.UI;

internal sealed partial class BodyStudioSceneController
{
    private sealed partial record PreviewBuildRequest;

    /// <summary>
    /// Binds one editor control to a model path; ProvenancePath is the key looked up in the
    /// composition's provenance map and is kept separately from Path, the key written to the model.
    /// </summary>
    private sealed class PathFieldBinding
    {
        public BodyStudioSceneController Owner = null!;
        public string Path = "";
        public string ProvenancePath = "";
        public Label SourceIndicator = null!;
        public ColorRect? Marker;
        public Button? Reset;
        public BodyFieldKind Kind;
        public string FieldLabel = "";
        public LineEdit Edit = null!;
        public MeasureQuantity DisplayQuantity;
        public bool ColorAlpha;
        public MeasureQuantity? Quantity;

        /// <summary>
        /// The indicator shows only for an inherited value with a known source; "stock", "charted"
        /// and "generated" get fixed wording, and any other source string is shown as a mod through
        /// ModDisplayName.
        /// </summary>
        public void UpdateSourceIndicator(bool overridden, string? source)
        {
            SourceIndicator.Visible = !overridden && source is not null;
            SourceIndicator.TooltipText = source switch
            {
                "stock" => Loc.T("Inherited from the stock catalog"),
                "charted" or "generated" => Loc.F("Inherited from {0}", Owner.ScopeSourceLabel()),
                null => "",
                _ => Loc.F("Inherited from mod {0}", Owner.ModDisplayName(source))
            };
        }

        public void Refresh()
        {
            bool overridden = Owner._model.PathOverridden(Path);
            // With no composition, or no provenance entry, source stays null and the indicator is
            // hidden.
            string? source = Owner._composition?.Provenance.TryGetValue(ProvenancePath, out string? value) == true ? value : null;
            if (Marker is not null) ShowWhen(Marker, overridden);
            // The reset button is both hidden and disabled when the path holds no override.
            if (Reset is not null) { ShowWhen(Reset, overridden); Reset.Disabled = !overridden; }
            UpdateSourceIndicator(overridden, source);
        }

        public void ResetPath()
        {
            // The stored error is dropped too, because the rejected text no longer describes the
            // field after the path is reset.
            Owner._model.ResetPath(Path);
            Owner._inputErrors.Remove(Path);
            Owner.MarkDirty();
        }

        public void Toggle(bool value)
        {
            // Toggles go through the same text parser as typed fields, using the literals "true"
            // and "false".
            string? error = Owner._model.SetFromText(Path, value ? "true" : "false", Kind);
            if (error is not null) { Owner._inputErrors[Path] = Loc.F("{0}: {1}", FieldLabel, error); Owner.SetStatus(Owner._inputErrors[Path], true); }
            else Owner._inputErrors.Remove(Path);
            Refresh();
            Owner.MarkDirty(false);
        }

        public void ResetText() =>
            Edit.Text = FieldText(Kind, DisplayQuantity, ColorAlpha, Owner._model.DisplayValue(Path));

        public void ApplyText(string text)
        {
            // Converting to SI happens first, so the colour merge and the model parser both see
            // model units.
            if (Quantity is { } model) text = BodyStudioUnits.ToSi(model, text);
            if (Kind == BodyFieldKind.HexColor)
                text = BodyFieldText.ColorForModel(text, Owner._model.DisplayValue(Path));
            string? error = Owner._model.SetFromText(Path, text, Kind);
            if (error is not null)
            {
                string message = Loc.F("{0}: {1}", FieldLabel, error);
                Owner._inputErrors[Path] = message;
                Owner.MarkDirty(false);
                Owner.SetStatus(message, true);
                return;
            }
            Owner._inputErrors.Remove(Path);
            // Changing the id renames the art references: the picture path is rebuilt only when
            // picture bytes are loaded, and the close-up path only when close-up bytes exist and
            // have not been cleared.
            if (Path == "id" && Owner._pictureBytes is not null) Owner._model.SetNode("appearance.picture.texture", JsonValue.Create(Owner.PictureRef(Owner.CandidateId())));
            if (Path == "id" && Owner._closeBytes is not null && !Owner._closeCleared) Owner._model.SetNode("appearance.picture.surfaceTexture", JsonValue.Create(ModLayout.BodyClosePicturePath(Owner.SpriteKey(Owner.CandidateId()!))));
            if (Path == "id") Owner.RetargetArtReferences();
            Refresh();
            Owner.MarkDirty(false);
        }

        public void Clear()
        {
            // Writing null to the path is how a field is emptied.
            Owner._model.SetNode(Path, null);
            Owner._inputErrors.Remove(Path);
            Owner.MarkDirty();
        }

        /// <summary>
        /// Opens a picker over the UI layer, falling back to the host, that lists a system-centre
        /// entry followed by the comparison bodies sorted by name.
        /// </summary>
        public void PickOrbit(Button choose)
        {
            UiModal picker = UiModal.Open(Owner._uiLayer ?? (Node)Owner._host, Loc.T("ORBITS"), 480f);
            // Select writes the body id, or null for the system centre, updates the button caption
            // to match, and closes the picker.
            void Select(string? id, string name)
            {
                Owner._model.SetNode(Path, id is null ? null : JsonValue.Create(id));
                Owner._inputErrors.Remove(Path);
                choose.Text = name;
                Refresh();
                Owner.MarkDirty(false);
                picker.Close();
            }
            picker.Content.AddChild(UiKit.ActionRow(LucideIcons.Sun, Loc.T("None · System centre"), () => Select(null, Loc.T("None · System centre"))));
            foreach (BodyDef candidate in Owner.CurrentComparisonBodies(null).OrderBy(body => body.Name))
                picker.Content.AddChild(UiKit.ActionRow(LucideIcons.Globe, candidate.Name, () => Select(candidate.Id, candidate.Name)));
        }
    }

    /// <summary>
    /// Binds one control to Key inside the object at Index of the array at Path.
    /// </summary>
    private sealed class ArrayItemFieldBinding
    {
        public BodyStudioSceneController Owner = null!;
        public string Path = "";
        public int Index;
        public LineEdit Edit = null!;
        public BodyFieldKind Kind;
        public MeasureQuantity DisplayQuantity;
        public string Key = "";
        public MeasureQuantity? Quantity;
        public string FieldLabel = "";

        public void ResetText()
        {
            JsonArray values = Owner.EffectiveArray(Path);
            // If the index is out of range or the entry is not an object, the text box is left as
            // it is.
            if (Index < values.Count && values[Index] is JsonObject item)
                Edit.Text = FieldText(Kind, DisplayQuantity, false, FormatNode(item[Key]));
        }

        public void ApplyText(string text)
        {
            if (Quantity is { } model) text = BodyStudioUnits.ToSi(model, text);
            // Errors are keyed per item, so for Path "rings", Index 2 and Key "color" the key is
            // "rings[2].color".
            string item = $"{Path}[{Index}].{Key}";
            if (Kind == BodyFieldKind.HexColor)
                text = BodyFieldText.ColorForModel(text, Owner.ArrayItemText(Path, Index, Key));
            // Any parse failure gives one generic "invalid value" message, unlike path bindings,
            // which show the model's own error text.
            if (!TryNode(text, Kind, out JsonNode? node))
            {
                string message = Loc.F("{0}: invalid value", FieldLabel);
                Owner._inputErrors[item] = message;
                Owner.MarkDirty(false);
                Owner.SetStatus(message, true);
                return;
            }
            JsonArray values = Owner.EffectiveArray(Path);
            // If the entry has gone or is not an object, nothing is written and any stored error
            // for the item stays.
            if (Index >= values.Count || values[Index] is not JsonObject entry) return;
            // Only the one key of the entry is changed, and then the whole effective array is
            // written back to the path.
            entry[Key] = node;
            Owner._model.SetNode(Path, values);
            Owner._inputErrors.Remove(item);
            Owner.MarkDirty(false);
        }
    }

    /// <summary>
    /// Holds a copy of a picture's size, RGBA bytes and radius so Bake can run on its own inputs.
    /// </summary>
    private sealed class ProfileBakeJob
    {
        public int Width;
        public int Height;
        public byte[] Rgba = null!;
        public double Radius;

        public (RadialProfileBaker.Result Profile, MaterialMaskDef? Mask) Bake()
        {
            RadialProfileBaker.Result result = RadialProfileBaker.FromPicture(Width, Height, Rgba, Radius, 1024, 32d, false);
            // A material mask is built only for concave profiles, otherwise it is null; the result
            // is passed by ref, so the tuple carries the result as it stands after the mask call.
            return (result, result.IsConcave ? RadialProfileBaker.MaterialMaskFromPicture(Width, Rgba, ref result, Radius, 32d) : default(MaterialMaskDef?));
        }
    }

    private sealed partial class StructureEditorState
    {
        public BodyStudioSceneController Owner = null!;
        public bool IsSpawnPad;
        public bool ShowOnMap;
        public bool GroundStation;
        public MapImportance Importance;
        public StructureDef Definition = null!;
        public VBoxContainer CustomSections = null!;
        public StructurePresetDef? SelectedPreset;
        public HFlowContainer TemplateFlow = null!;
        public Label ErrorLabel = null!;
        public Action RefreshAfterTemplateChange = null!;
        public List<StructurePresetDef> PresetChoices = [];
        public UiToggle? GroundStationToggle;
        /// <summary>
        /// PendingSprite is a newly chosen picture, HasExistingSprite says one is already stored,
        /// and SpriteCleared marks the stored one as removed.
        /// </summary>
        public byte[]? PendingSprite;
        public bool HasExistingSprite;
        public bool SpriteCleared;
        public Label PictureStatus = null!;
        public Button PlaceButton = null!;
        /// <summary>
        /// Height divided by width of the picture.
        /// </summary>
        public double Aspect;
        public double SeededWidth;
        public StructureColliderSpec? EditedCollider;
        public Label ColliderStatus = null!;
        public bool ColliderEnabled;
        public VBoxContainer ColliderToggleHost = null!;
        public Label PlacementStatus = null!;
        public double PlaceAngle;
        public string TargetBodyId = "";
        public double TerrainOffset;
        public double PlaceTilt;
        public LineEdit TerrainOffsetInput = null!;
        public Label PlacementHint = null!;
        public UiModal Modal = null!;
        public int? Index;
        public bool IsStockOverride;
        public string? PinnedId;
        public LineEdit Name = null!;
        public LineEdit MapGroup = null!;
        public double PlaceDeckHeight;

        public void SetSpawnPad(bool value) => IsSpawnPad = value;

        public void SetShowOnMap(bool value) => ShowOnMap = value;

        public void SetGroundStation(bool value) => GroundStation = value;

        public void SetImportance(MapImportance value) => Importance = value;

        /// <summary>
        /// Compares preset ids ordinally, so letter case matters.
        /// </summary>
        public bool MatchesPreset(StructurePresetDef preset) =>
            string.Equals(preset.Id, Definition.PresetId, StringComparison.Ordinal);

        public void UpdateCustomSections() => CustomSections.Visible = SelectedPreset is null;

        /// <summary>
        /// Rebuilds every chip: the custom chip is selected when no preset is chosen, and a preset
        /// chip is selected only if it is the same instance as SelectedPreset.
        /// </summary>
        public void RebuildTemplates()
        {
            ClearChildren(TemplateFlow);
            TemplateFlow.AddChild(UiKit.Chip(Loc.T("CUSTOM PICTURE"), SelectedPreset is null, SelectCustomPicture, FieldAdornmentWidth));
            foreach (StructurePresetDef preset in PresetChoices)
                TemplateFlow.AddChild(UiKit.Chip(preset.Name.ToUpperInvariant(), ReferenceEquals(SelectedPreset, preset), new PresetChipState { chipPreset = preset, editor = this }.SelectPreset, FieldAdornmentWidth));
        }

        /// <summary>
        /// Clears the preset, wipes the error, redraws the chips, then runs the owner's callback
        /// for the template change.
        /// </summary>
        public void SelectCustomPicture()
        {
            SelectedPreset = null;
            ErrorLabel.Text = "";
            RebuildTemplates();
            RefreshAfterTemplateChange();
        }

        /// <summary>
        /// Because &amp;&amp; binds tighter than ||, this is true for a new picture, or for a
        /// stored picture that has not been removed.
        /// </summary>
        public bool HasSprite() => PendingSprite is not null || HasExistingSprite && !SpriteCleared;

        public void UpdatePictureStatus()
        {
            PictureStatus.Text = PendingSprite is not null ? Loc.T("New picture selected.")
                : SpriteCleared ? Loc.T("Picture removed. Pick a new one to save.")
                : HasExistingSprite ? Loc.T("Picture set.")
                : Loc.T("No picture yet.");
            // Placing needs either a preset or a picture.
            PlaceButton.Disabled = SelectedPreset is null && !HasSprite();
        }

        public void AcceptSprite(byte[] bytes)
        {
            PendingSprite = bytes;
            SpriteCleared = false;
            // The aspect comes from the PNG size; a picture 200 wide and 100 tall gives 0.5. The
            // seeded width is taken from the picture only if none is set yet.
            if (TryPngSize(bytes, out int width, out int height) && width > 0)
            {
                Aspect = (double)height / width;
                if (SeededWidth <= 0d) SeededWidth = width;
            }
            ErrorLabel.Text = "";
            UpdatePictureStatus();
        }

        public void PickPicture() => Owner.PickStructurePicture(AcceptSprite, ShowError);

        public void ShowError(string message) => ErrorLabel.Text = message;

        public async void PastePicture()
        {
            byte[]? png = await ClipboardImage.ReadPngAsync();
            // After the clipboard await the modal may have closed, so the label must still be
            // valid and inside the tree before it is touched.
            if (!GodotObject.IsInstanceValid(ErrorLabel) || !ErrorLabel.IsInsideTree()) return;
            if (png is null)
            {
                ErrorLabel.Text = Loc.T("No image on the clipboard.");
                return;
            }
            AcceptSprite(png);
        }

        public void RemovePicture()
        {
            PendingSprite = null;
            SpriteCleared = true;
            // The collider is dropped with the picture because the collider editor is opened over
            // that picture.
            EditedCollider = null;
            UpdatePictureStatus();
        }

        public void UpdateColliderStatus()
        {
            int polygons = EditedCollider?.Polygons.Count ?? 0;
            // The structure counts as cosmetic when the collider is switched off or has no
            // polygons.
            ColliderStatus.Text = !ColliderEnabled || polygons == 0
                ? Loc.T("No collider; the structure is cosmetic.")
                : Loc.F("Collider enabled: {0} polygon(s).", polygons);
        }

        public void SetColliderEnabled(bool value)
        {
            ColliderEnabled = value;
            UpdateColliderStatus();
        }

        public void EditCollider()
        {
            if (!HasSprite())
            {
                ErrorLabel.Text = Loc.T("Upload a picture before drawing a collider.");
                return;
            }
            // Falls back to the sprite stored for this mod and structure id; if none can be read
            // the method returns without a message.
            byte[]? sprite = PendingSprite ?? Owner._store.ReadStructureSprite(Owner._request.ModId, Definition.Id);
            if (sprite is null) return;
            // A width of 1 is used when no width has been seeded yet.
            Owner.OpenStructureColliderEditor(sprite, SeededWidth > 0d ? SeededWidth : 1d, Aspect, EditedCollider, AcceptCollider);
        }

        public void AcceptCollider(StructureColliderSpec? spec)
        {
            EditedCollider = spec;
            // The collider is enabled when the returned spec has geometry, and the toggle row is
            // rebuilt so it shows that new state.
            ColliderEnabled = spec is not null && spec.HasGeometry;
            ClearChildren(ColliderToggleHost);
            ColliderToggleHost.AddChild(UiKit.ToggleRow(Loc.T("Enable colliders"), ColliderEnabled, SetColliderEnabled));
            UpdateColliderStatus();
        }

        public void UpdatePlacementStatus()
        {
            // Angles are stored in radians and shown in degrees.
            float degrees = Mathf.RadToDeg((float)PlaceAngle);
            string tilt = PlaceTilt != 0d ? Loc.F(" · tilted {0:0.#}°", Mathf.RadToDeg((float)PlaceTilt)) : "";
            // The preset status leaves out the width, since the preset sets the size.
            if (SelectedPreset is { } preset)
                PlacementStatus.Text = string.Concat(Loc.F("{0:0.0}° around {1} · {2} preset", degrees, Owner.BodyDisplayName(TargetBodyId), preset.Name), Loc.F(" · {0:0.##} m terrain offset", TerrainOffset), tilt);
            else
                PlacementStatus.Text = string.Concat(Loc.F("{0:0.0}° around {1}", degrees, Owner.BodyDisplayName(TargetBodyId)), Loc.F(" · {0:0.##} m terrain offset", TerrainOffset), SeededWidth > 0d ? Loc.F(" · {0:0.#} m wide", SeededWidth) : "", tilt);
        }

        public void ApplyTerrainOffsetText(string text)
        {
            // Text that does not parse is ignored and the previous offset is kept; Place parses
            // the input box again anyway.
            if (!BodyNumberText.TryParse(text, out double value)) return;
            TerrainOffset = value;
            UpdatePlacementStatus();
        }

        public void Place()
        {
            // Place reads the input box directly rather than relying on the last valid
            // TerrainOffset.
            if (!BodyNumberText.TryParse(TerrainOffsetInput.Text, out TerrainOffset))
            {
                ErrorLabel.Text = Loc.T("Terrain offset must be a finite number.");
                return;
            }
            // For presets the placement gets zero width and aspect, and no picture is decoded.
            if (SelectedPreset is { } preset)
            {
                CelestialBody? presetBody = Owner.PlacementBody();
                if (presetBody is null)
                {
                    ErrorLabel.Text = Loc.T("Fix validation errors to place on this body.");
                    return;
                }
                Owner.ShowWorldOverlay(new StructurePlacementEditor(
                    presetBody,
                    preset,
                    new StructurePlacement(PlaceAngle, TerrainOffset, 0d, 0d, PlaceTilt),
                    ApplyPresetPlacement,
                    Owner._pictureTexture,
                    !Owner._pictureCleared,
                    Owner.GroundPictureTexture(),
                    Owner.PlacementNeighbours(Definition.Id)));
                return;
            }
            if (!HasSprite())
            {
                ErrorLabel.Text = Loc.T("Upload a picture before placing.");
                return;
            }
            byte[]? sprite = PendingSprite ?? Owner._store.ReadStructureSprite(Owner._request.ModId, Definition.Id);
            if (sprite is null) return;
            // The custom picture is decoded from PNG into a texture for the placement overlay.
            Image image = new();
            if (image.LoadPngFromBuffer(sprite) != Godot.Error.Ok)
            {
                ErrorLabel.Text = Loc.T("Picture failed to decode.");
                return;
            }
            CelestialBody? body = Owner.PlacementBody();
            if (body is null)
            {
                ErrorLabel.Text = Loc.T("Fix validation errors to place on this body.");
                return;
            }
            Owner.ShowWorldOverlay(new StructurePlacementEditor(
                body,
                ImageTexture.CreateFromImage(image),
                new StructurePlacement(PlaceAngle, TerrainOffset, SeededWidth > 0d ? SeededWidth : 1d, Aspect, PlaceTilt),
                ApplyPlacement,
                false,
                Owner._pictureTexture,
                !Owner._pictureCleared,
                Owner.GroundPictureTexture(),
                Owner.PlacementNeighbours(Definition.Id)));
        }

        /// <summary>
        /// For presets only the angle, tilt and terrain offset are copied back; width and aspect
        /// stay with the preset.
        /// </summary>
        public void ApplyPresetPlacement(StructurePlacement placed)
        {
            PlaceAngle = placed.Angle;
            PlaceTilt = placed.Tilt;
            TerrainOffset = placed.TerrainOffset;
            TerrainOffsetInput.Text = BodyNumberText.Format(placed.TerrainOffset);
            ErrorLabel.Text = "";
            UpdatePlacementStatus();
        }

        /// <summary>
        /// For custom pictures the width and aspect chosen in the overlay are also kept, so a later
        /// Place starts from them.
        /// </summary>
        public void ApplyPlacement(StructurePlacement placed)
        {
            PlaceAngle = placed.Angle;
            PlaceTilt = placed.Tilt;
            TerrainOffset = placed.TerrainOffset;
            TerrainOffsetInput.Text = BodyNumberText.Format(placed.TerrainOffset);
            SeededWidth = placed.Width;
            Aspect = placed.Aspect;
            ErrorLabel.Text = "";
            UpdatePlacementStatus();
        }

        public void UpdatePlacementHint()
        {
            PlacementHint.Text = SelectedPreset is not null
                ? Loc.T("Drag the structure around the live planet render to set its position and tune terrain offset live. Size and collision come from the preset.")
                : Loc.T("Drag the structure around the live planet render to set its position, terrain offset and size. Available once a picture is set.");
        }

        /// <summary>
        /// Brings every label, the section visibility and the Place button in line with the current
        /// fields.
        /// </summary>
        public void RefreshAll()
        {
            UpdateCustomSections();
            UpdatePictureStatus();
            UpdatePlacementStatus();
            UpdatePlacementHint();
        }

        public void CloseModal()
        {
            // The click sound plays only when an audio instance exists; the modal closes either
            // way.
            UiAudio.Instance?.PlayClack();
            Modal.Close();
        }
    }
}
