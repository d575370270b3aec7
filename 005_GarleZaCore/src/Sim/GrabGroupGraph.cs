using System.Diagnostics.CodeAnalysis;
using GarleZa.Core.Maths;
using GarleZa.Core.Orbit;

namespace GarleZa.Core.Sim;

/// <summary>
/// The rigid-link graph of grabber-grabbed vessels. One link per adopted grab: the grabber
/// vessel's grabber part is rigidly clipped to the grabbed vessel's anchor point, so the two
/// vessels share that point everywhere. Groups are the connected components of the graph,
/// and each group's joint state is solved as a single rigid body.
/// </summary>
/// <remarks>
/// <para><b>Build</b> walks <see cref="VesselState.GrabberAnchors"/> of every local vessel
/// in ordinal part-id order, and every <see cref="GrabberAnchorKind.Vessel"/> anchor that
/// rides a grabber part and whose <see cref="GrabberAnchor.TargetVesselId"/> names another
/// loaded, local vessel becomes an edge.</para>
///
/// <para><b>Solve</b> lays every member out from the group's root through the exact anchor
/// transforms. A fixed group keeps its root's motion; a free group keeps its mass-weighted
/// centre of mass, its linear momentum and its angular momentum about the centre of mass.
/// Deterministic: BFS from each root over edges in insertion order, no unordered iteration
/// anywhere.</para>
/// </remarks>
public sealed class GrabGroupGraph
{
    /// <summary>
    /// This one constant serves as the mass floor, the inertia threshold and the relative tolerance
    /// of the balanced-offset test.
    /// </summary>
    private const double CentreOfMassRelativeTolerance = 1e-09;

    private readonly Dictionary<string, Vessel> _byId = new(StringComparer.Ordinal);
    /// <summary>
    /// Reference equality keeps distinct vessel objects as separate nodes whatever their own
    /// equality rules.
    /// </summary>
    private readonly Dictionary<Vessel, int> _indexOf = new(ReferenceEqualityComparer.Instance);
    private readonly List<Vessel> _nodes = [];

    // Edge k connects EdgeOwner[k] (the vessel whose grabber part holds the anchor) to
    // EdgeTarget[k]; groups are filled once at Build and never change until the next one.
    private int[] _edgeOwner = [];
    private int[] _edgeTarget = [];
    private GrabberAnchor[] _edgeAnchor = [];
    private int _edgeCount;
    private int[] _adjStart = [];
    private int[] _adj = [];
    /// <summary>
    /// Holds degree counts, then write positions, during BuildAdjacency.
    /// </summary>
    private int[] _cursor = [];
    private int[] _order = [];
    private int[] _parentEdge = [];
    /// <summary>
    /// Holds the pass (1 or 2) that last visited each node. 0 means the node is not yet in a group.
    /// </summary>
    private int[] _mark = [];
    private int[] _groupOf = [];
    private bool[] _fixedNode = [];
    /// <summary>
    /// One slot, so the sentinel entry exists before any node capacity is allocated.
    /// </summary>
    private int[] _groupStart = new int[1];
    private bool[] _groupFixed = [];
    private int _groupCount;

    // Per-pass layout scratch, one slot per node (BFS order slots are discovery order —
    // a parent is always discovered before its child, so no solve pass ever reads an
    // unwritten position).
    private Vec2D[] _layoutPos = [];
    private double[] _layoutAngle = [];

    /// <summary>
    /// The group conic last installed on a leader, kept so the next carry of the same
    /// conic at the same state reuses it.
    /// </summary>
    /// <param name="Rails">The conic installed on the leader.</param>
    /// <param name="Stamp">The last carry round that reused or installed this conic.</param>
    private readonly record struct CachedConic(RailsState Rails, int Stamp);

    private readonly Dictionary<Vessel, CachedConic> _conicCache = new(ReferenceEqualityComparer.Instance);
    private readonly List<Vessel> _staleScratch = [];
    private int _carryStamp;

    private readonly List<GrabberAnchor> _anchorScratch = [];

    /// <summary>Number of connected components after the last <see cref="Build"/>.</summary>
    public int GroupCount => _groupCount;

    /// <summary>Member count of group <paramref name="group"/>.</summary>
    public int GroupSize(int group) => _groupStart[group + 1] - _groupStart[group];

    /// <summary>Member <paramref name="index"/> of group <paramref name="group"/>; the root is <c>Member(group, 0)</c>.</summary>
    public Vessel Member(int group, int index) => _nodes[_order[_groupStart[group] + index]];

    /// <summary>The representative (index 0) of group <paramref name="group"/>.</summary>
    public Vessel Root(int group) => Member(group, 0);

    /// <summary>Whether group <paramref name="group"/> contains a pinned vessel and every layout pass refuses to move it.</summary>
    public bool IsFixed(int group) => _groupFixed[group];

    internal int EdgeCount => _edgeCount;

    internal string EdgePartId(int edge) => _edgeAnchor[edge].PartInstanceId;

    /// <summary>
    /// Whether <paramref name="a"/> and <paramref name="b"/> belong to the same group in
    /// the last built graph. A vessel that is not a graph node is not in the group of
    /// anything. Reads the flat group array in place and allocates nothing.
    /// </summary>
    public bool SameGroup(Vessel a, Vessel b) =>
        _nodes.Count != 0 && _indexOf.TryGetValue(a, out int ia)
        && _indexOf.TryGetValue(b, out int ib) && _groupOf[ia] == _groupOf[ib];

    /// <summary>
    /// The group a node belongs to, without enumerating it. <paramref name="group"/>
    /// is only valid until the next build.
    /// </summary>
    public bool TryGroupOf(Vessel vessel, out int group)
    {
        group = -1;
        if (_nodes.Count == 0 || !_indexOf.TryGetValue(vessel, out int index))
            return false;
        group = _groupOf[index];
        return true;
    }

    /// <summary>
    /// Clears every carried flag, drops the cached conics no carry of the last round
    /// reused or installed, and starts a new carry round.
    /// </summary>
    public void ResetCarry()
    {
        // Carried flags are cleared here as well, so no carry spans rounds.
        if (_carryCount > 0)
        {
            Array.Clear(_groupCarried);
            _carryCount = 0;
        }
        if (_conicCache.Count > 0)
        {
            _staleScratch.Clear();
            foreach (var (vessel, cached) in _conicCache)
            {
                // An entry survives only if it was reused or installed in the round now ending.
                // The stamp then moves on.
                if (cached.Stamp != _carryStamp)
                    _staleScratch.Add(vessel);
            }
            for (int i = 0; i < _staleScratch.Count; i++)
                _conicCache.Remove(_staleScratch[i]);
            _staleScratch.Clear();
        }
        _carryStamp++;
    }

    /// <summary>
    /// True when group <paramref name="group"/> is carried this tick, between
    /// <see cref="BeginCarry"/> and <see cref="EndCarry"/>.
    /// </summary>
    public bool IsCarried(int group) => _carryCount > 0 && _groupCarried[group];

    /// <summary>True when <paramref name="vessel"/> is one of its group's carried followers
    /// (carried this tick, not the leader).</summary>
    public bool IsCarriedFollower(Vessel vessel)
    {
        if (_carryCount == 0 || !_indexOf.TryGetValue(vessel, out int index))
            return false;
        int group = _groupOf[index];
        return _groupCarried[group] && !ReferenceEquals(_carryFrame[group].Leader, vessel);
    }

    /// <summary>
    /// Rebuilds the graph and every group from the currently running vessels.
    /// </summary>
    /// <param name="world">The world whose running vessels and grabber anchors are graphed.</param>
    public void Build(WorldState world)
    {
        ClearGraph();

        var vessels = world.Vessels;
        bool anyAnchors = false;
        for (int v = 0; v < vessels.Count; v++)
        {
            if (vessels[v].State.GrabberAnchors.Count != 0)
            {
                anyAnchors = true;
                break;
            }
        }
        if (!anyAnchors)
            return;

        IndexVessels(world);

        for (int v = 0; v < vessels.Count; v++)
        {
            Vessel vessel = vessels[v];
            // Remote vessels never own an edge.
            if (vessel.Remote || vessel.State.GrabberAnchors.Count == 0)
                continue;

            // Ordinal on part id, so edges are added in a deterministic order.
            _anchorScratch.Clear();
            foreach (GrabberAnchor anchor in vessel.State.GrabberAnchors.Values)
                _anchorScratch.Add(anchor);
            // Sorting ordinally on part id makes the edge order, and with it node indices, BFS
            // order and roots, independent of dictionary enumeration order.
            _anchorScratch.Sort((a, b) => string.CompareOrdinal(a.PartInstanceId, b.PartInstanceId));

            foreach (GrabberAnchor anchor in _anchorScratch)
            {
                if (anchor.Kind != GrabberAnchorKind.Vessel)
                    continue;
                string? targetId = anchor.TargetVesselId;
                // Unknown ids, self-grabs and remote targets add no edge.
                if (targetId is null
                    || !_byId.TryGetValue(targetId, out Vessel? target)
                    || ReferenceEquals(target, vessel) || target.Remote)
                    continue;
                // The anchor must ride a grabber part on the grabber vessel — anything else
                // is a stale/foreign anchor.
                if (!GrabberResolver.IsGrabber(vessel, anchor.PartInstanceId))
                    continue;

                // Nodes are created on first use by an edge, so only linked vessels become nodes.
                // n can be zero even when anchors exist.
                AddEdge(NodeOf(vessel), NodeOf(target), anchor);
            }
        }

        // From here VesselById finds nothing until the next IndexVessels.
        _byId.Clear();

        int n = _nodes.Count;
        if (n == 0)
            return;

        // Fixed flags are read once per build.
        for (int v = 0; v < n; v++)
        {
            Vessel vessel = _nodes[v];
            // A vessel is fixed when it is frozen by the host, anchored, or gripping the terrain
            // of its own primary body.
            _fixedNode[v] = vessel.FrozenByHost
                || vessel.Anchored
                || HasTerrainGrip(vessel);
        }

        BuildAdjacency(n);
        BuildGroups(world, n);
    }

    /// <summary>
    /// Refreshes the id index over <paramref name="world"/>'s current vessels without
    /// rebuilding the graph, so id lookups (<see cref="VesselById"/>) work at any point
    /// between builds. <see cref="Build"/> refreshes it itself.
    /// </summary>
    public void IndexVessels(WorldState world)
    {
        _byId.Clear();
        var vessels = world.Vessels;
        for (int v = 0; v < vessels.Count; v++)
            _byId.TryAdd(vessels[v].Id, vessels[v]);
    }

    /// <summary>
    /// The indexed vessel with the given id, or null if none (or the index is empty).
    /// </summary>
    /// <param name="id">The vessel id to look up.</param>
    /// <returns>The indexed vessel, or null.</returns>
    public Vessel? VesselById(string id) => _byId.TryGetValue(id, out Vessel? vessel) ? vessel : null;

    /// <summary>
    /// Solves every group: members get their exact link layout, a fixed member is never
    /// moved, and a group whose members all ride one consistent conic is left on it.
    /// Groups with a member suspended by warp are skipped.
    /// </summary>
    /// <param name="world">The world whose vessels the groups reference.</param>
    public void Solve(WorldState world)
    {
        for (int g = 0; g < _groupCount; g++)
        {
            int start = _groupStart[g];
            int end = _groupStart[g + 1];

            bool hasWarp = false;
            // A single warp-suspended member skips the whole group.
            for (int m = start; m < end; m++)
                hasWarp |= _nodes[_order[m]].SuspendedByWarp;

            // A group already on one consistent conic is left on it untouched.
            if (!hasWarp && !RidesConsistentRails(start, end, out _))
            {
                // Convert the group into one frame — the root's primary.
                Vessel primary = _nodes[_order[start]];
                // Every member is brought into the root's primary frame before layout, so all
                // positions are in one frame.
                for (int m = start + 1; m < end; m++)
                {
                    Vessel member = _nodes[_order[m]];
                    if (!ReferenceEquals(member.PrimaryBody, primary.PrimaryBody))
                        SoiResolver.ConvertFrame(member.PrimaryBody, primary.PrimaryBody, member,
                            world.EvalTime, world.BodyMotion);
                }
                LocalFrame frame = LocalFrame.Around(primary.State);
                // Layout must run first, because both solves read _layoutPos and _layoutAngle.
                Layout(in frame, start, end);
                if (_groupFixed[g])
                    SolveFixed(in frame, start, end);
                else
                    SolveFree(in frame, start, end);
            }
        }
    }

    // --- Carried groups -------------------------------------------------------------------

    /// <summary>How <see cref="EndCarry"/> handed a carried group back.</summary>
    public enum CarryOutcome
    {
        /// <summary>The members were placed around the leader's carried state.</summary>
        Moved = 0,

        /// <summary>The leader was asleep, frozen or anchored and was restored.</summary>
        Held = 1,

        /// <summary>The leader was suspended by warp and was restored.</summary>
        Frozen = 2,

        /// <summary>The leader is no longer in the world.</summary>
        LeaderLost = 3,
    }

    /// <summary>Per-group carry state between a carried group's Begin and End.</summary>
    /// <param name="Leader">The group member that stands in for the whole group.</param>
    /// <param name="LeaderPosition">The leader's own position before the carry.</param>
    /// <param name="LeaderVelocity">The leader's own velocity before the carry.</param>
    /// <param name="LeaderAngle">The leader's own angle before the carry.</param>
    /// <param name="LeaderAngularVelocity">The leader's own angular velocity before the carry.</param>
    /// <param name="Omega">The group's angular velocity at the start of the carry.</param>
    /// <param name="InertiaShare">The leader's share of the group's moment of inertia.</param>
    /// <param name="Conic">The group conic installed on the leader, or null.</param>
    /// <param name="Resumed">True when the group rode one consistent conic at the start of the carry.</param>
    private readonly record struct CarryFrame(Vessel Leader, PreciseVec2 LeaderPosition,
        Vec2D LeaderVelocity, double LeaderAngle, double LeaderAngularVelocity, double Omega,
        double InertiaShare, RailsState? Conic, bool Resumed);

    private bool[] _groupCarried = [];
    private CarryFrame[] _carryFrame = [];
    private RailsState?[] _carryConic = [];
    private RailsState?[] _leaderOwnRails = [];
    private bool[] _carryRelent = [];
    private Vec2D[] _carryOffset = [];
    private double[] _carryAngle = [];
    private int _carryCount;

    private void EnsureCarryCapacity()
    {
        // Sized by node capacity, which is never below the group count, so every group index fits.
        int n = _order.Length;
        if (_groupCarried.Length >= n)
            return;
        Array.Resize(ref _groupCarried, n);
        Array.Resize(ref _carryFrame, n);
        Array.Resize(ref _carryConic, n);
        Array.Resize(ref _leaderOwnRails, n);
        Array.Resize(ref _carryRelent, n);
        Array.Resize(ref _carryOffset, n);
        Array.Resize(ref _carryAngle, n);
    }

    /// <summary>
    /// Carries group <paramref name="group"/> as one body for this tick: its root becomes
    /// the leader and takes the group's position, velocity and angular velocity, and every
    /// member's offset and angle are recorded for <see cref="EndCarry"/>.
    /// </summary>
    /// <remarks>
    /// A group riding one consistent conic takes the conic's state at
    /// <paramref name="tickStartSimTime"/> and a shared group conic; any other group takes
    /// its mass-weighted centre of mass, its momentum-weighted velocity and the angular
    /// velocity of its angular momentum about the centre of mass.
    /// </remarks>
    /// <returns>The leader that stands in for the group.</returns>
    public Vessel BeginCarry(WorldState world, int group, double tickStartSimTime)
    {
        EnsureCarryCapacity();
        int start = _groupStart[group];
        int end = _groupStart[group + 1];

        Vessel leader = _nodes[_order[start]];
        double totalMass = 0.0;
        double groupInertia = 0.0;
        double leaderInertia = RopeConstraintResolver.MomentOfInertia(leader);
        LocalFrame frame = LocalFrame.Around(leader.State);
        Vec2D com;
        PreciseVec2 carriedPosition;
        Vec2D carriedVelocity;
        double omega;
        RailsState? conic = null;

        bool resumed = RidesConsistentRails(start, end, out RailsState? lent);
        if (resumed)
        {
            OrbitState point = OrbitSolver.StateAtTime(lent!.Elements, tickStartSimTime - lent.Epoch);
            bool anchorMeasured = ConicMeasured(leader, lent);
            // With a measured anchor, the carried point comes from the conic point, preferring the
            // cached conic. Otherwise it comes from the Kepler state at tick start.
            carriedPosition = anchorMeasured
                ? ConicPoint(leader, lent, tickStartSimTime)
                : PreciseVec2.From(point.Position);
            com = frame.Position(carriedPosition);
            carriedVelocity = point.Velocity;
            omega = lent.AngularVelocity0;
            conic = GroupConic(leader, lent, point, carriedPosition, omega);
            if (anchorMeasured)
                conic.AnchorConicAt(tickStartSimTime, carriedPosition, point);
            for (int m = start; m < end; m++)
            {
                Vessel member = _nodes[_order[m]];
                // Offsets are stored per node, not per group slot, and are measured from the
                // carried point in the leader's frame.
                Vec2D offset = frame.Position(member.State) - com;
                groupInertia += RopeConstraintResolver.MomentOfInertia(member)
                    + MassOf(member) * offset.LengthSquared;
                _carryOffset[_order[m]] = offset;
                _carryAngle[_order[m]] = member.State.Angle;
            }
        }
        else
        {
            // Moments are taken about the leader's position, and the centre of mass is the leader
            // position plus the first moment over the total mass.
            Vec2D leaderPosition = frame.Position(leader.State);
            Vec2D firstMoment = Vec2D.Zero;
            Vec2D momentum = Vec2D.Zero;
            for (int m = start; m < end; m++)
            {
                Vessel member = _nodes[_order[m]];
                double mass = MassOf(member);
                totalMass += mass;
                firstMoment += (frame.Position(member.State) - leaderPosition) * mass;
                momentum += member.State.Velocity * mass;
            }
            com = leaderPosition + firstMoment / totalMass;
            carriedPosition = frame.ToPrecise(com);
            carriedVelocity = momentum / totalMass;

            double angularMomentum = 0.0;
            for (int m = start; m < end; m++)
            {
                Vessel member = _nodes[_order[m]];
                double mass = MassOf(member);
                double inertia = RopeConstraintResolver.MomentOfInertia(member);
                Vec2D offset = frame.Position(member.State) - com;
                groupInertia += inertia + mass * offset.LengthSquared;
                angularMomentum += inertia * member.State.AngularVelocity
                    + offset.Cross((member.State.Velocity - carriedVelocity) * mass);
                _carryOffset[_order[m]] = offset;
                _carryAngle[_order[m]] = member.State.Angle;
            }
            // With negligible inertia the leader keeps its own spin.
            omega = groupInertia > CentreOfMassRelativeTolerance
                ? angularMomentum / groupInertia
                : leader.State.AngularVelocity;
        }

        // The leader's own state and rails are saved before being overwritten with the group's
        // state below, so EndCarry can restore them.
        _carryFrame[group] = new CarryFrame(leader, leader.State.PrecisePosition, leader.State.Velocity,
            leader.State.Angle, leader.State.AngularVelocity, omega,
            groupInertia > CentreOfMassRelativeTolerance ? leaderInertia / groupInertia : 1.0,
            conic, resumed);
        _leaderOwnRails[group] = leader.Rails;
        _groupCarried[group] = true;
        _carryCount++;

        leader.State.PrecisePosition = carriedPosition;
        leader.State.Velocity = carriedVelocity;
        leader.State.AngularVelocity = omega;
        // This is null for a group that is off rails, which leaves the leader without rails for
        // the carry.
        leader.Rails = conic;
        return leader;
    }

    /// <summary>
    /// Ends the carry of group <paramref name="group"/>: restores the leader's own rails and
    /// places every member around the leader's carried state, with the group's angular
    /// velocity blended by the leader's inertia share. A group still on its unchanged conic
    /// is simply advanced along it.
    /// </summary>
    public CarryOutcome EndCarry(WorldState world, int group)
    {
        int start = _groupStart[group];
        int end = _groupStart[group + 1];
        CarryFrame carry = _carryFrame[group];
        Vessel leader = carry.Leader;
        RailsState? leaderOwnRails = _leaderOwnRails[group];
        // Carry bookkeeping is cleared first, so every return path, including LeaderLost, ends the
        // carry.
        _leaderOwnRails[group] = null;
        _groupCarried[group] = false;
        _carryCount--;
        _carryConic[group] = null;
        _carryRelent[group] = false;

        if (!world.ContainsVessel(leader))
            return CarryOutcome.LeaderLost;

        // A held leader gets its pre-carry state back and loses its rails and hazard point.
        // Members are not moved.
        if (leader.SuspendedByWarp || leader.Sleeping || leader.FrozenByHost || leader.Anchored)
        {
            leader.State.PrecisePosition = carry.LeaderPosition;
            leader.State.Velocity = carry.LeaderVelocity;
            leader.State.Angle = carry.LeaderAngle;
            leader.State.AngularVelocity = carry.LeaderAngularVelocity;
            leader.Rails = null;
            leader.HazardPoint = null;
            return leader.SuspendedByWarp ? CarryOutcome.Frozen : CarryOutcome.Held;
        }

        // The conic the leader ended on is recorded and cached with this round's stamp before the
        // leader's own rails go back on.
        RailsState? conic = leader.Rails;
        _carryConic[group] = conic;
        if (conic is not null)
            _conicCache[leader] = new CachedConic(conic, _carryStamp);
        leader.Rails = leaderOwnRails;

        // Only the leader's spin change is scaled, by its share of the group inertia. For example,
        // Omega 0.2, a leader ending at 0.5 and a share of 0.25 give 0.2 + 0.3 * 0.25 = 0.275.
        // With a share of 1.0 the leader's own spin is taken unchanged.
        double omega = carry.Omega + (leader.State.AngularVelocity - carry.Omega) * carry.InertiaShare;

        // The fast path requires four things: the group began on a conic, the leader still holds
        // that same conic object, the spin is exactly unchanged, and the leader is still in the
        // conic's parent frame. Each member then just advances along its own rails.
        if (carry.Resumed && conic is not null && ReferenceEquals(conic, carry.Conic)
            && omega == carry.Omega && ReferenceEquals(leader.PrimaryBody, conic.Parent))
        {
            for (int m = start; m < end; m++)
            {
                Vessel member = _nodes[_order[m]];
                if (!world.ContainsVessel(member))
                    continue;
                if (member.Rails is { } rails)
                    PlaceOnRails(member, rails, world.SimTime);
            }
            return CarryOutcome.Moved;
        }

        // The leader's state is still the group's carried point, which is the centre the offsets
        // were measured from. The leader itself is placed back at its own offset in the loop
        // below.
        _carryRelent[group] = true;
        LocalFrame frame = LocalFrame.Around(leader.State);
        Vec2D leaderPosition = frame.Position(leader.State);
        Vec2D leaderVelocity = leader.State.Velocity;
        // Members turn with the leader by the angle it gained during the carry.
        double turn = leader.State.Angle - carry.LeaderAngle;
        double cos = Math.Cos(turn);
        double sin = Math.Sin(turn);
        for (int m = start; m < end; m++)
        {
            int node = _order[m];
            Vessel member = _nodes[node];
            if (!world.ContainsVessel(member))
                continue;
            if (!ReferenceEquals(member.PrimaryBody, leader.PrimaryBody))
                SoiResolver.ConvertFrame(member.PrimaryBody, leader.PrimaryBody, member,
                    world.EvalTime, world.BodyMotion);

            Vec2D offset = VesselCollisionGeometry.BodyLocalToWorld(_carryOffset[node], cos, sin);
            VesselState state = member.State;
            frame.Place(state, leaderPosition + offset);
            state.Velocity = leaderVelocity + Vec2D.SpinVelocity(omega, offset);
            state.Angle = Angles.WrapPi(_carryAngle[node] + turn);
            state.AngularVelocity = omega;
            member.SuspendedByWarp = false;
            member.Sleeping = false;
            // A member gets lent rails only when the leader ended on a conic.
            member.Rails = conic is null ? null : LendConic(conic, state, world.SimTime);
            member.HazardPoint = null;
        }
        return CarryOutcome.Moved;
    }

    /// <summary>The conic the leader of group <paramref name="group"/> ended its carry on, or null.</summary>
    public RailsState? CarriedConic(int group) => _carryConic[group];

    /// <summary>Whether the last <see cref="EndCarry"/> of group <paramref name="group"/> relaid its members.</summary>
    public bool CarryRelent(int group) => _carryRelent[group];

    /// <summary>
    /// A member's own rails on <paramref name="conic"/>, holding its offset from the conic
    /// point in the frame that rotates with it.
    /// </summary>
    private static RailsState LendConic(RailsState conic, VesselState state, double simTime)
    {
        double turned = state.AngularVelocity * (simTime - conic.Epoch);
        PreciseVec2 conicPosition = conic.PreciseStateAt(simTime).Position;
        // Angle0 is set back to the epoch, so Angle0 + ω·(t − Epoch) reproduces the current angle.
        // CarriedOffset0 is the offset from the conic point rotated back by that turn, which keeps
        // it constant while the group spins.
        var lent = new RailsState(conic.Elements, conic.Epoch, conic.Parent, state.Angle - turned,
            state.AngularVelocity, state.PrecisePosition, state.Velocity, state.Angle,
            state.AngularVelocity, null)
        {
            CarriedOffset0 = VesselCollisionGeometry.BodyLocalToWorld(state.PrecisePosition - conicPosition,
                Math.Cos(-turned), Math.Sin(-turned)),
        };
        if (conic.AnchorMeasured)
            lent.AnchorConicAt(simTime, conicPosition);
        return lent;
    }

    /// <summary>Advances <paramref name="vessel"/> along <paramref name="rails"/> to <paramref name="simTime"/> and re-signs the rails.</summary>
    private static void PlaceOnRails(Vessel vessel, RailsState rails, double simTime)
    {
        PreciseOrbitState advanced = rails.AdvanceTo(simTime);
        VesselState state = vessel.State;
        state.PrecisePosition = advanced.Position;
        state.Velocity = advanced.Velocity;
        state.Angle = Angles.WrapPi(rails.Angle0 + rails.AngularVelocity0 * (simTime - rails.Epoch));
        state.AngularVelocity = rails.AngularVelocity0;
        // Re-signing with the state just written keeps the member passing SignaturesMatch until
        // something else changes it.
        rails.PositionSignature = state.PrecisePosition;
        rails.VelocitySignature = state.Velocity;
        rails.AngleSignature = state.Angle;
        rails.AngularVelocitySignature = state.AngularVelocity;
        vessel.SuspendedByWarp = false;
        vessel.Sleeping = false;
    }

    /// <summary>
    /// Whether every member rides the root's conic unchanged since it was signed, in that
    /// conic's frame, with the mass-weighted carried offsets centred on the conic point.
    /// </summary>
    private bool RidesConsistentRails(int start, int end, [NotNullWhen(true)] out RailsState? lent)
    {
        lent = _nodes[_order[start]].Rails;
        if (lent is null)
            return false;

        double totalMass = 0.0;
        Vec2D weightedOffset = Vec2D.Zero;
        double weightedSpread = 0.0;
        for (int m = start; m < end; m++)
        {
            Vessel member = _nodes[_order[m]];
            RailsState? rails = member.Rails;
            if (rails is null || !SameConic(rails, lent)
                || !ReferenceEquals(member.PrimaryBody, rails.Parent)
                || !SignaturesMatch(member.State, rails))
                return false;
            double mass = MassOf(member);
            totalMass += mass;
            weightedOffset += rails.CarriedOffset0 * mass;
            weightedSpread += rails.CarriedOffset0.Length * mass;
        }
        // The carried offsets must balance about the conic point. Masses 1 and 1 at offsets (5,0)
        // and (-5,0) sum to zero and pass. Taking the larger of spread and total mass keeps the
        // bound above zero when every offset is zero, as for a lone member sitting on its own
        // point.
        return weightedOffset.Length <= CentreOfMassRelativeTolerance * Math.Max(weightedSpread, totalMass);
    }

    private PreciseVec2 ConicPoint(Vessel leader, RailsState lent, double simTime)
    {
        // A cached group conic is preferred when it is the same conic and is not flagged as
        // carried.
        if (_conicCache.TryGetValue(leader, out CachedConic cached)
            && SameConic(cached.Rails, lent) && !cached.Rails.IsCarried)
            return cached.Rails.PreciseConicPointAt(simTime);
        return lent.PreciseConicPointAt(simTime);
    }

    private bool ConicMeasured(Vessel leader, RailsState lent)
    {
        if (!_conicCache.TryGetValue(leader, out CachedConic cached)
            || !SameConic(cached.Rails, lent) || cached.Rails.IsCarried)
            return lent.AnchorMeasured;
        return cached.Rails.AnchorMeasured;
    }

    /// <summary>
    /// The leader's group conic: the cached one when it is the same conic signed at the same
    /// point, velocity and angle, otherwise a fresh one that replaces it in the cache.
    /// </summary>
    private RailsState GroupConic(Vessel leader, RailsState lent, OrbitState point, PreciseVec2 com, double omega)
    {
        // Reuse needs exactly equal signatures. Refreshing the stamp keeps the entry past the next
        // ResetCarry.
        if (_conicCache.TryGetValue(leader, out CachedConic cached)
            && SameConic(cached.Rails, lent)
            && cached.Rails.PositionSignature.Equals(com)
            && cached.Rails.VelocitySignature.Equals(point.Velocity)
            && cached.Rails.AngleSignature == leader.State.Angle)
        {
            _conicCache[leader] = cached with { Stamp = _carryStamp };
            return cached.Rails;
        }

        var rails = new RailsState(lent.Elements, lent.Epoch, lent.Parent, lent.Angle0, omega, com,
            point.Velocity, leader.State.Angle, omega, null);
        _conicCache[leader] = new CachedConic(rails, _carryStamp);
        return rails;
    }

    private static bool SameConic(RailsState a, RailsState b)
    {
        // Comparisons are exact, so any difference in epoch, parent, spin or element values makes
        // two conics different. Shared element objects skip the field checks.
        if (a.Epoch != b.Epoch || !ReferenceEquals(a.Parent, b.Parent) || a.AngularVelocity0 != b.AngularVelocity0)
            return false;
        if (ReferenceEquals(a.Elements, b.Elements))
            return true;
        KeplerianElements ea = a.Elements;
        KeplerianElements eb = b.Elements;
        return ea.Mu == eb.Mu
            && ea.SemiMajorAxis == eb.SemiMajorAxis
            && ea.Eccentricity == eb.Eccentricity
            && ea.ArgumentOfPeriapsis == eb.ArgumentOfPeriapsis
            && ea.TrueAnomalyAtEpoch == eb.TrueAnomalyAtEpoch
            && ea.Prograde == eb.Prograde;
    }

    /// <summary>
    /// Equality is exact, so any write to the state after signing fails the match.
    /// </summary>
    private static bool SignaturesMatch(VesselState state, RailsState rails) =>
        state.PrecisePosition.Equals(rails.PositionSignature)
        && state.Velocity.Equals(rails.VelocitySignature)
        && state.Angle == rails.AngleSignature
        && state.AngularVelocity == rails.AngularVelocitySignature;

    /// <summary>
    /// Places every non-fixed member at its layout and moves it rigidly with the root.
    /// </summary>
    private void SolveFixed(in LocalFrame frame, int start, int end)
    {
        Vessel root = _nodes[_order[start]];
        Vec2D rootPosition = frame.Position(root.State);
        Vec2D rootVelocity = root.State.Velocity;
        double omega = root.State.AngularVelocity;
        // The loop starts after the root, so the root keeps its own motion.
        for (int m = start + 1; m < end; m++)
        {
            int node = _order[m];
            // Other fixed members keep their state even where the layout would place them
            // elsewhere.
            if (_fixedNode[node])
                continue;
            Vessel member = _nodes[node];
            VesselState state = member.State;
            frame.Place(state, _layoutPos[node]);
            state.Angle = _layoutAngle[node];
            state.Velocity = rootVelocity + Vec2D.SpinVelocity(omega, frame.Position(state) - rootPosition);
            state.AngularVelocity = omega;
            Released(member);
        }
    }

    /// <summary>
    /// Places every member at its layout shifted so the group's centre of mass stays put,
    /// with the group's linear momentum and its angular momentum about the centre of mass.
    /// </summary>
    private void SolveFree(in LocalFrame frame, int start, int end)
    {
        Vec2D origin = frame.Position(_nodes[_order[start]].State);
        double totalMass = 0.0;
        Vec2D firstMoment = Vec2D.Zero;
        Vec2D layoutMoment = Vec2D.Zero;
        Vec2D momentum = Vec2D.Zero;
        for (int m = start; m < end; m++)
        {
            int node = _order[m];
            Vessel member = _nodes[node];
            double mass = MassOf(member);
            totalMass += mass;
            firstMoment += (frame.Position(member.State) - origin) * mass;
            layoutMoment += (_layoutPos[node] - origin) * mass;
            momentum += member.State.Velocity * mass;
        }
        Vec2D com = origin + firstMoment / totalMass;
        Vec2D velocity = momentum / totalMass;
        // Moves the layout so its mass-weighted centre lands on the current centre of mass. Masses
        // 1 and 3 at 0 and 4 (origin 0) have a centre of 3. Laid out at 0 and 2, their layout
        // centre is 1.5, so the shift is (12 - 6) / 4 = 1.5.
        Vec2D shift = (firstMoment - layoutMoment) / totalMass;

        double inertia = 0.0;
        double angularMomentum = 0.0;
        for (int m = start; m < end; m++)
        {
            int node = _order[m];
            Vessel member = _nodes[node];
            double mass = MassOf(member);
            double ownInertia = RopeConstraintResolver.MomentOfInertia(member);
            // Angular momentum comes from the current positions and velocities, but inertia comes
            // from the shifted layout. Omega therefore keeps the momentum under the new geometry.
            angularMomentum += ownInertia * member.State.AngularVelocity
                + (frame.Position(member.State) - com).Cross((member.State.Velocity - velocity) * mass);
            Vec2D lever = _layoutPos[node] + shift - com;
            inertia += ownInertia + mass * lever.LengthSquared;
        }
        // Below the tolerance the group is treated as not spinning, so there is no division by a
        // near-zero inertia.
        double omega = inertia > CentreOfMassRelativeTolerance ? angularMomentum / inertia : 0.0;

        for (int m = start; m < end; m++)
        {
            int node = _order[m];
            Vessel member = _nodes[node];
            VesselState state = member.State;
            frame.Place(state, _layoutPos[node] + shift);
            state.Angle = _layoutAngle[node];
            // Spin velocity about the centre of mass adds no net momentum, so the group keeps its
            // linear momentum. The root is moved too.
            state.Velocity = velocity + Vec2D.SpinVelocity(omega, frame.Position(state) - com);
            state.AngularVelocity = omega;
            Released(member);
        }
    }

    /// <summary>
    /// Lays every member out from the root along its BFS parent edge, so each edge's owner
    /// anchor point and target anchor point coincide.
    /// </summary>
    private void Layout(in LocalFrame frame, int start, int end)
    {
        // Only each node's BFS parent edge is used. A further edge between members of the same
        // group is not enforced by this layout.
        int root = _order[start];
        Vessel rootVessel = _nodes[root];
        _layoutPos[root] = frame.Position(rootVessel.State);
        _layoutAngle[root] = rootVessel.State.Angle;
        for (int m = start + 1; m < end; m++)
        {
            int node = _order[m];
            int edge = _parentEdge[node];
            GrabberAnchor anchor = _edgeAnchor[edge];
            Vessel owner = _nodes[_edgeOwner[edge]];
            Vec2D ownerLocal = GrabberResolver.OwnerAnchorBodyLocal(owner, anchor);
            double ownerMinusTarget = GrabberResolver.OwnerMinusTargetAngle(owner, anchor);
            // The parent is always laid out first, because BFS discovers it first. When the node
            // owns the edge, its grabber point is made to coincide with the parent's target point.
            // Its angle is the parent's angle plus the owner-minus-target angle.
            if (_edgeOwner[edge] == node)
            {
                int parent = _edgeTarget[edge];
                double parentAngle = _layoutAngle[parent];
                double angle = parentAngle + ownerMinusTarget;
                _layoutAngle[node] = angle;
                _layoutPos[node] = _layoutPos[parent]
                    + VesselCollisionGeometry.BodyLocalToWorld(anchor.TargetLocalPoint, parentAngle)
                    - VesselCollisionGeometry.BodyLocalToWorld(ownerLocal, angle);
            }
            else
            {
                // The node is the grabbed vessel, so the same constraint is solved the other way
                // round and the angle offset is subtracted.
                int parent = _edgeOwner[edge];
                double parentAngle = _layoutAngle[parent];
                double angle = parentAngle - ownerMinusTarget;
                _layoutAngle[node] = angle;
                _layoutPos[node] = _layoutPos[parent]
                    + VesselCollisionGeometry.BodyLocalToWorld(ownerLocal, parentAngle)
                    - VesselCollisionGeometry.BodyLocalToWorld(anchor.TargetLocalPoint, angle);
            }
        }
    }

    private void BuildAdjacency(int n)
    {
        // Counting sort into compressed adjacency. Degrees are counted into _cursor and
        // prefix-summed into _adjStart, then _cursor becomes each node's write position. Edges 0-1
        // and 1-2 give degrees 1, 2, 1 and an _adjStart of 0, 1, 3, 4. Each edge is listed under
        // both ends, in edge order.
        Array.Clear(_cursor, 0, n);
        for (int e = 0; e < _edgeCount; e++)
        {
            _cursor[_edgeOwner[e]]++;
            _cursor[_edgeTarget[e]]++;
        }
        _adjStart[0] = 0;
        for (int v = 0; v < n; v++)
        {
            _adjStart[v + 1] = _adjStart[v] + _cursor[v];
            _cursor[v] = _adjStart[v];
        }
        for (int e = 0; e < _edgeCount; e++)
        {
            _adj[_cursor[_edgeOwner[e]]++] = e;
            _adj[_cursor[_edgeTarget[e]]++] = e;
        }
    }

    private void BuildGroups(WorldState world, int n)
    {
        Array.Clear(_mark, 0, n);
        int filled = 0;
        _groupCount = 0;
        for (int v = 0; v < n; v++)
        {
            if (_mark[v] != 0)
                continue;
            int start = filled;
            // The first pass (mark 1) only collects the component so its root can be picked. The
            // second pass (mark 2) refills the same range of _order from that root, putting the
            // root at index 0 with every parent edge pointing back toward it. Distinct marks let
            // both passes run without clearing _mark.
            filled = Visit(v, start, 1, false);
            int root = PickRoot(world, start, filled);
            filled = Visit(root, start, 2, true);
            _groupStart[_groupCount] = start;
            bool isFixed = false;
            for (int m = start; m < filled; m++)
            {
                isFixed |= _fixedNode[_order[m]];
                _groupOf[_order[m]] = _groupCount;
            }
            _groupFixed[_groupCount] = isFixed;
            _groupCount++;
        }
        // End sentinel, so GroupSize and _groupStart[g + 1] work for the last group.
        _groupStart[_groupCount] = filled;
    }

    /// <summary>BFS from <paramref name="root"/> into <c>_order</c> from <paramref name="start"/>; returns the end of the filled range.</summary>
    private int Visit(int root, int start, int pass, bool fillParents)
    {
        int filled = start;
        // _order doubles as the BFS queue, with the scan index i chasing filled.
        _order[filled++] = root;
        _mark[root] = pass;
        if (fillParents)
            _parentEdge[root] = -1;
        for (int i = start; i < filled; i++)
        {
            int node = _order[i];
            for (int k = _adjStart[node]; k < _adjStart[node + 1]; k++)
            {
                int edge = _adj[k];
                int other = _edgeOwner[edge] == node ? _edgeTarget[edge] : _edgeOwner[edge];
                if (_mark[other] == pass)
                    continue;
                _mark[other] = pass;
                if (fillParents)
                    _parentEdge[other] = edge;
                _order[filled++] = other;
            }
        }
        return filled;
    }

    /// <summary>The group root: a fixed node first, then the active vessel, then the heaviest,
    /// then the lowest node index.</summary>
    private int PickRoot(WorldState world, int start, int end)
    {
        int best = _order[start];
        int bestRank = -1;
        double bestMass = double.NegativeInfinity;
        for (int m = start; m < end; m++)
        {
            int node = _order[m];
            Vessel vessel = _nodes[node];
            // A fixed root anchors the layout on a vessel that SolveFixed never moves. Since best
            // starts at the first visited node, node <= best settles equal rank and mass on the
            // lowest node index.
            int rank = _fixedNode[node] ? 2 : vessel.Id == world.ActiveVesselId ? 1 : 0;
            double mass = MassOf(vessel);
            if (rank > bestRank
                || (rank == bestRank && (mass > bestMass || (mass == bestMass && node <= best))))
            {
                best = node;
                bestRank = rank;
                bestMass = mass;
            }
        }
        return best;
    }

    private int NodeOf(Vessel vessel)
    {
        if (_indexOf.TryGetValue(vessel, out int index))
            return index;
        index = _nodes.Count;
        _nodes.Add(vessel);
        _indexOf[vessel] = index;
        EnsureNodeCapacity(_nodes.Count);
        return index;
    }

    private void AddEdge(int owner, int target, GrabberAnchor anchor)
    {
        if (_edgeCount == _edgeOwner.Length)
        {
            int capacity = Math.Max(8, _edgeCount * 2);
            Array.Resize(ref _edgeOwner, capacity);
            Array.Resize(ref _edgeTarget, capacity);
            Array.Resize(ref _edgeAnchor, capacity);
            // Every edge appears twice in _adj, once per endpoint.
            Array.Resize(ref _adj, capacity * 2);
        }
        _edgeOwner[_edgeCount] = owner;
        _edgeTarget[_edgeCount] = target;
        _edgeAnchor[_edgeCount] = anchor;
        _edgeCount++;
    }

    private void EnsureNodeCapacity(int n)
    {
        if (_order.Length >= n)
            return;
        int capacity = Math.Max(8, Math.Max(n, _order.Length * 2));
        Array.Resize(ref _order, capacity);
        Array.Resize(ref _parentEdge, capacity);
        Array.Resize(ref _mark, capacity);
        Array.Resize(ref _groupOf, capacity);
        Array.Resize(ref _fixedNode, capacity);
        Array.Resize(ref _cursor, capacity);
        // The extra slot is the end sentinel read as [v + 1] or [g + 1].
        Array.Resize(ref _adjStart, capacity + 1);
        Array.Resize(ref _groupStart, capacity + 1);
        Array.Resize(ref _groupFixed, capacity);
        Array.Resize(ref _layoutPos, capacity);
        Array.Resize(ref _layoutAngle, capacity);
    }

    private void ClearGraph()
    {
        // Group indices are about to change, so carried flags cannot survive a rebuild.
        if (_carryCount > 0)
        {
            Array.Clear(_groupCarried);
            _carryCount = 0;
        }
        if (_nodes.Count == 0 && _edgeCount == 0 && _groupCount == 0)
            return;
        _nodes.Clear();
        _indexOf.Clear();
        // The anchor slots are emptied so old edges hold no anchors. The arrays themselves are
        // kept for reuse.
        Array.Clear(_edgeAnchor, 0, _edgeCount);
        _edgeCount = 0;
        _groupCount = 0;
    }

    /// <summary>Whether <paramref name="vessel"/> grips the terrain of its own primary body.</summary>
    private static bool HasTerrainGrip(Vessel vessel)
    {
        foreach (GrabberAnchor anchor in vessel.State.GrabberAnchors.Values)
        {
            // Only a grip on the terrain of the current primary makes the vessel fixed.
            if (anchor.Kind == GrabberAnchorKind.Terrain && anchor.BodyId == vessel.PrimaryBody.Id)
                return true;
        }
        return false;
    }

    /// <summary>The vessel's live mass, floored at a small positive value.</summary>
    private static double MassOf(Vessel vessel)
    {
        double mass = VesselFuel.LiveMass(vessel);
        // The negated comparison also catches NaN. NaN, infinity, zero and negative masses all
        // become the tolerance, so no total mass used as a divisor is zero.
        if (!(mass > CentreOfMassRelativeTolerance) || !double.IsFinite(mass))
            return CentreOfMassRelativeTolerance;
        return mass;
    }

    private static void Released(Vessel vessel)
    {
        // A vessel moved by a solve drops its rails and hazard point and is woken, since its state
        // no longer matches what they were signed with.
        vessel.Rails = null;
        vessel.HazardPoint = null;
        vessel.Sleeping = false;
    }
}
