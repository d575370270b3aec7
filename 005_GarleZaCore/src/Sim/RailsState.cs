using System;
using System.Threading;
using GarleZa.Core.Bodies;
using GarleZa.Core.Maths;
using GarleZa.Core.Orbit;

namespace GarleZa.Core.Sim;

/// <summary>The fixed‑cost on‑rails state (Spec §6.1): a port (or body) analytically driven by a frozen
/// Keplerian conic, optionally trailing a carried body (docking pair / lander) by a constant angular offset.</summary>
public sealed class RailsState
{
    /// <summary>Coordinate magnitude (2³⁹) at or beyond which a conic position is evaluated through the
    /// compensated, anchored path instead of plain binary64.</summary>
    public const double PreciseEvaluationRadius = 549_755_813_888d;

    private OrbitState _conicAnchorState;
    private bool _conicAnchorStateKnown;

    /// <summary>The walk's position signature, frozen at the import/step boundary and read on the snapshot
    /// path rather than re-derived from the resampled path.</summary>
    public PreciseVec2 PositionSignature;

    /// <summary>The walk's velocity signature: the frozen conic's exact velocity at the step boundary.</summary>
    public Vec2D VelocitySignature;

    /// <summary>The walk's attitude signature, stored rather than recomputed.</summary>
    public double AngleSignature;

    /// <summary>The walk's angular‑velocity signature.</summary>
    public double AngularVelocitySignature;

    /// <summary>Destination ids Rails considered geometrically approachable from an exact elliptic sample.</summary>
    public string[] ApproachableChildIds;

    /// <summary>A lower bound on the measured ship-to-terrain clearance over this state's conic, used by the
    /// terrain-material gate to skip expensive terrain probes.  Reset by a fresh state build or a rewind refill.</summary>
    public double MaterialClearanceLowerBound;

    /// <summary>The simulated time at which <see cref="MaterialClearanceLowerBound"/> was measured; 0 until the
    /// first measurement.</summary>
    public double MaterialClearanceSimTime;

    /// <summary>Whether <see cref="MaterialClearanceLowerBound"/> holds a measured bound.</summary>
    public bool HasMaterialClearanceBound;

    /// <summary>The element set driving the conic (frozen on rails — Spec §6.1).</summary>
    public KeplerianElements Elements { get; }
    /// <summary>This state's epoch <c>t0</c>, in seconds since the player opened the save (Spec §3.1).</summary>
    public double Epoch { get; }
    /// <summary>The parent body the conic is referenced to.</summary>
    public CelestialBody Parent { get; }
    /// <summary>The absolute attitude of a carried body at <see cref="Epoch"/> — the angle of its local x‑axis.
    /// Spec §11/§25.2: a sub‑vehicle's orientation must be <i>carried</i>, never silently zeroed.</summary>
    public double Angle0 { get; }
    /// <summary>The carried body's angular velocity at <see cref="Epoch"/>, about the world z‑axis, rad/s
    /// (Spec §3.1) — the angular rate <see cref="Angle0"/> advances at.</summary>
    public double AngularVelocity0 { get; }
    /// <summary>A carried body's offset from its main body's centre at <see cref="Epoch"/>, tracked exactly.  Each
    /// frame the offset is re-rendered as <c>OffsetAt(t) = CarriedOffset0.Rotated(AngularVelocity0·(t − Epoch))</c> —
    /// a perfect rigid rotation, no error compounding.  Zero for an unpinned (free) state and a non‑carrier.</summary>
    public Vec2D CarriedOffset0 { get; init; }
    /// <summary>Whether this state carries a nonzero offset from its main body's centre.</summary>
    public bool IsCarried => CarriedOffset0.X != 0.0 || CarriedOffset0.Y != 0.0;

    /// <summary>Whether two states describe one continuously advanced Rails branch: the same state, or the same
    /// parent and matching orbit geometry for two states that are both not carried.</summary>
    internal static bool SameConic(RailsState a, RailsState b)
        => a != null && b != null && (ReferenceEquals(a, b)
            || (ReferenceEquals(a.Parent, b.Parent) && !a.IsCarried && !b.IsCarried && TransferPlanner.OrbitGeometryMatches(b.Elements, a.Elements)));

    /// <summary>Translational state of this conic at absolute sim time <paramref name="simTime"/> — propagates
    /// the mean anomaly by <c>n·(simTime − Epoch)</c>; rotation is carried separately (<see cref="Angle0"/> /
    /// <see cref="AngularVelocity0"/>), never re‑accumulated from <c>StepIndex·Δt</c> (Spec §3.1).</summary>
    public OrbitState StateAt(double simTime)
    {
        double dt = simTime - Epoch;
        var s = OrbitSolver.StateAtTime(Elements, dt);
        if (!IsCarried) return s;
        // The offset turns rigidly by ω·dt from its epoch value, so no error builds up from step
        // to step.
        double spin = AngularVelocity0 * dt;
        double cos = Math.Cos(spin), sin = Math.Sin(spin);
        var offset = CarriedOffset0.Rotated(cos, sin);
        // Velocity adds the rotational velocity of the turning offset to the translational conic
        // velocity.
        return new OrbitState(s.Position + offset, s.Velocity + Vec2D.SpinVelocity(AngularVelocity0, offset));
    }

    /// <summary>Whether this conic has a measured anchor.</summary>
    public bool AnchorMeasured { get; private set; }
    /// <summary>Exact simulated point evaluated from <see cref="Elements"/>.</summary>
    public PreciseVec2 ConicAnchor { get; private set; }
    /// <summary>Simulated time associated with <see cref="ConicAnchor"/>.</summary>
    public double ConicAnchorTime { get; private set; }

    /// <summary>Records a simulated sample of the exact Keplerian conic as this state's measured anchor.</summary>
    public void AnchorConicAt(double simTime, PreciseVec2 conicPoint)
    {
        ConicAnchor = conicPoint;
        ConicAnchorTime = simTime;
        // The cached anchor state is marked unknown, so ConicAnchorState later rebuilds it from
        // Elements at ConicAnchorTime − Epoch instead of returning a state from an earlier anchor.
        Volatile.Write(ref _conicAnchorStateKnown, false);
        AnchorMeasured = true;
    }
    public void AnchorConicAt(double simTime, PreciseVec2 conicPoint, OrbitState conicState)
    {
        ConicAnchor = conicPoint;
        ConicAnchorTime = simTime;
        _conicAnchorState = conicState;
        // The state is written before the flag, and the flag is written with release semantics, so
        // a reader that sees true through Volatile.Read also sees this state.
        Volatile.Write(ref _conicAnchorStateKnown, true);
        AnchorMeasured = true;
    }

    public void CopyConicAnchorFrom(RailsState other)
    {
        AnchorMeasured = other.AnchorMeasured;
        ConicAnchor = other.ConicAnchor;
        ConicAnchorTime = other.ConicAnchorTime;
        // The flag is read before the state is copied and written after it, keeping the same
        // publish order as AnchorConicAt.
        bool known = Volatile.Read(ref other._conicAnchorStateKnown);
        _conicAnchorState = other._conicAnchorState;
        Volatile.Write(ref _conicAnchorStateKnown, known);
    }

    private OrbitState ConicAnchorState()
    {
        // Lazy cache: the anchor's orbit state is computed at most once per anchor unless an
        // overload that supplies the state has already filled it.
        if (Volatile.Read(ref _conicAnchorStateKnown))
            return _conicAnchorState;
        var state = OrbitSolver.StateAtTime(Elements, ConicAnchorTime - Epoch);
        _conicAnchorState = state;
        Volatile.Write(ref _conicAnchorStateKnown, true);
        return state;
    }

    /// <summary>Simulated state carrying the anchored conic point. The derivative is the original
    /// translational orbit state plus the spin derivative for a held docking offset.</summary>
    public PreciseOrbitState PreciseStateAt(double simTime)
    {
        double elapsed = simTime - Epoch;
        var orbit = OrbitSolver.StateAtTime(Elements, elapsed);
        var conicPoint = PreciseConicPoint(simTime, orbit);
        // The translational velocity is always the plain conic velocity; only the position goes
        // through the anchor.
        if (!IsCarried) return new PreciseOrbitState(conicPoint, orbit.Velocity);

        var carriedOffset = CarriedOffset0.Rotated(AngularVelocity0 * elapsed);
        return new PreciseOrbitState(conicPoint + carriedOffset,
            orbit.Velocity + Vec2D.SpinVelocity(AngularVelocity0, carriedOffset));
    }

    /// <summary>Evaluates an advancing Rails state and records a new anchor when the state is already anchored
    /// or the sample lies beyond <see cref="PreciseEvaluationRadius"/>.</summary>
    public PreciseOrbitState AdvanceTo(double simTime)
    {
        double elapsed = simTime - Epoch;
        var orbit = OrbitSolver.StateAtTime(Elements, elapsed);
        var conicPoint = PreciseConicPoint(simTime, orbit);
        // Once anchored, every advance moves the anchor to the new sample, so the next
        // displacement spans a single step. An unanchored state only gains an anchor once its
        // plain position reaches the radius.
        if (AnchorMeasured || NeedsPreciseEvaluation(orbit.Position))
            AnchorConicAt(simTime, conicPoint, orbit);

        if (!IsCarried) return new PreciseOrbitState(conicPoint, orbit.Velocity);

        var carriedOffset = CarriedOffset0.Rotated(AngularVelocity0 * elapsed);
        return new PreciseOrbitState(conicPoint + carriedOffset,
            orbit.Velocity + Vec2D.SpinVelocity(AngularVelocity0, carriedOffset));
    }

    public PreciseVec2 ConicPointAfterAnchor(double secondsSinceAnchor, OrbitState conicThen)
    {
        if (!AnchorMeasured)
            return PreciseVec2.From(conicThen.Position);

        var stateThen = ConicAnchorState();
        if (!OrbitSolver.TryDisplacement(stateThen.Position, stateThen.Velocity, Elements.Mu,
            secondsSinceAnchor, out var displacement))
        {
            // When no displacement is found, the plain binary64 conic position is used, just as
            // for an unanchored state.
            return PreciseVec2.From(conicThen.Position);
        }

        // A far position is rebuilt as the exact anchor plus a displacement over the interval
        // since the anchor, so binary64 rounding applies only to the displacement, not to the full
        // coordinate.
        return ConicAnchor + displacement;
    }

    /// <summary>Precise frozen-conic point at an arbitrary simulated time, without changing this state's
    /// measured anchor.</summary>
    public PreciseVec2 PreciseConicPointAt(double simTime)
        => PreciseConicPoint(simTime, OrbitSolver.StateAtTime(Elements, simTime - Epoch));

    private PreciseVec2 PreciseConicPoint(double simTime, OrbitState conic)
        => ConicPointAfterAnchor(simTime - ConicAnchorTime, conic);

    /// <summary>
    /// The test is per axis, not by length. (4e11, 4e11) has a length near 5.66e11, above 2³⁹ ≈
    /// 5.50e11, yet it stays on the plain path.
    /// </summary>
    public static bool NeedsPreciseEvaluation(Vec2D position)
        => Math.Abs(position.X) >= PreciseEvaluationRadius
            || Math.Abs(position.Y) >= PreciseEvaluationRadius;

    internal bool TryRefillAsRewindCopyOf(RailsState source)
    {
        // Doubles are compared by bit pattern: NaN matches NaN, and 0.0 does not match −0.0.
        // Elements and Parent must be the same instances.
        if (!ReferenceEquals(Elements, source.Elements)
            || !ReferenceEquals(Parent, source.Parent)
            || !Same(Epoch, source.Epoch)
            || !Same(Angle0, source.Angle0)
            || !Same(AngularVelocity0, source.AngularVelocity0)
            || !Same(CarriedOffset0, source.CarriedOffset0))
        {
            return false;
        }

        PositionSignature = source.PositionSignature;
        VelocitySignature = source.VelocitySignature;
        AngleSignature = source.AngleSignature;
        AngularVelocitySignature = source.AngularVelocitySignature;
        CopyConicAnchorFrom(source);
        // A rewind copy keeps the walk signatures and the anchor but drops the approachable ids
        // and the clearance bound, which must be measured again.
        ApproachableChildIds = null;
        MaterialClearanceLowerBound = 0.0;
        MaterialClearanceSimTime = 0.0;
        MaterialClearanceTerrainVersion = -1;
        HasMaterialClearanceBound = false;
        return true;
    }

    internal bool TryRefillAsCheckpointCopyOf(RailsState source)
    {
        // Captured before the rewind refill sets ApproachableChildIds to null, so an array with
        // equal contents can be kept instead of cloned.
        string[] existingApproachableChildIds = ApproachableChildIds;
        if (!TryRefillAsRewindCopyOf(source))
            return false;

        // A differing array is cloned so this state and the source never share one array.
        ApproachableChildIds = source.ApproachableChildIds is null
            ? null
            : (existingApproachableChildIds is not null
               && existingApproachableChildIds.AsSpan().SequenceEqual(source.ApproachableChildIds)
                ? existingApproachableChildIds
                : source.ApproachableChildIds.Clone() as string[]);
        MaterialClearanceLowerBound = source.MaterialClearanceLowerBound;
        MaterialClearanceSimTime = source.MaterialClearanceSimTime;
        MaterialClearanceTerrainVersion = source.MaterialClearanceTerrainVersion;
        HasMaterialClearanceBound = source.HasMaterialClearanceBound;
        return true;
    }

    private static bool Same(double a, double b)
        => BitConverter.DoubleToInt64Bits(a) == BitConverter.DoubleToInt64Bits(b);

    private static bool Same(Vec2D a, Vec2D b) => Same(a.X, b.X) && Same(a.Y, b.Y);

    /// <summary>A copy of this conic with its epoch (and, when anchored, measured anchor time)
    /// shifted by <paramref name="delta"/> — the same orbit, restated on a later clock.</summary>
    public RailsState Relabelled(double delta)
    {
        // ApproachableChildIds is shared by reference with the clone. The clearance bound is not
        // carried over and starts unmeasured.
        var clone = new RailsState(Elements, Epoch + delta, Parent, Angle0, AngularVelocity0,
            PositionSignature, VelocitySignature, AngleSignature, AngularVelocitySignature)
        { CarriedOffset0 = CarriedOffset0, ApproachableChildIds = ApproachableChildIds };
        // Anchor time moves by the same delta as the epoch, so ConicAnchorTime − Epoch is
        // unchanged. The overload without a state leaves the clone to recompute its cached anchor
        // state.
        if (AnchorMeasured)
            clone.AnchorConicAt(ConicAnchorTime + delta, ConicAnchor);
        return clone;
    }

    public RailsState(KeplerianElements elements, double epoch, CelestialBody parent, double angle0, double angularVelocity0,
        Vec2D positionSignature, Vec2D velocitySignature, double angleSignature, double angularVelocitySignature)
        : this(elements, epoch, parent, angle0, angularVelocity0, PreciseVec2.From(positionSignature), velocitySignature,
               angleSignature, angularVelocitySignature) { }

    /// <summary>The terrain version <see cref="MaterialClearanceLowerBound"/> was measured against; -1 when no
    /// bound has been measured.</summary>
    public int MaterialClearanceTerrainVersion = -1;

    /// <param name="conicAnchor">A non-null value restores a previously measured conic anchor; it is kept only
    /// when it lies beyond <see cref="PreciseEvaluationRadius"/>.  The anchor time is always the epoch.</param>
    public RailsState(KeplerianElements elements, double epoch, CelestialBody parent, double angle0, double angularVelocity0,
        PreciseVec2 positionSignature, Vec2D velocitySignature, double angleSignature, double angularVelocitySignature,
        PreciseVec2? conicAnchor = null)
    {
        Elements = elements;
        Epoch    = epoch;
        Parent   = parent;
        Angle0              = angle0;
        AngularVelocity0    = angularVelocity0;
        PositionSignature        = positionSignature;
        VelocitySignature        = velocitySignature;
        AngleSignature           = angleSignature;
        AngularVelocitySignature = angularVelocitySignature;
        // Only the Hi part is tested against the radius. A restored anchor closer in than the
        // radius is dropped, and the state starts unanchored.
        if (conicAnchor is { } anchor && NeedsPreciseEvaluation(anchor.Hi))
        {
            ConicAnchor = anchor;
            AnchorMeasured = true;
        }
        // Set even without an anchor, so the time since the anchor equals the time since the
        // epoch.
        ConicAnchorTime = epoch;
    }
}
