/*
 * Drives the builder scene in a live Godot window to check how layers hide, show, restack, rename,
 * fade and merge, and stops at the first expectation that fails. _Ready makes sure a scratch data
 * root is set, then starts Run. Run seeds two blueprints, asks the inspection harness to open the
 * builder for each screen case, runs the long per-case script, then the tall and narrow cases.
 * Steps reach private builder fields and methods by reflection, send synthetic mouse and key
 * events, wait some process frames for the UI to catch up, and check state with Expect, which
 * throws. A PASS line and the exit code (0 pass, 1 failure, 2 no scratch root) report the result,
 * and screenshots go under the data root.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Threading.Tasks;
using Godot;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Engine;
using GarleZa.Persistence;
using GarleZa.UI;

namespace GarleZa.Dev;

/// <summary>
/// Layer visibility (hide what sits on top so the layers under it can be
/// clicked), driven in a real Godot window the way a player does.
///
/// Started with the user argument --layer-visibility-smoke, with
/// RF_DATA_ROOT pointed at a scratch directory: it seeds blueprints there
/// and loads them, and must never run against the save a player uses
/// (see <see cref="UiInspectionHarness.HasScratchDataRoot"/>). It also sets
/// CheatPartClipping, because the seeded tanks overlap on purpose.
///
/// Renders at the working resolutions and asserts the properties that are
/// hard to eyeball: the pick follows the layers shown, the eyes and ONLY
/// hide and show, the selection keys come and go with the selection, a drag
/// restacks the list, the cards stay on the canvas, SHOW ALL and HIDE ALL
/// swap, and a closed LAYERS key tells a hidden layer is there.
/// </summary>
public partial class LayerVisibilitySmoke : Node
{
    // Four overlapping tanks on layers -1 to 2; instance order is the draw
    // order: back, main, front1, front2.
    const string BlueprintName = "Layer Smoke";

    /// <summary>
    /// Instance non-public members only; Read, ReadOrNull and the TryPlaceCatalogAt lookup use
    /// these flags, while Call builds its own set that also includes public members.
    /// </summary>
    private const BindingFlags Private = BindingFlags.Instance | BindingFlags.NonPublic;

    // Twenty tanks on layers -10 to 9, for the longest stack the dialog has
    // to carry.
    const string TallBlueprintName = "Layer Smoke Tall";

    /// <summary>
    /// Each tuple is one harness run in RunCase: a desktop size, then two mobile sizes that swap
    /// width and height. Mobile false is what turns on the rail-clearance check.
    /// </summary>
    private static readonly (string Id, int Width, int Height, bool Mobile)[] Cases =
    [
        ("desktop", 1280, 720, false),
        ("portrait", 1080, 2340, true),
        ("landscape", 2340, 1080, true),
    ];

    /// <summary>
    /// Set in _Ready before Run starts; Shot combines every screenshot name with it.
    /// </summary>
    private string _outDir = "";

    /// <summary>
    /// Whole-argument match against the user args, so a variant such as the flag with "=1" appended
    /// does not count; IndexOf gives -1 when the flag is absent.
    /// </summary>
    public static bool Requested =>
        System.Array.IndexOf(OS.GetCmdlineUserArgs(), "--layer-visibility-smoke") >= 0;

    public override void _Ready()
    {
        // Blueprints are written through BlueprintStore below, so without a scratch root the run
        // quits with code 2 before anything is saved.
        if (!UiInspectionHarness.HasScratchDataRoot())
        {
            GD.PrintErr("--layer-visibility-smoke needs a DEBUG session with a scratch RF_DATA_ROOT");
            // Exit code 2 marks this refused start, apart from 1 for a failed expectation.
            GetTree().Quit(2);
            return;
        }
        // Screenshots land in a layer_smoke folder under the data root; CreateDirectory does
        // nothing if it already exists.
        _outDir = System.IO.Path.Combine(AppPaths.Root, "layer_smoke");
        System.IO.Directory.CreateDirectory(_outDir);

        // The host window lets real mouse clicks pass through it and cannot take focus; the run
        // drives it with the events it sends itself.
        Window host = GetWindow();
        host.MousePassthrough = true;
        host.Unfocusable = true;
        // Not awaited: _Ready returns at once and Run carries on across later frame signals,
        // catching its own exceptions.
        Run();
    }

    private async Task Run()
    {
        // Stays 0 unless some step throws.
        int exitCode = 0;
        try
        {
            // Switched on before any blueprint is saved or opened, so every case below loads its
            // tanks with this setting on.
            Bootstrap.Instance.Settings.CheatPartClipping = true;
            // Both blueprints go into the scratch store by name; the harness request later names
            // the one to load.
            new BlueprintStore().Save(Craft());
            new BlueprintStore().Save(TallCraft());
            // Ten frames pass after saving before the first builder is requested.
            await Frames(10);

            // Cases run one after another; the first throw skips the rest, the tall case and the
            // narrow case included.
            foreach ((string id, int width, int height, bool mobile) in Cases)
                await RunCase(id, width, height, mobile);
            await RunTallCase();
            await RunNarrowCase();
            // Reached only when every case returned without throwing.
            GD.Print("LAYER_VISIBILITY_SMOKE_PASS true");
        }
        catch (System.Exception exception)
        {
            // The exception message is the Expect text that failed, or the harness or lookup
            // error.
            GD.PrintErr(exception);
            // The pass line is printed on both paths, with false here, so the log always carries a
            // verdict.
            GD.Print("LAYER_VISIBILITY_SMOKE_PASS false");
            exitCode = 1;
        }
        // Runs after a pass and after a failure; the null-conditional skips it when no harness
        // instance exists.
        UiInspectionHarness.Instance?.EndInspection();
        // Quits with 0 on a full pass and 1 after any caught exception.
        GetTree().Quit(exitCode);
    }

    /// <summary>
    /// Every tank is a fuel_tank; width and height are in metres, the position in grid cells, and
    /// Layer is the draw layer the tests hide, restack and merge.
    /// </summary>
    private static GridPart Tank(string id, double w, double h, int x, int y, int layer) => new()
    {
        InstanceId = id,
        CatalogId = "fuel_tank",
        WidthMetres = w,
        HeightMetres = h,
        GridX = x,
        GridY = y,
        Layer = layer,
    };

    /// <summary>
    /// Layers -1, 0, 1 and 2, which RunCase expects to list top first as Front 2, Front 1, Main and
    /// Back 1.
    /// </summary>
    private static GridBlueprint Craft() => new()
    {
        Name = BlueprintName,
        Parts =
        [
            Tank("back", 3.6, 1.8, -9, 0, -1),
            Tank("main", 1.6, 0.8, -4, 2, 0),
            Tank("front1", 2.4, 1.2, -6, 1, 1),
            Tank("front2", 1.6, 0.4, -4, 3, 2),
        ],
    };

    /// <summary>
    /// Twenty stacked tanks, one per layer from -10 to 9, so the dialog's
    /// rows have to scroll.
    /// </summary>
    private static GridBlueprint TallCraft() => new()
    {
        Name = TallBlueprintName,
        Parts = Enumerable.Range(0, 20)
            .Select(n => Tank($"t{n}", 1.6, 0.4, -4, n * 2, n - 10))
            .ToList(),
    };

    /// <summary>
    /// LAYERS on a stack twenty layers deep, where the rows overflow the list.
    /// </summary>
    private async Task RunTallCase()
    {
        // Desktop size, but with the twenty-layer blueprint.
        await OpenBuilder("tall", 1280, 720, mobile: false, TallBlueprintName);
        // The direct cast throws if the current scene is not the builder.
        BuilderController builder = ((BuilderScene)GetTree().CurrentScene).Controller;

        // Press toggles the key and emits Pressed, as a click would.
        Press(Read<Button>(builder, "_layersFab"));
        await Frames(10);
        // Panel returns null when neither the LAYERS dialog nor the dock is open, which ends the
        // case here.
        UiModal layers = (UiModal)(Panel(builder) ?? throw new System.InvalidOperationException("tall: LAYERS did not open"));

        // Every layer has a row — the list scrolls, it does not drop any.
        Expect(RowNames(layers).Count == 20, "tall: twenty rows");

        // The card never runs off the canvas.
        Rect2 canvasHost = Read<Control>(builder, "_canvasHost").GetGlobalRect();
        // Growing the canvas rect by one pixel allows for rounding at the card's edges.
        Expect(canvasHost.Grow(1f).Encloses(layers.CardRect),
            $"tall: the card {layers.CardRect} stays inside the canvas {canvasHost}, above the palette");

        // The rows scroll inside the card.
        Expect(layers.Scroll.GetVScrollBar().MaxValue > layers.Scroll.Size.Y, "tall: the rows scroll inside the card");
        // Taken after the checks, so a saved picture means they held.
        await Shot("tall_1_many_layers");

        // One line per finished case, so the log shows how far a failing run got.
        GD.Print("LAYER_VISIBILITY_CASE_PASS tall");
    }

    /// <summary>
    /// LAYERS with LAYER SETTINGS over it in a narrow window: the two cards
    /// must not overlap and both must fit the window.
    /// </summary>
    private async Task RunNarrowCase()
    {
        // 480 pixels wide leaves little room beside LAYERS, which is what makes the two cards
        // contend.
        await OpenBuilder("narrow", 480, 900, mobile: false, BlueprintName);
        BuilderController builder = ((BuilderScene)GetTree().CurrentScene).Controller;

        Press(Read<Button>(builder, "_layersFab"));
        await Frames(10);
        // LAYERS must be open first, because LAYER SETTINGS is reached through a row's More key.
        UiModal layers = (UiModal)(Panel(builder) ?? throw new System.InvalidOperationException("narrow: LAYERS did not open"));

        // Opens the settings of the Main row.
        await OpenSettings(Row(layers, "Main"));
        await Frames(10);
        // FindNamed returns the last visible node with that name, so a hidden leftover dialog is
        // not picked.
        UiModal settings = FindNamed<UiModal>(GetTree().Root, "LayerSettingsDialog")
            ?? throw new System.InvalidOperationException("narrow: no layer settings");
        // One pixel of slack on the window rect, as in the other fit checks.
        Rect2 viewport = settings.GetViewportRect().Grow(1f);
        Expect(!settings.CardRect.Intersects(layers.CardRect),
            $"narrow: LAYER SETTINGS {settings.CardRect} leaves the LAYERS card {layers.CardRect} clear");
        Expect(viewport.Encloses(settings.CardRect) && viewport.Encloses(layers.CardRect),
            $"narrow: both cards fit the window");
        await Shot("narrow_1_layer_settings");

        // Closes the settings dialog so the narrow case ends with only LAYERS open.
        Press(FindNamed<Button>(GetTree().Root, "LayerSettingsCancel"));
        await Frames(4);

        GD.Print("LAYER_VISIBILITY_CASE_PASS narrow");
    }

    /// <summary>
    /// Asks the harness to open the builder on a blueprint at a given size and waits until it
    /// reports ready.
    /// </summary>
    private async Task OpenBuilder(
        string id, int width, int height, bool mobile, string blueprint)
    {
        var harness = UiInspectionHarness.Instance
            ?? throw new System.InvalidOperationException("No inspection harness");
        // The anonymous object's property names become the JSON keys the harness reads; id is
        // prefixed with layers- for each run.
        harness.PrepareJson(JsonSerializer.Serialize(new
        {
            id = "layers-" + id,
            scene = "builder",
            width,
            height,
            mobile,
            blueprint,
            airbrushScale = 30,
        }));
        // Counts polled frames; with the post-increment test the wait gives up on about the 1202nd
        // frame that is not ready.
        int tries = 0;
        while (true)
        {
            // The status is read once per frame, after that frame has run.
            await Frames(1);
            string status = harness.StatusJson();
            // A plain substring test, so it matches only the compact form with no spaces around
            // the colon.
            if (status.Contains("\"state\":\"ready\""))
                break;
            // A failed state throws at once rather than waiting out the frame limit.
            if (status.Contains("\"state\":\"failed\"") || tries++ > 1200)
                throw new System.InvalidOperationException(
                    "Builder did not open for " + id + ": " + status);
        }
        // Four more frames after ready before the caller looks at the scene.
        await Frames(4);
    }

    /// <summary>
    /// The main script for one screen case: it requests the four-tank blueprint, then walks through
    /// hide, ONLY, SHOW ALL and HIDE ALL, placement, selection keys, restack drag, delete, rename,
    /// opacity, merge and Part Settings. Most steps put the blueprint and visibility back, by Undo,
    /// ShowAllLayers or a second press, so the next step starts from the four tanks, all shown.
    /// </summary>
    private async Task RunCase(string id, int width, int height, bool mobile)
    {
        var harness = UiInspectionHarness.Instance
            ?? throw new System.InvalidOperationException("No inspection harness");
        // Same request shape as OpenBuilder, with the four-tank blueprint fixed.
        harness.PrepareJson(JsonSerializer.Serialize(new
        {
            id = "layers-" + id,
            scene = "builder",
            width,
            height,
            mobile,
            blueprint = BlueprintName,
            airbrushScale = 30,
        }));
        // Same frame-limited poll as in OpenBuilder.
        int tries = 0;
        while (true)
        {
            await Frames(1);
            string status = harness.StatusJson();
            if (status.Contains("\"state\":\"ready\""))
                break;
            if (status.Contains("\"state\":\"failed\"") || tries++ > 1200)
                throw new System.InvalidOperationException(
                    "Builder did not open for " + id + ": " + status);
        }
        // The as-cast gives null for any other scene, which turns into a named error.
        var builder = GetTree().CurrentScene as BuilderScene
            ?? throw new System.InvalidOperationException("Not in the builder for " + id);
        var controller = builder.Controller;
        // The canvas is a private field; its own controller answers the picks below.
        var canvas = Read<GridCanvas>(controller, "_canvas");

        // The part under a fixed cell of the canvas, as a click would find it.
        string? PickedLabel() =>
            canvas.Controller.DevPartAt(canvas.DevCellToViewport(new Vector2(0f, 4f)));

        // Visibility is asked per part, via the part object looked up by instance id, not per
        // layer number.
        bool HiddenLabel(string part) =>
            controller.IsPartHidden(controller.Blueprint.ByInstanceId(part));

        // Lets the freshly opened scene settle before the first pick.
        await Frames(4);

        // The top layer under the cursor is what catches the pick.
        Expect(PickedLabel() == "front2",
            id + ": the top layer is picked while all show");

        // The LAYERS key opens the panel and stays lit while it is up.
        Press(Read<Button>(controller, "_layersFab"));
        // Six frames give the panel time to build its rows.
        await Frames(6);
        // Accepts LAYERS as a dialog or as a dock, whichever Panel finds open.
        Control panel = Panel(controller) ?? throw new System.InvalidOperationException(id + ": LAYERS did not open");
        var rows = RowNames(panel);
        // Rows list the front-most layer first: layer 2 as Front 2, 1 as Front 1, 0 as Main and -1
        // as Back 1.
        var expected = new[] { "Front 2", "Front 1", "Main", "Back 1" };
        Expect(rows.SequenceEqual(expected),
            id + ": rows are " + string.Join(", ", rows));
        // Lit because Press toggled it on and the panel is still up.
        Expect(Read<Button>(controller, "_layersFab").ButtonPressed, id + ": the LAYERS key is lit while open");
        // Checks the card and each visible button in it against the viewport.
        CheckInsideViewport(panel, id);
        // The rail check runs only for the desktop case.
        if (!mobile)
            CheckClearOfRail(controller, ((UiModal)panel).CardRect, id);
        await Shot(id + "_1_all_layers");

        // The eye hides the top layer: the click finds the layer behind it,
        // and a hidden part leaves the selection.
        controller.Select("front2");
        // front2 is selected first, so the check below can see hiding drop it from the selection.
        Press(RowEye(panel, "Front 2"));
        await Frames(2);
        Expect(HiddenLabel("front2"),
            id + ": the eye hid Front 2");
        // Selection must now be empty, since front2 was its only member.
        Expect(controller.SelectedInstanceIds.Count == 0,
            id + ": hidden part left the selection");
        Expect(PickedLabel() == "front1",
            id + ": the pick reaches Front 1");

        // One more layer down.
        Press(RowEye(panel, "Front 1"));
        await Frames(2);
        Expect(PickedLabel() == "main",
            id + ": the pick reaches Main");
        // Selection here goes straight through the controller, not the canvas.
        controller.Select("main");
        Expect(controller.SelectedInstanceIds.Contains("main"),
            id + ": the buried part is selectable");
        await Frames(4);
        await Shot(id + "_2_front_layers_hidden");

        // Select All and the lasso skip what cannot be seen.
        Call(controller, "SelectAllParts");
        // Same ignores order; with layers 2 and 1 hidden only back and main remain.
        Expect(Same(controller.SelectedInstanceIds, new[] { "back", "main" }),
            id + ": Select All skips hidden parts");
        // A box from cell -50 to 50 on both axes, wide enough to take in all four tanks, in
        // Replace mode.
        controller.LassoPartsWithinCells(-50d, -50d, 50d, 50d, BuilderLassoMode.Replace);
        Expect(Same(controller.SelectedInstanceIds, new[] { "back", "main" }),
            id + ": the lasso skips hidden parts");

        // The H key hides the selected layer; Alt+H shows every layer.
        controller.Select("main");
        // KeyPress sends press then release for H into the viewport, then waits two frames.
        await KeyPress(Key.H);
        // With main hidden as well, the selection empties again.
        Expect(HiddenLabel("main") && controller.SelectedInstanceIds.Count == 0,
            id + ": H hid the selected layer");
        // Only Back 1 is still shown, so it catches the pick.
        Expect(PickedLabel() == "back",
            id + ": the pick reaches Back 1");
        // Same key with Alt held.
        await KeyPress(Key.H, alt: true);
        // With every layer back, the top tank front2 takes the pick again.
        Expect(!controller.AnyLayerHidden && PickedLabel() == "front2",
            id + ": Alt+H brings every layer back");

        // Selecting a part on a hidden layer shows its layer.
        controller.SetLayerHidden(1, true);
        // Layer 1 was hidden just before, so this selection has to show it.
        controller.Select("front1");
        Expect(!HiddenLabel("front1") && controller.SelectedInstanceIds.Contains("front1"),
            id + ": selecting a hidden part shows its layer");
        // Select(null) clears the selection before Main is hidden for the placement check.
        controller.Select(null);
        // Hides Main so the placement below lands with a layer hidden.
        controller.SetLayerHidden(0, true);

        // Placing onto a hidden layer shows it.
        int countBefore = controller.Blueprint.Parts.Count;
        // Looked up by its exact parameter list (string, int, int, (int, bool)?, GridPart); the
        // null-forgiving operator means a changed signature fails at Invoke.
        var place = typeof(BuilderController).GetMethod("TryPlaceCatalogAt",
            Private,
            null,
            new[] { typeof(string), typeof(int), typeof(int), typeof((int, bool)?), typeof(GridPart) },
            null)!;
        // Arguments are the catalog id, grid cell 20,0, and null for the last two; Invoke returns
        // the boxed bool.
        Expect((bool)place.Invoke(controller, ["fuel_tank", 20, 0, null, null])!,
            id + ": a part was placed");
        // After the placement no layer is hidden any more, Main included.
        Expect(controller.Blueprint.Parts.Count > countBefore && !controller.AnyLayerHidden,
            id + ": placing onto a hidden layer shows it");
        // Undo is private or public and parameterless, so it goes through Call.
        Call(controller, "Undo");
        Expect(controller.Blueprint.Parts.Count == countBefore,
            id + ": undo removes the placed part");
        // ONLY on Back 1 hides every other layer.
        Press(RowOnly(panel, "Back 1"));
        await Frames(2);
        Expect(HiddenLabel("front2") && HiddenLabel("front1")
                && HiddenLabel("main") && !HiddenLabel("back"),
            id + ": ONLY left Back 1 alone");
        // The ONLY key on the solo row shows as pressed.
        Expect(RowOnly(panel, "Back 1").ButtonPressed,
            id + ": ONLY is lit on the solo layer");
        // The same key reads SHOW ALL while any layer is hidden and HIDE ALL when none is.
        Expect(Read<Button>(controller, "_layersShowAll").Text == "SHOW ALL",
            id + ": with layers hidden the key reads SHOW ALL");
        await Frames(4);
        await Shot(id + "_3_only_back");

        // ONLY again shows every layer.
        Press(RowOnly(panel, "Back 1"));
        // Pressing ONLY a second time on the solo row undoes the solo.
        await Frames(2);
        Expect(!controller.AnyLayerHidden,
            id + ": ONLY again shows every layer");
        // Read once and kept: the same button is checked, pressed and checked again below.
        var showHide = Read<Button>(controller, "_layersShowAll");
        // Two more frames before reading the key's text, which changes once no layer is hidden.
        await Frames(2);
        Expect(showHide.Text == "HIDE ALL" && !showHide.Disabled,
            id + ": with every layer shown the key reads HIDE ALL");
        await Shot(id + "_3b_hide_all_key");
        // HIDE ALL hides every layer, so the pick at the test cell finds nothing and returns null.
        Press(showHide);
        await Frames(2);
        Expect(HiddenLabel("front2") && HiddenLabel("front1")
                && HiddenLabel("main") && HiddenLabel("back")
                && PickedLabel() == null && showHide.Text == "SHOW ALL",
            id + ": HIDE ALL hid every layer and the key reads SHOW ALL");
        // Same button, now reading SHOW ALL.
        Press(showHide);
        await Frames(2);
        Expect(!controller.AnyLayerHidden && showHide.Text == "HIDE ALL",
            id + ": SHOW ALL brought them back");

        // Placing with only Back 1 shown adds to that layer and leaves the
        // others hidden.
        Press(RowOnly(panel, "Back 1"));
        // Back 1 is solo again before the placement.
        await Frames(2);
        // Same call as before, at cell 20,0; the result is checked as a boxed bool.
        object? placedVisible = place.Invoke(controller, ["fuel_tank", 20, 0, null, null]);
        Expect(placedVisible is bool ok && ok, id + ": a part was placed under ONLY");
        // The new part is taken as the last entry in Parts.
        var newPartVisible = controller.Blueprint.Parts[^1];
        // Layer -1 means it joined the only shown layer, and Main still reports hidden.
        Expect(newPartVisible.Layer == -1 && controller.IsPartHidden(controller.Blueprint.ByInstanceId("main")),
            id + ": the new part went on Back 1 and the other layers stayed hidden");
        // The hint label is shown while placement goes to a solo layer.
        Expect(Read<Label>(controller, "_layersPlacementHint").Visible,
            id + ": LAYERS says where new parts go");
        // Undo drops the part, then ONLY again ends the solo.
        Call(controller, "Undo");
        Press(RowOnly(panel, "Back 1"));
        await Frames(2);
        // Same count as before the first placement, with every layer shown.
        Expect(!controller.AnyLayerHidden && controller.Blueprint.Parts.Count == countBefore,
            id + ": back to the four tanks");

        // A selected part brings its layer keys into the dialog.
        controller.Select("main");
        // Four frames let the selection row appear in LAYERS.
        await Frames(4);
        var selection = Read<Control>(controller, "_layersSelection");
        // The label names the selected part's layer.
        Expect(selection.Visible && Read<Label>(controller, "_layersSelectionLabel").Text == "Selection: Main",
            id + ": LAYERS shows the selection's layer");
        await Shot(id + "_4_selection_keys");
        // FindChild searches recursively and, with owned false, also matches nodes created in
        // code.
        Press((Button)selection.FindChild("LayerForward", true, false)!);
        await Frames(2);
        // Forward moves main from layer 0 to layer 1.
        Expect(controller.Blueprint.ByInstanceId("main").Layer == 1,
            id + ": the LAYERS forward key moved the part");
        // Undo puts main back on 0, then clearing the selection should hide the selection keys.
        Call(controller, "Undo");
        controller.Select(null);
        await Frames(2);
        Expect(!selection.Visible && controller.Blueprint.ByInstanceId("main").Layer == 0,
            id + ": the selection keys leave with the selection");

        // To back and to front move a lone part past the whole stack.
        placedVisible = place.Invoke(controller, ["fuel_tank", 30, 0, null, null]);
        // Cell 30,0, placed while every layer shows.
        Expect(placedVisible is bool placed2 && placed2, id + ": a lone part was placed on Main");
        // The last part is the one just placed.
        var lonePart = controller.Blueprint.Parts[^1].InstanceId;
        controller.Select(lonePart);
        await Frames(2);
        // To back puts it on -2, one below the lowest layer Back 1 at -1.
        Press((Button)selection.FindChild("LayerToBack", true, false)!);
        await Frames(2);
        Expect(controller.Blueprint.ByInstanceId(lonePart).Layer == -2,
            id + ": to back put the lone part below Back 1");
        // To front puts it on 3, one above the highest layer Front 2 at 2.
        Press((Button)selection.FindChild("LayerToFront", true, false)!);
        await Frames(2);
        Expect(controller.Blueprint.ByInstanceId(lonePart).Layer == 3,
            id + ": to front put it above Front 2");
        // Three undos reverse to front, to back and the placement, in that order.
        Call(controller, "Undo");
        Call(controller, "Undo");
        Call(controller, "Undo");
        controller.Select(null);
        await Frames(2);
        // Part count is back to four.
        Expect(controller.Blueprint.Parts.Count == countBefore,
            id + ": undo removes the lone part");

        // Drag Back 1 over Front 2: the dragged layer goes to the top and
        // Main keeps its layer number; undo restores the stack.
        await DragRow(Row(panel, "Back 1"), Row(panel, "Front 2"), id + "_5_restack_drag");
        // Frames for the drop to take effect.
        await Frames(4);
        // The open panel is read again after the drag before its rows are checked.
        panel = Panel(controller)!;
        // back on 3, front2 still on 2, main still on 0, so Back 1's old layer -1 is left empty.
        Expect(controller.Blueprint.ByInstanceId("back").Layer == 3
                && controller.Blueprint.ByInstanceId("front2").Layer == 2
                && controller.Blueprint.ByInstanceId("main").Layer == 0,
            id + ": the dragged layer went to the top and Main stayed Main");
        // Layer 3 lists as Front 3 and the now-empty -1 drops out, leaving four rows.
        var restacked = new[] { "Front 3", "Front 2", "Front 1", "Main" };
        Expect(RowNames(panel).SequenceEqual(restacked),
            id + ": rows after the restack are " + string.Join(", ", RowNames(panel)));
        // On layer 3 the back tank is now the top layer at the test cell.
        Expect(PickedLabel() == "back",
            id + ": the restacked tank now paints on top");
        // One undo reverses the whole drag.
        Call(controller, "Undo");
        await Frames(4);
        Expect(controller.Blueprint.ByInstanceId("back").Layer == -1,
            id + ": undo restores the stack");

        // DELETE removes every part on the layer, one undo brings them back.
        Press(RowDelete(Panel(controller)!, "Front 2"));
        // Six frames for the confirmation to appear.
        await Frames(6);
        // Found by its visible text DELETE; a hidden button with the same text is skipped.
        var confirm = FindButton(GetTree().Root, "DELETE")
            ?? throw new System.InvalidOperationException(id + ": no delete confirmation");
        // Screenshot while the confirmation is up.
        await Shot(id + "_6_delete_confirm");
        Press(confirm);
        await Frames(6);
        // Front 2 held one part, so the count drops by exactly one.
        Expect(controller.Blueprint.ByInstanceId("front2") == null && controller.Blueprint.Parts.Count == countBefore - 1,
            id + ": DELETE removed the layer's parts");
        Expect(!RowNames(Panel(controller)!).Contains("Front 2"),
            id + ": the deleted layer left the list");
        // One undo brings back the deleted part and its layer.
        Call(controller, "Undo");
        await Frames(4);
        Expect(controller.Blueprint.ByInstanceId("front2") != null,
            id + ": undo brings the layer back");

        // RENAME: a double-click on desktop, a tap on mobile.
        await ClickRow(Row(Panel(controller)!, "Front 2"), !mobile);
        // Six frames for the rename dialog.
        await Frames(6);
        // The rename field is found by name anywhere under the root window.
        var edit = FindNamed<LineEdit>(GetTree().Root, "LayerNameEdit")
            ?? throw new System.InvalidOperationException(id + ": no rename dialog");
        Expect(edit.Text == "Front 2", id + ": the rename field starts with the layer's name");
        // Typed straight into the field before the rename key is pressed.
        edit.Text = "Engines";
        await Shot(id + "_6c_rename");
        // The rename key applies the text in the field.
        Press(FindNamed<Button>(GetTree().Root, "LayerRenameButton")!);
        await Frames(6);
        // LayerNames is keyed by layer number; row 0 is the top row, layer 2.
        Expect(controller.Blueprint.LayerNames.TryGetValue(2, out var renamed)
                && renamed == "Engines" && RowNames(Panel(controller)!)[0] == "Engines",
            id + ": Front 2 is now called Engines");
        // Layer 2 already has the name, so layer 1 gets the numbered form Engines (1).
        Expect(controller.RenameLayer(1, "Engines")
                && RowNames(Panel(controller)!)[1] == "Engines (1)",
            id + ": a second Engines is numbered Engines (1)");
        await Frames(2);
        // Opens the rename dialog on the numbered row.
        await ClickRow(Row(Panel(controller)!, "Engines (1)"), !mobile);
        await Frames(6);
        var editAgain = FindNamed<LineEdit>(GetTree().Root, "LayerNameEdit")
            ?? throw new System.InvalidOperationException(id + ": no rename dialog for Engines (1)");
        // The field holds the stored base name without the number.
        Expect(editAgain.Text == "Engines",
            id + ": the rename box shows Engines, not Engines (1) (it shows '" + editAgain.Text + "')");
        // Confirms without changing the text.
        Press(FindNamed<Button>(GetTree().Root, "LayerRenameButton")!);
        await Frames(6);
        // TryGetValue leaves untouched null when layer 1 has no stored name, which fails the
        // check.
        controller.Blueprint.LayerNames.TryGetValue(1, out var untouched);
        Expect(untouched == "Engines (1)",
            id + ": an unchanged rename keeps Engines (1) (layer 1 is '" + untouched + "', names: "
                + string.Join(", ", controller.Blueprint.LayerNames.Select(n => n.Key + "=" + n.Value)) + ")");
        // A name follows its layer through a restack rather than staying with
        // the row position.
        Expect(controller.RestackLayer(0, 3) && controller.Blueprint.LayerNames.TryGetValue(-2, out var followed)
                && followed == "Engines" && RowNames(Panel(controller)!)[^1] == "Engines",
            id + ": the name follows its layer through a restack");
        // Four frames before the screenshot of the renamed rows.
        await Frames(4);
        await Shot(id + "_6d_renamed_rows");
        // Three undos take the names back; the empty LayerNames check after them holds only if the
        // unchanged rename left no undo step.
        Call(controller, "Undo");
        Call(controller, "Undo");
        Call(controller, "Undo");
        await Frames(4);
        // No stored names left, and the rows are back to their default names.
        Expect(controller.Blueprint.LayerNames.Count == 0
                && RowNames(Panel(controller)!).SequenceEqual(new[] { "Front 2", "Front 1", "Main", "Back 1" }),
            id + ": undo takes the names back");

        // LAYER SETTINGS: the opacity slider applies as it moves, DONE keeps
        // it, CANCEL puts it back, and the blueprint itself is untouched.
        var front2 = controller.Blueprint.ByInstanceId("front2");
        // The blueprint object itself, compared by reference after the opacity change.
        var before = controller.Blueprint;
        await OpenSettings(Row(Panel(controller)!, "Front 2"));
        // Six frames for the settings dialog and its slider.
        await Frames(6);
        (OpacitySlider() ?? throw new System.InvalidOperationException(id + ": no opacity slider")).Value = 0.5;
        // The slider takes effect while the dialog is still open.
        await Frames(4);
        // 0.5 converts exactly between double and float, so a plain equals works.
        Expect(controller.PartOpacity(front2) == 0.5f,
            id + ": the slider sets Front 2 to 50% as it moves");
        await Shot(id + "_6e_opacity");
        // DONE closes the dialog and keeps the value.
        Press(FindNamed<Button>(GetTree().Root, "LayerSettingsDone")!);
        await Frames(6);
        // The row's PartCount label ends with the layer's opacity percentage.
        var countText = ((Label)Row(Panel(controller)!, "Front 2").FindChild("PartCount", true, false)!).Text;
        Expect(controller.PartOpacity(front2) == 0.5f && countText.EndsWith("50%"),
            id + ": DONE keeps 50% and the row says so (" + countText + ")");
        // Same object as before, so the opacity change did not swap the blueprint.
        Expect(ReferenceEquals(before, controller.Blueprint),
            id + ": opacity leaves the rocket untouched");
        // At 50 percent Front 2 still catches the pick.
        Expect(PickedLabel() == "front2",
            id + ": a see-through layer can still be clicked");
        await Shot(id + "_6f_half_opaque");
        await OpenSettings(Row(Panel(controller)!, "Front 2"));
        await Frames(6);
        // Moves the slider from 50 to 30 percent.
        OpacitySlider()!.Value = 0.3;
        await Frames(2);
        Expect(controller.PartOpacity(front2) == 0.3f, id + ": the slider moves again");
        // CANCEL closes the dialog without keeping the move.
        Press(FindNamed<Button>(GetTree().Root, "LayerSettingsCancel")!);
        await Frames(6);
        // 50 percent comes back.
        Expect(controller.PartOpacity(front2) == 0.5f,
            id + ": CANCEL puts 50% back");

        // 0% hides the layer; up from 0% shows it again.
        controller.SetLayerOpacity(2, 1f);
        // Reopened on Front 2, after opacity was put back to full.
        await OpenSettings(Row(Panel(controller)!, "Front 2"));
        await Frames(6);
        // 0 percent should hide the layer outright.
        OpacitySlider()!.Value = 0.0;
        await Frames(2);
        // With Front 2 hidden the pick falls through to Front 1.
        Expect(HiddenLabel("front2") && PickedLabel() == "front1",
            id + ": 0% hides Front 2 and the pick reaches Front 1");
        await Shot(id + "_6g_zero_hides");
        // Moving off zero shows the layer again at the new value.
        OpacitySlider()!.Value = 0.4;
        await Frames(2);
        // 0.4 also reads back exactly as 0.4f.
        Expect(!HiddenLabel("front2") && controller.PartOpacity(front2) == 0.4f,
            id + ": up from 0% shows it at 40%");
        // DONE keeps a slider that ended at 0%.
        OpacitySlider()!.Value = 0.0;
        // Two frames with the slider at zero before DONE.
        await Frames(2);
        // DONE is pressed with the slider at zero.
        Press(FindNamed<Button>(GetTree().Root, "LayerSettingsDone")!);
        await Frames(6);
        // Front 2 stays hidden after DONE.
        Expect(HiddenLabel("front2"),
            id + ": DONE at 0% keeps Front 2 hidden");
        // Showing the layer through its eye.
        controller.SetLayerHidden(2, false);
        // Showing by eye restores full opacity, not the last non-zero value.
        Expect(controller.PartOpacity(front2) == 1f,
            id + ": its eye brings it back fully opaque");

        // SELECT ALL PARTS in the layer settings selects the layer's parts
        // and closes the settings.
        controller.Select(null);
        // Opens the settings on the Front 1 row.
        await OpenSettings(Row(Panel(controller)!, "Front 1"));
        await Frames(6);
        // Selects every part on the layer.
        Press(FindNamed<Button>(GetTree().Root, "LayerSelectParts")!);
        await Frames(6);
        // Passes when no settings dialog is found or it is hidden; if a visible one is bound to
        // strayDialog, it must be a UiModal that is closing.
        Expect(Same(controller.SelectedInstanceIds, new[] { "front1" })
                && (FindNamed<Control>(GetTree().Root, "LayerSettingsDialog") is not { Visible: true } strayDialog
                    || strayDialog is UiModal { IsClosing: true }),
            id + ": SELECT ALL PARTS selected Front 1's part and closed the settings");
        // Cleared so the merge starts with nothing selected.
        controller.Select(null);

        // MERGE VISIBLE stacks the shown layers into Main, undo splits them.
        controller.SetLayerHidden(-1, true);
        // Back 1 is now hidden, leaving three layers shown.
        await Frames(2);
        // Read by private field; its Visible flag is what is tested.
        var merge = Read<Button>(controller, "_layersMerge");
        // Three shown layers (Front 2, Front 1, Main) make a merge possible.
        Expect(merge.Visible, id + ": MERGE VISIBLE shows with three layers shown");
        await Shot(id + "_6b_merge_visible");
        // Pressing merge moves the shown parts onto layer 0.
        Press(merge);
        await Frames(4);
        // front2 and front1 go to 0; hidden back keeps -1.
        Expect(controller.Blueprint.ByInstanceId("front2").Layer == 0
                && controller.Blueprint.ByInstanceId("front1").Layer == 0
                && controller.Blueprint.ByInstanceId("back").Layer == -1,
            id + ": the shown layers merged into Main and hidden Back 1 stayed");
        // Only the two remaining layers are listed.
        Expect(RowNames(Panel(controller)!).SequenceEqual(new[] { "Main", "Back 1" }),
            id + ": rows after the merge are " + string.Join(", ", RowNames(Panel(controller)!)));
        // Only Main is shown now, so the merge key hides itself.
        Expect(!Read<Button>(controller, "_layersMerge").Visible,
            id + ": with one layer shown there is nothing to merge");
        // Undo splits the layers again, then ShowAllLayers brings back Back 1.
        Call(controller, "Undo");
        controller.ShowAllLayers();
        await Frames(4);
        // front2 is back on layer 2.
        Expect(controller.Blueprint.ByInstanceId("front2").Layer == 2,
            id + ": undo splits the merge again");

        // Part Settings carries a hide key, and on desktop LAYERS stays open
        // beside it.
        controller.SetLayerHidden(2, true);
        // front1 is selected while layer 2 is hidden.
        controller.Select("front1");
        // Opens Part Settings for the selection.
        Press(Read<Button>(controller, "_partSettingsFab"));
        // Eight frames for the popup and, on desktop, the LAYERS card to settle beside it.
        await Frames(8);
        // The popup is read through its private field.
        var settings = Read<Control>(controller, "_partSettingsPopup");
        // Hide key is looked up by name inside the popup.
        Expect(settings.FindChild("LayerHide", true, false) is Button,
            id + ": Part Settings has the hide key");
        // On mobile LAYERS is not expected to stay open here.
        if (!mobile)
        {
            // The as-cast gives null if the open panel is not a UiModal.
            var layersCard = Panel(controller) as UiModal;
            Expect(layersCard != null,
                id + ": LAYERS stays open beside Part Settings");
            // The card and the Part Settings popup must not overlap.
            Expect(!layersCard!.CardRect.Intersects(settings.GetGlobalRect()),
                id + ": LAYERS leaves the Part Settings dock clear");
            // Rail check with the moved card.
            CheckClearOfRail(controller, layersCard.CardRect, id);
        }
        await Shot(id + "_7_part_settings");
        // Pressing the hide key in Part Settings.
        Press((Button)settings.FindChild("LayerHide", true, false)!);
        await Frames(4);
        // Hides Front 1 and clears the selection it held.
        Expect(HiddenLabel("front1")
                && controller.SelectedInstanceIds.Count == 0,
            id + ": the Part Settings key hid the layer");

        // The closed LAYERS key tells you when something is hidden.
        var fab = Read<Button>(controller, "_layersFab");
        // A second press of the Part Settings key closes it.
        Press(Read<Button>(controller, "_partSettingsFab"));
        // If LAYERS is still open, the L key closes it.
        if (Panel(controller) != null)
            await KeyPress(Key.L);
        // Six frames for the closing to finish.
        await Frames(6);
        // With layers 2 and 1 hidden the closed key shows the eye-off icon and is not lit.
        Expect(Panel(controller) == null && !fab.ButtonPressed && fab.Text == LucideIcons.EyeOff,
            id + ": the closed LAYERS key shows a layer is hidden");
        await Shot(id + "_8_closed_with_hidden_layer");
        // Showing all layers again before the final check.
        controller.ShowAllLayers();
        // Plain eye icon once no layer is hidden.
        Expect(fab.Text == LucideIcons.Eye,
            id + ": the LAYERS key reads plain once every layer shows");

        // Printed only after every step of the case passed.
        GD.Print("LAYER_VISIBILITY_CASE_PASS ", id);
    }

    /// <summary>
    /// Returns the open LAYERS container, dialog or dock, or null.
    /// </summary>
    private static Control? Panel(BuilderController builder)
    {
        // Either counts: LAYERS opens as a dialog or as a dock.
        var dialog = ReadOrNull<UiModal>(builder, "_layersDialog");
        // A dialog that is closing counts as not open.
        if (dialog != null && !dialog.IsClosing)
            return dialog;
        // Same test for the dock.
        var dock = ReadOrNull<BuilderInspectorDock>(builder, "_layersDock");
        if (dock != null && !dock.IsClosing)
            return dock;
        return null;
    }

    /// <summary>
    /// Row order is the child order of LayerRows; each row must hold a Label named LayerName or the
    /// cast throws.
    /// </summary>
    private static List<string> RowNames(Control panel) =>
        panel.FindChild("LayerRows", true, false)!.GetChildren(false)
            .Cast<Node>()
            .Select(row => ((Label)row.FindChild("LayerName", true, false)!).Text)
            .ToList();

    /// <summary>
    /// First throws when no row has that name.
    /// </summary>
    private static Node Row(Control panel, string name) =>
        panel.FindChild("LayerRows", true, false)!.GetChildren(false)
            .Cast<Node>()
            .First(row => ((Label)row.FindChild("LayerName", true, false)!).Text == name);

    /// <summary>
    /// The named child keys under a row: Eye, Only and Delete.
    /// </summary>
    private static Button RowEye(Control panel, string name) =>
        (Button)Row(panel, name).FindChild("Eye", true, false)!;

    private static Button RowOnly(Control panel, string name) =>
        (Button)Row(panel, name).FindChild("Only", true, false)!;

    private static Button RowDelete(Control panel, string name) =>
        (Button)Row(panel, name).FindChild("Delete", true, false)!;

    /// <summary>
    /// The last visible node of type <typeparamref name="T"/> carrying
    /// <paramref name="name"/>; nodes that are not canvas items always count.
    /// </summary>
    private static T? FindNamed<T>(Node root, string name) where T : Node
    {
        // Later matches overwrite earlier ones, so the last hit in FindChildren order wins.
        T? found = null;
        // Recursive, and owned false so nodes created in code are matched too.
        foreach (Node node in root.FindChildren(name, "", true, false))
        {
            // Non-canvas nodes count; canvas items count only when visible in the tree.
            if (node is T wanted && (node is not CanvasItem item || item.IsVisibleInTree()))
                found = wanted;
        }
        return found;
    }

    /// <summary>
    /// A single left click on a list row, or a real double-click.
    /// </summary>
    private async Task ClickRow(Node row, bool doubleClick)
    {
        // Wait out a blocking or closing LAYER SETTINGS dialog first.
        for (int tries = 0;
             (UiModal.IsBlockingInput || FindNamed<Control>(GetTree().Root, "LayerSettingsDialog") != null)
                 && tries < 2 * 60;
             tries++)
            await Frames(1);

        // The list must not scroll under the click.
        var heldStill = HoldListStill(row);
        // The try keeps the list's drag switched back on even if the click throws.
        try
        {
            // The actual press and release sequence.
            await ClickRowNow(row, doubleClick);
        }
        finally
        {
            // Only a list that HoldListStill switched off is switched back on.
            if (heldStill != null)
                heldStill.DragEnabled = true;
        }
    }

    /// <summary>The DragScroll a row sits in, switched off — or null.</summary>
    private static DragScroll? HoldListStill(Node row)
    {
        // Walks up from the row and stops at the nearest ancestor DragScroll that still has drag
        // on; ones already off are passed over.
        for (Node? node = row.GetParent(); node != null; node = node.GetParent())
        {
            if (node is DragScroll list && list.DragEnabled)
            {
                // Switched off here; the caller switches it back on.
                list.DragEnabled = false;
                return list;
            }
        }
        return null;
    }

    private async Task ClickRowNow(Node row, bool doubleClick)
    {
        // Global rect in viewport coordinates; the root's final transform turns the point into
        // window coordinates for Input.ParseInputEvent.
        var globalRect = ((Control)row).GetGlobalRect();
        // 40 percent across and vertically centred: a row at x 100 and 300 wide is clicked at x
        // 220.
        var at = GetTree().Root.GetFinalTransform() * new Vector2(
            globalRect.Position.X + globalRect.Size.X * 0.4f,
            globalRect.GetCenter().Y);

        // One mouse button event at the fixed point; the mask shows the left button only while
        // pressed.
        void Click(bool pressed, bool twice)
        {
            // The same point is used for Position and GlobalPosition.
            var button = new InputEventMouseButton
            {
                ButtonIndex = MouseButton.Left,
                Pressed = pressed,
                DoubleClick = twice,
                Position = at,
                GlobalPosition = at,
                ButtonMask = pressed ? MouseButtonMask.Left : default,
            };
            // Fed in as if it came from the window.
            Input.ParseInputEvent(button);
        }
        // Mouse motion over the row each frame, with the button held or not.
        async Task Gap(int frames, bool pressed)
        {
            // One motion event per frame keeps the pointer over the row.
            for (int i = 0; i < frames; i++)
            {
                Input.ParseInputEvent(new InputEventMouseMotion
                {
                    Position = at,
                    GlobalPosition = at,
                    ButtonMask = pressed ? MouseButtonMask.Left : default,
                });
                // One frame per motion event.
                await Frames(1);
            }
        }

        // Hover one frame first, then press, hold two frames, release, rest two frames.
        await Gap(1, pressed: false);
        // Press without the double-click flag.
        Click(pressed: true, twice: false);
        await Gap(2, pressed: true);
        Click(pressed: false, twice: false);
        // Two idle frames after the release.
        await Gap(2, pressed: false);
        // A single click ends here.
        if (!doubleClick)
            return;
        // The second press of a double-click carries DoubleClick itself.
        Click(pressed: true, twice: true);
        // Held two frames, as on the first press.
        await Gap(2, pressed: true);
        Click(pressed: false, twice: false);
        // Two idle frames after the second release.
        await Gap(2, pressed: false);
    }

    /// <summary>
    /// Opens a layer's settings dialog from its row, after waiting out a
    /// settings dialog that is still open.
    /// </summary>
    private async Task OpenSettings(Node row)
    {
        // Waits up to 120 frames for any earlier settings dialog to vanish, then presses More
        // anyway.
        for (int tries = 0; FindNamed<Control>(GetTree().Root, "LayerSettingsDialog") != null && tries < 2 * 60; tries++)
            await Frames(1);
        // Each row carries a More key that opens its settings.
        Press((Button)row.FindChild("More", true, false)!);
    }

    private HSlider? OpacitySlider()
    {
        // Last visible node named LayerOpacity, then the first HSlider anywhere under it; null if
        // either is missing.
        var dialog = FindNamed<Control>(GetTree().Root, "LayerOpacity");
        // Searched by class name HSlider, then filtered by type.
        return dialog?.FindChildren("*", "HSlider", true, false).OfType<HSlider>().FirstOrDefault();
    }

    /// <summary>
    /// Unlike FindNamed this returns the first visible match, by exact button text.
    /// </summary>
    private static Button? FindButton(Node root, string text)
    {
        foreach (Node node in root.FindChildren("*", "Button", true, false))
        {
            // Hidden buttons with the same text are skipped.
            if (node is Button button && button.Text == text && button.IsVisibleInTree())
                return button;
        }
        return null;
    }

    /// <summary>
    /// Grabs a row and moves it over another, the way a player drags, holds
    /// until the reorder takes and screenshots mid-drag.
    /// </summary>
    private async Task DragRow(Node row, Node over, string shot)
    {
        // The list is held still during the drag, as during a click.
        var heldStill = HoldListStill(row);
        // The IsInstanceValid check skips switching drag back on if the list node has been freed
        // by then.
        try { await DragRowNow(row, over, shot); }
        finally { if (heldStill != null && GodotObject.IsInstanceValid(heldStill)) heldStill.DragEnabled = true; }
    }

    private async Task DragRowNow(Node row, Node over, string shot)
    {
        // Both rects are read before any input is sent.
        var rowRect = ((Control)row).GetGlobalRect();
        var overRect = ((Control)over).GetGlobalRect();
        // The drag starts at the centre of the dragged row.
        var start = new Vector2(
            rowRect.Position.X + rowRect.Size.X * 0.5f,
            rowRect.GetCenter().Y);
        // It ends 20 percent down from the target row's top: a row at y 100 and 40 tall gives y
        // 108.
        var end = new Vector2(start.X, overRect.Position.Y + overRect.Size.Y * 0.2f);
        // Turns viewport points into window coordinates for every event below.
        var toWindow = GetTree().Root.GetFinalTransform();

        // Every event goes through Input.ParseInputEvent.
        static void Send(InputEvent input) => Input.ParseInputEvent(input);

        // Motion with the left button held.
        InputEventMouseMotion Motion(Vector2 at) => new()
        {
            Position = toWindow * at,
            GlobalPosition = toWindow * at,
            ButtonMask = MouseButtonMask.Left,
        };

        // Hover at the start point without the button first.
        Send(new InputEventMouseMotion
        {
            Position = toWindow * start,
            GlobalPosition = toWindow * start,
        });
        await Frames(1);
        // Press at the start point.
        Send(new InputEventMouseButton
        {
            ButtonIndex = MouseButton.Left,
            Pressed = true,
            Position = toWindow * start,
            GlobalPosition = toWindow * start,
            ButtonMask = MouseButtonMask.Left,
        });
        // A player holds the row still before they drag.
        var pressed = Time.GetTicksMsec();
        // Holds still for 520 ms of real time, not a frame count, sending a motion each frame.
        while (Time.GetTicksMsec() - pressed < 520UL)
        {
            Send(Motion(start));
            await Frames(1);
        }
        // Sixteen equal steps toward the end, one per frame; the screenshot comes after step 12,
        // three quarters of the way.
        for (int i = 1; i <= 16; i++)
        {
            Send(Motion(start.Lerp(end, i / 16f)));
            await Frames(1);
            if (i == 12)
                await Shot(shot);
        }
        // Two more frames held at the end before release.
        for (int i = 0; i < 2; i++)
        {
            Send(Motion(end));
            await Frames(1);
        }
        // Release at the end point with no button mask.
        Send(new InputEventMouseButton
        {
            ButtonIndex = MouseButton.Left,
            Pressed = false,
            Position = toWindow * end,
            GlobalPosition = toWindow * end,
        });
        // Two frames for the drop to land.
        await Frames(2);
    }

    private static void CheckInsideViewport(Control panel, string id)
    {
        // One pixel of slack around the viewport.
        var viewport = panel.GetViewportRect().Grow(1f);
        // A UiModal is measured by its card, any other panel by its own rect.
        var scope = panel is UiModal modal ? modal.CardRect : panel.GetGlobalRect();
        Expect(viewport.Encloses(scope), $"{id}: LAYERS fits the viewport: {scope}");
        // Every visible button inside must also sit within the card, with a one-pixel margin.
        foreach (Button button in panel.FindChildren("*", "Button", true, false).Cast<Button>())
        {
            if (button.IsVisibleInTree())
                Expect(scope.Grow(1f).Encloses(button.GetGlobalRect()),
                    $"{id}: '{button.Name}' sits inside the LAYERS panel");
        }
    }

    /// <summary>
    /// The LAYERS card must cover none of the visible keys on the rail.
    /// </summary>
    private static void CheckClearOfRail(BuilderController builder, Rect2 panel, string id)
    {
        // Private column holding the rail keys.
        var rail = Read<VBoxContainer>(builder, "_fabColumn");
        // Counts the visible keys checked, so a rail with none visible fails.
        int keys = 0;
        foreach (var button in rail.FindChildren("*", "Button", true, false).Cast<Button>())
        {
            // Hidden keys cannot be covered, so they are skipped.
            if (!button.IsVisibleInTree())
                continue;
            keys++;
            // An overlap throws straight away, naming the key and its tooltip.
            if (panel.Intersects(button.GetGlobalRect()))
                throw new System.InvalidOperationException(
                    $"{id}: LAYERS covers the rail key {button.Name} {button.TooltipText}");
        }
        // At least one visible key must have been checked.
        Expect(keys > 0, $"{id}: LAYERS leaves all {keys} rail keys clear");
    }

    /// <summary>
    /// Emits Pressed directly instead of sending mouse input; toggle buttons flip their pressed
    /// state first, as a click would.
    /// </summary>
    private static void Press(Button button)
    {
        if (button.ToggleMode)
            button.ButtonPressed = !button.ButtonPressed;
        button.EmitSignal(BaseButton.SignalName.Pressed);
    }

    /// <summary>
    /// Throws when the field is null.
    /// </summary>
    private static T Read<T>(object owner, string field)
    {
        T? value = ReadOrNull<T>(owner, field);
        if (value == null)
            throw new System.InvalidOperationException("No " + field);
        return value;
    }

    /// <summary>
    /// A misspelt field name gives null from GetField, so the access then fails with a
    /// NullReferenceException instead of returning null.
    /// </summary>
    private static T? ReadOrNull<T>(object owner, string field) =>
        (T?)owner.GetType()
            .GetField(field, Private)!
            .GetValue(owner);

    /// <summary>
    /// Parameterless methods only, public or not; the return value is dropped.
    /// </summary>
    private static void Call(object owner, string method) =>
        owner.GetType().GetMethod(method,
            System.Reflection.BindingFlags.Instance
            | System.Reflection.BindingFlags.NonPublic
            | System.Reflection.BindingFlags.Public,
            null,
            System.Type.EmptyTypes,
            null)!.Invoke(owner, null);

    /// <summary>
    /// A throw ends the case at once; Run's catch prints it and exits with 1.
    /// </summary>
    private static void Expect(bool condition, string what)
    {
        if (!condition)
            throw new System.InvalidOperationException(what);
        // Each passed check is logged with its text.
        GD.Print("  ok: ", what);
    }

    /// <summary>
    /// Press and release go into this node's viewport in one frame, with Alt on both if asked, then
    /// two frames pass.
    /// </summary>
    private async Task KeyPress(Key key, bool alt = false)
    {
        foreach (var pressed in new[] { true, false })
        {
            var viewport = GetViewport();
            var keyEvent = new InputEventKey
            {
                Keycode = key,
                PhysicalKeycode = key,
                Pressed = pressed,
                AltPressed = alt,
            };
            // Sent straight to the viewport, unlike the mouse events that go through Input.
            viewport.PushInput(keyEvent, false);
        }
        await Frames(2);
    }

    // The selection holds exactly the expected ids, in any order.
    private static bool Same(IReadOnlyCollection<string> selected, string[] expected) =>
        selected.Count == expected.Length && expected.All(selected.Contains);

    /// <summary>
    /// Each loop waits for one ProcessFrame signal; a count of 0 returns at once.
    /// </summary>
    private async Task Frames(int count)
    {
        for (var frame = 0; frame < count; frame++)
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
    }

    /// <summary>
    /// Saves the viewport as a PNG; the same name overwrites the earlier file.
    /// </summary>
    private async Task Shot(string name)
    {
        // The frame's pixels only exist once the renderer has drawn them.
        await ToSignal(RenderingServer.Singleton,
            RenderingServer.SignalName.FramePostDraw);
        // The image is read from the viewport's texture after the draw.
        var image = GetViewport().GetTexture().GetImage();
        // Each name becomes a .png file in the output folder.
        var path = System.IO.Path.Combine(_outDir, name + ".png");
        image.SavePng(path);
        // The path and pixel size are printed so the log lists every screenshot.
        GD.Print("LAYER_SMOKE_SHOT ", path, " ", image.GetWidth(), "x",
            image.GetHeight());
    }
}
