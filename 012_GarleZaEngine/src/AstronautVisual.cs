using System;
using System.Collections.Generic;
using Godot;
using GarleZa.Core.Maths;
using GarleZa.Core.Sim;

namespace GarleZa.Engine
{
    // A Node2D for the crew's active body: a 2D astronaut drawn from
    // per-species frame PNGs (walk, run, climb, aim, idle alternation, death
    // pose), with jetpack puffs in flight.
    public sealed partial class AstronautVisual : Node2D
    {
        // Metres travelled per full walk animation cycle.
        private const double StrideMetres = 1.1;

        // One footstep per this much walking travel, so the step rate tracks
        // the walk speed instead of a clock timer.
        private const double FootstepSpacingMetres = 0.55;

        // Seconds the idle pose holds before relaxing to the second idle frame.
        private const double IdleFrameSeconds = 0.65;

        // Seconds the body takes to fade in after a crew switch: translucent
        // at first, easing into a solid body.
        private const double EmergeSeconds = 0.7;

        // Below this speed the suit counts as standing still for the walk
        // animation.
        private const double WalkingSpeedEpsilon = 0.15;

        // Pixels per metre in the frame PNGs.
        internal const float FramePixelsPerMetre = 400f;

        // The drawn frame and its size in metres (sprite scale 0.0025 =
        // 1 / FramePixelsPerMetre), shared with the damage overlays.
        internal Texture2D SurfaceTexture { get; private set; }

        internal Vector2 SurfaceSize { get; private set; }

        // True while the walk pose is mirrored, so the damage overlays can
        // mirror their marks into the drawn art's space.
        internal bool SurfaceFlipped => _lastFlip;

        // Size in metres of a frame texture at FramePixelsPerMetre.
        internal static Vector2 FrameSizeMetres(Texture2D tex) =>
            new Vector2(tex.GetWidth() / FramePixelsPerMetre, tex.GetHeight() / FramePixelsPerMetre);

        private Sprite2D _sprite = null!;

        // The rock the suit carries: held at the suit's hand so both the flip
        // and the gait bob move it.
        private Node2D _heldRockPivot = null!;
        private Sprite2D _heldRockSprite = null!;
        private EngineFlameRenderer _flames = null!;

        public WorldState? World;

        public Vessel? Vessel { get; set; }

        // Seconds the idle pose has accumulated, driving the alternating frames.
        private double _idleClock;

        // Seconds the suit has been out of a standing pose: once past
        // AirPoseDelaySeconds the floating pose draws instead of the stride.
        private double _airborneSeconds = double.MaxValue;

        // Eased speed: feeds the run gait's hysteresis so the animation does
        // not flicker at the threshold.
        private double _gaitSpeed;

        // True while the suit is in the run gait: the walk cycle yields to the
        // eight-frame run cycle once the eased speed passes the gravity-scaled
        // RunGaitMinSpeedMps, with the exit speed below the entry so the
        // threshold does not flicker the gait off and on.
        private bool _runGait;

        // Seconds since a body switch into this vessel: drives the fade-in
        // into a solid body. A large initial value keeps a body that is
        // already flying rendering normally.
        private double _emergeElapsed = double.MaxValue;

        // Last synced sprite state, so a steady tick re-assigns nothing.
        private bool _lastSpriteVisible = false;
        private long _lastFootstepIndex;
        private bool _footstepPhaseInitialized;
        private string _lastFrame = "";
        private bool _lastFlip;
        private Color _lastTint = Colors.Transparent;
        private RockSample? _lastHeldRock;
        private bool _lastHeldVisible;
        private Vector2 _lastHeldPos;

        public void BeginEmerge() => _emergeElapsed = 0;

        public override void _Ready()
        {
            _sprite = new Sprite2D { Name = "Suit" };
            AddChild(_sprite);
            _heldRockPivot = new Node2D { Name = "HeldRock", Visible = false };
            _heldRockSprite = new Sprite2D();
            _heldRockPivot.AddChild(_heldRockSprite);
            AddChild(_heldRockPivot);
            _flames = new EngineFlameRenderer { Name = "JetpackPuffs" };
            AddChild(_flames);
        }

        public override void _Process(double delta)
        {
            // Every clock below runs on the scaled delta, so a TimeScale of 0 freezes the idle,
            // airborne, fade-in and gait easing together.
            delta *= VisualClock.TimeScale;
            _idleClock += delta;
            if (Vessel is { } vessel && vessel.State?.Astronaut is { } suit)
            {
                // Standing resets the count to 0. Otherwise it accumulates, and from its
                // double.MaxValue start it stays there, so the floating pose shows until the first
                // standing tick.
                _airborneSeconds = AstronautLocomotionResolver.IsStandingPose(vessel, suit)
                    ? 0 : _airborneSeconds + delta;
                // Ease the speed so the gait hysteresis reads the suit's
                // recent motion.
                var speed = vessel.State.Velocity.Length;
                // Frame-rate independent easing with a 0.12 s time constant. At 60 Hz (delta
                // 0.0167) each tick moves about 13% of the way to the raw speed. A zero or
                // negative delta leaves it alone.
                if (delta > 0)
                    _gaitSpeed += (speed - _gaitSpeed) * (1.0 - Math.Exp(-delta / GaitSpeedSmoothingSeconds));
                // Hysteresis plus gravity scaling: the gait tracks gravity so
                // it does not read as too fast on low-gravity bodies.
                var gravityFactor = AstronautLocomotionResolver.GravitySpeedMultiplier(vessel);
                // Between the two thresholds the previous gait holds. With a gravity factor of 0.5
                // the run starts above 1.6 m/s and ends below 1.3 m/s.
                if (_gaitSpeed > RunGaitMinSpeedMps * gravityFactor) _runGait = true;
                else if (_gaitSpeed < RunGaitExitSpeedMps * gravityFactor) _runGait = false;
            }

            // Stops counting once the fade is done, so the double.MaxValue start never grows.
            if (_emergeElapsed < EmergeSeconds) _emergeElapsed += delta;
        }

        // Suit visuals: the walk frames (mirrored by facing) while standing,
        // the jetpack pose while flying, the death pose replacing it all.
        // Missing optional frame sets log one warning and fall back to the
        // other poses.
        public void SyncVisual()
        {
            var vessel = Vessel;
            var sprite = _sprite;
            // No suit or no sprite hides the body. The visible flag means it is hidden once, not
            // on every tick.
            if (vessel?.State.Astronaut is not { } suit || sprite == null)
            {
                if (sprite != null && _lastSpriteVisible)
                {
                    sprite.Visible = false;
                    _lastSpriteVisible = false;
                }
                return;
            }

            if (_flames != null)
            {
                _flames.World = World;
                _flames.Sync(vessel, true);
            }

            var frame = PickFrame(vessel, suit);
            // The texture changes only on a frame-name change. The initial empty _lastFrame forces
            // the first assignment.
            if (frame != _lastFrame)
            {
                sprite.Texture = FrameTexture(frame, CrewSpecies.OfSuit(vessel));
                _lastFrame = frame;
                // SurfaceTexture/SurfaceSize are the drawn art itself at
                // 400 px/m: the damage marks use them so the visible art and
                // the decals share one size.
                var tex = sprite.Texture;
                SurfaceTexture = tex;
                if (tex != null)
                {
                    // 0.0025 = 1 / 400, so one texture pixel draws as 1/400 m.
                    const float scale = 0.0025f;
                    sprite.Scale = new Vector2(scale, scale);
                    SurfaceSize = FrameSizeMetres(tex);
                }
            }

            // A negative walk facing mirrors the pose, except while clipped to
            // a ladder, where the climb frames keep their own facing.
            var flip = suit.WalkFacing < 0 && (suit.LadderVesselId == null || !suit.Clipped);
            if (flip != _lastFlip)
            {
                sprite.FlipH = flip;
                _lastFlip = flip;
            }

            var tint = suit.IsDead ? DeadTint : AliveTint;
            // Fade-in after a body switch: translucent, easing to solid over
            // EmergeSeconds.
            if (_emergeElapsed < EmergeSeconds)
            {
                // k runs 0 to 1 over EmergeSeconds, so alpha runs 0.15 to 1. At 0.35 s, k = 0.5
                // and alpha ≈ 0.575. Past the fade the tint keeps its own alpha.
                var k = (float)(_emergeElapsed / EmergeSeconds);
                tint = new Color(tint.R, tint.G, tint.B, 0.15f + 0.85f * k);
            }
            // Steady ticks compare equal and skip the assignment. Each fade tick differs in alpha
            // and reassigns. The transparent initial value forces the first assignment.
            if (tint != _lastTint)
            {
                sprite.Modulate = tint;
                _lastTint = tint;
            }

            if (!_lastSpriteVisible)
            {
                sprite.Visible = true;
                _lastSpriteVisible = true;
            }

            // A grounded walker on the active vessel plays a footstep every
            // FootstepSpacingMetres of walk phase.
            SyncFootsteps(vessel, suit);

            // The held rock rides the gait bob and the facing flip so it
            // reads as carried, and pops out of a suit that can no longer
            // draw it.
            SyncHeldRock(vessel, suit, flip);
        }

        // The carried rock at the suit's hand: visible while a living suit
        // holds one. Its display size clamps between CarryMinDisplayMetres and
        // CarryMaxDisplayMetres, and it bobs with the walk cycle while the
        // suit is grounded and moving.
        private const float CarryForwardM = 0.27f;
        private const float CarryHeightM = -0.04f;
        private const float CarryBobM = 0.035f;
        private const double CarryMinDisplayMetres = 0.22;
        private const double CarryMaxDisplayMetres = 0.45;

        private static Dictionary<(string Species, string Frame), Texture2D>? _frameCache;

        private void SyncHeldRock(Vessel vessel, AstronautRuntimeState suit, bool flip)
        {
            var pivot = _heldRockPivot;
            var sprite = _heldRockSprite;
            if (pivot == null || sprite == null) return;
            // A dead suit hides any rock it still holds.
            var held = suit.IsDead ? null : suit.HeldRock;
            var visible = held != null;
            if (visible != _lastHeldVisible)
            {
                pivot.Visible = visible;
                _lastHeldVisible = visible;
            }
            if (held == null)
            {
                // Cleared so the same sample, picked up again, is reconfigured.
                _lastHeldRock = null;
                return;
            }
            // Only a different sample object rebuilds the art; an equal-valued copy does not.
            if (!ReferenceEquals(held, _lastHeldRock))
            {
                // A display copy of the sample with its size clamped to
                // carrying size.
                var displayMetres = Math.Clamp(held.SizeMetres, CarryMinDisplayMetres, CarryMaxDisplayMetres);
                var display = new RockSample
                {
                    Id = held.Id, Name = held.Name, BodyId = held.BodyId,
                    Cell = held.Cell, SizeMetres = displayMetres,
                    Shape = held.Shape, Flip = held.Flip, Brightness = held.Brightness,
                };
                RockArt.Configure(sprite, display, World?.SolarSystem.TryById(held.BodyId));
                _lastHeldRock = held;
            }
            var bob = 0f;
            if (suit.GroundedThisTick && vessel.State.Velocity.Length > WalkingSpeedEpsilon)
            {
                var cycle = suit.WalkPhaseM / StrideMetres;
                // Two bobs per 1.1 m stride, so one per 0.55 m, the footstep spacing. The range is
                // ±0.035 m. At 0.1375 m of walk phase, cycle = 0.125 and the bob peaks at +0.035.
                bob = (float)Math.Sin(cycle * Math.Tau * 2) * CarryBobM;
            }
            // Facing left puts the hand 0.27 m to the left instead of the right.
            var pos = new Vector2(flip ? -CarryForwardM : CarryForwardM, CarryHeightM + bob);
            if (pos != _lastHeldPos)
            {
                pivot.Position = pos;
                _lastHeldPos = pos;
            }
        }

        private void SyncFootsteps(Vessel vessel, AstronautRuntimeState suit)
        {
            // Only a living, grounded suit on the active vessel moving above 0.15 m/s steps. A
            // null World counts as not active, so it plays nothing.
            if (suit.IsDead || World?.ActiveVesselId != vessel.Id
                || !suit.GroundedThisTick
                || vessel.State.Velocity.Length <= WalkingSpeedEpsilon) return;
            // For example, 1.2 m of walk phase gives step index 2.
            var stepIndex = (long)Math.Floor(suit.WalkPhaseM / FootstepSpacingMetres);
            // The first step after start, or a walk phase that went backwards, only resyncs the
            // index without playing a sound.
            if (!_footstepPhaseInitialized || stepIndex < _lastFootstepIndex)
            {
                _lastFootstepIndex = stepIndex;
                _footstepPhaseInitialized = true;
                return;
            }
            // Several steps crossed in one tick play a single sound.
            if (stepIndex == _lastFootstepIndex) return;
            _lastFootstepIndex = stepIndex;
            // The footstep sound depends on whether the suit's position is in
            // vacuum.
            Audio.UiAudio.Instance?.PlayFootstep(VesselSoundEnvironment.IsVacuum(vessel, vessel.State.Position));
        }
        /// <summary>
        /// Splits the velocity into a radial part along the normalised Position and the remainder
        /// along the floor. The hop counts only while that floor speed lies between the
        /// gravity-scaled run entry speed and 60 m/s.
        /// </summary>
        private bool RunningHop(Vessel vessel, out bool rising)
        {
            var state = vessel.State;
            var radius = state.Position.Length;
            rising = false;
            // Guards the division by the radius below.
            if (World == null || radius <= 1e-6)
            {
                return false;
            }

            var outward = state.Position / radius;
            var radialSpeed = state.Velocity.Dot(outward);
            var alongFloor = (state.Velocity - outward * radialSpeed).Length;
            if (alongFloor > RunGaitMaxSpeedMps
                || alongFloor < RunGaitMinSpeedMps * AstronautLocomotionResolver.GravitySpeedMultiplier(vessel))
            {
                return false;
            }

            // A radial speed of exactly zero counts as falling, so it shows leap_1.
            rising = radialSpeed > 0;
            return AstronautLocomotionResolver.UsesFootControls(World, vessel);
        }

        private const double RunGaitMinSpeedMps = 3.2;

        // The run gait yields back to the walk once the eased speed falls
        // below this: hysteresis avoids gait flicker at the threshold. The
        // threshold is gravity-scaled so the gait does not read as too fast in
        // low gravity.
        private const double RunGaitExitSpeedMps = 2.6;
        private const double GaitSpeedSmoothingSeconds = 0.12;
        private const double RunGaitMaxSpeedMps = 60.0;

        // Seconds out of a standing pose before the floating pose replaces
        // the walk frames.
        private const double AirPoseDelaySeconds = 0.15;

        private static bool AimFramesAvailable(string species)
        {
            // Cached per species, so each species checks its files, and warns, once per session.
            if (_aimFramesAvailable.TryGetValue(species, out var ok)) return ok;
            // Every missing frame warns, not just the first.
            ok = true;
            foreach (var frame in AimWalkFrames)
                ok &= AimFrameExists(frame, species);
            ok &= AimFrameExists(AimFrame, species);
            _aimFramesAvailable[species] = ok;
            return ok;
        }

        private static bool ClimbFramesAvailable(string species) =>
            FramesAvailable(_climbFramesAvailable, ClimbFrames, species,
                "a climbing suit shows the floating pose");

        private static bool SideClimbFramesAvailable(string species) =>
            FramesAvailable(_sideClimbFramesAvailable, SideClimbFrames, species,
                "a climbing suit shows the floating pose");

        private static bool RunFramesAvailable(string species) =>
            FramesAvailable(_runFramesAvailable, RunFrames, species, "a running suit shows the walk cycle");

        private static bool LeapFramesAvailable(string species) =>
            FramesAvailable(_leapFramesAvailable, LeapFrames, species, "a running jump shows the floating pose");

        private static bool FramesAvailable(Dictionary<string, bool> cache, string[] frames, string species,
            string fallback)
        {
            if (cache.TryGetValue(species, out var ok)) return ok;
            ok = true;
            // Stops at the first missing frame, so only that one warns.
            foreach (var frame in frames)
            {
                var path = FramePath(frame, species);
                if (ResourceLoader.Exists(path)) continue;
                GD.PushWarning($"AstronautVisual: frame '{frame}' missing at {path}; {fallback}");
                ok = false;
                break;
            }

            cache[species] = ok;
            return ok;
        }

        // The drawn sidearm: when its frames are missing, the suit shows the
        // unarmed poses.
        private static bool AimFrameExists(string frame, string species)
        {
            var path = FramePath(frame, species);
            // Checked before loading, so a missing PNG warns once here.
            if (ResourceLoader.Exists(path)) return true;
            GD.PushWarning($"AstronautVisual: frame '{frame}' missing at {path}; " +
                "drawn sidearm shows the unarmed poses");
            return false;
        }

        private string PickFrame(Vessel vessel, AstronautRuntimeState suit)
        {
            // Death overrides ladder, aim and every other pose.
            if (suit.IsDead) return "dead_0";

            // On a ladder: clipped shows the climb cycle, unclipped the
            // side-climb, both driven by the walk phase. A suit whose frames
            // are missing falls through to the other poses.
            if (suit.LadderVesselId != null)
            {
                var climbSpecies = CrewSpecies.OfSuit(vessel);
                var frames = suit.Clipped ? ClimbFrames : SideClimbFrames;
                var ok = suit.Clipped
                    ? ClimbFramesAvailable(climbSpecies)
                    : SideClimbFramesAvailable(climbSpecies);
                if (ok)
                {
                    // The cycle starts 0.3 m into the walk phase and repeats
                    // every 0.8 m.
                    var u = (suit.WalkPhaseM - 0.3) / 0.8;
                    var i = (int)((u - Math.Floor(u)) * frames.Length);
                    // The clamp keeps rounding from indexing one past the end.
                    return frames[Math.Clamp(i, 0, frames.Length - 1)];
                }
            }

            // The drawn sidearm uses the aim frames when they exist for the
            // species.
            var species = CrewSpecies.OfSuit(vessel);
            var aiming = suit.SidearmDrawn && AimFramesAvailable(species);

            // Standing (or only briefly airborne) shows the walk, run or aim
            // cycle while moving and the idle or aim pose at rest; otherwise a
            // running hop shows the leap frames and flight shows the jetpack
            // or aim pose.
            if (AstronautLocomotionResolver.IsStandingPose(vessel, suit) || _airborneSeconds < AirPoseDelaySeconds)
            {
                // The eased speed, not raw velocity, decides moving versus still, so a brief dip
                // does not snap to idle.
                if (_gaitSpeed > WalkingSpeedEpsilon)
                {
                    var cycle = suit.WalkPhaseM / StrideMetres;
                    return CycleFrame(
                        aiming ? AimWalkFrames : _runGait && RunFramesAvailable(species) ? RunFrames : WalkFrames,
                        cycle);
                }

                // Standing still: the aim pose while drawn (aim_0 exists).
                if (aiming) return AimFrame;
                // A 1.3 s period (twice IdleFrameSeconds): 0.65 s of idle_0, then 0.65 s of
                // idle_1. The clock never resets, so the phase carries over between stops.
                return _idleClock % 1.3 < IdleFrameSeconds ? "idle_0" : "idle_1";
            }

            // Aiming skips the leap. With leap frames missing, RunningHop is never evaluated and
            // the jetpack pose draws.
            if (!aiming && LeapFramesAvailable(species) && RunningHop(vessel, out var rising))
            {
                return rising ? LeapFrames[0] : LeapFrames[1];
            }

            return aiming ? AimFrame : "jetpack_0";
        }

        private static string CycleFrame(string[] frames, double cycle)
        {
            // For example, cycle 2.5 over 12 walk frames gives a fraction of 0.5 and walk_6.
            var i = (int)((cycle - Math.Floor(cycle)) * frames.Length);
            return frames[Math.Clamp(i, 0, frames.Length - 1)];
        }

        // The standing aim pose.
        private const string AimFrame = "aim_0";

        private static readonly Godot.Color DeadTint = new Godot.Color(0.62f, 0.63f, 0.68f);
        private static readonly Godot.Color AliveTint = Godot.Colors.White;

        private static readonly string[] WalkFrames =
            { "walk_0", "walk_1", "walk_2", "walk_3", "walk_4", "walk_5",
              "walk_6", "walk_7", "walk_8", "walk_9", "walk_10", "walk_11" };

        // The aim walking cycle: the same 12 frames as walk_*, with the right
        // hand holding the drawn sidearm forward.
        private static readonly string[] AimWalkFrames =
            { "aim_walk_0", "aim_walk_1", "aim_walk_2", "aim_walk_3", "aim_walk_4", "aim_walk_5",
              "aim_walk_6", "aim_walk_7", "aim_walk_8", "aim_walk_9", "aim_walk_10", "aim_walk_11" };

        // The run gait's eight-frame cycle; when its frames are missing the
        // warning fires once and the suit shows the walk cycle.
        private static readonly string[] RunFrames =
            { "run_0", "run_1", "run_2", "run_3", "run_4", "run_5", "run_6", "run_7" };

        // The running hop's two frames: leap_0 while rising, leap_1 while
        // falling.
        private static readonly string[] LeapFrames = { "leap_0", "leap_1" };

        // The ladder cycles: eight climb frames while clipped to the ladder,
        // eight side-climb frames while not.
        private static readonly string[] ClimbFrames =
            { "climb_0", "climb_1", "climb_2", "climb_3", "climb_4", "climb_5", "climb_6", "climb_7" };

        private static readonly string[] SideClimbFrames =
            { "sideclimb_0", "sideclimb_1", "sideclimb_2", "sideclimb_3",
              "sideclimb_4", "sideclimb_5", "sideclimb_6", "sideclimb_7" };

        // Per suit species: a pose whose frames were missing keeps falling
        // back for the session, so the warning fires once per species.
        private static readonly Dictionary<string, bool> _climbFramesAvailable = new();
        private static readonly Dictionary<string, bool> _sideClimbFramesAvailable = new();
        private static readonly Dictionary<string, bool> _runFramesAvailable = new();
        private static readonly Dictionary<string, bool> _leapFramesAvailable = new();
        private static readonly Dictionary<string, bool> _aimFramesAvailable = new();

        internal static Texture2D? FrameTexture(string name, string species = "astronaut")
        {
            // The cache is static, so all instances share it. A failed load is not cached and is
            // retried on the next call.
            _frameCache ??= new();
            if (_frameCache.TryGetValue((species, name), out var hit)) return hit;
            var tex = GD.Load<Texture2D>(FramePath(name, species));
            if (tex != null) _frameCache[(species, name)] = tex;
            return tex;
        }

        internal static string FramePath(string name, string species) =>
            $"res://assets/parts/{CrewSpecies.Normalize(species)}/frames/{name}.png";
    }
}
