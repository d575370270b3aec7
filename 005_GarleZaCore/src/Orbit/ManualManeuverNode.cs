/*
 * Manages a vessel's manual maneuver node, treating only the first entry in the vessel's node list
 * as active. The node stores prograde and normal components, which ManeuverPlanner turns into a
 * world-space delta-v; the helpers use that to give a burn direction, handle directions, edited
 * copies and the post-burn state. Update trims the list to its earliest node. Once the evaluation
 * time passes that node's execution time plus a protection window, Update drops it, or, for a
 * repeating node whose orbit still matches, moves its execution time forward by whole repeat
 * periods.
 */
using GarleZa.Core.Bodies;
using GarleZa.Core.Maths;
using GarleZa.Core.Sim;

namespace GarleZa.Core.Orbit;

public static class ManualManeuverNode
{
/// <summary>
/// Nodes whose DeltaVMagnitude is at or below this threshold count as having no delta-v to show.
/// </summary>
private const double VisibleDeltaVEpsilon = 1e-6;
/// <summary>
/// Used only by OrbitStillMatches: the semi-major axis is compared relatively, eccentricity
/// absolutely, and the argument of periapsis as a wrapped angle in the same units Angles.WrapPi
/// uses.
/// </summary>
private const double OrbitRelativeTolerance = 1e-6;
private const double EccentricityTolerance = 1e-6;
private const double ArgumentTolerance = 1e-5;
/// <summary>
/// Index 0 is not sorted here; it is only the earliest node after Update has trimmed the list.
/// </summary>
public static ManeuverNode? Active(Vessel vessel) =>
vessel.State.ManeuverNodes.Count == 0 ? null : vessel.State.ManeuverNodes[0];

public static Vec2D DeltaV(ManeuverNode node) =>
ManeuverPlanner.Compose(node.Prograde, node.Normal, node.VelocityAtNode);

public static bool HasDeltaV(ManeuverNode node) => node.DeltaVMagnitude > VisibleDeltaVEpsilon;

public static Vec2D? Direction(Vessel vessel)
{
var node = Active(vessel);
// A near-zero velocity at the node gives no usable frame, so there is no direction (1e-20 on the
// squared length is about 1e-10 in speed).
if (node is null || node.VelocityAtNode.LengthSquared < 1e-20) return null;
var dv = DeltaV(node);
// When the planned delta-v is effectively zero, the result falls back to the velocity at the node,
// i.e. prograde.
return dv.LengthSquared > 1e-20 ? dv : node.VelocityAtNode;
}

// Cardinal handle directions at the node: prograde/retrograde along velocity (negated for
// retrograde), radial in/out along the position.
public static Vec2D HandleDirection(ManeuverNode node, ManeuverNodeHandle handle)
{
var prograde = node.VelocityAtNode.Normalized();
var radial = node.PositionAtNode.Normalized();
return handle switch
{
ManeuverNodeHandle.Prograde => prograde,
ManeuverNodeHandle.Retrograde => -prograde,
ManeuverNodeHandle.RadialOut => radial,
ManeuverNodeHandle.RadialIn => -radial,
_ => Vec2D.Zero,
};
}

// Immutably moves a node by a world-space delta-v, recomposing prograde/normal.
public static ManeuverNode AddDeltaV(ManeuverNode node, Vec2D worldDeltaV)
{
// The edit is summed in world space and then split again against VelocityAtNode, so the stored
// components stay relative to the node's own velocity.
var (prograde, normal) = ManeuverPlanner.Decompose(DeltaV(node) + worldDeltaV, node.VelocityAtNode);
return node.With(prograde: prograde, normal: normal);
}

public static ManeuverPlanner.PostBurnState? PostBurnState(ManeuverNode node)
{
// Returns null for a degenerate position or velocity, and also when the burn cancels the velocity
// almost completely.
if (node.PositionAtNode.LengthSquared < 1e-12 ||
node.VelocityAtNode.LengthSquared < 1e-20) return null;
var velocity = node.VelocityAtNode + DeltaV(node);
return velocity.LengthSquared < 1e-20
? null
: new ManeuverPlanner.PostBurnState
{
Position = node.PositionAtNode,
Velocity = velocity,
};
}

public static void Update(
WorldState world,
Vessel vessel,
bool? burnedSinceNode = null)
{
var nodes = vessel.State.ManeuverNodes;
if (nodes.Count == 0) return;

if (nodes.Count > 1)
{
var firstIndex = 0;
// The strict comparison keeps the lowest index when two nodes share an execution time.
for (var i = 1; i < nodes.Count; i++)
if (nodes[i].ExecutionTime < nodes[firstIndex].ExecutionTime) firstIndex = i;
var first = nodes[firstIndex];
nodes.Clear();
nodes.Add(first);
}

var node = nodes[0];
// A node that is still in the future is left untouched.
if (node.ExecutionTime > world.EvalTime) return;
// During the protection window after execution the node is kept as it is, neither removed nor
// advanced.
if (world.EvalTime <= node.ExecutionTime + WindowSeconds(world, node)) return;
var repeatable = node.Repeats &&
node.RepeatPeriod > 0d &&
double.IsFinite(node.RepeatPeriod) &&
node.PrimaryBodyId == vessel.PrimaryBody.Id &&
(world.GravityModel == GravityModel.NBody
? StillOnNodePath(world, vessel, burnedSinceNode)
: OrbitStillMatches(world, vessel, node));
if (!repeatable)
{
nodes.Clear();
return;
}

// Example: execution 100, period 50, eval 230 gives floor(130/50)+1 = 3, so the new time is 250;
// the result is always strictly after EvalTime, even when EvalTime lands exactly on a period
// boundary.
var cycles = Math.Floor((world.EvalTime - node.ExecutionTime) / node.RepeatPeriod) + 1d;
nodes[0] = node.With(executionTime: node.ExecutionTime + cycles * node.RepeatPeriod);
}

public static double WindowSeconds(WorldState world, ManeuverNode node)
{
// An unknown primary body gives a zero-length window.
var body = world.SolarSystem.TryById(node.PrimaryBodyId);
return body is null
? 0d
: ManeuverProtectionWindow.ForState(node.PositionAtNode, node.VelocityAtNode, world.EffectiveMu(body));
}

/// <summary>
/// A null burnedSinceNode is treated as not burned; the vessel's present state must still give an
/// elliptic orbit.
/// </summary>
private static bool StillOnNodePath(
WorldState world,
Vessel vessel,
bool? burnedSinceNode) =>
burnedSinceNode != true &&
OrbitSolver.FromStateVector(
vessel.State.Position, vessel.State.Velocity, world.EffectiveMu(vessel.PrimaryBody))
is { IsElliptic: true };

private static bool OrbitStillMatches(
WorldState world,
Vessel vessel,
ManeuverNode node)
{
var mu = world.EffectiveMu(vessel.PrimaryBody);
var planned = OrbitSolver.FromStateVector(node.PositionAtNode, node.VelocityAtNode, mu);
// Cached rails elements are reused only when their parent is the same body instance and their mu
// is exactly equal; otherwise the orbit is rebuilt from the state vector.
var current = vessel.Rails is { Parent: var parent, Elements: var elements } &&
ReferenceEquals(parent, vessel.PrimaryBody) && elements.Mu == mu
? elements
: OrbitSolver.FromStateVector(vessel.State.Position, vessel.State.Velocity, mu);
if (planned is null || current is null || !planned.IsElliptic || !current.IsElliptic ||
planned.Prograde != current.Prograde) return false;

// The wrap makes angles just either side of zero compare as close, e.g. +π−1e-6 and −π+1e-6 differ
// by about 2e-6 after wrapping.
return RelativeClose(planned.SemiMajorAxis, current.SemiMajorAxis, OrbitRelativeTolerance) &&
Math.Abs(planned.Eccentricity - current.Eccentricity) <= EccentricityTolerance &&
Math.Abs(Angles.WrapPi(planned.ArgumentOfPeriapsis - current.ArgumentOfPeriapsis)) <=
ArgumentTolerance;
}

private static bool RelativeClose(double a, double b, double tolerance)
{
// The floor of 1 turns the check into an absolute one for small values. Example: 7,000,000 vs
// 7,000,005 differ by 5, which is within 1e-6 × 7,000,005 ≈ 7.
var scale = Math.Max(Math.Max(Math.Abs(a), Math.Abs(b)), 1d);
return Math.Abs(a - b) <= tolerance * scale;
}
}
