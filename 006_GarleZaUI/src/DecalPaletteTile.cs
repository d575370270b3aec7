using Godot;
using GarleZa.Engine;

namespace GarleZa.UI;

/// <summary>Palette decal preview tile: drag/tap gestures, a caption sized by <see cref="CaptionFit"/>
/// (11 px when 2 lines suffice, else one scaled pixel smaller with up to 3 lines; caption height never
/// below 2 lines so all tiles share the same art box), and lazily drawn preview art.</summary>
public partial class DecalPaletteTile : PalettePointerTile
{
    public DecalAsset Asset = null!;
    private const int MaxCaptionLines = 3;
    private const float CaptionLineHeight = 13f; // px at 11 px font; scaled via AppTheme.S
    // Caption HEIGHT in 11 px lines, independent of where the font-size ladder (CaptionFit) actually
    // lands. A varying height would make some tiles one line taller than others → inconsistent art boxes.
    private int _captionLines = 2;
    private bool _artDrawn;
    private bool _artPending;
    private ScrollContainer? _artScroll;
    private bool _artScrollResolved;

    /// <summary>
    /// Caption height never drops below two lines: at scale 1 one or two lines both give 2*13+2 =
    /// 28 px, and three lines give 41 px.
    /// </summary>
    private static float CaptionHeight(int lines) => Mathf.Max(lines, 2) * CaptionLineHeight + 2f;

    /// <summary>Keeps 11 px and 2 lines when the caption fits; otherwise drops the font by one scaled
    /// pixel and allows as many lines as needed, between 2 and <see cref="MaxCaptionLines"/>.</summary>
    private static (int fs, int lines) CaptionFit(string text, float width)
    {
        int fs = AppTheme.FontSize(11), lines = 2;
        // A zero or negative width means the tile has no size yet, so the default 11 px and 2
        // lines are used without measuring.
        if (width <= 0f) return (fs, lines);
        var font = AppTheme.SansFont;
        // Line count is the wrapped text height divided by one line's height, rounded. Max(1, ...)
        // prevents a division by zero when the font height is 0.
        int Lines(int f) => Mathf.RoundToInt(font.GetMultilineStringSize(text, HorizontalAlignment.Center, width, f).Y
            / Mathf.Max(1f, AppTheme.LayoutFont(font).GetHeight(f)));
        if (Lines(fs) <= lines) return (fs, lines);
        // The fallback is one scaled pixel smaller and never below 1. For example, a font size of
        // 22 with S(1) rounding to 2 gives 20.
        int small = Mathf.Max(1, fs - Mathf.RoundToInt(AppTheme.S(1f)));
        // Kept between 2 and 3 lines. Text that still needs more lines is cut by MaxLinesVisible
        // and the ellipsis.
        return (small, Mathf.Clamp(Lines(small), lines, MaxCaptionLines));
    }

    protected override void OnBeginDrag(Vector2 globalPos) => Builder.BeginPaletteDecalDrag(Asset.Id, globalPos);

    protected override void OnTap(Vector2 globalPos) => Builder.ShowDecalInfo(Asset, globalPos);

    public override void _Ready()
    {
        base._Ready();
        TooltipText = Asset.Name;
        // The 4 scaled px subtracted here match the label's 2 px left and right offsets.
        var (capFs, capLines) = CaptionFit(Asset.Name, CustomMinimumSize.X - AppTheme.S(4));
        _captionLines = capLines;
        var caption = new Label
        {
            Text = Asset.Name,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Top,
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            MaxLinesVisible = capLines,
            ClipText = true, // engine truncates at the label's own width
            TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis,
            MouseFilter = MouseFilterEnum.Ignore,
            AnchorLeft = 0, AnchorTop = 1, AnchorRight = 1, AnchorBottom = 1,
            OffsetLeft = AppTheme.S(2), OffsetTop = -AppTheme.S(CaptionHeight(capLines)),
            OffsetRight = -AppTheme.S(2), OffsetBottom = 0,
        };
        caption.AddThemeFontSizeOverride("font_size", capFs);
        caption.AddThemeConstantOverride("line_spacing", 0);
        UiThemeBinding.AddUiColorOverride(caption, "font_color", AppTheme.WithA(AppTheme.TextSecondary, 0.85f));
        AddChild(caption);
    }

    public override void _Draw()
    {
        var size = Size;
        float pad = AppTheme.S(8);
        // The art box stops 2 px above the caption. With two lines at scale 1 that reserves 8 + 30
        // px of the tile height.
        var drawRect = new Rect2(pad, pad, size.X - pad * 2f, size.Y - pad - AppTheme.S(CaptionHeight(_captionLines) + 2f));
        if (AppTheme.IsLightMode)
        {
            DrawRect(drawRect.Grow(AppTheme.S(4)), AppTheme.ArtworkPreviewSurface);
        }
        // Until the first draw, art waits until the tile is near the visible scroll area and the
        // per-frame draw budget allows it. _artPending lets _Process retry later.
        if (!_artDrawn)
        {
            if (!LazyArtDraw.NearView(this, ref _artScroll, ref _artScrollResolved) || !LazyArtDraw.MayDraw())
            {
                _artPending = true;
                return;
            }
        }
        // Only the first draw is bracketed by Begin/End. Later redraws pass 0 and skip End.
        ulong pt = _artDrawn ? 0UL : LazyArtDraw.Begin(); // 50-tile catalog scroll = 50+ decal-art previews
        // Shape tint reaches the palette preview live.
        DecalDraw.DrawPreview(this, Asset, drawRect, Asset.DefaultWidthCells, Asset.DefaultHeightCells, Asset.DefaultRotation, 1f,
            Asset.PlacementTintArgb(Builder.ShapeTintArgb));
        if (!_artDrawn) LazyArtDraw.End(pt);
        // Once drawn, later redraws such as tint changes bypass the view and budget checks.
        _artDrawn = true;
        _artPending = false;
    }

    public override void _Process(double delta)
    {
        if (_artPending && LazyArtDraw.MayDraw() && LazyArtDraw.NearView(this, ref _artScroll, ref _artScrollResolved))
            QueueRedraw(); // deferred by the per-frame cap, now allowed to draw
        base._Process(delta);
    }
}
