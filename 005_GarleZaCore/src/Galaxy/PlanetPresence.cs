namespace GarleZa.Core.Galaxy;

/// <summary>Whether a planet selector requires, forbids, or ignores a planetary presence.</summary>
public enum PlanetPresence : byte
{
    /// <summary>Ignore this condition.</summary>
    Any = 0,

    /// <summary>Every matched scope must contain a planet.</summary>
    Has = 1,

    /// <summary>Every matched scope must contain no planet.</summary>
    None = 2,
}
