using System.Collections.Generic;
using Godot;
using GarleZa.Core.Bodies;

namespace GarleZa.UI;

/// <summary>
/// Shared body-row presentation for body trees: the icon a body row
/// shows at rest, and the indentation wrap that lets a row sit nested
/// under an expanded parent.
/// </summary>
public static class BodyTreeRows
{
	/// <summary>
	/// At-rest Lucide icon for a body row. Resolution order, most
	/// specific first: black hole ⇒ circle-dot; a star ⇒ sun;
	/// barycenter ⇒ orbit; everything else ⇒ globe. The optional
	/// catalog <paramref name="byId"/> index is passed on to the star test.
	/// </summary>
	public static string IconFor(BodyDef body, IReadOnlyDictionary<string, BodyDef>? byId = null)
	{
		// Tested first, so a black hole keeps its icon even if the star test would also match.
		if (body.BlackHole is not null)
			return LucideIcons.CircleDot;
		if (BodyShine.IsStar(body, byId))
			return LucideIcons.Sun;
		return body.IsBarycenter ? LucideIcons.Orbit : LucideIcons.Globe;
	}

	/// <summary>
	/// Wraps <paramref name="row"/> in a leading indent of 16px per
	/// <paramref name="depth"/> level, so a child body reads as nested
	/// under its parent. A depth of 0 or less leaves the row un-indented.
	/// </summary>
	public static Control Indented(Control row, int depth)
	{
		// Pass lets mouse events continue to the parent instead of stopping at this wrapper.
		var wrap = new MarginContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill, MouseFilter = Control.MouseFilterEnum.Pass };
		// Depth is clamped at 0 so a negative depth adds no margin, and the product is rounded
		// because the margin constant takes an integer.
		wrap.AddThemeConstantOverride("margin_left", Mathf.RoundToInt(AppTheme.S(16) * System.Math.Max(0, depth)));
		wrap.AddChild(row);
		return wrap;
	}
}
