/*
 * A Godot panel container whose empty stylebox only adds padding around its children, set once in
 * _Ready, while _Draw paints the frame itself through HudChrome.DrawPanel using Cut, Fill, Stroke
 * and the resolved stroke width.
 */
using Godot;

namespace GarleZa.UI;

public partial class HudPanelContainer : PanelContainer
{
	public float Cut { get; set; } = 2f;
	public UiColor Fill { get; set; } = AppTheme.SurfaceFill(AppTheme.Surface, 0.97f);
	public UiColor Stroke { get; set; } = AppTheme.WithA(AppTheme.TextDim, 0.40f);
	/// <summary>Border width when positive. Non-positive uses a theme-scaled default of at least 1.</summary>
	public float StrokeWidth { get; set; } = -1f;

	public override void _Ready()
	{
		RefreshPanelMargins();
	}

	protected void RefreshPanelMargins()
	{
		var panel = new StyleBoxEmpty();
		panel.ContentMarginLeft = AppTheme.S(12f); panel.ContentMarginRight = AppTheme.S(12f);
		panel.ContentMarginTop = AppTheme.S(8f); panel.ContentMarginBottom = AppTheme.S(8f);
		this.AddUiStyleboxOverride("panel", panel);
	}

	public override void _Draw()
	{
		var rect = new Rect2(Vector2.Zero, Size);
		float cut = AppTheme.S(Cut);
		// A StrokeWidth of zero or less falls back to AppTheme.S(1.2), raised to 1 if smaller; for
		// example, -1 with S returning 0.8 gives 1.
		float stroke = StrokeWidth > 0 ? StrokeWidth : (float)Mathf.Max(1d, AppTheme.S(1.2));
		HudChrome.DrawPanel(this, rect, cut, Fill, Stroke, stroke);
	}
}
