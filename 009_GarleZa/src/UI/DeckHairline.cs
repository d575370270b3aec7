using Godot;
using GarleZa.UI.Hud;

namespace GarleZa.UI;

/// <summary>
/// The hairline laid between deck cells: vertical where the strip it fills is
/// taller than wide, horizontal otherwise. It ignores the mouse and fills its parent.
/// </summary>
public partial class DeckHairline : Control
{
	public override void _Ready()
	{
		MouseFilter = MouseFilterEnum.Ignore;
		SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);

		// Redraw whenever the strip is resized.
		Resized += QueueRedraw;
	}

	public override void _Draw()
	{
		// Ruled on the canvas pixel grid, snapped at the control's origin so the
		// line keeps its weight as the view moves.
		var origin = GetGlobalTransformWithCanvas().Origin;

		// A square or wider strip draws horizontal.
		if (Size.Y > Size.X)
		{
			// The offset from the origin to its snapped canvas position puts the line on the grid
			// whatever fraction the origin carries.
			float localX = AppTheme.Deck.SnapToPixel(origin.X) - origin.X;
			DeckChrome.VLine(this, localX, 0, Size.Y, AppTheme.Rule.Value);
		}
		else
		{
			float localY = AppTheme.Deck.SnapToPixel(origin.Y) - origin.Y;
			DeckChrome.HLine(this, 0, Size.X, localY, AppTheme.Rule.Value);
		}
	}
}
