/*
 * Drives a BuilderController mostly through reflection on its private methods and fields to
 * exercise decal grouping, copy and paste, undo, reload, composite baking and the custom decal
 * library. PrepareCapture puts the builder into a named UI state for a capture. Check runs a long
 * chain of assertions in which each step builds on the state left by the one before. Both are
 * async void, so callers cannot await them; they watch Finished, which is set in finally, and read
 * Passed, which is true only if every step completed. Errors are reported through GD.PushError and
 * do not propagate.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Godot;
using GarleZa.Core.Rocket;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Decal;
using GarleZa.Engine;
using GarleZa.Persistence;
using GarleZa.UI;
using Decal = GarleZa.Core.Rocket.Decal.Decal;

namespace GarleZa.Dev;

public partial class DecalGroupsSmoke : Node
{
	private const BindingFlags Private = BindingFlags.Instance | BindingFlags.NonPublic;
	public bool Finished { get; private set; }
	public bool Passed { get; private set; }

	/// <summary>
	/// Finds a private instance method by name alone. A missing name fails through the
	/// null-forgiving Invoke, and overloaded names make GetMethod throw an ambiguity error.
	/// </summary>
	private static object? Call(object owner, string name, params object?[] args)
		=> owner.GetType().GetMethod(name, Private)!.Invoke(owner, args);

	private static void Expect(bool condition, string message)
	{
		if (!condition)
		{
			throw new InvalidOperationException(message);
		}
	}

	/// <summary>
	/// Yields for count process frames so popups and layout can settle before nodes are looked up
	/// or the view is framed.
	/// </summary>
	private async Task Frames(int count = 6)
	{
		for (int i = 0; i < count; i++)
		{
			await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
		}
	}

	/// <summary>
	/// Two sources 8 cells wide, placed at x 0 and x 4, overlap over cells 4..8 and together span
	/// 12 cells. Check later asserts that 12 x 8 footprint on the composite.
	/// </summary>
	private static Decal Source(string id, long x, uint color) => new()
	{
		InstanceId = id,
		AssetId = "square",
		GridX = x,
		GridY = 0,
		WidthCells = 8,
		HeightCells = 8,
		TintArgb = color,
		ClipToPartShape = false,
	};

	public async void PrepareCapture(BuilderScene scene, string state)
	{
		Finished = Passed = false;
		try
		{
			Expect(OS.GetEnvironment("RF_DATA_ROOT").Length > 0, "Scratch RF_DATA_ROOT required.");
			var builder = scene.Controller;
			var sources = new[] { Source("red", 0, 0xFFEF6351), Source("blue", 4, 0xFF35B9DA) };
			var part = PartVariants.NewPart("truss", 2.8, 2.0, "badge-backing", -1, -1);
			Call(builder, "AdoptBlueprint", new GridBlueprint
			{
				Name = "Mission badge",
				Parts = new[] { part },
				Decals = sources,
			}, null, true, null);
			Call(builder, "SetActiveTab", (PaletteTab)BuilderPaletteTab.Decals);
			builder.SelectDecal("red");
			builder.ToggleSelectDecal("blue");
			// Recognised states are grouped, custom, manage and save; any other value, grouped
			// included, ends by opening the decal settings popup.
			if (state == "grouped")
			{
				Call(builder, "SetSelectedDecalGroup", "capture-group");
			}
			if (state is "custom" or "manage")
			{
				var result = await DecalCompositeBaker.Bake(this, sources);
				string directory = Path.Combine(AppPaths.Root, "decal-groups-capture");
				var library = new CustomDecalLibrary(directory);
				// The library lives under the data root and is not deleted afterwards, so it is
				// saved only when empty and repeat captures reuse the one stored design.
				if (library.Designs.Count == 0)
				{
					await library.SaveAsync("Mission badge", result.Composite, result.Sources);
				}
				// Setting both the library and an already-completed load task lets the controller
				// treat the custom library as loaded without running its own load.
				typeof(BuilderController)
					.GetField("_customDecalLibrary", Private)!
					.SetValue(builder, library);
				typeof(BuilderController)
					.GetField("_customDecalLoad", Private)!
					.SetValue(builder, Task.FromResult(library));
				typeof(BuilderController)
					.GetField("_selectedDecalCategory", Private)!
					.SetValue(builder, 6); // the CUSTOM chip, where saved designs are listed
				Call(builder, "RebuildPalette");
				if (state == "manage")
				{
					Call(builder, "OpenManageCustomDecals");
				}
			}
			else if (state == "save")
			{
				Call(builder, "OpenSaveCustomDecal");
			}
			else
			{
				Call(builder, "OpenDecalSettingsPopup");
			}
			await Frames();
			// The canvas is framed only after the popups have had frames to appear, and more
			// frames then let the framing take effect before Passed is set.
			var canvas = (GridCanvas)typeof(BuilderController)
				.GetField("_canvas", Private)!
				.GetValue(builder)!;
			canvas.RequestFrameBlueprintInView();
			await Frames();
			Passed = true;
		}
		catch (Exception error)
		{
			GD.PushError("DECAL_CAPTURE " + error);
		}
		finally
		{
			Finished = true;
		}
	}

	public async void Check(BuilderScene scene)
	{
		Finished = Passed = false;
		string scratch = Path.Combine(AppPaths.Root, "decal-groups-smoke");
		try
		{
			Expect(OS.GetEnvironment("RF_DATA_ROOT").Length > 0, "Scratch RF_DATA_ROOT required.");
			var builder = scene.Controller;
			var sources = new[] { Source("red", 0, 0xFFFF0000), Source("blue", 4, 0xFF0000FF) };
			var blueprint = new GridBlueprint { Name = "Grouped badge", Decals = sources };
			Call(builder, "AdoptBlueprint", blueprint, null, true, null);
			builder.SelectDecal("red");
			builder.ToggleSelectDecal("blue");
			Call(builder, "SetSelectedDecalGroup", "regression-group");
			// Each assertion relies on the state left by the previous steps, so reordering them
			// changes what is being tested.
			Expect(builder.Blueprint.Decals.All(d => d.GroupId == "regression-group"), "Group action lost a member.");
			builder.Undo();
			// One Undo must clear the group from both decals, so grouping has to be recorded as a
			// single step. Redo then restores it for the selection checks that follow.
			Expect(builder.Blueprint.Decals.All(d => d.GroupId is null), "Grouping must be one undo.");
			builder.Redo();
			builder.SelectDecal("blue");
			Expect(builder.SelectedDecalInstanceIds.Count == 2, "Picking one member did not select its group.");
			builder.ToggleSelectDecal("red");
			Expect(builder.SelectedDecalInstanceIds.Count == 0, "Toggling one member did not remove its group.");
			builder.SelectDecal("red");

			Call(builder, "CopySelection");
			Call(builder, "PasteSelection");
			// Pasted decals are appended after the two originals. They must share a group id with
			// each other, and it must differ from the original group.
			var pasted = builder.Blueprint.Decals.Skip(2).ToArray();
			Expect(pasted.Length == 2 && pasted[0].GroupId != "regression-group" && pasted[0].GroupId == pasted[1].GroupId,
				"Pasted group joined the original group.");
			builder.Undo();
			Expect(builder.Blueprint.Decals.Count == 2, "Paste did not undo in one step.");

			// An encode and decode round trip stands in for saving and reopening the blueprint;
			// the group must still select as a pair afterwards.
			var saved = BlueprintCodec.Decode(BlueprintCodec.Encode(builder.Blueprint), true);
			Call(builder, "AdoptBlueprint", saved, null, true, null);
			builder.SelectDecal("blue");
			Expect(builder.SelectedDecalInstanceIds.Count == 2, "Group did not survive reload.");
			Call(builder, "OpenDecalSettingsPopup");
			await Frames();
			// The buttons are found by node name anywhere under the scene, so renaming those nodes
			// would break these checks.
			var group = scene.FindChild("DecalGroupAction", true, false) as Button;
			Expect(group is not null && group.Text == "UNGROUP" && !group.Disabled, "Grouped selection lacks Ungroup.");
			var save = scene.FindChild("SaveCustomDecal", true, false) as Button;
			Expect(save is not null && !save.Disabled, "Selected decals lack Save as custom.");
			// A null group id ungroups the selection. Undo must bring the pair back, and the
			// second select proves it.
			Call(builder, "SetSelectedDecalGroup", (object?)null);
			builder.SelectDecal("red");
			Expect(builder.SelectedDecalInstanceIds.Count == 1, "Ungrouped decals cannot be selected separately.");
			builder.Undo();
			builder.SelectDecal("red");
			Expect(builder.SelectedDecalInstanceIds.Count == 2, "Ungroup undo did not restore the group.");

			var composite = await DecalCompositeBaker.Bake(this, saved.Decals);
			using var image = ImageUpload.Decode(Convert.FromBase64String(composite.Composite.CustomPngBase64!), false, 16L * 1024 * 1024);
			// With 12 cells across, width/6 samples cell 2, which only red covers, and 2/3 samples
			// cell 8, inside blue's span 4..12. Pure red and pure blue there show that tints and
			// stacking survived the bake.
			var red = image.GetPixel(image.GetWidth() / 6, image.GetHeight() / 2);
			var blue = image.GetPixel(image.GetWidth() * 2 / 3, image.GetHeight() / 2);
			Expect(red.R > 0.9f && red.B < 0.1f && blue.B > 0.9f && blue.R < 0.1f,
				"Composite did not preserve tint and front-to-back order.");
			Expect(composite.Composite.WidthCells == 12 && composite.Composite.HeightCells == 8,
				"Composite changed the selection's cell footprint.");

			// These decals add rotation, free angle, mirroring, corner warps, texture scale and a
			// text recipe; the bake is only required to yield artwork and keep both sources.
			var advanced = new[]
			{
				new Decal(sources[0])
				{
					Rotation = 1,
					FreeAngleDeg = 23,
					MirrorX = true,
					CornerOffsets = new double[] { -2, 1, 0, 0, 1, -1, 0, 0 },
					TextureScale = 0.5,
				},
				new Decal(sources[1])
				{
					AssetId = "custom_text",
					CustomPngBase64 = new TextDecalRecipe { Text = "GROUP", Font = "inter", Outline = false }.Encode(),
				},
			};
			var capture = await DecalCompositeBaker.Bake(this, advanced);
			Expect(!string.IsNullOrEmpty(capture.Composite.CustomPngBase64) && capture.Sources.Count == 2,
				"Composite lost warped/turned or recipe artwork.");

			var library = new CustomDecalLibrary(scratch);
			var design = await library.SaveAsync("Reusable badge", composite.Composite, composite.Sources);
			// A fresh library instance on the same directory must read the saved design back from
			// disk.
			library = new CustomDecalLibrary(scratch);
			Expect(library.LoadError is null && library.Designs.Count == 1, "Custom library did not reload.");
			typeof(BuilderController).GetField("_customDecalLibrary", Private)!.SetValue(builder, library);
			typeof(BuilderController).GetField("_customDecalLoad", Private)!.SetValue(builder, Task.FromResult(library));
			int before = builder.Blueprint.Decals.Count;
			// Placing the design must add exactly one decal carrying the design's artwork and a
			// sub-cell X of 0.25, and one Undo must remove it.
			Call(builder, "PlaceCustomDecal", design.Id, 20L, 0L, 0.25, 0.5);
			Expect(builder.Blueprint.Decals.Count == before + 1, "Custom reuse did not place one decal.");
			var placed = builder.Blueprint.Decals[^1];
			Expect(placed.CustomPngBase64 == design.Composite.CustomPngBase64 && placed.SubX == 0.25,
				"Custom placement lost artwork or precise position.");
			builder.Undo();
			Expect(builder.Blueprint.Decals.Count == before, "Custom placement did not undo in one step.");
			GD.Print("DECAL_GROUPS_SMOKE tint_order=pass warp_turn_mirror_recipe=pass group_copy_undo_reload=pass custom_library=pass");
			Passed = true;
		}
		catch (Exception error)
		{
			GD.PushError("DECAL_GROUPS_SMOKE " + error);
		}
		finally
		{
			// The scratch library is deleted whether the run passed or failed, so the next run
			// starts with an empty directory.
			if (Directory.Exists(scratch))
			{
				Directory.Delete(scratch, true);
			}
			Finished = true;
			GD.Print("DECAL_GROUPS_SMOKE_PASS ", Passed);
		}
	}
}
