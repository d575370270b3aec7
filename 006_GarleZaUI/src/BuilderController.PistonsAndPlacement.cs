/*
 * Builds the builder's piston settings panel, applies its edits to the selected pistons and their
 * mirror counterparts, and places catalog parts and decals on the grid. Slider and field callbacks
 * go through EditSelectedPistons, UpdateParts, SetSelectedPistonsLength or
 * FitSelectedPistonsToGap. Each of these swaps in a new _blueprint and pushes at most one undo
 * step per edit. The shared _refreshPistonLabels delegate lets edits made outside a slider drag
 * re-read the panel's labels. Placement builds a candidate blueprint and validates it. Only then
 * does it push undo and commit; on rejection it restores the instance counter.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Numerics;
using Godot;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Decal;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Engine;
using Decal = GarleZa.Core.Rocket.Decal.Decal;

namespace GarleZa.UI;

internal sealed partial class BuilderController
{
	/// <summary>
	/// Adds the start-length, travel, speed and detach rows for one piston. The closures here
	/// capture only its InstanceId as a lasting key. Edits replace GridPart objects with new
	/// copies, so the captured piston goes stale, and later reads look the part up again by id. The
	/// two label bindings come last, after _refreshPistonLabels is assigned. The method returns the
	/// constant 8.
	/// </summary>
	private int AddPistonSettings(VBoxContainer root, GridPart piston)
	{
		PartDef def = PartCatalog.Resolve(piston);
		PistonSpec spec = def.Piston;
		VBoxContainer row = SettingRow();
		double builtMetres = PistonTravel.BuiltLength(def, piston);
		double shortestMetres = PistonSliderMinMetres(spec);
		// The step stays coarse only when the built length lies on the step grid above the slider
		// minimum. With min 0.2, step 0.2 and built 1.0 that is 4 whole steps, so the step is 0.2.
		// With built 0.5 it is 1.5 steps, so the step falls back to 0.001.
		double startStep = LengthSliderStepFor(shortestMetres, builtMetres);
		SliderValueField startLabel = AddSliderHeader(row, Loc.T("Start length"), FormatLength(builtMetres), AppTheme.TextPrimary);
		// Caps the slider at 40 m but never below the shortest length. A spec maximum of 60 gives
		// 40, and a spec maximum of 0.1 with shortest 0.1 gives 0.1.
		double tallestMetres = PistonSliderMaxMetres(spec, shortestMetres);
		ScrollFriendlySlider startSlider = NewSettingSlider(shortestMetres, tallestMetres, startStep, builtMetres);
		// NewSettingSlider already folds a whole drag into one undo step. The resize holds are
		// kept for the drag, so every tick keeps the same end fixed; the labels are read again
		// when the drag ends.
		startSlider.GestureStarted += () => _pistonResizeHolds = new Dictionary<string, PistonLayout.ResizeHold>();
		startSlider.GestureEnded += () =>
		{
			_pistonResizeHolds = null;
			_refreshPistonLabels?.Invoke();
		};
		row.AddChild(startSlider);
		HBoxContainer hintRow = new HBoxContainer
		{
			SizeFlagsHorizontal = Control.SizeFlags.ExpandFill
		};
		hintRow.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(8f)));
		Label lengthHint = PartSettingsHint(Loc.T("Length at launch. Parts on its head move with it."));
		lengthHint.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
		lengthHint.TooltipText = Loc.T("Unless the head holds the rocket: then the base side moves");
		hintRow.AddChild(lengthHint);
		// FitSelectedPistonsToGap pushes its own undo step and reads the labels again.
		Button fitButton = UiKit.OutlinedButton(Loc.T("FIT TO GAP"), FitSelectedPistonsToGap);
		fitButton.TooltipText = Loc.T("Stretch or shorten it so its head just reaches the next part");
		fitButton.SizeFlagsHorizontal = Control.SizeFlags.ShrinkEnd;
		fitButton.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
		hintRow.AddChild(fitButton);
		row.AddChild(hintRow);
		root.AddChild(row);
		row = SettingRow();
		double travelMetres = PistonTravel.TravelLength(def, piston);
		SliderValueField travelLabel = AddSliderHeader(row, Loc.T("Moves to"), FormatLength(travelMetres), AppTheme.TextPrimary);
		ScrollFriendlySlider travelSlider = NewSettingSlider(shortestMetres, tallestMetres, LengthSliderStepFor(shortestMetres, travelMetres), travelMetres);
		row.AddChild(travelSlider);
		Label travelHint = PartSettingsHint(PistonTravelHint(builtMetres, travelMetres));
		row.AddChild(travelHint);
		root.AddChild(row);
		// When the travel target is shorter than the built length the piston retracts first, so
		// the first field edits the speed of the first move and the second the way back.
		bool retractsFirst = travelMetres < builtMetres;
		HBoxContainer speedFields = FieldPair(root);
		speedFields.Name = "PistonSpeeds";
		LineEdit firstSpeedField = NumericFieldRow(speedFields,
			retractsFirst ? Loc.T("Retracts at (m/s)") : Loc.T("Extends at (m/s)"),
			SpeedText(retractsFirst ? PistonTravel.RetractSpeed(def, piston) : PistonTravel.ExtendSpeed(def, piston)));
		LineEdit secondSpeedField = NumericFieldRow(speedFields,
			retractsFirst ? Loc.T("Extends back at (m/s)") : Loc.T("Retracts back at (m/s)"),
			SpeedText(retractsFirst ? PistonTravel.ExtendSpeed(def, piston) : PistonTravel.RetractSpeed(def, piston)));
		// The extending flag follows the labels above. When the piston retracts first, the first
		// field edits retract speed and the second extend speed.
		BindPistonSpeedField(firstSpeedField, def, extending: !retractsFirst);
		BindPistonSpeedField(secondSpeedField, def, extending: retractsFirst);
		// PistonDetachExplanations is indexed by the PistonDetachMode value, so it has to stay in
		// the same order as PistonDetachOptions.
		Label explanation = PartSettingsHint(Loc.T(PistonDetachExplanations[(int)piston.PistonDetach]));
		row = SettingRow();
		Control detachChoice = UiKit.ChoiceRow(Loc.T("Head lets go"), Array.ConvertAll(PistonDetachOptions, Loc.T), (int)piston.PistonDetach, delegate(int pick)
		{
			// The options follow PistonDetachMode's order: Off, AtIgnition, WhenTriggered.
			var mode = (PistonDetachMode)pick;
			// Returning null for pistons already in the picked mode leaves those parts untouched.
			EditSelectedPistons(p => p.PistonDetach == mode ? null : new GridPart(p) { PistonDetach = mode });
			explanation.Text = Loc.T(PistonDetachExplanations[pick]);
			// A piston without its own travel takes a default that depends on the detach mode.
			_refreshPistonLabels?.Invoke();
		});
		row.AddChild(detachChoice);
		row.AddChild(explanation);
		root.AddChild(row);
		root.AddChild(PartSettingsHint(Loc.F("Uses {0:0.0#} kW while moving.", def.JointServoDrawKw)));
		// The IsInstanceValid check lets a stale delegate do nothing once this panel's controls
		// are freed. The lookup skips the refresh when the piston no longer exists.
		// SetValueNoSignal updates the sliders without firing their bound edit callbacks again.
		_refreshPistonLabels = delegate
		{
			if (!GodotObject.IsInstanceValid(startLabel) || FindByInstanceId(piston.InstanceId) is not { } now)
			{
				return;
			}
			double built = PistonTravel.BuiltLength(def, now);
			double travel = PistonTravel.TravelLength(def, now);
			startLabel.SetValueNoSignal(built, FormatLength(built));
			travelLabel.SetValueNoSignal(travel, FormatLength(travel));
			travelHint.Text = PistonTravelHint(built, travel);
		};
		// Each slider tick resizes the selection, then recomputes the travel hint from the current
		// part. typedMax passes the spec's full maximum, which can exceed the slider's 40 m cap.
		startLabel.Bind(startSlider, builtMetres, length =>
		{
			SetSelectedPistonsLength(length);
			if (FindByInstanceId(piston.InstanceId) is { } now)
			{
				travelHint.Text = PistonTravelHint(PistonTravel.BuiltLength(def, now), PistonTravel.TravelLength(def, now));
			}
		}, FormatLength, canCommit: SliderSelectionGuard(), typedMax: spec.MaxLengthMetres);
		travelLabel.Bind(travelSlider, travelMetres, length =>
		{
			SetSelectedPistonsTravel(length);
			if (FindByInstanceId(piston.InstanceId) is { } now)
			{
				travelHint.Text = PistonTravelHint(PistonTravel.BuiltLength(def, now), PistonTravel.TravelLength(def, now));
			}
		}, FormatLength, canCommit: SliderSelectionGuard(), typedMax: spec.MaxLengthMetres);
		return 8;
	}

	/// <summary>
	/// Invariant culture keeps the text parseable by ParseInvariant in any locale. For example, 1.5
	/// gives "1.5" and 0.12345 gives "0.123".
	/// </summary>
	private static string SpeedText(double metresPerSecond)
	{
		return metresPerSecond.ToString("0.0##", CultureInfo.InvariantCulture);
	}

	/// <summary>
	/// The travel target of every selected piston (mirror counterparts included), snapped like the
	/// start length and clamped to each piston's spec.
	/// </summary>
	private void SetSelectedPistonsTravel(double metres)
	{
		metres = SnapLength(metres);
		EditSelectedPistons(p =>
		{
			PistonSpec spec = PartCatalog.Resolve(p)?.Piston;
			if (spec == null)
			{
				return null;
			}
			double clamped = Math.Clamp(metres, spec.MinLengthMetres, spec.MaxLengthMetres);
			return p.PistonTravelMetres == clamped ? null : new GridPart(p) { PistonTravelMetres = clamped };
		});
	}

	/// <summary>
	/// boundIds is taken once at bind time, so a commit edits the pistons selected when the panel
	/// was built, not the selection at commit time. shownText holds the last committed text,
	/// against which edits are compared.
	/// </summary>
	private void BindPistonSpeedField(LineEdit field, PartDef def, bool extending)
	{
		field.SelectAllOnFocus = true;
		field.VirtualKeyboardType = LineEdit.VirtualKeyboardTypeEnum.NumberDecimal;
		HashSet<string> boundIds = SelectedPistonIds();
		string shownText = field.Text;
		field.TextSubmitted += delegate
		{
			CommitPistonSpeedField();
		};
		field.FocusExited += CommitPistonSpeedField;
		void CommitPistonSpeedField()
		{
			// Unchanged or unparsable text commits nothing and pushes no undo.
			if (field.Text == shownText || ParseInvariant(field.Text) is not { } typed || !double.IsFinite(typed))
			{
				if (field.Text != shownText)
				{
					field.Text = shownText;
				}
				return;
			}
			// The speed is clamped to the spec's range; UpdateParts pushes one undo step for all
			// the bound pistons.
			double speed = PistonTravel.ClampSpeed(def, typed);
			UpdateParts(boundIds, p =>
			{
				if (PartCatalog.Resolve(p)?.Piston == null)
				{
					return null;
				}
				if (extending)
				{
					return p.PistonExtendSpeed == speed ? null : new GridPart(p) { PistonExtendSpeed = speed };
				}
				return p.PistonRetractSpeed == speed ? null : new GridPart(p) { PistonRetractSpeed = speed };
			});
			// Recording the committed text stops a FocusExited that follows TextSubmitted from
			// applying the same edit twice.
			field.Text = SpeedText(speed);
			shownText = field.Text;
		}
	}

	/// <summary>
	/// Coarse mode moves in 0.2 m steps. Fine mode uses PrecisionStepMetres when it is positive,
	/// otherwise 0.001 m.
	/// </summary>
	private double LengthSliderStepMetres
	{
		get
		{
			if (!FineMode)
			{
				return 0.2;
			}
			return (PrecisionStepMetres > 0.0) ? PrecisionStepMetres : 0.001;
		}
	}

	/// <summary>
	/// Gives the normal step when length minus min is a whole number of steps, within 1E-06.
	/// Otherwise it returns 0.001, so the slider can still sit exactly on an off-grid length.
	/// </summary>
	private double LengthSliderStepFor(double min, double length)
	{
		double step = LengthSliderStepMetres;
		double steps = (length - min) / step;
		if (!(Math.Abs(steps - Math.Round(steps)) <= 1E-06))
		{
			return 0.001;
		}
		return step;
	}

	/// <summary>
	/// Snaps to the same step the slider uses, so typed and dragged lengths land on one grid.
	/// </summary>
	private double SnapLength(double metres)
	{
		return BuilderFinePlacement.Snap(metres, LengthSliderStepMetres);
	}

	/// <summary>
	/// The lower bound is the spec minimum, raised to at least the step-like value and never above
	/// the spec maximum. In coarse mode, a spec min of 0.1 gives 0.2, a min of 0.5 gives 0.5, and a
	/// max of 0.15 gives 0.15.
	/// </summary>
	private double PistonSliderMinMetres(PistonSpec spec)
	{
		double value = (FineMode ? ((PrecisionStepMetres > 0.0) ? PrecisionStepMetres : 0.01) : 0.2);
		return Math.Min(Math.Max(spec.MinLengthMetres, value), spec.MaxLengthMetres);
	}

	private static double PistonSliderMaxMetres(PistonSpec spec, double shortest)
	{
		return Math.Max(shortest, Math.Min(spec.MaxLengthMetres, 40.0));
	}

	private static string FormatLength(double metres)
	{
		return $"{metres:0.0##} m";
	}

	private static string PistonTravelHint(double built, double travel)
	{
		double delta = travel - built;
		// Differences under 0.0005 m read as no travel. Built 1.0 with travel 0.6 gives a delta of
		// -0.4, which reads "Retracts 0.4 m."
		return ((!(Math.Abs(delta) < 0.0005)) ? ((delta > 0.0) ? Loc.F("Extends {0:0.0##} m.", delta) : Loc.F("Retracts {0:0.0##} m.", 0.0 - delta)) : Loc.T("No travel.")) + Loc.T(" Staging or tapping it travels here, and back again.");
	}

	/// <summary>
	/// The edit functions passed here return null for pistons they leave unchanged, and a new
	/// GridPart copy otherwise.
	/// </summary>
	private void EditSelectedPistons(Func<GridPart, GridPart> edit)
	{
		UpdateParts(SelectedPistonIds(), (GridPart p) => edit(p));
	}

	/// <summary>
	/// Joins the multi-selection, expanded with mirror counterparts, and the single selected id. It
	/// then drops ids whose part is gone or has no piston spec, so the result may be empty.
	/// </summary>
	private HashSet<string> SelectedPistonIds()
	{
		HashSet<string> ids = ExpandPartIdsWithMirrorCounterparts(_selectedInstanceIds);
		if (_selectedInstanceId != null)
		{
			ids.Add(_selectedInstanceId);
		}
		ids.RemoveWhere(delegate(string id)
		{
			GridPart part = FindByInstanceId(id);
			return part == null || PartCatalog.Resolve(part)?.Piston == null;
		});
		return ids;
	}

	/// <summary>
	/// Applies the snapped length to each selected piston in turn, each against the blueprint
	/// already changed by the earlier ones. Undo is pushed only before the first real change, so
	/// one call makes at most one undo step.
	/// </summary>
	private void SetSelectedPistonsLength(double metres)
	{
		metres = SnapLength(metres);
		bool fineMode = FineMode;
		int cells = (int)Math.Round(metres / CellMetres);
		bool changed = false;
		foreach (string id in SelectedPistonIds())
		{
			GridPart part = FindByInstanceId(id);
			if (part == null)
			{
				continue;
			}
			// During a drag, the hold taken on the first tick is reused so the same end stays
			// fixed. Outside a drag _pistonResizeHolds is null, so a fresh hold is taken and not
			// stored.
			if (_pistonResizeHolds == null || !_pistonResizeHolds.TryGetValue(id, out var hold))
			{
				hold = GarleZa.Core.Rocket.Blueprint.PistonLayout.HoldOf(_blueprint, part, carry: true);
				_pistonResizeHolds?.Add(id, hold);
			}
			// Fine mode resizes in metres. Coarse mode uses the length rounded to whole cells.
			GridBlueprint resized = (fineMode ? GarleZa.Core.Rocket.Blueprint.PistonLayout.WithLengthMetres(_blueprint, part, metres, hold) : GarleZa.Core.Rocket.Blueprint.PistonLayout.WithLength(_blueprint, part, cells, hold));
			if (resized != _blueprint)
			{
				if (!changed)
				{
					PushUndo();
				}
				changed = true;
				_blueprint = resized;
			}
		}
		if (changed)
		{
			RefreshAll();
			_canvas.QueueRedraw();
		}
	}

	/// <summary>
	/// Fits each selected piston against the blueprint as changed by the earlier fits. Because this
	/// is not a slider edit, it refreshes the piston labels itself.
	/// </summary>
	private void FitSelectedPistonsToGap()
	{
		bool changed = false;
		foreach (string id in SelectedPistonIds())
		{
			GridPart part = FindByInstanceId(id);
			if (part != null)
			{
				GridBlueprint fitted = GarleZa.Core.Rocket.Blueprint.PistonLayout.FitToGap(_blueprint, part);
				if (fitted != _blueprint)
				{
					if (!changed)
					{
						PushUndo();
					}
					changed = true;
					_blueprint = fitted;
				}
			}
		}
		if (changed)
		{
			RefreshAll();
			_canvas.QueueRedraw();
			_refreshPistonLabels?.Invoke();
		}
	}

	public void PushUndoForMove()
	{
		PushUndo();
	}

	/// <summary>
	/// Ghosted is the selection plus any mirror counterparts to preview with it. Counterparts holds
	/// only those extras. Both stay at the bare selection when mirror mode is off or a locked
	/// import is selected.
	/// </summary>
	public (HashSet<string> Ghosted, HashSet<string> Counterparts) MovePreviewParts()
	{
		HashSet<string> ghosted = new HashSet<string>(_selectedInstanceIds);
		HashSet<string> counterparts = new HashSet<string>();
		if (!_mirrorMode || HasLockedImportSelection)
		{
			return (Ghosted: ghosted, Counterparts: counterparts);
		}
		foreach (var pair in MirrorCounterpartsOfSelection())
		{
			ghosted.Add(pair.Counterpart.InstanceId);
			counterparts.Add(pair.Counterpart.InstanceId);
		}
		return (Ghosted: ghosted, Counterparts: counterparts);
	}

	/// <summary>
	/// Skips counterparts that are themselves selected. The seen set records each counterpart once,
	/// so two selected parts sharing one counterpart give a single pair.
	/// </summary>
	private List<(GridPart Selected, GridPart Counterpart, double OffsetMetres, long WidthCells)> MirrorCounterpartsOfSelection()
	{
		List<(GridPart Selected, GridPart Counterpart, double OffsetMetres, long WidthCells)> pairs = new List<(GridPart, GridPart, double, long)>();
		HashSet<string> seen = new HashSet<string>();
		foreach (string id in _selectedInstanceIds)
		{
			GridPart part = FindByInstanceId(id);
			PartDef def = ((part == null) ? null : PartCatalog.Resolve(part));
			if (part != null && def != null && TryFindMirrorCounterpart(part, def, out var counterpart, out var offsetMetres, out var widthCells) && counterpart != null && !_selectedInstanceIds.Contains(counterpart.InstanceId) && seen.Add(counterpart.InstanceId))
			{
				pairs.Add((Selected: part, Counterpart: counterpart, OffsetMetres: offsetMetres, WidthCells: widthCells));
			}
		}
		return pairs;
	}

	/// <summary>
	/// Rotations 1 and 3 swap width and height before centring. A 4 by 2 asset at rotation 1
	/// hovered at x 10 is 2 wide, so its left edge is at 9. DecalDropAnchor then splits that edge
	/// into a cell and a sub-cell offset.
	/// </summary>
	public bool TryPlaceDecalAssetCenteredAt(string assetId, Vec2D hoverCell)
	{
		DecalAsset asset = ResolveDecalAsset(assetId);
		if (asset == null)
		{
			return false;
		}
		int width = ((asset.DefaultRotation == 1 || asset.DefaultRotation == 3) ? asset.DefaultHeightCells : asset.DefaultWidthCells);
		int height = ((asset.DefaultRotation == 1 || asset.DefaultRotation == 3) ? asset.DefaultWidthCells : asset.DefaultHeightCells);
		var (cellX, subX) = DecalDropAnchor(hoverCell.X - (double)width / 2.0);
		var (cellY, subY) = DecalDropAnchor(hoverCell.Y - (double)height / 2.0);
		return TryPlaceDecalAssetAt(assetId, cellX, cellY, subX, subY);
	}

	/// <summary>
	/// Custom decals take their own path. An imported image without PNG data fails before undo is
	/// pushed, so a failed drop leaves no undo step.
	/// </summary>
	private bool TryPlaceDecalAssetAt(string assetId, long cellX, long cellY, double subX = 0.0, double subY = 0.0)
	{
		string customDecalId = CustomDecalId(assetId);
		if (customDecalId != null)
		{
			return PlaceCustomDecal(customDecalId, cellX, cellY, subX, subY);
		}
		DecalAsset asset = ResolveDecalAsset(assetId);
		if (asset == null)
		{
			return false;
		}
		string importedImage = ImportedImageId(assetId);
		string pngBase64 = ((importedImage == null) ? null : ImportedPngBase64(importedImage));
		if (importedImage != null && pngBase64 == null)
		{
			return false;
		}
		PushUndo();
		Decal decal = CapturePlacementTargets(new Decal
		{
			InstanceId = $"d{_decalCounter++}",
			AssetId = ((importedImage == null) ? asset.Id : "custom_image"),
			CustomPngBase64 = pngBase64,
			GridX = cellX,
			GridY = cellY,
			SubX = subX,
			SubY = subY,
			SurfaceShading = true,
			WidthCells = asset.DefaultWidthCells,
			HeightCells = asset.DefaultHeightCells,
			Rotation = asset.DefaultRotation,
			TintArgb = asset.PlacementTintArgb(_shapeTintArgb)
		});
		List<Decal> decals = new List<Decal>(_blueprint.Decals) { decal };
		// The twin takes the next counter value, but the counter only advances when a twin is
		// actually created.
		if (_mirrorMode && DecalMirrorPlacement.TryCreateTwin(decal, MirrorPlacementAxisX, $"d{_decalCounter}", out var twin))
		{
			_decalCounter++;
			decals.Add(CapturePlacementTargets(twin));
		}
		_blueprint = _blueprint.With(null, null, null, decals);
		SelectDecal(decal.InstanceId);
		return true;
	}

	public bool TryPlaceCatalogCenteredAt(string catalogId, Vec2D hoverCell, (int Rotation, bool Mirrored)? orientation = null)
	{
		PartDef def = PartCatalog.TryById(catalogId);
		return def != null && TryPlaceCatalogCenteredAt(def, hoverCell, orientation);
	}

	/// <summary>
	/// Centres the rotated footprint on the hover point. With hover x 5.0 and width 3, 3.5 rounds
	/// away from zero to cell 4.
	/// </summary>
	public bool TryPlaceCatalogCenteredAt(PartDef def, Vec2D hoverCell, (int Rotation, bool Mirrored)? orientation = null)
	{
		(long Width, long Height) size = RotatedCellSize(def, orientation?.Rotation ?? DefaultPlacementRotation(def));
		long width = size.Width;
		long height = size.Height;
		long cellX = RoundCell(hoverCell.X - (double)width / 2.0);
		long cellY = RoundCell(hoverCell.Y - (double)height / 2.0);
		return TryPlaceCatalogAt(def, cellX, cellY, orientation);
	}

	/// <summary>
	/// Returns false when mirror mode is off. It also returns false when the reflected x equals the
	/// original, in which case no twin would be placed.
	/// </summary>
	public bool TryGetMirrorPlacement(PartDef def, long cellX, out long mirrorX, int? rotation = null)
	{
		mirrorX = 0L;
		if (!_mirrorMode)
		{
			return false;
		}
		mirrorX = ReflectedGridX(MirrorPlacementAxisX, cellX, RotatedCellSize(def, rotation ?? DefaultPlacementRotation(def)).w);
		return mirrorX != cellX;
	}

	/// <summary>
	/// Builds a throwaway decal with empty ids only to ask DecalMirrorPlacement where its twin
	/// would land.
	/// </summary>
	public bool TryGetDecalMirrorPlacement(DecalAsset asset, long cellX, long cellY, out long mirrorX)
	{
		mirrorX = 0L;
		if (!_mirrorMode)
		{
			return false;
		}
		if (!DecalMirrorPlacement.TryCreateTwin(new Decal
		{
			InstanceId = string.Empty,
			AssetId = asset.Id,
			GridX = cellX,
			GridY = cellY,
			WidthCells = asset.DefaultWidthCells,
			HeightCells = asset.DefaultHeightCells,
			Rotation = asset.DefaultRotation
		}, MirrorPlacementAxisX, string.Empty, out var twin))
		{
			return false;
		}
		mirrorX = twin.GridX;
		return true;
	}

	/// <summary>
	/// Rounds halves away from zero, so 2.5 becomes 3 and -2.5 becomes -3.
	/// </summary>
	private static long RoundCell(double value)
	{
		return (long)Math.Round(value, MidpointRounding.AwayFromZero);
	}

	/// <summary>
	/// In fine mode the preview itself becomes the template, so its precise placement carries into
	/// the placed part.
	/// </summary>
	internal bool TryPlaceCatalogPreview(PartDef def, GridPart preview, bool fine)
	{
		return TryPlaceCatalogAt(def, preview.GridX, preview.GridY, (preview.Rotation, preview.Mirrored), fine ? preview : null);
	}

	/// <summary>
	/// Expands the primary into its compound parts and forces every one onto the primary's frame.
	/// In mirror mode it adds a twin unless the twin would coincide with the primary. counter is
	/// passed by ref, so ids used by twins advance the caller's counter.
	/// </summary>
	internal List<GridPart> CatalogPlacementParts(PartDef def, GridPart primary, bool fine, ref int counter, string prefix = "p")
	{
		List<GridPart> parts = new List<GridPart>(CompoundParts.Instantiate(primary));
		for (int i = 0; i < parts.Count; i++)
		{
			if (!(parts[i].FrameId == primary.FrameId))
			{
				parts[i] = new GridPart(parts[i]) { FrameId = primary.FrameId };
			}
		}
		if (_mirrorMode)
		{
			if (fine)
			{
				// The fine mirror is kept, and its id consumed, only if it differs from the
				// primary in X origin or precise placement.
				GridPart mirror = FineMirrorOf(primary, def, $"{prefix}{counter}");
				if (mirror.OriginXMetres != primary.OriginXMetres || mirror.Precise != primary.Precise)
				{
					counter++;
					parts.Add(mirror);
				}
				return parts;
			}
			long width = RotatedCellSize(def, primary.Rotation).w;
			long mirrorX = ReflectedGridX(MirrorPlacementAxisX, primary.GridX, width);
			if (mirrorX == primary.GridX)
			{
				return parts;
			}
			var (rotation, mirrored) = PartOrientation.ComposeScreenFlipH(primary.Rotation, primary.Mirrored);
			parts.AddRange(CompoundParts.Instantiate(new GridPart(primary)
			{
				InstanceId = $"{prefix}{counter++}",
				GridX = mirrorX,
				Rotation = rotation,
				Mirrored = mirrored
			}));
			// The mirrored compound parts are pulled onto the primary's frame too.
			for (int j = 0; j < parts.Count; j++)
			{
				if (!(parts[j].FrameId == primary.FrameId))
				{
					parts[j] = new GridPart(parts[j]) { FrameId = primary.FrameId };
				}
			}
		}
		return parts;
	}

	private bool TryPlaceCatalogAt(string catalogId, long cellX, long cellY, (int Rotation, bool Mirrored)? orientation = null, GridPart finePlacement = null)
	{
		PartDef def = PartCatalog.TryById(catalogId);
		return def != null && TryPlaceCatalogAt(def, cellX, cellY, orientation, finePlacement);
	}

	/// <summary>
	/// Builds the placement, normalises the blueprint and validates it before anything is
	/// committed. If a check fails, the instance counter is restored so the rejected ids are
	/// reused.
	/// </summary>
	private bool TryPlaceCatalogAt(PartDef def, long cellX, long cellY, (int Rotation, bool Mirrored)? orientation = null, GridPart finePlacement = null)
	{
		if (!CompoundParts.CanInstantiate(def))
		{
			UiModal.Confirm(_host, Loc.T("INCOMPLETE PART"), Loc.T("This part places other parts with it, and one of them is missing or places parts of its own. Fix it in the mod's part editor under ADVANCED, Placed with it."), Loc.T("OK"), delegate
			{
			}, destructive: false);
			return false;
		}
		int rotation = orientation?.Rotation ?? DefaultPlacementRotation(def);
		bool mirrored = orientation?.Mirrored ?? false;
		// Non-solar parts always get true. Solar parts follow the blueprint's emergency deployment
		// setting.
		bool solarDeploy = !SolarEmergencyDeployment.IsSolar(def) || SolarEmergencyDeployment.EnabledFor(_blueprint);
		int counterBefore = _instanceCounter;
		GridPart primary = new GridPart(finePlacement ?? PartVariants.Template(def))
		{
			InstanceId = $"p{_instanceCounter++}",
			GridX = cellX,
			GridY = cellY,
			Rotation = rotation,
			Mirrored = mirrored,
			FrameId = _activeFrameId,
			EmergencySolarDeployEnabled = solarDeploy
		};
		List<GridPart> parts = new List<GridPart>(_blueprint.Parts);
		int firstNew = parts.Count;
		parts.AddRange(CatalogPlacementParts(def, primary, finePlacement != null, ref _instanceCounter));
		// When a solo layer is active, every newly added part is moved onto it.
		int? soloLayer = SoloPlacementLayer();
		if (soloLayer.HasValue)
		{
			int layer = soloLayer.GetValueOrDefault();
			for (int i = firstNew; i < parts.Count; i++)
			{
				if (parts[i].Layer != layer)
				{
					parts[i] = new GridPart(parts[i]) { Layer = layer };
				}
			}
		}
		// Normalises frames, then precise placement, then drops dock bonds left without a mate.
		GridBlueprint edited = DockSeamDeriver.DropUnmatedBonds(BuilderPreciseEdit.Canonical(PartFrameOps.Canonical(_blueprint.With(null, parts))));
		string[] placed = parts.Skip(firstNew).Select((GridPart part) => part.InstanceId).ToArray();
		// Flush snapping applies only in the external world view with clipping off, and only to
		// the newly placed parts.
		if (ExternalWorldView && !ClippingEnabled)
		{
			edited = PartFlushSnap.Snap(edited, placed.ToHashSet());
		}
		if (!CanPlaceEmbeddedParts(edited, placed, notify: true) || !AcceptEmbeddedReachEdit(_blueprint, edited) || !AcceptLockedImportEdit(_blueprint, edited))
		{
			_instanceCounter = counterBefore;
			return false;
		}
		PushUndo();
		_blueprint = edited;
		RevealLayersOf(parts.GetRange(firstNew, parts.Count - firstNew));
		RefreshAll();
		_canvas.QueueRedraw();
		return true;
	}

	/// <summary>
	/// Returns false when no part is hit at that cell, otherwise whatever DeletePart reports.
	/// </summary>
	public bool TryDeleteAt(long cellX, long cellY)
	{
		GridPart part = HitTestPartAt(cellX, cellY);
		if (part == null)
		{
			return false;
		}
		return DeletePart(part.InstanceId);
	}
}
