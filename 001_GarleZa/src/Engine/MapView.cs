using System;
using System.Collections.Generic;
using Godot;
using GarleZa.Core.Bodies.Structures;
using GarleZa.Core.Navigation.Manual;
using GarleZa.Core.Sim;

namespace GarleZa.Engine;

/// <summary>
/// The in-game star map. Pans with drag; when <see cref="World"/> is set,
/// shows scaled orbit trajectories, the craft, a navigation target marker,
/// and the nav-mode checkboxes.
/// </summary>
public partial class MapView : Control
{
    /// <summary>
    /// Every public property below forwards to this controller, so the view holds no map state of
    /// its own.
    /// </summary>
    internal MapViewController Controller { get; }

    public MapView()
    {
        // Created in the constructor because object initializers run after it, and the init-only
        // properties below write straight into the controller.
        Controller = new MapViewController(this);
    }

    public WorldState World
    {
        get => Controller.World;
        // Passes the reference straight through, so the caller and the controller share the same
        // world object.
        set => Controller.World = value;
    }

    public Func<TimeWarp> SimTimeWarp
    {
        get => Controller.SimTimeWarp;
        set => Controller.SimTimeWarp = value;
    }

    public Action PersistentWorldChanged
    {
        get => Controller.PersistentWorldChanged;
        set => Controller.PersistentWorldChanged = value;
    }

    public Action<Vessel> SwitchVesselRequested
    {
        get => Controller.SwitchVesselRequested;
        set => Controller.SwitchVesselRequested = value;
    }

    public Action<Vessel> DeleteVesselRequested
    {
        get => Controller.DeleteVesselRequested;
        set => Controller.DeleteVesselRequested = value;
    }

    public Func<string, bool> SpectateRequested
    {
        get => Controller.SpectateRequested;
        set => Controller.SpectateRequested = value;
    }

    public Action StopSpectatingRequested
    {
        get => Controller.StopSpectatingRequested;
        set => Controller.StopSpectatingRequested = value;
    }

    public Func<Vessel, bool> WatchCraftRequested
    {
        get => Controller.WatchCraftRequested;
        set => Controller.WatchCraftRequested = value;
    }

    public Action<string> SwitchToArchivedVesselRequested
    {
        get => Controller.SwitchToArchivedVesselRequested;
        set => Controller.SwitchToArchivedVesselRequested = value;
    }

    /// <summary>A small starting preview — no key handling, compact overlays.</summary>
    public bool EmbeddedPreview
    {
        get => Controller.EmbeddedPreview;
        // Init-only, so it can only be set in the object initializer and stays fixed after
        // construction.
        init => Controller.EmbeddedPreview = value;
    }

    /// <summary>Structures shown on the map.</summary>
    public StructureCatalog StructureCatalogOverride
    {
        get => Controller.StructureCatalogOverride;
        init => Controller.StructureCatalogOverride = value;
    }

    /// <summary>
    /// Shared in-world manual-control session. Create one in
    /// <c>Main</c> for each gameplay map view.
    /// </summary>
    public ManualNavigationSession ManualNavigation
    {
        get => Controller.ManualNavigation;
        set => Controller.ManualNavigation = value;
    }

    /// <summary>
    /// The body categories the player has hidden off the map (§38.3).
    /// Shared: the Bodies view's category chips write this same set, and a
    /// chip click here toggles it and marks the world for saving.
    /// </summary>
    public System.Collections.Generic.ISet<string> HiddenBodyCategories
    {
        get => Controller.HiddenBodyCategories;
        set => Controller.HiddenBodyCategories = value;
    }

    /// <summary>
    /// Deep-space nebulas the player chose to show anyway (Reveal in the
    /// browser). Shared with the Bodies view's nebula list, which also
    /// writes it. Empty leaves every nebula at the zoom rule below.
    /// </summary>
    public ISet<string> IncludedBodyIds
    {
        get => Controller.IncludedBodyIds;
        set => Controller.IncludedBodyIds = value;
    }

    /// <summary>
    /// Which body the single picture window shows (its world id — a planet or a
    /// star); empty shows the focused-or-Sol picture. Bodies is the writer —
    /// choosing the same body again closes the window — since (§30.3) the
    /// window is a view panel the views share, its body pick saved with the
    /// layout and every pick logged. The map draws the window; a plain click on
    /// a body goes back to naming it, never to picturing it.
    /// </summary>
    public string BodyPictureOverrideId
    {
        get => Controller.BodyPictureOverrideId;
        set => Controller.BodyPictureOverrideId = value;
    }

    public Texture2D BodyPictureOverride
    {
        get => Controller.BodyPictureOverride;
        set => Controller.BodyPictureOverride = value;
    }

    public bool? BodyPictureVisibleOverride
    {
        get => Controller.BodyPictureVisibleOverride;
        set => Controller.BodyPictureVisibleOverride = value;
    }

    /// <summary>
    /// The Godot callbacks only forward to the controller, so the order the engine calls them in is
    /// the controller's order.
    /// </summary>
    public override void _Ready() => Controller.Ready();

    public override void _ExitTree() => Controller.ExitTree();

    public override void _Process(double delta) => Controller.Process(delta);

    public override void _Input(InputEvent @event) => Controller.Input(@event);

    // Gui-only drags (the picture window's bottom-right grip grows it).
    public override void _GuiInput(InputEvent @event) => Controller.GuiInput(@event);

    public override void _Draw() => Controller.Draw();
}

/// <summary>
/// Tracks a mouse-drag translation independently of Input.is_mouse_button_pressed,
/// so that input-event suppression (ScreenDragGuard returning the event to consume
/// it) can't break pan/tilt mid-drag.
/// </summary>
public sealed class MouseDrag
{
    /// <summary>
    /// Drag state is kept per instance, so each pan or tilt gesture needs its own MouseDrag.
    /// </summary>
    private bool _active;
    private Vector2 _last;
    private Vector2 _start;
    private bool _moved;
    private readonly float _slop;

    /// <summary>A drag whose deltas start only once the pointer has moved past
    /// <paramref name="slopPx"/> from the press.</summary>
    public MouseDrag(float slopPx = 0f) => _slop = slopPx;

    public bool Active => _active;

    public void Begin(Vector2 globalPos)
    {
        // Resetting the anchor here makes the first Poll delta start at the press point rather
        // than at where an earlier drag ended.
        _active = true;
        _last = globalPos;
        _start = globalPos;
        _moved = false;
    }

    public void End()
    {
        _active = false;
    }

    /// <summary>
    /// Returns the delta from the last position if still dragging, else null.
    /// Ends the drag automatically if the mouse button has been released.
    /// </summary>
    public Vector2? Poll(Vector2 globalPos)
    {
        if (!_active)
            return null;
        // Releasing the button ends the drag on the next Poll even when the release event never
        // reaches this object.
        if (!Input.IsMouseButtonPressed(MouseButton.Left))
        {
            _active = false;
            return null;
        }

        // Within the slop the drag holds still, so a tap that wobbles does not pan.
        if (!_moved)
        {
            if ((globalPos - _start).Length() <= _slop)
                return Vector2.Zero;
            _moved = true;
        }

        // Deltas are relative to the previous poll. For example, last (100, 50) and now (103, 48)
        // give (3, -2), and (103, 48) becomes the new anchor.
        var d = globalPos - _last;
        _last = globalPos;
        return d;
    }
}
