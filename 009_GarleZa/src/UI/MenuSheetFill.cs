/*
 * Covers the union of every visible menu page that shares a content root with one named ColorRect,
 * placed as a sibling drawn behind that root and created on first need. Sync returns false when
 * full-bleed mode is off or the root has no Control parent, otherwise true.
 */
using Godot;
namespace GarleZa.UI;

/// <summary>
/// Keeps one full-page sheet behind the content root of the open menu pages.
/// </summary>
internal static class MenuSheetFill
{
	private const string FillName = "MenuSheetFill";
	public const float PageAlpha = 0.94f;

	public static bool Sync(MenuPage page)
	{
		if (!MenuPage.FullBleed) return false;

		Control content = SwipeBack.ContentRootOf(page);
		if (content?.GetParent() is not Control host) return false;

		Vector2 displacement = SwipeBack.Displacement(content);
		ColorRect fill = host.GetNodeOrNull<ColorRect>(FillName);
		Rect2? envelope = null;
		foreach (Node node in page.GetTree().GetNodesInGroup("swipe_back_pages"))
		{
			if (node is not MenuPage open || !open.IsVisibleInTree()
				|| SwipeBack.ContentRootOf(open) != content)
				continue;
			Rect2 bounds = open.GetGlobalRect();
			// Bounds are measured as if the content were not displaced, so a page at x 300 with
			// displacement 300 yields x 0.
			bounds.Position -= displacement;
			envelope = envelope.HasValue ? envelope.Value.Merge(bounds) : bounds;
		}

		if (!envelope.HasValue)
		{
			if (fill != null && fill.Visible)
				fill.Visible = false;
			return true;
		}

		if (fill == null)
		{
			fill = new ColorRect { Name = FillName, MouseFilter = Control.MouseFilterEnum.Ignore };
			host.AddChild(fill);
			// Inserting at the content's index pushes the content one slot later, so the fill
			// draws behind it.
			host.MoveChild(fill, content.GetIndex());
		}
		fill.SetUiColor(AppTheme.SurfaceFill(AppTheme.Surface, PageAlpha));
		// The envelope is global, so it is mapped into host-local space before setting Position
		// and Size.
		Rect2 target = host.GetGlobalTransform().AffineInverse() * envelope.Value;
		if (fill.Position != target.Position) fill.Position = target.Position;
		if (fill.Size != target.Size) fill.Size = target.Size;
		if (!fill.Visible) fill.Visible = true;
		return true;
	}
}
