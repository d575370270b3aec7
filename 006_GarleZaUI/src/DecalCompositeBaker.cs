/*
 * Bakes a selection of decals that share one frame into a single custom decal. Bake copies the
 * decals relative to the first one, builds any painted and text artwork, and measures their
 * combined artwork bounds. It then shifts the copies so the footprint starts at cell zero and
 * draws them through DecalCompositeCanvas in a transparent SubViewport placed under the host.
 * After one processed and one drawn frame it reads the texture back, restores straight alpha,
 * encodes a PNG and returns the composite with the shifted copies.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Godot;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Decal;
using Decal = GarleZa.Core.Rocket.Decal.Decal;
using GarleZa.Engine;

namespace GarleZa.UI;

internal static class DecalCompositeBaker
{
    public static async Task<Result> Bake(Node host, IReadOnlyList<Decal> selection)
    {
        // Decals whose FrameId is null all count as the same grid, so an all-null selection passes
        // this check.
        if (selection.Count == 0 || selection.Select(d => d.FrameId).Distinct().Count() != 1) throw new InvalidOperationException("Select decals on one grid.");

        long originX = selection[0].GridX, originY = selection[0].GridY;
        // The copies drop their frame and part links, so the composite does not depend on where
        // the originals sit on the rocket.
        Decal[] local = selection.Select(d => new Decal(d) { GridX = d.GridX - originX, GridY = d.GridY - originY, FrameId = null,
            TargetPartInstanceIds = null, AnchorPartInstanceId = null }).ToArray();
        GridBlueprint blueprint = new() { Decals = local };
        if (PaintedDecalArt.HasRecipes(blueprint)) await Task.Run(() => PaintedDecalArt.BuildAll(blueprint));
        // The host can be freed or removed from the tree during an await, so each await is
        // followed by this check, which cancels the bake.
        if (!GodotObject.IsInstanceValid(host) || !host.IsInsideTree()) throw new OperationCanceledException();
        await DecalCustomTextures.PrepareText(blueprint);
        if (!GodotObject.IsInstanceValid(host) || !host.IsInsideTree()) throw new OperationCanceledException();

        // Compute everything that can fail -- texture resolution, the footprint measure, the size cap -- BEFORE the render tree is
        // built, so no error path has to tear one down afterwards.
        double left = double.PositiveInfinity, bottom = double.PositiveInfinity, right = double.NegativeInfinity, top = double.NegativeInfinity;
        foreach (Decal d in local)
        {
            DecalAsset asset = DecalImageRegistry.ById(d.AssetId);
            if (DecalCustomTextures.ResolveNow(d.CustomPngBase64) is null && asset?.Texture is null)
                throw new InvalidOperationException("One selected decal's artwork is unavailable.");
            (double l, double b, double r, double t) = DecalArtworkBounds.Of(d, asset?.OffsetX ?? 0, asset?.OffsetY ?? 0);
            left = Math.Min(left, l); bottom = Math.Min(bottom, b); right = Math.Max(right, r); top = Math.Max(top, t);
        }
        // The epsilon stops float noise from adding a cell. For example, bounds from -0.5 to 2.3
        // give x0 = -1 and width 4, while a right edge of 5.0000001 still rounds to 5.
        double x0 = Math.Floor(left + 1e-6);
        double y0 = Math.Floor(bottom + 1e-6);
        double width = Math.Ceiling(right - 1e-6) - x0;
        double height = Math.Ceiling(top - 1e-6) - y0;
        if (!double.IsFinite(width + height) || width < 1 || height < 1 || width > int.MaxValue || height > int.MaxValue)
            throw new InvalidOperationException("This selection is too large to make a custom decal.");

        // The shift puts the footprint's lower-left corner at cell (0, 0), which the canvas
        // mapping assumes.
        local = local.Select(d => new Decal(d) { GridX = d.GridX - (long)x0, GridY = d.GridY - (long)y0 }).ToArray();
        DecalCompositeCanvas canvas = new() { Sources = local, Cells = new Vector2((float)width, (float)height) };
        // The longer side renders at 1024 pixels. A 4 by 2 cell footprint gives a scale of 256 and
        // an image of 1024 by 512.
        double scale = 1024.0 / Math.Max(width, height);
        Vector2I pixels = new(Math.Max(1, (int)Math.Round(width * scale)), Math.Max(1, (int)Math.Round(height * scale)));
        canvas.Pixels = pixels;
        SubViewport viewport = new() { Size = pixels, TransparentBg = true, Disable3D = true,
            RenderTargetClearMode = SubViewport.ClearMode.Always, RenderTargetUpdateMode = SubViewport.UpdateMode.Always };
        viewport.AddChild(canvas);
        try
        {
            host.AddChild(viewport);
            // Waiting for a processed frame and then a post-draw signal lets the viewport render
            // the canvas before its texture is read.
            await host.ToSignal(host.GetTree(), SceneTree.SignalName.ProcessFrame);
            await host.ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
            if (!GodotObject.IsInstanceValid(viewport)) throw new OperationCanceledException();
            using Image rendered = viewport.GetTexture().GetImage();
            if (rendered is null || rendered.IsInvisible())
                throw new InvalidOperationException("The selected artwork is empty.");
            using Image straight = StraightAlpha(rendered);
            DecalImportProcessor.Encoded encoded = DecalImportProcessor.Encode(straight);
            Decal composite = new()
            {
                InstanceId = "custom-result", GridX = 0, GridY = 0, WidthCells = (long)width, HeightCells = (long)height,
                AssetId = local.Any(d => DecalImportRules.IsImported(d.AssetId)) ? "custom_image" : "custom_draw",
                CustomPngBase64 = Convert.ToBase64String(encoded.Png),
                SurfaceShading = local.All(d => d.SurfaceShading), ClipToPartShape = local.All(d => d.ClipToPartShape),
            };
            return new Result(composite, local);
        }
        finally
        {
            // The viewport is freed on both success and failure, and the canvas goes with it as
            // its child.
            if (GodotObject.IsInstanceValid(viewport)) viewport.QueueFree();
        }
    }

    /// <summary>
    /// Restores PNG-style straight alpha on color from the rendered, premultiplied image.
    /// </summary>
    private static Image StraightAlpha(Image rendered)
    {
        using Image copy = (Image)rendered.Duplicate();
        // Unpremultiply works on the raw bytes, so the data is first converted to four bytes per
        // pixel.
        if (copy.GetFormat() != Image.Format.Rgba8) copy.Convert(Image.Format.Rgba8);
        byte[] data = copy.GetData();
        DecalRasterAlpha.Unpremultiply(data);
        return Image.CreateFromData(copy.GetWidth(), copy.GetHeight(), false, Image.Format.Rgba8, data);
    }

    internal sealed record Result(Decal Composite, IReadOnlyList<Decal> Sources);
}

/// <summary>
/// Draws the selected decals into the bake viewport, scaled from grid cells to pixels.
/// </summary>
internal partial class DecalCompositeCanvas : Node2D
{
    /// <summary>
    /// Cells holds the footprint size in grid cells, and Pixels holds the viewport size the cells
    /// are scaled to.
    /// </summary>
    internal Vector2 Cells;
    internal Vector2I Pixels;
    internal IReadOnlyList<Decal> Sources = [];

    public override void _Draw()
    {
        // The grid y axis points up and the pixel y axis points down, so y is flipped. With 2
        // cells and 512 pixels of height, a decal at y = 0 with h = 1 is drawn from pixel 256 and
        // is 256 pixels tall.
        foreach (Decal d in Sources)
            DecalDraw.DrawTopLevel(this, d, (x, y, w, h) => new Rect2(x / Cells.X * Pixels.X, (Cells.Y - y - h) / Cells.Y * Pixels.Y,
                w / Cells.X * Pixels.X, h / Cells.Y * Pixels.Y));
    }
}
