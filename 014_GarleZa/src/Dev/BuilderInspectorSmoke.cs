/*
 * Drives the builder scene with reflection and synthetic input under a headless display, and
 * checks its layout and its interaction. Each public entry point (Check, CheckLoadPickerOnly and
 * CheckConnectedSelection) clears Finished and Passed, runs its checks, and sets Passed only if no
 * Expect threw. Finished is set in a finally block, so a caller polls Finished and then reads
 * Passed. Helpers read private fields and call private methods by name, push key events through
 * the viewport, and wait whole frames with Settle so that deferred UI work lands before a check
 * reads it. Check runs its stages in a fixed order: layout, pointer selection, the Transform dock,
 * resize against scroll, knob turns, clipboard shortcuts, save and load, then the tool menus.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Collections.Generic;
using System.Threading.Tasks;
using Godot;
using GarleZa.Persistence;
using GarleZa.UI;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Blueprint;

namespace GarleZa.Dev;

// Headless checks that the builder's inspectors fit the screen and that its
// gestures, shortcuts and pickers behave.
public partial class BuilderInspectorSmoke : Node
{
	/// <summary>
	/// Reflection lookups use instance plus non-public only, so a public or static member of that
	/// name is not found and the lookup yields null. Private fields declared on a base class are
	/// not found either, because lookups go through the runtime type.
	/// </summary>
	private const BindingFlags Private = BindingFlags.Instance | BindingFlags.NonPublic;
	/// <summary>
	/// Finished is set by the finally block of every entry point, including after a failure. Passed
	/// is meaningful only once Finished is true.
	/// </summary>
	public bool Finished { get; private set; }
	public bool Passed { get; private set; }
	/// <summary>
	/// Looks the field up on the runtime type of the owner. A misspelt or renamed field gives a
	/// null FieldInfo, which throws NullReferenceException. A field of another type throws
	/// InvalidCastException at the cast. A field holding null comes back as null for reference
	/// types.
	/// </summary>
	private static T Read<T>(object owner, string field)
		=> (T)owner.GetType().GetField(field, Private)!.GetValue(owner)!;
	/// <summary>
	/// The args array is passed by reference to Invoke, so out parameters of the target method are
	/// written back into it; Gizmo, TurnKnob and CheckPointerSelection read their results that way.
	/// Overloaded private methods of the same name make GetMethod throw AmbiguousMatchException.
	/// </summary>
	private static object Call(object owner, string method, params object[] args)
		=> owner.GetType().GetMethod(method, Private)!.Invoke(owner, args)!;
	/// <summary>
	/// Every failure in this class goes through here. The entry points catch the exception and push
	/// its text to the Godot error log, so the message is the only diagnostic a failed run leaves.
	/// </summary>
	private static void Expect(bool condition, string message)
	{
		if (!condition) throw new InvalidOperationException(message);
	}
	/// <summary>
	/// Each iteration waits for one process_frame signal, so Settle(8) lets eight frames of
	/// deferred calls, layout passes and tweens run before the next check.
	/// </summary>
	private async Task Settle(int frames = 8)
	{
		for (var i = 0; i < frames; i++) await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
	}
	/// <summary>
	/// Sends a full keystroke, press then release. With command set, Ctrl is held, or Meta instead
	/// when meta is also set. With physical set, Keycode is Key.None and only PhysicalKeycode names
	/// the key, which exercises shortcut handling that falls back to physical keys. For example,
	/// KeyPress(Key.Z, command: true) is Ctrl+Z.
	/// </summary>
	private void KeyPress(Key key, bool command = false, bool physical = false,
		bool meta = false)
	{
		// The release is sent as well, so no key stays logically held for later shortcuts.
		foreach (var pressed in new[] { true, false })
		{
			var press = new InputEventKey
			{
				Keycode = physical ? Key.None : key,
				PhysicalKeycode = key, Pressed = pressed,
				CtrlPressed = command && !meta, MetaPressed = command && meta
			};
			// Goes through the viewport's normal input path, so a focused LineEdit can consume the
			// key first; the text-cut check later relies on this.
			GetViewport().PushInput(press);
		}
	}
	/// <summary>
	/// Returns null when the builder field holds no inspector. Many checks use that null to mean
	/// the inspector is closed.
	/// </summary>
	private static Control Inspector(BuilderController builder, string field)
		=> Read<Control>(builder, field);
	/// <summary>
	/// Only these two inspector kinds are known. Any other kind throws, so a new inspector type
	/// must be added here before CheckLayout or the content lookups can handle it.
	/// </summary>
	private static VBoxContainer Content(Control popup) => popup switch
	{
		UiModal modal => modal.Content,
		BuilderInspectorDock transform => transform.Content,
		_ => throw new InvalidOperationException(
			"Unknown inspector " + popup.GetType().Name)
	};
	/// <summary>
	/// A modal is measured by its card, not by its full-screen root; a dock by its own global
	/// rectangle.
	/// </summary>
	private static Rect2 CardRect(Control popup) =>
		popup is UiModal modal ? modal.CardRect : popup.GetGlobalRect();
	/// <summary>
	/// An unknown popup type counts as open.
	/// </summary>
	private static bool IsClosing(Control popup) =>
		popup switch
		{
			UiModal modal => modal.IsClosing,
			BuilderInspectorDock dock => dock.IsClosing,
			_ => false
		};
	/// <summary>
	/// Emits Pressed directly, so connected handlers run without hit testing and regardless of the
	/// button's visibility or disabled state.
	/// </summary>
	private static void Press(BuilderController builder, string field)
		=> Read<Button>(builder, field).EmitSignal(BaseButton.SignalName.Pressed);
	/// <summary>
	/// TryPartSizeGizmo fills two out slots, the gizmo box and the transform that maps it to canvas
	/// coordinates. The method throws when no single-part gizmo exists.
	/// </summary>
	private static (Rect2 box, Transform2D transform) Gizmo(GridCanvasController canvas)
	{
		object?[] args = { null!, null! };
		Expect((bool)Call(canvas, "TryPartSizeGizmo", args),
			"Missing part transform gizmo");
		return ((Rect2)args[0]!, (Transform2D)args[1]!);
	}
	/// <summary>
	/// Maps the handle from gizmo space through the transform to canvas coordinates and presses the
	/// left button there, but never releases it; the caller must finish the drag with Move and
	/// Release.
	/// </summary>
	private static Vector2 BeginHandle(GridCanvasController canvas,
		RectGizmoHandle handle)
	{
		var (box, transform) = Gizmo(canvas);
		var point = transform
			* TransformRectGizmo.HandlePosition(box, handle);
		canvas.GuiInput(new InputEventMouseButton
		{
			ButtonIndex = MouseButton.Left, Pressed = true, Position = point
		});
		return point;
	}

	// The transform gizmo stays inside the free canvas, clear of the top bar
	// and the dock, and the dock's captions, switches and fields read cleanly.
	private static void CheckTransformFraming(BuilderController builder,
		GridCanvasController canvas, string what)
	{
		// Null when the dock is closed, and then the type check below fails with this message.
		var dockControl = Inspector(builder, "_transformDock");
		Expect(dockControl is BuilderInspectorDock, "No Transform dock for " + what);
		var dock = (BuilderInspectorDock)dockControl!;
		// Gets the gizmo box, the turn knob and the pivot as global rectangles.
		Expect(canvas.TryTransformGizmoGlobal(out var box, out var knob,
			out var pivot), "No transform gizmo for " + what);
		// One pixel of slack absorbs rounding at the free canvas edge.
		var free = builder.CanvasFreeGlobalRect.Grow(1f);
		// The top bar and the dock are shrunk by a pixel below, so a gizmo rectangle that only
		// touches their edge still passes.
		var topBar = Read<PanelContainer>(builder, "_topBar").GetGlobalRect();
		var dockRect = dock.GetGlobalRect();
		// Logged before the checks, so the numbers of a failing case are already in the output.
		GD.Print("TRANSFORM_FRAMING ", what, " free=", free, " box=", box,
			" knob=", knob, " pivot=", pivot, " dock=", dockRect,
			" content=", dock.Content.GetCombinedMinimumSize(),
			" scroll=", dock.Scroll.Size);
		foreach (var (name, rect) in new[] { ("box", box), ("knob", knob),
				("pivot", pivot) })
		{
			Expect(free.Encloses(rect), $"Transform {name} outside the free canvas " +
				$"for {what}: {rect} not in {free}");
			Expect(!rect.Intersects(topBar.Grow(-1f)),
				$"Transform {name} under the top bar for {what}");
			Expect(!rect.Intersects(dockRect.Grow(-1f)),
				$"Transform {name} under the dock for {what}");
		}
		// Only a landscape phone requires all dock rows to fit the scroll area without scrolling,
		// with one pixel of slack; other layouts may scroll.
		if (AppTheme.IsMobile && !AppTheme.IsPortrait)
			Expect(dock.Content.GetCombinedMinimumSize().Y <=
				dock.Scroll.Size.Y + 1,
				"Transform dock rows do not fit a landscape phone");
		// A caption passes when it has one line, is at most one and a half line heights tall (plus
		// a pixel), and is no narrower than its minimum width, less half a pixel.
		foreach (var caption in dock.Content.FindChildren("Caption", "Label",
			true, false).Cast<Label>())
			Expect(caption.GetLineCount() == 1
				&& caption.Size.Y <= caption.GetLineHeight() * 1.5f + 1
				&& caption.Size.X + 0.5f >= caption.GetCombinedMinimumSize().X,
				$"Transform caption '{caption.Text}' wraps or clips for {what}: " +
				$"lines {caption.GetLineCount()} size {caption.Size}");
		// Switches keep their text on one line, unclipped.
		foreach (var name in new[] { "TransformSizeSnap", "TransformCornersToggle" })
			if (dock.Content.FindChild(name, true, false) is Button toggle)
			{
				// The text is measured with the toggle's own theme font and size. The toggle must
				// not autowrap, must be at least its minimum width, and must be at least as wide
				// as that text.
				var font = toggle.GetThemeFont("font");
				var fontSize = toggle.GetThemeFontSize("font_size");
				var textWidth = font.GetStringSize(toggle.Text,
					fontSize: fontSize).X;
				Expect(toggle.AutowrapMode == TextServer.AutowrapMode.Off
					&& toggle.Size.X + 0.5f
						>= toggle.GetCombinedMinimumSize().X
					&& toggle.Size.X >= textWidth,
					$"Transform switch '{toggle.Text}' wraps or clips for {what}"
					+ $": size {toggle.Size}");
			}
		// No negative zero readout in any transform field.
		foreach (var field in new[] { "TransformPositionX", "TransformPositionY",
			"TransformAngle" })
		{
			// The cast throws if a field is missing, so a renamed field fails here rather than
			// being skipped. A readout of "-0", or one starting "-0.0000", counts as a negative
			// zero.
			var edit = (LineEdit)dock.Content.FindChild(field, true, false)!;
			Expect(edit.Text != "-0" && !edit.Text.StartsWith("-0.0000"),
				field + " shows a negative zero");
		}
	}
	/// <summary>
	/// TryTurnGizmo fills three out slots. The first is ignored, the second is the centre the drags
	/// below rotate around, and the third is the knob position.
	/// </summary>
	private static (Vector2 handle, Vector2 knob) TurnKnob(GridCanvasController canvas)
	{
		object?[] args = { null!, null!, null! };
		Expect((bool)Call(canvas, "TryTurnGizmo", args), "Missing turn knob");
		return ((Vector2)args[1]!, (Vector2)args[2]!);
	}

	// Dragging the turn knob (mouse or touch) turns the part onto the angle
	// grid, each turn undoes in one step, and a scroll wheel during a drag
	// never turns it.
	private async Task CheckTransformTurns(BuilderController builder,
		GridCanvasController canvas)
	{
		// Opens the dock for the current single part, so both the size gizmo and the turn knob
		// exist.
		builder.DevOpenTransform();
		await Settle(8);
		var (box, transform) = Gizmo(canvas);
		// Each of the six listed handles, mapped to canvas space, must be at least S(16) + S(25.2)
		// from the knob.
		var knob = TurnKnob(canvas).knob;
		// The knob keeps clear of the size handles.
		foreach (var handle in new[] { RectGizmoHandle.TopRight,
			RectGizmoHandle.Right, RectGizmoHandle.BottomLeft,
			RectGizmoHandle.BottomRight, RectGizmoHandle.Left,
			RectGizmoHandle.TopLeft })
			Expect((transform * TransformRectGizmo.HandlePosition(box, handle))
					.DistanceTo(knob) >= AppTheme.S(16) + AppTheme.S(25.2f),
				"Turn knob overlaps the " + handle + " handle");
		// The starting blueprint is kept for the angle comparison and the final undo check.
		var start = builder.Blueprint;
		var (handlePoint, knobPoint) = TurnKnob(canvas);
		// π/4 radians, an eighth of a turn, which is the 45 degrees expected after this drag.
		const float radius = 0.7853982f;
		// Press on the knob and drag it an eighth of a turn round the circle.
		canvas.GuiInput(new InputEventMouseButton
		{
			ButtonIndex = MouseButton.Left, Pressed = true,
			Position = knobPoint
		});
		// Rotating the knob's offset about the centre keeps the drag point at the same distance
		// from it, so only the angle changes.
		var dragged = handlePoint + (knobPoint - handlePoint).Rotated(radius);
		Move(canvas, dragged);
		Release(canvas, dragged);
		await Settle(8);
		// The part is found again by instance id in the new blueprint. The turn must give it a
		// frame and a 45 degree selection angle within 0.01, while leaving its own FreeAngleDeg as
		// it was.
		var part = builder.Blueprint.ByInstanceId(start.Parts[0].InstanceId);
		Expect(part.FrameId != null && Math.Abs(builder.SelectionAngleDeg - 45)
			< 0.01, "Knob did not turn the part onto a 45 degree grid");
		Expect(part.FreeAngleDeg == start.Parts[0].FreeAngleDeg,
			"Knob wrote the older part angle");
		// A drag turn undoes in one step.
		KeyPress(Key.Z, command: true);
		await Settle(8);
		Expect(!builder.Blueprint.HasFrames, "Knob turn did not undo in one step");
		// Touch drags it too.
		(handlePoint, knobPoint) = TurnKnob(canvas);
		var grabbed = handlePoint + (knobPoint - handlePoint).Rotated(radius);
		// The same touch index is used for press, drag and release, so the canvas treats them as
		// one finger.
		canvas.GuiInput(new InputEventScreenTouch
		{
			Index = 4, Pressed = true, Position = knobPoint
		});
		canvas.GuiInput(new InputEventScreenDrag { Index = 4, Position = grabbed });
		canvas.GuiInput(new InputEventScreenTouch
		{
			Index = 4, Pressed = false, Position = grabbed
		});
		await Settle(8);
		Expect(Math.Abs(builder.SelectionAngleDeg - 45) < 0.01,
			"Touch turn of the knob failed");
		KeyPress(Key.Z, command: true);
		await Settle(8);
		Expect(!builder.Blueprint.HasFrames, "Touch turn did not undo in one step");

		// A scroll wheel while a knob press is held never turns the part.
		var beforeScroll = builder.Blueprint;
		(handlePoint, knobPoint) = TurnKnob(canvas);
		// The left press is held while the wheel event arrives; the move and release follow.
		canvas.GuiInput(new InputEventMouseButton
		{
			ButtonIndex = MouseButton.Left, Pressed = true, Position = knobPoint
		});
		canvas.GuiInput(new InputEventMouseButton
		{
			ButtonIndex = MouseButton.WheelUp, Pressed = true, Position = knobPoint
		});
		Move(canvas, knobPoint + new Vector2(30, 20));
		Release(canvas, knobPoint + new Vector2(30, 20));
		await Settle(8);
		// Same-instance comparison: even the later move and release must leave the blueprint
		// object unchanged.
		Expect(ReferenceEquals(beforeScroll, builder.Blueprint),
			"Scroll during a knob press turned the part");

		// Turn the knob, then scroll mid-turn: the turn and its pivot hold.
		(handlePoint, knobPoint) = TurnKnob(canvas);
		// The selection box centre acts as the turn pivot; .Value throws if there is no selection
		// box.
		var centreBefore = SelectionTransform.BoxOf(builder.Blueprint,
			new HashSet<string>(builder.SelectedInstanceIds),
			builder.ActiveFrameId)!.Value.Centre;
		canvas.GuiInput(new InputEventMouseButton
		{
			ButtonIndex = MouseButton.Left, Pressed = true, Position = knobPoint
		});
		// The knob is turned 30 degrees, then the wheel fires, then the pointer moves another 40
		// pixels before release. The angle must still be 30 within half a degree and the centre
		// must not move by more than 1e-6.
		var turned = handlePoint
			+ (knobPoint - handlePoint).Rotated(Mathf.DegToRad(30));
		Move(canvas, turned);
		canvas.GuiInput(new InputEventMouseButton
		{
			ButtonIndex = MouseButton.WheelDown, Pressed = true, Position = turned
		});
		Move(canvas, turned + new Vector2(40, 0));
		Release(canvas, turned + new Vector2(40, 0));
		await Settle(8);
		var centreAfter = SelectionTransform.BoxOf(builder.Blueprint,
			new HashSet<string>(builder.SelectedInstanceIds),
			builder.ActiveFrameId)!.Value.Centre;
		Expect(Math.Abs(builder.SelectionAngleDeg - 30) < 0.5
			&& (centreAfter - centreBefore).Length < 1e-6,
			"Scroll mid-turn lost the turn or its pivot");
		KeyPress(Key.Z, command: true);
		await Settle(8);
		Expect(!builder.Blueprint.HasFrames, "Scrolled turn did not undo in one step");

		// The angle step from the Transform dock applies to knob drags too.
		var dock = Content(Inspector(builder, "_transformDock"));
		// Setting Text does not emit text_changed in Godot, so the signal is emitted by hand to
		// make the dock read the 20 degree step.
		var stepField = (LineEdit)dock.FindChild("TransformAngleSnap", true, false)!;
		stepField.Text = "20";
		stepField.EmitSignal(LineEdit.SignalName.TextChanged, "20");
		var knobStepped = TurnKnob(canvas);
		handlePoint = knobStepped.handle;
		var stepGrab = knobStepped.knob;
		canvas.GuiInput(new InputEventMouseButton
		{
			ButtonIndex = MouseButton.Left, Pressed = true, Position = stepGrab
		});
		// Dragging by 23 degrees with a 20 degree step must land on a multiple of 20.
		// IEEERemainder(20, 20) is 0 and passes; an unsnapped 23 would leave a remainder of 3 and
		// fail.
		var nudged = handlePoint
			+ (stepGrab - handlePoint).Rotated(Mathf.DegToRad(23));
		Move(canvas, nudged);
		Release(canvas, nudged);
		await Settle(8);
		Expect(Math.Abs(Math.IEEERemainder(builder.SelectionAngleDeg, 20)) < 0.001,
			"Knob step ignored");
		// The step goes back to 0 before the typed angles below, then one undo drops the stepped
		// turn.
		stepField.Text = "0";
		stepField.EmitSignal(LineEdit.SignalName.TextChanged, "0");
		KeyPress(Key.Z, command: true);
		await Settle(8);

		// A typed angle and a typed position both apply.
		dock = Content(Inspector(builder, "_transformDock"));
		var angleField = (LineEdit)dock.FindChild("TransformAngle", true, false)!;
		angleField.Text = "30";
		// TextSubmitted stands for pressing Enter in the field.
		angleField.EmitSignal(LineEdit.SignalName.TextSubmitted, "30");
		await Settle(8);
		Expect(Math.Abs(builder.SelectionAngleDeg - 30) < 1e-6,
			"Typed angle not applied");
		// The dock content is looked up again after each apply rather than reusing the earlier
		// LineEdit.
		dock = Content(Inspector(builder, "_transformDock"));
		var xField = (LineEdit)dock.FindChild("TransformPositionX", true, false)!;
		xField.Text = "1.234";
		xField.EmitSignal(LineEdit.SignalName.TextSubmitted, "1.234");
		await Settle(8);
		// Holds the selected ids that BoxOf measures, despite the name.
		var frame = new HashSet<string>(builder.SelectedInstanceIds);
		var selectionBox = SelectionTransform.BoxOf(builder.Blueprint, frame,
			builder.ActiveFrameId)!.Value;
		// Both the typed X of 1.234 and the earlier typed 30 degrees must hold within 1e-6.
		Expect(Math.Abs(selectionBox.Centre.X - 1.234) < 1e-6
			&& Math.Abs(selectionBox.AngleDeg - 30) < 1e-6, "Typed position not applied");
		// Two undos, one for the typed angle and one for the typed position. Either the original
		// blueprint instance or any blueprint without frames passes.
		KeyPress(Key.Z, command: true);
		KeyPress(Key.Z, command: true);
		await Settle(8);
		Expect(ReferenceEquals(start, builder.Blueprint) || !builder.Blueprint.HasFrames,
			"Typed transform did not undo");

		// Multiple selection hides the size handles and a typed angle turns
		// the whole selection.
		KeyPress(Key.A, command: true);
		await Settle(8);
		Expect(builder.PartSizeHandlesActive
			== (builder.SelectedInstanceIds.Count == 1),
			"Size handles shown on a multi-selection");
		dock = Content(Inspector(builder, "_transformDock"));
		var turner = (LineEdit)dock.FindChild("TransformAngle", true, false)!;
		turner.Text = "15";
		turner.EmitSignal(LineEdit.SignalName.TextSubmitted, "15");
		await Settle(8);
		// Every part must share the first part's FrameId, so the whole selection turned as one
		// frame.
		Expect(Math.Abs(builder.SelectionAngleDeg - 15) < 1e-6
			&& builder.Blueprint.Parts.All(p =>
				p.FrameId == builder.Blueprint.Parts[0].FrameId),
			"Typed angle did not turn the whole selection");
		KeyPress(Key.Z, command: true);
		await Settle(8);
		Expect(!builder.Blueprint.HasFrames, "Selection turn did not undo");
	}

	/// <summary>
	/// The motion carries no button mask, so the handlers under test must track the held button
	/// themselves.
	/// </summary>
	private static void Move(GridCanvasController canvas, Vector2 point) =>
		canvas.GuiInput(new InputEventMouseMotion { Position = point });
	private static void Release(GridCanvasController canvas, Vector2 point) =>
		canvas.GuiInput(new InputEventMouseButton
			{ ButtonIndex = MouseButton.Left, Pressed = false, Position = point });

	/// <summary>
	/// async void cannot be awaited; callers wait on Finished instead, and every exception is
	/// caught inside.
	/// </summary>
	public async void Check(BuilderScene scene)
	{
		Finished = false;
		Passed = false;
		try
		{
			// Refuses to run unless the display server is headless and RF_DATA_ROOT is set to a
			// non-empty value; this run saves rockets through BlueprintStore.
			Expect(DisplayServer.GetName() == "headless"
				&& !string.IsNullOrEmpty(OS.GetEnvironment("RF_DATA_ROOT")),
				"Scratch headless only");
			var builder = scene.Controller;
			// The canvas controller is reached through the builder's private GridCanvas field.
			var canvas = Read<GridCanvas>(builder, "_canvas").Controller;
			// Every layout check compares against this rectangle at the origin with the theme's
			// viewport size.
			var viewport = new Rect2(Vector2.Zero, AppTheme.ViewportSize);
			var nameEdit = Read<LineEdit>(builder, "_nameEdit");
			// In landscape on a phone, the tool rail must draw no panel, let input through, sit
			// inside the grid canvas, and start no more than a pixel left of where the free canvas
			// ends.
			if (AppTheme.IsMobile && !AppTheme.IsPortrait)
			{
				var toolRail = Read<PanelContainer>(builder, "_fabRail");
				Expect(toolRail.GetThemeStylebox("panel") is StyleBoxEmpty,
					"Landscape tools retained a background rail");
				Expect(toolRail.MouseFilter == Control.MouseFilterEnum.Ignore,
					"Empty landscape tool gaps intercepted canvas input");
				Rect2 workspace = Read<GridCanvas>(builder, "_canvas").GetGlobalRect();
				Expect(workspace.Encloses(toolRail.GetGlobalRect()),
					"Grid does not extend underneath the landscape tools");
				Rect2 freeCanvas = builder.CanvasFreeGlobalRect;
				Expect(freeCanvas.End.X <= toolRail.GetGlobalRect().Position.X + 1f,
					"Rocket framing no longer reserves space for landscape tools");
			}
			// On a wide desktop layout, the name field must be left-aligned and at most S(190) + 1
			// wide. The three readouts must sit inside the top bar on one row.
			if (!AppTheme.IsMobile && !AppTheme.IsPortrait && !AppTheme.IsCompact)
			{
				var topBar = Read<PanelContainer>(builder, "_topBar").GetGlobalRect();
				Expect(nameEdit.Alignment == HorizontalAlignment.Left
					&& nameEdit.Size.X <= AppTheme.S(190) + 1f,
					"Desktop rocket name is not a compact left-aligned field");
				BuilderStatReadout previous = null;
				foreach (var key in new[]
				{
					"_launchTwrLabel", "_launchMassLabel", "_launchThrustLabel"
				})
				{
					var readout = Read<BuilderStatReadout>(builder, key);
					Expect(topBar.Encloses(readout.GetGlobalRect()),
						"Desktop statistic is outside the top bar");
					// Each readout must start one row separation after the previous readout's
					// right edge. For example, with the previous end at 300 and a separation of 8,
					// the next must start at 308, within a pixel.
					if (previous != null)
						Expect(Math.Abs(readout.GlobalPosition.Y
							- previous.GlobalPosition.Y) < 1f
							&& Math.Abs(readout.GlobalPosition.X
								- previous.GetGlobalRect().End.X
								- Read<HBoxContainer>(builder, "_launchStatsRow")
									.GetThemeConstant("separation")) < 1f,
							"Desktop statistics are not grouped and aligned");
					previous = readout;
				}
			}
			// In portrait, the name field is centred and fills, the palette top lines up with the
			// middle row, and the first readout's grandparent lies wholly right of the palette.
			if (AppTheme.IsPortrait)
			{
				Expect(nameEdit.Alignment == HorizontalAlignment.Center
					&& nameEdit.SizeFlagsHorizontal
						== Control.SizeFlags.ExpandFill,
					"Portrait rocket name layout changed");
				Rect2 palette = builder.PaletteDockGlobalRect;
				Rect2 markingsLane = Read<HBoxContainer>(builder, "_middleRow")
					.GetGlobalRect();
				Rect2 firstStat = Read<BuilderStatReadout>(builder, "_launchTwrLabel")
					.GetParent().GetParent<Control>().GetGlobalRect();
				Expect(Math.Abs(palette.Position.Y - markingsLane.Position.Y) < 1,
					"Portrait sidebar no longer reaches the top of the workspace");
				Expect(firstStat.Position.X >= palette.End.X
					&& !firstStat.Intersects(palette),
					"Portrait stats are above or overlapping the sidebar");
			}
			// Every craft statistic stays on screen, landscape or portrait.
			foreach (var key in new[]
			{
				"_launchTwrLabel", "_launchMassLabel", "_launchThrustLabel"
			})
			{
				// Runs in every layout: each readout must be visible in the tree, inside the
				// viewport, and have a non-empty caption and value.
				var statistic = Read<BuilderStatReadout>(builder, key);
				Expect(statistic.IsVisibleInTree()
					&& viewport.Encloses(statistic.GetGlobalRect()),
					"Launch statistic hidden or clipped: " + key);
				Expect(!string.IsNullOrEmpty(statistic.Caption)
					&& !string.IsNullOrEmpty(statistic.Value),
					"Empty launch statistic");
			}
			// Runs before any dock opens; it restores camera, selection and blueprint itself.
			CheckPointerSelection(builder, canvas);
			// Three rounds catch state left over from an earlier open and close. Only the first
			// round also checks framing, once for a single part and once for the whole craft, then
			// reopens on a single part.
			for (var repeat = 0; repeat < 3; repeat++)
			{
				builder.DevOpenTransform();
				await Settle(15);
				var transform = Inspector(builder, "_transformDock");
				CheckLayout(transform, viewport);
				if (repeat == 0)
				{
					CheckTransformFraming(builder, canvas, "single part");
					builder.DevOpenTransformOnAll();
					await Settle(15);
					CheckTransformFraming(builder, canvas, "whole craft");
					builder.DevOpenTransform();
					await Settle(15);
					// The dock is fetched again because reopening may place a different instance
					// in the field.
					transform = Inspector(builder, "_transformDock");
				}
				Expect(builder.TransformMode, "Transform did not switch on");
				Expect(Content(transform).FindChild("TransformPositionX",
					true, false) != null
					&& Content(transform).FindChild("TransformWidth",
						true, false) != null,
					"Transform dock has no typed fields");
				Expect(builder.PartSizeHandlesActive,
					"No size handles with Transform on");
				// Opening part settings must close the dock, leaving the old dock freed or hidden,
				// while Transform mode and its size handles stay on.
				Press(builder, "_partSettingsFab");
				await Settle(8);
				Expect(Inspector(builder, "_transformDock") == null
					&& (!GodotObject.IsInstanceValid(transform) || !transform.Visible),
					"Part settings left the Transform dock open");
				Expect(builder.TransformMode && builder.PartSizeHandlesActive,
					"Opening part settings switched Transform off");
				Expect(Content(Inspector(builder, "_partSettingsPopup"))
					.FindChild("TransformPositionX", true, false) == null,
					"Part settings still carries transform fields");
				// Escape closes part settings. The Transform key then switches the mode off, and a
				// second press reopens the dock.
				KeyPress(Key.Escape);
				await Settle(8);
				Press(builder, "_transformFab");
				await Settle(8);
				Expect(!builder.TransformMode && !builder.PartSizeHandlesActive
					&& Inspector(builder, "_transformDock") == null,
					"Transform key did not switch the mode off");
				Press(builder, "_transformFab");
				await Settle(8);
				var keyedTransform = Inspector(builder, "_transformDock");
				Expect(keyedTransform != null && keyedTransform.Visible,
					"Transform key did not open its dock");
				// No Settle follows: Escape must clear the dock field and the mode synchronously.
				KeyPress(Key.Escape);
				Expect(Inspector(builder, "_transformDock") == null
					&& !builder.TransformMode, "Escape kept Transform on");
				// The last Button in the dock's private header row is pressed as the close
				// control, and the mode must be off at once.
				Press(builder, "_transformFab");
				var transformTitle = Read<HBoxContainer>(
					Inspector(builder, "_transformDock"), "_header").GetChildren()
					.OfType<Button>().Last();
				transformTitle.EmitSignal(BaseButton.SignalName.Pressed);
				Expect(!builder.TransformMode, "Closing the dock kept Transform on");
				await Settle(8);
			}
			// Four resize drags, each interrupted by a different zoom input: wheel up, wheel down,
			// a pan gesture and a magnify gesture.
			builder.DevOpenTransform();
			await Settle(8);
			for (var turn = 0; turn < 4; turn++)
			{
				var point = BeginHandle(canvas, RectGizmoHandle.BottomRight);
				// Pressing the bottom-right handle must enter the canvas's free-resize state
				// before any motion.
				Expect(Read<bool>(canvas, "_resizingPartFree"),
					"Resize handle did not start resize");
				var before = builder.Blueprint;
				Move(canvas, point + new Vector2(25, 20));
				// The first 25 by 20 pixel move must already produce a new blueprint; the result
				// is kept for comparison.
				Expect(!ReferenceEquals(before, builder.Blueprint),
					"Real resize did not change part");
				var result = builder.Blueprint;
				var zoomBefore = Read<float>(canvas, "_zoom");
				InputEvent wheel = turn switch
				{
					0 => new InputEventMouseButton
					{
						ButtonIndex = MouseButton.WheelUp, Pressed = true,
						Position = point
					},
					1 => new InputEventMouseButton
					{
						ButtonIndex = MouseButton.WheelDown, Pressed = true,
						Position = point
					},
					2 => new InputEventPanGesture { Position = point,
						Delta = new Vector2(0, 1) },
					_ => new InputEventMagnifyGesture { Position = point,
						Factor = 1.2f }
				};
				canvas.GuiInput(wheel);
				// Each of the four inputs, including the pan gesture, must change the zoom field.
				Expect(Read<float>(canvas, "_zoom") != zoomBefore,
					"Scroll did not zoom");
				Move(canvas, point + new Vector2(32, 27));
				Release(canvas, point + new Vector2(32, 27));
				// The move and release after the zoom must leave the blueprint that the resize
				// produced.
				Expect(ReferenceEquals(result, builder.Blueprint),
					"Scroll displaced/resized a part");
			}
			// Leaves one part selected, and Escape then clears it before the clipboard passes.
			await CheckTransformTurns(builder, canvas);
			KeyPress(Key.Escape);
			await Settle(8);
			// Pass 0 uses Ctrl with the logical key, pass 1 Ctrl with only the physical key, and
			// pass 2 Meta. Each pass selects all, cuts into the private clipboard, then undoes;
			// there is no Settle, so each shortcut must act synchronously.
			for (var i = 0; i < 3; i++)
			{
				var parts = builder.Blueprint.Parts.Count;
				KeyPress(Key.A, command: true, physical: i == 1, meta: i == 2);
				Expect(builder.SelectedInstanceIds.Count == parts, "Select all failed");
				KeyPress(Key.X, command: true, physical: i == 1, meta: i == 2);
				Expect(builder.Blueprint.Parts.Count == 0, "Cut failed");
				Expect(Read<List<GridPart>>(builder, "_partClipboard").Count == parts,
					"Cut did not retain clipboard");
				KeyPress(Key.Z, command: true, physical: i == 1, meta: i == 2);
				Expect(builder.Blueprint.Parts.Count == parts, "Cut undo failed");
			}
			// With the name field focused, Ctrl+A and Ctrl+X must act on its text, and the part
			// count must stay the same.
			nameEdit.GrabFocus();
			var blueprintBefore = builder.Blueprint;
			KeyPress(Key.A, command: true);
			KeyPress(Key.X, command: true);
			Expect(builder.Blueprint.Parts.Count == blueprintBefore.Parts.Count,
				"Text cut deleted parts");
			nameEdit.ReleaseFocus();
			// Seed enough saved rockets that the load picker below overflows,
			// then save under a fresh name: Ctrl+S asks for the name first.
			SeedLoadLibrary(builder);
			// A GUID in "N" format makes the name unique, so the Exists check below cannot be
			// satisfied by an earlier run's save.
			nameEdit.Text = "zz Builder shortcut smoke " + Guid.NewGuid().ToString("N");
			// Emitted by hand because setting Text does not emit text_changed.
			nameEdit.EmitSignal(LineEdit.SignalName.TextChanged, nameEdit.Text);
			nameEdit.GrabFocus();
			KeyPress(Key.S, command: true);
			await Settle(8);
			// The dialog must be a direct child of the scene that is not closing. SingleOrDefault
			// throws if two such modals exist.
			var saveDialog = scene.GetChildren(false).OfType<UiModal>()
				.SingleOrDefault(modal => !modal.IsClosing);
			Expect(saveDialog != null, "Save shortcut did not open the name dialog");
			// The dialog content must hold exactly one LineEdit, prefilled with the current name.
			Expect(System.Linq.Enumerable.Single(
				saveDialog!.Content.GetChildren(false).OfType<LineEdit>()).Text
				== nameEdit.Text, "Save dialog lost the current rocket name");
			// Single throws unless exactly one button in the dialog reads SAVE.
			saveDialog.FindChildren("*", "Button", true, false)
				.OfType<Button>().Single(button => button.Text == "SAVE")
				.EmitSignal(BaseButton.SignalName.Pressed);
			// Polls for up to 300 frames, one Settle(1) each, until the store reports the name;
			// the check below fails if it never appears.
			for (var wait = 0; wait < 300
				&& !new BlueprintStore().Exists(nameEdit.Text); wait++)
				await Settle(1);
			Expect(new BlueprintStore().Exists(nameEdit.Text),
				"Save confirmation did not save");
			await Settle(15);
			// The name field is focused again, so Ctrl+O must open the picker even while a text
			// field holds focus.
			nameEdit.GrabFocus();
			KeyPress(Key.O, command: true);
			Expect(UiModal.IsBlockingInput, "Load shortcut did not open picker");
			await CheckLoadPicker(builder, viewport);
			KeyPress(Key.Escape);
			await Settle(15);
			// Tool menus and their opening keys, once every builder shortcut
			// above has left the input free.
			await CheckBuilderTools(builder, viewport);
			// Reached only if every check above passed.
			Passed = true;
			GD.Print("BUILDER_INSPECTOR_CHECK_PASS ", AppTheme.ViewportSize,
				" light=", AppTheme.IsLightMode);
		}
		catch (Exception exception) { GD.PushError(exception.ToString()); }
		finally { Finished = true; }
	}

	// Saves 32 numbered copies of the current rocket so the load picker's
	// list overflows.
	private static void SeedLoadLibrary(BuilderController builder)
	{
		// Names run from "Load scroll fixture 00" to "31", so every run writes the same 32 names.
		var store = new BlueprintStore();
		for (var i = 0; i < 32; i++)
			store.Save(builder.Blueprint.With(
				$"Load scroll fixture {i:D2}"));
	}

	// The load picker alone, opened directly over a freshly seeded library.
	public async void CheckLoadPickerOnly(BuilderScene scene)
	{
		// Same headless guard and result protocol as Check, but only the load picker is opened and
		// checked.
		Finished = false;
		Passed = false;
		try
		{
			Expect(DisplayServer.GetName() == "headless"
				&& !string.IsNullOrEmpty(OS.GetEnvironment("RF_DATA_ROOT")),
				"Scratch headless only");
			var builder = scene.Controller;
			SeedLoadLibrary(builder);
			// Name and save the current rocket as well.
			var nameEdit = Read<LineEdit>(builder, "_nameEdit");
			nameEdit.Text = "zz Load picker fixture";
			nameEdit.EmitSignal(LineEdit.SignalName.TextChanged, nameEdit.Text);
			new BlueprintStore().Save(builder.Blueprint);
			// Opens the picker directly through the builder's private method rather than through
			// the shortcut.
			Call(builder, "OpenLoadDialog", "", 0);
			await CheckLoadPicker(builder,
				new Rect2(Vector2.Zero, AppTheme.ViewportSize));
			KeyPress(Key.Escape);
			await Settle(15);
			Passed = true;
			GD.Print("BUILDER_LOAD_PICKER_CHECK_PASS ", AppTheme.ViewportSize,
				" light=", AppTheme.IsLightMode);
		}
		catch (Exception exception) { GD.PushError(exception.ToString()); }
		finally { Finished = true; }
	}

	// Scroll, tabs and actions of the opened load picker, shared by both
	// entry points.
	private async Task CheckLoadPicker(BuilderController builder, Rect2 viewport)
	{
		// The picker must fit the viewport, overflow its scroll area, open at the top, and offer
		// an Import / Export tab.
		await Settle(15);
		// Throws unless exactly one visible UiModal that is not closing exists in the tree.
		var picker = OnlyUiModal();
		CheckLayout(picker, viewport);
		Expect(picker.Scroll.GetVScrollBar().MaxValue > picker.Scroll.Size.Y,
			"Saved rocket fixture did not overflow");
		Expect(picker.Scroll.ScrollVertical == 0,
			"Load picker scrolled to the selected rocket on opening");
		Expect(picker.Content.FindChildren("*", "Button", true, false)
			.OfType<Button>().Any(button => button.Text == "IMPORT / EXPORT"),
			"Missing Import / Export tab");
		// Asking for 200 must leave a positive scroll after layout, showing the list can scroll at
		// all.
		picker.Scroll.ScrollVertical = 200;
		await Settle(8);
		Expect(picker.Scroll.ScrollVertical > 0, "Load picker cannot scroll");
		// Closing and reopening must start at the top again, not keep the old offset.
		picker.Close();
		await Settle(15);
		Call(builder, "OpenLoadDialog", "", 0);
		await Settle(15);
		Expect(OnlyUiModal().Scroll.ScrollVertical == 0,
			"Reopened load picker retained its previous scroll");
		// The Import / Export tab exposes its import action.
		OnlyUiModal().Content.FindChildren("*", "Button", true, false)
			.OfType<Button>().Single(button => button.Text == "IMPORT / EXPORT")
			.EmitSignal(BaseButton.SignalName.Pressed);
		await Settle(8);
		// The import action must be visible in the tree, not merely present.
		Expect(OnlyUiModal().Content.FindChildren("*", "Button", true, false)
			.OfType<Button>().Any(button => button.Text == "IMPORT ROCKET"
				&& button.IsVisibleInTree()),
			"Import / Export tab did not expose its import action");
		OnlyUiModal().Content.FindChildren("*", "Button", true, false)
			.OfType<Button>().Single(button => button.Text == "SAVED")
			.EmitSignal(BaseButton.SignalName.Pressed);
		await Settle(15);
		Expect(OnlyUiModal().Scroll.ScrollVertical == 0,
			"Saved tab did not return to the top");
	}

	/// <summary>
	/// Searches the whole tree from the root, including nodes without an owner, so a modal added
	/// anywhere is found.
	/// </summary>
	private UiModal OnlyUiModal() =>
		GetTree().Root.FindChildren("*", "Control", true, false).OfType<UiModal>()
			.Single(modal => !modal.IsClosing && modal.Visible);

	/// <summary>
	/// Decal settings, the surface picker, Brush Studio, the compact overflow menu, categories and
	/// decal info each must fit the viewport and close on the expected action.
	/// </summary>
	private async Task CheckBuilderTools(BuilderController builder,
		Rect2 viewport)
	{
		builder.DevShowDecalTextureScalePreview(false);
		Press(builder, "_decalSettingsFab");
		await Settle(8);
		CheckLayout(Inspector(builder, "_decalSettingsPopup"), viewport);
		Press(builder, "_decalSurfaceFab");
		await Settle(8);
		var surfaces = Inspector(builder, "_decalSurfacePopup");
		CheckLayout(surfaces, viewport);
		// Opening the surface picker must replace decal settings, not stack on it.
		Expect(Inspector(builder, "_decalSettingsPopup") == null,
			"Surface picker left decal settings open");
		var beforeSurface = builder.Blueprint;
		// The last direct Button in the picker is chosen. The expectation below requires its
		// target to be exactly the part with instance id "tank", so the scene's fixture must hold
		// that part.
		Content(surfaces).GetChildren(false).OfType<Button>().Last()
			.EmitSignal(BaseButton.SignalName.Pressed);
		Expect(Inspector(builder, "_decalSurfacePopup") == null,
			"Choosing a surface left the picker open");
		Expect(builder.SelectedDecal()!.TargetPartInstanceIds
			.SequenceEqual(new[] { "tank" }), "Surface choice lost its target");
		// One undo must restore the very decal instance that was there before the surface choice.
		KeyPress(Key.Z, command: true);
		Expect(ReferenceEquals(builder.Blueprint.Decals[0], beforeSurface.Decals[0]),
			"Surface choice did not undo");
		Press(builder, "_decalSettingsFab");
		KeyPress(Key.Escape);
		Expect(Inspector(builder, "_decalSettingsPopup") == null,
			"Escape retained decal settings");
		Press(builder, "_decalSettingsFab");
		await Settle(8);
		CheckLayout(Inspector(builder, "_decalSettingsPopup"), viewport);
		// Clearing the decal selection while the picker is open must close it synchronously.
		Press(builder, "_decalSurfaceFab");
		builder.SelectDecal(null);
		Expect(Inspector(builder, "_decalSurfacePopup") == null,
			"Changing selection retained the surface picker");
		// The Draw tab is selected before Brush Studio is opened through its private method.
		builder.DevSelectPaletteTab("Draw");
		Call(builder, "OpenBrushStudioPopup");
		await Settle(8);
		var brushStudio = Inspector(builder, "_brushStudioPopup");
		CheckLayout(brushStudio, viewport);
		KeyPress(Key.Escape);
		Expect(Inspector(builder, "_brushStudioPopup") == null,
			"Escape retained Brush Studio");
		Call(builder, "OpenBrushStudioPopup");
		await Settle(8);
		// Opening free transform must close Brush Studio; Escape then leaves transform.
		builder.DevOpenTransform();
		Expect(Inspector(builder, "_brushStudioPopup") == null,
			"Free transform left Brush Studio open");
		KeyPress(Key.Escape);
		// On a compact top bar the builder settings sit in the overflow menu.
		if (AppTheme.IsCompact && Read<Button>(builder, "_topBarOverflow").Visible
			&& !Read<Button>(builder, "_builderSettingsButton").Visible)
		{
			Press(builder, "_topBarOverflow");
			await Settle(8);
			var topBarMenu = Inspector(builder, "_topBarMenuPopup");
			CheckLayout(topBarMenu, viewport);
			// First throws if no menu button has the "Builder settings" tooltip.
			Content(topBarMenu).GetChildren(false).OfType<Button>()
				.First(button => button.TooltipText == "Builder settings")
				.EmitSignal(BaseButton.SignalName.Pressed);
			await Settle(15);
			Expect(Inspector(builder, "_topBarMenuPopup") == null,
				"Overflow action retained its menu");
			var packaging = Inspector(builder, "_styledInfoPanel");
			CheckLayout(packaging, viewport);
			// Close the settings before the remaining checks.
			KeyPress(Key.Escape);
			await Settle(15);
		}
		if (AppTheme.IsMobile)
		{
			// On mobile the categories open inline, without a modal.
			builder.DevSelectPaletteTab("Commands");
			await Settle(8);
			var mobileCanvas = Read<GridCanvas>(builder, "_canvas").Controller;
			var canvasHost = Read<Control>(builder, "_canvasHost");
			// Canvas rectangle, pan and zoom are recorded so the category panel can be shown to
			// move nothing.
			var workspaceBefore = canvasHost.GetGlobalRect();
			var panBefore = Read<Vec2D>(mobileCanvas, "_panCells");
			var zoomBefore = Read<float>(mobileCanvas, "_zoom");
			Press(builder, "_categoryButton");
			await Settle(8);
			var controlPanel = Read<Control>(builder, "_builderContextBar");
			Expect(controlPanel.IsVisibleInTree(),
				"Categories did not open inline");
			Expect(Inspector(builder, "_categoryPopup") == null,
				"Phone categories opened a modal");
			Expect(!UiModal.IsBlockingInput,
				"Phone categories blocked builder input");
			var builderStats = Read<Control>(builder, "_launchStatsRow");
			// The stats row is transparent in portrait and opaque in landscape while the panel is
			// open.
			Expect(builderStats.Modulate.A == (AppTheme.IsPortrait ? 0f : 1f),
				"Category panel hid separate landscape stats or exposed covered portrait stats");
			// Godot's MouseFilter values are Stop = 0 and Ignore = 2, so the SAS button ignores
			// the mouse in portrait and stops it in landscape.
			Expect((long)Read<Button>(builder, "_sasCalibrationButton").MouseFilter
					== (AppTheme.IsPortrait ? 2L : 0L),
				"Category panel changed SAS interaction in the wrong layout");
			// Categories show as a tile grid of several rows and columns, no
			// tile clipped.
			var tileGrid = Read<GridContainer>(builder, "_categoryGrid");
			// At least two columns and more tiles than columns mean at least two rows.
			Expect(tileGrid.Columns >= 2,
				"Category tiles did not fill multiple columns");
			Expect(tileGrid.GetChildCount(false) > tileGrid.Columns,
				"Category tiles did not form multiple rows");
			Expect(controlPanel.Size.Y > Read<Control>(builder, "_launchStatsRow").Size.Y,
				"Category panel remained a single stats-height strip");
			// Each tile's last label, measured in the HUD bold font at FontSize(11) plus S(16),
			// must fit the tile width with a pixel of slack.
			foreach (var tile in tileGrid.GetChildren(false).OfType<Button>())
			{
				var label = tile.GetNode<VBoxContainer>("TileContents")
					.GetChildren(false).OfType<Label>().Last();
				Expect(AppTheme.HudBoldFont.GetStringSize(label.Text,
						fontSize: AppTheme.FontSize(11)).X + AppTheme.S(16)
					<= tile.Size.X + 1f,
					"Category tile clipped " + label.Text);
			}
			// Choosing a category switches to its tools and returns the panel
			// to the very layout it replaced, with no camera movement.
			tileGrid.GetChildren(false).OfType<Button>().Single(tile =>
				tile.GetNode<VBoxContainer>("TileContents")
					.GetChildren(false).OfType<Label>().Last().Text == "TANKS")
				.EmitSignal(BaseButton.SignalName.Pressed);
			await Settle(8);
			controlPanel = Read<Control>(builder, "_builderContextBar");
			Expect(Read<PaletteTab>(builder, "_activeTab")
				== (PaletteTab)BuilderPaletteTab.Tanks,
				"Category tile did not select Tanks");
			Expect(!controlPanel.Visible,
				"Category selection retained the inline panel");
			Expect(builderStats.Modulate.A == 1f && Read<Button>(builder, "_sasCalibrationButton")
				.MouseFilter == Control.MouseFilterEnum.Stop,
				"Category selection did not restore stats and SAS interaction");
			// Exact equality: any shift of the canvas rectangle, pan or zoom fails.
			Expect(canvasHost.GetGlobalRect() == workspaceBefore,
				"Category panel changed canvas geometry");
			Expect(Read<Vec2D>(mobileCanvas, "_panCells").Equals(panBefore)
				&& Read<float>(mobileCanvas, "_zoom") == zoomBefore,
				"Category panel moved or zoomed the rocket");
			Press(builder, "_categoryButton");
			await Settle(8);
			Expect(controlPanel.Visible,
				"Category key did not reopen after selection");
			// Choosing the already active category must also close the panel and restore the
			// stats.
			Read<GridContainer>(builder, "_categoryGrid").GetChildren(false)
				.OfType<Button>().Single(tile =>
					tile.GetNode<VBoxContainer>("TileContents")
						.GetChildren(false).OfType<Label>().Last().Text == "TANKS")
				.EmitSignal(BaseButton.SignalName.Pressed);
			await Settle(8);
			Expect(!controlPanel.Visible && builderStats.Modulate.A == 1f,
				"Selecting the current category did not close the list and restore stats");
			// Two presses with no Settle must open and then close the panel synchronously.
			Press(builder, "_categoryButton");
			Press(builder, "_categoryButton");
			Expect(!controlPanel.Visible,
				"Category key did not restore stats");
			Expect(canvasHost.GetGlobalRect() == workspaceBefore,
				"Closing categories changed canvas geometry");
			// Opens once more so that Escape can be shown to close it.
			Press(builder, "_categoryButton");
			KeyPress(Key.Escape);
			Expect(!controlPanel.Visible,
				"Escape retained the category panel");
		}
		else if (AppTheme.IsPortrait)
		{
			// Portrait without a phone uses a modal category picker; its first button is chosen.
			Press(builder, "_categoryButton");
			await Settle(8);
			var categories = Inspector(builder, "_categoryPopup");
			CheckLayout(categories, viewport);
			Content(categories).GetChildren(false).OfType<Button>().First()
				.EmitSignal(BaseButton.SignalName.Pressed);
			await Settle(15);
			Expect(Inspector(builder, "_categoryPopup") == null,
				"Category selection retained its picker");
		}
		// The private field must be null after Escape, with no Settle in between.
		builder.DevShowDecalInfo("");
		await Settle(8);
		CheckLayout(Inspector(builder, "_partInfoPopup"), viewport);
		KeyPress(Key.Escape);
		Expect(Read<Node>(builder, "_partInfoPopup") == null, "Escape retained decal info");
	}

	/// <summary>
	/// Runs synchronously. Blueprint, selection, zoom and pan are captured before the try block so
	/// the finally block can restore them even after a failure.
	/// </summary>
	public void CheckConnectedSelection(BuilderScene scene)
	{
		Finished = false; Passed = false;
		var builder = scene.Controller;
		var previous = builder.Blueprint;
		var snapshot = builder.CaptureSelection();
		var canvas = Read<GridCanvas>(builder, "_canvas").Controller;
		var zoom = Read<float>(canvas, "_zoom");
		var pan = Read<Vec2D>(canvas, "_panCells");
		try
		{
			Expect(DisplayServer.GetName() == "headless"
				&& !string.IsNullOrEmpty(OS.GetEnvironment("RF_DATA_ROOT")),
				"Scratch headless only");
			// Five 0.8 by 0.8 truss parts with ids "connected-0" to "connected-4", at the listed
			// grid cells.
			var parts = new[] { (0, 0), (0, 4), (12, 0), (12, 4), (24, 0) }
				.Select((cell, i) => new GridPart { InstanceId = "connected-" + i,
					CatalogId = "truss", GridX = cell.Item1, GridY = cell.Item2,
					WidthMetres = 0.8, HeightMetres = 0.8 }).ToArray();
			var blueprint = new GridBlueprint { Name = "Connected selection", Parts = parts };
			Call(builder, "RestoreBlueprint", blueprint);
			builder.Select(null);
			// Frames the new blueprint in the free canvas before any taps.
			Call(canvas, "FrameBlueprintInView", builder.CanvasFreeGlobalRect, 0.1f);
			// Clears the remembered last tap so the first tap below is not read as the second half
			// of a double tap.
			canvas.GetType().GetField("_lastPartTapId", Private)!.SetValue(canvas, null);
			// Offsets two cells on each axis from the part's grid cell. The point goes to the
			// viewport through DevCellToViewport, then into canvas-local space through the inverse
			// of the canvas's transform with canvas.
			void Point(int index)
			{
				var part = parts[index];
				var local = ((CanvasItem)Read<GridCanvas>(builder, "_canvas"))
					.GetGlobalTransformWithCanvas().AffineInverse()
					* canvas.DevCellToViewport(new Vector2(part.GridX + 2, part.GridY + 2));
				foreach (var pressed in new[] { true, false })
				{
					// Phones send touch index 0 and other platforms a left click; each is a press
					// followed by a release.
					if (AppTheme.IsMobile)
						canvas.GuiInput(new InputEventScreenTouch
						{ Index = 0, Pressed = pressed, Position = local });
					else canvas.GuiInput(new InputEventMouseButton
					{
						ButtonIndex = MouseButton.Left,
						Pressed = pressed, Position = local
					});
				}
			}
			void ExpectIndices(int[] indices)
			{
				// Both sides are sorted, so selection order does not matter.
				var expected = indices.Select(i => parts[i].InstanceId).OrderBy(id => id);
				Expect(builder.SelectedInstanceIds.OrderBy(id => id)
					.SequenceEqual(expected), "Unexpected connected selection: "
					+ string.Join(",", builder.SelectedInstanceIds));
			}
			// Expected results: one tap on 2 selects only 2; a tap on 0 then gives 0 and 2; a
			// second tap on 0 gives 0 and 1, with 0 as primary; two taps on 3 give 2 and 3; two
			// taps on 4 give 4 alone.
			Point(2); ExpectIndices(new[] { 2 });
			Point(0); ExpectIndices(new[] { 0, 2 });
			Point(0); ExpectIndices(new[] { 0, 1 });
			Expect(builder.SelectedInstanceId == parts[0].InstanceId, "Double-click lost its primary part");
			Point(3); Point(3); ExpectIndices(new[] { 2, 3 });
			Point(4); Point(4); ExpectIndices(new[] { 4 });
			// Selection must never replace the blueprint object.
			Expect(ReferenceEquals(builder.Blueprint, blueprint), "Selection modified the blueprint");
			Passed = true;
			GD.Print("BUILDER_CONNECTED_SELECTION_PASS mobile=", AppTheme.IsMobile);
		}
		catch (Exception e) { GD.PushError(e.ToString()); }
		finally
		{
			// Restores the previous blueprint, selection and camera, and clears the tap memory
			// whether or not the checks passed.
			Call(builder, "RestoreBlueprint", previous);
			builder.RestoreSelection(snapshot);
			canvas.GetType().GetField("_zoom", Private)!.SetValue(canvas, zoom);
			canvas.GetType().GetField("_panCells", Private)!.SetValue(canvas, pan);
			canvas.GetType().GetField("_lastPartTapId", Private)!.SetValue(canvas, null);
			Finished = true;
		}
	}

	private static void CheckPointerSelection(BuilderController builder,
		GridCanvasController canvas)
	{
		var snapshot = builder.CaptureSelection();
		var zoom = Read<float>(canvas, "_zoom");
		var pan = Read<Vec2D>(canvas, "_panCells");
		var blueprint = builder.Blueprint;
		// Four long out slots and a fifth object slot for TryBlueprintCellBounds.
		object?[] args = { 0L, 0L, 0L, 0L, null };
		Expect((bool)Call(canvas, "TryBlueprintCellBounds", args), "Missing selection fixture bounds");
		// Samples the screen-to-cell map at screen 0 and one pixel right and down to get a
		// per-pixel cell step, then inverts it. For example, with origin.X 10 and stepX.X 0.05,
		// cell 12 maps to screen x (12 − 10) / 0.05 = 40.
		var origin = (Vec2D)Call(canvas, "ScreenToCellF", Vector2.Zero)!;
		var stepX = (Vec2D)Call(canvas, "ScreenToCellF", Vector2.Right)! - origin;
		var stepY = (Vec2D)Call(canvas, "ScreenToCellF", Vector2.Down)! - origin;
		Vector2 Screen(double u, double v) => new((float)((u - origin.X) / stepX.X),
			(float)((v - origin.Y) / stepY.Y));
		// The start and end points lie two cells beyond the returned values on each axis; the
		// checks below require the drag between them to select every part.
		var start = Screen((long)args[0]! - 2, (long)args[3]! + 2);
		var end = Screen((long)args[1]! + 2, (long)args[2]! - 2);
		GD.Print("BUILDER_POINTER_BOUNDS start=", start, " end=", end,
			" mobile=", AppTheme.IsMobile);
		builder.Select(null);
		// On desktop, right-drag and Shift+left-drag must each enter the lasso at once, ignore
		// pan, magnify and wheel input while held, and select every part on release.
		if (AppTheme.IsDesktop)
		{
			canvas.GuiInput(new InputEventMouseButton
			{
				ButtonIndex = MouseButton.Right, Pressed = true, Position = start
			});
			Expect(Read<bool>(canvas, "_lassoing"), "Right press did not start selection immediately");
			canvas.GuiInput(new InputEventPanGesture { Position = end, Delta = new(0, -1) });
			canvas.GuiInput(new InputEventMagnifyGesture { Position = end, Factor = 1.2f });
			canvas.GuiInput(new InputEventMouseButton
				{ ButtonIndex = MouseButton.WheelUp, Pressed = true, Position = end });
			Expect(Read<float>(canvas, "_zoom") == zoom && Read<Vec2D>(canvas, "_panCells").Equals(pan),
				"Right-drag selection changed the camera");
			canvas.GuiInput(new InputEventMouseMotion { Position = end, ButtonMask = MouseButtonMask.Right });
			canvas.GuiInput(new InputEventMouseButton
				{ ButtonIndex = MouseButton.Right, Pressed = false, Position = end });
			Expect(builder.SelectedInstanceIds.Count == blueprint.Parts.Count,
				"Right drag did not select enclosed parts");
			builder.Select(null);
			canvas.GuiInput(new InputEventMouseButton
				{ ButtonIndex = MouseButton.Left, Pressed = true, Position = start, ShiftPressed = true });
			canvas.GuiInput(new InputEventMouseMotion { Position = end,
				ButtonMask = MouseButtonMask.Left, ShiftPressed = true });
			Expect(Read<bool>(canvas, "_lassoing") && !Read<bool>(canvas, "_panning"),
				"Shift+left drag did not start selection");
			canvas.GuiInput(new InputEventMouseButton
				{ ButtonIndex = MouseButton.WheelUp, Pressed = true, Position = end });
			Expect(Read<float>(canvas, "_zoom") == zoom && Read<Vec2D>(canvas, "_panCells").Equals(pan),
				"Shift+left-drag selection changed the camera");
			canvas.GuiInput(new InputEventMouseButton
				{ ButtonIndex = MouseButton.Left, Pressed = false, Position = end, ShiftPressed = true });
			Expect(builder.SelectedInstanceIds.Count == blueprint.Parts.Count,
				"Shift+left drag did not select enclosed parts");
			// A plain left press is left held for the empty-press checks below.
			builder.Select(null);
			canvas.GuiInput(new InputEventMouseButton
				{ ButtonIndex = MouseButton.Left, Pressed = true, Position = start });
		}
		else
		{
			// Touch index 5 starts the empty-space press on a phone.
			canvas.GuiInput(new InputEventScreenTouch { Index = 5, Pressed = true, Position = start });
		}
		// The press must wait as pending until it becomes a hold or a tap.
		Expect(Read<bool>(canvas, "_pendingEmptyPress"), "Empty-space press was not pending");
		// Backdating the press by 300 milliseconds simulates a long hold without waiting in real
		// time.
		canvas.GetType().GetField("_pendingEmptyPressTickMs", Private)!
			.SetValue(canvas, Time.GetTicksMsec() - 300);
		if (AppTheme.IsDesktop)
		{
			// On desktop a held left drag must pan, not lasso, and select nothing.
			canvas.GuiInput(new InputEventMouseMotion { Position = end, ButtonMask = MouseButtonMask.Left });
			Expect(!Read<bool>(canvas, "_lassoing") && Read<bool>(canvas, "_panning"),
				"Desktop left hold activated mobile selection");
			canvas.GuiInput(new InputEventMouseButton
				{ ButtonIndex = MouseButton.Left, Pressed = false, Position = end });
			Expect(builder.SelectedInstanceIds.Count == 0, "Desktop left hold selected parts");
		}
		else
		{
			// On a phone the same hold and drag must lasso, not pan, and select every part.
			canvas.GuiInput(new InputEventScreenDrag { Index = 5, Position = end });
			Expect(Read<bool>(canvas, "_lassoing") && !Read<bool>(canvas, "_panning"),
				"Mobile long press no longer selects");
			canvas.GuiInput(new InputEventScreenTouch { Index = 5, Pressed = false, Position = end });
			Expect(builder.SelectedInstanceIds.Count == blueprint.Parts.Count,
				"Mobile hold drag did not select enclosed parts");
			// A second finger, index 6, starts 60 pixels right of the first and drags to 120,
			// widening the pinch, so zoom must increase.
			canvas.GuiInput(new InputEventScreenTouch { Index = 5, Pressed = true, Position = start });
			canvas.GuiInput(new InputEventScreenTouch { Index = 6, Pressed = true,
				Position = start + new Vector2(60, 0) });
			canvas.GuiInput(new InputEventScreenDrag { Index = 6,
				Position = start + new Vector2(120, 0) });
			Expect(Read<float>(canvas, "_zoom") > zoom, "Mobile pinch zoom stopped working");
			canvas.GuiInput(new InputEventScreenTouch { Index = 6, Pressed = false,
				Position = start + new Vector2(120, 0) });
			canvas.GuiInput(new InputEventScreenTouch { Index = 5, Pressed = false, Position = start });
		}
		// Camera fields are written back directly and the selection restored before the blueprint
		// identity check.
		canvas.GetType().GetField("_zoom", Private)!.SetValue(canvas, zoom);
		canvas.GetType().GetField("_panCells", Private)!.SetValue(canvas, pan);
		builder.RestoreSelection(snapshot);
		Expect(ReferenceEquals(blueprint, builder.Blueprint), "Selection gestures mutated the rocket");
		GD.Print("BUILDER_POINTER_SELECTION_PASS mobile=", AppTheme.IsMobile);
	}

	private static void CheckLayout(Control popup, Rect2 viewport)
	{
		Expect(popup.Visible && !IsClosing(popup), "Inspector is closed");
		// Before failing, every descendant control's path, size, minimum size and any label text
		// is printed to help find the oversized control.
		if (!viewport.Grow(1f).Encloses(CardRect(popup)))
			foreach (var control in popup.FindChildren("*", "Control", true, false)
				.Cast<Control>())
				GD.Print("INSPECTOR_LAYOUT ", control.GetPath(), " size=",
					control.Size, " min=", control.GetCombinedMinimumSize(),
					control is Label label ? " text=" + label.Text : "");
		// One pixel of slack on the viewport for rounding.
		Expect(viewport.Grow(1f).Encloses(CardRect(popup)),
			"Inspector exceeds viewport: " + CardRect(popup).ToString());
		// Compared on the popup itself, so a theme inherited from a parent does not count.
		Expect(popup.Theme == AppTheme.Shared, "Inspector uses a different theme");
		// Any APPLY or RESET button must sit inside the card, with a pixel of slack.
		foreach (var button in popup.FindChildren("*", "Button", true, false)
			.Cast<Button>())
			if (button.Text is "APPLY" or "RESET")
				Expect(CardRect(popup).Grow(1f).Encloses(button.GetGlobalRect()),
					"Inspector action clipped");
	}
}
