using GarleZa.Core.Bodies;
using GarleZa.Core.Maths;

namespace GarleZa.Core.Orbit
{
    /// <summary>
    /// None is 0, so default advice carries no direction.
    /// </summary>
    public enum BurnAdviceDirection
    {
        None,
        Prograde,
        Retrograde,
        MatchTargetDirection,
    }

    public enum BurnAdviceMarker
    {
        None,
        Periapsis,
        Apoapsis,
    }

    public enum GravityAssistEffect
    {
        Accelerating,
        Braking,
    }

    /// <summary>
    /// Browser-local state for the gravity-assist flight aid. Nothing reaches
    /// another player or the authoritative simulation.
    /// </summary>
    public enum GravityAssistSearchStatus
    {
        None,
        Searching,
        NoAdvantage,
        Available,
        Completed,
        AwaitingStableOrbit,
        Unfinished,
    }

    public enum GravityAssistStage
    {
        AwaitingEncounter,
        InsideFlyby,
        FlybyCorrectionComplete,
    }

    public interface IBodyNavTargetMarker
    {
        CelestialBody Body { get; }
    }

    public interface IRelativeMotion
    {
        /// <summary>
        /// Returns the offset and its rate for the same t through out parameters, so one call gives
        /// a matched pair instead of two separate calls.
        /// </summary>
        void At(double t, out Vec2D offset, out Vec2D rate);
    }

    internal enum LagrangeBurnKind : byte
    {
        Departure,
        Correction,
    }

    internal enum LagrangePlanMode : byte
    {
        Departure,
        Coast,
    }

    internal enum LagrangeRcsCue
    {
        Push,
        Sideways,
        Coast,
        Brake,
        Stop,
    }

    /// <summary>
    /// Two opposite pairs: Prograde 0 with Retrograde 1, and RadialOut 2 with RadialIn 3.
    /// </summary>
    public enum ManeuverNodeHandle
    {
        Prograde,
        Retrograde,
        RadialOut,
        RadialIn,
    }

    /// <summary>
    /// None is 0, so a default phase means no manoeuvre is in progress. Values are implicit and
    /// LeaveSoi is 34, so inserting a phase above it renumbers every later phase.
    /// </summary>
    public enum ManeuverPhase
    {
        None,
        Planning,
        MatchOrbitDirection,
        RestoreSafeOrbitAfterDirectionMatch,
        CutEngineAfterDirectionMatch,
        CutEngineForDirectionEscape,
        TransferBurn,
        GravityAssistCorrection,
        GravityAssistPeriapsisBurn,
        ClosestPass,
        MatchVelocity,
        Encounter,
        GravityAssistCoast,
        EnterOrbit,
        TightenOrbit,
        Decelerate,
        EstablishOrbit,
        StabilizeOrbit,
        CorrectApproach,
        FinalApproach,
        Deorbit,
        SurfaceApproach,
        SurfaceTraverse,
        Arrived,
        TargetUnavailable,
        NoRoute,
        AimForStellarSoi,
        InterstellarCoast,
        ReturnToInterstellarCourse,
        EnterStellarSoi,
        BrakeForStar,
        InterceptCraft,
        CoastToCraft,
        BrakeForCraft,
        /// <summary>
        /// A chained leg out of the LEAVING body's sphere of influence --
        /// Hohmann off a parking orbit's surface, or just inside a
        /// captured route's last destination -- Planner.GetOrComputeManeuverPlan's
        /// BeginNextLeg arming a pure what-if-SOI-departure seed (not a radius-raise)
        /// exactly like CutEngineAfterDirectionMatch's orbit escape.
        /// </summary>
        LeaveSoi,

        /// <summary>Coasting while a plan is held through its burn (<see cref="ManeuverPlan.HeldForBurn"/>).</summary>
        Coast,

        // Phases the HUD names that no planner of this version enters: the single-action steps
        // of igniting, handing over to the autopilot and turning retrograde.
        Ignite,
        EnableAutopilot,
        ReorientRetrograde,
    }

    /// <summary>
    /// NoTarget is 0, so a fresh status reads as having no target rather than Planning.
    /// </summary>
    public enum ManeuverPlanStatus
    {
        NoTarget,
        Planning,
        Ready,
        NoRoute,
        TargetUnavailable,
        Arrived,
    }

    /// <summary>
    /// One row in <see cref="SpacecraftNavigation.Route"/>. Step 0 is the
    /// settled launch state; each later row is one maneuver leg away.
    /// </summary>
    public enum ManeuverStepKind
    {
        EstablishOrbit,
        TransferToBody,
        FlybyBody,
        CaptureBody,
        Rendezvous,
        SurfaceRendezvous,

        /// <summary>Coast at collision radius of a body with colliders to aim a stellar-SOI parking orbit off of.</summary>
        AimForStellarSoi,
        CorrectInterstellarCourse,
        InterstellarCruise,
        EnterStellarSoi,
    }

    public enum NavAdviceTone
    {
        Info,
        Alert,
    }

    /// <summary>
    /// Ordered from the nearest scale to the farthest. Being byte-backed, it takes one byte per
    /// card.
    /// </summary>
    internal enum NavCardDistanceScale : byte
    {
        Local,
        DeepSpace,
        LightYears,
    }

    internal enum NavCardRowKind : byte
    {
        Direction,
        In,
        DeltaV,
        Distance,
        RelativeSpeed,
        Closing,
        Velocity,
        ShipEta,
        UniverseEta,
        Via,
    }

    public enum TransferKind
    {
        Predicted,
        CrossParent,
        Unreachable,
    }
}
