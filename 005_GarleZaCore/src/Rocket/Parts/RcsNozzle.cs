/*
 * Holds one nozzle's position, thrust direction and maximum thrust, each required and fixed after
 * initialisation.
 */
using GarleZa.Core.Maths;

namespace GarleZa.Core.Rocket.Parts;

public sealed class RcsNozzle
{
    public required Vec2D Position { get; init; }
    public required Vec2D ThrustDirection { get; init; }
    public required double MaxThrust { get; init; }
}
