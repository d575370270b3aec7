using System.Collections.Generic;
using Godot;

namespace GarleZa.Engine;

// Parent of the raster buffers. Watches targets with a pending buffer and keeps
// asking for their redraw until it has been queued.
internal partial class HugePartRasterHolder : Node
{
	private readonly System.Collections.Generic.HashSet<ulong> _watched = new();
	private readonly System.Collections.Generic.List<ulong> _done = new();

	public void Watch(ulong targetId) => _watched.Add(targetId);

	public override void _Process(double delta)
	{
		if (_watched.Count == 0) return;
		_done.Clear();
		// An id is kept while RedrawLanded returns true. False means its redraw was queued or
		// nothing is pending.
		foreach (var id in _watched)
			if (!HugePartRaster.RedrawLanded(id)) _done.Add(id);
		// Removed after the loop so the set is not changed mid-enumeration.
		foreach (var id in _done) _watched.Remove(id);
	}
}
