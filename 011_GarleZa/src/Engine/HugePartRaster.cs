using System;
using Godot;

namespace GarleZa.Engine;

// A static part whose on-screen extent outgrows what a single texture can hold.
// Only the visible window of the part is painted into an offscreen viewport, at a
// resolution derived from the live screen basis. Two buffers per part alternate: one
// is shown while the other is repainted, and the swap happens once the new paint has
// been presented.
internal static class HugePartRaster
{
	// Largest on-screen extent, in pixels, that is still drawn directly.
	public const double ExtentLimitPx = 2_097_152.0;

	// Extra margin painted beyond the live view when a buffer is requested, and how
	// much bigger than the view a buffer may be before it is replaced.
	private const double WindowMargin = 0.35;
	private const double MaxWindowToVisible = 4.0;

	// A buffer is still used while its resolution is at least this fraction of the
	// wanted one.
	private const double MinResolutionFraction = 0.7;

	// How often entries whose target is gone are released.
	private const ulong PruneEveryFrames = 120;

	// Largest buffer side, smaller on mobile.
	private static readonly int MaxSidePx = OS.HasFeature("mobile") ? 2048 : 4096;

	/// <summary>
	/// Keyed by the caller's key. Each entry owns two buffers for as long as it stays in this map.
	/// </summary>
	private static readonly System.Collections.Generic.Dictionary<string, Entry> Entries = new();

	// Last frame each target drew through this raster, by instance id, so nothing is
	// kept alive.
	private static readonly System.Collections.Generic.Dictionary<ulong, ulong> TargetDrawFrame = new();
	private static readonly System.Collections.Generic.List<string> PruneScratch = new();
	private static readonly System.Collections.Generic.List<ulong> DeadTargetScratch = new();

	// The quad reuses these arrays on every draw.
	private static readonly int[] QuadIndices = { 0, 1, 2, 0, 2, 3 };
	private static readonly Vector2[] QuadPoints = new Vector2[4];
	private static readonly Vector2[] QuadUvs = { new(0, 0), new(1, 0), new(1, 1), new(0, 1) };
	private static readonly Color[] QuadColour = new Color[1];

	// The scene node that owns every buffer's viewport.
	private static HugePartRasterHolder _holder;
	/// <summary>
	/// Starts at zero, so the first prune runs only once the process frame count reaches
	/// PruneEveryFrames.
	/// </summary>
	private static ulong _lastPruneFrame;

	private sealed class Buffer
	{
		public required SubViewport Viewport;
		public required HugePartRasterNode Node;

		// Window this buffer covers, in METRES from the part centre.
		public double X0, Y0, X1, Y1;
		public double PxPerMetre;
		public bool Painted;
		/// <summary>
		/// A fresh buffer covers the empty window at the origin. Serves therefore never accepts it,
		/// because every needed window has positive size.
		/// </summary>
		public int StateHash = int.MinValue;

		// Frames-drawn count after which the requested paint is taken as presented.
		public ulong ReadyAfterDrawn = ulong.MaxValue;
	}

	private sealed class Entry
	{
		public required Buffer A, B;
		public Buffer Shown;
		public Buffer Pending;
		public ulong LastUsedFrame;

		// Instance id of the canvas item that last drew this entry. Kept as a number,
		// never as a reference, so nothing is kept alive.
		public ulong TargetId;
	}

	private readonly record struct Window(double X0, double Y0, double X1, double Y1);

	public static bool Needed(double widthMetres, double heightMetres, double pxPerMetre) =>
		Math.Max(widthMetres, heightMetres) * pxPerMetre > ExtentLimitPx;

	// paint draws the part in METRES with its centre at local (0,0), filling the
	// extent rect `authoredRect`. `visible` is the part's screen rect for this frame.
	// stateHash must change whenever anything that changes the painted picture does.
	public static void Draw(CanvasItem target, in PartScreenBasis basis,
		double widthMetres, double heightMetres, Rect2 visible,
		string key, int stateHash, Color tint,
		System.Action<CanvasItem, Rect2> paint)
	{
		// Degenerate sizes are dropped here, before any entry is created or any divide by the
		// width.
		if (widthMetres <= 0 || heightMetres <= 0 || visible.Size.X <= 0 || visible.Size.Y <= 0)
			return;

		if (Godot.Engine.GetMainLoop() is not SceneTree tree) return;
		ulong frame = Godot.Engine.GetProcessFrames();
		EnsureHolder(tree);
		Prune(frame);

		// The quad corners come from the screen basis, so draw without a local transform.
		target.DrawSetTransformMatrix(Transform2D.Identity);

		double hw = widthMetres / 2;
		double hh = heightMetres / 2;

		Window need;
		// If the visible rect misses the part or the basis cannot be inverted, nothing is drawn
		// and no entry is made.
		if (!LocalWindow(basis, visible, 0, hw, hh, out need))
			return;

		if (!Entries.TryGetValue(key, out var entry))
		{
			entry = new Entry { A = NewBuffer(), B = NewBuffer() };
			Entries[key] = entry;
		}
		entry.LastUsedFrame = frame;
		entry.TargetId = target.GetInstanceId();
		TargetDrawFrame[entry.TargetId] = frame;
		_holder.Watch(entry.TargetId);
		// The swap is gated on frames drawn, not process frames, because it waits for
		// presentation.
		ulong drawn = (ulong)Godot.Engine.GetFramesDrawn();

		// Swap in the pending buffer once its paint has been presented.
		if (entry.Pending is { } queued && drawn > queued.ReadyAfterDrawn
			&& queued.Viewport.IsInsideTree())
		{
			// The viewport is added to the holder deferred, so it may not be in the tree yet.
			entry.Shown = queued;
			entry.Pending = null;
		}

		double ppm = basis.PixelsPerMetre;
		// This keeps the whole part within ExtentLimitPx. A part 1000 m long caps at 2097.152
		// px/m.
		double capPpm = ExtentLimitPx / Math.Max(widthMetres, heightMetres);
		double visibleMetres = Math.Max(visible.Size.X, visible.Size.Y) / ppm;
		// 1.7 is the visible span plus WindowMargin on both sides (1 + 2 × 0.35). For example,
		// 2000 px at 10 px/m is 200 m, giving a 340 m window and at most 4096 / 340 ≈ 12.05 px/m.
		double wantPpm = WantedPixelsPerMetre(capPpm, visibleMetres * 1.7);

		// Repaint into the other buffer when neither the shown nor the pending one
		// covers this frame's window at this state and resolution.
		if (!Serves(entry.Shown, need, stateHash, wantPpm, visibleMetres)
			&& !Serves(entry.Pending, need, stateHash, wantPpm, visibleMetres)
			&& LocalWindow(basis, visible, WindowMargin, hw, hh, out var want))
		{
			// While Shown is still null this picks A. A pending buffer in `other` is simply
			// repainted.
			Buffer other = entry.Shown == entry.A ? entry.B : entry.A;
			Request(other, want, hw, hh, wantPpm, stateHash, paint,
				new Rect2((float)(-hw), (float)(-hh), (float)widthMetres, (float)heightMetres));
			entry.Pending = other;
			// Rewatched so the holder keeps polling until this paint lands.
			_holder.Watch(entry.TargetId);
		}
		Buffer b = entry.Shown;
		// A buffer painted for an older state is never shown. Nothing is drawn until the new paint
		// is swapped in.
		if (b is not { Painted: true } || b.StateHash != stateHash)
			return;
		var tex = b.Viewport.GetTexture();
		if (tex == null) return;

		// Corners go through the live basis, so a buffer painted at an older zoom or angle still
		// lands in place.
		Corner(basis, b.X0, b.Y0, 0);
		Corner(basis, b.X1, b.Y0, 1);
		Corner(basis, b.X1, b.Y1, 2);
		Corner(basis, b.X0, b.Y1, 3);
		QuadColour[0] = tint;
		RenderingServer.CanvasItemAddTriangleArray(target.GetCanvasItem(),
			QuadIndices, QuadPoints, QuadColour, QuadUvs, null, null, tex.GetRid());
	}

	// The wanted resolution: capped by the extent limit and by the largest buffer side.
	private static double WantedPixelsPerMetre(double capPpm, double windowMetres)
	{
		// The 1e-9 floor avoids a divide by zero.
		return Math.Min(capPpm, MaxSidePx / Math.Max(windowMetres, 1e-9));
	}

	private static bool Serves(Buffer b, in Window need, int stateHash,
		double wantPpm, double visibleMetres)
	{
		// Rejects a buffer with another state, one that misses part of the window, one below 70%
		// of the wanted resolution, or one spanning more than 4× the view.
		return b != null
			&& b.StateHash == stateHash
			&& b.X0 <= need.X0 && b.Y0 <= need.Y0 && b.X1 >= need.X1 && b.Y1 >= need.Y1
			&& b.PxPerMetre >= wantPpm * MinResolutionFraction
			&& Math.Max(b.X1 - b.X0, b.Y1 - b.Y0) <= visibleMetres * MaxWindowToVisible;
	}

	private static void Corner(in PartScreenBasis basis, double x, double y, int i)
	{
		var (sx, sy) = basis.Apply(x, y);
		QuadPoints[i] = new Vector2((float)sx, (float)sy);
	}

	private static bool LocalWindow(
		in PartScreenBasis basis, Rect2 visible, double margin,
		double halfW, double halfH, out Window window)
	{
		window = default;
		double marginX = visible.Size.X * margin, marginY = visible.Size.Y * margin;

		// Map the four corners of the widened screen rect back into part-local metres
		// and bound them, clamped to the part itself.
		double x0 = double.PositiveInfinity, y0 = double.PositiveInfinity;
		double x1 = double.NegativeInfinity, y1 = double.NegativeInfinity;
		for (int i = 0; i < 4; i++)
		{
			// Bit 0 of i picks left or right, and bit 1 picks top or bottom.
			double sx = (i & 1) == 0 ? visible.Position.X - marginX : visible.End.X + marginX;
			double sy = (i & 2) == 0 ? visible.Position.Y - marginY : visible.End.Y + marginY;
			if (!basis.TryApplyInverse(sx, sy, out var rx, out var ry))
				return false;
			x0 = Math.Min(x0, rx); x1 = Math.Max(x1, rx);
			y0 = Math.Min(y0, ry); y1 = Math.Max(y1, ry);
		}

		x0 = Math.Max(x0, -halfW);
		x1 = Math.Min(x1, halfW);
		y0 = Math.Max(y0, -halfH);
		y1 = Math.Min(y1, halfH);
		// The negated form also rejects NaN bounds.
		if (!(x1 > x0) || !(y1 > y0)) return false;

		window = new Window(x0, y0, x1, y1);
		return true;
	}

	// Sizes the buffer to the window snapped to whole pixels and queues one paint.
	private static void Request(Buffer buffer, in Window window,
		double halfW, double halfH, double ppm, int stateHash,
		System.Action<CanvasItem, Rect2> paint, Rect2 authoredRect)
	{
		// Snapped outward from the part's corner. At 10 px/m, a window edge 12.34 m in becomes 123
		// px, which is 12.3 m.
		double x = Math.Floor((window.X0 + halfW) * ppm);
		double xEnd = Math.Ceiling((window.X1 + halfW) * ppm);
		double y = Math.Floor((window.Y0 + halfH) * ppm);
		double yEnd = Math.Ceiling((window.Y1 + halfH) * ppm);

		// When clamped at MaxSidePx, X1/Y1 end where the pixels end, so the buffer can cover less
		// than asked.
		int w = (int)Math.Clamp(xEnd - x, 1, MaxSidePx);
		int h = (int)Math.Clamp(yEnd - y, 1, MaxSidePx);
		buffer.X0 = -halfW + x / ppm;
		buffer.Y0 = -halfH + y / ppm;
		buffer.X1 = Math.Min(halfW, buffer.X0 + w / ppm);
		buffer.Y1 = Math.Min(halfH, buffer.Y0 + h / ppm);
		buffer.PxPerMetre = ppm;
		buffer.StateHash = stateHash;

		var size = new Vector2I(w, h);
		if (buffer.Viewport.Size != size) buffer.Viewport.Size = size;

		var node = buffer.Node;
		node.Paint = paint;
		node.AuthoredRect = authoredRect;

		// Maps the buffer's window in metres onto its pixels.
		node.ScaleX = w / (buffer.X1 - buffer.X0);
		node.ScaleY = h / (buffer.Y1 - buffer.Y0);
		node.OffsetX = -buffer.X0 * node.ScaleX;
		node.OffsetY = -buffer.Y0 * node.ScaleY;
		node.QueueRedraw();

		// Once renders a single frame, after which the viewport stops updating.
		buffer.Viewport.RenderTargetUpdateMode = SubViewport.UpdateMode.Once;
		// Combined with the strict `>` checks, the swap is allowed from the third frame drawn
		// after this request.
		buffer.ReadyAfterDrawn = (ulong)Godot.Engine.GetFramesDrawn() + 2;
		// Painted is set at request time. Showing still waits on ReadyAfterDrawn.
		buffer.Painted = true;
	}

	private static Buffer NewBuffer()
	{
		var viewport = new SubViewport
		{
			TransparentBg = true,
			Disable3D = true,
			Size = new Vector2I(1, 1),
			RenderTargetClearMode = SubViewport.ClearMode.Always,
			RenderTargetUpdateMode = SubViewport.UpdateMode.Disabled,
			CanvasItemDefaultTextureFilter = Viewport.DefaultCanvasItemTextureFilter.Linear,
		};
		var node = new HugePartRasterNode();
		viewport.AddChild(node);
		// Deferred, so the holder may still be on its way into the tree.
		_holder.CallDeferred(Node.MethodName.AddChild, viewport);
		return new Buffer { Viewport = viewport, Node = node };
	}

	// The holder lives under the scene root; when it is gone, every buffer went with it.
	private static void EnsureHolder(SceneTree tree)
	{
		if (_holder is not null && GodotObject.IsInstanceValid(_holder))
			return;
		_holder = new HugePartRasterHolder { Name = "HugePartRasters" };
		// The old entries' viewports were children of the previous holder, so they are forgotten
		// with it.
		Entries.Clear();
		tree.Root.CallDeferred(Node.MethodName.AddChild, _holder);
	}

	// Returns true while a pending buffer of the target is still waiting to be presented.
	// Once one is ready, queues the target's redraw so it swaps, and returns false.
	internal static bool RedrawLanded(ulong targetId)
	{
		ulong drawn = (ulong)Godot.Engine.GetFramesDrawn();
		bool waiting = false;
		foreach (var entry in Entries.Values)
		{
			if (entry.TargetId != targetId) continue;
			if (entry.Pending is not { } queued) continue;
			if (drawn > queued.ReadyAfterDrawn && queued.Viewport.IsInsideTree())
			{
				var target = GodotObject.InstanceFromId(targetId) as CanvasItem;
				if (target != null && GodotObject.IsInstanceValid(target))
					target.QueueRedraw();
				// False stops the holder's watch. The queued redraw runs Draw, which performs the
				// swap.
				return false;
			}
			waiting = true;
		}
		return waiting;
	}

	private static void Prune(ulong frame)
	{
		// Unsigned subtraction is safe because the process frame count only grows.
		if (frame - _lastPruneFrame < PruneEveryFrames) return;
		_lastPruneFrame = frame;

		PruneScratch.Clear();
		foreach (var (key, entry) in Entries)
		{
			// Freed or out of the tree is dead.
			var target = GodotObject.InstanceFromId(entry.TargetId) as CanvasItem;
			bool alive = target != null && GodotObject.IsInstanceValid(target) && target.IsInsideTree();
			// The target has since drawn through another entry, so this one is no longer used.
			bool stale = alive
				&& TargetDrawFrame.TryGetValue(entry.TargetId, out var at) && at > entry.LastUsedFrame && at < frame;
			if (!alive || stale) PruneScratch.Add(key);
		}
		DeadTargetScratch.Clear();
		foreach (var id in TargetDrawFrame.Keys)
			if (GodotObject.InstanceFromId(id) is not CanvasItem t || !GodotObject.IsInstanceValid(t))
				DeadTargetScratch.Add(id);
		// Removals are collected first because a dictionary cannot change while it is enumerated.
		foreach (var id in DeadTargetScratch) TargetDrawFrame.Remove(id);
		foreach (var key in PruneScratch)
		{
			var entry = Entries[key];
			Entries.Remove(key);
			Free(entry.A);
			Free(entry.B);
		}
	}

	private static void Free(Buffer b)
	{
		// Freeing the viewport also frees its raster node child.
		if (GodotObject.IsInstanceValid(b.Viewport)) b.Viewport.QueueFree();
	}
}
