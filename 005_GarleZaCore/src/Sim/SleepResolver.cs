/*
 * Decides, tick by tick, which vessels are frozen asleep (velocity and spin zeroed, rails dropped)
 * and which are woken. Tick walks the vessel list and sends each vessel through an ordered set of
 * gates: anchored bases, restless debris, vessels floating on moving water, buoyancy, pilots,
 * sleepers whose cached cradle still matches, and a fresh hull-support query. Vessels that pass
 * these gates build up still time against a pose anchor until a support classification lets them
 * freeze. The still-time records are dictionaries keyed by vessel id and are checkpointed and
 * snapshotted. The weakly keyed stack caches are not copied, so they are rebuilt on demand.
 */
using System.Runtime.CompilerServices;
using GarleZa.Core.Bodies;
using GarleZa.Core.Bodies.Structures;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.Core.Sim;

/// <summary>
/// Zeroes asleep vessels within epsilon — the sole authority that freezes and wakes.
/// </summary>
public sealed class SleepResolver
{
    /// <summary>
    /// Keys are held weakly, so a cache disappears with its vessel. Each cache records the supports
    /// a stacked or propped sleeper was frozen on, which lets later ticks confirm it with pose
    /// comparisons instead of a hull query.
    /// </summary>
    private readonly ConditionalWeakTable<Vessel, StackSleepCache> _stackSleepCaches = new();
    /// <summary>
    /// Refilled each tick by OrbitalContactResolver.FingerprintGuards while any collision
    /// suppression or part exclusion exists, and cleared otherwise. A changed print invalidates a
    /// plain stack cache.
    /// </summary>
    private readonly Dictionary<string, ulong> _guardPrints = new(StringComparer.Ordinal);
    /// <summary>
    /// Seconds of stillness built up per vessel id. The count is only meaningful together with the
    /// matching _stillAnchor entry, and it restarts whenever the pose leaves that anchor's
    /// tolerance.
    /// </summary>
    private readonly Dictionary<string, double> _stillSeconds = new();
    /// <summary>
    /// The land path stores a local-frame position here (LocalFrame.Around), while the floating
    /// path stores the raw State.Position, so an entry is only compared against the frame that
    /// wrote it.
    /// </summary>
    private readonly Dictionary<string, (Vec2D Position, double Angle)> _stillAnchor = new();
    /// <summary>
    /// Running sums, not averages: the heading offset from the anchor and the sampled wave height.
    /// The float path divides both by Samples.
    /// </summary>
    private readonly Dictionary<string, (double TurnTotal, double Height, int Samples)> _floatHeading = new();
    /// <summary>
    /// The debris position to stay within and the seconds spent there, used by
    /// FreezesRestlessDebris.
    /// </summary>
    private readonly Dictionary<string, (Vec2D Position, double Dwell)> _restless = new();
    /// <summary>
    /// Lets Reset skip clearing the weak table when no cache was ever created.
    /// </summary>
    private bool _stackSleepCachesUsed;

    /// <summary>Checkpoint schema from which the restless-debris table is archived.</summary>
    internal const int RestlessCheckpointVersion = 4;

    /// <summary>
    /// A new land anchor only starts counting time when the speed is at or below this and the spin
    /// is within AngularEpsilon.
    /// </summary>
    public const double LinearEpsilon = 0.2;

    public const double AngularEpsilon = 0.05;

    public const double SurfaceFreezeMargin = 2.0;

    public const double ActiveSurfaceSupportMargin = 0.5;

    /// <summary>
    /// The default dwell: it is the floor for SlideHoldSeconds, the base passed to
    /// FloatingRest.DwellSeconds, and the dwell StillSupport reports unless a slide hold lengthens
    /// it.
    /// </summary>
    public const double FreezeAfterSeconds = 10.0;

    /// <summary>
    /// Also the minimum still time before Tick spends a support query at all, whatever the support
    /// kind turns out to be.
    /// </summary>
    public const double StackFreezeAfterSeconds = 1.0;

    /// <summary>
    /// The margin used for every hull-support, propped and on-surface query made for stacks and
    /// held cradles.
    /// </summary>
    public const double StackSupportMargin = 0.08;

    public const double ContactWakeSpeed = 1.5;

    /// <summary>
    /// Above either coarse limit a vessel counts as moving: its still and float records are
    /// dropped, and StillSupport returns None.
    /// </summary>
    internal const double CoarseLinearEpsilon = 1.0;
    private const double CoarseAngularEpsilon = 0.5;
    /// <summary>
    /// The anchor tolerance for land stillness. The heading limit can widen up to
    /// MaxHullContactDriftRadians while the vessel has hull contacts.
    /// </summary>
    private const double StillDriftMetres = 0.05;
    private const double StillDriftRadians = 0.01;

    /// <summary>
    /// A position this close to the body centre, or a non-finite radius, is never reported as on
    /// the surface.
    /// </summary>
    private const double MinimumSupportRadius = 1e-6;

    /// <summary>
    /// An awake support of a propped or held sleeper may drift this far from its frozen position
    /// before the cache stops holding.
    /// </summary>
    private const double PropDriftMetres = 0.02;
    private const double MaxHullContactDriftRadians = 0.05;
    /// <summary>
    /// Debris must stay within this radius of its anchor for RestlessFreezeAfterSeconds to freeze.
    /// Leaving the radius restarts the anchor.
    /// </summary>
    private const double RestlessDriftMetres = 1.0;
    public const double RestlessFreezeAfterSeconds = 30.0;
    /// <summary>
    /// Compared as a square in GroundHoldProvesRest: (10/3)² = 100/9 ≈ 11.11.
    /// </summary>
    internal const double GroundHoldMaxToppleSeconds = 10d / 3d;
    private const double SlideProofMetres = 0.5;
    internal const double MaxSlideHoldSeconds = 60.0;
    /// <summary>
    /// The cap on the margin passed to TouchesMaterialGround, so larger surface margins still use
    /// 0.1 m for that test.
    /// </summary>
    private const double MaterialGroundTouchMetres = 0.1;

    /// <summary>
    /// Each table goes through the archive, with every numeric field mapped by a.Number or
    /// a.Integer. The restless table is only mapped at schema RestlessCheckpointVersion or later;
    /// otherwise _restless is left untouched.
    /// </summary>
    internal void VisitCheckpoint(StateCheckpointArchive archive)
    {
        archive.Map<double>(_stillSeconds, (a, value) => a.Number(value));
        archive.Map<(Vec2D Position, double Angle)>(_stillAnchor, (a, value) =>
            (new Vec2D(a.Number(value.Position.X), a.Number(value.Position.Y)),
                a.Number(value.Angle)));
        archive.Map<(double TurnTotal, double Height, int Samples)>(_floatHeading, (a, value) =>
            (a.Number(value.TurnTotal), a.Number(value.Height), a.Integer(value.Samples)));
        if (archive.SchemaVersion >= RestlessCheckpointVersion)
        {
            archive.Map<(Vec2D Position, double Dwell)>(_restless, (a, value) =>
                (new Vec2D(a.Number(value.Position.X), a.Number(value.Position.Y)),
                    a.Number(value.Dwell)));
        }
    }

    /// <summary>True when a sleeper on this body reads a moving surface: waves or buoyant air.</summary>
    internal static bool ReadsSleepersSurface(CelestialBody body)
    {
        // Either condition alone is enough: waves with positive amplitude, or an atmosphere with
        // positive buoyancy. A body with neither reads as a still surface.
        var water = body.Water;
        if (water != null && water.WaveAmplitudeMetres > 0) return true;
        var atmosphere = body.Atmosphere;
        return atmosphere != null && atmosphere.BuoyancyMultiplier > 0;
    }

    /// <summary>Count of sleeper hull-support queries.</summary>
    internal long SleeperSupportQueries { get; private set; }

    /// <summary>Dwell and anchor entries currently open.</summary>
    internal int OpenDwells => _stillSeconds.Count + _stillAnchor.Count;

    /// <summary>
    /// A snapshot of every input whose change must invalidate a cached rest. The record struct
    /// compares all fields by value, so a moved pose, bumped part version, new physics revision or
    /// changed kind all break equality.
    /// </summary>
    private readonly record struct SupportPose(
        GridBlueprint Blueprint, CelestialBody Body,
        PreciseVec2 Position, double Angle, int JointVersion, int DeployableVersion,
        int CargoBayVersion, long PhysicsRevision, VesselKind Kind,
        bool ContactPersistent)
    {
        /// <summary>
        /// The angle is stored raw, not wrapped, so equality needs the exact same value.
        /// </summary>
        public static SupportPose Of(Vessel v) => new(
            v.Blueprint, v.PrimaryBody, v.State.PrecisePosition, v.State.Angle,
            v.State.JointAngle.Version, v.State.DeployableFraction.Version,
            v.State.CargoBayFraction.Version, v.PhysicsRevision, v.Kind,
            v.ContactPersistent);
        /// <summary>
        /// Only a sleeping, unpinned vessel with no deployable, cargo bay or joint servo in motion
        /// can be snapshotted for a plain stack cache.
        /// </summary>
        public static bool CanCache(Vessel v) =>
            v.Sleeping && !v.Pinned && !v.HasDeployableInMotion
            && !v.HasCargoBayInMotion && !v.HasJointServoInMotion;
    }

    /// <summary>
    /// Supports and Poses are parallel lists: Poses[i] is the frozen snapshot of Supports[i].
    /// Propped and Held select the tolerant HoldsPose check in place of exact equality.
    /// </summary>
    private sealed class StackSleepCache
    {
        public SupportPose Candidate;
        public bool Propped;
        public bool Held;
        public StructureCatalog? Structures;
        public int CatalogGeneration;
        public int TerrainVersion;
        public double Mu;
        public bool NoGravity;
        public ulong GuardPrint;
        public bool Valid;
        public readonly List<Vessel> Supports = new();
        public readonly List<SupportPose> Poses = new();

        public bool Matches(WorldState world, Vessel candidate, ulong guardPrint) =>
            SettingMatches(world, candidate, guardPrint) && SupportsHold(world);

        /// <summary>
        /// Any change fails the match: candidate pose, structure catalog instance, part catalog
        /// generation, terrain version, effective gravitational parameter, or the no-gravity flag.
        /// The guard print is only checked for plain stacks; propped and held cradles accept
        /// changed guards.
        /// </summary>
        public bool SettingMatches(WorldState world, Vessel candidate, ulong guardPrint)
        {
            if (!Valid || !SupportPose.CanCache(candidate)
                || Candidate != SupportPose.Of(candidate)
                || !ReferenceEquals(Structures, world.Structures)
                || CatalogGeneration != PartCatalog.Generation
                || TerrainVersion != candidate.PrimaryBody.TerrainVersion
                || Mu != world.EffectiveMu(candidate.PrimaryBody)
                || NoGravity != world.NoGravityFor(candidate))
            {
                return false;
            }
            return Propped || Held || guardPrint == GuardPrint;
        }

        /// <summary>
        /// An empty support list holds trivially. Plain stacks demand that every support is still
        /// cacheable (asleep, not moving) with an identical pose, while propped and held cradles
        /// allow awake supports within HoldsPose tolerance.
        /// </summary>
        public bool SupportsHold(WorldState world)
        {
            for (int i = 0; i < Supports.Count; i++)
            {
                var support = Supports[i];
                if (!world.ContainsVessel(support)) return false;
                if (Propped || Held
                    ? !HoldsPose(support, Poses[i])
                    : !SupportPose.CanCache(support) || Poses[i] != SupportPose.Of(support))
                    return false;
            }
            return true;
        }
    }

    /// <summary>
    /// Identity and part versions must be unchanged and nothing may be moving. After that, a
    /// sleeping support holds outright, and an awake one holds while within 0.02 m and 0.01 rad of
    /// its frozen pose. For example, 0.015 m and 0.005 rad holds, but 0.03 m fails.
    /// </summary>
    private static bool HoldsPose(Vessel support, SupportPose frozen) =>
        ReferenceEquals(support.Blueprint, frozen.Blueprint)
            && ReferenceEquals(support.PrimaryBody, frozen.Body)
            && support.State.JointAngle.Version == frozen.JointVersion
            && support.State.DeployableFraction.Version == frozen.DeployableVersion
            && support.State.CargoBayFraction.Version == frozen.CargoBayVersion
            && !support.HasDeployableInMotion
            && !support.HasCargoBayInMotion
            && !support.HasJointServoInMotion
            && (support.Sleeping
                || ((support.State.PrecisePosition - frozen.Position).LengthSquared
                        <= PropDriftMetres * PropDriftMetres
                    && System.Math.Abs(Angles.WrapPi(support.State.Angle - frozen.Angle))
                        <= StillDriftRadians));

    /// <summary>
    /// The cache is invalidated first, so every early return leaves Valid false. Tick relies on
    /// this by reading the same cache object's Valid after a propped recache. A propped recache
    /// accepts awake supports; a plain stack rejects the whole cache if any support is not
    /// cacheable.
    /// </summary>
    private void CacheStackSupport(WorldState world, Vessel vessel, bool propped = false)
    {
        var cache = StackCacheOf(vessel, _ => new StackSleepCache());
        cache.Valid = false;
        cache.Propped = propped;
        cache.Held = false;
        cache.Supports.Clear();
        cache.Poses.Clear();
        if (!SupportPose.CanCache(vessel)) return;
        if (propped)
        {
            if (!OrbitalContactResolver.IsPropped(
                world, vessel, StackSupportMargin, cache.Supports))
                return;
        }
        else
        {
            var verdict = OrbitalContactResolver.GetRestingSupport(
                world, vessel, StackSupportMargin, cache.Supports);
            // A resting verdict without contact, or one that prevents rest, means there is no
            // stack to cache.
            if (!verdict.HasContact || verdict.PreventsRest) return;
        }
        for (int i = 0; i < cache.Supports.Count; i++)
        {
            var support = cache.Supports[i];
            if (!propped && !SupportPose.CanCache(support))
                return;
            cache.Poses.Add(SupportPose.Of(support));
        }
        // Recorded last, after every support passed, so Valid is only set with a full, consistent
        // snapshot.
        cache.Candidate = SupportPose.Of(vessel);
        cache.Structures = world.Structures;
        cache.CatalogGeneration = PartCatalog.Generation;
        cache.TerrainVersion = vessel.PrimaryBody.TerrainVersion;
        cache.Mu = world.EffectiveMu(vessel.PrimaryBody);
        cache.NoGravity = world.NoGravityFor(vessel);
        cache.GuardPrint = GuardPrintOf(vessel);
        cache.Valid = true;
    }

    /// <summary>The fingerprint of the guards naming this vessel, or <c>0</c> when none is recorded.</summary>
    private ulong GuardPrintOf(Vessel vessel) =>
        _guardPrints.Count == 0 || !_guardPrints.TryGetValue(vessel.Id, out var print)
            ? 0UL : print;

    /// <summary>
    /// Goes to the private overload with the active vessel id as the only pilot, matched by id
    /// rather than by reference.
    /// </summary>
    public void Tick(WorldState state, double tickDt) =>
        Tick(state, tickDt, ReadOnlySpan<Vessel>.Empty, state.ActiveVesselId);

    /// <summary>
    /// <paramref name="dormant"/> lets a quiet, unchanged vessel's turn be skipped.
    /// </summary>
    internal void Tick(WorldState state, double tickDt, DormantOrbits? dormant) =>
        Tick(state, tickDt, ReadOnlySpan<Vessel>.Empty, state.ActiveVesselId, dormant);

    /// <summary>Ticks with the given vessels treated as piloted.</summary>
    public void Tick(WorldState state, double tickDt, ReadOnlySpan<Vessel> pilotVessels) =>
        Tick(state, tickDt, pilotVessels, (DormantOrbits?)null);

    /// <summary>
    /// Rejects null or foreign pilots and duplicates (pairwise, O(n²)) before passing a null id, so
    /// IsPilot matches these vessels by reference.
    /// </summary>
    internal void Tick(
        WorldState state, double tickDt, ReadOnlySpan<Vessel> pilotVessels, DormantOrbits? dormant)
    {
        for (int i = 0; i < pilotVessels.Length; i++)
        {
            var vessel = pilotVessels[i];
            if (vessel is null || !state.ContainsVessel(vessel))
                throw new ArgumentException(
                    "Pilot vessel does not belong to this world.",
                    nameof(pilotVessels));
            for (int j = 0; j < i; j++)
                if (ReferenceEquals(pilotVessels[j], vessel))
                    throw new ArgumentException(
                        "Pilot vessels must be unique.", nameof(pilotVessels));
        }

        Tick(state, tickDt, pilotVessels, (string?)null, dormant);
    }

    /// <summary>
    /// True when no dwell, anchor, heading or restless record exists for <paramref name="vesselId"/>.
    /// </summary>
    internal bool HoldsNoRestFor(string vesselId) =>
        (_stillSeconds.Count == 0 || !_stillSeconds.ContainsKey(vesselId))
        && (_stillAnchor.Count == 0 || !_stillAnchor.ContainsKey(vesselId))
        && (_floatHeading.Count == 0 || !_floatHeading.ContainsKey(vesselId))
        && (_restless.Count == 0 || !_restless.ContainsKey(vesselId));

    /// <summary>
    /// A selected id takes precedence and the span is then ignored. With a null id and an empty
    /// span, no vessel is a pilot.
    /// </summary>
    private static bool IsPilot(
        Vessel vessel, ReadOnlySpan<Vessel> pilots, string? selectedPilotId)
    {
        if (selectedPilotId is not null)
            return vessel.Id == selectedPilotId;
        for (int i = 0; i < pilots.Length; i++)
            if (ReferenceEquals(vessel, pilots[i])) return true;
        return false;
    }

    /// <summary>
    /// The ordered gates below decide each vessel's fate. Most gates end the vessel's turn with
    /// continue, and a vessel woken in one gate falls through to the awake logic in the same tick.
    /// </summary>
    private void Tick(
        WorldState state, double tickDt, ReadOnlySpan<Vessel> pilots,
        string? selectedPilotId, DormantOrbits? dormant = null)
    {
        // A zero or negative step does nothing at all, including leaving guard prints and records
        // unchanged.
        if (tickDt <= 0) return;

        // The guard prints must be fresh before any cache is matched or rebuilt in the loop below.
        if (state.VesselCollisionSuppressionUntil.Count != 0
            || state.VesselContactPartExclusions.Count != 0)
            OrbitalContactResolver.FingerprintGuards(state, _guardPrints);
        else if (_guardPrints.Count != 0)
            _guardPrints.Clear();

        for (int vesselIndex = 0; vesselIndex < state.Vessels.Count; vesselIndex++)
        {
            // A skipped vessel's records are left exactly as they were.
            if (dormant is not null && dormant.SkipsUnchanged(vesselIndex, state.Vessels[vesselIndex]))
                continue;
            var v = state.Vessels[vesselIndex];
            if (v.Remote) continue;

            if (v.Anchored)
            {
                // An anchored base never sleeps; drop any records it left behind.
                if (_stillSeconds.Count != 0) _stillSeconds.Remove(v.Id);
                if (_stillAnchor.Count != 0) _stillAnchor.Remove(v.Id);
                if (_floatHeading.Count != 0) _floatHeading.Remove(v.Id);
                if (_restless.Count != 0) _restless.Remove(v.Id);
                continue;
            }

            bool isPilot = IsPilot(v, pilots, selectedPilotId);
            // The restless-debris check runs before every other gate and also clears RestHeld on
            // any awake vessel. It returns true only when it froze this vessel.
            if (FreezesRestlessDebris(state, v, isPilot, tickDt)) continue;
            if (v.Sleeping)
            {
                // A sleeper has no use for a still count. Removal is skipped when both tables are
                // empty.
                if (_stillSeconds.Count != 0 || _stillAnchor.Count != 0)
                {
                    _stillSeconds.Remove(v.Id);
                    _stillAnchor.Remove(v.Id);
                }
            }
            // Clearly moving: the still, anchor and heading records are dropped, but not the
            // restless entry, which FreezesRestlessDebris manages. Pinned vessels and pilots skip
            // this gate, as do vessels on a moving surface, which may bob faster than the coarse
            // limits.
            if (!v.Sleeping && !v.Pinned && !isPilot
                && TooFastForStillness(v.State)
                && !WaterDisplacement.HasMovingSurfaceContact(v))
            {
                if (_stillSeconds.Count != 0) _stillSeconds.Remove(v.Id);
                if (_stillAnchor.Count != 0) _stillAnchor.Remove(v.Id);
                if (_floatHeading.Count != 0) _floatHeading.Remove(v.Id);
                continue;
            }

            bool movingWater = WaterDisplacement.HasMovingSurfaceContact(v);
            double waveHeight;
            // A sleeper floating on moving water stays asleep. A NaN rest wave height means it has
            // not been marked as afloat yet, so it is marked once here.
            if (v.Sleeping && movingWater)
            {
                if (double.IsNaN(v.RestWaveHeightMetres))
                    FloatingRest.MarkFrozen(v, state.EvalTime, afloat: true);
                _stillSeconds.Remove(v.Id); _stillAnchor.Remove(v.Id); continue;
            }
            // Absolute time is SimTime plus EpochSimTime. Buoyancy that prevents rest wakes a
            // sleeper and drops its still records.
            if (!v.Pinned && !movingWater && AtmosphericBuoyancy.PreventsRest(
                v, state.SimTime + state.EpochSimTime))
            {
                if (v.Sleeping) WakePublic(v);
                _stillSeconds.Remove(v.Id); _stillAnchor.Remove(v.Id); continue;
            }
            // Pilots never build up still time, so they never freeze here.
            if (isPilot) { _stillSeconds.Remove(v.Id); _stillAnchor.Remove(v.Id); continue; }
            // Pinned vessels keep their records untouched.
            if (v.Pinned) continue;

            if (movingWater && FloatingRest.IsQuiet(state, v, out waveHeight))
            {
                var water = v.PrimaryBody.Water!;
                var pose = FloatingRest.Tolerance(
                    water, StillDriftMetres, StillDriftRadians);
                var dwell = FloatingRest.DwellSeconds(water, FreezeAfterSeconds);
                // The anchor is reused only while the pose stays within FloatingRest's tolerance.
                // Otherwise the branch below restarts the anchor and seeds the heading sums with
                // this tick's sample.
                bool anchored = _stillAnchor.TryGetValue(v.Id, out var anchor)
                    && FloatingRest.HeldWithin(
                        anchor.Position, anchor.Angle, v.State.Position,
                        v.State.Angle, pose);
                double seconds;
                if (anchored)
                {
                    seconds = (_stillSeconds.TryGetValue(
                        v.Id, out var accrued) ? accrued : 0.0) + tickDt;
                    var heading = _floatHeading.TryGetValue(v.Id, out var h)
                        ? h : (TurnTotal: 0.0, Height: 0.0, Samples: 0);
                    // Offsets are wrapped before summing. For example, an anchor at 0.10 rad and
                    // an angle of 0.13 rad adds 0.03.
                    _floatHeading[v.Id] = (
                        heading.TurnTotal
                            + Angles.WrapPi(v.State.Angle - anchor.Angle),
                        heading.Height + waveHeight,
                        heading.Samples + 1);
                }
                else
                {
                    anchor = (v.State.Position, v.State.Angle);
                    _stillAnchor[v.Id] = anchor;
                    _floatHeading[v.Id] = (0.0, waveHeight, 1);
                    seconds = tickDt;
                }
                var averaged = _floatHeading[v.Id];
                double turnTotal = averaged.TurnTotal;
                double heightTotal = averaged.Height;
                int samples = averaged.Samples;
                // Land support takes priority: once the dwell is reached with a mean sampled wave
                // height below 0.8, a land rest freezes the vessel as grounded rather than afloat.
                if (seconds >= dwell
                    && heightTotal / samples < 0.8
                    && FreezeOnLandSupport(state, v, anchored, seconds))
                {
                    _stillSeconds.Remove(v.Id);
                    _stillAnchor.Remove(v.Id);
                    _floatHeading.Remove(v.Id);
                }
                else if (seconds >= dwell && FloatingRest.MayFreeze(
                    v.State.Angle, anchor.Angle + (turnTotal / samples),
                    waveHeight, heightTotal / samples, seconds, dwell))
                {
                    Freeze(v);
                    FloatingRest.MarkFrozen(v, state.EvalTime, afloat: true);
                    v.SleepingOnVessel = false;
                    v.SleepSupportChecked = true;
                    _stillSeconds.Remove(v.Id);
                    _stillAnchor.Remove(v.Id);
                    _floatHeading.Remove(v.Id);
                }
                else _stillSeconds[v.Id] = seconds;
                continue;
            }
            // A vessel that did not take the quiet-float path has no heading average to keep.
            _floatHeading.Remove(v.Id);

            // A held sleeper needs a valid held cache. Caches are not copied by Snapshot or
            // RestoreFrom, so the cradle is rebuilt here, and the vessel is woken if none is
            // found.
            if (v.Sleeping && v.RestHeld
                && (!_stackSleepCaches.TryGetValue(v, out var heldCache)
                    || !heldCache.Held || !heldCache.Valid))
            {
                if (RestoreHeldSupport(state, v)) continue;
                WakePublic(v);
            }

            // A sleeper checked as not resting on a vessel rests on ground or water, and nothing
            // here re-tests it.
            if (v.Sleeping && v.SleepSupportChecked && !v.SleepingOnVessel) continue;
            // A matching cache keeps the vessel asleep with no hull query. When a held or propped
            // cache fails the match, it is rebuilt or the vessel is woken. A plain stack mismatch
            // falls through to the full query.
            if (v.Sleeping && _stackSleepCaches.TryGetValue(v, out var sleeperCache))
            {
                if (sleeperCache.Matches(state, v, GuardPrintOf(v))) continue;
                if (sleeperCache.Held && sleeperCache.Valid)
                {
                    if (sleeperCache.SupportsHold(state) && RestoreHeldSupport(state, v))
                        continue;
                    WakePublic(v);
                }
                else if (sleeperCache.Propped && sleeperCache.Valid)
                {
                    CacheStackSupport(state, v, propped: true);
                    // This reads the same object CacheStackSupport just rebuilt, since the weak
                    // table is keyed by the vessel.
                    if (sleeperCache.Valid) continue;
                    WakePublic(v);
                }
            }

            // Reused at the freeze step so a vessel is not queried twice in one tick.
            OrbitalContactResolver.RestingSupport? supportVerdict = null;
            if (v.Sleeping)
            {
                SleeperSupportQueries++;
                OrbitalContactResolver.RestingSupport support;
                using (HostProfile.Measure("Sleep.SleeperHull"))
                {
                    support = OrbitalContactResolver.GetRestingSupport(
                        state, v, StackSupportMargin);
                }
                supportVerdict = support;
                v.SleepSupportChecked = true; // the test just ran
                if (support.HasContact) v.SleepingOnVessel = true;

                // The vessel was on a vessel, now has no contact, and is not near the ground: it
                // lost its cradle.
                bool stillContacting = v.SleepingOnVessel
                    && !support.HasContact
                    && !IsOnSurface(state, v, StackSupportMargin);
                // An astronaut on an awake craft, getting up, or climbing an awake ladder cannot
                // stay frozen.
                bool supportSoonerActive = v.Kind == VesselKind.Astronaut
                    && (AstronautLocomotionResolver.StandsOnAwakeCraft(state, v)
                        || AstronautLocomotionResolver.IsGettingUp(state, v)
                        || AstronautClimbResolver.ClimbsAwakeLadder(state, v));

                if (support.PreventsRest || stillContacting || supportSoonerActive)
                    WakePublic(v);
                else if (!support.HasContact)
                    continue;
                else
                {
                    // Contact that permits rest: the vessel stays asleep, and the cache saves the
                    // query on later ticks.
                    CacheStackSupport(state, v);
                    continue;
                }
            }

            if (!MayHoldStill(state, v))
            {
                _stillSeconds.Remove(v.Id);
                _stillAnchor.Remove(v.Id);
                continue;
            }

            double elapsed;
            // A still run continues only while local-frame drift is within 0.05 m and the heading
            // is within HeadingDriftAllowance of the anchor.
            bool heldStill = _stillAnchor.TryGetValue(v.Id, out var stillAnchor)
                && DriftFrom(v.State, stillAnchor.Position).LengthSquared
                    <= StillDriftMetres * StillDriftMetres
                && System.Math.Abs(
                    Angles.WrapPi(v.State.Angle - stillAnchor.Angle))
                    <= HeadingDriftAllowance(v);
            if (heldStill)
            {
                double accrued = _stillSeconds.TryGetValue(v.Id, out var s) ? s : 0.0;
                elapsed = accrued + tickDt;
            }
            else
            {
                // The anchor restarts, but time only starts counting when the vessel is slow. For
                // example, a speed of 0.15 and a spin of 0.02 count tickDt, while a speed of 0.3
                // counts 0.
                _stillAnchor[v.Id] = (LocalFrame.Around(v.State).Position(v.State), v.State.Angle);
                var slow = v.State.Velocity.LengthSquared
                        <= LinearEpsilon * LinearEpsilon
                    && System.Math.Abs(v.State.AngularVelocity)
                        <= AngularEpsilon;
                elapsed = slow ? tickDt : 0.0;
            }
            // Support queries are only made once a full StackFreezeAfterSeconds of stillness has
            // built up.
            if (elapsed < StackFreezeAfterSeconds) { _stillSeconds[v.Id] = elapsed; continue; }
            var verdict = supportVerdict ?? OrbitalContactResolver.GetRestingSupport(
                state, v, StackSupportMargin);
            var kind = StillSupport(state, v, verdict, out double supportDwell);

            // Propped, terrain-propped and ground-held rests must come from an unbroken still run,
            // not from a freshly restarted anchor that happens to be slow.
            if (kind == SupportKind.None
                || (kind is SupportKind.Propped or SupportKind.TerrainPropped or SupportKind.GroundHeld)
                    && !heldStill)
            {
                _stillSeconds.Remove(v.Id);
                _stillAnchor.Remove(v.Id);
                continue;
            }

            // For example, at 1.2 s still, a vessel stack freezes, while a surface rest keeps
            // counting to 10 s (or the slide hold).
            var freezeAfter = kind == SupportKind.VesselStack
                ? StackFreezeAfterSeconds : supportDwell;
            if (elapsed >= freezeAfter)
            {
                Freeze(v);
                // Only stacks and propped rests get a cache. Ground rests are marked as not on a
                // vessel.
                v.SleepingOnVessel = kind is SupportKind.VesselStack or SupportKind.Propped;
                v.SleepSupportChecked = true;
                if (v.SleepingOnVessel)
                    CacheStackSupport(state, v, kind == SupportKind.Propped);
                _stillSeconds.Remove(v.Id);
                _stillAnchor.Remove(v.Id);
            }
            else _stillSeconds[v.Id] = elapsed;
        }
        // Vessels come and go; never keep dwell, pose-anchor, heading, or restless entries for an id
        // no vessel carries. This runs only when one of those tables has outgrown the vessel list.
        if ((_stillSeconds.Count > state.Vessels.Count
             || _stillAnchor.Count > state.Vessels.Count
             || _restless.Count > state.Vessels.Count))
        {
            var live = new HashSet<string>();
            foreach (var v in state.Vessels) live.Add(v.Id);
            var drop = new List<string>();
            foreach (var id in _stillSeconds.Keys)
                if (!live.Contains(id)) drop.Add(id);
            foreach (var id in _stillAnchor.Keys)
                if (!live.Contains(id)) drop.Add(id);
            foreach (var id in _restless.Keys)
                if (!live.Contains(id)) drop.Add(id);
            foreach (var id in drop)
            {
                _stillSeconds.Remove(id);
                _stillAnchor.Remove(id);
                _floatHeading.Remove(id);
                _restless.Remove(id);
            }
        }
    }

    /// <summary>Wakes a sleeping vessel for someone else's demand, clearing accrued still
    /// time and the dwell/pose anchor.</summary>
    public void WakePublic(Vessel v)
    {
        if (v.Sleeping) Wake(v);
        _stillSeconds.Remove(v.Id);
        _stillAnchor.Remove(v.Id);
    }

    /// <summary>Contact wake; anchored vessels are left asleep.</summary>
    public static void WakeFromContact(Vessel v)
    {
        if (v.Sleeping && !v.Anchored) Wake(v);
    }

    /// <summary>
    /// Does nothing when already asleep. Otherwise it freezes the vessel as a ground sleeper, so
    /// Tick skips its support re-test.
    /// </summary>
    internal static void HoldAnchored(Vessel v)
    {
        if (v.Sleeping) return;
        Freeze(v);
        v.SleepingOnVessel = false;
        v.SleepSupportChecked = true;
    }

    /// <summary>Freezes the vessel if it is not already asleep.</summary>
    public static void FreezeFromRestingContact(Vessel v)
    {
        if (!v.Sleeping) Freeze(v);
    }

    /// <summary>Drops all per-vessel accrued-still-time entries, anchors, headings and stack caches.</summary>
    public void Reset()
    {
        if (_stackSleepCachesUsed)
        {
            _stackSleepCaches.Clear();
            _stackSleepCachesUsed = false;
        }
        _stillSeconds.Clear();
        _stillAnchor.Clear();
        _floatHeading.Clear();
        _restless.Clear();
    }

    /// <summary>
    /// Returns the existing cache or creates one with the callback, and flags the table so Reset
    /// clears it.
    /// </summary>
    private StackSleepCache StackCacheOf(
        Vessel vessel, ConditionalWeakTable<Vessel, StackSleepCache>.CreateValueCallback create)
    {
        _stackSleepCachesUsed = true;
        return _stackSleepCaches.GetValue(vessel, create);
    }

    /// <summary>
    /// The copy holds only the four dictionaries. Stack caches, guard prints and the query count
    /// start fresh.
    /// </summary>
    internal SleepResolver Snapshot()
    {
        var copy = new SleepResolver();
        copy.RestoreFrom(this);
        return copy;
    }

    /// <summary>
    /// Reset empties every table first, so the Add calls cannot meet duplicate keys.
    /// </summary>
    internal void RestoreFrom(SleepResolver source)
    {
        Reset();
        foreach (var entry in source._stillSeconds) _stillSeconds.Add(entry.Key, entry.Value);
        foreach (var entry in source._stillAnchor) _stillAnchor.Add(entry.Key, entry.Value);
        foreach (var entry in source._floatHeading) _floatHeading.Add(entry.Key, entry.Value);
        foreach (var entry in source._restless) _restless.Add(entry.Key, entry.Value);
    }

    /// <summary>
    /// Local-frame travel since <paramref name="anchor"/>.
    /// </summary>
    private static Vec2D DriftFrom(VesselState state, Vec2D anchor)
    {
        // Measured in the same local frame that wrote the land anchor at the stillness restart.
        var frame = LocalFrame.Around(state);
        return frame.Position(state) - anchor;
    }

    /// <summary>
    /// Hull contact scales with body radius, so the heading allowance must too.
    /// Uncontacted vessels keep the exact threshold.
    /// </summary>
    private static double HeadingDriftAllowance(Vessel v)
    {
        // A vessel with no current or previous contact partner keeps 0.01 rad.
        if (v.ContactSoundPartners.Count == 0
            && v.PreviousContactSoundPartners.Count == 0)
            return StillDriftRadians;

        double radius = VesselCollisionGeometry.BoundingRadius(v);
        // The allowance is 0.05 m over the bounding radius, clamped to [0.01, 0.05]. For example,
        // radius 2 gives 0.025, radius 0.5 gives 0.05, and radius 10 gives 0.01. A NaN or
        // non-positive radius falls back to 0.01.
        return !(radius > 0) ? StillDriftRadians
            : System.Math.Clamp(StillDriftMetres / radius,
                StillDriftRadians, MaxHullContactDriftRadians);
    }

    /// <summary>
    /// Freezes awake, unpiloted, unpinned debris that has stayed within 1 m of a touched anchor for
    /// 30 s. Speed is not limited here, so jittering debris can still come to rest.
    /// </summary>
    private bool FreezesRestlessDebris(
        WorldState state, Vessel v, bool piloted, double tickDt)
    {
        if (!v.Sleeping) v.RestHeld = false;
        if (v.Sleeping || piloted || v.Pinned || v.Kind != VesselKind.Debris
            || WaterDisplacement.HasMovingSurfaceContact(v)
            || !MayHoldStillAtAnySpeed(state, v))
        {
            if (_restless.Count > 0) _restless.Remove(v.Id);
            return false;
        }

        bool touching = v.TouchedSurfaceLastTick
            || v.PreviousContactSoundPartners.Count > 0;
        var position = LocalFrame.Around(v.State).Position(v.State);
        if (!_restless.TryGetValue(v.Id, out var anchor)
            || (position - anchor.Position).LengthSquared
                > RestlessDriftMetres * RestlessDriftMetres)
        {
            // A new anchor is only recorded when touching. Untouched debris drops its entry.
            if (touching) _restless[v.Id] = (position, 0.0);
            else if (_restless.Count > 0) _restless.Remove(v.Id);
            return false;
        }
        double seconds = anchor.Dwell + tickDt;
        bool touchedNeighbour = v.PreviousContactSoundPartners.Count > 0;
        // The dwell keeps building while not touching or while buoyant, but freezing waits until
        // the vessel touches and buoyancy allows rest.
        if (seconds < RestlessFreezeAfterSeconds || !touching
            || AtmosphericBuoyancy.PreventsRest(v, state.SimTime + state.EpochSimTime))
        {
            _restless[v.Id] = (anchor.Position, seconds);
            return false;
        }
        // With a neighbour contact, a held cradle must be found. Failing that, it may only rest on
        // ground it touched last tick and is near. Otherwise it keeps waiting.
        if (touchedNeighbour && !CollectHeldSupports(state, v))
        {
            if (!v.TouchedSurfaceLastTick
                || !IsOnSurface(state, v, StackSupportMargin))
            {
                _restless[v.Id] = (anchor.Position, seconds);
                return false;
            }
            touchedNeighbour = false;
        }
        // Freeze clears RestHeld, so the held flag is set after it.
        Freeze(v);
        v.SleepingOnVessel = touchedNeighbour;
        v.SleepSupportChecked = true;
        v.RestHeld = touchedNeighbour;
        if (touchedNeighbour) FinishHeldSupport(state, v);
        _restless.Remove(v.Id);
        _stillSeconds.Remove(v.Id);
        _stillAnchor.Remove(v.Id);
        _floatHeading.Remove(v.Id);
        return true;
    }

    /// <summary>
    /// Recomputes one hull body's current rest cradle into its cache.
    /// </summary>
    private bool CollectHeldSupports(WorldState state, Vessel v)
    {
            var cache = StackCacheOf(v, _ => new StackSleepCache());
            cache.Valid = false;
            cache.Propped = false;
            cache.Held = false;
            cache.Supports.Clear();
            cache.Poses.Clear();
            // The boolean result is not needed here; only the supports it adds are used.
            OrbitalContactResolver.IsPropped(state, v, StackSupportMargin, cache.Supports);
            // When nothing props the vessel but it is near the ground, the touching hulls count as
            // its cradle.
            if (cache.Supports.Count == 0
                && IsOnSurface(state, v, StackSupportMargin))
                OrbitalContactResolver.CollectTouchingHulls(
                    state, v, StackSupportMargin, cache.Supports);
            return cache.Supports.Count > 0;
        }

    /// <summary>
    /// Restores a held cradle for the vessel whose sleep now needs it.
    /// </summary>
    private bool RestoreHeldSupport(WorldState state, Vessel v)
    {
        if (!CollectHeldSupports(state, v)) return false;
        FinishHeldSupport(state, v);
        v.SleepingOnVessel = true;
        v.SleepSupportChecked = true;
        return true;
    }

    /// <summary>
    /// Assumes Poses was just cleared by CollectHeldSupports. Held makes later matches use the
    /// tolerant HoldsPose check.
    /// </summary>
    private void FinishHeldSupport(WorldState state, Vessel v)
    {
        var cache = StackCacheOf(v, _ => new StackSleepCache());
        for (int i = 0; i < cache.Supports.Count; i++)
            cache.Poses.Add(SupportPose.Of(cache.Supports[i]));
        cache.Candidate = SupportPose.Of(v);
        cache.Structures = state.Structures;
        cache.CatalogGeneration = PartCatalog.Generation;
        cache.TerrainVersion = v.PrimaryBody.TerrainVersion;
        cache.Mu = state.EffectiveMu(v.PrimaryBody);
        cache.NoGravity = state.NoGravityFor(v);
        cache.GuardPrint = GuardPrintOf(v);
        cache.Held = true;
        cache.Valid = true;
    }

    /// <summary>
    /// Called from the quiet-float path. A slide hold longer than the default dwell must first be
    /// served by the quiet time, otherwise the vessel does not freeze on land.
    /// </summary>
    private bool FreezeOnLandSupport(
        WorldState state, Vessel v, bool held, double quietSeconds)
    {
        var anchored = OrbitalContactResolver.GetRestingSupport(
            state, v, StackSupportMargin);
        var kind = StillSupport(state, v, anchored, out double dwell);
        if (dwell > FreezeAfterSeconds && quietSeconds < dwell) return false;
        bool grounded = kind == SupportKind.Surface;
        bool propped = kind is SupportKind.TerrainPropped or SupportKind.GroundHeld;
        if (!RestsOnLandForShore(grounded, propped, held)) return false;
        Freeze(v);
        FloatingRest.MarkGrounded(v);
        v.SleepingOnVessel = false;
        v.SleepSupportChecked = true;
        return true;
    }

    /// <summary>
    /// A land rest counts when the body is on the ground outright, or when terrain props it
    /// and its pose is held.
    /// </summary>
    internal static bool RestsOnLandForShore(
        bool onGround, bool proppedByTerrain, bool held) =>
        onGround || (proppedByTerrain && held);

    /// <summary>
    /// The comparisons are strict: a speed of exactly 1.0 or a spin of exactly 0.5 is not too fast.
    /// </summary>
    private static bool TooFastForStillness(VesselState state) =>
        state.Velocity.LengthSquared > CoarseLinearEpsilon * CoarseLinearEpsilon
        || System.Math.Abs(state.AngularVelocity) > CoarseAngularEpsilon;

    private static bool MayHoldStill(WorldState world, Vessel v) =>
        !TooFastForStillness(v.State) && MayHoldStillAtAnySpeed(world, v);

    /// <summary>
    /// Thrust, moving parts, or an astronaut tied to an awake craft each rule out stillness,
    /// regardless of speed.
    /// </summary>
    private static bool MayHoldStillAtAnySpeed(WorldState world, Vessel v)
    {
        if (VesselFuel.IsThrusting(v)) return false;
        if (v.HasDeployableInMotion) return false;
        if (v.HasCargoBayInMotion) return false;
        if (v.HasJointServoInMotion) return false;
        return v.Kind != VesselKind.Astronaut
            || (!AstronautLocomotionResolver.StandsOnAwakeCraft(world, v)
                && !AstronautLocomotionResolver.IsGettingUp(world, v)
                && !AstronautClimbResolver.ClimbsAwakeLadder(world, v));
    }

    /// <summary>
    /// Classification order: blocked hull contact (propped or none), then hull contact (stack),
    /// then the surface within SurfaceFreezeMargin. On the surface, a settled body is Surface or a
    /// slide hold, while a toppling body is propped, terrain-propped or ground-held. The out dwell
    /// stays at FreezeAfterSeconds unless a slide hold sets it.
    /// </summary>
    private static SupportKind StillSupport(
        WorldState world, Vessel v, OrbitalContactResolver.RestingSupport hull, out double dwell)
    {
        dwell = FreezeAfterSeconds;
        if (!MayHoldStill(world, v)) return SupportKind.None;
        if (hull.PreventsRest)
        {
            return OrbitalContactResolver.IsPropped(world, v, StackSupportMargin)
                ? SupportKind.Propped : SupportKind.None;
        }
        if (hull.HasContact) return SupportKind.VesselStack;
        if (IsOnSurface(world, v, SurfaceFreezeMargin))
        {
            if (!SurfaceContactResolver.TopplePreventsRest(world, v))
            {
                double slide = SurfaceContactResolver.UnheldSlideAcceleration(world, v);
                if (slide <= 0) return SupportKind.Surface;
                dwell = SlideHoldSeconds(slide);
                return SupportKind.GroundHeld;
            }
            if (OrbitalContactResolver.IsPropped(world, v, StackSupportMargin))
                return SupportKind.Propped;
            if (SurfaceContactResolver.TerrainPropsTopple(world, v))
                return SupportKind.TerrainPropped;
            return GroundHoldProvesRest(world, v) ? SupportKind.GroundHeld : SupportKind.None;
        }
        return SupportKind.None;
    }

    /// <summary>How long a body with an unheld slide acceleration dwells before it may freeze,
    /// clamped between <see cref="FreezeAfterSeconds"/> and <see cref="MaxSlideHoldSeconds"/>.</summary>
    internal static double SlideHoldSeconds(double slideAcceleration) =>
        slideAcceleration > 0
            ? System.Math.Clamp(System.Math.Sqrt(1 / slideAcceleration),
                FreezeAfterSeconds, MaxSlideHoldSeconds)
            : FreezeAfterSeconds;

    /// <summary>
    /// The rest verdict when terrain alone holds: the topple timescale must stay within
    /// <see cref="GroundHoldMaxToppleSeconds"/>.
    /// </summary>
    internal static bool GroundHoldProvesRest(WorldState world, Vessel vessel) =>
        SurfaceContactResolver.ToppleTimescaleSquared(world, vessel)
            <= GroundHoldMaxToppleSeconds * GroundHoldMaxToppleSeconds;

    /// <summary>
    /// Hull support first, then the surface test.
    /// </summary>
    public static bool HasSupport(
        WorldState world, Vessel vessel, double surfaceMargin)
    {
        OrbitalContactResolver.RestingSupport hull;
        using (HostProfile.Measure("Sleep.HullSupport"))
        {
            hull = OrbitalContactResolver.GetRestingSupport(
                world, vessel, StackSupportMargin);
        }
        if (hull.PreventsRest)
            return OrbitalContactResolver.IsPropped(
                world, vessel, StackSupportMargin);
        if (hull.HasContact) return true;
        using (HostProfile.Measure("Sleep.OnSurface"))
            return IsOnSurface(world, vessel, surfaceMargin);
    }

    /// <summary>Whether the vessel is within the margin of the ground below it.</summary>
    public static bool IsOnSurface(WorldState world, Vessel v, double marginMetres = SurfaceFreezeMargin)
    {
        // Uncacheable vessels and bodies with water are always recomputed. Otherwise the result is
        // memoised per margin on the vessel and reset when its inputs no longer match.
        if (!SupportPose.CanCache(v) || v.PrimaryBody.Water != null)
            return ComputeIsOnSurface(world, v, marginMetres);

        var memo = (v.SurfaceContactWork ??= new()).OnSurface;
        if (!memo.Matches(world, v)) memo.Reset(world, v);
        if (memo.TryGet(marginMetres, out bool cached)) return cached;
        bool result = ComputeIsOnSurface(world, v, marginMetres);
        memo.Add(marginMetres, result);
        return result;
    }

    /// <summary>
    /// Clearance is checked along the polar angle of the position. When that fails, touching
    /// material ground within min(margin, 0.1) also counts.
    /// </summary>
    private static bool ComputeIsOnSurface(WorldState world, Vessel v, double marginMetres)
    {
        var p = v.State.Position;
        double r = p.Length;
        if (r <= MinimumSupportRadius || !double.IsFinite(r)) return false;
        double angle = System.Math.Atan2(p.Y, p.X);

        if (SurfaceContactResolver.SupportClearance(world, v, angle, r) <= marginMetres) return true;

        return SurfaceContactResolver.TouchesMaterialGround(v,
            System.Math.Min(marginMetres, MaterialGroundTouchMetres));
    }

    /// <summary>
    /// Leaves SleepingOnVessel and SleepSupportChecked to the caller.
    /// </summary>
    private static void Freeze(Vessel v)
    {
        v.Sleeping = true;
        v.RestHeld = false;
        v.Rails = null;
        v.State.Velocity = Vec2D.Zero;
        v.State.AngularVelocity = 0;
        v.RestWaveHeightMetres = double.NaN;
    }

    /// <summary>Invoked with each vessel as it wakes, when set.</summary>
    [ThreadStatic] internal static Action<Vessel>? DebugWake;

    private static void Wake(Vessel v)
    {
        // The hook sees the vessel before any sleep state is cleared.
        DebugWake?.Invoke(v);
        v.Sleeping = false;
        v.RestHeld = false;
        v.SleepingOnVessel = false;
        v.SleepSupportChecked = false;
        v.Rails = null;
        v.RestWaveHeightMetres = double.NaN;
    }

    /// <summary>
    /// What still-enough dwell may freeze a body onto.
    /// </summary>
    private enum SupportKind { None, Surface, VesselStack, Propped, TerrainPropped, GroundHeld }
}
