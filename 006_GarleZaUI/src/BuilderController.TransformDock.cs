using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Godot;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Engine.Audio;
using GarleZa.Persistence;

namespace GarleZa.UI;

internal sealed partial class BuilderController
{
	/// <summary>
	/// The exact-placement panel: where the selection sits, how it is turned and how big it is.
	/// Two fields for position, the angle with the turn knob's step, a width × height pair for a
	/// resizable selection, preset turns, and optional companions: a size snap toggle, the
	/// corner-warp toggle and the tilt row for the legacy free-angle parts. The Apply button and
	/// Enter in a field go through <see cref="ApplyTransformFields"/>.
	/// </summary>
	private void BuildTransformDockContent(VBoxContainer body)
	{
		_transformContentScale = AppTheme.UiScale;
		var ids = new HashSet<string>(_selectedInstanceIds);

		// Where the selection sits and how it is turned.
		if (SelectionTransform.BoxOf(_blueprint, ids, _activeFrameId) is not { } box)
		{
			return;
		}

		var positionPair = FieldPair(body);
		var positionX = InlineFieldRow(positionPair, Loc.T("X"), MetresText(box.Centre.X));
		positionX.Name = "TransformPositionX";
		positionX.TooltipText = Loc.T("Center of the selection, from the craft origin");
		var positionY = InlineFieldRow(positionPair, Loc.T("Y"), MetresText(box.Centre.Y));
		positionY.Name = "TransformPositionY";
		positionY.TooltipText = Loc.T("Center of the selection, from the craft origin");
		(_transformXEdit, _transformYEdit) = (positionX, positionY);

		var anglePair = FieldPair(body);
		var angleEdit = InlineFieldRow(anglePair, Loc.T("Angle (°)"), box.Mixed ? "" : AngleText(box.AngleDeg));
		angleEdit.Name = "TransformAngle";
		if (box.Mixed)
		{
			angleEdit.PlaceholderText = Loc.T("Mixed");
			angleEdit.TooltipText = Loc.T("The parts sit at different angles: a typed angle sets every one of them to it");
		}
		else
		{
			angleEdit.TooltipText = Loc.T("Angle of the selection on the craft, clockwise");
		}
		bool canTurn = SelectionTurnAvailable && !HasLockedImportSelection;
		angleEdit.Editable = canTurn;
		if (HasLockedImportSelection)
		{
			angleEdit.TooltipText = Loc.T("Use the turn handle or rotation buttons to turn the imported rocket as one piece");
		}
		_transformAngleEdit = angleEdit;

		// This small field only sets the step the turn knob snaps to.
		var angleSnap = InlineFieldRow(anglePair, Loc.T("Step (°)"), InvariantStr(TransformKnobStepDeg));
		angleSnap.Name = "TransformAngleSnap";
		angleSnap.VirtualKeyboardType = LineEdit.VirtualKeyboardTypeEnum.NumberDecimal;
		angleSnap.TooltipText = Loc.T("Step the turn knob snaps to; 0 turns freely");
		angleSnap.TextChanged += text =>
		{
			double? value = ParseInvariant(text);
			if (value is { } step && double.IsFinite(step) && step >= 0 && step <= 180)
			{
				TransformKnobStepDeg = step;
			}
		};
		angleSnap.FocusExited += () => angleSnap.Text = InvariantStr(TransformKnobStepDeg);

		// Width and height only for a resizable selection; a size the parts don't share shows as mixed.
		LineEdit widthEdit = null;
		LineEdit heightEdit = null;
		if (SelectionResizable)
		{
			var (width, height) = SharedSelectionSize();
			var sizePair = FieldPair(body);
			widthEdit = InlineFieldRow(sizePair, (FineMode ? Loc.T("Width (mm)") : Loc.T("Width")), width is { } w ? TransformSizeText(w) : "");
			widthEdit.Name = "TransformWidth";
			widthEdit.VirtualKeyboardType = LineEdit.VirtualKeyboardTypeEnum.NumberDecimal;
			heightEdit = InlineFieldRow(sizePair, (FineMode ? Loc.T("Height (mm)") : Loc.T("Height")), height is { } h ? TransformSizeText(h) : "");
			heightEdit.Name = "TransformHeight";
			heightEdit.VirtualKeyboardType = LineEdit.VirtualKeyboardTypeEnum.NumberDecimal;
			if (width is null)
			{
				widthEdit.PlaceholderText = Loc.T("Mixed");
			}
			if (height is null)
			{
				heightEdit.PlaceholderText = Loc.T("Mixed");
			}
			if (SelectionSizeUnits() > 1)
			{
				widthEdit.TooltipText = Loc.T("Every selected part takes this width");
				heightEdit.TooltipText = Loc.T("Every selected part takes this height");
			}
			(_transformWidthEdit, _transformHeightEdit) = (widthEdit, heightEdit);
		}

		_transformDisplayedBlueprint = _blueprint;

		// Apply and Reset stay paired even on their own row of two.
		var actions = FieldPair(body);
		actions.Name = "TransformActions";
		var apply = UiKit.OutlinedButton(Loc.T("APPLY"), () =>
		{
			UiAudio.Instance?.PlayClick();
			ApplyTransformFields();
		});
		apply.Name = "TransformApply";
		apply.TooltipText = Loc.T("Apply the typed position, angle and size (Enter in a field does the same)");
		apply.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
		actions.AddChild(apply);
		var reset = UiKit.OutlinedButton(Loc.T("RESET"), () =>
		{
			UiAudio.Instance?.PlayClick();
			ResetSelectedTransform();
		});
		reset.Name = "TransformReset";
		reset.Disabled = HasLockedImportSelection;
		reset.TooltipText = Loc.T("Back to the authored size and shape, square to the craft grid");
		reset.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
		actions.AddChild(reset);

		// Preset turns: no typing for the angles everyone uses.
		if (SelectionTurnAvailable)
		{
			AddQuickTurns(body);
		}
		foreach (var edit in new[] { positionX, positionY, angleEdit, widthEdit, heightEdit })
		{
			if (edit is null)
			{
				continue;
			}
			var field = edit;
			field.TextSubmitted += _ =>
			{
				RestoreInvalidTransformFields(field);
				ApplyTransformFields();
				field.ReleaseFocus();
			};
			field.FocusExited += () => RestoreInvalidTransformFields(field);
		}

		// Fine placement adds arrows after the typed values: tapping a button is a precise nudge.
		if (FineMode)
		{
			AddNudgePad(body);
		}

		// The behaviour switches sit together on one compact row of their own.
		var toggles = new HBoxContainer
		{
			Name = "TransformToggles",
			SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
		};
		toggles.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(8f)));
		double snapStep = FineMode ? PrecisionStepMetres : CellMetres;
		if (SelectionResizable && snapStep > 0)
		{
			// On, a typed or dragged size rounds to the snap step; off keeps the number you typed.
			var snap = UiToggle.Labeled(Loc.T("Snap size"), _transformMeasureSnap);
			snap.AutowrapMode = TextServer.AutowrapMode.Off;
			snap.BoxLeading = true;
			snap.Name = "TransformSizeSnap";
			snap.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
			snap.TooltipText = Loc.F("Round typed and dragged width and height to {0} m", snapStep.ToString("0.##", CultureInfo.InvariantCulture));
			snap.Toggled += enabled => _transformMeasureSnap = enabled;
			toggles.AddChild(snap);
		}

		// The corner-warp switch only shows for a part the size handles can reshape.
		var warpedPart = PartSizeHandlesAvailable ? TransformTarget : null;
		if (warpedPart is not null && PartSupportsTransform(warpedPart))
		{
			var distort = UiToggle.Labeled(Loc.T("Warp corners"), _partDistortMode);
			distort.AutowrapMode = TextServer.AutowrapMode.Off;
			distort.BoxLeading = true;
			distort.Name = "TransformCornersToggle";
			distort.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
			distort.TooltipText = Loc.T("Drag each corner on its own: mass, fuel, thrust and the collider follow the new shape");
			distort.Toggled += enabled =>
			{
				_partDistortMode = enabled;
				_canvas.QueueRedraw();
			};
			toggles.AddChild(distort);
		}
		if (toggles.GetChildCount() > 0)
		{
			body.AddChild(toggles);
		}
		else
		{
			toggles.QueueFree();
		}
		if (warpedPart is not null && warpedPart.Warped)
		{
			var cornerReset = UiKit.OutlinedButton(Loc.T("RESET CORNER SHAPE"), () =>
			{
				UiAudio.Instance?.PlayClick();
				ResetSelectedPartCorners();
			});
			cornerReset.Name = "TransformCornersReset";
			body.AddChild(cornerReset);
		}

		AddLegacyTiltRow(body, ids);
	}

	/// <summary>
	/// The row for selected parts that still carry an older free tilt: a note with the tilt
	/// (or that the tilts differ) and a button that converts it into the part's grid turn.
	/// </summary>
	private void AddLegacyTiltRow(VBoxContainer body, HashSet<string> ids)
	{
		if (HasLockedImportSelection)
		{
			return;
		}
		if (!SelectionTransform.HasFreeAngles(_blueprint, ids))
		{
			return;
		}

		double? tilt = null;
		bool mixed = false;
		foreach (var part in _blueprint.Parts)
		{
			if (!ids.Contains(part.InstanceId) || part.FreeAngleDeg == 0)
			{
				continue;
			}
			if (tilt is null)
			{
				tilt = part.FreeAngleDeg;
			}
			else if (tilt != part.FreeAngleDeg)
			{
				mixed = true;
			}
		}

		var note = UiKit.SansLabel(
			mixed
				? Loc.T("Some parts have an older tilt. Their grid box stays upright.")
				: Loc.F("Older tilt of {0}°. The grid box stays upright.", InvariantStr(Math.Round(tilt.GetValueOrDefault(), 2))),
			11,
			AppTheme.TextSecondary);
		note.AutowrapMode = TextServer.AutowrapMode.WordSmart;
		body.AddChild(note);
		var convert = UiKit.OutlinedButton(Loc.T("CONVERT TILT"), () =>
		{
			UiAudio.Instance?.PlayClick();
			ConvertSelectedFreeAngles();
		});
		convert.Name = "TransformConvertTilt";
		convert.TooltipText = Loc.T("Keep the look and turn the part's grid with it");
		body.AddChild(convert);
	}

	/// <summary>
	/// Turns the older free tilt of the selected parts into their grid turn as one undoable edit.
	/// In mirror mode the twins come along, loose mirrored parts as pairs. Parts whose connections
	/// would change keep their tilt and are reported.
	/// </summary>
	private bool ConvertSelectedFreeAngles()
	{
		if (HasLockedImportSelection)
		{
			RejectLockedImportEdit();
			return false;
		}

		var ids = new HashSet<string>(_selectedInstanceIds);
		if (_mirrorMode && MirrorTwinsOf(ids) is { } twins)
		{
			ids.UnionWith(twins);
		}

		List<(string, string)> pairs = null;
		if (_mirrorMode)
		{
			var paired = new HashSet<string>();
			foreach (string id in ids)
			{
				if (paired.Contains(id))
				{
					continue;
				}
				if (FindByInstanceId(id) is not { } part || part.FrameId is not null)
				{
					continue;
				}
				if (MirrorTwinOf(part) is not { } twin || twin.InstanceId == id)
				{
					continue;
				}
				(pairs ??= []).Add((id, twin.InstanceId));
				paired.Add(id);
				paired.Add(twin.InstanceId);
				ids.Add(twin.InstanceId);
			}
		}

		var kept = new List<string>();
		var converted = SelectionTransform.ConvertFreeAngles(_blueprint, ids, pairs, kept);
		if (kept.Count > 0)
		{
			ShowBuilderToast(
				kept.Count == 1
					? Loc.T("One part kept its older tilt: converting it would change how it connects.")
					: Loc.F("{0} parts kept their older tilt: converting them would change how they connect.", kept.Count),
				null,
				null,
				null,
				true);
		}
		if (ReferenceEquals(converted, _blueprint))
		{
			return false;
		}

		PushUndo();
		_blueprint = converted;
		PruneSelectionToBlueprint();
		ActivateFrameOfSelection();
		RefreshAll();
		_canvas.QueueRedraw();
		return true;
	}

	/// <summary>
	/// The width and height every selected part shares (parts that follow a compound root left
	/// out); null for an axis on which they differ.
	/// </summary>
	private (double? Width, double? Height) SharedSelectionSize()
	{
		double? width = null;
		double? height = null;
		bool sameWidth = true;
		bool sameHeight = true;
		bool first = true;
		foreach (var part in _blueprint.Parts)
		{
			if (!_selectedInstanceIds.Contains(part.InstanceId) || FollowsCompoundRoot(part))
			{
				continue;
			}
			if (PartCatalog.Resolve(part) is not { } def)
			{
				continue;
			}

			var (partWidth, partHeight) = PartOrientation.EffectiveMetres(def, part);
			if (first)
			{
				width = partWidth;
				height = partHeight;
				first = false;
			}
			else
			{
				sameWidth &= Math.Abs(partWidth - width.Value) < 1e-9;
				sameHeight &= Math.Abs(partHeight - height.Value) < 1e-9;
			}
		}
		return (sameWidth ? width : null, sameHeight ? height : null);
	}

	/// <summary>
	/// Commits the panel's changed fields as one undoable edit: size first, then the angle, then
	/// the position. A field counts only when its text differs from what the panel last showed
	/// there (TransformTyped). Returns whether the blueprint changed.
	/// </summary>
	private bool ApplyTransformFields()
	{
		if (_transformXEdit is not { } xEdit || _transformYEdit is not { } yEdit || _transformAngleEdit is not { } angleEdit)
		{
			return false;
		}

		double? x = TransformTyped(xEdit);
		double? y = TransformTyped(yEdit);
		double? angle = SelectionTurnAvailable ? TransformTyped(angleEdit) : null;

		// A size field counts only once it reads as changed; its text then parses as a size.
		double? width = TransformTyped(_transformWidthEdit) is not null ? ParseTransformSize(_transformWidthEdit.Text) : null;
		double? height = TransformTyped(_transformHeightEdit) is not null ? ParseTransformSize(_transformHeightEdit.Text) : null;
		if (HasLockedImportSelection && (angle is not null || width is not null || height is not null))
		{
			RejectLockedImportEdit();
			return false;
		}

		if (x is null && y is null && angle is null && width is null && height is null)
		{
			return false;               // nothing was typed or changed
		}

		// Size commits first.
		var before = _blueprint;
		PushUndo();
		if (width is not null || height is not null)
		{
			SetSelectedSizeAndTilt(
				null,
				width is { } w ? NormalizeTransformSize(w) : null,
				height is { } h ? NormalizeTransformSize(h) : null,
				false,
				false,
				true);
		}

		var ids = new HashSet<string>(_selectedInstanceIds);

		// A typed angle turns the selection to it.
		if (angle is { } newAngle &&
			SelectionTransform.TurnsToAngle(_blueprint, ids, newAngle, _canvas.Controller.TurnPivotOnCraft(), _mirrorMode ? MirroredSideOfSelection(ids) : null) is { Count: > 0 } turn &&
			PlaceGroups(turn, false, false))
		{
			ActivateFrameOfSelection();
		}

		// A typed position moves the selection's centre, applied after the turn so both edits
		// land in one go.
		if (x is not null || y is not null)
		{
			var after = SelectionTransform.BoxOf(_blueprint, ids, _activeFrameId);
			if (after is { } box)
			{
				var motion = SelectionTransform.MotionTo(box, box.Centre, 0, x, y);
				if (PlaceSelection(motion, false, false))
				{
					_canvas.Controller.ResetTurnPivot();
					ActivateFrameOfSelection();
				}
			}
		}

		if (ReferenceEquals(_blueprint, before))
		{
			DropUnusedUndo();
			RefreshTransformFields(true);    // snapped/clamped back to what applied
			return false;
		}
		FlushDeferredRefresh();
		RefreshTransformFields(true);
		return true;
	}

	/// <summary>
	/// The selected parts on the far side of the mirror axis from the primary part whose mirror
	/// twin (the twin part, or a part of the twin frame) is selected too. Null when the primary is
	/// missing or no part qualifies.
	/// </summary>
	private HashSet<string> MirroredSideOfSelection(HashSet<string> ids)
	{
		if (_selectedInstanceId is null || FindByInstanceId(_selectedInstanceId) is not { } primary || PartCatalog.Resolve(primary) is not { } def)
		{
			return null;
		}

		double axis = MirrorPlacementAxisX * CellMetres;
		int side = Math.Sign(PartFrameOps.CraftCentre(_blueprint, primary, def).X - axis);
		if (side == 0)
		{
			side = 1;
		}

		HashSet<string> onSide = null;
		foreach (string id in ids)
		{
			if (FindByInstanceId(id) is not { } part || PartCatalog.Resolve(part) is not { } partDef)
			{
				continue;
			}

			if (Math.Sign(PartFrameOps.CraftCentre(_blueprint, part, partDef).X - axis) != -side)
			{
				continue;
			}

			bool hasTwin = part.FrameId is { } frame
				? PartFrameOps.MirrorTwinFrame(_blueprint, frame, axis) is { } twinFrame &&
					_blueprint.Parts.Any(p => p.FrameId == twinFrame && ids.Contains(p.InstanceId))
				: MirrorTwinOf(part) is { } twin && ids.Contains(twin.InstanceId);
			if (hasTwin)
			{
				(onSide ??= []).Add(id);
			}
		}
		return onSide;
	}

	/// <summary>
	/// The preset turn buttons, four to a row; each turns the selection by its angle through
	/// <see cref="TurnSelectionBy"/>.
	/// </summary>
	private void AddQuickTurns(VBoxContainer body)
	{
		var rowGrid = new GridContainer
		{
			Name = "TransformQuickTurns",
			Columns = 4,
			SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
		};
		int sep = Mathf.RoundToInt(AppTheme.S(4f));
		rowGrid.AddThemeConstantOverride("h_separation", sep);
		rowGrid.AddThemeConstantOverride("v_separation", sep);
		foreach ((string label, double deg, string tip) in QuickTurns)
		{
			double turn = deg;
			var turnButton = UiKit.OutlinedButton(label, () =>
			{
				UiAudio.Instance?.PlayClick();
				TurnSelectionBy(turn);
			});
			turnButton.TooltipText = Loc.T(tip);
			turnButton.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
			// No minimum width, so every button fills its column evenly.
			turnButton.CustomMinimumSize = new Vector2(0, turnButton.CustomMinimumSize.Y);
			turnButton.AddThemeConstantOverride("h_separation", 0);
			rowGrid.AddChild(turnButton);
		}
		body.AddChild(rowGrid);
	}

	/// <summary>
	/// Turns the selection by a preset angle about the turn pivot, or about the selection's
	/// centre when no pivot is set.
	/// </summary>
	private bool TurnSelectionBy(double deg)
	{
		var ids = new HashSet<string>(_selectedInstanceIds);
		if (SelectionTransform.BoxOf(_blueprint, ids, _activeFrameId) is not { } box)
		{
			return false;
		}

		var anchor = _canvas.Controller.TurnPivotOnCraft() ?? box.Centre;

		if (!TurnSelection(anchor, deg))
		{
			return false;
		}

		FlushDeferredRefresh();
		RefreshTransformFields(true);
		return true;
	}

	/// <summary>
	/// Drops the undo entry for an edit that left the blueprint untouched: an empty entry would make Ctrl+Z a silent no-op.
	/// </summary>
	private void DropUnusedUndo()
	{
		if (_undoStack.Count == 0)
		{
			return;
		}

		_undoStack.RemoveLast();
		RefreshHistoryFabs();
	}

	// ── Safe nudging ──────────────────────────────────────────────────────────────

	/// <summary>
	/// The four-arrow nudge pad for keyboardless fine placement: one centred row of arrow
	/// buttons under a caption that shows the live nudge step in millimetres.
	/// </summary>
	private void AddNudgePad(VBoxContainer body)
	{
		double stepMetres = BuilderFinePlacement.NudgeStepMetres(Precision, false, false);
		var hint = UiKit.SansLabel(Loc.F("Nudge by {0} mm", BuilderFinePlacement.FormatMillimetres(stepMetres)), 11, AppTheme.TextSecondary);
		body.AddChild(hint);
		var row = new HBoxContainer
		{
			Name = "TransformNudgePad",
			SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
			Alignment = BoxContainer.AlignmentMode.Center,
		};
		row.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(4f)));
		// One arrow: a press nudges the selection one step that way and shows the new place.
		void AddNudgeArrow(HBoxContainer arrows, string icon, string tooltip, int dirX, int dirY)
		{
			var arrow = UiKit.OutlinedButton("", () =>
			{
				if (TryNudgeSelected(dirX, dirY, false, false)) RefreshTransformFields(true);
			}, icon);
			arrow.TooltipText = tooltip;
			arrow.CustomMinimumSize = new Vector2(AppTheme.S(UiKit.FormRowHeight), AppTheme.S(UiKit.FormRowHeight));
			arrows.AddChild(arrow);
		}
		AddNudgeArrow(row, LucideIcons.ArrowLeft, Loc.T("Nudge left"), -1, 0);
		AddNudgeArrow(row, LucideIcons.ArrowRight, Loc.T("Nudge right"), 1, 0);
		AddNudgeArrow(row, LucideIcons.ArrowUp, Loc.T("Nudge up"), 0, 1);
		AddNudgeArrow(row, LucideIcons.ArrowDown, Loc.T("Nudge down"), 0, -1);
		body.AddChild(row);
	}
}
