/*
 * Draws a keycap surface at the panel's size and eases its hover and press amounts toward
 * caller-set targets. Configure sets the variant, radius and scaled margins; SetHover and SetPress
 * wake per-frame processing, which redraws until both values settle and then sleeps.
 */
using Godot;

namespace GarleZa.UI;

/// <summary>
/// Raised-keycap panel: the shared <see cref="KeycapChrome"/> surface as a container background.
/// Hover/press targets drive a smoothed 0→1 easing.
/// </summary>
public partial class KeycapPanel : PanelContainer
{
	KeycapChrome.Variant _variant = KeycapChrome.Variant.Card;
	float _radius = 2f;
	/// <summary>
	/// The `T` fields are the eased values passed to drawing; the targets are what they move
	/// toward.
	/// </summary>
	float _hoverT, _pressT, _hoverTarget, _pressTarget;

	public void Configure(KeycapChrome.Variant variant, float radius, float marginX, float marginY)
	{
		_variant = variant;
		_radius = radius;
		UiThemeBinding.AddUiStyleboxOverride(this, "panel", new StyleBoxEmpty
		{
			ContentMarginLeft = AppTheme.S(marginX),
			ContentMarginRight = AppTheme.S(marginX),
			ContentMarginTop = AppTheme.S(marginY),
			ContentMarginBottom = AppTheme.S(marginY)
		});
		QueueRedraw();
	}

	public void SetHover(float target)
	{
		// An unchanged target returns early, so processing is not restarted for nothing.
		if (Mathf.IsEqualApprox(_hoverTarget, target))
			return;
		_hoverTarget = target;
		SetProcess(true);
	}

	public void SetPress(float target)
	{
		if (Mathf.IsEqualApprox(_pressTarget, target))
			return;
		_pressTarget = target;
		SetProcess(true);
	}

	/// <summary>
	/// Processing starts off; only a target change turns it on.
	/// </summary>
	public override void _Ready() => SetProcess(false);

	public override void _Notification(int what)
	{
		// The surface is drawn to the panel's size — redraw when it changes.
		if (what == NotificationResized)
			QueueRedraw();
		base._Notification(what);
	}

	public override void _Process(double delta)
	{
		float oldHover = _hoverT;
		float oldPress = _pressT;
		_hoverT = Mathf.MoveToward(_hoverT, _hoverTarget, (float)delta * 7f);
		// Press eases faster: at 60 fps it moves 12/60 = 0.2 per frame, so 0→1 takes five frames.
		_pressT = Mathf.MoveToward(_pressT, _pressTarget, (float)delta * 12f);
		if (!Mathf.IsEqualApprox(oldHover, _hoverT) || !Mathf.IsEqualApprox(oldPress, _pressT))
		{
			QueueRedraw();
			return;
		}
		// Neither value moved this frame, so processing stops until a new target arrives.
		SetProcess(false);
	}

	public override void _Draw()
	{
		KeycapChrome.Draw(this, new Rect2(Vector2.Zero, Size), _radius, _variant, _hoverT, _pressT);
	}
}
