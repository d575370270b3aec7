using System;
using Godot;

namespace GarleZa.Engine;

// Paints a part into its raster buffer, scaled and offset so the buffer's window in
// metres fills the viewport.
internal partial class HugePartRasterNode : Node2D
{
	public Action<CanvasItem, Rect2> Paint;

	public double ScaleX = 1, ScaleY = 1;
	public Rect2 AuthoredRect;
	public double OffsetX, OffsetY;

	public override void _Draw()
	{
		if (Paint == null) return;
		// Maps metres onto buffer pixels for the paint. The transform is reset afterwards so later
		// draws on this node are unaffected.
		DrawSetTransformMatrix(new Transform2D(
			new Vector2((float)ScaleX, 0), new Vector2(0, (float)ScaleY),
			new Vector2((float)OffsetX, (float)OffsetY)));
		Paint(this, AuthoredRect);
		DrawSetTransformMatrix(Transform2D.Identity);
	}
}
