using Godot;
using GarleZa.UI;

namespace GarleZa.UI.Hud
{
	/// <summary>
	/// Sequence-deck range row: a left-anchored label, a flex track, and a right-anchored readout. The
	/// track absorbs the row's leftover width, so rows in the dock's column share both outside edges at
	/// any scale or pane width. <see cref="LabelWidth"/> and <see cref="ValueWidth"/> are zero-scale
	/// design pixels (the column supplies them, scaled). Generic: the marker/info tooltip uses it too.
	/// </summary>
	public partial class DeckBar : Control
	{
		public float LabelWidth { get; set; } = 72;
		public float ValueWidth { get; set; } = 56;
		public float TrackWidth { get; set; } = 96;

		string _label = "", _value = "";
		float _fraction;
		Color _fill = AppTheme.Deck.Ink;
		/// <summary>
		/// NaN means "never drawn", so the first Set always repaints.
		/// </summary>
		float _drawnFraction = float.NaN;

		public override void _Ready()
		{
			// The row takes no mouse input, so events pass through to whatever lies beneath it.
			MouseFilter = MouseFilterEnum.Ignore;
			Resized += QueueRedraw;
		}

		/// <summary>
		/// The deck's event would otherwise keep a row alive and repaint it after it leaves the
		/// tree.
		/// </summary>
		public override void _EnterTree() => AppTheme.Deck.Changed += OnDeckChanged;
		public override void _ExitTree() => AppTheme.Deck.Changed -= OnDeckChanged;

		/// <summary>The deck's metrics changed: re-measure and repaint.</summary>
		void OnDeckChanged()
		{
			UpdateMinimumSize();
			QueueRedraw();
		}

		public void Set(string label, string value, float fraction, Color fill)
		{
			fraction = Mathf.Clamp(fraction, 0f, 1f);
			// Fraction moves under 0.01 skip the repaint, but the new value is still stored and
			// used by the next draw (0.500 to 0.505 does not repaint).
			bool dirty = label != _label || value != _value || fill != _fill || float.IsNaN(_drawnFraction)
				|| Mathf.Abs(_drawnFraction - fraction) >= 0.01f;
			// The label is the only input that changes the minimum size.
			if (label != _label) UpdateMinimumSize();
			_label = label; _value = value; _fraction = fraction; _fill = fill;
			if (dirty) QueueRedraw();
		}

		/// <summary>
		/// At scale 1 with the defaults and an empty label: 72 + (96 + 56) + 2 * 6 = 236 wide.
		/// </summary>
		public override Vector2 _GetMinimumSize() =>
			new(Mathf.Max(AppTheme.Deck.S(LabelWidth), LabelPx(_label)) + AppTheme.Deck.S(TrackWidth + ValueWidth) + 2 * AppTheme.Deck.S(6f), Mathf.Ceil(RowHeight()));

		static float LabelPx(string label) => label.Length == 0 ? 0 : Mathf.Ceil(AppTheme.HudFont.GetStringSize(label,
			Godot.HorizontalAlignment.Left, -1,
			AppTheme.Deck.FontSize(12), Godot.TextServer.JustificationFlag.Kashida | Godot.TextServer.JustificationFlag.WordBound, Godot.TextServer.Direction.Auto, Godot.TextServer.Orientation.Horizontal).X);

		/// <summary>Zero-scale design pixels of text at the row metrics the column sizes labels with.</summary>
		public static float DesignWidth(string text) => Mathf.Ceil(AppTheme.HudFont.GetStringSize(text,
			Godot.HorizontalAlignment.Left, -1,
			AppTheme.Deck.FontSize(12), Godot.TextServer.JustificationFlag.Kashida | Godot.TextServer.JustificationFlag.WordBound, Godot.TextServer.Direction.Auto, Godot.TextServer.Orientation.Horizontal).X / Mathf.Max(0.01f, AppTheme.Deck.S(1f)));

		/// <summary>Height of one Deck row; the deck's edge inset sizes against this so the first
		/// row's text band is not clipped.</summary>
		public static float RowHeight() => AppTheme.LayoutFont(AppTheme.HudFont).GetHeight(AppTheme.Deck.FontSize(12)) + AppTheme.Deck.S(2f);

		public override void _Draw()
		{
			_drawnFraction = _fraction;
			Paint(this, new Rect2(Vector2.Zero, Size), _label, _value, _fraction, _fill,
				AppTheme.Deck.S(LabelWidth), AppTheme.Deck.S(ValueWidth));
		}

		/// <summary>
		/// Paints one Deck range row -- left label, flex track, right-anchored readout, the value's unit
		/// at size 11 on the same baseline -- on any canvas item. The instruments share
		/// this with <see cref="DeckBar"/> so the marker tooltip cannot drift out of the family the way
		/// hand-rolled rows did.
		/// </summary>
		public static void Paint(CanvasItem item, Rect2 rect, string label, string value, float fraction, Color fill,
			float labelWidth, float valueWidth)
		{
			var f = AppTheme.HudFont;              // one coverage face, so the unit glyph matches the number
			int fs = AppTheme.Deck.FontSize(12);
			float pad = AppTheme.Deck.S(6f);
			// The baseline is rounded so glyphs land on whole pixels.
			float baseline = Mathf.Round(DeckChrome.CenteredBaseline(f, fs, rect.Position.Y, rect.Size.Y));

			// A label wider than its slot widens the slot.
			labelWidth = Mathf.Max(labelWidth, LabelPx(label));
			item.DrawString(f, new Vector2(rect.Position.X, baseline), label,
				Godot.HorizontalAlignment.Left, -1, fs, AppTheme.Deck.Label);

			// Right-anchored readout: the number in ink, the unit trailing at size 11.
			DeckReadoutText.SplitUnit(value, out string number, out string unit);
			int usize = AppTheme.Deck.FontSize(11);
			// The unit width includes a 4-unit gap, so the number ends before the gap and the unit
			// ends at the row's right edge.
			float uw = unit.Length > 0 ? f.GetStringSize(unit, Godot.HorizontalAlignment.Left, -1, usize).X + AppTheme.Deck.S(4f) : 0;
			float numW = f.GetStringSize(number, Godot.HorizontalAlignment.Left, -1, fs).X;
			item.DrawString(f, new Vector2(Mathf.Round(rect.End.X - uw - numW), baseline), number,
				Godot.HorizontalAlignment.Left, -1, fs, AppTheme.Deck.Ink);
			if (unit.Length > 0)
				item.DrawString(f, new Vector2(Mathf.Round(rect.End.X - uw + AppTheme.Deck.S(4f)), baseline), unit,
					Godot.HorizontalAlignment.Left, -1, usize, AppTheme.Deck.Unit);

			// The track takes the leftover width, its two ends aligning with the column stack's band. The
			// band scales with the deck like the padding does.
			float trackH = AppTheme.Deck.SnapToPixel(AppTheme.Deck.S(6f));
			float x0 = rect.Position.X + labelWidth + pad, x1 = rect.End.X - valueWidth - pad;
			// When the label, readout and padding fill the row, no track is drawn, but the text
			// still is.
			if (x1 <= x0) return;
			float py = rect.Position.Y + (rect.Size.Y - trackH) * 0.5f;
			var track = DeckChrome.Snap(item, new Rect2(x0, py, x1 - x0, trackH));
			item.DrawRect(track, AppTheme.Deck.Track, filled: true);
			if (fraction > 0f)
				item.DrawRect(new Rect2(track.Position, new Vector2(track.Size.X * fraction, track.Size.Y)), fill, filled: true);
		}
	}
}
