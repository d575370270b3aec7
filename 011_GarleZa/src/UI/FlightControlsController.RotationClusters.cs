using Godot;
using GarleZa.Core.Maths;
using GarleZa.Core.Orbit;
using GarleZa.Core.Sim;
using GarleZa.Core.Hud;
using GarleZa.Core.Galaxy;
using GarleZa.UI.Hud;
namespace GarleZa.UI;

internal sealed partial class FlightControlsController
{
    private void BuildRotationCluster()
    {
        _rotationCluster = new Control { MouseFilter = Control.MouseFilterEnum.Ignore };
        _host.AddChild(_rotationCluster);

        // Pad chrome behind the buttons — one source with the RCS pad.
        _rotationChrome = new HudButtonGroupChrome { Columns = 2, Rows = 1 };
        _rotationChrome.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        _rotationCluster.AddChild(_rotationChrome);

        // Two columns: [ ◀ | ▶ ] rotate, [ ◀ | ▶ ] drive — the same slots in all three modes.
        _rotationButtons = new GridContainer { Columns = 2, MouseFilter = Control.MouseFilterEnum.Ignore };
        _rotationButtons.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        _rotationCluster.AddChild(_rotationButtons);

        _rotateLeft = PadKey(DeckPadKey.Glyph.ChevronLeft, Loc.T("Rotate left"));
        _rotationButtons.AddChild(_rotateLeft);
        _rotateRight = PadKey(DeckPadKey.Glyph.ChevronRight, Loc.T("Rotate right"));
        _rotationButtons.AddChild(_rotateRight);
        _driveLeft = PadKey(DeckPadKey.Glyph.ArrowLeft, Loc.T("Drive left"));
        _driveLeft.Visible = false;   // shown once the craft can drive
        _rotationButtons.AddChild(_driveLeft);
        _driveRight = PadKey(DeckPadKey.Glyph.ArrowRight, Loc.T("Drive right"));
        _driveRight.Visible = false;
        _rotationButtons.AddChild(_driveRight);

        Hook(_rotateLeft, v => { _rotateLeftHeld = v; if (v) GuidanceAction?.Invoke("rotate_left"); TintHeldArrow(_rotateLeft, v); });
        Hook(_rotateRight, v => { _rotateRightHeld = v; if (v) GuidanceAction?.Invoke("rotate_right"); TintHeldArrow(_rotateRight, v); });
        Hook(_driveLeft, v => { _driveLeftHeld = v; TintHeldArrow(_driveLeft, v); });
        Hook(_driveRight, v => { _driveRightHeld = v; TintHeldArrow(_driveRight, v); });
    }

    private void ApplyCentreClusterMode(CentreClusterMode mode)
    {
        // Same mode: no work, and held input survives.
        if (_centreMode == mode) return;
        _centreMode = mode;
        bool combined = mode == CentreClusterMode.Combined;
        // Drive: drive keys replace the rotate keys. Combined: rotate above drive, two rows.
        _driveLeft.Visible = mode != CentreClusterMode.Rotate;
        _driveRight.Visible = mode != CentreClusterMode.Rotate;
        _rotateLeft.Visible = mode != CentreClusterMode.Drive;
        _rotateRight.Visible = mode != CentreClusterMode.Drive;
        _rotationChrome.Rows = combined ? 2 : 1;
        // Publishes the two-row flag for the static clearance helpers.
        CentreClusterIsTwoRows = combined;
        // A key under a finger may have just been hidden, so held input drops on every mode
        // change.
        ClearHeldInput();
        RefreshResponsiveLayout();
    }

    private void OnRcsTapped()
    {
        _sim.Input.RcsToggle = true;
        GuidanceAction?.Invoke("rcs");
    }

    private void OnJumpTapped()
    {
        // Buffered rather than acted on here; a rebind to another craft clears it.
        JumpBuffer.Press();
    }

    /// <summary>Ladder climb up, read by <see cref="ClimbButtonAxis"/>.</summary>
    private void OnClimbUpHeld(bool held)
    {
        _climbUpHeld = held;
        TintHeldArrow(_climbUpButton, held);
    }

    /// <summary>Ladder climb down — same pipeline as <see cref="OnClimbUpHeld"/>.</summary>
    private void OnClimbDownHeld(bool held)
    {
        _climbDownHeld = held;
        TintHeldArrow(_climbDownButton, held);
    }

    private static void TintHeldArrow(BaseButton button, bool held)
    {
        // UiThemeBinding owns the modulate baseline; the held face comes from DeckKey.Held.
    }
}
