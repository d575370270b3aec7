/*
 * Moves the touch pads and a set of twin EVA keys into one dock box when an outside shell docks
 * them, and restores the pads when it undocks. SetEvaDock records the dock geometry and moves the
 * pads in or out. LayoutEvaDock sizes the pads and keys and pins the dock to the bottom-left
 * corner. SyncEvaDock runs each frame from Process: it copies visibility, disabled state and lamp
 * state from the rail keys onto their dock twins, and lays the dock out again only when the pad
 * shape, centre mode or key count changes. While docked, the rail and the cockpit strip stay
 * hidden.
 */
using Godot;
using GarleZa.Core.Maths;
using GarleZa.Core.Sim;
using GarleZa.UI.Hud;
namespace GarleZa.UI;

internal sealed partial class FlightControlsController
{
    /// <summary>Set by the EVA shell. Docked, the pads and the EVA keys sit together in one dock
    /// box and the rail and cockpit strip are hidden.</summary>
    public bool EvaDocked => _evaDocked;

    /// <summary>
    /// Default left margin: a scaled inset plus the safe-area left inset.
    /// </summary>
    public static float EvaDockLeftPx() => AppTheme.S(EvaDockLeftInset) + UiSafeArea.InsetsPx().Left;

    /// <summary>
    /// EvaBuildDock.Size works the size out from the pad shape, the pad tile, the visible key count
    /// and the rail tile; the result is rounded up to whole pixels.
    /// </summary>
    public Vector2 EvaDockSizePx(bool keysAbove)
    {
        var (cols, rows) = PadShape();
        var (w, h) = GarleZa.Core.Hud.EvaBuildDock.Size(cols, rows, TouchCentralButtonPx(),
            DockKeyCount(), RightStackTilePx(), AppTheme.S(8f), keysAbove);
        return new Vector2(Mathf.Ceil((float)w), Mathf.Ceil((float)h));
    }

    public void SetEvaDock(float? bottomPx, bool keysAbove, float? leftPx = null, float? widthPx = null)
    {
        // Rounded to whole pixels, with −1 standing for no value; a null bottom means undock.
        float bottom = bottomPx is { } b ? Mathf.Round(b) : -1f;
        bool docked = bottomPx != null;
        float width = widthPx is { } w ? Mathf.Round(w) : -1f;
        // Returns early when nothing changed, so repeated calls from the shell cost nothing.
        if (docked == _evaDocked && bottom == _evaDockBottom && keysAbove == _evaDockKeysAbove
            && leftPx == _evaDockLeft && width == _evaDockWidth) return;
        _evaDockLeft = leftPx; _evaDockWidth = width;
        // The dock is built on the first dock, before any pad moves into it.
        if (docked) EnsureEvaDock();
        // Pads move only when the docked state actually changes.
        if (docked != _evaDocked) MovePadsIntoDock(docked);
        _evaDocked = docked;
        _evaDockBottom = bottom;
        _evaDockKeysAbove = keysAbove;
        if (_evaDockHost != null && _evaDockHost.Visible != docked) _evaDockHost.Visible = docked;
        // Docked, the rail and the cockpit strip give way to the dock.
        SetVisibleIfChanged(_rightStack, !docked);
        if (_desktopCluster != null) SetVisibleIfChanged(_desktopCluster, !docked);
        // Resetting the layout key makes the next SyncEvaDock lay the dock out again.
        _evaDockLayoutKey = -1;
        RefreshResponsiveLayout();
    }

    /// <summary>The pad cell: the full tile, clamped down when a horizontal dock's fixed width
    /// must hold its pad row. <see cref="LayoutEvaDock"/> stamps the same value onto the docked
    /// pads.</summary>
    private float DockedPadCellPx()
    {
        float tile = TouchCentralButtonPx();
        if (!_evaDocked || _evaDockKeysAbove || _evaDockWidth <= 0f) return tile;
        // Clamp only the pads (the rail's keys that join the dock keep their tile). Re-derived
        // from the dock width every call, so it never ratchets narrower.
        int m = Mathf.RoundToInt(AppTheme.S(8f));
        // A 300 px dock with a 48 px rail tile and an 8 px margin leaves 300 − 48 − 24 = 228, so
        // each pad cell is at most 76 px, and never less than 1 px.
        float rowW = _evaDockWidth - RightStackTilePx() - m * 3f;
        return Mathf.Max(1f, Mathf.Min(tile, Mathf.Floor(rowW / 3f)));
    }

    // Columns × rows of the pad currently shown.
    private (int Cols, int Rows) PadShape()
    {
        // The rotation pad has two columns and two rows only in Combined mode; the RCS pad is
        // always 3×2.
        if (!RcsPadShown)
            return _centreMode == CentreClusterMode.Combined ? (2, 2) : (2, 1);
        return (3, 2);
    }

    /// <summary>
    /// Counts the visible rail keys, whose state SyncEvaDock copies onto the dock twins.
    /// </summary>
    private int DockKeyCount()
        => (_rcsButton.Visible ? 1 : 0) + (_runButton.Visible ? 1 : 0) + (_jumpButton.Visible ? 1 : 0)
           + (_climbUpButton.Visible ? 1 : 0) + (_climbDownButton.Visible ? 1 : 0);

    private void EnsureEvaDock()
    {
        // Built once. Every dock key starts hidden, and SyncEvaDock shows those whose rail twin is
        // visible.
        if (_evaDockHost != null) return;
        _evaDockHost = new MarginContainer { MouseFilter = Control.MouseFilterEnum.Ignore, Visible = false };
        _host.AddChild(_evaDockHost);
        _evaDockBox = new BoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
        _evaDockHost.AddChild(_evaDockBox);
        _evaDockPadLead = new Control { MouseFilter = Control.MouseFilterEnum.Ignore };
        _evaDockBox.AddChild(_evaDockPadLead);
        _evaDockPadTrail = new Control { MouseFilter = Control.MouseFilterEnum.Ignore };
        _evaDockBox.AddChild(_evaDockPadTrail);
        _evaDockKeys = new GridContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
        _evaDockBox.AddChild(_evaDockKeys);
        _dockRcs = RailLamp(Loc.T("RCS"), Loc.T("RCS"));
        HookTap(_dockRcs, OnRcsTapped);
        _dockRun = RailLamp(Loc.T("RUN"), Loc.T("Run"));
        // The dock RUN key flips the same latch as the rail RUN key.
        HookTap(_dockRun, () => _runLatched = !_runLatched);
        _dockJump = RailKey(Loc.T("JUMP"), Loc.T("Jump"));
        HookTap(_dockJump, OnJumpTapped);
        _dockClimbUp = RailStackKey(Loc.T("CLIMB"), DeckChrome.Direction.Up, Loc.T("Climb up"));
        Hook(_dockClimbUp, OnClimbUpHeld);
        _dockClimbDown = RailStackKey(Loc.T("CLIMB"), DeckChrome.Direction.Down, Loc.T("Climb down"));
        Hook(_dockClimbDown, OnClimbDownHeld);
        // Children are added in this order, which sets the key order in the grid.
        foreach (var k in new[] { _dockRun, _dockRcs, _dockJump, _dockClimbUp, _dockClimbDown })
        {
            k.Visible = false;
            _evaDockKeys.AddChild(k);
        }
    }

    /// <summary>Physically moves the cluster pads between their detached anchors and the
    /// dock box.</summary>
    private void MovePadsIntoDock(bool docked)
    {
        if (_evaDockBox == null) return;
        ClearHeldInput();   // no control crosses between docked and detached held
        if (docked)
        {
            // Each pad's index in the host is remembered so undocking can put it back in the same
            // draw order.
            _rotationClusterIndex = _rotationCluster.GetIndex();
            _rcsClusterIndex = _rcsCluster.GetIndex();
            foreach (var pad in new[] { _rotationCluster, _rcsCluster })
            {
                _host.RemoveChild(pad);
                _evaDockBox.AddChild(pad);
            }
        }
        else
        {
            foreach (var (pad, index) in new[] { (_rotationCluster, _rotationClusterIndex),
                                                 (_rcsCluster, _rcsClusterIndex) })
            {
                // A pad that isn't in the dock box is left where it is.
                if (pad.GetParent() != _evaDockBox) continue;
                _evaDockBox.RemoveChild(pad);
                _host.AddChild(pad);
                // The saved index is applied only while it is still within the host's child count.
                if (index >= 0 && index < _host.GetChildCount()) _host.MoveChild(pad, index);
                // Clears the docked sizing so the host anchors set by RefreshResponsiveLayout size
                // the pad again.
                pad.CustomMinimumSize = Vector2.Zero;
                pad.SizeFlagsHorizontal = Control.SizeFlags.Fill;
                pad.SizeFlagsVertical = Control.SizeFlags.Fill;
            }
        }
    }

    private void LayoutEvaDock()
    {
        if (!_evaDocked || _evaDockHost == null || _evaDockBox == null || _evaDockKeys == null) return;
        float tile = DockedPadCellPx();
        int m = Mathf.RoundToInt(AppTheme.S(8f));       // the dock's margin, every side
        int centreRows = _centreMode == CentreClusterMode.Combined ? 2 : 1;

        int keys = DockKeyCount();
        int pads = PadShape().Rows;
        // KeyGrid chooses the key grid's column count from the key count, the pad rows and the
        // dock direction.
        int gridCols = GarleZa.Core.Hud.EvaBuildDock.KeyGrid(keys, pads, _evaDockKeysAbove).columns;
        float rightTile = RightStackTilePx();
        foreach (var child in _evaDockKeys.GetChildren())
            if (child is Control c) SizeControl(c, rightTile);
        _evaDockKeys.AddThemeConstantOverride("h_separation", m);
        _evaDockKeys.AddThemeConstantOverride("v_separation", m);
        _evaDockKeys.Columns = Mathf.Max(1, gridCols);

        _evaDockBox.AddThemeConstantOverride("separation", m);
        // With keys above, the box is vertical; otherwise the keys sit beside the pads in a row.
        _evaDockBox.Vertical = _evaDockKeysAbove;
        // A vertical dock aligns its items to the left, and a horizontal one aligns them to the
        // bottom.
        var cross = _evaDockKeysAbove ? Control.SizeFlags.ShrinkBegin : Control.SizeFlags.ShrinkEnd;
        _rotationCluster.CustomMinimumSize = new Vector2(tile * 2f, tile * centreRows);
        _rcsCluster.CustomMinimumSize = new Vector2(tile * 3f, tile * 2f);
        foreach (var pad in new Control[] { _rotationCluster, _rcsCluster, _evaDockKeys })
        {
            if (_evaDockKeysAbove) pad.SizeFlagsHorizontal = cross;
            else pad.SizeFlagsVertical = cross;
        }
        // Keys go first in a vertical dock and last in a horizontal one.
        _evaDockBox.MoveChild(_evaDockKeys, _evaDockKeysAbove ? 0 : _evaDockBox.GetChildCount() - 1);

        // In a horizontal dock of fixed width the pads centre in their leftover room between
        // two fillers; a vertical dock never needs them.
        bool insetPads = !_evaDockKeysAbove && _evaDockWidth > 0f;
        _evaDockBox.CustomMinimumSize = new Vector2(insetPads ? _evaDockWidth : 0f, 0f);
        foreach (var filler in new[] { _evaDockPadLead, _evaDockPadTrail })
        {
            SetVisibleIfChanged(filler, insetPads);
            filler.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        }
        _evaDockBox.MoveChild(_evaDockPadLead, 0);
        // In a horizontal dock the trailing filler sits just before the keys; in a vertical dock
        // it ends the box, where it is hidden anyway.
        _evaDockBox.MoveChild(_evaDockPadTrail, _evaDockBox.GetChildCount() - (_evaDockKeysAbove ? 1 : 2));

        // A left position from the shell takes priority over the default inset.
        _evaDockHost.AddThemeConstantOverride("margin_left", Mathf.RoundToInt(_evaDockLeft ?? EvaDockLeftPx()));
        _evaDockHost.AddThemeConstantOverride("margin_bottom", Mathf.RoundToInt(_evaDockBottom));
        // Pin the host to the bottom-left corner and let it grow up and right.
        _evaDockHost.SetAnchorsPreset(Control.LayoutPreset.BottomLeft);
        _evaDockHost.GrowHorizontal = Control.GrowDirection.End;
        _evaDockHost.GrowVertical = Control.GrowDirection.Begin;
        _evaDockHost.OffsetLeft = 0f;
        _evaDockHost.OffsetRight = 0f;
        _evaDockHost.OffsetTop = 0f;
        _evaDockHost.OffsetBottom = 0f;
        _evaDockBox.QueueSort();
    }

    private void SyncEvaDock()
    {
        if (!_evaDocked || _evaDockKeys == null) return;
        Mirror(_dockRcs, _rcsButton);
        Mirror(_dockRun, _runButton);
        SetVisibleIfChanged(_rightStack, false);
        if (_desktopCluster != null)
            SetVisibleIfChanged(_desktopCluster, false);
        Mirror(_dockJump, _jumpButton);
        Mirror(_dockClimbUp, _climbUpButton);
        Mirror(_dockClimbDown, _climbDownButton);
        // Bit 0 holds whether the RCS pad is shown, the centre mode sits from bit 1, and the key
        // count from bit 4. RCS pad shown, Combined (2) and three keys give 1 | 4 | 48 = 53.
        int layoutKey = (RcsPadShown ? 1 : 0) | ((int)_centreMode << 1) | (DockKeyCount() << 4);
        if (layoutKey == _evaDockLayoutKey) return;
        _evaDockLayoutKey = layoutKey;
        LayoutEvaDock();
    }

    private void Mirror(DeckKey twin, DeckKey rail)
    {
        SetVisibleIfChanged(twin, rail.Visible);
        // Disabled state goes through SetDisabled, so the twin fades exactly like its rail key.
        SetDisabled(twin, rail.Disabled);
        if (twin is DeckAnnunciator ta && rail is DeckAnnunciator ra) ta.State = ra.State;
    }

    private const float EvaDockLeftInset = 12f;
    bool _evaDocked;
    bool _evaDockKeysAbove;
    float? _evaDockLeft;
    /// <summary>
    /// −1 marks a value not yet set. A negative saved index stops the restore from moving a pad.
    /// </summary>
    float _evaDockBottom = -1f;
    float _evaDockWidth = -1f;
    int _evaDockLayoutKey = -1;
    int _rotationClusterIndex = -1;
    int _rcsClusterIndex = -1;
    Control _evaDockPadLead;
    Control _evaDockPadTrail;
    MarginContainer _evaDockHost;
    BoxContainer _evaDockBox;
    GridContainer _evaDockKeys;
    DeckKey _dockRcs;
    DeckKey _dockRun;
    DeckKey _dockJump;
    DeckKey _dockClimbUp;
    DeckKey _dockClimbDown;
}
