/*
 * Runs a page transition: Capture photographs the viewport while the old page still shows, and
 * Into lays that photo over the host's area in the host's parent. A tween then drives both from t
 * 0 to 1 over Seconds, shifting the host's margins toward their base values while the photo slides
 * away one width. Capture must run before the content swap.
 */
using Godot;

namespace GarleZa.UI;

/// <summary>Page motion: a snapshot of the old page slides out while the live host slides in by shifting its margins, clipped to the host.</summary>
internal sealed class PageSlide
{
	const float Seconds = 0.22f;
	static readonly StringName MarginLeft = (StringName)"margin_left";
	static readonly StringName MarginRight = (StringName)"margin_right";

	readonly ScreenSnapshot _shot;
	readonly Rect2 _rect;
	readonly int _direction;

	PageSlide(ScreenSnapshot shot, Rect2 rect, int direction)
	{
		_shot = shot;
		_rect = rect;
		_direction = direction;
	}

	/// <summary>Captures the area as it looks now, before its content is swapped; null when there is no direction or nothing on screen to slide.</summary>
	public static PageSlide Capture(Control area, int direction)
	{
		// With no direction there is no motion, and an off-screen area has nothing worth
		// photographing.
		if (direction == 0 || !SelectionGlide.OnScreen(area))
			return null;
		Rect2 rect = area.GetGlobalRect();
		if (rect.Size.X < 1f || rect.Size.Y < 1f)
			return null;
		ScreenSnapshot shot = ScreenSnapshot.Capture(area.GetViewport());
		// A snapshot without a texture is still released.
		if (shot?.Texture == null)
		{
			shot?.Release();
			return null;
		}
		return new PageSlide(shot, rect, direction);
	}

	public static void Begin(MarginContainer host, int direction) => Capture(host, direction)?.Into(host);

	public void Into(MarginContainer host)
	{
		// With no parent to hold the overlay, the snapshot is released and the host is left as is.
		if (!host.IsInsideTree() || host.GetParent() is not Node overlayParent)
		{
			_shot.Release();
			return;
		}
		var old = _shot.Overlay("PageSlideOld", _rect, out TextureRect photo);
		if (old == null || photo == null)
			return;
		// Clipping hides host content pushed past its edges by the margin shift.
		host.ClipContents = true;
		int baseLeft = host.GetThemeConstant(MarginLeft);
		int baseRight = host.GetThemeConstant(MarginRight);
		overlayParent.AddChild(old);
		float width = _rect.Size.X;
		int direction = _direction;
		Rect2 rect = _rect;
		// Example: direction 1, width 400, t 0.25: left margin +300 and right −300, while the
		// photo moves 100 further left.
		void set(float t)
		{
			if (!GodotObject.IsInstanceValid(host))
				return;
			float moved = Mathf.Round(direction * width * (1f - t));
			host.AddThemeConstantOverride(MarginLeft, baseLeft + (int)moved);
			host.AddThemeConstantOverride(MarginRight, baseRight - (int)moved);
			if (GodotObject.IsInstanceValid(photo))
				photo.Position = new Vector2(-rect.Position.X - Mathf.Round(direction * width * t), -rect.Position.Y);
		}
		// Restores the margins read before the tween, so the host ends at its normal layout.
		void finish()
		{
			if (GodotObject.IsInstanceValid(host))
			{
				host.AddThemeConstantOverride(MarginLeft, baseLeft);
				host.AddThemeConstantOverride(MarginRight, baseRight);
			}
			old.QueueFree();
		}
		set(0f);
		// The tween is bound to the overlay, so freeing the overlay also stops it.
		var tween = old.CreateTween();
		tween.TweenMethod(Callable.From<float>(set), 0f, 1f, Seconds).SetTrans(Tween.TransitionType.Cubic).SetEase(Tween.EaseType.Out);
		tween.TweenCallback(Callable.From(finish));
	}
}
