namespace GarleZa.Core.Colony;

/// <summary>Why a colony launch is refused, so the screen can say the reason rather than do nothing.</summary>
public enum ColonyLaunchRefusal : byte
{
    /// <summary>The launch is allowed.</summary>
    None = 0,

    /// <summary>The site has no launch pad.</summary>
    NoPad = 1,

    /// <summary>The site's pad is not firmly seated on terrain.</summary>
    PadNotLanded = 2,

    /// <summary>The pad's deck is blocked.</summary>
    PadBlocked = 3,

    /// <summary>The site cannot cover the metal the design uses.</summary>
    NotEnoughMetal = 4,

    /// <summary>The site cannot cover the rare metal the design uses.</summary>
    NotEnoughRare = 5,

    /// <summary>The site cannot cover the exotics the design uses.</summary>
    NotEnoughExotic = 6,

    /// <summary>The site cannot cover the fuel the design brings.</summary>
    NotEnoughFuel = 7,

    /// <summary>The site has no housing deck or pad with a free tenancy.</summary>
    NotEnoughHousing = 8,

    /// <summary>Another player has fixed a launch to this pad's moorings.</summary>
    OtherPlayersPad = 9,

    /// <summary>The pad's deck is not level.</summary>
    PadNotLevel = 10,

    /// <summary>The design carries no parts.</summary>
    EmptyDesign = 11,

    /// <summary>The loader has cast off and is crossing the galaxy.</summary>
    CrossingUnderWay = 12,

    /// <summary>An orbital launch named a pad site; it launches from no pad.</summary>
    NotOnPad = 13,
}
