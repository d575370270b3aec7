using System;
using Godot;

namespace GarleZa.UI;

/// <summary>
/// The one standard page every menu, dialog and in-game menu sits on: a
/// header (Back / title / actions), a scrolling body, an optional toolbar and
/// an optional footer. Owns all padding and the responsive layout, so a page
/// only declares what belongs on it. On short full-bleed landscape screens the
/// toolbar or the footer moves up into the header row to save a chrome row.
/// </summary>
public partial class MenuPage : PanelContainer
{
    /// <summary>
    /// Logical-point ceiling on the sheet's width, so a large desktop window
    /// reads as a centered sheet instead of a band across the whole window.
    /// </summary>
    public const float MaxDesktopWidth = 880f;
    /// <summary>
    /// Logical-point ceiling on viewport height that still counts as short
    /// landscape.
    /// </summary>
    public const float ShortLandscapeLogicalHeight = 520f;

    /// <summary>
    /// The menu body column.
    /// </summary>
    public VBoxContainer Body { get; private set; } = null!;

    public HBoxContainer Footer { get; private set; } = null!;

    /// <summary>
    /// Right side of the header row, for page-level actions such as Settings.
    /// </summary>
    public HBoxContainer HeaderActions => _headerActions;
    /// <summary>
    /// Bind here lets callers reach the button before _Ready.
    /// </summary>
    public Button BackButton { get { Bind(); return _back; } }

    public VBoxContainer Toolbar { get; private set; } = null!;

    public ScrollContainer Scroll => _scroll;

    /// <summary>
    /// On a short landscape screen the footer moves up into the header row
    /// when the Back button, title, actions and footer all fit in its width.
    /// </summary>
    public bool FooterJoinsHeaderWhenShort
    {
        get => _footerJoinsHeaderWhenShort;
        set
        {
            if (_footerJoinsHeaderWhenShort == value) return;
            _footerJoinsHeaderWhenShort = value;
            QueuePlacement();
        }
    }

    private bool _footerJoinsHeaderWhenShort = true;

    public bool ToolbarInHeader => _toolbarInHeader;
    public bool FooterInHeader => _footerInHeader;

    /// <summary>
    /// Lets a visible toolbar move up into the header row on short landscape
    /// screens; while it stays below the header it sits directly on the rule
    /// without a bottom band.
    /// </summary>
    public bool ToolbarSeatsOnRule
    {
        get => _toolbarSeatsOnRule;
        set
        {
            // Bind before ApplyPads, which reads the bound nodes.
            Bind();
            if (_toolbarSeatsOnRule == value) return;
            _toolbarSeatsOnRule = value;
            ApplyPads();
            QueuePlacement();
        }
    }

    /// <summary>
    /// Shows or hides the horizontal rule under the header row.
    /// </summary>
    public bool ShowHeaderRule
    {
        get => _showHeaderRule;
        set
        {
            Bind();
            if (_showHeaderRule == value) return;
            _showHeaderRule = value;
            GetNode<Control>("Column/HeaderRule").Visible = value;
        }
    }

    private bool _showHeaderRule = true;

    /// <summary>
    /// Extra horizontal space, in pixels, reserved at the edges of the header
    /// row and the body. Zero (the default) adds nothing; negative values are
    /// clamped to zero.
    /// </summary>
    public int ContentGutter
    {
        get => _contentGutter;
        set
        {
            Bind();
            // Negative gutters are clamped before the equality check, so any negative value
            // matches a current zero.
            value = Math.Max(0, value);
            if (_contentGutter == value) return;
            _contentGutter = value;
            ApplyPads();
        }
    }

    /// <summary>
    /// Frozen snapshot of the screen beneath this page, slid in by the swipe-back
    /// gesture. Replacing it releases the previous one when this page owned it.
    /// </summary>
    internal ScreenSnapshot? SwipeBackBeneath
    {
        get => _swipeBackBeneath;
        set
        {
            if (ReferenceEquals(value, _swipeBackBeneath)) return;
            if (_ownsSwipeBackBeneath) _swipeBackBeneath?.Release();
            // A snapshot assigned from outside is never owned here, so this page does not release
            // it. Only SetHeader claims ownership, right after assigning.
            _ownsSwipeBackBeneath = false;
            _swipeBackBeneath = value;
        }
    }

    /// <summary>
    /// True when a lifecycle owner installs its own frozen gesture snapshot
    /// before this page enters the tree, so the page must not capture one itself.
    /// </summary>
    internal bool ManagesSwipeBackSnapshots { get; set; }

    private ScreenSnapshot? _swipeBackBeneath;
    private bool _ownsSwipeBackBeneath;

    /// <summary>The destination the Back button names.</summary>
    internal string BackDestination => _backDestination;

    /// <summary>
    /// True while this page's own Back action is genuinely available:
    /// <see cref="SetHeader"/> wired one, and the control is visible, enabled
    /// and inside the visible tree.
    /// </summary>
    internal bool CanGoBack =>
        _onBack != null && _bound && _back.Visible && !_back.Disabled && IsVisibleInTree();

    /// <summary>
    /// Runs the header Back action directly, exactly as the button does. No-op
    /// when no back action was wired.
    /// </summary>
    internal void InvokeBack() => _onBack?.Invoke();

    /// <summary>
    /// Releases an owned swipe-back snapshot before the page is deleted.
    /// </summary>
    public override void _Notification(int what)
    {
        if (what == NotificationPredelete)
            SwipeBackBeneath = null;
    }

    private Button _back = null!;
    private Label _title = null!;
    private HBoxContainer _headerActions = null!;
    private DragScroll _scroll = null!;
    private MarginContainer _bodyPad = null!;
    private MarginContainer _footerPad = null!;
    private MarginContainer _toolbarPad = null!;
    private HBoxContainer _header = null!;
    private MarginContainer _headerPad = null!;
    private MarginContainer _actionsPad = null!;
    private MarginContainer _scrollPad = null!;
    private Control _footerRule = null!;
    private string _backDestination = "";
    private Action? _onBack;
    private bool _beneathTaken;
    private bool _bound;
    private bool _safeAreaPadding;
    private int _scrollPadBottom = -1;
    private int _footerInset;
    private bool _toolbarSeatsOnRule;
    private bool _toolbarInHeader;
    private bool _footerInHeader;
    private bool _placementQueued;
    private int _contentGutter;

    // Minimum width of a footer key, in points.
    public const float FooterKeyMinWidth = 132f;

    // Desktop inset ring around the sheet, in points.
    public const float DesktopSheetInsetX = 32f;
    public const float DesktopSheetInsetY = 36f;

    // Content inset each side on desktop, in points.
    private const float DesktopContentPadX = 28f;

    private const float UpperThirdLead = 1f;
    private const float UpperThirdTrail = 2f;

    private bool _sceneFill;

    // Size of the Back chevron glyph.
    private const int BackGlyphSize = 20;

    // Fraction of the glyph size by which the Back glyph's ink sits inside its box.
    private const float BackGlyphInkInset = 0.33f;

    public override void _Ready()
    {
        Bind();
        AddToGroup("swipe_back_pages");
        AddToGroup("responsive_ui");

        // Both visibility and size changes can alter whether the sheet fills its scene.
        VisibilityChanged += SyncSheetFill;
        Resized += SyncSheetFill;
        RefreshResponsiveLayout();
    }

    private void Bind()
    {
        if (_bound)
            return;
        _bound = true;
        _headerPad = GetNode<MarginContainer>("Column/HeaderPad");
        _header = GetNode<HBoxContainer>("Column/HeaderPad/Header");
        _back = GetNode<Button>("Column/HeaderPad/Header/BackButton");
        _title = GetNode<Label>("Column/HeaderPad/Header/Title");
        _actionsPad = GetNode<MarginContainer>("Column/HeaderPad/Header/ActionsPad");
        _headerActions = GetNode<HBoxContainer>("Column/HeaderPad/Header/ActionsPad/Actions");
        _scrollPad = GetNode<MarginContainer>("Column/ScrollPad");
        _scroll = GetNode<DragScroll>("Column/ScrollPad/Scroll");
        _bodyPad = GetNode<MarginContainer>("Column/ScrollPad/Scroll/BodyPad");
        Body = GetNode<VBoxContainer>("Column/ScrollPad/Scroll/BodyPad/Body");
        _footerRule = GetNode<Control>("Column/FooterRule");
        _footerPad = GetNode<MarginContainer>("Column/FooterPad");
        _toolbarPad = GetNode<MarginContainer>("Column/ToolbarPad");
        Toolbar = GetNode<VBoxContainer>("Column/ToolbarPad/Toolbar");
        Toolbar.ChildEnteredTree += _ => SyncToolbar();
        // Deferred because a child that is exiting still counts among Toolbar's children during
        // this signal. SyncToolbar must run after it has actually left.
        Toolbar.ChildExitingTree += _ => Callable.From(SyncToolbar).CallDeferred();
        Footer = GetNode<HBoxContainer>("Column/FooterPad/Footer");

        _back.Pressed += () => SwipeBack.BackPressed(this);
        ScrollEdgeFade.Attach(_scroll, _bodyPad, DesktopContentPadX);

        Footer.ChildEnteredTree += _ => SyncFooter();
        // Deferred for the same reason as the toolbar: the exiting key still counts toward
        // GetChildCount inside this signal.
        Footer.ChildExitingTree += _ => Callable.From(SyncFooter).CallDeferred();
    }

    public static bool FullBleed => AppTheme.IsMobile || AppTheme.IsCompact;

    public static Vector2 FooterKeySize =>
        new Vector2(AppTheme.S(FooterKeyMinWidth), AppTheme.IsMobile ? AppTheme.S(48f / AppTheme.MobileMenuBoostFactor) : AppTheme.TouchMin(new Vector2(0f, 48f)).Y);

    private void HoldFooterKeyHeights()
    {
        Vector2 floor = FooterKeySize;
        foreach (Node child in Footer.GetChildren())
        {
            if (child is Control key && key.HasMeta(FooterKeyMeta))
            {
                // Height is forced to the floor, but a width already wider than the floor is kept.
                Vector2 target = new Vector2(Math.Max(floor.X, key.CustomMinimumSize.X), floor.Y);
                if (key.CustomMinimumSize != target)
                    key.CustomMinimumSize = target;
            }
        }
    }

    private static readonly StringName FooterKeyMeta = "menu_page_footer_key";

    /// <summary>
    /// Every footer key states its floor here — the meta is what
    /// <see cref="HoldFooterKeyHeights"/> matches on. Width floats so long
    /// labels widen rather than clip.
    /// </summary>
    public static T FooterKey<T>(T key) where T : Godot.Control
    {
        // Only authored keys get the height floor; other footer children
        // stay governed by their own sizing.
        key.SetMeta(FooterKeyMeta, true);
        key.CustomMinimumSize = FooterKeySize;
        key.SizeFlagsHorizontal = Godot.Control.SizeFlags.ShrinkEnd;
        key.SizeFlagsVertical = Godot.Control.SizeFlags.ShrinkCenter;
        return key;
    }

    public static bool IsShortLandscape =>
        !AppTheme.IsPortrait && AppTheme.ViewportSize.Y / Math.Max(0.5f, AppTheme.UiScale) < ShortLandscapeLogicalHeight;

    /// <summary>
    /// Safe-area insets in pixels, from <see cref="UiSafeArea.InsetsPx"/>.
    /// Outside portrait the top inset is dropped.
    /// </summary>
    public static (int Left, int Top, int Right, int Bottom) SheetInsets()
    {
        var (l, t, r, b) = UiSafeArea.InsetsPx();
        if (!AppTheme.IsPortrait)
            return (l, 0, r, b);
        return (l, t, r, b);
    }

    /// <summary>
    /// Re-applies the desktop inset ring and the safe-area padding after a
    /// runtime host is reparented. Reaches pages that are direct children of
    /// the host or sit one wrapper level below it.
    /// </summary>
    public static void ApplyHostMargins(MarginContainer host, bool includeSafeArea = true)
    {
        bool mobile = FullBleed;
        // Full-bleed hosts get no inset ring. The sheet runs to the window edge.
        int inset = mobile ? 0 : Mathf.RoundToInt(AppTheme.S(DesktopSheetInsetX));
        int insetY = mobile ? 0 : Mathf.RoundToInt(AppTheme.S(DesktopSheetInsetY));
        host.AddThemeConstantOverride("margin_left", inset);
        host.AddThemeConstantOverride("margin_right", inset);
        host.AddThemeConstantOverride("margin_top", insetY);
        host.AddThemeConstantOverride("margin_bottom", insetY);
        // Safe-area padding only applies on full-bleed screens, and only when the caller asks for
        // it.
        bool safe = includeSafeArea && mobile;
        foreach (Node child in host.GetChildren())
        {
            if (child is MenuPage page)
            {
                page.SetSafeAreaPadding(safe);
                continue;
            }
            // One wrapper level is a transparent layout seat: reach its
            // immediate MenuPage children without touching the wrapper itself.
            foreach (Node grandChild in child.GetChildren())
            {
                // Only one wrapper level is searched. A page nested deeper keeps its padding.
                if (grandChild is MenuPage wrapped)
                    wrapped.SetSafeAreaPadding(safe);
            }
        }
    }

    public void SetSafeAreaPadding(bool pad)
    {
        Bind();
        if (_safeAreaPadding == pad) return;
        _safeAreaPadding = pad;
        ApplyPads();
    }

    /// <summary>
    /// The nearest enclosing page, because a body control reaching back up for
    /// it should not need to know what else sits between them.
    /// </summary>
    public static MenuPage? Of(Node node)
    {
        for (Node? current = node; current != null; current = current.GetParent())
            if (current is MenuPage page)
                return page;
        return null;
    }

    /// <param name="onBack">When set, the header shows a Back button wired to it.</param>
    /// <param name="backDestination">
    /// The page the Back button leads to, named in its tooltip.
    /// </param>
    public void SetHeader(string title, Action? onBack, string backDestination)
    {
        Bind();
        _title.Text = title;
        FitTitle();
        _onBack = onBack;
        _backDestination = backDestination;
        // Capture the snapshot beneath at most once per page, and only when no
        // lifecycle owner manages snapshots itself.
        if (onBack != null && !_beneathTaken && !ManagesSwipeBackSnapshots)
        {
            // Set this before capturing, so a capture that returns null is not retried on later
            // SetHeader calls.
            _beneathTaken = true;
            var captured = SwipeBack.TakeBeneath(this);
            if (captured != null)
            {
                SwipeBackBeneath = captured;
                // Mark ownership only after the assignment, because the SwipeBackBeneath setter
                // resets _ownsSwipeBackBeneath to false.
                _ownsSwipeBackBeneath = true;
                SwipeBack.PlayForward(this, captured);
            }
        }
        var backVisible = onBack != null;
        if (_back.Visible != backVisible)
        {
            _back.Visible = backVisible;
            ApplyPads();
        }
        // "Back to <destination>", not "Back".
        _back.TooltipText = Loc.F("Back to {0}", Capitalize(Loc.T(backDestination)));
        // With the toolbar in the header row, the title holds its own text width.
        if (_toolbarInHeader)
            _title.CustomMinimumSize = new Vector2(TitleTextWidth(), 0f);
        QueuePlacement();
    }

    public void Clear()
    {
        Bind();
        // GetChildren returns a fresh array, so removing children while looping over it is fine.
        foreach (var host in new Container[] { Body, Footer, _headerActions, Toolbar })
            foreach (Node child in host.GetChildren())
            {
                // Remove each child before queueing it, so the host is empty now and the
                // SyncFooter call below sees zero children.
                host.RemoveChild(child);
                child.QueueFree();
            }
        _scroll.ScrollVertical = 0;
        // UseOwnScrolling(false) leaves the body pad's flags alone, so the Fill that AddCentered
        // or own scrolling changed is reset here.
        _bodyPad.SizeFlagsVertical = Control.SizeFlags.Fill;
        UseOwnScrolling(false);
        SyncFooter();
    }

    /// <summary>
    /// For a body that scrolls itself: the page's own vertical scrolling and
    /// its drag are turned off and the body fills the available height.
    /// </summary>
    public void UseOwnScrolling(bool own = true)
    {
        Bind();
        _scroll.VerticalScrollMode = own ? ScrollContainer.ScrollMode.Disabled : ScrollContainer.ScrollMode.Auto;
        _scroll.DragEnabled = !own;
        if (own)
            _bodyPad.SizeFlagsVertical = Control.SizeFlags.ExpandFill;
    }

    /// <summary>
    /// Adds content vertically balanced in the body — by stretch ratios rather
    /// than one expanding spacer jammed against the bottom.
    /// </summary>
    public void AddCentered(Control content)
    {
        Bind();
        _bodyPad.SizeFlagsVertical = Control.SizeFlags.ExpandFill;
        if (!AppTheme.IsPortrait)
        {
            // Landscape sheets are already height-constrained: the content
            // simply fills the body.
            content.SizeFlagsVertical = Control.SizeFlags.ExpandFill;
            Body.AddChild(content);
            return;
        }
        var stack = new VBoxContainer
        {
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            SizeFlagsVertical = Control.SizeFlags.ExpandFill,
            MouseFilter = Control.MouseFilterEnum.Ignore,
        };
        stack.AddThemeConstantOverride("separation", 0);
        // Spacers at a 1:2 ratio place the content in the upper third.
        stack.AddChild(new Control
        {
            SizeFlagsVertical = Control.SizeFlags.ExpandFill,
            SizeFlagsStretchRatio = 1f,
            MouseFilter = Control.MouseFilterEnum.Ignore,
        });
        // ShrinkCenter keeps the content out of the stretch split. For example, 300 px of free
        // height goes 100 above and 200 below.
        content.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
        stack.AddChild(content);
        stack.AddChild(new Control
        {
            SizeFlagsVertical = Control.SizeFlags.ExpandFill,
            SizeFlagsStretchRatio = 2f,
            MouseFilter = Control.MouseFilterEnum.Ignore,
        });
        Body.AddChild(stack);
    }

    private void SyncToolbar()
    {
        // The deferred call can land after the page and its toolbar have been freed.
        if (!GodotObject.IsInstanceValid(Toolbar))
            return;
        // A child queued for deletion still counts as a child until it
        // actually leaves the tree, so it must not keep the band visible.
        bool has = false;
        foreach (Node child in Toolbar.GetChildren())
        {
            if (!child.IsQueuedForDeletion())
            {
                has = true;
                break;
            }
        }
        if (_toolbarPad.Visible != has)
        {
            _toolbarPad.Visible = has;
            QueuePlacement();
        }
    }

    private void SyncFooter()
    {
        // The deferred call can land after the page and its footer have been freed.
        if (!GodotObject.IsInstanceValid(Footer))
            return;
        bool has = Footer.GetChildCount() > 0;
        _footerPad.Visible = has;
        _footerRule.Visible = has && !_footerInHeader;
        QueuePlacement();
        // While the footer band sits below the body, that band clears the bottom safe area and the
        // scroll pad needs no bottom margin. With no footer, or the footer in the header, the
        // scroll pad reserves the inset instead.
        int inset = has && !_footerInHeader ? 0 : _footerInset;
        if (inset == _scrollPadBottom)
            return;
        _scrollPadBottom = inset;
        _scrollPad.AddThemeConstantOverride("margin_bottom", inset);
    }

    internal void SyncSheetFill()
    {
        bool filled = FullBleed && MenuSheetFill.Sync(this);
        if (filled == _sceneFill) return;
        _sceneFill = filled;
        ApplyPanelStyle();
    }

    private void ApplyPanelStyle()
    {
        bool fullBleed = FullBleed;
        var chrome = _sceneFill ? AppTheme.Surface.WithAlpha(0f) : AppTheme.SurfaceFill(AppTheme.Surface, 0.94f);
        var stroke = fullBleed ? (UiColor)Colors.Transparent : AppTheme.RuleStrong;
        var borderWidth = fullBleed ? 0 : 1;
        var shadowSize = 0f;
        var shadowOffset = 0f;
        var radius = fullBleed ? 0 : 2;
        var panelStyle = UiKit.RoundBox(chrome, stroke, borderWidth, shadowSize, shadowOffset, null, 0f, radius);
        UiThemeBinding.AddUiStyleboxOverride(this, "panel", panelStyle);
    }

    public void RefreshResponsiveLayout()
    {
        Bind();
        bool fullBleed = FullBleed;
        // This recomputes the fill and restyles unconditionally. SyncSheetFill restyles only when
        // the fill flag changes, but FullBleed also drives the border and radius.
        _sceneFill = fullBleed && MenuSheetFill.Sync(this);
        ApplyPanelStyle();
        SizeFlagsHorizontal = fullBleed ? Control.SizeFlags.ExpandFill : Control.SizeFlags.ShrinkCenter | Control.SizeFlags.Expand;
        SizeFlagsVertical = Control.SizeFlags.ExpandFill;
        // Desktop sheets take the capped desktop width, kept inside the viewport.
        CustomMinimumSize = new Vector2(
            fullBleed ? 0f : Math.Min(AppTheme.S(MaxDesktopWidth), AppTheme.ViewportSize.X - AppTheme.S(64f)),
            0f);

        var rule = new UiStyleBox { BgColor = (UiColor)Colors.Transparent, BorderColor = AppTheme.EdgeColor(0.08f, 0.14f), BorderWidthBottom = Math.Max(1, Mathf.RoundToInt(AppTheme.S(1f))) };
        Footer.Alignment = BoxContainer.AlignmentMode.End;
        LucideIcons.ApplyTo(_back, LucideIcons.ChevronLeft);
        EditorTopBarChrome.StyleIconButton(_back, AppTheme.TextPrimary, BackGlyphSize, 40f, true);
        _back.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
        FitTitle();
        _title.VerticalAlignment = VerticalAlignment.Center;
        _title.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
        _title.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;

        _actionsPad.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
        ApplyPads();

        var toolbarRule = new UiStyleBox { BgColor = (UiColor)Colors.Transparent, BorderColor = AppTheme.EdgeColor(0.08f, 0.14f), BorderWidthTop = Math.Max(1, Mathf.RoundToInt(AppTheme.S(1f))) };
        UiThemeBinding.AddUiStyleboxOverride(GetNode<PanelContainer>("Column/HeaderRule"), "panel", rule);
        UiThemeBinding.AddUiStyleboxOverride(GetNode<PanelContainer>("Column/FooterRule"), "panel", toolbarRule);

        SyncFooter();
        QueuePlacement();
    }

    private void ApplyPads()
    {
        bool fullBleed = FullBleed;
        bool shortLandscape = fullBleed && IsShortLandscape;
        // Without safe-area padding every reserved edge stays at zero.
        int safeTop, safeBottom, safeLeft, safeRight;
        if (!_safeAreaPadding)
        {
            safeTop = 0; safeBottom = 0; safeLeft = 0; safeRight = 0;
        }
        else
        {
            var (sl, st, sr, sb) = SheetInsets();
            safeTop = st; safeBottom = sb; safeLeft = sl; safeRight = sr;
        }
        int contentPad = Mathf.RoundToInt(AppTheme.S(fullBleed ? 16f : DesktopContentPadX));
        // The header band is 4 on short full-bleed landscape while nothing has joined the header
        // row, 8 on other full-bleed screens and 12 on desktop.
        float headerWithBands = AppTheme.S(shortLandscape && !_footerInHeader && !_toolbarInHeader ? 4f : fullBleed ? 8f : 12f);
        // The label must size to the drawn glyph, then add only the visible
        // gap before the next header control.
        int backIconGap = _back.Visible ? Mathf.RoundToInt(Math.Max(0f, (_back.CustomMinimumSize.X - AppTheme.FontSize(BackGlyphSize)) * 0.5f)) : 0;
        // Header separation applies between every header child. Subtracting the glyph's side space
        // makes the visible gap after the Back glyph 8 points. With the 10 above, the separation
        // is -2.
        int backSeatGap = Mathf.RoundToInt(AppTheme.S(8f)) - backIconGap;
        _header.AddThemeConstantOverride("separation", backSeatGap);
        // A fraction of the glyph size that moves the header's left edge outward. A 20 px glyph
        // gives 7 (6.6 rounded).
        int backOpticalAllowanceTop = _back.Visible ? Mathf.RoundToInt(BackGlyphInkInset * AppTheme.FontSize(BackGlyphSize)) : 0;
        // The actions pad's left margin adds to the header separation, so the two together give 12
        // points before the actions.
        SetPad(_actionsPad, Mathf.RoundToInt(AppTheme.S(12f)) - backSeatGap, 0, 0f, 0f);
        _headerActions.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(8f)));
        // Clamped at zero. For example, full-bleed pad 16 minus glyph gap 10 minus ink allowance 7
        // is -1, which becomes 0.
        int innerContentPad = Math.Max(0, contentPad + _contentGutter - backIconGap - backOpticalAllowanceTop);
        SetPad(_headerPad, innerContentPad + safeLeft, contentPad + _contentGutter + safeRight, headerWithBands + safeTop, _toolbarInHeader ? 0f : headerWithBands);
        int chromePad = Mathf.RoundToInt(AppTheme.S(4f));
        // This seat gap works the same way: a toolbar or footer moved into the header sits 12
        // points after the previous control.
        int ownerSeatGap = Mathf.RoundToInt(AppTheme.S(12f)) - backSeatGap;
        if (_toolbarInHeader)
            // In the header row the toolbar only keeps its seat gap.
            SetPad(_toolbarPad, ownerSeatGap, 0, 0f, 0f);
        else
            SetPad(_toolbarPad, contentPad + safeLeft, contentPad + safeRight, 0f, _toolbarSeatsOnRule ? 0f : headerWithBands);
        _toolbarPad.SizeFlagsHorizontal = _toolbarInHeader ? Control.SizeFlags.ExpandFill : Control.SizeFlags.Fill;
        _toolbarPad.SizeFlagsVertical = _toolbarInHeader ? Control.SizeFlags.ShrinkEnd : Control.SizeFlags.Fill;

        // With the toolbar in the header row the title keeps its text width
        // and the toolbar takes the remaining space.
        _title.SizeFlagsHorizontal = _toolbarInHeader ? Control.SizeFlags.Fill : Control.SizeFlags.ExpandFill;
        _title.CustomMinimumSize = new Vector2(_toolbarInHeader ? TitleTextWidth() : 0f, 0f);
        Toolbar.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(8f)));

        // The scroll pad already holds chromePad on the right, so the body adds only the rest. The
        // total right inset then equals contentPad, for example 16 - 4 = 12 plus the right safe
        // inset.
        int scrollGap = Math.Max(0, contentPad - chromePad) + safeRight;
        _scrollPad.AddThemeConstantOverride("margin_left", 0);
        _scrollPad.AddThemeConstantOverride("margin_right", chromePad);
        _scrollPad.AddThemeConstantOverride("margin_top", chromePad);
        // The top is likewise reduced by the chromePad that the scroll pad already adds above.
        SetPad(_bodyPad, contentPad + safeLeft, scrollGap, AppTheme.S(shortLandscape ? 8f : 16f) - chromePad, AppTheme.S(24f));
        // The page's own scroll bar must not overlap the content it scrolls.
        _scroll.KeepBarInPadding(_bodyPad, scrollGap);
        Body.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(8f)));

        if (_footerInHeader)
            SetPad(_footerPad, ownerSeatGap, 0, 0f, 0f);
        else
            // The bottom band clears the bottom safe-area inset.
            SetPad(_footerPad, contentPad + safeLeft, contentPad + safeRight, AppTheme.S(shortLandscape ? 8f : 12f),
                Math.Max(fullBleed ? contentPad : AppTheme.S(16f), AppTheme.S(8f) + safeBottom));
        _footerPad.SizeFlagsVertical = _footerInHeader ? Control.SizeFlags.ShrinkCenter : Control.SizeFlags.Fill;
        Footer.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(12f)));
        _footerInset = safeBottom;
        // -1 never equals a real inset, so the SyncFooter call below always rewrites the scroll
        // pad's bottom margin with the new safe-area value.
        _scrollPadBottom = -1;
        SyncFooter();
    }

    private void QueuePlacement()
    {
        // Requests are coalesced into one deferred pass. Before Bind the band nodes are unknown,
        // so nothing is queued.
        if (_placementQueued || !_bound)
            return;
        _placementQueued = true;
        Callable.From(PlaceBands).CallDeferred();
    }

    /// <summary>
    /// On short full-bleed landscape screens, moves the toolbar into the header
    /// row (when <see cref="ToolbarSeatsOnRule"/> is set), or otherwise the
    /// footer, when everything fits in the row. Runs deferred, and only reseats
    /// the bands when the wanted placement changed.
    /// </summary>
    private void PlaceBands()
    {
        // Clear the flag before doing any work. ApplyPads below reaches QueuePlacement through
        // SyncFooter, so one follow-up pass is queued. That pass then returns early at the
        // unchanged-placement check.
        _placementQueued = false;
        if (!IsInsideTree())
            return;
        HoldFooterKeyHeights();
        bool short_ = FullBleed && IsShortLandscape;
        // The toolbar takes precedence. The footer is only considered when the toolbar is not
        // moving into the header.
        bool wantsToolbar = short_ && _toolbarSeatsOnRule && _toolbarPad.Visible;
        // The footer joins the header only when Back, title, actions and
        // footer all fit in the row.
        bool wantsFooter = false;
        if (short_ && !wantsToolbar && _footerJoinsHeaderWhenShort && Footer.GetChildCount() > 0)
        {
            int insetL, insetR;
            if (!_safeAreaPadding)
            {
                insetL = 0;
                insetR = 0;
            }
            else
            {
                var (l, _, r, _) = SheetInsets();
                insetL = l;
                insetR = r;
            }
            // Before the first layout, Size.X is 0, so the viewport width stands in. The 16-point
            // pads and the gutter come off both sides. For example, 844 wide with 47 px insets at
            // scale 1 leaves 844 - 94 - 32 = 718.
            float width = (Size.X > 0f ? Size.X : GetViewportRect().Size.X) - insetL - insetR - 2f * AppTheme.S(16f) - _contentGutter * 2;
            float gap = AppTheme.S(12f);
            wantsFooter = _back.GetCombinedMinimumSize().X + gap + TitleTextWidth() + _headerActions.GetCombinedMinimumSize().X + gap + Footer.GetCombinedMinimumSize().X <= width;
        }

        // This early return is what ends the follow-up pass that ApplyPads queued. Without it,
        // every pass would reseat the bands and queue another pass.
        if (wantsToolbar == _toolbarInHeader && wantsFooter == _footerInHeader)
            return;
        _toolbarInHeader = wantsToolbar;
        _footerInHeader = wantsFooter;
        VBoxContainer column = GetNode<VBoxContainer>("Column");
        // The toolbar seats right after the title in the header row, or back in the column right
        // below the header pad.
        Seat(_toolbarPad, wantsToolbar ? _header : column, wantsToolbar ? _title.GetIndex() + 1 : _headerPad.GetIndex() + 1);
        // A header-seated footer always claims the row's far right.
        Seat(_footerPad, wantsFooter ? _header : column, -1);
        ApplyPads();
    }

    private static void Seat(Control node, Container parent, int index)
    {
        if (node.GetParent() != parent)
            node.Reparent(parent, false);
        // -1 means the last slot. After a reparent the node is already a child, so count - 1 is
        // its own end position.
        parent.MoveChild(node, index < 0 ? parent.GetChildCount() - 1 : index);
    }

    private float TitleTextWidth()
    {
        Font? font = _title.GetThemeFont("font");
        int fontSize = _title.GetThemeFontSize("font_size");
        // The width is rounded up and one pixel added, so the title's minimum width never falls
        // short of its text. With no theme font the width is 0.
        return font == null ? 0f : Mathf.Ceil(font.GetStringSize(
            _title.Text, HorizontalAlignment.Left, -1, fontSize, TextServer.JustificationFlag.Kashida | TextServer.JustificationFlag.WordBound).X) + 1f;
    }

    /// <summary>
    /// Desktop titles use size 20; full-bleed titles use 16, or 14 on short
    /// landscape screens and for titles longer than 12 characters.
    /// </summary>
    private void FitTitle()
    {
        // BackGlyphSize doubles as the desktop title size, so changing it changes both.
        int fontPt = !FullBleed ? BackGlyphSize : IsShortLandscape || _title.Text.Length > 12 ? 14 : 16;
        UiKit.ApplyHeadingLabel(_title, fontPt, AppTheme.TitleText, true);
    }

    private static void SetPad(MarginContainer pad, int left, int right, float top, float bottom)
    {
        pad.AddThemeConstantOverride("margin_left", left);
        pad.AddThemeConstantOverride("margin_right", right);
        pad.AddThemeConstantOverride("margin_top", Mathf.RoundToInt(top));
        pad.AddThemeConstantOverride("margin_bottom", Mathf.RoundToInt(bottom));
    }

    private static string Capitalize(string text) =>
        text.Length == 0 ? text : char.ToUpperInvariant(text[0]) + text[1..].ToLowerInvariant();
}
