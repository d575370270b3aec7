using System.Collections.Generic;
using GarleZa.Core.Maths;

namespace GarleZa.Core.Galaxy;

/// <summary>
/// An appearance-only nebula.
/// </summary>
public sealed record UniverseNebula
{
    /// <summary>
    /// The world id.
    /// </summary>
    public required string Id { get; init; }

    /// <summary>
    /// The name.
    /// </summary>
    public required string Name { get; init; }

    /// <summary>
    /// Where it sits.
    /// </summary>
    public required Vec2D CenterLightYears { get; init; }

    /// <summary>
    /// How large it is.
    /// </summary>
    public required double RadiusLightYears { get; init; }

    /// <summary>
    /// Its dominant color.
    /// </summary>
    public required UniverseColor Color { get; init; }

    /// <summary>
    /// Its layered emission glow.
    /// </summary>
    public required IReadOnlyList<UniverseGlow> Glow { get; init; }

    /// <summary>
    /// Which galaxy it sits in, if any.
    /// </summary>
    public string? GalaxyId { get; init; }
}
