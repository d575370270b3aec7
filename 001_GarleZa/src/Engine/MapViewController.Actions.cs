using System;
using Godot;
using GarleZa.Core.Galaxy;
using GarleZa.Core.Bodies;
using GarleZa.Core.Bodies.Structures;
using GarleZa.Core.Maths;
using GarleZa.Core.Sim;
using GarleZa.UI;
using GarleZa.UI.Hud;
using StarSystemDef = GarleZa.Core.Galaxy.StarSystemDef;

namespace GarleZa.Engine;

// Tap cards, action menus and object-selector sheets (and the draw code that feeds them).
internal sealed partial class MapViewController
{
    // Opens a body's tap card beside the tap point: where it orbits, a notice for hypothetical
    // worlds, navigate/stop-navigating and an info action.
    private GarleZa.UI.TapActionSheet OpenBodyActionMenu(CelestialBody body, Vector2 screenPos)
    {
        // The card key "body:<id>" is the one JustClosedTapCardFor checks, so both must stay in
        // the same form.
        var menu = OpenTapSheet(Loc.T(body.DisplayName), screenPos, "body:" + body.Id);
        menu.AddNote(body.Parent != null
            ? Loc.F("Orbits {0}.", Loc.T(body.Parent.DisplayName))
            : Loc.T("The center of this system."));
        if (HypotheticalWorld.IsHypothetical(body.DisplayName))
            menu.AddNotice(HypotheticalWorld.Notice);
        // The current navigation target only offers STOP; NAVIGATE appears only for other bodies.
        if (World.NavTargetBodyId == body.Id)
        {
#if GARLEZA_OTHER_VERSION // the tap sheet's primary actions are another version's (TapActionSheet has no primary style)
            menu.AddAction(Loc.T("STOP NAVIGATING"), () => { World.SetNavTargetBody(null); RequestRedraw(); }, primary: true);
#else
            menu.AddAction(Loc.T("STOP NAVIGATING"), () => { World.SetNavTargetBody(null); RequestRedraw(); });
#endif
        }
        else if (!ActiveIsAstronaut()) // astronauts don't navigate
        {
            menu.AddAction(Loc.T("NAVIGATE"), () =>
            {
                World.SetNavTargetBody(body.Id);
                // The gravity-assist search runs unless the host's settings turn it off. With no
                // host it runs.
                if (FrontendHost.Current?.Settings.GravityAssistsEnabled ?? true)
                    World.BeginGravityAssistSearch();
                // The target panel shows only if SetNavTargetBody actually took the body.
                if (World.NavTargetBodyId == body.Id)
                    NavigationUiRequests.ShowTarget(World);
                RequestRedraw();
#if GARLEZA_OTHER_VERSION // the tap sheet's primary actions are another version's (TapActionSheet has no primary style)
            }, primary: true);
#else
            });
#endif
        }
        menu.AddAction(Loc.T("INFO"),
#if GARLEZA_OTHER_VERSION // the tap sheet's primary actions are another version's (TapActionSheet has no primary style)
            () => _infoPanel = GarleZa.UI.BodyInfoPanel.Show(body, _host.GetParent() ?? _host, World.SolarSystem, World), primary: true);
#else
            () => _infoPanel = GarleZa.UI.BodyInfoPanel.Show(body, _host.GetParent() ?? _host, World.SolarSystem, World));
#endif
        return menu;
    }

    // Opens a body's tap card from the flight HUD at a viewport point (translated into this
    // overlay's space). `craftKeepOut` and `bodyKeepOut` are screen rects the card is placed clear
    // of, together with the HUD's own obstacles.
    internal void OpenBodyTapSheetFromFlight(CelestialBody body, Vector2 viewportPos,
        Rect2? craftKeepOut, Rect2? bodyKeepOut)
    {
        // A card just closed for this very target means the tap meant to close it.
        if (JustClosedTapCardFor("body:" + body.Id)) return;
        // This turns a viewport point into this overlay's local space through the inverse canvas
        // transform.
        Vector2 localPos = _host.GetGlobalTransformWithCanvas().AffineInverse() * viewportPos;
        var menu = OpenBodyActionMenu(body, localPos);
        if (craftKeepOut == null && bodyKeepOut == null) return; // the default avoidance is enough
        // The obstacle list is shared, so it is cleared before refilling to stop earlier rects
        // carrying over.
        _tapCardObstacles.Clear();
        CollectHudObstacles?.Invoke(_tapCardObstacles);
        if (craftKeepOut is Rect2 plateBounds) _tapCardObstacles.Add(plateBounds);
        if (bodyKeepOut is Rect2 bodyBounds) _tapCardObstacles.Add(bodyBounds);
        menu.Card.AvoidWhenPlacedBeside(_tapCardObstacles);
    }

    // Closes the map's object card (body/vessel tap card or structure sheet) when one is open.
    internal void CloseObjectCard() => CloseTapCard();

    // Development helper: open the body tap card of the active vessel's primary exactly as tapping
    // that body's dot would - the same card, screen position and avoidance.
    public void DevOpenBodyTapSheet()
    {
        // This requires an active vessel.
        CelestialBody body = World.ActiveVessel.PrimaryBody;
        Vector2 screenPos = DevBodyScreen(body);
        KeepCardClearOfFocusedDisc(OpenBodyActionMenu(body, screenPos), body, screenPos);
    }

    /// <summary>
    /// Positions are taken relative to the active vessel's primary, the frame that WorldToScreen is
    /// given here.
    /// </summary>
    private Vector2 DevBodyScreen(CelestialBody body) => DevWorldScreen(
        body.PositionAtTime(World.EvalTime, World.BodyMotion) -
        World.ActiveVessel.PrimaryBody.PositionAtTime(World.EvalTime, World.BodyMotion));

    private Vector2 DevWorldScreen(Vec2D relative) => ToGodot(
        CurrentCamera().WorldToScreen(relative, ToVec(_host.GetViewportRect().Size)));

    // As DevOpenBodyTapSheet, but for a specific catalogue body independent of the active vessel's
    // primary. False when no body carries that id.
    public bool DevOpenBodyTapSheet(string bodyId)
    {
        CelestialBody body = World.SolarSystem.TryById(bodyId);
        if (body == null) return false;
        OpenBodyActionMenu(body, DevBodyScreen(body));
        return true;
    }

    // Development helper: open the vessel tap card for another craft at its map position (the
    // active vessel when there is no other).
    public void DevOpenVesselTapSheet()
    {
        // If there is no other craft, the active vessel's id is kept.
        string otherId = World.ActiveVesselId;
        for (int i = 0; i < World.Vessels.Count; i++)
            if (World.Vessels[i].Id != World.ActiveVesselId) { otherId = World.Vessels[i].Id; break; }
        Vessel other = World.ById(otherId);
        // The vessel's state position is relative to its own primary. Adding that primary's offset
        // from the active primary moves it into the active primary's frame. An unknown id falls
        // back to the active primary's centre.
        OpenVesselActionMenu(otherId, DevWorldScreen(other != null
            ? other.State.Position + (other.PrimaryBody.PositionAtTime(World.EvalTime, World.BodyMotion) -
                World.ActiveVessel.PrimaryBody.PositionAtTime(World.EvalTime, World.BodyMotion))
            : Vec2D.Zero));
    }

    // The nearest remote craft icon within 24 px of a tap, or null. An icon lying on the disc of a
    // small remote body that was also hit is skipped, so that body keeps the tap.
    private string NearestRemoteVesselTap(Vector2 screenPos, PointHitRegion<RemoteBodyTarget>? bodyHit)
    {
        string bestId = null;
        double bestDistance = double.MaxValue;
        foreach (var (vesselId, iconScreen) in _remoteVesselHitboxes)
        {
            float distance = (iconScreen - screenPos).Length();
            if (distance >= 24f || distance >= bestDistance) continue;
            // A body counts as small when its radius less 3 map px is at most 24. The icon yields
            // to it when it lies within the radius plus 5 map px of the body's screen point.
            if (bodyHit is { } body && body.Radius - MapPx(3f) <= 24f &&
                (iconScreen - body.Screen).Length() <= body.Radius + MapPx(5f))
                continue;
            bestDistance = distance;
            bestId = vesselId;
        }
        return bestId;
    }

    // Selects (or deselects) a tapped vessel. With `targetVessel` another craft becomes the
    // navigation target (or stops being it); otherwise, or when it can't be targeted, its card opens.
    private void HandleVesselTap(string vesselId, Vector2 screenPos, bool targetVessel)
    {
        // A tap that just closed this vessel's card only redraws.
        if (JustClosedTapCardFor("vessel:" + vesselId)) { RequestRedraw(); return; }
        // Tapping the selected vessel again deselects it.
        _selectedVesselId = _selectedVesselId == vesselId ? null : vesselId;
        // Only another craft can be targeted, and never by an astronaut.
        if (targetVessel && vesselId != World.ActiveVesselId && !ActiveIsAstronaut())
        {
            // Tapping the current target clears it. If TrySetNavTargetVessel refuses the craft,
            // its card opens instead.
            if (World.NavTargetVesselId == vesselId)
                World.SetNavTargetVessel(null);
            else if (!World.TrySetNavTargetVessel(vesselId))
                OpenVesselActionMenu(vesselId, screenPos);
            else
                NavigationUiRequests.ShowTarget(World);
        }
        else
        {
            OpenVesselActionMenu(vesselId, screenPos);
        }
        RequestRedraw();
    }

    // ---- drawing ----------------------------------------------------------

    // A nuclear-cluster star is quiet unless it is locked, the navigation or stellar target, or the
    // active vessel's primary.
    private bool IsQuietClusterStar(CelestialBody body)
    {
        // Stars outside the nuclear cluster are never quiet.
        if (!NuclearStarCluster.IsClusterStarId(body.Id)) return false;
        // An existing selection, a navigation target or an active engagement owns
        // the label's ordinary visibility.
        if (body.Id == _lockBodyId) return false;
        WorldState world = World;
        // With no world loaded, every cluster star is quiet.
        if (world == null) return true;
        return body.Id != world.NavTargetBodyId
            && world.StellarTarget?.ObjectId != body.Id
            && (!world.HasActiveVessel || !ReferenceEquals(world.ActiveVessel.PrimaryBody, body));
    }

    // Draws the comm network in screen space: the working path in green, severed edges and the
    // break of a lost link in red, and - while the category is shown - possible links faintly.
    // The line composition itself is the core's (CommMapLines); only the projection lives here.
    private void DrawCommLinks(MapViewCamera cam, Vector2 view, CelestialBody body,
        Vec2D activePrimaryWorld, double evalTime)
    {
        WorldState world = World;
        float possibleFade = CategoryFade("commLinks");
        // Possible links are only gathered while their category is visible.
        RefreshCommLines(world, possibleFade > 0f);
        CommMapLines lines = _commLines;
        // With no nodes, nothing is drawn and _commCamera keeps its previous value.
        if (lines.NodeCount == 0) return;

        _commCamera = cam;
        ProjectCommNodes(lines, cam, view, body, activePrimaryWorld, evalTime);
        // Dash buffers are refilled from zero on every draw.
        _commPathDashes.Count = 0;
        _commCutDashes.Count = 0;
        _commPossibleDashes.Count = 0;
        float dash = MapPx(9f), gap = MapPx(5f);
        float width = MapPx(1.5f);
        Color pathColor = AppTheme.Deck.Green;

        Color cutColor = AppTheme.Deck.Red;
        // Each pair of consecutive path nodes forms one edge. A path of zero or one node draws
        // nothing.
        for (int i = 0; i + 1 < lines.PathCount; i++)
            AddCommEdge(_commPathDashes, lines, lines.PathNode(i), lines.PathNode(i + 1), dash, gap, view, pathColor, width);
        // Severed cluster edges, in red
        for (int i = 0; i < lines.ClusterEdgeCount; i++)
        {
            (int first, int second) = lines.ClusterEdge(i);
            AddCommEdge(_commCutDashes, lines, first, second, dash, gap, view, cutColor, width);
        }
        // A broken link: red dashes from the first node up to the break point, and a tick across it
        if (lines.StubTarget >= 0 && _commNodePlaced[0] && _commNodePlaced[lines.StubTarget])
        {
            Vec2D fromScreen = _commNodeScreen[0];
            // This is linear along the screen segment. For example, node 0 at (0,0), a target at
            // (100,0) and a fraction of 0.4 put the break at (40,0).
            Vec2D breakPoint = fromScreen + (_commNodeScreen[lines.StubTarget] - fromScreen) * lines.StubFraction;
            AddCommDashes(_commCutDashes, fromScreen, breakPoint, dash, gap, view);
            AddCommBreakMark(breakPoint, breakPoint - fromScreen, view);
        }
        if (possibleFade > 0f && lines.PossibleEdgeCount > 0)
        {
            Color possible = new Color(AppTheme.Deck.Label, 0.4f * possibleFade);
            float pDash = MapPx(2.5f), pGap = MapPx(4.5f), pWidth = MapPx(0.8f);
            float pMin = MapPx(10f);
            // At most 96 possible links draw. Links rejected by CommEdgeShown do not count toward
            // the limit.
            for (int i = 0, added = 0; i < lines.PossibleEdgeCount && added < 96; i++)
            {
                (int first, int second) = lines.PossibleEdge(i);
                if (CommEdgeShown(lines, first, second, view, pMin))
                { AddCommEdge(_commPossibleDashes, lines, first, second, pDash, pGap, view, possible, pWidth); added++; }
            }
            // Possible links draw first, then severed ones, then the working path, so later
            // colours cover earlier ones where lines overlap.
            if (_commPossibleDashes.Count > 0)
                _painter.DrawMultiline(new ReadOnlySpan<Vector2>(_commPossibleDashes.Points, 0, _commPossibleDashes.Count),
                    possible, pWidth, true);
        }
        if (_commCutDashes.Count > 0) // severed lines read above everything still working
            _painter.DrawMultiline(new ReadOnlySpan<Vector2>(_commCutDashes.Points, 0, _commCutDashes.Count), cutColor, width, true);
        if (_commPathDashes.Count > 0)
            _painter.DrawMultiline(new ReadOnlySpan<Vector2>(_commPathDashes.Points, 0, _commPathDashes.Count), pathColor, width, true);
    }

    // The selected vessel (or else the active one) is the subject; the core lines are rebuilt when
    // the subject or the possible-links flag changes, and at least every 250 ms.
    private void RefreshCommLines(WorldState world, bool possible)
    {
        Vessel subject = _selectedVesselId != null
            && world.ById(_selectedVesselId) is { Kind: VesselKind.Player } selected
            ? selected : world.ActiveVessel;
        ulong now = Time.GetTicksMsec();
        // The timer is unsigned milliseconds since engine start, and it rebuilds at the latest 250
        // ms after the last rebuild.
        if (subject.Id == _commLinesSubjectId && possible == _commLinesPossible
            && now - _commLinesRefreshedMs < 250ul)
            return;
        _commLinesSubjectId = subject.Id;
        _commLinesPossible = possible;
        _commLinesRefreshedMs = now;
        CommNetwork.FillMapLines(world, subject, _commLines, possible);
    }

    private void ProjectCommNodes(CommMapLines lines, MapViewCamera cam, Vector2 view,
        CelestialBody body, Vec2D activePrimaryWorld, double evalTime)
    {
        // The array grows to at least double its size so it is not resized on every frame.
        // _commNodePlaced always matches its length.
        if (_commNodeScreen.Length < lines.NodeCount)
        {
            Array.Resize(ref _commNodeScreen, Math.Max(lines.NodeCount, _commNodeScreen.Length * 2));
            Array.Resize(ref _commNodePlaced, _commNodeScreen.Length);
        }
        Vec2D viewport = ToVec(view);
        for (int i = 0; i < lines.NodeCount; i++)
        {
            CommMapNode node = lines.Node(i);
            Vec2D world;
            switch (node.Kind)
            {
                case CommMapNodeKind.Craft:
                    Vessel vessel = node.Vessel;
                    world = vessel.State.Position + OtherVesselFrameOffset(vessel, body, activePrimaryWorld, evalTime);
                    break;
                case CommMapNodeKind.Station:
                    world = CommStationPoint(node, activePrimaryWorld, evalTime);
                    break;
                default:
                    // Star nodes have no map position here, so their edges draw only as stubs from
                    // the placed end.
                    _commNodePlaced[i] = false; // star nodes are drawn as stubs by the edges
                    continue;
            }
            Vec2D screen = cam.WorldToScreen(world, viewport);
            _commNodeScreen[i] = screen;
            // A projection that is not finite leaves the node unplaced, which keeps it out of
            // every edge and stub.
            _commNodePlaced[i] = double.IsFinite(screen.X) && double.IsFinite(screen.Y);
        }
    }

    // A station that belongs to a map group is placed at the centroid of the group's shown
    // structures on its body; any other station sits at its own surface point.
    private Vec2D CommStationPoint(CommMapNode node, Vec2D activePrimaryWorld, double evalTime)
    {
        CelestialBody body = node.Body;
        Vec2D bodyRelative = body.PositionAtTime(evalTime, World.BodyMotion) - activePrimaryWorld;
        // Grouping needs a non-empty MapGroup and the station's own structure shown on the map.
        // The station's structure is itself counted when it appears in the body's list.
        if (node.Structure is { } structure && structure.MapGroup is { Length: > 0 } group && structure.ShowOnMap)
        {
            Vec2D centroid = Vec2D.Zero;
            int members = 0;
            var located = (StructureCatalogOverride ?? World.Structures).ByBody(body.Id);
            for (int i = 0; i < located.Count; i++)
            {
                StructureDef other = located[i];
                if (!other.ShowOnMap || other.MapGroup != group) continue;
                centroid += SurfacePoint(body, other.Angle, other.TerrainOffsetMetres);
                members++;
            }
            // Centroid example: members at (10,0) and (0,10) give (5,5). With no shown members,
            // the station falls back to its own surface point.
            if (members > 0) return bodyRelative + centroid * (1.0 / members);
        }
        return bodyRelative + SurfacePoint(body, node.SurfaceAngle, node.Structure?.TerrainOffsetMetres ?? 0.0);
    }

    private static Vec2D SurfacePoint(CelestialBody body, double angle, double offsetMetres)
    {
        // The angle is in radians. The terrain offset is added to the body's radius at that angle.
        double radius = body.SurfaceRadiusAt(angle) + offsetMetres;
        return new Vec2D(Math.Cos(angle) * radius, Math.Sin(angle) * radius);
    }

    // Whether a link draws at all: with both ends placed, one end must be on screen and the link
    // long enough; with one end placed, only a link toward a star draws (as a stub), and only while
    // the placed end is on screen.
    private bool CommEdgeShown(CommMapLines lines, int first, int second, Vector2 view, float minimum)
    {
        bool firstPlaced = _commNodePlaced[first], secondPlaced = _commNodePlaced[second];
        if (firstPlaced && secondPlaced)
        {
            Vec2D a = _commNodeScreen[first], b = _commNodeScreen[second];
            // Both ends must be placed, at least one must be on screen, and the on-screen length
            // must reach `minimum` (10 map px for possible links).
            return (OnCommScreen(a, view) || OnCommScreen(b, view)) && (b - a).Length >= minimum;
        }
        if (firstPlaced && lines.Node(second).Kind == CommMapNodeKind.HomeStar) return OnCommScreen(_commNodeScreen[first], view);
        if (secondPlaced && lines.Node(first).Kind == CommMapNodeKind.HomeStar) return OnCommScreen(_commNodeScreen[second], view);
        return false;
    }

    private static bool OnCommScreen(Vec2D point, Vector2 view) =>
        point.X >= 0 && point.Y >= 0 && point.X <= view.X && point.Y <= view.Y;

    private void AddCommEdge(CommDashes into, CommMapLines lines, int first, int second,
        double dash, double gap, Vector2 view, Color color, float width)
    {
        if (_commNodePlaced[first] && _commNodePlaced[second])
        { AddCommDashes(into, _commNodeScreen[first], _commNodeScreen[second], dash, gap, view); return; }
        int from, off;
        if (_commNodePlaced[first]) { from = first; off = second; }
        else if (_commNodePlaced[second]) { from = second; off = first; }
        else return; // neither end projects onto the screen
        // Only an edge toward a star draws a stub. Any other half-placed edge is dropped.
        if (!_commNodePlaced[from] || lines.Node(off).Kind != CommMapNodeKind.HomeStar) return;
        DrawCommStarStub(_commNodeScreen[from], lines.Node(off).Direction, color, width, view);
    }

    // Dashes the on-screen part of one segment, cut as whole marks from its start - the lines live in
    // screen space, and world-space dashing would crawl every frame as the map pans. A little slack
    // past each edge keeps the clip invisible.
    private static void AddCommDashes(CommDashes into, Vec2D from, Vec2D to, double dash, double gap, Vector2 view)
    {
        float slack = MapPx(4f);
        // The view is grown by the slack on every side. fromT and toT are fractions along from→to,
        // so 0 is `from` and 1 is `to`.
        if (!ClipLineToRect(from, to, -slack, -slack, view.X + slack, view.Y + slack,
            out double fromT, out double toT)) return;
        Vec2D delta = to - from;
        double length = delta.Length;
        // The negated test also catches NaN lengths, not only zero.
        if (!(length > 0)) return;
        Vec2D along = delta * (1.0 / length);
        double pitch = dash + gap;
        double fromDistance = fromT * length, toDistance = toT * length;
        // The start is snapped down to a whole pitch measured from `from`, so dashes keep fixed
        // positions as the clip window moves. For example, with dash 9 and gap 5 the pitch is 14;
        // a fromDistance of 30 starts at 28, so the first dash runs from 30 to 37.
        for (double start = Math.Floor(fromDistance / pitch) * pitch; start < toDistance; start += pitch)
        {
            double dashStart = Math.Max(start, fromDistance), dashEnd = Math.Min(start + dash, toDistance);
            if (dashEnd <= dashStart) continue;
            // Add returns false when the buffer cannot take more, and dashing stops there.
            if (!into.Add(ToGodot(from + along * dashStart), ToGodot(from + along * dashEnd))) return;
        }
    }

    // A short tick across the link, centred on the break point.
    private void AddCommBreakMark(Vec2D at, Vec2D along, Vector2 view)
    {
        // The tick is skipped when the break point is off screen or the link has no direction.
        if (!OnCommScreen(at, view) || !(along.LengthSquared > 0)) return;
        float half = MapPx(5f);
        // The vector is perpendicular to the link and scaled to 5 map px, so the tick spans 10 map
        // px across.
        Vec2D across = new Vec2D(-along.Y, along.X) * (half / along.Length);
        _commCutDashes.Add(ToGodot(at - across), ToGodot(at + across));
    }
}
