using Godot;
using AppDeck = GarleZa.UI.Hud.DeckChrome;

namespace GarleZa.UI;

/// <summary>
/// Shared chrome painter for keys, lit lamps, rows and cards, built on the
/// DeckChrome primitives (Frame, HLine, LitLegend, SelectionBarThickness).
/// </summary>
public static class DeckAppChrome
{
	public enum Face { Key, Lit, LitNoBar, Row, Card }

	/// <summary>Paints the chrome for `face` into `local`; `unit` scales the selection bar.</summary>
	public static void Draw(CanvasItem item, Rect2 local, Face face, Color state, float hoverT, float pressT, bool disabled, float unit)
	{
		var bg = AppDeck.SnapInside(item, local);
		bool mobile = AppTheme.IsMobile;
		Color pressLift = AppTheme.PressLift;
		Color rule = AppTheme.Rule;
		switch (face)
		{
			case Face.Row:
				{
					// Hover counts at 60% and press at full strength. Disabled rows draw no tint,
					// only the rule.
					float tone = disabled ? 0f : Mathf.Max(hoverT * 0.6f, pressT);
					if (tone > 0.001f) item.DrawRect(bg, new Color(pressLift) { A = pressLift.A * tone });
					// The rule is drawn one hairline up from the bottom edge.
					AppDeck.HLine(item, bg.Position.X, bg.End.X, bg.End.Y - AppTheme.Deck.Hairline, rule);
					return;
				}
			case Face.Card:
				AppDeck.Frame(item, bg, AppTheme.SurfaceFill(AppTheme.Surface, 0.97f), rule);
				return;
			case Face.LitNoBar:
				{
					var current = disabled ? new Color(state) { A = state.A * 0.45f } : state;
					float tone = disabled ? 0f : Mathf.Max(hoverT, pressT);
					// Fill runs from 5.6% of the state alpha at rest (0.14 × 0.4) to 14% at full
					// hover or press. Stroke runs from 55% to 100%.
					AppDeck.Frame(item, bg,
						new Color(current) { A = current.A * 0.14f * (0.4f + 0.6f * tone) },
						new Color(current) { A = current.A * (0.55f + 0.45f * tone) });
					return;
				}
			case Face.Lit:
				{
					// Disabled lamps dim to 45% alpha and lose the bar.
					var current = disabled ? new Color(state) { A = state.A * 0.45f } : state;
					// A width of 0 means a disabled lamp gets no selection bar.
					float width = disabled ? 0f : AppDeck.SelectionBarThickness(mobile, unit);
					AppDeck.LitLegend(item, bg, current, width, AppDeck.BarEdge.Bottom);
					// Hover/press overlay
					if (!disabled && (hoverT > 0.001f || pressT > 0.001f))
						AppDeck.Frame(item, bg, new Color(pressLift) { A = pressLift.A * Mathf.Max(hoverT * 0.5f, pressT) }, Colors.Transparent);
					return;
				}
			default: // Key
				{
					Color ruleStrong = AppTheme.RuleStrong;
					// The stroke moves from Rule to RuleStrong as hoverT rises. Disabled keys use
					// Rule at 60% alpha and never show the press overlay.
					var stroke = disabled ? new Color(rule) { A = rule.A * 0.6f } : rule.Lerp(ruleStrong, hoverT);
					AppDeck.Frame(item, bg, AppTheme.KeyFace, stroke);
					if (pressT > 0.001f && !disabled)
						AppDeck.Frame(item, bg, new Color(pressLift) { A = pressLift.A * pressT }, Colors.Transparent);
					return;
				}
		}
	}
}
