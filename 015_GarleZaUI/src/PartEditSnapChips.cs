/*
 * Offers two ways to pick a snap step from PartEditSnap.Steps: an inline row of chip buttons and a
 * popup radio menu. Both label steps with ChipLabel and mark the current step by comparing within
 * 1e-9 rather than by exact equality. Each reports the picked step through onChange. The chip row
 * re-marks its own chips on a press, while the popup frees itself after a pick or when hidden.
 */
using System;
using System.Collections.Generic;
using Godot;
using static Godot.Control;

namespace GarleZa.UI;

// The step-snap chips the body-feature modals share: one chip per snap step, with FREE
// for no snapping.
internal static class PartEditSnapChips
{
    private const float ChipMinWidth = 40;

    private const float ChipPadding = 6;

    /// <summary>
    /// Any step at or below zero reads as FREE; other steps are formatted as degrees.
    /// </summary>
    public static string ChipLabel(double step) => step <= 0 ? Loc.T("FREE") : Loc.F("%f°", step);

    // An inline chip row with every step as its own button, so switching step is one press.
    public static HFlowContainer Build(double current, Action<double> onChange)
    {
        var row = new HFlowContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        int gap = Mathf.RoundToInt(AppTheme.S(4f));
        row.AddThemeConstantOverride("h_separation", gap);
        row.AddThemeConstantOverride("v_separation", gap);
        // Every Pressed handler captures this list, so each press sees all the chips once the loop
        // has finished.
        var chips = new List<Button>(PartEditSnap.Steps.Length);
        for (int i = 0; i < PartEditSnap.Steps.Length; i++)
        {
            double step = PartEditSnap.Steps[i];
            var chip = UiKit.Chip(ChipLabel(step), Math.Abs(step - current) < 1e-9, null, ChipPadding);
            chip.CustomMinimumSize = new Vector2(AppTheme.S(ChipMinWidth), AppTheme.TouchMin(new Vector2(0, 36)).Y);
            chip.SizeFlagsHorizontal = SizeFlags.ExpandFill;
            chip.TooltipText = step <= 0 ? Loc.T("No snapping") : Loc.F("Snap to %f°", step);
            chips.Add(chip);
            chip.Pressed += () =>
            {
                // Only chips whose step matches the pressed step stay pressed, whatever toggle
                // state the press itself left.
                for (int j = 0; j < chips.Count; j++)
                    chips[j].ButtonPressed = Math.Abs(PartEditSnap.Steps[j] - step) < 1e-9;
                onChange(step);
            };
            row.AddChild(chip);
        }
        return row;
    }

    // A popup menu of the steps, opened just below the anchor.
    public static void ShowPopup(Control anchor, double current, Action<double> onChange)
    {
        var menu = new PopupMenu();
        for (int i = 0; i < PartEditSnap.Steps.Length; i++)
        {
            double step = PartEditSnap.Steps[i];
            // Item ids are the step indices, so IdPressed can index Steps directly.
            menu.AddRadioCheckItem(ChipLabel(step), i);
            menu.SetItemChecked(i, Math.Abs(step - current) < 1e-9);
        }
        menu.IdPressed += id =>
        {
            onChange(PartEditSnap.Steps[(int)id]);
            menu.QueueFree();
        };
        // Hiding without a pick also frees the menu; the validity check skips a menu that is no
        // longer valid.
        menu.PopupHide += () => { if (GodotObject.IsInstanceValid(menu)) menu.QueueFree(); };
        anchor.AddChild(menu);
        Vector2 origin = anchor.GetScreenPosition();
        // The menu opens at the anchor's lower-left corner in screen coordinates.
        menu.Popup(new Rect2I((int)origin.X, (int)(origin.Y + anchor.Size.Y), 0, 0));
    }
}
