/*
 * Runs a headless smoke check of the rocket builder while it is in EVA reach mode. It loads the
 * builder scene with an embedded context whose reach circle, built-part set, import group,
 * materials and bag all come from local variables. Between steps it changes `centre` and `radius`
 * to move the reach circle without rebuilding the scene. It drives selection, canvas and section
 * drags at each placement precision, inspector moves, mirroring, group transforms, undo/redo, and
 * the clear dialog. Refused edits must leave the encoded draft unchanged, and accepted edits must
 * add exactly one undo entry. Private builder state is read through reflection, and the `finally`
 * block restores pause, precision, scene, handoff statics, style scope and menu.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Godot;
using GarleZa.Core.Colony;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Core.Sim;
using GarleZa.Engine;
using GarleZa.Persistence;
using GarleZa.UI;

namespace GarleZa.Dev;

/// <summary>Drives ordinary builder edits at EVA and headed application speed.</summary>
public partial class EvaReachWorkspaceSmoke : Node
{
    /// <summary>
    /// Instance and non-public flags only, so `Read` and `Call` find private instance members but
    /// never static ones.
    /// </summary>
    private const System.Reflection.BindingFlags Private =
        System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic;

    /// <summary>
    /// Set to true only in the `finally` block, so it becomes true after a pass or a failure alike.
    /// Callers poll it because `Check` is async void and cannot be awaited.
    /// </summary>
    public bool Finished { get; private set; }
    /// <summary>
    /// Becomes true only after every expectation in the run has held. It is reset at the start of
    /// each run.
    /// </summary>
    public bool Passed { get; private set; }
    /// <summary>
    /// Reads a private field by name. A missing name makes `GetField` return null, and the call
    /// then throws; the outer catch logs that as a failure. The cast must match the stored type, so
    /// struct fields such as `Vec2D` or `BuilderPartDragPreview` are unboxed to that exact type.
    /// </summary>
    private static T Read<T>(object owner, string name) =>
        (T)owner.GetType().GetField(name, Private).GetValue(owner);

    private static object Call(object owner, string name, params object[] args) =>
        owner.GetType().GetMethods(Private).Single(method => method.Name == name
            && method.GetParameters().Length == args.Length).Invoke(owner, args);

    /// <summary>
    /// Throws on the first failed expectation. Every later step is skipped, and the message ends up
    /// in the FAIL log.
    /// </summary>
    private static void Expect(bool value, string message)
    {
        if (!value) throw new InvalidOperationException(message);
    }

    /// <summary>
    /// Awaits the given number of process frames so that ready callbacks, layout and deferred
    /// refreshes can run before the next step reads state.
    /// </summary>
    private async Task Settle(int frames = 5)
    {
        for (var i = 0; i < frames; i++) await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
    }

    /// <summary>
    /// Builds a 0.4 m square concrete block at a grid cell. The drag code treats a cell as 0.2 m,
    /// so each block spans two cells. Its centre is GridX·0.2+0.2: a block at cell 5 is centred at
    /// 1.2 m, and one at cell 60 at 12.2 m.
    /// </summary>
    private static GridPart Block(string id, long x, long y = 0) => new()
    {
        InstanceId = id, CatalogId = "concrete_block", GridX = x, GridY = y,
        WidthMetres = 0.4, HeightMetres = 0.4,
    };

    /// <summary>
    /// Returns a part's centre in craft coordinates, resolving its catalog entry. Commits are
    /// compared against previews through this value, so tilted frames are handled correctly.
    /// </summary>
    private static Vec2D PartCentre(GridBlueprint blueprint, string id) =>
        PartFrameOps.CraftCentre(blueprint, blueprint.ByInstanceId(id),
            PartCatalog.Resolve(blueprint.ByInstanceId(id)));

    /// <summary>
    /// Checks that both components of a delta are whole multiples of the precision step, within
    /// 2e-6. For example, with a 0.05 m step, 0.35 rounds to 7 steps and passes, while 0.352 is
    /// 0.002 off and fails. A step of zero or less skips the check.
    /// </summary>
    private static void ExpectPrecision(Vec2D delta, PlacementPrecision precision, string action)
    {
        var step = BuilderFinePlacement.StepMetres(precision);
        if (step <= 0) return;
        Expect(Math.Abs(delta.X - Math.Round(delta.X / step) * step) < 2e-6
            && Math.Abs(delta.Y - Math.Round(delta.Y / step) * step) < 2e-6,
            $"{action} left the selected {step} m lattice: {delta}");
    }

    /// <summary>
    /// Runs the whole scenario. Because the method is async void, every exception is handled inside
    /// it, and completion is reported only through `Finished` and `Passed`.
    /// </summary>
    public async void Check()
    {
        Finished = false; Passed = false;
        BuilderScene scene = null!;
        // The current menu, its visibility, the pause flag, the menu-context flag and the
        // precision setting are captured here so the `finally` block can put them back.
        var previousMenu = GetTree().CurrentScene as Control;
        var wasVisible = previousMenu?.Visible == true;
        var wasPaused = GetTree().Paused;
        // Reads AppTheme's private static `_menuContext` flag so it can be restored with
        // `SetMenuContext` afterwards.
        var thememType = typeof(AppTheme).GetField("_menuContext",
            System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)!;
        var wasMenu = (bool)thememType.GetValue(null)!;
        var originalPrecision = Bootstrap.Instance?.Settings.BuilderPlacementPrecision;
        Type[] handoffTypes = [typeof(BuilderHandoff), typeof(SaveHandoff)];
        // Collects the writable public static fields of both handoff types. Constants and readonly
        // fields are skipped because they cannot change.
        var handoffFields = handoffTypes.SelectMany(type =>
                type.GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static))
            .Where(field => !field.IsLiteral && !field.IsInitOnly).ToArray();
        var handoffFingerprints = handoffFields.Select(field => (field, field.GetValue(null))).ToArray();

        string Snapshot() => BlueprintCodec.Encode(scene.CaptureEmbeddedDraft());

        void ExpectUnchanged(string before, string action) =>
            Expect(Snapshot() == before, $"{action} changed the draft");

        // The outer try/finally restores global state even when the inner catch has logged a
        // failure.
        try
        {
            try
            {
                // Refuses to run unless the display is headless and `RF_DATA_ROOT` is set. It
                // throws before anything is built.
                Expect(DisplayServer.GetName() == "headless"
                    && !string.IsNullOrWhiteSpace(OS.GetEnvironment("RF_DATA_ROOT")),
                    "EVA reach smoke requires headless mode and isolated RF_DATA_ROOT");
                // Hides the menu, enters the flight style scope and unpauses the tree, so the
                // builder runs as it would during EVA.
                previousMenu?.Hide(); UiStyleScope.EnterFlight(this);
                AppTheme.SetMenuContext(false); GetTree().Paused = false;
                var session = Bootstrap.Session;
                // Use a non-zero centre at EVA for the first graph: its hidden
                // upper-left corner crosses reach before its visible centre does.
                var centre = new Vec2D(0.049, 0.2);
                // `centre` and `radius` are captured by the `ReachCircle` lambda, so reassigning
                // them later moves or resizes reach immediately.
                double radius = 5.0;
                var homeCentre = centre;
                // Block centres in metres: near 0.2, far 12.2, mirror-near 5.2, mirror-far −5.2,
                // import-a 3.2, and ordinary at (1.2, 1.2). Mirror-near's left edge at 5.0 m lies
                // within 4.951 m of the centre's x, so it touches reach. Mirror-far's right edge
                // at −5.0 m stays 5.049 m away, so it does not. Import-b sits in a frame offset by
                // 12 m and 2 m and tilted 17°.
                var parts = new[]
                {
                    Block("near", 0), Block("far", 60), Block("ordinary", 5, 5),
                    Block("mirror-near", 25), Block("mirror-far", -27),
                    Block("import-a", 15),
                    new GridPart(Block("import-b", 0)) { FrameId = "pending-tilted" },
                };
                // Parts treated as already-built hardware. This matters for the clear-rocket step,
                // where far and mirror-far are real but out of reach.
                var built = new HashSet<string> { "near", "far", "mirror-near", "mirror-far" };
                var groups = new EvaImportGroups();
                // Both imports are registered as one group, so selecting or moving either member
                // acts on both.
                groups.Register(["import-a", "import-b"], null);
                var bag = new[] { InventoryItem.Of("reach-inventory", Block("held", 0), 3) };
                var materials = new MaterialBill(300, 200, 100, 50);
                var confirmed = 0; var cancelled = 0;
                // One cell spans 14 scaled pixels. In the external view, x runs right, and
                // `right.Rotated(-π/2)` gives (0, −14s), so craft y points up the screen. The
                // origin is the viewport centre.
                var right = new Vector2(AppTheme.S(14), 0);
                scene = GD.Load<PackedScene>("res://scenes/builder.tscn").Instantiate<BuilderScene>();
                // Always lets the scene process whatever the tree's pause state is.
                scene.ProcessMode = ProcessModeEnum.Always;
                scene.EmbeddedContext = new()
                {
                    InitialBlueprint = new GridBlueprint
                    {
                        Name = "EVA reach fixture", Parts = parts, Frames =
                        new[] { new BlueprintFrame { Id = "pending-tilted", AngleDeg = 17,
                            OffsetXMetres = 12, OffsetYMetres = 2 } },
                    },
                    Progression = new(), PositionDraft = _ => confirmed++,
                    CancelDraft = () => cancelled++,
                    ExternalView = () => new Transform2D(right,
                        right.Rotated(-Mathf.Pi / 2), AppTheme.ViewportSize * 0.5f),
                    ReachCircle = () => (centre, radius), BuiltPartIds = () => built,
                    ImportGroups = groups, MaterialsAtHand = () => materials,
                    BagItems = () => bag,
                    DescribeMaterials = _ => (null, Array.Empty<EmbeddedMaterial>()),
                    ValidateDraft = _ => null,
                };
                // The scene is added to the root, and settling lets `_Ready` run before
                // `Controller` is read.
                GetTree().Root.AddChild(scene, false, Node.InternalMode.Disabled);
                await Settle();
                var builder = scene.Controller;

                (int, int) History() =>
                    (Read<LinkedList<CraftBlueprint>>(builder, "_undoStack").Count,
                        Read<LinkedList<CraftBlueprint>>(builder, "_redoStack").Count);

                // Requires an action to report failure and leave the draft unchanged. The history
                // counts appear only in the message, to help diagnose a failure.
                void ExpectReachUndoable(string name, Func<bool> action)
                {
                    var before = Snapshot();
                    var counts = History();
                    var applied = action();
                    ExpectUnchanged(before, name);
                    Expect(!applied, $"{name} reported success; history {counts} -> {History()}");
                }

                // Compares the selection as sets, so order and duplicates are ignored.
                void ExpectSelection(params string[] ids) =>
                    Expect(ids.ToHashSet().SetEquals(builder.SelectedInstanceIds),
                        "Reach selection differs: " + string.Join(",", builder.SelectedInstanceIds));

                builder.Select("near");
                ExpectSelection("near");
                // Toggling an out-of-reach part is ignored, and `SelectMany` filters out far,
                // keeping only the reachable ids.
                builder.ToggleSelect("far");
                ExpectSelection("near");
                builder.SelectMany(["near", "far", "ordinary"]);
                ExpectSelection("near", "ordinary");
                // After the selection is cleared, selecting only the far part leaves the selection
                // empty rather than selecting it.
                builder.Select(null!);
                builder.Select("far");
                ExpectSelection();
                var selectionSnapshot = Snapshot();
                var chipBeforeReach = Read<string>(builder, "_issuesChipFullText");
                // With nothing selectable, delete must not change the draft. It should only raise
                // the reach notice checked below.
                Call(builder, "DeleteSelected");
                ExpectUnchanged(selectionSnapshot, "Far selection followed by delete");
                // The notice is an actual reusable toast owned by the builder.
                var toastHost = Read<MarginContainer>(builder, "_toastHost");
                var labels = toastHost?.FindChildren("*", "Label", true, false).OfType<Label>()
                    .Select(label => label.Text).ToArray() ?? Array.Empty<string>();
                var visibilityChain = new List<string>();
                // Walks from the toast host up to the root, logging each CanvasItem's own and
                // in-tree visibility so a hidden ancestor can be identified.
                Node node = toastHost;
                while (node != null)
                {
                    if (node is CanvasItem canvasItem)
                        visibilityChain.Add($"{node.Name}={canvasItem.Visible}/{canvasItem.IsVisibleInTree()}");
                    node = node.GetParent();
                }
                GD.Print("EVA_REACH_TOAST host=", toastHost != null,
                    " labels=", string.Join(" | ", labels),
                    " visibility=", string.Join(" -> ", visibilityChain),
                    " notice=", Read<string>(builder, "_reachToast"));
                Expect(toastHost != null, "Far selection did not construct a reach toast");
                Expect(toastHost.IsVisibleInTree(),
                    $"Reach toast is hidden: {string.Join(" -> ", visibilityChain)}");
                Expect(labels.Any(text => text.Contains("Move closer", StringComparison.OrdinalIgnoreCase)),
                    $"Reach toast has no expected label: {string.Join(" | ", labels)}");
                // The reach notice must not overwrite the issues/materials chip text.
                Expect(Read<string>(builder, "_issuesChipFullText") == chipBeforeReach,
                    "Reach warning replaced the issues/materials strip");
                var canvas = Read<GridCanvas>(builder, "_canvas");
                // Far must still exist and be visible, and its centre cell (61, 1) must project
                // inside the viewport. Out-of-reach hardware stays on screen.
                Expect(builder.Blueprint.ByInstanceId("far") is not null
                    && !builder.IsPartHidden(builder.Blueprint.ByInstanceId("far"))
                    && scene.GetViewportRect().HasPoint(canvas.DevCellToViewport(new Vector2(61, 1))),
                    "Far hardware was hidden or removed");

                Vector2 devToView(Vector2 cell) =>
                    canvas.GetGlobalTransformWithCanvas().AffineInverse() * canvas.DevCellToViewport(cell);

                // Clears the active frame so that the lasso cell ranges are taken in craft
                // coordinates.
                builder.ActivateFrame(null!);
                // Lasso-within, lasso-touching and select-all must all drop far and mirror-far,
                // even over a range that covers every part.
                builder.LassoPartsWithinCells(-100, -100, 100, 100, BuilderLassoMode.Replace);
                ExpectSelection("near", "ordinary", "mirror-near", "import-a", "import-b");
                builder.Select(null!);
                builder.LassoPartsTouchingCells(-100, -100, 100, 100, BuilderLassoMode.Replace);
                ExpectSelection("near", "ordinary", "mirror-near", "import-a", "import-b");
                Call(builder, "SelectAllParts");
                ExpectSelection("near", "ordinary", "mirror-near", "import-a", "import-b");
                // Restores a snapshot whose primary is far. Only ordinary survives, because both
                // far and mirror-far are out of reach.
                builder.RestoreSelection(new BuilderController.SelectionSnapshot("far",
                    null, ["far", "ordinary", "mirror-far"], Array.Empty<string>()));
                ExpectSelection("ordinary");

                var precisions = new[] { PlacementPrecision.Grid,
                    PlacementPrecision.Tenth, PlacementPrecision.Twentieth,
                    PlacementPrecision.Centi, PlacementPrecision.Free };
                // Holds the latest drag preview read from the controller. `partDelta` and
                // `ExpectClampedPreview` read it through the closure.
                BuilderPartDragPreview preview = default;

                // Uses the fine metre delta when it is active, and otherwise cells × 0.2. For
                // example, DeltaX 3 gives 0.6 m.
                Vec2D partDelta() => preview.FineActive
                    ? new Vec2D(preview.FineDeltaXMetres, preview.FineDeltaYMetres)
                    : new Vec2D(preview.DeltaX * 0.2, preview.DeltaY * 0.2);

                foreach (var precision in precisions)
                {
                    // A clamped preview must still pass the reach check, stay under 10 m from the
                    // start (the pointer is 60 m away) and sit on the current precision lattice.
                    void ExpectClampedPreview()
                    {
                        var moved = BuilderPartTopologyPreview.Move(builder.Blueprint, preview);
                        Expect(EvaWorkspaceReach.CheckEdit(builder.Blueprint, moved, centre, radius, groups)
                            == EvaWorkspaceReach.Refusal.None,
                            $"{precision} clamped drag preview lost its intersection with reach");
                        Expect(partDelta().Length < 10,
                            $"{precision} drag preview followed the pointer outside the circle");
                        ExpectPrecision(partDelta(), precision, $"{precision} drag preview");
                    }

                    builder.SetPrecision(precision);
                    builder.Select("ordinary");
                    var before = Snapshot();
                    var countBefore = History();
                    var controller = canvas.Controller;
                    // Start is ordinary's centre cell. Interior is 15 cells (3 m) to the right.
                    // Beyond is 300 cells (60 m) to the right. The corner point is 250 cells right
                    // and 200 cells up.
                    var start = canvas.GetGlobalTransformWithCanvas().AffineInverse()
                        * canvas.DevCellToViewport(new Vector2(6, 6));
                    var interior = canvas.GetGlobalTransformWithCanvas().AffineInverse()
                        * canvas.DevCellToViewport(new Vector2(21, 6));
                    var beyond = canvas.GetGlobalTransformWithCanvas().AffineInverse()
                        * canvas.DevCellToViewport(new Vector2(306, 6));
                    var cornerView = canvas.GetGlobalTransformWithCanvas().AffineInverse()
                        * canvas.DevCellToViewport(new Vector2(256, 206));

                    // Interior movement may cross the circle. The activation
                    // press remains the ordinary editor's touch drag; its first
                    // motion is the one before persistent drag mode begins.
                    Call(controller, "DevDrag", start, new Vector2(15, 0), false);
                    // The controller's private preview is copied after each motion, because
                    // `partDelta` works from this copy.
                    preview = Read<BuilderPartDragPreview>(controller, "_partDragPreview");
                    Expect(preview.HasDelta, $"{precision} canvas drag did not create a valid preview");
                    var startDelta = partDelta();
                    // The toast host and reach text are captured so the checks can show that
                    // sliding along the boundary raises no error.
                    var beforeModal = Read<MarginContainer>(builder, "_toastHost");
                    var beforeReachError = Read<string>(builder, "_reachToast");
                    Call(controller, "HandlePointerMotion", beyond);
                    var overDelta = partDelta();
                    ExpectClampedPreview();
                    // The clamp must still advance the part at least 5 cm toward the boundary
                    // rather than freezing it at the start.
                    Expect((overDelta - startDelta).Length > 0.05,
                        $"{precision} drag froze before reaching the boundary");
                    // At least one corner of the moved part must lie more than 0.1 m outside the
                    // circle. The clamp only keeps an intersection with reach, not full
                    // containment.
                    var box = PartFrameOps.CraftBounds(BuilderPartTopologyPreview.Move(builder.Blueprint, preview),
                        new HashSet<string> { "ordinary" })!.Value;
                    Vec2D[] corners = [box.Min, box.Max, new(box.Min.X, box.Max.Y), new(box.Max.X, box.Min.Y)];
                    Expect(corners.Any(corner => (corner - centre).Length > radius + 0.1),
                        "Drag unnecessarily kept the whole part inside reach");
                    // A diagonal pointer must make the part slide along the circle, changing the
                    // delta by more than 5 cm.
                    Call(controller, "HandlePointerMotion", cornerView);
                    ExpectClampedPreview();
                    var slideDelta = partDelta();
                    Expect((slideDelta - overDelta).Length > 0.05,
                        $"{precision} drag did not slide around the circle");
                    Call(controller, "HandlePointerMotion", interior);
                    ExpectClampedPreview();
                    // Back inside the circle, Grid precision must drop the fractional fine mode
                    // that was used at the boundary.
                    Expect(precision != PlacementPrecision.Grid || !preview.FineActive,
                        "Inside-grid drag kept its fractional boundary mode");
                    Call(controller, "HandlePointerMotion", cornerView);
                    ExpectClampedPreview();
                    var boundary = partDelta();
                    // At Free precision, at least one component of the boundary delta must lie off
                    // the 1 cm lattice.
                    if (precision == PlacementPrecision.Free)
                    {
                        Expect(Math.Abs(boundary.X - Math.Round(boundary.X / 0.01) * 0.01) > 2e-6
                            || Math.Abs(boundary.Y - Math.Round(boundary.Y / 0.01) * 0.01) > 2e-6,
                            "Free boundary drag was constrained to a stepped lattice");
                    }
                    Expect(ReferenceEquals(beforeModal, Read<MarginContainer>(builder, "_toastHost")),
                        "Boundary sliding produced an error toast");
                    Expect(Read<string>(builder, "_reachToast") == beforeReachError,
                        "Boundary sliding reported a reach error");
                    // Previews never write to the draft. Only the release on the next line
                    // commits.
                    ExpectUnchanged(before, $"{precision} drag preview");
                    Call(controller, "HandleLeftRelease", cornerView);
                    // The commit must land exactly where the preview was: the home centre (1.2,
                    // 1.2) plus the boundary delta, within 2e-6.
                    Expect(Snapshot() != before
                        && (PartCentre(builder.Blueprint, "ordinary") - new Vec2D(1.2, 1.2) - boundary).Length < 2e-6,
                        $"{precision} clamped preview did not commit at its displayed pose");
                    // The whole drag must add one undo entry, and undo must remove exactly that
                    // entry.
                    Expect(History().Item1 == countBefore.Item1 + 1,
                        $"{precision} boundary drag did not create one atomic undo entry");
                    builder.Undo();
                    ExpectUnchanged(before, $"{precision} canvas drag undo");
                    Expect(History().Item1 == countBefore.Item1,
                        $"{precision} drag undo left an extra history entry");
                }

                builder.SetPrecision(PlacementPrecision.Grid);
                foreach (var precision in precisions)
                {
                    // Each precision runs twice: once with the group preselected, and once with an
                    // empty selection that the press itself must fill.
                    foreach (var selectedOnly in new[] { true, false })
                    {
                        builder.SetPrecision(precision);
                        builder.ActivateFrame(null!);
                        builder.Select(selectedOnly ? "import-a" : null!);
                        var before = Snapshot();
                        var blueprintBefore = builder.Blueprint;
                        var countBefore = History();
                        var reachError = Read<string>(builder, "_reachToast");
                        var controller = canvas.Controller;

                        // A left press on any imported member starts one rigid
                        // section gesture; Move mode is not a third mode.
                        Call(controller, "DevDrag", devToView(new Vector2(16, 1)),
                            new Vector2(8, 0), false);
                        ExpectSelection("import-a", "import-b");
                        // The private gesture enum is compared by name, because its type is not
                        // referenced here.
                        Expect(Read<object>(controller, "_sectionGesture").ToString() == "Move",
                            $"Dragging an imported member did not start a rigid section move (preselected={selectedOnly})");

                        // The pointer first runs 50 m right to reach the clamp edge, then moves
                        // diagonally. The applied delta must move along the arc while staying
                        // under 10 m.
                        Call(controller, "HandlePointerMotion", devToView(new Vector2(266, 1)));
                        var edge = Read<Vec2D>(controller, "_moveAppliedMetres");
                        var pointerEnd = devToView(new Vector2(216, 201));
                        Call(controller, "HandlePointerMotion", pointerEnd);
                        var arc = Read<Vec2D>(controller, "_moveAppliedMetres");
                        Expect(arc.Length < 10 && (arc - edge).Length > 0.05,
                            "Section drag froze or escaped the boundary");
                        ExpectPrecision(edge, precision, $"{precision} section edge");
                        ExpectPrecision(arc, precision, $"{precision} section arc");

                        var source = blueprintBefore.PoseOfFrame(builder.ActiveFrameId);
                        // The applied metres are rotated from the active frame into craft space.
                        // The expected result is then rebuilt and must keep at least one member
                        // within reach.
                        var stateDelta = source.Turn(arc);
                        var moved = PartFrameOps.Move(blueprintBefore,
                            new HashSet<string> { "import-a", "import-b" },
                            stateDelta.X, stateDelta.Y);
                        Expect(EvaWorkspaceReach.CheckEdit(blueprintBefore, moved, centre, radius, groups)
                            == EvaWorkspaceReach.Refusal.None,
                            "Section preview left every imported member outside reach");
                        ExpectUnchanged(before, "Section drag preview");
                        Call(controller, "HandleLeftRelease", pointerEnd);
                        // After release, each member moves by exactly that rotated delta, so the
                        // commit keeps the preview's double-precision value.
                        foreach (var memberId in new[] { "import-a", "import-b" })
                            Expect((PartCentre(builder.Blueprint, memberId)
                                - PartCentre(blueprintBefore, memberId) - stateDelta).Length < 2e-6,
                                "Section commit did not preserve its double-precision preview delta");
                        Expect(History().Item1 == countBefore.Item1 + 1,
                            "Imported section drag did not create one atomic undo entry");
                        Expect(Read<string>(builder, "_reachToast") == reachError,
                            "Imported section boundary drag reported a reach error");
                        builder.Undo();
                        ExpectUnchanged(before, "Section boundary drag undo");
                        Expect(History().Item1 == countBefore.Item1,
                            "Imported section undo left an extra history entry");
                    }
                }
                builder.SetPrecision(PlacementPrecision.Grid);

                // Inspector input uses the same preview/rejection contract.
                builder.Select("ordinary");
                // `TryMoveSelected` takes a target cell, so cell 250 is about 50 m away. Every
                // inspector path below must refuse a target outside reach.
                ExpectReachUndoable("Coarse move beyond reach", () => builder.TryMoveSelected(250, 5));
                ExpectReachUndoable("Fine move beyond reach",
                    () => builder.TryMoveSelectedByMetres(50, 0));
                ExpectReachUndoable("Typed rectangle beyond reach",
                    () => builder.TrySetPartRectMetres("ordinary", 50, null, null, null, true));
                Call(builder, "SetTransformMode", true);
                // Settling lets the transform dock build its fields before the X field is written.
                await Settle();
                Read<LineEdit>(builder, "_transformXEdit").Text = "50";
                ExpectReachUndoable("Transform dock position beyond reach",
                    () => Call(builder, "ApplyTransformFields") is true);
                Call(builder, "SetTransformMode", false);
                ExpectReachUndoable("Rigid move beyond reach", () => builder.MoveSelectionOnCraft(50, 0));
                builder.SelectMany(["near", "ordinary"]);
                ExpectReachUndoable("Multi-selection move beyond reach",
                    () => builder.MoveSelectionOnCraft(50, 0));

                // Mirroring is one atomic symmetry operation; it cannot silently
                // manufacture reachable hardware on the other side.
                builder.Select("mirror-near");
                ExpectSelection("mirror-near");
                Call(builder, "SetMirrorMode", true);
                // Mirror-near is reachable, but its twin mirror-far is not. The move is refused as
                // a whole, so no hardware is created or moved on the unreachable side.
                ExpectReachUndoable("Mirror move with an unreachable source twin",
                    () => builder.TryMoveSelectedByMetres(-0.2, 0));
                Call(builder, "SetMirrorMode", false);
                Expect(builder.Blueprint.ByInstanceId("mirror-far").GridX == -27,
                    "Mirror mode moved unreachable hardware");

                // An imported group is selected as one object. Partially dirty
                // hardware must move whole or not at all.
                builder.Select("import-b");
                // Selecting one imported member selects the whole group.
                ExpectSelection("import-a", "import-b");
                var groupBeforeMove = builder.Blueprint;
                // The group is only partly reachable, yet a 0.4 m move must succeed and shift each
                // member by exactly (0.4, 0).
                Expect(builder.MoveSelectionOnCraft(0.4, 0),
                    "A partially reachable imported group could not move whole");
                foreach (var memberId in new[] { "import-a", "import-b" })
                    Expect((PartCentre(builder.Blueprint, memberId)
                        - PartCentre(groupBeforeMove, memberId) - new Vec2D(0.4, 0)).Length < 1e-7,
                        "Imported group movement changed only one member");
                ExpectReachUndoable("Imported group losing every reachable member",
                    () => builder.MoveSelectionOnCraft(50, 0));
                // Undo restores the group to its place before the move. Reach then shrinks to a
                // 0.15 m circle around import-a.
                builder.Undo();
                centre = PartCentre(builder.Blueprint, "import-a");
                radius = 0.15;
                var importedIds = new HashSet<string> { "import-a", "import-b" };
                // Five transforms across three precisions give fifteen runs, each undone at the
                // end.
                foreach (var transform in new[] { "cw", "ccw", "horizontal", "vertical", "free" })
                foreach (var applicationPrecision in new[] { PlacementPrecision.Grid,
                    PlacementPrecision.Centi, PlacementPrecision.Free })
                {
                    builder.SetPrecision(applicationPrecision);

                    // Test deformation, not a selection left over from the
                    // previous move. Fine mode gets its own persistent source;
                    // otherwise the expected 1 mm clamp would make that stale
                    // source miss the tiny circle.
                    builder.Select("import-b");
                    ExpectSelection("import-a", "import-b");
                    var transformSource = builder.Blueprint;
                    var transformBefore = Snapshot();
                    var transformOps = History();
                    var sourcePose = transformSource.PoseOfFrame(builder.ActiveFrameId);
                    var sourceBounds = PartFrameOps.CraftBounds(transformSource, importedIds)!.Value;
                    var sourceCentre = (sourceBounds.Min + sourceBounds.Max) * 0.5;
                    var flip = transform == "horizontal" || transform == "vertical";
                    var vertical = transform == "vertical";
                    // Sums the bounds' min and max and divides by 0.2, giving twice the centre in
                    // cells. For example, a box from 3.0 to 3.4 m gives 32.
                    var flipCentre = (long)Math.Round((vertical
                        ? sourceBounds.Min.Y + sourceBounds.Max.Y
                        : sourceBounds.Min.X + sourceBounds.Max.X) / 0.2);
                    var operationReference = flip
                        ? PartFrameOps.Flip(transformSource, importedIds, vertical, flipCentre)
                        : PartFrameOps.Turn(transformSource, importedIds, sourceCentre,
                            transform == "ccw" ? -90
                            : transform == "free" ? 37.5 : 90);
                    Expect(EvaWorkspaceReach.CheckEdit(transformSource, operationReference,
                        centre, radius, groups) == EvaWorkspaceReach.Refusal.Destination,
                        $"{transform} no longer exercises an out-of-reach transformed import");
                    Call(builder, "SetTransformMode", true);
                    // Runs the builder's own command, which must apply a correction to bring the
                    // import back into reach.
                    var applied = transform switch
                    {
                        "cw" => builder.RotateSelected(),
                        "ccw" => builder.RotateSelectedCounterClockwise(),
                        "horizontal" => builder.FlipSelected(),
                        "vertical" => builder.FlipSelectedVertical(),
                        _ => builder.TurnSelection(sourceCentre, 37.5),
                    };
                    Expect(applied && Snapshot() != transformBefore,
                        $"{transform} refused a reachable whole import");
                    // The group must stay rigid with its settings unchanged, and the result must
                    // lie inside the tiny circle.
                    Expect(groups.AllowsEdit(transformSource, builder.Blueprint),
                        $"{transform} deformed an import or changed its settings");
                    Expect(EvaWorkspaceReach.CheckEdit(transformSource, builder.Blueprint,
                        centre, radius, groups) == EvaWorkspaceReach.Refusal.None,
                        $"{transform} left the whole import outside reach");
                    // Each member's offset from the reference result must be the same, so the
                    // correction is a single rigid shift.
                    var transformOffset = PartCentre(builder.Blueprint, "import-a")
                        - PartCentre(operationReference, "import-a");
                    foreach (var partId in importedIds)
                    {
                        var observedOffset = PartCentre(builder.Blueprint, partId)
                            - PartCentre(operationReference, partId);
                        Expect((observedOffset - transformOffset).Length < 1e-7,
                            $"{transform} applied different reach corrections to imported members");
                    }

                    // Expressed in the active frame, the correction must sit on the chosen
                    // precision's lattice.
                    ExpectPrecision(sourcePose.TurnInverse(transformOffset), applicationPrecision,
                        $"{transform} correction");
                    // Every non-imported part must be the same object as before, so nothing else
                    // was rebuilt or moved.
                    Expect(transformSource.Parts.Where(part => !importedIds.Contains(part.InstanceId))
                        .All(part => ReferenceEquals(part, builder.Blueprint.ByInstanceId(part.InstanceId))),
                        $"{transform} moved unrelated hardware");
                    // Each transform is one undo entry. Undo, redo and undo must round-trip the
                    // snapshots exactly.
                    Expect(History().Item1 == transformOps.Item1 + 1, $"{transform} was not one undo operation");
                    var transformed = Snapshot();
                    builder.Undo();
                    ExpectUnchanged(transformBefore, $"{transform} undo");
                    builder.Redo();
                    ExpectUnchanged(transformed, $"{transform} redo");
                    builder.Undo();
                    ExpectUnchanged(transformBefore, $"{transform} restore");
                }

                // With reach 2000 m away, no member is reachable at the source, so rotate and flip
                // of the still-selected import are refused.
                centre = new Vec2D(2000, 2000); radius = 5;
                ExpectReachUndoable("Stale remote import rotation", builder.RotateSelected);
                ExpectReachUndoable("Stale remote import flip", builder.FlipSelected);
                centre = homeCentre; radius = 5;
                Call(builder, "SetTransformMode", false);

                // An edit that would become unreachable is not committed or
                // reported as a normal rejected action.
                builder.Select("ordinary");
                var reachableBefore = Snapshot();
                var ordinary = builder.Blueprint.ByInstanceId("ordinary");
                // This pushes an undo entry and then moves ordinary from cell 5 to cell 10,
                // putting its centre at (2.2, 1.2). The flush makes the snapshot reflect the move.
                builder.PushUndoForMove();
                Expect(builder.TryMoveSelected(ordinary.GridX + 5, ordinary.GridY),
                    "Valid coarse move inside reach failed");
                builder.FlushDeferredRefresh();
                var reachableAfter = Snapshot();
                Expect(reachableAfter != reachableBefore,
                    "Valid move did not change the draft");
                // The circle now covers only the new position. Undo would return ordinary to 1.0 m
                // away, so it is refused and keeps its history entry.
                centre = new Vec2D(2.2, 1.2); radius = 0.3;
                var rejectedCounts = History();
                builder.Undo();
                ExpectUnchanged(reachableAfter, "Undo to an unreachable destination");
                var afterCounts = History();
                Expect(afterCounts == rejectedCounts, "Rejected undo consumed a history entry");
                centre = homeCentre; radius = 5;
                builder.Undo();
                ExpectUnchanged(reachableBefore, "Allowed undo");
                // A reachable undo arrives; simulating EVA away makes using it stale.
                centre = new Vec2D(1.2, 1.2); radius = 0.3;
                rejectedCounts = History();
                builder.Redo();
                ExpectUnchanged(reachableBefore, "Redo to an unreachable destination");
                afterCounts = History();
                Expect(afterCounts == rejectedCounts, "Rejected redo consumed a history entry");
                centre = homeCentre; radius = 5;
                builder.Redo();
                ExpectUnchanged(reachableAfter, "Allowed redo");

                builder.Select("ordinary");
                // Reach moves 50 m away while ordinary stays selected. Deleting or moving that
                // stale selection must do nothing.
                centre = new Vec2D(50, 0);
                // A valid far-away selection command retains only its selected
                // identities. The old selected ordinary root is not reused.
                var beforeDelete = Snapshot();
                Call(builder, "DeleteSelected");
                ExpectUnchanged(beforeDelete, "Stale far selection deletion");
                ExpectReachUndoable("Stale far selection movement", () => builder.TryMoveSelectedByMetres(0.2, 0));
                centre = homeCentre;

                // Destructive dialogs delete real placed hardware, so their
                // preview uses the identical atomic reach gate.
                var beforeClear = Snapshot();
                // Opens the clear-rocket confirmation and presses its CLEAR button. Built parts
                // lie outside reach, so the draft must stay unchanged. `Single` throws unless
                // exactly one such button exists.
                Call(builder, "ConfirmClearRocket");
                var dialog = scene.FindChildren("*", "Control", true, false)
                    .OfType<UiModal>().FirstOrDefault(item => !item.IsClosing);
                dialog?.FindChildren("*", "Button", true, false).OfType<Button>()
                    .Single(button => button.Text == "CLEAR").EmitSignal(BaseButton.SignalName.Pressed);
                ExpectUnchanged(beforeClear, "Clear Rocket with unreachable real hardware");

                // The part count, materials, bag, callback counters and session must all equal
                // their fixture values after the run.
                Expect(builder.Blueprint.Parts.Count == parts.Length
                    && materials == new MaterialBill(300, 200, 100, 50)
                    && bag.Length == 1 && bag[0].Count == 3
                    && confirmed == 0 && cancelled == 0
                    && ReferenceEquals(Bootstrap.Session, session),
                    "Unconfirmed reach checks changed stock, inventory or live session");
                // Every writable handoff static must still hold its recorded value.
                foreach (var fingerprint in handoffFingerprints)
                {
                    Expect(Equals(fingerprint.Item2, fingerprint.Item1.GetValue(null)),
                        "Reach editing changed a handoff");
                }
                Passed = true;
                // The pass marker also logs the mobile and portrait flags of the run.
                GD.Print("EVA_REACH_WORKSPACE_SMOKE_PASS mobile=", AppTheme.IsMobile,
                    " portrait=", AppTheme.IsPortrait);
            }
            catch (Exception exception)
            {
                // The full exception is logged under the FAIL marker, and `Passed` stays false.
                GD.PushError("EVA_REACH_WORKSPACE_SMOKE_FAIL " + exception);
            }
        }
        finally
        {
            // Restores the pause state first. Precision is reset only when a setting was recorded
            // and the scene is still alive.
            GetTree().Paused = wasPaused;
            if (scene is not null && GodotObject.IsInstanceValid(scene) && originalPrecision is { } settings)
                scene.Controller.SetPrecision(settings);
            // Frees the scene and waits three frames so it is gone before the handoff statics are
            // written back.
            if (scene is not null && GodotObject.IsInstanceValid(scene)) scene.QueueFree();
            await Settle(3);
            foreach (var fingerprint in handoffFingerprints)
                fingerprint.Item1.SetValue(null, fingerprint.Item2);
            UiStyleScope.ExitFlight(this); AppTheme.SetMenuContext(wasMenu);
            if (previousMenu is not null && GodotObject.IsInstanceValid(previousMenu))
                previousMenu.Visible = wasVisible;
            // Set last, so a polling caller sees completion only once everything has been
            // restored.
            Finished = true;
        }
    }
}
