using System;
using Godot;

namespace GarleZa.UI;

/// <summary>Shared per-frame budget for deferred UI art, so a frame always makes at least one draw but never starts another once the budget is spent.</summary>
internal static class LazyArtDraw
{
	const ulong FrameBudgetUsec = 6000;
	/// <summary>
	/// This starts at a value no frame number reaches, so the first call always resets the
	/// counters.
	/// </summary>
	static ulong _frame = ulong.MaxValue;
	static ulong _spentUsec;
	static int _draws;

	static void Roll()
	{
		ulong frame = Godot.Engine.GetProcessFrames();
		if (frame == _frame)
			return;
		_frame = frame;
		_spentUsec = 0;
		_draws = 0;
	}

	public static bool MayDraw()
	{
		Roll();
		// The first draw of a frame always runs. A draw that has already started is never cut
		// short, so a frame can go past 6 ms by one load.
		return _draws == 0 || _spentUsec < FrameBudgetUsec;
	}

	public static ulong Begin() => Time.GetTicksUsec();

	public static void End(ulong startUsec)
	{
		Roll();
		_spentUsec += Time.GetTicksUsec() - startUsec;
		_draws++;
	}

	/// <summary>Whether the item is visible and lies within half a clip size of its nearest scroll container, or of the viewport when there is none. The scroll container is looked up once and cached by the caller.</summary>
	public static bool NearView(Control item, ref ScrollContainer scroll, ref bool resolved)
	{
		if (!item.IsVisibleInTree())
			return false;
		Rect2 rect = item.GetGlobalRect();
		if (rect.Size.X <= 0f || rect.Size.Y <= 0f)
			return false;
		// The search is repeated only if it was never done or the cached container has been freed.
		if (!resolved || (scroll != null && !GodotObject.IsInstanceValid(scroll)))
		{
			scroll = null;
			for (Node parent = item.GetParent(); parent != null; parent = parent.GetParent())
			{
				if (parent is ScrollContainer candidate)
				{
					scroll = candidate;
					break;
				}
			}
			resolved = true;
		}
		Rect2 clip = scroll != null ? scroll.GetGlobalRect() : item.GetViewportRect();
		// Example: an 800x600 clip grows by 400 on each side, so anything inside a 1600x1400 area
		// counts as near.
		float shelves = Mathf.Max(clip.Size.X, clip.Size.Y) * 0.5f;
		return clip.Grow(shelves).Intersects(rect);
	}
}

/// <summary>A texture-only button whose texture load waits until it is near view and within the frame's draw budget.</summary>
public partial class LazyTextureButton : TextureButton
{
	Func<Texture2D> _loader;
	Action<Texture2D> _loaded;
	ScrollContainer _scroll;
	bool _scrollResolved;

	public void LoadLater(Func<Texture2D> loader, Action<Texture2D> loaded = null)
	{
		_loader = loader;
		_loaded = loaded;
		SetProcess(true);
	}

	/// <summary>Sets an already made texture and drops any pending load.</summary>
	public void Publish(Texture2D texture)
	{
		_loader = null;
		SetProcess(false);
		TextureNormal = texture;
	}

	public override void _Ready()
	{
		// When LoadLater ran before the node entered the tree, processing stays on.
		if (_loader == null)
			SetProcess(false);
	}

	public override void _Process(double delta)
	{
		if (_loader == null)
		{
			SetProcess(false);
			return;
		}
		if (!LazyArtDraw.MayDraw() || !LazyArtDraw.NearView(this, ref _scroll, ref _scrollResolved))
			return;
		// The fields are cleared before the loader runs. A throwing loader is therefore tried
		// once, and a LoadLater called from the callback stays pending.
		Func<Texture2D> loader = _loader;
		Action<Texture2D> loaded = _loaded;
		_loader = null;
		_loaded = null;
		SetProcess(false);
		ulong started = LazyArtDraw.Begin();
		Texture2D texture = loader();
		LazyArtDraw.End(started);
		TextureNormal = texture;
		loaded?.Invoke(texture);
	}
}
