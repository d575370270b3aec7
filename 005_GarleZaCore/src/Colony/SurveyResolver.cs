using System;
using System.Collections.Generic;
using GarleZa.Core.Bodies;
using GarleZa.Core.Galaxy;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Core.Sim;

namespace GarleZa.Core.Colony;

/// <summary>Resolves resource surveying in the background.</summary>
public static class SurveyResolver
{
    /// <summary>
    /// The most survey passes a single vessel can complete in one tick. This keeps the attempt window bounded
    /// for extreme rates and long ticks.
    /// </summary>
    private const double MaxPassesPerTick = 1e12;

    /// <summary>The cadence, in seconds, at which carried rock samples are checked for delivery.</summary>
    private const double SampleCheckSeconds = 2;

    /// <summary>The nominal surveying range of a deployed <see cref="TelescopeSpec"/>, metres.</summary>
    public const double BaseRangeMetres = 2000.0;

    private const double TelescopeGroundProbeCeilingMeters = 2000.0;

    /// <summary>
    /// Per-thread cache of the in-range system keys. Each thread starts with null fields and builds
    /// its own copy.
    /// </summary>
    [ThreadStatic] private static List<string> _rangeKeys;
    [ThreadStatic] private static GalacticCatalog _rangeCatalog;
    [ThreadStatic] private static string _rangeSystemId;
    [ThreadStatic] private static double _rangeLightYears;

    /// <summary>Whether background resource surveying should run for this world.</summary>
    public static bool RunsIn(WorldState world)
        => WorldEditPolicy.AllowsPermanentEdits(world) && (!world.SurveyFromHost || world.PrivateTimeline);

    /// <summary>Advances background surveying by <paramref name="dt"/> seconds.</summary>
    public static void Tick(WorldState world, double dt)
    {
        if (!RunsIn(world)) return;
        // This runs before the dt check, so the reveal applies even on a zero-length tick.
        if (world.RevealDeposits && !world.Survey.HasRevealedAll(world.Galaxy.CurrentSystemId))
            world.Survey.RevealAll(world.SolarSystem, world.Galaxy.CurrentSystemId);
        if (!(dt > 0)) return;

        var vessels = world.Vessels;
        // True when the tick crosses a 2-second boundary. With SimTime 5.0 and dt 1.5, floor(2.5)
        // = 2 differs from floor(1.75) = 1, so rocks are checked.
        bool sampleCheck = Math.Floor(world.SimTime / SampleCheckSeconds) != Math.Floor((world.SimTime - dt) / SampleCheckSeconds);

        // When the census rules out surveyors, the vessel loop is skipped, but rock delivery below
        // still runs.
        if (world.SurveyCensus.MayCarry(world, out long cursor) || SimFastPaths.Disabled)
        {
            bool anySurveyors = false;
            for (int i = 0; i < vessels.Count; i++)
            {
                var vessel = vessels[i];
                if (vessel.Blueprint is null) continue;
                var info = VesselBlueprintRuntimeInfo.Of(vessel, vessel.Blueprint);
                var parts = info.SurveyParts;
                if (parts.Count == 0 && !info.HasDrills) continue;

                // A vessel counts as a surveyor for the census before the pinned, remote and
                // interstellar skip, so idle surveyors still keep the census open.
                anySurveyors = true;
                if (vessel.Pinned || vessel.Remote || world.Galaxy.IsInterstellar(vessel.Id)) continue;

                bool mining = false;
                for (int p = 0; p < parts.Count; p++)
                {
                    var entry = parts[p];
                    var telescope = entry.Def.Telescope;
                    if (telescope is not null) Observe(world, vessel, entry.Part.InstanceId, telescope, dt);
                    var scanner = entry.Def.GeoScanner;
                    if (scanner is not null) Scan(world, vessel, entry.Part.InstanceId, scanner, dt);
                    // Only a deployed extractor makes the vessel mine.
                    mining |= entry.Def.Extractor is not null && vessel.State.DeployedDeployableIds.Contains(entry.Part.InstanceId);
                }
                if (mining) RevealUnder(world, vessel, parts);
                if (vessel.State.DiggingDrillIds.Count > 0)
                    SampleSector(world, vessel.PrimaryBody, ColonyBudget.SurfaceAngle(vessel), vessel.Id);
            }
            world.SurveyCensus.Record(world, cursor, anySurveyors);
        }

        if (!sampleCheck) return;
        for (int i = 0; i < vessels.Count; i++)
        {
            var vessel = vessels[i];
            if (HoldsRocks(vessel) && !vessel.Pinned && !vessel.Remote && !world.Galaxy.IsInterstellar(vessel.Id))
                DeliverSamples(world, vessel);
        }
        DeliverDroppedRocks(world);
    }

    /// <summary>
    /// The part hash is multiplied before the XOR, so swapping the vessel and part ids gives a
    /// different salt.
    /// </summary>
    private static ulong Salt(string vesselId, string partId)
        => ResourceDeposits.Hash(vesselId) ^ (ResourceDeposits.Hash(partId) * 0x9E3779B97F4A7C15UL);

    /// <summary>The part's (referenced) def can do this work where the vessel is.</summary>
    internal static bool Operates(WorldState world, Vessel vessel, PartDef def)
    {
        if (world.Galaxy.IsInterstellar(vessel.Id)) return false;
        // A def with a telescope is judged only as a telescope, even if it also has a scanner.
        if (def.Telescope != null) return AloftForTelescope(world, vessel);
        var scanner = def.GeoScanner;
        return scanner is not null && WithinScanCeiling(vessel, scanner);
    }
    /// <summary>Aloft for telescope work - <c>true</c> around a gas body or clear of the highest terrain; otherwise
    /// only when the vessel has clearance above the surface beneath it.</summary>
    internal static bool AloftForTelescope(WorldState world, Vessel vessel)
    {
        if (vessel.Sleeping) return false; // landed or docked: a telescope does not observe
        var body = vessel.PrimaryBody;
        var position = vessel.State.Position;
        double distance = position.Length;
        if (!(distance > 0)) return false;
        if (body.Gas is not null ||
            distance - VesselRuntimePhysics.BoundingRadius(vessel) > body.MaxSurfaceRadiusUpperBound + TelescopeGroundProbeCeilingMeters)
            return true;
        return SurfaceContactResolver.SupportClearance(world, vessel,
                   Math.Atan2(position.Y, position.X), distance) > 0.5;
    }
    /// <summary>Whether a geologist's scanner is close enough to a body to see its surface beneath, bounded by
    /// <see cref="ScanCeilingMeters"/>.</summary>
    private static bool WithinScanCeiling(Vessel vessel, GeoScannerSpec scanner)
    {
        var body = vessel.PrimaryBody;
        if (!ResourceProfile.HasGround(body)) return false;
        double distance = vessel.State.Position.Length;
        // This is altitude over the mean radius. With radius 600 km and ScanAltitudeRadii 0.1 the
        // ceiling is 60 km; at radius 200 km it would be 20 km, so it is floored to 50 km.
        return distance > 0 && distance - body.Radius <= ScanCeilingMeters(body, scanner);
    }

    /// <summary>How high above <paramref name="body"/>'s surface a <see cref="GeoScannerSpec"/> still records:
    /// <see cref="GeoScannerSpec.ScanAltitudeRadii"/> radii, floored at fifty kilometres.</summary>
    internal static double ScanCeilingMeters(CelestialBody body, GeoScannerSpec scanner)
        => Math.Max(50_000.0, body.Radius * scanner.ScanAltitudeRadii);

    /// <summary>Whether the part has electric charge to run on.</summary>
    internal static bool Powered(Vessel vessel, string partId)
        => ElectricSource.PartHasCharge(vessel, partId);

    /// <summary>One telescope's attempt cadence - gated, and checked once per tick.</summary>
    private static void Observe(WorldState world, Vessel vessel, string partId, TelescopeSpec telescope, double dt)
    {
        // --- the attempt gate, ONCE per tick (not per deposit) ---
        double interval = Math.Max(60, telescope.AttemptSeconds);
        // Attempts are numbered by interval boundary, and this tick owns those in (SimTime,
        // SimTime + dt]. With interval 60, SimTime 100 and dt 50, only attempt 2 runs; with dt 10
        // the window is empty.
        long upper = (long)Math.Floor((world.SimTime + dt) / interval);
        long lower = (long)Math.Floor(world.SimTime / interval) + 1;
        if (lower > upper) return;

        // The cheap window test runs before the aloft and power checks.
        if (!AloftForTelescope(world, vessel)) return;
        if (!Powered(vessel, partId)) return;

        var survey = world.Survey;

        // Every ground-bearing body in the system counts as surveyed.
        var bodies = world.SolarSystem.Bodies;
        // Every ground-bearing body is marked surveyed, whatever the distance.
        for (int i = 0; i < bodies.Count; i++)
        {
            var body = bodies[i];
            if (!ResourceProfile.HasGround(body)) continue;
            if (!survey.IsSurveyed(body.Id)) survey.MarkSurveyed(body.Id);
        }
        SurveySystemsInRange(world, telescope.RangeLightYears);

        ulong salt = Salt(vessel.Id, partId);

        var vesselPosition = vessel.PrimaryBody.PositionAtTime(world.EvalTime, world.BodyMotion) + vessel.State.Position;

        for (int i = 0; i < bodies.Count; i++)
        {
            var body = bodies[i];
            if (!ResourceProfile.HasGround(body)) continue;

            var list = ResourceDeposits.Of(body);
            bool bodyInReach = false;
            for (int d = 0; d < list.Count; d++)
            {
                var dep = list[d];
                if (dep.Detection != DepositDetection.DeepSpace || survey.IsRevealed(dep)) continue;

                if (!bodyInReach)
                {
                    // Reach is tested only at the first unrevealed telescope deposit, and it holds
                    // for the whole body. Out of reach ends that body, and bodies with nothing
                    // left skip the position lookup.
                    if (!Resolves(body, vesselPosition, world.BodyMotion, world.EvalTime)) break;
                    bodyInReach = true;
                }

                // Each attempt uses 0.055 of the deposit's chance. A RevealChance of 0.5 gives
                // 0.0275 per attempt.
                if (ResourceDeposits.AnyAttemptFinds(dep.IdHash, lower, upper, salt, dep.RevealChance * 0.055))
                    Reveal(world, dep, vessel.Id, RevealMethod.Telescope);
            }
        }
    }

    /// <summary>Whether a body's deposits resolve through a telescope at <paramref name="at"/>: the body's centre lies
    /// within <see cref="ResolveReachMeters"/>. All-or-none per body.</summary>
    internal static bool Resolves(CelestialBody body, Vec2D at, IBodyMotionSource? motion, double time)
    {
        double reach = ResolveReachMeters(body);
        // Distances are compared squared. Radius 600 km gives 150,000 km of reach; radius 100 km
        // gives 25,000 km, raised to 100,000 km.
        return (body.PositionAtTime(time, motion) - at).LengthSquared <= reach * reach;
    }

    /// <summary>How far a telescope's field of view reaches from a body's centre: 250 body radii, or 100,000 km -
    /// whichever is larger.</summary>
    public static double ResolveReachMeters(CelestialBody body)
        => Math.Max(body.Radius * 250.0, 1e8);

    private static void SurveySystemsInRange(WorldState world, double rangeLightYears)
    {
        if (!(rangeLightYears > 0)) return;
        var galaxy = GalacticCatalog.Default;

        string home = world.Galaxy.CurrentSystemId;
        // The key list is rebuilt only when the catalog instance, home system or range changes.
        // Range is compared exactly.
        if (_rangeKeys is null || !ReferenceEquals(_rangeCatalog, galaxy) || !string.Equals(_rangeSystemId, home, StringComparison.Ordinal)
            || _rangeLightYears != rangeLightYears)
        {
            var keys = new List<string>();
            var home_ = galaxy.TryById(home);
            if (home_ is not null)
            {
                var within = new List<StarSystemDef>();
                galaxy.QueryCircleInto(home_.PositionLightYears, rangeLightYears, within, 64, true);
                // The prefix keeps system keys apart from body ids in the same surveyed set.
                for (int i = 0; i < within.Count; i++) keys.Add("system:" + within[i].Id);
            }
            _rangeKeys = keys;
            _rangeCatalog = galaxy;
            _rangeSystemId = home;
            _rangeLightYears = rangeLightYears;
        }
        var surveyed = _rangeKeys;
        for (int i = 0; i < surveyed.Count; i++) world.Survey.MarkSurveyed(surveyed[i]);
    }

    /// <summary>One scanner's near-ground sweep - gated, once per crossing (<see cref="PassNumber"/>).</summary>
    private static void Scan(WorldState world, Vessel vessel, string partId, GeoScannerSpec scanner, double dt)
    {
        var body = vessel.PrimaryBody;
        if (!WithinScanCeiling(vessel, scanner)) return;
        if (!Powered(vessel, partId)) return;

        var position = vessel.State.Position;
        double r = position.Length;
        world.Survey.MarkSurveyed(body.Id); // a passing craft marks the body charted

        int sectors = ResourceDeposits.SectorCount(body);
        if (sectors <= 0) return;

        var velocity = vessel.State.Velocity;
        // Angular rate is (r × v) / r², and its sign gives the direction of travel. With r = 1000
        // m along X and v = (0, 10), h = 0.01 rad/s.
        double h = (position.X * velocity.Y - position.Y * velocity.X) / (r * r); // signed rad/s
        double angle = Math.Atan2(position.Y, position.X);

        double sweep = h * dt;
        double rate = Math.Abs(h);
        // This also keeps the later division by rate finite.
        if (!(rate > 1e-12)) return;
        // Mean (not instantaneous) motion where the orbit allows it, so the crossing count stays consistent
        // over a coast; otherwise the instantaneous angular rate.
        double mean = MeanMotion(body, r, velocity, h * r * r) ?? rate;
        // Whole orbits completed this tick. With a mean motion of 0.001 rad/s and dt 12,566 s,
        // this gives 2 passes.
        double passes = dt * mean / Angles.TwoPi;
        // The number of attempts each deposit gets this tick: at least one, at most MaxPassesPerTick.
        long maxWindow = (long)Math.Min(MaxPassesPerTick, Math.Max(1, Math.Floor(passes)));

        ulong salt = Salt(vessel.Id, partId);
        var list = ResourceDeposits.Of(body);
        var survey = world.Survey;

        // A full circle or more covers every deposit; otherwise only those the sweep crossed.
        bool circled = passes >= 1;
        double fromAngle = angle - sweep;
        for (int i = 0; i < list.Count; i++)
        {
            var dep = list[i];
            if (!dep.FoundBy(DepositDetection.Geo) || survey.IsRevealed(dep)) continue;
            if (!(circled || OnSweep(dep.CenterAngle, fromAngle, sweep))) continue;
            // The angle travelled since the deposit's centre was crossed; out of range outside the sweep, reads 0.
            double offset = ResourceDeposits.Normalize(h > 0 ? angle - dep.CenterAngle : dep.CenterAngle - angle);
            // Not circled and beyond the sweep, the deposit counts as crossed now.
            if (!circled && offset > Math.Abs(sweep)) offset = 0;
            // The deposit's centre was crossed offset/rate seconds ago. Its pass number closes the
            // attempt window, which spans maxWindow passes back from it, so one crossing gets the
            // same draws however the ticks split it.
            long crossing = PassNumber(world.SimTime - offset / rate, mean);
            if (ResourceDeposits.AnyAttemptFinds(dep.IdHash, crossing - maxWindow + 1, crossing, salt, dep.RevealChance))
                Reveal(world, dep, vessel.Id, RevealMethod.Scanner);
        }
    }

    /// <summary>Which crossing of its orbital cycle a pass at <paramref name="crossingTime"/> falls on, for a mean
    /// angular rate of <paramref name="cycle"/> rad/s. Floor, not round.</summary>
    internal static long PassNumber(double crossingTime, double cycle)
        => (long)Math.Floor(crossingTime * cycle / Angles.TwoPi);

    // The mean angular rate of a bound Keplerian orbit: n = sqrt(mu * beta^3), where beta = 2/r - v^2/mu is the
    // inverse semi-major axis and h the specific angular momentum. Nothing for unbound orbits, for orbits whose
    // periapsis lies below the surface, or for a non-finite result.
    internal static double? MeanMotion(CelestialBody body, double r, Vec2D velocity, double h)
    {
        double mu = body.Mu;
        if (!(mu > 0 && r > 0)) return null;
        // beta is the inverse semi-major axis; zero or below means the vessel is not bound.
        double beta = 2 / r - velocity.LengthSquared / mu;
        if (!(beta > 0)) return null; // hyperbolic or parabolic: no orbit to count crossings of

        double semiLatusRectum = 1 / beta;
        // e² = 1 - h²·beta/mu. The Max guards against a slightly negative value from rounding on a
        // near-circular orbit.
        double eccentricity = Math.Sqrt(Math.Max(0, 1 - h * h * beta / mu));
        // 1/beta times (1 - e) is the periapsis radius, so an orbit dipping under the mean radius
        // yields nothing.
        if (!(semiLatusRectum * (1 - eccentricity) > body.Radius)) return null; // a suborbital hop is not a survey pass

        double result = Math.Sqrt(mu * beta * beta * beta);
        return double.IsFinite(result) && result > 0 ? result : null;
    }

    /// <summary>Whether an angle lies within a sweep of <paramref name="sweep"/> radians
    /// (signed - the bearing moves this way) starting at <paramref name="from"/>.</summary>
    internal static bool OnSweep(double angle, double from, double sweep)
    {
        double offset = ResourceDeposits.Normalize(sweep >= 0 ? angle - from : from - angle);
        // An offset just under a full turn is rounding from an angle at the start of the sweep, so
        // it counts as on it.
        if (offset > Math.Tau - 1e-12) offset = 0; // a full turn is no offset
        return offset <= Math.Abs(sweep) + 1e-12;
    }

    // ---- mining ---------------------------------------------------------

    /// <summary>A resting mining vessel reveals the deposits under its deployed extractors.</summary>
    private static void RevealUnder(WorldState world, Vessel vessel, IReadOnlyList<VesselBlueprintRuntimeInfo.PartEntry> survey)
    {
        // No surface, nothing to reveal.
        var body = vessel.PrimaryBody;
        if (!ResourceProfile.HasGround(body)) return;

        // A moving vessel does not mine.
        if (!vessel.Sleeping && vessel.State.Velocity.Length > 1) return;

        // A vessel whose rig is unchanged since the last record has nothing new to reveal.
        var caches = vessel.Caches ??= new VesselCaches();
        // Returning here skips Record. The record below is taken even when no body is near, so
        // nothing is retried until the rig changes.
        if (caches.SurveyRig.Matches(vessel, world.Survey)) return;

        if (ColonyBudget.NearBody(world, vessel) is not null)
        {
            for (int i = 0; i < survey.Count; i++)
            {
                var entry = survey[i];
                if (entry.Def.Extractor is null) continue;
                if (!vessel.State.DeployedDeployableIds.Contains(entry.Part.InstanceId)) continue;
                double angle = ColonyBudget.PartSurfaceAngle(vessel, entry.Part, entry.Def);
                var deposit = ResourceDeposits.At(body, angle, world.Survey);
                if (deposit is not null && !world.Survey.IsRevealed(deposit)) Reveal(world, deposit, vessel.Id, RevealMethod.Mining);
            }
        }
        caches.SurveyRig.Record(vessel, world.Survey);
    }

    // ---- sector sampling --------------------------------------------------

    /// <summary>Samples the sector at <paramref name="angle"/> on a ground-bearing body other than the home world,
    /// once: marks it sampled, reveals the deposits reaching into it and raises a <see cref="SectorSampledEvent"/>.</summary>
    public static void SampleSector(WorldState world, CelestialBody body, double angle, string? byVesselId = null)
    {
        if (!ResourceProfile.HasGround(body) || IsHomeWorld(world, body)) return;

        int sector = ResourceDeposits.SectorOf(body, angle);
        // Marking the sector sampled before revealing means a later rock from the same sector
        // returns here, with no second event.
        if (sector < 0 || world.Survey.IsSampled(body.Id, sector)) return; // no sector, or one already sampled

        world.Survey.MarkSampled(body.Id, sector);
        world.Survey.MarkSurveyed(body.Id);

        int found = 0;
        var deposits = ResourceDeposits.Of(body);
        for (int i = 0; i < deposits.Count; i++)
        {
            // Only newly revealed deposits count toward found.
            if (ResourceDeposits.Reaches(body, deposits[i], sector) && Reveal(world, deposits[i], byVesselId, RevealMethod.Sample)) found++;
        }

        // The event is raised even when found is zero.
        world.SimEvents.Add(new SectorSampledEvent
        {
            BodyId = body.Id,
            Sector = sector,
            Found = found,
            VesselId = byVesselId,
            WasActive = byVesselId is not null && world.ActiveVesselId == byVesselId,
        });
    }

    /// <summary>Whether the body is the home body of the home system.</summary>
    private static bool IsHomeWorld(WorldState world, CelestialBody body)
        => body.Id == world.HomeBodyId && world.Galaxy.CurrentSystemId == world.Galaxy.HomeSystemId;

    /// <summary>Whether a vessel holds any rock, stored in a part or carried by its astronaut.</summary>
    private static bool HoldsRocks(Vessel vessel)
        => vessel.State.StoredRocksByPart.Count > 0 || vessel.State.Astronaut?.HeldRock is not null;

    /// <summary>Delivers a vessel's rocks at a base: when at least one of them still tells something and the vessel
    /// is at a base, every rock it holds samples its sector.</summary>
    private static void DeliverSamples(WorldState world, Vessel vessel)
    {
        var held = vessel.State.Astronaut?.HeldRock;
        var stored = vessel.State.StoredRocksByPart;
        if (held is null && stored.Count == 0) return;

        bool eligible = held is not null && Tells(world, held);
        if (!eligible)
            foreach (var (_, rocks) in stored)
            {
                // Stops at the first rock that tells.
                for (int i = 0; i < rocks.Count && !eligible; eligible = Tells(world, rocks[i]), i++) { }
                if (eligible) break;
            }
        // Once any one rock tells, every held and stored rock is sampled. Rocks whose sector is
        // already sampled return early inside SampleSector.
        if (!eligible || !AtBase(world, vessel)) return;

        if (held is not null) SampleRock(world, held, vessel.Id);
        foreach (var (_, rocks) in stored)
            for (int i = 0; i < rocks.Count; i++) SampleRock(world, rocks[i], vessel.Id);
    }

    /// <summary>Rocks dropped on the ground are delivered when they lie at a base.</summary>
    private static void DeliverDroppedRocks(WorldState world)
    {
        var dropped = world.DroppedRocks;
        if (dropped.Count == 0) return;
        for (int i = 0; i < dropped.Count; i++)
        {
            var item = dropped[i];
            var body = world.SolarSystem.TryById(item.BodyId);
            // A dropped rock stays listed, but once its sector is sampled Tells is false and it is
            // skipped.
            if (body is null || !Tells(world, item.Sample)) continue;
            // The rock lies on the local surface radius at its angle.
            var target = new Vec2D(Math.Cos(item.SurfaceAngle), Math.Sin(item.SurfaceAngle)) * body.SurfaceRadiusAt(item.SurfaceAngle);
            if (IsBaseAt(world, body, target))
                SampleRock(world, item.Sample, null);
        }
    }

    /// <summary>A rock tells when its own sector lies on a ground-bearing body other than the home world and has
    /// not been sampled yet.</summary>
    internal static bool Tells(WorldState world, RockSample rock)
    {
        var body = world.SolarSystem.TryById(rock.BodyId);
        if (body is null || IsHomeWorld(world, body) || !ResourceProfile.HasGround(body)) return false;
        int sector = SampleSector(body, rock);
        return sector >= 0 && !world.Survey.IsSampled(body.Id, sector);
    }

    /// <summary>Samples the sector a rock belongs to, at the middle of that sector.</summary>
    private static void SampleRock(WorldState world, RockSample rock, string? vesselId)
    {
        var body = world.SolarSystem.TryById(rock.BodyId);
        if (body is null) return;
        int sector = SampleSector(body, rock);
        if (sector < 0) return;
        // Max guards against a zero sector count. With 8 sectors, sector 3 is sampled at 3.5·π/4.
        double width = Angles.TwoPi / Math.Max(1, ResourceDeposits.SectorCount(body));
        SampleSector(world, body, (sector + 0.5) * width, vesselId);
    }

    /// <summary>The sector a rock belongs to, taken at the centre of the rock's cell; -1 when the body has no
    /// rock field.</summary>
    public static int SampleSector(CelestialBody body, RockSample rock)
    {
        var def = body.Appearance.Rocks;
        if (def is null) return -1;
        long count = SurfaceRocks.CellCount(def, body.Radius);
        // This wraps a negative cell into range. Cell -1 with 100 cells gives 99.
        long cell = (rock.Cell % count + count) % count;
        return ResourceDeposits.SectorOf(body, (cell + 0.5) * Angles.TwoPi / count);
    }

    /// <summary>Whether a vessel sits at a colony base on the body it is near.</summary>
    public static bool AtBase(WorldState world, Vessel vessel)
    {
        var body = ColonyBudget.NearBody(world, vessel);
        return body is not null && IsBaseAt(world, body, vessel.State.Position, vessel);
    }

    /// <summary>Whether a position on a body counts as a base: anywhere on the home world, otherwise within two
    /// kilometres of another colony vessel with base parts.</summary>
    public static bool IsBaseAt(WorldState world, CelestialBody body, Vec2D position, Vessel? deliverer = null)
    {
        if (IsHomeWorld(world, body)) return true;
        var vessels = world.Vessels;
        for (int i = 0; i < vessels.Count; i++)
        {
            var vessel = vessels[i];
            // The delivering vessel never counts as its own base.
            if (vessel == deliverer || vessel.Kind != VesselKind.Player || vessel.PrimaryBody != body || vessel.Blueprint is null) continue;
            // 4,000,000 is 2,000 m squared, compared without a square root.
            if ((vessel.State.Position - position).LengthSquared > 4_000_000) continue;

            var entry = VesselBlueprintRuntimeInfo.Of(vessel, vessel.Blueprint);
            if (entry.BasePartCount != 0 && ColonyBudget.IsColonyMember(world, vessel, body)) return true;
        }
        return false;
    }

    /// <remarks>One door: ALL reveals (mining, telescope, scanner and sample finds) pass through it.</remarks>
    private static bool Reveal(WorldState world, ResourceDeposit deposit, string? vesselId, RevealMethod method)
    {
        // Survey.Reveal returning false means the deposit was already known. That stops a second
        // event, which is how each deposit is raised only once.
        if (!world.Survey.Reveal(deposit)) return false;
        world.Survey.MarkSurveyed(deposit.BodyId);
        world.SimEvents.Add(new DepositRevealedEvent
        {
            DepositId = deposit.Id,
            BodyId = deposit.BodyId,
            Kind = deposit.Kind,
            Richness = deposit.Richness,
            Method = method,
            VesselId = vesselId,
        });
        return true;
    }
}

/// <summary>A deposit's existence becoming known to the player: by telescope, scanner, sample, or the mining that uncovered it.</summary>
/// <remarks>Raised once per deposit.</remarks>
public sealed class DepositRevealedEvent : SimEvent
{
    public required string DepositId { get; init; }
    public required string BodyId { get; init; }
    public ResourceKind Kind { get; init; }
    public int Richness { get; init; }
    public RevealMethod Method { get; init; }
    public string? VesselId { get; init; }
}

/// <summary>A sector of a body was sampled and <see cref="Found"/> deposits were revealed there - possibly zero.</summary>
public sealed class SectorSampledEvent : SimEvent, IActiveVesselScopedEvent
{
    public required string BodyId { get; init; }
    public int Sector { get; init; }
    public int Found { get; init; }
    public string? VesselId { get; init; }
    /// <summary>Whether the credited vessel was the active one when the sample resolved.</summary>
    public bool WasActive { get; init; }
}
