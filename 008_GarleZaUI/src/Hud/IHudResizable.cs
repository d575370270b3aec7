using Godot;

namespace GarleZa.UI.Hud;

/// <summary>Optional sizing traits for an instrument's card.</summary>
public interface IHudResizable
{
    /// <summary>Whether the card keeps a square shape.</summary>
    bool KeepsSquare => false;

    /// <summary>Whether the card's sizing follows the current viewport instead of being
    /// fixed.</summary>
    bool ScalesToViewport => false;
}
