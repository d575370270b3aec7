/*
 * Turns one pilot ControlInput packet into authoritative changes on a Vessel in a WorldState.
 * There are three edge entry points, each checking first that the vessel belongs to the world:
 * interaction edges (EVA exit and boarding, flags, rocks, sidearm, crew), control edges followed
 * by continuous setpoints (joints, hinges, throttle, engine, SAS), and part edges (staging,
 * parachutes, deployables, per-part toggles). When a vessel refuses commands, its edges are
 * discarded instead of applied. A settled craft is woken through SleepResolver.WakePublic only by
 * the commands that need it. The HasWakeInput family decides whether a packet is worth waking a
 * craft for, and a SasTargetSample taken before the input is applied lets HasRestWakeInput tell
 * whether SAS actually moved its held target.
 */
using System;
using System.Collections.Generic;
using GarleZa.Core.Colony;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.Core.Sim
{
    /// <summary>
    /// Applies one pilot input packet as authoritative core commands.
    /// </summary>
    public static class PilotCommandResolver
    {
        /// <summary>
        /// Throttle set when the engine toggle lights a craft whose throttle is effectively zero
        /// and the packet carries no absolute throttle setpoint.
        /// </summary>
        internal const double AutoIgniteThrottle = 1.0;
        /// <summary>
        /// A throttle at or below this counts as zero for auto-ignition: a throttle of 5e-7 is
        /// raised to AutoIgniteThrottle, while 0.01 is kept.
        /// </summary>
        internal const double ZeroThrottleEpsilon = 1e-6;

        // A tiny transport noise tick must not wake a settled craft unless it represents real input.
        private const double ControlAxisEpsilon = 1e-3;
        /// <summary>
        /// A SAS target further than 0.1 rad from the current angle, or an invalid target, means
        /// SAS is still steering, so the SAS-adjusted axes are counted as wake input.
        /// </summary>
        private const double SasRestWakeErrorRad = 0.1;
        /// <summary>
        /// Smallest change of the held SAS target angle that HasRestWakeInput treats as a real move
        /// of the target.
        /// </summary>
        private const double SasTargetMoveRad = 1e-6;

        /// <summary>
        /// Returns the vessel that the pilot controls afterwards: the astronaut after an EVA exit,
        /// or the boarded craft after boarding. Every later step in this method acts on that
        /// replaced vessel. The fire count is the number of presses left after one successful shot,
        /// capped at 7: 3 presses give 2, 20 give 7, and a failed or absent shot gives 0.
        /// </summary>
        public static (Vessel Vessel, bool BoardedEva, bool Boarded, bool HeldRock, int FireSidearmPresses)
            ApplyInteractionEdges(WorldState world, Vessel vessel, ControlInput input, bool evaExitAllowed,
                EvaBoardCandidate boardCandidate, RockGrabCandidate rockCandidate)
        {
            // Throws ArgumentException for a vessel outside the world; ApplyControlEdges and
            // ApplyPartEdges make the same check.
            RequireMember(world, vessel);
            if (vessel.Remote)
            {
                // A remote vessel's edges are discarded, and the vessel comes back unchanged with
                // every flag false.
                input.ClearEdges();
                return (vessel, false, false, false, 0);
            }

            // Set by both a successful EVA exit and a successful boarding, so it is true whenever
            // the controlled vessel changed.
            bool boardedEva = false;
            // All three conditions are needed: both ids present and the caller's permission.
            if (input.EvaExitPartInstanceId != null && input.EvaExitCrewMemberId != null && evaExitAllowed)
            {
                Vessel exited = EvaResolver.Exit(world, vessel, input.EvaExitPartInstanceId, input.EvaExitCrewMemberId);
                // A null result from Exit leaves the current vessel in place.
                if (exited != null) { vessel = exited; boardedEva = true; }
            }
            // Board is called only when boarding is requested.
            bool boarded = input.BoardRequested && EvaResolver.Board(world, vessel, boardCandidate);
            // The candidate is cleared after boarding, so TakeFromCabin below receives null for
            // this packet.
            if (boarded) { vessel = world.ById(boardCandidate.VesselId); boardCandidate = null; boardedEva = true; }
            if (input.PlantFlagRequested) FlagResolver.Plant(world, vessel, input.PlantFlagDecalId);
            // Jump belongs to the astronaut's own locomotion — but never while dead or on a ladder.
            if (input.JumpRequested && vessel.Kind == VesselKind.Astronaut)
            {
                // A missing astronaut state skips the jump just as a dead or climbing astronaut
                // does.
                AstronautRuntimeState apA = vessel.State.Astronaut;
                if (apA != null && !apA.IsDead && apA.LadderVesselId == null) AstronautLocomotionResolver.TryJump(world, vessel);
            }
            // Runs on every call, not only on an edge, and gets the full input.
            AstronautClimbResolver.UpdateGrip(world, vessel, input);
            if (input.RemoveFlagId != null) FlagResolver.Remove(world, input.RemoveFlagId);
            // True only when Grab returns a non-null result.
            bool heldRock = input.GrabRockRequested && RockResolver.Grab(world, vessel, rockCandidate) != null;
            if (input.ThrowRockRequested) RockResolver.Throw(world, vessel);
            if (input.TakeRockRequested) RockResolver.TakeFromCabin(world, vessel, boardCandidate);
            ApplyEvaBuild(world, vessel, input);
            if (input.ColonyRefuelVesselId != null)
                ColonyRefuel.Apply(world, vessel, input.ColonyRefuelVesselId, input.ColonyRefuelPlayerKey);
            if (input.ToggleSidearmRequested) EvaSidearm.ToggleDrawn(vessel);
            if (input.ToggleClipRequested) AstronautClipResolver.Toggle(world, vessel);
            // The shot is attempted only when at least one press arrived, and the count is derived
            // only when Fire reports success.
            int firePresses = input.FireSidearmPresses > 0 && EvaSidearm.Fire(world, vessel)
                ? Math.Min(input.FireSidearmPresses - 1, 7)
                : 0;
            if (input.MirrorVesselRequested) VesselMirror.TryHorizontal(world, vessel);
            if (input.RenameCrewMemberId != null)
                CrewRoster.Rename(vessel, input.RenameCrewMemberId, input.RenameCrewName);
            if (input.CrewSidearmDamageMemberId != null)
                CrewRoster.SetSidearmDamage(vessel, input.CrewSidearmDamageMemberId,
                    input.CrewSidearmDamage);
            return (vessel, boardedEva, boarded, heldRock, firePresses);
        }

        /// <summary>
        /// Does nothing when both build fields are null. Otherwise it decodes the pair and applies
        /// the command only when decoding succeeds. Both fields are cleared in every case, so one
        /// request runs at most once.
        /// </summary>
        public static void ApplyEvaBuild(WorldState world, Vessel vessel, ControlInput input)
        {
            if (input.EvaBuildVesselId == null && input.EvaBuildCommand == null)
                return;
            // A failed decode skips EvaConstruction but still reaches the clearing below.
            if (EvaBuildCommand.TryDecode(input.EvaBuildVesselId, input.EvaBuildCommand, out EvaBuildCommand command))
                EvaConstruction.Apply(world, vessel, command);
            // One-shot even when the wire bytes were malformed; a sustained request must not repeat.
            input.EvaBuildVesselId = null;
            input.EvaBuildCommand = null;
        }

        /// <summary>
        /// Returns whether control input was accepted. A refused packet has its edges cleared, but
        /// processing continues: the per-edge checks below act only on fields that are still set,
        /// and the setpoints are still passed to ApplyControlSetpoints.
        /// </summary>
        public static bool ApplyControlEdges(WorldState world, SleepResolver sleep, Vessel vessel,
            ControlInput input, bool physicalControlsAvailable, EdgePolicy policy = default)
        {
            RequireMember(world, vessel);
            // Runs before the acceptance check, so a calibration request reaches even a craft that
            // refuses commands, unless it is remote or an astronaut.
            ApplySasCalibration(vessel, input);
            // Read as (Autopilot && not dark) || AcceptsCommands. A program-driven packet
            // therefore needs only a command switch that is not dark, while a pilot packet needs
            // AcceptsCommands, which also checks controllability and electric power.
            bool acceptsControlInput = policy.Autopilot && !CommandSwitch.IsDark(vessel) || AcceptsCommands(vessel);
            if (!acceptsControlInput) ClearEdgesWakingCore(sleep, vessel, input);

            if (input.ToggleJointInstanceId != null)
            {
                // When Tap returns a vessel, that vessel is woken too and the articulated-joint
                // toggle is skipped; otherwise the id is treated as an articulated joint.
                Vessel previousOnTap = PistonControl.Tap(world, vessel, input.ToggleJointInstanceId);
                if (previousOnTap != null)
                    sleep.WakePublic(previousOnTap);
                else
                    ArticulatedJointControl.Toggle(vessel, input.ToggleJointInstanceId);
                // The controlling vessel is woken on either branch.
                sleep.WakePublic(vessel);
            }
            if (input.JointTargetInstanceId != null)
            {
                // The target id is tried in order as a gimballed engine, then a piston, then a
                // servo; the first match takes it.
                GridPart engine = vessel.Blueprint?.ByInstanceId(input.JointTargetInstanceId);
                PartDef engineDef = engine == null ? null : PartCatalog.Resolve(engine);
                // The gimbal branch only writes the clamped centre into state and wakes nothing.
                if (engineDef != null && EngineGimbal.SupportsToggle(engineDef))
                {
                    // Joystick aim of a gimballed engine's centre, clamped to its range.
                    vessel.State.GimbalCentreRad[input.JointTargetInstanceId] =
                        EngineGimbal.ClampCentre(input.JointTargetAngle, engineDef);
                }
                else if (ArticulatedJointControl.PistonPart(vessel, input.JointTargetInstanceId) != null)
                {
                    // Joystick drive of a telescopic column, SETTING the extension rather than stepping it.
                    Vessel previousOnTarget = PistonControl.SetExtensionTriggered(
                        world, vessel, input.JointTargetInstanceId, input.JointTargetAngle);
                    // Both vessels are woken only when SetExtensionTriggered returns a vessel.
                    if (previousOnTarget != null)
                    {
                        sleep.WakePublic(previousOnTarget);
                        sleep.WakePublic(vessel);
                    }
                }
                else if (ArticulatedJointControl.SetServoTarget(vessel, input.JointTargetInstanceId,
                             Math.Clamp(input.JointTargetAngle, -Math.Tau, Math.Tau)))
                {
                    // Only on accept: a stale or non-servo id must not wake a settled craft.
                    sleep.WakePublic(vessel);
                }
            }

            // The hinge setting is capped by the world's hinge speed cap and wakes the vessel only
            // when SetSetting reports success.
            string hingeTarget = input.HingeSettingPartInstanceId;
            if (hingeTarget != null &&
                HingeControl.SetSetting(vessel, hingeTarget, input.HingeSettingKind, input.HingeSettingValue,
                    ArticulatedJointControl.HingeSpeedCap(world)))
            {
                sleep.WakePublic(vessel);
            }

            // Winch, flight termination and bomb detonation requests wake nothing in this method.
            if (input.WinchPartInstanceId != null) WinchResolver.Command(world, vessel, input.WinchPartInstanceId, input.WinchAction);
            if (input.ActivateFlightTerminationInstanceId != null)
                FlightTerminationResolver.Request(world, vessel, input.ActivateFlightTerminationInstanceId);
            if (input.DetonateBombInstanceId != null)
                BombImpactResolver.RequestDetonation(world, vessel, input.DetonateBombInstanceId);

            // Continuous setpoints are applied after all control edges.
            ApplyControlSetpoints(vessel, input, physicalControlsAvailable, policy);
            return acceptsControlInput;
        }

        /// <summary>
        /// Applies only continuous pilot setpoints against a paused simulator; button edges are not handled here.
        /// </summary>
        public static void ApplyPausedControlSetpoints(Vessel vessel, ControlInput input)
        {
            // Calibration comes before the acceptance check, as it does in ApplyControlEdges.
            ApplySasCalibration(vessel, input);
            if (!AcceptsCommands(vessel)) return;
            // Uses the pilot policy with physical controls, so throttle increases are never
            // blocked here.
            ApplyControlSetpoints(vessel, input, physicalControlsAvailable: true, EdgePolicy.Pilot);
        }

        private static void ApplySasCalibration(Vessel vessel, ControlInput input)
        {
            // Calibration governs craft-level SAS only.
            if (vessel.Remote || vessel.Kind == VesselKind.Astronaut) return;
            SasTracking.ApplyCalibrationRequest(vessel.State, input.SasCalibrationRequest);
        }

        /// <summary>
        /// An absolute throttle takes precedence, and the delta is ignored whenever an absolute
        /// value is present.
        /// </summary>
        private static void ApplyControlSetpoints(Vessel vessel, ControlInput input, bool physicalControlsAvailable,
            EdgePolicy policy)
        {
            if (input.ThrottleAbsolute != null)
            {
                // Out-of-range setpoints are clamped: 1.4 becomes 1.0 and -0.2 becomes 0.0.
                double next = Math.Clamp(input.ThrottleAbsolute.Value, 0.0, 1.0);
                // A program without physical controls may only lower the throttle.
                if (!policy.Autopilot || physicalControlsAvailable || next <= vessel.State.Throttle)
                    vessel.State.Throttle = next;
            }
            else if (input.ThrottleDelta != 0.0)
            {
                // A program without physical controls may only lower the throttle.
                if (!policy.Autopilot || physicalControlsAvailable || !(input.ThrottleDelta > 0))
                    vessel.State.Throttle = Math.Clamp(vessel.State.Throttle + input.ThrottleDelta, 0.0, 1.0);
            }

            if (input.EngineToggle)
            {
                // Lighting at zero throttle with no absolute setpoint starts at full throttle.
                bool turningOn = !vessel.State.EngineOn;
                // Turning the engine off is always allowed. Turning it on needs physical controls
                // and some propulsion on the vessel.
                if (!turningOn || physicalControlsAvailable)
                {
                    if (!turningOn || VesselFuel.HasAnyPropulsion(vessel))
                    {
                        vessel.State.EngineOn = turningOn;
                        // Auto-ignition needs all of: turning on, no force-off, no absolute
                        // throttle, throttle at or below ZeroThrottleEpsilon, and CanThrust.
                        if (turningOn && !input.EngineForceOff && input.ThrottleAbsolute == null
                            && vessel.State.Throttle <= ZeroThrottleEpsilon && VesselFuel.CanThrust(vessel))
                            vessel.State.Throttle = AutoIgniteThrottle;
                    }
                }
            }
            // Applied after the toggle, so a force-off in the same packet wins over lighting.
            if (input.EngineForceOff)
                vessel.State.EngineOn = false;
            // The RCS toggle applies to every vessel kind, including astronauts.
            if (input.RcsToggle)
                vessel.State.RcsEnabled = !vessel.State.RcsEnabled;
            // Craft-level attitude systems do not apply to an astronaut.
            bool shipAttitude = vessel.Kind != VesselKind.Astronaut;
            if (input.SasToggle && shipAttitude)
            {
                // Engaging or releasing SAS resets the target to the current attitude, clears the
                // reference angle and deadband, and returns the mode to Hold.
                vessel.State.SasEnabled = !vessel.State.SasEnabled;
                vessel.State.SasTargetValid = vessel.State.SasEnabled;
                vessel.State.SasTargetAngle = vessel.State.Angle; // engage: hold current attitude
                vessel.State.SasReferenceAngle = null;
                vessel.State.SasRcsDeadbandActive = false;
                vessel.State.SasMode = SasHoldMode.Hold;
            }

            // An Aim mode request is not handled by this block, and an astronaut ignores every
            // mode request.
            if (input.SasModeRequest is { } sasMode && shipAttitude && sasMode != SasHoldMode.Aim)
            {
                // Off switches SAS off as a toggle of an engaged SAS does, whatever its state.
                if (sasMode == SasHoldMode.Off)
                {
                    vessel.State.SasEnabled = false;
                    vessel.State.SasMode = SasHoldMode.Hold;
                }
                else if (policy.Autopilot || !vessel.State.SasEnabled || vessel.State.SasMode != sasMode)
                {
                    vessel.State.SasEnabled = true;
                    vessel.State.SasMode = sasMode;
                }
                else
                {
                    vessel.State.SasMode = SasHoldMode.Hold;
                }
                // Every handled mode request re-anchors the target at the current angle, with
                // validity following whether SAS is enabled.
                vessel.State.SasTargetValid = vessel.State.SasEnabled;
                vessel.State.SasTargetAngle = vessel.State.Angle;
                vessel.State.SasReferenceAngle = null;
                vessel.State.SasRcsDeadbandActive = false;
            }

            if (shipAttitude)
            {
                // These three requests are passed on every call for a non-astronaut vessel, with
                // no edge check here.
                SasTracking.ApplyOffsetRequest(vessel.State, input.SasAngleOffsetRequest);
                AscentGuidance.ApplyTargetRequest(vessel, input.SasAscentAltitudeRequest);
                SasTracking.ApplyAimRequest(vessel, input.SasAimAngleRequest);
            }
        }

        /// <summary>
        /// The gate differs by policy: a program only needs a command switch that is not dark,
        /// while a pilot needs AcceptsCommands. A refused packet is cleared, which may still switch
        /// on an off core, and the method returns before any part edge.
        /// </summary>
        public static void ApplyPartEdges(WorldState world, SleepResolver sleep, Vessel vessel, ControlInput input,
            bool physicalControlsAvailable, EdgePolicy policy = default)
        {
            RequireMember(world, vessel);
            if (policy.Autopilot ? CommandSwitch.IsDark(vessel) : !AcceptsCommands(vessel))
            {
                ClearEdgesWakingCore(sleep, vessel, input);
                return;
            }
            // Launch escape, crossfeed and all three staging paths require physical controls.
            if (physicalControlsAvailable && input.ActivateLaunchEscapeInstanceId != null)
                LaunchEscapeResolver.Activate(world, vessel, input.ActivateLaunchEscapeInstanceId);
            // Crossfeed wakes the craft only when SetOpen reports a change.
            if (physicalControlsAvailable && input.CrossfeedPartInstanceId != null
                && CrossfeedControl.SetOpen(vessel, input.CrossfeedPartInstanceId, input.CrossfeedOpen))
                sleep.WakePublic(vessel);

            // At most one staging action runs per packet: an explicit separator first, then the
            // next stage, then a stage index.
            if (physicalControlsAvailable && input.FireSeparatorInstanceId != null)
                SeparatorResolver.Fire(world, vessel, input.FireSeparatorInstanceId);
            else if (physicalControlsAvailable && input.StageNextSeparator)
                FireNextStage(world, vessel);
            else if (physicalControlsAvailable && input.ActivateStageIndex is { } stageIndex)
                StageActivator.ActivateAt(world, vessel, stageIndex);

            // Advancing may cut chutes once none are left to deploy, while DeployParachutes passes
            // allowCut false.
            if (input.AdvanceParachutes)
                AdvanceAllParachutes(vessel, world);
            if (input.DeployParachutes)
                AdvanceAllParachutes(vessel, world, allowCut: false);
            if (input.ParachuteDeploymentRequest is { } parachuteState)
            {
                // A request with a part id targets that chute; without one it applies to every
                // Recovery part on the blueprint.
                if (input.ParachuteDeploymentPartId != null)
                {
                    ParachuteResolver.DeployTo(vessel, input.ParachuteDeploymentPartId,
                        parachuteState, world);
                }
                else
                {
                    GridBlueprint blueprint = vessel.Blueprint;
                    if (blueprint != null)
                        foreach (GridPart chute in blueprint.Parts)
                            if (PartCatalog.Resolve(chute)?.Category == PartCategory.Recovery)
                                ParachuteResolver.DeployTo(vessel, chute.InstanceId, parachuteState, world);
                }
            }
            if (input.AdvanceParachuteInstanceId != null)
                ParachuteResolver.Advance(vessel, input.AdvanceParachuteInstanceId, world);
            if (input.DeployParachuteInstanceId != null)
                ParachuteResolver.Advance(vessel, input.DeployParachuteInstanceId, world, allowCut: false);
            if (input.CutParachuteInstanceId != null)
                ParachuteResolver.Cut(vessel, input.CutParachuteInstanceId, world);
            if (input.CutAllParachutes)
                CutAllParachutes(vessel, world);
            if (input.JettisonFairingInstanceId != null)
                FairingJettisonResolver.Jettison(world, vessel, input.JettisonFairingInstanceId);

            // Deployable toggles
            if (input.ToggleDeployableInstanceId != null)
            {
                // The craft is woken even when the toggle is refused.
                ToggleDeployable(world, vessel, input.ToggleDeployableInstanceId);
                // Wake a settled craft so the changed deployment is simulated.
                sleep.WakePublic(vessel);
            }

            if (input.ToggleCabinLightsInstanceId != null)
                ToggleCabinLights(vessel, input.ToggleCabinLightsInstanceId);
            if (input.ToggleLaserInstanceId != null)
                ToggleLaser(vessel, input.ToggleLaserInstanceId, world.SimTime);
            if (input.ToggleCargoBayInstanceId != null)
            {
                CargoBayResolver.Toggle(world, vessel, input.ToggleCargoBayInstanceId);
                // Hinge drive changes; settled craft must resync.
                sleep.WakePublic(vessel);
            }
            if (input.ToggleEngineInstanceId != null)
                ToggleEngine(vessel, input.ToggleEngineInstanceId, physicalControlsAvailable);
            // EnableAllEngines needs physical controls. Other station commands wake only when
            // Apply returns a positive count and the command is not a lights command.
            if (input.StationCommand is { } station &&
                (physicalControlsAvailable || station != StationCommand.EnableAllEngines) &&
                StationOps.Apply(vessel, station) > 0 && !StationOps.IsLightsCommand(station))
                // Lights commands never wake the craft.
                sleep.WakePublic(vessel);
            if (input.ToggleControlSurfaceInstanceId != null)
            {
                ControlSurfaceControl.Toggle(vessel, input.ToggleControlSurfaceInstanceId);
                sleep.WakePublic(vessel);
            }
            // Generator, cabin light, laser and battery changes do not wake the craft here.
            if (input.ToggleGeneratorInstanceId != null)
                GeneratorSwitch.Toggle(vessel, input.ToggleGeneratorInstanceId);
            if (input.ToggleWheelInstanceId != null)
            {
                ToggleWheel(vessel, input.ToggleWheelInstanceId);
                sleep.WakePublic(vessel);
            }
            if (input.ToggleDrillInstanceId != null)
            {
                ToggleDrill(vessel, input.ToggleDrillInstanceId, physicalControlsAvailable);
                sleep.WakePublic(vessel);
            }

            // Manual battery isolation.
            if (input.DrainBatteryInstanceId != null)
                BatteryIsolation.Drain(vessel, input.DrainBatteryInstanceId);
            if (input.ReactivateBatteryInstanceId != null)
                BatteryIsolation.Reactivate(vessel, input.ReactivateBatteryInstanceId);

            // Grabber: falls back to the shared deployable toggle when the grabber does not take the tap.
            if (input.ToggleGrabberInstanceId != null)
            {
                // When GrabberResolver.Toggle returns false, the same id is toggled as a
                // deployable; the craft is woken either way.
                if (!GrabberResolver.Toggle(world, vessel, input.ToggleGrabberInstanceId))
                    ToggleDeployable(world, vessel, input.ToggleGrabberInstanceId);
                sleep.WakePublic(vessel);
            }
            // Undock the tapped port.
            if (input.UndockPortInstanceId != null)
            {
                // The vessel passed in is woken after the undock.
                DockingResolver.Undock(world, vessel, input.UndockPortInstanceId);
                sleep.WakePublic(vessel);
            }
        }

        /// <summary>
        /// A remote vessel never accepts commands, and a vessel with no blueprint always does. Any
        /// other vessel needs to be controllable, have electric power and a command switch that is
        /// not dark.
        /// </summary>
        internal static bool AcceptsCommands(Vessel vessel)
            => !vessel.Remote
               && (vessel.Blueprint == null || (VesselKindPolicy.IsControllable(vessel)
                   && VesselPower.HasElectricPower(vessel)
                   && !CommandSwitch.IsDark(vessel)));

        // Discards the edges, but a generator tap on an off core still switches that core on.
        private static void ClearEdgesWakingCore(SleepResolver sleep, Vessel vessel, ControlInput input)
        {
            // The generator id is read before the edges are cleared, and is kept only for a local
            // vessel whose tap targets an off core.
            string core = vessel.Remote || input.ToggleGeneratorInstanceId is not { } id
                || !CommandSwitch.IsOffCore(vessel, id) ? null : id;

            input.ClearEdges();
            // Wakes the craft only when Set reports that the core was switched on.
            if (core is not null && GeneratorSwitch.Set(vessel, core, true))
                sleep.WakePublic(vessel);
        }

        /// <summary>
        /// Throws when the world does not contain the vessel.
        /// </summary>
        private static void RequireMember(WorldState world, Vessel vessel)
        {
            if (!world.ContainsVessel(vessel))
                throw new ArgumentException("Pilot vessel must belong to the simulated world.", nameof(vessel));
        }

        /// <summary>
        /// Acts only on the highest-priority group of chutes per call. If any chute is stowed, only
        /// stowed chutes deploy. Otherwise, if any is semi-deployed, those open fully. Otherwise
        /// every chute is cut unless allowCut is false. One stowed and one semi-deployed chute
        /// therefore need two calls to both be open.
        /// </summary>
        internal static void AdvanceAllParachutes(Vessel vessel, WorldState world, bool allowCut = true)
        {
            GridBlueprint blueprint = vessel.Blueprint;
            if (blueprint == null) return;

            // Priority: begin stowed deployment -> finish semi-deployed -> cut leftovers
            bool anyStowed = false;
            bool anySemi = false;
            // The first pass only classifies chutes, so the second pass sees a fixed priority and
            // is not affected by state changes it makes itself.
            foreach (GridPart part in blueprint.Parts)
            {
                if (PartCatalog.Resolve(part)?.Category != PartCategory.Recovery) continue;
                switch (ParachuteResolver.StateOf(vessel, part.InstanceId))
                {
                    case ParachuteState.Stowed: anyStowed = true; break;
                    case ParachuteState.SemiDeployed: anySemi = true; break;
                }
            }

            foreach (GridPart part in blueprint.Parts)
            {
                if (PartCatalog.Resolve(part)?.Category != PartCategory.Recovery) continue;
                ParachuteState state = ParachuteResolver.StateOf(vessel, part.InstanceId);

                if (anyStowed)
                {
                    if (state == ParachuteState.Stowed)
                        ParachuteResolver.TryDeploy(vessel, part.InstanceId, world, null);
                }
                else if (anySemi)
                {
                    if (state == ParachuteState.SemiDeployed)
                        ParachuteResolver.TryDeployFull(vessel, part.InstanceId, world);
                }
                else
                {
                    if (!allowCut) continue;
                    ParachuteResolver.Cut(vessel, part.InstanceId, world);
                }
            }
        }

        /// <summary>Whether the part is a deployable that may be toggled now.</summary>
        public static bool CanToggleDeployable(Vessel vessel, string instanceId)
        {
            // Refuses a part with no blueprint, an unknown instance, no deploy spec, or a sealed
            // fairing panel.
            GridBlueprint bp = vessel.Blueprint;
            if (bp == null) return false;
            GridPart part = bp.ByInstanceId(instanceId);
            if (part == null || PartCatalog.Resolve(part)?.Deploy == null) return false;
            // A sealed fairing panel cannot be toggled.
            return !FairingSeal.IsSealed(bp, vessel.State, instanceId);
        }

        internal static void ToggleDeployable(WorldState world, Vessel vessel, string instanceId)
        {
            if (!CanToggleDeployable(vessel, instanceId)) return;

            GridPart part = vessel.Blueprint.ByInstanceId(instanceId);
            PartDef def = PartCatalog.Resolve(part);

            // Adding to the set reports whether the part was absent. Absent means it deploys;
            // otherwise it is removed, which retracts it.
            bool deploying = vessel.State.DeployedDeployableIds.Add(instanceId);
            if (!deploying)
                vessel.State.DeployedDeployableIds.Remove(instanceId);

            // The event records the direction and whether the toggled vessel was the active one.
            world.SimEvents.Add(new DeployableToggledEvent
            {
                VesselId = vessel.Id, PartInstanceId = instanceId, PartCatalogId = part.CatalogId,
                Deploying = deploying, WasActive = vessel.Id == world.ActiveVesselId
            });

            // A sleeping craft's collision lists go stale when the deployed set changes; wake it onto
            // rails when the part has deploy collision.
            if (vessel.Sleeping
                && def.Deploy is { Collision: { Count: > 0 } })
            {
                // Waking this way also drops the rails state, and it is done only when the deploy
                // spec has collision shapes.
                vessel.Sleeping = false;
                vessel.Rails = null;
            }
        }

        /// <summary>Flips this pod's cabin lights on or off.</summary>
        internal static void ToggleCabinLights(Vessel vessel, string instanceId)
        {
            GridPart part = vessel.Blueprint?.ByInstanceId(instanceId);
            if (part == null) return;
            PartDef def = PartCatalog.Resolve(part);
            // The lit texture reference decides whether a part has cabin lights at all.
            if (def?.TextureLitRef == null) return;                   // a lightless part
            if (!vessel.State.CabinLightsOnIds.Add(instanceId))
                vessel.State.CabinLightsOnIds.Remove(instanceId);
        }

        /// <summary>Fires a part's laser: a beam is renewed on every tap; any other mode waits out its cycle.</summary>
        internal static void ToggleLaser(Vessel vessel, string instanceId, double now)
        {
            GridPart part = vessel.Blueprint?.ByInstanceId(instanceId);
            if (part == null) return;
            LaserSpec laser = PartCatalog.Resolve(part)?.Laser;
            if (laser == null) return;
            // A beam restarts on every tap. Any other mode restarts only when it has no start time
            // or its cycle has elapsed: with CycleSeconds 2 and a start at 10, a tap at 11 is
            // ignored and a tap at 12 restarts.
            if (laser.Mode == LaserMode.Beam)
                vessel.State.WeaponStartedAt[instanceId] = now;
            else if (!vessel.State.WeaponStartedAt.TryGetValue(instanceId, out double armedAt) || now - armedAt >= laser.CycleSeconds)
                vessel.State.WeaponStartedAt[instanceId] = now;
        }

        /// <summary>Toggle one engine: off cuts its thrust, on relights it unless ignition is not allowed and
        /// it would light at once. Any non-propulsion part is ignored.</summary>
        internal static void ToggleEngine(Vessel vessel, string instanceId, bool allowIgnition)
        {
            GridBlueprint bp = vessel.Blueprint;
            if (bp == null) return;
            GridPart part = bp.ByInstanceId(instanceId);
            if (part == null) return;
            PartDef def = PartCatalog.Resolve(part);
            // Only Propulsion parts can be toggled.
            if (def?.Category != PartCategory.Propulsion) return;

            if (!vessel.State.DisabledEngineIds.Contains(instanceId))
            {
                // Disabling is skipped when VesselFuel refuses it for this part.
                if (VesselFuel.RefusesPartDisable(vessel, instanceId, def))
                    return;
                vessel.State.DisabledEngineIds.Add(instanceId); // cut this engine only — the others keep firing
            }
            else if (allowIgnition || !WouldIgniteImmediately(vessel, instanceId))
                vessel.State.DisabledEngineIds.Remove(instanceId); // relight
        }

        /// <summary>True when re-enabling this engine would produce thrust on the next step: throttled or lit,
        /// uncovered, fuelled and able to breathe.</summary>
        private static bool WouldIgniteImmediately(Vessel vessel, string instanceId)
        {
            GridBlueprint bp = vessel.Blueprint;
            GridPart part = bp?.ByInstanceId(instanceId);
            PartDef def = part == null ? null : PartCatalog.Resolve(part);
            // All conditions must hold: a blueprint, either master throttle above zero or the
            // engine lit, not covered, fuelled, and able to breathe. A missing blueprint gives
            // false.
            return bp != null
                && (VesselFuel.MasterThrottle(vessel.State) > 0
                    || (def != null && VesselFuel.IsLit(vessel.State, instanceId, def)))
                && !VesselFuel.IsEngineCovered(bp, vessel.State, instanceId)
                && VesselFuel.EngineHasFuel(vessel, instanceId)
                && VesselFuel.CanBreathe(vessel, instanceId);
        }

        /// <summary>Toggle any Wheel part off/on independently. Ignored if the instance isn't a Wheel part.</summary>
        private static void ToggleWheel(Vessel vessel, string instanceId)
        {
            GridBlueprint bp = vessel.Blueprint;
            if (bp == null) return;
            GridPart part = bp.ByInstanceId(instanceId);
            if (part == null) return;
            if (PartCatalog.Resolve(part)?.Category != PartCategory.Wheel) return;

            // Adding to the disabled set disables the wheel; when the wheel is already there, it
            // is removed and so enabled.
            if (!vessel.State.DisabledWheelIds.Add(instanceId))
                vessel.State.DisabledWheelIds.Remove(instanceId);  // was disabled, now enabled
        }

        /// <summary>Toggle a drill on/off. Ignored if the instance isn't a drill part; turning on
        /// requires <paramref name="allowEnable"/>, turning off is always allowed.</summary>
        internal static void ToggleDrill(Vessel vessel, string instanceId, bool allowEnable)
        {
            GridBlueprint bp = vessel.Blueprint;
            if (bp == null) return;
            GridPart part = bp.ByInstanceId(instanceId);
            if (part == null) return;
            if (PartCatalog.Resolve(part)?.Drill == null) return;

            // Switching off needs no permission; switching on is skipped without allowEnable.
            if (vessel.State.ActiveDrillIds.Contains(instanceId))
                vessel.State.ActiveDrillIds.Remove(instanceId);   // on → off, always safe
            else if (allowEnable)
                vessel.State.ActiveDrillIds.Add(instanceId);      // off → on
        }

        /// <summary>
        /// Cuts every chute on the vessel.
        /// </summary>
        internal static void CutAllParachutes(Vessel vessel, WorldState world = null)
        {
            // The world argument defaults to null and is passed straight to ParachuteResolver.Cut.
            GridBlueprint blueprint = vessel.Blueprint;
            if (blueprint == null) return;
            foreach (GridPart part in blueprint.Parts)
            {
                PartDef def = PartCatalog.Resolve(part);
                if (def != null && def.Category == PartCategory.Recovery)
                    ParachuteResolver.Cut(vessel, part.InstanceId, world);
            }
        }

        /// <summary>
        /// Advances one staging step: a pending stage activation first, then the next releasing (or lowest)
        /// separator, then the launch-escape tower. Returns true when something fired.
        /// </summary>
        public static bool FireNextStage(WorldState world, Vessel vessel)
        {
            // A pending stage activation takes the whole step, and nothing else fires in the same
            // call.
            if (StageActivator.ActivateNext(world, vessel))
                return true;
            // Falls back to the lowest separator when no separator would release a body.
            String sepId = NextReleasingSeparator(vessel) ?? FindLowestSeparator(vessel);
            if (sepId != null)
            {
                SeparatorResolver.Fire(world, vessel, sepId);
                return true;
            }

            // The launch-escape tower is jettisoned only when no stage or separator fired.
            string towerId = LaunchEscapeResolver.StageJettisonTowerId(vessel);
            if (towerId != null)
            {
                LaunchEscapeResolver.Jettison(world, vessel, towerId);
                return true;
            }
            return false;
        }

        /// <summary>
        /// The lowest separator in <paramref name="vessel"/> whose firing would actually release a body, or null.
        /// </summary>
        internal static String NextReleasingSeparator(Vessel vessel)
        {
            GridBlueprint bp = vessel.Blueprint;
            if (bp == null)
                return null;
            // Separators are ordered by craft Y ascending, and equal heights fall back to ordinal
            // id order, so the choice is deterministic.
            List<(Double Y, String Id)> ordered = new List<(Double Y, String Id)>();
            foreach (GridPart part in bp.Parts)
            {
                PartDef def = PartCatalog.Resolve(part);
                if (def is { ActsAsSeparator: true })
                    ordered.Add((PartFrames.CraftY(bp, part), part.InstanceId));
            }
            ordered.Sort((a, b) =>
            {
                int byY = a.Y.CompareTo(b.Y);
                return byY != 0 ? byY : string.CompareOrdinal(a.Id, b.Id);
            });
            foreach ((_, string id) in ordered)
            {
                // The first separator in that order that would release a body is returned.
                if (SeparatorResolver.WouldRelease(vessel, id))
                    return id;
            }
            return null;
        }

        /// <summary>The lowest separator still in this vessel.</summary>
        internal static String FindLowestSeparator(Vessel vessel)
        {
            GridBlueprint bp = vessel.Blueprint;
            if (bp == null)
                return null;

            String best = null;
            // Starts at positive infinity so the first separator found always replaces it.
            double bestY = double.PositiveInfinity;
            foreach (GridPart p in bp.Parts)
            {
                PartDef def = PartCatalog.Resolve(p);
                if (def != null && def.ActsAsSeparator)
                {
                    double y = PartFrames.CraftY(bp, p);
                    // The strict comparison keeps the first separator in Parts order when two
                    // share the lowest Y.
                    if (y < bestY) { bestY = y; best = p.InstanceId; }
                }
            }
            return best;
        }

        private static bool SasSteersAwayFromRest(Vessel vessel)
        {
            VesselState state = vessel.State;
            // An invalid target always counts as steering. Otherwise the wrapped difference
            // between target and current angle must exceed 0.1 rad: a target 0.05 rad away counts
            // as at rest.
            return !state.SasTargetValid || Math.Abs(Angles.WrapPi(state.SasTargetAngle - state.Angle))
                > SasRestWakeErrorRad;
        }

        /// <summary>
        /// True when this input packet requests real work: a control axis outside the idle deadband, a throttle
        /// edge on a lit craft, a physical control edge, or a world edge. Neutral packets stay inert.
        /// </summary>
        public static bool HasWakeInput(Vessel vessel, ControlInput input, bool physicalControlsAvailable)
            => HasWakeInput(vessel, input, physicalControlsAvailable, countSas: true);

        /// <summary>
        /// Non-SAS input always wakes. If nothing wakes even when SAS axes are counted, the craft
        /// stays asleep. Otherwise it wakes only if the SAS enabled state, mode, validity or target
        /// angle differs from the sample taken before the input was applied.
        /// </summary>
        public static bool HasRestWakeInput(Vessel vessel, ControlInput input, bool physicalControlsAvailable,
            SasTargetSample beforeSas)
        {
            if (HasWakeInput(vessel, input, physicalControlsAvailable, countSas: false))
                return true;

            // Input that only matters through SAS wakes the craft only when it changed the held target.
            if (!HasWakeInput(vessel, input, physicalControlsAvailable, countSas: true))
                return false;

            VesselState state = vessel.State;
            return state.SasEnabled != beforeSas.Enabled
                || state.SasMode != beforeSas.Mode
                || state.SasTargetValid != beforeSas.Valid
                || Math.Abs(Angles.WrapPi(state.SasTargetAngle - beforeSas.Angle)) > SasTargetMoveRad;
        }

        /// <summary>
        /// True when only the SAS-adjusted axes push the packet past the deadband.
        /// </summary>
        public static bool HasOnlySasOutput(Vessel vessel, ControlInput input, bool physicalControlsAvailable)
            => HasWakeInput(vessel, input, physicalControlsAvailable, countSas: true)
               && !HasWakeInput(vessel, input, physicalControlsAvailable, countSas: false);

        /// <summary>
        /// Axes and physical edges count only when physical controls are available; world edges
        /// count in every case. countSas switches to the SAS-adjusted rotation and yaw only while
        /// SAS is still steering. Each axis must exceed 1e-3, so a rotation of 0.0005 is ignored. A
        /// throttle edge counts only while the engine is on.
        /// </summary>
        private static bool HasWakeInput(Vessel vessel, ControlInput input, bool physicalControlsAvailable, bool countSas)
        {
            if (physicalControlsAvailable)
            {
                bool sasWantsWake = countSas && SasSteersAwayFromRest(vessel);
                if (Math.Abs(sasWantsWake ? input.EffectiveRotation : input.Rotation) > ControlAxisEpsilon)
                    return true;
                if (Math.Abs(input.JointRotation) > ControlAxisEpsilon)
                    return true;
                if (Math.Abs(input.WheelDrive) > ControlAxisEpsilon)
                    return true;
                if (Math.Abs(input.RcsTranslateX) > ControlAxisEpsilon)
                    return true;
                if (Math.Abs(input.RcsTranslateY) > ControlAxisEpsilon)
                    return true;
                if (Math.Abs(sasWantsWake ? input.EffectiveRcsYaw : input.RcsYaw) > ControlAxisEpsilon)
                    return true;
                if (vessel.State.EngineOn && input.HasThrottleEdge)
                    return true;
                if (input.HasPhysicalControlEdge)
                    return true;
            }
            return input.HasWorldEdge;
        }

        /// <summary>Whether the edges come from the pilot or from a program.</summary>
        public readonly record struct EdgePolicy(bool Autopilot)
        {
            /// <summary>
            /// Pilot is the default value, so the default EdgePolicy parameters of the entry points
            /// mean pilot input.
            /// </summary>
            public static EdgePolicy Pilot => default;
            public static EdgePolicy ProgramDriven => new EdgePolicy(true);
        }

        /// <summary>SAS fields that prove the resolver changed a held target between two physics steps.</summary>
        public readonly record struct SasTargetSample(
            bool Enabled, SasHoldMode Mode, bool Valid, double Angle)
        {
            /// <summary>
            /// Captures the four SAS fields that HasRestWakeInput compares; it has to be taken
            /// before the input is applied.
            /// </summary>
            public static SasTargetSample Of(Vessel vessel)
            {
                VesselState state = vessel.State;
                return new SasTargetSample(
                    state.SasEnabled, state.SasMode, state.SasTargetValid, state.SasTargetAngle);
            }
        }
    }
}
