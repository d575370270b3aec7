namespace GarleZa.Core.Colony;

/// <summary>Why a tanker meets no station here, so the pilot is told which box never ticked rather than made to guess.</summary>
public enum ColonyRefuelRefusal : byte
{
    /// <summary>The meeting is allowed.</summary>
    None = 0,

    /// <summary>The question named no craft, or one that is not a ship.</summary>
    NoCraft = 1,

    /// <summary>No craft is landed and standing still on this body.</summary>
    NotLanded = 2,

    /// <summary>The craft has no tanks.</summary>
    NoTanks = 3,

    /// <summary>Its tanks are already full.</summary>
    AlreadyFull = 4,

    /// <summary>The craft is not close enough to a station to refuel from it.</summary>
    TooFar = 5,

    /// <summary>The nearest station resting here is another player's, and shares nothing.</summary>
    OtherPlayersCraft = 6,

    /// <summary>The station is standing still, but it holds no fuel to give.</summary>
    NotEnoughFuel = 7,

    /// <summary>The station is this player's, ongoing, and in their timeline: their own instrument answers the question; the filter is for others' data.</summary>
    PrivateTimeline = 8,

    /// <summary>The bodyfilter share gate said no.</summary>
    NoFuelBudget = 9,

    /// <summary>The bodyfilter removal shrank the station after the cap met.</summary>
    OverFuelBudget = 10,
}
