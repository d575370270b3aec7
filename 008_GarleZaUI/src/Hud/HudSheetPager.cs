using System;
using Godot;
using GarleZa.Core.Hud;
using GarleZa.Engine;
using GarleZa.UI;

namespace GarleZa.UI.Hud;

/// <summary>
/// The touchscreen's sheet region: paged in-game UI. Side swipes move between
/// pages, vertical drags (or the wheel) move within a page that runs long,
/// and a page that fills takes the whole region. The current page scales to fit the
/// width and, when short of room, down to a readable floor.
/// Presses are caught by rect in _Input, so a drag works over any child.
/// </summary>
public partial class HudSheetPager : Control
{
    // Design-px gesture thresholds, scaled for resolution at the use site.
    private const float MaxContentWidth = 380f;
    private const float SwipeDesign = 48f;
    private const float FlickDesign = 600f;
    private const float SlideRate = 16f; // snap-to-rest closure rate, 1/s

    private static readonly LazyResource<Shader> FadeShader = new("res://assets/shaders/staging_scroll_fade.gdshader");
    private static readonly StringName FadeTop = "fade_top";
    private static readonly StringName FadeBottom = "fade_bottom";
    private static readonly StringName FadeHeight = "fade_height";
    private static readonly StringName FadeTopEnabled = "fade_top_enabled";
    private static readonly StringName FadeBottomEnabled = "fade_bottom_enabled";
    private ShaderMaterial? _fade;
    /// <summary>
    /// NaN fails the first comparison in SyncFade, so the shader parameters are written at least
    /// once.
    /// </summary>
    private Vector4 _fadeState = new(float.NaN, 0f, 0f, 0f);
    private float _fadeExtent = float.NaN;
    private bool _continuationBelow; // triangle under the page's last row
    private const float FadeDesign = 28f; // the mask's reach above/below a scrolled page

    private const ulong FlickRestMsec = 80; // the finger rests this long before its last move: no fling

    // press-and-drag tracking, paging and scrolling by turns
    private readonly HudTouchGesture _gesture = new();
    private Control? _content;
    private string _emptyText = "";
    private float _scroll;
    private float _swipeOffset; // the shown page's horizontal offset: a swipe follows its drag
    private bool _horizontal, _vertical; // which axis the live drag has committed to
    /// <summary>
    /// Negative sizes and NaN never match a real layout, so resetting any of these forces the next
    /// _Process to lay out again.
    /// </summary>
    private Vector2 _laidOutSize = new(-1, -1);
    private Vector2 _laidOutContent = new(-1, -1);
    private float _laidOutScroll = float.NaN;
    private float _laidOutSwipe = float.NaN;
    private float _swipeVelocity; private ulong _lastMoveMsec;
    private float _shownAlpha = 1f;
    private float _pendingScroll = -1f;
    internal Action<int>? Swiped;
    /// <summary>Whether the deck has a page to show in a direction (for flick commit).</summary>
    internal Func<int, bool>? CanTurn;

    /// <summary>The floor height of a page, in design px.</summary>
    public const float MinPageDesign = 150f;
    /// <summary>The smallest scale a busy page shrinks to.</summary>
    public const float MinContentScale = 0.6f;

    /// <summary>
    /// How far the shown page is scrolled: 0 at the top, 1 at the bottom;
    /// 0 for a page that fits.
    /// </summary>
    public float ScrollFraction => MaxScroll(_laidOutContent.Y) is var s && s > 0.5f
        ? Mathf.Clamp(_scroll / s, 0f, 1f)
        : 0f;

    /// <summary>Restore the scroll a visit left behind, applied at the
    /// next layout.</summary>
    public void RestoreScroll(float fraction)
    {
        // Zero or less has nothing to restore, since a new page already starts at the top. Any
        // earlier pending fraction stays in place.
        if (fraction <= 0f) return;
        _pendingScroll = fraction;
        _laidOutSize = new Vector2(-1, -1);
    }

    /// <summary>Whether the page on show fills the region (its content
    /// expands vertically).</summary>
    public bool ShownPageFills => _content is not null && GodotObject.IsInstanceValid(_content) && Fills(_content);

    /// <summary>The shown page's scale.</summary>
    public float ContentScale => _contentScale;

    /// <summary>Whether a page taller than its slot keeps its row scale and
    /// scrolls, rather than shrinking towards MinContentScale.</summary>
    public bool PreserveRowScaleWhenShort
    {
        get => _preserveRowScaleWhenShort;
        set
        {
            if (_preserveRowScaleWhenShort == value) return;
            _preserveRowScaleWhenShort = value;
            _laidOutSize = new Vector2(-1, -1); // the scale depends on this
            SyncContinuationCue(); // the cue shows whether the content is cut off
        }
    }

    /// <summary>The height the page asks for: its content's minimum height
    /// plus padding; NaN for a fill page.</summary>
    public float NaturalHeight => _content is not null && GodotObject.IsInstanceValid(_content)
        ? Fills(_content) ? float.NaN : _content.GetCombinedMinimumSize().Y + 2f * Pad
        : AppTheme.Deck.S(SwipeDesign);

    /// <summary>The width the page asks for: its content's minimum width
    /// plus padding; zero for a fill page, which yields width rather
    /// than claiming it.</summary>
    public float ContentMinWidth => _content is not null && GodotObject.IsInstanceValid(_content) && !Fills(_content)
        ? _content.GetCombinedMinimumSize().X + 2f * Pad
        : 0f;

    /// <summary>The page's floor height: the content's own height, never
    /// more than the page floor.</summary>
    public float FloorHeight => Mathf.Min(
        _content is not null && GodotObject.IsInstanceValid(_content) ? _content.GetCombinedMinimumSize().Y + 2f * Pad : AppTheme.Deck.S(SwipeDesign),
        AppTheme.Deck.S(MinPageDesign));

    /// <summary>Start the shown page off to one side, so it slides into
    /// the region.</summary>
    public void SlideIn(int direction)
    {
        // With no direction or no width, the offset is left as it is.
        if (direction == 0 || Size.X < 1f) return;
        _swipeOffset = (float)HudSheetSwipe.EntryOffset(Size.X, direction);
    }

    public override void _Ready()
    {
        MouseFilter = MouseFilterEnum.Stop;
        ClipContents = true;
    }

    /// <summary>Show a page over the empty-hint text (null for none).</summary>
    public void ShowPage(Control? content, string emptyText)
    {
        if (_content != content)
        {
            if (_content is not null && GodotObject.IsInstanceValid(_content))
            {
                _content.Visible = false;
                _content.Modulate = Colors.White; // a swipe's shading is not the page's
            }
            _content = content;
            // NaN never compares equal, so the next frame writes the new page's alpha.
            _shownAlpha = float.NaN; // a page shown new is not a fade step behind
            _scroll = 0f;
            _laidOutSize = new Vector2(-1, -1);
            _continuationBelow = false;
            QueueRedraw(); // the cue belongs to the page; the empty scene has none
        }
        if (_content is not null && !_content.Visible)
            _content.Visible = true;
        if (_emptyText != emptyText)
        {
            _emptyText = emptyText;
            QueueRedraw();
        }
    }

    /// <summary>Give the pager its pages: hide each, let presses pass on
    /// to the pager, and add it as a child.</summary>
    public void Adopt(Control content)
    {
        content.Visible = false;
        // A page that stops presses would keep them from the pager, so it
        // passes them on instead.
        content.MouseFilter = content.MouseFilter == MouseFilterEnum.Stop ? MouseFilterEnum.Pass : content.MouseFilter;
        AddChild(content);
        // A fill page never scrolls, so it gets no fade material.
        if (!Fills(content))
        {
            _fade ??= new ShaderMaterial { Shader = FadeShader.Value };
            content.Material = _fade;
        }
    }

    private static bool Fills(Control content) => (content.SizeFlagsVertical & SizeFlags.Expand) != 0;

    /// <summary>The deck's denser rows: keys, primary readouts and tables
    /// tighten on the touchscreen.</summary>
    public bool Dense
    {
        get => _dense;
        set
        {
            if (_dense == value) return;
            _dense = value;
            _laidOutContent = new Vector2(-1, -1); // the rows' own sizes changed
            _laidOutSize = new Vector2(-1, -1);
        }
    }
    private bool _dense;

    /// <summary>Ready a page's rows for the deck: canvas items share the
    /// fade material, keys become touch keys at the dense height, primary
    /// readouts follow the density and tables turn compact.</summary>
    private static void Prepare(Node node, bool fade, bool dense)
    {
        int children = node.GetChildCount();
        float denseHeight = dense ? 36f : 0f;
        for (int i = 0; i < children; i++)
        {
            var child = node.GetChild(i);
            // Only children without a material of their own take the parent's fade.
            if (child is CanvasItem canvas && fade && canvas.Material is null && !canvas.UseParentMaterial)
                canvas.UseParentMaterial = true;
            if (child is DeckKey key)
            {
                if (!key.Touch) key.Touch = true;
                if (!Mathf.IsEqualApprox(key.DenseHeight, denseHeight)) key.DenseHeight = denseHeight;
            }
            if (child is DeckPrimaryReadout primary && primary.Dense != dense) primary.Dense = dense;
            if (child is DeckTable table && !table.Compact) table.Compact = true;
            Prepare(child, fade, dense);
        }
    }

    private static float Pad => AppTheme.Deck.S(8);

    public override void _Process(double delta)
    {
        _gesture.Tick(delta);
        // A swipe's offset follows the drag while held and closes when it
        // lifts, so the upcoming page eases into the region.
        if (!_horizontal && _swipeOffset != 0f)
            _swipeOffset = (float)HudSheetSwipe.Ease(_swipeOffset, delta, SlideRate);
        if (_content is null || !GodotObject.IsInstanceValid(_content))
            return;
        // Shading deepens with how far the page has slid. Alpha is 1 minus the slid share of the
        // width times MinContentScale, so a page half a width away gives 1 − 0.5 × 0.6 = 0.7, and
        // a full width bottoms out at 0.4.
        float progress = Size.X > 1 ? 1f - Mathf.Min(1f, Mathf.Abs(_swipeOffset) / Size.X) * MinContentScale : 1f;
        if (!Mathf.IsEqualApprox(progress, _shownAlpha))
        {
            _shownAlpha = progress;
            _content.Modulate = Colors.White with { A = progress };
        }
        // Most frames are no-ops: the layout runs only when something moved.
        Vector2 natural = _content.GetCombinedMinimumSize();
        // These are exact comparisons, so any change in size, content, scroll or swipe lays out
        // again. The fade still syncs on a skipped frame, because the global rect can move without
        // the size changing.
        if (Size == _laidOutSize && natural == _laidOutContent && _scroll == _laidOutScroll && _swipeOffset == _laidOutSwipe)
        {
            SyncFade();
            return;
        }
        bool fills = Fills(_content);
        // Prepare runs again only when the content's minimum size changes, and setting Dense
        // resets that record so it does run.
        if (natural != _laidOutContent) Prepare(_content, !fills, _dense);
        _laidOutSize = Size;
        _laidOutContent = natural;
        _laidOutSwipe = _swipeOffset;
        if (_continuationBelow) QueueRedraw(); // the cue follows the drag like its page
        float pad = Pad;
        float innerW = Mathf.Max(0, Size.X - 2f * pad);
        if (fills)
        {
            // The laid-out scroll is set as well, so the no-change test matches on the next frame.
            _scroll = 0f; _laidOutScroll = 0f;
            // A fill page spreads over the region and never scrolls; it
            // shrinks only to fit its width and height.
            float viewH = Mathf.Max(0, Size.Y - 2f * pad);
            float scale = 1f;
            // Take a 400 × 600 px page in a 300 × 400 inner area: the width gives 0.75 and the
            // height gives 0.67, and the smaller wins.
            if (natural.X > innerW && innerW > 0) scale = innerW / natural.X;
            if (natural.Y > viewH && viewH > 0) scale = Mathf.Min(scale, viewH / natural.Y);
            SetContentScale(scale);
            // Whole pixels, as an aggregation.
            _content.Position = new Vector2(Mathf.Round(pad + _swipeOffset), Mathf.Round(pad));
            // The size is divided by the scale so that the scaled page covers the full inner width
            // and at least the inner height.
            _content.Size = new Vector2(innerW / scale, Mathf.Max(natural.Y, viewH / scale));
            SyncContinuationCue(); // a fill page never scrolls, and holds no rows below
            return;
        }
        // A page wider than the region scales to its width; a page taller
        // than the region shrinks towards its floor, never below
        // MinContentScale, unless it keeps its row scale and scrolls.
        float fit = natural.X > innerW && innerW > 0 ? innerW / natural.X : 1f;
        // The floor is the padded content height, capped at the page floor. With a 150 px floor, a
        // 100 px region gives 100 / 150 ≈ 0.67, while a 60 px region would give 0.4 and stops at
        // 0.6. The half-pixel slack keeps a rounding shortfall from shrinking the page.
        float floor = Mathf.Min(natural.Y + 2f * pad, AppTheme.Deck.S(MinPageDesign));
        if (!PreserveRowScaleWhenShort && Size.Y + 0.5f < floor && floor > 0)
            fit = Mathf.Min(fit, Mathf.Max(MinContentScale, Size.Y / floor));
        SetContentScale(fit);
        // An unscaled page widens to MaxContentWidth design px where there is room, while a scaled
        // page keeps its natural width.
        float contentW = _contentScale < 1 ? natural.X
            : Mathf.Min(innerW, Mathf.Max(natural.X, AppTheme.Deck.S(MaxContentWidth)));
        // The content keeps at least its own width, as far as the region allows.
        contentW = Mathf.Max(contentW, Mathf.Min(natural.X, innerW));
        if (_pendingScroll >= 0f)
        {
            // The scale is set above, so the restored fraction maps onto the scroll range at the
            // new scale. For example, 500 px of content at scale 1 with 8 px padding in a 300 px
            // region ranges 500 + 16 − 300 = 216, and 0.5 lands at 108.
            _scroll = _pendingScroll * MaxScroll(natural.Y);
            _pendingScroll = -1f;
        }
        // Drags and the wheel move _scroll without bounds, and this clamp keeps it between 0 and
        // the range.
        _scroll = Mathf.Clamp(_scroll, 0f, MaxScroll(natural.Y));
        _laidOutScroll = _scroll;
        _content.Position = new Vector2(Mathf.Round(pad + _swipeOffset), Mathf.Round(pad - _scroll));
        _content.Size = new Vector2(contentW, natural.Y);
        SyncFade();
    }

    /// <summary>Longest scroll the content allows in the current region.</summary>
    private float MaxScroll(float contentHeight) => Mathf.Max(0, contentHeight * _contentScale + 2f * Pad - Size.Y);

    private float _contentScale = 1f;
    private bool _preserveRowScaleWhenShort;

    /// <summary>Apply the shown page's scale.</summary>
    private void SetContentScale(float scale)
    {
        _contentScale = scale;
        // A scale that does not move is no edit.
        Vector2 target = new(scale, scale);
        if (_content != null && _content.Scale != target) _content.Scale = target;
    }

    /// <summary>Pages fade at their scroll edges, staging-scroll
    /// style, into the background; the fade shows only above the top and
    /// below the bottom, where more lies beyond the region.</summary>
    private void SyncFade()
    {
        // This runs before the early return, so fill pages and pages without the fade material
        // still update the cue.
        SyncContinuationCue();
        if (_fade is null || _content is null || Fills(_content))
            return;
        Rect2 rect = GetGlobalRect();
        float maxScroll = MaxScroll(_laidOutContent.Y);
        // Each edge's fade is enabled only when the scroll has more than half a pixel of room in
        // that direction.
        var state = new Vector4(rect.Position.Y, rect.End.Y,
            _scroll > 0.5f ? 1f : 0f, _scroll < maxScroll - 0.5f ? 1f : 0f);
        // The fade is never deeper than a quarter of the region's height.
        float extent = Mathf.Min(AppTheme.Deck.S(FadeDesign), Size.Y * .25f);
        if (PreserveRowScaleWhenShort) extent = Mathf.Min(extent, maxScroll); // no fade deeper than the page can scroll
        // Unchanged state writes nothing, which keeps the per-frame calls to a comparison.
        if (state == _fadeState && extent == _fadeExtent) return;
        _fadeState = state;
        _fade.SetShaderParameter(FadeTop, state.X);
        _fade.SetShaderParameter(FadeBottom, state.Y);
        _fade.SetShaderParameter(FadeTopEnabled, state.Z);
        _fade.SetShaderParameter(FadeBottomEnabled, state.W);
        if (extent != _fadeExtent)
        {
            _fadeExtent = extent;
            _fade.SetShaderParameter(FadeHeight, extent);
        }
    }

    /// <summary>The page overflows below (a continuation cue under
    /// its last row): it keeps its row scale and can still scroll further
    /// down. Always false without PreserveRowScaleWhenShort. A cue only:
    /// scroll offsets and hit rects are unchanged.</summary>
    private void SyncContinuationCue()
    {
        bool below = PreserveRowScaleWhenShort && _content is not null && GodotObject.IsInstanceValid(_content)
            && !Fills(_content) && _scroll < MaxScroll(_laidOutContent.Y) - 0.5f;
        if (below == _continuationBelow) return;
        _continuationBelow = below;
        QueueRedraw();
    }

    // Drag-scroll and swipe; a drag is marked handled once it moves.
    public override void _Input(InputEvent @event)
    {
        // A press outside the page drops a gesture already tracking that pointer. It never reaches
        // Feed, so no new gesture starts.
        if (HudTouchGesture.PressPointer(@event) is { } pressPointer)
        {
            var at = @event is InputEventScreenTouch t ? t.Position : ((InputEventMouseButton)@event).Position;
            if (!PressOnPage(at, @event is InputEventMouseButton))
            {
                if (_gesture.Tracks(pressPointer)) CancelGesture();
                return;
            }
        }
        // This is read before Feed, so the first move past the drag threshold can be told apart
        // from later ones.
        bool dragged = _gesture.Dragged;
        switch (_gesture.Feed(@event))
        {
            case HudTouchGesture.Phase.Down:
                _horizontal = _vertical = false;
                _swipeVelocity = 0f;
                _lastMoveMsec = Time.GetTicksMsec();
                break;
            case HudTouchGesture.Phase.Move:
                if (_gesture.Dragged)
                {
                    if (!dragged) PropagateNotification((int)NotificationScrollBegin); // once, as the drag starts
                    GetViewport().SetInputAsHandled();
                    if (!_horizontal && !_vertical)
                    {
                        var d = _gesture.Position - _gesture.Start;
                        // The axis is chosen once per drag from the whole travel so far, and a tie
                        // goes vertical.
                        _horizontal = Mathf.Abs(d.X) > Mathf.Abs(d.Y);
                        _vertical = !_horizontal;
                    }
                    // On the vertical axis a downward step lowers the scroll, so the page follows
                    // the finger.
                    if (_horizontal)
                    {
                        float travel = _gesture.Position.X - _gesture.Start.X;
                        _swipeOffset = (float)HudSheetSwipe.Follow(travel, CanTurn?.Invoke(HudSheetSwipe.Direction(travel)) ?? false);
                        ulong now = Time.GetTicksMsec();
                        // The elapsed time is at least 1 ms, so two moves in the same tick never
                        // divide by zero. A 12 px step after 16 ms reads 750 px/s, which is
                        // averaged half and half with the previous estimate.
                        float elapsed = Mathf.Max(1f, now - _lastMoveMsec) / 1000f;
                        _swipeVelocity = Mathf.Lerp(_swipeVelocity, _gesture.Step.X / elapsed, 0.5f);
                        _lastMoveMsec = now;
                    }
                    else _scroll -= _gesture.Step.Y;
                }
                break;
            case HudTouchGesture.Phase.Up:
                if (_gesture.Dragged) GetViewport().SetInputAsHandled();
                if (_horizontal)
                {
                    // Velocity left from the last move is dropped if the finger then held still
                    // for longer than FlickRestMsec.
                    float travel = _gesture.Position.X - _gesture.Start.X;
                    // A finger that came to rest before lifting does not fling.
                    if (Time.GetTicksMsec() - _lastMoveMsec > FlickRestMsec) _swipeVelocity = 0f;
                    int direction = HudSheetSwipe.Commit(travel, _swipeVelocity, AppTheme.Deck.S(SwipeDesign), AppTheme.Deck.S(FlickDesign), CanTurn?.Invoke(HudSheetSwipe.Direction(travel)) ?? false);
                    if (direction != 0) Swiped?.Invoke(direction);
                }
                // Clearing the axis lets _Process ease the offset back to rest.
                _horizontal = _vertical = false;
                break;
        }
    }

    /// <summary>Whether a press belongs to the pager: it is visible, the
    /// press lands on its rect, nothing modal or on top covers it there,
    /// and no child owns the press itself.</summary>
    private bool PressOnPage(Vector2 at, bool mouse)
    {
        return IsVisibleInTree()
            && GetGlobalRect().HasPoint(at) && UiModal.OwnsTopmostBlockingInput(this)
            && TouchOcclusion.IsTopmostAt(this, at)
            && !DragScroll.ChildOwnsPress(this, at, mouse, !mouse);
    }

    private void CancelGesture()
    {
        _gesture.Cancel();
        _horizontal = _vertical = false;
    }

    public override void _GuiInput(InputEvent @event)
    {
        // Swallow presses, drags and motion that reach the sheet, so nothing
        // behind the pager sees half a gesture.
        if (@event is InputEventScreenTouch or InputEventScreenDrag
            or InputEventMouseButton { ButtonIndex: MouseButton.Left } or InputEventMouseMotion)
        {
            // The wheel arrives as a mouse button that is not Left, so it passes this test and is
            // handled below.
            AcceptEvent();
            return;
        }
        // The wheel scrolls the page.
        if (@event is InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.WheelUp or MouseButton.WheelDown } wheel)
        {
            // The wheel moves 24 design px per notch, and the next layout clamps the result.
            _scroll += (wheel.ButtonIndex == MouseButton.WheelDown ? 1 : -1) * AppTheme.Deck.S(24f);
            AcceptEvent();
        }
    }

    /// <summary>
    /// &amp;&amp; binds before ||, so visibility is checked only for that notification, and leaving
    /// the tree always cancels. The offset is zeroed so the page is not left part-way across.
    /// </summary>
    public override void _Notification(int what)
    {
        // A pager leaving the tree or hidden ends its gesture: no finger
        // remains to release it.
        if (what == NotificationExitTree || what == NotificationVisibilityChanged && !IsVisibleInTree()) { CancelGesture(); _swipeOffset = 0f; }
    }

    public override void _Draw()
    {
        if (_continuationBelow && Size.X > 2f * Pad && Size.Y > Pad)
        {
            DeckChrome.Triangle(this, new Vector2(
                    Mathf.Round(Size.X - Pad * .5f),
                    Mathf.Round(Size.Y - Pad * .5f)), AppTheme.Deck.S(5),
                DeckChrome.Direction.Down, AppTheme.Deck.Label);
        }
        // The hint is drawn only when no page is set and the hint has text.
        if (_content is not null || _emptyText.Length == 0)
            return;
        var font = AppTheme.HudFont;
        int size = AppTheme.Deck.FontSize(12);
        float pad = Pad;
        DrawString(font, new Vector2(Mathf.Round(pad),
            Mathf.Round(pad + AppTheme.LayoutFont(font).GetAscent(size))), _emptyText,
            HorizontalAlignment.Left, Mathf.Max(1, Size.X - 2f * pad), size, AppTheme.Deck.Label);
    }
}
