/*
 * Builds the builder's part info card and toggles it open or closed. ShowPartInfo collects label
 * and value rows from a part definition and, when a placed instance is given, adjusts them for
 * that instance's oriented size, engine count, fill levels and launch settings. It then passes the
 * rows to ShowInfoCard. Several fields are shared with other members of the class:
 * _partInfoRightDismissal is read and cleared on every call, while _partInfoDef,
 * _partInfoInstanceId and _partInfoSource record what was last shown. Those recorded fields let a
 * repeated request hide the card instead of rebuilding it. Without a placed part, catalogue values
 * are shown at full fill and unit scale.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using GarleZa.Core.Bodies;
using GarleZa.Core.Colony;
using GarleZa.Core.Rocket;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Core.Sim;
using GarleZa.UI;

namespace GarleZa.UI;

internal sealed partial class BuilderController
{
    /// <summary>
    /// Values of 1 kW or more print in kilowatts with at most one decimal, and smaller values are
    /// converted to watts: 1.5 gives "1.5 kW" and 0.25 gives "250 W".
    /// </summary>
    private static string FormatPower(double kw) =>
        kw >= 1 ? $"{kw:0.#} kW" : $"{kw * 1000:0.#} W";

    /// Show the info card for a part, or close it when the same part from the
    /// same source is already shown.
    public void ShowPartInfo(GarleZa.Core.Rocket.Parts.PartDef def, Godot.Vector2 globalPos,
        GarleZa.Core.Rocket.Blueprint.GridPart placed = null, Godot.Control source = null)
    {
        // The pending dismissal record is read and then cleared straight away, so it can affect at
        // most this one call.
        var priorRight = _partInfoRightDismissal;
        _partInfoRightDismissal = null;
        // If the record was made in the current engine process frame for the same definition and
        // instance, the call returns without showing the card.
        if (priorRight is { } right
            && right.Frame == Godot.Engine.GetProcessFrames()
            && ReferenceEquals(right.Def, def)
            && right.InstanceId == placed?.InstanceId)
        {
            return;
        }

        // Toggle: if a popup exists and the definition, instance id and source all match what was
        // last recorded, the card is hidden instead of rebuilt. Two palette requests, each with no
        // placed part, match each other on a null instance id.
        if (_partInfoPopup is not null
            && ReferenceEquals(_partInfoDef, def)
            && _partInfoInstanceId == placed?.InstanceId
            && ReferenceEquals(_partInfoSource, source))
        {
            HidePartInfo();
            return;
        }

        // Each row holds a term, a detail and an optional detail colour. The description row uses
        // an empty term.
        var lines = new List<(string Term, string Detail, UiColor? DetailColor)>();
        // The description is tinted green for parts that allow overlap, matching the green card
        // accent chosen at the end.
        if (!string.IsNullOrWhiteSpace(def.Description))
            lines.Add(("", Loc.T(def.Description),
                def.AllowsPartOverlap ? AppTheme.Green : null));
        var role = PartPalette.EngineRoleLabel(def);
        if (role != null) lines.Add((Loc.T("Role"), role, null));
        lines.Add((Loc.T("Category"), PrettyCategory(def.Category), null));
        // Embedded material rows are added only when Embedded is set.
        if (Embedded != null) lines.AddRange(EmbeddedMaterialRows(def, placed));
        // Placed parts report their orientation-aware effective size, while palette entries use
        // the raw definition size.
        var (width, height) = placed != null
            ? GarleZa.Core.Rocket.Parts.PartOrientation.EffectiveMetres(def, placed)
            : (def.Width, def.Height);
        TankTaper taper = null;
        // Taper is resolved over the whole blueprint and then looked up by instance id. A tank
        // with no entry keeps a null taper.
        if (placed != null && def.Tank != null)
            TankTaperResolver.Resolve(_blueprint).TryGetValue(placed.InstanceId, out taper);
        // The engine multiplier applies only to definitions that support it. It scales dry mass,
        // thrust, flow and power below.
        var enginesAt = placed != null && def.SupportsEngineMultiplier
            ? placed.EngineMultiplier
            : 1;
        // Palette entries use an area ratio of 1. For placed parts, the ratio scales sail thrust,
        // solar output, wheel, drill and winch figures, thrust and flow.
        var areaRatio = placed == null ? 1d : TankTaperResolver.OverrideAreaRatio(def, placed);
        // A placed part's dry mass is the taper-aware mass times the engine count, so 500 kg with
        // a multiplier of 3 shows 1500 kg.
        var dryMass = placed == null
            ? BalloonGas.PlacedDryMass(def)
            : TankTaperResolver.EffectiveDryMass(placed, def, taper) * enginesAt;
        var fuelAtTop = placed == null ? def.FuelCapacity : TankTaperResolver.EffectiveFuelCapacity(placed, def, taper);
        lines.Add((Loc.T("Size"), $"{BuilderFinePlacement.FormatMetres(width)} × {BuilderFinePlacement.FormatMetres(height)} m",
            null));
        if (placed != null && placed.FreeAngleDeg != 0)
            lines.Add((Loc.T("Angle"), $"{placed.FreeAngleDeg:0.#}°", null));
        // Parts with a positive rope length show that length in place of the dry mass row.
        if (def.Rope != null && def.RopeLengthMetres > 0)
            lines.Add((Loc.T("Rope length"), $"{def.RopeLengthMetres:0.#} m", null));
        else
            lines.Add((Loc.T("Dry mass"), $"{dryMass:F0} kg", null));
        if (def.FuelCapacity > 0)
        {
            // Fill is clamped to the range 0 to 1, and palette entries assume a full tank. For
            // example, a 2000 kg capacity at 0.25 fill gives 500 kg of fuel, so launch mass is dry
            // mass plus 500 kg.
            var launchFill = placed == null ? 1.0 : Math.Clamp(placed.TankFillFraction, 0, 1);
            var fuelMass = fuelAtTop * launchFill;
            // The solid-grain check comes first, so at most one propellant row appears.
            if (placed != null && SolidPropellant.IsSolidTank(placed, def))
                lines.Add((Loc.T("Propellant"), Loc.T("Solid grain"), null));
            else if (placed != null && TankFuelLoad.CustomFuel(placed, def) is { } tankFuelName)
                lines.Add((Loc.T("Propellant"), tankFuelName, null));
            lines.Add((Loc.T("Fuel capacity"), $"{fuelAtTop:F0} kg", null));
            // The 0.999 threshold hides the at-launch row when the tank is effectively full.
            if (placed != null && launchFill < 0.999)
                lines.Add((Loc.T("Fuel at launch"), $"{fuelMass:F0} kg ({launchFill * 100:F0}%)", null));
            lines.Add((Loc.T("Launch mass"), $"{dryMass + fuelMass:F0} kg", null));
        }
        if (def.MaxChargeKwh > 0)
        {
            // Battery rows follow the same pattern as tanks: the effective maximum for placed
            // parts, and a charge-at-launch row only when the clamped fill is below 0.999.
            var maxAtTop = placed == null ? def.MaxChargeKwh : BatteryNetwork.EffectiveMaxChargeKwh(placed, def);
            var launchFill = placed == null ? 1.0 : Math.Clamp(placed.BatteryFillFraction, 0, 1);
            lines.Add((Loc.T("Battery"), $"{maxAtTop:0.##} kWh", null));
            if (placed != null && launchFill < 0.999)
                lines.Add((Loc.T("Charge at launch"), $"{maxAtTop * launchFill:0.##} kWh ({launchFill * 100:F0}%)", null));
        }
        if (def.Warehouse is { } warehouse)
        {
            // Placed warehouses take their capacity from ColonyBudget, and palette entries use the
            // definition's capacity.
            var hullCapacity = placed == null
                ? warehouse.CapacityKg
                : ColonyBudget.WarehouseCapacityKg(def, placed);
            lines.Add((Loc.T("Storage"),
                Loc.F("{0} of {1}", ColonyStatus.Tonnes(hullCapacity), Loc.T(ResourceKinds.Name(warehouse.Resource)).ToLowerInvariant()),
                null));
        }
        if (def.Sail is { } sail)
        {
            // Span is the horizontal extent of the deploy bounds times the ratio of the placed
            // effective width to the definition width. Despite its name, area holds that width
            // ratio. For example, bounds 10 m wide on a part placed at twice its width show 20 m.
            var (min, max) = GarleZa.Core.Rocket.Parts.DeployableFraming.Bounds(def.Deploy, def.Width, def.Height);
            var area = placed == null ? 1.0
                : GarleZa.Core.Rocket.Parts.PartOrientation.EffectiveMetres(def, placed).Item1 / def.Width;
            var span = (max.X - min.X) * area;
            lines.Add((Loc.T("Open span"), $"{span:0.#} m", null));
            // Thrust is multiplied by 1000 for display in millinewtons, so 0.002 shows as 2 mN.
            lines.Add((Loc.T("Sail thrust"), Loc.F("{0:0.###} mN at 1 AU", sail.ThrustAt1Au * areaRatio * 1000), null));
            lines.Add((Loc.T("Sail operation"), Loc.T("Open in vacuum and sunlight. No fuel or power."), null));
            lines.Add((Loc.T("Steering"), Loc.T("SAS: Sail Faster / Sail Slower"), null));
        }
        if (def.Radioisotope is { Kw: > 0 } rtg)
        {
            lines.Add((Loc.T("Nuclear power"),
                Loc.F("{0:0.###} kW, day and night", rtg.Kw), null));
            lines.Add((Loc.T("Half-life"),
                Loc.F("{0:0.#} years", rtg.HalfLifeYears), null));
            // The shut-down row appears only when an off half-life is present and positive.
            if (rtg.OffHalfLifeYears is { } offHalfLife && offHalfLife > 0)
                lines.Add((Loc.T("Shut down"),
                    Loc.F("no power, half-life {0:#,0} years", offHalfLife), null));
        }
        if (def.FuelCell is { Kw: > 0 } fuelCell)
        {
            lines.Add((Loc.T("Fuel cell power"),
                Loc.F("up to {0}, as needed", FormatPower(fuelCell.Kw)), null));
            lines.Add((Loc.T("Burns"),
                Loc.F("{0:0.###} kg of {1} per kWh", fuelCell.KgPerKwh, fuelCell.CustomFuel ?? Loc.T("propellant")), null));
        }
        // The on/off power state is shown only for placed parts whose generator can be switched.
        if (placed != null && GeneratorSwitch.IsSwitchable(def))
            lines.Add((Loc.T("Power at launch"), placed.GeneratorOff ? Loc.T("off") : Loc.T("on"), null));
        if (def.ElectricGenerationKw > 0)
            lines.Add((Loc.T("Solar power"), Loc.F("{0} at 1 AU", FormatPower(def.ElectricGenerationKw * areaRatio)), null));
        if (def.IdleElectricDrawKw > 0)
            lines.Add((Loc.T("Avionics draw"), Loc.F("{0}, always on", FormatPower(def.IdleElectricDrawKw)), null));
        if (def.ReactionWheelTorque > 0)
        {
            // Draw is torque times area ratio times 1e-5 kW, so 1000 N·m at ratio 1 gives 0.01 kW,
            // which prints as "10 W".
            var drawKw = def.ReactionWheelTorque * areaRatio * 1e-5;
            lines.Add((Loc.T("Wheel draw"), Loc.F("{0} at full torque", FormatPower(drawKw)), null));
        }
        if (def.CrewCapacity > 0)
        {
            // A crew count set on the placed part is clamped to the seat capacity.
            var capacity = def.CrewCapacity;
            // A negative crew count on the placed part means no count was set. In that case the
            // definition's launch count, or full capacity if there is none, is used and capped at
            // capacity. For example, capacity 3 with count -1 and no launch count gives 3.
            var crew = placed == null
                ? capacity
                : placed.CrewCount >= 0
                    ? Math.Clamp(placed.CrewCount, 0, capacity)
                    : Math.Min(def.Crew?.LaunchCount ?? capacity, capacity);
            lines.Add((Loc.T("Crew"),
                placed == null
                    ? Loc.P(capacity, "{0} seat", "{0} seats")
                    : Loc.F("{0} of {1} at launch", crew, capacity),
                null));
            if (def.LifeSupportDrawKwPerSeat > 0)
                lines.Add((Loc.T("Life support"), Loc.F("{0} per crew member",
                    FormatPower(def.LifeSupportDrawKwPerSeat)), null));
        }
        if (placed != null && def.Parachute is not null && placed.ParachuteCanopyCount > 1)
            lines.Add((Loc.T("Canopies"), placed.ParachuteCanopyCount.ToString(), null));
        // The opening ceiling row appears only when the launch system resolves the launch body;
        // otherwise it is left out.
        if (def.Parachute is not null
            && LaunchSystem()?.TryById(LaunchBodyId) is { } launchBody)
            lines.Add((Loc.T("Opens below"), ParachuteCeilingText(def, launchBody), null));
        // The impulse row appears only when the scale differs from 1 by more than 1e-6.
        if (placed != null && def.Separator != null
            && Math.Abs(placed.SeparationImpulseScale - 1d) > 1e-6)
            lines.Add((Loc.T("Separation impulse"), $"{placed.SeparationImpulseScale:0.##}×", null));
        if (placed != null && def.Bomb != null)
        {
            lines.Add((Loc.T("Yield"),
                BombYield.Format(BombYield.Effective(placed, def)), null));
            lines.Add((Loc.T("Fuse"), placed.BombExplodesOnImpact
                ? Loc.T("detonates on impact")
                : Loc.T("manual"), null));
        }
        // The laser damage row takes precedence, so a sidearm row is added only for carriers that
        // are not lasers.
        if (placed != null && def.Laser != null)
            lines.Add((Loc.T("Damage"), placed.WeaponDamage
                ? Loc.T("destroys what it hits")
                : Loc.T("visual only"), null));
        else if (placed != null && EvaSidearm.IsCarrier(def))
            lines.Add((Loc.T("Sidearm"), placed.WeaponDamage
                    ? Loc.T("destroys what it hits")
                    : Loc.T("visual only"),
                null));
        if (def.Laser is { PowerDrawKw: > 0 } laser)
            lines.Add((Loc.T("Weapon draw"),
                Loc.F("{0} while firing", FormatPower(laser.PowerDrawKw)), null));
        if (placed != null && def.Deploy is { HasMotion: true })
            lines.Add((Loc.T("At launch"), placed.DeployedAtSpawn ? Loc.T("deployed") : Loc.T("stowed"), null));
        if (placed != null && def.Wheel != null)
        {
            lines.Add((Loc.T("Drive at launch"), placed.WheelEnabled ? Loc.T("on") : Loc.T("off"), null));
            // The combined suspension and torque row appears only when either scale departs from
            // 1.
            if (Math.Abs(placed.WheelSuspensionScale - 1d) > 1e-6
                || Math.Abs(placed.WheelTorqueScale - 1d) > 1e-6)
                lines.Add((Loc.T("Suspension / torque"),
                    $"{placed.WheelSuspensionScale:0.##}× / {placed.WheelTorqueScale:0.##}×", null));
        }
        if (def.WheelDriveTorque > 0)
        {
            // Drive draw is the effective torque times the per-newton-metre draw constant.
            var torque = placed == null
                ? def.WheelDriveTorque
                : BatteryNetwork.EffectiveWheelDriveTorqueNm(placed, def);
            lines.Add((Loc.T("Drive draw"),
                Loc.F("{0} at full torque", FormatPower(torque * ElectricConstants.WheelDriveDrawKwPerNewtonMetre)), null));
        }
        if (def.Winch is { } winch)
        {
            // Placed winches use the resolved limits. Palette entries, and placed winches whose
            // limits cannot be resolved, fall back to definition values: lengths scale by the
            // square root of the area ratio, while pull and power scale by the ratio itself. At
            // ratio 4, lengths double and pull and power quadruple.
            if (placed != null && WinchResolver.TryLimitsFor(def, placed, out var limits))
            {
                lines.Add((Loc.T("Cable range"), $"{limits.MinLength:0.#}–{limits.MaxLength:0.#} m", null));
                lines.Add((Loc.T("Reel speed"), FormatReelSpeed(limits.Speed), null));
                lines.Add((Loc.T("Pull limit"), $"{limits.RatedPull / 1000:0.#} kN", null));
                lines.Add((Loc.T("Motor draw"), $"{limits.PowerKw:0.#} kW", null));
            }
            else
            {
                var span = Math.Sqrt(areaRatio);
                lines.Add((Loc.T("Cable range"),
                    $"{winch.MinLengthMetres * span:0.#}–{winch.MaxLengthMetres * span:0.#} m", null));
                lines.Add((Loc.T("Reel speed"), FormatReelSpeed(winch.ReelSpeedMetresPerSecond), null));
                lines.Add((Loc.T("Pull limit"),
                    $"{winch.MaxForceNewtons * areaRatio / 1000:0.#} kN", null));
                lines.Add((Loc.T("Motor draw"),
                    $"{winch.PowerDrawKw * areaRatio:0.#} kW", null));
            }
        }
        // Hinges report their draw at the fixed speed passed to FormatHingeSpeed, while pistons
        // report draw while moving.
        if ((def.Hinge != null || def.Piston != null) && def.JointServoDrawKw > 0)
        {
            var drawKw = placed == null ? def.JointServoDrawKw : ArticulatedJointControl.ServoDrawKw(placed, def);
            lines.Add((Loc.T("Servo draw"),
                def.Hinge != null
                    ? Loc.F("{0} at {1}", FormatPower(drawKw), FormatHingeSpeed(0.6))
                    : Loc.F("{0} while moving", FormatPower(drawKw)),
                null));
        }
        if (def.Drill != null && def.DrillPowerDrawKw > 0)
            lines.Add((Loc.T("Drill draw"),
                Loc.F("{0} while digging", FormatPower(def.DrillPowerDrawKw * areaRatio)), null));
        // Displacement is dry mass divided by relative density, then by 1000. Payload is dry mass
        // times (1/density − 1). For example, 200 kg at density 0.25 gives 0.8 m³ and a 600 kg
        // payload.
        if (def.Tags.Contains("flotation"))
        {
            lines.Add((Loc.T("Displacement"), $"{dryMass / def.EffectiveRelativeDensity / 1000:0.##} m³", null));
            lines.Add((Loc.T("Fresh-water payload"),
                $"{dryMass * (1.0 / def.EffectiveRelativeDensity - 1.0):0} kg", null));
        }

        var engine = def.Engine;
        // solidMotor only changes the palette label to "Rated thrust". It requires a positive
        // reference grain mass.
        var solidMotor = engine is { IsSolidMotor: true, ReferenceGrainKg: > 0 };
        var noGrain = placed != null && SolidGrain.HasNoGrain(_blueprint, placed.InstanceId);
        // The grain scale is 1 for palette entries, 0 when no grain is connected, and otherwise
        // comes from SolidGrain. It multiplies both thrust and flow.
        var grainScaleAt = placed == null ? 1d
            : noGrain ? 0d : SolidGrain.ScaleFor(_blueprint, placed.InstanceId);
        if (def.MaxThrust > 0)
        {
            // For example, 200000 N at area ratio 1 with 2 engines and grain scale 1 prints "400
            // kN (2 engines)".
            var value = $"{def.MaxThrust * areaRatio * enginesAt * grainScaleAt / 1000:F0} kN";
            if (placed != null && enginesAt > 1)
                value += Loc.F(" ({0} engines)", enginesAt);
            // A missing grain is reported first. The greyed "starts off" form applies only to
            // engines that have no launch escape and are disabled at launch.
            if (noGrain)
                lines.Add((Loc.T("Thrust"), Loc.T("none, no solid grain connected"), AppTheme.TextSecondary));
            else if (placed != null && def.Engine != null && def.LaunchEscape == null
                                    && !placed.EngineEnabled)
                lines.Add((Loc.T("Thrust"), Loc.F("{0}, starts off", value), AppTheme.TextSecondary));
            else
                lines.Add((placed == null && solidMotor ? Loc.T("Rated thrust") : Loc.T("Thrust"),
                    value, null));
        }
        if (def.ReactionWheelTorque > 0)
        {
            // Torque is scaled by the area ratio and greyed when the placed wheel starts disabled.
            var torque = FormatTorque(def.ReactionWheelTorque * areaRatio);
            if (placed != null && !placed.ReactionWheelEnabled)
                lines.Add((Loc.T("Torque"), Loc.F("{0}, starts off", torque), AppTheme.TextSecondary));
            else
                lines.Add((Loc.T("Torque"), torque, null));
        }
        if (def.Engine != null)
        {
            // The resource and propellant multipliers depend on the progression's vehicle balance
            // and the solar system scale.
            var systemScale = SolarSystemScale.FromLengthFactor(_progression.SolarSystemScale);
            var resourceUse = VehicleBalanceRules.ResourceUseMultiplier(def, _progression.VehicleBalance, systemScale);
            var propellantUse = VehicleBalanceRules.PropellantUseMultiplier(
                def,
                _progression.VehicleBalance,
                systemScale);
            // Solid motor rows are skipped for launch escape parts.
            if (def.Engine.IsSolidMotor && def.LaunchEscape is null)
            {
                lines.Add((Loc.T("Solid motor"), Loc.T("No throttle, no shutdown"), null));
                // The positive-flow guard prevents division by zero. Burn time is grain divided by
                // flow, so 12000 kg at 100 kg/s shows "12 t, 120 s burn".
                if (def.Engine.ReferenceGrainKg > 0 && def.EffectiveMassFlow() > 0)
                {
                    lines.Add((Loc.T("Rated grain"),
                        $"{def.Engine.ReferenceGrainKg / 1000:0.#} t, " +
                        Loc.F("{0:F0} s burn", def.Engine.ReferenceGrainKg / def.EffectiveMassFlow()), null));
                    lines.Add((Loc.T("Grain scale limit"), $"x{def.Engine.MaxGrainScale:0.#}", null));
                }
            }
            if (VehicleBalanceRules.IsOrbitalPropulsion(def))
                lines.Add((Loc.T("Orbital resources"), $"{VehicleBalanceRules.FormatMultiplier(resourceUse)}x", null));
            if (def.IspSeaLevel > 0)
            {
                var effectiveSeaLevel = VehicleBalanceRules.EffectiveIsp(
                    def.IspSeaLevel,
                    def,
                    _progression.VehicleBalance,
                    systemScale);
                lines.Add((Loc.T("Effective Isp (SL)"), $"{effectiveSeaLevel:F0} s", null));
            }
            if (def.IspVacuum > 0)
            {
                var effectiveVacuum = VehicleBalanceRules.EffectiveIsp(
                    def.IspVacuum,
                    def,
                    _progression.VehicleBalance,
                    systemScale);
                lines.Add((Loc.T("Effective Isp (vac)"), $"{effectiveVacuum:F0} s", null));
            }
            if (def.BurnsPropellant)
            {
                // Flow combines every scale that thrust uses plus the propellant use multiplier.
                // Only this row applies propellantUse.
                var flow = def.EffectiveMassFlow() * areaRatio * enginesAt * grainScaleAt * propellantUse;
                lines.Add((Loc.T("Effective flow"), $"{flow:F1} kg/s", null));
            }
            if (def.IsElectricEngine)
            {
                var power = def.ElectricDrawKw * areaRatio * enginesAt * resourceUse;
                lines.Add((Loc.T("Effective power"), $"{power:F1} kW", null));
            }
            if (def.MakesPropellant)
            {
                // The flow rate is negated so that a negative rate on a propellant-making engine
                // reads as positive production.
                var made = -def.FuelFlowRate * areaRatio * enginesAt;
                lines.Add((Loc.T("Fuel made firing"), $"{made:F1} kg/s", null));
            }
            // A negative electric draw means the engine generates power, shown here as a positive
            // figure.
            if (def.ElectricDrawKw < 0)
            {
                var made = -def.ElectricDrawKw * areaRatio * enginesAt;
                lines.Add((Loc.T("Power made firing"), $"{made:F1} kW", null));
            }
        }

        // The card accent is green for parts that allow overlap and blue otherwise.
        ShowInfoCard(placed == null ? def.Name : def.Name, lines, globalPos,
            def.AllowsPartOverlap ? AppTheme.Green : AppTheme.Blue, true);
        // The shown part and source are recorded only after the card opens, so the next matching
        // call can hide it.
        _partInfoDef = def;
        _partInfoInstanceId = placed?.InstanceId;
        _partInfoSource = source;
    }
}
