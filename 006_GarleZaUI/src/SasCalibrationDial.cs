using System;
using Godot;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Engine;

namespace GarleZa.UI;

/// <summary>A dial for dialling the SAS calibration — the rotation (°) between the reference
/// marker and the stub's +Z / bar axis. Like <see cref="AttitudeDial"/>, but the marker is the
/// fixed reference (a rocket's top) and this needle points where the bar pokes. Drag it to set
/// <see cref="Angle"/>.</summary>
/// <remarks>One interaction model for touch and the desktop: press and drag to dial, release to
/// set. <see cref="AngleChanged"/> follows the needle; <see cref="DragFinished"/> fires once per
/// gesture, so the caller commits history there.</remarks>
public partial class SasCalibrationDial : Control
{
    public Action<double>? AngleChanged;
    public Action? DragFinished;

    private double _angle;
    private int _touchIndex = -1;
    private bool _dragging;

    /// <summary>The needle's angle, degrees. Normalised to (-180, 180].</summary>
    public double Angle
    {
        get => _angle;
        set
        {
            double n = SasCalibrationAngle.Normalize(value);
            if (n == _angle)
                return;
            _angle = n;
            QueueRedraw();
        }
    }

    public override void _Ready()
    {
        MouseFilter = MouseFilterEnum.Stop;
        Resized += QueueRedraw;
    }

    public override void _GuiInput(InputEvent @event)
    {
        switch (@event)
        {
            case InputEventMouseButton mb when mb.ButtonIndex == MouseButton.Left:
                // An emulated mouse and the real touch describe one gesture; dialling on both
                // snaps the needle twice.
                if (PointerInput.IsEmulatedMouse(mb))
                {
                    AcceptEvent();
                    break;
                }
                if (mb.Pressed) Begin(mb.Position); else End();
                AcceptEvent();
                break;
            case InputEventMouseMotion mm when _dragging && _touchIndex < 0 && !PointerInput.IsEmulatedMouse(mm):
                // The release can land where another control owns the mouse; a held button with an
                // empty mask is that missed release, and the drag must not dangle.
                if ((mm.ButtonMask & MouseButtonMask.Left) == 0) End(); else Track(mm.Position);
                AcceptEvent();
                break;
            case InputEventScreenTouch st:
                // A second finger during a drag is ignored, and only the tracked index ends it.
                if (st.Pressed && !_dragging)
                {
                    _touchIndex = st.Index;
                    Begin(st.Position);
                }
                else if (!st.Pressed && st.Index == _touchIndex)
                    End();
                AcceptEvent();
                break;
            case InputEventScreenDrag sd when _dragging && sd.Index == _touchIndex:
                Track(sd.Position);
                AcceptEvent();
                break;
            case InputEventMouse:
                // Any other mouse event over the dial is swallowed too.
                AcceptEvent();
                break;
        }
    }

    private void Begin(Vector2 p)
    {
        _dragging = true;
        Track(p);
    }

    private void Track(Vector2 p)
    {
        Vector2 center = Size * 0.5f;
        Vector2 d = p - center;
        double deadZone = Radius() * 0.12;
        double? angle = SasCalibrationAngle.FromPointer(d.X, d.Y, deadZone);
        // Inside the dead zone (12% of the radius) FromPointer gives no angle and the needle stays
        // put. A 100×100 dial with S(1) = 1 has radius 49 and a dead zone of about 5.9. An
        // unchanged angle is skipped, so AngleChanged fires only on a real move.
        if (angle is not { } a || a == _angle)
            return;
        Angle = a;
        AngleChanged?.Invoke(_angle);
    }

    public override void _Notification(int what)
    {
        // A mouse drag whose release went elsewhere is closed when the dial hides or the pointer
        // leaves with the button up. Touch drags are left to their own release.
        if ((what == (int)NotificationVisibilityChanged || what == (int)NotificationMouseExit)
            && _dragging && _touchIndex < 0 && !Input.IsMouseButtonPressed(MouseButton.Left))
            End();
    }

    private void End()
    {
        // Release and the notification can both call End, and this guard keeps DragFinished to
        // once per gesture.
        if (!_dragging)
            return;
        _dragging = false;
        _touchIndex = -1;
        DragFinished?.Invoke();
    }

    private float Radius() =>
        (float)(Mathf.Min(Size.X, Size.Y) * 0.5 - AppTheme.S(1));

    public override void _Draw()
    {
        float radius = Radius();
        // Below 6 px the face is too small to draw, so nothing is drawn.
        if (radius < 6f)
            return;
        Vector2 c = Size * 0.5f;
        AttitudeDial.DrawFace(this, c, radius);
        AttitudeDial.DrawNeedle(this, c, radius, (float)_angle, AppTheme.HudText);
    }
}
