/*
 * Builds the navigator card for the active vessel from the world's current maneuver plan, its
 * guidance title and its advice. Compose is the entry point: with no target it can only build a
 * card for an active manual node; otherwise AddRows switches on the plan's next move and fills
 * direction, time, delta-v, distance, speed and ETA rows. To do this it draws on Burn or
 * RouteBurn, EventTime, PassTime, TryTargetRelative and StellarEta. Helpers return times as
 * absolute epochs, and AddRows turns them into seconds from world.EvalTime. LiveDeltaV later
 * re-reads the delta-v only while the world's stored plan still matches the card's phase and its
 * delta-v row.
 */
using GarleZa.Core.Bodies;
using GarleZa.Core.Galaxy;
using GarleZa.Core.Maths;
using GarleZa.Core.Sim;
using static GarleZa.Loc;

namespace GarleZa.Core.Orbit;

/// <summary>
/// Composes a <see cref="NavCard"/> for a vessel and its current navigation target. Reads
/// only (a vessel, a target and the plan <see cref="ManeuverSystem.Resolve"/> built for
/// it), so the Navigator tab and every other face show the same card, and a test can
/// call it.
/// </summary>
internal static class NavCardComposer
{
    /// <summary>
    /// The metres in one Julian light year. It converts between catalog positions in light years
    /// and positions in metres in TryTargetRelative.
    /// </summary>
    private const double MetresPerLightYear = 9.4607304725808e15;

    /// <summary>
    /// Returns null for an empty fleet, for an astronaut, and for a world with no target and no
    /// active manual node. Every other case yields a card whose ShowsTarget is true.
    /// </summary>
    internal static NavCard? Compose(WorldState world, NavTargetSoiEntryCache entryCache)
    {
        // Checked before ActiveVessel is read, so a world with no vessels gives no card.
        if (world.Vessels.Count == 0) return null;
        var active = world.ActiveVessel;
        if (active.Kind == VesselKind.Astronaut) return null;
        // Without a target, the only card possible is the manual node's own card.
        if (!HasTarget(world)) return ManualManeuverNode.Active(active) is { } node ? NodeCard(world, node) : null;
        // A plan already stored on the world is preferred, and Resolve runs only when none is
        // stored. LiveDeltaV reads only the stored plan, so a card built from a freshly resolved
        // plan will not be followed live.
        var plan = world.ManeuverPlan ?? ManeuverSystem.Resolve(world);
        var guidance = ManeuverGuide.Of(world);
        var advice = NavAdvice.Of(world);
        var route = NavDestination.For(world, world.Navigation, active);
        // The capacity is only a starting size: BrakeForStar can add five rows.
        var rows = new List<NavCardRow>(4);
        if (plan.NextMove != ManeuverPhase.Planning) AddRows(world, active, plan, route, guidance.Title, entryCache, rows);

        var suggestion = advice.Message;
        // While the plan is still in Planning, only alert-tone advice reaches the card.
        if (plan.NextMove == ManeuverPhase.Planning && advice.Tone != NavAdviceTone.Alert) suggestion = "";
        // Advice that merely repeats the title is dropped, so "Enter orbit." under the title
        // "enter orbit" shows no suggestion.
        if (SameWords(suggestion, guidance.Title)) suggestion = "";
        // A stellar target wins over the vessel's own interstellar state. A vessel in interstellar
        // flight with a body target gets DeepSpace, and anything else gets Local.
        var span = world.StellarTarget is not null
            ? NavCardDistanceScale.LightYears
            : world.Galaxy.IsInterstellar(active.Id)
                ? NavCardDistanceScale.DeepSpace
                : NavCardDistanceScale.Local;
        // DeltaVFollowsPlan is true only when a delta-v row exactly equals the plan's finite
        // remaining delta-v.
        return new NavCard
        {
            Title = guidance.Title,
            Rows = rows,
            Suggestion = suggestion,
            SuggestionTone = advice.Tone,
            DistanceScale = span,
            ShowsTarget = true,
            Phase = plan.NextMove,
            DeltaVFollowsPlan = DeltaVIsLive(rows, plan)
        };
    }

    /// <summary>The burn still to fly, from the world the card is looking at, or NaN where
    /// it does not follow. Where it is answered, it is the same manoeuvre's
    /// <see cref="ManeuverPlan.RemainingDeltaV"/> that the composed card showed.</summary>
    /// <remarks>Looks <b>only</b> at the world it is given, so the card and the plan under
    /// it can never be two different plans.</remarks>
    internal static double LiveDeltaV(WorldState world, NavCard card)
    {
        // All of these must hold: the card was flagged at compose time, the world still stores a
        // plan, that plan is in the same phase, and its remaining delta-v is finite. A phase
        // change between frames therefore yields NaN rather than another manoeuvre's figure.
        if (card.DeltaVFollowsPlan
            && world.ManeuverPlan is { } plan
            && plan.NextMove == card.Phase
            && plan.RemainingDeltaV is { } remaining
            && double.IsFinite(remaining))
        {
            return remaining;
        }
        return double.NaN;
    }

    /// <summary>True only when the card's DeltaV row is the manoeuvre's own figure.</summary>
    private static bool DeltaVIsLive(List<NavCardRow> rows, ManeuverPlan plan)
    {
        // A missing or non-finite remaining delta-v can never be followed.
        if (plan.RemainingDeltaV is not { } remaining || !double.IsFinite(remaining)) return false;
        // Only the first DeltaV row is compared, and exactly. A row filled from another source,
        // such as the intercept's BurnDeltaV or a rendezvous burn vector, therefore gives false.
        // For example, a remaining 12.5 m/s with a row of 12.5 gives true.
        for (int i = 0; i < rows.Count; i++)
            if (rows[i].Kind == NavCardRowKind.DeltaV) return rows[i].Value.Equals(remaining);
        return false;
    }

    /// <summary>
    /// Lists the same five phases that AddRows treats as coasts.
    /// </summary>
    internal static bool IsCoast(ManeuverPhase phase)
        => phase is ManeuverPhase.ClosestPass or ManeuverPhase.Encounter
            or ManeuverPhase.GravityAssistCoast or ManeuverPhase.CoastToCraft or ManeuverPhase.LeaveSoi;

    /// <returns>True where a navigation target is selected. A body is not the only kind: a
    /// vessel, a Lagrange point and an interstellar system count too.</returns>
    internal static bool HasTarget(WorldState world)
        => world.NavTargetBodyId != null || world.NavTargetVesselId != null
            || world.Navigation.LagrangeTarget is not null || world.StellarTarget is not null;

    /// <returns>The attitude hold a move calls for, or null where guidance makes no
    /// prescription.</returns>
    internal static SasHoldMode? PhaseMode(ManeuverPhase phase) => phase switch
    {
        ManeuverPhase.MatchVelocity or ManeuverPhase.MatchOrbitDirection or ManeuverPhase.AimForStellarSoi
            or ManeuverPhase.ReturnToInterstellarCourse or ManeuverPhase.InterceptCraft or ManeuverPhase.CoastToCraft
            or ManeuverPhase.BrakeForCraft => SasHoldMode.Maneuver,
        ManeuverPhase.EnterOrbit or ManeuverPhase.TightenOrbit or ManeuverPhase.Decelerate
            or ManeuverPhase.SurfaceApproach or ManeuverPhase.BrakeForStar
            or ManeuverPhase.Deorbit => SasHoldMode.Retrograde,
        ManeuverPhase.StabilizeOrbit => SasHoldMode.Prograde,
        ManeuverPhase.CorrectApproach => SasHoldMode.RadialOut,
        _ => null
    };

    /// <summary>
    /// Rows: a node direction, the seconds until the node, and its delta-v. The time row goes
    /// negative once EvalTime passes the node's execution time. Phase and DeltaVFollowsPlan are not
    /// set here.
    /// </summary>
    private static NavCard NodeCard(WorldState world, ManeuverNode node)
    {
        var rows = new List<NavCardRow>(3)
        {
            new(NavCardRowKind.Direction, double.NaN, SasHoldMode.Node),
            new(NavCardRowKind.In, node.ExecutionTime - world.EvalTime, SasHoldMode.Hold),
            new(NavCardRowKind.DeltaV, node.DeltaVMagnitude, SasHoldMode.Hold)
        };
        return new NavCard
        {
            Title = T("Maneuver node"),
            Rows = rows,
            Suggestion = "",
            SuggestionTone = NavAdviceTone.Info,
            DistanceScale = NavCardDistanceScale.Local,
            ShowsTarget = false
        };
    }

    /// <summary>
    /// A null member means AddRows adds no row for it. Time is an absolute epoch, not a countdown.
    /// </summary>
    private readonly record struct BurnFacts(
        SasHoldMode? Mode, double? Time, double? DeltaV);

    private static void AddRows(WorldState world, Vessel active,
        ManeuverPlan plan, NavDestination? route, string title,
        NavTargetSoiEntryCache entryCache, List<NavCardRow> rows)
    {
        // All In rows are measured from this one reading of EvalTime.
        double now = world.EvalTime;

        switch (plan.NextMove)
        {
            // These phases show only the title and the suggestion, with no rows.
            case ManeuverPhase.None:
            case ManeuverPhase.Planning:
            case ManeuverPhase.CutEngineAfterDirectionMatch:
            case ManeuverPhase.CutEngineForDirectionEscape:
            case ManeuverPhase.EstablishOrbit:
            case ManeuverPhase.SurfaceTraverse:
            case ManeuverPhase.Arrived:
            case ManeuverPhase.TargetUnavailable:
            case ManeuverPhase.NoRoute:
                return;

            // A coast row names the event the ship is coasting to.
            case ManeuverPhase.ClosestPass or ManeuverPhase.Encounter
                or ManeuverPhase.GravityAssistCoast or ManeuverPhase.CoastToCraft
                or ManeuverPhase.LeaveSoi:
                // Coasting to a craft with a burn still to fly shows that burn instead of
                // the coast time.
                if (plan.NextMove == ManeuverPhase.CoastToCraft
                    && plan.RemainingDeltaV is { } residual && double.IsFinite(residual))
                {
                    // With a finite residual the card shows a direction row (only when the plan
                    // has a burn direction) and the delta-v, but no coast time.
                    if (plan.BurnDirection is not null)
                        rows.Add(new NavCardRow(NavCardRowKind.Direction, double.NaN, SasHoldMode.Maneuver));
                    rows.Add(new NavCardRow(NavCardRowKind.DeltaV, residual, SasHoldMode.Hold));
                    return;
                }
                // A null event time leaves the coast card with no rows.
                var eventAt = EventTime(world, active, plan, route, entryCache);
                if (eventAt is { } t)
                    rows.Add(new NavCardRow(NavCardRowKind.In, t - now, SasHoldMode.Hold));
                return;

            case ManeuverPhase.FinalApproach:
                // Distance and relative speed come as a pair, or not at all. At a Lagrange target
                // a third Closing row follows whenever the relative state resolves.
                if (TryTargetRelative(world, active, out double distance, out double speed))
                {
                    rows.Add(new NavCardRow(NavCardRowKind.Distance, distance, SasHoldMode.Hold));
                    rows.Add(new NavCardRow(NavCardRowKind.RelativeSpeed, speed, SasHoldMode.Hold));
                }
                // At a Lagrange point, the closing figure the RCS guide reports.
                if (world.Navigation.LagrangeTarget is { } lagrange
                    && lagrange.TryRelativeState(world, active, out OrbitState relative))
                {
                    rows.Add(new NavCardRow(
                        NavCardRowKind.Closing,
                        LagrangeNavigation.RcsGuide(world, lagrange, relative).Closing,
                        SasHoldMode.Hold));
                }
                return;

            // Both rows carry NaN values: they name the retrograde hold and a velocity readout
            // rather than a figure.
            case ManeuverPhase.Decelerate or ManeuverPhase.SurfaceApproach:
                rows.Add(new NavCardRow(NavCardRowKind.Direction, double.NaN, SasHoldMode.Retrograde));
                rows.Add(new NavCardRow(NavCardRowKind.Velocity, double.NaN, SasHoldMode.Hold));
                return;

            // The star ahead and the ETA the heading allows.
            case ManeuverPhase.InterstellarCoast or ManeuverPhase.EnterStellarSoi:
                // Only the distance is kept here; StellarEta works out its own range again.
                if (TryTargetRelative(world, active, out double starDistance, out _))
                    rows.Add(new NavCardRow(NavCardRowKind.Distance, starDistance, SasHoldMode.Hold));
                StellarEta(world, active, rows);
                return;

            case ManeuverPhase.BrakeForStar:
                rows.Add(new NavCardRow(NavCardRowKind.Direction, double.NaN, SasHoldMode.Retrograde));
                // Row order is direction, delta-v (when finite), velocity, then the two ETAs.
                if (plan.RemainingDeltaV is { } burn && double.IsFinite(burn))
                    rows.Add(new NavCardRow(NavCardRowKind.DeltaV, burn, SasHoldMode.Hold));
                rows.Add(new NavCardRow(NavCardRowKind.Velocity, double.NaN, SasHoldMode.Hold));
                StellarEta(world, active, rows);
                return;

            default:
                // Each fact becomes a row only when present, and times and delta-v only when
                // finite. The Via row comes last.
                var burn2 = Burn(world, active, plan, route);
                if (burn2.Mode is { } mode) rows.Add(new NavCardRow(NavCardRowKind.Direction, double.NaN, mode));
                if (burn2.Time is { } time && double.IsFinite(time))
                    rows.Add(new NavCardRow(NavCardRowKind.In, time - now, SasHoldMode.Hold));
                if (burn2.DeltaV is { } dv && double.IsFinite(dv))
                    rows.Add(new NavCardRow(NavCardRowKind.DeltaV, dv, SasHoldMode.Hold));
                if (Via(world, active, title) is { } via)
                    rows.Add(new NavCardRow(NavCardRowKind.Via, double.NaN, SasHoldMode.Hold, via));
                return;
        }
    }

    private static BurnFacts Burn(WorldState world, Vessel active,
        ManeuverPlan plan, NavDestination? route)
    {
        var next = plan.NextMove;
        // A non-finite remaining delta-v is treated as absent.
        double? dv = plan.RemainingDeltaV is { } remaining && double.IsFinite(remaining) ? remaining : null;
        // CorrectApproach with a burn direction holds Maneuver. Other phases take PhaseMode, and
        // then Maneuver or null depending on whether a burn direction exists. For example,
        // CorrectApproach without a direction gets RadialOut.
        var hold = next == ManeuverPhase.CorrectApproach && plan.BurnDirection is not null
            ? (SasHoldMode?)SasHoldMode.Maneuver
            : PhaseMode(next) ?? (plan.BurnDirection is null ? null : (SasHoldMode?)SasHoldMode.Maneuver);

        // A stabilise-now plan overrides every phase: Maneuver hold, with no time or delta-v rows.
        if (ManeuverSystem.StabilizesNow(plan, active))
            return new BurnFacts(SasHoldMode.Maneuver, null, null);
        // Lagrange route handling takes over only when there is both a route and Lagrange
        // navigation; otherwise the phase switch below decides.
        if (route is not null)
            if (world.Navigation.LagrangeNavigation is { } navigation)
                return RouteBurn(world, next, navigation, hold, dv);

        switch (next)
        {
            case ManeuverPhase.TransferBurn or ManeuverPhase.GravityAssistPeriapsisBurn:
                var burn = world.Transfer?.BodyIntercept;
                if (burn is null) return new BurnFacts(hold, null, dv);
                var burnDirection = burn.BurnDeltaV is { } direction && double.IsFinite(direction) ? direction : (double?)null;
                // The sign of the burn picks prograde or retrograde. Without one, a periapsis
                // burn brakes and a transfer falls back to where the burn lands against the
                // encounter.
                double? progradeSide = dv is { } b && Math.Abs(b) >= 0.05 ? b : burnDirection;
                var sense = progradeSide is { } side
                    ? side >= 0 ? SasHoldMode.Prograde : SasHoldMode.Retrograde
                    : next == ManeuverPhase.GravityAssistPeriapsisBurn
                        ? SasHoldMode.Retrograde
                        : OutboundSense(world, active, burn);
                // The shown delta-v is the plan's remaining figure, or else the intercept's
                // possibly signed BurnDeltaV.
                return new BurnFacts(sense, burn.BurnTime, dv ?? burnDirection);

            case ManeuverPhase.MatchVelocity:
                // Without a velocity match, the case falls through to the shared ending with no
                // time.
                if (world.Transfer is { VelocityMatch: { } match })
                    return new BurnFacts(SasHoldMode.Maneuver, match.EncounterTime,
                        dv ?? RendezvousGuidance.BurnVector(match).Length);
                break;

            case ManeuverPhase.MatchOrbitDirection or ManeuverPhase.StabilizeOrbit:
                // The time shown is the next apoapsis, and none for an orbit that is not elliptic.
                return new BurnFacts(hold, ApoapsisTime(world, active), null);

            case ManeuverPhase.CorrectApproach:
                return new BurnFacts(hold, null, null);

            case ManeuverPhase.EnterOrbit or ManeuverPhase.TightenOrbit:
                // A capture marker counts only when its vessel, primary body and targets all match
                // the present ones; otherwise the card shows no time.
                var capture = world.CaptureBurnMarker;
                return new BurnFacts(hold,
                    capture is not null && capture.MatchesContext(
                        active.Id, active.PrimaryBody.Id, world.NavTargetBodyId, world.NavTargetVesselId)
                        ? capture.BurnTime : null, null);

            // An interstellar heading: nothing to burn while on course.
            case ManeuverPhase.AimForStellarSoi:
                var departure = world.StellarDeparture;
                // No departure, or one already on course, gives no rows at all, not even a
                // direction. When the burn is due now, the time row is dropped. The delta-v comes
                // from the departure, not from the plan.
                if (departure is null || departure.IsOnCourse)
                    return new BurnFacts(null, null, null);
                return new BurnFacts(hold,
                    departure.BurnNow ? null : departure.BurnTime,
                    departure.DeltaVMetresPerSecond);

            // The brake for a craft lands at the pass.
            case ManeuverPhase.BrakeForCraft:
                return new BurnFacts(hold, PassTime(world, active), dv);
        }

        // Phases not handled above, and MatchVelocity without a match, keep the hold and the
        // plan's delta-v.
        return new BurnFacts(hold, null, dv);
    }

    private static BurnFacts RouteBurn(
        WorldState world,
        ManeuverPhase phase,
        LagrangeNavigation navigation,
        SasHoldMode? fallback,
        double? live)
    {
        double now = world.EvalTime;
        // Only these two phases read the route's burn.
        var burn = phase is ManeuverPhase.TransferBurn or ManeuverPhase.CorrectApproach
            ? navigation.Route?.Burn
            : null;
        // The earlier arms take the null cases, so the third arm always has a burn. Its time shows
        // until the window closes: with Time 1000 and Window 60, up to EvalTime 1060, after which
        // only the hold and the delta-v remain. CorrectApproach without a burn shows no delta-v
        // even when one is live.
        return phase switch
        {
            ManeuverPhase.TransferBurn when burn is null
                => new BurnFacts(fallback, null, live),
            ManeuverPhase.CorrectApproach when burn is null
                => new BurnFacts(fallback, null, null),
            ManeuverPhase.TransferBurn or ManeuverPhase.CorrectApproach
                => new BurnFacts(SasHoldMode.Maneuver,
                    now <= burn!.Time + burn.WindowSeconds ? burn.Time : null, live),
            ManeuverPhase.EnterOrbit or ManeuverPhase.StabilizeOrbit
                => new BurnFacts(fallback, navigation.Preparation?.Time, null),
            ManeuverPhase.MatchVelocity when navigation.Route is { } route
                => new BurnFacts(SasHoldMode.Maneuver,
                    now <= LagrangeNavigation.MatchWindowEnd(route) ? route.ArrivalTime : null, live),
            _ => new BurnFacts(fallback, null, live)
        };
    }

    private static SasHoldMode OutboundSense(WorldState world, Vessel active, BodyInterceptPrediction burn)
    {
        // An unknown target, or a transfer with no target body, counts as not a child.
        var target = world.Transfer?.TargetBodyId is { } id ? world.SolarSystem.TryById(id) : null;
        // A target that is not a child of this body, or a burn closer in than the encounter,
        // goes prograde; everything else retrograde.
        return target is null || !ReferenceEquals(target.Parent, active.PrimaryBody) ||
                burn.BurnPosition.Length < burn.EncounterPosition.Length
            ? SasHoldMode.Prograde
            : SasHoldMode.Retrograde;
    }

    /// <summary>
    /// Returns an absolute epoch: the time to true anomaly π (apoapsis) added to EvalTime. Orbits
    /// that are not elliptic, or a failed solve, give null.
    /// </summary>
    private static double? ApoapsisTime(WorldState world, Vessel active)
    {
        var elements = OrbitSolver.FromStateVector(active.State.Position, active.State.Velocity,
            world.EffectiveMu(active.PrimaryBody));
        if (elements is null || !elements.IsElliptic) return null;
        double dt = OrbitSolver.TimeForwardFromTheta(elements, elements.TrueAnomalyAtEpoch, Math.PI);
        return double.IsFinite(dt) ? world.EvalTime + dt : null;
    }

    private static double? EventTime(WorldState world, Vessel active, ManeuverPlan plan, NavDestination? route, NavTargetSoiEntryCache entryCache)
    {
        double now = world.EvalTime;
        switch (plan.NextMove)
        {
            // A Lagrange route's encounter takes its entry time only from Lagrange navigation.
            // When that has no answer the result is null, and the transfer path below is not
            // tried.
            case ManeuverPhase.Encounter when route is { BodyId: { } encounteredBody }:
                return world.Navigation.LagrangeNavigation?.SecondsUntilEntry(encounteredBody, now) is { } secondsUntilEntry
                    ? now + secondsUntilEntry : null;
            case ManeuverPhase.Encounter:
                var transfer = world.Transfer;
                var body = transfer is null ? null : world.SolarSystem.TryById(transfer.TargetBodyId);
                if (body is null) return null;

                // The cached SOI entry first, then the transfer's own encounter.
                var entry = entryCache.Get(active, body, now, world.SolarSystem.Bodies, world.Gravity);
                // Item1 of the cached entry is its epoch.
                if (entry is { } found) return found.Item1;

                // A body found here implies the transfer was not null.
                var encounter = transfer!.Encounter;
                return encounter is { InSoi: true } ? encounter.EncounterTime : null;
            case ManeuverPhase.GravityAssistCoast:
                var proposal = world.GravityAssistProposal;
                // The assist exit time counts only when the proposal belongs to the active vessel.
                return proposal is { ActiveVesselId: { } activeId } && activeId == active.Id
                    ? proposal.AssistExitTime : null;
            case ManeuverPhase.ClosestPass:
                // The next pass still ahead.
                if (world.Transfer?.RendezvousPasses is { } passes)
                    foreach (var pass in passes)
                        if (pass.EncounterTime > now) return pass.EncounterTime;
                return null;
            case ManeuverPhase.CoastToCraft:
                return PassTime(world, active);
            case ManeuverPhase.LeaveSoi:
                return ManeuverSystem.SoiExitTime(world, active);
            default:
                return null;
        }
    }

    /// <summary>The epoch of the current pass: the pass coast's arrival.</summary>
    private static double? PassTime(WorldState world, Vessel active)
    {
        // Only a vessel target has a pass. Pass gives seconds still to go, which are made absolute
        // here.
        if (world.NavTargetVesselId is not { } targetId) return null;
        if (!InterstellarFlightResolver.TryRelativeTarget(world, active, targetId,
                out var relativePosition, out var relativeVelocity, out _)) return null;
        var (toGo, _) = DeepSpaceRendezvous.Pass(relativePosition, relativeVelocity);
        return toGo is { } seconds ? world.EvalTime + seconds : null;
    }

    /// <summary>The named assist body in front of the target while the assist awaits its
    /// encounter, or null where the proposal plans another vessel or another target, or the
    /// title already names it.</summary>
    private static string? Via(WorldState world, Vessel active, string title)
    {
        // Any mismatch means no Via row: the wrong assist stage, no proposal, another vessel's
        // proposal, or a final body other than the target.
        if (world.GravityAssistStage is not GravityAssistStage.AwaitingEncounter ||
            world.GravityAssistProposal is not { } proposal ||
            proposal.ActiveVesselId != active.Id ||
            proposal.FinalBodyId != world.NavTargetBodyId) return null;
        // An assist body missing from the solar system is named by its raw id.
        var name = world.SolarSystem.TryById(proposal.AssistBodyId)?.DisplayName ?? proposal.AssistBodyId;
        // The match ignores case, so a title that already mentions the body suppresses the row.
        return title.Contains(name, StringComparison.OrdinalIgnoreCase) ? null : name;
    }

    /// <summary>The craft's distance and speed against the current target, whether that
    /// target is a body, a craft, a Lagrange point or a star system.</summary>
    internal static bool TryTargetRelative(WorldState world, Vessel active, out double distance, out double speed)
    {
        // On false both outputs stay NaN. The target kinds are tried in a fixed order: Lagrange
        // point, body, vessel, star system.
        distance = speed = double.NaN;
        double now = world.EvalTime;
        if (world.Navigation.LagrangeTarget is { } lagrange)
        {
            if (!lagrange.TryRelativeState(world, active, out var relative)) return false;
            distance = relative.Position.Length;
            speed = relative.Velocity.Length;
            return true;
        }

        var anchor = active.PrimaryBody;
        // The primary body's position plus the vessel's state relative to it gives a common frame
        // for comparing with other bodies and craft.
        var vessel = anchor.PositionAtTime(now, world.BodyMotion) + active.State.Position;
        var velocity = anchor.VelocityAtTime(now, world.BodyMotion) + active.State.Velocity;

        // A body ahead: its distance and relative speed.
        if (world.NavTargetBodyId is { } bodyId)
        {
            if (world.SolarSystem.TryById(bodyId) is not { } target) return false;
            distance = (target.PositionAtTime(now, world.BodyMotion) - vessel).Length;
            speed = (target.VelocityAtTime(now, world.BodyMotion) - velocity).Length;
            return true;
        }
        if (world.NavTargetVesselId is { } vesselId)
        {
            // Targeting itself, or a vessel that cannot be found, gives false.
            if (world.VesselAnywhere(vesselId) is not { } craft || ReferenceEquals(craft, active)) return false;
            // Across deep space the relative state comes from the interstellar resolver.
            if (InterstellarFlightResolver.TryRelativeTarget(world, active, vesselId, out var deepPosition, out var deepVelocity, out _))
            {
                distance = deepPosition.Length;
                speed = deepVelocity.Length;
                return true;
            }
            // Otherwise the craft's absolute state is built the same way as the active vessel's.
            distance = (craft.PrimaryBody.PositionAtTime(now, world.BodyMotion) + craft.State.Position - vessel).Length;
            speed = (craft.PrimaryBody.VelocityAtTime(now, world.BodyMotion) + craft.State.Velocity - velocity).Length;
            return true;
        }

        // A star system: measured from the current system, or Sol where the catalog lacks it.
        // A vessel already in interstellar flight measures from its own state.
        if (world.StellarTarget is { } stellar && GalacticCatalog.Default.TryById(stellar.StarSystemId) is { } destination)
        {
            // The distance scale is light years here, so every offset in metres is divided by
            // MetresPerLightYear.
            var here = GalacticCatalog.Default.TryById(world.Galaxy.CurrentSystemId) ?? GalacticCatalog.Default.Sol;
            Vec2D toward, drift;
            // A galactic state, when present, already holds the vessel's position in light years
            // and its velocity. Note that it is read at SimTime, not EvalTime.
            if (world.Galaxy.StateFor(active.Id) is { } heliocentric)
            {
                toward = heliocentric.PositionAt(world.SimTime);
                drift = heliocentric.VelocityMetresPerSecond;
            }
            else
            {
                var sun = world.SolarSystem.Sun.StateAtTime(now, null);
                var primary = anchor.StateAtTime(now, null);
                // The vessel's offset from the sun, in metres, is scaled into light years and
                // added to the current system's catalog position.
                toward = here.PositionLightYears + (primary.Position + active.State.Position
                    - sun.Position) / MetresPerLightYear;
                drift = primary.Velocity + active.State.Velocity - sun.Velocity;
            }
            // The result is converted back to metres; the speed is in metres per second.
            distance = (destination.PositionLightYears - toward).Length * MetresPerLightYear;
            speed = drift.Length;
            return true;
        }
        return false;
    }

    /// <summary>The ship-clock and universe-clock ETAs to the target star's SOI, emitted
    /// together; while braking, the times to reach the brake's goal speed.</summary>
    private static void StellarEta(WorldState world, Vessel active, List<NavCardRow> rows)
    {
        var star = world.StellarTarget;
        // Any missing piece adds no ETA rows: the target, its range, the readout, the catalog
        // entry or the galactic state.
        if (star is null
            || !TryTargetRelative(world, active, out double range, out _)
            || !InterstellarReadout.TryFor(world, active, out var readout)) return;
        var destination = GalacticCatalog.Default.TryById(star!.StarSystemId);
        if (destination is null || world.Galaxy.StateFor(active.Id) is not { } state) return;
        var unit = (destination.PositionLightYears - state.PositionAt(world.SimTime)).Normalized();
        // The proper velocity projected onto the direction to the star. Zero, negative or NaN
        // values all fail the check below, so a vessel not closing on the star gets no ETAs.
        double along = readout.ProperVelocity.X * unit.X + readout.ProperVelocity.Y * unit.Y;
        if (!(along > 0)) return;

        if (InterstellarFlightResolver.IsBraking(world, active))
        {
            double max = InterstellarFlightResolver.MaximumProperAcceleration(active);
            double goal = InterstellarFlightResolver.BrakeGoalSpeed(max);
            // Deceleration scales with throttle. The universe ETA is the proper speed still to
            // shed, divided by that deceleration.
            double decel = max * active.State.Throttle;
            rows.Add(new NavCardRow(
                NavCardRowKind.ShipEta,
                InterstellarReadout.BrakingShipSeconds(readout.Gamma, decel, goal),
                SasHoldMode.Hold));
            rows.Add(new NavCardRow(
                NavCardRowKind.UniverseEta,
                (readout.ProperVelocity.Length - goal) / decel,
                SasHoldMode.Hold));
            return;
        }
        // Range is proper length, so range divided by proper velocity gives ship-clock seconds,
        // clamped at zero inside the SOI. For example, 1.9e16 m to the boundary at 1e7 m/s gives
        // 1.9e9 s, and with gamma 1.5 that is 2.85e9 universe seconds.
        double station = Math.Max(0, range - StellarSoiBoundary.RadiusMetres(destination)) / along;
        rows.Add(new NavCardRow(NavCardRowKind.ShipEta, station, SasHoldMode.Hold));
        rows.Add(new NavCardRow(NavCardRowKind.UniverseEta, station * readout.Gamma, SasHoldMode.Hold));
    }

    // Two texts name a move when they agree word for word, ignoring case and closing
    // punctuation.
    internal static bool SameWords(string suggestion, string title)
    {
        // Strips outer whitespace, then trailing periods, exclamation marks and ellipses, then
        // whitespace again.
        static string Bare(string text) => text.Trim().TrimEnd('.', '!', '…').Trim();
        // An empty suggestion never matches, so it is never reported as a repeat. "Enter orbit!"
        // and " enter orbit" do match.
        return suggestion.Length > 0 && string.Equals(Bare(suggestion), Bare(title), StringComparison.OrdinalIgnoreCase);
    }
}
