/*
 * Produces the single navigation hint shown for the current world: a message, a tone, a burn
 * marker and a burn direction. Of takes the maneuver plan (the cached one or a newly resolved one)
 * and the active vessel's destination, and PhaseAdvice maps the plan's next phase to a hint. A
 * non-empty plan warning then replaces the message with an Alert but keeps the phase's marker and
 * direction. When there is no guide route and the phase is NoRoute, ShapingAdvice compares the
 * predicted orbit's apsides with the target body's mean orbital radius and says which apsis to
 * move. All messages go through the T and F localisation helpers.
 */
using GarleZa.Core.Bodies;
using GarleZa.Core.Sim;
using static GarleZa.Loc;

namespace GarleZa.Core.Orbit;

public sealed class NavAdvice
{
    /// <summary>
    /// Shared empty result; its empty Message matters because Of only appends a phase message when
    /// that message's length is greater than zero.
    /// </summary>
    public static readonly NavAdvice None = new()
    {
        Marker = BurnAdviceMarker.None,
        Direction = BurnAdviceDirection.None,
        Tone = NavAdviceTone.Info,
        Message = "",
    };

    public required BurnAdviceMarker Marker { get; init; }
    public required BurnAdviceDirection Direction { get; init; }
    public required NavAdviceTone Tone { get; init; }
    public required string Message { get; init; }

    private static NavAdvice Make(
        string message,
        NavAdviceTone tone = NavAdviceTone.Info,
        BurnAdviceMarker marker = BurnAdviceMarker.None,
        BurnAdviceDirection direction = BurnAdviceDirection.None) => new()
    {
        Marker = marker,
        Direction = direction,
        Tone = tone,
        Message = message,
    };

    private static NavAdvice Info(string message) =>
        Make(message, NavAdviceTone.Info, BurnAdviceMarker.None, BurnAdviceDirection.None);

    private static NavAdvice Alert(string message) =>
        Make(message, NavAdviceTone.Alert, BurnAdviceMarker.None, BurnAdviceDirection.None);

    /// <summary>
    /// Built once with the invariant culture, so the text does not change with the user's locale.
    /// </summary>
    private static readonly string MatchRange =
        25.0.ToString("0", System.Globalization.CultureInfo.InvariantCulture) + " km";

    public static NavAdvice Of(WorldState world)
    {
        // A plan cached on the world takes precedence over resolving one now.
        var plan = world.ManeuverPlan ?? ManeuverSystem.Resolve(world);
        // ActiveVessel is only read when at least one vessel exists; otherwise there is no route
        // either.
        var active = world.Vessels.Count > 0 ? world.ActiveVessel : null;
        var route = active is null
            ? (NavDestination?)null
            : NavDestination.For(world, world.Navigation, active);
        var phase = PhaseAdvice(world, plan, active, route);
        var warning = plan.Warning;
        // The warning is normally shown alone. Only for NoRoute without a route is the phase
        // message appended after a space, so the shaping suggestion is not lost.
        return string.IsNullOrEmpty(warning)
            ? phase
            : Make(
                plan.NextMove == ManeuverPhase.NoRoute && route is null && phase.Message.Length > 0
                    ? warning + " " + phase.Message
                    : warning,
                NavAdviceTone.Alert,
                phase.Marker,
                phase.Direction);
    }

    private static NavAdvice PhaseAdvice(
        WorldState world,
        ManeuverPlan plan,
        Vessel? active,
        NavDestination? route)
    {
        var lag = world.Navigation.LagrangeNavigation;
        var phase = plan.NextMove;
        // Checked before the switch, so an empty vessel-target solution overrides the normal text
        // for every phase that SolverCameUpEmpty covers.
        if (route is null && SolverCameUpEmpty(world.Transfer, phase))
            return Alert(T("No transfer found; adjust orbit."));

        switch (phase)
        {
            case ManeuverPhase.MatchOrbitDirection:
                return Make(
                    T("At AP, burn toward MANEUVER until your orbit matches the target's direction."),
                    NavAdviceTone.Info,
                    BurnAdviceMarker.Apoapsis,
                    BurnAdviceDirection.MatchTargetDirection);

            case ManeuverPhase.RestoreSafeOrbitAfterDirectionMatch:
                return Make(
                    T("Keep burning toward MANEUVER until periapsis reaches the safe altitude."),
                    NavAdviceTone.Alert,
                    BurnAdviceMarker.None,
                    BurnAdviceDirection.MatchTargetDirection);

            case ManeuverPhase.CutEngineAfterDirectionMatch:
                return Info(T("Cut the main engine now."));

            case ManeuverPhase.CutEngineForDirectionEscape:
                return Alert(T("Cut engine: escape trajectory."));

            case ManeuverPhase.EstablishOrbit:
                return Alert(T("Launch and build a stable orbit first."));

            case ManeuverPhase.StabilizeOrbit:
                // StabilizesNow chooses between the urgent instruction to burn now and the general
                // goal.
                return ManeuverSystem.StabilizesNow(plan, active)
                    ? Alert(T("Burn toward MANEUVER now, before periapsis, until the orbit is safe."))
                    : Alert(T("Raise periapsis above the safe altitude."));

            case ManeuverPhase.CorrectApproach:
                // With a guide route whose pending Lagrange burn is a correction, the correction
                // marker is named; otherwise a missing BurnDirection falls back to a radial-out
                // instruction.
                if (route is { } mid && lag?.Route?.Burn is { Kind: LagrangeBurnKind.Correction })
                    return Info(F("Burn at the \"{0}\" marker until DV reaches 0.", T(ManeuverGuide.CorrectionTitle)));
                return plan.BurnDirection is null
                    ? Alert(T("Burn RADIAL OUT until the path clears the surface."))
                    : Alert(T("Burn toward MANEUVER now until the path clears the surface."));

            case ManeuverPhase.TransferBurn:
                // IsCorrection decides whether the burn marker is named by the correction title or
                // by the plain "Burn here" label.
                return ManeuverGuide.IsCorrection(world, plan)
                    ? Info(F("Burn at the \"{0}\" marker until DV reaches 0.", T(ManeuverGuide.CorrectionTitle)))
                    : Info(T("Burn at the \"Burn here\" marker until DV reaches 0."));

            case ManeuverPhase.GravityAssistPeriapsisBurn:
                return ManeuverGuide.IsCorrection(world, plan)
                    ? Info(F("Burn at the \"{0}\" marker until DV reaches 0.", T(ManeuverGuide.CorrectionTitle)))
                    : None;

            case ManeuverPhase.AimForStellarSoi:
                // Advice appears only when a stellar departure exists and is off course; a null
                // departure gives None.
                return world.StellarDeparture is { IsOnCourse: false }
                    ? Info(T("Burn at the \"Burn here\" marker until DV reaches 0."))
                    : None;

            case ManeuverPhase.ClosestPass:
                return Info(F(
                    "Burn in short taps until the \"Closest\" marker shows a pass under {0}.",
                    MatchRange));

            case ManeuverPhase.MatchVelocity:
                // With a route, a null Lagrange state counts as not approaching. Without one,
                // burning starts once the velocity-match encounter time has been reached.
                var matching = route is not null
                    ? lag?.Approaching == true
                    : world.Transfer?.VelocityMatch is { } match && match.EncounterTime <= world.EvalTime;
                return Info(matching ? T("Burn until DV reaches 0.") : T("Coast to the \"Match velocity\" marker."));

            case ManeuverPhase.InterceptCraft:
            case ManeuverPhase.BrakeForCraft:
                return Info(T("Burn until DV reaches 0."));

            case ManeuverPhase.CoastToCraft:
                return Info(T("Coast to the closest pass."));

            case ManeuverPhase.Encounter:
                return Info(
                    world.GravityAssistStage == GravityAssistStage.AwaitingEncounter &&
                        plan.ActiveStep?.Kind == ManeuverStepKind.FlybyBody
                        ? T("Coast through the flyby; do not capture.")
                        : T("No burn needed: coast into the target's SOI."));

            case ManeuverPhase.GravityAssistCoast:
                // The == false test means an unconfirmed (null) final encounter does not raise the
                // alert. The destination name falls back to the raw body id when the body has no
                // display name.
                return world.GravityAssistStage == GravityAssistStage.InsideFlyby &&
                    world.GravityAssistFinalEncounterConfirmed == false
                        ? Alert(F(
                            "This flyby misses {0}. Coast through it; the route is planned again after it.",
                            plan.FinalBodyId is null
                                ? T("the destination")
                                : world.SolarSystem.TryById(plan.FinalBodyId)?.DisplayName ??
                                    plan.FinalBodyId))
                        : Info(T("Coast through the flyby; do not capture."));

            case ManeuverPhase.LeaveSoi:
                return Info(T("No burn needed: coast out of this SOI."));

            case ManeuverPhase.EnterOrbit:
                // CapturesNow separates "burn immediately" from "burn at the marker".
                return ManeuverSystem.CapturesNow(world, plan, active)
                    ? Alert(T("Burn RETROGRADE now to capture before leaving the SOI."))
                    : Info(T("Burn RETROGRADE at the \"Burn here\" marker to capture."));

            case ManeuverPhase.TightenOrbit:
                return Info(T("Burn RETROGRADE at the \"Burn here\" marker to shrink the orbit."));

            case ManeuverPhase.Decelerate:
                return Info(T("Burn RETROGRADE to slow down, then land gently."));

            case ManeuverPhase.Deorbit:
                return Info(T("Burn RETROGRADE until the path dips toward the surface marker."));

            case ManeuverPhase.SurfaceApproach:
            case ManeuverPhase.SurfaceTraverse:
                return Info(T(phase == ManeuverPhase.SurfaceApproach
                    ? "Keep the vertical speed low and touch down near the target."
                    : "Move across the surface toward the target."));

            case ManeuverPhase.FinalApproach:
                // A route to a point uses the Lagrange RCS text, raised to Alert while holding.
                // The interstellar check is guarded by the vessel count because it reads the
                // active vessel id.
                return route is { Point: not null }
                    ? Make(
                        LagrangeNavigation.RcsAdvice(world, plan),
                        lag?.Holding == true ? NavAdviceTone.Alert : NavAdviceTone.Info)
                        : world.Vessels.Count > 0 && world.Galaxy.IsInterstellar(world.ActiveVesselId)
                            ? Info(T("Drift in on MANEUVER, then dock with RCS."))
                            : Info(T("Use RCS for final approach."));

            case ManeuverPhase.Arrived:
                return Info(route is { Point: not null }
                    ? T("Holding at the point.")
                    : T("Destination reached."));

            case ManeuverPhase.TargetUnavailable:
                return Alert(T("Target currently unavailable."));

            case ManeuverPhase.ReturnToInterstellarCourse:
                return Info(T("Burn until the line crosses the target's stellar SOI."));

            // NoRoute with a route present falls through to the default case and yields None.
            case ManeuverPhase.NoRoute when route is null:
                // The guide has nothing to instruct, but the transfer plan can suggest
                // a shaping burn.
                return ShapingAdvice(world);

            default:
                return None;
        }
    }

    /// <summary>
    /// Every guard returns None. Advice is given only for an elliptic predicted orbit, with no
    /// intercept, velocity match, in-SOI encounter or vessel target, and with a target body that
    /// has a forecast orbit and orbits the shared parent.
    /// </summary>
    private static NavAdvice ShapingAdvice(WorldState world)
    {
        var sol = world.Transfer;
        if (sol is null || !sol.HasPrediction) return None;
        if (world.Vessels.Count == 0) return None;
        var orbit = sol.PredictedOrbit;
        if (orbit is null || !orbit.IsElliptic) return None;

        if (sol.BodyIntercept is not null) return None;  // burn-here tells them
        if (sol.VelocityMatch is not null) return None;
        if (sol.Encounter is { InSoi: true }) return None;
        if (sol.TargetVesselId is not null) return None;
        if (sol.TargetBodyId.Length == 0) return None;
        var target = world.SolarSystem.TryById(sol.TargetBodyId);
        if (target is null) return None;
        var targetOrbit = target.ForecastOrbit;
        if (target.Parent is null || targetOrbit is null) return None;
        if (target.Parent.Id != sol.SharedParentId) return None;

        // The mean of the target's periapsis and apoapsis radii is the orbit's semi-major axis.
        var targetRadius = (targetOrbit.PeriapsisRadius + targetOrbit.ApoapsisRadius) / 2;
        var myAp = orbit.ApoapsisRadius;
        var myPe = orbit.PeriapsisRadius;

        // If AP sits at or beyond the vessel's current SOI, advise lowering it before
        // leaving. Skip when falling toward periapsis.
        var currentBody = world.ActiveVessel.PrimaryBody;
        // Only applies when the current body has a parent; the apsis checks below run only after
        // this check has passed.
        if (currentBody.Parent is { } parent &&
            myAp >= currentBody.SoiRadius &&
            !ManeuverSystem.FallingTowardPeriapsis(world.ActiveVessel))
            return Make(
                T("Burn retrograde now to lower AP before leaving the SOI."),
                NavAdviceTone.Info,
                BurnAdviceMarker.None,
                BurnAdviceDirection.Retrograde);

        // Example: target 150 Gm, tolerance 7.5 Gm, AP 130 Gm, PE 148 Gm gives errAp −20 and errPe
        // −2, so AP is corrected with a prograde burn at PE. With AP 160 and PE 100, PE is larger
        // in error, so the advice is prograde at AP.
        var errAp = myAp - targetRadius;
        var errPe = myPe - targetRadius;
        var tolerance = targetRadius * 0.05;
        var correctAp = Math.Abs(errAp) > Math.Abs(errPe) && Math.Abs(errAp) > tolerance;

        if (correctAp)
        {
            return errAp < 0
                ? Make(
                    T("Burn prograde at PE to raise AP toward target."),
                    NavAdviceTone.Info,
                    BurnAdviceMarker.Periapsis,
                    BurnAdviceDirection.Prograde)
                : Make(
                    T("Burn retrograde at PE to lower AP toward target."),
                    NavAdviceTone.Info,
                    BurnAdviceMarker.Periapsis,
                    BurnAdviceDirection.Retrograde);
        }

        // There is no "close enough" result: whenever AP is not chosen, PE advice is returned even
        // if both errors are within tolerance.
        return errPe < 0
            ? Make(
                T("Burn prograde at AP to raise PE toward target."),
                NavAdviceTone.Info,
                BurnAdviceMarker.Apoapsis,
                BurnAdviceDirection.Prograde)
            : Make(
                T("Burn retrograde at AP to lower PE toward target."),
                NavAdviceTone.Info,
                BurnAdviceMarker.Apoapsis,
                BurnAdviceDirection.Retrograde);
    }

    /// <summary>
    /// The phase test relies on the enum order from ClosestPass to MatchVelocity. It is true only
    /// for a vessel target with no velocity match, body intercept, in-SOI encounter or rendezvous
    /// passes; a null solution gives false.
    /// </summary>
    private static bool SolverCameUpEmpty(TransferSolution? sol, ManeuverPhase phase)
    {
        var transferalgn = phase == ManeuverPhase.TransferBurn ||
            (phase >= ManeuverPhase.ClosestPass && phase <= ManeuverPhase.MatchVelocity);
        return transferalgn
            && sol is { TargetVesselId: not null, VelocityMatch: null, BodyIntercept: null }
            && sol.Encounter is not { InSoi: true }
            && (sol.RendezvousPasses is null || sol.RendezvousPasses.Count == 0);
    }
}
