using System.Collections.Generic;

using GarleZa.Core.Bodies;
using GarleZa.Core.Maths;

namespace GarleZa.Core.Orbit;

public sealed class ManeuverPlan
{
    public string ActiveVesselId { get; }

    public string FinalBodyId { get; }

    public string FinalVesselId { get; }

    public string? FinalStarSystemId { get; }

    public string? FinalStarObjectId { get; }

    public CelestialBody? DestinationBody { get; private set; }

    public string? DestinationBodyId => DestinationBody?.Id;

    public IReadOnlyList<ManeuverStep> Steps { get; }

    /// <summary>
    /// The first step is the one being executed; an empty plan has no active step.
    /// </summary>
    public ManeuverStep? ActiveStep => Steps.Count == 0 ? null : Steps[0];

    /// <summary>The body when the current move is a hover or a transfer.</summary>
    public string? PlanningTargetBodyId { get; }

    /// <summary>The vessel when the current move is a rendezvous.</summary>
    public string? PlanningTargetVesselId { get; }

    /// <summary>
    /// What the autopilot is doing at the current node.
    /// </summary>
    public ManeuverPhase NextMove { get; }

    /// <summary>
    /// Alias of NextMove.
    /// </summary>
    public ManeuverPhase Phase => NextMove;

    public ManeuverPlanStatus Status { get; }

    public string? Warning { get; }

    public Vec2D? BurnDirection { get; }

    public BurnObjective Objective { get; }

    /// <summary>Planned speed change of the leg the autopilot is executing (null for inertial legs and empty plans).</summary>
    public double? RemainingDeltaV { get; }

    internal BodyInterceptPrediction? DeltaVSource { get; }
    internal bool TracksLiveDeltaV { get; }

    internal bool HeldThroughBurn { get; }

    internal ManeuverPlan(string activeVesselId, string finalBodyId, string finalVesselId,
        CelestialBody? destinationBody, IReadOnlyList<ManeuverStep> steps, ManeuverPhase phase,
        ManeuverPlanStatus status, string? warning, Vec2D? burnDirection,
        BurnObjective objective = default, double? remainingDeltaV = null,
        BodyInterceptPrediction? deltaVSource = null, bool tracksLiveDeltaV = false,
        ManeuverPlan? reuseStepsFrom = null, string? finalStarSystemId = null,
        string? finalStarObjectId = null, bool heldThroughBurn = false)
    {
        ActiveVesselId = activeVesselId;
        FinalBodyId = finalBodyId;
        FinalVesselId = finalVesselId;
        FinalStarSystemId = finalStarSystemId;
        FinalStarObjectId = finalStarObjectId;
        DestinationBody = destinationBody;
        // A plan rebuilt while the craft still owes the same moves is the same plan
        // planner-wise: share its step list instance instead of copying it. Some
        // callers already compare step lists by reference as cheap change tests,
        // which a freshly copied list would defeat.
        if (reuseStepsFrom != null && SameSteps(reuseStepsFrom.Steps, steps)) {
            Steps = reuseStepsFrom.Steps;
        } else {
            // Copied into a private array so later changes to the caller's list cannot alter the
            // plan.
            ManeuverStep[] stepArray = new ManeuverStep[steps.Count];
            for (int i = 0; i < steps.Count; i++) {
                stepArray[i] = steps[i];
            }
            Steps = System.Array.AsReadOnly(stepArray);
        }

        var active = Steps.Count == 0 ? null : Steps[0];
        // While coasting to a waypoint neither planning target is set. Otherwise at most one is: a
        // vessel for a rendezvous, or a body for a hover or transfer outside a gravity-assist
        // coast.
        bool endsInWaypointCoast = phase is ManeuverPhase.FinalApproach or ManeuverPhase.EnterOrbit;
        if (!endsInWaypointCoast && active?.Kind == ManeuverStepKind.Rendezvous)
        {
            PlanningTargetVesselId = active.TargetVesselId;
        }
        else if (!endsInWaypointCoast && phase != ManeuverPhase.GravityAssistCoast && active?.Kind
                     is ManeuverStepKind.EstablishOrbit or ManeuverStepKind.TransferToBody)
        {
            PlanningTargetBodyId = active.BodyId;
        }

        NextMove = phase;
        Status = status;
        Warning = warning;
        BurnDirection = burnDirection;
        Objective = objective;
        RemainingDeltaV = remainingDeltaV;
        DeltaVSource = deltaVSource;
        TracksLiveDeltaV = tracksLiveDeltaV;
        HeldThroughBurn = heldThroughBurn;
    }

    // The plan held until the burn is entered; the held copy swaps in only the coast
    // phase and active status - the move list is unchanged, so plan continuity
    // (SameSteps) survives and a swap back to the original on release costs nothing
    // downstream.
    internal ManeuverPlan HeldForBurn()
    {
        // Idempotent: an already held plan is returned as is. The held copy drops warning, burn
        // direction, remaining delta-v and its source, and shares the step list instance through
        // reuseStepsFrom.
        return HeldThroughBurn
            ? this
            : new ManeuverPlan(ActiveVesselId, FinalBodyId, FinalVesselId, DestinationBody, Steps,
                ManeuverPhase.Coast, ManeuverPlanStatus.Ready, null, null, default,
                null, deltaVSource: null, false, reuseStepsFrom: this,
                FinalStarSystemId, FinalStarObjectId, heldThroughBurn: true);
    }

    // Step lists compared by content (kind, body and target vessel of each step), since
    // equal step lists may be rebuilt every frame. Shared by the planner (keeping a
    // published plan instance when its work is the same) and by the flight logic
    // (which keeps its planning state across rebuilds while the basis is the same
    // plan) - one rule for "the plan did not change".
    internal static bool SameSteps(IReadOnlyList<ManeuverStep> a, IReadOnlyList<ManeuverStep> b)
    {
        // Order matters. Only kind, body and target vessel are compared; steps differing in any
        // other field still count as the same.
        if (a.Count != b.Count) {
            return false;
        }

        for (int i = 0; i < a.Count; i++) {
            if (a[i].Kind != b[i].Kind || a[i].BodyId != b[i].BodyId
                || a[i].TargetVesselId != b[i].TargetVesselId) {
                return false;
            }
        }

        return true;
    }

    // The plan against another star system: the destination body is remapped into
    // that system, and the plan is copied only when the mapped body differs.
    internal ManeuverPlan ForSystem(SolarSystem system)
    {
        if (DestinationBody == null) {
            return this;
        }

        // RemapBody returning the same instance means the body already belongs to that system, so
        // no copy is made.
        CelestialBody mapped = system.RemapBody(DestinationBody);
        if (ReferenceEquals(mapped, DestinationBody)) {
            return this;
        }

        // Shallow copy: it shares Steps and every other reference with this plan, and only
        // DestinationBody (and so DestinationBodyId) differs. The constructor is bypassed, so the
        // planning targets are kept as they are.
        var copy = (ManeuverPlan)MemberwiseClone();
        copy.DestinationBody = mapped;
        return copy;
    }
}
