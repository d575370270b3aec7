/*
 * Owns one GridCanvasController, created in the constructor with a reference back to this canvas,
 * and hands every Godot callback it overrides (ready, per-frame process, GUI input, draw) and
 * every redraw request to that controller, which does the real work.
 */
using Godot;

#nullable enable

namespace GarleZa.UI;

/// <summary>The builder's grid canvas: forwards its lifecycle, input and drawing to its controller.</summary>
public partial class GridCanvas : Control
{
    internal GridCanvasController Controller { get; }

    /// <summary>
    /// Declared with new, so it hides Control.QueueRedraw only for calls made through a GridCanvas
    /// reference; a call through a Control reference still reaches Godot's own method.
    /// </summary>
    public new void QueueRedraw()
    {
        Controller.QueueRedrawAll();
    }

    public void QueueStagingRedraw()
    {
        Controller.QueueOverlayAndFeedbackRedraw();
    }

    public void QueueSelectionRedraw()
    {
        Controller.QueueSelectionRedraw();
    }

    public GridCanvas()
    {
        Controller = new GridCanvasController(this);
    }

    public static Shader GridShader => GridCanvasController.GridShader;

    public static Shader EvaGridShader => GridCanvasController.EvaGridShader;

    public override void _Ready()
    {
        Controller.Ready();
    }

    public override void _Process(double delta)
    {
        Controller.Process(delta);
    }

    public override void _GuiInput(InputEvent @event)
    {
        Controller.GuiInput(@event);
    }

    public override void _Draw()
    {
        Controller.Draw();
    }
}
