/*
 * Drives the builder canvas and controller, mostly through private members reached by reflection,
 * to check gizmo hit testing, grab-scale touch radius, touch resizing of the selected decal, and
 * decal-only select-all and lasso. Check pins three global builder settings and restores them in
 * finally, whatever the outcome. Each Expect throws on failure, so the first failed check ends the
 * run: the catch pushes an error and returns false. Reaching the end prints a pass line and
 * returns true. The scene must already have a selected decal and at least one blueprint part.
 */
using System;
using System.Reflection;
using Godot;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Decal;
using GarleZa.Engine;
using GarleZa.Persistence;
using GarleZa.UI;
using Decal = GarleZa.Core.Rocket.Decal.Decal;

namespace GarleZa.Dev;

/// <summary>Deterministic editor handle check. It drives the editor's selection/input paths and the
/// global grab setting: small transform halos, touch resizing, decal-only select all and lasso, and 1-2x scaling.</summary>
public partial class EditorHandleSmoke : Node
{
	/// <summary>
	/// Every reflective lookup uses these flags, so they find only non-public instance members.
	/// </summary>
	private const BindingFlags Private = BindingFlags.Instance | BindingFlags.NonPublic;

	public bool Check(BuilderScene scene)
	{
		var settings = Bootstrap.Instance.Settings;
		double oldGrab = settings.EditorHandleGrabScale;
		bool oldSnap = settings.BuilderSnapDecals;
		bool oldDecalOnly = settings.BuilderDecalOnlySelection;
		try
		{
			// Settings are pinned so the results do not depend on the user's preferences; the
			// radius read below is the scale-1 baseline.
			settings.EditorHandleGrabScale = 1;
			settings.BuilderSnapDecals = false;
			settings.BuilderDecalOnlySelection = true;
			Rect2 tinySource = new(-6, -6, 12, 12);
			// A 12-unit square: a touch at (-20,-20), outside the shape, must still reach a corner
			// handle, while the centre must hit no handle so the body can still be dragged.
			Expect(TransformRectGizmo.HitTest(tinySource, new Vector2(-20, -20), 28, false, 30)
				== RectGizmoHandle.BottomLeft, "Tiny handle lost its screen-space reach");
			Expect(TransformRectGizmo.HitTest(tinySource, Vector2.Zero, 28, false, 30)
				== RectGizmoHandle.None, "Tiny shape lost its body drag target");
			Expect(TransformRectGizmo.HitTest(tinySource, new Vector2(-6, -8), 56, true, 34)
				== RectGizmoHandle.BottomLeft, "Rotation halo stole a nearer resize handle");
			float radius = EditorHandleTargets.Radius(true);
			settings.EditorHandleGrabScale = 2;
			// Doubling the grab scale must double the touch radius, within 0.01.
			Expect(Mathf.Abs(EditorHandleTargets.Radius(true) - radius * 2f) < 0.01, "Handle setting did not scale the touch area");
			settings.EditorHandleGrabScale = 1;

			var controller = scene.Controller;
			var canvas = Read<GridCanvas>(controller, "_canvas").Controller;
			// Four passes: plain and warped preview, each at 0 and 37 degrees.
			foreach (bool warped in new[] { false, true })
			foreach (double angle in new[] { 0d, 37d })
			{
				controller.DevShowDecalTextureScalePreview(warped);
				controller.SetSelectedDecalFreeAngle(angle);
				Decal before = controller.SelectedDecal();
				GridPart originalPart = controller.Blueprint.Parts[0];
				// The reflected method's out parameters, rect and transform, are written back into
				// args[1] and args[2] by Invoke.
				object[] args = { before, null, null };
				Call(canvas, "TryDecalTransformGizmo", args);
				Rect2 rect = (Rect2)args[1];
				Transform2D transform = (Transform2D)args[2];
				Vector2 bottomRight = warped
					? ((Vector2[])Call(canvas, "DecalWarpedGizmoCorners", before, transform))[0]
					: transform * rect.Position;
				// The offset is a fraction of the radius along the decal's rotated axes, so the
				// touch lands in the handle halo rather than on the corner point.
				Vector2 touch = bottomRight + transform.BasisXform(new Vector2(-0.65f, -0.35f) * radius);
				canvas.GuiInput(new InputEventScreenTouch { Index = 31, Pressed = true, Position = touch });
				Expect(Read<bool>(canvas, "_resizingDecal"), $"Touch halo missed decal resize: warped={warped} angle={angle}");
				Expect(Read<string>(canvas, "_pendingPartPressId") == null, "A decal handle selected the underlying part");
				// A drag to the same point must leave width, height and the combined grid plus
				// sub-cell position unchanged to within 0.001.
				canvas.GuiInput(new InputEventScreenDrag { Index = 31, Position = touch });
				Decal afterClick = controller.SelectedDecal();
				Expect(Mathf.Abs(afterClick.GridEffW - before.GridEffW) < 0.001
					&& Mathf.Abs(afterClick.GridEffH - before.GridEffH) < 0.001
					&& Mathf.Abs(afterClick.GridX + afterClick.SubX - before.GridX - before.SubX) < 0.001
					&& Mathf.Abs(afterClick.GridY + afterClick.SubY - before.GridY - before.SubY) < 0.001,
					"Grabbing the handle halo jumped the decal before movement");
				// Moving one radius further along both negative axes must grow both width and
				// height.
				Vector2 outline = touch + transform.BasisXform(new(-radius, -radius));
				canvas.GuiInput(new InputEventScreenDrag { Index = 31, Position = outline });
				canvas.GuiInput(new InputEventScreenTouch { Index = 31, Pressed = false, Position = outline });
				Decal after = controller.SelectedDecal();
				Expect(after.GridEffW > before.GridEffW && after.GridEffH > before.GridEffH,
					"Halo drag did not resize the decal");
				// The first part object must be the same instance afterwards, not a replacement.
				Expect(ReferenceEquals(originalPart, controller.Blueprint.Parts[0]), "Decal resize changed a rocket part");
			}
			controller.DevShowDecalTextureScalePreview(false);
			controller.SelectDecal(null);
			Call(controller, "SelectAllForShortcut");
			Expect(controller.SelectedInstanceIds.Count == 0 && controller.SelectedDecalInstanceIds.Count == 1,
				"Decal-only select all selected rocket parts");
			controller.SelectDecal(null);
			// Only bounds[0..3] are used afterwards: [0] and [1] bound x, [2] and [3] bound y.
			object[] bounds = { 0L, 0L, 0L, 0L, null };
			Expect((bool)Call(canvas, "TryBlueprintCellBounds", bounds), "Missing decal fixture bounds");
			// The explicit parameter types pick the (double, double) overload.
			MethodInfo pointInfo = canvas.GetType().GetMethod("CellPointToScreen", Private,
				null, new[] { typeof(double), typeof(double) }, null);
			// The lasso runs from two cells before the minimum bound corner to two cells past the
			// maximum one, so it encloses the whole fixture.
			Vector2 lassoStart = (Vector2)pointInfo.Invoke(canvas,
				new object[] { Convert.ToDouble(bounds[0]) - 2, Convert.ToDouble(bounds[2]) - 2 });
			Vector2 lassoEnd = (Vector2)pointInfo.Invoke(canvas,
				new object[] { Convert.ToDouble(bounds[1]) + 2, Convert.ToDouble(bounds[3]) + 2 });
			// The lasso endpoints are written straight into the canvas fields, so no pointer
			// events are needed before the commit.
			canvas.GetType().GetField("_lassoStart", Private).SetValue(canvas, lassoStart);
			canvas.GetType().GetField("_lassoCurrent", Private).SetValue(canvas, lassoEnd);
			Call(canvas, "CommitLasso", BuilderLassoMode.Replace);
			Expect(controller.SelectedInstanceIds.Count == 0 && controller.SelectedDecalInstanceIds.Count == 1,
				"Decal-only lasso selected rocket parts");
			controller.DevSelectPaletteTab("Commands");
			// Switching to the Commands palette tab must turn decal-only picking off.
			Expect(!controller.DecalOnlySelection, "Part category retained decal-only picking");
			GD.Print("EDITOR_HANDLE_SMOKE_PASS mobile=", AppTheme.IsMobile);
			return true;
		}
		catch (Exception error)
		{
			GD.PushError("EDITOR_HANDLE_SMOKE_FAIL " + error);
			return false;
		}
		finally
		{
			// Restored on pass, failure and exception alike.
			settings.EditorHandleGrabScale = oldGrab;
			settings.BuilderSnapDecals = oldSnap;
			settings.BuilderDecalOnlySelection = oldDecalOnly;
		}
	}

	private static T Read<T>(object owner, string field)
		=> (T)owner.GetType().GetField(field, Private).GetValue(owner);

	private static object Call(object owner, string method, params object[] args)
		=> owner.GetType().GetMethod(method, Private).Invoke(owner, args);

	private static void Expect(bool ok, string message)
	{
		if (!ok) throw new InvalidOperationException(message);
	}
}
