/*
 * Holds the vocabulary for astronauts outside a craft: reasons boarding is blocked, build
 * operations, and refusals a build can return. It also covers inventory limit kinds, flag-planting
 * refusals, craft events a nearby listener can hear, and the state of a thrown rock. The types are
 * plain enums and one mutable struct with no behaviour. Two of the enums are byte-backed, so their
 * values must stay within 0 to 255.
 */
using GarleZa.Core.Maths;

namespace GarleZa.Core.Sim;

public enum EvaBoardBlockReason
{
    NoFreeSeat,
    NoCabin,
    NoPower,
    HatchBlocked,
    OutOfSync,
    NoRoomForBag,
}

public enum EvaBuildOp : byte
{
    /// <summary>
    /// Numbering starts at 1, so the default value 0 names no operation and can't be mistaken for
    /// Take; Place is 2 and PlaceGround is 12.
    /// </summary>
    Take = 1,
    Place,
    Move,
    Drop,
    Store,
    Retrieve,
    Conjure,
    Weld,
    Repack,
    Toggle,
    PlaceLoose,
    PlaceGround,
}

/// <summary>
/// None is 0, the default, so a fresh value means no refusal; the 78 members run from 0 to 77 and
/// stay within the byte range.
/// </summary>
public enum EvaBuildRefusal : byte
{
    None,
    NoSuit,
    BagFull,
    TooBig,
    TooHeavy,
    TooMuchMass,
    OutOfReach,
    NotEditable,
    OtherPlayersCraft,
    CrewAboard,
    HoldsCraftTogether,
    BuilderOnly,
    EngineRunning,
    SealedInShell,
    MovingTooFast,
    Overlaps,
    NotAttached,
    NoSuchItem,
    NoSuchPart,
    NotHere,
    StorageFull,
    PrivateTimeline,
    Docked,
    ParachuteUsed,
    DrillRunning,
    StorageNotEmpty,
    InTheGround,
    InTheWay,
    NoRoom,
    InFlight,
    HeldByGrabber,
    NaturalObject,
    BetweenStars,
    NoCheat,
    NoStorage,
    RopeTied,
    ControlledFrom,
    FuelWouldSpill,
    LastPart,
    WouldPushIntoCraft,
    NotEnoughMetal,
    NotEnoughRare,
    NotEnoughExotic,
    NotEnoughFuel,
    PlanFull,
    NotWeldable,
    NotResearched,
    NoGround,
    NothingToRecover,
    NeedsMoreHands,
    AlreadyPacked,
    GroundTooUneven,
    OnUnfitPlannedPart,
    NoSuchCraft,
    GroundBulges,
    PadNotLevel,
    SuitMoving,
    LockedCraft,
    HandDeployOnly,
    CraftChanged,
    InvalidGeometry,
    InvalidBuildPose,
    RopeEndsFree,
    EvaActionInvalid,
    OverlapsSuit,
    PushedIntoSurface,
    OrientationOutOfReach,
    ImportGroupInvalid,
    StagingUnavailable,
    MissingPart,
    NotYourSuit,
    VesselDockingLocked,
    OversizedDraft,
    CraftLimitExceeded,
    DraftOriginalStale,
    PartLocked,
    LimitReached,
    PersistenceClaimChanged,
}

public enum InventoryLimits : byte
{
    Suit,
    SuitUnlimited,
    Cabin,
}

public enum FlagPlantRefusal
{
    None,
    NotOnGround,
    Water,
    NoSurface,
    BetweenStars,
}

public enum CraftHeardKind
{
    Docked,
    Undocked,
    ParachuteReefed,
    ParachuteFull,
    ParachuteCut,
    ParachuteRefused,
    EvaExited,
    FlagPlanted,
    FlagRefused,
    CargoBayOpening,
    CargoBayClosing,
    BombRefused,
}

/// <summary>
/// ThrownRock is a mutable struct, so each assignment copies the sample, positions and age;
/// changing one copy leaves the others unchanged.
/// </summary>
public struct ThrownRock
{
    public RockSample Sample;
    public string BodyId;
    public Vec2D Position;
    public Vec2D Velocity;
    public double AgeSeconds;
}
