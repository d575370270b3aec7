using System;
using System.Numerics;
using GarleZa.Core.Bodies;
using GarleZa.Core.Maths;
using GarleZa.Core.Sim;
using GarleZa.Net.Presentation;

namespace GarleZa.Net;

/// <summary>
/// How a remote vessel is put on screen from the snapshots its owner sends: a slightly
/// delayed playback of its history, the owner's conic while it is on rails, or the
/// owner's shared clock. Corrections between what was shown and what arrives are
/// smoothed away instead of drawn as jumps.
/// </summary>
public sealed partial class RemoteMotion
{
    /// <summary>How far behind the newest snapshot a vessel is drawn at first.</summary>
    public const double InterpolationDelaySeconds = 0.1;
    /// <summary>The smallest playback lag.</summary>
    public const double MinInterpolationDelaySeconds = 0.03;
    /// <summary>
    /// Playback interpolates between snapshots, so its lag must cover the interval
    /// between two of what actually arrive; the lag is kept at least this many gap
    /// estimates behind.
    /// </summary>
    public const double BufferedIntervals = 2;
    /// <summary>
    /// Added to the buffered gaps in the lag target. At zero it adds nothing.
    /// </summary>
    public const double JitterAllowanceSeconds = 0;
    /// <summary>
    /// The playback lag is capped here. Apply raises this cap by up to MaxPresentationLeadSeconds
    /// of lead.
    /// </summary>
    public const double MaxInterpolationDelaySeconds = 0.5;
    public const double MaxPresentationLeadSeconds = 1;
    /// <summary>
    /// Past the newest record, playback dead reckons at most this far, times the warp scale.
    /// </summary>
    public const double MaxExtrapolationSeconds = 0.25;
    public const double GhostSeconds = 2;
    /// <summary>
    /// Correction decay time constants: 0.12 s at or above the large thresholds and 0.25 s at or
    /// below the small ones, blended linearly between. For example, a 0.625 m correction is
    /// halfway, so it decays with 0.185 s.
    /// </summary>
    public const double SmoothingSeconds = 0.12;
    public const double SmallSmoothingSeconds = 0.25;
    public const double SmallCorrectionMetres = 0.25;
    public const double LargeCorrectionMetres = 1;
    public const double SmallCorrectionRadians = 0.01;
    public const double LargeCorrectionRadians = 0.05;
    /// <summary>
    /// The smoothing limit is max(40 m, speed × 1 s) × warp scale, so at 200 m/s a correction up to
    /// 200 m is smoothed. Anything larger is dropped at once.
    /// </summary>
    public const double MaxSmoothedCorrectionMetres = 40;
    public const double MaxSmoothedCorrectionSeconds = 1;

    /// <summary>When set, every draw records its path in <see cref="LastTrace"/>.</summary>
    public static bool Tracing;

    /// <summary>Set to learn about playback redraws that move a vessel by a lot.</summary>
    internal static Action<string>? JumpDebug;
    /// <summary>
    /// JumpDebug reports a frame only when the drawn move exceeds speed × dt by more than this.
    /// </summary>
    private const double JumpDebugMetres = 2.0;

    // ── playback ───────────────────────────────────────────────────────────────

    /// <summary>True when the last tick drew the vessel from its playback history.</summary>
    private bool _drawnByPlayback;
    /// <summary>
    /// The position of the last playback draw, compared with the next draw to report jumps.
    /// </summary>
    private PreciseVec2 _lastDrawnPosition;
    private double _lastCorrection;

    /// <summary>True for a piece seeded from a prediction before its own history arrived.</summary>
    private bool _fromPrediction;

    /// <summary>
    /// Ring of records: _head indexes the newest, and _count grows to Capacity and then stays there
    /// while the oldest are overwritten.
    /// </summary>
    private int _count;
    private int _head;

    /// <summary>
    /// Without a reported lag, the owner clock aims this many seconds × rate behind its estimate.
    /// </summary>
    public const double OwnerClockLagSeconds = 0.25;
    /// <summary>
    /// Time constant with which the owner clock is pulled toward its target.
    /// </summary>
    public const double OwnerClockSettleSeconds = 1.0;
    /// <summary>
    /// The owner rate is measured over the arrivals received within this many real seconds.
    /// </summary>
    public const double OwnerRateWindowSeconds = 2.0;
    private const int ArrivalCapacity = 64;
    private int _arrivalCount;
    private int _arrivalHead;
    /// <summary>
    /// The sum of all real time passed in. Arrival samples are stamped with it.
    /// </summary>
    private double _realClock;
    private double _latenessPeak;
    private bool _lastRecordPlayed;
    private bool _hasShown;
    private PreciseVec2 _shownPosition;
    private Vec2D _shownVelocity;
    private double _shownAngle;
    private double _shownAngularVelocity;
    /// <summary>
    /// Decaying correction added to the drawn state. It is zero when nothing is being smoothed.
    /// </summary>
    private Vec2D _offset;
    private double _angleOffset;

    /// <summary>How far from its parent a piece may appear and still count as shed by it.</summary>
    public const double SplitReachMetres = 250;
    public const double SplitSpeedMetresPerSecond = 100;

    /// <summary>
    /// Zero means no unshaped shift has been measured. A new topology value measures a new one.
    /// </summary>
    private ulong _unshapedTopology;
    private Vec2D _unshapedShift;
    private double _unshapedPivot;
    private double _unshapedTurn;

    private const double FastPlaybackShare = 1.5;
    /// <summary>
    /// Each bisection step halves the search interval, so 16 steps leave 1/65536 of it.
    /// </summary>
    private const int GroundSearchSteps = 16;
    /// <summary>
    /// While rejoining, the smoothing limit uses speed × 3.5 s instead of speed × 1 s.
    /// </summary>
    public const double RejoinEaseLimitSeconds = 3.5;
    /// <summary>
    /// A rejoin ease ends after at most this many real seconds.
    /// </summary>
    public const double RejoinEaseMaxSeconds = 8;
    /// <summary>
    /// Keeps the carried shown state through draws that happen before any record arrives.
    /// </summary>
    private bool _carriedShown;
    private const double OnConicMetres = 0.25;
    private const double OnConicRadians = 0.005;
    /// <summary>
    /// The owner clock always advances at least half the rate, up to the ceiling.
    /// </summary>
    private const double MinimumOwnerClockPace = 0.5;
    /// <summary>
    /// Without rails or an ahead report, the owner clock may run at most this × rate (bounded 1 to
    /// 10) past the newest arrival.
    /// </summary>
    public const double OwnerExtrapolationSeconds = 1;
    /// <summary>
    /// After a rate fall, a target gap larger than this × the old rate is taken at once.
    /// </summary>
    public const double OwnerClockReplaySeconds = 1;
    /// <summary>
    /// The rate counts as fallen when it drops below half of the previous rate. This state lasts 3
    /// real seconds.
    /// </summary>
    private const double RateFellFraction = 0.5;
    private const double RateFellWindowSeconds = 3;

    /// <summary>
    /// The clock that owner heartbeats advance. NaN until an arrival anchors it.
    /// </summary>
    public double OwnerPlaybackClock => _ownerPlaybackClock;

    /// <summary>The owner clock the vessel was last drawn at, NaN when it was not.</summary>
    public double OwnerDrawnClock => _ownerDrawnClock;

    // ── boundaries between the three motions ───────────────────────────────────

    /// <summary>How far past the newest arrival a world clock may draw a vessel.</summary>
    public const double OwnerClockOvershootSeconds = 1.0;

    // ── attitude ───────────────────────────────────────────────────────────────

    /// <summary>
    /// Attitude extrapolates one response ahead and fades the rest away — an owner can
    /// change heading at any moment and a client must not swing THROUGH the turn.
    /// </summary>
    public const double AttitudeLeadSeconds = 0.25;
    /// <summary>
    /// Lead beyond AttitudeLeadSeconds approaches this extra amount, so the total never exceeds 0.4
    /// s.
    /// </summary>
    public const double AttitudeFadeSeconds = 0.15;

    /// <summary>The largest angular acceleration extrapolated from two arrivals.</summary>
    public const double MaxExtrapolatedAngularAccel = 20;

    /// <summary>How long a measured change of spin is carried forward.</summary>
    public const double TurnChangeSeconds = 0.1;

    // ── lower clearance and ascent projection ───────────────────────────────────

    /// <summary>
    /// Projection ahead of the playback is reduced near the ground and reaches its full
    /// share at this clearance.
    /// </summary>
    public const double ProjectionClearanceMetres = 30.0;
    /// <summary>
    /// 0.3 s of history is needed before projection is fully trusted.
    /// </summary>
    public const double ProjectionRampSeconds = 3.0 * InterpolationDelaySeconds;

    public MovingPartPresentation MovingParts { get; } = new MovingPartPresentation(1024);

    /// <summary>
    /// Apply resets this every frame from the requested lead.
    /// </summary>
    private double _delayCeiling = MaxInterpolationDelaySeconds;
    /// <summary>
    /// NaN until playback measures its lag. The first playback draw takes the lag directly.
    /// </summary>
    private double _simDelay = double.NaN;
    /// <summary>
    /// Negative infinity means the motion was never split, so no acceleration pair is skipped.
    /// </summary>
    private double _splitTime = double.NegativeInfinity;
    private readonly Record[] _records = new Record[Capacity];
    private readonly double[] _arrivalReal = new double[ArrivalCapacity];
    private readonly double[] _arrivalTime = new double[ArrivalCapacity];
    private double _ownerRate = double.NaN;
    private double _reportedOwnerRate = double.NaN;
    private double _ownerClock = double.NaN;
    private double _ownerEstimate = double.NaN;
    private double _ownerPlaybackClock = double.NaN;
    private double _ownerDrawnClock = double.NaN;
    private double _delay = InterpolationDelaySeconds;
    /// <summary>
    /// Starting gap estimate. With BufferedIntervals of 2, the lag target starts at 0.1 s.
    /// </summary>
    private double _gapEma = 0.05;
    /// <summary>
    /// When set, the next UpdateDelay sets the lag from the current lateness instead of slewing to
    /// it.
    /// </summary>
    private bool _resumeDelayPending = true;
    private double _measuredNewest = double.NegativeInfinity;
    private double _lastApplied = double.NaN;
    private double _restSince = double.NegativeInfinity;
    private double _ownerStartClock = double.NaN;
    private double _adoptedClock = double.NaN;
    /// <summary>
    /// NaN when not rejoining. Otherwise it holds the real seconds of ease left.
    /// </summary>
    private double _rejoinEaseLeft = double.NaN;
    private double _rateFellAt = double.NegativeInfinity;
    private double _rateBeforeFall = 1;
    /// <summary>
    /// Scales the extrapolated spin change. It is set each playback frame from ground clearance.
    /// </summary>
    private double _turnChangeShare = 1;
}
