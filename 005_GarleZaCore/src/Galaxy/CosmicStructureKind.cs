namespace GarleZa.Core.Galaxy;

/// <summary>The kind of cosmic structure a galaxy belongs to.</summary>
public enum CosmicStructureKind
{
    /// <summary>A bound group of galaxies.</summary>
    Group = 0,

    /// <summary>A galaxy cluster.</summary>
    Cluster = 1,

    /// <summary>A sparse attractor.</summary>
    Attractor = 2,

    /// <summary>A supercluster.</summary>
    Supercluster = 3,

    /// <summary>A cosmic void.</summary>
    Void = 4,

    /// <summary>A cosmic filament wall.</summary>
    Wall = 5,
}
