using Godot;
using GarleZa.Engine;

namespace GarleZa.UI.Hud;

/// <summary>Classifies one finger on a HUD sheet: a tap to press, or a drag to sweep.</summary>
internal sealed class HudTouchGesture
{
    /// <summary>
    /// int.MinValue can never equal a touch index or the mouse's -1, so "no finger" is never
    /// mistaken for a real pointer.
    /// </summary>
    const int NoPointer = int.MinValue;
    const int MouseIndex = -1;

    /// <summary>How far a finger may travel, in design units, before its tap becomes a sweep.</summary>
    public const float SlopDesign = 10f;

    /// <summary>How long a finger must rest before a plain hold becomes a long press.</summary>
    public const double LongPressSeconds = 0.5;

    double _heldFor;
    int _index = NoPointer;

    public bool Active => _index != NoPointer;
    public Vector2 Start { get; private set; }
    public Vector2 Position { get; private set; }

    /// <summary>How far the latest movement stepped from the one before.</summary>
    public Vector2 Step { get; private set; }

    public bool Dragged { get; private set; }
    public bool LongPressed { get; private set; }

    /// <summary>How long the current finger has rested, as counted by <see cref="Tick"/>.</summary>
    public double HeldSeconds => _heldFor;

    public enum Phase
    {
        /// <summary>Not ours: another finger, or a move while no finger is held.</summary>
        None,
        Down,
        Move,
        /// <summary>Released. Whether that was a tap or a sweep is read off <see cref="Dragged"/>.</summary>
        Up,
    }

    private static float Slop => AppTheme.Deck.S(SlopDesign);

    /// <summary>Reads a window event as pointer input, updating the state; other fingers are
    /// ignored while one is held.</summary>
    public Phase Feed(InputEvent @event)
    {
        // Events flagged as emulated mouse are dropped, so one finger is not read both as a touch
        // and as the mouse.
        if (PointerInput.IsEmulatedMouse(@event))
            return Phase.None;
        switch (@event)
        {
            case InputEventScreenTouch t when t.Pressed: return Down(t.Index, t.Position);
            case InputEventScreenTouch t: return Up(t.Index, t.Position);
            case InputEventScreenDrag d: return Move(d.Index, d.Position);
            case InputEventMouseButton { ButtonIndex: MouseButton.Left } b when b.Pressed:
                return Down(MouseIndex, b.Position);
            case InputEventMouseButton { ButtonIndex: MouseButton.Left } b:
                return Up(MouseIndex, b.Position);
            // Mouse motion counts only while the left button holds the gesture; plain hovering
            // returns None.
            case InputEventMouseMotion m when _index == MouseIndex:
                return Move(MouseIndex, m.Position);
            default:
                return Phase.None;
        }
    }

    /// <summary>Counts a resting finger towards <see cref="LongPressSeconds"/>; says when it has paid.</summary>
    public bool Tick(double delta)
    {
        // Counting stops once the finger has swept or already paid, so Tick returns true at most
        // once per press. At 60 frames a second it pays on about the 30th tick.
        if (!Active || Dragged || LongPressed)
            return false;
        _heldFor += delta;
        if (_heldFor < LongPressSeconds)
            return false;
        LongPressed = true;
        return true;
    }

    /// <summary>The finger a press event begins on, or no pointer when it is not one.</summary>
    public static int? PressPointer(InputEvent @event)
    {
        if (PointerInput.IsEmulatedMouse(@event))
            return null;
        if (@event is InputEventScreenTouch { Pressed: true } touch)
            return touch.Index;
        if (@event is InputEventMouseButton { ButtonIndex: MouseButton.Left, Pressed: true })
            return MouseIndex;
        return null;
    }

    /// <summary>Whether this gesture is tracking <paramref name="pointer"/>.</summary>
    public bool Tracks(int pointer) => _index == pointer;

    /// <summary>Forgets the gesture outright, for work that discards what it was tracking.</summary>
    public void Cancel()
    {
        _index = NoPointer;
        Dragged = false;
        LongPressed = false;
    }

    /// <summary>Whether the gesture ended on plain tap — neither swept nor long-pressed across it.</summary>
    public bool WasTap => !Dragged && !LongPressed;

    Phase Down(int index, Vector2 at)
    {
        // A second finger while one is held says nothing.
        if (Active && index != _index)
            return Phase.None;
        _index = index;
        _heldFor = 0;
        Start = at;
        Position = at;
        Step = Vector2.Zero;
        Dragged = false;
        LongPressed = false;
        return Phase.Down;
    }

    Phase Move(int index, Vector2 at)
    {
        if (index != _index)
            return Phase.None;
        Step = at - Position;
        Position = at;
        // Distance is measured from Start, not from the last step, so slow creeping still adds up.
        // Once set, Dragged holds until the next Down or Cancel.
        if (!Dragged && (at - Start).Length() > Slop)
        {
            Dragged = true;
        }
        return Phase.Move;
    }

    Phase Up(int index, Vector2 at)
    {
        if (index != _index)
            return Phase.None;
        Step = at - Position;
        Position = at;
        // Dragged and LongPressed are left as they were, so WasTap can still be read after
        // release.
        _index = NoPointer;
        return Phase.Up;
    }
}
