using System;
using System.Collections.Generic;
using Godot;
using GarleZa.Core.Hud;
using GarleZa.UI;

namespace GarleZa.UI.Hud;

// A Deck window: one framed, draggable panel that owns its own title — the caret
// that collapses it, the name, the title actions — and its own size. Any content
// scene becomes one with SetContent; the window sizes itself to that content or
// fills a docked rect, and scrolls it only when that rect is too small.
//
// Pressing and dragging the caption MOVES the window; a press on the caret or a
// double press collapses it.
public partial class DeckWindow : Container
{
	private const float CloseSlot = 10f; // what the caption claims for the close mark
	private bool _collapsed;
	private bool _editMode;
	private bool _hovered;
	private bool _dragging;
	private Vector2 _grabOffset;
	private bool _dragMoved;

	// One content scene: a collapsed window hides _body, an expanded one shows it.
	private Control _content;
	private DragScroll _body;
	private ScrollEdgeFade _fade;
	// When the content is a table, its header and footer can dock outside the
	// scrolling body (see DeckTable). Null otherwise.
	private DeckTable _table;
	private readonly List<TitleAction> _actions = new();
	private int _hoverAction = -1;
	private int _pressedAction = -1;
	private string _title = "";
	private string _hint = "";
	// A content span RevealContent was asked to bring into view; pending while
	// _revealTop is not negative.
	private float _revealTop = -1f;
	private float _revealBottom;
	private bool _revealQueued;
	private Vector2 _revealedBody = new(-1f, -1f);
	private float _revealedTotal = -1f;

	// Measured after each layout: does the body need more room than it has, and
	// along which axes?
	private bool _scrollsV;
	private bool _scrollsH;
	// A square body: the window's height follows its width and the body never scrolls.
	private bool _squareBody;
	public string InstrumentId { get; set; } = "";
	// The body frame's floor height.
	private const float BodyFloor = 64f;
	// How much width the body insists on before it scrolls sideways.
	private const float BodyFloorWidth = 120f;
	// Max body height as a share of the screen while expanded — keeps a window from
	// growing past the usable region.
	private float _maxBodyShare;

	public Action<DeckWindow> CollapseToggled;
	public Action<DeckWindow> CloseRequested;
	public Action<DeckWindow> DragStarted;
	public Action<DeckWindow, Vector2> DragMoved;
	public Action<DeckWindow> DragEnded;
	public Action<DeckWindow> DragCanceled;
	public Action<DeckWindow, Rect2> ResizeMoved;
	public Action<DeckWindow> ResizeEnded;
	public Action<DeckWindow> ResizeStarted;
	private bool _resizing;
	private HudRect _resizeStartRect;
	private Vector2 _resizeStartMouse;
	private Action<DeckWindow> _editRequested;

	public IReadOnlyList<TitleAction> TitleActions => _actions;

	public bool ScalesBody { get; set; }

	public bool SquareBody
	{
		get => _squareBody;
		set
		{
			if (_squareBody == value)
			{
				return;
			}
			_squareBody = value;
			UpdateMinimumSize();
			QueueSort();
		}
	}

	/// <summary>The total chrome this window claims beyond its body: caption band plus
	/// window padding, both axes.</summary>
	public Vector2 Chrome => new(2f * PadX, TitleHeight + 2f * PadY);

	public event Action NaturalSizeChanged;

	public float MaxBodyShare
	{
		get => _maxBodyShare;
		set
		{
			if (_maxBodyShare == value)
			{
				return;
			}
			_maxBodyShare = value;
			UpdateMinimumSize(); // content's fit height changed — repin the window floor
			NaturalSizeChanged?.Invoke();
		}
	}

	public bool BodyScrolls => _scrollsV || _scrollsH;

	/// <summary>Whether the body currently scrolls vertically.</summary>
	public bool ScrollsVertically => _scrollsV;

	// The height a table window prefers not to shrink below: its fit height, capped
	// at the body floor plus the table's docked bands. Other windows keep the layout
	// minimum.
	public float PreferredMinHeight
	{
		get
		{
			float floor = LayoutMinimumSize.Y;
			if (_collapsed || _content == null || _squareBody || _placeholder.Length > 0 || _table == null)
			{
				return floor;
			}
			float fit = Mathf.Min(ContentHeight(), AppTheme.Deck.S(BodyFloor) + _table.BandsHeight);
			return Mathf.Max(floor, Mathf.Ceil(TitleHeight + fit + 2f * PadY));
		}
	}
	public bool RevealPending => _revealTop >= 0f;

	internal HudResizeEdges ResizingEdges { get; private set; }

	public bool Resizable { get; set; }

	public bool IsResizing => _resizing;

	/// <summary>Handler of the edit chip shown in edit mode; null hides the chip.</summary>
	public Action<DeckWindow> EditRequested
	{
		get => _editRequested;
		set
		{
			if (_editRequested == value)
			{
				return;
			}
			_editRequested = value;
			UpdateMinimumSize();
			QueueRedraw();
		}
	}

	private static string EditChipText => Loc.T("EDIT");

	// One caption for every window. `Title` can be queried for what is shown, not
	// parsed back apart.
	public string Title
	{
		get => _title;
		set
		{
			string shown = Loc.T(value).ToUpperInvariant();
			if (_title == shown)
			{
				return;
			}
			_title = shown;
			UpdateMinimumSize();
			QueueRedraw();
		}
	}

	/// <summary>Grey readout shown where the close mark sits while that is hidden.</summary>
	public string Hint
	{
		get => _hint;
		set
		{
			if (_hint == value)
			{
				return;
			}
			_hint = value;
			UpdateMinimumSize();
			QueueRedraw();
		}
	}

	/// <summary>Collapse to the caption alone. The title bar stays, so a collapsed
	/// window is still a window: draggable, nameable, closable.</summary>
	public bool Collapsed
	{
		get => _collapsed;
		set
		{
			if (_collapsed == value)
			{
				return;
			}
			// Read before _collapsed changes: only a shown window that has already been placed
			// animates. A hidden or never-placed window switches size at once.
			bool animate = IsVisibleInTree() && _settled;
			_collapsed = value;
			if (animate)
			{
				// Collapsing holds the body until the glide has shrunk the card
				// around it, so its rows never vanish before the card does.
				if (value)
				{
					// Set before BeginGlide and SyncBodyVisible so the body stays shown while the
					// card shrinks. EndGlide clears it and hides the body. Expanding needs no
					// hold, because _collapsed is already false.
					_bodyHeld = true;
				}
				BeginGlide();
			}
			SyncBodyVisible();
			UpdateMinimumSize();
			QueueSort();
			QueueRedraw();
		}
	}

	/// <summary>Edit mode: the close mark stays visible and the edit chip appears.</summary>
	public bool EditMode
	{
		get => _editMode;
		set
		{
			if (_editMode == value)
			{
				return;
			}
			_editMode = value;
			QueueRedraw();
		}
	}

	// What the body says when there is nothing to show: the window states WHY it is
	// inert instead of rendering its content.
	private string _placeholder = "";
	public string Placeholder
	{
		get => _placeholder;
		set
		{
			if (_placeholder == value)
			{
				return;
			}
			_placeholder = value;
			SyncBodyVisible();
			UpdateMinimumSize();
			QueueSort();
			QueueRedraw();
		}
	}

	public bool IsDragging => _dragging && _dragMoved;
	public Control Content => _content;

	// Puts a content scene into the window's scrolling body, replacing and freeing
	// the previous one. A table's header and footer become children of the window.
	public void SetContent(Control content)
	{
		// The old content may already have been freed elsewhere; the validity check keeps its
		// handler removal and RemoveChild from touching a dead node.
		if (_content != null && IsInstanceValid(_content))
		{
			_content.MinimumSizeChanged -= OnContentMinimumChanged;
			_body.RemoveChild(_content);
			_content.QueueFree();
		}
		// The header and footer views are children of the window, not of the body, so they must be
		// detached here before _table is dropped.
		if (_table != null && IsInstanceValid(_table))
		{
			RemoveChild(_table.HeaderView);
			RemoveChild(_table.FooterView);
		}
		_table = null;
		// The body is built once and reused for every later content, so the handlers below are
		// attached exactly once.
		if (_body == null)
		{
			_body = new DragScroll { Name = "Body", MouseDragScroll = false, DragEnabled = false, ClipContents = false };
			AddChild(_body);
			// Any scroll by the user ends a pending reveal.
			_body.GuiInput += inputEvent =>
			{
				// Only presses of the four wheel buttons and pan gestures count as a user scroll;
				// ordinary clicks inside the body leave a pending reveal alone.
				bool userScroll = inputEvent switch
				{
					InputEventMouseButton { Pressed: true } button =>
						button.ButtonIndex is >= MouseButton.WheelUp and <= MouseButton.WheelRight,
					InputEventPanGesture => true,
					_ => false,
				};
				if (userScroll)
				{
					_revealTop = -1f;
				}
			};
			_body.GetVScrollBar().GuiInput += inputEvent =>
			{
				if (inputEvent is InputEventMouseButton { Pressed: true })
				{
					_revealTop = -1f;
				}
			};
			_body.UserDragged += () => _revealTop = -1f;
			// Keeps the docked header and footer scrolled sideways with the rows they label.
			_body.GetHScrollBar().ValueChanged += value =>
			{
				if (_table != null)
				{
					_table.PartsOffsetX = _body.ScrollHorizontal;
				}
			};
		}
		_content = content;
		content.SizeFlagsHorizontal = SizeFlags.ExpandFill;
		content.SizeFlagsVertical = SizeFlags.ExpandFill;
		content.MinimumSizeChanged += OnContentMinimumChanged;
		_body.AddChild(content);
		if (content is DeckTable table)
		{
			_table = table;
			AddChild(table.HeaderView);
			AddChild(table.FooterView);
		}
		SyncBodyVisible();
		UpdateMinimumSize();
		QueueSort();
	}

	private void SyncBodyVisible()
	{
		// The body shows when expanded, or while a collapse glide holds it, and never while a
		// placeholder is set.
		bool shown = (!_collapsed || _bodyHeld) && _placeholder.Length == 0;
		if (_body != null && _body.Visible != shown)
		{
			_body.Visible = shown;
		}
		if (_table == null)
		{
			return;
		}
		// The docked bands show only with the body and only while the table is split; an unsplit
		// table draws its own header and footer inside the body.
		bool bands = shown && _table.Split;
		if (_table.HeaderView.Visible != bands)
		{
			_table.HeaderView.Visible = bands;
		}
		if (_table.FooterView.Visible != bands)
		{
			_table.FooterView.Visible = bands;
		}
	}

	private void OnContentMinimumChanged()
	{
		UpdateMinimumSize();
		QueueSort();
		NaturalSizeChanged?.Invoke();
	}

	public Vector2 NaturalSize => Measure(true);

	// The caption band plus the whole, uncapped body: the height at which every row
	// of the content shows.
	public float WholeHeight => Measure(true, capped: false).Y;
	public float ScrollGutter => ScrollBarWidth();

	// Choose which content region is visible. Distances are offsets inside Content
	// (local Y).
	public void RevealContent(float top, float bottom)
	{
		// Clamped so the span is never inverted: RevealContent(-10, -20) becomes top 0, bottom 0.
		_revealTop = MathF.Max(0f, top);
		_revealBottom = MathF.Max(_revealTop, bottom);
		// Clearing the remembered body size makes the next sort re-queue the reveal even if
		// nothing else changed.
		_revealedBody = new(-1f, -1f);
		ApplyReveal();
	}

	// The scroll position as 0…1, so it can be carried over to a rebuilt window.
	public float ScrollFraction
	{
		get
		{
			if (_body == null || !_scrollsV)
			{
				return 0f;
			}
			float range = MaxScroll();
			// A range under half a pixel counts as no range, which avoids dividing by almost zero.
			// With ScrollVertical 150 and range 600 this gives 0.25.
			return range > 0.5f ? Mathf.Clamp(_body.ScrollVertical / range, 0f, 1f) : 0f;
		}
	}

	private float MaxScroll()
	{
		VScrollBar bar = _body.GetVScrollBar();
		// A scroll bar's range is its max value less one page. With MaxValue 1000 and Page 400,
		// the scroll runs 0…600.
		return (float)(bar.MaxValue - bar.Page);
	}

	public void RestoreScroll(float fraction)
	{
		// Zero or less is the top, where a new body already rests, so nothing is stored.
		if (fraction <= 0f)
		{
			return;
		}
		_pendingScroll = fraction;
		QueueSort(); // a freshly built window has no range until after its first layout
	}

	// Applied at idle after a layout, when the scroll range has settled.
	private float _pendingScroll = -1f;
	private bool _scrollQueued;

	private void ApplyPendingScroll()
	{
		_scrollQueued = false;
		if (_pendingScroll < 0f || _body == null || !_scrollsV || !IsVisibleInTree())
		{
			return;
		}
		// Example: fraction 0.25 over a range of 600 scrolls to 150.
		int want = Mathf.RoundToInt(_pendingScroll * MaxScroll());
		// One-shot: once applied, later layouts do not pull the user back to this position.
		_pendingScroll = -1f;
		if (_body.ScrollVertical != want)
		{
			_body.ScrollVertical = want;
		}
	}

	private void ApplyReveal()
	{
		_revealQueued = false;
		// Until a layout actually measures a scroll range, the reveal stays pending.
		if (_revealTop < 0f || _body == null || !_scrollsV || !_body.IsVisibleInTree())
		{
			return;
		}
		// The usable viewport excludes a horizontal bar that overlays the bottom rows.
		float viewport = _body.Size.Y;
		if (_scrollsH)
		{
			viewport -= _body.GetHScrollBar().Size.Y;
		}
		// A body laid out to almost nothing has no meaningful view yet; the reveal stays pending
		// for a later layout.
		if (viewport <= 1f)
		{
			return;
		}
		// Remember what this reveal was applied against, so a later layout that
		// changes the body or content size applies it again.
		_revealedBody = _body.Size;
		_revealedTotal = ContentHeight();
		// The content-local span → body-local rows (a split table's header is docked
		// outside the body) → the least scroll that brings them into view.
		float bodyTop = _revealTop - (_table != null && _table.Split ? _table.PartHeight(false) : 0f);
		float bodyBottom = _revealBottom - (_table != null && _table.Split ? _table.PartHeight(false) : 0f);
		float current = _body.ScrollVertical;
		float nextScroll = current;
		// The top edge wins. A span taller than the viewport shows its start, and a span already
		// in view does not move the scroll.
		if (bodyTop < current)
		{
			nextScroll = bodyTop;
		}
		else if (bodyBottom > current + viewport)
		{
			nextScroll = bodyBottom - viewport;
		}
		int want = Mathf.RoundToInt(Mathf.Max(0f, nextScroll));
		if (want != _body.ScrollVertical)
		{
			_body.ScrollVertical = want;
		}
	}

	/// <summary>Move to a new rect with a glide. <paramref name="instant"/> for the
	/// first placement, which must appear rather than fly.</summary>
	// Rounded to whole pixels: a resting window never comes to rest at a fractional
	// position or size.
	public void SettleTo(Rect2 target, bool instant = false)
	{
		target = new Rect2(target.Position.Round(), target.Size.Round());
		_settleTarget = target;
		// A zero-sized window has never been laid out, so gliding from it would grow the card out
		// of nothing. It is placed instantly instead.
		if (instant || !_settled || !IsVisibleInTree() || IsDragging || IsResizing || Size.X < 1 || Size.Y < 1)
		{
			// An instant or first placement — or one while hidden, dragged or
			// resized — ends any glide and sizes now.
			_settled = IsVisibleInTree();
			EndGlide();
			if (Position != target.Position)
			{
				Position = target.Position;
			}
			if (Size != target.Size)
			{
				Size = target.Size;
			}
			return;
		}
		if (Position != target.Position || Size != target.Size)
		{
			BeginGlide();
		}
	}

	private Rect2 _settleTarget;
	private bool _settled;

	// True while _Process drives the rect toward _settleTarget.
	private bool _gliding;
	private bool _bodyHeld;
	private int _glideGraceFrames;
	private const int GlideGraceFrames = 2;
	// The size the body keeps while a square or scaled body glides.
	private Vector2 _glideOpenSize;

	private void BeginGlide()
	{
		_glideGraceFrames = GlideGraceFrames;
		SetProcess(true);
		if (_gliding)
		{
			// A fresh target over a live glide: keep the larger of the two sizes.
			_glideOpenSize = _glideOpenSize.Max(_settleTarget.Size);
			return;
		}
		// Collapsing keeps the current size; otherwise the larger of the current
		// and the target size.
		_glideOpenSize = _collapsed ? Size : Size.Max(_settleTarget.Size);
		_gliding = true;
		// The window clips while its rect is smaller than its content, so the held body does not
		// spill past the shrinking frame.
		ClipContents = true;
		// Scrollbars are hidden while the rect runs, back when it rests.
		SetBodyBarsShown(false);
		// _GetMinimumSize depends on _gliding, so the minimum must be re-queried now to let the
		// rect shrink below the content.
		UpdateMinimumSize();
	}

	private void SetBodyBarsShown(bool shown)
	{
		if (_body == null)
		{
			return;
		}
		Color color = shown ? Colors.White : Colors.Transparent;
		_body.GetVScrollBar().Modulate = color;
		_body.GetHScrollBar().Modulate = color;
	}

	private void EndGlide()
	{
		// Processing is always turned off, even when no glide was running, because SettleTo calls
		// this for every instant placement.
		SetProcess(false);
		if (!_gliding)
		{
			return;
		}
		_gliding = false;
		ClipContents = false;
		SetBodyBarsShown(true);
		if (_bodyHeld)
		{
			_bodyHeld = false;
			SyncBodyVisible();
		}
		// Re-evaluate now so the node settles to what the final measure asks for.
		QueueSort();
		UpdateMinimumSize();
	}

	public override void _Process(double delta)
	{
		// A user drag or resize takes over the rect; the glide stops where it is rather than
		// fighting the pointer.
		if (IsDragging || IsResizing)
		{
			EndGlide();
			return;
		}
		Vector2 nextPosition = SelectionGlide.ChasePx(Position, _settleTarget.Position, delta);
		Vector2 nextSize = SelectionGlide.ChasePx(Size, _settleTarget.Size, delta);
		if (Position != nextPosition)
		{
			Position = nextPosition;
		}
		if (Size != nextSize)
		{
			Size = nextSize;
		}
		// Grace frames let late minimum-size updates land before the glide ends.
		if (nextPosition != _settleTarget.Position || nextSize != _settleTarget.Size)
		{
			return;
		}
		// With GlideGraceFrames at 2, the glide ends on the second frame spent at the target, not
		// the first.
		if (--_glideGraceFrames <= 0)
		{
			EndGlide();
		}
	}

	public override void _Ready()
	{
		// A resting window does not process per frame; BeginGlide enables it.
		SetProcess(false);
		VisibilityChanged += () =>
		{
			// Hiding forgets the placement, so the next SettleTo after showing again is instant.
			if (!IsVisibleInTree())
			{
				_settled = false;
			}
		};
		MouseFilter = MouseFilterEnum.Stop;
		AddToGroup(TooltipPlacement.FrameClearGroup);
		MouseEntered += () => SetHovered(true);
		MouseExited += () =>
			{
				SetHovered(false);
				SetHoverAction(-1);
			};
	}

	public override void _EnterTree()
	{
		// Subscribed on entering the tree and removed on exit, so the shared theme never holds a
		// handler for a window outside the tree.
		AppTheme.Deck.Changed += OnDeckChanged;
	}

	public override void _ExitTree()
	{
		AppTheme.Deck.Changed -= OnDeckChanged;
	}

	private void OnDeckChanged()
	{
		UpdateMinimumSize();
		QueueSort();
		QueueRedraw();
	}

	private void SetHovered(bool hovered)
	{
		if (_hovered == hovered)
		{
			return;
		}
		_hovered = hovered;
		QueueRedraw();
	}

	private static float TitleHeight => AppTheme.Deck.SnapToPixel(AppTheme.Deck.S(22f));
	private static float PadX => AppTheme.Deck.S(8f);
	private static float PadY => AppTheme.Deck.S(6f);
	private static float Gap => AppTheme.Deck.S(6f);

	// Vertical inset of the title action chips inside the caption band.
	private const float TitleKeyInsetDesign = 3f;
	// The body height a grip may shrink the window down to.
	private const float GripBodyFloor = 20f;
	private static float CaretSlot => AppTheme.Deck.S(5f) + Gap;
	private static float CloseWidth => AppTheme.Deck.S(CloseSlot);

	/// <summary>What the window asks for — the caption, and the content's own need.</summary>
	public Vector2 LayoutMinimumSize => Measure(false);

	/// <summary>How small a grip may force the window: the chrome plus a small body
	/// floor, but never narrower than the content's fit width.</summary>
	public Vector2 GripMinimumSize
	{
		get
		{
			Vector2 ask = LayoutMinimumSize;
			if (_collapsed)
			{
				return ask;
			}
			// The grip floor only lowers the height ask: chrome plus 20 scaled pixels of body, or
			// the layout minimum if that is smaller.
			ask.Y = Mathf.Min(ask.Y, Mathf.Ceil(Chrome.Y + AppTheme.Deck.S(GripBodyFloor)));
			// Width is never below the content's fit width, so a grip cannot force sideways
			// scrolling.
			ask.X = Mathf.Max(ask.X, ContentFitWidth);
			return ask;
		}
	}

	/// <summary>The width that shows the content unscrolled sideways, scrollbar
	/// included. 0 while collapsed, square, scaled, placeholder-only or empty.</summary>
	public float ContentFitWidth
	{
		get
		{
			if (_collapsed || _squareBody || ScalesBody || _placeholder.Length > 0 || _content == null)
			{
				return 0f;
			}
			// The uncapped natural width plus one vertical scrollbar, since the vertical gutter is
			// reserved whenever the body can scroll.
			return Mathf.Ceil(Measure(true, capped: false).X + ScrollBarWidth());
		}
	}

	// The node asks for the grip minimum. While gliding it asks for no more than the
	// chrome, so the animated rect is free to shrink — see BeginGlide.
	public override Vector2 _GetMinimumSize()
	{
		Vector2 ask = GripMinimumSize;
		if (_gliding)
		{
			// During a glide the height ask drops to the bare chrome so the animated size is not
			// clamped back up each frame.
			ask.Y = Mathf.Min(ask.Y, Chrome.Y);
		}
		return ask;
	}

	private float ScrollBarWidth()
	{
		return _body?.GetVScrollBar().GetCombinedMinimumSize().X ?? 0f;
	}

	private float ScrollBarHeight()
	{
		return _body?.GetHScrollBar().GetCombinedMinimumSize().Y ?? 0f;
	}

	// The content's own need.
	private float ContentHeight()
	{
		// A table's natural height includes its header and footer.
		return _table != null ? _table.FullHeight : _content?.GetCombinedMinimumSize().Y ?? 0f;
	}

	private Vector2 Measure(bool natural, bool capped = true)
	{
		// The caption is ONE line: caret, title, title actions, hint or close mark,
		// and the edit chip when there is one.
		Font boldFont = AppTheme.HudBoldFont;
		int fontSize = AppTheme.Deck.FontSize(11);
		// The caption's width is the sum of its parts in drawing order. The hint and the close
		// mark share one slot, sized by whichever is wider.
		float titleWidth = PadX + CaretSlot + boldFont.GetStringSize(_title,
			HorizontalAlignment.Left, -1f, fontSize).X + Gap * 2f + ActionsWidth()
			+ Mathf.Max(_hint.Length > 0 ? DeckChrome.ChipSize(_hint).X : 0f, CloseWidth)
			+ (_editRequested != null ? DeckChrome.ChipSize(EditChipText).X + Gap : 0f) + PadX;
		float totalHeight = TitleHeight;
		float width = titleWidth;
		if (!_collapsed && _placeholder.Length > 0)
		{
			Font placeholderFont = AppTheme.HudFont;
			int placeholderSize = AppTheme.Deck.FontSize(12);
			Vector2 extent = placeholderFont.GetStringSize(_placeholder, HorizontalAlignment.Left, -1f, placeholderSize);
			// The minimum wraps the placeholder into the floor width; the natural
			// size shows it on one line.
			width = Mathf.Max(width, (natural ? extent.X : Mathf.Min(extent.X, AppTheme.Deck.S(BodyFloorWidth))) + 2f * PadX);
			totalHeight += (natural ? AppTheme.LayoutFont(placeholderFont).GetHeight(placeholderSize)
				: AppTheme.Deck.S(BodyFloor)) + 2f * PadY;
		}
		else if (!_collapsed && _content != null)
		{
			Vector2 minimum = _content.GetCombinedMinimumSize();
			float bodyWidth;
			float bodyHeight;
			if (_squareBody || ScalesBody)
			{
				// A square or scaled body: its minimum height is its width.
				bodyWidth = minimum.X;
				// The minimum height equals the width, so a square body asks for a square. The
				// natural size keeps the content's own height.
				bodyHeight = natural ? minimum.Y : bodyWidth;
			}
			else
			{
				bodyWidth = minimum.X;
				bodyHeight = ContentHeight();
				if (capped && _maxBodyShare > 0f)
				{
					// The cap never goes below the body floor. With a 1080 px screen and a share
					// of 0.5, an 800 px content is held to 540.
					bodyHeight = Mathf.Min(bodyHeight, Mathf.Max(AppTheme.Deck.S(BodyFloor),
						ScreenHeight() * _maxBodyShare));
				}
				if (!natural)
				{
					// The frame floor compresses height and width; the body scrolls inside.
					bodyWidth = Mathf.Min(bodyWidth, AppTheme.Deck.S(BodyFloorWidth));
					// The minimum uses the floor height whatever the content asks; anything taller
					// scrolls inside the body.
					bodyHeight = AppTheme.Deck.S(BodyFloor);
				}
			}
			width = Mathf.Max(width, bodyWidth + 2f * PadX);
			totalHeight += bodyHeight + 2f * PadY;
		}
		return new Vector2(Mathf.Ceil(width), Mathf.Ceil(totalHeight));
	}

	// The viewport's height; off-tree, the theme's viewport size.
	private float ScreenHeight()
	{
		return IsInsideTree() ? GetViewportRect().Size.Y : AppTheme.ViewportSize.Y;
	}

	public override void _Notification(int what)
	{
		if (what != NotificationSortChildren || _content == null || _body == null)
		{
			return;
		}
		float top = TitleHeight + PadY;
		// While a square or scaled body glides, its area keeps the larger of the
		// pre-glide and the current size instead of resizing every frame.
		Vector2 paper = _gliding && (_squareBody || ScalesBody) ? _glideOpenSize.Max(Size) : Size;
		Rect2 availableBody = new(PadX, top,
			Mathf.Max(0f, paper.X - 2f * PadX), Mathf.Max(0f, paper.Y - top - PadY));
		// Runs first: it sets _table.Split and the scroll flags that the header and footer rects
		// below depend on.
		SyncBodyScroll();
		// A split table keeps its header and footer docked outside the scrolling
		// middle, so the scroll's page reflects what is left for rows.
		bool split = _table != null && _table.Split;
		float headerHeight = split ? _table.PartHeight(false) : 0f;
		float footerHeight = split ? _table.PartHeight(true) : 0f;
		Rect2 bodyRect = new(availableBody.Position.X, availableBody.Position.Y + headerHeight,
			availableBody.Size.X, Mathf.Max(0f, availableBody.Size.Y - headerHeight - footerHeight));
		// A scrolling, resizable window without a footer gives up one grip height at
		// the body's bottom, so its last rows do not run under the grip.
		if (_scrollsV && Resizable && footerHeight <= 0f && GripSize > PadY)
		{
			bodyRect.Size = new Vector2(bodyRect.Size.X,
				Mathf.Max(0f, bodyRect.Size.Y - (GripSize - PadY)));
		}
		FitChildInRect(_body, bodyRect);
		if (split)
		{
			// The bands stop short of the reserved vertical gutter, so their columns line up with
			// the rows beneath.
			float tableWidth = Mathf.Max(0f, bodyRect.Size.X - ScrollBarWidth());
			_table.PartsOffsetX = _body.ScrollHorizontal;
			FitChildInRect(_table.HeaderView, new Rect2(bodyRect.Position.X, top, tableWidth, headerHeight));
			FitChildInRect(_table.FooterView, new Rect2(bodyRect.Position.X, bodyRect.End.Y, tableWidth, footerHeight));
		}
		// A pending restore is applied at idle, once this layout's scroll range exists. It is
		// dropped if the body turns out not to scroll.
		if (_pendingScroll >= 0f && IsVisibleInTree())
		{
			if (!_scrollsV)
			{
				_pendingScroll = -1f;
			}
			else if (!_scrollQueued)
			{
				_scrollQueued = true;
				Callable.From(ApplyPendingScroll).CallDeferred();
			}
		}
		// A pending reveal is applied again at idle when the body or content size
		// changed since it was last applied.
		if (_revealTop >= 0f && !_revealQueued && _scrollsV
			&& (bodyRect.Size != _revealedBody || ContentHeight() != _revealedTotal))
		{
			_revealQueued = true;
			Callable.From(ApplyReveal).CallDeferred();
		}
	}

	private void SyncBodyScroll()
	{
		if (_gliding)
		{
			// While gliding only the vertical gutter is kept reserved.
			ScrollContainer.ScrollMode glideMode = !_squareBody && !ScalesBody && (!_collapsed || _bodyHeld) && _placeholder.Length == 0
				? ScrollContainer.ScrollMode.Reserve : ScrollContainer.ScrollMode.Disabled;
			if (_body.VerticalScrollMode != glideMode)
			{
				_body.VerticalScrollMode = glideMode;
			}
			return;
		}
		bool scrolls;
		bool horizontal;
		if (_squareBody || ScalesBody || _collapsed || _placeholder.Length > 0)
		{
			scrolls = horizontal = false;
		}
		else
		{
			// Scrolling is judged against the whole uncapped natural height, not the capped one.
			Vector2 available = Measure(true, capped: false);
			// The body asks only its content's width, never the caption's.
			float contentWidth = _content.GetCombinedMinimumSize().X + 2f * PadX;
			(scrolls, horizontal) = HudWindowFit.BodyScrolls(Size.X - ScrollBarWidth(), Size.Y,
				contentWidth, available.Y, 0.0, ScrollBarHeight());
		}
		// Vertical is Reserve even when nothing scrolls, so the gutter is always held and the
		// width stays stable when rows are added.
		ScrollContainer.ScrollMode vMode = !_squareBody && !ScalesBody && !_collapsed && _placeholder.Length == 0
			? ScrollContainer.ScrollMode.Reserve : ScrollContainer.ScrollMode.Disabled;
		ScrollContainer.ScrollMode hMode = horizontal ? ScrollContainer.ScrollMode.Auto : ScrollContainer.ScrollMode.Disabled;
		if (_body.VerticalScrollMode != vMode)
		{
			_body.VerticalScrollMode = vMode;
		}
		if (_body.HorizontalScrollMode != hMode)
		{
			_body.HorizontalScrollMode = hMode;
		}
		bool clip = scrolls || horizontal;
		if (_body.ClipContents != clip)
		{
			_body.ClipContents = clip;
		}
		if (_body.DragEnabled != scrolls)
		{
			_body.DragEnabled = scrolls;
		}
		// A window whose content now fits must not sit scrolled by a previous layout.
		if (!scrolls && _body.ScrollVertical != 0)
		{
			_body.ScrollVertical = 0;
		}
		if (!horizontal && _body.ScrollHorizontal != 0)
		{
			_body.ScrollHorizontal = 0;
		}
		_scrollsV = scrolls;
		_scrollsH = horizontal;
		if (_table != null)
		{
			// A table splits exactly when the body scrolls vertically. SyncBodyVisible must
			// follow, because band visibility reads Split.
			_table.Split = scrolls;
			SyncBodyVisible();
		}
		// The edge fade is attached at most once, and never over content that already carries its
		// own material.
		if (clip && _fade == null && _content.Material == null)
		{
			_fade = ScrollEdgeFade.AttachBoth(_body, _content, 28f, 28f);
		}
	}

	private bool _solid;

	/// <summary>Give the window an opaque paper behind its own content.</summary>
	public bool Solid
	{
		get => _solid;
		set
		{
			if (_solid == value) return;
			_solid = value;
			QueueRedraw();
		}
	}

	public override void _Draw()
	{
		Rect2 boundary = DeckChrome.Snap(this, new Rect2(Vector2.Zero, Size));
		// One frame, with a stronger line while hovered, dragged or resized.
		bool raised = _hovered || _dragging || _resizing;
		DeckChrome.Frame(this, boundary,
			_solid ? AppTheme.Deck.ScrimSolid : AppTheme.Deck.GlassStrong,
			raised ? AppTheme.Deck.LineStrong : AppTheme.Deck.Line);
		// The caret: how to collapse the window.
		float titleHeight = TitleHeight;
		float caretSize = AppTheme.Deck.S(5f);
		Vector2 caretCenter = new(boundary.Position.X + PadX + caretSize * 0.5f,
			boundary.Position.Y + titleHeight * 0.5f);
		DeckChrome.Triangle(this, caretCenter, caretSize,
			_collapsed ? DeckChrome.Direction.Right : DeckChrome.Direction.Down, AppTheme.Deck.Label);
		Font boldFont = AppTheme.HudBoldFont;
		int fontSize = AppTheme.Deck.FontSize(11);
		float titleY = Mathf.Round(DeckChrome.CenteredBaseline(boldFont, fontSize,
			boundary.Position.Y, titleHeight));
		DrawString(boldFont,
			new Vector2(Mathf.Round(boundary.Position.X + PadX + CaretSlot), titleY),
			_title, HorizontalAlignment.Left, -1f, fontSize,
			AppTheme.Deck.Title);
		// The close mark shows on hover, while dragging or resizing, and in edit mode.
		if (CloseVisible)
		{
			Rect2 close = CloseRect(boundary);
			// The X is a drawn mark, not a glyph from a text font.
			float half = AppTheme.Deck.S(3.5f);
			Vector2 mark = close.GetCenter();
			DeckChrome.Cross(this, new Rect2(mark - new Vector2(half, half), new Vector2(half * 2, half * 2)),
				_editMode ? AppTheme.Deck.Title : AppTheme.Deck.Label);
			if (EditVisible)
			{
				DeckChrome.Chip(this, DeckChrome.Snap(this, EditRect(boundary)),
					EditChipText, _editHovered ? AppTheme.Deck.Ink : AppTheme.Deck.Label);
			}
		}
		else if (_hint.Length > 0)
		{
			// The close mark hides behind hover, so the readout rides in its slot.
			Vector2 size = DeckChrome.ChipSize(_hint);
			Rect2 area = DeckChrome.Snap(this, new Rect2(
				new Vector2(boundary.End.X - PadX - size.X, boundary.Position.Y + (titleHeight - size.Y) * 0.5f), size));
			DeckChrome.Chip(this, area, _hint, AppTheme.Deck.Unit);
		}
		DrawActions(boundary);
		if (!_collapsed && _placeholder.Length > 0)
		{
			// The placeholder covers the body only, below the caption.
			int fontSize2 = AppTheme.Deck.FontSize(12);
			float bodyTop = boundary.Position.Y + titleHeight + PadY;
			DrawMultilineString(
				AppTheme.HudFont, new Vector2(Mathf.Round(boundary.Position.X + PadX), Mathf.Round(bodyTop + AppTheme.LayoutFont(AppTheme.HudFont).GetAscent(fontSize2))),
				_placeholder, HorizontalAlignment.Left, Mathf.Max(1f, boundary.Size.X - 2f * PadX),
				fontSize2, Mathf.Max(1, (int)((boundary.Size.Y - titleHeight - 2f * PadY)
					/ AppTheme.LayoutFont(AppTheme.HudFont).GetHeight(fontSize2))),
				AppTheme.Deck.Unit);
		}
		if (!_collapsed)
		{
			// A hairline under the caption joins it to the body.
			float stroke = AppTheme.Deck.Hairline;
			DeckChrome.HLine(this, boundary.Position.X + stroke, boundary.End.X - stroke,
				boundary.Position.Y + titleHeight - stroke, AppTheme.Deck.Line);
		}
	}

	private static float GripSize => AppTheme.Deck.S(CloseSlot);

	// Every drawn edge is a grip; near a corner the grip claims both edges.
	private HudResizeEdges ResizeEdgesAt(Vector2 local)
	{
		if (!Resizable || _collapsed)
		{
			return HudResizeEdges.None;
		}
		float stroke = AppTheme.Deck.S(5f);
		float grip = GripSize;
		bool atLeft = local.X <= grip;
		bool atRight = local.X >= Size.X - grip;
		bool atTop = local.Y <= grip;
		bool atBottom = local.Y >= Size.Y - grip;
		// Near a corner the grip reaches farther than along an edge. With grip 10 and stroke 5, a
		// press at (8, 2) gives Left|Top, while (8, 50) gives no edge at all.
		HudResizeEdges horizontal = local.X <= stroke || ((atTop || atBottom) && atLeft) ? HudResizeEdges.Left
			: local.X >= Size.X - stroke || ((atTop || atBottom) && atRight) ? HudResizeEdges.Right : HudResizeEdges.None;
		HudResizeEdges vertical = local.Y <= stroke || ((atLeft || atRight) && atTop) ? HudResizeEdges.Top
			: local.Y >= Size.Y - stroke || ((atLeft || atRight) && atBottom) ? HudResizeEdges.Bottom : HudResizeEdges.None;
		return horizontal | vertical;
	}

	// A cursor shape names how the edge will respond.
	private Control.CursorShape GripCursor(Vector2 local)
	{
		HudResizeEdges edges = _resizing ? ResizingEdges : ResizeEdgesAt(local);
		bool horizontal = (edges & (HudResizeEdges.Left | HudResizeEdges.Right)) != 0;
		bool vertical = (edges & (HudResizeEdges.Top | HudResizeEdges.Bottom)) != 0;
		if (vertical && horizontal)
		{
			// Top-left and bottom-right share one diagonal, the other two corners the other.
			return edges is (HudResizeEdges.Left | HudResizeEdges.Top)
				or (HudResizeEdges.Right | HudResizeEdges.Bottom)
				? Control.CursorShape.Fdiagsize : Control.CursorShape.Bdiagsize;
		}
		if (vertical)
		{
			return Control.CursorShape.Vsize;
		}
		if (horizontal)
		{
			return Control.CursorShape.Hsize;
		}
		return Control.CursorShape.Arrow;
	}

	private void SetCursor(Control.CursorShape shape)
	{
		if (MouseDefaultCursorShape != shape)
		{
			MouseDefaultCursorShape = shape;
		}
	}

	/// <summary>The window's own close button — shown around the pointer, while
	/// dragging or resizing, and in edit mode.</summary>
	private bool CloseVisible => _hovered || _editMode || _dragging || _resizing;

	/// <summary>Whether the close control is shown.</summary>
	internal bool CloseControlVisible => CloseVisible;

	/// <summary>Add a title action. Actions paint on the title bar, to the left
	/// of the close button, in the order they are added.</summary>
	public void AddTitleAction(TitleAction action)
	{
		_actions.Add(action);
		UpdateMinimumSize();
		QueueRedraw();
	}

	private static int ActionFontSize => AppTheme.Deck.FontSize(10);
	// Horizontal padding inside each chip's hit area.
	private static float ActionPadX => AppTheme.Deck.S(3f);
	private static float ActionWidth(TitleAction action)
	{
		return action.Text.Length == 0 ? 0f
			: Mathf.Ceil(AppTheme.HudBoldFont.GetStringSize(action.Text,
				HorizontalAlignment.Left, -1f, ActionFontSize).X + 2f * ActionPadX);
	}

	/// <summary>Total width the action band claims, laid out right-to-left.</summary>
	private float ActionsWidth()
	{
		float width = 0f;
		for (int index = 0; index < _actions.Count; index++)
		{
			if (_actions[index].Text.Length > 0) // actions without text take no room
			{
				width += ActionWidth(_actions[index]) + Gap * 0.5f;
			}
		}
		return width;
	}

	/// <summary>The chip for action <paramref name="index"/>, packed right-to-left
	/// from the hint edge. Empty action text occupies no slot.</summary>
	private Rect2 ActionRect(Rect2 rect, int index)
	{
		float hintWidth = Mathf.Max(_hint.Length > 0 ? DeckChrome.ChipSize(_hint).X : 0f, CloseWidth);
		// Packing starts left of the shared hint/close slot and one Gap from it.
		float cursor = rect.End.X - PadX - hintWidth - Gap;
		// A chip is never taller than the caption less its inset at top and bottom.
		float height = Mathf.Min(DeckChrome.ChipSize(_actions[index].Text).Y, TitleHeight - 2f * AppTheme.Deck.S(TitleKeyInsetDesign));
		for (int step = 0; step <= index; step++)
		{
			float width = ActionWidth(_actions[step]);
			if (step == index && width <= 0f)
			{
				return new Rect2();
			}
			if (width <= 0f)
			{
				continue;
			}
			// Example: widths 30 then 20, Gap 6, starting at c. Action 0 spans c−30…c and action 1
			// spans c−53…c−33.
			cursor -= width;
			if (step == index)
			{
				return new Rect2(cursor, rect.Position.Y + (TitleHeight - height) * 0.5f,
					width, height);
			}
			cursor -= Gap * 0.5f;
		}
		return new Rect2();
	}

	private void DrawActions(Rect2 rect)
	{
		if (_actions.Count == 0)
		{
			return;
		}
		Font font = AppTheme.HudBoldFont;
		int fontSize = ActionFontSize;
		for (int action = 0; action < _actions.Count; action++)
		{
			TitleAction item = _actions[action];
			if (item.Text.Length == 0)
			{
				continue;
			}
			Rect2 chip = DeckChrome.Snap(this, ActionRect(rect, action));
			bool hot = action == _hoverAction;
			DeckChrome.Frame(this, chip,
				action == _pressedAction ? AppTheme.Deck.PressLift : Colors.Transparent,
				hot ? AppTheme.Deck.LineStrong : AppTheme.Deck.Unit);
			Color ink = hot ? AppTheme.Deck.Ink : AppTheme.Deck.Unit;
			// A lit lamp paints a bar at the chip's left edge and moves the label
			// past it; an unlit one leaves the default colours and text position.
			Rect2 legend = chip;
			if (item.Lamp?.Invoke() is { } lamp && lamp != DeckAnnunciator.Lamp.Off)
			{
				ink = DeckAnnunciator.ColorOf(lamp);
				DeckChrome.LitLegend(this, chip, ink, DeckChrome.KeyBarThickness(false),
					DeckChrome.BarEdge.Left);
				legend = DeckChrome.LegendArea(chip, false, DeckChrome.CapHeight(fontSize));
			}
			float width = font.GetStringSize(item.Text,
				HorizontalAlignment.Left, -1f, fontSize).X;
			float labelY = Mathf.Round(DeckChrome.CenteredBaseline(font, fontSize,
				legend.Position.Y, legend.Size.Y));
			DrawString(font, new Vector2(Mathf.Round(chip.Position.X + (chip.Size.X - width) * 0.5f),
				labelY), item.Text, HorizontalAlignment.Left, -1f,
				fontSize, ink);
		}
	}

	private int ActionAt(Vector2 local)
	{
		// Only the caption band holds actions; the body never hits one.
		if (_actions.Count == 0 || local.Y > TitleHeight)
		{
			return -1;
		}
		Rect2 rect = new(Vector2.Zero, Size);
		for (int action = 0; action < _actions.Count; action++)
		{
			if (_actions[action].Text.Length == 0)
			{
				continue;
			}
			Rect2 hit = ActionRect(rect, action).Grow(AppTheme.Deck.S(1f));
			if (hit.HasPoint(local))
			{
				return action;
			}
		}
		return -1;
	}

	private void SetHoverAction(int index)
	{
		if (_hoverAction == index)
		{
			return;
		}
		_hoverAction = index;
		// The cursor is set directly here. The edit-hover and grip paths override it afterwards
		// through SetCursor.
		MouseDefaultCursorShape = index >= 0 ? Control.CursorShape.PointingHand : Control.CursorShape.Arrow;
		QueueRedraw();
	}

	public override string _GetTooltip(Vector2 atPosition)
	{
		int action = ActionAt(atPosition);
		return action >= 0 ? _actions[action].Tooltip : "";
	}

	// Edit-mode chip next to the close button.
	private bool EditVisible => _editMode && _editRequested != null;
	private bool _editHovered;

	private Rect2 EditRect(Rect2 rect)
	{
		Vector2 size = DeckChrome.ChipSize(EditChipText);
		Rect2 close = CloseRect(rect);
		return new Rect2(new Vector2(close.Position.X - Gap - size.X, rect.Position.Y + (TitleHeight - size.Y) * 0.5f), size);
	}

	/// <summary>The close button's rect at the caption's right end.</summary>
	private Rect2 CloseRect(Rect2 rect)
	{
		float slot = CloseWidth;
		return new Rect2(rect.End.X - PadX - slot, rect.Position.Y, slot, TitleHeight);
	}

	// The press is accepted in GuiInput, not _Input, so the drag is window-local.
	public override void _GuiInput(InputEvent @event)
	{
		switch (@event)
		{
			case InputEventMouseButton { ButtonIndex: MouseButton.Left } clickPress:
				if (clickPress.Pressed)
				{
					HudResizeEdges edges = ResizeEdgesAt(clickPress.Position);
					if (edges != HudResizeEdges.None)
					{
						_resizing = true;
						ResizingEdges = edges;
						_resizeStartRect = new HudRect(Position.X, Position.Y, Size.X, Size.Y);
						// In screen space: the window under the pointer moves while it is resized.
						_resizeStartMouse = clickPress.GlobalPosition;
						ResizeStarted?.Invoke(this);
						QueueRedraw();
						AcceptEvent();
						break;
					}
					OnPress(clickPress.Position, clickPress.DoubleClick);
				}
				else if (_resizing)
				{
					_resizing = false;
					QueueRedraw();
					ResizeEnded?.Invoke(this);
					// Cleared after ResizeEnded so its handlers can still read which edges were
					// dragged.
					ResizingEdges = HudResizeEdges.None;
				}
				else if (_pressedAction >= 0)
				{
					int pressed = _pressedAction;
					_pressedAction = -1;
					QueueRedraw();
					// An action fires only when released over the same chip it was pressed on;
					// sliding off and releasing cancels it.
					if (ActionAt(clickPress.Position) == pressed)
					{
						_actions[pressed].Pressed();
					}
				}
				else if (_dragging)
				{
					_dragging = false;
					QueueRedraw();
					// A press that never passed the move threshold reports a cancel, not a drag
					// end.
					if (_dragMoved)
					{
						DragEnded?.Invoke(this);
					}
					else
					{
						DragCanceled?.Invoke(this);
					}
				}
				AcceptEvent();
				break;
			// Other buttons are consumed so they do not reach controls behind the window.
			case InputEventMouseButton:
				AcceptEvent();
				break;
			case InputEventMouseMotion mouseMotion when _resizing:
				{
					// The delta is always from the press, not from the last motion, so the rect
					// does not drift through accumulated rounding.
					Vector2 delta = mouseMotion.GlobalPosition - _resizeStartMouse;
					HudRect next = HudResizeGeometry.Drag(_resizeStartRect, delta.X, delta.Y, ResizingEdges);
					// The window does not resize itself; the listener decides the rect and places
					// it.
					ResizeMoved?.Invoke(this, new Rect2((float)next.X, (float)next.Y, (float)next.Width, (float)next.Height));
					AcceptEvent();
					break;
				}
			case InputEventMouseMotion dragMotion when _dragging:
				// Example: with a 3 px threshold, a press that wobbles 2 px stays a press and can
				// still end as DragCanceled.
				if (!_dragMoved && dragMotion.Position.DistanceTo(_grabOffset) < AppTheme.Deck.S(3f))
				{
					AcceptEvent();
					break;
				}
				_dragMoved = true;
				// The new position keeps the grab point under the pointer: Position plus the
				// pointer's local move since the press.
				DragMoved?.Invoke(this, Position + dragMotion.Position - _grabOffset);
				AcceptEvent();
				break;
			// Case order matters: resizing and dragging take motion first. While the edit chip
			// shows, this case takes all other motion, and action hover is not updated.
			case InputEventMouseMotion editHoverMotion when EditVisible:
				{
					Rect2 edit = EditRect(new Rect2(Vector2.Zero, Size)).Grow(AppTheme.Deck.S(2f));
					bool onEdit = edit.HasPoint(editHoverMotion.Position);
					if (onEdit != _editHovered)
					{
						_editHovered = onEdit;
						QueueRedraw();
					}
					SetCursor(onEdit ? Control.CursorShape.PointingHand : GripCursor(editHoverMotion.Position));
					break;
				}
			case InputEventMouseMotion motion:
				SetHoverAction(ActionAt(motion.Position));
				// Over a resize edge the cursor shows how the edge will respond.
				if (Resizable && _hoverAction < 0)
				{
					SetCursor(GripCursor(motion.Position));
				}
				break;
			// Gestures are consumed so a pan or pinch over a window does not reach the view
			// beneath.
			case InputEventPanGesture:
			case InputEventMagnifyGesture:
				AcceptEvent();
				break;
		}
	}

	private void OnPress(Vector2 local, bool doubleClick)
	{
		float titleHeight = TitleHeight;
		// The body owns every press below the caption.
		if (local.Y > titleHeight)
		{
			return;                         // the body owns its own presses
		}
		Rect2 rect = new(Vector2.Zero, Size);
		// Hit order is close, action, edit chip, caret or double press, then drag. A double press
		// on an action chip therefore presses the action rather than collapsing.
		if (CloseVisible)
		{
			// The close button's hit area is grown slightly, so a press at its edge
			// closes instead of starting a move.
			Rect2 closeRect = CloseRect(rect);
			closeRect = closeRect.Grow(AppTheme.Deck.S(2f));
			if (closeRect.HasPoint(local))
			{
				CloseRequested?.Invoke(this);
				return;
			}
		}
		int actionIndex = ActionAt(local);
		if (actionIndex >= 0)
		{
			_pressedAction = actionIndex;
			QueueRedraw();
			return;
		}
		// The edit chip claims its own presses, before the title-bar drag.
		if (EditVisible)
		{
			Rect2 editRect = EditRect(rect).Grow(AppTheme.Deck.S(2f));
			if (editRect.HasPoint(local))
			{
				_editRequested?.Invoke(this);
				return;
			}
		}
		// The caret's hit area runs from the left edge through the caret slot, wider than the
		// drawn triangle.
		if (doubleClick || local.X <= PadX + CaretSlot)
		{
			CollapseToggled?.Invoke(this);
			return;
		}
		_dragging = true;
		_dragMoved = false;
		_grabOffset = local;
		QueueRedraw();
		DragStarted?.Invoke(this);
	}

	public sealed class TitleAction
	{
		public required string Text { get; set; }
		/// <summary>
		/// Pressed is called only when the release lands on the chip it was pressed on.
		/// </summary>
		public required Action Pressed { get; init; }
		/// <summary>
		/// Polled on every redraw; a null or Off lamp leaves the chip in its default colours.
		/// </summary>
		public Func<DeckAnnunciator.Lamp> Lamp { get; init; }
		public string Tooltip { get; init; } = "";
	}
}
