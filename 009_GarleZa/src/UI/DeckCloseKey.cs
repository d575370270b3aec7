using Godot;
using GarleZa.UI.Hud;

namespace GarleZa.UI;

/// <summary>
/// Close key for the flight deck's control panels.
/// Stays in place in every state: hover draws a ruled frame,
/// a held press draws a filled underbed.
/// </summary>
public partial class DeckCloseKey : BaseButton
{
	private bool _held;

	public float Side { get; set; }

	public override void _Ready()
	{
		FocusMode = FocusModeEnum.None;
		MouseDefaultCursorShape = CursorShape.PointingHand;
		SizeFlagsVertical = SizeFlags.ShrinkCenter;

		// Redraw on hover changes and on press changes.
		MouseEntered += QueueRedraw;
		MouseExited += QueueRedraw;
		ButtonDown += () => SetHeld(true);
		ButtonUp += () => SetHeld(false);
	}

	private void SetHeld(bool held)
	{
		// Skips repeat states so a press or release queues only one redraw.
		if (_held == held)
		{
			return;
		}

		_held = held;
		QueueRedraw();
	}

	/// <summary>
	/// Rounds up so a fractional Side never shrinks the key: Side 13.4 gives a 14 by 14 minimum.
	/// </summary>
	public override Vector2 _GetMinimumSize() => new(Mathf.Ceil(Side), Mathf.Ceil(Side));

	public override void _Draw()
	{
		// Sides land on whole device pixels; the strokes follow.
		var box = DeckChrome.Snap(this, new Rect2(Vector2.Zero, Size));
		bool hover = IsHovered();

		if (_held)
		{
			var underbed = AppTheme.PressLift;
			DeckChrome.Frame(this, box, underbed.Value, Colors.Transparent);
		}
		else if (hover)
		{
			var lift = AppTheme.Rule;
			DeckChrome.Frame(this, box, Colors.Transparent, lift.Value);
		}

		// The cross spans 36% of the shorter side: a 20 by 24 box gives half 3.6, a 7.2 square.
		float half = Mathf.Min(box.Size.X, box.Size.Y) * 0.18f;
		var center = box.GetCenter();
		var bounds = new Rect2(
			center.X - half,
			center.Y - half,
			half * 2f,
			half * 2f);
		var stroke = (Color)(hover ? AppTheme.TextPrimary : AppTheme.TextSecondary);
		DeckChrome.Cross(this, bounds, stroke);
	}
}
