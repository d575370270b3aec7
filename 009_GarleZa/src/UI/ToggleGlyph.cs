/*
 * Animates and draws a toggle's check box. Each frame it eases two 0–1 values toward the owner's
 * pressed and hover state, redraws while they change, and stops processing once both settle.
 * Drawing fits a square box to the shorter side, places it by the owner's text and box side, and
 * blends fill, stroke and tick by those values. After processing stops, only Wake restarts it, so
 * later state changes animate only once Wake is called.
 */
using Godot;

namespace GarleZa.UI;

/// <summary>
/// Draws a toggle's check box; Owner_ supplies its text placement and pressed/hover state.
/// </summary>
public partial class ToggleGlyph : Control
{
    public UiToggle Owner_;

    float _onT;
    float _hoverT;

    public void Wake() => SetProcess(true);

    public override void _Ready()
    {
        MouseFilter = MouseFilterEnum.Ignore;
        ShowBehindParent = true;

        SetProcess(true);
        // Starts at the current pressed state, so the first frame does not animate it; hover
        // always starts at 0.
        _onT = Owner_?.ButtonPressed == true ? 1f : 0f;
    }

    public override void _Process(double delta)
    {
        bool pressed = Owner_?.ButtonPressed == true;
        bool hovered = Owner_?.IsHovered() == true;

        float on = _onT, hover = _hoverT;
        // At these rates the pressed value crosses 0 to 1 in 0.1 s and the hover value in 0.125 s.
        _onT = Mathf.MoveToward(_onT, pressed ? 1f : 0f, (float)delta * 10f);
        _hoverT = Mathf.MoveToward(_hoverT, hovered ? 1f : 0f, (float)delta * 8f);

        if (Mathf.Abs(_onT - on) > 0.001f || Mathf.Abs(_hoverT - hover) > 0.001f)
            QueueRedraw();
        else if (Mathf.IsEqualApprox(_onT, pressed ? 1f : 0f)
                 && Mathf.IsEqualApprox(_hoverT, hovered ? 1f : 0f))
            SetProcess(false);
    }

    public override void _Draw()
    {
        float s = Mathf.Min(Size.X, Size.Y);
        if (s < 2f) return;

        // Example: size 40×25 gives s = 25 and boxSide = round(18) = 18.
        float boxSide = Mathf.Round(s * 0.72f);
        // With text, the box sits at the left or right edge per BoxLeading; with no text or no
        // owner it is centred.
        float x = Owner_ != null && !string.IsNullOrEmpty(Owner_.Text)
            ? (Owner_.BoxLeading ? 0f : Size.X - boxSide)
            : (Size.X - boxSide) * 0.5f;
        Rect2 box = Hud.DeckChrome.Snap(this, new Rect2(
            new Vector2(x, (Size.Y - boxSide) * 0.5f),
            new Vector2(boxSide, boxSide)));

        Color lit = (Color)AppTheme.Accent;
        Color fill = (Color)AppTheme.KeyFace;
        Color rule = (Color)AppTheme.RuleStrong;
        Color strokeColor = rule.Lerp((Color)AppTheme.TextDim, _hoverT);

        Color litFill = lit; litFill.A = Hud.DeckChrome.LitFillAlpha;
        Hud.DeckChrome.Frame(this, box, fill.Lerp(litFill, _onT), strokeColor.Lerp(lit, _onT));

        if (_onT > 0.01f) DrawCheck(box, _onT, lit);
    }

    void DrawCheck(Rect2 box, float t, Color color)
    {
        Vector2 a = box.Position + box.Size * new Vector2(0.29f, 0.52f);
        Vector2 bPoint = box.Position + box.Size * new Vector2(0.43f, 0.66f);
        Vector2 c = box.Position + box.Size * new Vector2(0.73f, 0.35f);
        float lineWidth = (float)(box.Size.X * 0.055f);

        Vector2 center = box.GetCenter();
        // The tick grows from 40% to full size about the box centre; its alpha, t × 1.4, reaches 1
        // at t ≈ 0.71.
        float scale = Mathf.Lerp(0.4f, 1f, t);
        a = center + (a - center) * scale;
        bPoint = center + (bPoint - center) * scale;
        c = center + (c - center) * scale;

        Color tick = AppTheme.WithA(color, Mathf.Clamp(t * 1.4f, 0f, 1f));
        // The shared joint gets one round cap, from the second stroke's start.
        DrawStroke(a, bPoint, tick, lineWidth, startCap: true, endCap: false);
        DrawStroke(bPoint, c, tick, lineWidth, startCap: true, endCap: true);
    }

    void DrawStroke(Vector2 from, Vector2 to, Color color, float width, bool startCap, bool endCap)
    {
        DrawLine(from, to, color, width, true);
        float cap = width * 0.5f;
        if (startCap) DrawCircle(from, cap, color, antialiased: true);
        if (endCap) DrawCircle(to, cap, color, antialiased: true);
    }
}
