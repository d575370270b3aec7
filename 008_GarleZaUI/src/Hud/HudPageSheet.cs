using Godot;

using GarleZa.Engine.Audio;


using GarleZa.UI;



namespace GarleZa.UI.Hud;



/// <summary>

/// Phone HUD page sheet; its work is done by <see cref="HudPageSheetController"/>,

/// and it makes room for the on-screen keyboard.

/// </summary>
public partial class HudPageSheet : Control, IKeyboardInsetHost
{
    internal HudPageSheetController Controller { get; }

    public HudPageSheet()
    {
        // Created in the constructor so it exists before _Ready or any keyboard inset call.
        Controller = new HudPageSheetController(this);
    }
    public override void _Ready()
    {
        Controller.Ready();
    }
    public override void _Process(double delta)
    {
        Controller.Process(delta);
    }
    public override void _ExitTree()
    {
        Controller.ExitTree();
    }
    public void ApplyKeyboardInset(int keyboardPx)
    {
        // The keyboard height is reduced to the part covering this sheet before it is passed on.
        Controller.SetKeyboardInset(UiKeyboard.CoveredPx(this, keyboardPx));
    }
}
