namespace GarleZa.Core.Galaxy;

/// <summary>A body's size class.</summary>
public enum BodySize : byte
{
    /// <summary>A small body.</summary>
    Small = 0,

    /// <summary>A medium body.</summary>
    Medium = 1,

    /// <summary>A large body.</summary>
    Large = 2,

    /// <summary>A giant body.</summary>
    Giant = 3,
}
