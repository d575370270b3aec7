using GarleZa.Core.Maths;

namespace GarleZa.Core.Sim;

/// <summary>
///     A completed dig carve in a body's terrain.
/// </summary>
public sealed class DigCarvedEvent : SimEvent
{
    public required string BodyId { get; init; }

    /// <summary>
    /// Required like the body, so every carve is tied to a vessel.
    /// </summary>
    public required string VesselId { get; init; }

    /// <summary>
    ///     Body-local point the carve starts at.
    /// </summary>
    public required Vec2D CutStart { get; init; }

    public required Vec2D CutEnd { get; init; }

    public required double Radius { get; init; }

    public required double Depth { get; init; }

    public bool Replicated { get; init; }
}
