using Godot;

namespace GarleZa.Engine;

/// <summary>One surface plume: a quad over its rectangle (in plume heights) with UVs from 0 to 1
/// across it, shaded entirely by the plume material its layer gives it.</summary>
public partial class SurfacePlumeVisual : Node2D
{
    private Rect2 _rect;

    /// <summary>Sets the quad's rectangle; redraws only when it changed.</summary>
    public void SetRect(Rect2 rect)
    {
        if (rect == _rect) return;
        _rect = rect;
        QueueRedraw();
    }

    public override void _Draw()
    {
        if (_rect.Size.X <= 0f || _rect.Size.Y <= 0f) return;
        // The white texture carries the UVs into the shader.
        DrawTextureRect(ShaderQuad.WhiteTexture(), _rect, false);
    }
}
