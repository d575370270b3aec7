/*
 * Groups enums about vessel motion and time warp: explosion sound kinds, warp limit flags, burn
 * and clamp reasons, auto-slow causes and reasons integration is forced. It also defines a flags
 * set of thrust sources. Except for the thrust flags, members number upward from 0 in declaration
 * order.
 */
namespace GarleZa.Core.Sim;

public enum VesselExplosionSoundKind
{
    Thing,
    FueledTankAtmosphere,
    FueledTankVacuum,
    ThingVacuum,
    Underwater,
    // Bursts of a destroyed craft and of a crew cabin, which the world sound queue leaves out;
    // nothing in this version raises them.
    DestroyedBurst,
    CrewInnerBurst,
}

public enum WarpLimitFlag
{
    Thrusting,
    NearSurface,
    InAtmosphere,
    NumericIntegration,
    Perturbation,
    DegenerateOrbit,
    LowOxygen,
    BelowTimewarpRadius,
    ProgramWait,
}

public enum BurnWarpLimit
{
    None,
    Vacuum,
    Surface,
    Automation,
    CraftPhysics,
    NearbyCraft,
    Drill,
    Formation,
    Sail,
}

public enum TimeWarpClampReason
{
    None,
    Surface,
    Atmosphere,
    Numeric,
    Thrust,
    RailsWarpGated,
    BodyDynamics,
    BodyApproach,
}

public enum WarpAutoSlowCause
{
    None,
    Cap,
    BodyBurn,
    SoiEntry,
    Hazard,
    AtmosphereEntry,
    BrakePoint,
    BrakeDone,
    LowestSpeed,
    BurnDone,
    CrewWaking,
}

public enum ForcedIntegrationCause
{
    None,
    InvalidState,
    Tethered,
    NoGravity,
    DegenerateOrbit,
    JointMoving,
    ServoMoving,
    Thrust,
    PilotInput,
    ClimbingLadder,
    Parachute,
    WheelsOnHull,
    Atmosphere,
    Water,
    NearSurface,
}

/// <summary>
/// Rocket, Ion and Propeller take separate bits 1, 2 and 4. NonPropeller is 3 and Any is 7, so Any
/// with Propeller masked out equals NonPropeller, and a check like (value &amp; Ion) != 0 also
/// matches both composites.
/// </summary>
[System.Flags]
public enum ThrustSourceClass
{
    None = 0,
    Rocket = 1,
    Ion = 2,
    Propeller = 4,
    NonPropeller = Rocket | Ion,
    Any = Rocket | Ion | Propeller,
}
