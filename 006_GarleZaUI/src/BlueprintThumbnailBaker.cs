using System.Threading.Tasks;
using Godot;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Decal;
using GarleZa.Engine;

namespace GarleZa.UI;

/// <summary>
/// Draws blueprints offscreen so the game's own parts supply the picture.
/// </summary>
internal sealed class BlueprintThumbnailBaker
{
    private readonly SubViewport _viewport;
    private readonly BlueprintPreviewCanvas _canvas;

    public BlueprintThumbnailBaker(Node host)
    {
        // The viewport starts at one pixel with updates off, so it draws nothing until a bake
        // sizes it and asks for a single frame.
        _viewport = new SubViewport
        {
            Size = Vector2I.One,
            TransparentBg = true,
            Disable3D = true,
            RenderTargetClearMode = SubViewport.ClearMode.Always,
            RenderTargetUpdateMode = SubViewport.UpdateMode.Disabled,
        };

        // A plain display canvas: no plate of its own (the row has one).
        _canvas = new BlueprintPreviewCanvas
        {
            DrawPlate = false,
            MouseFilter = Control.MouseFilterEnum.Ignore,
        };
        _viewport.AddChild(_canvas);
        // The viewport lives under the host, so freeing the host frees it, and Alive then reports
        // false.
        host.AddChild(_viewport);
    }

    /// <summary>
    /// False once the viewport has been freed or has left the tree.
    /// </summary>
    public bool Alive => GodotObject.IsInstanceValid(_viewport) && _viewport.IsInsideTree();

    /// <summary>
    /// Renders one blueprint at <paramref name="pixels"/> square, or null when
    /// the rendered image is empty. Also null when the baker did not survive
    /// the awaits.
    /// </summary>
    public async Task<Texture2D> Bake(GridBlueprint blueprint, int pixels)
    {
        if (!Alive)
        {
            return null;
        }

        // A paint recipe must become pixels before anything draws the part.
        // A blueprint with no recipe has nothing to bake and skips the worker.
        if (PaintedDecalArt.HasRecipes(blueprint))
        {
            await Task.Run(() => PaintedDecalArt.BuildAll(blueprint));
            // Each await can outlast the host, so the viewport is checked again before it is
            // touched.
            if (!Alive)
            {
                return null;
            }
        }

        // A written decal's letters are pixels too: prepare them before the
        // canvas builds the model.
        await DecalCustomTextures.PrepareText(blueprint);
        if (!Alive)
        {
            return null;
        }

        Vector2I extent = new Vector2I(pixels, pixels);
        if (_viewport.Size != extent)
        {
            _viewport.Size = extent;
        }
        _canvas.Size = new Vector2(pixels, pixels);

        _canvas.ShowBlueprint(blueprint);
        // Once draws a single frame and then stops updating, so the viewport is idle between
        // bakes.
        _viewport.RenderTargetUpdateMode = SubViewport.UpdateMode.Once;

        // Let the canvas build the part and the frame draw before reading
        // pixels.
        await _viewport.ToSignal(_viewport.GetTree(), SceneTree.SignalName.ProcessFrame);
        if (!Alive)
        {
            return null;
        }
        // Pixels are read only after the frame has been drawn; reading them earlier can return the
        // previous bake or nothing.
        await _viewport.ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
        if (!Alive)
        {
            return null;
        }

        Image baked = _viewport.GetTexture().GetImage();

        // Back to empty so the canvas no longer holds the blueprint.
        _canvas.ShowBlueprint(null);

        return baked == null || baked.IsEmpty() ? null : ImageTexture.CreateFromImage(baked);
    }
}
