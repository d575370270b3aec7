/*
 * Holds the builder's fixed tables (captions, tooltips, input action names, metadata keys,
 * presets) and the helpers that in-game verification fixtures call. Those helpers build parts or
 * decals into a verification struct passed by ref, select a part, drive a handle or slider, reread
 * the live blueprint and print one "OFFGRID name: detail  PASS/FAIL" line per check. The file also
 * holds small queries for guidance, staging, undo and hit testing, plus plain holder classes for
 * layer rows, Saved Rockets rows and the paint dock. Several arrays are parallel and must keep the
 * same length and order.
 */
using System.Collections.Generic;
using System.Linq;
using Gd = Godot;
using GarleZa.Core.Bodies;
using GarleZa.Core.Colony;
using GarleZa.Core.Missions;
using GarleZa.Core.Rocket;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Decal;
using GarleZa.Core.Rocket.Decal.Paint;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Core.Sim;
using GarleZa.Engine;
using Loc = GarleZa.Loc;
using GarleZa.Persistence;

namespace GarleZa.UI;

internal sealed partial class BuilderController {
	static readonly string EvaImportNote = Loc.Mark("Imported rockets can't be edited here. Confirm the build, then edit it again to change any part.");
	/// <summary>
	/// StringName values are created once here, so callers avoid converting a string to a
	/// StringName at each use.
	/// </summary>
	static readonly Gd.StringName ChatOpenAction = "chat_open";
	/// <summary>
	/// Each entry pairs a connection index with a side caption. The listed order 0, 2, 3, 1 gives
	/// the picker order Top, Bottom, Left, Right, which differs from numeric order. The element
	/// type is nullable, though no null entry is listed.
	/// </summary>
	static readonly (int, string)?[] ConnectionPickerCells = {
		(0, Loc.Mark("Top")), (2, Loc.Mark("Bottom")), (3, Loc.Mark("Left")), (1, Loc.Mark("Right")),
	};
	/// <summary>
	/// Being static, this one lock object is shared by every controller instance.
	/// </summary>
	static readonly object EmbeddedPartCostLock = new();
	static readonly Gd.StringName FabDangerMeta = "fab_danger";
	static readonly Gd.StringName NudgeLeftAction = "builder_nudge_left";
	static readonly Gd.StringName NudgeRightAction = "builder_nudge_right";
	static readonly Gd.StringName NudgeUpAction = "builder_nudge_up";
	static readonly Gd.StringName NudgeDownAction = "builder_nudge_down";
	static readonly string[] HingeDriveOptions = { Loc.Mark("Motor"), Loc.Mark("Free") };
	/// <summary>
	/// Array order is the order of the choices; an index into this array maps back to a
	/// PlacementPrecision value.
	/// </summary>
	static readonly PlacementPrecision[] PrecisionChoices = {
		PlacementPrecision.Grid, PlacementPrecision.Tenth, PlacementPrecision.Twentieth,
		PlacementPrecision.Centi, PlacementPrecision.Free,
	};
	/// <summary>
	/// char.ConvertFromUtf32 turns the code point into a string so it can be joined into label
	/// text.
	/// </summary>
	static readonly string IssueAlertGlyph = char.ConvertFromUtf32(0xE193);
	static readonly string[] DepthPositionLabels = { Loc.Mark("Side"), Loc.Mark("Front"), Loc.Mark("Back") };
	/// <summary>
	/// Parallel to DepthPositionLabels: tip i explains label i, so both arrays need the same order
	/// and length.
	/// </summary>
	static readonly string[] DepthPositionTips = {
		Loc.Mark("Beside the core. Its decoupler pushes it clear."),
		Loc.Mark("Over the core, nearer the camera."),
		Loc.Mark("Behind the core, hidden by it."),
	};
	static readonly Gd.StringName CaptionKeyActiveMeta = "paint_key_active";
	/// <summary>
	/// Lookup is case-insensitive, so "chrome" and "Chrome" both give rank 1. Skin names not listed
	/// have no entry, so a lookup needs TryGetValue or a fallback.
	/// </summary>
	static readonly Dictionary<string, int> PreferredSkinOrder = new(System.StringComparer.OrdinalIgnoreCase) {
		["Charcoal"] = 0, ["Chrome"] = 1, ["Champagne"] = 2, ["Yellow"] = 3, ["Orange"] = 4,
		["Red"] = 5, ["Olive"] = 6, ["Teal"] = 7, ["Blue"] = 8, ["Purple"] = 9,
	};
	static readonly string[] SolidGrainLabels = {
		Loc.Mark("Standard"), Loc.Mark("Boost"), Loc.Mark("Rising"), Loc.Mark("Falling"),
	};
	/// <summary>
	/// Parallel to SolidGrainLabels: four tooltips, one per label, in the same order.
	/// </summary>
	static readonly string[] SolidGrainTooltips = {
		Loc.Mark("Standard: the nozzle's own thrust curve."),
		Loc.Mark("Boost-sustain: star-shaped core. Strong kick off the pad, then eases off through max-Q."),
		Loc.Mark("Progressive: a hollow tube that burns outward. Gentle lift-off, thrust builds as the rocket lightens."),
		Loc.Mark("Regressive: a solid rod that burns inward. Hardest push at lift-off, fading toward burnout."),
	};
	/// <summary>
	/// The lazy name group plus \s* drops spaces before the bracket: "Booster (t2)" gives name
	/// "Booster" and tier "t2", and "Booster(t10)" gives tier "t10". Matching is case-sensitive and
	/// anchored, so "Booster (T2)" or trailing text does not match.
	/// </summary>
	static readonly System.Text.RegularExpressions.Regex PartTierSuffix =
		new("^(?<name>.+?)\\s*\\((?<tier>t\\d+)\\)$");
	static readonly CargoBays.DoorStyle[] CargoBayDoorStyles = { CargoBays.DoorStyle.Split, CargoBays.DoorStyle.FullWidth, CargoBays.DoorStyle.OneSide };
	/// <summary>
	/// Each chip holds the kept face, its caption and its tooltip.
	/// </summary>
	static readonly (FairingKeptFaces, string, string)[] FairingKeptFaceChips = {
		(FairingKeptFaces.Top, Loc.Mark("Top"), Loc.Mark("The top edge stays joined")),
		(FairingKeptFaces.Bottom, Loc.Mark("Bottom"), Loc.Mark("The bottom edge stays joined")),
		(FairingKeptFaces.Sides, Loc.Mark("Sides"), Loc.Mark("The outer sides stay joined")),
	};
	static readonly string[] PistonDetachOptions = { Loc.Mark("Never"), Loc.Mark("At ignition"), Loc.Mark("On stage") };
	/// <summary>
	/// Parallel to PistonDetachOptions: explanation i belongs to option i.
	/// </summary>
	static readonly string[] PistonDetachExplanations = {
		Loc.Mark("The head stays attached: the piston pushes and pulls whatever it holds."),
		Loc.Mark("When the engines first fire, the head lets go and the piston moves. No staging needed, so it suits launch tower arms. With no travel it is a launch clamp."),
		Loc.Mark("The head lets go the first time the piston is staged or tapped, then it moves."),
	};
	/// <summary>
	/// Static, so the list is shared by all controller instances and starts empty.
	/// </summary>
	static readonly List<(string, string)> NoDecalTwinPairs = new();
	static readonly string SharedRocketNoAnswer = Loc.Mark("The host did not answer. Try again.");
	static readonly int[] PhoneStripStatFonts = { 13, 12, 11 };
	/// <summary>
	/// Each entry holds the button text, the signed angle in degrees (negative is counterclockwise
	/// per the tooltips) and a tooltip.
	/// </summary>
	static readonly (string, double, string)[] QuickTurns = {
		("-90°", -90d, Loc.Mark("Turn the selection a quarter turn counterclockwise")),
		("-15°", -15d, Loc.Mark("Turn the selection 15° counterclockwise")),
		("+15°", 15d, Loc.Mark("Turn the selection 15° clockwise")),
		("+90°", 90d, Loc.Mark("Turn the selection a quarter turn clockwise")),
	};
	static readonly string TransformWidestCaption = Loc.Mark("Angle (°)");
	static readonly Gd.StringName TransformBaselineMeta = "transform_baseline";
	/// <summary>
	/// Each preset pairs a caption with a packed integer colour value.
	/// </summary>
	static readonly (string, int)[] WeaponColorPresets = {
		(Loc.Mark("Red"), 16720154), (Loc.Mark("Orange"), 16747039), (Loc.Mark("Yellow"), 16770362),
		(Loc.Mark("Green"), 3407692), (Loc.Mark("Cyan"), 5885183), (Loc.Mark("Blue"), 3824639),
		(Loc.Mark("Violet"), 10832895), (Loc.Mark("Pink"), 16726738), (Loc.Mark("White"), 15922943),
	};
	static readonly string WeaponColorLabel = Loc.Mark("Shot color");
	/// <summary>
	/// Each chip pairs a caption with its category number, 0 to 6 in the listed order.
	/// </summary>
	static readonly (string, int)[] DecalCategoryChips = {
		(Loc.Mark("LOGOS"), 0), (Loc.Mark("FLAGS"), 1), (Loc.Mark("SHAPES"), 2), (Loc.Mark("DRAW"), 3),
		(Loc.Mark("TEXT"), 4), (Loc.Mark("IMPORT"), 5), (Loc.Mark("CUSTOM"), 6),
	};
	/// <summary>
	/// Static, so entries outlive a single controller. Outer keys compare ordinally
	/// (case-sensitive); the inner dictionaries use the default comparer.
	/// </summary>
	static readonly Dictionary<string, Dictionary<string, double>> SessionLaunchParameters = new(System.StringComparer.Ordinal);
	static readonly UiColor BatteryChargeTint = AppTheme.ForModes(new UiColor(1f, 0.93f, 0.7f, 1f), AppTheme.Warning);
	static readonly Gd.Color SwatchPreviewBase = new(0.82f, 0.84f, 0.88f, 1f);
	static readonly Gd.StringName EvaRotateAction = "eva_build_rotate";
	static readonly Gd.StringName EvaRotateBackAction = "eva_build_rotate_ccw";
	static readonly Gd.StringName[] SuitTurnActions = { "rotate_left", "rotate_right", "rcs_yaw_left", "rcs_yaw_right" };

	/// <summary>Throws <see cref="System.InvalidOperationException"/> when <paramref name="condition"/>
	/// is false.</summary>
	internal static void Require(bool condition, string message) {
		// Throws with the message prefixed by "Compound builder: ".
		if (!condition) {
			throw new System.InvalidOperationException("Compound builder: " + message);
		}
	}

	/// <summary>
	/// Builds a fresh launch world from the current blueprint and demands exactly count rope pairs
	/// and twice as many vessels. For example, count 1 needs 1 pair and 2 vessels, and count 2
	/// needs 2 pairs and 4 vessels. Anything else throws through Require.
	/// </summary>
	void RequireTopology(int count = 1) {
		WorldState world = SavegameAdapter.FreshLaunchWorld(
			_blueprint, "moon", null, null, 10_000);
		Require(world.RopePairs.Count == count && world.Vessels.Count == count * 2,
			"rig endpoints");
	}

	/// <summary>
	/// Each added part takes its catalog id and size from verification.Raptor, and its id also goes
	/// into Engines, so Parts and Engines grow together.
	/// </summary>
	static void Add(string id, long x, long y, int layer,
		[System.Runtime.InteropServices.Optional, System.Runtime.InteropServices.DefaultParameterValue(0)] int rotation,
		[System.Runtime.InteropServices.Optional, System.Runtime.InteropServices.DefaultParameterValue(false)] bool mirrored,
		[System.Runtime.InteropServices.Optional, System.Runtime.InteropServices.DefaultParameterValue(0d)] double gimbal,
		ref EngineClusterVerification verification) {
		verification.Parts.Add(new GridPart {
			InstanceId = id, CatalogId = verification.Raptor.Id,
			WidthMetres = verification.Raptor.Width, HeightMetres = verification.Raptor.Height,
			GridX = x, GridY = y, Layer = layer, Rotation = rotation, Mirrored = mirrored, GimbalCentreRad = gimbal,
		});
		verification.Engines.Add(id);
	}
	void AddVerificationDecal(string assetId, int x, int y, int w, int h, ref DecalPickingVerification verification) {
		// A missing asset only logs a warning and adds nothing. The counter is not advanced in
		// that case, so ids stay consecutive ("d0", "d1", ...) over the decals actually added.
		if (DecalImageRegistry.ById(assetId) == null) {
			Gd.GD.PushWarning("Decal pick fixture: no decal '" + assetId + "'");
			return;
		}
		verification.Decals.Add(CapturePlacementTargets(new Decal {
			InstanceId = "d" + _decalCounter++, AssetId = assetId,
			GridX = x, GridY = y, WidthCells = w, HeightCells = h,
		}));
	}

	internal static void Report(string name, bool ok, string detail) {
		// Prints one line such as "OFFGRID name: detail  PASS".
		Gd.GD.Print("OFFGRID " + name + ": " + detail + "  " + (ok ? "PASS" : "FAIL"));
	}

	// offgrid rect of a part in metres, reread from the live blueprint.
	(double X, double Y, double W, double H) Rect(string id, ref TransformHandleVerification verification) {
		// The part is looked up and resolved on every call, so two calls around an action show
		// that action's effect.
		GridPart part = FindByInstanceId(id);
		PartDef def = PartCatalog.Resolve(part);
		return PartPlacement.RectMetres(def, part);
	}

	/// <summary>
	/// The comparison is inclusive with a default tolerance of 2e-06: Same(1.0, 1.000001) is true
	/// and Same(1.0, 1.000003) is false.
	/// </summary>
	internal static bool Same(double a, double b, double tolerance = 2e-06) => System.Math.Abs(a - b) <= tolerance;

	// two rects compared side by side.
	internal static bool SameRect((double X, double Y, double W, double H) a, (double X, double Y, double W, double H) b) =>
		Same(a.X, b.X) && Same(a.Y, b.Y) && Same(a.W, b.W) && Same(a.H, b.H);

	/// <summary>
	/// "0.####" keeps up to four decimals and drops trailing zeros: 1.5 prints "1.5" and 0.123456
	/// prints "0.1235". The current culture sets the decimal separator.
	/// </summary>
	internal static string RectText((double X, double Y, double W, double H) r) =>
		"x " + r.X.ToString("0.####") + " y " + r.Y.ToString("0.####")
		+ " w " + r.W.ToString("0.####") + " h " + r.H.ToString("0.####");

	void Cycle(string id, ref TransformHandleVerification verification) {
		// The dock is closed before the selection changes, and the tool is reopened only after
		// RefreshAll, so it opens against the new selection.
		CloseTransformDock();
		SetSingleSelection(id);
		RefreshAll();
		OpenTransformTool();
	}

	void PressHandle(string label, string id, ref TransformHandleVerification verification) {
		foreach (RectGizmoHandle handle in verification.Handles) {
			(double X, double Y, double W, double H) before = Rect(id, ref verification);
			// Each handle is dragged by a zero offset. The check passes only when the drag began
			// and the rect stayed equal within tolerance, meaning a press alone must not move or
			// resize the part.
			bool began = verification.Canvas.DevDragPartHandle(handle, Gd.Vector2.Zero, true);
			(double X, double Y, double W, double H) after = Rect(id, ref verification);
			Report(label + " press " + handle, began && SameRect(before, after), RectText(before) + " -> " + RectText(after));
		}
	}

	(double X, double Y, double W, double H) FlagRect(ref TransformHandleVerification verification) {
		// Reads the decal with instance id "flag". Position is the grid cell plus the sub-cell
		// offset, and size is the effective grid span, all in cells.
		Decal flag = FindDecalByInstanceId("flag");
		return (flag.GridX + flag.SubX, flag.GridY + flag.SubY, flag.GridEffW, flag.GridEffH);
	}

	/// <summary>
	/// Same format as RectText with " cells" appended.
	/// </summary>
	internal static string RectCellsText((double X, double Y, double W, double H) r) =>
		"x " + r.X.ToString("0.####") + " y " + r.Y.ToString("0.####")
		+ " w " + r.W.ToString("0.####") + " h " + r.H.ToString("0.####") + " cells";

	internal static void ReportFlag(string name, bool ok, string detail) {
		// Same output format as Report.
		Gd.GD.Print("OFFGRID " + name + ": " + detail + "  " + (ok ? "PASS" : "FAIL"));
	}

	/// <summary>
	/// Same inclusive 2e-06 tolerance as Same.
	/// </summary>
	internal static bool CellsEqual(double a, double b) => System.Math.Abs(a - b) <= 2e-06;

	List<ScrollFriendlySlider> BuilderSliders(ref PistonSliderVerification verification) {
		SliderCollector collector;
		collector.Found = new List<ScrollFriendlySlider>();
		// With no popup root the list is empty. Otherwise the search is depth-first preorder, so
		// Open's sliders[0] is the first slider met in tree order.
		if (_partSettingsPopupRoot != null) {
			CollectSliders(_partSettingsPopupRoot, ref collector);
		}
		return collector.Found;
	}

	static void CollectSliders(Gd.Node node, ref SliderCollector verification) {
		// A matched slider's own children are still searched.
		if (node is ScrollFriendlySlider found) {
			verification.Found.Add(found);
		}
		foreach (Gd.Node child in node.GetChildren()) {
			CollectSliders(child, ref verification);
		}
	}

	// (slider value m, end metres, load bottom y m).
	(double Value, double End, double LoadBottom) PistonSliderLayout(ref PistonSliderVerification verification) {
		// Value is the piston's built length. End is the far edge (Y + H) of the piston rect in
		// metres, and LoadBottom is the load rect's Y, so the two are equal when the load sits on
		// the piston's end.
		GridPart piston = FindByInstanceId("piston");
		(double X, double Y, double W, double H) box = PartPlacement.RectMetres(verification.PistonDef, piston);
		(double X, double Y, double W, double H) load = PartPlacement.RectMetres(verification.Block, FindByInstanceId("load"));
		return (PistonTravel.BuiltLength(verification.PistonDef, piston), box.Y + box.H, load.Y);
	}

	void Open(string label, PlacementPrecision precision, double step, double target, ref PistonSliderVerification verification) {
		// Precision is set before the popup opens, so the slider is built with the chosen step.
		SetPrecision(precision);
		SetSingleSelection("piston");
		RefreshAll();
		OpenPartSettingsPopup();
		List<ScrollFriendlySlider> sliders = BuilderSliders(ref verification);
		// Without a slider the check fails at once and nothing is changed.
		if (sliders.Count == 0) {
			ReportFlag(label, false, "no slider in the part settings");
			return;
		}
		ScrollFriendlySlider slider = sliders[0];
		double start = PistonSliderLayout(ref verification).Value;
		// awake is true when the start length already lies on the step grid. With step 0.1, a
		// start of 1.2 snaps to itself and the slider must use step 0.1; if Snap(1.25, 0.1)
		// returns anything but 1.25, the slider must use 0.001. The slider must also open at the
		// start value.
		bool awake = CellsEqual(BuilderFinePlacement.Snap(start, step), start);
		bool armed = CellsEqual(slider.Step, awake ? step : 0.001) && CellsEqual(slider.Value, start);
		// Setting the value should move the piston, so the layout is reread. The check needs the
		// new length to equal the target and the load to still rest on the piston's end.
		slider.Value = target;
		(double Value, double End, double LoadBottom) after = PistonSliderLayout(ref verification);
		ReportFlag(label,
			armed && CellsEqual(after.Value, target) && CellsEqual(after.End, after.LoadBottom),
			"opened at " + start.ToString("0.####") + " m on a "
			+ slider.Step.ToString("0.###") + " m slider, "
			+ "start length " + after.Value.ToString("0.####") + " m, "
			+ "piston end at " + after.End.ToString("0.####") + " m, "
			+ "load on it at " + after.LoadBottom.ToString("0.####") + " m");
	}

	void FitGuidanceControls(GuidanceStepDef step) {
		if (IsSizeTutorialStep) {
			// In the size tutorial, a selected fuel tank is preferred; otherwise the first fuel
			// tank in the blueprint is used, or none. Selection and refresh happen only when the
			// tank is not already selected.
			GridPart selected = _selectedInstanceId == null ? null : _blueprint.ByInstanceId(_selectedInstanceId);
			GridPart tank = selected?.CatalogId == "fuel_tank" ? selected
				: _blueprint.Parts.FirstOrDefault(p => p.CatalogId == "fuel_tank");
			_tutorialSizePartId = tank?.InstanceId;
			if (tank != null && _selectedInstanceId != tank.InstanceId) {
				SetSingleSelection(tank.InstanceId);
				RefreshAll();
			}
		}
		if (_partSettingsPopup != null && !GuidanceNeedsPartSettingsPopup(step)) {
			ClosePartSettingsPopup();
		}
		if (step != null && step.FocusKind == GuidanceFocusKind.PartSetting) {
			// The key is copied into a local before the deferred call, so the lambda uses the
			// step's value from this moment.
			string focus = step.FocusKey;
			Gd.Callable.From(() => ScrollGuidanceSettingIntoView(focus)).CallDeferred();
		}
		if (_issuesLabel != null) {
			UpdateIssues();
		}
		FitFabColumn();
	}

	bool Unlocked(PartDef entry) => !IsPartLocked(entry);

	internal static bool IsInsideControl(Godot.Control control, Godot.Vector2 at) {
		// Freed, deleting or hidden controls never count as hit.
		if (!Gd.GodotObject.IsInstanceValid(control) || control.IsQueuedForDeletion()
			|| !control.IsVisibleInTree()) {
			return false;
		}
		var screen = new Godot.Rect2(Godot.Vector2.Zero, control.Size);
		// The point is mapped into the control's local space by the inverse canvas transform and
		// tested against (0,0)-Size. A control at (100,50) sized (40,20) contains (120,60), whose
		// local point is (20,10).
		return screen.HasPoint(control.GetGlobalTransformWithCanvas().AffineInverse() * at);
	}

	BlueprintFrame FindFrame(string id, ref FrameLookup lookup) {
		// When a lookup map is given, a missing id returns null without scanning; otherwise the
		// blueprint's frames are scanned and the first match wins.
		if (lookup.Frames != null) {
			return lookup.Frames.TryGetValue(id, out BlueprintFrame found) ? found : null;
		}
		foreach (BlueprintFrame frame in _blueprint.Frames) {
			if (frame.Id == id) {
				return frame;
			}
		}
		return null;
	}

	/// <summary>
	/// No copy is made here, so callers see later changes to the drafts.
	/// </summary>
	IReadOnlyList<StageSpec> StageSnapshot() => _stageDrafts;

	PartDef PartNow(string id) {
		var part = _blueprint.ByInstanceId(id);
		// Returns null for an unknown instance id.
		return part == null ? null : PartCatalog.Resolve(part);
	}

	/// <summary>
	/// False when the part is missing; true only when HingeFreeSwing is true.
	/// </summary>
	bool IsHingeHeldBack(string id) => _blueprint.ByInstanceId(id)?.HingeFreeSwing == true;

	bool CanCycleAction(string id) {
		var part = _blueprint.ByInstanceId(id);
		var def = part == null ? null : PartCatalog.Resolve(part);
		// False when the part is missing or does not resolve to a definition.
		return def != null && StageOps.CanCycleAction(def, part);
	}

	void RunAutoGenerate() => ApplyStageEdit(StageOps.AutoGenerate(_blueprint));

	void ApplyCurrentStatsPeek(int? stage) {
		// Stats are recomputed before the staging redraw is queued.
		UpdateLaunchStats();
		_canvas.QueueStagingRedraw();
	}

	int? CurrentStatsPeek() => _pinnedStatsStage;

	void SetStatsPeek(int? index) {
		// Null clears the pin; the stats are recomputed either way.
		_pinnedStatsStage = index;
		UpdateLaunchStats();
	}

	/// <summary>
	/// Locked imports block undo no matter what the edit history holds; redo below follows the same
	/// rule.
	/// </summary>
	bool BlueprintUndoViable() => !HasLockedImports && _stageEditHistory.CanUndo;

	bool BlueprintRedoViable() => !HasLockedImports && _stageEditHistory.CanRedo;

	/// <summary>
	/// A null button counts as not muted; only an existing hidden button does.
	/// </summary>
	internal static bool ControlMuted(Godot.Button b) => b != null && !b.Visible;

	/// <summary>
	/// A null control takes no width.
	/// </summary>
	internal static float ControlSlotWidth(Godot.Control c) => c?.GetCombinedMinimumSize().X ?? 0f;

	/// <summary>True when at least one of the buttons is shown.</summary>
	internal static bool AnyButtonShown(params Godot.Button[] keys) {
		foreach (Godot.Button b in keys) {
			if (b != null && b.Visible) {
				return true;
			}
		}
		return false;
	}

	/// <summary>
	/// Returns null for a missing edit. Otherwise the text is read against the edit's stored
	/// baseline with invariant parsing.
	/// </summary>
	internal static double? TransformTyped(Godot.LineEdit edit) => edit == null ? (double?)null
		: TransformEdits.Typed(edit.Text, TransformBaseline(edit), ParseInvariant);

	/// <summary>
	/// Costs are tagged with the generation they were built for. Each entry maps a part choice to
	/// its resource amounts and a tooltip.
	/// </summary>
	sealed class EmbeddedPartCostTable {
		public EmbeddedPartCostTable(int generation) => Generation = generation;
		public int Generation { get; }
		public Dictionary<PartChoice, ((ResourceKind Kind, double Amount)[] Cost, string Tooltip)> Costs { get; } = new();
	}

	/// <summary>A part's rotated cell span, with its true span from the placement.</summary>
	readonly struct CoachPartRect {
		public readonly long X0;
		public readonly long Y0;
		public readonly long X1;
		public readonly long Y1;
		/// <summary>
		/// The doubled centre keeps half-cell centres in whole numbers: GridX 3 with width 2 gives
		/// X0 3, X1 5 and CenterX2 8, a centre of 4.
		/// </summary>
		public readonly long CenterX2;
		public readonly double TrueY0;
		public readonly double TrueY1;
		public readonly double TrueCenterX2;

		/// <summary>
		/// The cell bounds come from the rotated size, while the True values come from the
		/// placement's exact span and may be fractional. TrueCenterX2 is doubled in the same way as
		/// CenterX2.
		/// </summary>
		public CoachPartRect(GridPart part, PartDef def) {
			(long width, long height) = RotatedCellSize(part, def);
			X0 = part.GridX;
			Y0 = part.GridY;
			X1 = part.GridX + width;
			Y1 = part.GridY + height;
			CenterX2 = X0 + X1;
			(double trueX0, double trueY0, double trueX1, double trueY1) = PartPlacement.TrueCellSpan(def, part);
			TrueY0 = trueY0;
			TrueY1 = trueY1;
			TrueCenterX2 = trueX0 + trueX1;
		}
	}

	sealed class LayerRow {
		public int Layer;
		public Gd.PanelContainer Panel;
		public Gd.Button Eye;
		public Gd.Label Name;
		public Gd.Label Count;
		public Gd.Button Only;
		public Gd.Button Delete;
		public bool? Hidden;
		public bool? Soloed;
		public string Label;
		/// <summary>
		/// PartCount, Opacity and NameTint start at -1 and Hidden and Soloed at null, values no
		/// real count, opacity, tint or flag takes.
		/// </summary>
		public int PartCount = -1;
		public float Opacity = -1f;
		public int NameTint = -1;
	}

	/// <summary>One built row in Saved Rockets.</summary>
	sealed class SavedRocketRow {
		public required Gd.Control Row;
		public required Gd.Label Details;
		public required string BaseDetails;
		public BlueprintListing Listing;
		public bool Unreadable;
		/// <summary>
		/// Starts empty and is separate from BaseDetails.
		/// </summary>
		public string ShownDetails = "";
	}

	/// <summary>One folder card in Saved Rockets.</summary>
	sealed class SavedFolderRow {
		public required string Name;
		public required Gd.Control Row;
		public required Gd.Label Details;
	}

	/// <summary>
	/// Shared state for one Saved Rockets modal: its widgets, the library it
	/// lists, the search filter and a request counter.
	/// </summary>
	sealed class SavedRocketsPage {
		public required UiModal Modal;
		public required Gd.Control TopBar;
		public required Gd.LineEdit Search;
		public required Gd.Button NewFolder;
		public required Gd.Control FolderBar;
		public required Gd.Label FolderTitle;
		public required Gd.Label FolderCount;
		public required Gd.VBoxContainer FolderRows;
		public required Gd.VBoxContainer Rows;
		public required Gd.Label Status;
		public required Gd.Control Empty;
		public required Gd.Label CopyError;
		public required BlueprintThumbnailQueue Thumbnails;
		public BlueprintLibrary Library;
		/// <summary>
		/// An empty filter is the starting state.
		/// </summary>
		public string Filter = "";
		public int Request;
		public readonly List<SavedRocketRow> Built = new();
		public readonly List<SavedFolderRow> Folders = new();
		/// <summary>
		/// Folder keys compare ordinally (case-sensitive).
		/// </summary>
		public readonly Dictionary<string, int> Counts = new(System.StringComparer.Ordinal);
		/// <summary>False once the widgets are freed or the modal is closing.</summary>
		public bool Alive => Godot.GodotObject.IsInstanceValid(Rows) && Rows.IsInsideTree() && !Modal.IsClosing;
	}

	/// <summary>Widget refs for the shared paint dock.</summary>
	sealed class PaintDockRefs {
		public PaintColorWell Well;
		public Gd.Button BrushChip;
		public Gd.TextureRect BrushPreview;
		public Gd.Label BrushName;
		public Gd.Label BrushSize;
		public Gd.HSlider Size;
		public SliderValueField SizeValue;
		public Gd.HSlider Opacity;
		public SliderValueField OpacityValue;
		/// <summary>
		/// The preview colour and brush are stored with the other widget refs.
		/// </summary>
		public uint PreviewArgb;
		public BrushPreset PreviewBrush;
	}
}
