/*
 * Immutable records that pair an evaluation time with a list of body position and velocity
 * snapshots.
 */
using System.Collections.Generic;
using GarleZa.Core.Bodies;
using GarleZa.Core.Maths;

namespace GarleZa.Core.Sim;

public sealed record BodyEphemerisSnapshot
{
    public required double EvalTime { get; init; }
    public required IReadOnlyList<BodyMotionSnapshot> Bodies { get; init; }
}

public readonly record struct BodyMotionSnapshot(string BodyId, Vec2D Position, Vec2D Velocity);
