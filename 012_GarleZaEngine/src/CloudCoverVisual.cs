using Godot;

namespace GarleZa.Engine;

/// The node that draws a body's cloud shell; CloudCoverLayer positions it and sets its material.
public partial class CloudCoverVisual : Node2D, IPlanetLayerDrawRect
{
    public override void _Draw() => CloudCoverLayer.DrawShell(GetCanvasItem());

    bool IPlanetLayerDrawRect.TryGetLocalDrawRect(out Rect2 rect)
    {
        // The unit shell's bounds in local space; the node's scale sizes it.
        rect = CloudCoverLayer.ShellRect;
        return true;
    }
}
