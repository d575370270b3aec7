/*
 * Turns winch commands into cable-length changes and reeling impulses on rope pairs between
 * vessels. Command sets per-end commands or removes pairs. Prepare and Drive run for a pair each
 * tick, and Prepare's MotorDrawKw, WinchPowerFraction and CableSpeedMetresPerSecond are what Drive
 * reads. Winch limits come from the part definition through TryLimitsFor. Anchor geometry comes
 * from TryGeometry in the first vessel's local frame. Motor energy comes from the battery network
 * holding the winch part, through ConsumeEnergy.
 */
using System;
using System.Collections.Generic;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket;
using GarleZa.Core.Rocket.Assemblies;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.Core.Sim
{
    // A powered tether reels its cable towards the measured anchor distance.
    // Prepare draws battery energy and shortens or lengthens the allowed cable
    // length; Drive applies the impulse that closes the remaining relative
    // velocity along the anchor line, limited by the part of the winch's rated
    // pull that the cable tension has not used yet this tick.
    public static partial class WinchResolver
    {
        private const double LengthEpsilon = 1e-6;
        /// <summary>
        /// One kilowatt-hour is 3.6 million joules.
        /// </summary>
        private const double KilowattHoursToJoules = 3600.0 * 1000.0;

        /// <summary>
        /// Pairs and Values are index-aligned, and World tags the world they were sampled from.
        /// </summary>
        private sealed class ApproachSamples
        {
            public WorldState World;
            public readonly List<RopePair> Pairs = new List<RopePair>();
            public readonly List<double> Values = new List<double>();
        }

        // Immutable force and motor data for one attached winch. PowerKw is the
        // draw at rated speed and force; Force is the structural coupling
        // ceiling. RatedPull is the lower of that force ceiling and the power
        // the motor can turn into pull at reel speed.
        public readonly record struct Limits(
            double MinLength,
            double MaxLength,
            double Speed,
            double Force,
            double PowerKw,
            double Efficiency)
        {
            /// <summary>
            /// Example: 2 kW at efficiency 0.8 and 0.5 m/s gives 2000 × 0.8 / 0.5 = 3200 N. Against
            /// a 5000 N force ceiling, the rated pull is 3200 N.
            /// </summary>
            public double RatedPull => Math.Min(Force, PowerKw * 1000.0 * Efficiency / Speed);
        }
        // The world-frame cable from A's winch to B's winch, together with the
        // body-frame offsets of those winches.
        private readonly record struct Geometry(
            Vessel A,
            Vessel B,
            Vec2D OffsetA,
            Vec2D OffsetB,
            Vec2D Direction,
            double Distance);

        public static double RatedPullNewtons(Vessel owner, string partId)
        {
            // Returns zero when the part does not resolve to valid winch limits.
            return TryLimits(owner, partId, out Limits limits) ? limits.RatedPull : 0.0;
        }

        // Applies discrete host intent to every rope pair attached to the
        // selected winch. Paying out or detaching first releases a load that
        // is seated on that winch.
        public static bool Command(WorldState world, Vessel owner, string partId, WinchCommand command)
        {
            // Rejects command values outside the enum range, an owner that is not the instance
            // registered in the world, and parts without winch limits.
            if ((int)command < 0 || (int)command > (int)WinchCommand.Detach
                || !ReferenceEquals(world.ById(owner.Id), owner) || !TryLimits(owner, partId, out _))
            {
                return false;
            }
            // Paying out needs the motor to free a seated load. Detaching frees it without that
            // check.
            if ((command == WinchCommand.PayOut || command == WinchCommand.Detach)
                && !ReleaseSeatedLoad(world, owner, partId, command == WinchCommand.PayOut))
            {
                return false;
            }

            bool accepted = false;
            // The loop runs backwards so RemoveAt does not skip the next pair. Detach removes
            // every pair attached to this winch.
            for (int p = world.RopePairs.Count - 1; p >= 0; p--)
            {
                RopePair pair = world.RopePairs[p];
                bool ownsA = pair.VesselIdA == owner.Id && pair.PartInstanceIdA == partId;
                bool ownsB = pair.VesselIdB == owner.Id && pair.PartInstanceIdB == partId;
                if (!ownsA && !ownsB)
                {
                    continue;
                }
                if (command == WinchCommand.Detach)
                {
                    world.RopePairs.RemoveAt(p);
                }
                else
                {
                    // The end not owned here is set to Hold, so only this winch drives the pair.
                    // Holding stands until Prepare writes the next status.
                    pair.CommandA = ownsA ? command : WinchCommand.Hold;
                    pair.CommandB = ownsB ? command : WinchCommand.Hold;
                    pair.WinchStatus = WinchStatus.Holding;
                }
                accepted = true;
            }
            if (accepted)
            {
                Wake(owner);
            }
            return accepted;
        }

        /// <summary>
        /// Returns the first pair with this vessel and part on either end, or null.
        /// </summary>
        public static RopePair FindPair(WorldState world, string vesselId, string partId)
        {
            for (int i = 0; i < world.RopePairs.Count; i++)
            {
                RopePair p = world.RopePairs[i];
                if ((p.VesselIdA == vesselId && p.PartInstanceIdA == partId)
                    || (p.VesselIdB == vesselId && p.PartInstanceIdB == partId))
                {
                    return p;
                }
            }
            return null;
        }

        // Runs before the rope constraint pass so that it sees the latest
        // requested cable length.
        internal static void Prepare(WorldState world, RopePair pair, double dt)
        {
            // Cleared every tick so that an early return leaves WinchPowerFraction at zero, which
            // makes Drive skip the pair.
            pair.MotorDrawKw = 0.0;
            pair.CableSpeedMetresPerSecond = 0.0;
            pair.WinchPowerFraction = 0.0;
            // A seated pair ends here, reported as Seated while its capture bond holds and Dormant
            // otherwise.
            if (pair.VesselIdA == pair.VesselIdB)
            {
                // A winch acts between distinct vessels. Do not let a stale
                // request reel one hull into its own part: remove the reel
                // command, but preserve a pay-out command.
                if (pair.CommandA == WinchCommand.ReelIn)
                {
                    pair.CommandA = WinchCommand.Hold;
                }
                if (pair.CommandB == WinchCommand.ReelIn)
                {
                    pair.CommandB = WinchCommand.Hold;
                }
                pair.WinchStatus = IsSeated(world, pair) ? WinchStatus.Seated : WinchStatus.Dormant;
                return;
            }
            // A pair with both ends holding keeps whatever status it last had.
            if (pair.CommandA == WinchCommand.Hold && pair.CommandB == WinchCommand.Hold)
            {
                return;
            }
            if (!TryController(world, pair, out Vessel owner, out string partId, out WinchCommand command, out Limits limits)
                || !TryGeometry(world, pair, out Geometry geometry))
            {
                Stop(pair, WinchStatus.Dormant);
                return;
            }
            // Reaching the limit in the commanded direction stops both ends with AtLimit.
            if ((command == WinchCommand.ReelIn && pair.MaxLength <= limits.MinLength + LengthEpsilon)
                || (command == WinchCommand.PayOut && pair.MaxLength >= limits.MaxLength - LengthEpsilon))
            {
                Stop(pair, WinchStatus.AtLimit);
                return;
            }
            // The request is the energy for a full-power tick. For example, 2 kW over 0.02 s asks
            // for 40 J.
            double rated = limits.PowerKw * 1000.0 * dt;
            double energy = ConsumeEnergy(owner, partId, rated, dt);
            if (energy <= 0.0)
            {
                Stop(pair, WinchStatus.NoPower);
                return;
            }
            pair.MotorDrawKw = energy / dt / 1000.0;
            // Partial energy scales the speed. If only 20 J of 40 J arrives, MotorDrawKw is 1 and
            // the fraction is 0.5, so the cable moves at half the rated speed.
            pair.WinchPowerFraction = Math.Min(1.0, pair.MotorDrawKw / limits.PowerKw);
            double speed = limits.Speed * pair.WinchPowerFraction;
            double previous = pair.MaxLength;
            if (command == WinchCommand.PayOut)
            {
                pair.MaxLength = Math.Min(limits.MaxLength, pair.MaxLength + speed * dt);
                pair.WinchStatus = WinchStatus.PayingOut;
            }
            else
            {
                // Reeling in here only takes up slack. With MaxLength 10, distance 9.7 and speed ×
                // dt of 0.5, the cable shortens by 0.3 to 9.7. A taut cable is not shortened here,
                // and Drive does that work.
                double slack = Math.Max(0.0, pair.MaxLength - geometry.Distance);
                pair.MaxLength = Math.Max(limits.MinLength,
                    pair.MaxLength - Math.Min(slack, speed * dt));
                pair.WinchStatus = WinchStatus.ReelingIn;
            }
            // Negative while reeling in. Drive adds its own shortening to this value.
            pair.CableSpeedMetresPerSecond = (pair.MaxLength - previous) / dt;
            Wake(geometry.A);
            Wake(geometry.B);
        }

        internal static void Drive(WorldState world, RopePair pair, double dt)
        {
            // Drive acts only on a powered, reeling-in pair above its minimum length whose anchors
            // are at least as far apart as the cable, so it never pulls on a slack cable.
            if (pair.WinchPowerFraction <= 0.0
                || !TryController(world, pair, out Vessel owner, out string partId, out WinchCommand command, out Limits limits)
                || command != WinchCommand.ReelIn
                || pair.MaxLength <= limits.MinLength + LengthEpsilon
                || !TryGeometry(world, pair, out Geometry geometry)
                || geometry.Distance < pair.MaxLength - LengthEpsilon)
            {
                return;
            }

            Vessel a = geometry.A;
            Vessel b = geometry.B;
            if (!TetherBody.Pair(
                    world, a, b, a.State.Position + geometry.OffsetA, b.State.Position + geometry.OffsetB,
                    geometry.Direction, out TetherBody bodyA, out TetherBody bodyB))
            {
                return;
            }
            Vec2D arm = bodyA.OffsetFromCenter(a, geometry.OffsetA);
            Vec2D bearing = bodyB.OffsetFromCenter(b, geometry.OffsetB);
            double directMass = bodyA.InverseMassAlong(geometry.Direction);
            double farMass = bodyB.InverseMassAlong(geometry.Direction);
            double armTorque = arm.Cross(geometry.Direction);
            double bearingTorque = bearing.Cross(geometry.Direction);
            double armInertia = bodyA.InverseInertia;
            double bearingInertia = bodyB.InverseInertia;
            // This is the inverse effective mass along the cable: both bodies' inverse masses
            // along the direction plus each arm's rotational share. A near-zero value gives no
            // usable impulse.
            double mass = directMass + farMass
                + (armTorque * armTorque * armInertia)
                + (bearingTorque * bearingTorque * bearingInertia);
            if (mass <= 1e-12)
            {
                return;
            }

            Vec2D hereVelocity = bodyA.PointVelocity(arm);
            Vec2D farVelocity = ReferenceFrame.Velocity(
                bodyB.PointVelocity(bearing), b.PrimaryBody, a.PrimaryBody, world.EvalTime, world.BodyMotion);
            // Positive when the anchors are moving apart along the cable, with B's velocity
            // converted into A's primary-body frame.
            double continuing = (farVelocity - hereVelocity).Dot(geometry.Direction);
            double requested = limits.Speed * pair.WinchPowerFraction;
            // Near the seat, the requested speed may be reduced to one the sampled braking can
            // bring down to seat speed, and the status then shows Easing.
            double approach = ApproachSpeed(pair, limits, requested);
            if (approach < requested - LengthEpsilon)
            {
                pair.WinchStatus = WinchStatus.Easing;
            }
            double reelSpeed = Math.Max(0.0, continuing + approach);
            // The impulse needed to cancel the separation and add the approach speed. For example,
            // continuing 0.1 plus approach 0.5 with an inverse mass of 0.001 gives 600.
            double targetRemove = reelSpeed / mass;
            double maximumForce = limits.RatedPull * pair.WinchPowerFraction;
            // Tension already recorded on the pair this tick uses up part of the rated pull. When
            // nothing is left and pulling is still wanted, the winch reports Stalled.
            double headroom = Math.Max(0.0, maximumForce - pair.TensionNewtons);
            if (headroom <= 1e-9 && targetRemove > 0.0)
            {
                pair.WinchStatus = WinchStatus.Stalled;
                return;
            }
            // The impulse cannot exceed the remaining force applied over one tick.
            double removed = Math.Min(targetRemove, headroom * dt);
            if (removed <= 0.0)
            {
                return;
            }
            Vec2D deltaV = geometry.Direction * removed;
            double slack = Math.Max(0.0, pair.MaxLength - limits.MinLength);
            // The cable shortens at most by the requested reel speed plus what
            // Prepare already took in this tick, and never below its minimum.
            double cableSpeed = Math.Max(0.0, (requested + pair.CableSpeedMetresPerSecond) * dt);
            double unclamped = Math.Min(slack, cableSpeed);
            // The scale is capped at dt and at the time the velocity change removed × mass would
            // need to cover the allowed cable travel.
            double scale = Math.Min(dt, unclamped / (removed * mass));
            bodyA.Impulse(deltaV, arm, scale);
            bodyB.Impulse(-deltaV, bearing, scale);
            // After the impulse, the cable shortens by the distance actually closed, capped by the
            // allowed travel and never below the minimum length.
            if (TryGeometry(world, pair, out Geometry actual))
            {
                double before = pair.MaxLength;
                double used = Math.Max(0.0, before - actual.Distance);
                pair.MaxLength = Math.Max(limits.MinLength, before - Math.Min(used, unclamped));
                pair.CableSpeedMetresPerSecond += (pair.MaxLength - before) / dt;
            }
            // The applied force is added to the pair's tension, and the same amount is added to
            // each vessel's rope tension.
            pair.TensionNewtons += removed / dt;
            a.State.LastRopeTensionNewtons += removed / dt;
            b.State.LastRopeTensionNewtons += removed / dt;
        }

        // The reel speed from which half the sampled approach braking can still
        // bring the load down to the seat speed over the remaining slack
        // (the finite-window form of Vf^2 = Vs^2 + 2ad).
        private static double ApproachSpeed(RopePair pair, Limits limits, double speed)
        {
            // At or below seat speed no easing is needed.
            if (speed <= SeatSpeedMetresPerSecond)
            {
                return speed;
            }
            double approachDeceleration = 0.5 * FreeDeceleration(pair);
            double slack = Math.Max(0.0, pair.MaxLength - limits.MinLength);
            // Example: a braking of 0.4 gives 0.2 here. With 2.5 m of slack, reachable is sqrt(1 +
            // 1) ≈ 1.41, so a request of 2 m/s eases to 1.41. With no samples, reachable is 1 and
            // the reel slows to seat speed.
            double reachable = Math.Sqrt(
                (SeatSpeedMetresPerSecond * SeatSpeedMetresPerSecond) + (2.0 * approachDeceleration * slack));
            return Math.Min(speed, Math.Max(SeatSpeedMetresPerSecond, reachable));
        }

        // Limits of one winch part. The taper's area ratio scales force and
        // draw, its square root scales cable reach; the gear trades speed for
        // force and extra power units raise both speed and draw.
        public static bool TryLimitsFor(PartDef def, GridPart part, out Limits limits)
        {
            limits = default;
            WinchSpec winch = def.Winch;
            if (winch == null)
            {
                return false;
            }
            // Example: an area ratio of 4 doubles both cable lengths and quadruples force and
            // draw. A gear of 2 then halves speed and doubles force again.
            double r = TankTaperResolver.OverrideAreaRatio(def, part);
            double core = Math.Sqrt(r);
            double minLength = winch.MinLengthMetres * core;
            double maxLength = winch.MaxLengthMetres * core;
            // A finite stored cable limit replaces the maximum, clamped between the tapered
            // minimum and maximum.
            if (part.WinchCableLimitMetres is double stored && double.IsFinite(stored))
            {
                maxLength = Math.Clamp(stored, minLength, maxLength);
            }
            double gear = Math.Clamp(part.WinchGear, 1.0, 100.0);
            double powerUnits = Math.Clamp(part.WinchPowerScale, 1.0, 10.0);
            limits = new Limits(
                minLength,
                maxLength,
                winch.ReelSpeedMetresPerSecond * powerUnits / gear,
                winch.MaxForceNewtons * r * gear,
                winch.PowerDrawKw * r * powerUnits,
                winch.Efficiency);
            // Every value must be finite and positive, the maximum must not be below the minimum,
            // and efficiency must not exceed 1. Otherwise the part has no winch limits.
            return Positive(limits.MinLength) && Positive(limits.MaxLength)
                && limits.MaxLength >= limits.MinLength
                && Positive(limits.Speed) && Positive(limits.Force)
                && Positive(limits.PowerKw) && Positive(limits.Efficiency)
                && limits.Efficiency <= 1.0;
        }

        private static bool TryLimits(Vessel owner, string partId, out Limits limits)
        {
            limits = default;
            // A missing blueprint, part or definition gives false with default limits.
            GridPart part = owner.Blueprint?.ByInstanceId(partId);
            PartDef def = part == null ? null : PartCatalog.Resolve(part);
            return part != null && def != null && TryLimitsFor(def, part, out limits);
        }

        private static bool Positive(double value)
        {
            return value > 0.0 && double.IsFinite(value);
        }

        // The winch has power while any unisolated battery of the network
        // holding it still has charge.
        private static bool HasMotorPower(Vessel owner, string partId)
        {
            GridBlueprint blueprint = owner.Blueprint;
            if (blueprint == null)
            {
                return false;
            }

            IReadOnlyList<BatteryNetwork> banks = BatteryNetworkResolver.Of(blueprint);
            // Only the first network containing the part is checked. A battery without a stored
            // charge entry uses its seed charge.
            for (int n = 0; n < banks.Count; n++)
            {
                BatteryNetwork network = banks[n];
                if (!network.PartInstanceIds.Contains(partId))
                {
                    continue;
                }
                string[] ids = network.BatteryIds;
                for (int b = 0; b < ids.Length; b++)
                {
                    if (!owner.State.IsolatedBatteryIds.Contains(ids[b])
                        && (owner.State.BatteryChargeKwh.TryGetValue(ids[b], out double charge)
                            ? charge
                            : network.BatterySeedCharges[b]) > 0.0)
                    {
                        return true;
                    }
                }
                return false;
            }
            return false;
        }

        // Only the network holding the winch part discharges, proportionally
        // to each member's own charge.
        private static double ConsumeEnergy(Vessel owner, string partId, double requestedJoules, double dt)
        {
            GridBlueprint blueprint = owner.Blueprint;
            if (blueprint == null || !Positive(requestedJoules))
            {
                return 0.0;
            }

            // One winch joins exactly one bank.
            IReadOnlyList<BatteryNetwork> banks = BatteryNetworkResolver.Of(blueprint);
            BatteryNetwork holder = null;
            for (int n = 0; n < banks.Count; n++)
            {
                if (banks[n].PartInstanceIds.Contains(partId))
                {
                    holder = banks[n];
                    break;
                }
            }
            if (holder == null)
            {
                return 0.0;
            }

            VesselState state = owner.State;
            string[] members = holder.BatteryIds;

            // The sum counts only non-isolated members. Negative stored charges count as zero, and
            // a missing entry uses the seed charge.
            double available = 0.0;
            for (int b = 0; b < members.Length; b++)
            {
                if (!state.IsolatedBatteryIds.Contains(members[b]))
                {
                    available += state.BatteryChargeKwh.TryGetValue(members[b], out double c)
                        ? Math.Max(0.0, c)
                        : holder.BatterySeedCharges[b];
                }
            }
            if (available <= 0.0)
            {
                return 0.0;
            }

            // Joules become kWh and are capped by what is available, so the returned energy can
            // fall short of the request.
            double usedKwh = Math.Min(available, requestedJoules / (1000.0 * 3600.0));
            // Every non-isolated member is scaled by the same factor. For example, taking 0.5 of 2
            // kWh gives a factor of 0.75, so a battery holding 1.2 drops to 0.9.
            double drop = Math.Max(0.0, 1.0 - usedKwh / available);
            for (int b = 0; b < members.Length; b++)
            {
                if (!state.IsolatedBatteryIds.Contains(members[b]))
                {
                    double c = state.BatteryChargeKwh.TryGetValue(members[b], out double m) ? Math.Max(0.0, m) : holder.BatterySeedCharges[b];
                    state.BatteryChargeKwh[members[b]] = c * drop;
                }
            }

            // The drawn energy turns back into kilowatts over dt. It is subtracted from the
            // vessel's net electric figure and, when the bank has an anchor id, from that group's
            // entry.
            double kilowatts = usedKwh * 3600.0 / dt;
            state.ChargeKwh = Math.Max(0.0, state.ChargeKwh - usedKwh);
            state.LastElectricNetKw -= kilowatts;
            if (holder.AnchorId != null)
            {
                state.ElectricNetKwByGroup.TryGetValue(holder.AnchorId, out double net);
                state.ElectricNetKwByGroup[holder.AnchorId] = net - kilowatts;
            }
            // Returns the joules actually drawn.
            return usedKwh * KilowattHoursToJoules;
        }

        /// <summary>
        /// Rejects pairs whose vessels are missing or the same, a non-positive cable length,
        /// unresolved anchors, and an anchor distance at or below LengthEpsilon or non-finite.
        /// </summary>
        private static bool TryGeometry(WorldState world, RopePair pair, out Geometry geometry)
        {
            geometry = default;
            Vessel a = world.ById(pair.VesselIdA);
            Vessel b = world.ById(pair.VesselIdB);
            if (a == null || b == null || ReferenceEquals(a, b) || !Positive(pair.MaxLength)
                || !RopeConstraintResolver.TryAnchorOffset(a, pair.PartInstanceIdA, pair.AnchorLocalA, out Vec2D offsetA)
                || !RopeConstraintResolver.TryAnchorOffset(b, pair.PartInstanceIdB, pair.AnchorLocalB, out Vec2D offsetB))
            {
                return false;
            }
            LocalFrame frame = LocalFrame.Around(a.State);
            Vec2D anchorA = frame.Position(a.State);
            // B is placed in A's local frame about A's primary body, so cross-body pairs share one
            // frame. Direction is the unit vector from A's anchor to B's.
            Vec2D anchorB = RopeConstraintResolver.PositionIn(in frame, world, b, a.PrimaryBody);
            Vec2D delta = anchorB - anchorA + offsetB - offsetA;
            double distance = delta.Length;
            if (distance <= LengthEpsilon || !double.IsFinite(distance))
            {
                return false;
            }
            geometry = new Geometry(a, b, offsetA, offsetB, delta / distance, distance);
            return true;
        }

        private static void Wake(Vessel vessel)
        {
            // Clears sleep, warp suspension, rails and the hazard point, so the vessel is
            // simulated fully on the next step.
            SleepResolver.WakeFromContact(vessel);
            vessel.SuspendedByWarp = false;
            vessel.Rails = null;
            vessel.HazardPoint = null;
        }
    }
}
