using System.Collections.Generic;
using Godot;
using GarleZa.Core.Hud;
using GarleZa.Engine.Audio;
using GarleZa.UI;

namespace GarleZa.UI.Hud;

/// <summary>
/// The flight-deck tab strip.
/// Tabs sit in a first..last window with arrows at either overflowing end and a cyan bar under the selected tab; a
/// single-page mode shows only the selected tab between chevrons. The maneuver sheet opts into a real width-scrolling
/// strip: each tab keeps its natural width, overflow cues flank the ends, and the deck pages horizontally.
/// A tap on a tab reports it; a long press reports the tab itself and a mostly vertical drag reports screen-space
/// positions ending with a release. Leaving the tree or being hidden cancels a hold.
/// </summary>
public partial class HudSheetTabs : Control
{
	/// <summary>Per-tab padding at the style's design width/viewport (scaled again at the current resolution).</summary>
	private const float TabPadX = 12f;

	/// <summary>Floor for the per-tab padding when many short tabs share a width: optical spacing stays within reach.</summary>
	private const float MinTabPadX = 7f;

	/// <summary>The fixed design-space slot reserved for each left/right arrow.</summary>
	private const float ArrowSlot = 26f;

	private readonly List<string> _titles = new List<string>();
	private readonly List<float> _widths = new List<float>();
	private readonly List<float> _textWidths = new List<float>();
	private readonly HudTouchGesture _gesture = new HudTouchGesture();
	private float _pad;
	private int _selected = -1;
	/// <summary>
	/// Continuous position of the selection bar, in tab indices: the bar glides toward _selected instead of snapping.
	/// </summary>
	private float _glidePos = -1f;
	private int _first;
	private bool _verticalDrag;
	private bool _horizontalDrag;
	private float _dragCarry;
	private int _pressedTab = -1;
	private int _pressedArrow;

	/// <summary>
	/// Every tab's painted slot from the most recent draw, for the selection bar.
	/// </summary>
	private readonly List<Rect2> _tabRects = new List<Rect2>();

	public int Count => _titles.Count;
	internal System.Action<int> TabTapped, TabLongPressed;
	internal System.Action<Vector2> DragStarted, Dragged, DragEnded;

	/// <summary>
	/// Scrolling mode: every tab keeps its natural width and overflow scrolls by dragging.
	/// </summary>
	private bool _scrollableStrip;
	private float _denseHeight;
	private float _scrollOffset, _scrollTarget;

	/// <summary>
	/// The strip's natural width: the sum of every tab's width at the current padding.
	/// </summary>
	private float TotalWidth
	{
		get { var w = 0f; foreach (var x in _widths) w += x; return w; }
	}

	private float MaxScroll => Mathf.Max(0f, TotalWidth - Size.X);

	private void ScrollTo(float offset, bool instant = false)
	{
		_scrollTarget = Mathf.Clamp(offset, 0f, MaxScroll);
		if (instant) _scrollOffset = _scrollTarget;
		QueueRedraw();
	}

	/// <summary>
	/// The nearest rest to a scroll offset: either end, or a tab's left edge less the room an edge cue covers. With
	/// atLeast, the smallest rest not below the offset. Returns 0 when the strip already fits the viewport.
	/// </summary>
	private float RestStop(float offset, bool atLeast = false)
	{
		float max = MaxScroll;
		if (max <= 0.5f) return 0f;
		float overhang = Mathf.Max(0f, AppTheme.Deck.S(28f) - _pad);
		float best = atLeast ? max : 0f, bestDst = float.PositiveInfinity, x = 0f;
		// RestStop works through an example. With widths 80, 100 and 120, a viewport of 200 and a
		// pad of 12 (S taken as 1), max is 100 and the overhang is 28 − 12 = 16. The rests are
		// then 0, 64 (80 − 16), 100 (180 − 16 clamped) and 100. An offset of 40 settles at 64.
		// With atLeast, an offset of 70 gives 100.
		for (int i = 0; i <= _widths.Count; i++)
		{
			// The first and the past-the-end index pin the two ends of the strip. Every inner rest
			// backs off by the overhang, so the tab's title starts clear of the left cue.
			float rest = i == 0 ? 0f : (i == _widths.Count ? max : Mathf.Clamp(x - overhang, 0f, max));
			// On a tie in distance, the earlier (lower) rest wins because the comparison is
			// strict. The 0.5 tolerance lets an offset that sits on a rest keep it.
			if (atLeast)
			{
				if (rest >= offset - 0.5f && rest < best) best = rest;
			}
			else if (Mathf.Abs(rest - offset) < bestDst)
				(bestDst, best) = (Mathf.Abs(rest - offset), rest);
			if (i < _widths.Count) x += _widths[i];
		}
		return best;
	}

	/// <summary>
	/// One tab with left/right chevron arrows instead of the whole row at once; arrow steps are reported through TabTapped.
	/// </summary>
	private bool _singlePage;
	private bool _fullTouchArrows;
	/// <summary>Design width of the overflow cue's fade.</summary>
	private const float CueFadeDesign = 12f;
	/// <summary>Design width for that cue's flat band.</summary>
	private const float CueSlotDesign = 16f;

	public bool ScrollableStrip
	{
		get => _scrollableStrip;
		set
		{
			if (_scrollableStrip == value) return;
			_scrollableStrip = value;
			UpdateMinimumSize();
		}
	}

	public float DenseHeight
	{
		get => _denseHeight;
		set
		{
			if (Mathf.IsEqualApprox(_denseHeight, value)) return;
			_denseHeight = value;
			UpdateMinimumSize();
			QueueRedraw();
		}
	}

	public bool SinglePage
	{
		get => _singlePage;
		set
		{
			if (_singlePage == value) return;
			_singlePage = value;
			UpdateMinimumSize();
			SyncTooltip();
			QueueRedraw();
		}
	}

	/// <summary>
	/// Short page names the single-page view shows in place of these long titles; other titles show unchanged.
	/// </summary>
	private static readonly (string, string)[] ShortTitles =
	{
		(Loc.Mark("Flight data"), Loc.Mark("DATA")),
		(Loc.Mark("Navigation"), Loc.Mark("NAV")),
		(Loc.Mark("Rendezvous"), Loc.Mark("RNDV")),
		(Loc.Mark("Docking"), Loc.Mark("DOCK")),
		(Loc.Mark("Orbit map"), Loc.Mark("MAP")),
		(Loc.Mark("Landing"), Loc.Mark("LAND")),
		(Loc.Mark("Resources"), Loc.Mark("RES")),
		(Loc.Mark("Event log"), Loc.Mark("EVENT")),
		(Loc.Mark("Thermal"), Loc.Mark("HEAT")),
		(Loc.Mark("Automation"), Loc.Mark("AUTO")),
		(Loc.Mark("Program log"), Loc.Mark("LOG")),
	};

	private static (int, Dictionary<string, string>) _shortTitles = (-1, new Dictionary<string, string>());

	private static string ShortTitle(string title)
	{
		if (_shortTitles.Item1 != Loc.Generation)
		{
			var map = new Dictionary<string, string>();
			foreach (var (source, page) in ShortTitles)
				map[Loc.T(source).ToUpperInvariant()] = Loc.T(page);
			_shortTitles = (Loc.Generation, map);
		}
		return _shortTitles.Item2.TryGetValue(title, out var s) ? s : title;
	}

	/// <summary>
	/// In single-page mode the tooltip names the selected tab and how to change page.
	/// </summary>
	private void SyncTooltip()
	{
		TooltipText = SinglePage && _selected >= 0 && _selected < _titles.Count
			? Loc.F("{0}: swipe or use the arrows to change page", _titles[_selected])
			: "";
	}

	public override void _Ready()
	{
		MouseFilter = MouseFilterEnum.Stop;
		// Clipping keeps scrolled tabs and cue chevrons from painting outside the strip.
		ClipContents = true;
		// Fit must run before RevealSelected, which reads the widths and padding Fit recomputes
		// for the new size.
		Resized += () => { Fit(); RevealSelected(); QueueRedraw(); };
	}

	// Theme retints resize the text these advances are measured from, so they are re-measured and the strip is re-fit and
	// redrawn rather than letting the arrow layout and every selected tab's highlight fall out of step with the geometry.
	public override void _EnterTree() => AppTheme.Deck.Changed += OnDeckChanged;
	public override void _ExitTree() => AppTheme.Deck.Changed -= OnDeckChanged;
	private void OnDeckChanged()
	{
		Remeasure();
		UpdateMinimumSize();
		QueueRedraw();
	}

	/// <summary>The tab type size.</summary>
	private static int FontSize => AppTheme.Deck.FontSize(11);

	/// <summary>
	/// Widens each arrow slot to at least the application's touch minimum.
	/// </summary>
	public bool FullTouchArrows
	{
		get => _fullTouchArrows;
		set
		{
			if (_fullTouchArrows == value) return;
			_fullTouchArrows = value;
			Fit();
			RevealSelected();
			QueueRedraw();
		}
	}

	/// <summary>
	/// With FullTouchArrows, each arrow slot is at least the touch minimum's width, and never
	/// narrower than the design slot.
	/// </summary>
	private float Arrow => _fullTouchArrows
		? Mathf.Max(AppTheme.Deck.S(ArrowSlot), AppTheme.TouchMin(new Vector2(48f, 48f)).X)
		: AppTheme.Deck.S(ArrowSlot);

	public void SetTabs(IReadOnlyList<string> titles)
	{
		var unchanged = titles.Count == _titles.Count;
		// Stored titles are already upper-cased, so incoming ones are upper-cased before
		// comparing. An identical list returns early and keeps the measurements and scroll.
		for (var i = 0; unchanged && i < titles.Count; i++) unchanged = titles[i]?.ToUpperInvariant() == _titles[i];
		if (unchanged) return;
		_titles.Clear();
		for (var i = 0; i < titles.Count; i++) _titles.Add(titles[i].ToUpperInvariant());
		// The bar snaps to the current selection, since tab geometry changed and any glide in
		// progress would start from old slots.
		_glidePos = _selected;
		Remeasure();
		UpdateMinimumSize();
		SyncTooltip();
		QueueRedraw();
	}

	public void SetSelected(int index)
	{
		if (_selected == index) return;
		_selected = index;
		// The highlight eases to its new place only while the strip is on screen; otherwise it simply snaps there.
		if (_glidePos < 0f || index < 0 || !SelectionGlide.OnScreen(this)) _glidePos = index;
		RevealSelected();
		SyncTooltip();
		QueueRedraw();
	}

	private void Remeasure()
	{
		_textWidths.Clear();
		foreach (var title in _titles)
			_textWidths.Add(Mathf.Ceil(AppTheme.HudBoldFont.GetStringSize(
				title, HorizontalAlignment.Left, -1f, FontSize).X));
		UpdateMinimumSize();
		Fit();
		RevealSelected();
	}

	private void Fit()
	{
		var textTotal = 0f;
		foreach (var t in _textWidths) textTotal += t;
		var columns = Mathf.Max(1, _textWidths.Count);
		var gap = Size.X > 0f
			? (Size.X - textTotal) / (2 * columns)
			: AppTheme.Deck.S(TabPadX);
		// Fit spreads the free width over both sides of every tab and then clamps the result to
		// the design range. For example, a 400-wide strip with 300 of text over 5 tabs gives (400
		// − 300) / 10 = 10 per side. Before layout, when Size.X is 0, the full design padding is
		// used. The Max(1, …) guards against dividing by zero when there are no tabs.
		_pad = Mathf.Clamp(Mathf.Floor(gap), AppTheme.Deck.S(MinTabPadX), AppTheme.Deck.S(TabPadX));
		_widths.Clear();
		foreach (var t in _textWidths) _widths.Add(t + 2f * _pad);
		if (ScrollableStrip)
		{
			// MaxScroll has just changed with the new widths. The live offset is clamped here so
			// it never draws past the new end. The target then moves to the nearest rest.
			_scrollOffset = Mathf.Clamp(_scrollOffset, 0f, MaxScroll);
			ScrollTo(RestStop(_scrollTarget));
			return;
		}
		_first = HudTabStrip.Clamp(_widths, _first, Size.X, Arrow);
	}

	private void RevealSelected()
	{
		if (_widths.Count == 0 || Size.X <= 0f) return;
		if (ScrollableStrip)
		{
			// Selection brings the tab into view as well, not only swipes.
			if (_selected < 0 || _selected >= _widths.Count) return;
			float left = 0f;
			for (int i = 0; i < _selected; i++) left += _widths[i];
			float right = left + _widths[_selected];
			// Leave room for the edge cues at either overflowing end.
			var cue = Mathf.Max(0f, AppTheme.Deck.S(28f) - _pad);
			float pad = left > 0.5f ? cue : 0f, padRight = right < TotalWidth - 0.5f ? cue : 0f;
			// If the tab's left edge (less the cue room) is hidden, the strip scrolls so it shows.
			// Otherwise the smallest rest that uncovers its right edge is used. Cue room is
			// skipped at the strip's own ends, which have no cue.
			if (left - pad < _scrollTarget) ScrollTo(left - pad);
			else if (right + padRight > _scrollTarget + Size.X) ScrollTo(RestStop(right + padRight - Size.X, true));
			return;
		}
		_first = HudTabStrip.Reveal(_widths, _first, _selected, Size.X, Arrow);
	}

	/// <summary>How many tabs are placed at the current width and offset.</summary>
	private int Shown => _widths.Count == 0 ? 0 : HudTabStrip.VisibleCount(_widths, _first, Size.X, Arrow);

	private bool MoreLeft => _first > 0;
	private bool MoreRight => _first + Shown < _widths.Count;

	/// <summary>
	/// The extra width every visible tab gets from spreading the strip's free width evenly between the visible
	/// tabs, floored to whole pixels; none when every tab fits.
	/// </summary>
	private float Extra()
	{
		// Worked example: a strip 300 wide with both arrows at 26 leaves 248. Three shown tabs
		// totalling 200 then get floor(48 / 3) = 16 each.
		if (!MoreLeft && !MoreRight) return 0f;
		var shown = Shown;
		if (shown <= 0) return 0f;
		var arrows = (MoreLeft ? Arrow : 0f) + (MoreRight ? Arrow : 0f);
		var usable = Size.X - arrows;
		var textWidth = 0f;
		for (var i = _first; i < _first + shown; i++) textWidth += _widths[i];
		return Mathf.Max(0f, Mathf.Floor((usable - textWidth) / shown));
	}

	public override Vector2 _GetMinimumSize()
	{
		// Single-page reserves its longest short title plus both arrow slots; a scrolling strip its longest title plus
		// room for both edge cues.
		var width = 0f;
		if (SinglePage)
		{
			foreach (var title in _titles)
				width = Mathf.Max(width, AppTheme.HudBoldFont.GetStringSize(ShortTitle(title),
					HorizontalAlignment.Left, -1f, FontSize).X);
			width += AppTheme.Deck.S(4f) + 2f * Arrow;
		}
		else if (ScrollableStrip)
		{
			foreach (var x in _textWidths) width = Mathf.Max(width, x);
			// No width is reserved when there are no titles. The windowed strip reserves none at
			// all, since its arrows absorb overflow.
			if (width > 0f) width += 2f * AppTheme.Deck.S(28f); // room for both edge cues
		}
		// Dense presets take their own touch height; otherwise the touch minimum.
		var h = _denseHeight > 0f ? AppTheme.DenseTouchHeight(_denseHeight) : AppTheme.TouchMin(new Vector2(0f, 48f)).Y;
		return new Vector2(Mathf.Ceil(width), Mathf.Ceil(h));
	}

	/// <summary>Which tab is under a local x: -2 for the left arrow, -3 for the right one, -1 for nothing.</summary>
	private int HitAt(float x)
	{
		if (ScrollableStrip)
		{
			// Cues are not excluded here, so a tab partly under a cue still takes the tap.
			float left = -_scrollOffset;
			for (int i = 0; i < _widths.Count; i++)
			{
				if (x >= left && x < left + _widths[i]) return i;
				left += _widths[i];
			}
			return -1;
		}
		if (SinglePage)
		{
			// The arrows only hit when there is a neighbour to step to, which matches the chevrons
			// DrawSinglePage paints.
			if (x < Arrow) return _selected > 0 ? -2 : -1;
			if (x >= Size.X - Arrow) return _selected < _titles.Count - 1 ? -3 : -1;
			return _selected;
		}
		if (MoreLeft && x < Arrow) return -2;
		if (MoreRight && x >= Size.X - Arrow) return -3;
		var left0 = MoreLeft ? Arrow : 0f;
		var end = _first + Shown;
		var extra = Extra();
		for (var i = _first; i < end; i++)
		{
			if (x >= left0 && x < left0 + _widths[i] + extra) return i;
			left0 += _widths[i] + extra;
		}
		return -1;
	}

	public override void _Process(double delta)
	{
		// The scroll chase runs only while the deck has somewhere to be and no drag is under way.
		if (ScrollableStrip && _scrollOffset != _scrollTarget && !_horizontalDrag)
		{
			_scrollOffset = SelectionGlide.ChasePx(_scrollOffset, _scrollTarget, delta);
			QueueRedraw();
		}
		// The selection bar glides between tabs instead of snapping.
		if (_glidePos >= 0f && _selected >= 0 && _glidePos != _selected)
		{
			_glidePos = SelectionGlide.Chase(_glidePos, _selected, delta);
			QueueRedraw();
		}
		// The long press fires only while a tab is still pressed. Clearing _pressedTab afterwards
		// keeps the later release from also reporting a tap.
		if (!_gesture.Tick(delta) || _pressedTab < 0) return;
		TabLongPressed?.Invoke(_pressedTab);
		_pressedTab = -1;
		QueueRedraw();
	}

	/// <summary>
	/// Steps by direction: in single-page mode reports the neighbouring tab as tapped, otherwise shifts the first
	/// visible tab.
	/// </summary>
	private void Step(int direction)
	{
		if (_titles.Count == 0) return;
		if (SinglePage)
		{
			var next = Mathf.Clamp(_selected + direction, 0, _titles.Count - 1);
			if (next != _selected) TabTapped?.Invoke(next);
			return;
		}
		var first = HudTabStrip.Clamp(_widths, _first + direction, Size.X, Arrow);
		// A window that cannot move (already at an end) causes no redraw.
		if (first == _first) return;
		_first = first;
		QueueRedraw();
	}

	public override void _GuiInput(InputEvent @event)
	{
		switch (_gesture.Feed(@event))
		{
			case HudTouchGesture.Phase.Down:
				AcceptEvent();
				var onTab = HitAt(_gesture.Start.X);
				_pressedTab = onTab >= 0 ? onTab : -1;
				// HitAt's arrow codes become a step direction: −1 for the left arrow, +1 for the
				// right, 0 for none.
				_pressedArrow = onTab == -2 ? -1 : onTab == -3 ? 1 : 0;
				_verticalDrag = _horizontalDrag = false;
				_dragCarry = 0f;
				QueueRedraw();
				break;
			case HudTouchGesture.Phase.Move:
				AcceptEvent();
				// A long hold's own pull is not a command: it neither selects a page nor cancels the pending long press.
				if (_gesture.Dragged && !_gesture.LongPressed)
				{
					// The dominant axis claims the drag: horizontal pages the strip, vertical is reported to the owner.
					if (!_verticalDrag && !_horizontalDrag)
					{
						var claim = _gesture.Position - _gesture.Start;
						// A drag's axis is claimed once per gesture, and an exact tie goes to
						// vertical.
						_verticalDrag = Mathf.Abs(claim.Y) >= Mathf.Abs(claim.X);
						_horizontalDrag = !_verticalDrag;
						// Clearing the pressed tab and arrow means the release is not read as a
						// tap. It also stops _Process from firing a long press for this gesture.
						_pressedTab = -1;
						_pressedArrow = 0;
						if (_verticalDrag) DragStarted?.Invoke(GlobalOf(_gesture.Start));
						QueueRedraw();
					}
					if (_verticalDrag)
					{
						Dragged?.Invoke(GlobalOf(_gesture.Position));
						break;
					}
					// Direct manipulation: the deck follows the pull 1:1 (no rest snap underfoot), a settle falls to the
					// nearest natural rest, and the old one-tab throttle below remains only for the narrow first..last
					// strip and its coarser decks' steps.
					if (ScrollableStrip)
					{
						// Subtracting the finger's step makes a pull to the right reveal earlier
						// tabs. Passing instant keeps the offset 1:1 with the finger, with no
						// chase.
						ScrollTo(_scrollOffset - _gesture.Step.X, true);
						break;
					}
					_dragCarry += _gesture.Step.X;
					// The threshold is 60% of the first visible tab's width, or 48 design units in
					// single-page mode. The 1 used for an empty list keeps the threshold above
					// zero. At zero, the while loops below would never end.
					var threshold = SinglePage ? AppTheme.Deck.S(48f) : _widths.Count == 0 ? 1f
						: _widths[Mathf.Clamp(_first, 0, _widths.Count - 1)] * 0.6f;
					// Pulling left (a negative step) advances the strip and pulling right goes
					// back. A fast pull can cross the threshold several times, so one event may
					// take several steps.
					while (_dragCarry <= -threshold) { _dragCarry += threshold; Step(1); }
					while (_dragCarry >= threshold) { _dragCarry -= threshold; Step(-1); }
				}
				break;
			case HudTouchGesture.Phase.Up:
				AcceptEvent();
				if (_verticalDrag) DragEnded?.Invoke(GlobalOf(_gesture.Position));
				else if (_horizontalDrag && ScrollableStrip) ScrollTo(RestStop(_scrollOffset)); // settle at the nearest natural rest
				else if (_gesture.WasTap && _pressedTab >= 0)
				{
					UiAudio.Instance?.PlayClick();
					TabTapped?.Invoke(_pressedTab);
				}
				else if (_gesture.WasTap && _pressedArrow != 0)
				{
					UiAudio.Instance?.PlayClick();
					// An arrow tap pages by the whole visible count in strip mode and by one tab
					// in single-page mode. Max(1, …) makes sure a tap always moves when room
					// allows.
					Step(_pressedArrow * (SinglePage ? 1 : Mathf.Max(1, Shown)));
				}
				_verticalDrag = _horizontalDrag = false;
				_pressedTab = -1;
				_pressedArrow = 0;
				QueueRedraw();
				break;
		}
	}

	/// <summary>A local point in screen space, through the canvas transform.</summary>
	private Vector2 GlobalOf(Vector2 local) => GetGlobalTransformWithCanvas() * local;

	public override void _Notification(int what)
	{
		// Only a vertical drag is closed with DragEnded, because only it ever reported
		// DragStarted.
		if (what == NotificationExitTree || (what == NotificationVisibilityChanged && !IsVisibleInTree()))
		{
			// A strip leaving the tree or hidden mid-drag ends the drag like any release.
			if (_verticalDrag) DragEnded?.Invoke(GlobalOf(_gesture.Position));
			_verticalDrag = _horizontalDrag = false;
			_pressedTab = -1;
			_pressedArrow = 0;
			_gesture.Cancel();
		}
	}

	/// <summary>
	/// A tab's painted slot in global space, or null when it is not shown.
	/// </summary>
	public Rect2? TabGlobalRect(int index)
	{
		float x;
		if (ScrollableStrip)
		{
			if (index < 0 || index >= _widths.Count) return null;
			float left = -_scrollOffset;
			for (int i = 0; i < index; i++) left += _widths[i];
			Rect2 half = new Rect2(GetGlobalRect().Position + new Vector2(left, 0f),
			                       new Vector2(_widths[index], Size.Y));
			// The slot is clipped to the control. A tab that only touches an edge counts as not
			// shown, because borders are excluded.
			return half.Intersects(GetGlobalRect(), false) ? half.Intersection(GetGlobalRect()) : null;
		}
		if (SinglePage)
		{
			// Only the current page has a slot.
			if (index != _selected) return null;
			return new Rect2(GetGlobalRect().Position + new Vector2(Arrow, 0f),
			                 new Vector2(Mathf.Max(0f, Size.X - 2f * Arrow), Size.Y));
		}
		if (index < _first || index >= _first + Shown) return null;
		x = MoreLeft ? Arrow : 0f;
		var extra = Extra();
		for (var i = _first; i < index; i++) x += _widths[i] + extra;
		return new Rect2(GetGlobalRect().Position + new Vector2(x, 0f),
		                 new Vector2(_widths[index] + extra, Size.Y));
	}

	public override void _Draw()
	{
		if (ScrollableStrip) { DrawScrollableStrip(); return; }
		if (SinglePage) { DrawSinglePage(); return; }
		var font = AppTheme.HudBoldFont;
		var fontSize = FontSize;
		var baseline = Mathf.Round(DeckChrome.CenteredBaseline(font, fontSize, 0f, Size.Y));
		var bar = DeckChrome.SelectionBarThickness(true, AppTheme.Deck.S(1f));
		var x = MoreLeft ? Arrow : 0f;
		var end = _first + Shown;
		var extra = Extra();
		ResetTabRects();

		for (var i = _first; i < end; i++)
		{
			var width = _widths[i] + extra;
			var selected = i == _selected;
			var rect = DeckChrome.Snap(this, new Rect2(x, 0f, width, Size.Y));
			if (i == _pressedTab) DrawRect(rect, AppTheme.Deck.PressLift);
			DrawString(font, new Vector2(Mathf.Round(x + (width - _textWidths[i]) * 0.5f), baseline),
				_titles[i], HorizontalAlignment.Left, -1f, fontSize,
				selected ? AppTheme.Deck.Cyan : AppTheme.Deck.Label);
			// Record the slot actually painted (extra width included) for the selection bar.
			_tabRects[i] = rect;
			x += width;
		}

		// The cyan selection bar under the selected tab.
		DrawSelectionBar(bar);

		var chevron = AppTheme.Deck.S(7f);
		var mid = Mathf.Round(Size.Y * 0.5f);
		var inset = Mathf.Round(Size.Y * 0.28f);
		if (MoreLeft)
		{
			if (_pressedArrow < 0) DrawRect(new Rect2(0f, 0f, Arrow, Size.Y), AppTheme.Deck.PressLift);
			DeckChrome.Triangle(this, new Vector2(Mathf.Round(Arrow * 0.5f), mid), chevron,
				DeckChrome.Direction.Left, AppTheme.Deck.Label);
			DeckChrome.VLine(this, AppTheme.Deck.SnapToPixel(Arrow) - AppTheme.Deck.Hairline,
				inset, Size.Y - inset, AppTheme.Deck.Line);
		}
		if (MoreRight)
		{
			var slot = Size.X - Arrow;
			if (_pressedArrow > 0) DrawRect(new Rect2(slot, 0f, Arrow, Size.Y), AppTheme.Deck.PressLift);
			DeckChrome.Triangle(this, new Vector2(Mathf.Round(slot + Arrow * 0.5f), mid), chevron,
				DeckChrome.Direction.Right, AppTheme.Deck.Label);
			DeckChrome.VLine(this, AppTheme.Deck.SnapToPixel(slot), inset, Size.Y - inset, AppTheme.Deck.Line);
		}
	}

	private void ResetTabRects()
	{
		_tabRects.Clear();
		// Every title gets an entry up front. Slots that are not painted stay zero-width, so
		// indices line up with _selected.
		for (var i = 0; i < _titles.Count; i++) _tabRects.Add(default);
	}

	/// <summary>Cue fade quad and its colors; reused across frames to avoid GC on the redraw path while scrolling.</summary>
	private readonly Vector2[] _cueQuad = new Vector2[4];
	private readonly Color[] _cueColors = new Color[4];

	/// <summary>
	/// The cyan marking bar under the selected tab, including its horizontal glide between tabs.
	/// </summary>
	private void DrawSelectionBar(float bar)
	{
		if (_selected < 0 || _selected >= _tabRects.Count) return;
		// Worked example: p = 1.4 gives a = 1, b = 2, and 0.4 is passed to SelectionGlide.Between.
		// A rect with zero width marks a tab that was not painted. If either neighbour is missing,
		// the bar falls back to the selected slot; if that is missing too, no bar is drawn.
		var p = Mathf.Clamp(_glidePos >= 0f ? _glidePos : _selected, 0f, _tabRects.Count - 1);
		int a = (int)p, b = System.Math.Min(a + 1, _tabRects.Count - 1);
		var ra = _tabRects[a];
		var rb = _tabRects[b];
		Rect2 inner;
		if (ra.Size.X > 0f && rb.Size.X > 0f)
			inner = SelectionGlide.Between(ra, rb, p - a);
		else if (_tabRects[_selected].Size.X > 0f)
			inner = _tabRects[_selected];
		else return;
		// The bar is clipped to the strip so a partly scrolled tab gets only its visible part.
		float left = Mathf.Max(inner.Position.X, 0f);
		float right = Mathf.Min(inner.End.X, Size.X);
		if (right <= left) return;
		DeckChrome.SelectionBar(this, DeckChrome.Snap(this, new Rect2(left, inner.Position.Y, right - left, inner.Size.Y)),
			AppTheme.Deck.Cyan, bar, DeckChrome.BarEdge.Bottom);
	}

	/// <summary>
	/// The scrolling strip's paint: each tab at its natural width. At rest, titles the edge cues would cut are left
	/// out except the selected one; while panning every title in view is drawn. Edge cues mark overflow at either end.
	/// </summary>
	private void DrawScrollableStrip()
	{
		var font = AppTheme.HudBoldFont;
		var fontSize = FontSize;
		var baseline = Mathf.Round(DeckChrome.CenteredBaseline(font, fontSize, 0f, Size.Y));
		var bar = DeckChrome.SelectionBarThickness(true, AppTheme.Deck.S(1f));
		float left = -_scrollOffset;
		ResetTabRects();
		var cue = AppTheme.Deck.S(28f);
		float cueLow = _scrollOffset > 0.5f ? cue : 0f;
		// The right cue bound moves in only while content extends past the right edge.
		float cueHigh = TotalWidth - _scrollOffset > Size.X + 0.5f ? Size.X - cue : Size.X;
		// Panning covers both a live drag and the chase after it. During either, titles under the
		// cues are still drawn.
		bool panning = _horizontalDrag || !Mathf.IsEqualApprox(_scrollOffset, _scrollTarget);
		for (int i = 0; i < _titles.Count; i++)
		{
			float width = _widths[i];
			float textLeft = left + _pad, textRight = left + width - _pad;
			// A title is clear when its glyphs sit wholly between the edge cues.
			bool clear = textLeft >= cueLow - 0.5f && textRight <= cueHigh + 0.5f;
			if (left + width > 0f && left < Size.X && (clear || i == _selected || panning))
			{
				var rect = DeckChrome.Snap(this, new Rect2(left, 0f, width, Size.Y));
				if (i == _pressedTab) DrawRect(rect, AppTheme.Deck.PressLift);
				DrawString(font, new Vector2(Mathf.Round(left + _pad), baseline),
					_titles[i], HorizontalAlignment.Left, -1f, fontSize,
					i == _selected ? AppTheme.Deck.Cyan : AppTheme.Deck.Label);
			}
			// The slot is recorded even for tabs left unpainted, so the bar can still glide across
			// a title hidden under a cue.
			_tabRects[i] = DeckChrome.Snap(this, new Rect2(left, 0f, width, Size.Y));
			left += width;
		}
		DrawSelectionBar(bar);
		if (_scrollOffset > 0.5f) DrawOverflowCue(false);
		if (TotalWidth - _scrollOffset > Size.X + 0.5f) DrawOverflowCue(true);
	}

	/// <summary>
	/// A cue at one viewport edge: an opaque band in the sheet's face color, a fade from it toward the tabs, and a
	/// chevron pointing outward.
	/// </summary>
	private void DrawOverflowCue(bool right)
	{
		var face = AppTheme.Deck.SheetFace;
		var clear = face;
		clear.A = 0f;
		var fade = AppTheme.Deck.S(CueFadeDesign);
		// The band stops above the selection bar's thickness so the bar stays visible across the cue.
		var slot = AppTheme.Deck.S(CueSlotDesign);
		float edge = right ? Size.X : 0f;
		float flat = right ? Size.X - slot : slot;
		// In design units the band is 16 and the fade 12. That makes 28, the same cue room that
		// RestStop, RevealSelected and the painted cue bounds use. For a left cue the band covers
		// 0..16 and the fade runs from opaque at 16 to clear at 28.
		float gradient = right ? flat - fade : flat + fade;
		float end = Size.Y - DeckChrome.SelectionBarThickness(true, AppTheme.Deck.S(1f));
		DrawRect(new Rect2(Mathf.Min(edge, flat), 0f, slot, end), face);
		_cueQuad[0] = new Vector2(gradient, 0f);
		_cueQuad[1] = new Vector2(flat, 0f);
		_cueQuad[2] = new Vector2(flat, end);
		_cueQuad[3] = new Vector2(gradient, end);
		// The vertex colors pair with _cueQuad: the gradient edge is clear and the band edge is
		// opaque.
		_cueColors[0] = clear;
		_cueColors[1] = face;
		_cueColors[2] = face;
		_cueColors[3] = clear;
		DrawPolygon(_cueQuad, _cueColors);
		var chevron = AppTheme.Deck.S(8f);
		float tip = right ? edge - AppTheme.Deck.S(6f) : edge + AppTheme.Deck.S(6f);
		DeckChrome.Triangle(this, new Vector2(Mathf.Round(tip), Mathf.Round(Size.Y * 0.5f)),
			chevron, right ? DeckChrome.Direction.Right : DeckChrome.Direction.Left, AppTheme.Deck.Label);
	}

	/// <summary>
	/// The one-tab view: the selected tab's short name between left/right chevrons with a cyan bar under it.
	/// </summary>
	private void DrawSinglePage()
	{
		if (_selected < 0 || _selected >= _titles.Count) return;
		if (_pressedArrow != 0) DrawRect(new Rect2(_pressedArrow < 0 ? 0f : Size.X - Arrow, 0f, Arrow, Size.Y), AppTheme.Deck.PressLift);
		var font = AppTheme.HudBoldFont;
		var fontSize = FontSize;
		var tabWidth = font.GetStringSize(ShortTitle(_titles[_selected]), HorizontalAlignment.Left, -1f, fontSize).X;
		var baseline = Mathf.Round(DeckChrome.CenteredBaseline(font, fontSize, 0f, Size.Y));
		DrawString(font, new Vector2(Mathf.Round((Size.X - tabWidth) * 0.5f), baseline), ShortTitle(_titles[_selected]), HorizontalAlignment.Left, -1f, fontSize, AppTheme.Deck.Cyan);
		var bar = DeckChrome.SelectionBarThickness(true, AppTheme.Deck.S(1f));
		// The bar spans the whole slot between the arrow slots, not just the text width.
		DeckChrome.SelectionBar(this, DeckChrome.Snap(this, new Rect2(Arrow, 0f, Mathf.Max(0f, Size.X - 2f * Arrow), Size.Y)), AppTheme.Deck.Cyan, bar, DeckChrome.BarEdge.Bottom);

		var chevron = AppTheme.Deck.S(7f);
		if (_selected > 0)
			DeckChrome.Triangle(this, new Vector2(Arrow * 0.5f, Size.Y * 0.5f), chevron, DeckChrome.Direction.Left, AppTheme.Deck.Label);
		if (_selected < _titles.Count - 1)
			DeckChrome.Triangle(this, new Vector2(Size.X - Arrow * 0.5f, Size.Y * 0.5f), chevron, DeckChrome.Direction.Right, AppTheme.Deck.Label);
	}
}
