using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using GarleZa.Engine.Audio;

namespace GarleZa.UI;


/// <summary>
/// A full-screen modal scaffold: a dimmed backdrop and a card with a title row, a bounded scroll
/// body, and an action footer that stays outside that scroll. Escape (ui_cancel) dismisses the
/// modal that owns the topmost input layer; backdrop and outside taps close it only when enabled.
/// </summary>
public partial class UiModal : Control, IKeyboardInsetHost
{
	/// <summary>Absolute Z index that lifts a modal above everything else drawn on the page.</summary>
	public const int OverlayZIndex = 3072;

	/// <summary>Where the card sits on screen.</summary>
	public enum Placement
	{
		Center = 0,
		TopCenter = 1,
		Right = 2,
		BottomRight = 3,
		Bottom = 4,
	}

	public static void LiftAsOverlay(CanvasItem item)
	{
		// The index is absolute, so it does not depend on the parents' Z indexes.
		item.ZAsRelative = false;
		item.ZIndex = OverlayZIndex;
	}

	/// <summary>The vertical container for the modal's own widgets.</summary>
	public VBoxContainer Content { get; private set; } = default!;
	/// <summary>Where screens hang their own controls beside the title; hidden until something is added.</summary>
	public HBoxContainer HeaderExtras { get; private set; } = default!;
	/// <summary>The body between the header and action row; content scrolls here without scrolling the actions away.</summary>
	public ScrollContainer Scroll { get { return _scroll; } }
	/// <summary>The viewport rectangle of the visible card; popups avoid it exactly.</summary>
	public Rect2 CardRect { get { return _card.GetGlobalRect(); } }
	/// <summary>A single left press away from the card may close the modal only when explicitly enabled.</summary>
	public bool CloseOnBackdropTap { get; set; } = false;
	/// <summary>Escape closes the modal when enabled.</summary>
	public bool EscapeDismissEnabled { get; set; } = true;
	/// <summary>A tap outside the card closes a non-blocking modal; a drag does not.</summary>
	public bool CloseOnOutsideTap { get; set; } = false;
	/// <summary>True once closing has begun.</summary>
	public bool IsClosing { get { return _closing; } }

	/// <summary>Fires after the fade-out, just before the modal is freed.</summary>
	public event Action Closed;
	/// <summary>Fires when closing begins.</summary>
	public event Action Closing;
	/// <summary>Fires when a docked card moves its point to an uncovered spot (old point, new point).</summary>
	public event Action<Vector2, Vector2> BesidePointShifted;

	private const float DefaultContentHeightFraction = 0.72f;
	private const float PhonePortraitBackdropAlpha = 0.9f;
	private const int RevealSettleFrameLimit = 30;
	private const int RevealStableFrames = 2;
	private const int CloseGlyphSize = 18;
	private const int TitleFont = 13;
	private const float CloseSide = 28f;
	private const float CardAlpha = 0.94f;
	private const float CloseKeySide = 32f;
	private const float KeyboardRoomForTitle = 260f;

	private PanelContainer _card;
	private VBoxContainer _scaffold;
	private ScrollContainer _scroll;
	private GridContainer _actions;
	private Label _titleLabel;
	private HBoxContainer _header;
	private Control _headerSpacer;
	private ColorRect _headerRule;
	private ColorRect _dim;
	private (int Left, int Top, int Right, int Bottom)? _lastEdgeMargins;
	private int _rightClearance;
	private int _topClearance;
	private int _bottomClearance;
	private float? _shortLandscapeWidth;
	private float? _requestedContentHeight;
	private float? _maximumCardHeight;
	private float? _besideHeightLimit;
	private bool _besideDocked;
	private bool _besideDockAllowed;
	private float? _landscapeContentHeightFraction;
	private float? _portraitContentHeightFraction;
	private bool _closing;
	private bool _headerDragEnabled;
	private bool _headerMouseDragging;
	private Vector2 _headerDragOffset;
	private bool _manualCardPlacement;
	private Vector2 _manualCardTopLeft;
	private Vector2? _manualCardRequest;
	private bool _manualPlacementQueued;
	private Control _sideAnchor;
	private Control _sideAnchorRegion;
	private Rect2 _sideAnchorRect;
	private Rect2 _sideAnchorBounds;
	private float? _sideAnchorWidthLimit;
	private bool _headerlessActionList;
	private int _keyboardClearance;
	private MarginContainer _keyboardPad;
	private bool _keyboardChromeCompact;
	private (bool Tight, bool RuleVisible, bool SpacerVisible, int Separation) _beforeKeyboardChrome;
	private bool _cardResizeHooked;
	private Vector2? _besidePoint;
	private Vector2? _preferredBesideCentre;
	private bool _keyboardHidHeader;
	private Label _status;
	private Vector2 _outsidePressPos;
	private bool _outsideTracking;
	private bool _outsideDragged;
	private Vector2 _lastCardMin;
	private Vector2 _lastScrollMin;
	private Vector2 _lastContentMin;
	/// <summary>
	/// MaxValue means no sizing run has been counted yet, so the first call always starts a fresh
	/// frame count.
	/// </summary>
	private ulong _lastSizingFrame = ulong.MaxValue;
	private int _sizingRunsThisFrame;
	private bool _sizingDeferred;
	private int? _actionColumns;
	private bool _shown;
	private readonly List<Rect2> _placementObstacles = new List<Rect2>();

	private float _requestedWidth = 520.0f;
	private bool _blocksInput = true;
	private static readonly List<Control> OpenModals = new List<Control>();
	private static readonly StringName CancelAction = new StringName("ui_cancel");

	public static void AddInputLayer(Control layer)
	{
		// A layer already in the list is not added twice.
		if (!OpenModals.Contains(layer)) OpenModals.Add(layer);
	}

	public static void RemoveInputLayer(Control layer)
	{
		OpenModals.Remove(layer);
	}

	/// <summary>True while any modal layer blocks HUD and scene input.</summary>
	public static bool IsBlockingInput { get { return OpenModals.Count > 0; } }

	public static bool OwnsTopmostBlockingInput(Node node)
	{
		// With no blocking layer registered, every node counts as owning input.
		if (OpenModals.Count == 0) return true;
		Control top = OpenModals[OpenModals.Count - 1];
		// Descendants of the topmost layer share its input, so its popups and fields still receive
		// events.
		return top == node || top.IsAncestorOf(node);
	}

	/// <summary>Closes every open modal that allows Escape dismissal, topmost first.</summary>
	public static void DismissAllForEscape()
	{
		for (int i = OpenModals.Count - 1; i >= 0; --i)
		{
			// The bound check keeps the index valid if the list shrinks while earlier modals
			// close.
			if (i < OpenModals.Count && OpenModals[i] is UiModal modal && modal.EscapeDismissEnabled)
				modal.Close();
		}
	}

	public override void _EnterTree()
	{
		// Only blocking modals register, so a non-blocking one never outranks a blocking one for
		// Escape.
		if (_blocksInput) OpenModals.Add(this);
	}

	public override void _ExitTree()
	{
		if (_blocksInput) OpenModals.Remove(this);
	}

	/// <summary>Backdrop opacity: denser on phone-sized portrait screens.</summary>
	private float BackdropAlphaNow()
	{
		// A caller's own opacity wins. Otherwise the backdrop is 0.9 on portrait phones or compact
		// screens and 0.62 everywhere else.
		if (_backdropAlpha is { } alpha) return alpha;
		return AppTheme.IsPortrait && (AppTheme.IsMobile || AppTheme.IsCompact) ? PhonePortraitBackdropAlpha : 0.62f;
	}

	private float? _backdropAlpha;

	/// <summary>The backdrop's opacity chosen by the caller (a picker that lets the scene show through); null keeps the theme's.</summary>
	public float? BackdropAlpha
	{
		get => _backdropAlpha;
		set
		{
			_backdropAlpha = value;
			if (_dim != null) _dim.Color = AppTheme.WithA(AppTheme.DimBackdrop, BackdropAlphaNow());
		}
	}

	/// <summary>
	/// The backdrop swallows clicks so the scene underneath does not react. A left press on it
	/// closes the modal only when <see cref="CloseOnBackdropTap"/> is set and the entrance has begun.
	/// </summary>
	private void OnBackdropGuiInput(InputEvent ev)
	{
		if (CloseOnBackdropTap && _shown && ev is InputEventMouseButton mb && mb.Pressed
			&& mb.ButtonIndex == MouseButton.Left)
		{
			Dismiss();
		}
	}

	// ---------------------------------------------------------------- opening

	/// <summary>A small confirmation modal: a message, Cancel, and a confirm action that closes it.</summary>
	public static UiModal Confirm(Node parent, string title, string message, string confirmText,
		Action onConfirm, bool destructive = false)
	{
		UiModal modal = Open(parent, title, 420.0f, showClose: false);
		Label body = UiKit.SansLabel(message, TitleFont, AppTheme.TextPrimary);
		body.AutowrapMode = TextServer.AutowrapMode.WordSmart;
		modal.Content.AddChild(body);
		modal.AddAction(Loc.T("CANCEL"), () =>
		{
			UiAudio.Instance?.PlayClack();
			modal.Close();
		});
		modal.AddAction(confirmText, () =>
		{
			// The finally block closes the modal even if the callback throws.
			try { onConfirm(); }
			finally { modal.Close(); }
		}, !destructive, destructive);
		return modal;
	}

	/// <summary>Builds and shows a blocking modal titled <paramref name="title"/>.</summary>
	public static UiModal Open(Node parent, string title, float width = 520.0f,
		bool showClose = true, float? portraitContentHeightFraction = null, float? contentHeight = null,
		float? landscapeContentHeightFraction = null, Placement placement = Placement.Center,
		bool opaqueBackdrop = false, float? backdropAlpha = null)
	{
		var modal = Create(parent, title, width, showClose, blocksInput: true, placement,
			portraitContentHeightFraction, contentHeight, landscapeContentHeightFraction);
		// An opaque backdrop hides the scene entirely; otherwise a caller's opacity, if any, wins.
		modal.BackdropAlpha = opaqueBackdrop ? 1f : backdropAlpha;
		return modal;
	}

	public static UiModal OpenNonBlocking(Node parent, string title, float width = 520.0f,
		bool showClose = true, Placement placement = Placement.Right,
		float? portraitContentHeightFraction = null,
		float? contentHeight = null, float? landscapeContentHeightFraction = null)
	{
		return Create(parent, title, width, showClose, blocksInput: false, placement,
			portraitContentHeightFraction, contentHeight, landscapeContentHeightFraction);
	}

	private static UiModal Create(Node parent, string title, float width, bool showClose,
		bool blocksInput, Placement placement,
		float? portraitContentHeightFraction, float? contentHeight,
		float? landscapeContentHeightFraction)
	{
		// _blocksInput must be set before BuildScaffold and before the node enters the tree. It
		// decides the backdrop, the root's mouse filter and whether _EnterTree registers an input
		// layer.
		UiModal modal = new UiModal { _blocksInput = blocksInput };
		// Portrait fractions are held to 0.25–0.82 and landscape ones to 0.05–0.82. For example,
		// 0.9 becomes 0.82.
		modal._portraitContentHeightFraction = portraitContentHeightFraction == null ? null :
			Mathf.Clamp(portraitContentHeightFraction.Value, 0.25f, 0.82f);
		modal._requestedContentHeight = contentHeight == null ? null : Math.Max(0.0f, contentHeight.Value);
		modal._landscapeContentHeightFraction = landscapeContentHeightFraction == null ? null :
			Mathf.Clamp(landscapeContentHeightFraction.Value, 0.05f, 0.82f);
		modal.BuildScaffold(title, width, showClose, placement);
		// A text field that still owns the on-screen keyboard commits what it holds and lets go of
		// focus before the modal covers it.
		if (blocksInput && UiKeyboard.Applies && parent.IsInsideTree() && UiKeyboard.IsTextField(parent.GetViewport().GuiGetFocusOwner()))
		{
			UiKeyboard.CommitComposition(parent.GetViewport().GuiGetFocusOwner());
			parent.GetViewport().GuiReleaseFocus();
		}
		parent.AddChild(modal);
		// Both calls come after AddChild. AnimateOpen needs GetTree, which is only available
		// inside the tree.
		UiFocus.DisableForTree(modal);
		modal.AnimateOpen();
		return modal;
	}

	private void BuildScaffold(string title, float width, bool showClose, Placement placement)
	{
		_requestedWidth = width;
		Theme = AppTheme.Shared;
		ProcessMode = ProcessModeEnum.Always; // modals work even while the game is paused
		LiftAsOverlay(this);      // wins every tie against the page under the backdrop
		// A non-blocking modal lets clicks beside its card reach the scene, while the card itself
		// still stops them.
		MouseFilter = _blocksInput ? MouseFilterEnum.Stop : MouseFilterEnum.Ignore;
		SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
		AddToGroup("responsive_ui");

		if (_blocksInput)
		{
			// Backdrop – swallows clicks so the scene underneath doesn't react
			_dim = new ColorRect
			{
				Color = AppTheme.WithA(AppTheme.DimBackdrop, BackdropAlphaNow()),
				MouseFilter = MouseFilterEnum.Stop,
			};
			_dim.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
			_dim.GuiInput += (ev) => OnBackdropGuiInput(ev);
			AddChild(_dim);
		}

		// Card
		_card = UiKit.Card(16.0f, 16.0f);
		_card.MouseFilter = MouseFilterEnum.Stop;
		UiThemeBinding.AddUiStyleboxOverride(_card, "panel", CardPlate(16.0f));
		AddCardHost(placement);

		_scaffold = new VBoxContainer();
		_scaffold.AddThemeConstantOverride("separation",
			Mathf.RoundToInt(AppTheme.S(8.0f)));
		_card.AddChild(_scaffold);

		// Title row
		_header = new HBoxContainer();
		_header.AddThemeConstantOverride("separation",
			Mathf.RoundToInt(AppTheme.S(8.0f)));
		_titleLabel = UiKit.HeadingLabel(title.ToUpperInvariant(), TitleFont, AppTheme.TitleText, true);
		_titleLabel.SizeFlagsHorizontal = SizeFlags.ExpandFill;
		_titleLabel.AutowrapMode = TextServer.AutowrapMode.WordSmart;
		_titleLabel.VerticalAlignment = VerticalAlignment.Center;
		_header.AddChild(_titleLabel);
		HeaderExtras = new HBoxContainer
		{
			Alignment = BoxContainer.AlignmentMode.End,
			SizeFlagsVertical = SizeFlags.ShrinkCenter,
			Visible = false,
		};
		HeaderExtras.AddThemeConstantOverride("separation",
			Mathf.RoundToInt(AppTheme.S(4.0f)));
		_header.AddChild(HeaderExtras);
		if (showClose)
		{
			var close = new DeckCloseKey
			{
				TooltipText = Loc.T("Close"),
				Side = AppTheme.IsMobile ? AppTheme.TouchMin(new Vector2(0, 48.0f)).Y : AppTheme.S(CloseSide),
			};
			close.Pressed += Dismiss;
			_header.AddChild(close);
		}
		_scaffold.AddChild(_header);
		_headerRule = UiKit.DimRule();
		_scaffold.AddChild(_headerRule);
		_headerSpacer = UiKit.Spacer(4.0f);
		_scaffold.AddChild(_headerSpacer);

		// Scroll body
		int contentFrameTop = Mathf.RoundToInt(AppTheme.S(16.0f));
		// At scale 1 the gutter is 16 - 4 = 12. The negative right margin lets the scroll extend
		// that far into the card's padding.
		int scrollBarGutter = Math.Max(0, contentFrameTop - Mathf.RoundToInt(AppTheme.S(4.0f)));
		// The scroll bar sits in a gutter carved out of the card's right padding, so the content
		// keeps its full width.
		var scrollFrame = new MarginContainer
		{
			SizeFlagsHorizontal = SizeFlags.ExpandFill,
			SizeFlagsVertical = SizeFlags.ExpandFill,
			MouseFilter = MouseFilterEnum.Pass,
		};
		scrollFrame.AddThemeConstantOverride("margin_left", 0);
		scrollFrame.AddThemeConstantOverride("margin_top", 0);
		scrollFrame.AddThemeConstantOverride("margin_bottom", 0);
		scrollFrame.AddThemeConstantOverride("margin_right", -scrollBarGutter);
		_scaffold.AddChild(scrollFrame);
		var scroll = new DragScroll
		{
			SizeFlagsHorizontal = SizeFlags.ExpandFill,
			SizeFlagsVertical = SizeFlags.ExpandFill,
			HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
			// Mouse drag-scrolling is for touch platforms; desktop keeps the wheel and the bar.
			MouseDragScroll = !AppTheme.IsDesktop,
		};
		_scroll = scroll;
		// ScrollContainer clears its scroll mode while entering the tree, so a disabled body is
		// reapplied once the scroll is ready.
		_scroll.Ready += ApplyContentScrollMode;
		scrollFrame.AddChild(_scroll);
		_contentPad = new MarginContainer
		{
			SizeFlagsHorizontal = SizeFlags.ExpandFill,
			SizeFlagsVertical = SizeFlags.ExpandFill,
			MouseFilter = MouseFilterEnum.Pass,
		};
		_contentPad.AddThemeConstantOverride("margin_left", 0);
		_contentPad.AddThemeConstantOverride("margin_top", 0);
		_contentPad.AddThemeConstantOverride("margin_bottom", 0);
		_scroll.AddChild(_contentPad);
		scroll.KeepBarInPadding(_contentPad, scrollBarGutter);
		Content = new VBoxContainer
		{
			SizeFlagsHorizontal = SizeFlags.ExpandFill,
			SizeFlagsVertical = SizeFlags.ExpandFill,
			MouseFilter = MouseFilterEnum.Pass,
		};
		Content.AddThemeConstantOverride("separation",
			Mathf.RoundToInt(AppTheme.S(8.0f)));
		_contentPad.AddChild(Content);
		_contentFade = ScrollEdgeFade.Attach(_scroll, _contentPad, 28.0f);

		// Action row, pinned below the scroll body.
		_actions = new GridContainer { Visible = false };
		int actionSeparation = Mathf.RoundToInt(AppTheme.S(8.0f));
		_actions.AddThemeConstantOverride("h_separation", actionSeparation);
		_actions.AddThemeConstantOverride("v_separation", actionSeparation);
		_scaffold.AddChild(_actions);

		Content.SortChildren += ApplySizing;
		ApplySizing();

	}

	/// <summary>
	/// Centres <paramref name="target"/> in the content viewport once neither its offset nor the
	/// scroll range changes any more. Stops early when the player scrolls the body themselves.
	/// </summary>
	public async void RevealCentredWhenSettled(Control target)
	{
		// NaN never equals itself, so the first measured frame can never count as stable.
		float lastOffset = float.NaN;
		double lastMax = double.NaN;
		int stable = 0;
		int? placed = null;
		// The loop ends after two unchanged frames in a row or after 30 frames, whichever comes
		// first.
		for (int frame = 0; frame < RevealSettleFrameLimit && stable < RevealStableFrames; ++frame)
		{
			await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
			if (!GodotObject.IsInstanceValid(this) || IsClosing || !GodotObject.IsInstanceValid(target) || !target.IsInsideTree()) return;
			// If the scroll no longer holds what was set, clamped to max minus page, the player
			// has scrolled and the reveal stops. For example, with placed 900, max 1000 and page
			// 300, 700 is expected.
			if (placed != null && _scroll.ScrollVertical !=
				Mathf.Min(placed.Value, Math.Max(0, (int)(_scroll.GetVScrollBar().MaxValue - _scroll.GetVScrollBar().Page)))) return;

			float offset = OffsetInScrollContent(target);
			double max = _scroll.GetVScrollBar().MaxValue;
			stable = offset == lastOffset && max == lastMax ? stable + 1 : 0;
			lastOffset = offset;
			lastMax = max;
			// For example, an offset of 600, a target height of 40 and a scroll height of 300 give
			// 600 + 20 - 150 = 470.
			_scroll.ScrollVertical = Mathf.Max(0, Mathf.RoundToInt(
				offset + target.Size.Y * 0.5f - _scroll.Size.Y * 0.5f));
			placed = _scroll.ScrollVertical;
		}
	}

	/// <summary>Vertical offset of <paramref name="target"/> within the scroll's child coordinate space.</summary>
	private float OffsetInScrollContent(Control target)
	{
		float offset = 0f;
		// The walk stops at the scroll's direct child and leaves out that child's own position. A
		// target outside the scroll sums positions all the way to the root.
		for (Node node = target; node != null && node.GetParent() != _scroll && node != _scroll; node = node.GetParent())
		{
			if (node is Control control) offset += control.Position.Y;
		}
		return offset;
	}

	// --------------------------------------------------------------- public API

	/// <summary>
	/// Holds the card's outer edge clear of something occupying <paramref name="pixels"/> of the
	/// window's right side.
	/// </summary>
	public void KeepClearOfRightEdge(float pixels)
	{
		_rightClearance = Mathf.RoundToInt(pixels);
		ApplyEdgeSafeAreaInsets();
		ApplySizing();
	}

	/// <summary>Holds the card clear of bands at the top and bottom of the window.</summary>
	public void KeepClearOfTopAndBottom(float topPixels, float bottomPixels)
	{
		int top = Mathf.RoundToInt(topPixels), bottom = Mathf.RoundToInt(bottomPixels);
		// An unchanged pair returns early without touching the margins or sizing.
		if (_topClearance == top && _bottomClearance == bottom) return;
		_topClearance = top; _bottomClearance = bottom;
		ApplyEdgeSafeAreaInsets(); ApplySizing();
	}

	/// <summary>Re-fits an already assembled modal when its requested width itself changes.</summary>
	public void SetWidth(float width)
	{
		if (Mathf.IsEqualApprox(_requestedWidth, width)) return;
		_requestedWidth = width;
		ApplySizing();
	}

	private ScrollEdgeFade _contentFade;
	private MarginContainer _contentPad;
	private bool _tightEdges;
	private bool _contentScrollDisabled;

	/// <summary>True when the caller asked for a fixed content height.</summary>
	public bool FillsContentHeight => _requestedContentHeight.HasValue;
	/// <summary>The height the content may currently take before it scrolls.</summary>
	public float ContentHeightLimit { get; private set; }

	/// <summary>
	/// Replaces the title with the page's own header field (a name field, a chooser), placed first
	/// in the header row ahead of the close key.
	/// </summary>
	public void UseHeaderField(Control field)
	{
		_titleLabel.Visible = false;
		field.SizeFlagsHorizontal = SizeFlags.ExpandFill;
		_header.AddChild(field);
		// Index 0 puts the field ahead of the hidden title, the extras and the close key.
		_header.MoveChild(field, 0);
	}

	/// <summary>The tinted plate behind the card's content, with a transparent border.</summary>
	private static UiStyleBox CardPlate(float padY) => AppTheme.Box(
		AppTheme.SurfaceFill(AppTheme.Surface, CardAlpha), AppTheme.WithA(AppTheme.Surface, 0.0f),
		2, 0, 16.0f, padY);

	/// <summary>
	/// Adds an icon button to the header row, beside the title and ahead of the close key.
	/// </summary>
	public Button AddHeaderKey(string glyph, string tooltip, System.Action onPressed)
	{
		var key = new Button
		{
			Text = glyph,
			TooltipText = tooltip,
		};
		EditorTopBarChrome.StyleIconButton(key, AppTheme.TextSecondary, CloseGlyphSize, CloseKeySide, true);
		key.Pressed += onPressed;
		HeaderExtras.AddChild(key);
		HeaderExtras.Visible = true;
		return key;
	}

	public void HideHeaderRule() => _headerRule.Visible = false;

	/// <summary>A static information sheet: its content no longer scrolls and the edge fade is removed.</summary>
	public void DisableContentScroll()
	{
		_contentScrollDisabled = true;
		// The fade is freed once and the reference cleared, so a repeated call skips it.
		if (_contentFade != null && GodotObject.IsInstanceValid(_contentFade))
		{
			_contentFade.QueueFree();
			_contentFade = null;
		}
		ApplyContentScrollMode();
		ApplySizing();
	}

	private void ApplyContentScrollMode()
	{
		if (_contentScrollDisabled)
			_scroll.VerticalScrollMode = ScrollContainer.ScrollMode.Disabled;
	}

	/// <summary>Switches the card between its standard and tight vertical padding.</summary>
	public void UseTightCardEdges(bool tight)
	{
		if (_tightEdges == tight) return;
		_tightEdges = tight;
		float gap = tight ? 8.0f : 16.0f;
		UiKit.ApplyCardStyle(_card, 16.0f, gap);
		UiThemeBinding.AddUiStyleboxOverride(_card, "panel", CardPlate(gap));
		// Clearing the cache forces the next edge apply to write its margins.
		_lastEdgeMargins = null;
		ApplyEdgeSafeAreaInsets();
		ApplySizing();
	}

	public void UseCompactHeaderSpacing()
	{
		_scaffold.AddThemeConstantOverride("separation",
			Mathf.RoundToInt(AppTheme.S(4.0f)));
		_headerSpacer.Visible = false;
	}

	/// <summary>
	/// Drops the header entirely for a modal that is just a list of actions, and tightens its spacing.
	/// </summary>
	public void UseHeaderlessActionList()
	{
		_headerlessActionList = true;
		_header.Hide();
		_headerRule.Hide();
		_headerSpacer.Hide();
		_scaffold.AddThemeConstantOverride("separation", 0);
		Content.AddThemeConstantOverride("separation", 0);
		UseTightCardEdges(true);
		ApplySizing();
	}

	/// <summary>
	/// Lifts the card clear of an on-screen keyboard covering <paramref name="keyboardPx"/> of the
	/// window, compacting its chrome while the keyboard is up.
	/// </summary>
	public void ApplyKeyboardInset(int keyboardPx)
	{
		// While closing, the keyboard is treated as covering nothing.
		int covered = _closing ? 0 : UiKeyboard.CoveredPx(this, keyboardPx);
		if (covered == _keyboardClearance) return;
		_keyboardClearance = covered;
		_keyboardPad?.AddThemeConstantOverride("margin_bottom", covered);
		// Chrome is compacted before the header decision, and both happen before the margins and
		// sizing that depend on them.
		SetKeyboardChromeCompact(covered > 0);
		SetKeyboardHidesHeader(covered > 0 && HeaderYieldsToKeyboard(covered));
		ApplyEdgeSafeAreaInsets();
		ApplySizing();
	}

	/// <summary>
	/// The title gives way to the keyboard only where little room is left, no header field is
	/// being edited, and a visible action remains.
	/// </summary>
	private bool HeaderYieldsToKeyboard(int covered)
	{
		// For example, a 700-high viewport with 500 covered leaves 200, which is under 260 at
		// scale 1, so the header may yield.
		if (GetViewportRect().Size.Y - covered >= AppTheme.S(KeyboardRoomForTitle)) return false;
		if (GetViewport().GuiGetFocusOwner() is Control focus && _header.IsAncestorOf(focus)) return false;
		for (int i = 0; i < _actions.GetChildCount(); ++i)
		{
			// The first visible action decides: the header yields only if the action row itself is
			// shown.
			if (_actions.GetChild(i) is Control control && control.Visible) return _actions.Visible;
		}
		return false;
	}

	private void SetKeyboardHidesHeader(bool hide)
	{
		if (_keyboardHidHeader == hide) return;
		_keyboardHidHeader = hide;
		// A headerless action list keeps its header hidden.
		if (_headerlessActionList) return;
		_header.Visible = !hide;
	}

	/// <summary>The larger of the caller's bottom clearance and the keyboard's.</summary>
	private int BottomClearance => Math.Max(_bottomClearance, _keyboardClearance);

	private void SetKeyboardChromeCompact(bool compact)
	{
		if (_keyboardChromeCompact == compact) return;
		_keyboardChromeCompact = compact;
		if (compact)
		{
			// The snapshot must be taken before UseTightCardEdges(true) changes _tightEdges, or
			// the restore would bring back the tight edges.
			_beforeKeyboardChrome = (_tightEdges, _headerRule.Visible, _headerSpacer.Visible,
				_scaffold.GetThemeConstant("separation"));
			UseTightCardEdges(true);
			// This override comes after UseTightCardEdges so the 4-pixel plate replaces the
			// 8-pixel one it sets.
			UiThemeBinding.AddUiStyleboxOverride(_card, "panel", CardPlate(4.0f));
			// The header rule and its spacer give way while the keyboard takes room.
			_headerRule.Hide();
			_headerSpacer.Hide();
			_scaffold.AddThemeConstantOverride("separation",
				Mathf.RoundToInt(AppTheme.S(4.0f)));
		}
		else
		{
			// Edges are restored before the plate, so the plate matching the old padding is the
			// one left in place.
			UseTightCardEdges(_beforeKeyboardChrome.Tight);
			UiThemeBinding.AddUiStyleboxOverride(_card, "panel",
				CardPlate(_beforeKeyboardChrome.Tight ? 8.0f : 16.0f));
			_headerRule.Visible = _beforeKeyboardChrome.RuleVisible;
			_headerSpacer.Visible = _beforeKeyboardChrome.SpacerVisible;
			_scaffold.AddThemeConstantOverride("separation",
				_beforeKeyboardChrome.Separation);
		}
		ApplySizing();
	}

	/// <summary>
	/// Places the card as a free window inside <paramref name="workspace"/>, to the left of
	/// <paramref name="anchor"/> and level with its bottom, following the anchor as it moves.
	/// </summary>
	public void AnchorLeftOf(Control anchor, Control workspace)
	{
		_sideAnchor = anchor;
		_sideAnchorRegion = workspace;
		_manualCardPlacement = true;
		HookCardResize();
		RefreshSideAnchor();
		QueueManualCardPlacement();
	}

	/// <summary>Recomputes the anchored window's placement from the anchor's current rectangle.</summary>
	private void RefreshSideAnchor()
	{
		if (_sideAnchor == null || _sideAnchorRegion == null) return;
		// The anchored screen was torn down beneath this sheet: the sheet closes with it instead
		// of floating unanchored onto another screen.
		if (!GodotObject.IsInstanceValid(_sideAnchor) || !_sideAnchor.IsVisibleInTree()
			|| !GodotObject.IsInstanceValid(_sideAnchorRegion)) { Close(); return; }

		Rect2 anchor = _sideAnchor.GetGlobalRect();
		Rect2 workspace = _sideAnchorRegion.GetGlobalRect();
		var insets = UiSafeArea.InsetsPx();
		Rect2 view = GetViewportRect();
		float gap = AppTheme.S(8.0f);
		// The bounds run from the workspace's top-left, kept inside the safe area, to just left of
		// the anchor, each side inset by the gap.
		float left = Mathf.Max(workspace.Position.X, view.Position.X + insets.Left) + gap;
		float top = Mathf.Max(workspace.Position.Y, view.Position.Y + insets.Top) + gap;
		float right = Mathf.Min(anchor.Position.X - gap, view.End.X - insets.Right - gap);
		float bottom = Mathf.Min(workspace.End.Y, view.End.Y - insets.Bottom) - gap;
		var bounds = new Rect2(left, top, Mathf.Max(0.0f, right - left), Mathf.Max(0.0f, bottom - top));
		// Re-running placement for an unchanged rectangle would bounce the placed card.
		if (_sideAnchorRect == anchor && _sideAnchorBounds == bounds) return;
		_sideAnchorRect = anchor;
		_sideAnchorBounds = bounds;
		_sideAnchorWidthLimit = bounds.Size.X;
		_maximumCardHeight = bounds.Size.Y;
		ApplySizing();
		QueueManualCardPlacement();
	}

	/// <summary>
	/// Lets a press-drag on the header move the whole card, clamped to the viewport with a safety
	/// margin. Only placements hosted in an edge margin (every one but the centred) can be dragged.
	/// </summary>
	public void EnableHeaderDrag()
	{
		// The centred placement has no edge margin to move, so there this call does nothing.
		if (_headerDragEnabled || _edgeMargin == null) return;
		_headerDragEnabled = true;
		_header.MouseFilter = MouseFilterEnum.Stop;
		_header.MouseDefaultCursorShape = CursorShape.Drag;
		_header.TooltipText = Loc.T("Drag to move");
		// The title ignores the mouse so presses on it reach the header as drag starts.
		_titleLabel.MouseFilter = MouseFilterEnum.Ignore;
		_header.GuiInput += OnHeaderGuiInput;
		HookCardResize();
	}

	private void HookCardResize()
	{
		// The card's resize is subscribed only once, however many placement modes are enabled.
		if (_cardResizeHooked) return;
		_cardResizeHooked = true;
		_card.ItemRectChanged += QueueManualCardPlacement;
	}

	private int _headerTouchIndex = -1; // the pressed finger while one is down, else -1

	private void OnHeaderGuiInput(InputEvent ev)
	{
		switch (ev)
		{
			case InputEventMouseButton mb when mb.ButtonIndex == MouseButton.Left:
				// A mouse press is ignored while a finger already drags.
				if (mb.Pressed) { if (_headerTouchIndex < 0) BeginHeaderDrag(GetGlobalMousePosition(), mouse: true); }
				else if (_headerMouseDragging) _headerMouseDragging = false;
				AcceptEvent();
				break;
			case InputEventMouseMotion when _headerMouseDragging:
				MoveHeaderDrag(GetGlobalMousePosition());
				AcceptEvent();
				break;
			// One finger drags; further fingers are ignored until it lifts.
			case InputEventScreenTouch st when st.Pressed:
				// Touch positions are local to the header and are mapped to canvas coordinates to
				// match the card rectangle.
				if (_headerTouchIndex < 0) { _headerTouchIndex = st.Index; BeginHeaderDrag(_header.GetGlobalTransformWithCanvas() * st.Position, mouse: false); }
				AcceptEvent();
				break;
			case InputEventScreenTouch st:
				if (st.Index == _headerTouchIndex) _headerTouchIndex = -1;
				AcceptEvent();
				break;
			case InputEventScreenDrag drag when drag.Index == _headerTouchIndex:
				MoveHeaderDrag(_header.GetGlobalTransformWithCanvas() * drag.Position);
				AcceptEvent();
				break;
		}
	}

	private void BeginHeaderDrag(Vector2 pointer, bool mouse)
	{
		if (!_headerDragEnabled || _edgeMargin == null) return;
		_headerMouseDragging = mouse;
		// Dragging drops any beside point and explicit request, so a later placement does not snap
		// the card back.
		_besidePoint = null;
		_manualCardPlacement = true;
		_manualCardRequest = null;
		_manualCardTopLeft = _card.GetGlobalRect().Position;
		// The offset keeps the spot grabbed on the header under the pointer as it moves.
		_headerDragOffset = pointer - _manualCardTopLeft;
	}

	private void MoveHeaderDrag(Vector2 pointer)
	{
		PlaceCardTopLeft(pointer - _headerDragOffset);
	}

	public override void _Process(double delta)
	{
		if (_sideAnchor != null) RefreshSideAnchor();
		if (_sizingDeferred)
		{
			_sizingDeferred = false;
			ApplySizing();
		}
		if (!_headerMouseDragging) return;
		// A release outside the header never reaches its GuiInput, so the mouse button is polled
		// to end the drag.
		if (!Input.IsMouseButtonPressed(MouseButton.Left))
		{
			_headerMouseDragging = false;
			return;
		}
		MoveHeaderDrag(GetGlobalMousePosition());
	}

	private void PlaceCardTopLeft(Vector2 requested)
	{
		if (_edgeMargin == null || !_card.IsInsideTree()) return;
		Vector2 clamped = ClampCardTopLeft(requested);
		Vector2 current = _card.GetGlobalRect().Position;
		Vector2 delta = clamped - current;
		// The full-rect host is moved rather than the card, because the containers reposition the
		// card on every sort. Shifts under 0.1 px are ignored.
		if (delta.LengthSquared() > 0.01f) _edgeMargin.Position += delta;
		_manualCardTopLeft = clamped;
	}

	private Vector2 ClampCardTopLeft(Vector2 requested)
	{
		var view = GetViewport().GetVisibleRect();
		var size = _card.Size;
		// Before the first layout the card has no size yet, so its combined minimum size is used
		// instead.
		if (size.X < 1 || size.Y < 1) size = _card.GetCombinedMinimumSize();
		var insets = UiSafeArea.InsetsPx();
		int left = insets.Left, top = insets.Top, right = insets.Right, bottom = insets.Bottom;
		float pad = AppTheme.S(8), minX = view.Position.X + left + pad, minY = view.Position.Y + top + pad;
		// Max keeps the upper bound at or above the lower one, so a card wider or taller than the
		// view is pinned at the top-left pad instead of giving Clamp an inverted range.
		float maxX = Mathf.Max(minX, view.End.X - Mathf.Max(right + pad, _rightClearance) - size.X);
		float maxY = Mathf.Max(minY, view.End.Y - bottom - pad - size.Y);
		return new Vector2(Mathf.Clamp(requested.X, minX, maxX),
			Mathf.Clamp(requested.Y, minY, maxY));
	}

	private void QueueManualCardPlacement()
	{
		// The flag folds any number of triggers in a frame into one deferred placement.
		if (!_manualCardPlacement || _manualPlacementQueued) return;
		_manualPlacementQueued = true;
		Callable.From(ReapplyManualCardPlacement).CallDeferred();
	}

	private void ReapplyManualCardPlacement()
	{
		_manualPlacementQueued = false;
		if (!_manualCardPlacement || !IsInsideTree() || _closing) return;
		if (_sideAnchor != null)
		{
			Vector2 cardSize = _card.Size;
			Rect2 bounds = _sideAnchorBounds;
			// The card's right edge meets the bounds' right edge and its bottom aligns with the
			// anchor's bottom, kept within the bounds vertically.
			PlaceCardTopLeft(new Vector2(bounds.End.X - cardSize.X,
				Mathf.Clamp(_sideAnchorRect.End.Y - cardSize.Y,
					bounds.Position.Y, Mathf.Max(bounds.Position.Y, bounds.End.Y - cardSize.Y))));
			return;
		}
		if (_besidePoint != null)
		{
			Vector2 point = _besidePoint.Value;
			_manualCardTopLeft = BestTopLeftBeside(point);
			float gap = AppTheme.S(16.0f);
			// A docked card whose normal spot no longer covers the point undocks.
			if (_besideDocked && BesidePlacementScore(
				new Rect2(_manualCardTopLeft, _card.Size), point, gap) <= 0.0) _besideDocked = false;
			if (!AppTheme.IsPortrait && !_besideDocked && BesidePlacementScore(
				new Rect2(_manualCardTopLeft, _card.Size), point, gap) > 0.0)
			{
				// A card that still covers the point first tries a shorter height that fits above or
				// below it, provided a readable body plus the actions fits; otherwise it docks.
				Rect2 view = GetViewportRect();
				var insets = UiSafeArea.InsetsPx();
				// The room is the larger of the free heights above and below the point, after the
				// safe area, the pad and the gap.
				float pad = AppTheme.S(8), room = Math.Max(
					point.Y - gap - view.Position.Y - insets.Top - pad,
					view.End.Y - insets.Bottom - pad - point.Y - gap);
				// This difference is the card's chrome, which a shortened card must still fit in
				// full.
				float actionsHeight = _card.GetCombinedMinimumSize().Y
					- _scroll.GetCombinedMinimumSize().Y;
				// Shortening is tried only once per placement. ApplySizing queues another
				// placement, which is evaluated at the new height.
				if (!_besideHeightLimit.HasValue && room >= actionsHeight + MinimumReadableContentHeight())
				{
					_besideHeightLimit = room;
					ApplySizing();
					return;
				}
				// Docking into a corner needs either explicit permission or a listener that can
				// move the point; otherwise the card stays where it covers the point.
				if (_besideDockAllowed || BesidePointShifted != null)
				{
					_besideDocked = true;
					_besideHeightLimit = null;
					ApplySizing();
					return;
				}
			}
			if (_besideDocked)
			{
				_manualCardTopLeft = BestTopLeftBeside(point, true);
				if (BesidePointShifted != null)
				{
					// A listening host moves its point to the nearest spot the docked card leaves uncovered.
					var freePoint = UncoveredBesidePoint(point, new Rect2(_manualCardTopLeft, _card.Size), gap);
					// A squared distance above 1 means the point moved more than a pixel, so
					// smaller shifts raise no event.
					if (freePoint.DistanceSquaredTo(point) > 1.0f)
					{
						_besidePoint = freePoint;
						BesidePointShifted(point, freePoint);
					}
				}
			}
		}
		// An explicit PlaceCard request is used only while no beside point is set; otherwise the
		// last computed top-left is used.
		PlaceCardTopLeft(_besidePoint == null && _manualCardRequest is { } request ? request : _manualCardTopLeft);
	}

	/// <summary>
	/// Places the card beside <paramref name="point"/>: to its right by preference, to its left
	/// when the view has no room, vertically centred on the point and clamped into view, avoiding
	/// any registered obstacles.
	/// </summary>
	public void PlaceCardBeside(Vector2 point, Vector2? preferredCentre = null)
	{
		_besidePoint = point;
		_besideDocked = false;
		_besideHeightLimit = null;
		_preferredBesideCentre = preferredCentre;
		_manualCardPlacement = true;
		_manualCardRequest = null;
		// Until the deferred placement runs, the top-left is the point itself.
		_manualCardTopLeft = point;
		HookCardResize();
		QueueManualCardPlacement();
	}

	/// <summary>Allows a beside-placed card to dock into a view corner without a shift listener.</summary>
	public void AllowDockedPlacementWithFixedPoint()
	{
		_besideDockAllowed = true;
		QueueManualCardPlacement();
	}

	private Vector2 TopLeftBeside(Vector2 point)
	{
		Vector2 size = _card.Size;
		if (size.X < 1 || size.Y < 1) size = _card.GetCombinedMinimumSize();
		float gap = AppTheme.S(16.0f);
		Rect2 view = GetViewport().GetVisibleRect();
		var insets = UiSafeArea.InsetsPx();
		float right = Math.Max(insets.Right + AppTheme.S(8.0f), _rightClearance);
		// The card goes to the right of the point when it fits before the right margin, else to
		// the left. The card is centred vertically on the point.
		float x = (point.X + gap + size.X <= view.End.X - right) ? point.X + gap : point.X - gap - size.X;
		return new Vector2(x, point.Y - size.Y * 0.5f);
	}

	/// <summary>
	/// Registers rectangles a beside-placed card should avoid covering; the card is placed again
	/// when the set changes.
	/// </summary>
	public void AvoidWhenPlacedBeside(List<Rect2> obstacles)
	{
		// The comparison is by order, so the same rectangles in another order count as a change.
		// The list is copied, so later edits by the caller have no effect.
		bool changed = obstacles.Count != _placementObstacles.Count;
		for (int i = 0; i < obstacles.Count && !changed; ++i)
			changed = obstacles[i] != _placementObstacles[i];
		if (!changed) return;
		_placementObstacles.Clear();
		_placementObstacles.AddRange(obstacles);
		QueueManualCardPlacement();
	}

	/// <param name="docked">Try the view corners instead of the four sides of the point.</param>
	private Vector2 BestTopLeftBeside(Vector2 point, bool docked = false)
	{
		Vector2 size = _card.Size;
		if (size.X < 1 || size.Y < 1) size = _card.GetCombinedMinimumSize();
		float gap = AppTheme.S(16.0f);
		// The first candidate that covers neither the point nor an obstacle wins; otherwise the
		// one with the lowest score.
		Vector2 best = ClampCardTopLeft(TopLeftBeside(point));
		double bestScore = double.PositiveInfinity;
		// The candidates are the preferred spot, four sides of the point, and four spots beside
		// each obstacle. For example, 2 obstacles give 13 candidates.
		int candidateCount = 5 + _placementObstacles.Count * 4;
		for (int i = 0; i < candidateCount; ++i)
		{
			Vector2 raw = i == 0 ? TopLeftBeside(_preferredBesideCentre ?? point) :
				i == 1 ? new Vector2(point.X + gap, point.Y - size.Y * 0.5f) :
				i == 2 ? new Vector2(point.X - gap - size.X, point.Y - size.Y * 0.5f) :
				i == 3 ? new Vector2(point.X - size.X * 0.5f, point.Y - gap - size.Y) :
				i == 4 ? new Vector2(point.X - size.X * 0.5f, point.Y + gap) :
				BesideObstacle(_placementObstacles[(i - 5) / 4], (i - 5) % 4, point, size, gap);
			// When docked, the first four candidates become view corners in this order: top-right,
			// top-left, bottom-right, bottom-left. Clamping pulls each one back inside the padded
			// view.
			if (docked && i < 4)
			{
				Rect2 view = GetViewportRect();
				raw = new Vector2(i % 2 == 0 ? view.End.X : view.Position.X,
					i < 2 ? view.Position.Y : view.End.Y);
			}
			Vector2 clamped = ClampCardTopLeft(raw);
			Rect2 rect = new Rect2(clamped, size);
			// A docked card with a shift listener ignores covering the point, because the point
			// will move instead.
			double score = BesidePlacementScore(rect, point, gap, docked && BesidePointShifted != null);
			// A strict comparison keeps the earlier candidate on ties, so the preferred spot wins
			// among equals.
			if (score >= bestScore) continue;
			bestScore = score;
			best = clamped;
			if (score <= 0.0) break;
		}
		return best;
	}

	private double BesidePlacementScore(Rect2 rect, Vector2 point, float gap, bool ignorePoint = false) =>
		(ignorePoint || !rect.Grow(gap * 0.5f).HasPoint(point) ? 0.0 : 1.0e12)
		+ _placementObstacles.Sum(obstacle =>
		{
			Rect2 overlap = rect.Intersection(obstacle);
			return overlap.HasArea() ? overlap.Area : 0.0;
		});

	private float MinimumReadableContentHeight()
	{
		float readable = 0f;
		// Two lines of the tallest visible label, capped at the content's own minimum.
		for (int i = 0; i < Content.GetChildCount(); ++i)
			if (Content.GetChild(i) is Label label && label.Visible)
				readable = Math.Max(readable, (float)label.GetLineHeight());
		// For example, a tallest line height of 20 gives 40, cut to the content's minimum if that
		// is smaller.
		return Math.Min(Content.GetCombinedMinimumSize().Y, readable * 2.0f);
	}

	private Vector2 UncoveredBesidePoint(Vector2 point, Rect2 card, float gap)
	{
		Rect2 view = GetViewportRect();
		var insets = UiSafeArea.InsetsPx();
		Rect2 bounds = new Rect2(view.Position + new Vector2(insets.Left + gap, insets.Top + gap),
			view.Size - new Vector2(insets.Left + insets.Right + gap * 2.0f,
				insets.Top + insets.Bottom + gap * 2.0f));
		Vector2 best = point; float bestDistance = float.PositiveInfinity;
		// Each axis tries the point itself, both bounds edges, and both sides of the card and of
		// every obstacle. For example, 1 obstacle gives 7 values per axis, or 49 candidates.
		int count = 3 + (_placementObstacles.Count + 1) * 2;
		for (int xIndex = 0; xIndex < count; ++xIndex)
			for (int yIndex = 0; yIndex < count; ++yIndex)
			{
				Vector2 candidate = new Vector2(FreePointAxis(xIndex, true, point, bounds, card, gap),
					FreePointAxis(yIndex, false, point, bounds, card, gap));
				if (!bounds.HasPoint(candidate)) continue;
				bool covered = card.Grow(gap).HasPoint(candidate);
				foreach (Rect2 obstacle in _placementObstacles)
					covered = covered || obstacle.Grow(gap).HasPoint(candidate);
				if (covered) continue;
				float distance = candidate.DistanceSquaredTo(point);
				if (distance >= bestDistance) continue;
				best = candidate; bestDistance = distance;
			}
		return best;
	}

	private float FreePointAxis(int index, bool x, Vector2 point, Rect2 bounds, Rect2 card, float gap)
	{
		if (index == 0) return x ? point.X : point.Y;
		// Edge candidates sit 1 px inside the bounds so HasPoint accepts them.
		if (index == 1) return (x ? bounds.Position.X : bounds.Position.Y) + 1.0f;
		if (index == 2) return (x ? bounds.End.X : bounds.End.Y) - 1.0f;
		int objectIndex = (index - 3) / 2;
		Rect2 object_ = objectIndex == 0 ? card : _placementObstacles[objectIndex - 1];
		return ((index - 3) % 2 == 0 ? (x ? object_.Position.X : object_.Position.Y) - gap
			: (x ? object_.End.X : object_.End.Y) + gap) + (index % 2 == 0 ? 1.0f : -1.0f);
	}

	private static Vector2 BesideObstacle(Rect2 obstacle, int side, Vector2 point, Vector2 size, float gap)
	{
		return side switch
		{
			0 => new Vector2(obstacle.End.X + gap, point.Y - gap - size.Y), // above right
			1 => new Vector2(obstacle.Position.X - gap - size.X, point.Y - gap - size.Y), // above left
			2 => new Vector2(obstacle.End.X + gap, point.Y + gap), // below right
			_ => new Vector2(obstacle.Position.X - gap - size.X, point.Y + gap), // below left
		};
	}

	// Entry point for developer automation.
	internal void DevPlaceCard(Vector2 topLeft) => PlaceCard(topLeft);

	public void PlaceCard(Vector2 topLeft)
	{
		_manualCardPlacement = true;
		_manualCardTopLeft = topLeft;
		_manualCardRequest = topLeft;
		HookCardResize();
		QueueManualCardPlacement();
	}

	/// <summary>Caps the card's height; the content scrolls within what remains.</summary>
	public void SetMaximumCardHeight(float height)
	{
		_maximumCardHeight = Math.Max(0.0f, height);
		ApplySizing();
	}

	/// <summary>Width used instead of the requested one on short landscape screens.</summary>
	public void SetShortLandscapeWidth(float width)
	{
		_shortLandscapeWidth = width;
		ApplySizing();
	}

	/// <summary>Overrides the landscape content height fraction (72% of the viewport by default).</summary>
	public void SetLandscapeContentHeightFraction(float fraction)
	{
		_landscapeContentHeightFraction = Mathf.Clamp(fraction, 0.05f, 0.82f);
		ApplySizing();
	}

	private void AddCardHost(Placement placement)
	{
		if (placement == Placement.Center)
		{
			var center = new CenterContainer { MouseFilter = MouseFilterEnum.Ignore };
			// Only the centred placement has a keyboard pad; its bottom margin lifts the centred
			// card above the keyboard.
			_keyboardPad = new MarginContainer { MouseFilter = MouseFilterEnum.Ignore };
			_keyboardPad.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
			_keyboardPad.AddThemeConstantOverride("margin_bottom", 0);
			AddChild(_keyboardPad);
			_keyboardPad.AddChild(center);
			center.AddChild(_card);
			return;
		}
		if (placement == Placement.TopCenter || placement == Placement.Bottom)
		{
			var edge = new MarginContainer { MouseFilter = MouseFilterEnum.Ignore };
			_edgeMargin = edge;
			edge.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
			ApplyEdgeSafeAreaInsets();
			AddChild(edge);
			var column = new VBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
			edge.AddChild(column);
			// A filler takes the free height on the far side of the card.
			var horizontalCenter = new CenterContainer
			{
				SizeFlagsHorizontal = SizeFlags.ExpandFill,
				MouseFilter = MouseFilterEnum.Ignore
			};
			var headerReserve = new Control
			{
				SizeFlagsVertical = SizeFlags.ExpandFill,
				MouseFilter = MouseFilterEnum.Ignore
			};
			// For Bottom the filler goes above the card; for TopCenter it goes below. Either way
			// the card is pushed to its edge.
			if (placement == Placement.Bottom) column.AddChild(headerReserve);
			column.AddChild(horizontalCenter); horizontalCenter.AddChild(_card);
			if (placement == Placement.TopCenter) column.AddChild(headerReserve);
			return;
		}
		var host = new MarginContainer { MouseFilter = MouseFilterEnum.Ignore };
		_edgeMargin = host;
		host.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
		ApplyEdgeSafeAreaInsets();
		AddChild(host);
		var row = new HBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
		host.AddChild(row);
		// A filler pushes the card to the right edge.
		row.AddChild(new Control
		{
			SizeFlagsHorizontal = SizeFlags.ExpandFill,
			MouseFilter = MouseFilterEnum.Ignore
		});
		if (placement == Placement.Right)
		{
			var vertical = new CenterContainer
			{
				SizeFlagsVertical = SizeFlags.ExpandFill,
				MouseFilter = MouseFilterEnum.Ignore
			};
			row.AddChild(vertical); vertical.AddChild(_card); return;
		}
		var stack = new VBoxContainer
		{
			SizeFlagsVertical = SizeFlags.ExpandFill,
			MouseFilter = MouseFilterEnum.Ignore
		};
		row.AddChild(stack);
		// A filler above pushes the card into the bottom corner.
		stack.AddChild(new Control { SizeFlagsVertical = SizeFlags.ExpandFill, MouseFilter = MouseFilterEnum.Ignore });
		stack.AddChild(_card);
	}

	// Hosts the card for every placement except the centred one; its margins carry the safe area
	// and the clearances.
	private MarginContainer _edgeMargin;

	/// <summary>Applies the safe area and clearances to the edge margin, skipping unchanged values.</summary>
	private void ApplyEdgeSafeAreaInsets()
	{
		if (_edgeMargin == null) return;

		// For example, with an edge of 12 and a top inset of 24, a top clearance of 80 wins over
		// 36. Clearances replace the padding rather than adding to it.
		int edge = Mathf.RoundToInt(AppTheme.S(_tightEdges ? 4.0f : 12.0f));
		var insets = UiSafeArea.InsetsPx();
		var target = (
			Left: edge + insets.Left,
			Top: Math.Max(edge + insets.Top, _topClearance),
			Right: Math.Max(edge + insets.Right, _rightClearance),
			Bottom: Math.Max(edge + insets.Bottom, BottomClearance));
		// Margins are rewritten only when one of the four values changes.
		if (_lastEdgeMargins.HasValue && _lastEdgeMargins.Value.Left == target.Left
			&& _lastEdgeMargins.Value.Top == target.Top && _lastEdgeMargins.Value.Right == target.Right
			&& _lastEdgeMargins.Value.Bottom == target.Bottom) return;
		_lastEdgeMargins = target;
		_edgeMargin.AddThemeConstantOverride("margin_left", target.Left);
		_edgeMargin.AddThemeConstantOverride("margin_right", target.Right);
		_edgeMargin.AddThemeConstantOverride("margin_top", target.Top);
		_edgeMargin.AddThemeConstantOverride("margin_bottom", target.Bottom);
	}

	public void SetStatus(string text, bool problem = true)
	{
		if (_status == null)
		{
			// Empty text never creates the label.
			if (text.Length == 0) return;
			_status = UiKit.BodyLabel("", 11, AppTheme.DangerBright);
			_status.Name = "ModalStatus";
			_scaffold.AddChild(_status); // just above the action row, outside the scroll
			// Inserting at the action row's index pushes the actions down, so the status sits just
			// above them.
			_scaffold.MoveChild(_status, _actions.GetIndex());
		}
		UiThemeBinding.AddUiColorOverride(_status, "font_color", problem ? AppTheme.DangerBright : AppTheme.TextSecondary);
		_status.Text = text;
		_status.Visible = text.Length > 0;
		Callable.From(ApplySizing).CallDeferred();
	}

	/// <summary>Adds a button to the action row; pending text and number input is committed before the action runs.</summary>
	public Button AddAction(string text, Action action = null,
		bool primary = false, bool destructive = false)
	{
		_actions.Visible = true;
		var button = UiKit.DialogButton(text, null, primary, destructive, false);
		// This handler is connected before the action's, so typed text and spin values are
		// committed before the action runs.
		button.Pressed += () =>
		{
			// Once closing has begun, further presses do nothing.
			if (_closing) return; // one click settles the modal; its controls are inert by then
			// Commit what a text field or spin box still holds before the action reads it.
			UiKeyboard.CommitComposition(GetViewport().GuiGetFocusOwner());
			CommitPendingNumberInput(this);
		};
		if (action != null)
			button.Pressed += () => { if (!_closing) action(); };
		_actions.AddChild(button);
		ApplyActionLayout();

		// Sizing is deferred so the new button is measured in the row before the chrome is
		// recomputed.
		Callable.From(ApplySizing).CallDeferred();
		return button;
	}

	/// <summary>
	/// A spin box commits a typed value only when it leaves the widget; every visible one in the
	/// tree is applied before an action runs.
	/// </summary>
	private static void CommitPendingNumberInput(Node node)
	{
		// Hidden spin boxes are not applied, but the walk still visits every child.
		if (node is SpinBox spin && spin.IsVisibleInTree()) spin.Apply();
		foreach (Node child in node.GetChildren()) CommitPendingNumberInput(child);
	}

	// ------------------------------------------------------------------ closing

	private void Dismiss()
	{
		if (_closing) return;
		UiAudio.Instance?.PlayClack();
		Close();
	}

	/// <summary>
	/// Fades the modal out, fires <see cref="Closed"/>, and frees it. Calling it again while a close
	/// is already in flight is a no-op, so one click or gesture closes the modal exactly once.
	/// </summary>
	public void Close()
	{
		if (_closing) return;
		_closing = true;
		// A drag still held when the card starts leaving would never see its release.
		_headerMouseDragging = false;
		_headerTouchIndex = -1;
		Closing?.Invoke();
		Tween fade = CreateTween();
		// The fade lasts 0.1 s. Closing has already fired, and Closed fires only afterwards, just
		// before the node is freed.
		fade.TweenProperty(this, "modulate:a", 0.0f, 0.1f);
		fade.TweenCallback(Callable.From(() =>
		{
			Closed?.Invoke();
			QueueFree();
		}));
	}

	/// <summary>Replaces the on-screen title in place, upper-cased (e.g. "General" -> "GENERAL").</summary>
	public void SetTitle(string title)
	{
		title = title.ToUpperInvariant();
		// The text is written only when the upper-cased title differs.
		if (_titleLabel.Text == title) return;
		_titleLabel.Text = title;
	}

	public override void _UnhandledInput(InputEvent @event)
	{
		// A non-blocking modal has no layer of its own, so it reacts only while no blocking modal
		// is open or when it sits inside the topmost one.
		if (_closing || !IsVisibleInTree() || !OwnsTopmostBlockingInput(this)) return;
		if (EscapeDismissEnabled && @event.IsActionPressed(CancelAction))
		{
			// The event is marked handled first, so no other modal or the scene also treats it as
			// a cancel.
			GetViewport().SetInputAsHandled();
			Dismiss();
			return;
		}
		// Blocking modals rely on their backdrop instead of outside-tap tracking.
		if (CloseOnOutsideTap && !_blocksInput) TrackOutsideTap(@event);
	}

	private void TrackOutsideTap(InputEvent @event)
	{
		switch (@event)
		{
			// Only the first finger is tracked, so extra fingers never count as a tap.
			case InputEventScreenTouch st when st.Index == 0:
				if (st.Pressed) BeginOutsideTap(st.Position); else EndOutsideTap(st.Position);
				break;
			case InputEventScreenDrag sd when sd.Index == 0:
				MoveOutsideTap(sd.Position);
				break;
			case InputEventMouseButton mb when mb.ButtonIndex == MouseButton.Left:
				if (mb.Pressed) BeginOutsideTap(mb.Position); else EndOutsideTap(mb.Position);
				break;
			case InputEventMouseMotion mm:
				MoveOutsideTap(mm.Position);
				break;
		}
	}

	private void BeginOutsideTap(Vector2 pos)
	{
		if (_card.GetGlobalRect().HasPoint(pos)) return;
		_outsideTracking = true; _outsideDragged = false; _outsidePressPos = pos;
	}

	private void MoveOutsideTap(Vector2 pos)
	{
		if (_outsideTracking && !_outsideDragged
			&& pos.DistanceTo(_outsidePressPos) > AppTheme.S(12.0f)) _outsideDragged = true;
	}

	private void EndOutsideTap(Vector2 pos)
	{
		if (!_outsideTracking) return;
		_outsideTracking = false;
		// Both press and release must fall outside the card, with no drag beyond 12 scaled pixels
		// in between.
		if (!_outsideDragged && !_card.GetGlobalRect().HasPoint(pos)) Close();
	}

	/// <summary>Re-fits the modal after the window's size or orientation changes.</summary>
	public void RefreshResponsiveLayout()
	{
		// Docking and the shortened height are cleared so the next placement starts fresh for the
		// new size.
		_besideDocked = false;
		_besideHeightLimit = null;
		ApplySizing();
	}

	// ----------------------------------------------------------- responsive sizing

	/// <summary>
	/// (Re)computes the card width and the scroll body's height from the viewport, the safe area,
	/// the clearances and the keyboard. Runs at most four times a frame; further calls wait for
	/// the next process tick.
	/// </summary>
	private void ApplySizing()
	{
		ulong frame = Godot.Engine.GetProcessFrames();
		// Setting minimum sizes below re-sorts Content, which calls back in through SortChildren.
		// A fifth run in the same frame is therefore deferred to _Process instead of running,
		// which caps that feedback at four passes.
		if (frame != _lastSizingFrame) { _lastSizingFrame = frame; _sizingRunsThisFrame = 1; }
		else if (++_sizingRunsThisFrame > 4) { _sizingDeferred = true; return; }
		ApplyEdgeSafeAreaInsets();
		if (_dim != null)
		{
			Color dim = AppTheme.WithA(AppTheme.DimBackdrop, BackdropAlphaNow());
			if (_dim.Color != dim) _dim.Color = dim;
		}

		Vector2 viewport = AppTheme.ViewportSize;
		var insets = _edgeMargin == null ? (Left: 0, Top: 0, Right: 0, Bottom: 0) : UiSafeArea.InsetsPx();
		// Horizontal room left once the edge padding, the safe area and the right clearance are taken.
		float cardPad = AppTheme.S(24.0f) * 0.5f;
		// With scale 1, cardPad is 12. A 1280-wide viewport with no insets gives 1280 - 12 - 12 =
		// 1256. A right clearance of 300 replaces the right padding, giving 1280 - 12 - 300 = 968.
		float availW = Math.Max(0.0f, viewport.X - cardPad - insets.Left
			- Math.Max(cardPad + insets.Right, _rightClearance));
		float baseWidth = AppTheme.S(MenuPage.IsShortLandscape && _shortLandscapeWidth is float sheetWidth
			? sheetWidth : _requestedWidth);
		float width = Mathf.Min(baseWidth, availW);
		// An anchored card never grows wider than the room beside its anchor.
		if (_sideAnchorWidthLimit is float anchorWidth) width = Mathf.Min(width, anchorWidth);
		ApplyActionLayout(width);

		// Content height - a fraction of the viewport, portrait and landscape each overridable.
		float contentFraction = DefaultContentHeightFraction;
		if (AppTheme.IsPortrait && _portraitContentHeightFraction is float portraitFraction)
			contentFraction = portraitFraction;
		else if (!AppTheme.IsPortrait && _landscapeContentHeightFraction is float landscapeFraction)
			contentFraction = landscapeFraction;
		// For example, an 800-high viewport at the default 0.72 gives 576 before the chrome,
		// clearances and caps reduce it.
		float height = viewport.Y * contentFraction;
		// The card's own chrome (header, status, actions) comes off the height the body may use.
		float chrome = Math.Max(0.0f, _card.GetCombinedMinimumSize().Y - _scroll.GetCombinedMinimumSize().Y);
		float edge = AppTheme.S(_tightEdges ? 4.0f : 12.0f);
		float availH = Math.Max(0.0f, viewport.Y
			- Math.Max(edge + insets.Top, _topClearance)
			- Math.Max(edge + insets.Bottom, BottomClearance) - chrome);
		height = Mathf.Min(height, availH);
		if (_maximumCardHeight is float maximumCardHeight) height = Mathf.Min(height,
			Math.Max(0.0f, maximumCardHeight - chrome));
		// A shortened beside height never drops below two readable lines, even if the chrome
		// leaves less.
		if (_besideHeightLimit is float besideHeight) height = Mathf.Min(height,
			Math.Max(MinimumReadableContentHeight(), besideHeight - chrome));
		ContentHeightLimit = height;

		// A requested fixed content height is held exactly, up to the limit.
		float contentMin = Content.GetCombinedMinimumSize().Y;
		Vector2 contentFixed = Vector2.Zero;
		if (_requestedContentHeight is float requestedHeight)
		{
			// The fixed height is cut to the current limit. The content minimum is raised so the
			// scroll body stays exactly that tall.
			float exact = (float)Math.Min(AppTheme.S(requestedHeight), height);
			contentFixed = new Vector2(0.0f, exact);
			contentMin = (float)Math.Max(contentMin, exact);
		}
		Vector2 card = new Vector2(width, 0.0f);
		// The scroll body takes the content's own height up to the limit; anything taller scrolls.
		Vector2 scroll = new Vector2(0.0f, (float)Math.Min(contentMin, height));

		// Each minimum size is written only when it changes. An unchanged write would still start
		// another layout pass and another SortChildren callback.
		if (card != _lastCardMin) { _lastCardMin = card; _card.CustomMinimumSize = card; }
		if (scroll != _lastScrollMin) { _lastScrollMin = scroll; _scroll.CustomMinimumSize = scroll; }
		if (contentFixed != _lastContentMin) { _lastContentMin = contentFixed; Content.CustomMinimumSize = contentFixed; }
		QueueManualCardPlacement();
	}

	// ------------------------------------------------------------- button layout

	/// <summary>
	/// Lays out the action row: one per row in portrait, all in one row otherwise, or the count set
	/// by <see cref="SetActionColumns"/>, reduced while the widest action cannot fit
	/// <paramref name="cardWidth"/>.
	/// </summary>
	private void ApplyActionLayout(float cardWidth = float.PositiveInfinity)
	{
		bool portrait = AppTheme.IsPortrait;
		// The count is at least 1, so Columns is never set to zero for an empty row.
		int actionCount = Math.Max(1, _actions.GetChildCount());
		int columns = _actionColumns ?? (portrait ? 1 : actionCount);
		if (_actionColumns is > 1 && float.IsFinite(cardWidth))
		{
			// An explicit column count gives way only when its widest action cannot fit beside the others.
			float largest = 0f;
			for (int i = 0; i < _actions.GetChildCount(); ++i)
				if (_actions.GetChild(i) is Control child && child.Visible)
					largest = Math.Max(largest, child.GetCombinedMinimumSize().X);
			float gap = AppTheme.S(8.0f);
			float available = cardWidth - AppTheme.S(16.0f) * 2.0f;
			while (columns > 1 && columns * largest + (columns - 1) * gap > available) columns--;
		}
		if (_actions.Columns != columns) _actions.Columns = columns;

		// In portrait or with explicit columns each button takes its cell's full width; otherwise
		// the row hugs the right edge and buttons keep their own size.
		bool expand = portrait || _actionColumns != null;
		_actions.SizeFlagsHorizontal = expand ? SizeFlags.ExpandFill : SizeFlags.ShrinkEnd;
		for (int i = 0; i < _actions.GetChildCount(); ++i)
			if (_actions.GetChild(i) is Control child)
				child.SizeFlagsHorizontal = expand ? SizeFlags.ExpandFill : SizeFlags.ShrinkBegin;
	}

	/// <summary>
	/// Forces an action-row column count for every layout (landscape and portrait alike), so
	/// footers do not visibly shift width on rotation.
	/// </summary>
	public void SetActionColumns(int columns)
	{
		_actionColumns = Math.Max(1, columns);
		ApplyActionLayout();
		Callable.From(ApplySizing).CallDeferred();
	}

	// ------------------------------------------------------------- animation

	/// <summary>
	/// Entrance: a fade-in with a slight scale-up of the card, started on the next frame once the
	/// card has been laid out.
	/// </summary>
	private void AnimateOpen()
	{
		// The modal stays invisible until the next frame, when the card has a laid-out size to
		// scale around.
		Modulate = new Color(1, 1, 1, 0);
		GetTree().Connect(SceneTree.SignalName.ProcessFrame,
			Callable.From((Action)BeginOpenMotion), (uint)ConnectFlags.OneShot);
	}

	private void BeginOpenMotion()
	{
		if (!GodotObject.IsInstanceValid(this) || _closing) return;
		// From here on a backdrop tap may close the modal.
		_shown = true;

		Tween tween = CreateTween().SetParallel(true);
		tween.TweenProperty(this, "modulate:a", 1.0f, 0.12f)
			.SetTrans(Tween.TransitionType.Sine);
		// A headerless action list opens without the scale.
		if (!_headerlessActionList && GodotObject.IsInstanceValid(_card) && _card.Size.X >= 1)
		{
			// The pivot is set to the card's centre so the scale-up grows from the middle.
			_card.PivotOffset = _card.Size * 0.5f;
			_card.Scale = new Vector2(0.98f, 0.98f);
			tween.TweenProperty(_card, "scale", Vector2.One, 0.16f)
				.SetTrans(Tween.TransitionType.Cubic).SetEase(Tween.EaseType.Out);
		}
	}
}
