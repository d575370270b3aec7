/*
 * An immutable maneuver node: a burn at an execution time, given as prograde and normal delta-v
 * components, with its primary body id and the position and velocity anchored at the node. Copies
 * with changes are made through With, and equality and hashing compare all nine properties by
 * value.
 */
using GarleZa.Core.Maths;
using GarleZa.Core.Sim;

namespace GarleZa.Core.Orbit;

public sealed class ManeuverNode
{
    public required string Id { get; init; }
    public required double ExecutionTime { get; init; }

    public required double Prograde { get; init; }
    public required double Normal { get; init; }

    /// <summary>
    /// Defaults to an empty string, so an unset body id still compares as a non-null string.
    /// </summary>
    public string PrimaryBodyId { get; init; } = "";

    public Vec2D PositionAtNode { get; init; }
    public Vec2D VelocityAtNode { get; init; }

    public bool Repeats { get; init; }
    public double RepeatPeriod { get; init; }

    /// <summary>
    /// Euclidean length of the two components; for example, prograde 3 and normal 4 give 5.
    /// </summary>
    public double DeltaVMagnitude => Math.Sqrt(Prograde * Prograde + Normal * Normal);

    public ManeuverNode With(
        string? id = null,
        double? executionTime = null,
        double? prograde = null,
        double? normal = null,
        string? primaryBodyId = null,
        Vec2D? positionAtNode = null,
        Vec2D? velocityAtNode = null,
        bool? repeats = null,
        double? repeatPeriod = null)
    {
        // A null argument keeps the current value, so With() with no arguments yields an equal
        // copy.
        return new ManeuverNode
        {
            Id = id ?? Id,
            ExecutionTime = executionTime ?? ExecutionTime,
            Prograde = prograde ?? Prograde,
            Normal = normal ?? Normal,
            PrimaryBodyId = primaryBodyId ?? PrimaryBodyId,
            PositionAtNode = positionAtNode ?? PositionAtNode,
            VelocityAtNode = velocityAtNode ?? VelocityAtNode,
            Repeats = repeats ?? Repeats,
            RepeatPeriod = repeatPeriod ?? RepeatPeriod,
        };
    }

    public override bool Equals(object? obj)
    {
        return obj is ManeuverNode n
            && n.Id == Id
            && n.ExecutionTime == ExecutionTime
            && n.Prograde == Prograde
            && n.Normal == Normal
            && n.PrimaryBodyId == PrimaryBodyId
            && n.PositionAtNode.Equals(PositionAtNode)
            && n.VelocityAtNode.Equals(VelocityAtNode)
            && n.Repeats == Repeats
            && n.RepeatPeriod == RepeatPeriod;
    }

    public override int GetHashCode()
    {
        // HashCode.Combine takes at most eight values, so the nine properties are hashed in two
        // groups and then combined.
        return HashCode.Combine(
            HashCode.Combine(Id, ExecutionTime, Prograde, Normal),
            HashCode.Combine(PrimaryBodyId, PositionAtNode, VelocityAtNode, Repeats, RepeatPeriod));
    }

    public override string ToString()
    {
        // Prints only the id, time and the two delta-v components.
        return $"ManeuverNode(id: {Id}, t: {ExecutionTime}, " +
               $"pg: {Prograde}, n: {Normal})";
    }
}
