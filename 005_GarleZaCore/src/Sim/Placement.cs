namespace GarleZa.Core.Sim;

/// <summary>
/// Placed is 0, so a default BesideOutcome reads as a success.
/// </summary>
public enum BesideOutcome
{
    Placed,
    Unreachable,
    NoRoom,
    MovingNoRoom,
    FlyingLow,
}

public enum DepthMountRefusal
{
    NothingSelected,
    NotABooster,
    MissesCore,
    NoFreeGroup,
    StaysAttached,
    NoRoomBeside,
    NoLayer,
}

public enum DepthPosition
{
    Side,
    Front,
    Back,
}

public enum TeleportOutcome
{
    Placed,
    UnknownBody,
    UnknownSite,
    NoSurface,
    Occupied,
    /// <summary>The craft can't be moved now: it is on a journey, or no domain holds it.</summary>
    Unavailable,
}

public enum GrabberAnchorKind
{
    Terrain,
    Vessel,
}
