using System;
using Godot;

namespace GarleZa.UI;

/// <summary>
/// Rows for build-side issue lists: each warning or error names what is wrong and may carry a locate action that frames the offending part(s) in the assembly view.
/// With a locate the card is the whole click target, and a crosshair glyph says that a click there surfaces the part.
/// </summary>
public static class IssueListRows
{
	const float CardHeight = 44f;

	/// <summary>The one severity tint, so every issue of the same class reads the same whichever screen it is in.</summary>
	public static UiColor SeverityTint(bool isError) => isError ? AppTheme.Danger : AppTheme.Warning;

	/// <summary>One issue as a row card. A <paramref name="locate"/> gives the card its tooltip and a crosshair naming what a click there does; without one the card carries neither, so it never promises a reaction that isn't there.</summary>
	public static Control Card(string text, bool isError, Action locate, string locateTooltip)
	{
		PanelContainer card = UiKit.RowCard(locate);
		card.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
		card.CustomMinimumSize = AppTheme.TouchMin(new Vector2(0f, CardHeight));
		HBoxContainer row = new HBoxContainer
		{
			SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
			SizeFlagsVertical = Control.SizeFlags.ShrinkCenter,
			MouseFilter = Control.MouseFilterEnum.Ignore,
		};
		row.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(8f)));
		card.AddChild(row);
		Control body = Row(text, isError);
		// The body ignores the mouse so that clicks over the text reach the card, which is the
		// whole click target.
		body.MouseFilter = Control.MouseFilterEnum.Ignore;
		row.AddChild(body);
		// The tooltip and crosshair are added only when there is a locate action, so a card
		// without one offers no click.
		if (locate != null)
		{
			card.TooltipText = locateTooltip;
			Label icon = UiKit.IconLabel(LucideIcons.Crosshair, 14, AppTheme.TextSecondary);
			icon.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
			row.AddChild(icon);
		}
		return card;
	}

	public static Control Row(string text, bool isError)
	{
		HBoxContainer hbox = new HBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
		hbox.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(8f)));
		// The icon keeps to the top of the row instead of centring against a taller label.
		Label icon = UiKit.IconLabel(isError ? LucideIcons.CircleX : LucideIcons.TriangleAlert, 14, SeverityTint(isError));
		icon.SizeFlagsVertical = Control.SizeFlags.ShrinkBegin;
		hbox.AddChild(icon);
		// Only the first character is upper-cased. Empty text passes through unchanged, since
		// indexing it would throw.
		Label label = UiKit.BodyLabel(text.Length > 0 ? char.ToUpperInvariant(text[0]) + text.Substring(1) : text, 14, AppTheme.TextPrimary);
		label.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
		hbox.AddChild(label);
		return hbox;
	}
}
