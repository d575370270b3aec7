/*
 * Draws a right-aligned row of square pips whose count is Steps; the first Lit pips are filled in
 * Color and the rest are drawn as outlines in the theme's rule color. Pip size and gap are scaled
 * by the theme and rounded, and any change to a property or to the theme triggers a redraw, plus a
 * minimum-size update when the size changes.
 */
using System;
using Godot;

namespace GarleZa.UI;

/// <summary>A run of fixed-size squares that light up one at a time as a bar fills.</summary>
public partial class ResourcePips : Control
{
    private const float PipSize = 7f;
    private const float PipGap = 3f;

    private int _steps = 3;
    private int _lit;
    private UiColor _color = AppTheme.TextPrimary;

    public int Steps
    {
        get => _steps;
        set
        {
            // At least one pip is always drawn, so Steps set to zero or a negative value becomes
            // 1.
            value = Math.Max(1, value);
            if (value == _steps)
                return;
            _steps = value;
            UpdateMinimumSize();
            QueueRedraw();
        }
    }

    public int Lit
    {
        get => _lit;
        set
        {
            // Lit is not clamped: a value of zero or below leaves every pip unlit, and a value at
            // or above Steps lights all of them.
            if (value == _lit)
                return;
            _lit = value;
            QueueRedraw();
        }
    }

    public UiColor Color
    {
        get => _color;
        set
        {
            if (value == _color)
                return;
            _color = value;
            QueueRedraw();
        }
    }

    public override void _Ready()
    {
        MouseFilter = MouseFilterEnum.Ignore;
        SizeFlagsVertical = SizeFlags.ShrinkCenter;
        SizeFlagsHorizontal = SizeFlags.ShrinkEnd;
    }

    public override void _Notification(int what)
    {
        if (what == NotificationThemeChanged)
        {
            UpdateMinimumSize();
            QueueRedraw();
        }
    }

    public override Vector2 _GetMinimumSize()
    {
        var pip = Mathf.Round(AppTheme.S(PipSize));
        var gap = Mathf.Round(AppTheme.S(PipGap));
        // At a scale of 1 with 3 steps, the width is 3*7 + 2*3 = 27 and the height is 7.
        return new Vector2(_steps * pip + (_steps - 1) * gap, pip);
    }

    public override void _Draw()
    {
        var pip = Mathf.Round(AppTheme.S(PipSize));
        var gap = Mathf.Round(AppTheme.S(PipGap));
        var y = Mathf.Round((Size.Y - pip) * 0.5f);
        // Subtracting the row width from the control width right-aligns the pips, to match the
        // ShrinkEnd flag.
        var left = Mathf.Round(Size.X - (_steps * pip + (_steps - 1) * gap));
        Color lit = _color, unlit = AppTheme.RuleStrong;
        for (var i = 0; i < _steps; i++)
        {
            var rect = new Rect2(left + i * (pip + gap), y, pip, pip);
            if (i < _lit)
                DrawRect(rect, lit);
            else
                DrawRect(rect.Grow(-0.5f), unlit, false, 1f);
        }
    }
}
