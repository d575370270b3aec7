using System;
using System.Linq;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using Godot;
using GarleZa.Core.Bodies;
using GarleZa.Core.Colony;
using GarleZa.Core.Hud;
using GarleZa.Core.Maths;
using GarleZa.Core.Sim;
using GarleZa.Core.Training;
using GarleZa.Net;
using GarleZa.UI;

namespace GarleZa.Engine
{
    /// <summary>
    /// Owns the live flight session: composes the simulation core, the colony core and the render layers, and
    /// runs them as one inside the Godot tree. Constructed by <see cref="FlightScene"/> while it is the current
    /// scene (after <see cref="Bootstrap"/>); <see cref="SetupSession"/> then builds or resumes a session, the
    /// per-frame moment is <see cref="Update"/>, and build results arrive through <see cref="OnApply"/>.
    /// </summary>
    internal sealed partial class FlightSceneController
    {
        /// <summary>
        /// Every later call reads the viewport, the tree and the root through _host, so it must be
        /// non-null for the controller's lifetime.
        /// </summary>
        public FlightSceneController(FlightScene host) {
            _host = host;
            _stallLog = new FlightStallLog(StallContext);
        }

        #region Render state
        /// <summary>(Effective zoom, interactive zoom cap): post-resolve views read one, drag input zooms
        /// the other. The cap tracks the year's atmosphere ceiling plus a margin so the year-mode tier
        /// layer always gets its band the frame it becomes selectable, never after a smoothing lag.</summary>
        private double _effectiveZoom = 18d;
        private double _interactiveMaxZoom = 5000d;
        /// <summary>Map readout of the last orbital-history trim – the event index the topology
        /// overlay tables and camera fit have been rebuilt from since.</summary>
        private readonly SimEventCursor _topologyCameraCursor = new SimEventCursor();
        /// <summary>Mark orbit reveal state and throttle for <see cref="DepositPrewarm"/>.</summary>
        private readonly DepositReadout _depositReadout = new DepositReadout();
        /// <summary>Throttled readout of the focused vessel's mine progress.</summary>
        private readonly MineFeedbackWatcher _mineFeedback = new MineFeedbackWatcher();
        /// <summary>The settlement chip method: 2 minutes of sim-time habitation credits one founding.</summary>
        private readonly ColonyFounding _colonyFounding = new ColonyFounding();
        /// <summary>Seconds since the last settlement check. Starts past the interval so the first
        /// establish attempt happens within a second, not 120 s, of the session resuming.</summary>
        private double _sinceFoundingCheck = double.MaxValue;
        #endregion

        #region Scene wiring
        /// <summary>Host application focus. OS backgrounding reads as the frame simply not arriving (the engine skips
        /// iteration while unfocused), so the stall clock pauses with it; only a genuine gap while focused counts.</summary>
        private bool _appFocused = true;

        /// <summary>World origin in km relative to the focused body / pad (x east, y up). Infinite-world control
        /// anchor: the precise centre reframes to zero here on each de-zoom and builds accept world directly.
        /// Transforms subtract it in exact arithmetic; the accessor casts for the few per-frame readers.</summary>
        private PreciseVec2 _worldOriginPrecise = PreciseVec2.Zero;

        /// <summary>
        /// Reads cast the precise origin to Vec2D. Writes replace the whole precise origin with one
        /// built from the given Vec2D.
        /// </summary>
        private Vec2D _worldOrigin {
            get => _worldOriginPrecise.Value;
            set => _worldOriginPrecise = PreciseVec2.From(value);
        }

        /// <summary>Culls redundant <see cref="RocketSite.Repaint"/> calls: a _Draw job is repainted only when
        /// something it depends on changed, cutting far-zoom idle frames from a CPU repaint per job to an
        /// unchanged-bitmap compose.</summary>
        private int _lastTerrainVersion = -1;
        #endregion
        #region Starfield & extra sprites
        /// <summary>Twinkle off below the Earth tier: at galactic view the starfield mapping keeps every
        /// star a single unchanging texture pixel, so screen samples are stable and the one-frame sprite
        /// refresh stays cheaper than stabilising every star (re-measured both ways in the editor).</summary>
        private bool _starfieldVisible = true;
        /// <summary>Lazily-needed laser-bolt config state. Every laser site's particles (flight engine bolts,
        /// the target prop's and downrange laser towers' frozen continuations, editor launch tests) restarts
        /// when the config changes - detected in <see cref="LaserBolts.Sync"/> - so the exact fleet the first
        /// pulsing-laser part ever spawned is bounded by session sim time, not wall time; NaN until then.</summary>
        private double _laserBoltsSimTime = double.NaN;
        private readonly Dictionary<string, RocketSprite> _railsSprites = new Dictionary<string, RocketSprite>();
        private readonly Dictionary<string, AstronautVisual> _astronautVisuals = new Dictionary<string, AstronautVisual>();
        /// <summary>Orbit screenshot state (PerfProbe "mapshot", flight scene only, EditMap only): the game UI
        /// hidden for the grab and the focused body, carried between the two screenshot channels.</summary>
        private bool _gameUiVisible = true;
        private readonly List<CanvasItem> _mapScreenshotHiddenChrome = new List<CanvasItem>();
        /// <summary>Star-flight PNG state (EditStarFlight): the game chrome hidden for one PNG grab and each
        /// piece's prior mouse filter, handed back by the scan's own completion callback.</summary>
        private readonly List<(CanvasItem node, uint filter)> _starFlightHiddenChrome = new List<(CanvasItem, uint)>();
        /// <summary>HUD guidance action ids heard this session; the set only ever grows (beats the moving
        /// Hud.Action), letting the action card treat each id as its document's guidance step.</summary>
        private readonly HashSet<string> _guidanceActions = new HashSet<string>();
        private readonly List<string> _pendingToasts = new List<string>();
        /// <summary>
        /// Multiplied into the world root's axes and divided out in SetScenePosition. Both
        /// components must stay nonzero.
        /// </summary>
        private Vector2 _worldScale = Vector2.One;
        /// <summary>The <see cref="SnCanvasUp"/> value last reported to the engine (NaN x until the first report),
        /// compared per frame so the engine's global shader state is only touched when the camera turns.</summary>
        private Vector2 _appliedCanvasUp = new Vector2(float.NaN, float.NaN);
        #endregion

        #region Start menu & launch prep
        /// <summary>Laser target body on a fresh session, matching the probe's PerfProbe.StartBodyId 'earth' default.</summary>
        private string _startBodyId = "earth";
        private bool _launchProgramArmed = true;
        private readonly Queue<string> _pulseLaserQueue = new Queue<string>();
        private double _laserHoldSeconds = -1d;
        #endregion

        #region Deposit warning prewarm
        /// <summary>Playable-tier deposit lens prewarm: sim-time timing, one site at a time behind a fixed
        /// per-call draw budget, idle in galactic mode. Generated deposits are first cost on the frame
        /// that touches them: the lens loop submits hundreds of colored bounds strokes early, so one
        /// budgeted submit per frame (generation and stroke both capacity-capped – see DepositPrewarm.cs)
        /// precedes the first lens frame; a failed lens touch only marks the site uniform instead of
        /// regenerating — the uniform nothing its warmup found, barely a peak any frame warmup would
        /// reduce).</summary>
        private readonly DepositPrewarm _depositPrewarm = new DepositPrewarm();
        #endregion

        #region EVA mode (sim-side: GarleZa.Core.Sim.EvaGround)
        /// <summary>Foundry spec names the riders' HasSprite already reported: the first presence or loss
        /// is the informative part, repeats of the stable foundry answer stay off the log (the EditMap
        /// perf-part spec's reported set, for the same reason).</summary>
        private readonly HashSet<string> _evaFarShown = new HashSet<string>(StringComparer.Ordinal);
        private double _evaRiderLastTime = double.NaN;
        /// <summary>Screen-space outline of the suited rider: shared point scratch; owner fields on
        /// <see cref="AstronautVisual"/>.</summary>
        private readonly Vector2[] _evaOutlinePoints = new Vector2[5];
        /// <summary>EVA hand-build queue: one command executed per sim tick, mirroring FlightControls.Pump.
        /// Empty whenever EVA mode is off and during warp/freecam.</summary>
        private readonly Queue<EvaBuildCommand> _evaHandQueue = new Queue<EvaBuildCommand>();
        private EvaWorldWorkspace _evaWorldWorkspace = new EvaWorldWorkspace();
        private readonly HashSet<string> _evaIncludedTargets = new HashSet<string>();
        /// <summary>
        /// Starts as an empty array rather than null, so readers can enumerate it before anything
        /// is assigned.
        /// </summary>
        private IReadOnlyList<InventoryItem> _evaPendingBag = Array.Empty<InventoryItem>();
        private IReadOnlyList<InventoryItem> _evaCombinedBag = Array.Empty<InventoryItem>();
        /// <summary>
        /// Ordinal comparer: keys match by exact characters, case-sensitively and independent of
        /// culture.
        /// </summary>
        private readonly Dictionary<string, string> _evaImportNames = new Dictionary<string, string>(StringComparer.Ordinal);
        #endregion
        #region Shoreline / ghost / nuke FX
        /// <summary>Generation (impact) sounds that arrive before the blast's flash fired wait here, in schedule
        /// order, and play at the flash: heard before the sight they describe reads as a rendering-lag bug
        /// (probe 'shoreline-foam' pacing frames: shore at impact, speed-of-sound plunge after).</summary>
        private readonly List<PendingBlastSound> _pendingBlastSounds = new List<PendingBlastSound>();

        /// <summary>Nuke flash fade start on the session sim clock (non-decreasing), NegativeInfinity before
        /// the first detonation.</summary>
        private double _nukeFlashStartSim = double.NegativeInfinity;

        /// <summary>The alpha last applied to <see cref="_flashRect"/>, so a frame whose value did not change
        /// writes nothing (the canvas still redraws after a write, but the write stops being a fresh one).</summary>
        private float _nukeFlashLastAlpha = -1f;

        /// <summary>Screen-shake start on the session sim clock (non-decreasing), NegativeInfinity before the
        /// first detonation.</summary>
        private double _nukeShakeStartSim = double.NegativeInfinity;

        /// <summary>Sim clock <see cref="NukeFlashScreenEffectForTests"/> last ran on, for the cosmetic frame
        /// delta that ticks the catch-up emitters when rendering has outrun the sim.</summary>
        private double _nukeFxLastSimTime = double.NegativeInfinity;
        #endregion

        #region Blast death spiral visuals (BombPresentation)
        /// <summary>Drives presentation effects from <see cref="Sim.VesselDestroyed"/>; split from
        /// <see cref="_shatterEventGate"/> so bomb FX do not steal the detonation event from shatter gating.</summary>
        private readonly SimEventCursor _bombPresentationCursor = new SimEventCursor();

        /// <summary>In-flight/finished presentation effects, (effect, lift-to-debris slot, sim start) – effects
        /// the sim holds for post-trim restore (<see cref="Sim.BlastEffectAlive"/>) are scrubbed out the frame a
        /// trim resolves to a slot.</summary>
        private readonly List<(ExplosionEffect Effect, bool WasActive, double DiameterMetres)> _explosionEffects = new List<(ExplosionEffect, bool, double)>();
        #endregion

        #region Shack shake, ship approach & scene shoreline feedback
        /// <summary>Drains <see cref="Sim.WorldOneShots"/> propeller engine sparks; lifetime timers in
        /// <see cref="_bombPresentationCursor"/>.</summary>
        private readonly SimEventCursor _worldOneShotCursor = new SimEventCursor();

        /// <summary>Port settlement-shack shake (see <see cref="VesselShatterEventGate"/>).</summary>
        private readonly VesselShatterEventGate _shatterEventGate = new VesselShatterEventGate();

        /// <summary>Drains <see cref="Sim.ImpactOccurred"/> (water-silence cue) and <see cref="Sim.TerrainGenerated"/>.</summary>
        private readonly SimEventCursor _impactFxCursor = new SimEventCursor();
        #endregion

        #region Cockpit time, panel mode, free camera & tracking
        private readonly GarleZa.Core.Hud.HudEventTimeline _hudWarpTimeline = new GarleZa.Core.Hud.HudEventTimeline();
        /// <summary>Mission ledger the cockpit deck keeps on the clock (<see cref="HudPlaysOut"/>).</summary>
        private readonly GarleZa.Core.Hud.HudEventLog _deckEventLog = new GarleZa.Core.Hud.HudEventLog();
        /// <summary>Last significant craft bearing (screen up at reset, changing mid-manoeuvre rotates only the
        /// orientation feed's craft-pointer triangle); see <see cref="FreeCamCraftBearing"/>.</summary>
        private Vector2 _freeCamCraftBearing = Vector2.Up;
        /// <summary>The HUD's on-demand free-camera reminder mirrors the toast key hint (the K refocus, or Shift+K
        /// for SPECTATE) while the free camera is active; starts shown, re-reads a landed binding each frame.</summary>
        private bool _topStripFreeCamKeyShown = true;
        #endregion

        #region Perf probe & debug injection
        /// <summary>Mission card rebuild state: which provider the live card shows and the Mission-log
        /// Count it was built from, so later refreshes diff-apply against the controls they shipped.</summary>
        private readonly SimEventCursor _missionCardCursor = new SimEventCursor();
        #endregion

        #region Guidance HUD
        private readonly HashSet<string> _guidancePartIds = new HashSet<string>();
        /// <summary>Tile sim-time the COMM LINK bolts were last measured against, for the steady-state
        /// no-restart check; NaN until the first bolt tile appears.</summary>
        private double _commLinkSimTime = double.NaN;
        #endregion

        #region Camera input
        private readonly MouseDrag _camDrag = new MouseDrag();
        /// <summary>Live touches by pointer index (screen px), for the single-finger pan and two-finger pinch
        /// zoom; <see cref="_touchPanIndex"/> is the finger a pan continues on, -1 starting at the next drag
        /// (button events only fire on touch lift, motion in drags).</summary>
        private readonly Dictionary<int, Vector2> _touchPoints = new Dictionary<int, Vector2>();
        private int _touchPanIndex = -1;
        private readonly HashSet<StringName> _pressesFromDroppedFrames = new HashSet<StringName>();

        /// <summary>Multiplayer: last-received journey-sample timeline of each peer currently inside an
        /// atmospheric outer segment (rows appended as they arrive; other peers are never tracked here), rendered
        /// per frame as a dimmed "ghost" path. See JourneyGhost.cs and NetworkSession.Gameplay.cs.</summary>
        private readonly List<JourneyGhost> _journeyGhosts = new List<JourneyGhost>();

        /// <summary>Persistent ghost visuals keyed by <see cref="JourneyGhost.KeyFor"/>, detached from the
        /// per-frame diff (same lifecycle as <see cref="_railsSprites"/>): shell/FX repaints are idempotent and
        /// their last geometry persists between repaints, so holding off overwrites cannot drop a frame. Frozen
        /// ghosts live inside the prop's subtree and die with the prop; moving then frozen are both kept across a
        /// network prop rebuild (ghost_rides_destroy_build).</summary>
        private readonly Dictionary<string, Node2D> _journeyGhostVisuals = new Dictionary<string, Node2D>();

        /// <summary>Per-frame scratch: keys present in the current ghost sync batch / live-ghost keys gone from
        /// it (removed after the loop).</summary>
        private readonly HashSet<string> _journeyGhostNeeded = new HashSet<string>();
        private readonly List<string> _journeyGhostStale = new List<string>();
        /// <summary>Launch damage record (READY wear count, FLEET). Damage is fixed per vessel and launch action and
        /// cached in the record, see LaunchDamageRecord.</summary>
        private readonly LaunchDamageRecord _launchDamage = new LaunchDamageRecord();
        /// <summary>Drains <see cref="Sim.VesselLaunched"/> into the record.</summary>
        private readonly SimEventCursor _launchDamageCursor = new SimEventCursor();
        private string _refusedLaunchReason = PadLaunchSpot.FullMessage;
        #endregion

        #region Connection health & link chip
        /// <summary>Relay RTT/jitter driver for the LINK chip's pill and grade.</summary>
        private readonly ConnectionHealth _connectionHealth = new ConnectionHealth();
        /// <summary>The chip's rendered millisecond count; -1 = the "--" state the reference pins at.
        /// Stepped on the chip's wall-clock cadence (90-170 ms) toward the settled value.</summary>
        private int _chipPing = -1;
        #endregion

        #region Small caches
        /// <summary>Body-tap candidates scratch, rebuilt per tap while picking.</summary>
        private readonly List<BodyTapCandidate> _bodyTapCandidates = new List<BodyTapCandidate>();
        /// <summary>
        /// Reused every frame to avoid per-frame allocation.
        /// </summary>
        private readonly HashSet<string> _railsNeededScratch = new HashSet<string>();
        private readonly List<string> _railsStaleScratch = new List<string>();

        /// <summary>Per-id on-rails sprite bookkeeping (integer ticks, no per-frame floats: a stored x/y
        /// difference or reconstructed position follows the scene position regardless of screen anchor, and the
        /// few re-reads of the node transform a frame reuse this one snapshot).</summary>
        private readonly Dictionary<string, RailsSpriteEntry> _railsSpriteEntries = new Dictionary<string, RailsSpriteEntry>();

        /// <summary>Pad details round-robin queue, one pending build per frame to stagger spikes.</summary>
        private readonly Queue<(string partId, string spec, string detailName)> _perfPartQueue = new Queue<(string partId, string spec, string detailName)>();
        private readonly Dictionary<string, PlanetVisual> _moonVisuals = new Dictionary<string, PlanetVisual>();
        private readonly Dictionary<string, PlanetVisual> _neighbourVisuals = new Dictionary<string, PlanetVisual>();
        /// <summary>Released-bookkeeping scratch for the neighbour sync (no per-frame allocation).</summary>
        private readonly List<string> _neighbourReleaseScratch = new List<string>();

        /// <summary>Starfield alpha tracker shared by the galactic <see cref="_starfield"/> and its dimmer colour
        /// layer <see cref="_starfieldColours"/> (twinkle slider x <see cref="FlightStarField.VisibilityFor"/>).
        /// Cached so the twinkle-slider shader write and the colours visibility write each run only when their
        /// value changed, keeping the starfield shader free of per-frame parameter writes at rest.</summary>
        private float _starfieldGalacticVisibility = 1f;
        private float _starfieldAlpha = 1f;
        #endregion

        #region Content storage & snapshot hand-off
        /// <summary>Terrain blast marks replicated from the peer since the last drain (scoured crater fragments).
        /// Replayed by a client through the same <see cref="MeteorFlightScene.ScourTerrainForTests"/> path the hit
        /// peer used, so both sides scour from one shared blast (see ApplyReplicatedTerrainEvents).</summary>
        private readonly SimEventCursor _replicatedTerrainCursor = new SimEventCursor();
        /// <summary>Tail of the ordered autosave write loop (<see cref="AutosaveSnapshot"/>): a new
        /// snapshot's write waits for the previous one, so two writes can never interleave on the
        /// shared file and a stale payload can never land after a fresh one.</summary>
        private Task _autosaveChain = Task.CompletedTask;
        /// <summary>Drains water splash events.</summary>
        private readonly SimEventCursor _waterSplashCursor = new SimEventCursor();
        #endregion

        #region Touch armour & launch sequence
        /// <summary>Whether the pressed action-row touch target is the 44-px armour height; false while the
        /// contact height compresses the whole row (<see cref="ActionRowTouchMinimumHeight"/>).</summary>
        private bool _touchTargetInRow = true;
        #endregion

        #region Shared-simulation training & coast skip
        /// <summary>Shared-simulation training-advance helper: detects the worked criterion and asks the
        /// empty coast path to skip the craft forward when the phase opens somewhere it is hours away.
        /// No effect outside a shared session (empty slot, no step, no position).</summary>
        private readonly TrainingCoastShortcut _trainingCoast = new TrainingCoastShortcut();
        #endregion

        #region View transform
        /// <summary>Writes the camera's view (zoom, rotation, centre) into the world root's transform and
        /// reports the screen-up direction to the global shader state, each only when it changed.</summary>
        private void ApplyViewTransform() {
            // Does nothing while the camera or world root is missing, freed or outside the tree,
            // so nothing is written mid-setup or mid-teardown. Both cached values keep their last
            // state until a later call passes.
            if (_camera == null || !GodotObject.IsInstanceValid(_camera) || !GodotObject.IsInstanceValid(_worldRoot) || !_worldRoot.IsInsideTree())
                return;
            Vector2 viewportSize = _host.GetViewportRect().Size;
            float zoom = _camera.Zoom.X;
            float rotation = _camera.GlobalRotation;
            // Offset is added to the camera position, so a camera offset shifts which point sits
            // at screen centre.
            Vector2 centre = _camera.GlobalPosition + _camera.Offset;
            // The world is rotated by the negative of the camera rotation so the view turns with
            // the camera. Zoom is folded into both axes here rather than applied as a separate
            // scale.
            float cos = Mathf.Cos(-rotation) * zoom;
            float sin = Mathf.Sin(-rotation) * zoom;
            var xAxis = new Vector2(cos, sin);
            var yAxis = new Vector2(-sin, cos);
            // Maps the camera centre to the viewport centre. Example: zoom 2, rotation 0, centre
            // (100, 50), viewport 1280x720 gives axes (2, 0) and (0, 2) and origin (640, 360) -
            // (200, 100) = (440, 260), so the centre lands at 2*100 + 440 = 640, 2*50 + 260 = 360.
            var view = new Transform2D(xAxis, yAxis, viewportSize * 0.5f - (xAxis * centre.X + yAxis * centre.Y));
            // _worldScale scales only the basis axes; the origin stays as computed, so the camera
            // centre still lands at screen centre.
            var world = new Transform2D(view.X * _worldScale.X, view.Y * _worldScale.Y, view.Origin);
            // Exact component comparison, so any float change writes through. An unchanged view
            // leaves the node transform untouched.
            if (world != _appliedWorldTransform)
            {
                _appliedWorldTransform = world;
                _worldRoot.Transform = world;
            }
            // Runs on every call that passes the guard, whether or not the transform changed, and
            // after the world root has its new transform.
            SyncEvaGridLayer();
            // Screen up expressed in world space. At rotation 0 this is (0, -1), Godot's up with y
            // growing downward; it turns with the camera.
            var canvasUp = new Vector2(Mathf.Sin(rotation), -Mathf.Cos(rotation));
            // The first call always writes, because the NaN start value makes this comparison
            // true. After that the global shader value is only set when the rotation actually
            // changes it.
            if (canvasUp != _appliedCanvasUp)
            {
                _appliedCanvasUp = canvasUp;
                RenderingServer.GlobalShaderParameterSet(SnCanvasUp, canvasUp);
            }
        }

        private void SetScenePosition(Node2D node, Vector2 scene) {
            // Divides out _worldScale before the world root's transform, which already multiplies
            // its axes by that scale, so the node ends up at the scene point scaled once. Example:
            // scale (2, 2) and scene (10, 4) become local (5, 2), which the root scales back. Both
            // scale components must be nonzero and _worldRoot must be live.
            node.GlobalPosition = _worldRoot.GlobalTransform * (scene / _worldScale);
        }

        /// <summary>PerfProbe canvas-layer probe: optionally hides the HUD on frame 2, and on frame 600 prints
        /// every visible canvas layer with its layer index and child count.</summary>
        private void ProfileCanvasLayers() {
            // Pre-increment, so the first call is frame 1. The counter advances on every call, so
            // frames 2 and 600 count calls to this method.
            int frame = ++_canvasLayerProbeFrames;
            if (frame == 2 && PerfProbe.Hidden("hudlayer"))
                _hudLayer.Visible = false;
            // Uses the field, which holds the same value as frame after the increment above.
            if (_canvasLayerProbeFrames == 2 && PerfProbe.Hidden("hudcontent") && _hudRoot != null)
            {
                _hudRoot.Visible = false;
                // The hidden HUD content is replaced by one 4x4 half-transparent white square, so
                // the HUD layer still draws something while its content is hidden.
                _hudLayer.AddChild(new ColorRect { Color = new Color(1f, 1f, 1f, 0.5f), Size = new Vector2(4f, 4f) });
            }
            // The layer listing is produced once, on exactly the 600th call.
            if (_canvasLayerProbeFrames != 600)
                return;
            var text = new StringBuilder("PERF canvaslayers:");
            // Recursion depth equals the scene tree depth; all entries go into the one shared
            // builder.
            void Visit(Node node)
            {
                if (node is CanvasLayer layer && layer.Visible)
                    text.Append(' ').Append(layer.GetPath().ToString()).Append('@').Append(layer.Layer).Append('(').Append(layer.GetChildCount()).Append(')');
                // Children are visited even under a hidden layer, so a visible layer nested below
                // a hidden one is still listed.
                for (int i = 0; i < node.GetChildCount(); i++)
                    Visit(node.GetChild(i));
            }
            // Starts at the tree root rather than the host, so canvas layers outside the flight
            // scene are listed too. Each entry reads path@layer(child count).
            Visit(_host.GetTree().Root);
            GD.Print(text.ToString());
        }
        #endregion

        #region Public engine helpers
        /// <summary>
        /// Seconds of simulation work allowed per frame. The display refresh rate is queried once
        /// and cached in _displayRefreshHz; a stored value at or below zero triggers a fresh query.
        /// </summary>
        private double SimulationBudgetSeconds() {
            if (_displayRefreshHz <= 0)
            {
                float raw = DisplayServer.ScreenGetRefreshRate();
                // Failed or headless queries report -1; anything at or below 1 Hz falls back to 60.
                _displayRefreshHz = raw > 1f ? raw : 60f;
            }
            // With no Bootstrap instance the cap reads as 60.
            double cap = Bootstrap.Instance?.Settings.FpsCap ?? 60;
            // The budget is half a frame at the slower of the FPS cap and the display rate, held
            // to 30-120 Hz. Example: cap 144 on a 60 Hz screen gives 0.5/60 ≈ 8.3 ms; cap 240 on a
            // 240 Hz screen clamps to 120, about 4.2 ms; any cap below 30, zero included, reads as
            // 30, about 16.7 ms.
            return 0.5 / Math.Clamp(Math.Min(cap, _displayRefreshHz), 30, 120);
        }
        #endregion
    }
}
