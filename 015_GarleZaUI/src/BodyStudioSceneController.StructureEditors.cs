using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using GarleZa.Core.Bodies;
using GarleZa.Core.Bodies.Structures;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Core.Codec;
using GarleZa.Engine;
using GarleZa.Mods;
using GarleZa.Mods.Codec;
using System.Text.Json.Nodes;
using Godot;
using static GarleZa.Loc;
using NativeFile = GarleZa.Engine.NativeFilePicker;
namespace GarleZa.UI;
internal sealed partial class BodyStudioSceneController
{
    /// <summary>
    /// Structure editor: display name, map group, spawn-pad flag, map-label
    /// toggle, ground-station flag, an optional picture with an optional
    /// collider drawn on top of it, and the position on the map.
    /// Saving writes straight to the mod; the body's own fields stay a
    /// session draft until APPLY.
    /// </summary>
    void ShowStructureEditor(StructureDef existing, int? index, StructureDef stockOverride)
        => new StructureEditorState { Owner = this, Index = index }.Show(existing, stockOverride);

    private sealed partial class StructureEditorState
    {
    internal void Show(StructureDef existing, StructureDef stockOverride)
    {
        // Editing an existing entry (index set) wins over the stock-override path even when a
        // stock definition is also passed.
        IsStockOverride = stockOverride != null && Index == null;
        // Existing structures and stock overrides belong to their own body;
        // a brand-new one goes to the session's candidate.
        TargetBodyId = existing?.BodyId
            ?? stockOverride?.BodyId
            ?? Owner.CandidateId();
        // A brand-new structure starts with an empty Id, so no stored picture is looked up for it.
        Definition = existing ?? stockOverride ?? new StructureDef
        {
            Id = "",
            Name = "",
            BodyId = TargetBodyId,
            Angle = PreviewSurfaceAngle,
        };
		Modal = UiModal.Open(Owner._uiLayer is null ? Owner._host : Owner._uiLayer,
			Index is not null ? T("EDIT STRUCTURE")
				: IsStockOverride ? T("OVERRIDE STOCK STRUCTURE")
				: T("NEW STRUCTURE"));
		var content = Modal.Content;
		content.AddChild(UiKit.BodyLabel(
			Loc.F("On {0}. Saving writes straight to the mod; the body's own fields stay a draft until APPLY.",
				Owner.BodyDisplayName(TargetBodyId)),
			12, AppTheme.TextSecondary));
		PinnedId = Definition.Id;
		content.AddChild(EditorFieldRow(T("Name"), Definition.Name, out Name));
		content.AddChild(EditorFieldRow(T("Map label group (optional)"), Definition.MapGroup ?? "", out MapGroup));
		IsSpawnPad = Definition.IsSpawnPad;
		content.AddChild(UiKit.ToggleRow(T("Spawn pad"), IsSpawnPad, on => IsSpawnPad = on));
		ShowOnMap = Definition.ShowOnMap;
		content.AddChild(UiKit.ToggleRow(T("Show on map"), ShowOnMap, on => ShowOnMap = on));
		GroundStation = Definition.GroundStation;
		GroundStationToggle = (UiToggle)UiKit.ToggleRow(T("Network ground station"), GroundStation, on => GroundStation = on);
		content.AddChild(GroundStationToggle);
		content.AddChild(UiKit.BodyLabel(T("Uncrewed craft in worlds with the communication network take commands while they can see a ground station."),
			11, AppTheme.TextSecondary));
		Importance = Definition.MapImportance;
		content.AddChild(MapImportanceRow(Importance, value => Importance = value));
		ErrorLabel = UiKit.BodyLabel("", 12, AppTheme.DangerBright);

		// Templates lead the editor; mod presets come first, then the
		// stock ones by name.
		PresetChoices = new List<StructurePresetDef>();
		// Mod presets go in first, so a mod preset whose id matches a stock preset hides the stock
		// one.
		var seenPreset = new HashSet<string>(StringComparer.Ordinal);
		var modCodecErrors = new CodecErrors();
		// A null result means no mod presets, and only the stock list is offered.
		var modPresets = StructurePresets.DecodeModPresets(Owner._mod.Manifest, modCodecErrors);
		if (modPresets is not null)
		{
			foreach (var preset in modPresets.Values)
			{
				if (seenPreset.Add(preset.Id)) PresetChoices.Add(preset);
			}
		}
		foreach (var preset in StructurePresets.Stock.Values.OrderBy(p => p.Name, StringComparer.Ordinal))
		{
			if (seenPreset.Add(preset.Id)) PresetChoices.Add(preset);
		}
		// A missing or unknown PresetId leaves no preset selected, which shows the "Data-driven"
		// chip as active.
		SelectedPreset = !string.IsNullOrEmpty(Definition.PresetId)
			? PresetChoices.FirstOrDefault(p => p.Id == Definition.PresetId) : null;

		CustomSections = new VBoxContainer();
		AddSection(content, T("TEMPLATE"));
		// Re-renders the sections below it against the current template;
		// reassigned once the widgets it refreshes exist.
		RefreshAfterTemplateChange = () => { };
		TemplateFlow = new HFlowContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
		TemplateFlow.AddThemeConstantOverride("h_separation", Mathf.RoundToInt(AppTheme.S(4)));
		TemplateFlow.AddThemeConstantOverride("v_separation", Mathf.RoundToInt(AppTheme.S(4)));
		content.AddChild(TemplateFlow);
#if GARLEZA_OTHER_VERSION // another version's template chips ("Data-driven" and the presets by name); the state's RebuildTemplates builds this version's (CUSTOM PICTURE, and a preset's ground-station flag)
		void RefreshTemplateChips()
		{
			// Snapshot the children before freeing them. QueueFree is deferred, and the whole chip
			// row is rebuilt so the selected state moves with the click.
			foreach (var child in templateFlow.GetChildren().ToArray()) child.QueueFree();
			templateFlow.AddChild(UiKit.Chip(T("Data-driven"), selectedPreset is null,
				() => { selectedPreset = null; RefreshTemplateChips(); refreshAfterTemplateChange(); }));
			foreach (var option in presetChoices)
			{
				templateFlow.AddChild(UiKit.Chip(option.Name,
					selectedPreset is not null && option.Id == selectedPreset.Id,
					() => { selectedPreset = option; RefreshTemplateChips(); refreshAfterTemplateChange(); }));
			}
		}
#endif
		RebuildTemplates();
		content.AddChild(CustomSections);

		// Only a data-driven structure (no PresetId) with at least one piece seeds the picture and
		// collider. Otherwise size and collider start empty.
		var firstPiece = Definition.PresetId is null && Definition.Pieces.Count > 0 ? Definition.Pieces[0] : null;
		// Picking a new image replaces the existing file on Save; remove
		// clears it without touching the browser.
		PendingSprite = null;
		SpriteCleared = false;
		// Sprite presence is checked once, when the editor opens. Later picks and removals are
		// tracked in pendingSprite and spriteCleared.
		HasExistingSprite = Definition.Id.Length > 0 && Owner._store.ReadStructureSprite(Owner._request.ModId, Definition.Id) is not null;
		// Height-to-width ratio of the first piece, e.g. 40 m wide by 20 m high gives 0.5. A zero
		// or missing width falls back to 1.0 so nothing divides by zero.
		Aspect = firstPiece is { Rect.W: > 0 } p0 ? p0.Rect.H / p0.Rect.W : 1.0;
		// An authored positive Width wins, then the first piece's width, else 0.
		SeededWidth = Definition.Width > 0 ? Definition.Width : firstPiece?.Rect.W ?? 0;
		PlaceAngle = Definition.Angle; PlaceTilt = Definition.TiltRad;
		PlaceDeckHeight = Definition.DeckHeightMetres;
		// Authored offset along the surface normal, in metres.
		TerrainOffset = Definition.TerrainOffsetMetres;
		EditedCollider = NormalisedOrNull(firstPiece?.Collider);
		// Works for both edit and new-structure: an untouched template
		// edit saves pieces: [] and keeps preset mode; a drawn collider
		// converts the structure to explicit pieces on save.
		AddSection(CustomSections, T("PICTURE"));
		PictureStatus = UiKit.BodyLabel(HasSprite() ? T("Picture set.") : T("No picture yet."),
			12, AppTheme.TextPrimary);
		CustomSections.AddChild(PictureStatus);
		// Position on the body: Place opens the placement editor over the live planet render.
		PlaceButton = UiKit.OutlinedButton(T("SET POSITION ON MAP"), icon: LucideIcons.Earth);
		var pictureButtons = new HBoxContainer();
		pictureButtons.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(4)));
		pictureButtons.AddChild(UiKit.OutlinedButton(T("PICK IMAGE"),
			() => Owner.PickStructurePicture(AcceptSprite, message => ErrorLabel.Text = message), LucideIcons.FolderOpen));
		pictureButtons.AddChild(UiKit.OutlinedButton(T("PASTE"), PastePicture, LucideIcons.ClipboardPaste));
		pictureButtons.AddChild(UiKit.OutlinedButton(T("REMOVE"), RemovePicture, LucideIcons.Trash, false, true));
		CustomSections.AddChild(pictureButtons);
		AddSection(CustomSections, T("COLLIDER"));
		// The toggle starts on only when the loaded collider actually has geometry.
		ColliderEnabled = EditedCollider is { HasGeometry: true };
		ColliderStatus = UiKit.BodyLabel("", 12, AppTheme.TextSecondary);
		ColliderToggleHost = new VBoxContainer();
		ColliderToggleHost.AddChild(UiKit.ToggleRow(T("Enable colliders"), ColliderEnabled,
			on => { ColliderEnabled = on; UpdateColliderStatus(); }));
		CustomSections.AddChild(ColliderToggleHost);
		CustomSections.AddChild(UiKit.OutlinedButton(T("DRAW COLLIDER"),
			EditCollider, LucideIcons.Pencil));
		CustomSections.AddChild(ColliderStatus);
		UpdatePictureStatus();
		UpdateColliderStatus();
		AddSection(content, T("PLACEMENT"));
		content.AddChild(EditorFieldRow(T("Terrain offset (m)"),
			BodyNumberText.Format(TerrainOffset), out TerrainOffsetInput));
		NumberFieldMath.Attach(TerrainOffsetInput);
		PlacementStatus = UiKit.BodyLabel("", 12, AppTheme.TextSecondary);
		// The typed value is trusted at save. A typed value is only
		// adopted once it parses - mid-edit states ("" / "-" / "57.")
		// must not fight the user.
		TerrainOffsetInput.TextChanged += _ =>
		{
			var text = TerrainOffsetInput.Text.Trim();
			// Invariant culture, so "57.5" parses the same everywhere. Values outside ±10000 m are
			// ignored and the last accepted value is kept.
			if (double.TryParse(text, NumberStyles.Float,
				CultureInfo.InvariantCulture, out double parsed) && parsed is >= -10000 and <= 10000)
			{
				ApplyTerrainOffsetText(text);
			}
		};
		PlaceButton.Pressed += Place;
#if GARLEZA_OTHER_VERSION // another version's placement: it applies the candidate for preview and opens a placement mini-screen (_placementPreviewBodyId, ActivatePlacementMiniScreen, ApplyCandidateForPreview) that no version here has; Place opens this version's StructurePlacementEditor
		placeBtn.Pressed += () =>
		{
			void open()
			{
				var previewBody = PlacementBody();
				if (previewBody is null) return;
				// Currency is keyed off the actual applied body, so opening
				// placement against a different body voids an earlier pick.
				if (_placementPreviewBodyId != previewBody.Id)
					_placementPreviewBodyId = previewBody.Id;
				placementStatus.Text = "";
				// The placement mini-screen swaps in beside the editor.
				if (ShowsDualColumns) ActivatePlacementMiniScreen(modal, placeBtn);
			}
			// If placement already previews the candidate, open directly. Otherwise the candidate
			// must pass validation and be applied first. A failed apply leaves placement closed.
			if (_placementPreviewBodyId == (_candidate ?? _lastGoodCandidate)?.Id) open();
			else
			{
				// Not in the real catalog yet - can't be, since a studio
				// body can never live in the game's folders. Mint it as
				// session-only content first (never touches disk), then open
				// placement against it.
				if (!ApplyCandidateForPreview(requireValidation: true,
					requireColliderMatchesManifest: false)) return;
				open();
			}
		};
#endif
		content.AddChild(PlaceButton);
		content.AddChild(PlacementStatus);
		PlacementHint = UiKit.BodyLabel("", 12, AppTheme.TextSecondary);
		UpdatePlacementHint();
		content.AddChild(PlacementHint);
		content.AddChild(ErrorLabel);
		// Assigned only now because it touches placeBtn, placementStatus and placementHint. Until
		// then the template chips call the no-op placeholder.
		RefreshAfterTemplateChange = () => { UpdateColliderStatus(); RefreshAll(); };
		RefreshAll();
		UpdateColliderStatus();
		Modal.AddAction(T("CANCEL"), CloseModal);
		Modal.AddAction(T("SAVE"), SaveStructure, primary: true);

#if GARLEZA_OTHER_VERSION // another version's handlers: placement from mod generation settings, streamed presets and derived paths (GenerationSettings, StructurePlacementStream, ReadDerivedPath), its own picture and collider refreshes; this version's are the state's (RefreshAll, UpdatePlacementStatus/Hint, CloseModal, AcceptSprite, PastePicture, UpdatePictureStatus, EditCollider, HasSprite, UpdateColliderStatus)
		void RefreshPlacement()
        {
			// A body counts as generated when generation is on and it has no authored override.
			bool generated = _mod.Manifest.GenerationSettings.Enabled
                && !TargetHasAuthoredOverride(targetBodyId);
			// A stock override never moves, so the position button stays hidden for it.
			if (isStockOverride)
			{
				placeBtn.Visible = false;
				placementStatus.Text = T("Stock position and size are unchanged. The override applies from the game's next start, and uninstalling this mod restores stock.");
				return;
			}
			// Streamed presets apply at world generation on top of stock.
			if (StructurePlacementStream.IsStreamedPreset(selectedPreset)
				&& (index.HasValue || generated))
			{
				placeBtn.Visible = false;
				UpdatePlacementFootnote();
				return;
			}
			// The button shows only for a new structure, on a non-generated body, that is the body
			// currently shown in placement preview.
			if (targetBodyId != _placementPreviewBodyId || index.HasValue || generated)
			{
				placeBtn.Visible = false;
			}
			else
			{
				placeBtn.Visible = true;
			}
		}

		// One source of truth for the placement footnote.
		void UpdatePlacementFootnote()
		{
			// Branch order matters: stock override, then streamed preset, then new structure, then
			// generated body, then offset. Earlier branches win.
			if (isStockOverride)
			{
				placementHint.Text = T("Stock position and size are unchanged. The picture override applies from the game's next start, and uninstalling this mod restores the stock picture.");
				return;
			}
			// Same streamed-preset test as RefreshPlacement, with the generated check written
			// inline.
			if (StructurePlacementStream.IsStreamedPreset(selectedPreset)
				&& (index.HasValue || (_mod.Manifest.GenerationSettings.Enabled
					&& !TargetHasAuthoredOverride(targetBodyId))))
			{
				placementHint.Text = T("Streamed landmark: stock plateaus keep their own struts, goal points and markers; this is placed on the surface alongside them.");
			}
			else if (!index.HasValue)
			{
				placementHint.Text = T("New landmarks are added as drafts, not saved to the mod yet. Save in the sidebar (or hit Apply) to write them to content.json5.");
			}
			else if (_mod.Manifest.GenerationSettings.Enabled
				&& !TargetHasAuthoredOverride(targetBodyId))
			{
				if (selectedPreset is not null)
				{
					placementHint.Text = string.Create(CultureInfo.InvariantCulture,
						$"Preview shows the candidate body's height; {T("Player View")} also covers generated moons. Saving streams settlement pieces on top of stock may overlap.");
				}
				else
				{
					// The derived path is keyed by body and generation-overrides hash. Null means
					// it has not been derived for the current settings yet.
					var cached = _store.ReadDerivedPath(targetBodyId,
						CandidateGenerationOverridesHash());
					placementHint.Text = cached is null
						? T("Derived landmarks update on the next live preview.")
						: T("Saving writes your placement, tilt and deck height as authored overrides of the derived ground points. Clear them on the structure to return to generated terrain.");
				}
			}
			else if (terrainOffset == 0)
			{
				placementHint.Text = T("Authored placement overrides the generated terrain - the pin follows the modelled landmarks from the next live preview.");
			}
			else
			{
				placementHint.Text = Loc.F(
					"Authored placement overrides the generated terrain - still {0} m below the terrain surface here before the offset applies.",
					BodyNumberText.Format(terrainOffset));
			}
		}

        void CancelDraftSession()
        {
            // A new structure whose body is already in placement preview closes without the
            // discard status.
            if (index is null && pinnedId is not null
                && string.Equals(_placementPreviewBodyId, targetBodyId, StringComparison.Ordinal))
                return;
            Status(T("Structure discarded."));
        }

		void SetPicture(byte[] png)
		{
			pendingSprite = png;
			spriteCleared = false;
			error.Text = "";
			RefreshPicture();
		}

		void PastePicture()
		{
			// The clipboard may hold no image at all, or an empty one. Both cases report an error
			// and keep the current picture.
			var image = DisplayServer.ClipboardGetImage();
			if (image is null || image.IsEmpty())
			{
				error.Text = T("The clipboard has no image.");
				return;
			}
			// Stored as PNG bytes, the same form the file picker delivers.
			SetPicture(image.SavePngToBuffer());
		}

		void RefreshPicture()
		{
			pictureStatus.Text = HasSprite() ? T("Picture set.") : T("No picture yet.");
		}

		void OpenColliderEditor()
		{
			// A freshly picked picture wins. Otherwise the stored sprite is read again, unless it
			// was removed in this session.
			var png = pendingSprite
				?? (hasExistingSprite && !spriteCleared ? _store.ReadStructureSprite(_request.ModId, def.Id) : null);
			if (png is null)
			{
				error.Text = T("Pick a picture first.");
				return;
			}
			OpenStructureColliderEditor(png, seededWidth, aspect, editedCollider, spec =>
			{
				editedCollider = spec;
				// Saving an empty drawing also switches colliders off.
				colliderEnabled = spec is { HasGeometry: true };
				RefreshCollider();
			});
		}

		bool HasSprite() => pendingSprite is not null || (hasExistingSprite && !spriteCleared);
		void RefreshCollider()
		{
			// A drawn collider outranks the template's collider in the status text.
			string baseText = editedCollider is { HasGeometry: true }
				? T("Collider drawn")
				: selectedPreset is not null ? T("Collider matches the template")
				: T("No collider (walk-through)");
			if (isStockOverride && colliderEnabled)
			{
				colliderStatus.Text = Loc.F("{0} replaces the stock shape. Uninstalling this mod restores the stock shape.", baseText);
			}
			else if (!colliderEnabled && editedCollider is { HasGeometry: true })
			{
				colliderStatus.Text = Loc.F("{0} stays saved but is hidden here and dropped from preview.", baseText);
			}
			else
			{
				colliderStatus.Text = baseText;
			}
		}
#endif
	}
    }

	static Control EditorFieldRow(string label, string value, out LineEdit input)
	{
		// Compact and mobile layouts stack the label above the field.
		bool compactEditor = AppTheme.IsCompact || AppTheme.IsMobile;
		// Desktop uses a side-by-side row; phones keep the stock vertical
		// label-over-field stack so the full name still has room to read.
		Control row = compactEditor ? new VBoxContainer() : new HBoxContainer();
		row.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(8)));
		var l = UiKit.SansLabel(label, 13, AppTheme.TextPrimary);
		// The fixed label width only applies to the side-by-side row.
		if (!compactEditor)
			l.CustomMinimumSize = new Vector2(AppTheme.S(FieldLabelMaxWidthMobile), 0f);
		row.AddChild(l);
		input = new LineEdit { Text = value, SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
		StyleStudioField(input, new(compactEditor ? 0 : 150, 38), 13);
		row.AddChild(input);
		return row;
	}

	void PickStructurePicture(Action<byte[]> onPicked, Action<string> onError) =>
		NativeFile.OpenImage(_uiLayer is null ? _host : _uiLayer, T("Pick image"),
			(_, bytes) => onPicked(ImageUpload.ToPng(bytes)), onError);

	private CelestialBody PlacementBody()
	{
		// Prefer the live candidate, then the last good one, resolved alongside the comparison
		// bodies. A failing build falls through to the scope's base bodies. An empty candidate id
		// gives null.
		var candidate = _candidate ?? _lastGoodCandidate;
		if (candidate is not null)
		{
			try { return SolarSystem.FromCatalog(CurrentComparisonBodies(candidate).ToList()).TryById(candidate.Id); } catch { }
		}
		string candidateId = CandidateId();
		if (candidateId.Length == 0) return null;
		try { return SolarSystem.FromCatalog(ScopeBaseBodies.ToList()).TryById(candidateId); } catch { return null; }
	}

	private void ShowWorldOverlay(Node overlay)
	{
		// Keep local copies so the layers hidden now are the ones restored. IsInstanceValid skips
		// layers that were freed meanwhile.
		var background = _backgroundLayer;
		var ui = _uiLayer;
		if (background is not null) background.Visible = false;
		if (ui is not null) ui.Visible = false;
		overlay.TreeExiting += () =>
		{
			if (background is not null && GodotObject.IsInstanceValid(background)) background.Visible = true;
			if (ui is not null && GodotObject.IsInstanceValid(ui)) ui.Visible = true;
		};
		_host.GetTree().Root.AddChild(overlay);
	}

	private void OpenStructureColliderEditor(byte[] pngBytes, double widthMetres, double aspect,
		StructureColliderSpec current, Action<StructureColliderSpec> onSave)
	{
		// The increasing sequence gives each opening its own sprite cache key. The key is removed
		// once the editor leaves the tree.
		var previewId = "__structure_preview__/" + _colliderPreviewSeq++;
		PartSpriteCache.RegisterPng(previewId, pngBytes);
		// E.g. 30 m wide at aspect 0.5 gives a 15 m tall host part.
		double heightMetres = widthMetres * aspect;
		var host = new PartDef
		{
			Id = previewId,
			Name = "structure",
			Width = widthMetres,
			Height = heightMetres,
			DryMass = 1,
			Collider = StructureToPartCollider(current, widthMetres, heightMetres),
		};
		// The same width and height are used to convert to and from part space, so a drawn shape
		// maps back to the same metres.
		var editor = new ColliderEditor(host,
			(spec, _) => onSave(PartToStructureCollider(spec, widthMetres, heightMetres)),
			T("STRUCTURE SHAPE"), noShapes: T("No shapes drawn"));
		editor.TreeExited += () => PartSpriteCache.Remove(previewId);
		ShowWorldOverlay(editor);
	}

    /// <summary>Mint a fresh, never-used structure id from the name, suffixing on
    /// collision. Ids are namespaced by the owning mod.</summary>
    string MintStructureId(string name, int? editingIndex)
    {
        // Structure ids share one flat namespace across the whole mod (the
        // loader rejects a duplicate of any id already registered), so a
        // "new" structure must avoid the ids of EVERY structure already in
        // this mod - not just the ones targeted at the same body - unless
        // we're renaming the very entry at editingIndex.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        for (int r = 0; r < _mod.Manifest.Structures.Count; r++)
        {
            if (editingIndex == r) continue;
            // Entries that are not JSON objects carry no id and are skipped. Null or empty ids are
            // skipped too.
            if (_mod.Manifest.Structures[r] is not JsonObject existing) continue;
            string sid = StringAt(existing, "id");
            if (sid is { Length: > 0 }) seen.Add(sid);
        }
        // Delegate the collision-suffix loop and ownership namespace to the
        // one shared unique-id rule instead of re-implementing it inline.
        return ModIdentity.ComposeUniqueId(ModIdentity.OwnerNamespace(_mod.Manifest.Id), name,
            "structure", seen.Contains);
    }

    /// <summary>True when <paramref name="id"/> is already used by some other
    /// structure in the mod than the one at <paramref name="editingIndex"/>.
    /// Structure ids are globally unique across the whole mod, not just among
    /// structures targeted at the same body, so this check spans the full list
    /// and skips the entry actually being edited (renaming in place).</summary>
    bool StructureIdExists(string id, int? editingIndex)
    {
        // Compares ids with exact ordinal matching, skipping the entry at editingIndex so renaming
        // in place does not count as a clash.
        for (int r = 0; r < _mod.Manifest.Structures.Count; r++)
        {
            if (editingIndex == r) continue;
            if (_mod.Manifest.Structures[r] is not JsonObject existing) continue;
            if (string.Equals(StringAt(existing, "id"), id, StringComparison.Ordinal)) return true;
        }
        return false;
    }

	bool SaveStructureToMod(StructureDef def, int? index, out string reason)
	{
		var manifest = _mod.Manifest;
		// Works on a deep copy of the structures array so the live manifest stays unchanged unless
		// the guarded commit accepts the new manifest.
		var structures = manifest.Structures.DeepClone().AsArray();
		var node = StructureDefCodec.ToJson(def);
		// An index outside the array, or none at all, appends the structure as a new entry instead
		// of replacing one.
		if (index is int editingIndex && editingIndex >= 0 && editingIndex < structures.Count)
			structures[editingIndex] = node;
		else
			AotJson.Add(structures, node);
		// Only one spawn pad per body: saving a spawn pad strips the flag from every other
		// structure aimed at the same body. The ReferenceEquals check skips the node just written.
		if (def.IsSpawnPad)
		{
			foreach (var sibling in structures)
			{
				if (ReferenceEquals(sibling, node)) continue;
				if (sibling is JsonObject sibObject
					&& StringAt(sibObject, "bodyId") == def.BodyId)
					sibObject.Remove("isSpawnPad");
			}
		}
		// Saving an id that is on the removed list takes it off that list, so the saved entry is
		// not dropped again. When the id is not listed, null is passed for the removed list.
		var removed = manifest.RemovedStructureIds.Contains(def.Id)
			? manifest.RemovedStructureIds.Where(removedId => removedId != def.Id).ToList()
			: null;
		var candidate = manifest.With(structures: structures,
			removedStructureIds: removed);
		return CommitManifestGuarded(manifest, candidate, out reason);
	}

    /// <summary>
    /// Landmark editor: display name, map group, map importance,
    /// ground-station flag and the surface position. Landmarks have no
    /// picture or collider; they appear as named map markers.
    /// </summary>
    void ShowLandmarkEditor(StructureDef existing, int? index, StructureDef stockOverride)
        => new LandmarkEditorState { owner = this, index = index }.Show(existing, stockOverride);

    private sealed partial class LandmarkEditorState
    {
    internal void Show(StructureDef existing, StructureDef stockOverride)
    {
        isStockOverride = stockOverride != null && index == null;
        targetBodyId = existing?.BodyId ?? stockOverride?.BodyId ?? owner.CandidateId();
        // New landmarks default to showing on the map, unlike new structures.
        def = existing ?? stockOverride ?? new StructureDef
        {
            Id = "",
            Name = "",
            BodyId = targetBodyId,
            Angle = PreviewSurfaceAngle,
            ShowOnMap = true,
        };
        modal = UiModal.Open(owner._uiLayer is null ? owner._host : owner._uiLayer,
            index is not null ? T("EDIT LANDMARK")
                : isStockOverride ? T("OVERRIDE LANDMARK")
                : T("NEW LANDMARK"),
            width: 480);
        var content = modal.Content;

        content.AddChild(UiKit.BodyLabel(T("Landmarks have no image or collision. They appear as named map markers; landmarks sharing a map label group collapse into one label."), 12, AppTheme.TextSecondary));

        pinnedId = def.Id;
        content.AddChild(EditorFieldRow(T("Name"), def.Name, out name));
        content.AddChild(EditorFieldRow(T("Map label group (optional)"), def.MapGroup ?? "", out mapGroup));
        importance = def.MapImportance;
        content.AddChild(MapImportanceRow(importance, SetImportance));
        groundStation = def.GroundStation;
        content.AddChild(UiKit.ToggleRow(T("Network ground station"), groundStation, SetGroundStation));
        content.AddChild(UiKit.BodyLabel(T("Uncrewed craft in worlds with the communication network take commands while they can see a ground station."),
            11, AppTheme.TextSecondary));
        error = UiKit.BodyLabel("", 12, AppTheme.DangerBright);

        AddSection(content, T("POSITION"));
        content.AddChild(EditorFieldRow(T("Surface angle (rad)"), BodyNumberText.Format(def.Angle), out angle));
        content.AddChild(EditorFieldRow(T("Terrain offset (m)"), BodyNumberText.Format(def.TerrainOffsetMetres), out terrainOffset));
        NumberFieldMath.Attach(angle);
        NumberFieldMath.Attach(terrainOffset);
        placementStatus = UiKit.BodyLabel("", 12, AppTheme.TextSecondary);
        // Either field changing re-previews the pin, including mid-edit text.
        angle.TextChanged += OnAngleChanged;
        terrainOffset.TextChanged += OnTerrainOffsetChanged;
        content.AddChild(UiKit.OutlinedButton(T("SET POSITION ON MAP"),
            OpenPlacementEditor, LucideIcons.Flag));
        content.AddChild(placementStatus);
        content.AddChild(error);
        RefreshPlacementStatus();
        modal.AddAction(T("CANCEL"), Cancel);
        modal.AddAction(T("SAVE"), SaveLandmark, primary: true);
    }
    }

}
