using System.Collections.Generic;

namespace GarleZa.Core.Galaxy;

/// <summary>
/// A built, immutable universe.
/// </summary>
public sealed class UniverseLayout
{
    /// <summary>
    /// The inputs that produced it.
    /// </summary>
    public required UniverseSpec Spec { get; init; }

    /// <summary>
    /// The galaxies.
    /// </summary>
    public required IReadOnlyList<UniverseGalaxy> Galaxies { get; init; }

    /// <summary>
    /// The nebulas.
    /// </summary>
    public required IReadOnlyList<UniverseNebula> Nebulae { get; init; }

    /// <summary>
    /// The catalogued stars inside the galaxies.
    /// </summary>
    public required IReadOnlyList<StarSystemDef> Stars { get; init; }
}
