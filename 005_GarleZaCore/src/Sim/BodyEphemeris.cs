/*
 * Advances celestial bodies under pairwise Newtonian gravity with a fourth-order symplectic
 * scheme, in a frame that holds the parentless root body fixed, while barycentre nodes are derived
 * from their two members. Bodies whose orbit band lies far from the craft are grouped into frozen
 * units and placed analytically on relative conics, or on a straight drift. Gravity then sees each
 * source carrying its whole subtree mass and each lumping parent carrying its parked children.
 * Seed, Restore, CopyStateFrom or a checkpoint read builds the node roster. StepTo copies node
 * state into flat arrays, takes up to 64 substeps, records each boundary for cubic Hermite
 * sampling, and publishes back. Mass or freeze changes call RefreshMaxStep to restate step limits,
 * and forked copies share freeze bookkeeping until one of them writes to it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using GarleZa.Core.Bodies;
using GarleZa.Core.Maths;
using GarleZa.Core.Orbit;

namespace GarleZa.Core.Sim;

/// <summary>
/// Barycentric body motion under Newtonian point-mass gravity. Bodies far from
/// the craft are locally frozen onto relative conics about their parents.
/// </summary>
public sealed class BodyEphemeris : GarleZa.Core.Bodies.IBodyMotionSource
{
    /// <summary>
    /// Member names the checkpoint is meant to cover, written with nameof so that renaming any of
    /// these members also renames its entry here.
    /// </summary>
    internal static readonly string[] CheckpointMembers =
    [
        nameof(CurrentTime),
        nameof(MaxAdvanceSeconds),
        nameof(MaxStepSeconds),
        nameof(_baseMaxStepSeconds),
        nameof(_gravityMaxStepSeconds),
        nameof(_muScale),
        nameof(_muScaleSnapshot),
        nameof(_nodes),
        nameof(_starId),
        nameof(_seededSystem),
        nameof(_units),
        nameof(_unitOf),
        nameof(_anchorAt),
        nameof(_relPos0),
        nameof(_relVel0),
        nameof(_relMu),
        nameof(_pairPos0),
        nameof(_pairVel0),
        nameof(_pairMu),
    ];

    /// <summary>
    /// One body's published state. Mu is the catalogue mass parameter, or zero for a barycentre.
    /// EffectiveMu is Mu times the body's gravity multiplier. MemberA and MemberB name a
    /// barycentre's two bodies, and MemberFractionA is A's share of their mass. Index is the node's
    /// position in _nodes, which SyncToArrays and EnsureTopology rewrite.
    /// </summary>
    private sealed class Node
    {
        public required string Id;
        public Vec2D Pos;
        public Vec2D Vel;
        public double Mu;
        public bool IsRoot;
        public double EffectiveMu;
        public string? MemberA, MemberB;
        public double MemberFractionA;
        public int Index;
    }
    /// <summary>
    /// Per-node fields a checkpoint covers. Index is absent because it follows from the order in
    /// which nodes are read back.
    /// </summary>
    internal static readonly string[] CheckpointNodeMembers =
    [
        nameof(Node.Id),
        nameof(Node.Pos),
        nameof(Node.Vel),
        nameof(Node.Mu),
        nameof(Node.IsRoot),
        nameof(Node.EffectiveMu),
        nameof(Node.MemberA),
        nameof(Node.MemberB),
        nameof(Node.MemberFractionA),
    ];

    /// <summary>
    /// One hour, used as the base step whenever no integrated body has an elliptic orbit to derive
    /// a resolution step from.
    /// </summary>
    private const double DefaultMaxStepSeconds = 60.0 * 60.0;
    /// <summary>
    /// Substeps per orbit. ResolutionStep divides a period by this, and the motion limits divide
    /// one 2π cycle of the dynamic time scale by it.
    /// </summary>
    private const double StepsPerShortestOrbit = 320.0;
    /// <summary>
    /// Safety factor below one, applied both to the gravity step and to the step derived from
    /// pairwise motion.
    /// </summary>
    private const double MotionStepSafety = 0.4;
    /// <summary>
    /// One call may advance at most a quarter of the shortest pairwise crossing or free-fall time
    /// scale.
    /// </summary>
    private const double MaxMotionAdvanceFraction = 0.25;
    /// <summary>
    /// Pairs closer than one metre are skipped in force and limit sums, so coincident nodes such as
    /// a barycentre and its member never divide by a near-zero distance.
    /// </summary>
    private const double MinimumPairDistanceSquared = 1.0;
    /// <summary>
    /// Fraction of the normal closing speed returned by an impact fast enough not to count as
    /// resting contact.
    /// </summary>
    private const double CollisionRestitution = 0.35;
    /// <summary>
    /// Closing speeds below this fraction of the pair's mutual orbital speed, √((μi+μj)/R), are
    /// treated as resting, and the bodies are stopped with no bounce.
    /// </summary>
    private const double RestingContactSpeedFraction = 1e-3;
    /// <summary>
    /// One call may cover at most half the time the closest approaching pair needs to close its
    /// surface gap.
    /// </summary>
    private const double ContactTimeAdvanceFraction = 0.5;
    /// <summary>
    /// Floor on the surface gap, as a fraction of the combined radii. Touching or overlapping
    /// bodies therefore still give a positive, finite contact limit.
    /// </summary>
    private const double MinimumContactGapFraction = 0.02;

    /// <summary>
    /// Gravity multipliers by body id. Entries equal to 1 are never stored: SetMuScale removes them
    /// and RestoreMuScales skips them.
    /// </summary>
    private readonly Dictionary<string, double> _muScale = new();
    /// <summary>
    /// Cached read-only copy built by CaptureMuScales. It is set back to null whenever _muScale
    /// changes, so the next capture sees the new values.
    /// </summary>
    private IReadOnlyDictionary<string, double>? _muScaleSnapshot;
    private string? _starId;
    private SolarSystem? _seededSystem;
    /// <summary>
    /// Node order fixes the index used by every flat per-node array below. _byId maps each id to
    /// the same Node objects.
    /// </summary>
    private readonly List<Node> _nodes = new();
    private readonly Dictionary<string, Node> _byId = new();

    // Per-substep scratch, kept flat and parallel to _nodes.
    private int _n;
    /// <summary>
    /// Integrator working arrays. They only grow and are valid for the first _n entries.
    /// </summary>
    private double[] _px = System.Array.Empty<double>(), _py = System.Array.Empty<double>();
    private double[] _vx = System.Array.Empty<double>(), _vy = System.Array.Empty<double>();
    private double[] _mu = System.Array.Empty<double>();
    private bool[] _root = System.Array.Empty<bool>();
    /// <summary>
    /// Whether _bx and _by still match the current positions, masses and root flags. Drift, source
    /// placement, collisions and any change seen by SyncToArrays clear it, and Kick sets it after
    /// recomputing.
    /// </summary>
    private bool _accelerationsCurrent;
    /// <summary>
    /// Accelerations from ComputeAccels, relative to the pinned root.
    /// </summary>
    private double[] _bx = System.Array.Empty<double>(), _by = System.Array.Empty<double>();
    /// <summary>
    /// Collision radius per index, cached against the id reference in _radId and against the system
    /// it was read from.
    /// </summary>
    private double[] _rad = System.Array.Empty<double>();
    private string?[] _radId = System.Array.Empty<string?>();
    private SolarSystem? _radSystem;

    /// <summary>
    /// Longest substep StepTo uses, set by RefreshMotionLimits or RefreshFrozenMotionLimits.
    /// </summary>
    public double MaxStepSeconds { get; private set; } = DefaultMaxStepSeconds;
    /// <summary>
    /// Shortest ResolutionStep among the integrated elliptic orbits, or the one-hour default.
    /// AfterFreezeChange leaves it infinite when every elliptic orbit is frozen.
    /// </summary>
    private double _baseMaxStepSeconds = DefaultMaxStepSeconds;
    /// <summary>
    /// Base step times 0.4, divided by the square root of the largest multiplier at or above 1.
    /// </summary>
    private double _gravityMaxStepSeconds = DefaultMaxStepSeconds;
    /// <summary>
    /// Longest span a single StepTo accepts. It starts at 63 default steps, one fewer than the
    /// substep cap.
    /// </summary>
    public double MaxAdvanceSeconds { get; private set; } = 63.0 * DefaultMaxStepSeconds;
    /// <summary>
    /// StepTo throws rather than take more substeps than this. The history buffer is sized for this
    /// many plus one boundaries.
    /// </summary>
    public const int MaxSubstepsPerCall = 64;

    // Gravitating barycenters follow their two members.
    private int[] _baryIndex = System.Array.Empty<int>();
    /// <summary>
    /// Parallel to _baryIndex: member A, member B and A's mass fraction for each integrated
    /// barycentre. _baryCount is rebuilt on every SyncToArrays.
    /// </summary>
    private int[] _baryA = System.Array.Empty<int>();
    private int[] _baryB = System.Array.Empty<int>();
    private double[] _baryFracA = System.Array.Empty<double>();
    private int _baryCount;

    /// <summary>
    /// A live body freezes once its orbit band is more than 8 reaches from the craft, plus any
    /// swing margin. A frozen one thaws only inside 6 reaches. The gap between the two keeps a body
    /// near the edge from switching on every update.
    /// </summary>
    internal const double FreezeInfluenceFactor = 8.0;
    internal const double ThawInfluenceFactor = 6.0;
    /// <summary>
    /// The approach advance takes only a quarter of the time the craft would need to close the
    /// margin to a thaw band.
    /// </summary>
    private const double ApproachAdvanceFraction = 0.25;
    /// <summary>
    /// The craft's closing speed is inflated by a quarter, and a tenth of its whole relative speed
    /// is added, to cover turning toward the band.
    /// </summary>
    private const double ApproachSpeedMargin = 1.25;
    private const double ApproachTurnShare = 0.1;
    /// <summary>
    /// A frozen unit is interpolated from history only when at least 32 recorded boundaries fall
    /// within its fastest period.
    /// </summary>
    private const double HermiteBoundariesPerOrbit = 32.0;
    /// <summary>Floor of a body's freeze reach, in body radii, where it has no
    /// finite sphere of influence.</summary>
    private const double InfluenceRadiusFloorRadii = 20.0;

    /// <summary>
    /// Root-owned barycentric tree derived from the immutable catalogue. Built
    /// lazily and rebuilt when the live body list changes.
    /// </summary>
    private SolarSystem? _topoSystem;
    /// <summary>
    /// -1 until the first build, so TopologyCurrent fails and the tree is built on first use.
    /// </summary>
    private int _topoCount = -1;
    /// <summary>
    /// Catalogue body at each node index, null when the seeded system has no body with that id.
    /// </summary>
    private CelestialBody?[] _bodyAt = System.Array.Empty<CelestialBody?>();
    /// <summary>
    /// Parent node index, -1 for the root or a body whose parent is not in the roster.
    /// </summary>
    private int[] _parentAt = System.Array.Empty<int>();
    /// <summary>
    /// Children of each node, excluding a barycentre's two members, which are reached only through
    /// _memberAAt and _memberBAt so no subtree is walked twice.
    /// </summary>
    private int[][] _childrenAt = System.Array.Empty<int[]>();
    private int[] _memberAAt = System.Array.Empty<int>(), _memberBAt = System.Array.Empty<int>();
    /// <summary>
    /// Freeze reach per node: its sphere of influence, or 20 radii without one, widened to cover
    /// its whole subtree.
    /// </summary>
    private double[] _influenceAt = System.Array.Empty<double>();
    /// <summary>
    /// Lower bound on FreezeApproachAdvance per unit root: 63 substeps at the safety-scaled step of
    /// the subtree's fastest orbit.
    /// </summary>
    private double[] _liveAdvanceAt = System.Array.Empty<double>();
    /// <summary>
    /// Fastest resolution step in the subtree times 320. For circular orbits this is the period;
    /// eccentric orbits shorten it.
    /// </summary>
    private double[] _fastestPeriodAt = System.Array.Empty<double>();
    /// <summary>
    /// Index of the parentless body. If several bodies have no parent, the last one in roster order
    /// wins.
    /// </summary>
    private int _rootIndex = -1;
    /// <summary>
    /// Own effective mass, whole subtree mass, and core mass per node. The core is the own mass, or
    /// for a barycentre the sum of its two members' subtrees.
    /// </summary>
    private double[] _ownMu = System.Array.Empty<double>(), _subtreeMu = System.Array.Empty<double>();
    private double[] _coreMu = System.Array.Empty<double>();

    /// <summary>Index of the craft's primary, whose children get no swing margin.</summary>
    private int _craftPrimary = -1;
    /// <summary>
    /// Craft orbit size. Bodies not orbiting the craft's primary need twice this beyond the freeze
    /// band before they freeze.
    /// </summary>
    private double _craftSwing;

    /// <summary>Frozen unit kinds: placed source, lumped onto its parent, or free drift.</summary>
    private enum FrozenKind : byte { Source, Lumped, Drift }
    /// <summary>
    /// A frozen subtree whose top node is Root. Sources and lumped units move on a conic relative
    /// to node Parent. Drift units have Parent -1 and move in a straight line from DriftPos and
    /// DriftVel. AnchorTime is when the unit was frozen.
    /// </summary>
    private sealed class FrozenUnit
    {
        public int Root;
        public int Parent;
        public FrozenKind Kind;
        public double AnchorTime;
        public Vec2D DriftPos, DriftVel;
        /// <summary>Shortest orbital period in the unit.</summary>
        public double FastestPeriod;
    }
    /// <summary>
    /// Index u in this list is the value _unitOf holds for every node of that unit. While shared,
    /// the list is replaced rather than changed.
    /// </summary>
    private List<FrozenUnit> _units = new();
    /// <summary>
    /// Scratch list of the units the last UpdateFreeze walk wants, compared against _units before
    /// anything changes.
    /// </summary>
    private readonly List<(int Root, int Parent, FrozenKind Kind)> _desiredUnits = new();
    /// <summary>
    /// True while the freeze list and arrays are also referenced by another ephemeris. OwnFreeze or
    /// ClearFreeze replaces them before any write.
    /// </summary>
    private bool _freezeShared;
    /// <summary>Owning unit of each node; -1 integrated. Shared with forks until written.</summary>
    private int[] _unitOf = System.Array.Empty<int>();
    /// <summary>
    /// Number of lumped units parked on each node, kept in step as units form and dissolve.
    /// </summary>
    private int[] _lumpCount = System.Array.Empty<int>();
    /// <summary>Conic of each unit member relative to its parent; null while integrated.</summary>
    private KeplerianElements?[] _relConic = System.Array.Empty<KeplerianElements?>();
    /// <summary>
    /// Relative anchor state and mass parameter per frozen node. Rel falls back to straight-line
    /// motion from these when no finite conic exists.
    /// </summary>
    private Vec2D[] _relPos0 = System.Array.Empty<Vec2D>(), _relVel0 = System.Array.Empty<Vec2D>();
    private double[] _relMu = System.Array.Empty<double>();
    /// <summary>Member-pair motion of each frozen barycentre.</summary>
    private double[] _pairMu = System.Array.Empty<double>();
    private KeplerianElements?[] _pairConic = System.Array.Empty<KeplerianElements?>();
    private Vec2D[] _pairPos0 = System.Array.Empty<Vec2D>(), _pairVel0 = System.Array.Empty<Vec2D>();
    /// <summary>
    /// Time at which each frozen node's relative and pair states were taken. Rel and Pair measure
    /// elapsed time from here.
    /// </summary>
    private double[] _anchorAt = System.Array.Empty<double>();
    /// <summary>
    /// Integrated bodies that move freely, leaving out the pinned root and barycentres. Zero lets
    /// StepTo place everything in one jump.
    /// </summary>
    private int _liveMovers;

    /// <summary>Per-thread switch that keeps every body integrated.</summary>
    [ThreadStatic]
    internal static bool t_freezeDisabled;
    // Relative conic states, and placed states of every node.
    private double[] _rx = System.Array.Empty<double>(), _ry = System.Array.Empty<double>();
    private double[] _rvx = System.Array.Empty<double>(), _rvy = System.Array.Empty<double>();
    private double[] _tx = System.Array.Empty<double>(), _ty = System.Array.Empty<double>();
    private double[] _tvx = System.Array.Empty<double>(), _tvy = System.Array.Empty<double>();

    /// <summary>
    /// Incremented once for each contact pair found closing along the contact normal.
    /// </summary>
    public long CollisionCount { get; private set; }

    public double CurrentTime { get; private set; }
    /// <summary>
    /// TryStateAtTime answers from the live state only within one second of CurrentTime.
    /// </summary>
    public double TimeEpsilon => 1.0;

    /// <summary>
    /// Builds one node per catalogue body from its analytic state at evalTime, applying any
    /// multipliers already in _muScale. The base step is the shortest ResolutionStep over the
    /// elliptic orbits.
    /// </summary>
    public void Seed(SolarSystem system, double evalTime)
    {
        // History and freeze are dropped first, since the node indices they refer to are about to
        // be reassigned.
        ForgetHistory();
        ClearFreeze();
        _nodes.Clear();
        _byId.Clear();
        _starId = null;
        double shortest = double.PositiveInfinity;
        foreach (var body in system.Bodies)
        {
            var state = body.StateAtTime(evalTime, null);
            // The parentless body becomes the star. With several such bodies, the last one wins.
            if (body.Parent is null) _starId = body.Id;
            var node = NodeFor(body, state.Position, state.Velocity, MuScale(body.Id));
            _nodes.Add(node);
            _byId[body.Id] = node;
            if (body.Orbit is { IsElliptic: true })
            {
                var step = ResolutionStep(body.Orbit);
                if (double.IsFinite(step) && step > 0d && step < shortest) shortest = step;
            }
        }

        CurrentTime = evalTime;
        _seededSystem = system;
        // Without any elliptic orbit, the one-hour default applies.
        _baseMaxStepSeconds = double.IsFinite(shortest) ? shortest : DefaultMaxStepSeconds;
        RefreshMaxStep();
    }

    /// <summary>
    /// Orbital period scales as 1/√μ, so the gravity step shrinks by the root of the largest
    /// multiplier. Multipliers below 1 never lengthen it. Example: base 1000 s and multiplier 4
    /// give 1000 × 0.4 / 2 = 200 s. Arrays and accelerations are refreshed first because the motion
    /// limits read them.
    /// </summary>
    private void RefreshMaxStep()
    {
        double factor = 1.0;
        foreach (double scale in _muScale.Values) if (scale > factor) factor = scale;
        _gravityMaxStepSeconds = _baseMaxStepSeconds * MotionStepSafety / Math.Sqrt(factor);
        SyncToArrays();
        ComputeAccels(_bx, _by);
        RefreshMotionLimits();
    }

    /// <summary>
    /// For each pair: r/v is a crossing time and √(r/a) a free-fall time, and the smallest becomes
    /// the dynamic limit. Gap over approach speed is a contact time. Example: a 10000 s limit gives
    /// a 10000 × 2π/320 × 0.4 ≈ 78.5 s step, and an advance of min(63 × 78.5, 2500) = 2500 s.
    /// </summary>
    private void RefreshMotionLimits()
    {
        // With frozen units only bodies that still pull are bounded, so a separate pass applies.
        if (_units.Count > 0) { RefreshFrozenMotionLimits(); return; }
        double dynamicLimit = double.PositiveInfinity;
        double contactLimit = double.PositiveInfinity;
        for (int i = 0; i < _n; i++) for (int j = i + 1; j < _n; j++)
        {
            double dx = _px[j] - _px[i], dy = _py[j] - _py[i];
            double distanceSquared = dx * dx + dy * dy;
            if (distanceSquared <= MinimumPairDistanceSquared) continue;
            double rvx = _vx[j] - _vx[i], rvy = _vy[j] - _vy[i];
            double relativeSpeedSquared = rvx * rvx + rvy * rvy;
            if (relativeSpeedSquared > 0)
                dynamicLimit = Math.Min(dynamicLimit, Math.Sqrt(distanceSquared / relativeSpeedSquared));
            // A root's entry counts as zero, in keeping with the fixed frame it defines.
            double ax = (_root[j] ? 0.0 : _bx[j]) - (_root[i] ? 0.0 : _bx[i]);
            double ay = (_root[j] ? 0.0 : _by[j]) - (_root[i] ? 0.0 : _by[i]);
            double radius = _rad[i] + _rad[j];
            if (radius > 0 && relativeSpeedSquared > 0)
            {
                double approach = -(dx * rvx + dy * rvy) / Math.Sqrt(distanceSquared);
                if (approach > 0)
                {
                    // The gap is floored at 2% of the combined radii, so overlapping bodies still
                    // give a positive time.
                    double gap = Math.Max(Math.Sqrt(distanceSquared) - radius, radius * MinimumContactGapFraction);
                    contactLimit = Math.Min(contactLimit, gap / approach);
                }
            }
            double accelerationSquared = ax * ax + ay * ay;
            if (accelerationSquared > 0)
                dynamicLimit = Math.Min(dynamicLimit, Math.Sqrt(Math.Sqrt(distanceSquared / accelerationSquared)));
        }
        MaxStepSeconds = Math.Min(_gravityMaxStepSeconds,
            dynamicLimit * 2.0 * Math.PI / StepsPerShortestOrbit * MotionStepSafety);
        MaxAdvanceSeconds = Math.Min(MaxStepSeconds * (MaxSubstepsPerCall - 1),
            Math.Min(dynamicLimit * MaxMotionAdvanceFraction, contactLimit * ContactTimeAdvanceFraction));
    }

    /// <summary>Replace body states with another run's, in place, without
    /// reallocating where the rosters match.</summary>
    public void CopyStateFrom(BodyEphemeris other)
        => CopyStateFrom(other, gravityKnown: true);

    /// <summary>Copy the body state without capturing a new gravity generation;
    /// the source's existing snapshot, if any, is carried over.</summary>
    internal void CopyCheckpointStateFrom(BodyEphemeris other)
        => CopyStateFrom(other, gravityKnown: false);

    /// <summary>
    /// When the seeded system and the id order match, node objects are reused and only motion and
    /// barycentre fields are copied; Mu and IsRoot are not rewritten on that path. Otherwise the
    /// roster is rebuilt as fresh copies. Multipliers, limits and time are copied, and freeze
    /// bookkeeping is shared by reference.
    /// </summary>
    private void CopyStateFrom(BodyEphemeris other, bool gravityKnown)
    {
        // Recorded states belong to the old run and would answer queries wrongly.
        ForgetHistory();
        bool shape = ReferenceEquals(_seededSystem, other._seededSystem)
            && _nodes.Count == other._nodes.Count;
        for (int i = 0; shape && i < _nodes.Count; i++)
            shape = _nodes[i].Id == other._nodes[i].Id;
        if (!shape)
        {
            _nodes.Clear();
            _byId.Clear();
            foreach (var node in other._nodes)
            {
                var copy = new Node
                {
                    Id = node.Id, Pos = node.Pos, Vel = node.Vel,
                    Mu = node.Mu, IsRoot = node.IsRoot,
                    EffectiveMu = node.EffectiveMu,
                    MemberA = node.MemberA, MemberB = node.MemberB,
                    MemberFractionA = node.MemberFractionA,
                    Index = _nodes.Count,
                };
                _nodes.Add(copy);
                _byId[copy.Id] = copy;
            }
        }
        else
        {
            for (int i = 0; i < _nodes.Count; i++)
            {
                _nodes[i].Pos = other._nodes[i].Pos;
                _nodes[i].Vel = other._nodes[i].Vel;
                _nodes[i].EffectiveMu = other._nodes[i].EffectiveMu;
                _nodes[i].MemberA = other._nodes[i].MemberA;
                _nodes[i].MemberB = other._nodes[i].MemberB;
                _nodes[i].MemberFractionA = other._nodes[i].MemberFractionA;
            }
        }
        _muScale.Clear();
        foreach (var entry in other._muScale) _muScale[entry.Key] = entry.Value;
        // With gravityKnown, the source's snapshot is captured, and cached on the source, now.
        // Otherwise its existing snapshot is taken as is, which may be null.
        _muScaleSnapshot = gravityKnown
            ? other.CaptureMuScales()
            : other._muScaleSnapshot;
        _starId = other._starId;
        _seededSystem = other._seededSystem;
        CurrentTime = other.CurrentTime;
        _baseMaxStepSeconds = other._baseMaxStepSeconds;
        _gravityMaxStepSeconds = other._gravityMaxStepSeconds;
        MaxStepSeconds = other.MaxStepSeconds;
        MaxAdvanceSeconds = other.MaxAdvanceSeconds;
        CopyFreezeFrom(other);
    }

    /// <summary>Read-only copy of the current gravity multipliers, cached until
    /// they change.</summary>
    public IReadOnlyDictionary<string, double> CaptureMuScales()
        => _muScaleSnapshot ??= new ReadOnlyDictionary<string, double>(
            new Dictionary<string, double>(_muScale));

    /// <summary>
    /// Captures id, position and velocity in node order at CurrentTime. Freeze bookkeeping is not
    /// part of it.
    /// </summary>
    public BodyEphemerisSnapshot Capture()
    {
        var bodies = new BodyMotionSnapshot[_nodes.Count];
        for (int i = 0; i < _nodes.Count; i++)
        {
            var node = _nodes[i];
            bodies[i] = new BodyMotionSnapshot(node.Id, node.Pos, node.Vel);
        }
        return new BodyEphemerisSnapshot
        {
            EvalTime = CurrentTime,
            Bodies = Array.AsReadOnly(bodies),
        };
    }

    /// <summary>
    /// Every entry is validated before anything changes, so a bad one throws with the run
    /// untouched. An id absent from the system is accepted only when its owning system matches the
    /// sun's in the default catalogue. Then everything is thawed, entries of exactly 1 are dropped,
    /// and masses and limits are refreshed.
    /// </summary>
    public void RestoreMuScales(SolarSystem system, IReadOnlyDictionary<string, double> scales)
    {
        string owner = Galaxy.StarSystemBodyIds.OwningSystemId(system.Sun.Id, Galaxy.GalacticCatalog.Default);
        foreach (var item in scales)
        {
            var body = system.TryById(item.Key);
            if (!double.IsFinite(item.Value) || item.Value < 0d
                || (body is null
                    ? Galaxy.StarSystemBodyIds.OwningSystemId(item.Key, Galaxy.GalacticCatalog.Default) != owner
                    : !double.IsFinite(body.Mu * item.Value)))
            {
                throw new ArgumentException($"Invalid gravity multiplier for '{item.Key}'.");
            }
        }
        ThawAll();
        _muScale.Clear();
        foreach (var item in scales)
            if (item.Value != 1d) _muScale.Add(item.Key, item.Value);
        _muScaleSnapshot = null;
        RefreshEffectiveMu();
        RefreshMaxStep();
    }

    /// <summary>
    /// Checks the snapshot in full before clearing anything. The time must be finite. Saved ids
    /// must exist in the system and must not repeat. Every state must be finite. A parentless,
    /// non-barycentre body must sit at rest at the origin.
    /// </summary>
    public void Restore(SolarSystem system, BodyEphemerisSnapshot snapshot)
    {
        if (!double.IsFinite(snapshot.EvalTime) || snapshot.Bodies.Count > system.Bodies.Count)
            throw new ArgumentException("Saved body dynamics do not match this solar system.");

        // A snapshot with fewer bodies than the system is accepted only if LaterAdditions accounts
        // for every missing one; otherwise it throws here.
        var later = snapshot.Bodies.Count < system.Bodies.Count
            ? LaterAdditions(system, snapshot) : null;
        var seen = new HashSet<string>();
        foreach (var body in snapshot.Bodies)
        {
            var admitted = system.TryById(body.BodyId);
            if (admitted is null || !seen.Add(body.BodyId)
                || !double.IsFinite(body.Position.X) || !double.IsFinite(body.Position.Y)
                || !double.IsFinite(body.Velocity.X) || !double.IsFinite(body.Velocity.Y)
                || admitted.Parent is null && !admitted.IsBarycenter
                    && (!body.Position.Equals(Vec2D.Zero) || !body.Velocity.Equals(Vec2D.Zero)))
                throw new ArgumentException($"Invalid saved dynamics for '{body.BodyId}'.");
        }

        ForgetHistory();
        ClearFreeze();
        _nodes.Clear();
        _byId.Clear();
        double shortest = double.PositiveInfinity;
        // Saved bodies come first, in snapshot order, which fixes their node indices.
        for (int i = 0; i < snapshot.Bodies.Count; i++)
        {
            var body = snapshot.Bodies[i];
            var defn = system.ById(body.BodyId);
            if (defn.Parent is null) _starId = defn.Id;
            var node = NodeFor(defn, body.Position, body.Velocity, MuScale(defn.Id));
            _nodes.Add(node); _byId.Add(node.Id, node);
            if (defn.Orbit is { IsElliptic: true } orbit)
            {
                var step = ResolutionStep(orbit);
                if (double.IsFinite(step) && step > 0d) shortest = Math.Min(shortest, step);
            }
        }
        // Each later addition keeps its catalogue offset from its parent at the snapshot time,
        // applied to the parent's restored state. The addition thus keeps its relative orbit even
        // though the parent has moved away from its analytic position.
        if (later is not null) foreach (var defn in later)
        {
            var parent = defn.Parent!;
            var s = defn.StateAtTime(snapshot.EvalTime, null);
            var ps = parent.StateAtTime(snapshot.EvalTime, null);
            var parentNode = _byId[parent.Id];
            var node = NodeFor(defn, parentNode.Pos + (s.Position - ps.Position),
                parentNode.Vel + (s.Velocity - ps.Velocity), MuScale(defn.Id));
            _nodes.Add(node); _byId.Add(node.Id, node);
            if (defn.Orbit is { IsElliptic: true } orbit)
            {
                var step = ResolutionStep(orbit);
                if (double.IsFinite(step) && step > 0d) shortest = Math.Min(shortest, step);
            }
        }
        _seededSystem = system;
        CurrentTime = snapshot.EvalTime;
        _baseMaxStepSeconds = double.IsFinite(shortest) ? shortest : DefaultMaxStepSeconds;
        RefreshMaxStep();
    }

    /// <summary>
    /// Walks system.Bodies in order. Each unsaved body must be authored and flagged as a later
    /// addition, must not be a barycentre, and must have a parent already saved or added earlier in
    /// the walk. A child listed before its own added parent is therefore rejected.
    /// </summary>
    private static List<CelestialBody> LaterAdditions(
        SolarSystem system,
        BodyEphemerisSnapshot snapshot)
    {
        var saved = new HashSet<string>(StringComparer.Ordinal);
        foreach (var body in snapshot.Bodies) saved.Add(body.BodyId);
        var authored = new Dictionary<string, BodyDef>(StringComparer.Ordinal);
        foreach (var defn in system.AuthoredCatalog) authored[defn.Id] = defn;

        var result = new List<CelestialBody>();
        var knownParents = new HashSet<string>(saved, StringComparer.Ordinal);
        foreach (var body in system.Bodies)
        {
            if (saved.Contains(body.Id)) continue;
            if (body.Parent is null || body.IsBarycenter
                || !knownParents.Contains(body.Parent.Id)
                || !authored.TryGetValue(body.Id, out var defn)
                || !Galaxy.NuclearStarCluster.IsLaterAddition(defn))
                throw new ArgumentException("Saved body dynamics do not match this solar system.");
            result.Add(body); knownParents.Add(body.Id);
        }
        return result;
    }

    /// <summary>
    /// Answers from the last published state, whatever time is asked about.
    /// </summary>
    public bool TryStateNow(string bodyId, out OrbitState state)
    {
        if (_byId.TryGetValue(bodyId, out var node))
        {
            state = new OrbitState(node.Pos, node.Vel);
            return true;
        }
        state = default;
        return false;
    }

    public bool AllowsAnalyticFallback => true;

    /// <summary>
    /// The recorded span is tried first. Outside it, only a time within TimeEpsilon of CurrentTime
    /// is answered.
    /// </summary>
    public bool TryStateAtTime(string bodyId, double evalTime, out OrbitState state)
    {
        if (TrySampleHistory(bodyId, evalTime, out state))
            return true;
        state = default;
        return Math.Abs(evalTime - CurrentTime) <= TimeEpsilon && TryStateNow(bodyId, out state);
    }

    /// <summary>Step the resolution budget for a body's own orbit.</summary>
    private static double ResolutionStep(KeplerianElements orbit) =>
        orbit.Period / StepsPerShortestOrbit
        * Math.Pow(1.0 - orbit.Eccentricity, 1.5)
        / Math.Sqrt(1.0 + orbit.Eccentricity);

    /// <summary>Integrate to <paramref name="targetTime"/> (monotone only),
    /// returning the substeps taken.</summary>
    public int StepTo(double targetTime, bool requireFinite = false)
    {
        // Backward or non-finite targets throw before any state changes.
        if (!double.IsFinite(targetTime) || targetTime < CurrentTime)
            throw new ArgumentOutOfRangeException(nameof(targetTime));
        double span = targetTime - CurrentTime;
        // With no nodes, nothing moves and CurrentTime is left unchanged.
        if (_nodes.Count == 0) return 0;
        // A zero span still records one boundary, so sampling at CurrentTime succeeds.
        if (span == 0)
        {
            // Open the history at the present boundary even while every body is frozen.
            if (_histCount == 0 || HistoryEnd != CurrentTime)
            { SyncToArrays(); if (_units.Count > 0) SetInterpolation(0); RecordHistory(0, CurrentTime); }
            return 0;
        }

        double wanted = Math.Ceiling(span / MaxStepSeconds);
        // One unit in the last place at CurrentTime, so rounding in the caller's target cannot
        // push a span just past the budget.
        double stampResolution = Math.Abs(Math.BitIncrement(CurrentTime) - CurrentTime);

        // Reject an impossible interval before changing any body state.
        // Finite state under a well-formed system is checked after synchronizing.
        if (span > MaxAdvanceSeconds + stampResolution || wanted > MaxSubstepsPerCall)
            throw new ArgumentOutOfRangeException(nameof(targetTime),
                "Body integration interval exceeds its accuracy budget.");

        int steps = Math.Max(1, (int)wanted);
        double h = span / steps;
        SyncToArrays();
        double startTime = CurrentTime;
        // With no free movers the whole span is one gap between recorded boundaries, so
        // interpolation is judged on that spacing.
        if (_units.Count > 0) SetInterpolation(_liveMovers == 0 ? span : h);
        RecordHistory(0, startTime);
        if (_units.Count > 0 && _liveMovers == 0)
        {
            // With no freely moving body, this one place realises every frozen
            // orbit exactly. No finite substeps are needed for their relative
            // dynamics, so do not warp them toward the live-body resolution step.
            steps = 1;
            // Sources are placed straight at the target. Frozen nodes come from their conics when
            // the boundary is resolved.
            PlaceSources(targetTime);
            RecordHistory(1, targetTime);
        }
        else for (int s = 0; s < steps; s++)
        {
            // The final boundary uses targetTime exactly, so rounding in h does not accumulate
            // into the end time.
            double boundaryTime = s + 1 == steps ? targetTime : startTime + h * (s + 1);
            SymplecticStep(h, startTime + h * s, boundaryTime);
            RecordHistory(s + 1, boundaryTime);
        }

        bool nonFinite = false;
        for (int i = 0; i < _n; i++)
        {
            // A non-finite node is put back to its last published state, so bad values never reach
            // the nodes.
            if (double.IsNaN(_px[i]) || double.IsInfinity(_px[i])
                || double.IsNaN(_py[i]) || double.IsInfinity(_py[i])
                || double.IsNaN(_vx[i]) || double.IsInfinity(_vx[i])
                || double.IsNaN(_vy[i]) || double.IsInfinity(_vy[i]))
            {
                nonFinite = true;
                // Fall back to the last published state.
                _px[i] = _nodes[i].Pos.X; _py[i] = _nodes[i].Pos.Y;
                _vx[i] = _nodes[i].Vel.X; _vy[i] = _nodes[i].Vel.Y;
            }
        }
        // Frozen bookkeeping derived from the arrays, such as lumped centres and placed sources,
        // is rebuilt from the restored node states.
        if (nonFinite && _units.Count > 0) SyncToArrays();
        if (nonFinite && requireFinite) throw new InvalidOperationException("Celestial integration produced a non-finite state.");
        // The recorded span may hold non-finite states, so it is dropped.
        if (nonFinite) ForgetHistory();

        // One publish; a frozen body's state is its conic at this instant.
        if (_units.Count > 0) { CurrentTime = targetTime; PublishFrozen(); }
        else SyncFromArrays();
        // The reverted states no longer match _bx and _by, which RefreshMotionLimits reads.
        if (nonFinite) ComputeAccels(_bx, _by);
        RefreshMotionLimits();
        CurrentTime = targetTime;
        return steps;
    }

    /// <summary>
    /// Copies node state into the working arrays, growing them when needed, and registers
    /// integrated barycentres. Then frozen masses and lumped centres are applied, barycentres are
    /// derived, and sources are placed. Sources come last because they are placed relative to their
    /// parents' final array states.
    /// </summary>
    private void SyncToArrays()
    {
        int n = _nodes.Count;
        // A change in roster size alone already invalidates the cached accelerations.
        if (_n != n) _accelerationsCurrent = false;
        if (_px.Length < n)
        {
            _px = new double[n]; _py = new double[n];
            _vx = new double[n]; _vy = new double[n];
            _mu = new double[n]; _root = new bool[n];
            _bx = new double[n]; _by = new double[n];
            _rad = new double[n]; _radId = new string?[n];
        }
        _n = n;
        // Radii are cached per system, so a different seeded system clears the cache.
        if (!ReferenceEquals(_radSystem, _seededSystem))
        {
            Array.Clear(_radId);
            _radSystem = _seededSystem;
        }
        if (_baryIndex.Length < n)
        {
            _baryIndex = new int[n]; _baryA = new int[n]; _baryB = new int[n]; _baryFracA = new double[n];
        }
        _baryCount = 0;
        if (_units.Count > 0) EnsureTopology();
        for (int i = 0; i < n; i++)
        {
            var node = _nodes[i];
            node.Index = i;
            // Only positions, masses and root flags affect forces, so velocity changes leave the
            // accelerations valid.
            if (_px[i] != node.Pos.X || _py[i] != node.Pos.Y
                || _mu[i] != node.EffectiveMu || _root[i] != node.IsRoot)
                _accelerationsCurrent = false;
            _px[i] = node.Pos.X; _py[i] = node.Pos.Y;
            _vx[i] = node.Vel.X; _vy[i] = node.Vel.Y;
            _mu[i] = node.EffectiveMu;
            _root[i] = node.IsRoot;
            // A body's radius is fixed for its id, and the lookup takes no
            // lock; reuse it until the seeded system changes.
            if (!ReferenceEquals(_radId[i], node.Id))
            {
                _radId[i] = node.Id;
                // Barycentres and massless bodies get radius zero, so they never collide.
                _rad[i] = node.MemberA is null && !(node.Mu <= 0.0)
                    ? _seededSystem?.TryById(node.Id)?.Radius ?? 0.0
                    : 0.0;
            }
            // Frozen barycentres are left out; their units place them.
            if (node.MemberA is not null && node.MemberB is not null
                && Integrated(i)
                && _byId.TryGetValue(node.MemberA, out var ma)
                && _byId.TryGetValue(node.MemberB, out var mb))
            {
                _baryIndex[_baryCount] = i;
                _baryA[_baryCount] = _nodes.IndexOf(ma);
                _baryB[_baryCount] = _nodes.IndexOf(mb);
                _baryFracA[_baryCount] = node.MemberFractionA;
                _baryCount++;
            }
        }
        if (_units.Count > 0) SyncFrozenToArrays();
        DeriveBarycenters();
        if (_units.Count > 0) PlaceSources(CurrentTime);
    }

    /// <summary>
    /// Position and velocity are the mass-weighted mix of the two members. Example: f = 0.75 puts
    /// the barycentre at 0.75·A + 0.25·B.
    /// </summary>
    private void DeriveBarycenters()
    {
        for (int b = 0; b < _baryCount; b++)
        {
            int ib = _baryIndex[b], ia = _baryA[b], ibm = _baryB[b];
            double f = _baryFracA[b], g = 1.0 - f;
            _px[ib] = _px[ia] * f + _px[ibm] * g;
            _py[ib] = _py[ia] * f + _py[ibm] * g;
            _vx[ib] = _vx[ia] * f + _vx[ibm] * g;
            _vy[ib] = _vy[ia] * f + _vy[ibm] * g;
        }
    }

    /// <summary>
    /// Publishes integrated states only when nothing is frozen; PublishFrozen covers the other
    /// case.
    /// </summary>
    private void SyncFromArrays()
    {
        for (int i = 0; i < _n; i++)
        {
            _nodes[i].Pos = new Vec2D(_px[i], _py[i]);
            _nodes[i].Vel = new Vec2D(_vx[i], _vy[i]);
        }
    }

    /// <summary>
    /// One Forest-Ruth step. Θ = 1/(2 − 2^(1/3)). Kick weights Θ/2, (1−Θ)/2, (1−Θ)/2, Θ/2 and drift
    /// weights Θ, 1−2Θ, Θ each sum to one. The middle drift is negative, so with h = 100 s the
    /// drifts end at +135.1, −35.1 and +100 s. Collisions are resolved once, after the full step.
    /// </summary>
    private void SymplecticStep(double h, double startTime, double endTime)
    {
        // Kicks free, non-root bodies only. Frozen nodes stay on their conics, and sources only
        // take their parents' new velocity plus their relative one.
        void Kick(double dt)
        {
            // Accelerations are recomputed only when a drift, placement or collision has made them
            // stale.
            if (!_accelerationsCurrent) ComputeAccels(_bx, _by);
            _accelerationsCurrent = true;
            bool frozen = _units.Count > 0;
            for (int i = 0; i < _n; i++)
            {
                if (_root[i]) continue;
                if (!frozen || _unitOf[i] < 0) { _vx[i] += _bx[i] * dt; _vy[i] += _by[i] * dt; }
            }
            if (_baryCount > 0) DeriveBarycenters();
            if (frozen) RefreshSourceVelocities();
        }

        // Moves free bodies, then re-derives barycentres and places sources at the drift's end
        // time, which may lie outside the step.
        void Drift(double dt, double time)
        {
            _accelerationsCurrent = false;
            bool frozen = _units.Count > 0;
            for (int i = 0; i < _n; i++)
            {
                if (_root[i]) continue;
                if (!frozen || _unitOf[i] < 0) { _px[i] += _vx[i] * dt; _py[i] += _vy[i] * dt; }
            }
            if (_baryCount > 0) DeriveBarycenters();
            if (frozen) PlaceSources(time);
        }

        // Fourth-order Forest-Ruth composition.
        const double Theta = 1.3512071919596578;
        Kick(Theta * h * 0.5);
        Drift(Theta * h, startTime + Theta * h);
        Kick((1.0 - Theta) * h * 0.5);
        Drift((1.0 - 2.0 * Theta) * h, startTime + (1.0 - Theta) * h);
        Kick((1.0 - Theta) * h * 0.5);
        Drift(Theta * h, endTime);
        Kick(Theta * h * 0.5);
        ResolveCollisions();
    }

    /// <summary>
    /// Separates overlapping free bodies along their centre line and applies an impulse when they
    /// are closing. Weights are inverse masses, so the pinned root and massless bodies stay put.
    /// Example: μi = 1, μj = 3 give wi = 1 and wj = 1/3, so i takes 3/4 of the overlap and j 1/4.
    /// </summary>
    private void ResolveCollisions()
    {
        int n = _n;
        bool frozen = _units.Count > 0;
        bool velocityChanged = false;
        for (int i = 0; i < n; i++)
        {
            double ri = _rad[i];
            if (ri <= 0.0) continue;
            // Frozen bodies are skipped; they follow their conics.
            if (frozen && _unitOf[i] >= 0) continue;
            for (int j = i + 1; j < n; j++)
            {
                double rj = _rad[j];
                if (rj <= 0.0) continue;
                if (frozen && _unitOf[j] >= 0) continue;
                double R = ri + rj;
                double dx = _px[j] - _px[i], dy = _py[j] - _py[i];
                double r2 = dx * dx + dy * dy;
                if (r2 >= R * R) continue;

                double wi = _root[i] || _mu[i] <= 0.0 ? 0.0 : 1.0 / _mu[i];
                double wj = _root[j] || _mu[j] <= 0.0 ? 0.0 : 1.0 / _mu[j];
                double denom = wi + wj;
                // Both sides immovable: nothing can respond.
                if (denom <= 0.0) continue;

                double r = Math.Sqrt(r2);
                // Coincident centres fall back to the x axis as the normal.
                double nx = 1.0, ny = 0.0;
                if (r > 1e-9)
                {
                    nx = dx / r;
                    ny = dy / r;
                }

                double overlap = R - r;
                _px[i] -= nx * overlap * wi / denom;
                _py[i] -= ny * overlap * wi / denom;
                _px[j] += nx * overlap * wj / denom;
                _py[j] += ny * overlap * wj / denom;

                double rvx = _vx[j] - _vx[i], rvy = _vy[j] - _vy[i];
                double vnRel = rvx * nx + rvy * ny;
                if (vnRel < 0.0)
                {
                    double mutual = Math.Sqrt((_mu[i] + _mu[j]) / R);
                    // Closing speeds below the resting threshold get zero restitution and stop
                    // along the normal instead of bouncing.
                    double e = -vnRel > mutual * RestingContactSpeedFraction ? CollisionRestitution : 0.0;
                    double j2 = -(1.0 + e) * vnRel / denom;
                    _vx[i] -= j2 * wi * nx; _vy[i] -= j2 * wi * ny;
                    _vx[j] += j2 * wj * nx; _vy[j] += j2 * wj * ny;
                    CollisionCount++;
                }
                // Set even when only positions were separated, since the accelerations depend on
                // positions.
                velocityChanged = true;
            }
        }

        if (velocityChanged) _accelerationsCurrent = false;
        if (velocityChanged && _baryCount > 0) DeriveBarycenters();
    }

    /// <summary>Pairwise Newtonian accelerations, taken relative to the pinned
    /// root; barycentres follow their members.</summary>
    private void ComputeAccels(double[] outAx, double[] outAy)
    {
        // Each pair is visited once and both bodies are updated. Body i gets μj·r/|r|³ toward j
        // and j the opposite with μi.
        int n = _n;
        Array.Clear(outAx, 0, n);
        Array.Clear(outAy, 0, n);
        for (int i = 0; i < n; i++)
        {
            double xi = _px[i], yi = _py[i];
            double μi = _mu[i];
            double axi = outAx[i], ayi = outAy[i];
            for (int j = i + 1; j < n; j++)
            {
                double dx = _px[j] - xi, dy = _py[j] - yi;
                double r2 = dx * dx + dy * dy;
                if (r2 <= MinimumPairDistanceSquared) continue;
                double inv = 1.0 / Math.Sqrt(r2) / r2;
                double mj = _mu[j] * inv;
                double mi = μi * inv;
                axi += dx * mj;
                ayi += dy * mj;
                outAx[j] -= dx * mi;
                outAy[j] -= dy * mi;
            }
            outAx[i] = axi;
            outAy[i] = ayi;
        }

        // Only the first root found is used. Its acceleration is subtracted from all bodies,
        // including itself, which makes the frame root-fixed.
        for (int i = 0; i < n; i++)
        {
            if (!_root[i]) continue;
            double ax0 = outAx[i], ay0 = outAy[i];
            for (int j = 0; j < n; j++) { outAx[j] -= ax0; outAy[j] -= ay0; }
            break;
        }

        // Barycentres have zero mass and exert no pull; their acceleration is replaced by the
        // mass-weighted mix of their members'.
        for (int b = 0; b < _baryCount; b++)
        {
            int ib = _baryIndex[b], ia = _baryA[b], ibm = _baryB[b];
            double f = _baryFracA[b];
            outAx[ib] = outAx[ia] * f + outAx[ibm] * (1.0 - f);
            outAy[ib] = outAy[ia] * f + outAy[ibm] * (1.0 - f);
        }
    }

    // ----------------------------------------------------------------
    // GRAVITY FREEZE
    //
    // A body far from the craft is held on its relative conic about its
    // parent, with its subtree placed by two-body motion, and is integrated
    // again once the craft comes near.
    // ----------------------------------------------------------------

    /// <summary>True while any body is held on a conic.</summary>
    public bool AnyFrozen => _units.Count > 0;

    /// <summary>Whether this body is currently held on a conic.</summary>
    public bool IsFrozen(string bodyId)
        => _units.Count > 0 && _byId.TryGetValue(bodyId, out var node)
            && node.Index < _unitOf.Length && _unitOf[node.Index] >= 0;

    /// <summary>Freeze reach of <paramref name="bodyId"/> in metres, or
    /// <c>NaN</c> for an unknown body.</summary>
    internal double InfluenceRadiusMetres(string bodyId)
    {
        // Builds the tree if needed, so the reach is available before any freeze.
        EnsureTopology();
        return _byId.TryGetValue(bodyId, out var node)
            ? _influenceAt[node.Index]
            : double.NaN;
    }

    /// <summary>
    /// Current only for the same system instance, the same count, and the same id at every index.
    /// Reference equality of the id strings is tried before comparing their text.
    /// </summary>
    private bool TopologyCurrent()
    {
        if (!ReferenceEquals(_topoSystem, _seededSystem) || _topoCount != _nodes.Count) return false;
        for (int i = 0; i < _nodes.Count; i++)
            if (!ReferenceEquals(_bodyAt[i]?.Id, _nodes[i].Id)
                && _bodyAt[i]?.Id != _nodes[i].Id) return false;
        return true;
    }

    /// <summary>
    /// Rebuilds the index tree: bodies, parents, members, children, reach, fastest period and
    /// masses. Every node's Index is rewritten to its list position first, so index lookups through
    /// _byId are valid for the rest of the build.
    /// </summary>
    private void EnsureTopology()
    {
        if (TopologyCurrent()) return;
        int n = _nodes.Count;
        _topoSystem = _seededSystem;
        _topoCount = n;
        _bodyAt = new CelestialBody?[n];
        _parentAt = new int[n];
        _childrenAt = new int[n][];
        _memberAAt = new int[n]; _memberBAt = new int[n];
        _influenceAt = new double[n];
        _liveAdvanceAt = new double[n];
        _fastestPeriodAt = new double[n];
        _ownMu = new double[n]; _subtreeMu = new double[n]; _coreMu = new double[n];
        GrowFreezeArrays(n);
        _rootIndex = -1;

        var childLists = new List<int>[n];
        for (int i = 0; i < n; i++)
        {
            _nodes[i].Index = i;
            _bodyAt[i] = _seededSystem?.TryById(_nodes[i].Id);
            _memberAAt[i] = _memberBAt[i] = -1;
        }
        for (int i = 0; i < n; i++)
        {
            var node = _nodes[i];
            var body = _bodyAt[i];
            // The parent's index is valid here because every node's Index was set in the loop
            // above.
            _parentAt[i] = body?.Parent is { } parent && _byId.TryGetValue(parent.Id, out var p) ? p.Index : -1;
            // The last parentless body becomes the root.
            if (body is not null && body.Parent is null) _rootIndex = i;
            if (node.MemberA is not null && node.MemberB is not null
                && _byId.TryGetValue(node.MemberA, out var a)
                && _byId.TryGetValue(node.MemberB, out var b))
            { _memberAAt[i] = a.Index; _memberBAt[i] = b.Index; }
        }
        for (int i = 0; i < n; i++)
        {
            int p = _parentAt[i];
            // A barycentre's members are not listed as its children, or SubtreeReach and SubtreeMu
            // would count them twice.
            if (p >= 0 && i != _memberAAt[p] && i != _memberBAt[p])
                (childLists[p] ??= new List<int>()).Add(i);
        }
        for (int i = 0; i < n; i++) _childrenAt[i] = childLists[i]?.ToArray() ?? System.Array.Empty<int>();

        for (int i = 0; i < n; i++)
        {
            var body = _bodyAt[i]; double reach = body is not null && double.IsFinite(body.SoiRadius) && body.SoiRadius > 0d
                ? body.SoiRadius : 0d;
            // Without a finite sphere of influence, fall back to a multiple of
            // the body's radius.
            double floor = reach > 0d ? reach : (body is null ? 0d : body.Radius * InfluenceRadiusFloorRadii);
            double fastest = body?.Orbit is { IsElliptic: true } orbit
                ? ResolutionStep(orbit) : double.PositiveInfinity;
            // Widens the floor to the farthest point any descendant's sphere or radius can reach.
            SubtreeReach(i, 0d, ref floor, ref fastest);
            _influenceAt[i] = floor;
            // Shortest orbital period in the subtree.
            _fastestPeriodAt[i] = fastest * StepsPerShortestOrbit;
            // An infinite fastest step, meaning no elliptic orbit in the subtree, leaves the
            // approach floor unbounded.
            _liveAdvanceAt[i] = double.IsFinite(fastest)
                ? fastest * MotionStepSafety * (MaxSubstepsPerCall - 1) : double.PositiveInfinity;
        }
        RefreshFreezeMu();
    }

    /// <summary>Far side of the largest offset from <paramref name="i"/> anywhere in
    /// its subtrees, with the resolution step of its shortest period.</summary>
    private void SubtreeReach(int i, double offset, ref double reach, ref double fastest)
    {
        for (int m = 0; m < 2; m++)
        {
            int member = m == 0 ? _memberAAt[i] : _memberBAt[i];
            if (member >= 0) Descend(member, offset, ref reach, ref fastest);
        }
        foreach (var c in _childrenAt[i]) Descend(c, offset, ref reach, ref fastest);
    }

    /// <summary>
    /// Offset grows by each body's apoapsis, or by nothing when the apoapsis is not finite.
    /// Example: a moon with a 4e8 m apoapsis and a 6e7 m sphere pushes its planet's reach to at
    /// least 4.6e8 m.
    /// </summary>
    private void Descend(int c, double offset, ref double reach, ref double fastest)
    {
        var body = _bodyAt[c];
        double displacement = offset + (double.IsFinite(body?.Orbit?.ApoapsisRadius ?? 0d) ? body!.Orbit!.ApoapsisRadius : 0d);
        double sphere = body is not null && double.IsFinite(body.SoiRadius) ? body.SoiRadius : 0d;
        reach = Math.Max(reach, displacement + Math.Max(sphere, body?.Radius ?? 0d));
        if (body?.Orbit is { IsElliptic: true } orbit) fastest = Math.Min(fastest, ResolutionStep(orbit));
        SubtreeReach(c, displacement, ref reach, ref fastest);
    }

    /// <summary>
    /// Runs only once the tree matches the roster. It sums from the root and from any other
    /// parentless node, so stray subtrees also get masses.
    /// </summary>
    private void RefreshFreezeMu()
    {
        if (_topoCount != _nodes.Count) return;
        for (int i = 0; i < _topoCount; i++) _ownMu[i] = _nodes[i].EffectiveMu;
        if (_rootIndex >= 0) SubtreeMu(_rootIndex);
        for (int i = 0; i < _topoCount; i++) if (_parentAt[i] < 0 && i != _rootIndex) SubtreeMu(i);
    }

    /// <summary>
    /// A barycentre's core is the sum of its members' subtrees; otherwise the core is the node's
    /// own mass. The subtree mass adds every child on top.
    /// </summary>
    private double SubtreeMu(int i)
    {
        double m = _ownMu[i], core = _ownMu[i];
        if (_memberAAt[i] >= 0)
        {
            core = SubtreeMu(_memberAAt[i]) + SubtreeMu(_memberBAt[i]);
            m += core;
        }
        foreach (var c in _childrenAt[i]) m += SubtreeMu(c);
        _subtreeMu[i] = m;
        _coreMu[i] = core;
        return m;
    }

    /// <summary>
    /// The placement arrays only grow. The freeze arrays grow only after OwnFreeze, and new _unitOf
    /// entries start at -1, meaning integrated.
    /// </summary>
    private void GrowFreezeArrays(int n)
    {
        if (_rx.Length < n)
        {
            Array.Resize(ref _rx, n); Array.Resize(ref _ry, n);
            Array.Resize(ref _rvx, n); Array.Resize(ref _rvy, n);
            Array.Resize(ref _tx, n); Array.Resize(ref _ty, n);
            Array.Resize(ref _tvx, n); Array.Resize(ref _tvy, n);
        }
        if (_unitOf.Length >= n) return;
        // A topology rebuild can arrive while a copied snapshot still holds the
        // bookkeeping; make it ours before changing its size.
        OwnFreeze();
        var u = new int[n]; Array.Fill(u, -1); Array.Copy(_unitOf, u, _unitOf.Length); _unitOf = u;
        Array.Resize(ref _lumpCount, n);
        Array.Resize(ref _relConic, n);
        Array.Resize(ref _relPos0, n);
        Array.Resize(ref _relVel0, n);
        Array.Resize(ref _relMu, n);
        Array.Resize(ref _pairMu, n);
        Array.Resize(ref _pairConic, n);
        Array.Resize(ref _pairPos0, n);
        Array.Resize(ref _pairVel0, n);
        Array.Resize(ref _anchorAt, n);
    }

    /// <summary>Make the freeze bookkeeping this ephemeris' own before changing it.
    /// A fork shares its parent's bookkeeping until the first change.</summary>
    private void OwnFreeze()
    {
        // The other side's flag stays set, so it also copies before its own next write.
        if (!_freezeShared) return;
        _freezeShared = false;
        // Units are copied field by field, because the shared FrozenUnit objects are mutable.
        var units = new List<FrozenUnit>(_units.Count);
        foreach (var u in _units)
            units.Add(new FrozenUnit { Root = u.Root, Parent = u.Parent, Kind = u.Kind,
                AnchorTime = u.AnchorTime, DriftPos = u.DriftPos, DriftVel = u.DriftVel,
                FastestPeriod = u.FastestPeriod });
        _units = units;
        _unitOf = (int[])_unitOf.Clone();
        _lumpCount = (int[])_lumpCount.Clone();
        _relConic = (KeplerianElements?[])_relConic.Clone();
        _relPos0 = (Vec2D[])_relPos0.Clone(); _relVel0 = (Vec2D[])_relVel0.Clone();
        _relMu = (double[])_relMu.Clone();
        _pairConic = (KeplerianElements?[])_pairConic.Clone();
        _pairPos0 = (Vec2D[])_pairPos0.Clone(); _pairVel0 = (Vec2D[])_pairVel0.Clone();
        _pairMu = (double[])_pairMu.Clone();
        _anchorAt = (double[])_anchorAt.Clone();
    }

    /// <summary>
    /// The parentless body when it is not a barycentre. It is the one held fixed in the integrator
    /// frame.
    /// </summary>
    private bool IsPinnedRoot(int i)
        => i == _rootIndex && _memberAAt[i] < 0;

    /// <summary>
    /// Children of the pinned root or of a barycentre become sources, which still pull and are
    /// placed on conics. Children of any other body are lumped onto it and pull through its mass.
    /// </summary>
    private FrozenKind KindUnder(int parent)
        => IsPinnedRoot(parent) || _memberAAt[parent] >= 0
            ? FrozenKind.Source : FrozenKind.Lumped;

    /// <summary>Freeze bodies far from the craft and thaw those near it. Returns
    /// true when the units changed, so the caller can reset its resolution bound.</summary>
    internal bool UpdateFreeze(Vec2D craft) => UpdateFreeze(craft, null, 0d);

    /// <summary>
    /// The freeze decision when the craft's primary and orbit size are known:
    /// bodies not orbiting that primary need a further margin of twice the
    /// craft's orbit before they freeze.
    /// </summary>
    internal bool UpdateFreeze(Vec2D craft, string? craftPrimaryId, double craftOrbit)
    {
        // Nothing seeded, or an empty roster, means nothing to freeze.
        if (_seededSystem is null || _nodes.Count == 0) return false;
        if (t_freezeDisabled) { ThawAll(); return false; }
        EnsureTopology();
        if (_rootIndex < 0) return false;
        // An unknown primary id counts as none, so every body gets the swing margin.
        _craftPrimary = craftPrimaryId is not null && _byId.TryGetValue(craftPrimaryId, out var cp) ? cp.Index : -1;
        _craftSwing = double.IsFinite(craftOrbit) && craftOrbit > 0 ? craftOrbit : 0d;

        _desiredUnits.Clear();
        int r = _rootIndex;
        // A barycentre root far from the craft freezes the whole system as one drifting unit.
        if (_memberAAt[r] >= 0 && Far(r, craft)) _desiredUnits.Add((r, -1, FrozenKind.Drift));
        else VisitLive(r, craft);

        // When the walk wants exactly the units already held, nothing changes and no history is
        // lost.
        if (SameUnits()) return false;
        OwnFreeze();
        // Thaw before anything freezes, so the realm is whole when they re-form.
        for (int u = _units.Count - 1; u >= 0; u--)
        {
            var unit = _units[u];
            if (!Desired(unit.Root, unit.Parent, unit.Kind))
            { MarkSubtree(unit.Root, -1); if (unit.Kind == FrozenKind.Lumped) _lumpCount[unit.Parent]--; _units.RemoveAt(u); }
        }
        // Removals shift later units down, so every surviving subtree is re-marked with its new
        // index.
        for (int u = 0; u < _units.Count; u++) MarkSubtree(_units[u].Root, u);

        // New units anchor at the present time.
        var t = CurrentTime;
        // Units already held are kept with their original anchors; only new ones anchor now.
        foreach (var d in _desiredUnits)
            if (!Holds(d.Root, d.Parent, d.Kind)) FreezeUnit(d.Root, d.Parent, d.Kind, t);
        AfterFreezeChange();
        return true;
    }

    private bool Desired(int root, int parent, FrozenKind kind)
    {
        foreach (var d in _desiredUnits)
            if (d.Root == root && d.Parent == parent && d.Kind == kind) return true;
        return false;
    }

    /// <summary>
    /// Checks only the unit that already owns root, so a node inside another unit's subtree never
    /// matches.
    /// </summary>
    private bool Holds(int root, int parent, FrozenKind kind)
    {
        int u = _unitOf[root];
        if (u < 0) return false;
        var unit = _units[u];
        return unit.Root == root && unit.Parent == parent && unit.Kind == kind;
    }

    /// <summary>
    /// Walk the live tree: a child far from the craft becomes a unit under its
    /// parent, a near one is visited in turn, and so are a barycentre's members.
    /// </summary>
    private void VisitLive(int j, Vec2D craft)
    {
        var childKind = KindUnder(j);
        foreach (var c in _childrenAt[j])
        {
            if (Far(c, craft)) _desiredUnits.Add((c, j, childKind));
            else VisitLive(c, craft);
        }
        if (_memberAAt[j] >= 0)
        {
            VisitLive(_memberAAt[j], craft);
            VisitLive(_memberBAt[j], craft);
        }
    }

    private bool Far(int i, Vec2D craft)
    {
        double reach = _influenceAt[i];
        // A zero, negative, NaN or infinite reach never counts as far.
        if (!(reach > 0d) || !double.IsFinite(reach)) return false;
        // Children of the craft's primary get no swing margin.
        double swing = _parentAt[i] == _craftPrimary ? 0d : 2d * _craftSwing;

        // A frozen body thaws inside the narrower band; a live one freezes outside the wider one.
        return _unitOf[i] >= 0 && BandGap(i, craft) > ThawInfluenceFactor * reach
            || _unitOf[i] < 0 && BandGap(i, craft) > FreezeInfluenceFactor * reach + swing;
    }

    /// <summary>Innermost state a body ever occupies, relative to its parent
    /// (<paramref name="i"/> has one): the perigee for an elliptic orbit.</summary>
    private double BandLow(int i)
    {
        // Requires a parent. The current distance is used as well, for orbits whose periapsis is
        // missing or not finite.
        int p = _parentAt[i];
        double distance = (_nodes[i].Pos - _nodes[p].Pos).Length;
        var orbit = _bodyAt[i]?.Orbit;
        return orbit is null || !double.IsFinite(orbit.PeriapsisRadius)
            ? distance : Math.Min(distance, orbit.PeriapsisRadius);
    }

    /// <summary>How far <paramref name="i"/>'s whole orbit band keeps off the craft,
    /// zero while they overlap.</summary>
    private double BandGap(int i, Vec2D craft)
    {
        int p = _parentAt[i];
        // A body with no parent is measured by straight distance.
        if (p < 0) return (craft - _nodes[i].Pos).Length;
        var parent = _nodes[p].Pos;
        double toCraft = (craft - parent).Length;
        double low, high = low = (_nodes[i].Pos - parent).Length;
        var orbit = _bodyAt[i]?.Orbit;
        if (orbit is not null)
        {
            if (double.IsFinite(orbit.PeriapsisRadius)) low = Math.Min(low, orbit.PeriapsisRadius);
            if (double.IsFinite(orbit.ApoapsisRadius)) high = Math.Max(high, orbit.ApoapsisRadius);
            else high = double.PositiveInfinity;
        }
        return toCraft < low ? low - toCraft : toCraft > high ? toCraft - high : 0d;
    }

    private bool SameUnits()
    {
        if (_desiredUnits.Count != _units.Count) return false;
        foreach (var d in _desiredUnits)
            if (!Holds(d.Root, d.Parent, d.Kind)) return false;
        return true;
    }

    /// <summary>
    /// Does nothing when nothing is frozen, which keeps the recorded history.
    /// </summary>
    public void ThawAll()
    {
        if (_units.Count == 0) return;
        ClearFreeze();
        AfterFreezeChange();
    }

    private void ClearFreeze()
    {
        // The arrays are shared, so they are replaced with fresh ones sized to the topology
        // instead of being cleared in place.
        if (_freezeShared)
        {
            // A shared table must not be mutated; start from fresh arrays.
            _freezeShared = false;
            _units = new List<FrozenUnit>();
            _unitOf = System.Array.Empty<int>();
            _lumpCount = System.Array.Empty<int>();
            _relConic = System.Array.Empty<KeplerianElements?>();
            _relPos0 = System.Array.Empty<Vec2D>(); _relVel0 = System.Array.Empty<Vec2D>();
            _relMu = System.Array.Empty<double>();
            _pairConic = System.Array.Empty<KeplerianElements?>();
            _pairPos0 = System.Array.Empty<Vec2D>(); _pairVel0 = System.Array.Empty<Vec2D>();
            _pairMu = System.Array.Empty<double>();
            _anchorAt = System.Array.Empty<double>();
            if (_topoCount > 0) GrowFreezeArrays(_topoCount);
            _liveMovers = 0;
            return;
        }
        _units.Clear();
        // Anchor and relative states are left in place; with _unitOf at -1 nothing reads them.
        if (_unitOf.Length > 0) Array.Fill(_unitOf, -1);
        if (_lumpCount.Length > 0) Array.Clear(_lumpCount);
        if (_relConic.Length > 0) Array.Clear(_relConic);
        if (_pairConic.Length > 0) Array.Clear(_pairConic);
        _liveMovers = 0;
    }

    /// <summary>
    /// Sets the unit index on the node, its members and all its children. Thawing also drops the
    /// conics so no stale orbit is read.
    /// </summary>
    private void MarkSubtree(int i, int unit)
    {
        if (i >= _unitOf.Length) return;
        _unitOf[i] = unit;
        if (unit < 0) { _relConic[i] = null; _pairConic[i] = null; }
        if (_memberAAt[i] >= 0) { MarkSubtree(_memberAAt[i], unit); MarkSubtree(_memberBAt[i], unit); }
        foreach (var c in _childrenAt[i]) MarkSubtree(c, unit);
    }

    /// <summary>Recount the freely moving bodies and restate the resolution bound
    /// from the shortest step among the integrated bodies. It is left unbounded
    /// once everything is frozen.</summary>
    private void AfterFreezeChange()
    {
        _liveMovers = 0;
        double shortest = double.PositiveInfinity;
        // Counts free movers and finds the shortest elliptic step among integrated bodies only.
        // Frozen orbits no longer bound the step.
        for (int i = 0; i < _nodes.Count; i++)
        {
            if (_unitOf.Length > i && _unitOf[i] >= 0) continue;
            var body = _bodyAt.Length > i ? _bodyAt[i] : null;
            if (body is null) continue;
            if (!IsPinnedRoot(i) && _memberAAt[i] < 0) _liveMovers++;
            if (body.Orbit is { IsElliptic: true } orbit)
            {
                var step = ResolutionStep(orbit);
                if (double.IsFinite(step) && step > 0d) shortest = Math.Min(shortest, step);
            }
        }
        // With units frozen and no integrated elliptic orbit, the base step stays infinite and
        // only pairwise motion bounds the step. Limit accepts that infinity in checkpoints.
        if (_units.Count == 0 && double.IsInfinity(shortest)) shortest = DefaultMaxStepSeconds;
        _baseMaxStepSeconds = shortest;
        // Recorded states were resolved under the old units, so they are dropped.
        ForgetHistory();
        RefreshMaxStep();
    }

    private void FreezeUnit(int root, int parent, FrozenKind kind, double time)
    {
        // The new unit's index is the list count before adding it, and MarkSubtree stores exactly
        // that.
        int u = _units.Count;
        var unit = new FrozenUnit { Root = root, Parent = parent, Kind = kind, AnchorTime = time,
            FastestPeriod = _fastestPeriodAt[root] };
        _units.Add(unit);
        MarkSubtree(root, u);

        // The unit's barycentre, and the internal motion about it, from the
        // current state. Pure two-body mechanics.
        AnchorSubtree(root, time);
        var pos = new Vec2D(_tx[root], _ty[root]); var vel = new Vec2D(_tvx[root], _tvy[root]);
        if (kind == FrozenKind.Drift)
        {
            // Straight-line drift from the anchored barycentre state.
            unit.DriftPos = pos; unit.DriftVel = vel; return;
        }
        var pnode = _nodes[parent];
        // The unit's conic is about its parent node's published state, with mass parameter parent
        // core plus unit subtree.
        SetRel(root, pos - pnode.Pos, vel - pnode.Vel, _coreMu[parent] + _subtreeMu[root], time);
        if (kind == FrozenKind.Lumped) _lumpCount[parent]++;
    }

    /// <summary>
    /// Recursively sets each member pair's conic and each child's conic about its node. It leaves
    /// in _tx[i] the mass centre of i's whole subtree. Example: a planet of μ 4e14 at x = 0 and a
    /// moon of μ 5e12 at x = 4e8 m give a centre at 5e12·4e8/4.05e14 ≈ 4.94e6 m.
    /// </summary>
    private void AnchorSubtree(int i, double time)
    {
        _anchorAt[i] = time;
        if (_memberAAt[i] >= 0)
        {
            int a = _memberAAt[i], b = _memberBAt[i];
            AnchorSubtree(a, time); AnchorSubtree(b, time);
            double ma = _subtreeMu[a], mb = _subtreeMu[b], mp = ma + mb;
            // Massless members split the barycentre evenly.
            double f = mp > 0d ? ma / mp : 0.5;
            _tx[i] = _tx[a] * f + _tx[b] * (1 - f);
            _ty[i] = _ty[a] * f + _ty[b] * (1 - f);
            _tvx[i] = _tvx[a] * f + _tvx[b] * (1 - f);
            _tvy[i] = _tvy[a] * f + _tvy[b] * (1 - f);
            // The pair vector points from member B to member A, which PlaceSubtree relies on when
            // splitting them.
            var pair = new Vec2D(_tx[a] - _tx[b], _ty[a] - _ty[b]);
            var pairVel = new Vec2D(_tvx[a] - _tvx[b], _tvy[a] - _tvy[b]);
            _pairPos0[i] = pair; _pairVel0[i] = pairVel; _pairMu[i] = mp;
            _pairConic[i] = Conic(pair, pairVel, mp);
        }
        else
        {
            _tx[i] = _nodes[i].Pos.X; _ty[i] = _nodes[i].Pos.Y;
            _tvx[i] = _nodes[i].Vel.X; _tvy[i] = _nodes[i].Vel.Y;
        }
        var mu = _subtreeMu[i];
        // The node's own part is weighted by its core mass, so a barycentre counts both members
        // here.
        double bx = _coreMu[i] * _tx[i], by = _coreMu[i] * _ty[i];
        double bvx = _coreMu[i] * _tvx[i], bvy = _coreMu[i] * _tvy[i];
        foreach (var c in _childrenAt[i])
        {
            AnchorSubtree(c, time);
            var rel = new Vec2D(_tx[c], _ty[c]) - new Vec2D(_tx[i], _ty[i]);
            var relVel = new Vec2D(_tvx[c], _tvy[c]) - new Vec2D(_tvx[i], _tvy[i]);
            SetRel(c, rel, relVel, _coreMu[i] + _subtreeMu[c], time);
            double m = _subtreeMu[c];
            bx += m * _tx[c]; by += m * _ty[c];
            bvx += m * _tvx[c]; bvy += m * _tvy[c];
        }
        if (mu > 0d)
        {
            _tx[i] = bx / mu; _ty[i] = by / mu;
            _tvx[i] = bvx / mu; _tvy[i] = bvy / mu;
        }
    }

    private void SetRel(int i, Vec2D pos, Vec2D vel, double mu, double time)
    {
        _anchorAt[i] = time;
        _relPos0[i] = pos; _relVel0[i] = vel; _relMu[i] = mu;
        _relConic[i] = Conic(pos, vel, mu);
    }

    /// <summary>
    /// No conic without a positive mass parameter; Rel and Pair then use straight-line motion.
    /// </summary>
    private static KeplerianElements? Conic(Vec2D pos, Vec2D vel, double mu)
        => !(mu > 0d) ? null : GarleZa.Core.Orbit.OrbitSolver.FromStateVector(pos, vel, mu);

    /// <summary>Freeze bookkeeping, written only when units exist. On reading,
    /// the lump counts and conics are rebuilt from the anchored states.</summary>
    private void VisitFreezeCheckpoint(StateCheckpointArchive archive)
    {
        // The unit count comes first, so a reader can allocate units before filling them.
        int units = archive.Count(_units.Count);
        if (archive.IsReading)
        {
            _units.Clear();
            for (int i = 0; i < units; i++) _units.Add(new FrozenUnit());
        }
        foreach (var unit in _units)
        {
            unit.Root = archive.Integer(unit.Root);
            unit.Parent = archive.Integer(unit.Parent);
            unit.Kind = archive.Enumeration(unit.Kind);
            unit.AnchorTime = archive.Number(unit.AnchorTime);
            unit.DriftPos = new Vec2D(archive.Number(unit.DriftPos.X), archive.Number(unit.DriftPos.Y));
            unit.DriftVel = new Vec2D(archive.Number(unit.DriftVel.X), archive.Number(unit.DriftVel.Y));
        }
        // Per-node freeze fields are written only when units exist, matching a writer that had
        // none.
        if (units == 0) return;

        int count = _nodes.Count;
        // Reading needs _unitOf and the other arrays sized to the roster, which building the
        // topology does.
        if (archive.IsReading) EnsureTopology();
        for (int i = 0; i < count; i++)
        {
            _unitOf[i] = archive.Integer(_unitOf[i]);
            _anchorAt[i] = archive.Number(_anchorAt[i]);
            _relPos0[i] = new Vec2D(archive.Number(_relPos0[i].X), archive.Number(_relPos0[i].Y));
            _relVel0[i] = new Vec2D(archive.Number(_relVel0[i].X), archive.Number(_relVel0[i].Y));
            _relMu[i] = archive.Number(_relMu[i]);
            _pairPos0[i] = new Vec2D(archive.Number(_pairPos0[i].X), archive.Number(_pairPos0[i].Y));
            _pairVel0[i] = new Vec2D(archive.Number(_pairVel0[i].X), archive.Number(_pairVel0[i].Y));
            _pairMu[i] = archive.Number(_pairMu[i]);
        }
        if (!archive.IsReading) return;

        Array.Clear(_lumpCount);
        foreach (var unit in _units)
        {
            // A unit must lie in range, and must drift exactly when it has no parent; otherwise
            // the whole checkpoint is refused.
            if (unit.Root < 0 || unit.Root >= count || unit.Parent < -1 || unit.Parent >= count
                || unit.Kind == FrozenKind.Drift != (unit.Parent < 0)
                || !double.IsFinite(unit.AnchorTime))
                throw new ArgumentException("Invalid frozen body checkpoint.");
            if (unit.Kind == FrozenKind.Lumped) _lumpCount[unit.Parent]++;
            // Lump counts, fastest periods, conics and mover counts are not stored; they are
            // rebuilt from the anchors and the topology.
            unit.FastestPeriod = _fastestPeriodAt[unit.Root];
        }
        for (int i = 0; i < count; i++)
        {
            if (_unitOf[i] < -1 || _unitOf[i] >= _units.Count)
                throw new ArgumentException("Invalid frozen body checkpoint.");
            _relConic[i] = _unitOf[i] >= 0 ? Conic(_relPos0[i], _relVel0[i], _relMu[i]) : null;
            _pairConic[i] = _unitOf[i] >= 0 && _memberAAt[i] >= 0 ? Conic(_pairPos0[i], _pairVel0[i], _pairMu[i]) : null;
        }
        _liveMovers = 0;
        for (int i = 0; i < count; i++)
            if (_unitOf[i] < 0 && !IsPinnedRoot(i) && _memberAAt[i] < 0) _liveMovers++;
    }

    /// <summary>
    /// Relative state of node i at time, from its conic when the solver gives a finite position,
    /// else the straight line from its anchor.
    /// </summary>
    private void Rel(int i, double time)
    {
        double x = time - _anchorAt[i];
        var conic = _relConic[i];
        if (conic is not null)
        {
            var s = GarleZa.Core.Orbit.OrbitSolver.StateAtTime(conic, x);
            if (double.IsFinite(s.Position.X) && double.IsFinite(s.Position.Y))
            {
                _rx[i] = s.Position.X; _ry[i] = s.Position.Y;
                _rvx[i] = s.Velocity.X; _rvy[i] = s.Velocity.Y;
                return;
            }
        }
        _rx[i] = _relPos0[i].X + _relVel0[i].X * x;
        _ry[i] = _relPos0[i].Y + _relVel0[i].Y * x;
        _rvx[i] = _relVel0[i].X; _rvy[i] = _relVel0[i].Y;
    }

    /// <summary>
    /// State of member A relative to member B at time, with the same fallback as Rel.
    /// </summary>
    private void Pair(int i, double time, out double x, out double y, out double vx, out double vy)
    {
        double dt = time - _anchorAt[i];
        var conic = _pairConic[i];
        if (conic is not null)
        {
            var s = GarleZa.Core.Orbit.OrbitSolver.StateAtTime(conic, dt);
            if (double.IsFinite(s.Position.X) && double.IsFinite(s.Position.Y))
            {
                x = s.Position.X; y = s.Position.Y; vx = s.Velocity.X; vy = s.Velocity.Y;
                return;
            }
        }
        x = _pairPos0[i].X + _pairVel0[i].X * dt;
        y = _pairPos0[i].Y + _pairVel0[i].Y * dt;
        vx = _pairVel0[i].X; vy = _pairVel0[i].Y;
    }

    /// <summary>Frozen subtree states at <paramref name="time"/>: the node placed
    /// from its subtree's barycentre, then its members and every child conic around it.</summary>
    private void PlaceSubtree(int k, double bx, double by, double bvx, double bvy, double time)
    {
        // Children conics, and the barycentre pushed off them by their mass.
        double sx = 0, sy = 0, svx = 0, svy = 0;
        foreach (var c in _childrenAt[k])
        {
            Rel(c, time);
            var mc = _subtreeMu[c];
            sx += mc * _rx[c]; sy += mc * _ry[c]; svx += mc * _rvx[c]; svy += mc * _rvy[c];
        }
        var mk = _subtreeMu[k];
        double selfX = bx, selfY = by, selfVx = bvx, selfVy = bvy;
        if (mk > 0d) { selfX -= sx / mk; selfY -= sy / mk; selfVx -= svx / mk; selfVy -= svy / mk; }
        _tx[k] = selfX; _ty[k] = selfY; _tvx[k] = selfVx; _tvy[k] = selfVy;
        if (_memberAAt[k] >= 0)
        {
            int a = _memberAAt[k], b = _memberBAt[k];
            Pair(k, time, out double rx, out double ry, out double rvx, out double rvy);
            double ma = _subtreeMu[a], mb = _subtreeMu[b];
            double mp = ma + mb; double f = mp > 0d ? ma / mp : 0.5;
            // Members split the pair vector by mass: A sits at +(1−f)·r and B at −f·r. Example: f
            // = 0.8 and r = (10, 0) give A at +2 and B at −8, whose mass centre is 0.8·2 − 0.2·8 =
            // 0.
            PlaceSubtree(a, selfX + (1 - f) * rx, selfY + (1 - f) * ry,
                selfVx + (1 - f) * rvx, selfVy + (1 - f) * rvy, time);
            PlaceSubtree(b, selfX - f * rx, selfY - f * ry,
                selfVx - f * rvx, selfVy - f * rvy, time);
        }
        foreach (var c in _childrenAt[k])
            PlaceSubtree(c, selfX + _rx[c], selfY + _ry[c], selfVx + _rvx[c], selfVy + _rvy[c], time);
    }

    /// <summary>Mass centre of node <paramref name="p"/> together with the frozen
    /// children lumped onto it, offset from the given state of the node.</summary>
    private void LumpNode(int p, double time, double ptx, double pty, double ptvx, double ptvy,
        out double nx, out double ny, out double nvx, out double nvy)
    {
        double cx = 0, cy = 0, cvx = 0, cvy = 0, total = _ownMu[p];
        foreach (var unit in _units)
        {
            if (unit.Kind != FrozenKind.Lumped || unit.Parent != p) continue;
            Rel(unit.Root, time);
            var m = _subtreeMu[unit.Root];
            total += m;
            cx += m * _rx[unit.Root]; cy += m * _ry[unit.Root];
            cvx += m * _rvx[unit.Root]; cvy += m * _rvy[unit.Root];
        }
        nx = ptx; ny = pty; nvx = ptvx; nvy = ptvy;
        if (total > 0d) { nx += cx / total; ny += cy / total; nvx += cvx / total; nvy += cvy / total; }
    }

    /// <summary>Gravitating mass under a node with lumped children: its own body
    /// plus the subtree mass of every child parked on it.</summary>
    private double LumpMass(int p)
    {
        double m = _ownMu[p];
        foreach (var unit in _units)
            if (unit.Kind == FrozenKind.Lumped && unit.Parent == p) m += _subtreeMu[unit.Root];
        return m;
    }

    /// <summary>Position and velocity of every frozen node at
    /// <paramref name="time"/>, after every integrated node has its state in place.</summary>
    private void ResolveFrozen(double time)
    {
        // A lumping parent's integrated state is the mass centre of it and its
        // lumped children; take the children back out to recover the body itself.
        for (int i = 0; i < _topoCount; i++)
        {
            // Only live nodes carrying lumped children are adjusted.
            if (_lumpCount[i] == 0 || _unitOf[i] >= 0) continue;
            double total = LumpMass(i);
            double cx = 0, cy = 0, cvx = 0, cvy = 0;
            foreach (var unit in _units)
            {
                if (unit.Kind != FrozenKind.Lumped || unit.Parent != i) continue;
                Rel(unit.Root, time);
                var m = _subtreeMu[unit.Root];
                cx += m * _rx[unit.Root]; cy += m * _ry[unit.Root];
                cvx += m * _rvx[unit.Root]; cvy += m * _rvy[unit.Root];
            }
            // The reverse of LumpNode: the children's weighted offset is subtracted from the
            // integrated mass centre.
            if (total > 0d) { _tx[i] -= cx / total; _ty[i] -= cy / total; _tvx[i] -= cvx / total; _tvy[i] -= cvy / total; }
        }
        // A unit's parent is always a live node, so its _tx state is final before its units are
        // placed from it.
        foreach (var unit in _units)
        {
            int root = unit.Root;
            if (unit.Kind == FrozenKind.Drift)
            {
                // Straight-line drift from its anchor.
                double x = time - unit.AnchorTime;
                PlaceSubtree(root,
                    unit.DriftPos.X + unit.DriftVel.X * x, unit.DriftPos.Y + unit.DriftVel.Y * x,
                    unit.DriftVel.X, unit.DriftVel.Y, time);
            }
            else
            {
                Rel(root, time);
                int p = unit.Parent;
                PlaceSubtree(root, _tx[p] + _rx[root], _ty[p] + _ry[root],
                    _tvx[p] + _rvx[root], _tvy[p] + _rvy[root], time);
            }
        }
    }

    /// <summary>Place every source on its conic about its parent at
    /// <paramref name="time"/>.</summary>
    private void PlaceSources(double time)
    {
        _accelerationsCurrent = false;
        foreach (var unit in _units)
        {
            if (unit.Kind != FrozenKind.Source) continue;
            int sp = unit.Root, p = unit.Parent;
            Rel(sp, time);
            _px[sp] = _px[p] + _rx[sp]; _py[sp] = _py[p] + _ry[sp];
            _vx[sp] = _vx[p] + _rvx[sp]; _vy[sp] = _vy[p] + _rvy[sp];
        }
    }

    /// <summary>Velocities of the sources, following their parents through a
    /// kick while positions stay still.</summary>
    private void RefreshSourceVelocities()
    {
        foreach (var unit in _units)
        {
            if (unit.Kind != FrozenKind.Source) continue;
            int sp = unit.Root, p = unit.Parent;
            _vx[sp] = _vx[p] + _rvx[sp]; _vy[sp] = _vy[p] + _rvy[sp];
        }
    }

    /// <summary>Restate the motion bounds over the bodies that still pull:
    /// integrated ones and the sources. A pair with one frozen side is bounded
    /// by its free-fall time only; a pair with neither side free needs no bound.</summary>
    private void RefreshFrozenMotionLimits()
    {
        double dynamicLimit = double.PositiveInfinity;
        double contactLimit = double.PositiveInfinity;
        // A frozen node pulls only if it is the top node of a source unit.
        bool Pulls(int i) => Integrated(i) || (_units[_unitOf[i]].Kind == FrozenKind.Source && _units[_unitOf[i]].Root == i);
        for (int i = 0; i < _n; i++)
        {
            if (!Pulls(i)) continue;
            bool iaFree = Integrated(i);
            for (int j = i + 1; j < _n; j++)
            {
                if (!Pulls(j)) continue;
                bool jaFree = Integrated(j);
                if (!iaFree && !jaFree) continue;
                double dx = _px[j] - _px[i], dy = _py[j] - _py[i];
                double r2 = dx * dx + dy * dy;
                if (r2 <= MinimumPairDistanceSquared) continue;
                if (!iaFree || !jaFree)
                {
                    // A mixed pair whose free side is the pinned root adds no bound.
                    if ((!iaFree || !_root[i]) && (!jaFree || !_root[j]))
                    {
                        double reduced = _mu[i] + _mu[j];
                        if (reduced > 0) dynamicLimit = Math.Min(dynamicLimit, Math.Sqrt(r2 * Math.Sqrt(r2) / reduced));
                    }
                    continue;
                }
                double rvx = _vx[j] - _vx[i], rvy = _vy[j] - _vy[i];
                double v2 = rvx * rvx + rvy * rvy;
                if (v2 > 0) dynamicLimit = Math.Min(dynamicLimit, Math.Sqrt(r2 / v2));
                double ax = (_root[j] ? 0.0 : _bx[j]) - (_root[i] ? 0.0 : _bx[i]);
                double ay = (_root[j] ? 0.0 : _by[j]) - (_root[i] ? 0.0 : _by[i]);
                double R = _rad[i] + _rad[j];
                if (R > 0 && v2 > 0)
                {
                    double approach = -(dx * rvx + dy * rvy) / Math.Sqrt(r2);
                    if (approach > 0)
                    {
                        double gap = Math.Max(Math.Sqrt(r2) - R, R * MinimumContactGapFraction);
                        contactLimit = Math.Min(contactLimit, gap / approach);
                    }
                }
                double a2 = ax * ax + ay * ay;
                if (a2 > 0) dynamicLimit = Math.Min(dynamicLimit, Math.Sqrt(Math.Sqrt(r2 / a2)));
            }
        }
        MaxStepSeconds = Math.Min(_gravityMaxStepSeconds,
            dynamicLimit * 2.0 * Math.PI / StepsPerShortestOrbit * MotionStepSafety);
        MaxAdvanceSeconds = Math.Min(MaxStepSeconds * (MaxSubstepsPerCall - 1),
            Math.Min(dynamicLimit * MaxMotionAdvanceFraction, contactLimit * ContactTimeAdvanceFraction));
    }

    // ----------------------------------------------------------------
    // BOUNDED RECORDING
    //
    // The boundary states of the last advance are recorded and sampled by
    // cubic Hermite interpolation; units too fast to interpolate across a
    // span are placed on their own conics instead.
    // ----------------------------------------------------------------

    /// <summary>Sample the given nodes at <paramref name="time"/> from the
    /// recorded span.</summary>
    internal bool TrySampleHistory(double time, int[] nodes, int count,
        double[] px, double[] py, double[] vx, double[] vy)
    {
        if (!TryHistoryInterval(time, out int low, out int high))
            return false;
        for (int k = 0; k < count; k++)
        {
            var state = SampleHistoryNode(nodes[k], time, low, high);
            px[k] = state.Position.X; py[k] = state.Position.Y;
            vx[k] = state.Velocity.X; vy[k] = state.Velocity.Y;
        }
        if (_units.Count > 0)
            PlaceUninterpolated(time, nodes, count, px, py, vx, vy);
        return true;
    }

    /// <summary>
    /// Per-unit flag: whether recorded boundaries are close enough to interpolate. It grows to
    /// twice the unit count when too short.
    /// </summary>
    private bool[] _interpolates = System.Array.Empty<bool>();

    /// <summary>Mark the units whose boundaries lie close enough together to
    /// interpolate.</summary>
    private void SetInterpolation(double spacing)
    {
        if (_interpolates.Length < _units.Count) _interpolates = new bool[_units.Count * 2];
        for (int u = 0; u < _units.Count; u++)
            _interpolates[u] = spacing * HermiteBoundariesPerOrbit <= _units[u].FastestPeriod;
    }

    /// <summary>Bodies the history could not be interpolated for, driven at their
    /// own time instead and written in over what the history gave.</summary>
    private void PlaceUninterpolated(double time, int[] nodes, int count, double[] px, double[] py,
        double[] vx, double[] vy)
    {
        // Returns early when every unit interpolates, leaving the Hermite values.
        if (!PlaceUninterpolatedUnits(time)) return;
        for (int k = 0; k < count; k++)
        {
            int i = nodes[k];
            if (_unitOf[i] < 0 || _interpolates[_unitOf[i]]) continue;
            px[k] = _tx[i]; py[k] = _ty[i]; vx[k] = _tvx[i]; vy[k] = _tvy[i];
        }
    }

    /// <summary>
    /// Returns true when any unit had to be placed on its conics. Every node's state is then left
    /// in _tx and _tvx.
    /// </summary>
    private bool PlaceUninterpolatedUnits(double time)
    {
        bool any = false;
        for (int u = 0; u < _units.Count; u++) any |= !_interpolates[u];
        if (!any) return false;
        // A unit is placed relative to its parent, so the whole frame is read
        // back first; only the units driven outside it are overwritten.
        InterpolateAll(time);
        for (int u = 0; u < _units.Count; u++)
        {
            if (_interpolates[u]) continue;
            var unit = _units[u];
            int sp = unit.Root;
            if (unit.Kind == FrozenKind.Drift)
            {
                double x = time - unit.AnchorTime;
                PlaceSubtree(sp, unit.DriftPos.X + unit.DriftVel.X * x,
                    unit.DriftPos.Y + unit.DriftVel.Y * x, unit.DriftVel.X, unit.DriftVel.Y, time);
            }
            else
            {
                int p = unit.Parent;
                Rel(sp, time);
                PlaceSubtree(sp, _tx[p] + _rx[sp], _ty[p] + _ry[sp],
                    _tvx[p] + _rvx[sp], _tvy[p] + _rvy[sp], time);
            }
        }
        return true;
    }

    /// <summary>Cubic Hermite states of every recorded node at
    /// <paramref name="time"/>, taken from the two boundaries around it.</summary>
    private void InterpolateAll(double time)
    {
        int low = 0, high = _histCount - 1;
        while (high - low > 1)
        {
            int mid = (low + high) >> 1;
            if (_histT[mid] <= time) low = mid; else high = mid;
        }
        // A single record, or a time exactly on a boundary, is copied rather than interpolated.
        bool exact = _histCount == 1 || time == _histT[low];
        double span = exact ? 0 : _histT[high] - _histT[low];
        double x = time - _histT[low];
        double f = exact ? 0 : x / span;
        // A node's slot within each recorded state.
        int aBase = low * _histN, bBase = high * _histN;
        for (int i = 0; i < _histN; i++)
        {
            int a = aBase + i;
            if (exact)
            {
                // Use the recorded state at a boundary exactly.
                _tx[i] = _histPx[a]; _ty[i] = _histPy[a];
                _tvx[i] = _histVx[a]; _tvy[i] = _histVy[a];
                continue;
            }
            int b = bBase + i;
            // Deviation from the straight chord across the span, and its slope,
            // for each coordinate. Zero at both ends by construction, so the
            // cubic meets the recorded states exactly there.
            double cx = _histPx[b] - _histPx[a] - _histVx[a] * span;
            double cy = _histPy[b] - _histPy[a] - _histVy[a] * span;
            double sx = (_histVx[b] - _histVx[a]) * span;
            double sy = (_histVy[b] - _histVy[a]) * span;
            // The cubic is (h + k·f)·f² with h = 3c − s and k = s − 2c. At f = 1 this equals c, so
            // the end position is matched; its slope, divided by the span, gives Δv, so the end
            // velocity is matched too.
            double hx = cx * 3.0 - sx, hy = cy * 3.0 - sy;
            double kx = sx - cx * 2.0, ky = sy - cy * 2.0;
            _tx[i] = _histPx[a] + _histVx[a] * x + (hx + kx * f) * (f * f);
            _ty[i] = _histPy[a] + _histVy[a] * x + (hy + ky * f) * (f * f);
            _tvx[i] = _histVx[a] + (hx * 2.0 + kx * (3.0 * f)) * (f / span);
            _tvy[i] = _histVy[a] + (hy * 2.0 + ky * (3.0 * f)) * (f / span);
        }
    }

    /// <summary>Copy the integrator state into the placement arrays, then place
    /// every frozen body at <paramref name="time"/> with <see cref="ResolveFrozen"/>.</summary>
    private void ResolveBoundary(double time)
    {
        // The integrator arrays hold lumped centres and zero-mass frozen nodes, so bodies' own
        // states are rebuilt in the placement arrays.
        for (int i = 0; i < _n; i++)
        {
            _tx[i] = _px[i]; _ty[i] = _py[i];
            _tvx[i] = _vx[i]; _tvy[i] = _vy[i];
        }
        ResolveFrozen(time);
    }

    /// <summary>What gravity sees: a frozen body carries no mass, a lumping
    /// parent carries its lumped children at their mass centre, and a source
    /// carries its whole subtree.</summary>
    private void SyncFrozenToArrays()
    {
        for (int i = 0; i < _n; i++)
        {
            if (_unitOf[i] >= 0) { _mu[i] = 0d; continue; }
            if (_lumpCount[i] <= 0) continue;
            var node = _nodes[i];
            LumpNode(i, CurrentTime, node.Pos.X, node.Pos.Y, node.Vel.X, node.Vel.Y,
                out _px[i], out _py[i], out _vx[i], out _vy[i]);
            _mu[i] = LumpMass(i);
        }
        foreach (var unit in _units)
            if (unit.Kind == FrozenKind.Source) _mu[unit.Root] = _subtreeMu[unit.Root];
    }

    /// <summary>
    /// Indices past _unitOf, as before the freeze arrays are grown, count as integrated.
    /// </summary>
    private bool Integrated(int i) => _unitOf.Length <= i || _unitOf[i] < 0;

    /// <summary>Publish frozen bodies' states at <see cref="CurrentTime"/>.</summary>
    private void PublishFrozen()
    {
        ResolveBoundary(CurrentTime);
        for (int i = 0; i < _n; i++)
        {
            _nodes[i].Pos = new Vec2D(_tx[i], _ty[i]);
            _nodes[i].Vel = new Vec2D(_tvx[i], _tvy[i]);
        }
    }

    /// <summary>Seconds the craft may advance before it could reach the thaw band
    /// of a frozen unit, with that unit's body, taking the nearest such unit.</summary>
    internal double FreezeApproachAdvance(Vec2D craft, Vec2D craftVelocity, out string? bodyId)
    {
        bodyId = null;
        double best = double.PositiveInfinity;
        foreach (var unit in _units)
        {
            var i = unit.Root;
            double margin = BandGap(i, craft) - ThawInfluenceFactor * _influenceAt[i];
            if (!double.IsFinite(margin)) continue;
            // Drift units have no parent, so distances are measured from the unit's own top node.
            var pnode = unit.Parent >= 0 ? _nodes[unit.Parent] : _nodes[i];
            var rel = craft - pnode.Pos;
            var relVel = craftVelocity - pnode.Vel;
            double dist = rel.Length;
            double closing = dist > 0 ? rel.Dot(relVel) / dist : 0d;
            // Inside the band's inner edge, moving outward approaches it;
            // beyond it, moving inward does.
            double towards = Math.Max(unit.Parent >= 0 && dist < BandLow(i) ? closing : -closing, 0d)
                * ApproachSpeedMargin + relVel.Length * ApproachTurnShare;
            // A craft neither closing nor drifting gets an infinite advance. The result is never
            // below the unit's live advance floor.
            double advance = Math.Max((towards > 0 ? Math.Max(margin, 0d) / towards : double.PositiveInfinity) * ApproachAdvanceFraction, _liveAdvanceAt[i]);
            if (advance < best)
            {
                best = advance;
                bodyId = _nodes[i].Id;
            }
        }
        return best;
    }

    /// <summary>Freeze bookkeeping by reference: a fork's ephemeris consults it
    /// but never writes it, and the first write copies it.</summary>
    private void CopyFreezeFrom(BodyEphemeris other)
    {
        // A never-frozen snapshot is the common one; there is nothing to copy.
        if (other._units.Count == 0)
        {
            if (_units.Count > 0) ClearFreeze();
            return;
        }
        _units = other._units;
        _unitOf = other._unitOf; _lumpCount = other._lumpCount;
        _relConic = other._relConic;
        _relPos0 = other._relPos0; _relVel0 = other._relVel0; _relMu = other._relMu;
        _pairConic = other._pairConic;
        _pairPos0 = other._pairPos0; _pairVel0 = other._pairVel0; _pairMu = other._pairMu;
        _anchorAt = other._anchorAt;
        _freezeShared = other._freezeShared = true;
        _liveMovers = other._liveMovers;
    }

    // ----------------------------------------------------------------
    // The read-back seam
    // ----------------------------------------------------------------
    //
    // A recorded span's states, so later queries can be answered without
    // integrating it again. The integrator's working arrays are reused every
    // span, so the states are copied at each boundary as it is reached.

    private int _histCount;
    /// <summary>
    /// Number of nodes per record. Records are stored boundary-major, so node i at boundary b is at
    /// b × _histN + i.
    /// </summary>
    private int _histN;
    private double[] _histT = System.Array.Empty<double>();
    private double[] _histPx = System.Array.Empty<double>();
    private double[] _histPy = System.Array.Empty<double>();
    private double[] _histVx = System.Array.Empty<double>();
    private double[] _histVy = System.Array.Empty<double>();

    internal int NodeCount => _nodes.Count;

    /// <summary>Beginning of the span recorded last, or NaN if none is.</summary>
    internal double HistoryStart => _histCount > 0 ? _histT[0] : double.NaN;

    /// <summary>End of the span recorded last, or NaN if none is.</summary>
    internal double HistoryEnd => _histCount > 0 ? _histT[_histCount - 1] : double.NaN;

    /// <summary>
    /// Succeeds only while a span is recorded, so the index is valid for sampling.
    /// </summary>
    internal bool TryNodeIndex(string bodyId, out int index)
    {
        if (_histCount > 0 && _byId.TryGetValue(bodyId, out var node))
        {
            index = node.Index;
            return true;
        }
        index = -1; return false;
    }

    /// <summary>Drop the recorded states when their span is no longer valid,
    /// so a stale span is unreachable rather than wrong. Its memory is kept for
    /// the next recording.</summary>
    private void ForgetHistory() => _histCount = 0;

    /// <summary>
    /// Fails outside the recorded span. With one record, low and high are both zero.
    /// </summary>
    private bool TryHistoryInterval(double time, out int low, out int high)
    {
        low = 0; high = _histCount - 1;
        if (_histCount == 0 || time < _histT[0] || time > _histT[high]) return false;
        while (high - low > 1)
        {
            int mid = (low + high) >> 1;
            if (_histT[mid] <= time) low = mid; else high = mid;
        }
        return true;
    }

    private bool TrySampleHistory(string id, double time, out OrbitState state)
    {
        state = default;
        if (!_byId.TryGetValue(id, out var node)
            || !TryHistoryInterval(time, out int low, out int high))
            return false;
        int i = node.Index;
        // A frozen node of a unit too fast to interpolate, queried between boundaries, is placed
        // on its conics. Boundaries and every other node use the recorded or interpolated states.
        if (_units.Count > 0 && time != _histT[low] && time != _histT[high]
            && !Integrated(i) && !_interpolates[_unitOf[i]] && PlaceUninterpolatedUnits(time))
            state = new OrbitState(new Vec2D(_tx[i], _ty[i]), new Vec2D(_tvx[i], _tvy[i]));
        else
            state = SampleHistoryNode(i, time, low, high);
        return true;
    }

    /// <summary>
    /// Exact at either boundary; between them it uses OrbitState.Hermite over the span.
    /// </summary>
    private OrbitState SampleHistoryNode(int node, double time, int low, int high)
    {
        int a = low * _histN + node;
        var first = new OrbitState(new Vec2D(_histPx[a], _histPy[a]),
            new Vec2D(_histVx[a], _histVy[a]));
        if (low == high || time == _histT[low]) return first;
        int b = high * _histN + node;
        var second = new OrbitState(new Vec2D(_histPx[b], _histPy[b]),
            new Vec2D(_histVx[b], _histVy[b]));
        return time == _histT[high] ? second
            : OrbitState.Hermite(first, second, _histT[high] - _histT[low], time - _histT[low]);
    }

    /// <summary>
    /// Boundary 0 sizes the buffers for 65 records and fixes the node count, which also discards
    /// the previous span. With units frozen, bodies' own resolved states are recorded instead of
    /// the integrator's lumped ones.
    /// </summary>
    private void RecordHistory(int boundary, double time)
    {
        if (boundary == 0)
        {
            // The roster cannot change inside a call; only its count at the time
            // a state is written is recorded alongside it.
            int need = (MaxSubstepsPerCall + 1) * _n;
            if (_histPx.Length < need)
            {
                _histPx = new double[need]; _histPy = new double[need];
                _histVx = new double[need]; _histVy = new double[need];
            }
            if (_histT.Length < MaxSubstepsPerCall + 1) _histT = new double[MaxSubstepsPerCall + 1];
            _histN = _n;
        }
        int at = boundary * _histN;
        bool frozen = _units.Count > 0;
        if (frozen) ResolveBoundary(time);
        System.Array.Copy(frozen ? _tx : _px, 0, _histPx, at, _histN);
        System.Array.Copy(frozen ? _ty : _py, 0, _histPy, at, _histN);
        System.Array.Copy(frozen ? _tvx : _vx, 0, _histVx, at, _histN);
        System.Array.Copy(frozen ? _tvy : _vy, 0, _histVy, at, _histN);
        _histT[boundary] = time;
        // The count follows the boundary just written, so history is always readable up to the
        // last completed boundary.
        _histCount = boundary + 1;
    }

/// <summary>
/// Empty until Seed, Restore, CopyStateFrom or ReadCheckpoint fills it.
/// </summary>
public BodyEphemeris()
    {
    }

/// <summary>
/// Refuses to write for a system other than the seeded one, and validates before writing, so an
/// inconsistent state throws instead of being stored.
/// </summary>
internal void WriteCheckpoint(SolarSystem system, StateCheckpointArchive archive)
{
 if (_seededSystem is not null && !ReferenceEquals(_seededSystem, system))
        throw new ArgumentException("Body checkpoint belongs to another source environment.");
 ValidateCheckpoint(system); VisitCheckpoint(system, archive);
}

/// <summary>
/// Reads into a fresh instance, then validates it against the system, throwing on any mismatch.
/// </summary>
internal static BodyEphemeris ReadCheckpoint(SolarSystem system, StateCheckpointArchive archive)
{
    var ephemeris=new BodyEphemeris(); ephemeris.VisitCheckpoint(system,archive); ephemeris.ValidateCheckpoint(system); return ephemeris;
}

/// <summary>
/// The same calls serve both directions. Each archive call is given the live value, and its result
/// is assigned back.
/// </summary>
private void VisitCheckpoint(SolarSystem system, StateCheckpointArchive archive)
{
    // On reading, the run is bound to the given system only if one was seeded when it was written.
    bool seeded=archive.Boolean(_seededSystem is not null); if(archive.IsReading) _seededSystem=seeded?system:null;
    CurrentTime=archive.Number(CurrentTime); MaxAdvanceSeconds=archive.Number(MaxAdvanceSeconds);
    MaxStepSeconds=archive.Number(MaxStepSeconds); _baseMaxStepSeconds=archive.Number(_baseMaxStepSeconds);
    _gravityMaxStepSeconds=archive.Number(_gravityMaxStepSeconds); _starId=archive.Text(_starId);
    archive.Map(_muScale,(a,scale)=>a.Number(scale)); _muScaleSnapshot=archive.Reference(_muScaleSnapshot);
    if(archive.IsReading) ForgetHistory();
    int count=archive.Count(_nodes.Count);
    for(int i=0;i<count;i++) {
        // On reading, each node is a new object filled from the archive; on writing, it is the
        // live node.
        Node node=archive.IsReading?new Node{Id=""} : _nodes[i];
        node.Id=archive.Text(node.Id)??throw new ArgumentException("Missing body checkpoint ID.");
        node.Pos=new Vec2D(archive.Number(node.Pos.X),archive.Number(node.Pos.Y));
        node.Vel=new Vec2D(archive.Number(node.Vel.X),archive.Number(node.Vel.Y));
        node.Mu=archive.Number(node.Mu); node.IsRoot=archive.Boolean(node.IsRoot);
        node.EffectiveMu=archive.Number(node.EffectiveMu); node.MemberA=archive.Text(node.MemberA);
        node.MemberB=archive.Text(node.MemberB); node.MemberFractionA=archive.Number(node.MemberFractionA);
        if(archive.IsReading) {
            // A repeated id throws before the node joins the roster.
            if(!_byId.TryAdd(node.Id,node)) throw new ArgumentException("Duplicate body checkpoint ID.");
            _nodes.Add(node);
        }
    }
    // Freeze bookkeeping comes last, because reading it builds the topology from the completed
    // roster.
    VisitFreezeCheckpoint(archive);
}

/// <summary>
/// Limits must be positive and finite, or infinite while units exist. An unseeded run must be
/// empty, and a seeded one must have one node per system body. Each node must match what NodeFor
/// builds from the catalogue, bit for bit, and its EffectiveMu must equal Mu times its multiplier.
/// </summary>
private void ValidateCheckpoint(SolarSystem system)
{
    if(!double.IsFinite(CurrentTime) || !Limit(MaxAdvanceSeconds) || !Limit(MaxStepSeconds)
        || !Limit(_baseMaxStepSeconds) || !Limit(_gravityMaxStepSeconds)
        || (_seededSystem is null && (_nodes.Count!=0 || _starId is not null))
        || (_seededSystem is not null && _nodes.Count!=system.Bodies.Count))
        throw new ArgumentException("Invalid body checkpoint integration state.");
    foreach(var entry in _muScale) {
        string id=entry.Key; double scale=entry.Value;
        if(string.IsNullOrWhiteSpace(id) || !double.IsFinite(scale) || scale<0
            || (_seededSystem is not null && !(system.TryById(id) is {} body && double.IsFinite(body.Mu*scale))))
            throw new ArgumentException("Invalid body checkpoint gravity multiplier.");
    }
    // A cached snapshot must hold exactly the current multipliers, bit for bit.
    if(_muScaleSnapshot is not null) {
        if(_muScaleSnapshot.Count!=_muScale.Count) throw new ArgumentException("Stale body checkpoint gravity generation.");
        foreach(var entry in _muScale)
            if(!_muScaleSnapshot.TryGetValue(entry.Key,out double recorded) || !SameBits(entry.Value,recorded))
                throw new ArgumentException("Stale body checkpoint gravity generation.");
    }
    string? star=null;
    foreach(var node in _nodes) {
        var body=system.TryById(node.Id);
        bool barycenter=body is {IsBarycenter:true,BinaryPrimary:not null,BinarySecondary:not null};
        double expectedMu=barycenter ? 0d : body?.Mu ?? double.NaN;
        bool expectedRoot=body?.Parent is null && !barycenter;
        string? expectedA=barycenter ? body!.BinaryPrimary!.Id : null;
        string? expectedB=barycenter ? body!.BinarySecondary!.Id : null;
        double total=barycenter ? body!.BinaryPrimary!.Mu+body.BinarySecondary!.Mu : 0d;
        double expectedFraction=barycenter && total>0d ? body!.BinaryPrimary!.Mu/total : 0.5;
        if(body is null || !_byId.TryGetValue(node.Id,out var live) || !ReferenceEquals(live,node)
            || !SameBits(node.Mu,expectedMu) || node.IsRoot!=expectedRoot
            || !double.IsFinite(node.EffectiveMu) || !SameBits(node.EffectiveMu,node.Mu*MuScale(node.Id))
            || node.MemberA!=expectedA || node.MemberB!=expectedB
            || !SameBits(node.MemberFractionA,expectedFraction)
            || !Finite(node.Pos) || !Finite(node.Vel)
            || (node.IsRoot && (!node.Pos.Equals(Vec2D.Zero) || !node.Vel.Equals(Vec2D.Zero))))
            throw new ArgumentException(
                $"Body checkpoint for '{node.Id}' does not match the admitted environment "
                + $"(mu {node.Mu}/{expectedMu}, root {node.IsRoot}/{expectedRoot}, "
                + $"members {node.MemberA},{node.MemberB}/{expectedA},{expectedB}, "
                + $"fraction {node.MemberFractionA}/{expectedFraction}).");
        if(body.Parent is null) star=node.Id;
    }
    // The star must be the parentless body found here, and no ids may repeat.
    if(star!=_starId || _byId.Count!=_nodes.Count)
        throw new ArgumentException("Invalid body checkpoint index.");
}

/// <summary>
/// Infinity is allowed while units exist, since AfterFreezeChange can then leave the step
/// unbounded.
/// </summary>
private bool Limit(double value)
    => PositiveFinite(value) || (_units.Count > 0 && value==double.PositiveInfinity);
private static bool PositiveFinite(double value) => value>0 && double.IsFinite(value);
private static bool Finite(Vec2D value) => double.IsFinite(value.X) && double.IsFinite(value.Y);
/// <summary>
/// Compares raw bits, so 0 and −0 differ and equal NaN bit patterns match.
/// </summary>
private static bool SameBits(double a,double b) => BitConverter.DoubleToInt64Bits(a)==BitConverter.DoubleToInt64Bits(b);

    /// <summary>
    /// A barycentre needs both members. It gets zero mass and is never the root. Example: member
    /// masses 3 and 1 give fraction 0.75. Non-barycentres get 0.5, which they never use.
    /// </summary>
    private static Node NodeFor(CelestialBody body, Vec2D position,
    Vec2D velocity, double muScale)
    {
        bool barycenter = body.IsBarycenter && body.BinaryPrimary is not null && body.BinarySecondary is not null;
        double effectiveMu = barycenter ? 0.0 : body.Mu;
        double total = barycenter
            ? body.BinaryPrimary!.Mu + body.BinarySecondary!.Mu
            : 0.0;
        return new Node
        {
            Id = body.Id,
            Pos = position,
            Vel = velocity,
            Mu = effectiveMu,
            IsRoot = body.Parent is null && !barycenter,
            // EffectiveMu multiplies once so every consumer and the checkpoint's
            // validator name the same rounded product from the immutable mu.
            EffectiveMu = effectiveMu * muScale,
            MemberA = barycenter ? body.BinaryPrimary!.Id : null,
            MemberB = barycenter ? body.BinarySecondary!.Id : null,
            MemberFractionA = total > 0.0 ? body.BinaryPrimary!.Mu / total : 0.5,
        };
    }

    /// <summary>Scale one body's gravitating mass. 1 is the catalogued body and
    /// is kept at no entry. Changing a scale thaws every frozen body.</summary>
    public void SetMuScale(string bodyId, double scale)
    {
        // Before seeding only the id and value are checked. Once seeded, the body must exist and
        // the scaled mass must be finite.
        if (string.IsNullOrWhiteSpace(bodyId) || !double.IsFinite(scale) || scale < 0)
            throw new ArgumentOutOfRangeException(nameof(scale));
        if (_seededSystem is not null)
        {
            var body = _seededSystem.TryById(bodyId);
            if (body is null || !double.IsFinite(body.Mu * scale))
                throw new ArgumentException($"Invalid gravity multiplier for '{bodyId}'.");
        }
        // A scale within rounding of 1 is identity, not an instruction to
        // reshape the resolution step and the freeze with it.
        if (Math.Abs(scale - 1.0) < 1e-12) scale = 1.0;
        // Setting the current value again leaves the freeze and the history untouched.
        if (MuScale(bodyId) == scale) return;

        // A state may already have been reduced from the old mass this frame, so
        // the next step must rebuild the whole reduction under the new one.
        ThawAll();
        // A multiplier of exactly 1 is stored as no entry, matching MuScale's default.
        if (scale == 1.0) _muScale.Remove(bodyId);
        else _muScale[bodyId] = scale;
        _muScaleSnapshot = null;
        RefreshEffectiveMu();
        RefreshMaxStep();
    }

    public double MuScale(string bodyId) => _muScale.TryGetValue(bodyId, out var s) ? s : 1.0;

    /// <summary>The scale on the star, for callers that have not asked for a
    /// specific body. A run with no star scales nothing, and has nothing to
    /// scale.</summary>
    public double SunMuScale
    {
        // Without a star, reads give 1 and writes are ignored.
        get => _starId is null ? 1.0 : MuScale(_starId);
        set { if (_starId is not null) SetMuScale(_starId, value); }
    }

    /// <summary>Whether this ephemeris was seeded for this very system instance.</summary>
    public bool IsSeededFor(SolarSystem system) => ReferenceEquals(_seededSystem, system);

    /// <summary>
    /// Swaps to another instance of the same definition. The radius cache and the topology key on
    /// the instance, so both are rebuilt on next use.
    /// </summary>
    internal void RebindSystem(SolarSystem system)
    {
        if (_seededSystem is null) return;
        if (!_seededSystem.SharesDefinition(system))
            throw new InvalidOperationException("Body motion belongs to a different catalog definition.");
        _seededSystem = system;
    }

    private void RefreshEffectiveMu()
    {
        foreach (var node in _nodes) node.EffectiveMu = node.Mu * MuScale(node.Id);
        // Subtree masses are refreshed only if the tree still matches; otherwise the next
        // EnsureTopology rebuilds them.
        if (TopologyCurrent()) RefreshFreezeMu();
    }
}
