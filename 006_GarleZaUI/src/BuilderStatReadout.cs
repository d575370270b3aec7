using Godot;
using GarleZa.UI;

namespace GarleZa.UI;

/// <summary>The Design Studio's measured-ship readout. A stat is a drafting dimension,
/// not a printed word, so it owns no plate: a small caption and a larger numeral, set at
/// physical height. An optional colored lamp stands where a togglable stat's caption
/// stands when that stat is on.</summary>
public partial class BuilderStatReadout : Control
{
    private string _caption = "";
    private string _value = "";
    private string _unit = "";
    private UiColor? _valueColor;
    private UiColor? _captionLamp;

    /// <summary>Height of the numeral and its unit, in logical px before scaling.</summary>
    private int _valueFont = 13;

    /// <summary>Height of the caption, in logical px before scaling.</summary>
    private int _captionFont = 11;

    /// <summary>Whether to draw a rule at the readout's leading edge.</summary>
    private bool _leadingRule;

    /// <summary>Whether the cursor is on this stat. The caption takes <c>TextPrimary</c>
    /// instead of <c>TextSecondary</c>.</summary>
    private bool _hovered;

    /// <summary>How each line aligns inside its own cell: <c>Center</c> centers it,
    /// anything else keeps it at the left.</summary>
    private HorizontalAlignment _align = HorizontalAlignment.Left;

    /// <summary>Widest content measured for this cell, in logical px.</summary>
    private float _heldWidth;

    public string Caption { get => _caption; set { if (_caption != value) { _caption = value; Remeasure(); } } }
    public string Value { get => _value; set { if (_value != value) { _value = value; Remeasure(); } } }
    public string Unit { get => _unit; set { if (_unit != value) { _unit = value; Remeasure(); } } }

    /// <summary><c>null</c> prints the numeral in <c>TextPrimary</c>.</summary>
    public UiColor? ValueColor { get => _valueColor; set { if (Equals(_valueColor, value)) return; _valueColor = value; QueueRedraw(); } }

    /// <summary>The lamp's color, shown after the caption while it is set; <c>null</c>
    /// prints a bare caption.</summary>
    public UiColor? CaptionLamp { get => _captionLamp; set { if (Equals(_captionLamp, value)) return; _captionLamp = value; Remeasure(); } }

    /// <summary>
    /// The held width was measured at the old size, so it is dropped first; otherwise a smaller
    /// font would keep the old, wider cell.
    /// </summary>
    public int ValueFont { get => _valueFont; set { if (_valueFont != value) { _valueFont = value; _heldWidth = 0; Remeasure(); } } }
    public int CaptionFont { get => _captionFont; set { if (_captionFont != value) { _captionFont = value; _heldWidth = 0; Remeasure(); } } }
    public bool LeadingRule { get => _leadingRule; set { if (_leadingRule != value) { _leadingRule = value; _heldWidth = 0; Remeasure(); } } }
    /// <summary>
    /// Hover and alignment change no measured width, so a redraw is enough.
    /// </summary>
    public bool Hovered { get => _hovered; set { if (_hovered != value) { _hovered = value; QueueRedraw(); } } }
    public HorizontalAlignment Align { get => _align; set { if (_align != value) { _align = value; QueueRedraw(); } } }

    public override void _Ready()
    {
        // The readout takes no mouse input; Hovered is only set from outside.
        MouseFilter = MouseFilterEnum.Ignore;
        AddToGroup("responsive_ui");
    }

    /// <summary>Drops the width the cell holds and re-measures. A breakpoint change calls
    /// this so the next size reads the new sizes.</summary>
    public void RefreshResponsiveLayout()
    {
        _heldWidth = 0;
        Remeasure();
    }

    /// <summary>Forgets the width the cell holds and re-measures.</summary>
    public void ReleaseHeldWidth()
    {
        _heldWidth = 0;
        Remeasure();
    }

    private float Inset => LeadingRule ? Mathf.Round(AppTheme.S(12)) : 0;
    private float Gap => Mathf.Round(AppTheme.S(2));

    /// <summary>Both the caption and the numeral read in the sans face.</summary>
    private static Font CaptionFace => AppTheme.SansFont;
    private static Font ValueFace => AppTheme.SansFont;

    /// <summary>The width the downscaled sizes print at: the caption and its lamp, or the
    /// numeral and its unit, whichever runs longest.</summary>
    private float ContentWidth()
    {
        int cs = AppTheme.FontSize(_captionFont);
        int ms = AppTheme.FontSize(_valueFont);
        float caption = CaptionFace.GetStringSize(_caption, HorizontalAlignment.Left, -1,
            cs, TextServer.JustificationFlag.Kashida | TextServer.JustificationFlag.WordBound).X + LampSpace(cs);
        float value = ValueFace.GetStringSize(_value, HorizontalAlignment.Left, -1,
            ms, TextServer.JustificationFlag.Kashida | TextServer.JustificationFlag.WordBound).X;
        // The unit prints at caption size, but its gap follows the value size, matching _Draw.
        if (_unit.Length > 0)
            value += UnitGap(ms) + CaptionFace.GetStringSize(_unit, HorizontalAlignment.Left, -1,
                cs, TextServer.JustificationFlag.Kashida | TextServer.JustificationFlag.WordBound).X;
        // Rounded up so a fractional width cannot clip the last glyph.
        return Mathf.Ceil(Mathf.Max(caption, value));
    }

    /// <summary>
    /// At value size 13, round(3.9) = 4 px.
    /// </summary>
    private static float UnitGap(int valueSize) => Mathf.Round(valueSize * 0.3f);

    /// <summary>The circle a stat lamp prints at; 2 px at the default 11 px caption,
    /// scaling with it on a larger caption.</summary>
    private static float LampRadius(int captionSize) => Mathf.Max(2, Mathf.Round(captionSize * 0.2f));

    /// <summary>
    /// At caption size 11 this is a gap of round(3.3) = 3 plus a diameter of 4, giving 7 px.
    /// </summary>
    private float LampSpace(int captionSize) => CaptionLamp != null ? UnitGap(captionSize) + 2 * LampRadius(captionSize) : 0;

    private void Remeasure()
    {
        // The held width only grows, so a shorter value keeps the cell at its widest measured
        // width and the layout around it stays put. Only the resets to zero let it shrink.
        _heldWidth = Mathf.Max(_heldWidth, ContentWidth());
        UpdateMinimumSize();
        QueueRedraw();
    }

    public override Vector2 _GetMinimumSize()
    {
        int cs = AppTheme.FontSize(_captionFont);
        int ms = AppTheme.FontSize(_valueFont);
        float height = AppTheme.LayoutFont(CaptionFace).GetHeight(cs) + Gap + AppTheme.LayoutFont(ValueFace).GetHeight(ms);
        return new Vector2(Inset + _heldWidth, Mathf.Ceil(height));
    }

    public override void _Draw()
    {
        int cs = AppTheme.FontSize(_captionFont);
        int ms = AppTheme.FontSize(_valueFont);
        float captionHeight = AppTheme.LayoutFont(CaptionFace).GetHeight(cs);
        float valueHeight = AppTheme.LayoutFont(ValueFace).GetHeight(ms);
        float height = captionHeight + Gap + valueHeight;
        // The two lines are centered vertically as one block and snapped to whole pixels.
        float y = Mathf.Round((Size.Y - height) * 0.5f);

        if (LeadingRule)
        {
            // The rule stops one scaled pixel short of the block's top and bottom.
            float start = Mathf.Round(y + AppTheme.S(1));
            float end = Mathf.Round(y + height - AppTheme.S(1));
            DrawRect(new Rect2(0, start, AppTheme.Deck.Hairline, end - start), AppTheme.Rule);
        }

        float left = Inset;
        float room = Size.X - left;
        // Centering works within the room right of the inset. A line wider than that room gets a
        // negative offset and starts left of the inset.
        float Start(float width) => _align == HorizontalAlignment.Center
            ? left + Mathf.Round((room - width) * 0.5f) : left;

        float captionWidth = CaptionFace.GetStringSize(_caption, HorizontalAlignment.Left, -1,
            cs, TextServer.JustificationFlag.Kashida | TextServer.JustificationFlag.WordBound).X;
        float valueWidth = ValueFace.GetStringSize(_value, HorizontalAlignment.Left, -1,
            ms, TextServer.JustificationFlag.Kashida | TextServer.JustificationFlag.WordBound).X;
        float unitWidth = _unit.Length == 0 ? 0
            : CaptionFace.GetStringSize(_unit, HorizontalAlignment.Left, -1,
                cs, TextServer.JustificationFlag.Kashida | TextServer.JustificationFlag.WordBound).X;
        float totalWidth = valueWidth + (_unit.Length == 0 ? 0 : UnitGap(ms) + unitWidth);

        float captionBaseline = y + AppTheme.LayoutFont(CaptionFace).GetAscent(cs);
        // The caption and its lamp are centered as one unit, so the lamp's space is counted here.
        float captionLeft = Start(captionWidth + LampSpace(cs));
        DrawString(CaptionFace, new Vector2(captionLeft, captionBaseline),
            _caption, HorizontalAlignment.Left, -1, cs, _hovered ? AppTheme.TextPrimary : AppTheme.TextSecondary);
        if (CaptionLamp is UiColor lamp)
        {
            float radius = LampRadius(cs);
            Vector2 center = new(
                captionLeft + captionWidth + UnitGap(cs) + radius,
                y + Mathf.Round(AppTheme.LayoutFont(CaptionFace).GetHeight(cs) * 0.5f));
            DrawCircle(center, radius, lamp, true, -1, true);
        }

        float valueBaseline = y + captionHeight + Gap + AppTheme.LayoutFont(ValueFace).GetAscent(ms);
        float valueLeft = Start(totalWidth);
        DrawString(ValueFace, new Vector2(valueLeft, valueBaseline),
            _value, HorizontalAlignment.Left, -1, ms, ValueColor ?? AppTheme.TextPrimary);
        if (_unit.Length > 0)
            DrawString(CaptionFace, new Vector2(valueLeft + valueWidth + UnitGap(ms), valueBaseline),
                _unit, HorizontalAlignment.Left, -1, cs, AppTheme.TextDim);
    }
}
