namespace GarleZa.UI;

using Godot;
using GarleZa;

/// <summary>
/// The bottom-right corner caret: a small filled triangle drawn in dim UI grey at the
/// bottom-right corner of its rect. It ignores input and fills its parent.
/// </summary>
public sealed partial class CornerCaret : Control
{
    /// <summary>
    /// Ignoring input lets clicks and drags reach whatever sits under the caret.
    /// </summary>
    public override void _Ready()
    {
        MouseFilter = MouseFilterEnum.Ignore;
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
    }

    public override void _Draw()
    {
        float inset = AppTheme.S(4f);
        float length = AppTheme.S(6f);
        // The right angle sits at the inset corner, with the two legs running left and up.
        Vector2 corner = Size - new Vector2(inset, inset);
        DrawColoredPolygon(new[] { corner, corner - new Vector2(length, 0f), corner - new Vector2(0f, length) }, AppTheme.TextSecondary);
    }
}
