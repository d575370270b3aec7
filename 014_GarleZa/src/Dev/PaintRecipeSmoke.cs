/*
 * Drives the builder's paint layer with synthetic pointer input, commits the drawing, and checks
 * that the blueprint stores it as a stroke recipe which replays to identical pixels. A
 * command-line flag picks one of two passes. The draw pass paints, edits, adds a text decal and
 * saves the blueprint under a fixed name. The cold pass runs in a later launch: it reloads that
 * blueprint with the disk cache cleared and checks that the drawing and text are rebuilt from
 * their recipes, comparing the text with a PNG the draw pass left in the output folder. Expect
 * throws on any failed check, so Run prints a fail marker and quits with 1; success quits with 0.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Godot;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Decal;
using GarleZa.Core.Rocket.Decal.Paint;
using GarleZa.Engine;
using GarleZa.Persistence;
using GarleZa.UI;
using Decal = GarleZa.Core.Rocket.Decal.Decal;

namespace GarleZa.Dev;

/// <summary>
/// Paints a drawing in the builder, commits it, replays it and reloads it, and
/// proves the replay is the drawing.
/// </summary>
public partial class PaintRecipeSmoke : Node
{
    /// <summary>
    /// Any argument starting with the flag counts, so the plain flag and its "=cold" form both
    /// request the smoke, while Cold needs the exact "=cold" form.
    /// </summary>
    public static bool Requested => OS.GetCmdlineUserArgs().Any(a => a.StartsWith("--paint-recipe-smoke"));
    static bool Cold => OS.GetCmdlineUserArgs().Contains("--paint-recipe-smoke=cold");

    private const string BlueprintName = "Paint Smoke";
    /// <summary>
    /// Reflection flags for private instance members of the builder, used by CanvasPxPerCell and
    /// Call.
    /// </summary>
    private const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;
    private string _outDir = "";
    /// <summary>
    /// Simulated timestamp in milliseconds handed to the paint layer; the input helpers only ever
    /// advance it, so each gesture is later than the last, with a 400 ms gap after each.
    /// </summary>
    private double _clockMs;

    public override void _Ready()
    {
        // The run writes blueprints and PNGs under AppPaths.Root, so it stops without a scratch
        // root; exit code 2 keeps this apart from a failed check, which exits with 1.
        if (!UiInspectionHarness.HasScratchDataRoot())
        {
            GD.PrintErr("--paint-recipe-smoke needs a DEBUG session with a scratch RF_DATA_ROOT");
            GetTree().Quit(2);
            return;
        }
        _outDir = System.IO.Path.Combine(AppPaths.Root, "paint_smoke");
        System.IO.Directory.CreateDirectory(_outDir);
        var window = GetWindow();
        // Mouse events pass through the window and it cannot take focus, so real input does not
        // reach the scripted session.
        window.MousePassthrough = true;
        window.Unfocusable = true;
        // Not awaited: Run catches its own exceptions and always quits the tree itself.
        _ = Run();
    }

    private async Task Run()
    {
        var exitCode = 0;
        try
        {
            await Frames(10);
            if (Cold) await RunCold(); else await RunDraw();
            GD.Print("PAINT_RECIPE_SMOKE_PASS true");
        }
        catch (Exception exception)
        {
            GD.PrintErr("PAINT_RECIPE_SMOKE_FAIL " + exception);
            exitCode = 1;
        }
        await Frames(2);
        GetTree().Quit(exitCode);
    }

    private async Task RunDraw()
    {
        await OpenBuilder(blueprint: null);
        var controller = Builder();
        controller.DevOpenDrawTools(false);
        await Frames(4);
        var layer = controller.PaintLayer;

        // Several brushes down the mid line: a mirrored stroke, an airbrush, a spray,
        // weathering, an ellipse and a fill.
        Stroke(layer, "chalk", 0.6, 0xFF2050E0u, -4d, 10d, 4d, 12d);
        Stroke(layer, "soft_brush", 1.2, 0xFFE0A030u, -4d, 6d, 4d, 4d, symmetry: SymmetryMode.Vertical);
        Stroke(layer, "airbrush", 1.0, 0xC0FFFFFFu, -3d, 16d, 3d, 18d);
        Stroke(layer, "spray_paint", 0.8, 0xFF30C040u, -4d, 3d, 4d, 2d);
        Stroke(layer, "weathering", 1.4, 0xA0503020u, -4d, 8d, 4d, 9d);
        Shape(layer, PaintTool.Ellipse, 0xFF101010u, -2d, 13d, 2d, 15d);
        Fill(layer, 0xFFE04040u, 0.5d, 14d);
        await Frames(10);
        await Shot("1_painting");

        controller.FinishDrawSession();
        await Frames(10);
        await Shot("2_committed");

        // Drawn takes the last custom_draw decal, which is the one the commit just added.
        var stored = Drawn(controller.Blueprint);
        Expect(PaintedDecalArt.IsRecipe(stored.CustomPngBase64), "the drawing is stored as its strokes");
        var first = PaintedDecalArt.TryGet(stored.CustomPngBase64, out var firstState);
        // Ready straight after the commit shows the raster was cached at commit time rather than
        // queued for a replay.
        Expect(first is not null
            && firstState == PaintedArtState.Ready, "the committed raster is cached, not replayed");
        var png = stored.CustomPngBase64;
        // The cached RGBA raster is encoded as PNG only to compare sizes: the recipe must be under
        // a third of the PNG's base64 length, so a 2000-char recipe passes only if the PNG text
        // exceeds 6000 chars.
        var asPng = Godot.Image.CreateFromData(
            first!.Width, first.Height, false, Godot.Image.Format.Rgba8, first.Rgba).SavePngToBuffer();
        GD.Print($"PAINT_SMOKE_SIZE strokes {png.Length} chars, picture {Convert.ToBase64String(asPng).Length} chars, "
            + $"{first.Width}x{first.Height} px, {(double)Convert.ToBase64String(asPng).Length / png.Length:0.0}x smaller");
        Expect(png.Length * 3 < Convert.ToBase64String(asPng).Length, "the strokes are a fraction of the picture");

        // Round-trips the whole blueprint through BlueprintCodec first, so the recipe checked is
        // the one a save would write.
        var decoded = PaintRecipeCodec.TryDecodeBase64(Drawn(BlueprintCodec.Decode(
            BlueprintCodec.Encode(controller.Blueprint))).CustomPngBase64);
        Expect(decoded is not null, "the saved strokes decode");
        // Streamed (airbrush and spray) ops always count. Whole hand strokes and shape outlines
        // count only with more than 5 points. Each counted op must keep its Source inputs.
        var ops = decoded!.Sessions[0].Ops.Where(o => o.Kind is PaintOpKind.Stream
                                                   || (o.Kind is PaintOpKind.Whole or PaintOpKind.Outline
                                                       && o.Points.Length > 5)).ToList();
        Expect(ops.Count > 0 && ops.All(o => o.Source is not null),
            $"all {ops.Count} hand strokes and the ellipse store their inputs, not their points");

        // The replay time is only logged, not checked.
        var t0 = Time.GetTicksMsec();
        var replayed = PaintedDecalArt.Render(decoded)!;
        GD.Print($"PAINT_SMOKE_REPLAY {Time.GetTicksMsec() - t0} ms, {decoded.Sessions[0].Ops.Count} strokes");
        // Size and every RGBA byte must match; a near match fails.
        Expect(replayed is not null && replayed.Width == first.Width && replayed.Height == first.Height
            && replayed.Rgba.AsSpan().SequenceEqual(first.Rgba), "replaying the saved blueprint gives the same pixels");

        // Reopen it, edit it, and prove the edit draws on the edited drawing.
        controller.SelectDecal(stored.InstanceId);
        await Frames(2);
        // Invoked through Call, which finds a public or non-public parameterless method by name.
        Call(controller, "EditSelectedDrawDecal");
        await Frames(6);
        Stroke(layer, "hard_round", 0.3, 0xFF000000u, -3d, 11d, 3d, 14d);
        await Frames(6);
        controller.FinishDrawSession();
        await Frames(10);
        await Shot("3_edited");

        var edited = Drawn(controller.Blueprint);
        var editedRecipe = PaintRecipeCodec.TryDecodeBase64(edited.CustomPngBase64);
        // The edit must append a second session rather than replace the first, and replaying both
        // sessions must equal the cached raster byte for byte.
        Expect(editedRecipe is not null && editedRecipe.Sessions.Count == 2,
            "editing the drawing chains a second session");
        var editedRaster = PaintedDecalArt.TryGet(edited.CustomPngBase64, out var editedState);
        Expect(PaintedDecalArt.Render(editedRecipe!)!.Rgba.AsSpan()
            .SequenceEqual(editedRaster!.Rgba), "the edited drawing replays exactly");

        // Text. Adding one draws it at once from the picture the tool already made.
        controller.DevAddTextDecal("ARES TWO");
        Decal? text = null;
        // The text decal appears on a later frame, so this polls up to 120 frames for it; if none
        // appears, the Expect below fails.
        for (var i = 0; i < 120 && text is null; i++)
        {
            await Frames(1);
            text = controller.Blueprint.Decals
                .FirstOrDefault(d => d.AssetId == "custom_text");
        }
        Expect(text is not null && TextDecalRecipe.IsRecipe(text!.CustomPngBase64),
            "the text decal is stored as its text");
        GD.Print($"PAINT_SMOKE_TEXT {text!.CustomPngBase64.Length} chars");
        var picture = DecalCustomTextures.Resolve(text.CustomPngBase64);
        Expect(picture is not null, "the text decal draws at once from the picture just made");
        // RunCold compares its redrawn text against this file, so the cold pass needs a draw pass
        // run first.
        picture!.GetImage().SavePng(System.IO.Path.Combine(_outDir, "text_made.png"));

        // RunCold loads the blueprint by this same name.
        new BlueprintStore(rootOverride: null).Save(
            controller.Blueprint.With(name: BlueprintName));
        GD.Print("PAINT_SMOKE_SAVED ", BlueprintName);
    }

    private async Task RunCold()
    {
        // With no disk cache, a loaded drawing has only its strokes and must be replayed
        // from them.
        PaintedDecalArt.DiskCache = null;
        // A change in this counter after loading shows that the replayed drawing was announced to
        // its users.
        var generation = DecalCustomTextures.ArtworkGeneration;
        var awaited = Time.GetTicksMsec();
        await OpenBuilder(BlueprintName);
        var controller = Builder();
        var decal = Drawn(controller.Blueprint);
        Expect(PaintedDecalArt.IsRecipe(decal.CustomPngBase64), "the saved drawing loads as strokes");

        // Polls up to 1200 frames for a replayed raster; a timeout is not fatal here, but the
        // generation check below then fails unless the counter moved.
        for (var i = 0; i < 1200 && PaintedDecalArt.TryGet(decal.CustomPngBase64, out _) is null; i++)
            await Frames(1);
        GD.Print($"PAINT_SMOKE_COLD_READY {Time.GetTicksMsec() - awaited} ms");
        Expect(DecalCustomTextures.ArtworkGeneration != generation,
            "the painters were told the drawing landed");

        await Frames(6);
        Expect(DecalCustomTextures.Resolve(decal.CustomPngBase64) is not null,
            "the drawing has a texture");

        // And its text, drawn again from its own string.
        var text = controller.Blueprint.Decals.First(d => d.AssetId == "custom_text");
        Expect(TextDecalRecipe.IsRecipe(text.CustomPngBase64), "the saved text decal loads as its text");
        Texture2D? rendered = null;
        for (var i = 0; i < 120 && rendered is null; i++)
        {
            await Frames(1);
            rendered = DecalCustomTextures.Resolve(text.CustomPngBase64);
        }
        Expect(rendered is not null, "the text is drawn again from its text");
        var original = Godot.Image.LoadFromFile(System.IO.Path.Combine(_outDir, "text_made.png"));
        var drawn = rendered!.GetImage();
        // The image loaded from the PNG file may use a different pixel format from the texture's
        // image, and the byte comparison needs both in one format.
        if (drawn.GetFormat() != original.GetFormat())
            drawn.Convert(original.GetFormat());
        Expect(original.GetWidth() == drawn.GetWidth() && original.GetHeight() == drawn.GetHeight()
            && original.GetData().AsSpan().SequenceEqual(drawn.GetData()),
            $"the redrawn text matches the picture it was made from ({drawn.GetWidth()}x{drawn.GetHeight()})");
        await Frames(4);
        await Shot("4_cold_loaded");
    }

    /// <summary>
    /// Sets up the tools, then sends a press, 40 moves and a release along a straight line from
    /// (x0, y0) to (x1, y1), 9 ms apart. Symmetry is reset at the end so it does not carry into the
    /// next gesture.
    /// </summary>
    private void Stroke(BuilderPaintLayer layer, string brush, double size, uint argb,
                        double x0, double y0, double x1, double y1,
                        SymmetryMode symmetry = SymmetryMode.Off)
    {
        var tools = layer.Tools;
        tools.Prefs.Symmetry = symmetry;
        tools.Tool = PaintTool.Brush;
        tools.SelectBrush(brush);
        tools.SetBrushSize(size);
        tools.Color = argb;

        // Only the press receives the canvas scale; moves and release take just position, pressure
        // and time.
        layer.PointerDown(new Vector2((float)x0, (float)y0), 0.6, _clockMs, CanvasPxPerCell());
        const int steps = 40;
        for (var i = 1; i <= steps; i++)
        {
            var f = (double)i / steps;
            // A sinusoidal wobble like a hand: the recipe must carry every sample to
            // reproduce the stroke.
            _clockMs += 9d;
            // Pressure rises from 0.4 toward 0.9. At step 20, f is 0.5, so the point sits halfway
            // along with y shifted by sin(4)·0.6 ≈ -0.45, and pressure is 0.65.
            layer.PointerMove(new Vector2((float)(x0 + (x1 - x0) * f), (float)(y0 + (y1 - y0) * f
                + System.Math.Sin(f * 8d) * 0.6)), 0.4 + 0.5 * f, _clockMs);
        }
        _clockMs += 9d;
        layer.PointerUp(new Vector2((float)x1, (float)y1), 0.9, _clockMs);
        _clockMs += 400d;
        tools.Prefs.Symmetry = SymmetryMode.Off;
    }

    /// <summary>
    /// Drags from one corner of the shape's box to the other with a thin hard_round brush; move and
    /// release times are offsets from the clock, which advances only at the end.
    /// </summary>
    private void Shape(BuilderPaintLayer layer, PaintTool tool, uint argb,
                       double x0, double y0, double x1, double y1)
    {
        var tools = layer.Tools;
        tools.Tool = tool;
        tools.SelectBrush("hard_round");
        tools.SetBrushSize(0.2d);
        tools.Color = argb;
        layer.PointerDown(new Vector2((float)x0, (float)y0), 1.0, _clockMs, CanvasPxPerCell());
        layer.PointerMove(new Vector2((float)x1, (float)y1), 1.0, _clockMs + 50d);
        layer.PointerUp(new Vector2((float)x1, (float)y1), 1.0, _clockMs + 100d);
        _clockMs += 400d;
    }

    /// <summary>
    /// Press and release on the same point, with no move between.
    /// </summary>
    private void Fill(BuilderPaintLayer layer, uint argb, double x, double y)
    {
        var tools = layer.Tools;
        tools.Tool = PaintTool.Fill;
        tools.Color = argb;
        layer.PointerDown(new Vector2((float)x, (float)y), 1.0, _clockMs, CanvasPxPerCell());
        layer.PointerUp(new Vector2((float)x, (float)y), 1.0, _clockMs + 10d);
        _clockMs += 400d;
    }

    /// <summary>
    /// Last throws if the blueprint holds no custom_draw decal, which Run reports as a failure.
    /// </summary>
    private static Decal Drawn(GridBlueprint blueprint) =>
        blueprint.Decals.Last(d => d.AssetId == "custom_draw");

    private BuilderController Builder() => ((BuilderScene)GetTree().CurrentScene).Controller;

    // The builder canvas's pixels per cell at its current zoom, which the canvas itself hands the
    // paint layer on a press.
    private double CanvasPxPerCell() =>
        ((GridCanvas)typeof(BuilderController).GetField("_canvas", Private)!.GetValue(Builder())!).Controller.DevPixelsPerCell;

    /// <summary>
    /// Asks the inspection harness for a 1280x720 builder scene, with a null blueprint for a new
    /// one or a saved blueprint's name. It then polls the status each frame until ready, and throws
    /// on failure or after 1200 frames.
    /// </summary>
    private async Task OpenBuilder(string? blueprint)
    {
        var harness = UiInspectionHarness.Instance
            ?? throw new InvalidOperationException("No inspection harness");
        harness.PrepareJson(System.Text.Json.JsonSerializer.Serialize(
            new
            {
                id = "paint-recipe",
                scene = "builder",
                width = 1280,
                height = 720,
                maximized = false,
                blueprint,
                settleMs = 30,
            }));
        for (var i = 0; ; i++)
        {
            await Frames(1);
            var status = harness.StatusJson();
            // Plain substring tests, so they depend on the status JSON having no spaces around the
            // colon.
            if (status.Contains("\"state\":\"ready\"")) break;
            if (status.Contains("\"state\":\"failed\"") || i > 1200)
                throw new InvalidOperationException("Builder did not open: " + status);
        }
        await Frames(4);
    }

    /// <summary>
    /// A method that does not exist makes the null-forgiving invoke throw, which Run reports as a
    /// failure.
    /// </summary>
    private static void Call(object owner, string method) =>
        owner.GetType().GetMethod(method, Private | BindingFlags.Public, null, System.Type.EmptyTypes, null)!.Invoke(owner, null);

    private static void Expect(bool condition, string what)
    {
        // Throws so the first failed check ends the run; passing checks print one ok line each.
        if (!condition) throw new InvalidOperationException(what);
        GD.Print("  ok: ", what);
    }

    private async Task Frames(int count)
    {
        // Each iteration waits one process frame of the scene tree.
        for (var i = 0; i < count; i++)
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
    }

    private async Task Shot(string name)
    {
        // Waits until the frame is drawn, so the viewport texture holds the finished frame.
        await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
        var image = GetViewport().GetTexture().GetImage();
        var path = System.IO.Path.Combine(_outDir, name + ".png");
        image.SavePng(path);
        GD.Print("PAINT_SMOKE_SHOT ", path);
    }
}
