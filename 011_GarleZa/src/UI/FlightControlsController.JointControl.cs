/*
 * BuildJointControls creates a bottom-centred column whose lowest row holds the joint arrows
 * around the JOINT key; other strips can be stacked above that row. Each frame UpdateJointControls
 * shows or hides the row, lays it out above the control block and publishes the column's height.
 * JointButtonAxis turns the held arrows into −1, 0 or +1. Both call SyncJointSelection first,
 * which drops held arrows whenever the active vessel or its selected joint changes.
 */
using Godot;
using GarleZa.Core.Sim;
using GarleZa.UI.Hud;
namespace GarleZa.UI;

// Ordered joint control: two hold-to-turn arrows around a JOINT key that leaves joint control,
// in the centre action column above the control block. Held arrows feed FlightControls' input
// pipeline like the keyboard keys.
internal sealed partial class FlightControlsController
{
    /// <summary>
    /// Set from outside. While true the arrows give no axis, and PartControlAccess decides whether
    /// the row shows.
    /// </summary>
    public bool FlownByOtherPlayer { get; set; }

    private void BuildJointControls()
    {
        _jointHost = new MarginContainer
        {
            MouseFilter = Control.MouseFilterEnum.Ignore, GrowVertical = Control.GrowDirection.Begin
        };
        _host.AddChild(_jointHost);
        _jointHost.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.CenterBottom);
        _centreActions = new VBoxContainer
        {
            Name = "CentreActions", MouseFilter = Control.MouseFilterEnum.Ignore,
            Alignment = BoxContainer.AlignmentMode.End,
            SizeFlagsHorizontal = Control.SizeFlags.ShrinkCenter, SizeFlagsVertical = Control.SizeFlags.ShrinkEnd
        };
        _jointHost.AddChild(_centreActions);
        _jointRow = new HBoxContainer
        {
            Name = "JointControls", MouseFilter = Control.MouseFilterEnum.Ignore,
            Alignment = BoxContainer.AlignmentMode.Center,
            SizeFlagsHorizontal = Control.SizeFlags.ShrinkCenter, SizeFlagsVertical = Control.SizeFlags.ShrinkEnd,
            Visible = false
        };
        _centreActions.AddChild(_jointRow);

        _jointLeft = JointArrow(DeckChrome.Direction.Left, Loc.T("Rotate joint left"), v => _jointLeftHeld = v);
        _jointRow.AddChild(_jointLeft);
        _jointDone = new DeckAnnunciator
        {
            Text = Loc.T("JOINT"), State = DeckAnnunciator.Lamp.Selected, TooltipText = Loc.T("Deselect joint")
        };
        // The JOINT key leaves joint control through the simulator's joint toggle.
        HookTap(_jointDone, ExitJointControl);
        _jointRow.AddChild(_jointDone);
        _jointRight = JointArrow(DeckChrome.Direction.Right, Loc.T("Rotate joint right"), v => _jointRightHeld = v);
        _jointRow.AddChild(_jointRight);
        // The plain tooltips are replaced with ones that carry the bound key.
        _jointLeft.TooltipText = KeyHintTooltip(Loc.T("Rotate joint left"), "joint_left");
        _jointRight.TooltipText = KeyHintTooltip(Loc.T("Rotate joint right"), "joint_right");
    }

    /// <summary>Adds another strip to the top of the centre action column.</summary>
    internal void AddCentreAction(Control strip)
    {
        _centreActions.AddChild(strip);
        // Each new strip goes to index 0, above earlier strips and the joint row.
        _centreActions.MoveChild(strip, 0);
        _centreActionStrips.Add(strip);
    }

    /// <summary>
    /// Press mode plus the hold handler that Hook attaches turn the arrow into a hold key that
    /// reports both press and release.
    /// </summary>
    private DeckKey JointArrow(DeckChrome.Direction arrow, string tooltip, System.Action<bool> setHeld)
    {
        var key = new DeckKey
        {
            MouseFilter = Control.MouseFilterEnum.Stop,
            ActionMode = BaseButton.ActionModeEnum.Press,
            Arrow = arrow,
            TooltipText = tooltip
        };
        Hook(key, setHeld);
        return key;
    }

    /// <summary>
    /// Desktop uses the deck's 24-unit key, and touch uses the rail tile.
    /// </summary>
    internal static float JointKeySide()
        => AppTheme.UseDesktopFlightHud ? Mathf.Ceil(AppTheme.Deck.S(24f)) : RightStackTilePx();

    // A new craft or a new joint selection drops any held arrow.
    private void SyncJointSelection()
    {
        string jointId = _activeVessel?.State.ActiveJointId;
        // Nothing changes while both the vessel and its joint id are the same.
        if (_jointVessel == _activeVessel && _jointId == jointId) return;
        _jointVessel = _activeVessel;
        _jointId = jointId;
        _jointLeftHeld = _jointRightHeld = false;
    }

    public double JointButtonAxis()
    {
        SyncJointSelection();
        // Any lock, another player flying, inactive joint control or no physical controls gives 0.
        if (Locked || FlownByOtherPlayer || !JointControlActive || !_sim.TimeWarp.PhysicalControlsAvailable)
            return 0;
        // Both arrows held give 0; right alone gives +1.
        return (_jointRightHeld ? 1d : 0d) - (_jointLeftHeld ? 1d : 0d);
    }

    private void UpdateJointControls()
    {
        SyncJointSelection();
        bool shown = !_evaDocked
            && PartControlAccess.ShowsJointControls(_activeVessel, SpectatorLocked, FlownByOtherPlayer);
        SetVisibleIfChanged(_jointRow, shown);
        float gap = AppTheme.S(8f);
        float side = JointKeySide();
        RefreshJointLayout(side, gap);
        // The height includes one gap, and it is 0 when neither the joint row nor any added strip
        // shows.
        CentreActionsHeightPx = shown || OtherCentreActionShown()
            ? _centreActions.GetCombinedMinimumSize().Y + gap
            : 0f;
        bool disabled = Locked || _activeVessel == null || !_sim.TimeWarp.PhysicalControlsAvailable;
        SetDisabled(_jointLeft, disabled);
        SetDisabled(_jointRight, disabled);
        // JOINT stays usable without physical controls; only a lock disables it.
        SetDisabled(_jointDone, Locked);
        // Hidden or disabled arrows drop their held state, so they can't resume turning later.
        if (!shown || disabled)
            _jointLeftHeld = _jointRightHeld = false;
    }

    private bool OtherCentreActionShown()
    {
        for (int i = 0; i < _centreActionStrips.Count; i++)
            if (_centreActionStrips[i].Visible) return true;
        return false;
    }

    private void RefreshJointLayout(float side, float gap)
    {
        float doneWidth = AppTheme.S(88f);
        float bottom = CentralControlBaseClearancePx() + gap;
        var layout = new Vector4(side, gap, doneWidth, bottom);
        // Layout is written only when side, gap, width or bottom change. The NaN starting value
        // never compares equal, so the first call always writes.
        if (_jointLayout == layout) return;
        _jointLayout = layout;
        _jointRow.AddThemeConstantOverride("separation", Mathf.RoundToInt(gap));
        _centreActions.AddThemeConstantOverride("separation", Mathf.RoundToInt(gap));
        SizeControl(_jointLeft, side);
        SizeControl(_jointRight, side);
        _jointDone.CustomMinimumSize = new Vector2(doneWidth, side);
        _jointHost.AddThemeConstantOverride("margin_bottom", Mathf.RoundToInt(bottom));
    }

    public void ExitTree()
    {
        CentreActionsHeightPx = 0f;
        ClearHeldInput();
    }

    MarginContainer _jointHost;
    VBoxContainer _centreActions;
    HBoxContainer _jointRow;
    DeckKey _jointLeft;
    DeckKey _jointRight;
    DeckAnnunciator _jointDone;
    bool _jointLeftHeld;
    bool _jointRightHeld;
    Vessel _jointVessel;
    string _jointId;
    private readonly System.Collections.Generic.List<Control> _centreActionStrips = new();
    Vector4 _jointLayout = new(float.NaN, float.NaN, float.NaN, float.NaN);
}
