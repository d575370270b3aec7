using System;

namespace GarleZa.Core.Maths;

/// <summary>
/// A two-phase tour of a glided focus change. The view backs away as it starts to pan, holds its widest
/// while it travels, then closes onto the new focus. Zooming and panning overlap rather than queueing,
/// and the pan takes a fixed, brief time.
/// </summary>
public struct MapFocusGlide
{
    /// <summary>The floor of a phase, so a near-miss still reads as a deliberate move.</summary>
    public const double ZoomBaseSeconds = 0.3;

    /// <summary>Added per decade of zoom, so distance costs time without growing linearly.</summary>
    public const double ZoomSecondsPerDecade = 0.06;

    /// <summary>The ceiling a phase never exceeds.</summary>
    public const double MaximumZoomSeconds = 1.1;

    /// <summary>The pan alone is deliberately brief; its overlap lengthens the visible flight.</summary>
    public const double PanSeconds = 0.55;

    /// <summary>
    /// How long the pan starts before the climb ends. It applies only when there is both a climb
    /// and a pan.
    /// </summary>
    public const double ClimbPanOverlapSeconds = 0.15;

    /// <summary>Below this span in decades the phase is removed rather than animated.</summary>
    public const double MinimumZoomDecades = 0.02;

    /// <summary>At its widest the view fits the travel into this fraction of its short side.</summary>
    public const double PeakViewFraction = 0.4;

    /// <summary>Below half a pixel of travel at the widest view, no pan is animated.</summary>
    public const double MinimumPanPixels = 0.5;

    private double _startLog, _peakLog, _endLog;
    private double _climbSeconds, _panStartSeconds, _panSeconds, _descentStartSeconds, _descentSeconds;

    public bool IsActive { get; private set; }
    public double ElapsedSeconds { get; private set; }
    public double DurationSeconds { get; private set; }

    /// <summary>The current view scale. Valid while active, and once finished.</summary>
    public double MetresPerPixel { get; private set; }

    /// <summary>How much of the pan remains: 1 before it starts, falling to 0 once it is done.</summary>
    public double PanRemaining { get; private set; }

    /// <summary>The least zoomed-out view a travel of this length within this viewport can need.</summary>
    public static double PeakMetresPerPixel(
        double startMetresPerPixel, double endMetresPerPixel,
        double distanceMetres, double viewShortPixels)
    {
        // The peak is never below either endpoint, so the climb and descent spans are never
        // negative. For example, 4e8 m of travel on a 1000 px short side needs 4e8 / 400 = 1e6
        // m/px.
        var peak = Math.Max(startMetresPerPixel, endMetresPerPixel);
        if (viewShortPixels > 0 && distanceMetres > 0 && double.IsFinite(distanceMetres))
            peak = Math.Max(peak, distanceMetres / (viewShortPixels * PeakViewFraction));
        return peak;
    }

    /// <summary>
    /// Plans a glide, replacing any in flight. Returns false so a caller can fall back to a plain focus jump
    /// when the endpoints admit no arc — when the scales agree and the focus barely moves, for instance.
    /// </summary>
    public bool Begin(
        double startMetresPerPixel, double endMetresPerPixel,
        double distanceMetres, double viewShortPixels)
    {
        // Cancel first and leave the destination scale in place, so a false return leaves an
        // inactive glide whose MetresPerPixel is where a plain jump would land.
        Cancel();
        MetresPerPixel = endMetresPerPixel;
        PanRemaining = 0;
        // The negated comparisons also reject NaN.
        if (!(startMetresPerPixel > 0) || !double.IsFinite(startMetresPerPixel)
            || !(endMetresPerPixel > 0) || !double.IsFinite(endMetresPerPixel))
            return false;

        var peak = PeakMetresPerPixel(startMetresPerPixel, endMetresPerPixel,
            distanceMetres, viewShortPixels);
        _startLog = Math.Log(startMetresPerPixel);
        _endLog = Math.Log(endMetresPerPixel);
        _peakLog = Math.Log(peak);

        _climbSeconds = PhaseSeconds(_peakLog - _startLog);
        if (_climbSeconds <= 0)
            _peakLog = _startLog; // already at the widest this travel needs; nothing to climb

        var panWanted = distanceMetres > 0 && double.IsFinite(distanceMetres)
            && distanceMetres / peak >= MinimumPanPixels;
        _panSeconds = panWanted ? PanSeconds : 0;
        // Pan start example: a 2-decade climb takes 0.3 + 0.12 = 0.42 s, so the pan starts at 0.27
        // s and ends at 0.82 s.
        _panStartSeconds = Math.Max(0, _climbSeconds
            - (_climbSeconds > 0 && panWanted ? ClimbPanOverlapSeconds : 0));
        _descentSeconds = PhaseSeconds(_peakLog - _endLog);
        // The descent waits for both the climb and the pan. In the example above it starts at
        // max(0.42, 0.82) = 0.82 s.
        _descentStartSeconds = Math.Max(_climbSeconds, _panStartSeconds + _panSeconds);

        DurationSeconds = _descentStartSeconds + _descentSeconds;
        // Zero when the climb, the pan and the descent all vanish.
        if (DurationSeconds <= 0)
            return false;

        ElapsedSeconds = 0;
        MetresPerPixel = startMetresPerPixel;
        PanRemaining = panWanted ? 1 : 0;
        IsActive = true;
        return true;
    }

    /// <summary>Advances by <paramref name="realDeltaSeconds"/> of <i>unscaled</i> clock time.</summary>
    public void Advance(double realDeltaSeconds)
    {
        // Zero, negative and NaN steps are ignored, and elapsed time never passes the duration.
        if (!IsActive || !double.IsFinite(realDeltaSeconds) || realDeltaSeconds <= 0) return;
        ElapsedSeconds = Math.Min(DurationSeconds, ElapsedSeconds + realDeltaSeconds);
        if (_panSeconds > 0)
            PanRemaining = 1 - Progress(ElapsedSeconds, _panStartSeconds, _panSeconds);

        double log;
        // Interpolating the logarithm gives each decade of zoom the same share of the phase.
        if (ElapsedSeconds < _descentStartSeconds)
            log = _startLog + (_peakLog - _startLog) * Progress(ElapsedSeconds, 0, _climbSeconds);
        else
            log = _peakLog + (_endLog - _peakLog) * Progress(ElapsedSeconds, _descentStartSeconds, _descentSeconds);

        MetresPerPixel = Math.Exp(log);
        if (ElapsedSeconds >= DurationSeconds)
        {
            // Snap to the exact end scale and settle the pan, so the exp/log round trip leaves no
            // residue.
            MetresPerPixel = Math.Exp(_endLog);
            PanRemaining = 0;
            IsActive = false;
        }
    }

    /// <summary>Forgets the glide without settling it, for when the focus moves by another route.</summary>
    public void Cancel()
    {
        IsActive = false;
        ElapsedSeconds = 0;
        DurationSeconds = 0;
    }

    private static double PhaseSeconds(double logSpan)
    {
        var decades = logSpan / Math.Log(10.0);
        // For example, 3 decades take 0.3 + 0.18 = 0.48 s. The 1.1 s cap is reached at about 13.3
        // decades.
        return decades < MinimumZoomDecades
            ? 0
            : Math.Min(ZoomBaseSeconds + ZoomSecondsPerDecade * decades, MaximumZoomSeconds);
    }

    private static double Progress(double elapsed, double start, double duration)
    {
        // A zero-length phase is a step at its start time.
        if (duration <= 0) return elapsed >= start ? 1 : 0;
        var t = Math.Clamp((elapsed - start) / duration, 0, 1);
        // Smootherstep (6t⁵ − 15t⁴ + 10t³): speed and acceleration are zero at both ends, so the
        // phases join without a jolt.
        return t * t * t * (t * (t * 6 - 15) + 10);
    }
}
