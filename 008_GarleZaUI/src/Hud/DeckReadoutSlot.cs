using Godot;

namespace GarleZa.UI.Hud;

/// <summary>
/// One fixed readout lane: a Container whose minimum size is its child's
/// combined minimum and which fits the child over the whole slot.
/// </summary>
public partial class DeckReadoutSlot : Container
{
    private readonly Control _reading;

    /// <summary>
    /// The slot itself takes no mouse input; the reading may still take its own.
    /// </summary>
    public DeckReadoutSlot() => MouseFilter = MouseFilterEnum.Ignore;

    /// <remarks>
    /// A change of the reading's minimum size updates the slot's own minimum
    /// and queues a new sort.
    /// </remarks>
    public DeckReadoutSlot(Control reading) : this()
    {
        _reading = reading;
        AddChild(reading);
        // Without this the lane keeps its old size when the reading's minimum grows.
        reading.MinimumSizeChanged += () => { UpdateMinimumSize(); QueueSort(); };
    }

    /// <summary>
    /// A slot built without a reading takes no space.
    /// </summary>
    public override Vector2 _GetMinimumSize() => _reading?.GetCombinedMinimumSize() ?? Vector2.Zero;

    public override void _Notification(int what)
    {
        if (what == (int)NotificationSortChildren && _reading != null)
            FitChildInRect(_reading, new Rect2(Vector2.Zero, Size));
    }
}
