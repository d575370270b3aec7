using System;
using Godot;

namespace GarleZa.Engine;

/// <summary>
/// Groups the world's planet layers into one backbuffer. The decision whether to
/// composite belongs to the controller; `Reduced` reports whether it is active and
/// `EstimateMs` its cost estimate.
/// POLICY: compositing is an optimisation, never a quality feature; when it is not
/// active the layers are drawn directly.
/// </summary>
public partial class PlanetLayerCompositor : Node
{
    /// <summary>
    /// Set only by Install. A compositor built any other way has no controller.
    /// </summary>
    internal PlanetLayerCompositorController? Controller { get; private set; }

    public static PlanetLayerCompositor Install(Node host, Node2D worldRoot, Func<double> scale, Func<bool> forced)
    {
        PlanetLayerCompositor compositor = new() { Name = "PlanetLayerCompositor" };
        // The controller is set before AddChild because _Ready, which can run during AddChild,
        // calls Attach on it.
        compositor.Controller = new PlanetLayerCompositorController(compositor, worldRoot, scale, forced);
        host.AddChild(compositor);
        return compositor;
    }

    public bool Reduced => Controller.Active;

    public double EstimateMs => Controller.EstimateMs;

    public override void _Ready()
    {
        Controller.Attach();
    }

    public override void _ExitTree()
    {
        Controller.Detach();
    }

    /// <summary>A display child that shows the compositor's buffer.</summary>
    internal sealed partial class Composite : Node2D
    {
        private Texture2D? _texture; private Vector2 _size;
        // One canvas item draws the buffer; it is only redrawn when the texture or size changes.
        private Rid _quad;
        public void Show(Texture2D texture, Vector2 size)
        {
            // Reference equality, so a new texture object with the same content still redraws.
            if (ReferenceEquals(_texture, texture) && _size == size) { return; }
            _texture = texture; _size = size;
            if (!_quad.IsValid)
            {
                // The canvas item is created on first Show and parented to this node's canvas
                // item, so it follows its transform and visibility.
                _quad = RenderingServer.CanvasItemCreate();
                RenderingServer.CanvasItemSetParent(_quad, GetCanvasItem());
                RenderingServer.CanvasItemSetUseParentMaterial(_quad, true);
                RenderingServer.CanvasItemSetDefaultTextureFilter(_quad, RenderingServer.CanvasItemTextureFilter.Linear);
                RenderingServer.CanvasItemSetDefaultTextureRepeat(_quad, RenderingServer.CanvasItemTextureRepeat.Disabled);
            }
            // Clearing makes the new rect replace the old one instead of stacking on it.
            RenderingServer.CanvasItemClear(_quad);
            RenderingServer.CanvasItemAddTextureRect(_quad, new Rect2(Vector2.Zero, size), texture.GetRid());
        }
        public override void _Notification(int what)
        {
            // The RenderingServer item is not freed with the node, so it is released here exactly
            // once.
            if (what != NotificationPredelete || !_quad.IsValid) { return; }
            RenderingServer.FreeRid(_quad); _quad = default;
        }
    }

}
