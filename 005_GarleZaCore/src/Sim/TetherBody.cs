/*
 * Groups vessels held together by grabber links, or pressed together along a rope's pull, into one
 * temporary rigid body at each rope end, so a rope impulse can move the whole group together.
 * BeginStep must run once per simulation step before any Pair call: it lists the vessels that have
 * grabbers and empties the per-world scratch caches. Pair then builds both ends through Build and
 * Gather, and contact probes and ground spans are shared across every Pair call in that step.
 * Build decides from the pull direction and the ground footprint whether the body slides only
 * along the ground, is fully held, or has its rotation locked. Impulse and Translate then push the
 * combined change back into every member vessel and wake it.
 */
using System.Runtime.CompilerServices;
using GarleZa.Core.Maths;

namespace GarleZa.Core.Sim;

internal readonly struct TetherBody
{
    private const double ContactMarginMetres = 0.03;
    private const double RestingReboundMetresPerSecond = 0.1;
    private const int MaxCarriedVessels = 32;
    private static readonly double GroundHoldPullDot = 1.0 / Math.Sqrt(1.81);
    /// <summary>
    /// One scratch workspace per world, created on first use; the weak table lets it be collected
    /// along with the world.
    /// </summary>
    private static readonly ConditionalWeakTable<WorldState, Workspace> Workspaces = new();

    private sealed class Workspace
    {
        internal readonly List<Vessel> A = [];
        internal readonly List<Vessel> B = [];
        internal readonly List<Vessel> Grabbers = [];
        internal readonly List<Vessel> Probed = [];
        internal readonly List<Vessel> From = [];
        internal readonly List<Vessel> To = [];
        /// <summary>
        /// From, To and Normal are parallel lists: entry p is a contact normal seen from From[p]
        /// toward To[p].
        /// </summary>
        internal readonly List<Vec2D> Normal = [];
        internal readonly List<Vec2D> PairNormals = [];
        /// <summary>
        /// GroundKnown and Ground are parallel lists that memoise each vessel's ground span for the
        /// current step.
        /// </summary>
        internal readonly List<Vessel> GroundKnown = [];
        internal readonly List<GroundSpan> Ground = [];
    }

    private readonly List<Vessel> _members;
    private readonly double _inverseMass;
    private readonly Vec2D _groundNormal;
    private readonly bool _linearHeld;
    private readonly LocalFrame _frame;
    private readonly Vec2D _center;
    internal readonly Vec2D Velocity;
    internal readonly double AngularVelocity;
    internal readonly double InverseInertia;

    private readonly record struct GroundSpan(bool Resting, Vec2D First, Vec2D Last);

    private TetherBody(
        List<Vessel> members, Vec2D groundNormal, bool linearHeld, bool rotationHeld)
    {
        _members = members;
        _groundNormal = groundNormal;
        // Positions are measured in a frame placed around the first member, and mass-weighted
        // offsets are taken from that member to keep the sums small.
        _frame = LocalFrame.Around(members[0].State);
        var anchor = _frame.Position(members[0].State);
        var localMass = Vec2D.Zero;
        var velocityMass = Vec2D.Zero;
        double mass = 0;
        bool anchored = false;
        for (int i = 0; i < members.Count; i++)
        {
            var vessel = members[i];
            double memberMass = VesselFuel.LiveMass(vessel);
            mass += memberMass;
            localMass += (_frame.Position(vessel.State) - anchor) * memberMass;
            velocityMass += vessel.State.Velocity * memberMass;
            // One terrain-anchored member is enough to pin the whole body: velocity, inverse mass
            // and inertia all become zero below.
            anchored |= RopeConstraintResolver.IsTerrainAnchored(vessel);
        }
        _linearHeld = anchored || linearHeld;
        // The 1e-9 floor avoids dividing by zero when every member has zero live mass.
        _center = anchor + localMass / Math.Max(mass, 1e-9);
        Velocity = anchored ? Vec2D.Zero : velocityMass / Math.Max(mass, 1e-9);
        double rotation = 0, drive = 0;
        for (int i = 0; i < members.Count; i++)
        {
            var vessel = members[i];
            var r = _frame.Position(vessel.State) - _center;
            double memberMass = VesselFuel.LiveMass(vessel);
            double vesselInertia = RopeConstraintResolver.InverseInertia(vessel);
            double vesselAcceptance = vesselInertia > 0 ? 1.0 / vesselInertia : 0;
            // Each member adds its own moment of inertia plus m·r² about the shared centre, the
            // parallel-axis rule; a member with zero inverse inertia adds only the m·r² term.
            rotation += vesselAcceptance + memberMass * r.LengthSquared;
            // The angular momentum about the centre: each member's spin plus the moment of its
            // momentum relative to the body's velocity.
            drive += vesselAcceptance * vessel.State.AngularVelocity
                + r.Cross((vessel.State.Velocity - Velocity) * memberMass);
        }
        _inverseMass = !anchored && mass > 1e-9 ? 1.0 / mass : 0;
        double inertia = !anchored && rotation > 1e-9 ? 1.0 / rotation : 0;
        // A rotation hold zeroes InverseInertia, so impulses cannot spin the body, but
        // AngularVelocity below still uses the unheld inertia.
        InverseInertia = rotationHeld ? 0 : inertia;
        AngularVelocity = drive * inertia;
    }

    internal static bool Pair(
        WorldState world, Vessel a, Vessel b, Vec2D anchorA, Vec2D anchorB, Vec2D pullOnA,
        out TetherBody bodyA, out TetherBody bodyB)
    {
        // The workspace comes from the same per-world table that BeginStep fills.
        var work = Workspaces.GetValue(world, static _ => new Workspace());
        bodyA = Build(world, work, a, anchorA, pullOnA, work.A, null, b);
        // The far end gets the opposite pull and is kept from absorbing vessels already gathered
        // for end A.
        bodyB = Build(world, work, b, anchorB, -pullOnA, work.B, work.A, null);
        // A vessel reached from both ends, for example through grabber links, which the exclusion
        // does not cover, makes the pair unusable and returns false.
        for (int i = 0; i < work.A.Count; i++)
            if (Contains(work.B, work.A[i]))
                return false;
        return true;
    }

    internal static void BeginStep(WorldState world)
    {
        var work = Workspaces.GetValue(world, static _ => new Workspace());
        var grabbers = work.Grabbers;
        grabbers.Clear();
        for (int i = 0; i < world.Vessels.Count; i++)
        {
            if (world.Vessels[i].State.GrabberAnchors.Count > 0)
                grabbers.Add(world.Vessels[i]);
        }
        work.Probed.Clear();
        work.From.Clear();
        work.To.Clear();
        work.Normal.Clear();
        work.GroundKnown.Clear();
        work.Ground.Clear();
    }

    private static TetherBody Build(
        WorldState world, Workspace work, Vessel seed, Vec2D anchor, Vec2D pull,
        List<Vessel> members, List<Vessel>? otherEnd, Vessel? otherSeed)
    {
        Gather(world, work, seed, pull, members, otherEnd, otherSeed);
        // Up is the radial direction from the coordinate origin to the seed. It falls back to zero
        // when the position is degenerate, which makes pullAlongUp zero and leaves the body free.
        double radius = seed.State.Position.Length;
        var up = radius > 1e-6 && double.IsFinite(radius)
            ? seed.State.Position / radius
            : Vec2D.Zero;
        double pullAlongUp = pull.Dot(up);
        // Only a pull with a downward component onto resting ground uses ground handling;
        // otherwise the body moves freely in every direction.
        if (pullAlongUp >= 0
            || !TryGroundFootprint(world, work, members, anchor, up,
                out double min, out double max))
            return new TetherBody(members, Vec2D.Zero, false, false);
        // A downward pull component of at least GroundHoldPullDot holds the body completely in
        // place. Rotation is locked too when the ground footprint covers the anchor, for example a
        // span from −2 to 3 metres along the tangent, since 0 lies between them.
        bool held = -pullAlongUp >= GroundHoldPullDot;
        return new TetherBody(members, up, held, held && min <= 0 && max >= 0);
    }

    private static void Gather(
        WorldState world, Workspace work, Vessel seed, Vec2D pull,
        List<Vessel> members, List<Vessel>? otherEnd, Vessel? otherSeed)
    {
        // A breadth-first walk: members grows while it is being read, so each added vessel is
        // expanded later in the same loop.
        members.Clear();
        members.Add(seed);
        var grabbers = work.Grabbers;
        for (int i = 0; i < members.Count; i++)
        {
            var vessel = members[i];
            for (int g = 0; g < grabbers.Count; g++)
            {
                var grabber = grabbers[g];
                // Only grabbers orbiting the seed's primary body are considered, and their targets
                // must share it as well.
                if (!ReferenceEquals(grabber.PrimaryBody, seed.PrimaryBody))
                    continue;
                foreach (var anchor in grabber.State.GrabberAnchors.Values)
                {
                    if (anchor.Kind != GrabberAnchorKind.Vessel
                        || grabber.Blueprint?.ByInstanceId(anchor.PartInstanceId) == null)
                        continue;
                    var target = anchor.TargetVesselId == null
                        ? null : world.ById(anchor.TargetVesselId);
                    if (target == null
                        || !ReferenceEquals(target.PrimaryBody, seed.PrimaryBody))
                        continue;
                    // Links are followed in both directions: from grabber to target, and from
                    // target back to grabber.
                    var candidate = ReferenceEquals(vessel, grabber)
                        ? target
                        : ReferenceEquals(vessel, target) ? grabber : null;
                    if (candidate != null && !Contains(members, candidate))
                        members.Add(candidate);
                }
            }
            // The cap limits only growth through contacts; grabber links above it can still push
            // the count past MaxCarriedVessels.
            if (members.Count >= MaxCarriedVessels) continue;
            Probe(world, work, vessel);
            for (int p = 0; p < work.From.Count && members.Count < MaxCarriedVessels; p++)
            {
                if (!ReferenceEquals(work.From[p], vessel))
                    continue;
                var candidate = work.To[p];
                // A contact joins the body only when its normal points along the pull by more than
                // 0.25, it is not on the other end, and Settle accepts it.
                if (work.Normal[p].Dot(pull) > 0.25
                    && !ReferenceEquals(candidate, otherSeed)
                    && (otherEnd == null || !Contains(otherEnd, candidate))
                    && !Contains(members, candidate)
                    && Settle(vessel, candidate, work.Normal[p]))
                    members.Add(candidate);
            }
        }
    }

    private static void Probe(WorldState world, Workspace work, Vessel vessel)
    {
        // Each vessel is probed at most once per step. Pairs with vessels probed earlier are
        // skipped because those pairs were already recorded from the other side.
        if (Contains(work.Probed, vessel)) return;
        work.Probed.Add(vessel);
        for (int i = 0; i < world.Vessels.Count; i++)
        {
            var other = world.Vessels[i];
            if (ReferenceEquals(other, vessel) || Contains(work.Probed, other))
                continue;
            var normals = work.PairNormals;
            normals.Clear();
            OrbitalContactResolver.CollectContactNormals(
                world, vessel, other, ContactMarginMetres, normals);
            for (int n = 0; n < normals.Count; n++)
            {
                // Every normal is stored in both directions, negated for the reverse, so later
                // lookups only need to match From.
                work.From.Add(vessel);
                work.To.Add(other);
                work.Normal.Add(normals[n]);
                work.From.Add(other);
                work.To.Add(vessel);
                work.Normal.Add(-normals[n]);
            }
        }
    }

    private static bool Settle(Vessel pusher, Vessel pressed, Vec2D normal)
    {
        var frame = LocalFrame.Around(pusher.State);
        var offset = frame.Position(pressed.State) - frame.Position(pusher.State);
        var pusherVelocity = pusher.State.Velocity
            + Vec2D.SpinVelocity(pusher.State.AngularVelocity, offset);
        // A positive approach means the pressed vessel is moving away from the pusher along the
        // normal.
        double approach = (pressed.State.Velocity - pusherVelocity).Dot(normal);
        // Separation faster than the resting rebound means the vessels are parting, so the contact
        // is not carried.
        if (approach > RestingReboundMetresPerSecond) return false;
        if (approach <= 0) return true;
        double inverseA = RopeConstraintResolver.InverseMass(pusher);
        double inverseB = RopeConstraintResolver.InverseMass(pressed);
        double total = inverseA + inverseB;
        if (total <= 1e-12) return true;
        // Removes the separating speed by splitting it by inverse mass. For example, approach 0.06
        // with inverse masses 0.5 and 0.25 gives delta 0.08·normal: the pusher gains 0.04 and the
        // pressed vessel loses 0.02, so the relative speed along the normal drops to zero.
        var delta = normal * (approach / total);
        pusher.State.Velocity += delta * inverseA;
        pressed.State.Velocity -= delta * inverseB;
        Wake(pusher);
        Wake(pressed);
        return true;
    }

    private static bool TryGroundFootprint(
        WorldState world, Workspace work, List<Vessel> members, Vec2D anchor, Vec2D up,
        out double min, out double max)
    {
        var tangent = new Vec2D(-up.Y, up.X);
        min = double.PositiveInfinity;
        max = double.NegativeInfinity;
        for (int i = 0; i < members.Count; i++)
        {
            var vessel = members[i];
            // Members rising faster than the rebound threshold do not count as standing on the
            // ground.
            if (vessel.State.Velocity.Dot(up) > RestingReboundMetresPerSecond)
                continue;
            var ground = GroundOf(world, work, vessel);
            if (!ground.Resting) continue;
            // Each span's end points are projected onto the ground tangent, measured from the rope
            // anchor.
            double first = (ground.First - anchor).Dot(tangent);
            double last = (ground.Last - anchor).Dot(tangent);
            min = Math.Min(min, Math.Min(first, last));
            max = Math.Max(max, Math.Max(first, last));
        }
        // With no resting member, min stays +∞ and max stays −∞, so this returns false.
        return min <= max;
    }

    private static GroundSpan GroundOf(WorldState world, Workspace work, Vessel vessel)
    {
        for (int i = 0; i < work.GroundKnown.Count; i++)
            if (ReferenceEquals(work.GroundKnown[i], vessel))
                return work.Ground[i];
        // Queried once per vessel per step; BeginStep clears the memo.
        bool resting = SurfaceContactResolver.TryGroundSupportSpan(
            world, vessel, out var first, out var last);
        var span = new GroundSpan(resting, first, last);
        work.GroundKnown.Add(vessel);
        work.Ground.Add(span);
        return span;
    }

    private static bool Contains(List<Vessel> vessels, Vessel vessel)
    {
        for (int i = 0; i < vessels.Count; i++)
            if (ReferenceEquals(vessels[i], vessel)) return true;
        return false;
    }

    internal double InverseMassAlong(Vec2D direction)
    {
        if (_linearHeld) return 0;
        double normal = direction.Dot(_groundNormal);
        // Removes the part of the direction that lies along the ground normal: along the normal
        // this gives 0, and square to it gives the full inverse mass.
        return _inverseMass * Math.Max(0, 1 - normal * normal);
    }

    internal Vec2D OffsetFromCenter(Vessel member, Vec2D offset)
        => _frame.Position(member.State) + offset - _center;

    internal Vec2D PointVelocity(Vec2D offset)
        => Velocity + Vec2D.SpinVelocity(AngularVelocity, offset);

    internal void Impulse(
        Vec2D impulse, Vec2D offset, double motionSeconds = 0)
    {
        // On ground the linear change keeps only its component along the tangent; angular still
        // comes from the full impulse.
        var linear = _linearHeld ? Vec2D.Zero : Tangential(impulse) * _inverseMass;
        double angular = offset.Cross(impulse) * InverseInertia;
        if (angular == 0 && linear.LengthSquared == 0) return;
        for (int i = 0; i < _members.Count; i++)
        {
            var vessel = _members[i];
            var offsetFromCenter = _frame.Position(vessel.State) - _center;
            vessel.State.Velocity += linear
                + Vec2D.SpinVelocity(angular, offsetFromCenter);
            vessel.State.AngularVelocity += angular;
            // When motionSeconds is given, the velocity change is also applied as motion over that
            // time. Each member moves by the linear change, swings about the centre by the added
            // angle, and has its velocity relative to Velocity plus the linear change rotated by
            // that angle.
            if (motionSeconds > 0)
            {
                double angle = angular * motionSeconds;
                double cos = Math.Cos(angle), sin = Math.Sin(angle);
                vessel.State.MoveBy(
                    linear * motionSeconds
                    + offsetFromCenter.Rotated(cos, sin) - offsetFromCenter);
                var target = Velocity + linear;
                vessel.State.Velocity = target
                    + (vessel.State.Velocity - target).Rotated(cos, sin);
                vessel.State.Angle = Angles.WrapPi(vessel.State.Angle + angle);
            }
            Wake(vessel);
        }
    }

    internal void Translate(Vec2D delta)
    {
        if (_linearHeld) return;
        // The move is projected onto the ground tangent, so a grounded body slides but never moves
        // into or off the ground.
        delta = Tangential(delta);
        for (int i = 0; i < _members.Count; i++)
        {
            _members[i].State.MoveBy(delta);
            Wake(_members[i]);
        }
    }

    private Vec2D Tangential(Vec2D v)
        => v - _groundNormal * v.Dot(_groundNormal);

    private static void Wake(Vessel vessel)
    {
        // Any change to a member clears sleep, warp suspension, rails and hazard point, so the
        // vessel is simulated actively again.
        SleepResolver.WakeFromContact(vessel);
        vessel.SuspendedByWarp = false;
        vessel.Rails = null;
        vessel.HazardPoint = null;
    }
}
