/*
 * Deck menu key whose label color reflects its disabled or destructive state.
 */
namespace GarleZa.UI.Hud;

using Godot;

public partial class DeckMenuItem : DeckKey
{
  public bool Destructive { get; set; }

  /// <summary>
  /// Disabled is checked first, so it overrides Destructive.
  /// </summary>
  protected override Color TextColor =>
    Disabled ? AppTheme.Deck.Unit
    : Destructive ? AppTheme.Deck.Red
    : AppTheme.Deck.Ink;
}
