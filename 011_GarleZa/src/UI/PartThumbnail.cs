using Godot;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Engine;

namespace GarleZa.UI;

/// <summary>Thumbnail control that draws a part through the shared stage preview artwork.</summary>
public partial class PartThumbnail : Control
{
	PartDef _part;

	/// <summary>Setting a part queues a redraw.</summary>
	public PartDef Part
	{
		get => _part;
		set { _part = value; QueueRedraw(); }
	}

	public PartThumbnail()
	{
		// The thumbnail never takes clicks from the control beneath it.
		MouseFilter = MouseFilterEnum.Ignore;
		ClipContents = true;
	}

	/// <summary>
	/// The artwork is sized to Size, so a resize must redraw.
	/// </summary>
	public override void _Ready() => Resized += QueueRedraw;

	public override void _Draw()
	{
		PartDef part = _part;
		float width = Size.X;
		float height = Size.Y;
		// A null part or an empty size draws nothing.
		if (part == null || width <= 0f || height <= 0f)
			return;
		StagePartPreviewTile.DrawArtwork(this, new Rect2(Vector2.Zero, new Vector2(width, height)), part);
	}
}
