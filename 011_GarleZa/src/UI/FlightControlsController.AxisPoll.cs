/*
 * Works out which on-screen flight controls the active craft can use at this moment. Part-category
 * lookups on the blueprint feed the rotation, drive and SAS authority checks, which Process and
 * the axis readers use to gate keys and disable buttons. It also builds the SAS mode menu on first
 * use and toggles it, picks the burn direction a manual override or the maneuver supplies, probes
 * for a ladder only every few frames, and clears every held-key flag so no input carries across a
 * lock or layout change.
 */
using Godot;
using GarleZa.Core.Maths;
using GarleZa.Core.Orbit;
using GarleZa.Core.Sim;
using GarleZa.Core.Sim.Readout;
using GarleZa.Core.Galaxy;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Engine.Audio;
using GarleZa.UI.Hud;
namespace GarleZa.UI;

internal sealed partial class FlightControlsController
{
    /// <summary>
    /// Four categories are read from the blueprint's cached runtime info, and any other category
    /// falls back to a scan of every part. A vessel with no blueprint has no parts of any category.
    /// </summary>
    private static bool HasPartCategory(Vessel vessel, PartCategory category)
    {
        GridBlueprint blueprint = vessel.Blueprint;
        if (blueprint == null) return false;
        var info = VesselBlueprintRuntimeInfo.Of(blueprint);
        return category switch
        {
            PartCategory.Propulsion => info.HasEngines,
            PartCategory.Rcs => info.HasRcsCategory,
            PartCategory.Wheel => info.HasWheels,
            PartCategory.Command => info.HasCommandPod,
            _ => HasPartCategoryUncached(blueprint, category)
        };
    }

    /// <summary>
    /// Linear scan that resolves each part through the catalog and returns on the first match. A
    /// part the catalog can't resolve counts as no match.
    /// </summary>
    private static bool HasPartCategoryUncached(GridBlueprint blueprint, PartCategory category)
    {
        foreach (var part in blueprint.Parts)
            if (PartCatalog.Resolve(part)?.Category == category)
                return true;
        return false;
    }

    /// Rotation authority: foot controls for a walking astronaut, else a commanded engine,
    /// RCS switched on, or a reaction wheel.
    private bool RotationActive(Vessel vessel)
    {
        // Without physical controls nothing rotates, not even a walking astronaut.
        if (!_sim.TimeWarp.PhysicalControlsAvailable) return false;
        // An astronaut on foot controls always has rotation, whatever its parts.
        if (vessel.Kind == VesselKind.Astronaut && AstronautLocomotionResolver.UsesFootControls(_sim.State, vessel))
            return true;
        bool hasEngine = HasPartCategory(vessel, PartCategory.Propulsion);
        bool hasRcs = HasPartCategory(vessel, PartCategory.Rcs);
        // A missing physics body reads as zero torque, so it gives no reaction-wheel authority.
        bool hasReactionWheel = (vessel.Physics?.ReactionWheelTorque ?? 0d) > 0d;
        // An engine only steers while it is actually commanded to thrust, so an idle or dry engine
        // adds nothing.
        bool engineAuthority = hasEngine && EngineThrustCommanded(vessel);
        bool rcsAuthority = hasRcs && vessel.State.RcsEnabled && _sim.TimeWarp.PhysicalControlsAvailable;
        // Any one source is enough. For example, a craft with RCS switched off but a reaction
        // wheel still rotates.
        return engineAuthority || rcsAuthority || hasReactionWheel;
    }

    /// A wheeled craft without wings that has at least one enabled, driven wheel.
    private static bool HasDrivableWheel(Vessel vessel)
    {
        GridBlueprint blueprint = vessel.Blueprint;
        if (blueprint == null) return false;
        var info = VesselBlueprintRuntimeInfo.Of(blueprint);
        // Wings rule out wheel drive, and so does a blueprint without wheels.
        if (!info.HasWheels || info.HasWings) return false;
        var wheels = info.Wheels;
        // Only wheels with positive drive torque that the vessel hasn't disabled count, so a
        // passive wheel never qualifies.
        for (int i = 0; i < wheels.Count; i++)
            if (wheels[i].DriveTorqueNm > 0d && !vessel.State.DisabledWheelIds.Contains(wheels[i].InstanceId))
                return true;
        return false;
    }

    private bool DriveActive(Vessel vessel)
    {
        if (!_sim.TimeWarp.PhysicalControlsAvailable) return false;
        if (!HasDrivableWheel(vessel)) return false;
        // A drivable wheel still gives no drive axis without electric power.
        return VesselPower.HasElectricPower(vessel);
    }

    /// <summary>
    /// Unlike RotationActive, this counts RCS parts whether RCS is switched on or not, and it
    /// doesn't check physical controls. Process and the cockpit strip use the result to disable the
    /// SAS keys.
    /// </summary>
    private bool SasAvailable(Vessel vessel)
    {
        bool hasEngine = HasPartCategory(vessel, PartCategory.Propulsion);
        bool hasRcs = HasPartCategory(vessel, PartCategory.Rcs);
        bool hasReactionWheel = (vessel.Physics?.ReactionWheelTorque ?? 0d) > 0d;
        return (hasEngine && EngineThrustCommanded(vessel)) || hasRcs || hasReactionWheel;
    }

    /// <summary>
    /// Thrust is commanded when the engine is on, the throttle is above 0.001 and fuel allows
    /// thrust. It is also commanded, regardless of those, while a burn that can't be stopped is
    /// running.
    /// </summary>
    private static bool EngineThrustCommanded(Vessel vessel)
        => (vessel.State.EngineOn && vessel.State.Throttle > 0.001 && VesselFuel.CanThrust(vessel))
           || VesselFuel.HasUnstoppableBurn(vessel);

    private void SetDisabled(BaseButton button, bool disabled)
    {
        // Skips the write, modulate included, when the cached state already matches. A button seen
        // for the first time always gets written.
        if (_disabledCache.TryGetValue(button, out bool shown) && shown == disabled) return;
        _disabledCache[button] = disabled;
        button.Disabled = disabled;
        // A disabled button fades to DisabledOpacity through AppTheme.ForModes, and an enabled one
        // returns to plain white.
        UiThemeBinding.SetUiModulate(button, disabled
            ? AppTheme.ForModes(AppTheme.WithA(Colors.White, DisabledOpacity), Colors.White)
            : Colors.White);
    }

    private Vec2D? ManeuverBurnDirection()
    {
        if (_activeVessel == null) return null;
        Vec2D? direction = null;
        // A manual navigation override wins and hands back its own direction, which may be null.
        // Otherwise the maneuver plan supplies the direction.
        if (ManualNavigation?.OverridesManeuver(_sim.State, out direction) ?? false)
            return direction;
        return ManeuverDirection.Of(_sim.State);
    }

    private void RequestSasMode(SasHoldMode mode)
    {
        // With an aim controller the request goes through it; otherwise it is written straight
        // into the simulator input.
        if (SasAim != null) SasAim.Request(mode);
        else _sim.Input.SasModeRequest = mode;
    }

    public void DevOpenSasModeMenu() => OpenSasModeMenu();

    private void OpenSasModeMenu()
    {
        // No menu opens without an active vessel or while controls are locked.
        if (_activeVessel == null || Locked) return;
        if (_sasModeMenu == null)
        {
            // Created once and kept as a child of the host. While no request is pending, its
            // getters fall back to the active vessel's stored angle offset and ascent altitude.
            _sasModeMenu = new SasModeMenu
            {
                ModeSelected = RequestSasMode,
                TurnedOff = () => _sim.Input.SasToggle = true,
                ManeuverDirection = ManeuverBurnDirection,
                OffsetSelected = angle => _sim.Input.SasAngleOffsetRequest = angle,
                OffsetGetter = () => _sim.Input.SasAngleOffsetRequest
                    ?? _sim.State.ActiveVessel.State.SasAngleOffset,
                AscentAltitudeSelected = metres => _sim.Input.SasAscentAltitudeRequest = metres,
                AscentAltitudeGetter = () => _sim.Input.SasAscentAltitudeRequest
                    ?? _sim.State.ActiveVessel.State.SasAscentAltitudeMetres,
                Locked = () => Locked,
            };
            _host.AddChild(_sasModeMenu);
        }
        // A second open request closes the menu, so clicking the dial toggles it.
        if (_sasModeMenu.Visible)
        {
            _sasModeMenu.Close();
            return;
        }
        // Open above the dial, spanning the strip's height.
        Rect2 dial = _desktopDial.GetGlobalRect();
        Rect2 panel = _deckPanel.GetGlobalRect();
        _sasModeMenu.OpenAbove(new Rect2(dial.Position.X, panel.Position.Y, dial.Size.X, panel.Size.Y), _sim.State);
    }

    private bool LadderOffered(Vessel vessel)
    {
        // A climbing astronaut always keeps the ladder keys, without a search.
        if (AstronautClimbResolver.IsClimbing(vessel)) return true;
        // Between probes the last answer is reused. With an interval of 8, the countdown runs 7
        // down to 1 on cached calls, and the call that brings it to 0 searches again.
        if (--_ladderProbeCountdown > 0) return _ladderNearby;
        _ladderProbeCountdown = LadderProbeIntervalFrames;
        _ladderNearby = AstronautClimbResolver.TryFindLadderInReach(_sim.State, vessel, out _, out _);
        return _ladderNearby;
    }

    private void ClearHeldInput()
    {
        // Drops every held flag: pad, drive, climb, joint and RCS keys. Binding a vessel, a lock,
        // a dock move and a cluster-mode change all call this so no axis stays stuck on.
        _rotateLeftHeld = false;
        _rotateRightHeld = false;
        _driveLeftHeld = false;
        _driveRightHeld = false;
        _climbUpHeld = false;
        _climbDownHeld = false;
        _jointLeftHeld = false;
        _jointRightHeld = false;
        _rcsTUp = _rcsTDown = _rcsTLeft = _rcsTRight = false;
        _rcsYawL = _rcsYawR = false;
    }
}
