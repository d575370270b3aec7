/*
 * Builds a panel with a header (title, optional extras, close button), a thin rule and a
 * drag-scrollable body whose Content box callers fill. ApplyLayout picks side or bottom mode, sets
 * safe-area margins, then calls ApplySizing. In side mode ApplySizing sets a capped minimum width;
 * in bottom mode it caps the scroll height at a share of the height left above the keyboard.
 * ApplySizing also reruns when the body's minimum size changes and when ApplyKeyboardInset reports
 * a new inset. Close runs once, raising Closing then Closed before hiding and freeing the node.
 */
using System;

using GarleZa.Core.Hud;

using Godot;

using GarleZa.Engine.Audio;

using GarleZa;

namespace GarleZa.UI;

/// <summary>
/// Edge-docked builder surface: header plus rule-divided scrolling region.
/// Side mode = right pane; bottom mode = sheet along the bottom edge.
/// </summary>
public partial class BuilderInspectorDock : PanelContainer, IKeyboardInsetHost
{
	/// <summary>
	/// Share of the height above the keyboard that the header, rule and scroll region together may
	/// take in bottom mode.
	/// </summary>
	const float PortraitHeightFraction = 0.46f;
	const float SideWidthFraction = 0.42f; // side dock cap — most of the viewport stays for the builder's playfield

	readonly Label _title;
	readonly Button _close;
	readonly MarginContainer _headerPad;
	readonly HBoxContainer _header;
	readonly HBoxContainer _headerExtras;
	readonly MarginContainer _body;
	readonly DragScroll _scroll;
	/// <summary>
	/// Unscaled width; ApplySizing scales it with AppTheme.S and caps it at SideWidthFraction of
	/// the viewport width.
	/// </summary>
	readonly float _requestedWidth;
	bool _bottom;
	bool _closing;
	/// <summary>
	/// Scroll minimum height last written; -1 forces the next ApplySizing to write it, and 0 marks
	/// it cleared for side mode.
	/// </summary>
	float _lastScrollMinY = -1f;
	/// <summary>
	/// Keyboard height in pixels, held at 0 once closing has begun.
	/// </summary>
	int _keyboardInset;
	public VBoxContainer Content { get; }
	/// Scroll container exposed to callers.
	public ScrollContainer Scroll => _scroll;
	/// Current dock card rect in global coordinates.
	public Godot.Rect2 CardRect => GetGlobalRect();
	public bool IsClosing => _closing;
	public bool IsBottomDock => _bottom;
	public event Action Closing;
	public event Action Closed;
	public event Action<int> KeyboardInsetChanged;

	/// <summary>
	/// Defaults to an empty title and an unscaled width of 340.
	/// </summary>
	public BuilderInspectorDock() : this("", 340) { }

	public BuilderInspectorDock(string title, float width)
	{
		_requestedWidth = width;
		Theme = AppTheme.Shared;
		MouseFilter = MouseFilterEnum.Stop; // clicks inside the panel never reach the entity underneath
		var outer = new VBoxContainer
		{
			SizeFlagsHorizontal = SizeFlags.ExpandFill,
			SizeFlagsVertical = SizeFlags.ExpandFill,
		};
		outer.AddThemeConstantOverride("separation", 0);
		AddChild(outer);

		_headerPad = new MarginContainer
		{
			SizeFlagsHorizontal = SizeFlags.ExpandFill,
		};
		outer.AddChild(_headerPad);
		_header = new HBoxContainer();
		_header.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(8f)));
		_headerPad.AddChild(_header);
		_title = UiKit.HeadingLabel(DeckLegendCase.Apply(title), 13, AppTheme.TextPrimary);
		_title.SizeFlagsHorizontal = SizeFlags.ExpandFill;
		_title.VerticalAlignment = VerticalAlignment.Center;
		_title.AutowrapMode = TextServer.AutowrapMode.Off;
		_title.ClipText = true;
		_title.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
		_header.AddChild(_title);
		_headerExtras = new HBoxContainer { Visible = false };
		_headerExtras.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(4f)));
		_header.AddChild(_headerExtras);
		_close = new Button { Text = LucideIcons.X, TooltipText = Loc.T("Close") };
		EditorTopBarChrome.StyleIconButton(_close, AppTheme.TextSecondary, 18);
		_close.Pressed += Dismiss;
		_header.AddChild(_close);

		outer.AddChild(UiKit.DimRule());

		_scroll = new DragScroll
		{
			SizeFlagsHorizontal = SizeFlags.ExpandFill,
			SizeFlagsVertical = SizeFlags.ExpandFill,
			HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
			MouseDragScroll = !AppTheme.IsDesktop,
			ReserveBar = true,
			FollowFocus = true,
		};
		outer.AddChild(_scroll);
		_body = new MarginContainer
		{
			SizeFlagsHorizontal = SizeFlags.ExpandFill,
			MouseFilter = MouseFilterEnum.Pass, // let wheel/drag reach the ScrollContainer
		};
		_scroll.AddChild(_body);
		Content = new VBoxContainer
		{
			SizeFlagsHorizontal = SizeFlags.ExpandFill,
			MouseFilter = MouseFilterEnum.Pass,
		};
		Content.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(8f)));
		_body.AddChild(Content);
		ScrollEdgeFade.Attach(_scroll, _body);

		// Adding or removing Content rows changes the body's minimum size, so sizing follows the
		// content; until ApplyLayout runs, _bottom is false and side sizing applies.
		_body.MinimumSizeChanged += ApplySizing;
	}

	/// Portrait dock scrolls internally; fill the parent so the fixed max height
	/// doesn't strand content in the middle of the sheet.
	public void FillHeight()
	{
		_body.SizeFlagsVertical = SizeFlags.ExpandFill;
		Content.SizeFlagsVertical = SizeFlags.ExpandFill;
	}

	/// Re-applies theme, margins and sizing for a side (`bottom` false) or bottom dock.
	public void ApplyLayout(bool bottom)
	{
		_bottom = bottom;
		Theme = AppTheme.Shared;
		_title.AddThemeFontSizeOverride("font_size", AppTheme.FontSize(13));
		EditorTopBarChrome.StyleIconButton(_close, AppTheme.TextSecondary, 18);
		_header.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(8f)));
		_headerExtras.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(4f)));
		Content.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(8f)));
		EditorTopBarChrome.StyleDock(this,
			bottom ? EditorTopBarChrome.DockEdge.Bottom : EditorTopBarChrome.DockEdge.Right, 0f, 0f);
		// Safe-area clearance on the dock's own margins; a bottom dock's body also
		// clears the system bottom inset.
		int basePad = Mathf.RoundToInt(AppTheme.S(12f));
		int baseHeaderPad = Mathf.RoundToInt(AppTheme.S(8f));
		var dockEdge = bottom ? EditorTopBarChrome.DockEdge.Bottom : EditorTopBarChrome.DockEdge.Right;
		var (safeLeft, safeRight) = EditorTopBarChrome.SafeSides(dockEdge);
		_headerPad.AddThemeConstantOverride("margin_left", basePad + safeLeft);
		_headerPad.AddThemeConstantOverride("margin_right", baseHeaderPad + safeRight);
		_headerPad.AddThemeConstantOverride("margin_top", Mathf.RoundToInt(AppTheme.S(4f)));
		_headerPad.AddThemeConstantOverride("margin_bottom", Mathf.RoundToInt(AppTheme.S(4f)));
		var (_, _, _, sysBottom) = UiSafeArea.InsetsPx();
		_body.AddThemeConstantOverride("margin_left", basePad + safeLeft);
		_body.AddThemeConstantOverride("margin_right", basePad + safeRight);
		_body.AddThemeConstantOverride("margin_top", basePad);
		_body.AddThemeConstantOverride("margin_bottom", basePad + (bottom ? sysBottom : 0));
		SizeFlagsHorizontal = bottom ? SizeFlags.ExpandFill : SizeFlags.ShrinkEnd;
		SizeFlagsVertical = bottom ? SizeFlags.ShrinkEnd : SizeFlags.ExpandFill;
		// Cleared so ApplySizing writes the scroll height even if it matches the value kept from
		// the previous mode.
		_lastScrollMinY = -1f;
		ApplySizing();
	}

	void ApplySizing()
	{
		var viewport = AppTheme.ViewportSize;
		if (!_bottom)
		{
			// Example: width 340 at scale 1 on an 800-wide viewport gives min(340, 336) = 336,
			// plus the right system inset.
			float width = Mathf.Min(AppTheme.S(_requestedWidth), viewport.X * SideWidthFraction)
				+ UiSafeArea.InsetsPx().Right;
			CustomMinimumSize = new Godot.Vector2(Mathf.Round(width), 0f);
			// The scroll minimum is reset only once after leaving bottom mode, not on every
			// side-mode pass.
			if (_lastScrollMinY != 0f)
			{
				_lastScrollMinY = 0f;
				_scroll.CustomMinimumSize = Godot.Vector2.Zero;
			}
			return;
		}

		CustomMinimumSize = Godot.Vector2.Zero;
		// The header's combined height plus one scaled unit for the rule, both taken off the
		// scroll budget.
		float chrome = _headerPad.GetCombinedMinimumSize().Y + AppTheme.S(1f); // + dim rule
		float availableHeight = Mathf.Max(0f, viewport.Y - _keyboardInset);
		// Example: viewport 1000 high with a 300 px keyboard leaves 700; 700 × 0.46 = 322, minus
		// 40 of chrome gives 282, never below S(96).
		float maxScroll = Mathf.Max(AppTheme.S(96f), availableHeight * PortraitHeightFraction - chrome);
		// Short content gets exactly its own height; longer content is held at the cap and
		// scrolls.
		float want = Mathf.Round(Mathf.Min(_body.GetCombinedMinimumSize().Y, maxScroll));
		// Repeated passes with the same result make no write.
		if (Mathf.IsEqualApprox(want, _lastScrollMinY)) return;
		_lastScrollMinY = want;
		_scroll.CustomMinimumSize = new Godot.Vector2(0f, want);
	}

	public void ApplyKeyboardInset(int keyboardPx)
	{
		// A closing dock ignores keyboard reports and falls back to no inset.
		int safe = _closing ? 0 : keyboardPx;
		if (safe == _keyboardInset) return;
		_keyboardInset = safe;
		ApplySizing();
		// Raised only when the stored inset actually changed, after sizing has been updated.
		KeyboardInsetChanged?.Invoke(safe);
	}

	/// Header title refresh. Cheap no-op when the title is unchanged.
	public void SetTitle(string title)
	{
		title = DeckLegendCase.Apply(title);
		if (_title.Text == title) return;
		_title.Text = title;
	}

	/// Replaces the small actions shown in the header beside Close; null clears them.
	public void SetHeaderExtras(Godot.Control extras)
	{
		foreach (var child in _headerExtras.GetChildren())
		{
			// Detached right away because QueueFree only frees at the end of the frame, so old
			// extras would otherwise stay laid out beside the new ones until then.
			_headerExtras.RemoveChild(child);
			child.QueueFree();
		}
		if (extras != null) _headerExtras.AddChild(extras);
		_headerExtras.Visible = extras != null;
	}

	void Dismiss()
	{
		// Presses after closing has begun play no sound and do nothing.
		if (_closing) return;
		UiAudio.Instance?.PlayClack();
		Close();
	}

	public void Close()
	{
		if (_closing) return;
		_closing = true;
		// Both events fire back to back while the node is still in the tree and visible; Hide and
		// QueueFree come after every listener has run.
		Closing?.Invoke();
		Closed?.Invoke();
		Hide();
		QueueFree();
	}
}
