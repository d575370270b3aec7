/*
 * Declares the comm fail-safe choices, the link states a craft's comms can report, and the kinds
 * of node drawn on the comm map.
 */
namespace GarleZa.Core.Sim;

public enum CommFailSafe : byte
{
    None,
    Cut,
    Held,
}

public enum CommLinkStatus : byte
{
    NotNeeded,
    Linked,
    NoDish,
    DishStowed,
    Unpowered,
    NoPath,
}

public enum CommMapNodeKind
{
    Craft,
    Station,
    HomeStar,
}
