/*
 * Turns raw press, move, release, tick and step calls into gesture events for a text panel: tap,
 * double tap, long-press word selection with drag extension, one-axis scrolling and a decaying
 * fling. A private state moves Idle to Pressed, then either to Scrolling (past the slop) or to
 * Selecting (after the long-press time), and Scrolling can end in Flinging. Press must start each
 * contact. Tick lets a long press fire while the finger is still, and Step advances a fling once
 * per frame. Times are in seconds and distances in pixels.
 */
namespace GarleZa.Core.Maths;

public enum TouchTextEventKind
{
    None,
    Tap,
    DoubleTap,
    ScrollBy,
    ScrollEnd,
    SelectWord,
    ExtendSelection,
    SelectionEnd
}

/// Gesture for a flat text panel under a pointer or finger.
public readonly record struct TouchTextEvent(TouchTextEventKind Kind, double X = 0, double Y = 0);

public sealed class TouchTextGesture
{
    public const double DefaultSlopPx = 10;
    public const double LongPressSeconds = 0.45;
    public const double DoubleTapSeconds = 0.35;
    public const double DoubleTapSlopPx = 24;
    public const double VelocityWindowSeconds = 0.1;
    /// <summary>
    /// During a fling, velocity is multiplied by e^(-3.5 * dt) on each Step.
    /// </summary>
    public const double FlingDecayPerSecond = 3.5;
    public const double FlingStopSpeed = 30;
    public const double MinFlingSpeed = 120;

    private enum State
    {
        Idle,
        Pressed,
        Scrolling,
        Selecting,
        Flinging
    }

    private readonly double _slop;
    private State _state;
    private double _pressX, _pressY, _pressT;
    private double _lastX, _lastY, _lastT;
    /// <summary>
    /// Scroll offset already reported since the press, on the locked axis only, so that each
    /// ScrollBy gives the change from the previous one.
    /// </summary>
    private double _contentX, _contentY;
    private bool _lockHorizontal;
    private bool _secondTap;
    /// <summary>
    /// Set when a press stops a fling, so that the release of that press produces no tap.
    /// </summary>
    private bool _interruptedFling;
    private bool _hasTap;
    /// <summary>
    /// The last single tap, kept for double-tap matching. _tapT is that tap's release time.
    /// </summary>
    private double _tapX, _tapY, _tapT;
    private double _vx, _vy;

    private const int SampleCapacity = 16;
    /// <summary>
    /// A ring buffer of (time, offset) scroll samples that the release velocity estimate reads.
    /// </summary>
    private readonly double[] _sampleT = new double[SampleCapacity];
    private readonly double[] _sampleX = new double[SampleCapacity];
    private readonly double[] _sampleY = new double[SampleCapacity];
    private int _sampleCount;
    private int _sampleHead;

    public TouchTextGesture(double slopPx = DefaultSlopPx)
    {
        // A non-finite or non-positive slop falls back to the 10 px default.
        _slop = double.IsFinite(slopPx) && slopPx > 0 ? slopPx : DefaultSlopPx;
    }

    public bool IsActive => _state is State.Pressed or State.Scrolling or State.Selecting;
    public bool IsFlinging => _state == State.Flinging;
    public bool IsSelecting => _state == State.Selecting;
    public bool IsScrolling => _state == State.Scrolling;

    public double FlingVelocityX => _vx;
    public double FlingVelocityY => _vy;

    public void Press(double x, double y, double t)
    {
        if (!Finite(x, y, t))
            return;

        // Press resets every per-contact field from any state, which also halts a running fling.
        _interruptedFling = _state == State.Flinging;
        _vx = _vy = 0;
        _state = State.Pressed;
        _pressX = _lastX = x;
        _pressY = _lastY = y;
        _pressT = _lastT = t;
        _contentX = _contentY = 0;
        _sampleCount = 0;
        _sampleHead = 0;
        _lockHorizontal = false;
        // A second tap needs a new press within 0.35 s after the previous tap's release and within
        // 24 px of it. For example, a release at 1.00 s and a press at 1.20 s, 10 px away,
        // qualify. A negative gap, where time runs backwards, does not.
        _secondTap = !_interruptedFling
                     && _hasTap
                     && t - _tapT >= 0
                     && t - _tapT <= DoubleTapSeconds
                     && Dist(x, y, _tapX, _tapY) <= DoubleTapSlopPx;
    }

    public TouchTextEvent Move(double x, double y, double t)
    {
        if (!Finite(x, y, t))
            return default;
        // Time is never allowed to run backwards, so the later velocity and long-press math only
        // sees increasing times.
        t = Math.Max(t, _lastT);

        switch (_state)
        {
            case State.Pressed:
            {
                // Inside the slop, the press stays a possible tap or long press, and only the
                // long-press timer is checked.
                if (Dist(x, y, _pressX, _pressY) < _slop)
                {
                    _lastT = t;
                    return CheckLongPress(t);
                }

                _state = State.Scrolling;
                _hasTap = false;
                // The axis is locked to the larger displacement component and stays locked until
                // release.
                _lockHorizontal = Math.Abs(x - _pressX) > Math.Abs(y - _pressY);
                // A zero-offset sample at the press time lets the velocity estimate include the
                // first motion past the slop.
                AddSample(_pressT, 0, 0);
                return ScrollTo(x, y, t);
            }

            case State.Scrolling:
                return ScrollTo(x, y, t);

            case State.Selecting:
                // Idle and Flinging fall through and return the None event.
                _lastX = x;
                _lastY = y;
                _lastT = t;
                return new(TouchTextEventKind.ExtendSelection, x, y);
        }

        return default;
    }

    public TouchTextEvent Release(double x, double y, double t)
    {
        // A non-finite release is handled as a cancel, which also forgets any pending tap.
        if (!Finite(x, y, t))
        {
            Cancel();
            return default;
        }
        t = Math.Max(t, _lastT);

        switch (_state)
        {
            case State.Pressed:
                _state = State.Idle;
                if (_interruptedFling)
                    return default;

                // A double tap clears the stored tap, so a third quick tap starts a new pair.
                if (_secondTap)
                {
                    _hasTap = false;
                    return new(TouchTextEventKind.DoubleTap, _pressX, _pressY);
                }

                _hasTap = true;
                _tapX = _pressX;
                _tapY = _pressY;
                _tapT = t;
                return new(TouchTextEventKind.Tap, _pressX, _pressY);

            case State.Scrolling:
                // ScrollEnd is returned whether or not a fling follows. When it does, later Step
                // calls carry on with ScrollBy events.
                EstimateVelocity(t);
                if (Math.Sqrt(_vx * _vx + _vy * _vy) >= MinFlingSpeed)
                    _state = State.Flinging;
                else
                {
                    _state = State.Idle;
                    _vx = _vy = 0;
                }

                return new(TouchTextEventKind.ScrollEnd, 0, 0);

            case State.Selecting:
                _state = State.Idle;
                return new(TouchTextEventKind.SelectionEnd, x, y);
        }

        return default;
    }

    public TouchTextEvent Tick(double t)
    {
        // Only a still press can turn into a long press, so Tick does nothing in any other state.
        if (!double.IsFinite(t) || _state != State.Pressed)
            return default;
        return CheckLongPress(Math.Max(t, _lastT));
    }

    public TouchTextEvent Step(double dt)
    {
        if (_state != State.Flinging)
            return default;
        if (!double.IsFinite(dt) || dt <= 0)
            return default;

        // Distance is the exact integral of the decaying velocity over dt: v*(1-k)/3.5. For
        // example, v = 600 and dt = 0.1 give k ≈ 0.705, a step ≈ 50.6 and a new v ≈ 423.
        double k = Math.Exp(-FlingDecayPerSecond * dt);
        double integral = (1 - k) / FlingDecayPerSecond;
        double stepX = _vx * integral;
        double stepY = _vy * integral;
        _vx *= k;
        _vy *= k;
        // Once the speed drops below 30, the fling stops, yet this frame's step is still returned.
        if (Math.Sqrt(_vx * _vx + _vy * _vy) < FlingStopSpeed)
        {
            _state = State.Idle;
            _vx = _vy = 0;
        }

        return new(TouchTextEventKind.ScrollBy, stepX, stepY);
    }

    public void StopFling()
    {
        if (_state != State.Flinging)
            return;
        _state = State.Idle;
        _vx = _vy = 0;
    }

    public void Cancel()
    {
        _state = State.Idle;
        _vx = _vy = 0;
        _hasTap = false;
    }

    private TouchTextEvent CheckLongPress(double t)
    {
        // Elapsed time is measured from the press. Clearing _hasTap keeps a later tap from pairing
        // into a double tap.
        if (t - _pressT < LongPressSeconds)
            return default;
        _state = State.Selecting;
        _hasTap = false;
        return new(TouchTextEventKind.SelectWord, _pressX, _pressY);
    }

    private TouchTextEvent ScrollTo(double x, double y, double t)
    {
        // The offset is press minus current position on the locked axis, so dragging upward by 12
        // px gives ny = 12. The first scroll event therefore includes the whole slop distance.
        double nx = _lockHorizontal ? _pressX - x : 0;
        double ny = _lockHorizontal ? 0 : _pressY - y;
        double dx = nx - _contentX;
        double dy = ny - _contentY;
        _contentX = nx;
        _contentY = ny;
        _lastX = x;
        _lastY = y;
        _lastT = t;
        AddSample(t, nx, ny);
        return new(TouchTextEventKind.ScrollBy, dx, dy);
    }

    private void AddSample(double t, double x, double y)
    {
        // Once the buffer is full, the oldest slot is overwritten and the head moves forward.
        int slot = (_sampleHead + _sampleCount) % SampleCapacity;
        if (_sampleCount == SampleCapacity)
        {
            slot = _sampleHead;
            _sampleHead = (_sampleHead + 1) % SampleCapacity;
        }
        else
            _sampleCount++;
        _sampleT[slot] = t;
        _sampleX[slot] = x;
        _sampleY[slot] = y;
    }

    private void EstimateVelocity(double releaseT)
    {
        _vx = _vy = 0;
        // Velocity stays zero when there are fewer than two samples, or when the finger rested
        // more than 0.1 s after its last movement before lifting.
        if (_sampleCount < 2)
            return;
        int newest = (_sampleHead + _sampleCount - 1) % SampleCapacity;
        if (releaseT - _sampleT[newest] > VelocityWindowSeconds)
            return;
        int oldest = newest;
        // The walk goes back from the newest sample to the oldest one within 0.1 s of it. For
        // example, offset 20 at 0.92 s and offset 60 at 1.00 s give (60-20)/0.08 = 500 px/s.
        for (int age = 1; age < _sampleCount; age++)
        {
            int slot = (newest - age + SampleCapacity) % SampleCapacity;
            if (_sampleT[newest] - _sampleT[slot] > VelocityWindowSeconds)
                break;
            oldest = slot;
        }

        double dt = _sampleT[newest] - _sampleT[oldest];
        if (dt <= 0.0001)
            return;
        _vx = (_sampleX[newest] - _sampleX[oldest]) / dt;
        _vy = (_sampleY[newest] - _sampleY[oldest]) / dt;
    }

    private static bool Finite(double a, double b, double c)
        => double.IsFinite(a) && double.IsFinite(b) && double.IsFinite(c);

    private static double Dist(double x0, double y0, double x1, double y1)
        => Math.Sqrt((x0 - x1) * (x0 - x1) + (y0 - y1) * (y0 - y1));
}
