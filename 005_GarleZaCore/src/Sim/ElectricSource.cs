using System;
using System.Collections.Generic;
using GarleZa.Core.Bodies;
using GarleZa.Core.Colony;
using GarleZa.Core.Galaxy;
using GarleZa.Core.Maths;
using GarleZa.Core.Orbit;
using GarleZa.Core.Rocket;
using GarleZa.Core.Rocket.Assemblies;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.Core.Sim
{
    /// <summary>
    /// The per-vessel electrical budget. Solar panels (scaled by inverse-square star flux and exposed fraction), radioisotope generators,
    /// power-generating engines and fuel cells feed each battery network; housekeeping, crew cabins, drills, servos, ion engines, lasers and
    /// instruments draw from it. The net is settled into the network's cells every tick, starving ion engines and charging lasers on a deficit.
    /// </summary>
    public static class ElectricSource
    {
        internal const double OneAuMetres = 1.495978707e11;
        const double SecondsPerYear = 3.15576e7;

        const double MinimumDecayFraction = 1e-9;              // any smaller and the step's decay is floating-point noise
        const double MaxQuantumIndex = 4503599627370496.0;     // quanta cross binades above this and the division stops being exact
        const int BisectionSteps = 80;
        const double OuterDarkFluxFraction = 1.0 / 1000.0;     // the flux below which a vessel counts as in the dark
        const double MinimumCrossingStepSeconds = 3600.0;      // seconds per hour; also the shortest crossing reported
        const int DecayPhaseSlots = 256;                       // the decay lattice's phase slots, one per unit of the part-id hash
        const int WakeSearchSamples = 48;
        const int WakeSearchBisections = 60;
        const double WakeSearchResolutionSeconds = .01;

        // Per-thread, since worlds may be simulated in parallel.
        [ThreadStatic]
        static FluxMemo _flux;

        /// <summary>
        /// Advance every vessel's <see cref="VesselState.ChargeKwh"/> by <paramref name="dt"/> seconds: add generation, subtract draw, and
        /// settle the result into each battery network's cells.
        /// </summary>
        public static void Tick(WorldState state, double dt)
        {
            // With no dormant orbits, opening emergency panels wakes nothing.
            Tick(state, dt, null);
        }

        internal static void Tick(WorldState state, double dt, DormantOrbits dormant)
        {
            // A zero or negative step does nothing, not even the colony power bookkeeping.
            if (dt <= 0) return;
            ColonyProduction.BeginPowerStep(state, dt);
            var vessels = state.Vessels;
            (_flux ??= new FluxMemo()).Primary = null;
            for (int i = 0; i < vessels.Count; i++)
            {
                var vessel = vessels[i];
                // Pinned vessels keep their electrical state untouched.
                if (vessel.Pinned) continue;
                ApplyOne(state, vessel, dt, dormant);
            }
        }

        // Whether a blueprint's radioisotope generators can decay anything at all. An immortal RTG - or no generator - has nothing to
        // decay, so the decay pass can be skipped for good. Decided once per blueprint.
        static bool DecaysNothing(VesselBlueprintRuntimeInfo info)
        {
            var rtgs = info.RadioisotopeGenerators;
            if (rtgs.Count == 0) return true;
            for (int i = 0; i < rtgs.Count; i++)
            {
                var def = rtgs[i].Def;
                // Decay needs both a tank to shrink and a positive half-life.
                if (def.Tank != null && def.Radioisotope is { HalfLifeYears: > 0 }) return false;
            }
            return true;
        }

        // The span a cruise burn can hold before the cells run dry. Infinite means the burn is paid by something
        // that replenishes or never runs out, so the spaceflight SOI chain must not split for it.
        public static double CruisePowerSeconds(WorldState state, Vessel vessel, double stepSeconds = 0.0)
        {
            var vs = vessel.State;
            var bp = vessel.Blueprint;
            // With the engine off or the throttle at zero nothing draws for a burn, so the span is
            // unbounded.
            if (bp == null || !vs.EngineOn || vs.Throttle <= 0) return double.PositiveInfinity;

            var info = VesselBlueprintRuntimeInfo.Of(bp);
            if (info.IonEngines.Count == 0) return double.PositiveInfinity;
            var plan = PlanOf(vessel, bp);
            var networks = plan.Networks;
            var rtgs = info.RadioisotopeGenerators;
            Span<double> generation = stackalloc double[rtgs.Count + 1];
            Span<double> halfLife = stackalloc double[rtgs.Count + 1];
            // A step of zero or less means no horizon, and the drain is then taken as linear at
            // the starting generation.
            double minimumFirstComputeStep = stepSeconds > 0 ? stepSeconds : double.PositiveInfinity;
            double soonest = double.PositiveInfinity;
            for (int i = 0; i < networks.Count; i++)
            {
                var network = networks[i];
                double load = CruiseLoadKw(state, vessel, bp, info, network, out double ionKw);
                if (ionKw <= 0) continue;

                int available = 0;
                for (int n = 0; n < rtgs.Count; n++)
                {
                    // Only generators on this network count toward it.
                    if (!network.PartInstanceIds.Contains(rtgs[n].Part.InstanceId)) continue;
                    var rtg = rtgs[n].Def;
                    generation[available] = RadioisotopeOutputKw(vs, rtgs[n].Part, rtg);
                    double half = rtg.Radioisotope?.HalfLifeYears ?? 0;
                    // Decay is modelled only for a fuelled tank with a real half-life, and only
                    // when the vessel's fuel is not infinite; otherwise the output is held
                    // constant.
                    halfLife[available] = half > 0 && rtg.Tank is { Capacity: > 0 }
                        && !state.InfiniteFuelFor(vessel)
                        ? half * SecondsPerYear
                        : double.PositiveInfinity;
                    available++;
                }
                var fuelCells = plan.FuelCellsByNetwork[i];
                if (fuelCells.Length > 0)
                {
                    // With infinite seconds, every running cell with any fuel counts at its full
                    // rating.
                    double capacity = FuelCellCapacityKw(vs, plan, fuelCells, double.PositiveInfinity);
                    if (capacity > 0)
                    {
                        // The part of the load the fuel cells must carry once the RTGs' output at
                        // the first step is counted, clamped to their capacity, sets how fast
                        // their fuel goes. That fuel's run-out time also bounds the result.
                        var maximumAdditionalGeneration = load - Generation(generation, halfLife, available, double.IsFinite(minimumFirstComputeStep) ? minimumFirstComputeStep : 0);
                        soonest = Math.Min(soonest, FuelCellSecondsLeft(vs, plan, fuelCells, Math.Clamp(maximumAdditionalGeneration, 0, capacity)));
                        // From here on the fuel cells join the generator list at full capacity,
                        // without decay.
                        generation[available] = capacity;
                        halfLife[available] = double.PositiveInfinity;
                        available++;
                    }
                }
                // A network with no powered, non-isolated battery puts no bound on the span.
                if (!NetworkCharge(vs, network, out double chargeKwh)) continue;

                // The charge in kW·s; an empty network that generation cannot carry from the start is skipped.
                double chargeJoules = chargeKwh * MinimumCrossingStepSeconds;
                if (chargeJoules <= 0 && Generation(generation, halfLife, available, 0) < load) continue;
                soonest = Math.Min(soonest, NetworkPowerSeconds(chargeJoules, generation, halfLife, available,
                    load, minimumFirstComputeStep));
            }
            return soonest;
        }

        static double IonDrawKw(WorldState state, Vessel vessel, VesselState vs, GridBlueprint bp,
            VesselBlueprintRuntimeInfo info, BatteryNetwork network, bool engineOn = true)
        {
            double power = 0;
            // NaN marks the ambient air draw as not yet read; AirDrawScale fills it at most once
            // for all engines in this call.
            double airDraw = double.NaN;
            var engines = info.IonEngines;
            for (int i = 0; i < engines.Count; i++)
            {
                var engine = engines[i];
                var part = engine.Part;
                if (!network.PartInstanceIds.Contains(part.InstanceId)) continue;
                // With the vessel-wide engine switch off, only individually lit engines still
                // draw.
                if (!engineOn && !VesselFuel.IsLit(vs, part.InstanceId, engine.Def)) continue;
                double scale = VesselFuel.EngineFiringLevel(vessel, part.InstanceId, engine.Def); if (scale <= 0) continue;
                power += engine.Def.ElectricDrawKw * part.EngineMultiplier * TankTaperResolver.OverridePowerRatio(engine.Def, part)
                    * VehicleBalanceRules.ResourceUseMultiplier(engine.Def, state.Progression.VehicleBalance, state.SolarSystem.Scale)
                    * AirDrawScale(vessel, engine.Def, ref airDraw) * scale;
            }
            return power;
        }

        /// Scales an <see cref="EngineAirBehaviour.NeedsAir"/> engine's draw by the ambient air around the vessel, read once for the step. Every other engine
        /// returns 1.
        static double AirDrawScale(Vessel vessel, PartDef def, ref double airDraw)
        {
            if (def.Engine is not { AirBehaviour: EngineAirBehaviour.NeedsAir }) return 1;
            if (double.IsNaN(airDraw)) airDraw = AmbientAir.At(vessel.PrimaryBody, vessel.State.Position).AirDraw;
            return airDraw;
        }

        /// The output of running engines that generate electricity, counted toward the network. With <paramref name="engineOn"/> false
        /// only engines that are individually lit count.
        static double EngineGenerationKw(Vessel vessel, VesselBlueprintRuntimeInfo info, BatteryNetwork network,
            bool engineOn)
        {
            var engines = info.PowerEngines;
            if (engines.Count == 0 || !VesselFuel.IsThrusting(vessel)) return 0.0;
            var vs = vessel.State;
            double genKw = 0.0;
            for (int i = 0; i < engines.Count; i++)
            {
                var engine = engines[i];
                var part = engine.Part;
                if (!network.PartInstanceIds.Contains(part.InstanceId)) continue;
                if (!engineOn && !VesselFuel.IsLit(vs, part.InstanceId, engine.Def)) continue;
                double scale = VesselFuel.EngineFiringLevel(vessel, part.InstanceId, engine.Def, requirePower: false);
                if (scale <= 0) continue;
                // The summed draw terms are negated, so a generating engine enters the budget with
                // the opposite sign of its ElectricDrawKw.
                genKw -= engine.Def.ElectricDrawKw * part.EngineMultiplier * TankTaperResolver.OverrideGenerationRatio(engine.Def, part) * scale;
            }
            return genKw;
        }

        /// The draw the network's charging lasers put on it this tick. A pulse laser draws while it is armed; a beam draws while it is ramping
        /// or firing.
        static double LaserDrawKw(VesselState vs, VesselBlueprintRuntimeInfo info, BatteryNetwork network, double now,
            out bool hasPoweredWeapon)
        {
            hasPoweredWeapon = false;
            double powerKw = 0.0;
            var lasers = info.Lasers;
            for (int i = 0; i < lasers.Count; i++)
            {
                var laser = lasers[i];
                if (!network.PartInstanceIds.Contains(laser.InstanceId)) continue;
                if (!vs.WeaponStartedAt.TryGetValue(laser.InstanceId, out double started) || now < started) continue;
                // A pulse laser counts as soon as it has a start time not in the future; a beam
                // counts only while ramping or firing. StopStarvedWeapons repeats this test, and
                // the two must agree for the disarmed lasers to be the ones that drew.
                bool charging = laser.Spec.Mode == LaserMode.Pulse
                    || WeaponTiming.Phase(laser.Spec, now - started, out _) is WeaponTiming.BeamPhase.Charging or WeaponTiming.BeamPhase.Firing;
                if (!charging) continue;
                hasPoweredWeapon = true;
                powerKw += laser.Spec.PowerDrawKw;
            }
            return powerKw;
        }

        /// Disarms the network's charging lasers by dropping their start timestamps, so the player has to fire again once power returns.
        static void StopStarvedWeapons(VesselState vs, VesselBlueprintRuntimeInfo info, BatteryNetwork network, double now)
        {
            var lasers = info.Lasers;
            for (int i = 0; i < lasers.Count; i++)
            {
                var laser = lasers[i];
                if (!network.PartInstanceIds.Contains(laser.InstanceId)) continue;
                if (!vs.WeaponStartedAt.TryGetValue(laser.InstanceId, out double started) || now < started) continue;
                bool charging = laser.Spec.Mode == LaserMode.Pulse
                    || WeaponTiming.Phase(laser.Spec, now - started, out _) is WeaponTiming.BeamPhase.Charging or WeaponTiming.BeamPhase.Firing;
                if (charging) vs.WeaponStartedAt.Remove(laser.InstanceId);
            }
        }

        /// <summary>
        /// Draw from the wired survey parts: telescopes and geo scanners while <paramref name="surveyPowered"/> and
        /// <see cref="SurveyResolver.Operates"/> allow it, and extractors while <see cref="ColonyProduction.Operates"/> does.
        /// </summary>
        static double InstrumentDrawKw(WorldState state, Vessel vessel, VesselBlueprintRuntimeInfo info, int[] wired, bool surveyPowered = true)
        {
            double drawKw = 0.0;
            var parts = info.SurveyParts;
            for (int i = 0; i < wired.Length; i++)
            {
                var def = parts[wired[i]].Def;
                double needKw = (def.Telescope?.PowerDrawKw ?? 0) + (def.GeoScanner?.PowerDrawKw ?? 0);
                // Telescopes and geo scanners need surveyPowered; extractors do not, so they can
                // run on generation alone.
                if (surveyPowered && needKw > 0 && SurveyResolver.Operates(state, vessel, def)) drawKw += needKw;
                // A mining part draws only while it operates.
                if (def.Extractor is { PowerDrawKw: > 0 }
                    && ColonyProduction.Operates(state, vessel, parts[wired[i]].Part.InstanceId)) drawKw += def.Extractor.PowerDrawKw;
            }
            return drawKw;
        }

        /// <summary>
        /// Whether <paramref name="vessel"/>'s battery network holding <paramref name="partInstanceId"/>
        /// currently has any charge. Resolves only the guarded part's own network, so callers gating one engine's ignition do not rebuild every
        /// engine's network.
        /// </summary>
        internal static bool PartHasCharge(Vessel vessel, string partInstanceId)
        {
            var bp = vessel.Blueprint;
            if (bp == null) return false;
            var networks = PlanOf(vessel, bp).Networks;
            for (int i = 0; i < networks.Count; i++)
            {
                if (!networks[i].PartInstanceIds.Contains(partInstanceId)) continue;
                // The first network holding the part decides; a part on no network has no charge.
                return NetworkCharge(vessel.State, networks[i], out double networkChargeKwh) && networkChargeKwh > 0;
            }
            return false;
        }

        static bool NetworkCharge(VesselState vs, BatteryNetwork network, out double chargeKwh)
        {
            chargeKwh = 0;
            bool anyPowered = false;
            var ids = network.BatteryIds;
            for (int i = 0; i < ids.Length; i++)
            {
                // Zero-capacity and isolated cells neither count as powered nor add charge.
                if (network.BatteryCapacities[i] <= 0 || vs.IsolatedBatteryIds.Contains(ids[i])) continue;
                anyPowered = true;
                // A cell never written yet counts at its blueprint seed charge.
                chargeKwh += vs.BatteryChargeKwh.TryGetValue(ids[i], out double cellKwh) ? cellKwh : network.BatterySeedCharges[i];
            }
            chargeKwh = Math.Max(0, chargeKwh);
            // False means no usable cell at all, as opposed to usable cells that are empty.
            return anyPowered;
        }

        // Seconds until the charge plus decaying generation no longer covers the draw. With no horizon the drain is linear at the
        // starting generation; otherwise the crossing is bracketed and bisected within the horizon.
        static double NetworkPowerSeconds(double chargeKws, Span<double> outputKw, Span<double> halfLife, int generators,
            double drawKw, double horizon)
        {
            if (!double.IsFinite(horizon))
            {
                double deficit = drawKw - Generation(outputKw, halfLife, generators, 0);
                // A zero, negative or NaN deficit never runs the cells dry. Otherwise 2 kWh is
                // 7200 kW·s, and against a 3 kW draw with 1 kW of generation it lasts 7200 / 2 =
                // 3600 s.
                if (!(deficit > 0)) return double.PositiveInfinity;
                return chargeKws / deficit;
            }
            double bracket = horizon;
            // Generation covers the draw at the start. First find when decay drops it below the
            // draw, then check whether the stored charge outlasts that point.
            if (Generation(outputKw, halfLife, generators, 0) >= drawKw)
            {
                if (Generation(outputKw, halfLife, generators, horizon) >= drawKw) return double.PositiveInfinity;
                double feasible = 0, unfeasible = horizon;
                // This stops after 80 halvings, or once the bracket is narrower than the larger of
                // a microsecond and one part in 10^12 of its upper end.
                for (int i = 0; i < BisectionSteps && unfeasible - feasible > Math.Max(1e-6, 1e-12 * unfeasible); i++)
                {
                    double middle = .5 * (feasible + unfeasible);
                    if (Generation(outputKw, halfLife, generators, middle) < drawKw) unfeasible = middle; else feasible = middle;
                }
                // The crossing is reported no sooner than one hour and no later than the horizon.
                // If charge still remains there, that bracket is the answer; otherwise the
                // charge's own zero is searched below it.
                bracket = Math.Min(horizon, Math.Max(unfeasible, MinimumCrossingStepSeconds));
                if (Left(chargeKws, outputKw, halfLife, generators, drawKw, bracket) > 0) return bracket;
            }
            else if (Left(chargeKws, outputKw, halfLife, generators, drawKw, horizon) > 0)
            {
                // Generation falls short from the start, yet the charge still lasts past the
                // horizon.
                return double.PositiveInfinity;
            }
            // Bisect for the first moment the remaining charge reaches zero. The upper end always
            // has Left at or below zero and is the one returned, so the answer never lands before
            // the crossing.
            double negative = 0, positive = bracket;
            for (int i = 0; i < BisectionSteps && positive - negative > Math.Max(1e-6, 1e-12 * positive); i++)
            {
                double middle = .5 * (negative + positive);
                if (Left(chargeKws, outputKw, halfLife, generators, drawKw, middle) <= 0) positive = middle; else negative = middle;
            }
            return positive;
        }

        /// <summary>
        /// The charge left after the given seconds, with generation held at its decayed value at
        /// that moment across the whole span. Zero or below means the cells are dry.
        /// </summary>
        static double Left(double chargeKws, Span<double> outputKw, Span<double> halfLife, int count, double drawKw, double seconds) =>
            chargeKws + seconds * (Generation(outputKw, halfLife, count, seconds) - drawKw);

        /// <summary>
        /// Each finite half-life halves its output once per half-life elapsed: 2 kW gives 1 kW
        /// after one half-life and 0.5 kW after two. An infinite half-life keeps the output
        /// constant.
        /// </summary>
        static double Generation(Span<double> outputKw, Span<double> halfLife, int count, double seconds)
        {
            double total = 0;
            for (int i = 0; i < count; i++) total += double.IsFinite(halfLife[i]) ? outputKw[i] * Math.Pow(.5, seconds / halfLife[i]) : outputKw[i];
            return total;
        }

        /// <summary>
        /// The kW a radioisotope generator makes: the catalog <see cref="RadioisotopeSpec.Kw"/>, zero while a switchable unit is in
        /// <see cref="VesselState.GeneratorOffIds"/>, and scaled by its tank fill so a spent fuel tank stops producing.
        /// </summary>
        public static double RadioisotopeOutputKw(VesselState vs, GridPart part, PartDef def)
        {
            double kw = def.Radioisotope?.Kw ?? 0;
            if (kw <= 0) return 0;
            if (def.Radioisotope.Switchable && vs.GeneratorOffIds.Contains(part.InstanceId)) return 0;
            // Without a capacity tank and a fuel entry, the catalog output applies in full.
            if (def.Tank is not { Capacity: > 0 } || !vs.TankFuelKg.TryGetValue(part.InstanceId, out double fuel)) return kw;
            // Output scales with fill: 40 kg left in an 80 kg tank halves a 2 kW unit to 1 kW.
            return kw * Math.Clamp(fuel / def.Tank.Capacity, 0, 1);
        }

        /// <summary>
        /// Decays each RTG's isotope over the step. A step whose decay share falls below <see cref="MinimumDecayFraction"/> is instead
        /// applied on a quantized time lattice, so slow decay still accrues in whole quanta.
        /// </summary>
        static void DecayRadioisotopes(VesselState vs, Plan plan, double startTime, double dt)
        {
            var rtgs = plan.Info.RadioisotopeGenerators;
            if (rtgs.Count == 0 || !(dt > 0)) return;
            // Quanta and phases are computed once per plan and then kept.
            var quanta = plan.RadioisotopeQuantumSeconds ?? (plan.RadioisotopeQuantumSeconds = DecayQuanta(rtgs));
            var phases = plan.RadioisotopeQuantumPhase ?? (plan.RadioisotopeQuantumPhase = DecayPhases(rtgs, quanta));
            for (int i = 0; i < rtgs.Count; i++)
            {
                var rtg = rtgs[i];
                // Below the per-step threshold, decay is taken from the quantized lattice instead.
                double decayed = DecayedShare(vs, rtg.Part, rtg.Def, dt);
                if (decayed <= 0) decayed = QuantumDecayedShare(vs, rtg.Part, rtg.Def, quanta[i], phases[i], startTime, dt);
                if (decayed <= 0) continue;
                // Both share functions return zero unless the part has a positive fuel entry, so
                // the indexer here always finds its key.
                vs.TankFuelKg[rtg.Part.InstanceId] *= 1 - decayed;
            }
        }

        static double QuantumDecayedShare(VesselState vs, GridPart part, PartDef def, double quantum, double phase,
            double startTime, double dt)
        {
            if (def.Tank is not { } || def.Radioisotope is not { HalfLifeYears: > 0 } isotope) return 0;
            if (!double.IsFinite(quantum) || !double.IsFinite(startTime)) return 0;
            // The rate uses the unit's current half-life, which is the off half-life while the
            // unit is switched off. The quantum was sized from the on half-life.
            double onset = HalfLifeYears(vs, part, isotope) * SecondsPerYear;
            // first and final index the lattice cells that hold the step's start and end, shifted
            // by the part's phase. Decay is charged only for the whole quanta crossed between
            // them.
            double first = Math.Floor((startTime + phase) / quantum), final = Math.Floor((startTime + dt + phase) / quantum);
            // If no boundary is crossed there is nothing to charge this step. Both indices must
            // stay below 2^52 for Floor to give exact whole numbers.
            if (!(final > first) || Math.Abs(final) >= MaxQuantumIndex || Math.Abs(first) >= MaxQuantumIndex) return 0;
            if (!vs.TankFuelKg.TryGetValue(part.InstanceId, out double fuel) || fuel <= 0) return 0;
            // The share for n quanta of length q is 1 - 2^(-n·q/T), where T is the half-life in
            // seconds.
            return 1 - Math.Exp(-Math.Log(2) * ((final - first) * quantum) / onset);
        }

        static double HalfLifeYears(VesselState vs, GridPart part, RadioisotopeSpec isotope) =>
            isotope.OffHalfLifeYears is { } off && off > 0 && vs.GeneratorOffIds.Contains(part.InstanceId) ? off : isotope.HalfLifeYears;

        static double[] DecayQuanta(System.Collections.Generic.IReadOnlyList<VesselBlueprintRuntimeInfo.PartEntry> rtgs)
        {
            var quanta = new double[rtgs.Count];
            // A part without a positive half-life gets NaN, which both the phase builder and the
            // lattice path read as having no lattice.
            for (int i = 0; i < rtgs.Count; i++) quanta[i] = rtgs[i].Def.Radioisotope is { HalfLifeYears: > 0 } isotope
                ? DecayQuantumSeconds(isotope.HalfLifeYears * SecondsPerYear) : double.NaN;
            return quanta;
        }

        // FNV-1a, not string.GetHashCode: that rides on .NET's per-process randomised seed and would put the phases
        // on a different lattice every run.
        static double[] DecayPhases(System.Collections.Generic.IReadOnlyList<VesselBlueprintRuntimeInfo.PartEntry> rtgs, double[] quanta)
        {
            var phases = new double[rtgs.Count];
            for (int i = 0; i < rtgs.Count; i++)
            {
                if (!double.IsFinite(quanta[i])) continue;
                // The slot, 0 to 255, offsets this part's lattice by that many 256ths of a
                // quantum. A quantum of 0.0625 s with slot 128 gives a phase of 0.03125 s.
                uint slot = DerivedVesselId.Fnv1a(rtgs[i].Part.InstanceId) % DecayPhaseSlots;
                phases[i] = quanta[i] * slot / DecayPhaseSlots;
            }
            return phases;
        }
        internal static double DecayQuantumSeconds(double halfLifeSeconds)
        {
            // first is the span whose decay share is exactly MinimumDecayFraction. For a one-year
            // half-life of 3.15576e7 s, that is about 0.0455 s.
            double first = -Math.Log(1 - MinimumDecayFraction) * halfLifeSeconds / Math.Log(2);
            // A zero, negative or non-finite half-life has no lattice.
            if (!(first > 0) || !double.IsFinite(first)) return double.NaN;
            // Rounded up to a power of two (0.0625 s in the example), so dividing a time by the
            // quantum is exact in binary. The loop doubles it further if rounding still left the
            // share below the threshold.
            double q = Math.Pow(2, Math.Ceiling(Math.Log2(first)));
            while (1 - Math.Exp(-Math.Log(2) * q / halfLifeSeconds) < MinimumDecayFraction) q *= 2;
            return q;
        }

        // The share of an RTG's isotope decayed over dt; zero below MinimumDecayFraction or with an empty tank.
        static double DecayedShare(VesselState vs, GridPart part, PartDef def, double dt)
        {
            if (def.Tank is not { } || def.Radioisotope is not { HalfLifeYears: > 0 } isotope) return 0;
            double share = 1 - Math.Exp(-Math.Log(2) * dt / (HalfLifeYears(vs, part, isotope) * SecondsPerYear));
            // Below the threshold, the step is left to the quantized lattice.
            if (share < MinimumDecayFraction) return 0;
            return vs.TankFuelKg.TryGetValue(part.InstanceId, out double fuel) && fuel > 0 ? share : 0;
        }

        /// <summary>
        /// Gives kW per Nm of a network's wheel torque: the torque used times 1e-5, over the
        /// vessel's total. 100 Nm used of 200 Nm gives 5e-6, so a network with 200 Nm of wheels
        /// draws 0.001 kW.
        /// </summary>
        static double WheelShareBase(Vessel vessel, double wheelUsedNm) =>
            wheelUsedNm > 0 && vessel.Physics is { ReactionWheelTorque: > 0 } p
                ? wheelUsedNm * 1e-5 / p.ReactionWheelTorque : 0;

        // No drive used means no drive draw: the share is skipped outright, exactly as the wheel share
        // above is.
        static double DriveShareBase(VesselBlueprintRuntimeInfo info, double driveUsedNm) =>
            driveUsedNm > 0 && info.TotalWheelDriveTorqueNm > 0
                ? driveUsedNm * OuterDarkFluxFraction / info.TotalWheelDriveTorqueNm : 0;

        /// Seconds until a crewed vessel coasting in the dark around a star first reaches enough light to wake, searched along its rails
        /// within <paramref name="horizonSeconds"/>; null when it never does or the question does not apply.
        public static double? SecondsUntilCrewWakes(WorldState state, Vessel vessel, double horizonSeconds)
        {
            // A zero, negative or NaN horizon leaves nothing to search.
            if (!(horizonSeconds > 0)) return null;
            var rails = vessel.Rails;
            // The rails must be around the vessel's own primary, or the sampled positions would be
            // relative to the wrong body.
            if (rails == null || !ReferenceEquals(rails.Parent, vessel.PrimaryBody)) return null;
            if (!CoastsAroundAStar(vessel.PrimaryBody) || state.Galaxy.IsInterstellar(vessel.Id)) return null;
            if (!VesselKindPolicy.HasCrewAboard(vessel)) return null;
            if (SolarFluxFraction(vessel, state) >= OuterDarkFluxFraction) return null;
            var lights = state.SolarSystem.LightSources;
            if (lights.Count == 0) return null;

            var elements = rails.Elements;
            var position = vessel.State.Position;
            // The angle of the current position from periapsis, wrapped to ±π, in the form
            // TimesInside takes.
            double currentTheta = Angles.WrapPi(Math.Atan2(position.Y, position.X) - elements.ArgumentOfPeriapsis);
            double oneAuMetres = OneAuMetres * state.SolarSystem.LengthScale;
            double? soonest = null;
            // Visit each star separately.
            for (int i = 0; i < lights.Count; i++)
            {
                // L·(AU/r)² ≥ 0.001/N gives r = AU·√(N·L/0.001); a unit star alone is reached at
                // about 31.6 AU. If N stars together reach the threshold, at least one gives 1/N
                // of it, so outside every star's radius the vessel stays dark. The apoapses up the
                // star's parent chain widen the radius to cover wherever the star itself can be.
                double routeRadius = oneAuMetres * Math.Sqrt(lights.Count * lights[i].Luminosity / OuterDarkFluxFraction)
                    + FarthestFromRoot(lights[i], vessel.PrimaryBody);
                if (routeRadius <= 0 || !TimesInside(elements, currentTheta, position.Length, routeRadius,
                    out double from, out double to) || from >= horizonSeconds) continue;
                // A star whose window opens after the best time found so far cannot improve on it.
                if (soonest is { } found && from >= found) continue;
                // A window that never closes, or closes past the horizon, is searched only up to
                // the horizon.
                if (!double.IsFinite(to) || to > horizonSeconds) to = horizonSeconds;
                var lit = FirstLit(state, vessel, rails, from, to);
                if (lit != null) soonest = soonest is { } current && current <= lit.Value ? current : lit;
            }
            return soonest;
        }

        static bool TimesInside(KeplerianElements elements, double theta, double radiusNow, double radius,
            out double from, out double to)
        {
            from = 0; to = double.PositiveInfinity;
            // A periapsis outside the radius never enters it.
            if (!(elements.PeriapsisRadius < radius)) return false;
            // With no inbound crossing, the radius counts as never crossed: a vessel inside now
            // stays inside for good.
            if (OrbitSolver.InboundRadiusCrossingTheta(elements, radius) is not { } inbound)
                return radiusNow <= radius;
            // A retrograde orbit crosses at the mirrored angle.
            double signedCrossing = elements.Prograde ? inbound : -inbound;
            if (radiusNow <= radius)
            {
                // Inside now, the window lasts until the outbound crossing.
                to = OrbitSolver.TimeForwardFromTheta(elements, theta, -signedCrossing);
                return true;
            }
            // Outside now, the window opens at the inbound crossing and lasts until the following
            // outbound one.
            from = OrbitSolver.TimeForwardFromTheta(elements, theta, signedCrossing);
            if (!double.IsFinite(from)) return false;
            to = from + OrbitSolver.TimeForwardFromTheta(elements, signedCrossing, -signedCrossing);
            return true;
        }

        static double? FirstLit(WorldState state, Vessel vessel, RailsState rails, double from, double to)
        {
            double dark = from;
            // The window is sampled 48 times at even spacing. The first lit sample is bisected
            // against the last dark one down to 0.01 s, and the dark end is returned, so the time
            // reported is still just in the dark. A window with no lit sample gives null.
            for (int step = 1; step <= WakeSearchSamples; step++)
            {
                double test = from + (to - from) * step / WakeSearchSamples;
                if (FluxOnRails(state, vessel, rails, test) < OuterDarkFluxFraction) { dark = test; continue; }
                double lit = test;
                for (int i = 0; i < WakeSearchBisections && lit - dark > WakeSearchResolutionSeconds; i++)
                {
                    double middle = .5 * (dark + lit);
                    if (FluxOnRails(state, vessel, rails, middle) >= OuterDarkFluxFraction) lit = middle; else dark = middle;
                }
                return dark;
            }
            return null;
        }

        static double FarthestFromRoot(CelestialBody star, CelestialBody root)
        {
            double distance = 0;
            // Apoapses are summed up the parent chain to the root; a body with no orbit, or an
            // unbounded one, adds nothing.
            for (var body = star; body is not null && !ReferenceEquals(body, root); body = body.Parent)
                distance += body.Orbit is { } orbit && double.IsFinite(orbit.ApoapsisRadius) ? orbit.ApoapsisRadius : 0;
            return distance;
        }

        /// <summary>
        /// The vessel's position comes from the rails at SimTime and the bodies' from EvalTime,
        /// each advanced by the same seconds.
        /// </summary>
        static double FluxOnRails(WorldState state, Vessel vessel, RailsState rails, double secondsAhead) =>
            FluxAt(state, vessel.PrimaryBody, rails.StateAt(state.SimTime + secondsAhead).Position,
                state.EvalTime + secondsAhead);

        /// <summary>
        /// Only a root body that shines, is a black hole or is a barycenter counts.
        /// </summary>
        static bool CoastsAroundAStar(CelestialBody primary) =>
            primary.Parent == null && (primary.Luminosity > 0 || primary.IsBlackHole || primary.IsBarycenter);

        // Controls idle only while hibernating at a warp too fast for physical controls.
        static bool ControlsIdle(WorldState state, bool hibernating) =>
            hibernating && !TimeWarp.AllowsPhysicalControlsAt(state.TimeScale);

        static double HousekeepingKw(VesselState vs, GridBlueprint bp, VesselBlueprintRuntimeInfo info,
            BatteryNetwork network, bool hibernating, bool controlsIdle, double wheelShareBase, double driveShareBase,
            string? servoJointId, double servoDrawKw)
        {
            // A hibernating network drops its idle draw and its crew draw but still pays for wheel
            // and drive use. Idle draw switched off by command is subtracted, never going below
            // zero.
            double draw = (hibernating ? 0 : Math.Max(0,
                    network.IdleDrawKw - CommandSwitch.OffIdleDrawKw(vs, network)))
                + wheelShareBase * network.ReactionWheelTorqueNm + driveShareBase * network.WheelDriveTorqueNm;
            var cabins = network.CrewCabins;
            for (int c = 0; !hibernating && vs.CrewByPart.Count > 0 && c < cabins.Length; c++)
            {
                var occupants = CrewSeats.OccupantsOf(vs, cabins[c].InstanceId);
                if (occupants is not { Count: > 0 }) continue;

                draw += occupants.Count * cabins[c].DrawKwPerSeat;
            }
            // With controls idle, drills, servos and slewing joints draw nothing.
            if (controlsIdle) return draw;
            if (vs.DiggingDrillIds.Count > 0)
            {
                var drills = info.Drills;
                for (int i = 0; i < drills.Count; i++)
                {
                    var drill = drills[i];
                    if (!vs.DiggingDrillIds.Contains(drill.InstanceId) || !network.PartInstanceIds.Contains(drill.InstanceId)) continue;
                    draw += drill.PowerDrawKw;
                }
            }
            // The sampled servo joint's draw, then every slewing joint's.
            if (servoJointId != null && network.PartInstanceIds.Contains(servoJointId)) draw += servoDrawKw;
            if (vs.JointTargetAngle.Count == 0) return draw;
            foreach (var id in vs.JointTargetAngle.Keys)
            {
                if (vs.JointAngularVelocity.TryGetValue(id, out double omega) && network.PartInstanceIds.Contains(id))
                    draw += ArticulatedJointControl.SlewDrawKw(bp, id, omega);
            }
            return draw;
        }

        // The steady load a cruise burn puts on a network, as if hibernating.
        static double CruiseLoadKw(WorldState state, Vessel vessel, GridBlueprint bp, VesselBlueprintRuntimeInfo info,
            BatteryNetwork network, out double ionKw)
        {
            var vs = vessel.State;
            ionKw = IonDrawKw(state, vessel, vs, bp, info, network);
            // Taken as if hibernating, so idle and crew draw are left out. At warps too fast for
            // physical controls, the wheel and drive shares are zero as well.
            bool controlsIdle = ControlsIdle(state, hibernating: true);
            return ionKw
                - EngineGenerationKw(vessel, info, network, engineOn: true)
                + LaserDrawKw(vs, info, network, state.SimTime, out _)
                + HousekeepingKw(vs, bp, info, network, hibernating: true, controlsIdle,
                    controlsIdle ? 0 : WheelShareBase(vessel, vs.ReactionWheelTorqueUsedNm),
                    controlsIdle ? 0 : DriveShareBase(info, vs.WheelDriveTorqueUsedNm),
                    vs.ServoJointId, vs.ServoJointDrawKw);
        }

        /// <summary>
        /// Whether the network feeding <paramref name="engineInstanceId"/> would run out of charge over <paramref name="dt"/> at the cruise
        /// load, counting its radioisotope and fuel-cell supply. Vessels that are off, off-throttle, infinite-fuel or on a powered pad never starve.
        /// </summary>
        public static bool WillStarve(WorldState state, Vessel vessel, string engineInstanceId, double dt)
        {
            var vs = vessel.State;
            var bp = vessel.Blueprint;
            if (bp == null || !vs.EngineOn || vs.Throttle <= 0
                || state.InfiniteFuelFor(vessel) || OnPadGroundPower(state, vessel)) return false;

            var info = VesselBlueprintRuntimeInfo.Of(bp);
            var plan = PlanOf(vessel, bp);
            var networks = plan.Networks;
            for (int i = 0; i < networks.Count; i++)
            {
                var network = networks[i];
                if (!network.PartInstanceIds.Contains(engineInstanceId)) continue;
                // The engine's network has no usable cell at all, so it starves.
                if (!NetworkCharge(vs, network, out double charge)) return true;
                double load = CruiseLoadKw(state, vessel, bp, info, network, out _);
                // fuelCellKw also collects the network's RTG output here, each reduced by its
                // decay over dt.
                double fuelCellKw = 0;
                var rtgs = info.RadioisotopeGenerators;
                for (int n = 0; n < rtgs.Count; n++)
                    if (network.PartInstanceIds.Contains(rtgs[n].Part.InstanceId))
                        fuelCellKw += RadioisotopeOutputKw(vs, rtgs[n].Part, rtgs[n].Def) * (1 - DecayedShare(vs, rtgs[n].Part, rtgs[n].Def, dt));
                var fuelCells = plan.FuelCellsByNetwork[i];
                if (fuelCells != null && fuelCells.Length > 0) fuelCellKw += FuelCellCapacityKw(vs, plan, fuelCells, dt);
                // Charge in kWh plus the step's net in kWh. 0.1 kWh with 1 kW of supply, a 5 kW
                // load and dt 100 s gives 0.1 - 0.111, which starves.
                return charge + (fuelCellKw - load) * dt / MinimumCrossingStepSeconds < 0;
            }

            // An engine on no network never starves here.
            return false;
        }

        static void ApplyOne(WorldState state, Vessel vessel, double dt, DormantOrbits? dormant)
        {
            var vs = vessel.State;
            var bp = vessel.Blueprint;
            if (bp == null)
            {
                // A stage without a blueprint has nothing to draw with; its published figures are cleared rather than
                // carried stale into debris.
                vs.ElectricallyStarvedEngineIds.Clear();
                vs.ElectricNetKwByGroup.Clear();
                vs.LastElectricNetKw = 0;
                vs.LastFuelCellKw = 0;
                return;
            }

            var plan = PlanOf(vessel, bp);
            // With fast paths disabled, every plan memo below is bypassed and each figure is read
            // straight from the vessel state.
            bool fast = !SimFastPaths.Disabled;
            var info = plan.Info;
            vs.MaxChargeKwh = info.MaxChargeKwh;
            if (!state.InfiniteFuelFor(vessel))
            {
                // Infinite-fuel vessels never decay. The slow path decays every pass. The fast
                // path skips decay once the plan is marked inert, and the pass that marks it does
                // not decay either, since none of its generators can.
                if (!fast || !plan.DecayInert)
                {
                    // A blueprint whose generators cannot decay is marked once and skipped from then on.
                    if (fast && DecaysNothing(info)) plan.DecayInert = true;
                    else DecayRadioisotopes(vs, plan, state.SimTime, dt);
                }
            }

            // A captured quiet result holds only while the vessel's config clock has not moved.
            var clock = vs.ConfigClock;
            var quiet = fast && plan.QuietEligible ? plan.Quiet : null;
            // The clock must be the same object, at the same value, as when the terms were
            // captured.
            bool validQuiet = quiet != null && quiet.Valid && ReferenceEquals(quiet.Clock, clock) && quiet.ClockValue == clock.Value;
            var starved = vs.ElectricallyStarvedEngineIds;
            // Starved engine ids carry over across quiet passes, since a quiet-eligible plan has
            // no ion engines to starve.
            if (!validQuiet) starved.Clear();
            var groupCharge = vs.ElectricNetKwByGroup;
            double wheelUsedNm = vs.ReactionWheelTorqueUsedNm;
            vs.ReactionWheelTorqueUsedNm = 0; // sampled once per pass
            double driveUsedNm = vs.WheelDriveTorqueUsedNm;
            vs.WheelDriveTorqueUsedNm = 0;
            // The servo joint's draw is sampled and cleared the same way.
            string servoJointId = vs.ServoJointId;
            double servoDrawKw = vs.ServoJointDrawKw;
            vs.ServoJointId = null; vs.ServoJointDrawKw = 0;
            if (info.MaxChargeKwh <= 0 && info.IonEngines.Count == 0 && info.Lasers.Count == 0)
            {
                // Nothing to store, draw or fire: publish zero.
                groupCharge.Clear();
                vs.ChargeKwh = 0;
                vs.LastElectricNetKw = 0;
                vs.LastFuelCellKw = 0;
                return;
            }

            var networks = plan.Networks;
            // defer means some cells are isolated. Their capacity is masked per network below, and
            // the net-map memo and quiet capture are bypassed.
            bool defer = !validQuiet && vs.IsolatedBatteryIds.Count > 0;
            if (state.InfiniteFuelFor(vessel))
            {
                // Infinite-fuel vessels hold full charge; with isolated cells only the healthy capacity counts.
                double capKwh = info.MaxChargeKwh;
                if (defer)
                {
                    capKwh = 0;
                    for (int i = 0; i < networks.Count; i++) capKwh += BatteryIsolation.EffectiveCapacityKwh(networks[i], vs);
                }
                // Cells are rewritten only when the total is below the healthy capacity.
                if (vs.ChargeKwh < capKwh) TopOffAllGroups(vs, networks);
                groupCharge.Clear();
                vs.ChargeKwh = capKwh;
                vs.LastElectricNetKw = 0;
                vs.LastFuelCellKw = 0;
                ColonyProduction.RecordUnmeteredPower(state, vessel, dt);
                return;
            }

            if (OnPadGroundPower(state, vessel))
            {
                // On a powered pad every cell is held at least at its starting charge.
                groupCharge.Clear();
                vs.ChargeKwh = HoldLaunchCharge(vs, networks);
                vs.LastElectricNetKw = 0;
                vs.LastFuelCellKw = 0;
                ColonyProduction.RecordUnmeteredPower(state, vessel, dt);
                return;
            }

            double solarFluxFraction = fast ? SolarFluxFractionThisPass(vessel, state) : SolarFluxFraction(vessel, state);
            bool interstellar = state.Galaxy.IsInterstellar(vessel.Id);
            // Engine generation and ion draw count only below high warp, or in interstellar flight while cruise burns are allowed.
            bool engineOn = vs.EngineOn && (state.TimeScale <= 100000.0 || interstellar && InterstellarFlightResolver.CanCruiseBurn(state));
            bool supersedes = fast && plan.QuietEligible && !defer;
            var enclosed = fast ? plan.RestEnclosure : null;
            enclosed ??= PosedEnclosure.EnclosingFairingIds(bp, vs);
            // The slow path always checks enclosure; the fast path checks only when the enclosure
            // map has entries.
            bool quietEnclosed = !fast || enclosed.Count > 0;
            // Interstellar, or in near darkness around a star, the vessel hibernates.
            bool hibernating = interstellar || (CoastsAroundAStar(vessel.PrimaryBody)
                && solarFluxFraction < OuterDarkFluxFraction);
            bool controlsIdle = ControlsIdle(state, hibernating);
            double wheelShare = controlsIdle ? 0 : WheelShareBase(vessel, wheelUsedNm);
            double driveShare = controlsIdle ? 0 : DriveShareBase(info, driveUsedNm);
            bool smallControls = wheelUsedNm == 0 && driveUsedNm == 0 && servoJointId == null;
            // Reuse also needs no wheel, drive or servo use this pass, and the same hibernation
            // and idle-control state as at capture.
            validQuiet = validQuiet && smallControls && quiet!.Hibernating == hibernating && quiet.ControlsIdle == controlsIdle;
            bool captureQuiet = supersedes && smallControls && !validQuiet;
            var clockBefore = clock.Value;
            // Captured terms stay invalid until the pass ends with the config clock unmoved.
            if (captureQuiet) { quiet = plan.Quiet ??= new QuietTerms { Live = new bool[info.ElectricGenerators.Count], HousekeepingKw = new double[networks.Count] }; quiet.Valid = false; }
            var generators = info.ElectricGenerators;
            double total = 0, netCharge = 0, fuelCellKw = 0;
            // The per-group net map is kept when it is the map recorded last pass at the same
            // version, or when its keys already match the anchor ids one for one and in order.
            // Otherwise it is cleared, and this pass refills it in network order.
            bool canUseExactNetMemory = fast && !defer
                && (plan.NetMap == groupCharge && plan.NetVersion == groupCharge.Version || HoldsGroupsInOrder(groupCharge, plan.AnchorIds));
            if (!canUseExactNetMemory) groupCharge.Clear();
            var reserved = vs.BatteryChargeKwh;
            // The last pass's per-network cell values stand in for the battery map only while it
            // is the same map object at the version recorded after that pass's writeback. Anything
            // else clears every network's filled flag.
            bool canUseCellMemory = fast && plan.CellMap == reserved && plan.CellVersion == reserved.Version;
            if (!canUseCellMemory) Array.Clear(plan.CellFilled);
            for (int i = 0; i < networks.Count; i++)
            {
                var network = networks[i];
                double netKw = 0.0;
                int[] generatorIndices = plan.GeneratorsByNetwork[i];
                double drawKw;
                bool engineStarves, weaponStarves;
                string[] ids; double[] capKwh, work;
                double groupMaximum;
                if (validQuiet)
                {
                    // A quiet vessel reuses the captured generator liveness and housekeeping draw; it has no engines,
                    // lasers or fuel cells to add.
                    for (int g = 0; g < generatorIndices.Length; g++)
                    {
                        int generator = generatorIndices[g];
                        // A generator found sealed at capture stays off while the terms hold.
                        if (!quiet!.Live[generator]) continue;
                        double exposure = plan.GeneratorExposure[generator];
                        if (exposure > 0) netKw += plan.GeneratorRatingKw[generator] * solarFluxFraction * exposure;
                    }
                    var radioisotopes = plan.RadioisotopesByNetwork[i];
                    for (int r = 0; r < radioisotopes.Length; r++) netKw += plan.RadioisotopeOutputs[radioisotopes[r]];
                    drawKw = quiet!.HousekeepingKw[i];
                    engineStarves = weaponStarves = false;
                }
                else
                {
                    // The fast path walks only this network's generator indices; the slow path
                    // walks all of them and filters by membership.
                    int setupCount = fast ? generatorIndices.Length : generators.Count;
                    for (int g = 0; g < setupCount; g++)
                    {
                        var generator = generators[fast ? generatorIndices[g] : g];
                        if (!fast && !network.PartInstanceIds.Contains(generator.Part.InstanceId)) continue;
                        // A generator inside a wall-sealed fairing produces nothing.
                        if (quietEnclosed && enclosed.TryGetValue(generator.Part.InstanceId, out string? fairingId)
                            && FairingSeal.IsWallSealed(vs, fairingId)) { if (captureQuiet) quiet!.Live[generatorIndices[g]] = false; continue; }
                        if (captureQuiet) quiet!.Live[generatorIndices[g]] = true;
                        if (fast)
                        {
                            int index = generatorIndices[g];
                            double exposure = ExposedFraction(vs, plan, index);
                            if (exposure > 0) netKw += plan.GeneratorRatingKw[index] * solarFluxFraction * exposure;
                        }
                        else
                        {
                            double exposure = ExposedFraction(vs, generator.Def, generator.Part.InstanceId);
                            if (exposure > 0) netKw += generator.Def.ElectricGenerationKw * TankTaperResolver.OverrideGenerationRatio(generator.Def, generator.Part) * solarFluxFraction * exposure;
                        }
                    }
                    // Radioisotope generators produce regardless of sunlight or shade.
                    var rtgs = info.RadioisotopeGenerators;
                    var radioisotopeIndices = plan.RadioisotopesByNetwork[i];
                    if (fast)
                        for (int r = 0; r < radioisotopeIndices.Length; r++) netKw += RadioisotopeOutputKw(vs, plan, radioisotopeIndices[r], rtgs);
                    else
                        for (int r = 0; r < rtgs.Count; r++)
                        {
                            var rtg = rtgs[r];
                            if (network.PartInstanceIds.Contains(rtg.Part.InstanceId)) netKw += RadioisotopeOutputKw(vs, rtg.Part, rtg.Def);
                        }
                    netKw += EngineGenerationKw(vessel, info, network, engineOn);

                    drawKw = HousekeepingKw(vs, bp, info, network, hibernating, controlsIdle, wheelShare, driveShare, servoJointId, servoDrawKw);
                    // Captured before laser and ion draw. Instrument draw is added after the
                    // branch on both paths.
                    if (captureQuiet) quiet!.HousekeepingKw[i] = drawKw;

                    drawKw += LaserDrawKw(vs, info, network, state.SimTime, out bool charging);
                    double ionKw = IonDrawKw(state, vessel, vs, bp, info, network, engineOn);
                    drawKw += ionKw;
                    // Only firing ion draw, or a charging laser, makes a deficit starve anything.
                    engineStarves = ionKw > 0;
                    weaponStarves = charging;
                }
                ids = network.BatteryIds;
                capKwh = network.BatteryCapacities;
                double maxCharge = network.MaxChargeKwh;
                if (defer && ids.Length > 0)
                {
                    // Isolated cells get zero effective capacity; only the healthy cells take feed and drain.
                    double[] effective = vessel.ElectricCapsWork;
                    if (effective is not { } || effective.Length < ids.Length) effective = vessel.ElectricCapsWork = new double[ids.Length];
                    maxCharge = 0;
                    for (int n = 0; n < ids.Length; n++)
                    {
                        double cap = vs.IsolatedBatteryIds.Contains(ids[n]) ? 0 : capKwh[n];
                        effective[n] = cap;
                        maxCharge += cap;
                    }
                    capKwh = effective;
                }
                // A network with no capacity writes no group net and adds nothing to the vessel's
                // published net.
                if (maxCharge <= 0)
                {
                    // A network with no capacity starves its firing ion engines and its charging lasers.
                    if (engineStarves) StarveFiringEngines(bp, vs, info, network);
                    if (weaponStarves) StopStarvedWeapons(vs, info, network, state.SimTime);
                    continue;
                }

                work = vessel.ElectricWork;
                // A scratch buffer shared across passes, grown but never shrunk.
                if (work == null || work.Length < ids.Length) work = vessel.ElectricWork = new double[ids.Length];
                double groupCharge2 = 0;
                var stored = plan.StoredWork;
                if (stored.Length < ids.Length) stored = plan.StoredWork = new double[ids.Length];
                int offset = plan.CellOffsets[i];
                bool filled = canUseCellMemory && plan.CellFilled[i];
                for (int n = 0; n < ids.Length; n++)
                {
                    if (filled)
                    {
                        // When read from the cell memory, stored equals work, so untouched cells
                        // are not written back.
                        work[n] = stored[n] = plan.CellValues[offset + n];
                        if (capKwh[n] > 0) groupCharge2 += work[n];
                        continue;
                    }
                    // Init missing keys (fresh sim / new parts) from the blueprint's starting charge.
                    if (reserved.TryGetValue(ids[n], out double reservedKwh))
                    {
                        work[n] = reservedKwh;
                        stored[n] = reservedKwh;
                    }
                    else
                    {
                        work[n] = network.BatterySeedCharges[n];
                        stored[n] = double.NaN;
                    }
                    if (capKwh[n] > 0) groupCharge2 += work[n];
                }

                // Instruments draw when the network holds charge, or when it generates and colony production is enabled.
                var surveyParts = plan.SurveyByNetwork[i];
                if (surveyParts.Length > 0 && (groupCharge2 > 0 || netKw > 0
                    && ColonyProduction.Enabled(state)))
                {
                    drawKw += InstrumentDrawKw(state, vessel, info, surveyParts, surveyPowered: groupCharge2 > 0);
                }
                var networkFuelCells = plan.FuelCellsByNetwork[i];
                // Fuel cells run only when draw exceeds generation.
                if (networkFuelCells.Length > 0 && drawKw > netKw)
                {
                    // The request covers the current shortfall plus refilling the free room within
                    // this one step. A 5 kW draw against 2 kW of generation, with 1 kWh of room
                    // and dt 60 s, asks for 3 + 60 = 63 kW; the fuel cells cap their share at full
                    // rating.
                    double requiredProductionKw = drawKw - netKw + (maxCharge - groupCharge2) * MinimumCrossingStepSeconds / dt;
                    if (requiredProductionKw > 0)
                    {
                        var fuelCellKwUsed = RunFuelCells(vessel, plan, networkFuelCells, requiredProductionKw, dt);
                        netKw += fuelCellKwUsed; fuelCellKw += fuelCellKwUsed;
                    }
                }

                if (surveyParts.Length > 0 && ColonyProduction.RunsIn(state))
                {
                    // The seconds of the step the available energy can run the draw for; with no draw, the whole step if anything is available.
                    double capable = drawKw > 0
                        ? Math.Min(dt, Math.Max(0, groupCharge2 * MinimumCrossingStepSeconds + netKw * dt) / drawKw)
                        : groupCharge2 > 0 || netKw > 0 ? dt : 0;
                    // With 0.5 kWh held, 1 kW of generation, a 3 kW draw and dt 3600 s, the span
                    // passed here is (1800 + 3600) / 3 = 1800 s.
                    ColonyProduction.RecordPower(state, vessel, info, surveyParts, capable);
                }

                double net = netKw - drawKw;
                // groupDelta is the group's charge after the step in kWh, not a change: the net kW
                // times dt over 3600 is added to the held charge. With 2 kWh held, a net of -1 kW
                // and dt 1800 s, it is 1.5 kWh.
                double groupDelta = groupCharge2 + net * dt / MinimumCrossingStepSeconds;
                // RCS draw is shown in the published net but not charged to the cells here.
                net -= !fast || vs.RcsEnabled && plan.HasRcsParts ? RcsResources.DisplayDrawKw(vessel, network) : 0;
                netCharge += net;
                var anchorId = network.AnchorId;
                // Written in network order, which for networks with capacity is the anchor order
                // the plan records.
                if (anchorId != null) groupCharge[anchorId] = net;

                // At or below zero the healthy cells empty; only a strict deficit starves engines
                // and lasers.
                if (groupDelta <= 0)
                {
                    for (int n = 0; n < ids.Length; n++) if (capKwh[n] > 0) work[n] = 0;
                    if (groupDelta < 0)
                    {
                        // A deficit starves the network's firing ion engines and charging lasers.
                        if (engineStarves) StarveFiringEngines(bp, vs, info, network);
                        if (weaponStarves) StopStarvedWeapons(vs, info, network, state.SimTime);
                    }
                    groupMaximum = 0;
                }
                else if (groupDelta >= maxCharge)
                {
                    for (int n = 0; n < ids.Length; n++) if (capKwh[n] > 0) work[n] = capKwh[n];
                    total += maxCharge;
                    groupMaximum = maxCharge;
                }
                else
                {
                    // The change (groupDelta minus the held charge) is spread first, then the
                    // cells are levelled toward the same fill.
                    DistributeGroupDelta(work, capKwh, ids.Length, maxCharge, groupCharge2, groupDelta - groupCharge2);
                    EqualiseGroup(work, capKwh, ids.Length, maxCharge, groupDelta, dt);
                    total += groupDelta;
                    groupMaximum = groupDelta;
                }
                // groupMaximum is the healthy cells' charge after the step, the base the isolated
                // cells bleed into.
                if (defer) total += BleedIsolatedCells(work, capKwh, network.BatteryCapacities, ids.Length, maxCharge, groupMaximum, dt);
                // stored holds NaN for a cell that had no map entry. double.Equals treats NaN as
                // equal to NaN, so the explicit IsNaN test is what gets a seeded cell written. In
                // the fast path an unchanged cell is not rewritten, so a pass that changes nothing
                // leaves the battery map alone and the cell memory stays usable on the next pass.
                for (int n = 0; n < ids.Length; n++) { plan.CellValues[offset + n] = work[n]; if (!fast || double.IsNaN(stored[n]) || !work[n].Equals(stored[n])) reserved[ids[n]] = work[n]; }
                plan.CellFilled[i] = true;
            }
            // Recorded after the writeback, so the next pass sees this pass's own writes as
            // current.
            plan.CellMap = reserved; plan.CellVersion = reserved.Version;
            // The net map is remembered only in the fast path without isolated cells, and only
            // when it holds one entry per anchor.
            if (fast && !defer && HoldsGroupsInOrderAfterPass(groupCharge, plan.AnchorIds, canUseExactNetMemory)) { plan.NetMap = groupCharge; plan.NetVersion = groupCharge.Version; } else plan.NetMap = null;

            vs.ChargeKwh = total;
            vs.LastElectricNetKw = netCharge;
            vs.LastFuelCellKw = fuelCellKw;
            // With no charge left, try the emergency panel deploy, then cut the engine and SAS.
            bool lateBlackout = false;
            // Blackout needs real capacity; a vessel with none is left alone.
            if (info.MaxChargeKwh > 0 && total <= 0)
            {
                if (info.EmergencySolarDeployEnabled
                    && (!validQuiet || !quiet!.EmergencyInert))
                {
                    long deployClock = clock.Value;
                    DeployEmergencySolarPanels(vessel, generators, enclosed);
                    // An unchanged config clock is read as no panel having opened.
                    lateBlackout = clock.Value == deployClock;
                    if (!lateBlackout) dormant?.Wake(vessel);   // Panels opened: wake the dormant orbit
                }
                // The engine and SAS are cut even when panels did open.
                LatchBlackout(vessel, vs);
            }
            // Terms are kept only when nothing moved the config clock during the pass.
            if (captureQuiet && clock.Value == clockBefore)
            {
                quiet!.Clock = clock; quiet.ClockValue = clockBefore; quiet.Hibernating = hibernating;
                quiet.ControlsIdle = controlsIdle; quiet.EmergencyInert = lateBlackout; quiet.Valid = true;
            }
            else if (validQuiet && lateBlackout) quiet!.EmergencyInert = true;
        }

        // HoldsGroupsInOrderAfterPass is the set proof for groupCharge above.
        static bool HoldsGroupsInOrderAfterPass(VersionedDictionary<string, double> groupCharge, string[] anchors, bool wasHeld) =>
            wasHeld || groupCharge.Count == anchors.Length;
        static bool HoldsGroupsInOrder(VersionedDictionary<string, double> groupCharge, string[] anchors)
        {
            if (groupCharge.Count != anchors.Length) return false;
            int i = 0;
            // Keys are compared with the anchors position by position, ordinally.
            foreach (var pair in groupCharge) if (!string.Equals(pair.Key, anchors[i++], StringComparison.Ordinal)) return false;
            return true;
        }

        /// <summary>
        /// Whether a vessel standing on a powered pad has an unsealed, exposed solar generator in light right now.
        /// </summary>
        public static bool SolarChargingOnPad(WorldState state, Vessel vessel)
        {
            var bp = vessel.Blueprint;
            if (bp is null || !OnPadGroundPower(state, vessel)) return false;
            var generators = VesselBlueprintRuntimeInfo.Of(bp).ElectricGenerators;
            if (generators.Count == 0 || SolarFluxFraction(vessel, state) <= 0) return false;
            var vs = vessel.State;
            var enclosed = PosedEnclosure.EnclosingFairingIds(bp, vs);
            for (int i = 0; i < generators.Count; i++)
            {
                var generator = generators[i];
                if (generator.Def.ElectricGenerationKw <= 0) continue;
                if (enclosed.TryGetValue(generator.Part.InstanceId, out string? fairingId)
                    && FairingSeal.IsWallSealed(vs, fairingId)) continue;
                if (ExposedFraction(vs, generator.Def, generator.Part.InstanceId) > 0) return true;
            }
            return false;
        }

        /// <summary>
        /// True only for a sleeping vessel whose angle about its primary lies within a powered
        /// structure span.
        /// </summary>
        static bool OnPadGroundPower(WorldState state, Vessel vessel) => vessel.Sleeping
            && state.Structures.SpanContains(vessel.PrimaryBody.Id, vessel.PrimaryBody.Radius,
                Math.Atan2(vessel.State.Position.Y, vessel.State.Position.X), 0, spawnPadsOnly: true);

        // Raises every healthy cell to at least its starting charge and returns the total held.
        static double HoldLaunchCharge(VesselState vs, IReadOnlyList<BatteryNetwork> networks)
        {
            double total = 0;
            bool defer = vs.IsolatedBatteryIds.Count > 0;
            for (int n = 0; n < networks.Count; n++)
            {
                var network = networks[n];
                string[] ids = network.BatteryIds;
                double[] seeds = network.BatterySeedCharges;
                for (int i = 0; i < ids.Length; i++)
                {
                    if (defer && vs.IsolatedBatteryIds.Contains(ids[i])) continue;
                    // A missing cell is counted at its seed without being written.
                    if (!vs.BatteryChargeKwh.TryGetValue(ids[i], out double kwh)) kwh = seeds[i];
                    else if (kwh < seeds[i])
                    {
                        kwh = seeds[i];
                        vs.BatteryChargeKwh[ids[i]] = kwh;
                    }
                    total += kwh;
                }
            }
            return total;
        }

        static void TopOffAllGroups(VesselState vs, IReadOnlyList<BatteryNetwork> networks)
        {
            for (int n = 0; n < networks.Count; n++)
            {
                var network = networks[n];
                // Networks without capacity are left as they are.
                if (network.MaxChargeKwh <= 0) continue;
                FillGroupCharge(vs, network);
            }
        }

        // Out of charge: cut the engine and SAS.
        static void LatchBlackout(Vessel vessel, VesselState vs)
        {
            if (vs.EngineOn) vs.EngineOn = false;
            if (vs.SasEnabled) { vs.SasEnabled = false; vs.SasTargetValid = false; }
        }

        // The last resort of a drained vessel: every deployable panel not sealed inside a fairing opens, whichever network it is on.
        // A sleeping vessel whose opened panel has collision geometry is woken off its rails.
        static void DeployEmergencySolarPanels(Vessel vessel, IReadOnlyList<VesselBlueprintRuntimeInfo.PartEntry> generators,
            IReadOnlyDictionary<string, string> enclosed)
        {
            var vs = vessel.State;
            for (int i = 0; i < generators.Count; i++)
            {
                var generator = generators[i];
                var deploy = generator.Def.Deploy;
                if (deploy is not { HasMotion: true }) continue;
                string id = generator.Part.InstanceId;
                if (enclosed.TryGetValue(id, out string? fairingId) && FairingSeal.IsWallSealed(vs, fairingId)) continue;
                // Add is true only for a panel not yet deployed, so a sleeping vessel is woken
                // just once per newly opened panel with collision geometry. Clearing Rails takes
                // it off rails.
                if (vs.DeployedDeployableIds.Add(id) && vessel.Sleeping && deploy.Collision.Count > 0)
                {
                    vessel.Sleeping = false;
                    vessel.Rails = null;
                }
            }
        }

        // Fills every healthy cell of the network to its capacity.
        static void FillGroupCharge(VesselState vs, BatteryNetwork network)
        {
            string[] ids = network.BatteryIds;
            double[] caps = network.BatteryCapacities;
            bool defer = vs.IsolatedBatteryIds.Count > 0;
            for (int i = 0; i < ids.Length; i++)
            {
                if (defer && vs.IsolatedBatteryIds.Contains(ids[i])) continue;
                vs.BatteryChargeKwh[ids[i]] = caps[i];
            }
        }

        // Spreads a charge change over the group's cells: a gain in proportion to each cell's free room, a loss in proportion to
        // each cell's charge.
        static void DistributeGroupDelta(double[] work, double[] caps, int count, double maxCharge, double currentTotal, double delta)
        {
            if (delta > 0)
            {
                // Caps of 10 and 10 holding 8 and 2 leave 10 kWh of room; a gain of 5 adds 1 and
                // 4, giving 9 and 6.
                double room = maxCharge - currentTotal;
                if (room <= 0) return;
                for (int i = 0; i < count; i++)
                {
                    double free = caps[i] - work[i];
                    if (free <= 0) continue;
                    double filled = work[i] + delta * (free / room);
                    work[i] = filled < caps[i] ? filled : caps[i];
                }
                return;
            }
            if (delta < 0 && currentTotal > 0)
            {
                // A loss scales every charged cell by the same factor: 9 and 6 losing 3 kWh scale
                // by 0.8, to 7.2 and 4.8. Cells with zero capacity, isolated ones included, are
                // untouched either way.
                double scale = 1 + delta / currentTotal;
                if (scale < 0) scale = 0;
                for (int i = 0; i < count; i++)
                    if (caps[i] > 0 && work[i] > 0) work[i] *= scale;
            }
        }

        // Moves charge between the group's cells toward an even fill level, at most 5 kW per cell, keeping the total unchanged.
        static void EqualiseGroup(double[] work, double[] caps, int count, double maxCharge, double total, double dt)
        {
            if (count < 2) return;
            double level = total / maxCharge;
            // Each cell moves at most 5 kW over dt, in kWh, so 5 kWh in an hour-long step.
            double step = 5 * dt / MinimumCrossingStepSeconds;
            double raise = 0, lower = 0, worst = 0;
            for (int i = 0; i < count; i++)
            {
                if (caps[i] <= 0) continue;
                double gap = caps[i] * level - work[i];
                double relative = Math.Abs(gap) / caps[i];
                if (relative > worst) worst = relative;
                if (gap > 0) raise += Math.Min(gap, step);
                else lower += Math.Min(-gap, step);
            }
            // Every cell already within one part in 10^4 of the level: nothing moves.
            if (worst <= 1e-4) return;
            double moved = Math.Min(raise, lower);
            if (moved <= 0) return;
            // Raises and lowers are both scaled to the smaller side, so the total is unchanged.
            // Caps of 10 and 10 at 9 and 6 give a level of 0.75; in an hour step 1.5 kWh moves and
            // both end at 7.5.
            double raiseScale = moved / raise, lowerScale = moved / lower;
            for (int i = 0; i < count; i++)
            {
                if (caps[i] <= 0) continue;
                double gap = caps[i] * level - work[i];
                work[i] += gap > 0 ? Math.Min(gap, step) * raiseScale : -Math.Min(-gap, step) * lowerScale;
            }
        }

        // Isolated cells leak their charge into the healthy cells' free room at 1 kWh per hour of step.
        static double BleedIsolatedCells(double[] work, double[] caps, double[] originalCaps, int count,
            double maxCharge, double groupCharge, double dt)
        {
            double bled = 0;
            for (int i = 0; i < count; i++)
            {
                // Only isolated cells: zero effective capacity but a real original capacity.
                if (caps[i] > 0 || originalCaps[i] <= 0) continue;
                double held = work[i];
                if (held <= 0) continue;
                double room = maxCharge - groupCharge;
                // Once the healthy cells are full, no later isolated cell can bleed either.
                if (room <= 0) break;
                double leak = 1 * dt / MinimumCrossingStepSeconds;
                if (leak > held) leak = held;
                if (leak > room) leak = room;
                if (leak <= 0) continue;
                DistributeGroupDelta(work, caps, count, maxCharge, groupCharge, leak);
                work[i] = held - leak;
                // A residue below 1e-9 is zeroed.
                if (work[i] < MinimumDecayFraction) work[i] = 0;
                // The next isolated cell sees the room this one used up.
                groupCharge += leak;
                bled += leak;
            }
            return bled;
        }

        static void StarveFiringEngines(GridBlueprint bp, VesselState vs, VesselBlueprintRuntimeInfo info, BatteryNetwork network)
        {
            var engines = info.IonEngines;
            for (int i = 0; i < engines.Count; i++)
            {
                string id = engines[i].Part.InstanceId;
                if (!network.PartInstanceIds.Contains(id)) continue;
                // Disabled engines are never marked starved.
                if (vs.DisabledEngineIds.Contains(id)) continue;
                // Engines covered by a fairing are left alone.
                if (!VesselFuel.IsEngineCovered(bp, vs, id))
                {
                    vs.ElectricallyStarvedEngineIds.Add(id);
                }
            }
        }

        // Memoized panel exposure fractions: the same read as ExposedFraction per generator, refreshed only when the vessel's
        // deployable maps have changed.
        static double ExposedFraction(VesselState vs, Plan plan, int generator)
        {
            var frac = vs.DeployableFraction; var deployed = vs.DeployedDeployableIds;
            // If either map is replaced or changed, every generator's entry is refreshed at once.
            if (plan.ExposureFractions != frac || plan.ExposureFractionVersion != frac.Version
                || plan.ExposureDeployed != deployed || plan.ExposureDeployedVersion != deployed.Version)
            {
                var generators = plan.Info.ElectricGenerators;
                // Refresh every generator at once.
                for (int i = 0; i < generators.Count; i++) plan.GeneratorExposure[i] = ExposedFraction(vs, generators[i].Def, generators[i].Part.InstanceId);
                plan.ExposureFractions = frac; plan.ExposureFractionVersion = frac.Version; plan.ExposureDeployed = deployed; plan.ExposureDeployedVersion = deployed.Version;
            }
            return plan.GeneratorExposure[generator];
        }

        // One map version owns every RTG output read for these descriptors.
        static double RadioisotopeOutputKw(VesselState vs, Plan plan, int generator, System.Collections.Generic.IReadOnlyList<VesselBlueprintRuntimeInfo.PartEntry> rtgs)
        {
            var tank = vs.TankFuelKg; var off = vs.GeneratorOffIds;
            // If the tank map or the off set is replaced or changed, every RTG's output is
            // refreshed at once.
            if (plan.TankMap != tank || plan.TankVersion != tank.Version || plan.GeneratorOffMap != off || plan.GeneratorOffVersion != off.Version)
            {
                for (int i = 0; i < rtgs.Count; i++) plan.RadioisotopeOutputs[i] = RadioisotopeOutputKw(vs, rtgs[i].Part, rtgs[i].Def);
                plan.TankMap = tank; plan.TankVersion = tank.Version; plan.GeneratorOffMap = off; plan.GeneratorOffVersion = off.Version;
            }
            return plan.RadioisotopeOutputs[generator];
        }

        /// <summary>
        /// Fraction of a solar part that is exposed: 1 for a part that does not deploy, 0 while a deployable is stowed, otherwise its
        /// <see cref="VesselState.DeployableFraction"/> clamped to [0, 1] (1 when none is recorded).
        /// </summary>
        internal static double ExposedFraction(VesselState vs, PartDef def, string instanceId)
        {
            var deploy = def.Deploy;
            if (deploy is not { HasMotion: true }) return 1;
            if (!vs.DeployedDeployableIds.Contains(instanceId)) return 0;
            return vs.DeployableFraction.TryGetValue(instanceId, out double frac) ? Math.Clamp(frac, 0, 1) : 1;
        }

        /// <summary>The star-flux fraction this vessel sees: 1.0 per unit luminosity at one AU, falling as 1/r², and 0 in interstellar space.</summary>
        internal static double SolarFluxFraction(Vessel vessel, WorldState state)
        {
            if (state.Galaxy.IsInterstellar(vessel.Id)) return 0;
            return FluxAt(state, vessel.PrimaryBody, vessel.State.Position, state.EvalTime);
        }

        // SolarFluxFraction with the primary's and stars' positions memoized for the pass, refreshed whenever the primary changes.
        // Position = primary + local, evaluated in the same order as FluxAt, so the value is identical.
        static double SolarFluxFractionThisPass(Vessel vessel, WorldState state)
        {
            if (state.Galaxy.IsInterstellar(vessel.Id)) return 0;
            var lights = state.SolarSystem.LightSources;
            if (lights.Count == 0) return 0;
            var primary = vessel.PrimaryBody;
            var local = vessel.State.Position;
            double evalTime = state.EvalTime;
            var memo = _flux;
            // Positions are memoized per primary. The memo does not check EvalTime; it is reset at
            // the start of each Tick, and a different primary refreshes it.
            if (!ReferenceEquals(memo.Primary, primary))
            {
                if (memo.Stars.Length < lights.Count) memo.Stars = new Vec2D[lights.Count];
                memo.PrimaryPosition = primary.PositionAtTime(evalTime, state.BodyMotion);
                for (int i = 0; i < lights.Count; i++)
                    memo.Stars[i] = ReferenceEquals(lights[i], primary)
                        ? default : lights[i].PositionAtTime(evalTime, state.BodyMotion);
                memo.Primary = primary;
            }
            double oneAu = OneAuMetres * state.SolarSystem.LengthScale;
            var point = memo.PrimaryPosition + local;
            double flux = 0;
            for (int i = 0; i < lights.Count; i++)
            {
                var star = lights[i];
                // Distance is floored at the star's radius. A unit-luminosity star at 2 AU gives
                // 0.25.
                double distance = Math.Max(ReferenceEquals(star, primary) ? local.Length
                    : (point - memo.Stars[i]).Length, star.Radius);
                if (distance <= 0) continue;
                double ratio = oneAu / distance;
                flux += star.Luminosity * ratio * ratio;
            }
            return flux;
        }

        // The pass-lived memo SolarFluxFractionThisPass reads: the current primary, its position, and every light source's.
        sealed class FluxMemo
        {
            public CelestialBody? Primary;
            public Vec2D PrimaryPosition;
            public Vec2D[] Stars = [];
        }

        static double FluxAt(WorldState state, CelestialBody primary, Vec2D local, double evalTime)
        {
            var lights = state.SolarSystem.LightSources;
            if (lights.Count == 0) return 0;
            double oneAu = OneAuMetres * state.SolarSystem.LengthScale;
            var point = primary.PositionAtTime(evalTime, state.BodyMotion) + local;
            double flux = 0;
            for (int i = 0; i < lights.Count; i++)
            {
                var star = lights[i];
                double distance = Math.Max(ReferenceEquals(star, primary) ? local.Length
                    : (point - star.PositionAtTime(evalTime, state.BodyMotion)).Length, star.Radius);
                if (distance <= 0) continue;
                double ratio = oneAu / distance;
                flux += star.Luminosity * ratio * ratio;
            }
            return flux;
        }

        /// <summary>Runs a network's fed fuel cells at the share of their rating the shortfall needs, draining
        /// <see cref="FuelCellSpec.KgPerKwh"/> of fuel for the step, and returns the kilowatts the drained fuel delivered.</summary>
        static double RunFuelCells(Vessel vessel, Plan plan, int[] wired, double needKw, double dt)
        {
            var vs = vessel.State;
            var cells = plan.Info.FuelCells;
            double capacityKw = 0;
            VesselFuel.EnsureSeeded(vessel);
            for (int n = 0; n < wired.Length; n++)
                if (FuelCellFed(vs, plan, wired[n])) capacityKw += cells[wired[n]].Def.FuelCell!.Kw;
            if (capacityKw <= 0) return 0;
            // Every fed cell runs at the same share of its rating: needing 3 kW from 4 kW of fed
            // cells runs each at 0.75.
            double share = Math.Min(1, needKw / capacityKw);
            double producedKw = 0;
            bool burned = false;
            for (int n = 0; n < wired.Length; n++)
            {
                int index = wired[n];
                if (!FuelCellFed(vs, plan, index)) continue;
                var cell = cells[index].Def.FuelCell!;
                var network = plan.FuelCellFuel[index];
                double kw = cell.Kw * share;
                // A cell that burns no fuel produces its share outright.
                if (!(cell.KgPerKwh > 0))
                {
                    producedKw += kw;
                    continue;
                }
                // Fuel for the step: kW × dt / 3600 × kg per kWh.
                double needKg = kw * dt / MinimumCrossingStepSeconds * cell.KgPerKwh;
                double drainedKg = VesselFuel.DrainNetworkKg(vs, network, needKg);
                if (drainedKg <= 0) continue;
                burned = true;
                // A partial drain gives output in proportion to the fuel actually drained.
                producedKw += drainedKg < needKg ? kw * (drainedKg / needKg) : kw;
            }
            if (burned) vessel.RebuildPhysics();   // fuel mass changed
            return producedKw;
        }

        /// <summary>Whether this fuel cell has a usable fuel network and is not switched off.</summary>
        static bool FuelCellRuns(VesselState vs, Plan plan, int cell) =>
            plan.FuelCellFuel[cell] != null
                && !vs.GeneratorOffIds.Contains(plan.Info.FuelCells[cell].Part.InstanceId);

        static bool FuelCellFed(VesselState vs, Plan plan, int cell) =>
            FuelCellRuns(vs, plan, cell) && VesselFuel.FuelKg(plan.FuelCellFuel[cell], vs) > 0;

        /// <summary>Whether an earlier running cell in <paramref name="wired"/> already draws on the same fuel network as cell
        /// <paramref name="k"/>, so a shared tank is measured once.</summary>
        static bool SharesEarlierFuel(VesselState vs, Plan plan, int[] wired, int k)
        {
            var network = plan.FuelCellFuel[wired[k]];
            for (int n = 0; n < k; n++)
                if (FuelCellRuns(vs, plan, wired[n]) && ReferenceEquals(plan.FuelCellFuel[wired[n]], network)) return true;
            return false;
        }

        /// <summary>The kW a network's running cells can make over <paramref name="seconds"/> from the fuel they hold; cells sharing a
        /// tank are measured together against it.</summary>
        static double FuelCellCapacityKw(VesselState vs, Plan plan, int[] wired, double seconds)
        {
            var cells = plan.Info.FuelCells;
            double kw = 0;
            for (int n = 0; n < wired.Length; n++)
            {
                int index = wired[n];
                // The first running cell on a tank sums itself and every later cell on that tank,
                // so a shared tank is measured once.
                if (!FuelCellRuns(vs, plan, index) || SharesEarlierFuel(vs, plan, wired, n)) continue;
                var network = plan.FuelCellFuel[index];
                double networkKw = 0;
                double consumptionRateKg = 0;
                for (int later = n; later < wired.Length; later++)
                {
                    int me = wired[later];
                    if (!FuelCellRuns(vs, plan, me) || !ReferenceEquals(plan.FuelCellFuel[me], network)) continue;
                    var me2 = cells[me].Def.FuelCell!;
                    networkKw += me2.Kw;
                    consumptionRateKg += me2.Kw * Math.Max(0, me2.KgPerKwh) / MinimumCrossingStepSeconds;
                }
                double availableKg = VesselFuel.FuelKg(network, vs);
                // Over a finite span, the rating is cut to what the fuel can sustain. 2 kW at 0.5
                // kg/kWh burns 1 kg an hour, so 0.5 kg over 3600 s supports 1 kW. A non-positive
                // or infinite span counts any fuel at full rating.
                if (availableKg > 0) kw += consumptionRateKg > 0 && double.IsFinite(seconds) && seconds > 0
                    ? networkKw * Math.Min(1, availableKg / (consumptionRateKg * seconds)) : networkKw;
            }
            return kw;
        }

        /// <summary>Seconds until the first of a network's fuel supplies runs dry at a <paramref name="usedKw"/> output, shared over
        /// the fed cells in proportion to their rating.</summary>
        static double FuelCellSecondsLeft(VesselState vs, Plan plan, int[] wired, double usedKw)
        {
            if (!(usedKw > 0)) return double.PositiveInfinity;
            var cells = plan.Info.FuelCells;
            double totalKw = 0;
            for (int n = 0; n < wired.Length; n++)
                if (FuelCellFed(vs, plan, wired[n])) totalKw += cells[wired[n]].Def.FuelCell!.Kw;
            if (!(totalKw > 0)) return double.PositiveInfinity;
            // Every fed cell runs at the same share, and each tank lasts its fuel over the
            // combined burn of its cells. 1 kg burned at 0.5 kg an hour lasts 7200 s.
            double share = Math.Min(1, usedKw / totalKw);
            double soonest = double.PositiveInfinity;
            for (int n = 0; n < wired.Length; n++)
            {
                int index = wired[n];
                if (!FuelCellFed(vs, plan, index) || SharesEarlierFuel(vs, plan, wired, n)) continue;
                var network = plan.FuelCellFuel[index];
                double consumptionRateKg = 0;
                for (int later = n; later < wired.Length; later++)
                {
                    int me = wired[later];
                    if (!FuelCellFed(vs, plan, me) || !ReferenceEquals(plan.FuelCellFuel[me], network)) continue;
                    var cell = cells[me].Def.FuelCell!;
                    consumptionRateKg += cell.Kw * share * Math.Max(0, cell.KgPerKwh) / MinimumCrossingStepSeconds;
                }
                if (consumptionRateKg > 0) soonest = Math.Min(soonest, VesselFuel.FuelKg(network, vs) / consumptionRateKg);
            }
            return soonest;
        }

        /// <summary>The rated kW of all the vessel's fuel cells that are running and have fuel.</summary>
        public static double FuelCellRatedKw(Vessel vessel)
        {
            var bp = vessel.Blueprint;
            if (bp == null) return 0;
            var plan = PlanOf(vessel, bp);
            var cells = plan.Info.FuelCells;
            double kw = 0;
            for (int i = 0; i < cells.Count; i++)
            {
                if (FuelCellRuns(vessel.State, plan, i) && VesselFuel.FuelKg(plan.FuelCellFuel[i], vessel.State) > 0)
                    kw += cells[i].Def.FuelCell!.Kw;
            }
            return kw;
        }

        /// <summary>How long the fuel cells could keep running from the fuel held, at the last power pass's output — infinite when they
        /// produced nothing or burn no fuel.</summary>
        public static double FuelCellSecondsLeft(Vessel vessel)
        {
            var bp = vessel.Blueprint;
            if (bp == null) return double.PositiveInfinity;
            var vs = vessel.State;
            double producedKw = vs.LastFuelCellKw;
            if (!(producedKw > 0)) return double.PositiveInfinity;
            var plan = PlanOf(vessel, bp);
            double ratedKw = FuelCellRatedKw(vessel);
            if (!(ratedKw > 0)) return double.PositiveInfinity;
            // One share, the last pass's fuel-cell output over the vessel-wide rating, is applied
            // to every network.
            double share = Math.Min(1, producedKw / ratedKw);
            double soonest = double.PositiveInfinity;
            var cells = plan.Info.FuelCells;
            for (int networkIndex = 0; networkIndex < plan.FuelCellsByNetwork.Length; networkIndex++)
            {
                var indices = plan.FuelCellsByNetwork[networkIndex];
                double kw = 0;
                for (int i = 0; i < indices.Length; i++) if (FuelCellFed(vs, plan, indices[i])) kw += cells[indices[i]].Def.FuelCell!.Kw;
                soonest = Math.Min(soonest, FuelCellSecondsLeft(vs, plan, indices, kw * share));
            }
            return soonest;
        }

        /// <summary>Whether the named fuel cell has a usable fuel network holding any fuel.</summary>
        public static bool FuelCellHasFuel(Vessel vessel, string partInstanceId)
        {
            var bp = vessel.Blueprint;
            if (bp == null) return false;
            var plan = PlanOf(vessel, bp);
            var cells = plan.Info.FuelCells;
            for (int i = 0; i < cells.Count; i++)
            {
                if (!string.Equals(cells[i].Part.InstanceId, partInstanceId, StringComparison.Ordinal)) continue;
                var network = plan.FuelCellFuel[i];
                return network is not null && VesselFuel.FuelKg(network, vessel.State) > 0;
            }
            return false;
        }

        /// <summary>The blueprint's wiring partition and part classification, derived once and cached on the vessel until the
        /// blueprint or the part catalog changes.</summary>
        internal static Plan PlanOf(Vessel vessel, GridBlueprint bp)
        {
            int generation = PartCatalog.Generation;
            var memo = vessel.Caches?.Electric;
            if (memo != null && ReferenceEquals(memo.Blueprint, bp) && memo.Generation == generation) return memo;

            var info = VesselBlueprintRuntimeInfo.Of(bp);
            var networksRead = BatteryNetworkResolver.Of(bp);
            int count = networksRead.Count;
            var generatorsByNetwork = new int[count][];
            var radioisotopesByNetwork = new int[count][];
            var fuelCellsByNetwork = new int[count][];
            var surveyByNetwork = new int[count][];
            var anchors = new System.Collections.Generic.List<string>();
            var cellOffsets = new int[count];
            int offset = 0;
            for (int i = 0; i < count; i++)
            {
                cellOffsets[i] = offset;
                offset += networksRead[i].BatteryIds.Length;
                // Only networks with capacity are anchors, matching the networks that write a
                // group net in a pass.
                if (networksRead[i].AnchorId is { } anchor && networksRead[i].MaxChargeKwh > 0) anchors.Add(anchor);
                generatorsByNetwork[i] = Members(networksRead[i], info.ElectricGenerators);
                radioisotopesByNetwork[i] = Members(networksRead[i], info.RadioisotopeGenerators);
                surveyByNetwork[i] = Members(networksRead[i], info.SurveyParts);
                fuelCellsByNetwork[i] = Members(networksRead[i], info.FuelCells);
            }
            var caches = vessel.Caches ??= new VesselCaches();
            return caches.Electric = new Plan
            {
                Blueprint = bp,
                Generation = generation,
                Info = info,
                Networks = networksRead,
                GeneratorsByNetwork = generatorsByNetwork,
                RadioisotopesByNetwork = radioisotopesByNetwork,
                FuelCellsByNetwork = fuelCellsByNetwork,
                FuelCellFuel = FuelSources(bp, info.FuelCells),
                SurveyByNetwork = surveyByNetwork,
                AnchorIds = anchors.ToArray(),
                RestEnclosure = AssemblyCompiler.Compile(bp).Links.Count == 0
                    ? FairingEnclosure.EnclosingFairingIds(bp) : null,
                CellOffsets = cellOffsets,
                CellValues = new double[offset],
                CellFilled = new bool[count],
                GeneratorRatingKw = Ratings(info.ElectricGenerators),
                GeneratorExposure = new double[info.ElectricGenerators.Count],
                RadioisotopeOutputs = new double[info.RadioisotopeGenerators.Count],
                // Only a vessel with no ion engines, lasers, power engines or fuel cells, with battery capacity and no assembly links,
                // may reuse a quiet result.
                QuietEligible = info.IonEngines.Count == 0 && info.Lasers.Count == 0 && info.PowerEngines.Count == 0
                    && info.FuelCells.Count == 0 && info.MaxChargeKwh > 0 && AssemblyCompiler.Compile(bp).Links.Count == 0,
                HasRcsParts = info.RcsParts.Count > 0,
            };
        }

        static double[] Ratings(System.Collections.Generic.IReadOnlyList<VesselBlueprintRuntimeInfo.PartEntry> generators)
        {
            var result = new double[generators.Count];
            for (int i = 0; i < generators.Count; i++)
            {
                var generator = generators[i];
                result[i] = generator.Def.ElectricGenerationKw * TankTaperResolver.OverrideGenerationRatio(generator.Def, generator.Part);
            }
            return result;
        }

        static FuelNetwork?[] FuelSources(GridBlueprint bp, System.Collections.Generic.IReadOnlyList<VesselBlueprintRuntimeInfo.PartEntry> cells)
        {
            if (cells.Count == 0) return Array.Empty<FuelNetwork?>();
            var networks = FuelNetworkResolver.Of(bp);
            var result = new FuelNetwork?[cells.Count];
            for (int i = 0; i < cells.Count; i++)
            {
                var network = FuelNetworkResolver.ForPart(networks, cells[i].Part.InstanceId);
                // Only a non-solid, unsealed fuel network with at least one tank feeds a fuel
                // cell. Otherwise the entry is null, which FuelCellRuns reads as not running.
                result[i] = network is { IsSolid: false, IsSealed: false, TankIds: [_, ..] } ? network : null;
            }
            return result;
        }

        static int[] Members(BatteryNetwork network, System.Collections.Generic.IReadOnlyList<VesselBlueprintRuntimeInfo.PartEntry> entries)
        {
            var found = new System.Collections.Generic.List<int>();
            for (int i = 0; i < entries.Count; i++) if (network.PartInstanceIds.Contains(entries[i].Part.InstanceId)) found.Add(i);
            return found.ToArray();
        }

        internal sealed class Plan
        {
            public required GridBlueprint Blueprint;
            public required int Generation;
            public required VesselBlueprintRuntimeInfo Info;

            public required System.Collections.Generic.IReadOnlyList<BatteryNetwork> Networks;

            // Per network, the indices of its members in the runtime info's part lists.
            public required int[][] GeneratorsByNetwork, RadioisotopesByNetwork, FuelCellsByNetwork;
            public required FuelNetwork?[] FuelCellFuel;
            public required int[][] SurveyByNetwork;
            public required string[] AnchorIds;                         // battery network order, electric-eligible only

            // The fairing enclosure at rest; null when the blueprint has assembly links.
            public required System.Collections.Generic.IReadOnlyDictionary<string, string>? RestEnclosure;

            // One value slot per battery, every network in one buffer at per-network offsets; CellFilled marks the networks written.
            public required int[] CellOffsets;
            public required double[] CellValues;
            public required bool[] CellFilled;
            public object? CellMap;
            public int CellVersion;

            // Per generator, its static rating and memoized exposure fraction, keyed on the vessel's deployable maps.
            public required double[] GeneratorRatingKw, GeneratorExposure;
            public object? ExposureFractions;
            public int ExposureFractionVersion, ExposureDeployedVersion;
            public object? ExposureDeployed;

            public object? NetMap;
            public int NetVersion;
            public bool DecayInert;
            public double[] StoredWork = Array.Empty<double>();
            public double[]? RadioisotopeQuantumSeconds;
            public double[]? RadioisotopeQuantumPhase;
            public required bool QuietEligible;
            public required bool HasRcsParts;
            public QuietTerms? Quiet;
            public required double[] RadioisotopeOutputs;
            public object? TankMap;
            public int TankVersion;
            public object? GeneratorOffMap;
            public int GeneratorOffVersion;
        }
        internal sealed class QuietTerms
        {
            public bool Valid;
            public required bool[] Live;
            public required double[] HousekeepingKw;
            public MutationClock? Clock;
            public long ClockValue;
            public bool Hibernating, ControlsIdle, EmergencyInert;
        }
    }
}
