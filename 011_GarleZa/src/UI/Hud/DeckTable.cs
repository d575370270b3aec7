using System.Collections.Generic;
using Godot;
using GarleZa.Core;
using GarleZa.Core.Hud;

namespace GarleZa.UI.Hud;

/// <summary>
/// A readout table built from plain data and nothing else. Columns are registered
/// once and the rows are repainted in place, with no node per cell. <see cref="Split"/>
/// moves the header and footer bands into their own views (<see cref="HeaderView"/> and
/// <see cref="FooterView"/>), and all sizes are theme tokens, so the grid follows the
/// deck theme without a rebuild.
/// </summary>
public partial class DeckTable : Control
{
    public enum Align
    {
        Left = 0,
        Right = 1,
    }

    private sealed class Column
    {
        public string Header = "";
        public string HeaderUnit = "";
        public int FontToken = 14;
        public Align Align;
        public float MinWidth;
        public float ValueWidth;
        public float UnitWidth;
        public float HeaderWidth;
        // A bar column carries its own width and fills the cell rather than a text:
        // SetCell never sees it, SetBar does.
        public bool IsBar;
        public float BarWidth;
        public float X, Width;
    }

    private sealed class Cell
    {
        public string Text = "";
        public string Unit = "";
        public Color Color = AppTheme.Deck.Ink;
        // The width this cell's text needs, cached so a steady repaint measures nothing.
        public float TextWidth;
        public float UnitWidth;
        // Bar fill on a 0-to-1 scale, and the fill color.
        public float Fraction;
        // What the last draw showed, so an unchanged bar is not redrawn.
        public float DrawnFraction = float.NaN;
    }

    private sealed class Row
    {
        public Cell[] Cells = [];
        public Color Marker = Colors.Transparent;
        // An icon drawn at the row's start.
        public Texture2D? Icon;
    }

    private const float RowIconSize = 20f;

    private readonly List<Column> _columns = [];
    private readonly List<Row> _rows = [];
    /// <summary>
    /// The number of rows in use; _rows may hold more.
    /// </summary>
    private int _rowCount;
    private int _footerFrom = -1;
    private bool _showHeader = true;
    /// <summary>
    /// Compared against AppTheme.Deck.Revision; the cell widths are rebuilt whenever the two
    /// differ.
    /// </summary>
    private int _measuredRevision = -1;
    // The natural size, set by _GetMinimumSize and read by PlaceColumns.
    private Vector2 _natural;
    private bool _hasRowIcons;

    private DeckTablePart? _headerView;
    private DeckTablePart? _footerView;
    private bool _split;
    private float _partsOffsetX;
    /// <summary>
    /// NaN equals nothing, itself included, so the first SyncParts after a split always redraws the
    /// parts.
    /// </summary>
    private float _partsLayoutKey = float.NaN;

    /// <summary>The bar's floor, design space: within this wide the bar gives nothing
    /// back, and the shortfall is taken from the gaps around it.</summary>
    private const float MinBarDesign = 18f;

    /// <summary>The column that takes the width beyond the natural one; with none, the
    /// columns sit flush right.</summary>
    public int StretchColumn { get; set; } = -1;
    public bool Markers { get; set; }

    private bool _compact;
    /// <summary>Columns may be squeezed below their natural widths when the table is
    /// handed less than fits: bars give back down to their floor and the gaps shrink.</summary>
    public bool Compact
    {
        get => _compact;
        set
        {
            if (_compact == value) return;
            _compact = value;
            UpdateMinimumSize();
            QueueRedraw();
        }
    }

    public bool ShowHeader
    {
        get => _showHeader;
        set
        {
            if (_showHeader == value) return;
            _showHeader = value;
            UpdateMinimumSize();
            QueueRedraw();
        }
    }

    // From here on rows belong to the footer. -1 means a single-band table.
    public int FooterFrom
    {
        get => _footerFrom;
        set
        {
            if (_footerFrom == value) return;
            _footerFrom = value;
            UpdateMinimumSize();
            QueueRedraw();
            // The footer view's height depends on where the footer starts.
            _footerView?.UpdateMinimumSize();
            _footerView?.QueueRedraw();
        }
    }

    public int RowCount => _rowCount;

    /// <summary>The view that draws the header band while the table is split.</summary>
    public Control HeaderView => _headerView ??= new DeckTablePart(this, false) { Name = "Header" };

    /// <summary>The view that draws the footer band while the table is split.</summary>
    public Control FooterView => _footerView ??= new DeckTablePart(this, true) { Name = "Footer" };

    /// <summary>Hands the header and footer bands to their views; the table keeps the body rows.</summary>
    public bool Split
    {
        get => _split;
        set
        {
            if (_split == value) return;
            _split = value;
            UpdateMinimumSize();
            QueueRedraw();
            _headerView?.UpdateMinimumSize();
            _footerView?.UpdateMinimumSize();
            _headerView?.QueueRedraw();
            _footerView?.QueueRedraw();
        }
    }

    /// <summary>The horizontal scroll the parts draw with.</summary>
    public float PartsOffsetX
    {
        get => _partsOffsetX;
        set
        {
            // Only the parts scroll; the table's own canvas is left as it is.
            if (_partsOffsetX == value) return;
            _partsOffsetX = value;
            _headerView?.QueueRedraw();
            _footerView?.QueueRedraw();
        }
    }

    private static float RowGapPx => AppTheme.Deck.S(2f);
    /// <summary>
    /// A FooterFrom of -1, or one at or past the row count, yields the row count, meaning no footer
    /// rows. With 5 rows and FooterFrom 7 this gives 5, and HasFooter is false.
    /// </summary>
    private int FooterStart => _footerFrom < 0 || _footerFrom >= _rowCount ? _rowCount : _footerFrom;
    private bool HasFooter => FooterStart < _rowCount;

    /// <summary>The header band's height: the header line and its rule, zero without
    /// a header.</summary>
    private float HeaderBand => _showHeader ? LineHeight - RowGapPx + RuleBand : 0f;
    /// <summary>The rows above the footer; without a footer the last row's gap is
    /// dropped.</summary>
    private float BodyRowsHeight => !HasFooter
        ? Mathf.Max(0f, _rowCount * LineHeight - (_rowCount > 0 ? RowGapPx : 0f))
        : FooterStart * LineHeight;
    /// <summary>The footer band: its rule and rows, less the last row's gap.</summary>
    private float FooterBand => HasFooter
        ? RuleBand + (_rowCount - FooterStart) * LineHeight - RowGapPx
        : 0f;

    /// <summary>The table's whole height, bands included.</summary>
    public float FullHeight
    {
        get
        {
            if (_measuredRevision != AppTheme.Deck.Revision) Remeasure();
            return Mathf.Ceil(Mathf.Max(0f, HeaderBand + BodyRowsHeight + FooterBand));
        }
    }

    /// <summary>The header and footer bands together.</summary>
    public float BandsHeight
    {
        get
        {
            if (_measuredRevision != AppTheme.Deck.Revision) Remeasure();
            return HeaderBand + FooterBand;
        }
    }

    /// <summary>The rule's room (5px at the native scale, <see cref="AppTheme.Deck"/>.S
    /// of it), counted into the header and footer bands.</summary>
    private static float RuleBand => AppTheme.Deck.S(5f);
    /// <summary>
    /// Each line carries its own 2-pixel gap below the text; the bands subtract RowGapPx where no
    /// row follows. At scale 1 with a font height of 16, a line is 18.
    /// </summary>
    private static float LineHeight => AppTheme.LayoutFont(AppTheme.HudFont).GetHeight(AppTheme.Deck.FontSize(14)) + AppTheme.Deck.S(2f);

    /// <summary>The height a part's view should take; zero when the table is not
    /// split.</summary>
    internal float PartHeight(bool footer) => !_split ? 0f : !footer ? HeaderBand : FullHeight - HeaderBand - BodyRowsHeight;

    /// <summary>Draws the header or footer band onto a part's canvas.</summary>
    internal void DrawPart(CanvasItem target, bool footer)
    {
        if (!_split) return;
        if (_measuredRevision != AppTheme.Deck.Revision) Remeasure();
        // The columns are placed again here because a part may draw before the table's own _Draw
        // has placed them.
        PlaceColumns();
        // The parts scroll with the table's horizontal offset.
        target.DrawSetTransform(new Vector2(-_partsOffsetX, 0f));
        float y = LineHeight, ascent = AppTheme.LayoutFont(AppTheme.HudFont).GetAscent(AppTheme.Deck.FontSize(14));
        if (!footer)
        {
            if (!_showHeader) return;
            float baseline = Mathf.Round(ascent);
            foreach (var c in _columns) DrawHeader(target, c, baseline);
            // The header line is a line minus the row gap tall, and the rule is centred in the
            // band below it, matching the undivided draw.
            Rule(target, y - RowGapPx + RuleBand * 0.5f);
            return;
        }
        if (!HasFooter) return;
        // Raised half a gap like the footer rule in _Draw, so the rule sits at the same height
        // whether the table is split or not.
        Rule(target, RuleBand * 0.5f - RowGapPx * 0.5f);
        float t = RuleBand;
        for (int r = FooterStart; r < _rowCount; r++) { DrawRow(target, r, t, y, ascent); t += y; }
    }

    /// <summary>Redraws the parts when the table's width or column layout moved, since
    /// a redraw of the table does not reach them. Only split: undivided the body draws
    /// it all.</summary>
    private void SyncParts()
    {
        if (!_split) return;
        var size = Size;
        float key = size.X;
        // The width and every column's X and Width are folded into one number, so a single compare
        // decides whether the parts must redraw.
        foreach (var c in _columns) key = key * 1.0001f + c.X * 3f + c.Width;
        if (key == _partsLayoutKey) return;
        _partsLayoutKey = key;
        _headerView?.QueueRedraw();
        _footerView?.QueueRedraw();
    }

    /// <summary>Wake whatever part owns a row: the footer's while its band is handed
    /// away, else the table's own canvas.</summary>
    private void Dirty(int row)
    {
        // Rows kept from a shrink are not drawn, so changes to them wake nothing.
        if (row >= _rowCount) return;
        // While split, footer rows live on the footer view's canvas, so redrawing the table would
        // not show their change.
        if (_split && row >= FooterStart) _footerView?.QueueRedraw(); else QueueRedraw();
    }

    public override void _Ready()
    {
        // A resize moves the columns, so it gets a redraw; the table ignores the mouse.
        MouseFilter = MouseFilterEnum.Ignore;
        Resized += QueueRedraw;
    }

    // Subscribed only while in the tree, so a table out of the tree is not redrawn by the theme.
    public override void _EnterTree() => AppTheme.Deck.Changed += OnDeckChanged;
    public override void _ExitTree() => AppTheme.Deck.Changed -= OnDeckChanged;

    private void OnDeckChanged()
    {
        // The size follows the font too, so the host's min size is recomputed.
        _measuredRevision = -1;
        UpdateMinimumSize();
        QueueRedraw();
        _headerView?.QueueRedraw();
    }

    /// <summary>Registers a column; cell text and color are set per row later.
    /// Returns the column's index.</summary>
    public int AddColumn(string header, string headerUnit = "", Align align = Align.Right, float minWidth = 0f, int fontToken = 14)
    {
        _columns.Add(new Column { Header = header, HeaderUnit = headerUnit, Align = align, MinWidth = minWidth, FontToken = fontToken });
        _measuredRevision = -1;
        UpdateMinimumSize();
        return _columns.Count - 1;
    }

    /// <summary>A column rendered as a filled horizontal bar, `width` design pixels wide.
    /// Its cells are filled via <see cref="SetBar"/>, never <see cref="SetCell"/>.
    /// `header` labels the bar's lane in the header band.</summary>
    public int AddBarColumn(float width, string header = "")
    {
        _columns.Add(new Column { Header = header, IsBar = true, BarWidth = width, Align = Align.Left });
        _measuredRevision = -1;
        UpdateMinimumSize();
        return _columns.Count - 1;
    }

    /// <summary>Re-labels a registered column.</summary>
    public void SetHeader(int column, string header, string unit)
    {
        var c = _columns[column];
        if (c.Header == header && c.HeaderUnit == unit) return;
        c.Header = header;
        c.HeaderUnit = unit;
        _measuredRevision = -1;
        UpdateMinimumSize();
        QueueRedraw();
        _headerView?.QueueRedraw();
        _footerView?.QueueRedraw();
    }

    /// <summary>Sizes the row store and reserves its height. Growth adds rows;
    /// shrinking keeps the leftover rows for reuse.</summary>
    public void SetRowCount(int count)
    {
        while (_rows.Count < count)
        {
            // Each row gets one cell per column registered so far, and DrawRow reads a cell for
            // every column, so register all columns before the first SetRowCount.
            var cells = new Cell[_columns.Count];
            for (int i = 0; i < cells.Length; i++) cells[i] = new Cell();
            _rows.Add(new Row { Cells = cells });
        }
        if (_rowCount == count) return;
        _rowCount = count;
        UpdateMinimumSize();
        QueueRedraw();
        _footerView?.UpdateMinimumSize();
        _footerView?.QueueRedraw();
    }

    public void SetCell(int row, int column, string text, string unit, Color color)
    {
        var cell = _rows[row].Cells[column];
        bool changed = cell.Text != text || cell.Unit != unit;
        if (!changed && cell.Color == color) return;
        if (changed)
        {
            cell.Text = text;
            cell.Unit = unit;
            // One face for every glyph in the table, the digits and the units alike.
            var col = _columns[column];
            cell.TextWidth = Measure(AppTheme.HudFont, ValueSize(col), text);
            cell.UnitWidth = Measure(AppTheme.HudFont, UnitSize, unit);
            // Widths only grow here; a column narrows again only when Remeasure runs after a theme
            // revision or a column or header change.
            if (Grow(col, cell)) UpdateMinimumSize();
        }
        cell.Color = color;
        Dirty(row);
    }

    /// <summary>Updates a row's lead icon. Giving a row its first one widens the
    /// gutter and turns the markers on.</summary>
    public void SetRowIcon(int row, Texture2D? icon)
    {
        if (_rows[row].Icon == icon) return;
        _rows[row].Icon = icon;
        // Once set, the wider icon gutter stays on, even after every icon is cleared.
        if (icon != null && !_hasRowIcons)
        {
            _hasRowIcons = true;
            // The Markers property does not update the minimum size itself, hence the call below.
            Markers = true;
            UpdateMinimumSize();
        }
        Dirty(row);
    }

    public void SetBar(int row, int column, float fraction, Color color)
    {
        var cell = _rows[row].Cells[column];
        // NaN and infinities become 0, then the value is clamped, so 1.3 draws as a full bar and
        // -0.2 as an empty track.
        fraction = Mathf.Clamp(float.IsFinite(fraction) ? fraction : 0f, 0f, 1f);
        // A redraw is queued only for a new color, a bar never drawn, or a move of at least 0.01
        // from the drawn fill. The fraction is stored either way: drawn 0.500, set 0.505 gives no
        // redraw, but the next repaint for any other reason shows 0.505.
        bool changed = cell.Color != color || float.IsNaN(cell.DrawnFraction) || Mathf.Abs(cell.DrawnFraction - fraction) >= 0.01f;
        cell.Fraction = fraction;
        cell.Color = color;
        if (changed) Dirty(row);
    }

    /// <summary>A full-height colored bar at the row's left edge.</summary>
    public void SetMarker(int row, Color color)
    {
        var r = _rows[row];
        if (r.Marker == color) return;
        r.Marker = color;
        Dirty(row);
    }

    // --- Measuring / geometry ---
    private static float ColumnGap => AppTheme.Deck.S(12f);
    private static float UnitGap => AppTheme.Deck.S(4f);
    private static int LabelSize => AppTheme.Deck.FontSize(12);
    private static int UnitSize => AppTheme.Deck.FontSize(11);
    private static int ValueSize(Column c) => AppTheme.Deck.FontSize(c.FontToken);
    // Where the first column starts past the left edge: room for the marker bar, or
    // for the row icon.
    private float MarkerGutter => AppTheme.Deck.S(_hasRowIcons ? 32f : 8f);

    private static float Measure(Font font, int size, string text) =>
        text.Length == 0 ? 0f : font.GetStringSize(text, HorizontalAlignment.Left, -1f, size).X;

    private bool Grow(Column c, Cell cell)
    {
        bool grew = false;
        if (cell.TextWidth > c.ValueWidth) { c.ValueWidth = cell.TextWidth; grew = true; }
        if (cell.UnitWidth > c.UnitWidth) { c.UnitWidth = cell.UnitWidth; grew = true; }
        return grew;
    }

    private void Remeasure()
    {
        _measuredRevision = AppTheme.Deck.Revision;
        foreach (var c in _columns)
        {
            c.ValueWidth = 0f;
            c.UnitWidth = 0f;
            c.HeaderWidth = Measure(AppTheme.HudFont, LabelSize, c.Header) + (c.HeaderUnit.Length > 0 ? UnitGap + Measure(AppTheme.HudFont, UnitSize, c.HeaderUnit) : 0f);
        }
        // Every stored row is measured, including rows past RowCount, so text left in a hidden row
        // still widens its column.
        foreach (var r in _rows)
            for (int i = 0; i < r.Cells.Length && i < _columns.Count; i++)
            {
                var cell = r.Cells[i];
                cell.TextWidth = Measure(AppTheme.HudFont, ValueSize(_columns[i]), cell.Text);
                cell.UnitWidth = Measure(AppTheme.HudFont, UnitSize, cell.Unit);
                Grow(_columns[i], cell);
            }
    }

    /// <summary>
    /// A bar column takes its scaled width or its header, whichever is wider. A text column takes
    /// the widest of value plus gap plus unit, the header, and the scaled MinWidth: value 30, unit
    /// 10 and gap 4 give 44, and a 50-wide header makes it 50.
    /// </summary>
    private float NaturalWidth(Column c) =>
        c.IsBar ? Mathf.Max(AppTheme.Deck.S(c.BarWidth), c.HeaderWidth)
        : Mathf.Ceil(Mathf.Max(Mathf.Max(c.ValueWidth + (c.UnitWidth > 0 ? UnitGap + c.UnitWidth : 0f), c.HeaderWidth), AppTheme.Deck.S(c.MinWidth)));

    /// <summary>Row r's top and bottom edges in this table's own height, the header
    /// band and the footer's rule band counted.</summary>
    public (float Top, float Bottom) RowSpan(int row)
    {
        float line = LineHeight;
        // The header's own band, and none when there is none: the tuple must equal
        // the drawn rows, not one band above them.
        float top = HeaderBand + row * line;
        // Footer rows sit below the footer's rule band.
        if (HasFooter && row >= FooterStart) top += RuleBand;
        return (top, top + line);
    }

    public override Vector2 _GetMinimumSize()
    {
        if (_measuredRevision != AppTheme.Deck.Revision) Remeasure();
        float width = Markers ? MarkerGutter : 0f;
        // Gaps go only between columns. Three 40-wide columns with gap 12 and gutter 8 give 8 +
        // 120 + 24 = 152.
        for (int i = 0; i < _columns.Count; i++) width += NaturalWidth(_columns[i]) + (i > 0 ? ColumnGap : 0f);
        // Split, the bands belong to their views and the table holds only the body.
        float height = _split ? BodyRowsHeight : Mathf.Ceil(Mathf.Max(0f, HeaderBand + BodyRowsHeight + FooterBand));
        // PlaceColumns measures its shortfall and spare width against this natural size, even in
        // compact mode, so it relies on _GetMinimumSize having run since the last change.
        _natural = new Vector2(Mathf.Ceil(width), height);
        if (!_compact) return _natural;
        return new Vector2(Mathf.Ceil((float)HudTableFit.Narrowest(width, BarSlack(), Mathf.Max(0, _columns.Count - 1), ColumnGap)), _natural.Y);
    }

    // What the bars can give back before they reach their floors.
    private float BarSlack()
    {
        float slack = 0f;
        foreach (var c in _columns)
            if (c.IsBar) slack += Mathf.Max(0f, NaturalWidth(c) - BarFloor(c));
        return slack;
    }

    /// <summary>
    /// The floor never drops below the header label, so squeezing never clips the header.
    /// </summary>
    private static float BarFloor(Column c) => Mathf.Max(AppTheme.Deck.S(MinBarDesign), c.HeaderWidth);

    private void PlaceColumns()
    {
        float x = Markers ? MarkerGutter : 0f;
        // This is the spare width beyond the natural size, and zero when the table is squeezed.
        float slack = Mathf.Max(0f, Size.X - _natural.X);
        float gap = ColumnGap;
        float barKeep = 1f;
        if (_compact && Size.X < _natural.X)
        {
            float barSlack = BarSlack();
            var (barTake, squeezedGap) = HudTableFit.Compress(_natural.X - Size.X, barSlack, Mathf.Max(0, _columns.Count - 1), gap);
            gap = (float)squeezedGap;
            // Every bar keeps the same share of its room above its floor. With slack 40 and take
            // 10, barKeep is 0.75, and a bar of natural width 60 with floor 20 is drawn 20 + 40 *
            // 0.75 = 50 wide.
            barKeep = barSlack > 0f ? 1f - (float)barTake / barSlack : 1f;
        }
        for (int i = 0; i < _columns.Count; i++)
        {
            var c = _columns[i];
            if (i > 0) x += gap;
            c.X = x;
            float width = NaturalWidth(c);
            if (c.IsBar && barKeep < 1f)
            {
                // The floor can exceed the natural width when the bar width scales below
                // MinBarDesign; Min stops the squeeze from widening such a bar.
                float floor = Mathf.Min(width, BarFloor(c));
                width = floor + (width - floor) * barKeep;
            }
            c.Width = width + (i == StretchColumn ? slack : 0f);
            x += c.Width;
        }
        // Without a stretch column the spare width goes to the left.
        if (StretchColumn < 0 && slack > 0f)
            foreach (var c in _columns) c.X += slack;
    }

    public override void _Draw()
    {
        if (_measuredRevision != AppTheme.Deck.Revision) Remeasure();
        PlaceColumns();
        SyncParts();
        float line = LineHeight, ascent = AppTheme.LayoutFont(AppTheme.HudFont).GetAscent(AppTheme.Deck.FontSize(14));
        float y = 0f;
        // While split, the body stops at the footer, because the footer view draws those rows.
        int bodyEnd = _split ? FooterStart : _rowCount;
        if (_showHeader && !_split)
        {
            float baseline = Mathf.Round(y + ascent);
            foreach (var c in _columns) DrawHeader(this, c, baseline);
            y += line - RowGapPx;
            Rule(this, y + RuleBand * 0.5f);
            y += RuleBand;
        }
        for (int r = 0; r < bodyEnd; r++)
        {
            // This matches only in the undivided table, since split the loop ends before
            // FooterStart. A FooterFrom of -1 never matches.
            if (r == _footerFrom)
            {
                Rule(this, y + RuleBand * 0.5f - RowGapPx * 0.5f);
                y += RuleBand;
            }
            DrawRow(this, r, y, line, ascent);
            y += line;
        }
    }

    private void DrawRow(CanvasItem target, int r, float y, float line, float ascent)
    {
        var row = _rows[r];
        float baseline = Mathf.Round(y + ascent);
        if (row.Marker.A > 0f)
            target.DrawRect(DeckChrome.Snap(target, new Rect2(0f, y - AppTheme.Deck.S(1f), AppTheme.Deck.S(2f), line)), row.Marker);
        if (row.Icon is { } icon)
        {
            // The icon is capped at the line height minus 2, so a small font also shrinks it.
            float size = Mathf.Min(AppTheme.Deck.S(RowIconSize), line - AppTheme.Deck.S(2f));
            target.DrawTextureRect(icon, DeckChrome.Snap(target, new Rect2(AppTheme.Deck.S(6f), y + (line - size) * 0.5f, size, size)), false);
        }
        for (int i = 0; i < _columns.Count; i++)
        {
            var c = _columns[i];
            var cell = row.Cells[i];
            if (c.IsBar) DrawBar(target, c, cell, y, line);
            else DrawCell(target, c, cell, baseline);
        }
    }

    private void Rule(CanvasItem target, float y)
    {
        // Snapped against the canvas so the hairline lands on a whole pixel.
        Vector2 origin = target.GetGlobalTransformWithCanvas().Origin;
        // Converted to canvas space, snapped, then converted back, so the hairline lands on a
        // whole pixel of the screen.
        float snapped = AppTheme.Deck.SnapToPixel(origin.Y + y) - origin.Y;
        // The span runs to the table's own width even when drawn onto a part's canvas.
        DeckChrome.HLine(target, Markers ? MarkerGutter : 0f, Size.X, snapped, AppTheme.Deck.Line);
    }

    private void DrawHeader(CanvasItem target, Column c, float baseline)
    {
        if (c.Header.Length == 0 && c.HeaderUnit.Length == 0) return;
        Font font = AppTheme.HudFont;
        float unitWidth = c.HeaderUnit.Length > 0 ? Measure(font, UnitSize, c.HeaderUnit) : 0f;
        float labelWidth = Measure(font, LabelSize, c.Header);
        float total = labelWidth + (unitWidth > 0f ? UnitGap + unitWidth : 0f);
        float x = c.Align == Align.Right ? c.X + c.Width - total : c.X;
        target.DrawString(font, new Vector2(Mathf.Round(x), baseline), c.Header, HorizontalAlignment.Left, -1f, LabelSize, AppTheme.Deck.Label);
        if (unitWidth > 0f)
            target.DrawString(font, new Vector2(Mathf.Round(x + labelWidth + UnitGap), baseline), c.HeaderUnit, HorizontalAlignment.Left, -1f, UnitSize, AppTheme.Deck.Unit);
    }

    private void DrawCell(CanvasItem target, Column c, Cell cell, float baseline)
    {
        if (cell.Text.Length == 0 && cell.Unit.Length == 0) return;
        Font font = AppTheme.HudFont;
        // The lane is sized by the column's widest unit, so values line up even in cells that have
        // no unit.
        float unitLane = c.UnitWidth > 0f ? UnitGap + c.UnitWidth : 0f;
        float textX, unitX;
        if (c.Align == Align.Right)
        {
            // Values right-align against the column's unit lane.
            float valueEnd = c.X + c.Width - unitLane;
            textX = valueEnd - cell.TextWidth;
            unitX = valueEnd + UnitGap;
        }
        else
        {
            textX = c.X;
            // Units start past the column's widest value, so they line up down the column.
            unitX = c.X + c.ValueWidth + UnitGap;
        }
        target.DrawString(font, new Vector2(Mathf.Round(textX), baseline), cell.Text, HorizontalAlignment.Left, -1f, ValueSize(c), cell.Color);
        if (cell.Unit.Length > 0)
            target.DrawString(font, new Vector2(Mathf.Round(unitX), baseline), cell.Unit, HorizontalAlignment.Left, -1f, UnitSize, AppTheme.Deck.Unit);
    }

    private void DrawBar(CanvasItem target, Column c, Cell cell, float y, float line)
    {
        // The fraction is recorded as drawn here, not in SetBar, so the 0.01 test there compares
        // against what is on screen. Many small steps therefore add up until they cross the
        // threshold, and then trigger a redraw.
        cell.DrawnFraction = cell.Fraction;
        float height = AppTheme.Deck.SnapToPixel(AppTheme.Deck.S(6f));
        // The lane leaves out the row gap, so the bar centres on the text area.
        float lane = line - AppTheme.Deck.S(2f);
        Rect2 track = DeckChrome.Snap(target, new Rect2(c.X, y + (lane - height) * 0.5f, c.Width, height));
        target.DrawRect(track, AppTheme.Deck.Track);
        if (cell.Fraction > 0f)
            target.DrawRect(new Rect2(track.Position, new Vector2(Mathf.Max(AppTheme.Deck.Hairline, track.Size.X * cell.Fraction), track.Size.Y)), cell.Color);
    }
}
