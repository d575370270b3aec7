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
}

public enum GrabberAnchorKind
{
    Terrain,
    Vessel,
}
