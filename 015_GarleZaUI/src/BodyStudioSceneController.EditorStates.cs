/*
 * Holds the state objects behind Body Studio's modal editors and form fields. Each object captures
 * the values an event handler needs and calls back into the owning controller. Structure and
 * landmark saves validate the typed text, choose an id, build a StructureDef, reject duplicate ids
 * and pass it to the owner's SaveStructureToMod, then close the modal and refresh. Number-field,
 * ore and plume states turn text or slider input into record edits through the owner's
 * EditOreRegion, EditPlume and EditGroup. Typed problems are recorded in the owner's _inputErrors
 * under a per-field key, and that key is removed once the input is accepted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using GarleZa.Core.Bodies;
using GarleZa.Core.Bodies.Structures;
using GarleZa.Core.Colony;
using GarleZa.Core.Galaxy;
using GarleZa.Core.Maths;
using GarleZa.Engine.Audio;
using GarleZa.Mods;

namespace GarleZa.UI;

internal sealed partial class BodyStudioSceneController
{
	private sealed partial class StructureEditorState
	{
		/// <summary>
		/// Validates the editor, writes or removes the sprite, then saves the definition. Every
		/// failure puts a message in ErrorLabel and returns without closing the modal.
		/// </summary>
		internal void SaveStructure()
		{
			// TerrainOffset is re-read from its text box on every save attempt, and text that
			// BodyNumberText rejects stops the save here.
			if (!BodyNumberText.TryParse(this.TerrainOffsetInput.Text, out this.TerrainOffset))
			{
				this.ErrorLabel.Text = Loc.T("Terrain offset must be a finite number.");
				return;
			}
			// A preset-based structure needs no picture. A custom one needs a picture that
			// HasSprite reports.
			if (this.SelectedPreset == null && !this.HasSprite())
			{
				this.ErrorLabel.Text = Loc.T("Upload a picture for the structure.");
				return;
			}
			// Because && binds looser than |, this reads as (Index.HasValue | IsStockOverride) &&
			// PinnedId.Length > 0. An edited or overridden structure with a pinned id keeps that
			// id; in every other case an id is minted from the typed name.
			string requestedId = this.Index.HasValue | this.IsStockOverride && this.PinnedId.Length > 0 ? this.PinnedId : this.Owner.MintStructureId(this.Name.Text, this.Index);
			string error = "";
			// flag is true when the chosen preset is the one the definition already came from. In
			// that case the saved deck height and width are kept; otherwise the preset's own
			// values seed them.
			bool flag = this.SelectedPreset != null && string.Equals(this.Definition.PresetId, this.SelectedPreset.Id, StringComparison.Ordinal);
			StructureDef structureDef;
			if (this.SelectedPreset != null)
			{
				// In this branch a blank name falls back to the id, and a blank map group is
				// stored as null. Pieces are taken from the preset.
				structureDef = new StructureDef
				{
					Id = requestedId,
					Name = ((this.Name.Text.Trim().Length == 0) ? requestedId : this.Name.Text.Trim()),
					BodyId = this.TargetBodyId,
					Angle = this.PlaceAngle,
					TerrainOffsetMetres = this.TerrainOffset,
					TiltRad = this.PlaceTilt,
					DeckHeightMetres = (flag ? this.Definition.DeckHeightMetres : this.SelectedPreset.DeckHeightMetres),
					Width = (flag ? this.Definition.Width : this.SelectedPreset.Width),
					IsSpawnPad = this.IsSpawnPad,
					ShowOnMap = this.ShowOnMap,
					GroundStation = this.GroundStation,
					MapGroup = ((this.MapGroup.Text.Trim().Length > 0) ? this.MapGroup.Text.Trim() : null),
					MapImportance = this.Importance,
					PresetId = this.SelectedPreset.Id,
					Pieces = this.SelectedPreset.Pieces
				};
			}
			else
			{
				// The custom path leaves building and validation to BuildStructureFromEditor,
				// which reports problems through error. The edited collider is passed only while
				// ColliderEnabled is set.
				structureDef = BodyStudioSceneController.BuildStructureFromEditor(requestedId, this.Name.Text.Trim(), this.TargetBodyId, this.PlaceAngle, this.PlaceTilt, this.TerrainOffset, this.PlaceDeckHeight, this.SeededWidth, this.Aspect, this.IsSpawnPad, this.ShowOnMap, this.GroundStation, this.MapGroup.Text.Trim(), this.Importance, this.ColliderEnabled ? this.EditedCollider : null, out error);
			}
			StructureDef structureDef2 = structureDef;
			// Only the custom path can yield null, and its message comes from
			// BuildStructureFromEditor.
			if (structureDef2 == null)
			{
				this.ErrorLabel.Text = error;
				return;
			}
			if (this.Owner.StructureIdExists(structureDef2.Id, this.Index))
			{
				this.ErrorLabel.Text = Loc.T("Another structure already uses this id.");
				return;
			}
			// The sprite stored under the final id is read before any change, so it can be written
			// back if the save below fails.
			byte[] array = this.Owner._store.ReadStructureSprite(this.Owner._request.ModId, structureDef2.Id);
			if (this.SelectedPreset != null)
			{
				// Choosing a preset deletes any stored picture under this id. A custom structure
				// either writes a new upload or deletes the sprite after a clear; otherwise it
				// leaves the sprite as it was.
				if (array != null)
				{
					this.Owner._store.DeleteStructureSprite(this.Owner._request.ModId, structureDef2.Id);
				}
			}
			else if (this.PendingSprite != null)
			{
				this.Owner._store.WriteStructureSprite(this.Owner._request.ModId, structureDef2.Id, this.PendingSprite);
			}
			else if (this.SpriteCleared)
			{
				this.Owner._store.DeleteStructureSprite(this.Owner._request.ModId, structureDef2.Id);
			}
			// Sprite files are changed before the definition is saved, so a failed save has to
			// undo them.
			if (!this.Owner.SaveStructureToMod(structureDef2, this.Index, out var error2))
			{
				// The earlier bytes are restored, or the file is deleted when no sprite existed
				// before the save.
				if (array != null)
				{
					this.Owner._store.WriteStructureSprite(this.Owner._request.ModId, structureDef2.Id, array);
				}
				else
				{
					this.Owner._store.DeleteStructureSprite(this.Owner._request.ModId, structureDef2.Id);
				}
				// The full mod set is reapplied from the store only when this mod is enabled.
				if (this.Owner.EnabledIds().Contains(this.Owner._request.ModId))
				{
					ModManager.ApplyAll(this.Owner._store.List(), this.Owner.EnabledIds());
				}
				this.ErrorLabel.Text = Loc.F("Not saved: {0}", error2);
			}
			else
			{
				// On success the modal closes first, then the mod view refreshes and the status
				// line names the saved structure.
				this.Modal.Close();
				this.Owner.RefreshModAfterStructureChange();
				this.Owner.SetStatus(Loc.F("Saved structure \"{0}\".", structureDef2.Name));
			}
		}
	}

	/// <summary>
	/// Handler state for one preset chip: chipPreset is the preset it selects, and editor is the
	/// structure editor it updates.
	/// </summary>
	private sealed class PresetChipState
	{
		public StructurePresetDef chipPreset;

		public StructureEditorState editor;

		internal void SelectPreset()
		{
			// The ground-station setting follows the preset's default only when switching to a
			// different preset, so clicking the selected chip again keeps the user's toggle.
			// SetPressedNoSignal updates the toggle without firing its handler.
			if (this.editor.SelectedPreset != this.chipPreset)
			{
				this.editor.GroundStation = this.chipPreset.GroundStation;
				this.editor.GroundStationToggle?.SetPressedNoSignal(this.editor.GroundStation);
				this.editor.GroundStationToggle?.SyncVisual();
			}
			this.editor.SelectedPreset = this.chipPreset;
			this.editor.ErrorLabel.Text = "";
			// Runs after SelectedPreset is assigned, so the rebuild and refresh see the new
			// preset.
			this.editor.RebuildTemplates();
			this.editor.RefreshAfterTemplateChange();
		}
	}

	private sealed partial class LandmarkEditorState
	{
		public MapImportance importance;

		public bool groundStation;

		public Label placementStatus;

		public LineEdit angle;

		public LineEdit terrainOffset;

		public BodyStudioSceneController owner;

		public string targetBodyId;

		public Label error;

		public StructureDef def;

		public UiModal modal;

		public int? index;

		public bool isStockOverride;

		public string pinnedId;

		public LineEdit name;

		public LineEdit mapGroup;

		/// <summary>
		/// Cached ApplyPlacement delegate, created the first time OpenPlacementEditor runs and
		/// reused on later openings.
		/// </summary>
		public Action<StructurePlacement> applyPlacement;

		internal void SetImportance(MapImportance value)
		{
			this.importance = value;
		}

		internal void SetGroundStation(bool value)
		{
			this.groundStation = value;
		}

		/// <summary>
		/// The angle text is treated as radians and shown in degrees. For example, 3.14159 shows as
		/// 180.0°. If either box fails to parse, a prompt replaces the status.
		/// </summary>
		internal void RefreshPlacementStatus()
		{
			if (BodyNumberText.TryParse(this.angle.Text, out var degrees) && BodyNumberText.TryParse(this.terrainOffset.Text, out var terrainOffset))
			{
				this.placementStatus.Text = Loc.F("{0:0.0}° around {1} · {2:0.##} m terrain offset", Mathf.RadToDeg((float)degrees), this.owner.BodyDisplayName(this.targetBodyId), terrainOffset);
			}
			else
			{
				this.placementStatus.Text = Loc.T("Enter a finite angle and terrain offset.");
			}
		}

		/// <summary>
		/// Both text-changed handlers ignore the new text and re-read both boxes, so the status
		/// always reflects the pair.
		/// </summary>
		internal void OnAngleChanged(string a)
		{
			this.RefreshPlacementStatus();
		}

		internal void OnTerrainOffsetChanged(string a)
		{
			this.RefreshPlacementStatus();
		}

		/// <summary>
		/// Runs the same angle and offset checks as SaveLandmark, and additionally needs the owner
		/// to supply a body to place on.
		/// </summary>
		internal void OpenPlacementEditor()
		{
			if (!BodyNumberText.TryParse(this.angle.Text, out var angle))
			{
				this.error.Text = Loc.T("Landmark angle must be a finite number.");
				return;
			}
			if (!BodyNumberText.TryParse(this.terrainOffset.Text, out var terrainOffset))
			{
				this.error.Text = Loc.T("Terrain offset must be a finite number.");
				return;
			}
			CelestialBody celestialBody = this.owner.PlacementBody();
			if (celestialBody == null)
			{
				this.error.Text = Loc.T("Fix validation errors to place on this body.");
				return;
			}
			Action<StructurePlacement> onApply = this.applyPlacement ?? (this.applyPlacement = this.ApplyPlacement);
			// The overlay starts from the typed angle and offset. The owner's picture is passed
			// together with a flag that is false once that picture was cleared, and
			// PlacementNeighbours receives this landmark's id.
			Node mapSide = new StructurePlacementEditor(celestialBody, BodyStudioSceneController.LandmarkPlacementTexture(), new StructurePlacement(angle, terrainOffset, 24.0, 1.0, 0.0), onApply, true, this.owner._pictureTexture, !this.owner._pictureCleared, this.owner.GroundPictureTexture(), this.owner.PlacementNeighbours(this.def.Id));
			this.owner.ShowWorldOverlay(mapSide);
		}

		/// <summary>
		/// Writes the chosen values back as formatted text, because SaveLandmark reads the text
		/// boxes rather than any stored number.
		/// </summary>
		internal void ApplyPlacement(StructurePlacement placed)
		{
			double angle = placed.Angle;
			double terrainOffset = placed.TerrainOffset;
			this.angle.Text = BodyNumberText.Format(angle);
			this.terrainOffset.Text = BodyNumberText.Format(terrainOffset);
			this.error.Text = "";
			this.RefreshPlacementStatus();
		}

		internal void Cancel()
		{
			UiAudio.Instance?.PlayClack();
			this.modal.Close();
		}

		/// <summary>
		/// Validates both numbers, the id and the name, then saves a piece-less structure marked to
		/// show on the map.
		/// </summary>
		internal void SaveLandmark()
		{
			if (!BodyNumberText.TryParse(this.angle.Text, out var angle))
			{
				this.error.Text = Loc.T("Landmark angle must be a finite number.");
				return;
			}
			if (!BodyNumberText.TryParse(this.terrainOffset.Text, out var terrainOffset))
			{
				this.error.Text = Loc.T("Terrain offset must be a finite number.");
				return;
			}
			// Same id rule as SaveStructure: a pinned id is kept only when editing or overriding
			// and the id is non-empty.
			string requestedId = this.index.HasValue | this.isStockOverride && this.pinnedId.Length > 0 ? this.pinnedId : this.owner.MintStructureId(this.name.Text, this.index);
			// An empty id and a blank name give the same message.
			if (requestedId.Length == 0 || this.name.Text.Trim().Length == 0)
			{
				this.error.Text = Loc.T("Landmark name is required.");
				return;
			}
			if (this.owner.StructureIdExists(requestedId, this.index))
			{
				this.error.Text = Loc.T("Another structure or landmark uses this id.");
				return;
			}
			// Tilt, width, deck height and spawn pad are not set here, so they keep StructureDef's
			// defaults.
			StructureDef structureDef = new StructureDef
			{
				Id = requestedId,
				Name = this.name.Text.Trim(),
				BodyId = this.targetBodyId,
				Angle = angle,
				TerrainOffsetMetres = terrainOffset,
				ShowOnMap = true,
				MapGroup = ((this.mapGroup.Text.Trim().Length > 0) ? this.mapGroup.Text.Trim() : null),
				MapImportance = this.importance,
				GroundStation = this.groundStation,
				Pieces = Array.Empty<StructurePieceSpec>()
			};
			// No sprite is involved, so a failed save only shows the message.
			if (!this.owner.SaveStructureToMod(structureDef, this.index, out var error))
			{
				this.error.Text = Loc.F("Not saved: {0}", error);
				return;
			}
			this.modal.Close();
			this.owner.RefreshModAfterStructureChange();
			this.owner.SetStatus(Loc.F("Saved landmark \"{0}\".", structureDef.Name));
		}
	}

	/// <summary>
	/// Tracks a LineEdit's last text in previous so that typing can be regrouped relative to it,
	/// and forwards accepted text to commit.
	/// </summary>
	private sealed class NumberFieldState
	{
		public Action<string> commit;

		public LineEdit edit;

		public bool whole;

		public string previous;

		internal void Commit(string text)
		{
			this.commit(text);
		}

		/// <summary>
		/// Text that TrySettle accepts replaces the box contents, moves the caret to the end and is
		/// committed. Pending text is committed as typed, and anything else is not committed.
		/// IsInstanceValid skips an edit that has already been freed.
		/// </summary>
		internal void Settle()
		{
			if (GodotObject.IsInstanceValid(this.edit) && BodyNumberText.TrySettle(this.edit.Text, this.whole, out string settled))
			{
				this.edit.Text = settled;
				this.edit.CaretColumn = settled.Length;
				this.previous = settled;
				this.commit(settled);
			}
			else if (GodotObject.IsInstanceValid(this.edit) && BodyNumberText.IsPending(this.edit.Text))
			{
				this.commit(this.edit.Text);
			}
		}

		internal void SettleOnSubmit(string a)
		{
			this.Settle();
		}

		/// <summary>
		/// Records every change but commits only text that IsPending does not flag.
		/// </summary>
		internal void TrackText(string text)
		{
			this.previous = text;
			if (!BodyNumberText.IsPending(text))
			{
				this.commit(text);
			}
		}

		/// <summary>
		/// Pending text is only tracked. Other text is regrouped against previous and the caret
		/// position, and the box is rewritten only when the result differs.
		/// </summary>
		internal void RegroupText(string text)
		{
			if (BodyNumberText.IsPending(text))
			{
				this.previous = text;
				return;
			}
			string regrouped = BodyNumberText.RegroupTyped(this.previous, text, this.edit.CaretColumn, out var caret);
			if (regrouped != text)
			{
				this.edit.Text = regrouped;
				this.edit.CaretColumn = caret;
			}
			this.previous = regrouped;
			this.commit(regrouped);
		}
	}

	private sealed class JumpPickerState
	{
		public UiModal modal;

		public BodyStudioSceneController owner;

		public string systemId;

		public Action<StarSystemDef> onStarPicked;

		public Action<string> onStarFailed;

		/// <summary>
		/// Closes the jump modal before opening the star picker. The success and failure delegates
		/// are cached the first time they are used.
		/// </summary>
		internal void PickOtherSystem()
		{
			this.modal.Close();
			// The picker is parented to _uiLayer when that is set, otherwise to _host.
			StartLocationPicker.PickStarSystem(this.owner._uiLayer ?? (Node)this.owner._host, Loc.T("EDIT ANOTHER STAR SYSTEM"), Loc.T("Pick any star, charted or generated, to list its planets and moons."), this.onStarPicked ?? (this.onStarPicked = this.ShowSystem), this.onStarFailed ?? (this.onStarFailed = this.ReportFailure), null, null, null, null);
		}

		internal void ShowSystem(StarSystemDef star)
		{
			// The star with id "sol" is passed as null, so the jump picker reopens without a
			// system id.
			this.owner.ShowJumpPicker((star.Id == "sol") ? null : star.Id);
		}

		internal void ReportFailure(string reason)
		{
			this.owner.SetStatus(reason, error: true);
		}
	}

	private sealed class JumpBodyChoice
	{
		public JumpEntry chosen;

		public JumpPickerState picker;

		/// <summary>
		/// Closes the picker modal, then opens the chosen body within the picker's systemId.
		/// </summary>
		internal void OpenChosen()
		{
			this.picker.modal.Close();
			this.picker.owner.OpenOtherBody(this.picker.systemId, this.chosen.Id, this.chosen.Name);
		}
	}

	private sealed class JumpSystemChoice
	{
		public string chosen;

		public JumpPickerState picker;

		/// <summary>
		/// Closes the current modal and reopens the jump picker for the chosen system id.
		/// </summary>
		internal void ShowChosen()
		{
			this.picker.modal.Close();
			this.picker.owner.ShowJumpPicker(this.chosen);
		}
	}

	/// <summary>
	/// Binds one numeric text box to the ore region at index in the owner's _oreList. quantity
	/// selects whether the box edits the angle or the width.
	/// </summary>
	private sealed class OreNumberFieldState
	{
		public int index;

		public BodyStudioSceneController owner;

		public MeasureQuantity quantity;

		public LineEdit edit;

		public BodyFieldKind kind;

		public Func<string, string> commit;

		public string errorKey;

		internal void Refresh()
		{
			// The list can shrink while the field still exists. An out-of-range index leaves the
			// text unchanged.
			if (this.index >= this.owner._oreList.Count)
			{
				return;
			}
			// Angles are read through ResourceDeposits.Normalize; any other quantity reads
			// WidthMeters.
			double value = ((this.quantity == MeasureQuantity.Angle) ? ResourceDeposits.Normalize(this.owner._oreList[this.index].Angle) : this.owner._oreList[this.index].WidthMeters);
			this.edit.Text = BodyStudioSceneController.FieldText(this.kind, this.quantity, false, BodyNumberText.Format(value));
		}

		internal void Commit(string text)
		{
			// The typed text is converted to SI units for quantity before the callback runs. A
			// non-null return is the problem message.
			string problem = this.commit(BodyStudioUnits.ToSi(this.quantity, text).Trim());
			if (problem != null)
			{
				// Stored under errorKey, so a later valid entry clears only this field's error.
				this.owner._inputErrors[this.errorKey] = problem;
				this.owner.SetStatus(problem, error: true);
				this.owner.MarkDirty();
			}
			else
			{
				this.owner._inputErrors.Remove(this.errorKey);
			}
		}
	}

	private sealed class OreMineCapState
	{
		public string errorKey;

		public int index;

		public BodyStudioSceneController owner;

		/// <summary>
		/// Accepts empty text, which clears the cap, or a whole number from 1 to 50. For example,
		/// "0" or "51" records an error and leaves the region unchanged, while "12" sets MineCap to
		/// 12.
		/// </summary>
		internal void CommitMineCap(string text)
		{
			text = text.Trim();
			if (text.Length == 0)
			{
				this.owner._inputErrors.Remove(this.errorKey);
				this.owner.EditOreRegion(this.index, (AuthoredResourceRegion r) => r with { MineCap = null }, false, "mineCap");
			}
			else if (!BodyNumberText.TryParseInteger(text, out var value) || value < 1 || value > 50)
			{
				this.owner._inputErrors[this.errorKey] = Loc.F("Mine cap: type a whole number from {0} to {1}, or leave it empty for the body's own", 1, 50);
				this.owner.SetStatus(this.owner._inputErrors[this.errorKey], error: true);
				this.owner.MarkDirty();
			}
			else
			{
				this.owner._inputErrors.Remove(this.errorKey);
				this.owner.EditOreRegion(this.index, (AuthoredResourceRegion r) => r with { MineCap = value }, false, "mineCap");
			}
		}

		internal void ClearMineCap()
		{
			this.owner._inputErrors.Remove(this.errorKey);
			// Unlike the typed path, this passes true and no edit key.
			this.owner.EditOreRegion(this.index, (AuthoredResourceRegion r) => r with { MineCap = null }, true);
		}
	}

	private sealed class MineCapValue
	{
		public int value;

		/// <summary>
		/// Returns a copy of the record with a fixed cap; the with expression leaves r itself
		/// unchanged.
		/// </summary>
		internal AuthoredResourceRegion Apply(AuthoredResourceRegion r)
		{
			return r with { MineCap = this.value };
		}
	}

	/// <summary>
	/// Defers building a disclosure's contents until it is first expanded, and filled ensures fill
	/// runs at most once.
	/// </summary>
	private sealed class LazyDisclosureState
	{
		public bool filled;

		public Action<VBoxContainer> fill;

		public UiDisclosure disclosure;

		public BodyStudioSceneController owner;

		public string caption;

		internal void FillOnce()
		{
			if (!this.filled)
			{
				this.filled = true;
				this.fill(this.disclosure.Body);
			}
		}

		internal void OnToggled(bool expanded)
		{
			// The open state is saved per caption in _plumeGroupOpen on every toggle, including
			// collapse, before any fill runs.
			this.owner._plumeGroupOpen[this.caption] = expanded;
			if (expanded)
			{
				this.FillOnce();
			}
		}
	}

	private sealed class PlumeEditorState
	{
		public BodyStudioSceneController owner;

		public int index;

		public PlumeSpec plume;

		public LineEdit.TextChangedEventHandler nameChanged;

		public Func<double> placeValue;

		public Func<double, string> placeCommit;

		public Func<string> placeHint;

		public Action<double> tiltChanged;

		internal void FocusPlume()
		{
			// Uses the owner's current plume at index when it exists, falling back to the plume
			// captured when the editor was built.
			this.owner.FocusPreviewOnPlume(this.owner.CurrentPlume(this.index)?.AngleRad ?? this.plume.AngleRad, this.owner.CurrentPlume(this.index)?.Look ?? this.plume.Look);
		}

		/// <summary>
		/// Adds the name row, the Place angle row and the Tilt slider, and routes each change back
		/// through this object's methods.
		/// </summary>
		internal void FillFields(VBoxContainer box)
		{
			BodyStudioSceneController.FieldGridRow row = BodyStudioSceneController.NewFieldRow(Loc.T("Name"), false, out var hbox, out var _);
			LineEdit lineEdit = new LineEdit
			{
				Name = "PlumeName",
				Text = (this.plume.Name ?? ""),
				PlaceholderText = Loc.T("No name"),
				MaxLength = PlumeNameMaxLength,
				SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
				TooltipText = Loc.T("Shown in Body Studio only, to tell plumes apart")
			};
			LineEdit lineEdit2 = lineEdit;
			// When form fields stack, the minimum width is 0 instead of FieldInputMinWidth.
			BodyStudioSceneController.StyleStudioField(lineEdit2, new Vector2(UiKit.StackFormFields ? 0f : FieldInputMinWidth, 36f), 12, true);
			lineEdit2.TextChanged += this.SetName;
			lineEdit2.FocusExited += this.owner._plumeHistory.BreakCoalescing;
			hbox.AddChild(lineEdit2);
			BodyStudioSceneController.EndFieldRow(hbox, BodyStudioSceneController.FieldSlot(BodyStudioSceneController.UnitSlotWidth()), BodyStudioSceneController.FieldSlot(EditorTopBarChrome.ToolSide(40f)));
			box.AddChild(row);
			box.AddChild(this.owner.PlumeNumberRow("Place", Loc.T("Place"), MeasureQuantity.Angle, BodyFieldKind.Number, this.PlaceValue, this.CommitPlace, this.PlaceHint));
			// Tilt ranges from -0.6 to 0.6 radians in steps of 0.005 and is displayed in degrees.
			box.AddChild(this.owner.PlumeSlider(Loc.Mark("Tilt"), this.plume.TiltRad, -0.6, 0.6, this.SetTilt, BodyStudioSceneController.DegreesNumber, 0.005, DegreesPerRadian, Loc.Mark("Lean off straight up; positive leans clockwise on the preview"), "°"));
		}

		internal void SetName(string text)
		{
			// Blank or whitespace-only names are stored as null, and the edit is tagged "name".
			string trimmed = text.Trim();
			this.owner.EditPlume(this.index, (PlumeSpec p) => p with
			{
				Name = ((trimmed.Length == 0) ? null : trimmed)
			}, "name");
		}

		internal double PlaceValue()
		{
			// A missing plume reads as angle 0 before normalising.
			return ResourceDeposits.Normalize(this.owner.CurrentPlume(this.index)?.AngleRad ?? 0.0);
		}

		/// <summary>
		/// Rejects NaN and infinities with a message. A finite angle is wrapped by
		/// PlumeLayout.Wrap, and null signals success to the number row.
		/// </summary>
		internal string CommitPlace(double angle)
		{
			if (!double.IsFinite(angle))
			{
				return Loc.T("Place: type an angle");
			}
			this.owner.EditPlume(this.index, (PlumeSpec p) => p with
			{
				AngleRad = PlumeLayout.Wrap(angle)
			}, "angle");
			return null;
		}

		internal string PlaceHint()
		{
			// Returns empty text when there is no current plume.
			return this.owner.CurrentPlume(this.index)?.AngleRad is double angleRad ? this.owner.PlumePlaceHint(angleRad) : "";
		}

		internal void SetTilt(double value)
		{
			// Rounds to four decimals, so 0.123456 is stored as 0.1235.
			this.owner.EditPlume(this.index, (PlumeSpec p) => p with
			{
				TiltRad = Math.Round(value, 4)
			}, "tilt");
		}
	}

	private sealed class PlumeNameValue
	{
		public string trimmed;

		/// <summary>
		/// Same rule as SetName: an empty trimmed name becomes null on the copied record.
		/// </summary>
		internal PlumeSpec Apply(PlumeSpec p)
		{
			return p with
			{
				Name = ((this.trimmed.Length == 0) ? null : this.trimmed)
			};
		}
	}

	private sealed class PlumeAngleValue
	{
		public double angle;

		internal PlumeSpec Apply(PlumeSpec p)
		{
			// Wraps the stored angle the same way CommitPlace does.
			return p with
			{
				AngleRad = PlumeLayout.Wrap(this.angle)
			};
		}
	}

	private sealed class PlumeTiltValue
	{
		public double value;

		internal PlumeSpec Apply(PlumeSpec p)
		{
			// Rounds the tilt to four decimals, matching SetTilt.
			return p with
			{
				TiltRad = Math.Round(this.value, 4)
			};
		}
	}

	private sealed partial class PlumeGroupFields
	{
		public BodyStudioSceneController owner;

		public int index;

		public PlumeScatter group;

		public Func<double> countValue;

		public Func<double, string> countCommit;

		public Action<int> spreadChanged;

		public Func<double> arcCenterValue;

		public Func<double, string> arcCenterCommit;

		public Func<string> arcCenterHint;

		public Func<double> arcWidthValue;

		public Func<double, string> arcWidthCommit;

		public Func<double> spacingValue;

		public Func<double, string> spacingCommit;

		public Func<string> spacingHint;

		public Action<double> sizeVariationChanged;

		public Action<double> tiltVariationChanged;

		/// <summary>
		/// Focuses on the arc center when one is set, otherwise on FirstSiteAngle, otherwise on 0.
		/// </summary>
		internal void FocusGroup()
		{
			PlumeScatter plumeScatter = this.owner.CurrentGroup(this.index) ?? this.group;
			BodyStudioSceneController bodyStudioSceneController = this.owner;
			bodyStudioSceneController.FocusPreviewOnPlume(plumeScatter.ArcCenterRad ?? (this.owner.FirstSiteAngle(this.index) ?? 0.0), plumeScatter.Look);
		}

		internal void FillFields(VBoxContainer box)
		{
			box.AddChild(this.owner.PlumeNumberRow("Count", Loc.T("Vents"), null, BodyFieldKind.Integer, this.CountValue, this.CommitCount, null, null, null, null));
			box.AddChild(this.owner.PlumeSeedRow(this.index, this.group));
			// The arc choice counts as active only with a center and a width below a full turn
			// (2π). A full-width arc shows as choice 0, and only an active arc adds the center and
			// width rows.
			bool active = this.group.ArcCenterRad.HasValue && this.group.ArcWidthRad < 6.283185307179586;
			box.AddChild(UiKit.ChoiceRow(Loc.T("Spread over"), BodyStudioSceneController.LocAll(BodyStudioSceneController.PlumeSpreadNames), active ? 1 : 0, this.SetSpread, BodyStudioSceneController.LocAll(BodyStudioSceneController.PlumeSpreadTooltips)));
			if (active)
			{
				box.AddChild(this.owner.PlumeNumberRow("ArcCenter", Loc.T("Arc center"), MeasureQuantity.Angle, BodyFieldKind.Number, this.ArcCenterValue, this.CommitArcCenter, this.ArcCenterHint));
				box.AddChild(this.owner.PlumeNumberRow("ArcWidth", Loc.T("Arc width"), MeasureQuantity.Angle, BodyFieldKind.Number, this.ArcWidthValue, this.CommitArcWidth, null, null, null, null));
			}
			box.AddChild(this.owner.PlumeNumberRow("MinSpacing", Loc.T("Least spacing"), MeasureQuantity.Angle, BodyFieldKind.Number, this.SpacingValue, this.CommitSpacing, this.SpacingHintText, Loc.T("How far apart vents stand, from each other and from every other plume")));
			box.AddChild(this.owner.PlumeSlider(Loc.Mark("Size variation"), this.group.SizeVariation, 0.0, 0.9, this.SetSizeVariation, null, 0.01, null, Loc.Mark("Each vent is up to this much smaller than the size below"), "%"));
			box.AddChild(this.owner.PlumeSlider(Loc.Mark("Tilt variation"), this.group.TiltVariationRad, 0.0, 0.6, this.SetTiltVariation, BodyStudioSceneController.DegreesNumber, 0.005, DegreesPerRadian, Loc.Mark("Largest random lean of a vent off straight up"), "°"));
		}

		internal double CountValue()
		{
			return this.owner.CurrentGroup(this.index)?.Count ?? 0;
		}

		internal string CommitCount(double value)
		{
			// The upper limit is the free sites plus the vents this group already holds. For
			// example, 5 free sites and a count of 3 allow 0 to 8.
			int num = this.owner.SitesLeft() + (this.owner.CurrentGroup(this.index)?.Count ?? 0);
			// Comparing with Math.Floor rejects fractions such as 2.5.
			if (value < 0.0 || value > (double)num || value != Math.Floor(value))
			{
				return Loc.F("Vents: type a whole number from 0 to {0} (a body holds at most {1})", num, 64);
			}
			this.owner.EditGroup(this.index, (PlumeScatter g) => g with
			{
				Count = (int)value
			}, "count");
			return null;
		}

		internal void SetSpread(int choice)
		{
			// Choice 1 turns arc spread on; any other choice turns it off.
			this.owner.SetGroupSpread(this.index, choice == 1);
		}

		internal double ArcCenterValue()
		{
			return ResourceDeposits.Normalize(this.owner.CurrentGroup(this.index)?.ArcCenterRad ?? 0.0);
		}

		internal string CommitArcCenter(double angle)
		{
			if (!double.IsFinite(angle))
			{
				return Loc.T("Arc center: type an angle");
			}
			// Moving the center goes through BodyStudioPlumeEditing.MovedArc rather than a plain
			// field copy.
			this.owner.EditGroup(this.index, (PlumeScatter g) => BodyStudioPlumeEditing.MovedArc(g, angle), "arcCenter");
			return null;
		}

		internal string ArcCenterHint()
		{
			return this.owner.CurrentGroup(this.index)?.ArcCenterRad is double angle ? this.owner.PlumePlaceHint(angle) : "";
		}

		internal double ArcWidthValue()
		{
			// A missing group reads as a full turn.
			return this.owner.CurrentGroup(this.index)?.ArcWidthRad ?? (Math.PI * 2.0);
		}

		internal string CommitArcWidth(double width)
		{
			// The comparisons are negated so NaN is also rejected, because every comparison with
			// NaN is false. The accepted range is 0.02 to 2π radians.
			if (!(width >= 0.02) || !(width <= Math.PI * 2.0))
			{
				return Loc.F("Arc width: type {0} to {1}", BodyStudioSceneController.AngleUnitText(0.02), BodyStudioSceneController.AngleUnitText(Math.PI * 2.0));
			}
			this.owner.EditGroup(this.index, (PlumeScatter g) => g with
			{
				ArcWidthRad = width
			}, "arcWidth");
			return null;
		}

		internal double SpacingValue()
		{
			return this.owner.CurrentGroup(this.index)?.MinSpacingRad ?? 0.0;
		}

		internal string CommitSpacing(double spacing)
		{
			// Same pattern for spacing: anything outside 0 to π, including NaN, returns a message.
			if (!(spacing >= 0.0) || !(spacing <= Math.PI))
			{
				return Loc.F("Least spacing: type {0} to {1}", BodyStudioSceneController.AngleUnitText(0.0), BodyStudioSceneController.AngleUnitText(Math.PI));
			}
			this.owner.EditGroup(this.index, (PlumeScatter g) => g with
			{
				MinSpacingRad = spacing
			}, "spacing");
			return null;
		}

		internal string SpacingHintText()
		{
			return this.owner.CurrentGroup(this.index) is PlumeScatter plumeScatter ? this.owner.SpacingHint(plumeScatter) : "";
		}

		internal void SetSizeVariation(double value)
		{
			// Rounds to four decimals before storing, as the tilt setter does.
			this.owner.EditGroup(this.index, (PlumeScatter g) => g with
			{
				SizeVariation = Math.Round(value, 4)
			}, "sizeVariation");
		}
	}
}
