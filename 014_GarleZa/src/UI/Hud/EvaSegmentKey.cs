using Godot;

namespace GarleZa.UI.Hud;

public partial class EvaSegmentKey : DeckAnnunciator
{
    public EvaSegmentKey()
    {
        InkWhenOff = true;
        // A displayed segment takes no keyboard focus, and its legend stays inked while unlit.
        FocusMode = FocusModeEnum.None;
    }

    /// <summary>A displayed segment, not a physical key: transparent face,
    /// transparent frame, and the legend lit at rest like a placard on the panel.</summary>
    protected override Color Face => Colors.Transparent;
    protected override Color FrameColor => Colors.Transparent;
}
