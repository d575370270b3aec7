using System;
using System.Collections.Generic;
using GarleZa.Core.Bodies;
using GarleZa.Core.Bodies.Structures;
using GarleZa.Core.Maths;
using GarleZa.Core.Orbit;
using GarleZa.Core.Missions;

namespace GarleZa.Core.Sim;

/// <summary>
/// Tracks per-vessel flight milestones (launch, sphere-of-influence changes,
/// orbit reached, landing, reentry) and appends them to the vessel's
/// <see cref="Vessel.FlightLog"/> and as toast <see cref="SimEvent"/>s.
/// </summary>
/// <remarks>
/// Derived state lives in <see cref="Tracker"/>, keyed by
/// <see cref="Vessel.Id"/>. The dictionary is deliberately NOT part of save
/// data: a fresh one is seeded by <see cref="Reset"/> straight from the loaded
/// flight state, which keeps a reload from firing a burst of milestone lines.
/// </remarks>
public sealed class FlightLogRecorder
{
    /// <summary>
    /// Stamped into every vessel's TrackerLink; a link whose stamp differs is ignored and the
    /// dictionary is consulted instead. It must be bumped whenever a tracker is removed, or a stale
    /// link would keep feeding a dropped tracker.
    /// </summary>
    private int _trackerGeneration;
    /// <summary>
    /// Per-tick cache of the surface ceiling for the last body seen. It is nulled at the start of
    /// every Tick and Reset so the structure deck heights are read afresh.
    /// </summary>
    private CelestialBody? _ceilingBody;
    private double _ceiling;

    internal void Clear()
    {
        // Bumping the generation invalidates every vessel's cached tracker link.
        _trackers.Clear();
        _trackerGeneration++;
    }

    /// <summary>Cap per vessel; the oldest entries are dropped first.</summary>
    public const int MaxEntriesPerVessel = 400;

    // Peak part temperature (see VesselState.PartTemperatureK) a craft must
    // climb above to count as having "survived reentry", rather than merely
    // skimming the upper atmosphere.
    private const double ReentryHotThresholdK = 700d;
    // A landmark counts as the touchdown site (rather than merely somewhere
    // in the region) only within this arc distance.
    private const double LandmarkMatchMinMetres = 150d;
    // Landing and lift-off hysteresis, deliberately asymmetrical so jitter
    // can't double-log: landing sticks once unambiguous ground contact is
    // established; lift-off only commits once the craft has demonstrably
    // left the ground.
    private const double LandedAltitudeMetres = 1.0;
    // Speed below which a craft in ground contact counts as landed.
    private const double LandedSpeedMetresPerSec = 1.5;
    /// <summary>
    /// Lift-off needs this much ground clearance and also this much radial climb above the last
    /// ground-contact radius.
    /// </summary>
    private const double LiftoffCommitMetres = 50.0;
    /// <summary>
    /// Real-scale values in ascending order; they are multiplied by the body's LengthFactor before
    /// use, and QuietFor relies on the largest one.
    /// </summary>
    private static readonly double[] HeightMilestonesMetres =
        { 1_000, 5_000, 10_000, 25_000, 50_000, 100_000 };

    private readonly Dictionary<string, Tracker> _trackers = new();

    /// <summary>
    /// Forget cached derivation and quietly re-seed every vessel from its
    /// current flight state.
    /// </summary>
    public void Reset(WorldState state)
    {
        // Seeding creates trackers that already match the loaded state, so nothing is logged for
        // transitions that happened before the load.
        Clear();
        _ceilingBody = null;
        foreach (Vessel vessel in state.Vessels)
        {
            if (vessel.Kind == VesselKind.Player && !state.Galaxy.IsInterstellar(vessel.Id))
                TrackVessel(state, vessel);
        }
    }

    /// <summary>
    /// Log events drained from <see cref="WorldState.SimEvents"/> plus
    /// newly-derived milestones. Call once per simulation tick, before the
    /// tick's events are cleared.
    /// </summary>
    public void Tick(WorldState state)
    {
        Tick(state, null);
    }

    internal void Tick(WorldState state, DormantOrbits? dormant)
    {
        DrainEvents(state);
        // Each tick starts with the ceiling unknown, so it is recomputed for the first vessel
        // around each body.
        _ceilingBody = null;

        // Incremented before any skip, so the index always equals the vessel's position in
        // state.Vessels, which is what Skips expects.
        int rosterIndex = -1;
        foreach (Vessel vessel in state.Vessels)
        {
            rosterIndex++;
            // Vessels the dormancy cache marks as skippable are left alone.
            if (dormant?.Skips(rosterIndex) == true) continue;
            // Only ordinary vessels are tracked; interstellar craft drop their
            // tracker instead.
            if (vessel.Kind != VesselKind.Player) continue;

            if (state.Galaxy.IsInterstellar(vessel.Id))
            {
                // Bump only when a tracker was actually removed, so other vessels' cached links
                // stay usable.
                if (_trackers.Remove(vessel.Id))
                    _trackerGeneration++;
                continue;
            }
            TrackVessel(state, vessel);
        }

        // Drop trackers for vessels that are gone.
        if (_trackers.Count > state.Vessels.Count * 2)
            PruneTrackers(state);
    }

    /// <summary>
    /// True when <see cref="Tick"/> would leave <paramref name="vessel"/>
    /// untouched. That holds only while its tracker already agrees with the
    /// physics: no transition can fire and the shared counters have nothing
    /// to advance. A vessel without a tracker, or whose tracker does not yet
    /// agree, yields false and runs the full tick.
    /// </summary>
    internal bool QuietFor(WorldState state, Vessel vessel)
    {
        // The quiet contract must hold for every kind Tick ignores.
        if (vessel.Kind != VesselKind.Player) return true;
        // Tick would drop this vessel's tracker and bump the generation, so it is not quiet.
        if (state.Galaxy.IsInterstellar(vessel.Id)) return false;
        TrackerLink? binding = vessel.Caches?.FlightLog;
        Tracker? tracker = binding is not null
            && ReferenceEquals(binding.Owner, this)
            && binding.Generation == _trackerGeneration
                ? (Tracker?)binding.Tracker
                : null;
        if (tracker is null
            && !_trackers.TryGetValue(vessel.Id, out tracker))
            return false;

        // Each condition marks state that Tick would still advance: a body change, ground-contact
        // radius updates while landed, a pending lift-off, reentry peak tracking, or an atmosphere
        // change.
        CelestialBody body = vessel.PrimaryBody;
        if (body.Id != tracker.PrimaryId || tracker.Landed
            || tracker.PendingLiftoff || tracker.ReentryArmed
            || tracker.ReentryMaxTempK != 0
            || tracker.Atmo != AtmoState.Outside)
            return false;
        if (OrbitStateOf(state, vessel, body) != tracker.Orbit)
            return false;
        if (AtmoStateOf(body.AtmosphereAltitudeAt(vessel.State.Position), body) != tracker.Atmo)
            return false;
        // On Earth a height record can still fire until MaxHeight has passed the highest scaled
        // milestone. With a LengthFactor of 0.1 the bar is 10 000 m.
        if (body.Id == "earth")
        {
            double milestone = 0;
            foreach (double metres in HeightMilestonesMetres)
                milestone = Math.Max(
                    milestone, metres * body.SystemScale.LengthFactor);
            // Written as a negated >= so that a NaN MaxHeight also counts as not quiet.
            if (!(tracker.MaxHeight >= milestone)) return false;
        }
        return true;
    }

    /// <summary>Append directly, for callers outside the recorder.</summary>
    public static void Append(
        WorldState state, Vessel vessel, string text,
        FlightLogCategory category, bool toast = true, double? simTime = null,
        bool isLanding = false)
    {
        List<FlightLogEntry> log = vessel.FlightLog;
        log.Add(new FlightLogEntry
        {
            SimTime = simTime ?? state.SimTime,
            Text = text,
            Category = category
        });
        // The newest entry is kept. With 401 entries, RemoveRange(0, 1) drops only the oldest one.
        if (log.Count > MaxEntriesPerVessel)
            log.RemoveRange(0, log.Count - MaxEntriesPerVessel);

        // Only the active vessel raises a notice; other vessels are logged silently.
        if (toast && vessel.Id == state.ActiveVesselId)
        {
            state.SimEvents.Add(new FlightMilestoneEvent
            {
                Text = text,
                Category = category,
                WasActive = true,
                IsLanding = isLanding
            });
        }
    }

    /// <summary>
    /// Reads the events without consuming them. Every append here passes toast: false, so nothing
    /// is added to SimEvents while this loop enumerates it.
    /// </summary>
    private void DrainEvents(WorldState state)
    {
        foreach (SimEvent ev in state.SimEvents)
        {
            switch (ev)
            {
                case StageSeparatedEvent s:
                    AppendById(state, s.OriginVesselId, Loc.T("Stage separated"), FlightLogCategory.Action);
                    break;
                case FairingJettisonedEvent f:
                    AppendById(state, f.OriginVesselId, Loc.T("Fairing jettisoned"), FlightLogCategory.Action);
                    break;
                case CargoBayToggledEvent c:
                    AppendById(state, c.OriginVesselId,
                        c.Opening ? Loc.T("Cargo bay opened") : Loc.T("Cargo bay closed"),
                        FlightLogCategory.Action);
                    break;
                case ParachuteDeployedEvent p:
                    AppendById(state, p.VesselId,
                        p.FullDeploy ? Loc.T("Parachute fully open") : Loc.T("Parachute deployed"),
                        FlightLogCategory.Action);
                    break;
                case ParachuteCutEvent pc:
                    AppendById(state, pc.VesselId, Loc.T("Parachute cut"), FlightLogCategory.Action);
                    break;
                case UndockedEvent u:
                    AppendById(state, u.SourceVesselId, Loc.T("Undocked"), FlightLogCategory.Action);
                    break;
                case SplashdownEvent sp:
                {
                    Vessel? v = state.ById(sp.VesselId);
                    if (v == null) break;
                    CelestialBody? b = state.SolarSystem.TryById(sp.BodyId);
                    // Falls back to the raw body id when the body can't be found.
                    string fmt = Loc.F<string>("Splashed down on {0}", Loc.T(b?.DisplayName ?? sp.BodyId));
                    Append(state, v, fmt, FlightLogCategory.Milestone, toast: false);
                    break;
                }
                case PartsCrushedEvent pc:
                {
                    // Counted as blast damage when it is flagged as such or when there is no
                    // positive impact speed to report.
                    bool blast = pc.Blast || pc.ImpactSpeed <= 0;
                    string text = pc.PartCount == 1
                        ? blast ? Loc.T("Part broke off") : Loc.T("Part broke off on impact")
                        : blast ? Loc.F<int>("{0} parts broke off", pc.PartCount)
                                : Loc.F<int>("{0} parts broke off on impact", pc.PartCount);
                    AppendById(state, pc.VesselId, text, FlightLogCategory.Loss);
                    break;
                }
                case VesselSignalLostEvent sl:
                    // A lost crew still reports its own death (below); the
                    // generic line would announce a loss the player already
                    // knows about differently.
                    if (sl.Cause is AstronautDied) break;
                    AppendById(state, sl.VesselId,
                        Loc.F<string>("Signal lost: {0}", SignalLossText.Describe(sl.Cause)),
                        FlightLogCategory.Loss);
                    break;
                // The guard keeps ActiveVessel from being read when the roster is empty.
                case MissionCompletedEvent mc when state.Vessels.Count > 0:
                    Append(state, state.ActiveVessel,
                        Loc.F<string>("Mission complete: {0}", Loc.T(mc.Title)),
                        FlightLogCategory.Milestone, toast: false);
                    break;
                case MissionBonusCompletedEvent mb when state.Vessels.Count > 0:
                    Append(state, state.ActiveVessel,
                        Loc.F<string>("Mission bonus: {0}", Loc.T(mb.BonusLabel)),
                        FlightLogCategory.Milestone, toast: false);
                    break;
                case EvaExitedEvent x:
                {
                    // One leg, one line, on both ends: the departed parent
                    // (where that leg ended for it) and the new astronaut's
                    // own, which otherwise reads as an unexplained spawn.
                    string line = Loc.F<string>("{0} began EVA", x.CrewName);
                    AppendById(state, x.SourceVesselId, line, FlightLogCategory.Action);
                    AppendById(state, x.AstronautVesselId, line, FlightLogCategory.Action);
                    break;
                }
                case EvaBoardedEvent b:
                    AppendById(state, b.TargetVesselId,
                        Loc.F<string>("{0} boarded", b.CrewName), FlightLogCategory.Action);
                    break;
                case CrewDiedEvent d:
                    AppendById(state, d.VesselId,
                        Loc.F<string, string>("{0} died: {1}", d.CrewName, Loc.T(d.Cause)),
                        FlightLogCategory.Loss);
                    break;
                case FlagPlantedEvent f when state.Vessels.Count > 0:
                    Append(state, state.ActiveVessel,
                        Loc.F<string>("Planted {0}", f.FlagName),
                        FlightLogCategory.Milestone, toast: false);
                    break;
            }
        }
    }

    /// <summary>
    /// Events for vessels that no longer exist are dropped without any error.
    /// </summary>
    private static void AppendById(WorldState state, string vesselId, string text, FlightLogCategory category)
    {
        Vessel? vessel = state.ById(vesselId);
        if (vessel != null) Append(state, vessel, text, category, toast: false);
    }

    /// <summary>
    /// Order matters: the SOI, landing, lift-off, orbit, atmosphere, height and reentry steps all
    /// compare against the tracker's previous values, and tracker.Atmo is updated only at the very
    /// end.
    /// </summary>
    private void TrackVessel(WorldState state, Vessel vessel)
    {
        CelestialBody body = vessel.PrimaryBody;
        Vec2D pos = vessel.State.Position;
        double dist = pos.Length;
        // A zero or non-finite radius gives no usable direction or altitude, so the vessel is left
        // untouched this tick.
        if (dist <= 0 || !double.IsFinite(dist))
            return;

        double height = body.ReadoutAltitudeAt(pos);
        // Ground clearance is measured from the craft's contact point, not
        // its centre, so subtract its effective contact half-height.
        double contactHalf = SurfaceContactResolver.EffectiveContactHalfHeight(vessel);
        // The ceiling is the highest terrain radius plus the tallest structure deck. The fast-path
        // clearance measured against it is never more than the true clearance, and it is used only
        // when it already exceeds the lift-off threshold, so it can neither report a landing nor
        // block a lift-off.
        if (!ReferenceEquals(body, _ceilingBody))
        {
            _ceilingBody = body;
            _ceiling = body.MaxSurfaceRadiusUpperBound
                + SurfaceContactResolver.MaxStructureDeckTop(state, body);
        }
        // A vessel well above the entire terrain bound cannot touch the
        // surface, so the terrain-field search is unnecessary.
        double ground = !SimFastPaths.Disabled && dist > _ceiling + 1_000.0
            && dist - _ceiling - contactHalf > LiftoffCommitMetres
            ? dist - _ceiling - contactHalf
            : GroundAltitudeAt(state, body, pos) - contactHalf;

        // Both low clearance and low speed are needed, so a fast skim close to the ground is not a
        // landing.
        bool landed = ground <= LandedAltitudeMetres &&
                      vessel.State.Velocity.Length < LandedSpeedMetresPerSec;
        // A landed craft has no orbit class; this also covers a vessel parked
        // at rest on the surface from its very first recorded tick.
        OrbitState orbit = landed ? OrbitState.None : OrbitStateOf(state, vessel, body);
        AtmoState atmo = AtmoStateOf(body.AtmosphereAltitudeAt(pos), body);

        // A cached link is used only when it belongs to this recorder and to the current
        // generation. SimFastPaths.Disabled forces the dictionary lookup.
        TrackerLink? binding = vessel.Caches?.FlightLog;
        Tracker? tracker = !SimFastPaths.Disabled && binding is not null
            && ReferenceEquals(binding.Owner, this)
            && binding.Generation == _trackerGeneration
                ? (Tracker?)binding.Tracker
                : null;
        // On a dictionary hit the link is rewritten, creating the caches if needed, so later ticks
        // can skip the lookup.
        if (tracker == null && _trackers.TryGetValue(vessel.Id, out Tracker? existing))
        {
            tracker = existing;
            if (binding is null)
            {
                VesselCaches caches = vessel.Caches ??= new VesselCaches();
                binding = caches.FlightLog = new TrackerLink();
            }
            binding.Owner = this;
            binding.Generation = _trackerGeneration;
            binding.Tracker = existing;
        }
        if (tracker == null)
        {
            // First sighting: the tracker is seeded from the current state and nothing is logged.
            // Its link is written on the next tick through the dictionary path.
            _trackers[vessel.Id] = new Tracker
            {
                Orbit = orbit,
                OrbitOld = orbit,
                Atmo = atmo,
                PrimaryId = body.Id,
                Landed = landed,
                LiftoffCommitted = !landed,
                GroundRadius = dist,
                GroundSimTime = state.SimTime,
                MaxHeight = height,
                ReentryArmed = atmo != AtmoState.Outside && !landed
                               && pos.Dot(vessel.State.Velocity) < 0
            };
            // A craft first seen airborne has left the ground already.
            if (!landed)
                vessel.HasFlown = true;
            return;
        }

        // A move to a child of the previous body counts as an entry; every other change counts as
        // an escape from the previous body.
        if (body.Id != tracker.PrimaryId)
        {
            CelestialBody? previous = state.SolarSystem.TryById(tracker.PrimaryId);
            bool entered = ReferenceEquals(body.Parent, previous);
            string fmt = entered
                ? Loc.F<string>("Entered {0}'s sphere of influence", Loc.T(body.DisplayName))
                : Loc.F<string>("Escaped {0}'s sphere of influence", Loc.T(previous?.DisplayName ?? tracker.PrimaryId));
            Append(state, vessel, fmt, FlightLogCategory.Milestone);
            tracker.PrimaryId = body.Id;
            // Height records restart from the current height on the new body.
            tracker.MaxHeight = height;
            tracker.Landed = landed;
            tracker.PendingLiftoff = false;
            tracker.LiftoffCommitted = !landed;
        }

        // Remember the latest ground-contact radius and time; lift-off is
        // measured from and dated to them.
        if (ground <= LandedAltitudeMetres)
        {
            tracker.GroundRadius = dist;
            tracker.GroundSimTime = state.SimTime;
        }

        // A transition to landed is logged only after a committed lift-off. A transition to
        // airborne just arms the pending lift-off.
        if (landed != tracker.Landed)
        {
            if (landed)
            {
                // A pad launch first rests on the ground without having
                // flown. Only after the climb commit below has proven
                // lift-off is this actually a landing; a rejected pad wobble
                // does not invent either a departure or another landing.
                if (tracker.LiftoffCommitted)
                {
                    string? site = NearestLandmark(state, vessel, body);
                    // No naming when nothing real is near the landing site.
                    string fmt = site is not null
                        ? Loc.F<string, string>("Landed on {0} at {1}", Loc.T(body.DisplayName), Loc.T(site))
                        : Loc.F<string>("Landed on {0}", Loc.T(body.DisplayName));
                    Append(state, vessel, fmt, FlightLogCategory.Milestone, isLanding: true);
                }
                tracker.LiftoffCommitted = false;
                tracker.PendingLiftoff = false;
            }
            else
            {
                // On lift-off, defer until the craft has actually climbed
                // clear (ground check below), so a brief blip off the
                // surface doesn't log a spurious "Lifted off".
                tracker.PendingLiftoff = true;
            }
            tracker.Landed = landed;
        }
        // Example: for a last contact at radius 6 371 000 m, dist must reach 6 371 050 m.
        if (tracker.PendingLiftoff && !landed && ground >= LiftoffCommitMetres)
        {
            double fromGround = dist - tracker.GroundRadius;
            if (fromGround >= LiftoffCommitMetres)
            {
                vessel.HasFlown = true;
                Append(state, vessel, Loc.F<string>("Lifted off from {0}", Loc.T(body.DisplayName)),
                    FlightLogCategory.Milestone, simTime: tracker.GroundSimTime);
                tracker.PendingLiftoff = false;
                tracker.LiftoffCommitted = true;
                // Resetting the maximum lets each new flight from the ground log its height
                // records again.
                tracker.MaxHeight = height;
            }
        }

        // LogOrbitTransition reads the old class, so the tracker is updated only afterwards.
        // OrbitOld keeps the class held before that, which separates a capture from a descent.
        if (orbit != tracker.Orbit)
        {
            LogOrbitTransition(state, vessel, body, orbit, tracker);
            tracker.OrbitOld = tracker.Orbit;
            tracker.Orbit = orbit;
        }

        // This compares against the previous Atmo, which TrackReentry also still needs;
        // tracker.Atmo is updated only after both.
        LogAtmoTransition(state, vessel, body, atmo, tracker);

        TrackHeightMilestones(state, vessel, body, height, tracker);

        TrackReentry(state, vessel, body, atmo, landed, tracker);

        tracker.Atmo = atmo;
    }

    private static void LogOrbitTransition(
        WorldState state, Vessel vessel, CelestialBody body, OrbitState next, Tracker t)
    {
        string name = Loc.T(body.DisplayName);
        switch (next)
        {
            // Only these transitions are logged; any other change of class, such as into Sub or
            // Esc, is recorded silently.
            case OrbitState.Low when t.Orbit == OrbitState.Sub:
                Append(state, vessel, Loc.F<string>("Reached low {0} orbit", name),
                    FlightLogCategory.Milestone);
                break;
            case OrbitState.Low when t.Orbit == OrbitState.Trans:
                Append(state, vessel,
                    t.OrbitOld == OrbitState.Esc
                        ? Loc.F<string>("Captured into low {0} orbit", name)
                        : Loc.F<string>("Descended to low {0} orbit", name),
                    FlightLogCategory.Milestone);
                break;
            case OrbitState.High when t.Orbit == OrbitState.Trans:
                Append(state, vessel, Loc.F<string>("Reached high {0} orbit", name),
                    FlightLogCategory.Milestone);
                break;
            case OrbitState.High when t.Orbit == OrbitState.Esc:
                Append(state, vessel, Loc.F<string>("Captured into high {0} orbit", name),
                    FlightLogCategory.Milestone);
                break;
        }
    }

    private static void LogAtmoTransition(
        WorldState state, Vessel vessel, CelestialBody body, AtmoState next, Tracker t)
    {
        if (next == t.Atmo) return;
        string name = Loc.T(body.DisplayName);
        switch (next)
        {
            // Only adjacent steps are logged. A jump from Lower straight to Outside in one tick
            // logs nothing.
            case AtmoState.Upper when t.Atmo == AtmoState.Outside:
                Append(state, vessel, Loc.F<string>("Entered {0}'s upper atmosphere", name),
                    FlightLogCategory.Caution);
                break;
            case AtmoState.Lower when t.Atmo == AtmoState.Upper:
                Append(state, vessel, Loc.F<string>("Entered {0}'s lower atmosphere", name),
                    FlightLogCategory.Caution);
                break;
            case AtmoState.Upper when t.Atmo == AtmoState.Lower:
                Append(state, vessel, Loc.F<string>("Left {0}'s lower atmosphere", name),
                    FlightLogCategory.Milestone);
                break;
            case AtmoState.Outside when t.Atmo == AtmoState.Upper:
                Append(state, vessel,
                    body.Id == "earth"
                        ? KarmanLineText(body)
                        : Loc.F<string>("Left {0}'s atmosphere", name),
                    FlightLogCategory.Milestone);
                break;
        }
    }

    private static void TrackHeightMilestones(
        WorldState state, Vessel vessel, CelestialBody body, double height, Tracker t)
    {
        // Height records are logged only on Earth, and only once per tracked
        // rise (tracker.MaxHeight only ever increases).
        bool earth = body.Id == "earth";
        if (!earth)
        {
            // The running maximum must still track every body.
            t.MaxHeight = Math.Max(t.MaxHeight, height);
            return;
        }
        // Every milestone crossed in one tick is logged, in ascending order. At a LengthFactor of
        // 1, a rise from 800 m to 12 000 m logs 1, 5 and 10 km.
        foreach (double metres in HeightMilestonesMetres)
        {
            // Compare against the SCALED milestone height, never the raw
            // constant: a scaled system is not 1:1.
            double milestone = metres * body.SystemScale.LengthFactor;
            if (t.MaxHeight < milestone && height >= milestone)
            {
                string text = body.SystemScale == SolarSystemScale.Full
                    ? Loc.F<double>("Reached {0:0} km", metres / 1_000.0)
                    : Loc.F<string, string>(
                        "Reached {0} ({1} at 1:1)",
                        MissionScaleText.FormatDistance(milestone),
                        MissionScaleText.FormatDistance(metres));
                Append(state, vessel, text, FlightLogCategory.Milestone);
            }
        }
        t.MaxHeight = Math.Max(t.MaxHeight, height);
    }

    private static string KarmanLineText(CelestialBody body)
    {
        if (body.SystemScale == SolarSystemScale.Full)
            return Loc.T("Passed the Kármán line");
        // Example: a scaled top of 10 000 m with a height factor of 0.1 is reported as 100 000 m
        // at 1:1.
        double scaled = body.AtmosphereTopAltitude;
        double real = scaled / body.AtmosphereHeightFactor;
        return Loc.F<string, string>(
            "Passed the scaled Kármán boundary ({0} scaled; {1} at 1:1)",
            MissionScaleText.FormatDistance(scaled),
            MissionScaleText.FormatDistance(real));
    }

    private static void TrackReentry(
        WorldState state, Vessel vessel, CelestialBody body, AtmoState atmo, bool landed, Tracker t)
    {
        // While inside the atmosphere and airborne, the pass is armed only on entry from Outside.
        // The peak temperature is tracked even on ascent, but it counts only if armed. An empty
        // temperature map leaves the peak at 0.
        if (atmo != AtmoState.Outside && !landed)
        {
            if (t.Atmo == AtmoState.Outside) t.ReentryArmed = true;
            double peak = 0;
            foreach (double v in vessel.State.PartTemperatureK.Values)
                if (v > peak) peak = v;
            if (peak > t.ReentryMaxTempK) t.ReentryMaxTempK = peak;
            return;
        }

        // Back out (landed, or rose back above the atmosphere): only a
        // genuinely hot pass counts as survived reentry.
        if (t.ReentryArmed && t.ReentryMaxTempK > ReentryHotThresholdK)
        {
            // Kelvin to Celsius; the 700 K threshold is about 427 °C.
            Append(state, vessel,
                Loc.F<double>("Survived reentry ({0:0} °C)", t.ReentryMaxTempK - 273.15),
                FlightLogCategory.Milestone);
        }
        // Cleared on every tick spent outside or landed, so each pass starts fresh.
        t.ReentryArmed = false;
        t.ReentryMaxTempK = 0;
    }

    private static OrbitState OrbitStateOf(WorldState state, Vessel vessel, CelestialBody body)
    {
        double mu = state.EffectiveMu(body);
        bool elliptic;
        double periapsis, apoapsis;
        // Rails elements are trusted only if they orbit this body with exactly the same mu;
        // otherwise the state vector is fitted instead, and a failed fit yields None.
        if (vessel.Rails is { } rails
            && ReferenceEquals(rails.Parent, body)
            && rails.Elements.Mu == mu)
        {
            var elements = rails.Elements;
            elliptic = elements.IsElliptic;
            periapsis = elements.PeriapsisRadius;
            apoapsis = elements.ApoapsisRadius;
        }
        else if (OrbitSolver.FitStateVector(
            vessel.State.Position, vessel.State.Velocity, mu) is { } fit)
        {
            elliptic = fit.IsElliptic;
            periapsis = fit.PeriapsisRadius;
            apoapsis = fit.ApoapsisRadius;
        }
        else
        {
            return OrbitState.None;
        }

        // Non-elliptic orbits, and orbits whose apoapsis lies beyond the SOI, count as escaping.
        if (!elliptic || apoapsis > body.SoiRadius)
            return OrbitState.Esc;

        // Example: radius 600 000 m and atmosphere top 70 000 m give minOrbit 670 000. Sub is
        // below that, High is above 1 675 000, Trans is an apoapsis above 1 005 000, and anything
        // else is Low.
        double minOrbit = MinOrbitRadius(body);
        if (periapsis < minOrbit) return OrbitState.Sub;
        if (periapsis > minOrbit * 2.5) return OrbitState.High;
        // A low periapsis with a far apoapsis is a transfer orbit.
        if (apoapsis > minOrbit * 1.5) return OrbitState.Trans;
        return OrbitState.Low;
    }

    /// <summary>
    /// An airless body still gets a margin of 2 % of its radius, e.g. 4 000 m for a 200 000 m
    /// radius.
    /// </summary>
    private static double MinOrbitRadius(CelestialBody body) =>
        body.Radius + Math.Max(body.AtmosphereTopAltitude, body.Radius * 0.02);

    private static AtmoState AtmoStateOf(double height, CelestialBody body)
    {
        double top = body.AtmosphereTopAltitude;
        // A body without an atmosphere is always Outside. Upper is the top half, so with a 70 000
        // m top it lies above 35 000 m.
        if (top <= 0 || height > top) return AtmoState.Outside;
        return height > top * 0.5 ? AtmoState.Upper : AtmoState.Lower;
    }

    private static double GroundAltitudeAt(WorldState state, CelestialBody body, Vec2D pos)
    {
        double groundLevel = body.SurfaceAltitudeAt(pos);
        double radius = pos.Length;
        // A structure deck below the craft counts as ground when it is nearer than the terrain, so
        // touching down on a raised platform counts as landed.
        if (SurfaceContactResolver.StructureDeckRadiusAt(state, body, Math.Atan2(pos.Y, pos.X)) is { } deck
            && deck < radius)
            groundLevel = Math.Min(groundLevel, radius - deck);
        return groundLevel;
    }

    /// <summary>
    /// The nearest platform, site, ruin or other structure to a surface
    /// position, or null if nothing is close enough to credit a landing to.
    /// </summary>
    private static string? NearestLandmark(WorldState state, Vessel vessel, CelestialBody body)
    {
        Vec2D pos = vessel.State.Position;
        double angle = Math.Atan2(pos.Y, pos.X);
        string? best = null;
        double bestWidth = double.PositiveInfinity;

        foreach (StructureDef s in state.Structures.ByBody(body.Id))
        {
            // Arc separation between the two surface points.
            double separation = Math.Abs(WrapPi(s.Angle - angle)) * body.Radius;
            // The site's width, or LandmarkMatchMinMetres if that is larger,
            // bounds how far away a landing is still credited to it.
            double matchBound = Math.Max(s.Width, LandmarkMatchMinMetres);
            // The strict < keeps the first structure on an exact tie; bestWidth holds the
            // separation, not a width.
            if (separation <= matchBound && separation < bestWidth)
            {
                bestWidth = separation;
                best = s.Name;
            }
        }

        return best;
    }

    private static double WrapPi(double angle)
    {
        // C#'s % keeps the dividend's sign, so x lies in (-2π, 2π) before folding. Example: 3π/2
        // becomes -π/2.
        double x = angle % (2 * Math.PI);
        if (x > Math.PI) x -= 2 * Math.PI;
        if (x < -Math.PI) x += 2 * Math.PI;
        return x;
    }

    /// <summary>
    /// Runs only when the trackers outnumber twice the vessels, so stale entries can linger until
    /// then.
    /// </summary>
    private void PruneTrackers(WorldState state)
    {
        var alive = new HashSet<string>();
        foreach (Vessel v in state.Vessels) alive.Add(v.Id);
        var stale = new List<string>();
        foreach (string id in _trackers.Keys)
            if (!alive.Contains(id)) stale.Add(id);
        foreach (string id in stale) _trackers.Remove(id);
        if (stale.Count > 0)
            _trackerGeneration++;
    }

    private sealed class Tracker
    {
        /// <summary>
        /// OrbitOld is the class held before the current Orbit.
        /// </summary>
        public OrbitState Orbit, OrbitOld = OrbitState.None;
        public AtmoState Atmo;
        public string PrimaryId = "";
        public bool Landed;
        public bool LiftoffCommitted;
        public bool PendingLiftoff;
        public double GroundRadius;
        public double GroundSimTime;
        public double MaxHeight;
        public double ReentryMaxTempK;
        public bool ReentryArmed;
    }

    internal sealed class TrackerLink
    {
        public FlightLogRecorder? Owner;
        public int Generation;
        /// <summary>
        /// Typed as object because this internal class cannot expose the private Tracker type.
        /// </summary>
        public object? Tracker;
    }

    private enum AtmoState { Lower, Upper, Outside }

    private enum OrbitState { None, Sub, Low, Trans, High, Esc }
}
