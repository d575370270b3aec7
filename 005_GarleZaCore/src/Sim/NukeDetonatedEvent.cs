using GarleZa.Core.Maths;

namespace GarleZa.Core.Sim;

/// <summary>
///     A detonation happened on a body.
/// </summary>
public sealed class NukeDetonatedEvent : SimEvent
{
    /// <summary>
    /// Position and yield are required alongside the body; the other members may keep their
    /// defaults.
    /// </summary>
    public required string BodyId { get; init; }

    /// <summary>Blast centre in body-local coordinates.</summary>
    public required Vec2D Position { get; init; }

    /// <summary>Total yield in kilotons TNT equivalent.</summary>
    public required double YieldKilotons { get; init; }

    /// <summary>
    /// The bomb vessel for a standalone-bomb burst; null when there is none.
    /// </summary>
    public string? VesselId { get; init; }

    /// <summary>
    /// A conventional (non-nuclear) blast.
    /// </summary>
    public bool Conventional { get; init; }

    public bool Replicated { get; init; }

    /// <summary>
    /// Scale applied to the blast's impulse; 1 is unscaled.
    /// </summary>
    public double ImpulseScale { get; init; } = 1.0;
}

/// <summary>
///     Terrain restoration completed on the given bodies.
/// </summary>
public sealed class TerrainRestoredEvent : SimEvent
{
    /// <summary>
    /// One event can name several bodies.
    /// </summary>
    public required string[] BodyIds { get; init; }

    public bool Replicated { get; init; }
}
