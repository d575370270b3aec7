namespace GarleZa.Core.Hud;

using GarleZa.Core.Maths;
using GarleZa.Core.Sim;

/// <summary>
/// Measures the approach between a vessel and its docking target into a plain status summary.
/// </summary>
public sealed class DockingSummarySampler
{
    /// <summary>
    /// These lists are held between calls, so one sampler must not sample two vessels at once.
    /// </summary>
    private readonly List<DockingResolver.DockPortPose> _own = new();
    private readonly List<DockingResolver.DockPortPose> _target = new();

    /// <summary>
    /// Measures the selected target and the nearest currently free port on each vessel without
    /// evaluating a candidate, so no automatic pose or command becomes part of the HUD frame.
    /// </summary>
    public DockingSummary Sample(WorldState world, Vessel vessel, Vessel? target)
    {
        var summary = new DockingSummary { Distance = double.NaN, ClosingSpeed = double.NaN, LateralOffset = double.NaN,
                                           LateralSpeed = double.NaN, AlignmentAngle = double.NaN };
        // Different primary bodies, or one vessel interstellar and the other not, count as no
        // target and leave every value NaN.
        if (target == null || target.Id == vessel.Id || !ReferenceEquals(vessel.PrimaryBody, target.PrimaryBody) ||
            world.Galaxy.IsInterstellar(vessel.Id) != world.Galaxy.IsInterstellar(target.Id))
            return summary;

        summary.HasTarget = true;

        // Collected in the vessel's frame each call, then narrowed to unoccupied ports.
        var frame = LocalFrame.Around(vessel.State);
        DockingResolver.CollectPorts(vessel, in frame, _own);
        DockingResolver.CollectPorts(target, in frame, _target);
        _own.RemoveAll(p => p.Occupied);
        _target.RemoveAll(p => p.Occupied);

        var ownPosition = frame.Position(vessel.State);
        var ownVelocity = vessel.State.Velocity;
        var targetPosition = frame.Position(target.State);
        var targetVelocity = target.State.Velocity;
        Vec2D? targetNormal = null;
        Vec2D refOwnNormal = new Vec2D(0, -1);

        double best = double.PositiveInfinity;
        int ownIndex = -1, targetIndex = -1;
        // Squared lengths are enough to find the nearest; the closest pair across both lists wins.
        for (int i = 0; i < _own.Count; i++)
        for (int t = 0; t < _target.Count; t++)
        {
            double distance = (_target[t].World - _own[i].World).LengthSquared;
            if (distance < best) { best = distance; ownIndex = i; targetIndex = t; }
        }

        // Reached only when one side has no free port; here the target port nearest the vessel's
        // centre is used.
        if (ownIndex < 0 && _target.Count > 0)
        {
            for (int t = 0; t < _target.Count; t++)
            {
                var distance = (_target[t].World - ownPosition).LengthSquared;
                if (distance < best) { best = distance; targetIndex = t; }
            }
        }
        else if (ownIndex < 0 && _own.Count > 0)
        {
            for (int i = 0; i < _own.Count; i++)
            {
                var distance = (targetPosition - _own[i].World).LengthSquared;
                if (distance < best) { best = distance; ownIndex = i; }
            }
        }

        if (ownIndex >= 0)
        {
            var switchedOwn = _own[ownIndex];
            ownPosition = switchedOwn.World;
            ownVelocity = switchedOwn.WorldVelocity;
            refOwnNormal = Normalized(switchedOwn.FaceAxisWorld);
            summary.OwnPortId = switchedOwn.Id;
        }

        if (targetIndex >= 0)
        {
            var switchedTarget = _target[targetIndex];
            targetPosition = switchedTarget.World;
            targetVelocity = switchedTarget.WorldVelocity;
            targetNormal = Normalized(switchedTarget.FaceAxisWorld);
            summary.TargetPortId = switchedTarget.Id;
        }

        // A port may be measured from one side alone, but UsesPorts, which gates grading, needs
        // both.
        summary.UsesPorts = ownIndex >= 0 && targetIndex >= 0;

        // d points from the target to the own vessel.
        var d = ownPosition - targetPosition;
        var v = ownVelocity - targetVelocity;
        summary.Distance = d.Length;

        if (targetNormal is Vec2D approachNormal && approachNormal.LengthSquared > 0)
        {
            var tangent = new Vec2D(-approachNormal.Y, approachNormal.X);
            // Positive while moving against the target port's axis. The tangent is that axis
            // turned (x, y) → (−y, x).
            summary.ClosingSpeed = -v.Dot(approachNormal);
            summary.LateralOffset = d.Dot(tangent);
            summary.LateralSpeed = v.Dot(tangent);
        }
        else
        {
            // Keep the no-port convention: positive closing speed means approach, zero has no invented axis.
            summary.ClosingSpeed = summary.Distance <= 1e-9
                ? 0.0
                : -d.Dot(v) / summary.Distance;
            if (summary.Distance > 1e-9)
            {
                var toTarget = d / summary.Distance;
                var lateralAxis = new Vec2D(-toTarget.Y, toTarget.X);
                // The offset lies along the line to the target by construction, so it is zero.
                // Within 1e-9 both lateral values stay NaN.
                summary.LateralOffset = 0.0;
                summary.LateralSpeed = v.Dot(lateralAxis);
            }
        }

        if (summary.UsesPorts && targetNormal is Vec2D normal && refOwnNormal.LengthSquared > 0)
        {
            // The signed angle between the own port's axis and the opposed target axis.
            var refOwn = refOwnNormal;
            var align = -normal;
            // Atan2 of cross and dot gives a signed angle in (−π, π]. Aligned means within 0.2
            // rad, about 11.5°.
            var angle = Math.Atan2(align.X * refOwn.Y - align.Y * refOwn.X, align.X * refOwn.X + align.Y * refOwn.Y);
            summary.AlignmentAngle = angle;
            summary.Aligned = Math.Abs(angle) <= 0.2;
        }

        return summary;
    }

    /// <summary>
    /// The unit vector along a port axis, or world-down for an axis too short to have a direction.
    /// </summary>
    private static Vec2D Normalized(Vec2D value)
    {
        double length = value.Length;
        // Written as !(length > ...) so that a NaN length also falls back to world-down.
        return !(length > 1e-12)
            ? new Vec2D(0, -1)
            : value / length;
    }
}
