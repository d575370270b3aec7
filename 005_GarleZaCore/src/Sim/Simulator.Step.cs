using GarleZa.Core.Bodies;
using GarleZa.Core.Colony;

namespace GarleZa.Core.Sim;

public sealed partial class Simulator
{
    /// <summary>
    /// One step of the loaded physical world, <paramref name="scaled"/> sim seconds long: resources
    /// and mechanisms, the clock, each vessel on rails or integrated, then contacts, hazards, crew
    /// and rest. With explicit pilots the controls fly their vessels and nothing else reads input.
    /// </summary>
    private void AdvancePhysicalWorld(double scaled, double effRate, ControlInput? activePhysicalInput,
        ReadOnlySpan<VesselControl> controls, bool explicitPilots, System.Action<double>? advancePilotTransfers)
    {
        // The prelude of an ordinary tick has already checked dormancy; a re-check keeps it honest.
        if (_dormancyCheckedThisTick) RecheckDormancy();
        else CheckDormancy(controls, explicitPilots);
        _dormancyCheckedThisTick = false;
        if (!(scaled > 0.0)) return;
        if (!explicitPilots && ActiveIsInterstellar())
        {
            AdvanceInterstellarWorld(scaled, effRate, activePhysicalInput);
            return;
        }
        var dormant = _dormantThisTick;
        double start = State.SimTime, end = start + scaled;
        PrepareGrabCarry(start, effRate, activePhysicalInput, controls, explicitPilots);
        if (State.AnyInfiniteFuel)
            foreach (var vessel in State.Vessels)
                if (!vessel.Pinned && State.InfiniteFuelFor(vessel)) VesselFuel.TopOffAllTanks(vessel);
        using (Profile("Sim.ElectricSource"))
        {
            if (dormant != null) ElectricSource.Tick(State, scaled, dormant); else ElectricSource.Tick(State, scaled);
            ColonyProduction.Tick(State, scaled);
        }
        using (Profile("Sim.FuelTransfer"))
        {
            FuelTransferResolver.Tick(State, scaled);
            AdvanceAutomationResources(scaled);
        }
        using (Profile("Sim.Mechanisms"))
        {
            if (dormant != null)
            {
                DeployableTweenResolver.Step(State, scaled, dormant);
                CargoBayResolver.Step(State, scaled, dormant);
                PistonIgnitionResolver.Tick(State, dormant);
            }
            else
            {
                DeployableTweenResolver.Step(State, scaled);
                CargoBayResolver.Step(State, scaled);
                PistonIgnitionResolver.Tick(State);
            }
            if (explicitPilots) DrillResolver.Tick(State, scaled, LivePilots(controls), dormant);
            else DrillResolver.Tick(State, scaled, dormant);
        }
        WinchResolver.SampleApproach(State);

        // The clock moves first, so the bodies and every resolver below see the step's end.
        State.SimTime = end;
        if (State.GravityModel == GravityModel.NBody)
        {
            State.Bodies.StepTo(State.EvalTime, false);
            _nbodyCoast.Begin(State, start + State.EpochSimTime, State.EvalTime);
        }
        using (Profile("Sim.Vessels"))
        {
            var graph = State.GrabGroups;
            ThermalSource.BeginPass();
            _thermalBodyMotion.Begin(State.SolarSystem, State.BodyMotion!);
            _thermalNoOverLimit.Clear();
            // Climbing suits go first, while their carriers still stand where the step began.
            for (int pass = 0; pass < 2; pass++)
            for (int i = 0; i < State.Vessels.Count; i++)
            {
                var vessel = State.Vessels[i];
                if (vessel.Pinned || vessel.Sleeping || graph.IsCarriedFollower(vessel)
                    || AstronautClimbResolver.IsClimbing(vessel) != (pass == 0)) continue;
                // A dormant vessel only moves along its conic.
                if (dormant?.Skips(i) == true)
                {
                    if (vessel.Rails != null) CoastOnRails(vessel, start, end);
                    continue;
                }
                AdvanceVessel(vessel, PhysicalInputFor(vessel, activePhysicalInput, controls, explicitPilots),
                    effRate, start, end, explicitPilots && IsPiloted(vessel, controls));
            }
            // A sleeping vessel's temperatures move once for the whole one-second slots the step crosses.
            long slots = SleepingThermalSlots(start, scaled);
            if (slots > 0)
            foreach (var vessel in State.Vessels)
                if (vessel.Sleeping && !vessel.Pinned
                    && ThermalSource.HasRadiantHeat(vessel.PrimaryBody, State.SolarSystem.LightSources)
                    && ThermalSource.Apply(vessel, slots * ThermalSource.SleepingStepSeconds, State.EvalTime,
                        State.NoScorchMarksFor(vessel), _thermalBodyMotion, State.SolarSystem.LightSources,
                        RadiationNeighbourhood.Of(vessel.PrimaryBody, State.SolarSystem.Bodies)))
                    _thermalNoOverLimit.Add(vessel);
            ThermalSource.EndPass();
        }
        FinishGrabCarry(start);

        using (Profile("Sim.Contacts"))
        {
            DockingResolver.Tick(State, DebugLog);
            OrbitalContactResolver.Tick(State, scaled, DebugLog);
            GrabberResolver.Tick(State);
            RopeConstraintResolver.Step(State, scaled);
        }
        using (Profile("Sim.Parachutes"))
        {
            ParachuteResolver.TickAutoFullDeploy(State, dormant);
            ParachuteResolver.TickLandedAutoCut(State, dormant);
            foreach (var vessel in State.Vessels)
                if (vessel.Sleeping && !vessel.Pinned) ParachuteDynamics.StepSupported(State, vessel, scaled);
        }
        using (Profile("Sim.Hazards"))
        {
            if (dormant != null) RailsImpactResolver.Apply(State, start, dormant); else RailsImpactResolver.Apply(State, start);
            OverheatAll();
            BeamHazardResolver.Tick(State, scaled);
            BlackHoleResolver.Tick(State, scaled);
            OrbitalStrikeResolver.Consume(State);
            TerrainRestoreResolver.Consume(State);
            FlightTerminationResolver.ConsumeRequests(State);
            BombDetonationResolver.ConsumeImpactRequests(State);
            WeaponResolver.Tick(State, scaled);
        }
        using (Profile("Sim.Eva"))
        {
            if (explicitPilots)
                foreach (var pilot in LivePilots(controls)) OxygenResolver.Tick(State, pilot, scaled);
            else
                OxygenResolver.Tick(State, scaled);
            LifeSupportResolver.Tick(State, scaled);
            if (State.HasActiveVessel)
            {
                EvaResolver.UpdateBoardCandidate(State, State.ActiveVessel);
                RockResolver.UpdateGrabCandidate(State, State.ActiveVessel);
            }
            RockResolver.TickThrown(State, scaled);
        }
        using (Profile("Sim.Sleep"))
        {
            LiftSettleGrace.Tick(State, scaled);
            if (explicitPilots) SleepResolver.Tick(State, scaled, LivePilots(controls), dormant);
            else SleepResolver.Tick(State, scaled, dormant);
        }
        advancePilotTransfers?.Invoke(scaled);
    }

    // One awake vessel's step: on rails or under N-body coast when nothing needs integration,
    // the background entry resolver for an unflown vessel reaching air under warp, else numeric.
    private void AdvanceVessel(Vessel vessel, ControlInput? input, double effRate, double start, double end, bool piloted)
    {
        bool active = vessel.Id == State.ActiveVesselId || piloted;
        // Only the integrated step below fires nozzles; on rails or a ladder none fires.
        vessel.State.ClearRcsNozzleIntensities();
        if (!PoweredFlightIntegrator.RequiresNumericIntegration(State, vessel, input))
        {
            if (State.GravityModel == GravityModel.NBody && CoastUnderNBody(vessel, input, end - start))
                return;
            if (!active && effRate > 1.0 && BackgroundAtmosphericEntryResolver.WillHandle(State, vessel, start, end))
            {
                BackgroundAtmosphericEntryResolver.Advance(State, vessel, start, end);
                return;
            }
            if (vessel.Rails == null || !RailsSignaturesMatch(vessel))
            {
                vessel.Rails = PoweredFlightIntegrator.CaptureRails(vessel, start, State.EffectiveMu(vessel.PrimaryBody));
                LogRailsCapture(vessel, true, start, end);
                RefreshHazard(vessel);
            }
            if (vessel.Rails != null)
            {
                // Heat is taken along the conic from the step's start, where the vessel still stands.
                var neighbourhood = RadiationNeighbourhood.Of(vessel.PrimaryBody, State.SolarSystem.Bodies);
                if (!ThermalRails.TrySkip(State, vessel, start, start + State.EpochSimTime, FlownVessels(),
                        _thermalBodyMotion, State.SolarSystem.LightSources, neighbourhood)
                    && ThermalSource.Apply(vessel, end - start, start + State.EpochSimTime, State.NoScorchMarksFor(vessel),
                        _thermalBodyMotion, State.SolarSystem.LightSources, neighbourhood, start))
                    _thermalNoOverLimit.Add(vessel);
                CoastOnRails(vessel, start, end);
                PoweredFlightIntegrator.ApplyRotationalCoast(State, vessel, input, end - start);
                return;
            }
        }
        else if (!active && effRate > 1.0 && !PoweredFlightIntegrator.RequiresForcedIntegration(State, vessel, input, false)
                 && BackgroundAtmosphericEntryResolver.WillHandle(State, vessel, start, end))
        {
            BackgroundAtmosphericEntryResolver.Advance(State, vessel, start, end);
            return;
        }
        // Heat skipped on a coast is caught up before the integrator reads the temperatures.
        ThermalRails.Settle(State, vessel);
        vessel.Rails = null;
        vessel.HazardPoint = null;
        PoweredFlightIntegrator.Integrate(State, vessel, input, end - start);
        if (!State.ContainsVessel(vessel)) return;
        PoweredFlightIntegrator.StepFreeSpaceJoints(State, vessel, end - start);
        if (input != null) ArticulatedJointControl.StepFromArmInput(vessel, input, end - start, ArticulatedJointControl.HingeSpeedCap(State));
        SoiResolver.Resolve(State.SolarSystem, vessel, State.EvalTime, State.BodyMotion);
        EngineAirFailureResolver.Resolve(State, vessel);
        SolarSail.ResolveTear(State, vessel);
    }

    // The conic carries the vessel to the step's end, then across any sphere-of-influence boundary.
    private void CoastOnRails(Vessel vessel, double start, double end)
    {
        PropagateOnRails(vessel, end);
        ResolveSoi(vessel, start, end);
    }

    private void OverheatAll()
    {
        _overheatSnapshotScratch.Clear();
        _overheatSnapshotScratch.AddRange(State.Vessels);
        foreach (var vessel in _overheatSnapshotScratch)
        {
            if (!State.ContainsVessel(vessel) || vessel.Pinned || _thermalNoOverLimit.Contains(vessel)
                || BackgroundAtmosphericEntryResolver.HeatCannotDamage(State, vessel))
                continue;
            // Each pass destroys at most one part, so the part count bounds the loop.
            for (int guard = vessel.Blueprint?.Parts.Count ?? 0; guard > 0 && State.ContainsVessel(vessel); guard--)
                if (OverheatResolver.DestroyHottestPart(vessel, State, State.EvalTime) is null) break;
        }
        _overheatSnapshotScratch.Clear();
    }

    private static bool IsPiloted(Vessel vessel, ReadOnlySpan<VesselControl> controls)
    {
        foreach (var control in controls)
            if (ReferenceEquals(control.Vessel, vessel)) return true;
        return false;
    }

    // A vessel is quiet when nothing flies or drives it and it coasts on rails that still hold, on
    // a conic that keeps clear of the surface and everything above it. The record it leaves lets
    // the next check settle it with StaysQuiet.
    private bool Quiet(Vessel v, VesselCaches c, Vessel? active, ReadOnlySpan<VesselControl> controls)
    {
        if (v.Remote || v.Ghost || v.FrozenByHost || v.SuspendedByWarp || v.Sleeping || v.RestHeld ||
            v.ClearingAfterSync || ReferenceEquals(v, active) || v.Autopilot != null || v.AutopilotInput != null ||
            ScriptBoundTo(v) || v.RailsDeferred || IsPiloted(v, controls) || InFuelTransfer(v) ||
            State.Galaxy.IsInterstellar(v.Id) || v.Rails is not { } rails || !RailsSignaturesMatch(v) ||
            PoweredFlightIntegrator.RequiresNumericIntegration(State, v, null))
            return false;
        var e = rails.Elements;
        if (e.IsRadialRail) return false;
        double lowest = e.PeriapsisRadius;
        // The slowest point: apoapsis of an ellipse, the excess speed of an open conic.
        double slowest = e.IsElliptic ? e.Mu * (2.0 / e.ApoapsisRadius - 1.0 / e.SemiMajorAxis)
            : e.SemiMajorAxis < 0 ? -e.Mu / e.SemiMajorAxis : 0.0;
        ref var record = ref c.Dormancy;
        record.Rails = rails;
        record.Blueprint = v.Blueprint;
        record.Kind = v.Kind;
        record.Clock = v.State.ConfigClock;
        record.ClockValue = v.State.ConfigClock.Value;
        record.Lowest = lowest;
        record.SlowestSquared = slowest;
        record.ImpactLowest = lowest;
        record.ImpactMaxSpeed = ConicSpeedBound(e);
        record.EntryClear = BackgroundAtmosphericEntryResolver.ConicNeverEnters(v, e, 0.0);
        return OnQuietConic(v, lowest, slowest);
    }

    // A vessel settled at the previous check stays quiet while its record holds: the same rails,
    // blueprint and configuration, nothing flying it, and its conic still quiet.
    private bool StaysQuiet(Vessel v, VesselCaches c, Vessel? active, ReadOnlySpan<VesselControl> controls)
    {
        ref readonly var record = ref c.Dormancy;
        return StillOnRecord(v, c, active) && !IsPiloted(v, controls) && !InFuelTransfer(v) &&
            ReferenceEquals(record.Clock, v.State.ConfigClock) && record.ClockValue == v.State.ConfigClock.Value &&
            OnQuietConic(v, record.Lowest, record.SlowestSquared);
    }
}
