namespace GarleZa.Core.Galaxy;

/// <summary>
/// One interstellar camera move: rise to a scale both systems fit in, hold it
/// while drifting, arrive. Its progress drives scale and centre directly, so
/// it holds no condition that can run on: where the destination left the
/// screen there is no tether, no relaxed centring and no cleanup left
/// standing to turn the camera around short of the target.
/// </summary>
public struct InterstellarCameraTransition
{
	/// <summary>The base length of a zoom phase, before the per-decade share.</summary>
	public const double ZoomBaseSeconds = 1.8;
	/// <summary>
	/// A zoom lasts 1.8 s plus 0.1 s per decade, held to 2–4 s. One decade gives 1.9 s, raised to 2
	/// s; the 4 s ceiling is reached at 22 decades.
	/// </summary>
	public const double ZoomSecondsPerDecade = 0.1;
	public const double MinimumZoomSeconds = 2d;
	public const double MaximumZoomSeconds = 4d;

	/// <summary>The pan's own length.</summary>
	public const double PanSeconds = 1.8;

	/// <summary>How much a zoom and the pan share when both run.</summary>
	public const double PhaseOverlapSeconds = 0.45;

	/// <summary>
	/// The smallest rise worth taking. Below it the zoom phase takes no time.
	/// </summary>
	public const double MinimumZoomDecades = 0.05;

	/// <summary>What share of the short frame one leg may fill.</summary>
	public const double SeparationViewFraction = 0.35;

	/// <summary>The span that, divided by the view, sets the rise's ceiling.</summary>
	public const double PeakSpanLightYears = 60000d;
	public const double PeakSpanExponent = 0.3;

	/// <summary>
	/// Where each system's own map swaps for the star blaze, half a decade
	/// either side of its handoff scale.
	/// </summary>
	public const double MapHandoffHalfDecades = 0.5;

	/// <summary>How many decades past the handoff the star-field holds before fading.</summary>
	public const double StarfieldHoldDecades = 5d;
	public const double StarfieldFadeDecades = 1d;

	/// <summary>
	/// Far enough collapsed that the star-to-star leg sits inside the map's
	/// handoff: the moment the map itself yields to the stars.
	/// </summary>
	public const double SystemCollapsePixels = 6d;

	/// <summary>
	/// Small enough on screen that the remaining blend is a jump and not a
	/// redraw.
	/// </summary>
	public const double StarHandoffRadiusPixels = 2d;

	private double _startLog;
	private double _peakLog;
	private double _endLog;
	private double _descentFromLog;
	private double _climbSeconds;
	private double _panStartSeconds;
	private double _panSeconds;
	private double _descentStartSeconds;
	private double _descentSeconds;
	private bool _descentFromFixed;

	public bool IsActive { get; private set; }
	public double ElapsedSeconds { get; private set; }
	public double DurationSeconds { get; private set; }

	/// <summary>The frame's scale while the transition has it.</summary>
	public double MetresPerPixel { get; private set; }

	/// <summary>How far the frame is out of the home system, 0 at home, 1 at the peak.</summary>
	public double ClimbProgress { get; private set; }

	/// <summary>The drift across, 0 where the pan begins, 1 where it ends.</summary>
	public double PanProgress { get; private set; }

	/// <summary>How far the frame has arrived at its target, 0 at the peak, 1 on it.</summary>
	public double DescentProgress { get; private set; }

	/// <summary>
	/// How far the frame has left its own system: the climb's progress when
	/// there is a climb, else the pan's, else the descent's.
	/// </summary>
	public readonly double DepartureProgress =>
		_climbSeconds > 0 ? ClimbProgress :
		_panSeconds > 0 ? PanProgress :
		DescentProgress;

	/// <summary>The zoom's own clock is out, and arriving has begun.</summary>
	public bool Descending => IsActive && ElapsedSeconds >= _descentStartSeconds;

	/// <summary>
	/// Starts a move from one scale to another by way of a higher one. It
	/// refuses any scale that is not positive and finite, and any move that
	/// would take no time, and reports that.
	/// </summary>
	/// <param name="pans">False leaves out the pan.</param>
	public bool Begin(double startMetresPerPixel, double peakMetresPerPixel, double endMetresPerPixel, bool pans = true)
	{
		// Cancelling first leaves a refused move inactive and clears the fixed descent start left
		// by any earlier move.
		Cancel();
		if (!(startMetresPerPixel > 0) || !double.IsFinite(startMetresPerPixel) ||
			!(peakMetresPerPixel > 0) || !double.IsFinite(peakMetresPerPixel) ||
			!(endMetresPerPixel > 0) || !double.IsFinite(endMetresPerPixel))
			return false;

		_startLog = Math.Log(startMetresPerPixel);
		_endLog = Math.Log(endMetresPerPixel);
		// The peak is never below either end, so neither zoom span is negative.
		_peakLog = Math.Max(Math.Log(peakMetresPerPixel), Math.Max(_startLog, _endLog));
		_climbSeconds = PhaseSeconds(_peakLog - _startLog);
		_panSeconds = pans ? PanSeconds : 0;
		// With a 2.1 s climb and the 1.8 s pan, the pan starts at 1.65 s. With a descent as well,
		// the descent starts at max(2.1, 1.65 + 1.8 - 0.45) = 3.0 s.
		_panStartSeconds = Math.Max(0,
			_climbSeconds - (_climbSeconds > 0 && _panSeconds > 0 ? PhaseOverlapSeconds : 0));
		_descentSeconds = PhaseSeconds(_peakLog - _endLog);
		_descentStartSeconds = Math.Max(_climbSeconds, _panStartSeconds + _panSeconds -
			(_panSeconds > 0 && _descentSeconds > 0 ? PhaseOverlapSeconds : 0));
		DurationSeconds = _descentStartSeconds + _descentSeconds;
		ElapsedSeconds = 0;
		MetresPerPixel = startMetresPerPixel;
		ClimbProgress = _climbSeconds > 0 ? 0 : 1;
		PanProgress = _panSeconds > 0 ? 0 : 1;
		DescentProgress = 0;
		// This happens only when no phase takes time: both zooms are under 0.05 decades and there
		// is no pan. The scale snaps to the end and the move stays inactive.
		if (DurationSeconds <= 0)
		{
			MetresPerPixel = endMetresPerPixel;
			DescentProgress = 1;
			return false;
		}
		IsActive = true;
		return true;
	}

	/// <summary>
	/// Points the flight at a new arrival scale, never above the peak. The
	/// peak and the clock stay as they were.
	/// </summary>
	public void RetargetEnd(double endMetresPerPixel)
	{
		if (!IsActive || !(endMetresPerPixel > 0) || !double.IsFinite(endMetresPerPixel))
			return;
		// Only the end moves. A descent already under way bends toward it on the next Advance.
		_endLog = Math.Min(Math.Log(endMetresPerPixel), _peakLog);
	}

	/// <summary>
	/// Advances the move by the real time that elapsed.
	/// </summary>
	public void Advance(double realDeltaSeconds)
	{
		if (!IsActive || !double.IsFinite(realDeltaSeconds) || realDeltaSeconds <= 0)
			return;

		// Clamping to the duration makes the last step land exactly on the end.
		ElapsedSeconds = Math.Min(DurationSeconds, ElapsedSeconds + realDeltaSeconds);
		ClimbProgress = Progress(ElapsedSeconds, 0, _climbSeconds);
		PanProgress = Progress(ElapsedSeconds, _panStartSeconds, _panSeconds);
		if (ElapsedSeconds < _descentStartSeconds)
		{
			// Scale moves in log space, so each equal share of progress multiplies it by the same
			// ratio.
			MetresPerPixel = Math.Exp(_startLog + (_peakLog - _startLog) * ClimbProgress);
		}
		else
		{
			if (!_descentFromFixed)
			{
				// The descent starts from the scale the climb reached, fixed
				// once so the leg already drawn stays put.
				_descentFromLog = _startLog + (_peakLog - _startLog) * ClimbProgress;
				_descentFromFixed = true;
			}
			DescentProgress = Progress(ElapsedSeconds, _descentStartSeconds, _descentSeconds);
			MetresPerPixel = Math.Exp(_descentFromLog + (_endLog - _descentFromLog) * DescentProgress);
		}

		// The finish snaps the scale to the exact end and every progress to 1, dropping the
		// rounding of Exp.
		if (ElapsedSeconds < DurationSeconds)
			return;
		MetresPerPixel = Math.Exp(_endLog);
		ClimbProgress = 1;
		PanProgress = 1;
		DescentProgress = 1;
		IsActive = false;
	}

	/// <summary>Abandons the move, at whatever scale it last reached.</summary>
	public void Cancel()
	{
		// Scale and progress keep their last values.
		IsActive = false;
		ElapsedSeconds = 0;
		DurationSeconds = 0;
		_descentFromFixed = false;
	}

	/// <summary>
	/// The highest scale worth passing through for a leg of the given length in
	/// light years: the larger of the scale that leaves both ends on screen and
	/// one that grows with a power of the span, and never below either end.
	/// </summary>
	public static double PeakMetresPerPixel(
		double separationLightYears, double viewShortPixels,
		double startMetresPerPixel, double endMetresPerPixel)
	{
		double longest = Math.Max(startMetresPerPixel, endMetresPerPixel);
		if (!(viewShortPixels > 0) || !double.IsFinite(separationLightYears) ||
			!(separationLightYears > 0))
			return longest;

		// Both candidates are in light years per pixel. A 10 ly leg on a 1000 px view fits at 10 /
		// 350 ≈ 0.029, while 60000 · 10^0.3 / 1000 ≈ 120 wins.
		double fit = separationLightYears / (viewShortPixels * SeparationViewFraction);
		double dwarfRange = PeakSpanLightYears *
			Math.Pow(separationLightYears, PeakSpanExponent) / viewShortPixels;
		double longWay = AstronomicalUnits.LightYearsToMetres(Math.Max(fit, dwarfRange));
		return Math.Max(longest, longWay);
	}

	/// <summary>
	/// One system's own map's presence, faded across the decade around its
	/// handoff scale.
	/// </summary>
	public static float MapOpacity(double metresPerPixel, double handoffMetresPerPixel)
	{
		if (!(metresPerPixel > 0) || !(handoffMetresPerPixel > 0))
			return 0f;

		// t is the distance from the handoff in decades. Opacity rises from 0 at half a decade
		// below the handoff to 1 at half a decade above it.
		double t = Math.Log10(metresPerPixel / handoffMetresPerPixel);
		return (float)SmoothStep((t + StarfieldFadeDecades / 2) / StarfieldFadeDecades);
	}

	/// <summary>
	/// The background star-field's share of the frame: opaque up to a hold
	/// past the map's handoff, then fading out over a decade.
	/// </summary>
	public static float StarfieldOpacity(double metresPerPixel, double handoffMetresPerPixel)
	{
		if (!(metresPerPixel > 0) || !(handoffMetresPerPixel > 0))
			return 1f;

		// For a handoff of 1e9 m/px, the field stays opaque up to 10^14.5 and is gone by 10^15.5.
		double peak = Math.Log10(handoffMetresPerPixel) + MapHandoffHalfDecades +
			StarfieldHoldDecades;
		double t = Math.Log10(metresPerPixel) - peak;
		return (float)(1 - SmoothStep(t / StarfieldFadeDecades));
	}

	/// <summary>
	/// The scale at which a system's map hands over to its star: from the
	/// craft's distance to the star and the star's size, kept half a decade
	/// below the flight's farthest scale and half a decade above the view's.
	/// </summary>
	public static double HandoffMetresPerPixel(
		double craftToStarMetres, double starRadiusMetres,
		double viewMetresPerPixel, double flightFarthestMetresPerPixel)
	{
		// A non-positive or non-finite input contributes 0, so the other input decides.
		double fromDistance = craftToStarMetres > 0 && double.IsFinite(craftToStarMetres) ?
			craftToStarMetres / 6 :
			0;
		double fromStar = starRadiusMetres > 0 && double.IsFinite(starRadiusMetres) ?
			starRadiusMetres / 2 :
			0;
		double step = Math.Pow(10, MapHandoffHalfDecades);
		double high = Math.Max(fromDistance, fromStar);
		if (flightFarthestMetresPerPixel > 0 && double.IsFinite(flightFarthestMetresPerPixel))
			high = Math.Min(high, flightFarthestMetresPerPixel / step);
		// The view's floor applies last, so it wins whenever it exceeds the flight's cap.
		return Math.Max(high, viewMetresPerPixel * step);
	}

	private static double PhaseSeconds(double logSpan)
	{
		// The span is a natural log; dividing by ln 10 gives decades.
		double decades = logSpan / Math.Log(10);
		return decades < MinimumZoomDecades ?
			0 :
			Math.Clamp(
				ZoomBaseSeconds + ZoomSecondsPerDecade * decades,
				MinimumZoomSeconds,
				MaximumZoomSeconds);
	}

	private static double SmoothStep(double t)
	{
		t = Math.Clamp(t, 0, 1);
		return t * t * (3 - 2 * t);
	}

	private static double Progress(double elapsed, double start, double duration)
	{
		if (duration <= 0)
			return elapsed >= start ? 1 : 0;

		double t = Math.Clamp((elapsed - start) / duration, 0, 1);
		// This is a quintic smootherstep, with zero velocity and acceleration at both ends. A
		// zero-length phase jumps from 0 to 1 at its start.
		return t * t * t * (t * (t * 6 - 15) + 10);
	}
}
