/*
 * Draws a 1-pixel centre post with a thumb bar over it, placed by fractions of the control's
 * height given to SetThumb, and lets mouse input pass through.
 */
using Godot;

namespace GarleZa.UI;

public partial class FuelScrollTrack : Control
{
    private float _start;
    private float _length = 1f;
    public override void _Ready()
    {
        MouseFilter = MouseFilterEnum.Ignore;
    }

    public void SetThumb(float start, float length)
    {
        start = Mathf.Clamp(start, 0f, 1f);
        length = Mathf.Clamp(length, 0.04f, 1f);
        // Changes under 0.001 are ignored, so no redraw is queued.
        if (Mathf.Abs(start - _start) < 0.001f && Mathf.Abs(length - _length) < 0.001f)
        {
            return;
        }
        _start = start;
        _length = length;
        QueueRedraw();
    }

    public override void _Draw()
    {
        var size = Size;
        var postX = Mathf.Round(size.X * 0.5f - 0.5f);
        DrawRect(new Rect2(postX, 0, 1, size.Y), AppTheme.Deck.Line);
        // Keeps the thumb inside the track: with start 0.9 and length 0.2, the top is min(0.9,
        // 0.8) × height = 0.8 × height.
        var thumbY = Mathf.Min(size.Y * _start, size.Y * (1f - _length));
        DrawRect(new Rect2(0, Mathf.Round(thumbY), size.X, Mathf.Max(AppTheme.S(6f), Mathf.Round(size.Y * _length))), AppTheme.Deck.Label);
    }
}
