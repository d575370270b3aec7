/*
 * A Godot control that lets the user pick an opaque color by dragging over a saturation/value
 * square and a hue selector. The hue selector is either a vertical strip right of the square or a
 * ring around it. State is a hue in degrees plus saturation and value in 0..1. SetArgb fills that
 * state from a packed color, and Argb packs it back with alpha 255. _Draw paints the square, then
 * the strip or ring, then the markers. _GuiInput picks the drag target on press, and Apply turns
 * each pointer position into new values, redraws and raises ColorChanged.
 */
using System;
using Godot;
using GarleZa.Core.Rocket.Decal.Paint;

namespace GarleZa.UI;

/// <summary>A hue ring or strip with a saturation/value square - the drag-to-pick
/// color source. Picked colors are opaque.</summary>
public sealed partial class HsvColorArea : Control
{
    public enum Shape { Square, Wheel }

    /// <summary>
    /// A 20 by 20 grid gives 400 gradient quads for the square; the strip uses 36 bands of 10
    /// degrees and the ring 90 segments of 4 degrees.
    /// </summary>
    private const int SvGrid = 20;
    private const int HueSteps = 36;
    private const int RingSteps = 90;
    /// <summary>
    /// The ring's inner radius is 0.84 of its outer radius.
    /// </summary>
    private const float RingThicknessFraction = 0.16f;

    /// <summary>
    /// Hue is kept in degrees; Apply caps it at 0.9999 * 360 = 359.964 so it stays below 360.
    /// </summary>
    private double _hue;
    private double _saturation = 1;
    private double _value = 1;

    /// <summary>
    /// Both flags are set on press and cleared on release; Apply checks _dragHue first.
    /// </summary>
    private bool _dragSv;
    private bool _dragHue;
    private Shape _shape;

    public event Action? ColorChanged;

    public Shape Layout
    {
        get => _shape;
        set
        {
            // Returning early avoids a redraw when the layout is unchanged.
            if (_shape == value)
            {
                return;
            }

            _shape = value;
            QueueRedraw();
        }
    }

    /// <summary>Width of the hue stripe (square layout).</summary>
    public float HueStripWidth => AppTheme.S(22f);

    public float Gap => AppTheme.S(8f);

    public HsvColorArea()
    {
        MouseFilter = MouseFilterEnum.Stop;
        FocusMode = FocusModeEnum.None;
        CustomMinimumSize = AppTheme.Size(200, 150);
        AddToGroup("drag_scroll_opt_out");
    }

    public uint Argb => PaintColor.FromHsv(_hue, _saturation, _value, 255);

    public void SetArgb(uint argb, bool keepHueWhenGrey = true)
    {
        (double h, double s, double v) = PaintColor.ToHsv(argb);
        // A grey has saturation near zero, so its hue carries no information; keeping the old hue
        // means moving from white back toward color resumes the previous hue.
        if (!keepHueWhenGrey || s > 0.000001)
        {
            _hue = h;
        }

        _saturation = s;
        _value = v;
        QueueRedraw();
    }

    private Rect2 SvRect
    {
        get
        {
            if (_shape == Shape.Wheel)
            {
                (Vector2 center, float radius) = Ring();
                // The square is fitted inside the ring's inner circle: 0.7071 puts its corners on
                // that circle and 0.94 adds a margin. For radius 100: 100 * 0.84 * 0.7071 * 0.94 ≈
                // 55.8, a square about 112 wide centred on the control.
                float half = radius * (1f - RingThicknessFraction) * 0.7071f * 0.94f;
                return new Rect2(center - new Vector2(half, half), new Vector2(half * 2f, half * 2f));
            }

            // In square layout the area left of the strip and gap is used, held at 1 or more so
            // later divisions stay finite.
            float width = Mathf.Max(1f, Size.X - HueStripWidth - Gap);
            return new Rect2(0, 0, width, Mathf.Max(1f, Size.Y));
        }
    }

    private Rect2 HueRect => new(Size.X - HueStripWidth, 0, HueStripWidth, Mathf.Max(1f, Size.Y));

    private (Vector2 Center, float Radius) Ring()
    {
        // The ring fills half the smaller side, centred in the control.
        float radius = Mathf.Max(1f, Mathf.Min(Size.X, Size.Y) * 0.5f);
        return (Size * 0.5f, radius);
    }

    public override void _Draw()
    {
        Rect2 area = SvRect;
        // Godot's Color.FromHsv takes hue in 0..1, so degrees are divided by 360.
        float hue01 = (float)(_hue / 360.0);

        Color Sv(float saturation, float value) => Color.FromHsv(hue01, saturation, value, 1f);

        // Filled colored cells - DrawRect can't carry per-corner color, so the
        // saturation/value plane is tessellated into quads.
        float cellW = area.Size.X / SvGrid;
        float cellH = area.Size.Y / SvGrid;
        Vector2[] quad = new Vector2[4];
        Color[] quadColors = new Color[4];
        for (int row = 0; row < SvGrid; row++)
        {
            for (int col = 0; col < SvGrid; col++)
            {
                float x = area.Position.X + col * cellW;
                float y = area.Position.Y + row * cellH;
                quad[0] = new Vector2(x, y);
                quad[1] = new Vector2(x + cellW, y);
                quad[2] = new Vector2(x + cellW, y + cellH);
                quad[3] = new Vector2(x, y + cellH);
                // Columns map to saturation from left to right, and rows map to value from 1 at
                // the top to 0 at the bottom. Each corner gets its own color so DrawPolygon
                // interpolates across the cell.
                quadColors[0] = Sv(col / (float)SvGrid, 1f - row / (float)SvGrid);
                quadColors[1] = Sv((col + 1) / (float)SvGrid, 1f - row / (float)SvGrid);
                quadColors[2] = Sv((col + 1) / (float)SvGrid, 1f - (row + 1) / (float)SvGrid);
                quadColors[3] = Sv(col / (float)SvGrid, 1f - (row + 1) / (float)SvGrid);
                DrawPolygon(quad, quadColors);
            }
        }

        DrawRect(area, AppTheme.WithA(AppTheme.TextPrimary, 0.35f), false, 1f);

        if (_shape == Shape.Wheel)
        {
            // The quad and color arrays are reused as scratch buffers by the strip and ring
            // painters.
            DrawRing(quad, quadColors);
        }
        else
        {
            DrawStrip(quad, quadColors);
        }

        // Saturation/value selector - a concentric white/black ring, always visible.
        Vector2 svTarget = new(
            area.Position.X + (float)_saturation * area.Size.X,
            area.Position.Y + (float)(1.0 - _value) * area.Size.Y);
        float selector = AppTheme.S(7f);
        // The black stroke under a thinner white one keeps the marker visible on light and dark
        // colors. Its position uses the same mapping as Apply: saturation along X, and value
        // inverted along Y.
        DrawArc(svTarget, selector, 0f, Mathf.Tau, 32, Colors.Black, 3f);
        DrawArc(svTarget, selector, 0f, Mathf.Tau, 32, Colors.White, 1.5f);

        if (_shape == Shape.Wheel)
        {
            (Vector2 center, float radius) = Ring();
            float inner = radius * (1f - RingThicknessFraction);
            // Hue 0 points straight up, and hue grows clockwise because screen Y points down; hue
            // 90 gives angle 0, pointing right.
            float angle = (float)(_hue / 360.0 * Mathf.Tau) - Mathf.Pi / 2f;
            Vector2 dir = new(Mathf.Cos(angle), Mathf.Sin(angle));
            // The marker line crosses the whole ring band and extends 2 pixels past each edge.
            DrawLine(center + dir * (inner - 2f), center + dir * (radius + 2f), Colors.Black, 4f);
            DrawLine(center + dir * (inner - 2f), center + dir * (radius + 2f), Colors.White, 1.5f);
        }
        else
        {
            Rect2 strip = HueRect;
            // Hue runs from 0 at the top of the strip to 360 at the bottom, the same mapping Apply
            // uses.
            float hueY = strip.Position.Y + (float)(_hue / 360.0) * strip.Size.Y;
            Rect2 bar = new(strip.Position.X - 2, hueY - 2, strip.Size.X + 4, 4);
            DrawRect(bar, Colors.Black, false, 3f);
            DrawRect(bar, Colors.White, false, 1.5f);
        }
    }

    private void DrawStrip(Vector2[] pts, Color[] cols)
    {
        Rect2 strip = HueRect;
        // Each band blends between two adjacent hues, so the last band ends back at red.
        float step = strip.Size.Y / HueSteps;
        for (int i = 0; i < HueSteps; i++)
        {
            float y = strip.Position.Y + i * step;
            Color a = Color.FromHsv(i / (float)HueSteps, 1f, 1f);
            Color b = Color.FromHsv((i + 1) / (float)HueSteps, 1f, 1f);
            pts[0] = new Vector2(strip.Position.X, y);
            pts[1] = new Vector2(strip.End.X, y);
            pts[2] = new Vector2(strip.End.X, y + step);
            pts[3] = new Vector2(strip.Position.X, y + step);
            cols[0] = a;
            cols[1] = a;
            cols[2] = b;
            cols[3] = b;
            DrawPolygon(pts, cols);
        }

        DrawRect(strip, AppTheme.WithA(AppTheme.TextPrimary, 0.35f), false, 1f);
    }

    private void DrawRing(Vector2[] pts, Color[] cols)
    {
        (Vector2 center, float radius) = Ring();
        float inner = radius * (1f - RingThicknessFraction);
        for (int i = 0; i < RingSteps; i++)
        {
            // The same minus-quarter-turn offset as the marker and Apply keeps the painted hues
            // aligned with picking.
            float a0 = i / (float)RingSteps * Mathf.Tau - Mathf.Pi / 2f;
            float a1 = (i + 1) / (float)RingSteps * Mathf.Tau - Mathf.Pi / 2f;
            Color ca = Color.FromHsv(i / (float)RingSteps, 1f, 1f);
            Color cb = Color.FromHsv((i + 1) / (float)RingSteps, 1f, 1f);
            Vector2 d0 = new(Mathf.Cos(a0), Mathf.Sin(a0));
            Vector2 d1 = new(Mathf.Cos(a1), Mathf.Sin(a1));
            pts[0] = center + d0 * inner;
            pts[1] = center + d0 * radius;
            pts[2] = center + d1 * radius;
            pts[3] = center + d1 * inner;
            cols[0] = ca;
            cols[1] = ca;
            cols[2] = cb;
            cols[3] = cb;
            DrawPolygon(pts, cols);
        }

        DrawArc(center, radius, 0f, Mathf.Tau, 96, AppTheme.WithA(AppTheme.TextPrimary, 0.35f), 1f);
        DrawArc(center, inner, 0f, Mathf.Tau, 96, AppTheme.WithA(AppTheme.TextPrimary, 0.35f), 1f);
    }

    public override void _GuiInput(InputEvent @event)
    {
        // Only the left button starts or ends a drag.
        if (@event is InputEventMouseButton b && b.ButtonIndex == MouseButton.Left)
        {
            if (b.Pressed)
            {
                // Hue is tested first, and a press outside both targets returns without accepting,
                // so the event passes on.
                if (HitsHue(b.Position))
                {
                    _dragHue = true;
                }
                else if (SvRect.Grow(AppTheme.S(6f)).HasPoint(b.Position))
                {
                    // The square's hit area is grown by 6 scaled pixels so its edges are easy to
                    // grab; Apply clamps the result back inside.
                    _dragSv = true;
                }
                else
                {
                    return;
                }

                // Applying on press lets a single click change the color without any motion.
                Apply(b.Position);
            }
            else
            {
                // Any left release ends both drags, even outside the control.
                _dragHue = false;
                _dragSv = false;
            }

            AcceptEvent();
        }
        else if (@event is InputEventMouseMotion m && (_dragHue || _dragSv))
        {
            // Motion events keep arriving while dragging even past the control's edges; Apply
            // clamps such positions.
            Apply(m.Position);
            AcceptEvent();
        }
    }

    private bool HitsHue(Vector2 pos)
    {
        if (_shape == Shape.Wheel)
        {
            (Vector2 center, float radius) = Ring();
            // The accepted band runs from 0.92 of the inner radius to 6 scaled pixels past the
            // outer edge; for radius 100 that is about 77.3 to 106.
            float distance = (pos - center).Length();
            float inner = radius * (1f - RingThicknessFraction);
            // Generous ring band so the wheel is reachable without pixel-hunting.
            return distance >= inner * 0.92f && distance <= radius + AppTheme.S(6f);
        }

        return HueRect.HasPoint(pos);
    }

    private void Apply(Vector2 pos)
    {
        if (_dragHue)
        {
            if (_shape == Shape.Wheel)
            {
                (Vector2 center, _) = Ring();
                Vector2 d = pos - center;
                // Atan2 gives minus pi to pi with 0 to the right. Adding a quarter turn puts 0 at
                // the top, and negatives are wrapped. A pointer straight left gives pi plus pi/2,
                // which is 270 degrees.
                float angle = Mathf.Atan2(d.Y, d.X) + Mathf.Pi / 2f;
                if (angle < 0f)
                {
                    angle += Mathf.Tau;
                }

                _hue = Math.Clamp(angle / Mathf.Tau, 0.0, 0.9999) * 360.0;
            }
            else
            {
                Rect2 strip = HueRect;
                // The divisor is held at 1 or more so a collapsed strip cannot divide by zero.
                _hue = Math.Clamp((pos.Y - strip.Position.Y) / Math.Max(strip.Size.Y, 1f), 0.0, 0.9999) * 360.0;
            }
        }
        else if (_dragSv)
        {
            Rect2 area = SvRect;
            _saturation = Math.Clamp((pos.X - area.Position.X) / Math.Max(area.Size.X, 1f), 0f, 1f);
            // Value is inverted so the top of the square is full brightness.
            _value = 1f - Math.Clamp((pos.Y - area.Position.Y) / Math.Max(area.Size.Y, 1f), 0f, 1f);
        }

        QueueRedraw();
        // Only pointer input reaches this point, so SetArgb changes the color without raising
        // ColorChanged.
        ColorChanged?.Invoke();
    }
}
