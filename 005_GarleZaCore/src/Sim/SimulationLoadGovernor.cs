using System;

namespace GarleZa.Core.Sim;

/// <summary>
/// Predictive wall-time budget for <see cref="SimulationEngine.Tick"/>.
///
/// Measured physics cost is modelled as affine in simulated seconds:
/// constant per-tick overhead plus an incremental cost per in-physics second.
/// The governor caps the next tick's simulated depth so that its predicted
/// wall time stays within <see cref="BudgetSeconds"/>.
///
/// Warped-burn ticks (<see cref="Begin"/>'s flag, above 10x) are predicted from
/// and learned into a separate fit, so they never leak into the ordinary one.
/// </summary>
public sealed class SimulationLoadGovernor
{
    /// <summary>
    /// Target process wall time per engine frame.
    /// </summary>
    public double BudgetSeconds { get; set; } = 1.0 / 120.0;

    /// <summary>The fit used for ordinary ticks.</summary>
    private readonly CostFit _numeric = new();

    /// <summary>
    /// The fit used for warped-burn ticks; it learns only from ticks reported as warped burns.
    /// </summary>
    private readonly CostFit _warpedBurn = new();

    /// <summary>
    /// Set by <see cref="Begin"/>: this tick is a warped burn above 10x, so <see cref="Fit"/> is the
    /// warped-burn one and it is governed regardless of the rate.
    /// </summary>
    private bool _warpedBurnTick;

    /// <summary>Wall time of the current frame; nothing is accounted unless it is positive.</summary>
    private double _frameSeconds;

    /// <summary>The rate the player asked for this tick, before the cap.</summary>
    private double _requestedRate;

    /// <summary>The simulated-seconds depth to which this tick is allowed.</summary>
    private double _cap = double.PositiveInfinity;

    /// <summary>
    /// EWMA of the achieved rate, for the HUD. NaN when there is nothing yet to average: no tick
    /// has been reported since the averages were reset.
    /// </summary>
    private double _achievedRate = double.NaN;

    /// <summary>The request the averages were measured at; NaN after a reset.</summary>
    private double _resetRate = double.NaN;

    /// <summary>EWMA of whether ticks were held below the request, time constant <see cref="LimitedSmoothingSeconds"/>.</summary>
    private double _heldShare;

    /// <summary>
    /// Hysteretic <see cref="Limiting"/> state. Read by callers <i>after</i> <see cref="End"/> has
    /// run, so it must be maintained there, not derived on the read.
    /// </summary>
    private bool _limiting;

    /// <summary>
    /// The achieved rate, capped at the request; zero when nothing has been averaged yet.
    /// </summary>
    public double HeldRate => double.IsNaN(_achievedRate) ? 0 : Math.Min(_achievedRate, _requestedRate);

    /// <summary>
    /// Relative change in the request beyond which the averages are reset.
    /// </summary>
    public const double WarpChangeTolerance = 0.25;

    /// <summary>
    /// Weight of each new observation in a fit's averages; the first sample after a reset is taken
    /// whole instead.
    /// </summary>
    public const double CostSmoothing = 0.25;

    /// <summary>
    /// One tick's observation is capped at this multiple of the fit's prediction, so a single
    /// spike cannot dominate the fit.
    /// </summary>
    public const double MaxCostJump = 4.0;

    /// <summary>
    /// Ticks that advance less simulated time than this are not learned from.
    /// </summary>
    public const double MinSampleSimSeconds = 0.0001;

    /// <summary>A tick counts as held when its cap is below this fraction of the requested depth.</summary>
    public const double LimitedThreshold = 0.9;

    /// <summary>Time constant of the held-share filter.</summary>
    public const double LimitedSmoothingSeconds = 0.5;

    /// <summary>Held share above which the limiting state is entered.</summary>
    public const double LimitedEnterShare = 0.65;

    /// <summary>Held share below which the limiting state is left.</summary>
    public const double LimitedExitShare = 0.35;

    /// <summary>
    /// Lower bound of the fitted slope, as a fraction of the mean cost per simulated second.
    /// </summary>
    public const double MinSlopeShare = 0.25;

    /// <summary>
    /// Whether to govern at all this tick: warped burns, and requests above 1x up to 10x.
    /// </summary>
    private bool Governs(double requestedRate) => _warpedBurnTick || (requestedRate > 1.0 && requestedRate <= 10.0);

    /// <summary>
    /// The fit predictions are made from: the numeric fit, or the warped-burn one
    /// (<see cref="_warpedBurnTick"/>).
    /// </summary>
    private CostFit Fit => _warpedBurnTick ? _warpedBurn : _numeric;

    /// <summary>
    /// Both read the fit chosen by the last Begin, so they switch to the warped-burn fit on
    /// warped-burn ticks.
    /// </summary>
    public double CostPerSimSecond => Fit.Cost;
    public double FixedSeconds => Fit.Fixed;

    /// <summary>
    /// The rate the governor would currently allow. Infinite when nothing governs this
    /// tick, which the caller must read as "use the request".
    /// </summary>
    public double AllowedRate => _frameSeconds > 0 ? _cap / _frameSeconds : double.PositiveInfinity;

    /// <summary>Whether ticks have recently been held below the requested rate, with hysteresis.</summary>
    public bool Limiting => _limiting;

    /// <summary>
    /// Declares the next tick and returns the cap it must respect. Call before
    /// ticking; call <see cref="End"/> with the result after.
    /// </summary>
    public double Begin(double frameSeconds, double requestedRate, bool warpedBurn = false)
    {
        _frameSeconds = frameSeconds;
        // Written as a negation so a NaN reset rate, from construction or Reset, always resets the
        // averages. With averages taken at 4x, requests from 3x to 5x keep them; 6x resets them.
        if (!(Math.Abs(requestedRate - _resetRate) <= WarpChangeTolerance * _resetRate))
        {
            _heldShare = 0;
            _achievedRate = double.NaN;
            _limiting = false;
            _resetRate = requestedRate;
        }
        _requestedRate = requestedRate;
        // A warped-burn flag at 10x or below is ignored here, so such ticks are predicted from the
        // numeric fit.
        _warpedBurnTick = warpedBurn && requestedRate > 10.0;
        var fit = Fit;
        // No cap until the fit has learned a positive cost. Otherwise the depth is the largest of
        // one real-time frame, what fits the budget after overhead, and the frame plus half the
        // budget's worth; the last keeps progress when overhead alone exceeds the budget. Example:
        // budget 1/120 s, Fixed 0.002 s, Cost 0.001 s per sim second: (0.00833 - 0.002) / 0.001 =
        // 6.33 sim seconds, about 380x at 60 fps.
        _cap = Governs(requestedRate) && fit.Cost > 0 && frameSeconds > 0
            ? Math.Max(
                frameSeconds,
                Math.Max(
                    (BudgetSeconds - fit.Fixed) / fit.Cost,
                    frameSeconds + 0.5 * BudgetSeconds / fit.Cost))
            : double.PositiveInfinity;
        return _cap;
    }

    /// <summary>
    /// Reports what the tick actually did. Must be called for every tick, including
    /// ones where the player asked for nothing, so the clock keeps running.
    /// </summary>
    public void End(double simAdvanced, double physicsWallSeconds, bool warpedBurn = false)
    {
        // The negated test also skips a NaN frame time; with no frame nothing is accounted or
        // learned.
        if (!(_frameSeconds > 0)) return;

        {
            // Example: 60 fps at 4x asks for 0.0667 sim seconds; the tick is held when the cap is
            // below 0.06.
            var held = _cap < _frameSeconds * _requestedRate * LimitedThreshold;
            // Frame-rate-independent blend weight: 1/60 s against 0.5 s gives about 0.033 per
            // tick.
            var blend = 1 - Math.Exp(-_frameSeconds / LimitedSmoothingSeconds);
            _heldShare += blend * ((held ? 1.0 : 0.0) - _heldShare);
            // End-of-tick maintenance rather than derived on read: whatever queries Limiting next
            // needs the value, and by then the share has already been blended.
            _limiting = _limiting ? _heldShare > LimitedExitShare : _heldShare > LimitedEnterShare;

            // A negative advance is left out of the achieved rate but still counts toward the held
            // share above.
            if (simAdvanced >= 0)
            {
                var rate = simAdvanced / _frameSeconds;
                _achievedRate = double.IsNaN(_achievedRate)
                    ? rate
                    : _achievedRate + blend * (rate - _achievedRate);
            }
        }

        // Ordinary ticks are learned from only when the request lies in (0, 10]; warped burns
        // always feed their own fit.
        if (!warpedBurn && !(_requestedRate > 0 && _requestedRate <= 10.0)) return;

        // Tiny advances are skipped because the fit divides by its mean simulated depth.
        if (simAdvanced >= MinSampleSimSeconds && physicsWallSeconds >= 0)
        {
            // The fit is picked by End's own flag, not by the one Begin recorded.
            var sample = warpedBurn ? _warpedBurn : _numeric;
            sample.Learn(simAdvanced, physicsWallSeconds);
        }
    }

    /// <summary>
    /// Forgets the learned fits and averages, e.g. when the scene changes.
    /// </summary>
    public void Reset()
    {
        _numeric.Reset();
        _warpedBurn.Reset();
        _warpedBurnTick = false;
        _cap = double.PositiveInfinity;
        _heldShare = 0;
        _achievedRate = double.NaN;
        _limiting = false;
        // NaN makes the next Begin reset the averages to its request.
        _resetRate = double.NaN;
    }

    /// <summary>
    /// One cumulative cost model: observations EWMA'd at <see cref="CostSmoothing"/>,
    /// unit cost the least-squares slope, and overhead the intercept.
    /// </summary>
    private sealed class CostFit
    {
        /// <summary>Wall-time cost of one physics second. Zero until a sample has been learned.</summary>
        public double Cost { get; private set; }

        /// <summary>Constant wall-time overhead of a tick. Zero until a sample has been learned.</summary>
        public double Fixed { get; private set; }

        /// <summary>
        /// Every call passes simAdvanced of at least MinSampleSimSeconds, so the mean depth below
        /// is never zero.
        /// </summary>
        public void Learn(double simAdvanced, double physicsWallSeconds)
        {
            // The first sample after a reset, and any while the fit has learned no cost, is taken at
            // face value; later ones may not exceed MaxCostJump times the fit's prediction.
            var wall = _samples == 0 || Cost <= 0
                ? physicsWallSeconds
                : Math.Min(physicsWallSeconds, (Fixed + Cost * simAdvanced) * MaxCostJump);
            var a = _samples == 0 ? 1.0 : CostSmoothing;
            _samples++;
            // EWMA moments of depth, wall time, depth squared and their product; a first weight of
            // 1 replaces the zeros left by Reset.
            _s += a * (simAdvanced - _s);
            _w += a * (wall - _w);
            _ss += a * (simAdvanced * simAdvanced - _ss);
            _sw += a * (simAdvanced * wall - _sw);

            // Least-squares slope, used only when the spread of the samples is resolved, clamped
            // between MinSlopeShare of the mean cost and the mean cost; overhead is the
            // non-negative intercept.
            var slope = _w / _s;
            // The slope is used only when the depth variance exceeds 0.0001 of the squared mean;
            // identical depths fall back to mean cost with zero overhead. Example: samples (0.05
            // s, 0.004 s) then (0.1 s, 0.006 s) give means 0.0625 and 0.0045, slope 0.04, mean
            // cost 0.072, so Cost 0.04 and Fixed 0.002.
            if (_ss - _s * _s > MinSampleSimSeconds * _s * _s) slope = (_sw - _s * _w) / (_ss - _s * _s);
            // Capping at mean cost keeps the intercept non-negative; the floor keeps Cost positive
            // whenever wall time is.
            Cost = Math.Clamp(slope, MinSlopeShare * (_w / _s), _w / _s);
            Fixed = Math.Max(0, _w - Cost * _s);
        }

        public void Reset()
        {
            _s = _w = _ss = _sw = 0;
            _samples = 0;
            Cost = 0;
            Fixed = 0;
        }

        private double _s;
        private double _w;
        private double _ss;
        private double _sw;
        private int _samples;
    }
}
