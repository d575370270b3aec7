using Godot;
using System;
using System.Collections.Generic;
using GarleZa.Engine;

namespace GarleZa.UI.Hud;

/// <summary>
/// A panel that lives in HUD space as a deck card so the dimming is the
/// DeckContextDimmer the HUD already lifts once for any card up. No blur, no
/// modal - it animates in or snaps by OS motion, closes on Escape or an outside
/// tap and never locks input, because the dimmer and every other card already
/// do that. The title bar with its touch Close button stays, since some
/// clients have no hardware Escape.
/// </summary>
public partial class DeckContextPanel : DeckCard, IKeyboardInsetHost
{
    // Sheet sizing numbers, design pixels.
    private const float SlideSeconds = 0.16f;
    private const float MaxSheetWidth = 420f;
    private const float SheetTitleRow = 36f;
    private const float ClearGap = 8f;

    /// <summary>
    /// The regions a sheet must not cover: measured from the live GUI at
    /// settle time by the host that owns those controls (presentation cannot
    /// see the HUD). Global rects.
    /// </summary>
    public static Action<List<Rect2>>? SheetControls { get; set; }

    private readonly VBoxContainer _column = new();
    private readonly DragScroll _scroll = new();
    private bool _open;
    private Tween? _slide;
    private Rect2 _anchor;
    private bool _placeQueued;
    private readonly List<Rect2> _obstacles = new(16);
    private Vector2? _besidePoint;
    private Vector2? _preferredCentre;
    private bool _dragged;
    private int _aimedAtFrame;
    private float _sheetContentHeight;
    private int _keyboardPx;
    private const float SheetMaxFraction = 0.62f;

    // Outside-tap detector for OutsidePress.CloseOnTap. Listened to in _Input
    // rather than GuiInput so a tap ON the sheet closes nothing: only a press
    // that STARTED outside, and did not drag, is an outside tap. The first
    // finger owns it; a second finger pressing spoils the tap.
    private Vector2 _tapStart;
    private bool _tapTracking;
    private bool _tapDragged;

    private Viewport? _viewport;
    /// <summary>
    /// True once a frame has been drawn since the last aim. Until then Place positions the panel
    /// from its anchor or point; after that it only clamps where the panel already is, so it does
    /// not jump while on screen.
    /// </summary>
    private bool Settled => Godot.Engine.GetFramesDrawn() > _aimedAtFrame;

    /// <summary>
    /// The sheet's width once Place has clamped it to the safe area, 0 before the
    /// first placement. The dock widens to this for a sheet because a panel's own
    /// width is decoration, not a child of the dock.
    /// </summary>
    protected float SheetWidth { get; private set; }

    internal Vector2? BesidePoint => _besidePoint;
    internal ScrollContainer ScrollHost => _scroll;
    private float _slideRestY;

    /// <summary>
    /// The Body is where the panel's own children go; the footer under it
    /// stays put while the body scrolls, so a panel's verbs are always there
    /// even when its content is not.
    /// </summary>
    public VBoxContainer Body { get; } = new() { MouseFilter = Control.MouseFilterEnum.Ignore };
    public VBoxContainer Footer { get; } = new() { MouseFilter = Control.MouseFilterEnum.Ignore, Visible = false };

    /// <summary>Base width of the floating panel, design pixels.</summary>
    public float Width { get; set; } = 220f;

    public enum OutsidePress { Keep, Close, CloseAndConsume, CloseOnTap }
    public OutsidePress Outside { get; set; } = OutsidePress.CloseAndConsume;

    /// <summary>
    /// True reshapes this panel into a bottom sheet: full width, rising from
    /// the bottom edge, so the systray above stays reachable. A sheet sets
    /// this before it is added to the tree.
    /// </summary>
    public bool Sheet { get; set; } = AppTheme.IsMobile;

    public event Action? Closed;

    public bool IsOpen => _open;

    /// <summary>
    /// Where the dimmer leaves this card bright: only while a panel is open,
    /// so a closed panel in HUD space does not divide the world in half.
    /// </summary>
    public Rect2 CardRect => _open ? GetGlobalRect() : new Rect2();

    /// <summary>
    /// True while the panel is open and the global point lies over it.
    /// </summary>
    public bool ContainsPoint(Vector2 point) => _open && GetGlobalRect().HasPoint(point);

    public override void _Ready()
    {
        base._Ready();
        // Hidden until Open.
        Visible = false;
        Interactive = true;
        Closable = true;
        // Sheets stay docked at the bottom and cannot be dragged.
        Draggable = !Sheet;
        SheetEdge = Sheet;
        if (Sheet)
            TitleRowDesign = SheetTitleRow;
        Fill = Sheet ? AppTheme.Deck.SheetFace : AppTheme.Deck.ScrimSolid;
        CloseRequested += Close;

        _column.MouseFilter = Control.MouseFilterEnum.Ignore;
        _column.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.Deck.S(6)));
        AddChild(_column);

        // One idea, one scrollbar: the fields and their Cancel/POST sit inside
        // this one scroller instead of a ScrollContainer nested in a ScrollContainer.
        _scroll.HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled;
        _scroll.SizeFlagsVertical = Control.SizeFlags.ExpandFill;
        _column.AddChild(_scroll);
        Body.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        Body.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.Deck.S(4)));
        _scroll.AddChild(Body);

        Footer.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.Deck.S(4)));
        _column.AddChild(Footer);

        Body.MinimumSizeChanged += QueuePlace;
        Footer.ChildEnteredTree += _ => SyncFooter();
        // ChildExitingTree fires while the leaving child is still counted, so the recount is
        // deferred until the child is gone.
        Footer.ChildExitingTree += _ => Callable.From(SyncFooter).CallDeferred();
        Dragged += () => _dragged = true;
    }

    public override void _EnterTree()
    {
        base._EnterTree();
        _viewport = GetViewport();
        // Unsubscribed in _ExitTree so a removed panel is not re-placed by the viewport.
        _viewport.SizeChanged += Reaim;
    }

    public override void _ExitTree()
    {
        base._ExitTree();
        if (_viewport is not null) _viewport.SizeChanged -= Reaim;
        _viewport = null;
        // A tween left running would keep moving or hiding the panel after it leaves the tree.
        _slide?.Kill();
    }

    private void SyncFooter()
    {
        // The deferred recount can arrive after the panel and its Footer have been freed.
        if (!GodotObject.IsInstanceValid(Footer)) return;
        var show = false;
        for (var i = 0; i < Footer.GetChildCount(); i++)
            if (Footer.GetChild(i) is Control child && !child.IsQueuedForDeletion())
                show = true;
        if (Footer.Visible != show) Footer.Visible = show;
    }

    /// <summary>
    /// Show the panel anchored to a card rect in HUD space: beside it on the wide
    /// frame, above it in the narrow one, clamped to the safe area either way. A
    /// sheet instead rises from the bottom edge.
    /// </summary>
    public void Open(Rect2 anchor)
    {
        _anchor = anchor;
        _dragged = false;
        // Reopening re-aims, so the next placement starts from the new anchor rather than clamping
        // the old spot.
        _aimedAtFrame = Godot.Engine.GetFramesDrawn();
        var wasOpen = _open;
        _open = true;
        Visible = true;
        // A sheet that was closed starts below the screen, so Place lays it at rest rather than
        // keeping a leftover spot.
        if (Sheet && !wasOpen)
        {
            _slide?.Kill();
            _slide = null;
            Position = new Vector2(Position.X, GetParentAreaSize().Y);
        }
        Place();
        // Reopening an open sheet keeps its position and does not replay the rise. Floating panels
        // appear in place.
        if (!Sheet || wasOpen) return;
        // Start laid out at rest, below the screen, then slide up to the rest.
        var rest = Position;
        // The viewport's bottom edge puts the sheet fully off screen.
        Position = new Vector2(rest.X, GetParentAreaSize().Y);
        SlideTo(rest.Y);
    }

    /// <summary>
    /// Show the panel at a point in HUD space rather than against a card: the spot
    /// an in-world verb was used at. A sheet still rises from the bottom edge, it
    /// has no anchor worth pointing at. The panel is re-placed until it settles
    /// or is dragged.
    /// </summary>
    public void PlaceBeside(Vector2 point, Vector2? preferredCentre = null)
    {
        _besidePoint = point;
        // Where the panel would best be centred, if anywhere: it settles as
        // near there as the clamp allows.
        _preferredCentre = preferredCentre;
        _anchor = new Rect2(point, Vector2.Zero);
        _dragged = false;
        _aimedAtFrame = Godot.Engine.GetFramesDrawn();
        QueuePlace();
    }

    private void Reaim()
    {
        _aimedAtFrame = Godot.Engine.GetFramesDrawn();
        QueuePlace();
    }

    /// <summary>
    /// The rects this panel must stay out from behind when it is placed beside a
    /// point. A changed set re-places the panel.
    /// </summary>
    public void AvoidWhenPlacedBeside(List<Rect2> obstacles)
    {
        // Compared element by element: the same rects in the same order re-place nothing, while a
        // reordering does.
        var changed = obstacles.Count != _obstacles.Count;
        for (var i = 0; i < obstacles.Count && !changed; i++)
            changed = obstacles[i] != _obstacles[i];
        if (!changed) return;

        _obstacles.Clear();
        _obstacles.AddRange(obstacles);
        QueuePlace();
    }

    /// <summary>
    /// Retarget the in-flight slide at a new resting y, or start one. A destination
    /// only known a step late otherwise lands as a second slide reversing the
    /// first for the whole distance again instead of travelling the remaining gap once.
    /// </summary>
    private void SlideTo(float restY)
    {
        _slideRestY = restY;
        // A previous tween would fight the new one over Position.
        _slide?.Kill();
        _slide = CreateTween();
        // Through SetSheetTop, so the bottom edge stays fixed for the whole
        // flight while the top moves.
        _slide.TweenMethod(
            Callable.From<float>(SetSheetTop),
            Position.Y,
            restY,
            SlideSeconds).SetTrans(Tween.TransitionType.Cubic)
            .SetEase(Tween.EaseType.Out);
    }

    private void SetSheetTop(float y)
    {
        Position = new Vector2(Position.X, y);
        // The bottom edge stays at rest (above the keyboard) and the height
        // follows the top, never below the content's own height.
        if (!Sheet || !_open) return;
        // The height runs from the top down to the keyboard's top, but never below the content.
        // For example, with view 800, keyboard 300, top 350 and content 200, the gap is 150, so
        // the height stays 200.
        var bottom = Mathf.Max(_sheetContentHeight, GetParentAreaSize().Y - _keyboardPx - y);
        if (!Mathf.IsEqualApprox(Size.Y, bottom)) Size = new Vector2(Size.X, bottom);
    }

    public void Close()
    {
        if (!_open) return;
        _open = false;
        _slide?.Kill();
        _slide = null;
        if (Sheet && IsInsideTree())
        {
            _slide = CreateTween();
            // Slides to the viewport's bottom edge, fully out of view.
            _slide.TweenProperty(this, "position:y", GetParentAreaSize().Y, SlideSeconds)
                .SetTrans(Tween.TransitionType.Cubic)
                .SetEase(Tween.EaseType.In);
            _slide.TweenCallback(Callable.From(() =>
            {
                // A sheet reopened before the slide-out ends stays visible.
                if (!_open) Visible = false;
            }));
        }
        else
        {
            Visible = false;
        }
        // Closed fires at once, before a sheet's slide-out has finished.
        Closed?.Invoke();
    }

    /// <summary>
    /// Reflow down to the keyboard's height while it is up, so a field deep
    /// in a form is never hidden behind it.
    /// </summary>
    public void ApplyKeyboardInset(int keyboardPx)
    {
        // An unchanged inset skips re-placing.
        if (_keyboardPx == keyboardPx) return;
        _keyboardPx = keyboardPx;
        QueuePlace();
    }

    private void QueuePlace()
    {
        // Many triggers in one frame collapse into one deferred Place. A closed panel queues
        // nothing, so PlaceBeside before Open only records the point, and Open places it directly.
        if (!_open || _placeQueued) return;
        _placeQueued = true;
        Callable.From(() =>
        {
            _placeQueued = false;
            // The panel may have closed or left the tree before the deferred call runs.
            if (_open && IsInsideTree()) Place();
        }).CallDeferred();
    }

    private void Place()
    {
        var view = GetViewportRect().Size;
        var safe = UiSafeArea.InsetsPx();
        var gutter = AppTheme.Deck.S(12);
        // While the keyboard is up its top is the bottom bound, and the
        // safe-area bottom no longer applies.
        var boundBottom = view.Y - _keyboardPx;
        // The keyboard covers the safe-area bottom inset, so counting both would leave a gap.
        if (_keyboardPx > 0) safe.Bottom = 0;
        float left, right;
        if (Sheet)
        {
            // The sheet reads the HUD width it shares instead of its own rect:
            // a width read from the sheet would feed the sheet's own width back.
            left = safe.Left + gutter;
            right = view.X - HudRailLayout.InstrumentRightInsetPx();
            var hudWidth = Mathf.Max(0f, right - left);
            // In landscape the width is 46% of the view, at most S(420), and at least S(Width),
            // held within the HUD width. A 1600px view gives 736 before the S(420) cap.
            var width = AppTheme.IsPortrait
                ? hudWidth
                : Mathf.Clamp(Mathf.Min(view.X * 0.46f, AppTheme.Deck.S(MaxSheetWidth)),
                    AppTheme.Deck.S(Width), hudWidth);
            right = left + width;
            CustomMinimumSize = new Vector2(width, 0);
            SheetWidth = width;
            BottomInsetPx = safe.Bottom;
        }
        else
        {
            left = right = 0;
            CustomMinimumSize = new Vector2(AppTheme.Deck.S(Width), 0);
        }
        // Title row plus padding above and below.
        var chrome = AppTheme.Deck.S(TitleRowDesign) + 2 * AppTheme.Deck.S(PadY);
        // S(6) is the column's separation between the scroller and the footer.
        var footer = Footer.Visible ? Footer.GetCombinedMinimumSize().Y + AppTheme.Deck.S(6) : 0;
        // The largest visible body height. For a sheet in an 800px view, that is 496 minus chrome,
        // footer and safe bottom.
        var cap = (Sheet ? view.Y * SheetMaxFraction : view.Y - 2 * gutter) - chrome - footer - safe.Bottom;
        // Above a keyboard the content must fit the band left over above it.
        if (_keyboardPx > 0) cap = Mathf.Min(cap, boundBottom - chrome - footer - (Sheet
            // The sheet rises only to its resting top against the keyboard,
            // which sits below the top-edge widgets: the content must fit the
            // band left over above them.
            ? Mathf.Max(safe.Top + gutter, HudRailLayout.TopRowBottomPx() + gutter)
            : safe.Top + 2 * gutter));
        var bodyMin = Body.GetCombinedMinimumSize();
        // Body height against the cap decides whether the body scrolls and at what viewport
        // height.
        var (scrolls, viewH) = GarleZa.Core.Hud.HudPanelPlacement.ScrollFit(bodyMin.Y, cap, AppTheme.Deck.S(48));
        SetScrolls(scrolls);
        // The scrollbar's slot is added so the bar does not sit over content. A zero minimum lets
        // the scroller size to the body when it does not scroll.
        _scroll.CustomMinimumSize = scrolls
            ? new Vector2(bodyMin.X + ScrollBarSlot(), (float)viewH)
            : Vector2.Zero;

        Size = Vector2.Zero;
        var min = GetCombinedMinimumSize();
        Size = min;

        if (Sheet)
        {
            var restTop = boundBottom - min.Y;
            // The candidate sits flush with the bottom of the view. SettleSheet may narrow it or
            // shift it sideways.
            var snap = SettleSheet(new Rect2(left, view.Y - min.Y, min.X, min.Y), view,
                safe.Left, view.X - HudRailLayout.InstrumentRightInsetPx(),
                Mathf.Max(AppTheme.Deck.S(Width), bodyMin.X + 2 * AppTheme.Deck.S(PadX)));
            // Re-measure only when settling changed the size.
            if (!snap.Size.IsEqualApprox(min))
            {
                CustomMinimumSize = snap.Size;
                min = GetCombinedMinimumSize();
                Size = min;
            }
            left = snap.Position.X;
            var restY = boundBottom - min.Y;
            _sheetContentHeight = min.Y;
            if (_slide is not null && _slide.IsRunning())
            {
                // The appearance is in flight: its destination is now known, keep
                // the width just set. Setting the whole position here would
                // interrupt the tween, and nothing restarts it.
                Position = new Vector2(left, Position.Y);
                if (_open && !Mathf.IsEqualApprox(restY, _slideRestY)) SlideTo(restY);
                // Run the same settlement the flight's own tween does.
                SetSheetTop(Position.Y);
            }
            else if (_open && Visible && IsVisibleInTree()
                && !Mathf.IsEqualApprox(Position.Y, restY)
                && Position.Y < boundBottom)
            {
                // The rest moved while the sheet is already up - the keyboard
                // rising over a field it is in. It slides to the new rest.
                Position = new Vector2(left, Position.Y);
                SlideTo(restY);
                SetSheetTop(Position.Y);
            }
            else
            {
                Position = new Vector2(left, restY);
            }
            return;
        }

        // After a drag or once settled, the panel keeps its current spot and is only pulled back
        // inside the bounds, for example when the keyboard rises.
        if (_dragged || Settled)
        {
            var (panelX, panelY) = GarleZa.Core.Hud.HudPanelPlacement.Clamp(
                GlobalPosition.X, GlobalPosition.Y, min.X, min.Y,
                ScreenBounds(new Vector2(view.X, boundBottom), (safe.Left, safe.Top, safe.Right, safe.Bottom), gutter));
            GlobalPosition = new Vector2((float)panelX, (float)panelY);
            return;
        }

        // The gap between the anchor and the panel: twice the 6dp step.
        var stacked = AppTheme.Deck.S(6) * 2;
        if (_besidePoint is { } at)
        {
            // Step out from behind whatever must stay visible rather than
            // settle on the point and hide it.
            _hud.Clear();
            foreach (var o in _obstacles) _hud.Add(new GarleZa.Core.Hud.HudRect(o.Position.X, o.Position.Y, o.Size.X, o.Size.Y));
            // NaN stands for "no preferred centre".
            var preferred = _preferredCentre ?? new Vector2(float.NaN, float.NaN);
            var (bx, by) = GarleZa.Core.Hud.HudPanelPlacement.Beside(at.X, at.Y, min.X, min.Y, stacked,
                ScreenBounds(new Vector2(view.X, boundBottom), (safe.Left, safe.Top, safe.Right, safe.Bottom), gutter), _hud, preferred.X, preferred.Y);
            GlobalPosition = new Vector2(Mathf.Round((float)bx), Mathf.Round((float)by));
            return;
        }
        var x = _anchor.End.X + stacked;
        // When the right side would overflow, the panel flips to the anchor's left side.
        if (x + min.X > view.X - safe.Right - gutter) x = _anchor.Position.X - stacked - min.X;
        var y = _anchor.Position.Y;
        // The Max keeps the upper bound from falling below the lower one. A panel wider than the
        // room is then pinned to the left gutter instead of handing Clamp reversed bounds.
        x = Mathf.Clamp(x, safe.Left + gutter, Mathf.Max(safe.Left + gutter, view.X - safe.Right - gutter - min.X));
        // Same rule vertically, with the keyboard's top as the floor.
        y = Mathf.Clamp(y, safe.Top + gutter, Mathf.Max(safe.Top + gutter, boundBottom - safe.Bottom - gutter - min.Y));
        GlobalPosition = new Vector2(x, y);
    }

    private static readonly List<Rect2> SheetControlScratch = new(16);
    /// <summary>
    /// Static scratch list shared by every panel and by SettleSheet. Its contents are only valid
    /// within the single call that filled it.
    /// </summary>
    private static readonly List<GarleZa.Core.Hud.HudRect> _hud = new(32);

    private void SetScrolls(bool scrolls)
    {
        var mode = scrolls ? ScrollContainer.ScrollMode.Auto : ScrollContainer.ScrollMode.Disabled;
        if (_scroll.VerticalScrollMode != mode) _scroll.VerticalScrollMode = mode;
        if (_scroll.ClipContents != scrolls) _scroll.ClipContents = scrolls;
        // With clipping off, a leftover offset would leave the content shifted.
        if (!scrolls && _scroll.ScrollVertical != 0) _scroll.ScrollVertical = 0;
    }

    // The room the vertical scrollbar takes: its own width plus the theme's
    // scrollbar_v_separation on the scroller.
    private static readonly StringName ScrollBarGap = "scrollbar_v_separation";

    private float ScrollBarSlot()
        => _scroll.GetVScrollBar().GetCombinedMinimumSize().X
           + _scroll.GetThemeConstant(ScrollBarGap);

    private static GarleZa.Core.Hud.HudRect ScreenBounds(Vector2 view, (float Left, float Top, float Right, float Bottom) safe, float gutter)
        => new(
            safe.Left + gutter,
            safe.Top + gutter,
            Mathf.Max(0, view.X - safe.Left - safe.Right - 2 * gutter),
            Mathf.Max(0, view.Y - safe.Top - safe.Bottom - 2 * gutter));

    /// <summary>
    /// Keep a newly sized sheet off every control it would cover in the lower
    /// part of the screen. Delegates the geometry to its shared owner in /core.
    /// </summary>
    internal static Rect2 SettleSheet(Rect2 sheet, Vector2 view, float minLeft, float maxRight, float minWidth)
    {
        // With no host registered, the sheet is never moved.
        if (SheetControls is null) return sheet;
        SheetControlScratch.Clear();
        SheetControls(SheetControlScratch);
        _hud.Clear();
        // Controls ending above 45% of the view height are ignored. With an 800px view, anything
        // whose bottom is above 360 is skipped.
        var callerReach = view.Y * 0.45f;
        var pad = AppTheme.Deck.S(2);
        foreach (var c in SheetControlScratch)
        {
            // Controls with no area are skipped.
            if (!c.HasArea() || c.End.Y < callerReach) continue;
            var r = c.Grow(pad);
            _hud.Add(new GarleZa.Core.Hud.HudRect(r.Position.X, r.Position.Y, r.Size.X, r.Size.Y));
        }
        // With nothing to avoid, the sheet comes back unchanged.
        if (_hud.Count == 0) return sheet;
        var s = GarleZa.Core.Hud.HudPanelPlacement.ClearPartialCover(new GarleZa.Core.Hud.HudRect(sheet.Position.X, sheet.Position.Y, sheet.Size.X, sheet.Size.Y),
            _hud,
            AppTheme.Deck.S(ClearGap),
            minLeft, maxRight, view.Y * 0.38f, minWidth);
        // Rounding up keeps a fractional result from shrinking the sheet by a pixel.
        return new Rect2((float)s.X, (float)s.Y, Mathf.Ceil((float)s.Width), Mathf.Ceil((float)s.Height));
    }

    // The viewport's size: the area the panel is placed and slid within.
    private Vector2 GetParentAreaSize() => GetViewportRect().Size;

    public override void _Input(InputEvent @event)
    {
        if (!_open)
            return;
        // Escape closes; the deck owns back navigation, the panel only owns its own Escape.
        if (@event is InputEventKey { Pressed: true, Echo: false } key && key.Keycode == Key.Escape)
        {
            Close();
            // The Escape is consumed so nothing else acts on it.
            GetViewport().SetInputAsHandled();
            return;
        }
        if (Outside == OutsidePress.Keep) return;
        // Close only on a tap that started outside and did not drag.
        if (Outside == OutsidePress.CloseOnTap)
        {
            TrackOutsideTap(@event);
            return;
        }

        var tap = @event switch
        {
            InputEventScreenTouch { Pressed: true } touch => (Vector2?)touch.Position,
            InputEventMouseButton { Pressed: true } mouse
                when mouse.ButtonIndex is MouseButton.Left or MouseButton.Right or MouseButton.Middle
                    && !PointerInput.IsEmulatedMouse(mouse) => mouse.Position,
            _ => null,
        };
        if (tap is null || GetGlobalRect().HasPoint(tap.Value)) return;

        Close();
        if (Outside == OutsidePress.CloseAndConsume)
        {
            // Eat the tap: pressing outside a card should not also act on what
            // was under it, because that press was spent closing rather than
            // choosing.
            GetViewport().SetInputAsHandled();
        }
    }

    // Follows the first finger (or the left mouse button) from press to
    // release; a release outside the panel that did not drag closes it.
    private void TrackOutsideTap(InputEvent @event)
    {
        // Emulated mouse is skipped here too, for the same reason.
        if (PointerInput.IsEmulatedMouse(@event)) return;
        switch (@event)
        {
            case InputEventScreenTouch touch:
                // Any other finger pressing spoils the tap in progress.
                if (touch.Index != 0)
                {
                    if (touch.Pressed) _tapDragged = true;
                    return;
                }
                if (touch.Pressed) BeginTap(touch.Position);
                else EndTap(touch.Position);
                break;
            case InputEventScreenDrag { Index: 0 } drag:
                MoveTap(drag.Position);
                break;
            case InputEventMouseButton { ButtonIndex: MouseButton.Left } button:
                if (button.Pressed) BeginTap(button.Position);
                else EndTap(button.Position);
                break;
            case InputEventMouseMotion motion:
                MoveTap(motion.Position);
                break;
        }
    }

    /// <summary>
    /// Tracking only starts for a press outside the panel, and each press clears the drag flag.
    /// </summary>
    private void BeginTap(Vector2 at) => (_tapTracking, _tapDragged, _tapStart) = (!GetGlobalRect().HasPoint(at), false, at);

    private void MoveTap(Vector2 at)
    {
        // Movement beyond S(12) from the press turns the tap into a drag.
        if (_tapTracking && !_tapDragged && at.DistanceTo(_tapStart) > AppTheme.Deck.S(12))
            _tapDragged = true;
    }

    private void EndTap(Vector2 at)
    {
        if (!_tapTracking) return;
        _tapTracking = false;
        // A release that came back over the panel does not close it.
        if (_tapDragged || GetGlobalRect().HasPoint(at)) return;
        Close();
    }
}
