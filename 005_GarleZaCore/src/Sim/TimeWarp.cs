using System;
using System.Collections.Generic;

namespace GarleZa.Core.Sim
{
    /// <summary>
    /// Discrete warp ladder; each rung sets the commanded tickDt multiplier.
    /// Sim time advances at rate × wall-clock.
    /// Defaults mirror KSP-style timewarp rates (1×…1e14).
    ///
    /// Negative `index` values are *slow-motion* positions. Index <c>-1</c> is
    /// half-speed, <c>-2</c> quarter-speed, <c>-3</c> tenth-speed and <c>-4</c>
    /// pauses the simulation.
    /// </summary>
    public sealed class TimeWarp
    {
        internal const int ResumeCheckpointVersion = 5;

        public TimeWarp(IList<double>? levels = null)
        {
            // A caller's list is copied into an array the instance owns, so later changes to that
            // list do not reach the ladder. The default ladder array is shared by every instance
            // that uses it.
            _levels = levels == null ? DefaultLevels : levels.ToArray();
            // Before any interstellar passage the in-system cap applies: rung 27 (5e11×) on the
            // default 31-rung ladder.
            _effectiveMaxIndex = TopIndex;
        }

        // ── Ladder ──
        /// <summary>
        /// Real-time = 1×. Indices below this are slow motion; indices above
        /// this are time-warped.
        /// </summary>
        public const int RealTimeIndex = 0;

        /// <summary>Rate 0: the simulation is paused.</summary>
        public const int PausedIndex = -4;
        /// <summary>
        /// The rates for these rungs come from RateAt: 0.1, 0.25 and 0.5.
        /// </summary>
        public const int TenthSpeedIndex = -3;
        public const int QuarterSpeedIndex = -2;
        public const int HalfSpeedIndex = -1;

        /// <summary>Highest rung while inside a star system.</summary>
        public const int InSystemTopIndex = 27;

        /// <summary>Rung cap applied when a star-to-star passage ends.</summary>
        public const int ArrivalTopIndex = 18;

        /// <summary>Highest rate at which thrust and attitude stay under physical control.</summary>
        public const double MaxNumericIntegrationRate = 10d;

        /// <summary>Rate of the in-system top rung.</summary>
        public static double InSystemMaxRate => DefaultLevels[InSystemTopIndex];

        /// <summary>
        /// These static values describe the default ladder, even for an instance built with a
        /// custom one. The default ladder has 31 rungs, so this is 30.
        /// </summary>
        public static int DefaultLastLevelIndex => DefaultLevels.Length - 1;

        /// <summary>Highest configured non-negative rung.</summary>
        public static double MaxDefaultRate { get { var l = DefaultLevels; return l[l.Length - 1]; } }

        /// <summary>Rung cap for thrust between stars.</summary>
        public const int InterstellarThrustMaxIndex = 6;
        /// <summary>
        /// This is 10000× on the default ladder.
        /// </summary>
        public static double InterstellarThrustMaxRate => DefaultLevels[InterstellarThrustMaxIndex];

        /// <summary>Rung cap for vacuum thrust.</summary>
        public const int VacuumThrustMaxIndex = 8;

        /// <summary>Rung cap for sail thrust.</summary>
        public const int SailThrustMaxIndex = 13;

        /// <summary>
        /// Rung cap (10×) while numeric integration is required; default thrust
        /// cap for <see cref="ClampForGameplay"/> and <see cref="ApplyRailsWarpGate"/>.
        /// </summary>
        public const int NumericWarpMaxIndex = 3;
        /// <summary>Rung cap (10×) for thrusting vessels.</summary>
        public const int ThrustMaxIndex = 3;

        /// <summary>Rung caps (10×) near a surface and inside an atmosphere.</summary>
        public const int NearSurfaceMaxIndex = 3;
        /// <summary>
        /// On the default ladder rung 3 is 10×, equal to MaxNumericIntegrationRate, so these caps
        /// keep physical controls available.
        /// </summary>
        public const int AtmosphereMaxIndex = 3;

        /// <summary>Contact-phase auto-slow: deepest warp before the floor.</summary>
        public const int BodyBurnFloorIndex = 3;
        /// <summary>
        /// Auto-slow lead before a body burn: one hour of simulated time.
        /// </summary>
        public const double BodyBurnAutoReduceLeadSeconds = 3600.0;

        /// <summary>Auto-slow lead before SOI entry, crew wake and rails hazards.</summary>
        public const double SoiEntryAutoReduceLeadSeconds = 5.0;

        /// <summary>Lead before an orbit-tap warp target.</summary>
        public const double OrbitTapWarpLeadSeconds = 5.0;

        /// <summary>Lead before atmosphere entry.</summary>
        public const double AtmosphereEntryWarpLeadSeconds = 1.0;

        /// <summary>
        /// Lead before a burn point: timewarp settles to 1× ahead of it.
        /// </summary>
        public const double BurnPointWarpLeadSeconds = 30.0;
        /// <summary>Rate of the vacuum-thrust rung.</summary>
        public const double MaxVacuumThrustRate = 100_000d;

        /// <summary>
        /// Every lead test adds this 1 ms, so a ramp sum equal to the time left up to round-off
        /// still counts as due.
        /// </summary>
        private const double FpSlopSeconds = 0.001;

        // ── State ──
        private readonly double[] _levels;
        private int _commandedIndex;
        private int _effectiveMaxIndex;
        /// <summary>
        /// Positive infinity means there is no body rate cap.
        /// </summary>
        private double _bodyMaxRate = double.PositiveInfinity;
        private TimeWarpClampReason _clampReason;
        private bool _railsWarpBlocked;
        private bool _bodyBurnReductionFired;
        private bool _soiEntryReductionFired;
        private string? _soiEntryReductionTargetKey;
        private double _orbitTapStepUpDwell = double.PositiveInfinity;
        private bool _orbitTapDescentActive;
        private bool _interstellarLadder;
        private int _resumeBetweenStarsIndex = NoResume;
        /// <summary>
        /// int.MinValue can never be a valid stored rung, since a stored rung must lie above real
        /// time.
        /// </summary>
        private const int NoResume = int.MinValue;

        /// <summary>
        /// Passing-zone check: within one ~30 Hz frame the ship may cover at most
        /// 1/8 of the destination zone radius.
        /// </summary>
        private const double PassingFrameSeconds = 1.0 / 30.0;
        private const double PassingZoneSharePerFrame = 1.0 / 8.0;

        /// <summary>
        /// One pass serves both reading and writing, so the order of archive calls below is the
        /// stored layout. Writing requires a non-null source. BurnLimit, the auto-slow record and
        /// ApproachBodyId are not archived and start at their defaults on read.
        /// </summary>
        internal static TimeWarp VisitCheckpoint(TimeWarp? source, StateCheckpointArchive archive)
        {
            var count = archive.Count(source?._levels.Length ?? 0);
            if (count == 0)
                throw new ArgumentException("Checkpoint warp ladder is empty.");
            var levels = archive.IsReading ? new double[count] : source!._levels;
            for (int index = 0; index < count; index++)
            {
                double value = archive.Number(levels[index]);
                // The check also runs while writing, so a ladder holding a zero, negative, NaN or
                // infinite rate throws instead of being stored.
                if (!double.IsFinite(value) || value <= 0d)
                    throw new ArgumentException("Invalid checkpoint warp rate.");
                if (archive.IsReading) levels[index] = value;
            }

            // On read, the constructor sets the effective max from the in-system ladder, and the
            // archived value overwrites it next.
            var warp = archive.IsReading ? new TimeWarp(levels) : source!;
            warp._commandedIndex = archive.Integer(warp._commandedIndex);
            warp._effectiveMaxIndex = archive.Integer(warp._effectiveMaxIndex);
            // The interstellar flag is restored only further down. These ranges therefore use the
            // full ladder length rather than TopIndex.
            if (warp._commandedIndex < PausedIndex || warp._commandedIndex >= count
                || warp._effectiveMaxIndex < PausedIndex || warp._effectiveMaxIndex >= count)
            {
                throw new ArgumentException("Invalid checkpoint warp index.");
            }
            warp._bodyMaxRate = archive.Number(warp._bodyMaxRate);
            warp._clampReason = archive.Enumeration(warp._clampReason);
            warp._railsWarpBlocked = archive.Boolean(warp._railsWarpBlocked);
            warp._bodyBurnReductionFired = archive.Boolean(warp._bodyBurnReductionFired);
            warp._soiEntryReductionFired = archive.Boolean(warp._soiEntryReductionFired);
            warp._soiEntryReductionTargetKey = archive.Text(warp._soiEntryReductionTargetKey);
            warp._orbitTapStepUpDwell = archive.Number(warp._orbitTapStepUpDwell);
            warp._orbitTapDescentActive = archive.Boolean(warp._orbitTapDescentActive);
            // Checkpoints with SchemaVersion below 3 or 5 skip these fields and keep the
            // constructor values: the in-system ladder and no remembered rung.
            if (archive.SchemaVersion >= 3)
                warp._interstellarLadder = archive.Boolean(warp._interstellarLadder);
            if (archive.SchemaVersion >= 5)
            {
                warp._resumeBetweenStarsIndex = archive.Integer(warp._resumeBetweenStarsIndex);
                // A remembered rung must lie above real time, which is the only kind ArriveAtStar
                // stores.
                if (warp._resumeBetweenStarsIndex != NoResume
                    && (warp._resumeBetweenStarsIndex <= 0 || warp._resumeBetweenStarsIndex >= count))
                {
                    throw new ArgumentException("Invalid checkpoint warp resume index.");
                }
            }
            return warp;
        }

        /// <summary>
        /// Shallow copy: the clone shares the _levels array, which nothing in this class writes
        /// after construction.
        /// </summary>
        internal TimeWarp Snapshot() => (TimeWarp)MemberwiseClone();

        internal void RestoreFrom(TimeWarp source)
        {
            // A snapshot from an instance with a different ladder is refused, because its rung
            // indices would map to different rates. Unlike the checkpoint, this restore also
            // carries BurnLimit, the auto-slow record and ApproachBodyId.
            if (!_levels.AsSpan().SequenceEqual(source._levels))
                throw new InvalidOperationException("Recovery cannot replace the warp ladder.");
            _commandedIndex = source._commandedIndex;
            _effectiveMaxIndex = source._effectiveMaxIndex;
            _bodyMaxRate = source._bodyMaxRate;
            _clampReason = source._clampReason;
            BurnLimit = source.BurnLimit;
            _railsWarpBlocked = source._railsWarpBlocked;
            _bodyBurnReductionFired = source._bodyBurnReductionFired;
            _soiEntryReductionFired = source._soiEntryReductionFired;
            _soiEntryReductionTargetKey = source._soiEntryReductionTargetKey;
            _orbitTapStepUpDwell = source._orbitTapStepUpDwell;
            _orbitTapDescentActive = source._orbitTapDescentActive;
            _interstellarLadder = source._interstellarLadder;
            _resumeBetweenStarsIndex = source._resumeBetweenStarsIndex;
            LastAutoSlowCause = source.LastAutoSlowCause;
            LastAutoSlowVesselId = source.LastAutoSlowVesselId;
            AutoSlowVersion = source.AutoSlowVersion;
            ApproachBodyId = source.ApproachBodyId;
        }

        /// <summary>
        /// Highest reachable rung: the full ladder between stars, otherwise capped
        /// at <see cref="InSystemTopIndex"/>.
        /// </summary>
        public int TopIndex => _interstellarLadder
            ? LastLevelIndex
            : Math.Min(LastLevelIndex, InSystemTopIndex);

        /// <summary>
        /// Set while a star-to-star passage is in progress; unlocks the full ladder.
        /// </summary>
        public bool InterstellarLadder => _interstellarLadder;

        /// <summary>
        /// Between-stars ladder policy. Entering a star-to-star passage resumes
        /// the last between-stars rate (returns true when it raised the rung);
        /// leaving clamps to the arrival cap.
        /// </summary>
        public bool SetInterstellarLadder(bool between)
        {
            // A repeated call with the same value returns before any cap is reapplied.
            if (_interstellarLadder == between) return false;
            _interstellarLadder = between;
            bool raised = false;
            if (between && _resumeBetweenStarsIndex != NoResume)
            {
                // The flag is already set here, so TopIndex is the full ladder.
                int resume = Math.Min(_resumeBetweenStarsIndex, TopIndex);
                // Resuming only raises warp and never lifts the ship out of slow motion or pause.
                if (_commandedIndex >= RealTimeIndex && resume > _commandedIndex)
                {
                    _commandedIndex = resume;
                    raised = true;
                }
                // The remembered rung is used up even when it did not raise the commanded rung.
                ForgetResume();
            }
            // The effective max is only shrunk here. On entering a passage it keeps its old value
            // until ClampForGameplay resets it to TopIndex.
            if (_effectiveMaxIndex > TopIndex) _effectiveMaxIndex = TopIndex;
            // On the default ladder, leaving a passage at rung 30 (1e14×) drops to rung 18 (5e8×).
            var cap = between ? TopIndex : Math.Min(TopIndex, ArrivalTopIndex);
            if (_commandedIndex > cap)
            {
                _commandedIndex = cap;
                NoteAutoSlow(WarpAutoSlowCause.Cap);
            }
            return raised;
        }

        /// <summary>
        /// Star-to-star passage ended. Clamps the commanded rung to the passing cap
        /// (or the arrival cap) and remembers the between-stars rung for a later
        /// passage unless the arrival was <paramref name="planned"/>.
        /// </summary>
        public void ArriveAtStar(bool planned, int? passingTopIndex)
        {
            // This is read before the cap below lowers it, so the remembered rung is the one flown
            // between stars.
            var betweenRate = _commandedIndex;
            var wasBetween = _interstellarLadder;
            _interstellarLadder = false;
            if (_effectiveMaxIndex > TopIndex) _effectiveMaxIndex = TopIndex;
            // On the default ladder the passing cap is held to 18…27: 23 stays 23, 10 becomes 18
            // and 29 becomes 27.
            var cap = passingTopIndex.HasValue
                ? Math.Clamp(passingTopIndex.Value, Math.Min(TopIndex, ArrivalTopIndex), TopIndex)
                : Math.Min(TopIndex, ArrivalTopIndex);
            if (_commandedIndex > cap)
            {
                _commandedIndex = cap;
                NoteAutoSlow(WarpAutoSlowCause.Cap);
            }
            // A planned arrival, or a plain arrival outside a passage, clears the memory. Only a
            // rung above real time flown between stars is stored, and a passing cap given outside
            // a passage keeps whatever was remembered.
            if (planned || (passingTopIndex is null && !wasBetween)) ForgetResume();
            else if (wasBetween && betweenRate > RealTimeIndex)
                _resumeBetweenStarsIndex = betweenRate;
        }

        /// <summary>
        /// Player warp step; discards any remembered between-stars rung.
        /// </summary>
        public void PilotStep(int direction)
        {
            if (direction > 0) StepUp();
            else if (direction < 0) StepDown();
            // A zero direction still clears the remembered rung.
            ForgetResume();
        }

        /// <summary>
        /// Highest ladder rung at which one frame carries the ship at most 1/8 of
        /// the destination zone radius at the given speed. Never below the arrival
        /// cap, never above the in-system top.
        /// </summary>
        public int PassingTopIndex(double speedMetresPerSecond, double zoneRadiusMetres)
        {
            var interplanetaryTopIndex = Math.Min(InSystemTopIndex, _levels.Length - 1);
            var arrivalFloor = Math.Min(ArrivalTopIndex, interplanetaryTopIndex);
            // Zero, negative or NaN speed returns the in-system top.
            if (!(speedMetresPerSecond > 0)) return interplanetaryTopIndex;
            // maxRate = radius × 30 / (8 × speed). For a 1e15 m zone at 1e5 m/s this is 3.75e10,
            // so the default ladder climbs from rung 18 to rung 23 (2e10×), because rung 24 is
            // 5e10×.
            var maxRate = zoneRadiusMetres * PassingZoneSharePerFrame
                                            / (speedMetresPerSecond * PassingFrameSeconds);
            // The walk stops at the first rung above maxRate, so it relies on the rates rising
            // with index.
            var index = arrivalFloor;
            while (index < interplanetaryTopIndex && _levels[index + 1] <= maxRate) index++;
            return index;
        }

        /// <summary>Remembered between-stars rung, or null when none is remembered.</summary>
        public int? ResumeBetweenStarsIndex =>
            _resumeBetweenStarsIndex != NoResume ? _resumeBetweenStarsIndex : null;

        private void ForgetResume()
        {
            _resumeBetweenStarsIndex = NoResume;
        }

        /// <summary>Status marker for why the effective rate is currently lower.</summary>
        public WarpAutoSlowCause LastAutoSlowCause { get; private set; }
        /// <summary>Vessel or body label for the last reduction, when available.</summary>
        public string? LastAutoSlowVesselId { get; private set; }
        /// <summary>Increments on every automatic warp reduction.</summary>
        public int AutoSlowVersion { get; private set; }

        public void NoteAutoSlow(WarpAutoSlowCause cause, string? vesselId = null)
        {
            LastAutoSlowCause = cause;
            LastAutoSlowVesselId = vesselId;
            // Listeners can spot a new reduction by a changed version even when cause and vessel
            // repeat. In C#'s default unchecked context the counter wraps rather than throws.
            AutoSlowVersion++;
        }

        public IReadOnlyList<double> Levels => _levels;
        public double CommandedRate => RateAt(_commandedIndex);
        public int CommandedIndex => _commandedIndex;
        public int EffectiveMaxIndex => _effectiveMaxIndex;
        public int LastLevelIndex => _levels.Length - 1;
        public TimeWarpClampReason ClampReason => _clampReason;

        /// <summary>
        /// Warp limit for the planned burn, set by the active autopilot while it
        /// runs (null otherwise).
        /// </summary>
        public BurnWarpLimit? BurnLimit { get; set; }
        public bool RailsWarpBlocked => _railsWarpBlocked;

        /// <summary>
        /// True while the orbit-tap descent is stepping warp down toward real time.
        /// </summary>
        public bool OrbitTapDescentActive => _orbitTapDescentActive;

        /// <summary>
        /// Effective rate after clamp: min(commanded, effective max), further clamped to the body rate cap.
        /// </summary>
        public double EffectiveRate
        {
            get
            {
                // Commanded rung 10 (1e6×) under an effective max of 3 gives 10×. A body rate cap
                // of 4 then gives 4×.
                var idx = _commandedIndex < _effectiveMaxIndex ? _commandedIndex : _effectiveMaxIndex;
                var rate = RateAt(idx);
                return Math.Min(rate, _bodyMaxRate);
            }
        }

        /// <summary>True when thrust and attitude should respond at full authority.</summary>
        public bool PhysicalControlsAvailable => AllowsPhysicalControlsAt(EffectiveRate);

        /// <summary>
        /// Pure predicate: thrust and attitude stay responsive through
        /// 10 sim-s/wall-s (rung 3).
        /// </summary>
        public static bool AllowsPhysicalControlsAt(double rate) => rate <= MaxNumericIntegrationRate;

        /// <summary>Commanded rung exceeds the effective max or the body rate cap this tick.</summary>
        public bool IsClamped =>
            _commandedIndex > _effectiveMaxIndex || CommandedRate > _bodyMaxRate;

        /// <summary>Next rung is below both the top rung and the effective max.</summary>
        public bool CanStepUp => _commandedIndex < TopIndex && _commandedIndex < _effectiveMaxIndex;

        public bool CanStepDown => _commandedIndex > PausedIndex;

        public void StepUp()     { if (CanStepUp)   _commandedIndex++; }

        /// <summary>
        /// Jump directly to a ladder rung, clamped to the range
        /// <see cref="PausedIndex"/>…<see cref="TopIndex"/>. Intended for bulk state
        /// application; manual slow-down goes through <see cref="StepDown"/>.
        /// </summary>
        public void SetCommandedIndex(int index)
        {
            // The effective max is not consulted, so the commanded rung may sit above it;
            // EffectiveRate still applies the lower of the two.
            if (index < PausedIndex) index = PausedIndex;
            if (index > TopIndex) index = TopIndex;
            _commandedIndex = index;
        }

        public void StepDown()   { if (CanStepDown) _commandedIndex--; }

        /// <summary>
        /// Signed commanded-index move for one player request. Outside slow motion
        /// a step into the slow-motion range snaps to real time (up) or to pause
        /// (down). Inside slow motion steps are single-rung.
        /// </summary>
        public static int PlayerStepDelta(int commandedIndex, int direction, bool slowMotion)
        {
            if (direction == 0) return 0;
            var dir = direction > 0 ? 1 : -1;
            if (slowMotion) return dir;
            var target = commandedIndex + dir;
            // From real time, a step down goes straight to pause (delta -4), and from pause a step
            // up goes straight to real time (delta +4). The rungs between are visited only when
            // slowMotion is set.
            if (target > PausedIndex && target < RealTimeIndex)
                target = dir > 0 ? RealTimeIndex : PausedIndex;
            return target - commandedIndex;
        }

        /// <summary>
        /// Step down until the effective rate allows physical controls.
        /// </summary>
        public void StepDownToPhysicalControls()
        {
            // This ends at pause at the latest, because CanStepDown is then false.
            while (!PhysicalControlsAvailable && CanStepDown)
                StepDown();
        }

        /// <summary>
        /// Reset to real time and clear the body rate cap and the effective max.
        /// </summary>
        public void ResetToRealTime()
        {
            _commandedIndex = RealTimeIndex;
            _bodyMaxRate = double.PositiveInfinity;
            _effectiveMaxIndex = TopIndex;
            _orbitTapDescentActive = false;
        }

        /// <summary>Reset to real time unless a slow-motion rung is commanded.</summary>
        public void DropToRealTime()
        {
            // A player-chosen slow-motion or paused rung is kept.
            if (_commandedIndex < RealTimeIndex) return;
            ResetToRealTime();
        }

        /// <summary>
        /// Apply gameplay clamp each simulated slice: thrust, near-surface, atmosphere
        /// or numeric-critical cap, first match wins; otherwise the top rung.
        /// </summary>
        public void ClampForGameplay(bool thrustActive, bool nearSurface = false,
            bool atmosphereActive = false, bool numericCriticalActive = false,
            int thrustMaxIndex = NumericWarpMaxIndex)
        {
            // The body rate cap is cleared first, so body dynamics and approach limits must be
            // reapplied after this call in every slice or they lapse.
            _bodyMaxRate = double.PositiveInfinity;
            if (thrustActive)
            {
                _effectiveMaxIndex = thrustMaxIndex;
                _clampReason = TimeWarpClampReason.Thrust;
            }
            else if (nearSurface)
            {
                _effectiveMaxIndex = NearSurfaceMaxIndex;
                _clampReason = TimeWarpClampReason.Surface;
            }
            else if (atmosphereActive)
            {
                _effectiveMaxIndex = AtmosphereMaxIndex;
                _clampReason = TimeWarpClampReason.Atmosphere;
            }
            else if (numericCriticalActive)
            {
                // Numeric-critical shares the near-surface rung, which is 10× on the default
                // ladder.
                _effectiveMaxIndex = NearSurfaceMaxIndex;
                _clampReason = TimeWarpClampReason.Numeric;
            }
            else
            {
                _effectiveMaxIndex = TopIndex;
                _clampReason = TimeWarpClampReason.None;
            }
            // The commanded rung is lowered, not just masked. Warp therefore stays down after the
            // condition clears until it is stepped up again.
            if (_commandedIndex > _effectiveMaxIndex)
            {
                _commandedIndex = _effectiveMaxIndex;
                NoteAutoSlow(WarpAutoSlowCause.Cap);
            }
        }

        /// <summary>
        /// Body dynamics safety: effective rate must not exceed
        /// maxAdvanceSeconds sim-s per frame.
        /// </summary>
        public void ApplyBodyDynamicsLimit(double maxAdvanceSeconds, double frameSeconds)
            => LimitBodyRate(maxAdvanceSeconds, frameSeconds, TimeWarpClampReason.BodyDynamics);

        /// <summary>
        /// Same limit for a body approach; records <paramref name="bodyId"/> when
        /// the limit applies.
        /// </summary>
        public void ApplyBodyApproachLimit(double maxAdvanceSeconds, double frameSeconds, string? bodyId)
        {
            // The id stays unchanged when the limit did not apply.
            if (LimitBodyRate(maxAdvanceSeconds, frameSeconds, TimeWarpClampReason.BodyApproach))
                ApproachBodyId = bodyId;
        }

        /// <summary>
        /// Body the last applied approach limit was computed for.
        /// </summary>
        public string? ApproachBodyId { get; private set; }

        private bool LimitBodyRate(double maxAdvanceSeconds, double frameSeconds, TimeWarpClampReason reason)
        {
            if (!double.IsFinite(maxAdvanceSeconds) || maxAdvanceSeconds <= 0d
                || !double.IsFinite(frameSeconds) || frameSeconds <= 0d)
                throw new ArgumentOutOfRangeException(nameof(maxAdvanceSeconds));
            var r = maxAdvanceSeconds / frameSeconds;
            // Even with both inputs positive and finite, the quotient can underflow to zero, which
            // this second check rejects. An overflow to infinity instead returns false below.
            if (r <= 0d) throw new ArgumentOutOfRangeException(nameof(frameSeconds));
            // A cap no tighter than the rate of the current effective-max rung returns false and
            // leaves the body rate cap and clamp reason untouched.
            if (r >= RateAt(_effectiveMaxIndex)) return false;
            _bodyMaxRate = r;
            // The rung floor is tenth speed, never pause; a lower r still takes hold through the
            // body rate cap in EffectiveRate. For 1 sim-s per 1/60 s frame, r = 60: the default
            // ladder drops to rung 3 (10×, because rung 4 is 100×) and the effective rate is 10.
            // For r = 0.05 it stops at rung -3 and the effective rate is 0.05.
            while (_effectiveMaxIndex > TenthSpeedIndex && RateAt(_effectiveMaxIndex) > r)
                _effectiveMaxIndex--;
            _clampReason = reason;
            if (_commandedIndex > _effectiveMaxIndex)
            {
                _commandedIndex = _effectiveMaxIndex;
                NoteAutoSlow(WarpAutoSlowCause.Cap);
            }
            return true;
        }

        /// <summary>
        /// Rails-only: real thrust or a body's time-warp cutoff stops on-rails warp.
        /// </summary>
        public void ApplyRailsWarpGate(bool thrustActive, bool belowTimewarpRadius,
            int thrustMaxIndex = NumericWarpMaxIndex)
        {
            // The gate only ever lowers the effective max. Loosening comes from ClampForGameplay
            // or ResetToRealTime.
            _railsWarpBlocked = thrustActive | belowTimewarpRadius;
            if (!_railsWarpBlocked) return;
            var maxIndex = belowTimewarpRadius
                ? NearSurfaceMaxIndex
                : thrustMaxIndex;
            if (_effectiveMaxIndex > maxIndex)
            {
                _effectiveMaxIndex = maxIndex;
                // An earlier, more specific clamp reason is kept.
                if (_clampReason == TimeWarpClampReason.None)
                    _clampReason = TimeWarpClampReason.RailsWarpGated;
            }
            if (_commandedIndex > _effectiveMaxIndex)
            {
                _commandedIndex = _effectiveMaxIndex;
                NoteAutoSlow(WarpAutoSlowCause.Cap);
            }
        }

        /// <summary>
        /// Ramp-aware proactive step-down before a body burn: step down one rung
        /// when the lead plus the ramp time from the current rung no longer fits
        /// before the burn. One-shot once the floor rung is reached; re-armed when
        /// the burn leaves the horizon.
        /// </summary>
        public void MaybeReduceForBodyBurn(double? secondsUntilBodyBurn, double tickDt = 1.0 / 60.0)
        {
            // No burn in view re-arms the one-shot latch.
            if (secondsUntilBodyBurn is null)
            {
                _bodyBurnReductionFired = false;
                return;
            }
            var lead = BodyBurnAutoReduceLeadSeconds;
            // Beyond the horizon of a full ramp from the top rung, the latch re-arms as well.
            if (secondsUntilBodyBurn > lead + RampSimTimeFrom(TopIndex, tickDt) + FpSlopSeconds)
            {
                _bodyBurnReductionFired = false;
                return;
            }
            // Once latched, a player step back above the floor is not undone until the burn leaves
            // the horizon or disappears.
            if (_bodyBurnReductionFired) return;
            // If the commanded rung is already at or below the floor, nothing is stepped and the
            // latch stays unset.
            if (_commandedIndex <= BodyBurnFloorIndex) return;
            // This drops one rung per call. With tickDt = 1/60 at rung 5 (1000×), the ramp to the
            // floor takes (1000+100)/60 ≈ 18.3 s, so stepping starts about 3618.3 s before the
            // burn.
            if (secondsUntilBodyBurn <= lead + RampSimTimeFrom(_commandedIndex, tickDt) + FpSlopSeconds)
            {
                StepDown();
                NoteAutoSlow(WarpAutoSlowCause.BodyBurn);
                if (_commandedIndex <= BodyBurnFloorIndex) _bodyBurnReductionFired = true;
            }
        }

        /// <summary>
        /// Same ramp-aware law ahead of SOI entry, down to real time. The
        /// one-shot latch resets when the target key changes.
        /// </summary>
        public void MaybeReduceForSoiEntry(double? secondsUntilSoiEntry, string? targetKey,
            double tickDt = 1.0 / 60.0)
        {
            if (secondsUntilSoiEntry is null || targetKey is null)
            {
                _soiEntryReductionFired = false;
                _soiEntryReductionTargetKey = null;
                return;
            }
            // A new SOI target re-arms the latch so that it gets its own descent.
            if (_soiEntryReductionTargetKey != targetKey)
            {
                _soiEntryReductionFired = false;
                _soiEntryReductionTargetKey = targetKey;
            }
            const double lead = SoiEntryAutoReduceLeadSeconds;
            if (secondsUntilSoiEntry > lead + RampSimTimeFromTo(TopIndex, RealTimeIndex, tickDt) + FpSlopSeconds)
            {
                _soiEntryReductionFired = false;
                return;
            }
            if (_soiEntryReductionFired) return;
            // Being at or below real time inside the horizon latches at once, so a later player
            // step-up is not fought.
            if (_commandedIndex <= RealTimeIndex)
            {
                _soiEntryReductionFired = true;
                return;
            }
            if (secondsUntilSoiEntry <= lead + RampSimTimeFromTo(_commandedIndex, RealTimeIndex, tickDt)
                                            + FpSlopSeconds)
            {
                StepDown();
                NoteAutoSlow(WarpAutoSlowCause.SoiEntry);
                if (_commandedIndex <= RealTimeIndex) _soiEntryReductionFired = true;
            }
        }

        /// <summary>
        /// Horizon within which the ramp-aware law may start slowing from the top
        /// rung: the 5 s lead plus the ramp time down to real time.
        /// </summary>
        public double RampLookaheadSeconds(double tickDt = 1.0 / 60.0) =>
            5.0 + RampSimTimeFromTo(TopIndex, RealTimeIndex, tickDt) + FpSlopSeconds;

        /// <summary>
        /// Step timewarp down one rung ahead of a crew wake, unless already at or
        /// below real time.
        /// </summary>
        public void MaybeReduceForCrewWake(double? secondsUntilWake, string vesselId,
            double tickDt = 1.0 / 60.0)
        {
            // There is no latch here: while the wake is inside the window, each call drops one
            // more rung, stopping at real time.
            if (secondsUntilWake is null || _commandedIndex <= RealTimeIndex) return;
            const double lead = SoiEntryAutoReduceLeadSeconds;
            if (secondsUntilWake <= lead + RampSimTimeFromTo(_commandedIndex, RealTimeIndex, tickDt)
                                        + FpSlopSeconds)
            {
                StepDown();
                NoteAutoSlow(WarpAutoSlowCause.CrewWaking, vesselId);
            }
        }

        /// <summary>
        /// Step timewarp down one rung ahead of a rails hazard, down to
        /// <paramref name="floorIndex"/>.
        /// </summary>
        public void MaybeReduceForRailsHazard(double? secondsUntilHazard, string vesselId,
            double tickDt = 1.0 / 60.0, double lead = SoiEntryAutoReduceLeadSeconds,
            int floorIndex = RealTimeIndex)
        {
            // There is no latch here either: every call inside the window drops one rung until
            // floorIndex.
            if (secondsUntilHazard is null || vesselId is null) return;
            if (secondsUntilHazard > lead + RampSimTimeFromTo(TopIndex, floorIndex, tickDt)
                                        + FpSlopSeconds)
            {
                return;
            }
            if (_commandedIndex <= floorIndex) return;
            if (secondsUntilHazard <= lead + RampSimTimeFromTo(_commandedIndex, floorIndex, tickDt)
                                          + FpSlopSeconds)
            {
                StepDown();
                NoteAutoSlow(WarpAutoSlowCause.Hazard, vesselId);
            }
        }

        /// <summary>
        /// 5 s before <paramref name="secondsUntilTarget"/>, ratchet commanded index down
        /// toward real time through the descent. When the timer reaches zero, force real time.
        /// Above that window, step up no faster than <see cref="OrbitTapWarpStepUpDwellSeconds"/>.
        /// </summary>
        /// <param name="autoWarpMaxIndex">
        /// Ground track / orbit-tap ceiling from the player UI. Does not shorten the
        /// descent lead — only prevents stepping warp above this rung early.
        /// </param>
        public void MaybeAdjustForOrbitTapWarp(double? secondsUntilTarget,
            double tickDt = 1.0 / 60.0, int? autoWarpMaxIndex = null)
        {
            if (secondsUntilTarget is null)
            {
                _orbitTapStepUpDwell = double.PositiveInfinity;
                _orbitTapDescentActive = false;
                return;
            }
            // Manual slow motion owns _commandedIndex; do not promote off pause
            // or auto-step-up while slowed.
            if (_commandedIndex < RealTimeIndex) return;
            // Dwell starts at positive infinity when armed, so the first step-up after a target
            // appears is not delayed. Each step-up resets it to zero.
            _orbitTapStepUpDwell += tickDt;

            // A zero or negative timer forces real time from any rung, ignoring the descent and
            // the player cap.
            if (secondsUntilTarget <= 0)
            {
                _commandedIndex = RealTimeIndex;
                _orbitTapDescentActive = false;
                return;
            }

            const double lead = OrbitTapWarpLeadSeconds;
            // The player cap is forced into 0…LastLevelIndex, and the effective max may then lower
            // it further.
            var playerCap = autoWarpMaxIndex ?? LastLevelIndex;
            if (playerCap < RealTimeIndex) playerCap = RealTimeIndex;
            if (playerCap > LastLevelIndex) playerCap = LastLevelIndex;
            var maxIndex = playerCap < _effectiveMaxIndex ? playerCap : _effectiveMaxIndex;

            // The descent is tested before the cap, so time pressure overrides the
            // one-rung-per-call cap step.
            if (_commandedIndex > RealTimeIndex
                && secondsUntilTarget <= lead + RampSimTimeFromTo(_commandedIndex, RealTimeIndex, tickDt)
                                             + FpSlopSeconds)
            {
                _orbitTapDescentActive = true;
                // Unlike the other auto-slow laws, this descent can drop several rungs in one
                // call, stopping once the ramp from the new rung fits the time left.
                do
                {
                    StepDown();
                    if (_commandedIndex <= RealTimeIndex) break;
                }
                while (secondsUntilTarget
                       <= lead + RampSimTimeFromTo(_commandedIndex, RealTimeIndex, tickDt) + FpSlopSeconds);
                return;
            }

            // Above the cap: step down one rung per call.
            if (_commandedIndex > maxIndex)
            {
                StepDown();
                return;
            }

            var upIndex = _commandedIndex + 1;
            if (upIndex > maxIndex) return;
            if (upIndex > LastLevelIndex) return;
            // Besides the ramp from the new rung, one tick spent at that rung must fit before the
            // descent starts. With tickDt = 1/60 and a step to rung 4 (100×), the limit is 5 +
            // (100+10+5+2)/60 + 100/60 + 0.001 ≈ 8.62 s, and the step is refused at or under that.
            if (secondsUntilTarget <= lead + RampSimTimeFromTo(upIndex, RealTimeIndex, tickDt)
                                         + tickDt * _levels[upIndex] + FpSlopSeconds)
            {
                return;
            }

            // The dwell table is indexed by the target rung. Rungs past its 19 entries use the
            // last entry, 0.4 s.
            var dwellIndex = upIndex < OrbitTapWarpStepUpDwellSeconds.Length
                ? upIndex
                : OrbitTapWarpStepUpDwellSeconds.Length - 1;
            var dwell = OrbitTapWarpStepUpDwellSeconds[dwellIndex];
            if (_orbitTapStepUpDwell < dwell) return;

            _commandedIndex = upIndex;
            _orbitTapStepUpDwell = 0;
        }

        // Simulated time spent stepping down from `fromIndex` to the body-burn
        // floor, one tick per rung.
        private double RampSimTimeFrom(int fromIndex, double tickDt)
        {
            double seconds = 0;
            // Each step down costs one tick at the rate of the rung being left, and the floor's
            // own rung is not counted. The result equals RampSimTimeFromTo(fromIndex,
            // BodyBurnFloorIndex, tickDt).
            for (var k = fromIndex; k > BodyBurnFloorIndex; k--)
                seconds += tickDt * _levels[k];
            return seconds;
        }

        /// <summary>
        /// Simulated time spent stepping down from <paramref name="fromIndex"/> to
        /// <paramref name="toIndex"/>, one tick of <c>tickDt × rate</c> per rung.
        /// </summary>
        private double RampSimTimeFromTo(int fromIndex, int toIndex, double tickDt)
        {
            double seconds = 0;
            for (var k = fromIndex; k > toIndex; k--)
                seconds += tickDt * _levels[k];
            return seconds;
        }

        /// <summary>
        /// Slow-motion rungs have fixed rates independent of the ladder. Indices below PausedIndex
        /// or above LastLevelIndex throw IndexOutOfRangeException.
        /// </summary>
        public double RateAt(int index) => index switch
        {
            PausedIndex => 0,
            TenthSpeedIndex => 0.1,
            QuarterSpeedIndex => 0.25,
            HalfSpeedIndex => 0.5,
            _ => _levels[index]
        };

        // ── Default ladder ──
        private static readonly double[] DefaultLevels =
        {
            1, 2, 5, 10, 100, 1000, 10000, 50000, 100000, 500000,
            1_000_000, 2_000_000, 5_000_000, 10_000_000, 20_000_000, 50_000_000,
            100_000_000, 200_000_000, 500_000_000, 1_000_000_000, 2_000_000_000, 5_000_000_000,
            10_000_000_000, 20_000_000_000, 50_000_000_000, 100_000_000_000,
            200_000_000_000, 500_000_000_000, 1_000_000_000_000,
            10_000_000_000_000, 100_000_000_000_000
        };

        /// <summary>
        /// Minimum hold before each upward orbit-tap step, by target rung; the
        /// last entry applies to all higher rungs.
        /// </summary>
        private static readonly double[] OrbitTapWarpStepUpDwellSeconds =
        {
            0, 0.1, 0.1, 0.1, 0.1, 0.2, 0.4, 0.4, 0.4, 0.4, 0.4,
            0.4, 0.4, 0.4, 0.4, 0.4, 0.4, 0.4, 0.4
        };
    }

    internal static class TimeWarpHelpers
    {
        /// <summary>
        /// Copies element by element into a new array.
        /// </summary>
        public static double[] ToArray(this IList<double> source)
        {
            var arr = new double[source.Count];
            for (int i = 0; i < source.Count; i++) arr[i] = source[i];
            return arr;
        }
    }
}
