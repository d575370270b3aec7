/*
 * Plans the burn that carries the active vessel out of its star system onto a straight line
 * towards a target star, using two-dimensional patched conics. Solve first coasts the present
 * orbit through each sphere-of-influence exit up to the stellar boundary, and reports the vessel
 * as on course if that crossing already points at the target. Otherwise it seeds either an
 * immediate velocity change or a timed prograde burn, using coarse sampling and golden-section
 * search against a local asymptote. It then Newton-refines that burn against the angle and
 * fractional speed error where the path crosses the boundary. The class keeps no state; continuity
 * between calls comes only from the previous solution the caller passes back.
 */
using GarleZa.Core.Bodies;
using GarleZa.Core.Galaxy;
using GarleZa.Core.Maths;
using GarleZa.Core.Sim;

namespace GarleZa.Core.Orbit;

/// <summary>Plans the departure burn that sends the active vessel out of the current star system towards a target star.</summary>
/// <remarks>
/// The current orbit is followed through its patched-conic exits to the stellar boundary. When that path already
/// points at the target, the vessel is reported as on course. Otherwise either an immediate burn or a timed
/// prograde burn on the current orbit is searched and then Newton-refined, so that the boundary crossing aims at
/// the target at the chosen cruise speed.
/// </remarks>
public static class StellarDeparturePlanner
{
    public const double RecommendedExcessSpeedMetresPerSecond = 899377.374;

    /// <summary>Stellar-transit cruise cap, 0.05c (about 15,000 km/s).</summary>
    public const double MaximumCruiseSpeedMetresPerSecond = 1.49896229e7;

    /// <summary>Minimum stellar cruise rate, 5 km/s.</summary>
    public const double MinimumCruiseSpeedMetresPerSecond = 5000;

    /// <summary>Fast cruise preset we may offer (100 km/s).</summary>
    public const double FastCruisePresetMetresPerSecond = 1.0e5;
    /// <summary>Terminal steering tolerance, 1 mrad.</summary>
    public const double OnCourseAngleToleranceRadians = 0.001;
    /// <summary>
    /// Tighter than the 1 mrad on-course tolerance; every returned burn must pass this after
    /// re-propagation, and ReachesAim uses it to accept a candidate.
    /// </summary>
    private const double ExactRouteAngleToleranceRadians = 0.00025; // 0.25 mrad
    /// <summary>
    /// Periapsis floor around the star itself, in star radii, used when the local excess is
    /// computed at the level whose parent is the root.
    /// </summary>
    private const double StarPeriapsisFloorRadii = 10;
    /// <summary>
    /// Coarse burn-time samples per orbit; with a 5,120 s period they fall 20 s apart.
    /// </summary>
    private const int BurnTimeSamples = 256;
    /// <summary>
    /// Direction samples around the full circle for an immediate burn, 3.75 degrees apart.
    /// </summary>
    private const int ImmediateDirectionSamples = 96;
    /// <summary>
    /// Golden-section iterations; each keeps 0.618 of the bracket, so 28 of them leave about 1.4e-6
    /// of its starting width.
    /// </summary>
    private const int RefinementIterations = 28;
    /// <summary>
    /// The departure-date sample count is the ancestor period divided by the shortest inner period,
    /// times 12, held between 360 and 16,384.
    /// </summary>
    private const int MinimumDateSamples = 360;
    private const int MaximumDateSamples = 16_384;
    private const int DateSamplesPerInnerPeriod = 12;
    /// <summary>
    /// Newton loops stop after this many steps; each step may be halved up to NewtonHalvings times,
    /// down to 1/128 of its full length.
    /// </summary>
    private const int NewtonIterations = 24;
    private const int NewtonHalvings = 8;
    /// <summary>
    /// Forward-difference steps for the Jacobian in burn time and in post-burn speed.
    /// </summary>
    private const double NewtonTimeStepSeconds = 0.5;
    private const double NewtonSpeedStepMetresPerSecond = 0.5;
    /// <summary>
    /// Both residual components must fall below these for Newton to stop early: the angle in
    /// radians, and the speed as a fraction of the aim speed.
    /// </summary>
    private const double ConvergedAngleRadians = 1e-11;
    private const double ConvergedSpeedFraction = 1e-10;
    /// <summary>
    /// Speeds at or below this count as zero when dividing or normalising.
    /// </summary>
    private const double MinimumUsableSpeed = 1e-6;
    /// <summary>
    /// (sqrt(5) - 1) / 2, the fraction of a bracket that golden-section search keeps.
    /// </summary>
    private const double InverseGoldenRatio = 0.6180339887498949;

    /// <summary>Cruise-speed control values: 5 km/s, their rounded geometric mean, and 100 km/s.</summary>
    public static IReadOnlyList<double> CruiseSpeedOptions()
    {
        double minimum = MinimumCruiseSpeedMetresPerSecond;
        double fast = FastCruisePresetMetresPerSecond;
        // Rounded to whole km/s: sqrt(5,000 × 100,000) ≈ 22,360.7 m/s becomes 22,000.
        double middle = Math.Round(Math.Sqrt(minimum * fast) / 1000.0) * 1000.0;
        return new[] { minimum, middle, fast };
    }

    /// <summary>Clamp optional custom cruise input to the existing stellar-speed limits.</summary>
    public static double ClampCustomCruiseSpeed(double metresPerSecond)
        => !double.IsFinite(metresPerSecond) || metresPerSecond <= 0
            ? double.NaN
            : Math.Clamp(metresPerSecond, MinimumCruiseSpeedMetresPerSecond, MaximumCruiseSpeedMetresPerSecond);

    /// <summary>
    /// The cruise speed that <see cref="Solve"/> uses: the chosen value clamped to the stellar-speed limits,
    /// or the minimum when no finite value was chosen.
    /// </summary>
    public static double EffectiveCruiseSpeed(double chosenMetresPerSecond)
        => !double.IsFinite(chosenMetresPerSecond)
            ? MinimumCruiseSpeedMetresPerSecond
            : Math.Clamp(chosenMetresPerSecond, MinimumCruiseSpeedMetresPerSecond, MaximumCruiseSpeedMetresPerSecond);

    /// <summary>One-way time, in years, to cover a distance at a constant cruise speed.</summary>
    public static double TripYears(double distanceLightYears, double cruiseMetresPerSecond)
        => distanceLightYears * AstronomicalUnits.MetresPerLightYear / cruiseMetresPerSecond / AstronomicalUnits.SecondsPerJulianYear;

    /// <summary>Straight-line distance from the current system to the destination, in light-years.</summary>
    public static double DepartureDistanceLightYears(WorldState world, StarSystemDef target)
    {
        // An unknown current system id falls back to Sol, as in Solve and EstimateDeltaV, so
        // distance is always measured from some catalogued star.
        StarSystemDef current = GalacticCatalog.Default.TryById(world.Galaxy.CurrentSystemId) ?? GalacticCatalog.Default.Sol;
        return (target.PositionLightYears - current.PositionLightYears).Length;
    }

    /// <summary>
    /// Patched-conics ΔV estimate for the current ship state at the best departure date.
    /// Returns NaN when there is no vessel, the vessel is already interstellar, the orbit is not
    /// elliptic, or the star↔target bearing is unavailable.
    /// </summary>
    public static double EstimateDeltaV(WorldState world, StarSystemDef target, double cruiseMetresPerSecond)
    {
        // With no vessels there is no active vessel to read.
        if (world.Vessels.Count == 0) return double.NaN;
        Vessel vessel = world.ActiveVessel;
        if (world.Galaxy.IsInterstellar(vessel.Id)) return double.NaN;

        StarSystemDef source = GalacticCatalog.Default.TryById(world.Galaxy.CurrentSystemId) ?? GalacticCatalog.Default.Sol;
        Vec2D directionData = target.PositionLightYears - source.PositionLightYears;
        // Coincident source and target stars (squared separation at most 1e-24 ly², so under 1e-12
        // ly) give no direction to normalise.
        if (directionData.LengthSquared <= 1e-24) return double.NaN;

        CelestialBody currentBody = vessel.PrimaryBody;
        KeplerianElements? currentOrbit = OrbitSolver.FromStateVector(vessel.State.Position, vessel.State.Velocity, currentBody.Mu);
        // Needs a bound orbit, so that the periapsis speed from vis-viva is defined.
        if (currentOrbit is null || !currentOrbit.IsElliptic) return double.NaN;

        Vec2D desiredHeliocentricAsymptote = directionData.Normalized() * cruiseMetresPerSecond;
        CelestialBody sun = world.SolarSystem.Sun;
        // When the vessel orbits the star directly, the heliocentric asymptote is already the
        // local one. Otherwise TryBestDepartureDate replaces it with the excess needed relative to
        // the vessel's primary at the cheapest date.
        Vec2D desiredLocalAsymptote = desiredHeliocentricAsymptote;
        if (!ReferenceEquals(currentBody, sun) && !TryBestDepartureDate(currentBody, sun, desiredHeliocentricAsymptote,
            world.EvalTime, out _, out desiredLocalAsymptote))
            return double.NaN;

        double currentPeriapsis = currentOrbit.PeriapsisRadius;
        // Vis-viva speed at the current periapsis.
        double speedAtPeriapsis = Math.Sqrt(currentBody.Mu * (2 / currentPeriapsis - 1 / currentOrbit.SemiMajorAxis));
        // ΔV of a single prograde burn at periapsis: the hyperbolic periapsis speed sqrt(v∞² +
        // 2μ/rp) minus the present periapsis speed. For μ = 3.986e14, rp = 6.771e6 m on a circular
        // orbit and v∞ = 3,000 m/s, that is about 11,258 − 7,673 ≈ 3,585 m/s. When the orbit
        // already carries more energy the result is negative, and it clamps to 0.
        return Math.Max(Math.Sqrt(desiredLocalAsymptote.LengthSquared + 2 * currentBody.Mu / currentPeriapsis) - speedAtPeriapsis, 0);
    }

    /// <summary>
    /// Returns null in several cases: there is no vessel, the vessel is interstellar, departure
    /// preparation is required, the stars coincide, the orbit is unusable, or no candidate is
    /// found. It also returns null when the candidate fails the final 0.25 mrad re-propagation
    /// check. previous only affects timing when it names the same vessel and target and was not on
    /// course.
    /// </summary>
    public static StellarDepartureSolution? Solve(WorldState world, StarSystemDef target, bool enginesActive,
        double cruiseMetresPerSecond = double.NaN, StellarDepartureSolution? previous = null)
    {
        ArgumentNullException.ThrowIfNull(world);
        ArgumentNullException.ThrowIfNull(target);
        if (world.Vessels.Count == 0) return null;
        Vessel vessel = world.ActiveVessel;
        if (world.Galaxy.IsInterstellar(vessel.Id)) return null;
        if (ManeuverSystem.RequiresDeparturePreparation(world, vessel, previous)) return null;

        StarSystemDef source = GalacticCatalog.Default.TryById(world.Galaxy.CurrentSystemId) ?? GalacticCatalog.Default.Sol;
        Vec2D directionData = target.PositionLightYears - source.PositionLightYears;
        if (directionData.LengthSquared <= 1e-24) return null;

        // A NaN default means the 5 km/s minimum.
        double cruiseSpeed = EffectiveCruiseSpeed(cruiseMetresPerSecond);
        // Aim measures errors at the star's sphere-of-influence radius, in metres from the star.
        Aim aim = new(source.PositionLightYears, target.PositionLightYears, cruiseSpeed, StellarSoiBoundary.RadiusMetres(source));
        CelestialBody currentBody = vessel.PrimaryBody;
        CelestialBody sun = world.SolarSystem.Sun;
        double currentEvalTime = world.EvalTime;

        // If the state vector yields no elements, the vessel's rail elements are used instead.
        KeplerianElements? currentOrbit = OrbitSolver.FromStateVector(vessel.State.Position, vessel.State.Velocity, currentBody.Mu)
            ?? vessel.Rails?.Elements;
        if (currentOrbit is null || currentOrbit.IsRailUsable != true) return null;

        // Caps how many patched-conic exits any propagation follows, scaled with the body count.
        int traversalBudget = PatchedConicsChain.TraversalBudgetForBodyCount(world.SolarSystem.Bodies.Count);
        // departureMinimum is true when the unpowered path reaches the stellar boundary outbound
        // on a hyperbola. Its crossing velocity and position feed both the on-course test and the
        // immediate-burn speed floor.
        bool departureMinimum = TryBuildEscapeLegs(currentOrbit, currentBody, currentEvalTime, sun, aim.BoundaryMetres, traversalBudget,
            out IReadOnlyList<StellarDepartureLeg> legs, out Vec2D minimumRootAsymptote, out Vec2D minimumBoundaryPosition, out double minimumBoundaryEvalTime);

        // The current path already leaves the star towards the target: report it without a burn.
        if (departureMinimum && Math.Abs(aim.SignedErrorRadians(minimumBoundaryPosition, minimumRootAsymptote)) <= OnCourseAngleToleranceRadians)
        {
            return new StellarDepartureSolution
            {
                ActiveVesselId = vessel.Id,
                TargetSystemId = target.Id,
                BurnTime = currentEvalTime,
                BurnPosition = vessel.State.Position,
                PreBurnVelocity = vessel.State.Velocity,
                PostBurnVelocity = vessel.State.Velocity,
                GuidanceDirection = Vec2D.Zero,
                Legs = legs,
                RootAsymptoticVelocity = minimumRootAsymptote,
                RootBoundaryPosition = minimumBoundaryPosition,
                RootBoundaryEvalTime = minimumBoundaryEvalTime,
                IsOnCourse = true,
                BurnNow = false,
                ProtectionSeconds = ManeuverProtectionWindow.ForOrbit(currentOrbit),
                CruiseSpeedMetresPerSecond = cruiseSpeed
            };
        }

        // Timed burns need a finite positive period to sweep.
        bool planElliptic = currentOrbit.IsElliptic && double.IsFinite(currentOrbit.Period) && currentOrbit.Period > 0;

        // A prior solution counts only for the same vessel and target, and only if it actually
        // planned a burn.
        bool supportsPriorRoute = previous is not null && !previous.IsOnCourse && previous.ActiveVesselId == vessel.Id &&
                                  previous.TargetSystemId == target.Id;
        bool previousHoldInWindow = supportsPriorRoute && previous!.InWindow(currentEvalTime);
        // With the engines running, a prior burn-now solution, or one whose window is still open, is held.
        bool burnNowHold = enginesActive && supportsPriorRoute && (previous!.BurnNow || previousHoldInWindow);
        // Without engines, an elliptic plan keeps the prior burn time and position while the prior
        // window is open.
        bool planHold = planElliptic && !enginesActive && previousHoldInWindow;
        // Orbits without a usable period can only take an immediate burn.
        bool immediate = !planElliptic || burnNowHold;

        // Off an elliptic orbit, or while a burn-now hold applies, solve an immediate burn first. When it misses
        // the aim on an elliptic orbit, accept the planned burn only if it falls inside the prior protection window.
        BurnCandidate? candidate;
        if (immediate)
        {
            // When the coast already escapes, the aim speed is raised to at least the coast's
            // crossing speed. A 4,000 m/s coast against a 5,000 m/s cruise keeps 5,000, while an
            // 8,000 m/s coast aims at 8,000.
            Aim timingAim = !departureMinimum ? aim : aim with { Speed = Math.Max(cruiseSpeed, minimumRootAsymptote.Length) };
            // A held burn-now solution restarts Newton from its own ΔV; otherwise the first try is
            // a zero burn.
            Vec2D warmStart = burnNowHold ? previous!.PostBurnVelocity - previous.PreBurnVelocity : Vec2D.Zero;
            candidate = SolveImmediate(vessel.State.Position, vessel.State.Velocity, currentBody, sun,
                currentEvalTime, timingAim, warmStart, traversalBudget);
            // The raised aim is adopted only when the burn reaches it, so the reported cruise
            // speed follows what the burn achieves.
            if (candidate is not null && ReachesAim(candidate.Value, currentBody, sun, timingAim, traversalBudget))
                aim = timingAim;
            else if (planElliptic)
            {
                // Here planElliptic is true, so immediate came from burnNowHold and previous is
                // non-null. A missed immediate candidate is otherwise kept and left to the final
                // check.
                BurnCandidate? forced = SolvePlanned(currentOrbit, currentBody, sun, currentEvalTime, aim, traversalBudget);
                if (forced is not null && Math.Abs(forced.Value.Time - currentEvalTime) <= previous!.ProtectionSeconds)
                    (candidate, immediate) = (forced, false);
            }
        }
        else
        {
            candidate = SolvePlanned(currentOrbit, currentBody, sun, currentEvalTime, aim, traversalBudget);
        }
        if (candidate is null) return null;

        OrbitState preBurn = candidate.Value.PreBurn;
        // Post-burn elements at the burn point; propagation from here decides acceptance.
        if (OrbitSolver.FromStateVector(preBurn.Position, candidate.Value.PostBurnVelocity, currentBody.Mu) is not { } postOrbit)
            return null;

        IReadOnlyList<StellarDepartureLeg> lockedLegs;
        Vec2D lockedRootAsymptote;
        Vec2D lockedBoundaryPosition;
        double lockedBoundaryEvalTime;
        // Rebuilds the legs from the chosen burn, so the returned path, crossing and time are
        // those of the burn itself rather than of the search.
        bool lockedOnCourse = TryBuildEscapeLegs(postOrbit, currentBody, candidate.Value.Time, sun, aim.BoundaryMetres, traversalBudget,
            out lockedLegs, out lockedRootAsymptote, out lockedBoundaryPosition, out lockedBoundaryEvalTime);
        if (!lockedOnCourse || Math.Abs(aim.SignedErrorRadians(lockedBoundaryPosition, lockedRootAsymptote)) > ExactRouteAngleToleranceRadians)
            return null;

        // An immediate burn steers along the ΔV from the present velocity. A planned burn is
        // tangential, so its ΔV is parallel to the pre-burn velocity. A non-negative dot product
        // means speeding up and guidance points along the vessel's present velocity; otherwise it
        // points against it.
        Vec2D guidanceDirection = immediate
            ? candidate.Value.PostBurnVelocity - vessel.State.Velocity
            : candidate.Value.PostBurnVelocity - candidate.Value.PreBurn.Velocity is { } residual && residual.Dot(candidate.Value.PreBurn.Velocity) >= 0
                ? vessel.State.Velocity
                : -vessel.State.Velocity;
        // A zero ΔV cannot be normalised, so the direction of the post-burn velocity is used
        // instead.
        if (guidanceDirection.LengthSquared <= 1e-12)
            guidanceDirection = candidate.Value.PostBurnVelocity;

        // While a hold applies, burn time, position and protection window come from the previous
        // solution, so the node stays put; velocities and legs still come from this solve.
        StellarDepartureSolution? holdSource = burnNowHold || planHold ? previous : null;
        double protectionSeconds = holdSource?.ProtectionSeconds ?? ManeuverProtectionWindow.ForOrbit(currentOrbit);
        // && binds tighter than ||. An immediate burn always burns now; a timed one does so only
        // with engines running and the burn inside the protection window.
        bool ignitionProtected = immediate || enginesActive && Math.Abs(candidate.Value.Time - currentEvalTime) <= protectionSeconds;
        return new StellarDepartureSolution
        {
            ActiveVesselId = vessel.Id,
            TargetSystemId = target.Id,
            BurnTime = holdSource?.BurnTime ?? candidate.Value.Time,
            BurnPosition = holdSource?.BurnPosition ?? candidate.Value.PreBurn.Position,
            PreBurnVelocity = candidate.Value.PreBurn.Velocity,
            PostBurnVelocity = candidate.Value.PostBurnVelocity,
            GuidanceDirection = guidanceDirection.Normalized(),
            Legs = lockedLegs,
            RootAsymptoticVelocity = lockedRootAsymptote,
            RootBoundaryPosition = lockedBoundaryPosition,
            RootBoundaryEvalTime = lockedBoundaryEvalTime,
            IsOnCourse = false,
            BurnNow = ignitionProtected,
            ProtectionSeconds = protectionSeconds,
            CruiseSpeedMetresPerSecond = aim.Speed
        };
    }

    /// <summary>
    /// Finds the best timed prograde burn over one revolution of the current orbit, then Newton-polishes
    /// burn time and post-burn speed against the aim's angular and speed residuals.
    /// </summary>
    private static BurnCandidate? SolvePlanned(KeplerianElements currentOrbit, CelestialBody currentBody, CelestialBody sun,
        double currentEvalTime, Aim aim, int traversalBudget)
    {
        // For a child body, convert the desired stellar asymptote into the local excess at the best
        // departure date and open the search window half a revolution before that date.
        Vec2D locallyArrivingDepartureAsymptote = aim.Direction * aim.Speed;
        Vec2D desiredLocalAsymptote;
        double timingWindowStart;
        if (ReferenceEquals(currentBody, sun))
        {
            desiredLocalAsymptote = locallyArrivingDepartureAsymptote;
            timingWindowStart = currentEvalTime;
        }
        else
        {
            if (!TryBestDepartureDate(currentBody, sun, locallyArrivingDepartureAsymptote, currentEvalTime,
                out double bestDepartureDate, out desiredLocalAsymptote))
                return null;
            // Opens half a revolution of the vessel's orbit before the best date, but never before
            // now, so the one-period sweep brackets that date. For a 90-minute orbit and a best
            // date 10 minutes away, it starts now.
            timingWindowStart = Math.Max(currentEvalTime, bestDepartureDate - .5 * currentOrbit.Period);
        }
        // The coarse seed matches only the local asymptote; the refinement below measures against
        // the real stellar crossing.
        BurnCandidate? rough = FindTimedTangentialBurn(currentOrbit, currentBody, currentEvalTime, timingWindowStart, desiredLocalAsymptote);
        if (rough is null) return null;

        BurnCandidate? polished = RefineTangential(currentOrbit, currentBody, sun, currentEvalTime, rough.Value, aim, traversalBudget);
        // RefineTangential never moves a burn before now, so a time that is not after now means
        // the burn was pinned to the present. A null result, a future burn, or one that reaches
        // the aim is returned as is.
        if (polished is not { } refined || refined.Time > currentEvalTime || ReachesAim(refined, currentBody, sun, aim, traversalBudget))
            return polished;

        // The refined burn is not in the future and misses the aim: retry from the same seed one revolution later.
        KeplerianElements successorOrbit = currentOrbit;
        CelestialBody primary = currentBody;
        // Same orbital phase one full period later, which gives the refinement room to move the
        // burn in either direction.
        BurnCandidate successor = rough.Value with { Time = rough.Value.Time + currentOrbit.Period };
        return RefineTangential(successorOrbit, primary, sun, currentEvalTime, successor, aim, traversalBudget);
    }

    /// <summary>
    /// Scans one period of the ancestor that orbits the root for the date at which the local excess
    /// velocity needed at the primary is smallest, then golden-section refines that date.
    /// </summary>
    private static bool TryBestDepartureDate(CelestialBody primary, CelestialBody root, Vec2D desiredRootAsymptote,
        double evalTime, out double date, out Vec2D localExcess)
    {
        // Defaults returned when no date is found.
        date = evalTime;
        localExcess = Vec2D.Zero;
        CelestialBody current = primary;
        double innerPeriod = double.PositiveInfinity;
        // Climbs from the primary to the ancestor whose parent is the root, recording the shortest
        // elliptic period below that ancestor. A primary that orbits the root directly leaves
        // innerPeriod infinite.
        while (current.Parent is not null && !ReferenceEquals(current.Parent, root))
        {
            if (current.Orbit is { IsElliptic: true } orbit)
                innerPeriod = Math.Min(innerPeriod, orbit.Period);
            current = current.Parent;
        }

        // A chain that ends without reaching the root, or an ancestor on an unbound orbit, has no
        // period to scan.
        if (current.Parent is null || current.Orbit is not { IsElliptic: true } periodOrbit) return false;
        double period = periodOrbit.Period;
        if (!double.IsFinite(period) || period <= 0) return false;
        // A 365-day ancestor period over a 1-day inner period gives 4,380 samples; over a 27-day
        // inner period it gives 163, which is raised to 360.
        int samples = double.IsFinite(innerPeriod)
            ? (int)Math.Clamp(Math.Ceiling(period / innerPeriod * DateSamplesPerInnerPeriod), MinimumDateSamples, MaximumDateSamples)
            : MinimumDateSamples;
        double step = period / samples;
        double bestDate = double.NaN;
        double bestSpeed = double.PositiveInfinity;
        for (int i = 0; i < samples; i++)
        {
            double candidateDate = evalTime + step * i;
            if (!TryLocalExcess(primary, root, desiredRootAsymptote, candidateDate, out Vec2D candidateExcess)) continue;
            // Squared speeds are compared throughout, so bestSpeed holds a squared value.
            double candidateSpeed = candidateExcess.LengthSquared;
            // Only strict improvements replace the best, so the earliest of equal minima wins.
            if (candidateSpeed >= bestSpeed) continue;
            bestSpeed = candidateSpeed;
            bestDate = candidateDate;
        }

        if (double.IsNaN(bestDate)) return false;
        // Brackets one sample either side of the best date, never reaching before the start time.
        double low = Math.Max(evalTime, bestDate - step);
        double high = bestDate + step;
        for (int i = 0; i < RefinementIterations; i++)
        {
            double a = high - (high - low) * InverseGoldenRatio;
            double b = low + (high - low) * InverseGoldenRatio;
            // Dates where the excess cannot be computed count as infinitely costly, which pushes
            // the bracket away from them.
            double aResidual = TryLocalExcess(primary, root, desiredRootAsymptote, a, out Vec2D aExcess) ? aExcess.LengthSquared : double.PositiveInfinity;
            double bResidual = TryLocalExcess(primary, root, desiredRootAsymptote, b, out Vec2D bExcess) ? bExcess.LengthSquared : double.PositiveInfinity;
            if (aResidual < bResidual) high = b;
            else low = a;
        }

        double refined = .5 * (low + high);
        // The refined midpoint replaces the sampled best only if it is no worse.
        if (TryLocalExcess(primary, root, desiredRootAsymptote, refined, out Vec2D refinedExcess) &&
            refinedExcess.LengthSquared <= bestSpeed)
        {
            date = refined;
            localExcess = refinedExcess;
            return true;
        }
        date = bestDate;
        // Falls back to the best sample and recomputes its excess.
        return TryLocalExcess(primary, root, desiredRootAsymptote, bestDate, out localExcess);
    }

    /// <summary>
    /// Recursively turns the root-level asymptote into the velocity required at each level down to
    /// body. TryClosest gets the parent-level desired asymptote, the body's position and velocity
    /// about the parent, and a periapsis floor. Its velocity minus the body's own orbital velocity
    /// is the excess required relative to the body. Recursion depth equals the number of levels
    /// between body and root.
    /// </summary>
    private static bool TryLocalExcess(CelestialBody body, CelestialBody root, Vec2D desiredRootAsymptote,
        double evalTime, out Vec2D excess)
    {
        excess = Vec2D.Zero;
        CelestialBody? parent = body.Parent;
        // Fails for a body without a parent or orbit, which also ends the recursion if the root is
        // never reached.
        if (parent is null || body.Orbit is null) return false;
        Vec2D parentDesired;
        if (ReferenceEquals(parent, root)) parentDesired = desiredRootAsymptote;
        else if (!TryLocalExcess(parent, root, desiredRootAsymptote, evalTime, out parentDesired)) return false;

        // The body's position and velocity about its parent at the given time.
        OrbitState state = OrbitSolver.StateAtTime(body.Orbit, evalTime);
        // The star uses ten of its radii as periapsis floor; other parents use their own lower
        // bound.
        double safeFloor = ReferenceEquals(parent, root)
            ? parent.Radius * StarPeriapsisFloorRadii : parent.MinSafeManeuverRadiusLowerBound;
        if (!AsymptoteTargeting.TryClosest(state.Position, parentDesired, parent.Mu, state.Velocity, safeFloor, out Vec2D arrivingAtBody))
            return false;
        excess = arrivingAtBody - state.Velocity;
        return true;
    }

    /// <summary>
    /// Sweeps burn epochs across one full period of the current orbit, starting at the window start,
    /// and returns the prograde candidate whose outgoing asymptote best matches the desired local asymptote.
    /// </summary>
    private static BurnCandidate? FindTimedTangentialBurn(KeplerianElements currentOrbit, CelestialBody primary,
        double evalTime, double windowStart, Vec2D desiredLocalAsymptote)
    {
        double period = currentOrbit.Period;
        if (!double.IsFinite(period) || period <= 0) return null;
        double desiredSpeed = desiredLocalAsymptote.Length;
        // A near-zero desired excess gives no direction to match.
        if (desiredSpeed <= MinimumUsableSpeed) return null;

        double windowEnd = windowStart + period;
        var search = new TangentialSearch(currentOrbit, primary, evalTime, desiredLocalAsymptote, desiredSpeed);
        BurnCandidate? coarse = null;
        int coarseIndex = 0;
        // Only strictly cheaper samples replace the pick, so ties keep the earliest.
        for (int i = 0; i < BurnTimeSamples; i++)
        {
            if (search.At(windowStart + period * i / BurnTimeSamples) is not { } candidate)
                continue;
            if (coarse is not null && candidate.Cost >= coarse.Value.Cost) continue;
            coarse = candidate;
            coarseIndex = i;
        }
        if (coarse is not { } pick) return null;

        // Golden-section through the neighbouring coarse samples; if the first sample is the best,
        // also refine the phase-wrapped final bracket.
        double hstep = period / BurnTimeSamples;
        // At index 0 the lower neighbour would fall before the window, so the bracket is clipped
        // to the window start.
        double lo = Math.Max(windowStart, windowStart + (coarseIndex - 1) * hstep);
        double hi = Math.Min(windowEnd, windowStart + (coarseIndex + 1) * hstep);
        BurnCandidate inner = GoldenSection(lo, hi, search, pick);
        if (coarseIndex != 0) return inner;

        // The window end has the same orbital phase as its start, so the last sample interval is
        // index 0's other neighbour.
        BurnCandidate wrapped = GoldenSection(windowEnd - hstep, windowEnd, search, pick);
        return wrapped.Cost < inner.Cost ? wrapped : inner;
    }

    /// <summary>
    /// Two-dimensional Newton over burn time and post-burn speed, starting from the timed search result.
    /// Returns the best candidate reached when Newton stops making progress.
    /// </summary>
    private static BurnCandidate? RefineTangential(KeplerianElements currentOrbit, CelestialBody primary, CelestialBody root,
        double evalTime, BurnCandidate start, Aim aim, int budget)
    {
        // Only the seed's time and speed are used; the direction stays along the orbital velocity
        // at each trial time.
        double burnTime = start.Time, postSpeed = start.PostBurnVelocity.Length;
        // Returns null only if the seed itself cannot reach the stellar boundary.
        if (!TangentialResidual(currentOrbit, primary, root, evalTime, burnTime, postSpeed, aim, budget,
            out Vec2D residual, out BurnCandidate current))
            return null;

        for (int iteration = 0; iteration < NewtonIterations; iteration++)
        {
            // Stops on convergence, a failed finite difference, or a singular Jacobian. The
            // Jacobian columns are forward differences: residual change per second of burn time
            // and per m/s of post-burn speed.
            if (Converged(residual) || !TangentialResidual(currentOrbit, primary, root, evalTime, burnTime + NewtonTimeStepSeconds, postSpeed,
                    aim, budget, out Vec2D dTime, out _) ||
                !TangentialResidual(currentOrbit, primary, root, evalTime, burnTime, postSpeed + NewtonSpeedStepMetresPerSecond,
                    aim, budget, out Vec2D dSpeed, out _) ||
                !TryNewtonStep(residual, (dTime - residual) / NewtonTimeStepSeconds,
                    (dSpeed - residual) / NewtonSpeedStepMetresPerSecond, out Vec2D step))
                break;

            bool moved = false;
            double scale = 1;
            for (int halving = 0; halving < NewtonHalvings; halving++, scale *= .5)
            {
                // Trial times are clamped to now, so a burn is never planned in the past.
                double nextTime = Math.Max(evalTime, burnTime + step.X * scale);
                double nextSpeed = postSpeed + step.Y * scale;
                // Trials with non-positive speed or no boundary crossing are skipped, and the next
                // halving is tried.
                if (nextSpeed <= MinimumUsableSpeed || !TangentialResidual(currentOrbit, primary, root, evalTime, nextTime, nextSpeed,
                        aim, budget, out Vec2D nextResidual, out BurnCandidate nextCandidate))
                    continue;

                // Accept only steps that reduce the combined angle and speed residual.
                if (nextResidual.LengthSquared >= residual.LengthSquared) continue;
                burnTime = nextTime;
                postSpeed = nextSpeed;
                residual = nextResidual;
                current = nextCandidate;
                moved = true;
                break;
            }
            // No halving reduced the residual, so further iterations would repeat the same step.
            if (!moved) break;
        }
        // The best accepted candidate; its Cost is 0 because TangentialResidual does not score
        // cost.
        return current;
    }

    /// <summary>
    /// Evaluates a burn at burnTime that changes only speed, to postSpeed, and measures the result
    /// at the stellar boundary.
    /// </summary>
    private static bool TangentialResidual(KeplerianElements currentOrbit, CelestialBody primary, CelestialBody root, double evalTime,
        double burnTime, double postSpeed, Aim aim, int budget, out Vec2D residual, out BurnCandidate candidate)
    {
        residual = Vec2D.Zero;
        candidate = default;
        // StateAtTime takes a time offset, so burn times are measured from evalTime.
        OrbitState preBurn = OrbitSolver.StateAtTime(currentOrbit, burnTime - evalTime);
        double oldSpeed = preBurn.Velocity.Length;
        if (oldSpeed <= MinimumUsableSpeed) return false;
        // Rescaling keeps the direction; 7,700 m/s scaled to 11,000 m/s multiplies the velocity by
        // about 1.43.
        Vec2D postVelocity = preBurn.Velocity * (postSpeed / oldSpeed);
        candidate = new BurnCandidate(burnTime, preBurn, postVelocity, 0);
        return TryAimResidual(preBurn.Position, postVelocity, primary, burnTime, root, budget, aim, out residual);
    }

    /// <summary>
    /// Solves an immediate burn: refines from the warm start first, and otherwise from the best direction
    /// found by a coarse search against the desired local asymptote.
    /// </summary>
    private static BurnCandidate? SolveImmediate(Vec2D position, Vec2D velocity, CelestialBody primary, CelestialBody root,
        double evalTime, Aim aim, Vec2D warmStart, int budget)
    {
        // RefineImmediate returns a result whenever its start reaches the boundary, even without
        // improvement. The search below therefore runs only when the warm start fails, such as a
        // zero warm start whose coast never crosses the boundary.
        if (RefineImmediate(position, velocity, primary, root, evalTime, aim, warmStart, budget) is { } refined)
            return refined;

        // Fall back to a direction search, then polish from its best candidate.
        Vec2D desired = aim.Direction * aim.Speed;
        Vec2D desiredLocal = desired;
        // Away from the star, the asymptote is converted to the excess needed relative to the
        // primary at the current time.
        if (!ReferenceEquals(primary, root) && !TryLocalExcess(primary, root, desired, evalTime, out desiredLocal))
            return null;
        // The direction search seeds Newton with its ΔV; a failed search yields null.
        return FindImmediateBurn(position, velocity, primary, evalTime, desiredLocal) is { } seed
            ? RefineImmediate(position, velocity, primary, root, evalTime, aim, seed.PostBurnVelocity - velocity, budget)
            : null;
    }

    /// <summary>
    /// Newton-refines the velocity change of a burn at the current state against the aim residual,
    /// using finite differences of 0.5 m/s, and returns the best velocity change reached.
    /// </summary>
    private static BurnCandidate? RefineImmediate(Vec2D position, Vec2D velocity, CelestialBody primary, CelestialBody root,
        double evalTime, Aim aim, Vec2D start, int budget)
    {
        // The Newton unknowns are the two ΔV components; the residual is the angle error and
        // fractional speed error at the boundary.
        Vec2D delta = start;
        if (!TryAimResidual(position, velocity + delta, primary, evalTime, root, budget, aim, out Vec2D residual))
            return null;
        // Finite-difference step of 0.5 m/s on each ΔV axis.
        double h = 0.5;

        for (int iteration = 0; iteration < NewtonIterations; iteration++)
        {
            if (Converged(residual) ||
                !TryAimResidual(position, velocity + delta + new Vec2D(h, 0), primary, evalTime, root, budget, aim, out Vec2D dx) ||
                !TryAimResidual(position, velocity + delta + new Vec2D(0, h), primary, evalTime, root, budget, aim, out Vec2D dy) ||
                !TryNewtonStep(residual, (dx - residual) / h, (dy - residual) / h, out Vec2D step))
                break;

            bool moved = false;
            double scale = 1;
            // The step scales run 1, 1/2, ... 1/128, and the first that lowers the squared
            // residual norm is taken.
            for (int halving = 0; halving < NewtonHalvings; halving++, scale *= .5)
            {
                Vec2D candidateDelta = delta + step * scale;
                if (TryAimResidual(position, velocity + candidateDelta, primary, evalTime, root, budget, aim, out Vec2D candidateResidual) &&
                    candidateResidual.LengthSquared < residual.LengthSquared)
                {
                    delta = candidateDelta;
                    residual = candidateResidual;
                    moved = true;
                    break;
                }
            }

            if (!moved) break;
        }

        // The burn happens at evalTime from the given state; Cost is unused here and set to 0.
        return new BurnCandidate(evalTime, new OrbitState(position, velocity), velocity + delta, 0);
    }

    /// <summary>
    /// Checks direction only; the speed residual may still be off.
    /// </summary>
    private static bool ReachesAim(BurnCandidate burn, CelestialBody primary, CelestialBody root, Aim aim, int budget)
        => TryAimResidual(burn.PreBurn.Position, burn.PostBurnVelocity, primary, burn.Time, root, budget, aim, out Vec2D residual) &&
           Math.Abs(residual.X) <= ExactRouteAngleToleranceRadians;

    /// <summary>
    /// Both components must be within tolerance: 1e-11 rad, and a speed fraction of 1e-10.
    /// </summary>
    private static bool Converged(Vec2D residual)
        => Math.Abs(residual.X) <= ConvergedAngleRadians && Math.Abs(residual.Y) <= ConvergedSpeedFraction;

    /// <summary>
    /// Solves J·step = −residual by Cramer's rule, with first and second as the Jacobian columns.
    /// Fails when the determinant is effectively zero or not finite, or when the step is not
    /// finite.
    /// </summary>
    private static bool TryNewtonStep(Vec2D residual, Vec2D first, Vec2D second, out Vec2D step)
    {
        step = Vec2D.Zero;
        double determinant = first.X * second.Y - second.X * first.Y;
        if (Math.Abs(determinant) <= 1e-300 || !double.IsFinite(determinant)) return false;
        step = new Vec2D(-(second.Y * residual.X - second.X * residual.Y) / determinant,
                         -(-first.Y * residual.X + first.X * residual.Y) / determinant);
        return double.IsFinite(step.X) && double.IsFinite(step.Y);
    }

    /// <summary>
    /// Residual X is the signed angle from the crossing velocity to the line from the crossing
    /// point to the target. Y is the speed error as a fraction: 5,500 m/s against a 5,000 m/s aim
    /// gives 0.1.
    /// </summary>
    private static bool TryAimResidual(Vec2D position, Vec2D velocity, CelestialBody primary, double epoch,
        CelestialBody root, int budget, Aim aim, out Vec2D residual)
    {
        residual = Vec2D.Zero;
        if (!TryStellarCrossing(position, velocity, primary, epoch, root, aim.BoundaryMetres, budget,
            out Vec2D crossing, out Vec2D crossingVelocity))
            return false;
        residual = new Vec2D(aim.SignedErrorRadians(crossing, crossingVelocity), (crossingVelocity.Length - aim.Speed) / aim.Speed);
        return double.IsFinite(residual.X) && double.IsFinite(residual.Y);
    }

    /// <summary>
    /// Follows patched-conic exits until the orbit is about the root star, then returns the position and
    /// velocity where its outbound hyperbola crosses the stellar boundary. Inbound states whose periapsis
    /// lies inside the safe radius are rejected.
    /// </summary>
    private static bool TryStellarCrossing(Vec2D position, Vec2D velocity, CelestialBody primary, double epoch,
        CelestialBody root, double boundaryMetres, int budget, out Vec2D crossing, out Vec2D crossingVelocity)
    {
        crossing = crossingVelocity = Vec2D.Zero;
        if (OrbitSolver.FromStateVector(position, velocity, primary.Mu) is not { } currentOrbit) return false;
        // The periapsis check applies only to the starting state and only while it is inbound (r·v
        // < 0); outbound states pass even with a low periapsis.
        if (position.Dot(velocity) < 0 && currentOrbit.PeriapsisRadius < primary.MinSafeManeuverRadius) return false;

        // Each pass either finishes at the root or moves one level outward; running out of budget
        // counts as failure.
        for (int step = 0; step < budget; step++)
        {
            if (ReferenceEquals(primary, root))
            {
                // About the star, the path must be hyperbolic and cross the boundary outbound.
                if (!currentOrbit.IsHyperbolic ||
                    !StellarSoiBoundary.TryOutboundCrossing(currentOrbit, boundaryMetres, out _, out double crossingOffset))
                    return false;
                OrbitState state = OrbitSolver.StateAtTime(currentOrbit, crossingOffset);
                crossing = state.Position;
                crossingVelocity = state.Velocity;
                // A zero crossing velocity is rejected.
                return crossingVelocity.LengthSquared > 0;
            }

            // Hands the orbit to the next primary with its exit time as the new epoch.
            PatchedConicsPrediction? exit = PatchedConicsPredictor.PredictExit(currentOrbit, primary, epoch);
            if (exit is null) return false;
            currentOrbit = exit.PostElements;
            primary = exit.PostPrimary;
            epoch = exit.ExitEvalTime;
        }
        return false;
    }

    /// <summary>
    /// Angle from 'from' to 'to', in (−π, π], positive counterclockwise; from (1,0) to (0,1) gives
    /// +π/2.
    /// </summary>
    private static double SignedAngle(Vec2D from, Vec2D to)
        => Math.Atan2(from.X * to.Y - from.Y * to.X, from.Dot(to));

    /// <summary>
    /// Prograde burn at burnTime sized by v² = v∞² + 2μ/r, so the resulting hyperbola's excess
    /// speed equals desiredSpeed. For v∞ = 3,000 m/s at r = 6.771e6 m with μ = 3.986e14, it needs
    /// about 11,258 m/s.
    /// </summary>
    private static BurnCandidate? EvaluateTangentialBurn(KeplerianElements currentOrbit, CelestialBody primary,
        double evalTime, double burnTime, Vec2D desiredLocalAsymptote, double desiredSpeed)
    {
        OrbitState preBurn = OrbitSolver.StateAtTime(currentOrbit, burnTime - evalTime);
        double radius = preBurn.Position.Length;
        double oldSpeed = preBurn.Velocity.Length;
        // Positions at or inside the primary's radius are rejected.
        if (radius <= primary.Radius || oldSpeed <= MinimumUsableSpeed || desiredSpeed <= MinimumUsableSpeed) return null;

        double postEnergy = desiredSpeed * desiredSpeed + 2 * primary.Mu / radius;
        // The negated comparison also rejects NaN.
        if (!(postEnergy > 0) || !double.IsFinite(postEnergy)) return null;
        double postSpeed = Math.Sqrt(postEnergy);
        Vec2D postVelocity = preBurn.Velocity * (postSpeed / oldSpeed);
        return EvaluateBurnCandidate(preBurn, postVelocity, primary, burnTime, radius, desiredLocalAsymptote, desiredSpeed);
    }

    /// <summary>
    /// The post-burn speed is fixed by the same energy relation at the current radius, and only its
    /// direction is searched.
    /// </summary>
    private static BurnCandidate? FindImmediateBurn(Vec2D position, Vec2D velocity, CelestialBody primary,
        double evalTime, Vec2D desiredLocalAsymptote)
    {
        double radius = position.Length;
        double desiredSpeed = desiredLocalAsymptote.Length;
        if (radius <= primary.Radius || desiredSpeed <= MinimumUsableSpeed) return null;

        double desiredEnergy = desiredSpeed * desiredSpeed + 2 * primary.Mu / radius;
        if (!(desiredEnergy > 0) || !double.IsFinite(desiredEnergy)) return null;
        double postSpeed = Math.Sqrt(desiredEnergy);
        double desiredLocalAngle = Math.Atan2(desiredLocalAsymptote.Y, desiredLocalAsymptote.X);
        var search = new ImmediateSearch(position, velocity, primary, evalTime, radius, postSpeed,
            desiredLocalAsymptote, desiredSpeed);

        const double step = 2 * Math.PI / ImmediateDirectionSamples;
        BurnCandidate? coarse = null;
        int coarseIndex = 0;
        for (int i = 0; i < ImmediateDirectionSamples; i++)
        {
            // Angles sweep the full circle starting opposite the desired asymptote direction, 3.75
            // degrees apart.
            if (search.At(desiredLocalAngle - Math.PI + 2 * Math.PI * i / ImmediateDirectionSamples) is not { } candidate)
                continue;
            if (coarse is not null && candidate.Cost >= coarse.Value.Cost) continue;
            coarse = candidate;
            coarseIndex = i;
        }

        // Golden-section inside the best coarse sample's neighbouring bracket.
        if (coarse is not { } pick) return null;
        // The bracket is one sample either side of the best angle; angles outside (−π, π] are fine
        // because only cos and sin use them.
        double bracketCenter = desiredLocalAngle - Math.PI + coarseIndex * step;
        return GoldenSection(bracketCenter - step, bracketCenter + step, search, pick);
    }

    private static BurnCandidate? EvaluateImmediateBurn(Vec2D position, Vec2D velocity, CelestialBody primary, double evalTime,
        double radius, double postSpeed, Vec2D desiredLocalAsymptote, double desiredSpeed, double velocityAngle)
    {
        // Turns a direction angle into a post-burn velocity of fixed magnitude.
        var postVelocity = new Vec2D(Math.Cos(velocityAngle) * postSpeed, Math.Sin(velocityAngle) * postSpeed);
        return EvaluateBurnCandidate(new OrbitState(position, velocity), postVelocity, primary, evalTime,
            radius, desiredLocalAsymptote, desiredSpeed);
    }

    /// <summary>
    /// Angular mismatch between the outgoing hyperbola's asymptote and the desired asymptote, plus a
    /// microscopic ΔV term that prefers the cheaper of otherwise equal candidates. Infeasible states are rejected.
    /// </summary>
    private static BurnCandidate? EvaluateBurnCandidate(OrbitState preBurn, Vec2D postBurnVelocity,
        CelestialBody primary, double burnTime, double radius, Vec2D desiredAsymptote, double desiredSpeed)
    {
        // The safe manoeuvre radius is the periapsis floor; an inbound hyperbola dipping below it
        // is infeasible.
        if (!TryOutgoingAsymptoticVelocity(preBurn.Position, postBurnVelocity, primary.Mu,
            primary.MinSafeManeuverRadius, radius, out Vec2D asymptote))
            return null;

        double outgoingSpeed = asymptote.Length;
        if (outgoingSpeed <= MinimumUsableSpeed) return null;

        double alignment = Math.Clamp(asymptote.Dot(desiredAsymptote) / (outgoingSpeed * desiredSpeed), -1, 1);
        // Cost is 1 − cos of the miss angle; 1 degree gives about 1.5e-4, so a ΔV term of 3e-12
        // for 3,000 m/s only breaks near-ties.
        double meanCost = 1 - alignment;
        double deltaV = (postBurnVelocity - preBurn.Velocity).Length;
        return new BurnCandidate(burnTime, preBurn, postBurnVelocity, meanCost + deltaV * 1e-15);
    }

    /// <summary>
    /// Outgoing asymptotic velocity of the hyperbola through the given state. Fails for bound orbits, and
    /// for states still inbound on a hyperbola whose periapsis lies inside the floor radius.
    /// </summary>
    private static bool TryOutgoingAsymptoticVelocity(Vec2D position, Vec2D velocity, double mu,
        double floorRadius, double radius, out Vec2D asymptoticVelocity)
    {
        asymptoticVelocity = Vec2D.Zero;
        // radius must be the position's length; callers pass the value they computed from the same
        // position.
        if (!(radius > 0) || !(mu > 0) || !double.IsFinite(radius) ||
            !double.IsFinite(velocity.X) || !double.IsFinite(velocity.Y)) return false;

        double speedSquared = velocity.LengthSquared;
        // Scalar 2D angular momentum r × v; its sign gives the direction of travel.
        double angularMomentum = position.X * velocity.Y - position.Y * velocity.X;
        double inverseMu = 1 / mu;
        // Eccentricity vector (v × h)/μ − r/|r|, pointing at periapsis.
        double eccentricityX = velocity.Y * angularMomentum * inverseMu - position.X / radius;
        double eccentricityY = -velocity.X * angularMomentum * inverseMu - position.Y / radius;
        double eccentricitySquared = eccentricityX * eccentricityX + eccentricityY * eccentricityY;
        double specificEnergy = speedSquared * .5 - mu / radius;
        // Only hyperbolic states, with e > 1 and positive energy, have an asymptote.
        if (!(eccentricitySquared > 1) || !(specificEnergy > 0) ||
            !double.IsFinite(eccentricitySquared) || !double.IsFinite(specificEnergy)) return false;

        double eccentricity = Math.Sqrt(eccentricitySquared);
        // Periapsis radius a(1 − e) with a = −μ/2ε; for a hyperbola both a and 1 − e are negative,
        // so the product is positive.
        if (Math.Abs(-mu / (2 * specificEnergy) * (1 - eccentricity)) < floorRadius)
        {
            // Periapsis below the floor: only a state already past periapsis is usable.
            double trueAnomaly = Math.Atan2(eccentricityX * position.Y - eccentricityY * position.X,
                eccentricityX * position.X + eccentricityY * position.Y);
            // For prograde travel a negative true anomaly means periapsis is still ahead; for
            // retrograde travel, a positive one does.
            if (angularMomentum >= 0 ? trueAnomaly < 0 : trueAnomaly > 0) return false;
        }

        bool prograde = angularMomentum >= 0;
        // The asymptote's true anomaly is ±acos(−1/e); e = 2 gives 120° from the periapsis
        // direction, on the side of travel.
        double asymptoteAnomaly = Math.Acos(-1 / eccentricity) * (prograde ? 1 : -1);
        double asymptoteAngle = Math.Atan2(eccentricityY, eccentricityX) + asymptoteAnomaly;
        // Hyperbolic excess speed from ε = v∞²/2.
        double excessSpeed = Math.Sqrt(2 * specificEnergy);
        if (!double.IsFinite(excessSpeed)) return false;
        asymptoticVelocity = new Vec2D(Math.Cos(asymptoteAngle) * excessSpeed, Math.Sin(asymptoteAngle) * excessSpeed);
        return true;
    }

    /// <summary>
    /// Minimises search cost over [lo, hi], reusing one interior evaluation per iteration, so 28
    /// iterations cost 30 evaluations. The struct constraint lets each search type be called
    /// through the interface without boxing.
    /// </summary>
    private static BurnCandidate GoldenSection<TSearch>(double lo, double hi, TSearch search, BurnCandidate fallback)
        where TSearch : struct, IBurnSearch
    {
        double a = lo, b = hi;
        double c = b - (b - a) * InverseGoldenRatio;
        double d = a + (b - a) * InverseGoldenRatio;
        BurnCandidate? fc = search.At(c), fd = search.At(d);
        for (int i = 0; i < RefinementIterations; i++)
        {
            // Failed evaluations count as infinite cost.
            double cc = fc?.Cost ?? double.PositiveInfinity, dd = fd?.Cost ?? double.PositiveInfinity;
            if (cc < dd) { b = d; d = c; fd = fc; c = b - (b - a) * InverseGoldenRatio; fc = search.At(c); }
            else { a = c; c = d; fc = fd; d = a + (b - a) * InverseGoldenRatio; fd = search.At(d); }
        }

        // Keep the fallback unless a final bracket point is cheaper; the caller validates the result.
        BurnCandidate best = fallback;
        if (fc is { } candidateC && candidateC.Cost < best.Cost) best = candidateC;
        if (fd is { } candidateD && candidateD.Cost < best.Cost) best = candidateD;
        return best;
    }

    /// <summary>
    /// Walks the orbit through its patched-conic exits until it is about the root body, recording each leg,
    /// and finishes with the leg up to the outbound crossing of the stellar boundary.
    /// </summary>
    private static bool TryBuildEscapeLegs(KeplerianElements initialOrbit, CelestialBody initialPrimary,
        double initialEpoch, CelestialBody root, double boundaryMetres, int traversalBudget,
        out IReadOnlyList<StellarDepartureLeg> legs, out Vec2D crossingVelocity,
        out Vec2D rootBoundaryPosition, out double rootBoundaryEvalTime)
    {
        var built = new List<StellarDepartureLeg>();
        KeplerianElements currentOrbit = initialOrbit;
        CelestialBody primary = initialPrimary;
        double epoch = initialEpoch;

        // Each pass records one leg; the budget bounds how many exits are followed.
        for (int leg = 0; leg < traversalBudget; leg++)
        {
            if (ReferenceEquals(primary, root))
            {
                if (!currentOrbit.IsHyperbolic ||
                    !StellarSoiBoundary.TryOutboundCrossing(currentOrbit, boundaryMetres, out double rootTrueAnomaly, out double rootOffset))
                    break;
                // The final leg runs from the epoch's true anomaly out to the boundary crossing.
                built.Add(new StellarDepartureLeg
                {
                    Elements = currentOrbit,
                    Primary = primary,
                    FromTrueAnomaly = currentOrbit.TrueAnomalyAtEpoch,
                    ToTrueAnomaly = rootTrueAnomaly,
                    EpochEvalTime = epoch
                });
                legs = built.AsReadOnly();
                OrbitState crossing = OrbitSolver.StateAtTime(currentOrbit, rootOffset);
                crossingVelocity = crossing.Velocity;
                rootBoundaryPosition = crossing.Position;
                rootBoundaryEvalTime = epoch + rootOffset;
                // A zero crossing velocity returns false but still hands back the legs and
                // crossing.
                return crossingVelocity.LengthSquared > 0;
            }

            // An orbit that never leaves its primary ends the walk unsuccessfully.
            PatchedConicsPrediction? exit = PatchedConicsPredictor.PredictExit(currentOrbit, primary, epoch);
            if (exit is null) break;
            built.Add(new StellarDepartureLeg
            {
                Elements = currentOrbit,
                Primary = primary,
                FromTrueAnomaly = currentOrbit.TrueAnomalyAtEpoch,
                ToTrueAnomaly = exit.ExitTrueAnomaly,
                EpochEvalTime = epoch
            });
            currentOrbit = exit.PostElements;
            primary = exit.PostPrimary;
            epoch = exit.ExitEvalTime;
        }

        // On failure no partial legs are returned, and the crossing time defaults to the initial
        // epoch.
        legs = Array.Empty<StellarDepartureLeg>();
        crossingVelocity = Vec2D.Zero;
        rootBoundaryPosition = Vec2D.Zero;
        rootBoundaryEvalTime = initialEpoch;
        return false;
    }

    /// <summary>
    /// Cost depends on the producer: a search score from EvaluateBurnCandidate, or 0 from the
    /// Newton refiners.
    /// </summary>
    private readonly record struct BurnCandidate(double Time, OrbitState PreBurn, Vec2D PostBurnVelocity, double Cost);

    /// <summary>
    /// Searches over burn time along the current orbit.
    /// </summary>
    private readonly record struct TangentialSearch(KeplerianElements Orbit, CelestialBody Primary, double EvalTime,
                                                   Vec2D DesiredLocalAsymptote, double DesiredSpeed) : IBurnSearch
    {
        public BurnCandidate? At(double burnTime) => EvaluateTangentialBurn(Orbit, Primary, EvalTime, burnTime,
            DesiredLocalAsymptote, DesiredSpeed);
    }

    /// <summary>
    /// Searches over the post-burn direction angle at the current state.
    /// </summary>
    private readonly record struct ImmediateSearch(Vec2D Position, Vec2D Velocity, CelestialBody Primary,
                                                  double EvalTime, double Radius, double PostSpeed,
                                                  Vec2D DesiredLocalAsymptote, double DesiredSpeed) : IBurnSearch
    {
        public BurnCandidate? At(double velocityAngle) => EvaluateImmediateBurn(Position, Velocity, Primary, EvalTime,
            Radius, PostSpeed, DesiredLocalAsymptote, DesiredSpeed, velocityAngle);
    }

    /// <summary>
    /// Lets GoldenSection minimise either search over one parameter, a time or an angle.
    /// </summary>
    private interface IBurnSearch
    {
        BurnCandidate? At(double x);
    }

    private readonly record struct Aim(Vec2D SourceLightYears, Vec2D TargetLightYears, double Speed, double BoundaryMetres)
    {
        /// <summary>
        /// Unit vector from the source star to the target star.
        /// </summary>
        public Vec2D Direction => (TargetLightYears - SourceLightYears).Normalized();

        public double SignedErrorRadians(Vec2D crossingMetres, Vec2D crossingVelocity)
        {
            // The crossing offset in metres from the star is converted to light-years and added to
            // the source position, so the error is measured from the crossing point rather than
            // from the star's centre.
            Vec2D crossingLightYears = SourceLightYears + crossingMetres / AstronomicalUnits.MetresPerLightYear;
            return SignedAngle(crossingVelocity, TargetLightYears - crossingLightYears);
        }
    }

}
