using System;
using System.Collections.Generic;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket;
using GarleZa.Core.Rocket.Blueprint;

namespace GarleZa.Core.Sim;

/// <summary>
/// Where thrust sits on a blueprint at launch: the thrust-weighted centre of the engines that will
/// be lit, the net moment they make about it, and the direction they then push.
/// </summary>
public static class BlueprintThrustCentre
{
    private static readonly BlueprintMemo<Holder> Cache = new(static bp => new Holder(Compute(bp)));

    /// <summary>
    /// Net thrust at or below this fraction of the summed thrust of the lit engines is taken as
    /// cancelled out, and no line is given.
    /// </summary>
    private const double CancelledFraction = 1e-6;

    /// <summary>
    /// The net thrust line of the engines lit at launch, or <c>null</c> when nothing is lit or their
    /// thrust cancels out.
    ///
    /// The line passes through the thrust-weighted centre of the lit engines, shifted sideways so
    /// that the net force along it carries the engines' summed moment about that centre.
    /// </summary>
    public static ThrustLine? Of(GridBlueprint blueprint)
    {
        // Empty blueprints skip the memo.
        return blueprint.Parts.Count == 0 ? null : Cache.Get(blueprint).Line;
    }

    private static ThrustLine? Compute(GridBlueprint blueprint)
    {
        VesselBlueprintRuntimeInfo.EngineThrustUnit[] engines = VesselBlueprintRuntimeInfo.Of(blueprint).EngineThrustUnits;
        if (engines.Length == 0)
        {
            return null;
        }

        IReadOnlySet<string> covered = VesselFuel.CoveredEngineIds(blueprint);
        BlueprintRestPlacement? rest = BlueprintRestPlacement.Of(blueprint);
        (double midX, double midY) = GridBlueprintPhysics.Of(blueprint).BboxCentre;

        double thrust = 0;
        var weighted = Vec2D.Zero;
        var net = Vec2D.Zero;
        int lit = 0;
        for (int i = 0; i < engines.Length; i++)
        {
            // Same filter as the moment loop below, so the centre and the moment cover the same
            // engines.
            if (!LitAtLaunch(engines[i], covered))
            {
                continue;
            }

            (Vec2D at, Vec2D dir) = RestThrust(engines[i], rest, midX, midY);
            double p = engines[i].ThrustPerThrottle;
            thrust += p;
            weighted += at * p;
            net += dir * p;
            lit++;
        }

        if (lit == 0 || thrust <= 0)
        {
            return null;
        }

        double transverse = net.Length;
        // Opposed engines cancel: two 100-unit engines facing apart give a net of 0 against a
        // summed 200, so no line is given.
        if (transverse <= thrust * CancelledFraction)
        {
            return null;
        }

        // Thrust-weighted centre: 1 unit at x 0 and 3 units at x 4 give x 3.
        var mass = weighted / thrust;
        double moment = 0;
        for (int i = 0; i < engines.Length; i++)
        {
            if (!LitAtLaunch(engines[i], covered))
            {
                continue;
            }

            (Vec2D at, Vec2D dir) = RestThrust(engines[i], rest, midX, midY);
            moment += (at - mass).Cross(dir * engines[i].ThrustPerThrottle);
        }

        // The offset is perpendicular to net and chosen so that offset × net equals the summed
        // moment. Net (0, 10) with moment 20 gives offset (2, 0).
        var above = new Vec2D(net.Y, -net.X) * (moment / (transverse * transverse));
        Vec2D at2 = mass + above;
        // The direction is normalised, and its magnitude goes in Thrust.
        return new ThrustLine(at2.X, at2.Y, net.X / transverse, net.Y / transverse, transverse);
    }

    private static bool LitAtLaunch(in VesselBlueprintRuntimeInfo.EngineThrustUnit unit, IReadOnlySet<string> covered)
    {
        // Launch-escape engines, disabled engines and those in the covered set never count.
        return unit.ThrustPerThrottle > 0
            && unit.Def.LaunchEscape is null
            && unit.Part.EngineEnabled
            && !covered.Contains(unit.Part.InstanceId);
    }

    /// <summary>
    /// One engine at rest, in the blueprint's mid-anchored working frame: where its thrust acts and
    /// the direction (times unit magnitude) it points.
    /// </summary>
    private static (Vec2D At, Vec2D Dir) RestThrust(
        in VesselBlueprintRuntimeInfo.EngineThrustUnit unit,
        BlueprintRestPlacement? rest,
        double midX,
        double midY)
    {
        Vec2D dir = EngineGimbal.Rotate(unit.RestBodyDirection, EngineGimbal.TotalFor(0, unit.GimbalRangeRad, unit.GimbalCentreRad));
        // Body Y is flipped into the working frame, for position and direction alike.
        var at = new Vec2D(unit.RestBodyPosition.X, -unit.RestBodyPosition.Y);
        var force = new Vec2D(dir.X, -dir.Y);
        if (rest is not null)
        {
            string id = unit.Part.InstanceId;
            Vec2D before = rest.Apply(id, at);
            // The direction is mapped as the difference of two placed points, so translation drops
            // out and only rotation and mirroring apply.
            force = rest.Apply(id, at + force) - before;
            at = before;
        }

        // Only the position is shifted by the bbox centre; the direction is not.
        return (new Vec2D(at.X + midX, at.Y + midY), force);
    }

    /// <summary>
    /// The net thrust line: where it acts and the direction it pushes. X and Y are metres in the
    /// blueprint's mid-anchored working frame; the direction is a unit vector and Thrust its
    /// magnitude.
    /// </summary>
    public readonly record struct ThrustLine(double X, double Y, double DirX, double DirY, double Thrust);

    private sealed class Holder
    {
        public readonly ThrustLine? Line;

        public Holder(ThrustLine? line)
        {
            Line = line;
        }
    }
}
