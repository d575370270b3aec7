using Godot;
using System.Collections.Generic;

namespace GarleZa.UI.Hud;

/// <summary>A fixed display grid: one label column, one right-aligned value
/// column, and one aligned unit column. Unlike a plain GridContainer, every row draws its own
/// label, value, and unit, so a hidden unit or flush text consumes space through its measured
/// slot instead of collapsing the label-value-unit rhythm.</summary>
public partial class DeckReadoutGrid : Control
{
    public float MinValueWidth { get; set; } = 48f;
    public float MinUnitWidth { get; set; }
    public float MinLabelWidth { get; set; }

    /// <summary>True: a hidden (<see cref="Row.ReserveSpace"/>) row still occupies its slot,
    /// blank, so every panel's rows keep one vertical rhythm. False: hidden rows collapse.
    /// Defaults to <see cref="AppTheme.UseDesktopFlightHud"/>.</summary>
    public bool StableRows { get; set; } = AppTheme.UseDesktopFlightHud;

    public int RowCount => _rows.Count;

    private readonly List<Row> _rows = new();
    private float _labelColumn;
    private float _valueColumn;
    private float _unitColumn;
    private int _visibleCount; // keeps GetMinimumSize O(1) as rows commit every frame
    private int _measuredRevision = -1;

    // Rows that would reach below this global Y are not drawn, so the grid is cut on a
    // whole-row boundary. Rows are laid equal-height from the Control's top.
    // +Infinity (the default) disables it.
    private float _coverTop = float.PositiveInfinity;
    public float CoveredFromGlobalY
    {
        get => _coverTop;
        set
        {
            if (_coverTop == value) return;
            _coverTop = value;
            QueueRedraw();
        }
    }

    /// <summary>How much vertical space the visible rows would draw: each row is one line,
    /// FLOORED to whole rows by CoveredFromGlobalY — exactly the count <see cref="_Draw"/>
    /// renders.</summary>
    public float DrawnRowsHeight()
    {
        float content = 0f;
        for (int i = 0; i < _rows.Count; i++)
            if (HasSpace(_rows[i])) content += LineHeight;
        if (float.IsPositiveInfinity(_coverTop)) return content;

        // A cut above the control's top makes avail negative, so the result is 0.
        float avail = _coverTop - GetGlobalRect().Position.Y;
        float line = LineHeight;
        float acc = 0f;
        foreach (var row in _rows)
        {
            if (!HasSpace(row)) continue;
            // This must stay identical to the cut test in _Draw.
            if (acc + line > avail + 0.5f) break;
            acc += line;
        }
        return acc;
    }

    /// <summary>
    /// Mouse input passes through to controls beneath the readout.
    /// </summary>
    public override void _Ready() => MouseFilter = MouseFilterEnum.Ignore;

    /// <summary>
    /// The handler is removed on exit, so a detached grid neither remeasures nor stays referenced
    /// by the theme.
    /// </summary>
    public override void _EnterTree() => AppTheme.Deck.Changed += OnDeckChanged;
    public override void _ExitTree() => AppTheme.Deck.Changed -= OnDeckChanged;

    // Every open readout remeasures and redraws the moment a deck setting changes.
    private void OnDeckChanged() => Remeasure();

    /// <summary>A <paramref name="dim"/> row's label reads in the dimmer unit shade; an
    /// <paramref name="ellipsis"/> row's value too wide for its column is cut with a trailing
    /// ellipsis instead of widening the grid.</summary>
    public int AddRow(string label, bool reserveSpace = true, bool dim = false, bool ellipsis = false)
    {
        var row = new Row { Label = label, ReserveSpace = reserveSpace, Dim = dim, Ellipsis = ellipsis };
        _rows.Add(row);
        Measure(row);
        // New rows start Visible, so they always count here.
        _visibleCount++;
        GrowColumns(row);
        UpdateMinimumSize();
        QueueRedraw();
        // The index stays valid until Clear, because rows are only appended.
        return _rows.Count - 1;
    }

    public void Clear()
    {
        if (_rows.Count == 0) return;
        _rows.Clear();
        _visibleCount = 0;
        _labelColumn = _valueColumn = _unitColumn = 0f;
        UpdateMinimumSize();
        QueueRedraw();
    }

    public void SetLabel(int index, string label)
    {
        var row = _rows[index];
        // An unchanged label skips both measuring and the redraw.
        if (row.Label == label) return;
        row.Label = label;
        row.LabelWidth = TextWidth(AppTheme.HudFont, LabelSize, label);
        if (HasSpace(row)) GrowColumns(row);
        QueueRedraw();
    }

    public void SetValue(int index, string value, string unit, Color valueColor)
        => Set(index, value, unit, valueColor, unit.Length == 0);

    public void SetText(int index, string text, Color color) => Set(index, text, "", color, true);

    private void Set(int index, string value, string unit, Color valueColor, bool flush)
    {
        var row = _rows[index];
        bool measureDirty = row.Value != value || row.Unit != unit || row.Flush != flush;
        if (!measureDirty && row.ValueColor == valueColor) return;

        if (measureDirty)
        {
            row.Value = value;
            row.Unit = unit;
            row.Flush = flush;
            row.ValueWidth = TextWidth(AppTheme.HudFont, ValueSize, value);
            row.UnitWidth = TextWidth(AppTheme.HudFont, UnitSize, unit);
            // A row without a slot keeps its new widths but leaves the columns alone until it gets
            // a slot again.
            if (HasSpace(row)) GrowColumns(row);
        }
        // Only a changed colour or text dirties the canvas; identical frame-to-frame text
        // stays a no-op instead of repainting the deck every frame.
        row.ValueColor = valueColor;
        if (row.Visible) QueueRedraw();
    }

    /// <summary>Recolour a collapsed or unchanged value row without re-measuring text.</summary>
    public void SetValueColor(int index, Color valueColor)
    {
        var row = _rows[index];
        if (row.ValueColor == valueColor) return;
        row.ValueColor = valueColor;
        if (row.Visible) QueueRedraw();
    }

    public void SetRowVisible(int index, bool visible)
    {
        var row = _rows[index];
        if (row.Visible == visible) return;
        row.Visible = visible;
        _visibleCount += visible ? 1 : -1;
        // A row regaining its slot may be wider than the current columns, since edits made while
        // it had no slot did not grow them. Columns only grow here; they shrink only in Clear or a
        // full remeasure.
        if (HasSpace(row)) GrowColumns(row);
        UpdateMinimumSize();
        QueueRedraw();
    }

    public bool IsRowVisible(int index) => _rows[index].Visible;

    // ---- theme metrics ----
    private static int LabelSize => AppTheme.Deck.FontSize(12);
    private static int ValueSize => AppTheme.Deck.FontSize(14);
    private static int UnitSize => AppTheme.Deck.FontSize(11);
    // One line per row: the value font's height plus a scaled gap.
    private static float LineHeight => AppTheme.LayoutFont(AppTheme.HudFont).GetHeight(ValueSize) + AppTheme.Deck.S(2f);

    /// <summary>
    /// An empty string measures 0 without querying the font.
    /// </summary>
    private static float TextWidth(Font font, int size, string text)
        => text.Length == 0 ? 0f : font.GetStringSize(text, fontSize: size).X;

    /// <summary>The text as is when it fits the room, else cut to the longest head that fits with a trailing ellipsis.</summary>
    private static string Fit(Font font, int size, string text, float room)
    {
        if (TextWidth(font, size, text) <= room) return text;
        for (int n = text.Length - 1; n > 0; n--)
        {
            string cut = text[..n].TrimEnd() + "…";
            if (TextWidth(font, size, cut) <= room) return cut;
        }
        return "…";
    }

    private static void Measure(Row row)
    {
        Font font = AppTheme.HudFont;
        row.LabelWidth = TextWidth(font, LabelSize, row.Label);
        row.ValueWidth = TextWidth(font, ValueSize, row.Value);
        row.UnitWidth = TextWidth(font, UnitSize, row.Unit);
    }

    private void Remeasure()
    {
        _labelColumn = _valueColumn = _unitColumn = 0f;
        foreach (var row in _rows)
        {
            Measure(row);
            if (HasSpace(row)) GrowColumns(row, notify: false);
        }
        // Recording the revision lets the next _GetMinimumSize skip its own remeasure.
        _measuredRevision = AppTheme.Deck.Revision;
        UpdateMinimumSize();
        QueueRedraw();
    }

    private void GrowColumns(Row row, bool notify = true)
    {
        bool grew = false;
        float labelWidth = Mathf.Max(row.LabelWidth, AppTheme.Deck.S(MinLabelWidth));
        if (labelWidth > _labelColumn) { _labelColumn = labelWidth; grew = true; }

        float minValueWidth = AppTheme.Deck.S(MinValueWidth);
        // A flush row spans both the value and unit columns, so only the part wider than the gap
        // plus unit column widens the value column. For example, a flush width of 100 with a unit
        // column of 20 and a gap of 4 needs 76.
        float valueWidth = row.Ellipsis ? minValueWidth
            : Mathf.Max(row.Flush ? row.ValueWidth - (_unitColumn > 0f ? AppTheme.Deck.S(4f) + _unitColumn : 0f) : row.ValueWidth, minValueWidth);
        if (valueWidth > _valueColumn) { _valueColumn = valueWidth; grew = true; }

        float unitWidth = Mathf.Max(row.UnitWidth, AppTheme.Deck.S(MinUnitWidth));
        if (unitWidth > _unitColumn) { _unitColumn = unitWidth; grew = true; }

        if (grew && notify) UpdateMinimumSize();
    }

    public override Vector2 _GetMinimumSize()
    {
        // Deck changes that arrive before the Changed handler runs are caught here by comparing
        // revisions.
        if (_measuredRevision != AppTheme.Deck.Revision) RemeasureQuietly();

        // Label, a gap of 16, and value are always counted; the gap of 4 and the unit column only
        // when any unit is present. For example, 60 + 16 + 48 + 4 + 20 = 148.
        float width = _labelColumn + AppTheme.Deck.S(16f) + _valueColumn + (_unitColumn > 0f ? AppTheme.Deck.S(4f) + _unitColumn : 0f);
        int rows = _visibleCount;
        if (StableRows)
        {
            rows = 0;
            foreach (var row in _rows) if (HasSpace(row)) rows++;
        }
        // The last row's trailing gap is not counted. For example, 3 rows with a line of 20 and a
        // gap of 2 give 3 × 20 − 2 = 58.
        float height = rows == 0 ? 0f : rows * LineHeight - AppTheme.Deck.S(2f);
        return new Vector2(Mathf.Ceil(width), Mathf.Ceil(height));
    }

    /// <summary>
    /// This is the same pass as Remeasure, but without UpdateMinimumSize or QueueRedraw, because it
    /// runs inside the size query.
    /// </summary>
    private void RemeasureQuietly()
    {
        _labelColumn = _valueColumn = _unitColumn = 0f;
        foreach (var row in _rows)
        {
            Measure(row);
            if (HasSpace(row)) GrowColumns(row, notify: false);
        }
        _measuredRevision = AppTheme.Deck.Revision;
    }

    public override void _Draw()
    {
        Font font = AppTheme.HudFont;
        float coverageTop = float.IsPositiveInfinity(_coverTop) ? float.PositiveInfinity : _coverTop - GetGlobalRect().Position.Y;
        int labelSize = LabelSize;
        int valueSize = ValueSize;
        int unitSize = UnitSize;
        float line = LineHeight;
        float baseline = AppTheme.LayoutFont(font).GetAscent(valueSize);
        // Without units every value column ends at the panel edge. With units, the
        // value column keeps a small gap before the fixed-width unit column.
        float unitColumnRight = _unitColumn > 0f ? Size.X - _unitColumn : Size.X + AppTheme.Deck.S(4f);
        // With no unit column, unitColumnRight sits one gap past the edge, so this lands exactly
        // on Size.X.
        float valueColumnRight = unitColumnRight - AppTheme.Deck.S(4f);
        float y = 0f;
        foreach (var row in _rows)
        {
            if (!HasSpace(row)) continue;
            // The half-pixel slack lets a row ending within 0.5 of the cut still draw.
            // DrawnRowsHeight uses the same test, so its height matches what is drawn.
            if (y + line > coverageTop + 0.5f) return; // container clip handles the rest
            // Whole pixels for crisp labels under fractional stretch factors.
            float baselineY = Mathf.Round(y + baseline);

            DrawString(font, new Vector2(0f, baselineY), row.Label, fontSize: labelSize,
                modulate: row.Dim ? AppTheme.Deck.Unit : AppTheme.Deck.Label);
            if (!row.Visible)
            {
                // A hidden row that keeps its slot shows a short horizontal hairline dash
                // at the panel's right edge, raised from the baseline.
                float dashY = Mathf.Round(baselineY - AppTheme.LayoutFont(font).GetAscent(valueSize) * 0.35f);
                // The dash is 7 scaled pixels wide, ending at the right edge, and sits 0.35 of the
                // ascent above the baseline.
                DrawLine(new Vector2(Size.X - AppTheme.Deck.S(7f), dashY),
                         new Vector2(Size.X, dashY),
                         AppTheme.Deck.Unit, AppTheme.Deck.Hairline);
                y += line;
                continue;
            }
            float valueRight = row.Flush ? Size.X : valueColumnRight;
            string value = row.Value;
            float valueWidth = row.ValueWidth;
            if (row.Ellipsis)
            {
                // The value may use the room right of the label column and its gap, no more.
                value = Fit(font, valueSize, value, Mathf.Max(0f, valueRight - _labelColumn - AppTheme.Deck.S(16f)));
                if (!ReferenceEquals(value, row.Value)) valueWidth = TextWidth(font, valueSize, value);
            }
            float valueX = valueRight - valueWidth;
            DrawString(font, new Vector2(Mathf.Round(valueX), baselineY), value,
                fontSize: valueSize, modulate: row.ValueColor);
            if (row.Unit.Length > 0)
            {
                DrawString(font, new Vector2(Mathf.Round(unitColumnRight), baselineY), row.Unit, fontSize: unitSize,
                    modulate: AppTheme.Deck.Unit);
            }
            y += line;
        }
    }

    /// <summary>The global rect of a drawn row, or null when the row is hidden or out of range.</summary>
    public Rect2? RowGlobalRect(int index)
    {
        // A hidden row returns null even when it keeps a blank slot. The offset counts every slot
        // above the row, and the cover cut is not applied.
        if (index < 0 || index >= _rows.Count || !_rows[index].Visible) return null;
        float y = 0f;
        for (int i = 0; i < index; i++)
            if (HasSpace(_rows[i])) y += LineHeight;
        return new Rect2(GetGlobalRect().Position + new Vector2(0f, y), new Vector2(Size.X, LineHeight));
    }

    private bool HasSpace(Row row) => row.Visible || (StableRows && row.ReserveSpace);

    private sealed class Row
    {
        public string Label = "";
        public string Value = "";
        public string Unit = "";
        public Color ValueColor = AppTheme.Deck.Ink;
        public bool Visible = true;
        public bool ReserveSpace = true;
        public bool Dim;
        public bool Ellipsis;
        public bool Flush;
        public float LabelWidth, ValueWidth, UnitWidth;
    }
}
