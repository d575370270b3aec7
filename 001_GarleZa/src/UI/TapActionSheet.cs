using System;
using Godot;
using GarleZa.UI.Hud;

namespace GarleZa.UI;

/// <summary>The deck tap card as the map's selection surface: a title plus notes and the
/// object's own actions as buttons.</summary>
public sealed class TapActionSheet
{
    public const float Width = 400f;

    public DeckTapCard Card { get; }

    /// <summary>
    /// Sheets are only made by OpenBeside, which always passes true to DeckTapCard.OpenBeside.
    /// </summary>
    private TapActionSheet(DeckTapCard card) => Card = card;

    /// Opens beside a screen point.
    public static TapActionSheet OpenBeside(Node parent, string title, Vector2 screenPos)
        => new(DeckTapCard.OpenBeside(parent, title, screenPos, true));

    /// <summary>
    /// Every member forwards straight to Card. Anything not wrapped here is reached through Card.
    /// </summary>
    public void AddCopyKey(string name) => Card.AddCopyKey(name);

    public void AddNote(string text) => Card.AddNote(text);
    public void AddNotice(string text) => Card.AddNotice(text);

    /// An action button. With closesSheet, pressing it closes the sheet before the action runs.
    public BaseButton AddAction(string text, Action action, bool enabled = true, bool destructive = false, string tooltip = null,
        bool closesSheet = true)
        => Card.AddAction(text, action, enabled, destructive, tooltip, closesSheet);

    /// Lays the actions in a grid.
    public void SetActionColumns(int columns) => Card.SetActionColumns(columns);
}
