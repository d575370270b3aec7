/*
 * Drives a real Builder scene headlessly to check that loading saved blueprints into an EVA
 * workspace produces locked import groups. Check builds the scene with an embedded context whose
 * callbacks count or expose side effects. It then loads a multi-frame, multi-layer fixture twice
 * and a single-part fixture once, and exercises selection, rigid transforms, rejected edits,
 * ordinary-part edits, deletion, Clear Rocket and undo/redo. Private builder and canvas state is
 * reached through Read, Property and Call. The Check* helpers compare before/after blueprints or
 * projected boxes and throw through Expect; Check catches the first failure, prints it, and
 * restores global state in finally before setting Finished.
 */
using System.Reflection;
using System.Runtime;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Godot;
using GarleZa.Core.Colony;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Decal;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Core.Sim;
using GarleZa.Engine;
using GarleZa.Persistence;
using GarleZa.UI;

namespace GarleZa.Dev;

/// <summary>Real Builder proof that a finished EVA inventory creates one rigid, locked workspace island.</summary>
public partial class EvaImportWorkspaceSmoke : Node
{
	/// <summary>
	/// Instance, non-public lookup shared by Read, Call and the canvas field lookups; public or
	/// static members are not found with it, so Property and Handoffs pass their own flags.
	/// </summary>
	const BindingFlags Private = BindingFlags.Instance | BindingFlags.NonPublic;
	/// <summary>
	/// Set in the finally block whether the run passed or threw, so a caller waits for Finished and
	/// then reads Passed, which is set only after the last check succeeds.
	/// </summary>
	public bool Finished { get; private set; }
	public bool Passed { get; private set; }

	/// <summary>
	/// If the field does not exist, GetField returns null and the call throws
	/// NullReferenceException, which Check reports as an ordinary failure rather than a skipped
	/// check.
	/// </summary>
	static T Read<T>(object owner, string name) =>
		(T)owner.GetType().GetField(name, Private)!.GetValue(owner)!;

	/// <summary>
	/// Searches public and non-public instance properties, so the caller does not need to know the
	/// property's accessibility.
	/// </summary>
	static T Property<T>(object owner, string name) =>
		(T)owner.GetType().GetProperty(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)!.GetValue(owner)!;

	/// <summary>
	/// Picks the single non-public instance method with this name and argument count; Single throws
	/// when no overload or several overloads have that arity. Invoke returns the boxed result, or
	/// null for a void method, and wraps exceptions thrown inside in TargetInvocationException.
	/// </summary>
	static object? Call(object owner, string name, params object?[] args) =>
		owner.GetType().GetMethods(Private).Single(method =>
			method.Name == name && method.GetParameters().Length == args.Length).Invoke(owner, args);

	/// <summary>
	/// The only pass/fail primitive: a false condition throws, so the whole run stops at the first
	/// failed expectation with that message.
	/// </summary>
	static void Expect(bool value, string message)
	{
		if (!value) throw new InvalidOperationException(message);
	}

	/// <summary>
	/// Awaits the tree's ProcessFrame signal the given number of times, giving the scene frames to
	/// run its processing and queued work before the next reads.
	/// </summary>
	async Task Settle(int frames = 6)
	{
		for (var index = 0; index < frames; index++) await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
	}

	/// <summary>
	/// Encodes a blueprint with the persistence codec; the smoke treats two drafts as identical
	/// exactly when their encoded strings match, and uses this for every undo/redo and "unchanged"
	/// assertion.
	/// </summary>
	static string Signature(Core.Rocket.Blueprint.GridBlueprint blueprint) =>
		GarleZa.Persistence.BlueprintCodec.Encode(blueprint);

	/// <summary>
	/// Wraps one decal in an otherwise empty blueprint so that only that decal's encoded fields
	/// take part in the comparison.
	/// </summary>
	static string ArtSignature(Core.Rocket.Decal.Decal decal) =>
		Signature(Core.Rocket.Blueprint.GridBlueprint.Empty.With(decals: new[] { decal }));

	/// <summary>
	/// Snapshots every public static field of BuilderHandoff and SaveHandoff that is neither const
	/// nor readonly. Check compares these after the run to show import edits left them alone, and
	/// writes them back in finally.
	/// </summary>
	static List<(FieldInfo Field, object? Value)> Handoffs() => [.. new[] { typeof(BuilderHandoff), typeof(SaveHandoff) }
		.SelectMany(type => type.GetFields(BindingFlags.Static | BindingFlags.Public))
		.Where(field => !field.IsLiteral && !field.IsInitOnly)
		.Select(field => (field, field.GetValue(null)))];

	/// <summary>A tiny solid 2x2 image used as custom artwork.</summary>
	static string FixturePng()
	{
		// A 2x2 RGBA image filled with one colour; its PNG bytes are base64-encoded and the same
		// string is shared by every fixture decal, so artwork comparisons cannot differ on pixel
		// data.
		using var image = Image.CreateEmpty(2, 2, false, Image.Format.Rgba8);
		image.Fill(new Color(0.8f, 0.2f, 0.1f));
		return Convert.ToBase64String(image.SavePngToBuffer());
	}

	/// <summary>Parent grid, frame, layer, settings and custom art with a non-zero body and turned warped child.</summary>
	static GridBlueprint ImportBlueprint(PartDef tank, PartDef engine, string png) => new()
	{
		Name = "EVA Locked Import Smoke",
		Parts =
		[
			new GridPart(PartVariants.Template(tank))
			{
				// Each part carries non-default settings (fill, tint, frame, layer, battery,
				// disabled wheel, engine and gimbal, corner offsets, free angle, mirroring), so
				// any edit that rewrites them shows up in PartTemplateComparer or in the encoded
				// signature.
				InstanceId = "tank", GridX = -16, TankFillFraction = 0.37, TintRgb = 0x89ABCD,
			},
			new GridPart
			{
				InstanceId = "probe", CatalogId = "probe_core", GridX = 8, GridY = 10,
				WidthMetres = 1.6, HeightMetres = 0.4, FrameId = "tilted", Layer = 2,
				BatteryFillFraction = 0.23, ReactionWheelEnabled = false, TintRgb = 0x345678,
				FreeAngleDeg = 23, Mirrored = true,
				CornerOffsetsMetres = [-0.3, 0.2, 0.1, 0.4, 0.2, -0.1, -0.1, -0.2],
			},
			new GridPart(PartVariants.Template(engine))
			{
				InstanceId = "engine", GridX = 12, GridY = 24,
				EngineEnabled = false, GimbalEnabled = false,
			},
		],
		Frames = [new BlueprintFrame { Id = "tilted", AngleDeg = 17, OffsetXMetres = 3, OffsetYMetres = -1 }],
		LayerNames = new Dictionary<int, string> { [0] = "Main", [2] = "Hidden probe" },
		Stages = [new StageSpec { PartIds = ["engine"], SasCalibration = 0.24 }],
		SasCalibration = 0.125,
		Decals =
		[
			new Core.Rocket.Decal.Decal
			{
				// Two anchored artworks, one per visible or hidden member; probe-art sits on the
				// tilted frame, so its pose goes through a frame transform. CheckRigid's default
				// of two artworks matches these.
				InstanceId = "tank-art", AssetId = "custom_draw", GridX = -16, GridY = 0,
				WidthCells = 2, HeightCells = 2, CustomPngBase64 = png, TintArgb = 0xFFBBDDFFu,
				TargetPartInstanceIds = ["tank"], AnchorPartInstanceId = "tank", SurfaceShading = true,
			},
			new Core.Rocket.Decal.Decal
			{
				InstanceId = "probe-art", AssetId = "custom_draw", GridX = 8, GridY = 10,
				WidthCells = 2, HeightCells = 2, FrameId = "tilted", CustomPngBase64 = png,
				TargetPartInstanceIds = ["probe"], AnchorPartInstanceId = "probe", ClipToPartShape = false,
			},
		],
	};

	/// <summary>
	/// Builds three craft-space sample points per listed part and per decal anchored to one of
	/// them: the centre, plus the centre offset by the turned unit X and by the turned unit Y.
	/// Comparing these points under a motion checks both position and orientation.
	/// </summary>
	static Dictionary<string, Vec2D[]> Poses(GridBlueprint blueprint, IReadOnlySet<string> ids)
	{
		// The frame turn is applied after the local turn, so a part on a frame at 17 degrees with
		// a local angle of 23 degrees gets its unit vectors turned by 40 degrees in total.
		Vec2D[] Samples(Vec2D centre, FramePose frame, double localAngle)
		{
			// FramePose.Of with zero offsets is a pure rotation, used only through Turn, so the
			// sample vectors carry direction and no offset.
			var local = FramePose.Of(localAngle, 0, 0);
			return [centre, centre + frame.Turn(local.Turn(new Vec2D(1, 0))), centre + frame.Turn(local.Turn(new Vec2D(0, 1)))];
		}

		var result = new Dictionary<string, Vec2D[]>();
		foreach (var part in blueprint.Parts.Where(part => ids.Contains(part.InstanceId)))
			result.Add(part.InstanceId, Samples(PartFrameOps.CraftCentre(blueprint, part, PartCatalog.Resolve(part)), blueprint.PoseOf(part), part.Rotation * 90 + part.FreeAngleDeg));
		// Decals with no anchor, or with an anchor outside ids, are skipped, so ordinary-art is
		// sampled only when the ordinary part itself is listed.
		foreach (var decal in blueprint.Decals.Where(decal => decal.AnchorPartInstanceId is { } anchor && ids.Contains(anchor)))
		{
			var frame = blueprint.PoseOfFrame(decal.FrameId);
			// Decal centres are in grid cells of 0.2 m; with GridX 8, SubX 0 and an effective
			// width of 2 cells, x = (8 + 0 + 1) * 0.2 = 1.8 m in frame space, which frame.Apply
			// then maps to craft space.
			var centre = frame.Apply(new((decal.GridX + decal.SubX + decal.GridEffW * 0.5) * 0.2, (decal.GridY + decal.SubY + decal.GridEffH * 0.5) * 0.2));
			result.Add(decal.InstanceId, Samples(centre, frame, decal.Rotation * 90 + decal.FreeAngleDeg));
		}
		return result;
	}

	/// <summary>
	/// Passes only if every sampled point moved by exactly the given motion, each part's settings
	/// match apart from its turn, and each anchored artwork matches apart from its placement.
	/// </summary>
	static void CheckRigid(GridBlueprint before, GridBlueprint after, IReadOnlySet<string> ids, FramePose motion, string operation, int artworkCount = 2)
	{
		var expected = Poses(before, ids);
		var actual = Poses(after, ids);
		// Expects the listed parts plus artworkCount anchored decals, for example 3 + 2 = 5 for
		// the first import or 1 + 1 = 2 for the ordinary owner, and expects the same keys on both
		// sides.
		Expect(expected.Count == ids.Count + artworkCount && expected.Keys.ToHashSet().SetEquals(actual.Keys), operation + " lost imported hardware or artwork");
		foreach (var (id, points) in expected)
			for (var index = 0; index < points.Length; index++)
				Expect((motion.Apply(points[index]) - actual[id][index]).Length < 0.000002, operation + " did not move " + id + " rigidly");

		foreach (var id in ids)
		{
			var old = before.ByInstanceId(id)!;
			var now = after.ByInstanceId(id)!;
			// Copies the old Rotation and FreeAngleDeg onto a copy of the new part, so a
			// legitimate turn is excused and any other difference counts as a settings change.
			Expect(PartTemplateComparer.Same(old, new GridPart(now) { Rotation = old.Rotation, FreeAngleDeg = old.FreeAngleDeg }),
				operation + " changed imported settings on " + id);
		}
		foreach (var oldDecal in before.Decals.Where(decal => expected.ContainsKey(decal.InstanceId)))
		{
			var now = after.Decals.Single(decal => decal.InstanceId == oldDecal.InstanceId);
			// Restores the old grid position, sub-cell offset, turn and frame on a copy of the new
			// decal, so the encoded comparison sees only non-placement settings such as image,
			// tint and targets.
			var local = new Core.Rocket.Decal.Decal(now) { GridX = oldDecal.GridX, GridY = oldDecal.GridY, SubX = oldDecal.SubX, SubY = oldDecal.SubY, Rotation = oldDecal.Rotation, FreeAngleDeg = oldDecal.FreeAngleDeg, FrameId = oldDecal.FrameId };
			Expect(ArtSignature(oldDecal) == ArtSignature(local), operation + " changed artwork settings");
		}
	}

	/// <summary>
	/// Verifies that resizing an ordinary part rescaled its anchored artwork proportionally and
	/// kept its image, tint and sole ownership.
	/// </summary>
	static void CheckScaledArt(GridBlueprint before, GridBlueprint after, string partId, string decalId)
	{
		// Expresses the decal rectangle as fractions of the part rectangle: left offset / width,
		// top offset / height, width ratio and height ratio. For example, a decal starting 0.4 m
		// inside a 3.2 m wide part gives 0.125, so after the part doubles in width the decal must
		// start 0.8 m inside.
		double[] Rectangle(GridBlueprint blueprint)
		{
			var part = blueprint.ByInstanceId(partId)!;
			var decal = blueprint.Decals.Single(decal => decal.InstanceId == decalId);
			// The fraction comparison is meaningful only when both part and decal are upright on
			// the craft grid, because only then do the two rectangles share one axis-aligned
			// space.
			Expect(part.FrameId == null && part.Rotation == 0 && part.FreeAngleDeg == 0 &&
				decal.FrameId == null && decal.Rotation == 0 && decal.FreeAngleDeg == 0,
				"Ordinary resize fixture no longer uses an upright source");
			var (left, top, width, height) = PartPlacement.RectMetres(PartCatalog.Resolve(part), part);
			const double Cell = 0.2;
			return [
				((decal.GridX + decal.SubX) * Cell - left) / width, ((decal.GridY + decal.SubY) * Cell - top) / height,
				decal.GridEffW * Cell / width, decal.GridEffH * Cell / height,
			];
		}
		// Each of the four fractions must agree within 1e-7 before and after the resize.
		Expect(Rectangle(before).Zip(Rectangle(after)).All(pair => Math.Abs(pair.First - pair.Second) < 0.0000001),
			"Ordinary part resize did not scale its anchored artwork with its own rectangle");
		var oldDecal = before.Decals.Single(decal => decal.InstanceId == decalId);
		var newDecal = after.Decals.Single(decal => decal.InstanceId == decalId);
		Expect(newDecal.CustomPngBase64 == oldDecal.CustomPngBase64 &&
			newDecal.TintArgb == oldDecal.TintArgb && newDecal.AnchorPartInstanceId == partId &&
			newDecal.TargetPartInstanceIds?.SequenceEqual([partId]) == true,
			"Ordinary resize lost its artwork or changed its surface ownership");
	}

	/// <summary>
	/// Set equality ignores order and also fails on extra selected ids, so it catches both partial
	/// and overgrown selections.
	/// </summary>
	static void Selected(BuilderController builder, IReadOnlySet<string> ids, string action)
	{
		Expect(ids.SetEquals(builder.SelectedInstanceIds), action + " did not select the whole import");
	}

	/// <summary>
	/// Checks the import outline drawn on the canvas: every member reports the same box, an
	/// ordinary part reports none, the box covers every member body and warped corner, it is no
	/// larger than the members' projected hull plus a margin, and a warmed query does not allocate.
	/// </summary>
	static void CheckOutline(
		BuilderController builder,
		IReadOnlySet<string> ids,
		string ordinaryId,
		string operation)
	{
		// The canvas is a private field of the builder, reached by reflection because its drawing
		// controller is not exposed on the builder.
		var canvas = Read<GridCanvas>(builder, "_canvas");
		var draw = canvas.Controller;
		var member = ids.First();
		var rect = default(Rect2);
		var other = default(Rect2);
		var scratch = default(Rect2);
		// The first member's box is the reference; each member, hidden ones included, must report
		// a box within 0.01 canvas units of it.
		Expect(draw.TryImportedSelectionBounds(member, out rect), operation + " has no import box");
		foreach (var id in ids)
			Expect(draw.TryImportedSelectionBounds(id, out other) &&
				other.Position.DistanceTo(rect.Position) < 0.01f &&
				other.Size.DistanceTo(rect.Size) < 0.01f,
				operation + " gave one import different member boxes");
		// An ordinary part must not report an import box at all.
		Expect(!draw.TryImportedSelectionBounds(ordinaryId, out scratch), "An ordinary part received an import box");

		// Project maps craft metres into canvas-local coordinates: undo the active frame pose,
		// divide by the 0.2 m cell size, convert cells to viewport, then apply the inverse of the
		// canvas global transform.
		var inverse = builder.Blueprint.PoseOfFrame(builder.ActiveFrameId).Inverse();
		var toCanvas = canvas.GetGlobalTransformWithCanvas().AffineInverse();
		Vector2 Project(Vec2D craft)
		{
			var devCell = inverse.Apply(craft) / 0.2;
			return toCanvas * canvas.DevCellToViewport(new((float)devCell.X, (float)devCell.Y));
		}

		// Start at opposite infinities so the first projected corner sets both extremes of the
		// hull.
		var min = new Vector2(float.PositiveInfinity, float.PositiveInfinity);
		var max = new Vector2(float.NegativeInfinity, float.NegativeInfinity);
		foreach (var id in ids)
		{
			var part = builder.Blueprint.ByInstanceId(id)!;
			var def = PartCatalog.Resolve(part);
			var pose = builder.Blueprint.PoseOf(part);
			var (centreX, centreY) = PartPlacement.CentreMetres(def, part);
			var body = pose.Apply(new(centreX, centreY));
			// Body centres are tested against the box grown by 0.1 to absorb float rounding in the
			// projection.
			Expect(rect.Grow(0.1f).HasPoint(Project(body)), operation + " left a member outside its box");
			var local = FramePose.Of(part.Rotation * 90 + part.FreeAngleDeg, 0, 0);
			for (var corner = 0; corner < 4; corner++)
			{
				// Corners come from PartWarp, so the probe's corner offsets shape the hull.
				// Mirroring negates the local X before the part's own turn is applied.
				var localCorner = PartWarp.LocalCorner(def, part, corner);
				if (part.Mirrored) localCorner = new(-localCorner.X, localCorner.Y);
				var point = Project(pose.Apply(new Vec2D(centreX, centreY) + local.Turn(localCorner)));
				min = new(Mathf.Min(min.X, point.X), Mathf.Min(min.Y, point.Y));
				max = new(Mathf.Max(max.X, point.X), Mathf.Max(max.Y, point.Y));
				// Only warped parts must keep every corner inside the box; for plain parts the
				// corners feed only the hull.
				if (part.Warped) Expect(rect.Grow(0.1f).HasPoint(point), operation + " clipped a warped, mirrored corner");
			}
		}
		var hull = new Rect2(min, max - min);
		// Grows the hull by the themed size of 3 plus one unit, so a box that is larger than the
		// members plus this padding fails Encloses.
		hull = hull.Grow(AppTheme.S(3) + 1f);
		Expect(hull.Encloses(rect), operation + " box includes unrelated space");
		// Sixty-four warm-up queries let any first-call work or caching finish before allocations
		// are measured.
		for (var warm = 0; warm < 64; warm++) draw.TryImportedSelectionBounds(member, out scratch);
		// Measure only the projection work.
		var before = GC.GetAllocatedBytesForCurrentThread();
		for (var frame = 0; frame < 100; frame++) draw.TryImportedSelectionBounds(member, out scratch);
		// One hundred measured queries may allocate at most 256 bytes in total, about 2.5 bytes
		// per call, so any per-call allocation fails the check.
		Expect(GC.GetAllocatedBytesForCurrentThread() - before <= 256,
			operation + " allocates while projecting a warmed import box");
		GD.Print("EVA_IMPORT_OUTLINE_PASS ", operation, " box=", rect);
	}

	/// <summary>
	/// Fakes an uncommitted section gesture by writing the controller's private gesture fields,
	/// checks that the import box follows the preview transform, then restores the three fields in
	/// finally so later checks see the real state.
	/// </summary>
	static void CheckOutlinePreview(BuilderController builder, IReadOnlySet<string> ids)
	{
		var draw = Read<GridCanvas>(builder, "_canvas").Controller;
		var member = ids.First();
		var original = default(Rect2);
		Expect(draw.TryImportedSelectionBounds(member, out original), "Preview has no original import box");
		var gesture = draw.GetType().GetField("_sectionGesture", Private)!;
		var moved = draw.GetType().GetField("_sectionMoved", Private)!;
		var xf = draw.GetType().GetField("_sectionPreviewXf", Private)!;
		var oldGesture = gesture.GetValue(draw);
		var oldMoved = moved.GetValue(draw);
		var oldXf = xf.GetValue(draw);
		try
		{
			// The gesture enum is parsed by name from the field's own type, so the helper does not
			// need that type to be accessible here.
			gesture.SetValue(draw, Enum.Parse(gesture.FieldType, "Move"));
			moved.SetValue(draw, true);
			var offset = new Vector2(37, -21);
			// A pure translation of (37, -21) must shift the box position by the same amount and
			// leave its size unchanged.
			xf.SetValue(draw, new Transform2D(0, offset));
			var shifted = default(Rect2);
			Expect(draw.TryImportedSelectionBounds(member, out shifted) &&
				shifted.Position.DistanceTo(original.Position + offset) < 0.02f &&
				shifted.Size.DistanceTo(original.Size) < 0.02f,
				"Import box does not follow an uncommitted rigid drag");

			// A quarter turn about the origin maps (x, y) to (-y, x), so the corner (Position.X,
			// End.Y) becomes the new top-left. For example, a box at (10, 20) sized 30x40 has
			// corner (10, 60), which turns to (-60, 10), and the size becomes 40x30.
			var turn = new Transform2D(Mathf.Pi / 2, Vector2.Zero);
			xf.SetValue(draw, turn);
			var corner = turn * new Vector2(original.Position.X, original.End.Y);
			var turned = default(Rect2);
			Expect(draw.TryImportedSelectionBounds(member, out turned) &&
				turned.Position.DistanceTo(corner) < 0.05f &&
				turned.Size.DistanceTo(new Vector2(original.Size.Y, original.Size.X)) < 0.05f,
				"Import box does not follow an uncommitted rigid turn");
		}
		finally
		{
			gesture.SetValue(draw, oldGesture);
			moved.SetValue(draw, oldMoved);
			xf.SetValue(draw, oldXf);
		}
	}

	/// <summary>
	/// Starts the real part-drag preview for the import ids and checks that the box shifts by the
	/// projected carried offset for both grid and fine deltas. Clear in finally ends the preview
	/// even when a check throws.
	/// </summary>
	static void CheckPartDragOutline(BuilderController builder, IReadOnlySet<string> ids)
	{
		var canvas = Read<GridCanvas>(builder, "_canvas");
		var draw = canvas.Controller;
		var member = ids.First();
		var part = builder.Blueprint.ByInstanceId(member)!;
		var inverse = builder.Blueprint.PoseOfFrame(builder.ActiveFrameId).Inverse();
		var toCanvas = canvas.GetGlobalTransformWithCanvas().AffineInverse();
		Vector2 Point(Vec2D craft)
		{
			var devCell = inverse.Apply(craft) / 0.2;
			return toCanvas * canvas.DevCellToViewport(new((float)devCell.X, (float)devCell.Y));
		}

		var original = default(Rect2);
		Expect(draw.TryImportedSelectionBounds(member, out original), "Single-grid import has no box");
		var preview = Read<BuilderPartDragPreview>(draw, "_partDragPreview");
		preview.Begin(ids, []);
		try
		{
			var frame = builder.Blueprint.PoseOf(part);
			void Shifted(Vec2D local, string mode)
			{
				// Subtracting the projection of the origin leaves only the linear part of the
				// mapping, so delta is the on-canvas shift produced by a local offset turned into
				// the part's frame.
				var delta = Point(frame.Turn(local)) - Point(Vec2D.Zero);
				var rect = default(Rect2);
				Expect(draw.TryImportedSelectionBounds(member, out rect) &&
					rect.Position.DistanceTo(original.Position + delta) < 0.05f &&
					rect.Size.DistanceTo(original.Size) < 0.05f,
					mode + " import box did not follow its carried preview");
			}
			preview.SetGridDelta(3, -2);
			// A grid delta of (3, -2) cells is (0.6, -0.4) m in the part's frame.
			Shifted(new Vec2D(3, -2) * 0.2, "Grid");
			preview.SetFineDelta(0.13, -0.07);
			// The fine delta is passed in metres and used as the local offset directly.
			Shifted(new Vec2D(0.13, -0.07), "Fine");
		}
		finally { preview.Clear(); }
	}

	/// <summary>
	/// Runs the whole scenario; every failure ends in the catch that prints the fail marker, and
	/// finally always restores the tree, styles, theme and handoffs.
	/// </summary>
	public async void Check()
	{
		Finished = false;
		Passed = false;
		BuilderScene? scene = null;
		// Global state is captured before anything changes, so finally can put back the handoff
		// statics, the previous scene's visibility, pause and the theme's private menu-context
		// flag.
		var handoffs = Handoffs();
		var previous = GetTree().CurrentScene as Control;
		var previousVisible = previous?.Visible ?? false;
		var wasPaused = GetTree().Paused;
		var modeField = typeof(AppTheme).GetField("_menuContext", BindingFlags.Static | BindingFlags.NonPublic)!;
		var wasMenuContext = (bool)modeField.GetValue(null)!;
		try
		{
			// Refuses to run outside headless mode or without RF_DATA_ROOT set, because the
			// scenario saves blueprints through BlueprintStore.
			Expect(DisplayServer.GetName() == "headless" && !string.IsNullOrWhiteSpace(OS.GetEnvironment("RF_DATA_ROOT")),
				"EVA import smoke requires headless mode and isolated RF_DATA_ROOT");
			previous?.Hide();
			UiStyleScope.EnterFlight(this);
			AppTheme.SetMenuContext(false);
			GetTree().Paused = false;
			var session = Bootstrap.Session;
			// First throws if the catalog has no 1.6 x 1.6 fuel tank or no small engine, which
			// surfaces as a smoke failure.
			var tank = PartCatalog.Palette.First(def => def.Id == "fuel_tank" && def.Width == 1.6 && def.Height == 1.6);
			var engine = PartCatalog.Palette.First(def => def.Engine != null && def.Width <= 1.6 && def.Height <= 2.4);
			// The ordinary part is placed far from the import, at grid X -50, so lasso boxes
			// around import members never reach it.
			var ordinary = new GridPart(PartVariants.Template(tank))
			{
				InstanceId = "ordinary", GridX = -50, GridY = 5, Layer = 1,
			};
			var png = FixturePng();
			// ordinaryArt has no anchor and no targets; the pre-import check requires it to start
			// as automatic artwork.
			var ordinaryArt = new Core.Rocket.Decal.Decal
			{
				InstanceId = "ordinary-art", AssetId = "custom_draw", GridX = -52, GridY = -2,
				WidthCells = 64, HeightCells = 20, CustomPngBase64 = png, TintArgb = 0xFFCCAA88u, SurfaceShading = true,
			};
			// Inventory, materials and the position/cancel counters are checked at the end;
			// unconfirmed builder edits must leave all of them untouched.
			var bag = new[] { InventoryItem.Of("untouched-inventory", ordinary, 7) };
			var materials = new MaterialBill(1234, 567, 89, 12);
			var originalMaterials = materials;
			var workspace = new EvaWorldWorkspace();
			var positioned = 0;
			var cancelled = 0;
			scene = GD.Load<PackedScene>("res://scenes/builder.tscn").Instantiate<BuilderScene>();
			// Always lets the scene keep processing whether or not the tree is paused.
			scene.ProcessMode = ProcessModeEnum.Always;
			scene.EmbeddedContext = new BuilderEmbeddedContext
			{
				InitialBlueprint = new GridBlueprint
				{
					Name = "EVA import fixture",
					Parts = [ordinary],
					Decals = [ordinaryArt],
				},
				Progression = new ProgressionSnapshot(),
				PositionDraft = _ => positioned++,
				CancelDraft = () => cancelled++,
				MaterialsAtHand = () => materials,
				BagItems = () => bag,
				BuiltPartIds = () => workspace.BuiltPartIds,
				ImportGroups = workspace.ImportGroups,
				MergeImportedDraft = (current, incoming) => workspace.AppendFree(current, incoming, FramePose.Identity).Blueprint,
				DescribeMaterials = _ => (null, Array.Empty<EmbeddedMaterial>()),
			};
			GetTree().Root.AddChild(scene);
			await Settle();
			var builder = scene.Controller;
			Expect(builder.Blueprint.Decals.Single().TargetPartInstanceIds == null,
				"Ordinary artwork was not automatic before import");

			var import = ImportBlueprint(tank, engine, png);
			// The fixture is saved first so LoadBlueprint can find it by name; loading adds it to
			// the current draft instead of replacing the ordinary part.
			new BlueprintStore().Save(import);
			Call(builder, "LoadBlueprint", import.Name);
			await Settle();
			// Every id that is not the ordinary part belongs to the first import.
			var first = builder.Blueprint.Parts.Where(part => part.InstanceId != ordinary.InstanceId)
				.Select(part => part.InstanceId).ToHashSet();
			Expect(first.Count == 3 && workspace.ImportGroups.Groups.Count == 1,
				"Saved rocket did not register one complete import");
			var imported = builder.Blueprint.Parts.Where(part => first.Contains(part.InstanceId)).ToArray();
			// The import must still span frames, contain a layer-2 part and bring both of its
			// decals, giving three decals with ordinary-art.
			var dim = PartFrames.SpansFrames(builder.Blueprint.With(parts: imported)) &&
				imported.Any(part => part.Layer == 2) && builder.Blueprint.Decals.Count == 3;
			Expect(dim, $"Import lost its multiple grids, layers or art: frames={builder.Blueprint.Frames.Count} grids={string.Join(",", imported.Select(part => part.FrameId ?? "craft").Distinct())} layers={string.Join(",", imported.Select(part => part.Layer).Distinct())} decals={builder.Blueprint.Decals.Count}");
			var originalArt = builder.Blueprint.Decals.Single(decal => decal.InstanceId == "ordinary-art");
			// Importing must pin the formerly automatic ordinary-art to the ordinary part alone
			// and keep it out of the import group's decal list.
			Expect(originalArt.AnchorPartInstanceId == ordinary.InstanceId &&
				originalArt.TargetPartInstanceIds?.SequenceEqual([ordinary.InstanceId]) == true &&
				!workspace.ImportGroups.Groups.Single().DecalIds.Contains("ordinary-art"),
				"Import did not pin existing automatic artwork exclusively to its ordinary source");
			var originalArtSignature = ArtSignature(originalArt);
			Selected(builder, first, "Initial import");
			CheckOutline(builder, first, ordinary.InstanceId, "Initial import");
			CheckOutlinePreview(builder, first);
			// visible is a layer-0 member and hidden is the single layer-2 member, the probe; the
			// selection checks use one or the other to show that any entry point expands to the
			// whole group.
			var visible = first.First(id => builder.Blueprint.ByInstanceId(id)!.Layer == 0);
			var hidden = first.Single(id => builder.Blueprint.ByInstanceId(id)!.Layer == 2);
			builder.Select(null);
			builder.SetLayerHidden(2, true);
			Expect(builder.IsPartHidden(builder.Blueprint.ByInstanceId(hidden)!), "Hidden-member fixture was not hidden");
			builder.Select(visible);
			Selected(builder, first, "Single selection with hidden member");
			builder.ToggleSelect(hidden);
			// Toggling off one hidden member must clear the whole group rather than leave a
			// partial import selected.
			Expect(builder.SelectedInstanceIds.Count == 0, "Toggle left a partial import selected");
			builder.ToggleSelect(visible);
			Selected(builder, first, "Toggle add");
			builder.SelectMany([visible]);
			Selected(builder, first, "SelectMany");
			builder.RestoreSelection(new BuilderController.SelectionSnapshot(visible, null, [visible], []));
			Selected(builder, first, "Restored partial selection");

			builder.Select(null);
			builder.ActivateFrame(null);
			builder.SetLayerHidden(2, true);
			// Lasso bounds cover only the visible member's craft bounds, converted from metres to
			// cells by dividing by 0.2 and padded by 0.01 cell. Catching one member must still
			// select, add or subtract the whole group.
			var hiddenBounds = PartFrameOps.CraftBounds(builder.Blueprint, new HashSet<string> { visible })!.Value;
			var cell = 0.2;
			builder.LassoPartsWithinCells(
				hiddenBounds.Min.X / cell - 0.01, hiddenBounds.Min.Y / cell - 0.01,
				hiddenBounds.Max.X / cell + 0.01, hiddenBounds.Max.Y / cell + 0.01);
			Selected(builder, first, "Box selection");
			builder.LassoPartsWithinCells(
				hiddenBounds.Min.X / cell - 0.01, hiddenBounds.Min.Y / cell - 0.01,
				hiddenBounds.Max.X / cell + 0.01, hiddenBounds.Max.Y / cell + 0.01,
				BuilderLassoMode.Subtract);
			Expect(builder.SelectedInstanceIds.Count == 0, "Box subtraction left a partial import selected");
			builder.Select(ordinary.InstanceId);
			builder.ActivateFrame(null);
			builder.LassoPartsWithinCells(
				hiddenBounds.Min.X / cell - 0.01, hiddenBounds.Min.Y / cell - 0.01,
				hiddenBounds.Max.X / cell + 0.01, hiddenBounds.Max.Y / cell + 0.01,
				BuilderLassoMode.Add);
			Selected(builder, first.Append(ordinary.InstanceId).ToHashSet(), "Additive box selection");
			builder.LassoPartsWithinCells(
				hiddenBounds.Min.X / cell - 0.01, hiddenBounds.Min.Y / cell - 0.01,
				hiddenBounds.Max.X / cell + 0.01, hiddenBounds.Max.Y / cell + 0.01,
				BuilderLassoMode.Subtract);
			Selected(builder, new HashSet<string> { ordinary.InstanceId }, "Subtractive box selection");

			builder.Select(visible);
			// Mirror mode is turned on to show that moving a locked import does not create mirror
			// copies; the part count must stay at 4.
			Call(builder, "SetMirrorMode", true);
			var before = builder.Blueprint;
			var selected = before.ByInstanceId(builder.SelectedInstanceId)!;
			var importFrame = before.PoseOfFrame(builder.ActiveFrameId);
			// The expected move is 5 cells right and 3 cells up in the active frame, (1.0, -0.6)
			// m, turned into craft space by the frame pose.
			var moveDelta = importFrame.Turn(new Vec2D(5 * cell, -3 * cell));
			builder.PushUndoForMove();
			Expect(builder.TryMoveSelected(selected.GridX + 5, selected.GridY - 3), "Locked import could not translate");
			// Flushes the deferred refresh so builder.Blueprint reflects the move before it is
			// compared.
			builder.FlushDeferredRefresh();
			CheckRigid(before, builder.Blueprint, first, FramePose.Of(0, moveDelta.X, moveDelta.Y), "Translation", 2);
			CheckOutline(builder, first, ordinary.InstanceId, "Translated import");
			Expect(builder.Blueprint.Parts.Count == 4, "Moving a locked import created mirror copies");

			before = builder.Blueprint;
			var horizontalBounds = PartFrameOps.CraftBounds(before, new HashSet<string>(first))!.Value;
			Expect(builder.RotateSelected(), "Locked import could not quarter-turn");
			// The quarter turn is expected about the centre of the group's craft bounds, measured
			// before the turn.
			CheckRigid(before, builder.Blueprint, first, FramePose.TurnAbout((horizontalBounds.Min + horizontalBounds.Max) * 0.5, 90),
				"Quarter turn", 2);
			CheckOutline(builder, first, ordinary.InstanceId, "Quarter-turned import");

			foreach (var vertical in new[] { false, true })
			{
				before = builder.Blueprint;
				var flipBounds = PartFrameOps.CraftBounds(before, new HashSet<string>(first))!.Value;
				// The flip axis is the sum of the bounds in cells, twice the centre; for example,
				// min 1.0 m and max 3.0 m give round(4.0 / 0.2) = 20.
				var flipAxis = (long)Math.Round((vertical
					? flipBounds.Min.Y + flipBounds.Max.Y : flipBounds.Min.X + flipBounds.Max.X) / cell);
				// The expected result is computed independently by PartFrameOps.Flip, so
				// CheckRigid compares against it with the identity motion.
				var expectedFlip = PartFrameOps.Flip(before, new HashSet<string>(first), vertical, flipAxis);
				var expectedDraft = Signature(scene.CaptureEmbeddedDraft());
				Expect(vertical ? builder.FlipSelectedVertical() : builder.FlipSelected(), "Locked import could not flip whole");
				CheckRigid(expectedFlip, builder.Blueprint, first, FramePose.Identity, "Whole import flip", 2);
				CheckOutline(builder, first, ordinary.InstanceId, "Flipped import");
				Expect(first.All(id => before.ByInstanceId(id)!.Mirrored != builder.Blueprint.ByInstanceId(id)!.Mirrored), "Flip did not reflect every member");
				// Reference equality shows the ordinary part object was carried over untouched
				// rather than rebuilt.
				Expect(ReferenceEquals(before.ByInstanceId(ordinary.InstanceId), builder.Blueprint.ByInstanceId(ordinary.InstanceId)),
					"Imported flip changed ordinary hardware or generated mirror copies");
				var expectedFlipSig = Signature(scene.CaptureEmbeddedDraft());
				// Undo, redo and undo again must move between exactly the pre-flip and post-flip
				// encodings, ending unflipped so the next pass starts from the same draft.
				builder.Undo();
				Expect(Signature(scene.CaptureEmbeddedDraft()) == expectedDraft, "Whole import flip did not undo atomically");
				builder.Redo();
				Expect(Signature(scene.CaptureEmbeddedDraft()) == expectedFlipSig, "Whole import flip did not redo atomically");
				builder.Undo();
				builder.Select(visible);
			}
			Call(builder, "SetMirrorMode", false);

			Call(builder, "SetTransformMode", true);
			before = builder.Blueprint;
			// The free turn uses an arbitrary pivot (1, -2) and 23 degrees, so the expected motion
			// includes both rotation and translation.
			var turnPivot = new Vec2D(1, -2);
			Expect(builder.TurnSelection(turnPivot, 23), "Locked import could not turn freely");
			CheckRigid(before, builder.Blueprint, first, FramePose.TurnAbout(turnPivot, 23),
				"Free turn", 2);
			CheckOutline(builder, first, ordinary.InstanceId, "Freely turned import");

			Expect(ArtSignature(builder.Blueprint.Decals.Single(decal => decal.InstanceId == "ordinary-art")) == originalArtSignature,
				"Moving imported hardware moved an ordinary part's artwork");

			// Waits for the handle state to update before checking that no resize or scale handles
			// are offered.
			await Settle();
			Expect(!builder.PartSizeHandlesActive && !builder.GroupScaleHandlesActive, "Locked import offers resize handles");
			var locked = Signature(scene.CaptureEmbeddedDraft());
			// Each geometry-edit API must return false, and the encoded draft must stay identical
			// to the locked snapshot afterwards.
			Expect(!builder.TryResizeSelected(1) && !builder.ResizeSelectedPartFreeFine(3, 2, 0, 0) &&
				!builder.SetSelectedPartCornerOffsets(new double[8]) && !builder.ResetSelectedTransform() &&
				!builder.BeginGroupScale(), "A locked geometry-edit API reported success");
			void Unchanged(string action)
			{
				Expect(Signature(scene.CaptureEmbeddedDraft()) == locked, action + " changed the locked draft");
			}
			Unchanged("Size/warp/reset");

			Call(builder, "OpenPartSettingsPopup");
			Expect(Read<BuilderInspectorDock>(builder, "_partSettingsPopup") == null, "Locked part settings opened");
			var angle = Read<LineEdit>(builder, "_transformAngleEdit");
			// The angle field must be read-only; text is still forced into it and applied to show
			// that it cannot change the draft either way.
			Expect(angle != null && !angle.Editable, "Typed absolute angle can deform the imported frames");
			angle!.Text = "71";
			Call(builder, "ApplyTransformFields");
			Unchanged("Typed angle");

			Expect(Call(builder, "CopySelection") is false && !builder.DuplicateSelected(), "Locked import could be copied or duplicated");
			Read<List<GridPart>>(builder, "_partClipboard").Add(ordinary);  // a cut/copy clipboard cannot bypass the seal
			Expect(Call(builder, "PasteSelection") is false &&
				Call(builder, "PasteSelectionAtPointer") is false, "Clipboard paste bypassed import lock");
			// Ctrl+X is sent as raw input so the keyboard cut path is covered as well as the
			// direct calls.
			builder.Input(new InputEventKey
			{
				Keycode = Key.X,
				PhysicalKeycode = Key.X,
				CtrlPressed = true,
				Pressed = true,
			});
			Unchanged("Cut/copy/paste");

			Call(builder, "ToggleStagingPanel");
			Call(builder, "SetSasCalibration", 0.77d);
			Call(builder, "ApplyStageEdit", new List<StageSpec>());
			Expect(!builder.StagingEditorOpen, "Staging opened while an import was locked");
			Unchanged("Staging/SAS");

			// Category 3 is selected and draw mode must stay inactive while an import is locked.
			Call(builder, "SelectDecalCategory", 3);
			Expect(!Property<bool>(builder, "IsDecalDrawModeActive"),
				"Paint gestures remain active with locked imports");
			builder.SelectDecal(builder.Blueprint.Decals.First(decal =>
				decal.AnchorPartInstanceId is { } anchor && first.Contains(anchor)).InstanceId);
			// Selecting imported artwork directly must be refused, leaving no decal selected.
			Expect(builder.SelectedDecalInstanceId == null, "Imported art can be selected and edited separately");
			var drawControls = (Control)Call(builder, "BuildDrawToolsPane")!;
			Expect(drawControls is Label draw && draw.Text.Contains("Confirm", StringComparison.Ordinal),
				"DRAW does not explain its import lock");
			// The pane is built only for inspection, so it is freed here instead of leaking an
			// orphan node.
			drawControls.Free();
			Unchanged("Painting");
			Call(builder, "SelectDecalCategory", 0);
			Call(builder, "SetTransformMode", false);

			// With those edits rejected, an edit of the ordinary owner remains an
			// ordinary, independently undoable workspace edit outside the seal.
			builder.Select(ordinary.InstanceId);
			// Import poses are captured before the ordinary edits so the final comparison can show
			// that none of them moved imported hardware or art.
			var ownerPoses = Poses(builder.Blueprint, first);
			var ownerIds = new HashSet<string> { ordinary.InstanceId };
			var ownerBegin = Signature(scene.CaptureEmbeddedDraft());
			var ownerBefore = builder.Blueprint;
			var ownerPart = ownerBefore.ByInstanceId(ordinary.InstanceId)!;
			builder.PushUndoForMove();
			Expect(builder.TryMoveSelected(ownerPart.GridX + 4, ownerPart.GridY + 3),
				"Import lock prevented an ordinary painted part from moving");
			builder.FlushDeferredRefresh();
			// The ordinary part and its one artwork must move by 4 and 3 cells, (0.8, 0.6) m,
			// while the import stays fixed.
			CheckRigid(ownerBefore, builder.Blueprint, ownerIds, FramePose.Of(0, 4 * cell,
				3 * cell), "Ordinary painted part movement", 1);
			CheckRigid(ownerBefore, builder.Blueprint, first, FramePose.Identity,
				"Import after ordinary painted part movement", 2);
			builder.Undo();
			Expect(Signature(scene.CaptureEmbeddedDraft()) == ownerBegin,
				"Painted ordinary movement did not undo exactly");

			builder.Select(ordinary.InstanceId);
			ownerBefore = builder.Blueprint;
			var ownerResizeBegin = Signature(scene.CaptureEmbeddedDraft());
			// Either resize direction is accepted, whichever the catalog allows for this tank.
			Expect(builder.TryResizeSelected(1) || builder.TryResizeSelected(-1),
				"Import lock disabled ordinary palette-part resize");
			CheckScaledArt(ownerBefore, builder.Blueprint, ordinary.InstanceId, "ordinary-art");
			CheckRigid(ownerBefore, builder.Blueprint, first, FramePose.Identity,
				"Import after ordinary painted part resize", 2);
			builder.Undo();
			builder.Select(ordinary.InstanceId);
			Expect(Signature(scene.CaptureEmbeddedDraft()) == ownerResizeBegin,
				"Painted ordinary resize did not undo exactly");

			Expect(Call(builder, "SetSelectedTankFillFraction", 0.19) is true,
				"Import lock disabled ordinary part settings");
			Expect(builder.Blueprint.ByInstanceId(ordinary.InstanceId)!.TankFillFraction == 0.19,
				"Ordinary settings did not commit");
			builder.Undo();

			builder.Select(ordinary.InstanceId);
			ownerBefore = builder.Blueprint;
			var deleteBegin = Signature(scene.CaptureEmbeddedDraft());
			// Deleting the ordinary source must take its pinned artwork with it and leave the
			// import in place.
			Call(builder, "DeleteSelected");
			Expect(builder.Blueprint.ByInstanceId(ordinary.InstanceId) == null &&
				builder.Blueprint.Decals.All(decal => decal.InstanceId != "ordinary-art"),
				"Deleting the ordinary source did not remove exactly its owned artwork");
			CheckRigid(ownerBefore, builder.Blueprint, first, FramePose.Identity,
				"Import after ordinary source deletion", 2);
			builder.Undo();
			Expect(Signature(scene.CaptureEmbeddedDraft()) == deleteBegin,
				"Ordinary source deletion did not undo with its artwork");
			foreach (var (id, points) in ownerPoses)
				Expect(points.Zip(Poses(builder.Blueprint, first)[id]).All(pair => (pair.First - pair.Second).Length < 0.000002),
					"An ordinary edit moved imported hardware or art");
			builder.Select(ordinary.InstanceId);
			var independentBegin = Signature(scene.CaptureEmbeddedDraft());
			var independentIds = new HashSet<string> { visible };
			Func<GridPart, GridPart> made = part => new GridPart(part) { TintRgb = 0x010203 };
			// With the ordinary part selected, a direct UpdateParts call that targets a locked
			// member must report false and leave the draft unchanged.
			var mutateResult = Call(builder, "UpdateParts", independentIds, made, false, null);
			Expect(mutateResult is false, "An indirect mutation of a locked target reported success");
			Expect(Signature(scene.CaptureEmbeddedDraft()) == independentBegin,
				"An indirect settings write bypassed the lock");

			// Another locked group remains independent of the first.
			var known = builder.Blueprint.Parts.Select(part => part.InstanceId).ToHashSet();
			var firstBefore = builder.Blueprint;
			Call(builder, "LoadBlueprint", import.Name);
			await Settle();
			var second = builder.Blueprint.Parts.Where(part => !known.Contains(part.InstanceId))
				.Select(part => part.InstanceId).ToHashSet();
			// A second load must create a separate group of three new ids that share none with the
			// first.
			Expect(second.Count == 3 && workspace.ImportGroups.Groups.Count == 2 && !first.Overlaps(second),
				"Repeated imports share a lock or identities");
			Selected(builder, second, "Second import");
			CheckOutline(builder, second, ordinary.InstanceId, "Second import");
			CheckRigid(firstBefore, builder.Blueprint, first, FramePose.Identity, "Second import", 2);
			before = builder.Blueprint;
			selected = before.ByInstanceId(builder.SelectedInstanceId)!;
			importFrame = before.PoseOfFrame(builder.ActiveFrameId);
			// The second group moves 2 cells right and 1 down in its own active frame, while the
			// first group must stay put.
			moveDelta = importFrame.Turn(new Vec2D(2 * cell,
				cell));
			builder.PushUndoForMove();
			Expect(builder.TryMoveSelected(selected.GridX + 2, selected.GridY + 1),
				"Second import could not move independently");
			builder.FlushDeferredRefresh();
			CheckRigid(before, builder.Blueprint, second, FramePose.Of(0, moveDelta.X, moveDelta.Y), "Second import movement", 2);
			CheckRigid(before, builder.Blueprint, first, FramePose.Identity, "First import after independent second move", 2);

			// Select only one member, then delete: this must remove the whole island.
			builder.Select(visible);
			Selected(builder, first, "First import after second load");
			var deleteBeforeSig = Signature(scene.CaptureEmbeddedDraft());
			Call(builder, "DeleteSelected");
			// Deleting from a single-member selection removes the whole first group but neither
			// the second group nor the ordinary part.
			Expect(first.All(id => builder.Blueprint.ByInstanceId(id) == null) &&
				second.All(id => builder.Blueprint.ByInstanceId(id) != null) &&
				builder.Blueprint.ByInstanceId(ordinary.InstanceId) != null,
				"Single-member delete did not remove exactly one whole import");
			builder.Undo();
			Expect(Signature(scene.CaptureEmbeddedDraft()) == deleteBeforeSig, "Whole import deletion did not undo with settings/art/staging");
			builder.Select(visible);
			Selected(builder, first, "Lock restored by undo");
			builder.Redo();
			Expect(first.All(id => builder.Blueprint.ByInstanceId(id) == null), "Whole import deletion did not redo");
			builder.Undo();
			builder.Select(visible);
			Selected(builder, first, "Lock restored after redo/undo");
			// After redo and undo the restored group must still refuse resizing, so undo brings
			// back the lock along with the parts.
			Expect(!builder.TryResizeSelected(1), "Undo/redo restored an editable fragment of an import");

			var beforeClear = scene.CaptureEmbeddedDraft();
			Call(builder, "ConfirmClearRocket");
			await Settle();
			// The clear confirmation modal is found as the single open UiModal under the scene,
			// with a button titled CLEAR.
			var modal = scene.FindChildren("*", "Control", true, false)
				.OfType<UiModal>().Single(modal => !modal.IsClosing);
			var clear = modal.FindChildren("*", "Button", true, false)
				.OfType<Button>().Single(button => button.Text == "CLEAR");
			Expect(Signature(scene.CaptureEmbeddedDraft()) == Signature(beforeClear),
				"Opening Clear Rocket changed the build before confirmation");
			// Emitting Pressed stands in for a click; the modal must start closing and the draft
			// must become completely empty.
			clear.EmitSignal(BaseButton.SignalName.Pressed);
			Expect(modal.IsClosing && builder.Blueprint.Parts.Count == 0 && builder.Blueprint.Decals.Count == 0 &&
				first.Concat(second).Append(ordinary.InstanceId).All(id => builder.Blueprint.ByInstanceId(id) == null),
				"Confirmed Clear Rocket left imported groups, ordinary hardware or artwork behind");
			builder.Undo();
			Expect(Signature(scene.CaptureEmbeddedDraft()) == Signature(beforeClear),
				"Undo Clear Rocket did not restore every part, artwork source and stage");
			// Undoing the clear must restore both groups and the ordinary owner in place, each
			// with its lock.
			CheckRigid(beforeClear, builder.Blueprint, first, FramePose.Identity, "First import after undo clear", 2);
			CheckRigid(beforeClear, builder.Blueprint, second, FramePose.Identity, "Second import after undo clear", 2);
			CheckRigid(beforeClear, builder.Blueprint, ownerIds, FramePose.Identity,
				"Ordinary painted source after undo clear", 1);
			builder.Select(visible);
			Selected(builder, first, "First group lock after undo clear");
			CheckOutline(builder, first, ordinary.InstanceId, "Import after undo clear");
			Expect(!builder.TryResizeSelected(1), "Undo Clear Rocket lost the first import lock");
			builder.Select(second.First());
			Selected(builder, second, "Second group lock after undo clear");
			Expect(!builder.TryResizeSelected(1) && workspace.ImportGroups.Groups.Count == 2,
				"Undo Clear Rocket lost or duplicated an import lock");

			var beforePublish = Signature(builder.Blueprint);
			var result = scene.CaptureEmbeddedDraft();
			// Seven parts are expected: three per import plus the ordinary part.
			Expect(Signature(builder.Blueprint) == beforePublish && result.Parts.Count == 7,
				"Capturing the draft changed its private workspace");
			// None of the context callbacks may have been used and the session object must be the
			// same one as before.
			Expect(materials.Equals(originalMaterials) && bag.Length == 1 && bag[0].Count == 7 &&
				bag[0].Id == "untouched-inventory" && positioned == 0 && cancelled == 0 &&
				ReferenceEquals(Bootstrap.Session, session),
				"Unconfirmed import edits changed materials, inventory or live session");
			foreach (var (field, value) in handoffs)
				Expect(Equals(value, field.GetValue(null)), "Import changed handoff " + field.Name);

			// A small, turned, mirrored single-part import keeps its own box,
			// also while its body is carried by a drag preview.
			var oldIds = builder.Blueprint.Parts.Select(p => p.InstanceId).ToHashSet();
			// The single part is precise, non-square, turned 31 degrees, mirrored and offset, so
			// its box cannot simply match the catalog footprint.
			var tinyImport = new GridBlueprint
			{
				Name = "EVA small import outline fixture",
				Parts = [new GridPart(PartVariants.Template(tank))
				{
					InstanceId = "small", Precise = true, WidthMetres = 0.3, HeightMetres = 0.7,
					FreeAngleDeg = 31, Mirrored = true, OffsetXMetres = 0.03, OffsetYMetres = -0.02,
				}],
			};
			new BlueprintStore().Save(tinyImport);
			Call(builder, "LoadBlueprint", tinyImport.Name);
			await Settle();
			var smallIds = builder.Blueprint.Parts.Where(p => !oldIds.Contains(p.InstanceId))
				.Select(p => p.InstanceId).ToHashSet();
			Expect(smallIds.Count == 1, "Single-part import did not remain its own group");
			CheckOutline(builder, smallIds, ordinary.InstanceId, "Small rotated import");
			CheckPartDragOutline(builder, smallIds);

			Passed = true;
			GD.Print("EVA_IMPORT_WORKSPACE_SMOKE_PASS mobile=", AppTheme.IsMobile, " portrait=", AppTheme.IsPortrait,
				" groups=", workspace.ImportGroups.Groups.Count);
		}
		catch (Exception failure) { GD.PushError("EVA_IMPORT_WORKSPACE_SMOKE_FAIL " + failure); }
		finally
		{
			// Restoration runs whether the checks passed or threw.
			GetTree().Paused = wasPaused;
			if (scene != null && GodotObject.IsInstanceValid(scene)) scene.QueueFree();
			// Waits three frames so the queued free of the scene has run before the handoff
			// statics and styles are put back.
			await Settle(3);
			foreach (var (field, value) in handoffs) field.SetValue(null, value);
			UiStyleScope.ExitFlight(this);
			AppTheme.SetMenuContext(wasMenuContext);
			if (previous != null && GodotObject.IsInstanceValid(previous)) previous.Visible = previousVisible;
			Finished = true;
		}
	}
}
