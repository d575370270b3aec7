/*
 * Turns the current maneuver plan into text for the player: a title, a goal sentence, ordered
 * instruction lines with a count of leading context lines, and an optional route summary. Of takes
 * the plan stored on the world or resolves one, then follows one of two paths. When the plan has
 * no steps but a navigation destination exists, the text comes from plan.NextMove, the Lagrange
 * navigation state and that destination. Otherwise it comes from plan.Phase and the active step,
 * and helper methods fill in the title, goal, instruction lines and route. Display names come from
 * the solar system, the galactic catalog or vessel lookups, falling back to raw ids and then to
 * generic localized wording.
 */
using System.Globalization;
using GarleZa.Core.Bodies;
using GarleZa.Core.Galaxy;
using GarleZa.Core.Sim;

namespace GarleZa.Core.Orbit;

/// <summary>
/// Explains the next maneuver-planner burn in player language.
/// The title answers "what do I do?", while the goal answers "why?".
/// </summary>
public static class ManeuverGuide
{
    /// <summary>
    /// Every use in this class passes CorrectionTitle through Loc.T rather than showing it as
    /// stored. The text shown therefore comes from Loc.T each time guidance is built, not once when
    /// the field is set.
    /// </summary>
    internal static readonly string CorrectionTitle = Loc.Mark("Correction");
    internal static readonly string BurnHereTitle = Loc.Mark("Burn here");
    /// <summary>
    /// The invariant culture keeps the number's digits and separators the same whatever the
    /// player's locale: 25.0 with format "0" gives "25 km". The value is quoted in the ClosestPass
    /// goal and in the vessel transfer-burn and ClosestPass instruction lines.
    /// </summary>
    private static readonly string MatchRange = 25.0.ToString("0", CultureInfo.InvariantCulture) + " km";
    /// <summary>
    /// FormatDistanceMetres is given 1e9 metres, so this range uses the same units and style as the
    /// interstellar readout. The CoastToCraft lines quote it as the pass distance at which
    /// "Closest" appears on the map.
    /// </summary>
    private static readonly string ClosestShownRange = InterstellarReadout.FormatDistanceMetres(1e9);
    /// <summary>
    /// Given 2e5 metres, this is quoted in the CoastToCraft and BrakeForCraft lines as the range at
    /// which "Match velocity" takes over.
    /// </summary>
    private static readonly string MatchShownRange = InterstellarReadout.FormatDistanceMetres(2e5);
    /// <summary>
    /// The rate is read once, when the class is first initialized. The "#,0" format adds group
    /// separators, so a rate of 10000 becomes "10,000×".
    /// </summary>
    private static readonly string ThrustWarp = TimeWarp.InterstellarThrustMaxRate
        .ToString("#,0", CultureInfo.InvariantCulture) + "×";
    private static readonly string DriftSpeed = 20.0.ToString("0", CultureInfo.InvariantCulture) + " m/s";
    /// <summary>
    /// "0.##" keeps up to two decimals and drops trailing zeros: 0.05 gives "0.05 c", while 0.5
    /// would give "0.5 c".
    /// </summary>
    private static readonly string ArrivalSpeed = 0.05.ToString("0.##", CultureInfo.InvariantCulture) + " c";

    /// <summary>
    /// Builds a new ManeuverGuidance on each call. In Lines, the warning and orbit-direction
    /// context come first and ContextLineCount says how many lines that is, so a caller can style
    /// context and instructions differently.
    /// </summary>
    public static ManeuverGuidance Of(WorldState world)
    {
        // A plan already stored on the world wins. ManeuverSystem.Resolve runs only when that plan
        // is null.
        var plan = world.ManeuverPlan ?? ManeuverSystem.Resolve(world);
        // With no steps, the guidance is built from the navigation destination instead of a step
        // chain. If NavDestination.For returns null, control falls through to the general path
        // below. There plan.ActiveStep is not required, and every name lookup then falls back to
        // generic wording.
        if (plan.Steps.Count == 0)
        {
            // The active vessel is read only when at least one vessel exists; with an empty vessel
            // list null is passed instead.
            if (NavDestination.For(world, world.Navigation,
                    world.Vessels.Count > 0 ? world.ActiveVessel : null) is { } destination)
            {
                // This label is inserted into the EstablishOrbit and Planning lines of this
                // branch, for example "Calculating the route to the {label}."
                var next = LagrangeNavigation.NounLabel(destination.Noun);
                var lines = new List<string>();
                // Here any non-null warning is added, including an empty or blank one. The general
                // path below skips warnings that are blank.
                if (plan.Warning is not null) lines.Add(plan.Warning);
                // Taken before any instruction line is added, so in this branch the count is
                // always 0 or 1.
                int contextCount = lines.Count;
                // This may be null. Every use below goes through ?. and compares with == true, so
                // missing navigation state reads as not started, not approaching and not holding.
                var navigation = world.Navigation.LagrangeNavigation;
                // The instructions are chosen from plan.NextMove. Each case appends after the
                // optional warning, and the same list becomes Lines.
                switch (plan.NextMove)
                {
                    case ManeuverPhase.TransferBurn:
                        // Before the burn has started the player is told to select Maneuver SAS.
                        // Once BurnStarted is true they are told to keep it selected. The
                        // countdown line below is added in both cases.
                        lines.Add(navigation?.BurnStarted == true
                            ? Loc.T("Keep Maneuver SAS selected while the burn runs.")
                            : Loc.T("Select Maneuver SAS so the craft points along the burn before the \"Burn here\" countdown ends."));
                        lines.Add(Loc.T("Burn when the countdown reaches zero. Throttle down as DV nears zero and cut the engines at zero."));
                        break;
                    case ManeuverPhase.CorrectApproach:
                    {
                        // Only a route burn of kind Correction gets the shared CorrectionLines. A
                        // missing route, a missing burn or any other kind gets the
                        // impact-avoidance line instead.
                        var burn = navigation?.Route?.Burn;
                        if (burn is not null && burn.Kind == LagrangeBurnKind.Correction)
                            lines.AddRange(CorrectionLines);
                        else lines.Add(Loc.T("Point at MANEUVER and burn until the path clears the surface. The route is calculated once the orbit is safe."));
                        break;
                    }
                    case ManeuverPhase.EstablishOrbit:
                        lines.Add(Loc.F("Reach a stable orbit first. The route to the {0} is calculated from that orbit.", next));
                        break;
                    case ManeuverPhase.StabilizeOrbit:
                        // When StabilizesNow is true, the urgent StabilizeNowLines replace the
                        // marker instruction. The break inside the if skips the prograde-at-marker
                        // line below.
                        if (ManeuverSystem.StabilizesNow(plan,
                            world.Vessels.Count > 0 ? world.ActiveVessel : null))
                        {
                            lines.AddRange(StabilizeNowLines);
                            break;
                        }
                        lines.Add(Loc.T("Burn prograde with Maneuver SAS at the \"Burn here\" marker until periapsis is clear of the surface and atmosphere."));
                        break;
                    case ManeuverPhase.EnterOrbit:
                        lines.Add(Loc.T("Burn retrograde with Maneuver SAS at the \"Burn here\" marker to capture into orbit. The route is calculated from that orbit."));
                        break;
                    case ManeuverPhase.MatchVelocity:
                        // The four combinations of IsVessel and Approaching each get their own
                        // text, checked in this order. A vessel target gets the extra
                        // docking-guidance line whether or not it is approaching. An approaching
                        // point gets an RCS hand-off line, and a coasting point gets only the
                        // marker line.
                        if (destination.IsVessel && navigation?.Approaching == true)
                        {
                            lines.Add(Loc.T("DV slows you to a closing speed that falls as you near the target. Select Maneuver SAS and burn until DV reaches 0."));
                            lines.Add(Loc.T("Once you are close and slow, docking guidance takes over."));
                            break;
                        }
                        if (destination.IsVessel)
                        {
                            lines.Add(Loc.T("Coast. At the \"Match velocity\" marker, burn with Maneuver SAS until DV reaches 0."));
                            lines.Add(Loc.T("Once you are close and slow, docking guidance takes over."));
                            break;
                        }
                        if (navigation?.Approaching == true)
                        {
                            lines.Add(Loc.T("DV is your speed relative to the point. Select Maneuver SAS and burn until DV reaches 0."));
                            lines.Add(Loc.T("Throttle down as DV nears zero. The last stretch is then done with RCS."));
                            break;
                        }
                        lines.Add(Loc.T("Coast. At the \"Match velocity\" marker, burn with Maneuver SAS until DV reaches 0."));
                        break;
                    case ManeuverPhase.FinalApproach:
                        // A vessel destination gets the docking lines. A point destination splits
                        // on Holding: drifting away gives the return-with-RCS text, otherwise the
                        // full ring-approach walkthrough.
                        if (destination.IsVessel)
                        {
                            lines.Add(Loc.T("Switch to RCS and keep the closing speed to a few m/s."));
                            lines.Add(Loc.T("Follow the docking arrows in and make contact gently."));
                            break;
                        }
                        if (navigation?.Holding == true)
                        {
                            lines.Add(Loc.T("The craft is drifting away from the point. Bring it back with RCS, as on the way in."));
                            lines.Add(Loc.T("Time warp slows down until the craft is back at the point."));
                            break;
                        }
                        lines.Add(Loc.T("Turn RCS on. In flight view the soft marker is the point and the arrows show how you drift relative to it."));
                        lines.Add(Loc.T("Thrust toward the marker, coast in, then thrust against the arrows to stop inside the ring."));
                        // The format "{0:0}" with 1.0 prints "1", so the arrival rule reads
                        // "slower than 1 m/s".
                        lines.Add(Loc.F("You have arrived when you are inside the ring and slower than {0:0} m/s. Without RCS, short gentle engine burns work too.", 1.0));
                        break;
                    case ManeuverPhase.Encounter:
                        lines.Add(Loc.T("No burn needed; hold this path and warp ahead."));
                        // If the destination has no body, the SOI sentence names the localized
                        // "the target" instead.
                        lines.Add(Loc.F("Once inside {0}'s SOI, the capture maneuver is calculated automatically.",
                            destination.Body(world)?.DisplayName ?? Loc.T("the target")));
                        break;
                    case ManeuverPhase.Arrived:
                        lines.Add(Loc.T("The craft is at the point. It drifts away slowly over time; when it does, HOLD POSITION appears here: bring it back with RCS. Time warp slows down meanwhile."));
                        break;
                    case ManeuverPhase.Planning:
                        lines.Add(Loc.F("Calculating the route to the {0}.", next));
                        break;
                    // Any NextMove not listed above gets a generic change-the-orbit prompt rather
                    // than an empty instruction list.
                    default:
                        lines.Add(Loc.T("Change the orbit or wait, then check the next maneuver."));
                        break;
                }
                // RouteLine stays null because this branch has no step chain to summarize. The
                // goal prefers a Lagrange point, then a body's SOI, then a vessel name, falling
                // back to "the target".
                return new ManeuverGuidance
                {
                    NextMove = plan.NextMove,
                    Title = RouteTitle(world, plan, destination, navigation),
                    Goal = destination.Point is { } point
                        ? Loc.F("Reach {0} and stop beside it.", point.Name(world.SolarSystem))
                        : destination.Body(world) is { } body
                            ? Loc.F("Make your orbit intercept {0}'s sphere of influence (SOI) on a safe pass.",
                                body.DisplayName)
                            : Loc.F("Reach {0} and stop beside it.", destination.Vessel(world)?.Name ?? Loc.T("the target")),
                    Lines = lines,
                    ContextLineCount = contextCount,
                    RouteLine = null,
                };
            }
        }
        // From here the instruction and goal text follow plan.Phase, while TitleFor, RouteSummary
        // and IsCorrection read plan.NextMove.
        var phase = plan.Phase;

        var context = new List<string>();
        // A null, empty or whitespace-only warning adds no context line.
        if (!string.IsNullOrWhiteSpace(plan.Warning))
            context.Add(plan.Warning!);

        // Only the four orbit-direction phases get an extra context line that describes which way
        // the orbits turn, placed after the warning.
        if (phase is ManeuverPhase.MatchOrbitDirection
            or ManeuverPhase.RestoreSafeOrbitAfterDirectionMatch
            or ManeuverPhase.CutEngineAfterDirectionMatch
            or ManeuverPhase.CutEngineForDirectionEscape)
        {
            context.Add(OrbitDirectionSummary(world, plan));
        }

        // Counted before the instructions are appended further down, so it is 0, 1 or 2 and marks
        // where context ends and instructions begin.
        int contextLineCount = context.Count;
        // The names are resolved once and shared by both local functions below, so the
        // instructions and the goal always name the same body and vessel.
        var (bodyName, vesselName, vesselStep) = StepNames(world, plan);
        string? gravityAssistFinal = GravityAssistFinalName(world, plan);
        // This is false whenever the plan has no active vessel id; only then is the galaxy not
        // queried.
        bool betweenStars = plan.ActiveVesselId is { } activeVesselId
            && world.Galaxy.IsInterstellar(activeVesselId);
        // pilot is null when there is no active vessel id or ById finds no vessel. leftBody then
        // falls back to the localized "the current body".
        var pilot = plan.ActiveVesselId is { } pilotId ? world.ById(pilotId) : null;
        string leftBody = pilot?.PrimaryBody.DisplayName ?? Loc.T("the current body");

        // The order of the checks sets their priority: interstellar final approach, a craft coast
        // with no remaining delta-v, leaving an SOI, urgent stabilize, urgent capture, correction,
        // then the per-phase table. For example, a corrective TransferBurn still shows
        // StabilizeNowLines if StabilizesNow is true for it.
        IReadOnlyList<string> InstructionLines()
        {
            if (betweenStars && phase == ManeuverPhase.FinalApproach)
                return DeepSpaceFinalApproachLines(vesselName);
            // A null RemainingDeltaV during CoastToCraft is read as no thrust left, so only the
            // coast-and-watch lines are shown.
            if (phase == ManeuverPhase.CoastToCraft && plan.RemainingDeltaV is null)
                return NoThrustLines;
            if (phase == ManeuverPhase.LeaveSoi) return LeaveSoiLines(leftBody, bodyName);
            // pilot may be null here; both ManeuverSystem checks receive it as is.
            if (ManeuverSystem.StabilizesNow(plan, pilot)) return StabilizeNowLines;
            if (ManeuverSystem.CapturesNow(world, plan, pilot)) return CaptureNowLines;
            // IsCorrection reads plan.NextMove, not the local phase, so it can trigger even when
            // the two differ.
            if (IsCorrection(world, plan)) return CorrectionLines;
            return LinesFor(phase, bodyName, vesselName, vesselStep, gravityAssistFinal);
        }

        // Only two cases are written here: leaving an SOI, and a TransferBurn that IsCorrection
        // marks as a course correction. The corrective text names the vessel for rendezvous steps
        // and the body otherwise. Every other phase uses GoalFor.
        string Goal()
        {
            if (phase == ManeuverPhase.LeaveSoi)
                return Loc.F("Coast out of {0}'s sphere of influence (SOI); the route to {1} continues from beyond it.",
                    leftBody, bodyName);
            if (phase == ManeuverPhase.TransferBurn && IsCorrection(world, plan))
                return vesselStep
                    ? Loc.F("Put the path back on course: after the transfer burn it no longer passes close enough to {0} to match velocity.",
                        vesselName)
                    : Loc.F("Put the path back on course: after the transfer burn it no longer reaches {0}'s sphere of influence (SOI).",
                        bodyName);
            return GoalFor(phase, bodyName, vesselName, vesselStep, gravityAssistFinal);
        }

        // The instruction lines go into the same list as the context, after it, so Lines holds
        // context first and then instructions.
        context.AddRange(InstructionLines());

        return new ManeuverGuidance
        {
            NextMove = phase,
            Title = TitleFor(world, plan),
            Goal = Goal(),
            Lines = context,
            ContextLineCount = contextLineCount,
            RouteLine = RouteSummary(world, plan),
        };
    }

    /// <summary>
    /// Returns the body name, the vessel name and whether the active step targets a vessel. Of
    /// feeds these into LinesFor, GoalFor and its own local text.
    /// </summary>
    private static (string BodyName, string VesselName, bool VesselStep) StepNames(WorldState world, ManeuverPlan plan)
    {
        var active = plan.ActiveStep;
        // For the four interstellar step kinds, BodyId is looked up in the galactic catalog as a
        // star system. The vessel name is generic, and the step never counts as a vessel step.
        if (active?.Kind is ManeuverStepKind.AimForStellarSoi or ManeuverStepKind.CorrectInterstellarCourse
            or ManeuverStepKind.InterstellarCruise or ManeuverStepKind.EnterStellarSoi)
            return (GalacticCatalog.Default.TryById(active!.BodyId)?.Name ?? active.BodyId,
                Loc.T("the target"), false);
        // The fallback chain is solar-system display name, raw BodyId, then the localized "the
        // target body" when there is no active step.
        string body = (active is null ? null : world.SolarSystem.TryById(active.BodyId)?.DisplayName)
            ?? active?.BodyId ?? Loc.T("the target body");
        // A target vessel id that no lookup resolves is shown raw; a step without one uses "the
        // target".
        string vessel = active?.TargetVesselId is not null
            ? world.VesselAnywhere(active.TargetVesselId)?.Name ?? active.TargetVesselId
            : Loc.T("the target");
        // Only Rendezvous and SurfaceRendezvous count as vessel steps. This flag decides between
        // vessel and body wording in LinesFor and GoalFor.
        bool vesselStep = active?.Kind is ManeuverStepKind.Rendezvous or ManeuverStepKind.SurfaceRendezvous;
        return (body, vessel, vesselStep);
    }

    /// <summary>
    /// Returns the final destination's name only while a flyby step is active, a gravity-assist
    /// stage exists on the world and the plan names a final body. A non-null result switches the
    /// TransferBurn and Encounter text to flyby wording.
    /// </summary>
    private static string? GravityAssistFinalName(WorldState world, ManeuverPlan plan)
    {
        if (plan.ActiveStep?.Kind != ManeuverStepKind.FlybyBody
            || world.GravityAssistStage is null
            || plan.FinalBodyId is not { } finalBodyId)
            return null;
        // An id missing from the solar system is shown as the raw id.
        return world.SolarSystem.TryById(finalBodyId)?.DisplayName ?? finalBodyId;
    }

    /// <summary>
    /// Builds the "Route: a → b → …" line for multi-step plans. A plan with zero or one step
    /// returns null, since there is no chain to show.
    /// </summary>
    private static string? RouteSummary(WorldState world, ManeuverPlan plan)
    {
        if (plan.Steps.Count <= 1) return null;
        var names = new List<string>();
        // At most six steps are labelled. With nine steps the line shows six labels followed by a
        // single "…" element.
        int displayedSteps = Math.Min(plan.Steps.Count, 6);
        for (int i = 0; i < displayedSteps; i++)
        {
            var step = plan.Steps[i];
            // Only the step that is the active step by reference receives plan.NextMove. This lets
            // a CaptureBody label name its current sub-phase, while every other step gets null and
            // the generic "orbit at" wording.
            names.Add(StepLabel(world, step,
                ReferenceEquals(step, plan.ActiveStep)
                    ? plan.NextMove : (ManeuverPhase?)null));
        }
        if (plan.Steps.Count > 6) names.Add("…");
        return Loc.F("Route: {0}.", string.Join(" → ", names));
    }

    private static string StepLabel(WorldState world, ManeuverStep step, ManeuverPhase? activePhase)
    {
        // Interstellar kinds below use the galactic catalog instead of this solar-system name.
        string body = world.SolarSystem.TryById(step.BodyId)?.DisplayName ?? step.BodyId;
        var target = step.TargetVesselId is { } targetVesselId
            ? world.VesselAnywhere(targetVesselId) : null;
        // The fallback chain is the found vessel's name, its id, the raw target id, then the
        // localized "target".
        string vessel = target?.Name ?? target?.Id ?? step.TargetVesselId ?? Loc.T("target");
        // Stellar step kinds name star systems through the galactic catalog. Any kind not listed
        // shows just the body name.
        return step.Kind switch
        {
            ManeuverStepKind.AimForStellarSoi => Loc.F("depart toward {0}",
                GalacticCatalog.Default.TryById(step.BodyId)?.Name ?? step.BodyId),
            ManeuverStepKind.CorrectInterstellarCourse => Loc.T("return to the interstellar course"),
            ManeuverStepKind.InterstellarCruise => Loc.F("coast to {0}",
                GalacticCatalog.Default.TryById(step.BodyId)?.Name ?? step.BodyId),
            ManeuverStepKind.EnterStellarSoi => Loc.F("enter {0}",
                GalacticCatalog.Default.TryById(step.BodyId)?.Name ?? step.BodyId),
            ManeuverStepKind.EstablishOrbit => Loc.F("establish orbit at {0}", body),
            ManeuverStepKind.TransferToBody => Loc.F("transfer to {0}", body),
            ManeuverStepKind.FlybyBody => Loc.F("gravity assist at {0}", body),
            ManeuverStepKind.CaptureBody => activePhase switch
            {
                ManeuverPhase.EnterOrbit => Loc.F("capture at {0}", body),
                ManeuverPhase.TightenOrbit => Loc.F("tighten orbit at {0}", body),
                ManeuverPhase.StabilizeOrbit => Loc.F("stabilize orbit at {0}", body),
                ManeuverPhase.CorrectApproach => Loc.F("avoid impact with {0}", body),
                ManeuverPhase.Decelerate => Loc.F("land on {0}", body),
                ManeuverPhase.EstablishOrbit => Loc.F("establish orbit at {0}", body),
                _ => Loc.F("orbit at {0}", body),
            },
            ManeuverStepKind.Rendezvous => Loc.F("rendezvous with {0}", vessel),
            ManeuverStepKind.SurfaceRendezvous => Loc.F("surface approach to {0}", vessel),
            _ => body,
        };
    }

    /// <summary>
    /// Writes the context line for the orbit-direction phases. The three post-burn phases get fixed
    /// sentences. Otherwise it compares the active vessel's turning sense with the target's, and
    /// states as much as it can determine.
    /// </summary>
    private static string OrbitDirectionSummary(WorldState world, ManeuverPlan plan)
    {
        if (plan.NextMove == ManeuverPhase.RestoreSafeOrbitAfterDirectionMatch)
            return Loc.T("Your direction now matches the target, but periapsis is still below the safe altitude.");
        if (plan.NextMove == ManeuverPhase.CutEngineAfterDirectionMatch)
            return Loc.T("The direction change is complete; cut the engine before the trajectory changes further.");
        if (plan.NextMove == ManeuverPhase.CutEngineForDirectionEscape)
            return Loc.T("The direction now matches, but the trajectory is escaping the current system.");
        // Without a vessel or an active step no sense can be computed, so the generic
        // opposite-orbit sentence is returned.
        if (world.Vessels.Count == 0 || plan.ActiveStep == null)
            return Loc.T("Your orbit runs opposite to the target's orbit.");

        var vessel = world.ActiveVessel;
        // The sign of this cross product gives the vessel's turning sense around its primary.
        double spin = vessel.State.Position.Cross(vessel.State.Velocity);
        // A magnitude at or below 1e-6 leaves the sense unknown. That covers motion along the
        // radius, where position and velocity are parallel and the cross product is zero.
        bool? ownProgradeFromState = Math.Abs(spin) > 1e-6 ? spin > 0 : null;
        bool? targetIsPrograde = null;
        var step = plan.ActiveStep;
        if (step.Kind == ManeuverStepKind.Rendezvous && step.TargetVesselId is not null)
        {
            var target = world.ById(step.TargetVesselId);
            // The target vessel's sense is used only when it orbits the same primary as the active
            // vessel; otherwise it stays unknown.
            if (target is not null && ReferenceEquals(target.PrimaryBody, vessel.PrimaryBody))
            {
                // The rail elements are reused only when their parent is the target's primary and
                // their mu equals the world's effective mu. In any other case the elements are
                // rebuilt from the current state with that effective mu.
                var elements = target.Rails is { Parent: { } parent } rails
                        && ReferenceEquals(parent, target.PrimaryBody)
                        && rails.Elements.Mu == world.EffectiveMu(target.PrimaryBody)
                    ? rails.Elements
                    : OrbitSolver.FromStateVector(
                        target.State.Position, target.State.Velocity,
                        world.EffectiveMu(target.PrimaryBody));
                // Null elements leave the target sense unknown.
                targetIsPrograde = elements?.Prograde;
            }
        }
        else if (step.Kind is ManeuverStepKind.TransferToBody or ManeuverStepKind.FlybyBody)
        {
            var target = world.SolarSystem.TryById(step.BodyId);
            // A body target counts only if it directly orbits the vessel's primary; a moon of
            // another planet leaves the sense unknown.
            if (ReferenceEquals(target?.Parent, vessel.PrimaryBody))
                targetIsPrograde = target?.Orbit?.Prograde;
        }

        // Report the on-screen sense so the instruction matches what pilots see.
        string VisualDirection(bool prograde)
            => prograde ? Loc.T("clockwise") : Loc.T("counter-clockwise");

        // When both senses are known, both are named. When only the target's is known, the player
        // is told to continue until the directions match. When the target's is unknown, the
        // generic opposite-orbit sentence is used.
        return ownProgradeFromState is { } own && targetIsPrograde is { } targetSense
            ? Loc.F("Your orbit is {0}; the target is {1}.",
                VisualDirection(own), VisualDirection(targetSense))
            : (targetIsPrograde is { } targetDirection
                ? Loc.F("The target orbits {0}; continue until your direction matches it.",
                    VisualDirection(targetDirection))
                : Loc.T("Your orbit runs opposite to the target's orbit."));
    }

    /// <summary>
    /// Builds the title for the step-based path. The subject is added only when the active step is
    /// an intermediate stop, not the plan's final vessel, body or star system.
    /// </summary>
    private static string TitleFor(WorldState world, ManeuverPlan plan)
    {
        var active = plan.ActiveStep;
        // The id is tried as a solar-system body, then as a galactic star system, then shown raw.
        string? name = active?.BodyId is { } id
            ? world.SolarSystem.TryById(id)?.DisplayName
                ?? GalacticCatalog.Default.TryById(id)?.Name ?? id
            : null;
        string? vessel = active?.TargetVesselId is not null
            ? world.VesselAnywhere(active.TargetVesselId)?.Name ?? active.TargetVesselId : null;
        bool vesselStep = active?.Kind is ManeuverStepKind.Rendezvous
            or ManeuverStepKind.SurfaceRendezvous;
        string? subject = vesselStep ? vessel : name;
        // Each group of step kinds is compared, by ordinal string match, with the final id of its
        // own kind: vessel steps with FinalVesselId, body steps with FinalBodyId, and stellar
        // steps with FinalStarSystemId.
        bool targetIsFinal = active != null
            && ((active.Kind is ManeuverStepKind.Rendezvous or ManeuverStepKind.SurfaceRendezvous
                    && active.TargetVesselId is not null
                    && string.Equals(active.TargetVesselId, plan.FinalVesselId, StringComparison.Ordinal))
                || (active.Kind is ManeuverStepKind.EstablishOrbit or ManeuverStepKind.TransferToBody
                        or ManeuverStepKind.FlybyBody or ManeuverStepKind.CaptureBody
                    && active.BodyId is not null
                    && string.Equals(active.BodyId, plan.FinalBodyId, StringComparison.Ordinal))
                || (active.Kind is ManeuverStepKind.AimForStellarSoi or ManeuverStepKind.CorrectInterstellarCourse
                        or ManeuverStepKind.InterstellarCruise or ManeuverStepKind.EnterStellarSoi
                    && active.BodyId is not null
                    && string.Equals(active.BodyId, plan.FinalStarSystemId, StringComparison.Ordinal)));
        // If the step targets the final destination or has no usable subject, the title names
        // FinalTargetName instead. Planning a rendezvous with the final vessel therefore reads
        // "Calculating route to {final target}…".
        if (plan.NextMove == ManeuverPhase.Planning)
            return CalculatingTitle(targetIsFinal || string.IsNullOrWhiteSpace(subject)
                ? FinalTargetName(world) : subject!);
        // Leaving an SOI is titled with the departing vessel's current primary body. A missing
        // vessel id or vessel gives the plain title.
        if (plan.NextMove == ManeuverPhase.LeaveSoi)
        {
            string? departingVesselId = plan.ActiveVesselId;
            return departingVesselId is null ? BaseTitleFor(ManeuverPhase.LeaveSoi)
                : world.ById(departingVesselId) is { } departingVessel
                    ? TitleWithSubject(ManeuverPhase.LeaveSoi, departingVessel.PrimaryBody.DisplayName)
                    : BaseTitleFor(ManeuverPhase.LeaveSoi);
        }
        // The correction check comes before the phase titles, so a corrective TransferBurn or a
        // periapsis burn shows the correction title.
        if (IsCorrection(world, plan)) return Loc.T(CorrectionTitle);
        string title = BaseTitleFor(plan.NextMove);
        // A transfer burn on a flyby step keeps the plain title without a subject.
        if (plan.NextMove == ManeuverPhase.TransferBurn
            && active?.Kind == ManeuverStepKind.FlybyBody)
            return title;
        // For example, a TransferBurn whose step targets an intermediate body "X" becomes
        // "Transfer burn to X", while the same burn toward the final body stays "Transfer burn".
        return !targetIsFinal && !string.IsNullOrWhiteSpace(subject)
            ? TitleWithSubject(plan.NextMove, subject) : title;
    }

    private static string CalculatingTitle(string name)
        => Loc.F("Calculating route to {0}…", name);

    /// <summary>
    /// The lookup order is Lagrange target, navigation body, navigation vessel, stellar target, and
    /// then the localized "the target".
    /// </summary>
    private static string FinalTargetName(WorldState world)
    {
        if (world.Navigation.LagrangeTarget is { } lagrange) return lagrange.Name(world.SolarSystem);
        if (world.NavTargetBodyId is { } bodyId)
            return world.SolarSystem.TryById(bodyId)?.DisplayName ?? bodyId;
        if (world.NavTargetVesselId is { } vesselId)
            return world.VesselAnywhere(vesselId)?.Name ?? vesselId;
        if (world.StellarTarget is { } stellar)
            return GalacticCatalog.Default.TryById(stellar.StarSystemId)?.Name
                ?? stellar.StarSystemId;
        return Loc.T("the target");
    }

    /// <summary>
    /// Builds the title for the no-step navigation path. The optional body subject is the active
    /// vessel's current primary.
    /// </summary>
    private static string RouteTitle(WorldState world, ManeuverPlan plan, NavDestination destination,
        LagrangeNavigation? navigation)
    {
        // body is null when there are no vessels, which disables the subject arm and leaves the
        // plain title.
        string? body = world.Vessels.Count > 0 ? world.ActiveVessel.PrimaryBody.DisplayName : null;
        // The arms are tried in order. The correction arm must come before the general
        // CorrectApproach arm, or a correction burn would be titled "Avoid impact with …". The
        // Hold position arm applies only to point destinations.
        return plan.NextMove switch
        {
            ManeuverPhase.Planning => CalculatingTitle(FinalTargetName(world)),
            ManeuverPhase.CorrectApproach when navigation?.Route?.Burn is
                { Kind: LagrangeBurnKind.Correction } => Loc.T(CorrectionTitle),
            ManeuverPhase.FinalApproach when destination.Point is not null && navigation?.Holding == true
                => Loc.T("Hold position"),
            ManeuverPhase.CorrectApproach or ManeuverPhase.EnterOrbit or ManeuverPhase.EstablishOrbit
                or ManeuverPhase.StabilizeOrbit
                when body is not null => TitleWithSubject(plan.NextMove, body),
            _ => BaseTitleFor(plan.NextMove),
        };
    }

    /// <summary>
    /// Maps each phase to a title without a subject. GravityAssistPeriapsisBurn shares the
    /// correction title, and any unlisted phase asks the player to select a target.
    /// </summary>
    internal static string BaseTitleFor(ManeuverPhase phase) => phase switch
    {
        ManeuverPhase.Planning => Loc.T("Calculating route"),
        ManeuverPhase.MatchOrbitDirection => Loc.T("Match orbit direction"),
        ManeuverPhase.RestoreSafeOrbitAfterDirectionMatch => Loc.T("Restore safe orbit"),
        ManeuverPhase.CutEngineAfterDirectionMatch => Loc.T("Cut engine · direction matched"),
        ManeuverPhase.CutEngineForDirectionEscape => Loc.T("Cut engine · escape trajectory"),
        ManeuverPhase.TransferBurn => Loc.T("Transfer burn"),
        ManeuverPhase.GravityAssistPeriapsisBurn => Loc.T(CorrectionTitle),
        ManeuverPhase.ClosestPass => Loc.T("Tighten approach"),
        ManeuverPhase.MatchVelocity => Loc.T("Match velocity"),
        ManeuverPhase.Encounter => Loc.T("Encounter"),
        ManeuverPhase.GravityAssistCoast => Loc.T("Gravity assist flyby"),
        ManeuverPhase.EnterOrbit => Loc.T("Capture into orbit"),
        ManeuverPhase.TightenOrbit => Loc.T("Tighten orbit"),
        ManeuverPhase.Decelerate => Loc.T("Slow down to land"),
        ManeuverPhase.EstablishOrbit => Loc.T("Establish orbit"),
        ManeuverPhase.StabilizeOrbit => Loc.T("Stabilize orbit"),
        ManeuverPhase.CorrectApproach => Loc.T("Avoid impact"),
        ManeuverPhase.FinalApproach => Loc.T("Final approach"),
        ManeuverPhase.Deorbit => Loc.T("Deorbit"),
        ManeuverPhase.SurfaceApproach => Loc.T("Surface approach"),
        ManeuverPhase.SurfaceTraverse => Loc.T("Surface traverse"),
        ManeuverPhase.Arrived => Loc.T("Destination reached"),
        ManeuverPhase.TargetUnavailable => Loc.T("Target unavailable"),
        ManeuverPhase.NoRoute => Loc.T("Adjust orbit"),
        ManeuverPhase.AimForStellarSoi => Loc.T("Departure burn"),
        ManeuverPhase.InterstellarCoast => Loc.T("Interstellar coast"),
        ManeuverPhase.ReturnToInterstellarCourse => Loc.T("Return to course"),
        ManeuverPhase.EnterStellarSoi => Loc.T("Enter stellar SOI"),
        ManeuverPhase.BrakeForStar => Loc.T("Brake before the star"),
        ManeuverPhase.InterceptCraft => Loc.T("Intercept burn"),
        ManeuverPhase.CoastToCraft => Loc.T("Coast and refine course"),
        ManeuverPhase.BrakeForCraft => Loc.T("Match velocity"),
        ManeuverPhase.LeaveSoi => Loc.T("Coast out of the SOI"),
        _ => Loc.T("Select a target"),
    };

    /// <summary>
    /// Phases with no subject wording, such as Arrived or the orbit-direction phases, fall back to
    /// BaseTitleFor, so adding a subject never loses the title.
    /// </summary>
    private static string TitleWithSubject(ManeuverPhase phase, string subject) => phase switch
    {
        ManeuverPhase.Planning => Loc.F("Calculating route to {0}", subject),
        ManeuverPhase.TransferBurn => Loc.F("Transfer burn to {0}", subject),
        ManeuverPhase.ClosestPass => Loc.F("Tighten approach to {0}", subject),
        ManeuverPhase.MatchVelocity => Loc.F("Match velocity with {0}", subject),
        ManeuverPhase.Encounter => Loc.F("Encounter with {0}", subject),
        ManeuverPhase.GravityAssistCoast => Loc.F("Gravity assist at {0}", subject),
        ManeuverPhase.EnterOrbit => Loc.F("Capture into {0} orbit", subject),
        ManeuverPhase.TightenOrbit => Loc.F("Tighten orbit around {0}", subject),
        ManeuverPhase.Decelerate => Loc.F("Slow down to land on {0}", subject),
        ManeuverPhase.EstablishOrbit => Loc.F("Establish orbit around {0}", subject),
        ManeuverPhase.StabilizeOrbit => Loc.F("Stabilize orbit around {0}", subject),
        ManeuverPhase.CorrectApproach => Loc.F("Avoid impact with {0}", subject),
        ManeuverPhase.FinalApproach => Loc.F("Final approach to {0}", subject),
        ManeuverPhase.Deorbit => Loc.F("Deorbit toward {0}", subject),
        ManeuverPhase.SurfaceApproach => Loc.F("Surface approach to {0}", subject),
        ManeuverPhase.SurfaceTraverse => Loc.F("Travel across the surface to {0}", subject),
        ManeuverPhase.AimForStellarSoi => Loc.F("Exit toward {0}", subject),
        ManeuverPhase.InterstellarCoast => Loc.F("Coast toward {0}", subject),
        ManeuverPhase.ReturnToInterstellarCourse =>
            Loc.F("Correct course to {0}", subject),
        ManeuverPhase.EnterStellarSoi => Loc.F("Enter {0}'s stellar SOI", subject),
        ManeuverPhase.BrakeForStar => Loc.F("Brake to stop at {0}", subject),
        ManeuverPhase.InterceptCraft => Loc.F("Intercept {0}", subject),
        ManeuverPhase.CoastToCraft => Loc.F("Coast to {0}", subject),
        ManeuverPhase.BrakeForCraft => Loc.F("Match velocity with {0}", subject),
        ManeuverPhase.LeaveSoi => Loc.F("Coast out of {0}'s SOI", subject),
        _ => BaseTitleFor(phase),
    };

    /// <summary>
    /// Gives the "why" sentence for each phase. For TransferBurn the flyby wording wins over the
    /// vessel wording, which wins over the body wording.
    /// </summary>
    private static string GoalFor(ManeuverPhase phase, string body, string vessel, bool vesselStep,
        string? gravityAssistFinal) => phase switch
        {
            ManeuverPhase.Planning => Loc.F("Find a transfer route toward {0}.", vesselStep ? vessel : body),
            ManeuverPhase.MatchOrbitDirection => Loc.F("Reverse your orbit so it circles the same way as {0}'s.", vesselStep ? vessel : body),
            ManeuverPhase.RestoreSafeOrbitAfterDirectionMatch => Loc.T("Finish the direction change with an orbit that stays above the safe altitude."),
            ManeuverPhase.CutEngineAfterDirectionMatch => Loc.T("Stop the burn: your orbit direction now matches the target's."),
            ManeuverPhase.CutEngineForDirectionEscape => Loc.T("Stop the burn: more thrust would throw you out of this system."),
            ManeuverPhase.TransferBurn => gravityAssistFinal is { } finalName
                ? Loc.F("Aim the {0} flyby so its gravity bends the route toward {1}.", body, finalName)
                : vesselStep
                    ? Loc.F("Set up the closest possible fly-by of {0}.", vessel)
                    : Loc.F("Make your orbit intercept {0}'s sphere of influence (SOI).", body),
            ManeuverPhase.GravityAssistPeriapsisBurn => Loc.F(
                "Use {0}'s periapsis to tune the outgoing route toward {1}.",
                body, gravityAssistFinal ?? Loc.T("the final destination")),
            ManeuverPhase.ClosestPass => Loc.F("Bring the predicted pass with {0} below {1}, the closer the better.", vessel, MatchRange),
            ManeuverPhase.MatchVelocity => Loc.F("Cancel your speed relative to {0} at the closest pass, so you arrive beside it instead of flying by.", vessel),
            ManeuverPhase.Encounter => vesselStep
                ? Loc.F("Coast the rest of the way to {0}.", vessel)
                : Loc.F("Coast into {0}'s sphere of influence.", body),
            ManeuverPhase.GravityAssistCoast => Loc.F("Coast past {0}; its gravity bends the route toward the final destination without another burn.", body),
            ManeuverPhase.EnterOrbit => Loc.F("Get captured by {0}: turn this fly-by into a closed orbit.", body),
            ManeuverPhase.TightenOrbit => Loc.F("Shrink your orbit around {0} to a comfortable working size.", body),
            ManeuverPhase.Decelerate => Loc.F("Bleed off enough speed to come down and land on {0}.", body),
            ManeuverPhase.EstablishOrbit => Loc.F("Reach a stable orbit around {0}; every route starts from one.", body),
            ManeuverPhase.StabilizeOrbit => Loc.T("Raise your periapsis to a safe altitude before the route continues."),
            ManeuverPhase.CorrectApproach => Loc.T("Lift the incoming path so it cannot hit the atmosphere or the ground."),
            ManeuverPhase.FinalApproach => Loc.F("Cover the last stretch to {0} slowly and make contact.", vessel),
            ManeuverPhase.Deorbit => Loc.T("Bring your orbit down over the surface target."),
            ManeuverPhase.SurfaceApproach => Loc.T("Touch down as close to the target as you can."),
            ManeuverPhase.SurfaceTraverse => Loc.T("Reach the target across the surface."),
            ManeuverPhase.Arrived => Loc.T("Nothing left to do: you are at the destination."),
            ManeuverPhase.TargetUnavailable => Loc.T("Wait until the target is in a state that can be routed to."),
            ManeuverPhase.NoRoute => Loc.T("Reshape your orbit until a valid transfer appears."),
            ManeuverPhase.AimForStellarSoi => Loc.F(
                "Follow the planned escape trajectory toward {0}.", body),
            ManeuverPhase.InterstellarCoast => Loc.F(
                "Hold the straight trajectory through {0}'s stellar SOI.", body),
            ManeuverPhase.ReturnToInterstellarCourse => Loc.F(
                "Remove the cross-track error before the line misses {0}.", body),
            ManeuverPhase.EnterStellarSoi => Loc.F(
                "Cross into {0}'s stellar SOI and hand off to local navigation.", body),
            ManeuverPhase.BrakeForStar => Loc.F(
                "Slow below {0} before {1}'s stellar SOI, or fly straight through it.",
                ArrivalSpeed, body),
            ManeuverPhase.InterceptCraft => Loc.F("Set a straight path that passes close to {0}. Its own motion is already counted.", vessel),
            ManeuverPhase.CoastToCraft => Loc.F("Close in on {0}, refining your path on the way so the closest pass keeps shrinking.", vessel),
            ManeuverPhase.BrakeForCraft => Loc.F("Your pass is close enough: cancel your speed relative to {0} at its closest point.", vessel),
            _ => Loc.T("Pick a destination to get step-by-step guidance."),
        };

    /// <summary>
    /// Used when the vessel must coast out of its current SOI before the route continues toward the
    /// next body.
    /// </summary>
    private static IReadOnlyList<string> LeaveSoiLines(string leftBody, string next) => new[]
    {
        Loc.T("No burn needed; hold this path and warp ahead."),
        Loc.F("Once outside {0}'s SOI, the next maneuver toward {1} is calculated automatically.", leftBody, next),
    };

    /// <summary>
    /// This is an expression-bodied property, so each access builds a new array and calls Loc
    /// again. It is shared by both paths of Of.
    /// </summary>
    internal static string[] CorrectionLines => new[]
    {
        Loc.F("Warp to the \"{0}\" marker.", Loc.T(CorrectionTitle)),
        Loc.T("There, point in the DIRECTION shown in the target panel and burn until DV reaches 0. An overshoot changes the sign and asks for the opposite burn."),
        Loc.T("Cut the engines and coast on the corrected path."),
    };

    /// <summary>
    /// GravityAssistPeriapsisBurn always counts as a correction. A TransferBurn counts only when
    /// the world's transfer has a body intercept flagged as a course correction, and a null
    /// transfer counts as no correction.
    /// </summary>
    internal static bool IsCorrection(WorldState world, ManeuverPlan plan) => plan.NextMove switch
    {
        ManeuverPhase.GravityAssistPeriapsisBurn => true,
        ManeuverPhase.TransferBurn => world.Transfer?.BodyIntercept is { IsCourseCorrection: true },
        _ => false,
    };

    /// <summary>
    /// Rebuilt on each access. Of shows these lines when ManeuverSystem.StabilizesNow says the
    /// stabilizing burn cannot wait for apoapsis.
    /// </summary>
    private static string[] StabilizeNowLines => new[]
    {
        Loc.T("Burn now: you are already falling toward the low periapsis, and the next apoapsis only comes after it."),
        Loc.T("Point at MANEUVER (prograde, leaning radially out) and burn until the periapsis is safe, then cut the engines: the next move appears."),
    };

    /// <summary>
    /// Rebuilt on each access. Of shows these lines when ManeuverSystem.CapturesNow says the
    /// capture burn is due.
    /// </summary>
    private static string[] CaptureNowLines => new[]
    {
        Loc.T("Burn now: periapsis is already behind you and the path is leaving the SOI."),
        Loc.T("Point RETROGRADE and burn until the dashed path closes into an orbit, then cut the engines."),
    };

    /// <summary>
    /// Shown during CoastToCraft when RemainingDeltaV is null.
    /// </summary>
    private static string[] NoThrustLines => new[]
    {
        Loc.T("No thrust is left: you can only coast."),
        Loc.T("The suggestion in the target panel says how close the pass will be."),
    };

    /// <summary>
    /// Used only for FinalApproach while the active vessel is between stars. It quotes DriftSpeed
    /// and names the target vessel.
    /// </summary>
    private static IReadOnlyList<string> DeepSpaceFinalApproachLines(string vessel) => new[]
    {
        Loc.F("Point at MANEUVER and burn until DV reads near 0 m/s: it sets a drift of {0} toward {1}.",
            DriftSpeed, vessel),
        Loc.T("Coast in, with time warp if it is far. Near the target MANEUVER asks for small brakes, so you arrive slowly."),
        Loc.T("Switch to RCS for the last meters and follow the docking arrows to make contact."),
    };

    /// <summary>
    /// The arms are checked from top to bottom, so guarded arms come before the unguarded arm of
    /// the same phase. For TransferBurn a vessel step wins over a gravity-assist final, while for
    /// Encounter the gravity-assist final wins over a vessel step. Any unlisted phase asks the
    /// player to choose a target.
    /// </summary>
    private static IReadOnlyList<string> LinesFor(ManeuverPhase phase, string body, string vessel, bool vesselStep, string? gravityAssistFinal) => phase switch
    {
        ManeuverPhase.Planning => new[]
        {
            Loc.T("No action needed; coast while the route is calculated."),
            Loc.T("The next burn marker appears on the map automatically."),
        },
        ManeuverPhase.MatchOrbitDirection => new[]
        {
            Loc.T("Warp to apoapsis (AP): you move slowest there, so reversing costs the least fuel."),
            Loc.T("Point the ship at the MANEUVER dot and ignite the engines. Your speed drops through zero and builds up the other way; keep burning when NEXT MOVE changes to Restore safe orbit."),
        },
        ManeuverPhase.RestoreSafeOrbitAfterDirectionMatch => new[]
        {
            Loc.T("Keep pointing at MANEUVER and continue the same burn."),
            Loc.T("Cut the engines only when NEXT MOVE says Cut engine; that means periapsis is safe."),
        },
        ManeuverPhase.CutEngineAfterDirectionMatch => new[]
        {
            Loc.T("Cut the main engine now."),
            Loc.T("Coast while the next maneuver is calculated."),
        },
        ManeuverPhase.CutEngineForDirectionEscape => new[]
        {
            Loc.T("Cut the main engine now; every extra second of thrust widens the escape."),
            Loc.T("Then follow the capture or approach-correction move that appears."),
        },
        ManeuverPhase.TransferBurn when vesselStep => new[]
        {
            Loc.T("Wait for the burn: tap the \"Burn here\" marker on the map and warp to it."),
            Loc.T("At the marker, point the ship in the DIRECTION shown in the target panel and ignite the engines."),
            Loc.F("Burn until the \"Closest\" marker appears: the pass is within {0}. Ease the throttle down near the end so you don't overshoot.", MatchRange),
            Loc.T("Cut the engines and coast to the pass; \"Match velocity\" is the next maneuver."),
        },
        ManeuverPhase.TransferBurn when gravityAssistFinal is { } finalName => new[]
        {
            Loc.T("Wait for the launch window: tap the \"Burn here\" marker on the map and warp to it."),
            Loc.T("At the marker, point the ship in the DIRECTION shown in the target panel and ignite the engines."),
            Loc.F("Match your live orbit to the complete dashed route as closely as possible, through the \"Flyby aim\" at {0}. Ease the throttle down near the end.", body),
            Loc.F("Cut the engines once your path enters {0}'s SOI. Any remaining error is corrected, only if necessary, with a correction burn at periapsis (PE) inside that SOI.", body),
            Loc.F("If the live path already encounters {0}, the {1} flyby stays completely unpowered.", finalName, body),
        },
        ManeuverPhase.TransferBurn => new[]
        {
            Loc.T("Wait for the launch window: tap the \"Burn here\" marker on the map and warp to it."),
            Loc.T("At the marker, point the ship in the DIRECTION shown in the target panel and ignite the engines."),
            Loc.F("Keep burning until the dashed path reaches {0}. Ease the throttle down near the end; pushing slowly keeps you from overshooting.", body),
            Loc.F("Cut the engines and coast to the encounter with {0}.", body),
        },
        ManeuverPhase.ClosestPass => new[]
        {
            Loc.F("Watch the \"Closest\" marker while you fire short, gentle taps; stop when it shows a pass within {0}.", MatchRange),
            Loc.T("Cut the engines and coast; \"Match velocity\" comes next."),
        },
        ManeuverPhase.MatchVelocity => new[]
        {
            Loc.T("Warp to the \"Match velocity\" marker at the closest approach."),
            Loc.T("Point at MANEUVER and burn until DV reaches 0, then cut the engines."),
            Loc.T("Finish with RCS and the docking arrows for the final approach."),
        },
        ManeuverPhase.Encounter when gravityAssistFinal is { } finalName => new[]
        {
            Loc.T("No burn needed; hold this path and warp ahead."),
            Loc.F("Coast through {0}'s SOI without capturing: its gravity bends the route toward {1}.", body, finalName),
        },
        ManeuverPhase.Encounter when vesselStep => new[]
        {
            Loc.T("No burn needed; hold this path and warp ahead."),
            Loc.T("The next maneuver appears as you close in."),
        },
        ManeuverPhase.Encounter => new[]
        {
            Loc.T("No burn needed; hold this path and warp ahead."),
            Loc.F("Once inside {0}'s SOI, the capture maneuver is calculated automatically.", body),
        },
        ManeuverPhase.GravityAssistCoast => new[]
        {
            Loc.T("Do not capture and do not burn; stay on the dashed path."),
            Loc.F("Coast through {0}'s closest approach and back out of its SOI. Guidance then continues to the final target.", body),
        },
        ManeuverPhase.EnterOrbit => new[]
        {
            Loc.T("Warp to the \"Burn here\" marker near periapsis; the capture burn happens there."),
            Loc.T("Point RETROGRADE and burn until the dashed path closes into an orbit, then cut the engines."),
        },
        ManeuverPhase.TightenOrbit => new[]
        {
            Loc.T("Warp to the \"Burn here\" marker at periapsis."),
            Loc.T("Point RETROGRADE and brake in short taps until the orbit is the size you want, then cut the engines."),
        },
        ManeuverPhase.Decelerate => new[]
        {
            Loc.T("Point RETROGRADE and burn to kill your speed for a controlled descent."),
            Loc.T("Deploy the landing legs and touch down gently."),
        },
        ManeuverPhase.EstablishOrbit => new[]
        {
            Loc.T("Launch (or climb) above the atmosphere and terrain."),
            Loc.T("Tip over and burn prograde until the orbit closes all the way around; guidance advances once it is safe."),
        },
        ManeuverPhase.StabilizeOrbit => new[]
        {
            Loc.T("Warp to apoapsis (AP)."),
            Loc.T("Point PROGRADE and burn until periapsis rises above the safe altitude, then cut the engines."),
        },
        ManeuverPhase.CorrectApproach => new[]
        {
            Loc.T("Point at MANEUVER and burn now: a small burn far out beats a big one close in."),
            Loc.T("Cut the engines once periapsis clears the safe altitude; the normal capture burn then appears."),
        },
        ManeuverPhase.FinalApproach => new[]
        {
            Loc.T("Switch to RCS and keep the closing speed to a few m/s."),
            Loc.T("Follow the docking arrows in and make contact gently."),
        },
        ManeuverPhase.Deorbit => new[]
        {
            Loc.T("Point RETROGRADE and burn until the path dips toward the surface marker."),
            Loc.T("Guidance switches to the descent once you are coming down."),
        },
        ManeuverPhase.SurfaceApproach => new[]
        {
            Loc.T("Keep vertical speed under control on the way down."),
            Loc.T("Point RETROGRADE to brake and set down near the marker."),
        },
        ManeuverPhase.SurfaceTraverse => new[]
        {
            Loc.T("Drive, hop, or walk toward the target marker."),
        },
        ManeuverPhase.Arrived => new[]
        {
            Loc.T("You have reached the selected destination."),
        },
        ManeuverPhase.TargetUnavailable => new[]
        {
            Loc.T("The target cannot be routed to in its current state."),
            Loc.T("Try again after it reaches a stable orbit or stops on the surface."),
        },
        ManeuverPhase.NoRoute => new[]
        {
            Loc.T("No valid transfer exists from the current orbit."),
            Loc.T("Follow the suggestion in the target panel; the \"Burn here\" marker returns when a route opens."),
        },
        ManeuverPhase.AimForStellarSoi => new[]
        {
            Loc.T("Warp to the marked point on your orbit and point at MANEUVER."),
            Loc.T("Burn until the live trajectory follows the dashed departure path; then cut the engine and coast across the stellar SOI."),
        },
        ManeuverPhase.InterstellarCoast => new[]
        {
            Loc.T("Cut the engines and keep the fading straight line inside the target stellar SOI."),
            Loc.T("Time warp may be used normally; coast propagation is analytic."),
        },
        ManeuverPhase.ReturnToInterstellarCourse => new[]
        {
            Loc.T("Point at MANEUVER and make a small correction burn."),
            Loc.T("Stop when the straight trajectory crosses the target stellar SOI."),
        },
        ManeuverPhase.EnterStellarSoi => new[]
        {
            Loc.T("Coast across the stellar SOI boundary."),
            Loc.T("The map switches to the destination system automatically."),
        },
        ManeuverPhase.BrakeForStar => new[]
        {
            Loc.T("Point RETROGRADE and burn at full throttle."),
            Loc.F("Keep burning until your speed is below {0}; time warp can stay on.",
                ArrivalSpeed),
        },
        ManeuverPhase.InterceptCraft => new[]
        {
            Loc.T("Point at MANEUVER and burn until DV reads near 0 m/s."),
            Loc.T("Time warp can stay on: the engine is cut when the burn is done."),
            Loc.T("No aim from this far is exact. This burn comes back a few times as smaller corrections, each one sharper as you close in."),
            Loc.T("The last burn is the brake at the closest pass."),
        },
        ManeuverPhase.CoastToCraft => new[]
        {
            Loc.T("The trajectory is adjusted a little at a time: the same small aiming error misses by less the closer you get."),
            Loc.T("MANEUVER always points at the trim that sharpens the pass, and DV shows its size. Burn it briefly whenever you like; with time warp on, the engine is cut when it is done."),
            Loc.F("When a correction is due, warp faster than {0} comes down to {1}, where you can burn it; the engine is cut by itself when it is done.", ThrustWarp, ThrustWarp),
            Loc.F("On the map, \"Closest\" appears once the pass is within {0}. Within {1} it becomes \"Match velocity\", the point where the brake starts.", ClosestShownRange, MatchShownRange),
        },
        ManeuverPhase.BrakeForCraft => new[]
        {
            Loc.T("No more corrections are needed: warp to the \"Match velocity\" marker on the map. Warp stops a minute before the brake, and again when it is due."),
            Loc.T("MANEUVER already points against your motion relative to the target and DV shows the whole brake: a correction burn still running is cut when the pass comes this close."),
            Loc.T("When the brake is due, point at MANEUVER and burn at full throttle. Time warp can stay on: the engine is cut at the lowest relative speed."),
            Loc.F("Late for it? Brake anyway: past the closest point it stays the move while you are within {0}.", MatchShownRange),
            Loc.T("The final approach then drifts you the rest of the way in."),
        },
        _ => new[]
        {
            Loc.T("Tap a planet, moon, or ship on the map and choose NAVIGATE."),
            Loc.T("Burn-by-burn instructions will then appear here and on the map."),
        },
    };
}
