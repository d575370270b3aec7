using System;
using GarleZa.Core.Rocket;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Core.Sim;

namespace GarleZa.Core.Scripting;

/// <summary>
/// Which sensors a given part's <see cref="PartDef"/> can actually answer, and the live reading of
/// each. Editing a part's program should only offer the sensors that make sense for the part (a
/// <see cref="ProgramSensorKind.ParachuteStowed"/> trigger on anything but a parachute part is
/// meaningless).
/// </summary>
/// <remarks>
/// <para>A sensor not handled here is offered for every part type.</para>
/// </remarks>
public static class ProgramPartSensors
{
    /// <summary>A capacity below which a battery is treated as absent (a battery that stores nothing is
    /// not one).</summary>
    private const double NoCapacityKwh = 1e-12;

    /// <summary>
    /// Answers for a part type. The optional part only narrows deploy progress on fairings, and
    /// with no part given the widest case is assumed.
    /// </summary>
    public static bool Supports(ProgramSensorKind sensor, PartDef def, GridPart? part = null)
    {
        switch (sensor)
        {
            case ProgramSensorKind.EngineHasFuel:
            case ProgramSensorKind.EngineFiring:
            case ProgramSensorKind.EngineEnabled:
            case ProgramSensorKind.EngineThrustLevel:
                return def.Engine != null;
            case ProgramSensorKind.SolidBurning:
                return def.Engine is { IsSolidMotor: true };
            case ProgramSensorKind.PartFuelFraction:
                return def.Engine != null || def.Tank != null;
            case ProgramSensorKind.ParachuteStowed:
            case ProgramSensorKind.ParachuteReefed:
            case ProgramSensorKind.ParachuteFull:
            case ProgramSensorKind.ParachuteCut:
                return def.Parachute != null;
            case ProgramSensorKind.LightsOn:
                return def.TextureLitRef != null;
            case ProgramSensorKind.DrillOn:
                return def.Drill != null;
            case ProgramSensorKind.LaserOn:
                return def.Laser != null;
            case ProgramSensorKind.WheelEnabled:
                return def.Wheel != null;
            case ProgramSensorKind.ControlSurfaceEnabled:
                // A wing with no control deflection range is not a control surface, so its enable
                // switch is hidden.
                return def.WingControlDeflectionRad > 0;

            // -- the machine's own state: each of these is undefined without the machine the
            //    part can be. ------------------------------------------------------------------
            case ProgramSensorKind.BatteryConnected:
                // Checks the definition's rated capacity, while the charge reading divides by the
                // part's effective maximum.
                return def.MaxChargeKwh > 0;
            case ProgramSensorKind.JointAngle:
                return def.JointKind == JointKind.Revolute;
            case ProgramSensorKind.PistonLength:
                return def.Piston != null;
            case ProgramSensorKind.GrabberHolding:
                return def.Category == PartCategory.Grabber;

            // -- deploy progress exists only where a deploy animation does: a deployable part's
            //    own, or a fairing that is (or, with no placement known, may be) a cargo bay. -----
            case ProgramSensorKind.DeployProgress:
                // With no placed part, any fairing is offered this, since it may yet be placed as
                // a cargo bay.
                return def.Deploy is { HasMotion: true }
                       || (def.Fairing != null && (part?.FairingIsCargoBay ?? true));

            // -- "the thing moves at all": the joint turns, or the part deploys. A plain part has
            //    neither, so the condition could never be true and stays hidden. --------------
            case ProgramSensorKind.PartMoving:
                return def.Category == PartCategory.Joint || def.Category == PartCategory.Fairing
                       || def.Deploy is { HasMotion: true };

            // -- a crossfeed valve's own answer --------------------------------------------------
            case ProgramSensorKind.CrossfeedOpen:
                return CrossfeedValve.Supports(def);

            // -- a hinge's own settings: only a revolute joint has them -----------------------
            case ProgramSensorKind.HingeTurnsTo:
            case ProgramSensorKind.HingeCwLimit:
            case ProgramSensorKind.HingeCcwLimit:
            case ProgramSensorKind.HingeTurnSpeed:
            case ProgramSensorKind.HingeReturnSpeed:
                // Requires the joint category as well as the revolute kind, whereas the joint
                // angle sensor checks the kind alone.
                return def.Category == PartCategory.Joint && def.JointKind == JointKind.Revolute;
            case ProgramSensorKind.GimbalCenter:
            case ProgramSensorKind.GimbalAngle:
                return EngineGimbal.SupportsToggle(def);
            case ProgramSensorKind.PortDocked:
                return def.Docking != null;

            // -- a winch's own answers: how much rope it holds and whether it holds anything -----
            case ProgramSensorKind.WinchRopeLength:
            case ProgramSensorKind.WinchAttached:
                return def.Winch != null;

            // -- a cabin's crew: only a part with seats has one -------------------------------
            case ProgramSensorKind.CabinCrew:
                return def.CrewCapacity > 0;

            // -- the battery's own stored charge: only a part that can hold one -----------------
            case ProgramSensorKind.BatteryCharge:
                return def.MaxChargeKwh > 0;
        }

        // A sensor with no case above, such as the temperature fraction, is offered on every part.
        return true;
    }

    /// <summary>
    /// The live value of <paramref name="sensor"/> for <paramref name="part"/> of <paramref name="vessel"/>.
    /// False — with <paramref name="value"/> set to NaN — when the sensor is not answered here or its
    /// reading is not a number.
    /// </summary>
    public static bool TryRead(ProgramSensorKind sensor, Vessel vessel, GridPart part, PartDef def, out double value)
    {
        // Every path assigns value, and a NaN reading makes the call return false.
        var id = part.InstanceId;
        var state = vessel.State;
        switch (sensor)
        {
            case ProgramSensorKind.EngineHasFuel:
                value = Flag(VesselFuel.EngineHasFuel(vessel, id));
                break;
            case ProgramSensorKind.EngineFiring:
                value = Flag(VesselFuel.IsEngineFiring(vessel, id, def, true));
                break;
            case ProgramSensorKind.EngineEnabled:
                // A listed id means switched off, so an engine never toggled reads 1.
                value = Flag(!state.DisabledEngineIds.Contains(id));
                break;
            case ProgramSensorKind.SolidBurning:
                value = Flag(VesselFuel.IsUnstoppableBurn(vessel, id, def));
                break;
            case ProgramSensorKind.EngineThrustLevel:
                value = VesselFuel.EngineFiringLevel(vessel, id, def, true);
                break;
            case ProgramSensorKind.PartFuelFraction:
                value = FuelFraction(vessel, id);
                break;
            case ProgramSensorKind.ParachuteStowed:
                value = Flag(ParachuteResolver.StateOf(vessel, id) == ParachuteState.Stowed);
                break;
            case ProgramSensorKind.ParachuteReefed:
                value = Flag(ParachuteResolver.StateOf(vessel, id) == ParachuteState.SemiDeployed);
                break;
            case ProgramSensorKind.ParachuteFull:
                value = Flag(ParachuteResolver.StateOf(vessel, id) == ParachuteState.FullyDeployed);
                break;
            case ProgramSensorKind.ParachuteCut:
                value = Flag(ParachuteStates.IsSpent(ParachuteResolver.StateOf(vessel, id)));
                break;
            case ProgramSensorKind.PartTemperatureFraction:
                // Not clamped: a part at 1500 K with a 1200 K limit reads 1.25. A part with no
                // positive limit reads 0 rather than dividing.
                value = def.MaxTemperatureK > 0 ? ThermalSource.TempOf(vessel, id) / def.MaxTemperatureK : 0;
                break;
            case ProgramSensorKind.LightsOn:
                value = Flag(state.CabinLightsOnIds.Contains(id));
                break;
            case ProgramSensorKind.DrillOn:
                value = Flag(state.ActiveDrillIds.Contains(id));
                break;
            case ProgramSensorKind.LaserOn:
                // A laser counts as on while it has a recorded start time.
                value = Flag(state.WeaponStartedAt.ContainsKey(id));
                break;
            case ProgramSensorKind.WheelEnabled:
                value = Flag(!state.DisabledWheelIds.Contains(id));
                break;
            case ProgramSensorKind.ControlSurfaceEnabled:
                value = Flag(!state.DisabledControlSurfaceIds.Contains(id));
                break;
            case ProgramSensorKind.BatteryConnected:
                value = Flag(!state.IsolatedBatteryIds.Contains(id));
                break;

            // -- deploy progress is read here only for a cargo bay's door; anything else has
            //    nothing to say --------------------------------------------------------------------
            case ProgramSensorKind.DeployProgress:
                // Supports also offers this for deployables with motion, but only a cargo bay gets
                // a number here. Any other part reads NaN, so the call returns false.
                if (part.FairingIsCargoBay)
                {
                    // A recorded partial fraction wins. Without one, the door reads as fully open
                    // (1) or shut (0).
                    value = state.CargoBayFraction.TryGetValue(id, out var bay) ? bay : Flag(state.CargoBayOpenIds.Contains(id));
                    break;
                }

                value = double.NaN;
                break;

            case ProgramSensorKind.CrossfeedOpen:
                value = Flag(CrossfeedValve.IsOpen(part, def));
                break;
            case ProgramSensorKind.HingeTurnsTo:
                value = HingeTravel.Get(def, part, HingeSetting.TurnsTo);
                break;
            case ProgramSensorKind.HingeCwLimit:
                value = HingeTravel.Get(def, part, HingeSetting.CwLimit);
                break;
            case ProgramSensorKind.HingeCcwLimit:
                value = HingeTravel.Get(def, part, HingeSetting.CcwLimit);
                break;
            case ProgramSensorKind.HingeTurnSpeed:
                value = HingeTravel.Get(def, part, HingeSetting.TurnSpeed);
                break;
            case ProgramSensorKind.HingeReturnSpeed:
                value = HingeTravel.Get(def, part, HingeSetting.ReturnSpeed);
                break;
            case ProgramSensorKind.GimbalCenter:
                value = EngineGimbal.CentreFor(state.GimbalCentreRad, part, def);
                break;
            case ProgramSensorKind.GimbalAngle:
                value = LiveGimbalAngle(vessel, part, def);
                break;
            case ProgramSensorKind.PortDocked:
                value = Flag(DockedPorts.IsMated(vessel.Blueprint, id));
                break;
            case ProgramSensorKind.CabinCrew:
                // A cabin with no occupant list reads 0 crew.
                value = CrewSeats.OccupantsOf(state, id)?.Count ?? 0;
                break;
            case ProgramSensorKind.BatteryCharge:
                value = BatteryChargeFraction(state, part, def);
                break;
            default:
                value = double.NaN;
                break;
        }

        // Any NaN reports false, not just the default case, so a sensor whose own reading is NaN
        // is treated as unanswered.
        return !double.IsNaN(value);
    }

    /// <summary>
    /// Booleans travel as 1 and 0 so every sensor fits the one double-valued result.
    /// </summary>
    private static double Flag(bool value) => value ? 1 : 0;

    /// <summary>A gimbal's <em>actual</em> deflection, not its commanded one: the centre while the
    /// engine is switched off or covered, otherwise the total the gimbal resolves through
    /// <see cref="EngineGimbal.TotalFor"/>.</summary>
    private static double LiveGimbalAngle(Vessel vessel, GridPart part, PartDef def)
    {
        var state = vessel.State;
        var centre = EngineGimbal.CentreFor(state.GimbalCentreRad, part, def);
        // A switched-off engine, or one covered in the blueprint, holds its centre whatever angle
        // is commanded.
        if (state.DisabledEngineIds.Contains(part.InstanceId)
            || VesselFuel.CoveredEngineIds(vessel.Blueprint).Contains(part.InstanceId))
            return centre;
        return EngineGimbal.TotalFor(state.GimbalAngle, EngineGimbal.RangeRad(part, def), centre);
    }

    /// <summary>The fraction of <paramref name="part"/>'s own cell charged, against its effective
    /// maximum charge; 0 when the part holds no capacity.</summary>
    private static double BatteryChargeFraction(VesselState state, GridPart part, PartDef def)
    {
        double maxCharge = BatteryNetwork.EffectiveMaxChargeKwh(part, def);
        // Capacity at or below the threshold reads 0 instead of dividing by a near-zero maximum.
        // Otherwise it is clamped: 3 kWh of 4 reads 0.75, and 5 of 4 reads 1.
        return maxCharge > NoCapacityKwh
            ? Math.Clamp(BatteryNetworkResolver.CellChargeKwh(state, part, def) / maxCharge, 0, 1)
            : 0;
    }

    private static double FuelFraction(Vessel vessel, string id)
    {
        var blueprint = vessel.Blueprint;
        // The fraction is taken over the fuel network resolved for the part, not over the part's
        // own tank alone.
        var net = FuelNetworkResolver.ForPart(FuelNetworkResolver.Of(blueprint), id);
        // No network, or one holding no fuel mass, reads 0. Otherwise it is clamped, so 250 kg
        // left of 1000 reads 0.25.
        return net is { MaxFuelMass: > 0 }
            ? Math.Clamp(FuelNetworkResolver.LiveFuelMass(net, vessel.State, blueprint) / net.MaxFuelMass, 0, 1)
            : 0;
    }
}
