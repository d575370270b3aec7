/*
 * Paints a strip with a background track, a filled envelope of samples clamped to 0..1 across the
 * width, a border, and a vertical playback line. It also turns left-mouse and touch input into
 * positions inside the caller's window. The caller pushes state through SetWindow: a new version,
 * start or span replaces the samples and repaints. A change of now alone repaints only when the
 * head has moved from where _Draw last painted it. Scrub maps the pointer back over the same
 * margin-inset width that HeadX uses and reports the result through Scrubbed.
 */
using System;
using Godot;

namespace GarleZa.UI;

/// <summary>
/// The plume bar's control face: a playback position line, a scrubber, and the
/// sample envelope behind them, all painted directly by this control.
///
/// `version` invalidates the envelope; a change of `now` alone repaints only when
/// the playback line moves by at least half a pixel.
///
/// The display window (`start`/`span`) is supplied by the caller; clicking or
/// dragging maps the pointer position back into that window.
/// </summary>
internal sealed partial class BodyStudioPlumeTimeline : Control
{
    public Action<double>? Scrubbed { get; set; }
    public Action<bool>? ScrubbingChanged { get; set; }
    public bool Scrubbing => _dragging;

    private const float MarginPx = 2f;
    private float[] _samples = [];
    private int _version = -1;
    private double _start;
    private double _span = 1;
    private double _now;
    private bool _dragging;
    private float _paintedHead = float.NaN;
    private int _paintedVersion = -2;

    public void SetWindow(float[] samples, int version, double start, double span, double now)
    {
        _now = now;
        if (version != _version || start != _start || span != _span)
        {
            _samples = samples;
            _version = version;
            _start = start;
            // The span is floored at 1e-6 so that HeadX never divides by zero or by a negative
            // span.
            _span = Math.Max(span, 1e-6);
            QueueRedraw();
            return;
        }

        // The negated less-than also catches a NaN _paintedHead, which means nothing has been
        // drawn yet. A head at 50.3 against a painted 50.0 differs by 0.3 and is skipped.
        if (!(Math.Abs(HeadX() - _paintedHead) < 0.5f))
        {
            QueueRedraw();
        }
    }

    public BodyStudioPlumeTimeline()
    {
        MouseFilter = MouseFilterEnum.Stop;
        MouseDefaultCursorShape = CursorShape.Hsize;
        ClipContents = true;
    }

    private float HeadX()
    {
        // Example: start 0, span 10, now 2.5 and width 104 give 0.25 * 100 + 2 = 27.
        var x = (float)Math.Clamp((_now - _start) / _span, 0.0, 1.0) * Math.Max(0f, Size.X - 2f * MarginPx) + MarginPx;
        return x;
    }

    public override void _GuiInput(InputEvent @event)
    {
        switch (@event)
        {
            case InputEventMouseButton button when button.ButtonIndex == MouseButton.Left:
                SetDragging(button.Pressed);
                if (button.Pressed)
                {
                    Scrub(button.Position.X);
                }
                AcceptEvent();
                break;
            // Motion scrubs only between a left press and its release, so hovering does nothing.
            case InputEventMouseMotion motion when _dragging:
                Scrub(motion.Position.X);
                AcceptEvent();
                break;
            case InputEventScreenTouch touch:
                SetDragging(touch.Pressed);
                if (touch.Pressed)
                {
                    Scrub(touch.Position.X);
                }
                AcceptEvent();
                break;
            // Screen drags scrub whether or not _dragging is set.
            case InputEventScreenDrag drag:
                Scrub(drag.Position.X);
                AcceptEvent();
                break;
        }
    }

    /// <summary>Guard against the capture release being lost (drag out and release outside the control).</summary>
    public override void _Notification(int what)
    {
        // The drag is cleared on exit only if the left button is already up, so a held button
        // keeps the drag alive.
        if (what == NotificationMouseExit && _dragging && !Input.IsMouseButtonPressed(MouseButton.Left))
        {
            SetDragging(false);
        }

        if (what == NotificationResized)
        {
            QueueRedraw();
        }
    }

    private void SetDragging(bool dragging)
    {
        if (dragging == _dragging)
        {
            return;
        }

        _dragging = dragging;
        ScrubbingChanged?.Invoke(dragging);
    }

    private void Scrub(float x)
    {
        // The floor of 1 avoids a zero or negative divisor when the control is narrower than both
        // margins. Example: width 104 and x 52 give (52 - 2) / 100 = 0.5, so start plus half the
        // span.
        var usableWidth = Math.Max(1f, Size.X - 2f * MarginPx);
        var fraction = Math.Clamp((x - MarginPx) / usableWidth, 0f, 1f);
        Scrubbed?.Invoke(_start + fraction * _span);
    }

    public override void _Draw()
    {
        var size = Size;
        // Nothing is painted when the control is smaller than the two margins.
        if (size.X < 2f * MarginPx || size.Y < 2f * MarginPx)
        {
            return;
        }

        DrawRect(new Rect2(Vector2.Zero, size), AppTheme.ControlTrack);

        var envelopeLeft = MarginPx;
        var envelopeWidth = size.X - 2f * MarginPx;
        var top = MarginPx;
        var bottom = size.Y - MarginPx;
        if (_samples.Length >= 2)
        {
            var count = _samples.Length;
            var envelope = new Vector2[count + 2];
            var outline = new Vector2[count];
            for (var i = 0; i < count; i++)
            {
                // Samples sit at bin centres, so 4 samples over a width of 100 land at 12.5, 37.5,
                // 62.5 and 87.5 past the left margin.
                var x = envelopeLeft + envelopeWidth * (i + 0.5f) / count;
                var y = bottom - Math.Clamp(_samples[i], 0f, 1f) * (bottom - top);
                envelope[i] = new Vector2(x, y);
                outline[i] = envelope[i];
            }

            // Two closing points along the bottom turn the curve into an area that can be filled.
            envelope[count] = new Vector2(envelopeLeft + envelopeWidth, bottom);
            envelope[count + 1] = new Vector2(envelopeLeft, bottom);
            // The first and last points are pulled out to the edges so the envelope spans the full
            // width.
            envelope[0].X = envelopeLeft;
            outline[0].X = envelopeLeft;
            envelope[count - 1].X = envelopeLeft + envelopeWidth;
            outline[count - 1].X = envelopeLeft + envelopeWidth;
            DrawColoredPolygon(envelope, AppTheme.WithA(AppTheme.Success, 0.28f));
            DrawPolyline(outline, AppTheme.Success, AppTheme.S(1.5f), true);
        }

        DrawRect(new Rect2(Vector2.Zero, size), AppTheme.Rule, false, 1f);

        var headX = HeadX();
        DrawLine(new Vector2(headX, 0), new Vector2(headX, size.Y), AppTheme.TextPrimary, AppTheme.S(2f));
        // Records the painted head so that SetWindow can measure later movement against it.
        _paintedHead = headX;
        _paintedVersion = _version;
    }
}
