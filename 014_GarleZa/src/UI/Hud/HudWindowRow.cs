using System;
using Godot;

namespace GarleZa.UI.Hud;

/// <summary>
/// A window trigger row on the HUD: hover framed, hold lifted, lit while its window is open
/// (optionally with an idle legend), and dimmed to 0.45 when a precondition is unmet.
/// </summary>
public partial class HudWindowRow : BaseButton
{
  private bool _lit;
  private bool _dim;
  private bool _held;
  private string _text = "";
  private string _hint = "";

  /// <summary>The verb's alpha factor while the row is dimmed.</summary>
  private const float IdleAlpha = 0.45f;

  /// <summary>The localized idle legend, read live.</summary>
  private static string IdleWord => Loc.T("Idle");

  /// <summary>Action rows draw in ink and reserve no width for the idle legend;
  /// other rows draw in the label colour.</summary>
  public bool Action { get; set; }

  /// <summary>The verb, stored upper-case.</summary>
  public string Text
  {
    get => _text;
    set
    {
      // Upper-casing comes before the equality check, so "open" and "OPEN" count as the same verb
      // and cause no relayout. The invariant culture keeps casing the same in every locale.
      var v = value.ToUpperInvariant();
      if (_text == v) { return; }
      _text = v;
      UpdateMinimumSize();
      QueueRedraw();
    }
  }

  /// <summary>The optional chip drawn at the row's right edge.</summary>
  public string Hint
  {
    get => _hint;
    set
    {
      if (_hint == value) { return; }
      _hint = value;
      UpdateMinimumSize();
      QueueRedraw();
    }
  }

  /// <summary>Lit while the window is open; together with Dim it adds the idle legend.</summary>
  public bool Lit
  {
    get => _lit;
    set
    {
      if (_lit == value) { return; }
      _lit = value;
      QueueRedraw();
    }
  }

  /// <summary>An unmet precondition: a row never hides; its verb weight drops to 0.45.</summary>
  public bool Dim
  {
    get => _dim;
    set
    {
      if (_dim == value) { return; }
      _dim = value;
      QueueRedraw();
    }
  }

  public override void _Ready()
  {
    // The row draws its own hover, so it takes no focus frame.
    FocusMode = FocusModeEnum.None;
    MouseDefaultCursorShape = CursorShape.PointingHand;
    MouseEntered += QueueRedraw;
    MouseExited += QueueRedraw;
    ButtonDown += () => SetHeld(true);
    ButtonUp += () => SetHeld(false);
  }

  public override void _Notification(int what)
  {
    // A scroll that starts mid-press clears the lift, so the row isn't left drawn as held while
    // the press turns into a drag.
    if (what == NotificationScrollBegin) { SetHeld(false); }
  }

  public override void _EnterTree()
  {
    // Paired with _ExitTree, so a row outside the tree keeps no handler on Deck.Changed, and
    // re-entering the tree adds exactly one.
    AppTheme.Deck.Changed += OnDeckChanged;
  }

  public override void _ExitTree()
  {
    AppTheme.Deck.Changed -= OnDeckChanged;
  }

  private void OnDeckChanged()
  {
    // A deck change can rescale fonts and spacing, so both the size and the drawing go stale.
    UpdateMinimumSize();
    QueueRedraw();
  }

  private void SetHeld(bool held)
  {
    if (_held == held) { return; }
    _held = held;
    QueueRedraw();
  }

  private static float BarThickness =>
    DeckChrome.SelectionBarThickness(touch: true, AppTheme.Deck.S(1f));

  public override Vector2 _GetMinimumSize()
  {
    var font = AppTheme.HudBoldFont;
    var fs = AppTheme.Deck.FontSize(11);
    var pad = AppTheme.Deck.S(8f);
    var width = font.GetStringSize(_text,
      HorizontalAlignment.Left, fontSize: fs).X + 2f * pad;
    if (_hint.Length > 0)
    {
      // Reserves a 6-unit gap on each side of the chip.
      width += DeckChrome.ChipSize(_hint).X + AppTheme.Deck.S(6f) * 2f;
    }
    // A second token, measured at idle weight and size so the width holds in every state.
    if (!Action)
    {
      width += AppTheme.HudFont.GetStringSize(IdleWord,
        HorizontalAlignment.Left, fontSize: AppTheme.Deck.FontSize(10)).X + AppTheme.Deck.S(6f);
    }
    return new Vector2(Mathf.Ceil(width), Mathf.Ceil(AppTheme.Deck.S(24f)));
  }

  public override void _Draw()
  {
    var r = DeckChrome.Snap(this, new Rect2(Vector2.Zero, Size));
    var bar = BarThickness;

    // The state is the bar, never a fill: hover frames the row and the hold adds lift.
    Color ink;
    if (_lit)
    {
      var logo = AppTheme.Deck.Green;
      DeckChrome.LitLegend(this, r, logo, bar, DeckChrome.BarEdge.Right);
      ink = logo;
    }
    else
    {
      if (IsHovered() && !Disabled)
      {
        DeckChrome.Frame(this, r, Colors.Transparent, AppTheme.Deck.LineStrong);
      }
      var steady = Action ? AppTheme.Deck.Ink : AppTheme.Deck.Label;
      // Only unlit rows fade. At full alpha, 1.0 × 0.45 gives 0.45. A lit row stays fully green
      // even when dimmed.
      ink = _dim ? steady with { A = steady.A * IdleAlpha } : steady;
    }
    // The lift is drawn over either state, lit or not.
    if (_held)
    {
      DeckChrome.Frame(this, r, AppTheme.Deck.PressLift, Colors.Transparent);
    }

    var font = AppTheme.HudBoldFont;
    var fs = AppTheme.Deck.FontSize(11);
    var pad = AppTheme.Deck.S(8f);
    var baseline = DeckChrome.CapCenteredBaseline(fs, r.Position.Y, r.Size.Y);
    DrawString(font, new Vector2(Mathf.Round(r.Position.X + pad), Mathf.Round(baseline)),
      _text, HorizontalAlignment.Left, fontSize: fs, modulate: ink);

    var rightEdge = r.End.X - pad;
    if (_hint.Length > 0)
    {
      var chipSize = DeckChrome.ChipSize(_hint);
      var hardware = DeckChrome.Snap(this, new Rect2(
        rightEdge - chipSize.X,
        r.Position.Y + (r.Size.Y - chipSize.Y) * 0.5f,
        chipSize.X, chipSize.Y));
      DeckChrome.Chip(this, hardware, _hint, AppTheme.Deck.Unit);
      // The legend's right edge moves left past the chip and a 6-unit gap.
      rightEdge = hardware.Position.X - AppTheme.Deck.S(6f);
    }

    // The legend needs both Lit and Dim. Action rows reserve no width for it, so on them it can
    // crowd the verb.
    if (_lit && _dim)
    {
      // The idle legend, right-aligned before the chip.
      var idleWord = IdleWord;
      var idleFs = AppTheme.Deck.FontSize(10);
      var idleFont = AppTheme.HudFont;
      var idleWidth = idleFont.GetStringSize(idleWord, fontSize: idleFs).X;
      DrawString(idleFont, new Vector2(Mathf.Round(rightEdge - idleWidth), Mathf.Round(baseline)),
        idleWord, fontSize: idleFs, modulate: AppTheme.Deck.Unit);
    }
  }
}
