using System;
using Godot;
using static Godot.Control;
using GarleZa.Core.Bodies;

namespace GarleZa.UI;

// Sliders that shift every palette colour of a world together by a shared hue turn and
// saturation and brightness amounts, relative to the colours the planet paints with now.
internal static class PaletteShiftControl
{
    private const string SliderScene = "res://scenes/engine_lab_slider_row.tscn";

    // Saturation and brightness are model fractions shown as percentages.
    private const float PercentToLevel = 0.01f;

    private const string HueRow = "Hue";
    private const string SaturationRow = "Saturation";
    private const string BrightnessRow = "Brightness";

    // Each slider pushes its value into the session and reports the change on every edit.
    public static VBoxContainer Build(PaletteShiftSession session, Action changed, Action reset,
        Action<bool> dragging)
    {
        var box = new VBoxContainer { Name = "ShiftAllColors", SizeFlagsHorizontal = SizeFlags.ExpandFill };
        box.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(8f)));
        box.AddChild(UiKit.SectionLabel(Loc.T("SHIFT ALL COLORS")));
        box.AddChild(UiKit.BodyLabel(Loc.T("Turns every palette color together, starting from what the planet paints with now."),
            12, AppTheme.TextSecondary));

        AddSlider(box, HueRow, Loc.T("Hue (degrees)"), -180, 180, session.HueDegrees,
            v => { session.HueDegrees = v; changed(); }, dragging);
        AddSlider(box, SaturationRow, Loc.T("Saturation (percent)"), -100, 100,
            session.Saturation / PercentToLevel, v => { session.Saturation = v * PercentToLevel; changed(); }, dragging);
        AddSlider(box, BrightnessRow, Loc.T("Brightness (percent)"), -100, 100,
            session.Brightness / PercentToLevel, v => { session.Brightness = v * PercentToLevel; changed(); }, dragging);

        box.AddChild(UiKit.OutlinedButton(Loc.T("RESET COLORS"), reset, LucideIcons.Undo));
        return box;
    }

    // Moves the sliders to the session's values without firing their change handlers.
    public static void Refresh(Node box, PaletteShiftSession session)
    {
        Show(box, HueRow, session.HueDegrees);
        Show(box, SaturationRow, session.Saturation / PercentToLevel);
        Show(box, BrightnessRow, session.Brightness / PercentToLevel);
    }

    public static void SetEditable(Node box, bool editable)
    {
        foreach (string name in RowNames)
        {
            var row = box.GetNodeOrNull<EngineLabSliderRow>(name);
            if (row != null) row.SetEditable(editable);
        }
    }

    private static readonly string[] RowNames = { HueRow, SaturationRow, BrightnessRow };

    private static void Show(Node box, string name, double value)
    {
        if (box.GetNodeOrNull<EngineLabSliderRow>(name) is { } row && row.Value != value)
            row.SetValueNoSignal(value);
    }

    // A slider row in whole steps that reports when a drag gesture starts and ends.
    private static void AddSlider(Container parent, string name, string label, float min, float max,
        double value, Action<double> edited, Action<bool> dragging)
    {
        var row = GD.Load<PackedScene>(SliderScene).Instantiate<EngineLabSliderRow>();
        row.Name = name;
        row.LabelText = label;
        row.Minimum = min;
        row.Maximum = max;
        row.Step = 1;
        bool active = false;
        row.Ready += () =>
        {
            row.SetValueNoSignal(value);
            row.Slider.GestureStarted += () => { if (!active) { active = true; dragging(true); } };
            row.Slider.GestureEnded += () => { if (active) { active = false; dragging(false); } };
        };
        row.Edited += edited;
        parent.AddChild(row);
    }
}
