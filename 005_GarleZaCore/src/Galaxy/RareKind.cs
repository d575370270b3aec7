namespace GarleZa.Core.Galaxy;

/// <summary>A small-body's richest interpretation: the lens through which the demo reads a body's composition.</summary>
public enum RareKind
{
    /// <summary>An ordinary moon with no richest reading.</summary>
    None,

    /// <summary>A settlement.</summary>
    City,

    /// <summary>A megastructure artifact.</summary>
    Dyson,

    /// <summary>A high-carbon body.</summary>
    Carbon,

    /// <summary>A metal-rich body.</summary>
    Iron,

    /// <summary>A chthonian-like body.</summary>
    Chthonian,
}
