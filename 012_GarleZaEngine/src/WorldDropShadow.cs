using Godot;

namespace GarleZa.Engine;

/// <summary>Something that can draw its silhouette into another canvas item.</summary>
public interface IDropShadowCaster
{
    void DrawShadow(Rid canvas);
}

/// <summary>
/// Drop shadows for effects that hang over the world (launch-pad debris clouds, smoke ribbons):
/// each caster added under an owner is drawn again every frame into a canvas behind the owner,
/// tinted to a translucent dark and shifted a little down-screen, so the effect reads as standing
/// above what lies beneath it.
/// </summary>
public static partial class WorldDropShadow
{
    /// <summary>Where the shadow falls relative to its caster, in the owner's units (metres).</summary>
    public static readonly Vector2 Offset = new(0.6f, 1.2f);
    public static readonly Color Tint = new(0f, 0f, 0f, 0.3f);

    public static void Add(Node2D owner, IDropShadowCaster caster) =>
        owner.AddChild(new ShadowNode(caster) { Name = "DropShadow" });

    private sealed partial class ShadowNode : Node2D
    {
        private readonly IDropShadowCaster _caster;

        public ShadowNode(IDropShadowCaster caster) => _caster = caster;

        public override void _Ready()
        {
            ShowBehindParent = true;
            SelfModulate = Tint;
            Position = Offset;
        }

        // Casters move every frame, so their shadow is drawn anew with them.
        public override void _Process(double delta) => QueueRedraw();

        public override void _Draw() => _caster.DrawShadow(GetCanvasItem());
    }
}

/// <summary>The shadow of the launch-pad debris clouds: their multimesh drawn again from the
/// ground point it was laid out at.</summary>
public sealed class GroundDebrisCloudShadow : IDropShadowCaster
{
    private readonly MultiMesh _mesh;
    private readonly Vector2 _origin;

    public GroundDebrisCloudShadow(MultiMesh mesh, Vector2 origin)
    {
        _mesh = mesh;
        _origin = origin;
    }

    public void DrawShadow(Rid canvas)
    {
        if (_mesh.VisibleInstanceCount == 0) return;
        RenderingServer.CanvasItemAddSetTransform(canvas, new Transform2D(0f, _origin));
        RenderingServer.CanvasItemAddMultimesh(canvas, _mesh.GetRid());
    }
}
