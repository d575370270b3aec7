namespace GarleZa.Core.Galaxy;

/// <summary>A body's surface gravity class.</summary>
public enum BodyGravity : byte
{
    /// <summary>Low surface gravity.</summary>
    Low = 0,

    /// <summary>Earth-like surface gravity.</summary>
    Earthlike = 1,

    /// <summary>High surface gravity.</summary>
    High = 2,
}
