using Godot;
using GarleZa.UI;

namespace GarleZa.UI.Hud;

/// <summary>
/// The window-manager surface. The node forwards its engine callbacks to a
/// HudWindowManagerController, which does the layout and drawing.
/// </summary>
public partial class HudWindowLayer : Control
{
    internal HudWindowManagerController Controller { get; }

    public HudWindowLayer()
    {
        // Built in the constructor, so the controller exists before Godot delivers _Ready or any
        // later callback to this node.
        Controller = new HudWindowManagerController(this);
    }

    public override void _Ready() => Controller.Ready();
    public override void _Process(double delta) => Controller.Process(delta);
    public override void _Draw() => Controller.Draw();
    public override void _ExitTree() => Controller.ExitTree();

    public void RefreshResponsiveLayout() => Controller.RefreshResponsiveLayout();
}
