using GarleZa.Core.Bodies;
using GarleZa.Core.Orbit;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.Core.Sim;

// Equilibrium coasting for rails-mode vessels. The vessel's position range around its
// conic (periapsis minus carried offset to apoapsis plus carried offset) is bounded, and
// from it a lower temperature bound (background and body infrared) and per-thermal-class
// upper bounds (peak reachable flux) are derived. While every part temperature lies in
// that band the per-step thermal integration is skipped; the skipped interval is caught
// up when the coast ends.
//
// Any change of conic, blueprint or part catalog, a failed relevance assumption, or a
// temperature outside the band drops back to ordinary stepping.
public static class ThermalRails
{
    /// <summary>Toggle for A/B measurement; disabling forces per-step vanilla for all vessels.</summary>
    internal static bool Enabled = true;

    public const double NearFlownMeters = 100_000;
    public const double BandMargin = 0.02;
    public const double BandSlackK = 0.5;
    public const double ReuseClearanceFraction = 0.1;
    public const double ReuseApoapsisFraction = 0.01;
    public const double CatchUpOrbits = 2;

    public static long DebugSkips;

    private const double TraceScorchMargin = 0.01;

    internal sealed class Gate
    {
        public KeplerianElements Elements;
        public CelestialBody Parent;
        public double Carried;
        public GridBlueprint Blueprint;
        public long CatalogGeneration;

        public bool Safe;
        /// <summary>
        /// True when the bound was derived for a conic whose periapsis lies within the
        /// body's atmospheric-trace headroom, proven unable to scorch.
        /// </summary>
        public bool TraceBand;
        public double[] CeilingK = System.Array.Empty<double>();
        public double FloorK;
        public double Stamp;
        public double RangeMin;
        public double RangeMax;
        public readonly List<ThermalRelevance.Separation> Assumed = new();

        public bool Coasting;
        public RailsState Rails;
        public double TrajectorySince;
        public double EphemerisSince;

        public bool Matches(RailsState rails, GridBlueprint blueprint)
            => ReferenceEquals(Elements, rails.Elements)
            && ReferenceEquals(Parent, rails.Parent)
            && Carried.Equals(rails.CarriedOffset0.Length)
            && ReferenceEquals(Blueprint, blueprint)
            && CatalogGeneration == PartCatalog.Generation;

        /// <summary>
        /// Whether the gate's bound also covers <paramref name="rails"/>: same parent,
        /// same blueprint and catalog generation, and a position range inside the
        /// bounded range. A trace-band bound does not cover a carried remainder.
        /// </summary>
        public bool Covers(RailsState rails, GridBlueprint blueprint)
        {
            // TryBounds refuses the trace band for carried rails, so such a bound cannot be
            // extended to them either.
            if (!ReferenceEquals(Parent, rails.Parent)
                || !ReferenceEquals(Blueprint, blueprint)
                || CatalogGeneration != PartCatalog.Generation
                || (TraceBand && rails.IsCarried))
            {
                return false;
            }

            RadiusRange(rails, out double rMin, out double rMax);
            return rMin >= RangeMin && rMax <= RangeMax;
        }
    }

    public static bool TrySkip(
        WorldState world, Vessel vessel,
        double trajectoryTime, double ephemerisTime,
        ReadOnlySpan<Vessel> flown,
        IBodyMotionSource motion,
        IReadOnlyList<CelestialBody> stars, IReadOnlyList<CelestialBody> bodies)
    {
        Gate gate = vessel.ThermalRailsWork;
        RailsState rails = vessel.Rails;
        GridBlueprint blueprint = vessel.Blueprint;

        // An autopilot that reads temperatures needs live values. The signature checks require the
        // vessel state to still be the one the rails describe.
        bool eligible = Enabled
            && blueprint != null
            && rails != null
            && stars != null
            && bodies != null
            && !vessel.Sleeping
            && !(vessel.HasActiveAutomation && vessel.Autopilot.ReadsTemperatures)
            && ReferenceEquals(rails.Parent, vessel.PrimaryBody)
            && PhysicalThermal.UsesPhysicalEnvironment(vessel.PrimaryBody)
            && rails.PositionSignature.Equals(vessel.State.PrecisePosition)
            && rails.VelocitySignature.Equals(vessel.State.Velocity)
            && !world.IsFlownByPlayer(vessel)
            && !NearFlown(vessel, flown);
        if (!eligible)
        {
            if (gate != null)
            {
                // The vessel is leaving rails coasting, so the skipped interval is caught up
                // before ordinary stepping reads its temperatures.
                Resume(gate, world, vessel, trajectoryTime, ephemerisTime, motion);
            }

            return false;
        }

        gate ??= vessel.ThermalRailsWork = new Gate();
        if (!gate.Matches(rails, blueprint))
        {
            if (gate.Covers(rails, blueprint))
            {
                // The bound still holds, so only the identity target follows the new
                // elements; band, ceilings and scorch verdict stay valid.
                gate.Elements = rails.Elements;
                // The coast continues onto the new conic. Updating Rails makes the eventual
                // catch-up integrate along the elements now in use.
                gate.Carried = rails.CarriedOffset0.Length;
                if (gate.Coasting)
                {
                    gate.Rails = rails;
                }
            }
            else
            {
                Resume(gate, world, vessel, trajectoryTime, ephemerisTime, motion);
                Bind(gate, vessel, rails, blueprint, stars, bodies);
            }
        }

        if (!gate.Safe)
        {
            return false;
        }

        if (world.BodyMotion != null && !AssumptionsHold(gate, ephemerisTime, motion))
        {
            Resume(gate, world, vessel, trajectoryTime, ephemerisTime, motion);
            Bind(gate, vessel, rails, blueprint, stars, bodies);
            // Body motion invalidated a separation assumed at bind time. The vessel is rebound
            // once, and the new assumptions must hold at this same ephemeris time.
            if (!gate.Safe || !AssumptionsHold(gate, ephemerisTime, motion))
            {
                // A failed rebind claims no conic, so Covers cannot accept it and the
                // verdict stays cached until the next rebind.
                gate.Safe = false;
                // An inverted, empty range makes the range test in Covers fail for every rails. A
                // failed verdict then persists until Bind runs again.
                gate.Elements = null;
                gate.RangeMin = double.PositiveInfinity;
                gate.RangeMax = double.NegativeInfinity;
                return false;
            }
        }

        if (gate.Coasting)
        {
            // The latch still holds the exact stamp bits, so nothing has stepped or reset this
            // vessel's thermal state since the coast began. Otherwise the coast ends here without
            // a catch-up, and the band is checked afresh below.
            if (SameBits(vessel.State.ThermalSettledFluxWPerM2, gate.Stamp))
            {
                if (gate.TraceBand)
                {
                    ThermalSource.KeepEntryLatch(vessel);
                }

                DebugSkips++;
                return true;
            }

            gate.Coasting = false;
            gate.Rails = null;
        }

        if (!InBand(vessel, gate))
        {
            return false;
        }

        gate.Coasting = true;
        gate.Rails = rails;
        gate.TrajectorySince = trajectoryTime;
        gate.EphemerisSince = ephemerisTime;
        // The latch now carries the stamp. From here on, a mismatch on a later step means another
        // writer has touched it.
        vessel.State.ThermalSettledFluxWPerM2 = gate.Stamp;
        vessel.State.OverheatScannedSettled = true;
        if (gate.TraceBand)
        {
            ThermalSource.KeepEntryLatch(vessel);
        }

        DebugSkips++;
        return true;
    }

    /// <summary>
    /// Ends a coast without catching up, clearing the stamp if it is still in place,
    /// so the next fixed step runs vanilla.
    /// </summary>
    public static void Abandon(Vessel vessel)
    {
        Gate gate = vessel.ThermalRailsWork;
        if (gate == null || !gate.Coasting)
        {
            return;
        }

        gate.Coasting = false;
        gate.Rails = null;
        if (SameBits(vessel.State.ThermalSettledFluxWPerM2, gate.Stamp))
        {
            vessel.State.ThermalSettledFluxWPerM2 = double.NaN;
        }
    }

    /// <summary>
    /// Brings the temperatures current at the world's present time and ends the coast,
    /// before an operation that rewrites what the integrator reads.
    /// </summary>
    public static void Settle(WorldState world, Vessel vessel)
    {
        Gate gate = vessel.ThermalRailsWork;
        if (gate == null || !gate.Coasting)
        {
            return;
        }

        Resume(
            gate, world, vessel,
            world.SimTime, world.EvalTime, world.BodyMotion);
    }

    /// <summary>
    /// Timeline rebase hook: shifts the coast's remembered start times by
    /// <paramref name="delta"/>.
    /// </summary>
    public static void ShiftTimeline(Vessel vessel, double delta)
    {
        Gate gate = vessel.ThermalRailsWork;
        if (gate == null || !gate.Coasting)
        {
            return;
        }

        gate.TrajectorySince += delta;
        gate.EphemerisSince += delta;
    }

    /// <summary>
    /// A rails relabel that keeps the same elements is adopted by a coast in flight;
    /// any other relabel abandons the coast.
    /// </summary>
    public static void RailsRelabelled(Vessel vessel)
    {
        Gate gate = vessel.ThermalRailsWork;
        if (gate == null || !gate.Coasting)
        {
            return;
        }

        RailsState relabelled = vessel.Rails;
        if (relabelled != null && ReferenceEquals(relabelled.Elements, gate.Elements))
        {
            gate.Rails = relabelled;
            return;
        }

        Abandon(vessel);
    }
    internal static bool TryBand(
        Vessel vessel,
        IReadOnlyList<CelestialBody> stars, IReadOnlyList<CelestialBody> bodies,
        out double floorK, out double[] ceilingK)
    {
        floorK = double.NaN;
        ceilingK = [];
        RailsState rails = vessel.Rails;
        if (rails == null || vessel.Blueprint == null)
        {
            return false;
        }

        Gate gate = new();
        if (!TryBounds(vessel, rails, stars, bodies, gate))
        {
            return false;
        }

        VesselBlueprintRuntimeInfo info = VesselBlueprintRuntimeInfo.Of(vessel.Blueprint);
        // Same floor margin as InBand, applied so callers see the band InBand enforces.
        floorK = gate.FloorK * (1 - BandMargin) - BandSlackK;
        ceilingK = new double[info.Parts.Count];
        for (int i = 0; i < ceilingK.Length; i++)
        {
            ceilingK[i] = gate.CeilingK[info.ThermalClasses.ClassOf[i]];
        }

        return true;
    }

    private static bool NearFlown(Vessel vessel, ReadOnlySpan<Vessel> flown)
    {
        for (int i = 0; i < flown.Length; i++)
        {
            Vessel other = flown[i];
            // Comparing squared distances avoids a square root; the threshold is 100 km, squared.
            if (!ReferenceEquals(other, vessel)
                && ReferenceEquals(other.PrimaryBody, vessel.PrimaryBody)
                && (other.State.Position - vessel.State.Position).LengthSquared
                    < NearFlownMeters * NearFlownMeters)
            {
                return true;
            }
        }

        return false;
    }

    private static bool AssumptionsHold(Gate gate, double time, IBodyMotionSource motion)
    {
        List<ThermalRelevance.Separation> assumed = gate.Assumed;
        for (int i = 0; i < assumed.Count; i++)
        {
            if (!assumed[i].Holds(time, motion))
            {
                return false;
            }
        }

        return true;
    }

    private static void Resume(
        Gate gate, WorldState world, Vessel vessel,
        double trajectoryTime, double ephemerisTime,
        IBodyMotionSource motion)
    {
        if (!gate.Coasting)
        {
            return;
        }

        gate.Coasting = false;
        RailsState rails = gate.Rails;
        gate.Rails = null;
        // The stamp check must come before the latch is cleared, since clearing it destroys the
        // evidence.
        bool stamped = SameBits(vessel.State.ThermalSettledFluxWPerM2, gate.Stamp);
        if (stamped)
        {
            // The faithful step must not mistake the stamp for its own latch.
            vessel.State.ThermalSettledFluxWPerM2 = double.NaN;
        }

        // No catch-up happens if another step overwrote the stamp, or if the blueprint, the
        // catalog, or the parent body no longer matches what the interval was bounded for.
        if (rails == null || !stamped
            || !ReferenceEquals(vessel.Blueprint, gate.Blueprint)
            || gate.CatalogGeneration != PartCatalog.Generation
            || !InSystem(world.SolarSystem, rails.Parent))
        {
            return;
        }

        double dt = trajectoryTime - gate.TrajectorySince;
        double dtEphemeris = ephemerisTime - gate.EphemerisSince;
        // The negated tests also reject zero, negative and NaN intervals, for example after a
        // timeline shift or a clock reset.
        if (!(dt > 0) || !(dtEphemeris > 0))
        {
            return;
        }

        PhysicalThermal.CatchUp(vessel, rails, dt, trajectoryTime, ephemerisTime,
            CatchUpOrbits, motion, world.SolarSystem.LightSources,
            RadiationNeighbourhood.Of(rails.Parent, world.SolarSystem.Bodies));
    }

    private static bool InSystem(SolarSystem system, CelestialBody body)
    {
        IReadOnlyList<CelestialBody> bodies = system.Bodies;
        for (int i = 0; i < bodies.Count; i++)
        {
            if (ReferenceEquals(bodies[i], body))
            {
                return true;
            }
        }

        return false;
    }

    private static void Bind(
        Gate gate, Vessel vessel, RailsState rails, GridBlueprint blueprint,
        IReadOnlyList<CelestialBody> stars, IReadOnlyList<CelestialBody> bodies)
    {
        gate.Elements = rails.Elements;
        gate.Parent = rails.Parent;
        gate.Carried = rails.CarriedOffset0.Length;
        gate.Blueprint = blueprint;
        gate.CatalogGeneration = PartCatalog.Generation;
        gate.Coasting = false;
        gate.Rails = null;
        // The range is reset before TryBounds so that a bind failing early leaves an empty range.
        gate.RangeMin = double.PositiveInfinity;
        gate.RangeMax = double.NegativeInfinity;
        gate.TraceBand = false;
        gate.Safe = TryBounds(vessel, rails, stars, bodies, gate);
    }

    private static bool TryBounds(
        Vessel vessel, RailsState rails,
        IReadOnlyList<CelestialBody> stars, IReadOnlyList<CelestialBody> bodies,
        Gate gate)
    {
        CelestialBody primary = rails.Parent;
        RadiusRange(rails, out double rMin, out double rMax);
        // Negated tests also reject NaN radii and a carried offset that reaches below the body's
        // centre.
        if (!(rMin > 0) || !(rMax >= rMin))
        {
            return false;
        }

        // The entry boundary and the atmospheric-trace exit above it; the room left
        // between them and the lowest radius is shrunk by the reuse clearance.
        double entryRadius = primary.Gas != null
            ? Math.Max(primary.Radius, primary.MaxSurfaceRadiusUpperBound)
            : primary.Radius + primary.OvalAirReachMetres;
        double traceExit = Math.Max(
            primary.AtmosphereTopAltitude,
            ReentryHeatingModel.AtmosphericTraceExitAltitude(primary));
        double exitRoom = rMin - entryRadius - traceExit;
        bool traceBand = false;
        if (!(exitRoom > 0))
        {
            // The periapsis reaches the atmospheric trace: fall back to the atmosphere
            // top and require the trace to be proven unable to scorch.
            exitRoom = rMin - entryRadius - primary.AtmosphereTopAltitude;
            // The trace proof needs a periapsis speed from a finite apoapsis and a single conic.
            // Hyperbolic or carried rails therefore cannot use it.
            if (!(exitRoom > 0) || rails.IsCarried || !rails.Elements.IsElliptic)
            {
                return false;
            }

            traceBand = true;
        }

        // The range is widened so that nearby conics pass Covers without a rebind. For example,
        // exitRoom = 5e5 m lowers rMin by 5e4 m, and rMax grows by 1%.
        double reentryMargin = ReuseClearanceFraction * exitRoom;
        rMin -= reentryMargin;
        rMax *= 1 + ReuseApoapsisFraction;
        gate.RangeMin = rMin;
        gate.RangeMax = rMax;
        if (traceBand && !TraceCannotScorch(
            primary, Math.Max(primary.Mu, rails.Elements.Mu),
            rMin - entryRadius, rMin, rMax))
        {
            return false;
        }

        gate.TraceBand = traceBand;
        // Band lower bound: radiative equilibrium with the cosmic background plus the
        // primary's infrared at the farthest radius. Upper bounds follow from the peak
        // flux reachable anywhere in the position range.
        for (int i = 0; i < stars.Count; i++)
        {
            BodyThermalEnvironment env = stars[i].ThermalEnvironment;
            // A NaN or negative falloff would break the peak-flux bound. Stars without an
            // environment are passed over.
            if (env != null && !(env.FalloffPower >= 0))
            {
                return false;
            }
        }

        double peakFlux = ThermalRelevance.PeakFlux(
            primary, rMin, rMax, bodies, stars, gate.Assumed);
        if (!double.IsFinite(peakFlux) || peakFlux <= 0)
        {
            return false;
        }

        // The stamp is always negative because peakFlux was just checked to be positive. It is
        // written into the vessel's settled-flux latch while coasting and compared bit for bit.
        // Any other writer that leaves different bits there ends the coast.
        gate.Stamp = -peakFlux;
        // This holds a flux in W/m², not a constant: Stefan–Boltzmann times 2.725⁴, about 3.13e-6
        // W/m² of background. Body infrared is added to it below.
        double sigma = 5.670374419e-08 * Math.Pow(2.725, 4.0);
        if (primary.Radiation is { } body0
            && primary.AuthoredLuminosity is not > 0
            && !primary.IsBarycenter
            && primary.Gas == null
            && double.IsFinite(rMax))
        {
            double radius = primary.Radius + body0.EmissionAltitudeMetres
                * primary.AtmosphereHeightFactor;
            // The view factor is taken at rMax, the farthest radius in the range, so the added
            // infrared is the least the range can see and the floor stays a lower bound.
            sigma += PlanetaryEnvironment.HullViewFactor(radius, rMax)
                * Math.Max(0, PlanetaryEnvironment.InfraredEmission(body0, 0));
        }

        // This inverts σT⁴. With background flux alone it gives 2.725 K, and after the margin at
        // InBand about 2.17 K (2.725 × 0.98 − 0.5).
        gate.FloorK = Math.Pow(sigma / 5.670374419e-08, 0.25);

        VesselBlueprintRuntimeInfo info = VesselBlueprintRuntimeInfo.Of(vessel.Blueprint);
        VesselBlueprintRuntimeInfo.ThermalClassMap classes = info.ThermalClasses;
        // The array only grows. Entries past classes.Count are left over from earlier binds and
        // are never read.
        if (gate.CeilingK.Length < classes.Count)
        {
            gate.CeilingK = new double[classes.Count];
        }

        for (int i = 0; i < classes.Count; i++)
        {
            PartDef representative = info.Parts[classes.Representative[i]].Def;
            double ceiling;
            if (representative.ThermalMass <= 0)
            {
                ceiling = double.PositiveInfinity;
            }
            else if (representative.InfraredEmissivity > 0)
            {
                // Radiative equilibrium against the peak flux: T = (max(α, ε) · F / (4εσ))^¼.
                // Using max(α, ε) never yields less than the α-based value. For α = ε = 0.5 and F
                // = 1361 W/m², the result is about 278 K.
                ceiling = Math.Pow(
                    Math.Max(representative.SolarAbsorptivity, representative.InfraredEmissivity)
                        * peakFlux / (4 * representative.InfraredEmissivity * 5.670374419e-08),
                    0.25);
            }
            else if (representative.SolarAbsorptivity > 0)
            {
                // An absorber that cannot emit has no equilibrium temperature, so no ceiling
                // exists and the vessel cannot coast.
                return false;
            }
            else
            {
                ceiling = double.PositiveInfinity;
            }

            // The margin widens each ceiling. For example, 278.3 K becomes 278.3 × 1.02 + 0.5 ≈
            // 284.4 K.
            gate.CeilingK[i] = ceiling * (1 + BandMargin) + BandSlackK;
        }

        for (int i = 0; i < info.Parts.Count; i++)
        {
            (GridPart record, PartDef def) = info.Parts[i];
            if (record.Unbreakable || def.ThermalMass <= 0)
            {
                continue;
            }

            // A ceiling at or above a breakable part's destruction threshold cannot be coasted.
            if (!(gate.CeilingK[classes.ClassOf[i]] < def.MaxTemperatureK))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Proves that the atmospheric trace below the lowest altitude of the bounded
    /// range cannot produce heating at or above the reentry minimum flux: the trace
    /// density at that altitude, combined with the periapsis speed of the ellipse
    /// spanning the range (taken as the larger of the full-scale and the body's scale
    /// equivalent entry speed), must give a stagnation heat flux below the threshold.
    /// </summary>
    internal static bool TraceCannotScorch(
        CelestialBody primary, double mu, double lowestAltitude,
        double rMin, double rMax)
    {
        Atmosphere atmosphere = primary.Atmosphere;
        if (atmosphere == null)
        {
            return true;
        }

        if (!(lowestAltitude > primary.AtmosphereTopAltitude)
            || !(rMin > 0)
            || !double.IsFinite(rMax)
            || !atmosphere.TraceThinsAbove(lowestAltitude))
        {
            return false;
        }

        double lowestDensity = ReentryHeatingModel.AtmosphericTraceDensity(
            atmosphere, lowestAltitude);
        // Vis-viva periapsis speed of the ellipse spanning rMin to rMax. For μ = 3.986e14 and rMin
        // = rMax = 7e6 m, this gives the circular speed of about 7546 m/s. Using the widened range
        // lowers rMin and raises rMax, and both raise the speed.
        double periapsisSpeed = Math.Sqrt(2.0 * mu * rMax / (rMin * (rMin + rMax)));

        double equivalentSpeed = Math.Max(
            ReentryHeatingModel.EquivalentFullScaleEntrySpeedMps(
                periapsisSpeed, SolarSystemScale.Full),
            ReentryHeatingModel.EquivalentFullScaleEntrySpeedMps(
                periapsisSpeed, primary.SystemScale));

        double traceFlux = ReentryHeatingModel.StagnationHeatFluxWPerM2(
            lowestDensity, equivalentSpeed, 1);
        return double.IsFinite(lowestDensity)
            && double.IsFinite(equivalentSpeed)
            && traceFlux < 74250;
    }

    private static void RadiusRange(RailsState rails, out double rMin, out double rMax)
    {
        KeplerianElements orbit = rails.Elements;
        double extent = rails.CarriedOffset0.Length;
        // The carried offset length widens the range on both sides. A hyperbolic conic has no
        // apoapsis, so rMax is unbounded.
        rMin = orbit.PeriapsisRadius - extent;
        rMax = orbit.IsElliptic ? orbit.ApoapsisRadius + extent : double.PositiveInfinity;
    }

    private static bool InBand(Vessel vessel, Gate gate)
    {
        VesselBlueprintRuntimeInfo info = VesselBlueprintRuntimeInfo.Of(vessel.Blueprint);
        int[] classes = info.ThermalClasses.ClassOf;
        VersionedDictionary<string, double> temperatures = vessel.State.PartTemperatureK;
        double floor = gate.FloorK * (1 - BandMargin) - BandSlackK;
        for (int i = 0; i < info.Parts.Count; i++)
        {
            (GridPart record, PartDef def) = info.Parts[i];
            bool hasTemperature = temperatures.TryGetValue(record.InstanceId, out double temperature);
            if (def.ThermalMass <= 0)
            {
                // Massless parts get no ceiling; only their destruction threshold is checked. The
                // negated comparison treats NaN as out of range.
                if (hasTemperature && !record.Unbreakable && !(temperature <= def.MaxTemperatureK))
                {
                    return false;
                }

                continue;
            }

            if (!hasTemperature)
            {
                // A part without a recorded temperature must still fall inside the band at 290 K.
                temperature = 290;
            }

            // Negated comparisons treat a NaN temperature as outside the band.
            if (!(temperature >= floor) || !(temperature <= gate.CeilingK[classes[i]]))
            {
                return false;
            }
        }

        return true;
    }

    private static bool SameBits(double a, double b)
        => BitConverter.DoubleToInt64Bits(a) == BitConverter.DoubleToInt64Bits(b);
}
