using Godot;
using GarleZa.UI;

namespace GarleZa.UI.Hud;

/// <summary>
/// A capacity bar: a recess in the themed track tone that fills from left to
/// right in a caller-supplied color.
/// </summary>
public partial class DeckTrack : Control
{
	private float _fraction;
	/// <summary>
	/// NaN marks never drawn, so the first Fraction set always redraws.
	/// </summary>
	private float _drawn = float.NaN;
	private Color _fill = AppTheme.Deck.TapeFill;

	public float Fraction
	{
		get => _fraction;
		set
		{
			// Compared with the last drawn value, so small steps add up: from 0.50, 0.505 skips
			// and 0.52 redraws.
			_fraction = Mathf.Clamp(value, 0f, 1f);
			// Redraw only when the fill visibly moves (by at least one percent).
			if (float.IsNaN(_drawn) || Mathf.Abs(_drawn - _fraction) >= 0.01f)
				QueueRedraw();
		}
	}

	public Color Fill
	{
		get => _fill;
		set
		{
			if (_fill == value)
				return;
			_fill = value;
			QueueRedraw();
		}
	}

	public override void _Ready()
	{
		// Ignores the mouse so input passes to controls beneath.
		MouseFilter = MouseFilterEnum.Ignore;
		SizeFlagsHorizontal = SizeFlags.ExpandFill;
		Resized += QueueRedraw;
	}

	public override void _EnterTree() => AppTheme.Deck.Changed += OnDeckChanged;

	public override void _ExitTree() => AppTheme.Deck.Changed -= OnDeckChanged;

	private void OnDeckChanged()
	{
		UpdateMinimumSize();
		QueueRedraw();
	}

	public override Vector2 _GetMinimumSize() => new Vector2(0f, Mathf.Ceil(AppTheme.Deck.S(6f)));

	public override void _Draw()
	{
		_drawn = _fraction;
		float height = AppTheme.Deck.SnapToPixel(AppTheme.Deck.S(6f));
		// Centers the bar: Size.Y 10 and height 6 put its top at 2.
		Rect2 rect = DeckChrome.Snap(this, new Rect2(0f, (Size.Y - height) * 0.5f, Size.X, height));

		DrawRect(rect, AppTheme.Deck.Track);

		if (_fraction > 0f)
			DrawRect(new Rect2(rect.Position, new Vector2(rect.Size.X * _fraction, rect.Size.Y)), _fill);
	}
}
