/*
 * A horizontal strip of equal-width pressable cells that works as a segmented selector, with at
 * most one lit cell whose accent bar glides between cells. Cells are added through AddButton or
 * Choice and live in an inner container. On each sort, that container divides its width among the
 * visible cells, asks the row to pick a font size, padding and trimming that fit the widest label,
 * then places the cells on whole-pixel edges. The row draws the frame, the dividers and the lit
 * bar itself. Setting Selected starts a per-frame chase of _selPos toward the new index, which
 * switches processing off once it arrives.
 */
using System;
using System.Collections.Generic;
using Godot;
using GarleZa.UI.Hud;

namespace GarleZa.UI;

public partial class UiMergedButtonRow : Control
{
    public const float CellPaddingX = 10f;
    public const float CellPaddingTightX = 4f;

    const int MinShrinkFont = 8;

    /// <summary>
    /// This is a font step that is passed through AppTheme.FontSize to get pixels, not a pixel
    /// size. The setter clears _appliedFont so the next FitLabels rewrites every button, then asks
    /// the box to remeasure and resort.
    /// </summary>
    public int CellFontSize { get => _cellFont > 0 ? _cellFont : (AppTheme.IsCompact || AppTheme.IsMobile ? 12 : 13);
        set { if (_cellFont == value) return; _cellFont = value; _appliedFont = -1; _box.UpdateMinimumSize(); _box.QueueSort(); } }
    int _cellFont = -1;
    readonly EqualCellBox _box;
    readonly List<HudButton> _buttons = [];
    /// <summary>
    /// These fields cache the last result of FitLabels so an unchanged fit leaves the buttons
    /// alone; -1 forces the next fit to be written.
    /// </summary>
    int _appliedFont = -1;
    int _appliedPx = -1;
    float _appliedPad = -1f;
    bool _appliedTrim = false;
    int _selected = -1;
    /// <summary>
    /// The lit bar's position in cell-index units; it is fractional mid-glide and -1 until first
    /// seeded.
    /// </summary>
    float _selPos = -1f;
    /// <summary>
    /// The process frame count at the last tree entry or visibility change; a selection made in
    /// that same frame snaps instead of gliding.
    /// </summary>
    ulong _shownSince = 0;

    public float Radius { get; set; } = 2f;

    // index of the lit cell (-1 = none)
    public int Selected { get => _selected;
        set { if (_selected == value) return;
            bool wasAny = _selected >= 0;
            _selected = value;
            if (_selPos < 0 || !SelectionGlide.OnScreen(this) || _shownSince >= Godot.Engine.GetProcessFrames())
                _selPos = value; // no glide from -1, off screen, or before the first frame since shown
            // MinCellWidth depends only on whether some cell is selected, so only a switch between
            // none and some needs a relayout.
            if (wasAny != (value >= 0)) { _box.UpdateMinimumSize(); _box.QueueSort(); }
            RefreshButtonColors();
            // Starts the glide; _Process turns itself off when there is nothing left to animate.
            SetProcess(true);
            QueueRedraw(); } }

    public override void _Notification( int what )
    {
        if (what == NotificationVisibilityChanged || what == NotificationEnterTree)
            _shownSince = Godot.Engine.GetProcessFrames();
    }

    public override void _Process( double delta )
    {
        if (_selPos < 0 || _selected < 0) { SetProcess( false ); return; }
        float before = _selPos; _selPos = SelectionGlide.Chase(_selPos, _selected, delta);
        if (Mathf.Abs(_selPos - before) > 0.0001f) QueueRedraw();
        // Processing stops once the position equals the selected index.
        if (_selPos == _selected) SetProcess( false ); // settled resting state is static: stop the frame loop
    }

    public UiMergedButtonRow()
    {
        _box = new EqualCellBox { Row = this };
        AddChild( _box );
        // Minimum height is 40 before AppTheme.TouchMin adjusts it; width comes from the box's
        // minimum.
        CustomMinimumSize = AppTheme.TouchMin( new Vector2( 0f, 40f ) );
        SizeFlagsHorizontal = SizeFlags.ExpandFill;
    }

    public override void _Ready()
    {
        _box.SetAnchorsAndOffsetsPreset( LayoutPreset.FullRect );
        Resized += QueueRedraw;
        _box.SortChildren += QueueRedraw;
        // Lets a change in the box's minimum, such as a new button or a font change, reach the
        // row's own minimum size.
        _box.MinimumSizeChanged += UpdateMinimumSize;
        UpdateMinimumSize();
    }
    public override Vector2 _GetMinimumSize() => _box.GetCombinedMinimumSize();

    // the row's natural width if every label had its full size
    public float NaturalWidth { get {
        int n = VisibleCount();
        // For example, with 3 visible cells, a widest label of 50 and padding 10: ceil(50 + 20) *
        // 3 = 210.
        return n == 0 ? 0f : Mathf.Ceil( WidestLabel( CellFontSize ) + Padding() * 2f ) * n; } }

    // whether every label fits its share at the requested font, unshrunk
    public static bool LabelsFit( string[] labels, float width, int fontSize )
    {
        if (labels.Length == 0) return true;
        // Each label gets an equal share. For example, 300 wide with 3 labels gives a share of
        // 100; with padding 10 and a 1-pixel margin the room is 100 - 20 - 1 = 79.
        float room = LabelRoom( width / labels.Length );
        int px = AppTheme.FontSize( fontSize );
        for (int i = 0; i < labels.Length; i++)
            if (MeasureLabel( CellFont, labels[i], px ) > room) return false;
        return true;
    }

    static float Padding() => AppTheme.S( CellPaddingX );
    static Font CellFont => AppTheme.SansMediumFont;
    static float MeasureLabel( Font font, string text, int px )
        => Mathf.Ceil( font.GetStringSize( text, HorizontalAlignment.Left, -1, px,
            TextServer.JustificationFlag.Kashida | TextServer.JustificationFlag.WordBound ).X );

    // padding on both sides, minus at least one pixel of breathing room
    static float LabelRoom( float cellWidth ) => LabelRoom( cellWidth, Padding() );
    static float LabelRoom( float cellWidth, float padding )
        => cellWidth - padding * 2f - Mathf.Max( 1f, AppTheme.S( 1f ) );

    int VisibleCount()
    {
        int n = 0;
        for (int i = 0; i < _buttons.Count; i++) if (_buttons[i].Visible) n++;
        return n;
    }

    float WidestLabel( int fontStep ) => WidestLabelPx( AppTheme.FontSize( fontStep ) );
    float WidestLabelPx( int px )
    {
        float widest = 0f;
        for (int i = 0; i < _buttons.Count; i++)
        {
            HudButton b = _buttons[i];
            if (!b.Visible) continue;
            // Uses the button's own theme font once it is in the tree; before that, or on null,
            // CellFont stands in.
            Font f = b.IsInsideTree() ? b.GetThemeFont( "font" ) : CellFont;
            widest = Mathf.Max( widest, MeasureLabel( f ?? CellFont, b.Text, px ) );
        }
        return widest;
    }

    float MinCellWidth()
    {
        int smallest = FallbackSteps[FallbackSteps.Length - 1];
        // A selected row may trim labels to an ellipsis, so its minimum cell is just "…" at the
        // smallest fallback step. Otherwise every label must fit whole at the smaller of that step
        // and CellFontSize.
        return Mathf.Ceil( (_selected >= 0 ? MeasureLabel( CellFont, "…", AppTheme.FontSize( smallest ) )
            : WidestLabel( Math.Min( smallest, CellFontSize ) )) + Padding() * 2f );
    }

    /// <summary>
    /// Works out the font pixels, padding and overrun for the given cell width, then pushes them to
    /// every button unless they match the cached values.
    /// </summary>
    void FitLabels( float cellWidth )
    {
        float room = LabelRoom( cellWidth );
        int font = CellFontSize;
        int step = font;
        int px = AppTheme.FontSize( font );
        float padX = CellPaddingX;
        bool trim = false;
        if (WidestLabelPx( px ) > room)
        {
            // Tries the fallback steps below the current font from largest to smallest, and keeps
            // the first one whose widest label fits.
            step = -1; foreach (int s in FallbackSteps) if (s < font) { int cand = AppTheme.FontSize( s ); if (WidestLabelPx( cand ) <= room) { step = s; px = cand; break; } }
            // When no step fits, it takes the smallest step, switches to tight padding to gain
            // room, and then lowers the size one pixel at a time, but not below the size of
            // MinShrinkFont.
            if (step < 0) { step = Math.Min( font, FallbackSteps[FallbackSteps.Length - 1] ); padX = CellPaddingTightX;
                room = LabelRoom( cellWidth, AppTheme.S( padX ) );
                px = AppTheme.FontSize( step ); while (px > AppTheme.FontSize( MinShrinkFont ) && WidestLabelPx( px ) > room) px--;
                trim = WidestLabelPx( px ) > room && _selected >= 0; }
        }
        // Ellipsis trimming is on whenever a cell is selected. With no selection, labels stay
        // untrimmed even if they overflow.
        trim |= _selected >= 0;
        float pad = AppTheme.S( padX );
        if (step == _appliedFont && px == _appliedPx && pad == _appliedPad && trim == _appliedTrim) return;
        bool padChanged = pad != _appliedPad;
        _appliedFont = step; _appliedPx = px; _appliedPad = pad; _appliedTrim = trim;
        TextServer.OverrunBehavior overrun = trim ? TextServer.OverrunBehavior.TrimEllipsis : TextServer.OverrunBehavior.NoTrimming;
        for (int i = 0; i < _buttons.Count; i++)
        {
            _buttons[i].AddThemeFontSizeOverride( "font_size", px );
            _buttons[i].TextOverrunBehavior = overrun;
            // Padding is pushed to the buttons only when its scaled value has changed.
            if (padChanged) { _buttons[i].ContentPaddingX = padX; _buttons[i].RefreshContentPadding(); }
        }
    }

    /// <summary>
    /// Listed from largest to smallest; the last entry is the floor that MinCellWidth and FitLabels
    /// rely on.
    /// </summary>
    static readonly int[] FallbackSteps = [13, 12, 11];

    // the cells are a separate child container's sort: it fits the labels to the cell share,
    // then lays out its own children
    sealed partial class EqualCellBox : Container
    {
        public UiMergedButtonRow? Row;

        public override Vector2 _GetMinimumSize()
        {
            int visible = 0; float tallest = 0f;
            foreach (Node n in GetChildren())
                if (n is Control c && c.Visible) { tallest = Mathf.Max( tallest, c.GetCombinedMinimumSize().Y ); visible++; }
            // Minimum width is one minimum cell per visible child; height is the tallest visible
            // child.
            return new Vector2( (Row?.MinCellWidth() ?? 0f) * visible, tallest );
        }

        public override void _Notification( int what )
        {
            if (what != NotificationSortChildren) return;
            int visible = 0;
            foreach (Node n in GetChildren()) if (n is Control c && c.Visible) visible++;
            if (visible == 0) return;
            // snap to the pixel grid: fractional positions and sizes at mixed gui scales
            // blur lines and shift letterforms across cells
            float share = Size.X / visible;
            // Fitting runs before placement, so font changes take effect in this same sort.
            Row?.FitLabels( share );
            int i = 0;
            foreach (Node n in GetChildren())
                if (n is Control c && c.Visible)
                {   // boundary-snapped: each edge rounds from the share, the last cell ends at the box's edge
                    // For example, width 100 with 3 cells gives a share of 33.33. The edges fall
                    // at 0, 33, 67 and 100, so the widths are 33, 34 and 33 with no gaps.
                    float x1 = Mathf.Round( share * i ), x2 = i == visible - 1 ? Size.X : Mathf.Round( share * (i + 1) );
                    FitChildInRect( c, new Rect2( x1, 0, x2 - x1, Size.Y ) );
                    i++;
                }
        }
    }

    public HudButton AddButton( string text, System.Action onPressed )
    {
        var button = new HudButton
        {
            Text = text, DrawChrome = false, DrawGroupFeedback = false, NeutralGroupText = true, ContentPaddingX = CellPaddingX,
            AutowrapMode = TextServer.AutowrapMode.Off, ClipText = false,
            SizeFlagsHorizontal = SizeFlags.ExpandFill, SizeFlagsVertical = SizeFlags.ExpandFill,
        };
        button.AddThemeFontSizeOverride( "font_size", AppTheme.FontSize( CellFontSize ) );
        // A new button invalidates the cache, so the next FitLabels rewrites size, overrun and
        // padding on all buttons, including this one.
        _appliedFont = -1; _appliedPad = -1f;
        button.ButtonDown += () => button.Held = true;
        button.ButtonUp += () => button.Held = false;
        button.Pressed += onPressed.Invoke;
        _box.AddChild( button );
        _buttons.Add( button );
        RefreshButtonColors();
        // Corners are recomputed because the previous last cell has stopped being last.
        RefreshCellCorners();
        QueueRedraw();
        return button;
    }

    // per-cell corner radii (TL/TR/BR/BL): only the outer corners of the strip round, cells join flush
    void RefreshCellCorners()
    {
        int count = _buttons.Count;
        for (int i = 0; i < count; i++)
        {
            float l = i == 0 ? Radius : 0f, r = i == count - 1 ? Radius : 0f;
            // The order is TL, TR, BR, BL: the first cell rounds its left pair and the last cell
            // rounds its right pair. A lone cell rounds all four.
            _buttons[i].GroupCellCorners = new Vector4( l, r, r, l );
        }
    }

    public void SetCellTooltip( int index, string text )
    {
        // An index outside the added buttons is ignored.
        if (index >= 0 && index < _buttons.Count) _buttons[index].TooltipText = text;
    }

    void RefreshButtonColors()
    {
        for (int i = 0; i < _buttons.Count; i++) _buttons[i].GroupSelected = i == _selected;
    }

    public static UiMergedButtonRow Choice(
        string[] options, int selected, System.Action<int> onChange, bool allowReselect = false )
    {
        var row = new UiMergedButtonRow();
        for (int i = 0; i < options.Length; i++)
        {
            int idx = i;
            // Pressing the already selected cell does nothing unless allowReselect is set.
            // Otherwise it selects the cell, which starts a glide, and reports the index.
            row.AddButton( options[i], () => { if (row.Selected != idx || allowReselect) { row.Selected = idx; onChange( idx ); } } );
        }
        // The initial selection is written straight to the fields instead of through Selected.
        // This places it without a glide and without calling onChange.
        row._selected = selected;
        row._box.UpdateMinimumSize();
        row.RefreshButtonColors();
        row._selPos = selected; // seeded: no glide
        return row;
    }

    public override void _Draw()
    {
        if (Size.X < 1 || Size.Y < 1 || _buttons.Count == 0) return;
        Rect2 r = DeckChrome.Snap( this, new Rect2( Vector2.Zero, Size ) );
        Color divider = AppTheme.Rule;
        DeckChrome.Frame( this, r, AppTheme.KeyFace, divider );
        int n = _buttons.Count;
        // Divider positions are snapped in canvas space and then converted back to local space, so
        // the lines land on device pixels whatever the row's offset.
        float ox = GetGlobalTransformWithCanvas().Origin.X;
        for (int i = 1; i < n; i++)
        {
            float x = AppTheme.Deck.SnapToPixel( ox + _buttons[i].Position.X ) - ox;
            DeckChrome.VLine( this, x, r.Position.Y, r.End.Y, divider );
        }
        if (_selected < 0 || _selected >= n) return;
        // the lit bar sweeps between cells during a selection glide
        float at = Mathf.Clamp( _selPos >= 0 ? _selPos : _selected, 0f, n - 1 );
        // For example, _selPos 1.25 gives cell0 1, cell1 2 and frac 0.25, so the bar spans a
        // quarter of the way from cell 1's edges to cell 2's. At the last cell both indices match
        // and the bar rests on that cell.
        int cell0 = (int) at, cell1 = Math.Min( cell0 + 1, n - 1 );
        float frac = at - cell0;
        HudButton b0 = _buttons[cell0], b1 = _buttons[cell1];
        float sweep0 = Mathf.Lerp( b0.Position.X, b1.Position.X, frac ),
              sweep1 = Mathf.Lerp( b0.Position.X + b0.Size.X, b1.Position.X + b1.Size.X, frac );
        Rect2 r2 = DeckChrome.Snap( this, new Rect2( sweep0, 0, sweep1 - sweep0, Size.Y ) );
        // The accent bar is drawn along the bottom edge of the swept span, with a thickness chosen
        // for mobile or desktop.
        DeckChrome.LitLegend( this, r2, AppTheme.Accent, DeckChrome.SelectionBarThickness( AppTheme.IsMobile, AppTheme.S( 1 ) ), DeckChrome.BarEdge.Bottom );
    }
}
