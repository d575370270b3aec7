using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading.Tasks;
using Godot;
using GarleZa.Core.Bodies;
using GarleZa.Core.Maths;
using GarleZa.Core.Orbit;
using GarleZa.Core.Sim;
using GarleZa.UI;
using GarleZa.Core.Galaxy;
using GarleZa.Core.Hud;
using GarleZa.Engine.Audio;

// The map view's interaction state and links. A plain class the screen owns: it keeps its own
// view state (pan/zoom, lock, rotation, warp selection, menus and caches) and holds the screen by
// reference for drawing, hit-testing, hosting popups, and reading the simulation. Screen state it
// must change goes through small accessors (RequestRedraw / ResetPointerState /
// ReleaseRemoteCamera ...), never direct pokes.
namespace GarleZa.Engine;

internal sealed partial class MapViewController
{
    // A left release that went unclaimed hunts for the nearest future nav marker at the tap point.
    private bool TryFindNavMarkerTap(Vector2 screenPos, out NavMarkerTap tap)
    {
        tap = default;

        // Marker warps need time control: there is nothing to warp without vessels, a session
        // that forbids time control offers none, and an astronaut gets none either.
        if (World.Vessels.Count == 0
            || FrontendHost.Current?.Session?.CanControlTime == false || ActiveIsAstronaut())
            return false;

        // A tap radius of 18 map px. With MapPx(18) = 18, bestD2 = 324, so a marker 20 px away (d2
        // = 400) is never a candidate.
        float hitPx = MapPx(18f);
        float bestD2 = hitPx * hitPx;
        bool found = false;
        foreach (var marker in _navWarpSpots)
        {
            // Only markers still ahead are offered; a warp can only go forward.
            if (marker.Time <= World.EvalTime) continue;
            var d2 = (marker.Centre - screenPos).LengthSquared();
            // bestD2 is never lowered; it only bounds the search to the tap radius. The
            // nearer-than-current test picks the nearest marker, and on a tie the one met first is
            // kept.
            if (d2 > bestD2 || (found && d2 >= tap.DistanceSquared)) continue;
            // Every kind not listed, including any added later, gets the burn-point labels.
            var (title, menuItem) = marker.Kind switch
            {
                NavWarpKind.Pass => (Loc.T("CLOSEST PASS"), Loc.T("Time warp to pass")),
                NavWarpKind.Arrival => (Loc.T("ARRIVAL"), Loc.T("Time warp to arrival")),
                NavWarpKind.SoiChange => (Loc.T("SOI CHANGE"), Loc.T("Time warp to SOI change")),
                NavWarpKind.Flyby => (Loc.T("FLYBY"), Loc.T("Time warp to flyby")),
                _ => (Loc.T("BURN POINT"), Loc.T("Time warp to burn")),
            };
            tap = new NavMarkerTap(marker.Time, marker.Rel, title, menuItem, d2);
            found = true;
        }
        return found;
    }

    // A marker, a planet disc and a vessel hitbox can all sit under the same tap. A vessel nearer
    // than the marker wins; a tap inside the body's core reach belongs to the body unless the
    // marker is nearer still.
    private bool NavMarkerWinsTap(in NavMarkerTap tap, Vector2 screenPos, string? vesselId, BodyHitRegion? bodyHit)
    {
        if (vesselId != null && _vesselHitboxes.TryGetValue(vesselId, out var vesselHit))
        {
            var vesselD2 = (vesselHit - screenPos).LengthSquared();
            // This is strictly nearer, so a vessel at the same distance as the marker loses to it.
            if (vesselD2 < tap.DistanceSquared)
                return false;
        }

        if (bodyHit == null)
            return true;
        // Reach is capped at 12 map px, so a large disc claims only its middle. With a 40 px disc
        // and MapPx(12) = 12, a tap 15 px from the centre can still pick a marker.
        float reach = Mathf.Min(bodyHit.DiscRadius, MapPx(BodyCoreTapPx));
        float bodyD2 = (screenPos - bodyHit.DiscCentre).LengthSquared();
        // The marker wins outside the core reach, or when it is at least as near as the body
        // centre. A tie goes to the marker.
        return bodyD2 > reach * reach || bodyD2 >= tap.DistanceSquared;
    }

    // Marker warps stop the burn lead short of the marker's time.
    private void OpenNavMarkerWarpMenu(Vector2 screenPos, NavMarkerTap tap)
    {
        var menu = new OverlayActionMenu(tap.MenuTitle);
        menu.AddItem(tap.MenuItem, () =>
        {
            // The primary is read when the item is picked, not when the menu opens. The burn lead
            // is subtracted so the warp stops just before the marker's time.
            StartOrbitTapWarp(tap.WarpTime - BurnPointWarpLead(), tap.WarpRel, World.ActiveVessel.PrimaryBody.Id);
        });
        menu.CloseRequested += menu.QueueFree;
        menu.PopupAt(_host, _host.GetScreenPosition() + screenPos);
        _openMenu = menu;
    }

    // A pressed map that had no vessel hitbox, body disc, or marker hunts for a conic: sample the
    // drawn orbit arcs and offer a warp to the picked point.
    private bool TryOpenOrbitTapWarpMenu(Vector2 screenPos)
    {
        if (!TryFindConicOrbitTapWarpTarget(screenPos, out var targetEvalTime, out var orbitRel, out var primaryId,
            out var selectedLeg))
            return false;

        OpenOrbitTapWarpMenu(screenPos, targetEvalTime, orbitRel, primaryId, selectedLeg);
        return true;
    }

    // A tap on a body's disc may still mean an orbit passing over it: outside the disc's core
    // reach, a picked orbit point counts unless it lies inside the tapped body itself.
    private bool TryOpenOrbitTapWarpMenuOverBody(Vector2 screenPos, BodyHitRegion bodyHit)
    {
        float reach = Mathf.Min(bodyHit.DiscRadius, MapPx(BodyCoreTapPx));
        // Inside the core reach the tap always belongs to the body.
        if ((screenPos - bodyHit.DiscCentre).Length() <= reach)
            return false;

        if (!TryFindConicOrbitTapWarpTarget(screenPos, out var targetEvalTime, out var orbitRel, out var primaryId,
            out var selectedLeg))
            return false;

        var body = World.SolarSystem.TryById(primaryId);
        var vessel = World.ActiveVessel;
        if (body == null || vessel == null)
            return false;

        // Positions are put in the frame of the active vessel's primary at the current eval time,
        // not at the picked point's time. orbitRel is relative to the leg's own primary, so that
        // primary's offset is added to it.
        var primaryAtEval = vessel.PrimaryBody.PositionAtTime(World.EvalTime, World.BodyMotion);
        var targetWorld = orbitRel + (body.PositionAtTime(World.EvalTime, World.BodyMotion) - primaryAtEval);
        var tappedBodyRel = bodyHit.Body.PositionAtTime(World.EvalTime, World.BodyMotion) - primaryAtEval;
        // A picked point inside the tapped body is taken as a tap on the body, not on the orbit.
        if ((targetWorld - tappedBodyRel).Length <= bodyHit.Body.Radius)
            return false;

        OpenOrbitTapWarpMenu(screenPos, targetEvalTime, orbitRel, primaryId, selectedLeg);
        return true;
    }

    // A degenerate trajectory has no Keplerian orbit to sample, so its drawn preview path, whose
    // points carry event times, is hit-tested instead. The warp target is the picked point's own
    // time, so the warp lands on the drawn path. No maneuver node can be planted there.
    private bool TryOpenDegenerateTrajectoryTapWarpMenu(Vector2 screenPos)
    {
        if (!TryFindDegenerateTrajectoryTapWarpTarget(screenPos, out var targetEvalTime, out var trajectoryRel,
            out var primaryId))
            return false;

        OpenOrbitTapWarpMenu(screenPos, targetEvalTime, trajectoryRel, primaryId, null);
        return true;
    }

    // Nearest approach lives in TimedTrajectoryScreenHit; this keeps only the search policy.
    private bool TryFindDegenerateTrajectoryTapWarpTarget(Vector2 screenPos, out double targetEvalTime,
        out Vec2D trajectoryRel, out string primaryId)
    {
        targetEvalTime = 0;
        trajectoryRel = Vec2D.Zero;
        primaryId = string.Empty;
        // At least two points are needed to form a segment.
        if (!_degeneratePreviewClickable || _degeneratePreviewCache.FutureHitPointCount < 2)
            return false;

        // This is now measured from the cache's epoch, floored at zero. With epoch 1000 and now
        // 1030 it is 30; with now 990 it is 0.
        double targetSecondsFromEpoch =
            Math.Max(0, World.EvalTime - _degeneratePreviewCache.EpochEvalTime);
        TimedTrajectoryScreenHit.Hit trajHit = default;
        if (!TimedTrajectoryScreenHit.TryFindNearest(
                _degeneratePreviewCache.FutureHitPoints
                    .AsSpan(0, _degeneratePreviewCache.FutureHitPointCount),
                ToVec(screenPos), MapPx(10f), targetSecondsFromEpoch,
                ref trajHit))
            return false;
        targetEvalTime = _degeneratePreviewCache.EpochEvalTime + trajHit.SecondsFromEpoch;
        // A hit at or before now is not a warp target.
        if (targetEvalTime <= World.EvalTime)
            return false;

        trajectoryRel = trajHit.TrajectoryPosition;
        primaryId = World.ActiveVessel.PrimaryBody.Id;
        return true;
    }

    // The nearest future point on any drawn orbit leg within the tap tolerance, whichever primary
    // the leg belongs to.
    private bool TryFindConicOrbitTapWarpTarget(Vector2 screenPos, out double targetEvalTime,
        out Vec2D orbitRel, out string primaryId, out OrbitLegHit? selectedLeg, float tolerancePx = OrbitTapTolerancePx)
    {
        targetEvalTime = 0;
        orbitRel = Vec2D.Zero;
        primaryId = string.Empty;
        selectedLeg = null;
        if (!_orbitTapsEnabled && !_stellarTrajectoryTappable)
            return false;

        var vessel = World.ActiveVessel;
        var viewport = _host.GetViewportRect().Size;
        // A zero-size viewport, such as one that is minimised, cannot be projected into.
        if (viewport.X <= 0f || viewport.Y <= 0f)
            return false;

        var camera = CurrentCamera();
        var viewportVec = ToVec(viewport);
        var target = ToVec(screenPos);
        OrbitLegHit? bestLeg = null;
        var bestOrbitRel = Vec2D.Zero;
        double bestEvalTime = 0;
        double tolerance = MapPx(tolerancePx);
        double bestScreenD2 = tolerance * tolerance;
        foreach (var leg in _orbitLegHits)
        {
            // This puts the leg's primary in the active primary's frame, so legs around other
            // bodies project alongside the vessel's own.
            var primaryRel = leg.Primary.PositionAtTime(World.EvalTime, World.BodyMotion)
                             - vessel.PrimaryBody.PositionAtTime(World.EvalTime, World.BodyMotion);
            var sweepEndTheta = OrbitScreenHit.SweepEndTheta(leg.Elements, leg.FromTheta, leg.ToTheta);
            double pickedScreenD2 = 0;
            var pickedTheta = OrbitScreenHit.NearestThetaOnArc(leg.Elements, leg.FromTheta, sweepEndTheta,
                primaryRel, camera, viewportVec, target, out pickedScreenD2);
            if (!pickedTheta.HasValue)
                continue;
            // bestScreenD2 starts at the tolerance squared, so only hits within tolerance count.
            // It is updated only after every check passes, so a nearer point that gets rejected
            // never hides a farther valid one.
            if (pickedScreenD2 >= bestScreenD2)
                continue;

            var secondsFromEpoch = OrbitSolver.TimeForwardFromTheta(leg.Elements, leg.FromTheta,
                pickedTheta.Value);
            if (!double.IsFinite(secondsFromEpoch))
                continue;
            if (leg.ToTheta.HasValue)
            {
                var endSeconds = OrbitSolver.TimeForwardFromTheta(leg.Elements, leg.FromTheta,
                    leg.ToTheta.Value);
                // The pick can land past the end of a bounded leg's sweep; such points are
                // dropped. If the end time is not finite, no bound is applied.
                if (double.IsFinite(endSeconds) && secondsFromEpoch > endSeconds)
                    continue;
            }

            var legEvalTime = leg.EpochEvalTime + secondsFromEpoch;
            if (legEvalTime <= World.EvalTime)
                continue;

            bestLeg = leg;
            // This is relative to the leg's primary, which is why primaryId comes from bestLeg and
            // not from the vessel.
            bestOrbitRel = OrbitSolver.PositionAtTrueAnomaly(leg.Elements, pickedTheta.Value);
            bestEvalTime = legEvalTime;
            bestScreenD2 = pickedScreenD2;
        }

        if (bestLeg == null)
            return false;

        targetEvalTime = bestEvalTime;
        orbitRel = bestOrbitRel;
        primaryId = bestLeg.Primary.Id;
        selectedLeg = bestLeg;
        return true;
    }

    // `nodeLeg` enables planting a maneuver node at the picked point; degenerate trajectories pass
    // null and keep warp only.
    private void OpenOrbitTapWarpMenu(Vector2 screenPos, double targetEvalTime, Vec2D orbitRel,
        string primaryId, OrbitLegHit? nodeLeg)
    {
        var menu = new OverlayActionMenu(Loc.T("ORBIT POINT"));
        // Only an explicit false forbids the warp. With no host or no session, the item is
        // offered.
        if (FrontendHost.Current?.Session?.CanControlTime != false)
        {
            menu.AddItem(Loc.T("Time warp here"), () =>
                StartOrbitTapWarp(targetEvalTime, orbitRel, primaryId));
        }

        if (nodeLeg != null)
        {
            var activeNode = ManualManeuverNode.Active(World.ActiveVessel);
            // A second node is offered only once the active node's time has passed. Astronauts
            // never get one.
            if ((activeNode == null || activeNode.ExecutionTime <= World.EvalTime)
                && !ActiveIsAstronaut())
            {
                menu.AddItem(Loc.T("Add maneuver node"), () => AddManeuverNode(targetEvalTime, nodeLeg));
            }
        }
        menu.CloseRequested += menu.QueueFree;
        var popupPos = _host.GetScreenPosition() + screenPos;
        menu.PopupAt(_host, popupPos);
        _openMenu = menu;
    }

    private void AddManeuverNode(double targetEvalTime, OrbitLegHit leg)
    {
        var secondsFromEpoch = targetEvalTime - leg.EpochEvalTime;
        // A target before the leg's epoch, or a non-finite one, would sample the orbit backwards.
        if (secondsFromEpoch < 0 || !double.IsFinite(secondsFromEpoch))
            return;

        var state = OrbitSolver.StateAtTime(leg.Elements, secondsFromEpoch);
        // A near-zero state vector (position under about 1e-6 m, speed under about 1e-10 m/s)
        // gives no direction to build the node's frame from.
        if (state.Position.LengthSquared < 1e-12
            || state.Velocity.LengthSquared < 1e-20)
            return;

        // Only an unbounded elliptic leg repeats. A leg that ends, or one that is not elliptic,
        // gets RepeatPeriod 0.
        var recurringLeg = leg.Elements.IsElliptic && !leg.ToTheta.HasValue;
        var vessel = World.ActiveVessel;
        vessel.UpsertManeuverNode(new ManeuverNode
        {
            Id = vessel.MintManeuverNodeId(),
            ExecutionTime = targetEvalTime,
            Prograde = 0,
            Normal = 0,
            PrimaryBodyId = leg.Primary.Id,
            PositionAtNode = state.Position,
            VelocityAtNode = state.Velocity,
            Repeats = recurringLeg,
            RepeatPeriod = recurringLeg ? leg.Elements.Period : 0,
        });
        PersistentWorldChanged?.Invoke();
        RequestRedraw();
        _openMenu = null;
    }

    private void OpenManeuverNodeMenu(Vector2 screenPos)
    {
        var vessel = World.ActiveVessel;
        var node = ManualManeuverNode.Active(vessel);
        if (node == null)
            return;

        var menu = new OverlayActionMenu(Loc.T("MANEUVER NODE"));
        // Warping to your own node is what the player session may forbid outright.
        if (FrontendHost.Current?.Session?.CanControlTime != false && node.ExecutionTime > World.EvalTime)
            menu.AddItem(Loc.T("Time warp to node"), () => WarpToManeuverNode(vessel.Id, node.Id));

        menu.AddItem(Loc.T("Delete node"), () =>
        {
            vessel.RemoveManeuverNode(node.Id);
            // A SAS hold on the maneuver has nothing to point at once its node is gone.
            if (vessel.State.SasMode == SasHoldMode.Maneuver)
                vessel.State.SasMode = SasHoldMode.Off;
            PersistentWorldChanged?.Invoke();
            RequestRedraw();
        }, destructive: true);
        menu.CloseRequested += menu.QueueFree;
        menu.PopupAt(_host, _host.GetScreenPosition() + screenPos);
        _openMenu = menu;
    }

    private void WarpToManeuverNode(string vesselId, string nodeId)
    {
        // The menu captured the ids when it opened. If the active vessel has changed since, the
        // warp is dropped.
        if (!World.HasActiveVessel || World.ActiveVesselId != vesselId)
        {
            _openMenu = null;
            return;
        }

        var vessel = World.ActiveVessel;
        // The node is refreshed before it is read. It may have been removed or replaced since the
        // menu opened, so it is matched by id.
        ManualManeuverNode.Update(World, vessel, null);
        var node = ManualManeuverNode.Active(vessel);
        if (node == null || node.Id != nodeId)
        {
            _openMenu = null;
            return;
        }

        var grabPoint = node.PositionAtNode;
        StartOrbitTapWarp(node.ExecutionTime - BurnPointWarpLead(), grabPoint, node.PrimaryBodyId);
    }

    private double BurnPointWarpLead() => BurnPointWarpLeadFor(World);

    // The lead depends on the world's content mods: the n-body mod gets its own pad.
    internal static double BurnPointWarpLeadFor(WorldState world)
    {
        foreach (var mod in world.ContentMods)
        {
            if (mod.Id == "spacegame.fun-nbody")
                return PocketWorldsBurnPointWarpLeadSeconds;
        }
        return TimeWarp.BurnPointWarpLeadSeconds;
    }

    private void StartOrbitTapWarp(double targetEvalTime, Vec2D targetPrimaryRel, string primaryId)
    {
        // No warp while the engine burns or when the session forbids time control.
        if (ActiveEngineIsOn() || FrontendHost.Current?.Session?.CanControlTime == false)
        {
            _openMenu = null;
            return;
        }

        UiAudio.Instance?.PlayClick();
        WarpToPlanner.Start(World, SimTimeWarp?.Invoke(), targetEvalTime, targetPrimaryRel, primaryId);
        RequestRedraw();
        _openMenu = null;
    }

    /// <summary>
    /// World and the vessel count are checked before ActiveVessel is read.
    /// </summary>
    private bool ActiveEngineIsOn() => World != null
        && World.Vessels.Count > 0
        && (World.ActiveVessel.State.EngineOn
            || VesselFuel.HasUnstoppableBurn(World.ActiveVessel));

    private static double ForwardTimeOnLeg(KeplerianElements el, double fromTheta, double toTheta)
        => OrbitSolver.TimeForwardFromTheta(el, fromTheta, toTheta);

    private static bool ApoapsisAhead(OrbitLegHit firstLeg, KeplerianElements el)
    {
        // A true anomaly of π is the apoapsis. A non-finite time, such as on an open orbit, is
        // rejected by ReachedOnFirstLeg.
        var toApo = ForwardTimeOnLeg(el, el.TrueAnomalyAtEpoch, Math.PI);
        return ReachedOnFirstLeg(firstLeg, toApo);
    }

    // A finite time ahead counts as reached unless the first leg is bounded and ends before it.
    private static bool ReachedOnFirstLeg(OrbitLegHit? firstLeg, double toPoint)
    {
        if (!double.IsFinite(toPoint)) return false;
        if (firstLeg == null || !firstLeg.ToTheta.HasValue)
            return true;
        var toEnd = ForwardTimeOnLeg(firstLeg.Elements, firstLeg.FromTheta, firstLeg.ToTheta.Value);
        // If the leg's end time is not finite, the point counts as not reached.
        return double.IsFinite(toEnd) && toPoint <= toEnd;
    }

    // ---- Remote players: a small tag at each player's reported craft, drawn over the session's
    // replicated snapshot.
    private void DrawRemotePlayerTags(bool planetary, bool galaxyShown,
        Func<Vec2D, Vector2> toScreen, double evalTime, Vec2D activePrimaryWorld, Rect2 cullRect)
    {
        // Only the non-planetary call clears the hitboxes; a planetary call adds to what is
        // already there.
        if (!planetary) _playerHitboxes.Clear();
        if (Presenting || FlightSession is not { IsNetworked: true } session) return;
        var prog = CategoryFade("players");
        if (prog <= 0f) return;
        session.CollectPlayerPositions(_remotePlayers, out var selfPeer);
        var ws = World;
        var isJourney = session.Client?.IsJourney == true;
        var worldInterstellar = ws.Galaxy.IsInterstellar(ws.ActiveVesselId);
        var currentSystemId = ws.Galaxy.CurrentSystemId;
        // The star's position is computed lazily, at most once per call.
        Vec2D? activeRootWorld = null;
        // A player tagged by the first loop is skipped by the second, so each player gets one tag
        // per call.
        _taggedPlayers.Clear();

        // The system map also shows the players of the current system, placed from their craft
        // relative to the system's star.
        if (!planetary && galaxyShown && !worldInterstellar
            && GalacticCatalog.Default.TryById(currentSystemId) is { } currentStar)
        {
            session.CollectMapPlayers(_mapPlayers);
            foreach (var c in _mapPlayers)
            {
                activeRootWorld ??= ws.SolarSystem.Sun.PositionAtTime(evalTime, ws.BodyMotion);
                var rel = c.Vessel.State.Position
                          + c.Vessel.PrimaryBody.PositionAtTime(evalTime, ws.BodyMotion)
                          - activeRootWorld.Value;
                var at = _galacticOffsetToScreen(currentStar.PositionLightYears, rel);
                // Non-finite or off-screen positions get no tag and no hitbox.
                if (!float.IsFinite(at.X) || !float.IsFinite(at.Y) || !cullRect.HasPoint(at)) continue;
                _playerHitboxes.Add((PaintPlayerTag(at, c.Name, prog), string.Empty));
                _taggedPlayers.Add(c.Id);
            }
        }

        foreach (var r in _remotePlayers)
        {
            if (r.PeerId == selfPeer) continue;
            if (_taggedPlayers.Contains(r.PeerId)) continue;
            // In the planetary view, players already placed elsewhere are not tagged again.
            if (planetary && _locatedPlayers.Contains(r.PeerId)) continue;
            // A craft live in this world takes precedence over the reported snapshot, and is
            // always treated as being in the current system.
            var liveCraft = r.LiveCraftIn(ws, isJourney);
            var peerInterstellar = liveCraft != null
                ? ws.Galaxy.IsInterstellar(liveCraft.Id) : r.Interstellar;
            var peerSystemId = liveCraft != null ? currentSystemId : r.SystemId;
            Vector2 at;
            // Same system in the planetary view: only journey peers are drawn here.
            if (planetary && !worldInterstellar && !peerInterstellar && peerSystemId == currentSystemId)
            {
                if (!r.Journey && !isJourney) continue;
                if (liveCraft != null)
                {
                    at = toScreen(liveCraft.State.Position
                                  + liveCraft.PrimaryBody.PositionAtTime(evalTime, ws.BodyMotion)
                                  - activePrimaryWorld);
                }
                else
                {
                    activeRootWorld ??= ws.SolarSystem.Sun.PositionAtTime(evalTime, ws.BodyMotion);
                    // RootMetres is relative to the peer's star. Adding the star's position and
                    // subtracting the active primary gives the frame toScreen expects.
                    at = toScreen(r.RootMetres + activeRootWorld.Value - activePrimaryWorld);
                }
            }
            else if (galaxyShown)
            {
                if (peerInterstellar)
                {
                    var liveState = liveCraft != null ? ws.Galaxy.StateFor(liveCraft.Id) : null;
                    // The live galaxy state at SimTime is preferred over the reported light-years.
                    // Interstellar craft have no offset from a star.
                    at = _galacticOffsetToScreen(
                        liveState is { } state ? state.PositionAt(ws.SimTime) : r.LightYears,
                        Vec2D.Zero);
                }
                else
                {
                    var star = GalacticCatalog.Default.TryById(peerSystemId);
                    if (star == null) continue;
                    var rel = r.RootMetres;
                    if (liveCraft != null)
                    {
                        activeRootWorld ??= ws.SolarSystem.Sun.PositionAtTime(evalTime, ws.BodyMotion);
                        rel = liveCraft.State.Position
                              + liveCraft.PrimaryBody.PositionAtTime(evalTime, ws.BodyMotion)
                              - activeRootWorld.Value;
                    }
                    at = _galacticOffsetToScreen(star.PositionLightYears, rel);
                }
            }
            else continue;
            if (!float.IsFinite(at.X) || !float.IsFinite(at.Y) || !cullRect.HasPoint(at)) continue;
            _playerHitboxes.Add((PaintPlayerTag(at, r.Name, prog), string.Empty));
            _taggedPlayers.Add(r.PeerId);
        }
    }

    public bool Presenting { get; private set; }

    public void BeginPresentation()
    {
        // Pointer, glide, zoom, anchor and rotation state is cleared so no gesture in progress
        // carries into the presentation.
        Presenting = true;
        CancelFindCraftGlide();
        CloseTapCard();
        ResetPointerState();
        _wheelZoom.Reset();
        ReleaseRemoteCamera();
        _starZoomAnchor = null;
        _galaxyZoomAnchor = null;
        _rotationEngaged = false;
        UiThemeBinding.SetUiColor(_bodyBackdrop, (UiColor)Colors.Black);
        RequestRedraw();
    }

    public void EndPresentation()
    {
        // Ending twice is harmless; only a real end restores the backdrop and redraws.
        if (!Presenting)
            return;

        Presenting = false;
        UiThemeBinding.SetUiColor(_bodyBackdrop, AppTheme.DimBackdrop);
        RequestRedraw();
    }

    // While presenting, only stars, black holes and barycentres of a luminous pair stay on stage.
    private bool OnPresentedStage(CelestialBody body)
    {
        if (Presenting && !StarLook.IsStellarKind(body.Kind) && !body.BlackHole.HasValue)
        {
            if (!body.IsBarycenter)
                return false;
            // A missing partner compares as false, so a pair needs at least one luminous member.
            return body.BinaryPrimary?.Luminosity > 0 || body.BinarySecondary?.Luminosity > 0;
        }
        return true;
    }

    // The vessel's galactic position: its system's light-year position and its offset in metres
    // from the system's root star.
    public (Vec2D, Vec2D) VesselGalacticFocus(Vessel vessel)
    {
        var evalTime = World.EvalTime;
        var motion = World.BodyMotion;
        return (CurrentStarSystem().PositionLightYears,
            vessel.PrimaryBody.PositionAtTime(evalTime, motion)
            - World.SolarSystem.Sun.PositionAtTime(evalTime, motion)
            + vessel.State.Position);
    }

    public double CameraMetresPerPixel => _metresPerPixel;

    private double ActiveOrbitFitMetresPerPixel()
    {
        var vessel = World.ActiveVessel;
        var primary = vessel.PrimaryBody;
        // Rails elements are preferred. Otherwise the elements are rebuilt from the live state
        // vector.
        var elements = CurrentRailsElements(vessel)
                       ?? OrbitSolver.FromStateVector(vessel.State.Position, vessel.State.Velocity,
                           World.EffectiveMu(primary));
        return OrbitFitMetresPerPixel(primary, elements, vessel.State.Position.Length);
    }

    // Scale that fits the body, the orbit's apoapsis and the craft's distance into the viewport.
    private double OrbitFitMetresPerPixel(CelestialBody body, KeplerianElements elements, double craftDistance)
    {
        var viewport = _host.GetViewportRect().Size;
        // The fit width never drops below 200 px.
        float fitPx = Math.Max(Math.Min(viewport.X, viewport.Y) - NebulaNamedStarMinimumRadiusPx, 200f);
        // A barycentre's own radius is not used; its safe-manoeuvre lower bound stands in as its
        // size.
        double fitRadius = (body.IsBarycenter ? body.MinSafeManeuverRadiusLowerBound : body.Radius) * 1.5;
        if (elements != null && elements.IsElliptic && double.IsFinite(elements.ApoapsisRadius))
            fitRadius = Math.Max(fitRadius, elements.ApoapsisRadius * 1.1);
        if (double.IsFinite(craftDistance))
            fitRadius = Math.Max(fitRadius, craftDistance * 1.1);
        // This catches zero and NaN as well as negative values.
        if (!(fitRadius > 0))
            fitRadius = 1;
        // fitRadius spans half the fit width. With fitPx 600 and a 6,000 km body (fitRadius 9,000
        // km), the scale is 9e6 / 300 = 30,000 m per px.
        return fitRadius / (fitPx * 0.5);
    }

    public void PresentAt(Vec2D lightYears, Vec2D metresFromRoot, double metresPerPixel, double angle)
    {
        var vessel = World?.ActiveVessel;
        // NaN, infinite and non-positive scales are rejected before any camera state changes.
        if (vessel == null || !(metresPerPixel > 0) || !double.IsFinite(metresPerPixel))
            return;

        // The camera system is rebased before the pan offset is measured in the active frame.
        RebaseCameraSystem(World.EvalTime);
        ReleaseRemoteCamera();
        _lockBodyId = vessel.PrimaryBody.Id;
        _lockVesselId = null;
        _panOffset = GalacticPositionInActiveFrame(lightYears).Add(metresFromRoot);
        _metresPerPixel = Math.Clamp(metresPerPixel, 1e-9, 1.513716875612928e+24);
        // A non-finite angle falls back to zero.
        _cameraAngle = double.IsFinite(angle) ? angle : 0;
        RequestRedraw();
    }

    // Builds another star's system off the main thread, one at a time. Null until the build is
    // ready, and for a star whose build failed.
    private SolarSystem? PreviewSystemOrBuild(StarSystemDef star)
    {
        // The cache is checked against the world scale before any lookup, so an old-scale preview
        // is never returned.
        ForgetPreviewBuildsOnWorldScaleChange();
        if (_builtPreviewSystems.TryGetValue(star.Id, out var built))
            return built;

        var pending = _previewBuild;
        if (pending != null && pending.IsCompleted)
        {
            var pendingId = _previewBuildId;
            _previewBuild = null;
            _previewBuildId = null;
            if (pending.IsCompletedSuccessfully)
            {
                // A finished build is kept even when another star is being asked for now.
                RememberPreviewSystem(pendingId, pending.Result);
            }
            else
            {
                // The build's exception stays in the task and is reported here instead of being
                // thrown.
                _failedPreviewBuilds.Add(pendingId);
                GD.PushWarning("Map preview of " + pendingId + " could not be built: "
                               + pending.Exception?.GetBaseException().Message);
            }

            if (pendingId == star.Id)
                return pending.IsCompletedSuccessfully ? pending.Result : null;
        }

        // Only one build runs at a time. Callers get null and ask again on later calls. A failed
        // star is not retried while it stays in the failed set.
        if (_previewBuild != null || _failedPreviewBuilds.Contains(star.Id))
            return null;

        // Scale and terrain are read here on the main thread, so the worker never touches the
        // field.
        var (scale, terrain) = _builtPreviewKey;
        _previewBuildId = star.Id;
        _previewBuild = Task.Run(() =>
        {
            using (PerfProbe.MeasureWorkerAllocation("MapView.SystemPreviewBuild"))
            {
                return StarSystemContent.Build(star, scale, terrain);
            }
        });
        return null;
    }
}
