namespace GarleZa.Core.Maths;

/// <summary>
/// A value-semantics animation of the camera's pan, turn and zoom toward a target.
/// <see cref="Kind"/> chooses the timing. Glide: a 1 s eased pan and turn, and when the zoom
/// changes a 1.2 s zoom starting 0.9 s in. Switch: a 0.5 s eased pan and zoom, and a turn of
/// 0.5 s to 0.7 s depending on its angle.
/// </summary>
public struct FlightCameraTransition
{
    /// <summary>
    /// Seconds by which phases overlap.
    /// </summary>
    public const double PhaseOverlapSeconds = 0.1;

    /// <summary>
    /// Pan and turn length of a glide.
    /// </summary>
    public const double PanDurationSeconds = 1.0;

    /// <summary>
    /// Zoom length of a glide.
    /// </summary>
    public const double ZoomDurationSeconds = 1.2;

    /// <summary>
    /// Pan and zoom length of a switch, and the turn length for small turns.
    /// </summary>
    public const double SwitchDurationSeconds = 0.5;

    /// <summary>
    /// Turn length of a switch at or past <see cref="SwitchLargeTurnRadians"/>.
    /// </summary>
    public const double SwitchLargeTurnSeconds = 0.7;

    /// <summary>
    /// A switch turn up to 30° takes the short length and one of 90° or more takes the long length.
    /// Between the two the length rises linearly.
    /// </summary>
    public const double SwitchSmallTurnRadians = Math.PI / 6.0;
    public const double SwitchLargeTurnRadians = Math.PI / 2.0;

    /// <summary>
    /// A switch refits the zoom once the fitting zoom differs from the current one by more than
    /// this ratio either way.
    /// </summary>
    public const double SwitchRefitZoomRatio = 1.15;

    /// <summary>
    /// Largest target radius, as a fraction of the shorter viewport side, counted when deciding
    /// whether a switch cuts instead of animating.
    /// </summary>
    public const double SwitchMaxSizeMarginViewportFraction = 0.25;

    /// <summary>
    /// Above this distance a glide changes zoom.
    /// </summary>
    public const double ZoomDistanceThresholdMetres = 1500.0;

    /// <summary>
    /// Seconds into a glide's pan at which its zoom starts.
    /// </summary>
    public const double ZoomStartDuringPanSeconds = 0.9;

    /// <summary>
    /// Total length of a glide that changes zoom.
    /// </summary>
    public const double ZoomedTransitionDurationSeconds = 2.1;

    /// <summary>
    /// A change below these counts as none, so a transition with nothing meaningful to do ends
    /// inside Begin.
    /// </summary>
    private const double MeaningfulOffsetMetres = 1e-9;
    private const double MeaningfulRotationRadians = 1e-12;
    private const double MeaningfulLogZoom = 1e-12;
    /// <summary>
    /// Absorbs rounding, so frame steps that sum to a phase end land exactly on it.
    /// </summary>
    private const double TimelineEpsilonSeconds = 1e-12;

    /// <summary>
    /// Begin captures the start state and the per-phase timing. Advance derives each frame from
    /// these, not from the previous frame.
    /// </summary>
    private Vec2D _startOffset;
    private double _startLogZoom;
    private double _targetLogZoom;
    private double _startRotation;
    private double _rotationDelta;
    private double _elapsedSeconds;
    private double _panProgress;
    private double _turnSeconds;
    private double _turnProgress;
    private double _panSeconds;
    private double _zoomStartSeconds;
    private double _zoomSeconds;

    /// <summary>True from a successful <see cref="Begin"/> until completion or cancellation.</summary>
    public bool IsActive { get; private set; }

    /// <summary>True when zoom is part of this transition and changes the camera zoom.</summary>
    public bool ChangesZoom { get; private set; }

    /// <summary>Which transition the current animation runs.</summary>
    public FlightCameraTransitionKind Kind { get; private set; }

    /// <summary>
    /// True while the pan or the turn is still underway.
    /// </summary>
    public bool IsPanning => IsActive && (_panProgress < 1.0 || _turnProgress < 1.0);

    /// <summary>
    /// True while the turn is still underway, so a moving target's rotation may be followed.
    /// </summary>
    public bool CanTrackTargetRotation => IsActive && _turnProgress < 1.0;

    /// <summary>
    /// Current offset from the target; shrinks with the eased pan and ends at zero.
    /// </summary>
    public Vec2D Offset { get; private set; }

    /// <summary>
    /// Current zoom, interpolated logarithmically when the transition changes it.
    /// </summary>
    public double Zoom { get; private set; }

    /// <summary>
    /// Current rotation (radians); turns along the shorter path and ends at the target rotation.
    /// </summary>
    public double Rotation { get; private set; }

    /// <summary>How long the animation runs in seconds.</summary>
    public double DurationSeconds { get; private set; }

    /// <summary>The zoom the animation reaches at its end; equals the start zoom when no zoom is scheduled.</summary>
    public double TargetZoom { get; private set; }

    /// <summary>
    /// Starts a transition from the current camera state; invalid input or a non-positive zoom
    /// returns false. Without <c>refitZoom</c> the start zoom is kept. A transition with no zoom
    /// change, no offset and no turn finishes at once and returns false.
    /// </summary>
    public bool Begin(
        Vec2D startOffset,
        double startZoom,
        double targetZoom,
        double startRotation,
        double targetRotation,
        bool refitZoom,
        FlightCameraTransitionKind kind = FlightCameraTransitionKind.Glide)
    {
        // Runs first, so a rejected call leaves no earlier animation running.
        Cancel();

        if (!IsFinite(startOffset)
            || !double.IsFinite(startZoom)
            || !double.IsFinite(targetZoom)
            || !double.IsFinite(startRotation)
            || !double.IsFinite(targetRotation)
            || startZoom <= 0.0
            || targetZoom <= 0.0)
        {
            return false;
        }

        // With the target equal to the start zoom, ChangesZoom below comes out false.
        if (!refitZoom)
        {
            targetZoom = startZoom;
        }

        // Checked again because finite components do not guarantee a finite length.
        double distanceToTarget = startOffset.Length;
        if (!double.IsFinite(distanceToTarget))
        {
            return false;
        }

        _startOffset = startOffset;
        // Zoom is interpolated in log space, so it scales evenly. From 1 to 100 it reads 10 at
        // half progress.
        _startLogZoom = Math.Log(startZoom);
        _targetLogZoom = Math.Log(targetZoom);
        _startRotation = startRotation;
        // Wrapped to the shorter way round: from 170° to −170° the turn is +20°, not −340°.
        _rotationDelta = Angles.WrapPi(targetRotation - startRotation);
        _elapsedSeconds = 0.0;
        _panProgress = 0.0;
        _turnProgress = 0.0;
        Kind = kind;
        // Zoom counts only when a refit was asked for and the log ratio is more than negligible.
        ChangesZoom = refitZoom && Math.Abs(_targetLogZoom - _startLogZoom) > MeaningfulLogZoom;
        if (kind == FlightCameraTransitionKind.Switch)
        {
            // Pan and zoom run together over the switch length; the turn's length depends on its angle.
            _panSeconds = SwitchDurationSeconds;
            _zoomStartSeconds = 0.0;
            _zoomSeconds = SwitchDurationSeconds;
            _turnSeconds = SwitchTurnSeconds(_rotationDelta);
            // A turn longer than 0.5 s outlasts the pan and zoom, so the switch runs as long as
            // its longest phase.
            DurationSeconds = Math.Max(SwitchDurationSeconds, _turnSeconds);
        }
        else
        {
            _panSeconds = PanDurationSeconds;
            // The zoom starts 0.9 s in and lasts 1.2 s, so it ends at 2.1 s and overlaps the pan's
            // last 0.1 s.
            _zoomStartSeconds = ZoomStartDuringPanSeconds;
            _zoomSeconds = ZoomDurationSeconds;
            _turnSeconds = PanDurationSeconds;
            // Without a zoom change, the glide is only the 1 s pan and turn.
            DurationSeconds = ChangesZoom ? ZoomedTransitionDurationSeconds : PanDurationSeconds;
        }

        // Current values begin at the start state, so there is no jump before the first Advance.
        Offset = startOffset;
        Zoom = startZoom;
        Rotation = startRotation;
        TargetZoom = targetZoom;

        // Nothing to animate: no zoom change, no offset and no turn.
        if (!ChangesZoom
            && distanceToTarget <= MeaningfulOffsetMetres
            && Math.Abs(_rotationDelta) <= MeaningfulRotationRadians)
        {
            Offset = Vec2D.Zero;
            // The wrapped turn, not the raw difference, so a full turn either way is no move.
            Rotation = startRotation + _rotationDelta;
            return false;
        }

        IsActive = true;
        return true;
    }

    /// <summary>
    /// Replaces the active transition's start offset when the target moves; the current offset
    /// keeps the pan progress made so far.
    /// </summary>
    public void TrackStartOffset(Vec2D startOffset)
    {
        if (!IsActive || !IsFinite(startOffset))
        {
            return;
        }

        _startOffset = startOffset;
        // Scales the new start by the pan fraction still remaining. At progress 0.75 the offset is
        // a quarter of the new start.
        Offset = _startOffset * (1.0 - _panProgress);
    }

    /// <summary>
    /// Follows a moving target's rotation while the turn is underway: the turn's end moves to the
    /// new target rotation along the shorter path. Call each frame.
    /// </summary>
    public void TrackTargetRotation(double targetRotation)
    {
        if (!CanTrackTargetRotation || !double.IsFinite(targetRotation))
        {
            return;
        }

        // Measured from the current turn end, not the start, so repeated small corrections add up
        // and never jump a full turn.
        double approachSource = _startRotation + _rotationDelta;
        _rotationDelta += Angles.WrapPi(targetRotation - approachSource);
        // The turn's delta changed, so later frames interpolate the retargeted arc.
        Rotation = _startRotation + _rotationDelta * _turnProgress;
    }

    /// <summary>
    /// Continues the animation by a real-time step: pan, turn and zoom each follow their own eased
    /// phase. When the timeline is exhausted the camera settles on its target and the animation stops.
    /// </summary>
    public void Advance(double realDeltaSeconds)
    {
        if (!IsActive || !double.IsFinite(realDeltaSeconds) || realDeltaSeconds <= 0.0)
        {
            return;
        }

        // Clamped so that a long frame step cannot run past the end.
        double elapsed = Math.Min(DurationSeconds, _elapsedSeconds + realDeltaSeconds);
        // Snaps onto the end when within epsilon, so the settling step below runs.
        _elapsedSeconds = Reached(elapsed, DurationSeconds) ? DurationSeconds : elapsed;
        // Progress comes from total elapsed time, not from summed increments, so frame rate does
        // not change the path.
        _panProgress = PhaseProgress(_elapsedSeconds, 0.0, _panSeconds);
        _turnProgress = PhaseProgress(_elapsedSeconds, 0.0, _turnSeconds);
        Offset = _startOffset * (1.0 - _panProgress);
        Rotation = _startRotation + _rotationDelta * _turnProgress;
        if (ChangesZoom)
        {
            // Before the zoom start the phase time is negative and clamps to 0, so the zoom holds
            // at its start value.
            Zoom = LogLerp(_startLogZoom, _targetLogZoom, PhaseProgress(_elapsedSeconds, _zoomStartSeconds, _zoomSeconds));
        }

        if (_elapsedSeconds < DurationSeconds)
        {
            return;
        }

        // Settles exactly on the targets, dropping any rounding left by the eased values.
        Offset = Vec2D.Zero;
        Zoom = TargetZoom;
        Rotation = _startRotation + _rotationDelta;
        IsActive = false;
    }

    /// <summary>Stops the animation and clears the current transition state.</summary>
    public void Cancel()
    {
        // Zoom, Rotation and TargetZoom are left as they were.
        IsActive = false;
        ChangesZoom = false;
        Kind = FlightCameraTransitionKind.Glide;
        Offset = Vec2D.Zero;
        DurationSeconds = 0.0;
        _elapsedSeconds = 0.0;
        _panProgress = 0.0;
        _turnProgress = 0.0;
        _panSeconds = 0.0;
        _turnSeconds = 0.0;
        _zoomStartSeconds = 0.0;
        _zoomSeconds = 0.0;
    }

    /// <summary>Whether zoom is part of a glide to a target at this map distance.</summary>
    public static bool ShouldZoom(double distanceMetres, bool evaTransition)
        => evaTransition || (double.IsFinite(distanceMetres) && distanceMetres > ZoomDistanceThresholdMetres);

    /// <summary>
    /// Whether this transition changes zoom: a glide follows <see cref="ShouldZoom"/>; otherwise an
    /// EVA transition always does, and the rest only when the fitting zoom differs from the current
    /// one by more than <see cref="SwitchRefitZoomRatio"/>.
    /// </summary>
    public static bool ShouldRefitZoom(
        FlightCameraTransitionKind kind,
        double distanceMetres,
        bool evaTransition,
        double currentZoom,
        double fitZoom)
    {
        if (kind == FlightCameraTransitionKind.Glide)
        {
            return ShouldZoom(distanceMetres, evaTransition);
        }

        if (evaTransition)
        {
            return true;
        }

        // Written as !(x > 0) so that NaN is rejected too.
        if (!(currentZoom > 0.0) || !(fitZoom > 0.0) || !double.IsFinite(currentZoom) || !double.IsFinite(fitZoom))
        {
            return false;
        }

        // Compares the absolute log ratio, so zooming in and out are treated alike. A fit 1.2× the
        // current zoom refits; 1.1× does not.
        return Math.Abs(Math.Log(fitZoom / currentZoom)) > Math.Log(SwitchRefitZoomRatio);
    }

    /// <summary>
    /// Whether a switch should cut rather than animate: the target, with its radius (capped at
    /// <see cref="SwitchMaxSizeMarginViewportFraction"/> of the shorter side) as margin, lies
    /// outside the view. Invalid input cuts.
    /// </summary>
    public static bool ShouldCutSwitch(
        Vec2D targetScreenPixels,
        double viewWidthPixels,
        double viewHeightPixels,
        double targetRadiusPixels)
    {
        // An unusable position or view size gives no path to animate along, so it cuts.
        if (!IsFinite(targetScreenPixels)
            || !double.IsFinite(viewWidthPixels)
            || !double.IsFinite(viewHeightPixels)
            || viewWidthPixels <= 0.0
            || viewHeightPixels <= 0.0)
        {
            return true;
        }

        // The position is measured from the view centre. The radius cap keeps a huge body from
        // always cutting: an 800×600 view caps it at 150 px. A non-finite radius adds no margin.
        double margin = double.IsFinite(targetRadiusPixels)
            ? Math.Clamp(targetRadiusPixels, 0.0, Math.Min(viewWidthPixels, viewHeightPixels) * SwitchMaxSizeMarginViewportFraction)
            : 0.0;
        // On an 800 px wide view, x = 350 with a 60 px margin gives 410 > 400, so it cuts.
        return Math.Abs(targetScreenPixels.X) + margin > viewWidthPixels * 0.5
            || Math.Abs(targetScreenPixels.Y) + margin > viewHeightPixels * 0.5;
    }

    /// <summary>
    /// Turn seconds of a switch for a signed turn: 0.5 s up to a 30° turn, rising linearly to
    /// 0.7 s at 90° and beyond.
    /// </summary>
    public static double SwitchTurnSeconds(double rotationDeltaRadians)
    {
        double angle = Math.Abs(rotationDeltaRadians);
        // A NaN or infinite turn falls back to the short length.
        if (!double.IsFinite(angle))
        {
            return SwitchDurationSeconds;
        }

        // A 60° turn gives a ramp of 0.5, so 0.6 s.
        double ramp = Math.Clamp((angle - SwitchSmallTurnRadians) / (SwitchLargeTurnRadians - SwitchSmallTurnRadians), 0.0, 1.0);
        return SwitchDurationSeconds + (SwitchLargeTurnSeconds - SwitchDurationSeconds) * ramp;
    }

    private static bool IsFinite(Vec2D value)
        => double.IsFinite(value.X) && double.IsFinite(value.Y);

    // Smootherstep easing of a clamped fraction.
    private static double EaseInOut(double value)
    {
        double clamped = Math.Clamp(value, 0.0, 1.0);
        // 6t⁵ − 15t⁴ + 10t³: it starts and stops with zero speed and acceleration, and 0.5 maps to
        // 0.5.
        return clamped * clamped * clamped * ((clamped * 6.0 - 15.0) * clamped + 10.0);
    }

    private static double LogLerp(double from, double to, double progress)
        => Math.Exp(from + (to - from) * progress);

    // The eased progress of a phase from its start time over its duration, exactly 1 once reached.
    private static double PhaseProgress(double elapsedSeconds, double startSeconds, double durationSeconds)
    {
        double phaseElapsed = elapsedSeconds - startSeconds;
        // A zero-length phase reads 1 as soon as its start is reached, with no division.
        return Reached(phaseElapsed, durationSeconds) ? 1.0 : EaseInOut(phaseElapsed / durationSeconds);
    }

    // Whether the elapsed time is within a tiny epsilon of the target, absorbing rounding.
    private static bool Reached(double elapsedSeconds, double targetSeconds)
        => targetSeconds - elapsedSeconds <= TimelineEpsilonSeconds;
}
