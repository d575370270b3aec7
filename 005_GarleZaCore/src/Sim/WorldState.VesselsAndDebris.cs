using GarleZa.Core.Bodies;
using GarleZa.Core.Bodies.Structures;
using GarleZa.Core.Galaxy;
using GarleZa.Core.Maths;
using GarleZa.Core.Orbit;
using GarleZa.Core.Colony;
using GarleZa.Core.Rocket;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace GarleZa.Core.Sim;

public sealed partial class WorldState
{
    /// <summary>Retire to the home system and its present, for a craft that has survived an arrival.</summary>
    public bool ReturnToHomeSystem()
    {
        bool deepSpace = Galaxy.InterstellarVessels.Count > 0;
        string home = Galaxy.HomeSystemId;
        // Already home with no crossing loaded needs no work.
        if (!deepSpace && Galaxy.CurrentSystemId == home)
            return true;
        // Only a home of "sol" needs a dormant record. Any other home without one is built fresh
        // from the catalog.
        if (home == "sol" && !Galaxy.DormantSystems.ContainsKey(home))
            return false;
        StarSystemDef destination = GalacticCatalog.Default.TryById(home);
        if (destination is null)
            return false;
        PutAwayLoaded();
        LoadStarSystem(destination);
        ActiveVesselId = "";
        _lastResolvedActive = null;
        Navigation.SetTargetBody(null);
        LoadedSystemChanged?.Invoke();
        return true;
    }

    /// <summary>Select an archived unmanned craft and, only when needed, recall its named system.</summary>
    public bool SwitchToArchivedVessel(string vesselId)
    {
        if (!CanSwitchToArchivedVessel(vesselId, out _, out StarSystemDef destination))
            return false;

        PutAwayLoaded();
        LoadStarSystem(destination);
        ActiveVesselId = vesselId;
        _lastResolvedActive = null;
        Navigation.SetStellarTarget(null);
        Navigation.SetTargetBody(null);
        LoadedSystemChanged?.Invoke();
        // False means the vessel is missing after catch-up. The system switch has still happened
        // and is not undone.
        return ById(vesselId) is not null;
    }

    public bool CanSwitchToArchivedVessel(string vesselId, [NotNullWhen(true)] out Vessel waiting, [NotNullWhen(true)] out StarSystemDef destination)
    {
        waiting = null;
        destination = null;
        Vessel candidate = ArchivedVesselById(vesselId, out string sourceSystemId);
        if (candidate is null || !VesselKindPolicy.CanWatch(candidate))
            return false;
        StarSystemDef resolvedDestination = GalacticCatalog.Default.TryById(sourceSystemId);
        if (resolvedDestination is null)
            return false;
        waiting = candidate;
        destination = resolvedDestination;
        return true;
    }

    public Vessel ArchivedVesselById(string vesselId, out string systemId)
    {
        // The current system's archive is searched only while deep space is loaded.
        bool deepSpace = Galaxy.InterstellarVessels.Count > 0;
        foreach (var (archivedSystemId, archived) in Galaxy.DormantSystems)
        {
            // The first match in dictionary order is returned. When nothing matches, the system id
            // is an empty string.
            if (archivedSystemId == Galaxy.CurrentSystemId && !deepSpace)
                continue;
            foreach (Vessel vessel in archived.Vessels)
                if (vessel.Id == vesselId)
                {
                    systemId = archivedSystemId;
                    return vessel;
                }
        }
        systemId = "";
        return null;
    }

    /// <summary>Destroy an archived missionless probe so stale RC or mission authority cannot control it.</summary>
    public bool RemoveArchivedVessel(string vesselId)
    {
        Vessel vessel = ArchivedVesselById(vesselId, out string systemId);
        if (vessel is null)
            return false;
        // The indexer cannot miss, because the system id came from enumerating this same
        // dictionary.
        DormantStellarSystem archived = Galaxy.DormantSystems[systemId];
        archived.Vessels.Remove(vessel);
        archived.RopePairs.RemoveAll(rope => rope.VesselIdA == vesselId || rope.VesselIdB == vesselId);
        if (NavTargetVesselId == vesselId)
            SetNavTargetVessel(null);
        return true;
    }

    /// <summary>Break a crossing: destroy the local flotilla, reload home, choose nothing.</summary>
    public bool AbandonInterstellarCrossing()
    {
        if (Galaxy.InterstellarVessels.Count == 0)
            return false;

        // Two passes: the crossing craft first, then everything still loaded.
        for (int slot = _vessels.Count - 1; slot >= 0; slot--)
        {
            if (Galaxy.IsInterstellar(_vessels[slot].Id))
                RemoveVessel(_vessels[slot]);
        }
        for (int slot = _vessels.Count - 1; slot >= 0; slot--)
            RemoveVessel(_vessels[slot]);
        ReloadDepartedSystem();
        return true;
    }

    /// <summary>Conclude a crossing made empty one craft at a time, once its last mission-bearing craft is gone.</summary>
    public bool EndEmptiedCrossing()
    {
        // Any persistent craft still loaded leaves the crossing untouched.
        for (int slot = 0; slot < _vessels.Count; slot++)
            if (VesselKindPolicy.IsPersistent(_vessels[slot]))
                return false;
        for (int slot = _vessels.Count - 1; slot >= 0; slot--)
            RemoveVessel(_vessels[slot]);
        ReloadDepartedSystem();
        return true;
    }

    /// <summary>No craft to name: where the whole fleet has left the system, the captain cannot be asked who is at the helm.</summary>
    public void ForgetActiveVessel()
    {
        ActiveVesselId = "";
        _lastResolvedActive = null;
    }

    /// <summary>Bring back the system the crossing began in, at its present, with no craft at the helm.</summary>
    void ReloadDepartedSystem()
    {
        Galaxy.ClearInterstellar();
        // An id the catalog does not know falls back to Sol. Without a dormant record, the current
        // SolarSystem is left loaded.
        StarSystemDef home = GalacticCatalog.Default.TryById(Galaxy.CurrentSystemId) ?? GalacticCatalog.Default.Sol;
        if (Galaxy.DormantSystems.ContainsKey(home.Id))
            LoadStarSystem(home);
        ActiveVesselId = "";
        Navigation.SetStellarTarget(null);
        Navigation.SetTargetBody(null);
        StellarDeparture = null;
        LoadedSystemChanged?.Invoke();
    }

    /// <summary>Store the loaded system as dormant, leaving only the kept craft loaded.</summary>
    void ArchiveLoadedSystem(HashSet<Vessel> keep)
    {
        StellarDeparture = null;
        var archived = new List<Vessel>();
        var keptIds = new HashSet<string>(StringComparer.Ordinal);
        // Walks backwards so RemoveAt does not shift slots still to be visited. The archive
        // therefore holds craft in reverse loaded order.
        for (int slot = _vessels.Count - 1; slot >= 0; slot--)
        {
            Vessel vessel = _vessels[slot];
            // A null keep set archives every loaded craft.
            if (keep is not null && keep.Contains(vessel))
            {
                keptIds.Add(vessel.Id);
                continue;
            }
            archived.Add(vessel);
            _vessels.RemoveAt(slot);
            _vesselSet.Remove(vessel);
        }
        var brokenRopes = new List<RopePair>();
        // Ropes are sorted before the per-vessel cleanup below, because that cleanup strips every
        // rope touching an archived craft. Both ends archived moves the rope to the archive, one
        // end kept drops it, and both ends kept leaves it live.
        for (int slot = RopePairs.Count - 1; slot >= 0; slot--)
        {
            RopePair pair = RopePairs[slot];
            bool aKept = keptIds.Contains(pair.VesselIdA);
            bool bKept = keptIds.Contains(pair.VesselIdB);
            if (!aKept && !bKept)
                brokenRopes.Add(pair);
            if (!aKept || !bKept)
                RopePairs.RemoveAt(slot);
        }
        foreach (Vessel vessel in archived)
        {
            // Runs after the rope loop, so it only touches references other than ropes that were
            // already sorted.
            CleanupRemovedVesselReferences(vessel);
            vessel.Rails = DormantStellarSystem.CoastRails(vessel, SimTime, EffectiveMu(vessel.PrimaryBody));
            vessel.TimelineTime = SimTime;
        }
        Galaxy.StoreDormant(new DormantStellarSystem
        {
            SystemId = Galaxy.CurrentSystemId,
            System = SolarSystem,
            Structures = Structures,
            Vessels = archived,
            RopePairs = brokenRopes,
            StoredAtSimTime = SimTime,
            StoredAtUniverseOffset = Galaxy.UniverseTimeOffset
        });
    }

    void LoadStarSystem(StarSystemDef destination) => InstallStarSystem(destination, PrepareStarSystem(destination, null));

    ArrivingStarSystem PrepareStarSystem(StarSystemDef destination, SolarSystem prebuilt, DormantStellarSystem archive = null)
    {
        // An explicit archive takes precedence over the galaxy's record. A prebuilt system is used
        // only when there is no record.
        DormantStellarSystem stored = archive ?? (Galaxy.DormantSystems.TryGetValue(destination.Id, out DormantStellarSystem system) ? system : null);
        if (stored is null)
        {
            SolarSystem built;
            using (HostProfile.Measure("System.Content"))
                built = prebuilt ?? StarSystemContent.Build(destination, SolarSystem.Scale, SolarSystem.TerrainGeneration);
            return new ArrivingStarSystem
            {
                System = built,
                Structures = ContentStructures.InSystem(destination.Id).ForScale(SolarSystem.Scale),
                Vessels = new List<Vessel>(),
                RopePairs = Array.Empty<RopePair>()
            };
        }
        // A stored system is caught up to the present on copies of its craft before it is installed.
        DormantStellarSystem revived = new()
        {
            SystemId = stored.SystemId, System = stored.System, Structures = stored.Structures,
            Vessels = stored.Vessels.ConvertAll(v => CloneVessel(v)),
            StoredAtSimTime = stored.StoredAtSimTime, StoredAtUniverseOffset = stored.StoredAtUniverseOffset
        };
        using (HostProfile.Measure("System.CatchUp")) revived.CatchUpTo(SimTime, Galaxy.UniverseTimeOffset, this);
        GarleZa.Core.Colony.ColonyStockBook arrivingStocks = GarleZa.Core.Colony.ColonyProduction.PrepareDormant(this, stored, revived.Vessels);
        return new ArrivingStarSystem
        {
            System = stored.System,
            Structures = stored.Structures.ForScale(stored.System.Scale),
            Vessels = revived.Vessels,
            RopePairs = stored.RopePairs,
            ColonyStocks = arrivingStocks
        };
    }

    void InstallStarSystem(StarSystemDef destination, ArrivingStarSystem arriving)
    {
        // The dormant record is taken out before its content goes live, so the same system is
        // never both loaded and stored.
        Galaxy.TakeDormant(destination.Id);
        SolarSystem = arriving.System;
        SystemClockEpoch = SolarSystem.ClockEpoch;
        Structures = arriving.Structures;
        if (arriving.ColonyStocks is not null)
            ColonyStocks.RestoreFrom(arriving.ColonyStocks);
        foreach (Vessel vessel in arriving.Vessels)
            AddVessel(vessel);
        foreach (RopePair rope in arriving.RopePairs)
            RopePairs.Add(new RopePair(rope));
        Galaxy.CurrentSystemId = destination.Id;
        Survey.Sanitize(SolarSystem.TryById, dropUnresolved: false);
      if (SurveyResolver.RunsIn(this))
            GarleZa.Core.Colony.ResourceRegionMigration.Apply(this);
        Navigation.KeepWithin(this);
        // The N-body field is seeded only when no canonical bodies are present.
        if (CanonicalBodies is null && GravityModel == GravityModel.NBody) Bodies.Seed(SolarSystem, EvalTime);
    }

    public bool CompleteInterstellarArrival(Vessel travelling, StarSystemDef destination, Vec2D absolutePositionLightYears,
        Vec2D velocityMetresPerSecond)
    {
        if (!Galaxy.IsInterstellar(travelling.Id))
            return false;

        // Offsets and velocities are captured before the destination is loaded and before any
        // craft is moved.
        var formation = new List<(Vessel Vessel, Vec2D RelativeMetres, Vec2D VelocityMetresPerSecond)>();
        PreciseVec2 travellingPosition = travelling.State.PrecisePosition;
        foreach (Vessel vessel in _vessels)
            if (!ReferenceEquals(vessel, travelling) && Galaxy.IsInterstellar(vessel.Id))
                formation.Add((vessel, vessel.State.PrecisePosition - travellingPosition,
                    Galaxy.StateFor(vessel.Id)?.VelocityMetresPerSecond ?? RelativisticMotion.CoordinateVelocity(
                        RelativisticMotion.Boost(Galaxy.TransitProperVelocity, vessel.State.Velocity))));
        // When only crossing craft are loaded and the departed system has no record, an empty
        // record is stored so that system survives SolarSystem being replaced below.
        if (!Galaxy.DormantSystems.ContainsKey(Galaxy.CurrentSystemId) && OnlyInterstellarCraftLoaded())
            Galaxy.StoreDormant(new DormantStellarSystem
            {
                SystemId = Galaxy.CurrentSystemId,
                System = SolarSystem,
                Structures = Structures,
                Vessels = new List<Vessel>(),
                RopePairs = new List<RopePair>(),
                StoredAtSimTime = SimTime,
                StoredAtUniverseOffset = Galaxy.UniverseTimeOffset
            });

        LoadStarSystem(destination);

        var system = SolarSystem;
        // 9.4607304725808e15 is metres per light-year, so an offset of 0.001 light-years lands
        // about 9.46e12 metres from the new sun.
        Vec2D localMetres = (absolutePositionLightYears - destination.PositionLightYears) *
            9.4607304725808e15;
        travelling.PrimaryBody = system.Sun;
        travelling.State.Position = localMetres;
        travelling.State.Velocity = velocityMetresPerSecond;
        // Rails, hazard point and sleep are cleared so the craft is flown from its new state, not
        // from propagation based in the old system.
        travelling.Rails = null;
        travelling.HazardPoint = null;
        travelling.Sleeping = false;
        Galaxy.RemoveInterstellar(travelling.Id);

        // The formation keeps its offsets from the travelling craft.
        foreach (var companion in formation)
        {
            companion.Vessel.PrimaryBody = system.Sun;
            // Built from the travelling craft's precise position after it has been placed, so
            // every companion keeps its captured offset.
            companion.Vessel.State.PrecisePosition = travelling.State.PrecisePosition + companion.RelativeMetres;
            companion.Vessel.State.Velocity = companion.VelocityMetresPerSecond;
            companion.Vessel.Rails = null;
            companion.Vessel.HazardPoint = null;
            companion.Vessel.Sleeping = false;
            Galaxy.RemoveInterstellar(companion.Vessel.Id);
        }

        // One shared sideways velocity is added to the whole formation, so relative motion is untouched.
        Vec2D sharedPromoteBy = ConicArrivalCorrection(travelling, formation);
        if (!sharedPromoteBy.Equals(Vec2D.Zero))
        {
            travelling.State.Velocity += sharedPromoteBy;
            foreach (var companion in formation)
                companion.Vessel.State.Velocity += sharedPromoteBy;
        }

        string target = NavTargetVesselId;
        // With no stellar target, aim is kept only for a vessel target that is still crossing or
        // in the formation. With a stellar target, aim is kept only when it names a different
        // system than the one just reached.
        bool keepAim = StellarTarget is null
            ? target is not null && (Galaxy.IsInterstellar(target) || FormationVesselById(target, out _) is not null)
            : StellarTarget.StarSystemId != destination.Id;
        if (!keepAim)
        {
            string objectId = StellarTarget?.ObjectId;
            Navigation.SetStellarTarget(null);
            // The target object is kept when it exists in the new system, otherwise the sun is
            // used. With no object, no body is targeted.
            Navigation.SetTargetBody(objectId is null ? null : system.TryById(objectId) is null ? system.Sun.Id : objectId);
        }
        LoadedSystemChanged?.Invoke();
        return true;
    }

    bool OnlyInterstellarCraftLoaded()
    {
        foreach (Vessel vessel in _vessels)
            if (!Galaxy.IsInterstellar(vessel.Id))
                return false;
        return true;
    }

    /// <summary>
    /// Adds only sideways velocity, along the travelling craft's tangent, shared by every loaded craft of the formation. Zero when no correction is needed or a primary has no gravity.
    /// </summary>
    Vec2D ConicArrivalCorrection(Vessel travelling,
        List<(Vessel Vessel, Vec2D RelativeMetres, Vec2D VelocityMetresPerSecond)> formation)
    {
        Vec2D ownRelative = travelling.State.Position;
        double ownRadius = ownRelative.Length;
        if (!(ownRadius > 0))
            return Vec2D.Zero;
        // The position turned a quarter turn anticlockwise. A speed added along it changes angular
        // momentum without changing the radial rate of the travelling craft.
        Vec2D tangent = new(-ownRelative.Y, ownRelative.X);
        tangent /= ownRadius;

        int count = formation.Count + 1;
        var angularMomentum = new double[count];
        var lever = new double[count];
        var need = new double[count];
        var floor = new double[count];
        for (int slot = 0; slot < count; slot++)
        {
            Vessel vessel = slot == 0 ? travelling : formation[slot - 1].Vessel;
            double mu = EffectiveMu(vessel.PrimaryBody);
            // If any craft's primary has no usable gravity, the whole formation gets no
            // correction, so no craft is pushed alone.
            if (!(mu > 0))
                return Vec2D.Zero;
            Vec2D position = vessel.State.Position;
            Vec2D velocity = vessel.State.Velocity;
            angularMomentum[slot] = position.X * velocity.Y - position.Y * velocity.X;
            // The cross product of position and the shared tangent. For the travelling craft it
            // equals its radius, since the tangent is perpendicular to its own position. For
            // companions it depends on their offset.
            lever[slot] = position.X * tangent.Y - position.Y * tangent.X;
            need[slot] = ArrivalAngularMomentumNeed(vessel, mu);
            // The floor is at least the angular momentum of the minimum semi-latus rectum, even
            // for a craft whose own need is zero.
            floor[slot] = Math.Max(need[slot], Math.Sqrt(mu * ArrivalMinimumSemiLatusRectumMetres));
        }
        return tangent * SharedArrivalSideways(angularMomentum, lever, need, floor);
    }

    /// <summary>
    /// The one common sideways speed that brings every craft's angular momentum to at least its floor, the smallest such value found from any craft's floor on either sign. Zero when every craft already meets its need, or when no common value fits all.
    /// </summary>
    /// <param name="angularMomentum">Each craft's specific angular momentum where it stands.</param>
    /// <param name="lever">Each craft's change of angular momentum per unit of shared sideways speed.</param>
    /// <param name="need">Each craft's minimum angular momentum.</param>
    /// <param name="floor">Each craft's angular momentum to be reached when a correction is made.</param>
    internal static double SharedArrivalSideways(IReadOnlyList<double> angularMomentum, IReadOnlyList<double> lever,
        IReadOnlyList<double> need, IReadOnlyList<double> floor)
    {
        bool allReached = true;
        // The trigger is need, but the target is floor, which is never below need. Correction
        // starts only when some craft falls short of its need, and then lifts every craft to its
        // floor.
        for (int slot = 0; slot < need.Count && allReached; slot++)
            allReached = Math.Abs(angularMomentum[slot]) >= need[slot];
        if (allReached)
            return 0;

        // Try each craft's floor on both signs and keep the smallest speed that satisfies every craft.
        double sideways = double.PositiveInfinity;
        for (int slot = 0; slot < floor.Count; slot++)
        {
            // A craft with zero or NaN lever cannot be moved by the shared push, so it offers no
            // candidate. It is still checked against every other craft's candidate.
            if (!(Math.Abs(lever[slot]) > 0))
                continue;
            for (int sign = 1; sign >= -1; sign -= 2)
            {
                // Solves angularMomentum + signed * lever = ±floor for this craft. With angular
                // momentum 10, lever 2 and floor 30, the candidates are (30 - 10) / 2 = 10 and
                // (-30 - 10) / 2 = -20, and 10 is tried first because it is smaller in size.
                double signed = (sign * floor[slot] - angularMomentum[slot]) / lever[slot];
                // A strict comparison, so a candidate only replaces one of smaller size. On a tie
                // the craft earlier in the list and the positive sign win.
                if (!(Math.Abs(signed) < Math.Abs(sideways)))
                    continue;
                bool prepared = true;
                for (int other = 0; other < floor.Count && prepared; other++)
                    prepared = Math.Abs(angularMomentum[other] + signed * lever[other]) >= floor[other] * (1 - 1e-9);
                if (prepared)
                    sideways = signed;
            }
        }
        // Infinity means no candidate met every floor, so no correction is made rather than a
        // partial one.
        return double.IsFinite(sideways) ? sideways : 0;
    }

    /// <summary>The least specific angular momentum the craft needs at its present primary: a minimum semi-latus rectum for a near-radial path, raised for an inbound pass at a barycenter.</summary>
    double ArrivalAngularMomentumNeed(Vessel vessel, double mu)
    {
        var primary = vessel.PrimaryBody;
        Vec2D relative = vessel.State.Position;
        double radius = relative.Length;
        if (!(radius > 0))
            return 0;

        // An inbound pass at a barycenter must keep its periapsis clear of the innermost member's orbit share.
        Vec2D velocity = vessel.State.Velocity;
        double specificAngularMomentum = relative.X * velocity.Y - relative.Y * velocity.X;
        // h squared over mu is the semi-latus rectum in metres. Only a path where this is below
        // the arrival minimum, or not finite, gets the base need; any other path needs nothing
        // unless the barycenter rule below applies.
        double eccentricityScale = specificAngularMomentum * specificAngularMomentum / mu;
        double need = !double.IsFinite(eccentricityScale) || Math.Abs(eccentricityScale) < ArrivalMinimumSemiLatusRectumMetres ?
            Math.Sqrt(mu * ArrivalMinimumSemiLatusRectumMetres) : 0;
        // A negative dot product of position and velocity means the craft is closing on the
        // barycenter. The check is skipped when no member has a positive periapsis.
        if (primary.IsBarycenter && relative.Dot(velocity) < 0 && InnermostMemberPeriapsis(primary) is double memberPeriapsis)
        {
            double barycentricPeriapsis = BarycenterArrivalPeriapsisShare * memberPeriapsis;
            double specificEnergy = 0.5 * velocity.LengthSquared - mu / radius;
            need = Math.Max(need,
                barycentricPeriapsis * Math.Sqrt(Math.Max(0, 2 * (specificEnergy + mu / barycentricPeriapsis))));
        }
        return need;
    }

    /// <summary>The smallest parent periapsis among the barycenter's cataloged members: the innermost point the combined field reaches, and hence the strongest stand a retrograde pass there can make.</summary>
    double? InnermostMemberPeriapsis(CelestialBody barycenter)
    {
        double? innermost = null;
        IReadOnlyList<CelestialBody> bodies = SolarSystem.Bodies;
        for (int i = 0; i < bodies.Count; i++)
            if (ReferenceEquals(bodies[i].Parent, barycenter) && bodies[i].Orbit is { } elements)
            {
                double periapsis = elements.PeriapsisRadius;
                // Members without orbit elements, or with a zero or negative periapsis, are
                // ignored. The result is null when no member qualifies.
                if (periapsis > 0 && (innermost is not { } current || periapsis < current))
                    innermost = periapsis;
            }
        return innermost;
    }

    /// <summary>Remove a real vessel's structural references without touching intent belonging to another craft.</summary>
    public bool RemoveVessel(Vessel v)
    {
        // The set is cleared even when the list did not hold the vessel.
        _vesselSet.Remove(v);
        bool removed = _vessels.Remove(v);
        if (removed)
        {
            CleanupRemovedVesselReferences(v);
            // Checked before the interstellar mark is cleared below. Checking afterwards would
            // always be false, and the formation would not be re-registered.
            if (Galaxy.IsInterstellar(v.Id))
                InterstellarFlightResolver.RegisterLocalFormationVessels(this);
            Galaxy.RemoveInterstellar(v.Id);
        }
        return removed;
    }

    /// <summary>
    /// Replace the authority for an exact reference vessel identity. The caller is declaring that the replacement owns the same mission at the reconstruction boundary.
    /// </summary>
    public bool ReplaceVessel(Vessel existing, Vessel replacement)
    {
        // A differing id throws. A vessel that is not in the list gives false. The same reference
        // gives true with no changes.
        if (existing.Id != replacement.Id)
            throw new ArgumentException("A vessel replacement must retain its identity.", nameof(replacement));
        int slot = _vessels.IndexOf(existing);
        if (slot < 0)
            return false;
        if (ReferenceEquals(existing, replacement))
            return true;

        _vessels[slot] = replacement;
        _vesselSet.Remove(existing);
        _vesselSet.Add(replacement);
        DockingWork?.ForgetVessel(existing.Id);
        if (ReferenceEquals(_lastResolvedActive, existing))
            _lastResolvedActive = replacement;
        return true;
    }

    void CleanupRemovedVesselReferences(Vessel v)
    {
        if (NavTargetVesselId == v.Id)
            SetNavTargetVessel(null);
        if (RopePairs.Count > 0)
            RopePairs.RemoveAll(p => p.VesselIdA == v.Id || p.VesselIdB == v.Id);
        // Grabber targets are released only for vessels that are not remote.
        if (!v.Remote)
            GrabberResolver.ReleaseTarget(this, v.Id);
        DockingWork?.ForgetVessel(v.Id);
        if (DockSuppressionUntil.Count > 0)
        {
            List<DockingResolver.PortPair> remove = null;
            // Keys are collected first because a dictionary cannot be changed while it is being
            // enumerated.
            foreach (var pair in DockSuppressionUntil.Keys)
                if (pair.VesselA == v.Id || pair.VesselB == v.Id)
                    (remove ??= new List<DockingResolver.PortPair>()).Add(pair);
            if (remove is not null)
                foreach (var key in remove)
                    DockSuppressionUntil.Remove(key);
        }
    }

    /// <summary>Arm staged clearing: record the candidates that later batches will remove.</summary>
    public int BeginClearDebris(Func<Vessel, bool> allowed = null, IReadOnlyList<Vessel> protectedCraft = null)
    {
        // While a clear is running, a new call returns the existing plan and ignores its filters.
        if (ClearDebrisInProgress) return ClearDebrisPlannedCount;
        _clearDebrisActive = ById(ActiveVesselId);
        _clearDebrisPending.Clear();
        ClearDebrisRemovedCount = 0;
        for (int i = 0; i < _vessels.Count; i++)
            if (ClearableAsDebris(_vessels[i], _clearDebrisActive, allowed, protectedCraft)) _clearDebrisPending.Add(new ClearDebrisCandidate(_vessels[i], i));
        ClearDebrisPlannedCount = _clearDebrisPending.Count;
        // Candidates are processed from the last recorded slot downwards, so removing one never
        // shifts the recorded slot of a candidate still pending. With candidates at slots 2 and 5,
        // removing 5 first leaves slot 2 valid.
        _clearDebrisCursor = _clearDebrisPending.Count - 1;
        ClearDebrisInProgress = ClearDebrisPlannedCount > 0;
        if (!ClearDebrisInProgress) _clearDebrisActive = null;
        return ClearDebrisPlannedCount;
    }

    /// <summary>Append exactly the set one whole-fleet clear would evaluate, without removal or state changes.</summary>
    public void CollectClearableDebris(List<Vessel> into, Func<Vessel, bool> allowed = null, IReadOnlyList<Vessel> protectedCraft = null)
    {
        Vessel active = ById(ActiveVesselId);
        for (int i = 0; i < _vessels.Count; i++) if (ClearableAsDebris(_vessels[i], active, allowed, protectedCraft)) into.Add(_vessels[i]);
    }

    /// <summary>Debris from one spent craft's own launch events: what fell away as it flew, named by lineage rather than found by appearances.</summary>
    public void CollectDebrisOf(Vessel craft, List<Vessel> into)
    {
        for (int i = 0; i < _vessels.Count; i++)
        {
            Vessel vessel = _vessels[i];
            // An empty lineage is a subset of every lineage, so such vessels are excluded here.
            if (ReferenceEquals(vessel, craft) || vessel.LaunchLineageIds.Count == 0 || MeteorStrike.IsMeteor(vessel)) continue;
            // A vessel counts when all its lineage ids belong to the craft. Lineage {a} matches a
            // craft with lineage {a, b}.
            if (!vessel.LaunchLineageIds.IsSubsetOf(craft.LaunchLineageIds)) continue;
            if (!CanClearAsDebris(vessel, null)) continue;
            // An ordinary craft is taken only as a dead hull or as spent hardware.
            if (vessel.Kind != VesselKind.Player || IsDeadHull(vessel) || IsSpentHardware(vessel)) into.Add(vessel);
        }
    }

    /// <summary>The surviving part of a craft with crew places but nobody alive aboard.</summary>
    static bool IsDeadHull(Vessel vessel)
        => vessel.State.CrewHealth <= 0 && vessel.State.CrewByPart.Count > 0 && !VesselKindPolicy.HasCrewAboard(vessel);

    /// <summary>
    /// A craft none of whose parts can command, carry crew, store, dock, mine, anchor, launch, survey or drill.
    /// </summary>
    static bool IsSpentHardware(Vessel vessel)
    {
        GridBlueprint blueprint = vessel.Blueprint;
        // With no blueprint, a craft never counts as spent hardware.
        if (blueprint is null) return false;
        IReadOnlyList<VesselBlueprintRuntimeInfo.PartEntry> parts = VesselBlueprintRuntimeInfo.Of(blueprint).Parts;
        for (int i = 0; i < parts.Count; i++)
        {
            PartDef def = parts[i].Def;
            if (def.Command is not null || def.Crew is not null || def.Storage is not null || def.Docking is not null ||
                def.Extractor is not null || def.Warehouse is not null || def.Anchor is not null || def.LaunchPad is not null ||
                def.Materials is not null || def.Telescope is not null || def.GeoScanner is not null || def.Drill is not null) return false;
        }
        return true;
    }

    bool ClearableAsDebris(Vessel vessel, Vessel active, Func<Vessel, bool> allowed, IReadOnlyList<Vessel> protectedCraft)
        => vessel.Id != ActiveVesselId && (allowed is null || allowed(vessel))
           && (protectedCraft is null || !IsProtectedCraft(vessel, protectedCraft))
           && CanClearAsDebris(vessel, active) && !NearAnyProtectedCraft(vessel, protectedCraft);

    /// <summary>Process up to an explicit number of evaluated candidates. Already-removed identities count, so cancellation between batches cannot rescan from zero.</summary>
    public bool ProcessClearDebrisBatch(int maxCandidatesToProcess, Action<Vessel> onRemoved = null)
    {
        if (maxCandidatesToProcess <= 0) throw new ArgumentOutOfRangeException(nameof(maxCandidatesToProcess));
        if (!ClearDebrisInProgress) return true;
        // The active craft used for proximity checks is refreshed if it changed or left the list
        // between batches.
        if (_clearDebrisActive is null || _clearDebrisActive.Id != ActiveVesselId || !ContainsVessel(_clearDebrisActive))
            _clearDebrisActive = ById(ActiveVesselId);
        int processed = 0;
        while (_clearDebrisCursor >= 0 && processed < maxCandidatesToProcess)
        {
            ClearDebrisCandidate candidate = _clearDebrisPending[_clearDebrisCursor--];
            Vessel vessel = candidate.Vessel;
            processed++;
            // Each candidate is checked again when its turn comes. Skipped candidates still count
            // toward the batch limit.
            if (!ContainsVessel(vessel) || vessel.Id == ActiveVesselId || !CanClearAsDebris(vessel, _clearDebrisActive)) continue;
            int slot = candidate.InitialIndex;
            // If the list changed between batches, the recorded slot is stale, and the vessel is
            // found by reference instead.
            if (slot >= _vessels.Count || !ReferenceEquals(_vessels[slot], vessel))
            {
                slot = _vessels.IndexOf(vessel);
                if (slot < 0) continue;
            }
            _vessels.RemoveAt(slot);
            _vesselSet.Remove(vessel);
            CleanupRemovedVesselReferences(vessel);
            ClearDebrisRemovedCount++;
            onRemoved?.Invoke(vessel);
        }
        // Returns false while candidates remain. The staged state is reset only when the last
        // candidate has been processed.
        if (_clearDebrisCursor >= 0) return false;
        ClearDebrisInProgress = false; _clearDebrisPending.Clear(); _clearDebrisActive = null; return true;
    }

    /// <summary>Complete synchronous clearing through the staged collection path.</summary>
    public int ClearDebris()
    {
        // If a staged clear is already running, this finishes that one with its own filters rather
        // than starting an unfiltered one.
        BeginClearDebris();
        while (ClearDebrisInProgress) ProcessClearDebrisBatch(int.MaxValue);
        return ClearDebrisRemovedCount;
    }

    static bool IsProtectedCraft(Vessel vessel, IReadOnlyList<Vessel> protectedCraft)
    {
        for (int i = 0; i < protectedCraft.Count; i++) if (ReferenceEquals(protectedCraft[i], vessel)) return true;
        return false;
    }

    static bool NearAnyProtectedCraft(Vessel vessel, IReadOnlyList<Vessel> protectedCraft)
    {
        // Debris-kind vessels are never spared for being near a protected craft. Distances are
        // compared squared, which avoids a square root.
        if (protectedCraft is null || vessel.Kind == VesselKind.Debris) return false;
        double limit = ClearDebrisBoosterProtectionDistanceMetres;
        for (int i = 0; i < protectedCraft.Count; i++)
        {
            Vessel craft = protectedCraft[i];
            if (!ReferenceEquals(craft.PrimaryBody, vessel.PrimaryBody)) continue;
            if ((vessel.State.Position - craft.State.Position).LengthSquared <= limit * limit) return true;
        }
        return false;
    }

    static bool CanClearAsDebris(Vessel vessel, Vessel active)
    {
        if (vessel.Kind == VesselKind.Debris)
            return true;
        if (MeteorStrike.IsMeteor(vessel))
            return true;
        if (vessel.Kind != VesselKind.Player)
            return false;
        if (IsDeadHull(vessel))
            return vessel.Blueprint is null || VesselBlueprintRuntimeInfo.Of(vessel.Blueprint).DockingPortCount == 0;
        // A craft that can still be controlled is kept.
        if (VesselKindPolicy.IsControllable(vessel))
            return false;
        // The nearness rule protects only uncontrollable craft on the same primary as the active
        // craft.
        if (active is not null && ReferenceEquals(active.PrimaryBody, vessel.PrimaryBody))
        {
            Vec2D delta = vessel.State.Position - active.State.Position;
            double protectedRadius = ClearDebrisBoosterProtectionDistanceMetres;
            if (delta.LengthSquared <= protectedRadius * protectedRadius)
                return false;
        }
        return !VesselFuel.IsThrusting(vessel);
    }

    /// <summary>Revert every loaded body's terrain and count the bodies that changed.</summary>
    public int RestoreAllTerrain(List<string> restoredBodyIds = null)
    {
        int restored = 0;
        foreach (CelestialBody body in SolarSystem.Bodies)
            if (RestoreBodyTerrain(body))
            {
                restored++;
                restoredBodyIds?.Add(body.Id);
            }
        return restored;
    }

    /// <summary>Publish reverted terrain before any current-frame contact consumer inspects it.</summary>
    public bool RestoreBodyTerrain(CelestialBody body)
    {
        if (!body.RestoreAuthoredTerrain())
            return false;
        // Craft on the reverted body are woken so their contact is checked again against the new
        // terrain.
        for (int i = 0; i < _vessels.Count; i++)
        {
            var vessel = _vessels[i];
            if (ReferenceEquals(vessel.PrimaryBody, body))
                SleepResolver.WakeFromContact(vessel);
        }
        return true;
    }

    /// <summary>Rebuild the live rope pairs from the supplied construction definition.</summary>
    public void RecomputeRopePairs(GridBlueprint sourceBlueprint)
    {
        RopePairs.Clear();
        RopePairs.AddRange(RopePairResolver.PairRopeSegments(_vessels, sourceBlueprint));
    }

    public WorldState Snapshot() => Snapshot(null);
}
