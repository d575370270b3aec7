using System;
using System.Collections.Generic;
using GarleZa.Core.Maths;

namespace GarleZa.Core.Rocket.Parts
{
    /// <summary>
    /// The <b>runtime of per-piece motions</b> for one deployable art: it owns every
    /// <see cref="PieceMotionSpec"/>'s OSCILLATOR state (phases, ramped levels), advances
    /// it through simulated time, and summarizes the result as one
    /// <see cref="PieceMotionDelta"/> per piece for the draw path.
    /// <para>
    /// A deployable with no authored motions needs no rig (<see cref="Needed"/> false), and a piece
    /// without motions keeps <see cref="PieceMotionDelta.Identity"/>.
    /// </para>
    /// The clock is SIMULATION TIME, never the render frame: <c>Advance</c> is given simulated seconds,
    /// and a negative or NaN step is treated as zero.
    /// <para>
    /// ANGLE-SOURCED follows (<see cref="PieceMotionSource.Gimbal"/>,
    /// <see cref="PieceMotionSource.ControlDeflection"/>, <see cref="PieceMotionSource.WheelRoll"/>)
    /// track their source without ramping and keep their sign on a mirrored part; every other motion's
    /// signed lateral drive is negated on a mirrored part.
    /// </para>
    /// </summary>
    public sealed class PieceMotionRig
    {
        /// <summary>
        /// One full turn. It is the wrap period for spin angles and for roll deltas.
        /// </summary>
        const double RotationPeriod = 2.0 * Math.PI;

        /// <summary>Per-motion oscillator state: the CURRENT level (1 = cycle/drive applied).</summary>
        struct State
        {
            /// <summary>
            /// For a wheel roll this is the accumulated rolled angle in radians and is never
            /// wrapped. For other kinds it is the drive level.
            /// </summary>
            public double Level;

            /// <summary>
            /// Wave cycle phase [0,1) / spin angle (rad) / scroll offset — which field matters is decided by
            /// the motion's Kind; kept as a PAIR so a Scroll motion carries its second axis. For a wheel
            /// roll, PhaseA is the source angle seen at the last step.
            /// </summary>
            public double PhaseA, PhaseB;

            /// <summary>
            /// The wheel roll's level as last reported by the rebuild, used to detect whether the rolled
            /// angle changed.
            /// </summary>
            public double Shown;
        }

        IReadOnlyList<DeployablePieceSpec> _pieces;

        /// <summary>
        /// Per-piece [first, stop) ranges into the FLAT motion arrays below — motions grouped by owning
        /// piece in piece authoring order then motion order, so a motion's STABLE OWN INDEX is its slot in
        /// the grouped layout and a piece's combine is a contiguous scan that never re-decides ownership.
        /// </summary>
        int[] _firstMotion;

        PieceMotionSpec[] _motions;

        /// <summary>
        /// Whether each FLAT motion belongs to a MIRRORED part instance — the ONLY input the lateral sign
        /// convention takes, captured at bind into an array the hot Rebuild reads without the three-hop
        /// per-piece pointer chase. Lockstep with <see cref="_motions"/>.
        /// </summary>
        bool[] _motionMirrored;

        /// <summary>
        /// Indexed by flat motion index, and kept in lockstep with _motions and _motionMirrored.
        /// </summary>
        State[] _states;

        /// <summary>
        /// Set once oscillator levels have SEEDED from the live sample state; until then a push is treated
        /// as a first sight and SNAPPED rather than ramped (so a built deployment starts at its live
        /// engine state instead of the rocket sitting visibly still while everything eases up).
        /// </summary>
        bool _seeded;

        /// <summary>The per-piece result of the LAST advance, used by <see cref="Resolve"/>.</summary>
        PieceMotionDelta[] _deltas;

        public DeployableSpec Spec {
            get;
            private set;
        }

        public bool IsAnimating {
            get;
            private set;
        }

        /// <summary>
        /// Bumped on every bind and on every rebuild while motion runs or has just stopped — lets a caller
        /// cheaply detect "motion happened".
        /// </summary>
        public int Version {
            get;
            private set;
        }

        readonly DeployableGeometry.Workspace _work = new DeployableGeometry.Workspace();

        public PieceMotionRig(DeployableSpec spec)
        {
            Bind(spec);
        }

        /// <summary>
        /// Rebinds to the art's CURRENT definition; the same spec object is a no-op. Oscillator states are
        /// kept when the new definition has the same motion count, otherwise they are reset and seeded
        /// again on the next advance.
        /// </summary>
        public void Bind(DeployableSpec spec)
        {
            if (ReferenceEquals(Spec, spec)) {
                return;
            }

            State[] oldStates = _states;
            Spec = spec;
            _pieces = DeployableGeometry.EffectivePieces(spec);

            // FLATTEN motions piece-contiguously into parallel arrays + a [first,stop) table, ONCE, at
            // BIND. Every per-frame consumer (the combine, the reported-state walk, seeding, reading-change
            // detection) then scans a cache-friendly contiguous run instead of chasing the authored nested
            // list pieces→motions every frame of every draw pass.
            _firstMotion = new int[_pieces.Count + 1];
            List<PieceMotionSpec> flat = new List<PieceMotionSpec>();
            List<bool> flatMirrored = new List<bool>();
            for (int i = 0; i < _pieces.Count; i++) {
                _firstMotion[i] = flat.Count;
                DeployablePieceSpec piece = _pieces[i];
                for (int m = 0; m < piece.Motions.Count; m++) {
                    flat.Add(piece.Motions[m]);
                    flatMirrored.Add(piece.MirroredArt);
                }
            }
            // A sentinel stop entry lets the last piece read _firstMotion[p + 1]. For example,
            // pieces with 2, 0 and 3 motions give {0, 2, 2, 5}.
            _firstMotion[_pieces.Count] = flat.Count;
            _motions = flat.ToArray();
            _motionMirrored = flatMirrored.ToArray();

            // Reuse depends only on an equal motion count. Each kept slot carries its level and
            // phases over to whatever motion now sits at that flat index.
            _states = oldStates != null && oldStates.Length == _motions.Length
                ? oldStates
                : new State[_motions.Length];
            // Only a newly allocated state array clears the seed. Kept states stay seeded, so the
            // next advance eases from their old levels instead of snapping.
            if (!ReferenceEquals(_states, oldStates)) {
                _seeded = false;
            }

            // Deltas return to identity on every real rebind, even when states are kept. Resolve
            // shows the unmoved pose until the next Snap or Advance.
            _deltas = new PieceMotionDelta[_pieces.Count];
            for (int i = 0; i < _deltas.Length; i++) {
                _deltas[i] = PieceMotionDelta.Identity;
            }

            // Any rebind that reaches this point counts as a change, even when the states are
            // kept.
            Version++;
        }

        /// <summary>True when <paramref name="spec"/> carries at least one motion worth a rig.</summary>
        public static bool Needed(DeployableSpec spec)
        {
            if (spec == null) {
                return false;
            }

            IReadOnlyList<DeployablePieceSpec> pieces = spec.Pieces;
            for (int i = 0; i < pieces.Count; i++) {
                if (pieces[i].Motions.Count > 0) {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// True when <paramref name="spec"/> authors a <see cref="PieceMotionKind.Wave"/> keyed to the
        /// <see cref="PieceMotionTrigger.EngineFiring"/> trigger.
        /// </summary>
        public static bool HasEngineWave(DeployableSpec spec)
        {
            if (spec == null) {
                return false;
            }

            IReadOnlyList<DeployablePieceSpec> pieces = spec.Pieces;
            for (int i = 0; i < pieces.Count; i++) {
                IReadOnlyList<PieceMotionSpec> motions = pieces[i].Motions;
                for (int m = 0; m < motions.Count; m++) {
                    if (motions[m].Kind == PieceMotionKind.Wave && motions[m].Trigger == PieceMotionTrigger.EngineFiring) {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>Total authored motions across every piece.</summary>
        public int MotionCount => _motions.Length;

        /// <summary>One motion's CURRENT level (0 at rest, 1 cycle/drive present), by flat motion index.</summary>
        public double LevelOf(int index) {
            // The index is the flat, piece-grouped motion index. An index outside [0, MotionCount)
            // throws.
            return _states[index].Level;
        }

        /// <summary>
        /// TRUE when no <see cref="PieceMotionKind.Wave"/> motion keyed to
        /// <see cref="PieceMotionTrigger.EngineFiring"/> has a level above zero; stops at the first one
        /// that does.
        /// </summary>
        public bool EngineWavesAtRest {
            get {
                // This checks only the level. A wave whose phase is still set but whose level is 0
                // counts as at rest.
                for (int i = 0; i < _motions.Length; i++) {
                    if (_motions[i].Kind == PieceMotionKind.Wave
                        && _motions[i].Trigger == PieceMotionTrigger.EngineFiring
                        && _states[i].Level > 0.0) {
                        return false;
                    }
                }

                return true;
            }
        }

        /// <summary>
        /// Seeds every oscillator DIRECTLY to the trigger targets of the CURRENT live state (no easing),
        /// the honest start for the first pass over a baked deployment.
        /// </summary>
        public void Snap(in PieceMotionInputs inputs)
        {
            for (int i = 0; i < _motions.Length; i++) {
                _states[i].Level = Target(_motions[i], in inputs);
                if (IsWheelRoll(_motions[i])) {
                    // This records the current source angle so the first step's roll delta is
                    // measured from here. The level itself starts at the absolute spin from
                    // Target.
                    _states[i].PhaseA = inputs.WheelSpin;
                }
            }
            _seeded = true;
            Rebuild(in inputs);
        }

        /// <summary>
        /// Advances every oscillator by <paramref name="dt"/> simulated seconds toward the trigger targets
        /// of <paramref name="inputs"/>, then rebuilds the per-piece deltas. A first advance SNAPS (see
        /// <see cref="_seeded"/>).
        /// </summary>
        public void Advance(in PieceMotionInputs inputs, double dt)
        {
            // The first call only seeds. Its dt is not used, and no oscillator advances on it.
            if (!_seeded) {
                Snap(in inputs);
                return;
            }

            // NaN fails the < test, so it needs its own check.
            if (dt < 0.0 || double.IsNaN(dt)) {
                dt = 0.0; // MOTION DOES NOT RUN BACKWARD — a non-advancing sim leaves it still.
            }

            // Steps run even when dt is 0. Rolls still accumulate, tracked angles still update,
            // and engine waves still read BurnSeconds.
            for (int i = 0; i < _motions.Length; i++) {
                Step(_motions[i], ref _states[i], in inputs, dt);
            }

            Rebuild(in inputs);
        }

        /// <summary>
        /// Resolves the pose at an absolute simulation time with the CURRENT per-piece deltas applied,
        /// reusing the rig's workspace.
        /// </summary>
        public IReadOnlyList<DeployableGeometry.ResolvedPiece> Resolve(double t) {
            // The deltas are those from the last Snap or Advance. The time t does not step any
            // oscillator.
            return DeployableGeometry.ResolveAnimated(Spec, t, _deltas, _work);
        }

        /// <summary>
        /// The target level of one motion. A Follow reads its source directly (gimbal angle, control
        /// deflection, wheel spin, otherwise the throttle while the engine fires); every other kind reads
        /// its trigger, scaled by the throttle when <see cref="PieceMotionSpec.FollowThrottle"/> is set on
        /// an engine-firing trigger.
        /// </summary>
        internal static double Target(PieceMotionSpec motion, in PieceMotionInputs inputs) {
            // Gimbal and control deflection pass through unclamped. Only the throttle fallback is
            // limited to [0,1].
            if (motion.Kind == PieceMotionKind.Follow) {
                return motion.Source switch {
                    PieceMotionSource.Gimbal => inputs.GimbalAngle,
                    PieceMotionSource.ControlDeflection => inputs.ControlDeflection,
                    PieceMotionSource.WheelRoll => inputs.WheelSpin,
                    _ => inputs.EngineFiring ? Clamp01(inputs.Throttle) : 0.0,
                };
            }

            double target = motion.Trigger switch {
                PieceMotionTrigger.Always => 1.0,
                PieceMotionTrigger.EngineFiring => inputs.EngineFiring ? 1.0 : 0.0,
                PieceMotionTrigger.Deployed => Clamp01(inputs.DeployFraction),
                PieceMotionTrigger.Powered => inputs.Powered ? 1.0 : 0.0,
                _ => 0.0,
            };

            // FollowThrottle has no effect on any trigger other than EngineFiring.
            if (motion.FollowThrottle && motion.Trigger == PieceMotionTrigger.EngineFiring) {
                target *= Clamp01(inputs.Throttle); // a GENTLER burn shows a smaller vibration
            }

            return target;
        }

        /// <summary>
        /// One oscillator's clock advance + easing of <see cref="State.Level"/> toward
        /// <see cref="Target"/>.
        /// </summary>
        static void Step(PieceMotionSpec motion, ref State s, in PieceMotionInputs inputs, double dt) {
            double target = Target(motion, in inputs);

            if (IsWheelRoll(motion)) {
                // A ROLL ACCUMULATES: the change of the source angle since the last step, wrapped into
                // [−π, π], is added to the level. The level itself is NOT wrapped, so the part never
                // snaps backwards at a full turn.
                double wrappedDelta = Math.IEEERemainder(target - s.PhaseA, RotationPeriod);
                s.PhaseA = target;
                s.Level += wrappedDelta;
                return;
            }

            // Angle-sourced follows take their source value as is. They are never clamped or
            // eased, and their phases are left untouched.
            if (motion.TracksAngleSource) {
                s.Level = target;
                return;
            }

            // The level is eased before the phase advances, so this step's phase uses the new
            // level. A throttle-sourced follow also ramps here, but it has no phase case below.
            s.Level = Approach(s.Level, target, motion.RampSeconds, dt);

            switch (motion.Kind) {
                case PieceMotionKind.Spin: {
                    // Spin speed scales with the level. At level 0 the angle is held rather than
                    // reset. For example, π rad/s at level 0.5 over 0.1 s adds about 0.157 rad.
                    s.PhaseA = Wrap(s.PhaseA + motion.RadPerSec * s.Level * dt, RotationPeriod);
                    break;
                }
                case PieceMotionKind.Scroll: {
                    s.PhaseA = Wrap(s.PhaseA + motion.ScrollSpeed.X * s.Level * dt, 1.0);
                    s.PhaseB = Wrap(s.PhaseB + motion.ScrollSpeed.Y * s.Level * dt, 1.0);
                    break;
                }
                case PieceMotionKind.Wave: {
                    // A NaN BurnSeconds falls back to the free-running clock below. The engine
                    // phase ignores the level, so it follows the burn even while ramping. For
                    // example, period 0.4 s and 1.0 s of burn give phase 0.5.
                    if (motion.Trigger == PieceMotionTrigger.EngineFiring && !double.IsNaN(inputs.BurnSeconds)) {
                        // AN ENGINE CYCLE IS A FUNCTION OF THE BURN, not of a free-running clock: phase =
                        // BurnSeconds / period, so a pulse starts at IGNITION (phase 0) on the first fire
                        // and on EVERY relight.
                        double engineCyclePeriod = Math.Max(PieceMotionSpec.MinPeriodSeconds, motion.PeriodSeconds);
                        s.PhaseA = Wrap(inputs.BurnSeconds / engineCyclePeriod, 1.0);
                        break;
                    }

                    // A wave at rest resets its phase to zero; a drawing wave advances by dt / period.
                    double engineRestPeriod = Math.Max(PieceMotionSpec.MinPeriodSeconds, motion.PeriodSeconds);
                    // A wave that reaches rest drops its phase to 0, so the next start begins from
                    // the start of its cycle.
                    if (s.Level <= 0.0) {
                        s.PhaseA = 0.0;
                        break;
                    }

                    s.PhaseA = Wrap(s.PhaseA + dt / engineRestPeriod, 1.0);
                    break;
                }
            }
        }

        /// <summary>
        /// Rebuilds <see cref="_deltas"/> from the current oscillator states, reporting VERSION-CHANGE
        /// (rest → moving frame, moving → rest final frame), never running an epsilon guard that would slow
        /// settle detection.
        /// </summary>
        void Rebuild(in PieceMotionInputs inputs) {
            bool anyReading = false;
            for (int p = 0; p < _pieces.Count; p++) {
                PieceMotionDelta d = PieceMotionDelta.Identity;
                // FLAT, PIECE-CONTIGUOUS scan: this piece's motions are already grouped (bind), so the
                // combine + reading walk reads parallel arrays in order — no nested-list pointer chase, no
                // ownership re-decision — and each motion still reads its OWN stable flat index for parity.
                for (int m = _firstMotion[p]; m < _firstMotion[p + 1]; m++) {
                    PieceMotionSpec motion = _motions[m];
                    ref State s = ref _states[m];
                    // MIRRORING turns a signed LATERAL displacement around, so the authored sign convention
                    // reads identically on either part instance. Read from the FLAT array (lockstep with
                    // _motions).
                    Accumulate(motion, in s, _motionMirrored[m], ref d);

                    // WHEEL ROLL has no at-rest level: it reads as moving only while its accumulated angle
                    // changes.
                    if (IsWheelRoll(motion)) {
                        // This is an exact comparison, and Shown is updated right after it. A roll
                        // reads as moving only on a rebuild where its accumulated angle actually
                        // changed since the previous rebuild.
                        if (s.Level != s.Shown) {
                            anyReading = true;
                        }
                        s.Shown = s.Level;
                    }
                    else if (s.Level != 0.0 || Target(motion, in inputs) != 0.0) {
                        anyReading = true;
                    }
                }

                _deltas[p] = d;
            }

            // IsAnimating still holds the previous frame's value here. The first frame back at
            // rest therefore bumps Version once, so a caller sees the settled pose. Rest followed
            // by rest never bumps.
            if (anyReading || IsAnimating) {
                Version++;
            }

            IsAnimating = anyReading;
        }

        /// <summary>
        /// True for a Follow motion sourced from <see cref="PieceMotionSource.WheelRoll"/>; its level is
        /// the accumulated rolled angle (see <see cref="Step"/>).
        /// </summary>
        static bool IsWheelRoll(PieceMotionSpec motion) {
            return motion.Kind == PieceMotionKind.Follow && motion.Source == PieceMotionSource.WheelRoll;
        }

        static void Accumulate(PieceMotionSpec motion, in State s, bool mirrored, ref PieceMotionDelta d) {
            // MIRRORING negates a signed LATERAL displacement so a motion authored on one part reads the
            // same way on its mirrored twin; angle-sourced follows keep their sign.
            double motionSign = mirrored && !motion.TracksAngleSource ? -1.0 : 1.0;

            switch (motion.Kind) {
                case PieceMotionKind.Spin: {
                    d.Rotation += motionSign * s.PhaseA;
                    break;
                }

                case PieceMotionKind.Scroll: {
                    // Scroll takes no mirror sign. Both axes add as they are.
                    d.Scroll = new Vec2D(d.Scroll.X + s.PhaseA, d.Scroll.Y + s.PhaseB);
                    break;
                }

                case PieceMotionKind.Wave: {
                    // The authored phase offset is added before shaping and wrapped again. The
                    // stored phase itself never includes it.
                    double shaped = WaveLevel(motion.Wave, Wrap(s.PhaseA + motion.Phase, 1.0));
                    if (motion.Property == PieceMotionProperty.Opacity) {
                        // ATTENUATION, not deformation: Amount.X is a DIP DEPTH in [0,1]; at the wave peak
                        // the piece keeps the level's opacity, at the trough it dims by that depth.
                        double depth = Clamp01(motion.Amount.X);
                        // The level multiplies the whole factor. At level 0 the factor is 0,
                        // whatever the depth. At level 1 with depth 0.6, the trough (shaped 0)
                        // gives 0.4 and the peak gives 1.0.
                        d.Opacity *= s.Level * (1.0 - depth * (1.0 - shaped));
                    }
                    else {
                        Apply(motion, shaped * s.Level, motionSign, ref d);
                    }
                    break;
                }

                case PieceMotionKind.Follow: {
                    if (motion.Property == PieceMotionProperty.Opacity) {
                        double depth = Clamp01(motion.Amount.X);
                        // A follow's level is clamped to [0,1] before dimming. With depth 0.5,
                        // level 0 gives 0.5 and level 1 gives 1.0.
                        d.Opacity *= 1.0 - depth * (1.0 - Clamp01(s.Level));
                    }
                    else {
                        Apply(motion, s.Level, motionSign, ref d);
                    }
                    break;
                }
            }
        }

        /// <summary>
        /// A piece's <b>AT-REST BASELINE DELTA</b>: every authored TURN applied at ZERO drive, so a
        /// declared face angle still shapes the resting piece.
        /// </summary>
        public static PieceMotionDelta RestDelta(DeployablePieceSpec piece) {
            // Every motion whose Property is Turn counts, whatever its Kind, at a driver angle of
            // 0.
            PieceMotionDelta d = PieceMotionDelta.Identity;
            foreach (PieceMotionSpec motion in piece.Motions) {
                if (motion.Property == PieceMotionProperty.Turn) {
                    ApplyTurn(motion, 0.0, ref d);
                }
            }
            return d;
        }

        /// <summary>A turn at face angle θ = the declared face angle + the driver angle.</summary>
        static void ApplyTurn(PieceMotionSpec motion, double angle, ref PieceMotionDelta d) {
            double theta = motion.FaceAngleRad + angle;
            double c = Math.Cos(theta);
            // The 1e-9 floor also catches rounding just above zero. A hidden face sets opacity to
            // 0 outright, so any opacity factor folded in earlier is lost, and later factors
            // multiply 0. Shift is left unchanged.
            if (c <= 1e-9)
            {
                // EDGE-ON or turned away: the face has no projected area, so it collapses and hides.
                d.Scale = new Vec2D(d.Scale.X, 0.0);
                d.Opacity = 0.0;
                return;
            }

            // This multiplies the existing Y scale, so several turns on one piece compound. For
            // example, face 0 with driver π/3 gives c = 0.5, which halves Y and shifts it by
            // −FaceDepth·0.866.
            d.Scale = new Vec2D(d.Scale.X, d.Scale.Y * c);
            d.Shift = new Vec2D(d.Shift.X, d.Shift.Y - motion.FaceDepth * Math.Sin(theta));
        }

        /// <summary>
        /// Folds one (shaped × level) contribution into the accumulating <paramref name="d"/>;
        /// <paramref name="sign"/> negates the lateral part for a mirrored piece.
        /// </summary>
        static void Apply(PieceMotionSpec motion, double k, double sign, ref PieceMotionDelta d) {
            Vec2D amount = motion.Amount;
            switch (motion.Property) {
                case PieceMotionProperty.Turn: {
                    // The driver angle adds to the declared face angle.
                    ApplyTurn(motion, sign * amount.X * k, ref d);
                    break;
                }

                case PieceMotionProperty.Rotation: {
                    d.Rotation += sign * amount.X * k;
                    break;
                }

                case PieceMotionProperty.Offset: {
                    // Only X, the lateral axis, is negated on a mirror. Y keeps its authored sign.
                    d.Offset = new Vec2D(d.Offset.X + sign * amount.X * k, d.Offset.Y + amount.Y * k);
                    break;
                }

                case PieceMotionProperty.Scale: {
                    d.Scale = new Vec2D(d.Scale.X * (1.0 + amount.X * k), d.Scale.Y * (1.0 + amount.Y * k));
                    break;
                }

                case PieceMotionProperty.Opacity: {
                    // Opacity is handled in Accumulate; nothing to apply here.
                    break;
                }
            }
        }

        /// <summary>The [0,1] WAVE SHAPE at a cycle phase p ∈ [0,1).</summary>
        public static double WaveLevel(PieceMotionWave wave, double phase) {
            // Taking the fractional part with floor keeps phases outside [0,1), including negative
            // ones, valid.
            double c = phase - Math.Floor(phase);
            switch (wave) {
                case PieceMotionWave.Triangle: {
                    // The triangle peaks at 1 at phase 0.5.
                    return c < 0.5 ? c * 2.0 : 2.0 - c * 2.0;
                }

                case PieceMotionWave.Saw: {
                    return c;
                }

                case PieceMotionWave.Square: {
                    return c < 0.5 ? 1.0 : 0.0;
                }

                case PieceMotionWave.Kick: {
                    // The two Kick segments meet at 1 when c = 0.12, and the tail reaches 0 at c =
                    // 1, matching 0 at c = 0. For example, c = 0.56 gives s = 0.5, which gives
                    // 0.25.
                    if (c < 0.12) {
                        double z = c / 0.12;
                        return 1.0 - (1.0 - z) * (1.0 - z); // FAST rise: the answering instant
                    }

                    double s = (c - 0.12) / 0.88;
                    return (1.0 - s) * (1.0 - s); // a decaying TAIL (the kick fades back out)
                }

                default: { // Sine
                    // This is 0 at phase 0 and 1 at phase 0.5, so a wave starts from rest.
                    return 0.5 - 0.5 * Math.Cos(2.0 * Math.PI * c);
                }
            }
        }

        /// <summary>
        /// A LINEAR SLEW-RATE RAMP of <paramref name="level"/> toward <paramref name="target"/>: the level
        /// may move at most 1/<paramref name="rampSeconds"/> per simulated second — full sweep in
        /// <paramref name="rampSeconds"/> whatever the direction. Monotone: never overshoots.
        /// </summary>
        static double Approach(double level, double target, double rampSeconds, double dt) {
            // A zero, negative or NaN ramp snaps straight to the target. Otherwise, ramp 0.5 s
            // with dt 0.1 s gives a step of 0.2, so rest to full takes five steps.
            if (rampSeconds <= 0.0 || double.IsNaN(rampSeconds)) {
                return target;
            }

            double step = dt / rampSeconds;
            if (level < target) {
                return Math.Min(target, level + step);
            }

            if (level > target) {
                return Math.Max(target, level - step);
            }

            return level;
        }

        static double Wrap(double v, double period) {
            // A NaN or infinite phase resets to 0, so one bad input cannot poison the phase for
            // later steps.
            if (double.IsNaN(v) || double.IsInfinity(v)) {
                return 0.0;
            }

            // The C# % operator keeps the dividend's sign, so a negative result is shifted up. For
            // example, −0.25 with period 1 becomes 0.75.
            v %= period;
            return v < 0.0 ? v + period : v;
        }

        static double Clamp01(double v) {
            // NaN maps to 0, so a missing throttle or deploy fraction reads as no drive.
            return v <= 0.0 || double.IsNaN(v) ? 0.0 : (v >= 1.0 ? 1.0 : v);
        }
    }

    /// <summary>
    /// ONE per-piece motion — the rocket's VOCABULARY for working things (spinning rings, beacon waves,
    /// folds, engine-following pulses, scrolling panels, parts following a gimbal, a control deflection
    /// or a wheel). A rocket authors <b>content</b> against a fixed kind set rather than invents
    /// behaviour; <see cref="PieceMotionRig"/> drives them through simulated time.
    /// </summary>
    public sealed record PieceMotionSpec
    {
        /// <summary>
        /// Smallest cycle period — a rig's clock divides by the period, and a near-zero one would spin a
        /// phase variable arbitrarily fast within a single frame.
        /// </summary>
        public const double MinPeriodSeconds = 0.02;

        public const double MaxPeriodSeconds = 600.0;

        /// <summary>Angular-speed maximum (400 rad/s ≈ 64 turns/s).</summary>
        public const double MaxRadPerSec = 400.0;

        /// <summary>UV-scroll speed maximum (texture-repeats per simulated second, per axis).</summary>
        public const double MaxScrollSpeed = 50.0;

        /// <summary>The easing RAMP ceiling (one minute from rest to full drive).</summary>
        public const double MaxRampSeconds = 60.0;

        /// <summary>Displacement maximum (±100 m of <see cref="PieceMotionProperty.Offset"/> travel).</summary>
        public const double MaxOffsetMetres = 100.0;

        /// <summary>Multiplicative-stretch maximum (21× per axis at full drive).</summary>
        public const double MaxScaleAmount = 20.0;

        /// <summary>Turn/rotation-angle maximum (8π).</summary>
        public const double MaxRotationAmountRad = 8.0 * Math.PI;

        /// <summary>FACE depth maximum (one hundred metres).</summary>
        public const double MaxFaceDepthMetres = 100.0;

        /// <summary>
        /// WHAT kind of motion this is: Spin, Scroll, Wave or Follow.
        /// </summary>
        public PieceMotionKind Kind {
            get;
            init;
        }

        /// <summary>
        /// What drives the level of a non-Follow motion: Always, EngineFiring, Deployed (the deploy
        /// fraction) or Powered. Eased by <see cref="RampSeconds"/>.
        /// </summary>
        public PieceMotionTrigger Trigger {
            get;
            init;
        }

        /// <summary>
        /// Which pose property a Wave or Follow drives: Turn (about the declared
        /// <see cref="FaceAngleRad"/>), Rotation, Offset, Scale or Opacity. X sign = direction
        /// (mirrored parts negate).
        /// </summary>
        public PieceMotionProperty Property {
            get;
            init;
        }

        /// <summary>
        /// The SOURCE for <see cref="Kind"/> = Follow: Gimbal, ControlDeflection or WheelRoll are read
        /// directly as the level; any other source follows the throttle while the engine fires. Ignored by
        /// the other kinds.
        /// </summary>
        public PieceMotionSource Source {
            get;
            init;
        }

        /// <summary>
        /// The WAVE SHAPE for <see cref="Kind"/> = Wave, levels in [0,1]: Sine, Triangle, Square (on for
        /// the first half cycle), Saw, or Kick (a fast rise over the first 12% of the cycle, then a decaying
        /// tail). Ignored by Spin/Scroll.
        /// </summary>
        public PieceMotionWave Wave {
            get;
            init;
        }

        /// <summary>SPIN only: angular speed (rad/s) AT FULL DRIVE.</summary>
        public double RadPerSec {
            get;
            // The default is half a turn per second at full drive.
            init;
        } = Math.PI;

        /// <summary>
        /// SCROLL only: the emissive UV offset velocity AT FULL DRIVE, in mapping-fractions per simulated
        /// second on each axis.
        /// </summary>
        public Vec2D ScrollSpeed {
            get;
            init;
        } = new Vec2D(0.0, 1.0);

        /// <summary>WAVE/FOLLOW: the peak turn angle (TURN, radians, sign = lean direction) / rotation
        /// (ROTATION, radians) / offset drive (OFFSET, metres) / stretch amounts (SCALE) / dip depth
        /// (OPACITY, X) at full drive. A SPIN's speed lives in <see cref="RadPerSec"/>; a SCROLL's in
        /// <see cref="ScrollSpeed"/>.</summary>
        public Vec2D Amount {
            get;
            init;
        } = new Vec2D(Math.PI / 12.0, 0.0);

        /// <summary>
        /// WAVE only: the cycle PERIOD in simulated seconds (never shorter than
        /// <see cref="MinPeriodSeconds"/>).
        /// </summary>
        public double PeriodSeconds {
            get;
            init;
        } = 1.0;

        /// <summary>WAVE only: phase OFFSET in turns [0,1).</summary>
        public double Phase {
            get;
            init;
        }

        /// <summary>
        /// The DRIVE-LEVEL RAMP: the seconds the level takes to sweep rest→full (and back), so the
        /// animation eases rather than snapping the instant a trigger flips. 0 = snap.
        /// </summary>
        public double RampSeconds {
            get;
            init;
        } = 0.5;

        /// <summary>
        /// True = an engine-firing motion RIDES the engine's own throttle: drive = fire level × Throttle,
        /// so a gentler burn shows a smaller vibration.
        /// </summary>
        public bool FollowThrottle {
            get;
            init;
        }

        /// <summary>
        /// TURN only, RADIANS — the declared face angle. The turn uses θ = FaceAngleRad + driver angle:
        /// the piece's Y scale is multiplied by cos θ and it shifts by −FaceDepth · sin θ along Y; at
        /// cos θ ≤ 0 the face is edge-on or turned away and is hidden.
        /// </summary>
        public double FaceAngleRad {
            get;
            init;
        }

        /// <summary>TURN only, METRES — the face depth that scales the turn's Y shift.</summary>
        public double FaceDepth {
            get;
            init;
        }

        /// <summary>
        /// TRUE when this motion's level TRACKS an instantaneous angle source without ramping: the GIMBAL,
        /// CONTROL-DEFLECTION and WHEEL-ROLL follows. Such motions keep their sign on a mirrored part.
        /// </summary>
        public bool TracksAngleSource {
            get {
                // Throttle-sourced follows are excluded, so they ramp and take the mirror sign.
                return Kind == PieceMotionKind.Follow
                    && (Source == PieceMotionSource.Gimbal || Source == PieceMotionSource.ControlDeflection || Source == PieceMotionSource.WheelRoll);
            }
        }
    }

    /// <summary>
    /// One piece's SUMMED motion displacement since rest — the single value the rig publishes per
    /// piece (NOT one per motion): the draw path reads this through a table rather than walking motions
    /// per piece. <see cref="Identity"/> leaves the piece unchanged.
    /// </summary>
    public struct PieceMotionDelta
    {
        /// <summary>Extra rotation about the piece's OWN local origin (radians).</summary>
        public double Rotation;

        /// <summary>Extra translation of the piece in scene space (the Offset axis).</summary>
        public Vec2D Offset;

        /// <summary>Extra per-axis STRETCH factor. <see cref="Identity"/> = (1, 1).</summary>
        public Vec2D Scale;

        /// <summary>Extra opacity multiplier folded over the part's own (1.0 at rest).</summary>
        public double Opacity;

        /// <summary>
        /// Extra UV offset for the piece's emissive surface, summed from SCROLL motions; 0 at rest.
        /// </summary>
        public Vec2D Scroll;

        /// <summary>
        /// Extra signed translation of the piece, written by TURN motions (−FaceDepth · sin θ along Y).
        /// <see cref="Identity"/> = ZERO.
        /// </summary>
        public Vec2D Shift;

        /// <summary>The identity delta — the part renders exactly as it does without motion.</summary>
        public static PieceMotionDelta Identity {
            // A fresh value is built on each read. Scale 1 and opacity 1 are the neutral factors
            // for the multiplications in Accumulate.
            get => new PieceMotionDelta {
                Rotation = 0.0,
                Offset = Vec2D.Zero,
                Scale = new Vec2D(1.0, 1.0),
                Opacity = 1.0,
                Scroll = Vec2D.Zero,
                Shift = Vec2D.Zero,
            };
        }
    }
}
