using Godot;

namespace GarleZa.UI;

/// <summary>Map-precision gizmo: a 3x3 square grid drawn above a two-tone caption — the value in
/// <see cref="AppTheme.TextPrimary"/>, the unit in <see cref="AppTheme.TextSecondary"/>. Free precision
/// dims the grid.</summary>
public partial class BuilderPrecisionLegend : Control
{
    private string _value = "";
    private string _unit = "";
    private bool _free;
    public override void _Ready()
    {
        MouseFilter = MouseFilterEnum.Ignore;
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect); // full-rect anchors so the legend follows the button as it resizes
    }
    public void Set(string value, string unit, bool free)
    {
        // Returns early on unchanged input so the legend is not redrawn.
        if (_value == value && _unit == unit && _free == free)
        {
            return;
        }
        _value = value;
        _unit = unit;
        _free = free;
        QueueRedraw();
    }

    public override void _Draw()
    {
        var bold = AppTheme.HudBoldFont;
        var regular = AppTheme.HudFont;
        int fontSize = AppTheme.FontSize(11);
        var inkAll = AppTheme.TextPrimary;
        // The disabled check comes before light mode, so a disabled button's dimming wins over the
        // light-mode accent.
        if (GetParent() is Button { Disabled: true })
            inkAll = AppTheme.DisabledColor(AppTheme.TextPrimary); // a disabled parent button dims the legend
        else if (AppTheme.IsLightMode) inkAll = AppTheme.Accent;
        // The cell is whole pixels, 34% of the shorter side but at least S(10). For example, 60x48
        // gives 16.32, rounded to 16.
        float cell = Mathf.Round(Mathf.Max(AppTheme.S(10), Mathf.Min(Size.X, Size.Y) * 0.34f));
        float gap = Mathf.Round(AppTheme.S(3));
        // Centers the grid, gap and label as one block. For example, (48 - 16 - 3 - 15) * 0.5 = 7.
        float gridTop = AppTheme.LayoutFont(bold).GetHeight(fontSize) is var labelHeight ? Mathf.Round((Size.Y - cell - gap - labelHeight) * 0.5f) : 0f;
        float gridLeft = Mathf.Round((Size.X - cell) * 0.5f);
        float grid = AppTheme.Deck.Hairline;
        // Free precision draws the grid at 0.35 alpha instead of 0.75.
        var gridColor = AppTheme.WithA(inkAll, _free ? 0.35f : 0.75f);
        for (int i = 0; i <= 3; i++)
        {
            // Lines fall at 0, cell/3, 2*cell/3 and cell, each rounded to whole pixels.
            float at = Mathf.Round(cell * i / 3f);
            // Last lines inset by the stroke width so they stay inside the cell
            DrawRect(new Rect2(gridLeft + at - (i == 3 ? grid : 0f), gridTop, grid, cell), gridColor);
            DrawRect(new Rect2(gridLeft, gridTop + at - (i == 3 ? grid : 0f), cell, grid), gridColor);
        }
        float valueWidth = bold.GetStringSize(_value, HorizontalAlignment.Left, -1, fontSize).X;
        // No spacing is added when there is no unit.
        float space = _unit.Length > 0 ? Mathf.Round(AppTheme.S(2)) : 0f;
        float unitWidth = _unit.Length > 0 ? regular.GetStringSize(_unit, HorizontalAlignment.Left, -1, fontSize).X : 0f;
        // Value, space and unit are centered together as one line.
        float lineLeft = Mathf.Round((Size.X - valueWidth - space - unitWidth) * 0.5f);
        // Adding the ascent puts the top of the text one gap below the grid.
        float baseline = gridTop + cell + gap + AppTheme.LayoutFont(bold).GetAscent(fontSize);
        DrawString(bold, new Vector2(lineLeft, baseline), _value, HorizontalAlignment.Left, -1, fontSize, inkAll);
        if (_unit.Length > 0)
        {
            DrawString(regular, new Vector2(lineLeft + valueWidth + space, baseline), _unit, HorizontalAlignment.Left,
                -1, fontSize, AppTheme.IsLightMode ? AppTheme.Accent : AppTheme.TextSecondary);
        }
    }
}

public static class BuilderRocketInfoDialog
{
    /// <summary>The portrait content-height fraction of the borderless rocket info modal.</summary>
    private const float PortraitContentHeightFraction = 0.8f;

    /// <summary>Opens the rocket info modal on parent; a backdrop tap closes it.</summary>
    public static UiModal Open(Godot.Node parent)
    {
        var modal = UiModal.Open(parent, GarleZa.Loc.T("ROCKET INFO"), 520f, portraitContentHeightFraction: PortraitContentHeightFraction);
        modal.CloseOnBackdropTap = true;
        return modal;
    }
}
