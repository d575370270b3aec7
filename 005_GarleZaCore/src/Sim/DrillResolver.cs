using System;
using GarleZa.Core.Bodies;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket;
using GarleZa.Core.Rocket.Blueprint;

namespace GarleZa.Core.Sim;

/// <summary>
/// Drill digging: an active, charged drill on solid planet rock carves the surface with a
/// capsule-shaped cut instead of crashing. Oceans, gas bodies, structures in reach and powerless
/// drills leave the ground untouched. The carve depth is quantised per tick, and in shared worlds
/// every carve is published so replicas can apply the same cut.
/// </summary>
public static class DrillResolver
{
    /// <summary>Minimum clearance added to each side of the shaft.</summary>
    public const double MinimumSideClearanceMetres = 0.12;
    /// <summary>Side clearance as a fraction of the drill width (7.5% each side).</summary>
    public const double WidthSideClearanceFraction = 0.075;
    /// <summary>Extra wall allowance added to the cut radius.</summary>
    public const double ShaftWallAllowanceMetres = 0.125;
    public const double CutAdvanceMetres = 0.25;
    /// <summary>Upper bound on the carve depth per tick, scaled by the bit direction.</summary>
    public const double MaxCarvePerTickMetres = 0.08;
    public const double StructureMarginMetres = 4.0;
    private const double DeckToleranceMetres = 0.05;
    /// <summary>
    /// Example: a rate of 0.5 m/s is 255 quanta per second. A tick from simTime 0 with dt 0.02
    /// gives floor(5.1) - floor(0) = 5 quanta, about 0.0098 m.
    /// </summary>
    private const double CarveQuantumMetres = 0.00196078431372549;

    private static readonly double ReplicatedCutWakeReachMetres = 30 + SparseMaterialEdit2D.ChunkBoxReachMetres;

    /// <summary>Carves for the active vessel.</summary>
    public static void Tick(WorldState world, double dt) => Tick(world, dt, dormant: null);

    internal static void Tick(WorldState world, double dt, DormantOrbits? dormant)
    {
        var pilot = world.ActiveVessel;
        ClearPreviousWork(world, dormant);
        TickVessel(world, pilot, dt);
    }

    /// <summary>
    /// Carves for exactly the supplied vessels, in the supplied order. Every vessel must belong to
    /// the world and appear only once.
    /// </summary>
    public static void Tick(WorldState world, double dt, ReadOnlySpan<Vessel> pilotVessels)
        => Tick(world, dt, pilotVessels, dormant: null);

    /// <summary>
    /// The whole list is checked before any state changes, so a rejected list leaves every vessel
    /// untouched.
    /// </summary>
    internal static void Tick(WorldState world, double dt, ReadOnlySpan<Vessel> pilotVessels, DormantOrbits? dormant)
    {
        for (int i = 0; i < pilotVessels.Length; i++)
        {
            var vessel = pilotVessels[i];
            if (vessel is null || !world.ContainsVessel(vessel))
            {
                throw new ArgumentException("Pilot vessel does not belong to this world.", nameof(pilotVessels));
            }

            for (int j = 0; j < i; j++)
            {
                if (ReferenceEquals(vessel, pilotVessels[j]))
                {
                    throw new ArgumentException("Pilot vessels must be unique.", nameof(pilotVessels));
                }
            }
        }

        // Last tick's digging sets are cleared before any vessel runs, so a drill stays listed
        // only while it is still engaged.
        ClearPreviousWork(world, dormant);
        foreach (var vessel in pilotVessels)
        {
            TickVessel(world, vessel, dt);
        }
    }

    private static void ClearPreviousWork(WorldState world, DormantOrbits? dormant)
    {
        var all = world.Vessels;
        for (int i = 0; i < all.Count; i++)
        {
            // Vessels that dormancy skips and remote vessels keep their sets unchanged.
            if (dormant is not null && dormant.SkipsUnchanged(i, all[i]))
            {
                continue;
            }

            if (all[i].Remote)
            {
                continue;
            }

            var digging = all[i].State.DiggingDrillIds;
            if (digging.Count > 0)
            {
                digging.Clear();
            }
        }
    }

    private static void TickVessel(WorldState world, Vessel vessel, double dt)
    {
        // A dt of 0 or less does nothing here; Run treats a dt of 0 as a probe only.
        if (vessel.Remote || dt <= 0)
        {
            return;
        }

        if (!DrillsActiveIn(world))
        {
            return;
        }

        if (!TimeWarp.AllowsPhysicalControlsAt(world.TimeScale))
        {
            return;
        }

        // Run returns true only when rock was actually removed, so sleeping neighbours are woken
        // only then.
        if (Run(world, vessel, dt, vessel.State.DiggingDrillIds))
        {
            SleepResolver.WakeFromContact(vessel);
            WakeVesselsOnCarvedGround(world, vessel);
        }
    }

    /// <summary>
    /// Whether this vessel has at least one charged drill that would carve solid rock right now;
    /// the same resolution the tick runs, without carving.
    /// </summary>
    public static bool AnyEngaged(WorldState world, Vessel vessel)
        => DrillsActiveIn(world) && Run(world, vessel, 0, null);

    public static bool DrillsActiveIn(WorldState world)
        => WorldEditPolicy.AllowsPermanentEdits(world)
        && (!world.SharedWorld || world.SharedRules.AllowDrills);

    /// <param name="dt">0 only asks whether a drill would carve.</param>
    private static bool Run(WorldState world, Vessel vessel, double dt, VersionedSet<string>? digging)
    {
        if (vessel.Remote)
        {
            return false;
        }

        var state = vessel.State;
        if (state.ActiveDrillIds.Count == 0)
        {
            return false;
        }
        if (world.Galaxy.IsInterstellar(vessel.Id))
        {
            return false;
        }

        var blueprint = vessel.Blueprint;
        if (blueprint is null)
        {
            return false;
        }

        var body = vessel.PrimaryBody;
        if (body.Gas is not null)
        {
            return false;
        }

        var drills = VesselBlueprintRuntimeInfo.Of(blueprint).Drills;
        if (drills.Count == 0)
        {
            return false;
        }

        var pose = VesselPoseSnapshot.For(vessel);
        bool articulated = pose.HasArticulation;
        // Body-local tip and bit direction are rotated into world space by the vessel angle.
        double cosA = Math.Cos(state.Angle), sinA = Math.Sin(state.Angle);
        bool carved = false;
        for (int i = 0; i < drills.Count; i++)
        {
            var drill = drills[i];
            if (!state.ActiveDrillIds.Contains(drill.InstanceId) || drill.RateMetresPerSecond <= 0
                || !HasGroupCharge(world, vessel, drill.InstanceId))
            {
                continue;
            }

            Vec2D tip, bitDir;
            if (articulated)
            {
                (tip, bitDir) = pose.TransformBodyPose(drill.InstanceId, drill.TipRestBodyLocal, drill.BitDirRestBodyLocal);
            }
            else
            {
                tip = drill.TipRestBodyLocal;
                bitDir = drill.BitDirRestBodyLocal;
            }
            var tipWorld = state.Position + tip.Rotated(cosA, sinA);
            var dir = bitDir.Rotated(cosA, sinA);
            double tipFromCenter = tipWorld.Length;
            // A tip at the body centre, or a non-finite tip, has no usable surface angle.
            if (tipFromCenter <= 1e-6 || !double.IsFinite(tipFromCenter))
            {
                continue;
            }

            double halfWidth = drill.WidthMetres * 0.5;
            double clearance = Math.Max(MinimumSideClearanceMetres,
                drill.WidthMetres * WidthSideClearanceFraction);
            // Example: width 1 gives 0.5 + max(0.12, 0.075) + 0.125 = 0.745. Width 4 gives 2 + 0.3
            // + 0.125 = 2.425.
            double cutRadius = halfWidth + clearance + ShaftWallAllowanceMetres;
            var contact = tipWorld + dir * CutAdvanceMetres;
            // The cap's front is placed on the contact point, 0.25 m ahead of the tip. The start
            // is clamped at 0, so a short drill gives a single circle.
            var cutEnd = contact - dir * cutRadius;
            // Example: length 2 with radius 0.745 puts the start 1.505 behind the end, so the
            // capsule spans 2.25 m back from the contact point.
            var cutStart = cutEnd - dir * Math.Max(0, drill.LengthMetres + CutAdvanceMetres - cutRadius);
            var middle = (cutStart + contact) * 0.5;
            if (middle.Length <= 1e-6)
            {
                continue;
            }

            double middleAngle = Math.Atan2(middle.Y, middle.X);
            if (!CapsuleTouchesRock(body, cutStart, cutEnd, dir, cutRadius))
            {
                continue;
            }

            // Oceans keep the wet resolver.
            double tipAngle = Math.Atan2(tipWorld.Y, tipWorld.X);
            if (body.IsOceanAt(middleAngle))
            {
                continue;
            }

            // A vessel resting above the ground with its tip clear of the rock does not dig.
            double supportRadius = body.ContactRadiusAt(tipAngle);
            // Digging is skipped only when both the vessel's support and the tip itself are above
            // the ground.
            if (SurfaceContactResolver.ContactRadiusAt(world, vessel, tipAngle) > supportRadius + DeckToleranceMetres
                && tipFromCenter > supportRadius + DeckToleranceMetres)
            {
                continue;
            }

            // No carving where a structure stands within reach.
            double reach = cutRadius + drill.LengthMetres + 4;
            if (world.Structures.SpanContains(body.Id, body.Radius, middleAngle, reach, false))
            {
                continue;
            }

            // In probe mode the first drill that qualifies answers true, and nothing is carved.
            if (dt <= 0)
            {
                return true;
            }

            // Dividing by the larger axis component raises both the rate and the per-tick cap for
            // diagonal bits. A unit diagonal gives 0.08 / 0.7071, about 0.113 m.
            double slope = Math.Max(Math.Abs(dir.X), Math.Abs(dir.Y));
            double depth = Math.Min(
                QuantizedCarveDepth(drill.RateMetresPerSecond / slope, world.SimTime, dt),
                MaxCarvePerTickMetres / slope);
            // A tick that falls between quanta still lists the drill as digging, but does not
            // count as a carve.
            if (depth <= 0)
            {
                digging?.Add(drill.InstanceId);
            }
            else if (!(body.CutDigCapsule(cutStart, cutEnd, cutRadius, depth) <= 0))
            {
                carved = true;
                if (world.SharedWorld)
                {
                    world.SimEvents.Add(new DigCarvedEvent
                    {
                        BodyId = body.Id,
                        VesselId = vessel.Id,
                        CutStart = cutStart,
                        CutEnd = cutEnd,
                        Radius = cutRadius,
                        Depth = depth,
                    });
                }

                digging?.Add(drill.InstanceId);
            }
        }

        return carved;
    }

    /// <summary>Depth carved between <paramref name="simTime"/> and simTime + dt, in whole carve quanta.</summary>
    public static double QuantizedCarveDepth(double rateMetresPerSecond, double simTime, double dt)
    {
        // The negated tests make NaN, zero or negative inputs return 0.
        if (!(rateMetresPerSecond > 0) || !(dt > 0))
        {
            return 0;
        }

        double quantaPerSecond = rateMetresPerSecond / CarveQuantumMetres;
        // Flooring absolute time rather than dt carries the remainder forward. The depth summed
        // over any run of ticks therefore equals the depth for the whole span, with no drift.
        double quanta = Math.Floor((simTime + dt) * quantaPerSecond) - Math.Floor(simTime * quantaPerSecond);
        if (!(quanta > 0))
        {
            return 0;
        }

        return quanta * CarveQuantumMetres;
    }

    /// <summary>Any sample of the carve capsule on solid rock: five stations along the axis with
    /// both side walls, plus three points on the cap at the end.</summary>
    private static bool CapsuleTouchesRock(CelestialBody body, Vec2D start, Vec2D end, Vec2D axis, double radius)
    {
        double wall = Math.Max(radius - ShaftWallAllowanceMetres, 0);
        var wallAxis = new Vec2D(-axis.Y, axis.X) * wall;
        for (int i = 0; i <= 4; i++)
        {
            // Multiplying i by 0.25 gives fractions 0, 0.25, 0.5, 0.75 and 1 along the axis.
            var station = start + (end - start) * (i * CutAdvanceMetres);
            if (IsSolidRockAt(body, station)
                || IsSolidRockAt(body, station + wallAxis)
                || IsSolidRockAt(body, station - wallAxis))
            {
                return true;
            }
        }

        // 0.7071 is cos 45°, so the two extra cap samples sit at 45° either side of the forward
        // point.
        var forward = axis * (wall * 0.7071067811865476);
        var side = wallAxis * 0.7071067811865476;
        return IsSolidRockAt(body, end + axis * wall)
            || IsSolidRockAt(body, end + forward + side)
            || IsSolidRockAt(body, end + forward - side);
    }

    private static bool IsSolidRockAt(CelestialBody body, Vec2D point)
    {
        double r = point.Length;
        // Points at the centre have no defined angle and never count as rock.
        return r > 1e-6
            && body.IsSolidRockAt(Math.Atan2(point.Y, point.X), r);
    }

    /// <summary>Whether the drill sits on a battery network with at least one usable, charged
    /// battery. Infinite fuel always powers the drill; networks without capacity never do.</summary>
    private static bool HasGroupCharge(WorldState world, Vessel vessel, string drillInstanceId)
    {
        if (world.InfiniteFuelFor(vessel))
        {
            return true;
        }

        var blueprint = vessel.Blueprint;
        if (blueprint is null)
        {
            return false;
        }

        var networks = BatteryNetworkResolver.Of(blueprint);
        for (int n = 0; n < networks.Count; n++)
        {
            var network = networks[n];
            if (!network.PartInstanceIds.Contains(drillInstanceId))
            {
                continue;
            }

            if (network.MaxChargeKwh <= 0)
            {
                return false; // bits in a powerless circuit are dead iron
            }

            string[] batteryIds = network.BatteryIds;
            double[] batteryCapacities = network.BatteryCapacities;
            double[] seeds = network.BatterySeedCharges;
            for (int b = 0; b < batteryIds.Length; b++)
            {
                // Batteries with no capacity, or cut off by isolation, cannot power the drill.
                if (batteryCapacities[b] <= 0 || BatteryIsolation.IsIsolated(
                    vessel.State, batteryIds[b]))
                {
                    continue;
                }

                // The state map is sparse: an absent battery sits at its seeded charge.
                double held = vessel.State.BatteryChargeKwh
                    .TryGetValue(batteryIds[b], out double routed) ? routed : seeds[b];
                if (held > 0)
                {
                    return true;
                }
            }

            // Only the first network that contains the drill is consulted.
            return false;
        }
        return false;
    }

    /// <summary>Applies a carve received from the host to the local copy of the body and wakes
    /// local vessels close to it.</summary>
    public static void ApplyReplicatedCut(WorldState world, DigCarvedEvent cut)
    {
        var body = world.SolarSystem.TryById(cut.BodyId);
        if (body is null)
        {
            return;
        }

        // A cut that removed nothing on this copy wakes nobody.
        if (body.CutDigCapsule(cut.CutStart, cut.CutEnd, cut.Radius, cut.Depth) <= 0)
        {
            return;
        }

        foreach (var vessel in world.Vessels)
        {
            if (!vessel.Remote && vessel.PrimaryBody.Id == body.Id)
            {
                // The negated comparison means a NaN distance still wakes the vessel.
                if (!((vessel.State.Position - cut.CutEnd).Length > cut.Radius + ReplicatedCutWakeReachMetres))
                {
                    SleepResolver.WakeFromContact(vessel);
                }
            }
        }
    }

    /// <summary>Wakes sleeping or pinned vessels on the same body that stand close enough to the
    /// digger, both along the surface and above the ground, to be touched by the new cut.</summary>
    private static void WakeVesselsOnCarvedGround(WorldState world, Vessel digger)
    {
        var body = digger.PrimaryBody;
        var dc = digger.State.Position;
        double diggerAngle = Math.Atan2(dc.Y, dc.X);
        WorldVesselCollection all = world.Vessels;
        for (int i = 0; i < all.Count; i++)
        {
            var w = all[i];
            if (ReferenceEquals(w, digger)
                || !ReferenceEquals(w.PrimaryBody, body)
                || (!w.Sleeping && !w.Pinned))
            {
                continue;
            }
            var wp = w.State.Position;
            double wr = wp.Length;
            if (wr <= 1e-6)
            {
                continue;
            }
            double angle = Math.Atan2(wp.Y, wp.X);
            // The reach is in radians, with the radius floored at 1 m. Example: width 2 and height
            // 3 at r = 1000 give 0.009 rad, about 9 m of arc.
            double angularReach = (w.Width + w.Height + 4) / Math.Max(wr, 1);
            if (Math.Abs(Angles.WrapPi(angle - diggerAngle)) > angularReach)
            {
                continue;
            }
            // Vessels more than their height plus 5 m above the ground cannot be touched by the
            // cut.
            if (wr - body.ContactRadiusAt(angle) > w.Height + 5)
            {
                continue;
            }
            w.SuspendedByWarp = false;
            SleepResolver.WakeFromContact(w);
        }
    }
}
