using System;
using Godot;
using GarleZa.UI;

namespace GarleZa.UI.Hud;

/// <summary>
/// A transparent toggle chip. At rest it shows a hairline frame, and hover
/// strengthens that frame. When lit it shows a colored selection bar and the
/// legend takes the lit color. While held it gets a press overlay. While
/// <see cref="BaseButton.Disabled"/> it draws the plain frame with dimmed text.
/// It is built only from theme values and deck chrome helpers.
/// </summary>
public partial class DeckToggleRow : BaseButton
{
	private string _text = "";
	private bool _lit;
	private Color _litColor = AppTheme.Deck.Green;
	private bool _touch;
	private bool _held;

	/// <summary>The chip legend, stored uppercased.</summary>
	public string Text
	{
		get => _text;
		set
		{
			// A null value throws here. Comparing after uppercasing means setting "abc" over "ABC"
			// causes no relayout.
			string next = value.ToUpperInvariant();
			if (_text == next)
				return;
			_text = next;
			UpdateMinimumSize();
			QueueRedraw();
		}
	}

	/// <summary>The persistent on-state: drawn with the selection bar in <see cref="LitColor"/>.</summary>
	public bool Lit
	{
		get => _lit;
		set
		{
			if (_lit == value)
				return;
			_lit = value;
			QueueRedraw();
		}
	}

	/// <summary>The bar color while <see cref="Lit"/>.</summary>
	public Color LitColor
	{
		get => _litColor;
		set
		{
			if (_litColor == value)
				return;
			_litColor = value;
			QueueRedraw();
		}
	}

	/// <summary>
	/// Selects the touch-size geometry. When off, the compact pointer geometry
	/// is used.
	/// </summary>
	public bool Touch
	{
		get => _touch;
		set
		{
			if (_touch == value)
				return;
			_touch = value;
			// Touch changes the height, so the minimum size is recomputed.
			UpdateMinimumSize();
			QueueRedraw();
		}
	}

	/// <summary>The selection-bar thickness, which depends on the touch geometry.</summary>
	private float BarThickness => DeckChrome.SelectionBarThickness(_touch, AppTheme.Deck.S(1f));

	public override void _Ready()
	{
		FocusMode = FocusModeEnum.None;
		MouseDefaultCursorShape = CursorShape.PointingHand;
		// _Draw reads IsHovered(), so entering and leaving must redraw to swap the frame tone.
		MouseEntered += QueueRedraw;
		MouseExited += QueueRedraw;

		// The press overlay follows the button's down / up events.
		ButtonDown += () => SetHeld(true);
		ButtonUp += () => SetHeld(false);
	}
	public override void _Notification(int what)
	{
		// A scroll that begins cancels the press without a button-up event,
		// so the press overlay is dropped here.
		if (what == NotificationScrollBegin)
			SetHeld(false);
	}

	/// <summary>
	/// Paired with _ExitTree so the handler is attached only while in the tree and never twice.
	/// </summary>
	public override void _EnterTree() => AppTheme.Deck.Changed += OnDeckChanged;

	public override void _ExitTree() => AppTheme.Deck.Changed -= OnDeckChanged;

	private void OnDeckChanged()
	{
		UpdateMinimumSize();
		QueueRedraw();
	}

	private void SetHeld(bool held)
	{
		// Repeated down, up or scroll-cancel events cause no extra redraw.
		if (_held == held)
			return;
		_held = held;
		QueueRedraw();
	}

	public override Vector2 _GetMinimumSize()
	{
		Font font = AppTheme.HudBoldFont;
		int size = AppTheme.Deck.FontSize(11);
		float height = _touch
			? AppTheme.TouchMin(new Vector2(0f, 48f)).Y
			: AppTheme.Deck.S(24f);
		// Width is the legend plus S(8) padding on each side, ceiled: a 40.3 px legend at scale 1
		// gives 57.
		return new Vector2(
			Mathf.Ceil(font.GetStringSize(_text, HorizontalAlignment.Left, -1f, size).X + 2f * AppTheme.Deck.S(8f)),
			Mathf.Ceil(height));
	}
	public override void _Draw()
	{
		Rect2 rect = DeckChrome.Snap(this, new Rect2(Vector2.Zero, Size));
		Color ink;
		Rect2 label = rect;
		// Disabled overrides Lit: a disabled lit chip draws the plain frame with dimmed text.
		if (_lit && !Disabled)
		{
			// The legend is placed in the area that LegendArea keeps clear of the bar.
			DeckChrome.LitLegend(this, rect, _litColor, BarThickness, DeckChrome.BarEdge.Bottom);
			label = DeckChrome.LegendArea(rect, _touch, DeckChrome.CapHeight(AppTheme.Deck.FontSize(11)));
			ink = _litColor;
		}
		else
		{
			DeckChrome.Frame(this, rect, Colors.Transparent, IsHovered() && !Disabled ? AppTheme.Deck.LineStrong : AppTheme.Deck.Line);
			ink = Disabled ? AppTheme.Deck.Unit : AppTheme.Deck.Label;
		}
		// Drawn after the state frame so the overlay covers either state.
		if (_held)
			DeckChrome.Frame(this, rect, AppTheme.Deck.PressLift, Colors.Transparent);

		Font font2 = AppTheme.HudBoldFont;
		int fontSize = AppTheme.Deck.FontSize(11);
		// This inset must match the S(8) padding in _GetMinimumSize or the legend overflows.
		float x = rect.Position.X + AppTheme.Deck.S(8f);
		float baseline = DeckChrome.CapCenteredBaseline(fontSize, label.Position.Y, label.Size.Y);
		DrawString(font2, new Vector2(Mathf.Round(x), Mathf.Round(baseline)), _text, HorizontalAlignment.Left, -1f, fontSize, ink);
	}
}
