using System;
using Godot;
using GarleZa.Core.Maths;
using GarleZa.Core.Orbit;
using GarleZa.Core.Sim;
using GarleZa.Core.Hud;
using GarleZa.Core.Sim.Readout;
using GarleZa.Core.Galaxy;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Persistence;
using GarleZa.Engine;
using GarleZa.Engine.Audio;
using GarleZa.UI.Hud;
namespace GarleZa.UI;

internal sealed partial class FlightControlsController
{
    public void Process(double delta)
    {
        if (_activeVessel == null)
        {
            UpdateJointControls();
            return;
        }
        var vessel = _activeVessel;
        var state = vessel.State;

        bool desktopHud = DesktopHudActive;
        // The open staging drawer takes the place of the rail keys it covers.
        bool stagingDrawerOpen = StagingDrawerOpen && FlightHudRail.UseStagingDrawer;
        // Desktop shows the cockpit strip in place of the right rail.
        SetVisibleIfChanged(_rightStack, !desktopHud && !RailKeysHidden);
        if (_desktopCluster != null) SetVisibleIfChanged(_desktopCluster, desktopHud);
        bool hasRcs = HasPartCategory(vessel, PartCategory.Rcs);
        bool cantThrust = !_sim.TimeWarp.PhysicalControlsAvailable;

        // Defensive: a vessel without RCS should never have its state arm
        // left on (this only matters for save/load edge cases or scenario state).
        if (!hasRcs && state.RcsEnabled) state.RcsEnabled = false;

        bool rcsOn = hasRcs && state.RcsEnabled;

        // Rotate keys alone, drive keys alone, or both rows, depending on the craft.
        bool hasWheel = HasDrivableWheel(vessel);
        bool hasEngine = HasPartCategory(vessel, PartCategory.Propulsion);
        // A null physics object makes the comparison false.
        bool hasReactionWheel = vessel.Physics?.ReactionWheelTorque > 0;
        // No drivable wheel gives Rotate; wheels plus an engine or reaction wheel give Combined;
        // wheels alone give Drive.
        var mode = !hasWheel ? CentreClusterMode.Rotate
            : hasEngine || hasReactionWheel ? CentreClusterMode.Combined
            : CentreClusterMode.Drive;
        ApplyCentreClusterMode(mode);

        // The rotation pad hides while RCS is on and on the desktop HUD.
        SetVisibleIfChanged(_rotationCluster, !SpectatorLocked && !rcsOn && !desktopHud);

        bool showRcsPad = !SpectatorLocked && rcsOn && !desktopHud;
        // Published before the layout and clearance helpers read it.
        RcsPadShown = showRcsPad;
        if (_rcsCluster.Visible != showRcsPad)
        {
            if (_evaDocked)
            {
                // Docked: show or hide directly, without the fade.
                _rcsCluster.Visible = showRcsPad;
                // Restores full opacity that a fade may have left.
                if (showRcsPad) _rcsCluster.Modulate = Colors.White;
            }
            else if (showRcsPad)
                UiFade.Show(_rcsCluster);
            else
                UiFade.Hide(_rcsCluster);
        }
        SetVisibleIfChanged(_rcsButton, hasRcs && !stagingDrawerOpen);

        bool rotationAvailable = !Locked && RotationActive(vessel);
        bool translationAvailable = !Locked && rcsOn && !cantThrust;
        SetDisabled(_rotateLeft, Locked || cantThrust);
        SetDisabled(_rotateRight, Locked || cantThrust);
        SetDisabled(_driveLeft, Locked || cantThrust);
        SetDisabled(_driveRight, Locked || cantThrust);
        SetDisabled(_rcsYawLeft, !rotationAvailable);
        SetDisabled(_rcsYawRight, !rotationAvailable);
        SetDisabled(_rcsTransUp, !translationAvailable);
        SetDisabled(_rcsTransDown, !translationAvailable);
        SetDisabled(_rcsTransLeft, !translationAvailable);
        SetDisabled(_rcsTransRight, !translationAvailable);
        // Without physical controls the engine key stays live only to shut a burning engine down.
        SetDisabled(_engineButton, Locked || (cantThrust && !state.EngineOn));
        SetDisabled(_sasButton, Locked || !SasAvailable(vessel));
        SetDisabled(_rcsButton, Locked || !hasRcs);
        // The map key yields only to ControlsLocked; spectating or a link lock leaves it usable.
        SetDisabled(_mapButton, ControlsLocked);
        SetDisabled(_stagingButton, Locked);
        SetDisabled(_runButton, Locked);
        SetDisabled(_jumpButton, Locked);
        SetDisabled(_climbUpButton, Locked);
        SetDisabled(_climbDownButton, Locked);
        SetDisabled(_sidearmButton, Locked);
        SetDisabled(_fireButton, Locked);
        _throttleBar.InteractionLocked = Locked;

        // No input crosses a lock (spectate / control lock): any key held when it began is dropped
        // now rather than frozen, and rotation/translation are gated to 0 while it holds.
        if (Locked)
        {
            ClearHeldInput();
            _sim.Input.RcsYaw = 0;
            _sim.Input.RcsTranslateX = 0;
            _sim.Input.RcsTranslateY = 0;
        }
        else if (rcsOn)
        {
            // The RCS pad drives its axes every frame RCS is on, each gated like the keys.
            double rcsYaw = rotationAvailable
                ? (_rcsYawR ? 1d : 0d) - (_rcsYawL ? 1d : 0d) : 0;
            double rcsX = translationAvailable
                ? (_rcsTRight ? 1d : 0d) - (_rcsTLeft ? 1d : 0d) : 0;
            double rcsY = translationAvailable
                ? (_rcsTUp ? 1d : 0d) - (_rcsTDown ? 1d : 0d) : 0;
            _sim.Input.RcsYaw = rcsYaw;
            _sim.Input.RcsTranslateX = rcsX;
            _sim.Input.RcsTranslateY = rcsY;
            // A nonzero RCS yaw also drives the main rotation input. At zero, Rotation is left to
            // other sources.
            if (Math.Abs(rcsYaw) > 0.0001) _sim.Input.Rotation = rcsYaw;
        }
        else
        {
            // Not driving RCS: explicitly zero its axes so a lingering key can't keep steering.
            _sim.Input.RcsYaw = 0;
            _sim.Input.RcsTranslateX = 0;
            _sim.Input.RcsTranslateY = 0;
        }

        UpdateRotationClusterIcons(_centreMode == CentreClusterMode.Combined);

        bool astronaut = vessel.Kind == VesselKind.Astronaut;
        SetVisibleIfChanged(_sasButton, !astronaut && !AppTheme.IsMobile && !stagingDrawerOpen);
        SetVisibleIfChanged(_stagingButton, !astronaut && FlightHudRail.UseStagingDrawer && !stagingDrawerOpen);
        SetVisibleIfChanged(_engineButton, !astronaut);
        SetVisibleIfChanged(_throttleBar, !astronaut && !stagingDrawerOpen);
        // On the split mobile rail the spacer takes the throttle's room while the bar is hidden.
        if (_mobileRailMounted)
            SetVisibleIfChanged(_rightStackTopSpacer, _splitMobileRail && !_throttleBar.Visible);
        SetVisibleIfChanged(_jumpButton, !desktopHud && astronaut);
        bool ladderFlight = !desktopHud && astronaut && LadderOffered(vessel);
        SetVisibleIfChanged(_climbUpButton, ladderFlight);
        SetVisibleIfChanged(_climbDownButton, ladderFlight);
        // On the desktop HUD astro is null, so run, sidearm and fire stay hidden.
        var astro = astronaut && !desktopHud ? state.Astronaut : null;
        bool sidearmDrawn = astro is { SidearmDrawn: true };
        SetVisibleIfChanged(_runButton, astro != null && !astro.IsDead);
        SetVisibleIfChanged(_sidearmButton, astro != null && !astro.IsDead && AstronautHud.SidearmOffered(astro));
        SetVisibleIfChanged(_fireButton, astro != null && !astro.IsDead && sidearmDrawn);

        bool ignitionOn = state.EngineOn;
        bool thrustAvailable = VesselFuel.ThrustCueLive(vessel);
        _throttleBar.ThrustAvailable = thrustAvailable;
        UpdateRailLamps(vessel, ignitionOn, thrustAvailable, rcsOn, sidearmDrawn);

        // Throttle changed elsewhere (keyboard) — keep the bar in sync without re-firing its signal.
        if (Math.Abs(_throttleBar.Value - state.Throttle) > 0.001)
            _throttleBar.SetValueNoSignal(state.Throttle);

        if (desktopHud)
            UpdateDesktopCluster(vessel, rcsOn, hasRcs, thrustAvailable);
        UpdateJointControls();
        // Runs last, so the dock's visibility overrides anything set earlier this frame.
        SyncEvaDock();
    }
}
