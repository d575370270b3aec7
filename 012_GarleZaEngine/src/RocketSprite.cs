/*
 * Advances the per-frame animation state that the vessel renderer draws from, and provides helpers
 * for drawing through fairings and cargo bays. Each Advance method keeps a cached list of the
 * parts it cares about. It rebuilds that list only when the vessel's blueprint reference or
 * PartCatalog.Generation changes, then steps its state by the frame delta. Each one sets an
 * animating flag that is true only while a part that is not a lift candidate actually changed.
 * Deploy rigs read burn clocks that are stepped earlier in the same frame. Cabin light fractions
 * feed both the lamp glow renderer and the lazily created window glow renderer.
 */
using System;
using System.Collections.Generic;
using Godot;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Assemblies;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Core.Sim;

namespace GarleZa.Engine
{
    /// <summary>
    /// Renders a vessel's parts and their animated details: propellers, deploy motions, cabin lights
    /// and window glow.
    /// </summary>
    public partial class RocketSprite : Node2D
    {
        private GridBlueprint _flapTaperBp;
        private VesselPoseSnapshot _appliedPose;
        private (GridBlueprint, Assembly, int, int) _chainGroupKey;
        private const float CullOverscan = 0.5f;
        private Rect2? _cullRect;
        private bool _cullSkipped;
        private WindwardExposure.Workspace _windwardDebugWork;
        private const int DebugLabelFontPx = 32;
        private const float DebugLabelHeightM = 0.45f;
        private GridBlueprint _hashedBlueprint;
        private int _hashedBlueprintValue;
        private const float FairingPeekAlpha = 0.3f;
        private const double GlowHandoffSeconds = 2;
        private NozzleGlowRenderer _nozzleGlow;
        private GridBlueprint _glowBp;
        private bool _anyGlowHot;
        private const double PistonRepaintBinsPerMetre = 1000;
        private const int MaxLiftedParts = 192;
        private const int ScorchLiftMinParts = 16;
        private bool _doorsLifted;
        private bool _scorchLifted;
        private bool _liftDebugOverlays;
        private const double DeployKeyBins = 8192;
        private Vessel _vessel;
        private int _recordedPartCount;
        private int _scorchSeenVersion;
        private bool _scorchSeen;
        private double _scorchQuietSeconds;
        private bool _scorchLiftWanted;
        private const double ScorchLiftHoldSeconds = 3;
        private GridBlueprint _decalPaintOrderSource;
        private double _flameClock;
        private EngineFlameRenderer _flames;
        private LampGlowRenderer _lampGlow;
        private ParachuteVisual _parachutes;
        private CargoDoorsSprite _cargoDoors;
        private BayInteriorSprite _bayInteriors;
        private bool _catchingUp;
        private const float OffScreenPixelMargin = 64f;
        private float _impostorPx;
        private float _pendingImpostorPx;
        private ulong _pendingImpostorSinceMs;
        private const ulong ImpostorZoomSettleMs = 200;
        private bool _fadedByModulate;
        private const float WarpedRasterPxPerMetre = 160f;

        // The layered propellers the throttle spins. Refreshed when the blueprint or part set changes (`PartCatalog.Generation`); spin state is retained per instance.
        private GridBlueprint _propellerBp;
        private bool _propellerAnimating;
        private const double PropellerMaxSpinRadPerSec = 34; // Full-throttle rate: ~325 rpm.
        private const double PropellerSpinUpPerSec = 3; // 1/(spin-up seconds).
        /// <summary>
        /// Both rates are fractions of the remaining gap closed per second, capped at the whole gap
        /// per frame. At delta 1/60, spin-up closes 5% of the gap each frame and spin-down about
        /// 1.8%.
        /// </summary>
        private const double PropellerSpinDownPerSec = 1.1;

        /// <summary>
        /// Whether this engine visibly fires: not disabled, not covered, not sealed inside a fairing,
        /// and fuelled with air to breathe (unless flame debugging ignores fuel).
        /// </summary>
        private bool EngineVisiblyFiring(GridBlueprint bp, VesselState state, string id, IReadOnlySet<string> covered)
        {
            // All conditions short-circuit in order. When DebugIgnoreFuel is set, the fuel and
            // air-breathing queries are never made.
            return !state.DisabledEngineIds.Contains(id)
                && !covered.Contains(id)
                && !FairingSeal.IsSealed(bp, state, id)
                && (EngineFlameRenderer.DebugIgnoreFuel
                    || (VesselFuel.EngineHasFuel(Vessel, id) && VesselFuel.CanBreathe(Vessel, id)));
        }

        // The burn clocks engine waves ride; rebuilt with the rigs on blueprint or catalog change.
        internal EngineBurnClocks BurnClocks => _burnClocks;

        // Advance every catalog deploy motion one frame: gather each rig's inputs from the
        // vessel state, then step them. Rigs keep stepping while lifted so a lift ending
        // mid-animation starts from true state.
        private GridBlueprint _pieceMotionBp;
        private bool _pieceMotionAnimating;
        private void AdvancePieceMotions(double delta)
        {
            // With no vessel or blueprint there is nothing to animate, so the flag is cleared and
            // no cached lists are touched.
            GridBlueprint bp = _vessel?.Blueprint;
            if (bp == null)
            {
                _pieceMotionAnimating = false;
                return;
            }

            // The caches are rebuilt only when the blueprint instance or catalog generation
            // changes. On other frames the lists built here are reused as they are.
            if (!ReferenceEquals(_pieceMotionBp, bp) || _pieceMotionCatalogGen != PartCatalog.Generation)
            {
                _pieceMotionBp = bp;
                _pieceMotionCatalogGen = PartCatalog.Generation;
                _pieceMotionParts.Clear();
                _clockEngines.Clear();
                _clockEngineIds.Clear();
                _engineIds.Clear();
                // Copying the old rigs before clearing lets a part keep its rig, and its
                // mid-animation state, when its deploy spec is the same reference. A changed spec
                // gets a fresh rig.
                Dictionary<string, PieceMotionRig> existing = new(_pieceMotionRigs);
                _pieceMotionRigs.Clear();
                foreach (GridPart p in bp.Parts)
                {
                    PartDef def = PartCatalog.Resolve(p);
                    if (def?.Engine != null)
                    {
                        _engineIds.Add(p.InstanceId);
                    }

                    // Engines are recorded in _engineIds before this check, so an engine without a
                    // deploy spec still counts toward anyFiring.
                    if (!PieceMotionRig.Needed(def?.Deploy))
                    {
                        continue;
                    }
                    PieceMotionRig rig = existing.TryGetValue(p.InstanceId, out PieceMotionRig old)
                        && ReferenceEquals(old.Spec, def.Deploy) ? old : new PieceMotionRig(def.Deploy);
                    _pieceMotionRigs[p.InstanceId] = rig;
                    _pieceMotionParts.Add((p.InstanceId, def, rig));
                }
                // Clock reasons: engine waves of anything that fires (gimbal bells) or a flicker
                // deadline of anything that pulses. The clock table keeps time across composition
                // changes and is trimmed only to its surviving firing ids.
                foreach (GridPart p in bp.Parts)
                {
                    PartDef def = PartCatalog.Resolve(p);
                    if (def?.Engine == null)
                    {
                        continue;
                    }
                    // The rig is null for engines without a deploy motion, so such engines qualify
                    // only through a pulsed flame style.
                    _pieceMotionRigs.TryGetValue(p.InstanceId, out PieceMotionRig rig);
                    bool wave = rig != null && PieceMotionRig.HasEngineWave(def.Deploy);
                    FlameStyle style = FlameStyle.For(def);
                    if (!wave && !style.AnyPulsed)
                    {
                        continue;
                    }
                    // The rig is stored only when it carries an engine wave. A null rig later
                    // selects the Advance overload without rest waves.
                    _clockEngines.Add((p.InstanceId, def, wave ? rig : null, FlamePulse.ShortestInterval(style)));
                    _clockEngineIds.Add(p.InstanceId);
                }
                // Clocks for ids not in the rebuilt set are dropped. Surviving ids keep their
                // accumulated time.
                _burnClocks.Retain(_clockEngineIds);
            }
            // Nothing moves and nothing needs a clock, so the frame is skipped and the flag
            // cleared.
            if (_pieceMotionParts.Count == 0 && _clockEngines.Count == 0)
            {
                _pieceMotionAnimating = false;
                return;
            }

            VesselState state = Vessel.State;
            VesselState geom = GeometryState;
            // A lit solid counts as lit even at zero throttle or with the engine switch off, which
            // is why anyLit also checks LitSolidIds.
            bool burning = state.EngineOn && state.Throttle > 0;
            bool anyLit = burning || state.LitSolidIds.Count > 0;
            // The covered set is computed only when something is lit. Otherwise
            // EngineVisiblyFiring is never reached, and the null is never read.
            IReadOnlySet<string> covered = anyLit ? VesselFuel.CoveredEngineIds(bp) : null;
            bool anyFiring = false;
            if (anyLit)
            {
                // Stops at the first visibly firing engine. Non-engine parts use this single flag
                // as their EngineFiring input.
                for (int i = 0; i < _engineIds.Count; i++)
                {
                    string id = _engineIds[i];
                    if ((burning || state.LitSolidIds.Contains(id)) && EngineVisiblyFiring(bp, state, id, covered))
                    {
                        anyFiring = true;
                        break;
                    }
                }
            }

            // Burn clocks first, so the rig inputs below read this frame's micro-burst position.
            for (int i = 0; i < _clockEngines.Count; i++)
            {
                (string id, PartDef def, PieceMotionRig rig, double interval) = _clockEngines[i];
                bool burn = (burning || VesselFuel.IsLit(state, id, def))
                    && EngineVisiblyFiring(bp, state, id, covered);
                // The pulse interval stretches the step under time warp through WarpSpeedup, so
                // pulsed flames keep pace with VisualClock.WarpRate.
                double dt = delta * FlamePulse.WarpSpeedup(interval, VisualClock.WarpRate);
                if (rig != null)
                {
                    // The rig's rest waves are passed so that a wave engine's clock can account
                    // for them. Pulse-only engines use the plain overload.
                    _burnClocks.Advance(id, burn, rig.EngineWavesAtRest, dt);
                }
                else
                {
                    _burnClocks.Advance(id, burn, dt);
                }
            }

            // Power is simply any positive stored charge. Zero or negative charge reads as
            // unpowered.
            bool hasCharge = state.ChargeKwh > 0;
            bool anyChanged = false;

            foreach ((string id, PartDef def, PieceMotionRig rig) in _pieceMotionParts)
            {

                // Gimbal total, negated into the visual frame, times the mirror flip.
                double gimbalDeg = 0;
                if (def.Engine != null)
                {
                    GridPart mp = bp.ByInstanceId(id);
                    if (mp != null)
                    {
                        gimbalDeg = -EngineGimbal.TotalFor(geom.GimbalAngle, EngineGimbal.RangeRad(mp, def), EngineGimbal.CentreFor(geom.GimbalCentreRad, mp, def))
                            * (mp.Mirrored ? -1 : 1);
                    }
                }

                // Engines report their own firing state, while other parts borrow anyFiring. Solid
                // motors and lit parts read full throttle (1). BurnSeconds is NaN when the part
                // has no clock. Wheel spin is negated and flipped for mirrored parts, like the
                // gimbal.
                PieceMotionInputs inputs = new(
                    EngineFiring: def.Engine != null ? (burning || VesselFuel.IsLit(state, id, def)) && EngineVisiblyFiring(bp, state, id, covered) : anyFiring,
                    Throttle: def.Engine?.IsSolidMotor == true || VesselFuel.IsLit(state, id, def) ? 1 : state.Throttle,
                    DeployFraction: geom.DeployableFraction.GetValueOrDefault(id),
                    Powered: hasCharge,
                    GimbalAngle: gimbalDeg,
                    ControlDeflection: geom.WingControlDeflection.GetValueOrDefault(id),
                    BurnSeconds: def.Engine != null && _burnClocks.TryGet(id, out double bt) ? bt : double.NaN,
                    WheelSpin: def.Wheel != null && geom.WheelSpinAngle.TryGetValue(id, out double wa)
                        ? -wa * (bp.ByInstanceId(id)?.Mirrored == true ? -1 : 1)
                        : 0);
                // The version is captured before stepping so that a one-off change, not just
                // ongoing animation, also marks the frame as changed.
                int versionBefore = rig.Version;
                rig.Advance(in inputs, delta);
                // Lift candidates are still advanced but do not keep the flag set, so their motion
                // alone never requests a repaint here.
                if (!IsLiftCandidate(id))
                {
                    anyChanged |= rig.IsAnimating || rig.Version != versionBefore;
                }
            }
            _pieceMotionAnimating = anyChanged;
        }

        private void AdvancePropellerSpin(double delta)
        {
            GridBlueprint bp = _vessel?.Blueprint;
            if (bp == null)
            {
                _propellerAnimating = false;
                return;
            }
            // Propellers are found by their layered art kind rather than by the part definition,
            // and the list is rebuilt under the same blueprint and generation rule.
            if (!ReferenceEquals(_propellerBp, bp) || _propellerCatalogGen != PartCatalog.Generation)
            {
                _propellerBp = bp;
                _propellerCatalogGen = PartCatalog.Generation;
                _propellerParts.Clear();
                foreach (GridPart p in bp.Parts)
                {
                    if (LayeredEngineArtCache.For(PartArtKey.For(p))?.Kind == LayeredPartKind.PropellerSpin)
                    {
                        _propellerParts.Add(p.InstanceId);
                    }
                }
            }
            if (_propellerParts.Count == 0)
            {
                _propellerAnimating = false;
                return;
            }
            VesselState state = Vessel.State;
            bool burning = state.EngineOn && state.Throttle > 0;
            // A covered engine is invisible — its propeller would spin in thin air — so it
            // stops in lockstep (same set the flame skip uses).
            IReadOnlySet<string> covered = burning ? VesselFuel.CoveredEngineIds(bp) : null;
            bool animated = false;
            foreach (string id in _propellerParts)
            {
                // The target speed scales linearly with throttle. At throttle 0.5 the target is 17
                // rad/s; when not visibly firing it is 0.
                double target = burning && EngineVisiblyFiring(bp, state, id, covered)
                    ? state.Throttle * PropellerMaxSpinRadPerSec
                    : 0;
                // A part seen for the first time gets the default entry, angle 0 and speed 0, so
                // it spins up from rest.
                _propellerSpin.TryGetValue(id, out var spinState);
                double current = spinState.Speed;
                double rate = target > current ? PropellerSpinUpPerSec : PropellerSpinDownPerSec;
                // The speed approaches the target exponentially. From 0 toward 34 with delta 0.1,
                // the factor is min(1, 0.3) and next is 10.2. From 10 toward 0, the factor is 0.11
                // and next is 8.9.
                double next = current + (target - current) * Math.Min(1, rate * delta);
                // Windmilling settles to a true stop rather than creeping forever.
                if (next < 0.05 && target <= 0)
                {
                    next = 0;
                }
                // The angle advances by the new speed and is wrapped into [0, 2π) so it never
                // grows without bound.
                double angle = (spinState.Angle + next * delta) % (2 * Math.PI);
                _propellerSpin[id] = (angle, next);
                if (!IsLiftCandidate(id))
                {
                    // The flag stays set while any speed is positive. The snap to zero above is
                    // what lets it clear.
                    animated |= next > 0;
                }
            }
            _propellerAnimating = animated;
        }

        // Cabin light fractions: each glass's brightness chases its target, at most fully one way
        // in CabinLightsFadeSeconds; beacons follow their pattern directly. Repaints only while a
        // change is in flight — a settled vessel pays nothing.
        private GridBlueprint _cabinLightsBp;
        private bool _cabinLightsAnimating;
        private double _beaconClock;
        private WindowGlowRenderer _windowGlow;
        private const float WindowGlowGain = 0.9f;

        /// <summary>Seconds for a full off↔on transition of a lamp's own material.</summary>
        private const double CabinLightsFadeSeconds = 0.25;

        private const float CargoInteriorShade = 0.38f;

        private void AdvanceCabinLights(double delta)
        {
            GridBlueprint bp = _vessel?.Blueprint;
            if (bp == null)
            {
                _cabinLightsAnimating = false;
                return;
            }
            // Only parts with a lit texture are lights. Ones with lamp glass go to the lamp glow
            // pass and the rest to the window glow pass. Only non-steady beacons get a period
            // entry.
            if (!ReferenceEquals(_cabinLightsBp, bp) || _cabinLightsCatalogGen != PartCatalog.Generation)
            {
                _cabinLightsBp = bp;
                _cabinLightsCatalogGen = PartCatalog.Generation;
                _cabinLightsParts.Clear();
                _cabinLightFractions.Clear();
                _beaconPeriods.Clear();
                _lampGlowParts.Clear();
                _windowGlowParts.Clear();
                foreach (GridPart p in bp.Parts)
                {
                    PartDef def = PartCatalog.Resolve(p);
                    if (def?.TextureLitRef != null)
                    {
                        _cabinLightsParts.Add(p.InstanceId);
                        if (def.LampGlassRef != null)
                        {
                            _lampGlowParts[p.InstanceId] = (p, def);
                        }
                        else
                        {
                            _windowGlowParts[p.InstanceId] = (p, def);
                        }
                        BeaconMode mode = BeaconPattern.ModeOf(p);
                        if (mode != BeaconMode.Steady)
                        {
                            _beaconPeriods[p.InstanceId] = (mode, BeaconPattern.EffectivePeriod(mode, p.BeaconPeriodSeconds));
                        }
                    }
                }
                // The window renderer may not exist yet because DriveWindowGlow creates it on
                // first use. When it does exist, it is told which ids survive.
                if (_windowGlow != null)
                {
                    _windowGlowIds.Clear();
                    foreach (string id in _windowGlowParts.Keys)
                    {
                        _windowGlowIds.Add(id);
                    }
                    _windowGlow.Retain(_windowGlowIds);
                }
            }
            // Begin and End are still paired on both renderers even with no lights, and then the
            // flag is cleared.
            if (_cabinLightsParts.Count == 0)
            {
                _lampGlow?.Begin();
                _lampGlow?.End();
                _windowGlow?.Begin();
                _windowGlow?.End();
                _cabinLightsAnimating = false;
                return;
            }
            _lampGlow?.Begin();
            _windowGlow?.Begin();
            VesselState state = Vessel.State;
            // The fraction crossfades each glass between its unlit and lit material, from the
            // simulated per-instance cabin light state. Fractions are per-instance, so
            // same-type lamps drive independently.
            double step = delta / CabinLightsFadeSeconds;
            bool changed = false;
            _beaconClock += delta;
            foreach (string id in _cabinLightsParts)
            {
                double target = state.CabinLightsOnIds.Contains(id) ? 1 : 0;
                bool beaconReading = false;
                // A beacon's pattern applies only while its light is on. Its level then replaces
                // the target of 1.
                if (target > 0 && _beaconPeriods.TryGetValue(id, out var beacon))
                {
                    beaconReading = true;
                    target = BeaconPattern.Level(beacon.Mode, beacon.Period, _beaconClock);
                }
                if (_lampGlow != null && _lampGlowParts.TryGetValue(id, out var lamp))
                {
                    // The glow size uses the larger side of the definition. Untinted lamps fall
                    // back to the default colour, and a lamp sealed inside a fairing gets zero
                    // intensity. Strobe beacons get a 1.2 gain.
                    float glassSize = (float)Math.Max(lamp.Def.Width, lamp.Def.Height);
                    // Beacons drive their pulse through the shared pass's strobe path.
                    _beaconPeriods.TryGetValue(id, out var beaconCurve);
                    _lampGlow.Set(id, LampGlowRenderer.LocalCentre(Vessel, lamp.Part, lamp.Def),
                        glassSize, lamp.Part.TintRgb ?? 0xFF2A2A,
                        target > 0 && IsSealedContents(bp, id) ? 0 : (float)target, (float)delta,
                        beaconCurve.Mode == BeaconMode.Strobe ? 1.2f : 1f);
                }
                // The first frame a light is seen, its fraction snaps to the target without
                // fading.
                if (!_cabinLightFractions.TryGetValue(id, out double current))
                {
                    _cabinLightFractions[id] = target;
                }
                else if (current != target)
                {
                    // Beacon levels are taken directly, since the pattern already shapes the
                    // curve.
                    if (beaconReading)
                    {
                        _cabinLightFractions[id] = target;
                        if (!IsLiftCandidate(id))
                        {
                            changed = true;
                        }
                    }
                    else
                    {
                        // Step toward the target; the step size over the fade time keeps
                        // off↔on transitions uniform regardless of the current fraction.
                        current = current < target ? Math.Min(target, current + step) : Math.Max(target, current - step);
                        _cabinLightFractions[id] = current;
                        if (!IsLiftCandidate(id))
                        {
                            changed = true;
                        }
                    }
                }
            }
            // Window glow is driven only for positive fractions on glass that is not sealed behind
            // a fairing.
            if (_windowGlowParts.Count > 0)
            {
                foreach (var (id, (glass, sideDef)) in _windowGlowParts)
                {
                    if (_cabinLightFractions.TryGetValue(id, out double lampLit) && lampLit > 0 && !IsSealedContents(bp, id))
                    {
                        DriveWindowGlow(id, glass, sideDef, (float)lampLit);
                    }
                }
            }
            _windowGlow?.End();
            _lampGlow?.End();
            _cabinLightsAnimating = changed;
        }

        /// <summary>Contributes the part's lit glass to the window glow batch. Only called for
        /// positive fractions, so dark glass never enters the batch.</summary>
        private void DriveWindowGlow(string id, GridPart p, PartDef def, float lit)
        {
            // Fully transparent parts contribute nothing. Missing lit textures or masks also end
            // the call before the renderer is created.
            float modulate = PartAlphaOf(p);
            if (modulate <= 0)
            {
                return;
            }
            Texture2D tex = PartVisualRenderer.LitOverlayTexture(def, p.BaseStyleId);
            if (tex == null)
            {
                return;
            }
            WindowGlowMask mask = WindowGlowMask.For(tex);
            if (mask == null)
            {
                return;
            }
            if (_windowGlow == null)
            {
                // The window glow renderer is created on the first lit window and added as a child
                // above the parts at ZIndex 3.
                _windowGlow = new WindowGlowRenderer { Name = "WindowGlow", ZIndex = 3 };
                AddChild(_windowGlow);
            }
            float w = EffW(def, p, false);
            float h = EffH(def, p, false);
            int tw = mask.Texture.GetWidth();
            int th = mask.Texture.GetHeight();
            // The mask covers the part plus padding on both sides. With w = 1 m and Pad.X = 0.1,
            // ew is 1.2 m.
            float ew = w * (1f + 2f * mask.Pad.X);
            float eh = h * (1f + 2f * mask.Pad.Y);
            // This maps mask pixels to part-local metres centred on the part. Each pixel scales by
            // ew/tw and eh/th, offset by half the padded size.
            var localToMask = new Transform2D(new Vector2(ew / tw, 0), new Vector2(0, eh / th), new Vector2(-ew * 0.5f, -eh * 0.5f));
            // An explicit glow colour is unpacked from 0xRRGGBB into 0–1 channels. Otherwise the
            // colour sampled for the mask's glass is used.
            Color glow = def.LitGlowRgb is int rgb
                ? new Color((rgb >> 16 & 0xFF) / 255f, (rgb >> 8 & 0xFF) / 255f, (rgb & 0xFF) / 255f)
                : mask.GlassColor;
            // The posed part basis is composed after the mask mapping. Intensity is the light
            // fraction times the part alpha times the gain.
            _windowGlow.Set(id, mask, ScorchPartBasis(p, def, applyPose: true) * localToMask, glow, lit * modulate * WindowGlowGain);
        }

        /// <summary>A cargo-bay fairing wall whose bay is open — the condition for drawing the
        /// bay's interior through it.</summary>
        private bool IsOpenCargoWall(GridPart p)
            => p.FairingIsCargoBay && Vessel != null && CargoFraction(p.InstanceId) > 0;

        /// <summary>
        /// Contents count as sealed only if an enclosing sealed fairing exists, is not peeked, is
        /// fully opaque, and the part does not poke through the shell.
        /// </summary>
        private bool IsSealedContents(GridBlueprint bp, string instanceId)
        {
            if (Vessel == null)
            {
                return false;
            }
            string fairingId = FairingSeal.SealedEnclosingFairingId(bp, GeometryState, instanceId);
            if (fairingId is null || IsFairingPeeked(fairingId) || (bp.ByInstanceId(fairingId) is GridPart f && f.EffectiveOpacity < 1))
            {
                return false;
            }
            return !FairingEnclosure.PokesThroughShell(bp, instanceId);
        }

        /// <summary>
        /// A guest of an open bay sits inside a posed enclosing fairing whose wall is not sealed.
        /// </summary>
        private bool IsOpenBayGuest(GridBlueprint bp, string instanceId)
        {
            if (Vessel == null)
            {
                return false;
            }
            string fairingId = PosedEnclosure.EnclosingFairingId(bp, GeometryState, instanceId);
            return fairingId != null && !FairingSeal.IsWallSealed(GeometryState, fairingId);
        }

        private Transform2D LivePoseBasis(GridPart p)
        {
            // The origin and the unit right and down vectors are transformed through the
            // presentation pose. The results become the Transform2D's axes and origin.
            var (origin, right, down) = PresentationPose.TransformBodyBasis(
                p.InstanceId, new Vec2D(0, 0), new Vec2D(1, 0), new Vec2D(0, 1));
            return new Transform2D(ToVector2(right), ToVector2(down), ToVector2(origin));
        }

        private void DrawCargoBayInteriors(
            CanvasItem canvas,
            GridBlueprint bp,
            IReadOnlySet<string> coveredEngines,
            double offX,
            double offY,
            float cell,
            bool applyPose,
            Func<GridPart, bool> includePart)
        {
            // With no cargo bay fractions in the state, no wall can be open, so the whole pass is
            // skipped.
            if (Vessel == null || Vessel.State.CargoBayFraction.Count == 0)
            {
                return;
            }

            Dictionary<string, TankTaper> fairingTapers = FairingVisualTaperResolver.Resolve(bp);
            foreach (GridPart p in bp.Parts)
            {
                if (!IsOpenCargoWall(p) || !includePart(p))
                {
                    continue;
                }
                PartDef def = PartCatalog.Resolve(p);
                if (def == null)
                {
                    continue;
                }
                // Odd rotations are quarter turns, so the effective width and height are swapped.
                bool rot90 = (p.Rotation & 1) == 1;
                float w = EffW(def, p, rot90);
                float h = EffH(def, p, rot90);
                // Grid cells are 0.2 m. Y is flipped for the screen and shifted by h so fy is the
                // top edge. For example, GridY 10, offY 0 and h 1 give fy = -(2 + 1) = -3.
                float fx = (float)(p.GridX * 0.2 + p.OffsetXMetres - offX);
                float fy = -((float)(p.GridY * 0.2 + p.OffsetYMetres - offY) + h);
                fairingTapers.TryGetValue(p.InstanceId, out TankTaper partTaper);
                // Each open wall is redrawn with the interior shade and the trailing true flag,
                // using its own fairing taper when one resolved.
                DrawPart(canvas, p, def, partTaper, coveredEngines, fx, fy, w, h, applyPose, CargoInteriorShade, true);
            }
        }
    }
}
