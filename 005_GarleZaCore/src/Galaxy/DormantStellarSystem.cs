using GarleZa.Core.Bodies;
using GarleZa.Core.Bodies.Structures;
using GarleZa.Core.Maths;
using GarleZa.Core.Orbit;
using GarleZa.Core.Sim;

namespace GarleZa.Core.Galaxy;

/// <summary>
/// Everything that was live in another system, set aside for the duration of a jump.
/// Catching up on return is pure Kepler propagation (<see cref="CatchUpTo"/>), so a remote
/// system costs nothing while its inhabitants cruise.
/// </summary>
public sealed class DormantStellarSystem
{
    public required string SystemId { get; init; }
    // The lazily built system, and the builder it came from when one was given.
    private Lazy<SolarSystem>? _system;
    private Func<SolarSystem>? _build;

    public SolarSystem System
    {
        // This throws when neither System nor BuildSystem was given. Reading it runs a pending
        // build.
        get => (_system ?? throw new InvalidOperationException($"Archive {SystemId} has no system."))
            .Value;
        // A Lazy made over a ready value counts as already created, so IsSystemBuilt is true and
        // PendingBuild is null.
        init => _system = new Lazy<SolarSystem>(value);
    }

    public Func<SolarSystem>? BuildSystem
    {
        init
        {
            _build = value;
            // ExecutionAndPublication runs the builder at most once, even if System is first read
            // from several threads. If both System and BuildSystem are set, whichever is assigned
            // last wins.
            _system = new Lazy<SolarSystem>(value,
                global::System.Threading.LazyThreadSafetyMode.ExecutionAndPublication);
        }
    }

    /// <summary>
    /// Adopts another archive's system, its builder and its saved fingerprint.
    /// </summary>
    public DormantStellarSystem SameSystemAs
    {
        init
        {
            // The Lazy itself is shared, so building through either archive builds it for both. A
            // SavedFingerprint set later in the same initializer replaces the adopted one.
            _system = value._system;
            _build = value._build;
            SavedFingerprint = value.SavedFingerprint;
        }
    }

    /// <summary>
    /// Whether the system has actually been built.
    /// </summary>
    public bool IsSystemBuilt => _system is { IsValueCreated: true };

    /// <summary>
    /// The build this archive was given but has not performed yet, or <c>null</c> once the system is built.
    /// </summary>
    public Func<SolarSystem>? PendingBuild => IsSystemBuilt ? null : _build;

    public required StructureCatalog Structures { get; init; }
    public required List<Vessel> Vessels { get; init; }

    /// <summary>
    /// The fingerprint of the world state this system's frozen state was computed against.
    /// </summary>
    public string? SavedFingerprint { get; init; }

    /// <summary>
    /// The simulation time the vessels were set aside at.
    /// </summary>
    public required double StoredAtSimTime { get; init; }

    /// <summary>
    /// The universe clock offset at this archive's last ship-time anchor. On catch-up, a change from this
    /// offset shifts each vessel's timeline and is added to the time it is propagated over.
    /// </summary>
    public PreciseTime StoredAtUniverseOffset { get; init; }

    /// <summary>
    /// The ropes that held this system's vessels between stars, carried out with them and back in.
    /// </summary>
    public List<RopePair> RopePairs { get; init; } = new();

    /// <summary>
    /// The closed-form conic a coasting vessel takes forward, or <c>null</c> when there is none to take:
    /// a sleeping vessel, no captured rails, an orbit that is not elliptic, or a periapsis no higher than
    /// the primary body's lowest safe manoeuvre radius.
    /// </summary>
    public static RailsState? CoastRails(Vessel vessel, double epoch, double mu)
    {
        if (vessel.Sleeping)
        {
            return null;
        }

        var rails = PoweredFlightIntegrator.CaptureRails(vessel, epoch, mu);

        // When CatchUpTo stores a null from here, later catch-ups skip that vessel.
        return rails is { Elements.IsElliptic: true } && rails.Elements.PeriapsisRadius > vessel.PrimaryBody.MinSafeManeuverRadiusLowerBound
            ? rails
            : null;
    }

    /// <summary>
    /// Advances a dormant system's frozen state to <paramref name="simTime"/>: each vessel that is awake
    /// and on rails is propagated along its stored conic and turned at its stored rate. When the universe
    /// offset has changed, timelines are shifted and fresh coast rails are captured; otherwise the rails
    /// are re-anchored and their signatures updated.
    /// </summary>
    public void CatchUpTo(double simTime, PreciseTime universeOffsetNow, WorldState world)
    {
        var offsetChange = universeOffsetNow.Subtract(StoredAtUniverseOffset);
        var shiftTimelines = !offsetChange.IsZero;

        foreach (var vessel in Vessels)
        {
            // Timelines shift for every vessel, sleeping and railless ones included, before any
            // rails are read.
            if (shiftTimelines)
            {
                // Reattach the vessel's timeline to the current universe offset.
                WorldState.ShiftVesselTimeline(vessel, -offsetChange.Seconds);
            }

            var rails = vessel.Rails;

            // The vessel's physical anchor is chosen afresh when it is next stepped.
            vessel.TimelineTime = double.NaN;

            if (vessel.Sleeping || rails is null)
            {
                continue;
            }

            // This is the elapsed time since the rails' epoch plus the change in universe offset,
            // worked in PreciseTime before it is reduced. Example: simTime 1000, epoch 400 and an
            // offset change of 50 give 650 s.
            var sinceStored = PreciseTime.From(simTime).Subtract(PreciseTime.From(rails.Epoch))
                                          .Add(offsetChange);
            var period = rails.Elements.Period;
            // The time is reduced modulo the period so the solver gets less than one orbit: 650 s
            // on a 600 s orbit becomes 50 s. A non-finite or non-positive period passes the raw
            // seconds through.
            var orbital = double.IsFinite(period) && period > 0
                ? sinceStored.Modulo(period)
                : sinceStored.Seconds;

            var turnRate = rails.AngularVelocity0;
            var turnPeriod = turnRate != 0 ? (2 * Math.PI) / Math.Abs(turnRate) : 0.0;
            // Spin is reduced to one revolution the same way: 0.1 rad/s over 650 s uses 21.7 s, so
            // the turn is about 2.17 rad. It is measured from rails.Epoch, since sinceStored is
            // reassigned only further down.
            var turn = turnRate * (turnPeriod > 0 ? sinceStored.Modulo(turnPeriod) : 0.0);
            // Velocity always comes from this epoch-based state, even when the position is
            // replaced from the anchor below.
            var state = OrbitSolver.StateAtTime(rails.Elements, orbital);
            var position = PreciseVec2.From(state.Position);

            // An anchored conic was measured at a chosen instant, so its position is evaluated from that
            // anchor time rather than from the rails' epoch.
            if (rails.AnchorMeasured)
            {
                sinceStored = PreciseTime.From(simTime).Subtract(PreciseTime.From(rails.ConicAnchorTime))
                                              .Add(offsetChange);
                var since = double.IsFinite(period) && period > 0 ? sinceStored.Modulo(period) : sinceStored.Seconds;

                position = rails.ConicPointAfterAnchor(since, state);
            }

            vessel.State.PrecisePosition = position;
            vessel.State.Velocity = state.Velocity;
            vessel.State.Angle = Angles.WrapPi(rails.Angle0 + turn);
            vessel.State.AngularVelocity = rails.AngularVelocity0;

            // When the offset has changed, fresh rails are captured from the state just written.
            // CoastRails may return null, which leaves the vessel off rails.
            if (shiftTimelines)
            {
                vessel.HazardPoint = null;
                vessel.Rails = CoastRails(vessel, simTime, world.EffectiveMu(vessel.PrimaryBody));
            }
            else
            {
                // Otherwise the same rails are kept, re-anchored at simTime, and their signatures
                // set to the state just written.
                if (rails is { AnchorMeasured: true })
                {
                    rails.AnchorConicAt(simTime, position);
                }

                rails.PositionSignature = vessel.State.PrecisePosition;
                rails.VelocitySignature = vessel.State.Velocity;
                rails.AngleSignature = vessel.State.Angle;
                rails.AngularVelocitySignature = vessel.State.AngularVelocity;
            }
        }
    }
}
