/*
 * Draws a compact orbit diagram of the craft around its current primary body, with optional target
 * and post-burn conics, for the flight HUD. BuildContent creates the painter, and Refresh then
 * calls RefreshDiagram each frame and places the craft marker. For each conic, rails elements are
 * used when their parent is the same body object; otherwise a state-vector fit is used, cached
 * until position, velocity or mu change. The chosen conics widen a frame radius, which is clamped
 * and snapped to a power of FrameStep. A combined integer key of the quantized picture is then
 * passed to the painter's Commit.
 */
using System;
using Godot;
using GarleZa.Core.Bodies;
using GarleZa.Core.Hud;
using GarleZa.Core.Maths;
using GarleZa.Core.Orbit;
using GarleZa.Core.Sim;
using GarleZa.Engine;
using GarleZa.Engine.Audio;

namespace GarleZa.UI.Hud;

/// <summary>
/// Compact orbit diagram beside the flight readout: the current patch, target conic, maneuver node,
/// and relative target bearing when the target is too far out to frame.
/// </summary>
public sealed class OrbitMapInstrument : IHudInstrument, IHudResizable
{
    private readonly HudServices _services;

    /// <summary>
    /// The frame radius is rounded up to the next integer power of this step, so the frame changes
    /// in steps of at most 0.5%.
    /// </summary>
    private const double FrameStep = 1.005;

    /// <summary>Smallest frame radius as a multiple of the body radius.</summary>
    private const double BodyMargin = 1.12;

    /// <summary>How far, as a multiple of the current frame, a target may push the frame out before it is shown as a bearing.</summary>
    private const double TargetFrameLimit = 2.5;

    /// <summary>
    /// Created in BuildContent and dereferenced by Refresh, so BuildContent has to run before the
    /// first Refresh.
    /// </summary>
    private OrbitMapPainter _painter;
    private bool _hasContent;
    private CelestialBody _body;
    /// <summary>
    /// Cached fit of the craft's state plus the exact inputs it came from; refitted only when any
    /// of them differs.
    /// </summary>
    private KeplerianElements _offRailsFit;
    private Vec2D _offRailsPosition, _offRailsVelocity;
    private double _offRailsMu;
    /// <summary>
    /// Same caching scheme as the craft fit, for a target vessel that is not on rails around this
    /// body.
    /// </summary>
    private KeplerianElements _targetFit;
    private Vec2D _targetFitPosition, _targetFitVelocity;
    private double _targetFitMu;
    /// <summary>
    /// The post-burn fit is tied to this node by reference and is refitted only when a different
    /// node object becomes active.
    /// </summary>
    private ManeuverNode _fitNode;
    private KeplerianElements _postBurnFit;
    /// <summary>
    /// Inputs the mini summary was last built from; the string is rebuilt only when one of these
    /// changes.
    /// </summary>
    private CelestialBody _summaryBody;
    private string _miniSummary = "";
    private string _summaryTarget = "";
    private bool _summaryNode;

    public OrbitMapInstrument(HudServices services) => _services = services;

    public string Id => "minimap";
    public string Title => Loc.T("Orbit map");
    public bool HasContent => _hasContent;
    public string EmptyText => Loc.T("Shows while the craft is in a star system");
    public bool ScalesToViewport => true;
    public string MiniSummary => _miniSummary;

    public bool IsRelevant(HudContext context) =>
        context is HudContext.Ascent or HudContext.Orbit or HudContext.Transfer or HudContext.Rendezvous;

    public Control BuildContent()
    {
        _painter = new OrbitMapPainter
        {
            Name = "OrbitMap",
            TouchHud = !AppTheme.UseDesktopFlightHud,
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            SizeFlagsVertical = Control.SizeFlags.ExpandFill,
            Clicked = () =>
            {
                UiAudio.Instance?.PlayClick();
                _services.OpenMap?.Invoke();
            }
        };
        return _painter;
    }

    public void Refresh(HudFrame frame)
    {
        RefreshDiagram(frame);
        // Without content, RefreshDiagram has already hidden the craft marker and left the
        // painter's other values as they were.
        if (!_hasContent) return;
        var v = frame.Vessel;
        _painter.PlaceCraft(v.State.Position,
            FlightOrientation.NoseDirection(VesselControlFrame.NoseAngle(v)));
    }

    private void RefreshDiagram(HudFrame frame)
    {
        _painter.TouchHud = frame.TouchHud;
        var world = frame.World;
        var vessel = frame.Vessel;
        _hasContent = !world.Galaxy.IsInterstellar(vessel.Id);
        if (!_hasContent)
        {
            _painter.HideCraft();
            return;
        }

        var body = vessel.PrimaryBody;
        var mu = world.EffectiveMu(body);
        var p = vessel.State.Position;
        var v = vessel.State.Velocity;
        var rels = vessel.Rails;
        KeplerianElements craft;
        // Rails elements are trusted only when the rails parent is the very body object the vessel
        // is orbiting.
        if (rels != null && ReferenceEquals(rels.Parent, body))
        {
            craft = rels.Elements;
            _offRailsFit = null;
        }
        else
        {
            if (_offRailsFit == null || !p.Equals(_offRailsPosition) ||
                !v.Equals(_offRailsVelocity) || mu != _offRailsMu)
            {
                _offRailsFit = OrbitSolver.FromStateVector(p, v, mu);
                _offRailsPosition = p;
                _offRailsVelocity = v;
                _offRailsMu = mu;
            }
            craft = _offRailsFit;
        }
        // An undrawable conic counts as none, so the frame falls back to the craft's distance and
        // the apex marker may be used.
        if (craft != null && !craft.IsDrawable) craft = null;
        // A zero, negative or non-finite SOI becomes infinity, so the SOI clamps further down do
        // nothing.
        var soi = body.SoiRadius > 0 && double.IsFinite(body.SoiRadius) ? body.SoiRadius : double.PositiveInfinity;
        var craftR = p.Length;

        var painter = _painter;
        // Name, colour, atmosphere and water are set only on a change of body; radius and SOI are
        // written every frame.
        if (!ReferenceEquals(_body, body))
        {
            _body = body;
            painter.BodyName = Loc.T(body.DisplayName).ToUpperInvariant();
            painter.BodyColor = BodyPalette.Identity(body);
            painter.AtmosphereHeight = body.AtmosphereTopAltitude;
            painter.SetWater(body.IsBarycenter ? null : body.Water?.Map, body.Radius);
        }
        // A barycenter is drawn with zero radius, which also removes the body margin from the
        // frame.
        painter.BodyRadius = body.IsBarycenter ? 0 : body.Radius;
        painter.SoiRadius = soi;
        painter.Craft = craft;
        painter.CraftPosition = p;
        var frameRadius = craft != null
            ? OrbitSketch.FrameRadius(craft, craftR, soi)
            : craftR;
        painter.RadialApex = null;
        if (craft == null && craftR > 0 && !body.IsBarycenter)
        {
            // Without a drawable conic, mark the farthest radius the craft's orbital energy can
            // reach (-mu / energy), bounded by the SOI; unbound craft are bounded by the SOI alone.
            var specificEnergy = v.LengthSquared * 0.5 - mu / craftR;
            // Example: mu 1, craftR 2, speed squared 0.5 give energy 0.25 − 0.5 = −0.25 and apex
            // 4, so the marker sits at p scaled by 2, unless the SOI is smaller.
            var apex = specificEnergy < 0 ? Math.Min(-mu / specificEnergy, soi) : soi;
            if (double.IsFinite(apex) && apex > body.Radius)
            {
                painter.RadialApex = p * (apex / craftR);
                frameRadius = Math.Max(frameRadius, apex);
            }
        }

        TargetConic(world, vessel, body, out var target, out var targetAt, out var targetName);
        var node = ManualManeuverNode.Active(vessel);
        // A node is shown only when it belongs to this body and carries some delta-v; otherwise
        // all node state is cleared.
        if (node != null && node.PrimaryBodyId == body.Id && ManualManeuverNode.HasDeltaV(node))
        {
            if (!ReferenceEquals(node, _fitNode))
            {
                _fitNode = node;
                var postBurn = ManualManeuverNode.PostBurnState(node);
                _postBurnFit = postBurn != null
                    ? OrbitSolver.FromStateVector(postBurn.Position, postBurn.Velocity, mu) : null;
            }
            painter.NodePosition = node.PositionAtNode;
            // The node position is still set when the post-burn fit is missing or undrawable; only
            // the conic is dropped.
            painter.PostBurn = _postBurnFit is { IsDrawable: true } ? _postBurnFit : null;
            if (painter.PostBurn != null)
                frameRadius = Math.Max(frameRadius, OrbitSketch.FrameRadius(painter.PostBurn, node.PositionAtNode.Length, soi));
        }
        else
        {
            _fitNode = null;
            _postBurnFit = null;
            painter.NodePosition = null;
            painter.PostBurn = null;
        }

        // Target markers must not seed the enclosing frame (they can be arbitrarily far out). The
        // target can only nudge the frame out to a fixed multiple of the current one —
        // small steps compose (10 → 25 → 63), so a far target still walks out as the apex draws
        // level. Past the limit it is a bearing at the rim, which only writes when its heading moves.
        painter.TargetBearing = null;
        painter.Target = target;
        painter.TargetPosition = targetAt;
        if (targetAt is { } position)
        {
            var targetFrame = target != null
                ? OrbitSketch.FrameRadius(target, position.Length, soi) : position.Length;
            // Example: with a frame of 100, a target frame of 240 widens the frame to 240, but 300
            // clears the target conic and position and keeps only its bearing.
            if (targetFrame <= frameRadius * TargetFrameLimit) frameRadius = Math.Max(frameRadius, targetFrame);
            else
            {
                painter.Target = null;
                painter.TargetPosition = null;
                painter.TargetBearing = position;
            }
        }
        // Assigned only when the string instance differs.
        if (!ReferenceEquals(painter.TargetName, targetName)) painter.TargetName = targetName;

        var hasNode = painter.NodePosition != null;
        if (!ReferenceEquals(_summaryBody, body) || _summaryTarget != targetName || _summaryNode != hasNode)
        {
            _summaryBody = body;
            _summaryTarget = targetName;
            _summaryNode = hasNode;
            // The summary is the body name, followed by the target name when there is one and by
            // "node" when a node is shown.
            _miniSummary = targetName.Length > 0
                ? hasNode
                    ? Loc.F("{0} · target {1} · node", Loc.T(body.DisplayName), targetName)
                    : Loc.F("{0} · target {1}", Loc.T(body.DisplayName), targetName)
                : hasNode
                    ? Loc.F("{0} · node", Loc.T(body.DisplayName))
                    : Loc.T(body.DisplayName);
        }

        // Keeps at least a 12% margin around the body, and at most 2% beyond a finite SOI.
        frameRadius = Math.Max(frameRadius, painter.BodyRadius * BodyMargin);
        frameRadius = Math.Min(frameRadius, double.IsFinite(soi) ? soi * 1.02 : frameRadius);
        // The negated test also catches NaN, which falls back to the craft distance or 1.
        if (!(frameRadius > 0)) frameRadius = Math.Max(1, craftR);
        // Exponent is the smallest integer k with FrameStep^k ≥ frameRadius, so the painted frame
        // is never smaller than required.
        var exponent = (int)Math.Ceiling(Math.Log(frameRadius) / Math.Log(FrameStep));
        painter.FrameRadius = Math.Pow(FrameStep, exponent);

        // Quantizes a conic: semi-latus rectum relative to the frame and eccentricity in 1/2000
        // steps, and wrapped periapsis argument in 1/600 rad steps, with the direction in the low
        // bit. A missing conic gives 1. Example: p/frame 0.5 and e 0.1 give 1000 and 200.
        static long ConicKey(KeplerianElements el, double frame)
        {
            if (el == null) return 1;
            var p = (long)Math.Round(el.SemiLatusRectum / frame * 2000.0);
            var e = (long)Math.Round(el.Eccentricity * 2000.0);
            var a = (long)Math.Round(Angles.WrapPi(el.ArgumentOfPeriapsis) * 600.0);
            return ((p * 7919 + e) * 15485863 + a) * 2 + (el.Prograde ? 1 : 0);
        }
        var frameId = painter.FrameRadius;
        // Sums the frame exponent, the three conic keys with different multipliers, and the
        // bearing angle quantized to 1/90 rad.
        long key = exponent * 104729L
                   + ConicKey(craft, frameId)
                   + ConicKey(target, frameId) * 7
                   + ConicKey(painter.PostBurn, frameId) * 13
                   + (painter.TargetBearing is { } b
                       ? (long)Math.Round(Math.Atan2(b.Y, b.X) * (180.0 / 2)) * 17
                       : 0);
        painter.Commit(key);
    }

    /// <summary>
    /// Orbit to mark for the player's target. A vessel target is drawn only when it is around this
    /// body; its rails conic is used when its parent agrees, otherwise its live state is fitted in this
    /// body frame. Otherwise a body target is drawn as its body-relative ellipse.
    /// </summary>
    private void TargetConic(WorldState world, Vessel vessel, CelestialBody body,
        out KeplerianElements conic, out Vec2D? at, out string targetName)
    {
        // These defaults mean no target: no conic, no position and an empty name.
        conic = null;
        at = null;
        targetName = "";
        // A vessel target is checked first; a body target is considered only if no vessel position
        // was set.
        if (world.NavTargetVesselId is { } vesselId)
        {
            var target = world.VesselAnywhere(vesselId);
            // Skips the craft itself, vessels around other bodies and interstellar vessels.
            if (target != null && target != vessel && ReferenceEquals(target.PrimaryBody, body) &&
                !world.Galaxy.IsInterstellar(target.Id))
            {
                at = target.State.Position;
                // Falls back to the id when the vessel has no name.
                targetName = target.Name ?? target.Id;
                var targetRails = target.Rails;
                if (targetRails != null && ReferenceEquals(targetRails.Parent, body))
                {
                    conic = targetRails.Elements;
                    _targetFit = null;
                }
                else
                {
                    var p = target.State.Position;
                    var v = target.State.Velocity;
                    var mu = world.EffectiveMu(body);
                    if (_targetFit == null || !p.Equals(_targetFitPosition) ||
                        !v.Equals(_targetFitVelocity) || mu != _targetFitMu)
                    {
                        _targetFit = OrbitSolver.FromStateVector(p, v, mu);
                        _targetFitPosition = p;
                        _targetFitVelocity = v;
                        _targetFitMu = mu;
                    }
                    conic = _targetFit;
                }
            }
        }
        if (at == null && world.NavTargetBodyId is { } bodyId)
        {
            var target = world.SolarSystem.TryById(bodyId);
            if (target != null && ReferenceEquals(target.Parent, body) && target.Orbit != null)
            {
                var time = world.EvalTime;
                // Both positions are taken at the world's evaluation time, so the difference is
                // the target's offset from this body.
                at = target.PositionAtTime(time, world.BodyMotion) -
                     body.PositionAtTime(time, world.BodyMotion);
                conic = target.Orbit;
                targetName = Loc.T(target.DisplayName);
            }
        }
        // An undrawable conic is dropped while the position and name are kept, so the target can
        // still be marked.
        if (conic is { IsDrawable: false }) conic = null;
    }
}
