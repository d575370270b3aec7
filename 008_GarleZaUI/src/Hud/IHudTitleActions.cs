using Godot;

namespace GarleZa.UI.Hud;

/// <summary>Controls a panel docks in its own window's title bar.</summary>
public interface IHudTitleActions
{
    /// <summary>
    /// Takes the panel's own window, whose title bar receives the controls.
    /// </summary>
    void AddTitleActions(DeckWindow window);
}
