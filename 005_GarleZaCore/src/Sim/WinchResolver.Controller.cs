/*
 * Seats a reeled-in load onto the vessel that owns its winch, and frees it again on pay-out or
 * detach. SeatReeledLoads walks the rope pairs. For each pair between two vessels, TrySeatOn
 * checks cable length, tautness, hull contact, both vessels' eligibility, the lock policy and the
 * relative anchor speed. Only then does DockingResolver.CapturePosed join them, and a
 * WinchLoadSeatedEvent records the origin shift. A seated pair has both ends on one vessel, joined
 * by a Capture bond that SeatBond finds. ReleaseSeatedLoad undoes that seat through
 * DockingResolver.UndockCore.
 */
using System.Collections.Generic;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Assemblies;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.Core.Sim
{
    public static partial class WinchResolver
    {
        /// <summary>
        /// Once both ends are Hold, Prepare returns at its first check on later ticks, so the
        /// status written here stays until a new Command arrives.
        /// </summary>
        private static void Stop(RopePair pair, WinchStatus status)
        {
            pair.CommandA = WinchCommand.Hold;
            pair.CommandB = WinchCommand.Hold;
            pair.WinchStatus = status;
        }

        /// <summary>
        /// End A commands whenever CommandA is not Hold, otherwise end B does. For example, with
        /// CommandA Hold and CommandB ReelIn, the owner is vessel B with part B. Hold or Detach as
        /// the picked command, a missing vessel, or a part without winch limits all give false.
        /// </summary>
        private static bool TryController(
            WorldState world, RopePair pair, out Vessel owner, out string partId,
            out WinchCommand command, out Limits limits)
        {
            bool a = pair.CommandA != WinchCommand.Hold;
            owner = world.ById(a ? pair.VesselIdA : pair.VesselIdB);
            partId = a ? pair.PartInstanceIdA : pair.PartInstanceIdB;
            command = a ? pair.CommandA : pair.CommandB;
            // Assigned before the short-circuit so the out parameter is set even when TryLimits is
            // never reached.
            limits = default;
            return owner != null
                && (command == WinchCommand.ReelIn || command == WinchCommand.PayOut)
                && TryLimits(owner, partId, out limits);
        }

        public static bool IsSeated(WorldState world, RopePair pair)
        {
            // After a seat the two ends share one vessel id, so pairs spanning two vessels cannot
            // be seated.
            if (pair.VesselIdA != pair.VesselIdB)
            {
                return false;
            }
            Vessel vessel = world.ById(pair.VesselIdA);
            // The pair counts as seated only while a Capture bond for which Anchors holds on these
            // two part ids still exists.
            return vessel != null && SeatBond(vessel, pair.PartInstanceIdA, pair.PartInstanceIdB) != null;
        }

        public static void SeatReeledLoads(WorldState world)
        {
            List<RopePair> pairs = world.RopePairs;
            // The condition rereads Count each pass because a seat can change the rope pair list.
            for (int p = 0; p < pairs.Count; p++)
            {
                if (TrySeat(world, pairs[p]))
                {
                    // Seating merges two vessels; start over with the new pairs.
                    p = -1;
                }
            }
        }

        private static bool TrySeat(WorldState world, RopePair pair)
        {
            // A pair with either end paying out, or already on one vessel, never seats.
            if (pair.CommandA == WinchCommand.PayOut || pair.CommandB == WinchCommand.PayOut
                || pair.VesselIdA == pair.VesselIdB)
            {
                return false;
            }
            Vessel a = world.ById(pair.VesselIdA);
            Vessel b = world.ById(pair.VesselIdB);
            if (a == null || b == null)
            {
                return false;
            }
            // End A is tried as the winch owner first. End B is tried only if A's attempt fails.
            return TrySeatOn(world, pair, a, pair.PartInstanceIdA, pair.CommandA, b, pair.PartInstanceIdB)
                || TrySeatOn(world, pair, b, pair.PartInstanceIdB, pair.CommandB, a, pair.PartInstanceIdA);
        }

        private static bool TrySeatOn(
            WorldState world, RopePair pair, Vessel owner, string winchId, WinchCommand command,
            Vessel load, string loadPartId)
        {
            // The owner's part must resolve to winch limits, both vessels must orbit the same
            // primary body object, and the anchors must give a valid geometry.
            if (!TryLimits(owner, winchId, out Limits limits)
                || !ReferenceEquals(owner.PrimaryBody, load.PrimaryBody)
                || !TryGeometry(world, pair, out Geometry geometry))
            {
                return false;
            }
            // Fully reeled means the cable sits within LengthEpsilon of its minimum. Taut means
            // the anchors are no more than SeatSlackMetres short of the cable length. For example,
            // with MaxLength 2.0, a distance of 1.96 is taut.
            bool fullyReeled = pair.MaxLength <= limits.MinLength + LengthEpsilon;
            bool taut = geometry.Distance >= pair.MaxLength - SeatSlackMetres;
            if (fullyReeled)
            {
                // A fully reeled load seats whatever the command, unless it is more than 0.05 m
                // beyond the cable and not touching. Otherwise the winch must be reeling in, taut
                // and touching.
                if (geometry.Distance > pair.MaxLength + SeatSlackMetres && !Touching(world, owner, load))
                {
                    return false;
                }
            }
            else if (command != WinchCommand.ReelIn || !taut || !Touching(world, owner, load))
            {
                return false;
            }
            // The winch vessel and the load must each pass the CanSeat check.
            if (!CanSeat(world, owner) || !CanSeat(world, load))
            {
                return false;
            }
            if (CraftLockPolicy.JoinRefused(world, owner, load))
            {
                return false;
            }

            Vessel a = geometry.A;
            Vessel b = geometry.B;
            Vec2D velocityA = RopeConstraintResolver.VelocityAtOffset(a, geometry.OffsetA, a.State.Velocity);
            Vec2D velocityB = RopeConstraintResolver.VelocityAtOffset(b, geometry.OffsetB, b.State.Velocity);
            // Squared lengths are compared, so the 0.5 m/s limit becomes 0.25 with no square root.
            if ((velocityB - velocityA).LengthSquared
                > SeatMaxRelativeSpeedMetresPerSecond * SeatMaxRelativeSpeedMetresPerSecond)
            {
                return false;
            }

            // Read before the capture so the event describes the vessels as they were before
            // joining.
            bool wasActive = world.ActiveVesselId == owner.Id || world.ActiveVesselId == load.Id;
            string loadName = load.Name;
            // The frame is built once around the owner's pre-capture state. Measuring the owner in
            // the same frame afterwards gives OriginShift.
            LocalFrame frame = LocalFrame.Around(owner.State);
            Vec2D originWas = frame.Position(owner.State);
            // When the capture fails, no event is added and the pair stays as it was.
            if (!DockingResolver.CapturePosed(world, owner, load, winchId, loadPartId, "Winched in " + loadName))
            {
                return false;
            }
            world.SimEvents.Add(new WinchLoadSeatedEvent
            {
                OriginVesselId = owner.Id,
                LoadName = loadName,
                OriginShift = frame.Position(owner.State) - originWas,
                WasActive = wasActive
            });
            return true;
        }

        private static bool Touching(WorldState world, Vessel owner, Vessel load)
        {
            // The thread-static list is reused and cleared before and after, so no normals carry
            // over between calls.
            List<Vec2D> normals = _seatContacts ??= new List<Vec2D>();
            normals.Clear();
            OrbitalContactResolver.CollectContactNormals(world, owner, load, SeatSlackMetres, normals);
            bool touching = normals.Count > 0;
            normals.Clear();
            return touching;
        }

        private static bool CanSeat(WorldState world, Vessel vessel)
        {
            // Only player vessels with a blueprint can seat, and none that are remote, ghost,
            // frozen by the host, suspended by warp, anchored, or holding grabber anchors of their
            // own.
            if (vessel.Kind != VesselKind.Player || vessel.Blueprint == null || vessel.Remote || vessel.Ghost
                || vessel.FrozenByHost || vessel.SuspendedByWarp || vessel.Anchored
                || vessel.State.GrabberAnchors.Count > 0)
            {
                return false;
            }
            WorldVesselCollection vessels = world.Vessels;
            // A vessel held by any other vessel's grabber through a Vessel-kind anchor is also
            // refused.
            for (int v = 0; v < vessels.Count; v++)
            {
                Dictionary<string, GrabberAnchor> anchors = vessels[v].State.GrabberAnchors;
                if (anchors.Count == 0)
                {
                    continue;
                }
                foreach (GrabberAnchor anchor in anchors.Values)
                {
                    if (anchor.Kind == GrabberAnchorKind.Vessel && anchor.TargetVesselId == vessel.Id)
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Returns false only when a motor is required and cannot turn, which makes Command reject
        /// the pay-out. Every case where there is nothing to release returns true. Only the first
        /// pair with both ends on the owner and this winch at either end is examined.
        /// </summary>
        private static bool ReleaseSeatedLoad(WorldState world, Vessel owner, string winchId, bool needsMotor)
        {
            List<RopePair> pairs = world.RopePairs;
            for (int p = 0; p < pairs.Count; p++)
            {
                RopePair pair = pairs[p];
                if (pair.VesselIdA != owner.Id || pair.VesselIdB != owner.Id
                    || (pair.PartInstanceIdA != winchId && pair.PartInstanceIdB != winchId))
                {
                    continue;
                }
                StructureBond bond = SeatBond(owner, pair.PartInstanceIdA, pair.PartInstanceIdB);
                if (bond == null)
                {
                    return true;
                }
                // Pay-out needs battery charge, valid limits, and cable still below its maximum.
                // Detach passes needsMotor false and skips this check.
                if (needsMotor && (!HasMotorPower(owner, winchId)
                    || !TryLimits(owner, winchId, out Limits limits) || pair.MaxLength >= limits.MaxLength - LengthEpsilon))
                {
                    return false;
                }
                // The undock happens only when the seat bond is the first Dock or Capture bond on
                // the winch part. Otherwise the call returns true and nothing is undocked.
                if (!ReferenceEquals(FirstPortBond(owner, winchId), bond))
                {
                    return true;
                }
                bool wasActive = world.ActiveVesselId == owner.Id;
                PreciseVec2 originWas = owner.State.PrecisePosition;
                // A null result means nothing separated, so no event is added.
                string detached = DockingResolver.UndockCore(world, owner, winchId, 0.0, false, false);
                if (detached == null)
                {
                    return true;
                }
                world.SimEvents.Add(new WinchLoadReleasedEvent
                {
                    OriginVesselId = owner.Id,
                    FreedVesselId = detached,
                    OriginShift = owner.State.PrecisePosition - originWas,
                    WasActive = wasActive
                });
                return true;
            }
            return true;
        }

        private static StructureBond SeatBond(Vessel vessel, string partA, string partB)
        {
            // Returns the first Capture bond for which Anchors holds on the two part ids, or null
            // when there is none.
            IReadOnlyList<StructureBond> bonds = vessel.Structure.Bonds;
            for (int i = 0; i < bonds.Count; i++)
            {
                if (bonds[i].Kind == BondKind.Capture && bonds[i].Anchors(partA, partB))
                {
                    return bonds[i];
                }
            }
            return null;
        }
        private static StructureBond FirstPortBond(Vessel vessel, string partId)
        {
            // The order of Structure.Bonds decides which bond comes first when the part has
            // several.
            IReadOnlyList<StructureBond> bonds = vessel.Structure.Bonds;
            for (int i = 0; i < bonds.Count; i++)
            {
                StructureBond bond = bonds[i];
                if (bond.Kind is BondKind.Dock or BondKind.Capture
                    && (bond.ParentPartId == partId || bond.ChildPartId == partId))
                {
                    return bond;
                }
            }
            return null;
        }
    }
}
